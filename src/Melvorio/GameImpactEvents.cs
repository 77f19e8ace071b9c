/*
 * Broadcasts game impacts, such as knockouts and goals, to any code that subscribes, through one
 * static delegate shared by every instance.
 */
namespace Melvorio
{
    public class GameImpactEvents
    {
        public enum ImpactType
        {
            HighKnockback,
            KO,
            CriticalKO,
            LostAllStocks,
            Goal,
            ItemSpawn,
            DidKO,
            EnteredCriticalHitRange
        }

        public struct Impact
        {
            public ImpactType t;
            public UnityEngine.Vector2 position;
            public int playerIndex, teamIndex;
        }

        public delegate void ReactToImpact(Impact i);
        static ReactToImpact reactors;

        public static void AddReactor(ReactToImpact r)
        {
            reactors += r;
        }

        public static void RemoveReactor(ReactToImpact r)
        {
            reactors -= r;
        }

        public static void PostImpact(Impact i)
        {
            // Reactors run synchronously in the order they were added, and with none added nothing
            // happens.
            if (reactors != null) reactors(i);
        }
    }
}
