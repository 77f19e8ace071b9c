/*
 * Builds an end-of-match summary for four fixed player slots. It gathers each slot's stats, team,
 * stock count and last KO frame, then ranks places by mode: a points score in Timed, lives left in
 * Stock and Arcade (a later elimination breaks zero-life ties), and the higher side score in
 * Sports. When more than one player or team shares first place, ResolveDrawFFA or ResolveDrawTeams
 * keeps one at place 1 and drops the rest to place 2, comparing KOs, then damage given, then
 * damage taken. Finally, active players are sorted by place and then team to give each a
 * zero-based present_place.
 */
using System;
using System.Collections.Generic;

namespace Melvorio {
	public class GameResults
	{
		public GameModeSetup.ModeConfig mode;
		public GameStats.PlayerStats[] stats;
		/// <summary>
		/// Winning margin in Sports mode; it stays 0 in other modes and on a sports draw.
		/// </summary>
		public int sportsScoreLead;
		/// <summary>
		/// Raised when a tie for first is found in team or Sports ranking; ResolveDrawTeams and
		/// ResolveDrawFFA set it back to false once they split the tie.
		/// </summary>
		public bool draw;
		public Player[] players;

		public bool online;
		public bool quickmatch;
		public bool competetive;

		/// <summary>
		/// onlineLocalPlayerMask has bit i set for each local slot i; onlineCompetetiveRanking is
		/// indexed by slot and may be null or shorter than four, and missing entries give rating 0.
		/// </summary>
		public GameResults(GameRunner gr, GameInstance game, GameModeSetup.ModeConfig m, bool online = false, bool quickmatch = false, bool competetive = false, int onlineLocalPlayerMask = 0, long[] onlineCompetetiveRanking = null)
		{
			this.online = online;
			this.quickmatch = quickmatch;
			this.competetive = competetive;
			
			mode = m;
			stats = new GameStats.PlayerStats[4];
			for (int i = 0; i < 4; i++) 
			{
				// The bool result is not checked, so a slot without stats keeps whatever the call
				// writes to its out parameter.
				game.stats.TryGetPlayerStats(i, out stats[i]);
			}
			players = new Player[4];
			int numPlayers = 0;
			for(int i=0; i<4; i++)
			{
				string charid = string.Empty;
				bool isCPU = false;
				int cpuSkillLevel = 0;
				GameAgent agent;
				// A slot with no agent keeps an empty character id and counts as human at skill 0.
				if(game.GetAgentFromPlayerIndex(i, out agent))
				{
					GameAgentCPU cpuagent;
					if(agent.TryGetCPU(out cpuagent))
					{
						isCPU = cpuagent.IsCPU;
						cpuSkillLevel = cpuagent.skillLevel;
					}
					charid = agent.GameUniqueIdentifier;
				}
				// Activity comes from the game's player indices, separately from whether an agent
				// was found above.
				bool active = game.HasPlayerIndex(i);
				if(active)
				{
					numPlayers ++;
				}
				// Every slot starts at place 1. The ranking below only adds 1 for each competitor
				// doing strictly better, so equal results share a place. Example: scores 5, 3, 3
				// give places 1, 2, 2.
				players[i] = new Player{
					active = active,
					cpu = isCPU,
					cpuskill = cpuSkillLevel,
                    team = game.GetGameTeamForPlayerIndex(i),
					place = 1,
					timedScore = 0,
					stocksLeft = game.stockindex.GetStockCount(i),
					lastFrameKOd = stats[i].lastKOFrame,
					characterId = charid,
					localOnlinePlayer = ((onlineLocalPlayerMask & (1<<i)) > 0),
					competetiveOnlineRating = (onlineCompetetiveRanking != null && onlineCompetetiveRanking.Length > i) ? onlineCompetetiveRanking[i] : 0,
				};
			}
			draw = false;
			switch(mode.mode)
			{
			case GameModeSetup.Mode.Timed:
				for(int i=0; i<4; i++)
				{
					Player p = players[i];
					if(p.active)
					{
						int score = 0;
						GameStats.PlayerStats s = stats[i];
						// Example: 3 KOs, 2 KOd and 1 self-destruct give 6 - 2 - 1 = 3.
						score += s.KOs.Count * 2; //2pts kills
						score -= s.KOd;// - 1pt for deaths
						score -= s.selfDestructs; // -1pt for selfdestructs
						p.timedScore = score;
						// Player is a struct, so the changed copy must be stored back into the
						// array or the score is lost.
						players[i] = p;
					}
				}
				if(mode.teams)
				{
					//determine team scores
					bool[] teamsPresent = new bool[4];
					// Team numbers index these arrays directly, so each active player's team must
					// lie in 0 to 3.
					int[] teamScores = new int[4];
					int[] teamPlaces = new int[]{1,1,1,1};
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active)
						{
							teamsPresent[p.team] = true;
							teamScores[p.team] += p.timedScore;
						}
					}
					//determine the places for teams
					for(int i=0; i<4; i++)
					{
						if(teamsPresent[i])
						{
							for(int j=0; j<4; j++)
							{
								// Only a strictly higher score pushes a team down, so teams with
								// equal totals share the same place.
								if(i != j && teamsPresent[j] && teamScores[j] > teamScores[i])
								{
									teamPlaces[i]++;
								}
							}
						}
					}
					//detect a draw
					int thingsAtFirstPlaceTeams = 0;
					for(int i=0; i<4; i++)
					{
						if(teamsPresent[i] && teamPlaces[i] == 1)
						{
							thingsAtFirstPlaceTeams ++;
						}
					}
					// More than one present team at place 1 means a tie for first.
					if(thingsAtFirstPlaceTeams > 1)
						draw = true;
					//assign indiv players their team places
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active)
						{
							// Team places are copied to players before resolving, because
							// ResolveDrawTeams picks tied players by place == 1.
							p.place = teamPlaces[p.team];
							players[i] = p;
						}
					}
					//resolve draw if there was one
					if(draw){
						ResolveDrawTeams(stats);
					}
				}else{
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active)
						{
							//determine how many others are in the lead
							for(int j=0; j<4; j++)
							{
								if(i != j)
								{
									Player op = players[j];
									if(op.active && op.timedScore > p.timedScore)
									{
										p.place++;
									}
								}
							}
							players[i] = p;
						}
					}
					//detect a draw
					int thingsAtFirstPlaces = 0;
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active && p.place == 1)
						{
							thingsAtFirstPlaces ++;
						}
					}
					// In free-for-all the draw flag is not raised; a shared first place goes
					// straight to ResolveDrawFFA.
					if(thingsAtFirstPlaces > 1)
						ResolveDrawFFA(stats);
				}
				break;
			case GameModeSetup.Mode.Stock:
			case GameModeSetup.Mode.Arcade:
				if(mode.teams)
				{
					//determine team lives
					bool[] teamsPresent = new bool[4];
					int[] teamLives = new int[4];
					int[] teamPlaces = new int[]{1,1,1,1};
					// Holds the latest KO frame of any team member, so a team is only as early as
					// its last survivor.
					int[] teamLastFrameKOd = new int[4];
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active)
						{
							teamsPresent[p.team] = true;
							teamLives[p.team] += p.stocksLeft;
							if(p.lastFrameKOd > teamLastFrameKOd[p.team])
							{
								teamLastFrameKOd[p.team] = p.lastFrameKOd;
							}
						}
					}
					//determine the places for teams
					for(int i=0; i<4; i++)
					{
						if(teamsPresent[i])
						{
							for(int j=0; j<4; j++)
							{
								if(i != j && teamsPresent[j])
								{
									// More lives ranks ahead. If both teams have no lives left,
									// the team knocked out later ranks ahead. Example: A and B
									// both at 0 lives, last KO'd at frames 900 and 1200, so A
									// becomes place 2 and B stays at 1.
									if(teamLives[j] > teamLives[i])
									{
										teamPlaces[i]+=1;
									}else if(teamLives[j] == 0 && teamLives[i] == 0 && teamLastFrameKOd[j] > teamLastFrameKOd[i])
									{
										teamPlaces[i]+=1;
									}
								}
							}
						}
					}
					//detect a draw
					int thingsAtFirstPlaceTeams = 0;
					for(int i=0; i<4; i++)
					{
						if(teamsPresent[i] && teamPlaces[i] == 1)
						{
							thingsAtFirstPlaceTeams ++;
						}
					}
					if(thingsAtFirstPlaceTeams > 1)
						draw = true;
					//assign indiv players their team places
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active)
						{
							p.place = teamPlaces[p.team];
							players[i] = p;
						}
					}
					//resolve draw if there was one
					if(draw){
						ResolveDrawTeams(stats);
					}
				}else{
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active)
						{
							//determine how many others are in the lead
							for(int j=0; j<4; j++)
							{
								if(i != j)
								{
									Player op = players[j];
									if(op.active)
									{
										// Same rule as for teams. Example: two eliminated players
										// with lastFrameKOd 400 and 700 end at places 2 and 1.
										if(op.stocksLeft > p.stocksLeft)
										{
											p.place++;
										}else if(op.stocksLeft == 0 && p.stocksLeft == 0 && op.lastFrameKOd > p.lastFrameKOd)
										{
											p.place++;
										}
									}
								}
							}
							players[i] = p;
						}
					}
					//detect a draw
					int thingsAtFirstPlaces = 0;
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active && p.place == 1)
						{
							thingsAtFirstPlaces ++;
						}
					}
					if(thingsAtFirstPlaces > 1)
						ResolveDrawFFA(stats);
				}
				break;
			case GameModeSetup.Mode.Sports:
				//determine winning side
				int lhscore = game.sports.leftHandScore;
				int rhscore = game.sports.rightHandScore;
				// res is 0 when the left side leads, 1 when the right side leads, and -1 on equal
				// scores.
				int res = lhscore > rhscore ? 0 : lhscore < rhscore ? 1 : -1;
				if(res == -1)
				{
					draw = true;
				}else{
					//determine lead
					sportsScoreLead = res == 0 ? lhscore-rhscore : rhscore-lhscore;
					//give winning players first place status
					for(int i=0; i<4; i++)
					{
						Player p = players[i];
						if(p.active)
						{
							// Team number is compared with res, so team 0 is treated as the left
							// side and team 1 as the right; any other team gets place 2.
							if(p.team == res)
							{
								p.place = 1;
							}else{
								p.place = 2;
							}
						}
						players[i] = p;
					}
				}
				//resolve draw if there was one
				if(draw){
					// On a sports draw every active player still has place 1, so all present teams
					// are compared and all but the best drop to place 2.
					ResolveDrawTeams(stats);
				}
				break;
			// Other modes leave every active player at place 1.
			default:
				break;
			}

			//sort players by rank and give present places
			List<SortHelper> sort = new List<SortHelper>();
			for(int i=0; i<4; i++)
			{
				Player p = players[i];
				if(p.active)
				{
					sort.Add(new SortHelper{
						playerIndex = i,
						place = p.place,
						team = p.team,
					});
				}
			}
			// SHComp orders by place and then by team number, so players on the same place are
			// grouped by team.
			sort.Sort(default(SHComp));
			int place = 0;
			foreach(SortHelper sh in sort)
			{
				Player final = players[sh.playerIndex];
				// Example: places 1, 2, 2 on teams 0, 1, 0 give present_place 0 to the winner, 1
				// to the team-0 runner-up and 2 to the team-1 player. Inactive slots keep
				// present_place 0.
				final.present_place = place++;
				players[sh.playerIndex] = final;
			}
		}

		/// <summary>
		/// Value type: copies read from players must be written back after being changed.
		/// </summary>
		public struct Player
		{
			public bool active;
			public bool cpu;
			public int cpuskill;
            public int team;
			/// <summary>
			/// One-based rank; equal values mean a shared place.
			/// </summary>
			public int place;
			/// <summary>
			/// Zero-based position in the final sorted order, unique among active players.
			/// </summary>
			public int present_place;
			public int timedScore;
			public int stocksLeft;
			public int lastFrameKOd;
			public string characterId;

			public bool localOnlinePlayer;
			public long competetiveOnlineRating;
		}

		/// <summary>
		/// Pairs a tied player's slot index with a copy of its Player and its stats.
		/// </summary>
		struct ResolveDrawFFAHelper
		{
			public int playerIndex;
			public Player p;
			public GameStats.PlayerStats stats;
		}
		/// <summary>
		/// Sorts best first by more KOs, then more damage given, then less damage taken; when all
		/// three are equal it returns -1.
		/// </summary>
		struct RDFSH : IComparer<ResolveDrawFFAHelper>
		{
			public int Compare(ResolveDrawFFAHelper a, ResolveDrawFFAHelper b)
			{
				GameStats.PlayerStats sa = a.stats;
				GameStats.PlayerStats sb = b.stats;
				if(sa.KOs.Count > sb.KOs.Count)
				{
					return -1;
				}else if(sa.KOs.Count < sb.KOs.Count)
				{
					return 1;
				}
				if(sa.totalDamageGiven > sb.totalDamageGiven)
				{
					return -1;
				}else if(sa.totalDamageGiven < sb.totalDamageGiven)
				{
					return 1;
				}
				//less damage taken wins
				if(sa.totalDamageTaken < sb.totalDamageTaken)
				{
					return -1;
				}else if(sa.totalDamageTaken > sb.totalDamageTaken)
				{
					return 1;
				}
				//the way back gardevoir wins
				return -1;
			}
		}
		/// <summary>
		/// Totals for one team's tied players; Calc must run after players is assigned and before
		/// sorting.
		/// </summary>
		struct ResolveDrawTeamsHelper
		{
			public List<ResolveDrawFFAHelper> players;
			public int KOs;
			public float dmgG;
			public float dmgT;
			public void Calc()
			{
				KOs = 0;
				dmgG = 0;
				dmgT = 0;
				foreach(var p in players)
				{
					KOs += p.stats.KOs.Count;
					dmgG += p.stats.totalDamageGiven;
					dmgT += p.stats.totalDamageTaken;
				}
			}
		}
		/// <summary>
		/// Same order as RDFSH, but it uses team totals from Calc.
		/// </summary>
		struct RDTSH : IComparer<ResolveDrawTeamsHelper>
		{
			public int Compare(ResolveDrawTeamsHelper a, ResolveDrawTeamsHelper b)
			{
				if(a.KOs > b.KOs)
				{
					return -1;
				}else if(a.KOs < b.KOs)
				{
					return 1;
				}

				//more damge given wins
				if(a.dmgG > b.dmgG)
				{
					return -1;
				}else if(a.dmgG < b.dmgG)
				{
					return 1;
				}

				//less damage taken wins
				if(a.dmgT < b.dmgT)
				{
					return -1;
				}else if(a.dmgT > b.dmgT)
				{
					return 1;
				}

				//the way back gardevoir wins
				return -1;
			}
		}

		/// <summary>
		/// Only place 1 is split. The first player after sorting keeps it, and every other tied
		/// player gets place 2, whatever their order among themselves. Example: three tied players
		/// end at 1, 2, 2.
		/// </summary>
		void ResolveDrawFFA(GameStats.PlayerStats[] stats)
		{
			List<ResolveDrawFFAHelper> tied = new List<ResolveDrawFFAHelper>();
			for(int i=0; i<4; i++)
			{
				Player p = players[i];
				if(p.active && p.place == 1)
				{
					ResolveDrawFFAHelper help = new ResolveDrawFFAHelper{
						playerIndex = i,
						p = p,
						stats = stats[i],
					};
					tied.Add(help);
				}
			}

			tied.Sort(default(RDFSH));
			int ind = 0;
			foreach(ResolveDrawFFAHelper rdh in tied)
			{
				if(ind > 0)
				{
					//2nd -
					Player p2 = rdh.p;
					p2.place = 2;
					players[rdh.playerIndex] = p2;
				}
				ind++;
			}
			draw = false;
		}

		/// <summary>
		/// Teams 0 to 3 are checked, and tied players on every team but the best one drop to
		/// place 2.
		/// </summary>
		void ResolveDrawTeams(GameStats.PlayerStats[] stats)
		{
			// Only teammates at place 1 go into each team's totals, so lower-placed members are
			// left out of the comparison.
			List<ResolveDrawTeamsHelper> teamsTied = new List<ResolveDrawTeamsHelper>();
			for(int j=0; j<4; j++)
			{
				List<ResolveDrawFFAHelper> tied = new List<ResolveDrawFFAHelper>();
				for(int i=0; i<4; i++)
				{
					Player p = players[i];
					if(p.active && p.team == j && p.place == 1)
					{
						ResolveDrawFFAHelper help = new ResolveDrawFFAHelper{
							playerIndex = i,
							p = p,
							stats = stats[i],
						};
						tied.Add(help);
					}
				}
				if(tied.Count > 0)
				{
					ResolveDrawTeamsHelper trh = new ResolveDrawTeamsHelper{
						players = tied,
					};
					trh.Calc();
					teamsTied.Add(trh);
				}
			}

			teamsTied.Sort(default(RDTSH));
			int ind2 = 0;
			foreach(ResolveDrawTeamsHelper trh in teamsTied)
			{
				if(ind2 > 0)
				{
					//2nd -
					foreach(ResolveDrawFFAHelper rh in trh.players)
					{
						Player p2 = rh.p;
						p2.place = 2;
						players[rh.playerIndex] = p2;
					}
				}
				ind2++;
			}
			draw = false;
		}


		public struct SortHelper
		{
			public int playerIndex;
			public int place;
            public int team;
		}
		public struct SHComp : IComparer<SortHelper>
		{
			/// <summary>
			/// Orders by ascending place and then ascending team; it returns 0 only when both
			/// match.
			/// </summary>
			public int Compare(SortHelper a, SortHelper b)
			{
				if(a.place == b.place)
				{
					if(a.team == b.team)
						return 0;
					else if(a.team < b.team)
						return -1;
					else
						return 1;
				}
				if(a.place < b.place)
					return -1;
				else
					return 1;
			}
		}
	}
}
