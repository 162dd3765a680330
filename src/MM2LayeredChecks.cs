/*
 * Self-test suite for the layered terrain, body, flight and team code. Run returns the number of
 * passed checks, or throws InvalidOperationException at the first failure. For both non-empty
 * presets it checks floors, interior air, mirrored spawns, team turn rules, scripted breach
 * routes, wind drift and rebuild isolation. It then runs fixed geometry, collapse, movement,
 * body-contact and mapping scenarios. The count and logger are static and shared by every helper,
 * so two runs in progress at once would share one counter.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    public static class MM2LayeredChecks
    {
        /// <summary>
        /// Run sets both fields, and every helper reads them; the logger may be null.
        /// </summary>
        static int count;
        static Action<string> log;

        /// <summary>
        /// A failed check throws with its name, so nothing after it runs and count only ever
        /// reflects passes.
        /// </summary>
        static void Check(bool ok, string name)
        {
            if (!ok)
            {
                throw new InvalidOperationException("MM2_LAYERED_CHECK_FAIL " + name);
            }
            count++;
        }

        /// <summary>
        /// Compares with an absolute tolerance, and a failure's name carries both values.
        /// </summary>
        static void Near(float a, float b, float epsilon, string name)
        {
            Check(Math.Abs(a - b) <= epsilon,
                name + " actual=" + a + " expected=" + b);
        }

        public static int Run(Action<string> logger)
        {
            count = 0;
            log = logger;
            MM2LayeredPreset[] presets =
            {
                MM2LayeredPreset.TwoLevels,
                MM2LayeredPreset.ShelteredOutposts
            };
            foreach (MM2LayeredPreset preset in presets)
            {
                MM2LayeredTerrain t = MM2LayeredPresets.Build(preset);
                // Both presets must offer walkable floors at heights 0 and 5 above the same point
                // x = 8, using the base footprint.
                Check(t.Floors(8f, MM2LayeredBody.BaseHalfWidth, MM2LayeredBody.BaseClearance).Contains(0f) &&
                      t.Floors(8f, MM2LayeredBody.BaseHalfWidth, MM2LayeredBody.BaseClearance).Contains(5f),
                    preset + " overlapping-x floors");
                // At x = 8, heights 1.1 and 6.1 lie just above the ground and just above the slab,
                // while 4.5 lies inside the slab that spans 3.5 to 5.
                Check(!t.Contains(8f, 1.1f) && !t.Contains(8f, 6.1f) &&
                      t.Contains(8f, 4.5f),
                    preset + " real interior air and slab");
                for (int size = 2; size <= 4; size++)
                {
                    MM2LayeredSpawn[] spawns = MM2LayeredPresets.Spawns(t, size);
                    Check(spawns.Length == size * 2, "equal size " + size);
                    for (int i = 0; i < size; i++)
                    {
                        // Spawns mirror about x = 24, so partners' X values sum to 48 (8 and 40,
                        // or 12 and 36).
                        Near(spawns[i].X + spawns[i + size].X,
                             48f, .0001f, "mirror x");
                        Near(spawns[i].Y, spawns[i + size].Y, .0001f, "mirror floor");
                        Check(spawns[i].UnitId == i &&
                              spawns[i + size].UnitId == i + size,
                            "stable unit IDs");
                        // The box starts .001 above the feet so the floor itself does not count as
                        // overlap.
                        Check(!t.Overlaps(spawns[i].X - MM2LayeredBody.BaseHalfWidth,
                                          spawns[i].Y + .001f,
                                          spawns[i].X + MM2LayeredBody.BaseHalfWidth,
                                          spawns[i].Y + MM2LayeredBody.BaseClearance),
                            "spawn clearance");
                    }
                    for (int humans = 1; humans <= 4; humans++)
                    {
                        MM2Teams teams = new MM2Teams(size, humans);
                        Check(teams.Count == size * 2 && teams.Humans == humans,
                            "people independent from units");
                        // On each of size*4 turns the owner fires once, a second shot in the same
                        // turn is refused, and Advance hands the turn to the other side.
                        for (int n = 0; n < size * 4; n++)
                        {
                            int before = teams.ActiveUnit;
                            int beforeSide = teams.ActiveSide;
                            int owner = teams.Owner(before);
                            Check(teams.CommitShot(owner),
                                "correct owner can shoot");
                            Check(!teams.CommitShot(owner), "one shot per turn");
                            Check(teams.Advance() && teams.ActiveSide != beforeSide,
                                "alternating sides");
                        }
                        // Knocks out the last unit of side 0, then runs 12 turns to show that unit
                        // is skipped while keeping its ID and owner.
                        int down = size - 1;
                        int originalOwner = teams.Owner(down);
                        teams.KnockOut(down);
                        for (int n = 0; n < 12; n++)
                        {
                            teams.Advance();
                            Check(teams.ActiveUnit != down,
                                "KO skipped without compacting IDs");
                        }
                        Check(teams.Owner(down) == originalOwner &&
                              teams.Living(0) == size - 1,
                            "ownership survives casualties");
                        teams.Reset();
                        Check(teams.Living(0) == size && teams.Turn == 1, "teams reset");
                    }
                }
                Check(t.Floors(8f, MM2LayeredBody.BaseHalfWidth, MM2LayeredBody.BaseClearance).Count >= 2,
                    "both walkable floors retained after team checks");
                // Route proofs and wind checks run from both floor heights.
                foreach (float floor in new[] { 0f, 5f })
                {
                    ProveProgressiveRoute(preset, floor);
                    for (int size = 2; size <= 4; size++)
                    {
                        // Floor index 0 is the ground and 1 is the slab.
                        ProveSquadRoute(preset, size, floor == 0 ? 0 : 1);
                    }
                    foreach (int wind in new[] { -4, 0, 4 })
                    {
                        Vector2 m = MM2LayeredFlight.Muzzle(t, new Vector2(8f, floor),
                            15f, 1);
                        Vector2 v = MM2Ballistics.Launch(15f, 100f, 1);
                        // With the same muzzle and launch, wind shifts x at t = 1 s by .5 * a *
                        // 1². Wind 4 gives acceleration 1.6 and a shift of .8.
                        Near(MM2Ballistics.Position(m, v, 1f,
                                    MM2SolarWind.Acceleration(wind)).x -
                             MM2Ballistics.Position(m, v, 1f, 0f).x,
                            .5f * MM2SolarWind.Acceleration(wind),
                            .00001f, "wind moves high/low route");
                    }
                }

                MM2LayeredTerrain front = t;
                // A level shot at y = 2 from x = 13 must hit the pillar starting at x = 15. After
                // carving it, a newly built preset must carry none of that damage.
                Check(front.Sweep(13f, 2f, 18f, 2f, MM2Ballistics.ProjectileRadius,
                    out MM2LayeredTerrain.Hit frontHit), "front wall contact");
                front.Carve(frontHit);
                MM2LayeredTerrain fresh = MM2LayeredPresets.Build(preset);
                Check(fresh.RemovedCells == 0 && fresh.FallingCount == 0 &&
                      fresh.Contains(15.125f, 2f),
                    "reset replaces damage and pending debris");
                Check(front.RemovedCells > 0 && front != fresh,
                    "reset does not alias old model");
            }

            // The fixed scenarios add to the same count.
            Geometry();
            Collapse();
            Movement();
            BodyContacts();
            Mapping();
            if (log != null)
            {
                log("MM2_LAYERED_CHECKS pass=" + count + " fail=0");
            }
            return count;
        }

        /// <summary>
        /// Fires shots at 15 degrees and full power, with no wind, from x = 8 at a target at x = 40
        /// on the same floor. It carves each terrain hit and lets debris settle until the target is
        /// hit. Returns the number of breaching shots, and throws if 16 shots are not enough.
        /// </summary>
        public static int ProveProgressiveRoute(MM2LayeredPreset preset,
                                                 float feet)
        {
            MM2LayeredTerrain terrain = MM2LayeredPresets.Build(preset);
            Vector2[] bodies =
            {
                new Vector2(8f, feet), new Vector2(40f, feet)
            };
            int breaches = 0;
            for (int shot = 0; shot < 16; shot++)
            {
                Vector2 muzzle = MM2LayeredFlight.Muzzle(terrain, bodies[0], 15f, 1);
                MM2LayeredFlight.Result r = MM2LayeredFlight.Trace(terrain,
                    muzzle, MM2Ballistics.Launch(15f, 100f, 1), 0f, bodies);
                // The trace uses the overload without a shooter, so the shooter's own body can be
                // hit; the next checks reject that case.
                Check(r.Contact, "legal shot contacts terrain or unit");
                if (r.Unit == 1)
                {
                    if (log != null)
                    {
                        log("MM2_LAYERED_ROUTE preset=" + preset + " floor=" +
                            feet + " angle=15 power=100 wind=0 breachShots=" +
                            breaches + " direct=true");
                    }
                    return breaches;
                }
                Check(r.Unit < 0, "breach does not hit shooter");
                Check(terrain.Carve(r.TerrainHit) > 0,
                    "legal shot progresses breach");
                breaches++;
                // Allows up to 600 terrain steps of 1/120 s, that is 5 s of debris fall per shot.
                for (int i = 0; i < 600 && terrain.FallingCount > 0; i++)
                {
                    terrain.Step(1f / 120f);
                }
                Check(terrain.FallingCount == 0,
                    "breach debris settles finitely");
            }
            throw new InvalidOperationException("No finite wind0 progressive route: " +
                preset + " floor=" + feet);
        }

        /// <summary>
        /// Fixed-geometry checks of sweep accuracy, carving depth, round-corner contact, mesh area
        /// and oblique cut depth.
        /// </summary>
        static void Geometry()
        {
            MM2LayeredTerrain t = new MM2LayeredTerrain();
            t.Fill(0f, -8f, 48f, 0f);
            t.Fill(20f, 0f, 22f, 6f);
            // The projectile radius is .19411765. A single 46 m sweep must still
            // stop at the 2 m wall.
            Check(t.Sweep(1f, 3f, 47f, 3f, MM2Ballistics.ProjectileRadius,
                out MM2LayeredTerrain.Hit h), "fast sweep does not tunnel");
            // The wall face is at x = 20, and the round projectile touches it one radius short: 20
            // - .19411765 = 19.805882.
            Near(h.X, 19.805882f, .0001f, "exact first face contact");
            int before = t.CellCount;
            Check(t.Carve(h) > 0 && t.CellCount < before,
                "actual occupied material removed");
            // x = 21.875 is the centre of the last .25 m column of the wall from 20 to 22.
            Check(t.Contains(21.875f, 3f),
                "one shallow shot cannot erase two metre wall");
            Check(t.Sweep(1f, 3f, 47f, 3f, MM2Ballistics.ProjectileRadius, out h),
                "remaining wall still collides");
            // After up to four more carves along the same line, the sweep must find no terrain.
            for (int i = 0; i < 4 &&
                 t.Sweep(18f, 3f, 24f, 3f, MM2Ballistics.ProjectileRadius, out h); i++)
            {
                t.Carve(h);
            }
            Check(!t.Sweep(18f, 3f, 24f, 3f, MM2Ballistics.ProjectileRadius, out h),
                "breached wall is air for collision");
            Check(!t.Contains(20.125f, 3f),
                "breached wall absent from mesh source");

            MM2LayeredTerrain exactCorner = new MM2LayeredTerrain();
            exactCorner.Fill(10f, 0f, 11f, 1f);
            // The corner is at (10, 1). The first centre is .1617647 from it on each axis, about
            // .2288 away, which is beyond the radius even though the point lies inside the box
            // grown by the radius. The second centre is .129412 off on each axis, about .1830
            // away, which is within the radius.
            Check(!exactCorner.Sweep(9.838235f, 1.1617647f,
                                     9.838235f, 1.1617647f,
                                     MM2Ballistics.ProjectileRadius, out h),
                "no inflated-AABB phantom corner");
            Check(exactCorner.Sweep(9.870588f, 1.1294118f,
                                    9.870588f, 1.1294118f,
                                    MM2Ballistics.ProjectileRadius, out h),
                "round projectile actual corner collision");

            MM2LayeredTerrain sheltered =
                MM2LayeredPresets.Build(MM2LayeredPreset.ShelteredOutposts);
            // The roof spans 8.5 to 10 over x = 8, so an upward sweep touches it at 8.5 -
            // .19411765 = 8.305882.
            Check(sheltered.Sweep(8f, 6.1f, 8f, 12f, MM2Ballistics.ProjectileRadius,
                out h), "high shot hits actual roof underside");
            Near(h.Y, 8.305882f, .0001f, "roof collision registered");
            sheltered.Carve(h);
            // 9.875 is the centre of the roof's top .25 m row, and one carve must leave it
            // standing.
            Check(sheltered.Contains(8f, 9.875f),
                "ceiling requires progressive destruction");
            float area = 0f;
            foreach (MM2LayeredTerrain.Rect r in sheltered.Rectangles())
            {
                area += (r.Right - r.Left) * (r.Top - r.Bottom);
            }
            // Each cell is .25 by .25 m (.0625 m²), so the rectangle list must cover exactly the
            // collision cells.
            Near(area, sheltered.CellCount * .0625f,
                .001f, "mesh rectangles equal collision cell volume");

            MM2LayeredTerrain oblique = new MM2LayeredTerrain();
            oblique.Fill(20f, 0f, 22f, 6f);
            float inv = (float)Math.Sqrt(.5);
            // The hit sits one radius outside the wall's top-left corner (20, 6), along the
            // diagonal normal (-inv, inv).
            oblique.Carve(new MM2LayeredTerrain.Hit
            {
                X = 20f - MM2Ballistics.ProjectileRadius * inv,
                Y = 6f + MM2Ballistics.ProjectileRadius * inv,
                NormalX = -inv,
                NormalY = inv
            });
            // Scans the wall's cells on the .25 m grid whose y starts at -8: x indices 80 to 87
            // cover 20 to 22 and y indices 32 to 55 cover 0 to 6. For every removed cell, its
            // farthest corner measured inward along the diagonal must stay within the bound.
            for (int xi = 80; xi < 88; xi++)
            {
                for (int yi = 32; yi < 56; yi++)
                {
                    if (!oblique.Contains((xi + .5f) * .25f,
                                          -8f + (yi + .5f) * .25f))
                    {
                        Check(((xi + 1) * .25f - 20f) * inv +
                              (6f - (-8f + yi * .25f)) * inv <= 1.0232692f,
                            "oblique cut respects full-cell depth bound");
                    }
                }
            }
        }

        /// <summary>
        /// Works like ProveProgressiveRoute, but full squads are real bodies stepped by
        /// MM2LayeredWorld. Breaches can therefore drop, crush or carry units between shots.
        /// </summary>
        static void ProveSquadRoute(MM2LayeredPreset preset, int size,
                                    int floor)
        {
            MM2LayeredTerrain terrain = MM2LayeredPresets.Build(preset);
            MM2LayeredSpawn[] spawns = MM2LayeredPresets.Spawns(terrain, size);
            MM2LayeredBody[] bodies = new MM2LayeredBody[spawns.Length];
            bool[] alive = new bool[spawns.Length];
            Vector2[] feet = new Vector2[spawns.Length];
            for (int i = 0; i < spawns.Length; i++)
            {
                bodies[i] = new MM2LayeredBody(spawns[i]);
                alive[i] = true;
            }
            // The shooter is a spawn slot on the requested floor. Slots 0 and 2 stand on the
            // ground and 1 and 3 on the slab, with 2 and 3 at x = 12. Adding size gives the
            // mirrored enemy, so size 3 on floor 1 gives shooter 1 and target 4.
            int shooter = floor == 0 ? (size >= 3 ? 2 : 0) :
                          (size == 4 ? 3 : 1);
            int target = size + shooter;
            // Shooters at x = 12 use 10 degrees, and those at x = 8 use 15.
            float angle = spawns[shooter].X > 10f ? 10f : 15f;
            for (int shot = 0; shot < 16; shot++)
            {
                Check(alive[shooter] && alive[target],
                    "squad route endpoints remain alive");
                for (int i = 0; i < feet.Length; i++)
                {
                    // Dead units are placed far outside the world so the trace cannot hit them.
                    feet[i] = alive[i] ? new Vector2(bodies[i].X, bodies[i].Y) :
                                         new Vector2(-10000f, -10000f);
                }
                Vector2 muzzle = MM2LayeredFlight.Muzzle(terrain,
                    feet[shooter], angle, 1);
                MM2LayeredFlight.Result r = MM2LayeredFlight.Trace(terrain,
                    muzzle, MM2Ballistics.Launch(angle, 100f, 1), 0f, feet);
                if (r.Unit == target)
                {
                    if (log != null)
                    {
                        log("MM2_LAYERED_SQUAD_ROUTE preset=" + preset +
                            " size=" + size + " floor=" + floor +
                            " shooter=" + shooter + " target=" + target +
                            " angle=" + angle + " power=100 wind=0 " +
                            "breachShots=" + shot);
                    }
                    return;
                }
                Check(r.Contact && r.Unit < 0, "full-squad shot does not hit ally");
                Check(terrain.Carve(r.TerrainHit) > 0,
                    "full-squad breach progresses");
                bool settled = false;
                // Steps for up to 5 s. A breach counts as settled only when no debris is falling
                // and every living unit is grounded. Crushed units are marked dead from then on.
                for (int i = 0; i < 600; i++)
                {
                    MM2LayeredWorld.Step(terrain, bodies, alive, 1f / 120f, 0);
                    settled = terrain.FallingCount == 0;
                    for (int j = 0; j < alive.Length; j++)
                    {
                        if (bodies[j].Crushed)
                        {
                            alive[j] = false;
                        }
                        if (alive[j] && !bodies[j].Grounded)
                        {
                            settled = false;
                        }
                    }
                    if (settled)
                    {
                        break;
                    }
                }
                Check(settled, "squad breach settles under actual core physics");
            }
            throw new InvalidOperationException("No finite full-squad route: " +
                preset + " size=" + size + " floor=" + floor);
        }

        /// <summary>
        /// Shoots out the pillar under a slab and checks three things: the slab falls as a chunk,
        /// carries the unit standing on it, and settles without losing cells.
        /// </summary>
        static void Collapse()
        {
            MM2LayeredTerrain t = new MM2LayeredTerrain();
            t.Fill(0f, -8f, 48f, 0f);
            t.Fill(6f, 0f, 7f, 3.5f);
            t.Fill(6f, 3.5f, 12f, 5f);
            // FloorId 52 matches the spawn code for feet at 5: (5 + 8) / .25.
            MM2LayeredBody upper = new MM2LayeredBody(new MM2LayeredSpawn
            {
                UnitId = 17, X = 10f, Y = 5f, FloorId = 52
            });
            Check(t.Sweep(4f, 1.5f, 8f, 1.5f, MM2Ballistics.ProjectileRadius,
                out MM2LayeredTerrain.Hit hit), "support pillar contact");
            t.Carve(hit);
            // If one carve does not detach the slab, a second shot along the same line must.
            if (t.FallingCount == 0)
            {
                Check(t.Sweep(4f, 1.5f, 8f, 1.5f, MM2Ballistics.ProjectileRadius,
                    out hit), "second shot reaches remaining support");
                t.Carve(hit);
            }
            Check(t.FallingCount > 0, "unsupported upper floor detaches");
            int mass = t.CellCount;
            t.Step(1f / 120f);
            upper.Step(t, 1f / 120f);
            // From rest, a 1/120 s tick drops about .00034 m, well inside the .01 window.
            Check(upper.Y < 5f && upper.Y > 5f - .01f,
                "first fall step is gravity, not teleport");
            Check(upper.UnitId == 17, "unit identity retained while falling");
            // 1200 ticks of 1/120 s give the chunk and the unit 10 s to settle.
            for (int i = 0; i < 1200; i++)
            {
                t.Step(1f / 120f);
                upper.Step(t, 1f / 120f);
            }
            Check(t.FallingCount == 0 && t.SettledChunks > 0,
                "detached floor settles on next support");
            Check(t.CellCount == mass, "collapse conserves remaining solid mass");
            Check(upper.Grounded && !upper.Crushed && upper.Y < 5f && upper.Y >= 0f,
                "upper unit settles on physical fallen slab");
            Check(t.SupportBelow(upper.X, upper.Y, MM2LayeredBody.BaseHalfWidth, MM2LayeredBody.BaseClearance,
                out MM2LayeredTerrain.Support support), "settled support exists");
            Near(upper.Y, support.Y, .0001f, "feet/support agreement");
            float area = 0f;
            foreach (MM2LayeredTerrain.Rect r in t.Rectangles())
            {
                area += (r.Right - r.Left) * (r.Top - r.Bottom);
            }
            Near(area, t.CellCount * .0625f, .001f,
                "settled mesh/collision mass agreement");
            t.Clear();
            Check(t.FallingCount == 0 && t.CellCount == 0 &&
                  t.SettledChunks == 0, "clear removes moving and settled structure");
        }

        /// <summary>
        /// The size-2 spawns put unit 0 on the ground and unit 1 on the slab, both at x = 8.
        /// </summary>
        static void Movement()
        {
            MM2LayeredTerrain t = MM2LayeredPresets.Build(
                MM2LayeredPreset.TwoLevels);
            MM2LayeredSpawn[] spawns = MM2LayeredPresets.Spawns(t, 2);
            MM2LayeredBody a = new MM2LayeredBody(spawns[0]);
            MM2LayeredBody b = new MM2LayeredBody(spawns[1]);
            Near(a.X, b.X, .0001f, "same-x body spawn");
            a.Move(t, 2f);
            b.Move(t, 2f);
            Near(a.Y, 0f, .0001f, "lower walking stays lower");
            Near(b.Y, 5f, .0001f, "upper walking stays upper");
            a.Move(t, 10f);
            // With the base half-width .9, the footprint meets the pillar face at x = 15 when X
            // reaches 14.1.
            Check(a.X <= 14.101f, "wall blocks walk footprint");
            // Walking 20 m runs past the slab's end at x = 17.
            b.Move(t, 20f);
            Check(!b.Grounded, "walking off platform starts falling");
            float y = b.Y;
            float x = b.X;
            b.Step(t, 1f / 120f);
            Check(b.X == x && b.Y < y && b.Y > y - .01f,
                "released movement falls vertically without automatic walking or teleport");
            for (int i = 0; i < 600; i++)
            {
                b.Step(t, 1f / 120f);
            }
            // 600 ticks (5 s) are enough for a 5 m drop to land on the ground at 0.
            Check(b.Grounded && b.Y == 0f, "walker lands on lower floor");
        }

        /// <summary>
        /// Pins the launch power mapping, direct damage, gravity and wind to fixed values.
        /// </summary>
        static void Mapping()
        {
            Near(MM2Ballistics.Launch(45f, 10f, 1).magnitude, 5f,
                .0001f, "legacy minimum power mapping");
            Near(MM2Ballistics.Launch(45f, 100f, 1).magnitude, 23f,
                .0001f, "legacy maximum power mapping");
            Near(MM2Ballistics.SplashDamage(100f, true), 34f,
                .0001f, "direct damage remains 34");
            Near(MM2Ballistics.Gravity, 9.8f, .0001f, "gravity unchanged");
            Near(MM2SolarWind.Acceleration(4), 1.6f,
                .0001f, "wind unchanged");
        }

        /// <summary>
        /// Places two bodies at the same x, one on the ground and one dropped from 5 m onto it,
        /// then knocks out the lower one.
        /// </summary>
        static void BodyContacts()
        {
            MM2LayeredTerrain terrain = new MM2LayeredTerrain();
            terrain.Fill(0f, -8f, 48f, 0f);
            MM2LayeredBody[] bodies =
            {
                new MM2LayeredBody(new MM2LayeredSpawn
                    { UnitId = 0, X = 8f, Y = 0f }),
                new MM2LayeredBody(new MM2LayeredSpawn
                    { UnitId = 1, X = 8f, Y = 5f })
            };
            bool[] alive = { true, true };
            for (int i = 0; i < 600; i++)
            {
                MM2LayeredWorld.Step(terrain, bodies, alive, 1f / 120f, 0);
            }
            Near(bodies[0].Y, 0f, .0001f, "lower carrier remains supported");
            // The upper feet rest on the lower body's top at 0 + 2.2. FloorId -1000 is the carrier
            // code for unit 0.
            Near(bodies[1].Y, 2.2f, .0001f,
                "falling upper carrier contacts lower carrier without overlap");
            Check(bodies[1].Grounded && bodies[1].FloorId == -1000,
                "explicit carrier support ID");
            // Marking the carrier dead, without touching its body, must release the rider on the
            // next tick.
            alive[0] = false;
            float yBefore = bodies[1].Y;
            MM2LayeredWorld.Step(terrain, bodies, alive, 1f / 120f, 0);
            Check(bodies[1].Y < yBefore && bodies[1].Y > yBefore - .01f,
                "supporting unit KO releases gravity without teleport");
            for (int i = 0; i < 600; i++)
            {
                MM2LayeredWorld.Step(terrain, bodies, alive, 1f / 120f, 0);
            }
            Near(bodies[1].Y, 0f, .0001f,
                "survivor lands on terrain after supporting unit KO");
        }
    }
}
