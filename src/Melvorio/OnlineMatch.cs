/*
 * Turns a lobby match into a running online game. ApplyAndStart wraps the game events with a stats
 * reporter when stats are enabled, builds per-player data, picks the stage by player vote and
 * passes everything, with a remote-input source, to the game start script. ForEachPlayer sets the
 * player order: users in list order, then each user's slots, with an index that counts only slots
 * whose setup could be read. Local players take controllers from the supplied array in that same
 * order, and remote players each get a new OnlineController.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Melvorio.Stats;

namespace Melvorio {

public class OnlineMatch {
	public class User {
		public OnlineLobby.User LobbyUser { get; private set; }
		public OnlineLobby.UserSetup Setup { get; private set; }
		public User(OnlineLobby.User user, OnlineLobby.UserSetup setup) {
			LobbyUser = user;
			Setup = setup;
		}
	}
	/// <summary>
	/// Adapter that exposes a lobby user as per-player extra data and online data; Ping reports 0
	/// while the user has no connection.
	/// </summary>
	private class OnlinePlayerExtData : GameSetup.IPlayerExtData, GameSetup.IOnlinePlayerData {
		private OnlineLobby.User user;
		public OnlinePlayerExtData(OnlineLobby.User user) {
			this.user = user;
		}
		public string Name { get { return user.Melvorio; } }
		public GameSetup.IOnlinePlayerData OnlineData { get { return this; } }
		public string Platform { get { return user.Platform; } }
		public int Ping { get { if(user.Connection == null) { return 0; } return user.Connection.AveragePing; } }
		public bool Local { get { return user.IsLocal; } }
	}
	/// <summary>
	/// Reports match start and end to the stats system, keyed by the lobby match's unique id, then
	/// forwards to the wrapped events when there are any.
	/// </summary>
	private class EventsStatsWrapper : IGameEvents {
		private IGameEvents realEvents;
		private OnlineMatch match;
		private IStats stats;
		public EventsStatsWrapper(IGameEvents realEvents, OnlineMatch match, IStats stats) {
			this.realEvents = realEvents;
			this.match = match;
			this.stats = stats;
		}
		public void GameEnded(IGameResult results) {
			stats.MatchEnded(match.LobbyMatch.UniqueId, (int)results.EndMode);
			if(realEvents != null) { realEvents.GameEnded(results); }
		}

		public void GameStarted(GameRunner runner) {
			var playerData = new List<PlayerData>();
			match.ForEachPlayer((user, ps, idx) => {
				// Local players report the platform name from the network layer, and remote
				// players report the platform stored on their lobby user.
				playerData.Add(new PlayerData(user.UserHash, user.IsLocal ? SlapNetwork.SlapNet.GetPlatform().PlatformName : user.Platform));
			});
			stats.MatchStarted(match.LobbyMatch.UniqueId, playerData);
			if(realEvents != null) { realEvents.GameStarted(runner); }
		}
	}

	public OnlineMatch(List<User> users, List<OnlineLobby.User> spectators, OnlineLobby.Match match, OnlineLobby lobby) {
		Users = users;
		Spectators = spectators;
		LobbyMatch = match;
		Lobby = lobby;
	}

	public OnlineLobby Lobby { get; private set; }
	public OnlineLobby.Match LobbyMatch { get; private set; }

	public int NumUsers { get { return Users.Count; } }
	/// <summary>
	/// Sums each user's declared slot count, including slots that ForEachPlayer skips when
	/// GetPlayer fails.
	/// </summary>
	public int NumPlayers {
		get {
			int res = 0;
			foreach(var user in Users) {
				res += user.Setup.NumPlayers;
			}
			return res;
		}
	}

	public List<User> Users { get; private set; }
	public List<OnlineLobby.User> Spectators { get; private set; }

	/// <summary>
	/// playerIdx advances only when GetPlayer succeeds, so the indices passed to f stay contiguous
	/// from 0.
	/// </summary>
	private void ForEachPlayer(Action<OnlineLobby.User, OnlineLobby.PlayerSetup, int> f) {
		int playerIdx = 0;
		foreach(var user in Users) {
			var setup = user.Setup;
			for(int i = 0; i < setup.NumPlayers; ++i) {
				OnlineLobby.PlayerSetup pSetup;
				if(setup.GetPlayer(i, out pSetup)) {
					f(user.LobbyUser, pSetup, playerIdx);
					playerIdx++;
				}
			}
		}
	}

	/// <summary>
	/// Activates players directly on a GameSetup sized by NumPlayers, and logs each player index
	/// whose activation fails.
	/// </summary>
	private void ApplyPlayers(GameSetup gs, GameMetaData metaData, GameController[] ctrls) {
		gs.SetPlayerCount(NumPlayers);
		int ctrlIdx = 0;
		ForEachPlayer((user, inData, playerIdx) => {
			// ctrlIdx advances only for local players, so ctrls needs one entry per local player
			// slot, in ForEachPlayer order.
			var ctrl = user.IsLocal ? ctrls[ctrlIdx++] : new OnlineController();
			var meta = metaData.characterMetas[(int)inData.character.character];
			if(!gs.TryActivatePlayer(playerIdx, ctrl, meta,
					(int)inData.character.skin, (int)inData.character.color,
					(int)inData.team,
					LobbyMatch.Rules.mode,
					new OnlinePlayerExtData(user)
					)) {
				Debug.LogError("Player " + playerIdx + " could not be activated");
			}
		});
	}

	/// <summary>
	/// Counts one stage vote per player and keeps every stage that ties for the most votes. For
	/// example, votes {2:3, 5:3, 7:1} leave two tied stages, 2 and 5, and the match's RandomValue
	/// picks between them.
	/// </summary>
	private int CalcSelectedStage() {
		Dictionary<int, int> votes = new Dictionary<int, int>();
		ForEachPlayer((user, setup, idx) => {
			int p = setup.stage.stage;
			int count;
			if(!votes.TryGetValue(p, out count)) { count = 0; }
			votes[p] = count + 1;
		});
		int maxCount = 0;
		List<int> maxes = new List<int>();
		foreach(var kvp in votes) {
			if(kvp.Value > maxCount) {
				maxCount = kvp.Value;
				maxes.Clear();
				maxes.Add(kvp.Key);
			}
			else if(kvp.Value == maxCount) {
				maxes.Add(kvp.Key);
			}
		}
		if(maxes.Count > 1) {
			// Math.Abs is needed because % keeps the sign of a negative RandomValue: with -7 and
			// two ties, -7 % 2 = -1, which becomes index 1.
			int idx = Math.Abs(LobbyMatch.RandomValue % maxes.Count);
			return maxes[idx];
		}
		// Requires at least one player, because with no votes maxes is empty.
		return maxes[0];
	}

	private List<GameSetup.PlayerData> GetPlayerData(GameMetaData metaData, GameController[] gameCtrls) {
		var players = new List<GameSetup.PlayerData>();
		int ctrlIdx = 0;
		ForEachPlayer((user, setup, idx) => {
			var ctrl = user.IsLocal ? gameCtrls[ctrlIdx++] : new OnlineController();
			var meta = metaData.characterMetas[(int)setup.character.character];
			players.Add(new GameSetup.PlayerData(ctrl, meta,
				(int)setup.character.skin,
				(int)setup.character.color,
				(int)setup.team,
				new OnlinePlayerExtData(user)
				));
		});
		return players;
	}
	public void ApplyAndStart(GameStartScript gameStart, GameMetaData metaData, GameController[] gameCtrls, IGameEvents gameEvents) {
		var stats = StatsSystem.GetStats();
		if(stats != null && stats.StatsEnabled) {
			gameEvents = new EventsStatsWrapper(gameEvents, this, stats);
		}

		var players = GetPlayerData(metaData, gameCtrls);
		// Despite its name, this list holds the match's playing users; it is passed alongside the
		// match's actual spectators.
		var spectators = new List<OnlineLobby.User>(Users.Count);
		foreach(var user in Users) { spectators.Add(user.LobbyUser); }
		var remoteInput = new RealOnlineRemoteInput(spectators, Spectators, this, Lobby);
		var stageData = metaData.GetStageByIndex(CalcSelectedStage());
		gameStart.StartOnlineGame(
			new GameStartScript.Config(LobbyMatch.Rules.mode, LobbyMatch.Rules.items, LobbyMatch.RandomValue, true),
			new GameSetup.StageData(stageData), players.ToArray(), remoteInput, gameEvents);
	}
}

}
