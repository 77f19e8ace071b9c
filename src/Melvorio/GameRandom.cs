// The game's deterministic random numbers (xorshift64* over one explicit state), so a match replays and rolls
// back identically: CopyState makes this generator continue exactly as the other one does.
namespace Melvorio
{
    public class GameRandom
    {
        ulong state = 0x9E3779B97F4A7C15UL;

        public void ResetWithSeed(int seed)
        {
            ulong z = (ulong)(uint)seed + 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            state = z == 0 ? 0x9E3779B97F4A7C15UL : z;
        }

        public void CopyState(GameRandom other)
        {
            state = other.state;
        }

        uint Next()
        {
            state ^= state >> 12;
            state ^= state << 25;
            state ^= state >> 27;
            return (uint)((state * 0x2545F4914F6CDD1DUL) >> 32);
        }

        // 0 .. count-1; 0 when count is 0 or less.
        public int Select(int count)
        {
            return count <= 0 ? 0 : (int)(((ulong)Next() * (ulong)count) >> 32);
        }

        // min inclusive, max exclusive.
        public float RangeFloat(float min, float max)
        {
            return min + (max - min) * ((Next() >> 8) * (1f / 16777216f));
        }

        // True with odds yes : no, that is with probability yes / (yes + no).
        public bool Ratio(int yes, int no)
        {
            return yes > 0 && Select(yes + (no < 0 ? 0 : no)) < yes;
        }
    }
}
