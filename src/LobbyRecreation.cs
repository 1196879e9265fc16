/*
 * Tears down the host's current Steam and Photon lobby, hosts a new one with the same save,
 * region, password and player limit, and then invites the guests it recorded. Begin captures a
 * Snapshot while the owned lobby is still up. The Recreate coroutine then leaves, waits for the
 * main menu, calls Host, and waits for a newly owned lobby whose id differs from the old one. The
 * static Guests set is filled by Begin and by the patches on InviteFriend and member joins, and
 * TrackLobby empties it whenever a different lobby id appears. While _pending is set, Busy blocks
 * a second recreation and the invite popup, and the save patches consult KeepsSave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;

namespace QuaneLia;

/// <summary>
/// Recreates the host's lobby with the same save and settings and invites its previous guests again.
/// </summary>
static class LobbyRecreation
{
    internal static readonly AccessTools.FieldRef<DataDirector, string> Region = AccessTools.FieldRefAccess<DataDirector, string>("networkRegion");
    internal static readonly AccessTools.FieldRef<RunManager, bool> Restarting = AccessTools.FieldRefAccess<RunManager, bool>("restarting");
    /// <summary>
    /// The password and the password input text are written back by Host and by the
    /// RestoreHostPassword patch.
    /// </summary>
    static readonly AccessTools.FieldRef<DataDirector, string> Password = AccessTools.FieldRefAccess<DataDirector, string>("networkPassword");
    static readonly AccessTools.FieldRef<MenuTextInput, string> PasswordInput = AccessTools.FieldRefAccess<MenuTextInput, string>("textCurrent");
    /// <summary>
    /// The manager's current lobby. An invalid Id here means no Steam lobby exists yet, and
    /// RestoreHostPassword relies on that.
    /// </summary>
    static readonly AccessTools.FieldRef<SteamLobbyManager, Lobby> SteamLobby = AccessTools.FieldRefAccess<SteamLobbyManager, Lobby>("currentLobby");

    /// <summary>
    /// Holds the settings captured from the old lobby before it is left; one instance lives in
    /// _pending for the whole recreation. Hosting turns true just before Host starts hosting, so
    /// RestoreHostPassword acts only from then on.
    /// </summary>
    sealed class Snapshot
    {
        internal SteamId LobbyId;
        internal string SaveId = "";
        internal string Region = "";
        internal string Password = "";
        internal bool Saved;
        internal int MaxPlayers;
        /// <summary>
        /// Filled with a copy of the static set, so later TrackLobby clears do not empty the
        /// snapshot.
        /// </summary>
        internal SteamId[] Guests = Array.Empty<SteamId>();
        internal bool Hosting;
    }

    // Players seen in the owned lobby, kept up to date from invitations and joins.
    static readonly HashSet<SteamId> Guests = new();
    /// <summary>
    /// The lobby id that the current contents of Guests belong to.
    /// </summary>
    static SteamId _trackedLobby;
    static Snapshot _pending;

    /// <summary>
    /// True from Begin until the finally block in Recreate clears _pending, whether the recreation
    /// succeeds or fails.
    /// </summary>
    internal static bool Busy => _pending != null;

    /// <summary>
    /// True when the pending snapshot's SaveId equals id, which makes the save patches leave that
    /// save untouched during recreation.
    /// </summary>
    internal static bool KeepsSave(string id) => _pending?.SaveId == id;

    /// <summary>
    /// Adds a RunManager and the lobby-menu run state to the ownership check. TryGetOwnedSteamRoom
    /// alone skips these, so invite and join tracking also works outside the lobby menu.
    /// </summary>
    internal static bool TryGetOwnedLobby(out Lobby lobby)
    {
        return TryGetOwnedSteamRoom(out lobby) && RunManager.instance && SemiFunc.RunIsLobbyMenu();
    }

    /// <summary>
    /// Fails unless Steam is running, the manager exists and this client is the Photon master of a
    /// room. The lobby is then read from the private field and must be valid and owned by the local
    /// Steam user. lobby stays default on an early return.
    /// </summary>
    static bool TryGetOwnedSteamRoom(out Lobby lobby)
    {
        lobby = default;
        if (!SteamClient.IsValid || !SteamLobbyManager.instance || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            return false;
        lobby = SteamLobby(SteamLobbyManager.instance);
        return lobby.Id.IsValid && lobby.IsOwnedBy(SteamClient.SteamId);
    }

    internal static void Begin(MenuPageLobby page)
    {
        // Does nothing while another recreation runs, when the page is gone, when this client is
        // not hosting in the lobby menu, or while the run is restarting.
        if (Busy || !page || !TryGetOwnedLobby(out Lobby lobby) || Restarting(RunManager.instance)) return;

        // Collects current members and spawned players, so the snapshot also includes guests who
        // never went through an invite.
        TrackLobby(lobby);
        foreach (var member in lobby.Members) Remember(lobby, member.Id);

        foreach (var player in SemiFunc.PlayerGetList())
        {
            // Player Steam ids arrive as strings. Non-numeric ones are skipped, and only ids whose
            // value shifted right by 52 equals 0x11 are kept.
            if (player && ulong.TryParse(SemiFunc.PlayerGetSteamID(player), out ulong id) && (id >> 52) == 0x11)
                Remember(lobby, id);
        }

        // The current save id is captured even when that save has no file yet. Saved records
        // whether it had one, and Host uses this to choose between loading the save and creating
        // it.
        string saveId = SavedRuns.Current;
        // An empty configured region falls back to the region Photon actually connected to, so the
        // new room lands in the same region.
        string region = Region(DataDirector.instance);
        _pending = new Snapshot
        {
            LobbyId = lobby.Id,
            SaveId = saveId,
            Saved = SavedRuns.Exists(saveId),
            Region = string.IsNullOrEmpty(region) ? PhotonNetwork.CloudRegion : region,
            Password = Password(DataDirector.instance) ?? "",
            MaxPlayers = PhotonNetwork.CurrentRoom.MaxPlayers,
            Guests = Guests.ToArray()
        };
        // Recreate receives the same instance stored in _pending, and the password patch compares
        // against it by reference.
        Plugin.Instance.StartCoroutine(Recreate(page, _pending));
    }

    /// <summary>
    /// Drives the whole recreation. Every exit, including each yield break, runs the finally block,
    /// so Busy ends.
    /// </summary>
    static IEnumerator Recreate(MenuPageLobby page, Snapshot snapshot)
    {
        try
        {
            // Use the normal leave action so the game performs its own cleanup.
            page.ButtonLeave();

            // Waits up to 40 seconds of real time, unaffected by time scale, for the main menu and
            // a Photon client that is either freshly created or back on the master server.
            double deadline = Time.realtimeSinceStartupAsDouble + 40;
            while (!MainMenuOpen.instance || !SemiFunc.IsMainMenu() ||
                   PhotonNetwork.NetworkingClient.State is not (ClientState.PeerCreated or ClientState.ConnectedToMasterServer))
            {
                if (Time.realtimeSinceStartupAsDouble >= deadline)
                {
                    Fail("The original lobby could not close.");
                    yield break;
                }
                yield return null;
            }

            // Install the stored settings only after the previous room/lobby has disconnected, then
            // ask REPO to host normally.
            if (!Host(snapshot)) yield break;

            // Allows up to 50 seconds for a lobby page, an open Photon room and an owned Steam
            // lobby. The id comparison rejects the old lobby while it is still reported.
            deadline = Time.realtimeSinceStartupAsDouble + 50;
            Lobby lobby = default;
            while (!MenuPageLobby.instance ||
                   PhotonNetwork.CurrentRoom is not { IsOpen: true } ||
                   !TryGetOwnedLobby(out lobby) ||
                   lobby.Id == snapshot.LobbyId)
            {
                if (Time.realtimeSinceStartupAsDouble >= deadline)
                {
                    Fail("The new lobby could not open.");
                    yield break;
                }
                yield return null;
            }

            // Switching to the new id clears Guests, and the loop then refills the set from the
            // snapshot.
            TrackLobby(lobby);
            int restored = 0;
            var members = new HashSet<SteamId>(lobby.Members.Select(member => member.Id));
            foreach (var guest in snapshot.Guests)
            {
                Remember(lobby, guest);
                // A guest counts as reached if already a member or if Steam accepts the invite.
                // For example, 3 guests with one already joined and one failed invite give 2/3,
                // which also shows a notice.
                if (members.Contains(guest) || lobby.InviteFriend(guest)) restored++;
            }

            Plugin.Log($"Recreated lobby with the same save and settings. Reached {restored}/{snapshot.Guests.Length} guests.");
            if (restored < snapshot.Guests.Length)
            {
                Plugin.Notice("Lobby recreated", $"Reached {restored} of {snapshot.Guests.Length} players through Steam.");
            }
        }
        finally
        {
            _pending = null;
        }
    }

    static bool Host(Snapshot snapshot)
    {
        // A snapshot whose save was on disk needs that file to still exist; otherwise Host stops
        // before changing any setting.
        if (snapshot.Saved && !SavedRuns.Exists(snapshot.SaveId))
        {
            Fail("The selected save is unavailable.");
            return false;
        }

        try
        {
            // The settings are written into DataDirector and GameManager before hosting, so the
            // game's own host path reads them.
            Region(DataDirector.instance) = snapshot.Region;
            Password(DataDirector.instance) = snapshot.Password;
            GameManager.instance.SetMaxPlayers(snapshot.MaxPlayers);
            SemiFunc.MainMenuSetMultiplayer();
            MenuManager.instance.PageCloseAll();
            // Set before MenuActionHostGame, which can open the password page whose Start patch
            // checks this flag.
            snapshot.Hosting = true;
            // A save id is passed only when that save existed; otherwise null is passed.
            // Afterwards a file is created under the old id if it is still missing, so the run
            // keeps the same id.
            SemiFunc.MenuActionHostGame(snapshot.Saved ? snapshot.SaveId : null, null);
            if (!snapshot.Saved && !string.IsNullOrEmpty(snapshot.SaveId) && !SavedRuns.Exists(snapshot.SaveId))
                StatsManager.instance.SaveFileCreate(snapshot.SaveId, false);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Warn("Could not restore the lobby: " + ex.Message);
            // Reopens the main page, because the pages may already have been closed above.
            MenuManager.instance.PageOpen(MenuPageIndex.Main, false);
            Fail("The selected save or lobby settings could not be restored.");
            return false;
        }
    }

    /// <summary>
    /// Logs the message and shows a popup. The popup needs a MenuManager; the log does not.
    /// </summary>
    static void Fail(string message)
    {
        Plugin.Warn(message);
        Plugin.Notice("Lobby recreation failed", message);
    }

    /// <summary>
    /// Lets SetState run whenever the callback is requested or the toggle still exists. Only
    /// callback-free calls on a destroyed Unity object are dropped.
    /// </summary>
    [HarmonyPatch(typeof(REPOToggle), nameof(REPOToggle.SetState))]
    static class IgnoreDestroyedToggleRefresh
    {
        // Ignore refreshes of a destroyed toggle that carry no callback.
        static bool Prefix(REPOToggle __instance, bool invokeCallback)
        {
            if (invokeCallback || __instance) return true;

            Plugin.Log("Skipped a refresh of a destroyed menu toggle.");
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuPagePassword), "Start")]
    static class RestoreHostPassword
    {
        static void Postfix(MenuPagePassword __instance)
        {
            // Acts only while a snapshot is hosting and before a Steam lobby exists.
            if (_pending is { Hosting: true } snapshot && !SteamLobby(SteamLobbyManager.instance).Id.IsValid)
                Plugin.Instance.StartCoroutine(ConfirmExistingPassword(__instance, snapshot));
        }

        static IEnumerator ConfirmExistingPassword(MenuPagePassword page, Snapshot snapshot)
        {
            // Waits one frame so the page finishes its own setup. It then rechecks that the same
            // recreation is still pending and no lobby has opened, and only then fills in the
            // stored password and confirms.
            yield return null;
            if (!page || _pending != snapshot || SteamLobby(SteamLobbyManager.instance).Id.IsValid) yield break;
            PasswordInput(page.passwordInput) = snapshot.Password;
            page.ConfirmButton();
        }
    }

    [HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.ButtonInvite))]
    static class InviteMenu
    {
        /// <summary>
        /// Replaces the game's invite action while this client owns the lobby; otherwise the
        /// original runs. During a recreation the button does nothing.
        /// </summary>
        static bool Prefix()
        {
            if (!TryGetOwnedLobby(out var lobby)) return true;
            if (Busy) return false;

            var members = new HashSet<SteamId>(lobby.Members.Select(member => member.Id));
            // Friends already in the lobby are left out. Online friends come first, and each group
            // is sorted by name.
            var inviteableFriends = SteamFriends.GetFriends()
                .Where(friend => !members.Contains(friend.Id))
                .Select(friend => (friend.Id, friend.Name, friend.IsOnline))
                .OrderByDescending(friend => friend.IsOnline)
                .ThenBy(friend => friend.Name)
                .ToArray();

            var popup = MenuAPI.CreateREPOPopupPage(
                LobbyMenus.Text("Invite Steam Friends", "Пригласить друзей Steam"),
                REPOPopupPage.PresetSide.Right,
                false,
                true,
                2f);

            if (inviteableFriends.Length == 0)
            {
                popup.AddElementToScrollView(parent =>
                    MenuAPI.CreateREPOLabel(
                        LobbyMenus.Text("No friends to invite", "Список друзей пуст"), parent).rectTransform);
            }

            foreach (var friend in inviteableFriends)
            {
                popup.AddElementToScrollView(parent =>
                {
                    var button = MenuAPI.CreateREPOButton(friend.Name, delegate {}, parent);
                    button.rectTransform.sizeDelta = FriendRowSize;
                    button.overrideButtonSize = FriendRowSize;
                    button.labelTMP.enableAutoSizing = false;
                    button.labelTMP.fontSize = 20;
                    button.labelTMP.richText = false; // Preserve tags as literal text and keep lengths predictable.
                    button.labelTMP.textWrappingMode = TextWrappingModes.NoWrap;
                    button.labelTMP.overflowMode = TextOverflowModes.Ellipsis;
                    button.labelTMP.margin = new Vector4(6, 0, 6, 0);
                    // Each click rechecks ownership against the lobby captured when the popup
                    // opened, so an old popup cannot invite into a replaced lobby. The label then
                    // shows the result ahead of the friend's name.
                    button.onClick = delegate
                    {
                        if (!TryGetOwnedLobby(out var current) ||
                            current.Id != lobby.Id || Busy) return;

                        string result = current.InviteFriend(friend.Id) ? LobbyMenus.Text("Invited", "Приглашён") : LobbyMenus.Text("Invite failed", "Ошибка приглашения");
                        button.labelTMP.text = result + "  " + friend.Name;
                    };
                    return button.rectTransform;
                });
            }

            popup.OpenPage(true);
            return false;
        }

        // Wide enough for unusually long names, while still matching REPO's compact popup buttons.
        static readonly Vector2 FriendRowSize = new(235, 32);
    }

    [HarmonyPatch(typeof(Lobby), nameof(Lobby.InviteFriend))]
    static class RememberInvite
    {
        /// <summary>
        /// Successful invites into the owned lobby are added to Guests, including invites made by
        /// Recreate and by the invite popup.
        /// </summary>
        static void Postfix(ref Lobby __instance, SteamId steamid, bool __result)
        {
            if (__result && TryGetOwnedSteamRoom(out var lobby) && lobby.Id == __instance.Id)
                Remember(lobby, steamid);
        }
    }

    [HarmonyPatch(typeof(SteamLobbyManager), "OnLobbyMemberJoined")]
    static class RememberJoin
    {
        static void Postfix(Lobby _lobby, Friend _friend)
        {
            // Members who join the owned lobby are recorded as well.
            if (TryGetOwnedSteamRoom(out var lobby) && lobby.Id == _lobby.Id) Remember(lobby, _friend.Id);
        }
    }

    static void TrackLobby(Lobby lobby)
    {
        // A lobby id different from the tracked one discards the previous guests, so the set
        // describes a single lobby.
        if (_trackedLobby == lobby.Id) return;
        Guests.Clear();
        _trackedLobby = lobby.Id;
    }

    static void Remember(Lobby lobby, SteamId guest)
    {
        TrackLobby(lobby);
        // Invalid ids and the local Steam user are not stored.
        if (guest.IsValid && guest != SteamClient.SteamId) Guests.Add(guest);
    }
}
