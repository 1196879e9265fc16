// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): offline, one room
// at a time with the local player and remote players that join; no real networking.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, ConnectedToMasterServer, Joined, Leaving }

    public class Player
    {
        public Player(string nickName, string userId) { NickName = nickName; UserId = userId; }
        public string NickName { get; }
        public string UserId { get; }
        public bool IsInactive { get; set; }
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        readonly Hashtable _properties = new();
        readonly List<(float at, Hashtable properties)> _sent = new();

        /// <summary>The properties, with each change merged once it arrives; a null value removes its key.</summary>
        public Hashtable CustomProperties
        {
            get
            {
                foreach (var change in _sent.Where(c => c.at <= Time.unscaledTime).ToList())
                {
                    _sent.Remove(change);
                    foreach (var (key, value) in change.properties)
                        if (value is null) _properties.Remove(key);
                        else _properties[key] = value;
                }
                return _properties;
            }
        }

        /// <summary>Sends the change, which arrives after the network's latency. False without a connection.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (!Pun.PhotonNetwork.Connected) return false;
            _sent.Add((Time.unscaledTime + Pun.PhotonNetwork.Latency, propertiesToSet));
            return true;
        }
    }

    public class Room(string name, int maxPlayers)
    {
        public string Name { get; } = name;
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers { get; } = maxPlayers;
        public Player MasterClient { get; set; }
        public List<Player> Players { get; } = new();
    }

    public class LoadBalancingClient
    {
        ClientState _state;
        int _leftAt;

        /// <summary>After leaving a room the client is back on the master server a frame later, if connected.</summary>
        public ClientState State
        {
            get
            {
                if (_state == ClientState.Leaving && Pun.PhotonNetwork.Connected && Time.frameCount > _leftAt)
                    _state = ClientState.ConnectedToMasterServer;
                return _state;
            }
            internal set { _state = value; _leftAt = Time.frameCount; }
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>The network hook: false cuts the connection.</summary>
        public static bool Connected = true;
        /// <summary>The network hook: seconds before a property change arrives.</summary>
        public static float Latency;
        public static LoadBalancingClient NetworkingClient { get; private set; } = new();
        public static Player LocalPlayer { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static string CloudRegion { get; private set; }
        public static bool InRoom => CurrentRoom is not null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClient == LocalPlayer;
        public static Player[] PlayerList => CurrentRoom?.Players.ToArray() ?? Array.Empty<Player>();

        /// <summary>Raised when a remote player joins the room.</summary>
        public static event Action<Player> PlayerJoined;

        /// <summary>Starts offline as the given local player.</summary>
        public static void Reset(string nickName, string userId)
        {
            Connected = true;
            Latency = 0f;
            NetworkingClient = new LoadBalancingClient();
            LocalPlayer = new Player(nickName, userId);
            CurrentRoom = null;
            PlayerJoined = null;
        }

        public static bool CreateRoom(string roomName, int maxPlayers, string region)
        {
            if (!Connected) return false;
            CloudRegion = region;
            CurrentRoom = new Room(roomName, maxPlayers) { MasterClient = LocalPlayer };
            CurrentRoom.Players.Add(LocalPlayer);
            NetworkingClient.State = ClientState.Joined;
            return true;
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            NetworkingClient.State = ClientState.Leaving;
        }

        /// <summary>A remote player joins the current room.</summary>
        public static Player AddRemotePlayer(string nickName, string userId)
        {
            var player = new Player(nickName, userId);
            CurrentRoom.Players.Add(player);
            PlayerJoined?.Invoke(player);
            return player;
        }
    }
}
