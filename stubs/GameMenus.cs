// Stand-in for the game's menus (global namespace): the menu manager with pages and pop-ups, the main
// menu, region, password, saves and lobby pages, and the lobby's player rows. A player points at and
// clicks elements through MenuManager.PointAt and Click.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MenuLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public enum MenuPageIndex { Main, Regions, Password, Lobby, Saves, ServerList }

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Back, Tick }

    public static MenuManager instance;
    readonly List<MenuPage> _pages = new();
    GameObject _target;
    bool _targetChanged, _click;
    bool currentTargetChangedThisFrame;
    internal bool clickThisFrame;
    public string popUpHeader, popUpText;
    public int clickSounds;

    void Awake() => instance = this;

    void Update()
    {
        currentTargetChangedThisFrame = _targetChanged;
        clickThisFrame = _click;
        _targetChanged = _click = false;
    }

    /// <summary>The player points at an element; it counts from the next frame.</summary>
    public void PointAt(GameObject target)
    {
        _targetChanged |= target != _target;
        _target = target;
    }

    /// <summary>The player clicks; it counts in the next frame.</summary>
    public void Click() => _click = true;

    internal bool IsPointedAt(GameObject target) => _target == target;

    public MenuPage PageOpen(MenuPageIndex index, bool addedPageOnTop = false)
    {
        if (!addedPageOnTop) PageCloseAll();
        var type = index switch
        {
            MenuPageIndex.Main => typeof(MenuPageMain),
            MenuPageIndex.Regions => typeof(MenuPageRegions),
            MenuPageIndex.Password => typeof(MenuPagePassword),
            MenuPageIndex.Lobby => typeof(MenuPageLobby),
            MenuPageIndex.Saves => typeof(MenuPageSaves),
            _ => typeof(MenuPage)
        };
        var go = new GameObject("Menu Page " + index, typeof(RectTransform));
        go.transform.SetParent(transform);
        var page = (MenuPage)go.AddComponent(type);
        page.menuPageIndex = index;
        _pages.Add(page);
        return page;
    }

    /// <summary>Opens the page over the current one, which stays inactive under it.</summary>
    public MenuPage PageOpenOnTop(MenuPageIndex index)
    {
        _pages.LastOrDefault()?.gameObject.SetActive(false);
        return PageOpen(index, true);
    }

    public void PageReactivatePageUnderThisPage(MenuPage page)
    {
        int i = _pages.IndexOf(page);
        if (i > 0) _pages[i - 1].gameObject.SetActive(true);
    }

    public void PageClose(MenuPageIndex index)
    {
        foreach (var page in _pages.Where(p => p.menuPageIndex == index).ToList())
        {
            _pages.Remove(page);
            Destroy(page.gameObject);
        }
    }

    public void PageCloseAll()
    {
        foreach (var page in _pages) Destroy(page.gameObject);
        _pages.Clear();
    }

    public void PagePopUp(string _header, Color _headerColor, string _bodyText, string _buttonText, bool richText)
    {
        popUpHeader = _header;
        popUpText = _bodyText;
    }

    public void MenuEffectClick(MenuClickEffectType effectType, MenuPage parentPage = null) => clickSounds++;
}

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    bool isInteractable => gameObject.activeSelf;
}

public class MenuPageMain : MenuPage
{
    public void ButtonHostGame() => OpenRegions(MenuPageRegions.Type.HostGame);
    public void ButtonJoinGame() => OpenRegions(MenuPageRegions.Type.JoinGame);

    static void OpenRegions(MenuPageRegions.Type type)
    {
        SemiFunc.MainMenuSetMultiplayer();
        ((MenuPageRegions)MenuManager.instance.PageOpen(MenuPageIndex.Regions)).type = type;
    }
}

public class MenuPageRegions : MenuPage
{
    public enum Type { HostGame, JoinGame }
    public Type type;

    /// <summary>Stores the region, then the host picks a save and a guest a server.</summary>
    public void PickRegion(string _region)
    {
        DataDirector.instance.networkRegion = _region;
        MenuManager.instance.PageOpen(type == Type.HostGame ? MenuPageIndex.Saves : MenuPageIndex.ServerList);
    }
}

public class MenuTextInput : MonoBehaviour
{
    public string textCurrent = "";
}

public class MenuPagePassword : MenuPage
{
    public MenuTextInput passwordInput;
    internal string hostSave;
    internal List<string> hostBackups;

    void Awake()
    {
        passwordInput = new GameObject("Password Input").AddComponent<MenuTextInput>();
        passwordInput.transform.SetParent(transform);
    }

    void Start() => passwordInput.textCurrent = "";

    /// <summary>Hosts with the password typed, or with none when it is empty.</summary>
    public void ConfirmButton()
    {
        DataDirector.instance.networkPassword = passwordInput.textCurrent;
        SemiFunc.HostGame(hostSave, hostBackups);
    }
}

public class MenuPageSaves : MenuPage
{
    public TextMeshProUGUI gameModeHeader;
    public LocalizedString localizedMultiplayerMode = new("Multiplayer Mode", "Сетевая игра"),
        localizedSingleplayerMode = new("Singleplayer Mode", "Одиночная игра");
    public List<string> saveFiles = new();
    /// <summary>The name a player types to rename the selected save.</summary>
    public string renameText = "";
    string currentSaveFileName;
    bool currentSaveFileValid;
    List<string> currentSaveFileBackups = new();

    void Awake()
    {
        gameModeHeader = new GameObject("Header", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        gameModeHeader.transform.SetParent(transform);
    }

    void Start()
    {
        UpdateGameModeHeader();
        saveFiles = Directory.Exists(StatsManager.SavesFolder)
            ? Directory.GetDirectories(StatsManager.SavesFolder).Select(Path.GetFileName).Order().ToList()
            : new List<string>();
    }

    /// <summary>A player clicks a save in the list: valid when its file is there, with its backups.</summary>
    public void SelectSave(string name)
    {
        currentSaveFileName = name;
        currentSaveFileValid = File.Exists(StatsManager.SaveFile(name));
        currentSaveFileBackups = File.Exists(StatsManager.SaveFile(name, "backup.json"))
            ? new List<string> { "backup.json" } : new List<string>();
    }

    public void UpdateGameModeHeader() =>
        gameModeHeader.text = (SemiFunc.IsMainMenu() && SemiFunc.IsMultiplayer()
            ? localizedMultiplayerMode : localizedSingleplayerMode).GetLocalizedString();

    public void OnGoBack() => MenuManager.instance.PageOpen(MenuPageIndex.Main);

    public void OnNewGame() => Play(null, null);

    public void OnLoadGame()
    {
        if (currentSaveFileValid) Play(currentSaveFileName, currentSaveFileBackups);
    }

    static void Play(string save, List<string> backups)
    {
        if (SemiFunc.IsMultiplayer()) SemiFunc.MenuActionHostGame(save, backups);
        else SemiFunc.MenuActionSingleplayerGame(save, backups);
    }

    public void OnDeleteGame()
    {
        StatsManager.instance.SaveFileDelete(currentSaveFileName);
        Start();
    }

    public void OnRenameGame()
    {
        Directory.Move(StatsManager.SaveFolder(currentSaveFileName), StatsManager.SaveFolder(renameText));
        Start();
    }

    public void OnRestoreSave()
    {
        if (currentSaveFileBackups.Count > 0)
            File.Copy(StatsManager.SaveFile(currentSaveFileName, currentSaveFileBackups[0]),
                StatsManager.SaveFile(currentSaveFileName), true);
    }
}

public class MenuPageLobby : MenuPage
{
    public static MenuPageLobby instance;
    public Transform playerListTransform;
    readonly Dictionary<Player, MenuPlayerListed> _rows = new();

    void Awake()
    {
        instance = this;
        playerListTransform = new GameObject("Player List", typeof(RectTransform)).transform;
        playerListTransform.SetParent(transform);
    }

    void Start() => MenuAPI.BuildLobbyMenu(transform);

    void Update()
    {
        foreach (var player in PhotonNetwork.PlayerList.Where(p => !_rows.ContainsKey(p)))
            _rows[player] = MenuPlayerListed.Create(player, playerListTransform);
    }

    public void ButtonStart()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) RunManager.instance.ChangeLevel(false, false);
    }

    public void ButtonLeave()
    {
        StatsManager.instance.SaveFileSave();
        DataDirector.instance.SaveDeleteCheck(true);
        PhotonNetwork.LeaveRoom();
        var steam = SteamLobbyManager.instance;
        steam.currentLobby.Leave(SteamClient.SteamId);
        steam.currentLobby = default;
        RunManager.instance.GoTo(RunManager.instance.levelMainMenu);
    }

    public void ButtonInvite() => SteamFriends.OpenGameInviteOverlay(SteamLobbyManager.instance.currentLobby.Id);
}

public class MenuPlayerHead : MonoBehaviour { }

public class MenuPlayerListed : MonoBehaviour
{
    Player playerPhoton;
    public MenuPlayerHead playerHead;
    public bool brightName;

    internal static MenuPlayerListed Create(Player player, Transform list)
    {
        var row = new GameObject("Menu Player Listed", typeof(RectTransform)).AddComponent<MenuPlayerListed>();
        row.transform.SetParent(list);
        row.playerPhoton = player;
        new GameObject("Panel", typeof(RectTransform)).transform.SetParent(row.transform);
        row.playerHead = new GameObject("Player Head", typeof(RectTransform)).AddComponent<MenuPlayerHead>();
        row.playerHead.transform.SetParent(row.transform);
        return row;
    }

    public void Start() => name = "Menu Player Listed - " + playerPhoton.NickName;
}

public class MenuElementHover : MonoBehaviour
{
    public MenuPage parentPage;
    void Awake() => parentPage = GetComponentInParent<MenuPage>();
    bool isHovering => MenuManager.instance.IsPointedAt(gameObject);
}

public class MenuSelectableElement : Selectable { }
