/*
 * Places the spawned pieces of a clay move set: a platform under the agent, a chain of three mid
 * attacks, an up attack and a down attack. Positions come from probing along the floor:
 * TryFloorTravel moves a private floorState sideways, leaves the distance covered in moveDiff and
 * returns where it stopped. SpawnAttackAgent can then copy that floorState into the spawned agent,
 * so each spawn must follow its own TryFloorTravel call. Prepare must run before any call, since
 * it creates floorState and resolves every data name into the cached ids in did. Spawned agents
 * are found again by their addedToContextOrder, stored as floats in the owner's data.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    public class ClaySpawningCC : CustomCallMB
    {
        /// <summary>
        /// Numeric ids of the owner's float data entries, resolved once in Prepare from the
        /// matching public name fields so calls skip string lookups.
        /// </summary>
        public struct DataId
        {
            public int midStrongDist1;
            public int midStrongDist2;
            public int midStrongDist3;
            public int upStrongCharge;
            public int upStrongExpectX;
            public int upStrongExpectY;
            public int platformSpawnDist;
            public int storePlatformAgentOrder;
            public int storePlatformAgentStageOrder;
            public int storeDownStrongOrder;
            public int storeMidStrong1Order;
            public int storeMidStrong2Order;
        }

        /// <summary>
        /// The array is built on first call and reused; each entry's position is the index
        /// CallIndex receives for it.
        /// </summary>
        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[]
                {
                    "clay_tryspawnplatform",
                    "clay_tryspawnmid1",
                    "clay_tryspawnmid2",
                    "clay_tryspawnmid3",
                    "clay_tryspawnup",
                    "clay_tryspawndown",
                    "clay_trydestroydownstr",
                    "clay_tryatkdownstr",
                    "clay_setupstrexpect"
                };
            }
            return idarr;
        }

        /// <summary>
        /// Index i matches the position of the id in GetIdArray, so 0 is "clay_tryspawnplatform"
        /// and 8 is "clay_setupstrexpect"; any other index does nothing.
        /// </summary>
        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    TrySpawnPlatform(agent);
                    break;

                case 1:
                    TrySpawnMidStrong1(agent);
                    break;

                case 2:
                    TrySpawnMidStrong2(agent, context);
                    break;

                case 3:
                    TrySpawnMidStrong3(agent, context);
                    break;

                case 4:
                    TrySpawnUpStrong(agent);
                    break;

                case 5:
                    TrySpawnDownStrong(agent);
                    break;

                case 6:
                    TryDestroyDownStrong(agent);
                    break;

                case 7:
                    TryAttackDownStrong(agent);
                    break;

                case 8:
                    SetUpStrExpect(agent);
                    break;
            }
        }

        /// <summary>
        /// The probe state sets getParented once and keeps it across Prepare calls, because it is
        /// only created when still null.
        /// </summary>
        public override void Prepare(GameAgent ga)
        {
            if (this.floorState == null)
            {
                this.floorState = new GameStage.MovementState();
                this.floorState.config.getParented = true;
            }
            GameAgentData gameAgentData;
            // Each id comes from GetFloatId on the agent's own data, so the names must exist on
            // that agent's data component.
            if (ga.TryGetData(out gameAgentData))
            {
                this.did = new DataId
                {
                    midStrongDist1 = gameAgentData.GetFloatId(this.midStrongDist1Data),
                    midStrongDist2 = gameAgentData.GetFloatId(this.midStrongDist2Data),
                    midStrongDist3 = gameAgentData.GetFloatId(this.midStrongDist3Data),
                    upStrongCharge = gameAgentData.GetFloatId(this.upStrongSpawnCharge),
                    upStrongExpectX = gameAgentData.GetFloatId(this.upStrongExpectXData),
                    upStrongExpectY = gameAgentData.GetFloatId(this.upStrongExpectYData),
                    platformSpawnDist = gameAgentData.GetFloatId(this.platformSpawnDistData),
                    storePlatformAgentOrder = gameAgentData.GetFloatId(this.storePlatformAgentOrderData),
                    storePlatformAgentStageOrder = gameAgentData.GetFloatId(this.storePlatformAgentStageOrderData),
                    storeDownStrongOrder = gameAgentData.GetFloatId(this.storeDownStrongOrderData),
                    storeMidStrong1Order = gameAgentData.GetFloatId(this.storeMidStrong1OrderData),
                    storeMidStrong2Order = gameAgentData.GetFloatId(this.storeMidStrong2OrderData)
                };
                return;
            }
            // With no data component every id falls back to 0, the default of each int field.
            this.did = default(DataId);
        }

        /// <summary>
        /// First link of the mid chain: it spawns only if the floor probe covered more than the
        /// configured distance minus one unit.
        /// </summary>
        private void TrySpawnMidStrong1(GameAgent agent)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                float @float = gameAgentData.GetFloat(this.did.midStrongDist1);
                Vector2 vector = this.TryFloorTravel(agent, @float * agent.ForwardDir);
                // Allows one unit of shortfall: with a distance of 5 the probe must cover more
                // than 4 units (sqrMagnitude above 16), so a wall after 3 units cancels the spawn.
                // When the agent is not grounded moveDiff is zero, which is never above a square,
                // so nothing spawns.
                @float -= 1f;
                if (this.moveDiff.sqrMagnitude <= @float * @float)
                {
                    return;
                }
                // Both the bank and the entry inside it are checked before indexing, so a missing
                // prefab skips the spawn quietly.
                if (!agent.spawnAgents.Banks.ContainsKey(this.spawnBankId))
                {
                    return;
                }
                if (!agent.spawnAgents.Banks[this.spawnBankId].Gas.ContainsKey(this.spawnMidStrong1Id))
                {
                    return;
                }
                GameAgent gameAgent = this.SpawnAttackAgent(agent, agent.spawnAgents.Banks[this.spawnBankId].Gas[this.spawnMidStrong1Id], vector, agent.ForwardDir, true);
                // The order is saved so TrySpawnMidStrong2 can find this piece later.
                gameAgentData.SetFloat(this.did.storeMidStrong1Order, (float)gameAgent.addedToContextOrder);
                GameAgentAttack gameAgentAttack;
                GameAgentAttack gameAgentAttack2;
                // The new piece's attack gets the owner's attack through AddOtherIgnores; this is
                // skipped if either agent has no attack component.
                if (agent.TryGetAttack(out gameAgentAttack) && gameAgent.TryGetAttack(out gameAgentAttack2))
                {
                    gameAgentAttack2.AddOtherIgnores(gameAgentAttack);
                }
            }
        }

        /// <summary>
        /// Second link: same distance test and spawn as the first, then the new piece's attack gets
        /// the first piece's attack through AddOtherIgnores.
        /// </summary>
        private void TrySpawnMidStrong2(GameAgent agent, GameInstance context)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                float @float = gameAgentData.GetFloat(this.did.midStrongDist2);
                Vector2 vector = this.TryFloorTravel(agent, @float * agent.ForwardDir);
                @float -= 1f;
                if (this.moveDiff.sqrMagnitude <= @float * @float)
                {
                    return;
                }
                if (!agent.spawnAgents.Banks.ContainsKey(this.spawnBankId))
                {
                    return;
                }
                if (!agent.spawnAgents.Banks[this.spawnBankId].Gas.ContainsKey(this.spawnMidStrong2Id))
                {
                    return;
                }
                GameAgent gameAgent = this.SpawnAttackAgent(agent, agent.spawnAgents.Banks[this.spawnBankId].Gas[this.spawnMidStrong2Id], vector, agent.ForwardDir, true);
                gameAgentData.SetFloat(this.did.storeMidStrong2Order, (float)gameAgent.addedToContextOrder);
                GameAgent gameAgent2;
                GameAgentAttack gameAgentAttack;
                GameAgentAttack gameAgentAttack2;
                // The first piece is looked up by the order saved in TrySpawnMidStrong1. If that
                // piece is gone or the order is stale, the lookup fails and no link is made.
                if (context.GetAgentFromOrderAdded(Mathf.RoundToInt(gameAgentData.GetFloat(this.did.storeMidStrong1Order)), out gameAgent2) && gameAgent.TryGetAttack(out gameAgentAttack) && gameAgent2.TryGetAttack(out gameAgentAttack2))
                {
                    gameAgentAttack.AddOtherIgnores(gameAgentAttack2);
                }
            }
        }

        /// <summary>
        /// Third link; unlike the first two it saves no order, since nothing later in the chain
        /// looks it up.
        /// </summary>
        private void TrySpawnMidStrong3(GameAgent agent, GameInstance context)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                float @float = gameAgentData.GetFloat(this.did.midStrongDist3);
                Vector2 vector = this.TryFloorTravel(agent, @float * agent.ForwardDir);
                @float -= 1f;
                if (this.moveDiff.sqrMagnitude <= @float * @float)
                {
                    return;
                }
                if (!agent.spawnAgents.Banks.ContainsKey(this.spawnBankId))
                {
                    return;
                }
                if (!agent.spawnAgents.Banks[this.spawnBankId].Gas.ContainsKey(this.spawnMidStrong3Id))
                {
                    return;
                }
                GameAgent gameAgent = this.SpawnAttackAgent(agent, agent.spawnAgents.Banks[this.spawnBankId].Gas[this.spawnMidStrong3Id], vector, agent.ForwardDir, true);
                GameAgent gameAgent2;
                GameAgentAttack gameAgentAttack;
                GameAgentAttack gameAgentAttack2;
                // Links to the second piece through the order saved by TrySpawnMidStrong2.
                if (context.GetAgentFromOrderAdded(Mathf.RoundToInt(gameAgentData.GetFloat(this.did.storeMidStrong2Order)), out gameAgent2) && gameAgent.TryGetAttack(out gameAgentAttack) && gameAgent2.TryGetAttack(out gameAgentAttack2))
                {
                    gameAgentAttack.AddOtherIgnores(gameAgentAttack2);
                }
            }
        }

        /// <summary>
        /// Stores where an up attack would appear, as an offset from the agent, using the same
        /// probe and the same 3 unit test as TrySpawnUpStrong.
        /// </summary>
        private void SetUpStrExpect(GameAgent agent)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                Vector3 position = agent.GetPosition();
                float @float = gameAgentData.GetFloat(this.did.upStrongCharge);
                Vector2 vector = this.TryFloorTravel(agent, @float * agent.ForwardDir);
                // A probe of 3 units or less in x resets the target to the agent's own spot, so
                // the stored offset becomes (0, 0). Example: agent at (10, 0), probe ends at (16,
                // 0), stored offset (6, 0).
                if (Mathf.Abs(this.moveDiff.x) <= 3f)
                {
                    vector = position;
                }
                gameAgentData.SetFloat(this.did.upStrongExpectX, vector.x - position.x);
                gameAgentData.SetFloat(this.did.upStrongExpectY, vector.y - position.y);
            }
        }

        /// <summary>
        /// The probe length is the charge value itself, so a larger charge places the attack
        /// further ahead.
        /// </summary>
        private void TrySpawnUpStrong(GameAgent agent)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                float @float = gameAgentData.GetFloat(this.did.upStrongCharge);
                Vector2 vector = this.TryFloorTravel(agent, @float * agent.ForwardDir);
                // Spawns only when the floor probe moved more than 3 units horizontally.
                if (Mathf.Abs(this.moveDiff.x) <= 3f)
                {
                    return;
                }
                if (!agent.spawnAgents.Banks.ContainsKey(this.spawnBankId))
                {
                    return;
                }
                if (!agent.spawnAgents.Banks[this.spawnBankId].Gas.ContainsKey(this.spawnUpStrongId))
                {
                    return;
                }
                this.SpawnAttackAgent(agent, agent.spawnAgents.Banks[this.spawnBankId].Gas[this.spawnUpStrongId], vector, agent.ForwardDir, true);
            }
        }

        /// <summary>
        /// Probes one unit against ForwardDir; there is no distance check, so it spawns wherever
        /// the probe ends.
        /// </summary>
        private void TrySpawnDownStrong(GameAgent agent)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                Vector2 vector = this.TryFloorTravel(agent, -1f * agent.ForwardDir);
                if (!agent.spawnAgents.Banks.ContainsKey(this.spawnBankId))
                {
                    return;
                }
                if (!agent.spawnAgents.Banks[this.spawnBankId].Gas.ContainsKey(this.spawnDownStrongId))
                {
                    return;
                }
                GameAgent gameAgent = this.SpawnAttackAgent(agent, agent.spawnAgents.Banks[this.spawnBankId].Gas[this.spawnDownStrongId], vector, agent.ForwardDir, true);
                // The saved order is what TryDestroyDownStrong and TryAttackDownStrong look up.
                gameAgentData.SetFloat(this.did.storeDownStrongOrder, (float)gameAgent.addedToContextOrder);
            }
        }

        private void TryDestroyDownStrong(GameAgent agent)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                // The order was written with SetFloat, so it is rounded back to an int; values
                // below 0 are treated as no stored agent.
                int num = Mathf.RoundToInt(gameAgentData.GetFloat(this.did.storeDownStrongOrder));
                GameAgent gameAgent;
                GameAgentStateMachine gameAgentStateMachine;
                if (num > -1 && agent.Context.GetAgentFromOrderAdded(num, out gameAgent) && gameAgent.TryGetStateMachine(out gameAgentStateMachine))
                {
                    // Runs every action of the state named by downStrongDestroyStateId on the down
                    // attack, rather than switching it into that state.
                    gameAgentStateMachine.DoAllActionsInState(gameAgentStateMachine.GetStateId(this.downStrongDestroyStateId));
                }
            }
        }

        /// <summary>
        /// Same lookup as TryDestroyDownStrong but runs the state named by downStrongAttackStateId.
        /// </summary>
        private void TryAttackDownStrong(GameAgent agent)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                int num = Mathf.RoundToInt(gameAgentData.GetFloat(this.did.storeDownStrongOrder));
                GameAgent gameAgent;
                GameAgentStateMachine gameAgentStateMachine;
                if (num > -1 && agent.Context.GetAgentFromOrderAdded(num, out gameAgent) && gameAgent.TryGetStateMachine(out gameAgentStateMachine))
                {
                    gameAgentStateMachine.DoAllActionsInState(gameAgentStateMachine.GetStateId(this.downStrongAttackStateId));
                }
            }
        }

        /// <summary>
        /// Simulates a horizontal walk of xmove units along the floor without moving the agent, and
        /// returns the end point. The result is left in floorState, and the distance covered is
        /// left in moveDiff.
        /// </summary>
        private Vector2 TryFloorTravel(GameAgent agent, float xmove)
        {
            GameAgentMovement gameAgentMovement;
            if (agent.TryGetMovement(out gameAgentMovement))
            {
                GameStage.MovementState movementState = gameAgentMovement.MovementState;
                if (movementState.grounded)
                {
                    // Only the position is copied from the agent, so the probe starts where the
                    // agent stands but uses its own collision shape.
                    this.floorState.CopyPosition(movementState);
                    this.floorState.prevparent = StageLine.Default;
                    Vector2 worldPos = this.floorState.worldPos;
                    // Builds a diamond two units tall and two units wide, with its lowest point at
                    // the agent's feet, as the probe's collision shape. prevQuad gets the same
                    // points so the probe starts with no earlier displacement.
                    this.floorState.currentQuad.Set(worldPos + 2f * Vector2.up, worldPos, worldPos + Vector2.up + Vector2.left, worldPos + Vector2.up + Vector2.right);
                    this.floorState.prevQuad.CopyPts(this.floorState.currentQuad);
                    this.floorState.moveBy = Vector2.right * xmove;
                    // Mathf.Sign returns 1 for zero, so a zero distance probes to the right.
                    this.floorState.moveDir = Vector2.right * Mathf.Sign(xmove);
                    // PerformMovement updates floorState through the ref, so the result of the
                    // walk is read back from floorState.worldPos.
                    agent.Context.stage.PerformMovement(ref this.floorState, null);
                    Vector2 worldPos2 = this.floorState.worldPos;
                    this.moveDiff = worldPos2 - worldPos;
                    return worldPos2;
                }
                // Airborne or without movement the probe reports no travel, and the callers'
                // distance tests then skip their spawn.
                this.moveDiff = Vector2.zero;
                return movementState.worldPos;
            }
            this.moveDiff = Vector2.zero;
            return agent.GetPosition();
        }

        /// <summary>
        /// Reuses a recycled agent with the prefab's GameUID if one is available, otherwise clones
        /// the prefab. It then positions, initialises and configures the agent to match the
        /// spawner. With copyfloorstate the spawn also inherits floorState, so the caller's
        /// TryFloorTravel must come just before.
        /// </summary>
        private GameAgent SpawnAttackAgent(GameAgent agent, GameAgent attack, Vector2 pos, float direction, bool copyfloorstate = false)
        {
            GameAgent gameAgent;
            bool flag = false;
            // A fresh clone gets the prefab's GameUID so it can later be returned to the same
            // recycling pool.
            if (!agent.Context.agentrecycling.TryGetRecycledAgent(attack.GameUID, out gameAgent))
            {
                gameAgent = UnityEngine.Object.Instantiate<GameAgent>(attack);
                gameAgent.SetGameUID(attack.GameUID);
                gameAgent.transform.SetParent(agent.Context.transform, true);
            }
            else
            {
                gameAgent.transform.SetParent(agent.Context.transform, true);
                gameAgent.WhenRecycled();
                flag = true;
            }
            GameAgentBones gameAgentBones;
            if (gameAgent.TryGetBones(out gameAgentBones))
            {
                // With bones, the position bone is moved too, after the bones are reset if the
                // agent came from recycling.
                gameAgent.transform.position = pos;
                if (flag)
                {
                    gameAgentBones.WhenRecycled();
                }
                gameAgentBones.posBone.position = pos;
            }
            else
            {
                gameAgent.transform.position = pos;
            }
            gameAgent.gameteam = agent.gameteam;
            gameAgent.AssignContext(agent.Context);
            // flag tells Initiate whether this agent was recycled.
            gameAgent.Initiate(flag, false);
            GameAgentSkins gameAgentSkins;
            GameAgentSkins gameAgentSkins2;
            // The spawner's last skin and colour are copied only when both agents have a skins
            // component.
            if (agent.TryGetSkins(out gameAgentSkins) && gameAgent.TryGetSkins(out gameAgentSkins2))
            {
                gameAgentSkins2.ApplySkin(gameAgentSkins.lastSkinRef, gameAgentSkins.lastColorApplied);
            }
            // The spawned agent takes the spawner's player index and teams, and direction is the
            // ForwardDir the caller passes.
            GameAgentCombat.ConfigureMessage message = new GameAgentCombat.ConfigureMessage
            {
                setPlayerIndex = true,
                setAttackTeam = true,
                setDefendTeam = true,
                setDirection = true,
                gotSpawned = true,
                playerIndex = agent.playerIndex,
                attackTeam = agent.attackteam,
                defendTeam = agent.defendteam,
                direction = direction
            };
            gameAgent.ConfigMessageAgent(message);
            GameAgentMovement gameAgentMovement;
            if (copyfloorstate && gameAgent.TryGetMovement(out gameAgentMovement) && gameAgent.TryGetBones(out gameAgentBones))
            {
                // The spawned agent's movement state takes over the probe's end state, then its
                // bone rotations are set from config.
                gameAgentMovement.MovementState.CopyFrom(this.floorState);
                gameAgentBones.SetConfigRotations();
            }
            return gameAgent;
        }

        /// <summary>
        /// Replaces the owner's platform: runs the destroy state on the previous one, then spawns a
        /// new one below the agent's centre and records its order and the order of its first active
        /// stage line.
        /// </summary>
        private void TrySpawnPlatform(GameAgent agent)
        {
            GameAgentData gameAgentData;
            if (agent.TryGetData(out gameAgentData))
            {
                // try to destroy the old platform first
                {
                    // Looks up the previous platform by its saved order, as TryDestroyDownStrong
                    // does for the down attack.
                    int num = Mathf.RoundToInt(gameAgentData.GetFloat(this.did.storePlatformAgentOrder));
                    GameAgent gameAgent;
                    GameAgentStateMachine gameAgentStateMachine;
                    if (num > -1 && agent.Context.GetAgentFromOrderAdded(num, out gameAgent) && gameAgent.TryGetStateMachine(out gameAgentStateMachine))
                    {
                        gameAgentStateMachine.DoAllActionsInState(gameAgentStateMachine.GetStateId(this.platformDestroyStateId));
                    }
                }

                // calculate the position to spawn the new platform
                Vector2 center = agent.GetCenter();
                // The default spot is platformSpawnDist straight below the centre, e.g. centre (0,
                // 5) with distance 3 gives (0, 2).
                Vector2 vector = Vector2.down * gameAgentData.GetFloat(this.did.platformSpawnDist);
                Vector2 pos = center + vector;
                Vector2 vector2;
                // If the stage reports a hit along that downward ray, the reported point replaces
                // the default, e.g. a floor at y = 3 gives (0, 3).
                if (agent.Context.stage.CheckStage(center, vector, StageLine.WallType.ANY, out vector2, StageLine.StageLayer.None))
                {
                    pos = vector2;
                }
                if (!agent.spawnAgents.Banks.ContainsKey(this.spawnBankId))
                {
                    return;
                }
                if (!agent.spawnAgents.Banks[this.spawnBankId].Gas.ContainsKey(this.spawnPlatformId))
                {
                    return;
                }
                // From here it follows SpawnAttackAgent, except that no direction is sent and no
                // floor state is copied.
                GameAgent gameAgent2 = agent.spawnAgents.Banks[this.spawnBankId].Gas[this.spawnPlatformId];
                bool flag = false;
                GameAgent gameAgent3;
                if (!agent.Context.agentrecycling.TryGetRecycledAgent(gameAgent2.GameUID, out gameAgent3))
                {
                    gameAgent3 = UnityEngine.Object.Instantiate<GameAgent>(gameAgent2);
                    gameAgent3.SetGameUID(gameAgent2.GameUID);
                    gameAgent3.transform.SetParent(agent.Context.transform, true);
                }
                else
                {
                    gameAgent3.transform.SetParent(agent.Context.transform, true);
                    gameAgent3.WhenRecycled();
                    flag = true;
                }
                GameAgentBones gameAgentBones;
                if (gameAgent3.TryGetBones(out gameAgentBones))
                {
                    gameAgent3.transform.position = pos;
                    if (flag)
                    {
                        gameAgentBones.WhenRecycled();
                    }
                    gameAgentBones.posBone.position = pos;
                }
                else
                {
                    gameAgent3.transform.position = pos;
                }
                gameAgent3.gameteam = agent.gameteam;
                gameAgent3.AssignContext(agent.Context);
                gameAgent3.Initiate(flag, false);
                GameAgentSkins gameAgentSkins;
                GameAgentSkins gameAgentSkins2;
                if (agent.TryGetSkins(out gameAgentSkins) && gameAgent3.TryGetSkins(out gameAgentSkins2))
                {
                    gameAgentSkins2.ApplySkin(gameAgentSkins.lastSkinRef, gameAgentSkins.lastColorApplied);
                }
                GameAgentCombat.ConfigureMessage message = new GameAgentCombat.ConfigureMessage
                {
                    setPlayerIndex = true,
                    setAttackTeam = true,
                    setDefendTeam = true,
                    gotSpawned = true,
                    playerIndex = agent.playerIndex,
                    attackTeam = agent.attackteam,
                    defendTeam = agent.defendteam
                };
                gameAgent3.ConfigMessageAgent(message);
                // The order is saved so the next TrySpawnPlatform call can destroy this platform.
                gameAgentData.SetFloat(this.did.storePlatformAgentOrder, (float)gameAgent3.addedToContextOrder);
                GameAgentStage gameAgentStage;
                StageLine stageLine;
                if (gameAgent3.TryGetStage(out gameAgentStage) && gameAgentStage.GetFirstActiveStageLine(out stageLine))
                {
                    // This order is saved only when the platform has a stage component with an
                    // active line; otherwise the previous value stays.
                    gameAgentData.SetFloat(this.did.storePlatformAgentStageOrder, (float)stageLine.order_added);
                }
            }
        }

        /// <summary>
        /// Key into agent.spawnAgents.Banks shared by every spawn; each spawn*Id below is a key
        /// into that bank's Gas.
        /// </summary>
        public string spawnBankId;

        public string spawnMidStrong1Id;

        public string spawnMidStrong2Id;

        public string spawnMidStrong3Id;

        public string spawnUpStrongId;

        public string spawnPlatformId;

        public string spawnDownStrongId;

        /// <summary>
        /// This and the following *Data names are resolved into did in Prepare.
        /// </summary>
        public string midStrongDist1Data;

        public string midStrongDist2Data;

        public string midStrongDist3Data;

        public string upStrongSpawnCharge;

        public string upStrongExpectXData;

        public string upStrongExpectYData;

        public string platformSpawnDistData;

        public string storePlatformAgentOrderData;

        public string storePlatformAgentStageOrderData;

        public string storeDownStrongOrderData;

        public string storeMidStrong1OrderData;

        public string storeMidStrong2OrderData;

        /// <summary>
        /// State names passed to GetStateId on the spawned agent's state machine.
        /// </summary>
        public string platformDestroyStateId;

        public string downStrongDestroyStateId;

        public string downStrongAttackStateId;

        private string[] idarr;

        /// <summary>
        /// Probe state reused by every TryFloorTravel call; its end state is copied into spawned
        /// agents by SpawnAttackAgent.
        /// </summary>
        private GameStage.MovementState floorState;

        /// <summary>
        /// Distance covered by the latest TryFloorTravel; callers read it right after the call.
        /// </summary>
        private Vector2 moveDiff;

        private DataId did;
    }
}
