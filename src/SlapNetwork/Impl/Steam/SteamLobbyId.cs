/*
 * Represents a Steam lobby as an ILobbyId whose string Id is the 64-bit Steam id in hex. A
 * process-wide cache makes each Steam id map to one shared object.
 */
using Quatevik.Async;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SlapNetwork.Impl.Steam
{

    class SteamLobbyId : ILobbyId
    {
        static Dictionary<ulong, SteamLobbyId> IdLookup = new Dictionary<ulong, SteamLobbyId>();

        public Steamworks.CSteamID SteamId { get; private set; }
        public int SearchIndex { get; private set; }
        public string Id { get; private set; }

        public SteamLobbyId(Steamworks.CSteamID steamId, int srcIndex)
        {
            // Steam 64 bits, represented to 16chars hex; not worth base64 encoding
            Id = steamId.m_SteamID.ToString("X");
            SteamId = steamId;
            SearchIndex = srcIndex;
        }

        public Job<LobbyExtData> RequestFullData()
        {
            throw new NotSupportedException();
        }

        public static SteamLobbyId Get(Steamworks.CSteamID id)
        {
            lock (IdLookup)
            {
                SteamLobbyId res;
                if (!IdLookup.TryGetValue(id.m_SteamID, out res))
                {
                    // Ids made here get SearchIndex -1. The dictionary is locked so that
                    // concurrent Get calls for one Steam id share a single instance.
                    IdLookup[id.m_SteamID] = res = new SteamLobbyId(id, -1);
                }
                return res;
            }
        }
    }


}
