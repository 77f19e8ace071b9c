// Stand-in for PUN2's PhotonNetwork and MonoBehaviourPunCallbacks (the Photon cloud is not available here): one client
// a process, with a name server of its own (one region, this machine's) and the master, lobby and room servers of the
// room server stand-in (RoomServer.cs) at PhotonServerSettings.AppSettings.Server and Port, which every process on this
// machine shares. Requests are answered through callbacks delivered the way Photon delivers them: on the main thread,
// in a later frame, pumped by a hidden MonoBehaviour.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    /// <summary>
    /// A plain object whose settings start empty on every run, so Server and Port have to be set in
    /// code; PUN instead loads its ServerSettings as an asset from Resources.
    /// </summary>
    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    public static class PhotonNetwork
    {
        enum State
        {
            Disconnected,
            ToNameServer,
            NameServer,
            ToMaster,
            Master,
            Joining,
            Joined,
            Leaving,
            Disconnecting
        }

        const string RegionCode = "local";

        static readonly Region region = new Region(RegionCode);
        static readonly List<object> targets = new List<object>();
        static readonly List<KeyValuePair<int, Action>> queue = new List<KeyValuePair<int, Action>>();
        static State state;
        static string lobby;
        static RoomLink link;
        static object session;
        static PhotonHandler handler;

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static AuthenticationValues AuthValues { get; set; }
        /// <summary>
        /// Setting this has no effect in this stub; in PUN the setter also sets
        /// NetworkingClient.AppVersion. Here only NetworkingClient.AppVersion goes into the hello
        /// and keeps clients of different versions apart.
        /// </summary>
        public static string GameVersion { get; set; }
        public static string AppVersion => NetworkingClient.AppVersion;
        public static string CloudRegion { get; private set; }
        /// <summary>
        /// Always null here, so no earlier region summary is ever passed on; PUN returns the
        /// summary it saved in PlayerPrefs.
        /// </summary>
        public static string BestRegionSummaryInPreferences => null;
        public static bool IsConnected => state != State.Disconnected;
        public static bool IsConnectedAndReady => state == State.Master || state == State.Joined;
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; } = new Player(null);

        public static void AddCallbackTarget(object target)
        {
            if (!targets.Contains(target))
            {
                targets.Add(target);
            }
        }

        internal static void RemoveCallbackTarget(object target) => targets.Remove(target);

        internal static bool ConnectToNameServer()
        {
            if (!Ready(State.Disconnected, "ConnectToNameServer"))
            {
                return false;
            }
            state = State.ToNameServer;
            Post(() =>
            {
                if (state == State.ToNameServer)
                {
                    state = State.NameServer;
                    var regions = new RegionHandler(region);
                    Callbacks(c => c.OnConnected());
                    Callbacks(c => c.OnRegionListReceived(regions));
                }
            });
            return true;
        }

        // The region's master server is the room server: the client says hello with its application id and version
        // (clients of another id or version don't see each other's rooms) and its user id.
        public static bool ConnectToRegion(string region)
        {
            if (state != State.NameServer && !Ready(State.Disconnected, "ConnectToRegion"))
            {
                return false;
            }
            // Only the code local is accepted, in any case and with anything after a slash
            // dropped. Every other region logs an error and returns false, where PUN would connect
            // to that cloud region.
            string code = (region ?? "").Split('/')[0].ToLowerInvariant();
            if (code != RegionCode)
            {
                Debug.LogError("ConnectToRegion() failed: there is no region \"" + region + "\", only \"" + RegionCode + "\" on this machine.");
                return false;
            }
            AppSettings settings = PhotonServerSettings.AppSettings;
            var mine = new object();
            RoomLink opened = RoomLink.Connect(settings.Server ?? "", settings.Port, message => Received(mine, message));
            if (opened == null)
            {
                Debug.LogError("ConnectToRegion() failed: no Photon room server answers at " + settings.Server + ":" + settings.Port + ".");
                return false;
            }
            lock (queue)
            {
                session = mine;
                link = opened;
            }
            string id = AuthValues == null ? null : AuthValues.UserId;
            LocalPlayer.UserId = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            LocalPlayer.ActorNumber = -1;
            state = State.ToMaster;
            Handler();
            link.Send("hello", NetworkingClient.AppId ?? "", NetworkingClient.AppVersion ?? "", LocalPlayer.UserId);
            return true;
        }

        public static void Disconnect()
        {
            if (state == State.Disconnected || state == State.Disconnecting)
            {
                return;
            }
            state = State.Disconnecting;
            Close();
            Post(() => Lost(DisconnectCause.DisconnectByClientLogic));
        }

        // The lobby's room list comes in full after joining it, then as updates whenever a room of the lobby changes.
        // Unlike Photon, a client in a room keeps the lobby, so that one process sees its own room listed.
        public static bool JoinLobby(TypedLobby typedLobby)
        {
            if (!Ready(State.Master, "JoinLobby"))
            {
                return false;
            }
            link.Send("lobby", typedLobby.name);
            return true;
        }

        // The local player's properties go with it into the room.
        public static bool CreateRoom(string roomName, RoomOptions roomOptions)
        {
            if (!Ready(State.Master, "CreateRoom"))
            {
                return false;
            }
            var options = roomOptions ?? new RoomOptions();
            string name = string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName;
            state = State.Joining;
            link.Send("create", name, (int)options.MaxPlayers, options.IsVisible, options.CustomRoomPropertiesForLobby ?? new string[0], LocalPlayer.CustomProperties);
            return true;
        }

        public static bool JoinRoom(string roomName)
        {
            if (!Ready(State.Master, "JoinRoom"))
            {
                return false;
            }
            state = State.Joining;
            link.Send("join", roomName ?? "", LocalPlayer.CustomProperties);
            return true;
        }

        // The player always leaves for good here (src leaves with becomeInactive false); an emptied room is closed.
        public static bool LeaveRoom(bool becomeInactive)
        {
            if (!Ready(State.Joined, "LeaveRoom"))
            {
                return false;
            }
            state = State.Leaving;
            link.Send("leave");
            return true;
        }

        // An event goes to the TargetActors, the sender too when it is among them, else to the other players.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (state != State.Joined)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room");
                return false;
            }
            // The sendOptions and the caching option are ignored: every event goes over the TCP
            // link, reliably and in order, even where PUN would send it unreliably.
            link.Send("event", eventCode, eventContent, raiseEventOptions == null ? null : raiseEventOptions.TargetActors);
            return true;
        }

        // Properties travel to the room server and come back to everyone in the room, the setter too, as a property
        // update; outside a room the local player's own properties change at once.
        internal static bool SetProperties(Room room, Player player, Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0)
            {
                return false;
            }
            Room target = CurrentRoom;
            if (player != null && (target == null || !target.Players.ContainsValue(player)))
            {
                RoomServer.Merge(player.CustomProperties, propertiesToSet);
                return true;
            }
            if (room != null && (state != State.Joined || room != target))
            {
                return false;
            }
            if (player == null)
            {
                link.Send("roomprops", propertiesToSet);
            }
            else
            {
                link.Send("playerprops", player.ActorNumber, propertiesToSet);
            }
            return true;
        }

        // The master client opens, closes, shows or hides the room and sets its player limit for everyone.
        internal static void RoomStateChanged(Room room)
        {
            if (room == CurrentRoom && state == State.Joined)
            {
                link.Send("roomstate", room.IsOpen, room.IsVisible, (int)room.MaxPlayers);
            }
        }

        static void Close()
        {
            lock (queue)
            {
                link?.Close();
                link = null;
                session = null;
            }
        }

        internal static void Post(Action action)
        {
            lock (queue)
            {
                queue.Add(new KeyValuePair<int, Action>(Time.frameCount, action));
            }
            Handler();
        }

        static void Handler()
        {
            if (handler == null)
            {
                var go = new GameObject("PhotonMono");
                handler = go.AddComponent<PhotonHandler>();
                UnityEngine.Object.DontDestroyOnLoad(go);
            }
        }

        // What the room server sends, on the link's thread: handled on the main thread, in the frame after it came;
        // what a closed link still sends is dropped.
        static void Received(object from, object[] message)
        {
            lock (queue)
            {
                if (from == session)
                {
                    queue.Add(new KeyValuePair<int, Action>(Time.frameCount, () => Handle(message)));
                }
            }
        }

        internal static void Pump()
        {
            int frame = Time.frameCount;
            List<KeyValuePair<int, Action>> due;
            lock (queue)
            {
                due = queue.FindAll(item => item.Key != frame);
                queue.RemoveAll(item => item.Key != frame);
            }
            foreach (KeyValuePair<int, Action> item in due)
            {
                try
                {
                    item.Value();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void Handle(object[] m)
        {
            if (m == null)
            {
                if (state != State.Disconnected && state != State.Disconnecting)
                {
                    Debug.LogError("The Photon room server closed the connection.");
                    Close();
                    Lost(DisconnectCause.Exception);
                }
                return;
            }
            Room room = CurrentRoom;
            switch ((string)m[0])
            {
                case "welcome" when state == State.ToMaster:
                    CloudRegion = RegionCode;
                    state = State.Master;
                    Callbacks(c => c.OnConnected());
                    Callbacks(c => c.OnConnectedToMaster());
                    break;
                case "lobbyjoined":
                    lobby = "";
                    Callbacks(c => c.OnJoinedLobby());
                    break;
                case "roomlist" when lobby != null:
                    var list = Array.ConvertAll((object[])m[1], listing => new RoomInfo((object[])listing));
                    Callbacks(c => c.OnRoomListUpdate(new List<RoomInfo>(list)));
                    break;
                case "joined" when state == State.Joining:
                    Enter(m);
                    if ((bool)m[1])
                    {
                        Callbacks(c => c.OnCreatedRoom());
                    }
                    Callbacks(c => c.OnJoinedRoom());
                    break;
                case "createfailed" when state == State.Joining:
                    state = State.Master;
                    Callbacks(c => c.OnCreateRoomFailed((short)(int)m[1], (string)m[2]));
                    break;
                case "joinfailed" when state == State.Joining:
                    state = State.Master;
                    Callbacks(c => c.OnJoinRoomFailed((short)(int)m[1], (string)m[2]));
                    break;
                case "left" when state == State.Leaving:
                    Exit();
                    state = State.ToMaster;
                    Callbacks(c => c.OnLeftRoom());
                    Post(() =>
                    {
                        if (state == State.ToMaster)
                        {
                            state = State.Master;
                            Callbacks(c => c.OnConnectedToMaster());
                        }
                    });
                    break;
                case "entered" when room != null:
                    var entered = new Player((string)m[2]) { ActorNumber = (int)m[1] };
                    RoomServer.Merge(entered.CustomProperties, (Hashtable)m[3]);
                    room.Players[entered.ActorNumber] = entered;
                    room.PlayerCount = room.Players.Count;
                    Callbacks(c => c.OnPlayerEnteredRoom(entered));
                    break;
                case "playerleft" when room != null && room.Players.ContainsKey((int)m[1]):
                    Player left = room.Players[(int)m[1]];
                    room.Players.Remove(left.ActorNumber);
                    room.PlayerCount = room.Players.Count;
                    bool switched = room.masterClientId != (int)m[2];
                    room.masterClientId = (int)m[2];
                    Callbacks(c => c.OnPlayerLeftRoom(left));
                    if (switched && room.GetPlayer(room.masterClientId) is Player master)
                    {
                        Callbacks(c => c.OnMasterClientSwitched(master));
                    }
                    break;
                case "roomprops" when room != null:
                    var changed = (Hashtable)m[1];
                    RoomServer.Merge(room.CustomProperties, changed);
                    Callbacks(c => c.OnRoomPropertiesUpdate(changed));
                    break;
                case "playerprops" when room != null && room.GetPlayer((int)m[1]) is Player player:
                    var playerChanged = (Hashtable)m[2];
                    RoomServer.Merge(player.CustomProperties, playerChanged);
                    Callbacks(c => c.OnPlayerPropertiesUpdate(player, playerChanged));
                    break;
                case "roomstate" when room != null:
                    room.isOpen = (bool)m[1];
                    room.isVisible = (bool)m[2];
                    room.maxPlayers = (byte)(int)m[3];
                    break;
                case "event" when room != null:
                    var data = new EventData { Code = (byte)m[1], Sender = (int)m[2], CustomData = m[3] };
                    Each<IOnEventCallback>(c => c.OnEvent(data));
                    break;
            }
        }

        static bool Ready(State wanted, string operation)
        {
            if (state == wanted)
            {
                return true;
            }
            Debug.LogError(operation + "() failed: the client is " + state + ", it must be " + wanted + ".");
            return false;
        }

        // The room as the server sent it: its state, properties and players, the local one among them.
        static void Enter(object[] m)
        {
            var room = new Room((string)m[2], (bool)m[5], (bool)m[6], (byte)(int)m[7]);
            LocalPlayer.ActorNumber = (int)m[3];
            room.masterClientId = (int)m[4];
            RoomServer.Merge(room.CustomProperties, (Hashtable)m[9]);
            foreach (object[] seat in (object[])m[10])
            {
                var player = (int)seat[0] == LocalPlayer.ActorNumber ? LocalPlayer : new Player((string)seat[1]) { ActorNumber = (int)seat[0] };
                if (player != LocalPlayer)
                {
                    RoomServer.Merge(player.CustomProperties, (Hashtable)seat[2]);
                }
                room.Players[player.ActorNumber] = player;
            }
            room.PlayerCount = room.Players.Count;
            CurrentRoom = room;
            state = State.Joined;
        }

        static void Exit()
        {
            CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
        }

        // The link is closed, by this client or the server: out of the room and disconnected.
        static void Lost(DisconnectCause cause)
        {
            bool inRoom = CurrentRoom != null;
            if (inRoom)
            {
                Exit();
            }
            state = State.Disconnected;
            lobby = null;
            CloudRegion = null;
            if (inRoom)
            {
                Callbacks(c => c.OnLeftRoom());
            }
            Callbacks(c => c.OnDisconnected(cause));
        }

        static void Callbacks(Action<MonoBehaviourPunCallbacks> call) => Each(call);

        static void Each<T>(Action<T> call)
        {
            foreach (object target in targets.ToArray())
            {
                if (target is T t)
                {
                    try
                    {
                        call(t);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    internal class PhotonHandler : MonoBehaviour
    {
        void Update() => PhotonNetwork.Pump();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);

        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnConnected()
        {
        }

        public virtual void OnConnectedToMaster()
        {
        }

        public virtual void OnJoinedLobby()
        {
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }

        public virtual void OnRegionListReceived(RegionHandler regionHandler)
        {
        }

        public virtual void OnCreatedRoom()
        {
        }

        public virtual void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public virtual void OnRoomListUpdate(List<RoomInfo> roomList)
        {
        }
    }
}

namespace Photon.Pun.UtilityScripts
{
    // src names this namespace in a using directive only.
    public static class UtilityScriptsNamespace
    {
    }
}
