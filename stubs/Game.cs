// Stand-in for the game the plugin patches (global namespace): its managers, menu pages, saves on
// disk, run levels, the arena after a team wipe, and level generation with player spawn. Plain
// bodies that let the plugin run; no rendering, physics or real networking.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MenuLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>A fresh start of the game, with the hosts' state of a new process; the hook for whoever starts it.</summary>
public static class GameBoot
{
    public static void Start(string dataPath, ulong steamId = 76561198000000001, string nickName = "Host")
    {
        Engine.Reset();
        MenuAPI.LobbyBuilders.Clear();
        Application.persistentDataPath = dataPath;
        LocalizationSettings.SelectedLocale = null;
        SteamClient.Init(steamId);
        PhotonNetwork.Reset(nickName, steamId.ToString());
        var game = new GameObject("Game");
        foreach (var type in new[] { typeof(GameManager), typeof(DataDirector), typeof(StatsManager),
                     typeof(SteamLobbyManager), typeof(PunManager), typeof(MenuManager), typeof(RunManager) })
            game.AddComponent(type);
        RunManager.instance.GoTo(RunManager.instance.levelMainMenu);
    }
}

public class Level : ScriptableObject
{
    /// <summary>
    /// A Level here is made with a constructor that sets its name. In Unity a ScriptableObject is
    /// meant to be created with ScriptableObject.CreateInstance, and creating one with new logs a
    /// warning.
    /// </summary>
    public Level(string name) => this.name = name;
}

public static class SemiFunc
{
    static RunManager Run => RunManager.instance;
    public static bool IsMainMenu() => Run.levelCurrent == Run.levelMainMenu;
    public static bool RunIsLobbyMenu() => Run.levelCurrent == Run.levelLobbyMenu;
    public static bool RunIsArena() => Run.levelCurrent == Run.levelArena;
    public static bool RunIsLevel(Level _level) =>
        _level && _level != Run.levelMainMenu && _level != Run.levelLobbyMenu && _level != Run.levelArena;
    public static bool IsMultiplayer() => GameManager.instance.gameMode == 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static void MainMenuSetMultiplayer() => GameManager.instance.gameMode = 1;
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static string PlayerGetSteamID(PlayerAvatar _player) => _player.steamID;
    public static bool InputUIClick() => MenuManager.instance && MenuManager.instance.clickThisFrame;
    public static void OnLevelGenDone() { }

    /// <summary>Hosts after the password page while a password is set.</summary>
    public static void MenuActionHostGame(string _saveFileName, List<string> _saveFileBackups)
    {
        if (!string.IsNullOrEmpty(DataDirector.instance.networkPassword))
        {
            var page = (MenuPagePassword)MenuManager.instance.PageOpen(MenuPageIndex.Password);
            page.hostSave = _saveFileName;
            page.hostBackups = _saveFileBackups;
            return;
        }
        HostGame(_saveFileName, _saveFileBackups);
    }

    internal static void HostGame(string _saveFileName, List<string> _saveFileBackups)
    {
        StartRun(_saveFileName, _saveFileBackups);
        if (!PhotonNetwork.CreateRoom(Guid.NewGuid().ToString("N"), GameManager.instance.maxPlayers,
                DataDirector.instance.networkRegion)) return;
        SteamLobbyManager.instance.currentLobby = SteamMatchmaking.CreateLobby() ?? default;
        Run.GoTo(Run.levelLobbyMenu);
    }

    public static void MenuActionSingleplayerGame(string _saveFileName, List<string> _saveFileBackups)
    {
        GameManager.instance.gameMode = 0;
        StartRun(_saveFileName, _saveFileBackups);
        Run.ChangeLevel(false, false);
    }

    static void StartRun(string save, List<string> backups)
    {
        if (save is null) StatsManager.instance.SaveFileCreate();
        else StatsManager.instance.LoadGame(save, backups);
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;
    public int maxPlayers = 6;
    void Awake() => instance = this;
    public void SetMaxPlayers(int _maxPlayers) => maxPlayers = _maxPlayers;
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkRegion = "", networkPassword = "";
    void Awake() => instance = this;

    /// <summary>A lost run's save is deleted: after a team wipe, or when leaving during a level.</summary>
    public void SaveDeleteCheck(bool _leaveGame)
    {
        var run = RunManager.instance;
        if (SemiFunc.IsMasterClientOrSingleplayer() &&
            (run.allPlayersDead || _leaveGame && SemiFunc.RunIsLevel(run.levelCurrent)))
            StatsManager.instance.SaveFileDelete(StatsManager.instance.saveFileCurrent);
    }
}

public class StatsManager : MonoBehaviour
{
    record SaveData(int levelsCompleted, Dictionary<string, int> playerHealth);

    public static StatsManager instance;
    public string saveFileCurrent;
    /// <summary>The run's data; a new run or a load replaces it.</summary>
    public Dictionary<string, int> playerHealth = new();
    void Awake() => instance = this;

    public static string SavesFolder => Path.Combine(Application.persistentDataPath, "saves");
    public static string SaveFolder(string id) => Path.Combine(SavesFolder, id);
    public static string SaveFile(string id, string file = "run.json") => Path.Combine(SaveFolder(id), file);

    public void ResetRun()
    {
        playerHealth = new Dictionary<string, int>();
        RunManager.instance.levelsCompleted = 0;
    }

    public void SaveFileCreate(string _saveFileName = null, bool _saveNow = false)
    {
        saveFileCurrent = _saveFileName ?? "save-" + Guid.NewGuid().ToString("N")[..8];
        ResetRun();
        if (_saveNow) SaveGame(saveFileCurrent);
    }

    public void SaveFileSave()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && !string.IsNullOrEmpty(saveFileCurrent)) SaveGame(saveFileCurrent);
    }

    /// <summary>Writes the run, keeping the previous file as the backup.</summary>
    public void SaveGame(string _fileName)
    {
        Directory.CreateDirectory(SaveFolder(_fileName));
        if (File.Exists(SaveFile(_fileName))) File.Copy(SaveFile(_fileName), SaveFile(_fileName, "backup.json"), true);
        File.WriteAllText(SaveFile(_fileName),
            JsonSerializer.Serialize(new SaveData(RunManager.instance.levelsCompleted, playerHealth)));
    }

    /// <summary>Selects the save, then reads it or else the first of its backups that reads.</summary>
    public void LoadGame(string _saveFileName, List<string> _backups = null)
    {
        saveFileCurrent = _saveFileName;
        foreach (var file in new[] { "run.json" }.Concat(_backups ?? new List<string>()))
        {
            try
            {
                var data = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(SaveFile(_saveFileName, file)));
                if (data?.playerHealth is null) continue;
                playerHealth = data.playerHealth;
                RunManager.instance.levelsCompleted = data.levelsCompleted;
                return;
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        throw new IOException($"The save '{_saveFileName}' could not be read.");
    }

    public void SaveFileDelete(string _saveFileName)
    {
        if (string.IsNullOrEmpty(_saveFileName)) return;
        if (Directory.Exists(SaveFolder(_saveFileName))) Directory.Delete(SaveFolder(_saveFileName), true);
        if (saveFileCurrent == _saveFileName) saveFileCurrent = null;
    }

    public void SetPlayerHealth(string _steamID, int _health, bool _setInShop) => playerHealth[_steamID] = _health;
    public int PlayerHealth(string steamID) => playerHealth.GetValueOrDefault(steamID, 100);
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Lobby currentLobby;

    void Awake()
    {
        instance = this;
        SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
    }

    void OnDestroy() => SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;

    void OnLobbyMemberJoined(Lobby _lobby, Friend _friend) => Debug.Log($"{_friend.Name} joined the lobby.");
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    /// <summary>How often the stats were sent to the other players.</summary>
    public int syncs;
    void Awake() => instance = this;
    public void SyncAllDictionaries() => syncs++;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelMainMenu = new("Main Menu"), levelLobbyMenu = new("Lobby Menu"), levelArena = new("Arena"),
        levelRecording = new("Recording"), levelCurrent;
    public List<Level> levels = new() { new("Level - Factory"), new("Level - Harbor"), new("Level - Mansion") };
    public int levelsCompleted;
    bool restarting;
    internal bool allPlayersDead;
    GameObject _levelRoot;

    void Awake()
    {
        instance = this;
        PhotonNetwork.PlayerJoined += OnPlayerJoined;
    }

    void OnDestroy() => PhotonNetwork.PlayerJoined -= OnPlayerJoined;

    void Update()
    {
        // The level ends once every player is dead.
        if (allPlayersDead && SemiFunc.RunIsLevel(levelCurrent) && SemiFunc.IsMasterClientOrSingleplayer())
            ChangeLevel(false, true);
    }

    public void SetRunLevel() => levelCurrent = levels[(levels.IndexOf(levelCurrent) + 1) % levels.Count];

    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        if (restarting) return;
        var stats = StatsManager.instance;
        if (_levelFailed && SemiFunc.RunIsLevel(levelCurrent))
        {
            DataDirector.instance.SaveDeleteCheck(false);
            levelCurrent = levelArena;
            stats.SaveFileSave();
        }
        else if (SemiFunc.RunIsArena())
        {
            // A lost run starts over: in the lobby with others, at once alone.
            if (string.IsNullOrEmpty(stats.saveFileCurrent)) stats.SaveFileCreate();
            else stats.ResetRun();
            if (SemiFunc.IsMultiplayer()) levelCurrent = levelLobbyMenu;
            else SetRunLevel();
        }
        else
        {
            if (_completedLevel) levelsCompleted++;
            SetRunLevel();
            if (_completedLevel) stats.SaveFileSave();
        }
        LoadLevel();
    }

    internal void GoTo(Level level)
    {
        levelCurrent = level;
        LoadLevel();
    }

    void LoadLevel()
    {
        Destroy(_levelRoot);
        allPlayersDead = false;
        _levelRoot = new GameObject(levelCurrent.name);
        MenuManager.instance.PageCloseAll();
        SceneManager.LoadScene(levelCurrent.name);
        if (SemiFunc.IsMainMenu())
        {
            _levelRoot.AddComponent<MainMenuOpen>();
            MenuManager.instance.PageOpen(MenuPageIndex.Main);
            return;
        }
        if (SemiFunc.RunIsLobbyMenu()) MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
        foreach (var player in PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : new[] { PhotonNetwork.LocalPlayer })
            Spawn(player);
        if (SemiFunc.RunIsLevel(levelCurrent)) _levelRoot.AddComponent<LevelGenerator>().Level = levelCurrent;
    }

    PlayerAvatar Spawn(Player player)
    {
        var avatar = new GameObject("Player " + player.NickName).AddComponent<PlayerAvatar>();
        avatar.transform.SetParent(_levelRoot.transform);
        avatar.steamID = player.UserId;
        return avatar;
    }

    void OnPlayerJoined(Player player)
    {
        if (!_levelRoot || SemiFunc.IsMainMenu()) return;
        var avatar = Spawn(player);
        avatar.AddToStatsManagerForced();
        avatar.health = StatsManager.instance.PlayerHealth(avatar.steamID);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    void Awake() => Instance = this;

    void Start()
    {
        PlayerSpawn();
        SemiFunc.OnLevelGenDone();
    }

    void PlayerSpawn()
    {
        foreach (var avatar in SemiFunc.PlayerGetList()) avatar.health = StatsManager.instance.PlayerHealth(avatar.steamID);
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public string steamID;
    public int health;

    public void AddToStatsManagerForced() => StatsManager.instance.playerHealth.TryAdd(steamID, 100);

    /// <summary>This player dies; the run manager ends the level once all have.</summary>
    public void PlayerDeath()
    {
        health = 0;
        if (SemiFunc.PlayerGetList().All(avatar => avatar.health <= 0)) RunManager.instance.allPlayersDead = true;
    }
}

public class MainMenuOpen : MonoBehaviour
{
    public static MainMenuOpen instance;
    void Awake() => instance = this;
}
