using System;

namespace Moonmail2 {
    /// <summary>
    /// Builds mirrored, height-matched spawn slots for both sides of an equal
    /// team match.
    /// </summary>
    public static class MM2TeamSpawns {
        public const float Separation = 2.75f;
        public const float Footprint = 0.9f;

        /// <summary>
        /// Needs a finite height above -4 at x, plus nine samples across x ± Footprint, 0.225
        /// apart, each within 0.35 of that center height.
        /// </summary>
        public static bool Supported(float x, Func<float, float> height) {
            float center = height(x);
            if (!MM2Ballistics.Finite(center) || center <= -4f) return false;
            /* A complete contact/clearance band around the feet separates a low
               land from nearby scenery or a cavity lip. */
            for (int step = -4; step <= 4; step++) {
                float sample = height(x + Footprint * step / 4f);
                if (!MM2Ballistics.Finite(sample) || Math.Abs(sample - center) > 0.35f) return false;
            }
            return true;
        }

        /// <summary>
        /// Side 0 slots go in indices 0..size-1 and their mirrors about x 24 go in size..2*size-1.
        /// On flat land with size 2 this gives 5 and 9.5 on the left, 43 and 38.5 on the right.
        /// </summary>
        public static float[] Build(int size, Func<float, float> height) {
            if (size < 1 || size > 4 || height == null) throw new ArgumentOutOfRangeException();
            var spawns = new float[size * 2];
            float first = size == 4 ? 1.50f : size == 3 ? 3f : 5f;
            float separation = size == 3 ? 3.5f : size == 2 ? 4.5f : Separation;
            for (int slot = 0; slot < size; slot++) {
                bool placed = false;
                /* Search for a mirror-matched cell within 1.5 units of height.
                   Missing one equal shelf is not an excuse for an unequal or
                   hidden spawn slot. */
                for (float left = first; left <= 16f; left += 0.125f) {
                    float right = MM2Terrain.Width - left;
                    if (!Supported(left, height) || !Supported(right, height) ||
                        Math.Abs(height(left) - height(right)) > 1.5f) continue;
                    spawns[slot] = left;
                    spawns[size + slot] = right;
                    // The next slot searches from here, so slots on one side are at least
                    // separation apart.
                    first = left + separation;
                    placed = true;
                    break;
                }
                // Throws rather than accept an unmatched slot when no candidate up to x 16
                // qualifies.
                if (!placed) throw new InvalidOperationException("Arena has no safe mirrored team spawn layout.");
            }
            return spawns;
        }
    }
}
