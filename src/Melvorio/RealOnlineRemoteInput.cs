/*
 * Exchanges per-frame player input between the users of an online match. Local input given to
 * SendInputToAllPlayers is stored in a ring of recent frames for that player, then sent reliably
 * to every remote player and spectator. When the three previous frames are on record, it is sent
 * as a four-frame bundle; otherwise it is sent as a single frame. PumpInput drains each remote
 * player's connection, checks that the sender owns the player slot, and passes the frames to the
 * OnlineInputBuffer. Player slots are numbered by walking onlineMatch.Users and counting each
 * user's NumPlayers; the local mask, rankings and ownership checks all use this order. GetError
 * and GetErrors report disconnects and also drop departed spectators as a side effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Melvorio {
    // PumpInput is given a byte array
    // at which point it's assumed that the data is complete and the buffer may be recycled.
    //
    // Input frames are guaranteed to be received in order

    public class RealOnlineRemoteInput : OnlineRemoteInput {
        /// <summary>
        /// Holds the last 1024 frames for one player, keyed by absolute frame index. A frame lives
        /// in slot index % 1024, so frame 1030 overwrites the slot used by frame 6.
        /// </summary>
        private class ValidFrameRingBuffer {
            public const int maxFramesStored = 1024;

            private ValidFrame[] vfRing;
            /// <summary>
            /// Highest frame index ever written, or -1 while empty.
            /// </summary>
            private int highestStored;


            public ValidFrameRingBuffer() {
                vfRing = new ValidFrame[maxFramesStored];

                for (int i = 0; i < maxFramesStored; i++) {
                    vfRing[i] = new ValidFrame();
                }

                highestStored = -1;
            }

            public int HighestStored => highestStored;

            public void StoreFrame(int index, ValidFrame vf) {
                // Fills any skipped frames with default entries whose isValid is false, so a gap
                // reads back as missing rather than as data from 1024 frames earlier. With highest
                // at 4, storing 7 writes invalid entries at 5 and 6 first; each write raises
                // highestStored, which ends the loop.
                while (highestStored < index - 1) {
                    this[highestStored + 1] = new ValidFrame();
                }
                this[index] = vf;
            }

            public bool TryGetValidFrame(int index, out ValidFrame vf) {
                // Rejects negative indexes, frames not yet stored, and frames 1024 or more behind
                // the highest. With highest at 2000, frame 976 shares slot 976 with frame 2000 and
                // is refused.
                if (index > -1
                    && index <= highestStored
                    && highestStored - index < maxFramesStored
                ) {
                    vf = this[index];
                    // Returns isValid, so gap-filler entries count as not found.
                    return vf.isValid;
                }

                vf = new ValidFrame();
                return false;
            }

            private ValidFrame this[int index] {
                get { return vfRing[index % maxFramesStored]; }
                set {
                    if (index > highestStored) {
                        highestStored = index;
                    }
                    vfRing[index % maxFramesStored] = value;
                }
            }
        }

        /// <summary>
        /// Written as the first byte of every message and used to choose the decoder.
        /// </summary>
        private enum MessageType : byte {
            Unknown,
            Frame,
            MultiFrame,
        }

        /// <summary>
        /// Wire layout is player byte, variable-length frame index, then state bytes; Read must
        /// consume the fields in the same order Write emits them.
        /// </summary>
        private struct FrameData {
            public byte playerIdx;
            public uint frameIdx;
            public GameInputState.StateP2P state;

            public FrameData(byte playerIdx, uint frameIdx, GameInputState.StateP2P state) {
                this.playerIdx = playerIdx;
                this.frameIdx = frameIdx;
                this.state = state;
            }

            public void Write(FastOutStream stream) {
                stream.Write(playerIdx);
                stream.WriteVariableUInt32(frameIdx);
                state.WriteBytes(stream);
            }

            public void Read(FastInStream stream) {
                playerIdx = stream.ReadByte();
                frameIdx = stream.ReadVariableUInt32();
                state.ReadBytes(stream);
            }
        }

        private struct ValidFrame {
            public bool isValid;
            public GameInputState.StateP2P data;
        }

        /// <summary>
        /// stateN0 belongs to frameIdx, and stateN1 to stateN3 belong to the three frames before
        /// it.
        /// </summary>
        private struct MultiFrameData {
            public byte playerIdx;
            public uint frameIdx;
            public GameInputState.StateP2P stateN0;
            public GameInputState.StateP2P stateN1;
            public GameInputState.StateP2P stateN2;
            public GameInputState.StateP2P stateN3;

            public MultiFrameData(byte playerIdx,
                                  uint frameIdx,
                                  GameInputState.StateP2P stateN0,
                                  GameInputState.StateP2P stateN1,
                                  GameInputState.StateP2P stateN2,
                                  GameInputState.StateP2P stateN3
            ) {
                this.playerIdx = playerIdx;
                this.frameIdx = frameIdx;
                this.stateN0 = stateN0;
                this.stateN1 = stateN1;
                this.stateN2 = stateN2;
                this.stateN3 = stateN3;
            }

            public void Write(FastOutStream stream) {
                stream.Write(playerIdx);
                stream.WriteVariableUInt32(frameIdx);
                stateN0.WriteBytes(stream);
                stateN1.WriteBytes(stream);
                stateN2.WriteBytes(stream);
                stateN3.WriteBytes(stream);
            }

            public void Read(FastInStream stream) {
                playerIdx = stream.ReadByte();
                frameIdx = stream.ReadVariableUInt32();
                stateN0.ReadBytes(stream);
                stateN1.ReadBytes(stream);
                stateN2.ReadBytes(stream);
                stateN3.ReadBytes(stream);
            }
        }


        private static bool HasUser(List<OnlineLobby.User> users, OnlineLobby.User user) {
            return users.Contains(user);
        }

        /// <summary>
        /// Returns the connections of every user except the given one, sizing the list one smaller
        /// when that user is present.
        /// </summary>
        private static List<OnlineConnections.Connection> CopyExcept(List<OnlineLobby.User> users, OnlineLobby.User user) {
            List<OnlineConnections.Connection> connections;

            if (HasUser(users, user)) {
                connections = new List<OnlineConnections.Connection>(users.Count - 1);
            } else {
                connections = new List<OnlineConnections.Connection>(users.Count);
            }

            for (int i = 0, imax = users.Count; i < imax; i++) {
                var u = users[i];

                if (u != user) {
                    connections.Add(u.Connection);
                }
            }

            return connections;
        }

        /// <summary>
        /// Holds both players and spectators, including the local user, and is used for the loaded
        /// check and match membership. The players and spectators fields hold only other users'
        /// connections.
        /// </summary>
        private List<OnlineLobby.User> allUsers = new List<OnlineLobby.User>();
        private List<OnlineConnections.Connection> players;
        private List<OnlineConnections.Connection> spectators;
        private OnlineLobby lobby;
        private OnlineMatch onlineMatch;
        /// <summary>
        /// Reused for every send and cleared before each message is written.
        /// </summary>
        private FastOutStream outStream = new FastOutStream(32);
        private FastInStream inStream = new FastInStream();
        /// <summary>
        /// One ring per player slot, grown on demand by StoreValidFrameRB.
        /// </summary>
        private List<ValidFrameRingBuffer> validFrameRings = new List<ValidFrameRingBuffer>();

        public RealOnlineRemoteInput(List<OnlineLobby.User> players, List<OnlineLobby.User> spectators, OnlineMatch match, OnlineLobby lobby) {
            this.lobby = lobby;
            this.onlineMatch = match;
            this.allUsers.AddRange(players);
            this.allUsers.AddRange(spectators);
            this.players = CopyExcept(players, lobby.LocalUser);
            this.spectators = CopyExcept(spectators, lobby.LocalUser);
        }

        public override bool IsCompetetiveLobby() {
            return lobby.IsCompetitive;
        }

        /// <summary>
        /// Sets bit i for each player slot owned by the local user. For users with 2 and 1 players
        /// where the first is local, the mask is 0b011, which is 3.
        /// </summary>
        public override int GetLocalPlayerMask() {
            int mask = 0;
            int i = 0;

            var users = onlineMatch.Users;

            foreach (var user in users) {
                int upc = user.Setup.NumPlayers;

                for (int p = 0; p < upc; p++) {
                    if (user.LobbyUser.IsLocal) {
                        mask |= (1 << i);
                    }
                    i += 1;
                }
            }

            return mask;
        }

        /// <summary>
        /// Produces one entry per player slot in match order, using 0 when a user has no
        /// competitive score.
        /// </summary>
        public override long[] GetCompetetiveRankings() {
            var list = new List<long>();
            var users = onlineMatch.Users;

            foreach (var user in users) {
                int upc = user.Setup.NumPlayers;

                for (int p = 0; p < upc; p++) {
                    if (user.LobbyUser.GetCompetitiveScore(out long score)) {
                        list.Add(score);
                    } else {
                        list.Add(0);
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Considers remote players only; spectators are ignored, and the result is 0 with no
        /// remote players.
        /// </summary>
        public override int GetHighestPingMS() {
            int high = 0;

            for (int i = players.Count - 1; i >= 0; i--) {
                high = Mathf.Max(high, players[i].AveragePing);
            }

            return high;
        }

        public override void ReportLoadedReady() {
            lobby.LocalUser.LocalStatus = OnlineLobby.LocalStatus.Loaded;
        }

        /// <summary>
        /// Checks every player and spectator, the local user included.
        /// </summary>
        public override bool AllPlayersLoadedReady() {
            foreach (var u in allUsers) {
                if (u.LocalStatus != OnlineLobby.LocalStatus.Loaded) {
                    return false;
                }
            }

            return true;
        }

        private static bool GetValidFrame(ValidFrameRingBuffer frames, int idx, out GameInputState.StateP2P frame) {
            if (frames.TryGetValidFrame(idx, out ValidFrame vf)) {
                frame = vf.data;
                return true;
            }

            frame = new GameInputState.StateP2P();
            return false;
        }

        /// <summary>
        /// An unknown player slot reports no frame instead of indexing out of range.
        /// </summary>
        private bool GetValidFrameRB(int playerIdx, int idx, out GameInputState.StateP2P frame) {
            if (playerIdx > -1 && playerIdx < validFrameRings.Count) {
                return GetValidFrame(validFrameRings[playerIdx], idx, out frame);
            }

            frame = new GameInputState.StateP2P();
            return false;
        }

        private void StoreValidFrameRB(int playerIdx, int idx, GameInputState.StateP2P frame) {
            // Adds empty rings until one exists at playerIdx.
            while (validFrameRings.Count <= playerIdx) {
                validFrameRings.Add(new ValidFrameRingBuffer());
            }

            validFrameRings[playerIdx].StoreFrame(idx, new ValidFrame() {
                isValid = true,
                data = frame,
            });
        }

        public override void SendInputToAllPlayers(int playerIndex, int frameIndex, GameInputState.StateP2P state) {
            // Stored before the lookback so that this frame serves as a, b or c when later frames
            // are sent.
            StoreValidFrameRB(playerIndex, frameIndex, state);

            outStream.Clear();

            // Bundles only when frames -1, -2 and -3 are all valid. Frame 10 with 7, 8 and 9
            // stored is sent as 10, 9, 8, 7; frames 0 to 2 always go out singly because negative
            // indexes fail.
            if (
                GetValidFrameRB(playerIndex, frameIndex - 1, out GameInputState.StateP2P a)
                && GetValidFrameRB(playerIndex, frameIndex - 2, out GameInputState.StateP2P b)
                && GetValidFrameRB(playerIndex, frameIndex - 3, out GameInputState.StateP2P c)
            ) {
                // Argument order maps state, a, b, c onto stateN0 to stateN3, that is, the frame
                // and the three before it.
                var ipdata = new MultiFrameData((byte)playerIndex, (uint)frameIndex, state, a, b, c);
                outStream.Write((byte)MessageType.MultiFrame);
                ipdata.Write(outStream);
            } else {
                var ipdata = new FrameData((byte)playerIndex, (uint)frameIndex, state);
                outStream.Write((byte)MessageType.Frame);
                ipdata.Write(outStream);
            }
            // One pooled copy of the encoded bytes is shared by every send and disposed once all
            // connections have been sent to.
            using (var data = ByteArrayPool.GetCopy(outStream)) {
                for (int i = players.Count - 1; i >= 0; i--) {
                    players[i].Send(data.Buffer, reliable: true);
                }

                for (int i = spectators.Count - 1; i >= 0; i--) {
                    spectators[i].Send(data.Buffer, reliable: true);
                }
            }
        }

        /// <summary>
        /// Walks users, accumulating slot ranges. With users holding 2 and 3 players, slots 0 and 1
        /// belong to the first and slots 2 to 4 to the second, so playerIdx 3 checks the second
        /// user's connection.
        /// </summary>
        private bool ConnectionOwnsPlayer(OnlineConnections.Connection connection, int playerIdx) {
            int i = 0;

            foreach (var user in onlineMatch.Users) {
                int upc = user.Setup.NumPlayers;

                if (playerIdx >= i && playerIdx < i + upc) {
                    return user.LobbyUser.Connection == connection;
                }
                i += upc;
            }

            return false;
        }

        /// <summary>
        /// connectionIdx is a position in the players list. Frame indexes above int.MaxValue are
        /// refused because they are later cast to int; a minFrame of 3 keeps baseFrame - 3 from
        /// going negative for bundles.
        /// </summary>
        private bool IsValidSource(int connectionIdx, byte playerIdx, uint frameIdx, uint minFrame) {
            if (connectionIdx < 0 || connectionIdx >= players.Count) {
                return false;
            }

            if (frameIdx > int.MaxValue || frameIdx < minFrame) {
                return false;
            }

            return ConnectionOwnsPlayer(players[connectionIdx], playerIdx);
        }

        /// <summary>
        /// playerIdx here is the sending connection's position in players, not a player slot; the
        /// slot comes from the message itself.
        /// </summary>
        private void HandleMessage(OnlineInputBuffer bfr, int playerIdx, byte[] data) {
            inStream.Assign(data, 0, data.Length);
            var mt = (MessageType) inStream.ReadByte();

            switch (mt) {
                case MessageType.Frame: {
                        FrameData ipdata = new FrameData();
                        ipdata.Read(inStream);
                        if (!IsValidSource(playerIdx, ipdata.playerIdx, ipdata.frameIdx, 0)) {
                            Debug.LogWarning("Rejected input frame from connection " + playerIdx);
                            break;
                        }
                        // Only a sender that owns the slot named in the message gets its frame
                        // into the buffer.
                        bfr.ValidInputFrame(ipdata.playerIdx, (int)ipdata.frameIdx, ipdata.state);
                        break;
                    }

                case MessageType.MultiFrame: {
                        MultiFrameData mipdata = new MultiFrameData();
                        mipdata.Read(inStream);
                        if (!IsValidSource(playerIdx, mipdata.playerIdx, mipdata.frameIdx, 3)) {
                            Debug.LogWarning("Rejected input frame from connection " + playerIdx);
                            break;
                        }
                        // The four states are written to the frame and its three predecessors, so
                        // a receiver that missed earlier single frames can still fill them.
                        int baseFrame = (int)mipdata.frameIdx;
                        bfr.ValidInputFrame(mipdata.playerIdx,
                            baseFrame - 0, mipdata.stateN0);
                        bfr.ValidInputFrame(mipdata.playerIdx,
                            baseFrame - 1, mipdata.stateN1);
                        bfr.ValidInputFrame(mipdata.playerIdx,
                            baseFrame - 2, mipdata.stateN2);
                        bfr.ValidInputFrame(mipdata.playerIdx,
                            baseFrame - 3, mipdata.stateN3);
                        break;
                    }

                default: {
                        // Unknown types are logged and dropped; the rest of the message is not
                        // read.
                        Debug.LogError("Unknown message type:");
                        break;
                    }
            }
        }

        public override void PumpInput(OnlineInputBuffer bfr) {
            for (int i = players.Count - 1; i >= 0; i--) {
                var player = players[i];
                // Each message is handled and then recycled before the next one is fetched.
                // Spectator connections are never read here.
                while (player.GetMessage(out byte[] friData)) {
                    HandleMessage(bfr, i, friData);
                    player.RecycleMessage(friData);
                }
            }
        }

        public override PlayerError GetError() {
            // Returns the first problem found, checked in this order: the network client itself,
            // then each remote player, then match membership.
            if (onlineMatch.Lobby.Client.ConnectionStatus != SlapNetwork.ConnectionStatus.Connected) {
                Debug.LogWarning("Network client disconnected; " + onlineMatch.Lobby.Client.ConnectionStatus);
                return new PlayerError(Error.Disconnect, -1);
            }

            for (int i = players.Count - 1; i >= 0; i--) {
                var player = players[i];

                if (player.ConnectionStatus != OnlineConnections.Status.Connected) {
                    Debug.LogWarning("Player " + player.Id.UserId + " disconnected");
                    return new PlayerError(Error.Disconnect, i);
                }
            }

            // Spectators are not required for the match to go on
            // so we just drop them from the list if they leave
            for (int i = spectators.Count - 1; i >= 0; i--) {
                // Iterates backwards so RemoveAt does not shift entries that have yet to be
                // checked.
                if (spectators[i].ConnectionStatus != OnlineConnections.Status.Connected) {
                    Debug.Log("Spectator disconnected");
                    spectators.RemoveAt(i);
                }
            }

            var lobbyMatch = onlineMatch.LobbyMatch;

            // Check for match changes, utilize allUsers for an up to date list
            for (int i = allUsers.Count - 1; i >= 0; i--) {
                var user = allUsers[i];
                // A user whose Match differs from the current lobby match is treated as having
                // left it.
                if (user.Match != lobbyMatch) {
                    // They left the match
                    if (players.IndexOf(user.Connection) != -1) {
                        Debug.LogWarning("Player " + user.Id.UserId + " left match");
                        return new PlayerError(Error.Disconnect, i);
                    }

                    if (spectators.IndexOf(user.Connection) != -1) {
                        // Removed from both lists so later checks do not report the same spectator
                        // again.
                        spectators.Remove(user.Connection);
                        allUsers.RemoveAt(i);

                        // Spectator left, not an error
                        Debug.Log("Spectator left match");
                    }
                }
            }

            // Error.None with index -1 signals that nothing is wrong.
            return new PlayerError(Error.None, -1);
        }

        /// <summary>
        /// Lazy counterpart of GetError that continues past problems and yields every one it finds,
        /// always ending with Error.None. Spectator pruning only happens as enumeration reaches it,
        /// so stopping early skips it.
        /// </summary>
        public override IEnumerable<PlayerError> GetErrors() {
            // Check connection status connection
            if (onlineMatch.Lobby.Client.ConnectionStatus != SlapNetwork.ConnectionStatus.Connected) {
                Debug.LogWarning("Network client disconnected; " + onlineMatch.Lobby.Client.ConnectionStatus);
                yield return new PlayerError(Error.Disconnect, -1);
            }

            // Check for a player disconnect
            for (int i = players.Count - 1; i >= 0; i--) {
                var player = players[i];

                if (player.ConnectionStatus != OnlineConnections.Status.Connected) {
                    Debug.LogWarning("Player " + player.Id.UserId + " disconnected");
                    yield return new PlayerError(Error.Disconnect, i);
                }
            }

            // Spectators are not required for the match to go on
            // so we just drop them from the list if they leave
            for (int i = spectators.Count - 1; i >= 0; i--) {
                if (spectators[i].ConnectionStatus != OnlineConnections.Status.Connected) {
                    Debug.Log("Spectator disconnected");
                    spectators.RemoveAt(i);
                }
            }

            var lm = onlineMatch.LobbyMatch;

            // Check for match changes, utilize allUsers for an up to date list
            for (int i = allUsers.Count - 1; i >= 0; i--) {
                var user = allUsers[i];
                if (user.Match != lm) {
                    // They left the match
                    if (players.IndexOf(user.Connection) != -1) {
                        Debug.LogWarning("Player " + user.Id.UserId + " left match");
                        // Unlike GetError, this continues scanning after reporting a departed
                        // player.
                        yield return new PlayerError(Error.Disconnect, i);
                    } else if (spectators.IndexOf(user.Connection) != -1) {

                        spectators.Remove(user.Connection);
                        allUsers.RemoveAt(i);

                        // Spectator left, not an error
                        Debug.Log("Spectator left match");
                    }
                }
            }

            yield return new PlayerError(Error.None, -1);
        }
    }
}
