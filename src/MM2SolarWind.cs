using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Per-turn solar wind: a level from -MaxLevel (left) to MaxLevel (right), derived from the
    /// duel seed and the turn number. The first turn is limited to a gentle level.
    /// </summary>
    public static class MM2SolarWind
    {
        /// <summary>
        /// Acceleration clamps first, so level 4 gives 4 × 0.4 = 1.6, equal to MaxAcceleration, and
        /// out-of-range levels such as 9 also give 1.6.
        /// </summary>
        public const int MaxLevel = 4;
        public const float AccelerationPerLevel = 0.4f;
        public const float MaxAcceleration = 1.6f;

        public static float Acceleration(int level)
        {
            return Mathf.Clamp(level, -MaxLevel, MaxLevel) * AccelerationPerLevel;
        }

        public static int LevelForTurn(int seed, int turn)
        {
            var h = unchecked(seed * -1640531535 ^ turn * -2048144777);
            h = unchecked((h ^ (int)((uint)h >> 15)) * -2048144777);
            h = unchecked((h ^ (int)((uint)h >> 13)) * -1028477379);
            h ^= (int)((uint)h >> 16);
            // Turn 1, and any lower turn number, is limited to -1..1; later turns use -4..4.
            var range = turn <= 1 ? 1 : MaxLevel;
            // The cast to uint keeps the remainder non-negative, so the result is always in
            // -range..range, e.g. 9 values for range 4.
            return (int)((uint)h % (uint)(range * 2 + 1)) - range;
        }

        public static int Sign(int level)
        {
            return level > 0 ? 1 : level < 0 ? -1 : 0;
        }

        public static int Strength(int level)
        {
            return Mathf.Abs(Mathf.Clamp(level, -MaxLevel, MaxLevel));
        }

        public static string Describe(int level)
        {
            var strength = Strength(level);
            if (strength == 0) return "Calm";
            return "Strength " + strength + " of " + MaxLevel + ", blowing " + (level > 0 ? "right" : "left");
        }
    }
}
