/*
 * Tests contact between a moving projectile and a body shaped as an upright capsule above its feet
 * point, in scene units scaled by MM2LayoutLab.BodyScale, which every size property reads at each
 * access. SweepExpanded is the core: it moves into feet-relative coordinates, reports a hit at
 * fraction 0 when the start already lies inside, and otherwise takes the earliest entry among the
 * two vertical faces and the two end circles. Sweep and SweepShot use the body radius grown by the
 * projectile radius, and SweepShot exempts a shooter whose shot starts inside its own expanded
 * body.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    // Pure body/projectile contact in scene-logical metres.
    public static class MM2BodyGeometry
    {
        public const float Unit = 2.2f;              // one level interval
        public const float BaseRadius = 0.7117647f;
        public const float BaseUpperY = 1.4882352f;
        /// <summary>
        /// Half a Unit, 1.1 before scaling.
        /// </summary>
        public const float BaseCenterY = Unit * 0.5f;
        public const float ProjectilePadding = MM2Ballistics.ProjectileRadius;
        public const float BasePivotX = 1.0f;
        public const float BaseBarrel = 1.25f;
        public static float Scale { get { return MM2LayoutLab.BodyScale; } }
        public static float Radius { get { return BaseRadius * MM2LayoutLab.BodyScale; } }
        public static float LowerY { get { return Radius; } }
        public static float UpperY { get { return BaseUpperY * MM2LayoutLab.BodyScale; } }
        public static float CenterY { get { return BaseCenterY * MM2LayoutLab.BodyScale; } }
        /// <summary>
        /// Grows the body by the projectile radius, so the projectile's centre path can be tested
        /// as a line segment.
        /// </summary>
        public static float ExpandedRadius { get { return Radius + ProjectilePadding; } }

        /// <summary>
        /// Offset from the feet: pivot beside and above the feet, then the barrel length along
        /// direction. With facing 1, scale 1 and direction (1, 0): (1.0, 1.1) + (1.25, 0) = (2.25,
        /// 1.1).
        /// </summary>
        public static Vector2 MuzzleOffset(int facing, Vector2 direction)
        {
            float s = MM2LayoutLab.BodyScale;
            return new Vector2(facing * BasePivotX * s, BaseCenterY * s) + direction * (BaseBarrel * s);
        }

        public static Vector2 Center(Vector2 feet)
        {
            return feet + Vector2.up * CenterY;
        }

        public static Vector2 FeetFromCenter(Vector2 center)
        {
            return center - Vector2.up * CenterY;
        }

        public static bool Sweep(Vector2 from, Vector2 to, Vector2 feet, out float fraction)
        {
            return SweepExpanded(from, to, feet, ExpandedRadius, out fraction);
        }

        // A shot whose origin already lies inside the shooter's own expanded
        // body does not collide with that body.
        public static bool LaunchExempt(Vector2 from, Vector2 shooterFeet, float radius)
        {
            // A zero-length segment can hit only through the start-inside test, because
            // SweepExpanded returns false for zero length after that test.
            float ignored;
            return SweepExpanded(from, from, shooterFeet, radius, out ignored);
        }

        public static bool SweepShot(Vector2 from, Vector2 to, Vector2 feet, bool isShooter, out float fraction)
        {
            // An exempt shooter reports no hit, with fraction left at 0.
            fraction = 0f;
            if (isShooter && LaunchExempt(from, feet, ExpandedRadius)) return false;
            return Sweep(from, to, feet, out fraction);
        }

        // Capsule body: two vertical faces, rounded bottom/top.
        // fraction = first entry into the expanded body.
        public static bool SweepExpanded(Vector2 from, Vector2 to, Vector2 feet, float radius, out float fraction)
        {
            fraction = 0f;
            // Non-finite coordinates or a negative radius return false with fraction 0.
            if (!MM2Ballistics.Finite(from.x) || !MM2Ballistics.Finite(from.y)
                || !MM2Ballistics.Finite(to.x) || !MM2Ballistics.Finite(to.y)
                || !MM2Ballistics.Finite(feet.x) || !MM2Ballistics.Finite(feet.y)
                || !MM2Ballistics.Finite(radius) || radius < 0f) return false;

            double bx = from.x - feet.x, by = from.y - feet.y;
            double dx = to.x - from.x, dy = to.y - from.y;
            double r = radius, low = LowerY, high = UpperY;
            // Clamps the start height to the core segment between the two circle centres (LowerY
            // to UpperY) and measures the distance to it. Within radius means the start is inside,
            // so the result is a hit at fraction 0.
            double clamped = Math.Max(low, Math.Min(high, by));
            double cy = by - clamped;
            if (bx * bx + cy * cy <= r * r) return true;

            double a = dx * dx + dy * dy;
            // A stationary point outside the capsule cannot enter it.
            if (a == 0.0) return false;
            double best = double.PositiveInfinity;
            // Face crossings at x = ±r exist only for horizontal motion; Side keeps the first one
            // whose height lies within the straight band.
            if (dx != 0.0)
            {
                Side((-r - bx) / dx, by, dy, low, high, ref best);
                Side(( r - bx) / dx, by, dy, low, high, ref best);
            }
            // End circles centred at LowerY and UpperY above the feet catch entries through the
            // rounded bottom and top.
            Cap(bx, by - low, dx, dy, a, r, ref best);
            Cap(bx, by - high, dx, dy, a, r, ref best);
            if (double.IsInfinity(best)) return false;
            fraction = (float)best;
            return true;
        }

        /// <summary>
        /// Accepts t only in [0, 1], earlier than the best so far, and at a height within the
        /// straight band.
        /// </summary>
        static void Side(double t, double y, double dy, double low, double high, ref double first)
        {
            if (t < 0.0 || t > 1.0 || t >= first) return;
            double py = y + dy * t;
            if (py >= low && py <= high) first = t;
        }

        /// <summary>
        /// Solves |p + t·d|² = r², that is a·t² + 2b·t + c = 0. The discriminant b² − a·c equals
        /// a·r² − cross², so no hit exists when the path passes farther than r from the centre.
        /// </summary>
        static void Cap(double x, double y, double dx, double dy, double a, double r, ref double first)
        {
            double b = x * dx + y * dy;
            double c = x * x + y * y - r * r;
            double cross = x * dy - y * dx;
            double disc = a * r * r - cross * cross;
            if (disc < 0.0) return;
            double sq = Math.Sqrt(disc);
            // Numerically stable roots: no catastrophic cancellation between
            // classically formed solutions at strict tangency.
            double q = -b - (b >= 0.0 ? sq : -sq);
            double t0, t1;
            // q is zero only when b and the square root are both zero, which is a double root at t
            // = 0.
            if (q == 0.0) { t0 = t1 = -b / a; }
            else { t0 = q / a; t1 = c / q; }
            if (t0 > t1) { double tmp = t0; t0 = t1; t1 = tmp; }
            // The smaller root, the entry, is preferred; the larger is taken only when the smaller
            // one is outside [0, 1] or not earlier.
            if (t0 >= 0.0 && t0 <= 1.0 && t0 < first) { first = t0; return; }
            if (t1 >= 0.0 && t1 <= 1.0 && t1 < first) first = t1;
        }
    }
}
