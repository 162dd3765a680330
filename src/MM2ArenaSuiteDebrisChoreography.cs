/*
 * Instances hold only the xorshift state and the reused centroid buffers, while Body and Dust are
 * value structs owned by the caller and changed in place through the static ref methods. Partition
 * returns per-cell chunk indices from k weighted seed points. The caller then feeds cell positions
 * to the launch factories and steps the results each frame. Step reports a first landing through
 * its out flag, which is where a LandingDust puff fits. Alpha, DustAlpha and DustSize are derived
 * purely from age and life, so they can be read at any time without changing state.
 */
using System;
using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// Goal lock impact ballistics: one deterministic dispatch that partitions a locked shape's cells
    /// into chunks and ejects them outward from its center, plus smaller chips, fines and short-lived
    /// dust puffs.
    ///
    /// Begin(seed) once per lock; each LaunchChunk/LaunchChip/BindingPuff/Landing* call reads the same
    /// xorshift stream in a fixed order, so identical inputs reproduce an identical dispatch.
    /// Step runs the ballistics (gravity, zero restitution, friction, spin damping) against a
    /// caller-supplied sweep test; StepDust advances the dust puffs.
    /// </summary>
    public sealed class MM2ArenaSuiteDebrisChoreography
    {
        public const int MinChunks = 3;
        public const int MaxChunks = 7;
        public const int MinChunkCells = 6;
        public const int MinChips = 4;
        public const int MaxChips = 10;
        public const int MinFines = 3;
        public const int MaxFines = 8;
        public const int MinGroundDust = 2;
        public const int MaxGroundDust = 5;
        public const int MaxGlints = 1;
        public const int MaxSolidPerImpact = 25;
        public const int MaxSoftPerImpact = 14;
        public const float CrackHold = 0.035f; // hold before the chunks launch
        public const float MaxDelay = 0.1f;
        public const float ChipDelay = 0.03f;
        public const float ChunkFlight = 2.1f;
        public const float ChipFlight = 1.6f;
        public const float MaxLife = 2.6f;
        public const float ChunkRest = 0.85f;
        public const float ChipRest = 0.45f;
        public const float FadeTail = 0.45f;
        public const float HardLife = 3.6f;
        public const float Gravity = 9.8f;
        // Zero rebound: landings kill the normal velocity; the tangential part keeps Friction.
        public const float Restitution = 0f;
        public const float Friction = 0.35f;
        public const float SpinKeep = 0.3f;
        public const float MaxChunkSpeed = 1.7f;
        public const float MaxChipSpeed = 3.1f;
        public const float SettleNormalY = 0.55f;
        public const float SettleSpeed = 0.5f;
        public const int MaxContacts = 5;

        /// <summary>
        /// A true return means the segment from (ax, ay) to (bx, by), swept with the given radius,
        /// hit a surface at (hx, hy) with normal (nx, ny); Step's velocity split only yields a pure
        /// tangent when that normal has unit length.
        /// </summary>
        public delegate bool Sweep(float ax, float ay, float bx, float by, float radius, out float hx, out float hy, out float nx, out float ny);

        /// <summary>
        /// Kept nonzero: Mix never returns zero, and an xorshift step from a nonzero state stays
        /// nonzero.
        /// </summary>
        uint state = 1u;

        public int Seed { get; private set; }

        public void Begin(int seed)
        {
            Seed = seed;
            // The seed is hashed by Mix so that the first draws do not start from the raw seed
            // bits.
            state = Mix(unchecked((uint)(seed ^ 0x2545F491)));
        }

        public float Next()
        {
            // One xorshift32 step with shifts 13, 17, 5; each call to Range, Pick or a factory
            // consumes draws from this single stream.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // The low 24 bits over 2^24 give a value in [0, 1) that float represents exactly; the
            // largest, 16777215/16777216, stays below 1.
            return (state & 0xffffffu) / 16777216f;
        }

        public float Range(float a, float b) => a + Next() * (b - a);
        /// <summary>
        /// The Min guards against float rounding pushing the product up to count; counts of 0 or 1
        /// return 0 without drawing, so they do not advance the stream.
        /// </summary>
        public int Pick(int count) => count > 1 ? Math.Min(count - 1, (int)(Next() * count)) : 0;

        /// <summary>
        /// Worked values: 400 cells gives sqrt 20 / 4.5 = 4.44, which rounds to 4; 100 cells gives
        /// 2.22, which rounds to 2 and is raised to 3; 1600 gives 8.9, rounds to 9 and is cut to 7.
        /// </summary>
        public static int ChunkCount(int cells) => cells > 0 ? Clamp((int)Math.Round(Math.Sqrt(cells) / 4.5), MinChunks, MaxChunks) : 0;
        /// <summary>
        /// Integer division, so 300 cells gives 5 chips, while 3 fines and 2 ground dust come from
        /// the next two lines.
        /// </summary>
        public static int ChipCount(int cells) => cells > 0 ? Clamp(cells / 60, MinChips, MaxChips) : 0;
        public static int FineCount(int cells) => cells > 0 ? Clamp(cells / 90, MinFines, MaxFines) : 0;
        public static int GroundDustCount(int cells) => cells > 0 ? Clamp(cells / 140, MinGroundDust, MaxGroundDust) : 0;
        public static int GlintCount(int cells, bool sparks) => sparks && cells >= 200 ? MaxGlints : 0;

        // Seeds chunk centroids by Pick, then assigns each cell to the centroid with the smallest
        // squared distance less that centroid's weight.
        public int Partition(IList<float> xs, IList<float> ys, int[] assignment)
        {
            int n = xs.Count;
            // For one or two cells the minimum with n keeps k at n, so there are never more seeds
            // than cells; n = 0 yields k = 0.
            int k = Math.Min(ChunkCount(n), Math.Max(1, n));
            if (n == 0) return 0;
            EnsureSeedCapacity(k);
            for (int i = 0; i < k; i++)
            {
                // Seeds are drawn with replacement, so two seeds can sit on the same cell; the
                // weights and the tie rule below then decide between them.
                int seed = Pick(n);
                seedX[i] = xs[seed];
                seedY[i] = ys[seed];
                float reach = Range(0f, 0.3f);
                // The weight is at most 0.09 and is subtracted from the squared distance, so it
                // enlarges that seed's region: a cell 0.4 from seed A with weight 0.09 scores 0.07
                // and beats seed B at 0.3 with weight 0, which scores 0.09.
                seedW[i] = reach * reach;
            }
            for (int i = 0; i < n; i++)
            {
                int best = 0;
                float score = float.MaxValue;
                for (int j = 0; j < k; j++)
                {
                    float dx = xs[i] - seedX[j], dy = ys[i] - seedY[j];
                    float d = dx * dx + dy * dy - seedW[j];
                    // The strict comparison keeps the lowest seed index on ties.
                    if (d < score) { score = d; best = j; }
                }
                // The caller's array must have at least n entries.
                assignment[i] = best;
            }
            return k;
        }

        void EnsureSeedCapacity(int n)
        {
            // All three buffers are replaced together, so they stay equal in length; old contents
            // are dropped.
            if (seedX.Length < n) { seedX = new float[n]; seedY = new float[n]; seedW = new float[n]; }
        }

        float[] seedX = new float[MaxChunks], seedY = new float[MaxChunks], seedW = new float[MaxChunks];

        public struct Body
        {
            /// <summary>
            /// Position and velocity in world units; Life and Delay are absolute ages, not
            /// durations from now, and Contact is the radius passed to the sweep.
            /// </summary>
            public float X, Y, VX, VY;
            public float SpinX, SpinY, SpinZ;
            public float Age, Delay, Life, Contact, Radius;
            public bool Chunk, Settled, Landed;
            public int Contacts;
        }

        public struct Dust
        {
            /// <summary>
            /// A negative Age delays appearance; GroundY is the floor for grounded puffs.
            /// </summary>
            public float X, Y, VX, VY, GroundY, Size, Grow, Life, Alpha, Age, Angle, Spin;
            public bool Grounded;
        }

        public Body LaunchChunk(float x, float y, float cx, float cy, float radius, float inner)
        {
            // Heavier shards fly shorter and spin slower.
            float heavy = Heavy(radius);
            float dx = x - cx, dy = y - cy;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            // Dividing by d + 0.15 weakens the push for cells near the center: a cell at d = 0.15
            // straight to the side gets 0.5 instead of 1.
            float nx = dx / (d + 0.15f);
            var b = new Body
            {
                X = x, Y = y, Radius = radius, Chunk = true,
                VX = (nx * Range(0.55f, 1.25f) + Range(-0.12f, 0.12f)) * heavy,
                VY = (dy > 0f ? Range(0.2f, 0.65f) : Range(-0.1f, 0.25f)) * heavy
            };
            Cap(ref b, MaxChunkSpeed);
            // Spin runs against the horizontal offset; nearly centered cells draw a random side
            // instead, so they consume one extra draw.
            float side = -Math.Sign(Math.Abs(dx) > 0.01f ? dx : Range(-1f, 1f));
            b.SpinX = Range(-1.1f, 1.1f) * heavy;
            b.SpinY = Range(-1.1f, 1.1f) * heavy;
            b.SpinZ = side * Range(0.4f, 1.4f) * heavy;
            // Cells farther out launch later, at 0.025 per unit of distance: d = 1 gives up to
            // 0.08 s, and every delay is capped at 0.1 s.
            b.Delay = Math.Min(MaxDelay, CrackHold + d * 0.025f + Range(0f, 0.02f));
            b.Life = Math.Min(MaxLife, b.Delay + ChunkFlight + Range(0f, 0.3f));
            // The contact radius comes from the caller's inner value rather than the full radius,
            // clamped to [0.012, 0.14].
            b.Contact = Clamp(inner * 0.8f, 0.012f, 0.14f);
            return b;
        }

        public Body LaunchChip(float x, float y, float cx, float cy, float radius, bool fine)
        {
            float dx = x - cx, dy = y - cy;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            var b = new Body
            {
                X = x, Y = y, Radius = radius,
                VX = dx / (d + 0.1f) * Range(fine ? 0.8f : 1.1f, fine ? 1.5f : 2.1f) + Range(-0.2f, 0.2f),
                VY = Range(0.35f, 1.2f) * (fine ? 0.8f : 1f)
            };
            Cap(ref b, MaxChipSpeed);
            b.SpinX = Range(-3f, 3f);
            b.SpinY = Range(-3f, 3f);
            b.SpinZ = Range(-3.5f, 3.5f);
            // Chips start within 0.03 s and ignore distance from the center, unlike chunks.
            b.Delay = Range(0f, ChipDelay);
            b.Life = Math.Min(MaxLife, b.Delay + ChipFlight + Range(0f, 0.3f));
            b.Contact = Clamp(radius * 0.7f, 0.008f, 0.05f);
            return b;
        }

        /// <summary>
        /// Radius 0.22 maps to 1; radius 0.4 clamps to a ratio of 1.8 and gives about 0.745; radius
        /// 0.05 clamps to 0.35 and gives about 1.69.
        /// </summary>
        static float Heavy(float radius) => 1f / (float)Math.Sqrt(Clamp(radius / 0.22f, 0.35f, 1.8f));

        static void Cap(ref Body b, float max)
        {
            float speed = (float)Math.Sqrt(b.VX * b.VX + b.VY * b.VY);
            // Both components are scaled by the same factor, so direction is kept and only the
            // speed drops to the cap.
            if (speed > max) { b.VX *= max / speed; b.VY *= max / speed; }
        }

        public static bool Step(ref Body b, float dt, Sweep sweep, float floorY, out bool landed)
        {
            landed = false;
            b.Age += dt;
            // Returns false once expired so the caller can drop the body; nothing moves on that
            // step.
            if (b.Age >= b.Life) return false;
            // A body that fell below the floor is not removed at once; its life is cut to a fade.
            if (b.Y < floorY) Retire(ref b);
            if (b.Settled || b.Age < b.Delay) return true;
            // Position uses the start-of-step velocity plus the exact constant-gravity term, then
            // velocity is updated.
            float nx = b.X + b.VX * dt, ny = b.Y + b.VY * dt - 0.5f * Gravity * dt * dt;
            b.VY -= Gravity * dt;
            // A hit counts only when the post-gravity velocity points into the surface, so a body
            // already moving away passes on.
            if (sweep != null && sweep(b.X, b.Y, nx, ny, b.Contact, out float hx, out float hy, out float wx, out float wy) && b.VX * wx + b.VY * wy <= 0f)
            {
                nx = hx + wx * 0.01f; ny = hy + wy * 0.01f;
                float normal = b.VX * wx + b.VY * wy, tx = b.VX - normal * wx, ty = b.VY - normal * wy;
                // Tangential motion that would carry the body upward is dropped, so sliding never
                // climbs a slope.
                if (ty > 0f) { tx = 0f; ty = 0f; }
                // With zero restitution only 35% of the tangential velocity survives: (1, -2) on a
                // flat floor with normal (0, 1) becomes (0.35, 0).
                b.VX = tx * Friction - wx * normal * Restitution;
                b.VY = ty * Friction - wy * normal * Restitution;
                if (b.VY > 0f) b.VY = 0f;
                // An upward push-out is limited to the higher of the hit height and the previous
                // height.
                if (ny > b.Y) ny = Math.Max(hy, b.Y);
                b.SpinX *= SpinKeep; b.SpinY *= SpinKeep;
                // Sliding adds roll spin in proportion to tangential speed over radius, with the
                // radius floored at 0.04 to bound it.
                b.SpinZ = b.SpinZ * SpinKeep - tx / Math.Max(b.Radius, 0.04f) * 0.25f;
                b.Contacts++;
                float speed = (float)Math.Sqrt(b.VX * b.VX + b.VY * b.VY);
                // A body settles on a floor-like normal (wy ≥ 0.55) below speed 1.2, on any
                // surface below 0.5, or at its fifth contact.
                if ((wy >= SettleNormalY && speed < 1.2f) || speed < SettleSpeed || b.Contacts >= MaxContacts) Rest(ref b, out landed);
            }
            b.X = nx; b.Y = ny;
            return true;
        }

        static void Rest(ref Body b, out bool landed)
        {
            // Landing is reported only on the first rest, even if the body is later unsettled and
            // rests again.
            landed = !b.Landed;
            b.Landed = b.Settled = true;
            b.VX = b.VY = 0f;
            // Life is only shortened: chunks linger 0.85 s and chips 0.45 s before the 0.45 s
            // fade.
            b.Life = Math.Min(b.Life, b.Age + (b.Chunk ? ChunkRest : ChipRest) + FadeTail);
        }

        public static void Unsettle(ref Body b)
        {
            if (!b.Settled) return;
            b.Settled = false;
            // Gives at least one more second from now, never past 3.6 s, and never shortens an
            // existing life.
            b.Life = Math.Max(b.Life, Math.Min(b.Age + 1f, HardLife));
        }

        /// <summary>
        /// The fade starts now, or at launch if the body has not launched yet.
        /// </summary>
        public static void Retire(ref Body b) => b.Life = Math.Min(b.Life, Math.Max(b.Age, b.Delay) + FadeTail);
        public static void Retire(ref Dust d) => d.Life = Math.Min(d.Life, Math.Max(d.Age, 0f) + FadeTail);
        /// <summary>
        /// Stays 1 until the last 0.45 s of life; with 0.225 s left it is 0.5.
        /// </summary>
        public static float Alpha(in Body b) => SmoothStep((b.Life - b.Age) / FadeTail);

        public Dust BindingPuff(float cx, float cy, int cells, float cell)
        {
            return new Dust
            {
                X = cx, Y = cy, VY = 0.08f,
                Size = Clamp((float)Math.Sqrt(cells) * cell * 0.6f, 0.35f, 0.85f), Grow = 0.4f,
                Life = 0.55f, Alpha = 0.35f, Age = -0.02f, Angle = Range(0f, 6.283f),
                GroundY = float.NegativeInfinity
            };
        }

        // Ground dust: a small grounded plume pushed outward from the impact center.
        public Dust GroundDust(float x, float groundY, float cx)
        {
            float outward = x >= cx ? 1 : -1;
            return new Dust
            {
                X = x, Y = groundY + Range(0.03f, 0.07f), GroundY = groundY, Grounded = true,
                VX = outward * Range(0.25f, 0.6f),
                VY = Range(0.03f, 0.1f), Size = Range(0.16f, 0.3f),
                Grow = Range(0.5f, 0.9f), Life = Range(1.1f, 1.5f), Alpha = Range(0.3f, 0.5f),
                Age = -Range(0.06f, 0.14f), Angle = Range(0f, 6.283f), Spin = Range(-0.3f, 0.3f)
            };
        }

        // Landing dust: a small grounded puff where a body comes to rest.
        public Dust LandingDust(float x, float groundY, float radius)
        {
            return new Dust
            {
                X = x, Y = groundY + 0.02f, GroundY = groundY, Grounded = true,
                VX = Range(-0.22f, 0.22f), VY = 0.03f,
                Size = Clamp(radius * 1.3f, 0.12f, 0.3f), Grow = 0.6f, Life = Range(0.8f, 1f),
                Alpha = 0.3f, Angle = Range(0f, 6.283f), Spin = Range(-0.2f, 0.2f)
            };
        }

        public static bool StepDust(ref Dust d, float dt)
        {
            d.Age += dt;
            if (d.Age >= d.Life) return false;
            // Puffs with negative age wait unmoved but stay alive.
            if (d.Age < 0f) return true;
            d.X += d.VX * dt; d.Y += d.VY * dt; d.Angle += d.Spin * dt;
            // Drag slows all dust; grounded dust sinks late in its life and stops at its floor.
            float drag = (float)Math.Exp(-2.8f * dt);
            d.VX *= drag; d.VY *= drag;
            if (d.Grounded)
            {
                // Grounded puffs start sinking only after 30% of their life.
                if (d.Age > 0.3f * d.Life) d.VY -= 0.12f * dt;
                float floor = d.GroundY + 0.02f;
                if (d.Y < floor) { d.Y = floor; if (d.VY < 0f) d.VY = 0f; }
            }
            return true;
        }

        public static float DustAlpha(in Dust d)
        {
            if (d.Age < 0f) return 0f;
            float a = d.Age / d.Life;
            // Fades in over the first 12% of life and fades out from 45% to the end; at 6% of life
            // it shows half of Alpha.
            return SmoothStep(a / 0.12f) * (1f - SmoothStep((a - 0.45f) / 0.55f)) * d.Alpha;
        }

        public static float DustSize(in Dust d)
        {
            float a = Math.Max(0f, d.Age / d.Life);
            // Growth eases out: halfway through life the size is Size × (1 + 0.75 × Grow),
            // reaching Size × (1 + Grow) at the end.
            return d.Size * (1f + d.Grow * (1f - (1f - a) * (1f - a)));
        }

        // Steps down from (x, y) until the solid test hits, then climbs back up to the first free spot.
        public static float GroundBelow(Func<float, float, bool> solid, float x, float y, float maxDrop, float step)
        {
            if (solid == null || step <= 0f) return y;
            // A coarse descent in whole steps up to maxDrop, then a refinement upward in quarter
            // steps while the point just above is still solid, never above y.
            for (float d = 0f; d <= maxDrop; d += step)
            {
                if (!solid(x, y - d)) continue;
                float probe = y - d;
                while (solid(x, probe + step * 0.25f) && probe < y) probe += step * 0.25f;
                // The result is the highest solid quarter-step probe: with y = 1, step 0.1 and
                // solid below 0.78, the descent hits at 0.7 and climbs to 0.775.
                return probe;
            }
            return y; // nothing below: stay at this level
        }

        static float SmoothStep(float t)
        {
            // t is clamped to [0, 1], so callers may pass unbounded ratios.
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            return t * t * (3f - 2f * t);
        }

        static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;

        static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;

        static uint Mix(uint h)
        {
            unchecked
            {
                h ^= h >> 16;
                h *= 0x7FEB352Du;
                h ^= h >> 15;
                h *= 0x846CA68Bu;
                h ^= h >> 16;
            }
            // Zero is replaced by 1 because an xorshift state of zero would stay zero forever.
            return h != 0u ? h : 1u;
        }
    }
}
