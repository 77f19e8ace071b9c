/*
 * Rebuilds the array of match slots from the current state of every connected player and flags
 * each slot whose contents changed. A snapshot of non-idle players is taken first, and each slot's
 * accepted count is cleared so it can be rebuilt. Players who report being in a slot are then
 * accepted into it, players who left are dropped, and captains are reassigned. Searching players
 * are placed by requested slot, by requested partner or into the first open slot. Any slot that no
 * pass touched is reset to Default. Each pass copies a slot into a local, changes it and stores it
 * back into matches.
 */
using System.Collections.Generic;

namespace Melvorio
{
	public class TestOnlineLobbyMatching
	{
		/// <summary>
		/// Holds the fields copied from a ConnectedPlayerSetup; inMatch and wantsMatch are slot
		/// indices, and the code treats any value of -1 or below as none.
		/// </summary>
		public struct PlayerMatchState
		{
			public TestOnlineLobby.PlayerStatus status;
			public bool isTwoPlayers;
			public int inMatch;
			public int wantsMatch;
			public SlapNetwork.IUser wantMatchWithPlayer;
			public PlayerMatchState(TestOnlineLobby.ConnectedPlayerSetup cps)
			{
				status = cps.status1;
				isTwoPlayers = cps.isTwoPlayers;
				inMatch = cps.InMatchIndex;
				wantsMatch = cps.wantMatch;
				wantMatchWithPlayer = cps.wantMatchWithPlayer;
			}
		}

		/// <summary>
		/// Any inMatch or wantsMatch index at or above -1 must be valid for matches, and
		/// matchChanged must be at least as long as matches. matchChanged entries are only ever set
		/// to true here, never cleared.
		/// </summary>
		public static void MatchMake(TestOnlineLobby.RulesSetup rules, bool[] matchChanged, TestOnlineLobby.MatchSetup[] matches,
										Dictionary<SlapNetwork.IUser, TestOnlineLobby.ConnectedPlayerSetup> userData)
		{
			// Players whose first status is Idle take no part, so any slot only they held
			// gets reset at the end.
			Dictionary<SlapNetwork.IUser, PlayerMatchState> pms = new Dictionary<SlapNetwork.IUser, PlayerMatchState>();
			foreach (var kv in userData)
			{
				var cps = kv.Value;
				if (cps.status1 != TestOnlineLobby.PlayerStatus.Idle)
					pms[kv.Key] = new PlayerMatchState(cps);
			}
			// Marks slots that some player still refers to during this call; every slot left false
			// is reset by the final loop.
			bool[] sendUpdateToRelyOwner = new bool[matches.Length];
			// Keeps the previous accepted value so the captain pass can flag a change, while
			// playersAccepted restarts at 0 and is rebuilt by AcceptPlayer.
			byte[] oldAccepted = new byte[matches.Length];
			for (int i = 0; i < matches.Length; i++)
			{
				var ms = matches[i];
				oldAccepted[i] = ms.playersAccepted;
				ms.playersAccepted = 0;
				matches[i] = ms;
			}
			
			//accept players into the matches they are in
			foreach (KeyValuePair<SlapNetwork.IUser, PlayerMatchState> kv in pms)
			{
				var user = kv.Key;
				var ms = kv.Value;
				if (ms.inMatch > -1)
				{
					sendUpdateToRelyOwner[ms.inMatch] = true;
					var match = matches[ms.inMatch];
					match.AcceptPlayer(user);
					// A player seen in a slot for the first time counts as a change; VisitPlayer
					// records the visit so the next pass can tell a player who left from one not
					// yet arrived.
					if (!match.PlayerVisited(user))
					{
						matchChanged[ms.inMatch] = true;
					}
					match.VisitPlayer(user);
					matches[ms.inMatch] = match;
				}
			}
			//drop players that left and assign captains
			for(int i = 0; i < matches.Length; i++)
			{
				var ms = matches[i];
				if (ms.playersAccepted != oldAccepted[i])
					matchChanged[i] = true;
				if (ms.active)
				{
					var captain = ms.MatchCaptain;
					for (int p = 0; p < 4; p++)
					{
						var u = ms[p];
						if (u != null)
						{
							// A player who was visited but did not accept this call has stopped
							// reporting this slot, so the player is unvisited and removed.
							if (ms.PlayerVisited(u) && !ms.PlayerAccepted(u))
							{
								ms.UnVisitPlayer(u);
								ms.RemoveMatched(u);
								matchChanged[i] = true;
							}
							else if (ms.PlayerAccepted(u))
							{
								// The first accepted seat becomes captain only while the slot has
								// none.
								if(captain == null)
								{
									captain = u;
									ms.AssignCaptain(u);
									matchChanged[i] = true;
								}
							}
						}
					}
					// If the slot reports no captain here even though one was seen during this
					// pass, the first occupied seat takes over; with no one matched, the captain
					// is cleared.
					if(captain != null && ms.MatchCaptain == null)
					{
						if(ms.AmountMatched > 0)
						{
							for (int p = 0; p < 4; p++)
							{
								if (ms[p] != null)
								{
									ms.AssignCaptain(ms[p]);
									matchChanged[i] = true;
									break;
								}
							}
						}
						else
						{
							ms.AssignCaptain(null);
							matchChanged[i] = true;
						}
					}
					matches[i] = ms;
				}
			}
			//assign players to matches
			foreach (var kv in pms)
			{
				var user = kv.Key;
				var pms1 = kv.Value;
				if (pms1.status == TestOnlineLobby.PlayerStatus.Searching)
				{
					// A searching player with no requested slot or partner who already sits in an
					// active slot stays there. A two-player entry may take a second seat, for
					// example with players 4, AmountMatched 3 and HasMatchedTimes 1, which raises
					// AmountMatched to 4.
					if (pms1.wantsMatch < 0 && pms1.wantMatchWithPlayer == null)
					{
						bool flg = false;
						for(int i = 0; i < matches.Length; i++)
						{
							var match = matches[i];
							if(match.active && match.HasMatched(user))
							{
								if(pms1.isTwoPlayers && match.HasMatchedTimes(user) < 2 && match.AmountMatched < match.players)
								{
									match.AddMatched(user);
									matches[i] = match;
									matchChanged[i] = true;
								}
								flg = true;
								sendUpdateToRelyOwner[i] = true;
								break;
							}
						}
						if (flg)
							continue;
					}
					if (pms1.wantsMatch > -1)
					{
						// The requested slot is marked as touched even when it is full, so it
						// survives the final reset.
						sendUpdateToRelyOwner[pms1.wantsMatch] = true;
						var match = matches[pms1.wantsMatch];
						if (!match.active)
						{
							match = TestOnlineLobby.MatchSetup.Default;
							match.active = true;
							match.players = rules.players;
							match.rules = rules;
							match.AddMatched(user);
							matches[pms1.wantsMatch] = match;
							matchChanged[pms1.wantsMatch] = true;
						}
						else
						{
							if (!match.HasMatched(user) && match.AmountMatched < match.players)
							{
								match.AddMatched(user);
								matches[pms1.wantsMatch] = match;
								matchChanged[pms1.wantsMatch] = true;
							}
						}
					}
					else if (pms1.wantMatchWithPlayer != null)
					{
						bool gotMatched = false;
						int FreeMatchIndex = -1;
						// FreeMatchIndex ends as the last inactive slot scanned before any break.
						// If no active slot holds the partner with room, both users open that
						// slot, with openedByPlayer set so that random searchers skip it; with no
						// free slot, the player stays unplaced this call.
						for (int i = 0; i < matches.Length; i++)
						{
							var match = matches[i];
							if (match.active)
							{
								if(match.HasMatched(pms1.wantMatchWithPlayer))
								{
									if (match.HasMatched(user))
									{
										sendUpdateToRelyOwner[i] = true;
										gotMatched = true;
										break;
									}
									else
									{
										if(match.AmountMatched < match.players)
										{
											match.AddMatched(user);
											sendUpdateToRelyOwner[i] = true;
											matches[i] = match;
											matchChanged[i] = true;
											gotMatched = true;
											break;
										}
									}
								}
							}
							else
							{
								FreeMatchIndex = i;
							}
						}
						if(!gotMatched)
						{
							if(FreeMatchIndex > -1)
							{
								var match = TestOnlineLobby.MatchSetup.Default;
								match.active = true;
								match.openedByPlayer = true;
								match.players = rules.players;
								match.rules = rules;

								match.AddMatched(user);
								match.AddMatched(pms1.wantMatchWithPlayer);

								matches[FreeMatchIndex] = match;
								matchChanged[FreeMatchIndex] = true;
								sendUpdateToRelyOwner[FreeMatchIndex] = true;
							}
						}
					}
					else
					{
						bool gotMatched = false;
						int FreeMatchIndex = -1;
						//check for existing matches
						for (int i = 0; i < matches.Length; i++)
						{
							var match = matches[i];
							if (match.active && match.HasMatched(user))
							{
								sendUpdateToRelyOwner[i] = true;
								gotMatched = true;
								break;
							}
						}
						if (!gotMatched)
						{
							// The first active slot that was not opened by a player and still has
							// room is joined; otherwise the last inactive slot seen is opened.
							for (int i = 0; i < matches.Length; i++)
							{
								var match = matches[i];
								if (match.active)
								{
									if(!match.openedByPlayer && match.AmountMatched < match.players)
									{
										match.AddMatched(user);
										matches[i] = match;
										matchChanged[i] = true;
										sendUpdateToRelyOwner[i] = true;
										gotMatched = true;
										break;
									}
								}
								else
								{
									FreeMatchIndex = i;
								}
							}
							if(!gotMatched)
							{
								if(FreeMatchIndex > -1)
								{
									var match = TestOnlineLobby.MatchSetup.Default;
									match.active = true;
									match.players = rules.players;
									match.rules = rules;
									match.AddMatched(user);

									matches[FreeMatchIndex] = match;
									matchChanged[FreeMatchIndex] = true;
									sendUpdateToRelyOwner[FreeMatchIndex] = true;
								}
							}
						}
					}
				}
			}
			//override left over matches
			for(int i = 0; i < matches.Length;i++)
			{
				// A slot no player touched is cleared, and it counts as changed only if it was
				// active.
				if(!sendUpdateToRelyOwner[i])
				{
					if (matches[i].active)
						matchChanged[i] = true;
					matches[i] = TestOnlineLobby.MatchSetup.Default;
				}
			}
		}
	}
}
