/*
 * Covers recreating the Steam lobby and the invite popup. Recreation must keep the chosen save,
 * region, password and the room's original max player count, invite the old lobby's members and
 * earlier invitees, and report how many guests Steam reached. A lobby that never opens fails the
 * recreation after a wait and blocks start in the meantime. The invite popup lists friends not
 * already in the lobby, online ones first, and each button shows the result of its invite. The
 * last test checks that a destroyed toggle's refresh is skipped only when no callback is
 * requested.
 */
using System.Linq;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace QuaneLia.Tests;

public class RecreationTests : GameTest
{
    /// <summary>
    /// Steam ids of three test friends shared across the tests.
    /// </summary>
    static readonly SteamId Ann = 76561198000000011, Bob = 76561198000000012, Cid = 76561198000000013;

    [Fact]
    public void RecreatingKeepsSaveAndSettingsAndInvitesTheGuests()
    {
        Save("recreate-a", 2);
        // Max players is 4 when hosting and 6 afterward; the recreated room keeps 4, the count the
        // room was created with.
        GameManager.instance.SetMaxPlayers(4);
        DataDirector.instance.networkPassword = "pw";
        Find<MenuPageMain>().ButtonHostGame();
        Find<MenuPageRegions>().PickRegion("eu");
        Engine.Frame();
        var password = Find<MenuPagePassword>();
        password.passwordInput.textCurrent = "pw";
        password.ConfirmButton();
        Engine.Frame(2);
        Pick("recreate-a");
        GameManager.instance.SetMaxPlayers(6);
        // Two members join the old Steam lobby and a third player is only in the Photon room, so
        // Steam reaches 2 of 3 guests and only the two members are invited.
        var old = SteamLobby;
        old.Join(new Friend(Ann, "Ann", true));
        old.Join(new Friend(Bob, "Bob", true));
        PhotonNetwork.AddRemotePlayer("Cid", Cid.ToString());

        Recreate();

        Assert.NotEqual(old.Id, SteamLobby.Id);
        Assert.True(LobbyRecreation.TryGetOwnedLobby(out _));
        Assert.Equal(("recreate-a", "eu", "pw", 4), (SavedRuns.Current, PhotonNetwork.CloudRegion,
            DataDirector.instance.networkPassword, PhotonNetwork.CurrentRoom.MaxPlayers));
        Assert.Equal(new[] { Ann, Bob }, SteamLobby.Invited);
        Assert.Equal("Reached 2 of 3 players through Steam.", Menu.popUpText);
        Assert.False(LobbyRecreation.Busy);
    }

    [Fact]
    public void ALobbyThatDoesNotOpenFailsTheRecreationAndStartWaitsForIt()
    {
        Host();
        Button("Recreate Lobby").Click();
        // Steam becomes invalid right after the click, so the new lobby never opens; meanwhile the
        // host stays master in the lobby menu and start is refused.
        SteamClient.IsValid = false;
        Engine.Frame(3);
        Assert.True(MenuPageLobby.instance && PhotonNetwork.IsMasterClient);
        MenuPageLobby.instance.ButtonStart();
        Assert.True(SemiFunc.RunIsLobbyMenu());

        // After the 51-second wait, the recreation has given up with a failure popup and is no
        // longer busy.
        Engine.Wait(51f);
        Assert.Equal(("Lobby recreation failed", "The new lobby could not open."), (Menu.popUpHeader, Menu.popUpText));
        Assert.False(LobbyRecreation.Busy);
    }

    [Fact]
    public void InviteButtonListsFriendsOnlineFirstAndInvitesThem()
    {
        Host();
        MenuPageLobby.instance.ButtonInvite();
        // With no friends, the popup holds a single label.
        Assert.Equal("No friends to invite", Find<REPOPopupPage>().GetComponentsInChildren<REPOLabel>().Single().labelTMP.text);
        Object.Destroy(Find<REPOPopupPage>().gameObject);
        // The friend already in the lobby is left out, and online friends come first in name
        // order, ahead of offline ones.
        SteamFriends.AddFriend(new Friend(Cid, "Zed", true));
        SteamFriends.AddFriend(new Friend(Bob, "Bob", false));
        SteamFriends.AddFriend(new Friend(Ann, "Ann", true));
        SteamFriends.AddFriend(new Friend(76561198000000014, "Member", true));
        SteamLobby.Join(new Friend(76561198000000014, "Member", true));

        MenuPageLobby.instance.ButtonInvite();
        var buttons = Find<REPOPopupPage>().GetComponentsInChildren<REPOButton>();
        Assert.Equal(new[] { "Ann", "Zed", "Bob" }, buttons.Select(b => b.labelTMP.text));
        // Removing the offline friend from Steam's users makes its invite fail; each clicked
        // button's label shows its outcome, while the unclicked button is unchanged.
        SteamFriends.Users.Remove(Bob);
        buttons[0].Click();
        buttons[2].Click();
        Assert.Equal(new[] { "Invited  Ann", "Zed", "Invite failed  Bob" }, buttons.Select(b => b.labelTMP.text));
        Assert.Equal(new[] { Ann }, SteamLobby.Invited);

        // A guest cannot invite directly, so the button opens Steam's invite overlay for the
        // current lobby instead.
        PhotonNetwork.CurrentRoom.MasterClient = PhotonNetwork.AddRemotePlayer("Guest", "76561198000000002");
        MenuPageLobby.instance.ButtonInvite();
        Assert.Equal(SteamLobby.Id, SteamFriends.InviteOverlayLobby);
    }

    [Fact]
    public void InvitedAndJoinedGuestsAreInvitedAgainUntilANewLobby()
    {
        Host();
        // A member who left and a friend invited while offline are both invited again after
        // recreation; after leaving and hosting a fresh lobby, recreation has nobody to invite and
        // logs 0/0.
        SteamLobby.Join(new Friend(Ann, "Ann", true));
        SteamLobby.Leave(Ann);
        SteamFriends.AddFriend(new Friend(Bob, "Bob", false));
        SteamLobby.InviteFriend(Bob);
        Recreate();
        Assert.Equivalent(new[] { Ann, Bob }, SteamLobby.Invited);

        MenuPageLobby.instance.ButtonLeave();
        Engine.Frame();
        Host();
        Recreate();
        Assert.Empty(SteamLobby.Invited);
        Assert.True(Logged("Reached 0/0 guests."));
    }

    [Fact]
    public void OnlyADestroyedTogglesRefreshWithoutCallbackIsSkipped()
    {
        // SetState on a destroyed toggle without a callback leaves the state unchanged and logs a
        // skip; with a callback, or on a live toggle, the state is set.
        var toggle = new GameObject("Toggle").AddComponent<REPOToggle>();
        var live = new GameObject("Live").AddComponent<REPOToggle>();
        Object.Destroy(toggle.gameObject);
        toggle.SetState(true, false);
        Assert.False(toggle.state);
        Assert.True(Logged("Skipped a refresh of a destroyed menu toggle."));
        toggle.SetState(true, true);
        live.SetState(true, false);
        Assert.True(toggle.state && live.state);
    }
}
