/*
 * Gathers a compact snapshot of the match for CPU decision making: up to 64 agents with their hurt
 * and hit boxes and motion, item traits, included stage regions with their combined area, sports
 * goals and scores. Prepare must run first, since it allocates the arrays once and resets the
 * counts. BuildCPUInfo then refills everything in place each time it is called. Callers read the
 * arrays up to the current counts and map an agent's order index to its slot with
 * TryGetReducedAgentIndex.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Melvorio
{
    public class GameCPUInfo
    {
        public const int maxReducedAgents = 64;
        public int currentReducedAgentCount = 0;
        public ReducedAgent[] reducedMatchState = null;
        public ItemInfo[] itemAgentInfo = null;
        public Dictionary<int, int> orderIndexToIndex = null;

        public struct ReducedAgent
        {
            public int orderIndex;
            public bool player;
            public bool playerAlive;
            public bool projectile, item, sportsball;
            public int playerIndex;
            public int attackTeam, defendTeam, gameTeam;

            public float move_dt;
            public bool hasHurtbox; public AABB2D hurtbox;
            public bool canGrab;
            public bool crowding;

            public bool hasHitbox; public AABB2D hitbox;
            public bool grabbing;

            public Vector2 moveVel;
            public float gravity;
            public float dir;

            /// <summary>
            /// Example: with gameteam equal to gameTeam, attackteam 2 and defendTeam 2 give false,
            /// while attackteam -1 and defendTeam -1 give true because their sum, -2, is below -1.
            /// </summary>
            public bool FriendlyFireTeamMate(int gameteam, int attackteam)
            {
                return gameteam == gameTeam && (attackteam != defendTeam || attackteam + defendTeam < -1);
            }

            /// <summary>
            /// Projects along a parabola: t is frames at 60 per second scaled by move_dt, and the
            /// box moves by moveVel * t with gravity pulling down. Example: 30 frames, move_dt 1,
            /// moveVel (4, 0) and gravity 10 give t 0.5 and an offset of (2, -1.25).
            /// </summary>
            public AABB2D ProjectHurtbox(int frames)
            {
                float t = (1f / 60f * (float)frames) * move_dt;
                AABB2D hb = hurtbox;
                hb.Move(moveVel * t + Vector2.down * 0.5f * gravity * t * t);
                return hb;
            }

            public AABB2D ProjectHitbox(int frames)
            {
                float t = (1f / 60f * (float)frames) * move_dt;
                AABB2D hb = hitbox;
                hb.Move(moveVel * t + Vector2.down * 0.5f * gravity * t * t);
                return hb;
            }

            /// <summary>
            /// Projects any given box with this agent's motion instead of its own hitbox.
            /// </summary>
            public AABB2D ProjectHitbox(AABB2D hb, int frames)
            {
                float t = (1f / 60f * (float)frames) * move_dt;
                hb.Move(moveVel * t + Vector2.down * 0.5f * gravity * t * t);
                return hb;
            }
        }

        public struct ItemInfo
        {
            public bool activatedByHit;
            public bool activatedByGrab;
            public bool activatedByThrow;

            public bool weapon;
            public bool avoid, beneficial;
            public float interestWeight;
        }

        public const int maxStageInfo = 32;
        public struct StageInfo
        {
            public StageCPUInfo.Type type;
            public AABB2D bbox;
        }
        public int currentStageInfo = 0;
        public StageInfo[] stageInfo = null;

        public AABB2D stageInfoArea = AABB2D.Default;

        public SportsHoop.HoopGoal[] goals = new SportsHoop.HoopGoal[8];
        public int currentGoalCount;

        public int sportsLeftHandScore;
        public int sportsRightHandScore;

        public void Prepare(GameInstance context)
        {
            sportsLeftHandScore = context.sports.leftHandScore;
            sportsRightHandScore = context.sports.rightHandScore;
            // Arrays are created only on the first call and reused after that, so later calls only
            // reset counts.
            if (reducedMatchState==null)
            {
                reducedMatchState = new ReducedAgent[maxReducedAgents];
                itemAgentInfo = new ItemInfo[maxReducedAgents];
                orderIndexToIndex = new Dictionary<int, int>();
                stageInfo = new StageInfo[maxStageInfo];
            }
            currentStageInfo = 0;
            currentReducedAgentCount = 0;
            currentGoalCount = 0;
            orderIndexToIndex.Clear();
        }

        public void BuildCPUInfo(GameAgent[] agents, GameStage stage, GameSports sports)
        {
            sportsLeftHandScore = sports.leftHandScore;
            sportsRightHandScore = sports.rightHandScore;
            currentReducedAgentCount = 0;
            currentGoalCount = 0;
            orderIndexToIndex.Clear();
            // Agents past the 64th are dropped, and a repeated order index maps to the last slot
            // written.
            for (int i = 0; i < agents.Length && currentReducedAgentCount < maxReducedAgents; ++i)
            {
                ReducedAgent reducedagentgi = agents[i].GetReducedInfo();
                orderIndexToIndex[reducedagentgi.orderIndex] = currentReducedAgentCount;
                // Item info is written only for item slots; other slots keep whatever an earlier
                // build left there.
                if (reducedagentgi.item)
                    itemAgentInfo[currentReducedAgentCount] = agents[i].GetItemInfo();
                reducedMatchState[currentReducedAgentCount++] = reducedagentgi;

                GameAgentSports agsp;
                if (agents[i].TryGetSports(out agsp) && !agsp.isBall)
                {
                    // AddGoals returns how many goals it wrote starting at currentGoalCount, which
                    // advances the count.
                    currentGoalCount+=agsp.AddGoals(goals, currentGoalCount);
                }
            }

            // Stage CPU info is rebuilt before it is read. Only entries marked include are copied,
            // at most 32, and stageInfoArea is reset and then grown to cover them.
            stage.RebuildStageCPUInfo();
            currentStageInfo = 0;
            
            stageInfoArea.Reset();
            var stageinfo = stage.cpuInfos;
            for (int i = 0; i < stageinfo.Length && currentStageInfo < maxStageInfo; ++i)
            {
                StageCPUInfo si = stageinfo[i];
                if (si.include)
                {
                    stageInfoArea.Include(si.BoundingBox);
                    stageInfo[currentStageInfo++] = new StageInfo() { type = si.type, bbox = si.BoundingBox };
                }
            }
        }

        public bool TryGetReducedAgentIndex(int orderIndex, out int arrIndex)
        {
            return orderIndexToIndex.TryGetValue(orderIndex, out arrIndex);
        }
    }
}
