/*
 * Provides a static entry point for rankings. One ranking system is built when the type
 * initializes, as a local implementation over the current file system, and RequestRankings
 * forwards to it and returns an async job that yields an IRankingInfo. The nested structs carry
 * per-user score rows and the ranking configuration: match rules, legal stages and score values.
 */
using System;

namespace Melvorio {
public static class OnlineRankingSystem {
	public struct ScoreData {
		public string username;
		public string platform;
		public string userhash;
		public long score;
		public int matchCount;
		public ScoreData(string username, string platform, string userhash, long score, int matchCount) {
			this.username = username;
			this.platform = platform;
			this.userhash = userhash;
			this.score = score;
			this.matchCount = matchCount;
		}
	}

	[Serializable]
	public struct SystemData {
		/// <summary>
		/// The default configuration uses the default match rules, has no legal stages, adds 100
		/// for a win and 0 for a loss, and starts at a score of 400.
		/// </summary>
		public static SystemData Default = new SystemData(OnlineLobby.MatchRules.Default, new StageMetaData[0], 100, 0, 400);

		public OnlineLobby.MatchRules rules;
		public StageMetaData[] legalStages;
		public int winAddScore;
		public int loseAddScore;
		public int startScore;
		public SystemData(OnlineLobby.MatchRules rules, StageMetaData[] legalStages, int winAddScore, int loseAddScore, int startScore) {
			this.rules = rules;
			this.legalStages = legalStages;
			this.winAddScore = winAddScore;
			this.loseAddScore = loseAddScore;
			this.startScore = startScore;
		}
	}

	public interface IRankingInfo {
		long OwnScore { get; }
		int MatchCount { get; }
		int GetBestScores(OnlineRankingSystem.ScoreData[] result);
		OnlineRankingSystem.SystemData SystemData { get; }
		event Action OnScoreUpdate;
		void IncrementOwnScore(long add);
		bool GetScoreForUser(OnlineLobby.User user, out long score);
		bool GetMatchCountForUser(OnlineLobby.User user, out int count);
		void RegisterLobby(OnlineLobby lobby);
		void Close();
	}

	private static Melvorio.Online.IRankingSystem MakeSystem() {
		return new Melvorio.Online.Impl.LocalRankingSystem(FileSystem.Filesystem.Current);
	}
	/// <summary>
	/// Created once, when the class is first used; every RequestRankings call shares this instance.
	/// </summary>
	private static Melvorio.Online.IRankingSystem Current = MakeSystem();
	public static Quatevik.Async.Job<IRankingInfo> RequestRankings(SlapNetwork.IUser localUser) { return Current.Request(localUser); }
}

}
