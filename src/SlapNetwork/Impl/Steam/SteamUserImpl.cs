/*
 * Wraps a Steam ID as an IUser whose string ID is the 64-bit ID in hex, and UserLookup keeps one
 * shared instance per ID. Every method hands back a job that is already resolved or rejected,
 * calling Steamworks at once on the caller's thread. The username is looked up afresh on each
 * call, the full ID adds a "steam:" prefix, and avatars always fail.
 */
using System;
using System.Collections.Generic;
using Quatevik.Async;
using Steamworks;

namespace SlapNetwork.Impl.Steam
{
    /// <summary>
    /// A Steam user by Steam ID. Names come from the friends list; stats can be read for the local
    /// user only.
    /// </summary>
    public class SteamUserImpl : IUser
    {
        public SteamUserImpl(CSteamID steamId)
        {
            SteamId = steamId;
            // Uppercase hex with no padding, e.g. ID 76561197960265729 (0x0110000100000001) gives
            // "110000100000001".
            UserId = steamId.m_SteamID.ToString("X");
        }

        public CSteamID SteamId { get; private set; }

        public string UserId { get; private set; }

        public Job<TextureData> GetAvatar()
        {
            return Job<TextureData>.Rejected(new NotSupportedException("Steam avatars are not fetched"));
        }

        public Job<string> GetUsername()
        {
            return Job<string>.Resolved(SteamFriends.GetFriendPersonaName(SteamId));
        }

        public Job<string> GetFullUserId()
        {
            return Job<string>.Resolved("steam:" + UserId);
        }

        public Job<UserData> GetUserData(UserDataRequest request)
        {
            if (SteamId != SteamUser.GetSteamID())
            {
                return Job<UserData>.Rejected(new NotSupportedException("Stats of other Steam users are not read"));
            }
            // Each requested key is read and added in request order, ints before floats; an empty
            // request resolves to an empty UserData.
            var data = new UserData();
            foreach (var key in request.ints)
            {
                int value;
                SteamUserStats.GetStat(key, out value);
                data.AddInt(key, value);
            }
            foreach (var key in request.floats)
            {
                float value;
                SteamUserStats.GetStat(key, out value);
                data.AddFloat(key, value);
            }
            return Job<UserData>.Resolved(data);
        }
    }

    /// <summary>
    /// One SteamUserImpl per Steam ID, so users compare by reference.
    /// </summary>
    public static class UserLookup
    {
        static Dictionary<ulong, SteamUserImpl> users = new Dictionary<ulong, SteamUserImpl>();

        public static SteamUserImpl GetUser(CSteamID steamId)
        {
            SteamUserImpl user;
            if (!users.TryGetValue(steamId.m_SteamID, out user))
            {
                // The chained assignment stores the new user and returns it. Entries are never
                // removed, so every later call for this ID yields this same object.
                users[steamId.m_SteamID] = user = new SteamUserImpl(steamId);
            }
            return user;
        }
    }
}
