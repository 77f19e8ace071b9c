/*
 * Sets up a match and advances it frame by frame. StartMode builds the stage first, which sets the
 * stage spawn points, blastzones and camera. It then spawns one agent per active player setting,
 * at either free-for-all or team spawn points. UpdateMode counts down startTimer, which also gates
 * AllowControl, and after that advances frameTimer and respawns any agent that asks for it on each
 * call. The player array built at start is shared by the respawn helpers, and DestroyCleanUp drops
 * it along with the stage. Done reports false here, so this mode has no end of its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class GameMode : MonoBehaviour
    {
        /// <summary>
        /// Countdown before play, in update frames: 60 * 4 + 50 = 290, which is 4 seconds and 50
        /// frames at the 60-per-second rate the timer properties assume.
        /// </summary>
        public const int DefaultStartTimer = 60 * 4 + 50;

        /// <summary>
        /// Frames left before play begins. While it is above zero, UpdateMode only decrements it
        /// and AllowControl is false.
        /// </summary>
        public int startTimer;

        /// <summary>
        /// Read by StartMode: true picks team spawning (PreparePlayersTeamsStandard) over
        /// free-for-all spawning, so it must be set before StartMode runs.
        /// </summary>
        public bool teams;
        public bool friendlyFire;

        /// <summary>
        /// Frames of play since StartMode reset it to zero; it only advances after startTimer
        /// reaches zero.
        /// </summary>
        protected int frameTimer;

        /// <summary>
        /// Training toggles; canControl is combined with the start countdown in AllowControl.
        /// </summary>
        bool canPause = true;
        bool canControl = true;

        protected GameAgent stage;
        protected GameAgent[] playerAgents;
        /// <summary>
        /// Shared empty array returned when no player spawns, so PlayerAgents gives 0 and the
        /// respawn loops do nothing instead of hitting null.
        /// </summary>
        GameAgent[] noagents = new GameAgent[0];

        /// <summary>
        /// Becomes true when any spawned agent has a Replay-type controller; nothing here sets it
        /// back to false.
        /// </summary>
        bool playerIsReplay = false;

        public virtual GameModeSetup.Mode ModeType { get { return GameModeSetup.Mode.Endless; } }
        public virtual bool IsTimed { get { return false; } }

        public virtual bool AllowPause { get { return canPause; } }
        /// <summary>
        /// Control needs both the training flag and a finished countdown, so a startTimer of 1
        /// still blocks input.
        /// </summary>
        public virtual bool AllowControl { get { return canControl && (startTimer < 1); } }

        /// <summary>
        /// Splits frameTimer at 60 frames per second. For example, 3725 frames gives 3725 / 3600 =
        /// 1 minute, 125 / 60 = 2 seconds and 3725 % 60 = 5 frames.
        /// </summary>
        public virtual int timerMinutes { get { return frameTimer / (60 * 60); } }
        public virtual int timerSeconds { get { return (frameTimer % (60 * 60)) / 60; } }
        public virtual int timerFrames { get { return (frameTimer % (60)); } }

        /// <summary>
        /// The base mode has no time limit, so it reports 0 seconds left.
        /// </summary>
        public virtual float timeSecondsLeftExact { get { return 0; } }
        /// <summary>
        /// Elapsed play time from frames; for example, 3725 frames * (1/60) is about 62.08 seconds.
        /// </summary>
        public virtual float timeSecondsElapsedExact { get { return frameTimer * (1f / 60f); } }

        public void DisableRegularPausingForTraining()
        {
            canPause = false;
        }

        public void SetControlForTraining(bool ctrl)
        {
            canControl = ctrl;
        }

        /// <summary>
        /// Valid only between StartMode and DestroyCleanUp, because playerAgents is null outside
        /// that span.
        /// </summary>
        public int PlayerAgents
        {
            get
            {
                return playerAgents.Length;
            }
        }

        /// <summary>
        /// The index runs from 0 to PlayerAgents - 1 in spawn order. This can differ from the
        /// player setting index when some settings are inactive or fail to load; the setting index
        /// is stored in agent.playerIndex.
        /// </summary>
        public GameAgent GetPlayerAgent(int player)
        {
            return playerAgents[player];
        }

        public bool PlayerIsReplay { get { return playerIsReplay; } }

        /// <summary>
        /// The stage must be prepared first, because it fills game.stage spawn points and
        /// game.blastzones, which player preparation reads for spawn positions and facing.
        /// </summary>
        public virtual void StartMode(GameRunner gr, GameInstance game)
        {
            stage = PrepareStageStandard(gr, game);

            if (teams)
            {
                playerAgents = PreparePlayersTeamsStandard(gr, game);
            }else
            {
                playerAgents = PreparePlayersStandard(gr, game);
            }
            
            // Play time restarts here, but startTimer is left as it was, so the countdown uses
            // whatever value it already holds.
            frameTimer = 0;
        }

        /// <summary>
        /// Each call is one frame. During the countdown it returns early, so no respawns happen and
        /// frameTimer stays put; for example, a startTimer of 2 takes two calls before the first
        /// play frame.
        /// </summary>
        public virtual void UpdateMode(GameRunner gr, GameInstance game)
        {
            if(startTimer > 0)
            {
                startTimer--;
                return;
            }

            
            CheckRespawns();
            frameTimer++;
        }

        /// <summary>
        /// After this, the respawn check in UpdateMode cannot run until StartMode assigns the
        /// players again.
        /// </summary>
        public virtual void DestroyCleanUp()
        {
            stage = null;
            playerAgents = null;
        }

        /// <summary>
        /// The base mode never finishes; overriding modes decide their own end condition.
        /// </summary>
        public virtual bool Done(GameRunner gr, GameInstance game)
        {
            return false;
        }

        /// <summary>
        /// Only stage slot 0 of the setup is used. On success the copy is parented under the game
        /// at local origin and given attack and defend team -1, then skinned and read for spawns,
        /// CPU info, blastzones and camera. If the prefab lacks a GameAgent, the copy is destroyed.
        /// That case, a missing stage setting and an unknown agent id all log an error and return
        /// null.
        /// </summary>
        protected GameAgent PrepareStageStandard(GameRunner gr, GameInstance game)
        {
            GameSetup.StageSetting st;
            GameAgent stageAgent;
            if (gr.Setup.TryGetStage(0, out st) && AgentLoading.TryGetAgent(st.agentId, out stageAgent))
            {
                GameObject stagego = UnityEngine.Object.Instantiate<GameObject>(stageAgent.gameObject, game.transform);
                stagego.transform.localPosition = Vector3.zero;
                GameAgent stage = stagego.GetComponent<GameAgent>();
                if (stage!=null)
                {
                    stage.attackteam = -1;
                    stage.defendteam = -1;

                    stage.SetGameUID(stageAgent.GameUID);
                    stage.AssignContext(game);
                    stage.Initiate(false, false);
                    GameAgentSkins gas;
                    GameAgentStage gsg;
                    LoadedSkin lo;
                    // apply skin code
                    if (!string.IsNullOrWhiteSpace(st.skinId) && stage.TryGetSkins(out gas) && LoadedSkin.TryGetLoadedSkin(st.skinId, out lo))
                    {
                        // Stage skins use colour index 0. The skin step is skipped when the skin
                        // id is blank, the skin is not loaded or the stage has no skin component.
                        gas.ApplySkin(lo.skin, 0);
                    }

                    // A stage without stage data is still returned, but spawn points, CPU info,
                    // blastzones and camera are left as they were, and player spawning reads the
                    // first two.
                    if(stage.TryGetStage(out gsg))
                    {
                        game.stage.SetSpawnPoints(gsg.SpawnPoints);
                        game.stage.cpuInfos = gsg.GetStageCpuInfos();

                        

                        AABB2D location = gsg.GetStageEnclosure();

                        // auto blastzone setup

                        AABB2D blastzone = location;
                        // Grows the enclosure outward by the stage setting's distances, with y
                        // pointing up. For example, an enclosure with topl (-10, 8), botr (10, -2)
                        // and every distance 5 becomes topl (-15, 13), botr (15, -7).
                        blastzone.botr.y -= st.blastzoneDistDown;
                        blastzone.botr.x += st.blastzoneDistRight;
                        blastzone.topl.y += st.blastzoneDistUp;
                        blastzone.topl.x -= st.blastzoneDistLeft;

                        game.blastzones.AutoSetupBlastzones(game, blastzone, 0f, 0f, 0f);

                        // auto camera setup
                        AABB2D targetzone = location;

                        // The camera target zone grows the same way using its own distances; the
                        // original enclosure is passed along with it, together with cameraMinDist.
                        targetzone.botr.y -= st.cameraDistDown;
                        targetzone.botr.x += st.cameraDistRight;
                        targetzone.topl.y += st.cameraDistUp;
                        targetzone.topl.x -= st.cameraDistLeft;

                        game.camerasystem.SetupCameraEnclosure(location, targetzone, st.cameraMinDist);
                    }

                    return stage;
                }
                else
                {
                    // No GameAgent on the copy: it is destroyed and execution falls through to the
                    // second error and the null return.
                    GameObject.Destroy(stagego);
                    Debug.LogError("No stage loaded! id: " + st.agentId);
                }
            }
            Debug.LogError("No stage at all!");

            return null;
        }

        Color GetRepeatColor(int number)
        {
            return Color.clear;
        }

        /// <summary>
        /// Free-for-all spawning. Returns one agent per active setting whose agent id loads, in
        /// setting order; inactive or unloadable settings are skipped.
        /// </summary>
        protected GameAgent[] PreparePlayersStandard(GameRunner gr, GameInstance game)
        {
            // Horizontal middle of the blast box, used to face each player toward it; the stage
            // must already have set up the blastzones.
            float center = game.blastzones.GetBlastBox().center.x;

            // Counts players that share the same agent, skin and colour so that later duplicates
            // receive a base tint from GetRepeatColor.
            Dictionary<string, int> colored = new Dictionary<string, int>();

            List<GameAgent> agents = new List<GameAgent>();

            int psetting_count = gr.Setup.PlayerCount;
            int active_count = 0;

            // The first pass counts active settings so each FFA spawn query knows the total. It
            // also counts settings whose agent will later fail to load.
            for (int i = 0; i < psetting_count; ++i)
            {
                GameSetup.PlayerSetting pset_active;
                if (gr.Setup.TryGetPlayer(i, out pset_active) && pset_active.active)
                {
                    active_count += 1;
                }
            }

            // Next FFA slot; it advances only for settings whose agent id loaded. For example,
            // three active players where the second fails to load use slots 0 and 1 of 3.
            int ffa_at = 0;

            for (int i = 0; i < psetting_count; ++i)
            {
                GameSetup.PlayerSetting pset;
                GameAgent playerAgent;
                if (gr.Setup.TryGetPlayer(i, out pset) && pset.active && AgentLoading.TryGetAgent(pset.agentId, out playerAgent))
                {
                    Vector2 spawnPoint = game.stage.GetFFASpawnPoint(active_count, ffa_at++);
                    GameObject playergo = GameObject.Instantiate<GameObject>(playerAgent.gameObject, game.transform);
                    playergo.transform.position = (Vector3)spawnPoint;
                    GameAgent agent = playergo.GetComponent<GameAgent>();
                    if (agent != null)
                    {
                        // The key is a plain concatenation of the ids and the colour index. The
                        // first occurrence stores 1 and gets no tint, the second gets
                        // GetRepeatColor(1) and the third GetRepeatColor(2).
                        string agentComboString = pset.agentId + pset.skinId + pset.colorIndex.ToString();
                        int repeatableColor;

                        GameAgentBones gab;
                        GameAgentControls gac;
                        GameAgentSkins gas;
                        GameAgentMovement gam;
                        GameAgentStateMachine gasm;
                        if (colored.TryGetValue(agentComboString, out repeatableColor))
                        {
                            colored[agentComboString] = repeatableColor + 1;
                            GameAgentColors gat;
                            if (agent.TryGetColors(out gat))
                            {
                                gat.SetBaseTint(GetRepeatColor(repeatableColor));
                            }
                        }
                        else
                        {
                            colored[agentComboString] = 1;
                        }

                        // With bones, the root is moved to the origin and the position bone
                        // carries the spawn point; without bones, the root itself stays at the
                        // spawn point.
                        if (agent.TryGetBones(out gab))
                        {
                            playergo.transform.position = Vector3.zero;
                            gab.posBone.position = (Vector3)spawnPoint;
                        }

                        // playerIndex keeps the setting index, which the stock lookup in
                        // CheckRespawnsStock uses.
                        agent.playerIndex = i;
                        agent.gameteam = pset.onTeam;

                        agent.attackteam = pset.attackteam;
                        agent.defendteam = pset.defendteam;

                        if (agent.TryGetControls(out gac))
                        {
                            // Replay recording follows the game's replay setting. A CPU controller
                            // is read as a ComputerController so its skill level and tactics can
                            // be copied into the CPU component when one is present.
                            gac.controller = pset.controller;
                            gac.recordReplay = (game.replay.recordInput);
                            if (pset.controller.type == GameController.ctrlType.CPU)
                            {
                                var ct = (pset.controller as ComputerController);
                                GameAgentCPU gacpu;
                                if (agent.TryGetCPU(out gacpu))
                                {
                                    gacpu.skillLevel = ct.skillLevel;
                                    gacpu.SetTactics(ct.tactics);
                                }
                            }
                            if (pset.controller.type == GameController.ctrlType.Replay)
                                playerIsReplay = true;
                        }

                        agent.SetGameUID(playerAgent.GameUID);
                        agent.AssignContext(game);
                        agent.Initiate(false, false);
                        LoadedSkin lo;
                        // apply skin code

                        if (!string.IsNullOrWhiteSpace(pset.skinId) && agent.TryGetSkins(out gas) && LoadedSkin.TryGetLoadedSkin(pset.skinId, out lo))
                        {
                            // Unlike the stage, players use their chosen colour index; the same
                            // blank-id, missing-component and unloaded-skin skips apply.
                            gas.ApplySkin(lo.skin, pset.colorIndex);
                        }

                        if (agent.TryGetMovement(out gam))
                        {
                            // Faces toward the blast box centre. With the centre at x 0, a spawn
                            // at x 3 faces -1, while a spawn at x -3 or exactly 0 faces 1.
                            gam.SetDirection(spawnPoint.x > center ? -1 : 1);
                        }

                        if (agent.TryGetStateMachine(out gasm))
                        {
                            // Agents with a state machine start in the state named entrance.
                            gasm.CancelToState(gasm.GetStateId("entrance"));
                        }

                        // Staggers start lag by setting index: index 0 gets 1, index 1 gets 7 and
                        // index 3 gets 19, even when earlier settings were skipped.
                        agent.lagState.AddLag(i * 6 + 1);

                        agents.Add(agent);
                    }
                    else
                    {
                        GameObject.Destroy(playergo);
                        Debug.LogError("No player loaded! id: " + pset.agentId);
                    }
                }
            }

            // An empty result returns the shared empty array rather than null.
            if (agents.Count > 0) return agents.ToArray();

            Debug.LogError("No players at all!");

            return noagents;
        }

        /// <summary>
        /// Team spawning. The per-agent setup matches the free-for-all path, but spawn points come
        /// from a dense team order and each player's place within its team.
        /// </summary>
        protected GameAgent[] PreparePlayersTeamsStandard(GameRunner gr, GameInstance game)
        {
            float center = game.blastzones.GetBlastBox().center.x;

            Dictionary<string, int> colored = new Dictionary<string, int>();

            List<GameAgent> agents = new List<GameAgent>();

            int psetting_count = gr.Setup.PlayerCount;

            // The first pass collects the distinct team ids of active settings and numbers players
            // within each team in setting order. For example, teams 3, 1, 3 get teamIndex 0, 0, 1.
            List<int> activeTeams = new List<int>();
            Dictionary<int, int> teamCounts = new Dictionary<int, int>();
            for (int i = 0; i < psetting_count; ++i)
            {
                GameSetup.PlayerSetting pset;
                if (gr.Setup.TryGetPlayer(i, out pset) && pset.active)
                {
                    if (!activeTeams.Contains(pset.onTeam))
                        activeTeams.Add(pset.onTeam);
                    int existingTeamCount;
                    if (teamCounts.TryGetValue(pset.onTeam, out existingTeamCount))
                    {
                        pset.teamIndex = existingTeamCount;
                        teamCounts[pset.onTeam] = existingTeamCount + 1;
                    }
                    else
                    {
                        pset.teamIndex = 0;
                        teamCounts[pset.onTeam] = 1;
                    }
                }
            }
            // Sorted ids map to dense indexes: teams {3, 1} become 1 -> 0 and 3 -> 1 with
            // realTeamCount 2, so sparse team ids still give consecutive spawn groups.
            activeTeams.Sort();
            Dictionary<int, int> gameTeamIndex = new Dictionary<int, int>();
            int realTeamCount = activeTeams.Count;

            for (int i = 0; i < realTeamCount; ++i)
            {
                gameTeamIndex[activeTeams[i]] = i;
            }

            for (int i = 0; i < psetting_count; ++i)
            {
                GameSetup.PlayerSetting pset;
                GameAgent playerAgent;
                if (gr.Setup.TryGetPlayer(i, out pset) && pset.active && AgentLoading.TryGetAgent(pset.agentId, out playerAgent))
                {
                    // Every active setting's team was added to the map in the first pass, so this
                    // lookup finds it.
                    Vector2 spawnPoint = game.stage.GetTeamSpawnPoint(realTeamCount, gameTeamIndex[pset.onTeam],pset.teamIndex);
                    GameObject playergo = GameObject.Instantiate<GameObject>(playerAgent.gameObject, game.transform);
                    playergo.transform.position = (Vector3)spawnPoint;
                    GameAgent agent = playergo.GetComponent<GameAgent>();
                    if (agent != null)
                    {
                        string agentComboString = pset.agentId + pset.skinId + pset.colorIndex.ToString();
                        int repeatableColor;

                        GameAgentBones gab;
                        GameAgentControls gac;
                        GameAgentSkins gas;
                        GameAgentMovement gam;
                        GameAgentStateMachine gasm;
                        if (colored.TryGetValue(agentComboString, out repeatableColor))
                        {
                            colored[agentComboString] = repeatableColor + 1;
                            GameAgentColors gat;
                            if (agent.TryGetColors(out gat))
                            {
                                gat.SetBaseTint(GetRepeatColor(repeatableColor));
                            }
                        }
                        else
                        {
                            colored[agentComboString] = 1;
                        }

                        if (agent.TryGetBones(out gab))
                        {
                            playergo.transform.position = Vector3.zero;
                            gab.posBone.position = (Vector3)spawnPoint;
                        }

                        agent.playerIndex = i;

                        agent.gameteam = pset.onTeam;
                        agent.attackteam = pset.attackteam;
                        agent.defendteam = pset.defendteam;

                        // Same controller, CPU and replay handling as the free-for-all path.
                        if (agent.TryGetControls(out gac))
                        {
                            gac.controller = pset.controller;
                            gac.recordReplay = (game.replay.recordInput);
                            if (pset.controller.type == GameController.ctrlType.CPU)
                            {
                                var ct = (pset.controller as ComputerController);
                                GameAgentCPU gacpu;
                                if (agent.TryGetCPU(out gacpu))
                                {
                                    gacpu.skillLevel = ct.skillLevel;
                                    gacpu.SetTactics(ct.tactics);
                                }
                            }
                            if (pset.controller.type == GameController.ctrlType.Replay)
                                playerIsReplay = true;
                        }

                        agent.SetGameUID(playerAgent.GameUID);
                        agent.AssignContext(game);
                        agent.Initiate(false,false);

                        LoadedSkin lo;
                        // apply skin code
                        if (!string.IsNullOrWhiteSpace(pset.skinId) && agent.TryGetSkins(out gas) && LoadedSkin.TryGetLoadedSkin(pset.skinId, out lo))
                        {
                            gas.ApplySkin(lo.skin, pset.colorIndex);
                        }

                        if (agent.TryGetMovement(out gam))
                        {
                            gam.SetDirection(spawnPoint.x > center? -1:1);
                        }

                        if (agent.TryGetStateMachine(out gasm))
                        {
                            gasm.CancelToState(gasm.GetStateId("entrance"));
                        }

                        // Same staggered lag by setting index as the free-for-all path.
                        agent.lagState.AddLag(i * 6 + 1);

                        agents.Add(agent);
                    }
                    else
                    {
                        GameObject.Destroy(playergo);
                        Debug.LogError("No player! id: " + pset.agentId);
                    }
                }
            }

            if (agents.Count > 0) return agents.ToArray();

            Debug.LogError("No players at all!");

            return noagents;
        }

        /// <summary>
        /// Uses the first spawn entry of type Respawn and its first position, so such an entry
        /// needs at least one position. With no Respawn entry the agent respawns at the origin.
        /// </summary>
        protected void RespawnAgent(GameAgent ga)
        {
            GameStage.StageSpawn[] spawnPoints = ga.Context.stage.spawnPoints;
            for(int i = 0; i < spawnPoints.Length; i++)
            {
                if(spawnPoints[i].spawnType == GameStage.SpawnPointType.Respawn)
                {
                    RespawnAgentAt(ga, spawnPoints[i].spawns[0].position);
                    return;
                }
            }
            RespawnAgentAt(ga, Vector2.zero);
        }

        /// <summary>
        /// Teleports the agent, enters the respawn state and resets damage; each step is skipped
        /// when the agent lacks that component.
        /// </summary>
        protected void RespawnAgentAt(GameAgent ga, Vector2 pos)
        {
            GameAgentMovement gam;
            if (ga.TryGetMovement(out gam))
            {
                gam.TeleportTo(pos);
                gam.EffectTeleport();
            }

            GameAgentStateMachine gasm;
            if(ga.TryGetStateMachine(out gasm))
            {
                gasm.CancelToState(gasm.GetStateId("respawn"));
            }

            GameAgentCombat gacc;
            if (ga.TryGetCombat(out gacc))
            {
                // With critical KOs on and a non-critical last KO, damage carries over in reduced
                // form: DamageTaken - CriticalRespawnHeal, clamped to 0..CriticalRespawnMaxDamage.
                // For example, 120 - 50 = 70 is capped to a max of 60, and 30 - 50 becomes 0. In
                // every other case damage resets to 0.
                if (ga.Context.criticalKOs && gacc.lastKOtype != SAEventKO.KO.critical)
                {
                    float am = gacc.DamageTaken;
                    am -= gacc.CriticalRespawnHeal;
                    if (am > gacc.CriticalRespawnMaxDamage)
                        am = gacc.CriticalRespawnMaxDamage;
                    if (am < 0)
                        am = 0;
                    gacc.DamageTaken = am;
                }
                else
                {
                    gacc.DamageTaken = 0;
                }
            }
        }

        /// <summary>
        /// Respawns every agent flagged pleaseRespawn, whatever its stock; CheckRespawnsStock is
        /// the stock-aware variant.
        /// </summary>
        protected void CheckRespawns()
        {
            for(int i = 0; i < playerAgents.Length; i++)
            {
                if(playerAgents[i].pleaseRespawn)
                {
                    RespawnAgent(playerAgents[i]);
                }
            }
        }

        // returns number of teams still alive
        protected int CheckRespawnsStock()
        {
            // Bit n of alivestates marks team n as having a player with stock left. Teams outside
            // 0..7 still respawn but are not counted, and players with no stock are not respawned.
            // For example, teams 0, 0, 2 with stocks 1, 0, 3 set bits 0 and 2, so 2 is returned.
            byte alivestates = 0;
            for (int i = 0; i < playerAgents.Length; i++)
            {
                GameAgent ga = playerAgents[i];

                if (ga.Context.stockindex.GetStockCount(ga.playerIndex) > 0)
                {
                    int team = ga.gameteam;
                    if (team >= 0 && team < 8)
                    {
                        alivestates = ByteUtility.SetBit(alivestates, team, true);
                    }
                    if (ga.pleaseRespawn)
                    {
                        RespawnAgent(ga);
                    }
                }
            }

            int alivecount = 0;
            for (int i = 0; i < 8; i++)
            {
                if (ByteUtility.GetBit(alivestates, i))
                {
                    alivecount++;
                }
            }
            return alivecount;
        }
    }
}
