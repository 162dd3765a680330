/*
 * Pure ballistics helpers for a two-player artillery duel: analytic projectile motion under
 * gravity and optional horizontal wind, launch-velocity mapping from aim angle and power, swept
 * collision of a moving circle against bodies and a height function, and splash damage. Fly drives
 * the others by evaluating the closed-form position each fixed step, sweeping that step against
 * the terrain and every body, and stopping at the earliest contact or at a miss. The miss bounds
 * are static state shared by every caller; SetArenaMissBounds changes what Missed and Fly treat as
 * out of play until it or ResetArenaMissBounds is called again.
 */
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Pure helpers used by the Moonmail2 duel controller and native checks.</summary>
    public static class MM2Ballistics
    {
        /// <summary>
        /// Fallback miss bounds for an arena without runtime bounds: the right
        /// edge and the bottom beyond which a shot counts as a miss.
        /// </summary>
        public const float LegacyMissMaxX = 50f, LegacyMissMinY = -8f;
        public static float MissMaxX { get; private set; } = LegacyMissMaxX;
        public static float MissMinY { get; private set; } = LegacyMissMinY;
        /// <summary>
        /// Configures the right and bottom miss bounds from the arena; invalid
        /// input restores the legacy bounds.
        /// </summary>
        public static void SetArenaMissBounds(float width, float bottom)
        {
            // A zero or negative width counts as invalid, as do NaN and infinities; for example
            // width 48 and bottom -6 give MissMaxX 50 and MissMinY -6.
            if (!Finite(width) || !Finite(bottom) || width <= 0f)
            {
                ResetArenaMissBounds();
                return;
            }
            MissMaxX = width + MissMargin;
            MissMinY = bottom;
        }
        public static void ResetArenaMissBounds()
        { MissMaxX = LegacyMissMaxX; MissMinY = LegacyMissMinY; }
        /// <summary>True once a step's destination leaves the horizontal bounds,
        /// drops through the floor, or runs out of flight time.</summary>
        public static bool Missed(Vector2 to, float time)
        {
            // The left bound is fixed at -MissMargin (-2) whatever the arena; only the right and
            // bottom bounds follow the arena.
            return to.x < -MissMargin || to.x > MissMaxX || to.y < MissMinY
                || time >= MaxFlightSeconds;
        }
        public const float MissMargin = 2f;
        public const float MaxFlightSeconds = 12f;
        public const float Gravity = 9.8f;
        public const float ProjectileRadius = 0.19411765f;
        public const float TerrainKnot = 0.125f;
        public const float DirectDamage = 34f, SplashPeak = 22f;

        public static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        public static Vector2 Position(Vector2 origin, Vector2 velocity, float time)
        {
            return origin + velocity * time + Vector2.down * (0.5f * Gravity * time * time);
        }

        /// <summary>Trajectory under gravity plus constant horizontal wind.
        /// wind==0 reproduces the windless expression exactly (the explicit
        /// early out).</summary>
        public static Vector2 Position(Vector2 origin, Vector2 velocity, float time, float wind)
        {
            // The early out keeps the windless result bit-for-bit identical to the three-argument
            // overload rather than merely numerically close.
            if (wind == 0f) return Position(origin, velocity, time);
            return origin + velocity * time + new Vector2(0.5f * wind * time * time,
                -0.5f * Gravity * time * time);
        }

        /// <summary>Exact derivative of Position(t): v0 + (wind*t, -g*t).</summary>
        public static Vector2 Velocity(Vector2 velocity, float time, float wind)
        {
            return velocity + new Vector2(wind * time, -Gravity * time);
        }
        public static Vector2 Launch(float angle, float power, int direction)
        {
            float a = angle * Mathf.Deg2Rad;
            // InverseLerp clamps, so power 10 or below gives speed 5, power 100 or above gives 23,
            // and power 55 gives 14.
            float speed = Mathf.Lerp(5, 23, Mathf.InverseLerp(10, 100, power));
            return new Vector2(Mathf.Cos(a) * speed * direction, Mathf.Sin(a) * speed);
        }
        public static Vector2 Direction(float angle, int direction)
        {
            float a = angle * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a) * direction, Mathf.Sin(a));
        }

        /// <summary>Inverse of Launch's speed mapping: the power (10..100) whose
        /// muzzle speed is `speed`; speeds outside [5, 23] clamp to the power
        /// range.</summary>
        public static float EquivalentPower(float speed)
        {
            // Unlike Launch this is written out by hand; speed 14 gives 10 + 90 * 9 / 18 = 55.
            return Mathf.Clamp(10f + 90f * (speed - 5f) / 18f, 10f, 100f);
        }
        /// <summary>Earliest fraction at which a projectile's circular center first
        /// overlaps a body.</summary>
        public static bool SweepCircle(Vector2 from, Vector2 to, Vector2 center, float radius, out float fraction)
        {
            // Solves |offset + t * delta| = radius for the smaller root t. Example: from (-10,0)
            // to (10,0) against a unit circle at the origin gives c = 99, a = 400, b = -200, disc
            // = 400, so t = (200 - 20) / 400 = 0.45.
            Vector2 delta = to - from, offset = from - center;
            float c = Vector2.Dot(offset, offset) - radius * radius;
            fraction = 0f;
            // A start point already inside or on the circle is reported as a hit at fraction 0.
            if (c <= 0f) return true;
            float a = Vector2.Dot(delta, delta);
            // A near-zero-length step that starts outside cannot enter, so it is a miss.
            if (a < 0.0000001f) return false;
            float b = Vector2.Dot(offset, delta), disc = b * b - a * c;
            if (disc < 0f) return false;
            float t = (-b - Mathf.Sqrt(disc)) / a;
            // A negative root means the circle lies behind the start, and a root past 1 means the
            // step ends before reaching it.
            if (t < 0f || t > 1f) return false;
            fraction = t;
            return true;
        }

        public static bool SweepTerrain(Vector2 from, Vector2 to, System.Func<float, float> height, out float fraction)
        {
            // Starting inside the terrain counts as an immediate contact at fraction 0.
            if (BelowTerrain(from, height))
            {
                fraction = 0f;
                return true;
            }
            // Samples every 0.025 units along the segment, at least once; a 16-unit segment gives
            // 640 samples.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / 0.025f));
            float previous = 0f;
            for (int i = 1; i <= steps; ++i)
            {
                float current = (float)i / steps;
                float knot;
                bool below = BelowTerrain(Vector2.Lerp(from, to, current), height);
                // When the sample itself is clear, KnotContact still looks between the previous
                // and current samples, so a narrow peak between two clear samples is not skipped.
                knot = below ? current : KnotContact(from, to, previous, current, height);
                if (knot >= 0f)
                {
                    // Bisection between the last clear fraction and the first below fraction;
                    // twelve halvings narrow the contact to 1/4096 of one sample interval.
                    float clear = previous, hit = knot;
                    for (int j = 0; j < 12; ++j)
                    {
                        float m = (clear + hit) * 0.5f;
                        if (BelowTerrain(Vector2.Lerp(from, to, m), height)) hit = m;
                        else clear = m;
                    }
                    fraction = hit;
                    return true;
                }
                previous = current;
            }
            fraction = 0f;
            return false;
        }

        static bool BelowTerrain(Vector2 p, System.Func<float, float> height)
        {
            // X is clamped into the terrain width, so points beyond either edge test against the
            // edge height; the projectile radius is subtracted so contact is at the circle's
            // bottom.
            return p.y - ProjectileRadius <= height(Mathf.Clamp(p.x, 0f, MM2Terrain.Width));
        }

        static float KnotContact(Vector2 from, Vector2 to, float t0, float t1,
            System.Func<float, float> height)
        {
            float dx = to.x - from.x;
            // A vertical segment crosses no knot x positions, so -1 (no contact) is returned.
            if (Mathf.Abs(dx) < 0.0000001f) return -1f;
            float x0 = Mathf.Clamp(from.x + dx * t0, 0f, MM2Terrain.Width);
            float x1 = Mathf.Clamp(from.x + dx * t1, 0f, MM2Terrain.Width);
            int first = Mathf.CeilToInt(Mathf.Min(x0, x1) / TerrainKnot);
            int last = Mathf.FloorToInt(Mathf.Max(x0, x1) / TerrainKnot);
            for (int offset = 0, count = last - first; offset <= count; ++offset)
            {
                // Knots are visited in the direction of travel, so the first below one found is
                // the earliest along the segment.
                int k = dx > 0f ? first + offset : last - offset;
                float t = (k * TerrainKnot - from.x) / dx;
                // The strict bounds exclude the two samples themselves, which the caller has
                // already tested.
                if (t > t0 && t < t1 && BelowTerrain(Vector2.Lerp(from, to, t), height))
                    return t;
            }
            return -1f;
        }
        public struct FlightResult
        {
            /// <summary>
            /// Landed is false on a miss or on exhausting the step budget; contact then holds the
            /// last step's end point, and hitBody stays -1 unless a body was struck.
            /// </summary>
            public bool landed;
            public Vector2 contact;
            public int hitBody;
            public float time;
            public int steps;
        }
        /// <summary>Steps the shot at a fixed rate, sweeping each step against the
        /// terrain and every body, until it lands or misses.</summary>
        public static FlightResult Fly(Vector2 origin, Vector2 velocity, float wind,
            System.Func<float, float> height, Vector2[] bodies, float radius)
        { return Fly(origin, velocity, wind, height, bodies, radius, -1); }
        /// <summary>As above, with the shooter's own body exempted while the
        /// launch exemption holds for the step's start point.</summary>
        public static FlightResult Fly(Vector2 origin, Vector2 velocity, float wind,
            System.Func<float, float> height, Vector2[] bodies, float radius, int shooter)
        {
            // 1440 steps at 1/120 s cover the 12-second MaxFlightSeconds limit.
            const float dt = 1f / 120f;
            var result = new FlightResult { hitBody = -1 };
            float time = 0f;
            for (int step = 0; step < 1440; ++step)
            {
                // Both ends of the step are recomputed from the origin in closed form, so no
                // integration error builds up across steps.
                Vector2 point = Position(origin, velocity, time, wind);
                Vector2 next = Position(origin, velocity, time + dt, wind);
                // 2 is a sentinel above any valid fraction, meaning no contact yet this step.
                float earliest = 2f;
                float hit;
                int target = -1;
                // Terrain is tested first and bodies replace it only when strictly earlier, so a
                // tie is reported as a terrain hit with hitBody -1.
                if (SweepTerrain(point, next, height, out hit)) earliest = hit;
                if (bodies != null)
                    for (int i = 0; i < bodies.Length; ++i)
                    {
                        Vector2 feet = MM2BodyGeometry.FeetFromCenter(bodies[i]);
                        // With shooter -1 no index matches, so no body is exempted.
                        if (i == shooter && MM2BodyGeometry.LaunchExempt(point, feet, radius))
                            continue;
                        if (MM2BodyGeometry.SweepExpanded(point, next, feet,
                            radius, out hit) && hit < earliest)
                        { earliest = hit; target = i; }
                    }
                time += dt;
                result.steps = step + 1;
                result.time = time;
                if (earliest <= 1f)
                {
                    result.landed = true;
                    result.contact = Vector2.Lerp(point, next, earliest);
                    result.hitBody = target;
                    return result;
                }
                result.contact = next;
                // Contact is checked before the miss test, so a step that both hits and leaves the
                // bounds still counts as a landing.
                if (Missed(next, time)) return result;
            }
            return result;
        }

        public static float SplashDamage(float distance, bool direct)
        {
            // Splash is full 22 up to distance 0.9, then falls linearly to 0 at 4.3; distance 2
            // gives about 14.9 and distance 3 about 8.4.
            if (!direct) return SplashPeak * Mathf.Clamp01(1f - Mathf.Max(0f, distance - .9f) / 3.4f);
            return DirectDamage;
        }
        public static bool CanAct(bool ready, bool flying, bool settling, bool finished)
        { return ready && !flying && !settling && !finished; }
    }
}
