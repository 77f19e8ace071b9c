/*
 * Tallies per-match numbers for four player slots, and turns damage, KO, goal, stock and item
 * events into GameImpactEvents posts. Prepare must run before any event is recorded. The first
 * call creates the four PlayerStats, and later calls zero the same objects, so references held
 * from earlier matches see fresh values. Indices outside 0 to 3 are skipped for the tallies. After
 * SuppressImpacts, no impact is posted for the rest of the instance's life, while the tallies keep
 * counting.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Melvorio
{
    public class GameStats
    {
        private PlayerStats[] players;

        /// <summary>
        /// Only SuppressImpacts changes this, and only to false.
        /// </summary>
        private bool postImpacts = true;

        public void SuppressImpacts() {
            postImpacts = false;
        }
        
        public void Prepare()
        {
            if(players == null)
            {
                players = new PlayerStats[4];
            
                for(int i = 0; i < 4; i++)
                {
                    players[i] = new PlayerStats();
                }
            } else {
                // Reuses the existing objects and their KO lists instead of allocating new ones.
                for(int i = 0; i < 4; ++i) {
                    players[i].Clear();
                }
            }
        }

        /// <summary>
        /// Returns false with null stats for an index outside 0 to 3.
        /// </summary>
        public bool TryGetPlayerStats(int playerIndex, out PlayerStats stats)
        {
            if(playerIndex > -1 && playerIndex < 4)
            {
                stats = players[playerIndex];
                return true;
            }

            stats = null;
            return false;
        }

        /// <summary>
        /// Adds the same amount to the attacker's given and the victim's taken, and skips each side
        /// on its own if its index is out of range. For example, attacker -1 and victim 2 only
        /// raise player 2's taken.
        /// </summary>
        public void Damage(int playerIndexAttack, int playerIndexHurt, float damage)
        {
            if(TryGetPlayerStats(playerIndexAttack, out PlayerStats stats))
            {
                stats.totalDamageGiven += damage;
            }
            
            if(TryGetPlayerStats(playerIndexHurt, out stats))
            {
                stats.totalDamageTaken += damage;
            }
        }

        public void EnterCritDamage(int player) {
            if (postImpacts) {
                GameImpactEvents.PostImpact(new GameImpactEvents.Impact { t = GameImpactEvents.ImpactType.EnteredCriticalHitRange, playerIndex = player });
            }            
        }

        public void PlayerTookHighKnockback(UnityEngine.Vector2 pos) {
            if (postImpacts) {
                GameImpactEvents.PostImpact(new GameImpactEvents.Impact { t = GameImpactEvents.ImpactType.HighKnockback, position = pos });
            }
        }
        
        /// <summary>
        /// A negative attacker means a self-destruct. Only the victim's selfDestructs and
        /// lastKOFrame change; KOd and any KOs list stay as they are, and no impact is posted.
        /// </summary>
        public void KO(int playerIndexAttack, int playerIndexHurt, int frame, UnityEngine.Vector2 pos, SAEventKO.KO kotype)
        {
            if(playerIndexAttack < 0)
            {
                if(TryGetPlayerStats(playerIndexHurt, out PlayerStats stats))
                {
                    stats.selfDestructs++;
                    stats.lastKOFrame = frame;
                }
                // Set even when impacts are suppressed, while the false case below is set only
                // when impacts are posted.
                GameVOSystem.Instance.EventsHandler.IsLastKOSelfDestruct = true;
            } else {
                
                if(TryGetPlayerStats(playerIndexAttack, out PlayerStats stats))
                {
                    // Stores the victim's index, so one attacker can hold the same victim many
                    // times and KOs.Count is that attacker's KO total.
                    stats.KOs.Add(playerIndexHurt);
                }
                
                if(TryGetPlayerStats(playerIndexHurt, out stats))
                {
                    stats.KOd++;
                    stats.lastKOFrame = frame;
                }

                if(postImpacts) {
                    GameVOSystem.Instance.EventsHandler.IsLastKOSelfDestruct = false;

                    // The victim gets a CriticalKO or a plain KO impact, then the attacker gets a
                    // DidKO impact, both at pos.
                    if (kotype == SAEventKO.KO.critical) {
                        GameImpactEvents.PostImpact(new GameImpactEvents.Impact {
                            t = GameImpactEvents.ImpactType.CriticalKO,
                            position = pos,
                            playerIndex = playerIndexHurt
                        });
                    } else {
                        GameImpactEvents.PostImpact(new GameImpactEvents.Impact {
                            t = GameImpactEvents.ImpactType.KO,
                            position = pos,
                            playerIndex = playerIndexHurt
                        });
                    }

                    GameImpactEvents.PostImpact(new GameImpactEvents.Impact {
                        t = GameImpactEvents.ImpactType.DidKO,
                        position = pos,
                        playerIndex = playerIndexAttack
                    });
                }
            }
        }

        /// <summary>
        /// Scores count as own goals when the launcher's team equals teamGoal, and as scored
        /// otherwise. The impact is posted even when launchedByPlayer is out of range.
        /// </summary>
        public void Goal(int launchedByPlayer, int launchedByTeam, int teamGoal, int score)
        {
            if(TryGetPlayerStats(launchedByPlayer, out PlayerStats stats))
            {
                if(launchedByTeam == teamGoal)
                {
                    stats.sportsOwnGoals += score;
                } else {
                    stats.sportsScored += score;
                }
            }

            if(postImpacts) {
                GameImpactEvents.Impact i = new GameImpactEvents.Impact();
                i.t = GameImpactEvents.ImpactType.Goal;
                // teamGoal 0 gives team 1, and every other value gives team 0.
                i.teamIndex = teamGoal == 0 ? 1 : 0;

                GameImpactEvents.PostImpact(i);
            }
        }

        public void LostAllStocks(int player) {
            if (postImpacts) {
                GameImpactEvents.PostImpact(new GameImpactEvents.Impact { t = GameImpactEvents.ImpactType.LostAllStocks, playerIndex = player });
            }
        }

        public void ItemSpawned() {
            if (postImpacts) {
                GameImpactEvents.PostImpact(new GameImpactEvents.Impact { t = GameImpactEvents.ImpactType.ItemSpawn });
            }
        }

        public class PlayerStats
        {
            /// <summary>
            /// Victim indices, one per KO this player made.
            /// </summary>
            public List<int> KOs = new List<int>(16);
            public int KOd = 0;
            public int selfDestructs = 0;
            /// <summary>
            /// Frame of this player's latest KO or self-destruct.
            /// </summary>
            public int lastKOFrame = 0;
            
            public float totalDamageGiven = 0.0f;
            public float totalDamageTaken = 0.0f;
            
            public int sportsScored = 0;
            public int sportsOwnGoals = 0;

            public void Clear() {
                KOs.Clear();
                KOd = 0;
                selfDestructs = 0;
                lastKOFrame = 0;

                totalDamageGiven = 0.0f;
                totalDamageTaken = 0.0f;

                sportsScored = 0;
                sportsOwnGoals = 0;
            }

            /// <summary>
            /// Builds readable text with one value per line and a blank line between the KO, damage
            /// and sports groups. KOs shows only its count.
            /// </summary>
            public string GetInspectStats() {
                StringBuilder sb = new StringBuilder();
                
                sb.Append("KOs: ");
                sb.Append(KOs.Count);
                sb.AppendLine();
                sb.Append("KOd: ");
                sb.Append(KOd);
                sb.AppendLine();
                sb.Append("selfDestructs: ");
                sb.Append(selfDestructs);
                sb.AppendLine();
                sb.Append("lastKOFrame: ");
                sb.Append(lastKOFrame);
                sb.AppendLine();
                sb.AppendLine();
                
                sb.Append("totalDamageGiven: ");
                sb.Append(totalDamageGiven);
                sb.AppendLine();
                sb.Append("totalDamageTaken: ");
                sb.Append(totalDamageTaken);
                sb.AppendLine();
                sb.AppendLine();
                
                sb.Append("sportsScored: ");
                sb.Append(sportsScored);
                sb.AppendLine();
                sb.Append("sportsOwnGoals: ");
                sb.Append(sportsOwnGoals);
                sb.AppendLine();

                return sb.ToString();
            }
        }
    }
}
