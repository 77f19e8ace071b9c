// Stand-in for Photon.Realtime (the Photon cloud is not available here): players, rooms and their lobby listings,
// options and regions as the client in PhotonNetwork mirrors them from the room server stand-in.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(string userId)
        {
            UserId = userId;
        }

        public int ActorNumber { get; internal set; } = -1;
        public string UserId { get; internal set; }
        public bool IsInactive => false; // players leave a room for good here
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet) => PhotonNetwork.SetProperties(null, this, propertiesToSet);
    }

    public class RoomInfo
    {
        protected internal bool isOpen = true;
        protected internal bool isVisible = true;
        protected internal byte maxPlayers;

        internal RoomInfo(string name)
        {
            Name = name;
        }

        // A room as the lobby lists it: its name and removal, then whether it is open, its player limit, its players'
        // count and its listed properties.
        internal RoomInfo(object[] listing) : this((string)listing[0])
        {
            RemovedFromList = (bool)listing[1];
            if (!RemovedFromList)
            {
                isOpen = (bool)listing[2];
                maxPlayers = (byte)(int)listing[3];
                PlayerCount = (int)listing[4];
                RoomServer.Merge(CustomProperties, (Hashtable)listing[5]);
            }
        }

        public string Name { get; }
        public bool RemovedFromList { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsOpen => isOpen;
        public bool IsVisible => isVisible;
        public byte MaxPlayers => maxPlayers;
        public int PlayerCount { get; internal set; }
    }

    public class Room : RoomInfo
    {
        public int masterClientId;

        internal Room(string name, bool open, bool visible, byte maxPlayers) : base(name)
        {
            isOpen = open;
            isVisible = visible;
            this.maxPlayers = maxPlayers;
        }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public new bool IsOpen
        {
            get => isOpen;
            set
            {
                isOpen = value;
                PhotonNetwork.RoomStateChanged(this);
            }
        }

        public new bool IsVisible
        {
            get => isVisible;
            set
            {
                isVisible = value;
                PhotonNetwork.RoomStateChanged(this);
            }
        }

        public new byte MaxPlayers
        {
            get => maxPlayers;
            set
            {
                maxPlayers = value;
                PhotonNetwork.RoomStateChanged(this);
            }
        }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;

        public bool SetCustomProperties(Hashtable propertiesToSet) => PhotonNetwork.SetProperties(this, null, propertiesToSet);
    }

    public class RoomOptions
    {
        /// <summary>
        /// Ignored: every player's user id reaches the other players here, while Photon shares user
        /// ids within the room only when this is true.
        /// </summary>
        public bool PublishUserId;
        public byte MaxPlayers;
        public bool IsVisible = true;
        /// <summary>
        /// Ignored: a leaving or dropped player is removed at once, while Photon keeps such a
        /// player in the room as inactive for this many milliseconds.
        /// </summary>
        public int PlayerTtl;
        public string[] CustomRoomPropertiesForLobby;
    }

    public enum LobbyType
    {
        Default
    }

    public class TypedLobby
    {
        internal readonly string name;

        public TypedLobby(string name, LobbyType type)
        {
            this.name = name ?? "";
        }
    }

    public class AuthenticationValues
    {
        public AuthenticationValues(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; set; }
    }

    public enum EventCaching
    {
        DoNotCache
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
        public EventCaching CachingOption;
    }

    public enum DisconnectCause
    {
        DisconnectByClientLogic,
        Exception
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class Region
    {
        internal Region(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public class RegionHandler
    {
        internal RegionHandler(Region region)
        {
            EnabledRegions = new List<Region> { region };
            BestRegion = region;
        }

        public List<Region> EnabledRegions { get; }
        public Region BestRegion { get; }

        // Every region is on this machine: the "ping" completes in a later frame.
        public bool PingMinimumOfRegions(Action<RegionHandler> onCompleteCallback, string previousSummary)
        {
            PhotonNetwork.Post(() => onCompleteCallback(this));
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public string AppId { get; set; }
        public string AppVersion { get; set; }

        public bool ConnectToNameServer() => PhotonNetwork.ConnectToNameServer();
    }

    // Server and Port: where the room server stand-in answers (a self-hosted server's address).
    public class AppSettings
    {
        public string AppIdRealtime = "";
        public string AppVersion = "";
        public string Server;
        public int Port;
    }
}
