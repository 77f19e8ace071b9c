using System;
using System.Collections.Generic;
using UnityEngine;
using SlapNetwork.Impl;
using Quatevik.Async;

namespace Melvorio
{

/// <summary>
/// Handles lobby search and creation. Also lets you join a lobby and syncs the lobby info.
/// </summary>
public class SlapNetLobbyListings
{
    /// <summary>
    /// Holds search filters and lets you source in new values for when you start a seach. This
    /// is passed to the SlapNet interface via Apply, so shouldn't change between
    /// after it's called.
    /// </summary>
    public class LobbySearch
    {
        // Sets the minimum number of available lobby slots to filter
        public int slotsAvailable;

        // Whether you want to search for lobbies close or far away,
        // or just everywhere
        public SlapNetwork.LobbySearchParams.DistanceMode distance;

        public class StringFilter
        {
            public string key;
            public string value;
            public SlapNetwork.LobbySearchParams.StringComparison comparison;
        }

        public class IntFilter
        {
            public string key;
            public int value;
            public SlapNetwork.LobbySearchParams.NumComparison comparison;
        }

        // defines a filter for integer near value. This is used to sort
        // the results, rather than actually filtering the list
        public class IntNearFilter
        {
            public string key;

            // Near this integer
            public int near;
        }

        // makes a string filter
        public void AddStringFilter(string key, string value, SlapNetwork.LobbySearchParams.StringComparison comparison = SlapNetwork.LobbySearchParams.StringComparison.Equal)
        {
            StringFilter sf = new StringFilter();
            sf.key = key;
            sf.value = value;
            sf.comparison = comparison;
            stringfilters.Add(sf);
        }

        // makes an integer filter
        public void AddIntFilter(string key, int value, SlapNetwork.LobbySearchParams.NumComparison comparison = SlapNetwork.LobbySearchParams.NumComparison.Equal)
        {
            IntFilter fi = new IntFilter();
            fi.key = key;
            fi.value = value;
            fi.comparison = comparison;
            intfilters.Add(fi);
        }

        // make an "IntNear" filter. It doesn't filter the list; rather, the results
        // are sorted around this number.
        public void AddIntNearFilter(string key, int near)
        {
            IntNearFilter nearf = new IntNearFilter();
            nearf.key = key;
            nearf.near = near;
            intnearfilters.Add(nearf);
        }

        // All the currently chained filters
        public List<StringFilter> stringfilters = new List<StringFilter>();
        public List<IntFilter> intfilters = new List<IntFilter>();
        public List<IntNearFilter> intnearfilters = new List<IntNearFilter>();

        // All the users who must be in the lobby in order to show up in the search
        public List<SlapNetwork.IUser> compatibleMembers = new List<SlapNetwork.IUser>();

        // The maximum number of lobbies to search for
        public int resultCount = NUM_RESULTS_DEFAULT;

        SlapNetwork.IClient netClient;
        public LobbySearch(SlapNetwork.IClient client)
        {
            netClient = client;
        }

        // Clears all the filters to have a fresh start
        public void Reset()
        {
            stringfilters.Clear();
            intfilters.Clear();
            intnearfilters.Clear();
            slotsAvailable = 0;
            distance = SlapNetwork.LobbySearchParams.DistanceMode.Global;

            compatibleMembers.Clear();
            resultCount = NUM_RESULTS_DEFAULT;
        }

        // Builds up and returns a searchparams from the filters
        public SlapNetwork.ILobbySearchParams Apply()
        {
            // A fresh params object is built on every call, so adding filters after Apply has no
            // effect on params already handed out.
            SlapNetwork.ILobbySearchParams newParams = netClient.CreateLobbySearchParams();
            foreach(StringFilter sf in stringfilters)
                newParams.AddStringFilter(sf.key, sf.value, sf.comparison);

            foreach(IntFilter fi in intfilters)
                newParams.AddIntFilter(fi.key, fi.value, fi.comparison);

            // The false passed here is the same for every near filter; these entries change the
            // order of results, not which lobbies are kept.
            foreach(IntNearFilter nearf in intnearfilters)
                newParams.AddSorting(nearf.key, nearf.near, false);

            // Zero or less leaves the minimum-slots filter off, so Reset's value of 0 means no
            // slot restriction.
            if(slotsAvailable > 0)
                newParams.SetMinimumSlotsFilter(slotsAvailable);

            // Global is the reset default and is treated as no distance filter, so it is never
            // passed to SetDistanceFilter.
            if(distance != SlapNetwork.LobbySearchParams.DistanceMode.Global)
                newParams.SetDistanceFilter(distance);

            // sets maximum number of results
            newParams.SetMaxResults(resultCount);

            return newParams;
        }

    }

    // A single lobby. Maintains the last known data and is synced with the LobbyMember if possible
    // The list is synced with the last known lobby data gathered from the search
    public class Lobby
    {
        // this is the actual lobby. It can be null if the lobby hasn't
        // been joined yet
        public SlapNetwork.ILobby lobby;

        // This is the id of the lobby. This is passed into the lobby when
        // we join, so it can be copied from the data
        public SlapNetwork.ILobbyId lobbyId;

        // Whether this lobby was found by a search
        public bool exists;

        // This is the keyvalue data for the lobby. The lobby can be null, so this is basically
        // a snapshot at the time the lobby was found. The OnLobbyDataUpdated callback
        // on the lobbies instance is called when the lobby data is updated, and you
        // you can then refresh by calling BuildData, which will update this.
        public Dictionary<string,string> data = new Dictionary<string, string>();

        public Lobby(SlapNetwork.ILobby lobby, SlapNetLobbyListings lobbies)
        {
            this.lobbies = lobbies;
            this.lobby = lobby;
            // The id is copied from the live lobby so that lookups by id work the same for joined
            // lobbies and for search results.
            this.lobbyId = lobby.LobbyId;

            // Add the callbacks
            lobby.OnDataUpdated += GotData;
            lobby.OnMembersUpdated += GotMember;
            lobby.OnGotChat += GotChat;
        }

        // Makes the lobby from search data
        public Lobby(SlapNetwork.ILobbyId lobbyId, SlapNetwork.LobbyExtData? extData, SlapNetLobbyListings lobbies)
        {
            this.lobbies = lobbies;
            this.lobbyId = lobbyId;
            this.lobby = null;
            this.extData = extData;
        }

        /// <summary>
        /// Only the constructor that takes a live lobby subscribes to events, so for search-built
        /// lobbies the lobby field is null and there is nothing to remove.
        /// </summary>
        public void ClearCallbacks()
        {
            if(lobby != null)
            {
                lobby.OnDataUpdated -= GotData;
                lobby.OnMembersUpdated -= GotMember;
                lobby.OnGotChat -= GotChat;
            }
        }

        // called when ther lobby data changes, if this is the joined lobby.
        void GotData()
        {
            // The network events may fire off the Unity thread, so rebuilding data and notifying
            // the listings is marshalled onto it.
            SlapNetwork.SlapNet.RunOnUnityThread(() => {
                BuildData();
                lobbies.OnLobbyDataUpdate(this);
            });
        }

        // called when lobby members change, if this is the joined lobby.
        void GotMember()
        {
            SlapNetwork.SlapNet.RunOnUnityThread(() => {
                lobbies.OnLobbyMembersUpdate(this);
            });
        }

        // Called when a message is recieved in the chat
        void GotChat(SlapNetwork.LobbyChat msg)
        {
            SlapNetwork.SlapNet.RunOnUnityThread(() => {
                lobbies.OnLobbyChatUpdate(this);
            });
        }

        // This sets the key/value pair on the lobby
        // This can be used when hosting to communicate arbitrary data
        public void SetData(string key, string value)
        {
            List<SlapNetwork.LobbyDataPair> tmp = new List<SlapNetwork.LobbyDataPair>();
            tmp.Add(new SlapNetwork.LobbyDataPair(key,value));
            SetData(tmp);
        }
        public void SetData(List<SlapNetwork.LobbyDataPair> data)
        {
            // This throws if the lobby has not been joined, because lobby is null for search
            // results; BuildData then reads back the values just sent.
            lobby.SetLobbyData(data);
            BuildData();
        }

        // This gets the data from the lobby or returns false, this is based on the last BuildData
        public bool TryGetData(string key, out string datastr)
        {
            if(data.ContainsKey(key))
            {
                datastr = data[key];
                return true;
            }
            datastr = String.Empty;
            return false;
        }

        // returns the max number of members in the lobby, if
        // the lobby is avaialble
        public int MaxMembers()
        {
            // A joined lobby answers live; otherwise it falls back to the search snapshot, and
            // returns 0 when neither is available.
            if(lobby != null)
                return lobby.GetMaxMembers();
            else if(extData.HasValue)
                return extData.Value.maxMembers;
            return 0;
        }

        public void SetMemberData(string key, string data)
        {
            List<SlapNetwork.LobbyDataPair> tmp = new List<SlapNetwork.LobbyDataPair>();
            tmp.Add(new SlapNetwork.LobbyDataPair(key, data));
            lobby.SetUserData(tmp);
        }
        public void SetMemberData(List<SlapNetwork.LobbyDataPair> data)
        {
            lobby.SetUserData(data);
        }
        public string GetMemberData(SlapNetwork.IUser userid, string key)
        {
            return lobby.GetUserData(userid, key);
        }

        public int MemberLimit
        {
            get
            {
                // Unlike MaxMembers, this has no fallback and needs a joined lobby.
                return lobby.GetMaxMembers();
            }
        }

        // builds the data dictionary with the latest info on the lobby
        public void BuildData()
        {
            data.Clear();

            // request filled in data
            List<SlapNetwork.LobbyDataPair> tmp = new List<SlapNetwork.LobbyDataPair>();
            // A live lobby takes priority over the search snapshot; with neither, the dictionary
            // is left empty.
            if(lobby != null)
                lobby.GetAllData(tmp);
            else if(extData.HasValue)
                tmp = extData.Value.lobbyData;

            foreach(SlapNetwork.LobbyDataPair pair in tmp)
                data[pair.key] = pair.value;
        }

        // requests lobby data if we have a data id
        public void RefreshData()
        {
            // Only lobbies that have not been joined are refreshed; a joined lobby receives
            // updates through its events instead.
            if(lobby == null)
            {
                lobbyId.RequestFullData().Then((SlapNetwork.LobbyExtData data) => {
                    this.extData = data;
                    BuildData();
                    return data;
                });
            }
        }

        SlapNetwork.LobbyExtData? extData;
        SlapNetLobbyListings lobbies;
    }

    private class LobbyDataRecord
    {
        public LobbyDataRecord(SlapNetwork.ILobbyId lobby, SlapNetwork.LobbyExtData data)
        {
            this.lobby = lobby;
            this.data = data;
        }

        public SlapNetwork.ILobbyId lobby;
        public SlapNetwork.LobbyExtData data;
    }

    public const uint dataMaxByteSize = 8192;

    // This is the number of results we should try to ship back for the search. The client can
    // obviously do their own thing if they're searching themselves.
    const int NUM_RESULTS_DEFAULT = 32;

    // networking client
    SlapNetwork.IClient netClient;

    // list of all the lobbies found during the search
    List<Lobby> lobbies = new List<Lobby>();

    // list of all the users in the lobby. This is automatically synced with the connection/disconnection
    // callbacks
    List<SlapNetwork.IUser> usersinlobby = new List<SlapNetwork.IUser>();

    // the list of criteria to search lobbies with.
    public LobbySearch Search
    {
        get { return search; }
    }

    object localLock = new object();

    // Whether a search is in progress...
    public bool Searching
    {
        get
        {
            lock(localLock)
                return !searchdone && lobbyrequest != null;
        }
    }

    // Whether the lobby search is done
    public bool SearchDone
    {
        get { return searchdone; }
    }

    // Returns the number of lobbies found during the search, or 0 if no search
    // has been done yet.
    public int LobbyCount
    {
        get
        {
            return lobbies.Count;
        }
    }

    // Whether a join is in progress
    public bool Joining
    {
        get
        {
            lock(localLock)
                return joinedlobby == null && joinrequest != null;
        }
    }
    
    // Whether a create is in progress
    public bool Creating
    {
        get
        {
            lock(localLock)
                return joinedlobby == null && createrequest != null;
        }
    }

    // Whether we have joined a lobby or not
    public bool Joined
    {
        get
        {
            return joinedlobby != null;
        }
    }

    // Holds the joined lobby
    public Lobby JoinedLobby
    {
        get
        {
            return joinedlobby;
        }
    }

    // Returns true if the lobby is password protected
    public bool LobbyPasswordProtected
    {
        get
        {
            bool passProtected = false;
            string extData;
            if(joinedlobby != null && joinedlobby.data.TryGetValue("password", out extData))
            {
                passProtected = extData != "nopass";
            }
            return passProtected;
        }
    }

    // Gets the user who owns the lobby, or null
    public SlapNetwork.IUser LobbyOwner
    {
        get
        {
            if(joinedlobby == null)
                return null;
            return joinedlobby.lobby.Owner;
        }
    }

    // Returns true if you own the lobby
    public bool OwnerIsMe
    {
        get
        {
            return LobbyOwner == netClient.User;
        }
    }

    // Gets the list of users in the joined lobby, if one exists
    public List<SlapNetwork.IUser> JoinedLobbyUsers
    {
        get
        {
            return usersinlobby;
        }
    }

    LobbySearch search;
    // lobby search results from filter
    Quatevik.Async.Job lobbyrequest;
    bool searchdone;
    int searchGeneration;
    
    // joined lobby status
    Lobby joinedlobby;
    Quatevik.Async.Job joinrequest;
    Quatevik.Async.Job createrequest;

    // clears all jobs in progress without executing any lambdas
    static void CancelAndClear(ref Quatevik.Async.Job job)
    {
        // Jobs have no cancel here; dropping the reference makes the pending Then handlers return
        // early, because each checks whether its job field is still non-null.
        job = null;
    }

    // Clears everything and cancels all requests
    public void Clear()
    {
        search.Reset();
        searchdone = false;

        // LeaveLobby runs before joinedlobby is nulled so the callbacks are unsubscribed and Leave
        // is sent while the reference still exists.
        LeaveLobby();
        lobbies.Clear();
        CancelAndClear(ref lobbyrequest);
        joinedlobby = null;
        usersinlobby.Clear();
        CancelAndClear(ref joinrequest);
        CancelAndClear(ref createrequest);
    }

    // This task is run for a search result. It gets the current lobby data
    static Job<LobbyDataRecord> GetFullDataRecord(SlapNetwork.ILobbyId lobby)
    {
        return lobby.RequestFullData().Then<LobbyDataRecord>((SlapNetwork.LobbyExtData data) => {
            return new LobbyDataRecord(lobby, data);
        });
    }

    // Performs the lambda on all results found in the lobby search
    static Job<LobbyDataRecord[]> GatherLobbyData(List<SlapNetwork.LobbyListResult> list)
    {
        Debug.Log("gather data for "+list.Count+" lobbies");

        // For each lobby, we need to request data on it
        Job<LobbyDataRecord>[] lobbyDatas = new Job<LobbyDataRecord>[list.Count];
        // One full-data request is made per listed lobby, and Job.All waits for them all, so N
        // results mean N requests.
        for(int i = 0; i < list.Count; ++i)
            lobbyDatas[i] = GetFullDataRecord(list[i].lobbyId);

        // Wait for all requests to complete
        return Job.All(lobbyDatas);
    }

    // Runs the search for lobbies
    public void SearchForLobbies()
    {
        // reset search status
        searchdone = false;

        // Build the lobby search parameters
        SlapNetwork.ILobbySearchParams lobbysearch = search.Apply();

        // Temporary discard job - this is set to the current job so that it can be cleared
        // later to avoid running the Then/Catch handlers without messy null checks everywhere
        int searchId = ++searchGeneration;
        lobbyrequest = Job.Resolved();

        // Start the request. This does a 3-step call:
        //  * The first step lists all the lobbies available that match the search criteria
        //  * Then we request data on the lobbies
        //  * Finally we update the lobbies with the new data
        lobbyrequest = netClient.ListLobbies(lobbysearch)
            .Then<LobbyDataRecord[]>((List<SlapNetwork.LobbyListResult> results) => {
                return GatherLobbyData(results);
            })
            .Then((LobbyDataRecord[] results) => {
                // run on the main SlapNet thread
                if(lobbyrequest == null || searchId != searchGeneration)
                    return;

                lock(localLock)
                {
                    searchdone = true;
                    lobbyrequest = null;

                    // Results replace the previous list instead of being appended to it.
                    lobbies.Clear();
                    foreach(LobbyDataRecord result in results)
                    {
                        Lobby lobby = new Lobby(result.lobby, result.data, this);
                        lobby.exists = true;
                        lobby.BuildData();
                        lobbies.Add(lobby);
                    }
                }
            })
            .Catch((Exception err) => {
                // The error path has no null check, so it still marks the search done even after a
                // cancel.
                lock(localLock)
                {
                    if(searchId != searchGeneration)
                        return;
                    searchdone = true;
                    lobbyrequest = null;
                    Debug.LogError("Error listing lobbies: " + err.Message);
                }
            });
    }

    // Cancel the search
    public void CancelLobbySearch()
    {
        CancelAndClear(ref lobbyrequest);
        // Marking the search done makes Searching false at once, even though the underlying
        // request may still complete.
        searchdone = true;
    }

    // Gets the lobby at the given index, if any. Returns true if the template
    // is populated with a value, false otherwise.
    public bool AccessLobby(int index, out Lobby lobby)
    {
        // A null entry also returns false, but the out value is then still set.
        if(lobbies.Count == 0 || index < 0 || index >= lobbies.Count)
        {
            lobby = null;
            return false;
        }

        lobby = lobbies[index];
        return lobby != null;
    }

    // This is a slower function than by-index. Gets the lobby with the
    // given lobby id
    public bool AccessLobby(SlapNetwork.ILobbyId id, out Lobby lobby)
    {
        if(lobbies.Count == 0 || id == null)
        {
            lobby = null;
            return false;
        }

        // Find returns null when no id matches, and then so does the method. Ids are compared by
        // reference.
        lobby = lobbies.Find((Lobby l) => { return l.lobbyId == id; });
        return lobby != null;
    }

    // Get the lobby data of the lobby at the index. This is constant per lobby,
    // and is based on the current search filter. After a join occurs you can
    // try to use JoinedLobby to get current data if you want to sync with the joined
    // lobby, otherwise using this function is safe.
    public Dictionary<string,string> GetLobbyData(int index)
    {
        if(lobbies.Count == 0)
            return null;

        // Out-of-range indexes are clamped rather than rejected; for example, index 40 with 3
        // lobbies reads lobby 2.
        index = Mathf.Clamp(index, 0, lobbies.Count-1);

        return lobbies[index].data;
    }

    // Join the lobby at the given index. This begins an asyc process that can be poll via Joining, and finishes
    // when the lobby is joined or canceled. If currently in a lobby, the current lobby is exited.
    // Make sure to join DoneSearching before calling this.
    public void JoinLobby(int index)
    {
        if(lobbies.Count == 0)
            return;

        // Clamping applies here too, so a bad index joins the first or last lobby instead of
        // failing.
        index = Mathf.Clamp(index, 0, lobbies.Count-1);

        Lobby l = lobbies[index];
        if(l != null && l.lobbyId != null)
        {
            JoinLobby(lobbies[index].lobbyId);
        }
        else
        {
            Debug.LogError("Attemp to join lobby "+index+", which has no lobby yet");
        }
    }

    // Join the lobby at the given id. This begins an asyc process that can be poll via Joining, and finishes
    // when the lobby is joined or canceled. If currently in a lobby, the current lobby is exited.
    // Make sure to join DoneSearching before calling this.
    public void JoinLobby(SlapNetwork.ILobbyId id)
    {
        // don't join a lobby if there is no connection
        if(netClient.ConnectionStatus != SlapNetwork.ConnectionStatus.Connected)
            return;

        // return if we don't have a valid lobby id
        if(id == null)
        {
            Debug.LogError("Attempt to join null lobby");
            return;
        }

        if(joinedlobby != null)
            LeaveLobby();

        // clear the user list
        usersinlobby.Clear();

        // initialize the thread pump to ensure callbacks are properly subscribed to
        // if this is the first use of this api
        SlapNetMessagePump pump = SlapNetMessagePump.Instance;

        // send a message to the server 
        joinrequest = netClient.JoinLobby(id, new SlapNetwork.LobbyJoinParams(String.Empty))
            .Then((SlapNetwork.ILobby lobby) => {
                // run on the main SlapNet thread
                if(joinrequest == null)
                    return;

                lock(localLock)
                {
                    joinrequest = null;
                    joinedlobby = new Lobby(lobby, this);
                    joinedlobby.BuildData();

                    // The local user is added right away so the list is not empty before the first
                    // members-updated event arrives.
                    if(usersinlobby.Contains(netClient.User) == false)
                        usersinlobby.Add(netClient.User);
                }
            })
            .Catch((Exception err) => {
                lock(localLock)
                {
                    joinrequest = null;
                    Debug.LogError("Error joining lobby: " + err.Message);
                }
            });
    }

    public void CancelJoinRequest()
    {
        CancelAndClear(ref joinrequest);
    }

    // Clears the callbacks from a lobby
    void ClearCallbacks(Lobby lobby)
    {
        lobby.ClearCallbacks();
    }

    void OnLobbyDataUpdate(Lobby lobby)
    {
    }

    void OnLobbyMembersUpdate(Lobby lobby)
    {
        // Member events from lobbies other than the joined one are ignored.
        if(lobby == joinedlobby)
        {
            // build a new list of users
            List<SlapNetwork.IUser> oldList = new List<SlapNetwork.IUser>();
            foreach(SlapNetwork.IUser u in usersinlobby)
                oldList.Add(u);

            // refresh the existing list
            usersinlobby.Clear();
            lobby.lobby.GetMembers(usersinlobby);

            // See if there are any new members we should refresh network info for, i.e. members that exist in the new list
            // that didn't exist in the old list.
            foreach(SlapNetwork.IUser u in usersinlobby)
            {
                // Only members that are new and already have a connection get a refresh; members
                // that stay are left alone.
                if(!oldList.Contains(u) && users.HasConnectionTo(u))
                    users.RefreshConnection(u);
            }
        }
    }

    void OnLobbyChatUpdate(Lobby lobby)
    {
    }

    // refreshes the user list - maybe not necessary
    public void UpdateJoinedLobbyMembers()
    {
        if(joinedlobby == null)
            return;

        usersinlobby.Clear();
        joinedlobby.lobby.GetMembers(usersinlobby);
    }

    // Creates a lobby with the given params - this is an asynchronous call
    public void CreateLobby(int maxMembers)
    {
        if(joinedlobby != null)
            LeaveLobby();

        // The cast to short truncates values above 32767.
        createrequest = netClient.StartLobby(new SlapNetwork.LobbyStartParams((short)maxMembers, String.Empty, SlapNetwork.LobbyFlags.Shared))
            .Then((SlapNetwork.ILobby lobby) => {
                // run on the main SlapNet thread
                if(createrequest == null)
                    return;

                lock(localLock)
                {
                    // Unlike the join path, the local user is not added here, so usersinlobby
                    // stays empty until a member update arrives.
                    joinedlobby = new Lobby(lobby, this);
                    joinedlobby.BuildData();   
                    createrequest = null;
                }
            })
             .Catch((Exception err) => {
                lock(localLock)
                {
                    createrequest = null;
                    Debug.LogError("Error creating lobby: " + err.Message);
                }
            });
    }

    // Sets the lobby as joinable/non-joinable by clients
    public void SetLobbyJoinable(bool joinable)
    {
        if(netClient.ConnectionStatus != SlapNetwork.ConnectionStatus.Connected)
            return;

        // OwnerIsMe is false whenever no lobby is joined, because LobbyOwner is then null and is
        // compared with the current user, so joinedlobby is non-null past this check.
        if(OwnerIsMe == false)
            return;

        joinedlobby.lobby.SetJoinable(joinable);
    }

    // Sets the lobby as visible/invisible to other clients. If invisible, it will not
    // show up in searches
    public void SetLobbyVisible(bool visible)
    {
        if(netClient.ConnectionStatus != SlapNetwork.ConnectionStatus.Connected)
            return;

        if(OwnerIsMe == false)
            return;

        joinedlobby.lobby.SetVisible(visible);
    }

    // Sets the lobby data. Returns true if the data is set. Only the lobby owner can do this
    public bool SetLobbyData(string key, string value)
    {
        // Owner checks happen only here; the lobby's own SetData does not check ownership.
        if(OwnerIsMe == false)
            return false;

        joinedlobby.SetData(key, value);
        return true;
    }

    public bool SetLobbyData(List<SlapNetwork.LobbyDataPair> data)
    {
        if(OwnerIsMe == false)
            return false;

        joinedlobby.SetData(data);
        return true;
    }

    public bool SetLobbyData(string key, int value)
    {
        if(OwnerIsMe == false)
            return false;

        // Ints are stored as their decimal string, since lobby data holds only strings.
        joinedlobby.SetData(key, value.ToString());
        return true;
    }

    // Leaves the lobby, and returns to the lobby list
    public void LeaveLobby()
    {
        lock(localLock)
        {
            if(joinedlobby != null)
            {
                ClearCallbacks(joinedlobby);
                joinedlobby.lobby.Leave();
                joinedlobby = null;
                usersinlobby.Clear();
            }
        }

        // This runs outside the lock, so a join that is still pending is also abandoned whenever
        // the lobby is left.
        CancelJoinRequest();
    }

    public SlapNetLobbyListings(SlapNetwork.IClient client, SlapNetUserListings users)
    {
        netClient = client;
        this.users = users;
        this.search = new LobbySearch(client);
    }

    SlapNetUserListings users;
}
}
