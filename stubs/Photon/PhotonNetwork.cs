// Stand-in for PUN2's PhotonNetwork and MonoBehaviourPunCallbacks (the Photon cloud is not available here): one client
// with a name server, master server, lobby and room server of its own in this process, one region for this machine.
// Requests are answered through callbacks delivered the way Photon delivers them: on the main thread, in a later frame,
// pumped by a hidden MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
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
        const short GameIdAlreadyExists = 32766;
        const short GameFull = 32765;
        const short GameGone = 32758; // a game that is missing or closed: the code src reads as "lobby closed"

        static readonly Region region = new Region(RegionCode);
        static readonly List<object> targets = new List<object>();
        static readonly List<KeyValuePair<int, Action>> queue = new List<KeyValuePair<int, Action>>();
        static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        static readonly List<Room> changedListings = new List<Room>();
        static State state;
        static string lobby;
        static PhotonHandler handler;

        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static AuthenticationValues AuthValues { get; set; }
        public static string GameVersion { get; set; }
        public static string AppVersion => NetworkingClient.AppVersion;
        public static string CloudRegion { get; private set; }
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

        public static bool ConnectToRegion(string region)
        {
            if (state != State.NameServer && !Ready(State.Disconnected, "ConnectToRegion"))
            {
                return false;
            }
            string code = (region ?? "").Split('/')[0].ToLowerInvariant();
            if (code != RegionCode)
            {
                Debug.LogError("ConnectToRegion() failed: there is no region \"" + region + "\", only \"" + RegionCode + "\" on this machine.");
                return false;
            }
            state = State.ToMaster;
            Post(() =>
            {
                if (state == State.ToMaster)
                {
                    string id = AuthValues == null ? null : AuthValues.UserId;
                    LocalPlayer.UserId = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
                    CloudRegion = code;
                    state = State.Master;
                    Callbacks(c => c.OnConnected());
                    Callbacks(c => c.OnConnectedToMaster());
                }
            });
            return true;
        }

        public static void Disconnect()
        {
            if (state == State.Disconnected || state == State.Disconnecting)
            {
                return;
            }
            state = State.Disconnecting;
            Post(() =>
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
                Callbacks(c => c.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
            });
        }

        // The lobby's room list comes in full after joining it, then as updates whenever a room of the lobby changes.
        // Unlike Photon, a client in a room keeps the lobby, so that one process sees its own room listed.
        public static bool JoinLobby(TypedLobby typedLobby)
        {
            if (!Ready(State.Master, "JoinLobby"))
            {
                return false;
            }
            string name = typedLobby.name;
            Post(() =>
            {
                if (state != State.Master)
                {
                    return;
                }
                lobby = name;
                Callbacks(c => c.OnJoinedLobby());
                Post(() =>
                {
                    if (lobby == name)
                    {
                        var list = new List<RoomInfo>();
                        foreach (Room room in rooms.Values)
                        {
                            if (room.lobby == name && room.IsVisible)
                            {
                                list.Add(room.Listing(false));
                            }
                        }
                        Callbacks(c => c.OnRoomListUpdate(list));
                    }
                });
            });
            return true;
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions)
        {
            if (!Ready(State.Master, "CreateRoom"))
            {
                return false;
            }
            string name = string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName;
            var room = new Room(name, roomOptions ?? new RoomOptions(), lobby ?? "");
            state = State.Joining;
            Post(() =>
            {
                if (state != State.Joining)
                {
                    return;
                }
                if (rooms.ContainsKey(name))
                {
                    state = State.Master;
                    Callbacks(c => c.OnCreateRoomFailed(GameIdAlreadyExists, "A game with the specified id already exist."));
                    return;
                }
                rooms[name] = room;
                Enter(room);
                Callbacks(c => c.OnCreatedRoom());
                Callbacks(c => c.OnJoinedRoom());
            });
            return true;
        }

        public static bool JoinRoom(string roomName)
        {
            if (!Ready(State.Master, "JoinRoom"))
            {
                return false;
            }
            state = State.Joining;
            Post(() =>
            {
                if (state != State.Joining)
                {
                    return;
                }
                rooms.TryGetValue(roomName ?? "", out Room room);
                short code = room == null || !room.IsOpen ? GameGone
                    : room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers ? GameFull : (short)0;
                if (code != 0)
                {
                    state = State.Master;
                    string message = room == null ? "Game does not exist" : code == GameFull ? "Game full" : "Game closed";
                    Callbacks(c => c.OnJoinRoomFailed(code, message));
                    return;
                }
                Enter(room);
                Callbacks(c => c.OnJoinedRoom());
            });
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
            Post(() =>
            {
                if (state != State.Leaving)
                {
                    return;
                }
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
            });
            return true;
        }

        // This process hosts one player, the local one: it receives an event when it is among the TargetActors
        // (without them an event goes to the other players only).
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (state != State.Joined)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room");
                return false;
            }
            Room room = CurrentRoom;
            int sender = LocalPlayer.ActorNumber;
            int[] to = raiseEventOptions == null ? null : raiseEventOptions.TargetActors;
            if (to != null && Array.IndexOf(to, sender) >= 0)
            {
                var data = new EventData { Code = eventCode, Sender = sender, CustomData = Copy(eventContent) };
                Post(() =>
                {
                    if (CurrentRoom == room && LocalPlayer.ActorNumber == sender)
                    {
                        Each<IOnEventCallback>(c => c.OnEvent(data));
                    }
                });
            }
            return true;
        }

        // Test-facing (one client per process): the room server seats another client's player in the current room.
        public static Player SeatOtherPlayer(string userId)
        {
            Room room = CurrentRoom;
            var player = new Player(userId) { ActorNumber = ++room.lastActor };
            room.Players[player.ActorNumber] = player;
            room.PlayerCount = room.Players.Count;
            Listed(room);
            Post(() => Callbacks(c => c.OnPlayerEnteredRoom(player)));
            return player;
        }

        // Properties travel to the room server and come back to everyone in the room, the setter too, as a property
        // update; outside a room the local player's own properties change at once.
        internal static bool SetProperties(Room room, Player player, Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0)
            {
                return false;
            }
            var changed = (Hashtable)Copy(propertiesToSet);
            Room target = CurrentRoom;
            if (player != null && (target == null || !target.Players.ContainsValue(player)))
            {
                Merge(player.CustomProperties, changed);
                return true;
            }
            if (room != null && (state != State.Joined || room != target))
            {
                return false;
            }
            Post(() =>
            {
                if (CurrentRoom != target)
                {
                    return;
                }
                if (player == null)
                {
                    Merge(room.CustomProperties, changed);
                    Listed(room);
                    Callbacks(c => c.OnRoomPropertiesUpdate(changed));
                }
                else
                {
                    Merge(player.CustomProperties, changed);
                    Callbacks(c => c.OnPlayerPropertiesUpdate(player, changed));
                }
            });
            return true;
        }

        internal static void Listed(Room room)
        {
            if (!changedListings.Contains(room))
            {
                changedListings.Add(room);
            }
        }

        internal static void Post(Action action)
        {
            queue.Add(new KeyValuePair<int, Action>(Time.frameCount, action));
            if (handler == null)
            {
                var go = new GameObject("PhotonMono");
                handler = go.AddComponent<PhotonHandler>();
                UnityEngine.Object.DontDestroyOnLoad(go);
            }
        }

        internal static void Pump()
        {
            int frame = Time.frameCount;
            var due = queue.FindAll(item => item.Key != frame);
            queue.RemoveAll(item => item.Key != frame);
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
            if (changedListings.Count == 0)
            {
                return;
            }
            var update = new List<RoomInfo>();
            foreach (Room room in changedListings)
            {
                if (lobby != null && room.lobby == lobby)
                {
                    update.Add(room.Listing(!rooms.TryGetValue(room.Name, out Room live) || live != room));
                }
            }
            changedListings.Clear();
            if (update.Count > 0)
            {
                Callbacks(c => c.OnRoomListUpdate(update));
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

        static void Enter(Room room)
        {
            int actor = ++room.lastActor;
            LocalPlayer.ActorNumber = actor;
            room.Players[actor] = LocalPlayer;
            if (!room.Players.ContainsKey(room.masterClientId))
            {
                room.masterClientId = actor;
            }
            room.PlayerCount = room.Players.Count;
            CurrentRoom = room;
            state = State.Joined;
            Listed(room);
        }

        static void Exit()
        {
            Room room = CurrentRoom;
            CurrentRoom = null;
            room.Players.Remove(LocalPlayer.ActorNumber);
            LocalPlayer.ActorNumber = -1;
            room.PlayerCount = room.Players.Count;
            if (room.PlayerCount == 0)
            {
                rooms.Remove(room.Name);
            }
            Listed(room);
        }

        static void Merge(Hashtable into, Hashtable changed)
        {
            foreach (DictionaryEntry entry in changed)
            {
                if (entry.Value == null)
                {
                    into.Remove(entry.Key);
                }
                else
                {
                    into[entry.Key] = entry.Value;
                }
            }
        }

        // What goes over the wire is serialized: the receiver gets its own arrays and tables.
        static object Copy(object value)
        {
            switch (value)
            {
                case Hashtable table:
                    var tableCopy = new Hashtable();
                    foreach (DictionaryEntry entry in table)
                    {
                        tableCopy[entry.Key] = Copy(entry.Value);
                    }
                    return tableCopy;
                case object[] items:
                    var itemsCopy = (object[])items.Clone();
                    for (int i = 0; i < itemsCopy.Length; i++)
                    {
                        itemsCopy[i] = Copy(itemsCopy[i]);
                    }
                    return itemsCopy;
                case Array array:
                    return array.Clone();
                default:
                    return value;
            }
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
