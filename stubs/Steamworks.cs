// Stand-in for the Steamworks API (Steamworks, Steamworks.Data): the local user, friends, lobbies
// with new ids, owners, members and invites. No Steam client is reached.
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks.Data;

namespace Steamworks
{
    public readonly record struct SteamId(ulong Value)
    {
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new(value);
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public readonly record struct Friend(SteamId Id, string Name, bool IsOnline);

    public static class SteamClient
    {
        public static bool IsValid { get; set; }
        public static SteamId SteamId { get; private set; }

        /// <summary>Starts the client as the given user, with no friends and no lobbies.</summary>
        public static void Init(SteamId user)
        {
            IsValid = true;
            SteamId = user;
            SteamFriends.Friends.Clear();
            SteamFriends.Users.Clear();
            SteamFriends.Users.Add(user);
            SteamFriends.InviteOverlayLobby = default;
            SteamMatchmaking.Lobbies.Clear();
            SteamMatchmaking.OnLobbyMemberJoined = null;
        }
    }

    public static class SteamFriends
    {
        internal static readonly List<Friend> Friends = new();
        /// <summary>Every user Steam knows of; an invite to anyone else fails.</summary>
        public static readonly HashSet<SteamId> Users = new();
        public static SteamId InviteOverlayLobby { get; internal set; }

        public static void AddFriend(Friend friend)
        {
            Friends.Add(friend);
            Users.Add(friend.Id);
        }

        public static IEnumerable<Friend> GetFriends() => Friends.ToArray();

        public static void OpenGameInviteOverlay(SteamId lobbyId) => InviteOverlayLobby = lobbyId;
    }

    public static class SteamMatchmaking
    {
        internal sealed class LobbyData
        {
            internal SteamId Owner;
            internal readonly List<Friend> Members = new();
            internal readonly List<SteamId> Invited = new();
        }

        internal static readonly Dictionary<SteamId, LobbyData> Lobbies = new();
        static ulong _nextId = 0x1860000_00000000;

        public static Action<Lobby, Friend> OnLobbyMemberJoined;

        /// <summary>Creates a lobby owned by the local user; none while Steam is not running.</summary>
        public static Lobby? CreateLobby()
        {
            if (!SteamClient.IsValid) return null;
            var lobby = new Lobby(++_nextId);
            Lobbies[lobby.Id] = new LobbyData { Owner = SteamClient.SteamId };
            lobby.Join(new Friend(SteamClient.SteamId, "", true));
            return lobby;
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby(SteamId id)
    {
        public SteamId Id { get; } = id;
        SteamMatchmaking.LobbyData Data => SteamMatchmaking.Lobbies.GetValueOrDefault(Id);

        public IEnumerable<Friend> Members => Data?.Members.ToArray() ?? Array.Empty<Friend>();
        public bool IsOwnedBy(SteamId k) => Data?.Owner == k;
        public IReadOnlyList<SteamId> Invited => Data?.Invited ?? new List<SteamId>();

        /// <summary>Succeeds for a user Steam knows of.</summary>
        public bool InviteFriend(SteamId steamid)
        {
            if (Data is null || !SteamFriends.Users.Contains(steamid)) return false;
            Data.Invited.Add(steamid);
            return true;
        }

        /// <summary>A Steam user joins the lobby.</summary>
        public void Join(Friend friend)
        {
            SteamFriends.Users.Add(friend.Id);
            Data.Members.Add(friend);
            if (friend.Id != SteamClient.SteamId) SteamMatchmaking.OnLobbyMemberJoined?.Invoke(this, friend);
        }

        public void Leave(SteamId user) => Data?.Members.RemoveAll(m => m.Id == user);
    }
}
