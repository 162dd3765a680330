/*
 * Produces deterministic value noise from an integer hash. Value blends hashed lattice corners
 * bilinearly with smoothstep weights, and Fbm sums octaves of it. Pores places at most one
 * circular pore per lattice cell.
 */
using UnityEngine;

namespace Moonmail2 {
    /// <summary>Small deterministic value noise; no engine noise variance.</summary>
    public static class MM2TerrNoise {
        public static float Hash(int x, int y, int seed) {
            unchecked {
                // unchecked lets the multiplications wrap, and the low 24 bits are scaled to the
                // range 0 to 1.
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u; h ^= h >> 16; return (h & 0xffffff) / (float)0xffffff;
            }
        }
        public static float Value(float x, float y, int seed) {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep, 3t² − 2t³, flattens the blend at the lattice lines.
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed),
                  c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }
        public static float Fbm(float x, float y, int seed, int octaves = 4) {
            float v = 0, sum = 0, scale = 0.5f;
            for (int i = 0; i < octaves; i++) { v += Value(x, y, seed + i * 31) * scale; sum += scale; x *= 2.03f; y *= 2.03f; scale *= 0.5f; }
            // Dividing by the summed weights keeps the result between 0 and 1; four octaves sum to
            // 0.9375.
            return v / sum;
        }

        /// <summary>
        /// Ice pockets are micaceous-anorthosite boundary voids. A cell receives
        /// at most one circular threshold, so a pocket is never zero collision.
        /// </summary>
        public static float Pores(float x, float y, int seed, float density) {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float best = 0;
            // Pores from neighbouring cells can reach into this cell, because centres are offset
            // up to one unit and radii run from 0.18 to 0.5. The deepest dome value wins, 1 at a
            // centre and 0 at the rim.
            for (int j = -1; j <= 1; j++) for (int i = -1; i <= 1; i++) {
                int cx = ix + i, cy = iy + j;
                float chance = Hash(cx, cy, seed + 7);
                if (chance > density) continue;
                float ox = cx + Hash(cx, cy, seed), oy = cy + Hash(cx, cy, seed + 1);
                float radius = 0.18f + 0.32f * Hash(cx, cy, seed + 2);
                float d = Mathf.Sqrt((x - ox) * (x - ox) + (y - oy) * (y - oy)) / radius;
                if (d < 1f) best = Mathf.Max(best, Mathf.Sqrt(1f - d * d));
            }
            return best;
        }
    }
}
