/*
 * Checks the lobby ready toggle: clicking the local player's badge sets or clears a player custom
 * property, and each player list row shows a highlight, checkmark and bright name from that
 * property. The property holds a room name, so a value naming another room, or an inactive player,
 * does not count as ready. A second test checks that the flag survives a failed start and is
 * cleared by the next level change that succeeds.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace QuaneLia.Tests;

public class ReadinessTests : GameTest
{
    /// <summary>
    /// Custom property key whose value is the name of the room in which the player marked ready.
    /// </summary>
    const string Key = "dorrolin.quanelia.ready";

    /// <summary>
    /// Hovers over the first hover element found and clicks it, running a frame after each step so
    /// the pointer state is processed before the click.
    /// </summary>
    static void ClickBadge()
    {
        Menu.PointAt(Find<MenuElementHover>().gameObject);
        Engine.Frame();
        Menu.Click();
        Engine.Frame();
    }

    /// <summary>
    /// Whether the single child transform with the given name is active; Single throws if the row
    /// has none or several.
    /// </summary>
    static bool Shown(MenuPlayerListed row, string part) =>
        row.GetComponentsInChildren<Transform>().Single(t => t.name == part).gameObject.activeSelf;

    [Fact]
    public void ClickingTheOwnBadgeTogglesReadyAndRowsShowIt()
    {
        Host();
        var guest = PhotonNetwork.AddRemotePlayer("Guest", "76561198000000002");
        Engine.Frame(2);
        var rows = Object.FindObjectsOfType<MenuPlayerListed>();
        Assert.Equal(2, rows.Count(r => r.GetComponent<LobbyReadyRow>()));
        var own = rows.Single(r => r.name.EndsWith("Host"));
        var other = rows.Single(r => r.name.EndsWith("Guest"));
        var room = PhotonNetwork.CurrentRoom;

        // With one second of latency, two quick clicks go out before the first property update
        // returns; the flag still ends set and only one click sound plays, so the second click did
        // not toggle it back.
        PhotonNetwork.Latency = 1f;
        ClickBadge();
        ClickBadge();
        Engine.Wait(1.5f);
        Assert.Equal(room.Name, PhotonNetwork.LocalPlayer.CustomProperties[Key]);
        Assert.True(own.brightName && Shown(own, "QuaneLia - Ready highlight") && Shown(own, "Checkmark"));
        Assert.Equal(1, Menu.clickSounds);
        // After a further wait, a single click clears both the flag and the highlight.
        Engine.Wait(1f);
        ClickBadge();
        Engine.Wait(1.5f);
        Assert.False(LobbyReadiness.IsReady(PhotonNetwork.LocalPlayer));
        Assert.False(own.brightName || Shown(own, "QuaneLia - Ready highlight"));

        PhotonNetwork.Latency = 0f;
        // A guest's value naming another room leaves its badge hidden, its own room's name shows
        // the badge, and marking the guest inactive makes it not ready even with a matching value.
        guest.SetCustomProperties(new Hashtable { [Key] = "another room" });
        Engine.Frame();
        Assert.False(Shown(other, "Badge"));
        guest.SetCustomProperties(new Hashtable { [Key] = room.Name });
        Engine.Frame();
        Assert.True(other.brightName && Shown(other, "Badge"));
        guest.IsInactive = true;
        Assert.False(LobbyReadiness.IsReady(guest));

        // Once the room is closed, clicking the badge no longer sets ready.
        room.IsOpen = false;
        Engine.Wait(2f);
        ClickBadge();
        Assert.False(LobbyReadiness.IsReady(PhotonNetwork.LocalPlayer));
    }

    [Fact]
    public void TheNextSceneChangeClearsTheFlagAgainUntilItSucceeds()
    {
        Host();
        Assert.True(LobbyReadiness.TrySetReady(PhotonNetwork.LocalPlayer, true));
        // Start with the connection down does not change scene, so the flag stays; the next level
        // change after reconnecting clears it.
        PhotonNetwork.Connected = false;
        MenuPageLobby.instance.ButtonStart();
        Assert.True(LobbyReadiness.IsReady(PhotonNetwork.LocalPlayer));
        PhotonNetwork.Connected = true;
        Run.ChangeLevel(true, false);
        Assert.False(LobbyReadiness.IsReady(PhotonNetwork.LocalPlayer));
    }
}
