/*
 * Implements IStats by only writing each event to the Unity log. Its StatsEnabled is false, so
 * StatsSystem.InitStats does not create the Stats object for it, and GameStarted and GameTick are
 * not reached through that path.
 */
using System.Collections.Generic;
using UnityEngine;
using ExitGames.Client.Photon;
using SlapNetwork;

namespace Melvorio.Stats.Impl
{
    public class DummyStats : IStats
    {
        public bool StatsEnabled
        {
            get
            {
                return false;
            }
        }

        public void GameStarted(string sessionId, string localPlatform)
        {
            UnityEngine.Debug.Log("DummyStats: GameStarted: " + sessionId + "; " + localPlatform);
        }

        public void GameTick(string sessionId)
        {
            UnityEngine.Debug.Log("DummyStats: GameTick");
        }

        public void MatchEnded(string matchId, int reason)
        {
            UnityEngine.Debug.Log("DummyStats: MatchEnded: " + matchId + "; " + reason);
        }

        public void MatchStarted(string matchId, List<PlayerData> players)
        {
            string log = "DummyStats: MatchStarted: " + matchId + "; ";
            // Builds one log line with a "user - platform" pair for each player. A null players
            // list throws here.
            foreach (PlayerData player in players)
            {
                log += player.user + " - " + player.platform + "; ";
            }
            UnityEngine.Debug.Log(log);
        }
    }
}
