/*
 * Exercises the host's lobby menu additions through the GameTest harness: plugin load and unload,
 * the host-only buttons and their localized labels, the save picker's choose, load, delete and
 * new-game paths, and region picking. Each test drives the game with base-class helpers such as
 * Host, Pick, Button and Engine.Frame, then asserts on menu state, saved runs and Photon room
 * state. After each change of locale or master client, the test reopens the lobby page and
 * advances a frame before it looks buttons up.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace QuaneLia.Tests;

public class LobbyMenuTests : GameTest
{
    /// <summary>
    /// Empty postfix that a second Harmony owner attaches to ButtonStart, so the unload check can
    /// show that only the plugin's own patches are removed and the other owner's stays.
    /// </summary>
    static void Noop() { }

    [Fact]
    public void LoadBindsSettingsPatchesAndUnloadsOnlyItsOwn()
    {
        Assert.True(Logged("QuaneLia loaded."));
        // Bind is called here with false as the default, so reading true shows the plugin had
        // already bound both recovery settings as true at load.
        Assert.True(Plugin.Config.Bind("Recovery", "KeepSaveOnWipe", false).Value);
        Assert.True(Plugin.Config.Bind("Recovery", "OneHealthOnRetry", false).Value);
        var start = AccessTools.Method(typeof(MenuPageLobby), nameof(MenuPageLobby.ButtonStart));
        var other = new Harmony("tests.other");
        other.Patch(start, postfix: new HarmonyMethod(typeof(LobbyMenuTests), nameof(Noop)));
        Host();
        Assert.NotNull(Button("Change Save"));
        // Readiness is set before unloading so the check after the scene change can show that
        // destroying the plugin leaves the player's ready flag in place.
        Assert.True(LobbyReadiness.TrySetReady(PhotonNetwork.LocalPlayer, true));

        Object.Destroy(Plugin.gameObject);
        SceneManager.LoadScene("Level");

        Assert.True(LobbyReadiness.IsReady(PhotonNetwork.LocalPlayer));
        // After unload, no patched method may still list the plugin's Harmony id as an owner,
        // while ButtonStart keeps exactly the other owner's postfix.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("dorrolin.quanelia"));
        Assert.Equal(new[] { "tests.other" }, Harmony.GetPatchInfo(start).Owners);
        // The extra owner removes its own patch, leaving ButtonStart without patches.
        other.UnpatchAll("tests.other");
    }

    [Fact]
    public void HostSeesTheButtonsInTheLocaleLanguageAndGuestSeesNone()
    {
        Host();
        Assert.NotNull(Button("Change Save"));
        Assert.NotNull(Button("Recreate Lobby"));

        // Changing the locale alone does not relabel the buttons in this test; the page is
        // reopened and a frame is run before the labels are read again.
        LocalizationSettings.SelectedLocale = new Locale("ru-RU");
        Menu.PageOpen(MenuPageIndex.Lobby);
        Engine.Frame();
        Assert.NotNull(Button("Выбрать сейв"));
        Assert.NotNull(Button("Пересоздать лобби"));

        // Handing master client to a remote player turns the local client into a guest, and
        // neither button exists once the page is rebuilt.
        PhotonNetwork.CurrentRoom.MasterClient = PhotonNetwork.AddRemotePlayer("Guest", "76561198000000002");
        Menu.PageOpen(MenuPageIndex.Lobby);
        Engine.Frame();
        Assert.Null(Button("Выбрать сейв"));
        Assert.Null(Button("Пересоздать лобби"));
    }

    [Fact]
    public void SavePickerChoosesLoadsProtectsAndRecovers()
    {
        // Three saves at levels 1, 2 and 3; the third is then overwritten with a truncated JSON
        // body so that loading it fails.
        Save("pick-a", 1);
        Save("pick-b", 2);
        Save("pick-c", 3);
        File.WriteAllText(StatsManager.SaveFile("pick-c"), "{");
        Host();
        var lobby = MenuPageLobby.instance;

        // Opening the picker hides the lobby page; going back destroys the picker (a destroyed
        // Unity object compares as false) and shows the lobby again.
        var picker = OpenPicker();
        Assert.Equal("Multiplayer Mode", picker.gameModeHeader.text);
        Assert.False(lobby.gameObject.activeSelf);
        picker.OnGoBack();
        Assert.False(picker);
        Assert.True(lobby.gameObject.activeSelf);

        picker = Pick("pick-a");
        Assert.False(picker);
        // Picking a save closes the picker and loads its level count; picking the save that is
        // already current does not reload it, so the count set to 5 survives.
        Assert.Equal(("pick-a", 1), (SavedRuns.Current, Run.levelsCompleted));
        Run.levelsCompleted = 5;
        Pick("pick-a");
        Assert.Equal(5, Run.levelsCompleted);

        // A save that fails to load keeps the picker open, leaves the current run unchanged and
        // shows a popup; loading an unknown id also leaves the picker open.
        picker = Pick("pick-c");
        Assert.True(picker);
        Assert.Equal(("pick-a", 1), (SavedRuns.Current, Run.levelsCompleted));
        Assert.Equal("Save unavailable", Menu.popUpHeader);
        picker.SelectSave("missing");
        picker.OnLoadGame();
        Assert.True(picker);

        // Deleting is refused for the save currently in use but allowed for any other save.
        picker.SelectSave("pick-a");
        picker.OnDeleteGame();
        Assert.Equal("Save in use", Menu.popUpHeader);
        Assert.True(SavedRuns.Exists("pick-a"));
        picker.SelectSave("pick-b");
        picker.OnDeleteGame();
        Assert.False(SavedRuns.Exists("pick-b"));

        // As a guest, the picker neither deletes the corrupt save nor starts a new game, and it
        // stays open.
        PhotonNetwork.CurrentRoom.MasterClient = PhotonNetwork.AddRemotePlayer("Guest", "76561198000000002");
        picker.SelectSave("pick-c");
        picker.OnDeleteGame();
        picker.OnNewGame();
        Assert.True(SavedRuns.Exists("pick-c"));
        Assert.True(picker);

        // Back as master client, a new game closes the picker and makes a fresh current id whose
        // file does not exist yet, while the run still counts as ready.
        PhotonNetwork.CurrentRoom.MasterClient = PhotonNetwork.LocalPlayer;
        picker.OnNewGame();
        Assert.False(picker);
        Assert.NotEqual("pick-a", SavedRuns.Current);
        Assert.False(SavedRuns.Exists(SavedRuns.Current));
        Assert.True(SavedRuns.Ready);
    }

    [Fact]
    public void PickingAHostRegionHostsAtOnceAndOtherRegionPagesAreTheGames()
    {
        // Joining through the main menu goes from the region page to the game's own server list
        // and records the chosen region in DataDirector.
        Find<MenuPageMain>().ButtonJoinGame();
        Find<MenuPageRegions>().PickRegion("us");
        Assert.Contains(Object.FindObjectsOfType<MenuPage>(), p => p.menuPageIndex == MenuPageIndex.ServerList);
        Assert.Equal("us", DataDirector.instance.networkRegion);

        Menu.PageOpen(MenuPageIndex.Main);
        // Hosting with a region skips the saves page entirely, connects to that region and leaves
        // the local client owning a lobby.
        Host("asia");
        Assert.Null(Find<MenuPageSaves>());
        Assert.Equal("asia", PhotonNetwork.CloudRegion);
        Assert.True(MenuPageLobby.instance);
        Assert.True(LobbyRecreation.TryGetOwnedLobby(out _));
    }
}
