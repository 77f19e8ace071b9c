/*
 * Keeps one matchmaking connection and, while a lobby is joined, runs a coroutine that mirrors
 * state between this client and the lobby's shared key/value data. ConnectToMatchmaking builds the
 * user, lobby and friend-info helpers once a client arrives, Update calls ReadP2P every frame, and
 * DisconnectFromMatchmaking tears the helpers down. The nested structs are fixed-order binary
 * records written to FastOutStream and read from FastInStream, then stored as Base64 strings under
 * the key constants. The lobby owner publishes title, user count, rules and twenty match slots and
 * runs match making over them, other members read those values, and every member publishes its own
 * ConnectedPlayerSetup as member data. Outside code edits the public setup fields and raises the
 * matching flag so the next coroutine pass uploads them.
 */
using Quatevik.Async;
using System;
using System.Collections;
using System.Collections.Generic;
using SlapNetwork;
using UnityEngine;
using Melvorio;

namespace Melvorio{
    public class TestOnlineLobby : MonoBehaviour{
        /// <summary>
        /// The three helpers below are set together in ConnectComplete and nulled together in
        /// DisconnectFromMatchmaking, so between those calls they are either all present or all
        /// null.
        /// </summary>
        SlapNetLobbyListings lobbies;
        SlapNetUserListings users;
        SlapNetUserInfo userinfo;
        IClient slapNetClient;
        /// <summary>
        /// Held only while a connect attempt is pending; every completion path invokes it at most
        /// once and then clears it so it cannot fire a second time.
        /// </summary>
        Action<bool> connectionCallback;

        /// <summary>
        /// Lobby data keys: the title, user count and rules keys are lobby-wide values that only
        /// the owner writes, while the state key holds each member's own member data.
        /// </summary>
        public const string LobbyVersionKey = "version";
        public const string LobbyTitleKey = "title";
        public const string LobbyUserCountKey = "users";
        public const string RulesKey = "rules";
        public const string UserLobbyStateKey = "state";

        /// <summary>
        /// Reports Disconnected when no client is held, so callers can query it before any
        /// connection exists without a null check.
        /// </summary>
        public ConnectionStatus CurrentConnectionStatus{get{
            if(slapNetClient != null){
                return slapNetClient.ConnectionStatus;
            }
            return ConnectionStatus.Disconnected;
        }}

        /// <summary>
        /// Null before a connection exists or after DisconnectFromMatchmaking.
        /// </summary>
        public IUser User{get{
            if(slapNetClient == null){
                return null;
            }
            return slapNetClient.User;
        }}

        /// <summary>
        /// With a client already held, success is reported at once and no new connection is made.
        /// Otherwise the callback is parked in connectionCallback and answered later by
        /// ConnectComplete, or by the Catch handler if the connect job fails.
        /// </summary>
        public void ConnectToMatchmaking(Action<bool> result) {
            if(slapNetClient != null){
                result?.Invoke(true);
                return;
            }
            connectionCallback = result;
            // The application is initialised before the network connect starts.
            SlapNet.GetApplication().Init();
            // On failure the client is cleared so the next ConnectToMatchmaking call tries again
            // instead of taking the early success path.
            DoConnect().Catch((Exception error) => {
                Debug.LogWarning("Error starting network");
                Debug.LogException(error);
                slapNetClient = null;
                connectionCallback?.Invoke(false);
                connectionCallback = null;
            });
        }

        private Job DoConnect() {
            // Connects on the current platform with default ConnectParams and hands the resulting
            // client to ConnectComplete.
            return SlapNet.GetNetwork().Connect(SlapNet.GetPlatform(), default(ConnectParams)).Then((IClient client) => {
                ConnectComplete(client);
            });
        }

        private void ConnectComplete(IClient client) {
            if(client != null){
                slapNetClient = client;
                // users is built first because the lobby listings take it as a constructor
                // argument.
                users = new SlapNetUserListings(slapNetClient);
                lobbies = new SlapNetLobbyListings(slapNetClient, users);
                userinfo = new SlapNetUserInfo(slapNetClient);

                connectionCallback?.Invoke(true);
                connectionCallback = null;
                return;
            }
            // A null client is reported as failure and leaves all helpers unset.
            connectionCallback?.Invoke(false);
            connectionCallback = null;
        }

        /// <summary>
        /// Does nothing when no client is held. Otherwise lobbies, peer connections and friend info
        /// are released before the client itself disconnects. A running lobby routine sees the
        /// nulls at its next loop check and leaves its loop.
        /// </summary>
        public void DisconnectFromMatchmaking() {
            if(slapNetClient != null){
                lobbies.Clear();
                lobbies = null;

                users.CloseAllConnections();
                users.ClearAllConnections();
                users = null;

                userinfo.ClearAllFriendInfo();
                userinfo = null;

                slapNetClient.Disconnect();
                slapNetClient = null;
            }
        }

        /// <summary>
        /// Each TryGet method hands out the current helper and returns false while that helper is
        /// null, which is the case between connections.
        /// </summary>
        public bool TryGetLobbies(out SlapNetLobbyListings l){
            l = lobbies;
            return lobbies != null;
        }

        public bool TryGetUsers(out SlapNetUserListings u){
            u = users;
            return users != null;
        }

        public bool TryGetUserInfo(out SlapNetUserInfo u){
            u = userinfo;
            return userinfo != null;
        }

        /// <summary>
        /// Runs every frame while users exists, independent of whether the lobby routine is
        /// running.
        /// </summary>
        private void Update() {
            if(users != null){
                users.ReadP2P();
            }
        }

        /// <summary>
        /// Three one-byte fields written and read in the same order; the bytes constant is
        /// declared, not computed, so it must change along with the field list.
        /// </summary>
        public struct CharacterSetup{
            public byte character;
            public byte skin;
            public byte color;

            public bool Equal(CharacterSetup other){
                return character == other.character 
                    && skin == other.skin 
                    && color == other.color;
            }

            public const int bytes = 3;

            public void WriteBytes(FastOutStream arr){
                arr.Write(character);
                arr.Write(skin);
                arr.Write(color);
            }
            public void ReadBytes(FastInStream arr){
                character = arr.ReadByte();
                skin = arr.ReadByte();
                color = arr.ReadByte();
            }
        }

        /// <summary>
        /// One-byte stage record with both stream and raw-array forms of reading and writing.
        /// </summary>
        public struct StageSetup{
            public byte stage;

            public bool Equal(StageSetup other){
                return stage == other.stage;
            }

            public const int bytes = 1;

            /// <summary>
            /// Writes the stage at arr[i] and returns the next free index so calls can be chained;
            /// with i = 5 it writes arr[5] and returns 6. An index past the array end throws
            /// IndexOutOfRangeException.
            /// </summary>
            public int WriteBytes(byte[] arr, int i){
                arr[i++] = stage;
                return i;
            }
            public void WriteBytes(FastOutStream arr){
                arr.Write(stage);
            }
            public void ReadBytes(FastInStream arr){
                stage = arr.ReadByte();
            }
            /// <summary>
            /// Mirror of the array writer: reads arr[i] and returns i + 1.
            /// </summary>
            public int ReadBytes(byte[] arr, int i){
                stage = arr[i++];
                return i;
            }
        }

        /// <summary>
        /// A team byte followed by the character and stage records, 1 + 3 + 1 = 5 bytes, which
        /// matches bytes.
        /// </summary>
        public struct PlayerSetup{
            public byte team;
            public CharacterSetup character;
            public StageSetup stage;

            public bool Equal(PlayerSetup other){
                return team == other.team && character.Equal(other.character) && stage.Equal(other.stage);
            }

            public const int bytes = 5;

            /// <summary>
            /// Every field is zero: team 0 and zeroed character and stage records.
            /// </summary>
            public static PlayerSetup Default{get{
                return new PlayerSetup(){
                    team = 0,
                    character = new CharacterSetup(),
                    stage = new StageSetup()
                };
            }}

            public void WriteBytes(FastOutStream arr){
                arr.Write(team);
                character.WriteBytes(arr);
                stage.WriteBytes(arr);
            }
            public void ReadBytes(FastInStream arr){
                team = arr.ReadByte();
                character.ReadBytes(arr);
                stage.ReadBytes(arr);
            }
        }

        /// <summary>
        /// Layout is players, tryLock, stage, then player0 to player3 in slot order; ReadBytes must
        /// consume fields in exactly the order WriteBytes emits them.
        /// </summary>
        public struct PlayerMatchSetup{
            public byte players;
            public bool tryLock;
            public StageSetup stage;

            public PlayerSetup player0;
            public PlayerSetup player1;
            public PlayerSetup player2;
            public PlayerSetup player3;

            /// <summary>
            /// tryLock takes no part in this comparison, so two setups that differ only there
            /// compare equal.
            /// </summary>
            public bool Equal(PlayerMatchSetup other){
                return players == other.players
                    && stage.Equal(other.stage)
                    && player0.Equal(other.player0)
                    && player1.Equal(other.player1)
                    && player2.Equal(other.player2)
                    && player3.Equal(other.player3);
            }

            public const int bytes = 23;

            /// <summary>
            /// players starts at 4. Because PlayerSetup is a struct, assigning player0 to the other
            /// slots copies the value, so later edits to one slot do not affect the others.
            /// </summary>
            public static PlayerMatchSetup Default{get{
                PlayerMatchSetup pms = new PlayerMatchSetup(){
                    players = 4,
                    tryLock = false,
                    stage = new StageSetup()
                };
                pms.player0 = PlayerSetup.Default;
                pms.player1 = pms.player0;
                pms.player2 = pms.player0;
                pms.player3 = pms.player0;
                return pms;
            }}

            /// <summary>
            /// Maps 0..3 to player0..player3. Other indexes read PlayerSetup.Default, and writes to
            /// them are ignored. The getter returns a copy, so changing a slot means reading it,
            /// modifying it and writing it back through the setter.
            /// </summary>
            public PlayerSetup this[int player]{
                get{
                    switch(player){
                        case 0:
                            return player0;
                        case 1:
                            return player1;
                        case 2:
                            return player2;
                        case 3:
                            return player3;
                    }
                    return PlayerSetup.Default;
                }
                set{
                    switch(player){
                        case 0:
                            player0 = value;
                            break;
                        case 1:
                            player1 = value;
                            break;
                        case 2:
                            player2 = value;
                            break;
                        case 3:
                            player3 = value;
                            break;
                    }
                }
            }

            public void WriteBytes(FastOutStream arr){
                arr.Write(players);
                arr.Write(tryLock);
                stage.WriteBytes(arr);
                player0.WriteBytes(arr);
                player1.WriteBytes(arr);
                player2.WriteBytes(arr);
                player3.WriteBytes(arr);
            }
            public void ReadBytes(FastInStream arr){
                players = arr.ReadByte();
                tryLock = arr.ReadBoolean();
                stage.ReadBytes(arr);
                player0.ReadBytes(arr);
                player1.ReadBytes(arr);
                player2.ReadBytes(arr);
                player3.ReadBytes(arr);
            }
        }

        /// <summary>
        /// Sent as a single byte in ConnectedPlayerSetup, so any value added here must stay within
        /// 0..255.
        /// </summary>
        public enum PlayerStatus: int{
            Idle = 0,
            Searching = 1,
            InMatch = 2,
            Ready = 3,
            Locked = 4,
            Loading = 5,
            Prepared = 6,
            Running = 7,
            Results = 8,
            LeavingMatch = 9
        }

        /// <summary>
        /// Per-member state that each client publishes under UserLobbyStateKey and that the lobby
        /// routine decodes into userData for every member.
        /// </summary>
        public struct ConnectedPlayerSetup{
            public bool isTwoPlayers;
            public PlayerStatus status1;
            public PlayerStatus status2;

            public PlayerSetup player1;
            public PlayerSetup player2;

            /// <summary>
            /// inMatch and wantMatch store an index plus one, so 0 means no index.
            /// </summary>
            public byte inMatch;
            public bool spectating;
            public byte wantMatch;

            public IUser wantMatchWithPlayer;
            public PlayerMatchSetup matchSetup;

            /// <summary>
            /// For example, setting InMatchIndex to 4 stores 5 and reads back 4, and inMatch = 0
            /// reads back -1. An index of 255 or more wraps when cast to byte; 255 becomes 0 and
            /// reads back as -1.
            /// </summary>
            public int InMatchIndex{
                get{return inMatch - 1;}
                set{inMatch = (byte)(value + 1);}
            }
            public int WantMatchIndex{
                get{return wantMatch - 1;}
                set{wantMatch = (byte)(value + 1);}
            }

            public const int bytes = 40;

            /// <summary>
            /// player2 is a copy of player1, which is itself PlayerSetup.Default.
            /// </summary>
            public static ConnectedPlayerSetup Default{get{
                ConnectedPlayerSetup cps = new ConnectedPlayerSetup(){
                    isTwoPlayers = false,
                    status1 = PlayerStatus.Idle,
                    status2 = PlayerStatus.Idle,
                    player1 = PlayerSetup.Default,
                    inMatch = 0,
                    spectating = false,
                    wantMatch = 0,
                    wantMatchWithPlayer = null,
                    matchSetup = PlayerMatchSetup.Default
                };
                cps.player2 = cps.player1;
                return cps;
            }}

            /// <summary>
            /// Resets statuses, match indexes, spectating, the wanted partner and matchSetup, but
            /// leaves isTwoPlayers, player1 and player2 as they were.
            /// </summary>
            public void ClearSearchAndIdle(){
                status1 = PlayerStatus.Idle;
                status2 = PlayerStatus.Idle;
                inMatch = 0;
                spectating = false;
                wantMatch = 0;
                wantMatchWithPlayer = null;
                matchSetup = PlayerMatchSetup.Default;
            }

            /// <summary>
            /// wantMatchWithPlayer goes through GameParse.WriteUser, and ReadBytes decodes it with
            /// GameParse.ReadUser at the same position.
            /// </summary>
            public void WriteBytes(FastOutStream arr){
                arr.Write(isTwoPlayers);
                arr.Write((byte)status1);
                arr.Write((byte)status2);

                player1.WriteBytes(arr);
                player2.WriteBytes(arr);

                arr.Write(inMatch);
                arr.Write(spectating);
                arr.Write(wantMatch);

                GameParse.WriteUser(arr, wantMatchWithPlayer);
                matchSetup.WriteBytes(arr);
            }
            public void ReadBytes(FastInStream arr){
                isTwoPlayers = arr.ReadBoolean();
                status1 = (PlayerStatus)arr.ReadByte();
                status2 = (PlayerStatus)arr.ReadByte();

                player1.ReadBytes(arr);
                player2.ReadBytes(arr);

                inMatch = arr.ReadByte();
                spectating = arr.ReadBoolean();
                wantMatch = arr.ReadByte();

                wantMatchWithPlayer = GameParse.ReadUser(arr);
                matchSetup.ReadBytes(arr);
            }
        }

        /// <summary>
        /// Lobby rules that the owner uploads under RulesKey and other members read back.
        /// </summary>
        public struct RulesSetup{
            public byte players;
            public GameModeSetup.ModeConfig mode;
            public GameModeSetup.ItemConfig items;

            public const int bytes = 23;

            /// <summary>
            /// players is not set here, so it stays 0.
            /// </summary>
            public static RulesSetup Default{get{
                RulesSetup rules = new RulesSetup(){
                    mode = default(GameModeSetup.ModeConfig),
                    items = default(GameModeSetup.ItemConfig)
                };
                return rules;
            }}

            public void WriteBytes(FastOutStream arr){
                arr.Write(players);
                mode.WriteBytes(arr);
                items.WriteBytes(arr);
            }
            public void ReadBytes(FastInStream arr){
                players = arr.ReadByte();
                mode.ReadBytes(arr);
                items.ReadBytes(arr);
            }
        }

        /// <summary>
        /// One of the twenty match slots kept in lobby data. playersVisited, playersAccepted and
        /// assignedCaptain are bitmasks whose bit i refers to playerMatched{i}, so any change to
        /// which slot holds a user must keep those bits in line.
        /// </summary>
        public struct MatchSetup{
            public bool active;
            public bool openedByPlayer;

            public byte players;
            public byte assignedCaptain;
            
            public IUser playerMatched0;
            public IUser playerMatched1;
            public IUser playerMatched2;
            public IUser playerMatched3;

            public byte playersVisited;
            public byte playersAccepted;

            public RulesSetup rules;

            /// <summary>
            /// Maps 0..3 to the four player slots; other indexes read null, and writes to them are
            /// ignored.
            /// </summary>
            public IUser this[int player]{
                get{
                    switch(player){
                        case 0:
                            return playerMatched0;
                        case 1:
                            return playerMatched1;
                        case 2:
                            return playerMatched2;
                        case 3:
                            return playerMatched3;
                    }
                    return null;
                }
                set{
                    switch(player){
                        case 0:
                            playerMatched0 = value;
                            break;
                        case 1:
                            playerMatched1 = value;
                            break;
                        case 2:
                            playerMatched2 = value;
                            break;
                        case 3:
                            playerMatched3 = value;
                            break;
                    }
                }
            }

            /// <summary>
            /// Counts non-null slots. For example, slots A, null, B, null give 2, and a user placed
            /// in two slots is counted twice.
            /// </summary>
            public int AmountMatched {
                get {
                    int num = 0;
                    for(int i = 0; i < 4; i++){
                        IUser uuid = this[i];
                        if(uuid != null){
                            num++;
                        }
                    }
                    return num;
                }
            }

            /// <summary>
            /// Returns the lowest slot whose user is set and whose bit is set in assignedCaptain. A
            /// bit on an empty slot is skipped, and null is returned when no slot qualifies.
            /// </summary>
            public IUser MatchCaptain { get {
                if(playerMatched0 != null && ByteUtility.GetBit(assignedCaptain, 0)){
                    return playerMatched0;
                }
                if(playerMatched1 != null && ByteUtility.GetBit(assignedCaptain, 1)){
                    return playerMatched1;
                }
                if(playerMatched2 != null && ByteUtility.GetBit(assignedCaptain, 2)){
                    return playerMatched2;
                }
                if(playerMatched3 != null && ByteUtility.GetBit(assignedCaptain, 3)){
                    return playerMatched3;
                }
                return null;
            }}

            /// <summary>
            /// Compares by reference and picks the first slot holding this exact object. The mask
            /// is built from 0 rather than from the old value, so a previous captain's bit never
            /// carries over. A null or absent user clears the mask.
            /// </summary>
            public void AssignCaptain(IUser uuid){
                if(uuid == null){
                    assignedCaptain = 0;
                    return;
                }
                
                if(ReferenceEquals(uuid, playerMatched0)){
                    assignedCaptain = ByteUtility.SetBit(0, 0, true);
                    return;
                }
                if(ReferenceEquals(uuid, playerMatched1)){
                    assignedCaptain = ByteUtility.SetBit(0, 1, true);
                    return;
                }
                if(ReferenceEquals(uuid, playerMatched2)){
                    assignedCaptain = ByteUtility.SetBit(0, 2, true);
                    return;
                }
                if(ReferenceEquals(uuid, playerMatched3)){
                    assignedCaptain = ByteUtility.SetBit(0, 3, true);
                    return;
                }

                assignedCaptain = 0;
            }

            /// <summary>
            /// Returns the lowest slot index holding this exact object, or -1 for null or for a
            /// user held in no slot.
            /// </summary>
            public int HasMatchedIndex(IUser uuid){
                if(uuid == null){
                    return -1;
                }
                if(!ReferenceEquals(playerMatched0, uuid)){
                    if(!ReferenceEquals(playerMatched1, uuid)){
                        if(!ReferenceEquals(playerMatched2, uuid)){
                            if(!ReferenceEquals(playerMatched3, uuid)){
                                return -1;
                            }else{
                                return 3;
                            }
                        }else{
                            return 2;
                        }
                    }else{
                        return 1;
                    }
                }
                return 0;
            }

            /// <summary>
            /// Counts every slot holding the object, which can exceed one because AddMatched does
            /// not check for a user already being present.
            /// </summary>
            public int HasMatchedTimes(IUser uuid){
                if(uuid == null){
                    return 0;
                }
                int times = 0;
                for(int i = 0; i < 4; i++){
                    if(ReferenceEquals(this[i], uuid)){
                        times++;
                    }
                }
                return times;
            }

            public bool HasMatched(IUser uuid){
                return HasMatchedIndex(uuid) >= 0;
            }

            /// <summary>
            /// Fills the first empty slot. A user already present is added again, and when all four
            /// slots are full the call does nothing.
            /// </summary>
            public void AddMatched(IUser uuid){
                if(uuid == null){
                    return;
                }
                for(int i = 0; i < 4; i++){
                    IUser au = this[i];
                    if(au == null){
                        this[i] = uuid;
                        break;
                    }
                }
            }

            /// <summary>
            /// Clears the accept and visit bits of every slot holding the user, while the slots
            /// still hold it, then clears those slots.
            /// </summary>
            public void RemoveMatched(IUser uuid){
                if(uuid == null){
                    return;
                }

                UnAcceptPlayer(uuid);
                UnVisitPlayer(uuid);
                // Every slot holding the user is cleared, not only the first.
                if(ReferenceEquals(playerMatched0, uuid)){
                    playerMatched0 = null;
                }
                if(ReferenceEquals(playerMatched1, uuid)){
                    playerMatched1 = null;
                }
                if(ReferenceEquals(playerMatched2, uuid)){
                    playerMatched2 = null;
                }
                if(ReferenceEquals(playerMatched3, uuid)){
                    playerMatched3 = null;
                }
            }

            /// <summary>
            /// AcceptPlayer and VisitPlayer set the bit for every slot holding the user, and the Un
            /// variants clear those bits; a user held in no slot leaves the mask unchanged.
            /// </summary>
            public void AcceptPlayer(IUser uuid){
                if(uuid == null){
                    return;
                }
                for(int i = 0; i < 4; i++){
                    IUser au = this[i];
                    if(ReferenceEquals(au, uuid)){
                        this.playersAccepted = ByteUtility.SetBit(this.playersAccepted, i, true);
                    }
                }
            }

            public void VisitPlayer(IUser uuid){
                if(uuid == null){
                    return;
                }
                for(int i = 0; i < 4; i++){
                    IUser au = this[i];
                    if(ReferenceEquals(au, uuid)){
                        this.playersVisited = ByteUtility.SetBit(this.playersVisited, i, true);
                    }
                }
            }

            public void UnAcceptPlayer(IUser uuid){
                if(uuid == null){
                    return;
                }
                for(int i = 0; i < 4; i++){
                    IUser au = this[i];
                    if(ReferenceEquals(au, uuid)){
                        this.playersAccepted = ByteUtility.SetBit(this.playersAccepted, i, false);
                    }
                }
            }

            public void UnVisitPlayer(IUser uuid){
                if(uuid == null){
                    return;
                }
                for(int i = 0; i < 4; i++){
                    IUser au = this[i];
                    if(ReferenceEquals(au, uuid)){
                        this.playersVisited = ByteUtility.SetBit(this.playersVisited, i, false);
                    }
                }
            }

            /// <summary>
            /// Checks only the first slot holding the user, so with duplicates the bits of any
            /// later slots are not consulted.
            /// </summary>
            public bool PlayerAccepted(IUser uuid){
                if(uuid == null){
                    return false;
                }
                for(int i = 0; i < 4; i++){
                    IUser au = this[i];
                    if(ReferenceEquals(au, uuid)){
                        return ByteUtility.GetBit(this.playersAccepted, i);
                    }
                }
                return false;
            }

            public bool PlayerVisited(IUser uuid){
                if(uuid == null){
                    return false;
                }
                for(int i = 0; i < 4; i++){
                    IUser au = this[i];
                    if(ReferenceEquals(au, uuid)){
                        return ByteUtility.GetBit(this.playersVisited, i);
                    }
                }
                return false;
            }

            public const int bytes = 33;

            /// <summary>
            /// An inactive slot for four players with no users, no bits set and default rules.
            /// </summary>
            public static MatchSetup Default{get{
                MatchSetup ms = new MatchSetup(){
                    active = false,
                    openedByPlayer = false,
                    players = 4,
                    assignedCaptain = 0,
                    playerMatched0 = null,
                    playerMatched1 = null,
                    playerMatched2 = null,
                    playerMatched3 = null,
                    playersVisited = 0,
                    playersAccepted = 0,
                    rules = RulesSetup.Default
                };
                return ms;
            }}

            /// <summary>
            /// The users are written between the byte fields and the visit and accept masks;
            /// ReadBytes follows the same order.
            /// </summary>
            public void WriteBytes(FastOutStream arr){
                arr.Write(active);
                arr.Write(openedByPlayer);

                arr.Write(players);
                arr.Write(assignedCaptain);

                GameParse.WriteUser(arr, playerMatched0);
                GameParse.WriteUser(arr, playerMatched1);
                GameParse.WriteUser(arr, playerMatched2);
                GameParse.WriteUser(arr, playerMatched3);

                arr.Write(playersVisited);
                arr.Write(playersAccepted);

                rules.WriteBytes(arr);
            }
            public void ReadBytes(FastInStream arr){
                active = arr.ReadBoolean();
                openedByPlayer = arr.ReadBoolean();

                players = arr.ReadByte();
                assignedCaptain = arr.ReadByte();
                
                playerMatched0 = GameParse.ReadUser(arr);
                playerMatched1 = GameParse.ReadUser(arr);
                playerMatched2 = GameParse.ReadUser(arr);
                playerMatched3 = GameParse.ReadUser(arr);

                playersVisited = arr.ReadByte();
                playersAccepted = arr.ReadByte();

                rules.ReadBytes(arr);
            }
        }

        /// <summary>
        /// Must equal the length of MatchKeys, because the lobby loops index MatchKeys with i below
        /// MatchCount.
        /// </summary>
        public const int MatchCount = 20;

        /// <summary>
        /// Display strings: on non-owners the lobby routine overwrites them from lobby data on each
        /// pass.
        /// </summary>
        [NonSerialized]
        public string lobbyTitle = "Lobby";
        [NonSerialized]
        public string lobbyUserCount = "0/0";

        /// <summary>
        /// Set by outside code on the owner. The routine uploads the title and user count and
        /// clears the flag only while this client owns the lobby; on a non-owner the flag stays
        /// set.
        /// </summary>
        [NonSerialized]
        public bool uploadLobbyTitle = false;

        /// <summary>
        /// Outside code edits this and sets localSetupChanged; the routine then publishes it as
        /// member data and clears the flag.
        /// </summary>
        public ConnectedPlayerSetup localSetup = ConnectedPlayerSetup.Default;
        [NonSerialized]
        public bool localSetupChanged = false;

        /// <summary>
        /// On non-owners this is replaced from lobby data on each pass, so local edits there do not
        /// persist.
        /// </summary>
        public RulesSetup lobbyRules = RulesSetup.Default;
        [NonSerialized]
        public bool uploadRules = false;
        
        public readonly static string[] MatchKeys = { 
            "m01","m02","m03","m04","m05","m06","m07","m08","m09","m10",
            "m11","m12","m13","m14","m15","m16","m17","m18","m19","m20"
        };
        /// <summary>
        /// Null until ResetLobbyState or the lobby routine first runs; GetMatchSetup throws
        /// NullReferenceException before then.
        /// </summary>
        private MatchSetup[] lobbyMatches = null;

        /// <summary>
        /// Shared scratch streams: every use clears the output stream or assigns new input before
        /// touching it. The capacity of 33 equals MatchSetup.bytes.
        /// </summary>
        private FastInStream basicInStream = new FastInStream();
        private FastOutStream basicOutStream = new FastOutStream(33);

        /// <summary>
        /// lobbyRoutineRunning covers the whole life of the coroutine, stopLobbyPlease asks it to
        /// leave its loops, and lobbyValidated marks the end of its first loop.
        /// </summary>
        private bool lobbyRoutineRunning = false;
        private bool lobbyValidated = false;
        private bool stopLobbyPlease = false;

        public bool LobbyRoutineActive => lobbyRoutineRunning;
        public bool LobbyValidated => lobbyValidated;

        /// <summary>
        /// Reuses the existing match array when there is one. Clearing lobbyValidated does not send
        /// a running routine back to its first loop, because that loop runs only once per start.
        /// </summary>
        public void ResetLobbyState() {
            lobbyTitle = "Lobby";
            lobbyUserCount = "0/0";
            uploadLobbyTitle = false;

            localSetup = ConnectedPlayerSetup.Default;
            localSetupChanged = false;

            lobbyRules = RulesSetup.Default;
            uploadRules = false;

            if(lobbyMatches == null){
                lobbyMatches = new MatchSetup[MatchCount];
            }
            for(int i = 0; i < MatchCount; i++){
                lobbyMatches[i] = MatchSetup.Default;
            }

            userData.Clear();
            lobbyMembers.Clear();

            lobbyValidated = false;
        }

        /// <summary>
        /// Ignored while a routine is running. Since lobbyRoutineRunning stays true until the
        /// coroutine's final step, a stop followed at once by a start is ignored too.
        /// </summary>
        public void StartLobbyRoutine() {
            if(!lobbyRoutineRunning){
                lobbyRoutineRunning = true;
                StartCoroutine(UpdateJoinedLobby());
            }
        }
        /// <summary>
        /// Only raises a request. The routine notices it at its next loop check, within about 0.2
        /// s, then closes connections and waits a frame before clearing its flags.
        /// </summary>
        public void StopLobbyRoutine() {
            if(lobbyRoutineRunning){
                stopLobbyPlease = true;
            }
        }

        /// <summary>
        /// Keyed by IUser object. Entries for users no longer in the member list are removed on
        /// each pass of the routine.
        /// </summary>
        private Dictionary<IUser, ConnectedPlayerSetup> userData = new Dictionary<IUser, ConnectedPlayerSetup>();
        private List<IUser> lobbyMembers = new List<IUser>();

        /// <summary>
        /// Runs in two loops. The first repeats until the lobby-wide data has been read completely,
        /// or published when this client is owner. The second loop then keeps title, rules, member
        /// states, peer connections and match slots in sync every 0.2 s until the lobby is left,
        /// the client or listings go away, or a stop is requested.
        /// </summary>
        private IEnumerator UpdateJoinedLobby(){
            if(lobbyMatches == null){
                lobbyMatches = new MatchSetup[MatchCount];
                for(int i = 0; i < MatchCount; i++){
                    lobbyMatches[i] = MatchSetup.Default;
                }
            }
            while(!lobbyValidated && slapNetClient != null && lobbies != null && lobbies.Joined && !stopLobbyPlease){
                //make sure we have all matches
                bool infoValidated = true;
                {
                    SlapNetLobbyListings.Lobby lobb = lobbies.JoinedLobby;

                    // In this first loop the local state is published on every pass, whether or
                    // not localSetupChanged is set.
                    basicOutStream.Clear();
                    localSetup.WriteBytes(basicOutStream);
                    lobb.SetMemberData(UserLobbyStateKey, basicOutStream.ToBase64String());

                    // The owner path never clears infoValidated, so an owner leaves this loop
                    // after a single pass, having uploaded all lobby-wide data.
                    if(lobbies.OwnerIsMe){
                        lobb.SetData(LobbyTitleKey, lobbyTitle);
                        lobb.SetData(LobbyUserCountKey, lobbyUserCount);

                        basicOutStream.Clear();
                        lobbyRules.WriteBytes(basicOutStream);
                        lobb.SetData(RulesKey, basicOutStream.ToBase64String());

                        List<LobbyDataPair> newmatchkeys = new List<LobbyDataPair>();
                        for(int i = 0; i < MatchCount; i++){
                            basicOutStream.Clear();
                            lobbyMatches[i].WriteBytes(basicOutStream);

                            newmatchkeys.Add(new LobbyDataPair(MatchKeys[i], basicOutStream.ToBase64String()));
                        }
                        if(newmatchkeys.Count > 0){
                            lobb.SetData(newmatchkeys);
                        }
                    }else{
                        // A missing title, count, rules or match key, or an empty rules or match
                        // value, keeps this loop going, and it retries after 0.2 s.
                        if(lobb.TryGetData(LobbyTitleKey, out string _tit)){
                            lobbyTitle = _tit;
                        }else{
                            infoValidated = false;
                        }

                        if(lobb.TryGetData(LobbyUserCountKey, out string _count)){
                            lobbyUserCount = _count;
                        }else{
                            infoValidated = false;
                        }

                        if(lobb.TryGetData(RulesKey, out string _rules)){
                            if(!string.IsNullOrEmpty(_rules)){
                                basicInStream.AssignBase64(_rules);
                                lobbyRules.ReadBytes(basicInStream);
                            }else{
                                infoValidated = false;
                            }
                        }else{
                            infoValidated = false;
                        }

                        for(int i = 0; i < MatchCount; i++){
                            if(lobb.TryGetData(MatchKeys[i], out string _match)){
                                if(string.IsNullOrEmpty(_match)){
                                    infoValidated = false;
                                }else{
                                    basicInStream.AssignBase64(_match);
                                    // The slot is decoded into a local copy and stored back,
                                    // because MatchSetup is a value type and only the store
                                    // updates the array.
                                    MatchSetup ms = lobbyMatches[i];
                                    ms.ReadBytes(basicInStream);
                                    lobbyMatches[i] = ms;
                                }
                            }else{
                                infoValidated = false;
                            }
                        }
                    }
                };

                if(infoValidated){
                    lobbyValidated = true;
                }

                // The realtime wait keeps the sync rate independent of Time.timeScale.
                yield return new WaitForSecondsRealtime(0.2f);
            }

            // Counter for sending pings every third pass. Tracing it from 2, the value after the
            // check runs 1, 0, 2, 1, 0, 2…, and pings go out whenever it is 0, which is the second
            // pass and then every third pass, about every 0.6 s.
            int ping_i = 2;

            while(slapNetClient != null && lobbies != null && lobbies.Joined && !stopLobbyPlease){
                SlapNetLobbyListings.Lobby lobb = lobbies.JoinedLobby;
                IUser me = slapNetClient.User;

                // Without a pending upload, the owner also reads the values back, so lobbyTitle
                // and lobbyUserCount always follow what the lobby holds.
                if(lobbies.OwnerIsMe && uploadLobbyTitle){
                    lobb.SetData(LobbyTitleKey, lobbyTitle);
                    lobb.SetData(LobbyUserCountKey, lobbyUserCount);

                    uploadLobbyTitle = false;
                }else{
                    if(lobb.TryGetData(LobbyTitleKey, out string _tit)){
                        lobbyTitle = _tit;
                    }
                    if(lobb.TryGetData(LobbyUserCountKey, out string _count)){
                        lobbyUserCount = _count;
                    }
                }

                if(lobbies.OwnerIsMe && uploadRules){
                    basicOutStream.Clear();
                    lobbyRules.WriteBytes(basicOutStream);
                    lobb.SetData(RulesKey, basicOutStream.ToBase64String());

                    uploadRules = false;
                }else{
                    if(lobb.TryGetData(RulesKey, out string _rules)){
                        if(!string.IsNullOrEmpty(_rules)){
                            basicInStream.AssignBase64(_rules);
                            lobbyRules.ReadBytes(basicInStream);
                        }
                    }
                }

                // The member list is rebuilt on every pass, and peer connections to anyone not in
                // it are closed.
                lobbyMembers.Clear();
                lobb.lobby.GetMembers(lobbyMembers);

                users.CloseAllConnectionsThatAreNot(lobbyMembers);

                int amnt = lobbyMembers.Count;

                if(ping_i-- <= 0){
                    ping_i = 2;
                }

                // Iterates backwards so that RemoveAt on a null entry does not shift entries that
                // have not been visited yet.
                for(int i = amnt - 1; i > -1; i--){
                    IUser usr = lobbyMembers[i];

                    if(usr == null){
                        lobbyMembers.RemoveAt(i);
                        amnt--;
                        continue;
                    }

                    // This client is never connected to or pinged.
                    if(!ReferenceEquals(usr, me)){
                        users.AcceptConnectionOn(usr, true);

                        if(ping_i == 0){
                            users.SendPing(usr);
                        }
                    }

                    // A member whose state is missing or empty keeps any entry it already had in
                    // userData.
                    string _userCState = lobb.GetMemberData(usr, UserLobbyStateKey);

                    if(!string.IsNullOrEmpty(_userCState)){
                        basicInStream.AssignBase64(_userCState);
                        // The struct taken from the dictionary is a copy, so it must be stored
                        // back after decoding.
                        if(userData.TryGetValue(usr, out ConnectedPlayerSetup cps)){
                            cps.ReadBytes(basicInStream);
                            userData[usr] = cps;
                        }else{
                            cps = ConnectedPlayerSetup.Default;
                            cps.ReadBytes(basicInStream);
                            userData[usr] = cps;
                        }
                    }
                }

                //clean up unused users
                {
                    // Keys are copied to an array first because removing from a Dictionary while
                    // enumerating its keys throws.
                    Dictionary<IUser,ConnectedPlayerSetup>.KeyCollection keys = userData.Keys;
                    int amntusers = keys.Count;
                    IUser[] keysarr = new IUser[amntusers];
                    keys.CopyTo(keysarr, 0);
                    for(int i = 0; i < amntusers; i++){
                        IUser usr = keysarr[i];
                        if(!lobbyMembers.Contains(usr)){
                            userData.Remove(usr);
                        }
                    }
                }

                //update user
                if(localSetupChanged){
                    basicOutStream.Clear();
                    localSetup.WriteBytes(basicOutStream);
                    lobb.SetMemberData(UserLobbyStateKey, basicOutStream.ToBase64String());

                    localSetupChanged = false;
                }

                // Every client, the owner included, reloads the slots from lobby data before match
                // making; an absent or empty key leaves the previous slot value in place.
                for(int i = 0; i < MatchCount; i++){
                    if(lobb.TryGetData(MatchKeys[i], out string _match)){
                        if(!string.IsNullOrEmpty(_match)){
                            basicInStream.AssignBase64(_match);
                            MatchSetup ms = lobbyMatches[i];
                            ms.ReadBytes(basicInStream);
                            lobbyMatches[i] = ms;
                        }
                    }
                }

                // MatchMake receives the rules, the slots, the member states and one flag per
                // slot; only slots whose flag comes back true are re-encoded and uploaded.
                if(lobbies.OwnerIsMe){ 
                    bool[] updated = new bool[MatchCount];
                    TestOnlineLobbyMatching.MatchMake(lobbyRules, updated, lobbyMatches, userData);

                    List<LobbyDataPair> newmatchkeys = new List<LobbyDataPair>();
                    for(int i = 0; i < MatchCount; i++){
                        if(updated[i]){
                            basicOutStream.Clear();
                            lobbyMatches[i].WriteBytes(basicOutStream);

                            newmatchkeys.Add(new LobbyDataPair(MatchKeys[i], basicOutStream.ToBase64String()));
                        }
                    }
                    if(newmatchkeys.Count > 0){
                        lobb.SetData(newmatchkeys);
                    }
                }

                yield return new WaitForSecondsRealtime(0.2f);
            }

            // Cleanup after leaving the loop: peer connections are closed and one frame passes
            // before the flags clear. Resetting stopLobbyPlease means the next start is not
            // stopped at once.
            if(users != null){
                users.CloseAllConnections();
            }

            yield return null;
            
            lobbyRoutineRunning = false;
            lobbyValidated = false;
            stopLobbyPlease = false;
        }

        /// <summary>
        /// The lookup goes by IUser object, so it must be the same instance the routine put into
        /// userData.
        /// </summary>
        public bool TryGetConnectedPlayer(IUser userid, out ConnectedPlayerSetup cps){
            return userData.TryGetValue(userid, out cps);
        }
        /// <summary>
        /// Linear search of lobbyMembers for the first user with this id. On failure cps is an
        /// all-zero struct, not ConnectedPlayerSetup.Default; its matchSetup has players 0, for
        /// instance.
        /// </summary>
        public bool TryGetConnectedPlayer(string userid, out ConnectedPlayerSetup cps){
            int amnt = lobbyMembers.Count;
            for(int i = 0; i < amnt; i++){
                IUser user = lobbyMembers[i];
                // The routine removes null entries from lobbyMembers before yielding, so UserId is
                // read only on non-null users.
                if(user.UserId == userid){
                    return userData.TryGetValue(user, out cps);
                }
            }
            cps = new ConnectedPlayerSetup();
            return false;
        }
        /// <summary>
        /// Same search as above, but it returns the user object itself and null when no member
        /// matches.
        /// </summary>
        public bool TryGetIUser(string userid, out IUser usr){
            int amnt = lobbyMembers.Count;
            for(int i = 0; i < amnt; i++){
                IUser user = lobbyMembers[i];
                if(user.UserId == userid){
                    usr = user;
                    return true;
                }
            }
            usr = null;
            return false;
        }
        /// <summary>
        /// Returns the live list, which the routine clears and refills every pass, so callers that
        /// need a stable view must copy it.
        /// </summary>
        public List<IUser> GetLobbyMembers() {
            return lobbyMembers;
        }

        /// <summary>
        /// No bounds check: an index outside 0..19 throws IndexOutOfRangeException. The result is a
        /// copy, so changing it does not affect the stored slot.
        /// </summary>
        public MatchSetup GetMatchSetup(int i) {
            return lobbyMatches[i];
        }
    }
}
