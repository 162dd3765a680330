/*
 * Runs headless checks of team interaction rules and throws at the first failure, so Run returns 0
 * only when every check passed. It tests every shooter/target pair for sizes 1 to 4 against
 * ShotAffects and BlocksMovement. It then traces swept shots over flat terrain with and without a
 * team filter, steps two stacked bodies as allies and as rivals, and pins the shared body
 * dimensions.
 */
using System;
using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// Headless proofs for allied/opponent projectile and displacement routing.
    /// </summary>
    public static class MM2TeamInteractionChecks {
        /// <summary>
        /// Logging is skipped when log is null; the exhaustive loop passes null so it does not
        /// print one line per pair.
        /// </summary>
        static void Require(bool ok, string name, Action<string> log) {
            if (!ok) throw new InvalidOperationException("MM2_TEAM_INTERACTION_FAIL " + name);
            if (log != null) log("PASS " + name);
        }

        public static int Run(Action<string> log) {
            /* Every existing 1v1-through-4v4 side/slot pair. */
            for (int size = 1; size <= 4; size++) for (int shooter = 0; shooter < size * 2; shooter++)
                for (int target = 0; target < size * 2; target++) {
                    // A unit's side is unit / size. For size 2 and shooter 1, target 0 is an ally
                    // and must be unaffected, while target 1 (itself) and targets 2 and 3 must be
                    // affected.
                    bool same = target != shooter && target / size == shooter / size;
                    Require(MM2TeamInteraction.ShotAffects(shooter, target, size) == !same, "shot eligibility " + size + "/" + shooter + "/" + target, null);
                    // Only units on the opposite side block movement; neither the unit itself nor
                    // an ally does.
                    Require(MM2TeamInteraction.BlocksMovement(shooter, target, size) == (target / size != shooter / size),
                        "movement eligibility", null);
                }
            if (log != null) log("PASS shots and movement across every side and slot in 1v1 through 4v4");

            var world = new MM2LayeredTerrain(768, 416, 16f / 256f, -8f);
            world.Fill(0, -8f, 48f, 0);

            /* Shot path: the live allied unit is swept first, the later opponent is hit. */
            Vector2[] carriers = { new Vector2(8f, 0f), new Vector2(13f, 0f), new Vector2(19f, 0f), new Vector2(26f, 0f) };
            // Carriers sit at x 8, 13, 19 and 26, and the final argument is 2, so units 0 and 1
            // are allies of shooter 0. The shot sweeps past unit 1 and must stop at unit 2.
            var hit = MM2LayeredFlight.Trace(world, new Vector2(10f, 1.1f), new Vector2(23f, 2f), 0f,
                carriers, 0, 2);
            Require(hit.Contact && hit.Unit == 2, "real swept trajectory crosses ally and hits opponent", log);

            /* Without a team filter the ally arrives first. Self-hit remains
               possible and still deals splash. */
            var allyWasFirst = MM2LayeredFlight.Trace(world, new Vector2(10f, 1.1f), new Vector2(23f, 2f), 0f,
                carriers, 0, 0);
            // The same trace with a final argument of 0 stops at unit 1, which shows the fixture
            // really crosses the ally.
            Require(allyWasFirst.Contact && allyWasFirst.Unit == 1, "fixture would hit ally without filtering", log);
            float fraction;
            Require(MM2BodyGeometry.SweepShot(new Vector2(11f, 1.1f), new Vector2(8f, 1.1f), carriers[0], true, out fraction),
                "returning shot can hit shooter", log);
            Require(MM2Ballistics.SplashDamage(0f, false) > 0f && MM2TeamInteraction.ShotAffects(0, 0, 2),
                "self splash remains damageable", log);

            /* Displacement: allied torsos are transparent blockers. Vertical fixture,
               not two occupants fighting for one standing cell. */
            var walkers = new[] {
                new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 12f, Y = 4f }),
                new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 1, X = 12f, Y = 0f })
            };
            // 600 steps of 1/120 s simulate five seconds. With size 2 both walkers are on side 0,
            // so the upper one must fall through to y 0.
            for (int step = 0; step < 600; step++)
                MM2LayeredWorld.Step(world, walkers, new[] { true, true }, 1f / 120f, 2);
            Require(walkers[0].Grounded && walkers[0].Y == 0 && walkers[1].Y == 0,
                "allies pass vertically rather than standing on teammate heads", log);

            var rivals = new[] {
                new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 12f, Y = 4f }),
                new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 1, X = 12f, Y = 0f })
            };
            // With size 1, units 0 and 1 are on opposite sides, so the upper body must rest
            // exactly at Clearance on top of the lower one.
            for (int step = 0; step < 600; step++)
                MM2LayeredWorld.Step(world, rivals, new[] { true, true }, 1f / 120f, 1);
            Require(rivals[0].Y == MM2LayeredBody.Clearance, "opponent body contact is retained", log);

            /* Provenance/invariants: no new body mechanics were introduced. */
            Require(Math.Abs(MM2TeamSpawns.Footprint - 0.9f) < 1e-5f &&
                Math.Abs(MM2BodyGeometry.Radius * 2f - 1.4235294f) < 1e-5f,
                "shared body capsule dimensions unchanged", log);
            if (log != null) log("MM2_TEAM_INTERACTION_CHECKS fail=0");
            return 0;
        }
    }
}
