/*
 * Keeps a player's own ranking score and match count, plus a table of the best scores seen from
 * lobby members, in two binary files. Request resolves the user id and names the per-user file
 * after its hash, and Load reads both files inside a job before handing the Info back on the Unity
 * thread. While a lobby is registered, members' published score data goes through DoUpdateScore.
 * Any change sorts and trims the table and sets signals that save both files and raise
 * OnScoreUpdate. A lobby owner also publishes the members' minimum and maximum competitive score.
 */
using FileSystem;
using Quatevik.Async;
using Melvorio.Online;
using Photon.Pun;
using SlapNetwork;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Melvorio.Online.Impl
{
    /// <summary>
    /// The constructor below expects an asset of this type at the Resources path
    /// Ranking/LocalRankingData.
    /// </summary>
    [CreateAssetMenu(fileName = "LocalRankingSystemData", menuName = "ScriptableObjects/LocalRankingSystemData")]
    public class LocalRankingSystemData : ScriptableObject
    {
        [SerializeField]
        private OnlineRankingSystem.SystemData _data = OnlineRankingSystem.SystemData.Default;
        public OnlineRankingSystem.SystemData Data { get { return _data; } }
    }

    public class LocalRankingSystem : IRankingSystem
    {
        private IFilesystem mFs;
        private string mMainFilename;
        /// <summary>
        /// Resources.Load returns null when no asset is at the path, and Info reads Data from this
        /// for startScore and SystemData.
        /// </summary>
        private LocalRankingSystemData mSystemData;

        /// <summary>
        /// MD5 over the UTF-8 bytes, always 16 bytes, used both to name per-user files and to stamp
        /// stored scores for CompareHash.
        /// </summary>
        private static byte[] HashString(string data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
            }
        }

        /// <summary>
        /// Base64 turns a 16-byte MD5 into a 24-character string, used in the per-user file name.
        /// </summary>
        private static string BytesToString(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public LocalRankingSystem(IFilesystem fs)
        {
            mFs = fs;
            mMainFilename = "rankings.dat";
            mSystemData = Resources.Load<LocalRankingSystemData>("Ranking/LocalRankingData");
        }

        /// <summary>
        /// Per-user ranking session owning the cached scores, both file paths and the signals;
        /// Close stops the signals and detaches from any lobby.
        /// </summary>
        private class Info : OnlineRankingSystem.IRankingInfo
        {
            private LocalRankingSystemData mRankingData;
            private IFilesystem mFs;
            private string mLocalFile;
            private string mMainFile;
            /// <summary>
            /// Appended to every hashed string, so table entries written under another key fail
            /// CompareHash on read.
            /// </summary>
            private string mVersionKey;
            private OnlinePump.ISignal mSaveSignal;
            /// <summary>
            /// Created only in RegisterLobby and nulled in UnregisterLobby, so it exists only while
            /// a lobby is attached.
            /// </summary>
            private OnlinePump.ISignal mQuerySignal;
            private OnlinePump.ISignal mPushSignal;
            private OnlineLobby mLobby;
            private ILobby mBaseLobby;

            public long OwnScore
            {
                get;
                private set;
            }

            public int MatchCount
            {
                get;
                private set;
            }

            /// <summary>
            /// ScoresUpdated sorts this highest first and trims it to MaxScoreCount; DoUpdateScore
            /// may append one entry past that until ScoresUpdated runs.
            /// </summary>
            private List<OnlineRankingSystem.ScoreData> mBestScores = new List<OnlineRankingSystem.ScoreData>();
            /// <summary>
            /// Last score and match count seen per user hash, including users outside the table, so
            /// DoUpdateScore can skip unchanged reports.
            /// </summary>
            private Dictionary<string, Data> mKnownScores = new Dictionary<string, Data>();
            /// <summary>
            /// One reusable buffer; GetWriter clears it, so each writer must call ToArray before
            /// the next GetWriter call.
            /// </summary>
            private FastOutStream mWriter = new FastOutStream(32);
            /// <summary>
            /// Copies from the top of the table; e.g. a 5-slot array with 12 stored scores receives
            /// the best 5 and returns 5.
            /// </summary>
            public int GetBestScores(OnlineRankingSystem.ScoreData[] result)
            {
                int count = Mathf.Min(result.Length, mBestScores.Count);
                for(int i = 0; i < count; i++)
                {
                    result[i] = mBestScores[i];
                }
                return count;
            }
            public OnlineRankingSystem.SystemData SystemData
            {
                get
                {
                    return mRankingData.Data;
                }
            }

            public event Action OnScoreUpdate;

            public Info(IUser localUser, IFilesystem fs, LocalRankingSystemData data, string localFile, string mainFile, string versionKey)
            {
                mRankingData = data;
                mFs = fs;
                mLocalFile = localFile;
                mMainFile = mainFile;
                mVersionKey = versionKey;
                // Other methods request a save or a notification by calling Set on these signals
                // rather than calling Flush or PushEvents directly.
                mSaveSignal = OnlinePump.GetSignal(Flush);
                mPushSignal = OnlinePump.GetSignal(PushEvents);
            }

            /// <summary>
            /// Reads the local and top-score files inside a job, then hands this object back on the
            /// Unity thread.
            /// </summary>
            public Job<OnlineRankingSystem.IRankingInfo> Load()
            {
                return JobRunner.RunJob<OnlineRankingSystem.IRankingInfo>(() => {
                    ReadLocalScore();
                    ReadMainScore();
                    return SlapNet.PushToUnityThread<OnlineRankingSystem.IRankingInfo>(this);
                });
            }

            /// <summary>
            /// The local file is written first; the main file takes the shared writer only after
            /// the local bytes have been produced.
            /// </summary>
            private void Flush()
            {
                WriteLocalScore();
                WriteMainScore();
            }

            /// <summary>
            /// Rereads every member's published data and runs one sort, trim and save for all
            /// changes rather than one per user.
            /// </summary>
            private void QueryLobby()
            {
                bool scoresUpdated = false;

                foreach (var user in GetUserList())
                {
                    string scoreStr = mBaseLobby.GetUserData(user.Id, ScoreKey);
                    string matchCountStr = mBaseLobby.GetUserData(user.Id, MatchCountKey);
                    long score;
                    int matchCount;

                    // Users missing either key or holding non-numeric text are skipped;
                    // int.TryParse fails on null, so a missing match count skips the user too.
                    if (!string.IsNullOrEmpty(scoreStr) && long.TryParse(scoreStr, out score) && int.TryParse(matchCountStr, out matchCount))
                    {
                        scoresUpdated |= DoUpdateScore(user, score, matchCount);
                    }
                }

                if(scoresUpdated)
                {
                    ScoresUpdated();
                }
            }

            private void PushEvents()
            {
                if(OnScoreUpdate != null)
                {
                    OnScoreUpdate();
                }
            }
            
            private FastOutStream GetWriter()
            {
                mWriter.Clear();
                return mWriter;
            }

            /// <summary>
            /// Layout is ushort version, variable-length score, hash bytes, then an Int32 match
            /// count from version 3 on. Older files leave MatchCount at 0, and the hash is read
            /// only to move past it. Without a file the score starts at startScore from the
            /// settings asset.
            /// </summary>
            private void ReadLocalScore()
            {
                if (mFs.Exists(mLocalFile))
                {
                    var stream = new FastInStream(mFs.ReadFileBytes(mLocalFile), 0, 0);
                    var version = stream.ReadUInt16();
                    var score = stream.ReadVariableInt64();
                    var hash = stream.ReadByteArray();
                    if (version >= 3)
                    {
                        MatchCount = stream.ReadInt32();
                    }
                    OwnScore = score;
                
                } else
                {
                    OwnScore = mRankingData.Data.startScore;
                }
            }

            private void WriteLocalScore()
            {
                var writer = GetWriter();
                // Version 4 matches FileVersion, so the match count field is always written.
                writer.Write((ushort)4);
                writer.WriteVariableInt64(OwnScore);
                // The hash input is the decimal score text followed by mVersionKey; e.g. a score
                // of 1500 hashes "1500" plus the key.
                var hash = HashString(OwnScore.ToString() + mVersionKey);
                writer.WriteByteArray(hash, 0, hash.Length);
                writer.Write(MatchCount);
                mFs.WriteFileBytes(mLocalFile, writer.ToArray());
            }

            const ushort FileVersion = 4;
            /// <summary>
            /// Lobby user-data keys, written by PushCurrentData and read by QueryLobby and
            /// GatherUserInfo.
            /// </summary>
            const string ScoreKey = "rankscore";
            const string MatchCountKey = "rankmatches";
            const int MaxScoreCount = 20;
            private struct Data
            {
                public long score;
                public int matchCount;
                
                public Data(long score, int matchCount)
                {
                    this.score = score;
                    this.matchCount = matchCount;
                }
            }

            /// <summary>
            /// Layout is ushort version and a variable-length entry count, then per entry name,
            /// platform, user hash, score, Int32 match count (version 4 and up) and hash. An entry
            /// whose hash fails is still fully read, so later entries stay aligned, but it is
            /// dropped. Without a file the empty initial table stays.
            /// </summary>
            private void ReadMainScore()
            {
                if(mFs.Exists(mMainFile))
                {
                    var stream = new FastInStream(mFs.ReadFileBytes(mMainFile), 0, 0);
                    var version = stream.ReadUInt16();
                    var count = stream.ReadVariableUInt32();
                    var list = new List<OnlineRankingSystem.ScoreData>((int)count);
                    for(int i = 0; i < count; i++)
                    {
                        var name = stream.ReadUtf8();
                        var platform = stream.ReadAscii();
                        var userhash = stream.ReadAscii();
                        var score = stream.ReadVariableInt64();
                        int matchCount = 0;
                        if(version >= 4)
                        {
                            matchCount = stream.ReadInt32();
                        }
                        var hash = stream.ReadByteArray();

                        // The match count is not in the hashed text, so only name, platform, user
                        // hash and score are checked.
                        if (CompareHash(name + platform + userhash + score.ToString() + mVersionKey, hash))
                        {
                            list.Add(new OnlineRankingSystem.ScoreData(name, platform, userhash, score, matchCount));
                            mKnownScores[userhash] = new Data(score, matchCount);
                        }
                    }
                    mBestScores = list;
                }
            }

            private void WriteMainScore()
            {
                var writer = GetWriter();
                writer.Write((ushort)4);
                writer.WriteVariableUInt32((uint)mBestScores.Count);
                foreach(var score in mBestScores)
                {
                    // Same concatenation order as the check in ReadMainScore; changing either side
                    // drops every stored entry on the next load.
                    var hash = HashString(score.username + score.platform + score.userhash + score.score.ToString() + mVersionKey);
                    writer.WriteUtf8(score.username);
                    writer.WriteAscii(score.platform);
                    writer.WriteAscii(score.userhash);
                    writer.WriteVariableInt64(score.score);
                    writer.Write(score.matchCount);
                    writer.WriteByteArray(hash, 0, hash.Length);
                }
                mFs.WriteFileBytes(mMainFile, writer.ToArray());
            }

            /// <summary>
            /// Compares the MD5 of data with the stored hash byte by byte; a length mismatch fails
            /// at once.
            /// </summary>
            private static bool CompareHash(string data, byte[] hash)
            {
                var compare = HashString(data);
                if(compare.Length != hash.Length)
                {
                    return false;
                }
                for(int i = 0; i < hash.Length; i++)
                {
                    if(compare[i] != hash[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            private List<OnlineLobby.User> userList = new List<OnlineLobby.User>();

            /// <summary>
            /// Returns the shared list, cleared and refilled on each call, so an earlier result
            /// changes on the next call; without a lobby it is empty.
            /// </summary>
            private List<OnlineLobby.User> GetUserList()
            {
                userList.Clear();
                if (mLobby != null)
                {
                    mLobby.GetCurrentUsers(userList);
                }
                return userList;
            }

            /// <summary>
            /// Sorts highest score first, removes entries past MaxScoreCount, requests a save, then
            /// requests the OnScoreUpdate notification.
            /// </summary>
            private void ScoresUpdated()
            {
                mBestScores.Sort((a, b) => (int)(b.score - a.score));
                while (mBestScores.Count > MaxScoreCount) {
                    mBestScores.RemoveAt(mBestScores.Count - 1);
                }
                mSaveSignal.Set();
                if(mPushSignal != null)
                {
                    mPushSignal.Set();
                }
            }

            /// <summary>
            /// Returns true when the table changed. A user already listed is updated in place
            /// whatever the new score. Otherwise a newcomer is appended only if it beats the lowest
            /// listed score. Example: with 20 entries and a lowest of 800, a report of 900 makes 21
            /// entries until ScoresUpdated drops the 800, and a report of 800 is not added.
            /// </summary>
            private bool DoUpdateScore(OnlineLobby.User user, long score, int matchCount)
            {
                var melvorio = user.Melvorio;
                var uid = user.UserHash;
                if (string.IsNullOrEmpty(uid))
                {
                    Debug.LogWarning("Empty user hash");
                    return false;
                }
                Data oldData;
                if (mKnownScores.TryGetValue(uid, out oldData))
                {
                    if (score == oldData.score && matchCount == oldData.matchCount)
                    {
                        return false;
                    }
                }
                // Recorded before the table check, so GetScoreForUser sees the value even when it
                // does not reach the table.
                mKnownScores[uid] = new Data(score, matchCount);
                var platform = user.Platform;
                // minScore is the table's lowest score only once the loop ends without finding
                // uid.
                var minScore = long.MaxValue;
                for (int i = 0; i < mBestScores.Count; i++)
                {
                    var iter = mBestScores[i];
                    if (iter.userhash == uid)
                    {
                        iter.score = score;
                        iter.matchCount = matchCount;
                        iter.username = melvorio;
                        iter.platform = platform;
                        // Assigned back so the edit reaches the list even when ScoreData is a
                        // struct.
                        mBestScores[i] = iter;
                        return true;
                    } else
                    {
                        if(iter.score < minScore)
                        {
                            minScore = iter.score;
                        }
                    }
                }
                // Apart from an empty table, a newcomer must beat the lowest score, even when the
                // table holds fewer than MaxScoreCount entries.
                if (mBestScores.Count == 0 || score > minScore) {
                    mBestScores.Add(new OnlineRankingSystem.ScoreData(melvorio, platform, uid, score, matchCount));
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Single-user path used on join; QueryLobby instead batches DoUpdateScore calls before
            /// one ScoresUpdated.
            /// </summary>
            private void UpdateScore(OnlineLobby.User user, long score, int matchCount)
            {
                if(DoUpdateScore(user, score, matchCount))
                {
                    ScoresUpdated();
                }
            }

            /// <summary>
            /// Publishes own score and match count as lobby user data; nothing is sent without a
            /// lobby.
            /// </summary>
            private void PushCurrentData()
            {
                if(mBaseLobby != null)
                {
                    List<LobbyDataPair> pairs = new List<LobbyDataPair>();
                    pairs.Add(new LobbyDataPair(ScoreKey, OwnScore.ToString()));
                    pairs.Add(new LobbyDataPair(MatchCountKey, MatchCount.ToString()));
                    mBaseLobby.SetUserData(pairs);
                }
            }

            /// <summary>
            /// Each call counts as one finished match: the score changes by add, which may be
            /// negative, and MatchCount rises by one. Then a save is requested and the new values
            /// are published.
            /// </summary>
            public void IncrementOwnScore(long add) {
                OwnScore += add;
                MatchCount++;
                mSaveSignal.Set();
                PushCurrentData();
            }

            /// <summary>
            /// The local user reads OwnScore. Others come from mKnownScores and give false with a
            /// score of 0 for an empty hash or a user not seen yet.
            /// </summary>
            public bool GetScoreForUser(OnlineLobby.User user, out long score)
            {
                if (user.IsLocal)
                {
                    score = OwnScore;
                    return true;
                }
                var userHash = user.UserHash;
                if (string.IsNullOrEmpty(userHash))
                {
                    score = 0;
                    return false;
                }
                Data data;
                if (mKnownScores.TryGetValue(userHash, out data))
                {
                    score = data.score;
                    return true;
                }
                score = 0;
                return false;
            }

            public bool GetMatchCountForUser(OnlineLobby.User user, out int count)
            {
                if (user.IsLocal)
                {
                    count = MatchCount;
                    return true;
                }
                var userHash = user.UserHash;
                if (string.IsNullOrEmpty(userHash))
                {
                    count = 0;
                    return false;
                }
                Data data;
                if (mKnownScores.TryGetValue(userHash, out data))
                {
                    count = data.matchCount;
                    return true;
                }
                count = 0;
                return false;
            }

            /// <summary>
            /// Join handler: ranks are refreshed first, then a non-local member's published data is
            /// read at once instead of waiting for a data update.
            /// </summary>
            private void GatherUserInfo(OnlineLobby.User user)
            {
                UpdateLobbyRanks();
                if (user.IsLocal)
                {
                    return;
                }
                if (string.IsNullOrEmpty(user.UserHash))
                {
                    return;
                }
                var scoreStr = mLobby.BaseLobby.GetUserData(user.Id, ScoreKey);
                var matchStr = mLobby.BaseLobby.GetUserData(user.Id, MatchCountKey);
                long score;
                int matchCount;

                if (!string.IsNullOrEmpty(scoreStr) && long.TryParse(scoreStr, out score) && int.TryParse(matchStr, out matchCount))
                {
                    UpdateScore(user, score, matchCount);
                }
            }

            private void UserLeft(OnlineLobby.User user)
            {
                UpdateLobbyRanks();
            }

            /// <summary>
            /// Only sets the query signal; the reread happens in QueryLobby.
            /// </summary>
            private void GotLobbyData()
            {
                mQuerySignal.Set();
            }

            /// <summary>
            /// Handlers and the query signal are released before the references are cleared.
            /// </summary>
            private void LobbyClosed()
            {
                UnregisterLobby(mLobby, mBaseLobby);
                mLobby = null;
                mBaseLobby = null;
            }

            /// <summary>
            /// Replaces any earlier lobby. mLobby must be set before UpdateLobbyRanks, which
            /// dereferences it. The query signal is set once so current members are read without
            /// waiting for a change.
            /// </summary>
            public void RegisterLobby(OnlineLobby lobby)
            {
                if (mLobby != null)
                {
                    UnregisterLobby(mLobby, mBaseLobby);
                }
                mLobby = lobby;
                mBaseLobby = lobby.BaseLobby;
                lobby.OnUserJoined += GatherUserInfo;
                lobby.OnUserLeft += UserLeft;
                lobby.OnLobbyClosed += LobbyClosed;
                mBaseLobby.OnDataUpdated += GotLobbyData;
                mQuerySignal = OnlinePump.GetSignal(QueryLobby);
                mQuerySignal.Set();
                PushCurrentData();
                UpdateLobbyRanks();
            }

            /// <summary>
            /// Removes the handlers added in RegisterLobby, then stops and discards the query
            /// signal.
            /// </summary>
            private void UnregisterLobby(OnlineLobby lobby, ILobby baseLobby)
            {
                lobby.OnUserJoined -= GatherUserInfo;
                lobby.OnUserLeft -= UserLeft;
                lobby.OnLobbyClosed -= LobbyClosed;
                baseLobby.OnDataUpdated -= GotLobbyData;
                mQuerySignal.Stop();
                mQuerySignal = null;
            }

            /// <summary>
            /// Missing or non-numeric lobby data counts as 0.
            /// </summary>
            private static long ParseLong(string str)
            {
                long outVal;
                if (long.TryParse(str, out outVal))
                {
                    return outVal;
                }
                return 0;
            }

            /// <summary>
            /// Only the lobby owner computes the lowest and highest competitive score among
            /// members. minrank and maxrank are written only when they differ from what the lobby
            /// holds. Example: members at 1200, 900 and 1500 give 900 and 1500, and nothing is sent
            /// if the lobby already has those values.
            /// </summary>
            private void UpdateLobbyRanks()
            {
                if(!mLobby.IsOwner)
                {
                    return;
                }
                var users = GetUserList();
                if (users.Count > 0)
                {
                    long rankMin;
                    // The first member seeds both bounds whatever GetCompetitiveScore returns;
                    // later members count only when it returns true.
                    users[0].GetCompetitiveScore(out rankMin);
                    long rankMax = rankMin;
                    for (int i = 1; i < users.Count; i++)
                    {
                        long myScore;
                        if (users[i].GetCompetitiveScore(out myScore)) {
                            if (myScore < rankMin)
                            {
                                rankMin = myScore;
                            }
                            if (myScore > rankMax)
                            {
                                rankMax = myScore;
                            }
                        }
                    }
                    var lastRangeMin = ParseLong(mLobby.BaseLobby.GetLobbyData("minrank"));
                    var lastRangeMax = ParseLong(mLobby.BaseLobby.GetLobbyData("maxrank"));
                    if (lastRangeMin != rankMin || lastRangeMax != rankMax)
                    {
                        var lobby = mLobby.BaseLobby;
                        List<LobbyDataPair> pairs = new List<LobbyDataPair>();
                        pairs.Add(new LobbyDataPair("minrank", rankMin.ToString()));
                        pairs.Add(new LobbyDataPair("maxrank", rankMax.ToString()));
                        lobby.SetLobbyData(pairs);
                    }
                }
            }

            /// <summary>
            /// Stops both long-lived signals and detaches from any registered lobby.
            /// </summary>
            public void Close()
            {
                mSaveSignal.Stop();
                mPushSignal.Stop();
                if(mLobby != null)
                {
                    UnregisterLobby(mLobby, mBaseLobby);
                    mLobby = null;
                    mBaseLobby = null;
                }
            }
        }

        /// <summary>
        /// Resolves the full user id, then names the per-user file rank_ plus the Base64 MD5 of
        /// that id plus .dat; the main table file is shared.
        /// </summary>
        public Job<OnlineRankingSystem.IRankingInfo> Request(IUser localUser)
        {
            return localUser.GetFullUserId().Then<OnlineRankingSystem.IRankingInfo>(uid => {
                var localFile = "rank_" + BytesToString(HashString(uid)) + ".dat";
                // The literal is the version key mixed into every hash; with another key, stored
                // table entries fail verification.
                var info = new Info(localUser, mFs, mSystemData, localFile, mMainFilename, "tvgame-20.1.0");
                return info.Load();
            });
        }
    }

}
