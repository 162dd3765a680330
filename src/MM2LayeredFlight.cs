/*
 * Finds where a shot leaves a body and traces its flight through layered terrain and unit bodies.
 * Muzzle pulls the start point back to the first terrain contact between the body centre and the
 * gun mouth. Trace advances the ballistic path in 1/120 s segments and sweeps each segment against
 * terrain and every body. It reports the earliest contact, or a miss.
 */
using UnityEngine;

namespace Moonmail2
{
    public static class MM2LayeredFlight
    {
        /// <summary>
        /// Unit is -1 unless a body was hit. TerrainHit holds the segment's terrain sweep result,
        /// even when a body was struck first.
        /// </summary>
        public struct Result
        {
            public bool Contact;
            public int Unit;
            public float Time;
            public Vector2 Point;
            public MM2LayeredTerrain.Hit TerrainHit;
        }

        public static Vector2 Muzzle(MM2LayeredTerrain terrain,
                                     Vector2 feet,
                                     float angle, int direction)
        {
            Vector2 center = MM2BodyGeometry.Center(feet);
            Vector2 mouth = feet +
                MM2BodyGeometry.MuzzleOffset(direction,
                    MM2Ballistics.Direction(angle, direction));
            // A mouth inside or beyond a wall would start the shot past it, so the swept contact
            // point is used instead.
            return terrain.Sweep(center.x, center.y, mouth.x, mouth.y,
                MM2Ballistics.ProjectileRadius, out MM2LayeredTerrain.Hit hit) ?
                    new Vector2(hit.X, hit.Y) : mouth;
        }

        public static Result Trace(MM2LayeredTerrain terrain, Vector2 origin,
                                   Vector2 velocity, float wind,
                                   Vector2[] feet)
        {
            return Trace(terrain, origin, velocity, wind, feet, -1);
        }

        public static Result Trace(MM2LayeredTerrain terrain, Vector2 origin,
                                   Vector2 velocity, float wind,
                                   Vector2[] feet,
                                   int shooter, int teamSize = 0)
        {
            float t = 0f;
            // At most 1440 segments, that is 12 s of flight.
            for (int i = 0; i < 1440; i++)
            {
                Vector2 a = MM2Ballistics.Position(origin, velocity, t, wind);
                Vector2 b = MM2Ballistics.Position(origin, velocity,
                    t + 1f / 120f, wind);
                // Fractions run from 0 to 1 along the segment, so 2 means nothing has been found
                // yet.
                float best = 2f;
                int who = -1;
                if (terrain.Sweep(a.x, a.y, b.x, b.y, MM2Ballistics.ProjectileRadius,
                    out MM2LayeredTerrain.Hit wall))
                {
                    best = wall.Fraction;
                }
                if (feet != null)
                {
                    for (int f = 0; f < feet.Length; f++)
                    {
                        float fraction;
                        // The team filter applies only when both a shooter and a team size are
                        // given. The shooter's own body is still swept, with the own-body flag
                        // set.
                        if ((teamSize <= 0 || shooter < 0 ||
                             MM2TeamInteraction.ShotAffects(shooter, f,
                                 teamSize)) &&
                            MM2BodyGeometry.SweepShot(a, b, feet[f],
                                f == shooter, out fraction) &&
                            fraction < best)
                        {
                            // A body wins only when it is strictly earlier along the segment than
                            // the terrain hit.
                            best = fraction;
                            who = f;
                        }
                    }
                }
                t += 1f / 120f;
                if (best <= 1f)
                {
                    return new Result
                    {
                        Contact = true,
                        Unit = who,
                        Time = t,
                        Point = Vector2.Lerp(a, b, best),
                        TerrainHit = wall
                    };
                }
                // Leaving the play area or reaching the flight limit ends the trace with no
                // contact, reporting the segment's end point.
                if (b.x < -MM2Ballistics.MissMargin || b.x > MM2Ballistics.LegacyMissMaxX || b.y < MM2Ballistics.LegacyMissMinY || t >= MM2Ballistics.MaxFlightSeconds)
                {
                    return new Result { Unit = -1, Point = b, Time = t };
                }
            }
            return new Result { Unit = -1, Time = t };
        }
    }
}
