/*
 * Chooses the process-wide IStats implementation and, when that implementation reports
 * StatsEnabled, drives it from a persistent MonoBehaviour. InitStats runs when the game loads and
 * creates a "Stats" GameObject. Init then sends GameStarted with a fresh GUID session id and the
 * SlapNet platform name. After that, Update calls GameTick every 20 seconds of unscaled time.
 */
using SlapNetwork;
using UnityEngine;

namespace Melvorio.Stats {
    public struct PlayerData
    {
        public string user;
        public string platform;

        public PlayerData(string user, string platform)
        {
            this.user = user;
            this.platform = platform;
        }
    }


    public class StatsSystem : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// MakeStatsForPlatform returns DummyStats, whose StatsEnabled is false, so InitStats skips
        /// creating the component.
        /// </summary>
        private static IStats CurrStats = MakeStatsForPlatform();

        private IStats statsInst;
        private string platform;
        private string sessionId;

        private static IStats MakeStatsForPlatform()
        {
            return new Melvorio.Stats.Impl.DummyStats();
        }

        public static IStats GetStats()
        {
            return CurrStats;
        }

        /// <summary>
        /// Called right after AddComponent and before the first Update, so SendTick always finds
        /// statsInst and sessionId set.
        /// </summary>
        private void Init(IStats stats)
        {
            sessionId = System.Guid.NewGuid().ToString();
            platform = SlapNetwork.SlapNet.GetPlatform().PlatformName;
            statsInst = stats;

            statsInst.GameStarted(sessionId, platform);
        }

        private float timer = TickTime;
        private const float TickTime = 20f;
        private void SendTick()
        {
            statsInst.GameTick(sessionId);
        }

        private void Update()
        {
            // Unscaled time keeps ticks at 20 real seconds even when Time.timeScale is changed or
            // zero. The timer resets to the full TickTime without carrying over the overshoot, so
            // a frame that lands at -0.3 s starts the next interval at 20 s.
            timer -= UnityEngine.Time.unscaledDeltaTime;
            if (timer <= 0f)
            {
                timer = TickTime;
                SendTick();
            }
        }

        private static StatsSystem instance;
        [RuntimeInitializeOnLoadMethod]
        private static void InitStats()
        {
            // The instance check stops a repeated call from creating a second Stats object.
            if (instance == null)
            {
                var stats = GetStats();
                if (stats != null && stats.StatsEnabled)
                {
                    GameObject go = new GameObject("Stats");
                    instance = go.AddComponent<StatsSystem>();
                    instance.Init(stats);

                    // Keeps the tick object alive across scene loads.
                    DontDestroyOnLoad(instance);
                }
            }
        }
    }
}
