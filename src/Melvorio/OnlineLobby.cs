/*
 * Keeps one client's view of a shared online lobby and runs matchmaking on top of the lobby's
 * key/value data. All shared state is serialized into lobby-wide or per-user entries, each with a
 * version counter. Local changes are queued in lobbyDataList or lobbyUserDataList and written by
 * FlushAllData. Lobby callbacks push UpdateMode flags, and FlushUpdate re-reads every entry whose
 * published version differs from the one last read. Users ask for a match by publishing a
 * RequestData; only the lobby owner runs Matchmaker.Tick, which places requesters into MatchData
 * entries and publishes the whole MatchState. Every client maps that state onto Match handles,
 * whose Check step turns locked matches into OnlineMatch objects or detaches closed ones.
 */
using System;
using System.Collections.Generic;
using Quatevik.Async;
using SlapNetwork;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// An online lobby.
	/// </summary>
	public class OnlineLobby
	{
		/// <summary>
		/// Type byte carried in OnlineTransactions messages; HandleUserMessage dispatches on it,
		/// handles only MatchJoinFailure, and reads the JoinErrorMode from the message data byte.
		/// </summary>
		private enum MessageTypes : byte
		{
			Unknown = 0x00,
			MatchJoinFailure = 0x01,
		}

		/// <summary>
		/// The constructor parses the lobby's startmode entry as an integer into this; PushPrioData
		/// tests the Quickplay bit.
		/// </summary>
		[Flags]
		public enum StartMode
		{
			None        = 0x00,
			Quickplay   = 0x01,
			Competitive = 0x02,
		}

		/// <summary>
		/// User status during the lobby.
		/// </summary>
		public enum PlayerStatus : byte
		{
			Idle,
			Selecting,
			Ready,
		}

		/// <summary>
		/// Local user status during match.
		/// </summary>
		public enum LocalStatus : byte
		{
			/// <summary>
			/// Stored in StateData.localStatus; LocalStatusToString gives text only for Loading,
			/// CharacterSelect, StageSelect and Ready.
			/// </summary>
			Idle,
			Prepared,
			Loaded,
			Loading,
			CharacterSelect,
			StageSelect,
			Ready,
		}

		/// <summary>
		/// Sent as one byte in MatchJoinFailure messages and raised through OnJoinFail;
		/// PendingMatch treats None as "no error yet".
		/// </summary>
		public enum JoinErrorMode : byte
		{
			None,
			MatchNotFound,
			MatchFull,
			AlreadyJoined,
			Blocked,
			NotJoinable,
			Connections,
		}

		/// <summary>
		/// Immutable snapshot of a MatchRequestBuilder; RequestData turns it into the published
		/// form, replacing Specific with its IUser id and a None mode with Requesting.
		/// </summary>
		public class MatchRequestParams
		{
			public User   Specific      { get; private set; }
			public int    SpecificMatch { get; private set; }
			public MatchRules Rules     { get; private set; }
			public Match.RequestMode Mode { get; private set; }

			public MatchRequestParams(MatchRequestBuilder data)
			{
				Specific      = data.specific;
				SpecificMatch = data.specificMatch;
				Rules         = data.matchRules;
				Mode          = data.mode;
			}
		}

		/// <summary>
		/// Write and Read use the field order players, mode, items, spectators, which differs from
		/// the constructor's argument order; both methods must keep the same order.
		/// </summary>
		[Serializable]
		public struct MatchRules : IFastSerializable
		{
			public byte players;
			public GameModeSetup.ModeConfig mode;
			public GameModeSetup.ItemConfig items;
			public bool spectators;

			/// <summary>
			/// Two players, spectators allowed, default mode and item configs; the four-argument
			/// OnlineLobby constructor starts with these.
			/// </summary>
			public static MatchRules Default = new MatchRules(2, true,
			                                                  GameModeSetup.ModeConfig.Default,
			                                                  GameModeSetup.ItemConfig.Default);

			public MatchRules(byte players, bool spectators, GameModeSetup.ModeConfig mode, GameModeSetup.ItemConfig items)
			{
				this.players    = players;
				this.mode       = mode;
				this.items      = items;
				this.spectators = spectators;
			}

			public void Write(FastOutStream stream)
			{
				stream.Write(players);
				mode.WriteBytes(stream);
				items.WriteBytes(stream);
				stream.Write(spectators);
			}

			public void Read(FastInStream stream)
			{
				players = stream.ReadByte();
				mode.ReadBytes(stream);
				items.ReadBytes(stream);
				spectators = stream.ReadBoolean();
			}
		}

		/// <summary>
		/// Reference instant for CalcUpdateTime, which stores whole seconds since this point in the
		/// lobby's last-activity entry.
		/// </summary>
		private static DateTime UpdateEpoch = new DateTime(2010, 1,1, 0,0,0, DateTimeKind.Utc);

		/// <summary>
		/// Lobby-wide message list, read from and pushed to the LobbyMessageList entry; the owner
		/// removes messages that users report as read.
		/// </summary>
		private OnlineTransactions messages = new OnlineTransactions();

		/// <summary>
		/// Reusable buffer filled by lobby.GetMembers in the constructor and in UpdateMembers.
		/// </summary>
		private List<IUser>                        getUsersList  = new List<IUser>();
		/// <summary>
		/// Every known user, the local one included; GetUser searches it linearly, and users first
		/// seen in match data are appended through GetOrAddUser.
		/// </summary>
		private List<RealUser>                     currentUsers  = new List<RealUser>();
		/// <summary>
		/// Pending lobby-wide key/value writes; FlushAllData sends them in one SetLobbyData call
		/// with a last-activity stamp and then empties the list.
		/// </summary>
		private List<LobbyDataPair>                lobbyDataList     = new List<LobbyDataPair>();
		/// <summary>
		/// Pending writes to the local user's own data entries, sent by FlushAllData through
		/// lobby.SetUserData.
		/// </summary>
		private List<LobbyDataPair>                lobbyUserDataList = new List<LobbyDataPair>();

		// All current match data - informational
		private Dictionary<ushort, MatchData> knownMatchData = new Dictionary<ushort, MatchData>();

		// all known matches - holds handles to online matches
		private Dictionary<ushort, Match> knownMatches = new Dictionary<ushort, Match>();

		/// <summary>
		/// Shared scratch streams: each Set or Read helper clears or reassigns them before use and
		/// converts the result to a string right away, so one call's contents never outlive the
		/// next.
		/// </summary>
		private FastOutStream outStream = new FastOutStream(32);
		private FastInStream  inStream  = new FastInStream();

		/// <summary>
		/// Two flags published under the LobbyPrioData key; PushPrioData writes them only when
		/// Equals reports a change from the last published pair.
		/// </summary>
		public struct SearchPrioData : IFastSerializable
		{
			public bool openMatches;
			public bool quickplay;

			public bool Equals(SearchPrioData other)
			{
				return other.openMatches == openMatches &&
				       other.quickplay == quickplay;
			}

			public void Read(FastInStream reader)
			{
				openMatches = reader.ReadBoolean();
				quickplay   = reader.ReadBoolean();
			}

			public void Write(FastOutStream writer)
			{
				writer.Write(openMatches);
				writer.Write(quickplay);
			}
		}

		private SlapNetwork.IClient client;
		private SlapNetwork.ILobby  lobby;

		private RealUser localUser;
		private OnlineConnections onlineConns;
		private OnlineBlockList   localBlocks;

		/// <summary>
		/// Last version read for each lobby-wide entry; CheckLobbyState compares the published
		/// version with these to pick entries to re-read, and the Push methods publish version + 1.
		/// </summary>
		private ushort currentMessagesVersion;

		private ushort        currentBasicsVersion;
		private BasicSettings currentBasics;
		private StartMode     startMode;

		/// <summary>
		/// Last published priority flags; it starts as both false, so nothing is written until one
		/// flag turns true.
		/// </summary>
		private SearchPrioData oldPrioData;

		private ushort         currentRulesVersion;
		private MatchRules     currentRules;

		private ushort     currentMatchDataVersion;
		private MatchState matchState;


		/// <summary>
		/// Owner-side placement logic; it copies the matchState reference when built, so matchState
		/// must exist first and not be replaced afterwards.
		/// </summary>
		private Matchmaker   matchMaker;
		private OnlinePump.ISignal        dataFlushSignal;
		/// <summary>
		/// The combiner ORs pushed UpdateMode flags together, so several callbacks before delivery
		/// reach FlushUpdate as their union.
		/// </summary>
		private OnlinePump.IPushSignal<UpdateMode> updateSignal;
		/// <summary>
		/// Pushed users are collected in a set, so each user appears once per FlushUsersUpdate
		/// however often SignalUserUpdate pushed them.
		/// </summary>
		private OnlinePump.IPushSignal<RealUser, HashSet<RealUser>> updateUserSignal;
		
		/// <summary>
		/// Starts with MatchRules.Default as the initial rules.
		/// </summary>
		public OnlineLobby(SlapNetwork.IClient client, SlapNetwork.ILobby lobby, OnlineConnections conns, OnlineBlockList localBlocks)
			: this(client, lobby, conns, localBlocks, MatchRules.Default)
		{
		}

		/// <summary>
		/// The signals are created first because both PushRules, through FlushAllData, and the
		/// RealUser constructor push into them. matchState is built before matchMaker because
		/// Matchmaker copies the reference. The closing FlushUpdate(UpdateMode.All) reads the
		/// current lobby entries, diffs the member list, reports the owner and lets an owner run
		/// one matchmaking tick.
		/// </summary>
		public OnlineLobby(SlapNetwork.IClient client, SlapNetwork.ILobby lobby, OnlineConnections conns, OnlineBlockList localBlocks, MatchRules rules)
		{
			this.client       = client;
			this.lobby        = lobby;
			this.onlineConns  = conns;
			this.localBlocks  = localBlocks;

			dataFlushSignal = OnlinePump.GetSignal(FlushAllData);
			updateSignal = OnlinePump.GetPushSignal<UpdateMode>(FlushUpdate, (a, b) => a | b, UpdateMode.None);
			updateUserSignal = OnlinePump.GetPushSignal<RealUser, HashSet<RealUser>>(FlushUsersUpdate, 
				(@set, u) =>
				{
					@set.Add(u);
					return @set;
				}, () => new HashSet<RealUser>());

			// The local user starts with an empty block list object; its published block list
			// comes from localBlocks through the BlockListChanged call below.
			localUser = new RealUser(client.User, this, new OnlineBlockList());
			currentUsers.Add(localUser);

			currentRules = rules;
			// With currentRulesVersion still 0 here, PushRules publishes rules version 1, which
			// the later Data pass reads back into currentRules.
			if (IsOwner)
			{
				// Hax for new lobby: push a single data once
				PushRules(rules);
			}

			UpdateBasics();

			matchState = new MatchState(this);
			matchMaker = new Matchmaker(this);

			// Remote members get RealUser entries now; the local user is skipped because it was
			// added above.
			lobby.GetMembers(getUsersList);
			foreach (var usr in getUsersList)
			{
				if (usr != client.User)
					AddUser(usr);
			}

			// Publishes the current block list once now and again on every later change.
			localBlocks.OnChange += BlockListChanged;
			BlockListChanged(localBlocks);

			lobby.OnDataUpdated += DataUpdated;
			lobby.OnMembersUpdated += MembersUpdated;
			lobby.OnOwnerChanged  += OwnerChanged;

			// A missing or non-numeric startmode entry leaves startMode at None.
			int iMode;
			if (int.TryParse(lobby.GetLobbyData("startmode"), out iMode))
				startMode = (StartMode) iMode;

			FlushUpdate(UpdateMode.All);
		}

		/// <summary>
		/// Stops the pumps, releases each user's resources and detaches every handler before
		/// leaving. matchState.Cleanup empties each active MatchData and marks it Closed, so the
		/// StateUpdate on each handle lets Check detach it and reject a pending Lock. Afterwards
		/// lobby is null, so IsAlive and IsOwner report false and LobbyId returns null.
		/// </summary>
		public Job<NetworkResult> Leave()
		{
			dataFlushSignal.Stop();
			updateSignal.Stop();
			updateUserSignal.Stop();
			
			foreach (var u in currentUsers)
			{
				u.Cleanup();
			}

			currentUsers.Clear();

			localBlocks.OnChange -= BlockListChanged;

			lobby.OnDataUpdated -= DataUpdated;
			lobby.OnMembersUpdated -= MembersUpdated;
			lobby.OnOwnerChanged -= OwnerChanged;

			matchState.Cleanup();

			knownMatchData.Clear();
			foreach (var kvp in knownMatches)
				kvp.Value.StateUpdate();
			knownMatches.Clear();

			var job = lobby.Leave();

			lobby = null;

			if (OnLobbyClosed != null)
				OnLobbyClosed();

			return job;
		}

		public ILobbyId LobbyId
		{
			get
			{
				if (lobby == null)
					return null;
				return lobby.LobbyId;
			}
		}

		public SlapNetwork.ILobby BaseLobby { get { return lobby; } }

		public bool IsAlive { get { return lobby != null; } }

		public SlapNetwork.IClient Client { get { return client; } }

		public User LocalUser { get { return localUser; } }

		/// <summary>
		/// False once Leave has run, because IsAlive is tested before lobby is touched.
		/// </summary>
		public bool IsOwner { get { return IsAlive && lobby.Owner == client.User; } }

		public int NumUsers
		{
			get
			{
				lock (currentUsers)
				{
					return currentUsers.Count;
				}
			}
		}

		/// <summary>
		/// Counts Match handles, which includes locked matches until their data is cleared.
		/// </summary>
		public int NumActiveMatches { get { return knownMatches.Count; } }

		public MatchRules Rules { get { return currentRules; } }

		public BasicSettings LobbySettings { get { return currentBasics; } }

		public string LobbyVersion { get { return lobby.GetLobbyData(Keys.LobbyVersion); } }

		public IUser LobbyOwner { get { return lobby.Owner; } }

		/// <summary>
		/// Competitive only means a ranking source has been assigned; the users' score and
		/// match-count lookups return false while RankingInfo is null.
		/// </summary>
		public bool IsCompetitive { get { return RankingInfo != null; } }

		public OnlineRankingSystem.IRankingInfo RankingInfo { get; set; }

		public event Action OnRulesUpdated;
		public event Action OnSettingsUpdated;
		public event Action OnLobbyClosed;
		/// <summary>
		/// Raised for new members in UpdateMembers and also for users first met inside published
		/// match data through GetOrAddUser.
		/// </summary>
		public event Action<User> OnUserJoined;
		public event Action<User> OnUserLeft; // this user is not usable
		/// <summary>
		/// Raised for each user collected by SignalUserUpdate and after each reload of a user's
		/// setup, match data or match request.
		/// </summary>
		public event Action<User> OnUserUpdate;
		public event Action<User> OnOwnerChange;
		public event Action<User, JoinErrorMode> OnJoinFail;

		/// <summary>
		/// Raised the first time GetMatch builds a handle for a match id.
		/// </summary>
		public event Action<Match> OnMatchOpened;
		public event Action<User, Match> OnUserGotMatch; // User joined match
		public event Action<User, Match> OnUserLeftMatch; // (possibly incomplete) match
		public event Action<Match> OnMatchClosed;    // consider removed from match list

		/// <summary>
		/// Raised from Match.Check when a match reaches Locked and its OnlineMatch has been built.
		/// </summary>
		public event Action<OnlineMatch> OnMatchStarted;
		public event Action<OnlineMatch> OnMatchEnded;
		
		/// <summary>
		/// Built from an empty builder: mode None, which RequestData turns into Requesting, no
		/// target user and match id 0, so the matchmaker joins the best open match or opens a new
		/// one.
		/// </summary>
		public static MatchRequestParams DefaultMatchRequest = new MatchRequestParams(new MatchRequestBuilder());

		/// <summary>
		/// The matchmaker accepts this only for an open match whose rules allow spectators.
		/// </summary>
		public static MatchRequestParams DefaultSpectateRequest(int matchId)
		{
			return new MatchRequestParams(MatchRequestBuilder.Spectate(matchId));
		}

		/// <summary>
		/// Each method sets a field on this and returns a copy of the struct, so chained calls
		/// carry every earlier change forward.
		/// </summary>
		public struct MatchRequestBuilder
		{
			public User specific;
			public int specificMatch;
			public MatchRules matchRules;
			public Match.RequestMode mode;

			public MatchRequestBuilder Specific(User user)
			{
				specific = user;
				return this;
			}

			public MatchRequestBuilder SpecificMatch(int match)
			{
				specificMatch = match;
				return this;
			}

			/// <summary>
			/// Keeps the high 16 bits of specificMatch, which MatchCount fills, and puts the rank
			/// difference in the low 16 bits. Mode must already be Competitive, so
			/// Mode(Match.RequestMode.Competitive) has to come first. Example: MatchCount(3) then
			/// RankDiff(200) gives 0x000300C8 = 196808, read back as CompetitiveMatchCount 3 and
			/// CompetitiveRankDiff 200.
			/// </summary>
			public MatchRequestBuilder RankDiff(ushort diff)
			{
				if (mode != Match.RequestMode.Competitive)
					throw new Exception("RankDiff online available for competitive requests");
				uint raw = (uint) specificMatch;
				raw = (raw & 0xffff0000) | ((uint)diff & 0x0000ffff);
				specificMatch = (int) raw;
				return this;
			}

			/// <summary>
			/// Shifts the count into the high 16 bits and keeps the low 16 bits set by RankDiff; a
			/// count of 0 turns off the match-count filter in the matchmaker.
			/// </summary>
			public MatchRequestBuilder MatchCount(ushort cnt)
			{
				if (mode != Match.RequestMode.Competitive)
					throw new Exception("RankDiff online available for competitive requests");
				uint raw = (uint) specificMatch;
				uint add = ((uint)cnt) << 16;
				raw = (raw & 0x0000ffff) | add;
				specificMatch = (int) raw;
				return this;
			}

			public MatchRequestBuilder Rules(MatchRules rules)
			{
				matchRules = rules; return this;
			}

			/// <summary>
			/// Creating makes the matchmaker open a new match with the request's rules instead of
			/// joining one.
			/// </summary>
			public MatchRequestBuilder ForceStart()
			{
				mode = Match.RequestMode.Creating; return this;
			}

			public MatchRequestBuilder Mode(Match.RequestMode mode)
			{
				this.mode = mode; return this;
			}

			/// <summary>
			/// Creating request carrying the given rules, which RequestData publishes with the
			/// request.
			/// </summary>
			public static MatchRequestBuilder StartNew(MatchRules rules)
			{
				return new MatchRequestBuilder()
				{
					mode = Match.RequestMode.Creating,
					matchRules = rules,
				};
			}

			public static MatchRequestBuilder Spectate(int matchId)
			{
				return new MatchRequestBuilder()
				{
					specificMatch = matchId,
					mode = Match.RequestMode.Spectating,
				};
			}
		}

		/// <summary>
		/// Rejection reason for PendingMatch and Lock jobs; Error keeps the JoinErrorMode so
		/// callers need not parse the message.
		/// </summary>
		public class MatchException : Exception
		{
			public JoinErrorMode Error { get; private set; }
			public MatchException(JoinErrorMode error) : base(error.ToString())
			{
				Error = error;
			}
		}

		/// <summary>
		/// Posts the local user's request when constructed and completes through lobby events:
		/// OnUserGotMatch for the local user resolves the job, OnJoinFail for the local user
		/// rejects it. The lobby reference is dropped on completion or Cancel, which turns any
		/// later Cancel into a no-op.
		/// </summary>
		public class PendingMatch
		{
			private OnlineLobby lobby; // only active whilst pending

			private JobTag<Melvorio.OnlineLobby.Match> job;
			public Job<Match> Job { get { return job.Job; } }

			/// <summary>
			/// A cancelled request is neither done nor failed; it only stops listening.
			/// </summary>
			public bool IsDone { get { return Value != null || IsError; } }
			public bool IsError { get { return Error != JoinErrorMode.None; } }

			public Match Value { get; private set; }

			public JoinErrorMode Error { get; private set; }

			public PendingMatch(MatchRequestParams args, OnlineLobby lobby)
				: this(new Match.RequestData(args), lobby)
			{
			}

			/// <summary>
			/// Both handlers check the user, so matches and failures of other users are ignored.
			/// </summary>
			public PendingMatch(Match.RequestData reqData, OnlineLobby lobby)
			{
				this.lobby = lobby;

				lobby.OnUserGotMatch += GotMatch;
				lobby.OnJoinFail     += Failed;

				Error = JoinErrorMode.None;
				job = new JobTag<Match>();

				lobby.localUser.PostMatchRequest(reqData);
			}

			private void ClearEvents()
			{
				lobby.OnUserGotMatch -= GotMatch;
				lobby.OnJoinFail -= Failed;
			}

			public void Cancel()
			{
				if (lobby != null)
				{
					ClearEvents();
					lobby.localUser.CancelMatchRequest();
					lobby = null;
				}
			}

			/// <summary>
			/// Cancel runs before the rejection so the published request is withdrawn and the
			/// handlers detached by the time continuations run.
			/// </summary>
			private void Failed(User user, JoinErrorMode error)
			{
				if (user == lobby.localUser)
				{
					Cancel();
					Error = error;
					job.Reject(new MatchException(error));
				}
			}

			/// <summary>
			/// The empty RequestData posted here has requestMode None, so the local user's
			/// published request no longer asks for a match.
			/// </summary>
			private void GotMatch(User user, Match match)
			{
				if (user == lobby.localUser)
				{
					ClearEvents();
					lobby.localUser.PostMatchRequest(new Match.RequestData()); // Hack: repeat to clear for self
					Value = match; lobby = null;
					job.Resolve(match);
				}
			}
		}

		/// <summary>
		/// Handle over one MatchData, created once per id by GetMatch and kept in knownMatches.
		/// StateUpdate only sets checkSignal; Check then runs from the pump and acts on the match's
		/// state: a locked match becomes an OnlineMatch and resolves a waiting Lock, a closed or
		/// empty one detaches the handle and rejects it.
		/// </summary>
		public class Match
		{
			public enum RequestMode : byte
			{
				None,
				Requesting,
				Creating,
				Recreating,
				Spectating,
				Competitive,
			}

			/// <summary>
			/// Published under the user's match-request key; the owner's matchmaker reads it to
			/// decide how to place the user.
			/// </summary>
			public struct RequestData : IFastSerializable
			{
				/// <summary>
				/// Targeted user.
				/// </summary>
				public IUser user;

				/// <summary>
				/// Targeted match AND NOT incrementing id
				/// </summary>
				public int matchId;

				public RequestMode requestMode;

				public MatchRules rules;

				/// <summary>
				/// A null Specific gives a null target user, and a None mode becomes Requesting, so
				/// even a default builder asks for a match.
				/// </summary>
				public RequestData(MatchRequestParams args)
				{
					if (args.Specific != null)
					{
						user = args.Specific.Id;
					}
					else
					{
						user = null;
					}

					matchId     = args.SpecificMatch;
					requestMode = args.Mode;
					if (requestMode == RequestMode.None)
						requestMode = RequestMode.Requesting;
					rules       = args.Rules;
				}

				/// <summary>
				/// For Competitive requests matchId packs two filters: rank difference in the low
				/// 16 bits, match count in the high 16 bits.
				/// </summary>
				public int CompetitiveRankDiff { get { return matchId & 0x0000ffff; } }
				public int CompetitiveMatchCount { get { return matchId >> 16; } }

				/// <summary>
				/// Rules are on the wire only for Creating and Recreating; Read mirrors this, so
				/// for other modes the rules field keeps whatever the struct held before.
				/// </summary>
				public void Write(FastOutStream stream)
				{
					GameParse.WriteUser(stream, user);
					stream.Write(matchId);
					stream.Write((byte) requestMode);

					if (requestMode == RequestMode.Creating || requestMode == RequestMode.Recreating)
						rules.Write(stream);
				}

				public void Read(FastInStream stream)
				{
					user = GameParse.ReadUser(stream);
					matchId = stream.ReadInt32();
					requestMode = (RequestMode) stream.ReadByte();

					if (requestMode == RequestMode.Creating || requestMode == RequestMode.Recreating)
						rules.Read(stream);
				}
			}

			/// <summary>
			/// A user's published match progress: lockedId and leftId hold match ids, and 0 means
			/// none because MatchState hands out ids starting at 1.
			/// </summary>
			public struct StateData : IFastSerializable
			{
				public LocalStatus localStatus;
				public ushort      lockedId;
				public ushort      leftId;

				public void Write(FastOutStream stream)
				{
					stream.Write((byte)localStatus);
					stream.Write(lockedId);
					stream.Write(leftId);
				}

				public void Read(FastInStream stream)
				{
					localStatus = (LocalStatus) stream.ReadByte();
					lockedId = stream.ReadUInt16();
					leftId = stream.ReadUInt16();
				}
			}


			private OnlineLobby lobby;

			/// <summary>
			/// Pending result of Lock; null while no Lock is outstanding.
			/// </summary>
			private Quatevik.Async.JobTag<OnlineMatch> lockTag;
			private OnlinePump.ISignal checkSignal;

			private MatchData matchData;

			public Match(OnlineLobby lobby, object match)
			{
				this.lobby = lobby;
				this.matchData = (MatchData) match;

				this.checkSignal = OnlinePump.GetSignal(Check);

				// These subscriptions are removed in Cleanup, which Check calls once the match is
				// closed or done.
				lobby.OnUserGotMatch  += UserJoined;
				lobby.OnUserLeftMatch += UserLeft;
			}

			public OnlineLobby Lobby { get { return lobby; } }

			public User LocalUser { get { return lobby.localUser; } }

			public ushort MatchId { get { return matchData.id; } }
			public ushort BaseMatchId { get { return matchData.baseId; } }

			/// <summary>
			/// An empty match counts as closed because State reports Done whenever there are no
			/// players.
			/// </summary>
			public bool IsClosed
			{
				get
				{
					var state = matchData.State;
					return state == MatchActiveState.Closed ||
					       state == MatchActiveState.Done;
				}
			}

			public string UniqueId { get { return matchData.UniqueId; } }

			public int RandomValue { get { return matchData.id; } }

			public MatchRules Rules { get { return matchData.rules; } }

			public OnlineMatch RealMatch { get; private set; }

			public int NumUsers { get { return matchData.NumPlayers; } }

			public event Action<User> OnUserJoined;
			public event Action<User> OnUserLeft;

			public void GetUsers(List<OnlineLobby.User> result)
			{
				matchData.GetUsers(result);
			}

			public void GetSpectators(List<OnlineLobby.User> result)
			{
				matchData.GetSpectators(result);
			}
			
			public bool IsUserLocked(User user)
			{
				return matchData.IsUserLocked((RealUser) user);
			}

			public bool HasUser(User user)
			{
				return matchData.HasPlayer((RealUser)user);
			}

			public int IndexOfUser(User user)
			{
				return matchData.FindPlayer((RealUser)user);
			}

			public bool HasSpectator(User user)
			{
				return matchData.HasSpectator((RealUser)user);
			}

			/// <summary>
			/// Repeated calls return the same pending job. Locking only publishes the local user's
			/// lockedId; the owner locks the match once every player has done so, and Check then
			/// resolves the job. A spectator cannot lock but still receives a job that resolves
			/// when the players lock the match; a user who is neither player nor spectator is
			/// rejected with NotJoinable.
			/// </summary>
			public Job<OnlineMatch> Lock()
			{
				if (lockTag != null)
					return lockTag.Job;

				if (matchData.state == MatchActiveState.Locked && RealMatch != null)
					return Job.Resolved(RealMatch);

				if (matchData.State != MatchActiveState.Open)
					return Job<OnlineMatch>.Rejected(new Exception("Match not open: " + matchData.State + "; " + NumUsers + "; " + MatchId));

				lockTag = new JobTag<OnlineMatch>();

				if (!matchData.LockUser(lobby.localUser) && !matchData.HasSpectator(lobby.localUser))
				{
					lockTag = null;
					Debug.LogError("Locking user " + lobby.localUser + " was not found in match " + MatchId);
					return Job<OnlineMatch>.Rejected(new MatchException(JoinErrorMode.NotJoinable));
				}

				return lockTag.Job;
			}

			/// <summary>
			/// Leaves this locked match, then posts a Recreating request whose matchId is this
			/// match's id. The matchmaker joins the open match whose baseId equals that id or opens
			/// one with it as baseId, so players of the same locked match gather again in one new
			/// match.
			/// </summary>
			public Job<OnlineLobby.Match> Recreate()
			{
				if (matchData.State != MatchActiveState.Locked)
					return Job<OnlineLobby.Match>.Rejected(new Exception("Can only recreate locked matches; " + matchData.State));
				return CancelWait().Then(() =>
				                         {
				                         	var match = new PendingMatch(new Match.RequestData()
				                         	                             {
				                         	                             	requestMode = RequestMode.Recreating,
				                         	                             	matchId = MatchId,
				                         	                             	rules = Rules,
				                         	                             }, lobby);

				                         	return match.Job;
				                         });
			}

			/// <summary>
			/// Resolves only once the lobby reports the local user left this match, which happens
			/// after the owner removes the user and the change comes back through UserChangedMatch;
			/// a match that is already closed resolves at once.
			/// </summary>
			public Job CancelWait()
			{
				Debug.Log("CancelWait " + MatchId);

				if (IsClosed)
				{
					Debug.Log("match already closed");
					return Job.Resolved();
				}

				var job = new JobTag();
				var user = this.LocalUser;
				// Delegate will prevent GC of Match.
				Action<User, Match> onLeave = null;
				onLeave = (usr, m) =>
				          {
				          	if (usr == user && m == this)
				          	{
				          		lobby.OnUserLeftMatch -= onLeave;
				          		job.Resolve();
				          	}
				          };
				lobby.OnUserLeftMatch += onLeave;

				// We leave the match:
				Cancel();

				return job.Job;
			}

			/// <summary>
			/// Publishes leftId instead of removing the user, so the owner's ClearLeftPlayers does
			/// the removal later; nothing is published when the local user is not in the match. A
			/// waiting Lock is rejected with OperationCanceledException.
			/// </summary>
			public void Cancel()
			{
				matchData.Leave(lobby.localUser);
				Debug.Log("Leaving match " + MatchId);

				if (lockTag != null)
				{
					var tag = lockTag;
					lockTag = null;
					tag.Reject(new System.OperationCanceledException("User canceled"));
				}
			}

			/// <summary>
			/// Stops further checks and detaches from the lobby events; called when the match is
			/// closed or done.
			/// </summary>
			private void Cleanup()
			{
				checkSignal.Stop();
				lobby.OnUserGotMatch -= UserJoined;
				lobby.OnUserLeftMatch -= UserLeft;
			}

			private void UserJoined(User user, Match m)
			{
				if (m == this && OnUserJoined != null)
					OnUserJoined(user);
			}

			private void UserLeft(User user, Match m)
			{
				if (m == this)
				{
					if (OnUserLeft != null)
						OnUserLeft(user);
				}
			}

			/// <summary>
			/// Uses each player's finalSetup, the copy taken at SetLocked or read from locked match
			/// data, so later setup edits do not reach the started match.
			/// </summary>
			private OnlineMatch FinalizeMatch()
			{
				var users = new List<OnlineMatch.User>(NumUsers);
				matchData.MakeOnlinePlayers(users);

				var specs = new List<OnlineLobby.User>();
				matchData.GetSpectators(specs);

				return new OnlineMatch(users, specs, this, lobby);
			}

			/// <summary>
			/// Open and unrecognized states do nothing. Locked finalizes once, because a set
			/// RealMatch short-circuits; checkSignal is stopped only when a Lock was waiting.
			/// Closed or Done detaches the handle and rejects a waiting Lock, using
			/// ConnectionException when the client is no longer connected.
			/// </summary>
			private void Check()
			{
				switch (matchData.State)
				{
					case MatchActiveState.Open:
						return;
					case MatchActiveState.Locked:
						if (RealMatch != null)
						{
							Debug.LogError("Match somehow finalized twice???");
							return;
						}

						var match = FinalizeMatch();
						RealMatch = match;
						lobby.MatchFinalized(match);

						if (lockTag != null)
						{
							checkSignal.Stop();
							var tag = lockTag;
							lockTag = null;
							tag.Resolve(match);
						}
						break;
					case MatchActiveState.Closed:
					case MatchActiveState.Done:
						Cleanup();
						if (lockTag != null)
						{
							var tag = lockTag;
							lockTag = null;
							if (lobby.Client.ConnectionStatus != ConnectionStatus.Connected)
							{
								tag.Reject(new ConnectionException("Disconnect during match lock"));
							}
							else
							{
								tag.Reject(new Exception("Match closed " + MatchId));
							}
						}
						break;
					default:
						return;
				}
			}

			public void StateUpdate()
			{
				checkSignal.Set();
			}
		}

		/// <summary>
		/// Data about the lobby match
		///  [id] [id] [count] UID ([rules] [user])*
		/// </summary>
		private class MatchData
		{
			/// <summary>
			/// finalSetup stays null until Finalize copies the user's current setup, which
			/// SetLocked does for every player.
			/// </summary>
			struct PlayerMatchData
			{
				public RealUser user;
				public UserSetup finalSetup;

				public PlayerMatchData(RealUser user)
				{
					this.user = user;
					this.finalSetup = null;
				}

				public PlayerMatchData Finalize()
				{
					return new PlayerMatchData()
					       {
					       	user = user,
					       	finalSetup = new UserSetup(user.Setup),
					       };
				}
			}

			private OnlineLobby lobby;

			/// <summary>
			/// id comes from the MatchState counter; baseId is the id of the locked match a
			/// recreated match came from, or 0.
			/// </summary>
			public ushort id { get; private set; }
			public ushort baseId { get; private set; }
			public string UniqueId { get; private set; }
			public MatchActiveState state;
			public MatchRules rules;

			private List<PlayerMatchData> players = new List<PlayerMatchData>();
			private List<RealUser>        spectators = new List<RealUser>();

			/// <summary>
			/// Empty entry created by GetMatchData for an id seen in published state; Read then
			/// fills in every field, rules starting as the lobby's current rules.
			/// </summary>
			public MatchData(OnlineLobby lobby, ushort id, ushort baseId = 0)
			{
				this.lobby = lobby;
				this.id = id;
				this.baseId = baseId;
				this.rules = lobby.currentRules;
				this.state = MatchActiveState.Open;
				UniqueId = Guid.NewGuid().ToString();
			}

			public MatchData(OnlineLobby lobby, RealUser starter, MatchRules rules, ushort id, ushort baseId = 0)
			{
				this.lobby = lobby;
				this.id = id;
				this.baseId = baseId;
				this.rules = rules;
				this.state = MatchActiveState.Open;
				UniqueId = Guid.NewGuid().ToString();
				Join(starter);
			}

			/// <summary>
			/// An empty match reports Done whatever the stored state is, while the raw state field
			/// keeps what was last set or read; the matchmaker's filters test the field.
			/// </summary>
			public MatchActiveState State
			{
				get { 
					if (NumPlayers == 0) return MatchActiveState.Done;
					return state;
				}
			}

			public int NumPlayers { get { return players.Count; } }

			/// <summary>
			/// Counts seats, not users, since one user's setup may hold several players. Example:
			/// rules.players 4 with users holding 1 and 2 players leaves 1 slot, so a joining user
			/// with 2 players gets MatchFull.
			/// </summary>
			public int OpenSlots
			{
				get
				{
					int count = rules.players;
					foreach (var p in players)
					{
						count -= p.user.Setup.NumPlayers;
					}
					return count;
				}
			}

			/// <summary>
			/// Needs at least rules.players users, compared by user count, and every one of them
			/// publishing this match id as lockedId.
			/// </summary>
			public bool AllLocked()
			{
				if (NumPlayers < rules.players)
					return false;

				foreach (var p in players)
				{
					if (p.user.MatchState.lockedId != id)
						return false;
				}

				return true;
			}

			/// <summary>
			/// Checks run in this order: not open gives NotJoinable, too few seats MatchFull,
			/// existing player or spectator AlreadyJoined, and a block in either direction with any
			/// current player Blocked. Because the seat check comes first, a member of a full match
			/// sees MatchFull rather than AlreadyJoined.
			/// </summary>
			public bool ShouldJoin(RealUser user, out JoinErrorMode mode)
			{
				if (state != MatchActiveState.Open)
				{
					mode = JoinErrorMode.NotJoinable;
					return false;
				}

				if (OpenSlots < user.Setup.NumPlayers)
				{
					mode = JoinErrorMode.MatchFull;
					return false;
				}

				if (!HasPlayer(user) && !HasSpectator(user))
				{
					foreach (var p in players)
					{
						if (p.user.BlockList.IsBlocked(user) || 
						    user.BlockList.IsBlocked(p.user))
						{
							mode = JoinErrorMode.Blocked;
							return false;
						}
					}
					
					mode = JoinErrorMode.None;
					return true;
				}
				mode = JoinErrorMode.AlreadyJoined;
				return false;
			}

			/// <summary>
			/// Adds without any checks; the matchmaker filters existing matches with ShouldJoin
			/// before calling this.
			/// </summary>
			public void Join(RealUser user)
			{
				players.Add(new PlayerMatchData(user));
			}

			/// <summary>
			/// Unlike ShouldJoin this adds the spectator itself on success, and a match with no
			/// free seats can still be spectated.
			/// </summary>
			public bool TrySpectate(RealUser user, out JoinErrorMode mode)
			{
				if (state != MatchActiveState.Open || !rules.spectators)
				{
					mode = JoinErrorMode.NotJoinable;
					return false;
				}

				if (HasSpectator(user) || HasPlayer(user))
				{
					mode = JoinErrorMode.AlreadyJoined;
					return false;
				}

				spectators.Add(user);
				mode = JoinErrorMode.None;
				return true;
			}

			public bool HasPlayer(RealUser user)
			{
				foreach (var p in players)
				{
					if (p.user == user) return true;
				}
				return false;
			}

			public int FindPlayer(RealUser user)
			{
				for (int i = 0; i < players.Count; ++i)
				{
					if (players[i].user == user)
						return i;
				}

				return -1;
			}

			public bool HasSpectator(RealUser user)
			{
				return spectators.Contains(user);
			}

			/// <summary>
			/// Compares IUser ids rather than RealUser objects, for request targets that carry only
			/// an id.
			/// </summary>
			public bool HasUser(IUser user)
			{
				foreach (var p in players)
				{
					if (p.user.Id == user) return true;
				}

				return false;
			}

			public bool HasPlayer(Func<RealUser, bool> func)
			{
				foreach (var p in players)
				{
					if (func(p.user))
						return true;
				}

				return false;
			}

			/// <summary>
			/// Only records leftId in the user's published state; the user stays listed until the
			/// owner's ClearLeftPlayers sees that id. PostMatchState publishes, which only the
			/// local user may do.
			/// </summary>
			public bool Leave(RealUser user)
			{
				if (HasPlayer(user) || HasSpectator(user))
				{
					var state = user.MatchState;
					state.leftId = this.id;
					user.PostMatchState(state);
					return true;
				}

				return false;
			}

			/// <summary>
			/// Spectators are not in players, so they get false here.
			/// </summary>
			public bool LockUser(RealUser user)
			{
				if (HasPlayer(user))
				{
					var state = user.MatchState;
					state.lockedId = this.id;
					user.PostMatchState(state);
					return true;
				}

				return false;
			}

			public bool IsUserLocked(RealUser user)
			{
				return HasPlayer(user) && user.MatchState.lockedId == this.id;
			}

			/// <summary>
			/// Walks backwards so RemoveAt does not shift entries still to be visited; true tells
			/// the matchmaker something changed and must be republished.
			/// </summary>
			public bool ClearLeftPlayers()
			{
				bool r = false;

				for (int i = players.Count - 1; i >= 0; --i)
				{
					if (players[i].user.MatchState.leftId == this.id)
					{
						r = true;
						players.RemoveAt(i);
					}
				}

				for (int i = spectators.Count - 1; i >= 0; --i)
				{
					if (spectators[i].MatchState.leftId == this.id)
					{
						r = true;
						spectators.RemoveAt(i);
					}
				}

				return r;
			}

			public void GetPlayers(List<RealUser> result)
			{
				foreach (var pl in players)
				{
					result.Add(pl.user);
				}
			}

			public void GetUsers(List<User> result)
			{
				foreach (var p in players)
				{
					result.Add(p.user);
				}
			}

			public void GetSpectators(List<User> results)
			{
				foreach (var p in spectators)
				{
					results.Add(p);
				}
			}

			/// <summary>
			/// Used when a user leaves the lobby: drops every entry for the user, as player or
			/// spectator, without waiting for a leftId.
			/// </summary>
			public bool RemovePlayer(RealUser user)
			{
				bool r = false;
				for (int i = players.Count - 1; i >= 0; --i)
				{
					if (players[i].user == user)
					{
						players.RemoveAt(i);
						r = true;
					}
				}

				for (int i = spectators.Count - 1; i >= 0; --i)
				{
					if (spectators[i] == user)
					{
						spectators.RemoveAt(i);
						r = true;
					}
				}

				return r;
			}

			/// <summary>
			/// finalSetup is only filled once the match is locked.
			/// </summary>
			public void MakeOnlinePlayers(List<OnlineMatch.User> result)
			{
				for (int i = 0; i < players.Count; ++i)
				{
					result.Add(new OnlineMatch.User(players[i].user, players[i].finalSetup));
				}
			}

			/// <summary>
			/// Snapshots each player's setup and schedules the handle's Check; GetMatch creates the
			/// handle if none exists yet.
			/// </summary>
			public bool SetLocked()
			{
				this.state = MatchActiveState.Locked;
				for (int i = 0; i < players.Count; ++i)
				{
					players[i] = players[i].Finalize();
				}
				this.lobby.GetMatch(this).StateUpdate();
				return true;
			}

			/// <summary>
			/// Done is the stored state ClearInactiveMatches drops on the same tick; the handle's
			/// Check then detaches it.
			/// </summary>
			public bool SetClosed()
			{
				Debug.Log("Closing match " + id);
				this.state = MatchActiveState.Done;
				lobby.GetMatch(this).StateUpdate();
				return true;
			}

			/// <summary>
			/// Empty lists also make State report Done, while the field says Closed.
			/// </summary>
			public void Cleanup()
			{
				players.Clear();
				spectators.Clear();
				this.state = MatchActiveState.Closed;
			}

			/// <summary>
			/// Layout: state byte, baseId, UniqueId, rules, player count byte, then each player's
			/// user id followed by its final setup when locked, then spectator count byte and ids.
			/// The match id itself is written by MatchState.Write just before this.
			/// </summary>
			public void Write(FastOutStream stream)
			{
				stream.Write((byte) this.state);
				stream.Write(this.baseId);
				stream.WriteAscii(UniqueId);
				this.rules.Write(stream);

				stream.Write((byte)this.players.Count);
				for (int i = 0; i < players.Count; ++i)
				{
					var pl = players[i];

					GameParse.WriteUser(stream, pl.user.Id);
					if (this.state == MatchActiveState.Locked)
					{
						pl.finalSetup.Write(stream);
					}
				}

				stream.Write((byte) this.spectators.Count);
				for (int i = 0; i < this.spectators.Count; ++i)
				{
					GameParse.WriteUser(stream, spectators[i].Id);
				}
			}

			/// <summary>
			/// Reads the same layout back. Users are resolved through GetOrAddUser, so an id not
			/// yet known becomes a lobby user and raises OnUserJoined. A change of state schedules
			/// the handle's Check.
			/// </summary>
			public void Read(FastInStream stream)
			{
				var oldState = state;
				this.state = (MatchActiveState) stream.ReadByte();
				this.baseId = stream.ReadUInt16();
				UniqueId = stream.ReadAscii();

				this.rules.Read(stream);

				byte nUsers = stream.ReadByte();
				// players must have nUsers entries before the indexed assignments below.
				ArrayUtility.EnsureSize(players, nUsers);

				for (int i = 0 ; i < nUsers; i++)
				{
					IUser usr = GameParse.ReadUser(stream);

					var pl = players[i];
					pl.user = lobby.GetOrAddUser(usr);

					if (this.state == MatchActiveState.Locked)
					{
						// Reuses the earlier snapshot object when present, otherwise copies the
						// user's setup as a base to read into.
						var setup = pl.finalSetup ?? new UserSetup(pl.user.Setup);
						setup.Read(stream);
						pl.finalSetup = setup;
					}

					players[i] = pl;
				}

				byte nSpecs = stream.ReadByte();
				ArrayUtility.EnsureSize(spectators, nSpecs);

				for (int i = 0; i < nSpecs; i++)
				{
					IUser usr = GameParse.ReadUser(stream);
					spectators[i] = lobby.GetOrAddUser(usr);
				}

				if (state != oldState)
				{
					lobby.GetMatch(this).StateUpdate();
				}
			}
		}

		/// <summary>
		/// Live matches plus the id counter; the owner publishes this whole object under the
		/// LobbyMatchState key and every client reads it back, resolving ids to MatchData objects
		/// through the lobby's knownMatchData.
		/// </summary>
		private class MatchState : IFastSerializable
		{
			private OnlineLobby lobby;
			public List<MatchData> activeMatches = new List<MatchData>();
			/// <summary>
			/// Pre-incremented before use, so the first id is 1 and 0 stays free to mean no match
			/// in StateData.
			/// </summary>
			private ushort               nextLobbyId = 0;

			public MatchState(OnlineLobby lobby)
			{
				this.lobby = lobby;
			}

			public bool OpenMatch(RealUser starter, MatchRules rules)
			{
				var data = new MatchData(lobby, starter, rules, ++nextLobbyId);
				activeMatches.Add(data);
				lobby.RegisterMatchData(data);
				return true;
			}

			public bool OpenMatch(RealUser starter)
			{
				return OpenMatch(starter, lobby.currentRules);
			}

			public bool RecreateMatch(RealUser starter, ushort baseId, MatchRules rules)
			{
				var data = new MatchData(lobby, starter, rules, ++nextLobbyId, baseId);
				activeMatches.Add(data);
				lobby.RegisterMatchData(data);
				return true;
			}

			/// <summary>
			/// -1 when the user is in no match; it is compared with matchid(CurrentMatch), which
			/// also uses -1 for none.
			/// </summary>
			public int MatchIdForUser(RealUser user)
			{
				var data = MatchForUser(user);
				if (data != null)
				{
					return data.id;
				}
				return -1;
			}

			/// <summary>
			/// First match that lists the user as player or spectator.
			/// </summary>
			public MatchData MatchForUser(RealUser user)
			{
				foreach (var m in activeMatches)
				{
					if (m.HasPlayer(user) || m.HasSpectator(user))
						return m;
				}
				return null;
			}

			public bool HasMatch(ushort id)
			{
				foreach (var m in activeMatches)
				{
					if (m.id == id)
						return true;
				}

				return false;
			}

			/// <summary>
			/// Tests the raw state field, so an empty match whose field still says Open is
			/// included.
			/// </summary>
			public void GatherActiveMatches(List<MatchData> result, MatchActiveState state = MatchActiveState.Open)
			{
				foreach (var m in activeMatches)
				{
					if (m.state == state)
						result.Add(m);
				}
			}

			/// <summary>
			/// Feeds the openMatches priority flag.
			/// </summary>
			public bool HasOpenMatches()
			{
				foreach (var m in activeMatches)
				{
					if (m.state == MatchActiveState.Open && 
					    m.OpenSlots > 0)
						return true;
				}
				return false;
			}

			public void GatherLockedMatched(List<MatchData> result)
			{
				foreach (var m in activeMatches)
				{
					if (m.state == MatchActiveState.Locked)
						result.Add(m);
				}
			}

			/// <summary>
			/// Compacts in place keeping order, then trims the tail. Example: [Open, Done, Locked]
			/// copies Locked to index 1, j ends at 2, one entry is removed and 1 is returned. Only
			/// the stored Done state counts, as set by SetClosed.
			/// </summary>
			public int ClearInactiveMatches()
			{
				int j = 0;
				int len = activeMatches.Count;
				
				// filter inactive
				for (int i = 0; i < len; ++i)
				{
					var m = activeMatches[i];
					if (m.state != MatchActiveState.Done)
					{
						// match still active
						activeMatches[j++] = m;
					}
				}

				if (j != len)
				{
					activeMatches.RemoveRange(j, len - j);
				}

				return len - j;
			}

			/// <summary>
			/// True if any match lost the user, which tells UpdateMembers to republish.
			/// </summary>
			public bool UserLeft(RealUser user)
			{
				bool r = false;

				foreach (var m in activeMatches)
				{
					r |= m.RemovePlayer(user);
				}

				return r;
			}

			public void Cleanup()
			{
				foreach (var m in activeMatches)
				{
					m.Cleanup();
				}
				activeMatches.Clear();
			}

			/// <summary>
			/// Layout: next id, variable-length match count, then for each match its id and
			/// MatchData payload.
			/// </summary>
			public void Write(FastOutStream stream)
			{
				stream.Write(nextLobbyId);
				stream.WriteVariableUInt32((uint)activeMatches.Count);

				foreach (var m in activeMatches)
				{
					stream.Write(m.id);
					m.Write(stream);
				}
			}

			/// <summary>
			/// A count above 65536 stops the read before any field changes. Match objects come from
			/// GetMatchData, so an unknown id gets a new empty MatchData that Read fills in, while
			/// known ids keep their object and Match handle.
			/// </summary>
			public void Read(FastInStream stream)
			{
				ushort nextId = stream.ReadUInt16();

				// Match ids are 16 bit, so there can never be more distinct matches than that
				uint rawCount = stream.ReadVariableUInt32();
				if (rawCount > (uint)ushort.MaxValue + 1)
					return;

				this.nextLobbyId = nextId;

				int count = (int)rawCount;
				ArrayUtility.EnsureSize(this.activeMatches, count);

				for (int i = 0; i < count; ++i)
				{
					ushort id = stream.ReadUInt16();
					var match = lobby.GetMatchData(id);
					match.Read(stream);
					activeMatches[i] = match;
				}
			}
		}

		/// <summary>
		/// Stored as one byte in published match data.
		/// </summary>
		private enum MatchActiveState : byte
		{
			/// Match is actively being built up. People can join and leave at will
			Open,

			/// All matches reserved, waiting to start game. Just leaving, people cannot join
			Locked,

			/// No players left in the match, about to be removed
			Done,

			/// Game match closed / disbanded. Client will no longer attempt to join
			Closed,
		}

		/// <summary>
		/// Pushed by lobby callbacks and ORed together; FlushUpdate handles the bits in the order
		/// UserList, Data, Owner.
		/// </summary>
		[Flags]
		private enum UpdateMode
		{
			None = 0,
			UserList = 1 << 0,
			Data = 1 << 1,
			Owner = 1 << 2,

			All = UserList | Data | Owner,
		}


		/// <summary>
		/// Represents a user that may or may not be part of the lobby
		/// </summary>
		public abstract class User
		{
			protected OnlineLobby   lobby;
			protected UserSetup setup;


			/// <summary>
			/// Return last-known descent match request for user.
			/// Returns undefined data if user isn't currently requesting a match
			/// </summary>
			public abstract Match.RequestData MatchRequest { get; }

			public abstract Match Match { get; }


			public abstract LocalStatus LocalStatus { get; set; }

			public abstract bool IsLeavingMatch(Match match);

			public IUser Id { get; private set; }
			/// <summary>
			/// == on IUser compares references, so a user must always be represented by the same
			/// IUser object.
			/// </summary>
			public bool IsLocal { get { return Id == lobby.client.User; } }
			public UserSetup Setup { get { return setup; } }

			public int SpriteId { get; protected set; }
			public Texture2D Avatar { get; protected set; }
			public string Melvorio { get; protected set; }
			public string Platform { get; protected set; }

			public string UserHash { get; protected set; }

			public OnlineConnections.Connection Connection { get; protected set; }

			public bool IsCompetitive { get { return lobby.IsCompetitive; } }

			/// <summary>
			/// Without a ranking source the lookup fails and reports a score of 0.
			/// </summary>
			public bool GetCompetitiveScore(out long score)
			{
				if (lobby.RankingInfo != null)
					return lobby.RankingInfo.GetScoreForUser(this, out score);
				score = 0;
				return false;
			}

			public bool GetCompetitiveMatchCount(out int count)
			{
				if (lobby.RankingInfo != null)
					return lobby.RankingInfo.GetMatchCountForUser(this, out count);
				count = 0;
				return false;
			}

			/// <summary>
			/// True only when the user's match lists this user as a player with lockedId set to it.
			/// </summary>
			public bool HasLockedMatch { get { return Match != null && Match.IsUserLocked(this); } }

			/// <summary>
			/// An index outside the setup yields a default PlayerSetup.
			/// </summary>
			public PlayerSetup GetPlayerSetup(int player)
			{
				PlayerSetup ps;
				setup.GetPlayer(player, out ps);
				return ps;
			}

			/// <summary>
			/// Goes through UserSetup.SetPlayer, which publishes the setup, so for a remote user it
			/// throws.
			/// </summary>
			public void SetPlayerSetup(int player, PlayerSetup ps)
			{
				setup.SetPlayer(player, ps);
			}

			protected User(IUser id, OnlineLobby lobby)
			{
				Id = id;
				this.lobby = lobby;
			}
		}

		#region Local/remote userdata

		public struct CharacterSetup
		{
			public byte character;
			public byte skin;
			public byte color;

			public CharacterSetup(byte character, byte skin, byte color)
			{
				this.character = character;
				this.skin = skin;
				this.color = color;
			}
			
			public void Write(FastOutStream stream)
			{
				stream.Write(character);
				stream.Write(skin);
				stream.Write(color);
			}

			public void Read(FastInStream stream)
			{
				character = stream.ReadByte();
				skin = stream.ReadByte();
				color = stream.ReadByte();
			}
		}

		public struct StageSetup
		{
			public byte stage;
			public StageSetup(byte stage)
			{
				this.stage = stage;
			}

			public void Write(FastOutStream stream)
			{
				stream.Write(stage);
			}

			public void Read(FastInStream stream)
			{
				stage = stream.ReadByte();
			}
		}

		/// <summary>
		/// Serialized as character (3 bytes), stage (1), team (1) and status (1): six bytes per
		/// player.
		/// </summary>
		public struct PlayerSetup
		{
			public CharacterSetup character;
			public StageSetup stage;
			public byte              team;
			public PlayerStatus status;

			public void Write(FastOutStream stream)
			{
				character.Write(stream);
				stage.Write(stream);
				stream.Write(team);
				stream.Write((byte)status);
			}

			public void Read(FastInStream stream)
			{
				character.Read(stream);
				stage.Read(stream);
				team   = stream.ReadByte();
				status = (PlayerStatus) stream.ReadByte();
			}
		}

		/// <summary>
		/// Data about what a user is playing with
		/// </summary>
		public class UserSetup : IFastSerializable
		{
			/// <summary>
			/// One entry per player the user brings; it starts at length 1, and its length counts
			/// toward the match's OpenSlots.
			/// </summary>
			private PlayerSetup[] players;
			private RealUser user;

			public UserSetup(User user)
			{
				this.user = (RealUser) user;
				this.players = new PlayerSetup[1];
			}

			/// <summary>
			/// A new array is made so the snapshot does not follow later edits; PlayerSetup is a
			/// struct, so Array.Copy copies the values.
			/// </summary>
			public UserSetup(UserSetup copyFrom)
			{
				this.user = copyFrom.user;
				this.players = new PlayerSetup[copyFrom.players.Length];
				Array.Copy(copyFrom.players, this.players, copyFrom.players.Length);
			}

			public int NumPlayers
			{
				get { return players.Length; }
				// Resizing keeps existing entries, fills new ones with defaults and publishes
				// nothing.
				set
				{
					if (players.Length != value)
						Array.Resize(ref this.players, value);
				}
			}

			public bool GetPlayer(int idx, out PlayerSetup setup)
			{
				if (idx >= 0 && idx < this.players.Length)
				{
					setup = players[idx];
					return true;
				}
				setup = default(PlayerSetup);
				return false;
			}

			/// <summary>
			/// Grows to idx + 1 when needed: setting index 2 on a one-player setup gives three
			/// entries with the middle one default. Every call republishes, which throws
			/// NotSupportedException for a remote user.
			/// </summary>
			public void SetPlayer(int idx, PlayerSetup setup)
			{
				if (idx >= this.players.Length)
				{
					Array.Resize(ref this.players, idx + 1);
				}
				this.players[idx] = setup;
				user.PushSetup();
			}

			public void Write(FastOutStream stream)
			{
				stream.Write((byte)players.Length);
				foreach (var pl in players)
				{
					pl.Write(stream);
				}
			}

			/// <summary>
			/// The leading count byte sets the array length, so a read replaces the number of
			/// players as well as their entries.
			/// </summary>
			public void Read(FastInStream stream)
			{
				byte nPl = stream.ReadByte();
				if (players.Length != nPl)
					Array.Resize(ref this.players, nPl);

				for (int i = 0; i < nPl; i++)
				{
					players[i].Read(stream);
				}
			}
		}

		/// <summary>
		/// Concrete lobby member. Each kind of published data (setup, match state, match request,
		/// block list, message list) has a Load method that reads it with its version, and the
		/// local user also has Push methods that write it; Push throws for remote users. The
		/// constructor starts asynchronous lookups whose callbacks each call SignalUserUpdate.
		/// </summary>
		private sealed class RealUser : User
		{
			/// <summary>
			/// Start as defaults, requestMode None and ids 0, until the first Load or Post.
			/// </summary>
			private Match.RequestData currentRequest;
			private Match.StateData currentMatchState;
			private OnlineBlockList blockList;

			public RealUser(IUser id, OnlineLobby lobby, OnlineBlockList blockList) : base(id, lobby)
			{
				this.currentRequest = new Match.RequestData();
				this.setup = new UserSetup((User)this);
				this.blockList = blockList;

				// Only remote users get a connection; the local user's Connection stays null,
				// which Cleanup allows.
				if (lobby.client.User != id)
				{
					this.Connection = lobby.onlineConns.GetConnection(id);
					Connection.WaitForConnection().Then(GotConnection, err => Debug.LogError("Error getting connection: " + err.Message));
				}

				var data = new UserDataRequest();
				data.AddInt("spriteId");

				id.GetUserData(data).Then(
					GotSpriteId,
					err => Debug.LogError("Error getting sprite id: " + err.Message));

				lobby.SignalUserUpdate(this);

				id.GetUsername().Then(
					GotMelvorio,
					err => Debug.LogError("Error getting username: " + err.Message));


				this.Messages = new OnlineUserMessageQueue();

				if (IsLocal)
				{
					this.Platform = "local";
				}
				else
				{
					this.Platform = "unknown";
				}

				id.GetFullUserId().Then(GotFullUserid, err => Debug.LogError("Error getting full userid: " + err.Message));
			}

			public override Match.RequestData MatchRequest { get { return currentRequest; } }

			public override Match Match { get { return CurrentMatch; } }

			/// <summary>
			/// The setter publishes, so setting it on a remote user throws.
			/// </summary>
			public override LocalStatus LocalStatus { get { return currentMatchState.localStatus; } set { currentMatchState.localStatus = value; PushMatchData(); } }

			public override bool IsLeavingMatch(Match match)
			{
				return Match == match && currentMatchState.leftId == match.MatchId;
			}

			public Match.StateData MatchState 
			{ 
				get
				{
					return currentMatchState;
				}
			}

			public Match CurrentMatch { get; set; }

			public OnlineBlockList BlockList { get { return blockList; } }

			public OnlineUserMessageQueue Messages { get; private set; }

			/// <summary>
			/// Last version read for each user entry, taken from the four hex-digit prefix; Push
			/// writes one more than these, and the following Data pass reloads the entry and adopts
			/// that version.
			/// </summary>
			public ushort DataVersion { get; private set; }
			public ushort MatchDataVersion { get; private set; }
			public ushort MatchRequestVersion { get; private set; }
			public ushort BlockListVersion { get; private set; }
			public ushort MessageListVersion { get; private set; }

			public void PostMatchRequest(Match.RequestData req)
			{
				currentRequest = req;
				PushRequestData();
			}

			public void CancelMatchRequest()
			{
				currentRequest = new Match.RequestData();
				PushRequestData();
			}

			public void PostMatchState(Match.StateData state)
			{
				currentMatchState = state;
				PushMatchData();
			}

			public void Cleanup()
			{
				if (Avatar != null)
					UnityEngine.Object.DestroyImmediate(Avatar);

				if (Connection != null)
				{
					Connection.Close();
				}
			}

			private void GotAvatar(TextureData tex)
			{
				SlapNet.RunOnUnityThread(() =>
				                         {
				                         	Texture2D texture = new Texture2D(1, 1);
				                         	texture.LoadImage(tex.data);
				                         	this.Avatar = texture;
				                         	lobby.SignalUserUpdate(this);
				                         });
			}

			/// <summary>
			/// Marshalled to the Unity thread; a missing spriteId reads as 0.
			/// </summary>
			private void GotSpriteId(UserData data)
			{
				SlapNet.RunOnUnityThread(() =>
				                         {
				                         	this.SpriteId = data.GetInt("spriteId", 0);
				                         	Debug.Log("Got sprite id for user " + Id.UserId + ": " + this.SpriteId);
				                         	lobby.SignalUserUpdate(this);
				                         });
			}

			/// <summary>
			/// The name passes through the platform's user-string filter before it is stored.
			/// </summary>
			private void GotMelvorio(string melvorio)
			{
				this.Melvorio = SlapNet.GetPlatform().FilterUserString(melvorio);
				lobby.SignalUserUpdate(this);
			}

			/// <summary>
			/// A remote user's platform is the text before the first colon, so "abc:123" gives
			/// "abc", and "unknown" when there is no colon; the local user keeps "local".
			/// </summary>
			private void GotFullUserid(string userid)
			{
				if (!IsLocal)
				{
					int idx = userid.IndexOf(":");
					if (idx != -1)
						this.Platform = userid.Substring(0, idx);
					else
						this.Platform = "unknown";
				}

				// Set userhash
				this.UserHash = HashString(userid);
				lobby.SignalUserUpdate(this);
			}

			private void GotConnection(OnlineConnections.Connection conn)
			{
				lobby.SignalUserUpdate(this);
			}

			/// <summary>
			/// Base64 of the MD5 digest of the UTF-8 bytes; the 16-byte digest always gives 24
			/// characters ending in two padding characters.
			/// </summary>
			private static string HashString(string str)
			{
				using (var sha = System.Security.Cryptography.MD5.Create())
				{
					byte[] strHash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(str));
					return Convert.ToBase64String(strHash);
				}
			}

			private void AssertLocal()
			{
				if (!IsLocal)
					throw new NotSupportedException("Cannot modify remote user");
			}

			/// <summary>
			/// Version and payload share one key: the first four characters are the version in hex
			/// and the rest is Base64.
			/// </summary>
			public void LoadSetup()
			{
				this.DataVersion = lobby.LoadUserVersion(this, Keys.UserSetupVersion);
				lobby.ReadUserData(Id, Keys.UserSetup, ref setup);
			}

			public void PushSetup()
			{
				AssertLocal();
				lobby.SetUserData(Keys.UserSetupVersion, DataVersion,  Keys.UserSetup, ref setup);
			}

			public void LoadMatchData()
			{
				this.MatchDataVersion = lobby.LoadUserVersion(this, Keys.UserMatchDataVersion);
				lobby.ReadUserData(Id, Keys.UserMatchData, ref currentMatchState);
			}

			public void PushMatchData()
			{
				AssertLocal();
				lobby.SetUserData(Keys.UserMatchDataVersion, MatchDataVersion, Keys.UserMatchData, ref currentMatchState);
			}

			public void LoadRequestData()
			{
				this.MatchRequestVersion = lobby.LoadUserVersion(this, Keys.UserMatchRequestVersion);
				lobby.ReadUserData(Id, Keys.UserMatchRequest, ref currentRequest);
			}

			public void PushRequestData()
			{
				AssertLocal();
				lobby.SetUserData(Keys.UserMatchRequestVersion, MatchRequestVersion, Keys.UserMatchRequest, ref currentRequest);
			}


			public void LoadBlockList()
			{
				this.BlockListVersion = lobby.LoadUserVersion(this, Keys.UserBlockListVersion);
				lobby.ReadUserData(Id, Keys.UserBlockList, ref blockList);
			}

			public void PushMessageList()
			{
				AssertLocal();
				var messages = Messages; // Need local because arg is ref data
				lobby.SetUserData(Keys.UserMessageListVersion, MessageListVersion, Keys.UserMessageList, ref messages);
			}

			public void LoadMessageList()
			{
				this.MessageListVersion = lobby.LoadUserVersion(this, Keys.UserMessageListVersion);
				var messages = Messages;
				lobby.ReadUserData(Id, Keys.UserMessageList, ref messages);
			}
		}

		#endregion



		// data 
		public struct BasicSettings
		{
			public String title;
			public String pass;
		}

		/// <summary>
		/// Shared by every WriteHex16 call; each call turns it into a new string before returning.
		/// </summary>
		private static Char[] HexBuf = new Char[4];

		/// <summary>
		/// Idle, Prepared and Loaded map to an empty string.
		/// </summary>
		public static string LocalStatusToString(LocalStatus localStatus)
		{
			string r = "";

			switch (localStatus)
			{
				case LocalStatus.Loading:
					r = Localization.loading;
					break;

				case LocalStatus.CharacterSelect:
					r = Localization.online_lobbies_in_character_select;
					break;

				case LocalStatus.StageSelect:
					r = Localization.stage_select_header;
					break;

				case LocalStatus.Ready:
					r = Localization.slot_ready;
					break;
			}

			return r;
		}

		

		#region Data access

		/// <summary>
		/// Each user version key equals its data key because the user version is the hex prefix of
		/// the same value, written by SetUserData and read by LoadUserVersion. Lobby-wide entries
		/// instead use a separate version key holding a decimal number.
		/// </summary>
		public static class Keys
		{
			// lobby data
			public const string LobbyVersion = "version";
			public const string LobbyVersionValue = "tvgame-20.1.0";
			public const string LobbyTitle = "title";
			public const string LobbyTitleVersion = "titleupd";
			public const string LobbyPassword = "pass";
			public const string LobbyUpdateTime = "lastactivity";
			public const string LobbyRulesVersion = "rulesupd";
			public const string LobbyRules = "rules";
			public const string LobbyMatchStateVersion = "matchstateupd";
			public const string LobbyMatchState = "matchstate";
			public const string LobbyMessageListVersion = "lreslistupd";
			public const string LobbyMessageList = "lreslist";
			public const string LobbyPrioData = "prio";
			public const string StartMode = "startmode";
			public const string LobbyMinRank = "minrank";
			public const string LobbyMaxRank = "maxrank";
			
			// user data
			public const string UserSetupVersion = "setup";
			public const string UserSetup = "setup";
			public const string UserMatchRequest = "matchreq";
			public const string UserMatchRequestVersion = "matchreq";
			public const string UserMatchDataVersion = "matchdata";
			public const string UserMatchData = "matchdata";
			public const string UserBlockListVersion = "blocklist";
			public const string UserBlockList = "blocklist";
			public const string UserMessageListVersion = "reslist";
			public const string UserMessageList = "reslist";
		}

		#region Utilities

		public static char[] characterHex = new char[]
		                                    {
		                                    	'0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
			                                    'a', 'b', 'c', 'd', 'e', 'f'
		                                    };

		/// <summary>
		/// Case-insensitive, matching what CharToHex accepts.
		/// </summary>
		private static bool ValidHex(char c)
		{
			c = Char.ToLower(c);
			if (c >= '0' && c <= '9') return true;
			if (c >= 'a' && c <= 'f') return true;
			return false;
		}

		/// <summary>
		/// Any character that is not a hex digit counts as 0.
		/// </summary>
		private static int CharToHex(char c)
		{
			c = Char.ToLower(c);
			if (c >= '0' && c <= '9') return c - '0';
			if (c >= 'a' && c <= 'f') return 10 + (c - 'a');
			return 0;
		}

		private static char HexToChar(int c)
		{
			if (c >= 0 && c <= 9) return (char)('0' + c);
			if (c >= 10 && c <= 15) return (char)('a' + (c - 10));
			return '0';
		}

		/// <summary>
		/// Reads the first four characters as big-endian hex digits without validating them, so
		/// "01ff" gives 1*256 + 15*16 + 15 = 511. Null or shorter strings give 0, and an invalid
		/// character counts as digit 0.
		/// </summary>
		private static ushort ReadHex16(string str)
		{
			if (str == null || str.Length < 4) return 0;
			return (ushort) (CharToHex(str[3]) + 
				(CharToHex(str[2]) << 4) + 
				(CharToHex(str[1]) << 8) + 
				(CharToHex(str[0]) << 12));
		}

		/// <summary>
		/// Rejects null, short or non-hex prefixes before decoding, so a failed read is told apart
		/// from a real version 0.
		/// </summary>
		private static bool TryReadHex16(string str, out ushort res)
		{
			if (str == null || str.Length < 4)
			{
				res = 0;
				return false;
			}

			for (int i = 0; i < 4; ++i)
			{
				if (!ValidHex(str[i]))
				{
					res = 0;
					return false;
				}
			}

			res = ReadHex16(str);
			return true;
		}

		/// <summary>
		/// Inverse of ReadHex16, always four lowercase digits: 511 gives "01ff" and 10 gives
		/// "000a".
		/// </summary>
		private static string WriteHex16(ushort v)
		{
			HexBuf[0] = HexToChar((v & 0xf000) >> 12);
			HexBuf[1] = HexToChar((v & 0xf00) >> 8);
			HexBuf[2] = HexToChar((v & 0xf0) >> 4);
			HexBuf[3] = HexToChar((v & 0xf));
			return new string(HexBuf);
		}

		#endregion

		/// <summary>
		/// An absent or short entry gives version 0.
		/// </summary>
		private ushort LoadUserVersion(RealUser user, string key)
		{
			var dat = lobby.GetUserData(user.Id, key);
			return ReadHex16(dat);
		}

		/// <summary>
		/// True only when a valid prefix exists and differs from the version last loaded, so users
		/// without that entry are never reloaded.
		/// </summary>
		private bool CheckUserVersion(RealUser user, string key, ushort current)
		{
			var dat = lobby.GetUserData(user.Id, key);
			ushort val;
			bool good = TryReadHex16(dat, out val);
			return good && val != current;
		}

		/// <summary>
		/// Lobby versions are decimal; a missing or unparsable entry yields 0, TryParse's failure
		/// value.
		/// </summary>
		private ushort LoadDataVersion(string key)
		{
			var data = lobby.GetLobbyData(key);
			ushort version;
			ushort.TryParse(data, out version);
			return version;
		}

		/// <summary>
		/// Same test as CheckUserVersion but for decimal lobby-wide versions.
		/// </summary>
		private bool CheckDataVersion(string key, ushort current)
		{
			var data = lobby.GetLobbyData(key);
			ushort version;
			bool good = ushort.TryParse(data, out version);
			return good && version != current;
		}
		

		/// <summary>
		/// Skips the four hex version characters before decoding; an empty entry leaves data
		/// untouched and returns false. Because data is passed by ref, struct fields such as
		/// currentRequest are updated in place.
		/// </summary>
		private bool ReadUserData<T>(IUser id, string key, ref T data) where T : IFastReadable
		{
			var dat = lobby.GetUserData(id, key);
			if (!String.IsNullOrEmpty(dat))
			{
				inStream.AssignBase64(dat.Substring(4));
				data.Read(inStream);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Lobby-wide entries carry no version prefix; the whole value is Base64.
		/// </summary>
		private bool ReadLobbyData<T>(string key, ref T data) where T : IFastReadable
		{
			var dat = lobby.GetLobbyData(key);
			if (!String.IsNullOrEmpty(dat))
			{
				inStream.AssignBase64(dat);
				data.Read(inStream);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Recomputed after every match state push; only a change in either flag is written.
		/// </summary>
		private void PushPrioData()
		{
			SearchPrioData prio = new SearchPrioData();
			prio.quickplay = (startMode & StartMode.Quickplay) != 0;
			prio.openMatches = matchState.HasOpenMatches();

			if (!prio.Equals(oldPrioData))
			{
				oldPrioData = prio;
				outStream.Clear();
				prio.Write(outStream);
				lobbyDataList.Add(new LobbyDataPair(Keys.LobbyPrioData, outStream.ToBase64String()));
				SignalDataFlush();
			}
		}

		#endregion


		#region Lobby manipulation

		/// <summary>
		/// Flushes at once rather than through dataFlushSignal, so each Set call sends its batch
		/// immediately.
		/// </summary>
		private void SignalDataFlush()
		{
			FlushAllData();
		}

		/// <summary>
		/// User writes go out first, then lobby writes with a last-activity stamp appended.
		/// Finishing with DataUpdated queues a Data pass, which re-reads the entries just written
		/// and moves the stored version numbers up to the published ones.
		/// </summary>
		private void FlushAllData()
		{
			if (lobbyUserDataList.Count > 0)
			{
				if (lobby != null)
					lobby.SetUserData(lobbyUserDataList);
				
				lobbyUserDataList.Clear();
			}

			if (lobbyDataList.Count > 0)
			{
				var time = OnlineLobby.CalcUpdateTime();
				lobbyDataList.Add(LobbyDataPair.Int(Keys.LobbyUpdateTime, time));
				
				lobby.SetLobbyData(lobbyDataList);

				lobbyDataList.Clear();
			}

			DataUpdated();
		}

		/// <summary>
		/// Convert.ToInt32 rounds the fractional seconds to the nearest whole second.
		/// </summary>
		public static int CalcUpdateTime()
		{
			return System.Convert.ToInt32((DateTime.UtcNow - UpdateEpoch).TotalSeconds);
		}

		/// <summary>
		/// The value is WriteHex16(version + 1) followed by the Base64 payload, so version 9 gives
		/// a value starting "000a"; the ushort cast makes 65535 wrap to "0000".
		/// </summary>
		private void SetUserData<T>(string versionKey, ushort version, string key, ref T data)
			where T : IFastWritable
		{
			outStream.Clear();
			data.Write(outStream);
			lobbyUserDataList.Add(
				new LobbyDataPair(key, WriteHex16((ushort)(version+1)) + outStream.ToBase64String()));
			SignalDataFlush();
		}

		/// <summary>
		/// Version key and payload go into the same pending batch, the version as version + 1.
		/// </summary>
		private void SetLobbyData<T>(string versionKey, ushort version, string key, ref T data) 
			where T : IFastWritable
		{
			outStream.Clear();
			data.Write(outStream);
			lobbyDataList.Add(LobbyDataPair.Int(versionKey, (ushort) (version+1)));
			lobbyDataList.Add(new LobbyDataPair(key, outStream.ToBase64String()));
			SignalDataFlush();
		}

		/// <summary>
		/// Same version bump, with already formed key/value pairs as the payload.
		/// </summary>
		private void SetLobbyData(string versionKey, ushort version, params LobbyDataPair[] values)
		{
			lobbyDataList.Add(LobbyDataPair.Int(versionKey, (ushort) (version+1)));
			foreach (var v in values)
			{
				lobbyDataList.Add(v);
			}
			SignalDataFlush();
		}

		#endregion


		/// <summary>
		/// Only the owner may publish rules; others get NotSupportedException.
		/// </summary>
		public void SetRules(MatchRules rules)
		{
			if (IsOwner)
			{
				PushRules(rules);
			}
			else
			{
				throw new NotSupportedException("Only lobby owner can set rules");
			}
		}

		public void SetLobbySettings(BasicSettings settings)
		{
			if (IsOwner)
			{
				PushBasics(settings);
			}
			else
			{
				throw new NotSupportedException("Only lobby owner can change settings");
			}
		}

		/// <summary>
		/// Refuses while the local user already has a match; the PendingMatch constructor publishes
		/// the request.
		/// </summary>
		public PendingMatch RequestMatch(MatchRequestParams args)
		{
			if (localUser.Match != null)
			{
				throw new Exception("LocalUser already has match, cancel first");
			}
			return new PendingMatch(args, this);
		}

		public PendingMatch RequestMatch(MatchRequestBuilder builder)
		{
			return RequestMatch(new MatchRequestParams(builder));
		}

		/// <summary>
		/// Starts from the lobby's current rules, so a Creating request carries them unless
		/// replaced.
		/// </summary>
		public MatchRequestBuilder MakeRequestBuilder()
		{
			return new MatchRequestBuilder().Rules(Rules);
		}

		public void GetCurrentUsers(List<User> result)
		{
			result.AddRange(currentUsers);
		}

		public void GetActiveMatches(List<Match> matches)
		{
			foreach (var m in knownMatches)
			{
				matches.Add(m.Value);
			}
		}
		
		private void MatchFinalized(OnlineMatch match)
		{
			if (OnMatchStarted != null)
				OnMatchStarted(match);
		}

		private void MatchEnded(OnlineMatch match)
		{
			if (OnMatchEnded != null)
				OnMatchEnded(match);
		}

		#region User management

		private void SignalUserUpdate(RealUser user)
		{
			updateUserSignal.Push(user);
		}

		/// <summary>
		/// Linear search comparing IUser references; null when the id is not a current user.
		/// </summary>
		private RealUser GetUser(IUser id)
		{
			foreach (RealUser u in currentUsers)
			{
				if (u.Id == id)
					return u;
			}
			return null;
		}

		/// <summary>
		/// Raises OnUserJoined only when the user had to be created.
		/// </summary>
		private RealUser GetOrAddUser(IUser id)
		{
			var user = GetUser(id);
			if (user == null)
			{
				user = AddUser(id);
				if (OnUserJoined != null)
					OnUserJoined(user);
			}
			return user;
		}

		/// <summary>
		/// Raises no event; callers decide whether to announce the user.
		/// </summary>
		private RealUser AddUser(IUser id)
		{
			var user = new RealUser(id, this, new OnlineBlockList());
			currentUsers.Add(user);
			return user;
		}

		#endregion

		#region MatchManager

		/// <summary>
		/// Creates and records an empty MatchData for an unknown id, so published state can be read
		/// into it.
		/// </summary>
		private MatchData GetMatchData(ushort id)
		{
			MatchData data;
			if (!knownMatchData.TryGetValue(id, out data))
				knownMatchData[id] = data = new MatchData(this, id);
			return data;
		}
		
		/// <summary>
		/// Dictionary.Add throws for an id already present, so this expects an id not yet known.
		/// </summary>
		private void RegisterMatchData(MatchData data)
		{
			knownMatchData.Add(data.id, data);
		}
		
		/// <summary>
		/// Creates the handle on first use and raises OnMatchOpened once per id.
		/// </summary>
		private Match GetMatch(MatchData data)
		{
			Match match;
			if (!knownMatches.TryGetValue(data.id, out match))
			{
				knownMatches[data.id] = match = new Match(this, data);
				if (OnMatchOpened != null) OnMatchOpened(match);
			}

			return match;
		}

		/// <summary>
		/// Clears the data first so its State reads Done, then removes the handle, raises
		/// OnMatchClosed and schedules Check, which detaches the handle and rejects a waiting Lock.
		/// </summary>
		private void ClearMatch(ushort id)
		{
			MatchData data;
			Match match;

			if (knownMatchData.TryGetValue(id, out data))
			{
				data.Cleanup();
				knownMatchData.Remove(id);
			}
			
			if (knownMatches.TryGetValue(id, out match))
			{
				knownMatches.Remove(id);
			}

			if (match != null)
			{
				if (OnMatchClosed != null)
					OnMatchClosed(match);

				match.StateUpdate();
			}
		}

		private void UpdateUserSetup(RealUser user)
		{
			user.LoadSetup();
			if (OnUserUpdate != null)
				OnUserUpdate(user);
		}

		private void UpdateUserMatchData(RealUser user)
		{
			user.LoadMatchData();
			if (OnUserUpdate != null)
				OnUserUpdate(user);
		}

		private void UpdateUserMatchRequest(RealUser user)
		{
			user.LoadRequestData();
			if (OnUserUpdate != null)
				OnUserUpdate(user);
		}

		/// <summary>
		/// -1 for no match, matching MatchIdForUser's convention.
		/// </summary>
		private static int matchid(Match m)
		{
			if (m == null) return -1;
			return m.MatchId;
		}

		/// <summary>
		/// Resolves the user's match from matchState and swaps CurrentMatch, then raises
		/// OnUserLeftMatch for the old handle before OnUserGotMatch for the new one.
		/// </summary>
		private void UserChangedMatch(RealUser user)
		{
			var oldMatch = user.CurrentMatch;
			Match newMatch = null;
			MatchData matchData;

			matchData = matchState.MatchForUser(user);
			if (matchData != null)
			{
				newMatch = GetMatch(matchData);
				user.CurrentMatch = newMatch;
			}
			else
			{
				user.CurrentMatch = null;
			}

			if (oldMatch == newMatch)
				Debug.LogWarning("User " + user.Id.UserId + " joined already joined match?? " + matchid(oldMatch) + " -> " + matchid(newMatch));

			// is local user, and has left, make sure to stay "left" so the slot removal doesn't take effect early
			if (user.IsLocal && user.MatchState.leftId != 0)
			{
				user.PostMatchState(new Match.StateData());
			}

			if (oldMatch != null && OnUserLeftMatch != null)
				OnUserLeftMatch(user, oldMatch);

			if (newMatch != null && OnUserGotMatch != null)
				OnUserGotMatch(user, newMatch);
		}

		/// <summary>
		/// Ids are gathered first because ClearMatch removes entries from knownMatchData, which
		/// cannot change while being enumerated.
		/// </summary>
		private void ClearRemovedMatches()
		{
			// Full clear of matches that we don't know anymore, fishy if still active
			List<ushort> removedData = null;
			foreach (var m in knownMatchData)
			{
				if (!matchState.HasMatch(m.Key))
				{
					if (removedData == null)
						removedData = new List<ushort>();
					removedData.Add(m.Key);
				}
			}

			if (removedData != null)
			{
				foreach (var id in removedData)
				{
					ClearMatch(id);
				}
			}
		}

		/// <summary>
		/// Reading into matchState replaces its match list and id counter; matches no longer listed
		/// are then torn down.
		/// </summary>
		private void UpdateMatchState()
		{
			this.currentMatchDataVersion = LoadDataVersion(Keys.LobbyMatchStateVersion);
			ReadLobbyData(Keys.LobbyMatchState, ref matchState);
			ClearRemovedMatches();
		}

		/// <summary>
		/// Publishes the whole match state with a version bump, then refreshes the priority flags.
		/// </summary>
		private void PushMatchState()
		{
			SetLobbyData<MatchState>(Keys.LobbyMatchStateVersion, currentMatchDataVersion, Keys.LobbyMatchState, ref matchState);
			PushPrioData();
		}

		/// <summary>
		/// Reads the published rules and version, then raises OnRulesUpdated.
		/// </summary>
		private void UpdateRules()
		{
			this.currentRulesVersion = LoadDataVersion(Keys.LobbyRulesVersion);
			ReadLobbyData(Keys.LobbyRules, ref currentRules);

			if (OnRulesUpdated != null)
				OnRulesUpdated();
		}

		private void PushRules(MatchRules newRules)
		{
			SetLobbyData(Keys.LobbyRulesVersion, currentRulesVersion, Keys.LobbyRules, ref newRules);
		}

		#endregion

		#region User-lobby message handle

		/// <summary>
		/// The message data byte is cast straight to JoinErrorMode.
		/// </summary>
		private void HandleUserMessage(User user, OnlineTransactions.Message msg)
		{
			switch (msg.msgType)
			{
				case (byte)MessageTypes.MatchJoinFailure:
					if (OnJoinFail != null)
						OnJoinFail(user, (JoinErrorMode) msg.msgData);
					break;
				default:
					Debug.LogWarning("Unknown message type: " + msg.msgType);
					break;
			}
		}

		private void HandleUserMessage(IUser userid, OnlineTransactions.Message msg)
		{
			var user = GetUser(userid);
			// GetUser returns null for an id that is no longer in currentUsers; such messages are
			// skipped.
			if (user != null && user.IsLocal)
			{
				// Handled only when MarkRead returns true; the local user's read list is then
				// published.
				if (user.Messages.MarkRead(msg.msgId))
				{
					HandleUserMessage(user, msg);
					user.PushMessageList();
				}
			}
		}

		/// <summary>
		/// Reloads the lobby message list, handles messages addressed to the local user, then lets
		/// each user's queue drop finished entries; only the local user republishes its list.
		/// </summary>
		private void UpdateMessages()
		{
			currentMessagesVersion = LoadDataVersion(Keys.LobbyMessageListVersion);
			ReadLobbyData(Keys.LobbyMessageList, ref messages);

			// Handle any messages we don't know about (all remote), regardless of whether or not we've read it earlier, in case the client crashed or the like
			messages.ForEachMessage<OnlineLobby>(
				(usr, msg, l) => l.HandleUserMessage(usr, msg), this);

			// Clear out read messages
			foreach (var u in currentUsers)
			{
				if (u.Messages.ClearFinished(u.Id, messages))
				{
					if (u.IsLocal)
						u.PushMessageList();
				}
			}
		}

		private void PushMessages()
		{
			SetLobbyData(Keys.LobbyMessageListVersion, currentMessagesVersion, Keys.LobbyMessageList, ref messages);
		}

		/// <summary>
		/// Used by the owner's matchmaker to report a failed request; the target user handles it
		/// when it reads the list in UpdateMessages.
		/// </summary>
		private void PushMessage(User user, byte msgType, byte msgData)
		{
			messages.PostMessage(user.Id, msgType, msgData);
			PushMessages();
		}

		/// <summary>
		/// Every client reloads the user's read list, but only the owner prunes the lobby list, so
		/// one client does the removal.
		/// </summary>
		private void UpdateUserMessageList(RealUser user)
		{
			user.LoadMessageList();

			if (IsOwner)
			{
				// Only do one clear update process, by lobby owner.
				if (messages.ClearReadMessages(user.Id, user.Messages.GetReadIds()))
				{
					PushMessages();
				}
			}
		}

		#endregion

		#region Basics management

		private void UpdateBasics()
		{
			this.currentBasicsVersion = LoadDataVersion(Keys.LobbyTitleVersion);
			this.currentBasics.title = lobby.GetLobbyData(Keys.LobbyTitle);
			this.currentBasics.pass = lobby.GetLobbyData(Keys.LobbyPassword);

			if (OnSettingsUpdated != null)
				OnSettingsUpdated();
		}

		/// <summary>
		/// currentBasics changes locally at once; the version bump lets other clients pick up the
		/// title and password.
		/// </summary>
		private void PushBasics(BasicSettings newBasics)
		{
			SetLobbyData(Keys.LobbyTitleVersion, currentBasicsVersion,
			             new LobbyDataPair(Keys.LobbyTitle, newBasics.title),
			             new LobbyDataPair(Keys.LobbyPassword, newBasics.pass));
			currentBasics = newBasics;
		}

		#endregion

		#region Change detection

		/// <summary>
		/// Each lobby-wide entry is re-read only when its published version differs, in the order
		/// match state, rules, title, messages.
		/// </summary>
		private void CheckLobbyState()
		{
			if (CheckDataVersion(Keys.LobbyMatchStateVersion, this.currentMatchDataVersion))
			{
				UpdateMatchState();
			}

			if (CheckDataVersion(Keys.LobbyRulesVersion, currentRulesVersion))
			{
				UpdateRules();
			}

			if (CheckDataVersion(Keys.LobbyTitleVersion, this.currentBasicsVersion))
			{
				UpdateBasics();
			}

			if (CheckDataVersion(Keys.LobbyMessageListVersion, this.currentMessagesVersion))
			{
				UpdateMessages();
			}
		}

		/// <summary>
		/// Checks every user before updating any, so the update step, which raises events, runs
		/// outside the enumeration of currentUsers. The list passed by ref is reused across
		/// successive calls and allocated only when a user first matches.
		/// </summary>
		private static void CheckUserState(OnlineLobby lobby, ref List<RealUser> list, 
		                                   Func<OnlineLobby, RealUser, bool> check, 
		                                   Action<OnlineLobby, RealUser> update)
		{
			if (list != null)
				list.Clear();

			foreach (var user in lobby.currentUsers)
			{
				if (check(lobby, user))
				{
					if (list == null)
						list = new List<RealUser>();

					list.Add(user);
				}
			}

			if (list != null && list.Count > 0)
			{
				foreach (var user in list)
					update(lobby, user);
			}
		}

		/// <summary>
		/// Match data and requests are reloaded before the membership check, and that check
		/// compares each user's handle with matchState, which CheckLobbyState has already
		/// refreshed.
		/// </summary>
		private void CheckUserState()
		{
			List<RealUser> updated = null;

			CheckUserState(this, ref updated,
			               (lby, u) => lby.CheckUserVersion(u, Keys.UserSetupVersion, u.DataVersion),
			               (lby, u) => lby.UpdateUserSetup(u));

			CheckUserState(this, ref updated,
			               (lby, u) => lby.CheckUserVersion(u, Keys.UserBlockListVersion, u.BlockListVersion),
			               (lby, u) => u.LoadBlockList());

			CheckUserState(this, ref updated,
			               (lby, u) => lby.CheckUserVersion(u, Keys.UserMatchDataVersion, u.MatchDataVersion),
			               (lby, u) => lby.UpdateUserMatchData(u));

			CheckUserState(this, ref updated,
			               (lby, u) => lby.CheckUserVersion(u, Keys.UserMatchRequestVersion, u.MatchRequestVersion),
			               (lby, u) => lby.UpdateUserMatchRequest(u));

			CheckUserState(this, ref updated,
			               (lby, u) =>
			               matchid(u.CurrentMatch) != lby.matchState.MatchIdForUser(u),
			               (lby, u) => lby.UserChangedMatch(u));

			CheckUserState(this, ref updated,
			               (l, u) => l.CheckUserVersion(u, Keys.UserMessageListVersion, u.MessageListVersion),
			               (l, u) => l.UpdateUserMessageList(u));
		}

		private void CheckTickMatches()
		{
			if (IsOwner)
				matchMaker.Tick();
		}

		/// <summary>
		/// Diffs lobby members against currentUsers. Departed users are removed and their messages
		/// dropped first, then they are taken out of every match and given left-match and left
		/// events, and the match state is republished if any match changed. New users are created
		/// up front but announced last.
		/// </summary>
		private void UpdateMembers()
		{
			List<RealUser> removedUsers = null;
			List<RealUser> addedUsers = null;

			getUsersList.Clear();
			lobby.GetMembers(getUsersList);

			foreach (var u in currentUsers)
			{
				if (!getUsersList.Contains(u.Id))
				{
					if (removedUsers == null) removedUsers = new List<RealUser>();
					removedUsers.Add(u);
				}
			}

			foreach (var id in getUsersList)
			{
				if (GetUser(id) == null)
				{
					if (addedUsers == null) addedUsers = new List<RealUser>();
					addedUsers.Add(AddUser(id));
				}
			}

			if (removedUsers != null)
			{
				// Add all info into lobby state
				bool flushMesages = false;
				foreach (var user in removedUsers)
				{
					currentUsers.Remove(user);
					user.Cleanup();
					if (messages.UserRemoved(user.Id))
						flushMesages = true;
				}

				if (flushMesages)
					PushMessages();
				
				// Then handle matches
				bool flushMatchState = false;
				foreach (var u in removedUsers)
				{
					flushMatchState |= matchState.UserLeft(u);
				}
				foreach (var u in removedUsers)
				{
					if (u.CurrentMatch != null)
					{
						Match disMatch = u.CurrentMatch;;
						u.CurrentMatch = null;
						if (OnUserLeftMatch != null)
							OnUserLeftMatch(u, disMatch);
					}
					if (OnUserLeft != null) OnUserLeft(u);
				}
				
				if (flushMatchState)
				{
					PushMatchState();
				}
			}

			if (addedUsers != null && OnUserJoined != null)
			{
				foreach (var u in addedUsers)
				{
					OnUserJoined(u);
				}
			}
		}

		private void UpdateData()
		{
			CheckLobbyState();
			CheckUserState();
		}

		private void UpdateOwner()
		{
			if (OnOwnerChange != null) OnOwnerChange(GetUser(lobby.Owner));
		}

		private void FlushUpdate(UpdateMode mode)
		{
			// any new users, old users leaving, owner leaving
			if ((mode & UpdateMode.UserList) != 0)
			{
				// this physically removes users from the userlist
				UpdateMembers();
			}

			// new state of other users
			// matching
			// matching state by userID (detecting lost users)
			if ((mode & UpdateMode.Data) != 0)
			{
				UpdateData();
			}

			// new lobby owner
			if ((mode & UpdateMode.Owner) != 0)
			{
				UpdateOwner();
			}

			// Runs on every flush, whatever the flags, so the owner re-evaluates matchmaking after
			// any change.
			CheckTickMatches();
		}

		private void FlushUsersUpdate(HashSet<RealUser> users)
		{
			foreach (var u in users)
			{
				if (OnUserUpdate != null) OnUserUpdate(u);
			}
		}

		private void DataUpdated()
		{
			updateSignal.Push(UpdateMode.Data);
		}

		private void MembersUpdated()
		{
			updateSignal.Push(UpdateMode.UserList);
		}

		private void OwnerChanged()
		{
			updateSignal.Push(UpdateMode.Owner);
		}

		/// <summary>
		/// Publishes through the user-data path under the block-list key, with the local user's
		/// last loaded version + 1.
		/// </summary>
		private void BlockListChanged(OnlineBlockList list)
		{
			SetUserData(Keys.UserBlockListVersion, localUser.BlockListVersion, Keys.UserBlockList, ref list);
		}

		#endregion

		#region Match making rules

		/// <summary>
		/// A user requests while the published mode is not None and no match lists them, so joining
		/// a match ends the request even before the user clears it.
		/// </summary>
		private bool UserRequestingMatch(RealUser user)
		{
			return user.MatchRequest.requestMode != Match.RequestMode.None &&
					matchState.MatchIdForUser(user) == -1;
		}

		/// <summary>
		/// Owner-only placement. Tick cleans open and locked matches, places requesters one at a
		/// time until a pass places nobody, drops Done matches and republishes if anything changed.
		/// The gather helpers return the shared matchList, so a returned list is valid only until
		/// the next gather call.
		/// </summary>
		private class Matchmaker
		{
			
			private OnlineLobby lobby;
			private MatchState matchState;

			private List<RealUser>        userList  = new List<RealUser>();
			private List<MatchData>       matchList = new List<MatchData>();

			public Matchmaker(OnlineLobby lobby)
			{
				this.lobby = lobby;
				this.matchState = lobby.matchState;
			}

			private List<RealUser> GatherRequesting()
			{
				userList.Clear();

				foreach (RealUser u in lobby.currentUsers)
				{
					if (lobby.UserRequestingMatch(u))
						userList.Add(u);
				}

				return userList;
			}

			/// <summary>
			/// Filters the open matches in place down to those ShouldJoin accepts for this user.
			/// </summary>
			private List<MatchData> GatherProspectiveMatches(RealUser forUser)
			{
				var matches = GatherActiveMatches(MatchActiveState.Open);

				int current = 0;
				int length = matches.Count;

				for (int i = 0; i < length; ++i)
				{
					var match = matches[i];
					JoinErrorMode mode;
					if (match.ShouldJoin(forUser, out mode))
					{
						matches[current++] = match;
					}
				}

				if (current != length)
				{
					matches.RemoveRange(current, length - current);
				}

				return matches;
			}

			/// <summary>
			/// Keeps a match if any of its players passes func; it filters in place and returns the
			/// same list object.
			/// </summary>
			private static List<MatchData> FilterMatchesOnPlayers(List<MatchData> matches, Func<RealUser, bool> func)
			{
				int current = 0;
				int length = matches.Count;

				for (int i = 0; i < length; ++i)
				{
					var match = matches[i];
					if (match.HasPlayer(func))
						matches[current++] = match;
				}

				if (current != length)
				{
					matches.RemoveRange(current, length - current);
				}

				return matches;
			}

			/// <summary>
			/// Prefers a match that contains the request's target user, otherwise the first
			/// prospect in list order; null when there are none.
			/// </summary>
			private MatchData GetBestMatch(List<MatchData> matches, RealUser user)
			{
				if (matches.Count == 0)
					return null;

				var targetuser = user.MatchRequest.user;
				if (targetuser != null)
				{
					foreach (var m in matches)
					{	
						if (m.HasUser(targetuser))
							return m;
					}
				}

				return matches[0];
			}

			/// <summary>
			/// Creating always opens a match with the request's rules. Recreating joins the open
			/// match whose baseId is the request's matchId, or opens one with that baseId.
			/// Spectating needs an open match with that id. Competitive joins the first prospect
			/// passing the count and rank filters, or opens a new match. Other modes join the given
			/// match if matchId is positive, else the best prospect, else a new match. Failures
			/// send a MatchJoinFailure message to the user.
			/// </summary>
			private bool HandleRequesting(RealUser user)
			{
				var mode = user.MatchRequest.requestMode;

				if (mode == Match.RequestMode.Creating)
				{
					return lobby.matchState.OpenMatch(user, user.MatchRequest.rules);
				}

				MatchData matchData;

				if (mode == Match.RequestMode.Recreating)
				{
					matchData = GatherBaseMatch((ushort) user.MatchRequest.matchId);
					if (matchData != null)
					{
						JoinErrorMode joinError;
						if (!matchData.ShouldJoin(user, out joinError))
						{
							lobby.PushMessage(user, (byte) MessageTypes.MatchJoinFailure, (byte) joinError);
							return false;
						}
						matchData.Join(user);
						return true;
					}
					else
					{
						// No match found, just recreate
						return lobby.matchState.RecreateMatch(user, (ushort) user.MatchRequest.matchId, user.MatchRequest.rules);
					}
				}

				if (mode == Match.RequestMode.Spectating)
				{
					matchData = GatherMatch((ushort) user.MatchRequest.matchId, MatchActiveState.Open);
					if (matchData != null)
					{
						JoinErrorMode joinError;
						if (!matchData.TrySpectate(user, out joinError))
						{
							lobby.PushMessage(user, (byte) MessageTypes.MatchJoinFailure, (byte) joinError);
							return false;
						}
						return true;
					}
					else
					{
						lobby.PushMessage(user, (byte) MessageTypes.MatchJoinFailure, (byte) JoinErrorMode.MatchNotFound);
						return false;
					}
				}

				if (mode == Match.RequestMode.Competitive)
				{
					var reqData = user.MatchRequest;
					var matches = GatherProspectiveMatches(user);

					int matchCnt = reqData.CompetitiveMatchCount;
					if (matchCnt != 0)
					{
						matches = FilterMatchesOnPlayers(matches, player =>
						                                          {
						                                          	int thisCnt;
						                                          	if (player.GetCompetitiveMatchCount(out thisCnt))
						                                          	{
						                                          		return thisCnt <= matchCnt;
						                                          	}
						                                          	return false;
						                                          });
					}
					
					uint rankDiff = (uint) reqData.CompetitiveRankDiff;
					long score;
					if (rankDiff != 0 && user.GetCompetitiveScore(out score))
					{
						matches = FilterMatchesOnPlayers(matches, player =>
						                                          {
						                                          	long thatScore;
						                                          	if (player.GetCompetitiveScore(out thatScore))
						                                          	{
						                                          		// Example: own score 1000 and rankDiff 150 keep a
						                                          		// match with a player at 1100 (difference 100) but
						                                          		// not one at 1200 (difference 200).
						                                          		return Mathf.Abs((int) (thatScore - score)) < rankDiff;
						                                          	}
						                                          	return false;
						                                          });
					}

					if (matches.Count > 0)
					{
						matches[0].Join(user);
						return true;
					}
					else
					{
						// With no suitable match a new one is opened with the lobby's current
						// rules, not the request's.
						lobby.matchState.OpenMatch(user);
						return true;
					}
				}
				
				// A positive matchId targets that open match; on failure the user gets a message
				// and no new match is opened.
				if (user.MatchRequest.matchId > 0)
				{
					matchData = GatherMatch((ushort) user.MatchRequest.matchId, MatchActiveState.Open);

					JoinErrorMode joinError = JoinErrorMode.None;
					if (matchData == null)
					{
						joinError = JoinErrorMode.MatchNotFound;
					}
					else
					{
						JoinErrorMode joinErrorReal;
						bool good = matchData.ShouldJoin(user, out joinErrorReal);
						if (!good)
						{
							joinError = joinErrorReal;
						}
					}

					if (joinError != JoinErrorMode.None)
					{
						lobby.PushMessage(user, (byte) MessageTypes.MatchJoinFailure, (byte) joinError);
						return false;
					}
				}
				else
				{
					var prospects = GatherProspectiveMatches(user);
					matchData = GetBestMatch(prospects, user);
				}

				if (matchData != null)
				{
					matchData.Join(user);
					return true;
				}
				else
				{
					if (lobby.matchState.OpenMatch(user))
					{
						return true;
					}

					return false;
				}
			}


			/// <summary>
			/// Stops at the first successful placement so the requester list and match lists are
			/// rebuilt before the next; Tick repeats this until a pass places nobody.
			/// </summary>
			private bool HandleRequestingUsers()
			{
				var users = GatherRequesting();
				foreach (var u in users)
				{
					if (HandleRequesting(u))
						return true;
				}
				return false;
			}

			private List<MatchData> GatherActiveMatches(MatchActiveState state = MatchActiveState.Open)
			{
				matchList.Clear();
				matchState.GatherActiveMatches(matchList, state);
				return matchList;
			}

			private MatchData GatherMatch(ushort matchId, MatchActiveState state = MatchActiveState.Open)
			{
				foreach (var m in GatherActiveMatches(state))
				{
					if (m.id == matchId) return m;
				}

				return null;
			}

			private MatchData GatherBaseMatch(ushort baseId)
			{
				foreach (var m in GatherActiveMatches(MatchActiveState.Open))
				{
					if (m.baseId == baseId) return m;
				}

				return null;
			}

			private List<MatchData> GatherLockedMatches()
			{
				matchList.Clear();
				matchState.GatherLockedMatched(matchList);
				return matchList;
			}

			/// <summary>
			/// Removes users who published leftId, locks the match once every seat is taken and
			/// locked, and closes it when empty; true means the state changed.
			/// </summary>
			private bool HandleMatch(MatchData match)
			{
				bool r = false;

				r |= match.ClearLeftPlayers();

				if (match.state != MatchActiveState.Locked && match.AllLocked())
				{
					match.SetLocked(); r = true;
				}

				if (match.NumPlayers == 0)
				{
					r |= match.SetClosed();
				}

				return r;
			}

			/// <summary>
			/// Locked matches only lose departed players and close when empty; nobody joins them.
			/// </summary>
			private bool HandleLockedMatched(MatchData match)
			{
				bool r = false;

				r |= match.ClearLeftPlayers();

				if (match.NumPlayers == 0)
				{
					r |= match.SetClosed();
				}

				return r;
			}

			/// <summary>
			/// Cleanup passes come before placement, so seats freed by departed players are
			/// available to requesters in the same tick.
			/// </summary>
			public void Tick()
			{
				bool changed = false;

				foreach (var m in GatherActiveMatches(MatchActiveState.Open))
				{
					changed |= HandleMatch(m);
				}

				foreach (var m in GatherLockedMatches())
				{
					changed |= HandleLockedMatched(m);
				}

				while (HandleRequestingUsers())
				{
					changed = true;
				}

				changed |= matchState.ClearInactiveMatches() != 0;

				if (changed)
				{
					lobby.PushMatchState();
				}
			}


		}

		#endregion
	}
}
