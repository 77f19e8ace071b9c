using UnityEngine;
using System.Collections.Generic;

namespace Melvorio {
    /// <summary>
    /// Holds the per-match player and stage settings, plus the load requests that bring their
    /// agents and skins in. The count methods size the lists, and activation fills in the entries.
    /// </summary>
    public class GameSetup : MonoBehaviour {
        private List<PlayerSetting> playerSetup = new List<PlayerSetting>();
        private List<StageSetting> stageSetup = new List<StageSetting>();
        private List<AgentLoading.LoadRequest> playerLoadReqs = new List<AgentLoading.LoadRequest>();
        private List<AgentLoading.LoadRequest> playerSkinLoadReqs = new List<AgentLoading.LoadRequest>();
        private List<AgentLoading.LoadRequest> stageLoadReqs = new List<AgentLoading.LoadRequest>();
        private List<AgentLoading.LoadRequest> stageSkinLoadReqs = new List<AgentLoading.LoadRequest>();

        #region Getters
        /// <summary> The number of players using agents. </summary>
        public int PlayerCount { get { return playerSetup.Count; } }
        /// <summary> The number of stages being used. </summary>
        public int StageCount { get { return stageSetup.Count; } }
        /// <summary> Checks to see if all player agents are loaded. </summary>
        public bool PlayersLoaded {
            get {
                // Returns true when there are no requests at all, including before any load has
                // been requested.
                foreach(var r in playerLoadReqs){
                    if(!r.loaded)
                        return false;
                }
                return true;
            }
        }
        /// <summary> Checks to see if all stage agents are loaded. </summary>
        public bool StagesLoaded {
            get {
                foreach (var r in stageLoadReqs) {
                    if (!r.loaded)
                        return false;
                }
                return true;
            }
        }
        /// <summary> Checks to see if all player skins and stage skins are loaded. </summary>
        public bool SkinsLoaded {
            get {
                foreach (var r in playerSkinLoadReqs) {
                    if (!r.loaded)
                        return false;
                }
                foreach(var r in stageSkinLoadReqs){
                    if (!r.loaded)
                        return false;
                }
                return true;
            }
        }
        #endregion Getters

        #region Player

        /// <summary> Sets the number of players to use. </summary>
        public void SetPlayerCount(int players) {
            // Shrinking drops settings from the end and keeps the lower indices. Growing appends
            // inactive defaults. A negative count makes RemoveRange throw.
            if (playerSetup.Count == players) return;
            if(playerSetup.Count > players) {
                playerSetup.RemoveRange(players, playerSetup.Count - players);
                return;
            }
            while(playerSetup.Count < players) {
                playerSetup.Add(new PlayerSetting());
            }
        }

        /// <summary> Attempts to fetch the player referenced. </summary>
        /// <returns> Whether or not the player exists </returns>
        public bool TryGetPlayer(int playerIndex, out PlayerSetting ps) {
            // An out-of-range index returns false with null instead of throwing.
            if (playerIndex >= 0 && playerIndex < playerSetup.Count) {
                ps = playerSetup[playerIndex];
                return true;
            }
            ps = null;
            return false;
        }

        /// <summary>
        /// Sets up a player using actual agents. All other TryActivatePlayer functions should reference this one.
        /// </summary>
        /// <param name="charMeta">The selected character's metadata.</param>
        /// <param name="skin">The selected skin.</param>
        /// <param name="color">The color scheme of the player.</param>
        /// <param name="team">The team the player is on. Only used when the mode has teams.</param>
        /// <returns>Whether the operation was successful.</returns>
        public bool TryActivatePlayer(int playerIndex, GameController controller, CharacterMetaData charMeta, int skin, int color, int team, GameModeSetup.ModeConfig mode, IPlayerExtData extData) {
            if (TryGetPlayer(playerIndex, out PlayerSetting ps)) {
                ps.active = true;
                ps.controller = controller;
                ps.agentId = charMeta.id;
                // skin must be a valid index into charMeta.skins, or this indexing throws.
                ps.skinId = charMeta.skins[skin].id;
                ps.colorIndex = color;
                ps.extData = extData;

                // By default each player is on its own team, numbered by its index, so
                // free-for-all players are enemies. In team modes with friendly fire, the attack
                // and defend teams stay per player so teammates can still hit each other, while
                // onTeam groups them.
                ps.onTeam = playerIndex;
                ps.attackteam = playerIndex;
                ps.defendteam = playerIndex;
                if (mode.teams) {
                    ps.onTeam = team;
                    if (!mode.friendlyFire) {
                        ps.attackteam = team;
                        ps.defendteam = team;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary> Sets up a player using actual agents. </summary>
        /// <param name="charMeta">The selected character's metadata.</param>
        /// <param name="skinId">The selected skin.</param>
        /// <param name="color">The color scheme of the player.</param>
        /// <param name="team">The team the player is on. Only used when the mode has teams.</param>
        /// <returns>Whether the operation was successful.</returns>
        public bool TryActivatePlayer(int playerIndex, GameController controller, CharacterMetaData charMeta, string skinId, int color, int team, GameModeSetup.ModeConfig mode, IPlayerExtData extData) {
            int skin = charMeta.GetSkinIndex(skinId);
            return TryActivatePlayer(playerIndex, controller, charMeta, skin, color, team, mode, extData);
        }

        /// <summary> Calls an action for each player. </summary>
        public void ForEachPlayer(System.Action<PlayerSetting> func) {
            for (int i = 0; i < PlayerCount; i++) {
                if (TryGetPlayer(i, out PlayerSetting ps)) {
                    func.Invoke(ps);
                }
            }
        }

        /// <summary> Sets up or unloads the requisite resources for the agents needed for battle. May take time to finish. </summary>
        public void SetPlayerLoadRequests(bool load) {
            if (load) {
                int i, j, k, l = playerSetup.Count;

                // Skin requests are always thrown away and rebuilt from the current settings.
                foreach (var r in playerSkinLoadReqs) {
                    AgentLoading.RemoveRequest(r);
                }
                playerSkinLoadReqs.Clear();
                k = 0;
                for (i = 0; i < l; i++) {
                    if (playerSetup[i].active) {
                        ++k;
                        if (!string.IsNullOrWhiteSpace(playerSetup[i].skinId))
                            playerSkinLoadReqs.Add(new AgentLoading.LoadRequest(playerSetup[i].skinId));
                    }
                }

                // Agent requests are rebuilt only when the number of active players changed.
                // Otherwise the existing requests are reused and retargeted through ChangeId
                // below.
                if (playerLoadReqs.Count != k) {
                    foreach (var r in playerLoadReqs) {
                        AgentLoading.RemoveRequest(r);
                    }
                    playerLoadReqs.Clear();
                    for (i = 0; i < l; i++) {
                        if (playerSetup[i].active) {
                            playerLoadReqs.Add(new AgentLoading.LoadRequest(playerSetup[i].agentId));
                        }
                    }
                }

                // j indexes the requests, which hold only active players, in the same order as the
                // settings.
                j = 0;
                for (i = 0; i < l; i++) {
                    if (playerSetup[i].active) {
                        playerLoadReqs[j].ChangeId(playerSetup[i].agentId);
                        AgentLoading.RequestLoad(playerLoadReqs[j]);
                        ++j;
                    }
                }

                foreach (var r in playerSkinLoadReqs) {
                    AgentLoading.RequestLoad(r);
                }
            }
            else {
                // Unloading removes the requests from AgentLoading but keeps the request objects,
                // so a later load can reuse them.
                foreach (var r in playerLoadReqs) {
                    AgentLoading.RemoveRequest(r);
                    r.ChangeId(r.Id);
                }
                foreach (var r in playerSkinLoadReqs) {
                    AgentLoading.RemoveRequest(r);
                    r.ChangeId(r.Id);
                }
            }
        }

        [System.Serializable]
        public class PlayerSetting {
            /// <summary> Whether the player is playing or not. </summary>
            public bool active = false;
            /// <summary> The agent being used to play as. </summary>
            public string agentId;
            /// <summary> The skin used of the agent. </summary>
            public string skinId;
            /// <summary> The color scheme of the skin. </summary>
            public int colorIndex;
            /// <summary> The team the player is actively on. Isn't necessarily equal to 'team'. Could be same for multiple teams. </summary>
            public int onTeam;
            /// <summary> The team this player is on. Used for team only matches. </summary>
            public int teamIndex;
            /// <summary> The controller handling this character's input. </summary>
            public GameController controller;
            /// <summary> The attack target team this controller is using. -1 for everyone. </summary>
            public int attackteam = -1;
            /// <summary> The defend team this controller is defending with. -1 for everyone. </summary>
            public int defendteam = -1;

            /// <summary> Extra data you can include for the player. </summary>
            public IPlayerExtData extData;
        }
        #endregion Player

        #region Stage

        /// <summary> Sets the number of games to be played. </summary>
        public void SetStageCount(int stages) {
            if (stageSetup.Count == stages) return;
            if(stageSetup.Count > stages) {
                stageSetup.RemoveRange(stages, stageSetup.Count - stages);
                return;
            }
            while(stageSetup.Count < stages){
                stageSetup.Add(new StageSetting());
            }
        }

        /// <summary> Attempts to fetch the stage referenced. </summary>
        /// <returns> Whether or not the stage exists </returns>
        public bool TryGetStage(int stageIndex, out StageSetting ss) {
            if (stageIndex >= 0 && stageIndex < stageSetup.Count) {
                ss = stageSetup[stageIndex];
                return true;
            }
            ss = null;
            return false;
        }

        /// <summary> Activates a specific stage for play. Does not make active after loading, however. </summary>
        /// <returns> Whether or not the operation was successful. </returns>
        public bool TryActivateStage(int stageIndex, StageMetaData data) {
            if (TryGetStage(stageIndex, out StageSetting ss)) {
                ss.active = true;
                ss.agentId = data.id;
                // Stages start with no skin, so no stage skin request is made for them.
                ss.skinId = string.Empty;
                ss.ReadSettings(data);
                return true;
            }
            return false;
        }

        /// <summary> Activates active games based on the list provided. Use for multiround matches. </summary>
        public void ActivateStages(params StageData[] stages) {
            // The count follows the array length, so any stages beyond it are discarded.
            SetStageCount(stages.Length);
            for (int i = 0; i < stages.Length; i++) {
                TryActivateStage(i, stages[i].stage);
            }
        }

        /// <summary> Activates active players based on the list provided. </summary>
        public void ActivatePlayers(GameModeSetup.ModeConfig mode, params PlayerData[] players) {
            // The count follows the array length, so any players beyond it are discarded, and
            // every listed player is activated in order.
            SetPlayerCount(players.Length);
            for (int i = 0; i < players.Length; i++) {
                var pd = players[i];
                TryActivatePlayer(i, pd.controller, pd.charMeta, pd.skinIndex, pd.colorIndex, pd.team, mode, pd.extData);
            }
        }

        /// <summary> Sets up or unloads the requisite resources for the stages needed for battle. May take time to finish. </summary>
        public void SetStageLoadRequests(bool load) {
            if (load) {
                int i, j, l = stageSetup.Count;

                foreach (var r in stageSkinLoadReqs) {
                    AgentLoading.RemoveRequest(r);
                }
                stageSkinLoadReqs.Clear();
                for (i = 0; i < l; i++) {
                    if (stageSetup[i].active) {
                        if (!string.IsNullOrWhiteSpace(stageSetup[i].skinId))
                            stageSkinLoadReqs.Add(new AgentLoading.LoadRequest(stageSetup[i].skinId));
                    }
                }

                if (stageLoadReqs.Count != stageSetup.Count) {
                    foreach (var r in stageLoadReqs) {
                        AgentLoading.RemoveRequest(r);
                    }
                    stageLoadReqs.Clear();
                    for (i = 0; i < l; i++) {
                        if (stageSetup[i].active) {
                            stageLoadReqs.Add(new AgentLoading.LoadRequest(stageSetup[i].agentId));
                        }
                    }
                }

                // j counts only active stages, matching the order in which requests were added.
                j = 0;
                for (i = 0; i < l; i++) {
                    if (stageSetup[i].active) {
                        stageLoadReqs[j].ChangeId(stageSetup[i].agentId);
                        AgentLoading.RequestLoad(stageLoadReqs[j]);
                        ++j;
                    }
                }

                foreach (var r in stageSkinLoadReqs) {
                    AgentLoading.RequestLoad(r);
                }
            }
            else {
                foreach (var r in stageLoadReqs) {
                    AgentLoading.RemoveRequest(r);
                    r.ChangeId(r.Id);
                }
                foreach (var r in stageSkinLoadReqs) {
                    AgentLoading.RemoveRequest(r);
                    r.ChangeId(r.Id);
                }
            }
        }

        [System.Serializable]
        public class StageSetting {
            public bool active = false;

            public string agentId;
            public string skinId;

            public float blastzoneDistUp;
            public float blastzoneDistDown;
            public float blastzoneDistLeft;
            public float blastzoneDistRight;

            public float cameraDistUp;
            public float cameraDistDown;
            public float cameraDistLeft;
            public float cameraDistRight;
            public float cameraMinDist;

            /// <summary>
            /// Copies the metadata values at activation time.
            /// </summary>
            public void ReadSettings(StageMetaData smd) {
                blastzoneDistUp = smd.blastzoneDistUp;
                blastzoneDistDown = smd.blastzoneDistDown;
                blastzoneDistLeft = smd.blastzoneDistLeft;
                blastzoneDistRight = smd.blastzoneDistRight;
                cameraDistUp = smd.cameraDistUp;
                cameraDistDown = smd.cameraDistDown;
                cameraDistLeft = smd.cameraDistLeft;
                cameraDistRight = smd.cameraDistRight;
                cameraMinDist = smd.cameraMinDist;
            }
        }
        #endregion Stage

        public struct StageData {
            public StageMetaData stage;

            public StageData(StageMetaData stage) {
                this.stage = stage;
            }
        }

        public struct PlayerData {
            public GameController controller;
            public CharacterMetaData charMeta;
            public IPlayerExtData extData;
            public int skinIndex;
            public int colorIndex;
            public int team;

            public PlayerData(GameController controller, CharacterMetaData charMeta, int skinIndex, int colorIndex, int team, IPlayerExtData extData) {
                this.controller = controller;
                this.charMeta = charMeta;
                this.skinIndex = skinIndex;
                this.colorIndex = colorIndex;
                this.team = team;
                this.extData = extData;
            }

            /// <summary>
            /// The skin id is resolved to an index once, here, when the data is built.
            /// </summary>
            public PlayerData(GameController controller, CharacterMetaData charMeta, string skinId, int colorIndex, int team, IPlayerExtData extData) {
                this.controller = controller;
                this.charMeta = charMeta;
                this.skinIndex = charMeta.GetSkinIndex(skinId);
                this.colorIndex = colorIndex;
                this.team = team;
                this.extData = extData;
            }
        }

        public interface IPlayerExtData {
            /// <summary> The local name associated with this player </summary>
            string Name { get; }
            /// <summary> The online data associated with this player. </summary>
            IOnlinePlayerData OnlineData { get; }
        }

        public interface IOnlinePlayerData {
            /// <summary> The platform associated with this player. </summary>
            string Platform { get; }
            /// <summary> The ping of the player to the server. </summary>
            int Ping { get; }
            /// <summary> Whether this is the local player or not. </summary>
            bool Local { get; }
        }
    }
}
