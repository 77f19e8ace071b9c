/*
 * Stats sink keyed by string ids: session start and ticks go by sessionId, and match start and end
 * go by matchId. MatchEnded takes its reason as a plain int, and StatsEnabled is a read-only flag.
 */
using System.Collections.Generic;

using UnityEngine;

 

namespace Melvorio.Stats

{

    public interface IStats

    {

        bool StatsEnabled

        {

            get;

        }



        void GameStarted(string sessionId, string localPlatform);

        void GameTick(string sessionId);



        void MatchStarted(string matchId, List<PlayerData> players);

        void MatchEnded(string matchId, int reason);

    }

}
