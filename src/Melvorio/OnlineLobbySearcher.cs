/*
 * Finds, joins and creates online lobbies through the SlapNetwork client. SearchModeBuilder and
 * StartParamsBuilder collect options that are frozen into SearchMode and StartParams; their
 * Subclass methods derive variants by merging entries with the same key. SearchMode.Apply writes
 * filters into one reusable search-params object, and StartParams.Apply stamps data onto a new
 * lobby. Both add a version string extended by the searcher's exclusive id, so searches only match
 * lobbies started with the same id. Network results are moved back to the Unity thread before
 * being wrapped in OnlineLobby, and JoinBestOrStart tries up to three joins before starting its
 * own lobby.
 */
using System;
using System.Collections.Generic;
using Quatevik.Async;
using SlapNetwork;
using UnityEngine;

namespace Melvorio
{
    public class OnlineLobbySearcher
    {
        /// <summary>
        /// Snapshot of one listed lobby's full data, read once at construction; it keeps its
        /// searcher so Join can reuse that searcher's client and lobby setup.
        /// </summary>
        public class LobbyResult
        {
            private const string DEFAULT_LOBBY_NAME_KEY = "online_lobbies_player_name_lobby";

            private OnlineLobbySearcher searcher;
            private ILobbyId lobbyId;

            /// <summary>
            /// Every key/value pair the lobby advertised; a duplicate key keeps the last value
            /// seen.
            /// </summary>
            private Dictionary<string, string> allData;

            public string Id => lobbyId.Id;
            public string Version { get; private set; }
            public int MaxMembers { get; private set; }
            public int CurrMembers { get; private set; }
            public string Title { get; private set; }
            /// <summary>
            /// Example: if the localized text yields "Boss's Lobby", the "s's" test matches and
            /// every "'s" becomes "'", giving "Boss' Lobby".
            /// </summary>
            public string LocalizedTitle
            {
                get
                {
                    var locName = string.Format(Localization.GetText(DEFAULT_LOBBY_NAME_KEY), Title);
                    if (locName.Contains("s's"))
                    {
                        locName = locName.Replace("'s", "'");
                    }
                    return locName;
                }
            }
            /// <summary>
            /// Zero when the lobby has no "prio" data, otherwise 10 for open matches plus 2 for
            /// quickplay, so the range is 0 to 12.
            /// </summary>
            public int SearchPrio { get; private set; }
            public string Password { get; private set; }
            /// <summary>
            /// A lobby counts as closed only if its "pass" value has non-whitespace text.
            /// </summary>
            public bool IsClosed => !string.IsNullOrWhiteSpace(Password);
            /// <summary>
            /// Version is always assigned in the constructor, so this never sees null.
            /// </summary>
            public bool IsCompetitive => Version.Contains("comp");

            public LobbyResult(OnlineLobbySearcher searcher, ILobbyId id, LobbyExtData data)
            {
                this.searcher = searcher;
                lobbyId = id;

                // Sized to the incoming pair count to avoid regrowth while copying.
                allData = new Dictionary<string, string>(data.lobbyData.Count);
                foreach (var pair in data.lobbyData)
                {
                    allData[pair.key] = pair.value;
                }

                Title = GetData("title");
                MaxMembers = data.maxMembers;
                CurrMembers = data.members.Count;

                if (allData.TryGetValue("prio", out string dataStr))
                {
                    // The "prio" value is Base64 text holding a serialized SearchPrioData, decoded
                    // and read here. Example: openMatches true and quickplay false give 10.
                    var str = FastInStream.FromBase64(dataStr);
                    var prioData = new OnlineLobby.SearchPrioData();
                    prioData.Read(str);
                    SearchPrio = (prioData.openMatches ? 10 : 0) + (prioData.quickplay ? 2 : 0);
                }

                if (allData.TryGetValue("pass", out string pass))
                {
                    Password = pass;
                }

                // Lobbies that do not advertise a version are treated as having the base version
                // string.
                if (allData.TryGetValue("version", out string ver))
                {
                    Version = ver;
                }
                else
                {
                    Version = "tvgame-20.1.0";
                }
            }
            /// <summary>
            /// Returns null for a missing key, so Title is null when the lobby has no "title".
            /// </summary>
            public string GetData(string key)
            {
                allData.TryGetValue(key, out string result);
                return result;
            }
            /// <summary>
            /// Joins on the network side, hops to the Unity thread, then wraps the lobby.
            /// CreateLobby gets no StartParams, so the searcher's custom rules or the defaults
            /// apply.
            /// </summary>
            public Job<OnlineLobby> Join()
            {
                return searcher.client.JoinLobby(lobbyId, new SlapNetwork.LobbyJoinParams()).Then(lobby =>
                {
                    return SlapNet.PushToUnityThread(0).Then((_) => { return searcher.CreateLobby(lobby, null); });
                });
            }
        }

        /// <summary>
        /// Mutable options for a SearchMode. Each call sets a field and returns a copy of the
        /// struct, so chains must use the returned value. Copies share any list created before
        /// them, so filters added later show up in those copies too.
        /// </summary>
        public struct SearchModeBuilder
        {
            public List<StringFilter> strings;
            public List<NumFilter> nums;
            public List<Sorting> sortings;

            public string password;
            /// <summary>
            /// Zero means "no slot filter" both here and when a SearchMode is subclassed.
            /// </summary>
            public int openSlots;
            public bool ignorePassword;
            /// <summary>
            /// Set by IgnorePassword so an explicit false can override an inherited true; a plain
            /// bool could not tell "unset" from false.
            /// </summary>
            public bool ignoreSet;

            public SearchModeBuilder Password(string pwd)
            {
                password = pwd;
                return this;
            }
            public SearchModeBuilder StringFilter(string key, string value, SlapNetwork.LobbySearchParams.StringComparison comp)
            {
                if (strings == null)
                {
                    strings = new List<StringFilter>();
                }
                strings.Add(new StringFilter(key, value, comp));
                return this;
            }
            public SearchModeBuilder NumberFilter(string key, int value, SlapNetwork.LobbySearchParams.NumComparison comp)
            {
                if (nums == null)
                {
                    nums = new List<NumFilter>();
                }
                nums.Add(new NumFilter(key, value, comp));
                return this;
            }
            public SearchModeBuilder Sorting(string byKey, bool sortDesc)
            {
                if (sortings == null)
                {
                    sortings = new List<Sorting>();
                }
                sortings.Add(new Sorting() { key = byKey, desc = sortDesc });
                return this;
            }
            public SearchModeBuilder Slots(int slots)
            {
                openSlots = slots;
                return this;
            }
            public SearchModeBuilder IgnorePassword(bool ignore)
            {
                ignorePassword = ignore;
                ignoreSet = true;
                return this;
            }

            /// <summary>
            /// Shortcut to start a chain with one string filter.
            /// </summary>
            public static SearchModeBuilder String(string key, string value, SlapNetwork.LobbySearchParams.StringComparison comp)
            {
                return new SearchModeBuilder().StringFilter(key, value, comp);
            }
            public static SearchModeBuilder Number(string key, int value, SlapNetwork.LobbySearchParams.NumComparison comp)
            {
                return new SearchModeBuilder().NumberFilter(key, value, comp);
            }
        }

        public struct StringFilter
        {
            public string key;
            public string value;
            public SlapNetwork.LobbySearchParams.StringComparison comp;

            public StringFilter(string key, string value, SlapNetwork.LobbySearchParams.StringComparison comp)
            {
                this.key = key;
                this.value = value;
                this.comp = comp;
            }
        }
        public struct NumFilter
        {
            public string key;
            public int value;
            public SlapNetwork.LobbySearchParams.NumComparison comp;

            public NumFilter(string key, int value, SlapNetwork.LobbySearchParams.NumComparison comp)
            {
                this.key = key;
                this.value = value;
                this.comp = comp;
            }
        }
        /// <summary>
        /// Immutable set of search filters built from a SearchModeBuilder. It copies the builder's
        /// lists, so later builder calls cannot change it.
        /// </summary>
        public class SearchMode
        {
            List<StringFilter> stringFilters = new List<StringFilter>();
            List<NumFilter> numFilters = new List<NumFilter>();
            List<Sorting> sortings = new List<Sorting>();

            private string password;
            private int openSlots;
            private bool ignorePassword;

            /// <summary>
            /// Every search caps results at 32; no method changes this.
            /// </summary>
            private int maxResults = 32;

            public SearchMode(SearchModeBuilder builder)
            {
                if (builder.strings != null)
                {
                    stringFilters = new List<StringFilter>(builder.strings);
                }
                else
                {
                    stringFilters = new List<StringFilter>();
                }
                if (builder.nums != null)
                {
                    numFilters = new List<NumFilter>(builder.nums);
                }
                else
                {
                    numFilters = new List<NumFilter>();
                }
                if (builder.sortings != null)
                {
                    sortings = new List<Sorting>(builder.sortings);
                }
                else
                {
                    sortings = new List<Sorting>();
                }
                password = builder.password;
                openSlots = builder.openSlots;
                ignorePassword = builder.ignorePassword;
            }
            private SearchMode(SearchMode other)
            {
                stringFilters = new List<StringFilter>(other.stringFilters);
                numFilters = new List<NumFilter>(other.numFilters);
                sortings = new List<Sorting>(other.sortings);
                password = other.password;
                openSlots = other.openSlots;
                ignorePassword = other.ignorePassword;
            }

            /// <summary>
            /// Returns a new mode and leaves this one untouched. Filters with a matching key are
            /// replaced and new keys are appended. Example: base [mode=a] plus update [mode=b, x=1]
            /// gives [mode=b, x=1]. Sortings are always appended, even when they repeat.
            /// </summary>
            public SearchMode Subclass(SearchModeBuilder update)
            {
                var mode = new SearchMode(this);
                if (update.strings != null && update.strings.Count > 0)
                {
                    mode.stringFilters = Combine(mode.stringFilters, update.strings,
                        (a, v) => a.key == v.key);
                }
                if (update.nums != null && update.nums.Count > 0)
                {
                    mode.numFilters = Combine(mode.numFilters, update.nums,
                        (a, v) => a.key == v.key);
                }
                if (update.sortings != null && update.sortings.Count > 0)
                {
                    mode.sortings.AddRange(update.sortings);
                }
                // A null password keeps the inherited one, but an empty string overrides it.
                if (update.password != null)
                {
                    mode.password = update.password;
                }
                if (update.openSlots != default(int))
                {
                    mode.openSlots = update.openSlots;
                }
                if (update.ignoreSet)
                {
                    mode.ignorePassword = update.ignorePassword;
                }
                return mode;
            }

            /// <summary>
            /// Clears first because the searcher reuses one params object for every search;
            /// otherwise filters from the previous search would pile up.
            /// </summary>
            public void Apply(ILobbySearchParams args, string exclusiveId = null)
            {
                args.Clear();

                foreach (var strFilter in stringFilters)
                {
                    args.AddStringFilter(strFilter.key, strFilter.value, strFilter.comp);
                }
                foreach (var numFilter in numFilters)
                {
                    args.AddIntFilter(numFilter.key, numFilter.value, numFilter.comp);
                }
                foreach (var sorting in sortings)
                {
                    args.AddSorting(sorting.key, sorting.desc);
                }

                // Example: exclusive id "abc" gives the filter version == "tvgame-20.1.0-abc", so
                // only lobbies started with the same id match.
                string version = "tvgame-20.1.0";
                if (!string.IsNullOrWhiteSpace(exclusiveId))
                {
                    version += "-" + exclusiveId;
                }
                args.AddStringFilter("version", version, LobbySearchParams.StringComparison.Equal);
                // Unless ignored, a "pass" equality filter is always added; with no password it
                // filters on an empty value.
                if (!ignorePassword)
                {
                    if (!string.IsNullOrWhiteSpace(password))
                    {
                        args.AddStringFilter("pass", password, LobbySearchParams.StringComparison.Equal);
                    }
                    else
                    {
                        args.AddStringFilter("pass", string.Empty, LobbySearchParams.StringComparison.Equal);
                    }
                }
                // Zero skips the minimum-slots filter entirely.
                if (openSlots != default(int))
                {
                    args.SetMinimumSlotsFilter(openSlots);
                }

                args.SetMaxResults(maxResults);
            }
        }

        public struct Sorting
        {
            public string key;
            public bool desc;
        }
        /// <summary>
        /// Immutable settings for starting a lobby. It carries the lobby data pairs, the member cap
        /// and optional match rules.
        /// </summary>
        public class StartParams
        {
            List<LobbyDataPair> props = new List<LobbyDataPair>();
            private int maxMembers;

            private OnlineLobby.MatchRules customRules;
            private bool hasCustomRules;

            public StartParams(StartParamsBuilder data)
            {
                maxMembers = data.maxMembers;
                if (data.props != null)
                {
                    props = new List<LobbyDataPair>(data.props);
                }
                else
                {
                    props = new List<LobbyDataPair>();
                }
                // Version, password and title are appended after the builder's own props, so they
                // end up at the end of the list.
                props.Add(new LobbyDataPair("version", "tvgame-20.1.0"));
                if (!string.IsNullOrWhiteSpace(data.password))
                {
                    props.Add(new SlapNetwork.LobbyDataPair("pass", data.password));
                }
                if (!string.IsNullOrWhiteSpace(data.title))
                {
                    props.Add(new SlapNetwork.LobbyDataPair("title", data.title));
                }
                if (data.hasCustomRules)
                {
                    customRules = data.customRules;
                    hasCustomRules = true;
                }
            }
            private StartParams(StartParams other)
            {
                props = new List<LobbyDataPair>(other.props);
                maxMembers = other.maxMembers;
                customRules = other.customRules;
                hasCustomRules = other.hasCustomRules;
            }

            /// <summary>
            /// Like SearchMode.Subclass: props with a matching key are replaced and others
            /// appended. A zero maxMembers keeps the inherited value, and rules are only overridden
            /// when the update sets them.
            /// </summary>
            public StartParams Subclass(StartParamsBuilder update)
            {
                var mode = new StartParams(this);
                if (update.props != null && update.props.Count > 0)
                {
                    mode.props = Combine(mode.props, update.props,
                        (a, v) => a.key == v.key);
                }
                if (update.maxMembers != default(int))
                {
                    mode.maxMembers = update.maxMembers;
                }
                if (update.hasCustomRules)
                {
                    mode.hasCustomRules = true;
                    mode.customRules = update.customRules;
                }
                return mode;
            }

            /// <summary>
            /// Replaces the first "version" pair in place or appends one. The element is written
            /// back so the change lands in the list even when the pair type is a value type.
            /// </summary>
            private static void SetVersion(List<LobbyDataPair> props, string version)
            {
                for (int i = 0; i < props.Count; i++)
                {
                    var prop = props[i];
                    if (prop.key == "version")
                    {
                        prop.value = version;
                        props[i] = prop;
                        return;
                    }
                }
                props.Add(new LobbyDataPair("version", version));
            }
            /// <summary>
            /// Returns an empty string rather than null for a missing key, so open lobbies get an
            /// empty password.
            /// </summary>
            private string GetProp(string key)
            {
                for (int i = 0; i < props.Count; i++)
                {
                    var prop = props[i];
                    if (prop.key == key)
                    {
                        return prop.value;
                    }
                }
                return string.Empty;
            }

            /// <summary>
            /// Fills the parameters needed before the lobby exists: password and member cap. The
            /// cap is cast to short, so 12 from BaseLobby passes through unchanged.
            /// </summary>
            public void Apply(ref LobbyStartParams args)
            {
                args.password = GetProp("pass");
                args.maxMembers = (short)maxMembers;
            }
            /// <summary>
            /// Runs after the lobby is created. It works on a copy so the stored props keep the
            /// plain version string. It also adds a fresh "lastactivity" stamp each call.
            /// </summary>
            public void Apply(ILobby res, string exclusiveId)
            {
                var startProps = new List<LobbyDataPair>(props);
                string version = "tvgame-20.1.0";
                if (!string.IsNullOrWhiteSpace(exclusiveId))
                {
                    version += "-" + exclusiveId;
                }
                SetVersion(startProps, version);
                startProps.Add(LobbyDataPair.Int("lastactivity", OnlineLobby.CalcUpdateTime()));
                res.SetLobbyData(startProps);
            }

            /// <summary>
            /// Returns false and the default rules when none were set, so CreateLobby can fall back
            /// to the searcher's rules.
            /// </summary>
            public bool GetCustomRules(out OnlineLobby.MatchRules rules)
            {
                if (hasCustomRules)
                {
                    rules = customRules;
                    return true;
                }
                rules = OnlineLobby.MatchRules.Default;
                return false;
            }
        }
        /// <summary>
        /// Mutable input for StartParams; like SearchModeBuilder, each call returns a struct copy
        /// that must be used.
        /// </summary>
        public struct StartParamsBuilder
        {
            public List<LobbyDataPair> props;
            public int maxMembers;
            public string password;
            public string title;

            public OnlineLobby.MatchRules customRules;
            /// <summary>
            /// Flags that customRules was set explicitly, because MatchRules alone cannot signal
            /// "unset".
            /// </summary>
            public bool hasCustomRules;

            public StartParamsBuilder MaxMembers(int num)
            {
                maxMembers = num;
                return this;
            }
            public StartParamsBuilder Prop(string key, string value)
            {
                if (props == null)
                {
                    props = new List<LobbyDataPair>();
                }
                props.Add(new SlapNetwork.LobbyDataPair(key, value));
                return this;
            }
            public StartParamsBuilder Password(string pwd)
            {
                password = pwd;
                return this;
            }
            public StartParamsBuilder Title(string title)
            {
                this.title = title;
                return this;
            }
            public StartParamsBuilder Rules(OnlineLobby.MatchRules rules)
            {
                hasCustomRules = true;
                customRules = rules;
                return this;
            }
        }

        private IClient client;
        /// <summary>
        /// Created once per searcher and reused by every SearchLobbies call; SearchMode.Apply
        /// clears it first.
        /// </summary>
        private ILobbySearchParams searchParams;

        private OnlineConnections onlineConns;
        private OnlineBlockList blocks;

        /// <summary>
        /// Optional suffix appended to the version string in both searches and lobby data, which
        /// limits matching to the same id.
        /// </summary>
        private string exclusiveId;

        private OnlineLobby.MatchRules customRules;
        private bool hasCustomRules;

        private OnlineRankingSystem.IRankingInfo rankingInfo;

        /// <summary>
        /// Linear search with a caller-supplied equality test; returns -1 when nothing matches.
        /// </summary>
        private static int IndexOf<T>(List<T> a, T v, Func<T, T, bool> comp)
        {
            for (int i = 0; i < a.Count; i++)
            {
                if (comp(a[i], v))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Merges b into a copy of a: each item of b replaces the first matching item or is
        /// appended. Example: a=[k1=x], b=[k1=y, k2=z] gives [k1=y, k2=z]. Neither input list is
        /// modified.
        /// </summary>
        private static List<T> Combine<T>(List<T> a, List<T> b, Func<T, T, bool> comp)
        {
            var outList = new List<T>(a);
            foreach (var v in b)
            {
                int foundIdx = IndexOf(outList, v, comp);
                if (foundIdx == -1)
                {
                    outList.Add(v);
                }
                else
                {
                    outList[foundIdx] = v;
                }
            }
            return outList;
        }

        public OnlineLobbySearcher(IClient client, OnlineConnections conns, OnlineBlockList blocks)
        {
            this.client = client;
            this.searchParams = client.CreateLobbySearchParams();
            this.onlineConns = conns;
            this.blocks = blocks;
        }

        /// <summary>
        /// Asks for each listed lobby's full data, since the list entry alone does not carry the
        /// key/value pairs LobbyResult reads.
        /// </summary>
        private Job<LobbyResult> GetResult(LobbyListResult res)
        {
            return res.lobbyId.RequestFullData().Then(data =>
            {
                return new LobbyResult(this, res.lobbyId, data);
            });
        }
        /// <summary>
        /// Starts one full-data request per listed lobby and combines them, keeping the listing
        /// order, into a single job for the array.
        /// </summary>
        private Job<LobbyResult[]> GetResults(List<LobbyListResult> res)
        {
            var jobs = new List<Job<LobbyResult>>(res.Count);
            foreach (var raw in res)
            {
                jobs.Add(GetResult(raw));
            }
            return Job.All(jobs);
        }

        public void SetExclusiveId(string id)
        {
            exclusiveId = id;
        }
        public void ClearExclusiveId()
        {
            SetExclusiveId(null);
        }
        /// <summary>
        /// Chains ids with "-". Example: "a" then "b" gives "a-b", so the version becomes
        /// "tvgame-20.1.0-a-b".
        /// </summary>
        public void AddExclusiveId(string id)
        {
            if (string.IsNullOrWhiteSpace(exclusiveId))
            {
                exclusiveId = id;
                return;
            }
            exclusiveId += "-" + id;
        }
        public bool HasExclusiveId()
        {
            return !string.IsNullOrWhiteSpace(exclusiveId);
        }

        public void SetCustomRules(OnlineLobby.MatchRules rules)
        {
            customRules = rules;
            hasCustomRules = true;
        }
        /// <summary>
        /// Only the flag is reset; the old rules value stays but is no longer used.
        /// </summary>
        public void ClearCustomRules()
        {
            hasCustomRules = false;
        }

        public void SetRankingInfo(OnlineRankingSystem.IRankingInfo info)
        {
            rankingInfo = info;
        }
        public bool HasRankingInfo()
        {
            return rankingInfo != null;
        }


        /// <summary>
        /// Writes the mode into the shared params object, lists lobbies, fetches each one's full
        /// data, then delivers the array on the Unity thread.
        /// </summary>
        public Job<LobbyResult[]> SearchLobbies(SearchMode mode)
        {
            mode.Apply(searchParams, exclusiveId);
            return client.ListLobbies(searchParams).Then<LobbyResult[]>(GetResults).Then(r => SlapNet.PushToUnityThread(r));
        }

        /// <summary>
        /// Rule precedence: StartParams rules, then the searcher's custom rules, then the defaults.
        /// If setup throws, the error is logged and the lobby is left, and only after leaving does
        /// the job reject with the original error.
        /// </summary>
        private Job<OnlineLobby> CreateLobby(ILobby lobby, StartParams mode)
        {
            try
            {
                OnlineLobby.MatchRules rules = OnlineLobby.MatchRules.Default;
                if (mode != null && mode.GetCustomRules(out var rulesFromMode))
                {
                    rules = rulesFromMode;
                }
                else if (hasCustomRules)
                {
                    rules = customRules;
                }
                var outLobby = new OnlineLobby(client, lobby, onlineConns, blocks, rules);
                // Ranking info is attached and the lobby registered only when SetRankingInfo
                // supplied one.
                if (rankingInfo != null)
                {
                    outLobby.RankingInfo = rankingInfo;
                    rankingInfo.RegisterLobby(outLobby);
                }
                return Job.Resolved(outLobby);
            }
            catch (Exception err)
            {
                Debug.LogError("Error setting up lobby: " + err.Message);
                return lobby.Leave().Then((res) =>
                {
                    return Job<OnlineLobby>.Rejected(err);
                });
            }
        }
        /// <summary>
        /// The lobby cannot exist before the client call, so settings go in two passes: password
        /// and cap beforehand, then version and the other data once the lobby exists. Failures are
        /// also delivered on the Unity thread.
        /// </summary>
        public Job<OnlineLobby> StartLobby(StartParams mode)
        {
            var modeArgs = default(LobbyStartParams);
            mode.Apply(ref modeArgs);
            return client.StartLobby(modeArgs).Then(lobby =>
            {
                mode.Apply(lobby, exclusiveId);
                return SlapNet.PushToUnityThread(0).Then((_) => { return CreateLobby(lobby, mode); });
            }, (err) =>
            {
                return SlapNet.FailOnUnityThread<OnlineLobby>(err);
            });
        }

        /// <summary>
        /// Expects results sorted by descending SearchPrio and non-empty, which both callers
        /// ensure. It counts the leading run that shares the top priority and picks one at random.
        /// Example: priorities [12,12,10,0] give top=2, and Random.Range(0,2) returns index 0 or 1.
        /// </summary>
        LobbyResult GetBest(LobbyResult[] results)
        {
            int top = 0;
            int prio = results[0].SearchPrio;
            top = 1;
            for (; top < results.Length; top++)
            {
                if (results[top].SearchPrio != prio) break;
            }
            return results[UnityEngine.Random.Range(0, top)];
        }
        /// <summary>
        /// Tries one join per remaining attempt; when the count reaches zero it starts a new lobby
        /// instead. Example: with five results that all fail, three joins are tried and then a
        /// lobby is started.
        /// </summary>
        Job<OnlineLobby> TryJoinOrStart(LobbyResult[] results, StartParams startMode, int attempts)
        {
            if (attempts == 0)
            {
                return StartLobby(startMode);
            }
            var best = GetBest(results);
            return best.Join().Then(l => SlapNet.PushToUnityThread(l), (err) =>
            {
                Debug.LogWarning("Error joining lobby: " + err.Message);
                // With no other candidate left, falls back to starting a lobby instead of retrying
                // on an empty array.
                if (results.Length == 1)
                {
                    return StartLobby(startMode);
                }
                // Drops the failed lobby by reference and keeps the rest in order, so the
                // descending sort GetBest relies on still holds.
                var newResults = new LobbyResult[results.Length - 1];
                int newIdx = 0;
                for (int i = 0; i < results.Length; i++)
                {
                    if (results[i] != best)
                    {
                        newResults[newIdx++] = results[i];
                    }
                }
                return TryJoinOrStart(newResults, startMode, attempts - 1);
            });
        }
        public Job<OnlineLobby> JoinBestOrStart(SearchMode searchMode, StartParams startMode)
        {
            return SearchLobbies(searchMode).Then((res) =>
            {
                if (res.Length > 0)
                {
                    // Sorts by descending priority; subtraction cannot overflow because priorities
                    // are at most 12.
                    Array.Sort(res, (a, b) => { return b.SearchPrio - a.SearchPrio; });
                    return TryJoinOrStart(res, startMode, 3);
                }
                else
                {
                    return StartLobby(startMode);
                }
            });
        }
        /// <summary>
        /// Copies the id, rules and ranking settings. The constructor gives the clone its own
        /// search-params object, so the two searchers do not clear each other's filters.
        /// </summary>
        public OnlineLobbySearcher Clone()
        {
            var clone = new OnlineLobbySearcher(client, onlineConns, blocks);
            clone.exclusiveId = exclusiveId;
            clone.customRules = customRules;
            clone.hasCustomRules = hasCustomRules;
            clone.rankingInfo = rankingInfo;
            return clone;
        }

        /// <summary>
        /// No extra filters, but Apply still adds the version filter and an empty "pass" filter.
        /// </summary>
        public static SearchMode SearchModeAll = new SearchMode(new SearchModeBuilder());
        /// <summary>
        /// Depends on SearchModeAll above, which static field initializers set first because they
        /// run in textual order.
        /// </summary>
        public static SearchMode SearchModeAllIgnorePass = SearchModeAll.Subclass(new SearchModeBuilder().IgnorePassword(true));
        public static SearchMode SearchModeSpecific(string password)
        {
            var builder = new OnlineLobbySearcher.SearchModeBuilder().Password(password);
            return new OnlineLobbySearcher.SearchMode(builder);
        }

        /// <summary>
        /// Member cap is 12, and the start mode is stored as its integer value in text form under
        /// "startmode".
        /// </summary>
        public static StartParamsBuilder BaseLobby(string title, OnlineLobby.StartMode mode)
        {
            return new StartParamsBuilder().MaxMembers(12).Title(title).Prop("startmode", ((int)mode).ToString());
        }
        public static StartParams DefaultStartMode(string title, OnlineLobby.StartMode mode = OnlineLobby.StartMode.None)
        {
            return new OnlineLobbySearcher.StartParams(BaseLobby(title, mode));
        }
        /// <summary>
        /// Same base lobby with a "pass" entry; a blank pass is skipped, so the lobby stays open.
        /// </summary>
        public static StartParams DefaultClosedLobby(string title, string pass, OnlineLobby.StartMode mode = OnlineLobby.StartMode.None)
        {
            return new OnlineLobbySearcher.StartParams(BaseLobby(title, mode).Password(pass));
        }
    }
}
