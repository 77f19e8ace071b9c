/*
 * Implements INetwork with no real transport: Connect resolves at once to a client for a newly
 * generated user id, and users are cached by id so repeated lookups return the same object.
 */
using System;
using SlapNetwork;
using System.Collections.Generic;
using Quatevik.Async;

namespace P2PTest
{
    class DummyNetwork : INetwork
    {

        Dictionary<string, IUser> users = new Dictionary<string, IUser>();
        public Job<IClient> Connect(IPlatformInterface platformUser, ConnectParams args)
        {
            return Job<IClient>.Resolved(new DummyClient(GetUserForId(Guid.NewGuid().ToString())));
        }

        public ILobbyId GetLobbyForId(string id)
        {
            return null;
        }

        public IUser GetUserForId(string id)
        {
            // The lock makes the check-then-add atomic, so concurrent callers get one user per id
            // instead of each building its own.
            lock (users)
            {
                if (!users.TryGetValue(id, out var value))
                {
                    value = new DummyUser(id);
                    users[id] = value;
                }
                return value;
            }
        }

        public Job<RegionData[]> GetAvailableRegions()
        {
            return Job<RegionData[]>.Resolved(null);
        }
    }
}
