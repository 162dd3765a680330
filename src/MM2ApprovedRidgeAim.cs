/*
 * Tries every angle from 15 to 80 and every power from 30 to 100, in steps of 5, flying each shot
 * through MM2Ballistics.Fly from the muzzle point. It keeps the landing nearest targetX that hits
 * no body and lands less than 2.25 units away.
 */
using System;
using UnityEngine;

namespace Moonmail2 {
    // Exhaustive exact-physics aim planner: searches the angle/power grid for
    // the landing closest to the target x that does not hit a body.
    public static class MM2ApprovedRidgeAim {
        public struct Choice {
            public bool found;
            public float angle, power;
            public Vector2 contact;
        }
        public static Choice Find(Vector2 feet, int facing, float wind,
            Func<float, float> height, Vector2[] bodies, float targetX = 24f) {
            Choice best = new Choice();
            // Because the comparison is strict, a tie keeps the earlier candidate, which has the
            // lower angle and then the lower power.
            float bestError = float.PositiveInfinity;
            for (int a = 15; a <= 80; a += 5)
                for (int p = 30; p <= 100; p += 5) {
                    Vector2 d = MM2Ballistics.Direction(a, facing);
                    Vector2 start = feet + MM2BodyGeometry.MuzzleOffset(facing, d);
                    // Power is a percentage of MaxLaunchSpeed, so p = 50 launches at half speed.
                    Vector2 velocity = d * (MM2Duel.MaxLaunchSpeed * p / 100f);
                    MM2Ballistics.FlightResult r = MM2Ballistics.Fly(
                        start, velocity, wind, height, bodies,
                        MM2Duel.HitRadius + MM2Ballistics.ProjectileRadius);
                    float e = Mathf.Abs(r.contact.x - targetX);
                    // If no shot qualifies, the default Choice is returned with found still false.
                    if (r.landed && r.hitBody < 0 && e < bestError && e < 2.25f) {
                        bestError = e;
                        best = new Choice {
                            found = true, angle = a, power = p,
                            contact = r.contact
                        };
                    }
                }
            return best;
        }
    }
}
