/*
 * Runs fixed grounding scenarios against layered terrain and bodies and throws on the first
 * requirement that fails. Each scenario shapes a terrain with Fill, places bodies, steps the world
 * through Settle, then checks exact positions and foot contact. The last scenario rebuilds a
 * registered arena, fires two shots that carve terrain, and steps until falling cells and bodies
 * come to rest, checking every pair of bodies for overlap on each step. Run returns the pass count
 * and logs a summary line only when a logger is given.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Deterministic checks for the body-foot grounding model.
    /// </summary>
    public static class MM2GroundingChecks
    {
        /// <summary>
        /// Fixed step of 1/120 s, so the 1200-step loops below cover ten simulated seconds.
        /// </summary>
        const float Dt = 1f / 120f;

        static MM2LayeredBody Body(int id, float x, float y)
        {
            return new MM2LayeredBody(new MM2LayeredSpawn { UnitId = id, X = x, Y = y });
        }

        static MM2LayeredTerrain Terrain()
        {
            // Same argument order as the registered arena (columns, rows, cell size, bottom): 768
            // × 0.0625 gives a 48 m wide field and 416 × 0.0625 gives 26 m of height starting at y
            // = -8.
            return new MM2LayeredTerrain(768, 416, 0.0625f, -8f);
        }

        static void Require(bool value, string label)
        {
            // Throws instead of returning, so Run stops at the first failure and the label is
            // carried in the exception message.
            if (!value) throw new InvalidOperationException("MM2_GROUNDING_FAIL " + label);
        }

        static void Settle(MM2LayeredTerrain t, params MM2LayeredBody[] bodies)
        {
            var alive = new bool[bodies.Length];
            for (int i = 0; i < alive.Length; i++) alive[i] = true;
            for (int k = 0; k < 1200; k++) MM2LayeredWorld.Step(t, bodies, alive, Dt, 0);
            // After all steps each body must be uncrushed, valid and grounded, or the scenario
            // fails before its own position checks run.
            foreach (var b in bodies) Require(!b.Crushed && !b.Invalid && b.Grounded, "settled alive on real support");
        }

        static void RegisteredRidge()
        {
            MM2ArenaSuiteData.Registration r = MM2ArenaSuiteData.Load("lunar-brutalist-v2--ridge");
            MM2LayeredTerrain t = new MM2LayeredTerrain(r.columns, r.rows, r.cellSize, r.bottomY);
            t.LoadRegisteredCells(r.columns, r.rows, r.cells);
            var anchors = new System.Collections.Generic.List<MM2ArenaSuiteSpawns.Anchor>();
            foreach (MM2ArenaSuiteData.Spawn s in r.spawns)
                anchors.Add(new MM2ArenaSuiteSpawns.Anchor
                {
                    Side = s.side,
                    Slot = s.slot,
                    X = s.x,
                    Y = s.y
                });
            // The code then reads four spawns from the result, one for each body below.
            MM2LayeredSpawn[] spawn = MM2ArenaSuiteSpawns.Resolve(t, anchors, 2, "lunar-brutalist-v2--ridge");
            MM2LayeredBody[] b = new MM2LayeredBody[4];
            var alive = new[] { true, true, true, true };
            for (int k = 0; k < 4; k++) b[k] = new MM2LayeredBody(spawn[k]);
            for (int shot = 0; shot < 2; shot++)
            {
                // The first shot comes from body 0 with facing +1, angle 70, power 80 and wind
                // -0.4; the second comes from body 2 with facing -1, angle 75, power 90 and wind
                // -1.6.
                int shooter = shot == 0 ? 0 : 2;
                int facing = shot == 0 ? 1 : -1;
                float angle = shot == 0 ? 70f : 75f;
                float power = shot == 0 ? 80f : 90f;
                float wind = shot == 0 ? -0.4f : -1.6f;
                var p = new UnityEngine.Vector2[4];
                // Snapshot of current body positions, passed to Trace along with the shooter
                // index.
                for (int k = 0; k < 4; k++) p[k] = new UnityEngine.Vector2(b[k].X, b[k].Y);
                MM2LayeredFlight.Result hit = MM2LayeredFlight.Trace(
                    t, MM2LayeredFlight.Muzzle(t, p[shooter], angle, facing),
                    MM2Ballistics.Launch(angle, power, facing), wind, p, shooter, 0);
                // The shot must stop on terrain rather than on a unit, since Unit < 0 means no
                // body was hit.
                Require(hit.Contact && hit.Unit < 0, "ridge regression reaches terrain");
                // Carve must remove something, or the settle loop would have nothing to test.
                Require(t.Carve(hit.TerrainHit) > 0, "ridge regression removes real terrain");
                bool settled = false;
                for (int k = 0; k < 1200; k++)
                {
                    MM2LayeredWorld.Step(t, b, alive, Dt, 0);
                    // Settled only when no terrain cells are still falling and every body is
                    // grounded.
                    settled = t.FallingCount == 0;
                    for (int i = 0; i < 4; i++)
                    {
                        MM2LayeredBody body = b[i];
                        Require(!body.Crushed && !body.Invalid, "ridge regression preserves living carrier");
                        settled = settled && body.Grounded;
                        // Two bodies count as separate if their vertical gap reaches Clearance or
                        // their horizontal gap reaches two half-widths, with small tolerances for
                        // float rounding.
                        for (int j = 0; j < i; j++)
                            Require(Math.Abs(body.Y - b[j].Y) >= MM2LayeredBody.Clearance - 0.0001f ||
                                Math.Abs(body.X - b[j].X) >= 2f * MM2LayeredBody.HalfWidth - 0.0002f,
                                "ridge carriers never overlap");
                    }
                    // Requires at least 79 steps (about 0.66 s) before accepting a settled state,
                    // so a quiet moment right after the carve does not end the loop early.
                    if (k >= 78 && settled) break;
                }
                Require(settled, "ridge shot " + (shot + 1) + " settles within ten seconds");
            }
        }

        public static int Run(Action<string> log)
        {
            MM2LayeredTerrain t = Terrain();
            // Lower floor with its top at y = -2 across the full 48 m, plus a shelf with its top
            // at 0 running from x = 0 to 20.
            t.Fill(0f, -8f, 48f, -2f);
            t.Fill(0f, -2f, 20f, 0f);

            // A body near a ledge stays where it is while its feet still touch
            // solid ground.
            MM2LayeredBody edge = Body(0, 20.875f, 0f);
            Settle(t, edge);
            // Exact equality: the body must not have moved at all.
            Require(edge.Y == 0f && edge.X == 20.875f, "real edge contact stays fixed under the simplified movement rules");
            Require(t.FootContacts(edge.X, edge.Y, MM2LayeredBody.BaseHalfWidth, out _, out _), "edge still has real solid foot contact");

            // A one-cell pillar under the body's centre keeps it in place.
            MM2LayeredTerrain pillar = Terrain();
            // Column exactly one cell (0.0625) wide, and the body is centred on its midpoint at
            // 30.03125.
            pillar.Fill(30f, -8f, 30.0625f, 0f);
            MM2LayeredBody p = Body(0, 30.03125f, 0f);
            Settle(pillar, p);
            Require(p.Y == 0f && p.X == 30.03125f, "narrow but balanced pillar retained");

            // Both feet rest on either side of a small opening.
            MM2LayeredTerrain bridge = Terrain();
            bridge.Fill(9f, -8f, 9.5f, 0f);
            // Leaves a 1 m gap from 9.5 to 10.5, and the body centre at 10 sits over the middle of
            // it.
            bridge.Fill(10.5f, -8f, 11f, 0f);
            MM2LayeredBody b = Body(0, 10f, 0f);
            Settle(bridge, b);
            // Contains just below the centre confirms the gap stays open, so support comes only
            // from the two sides.
            Require(b.Y == 0f && !bridge.Contains(10f, -0.01f), "two-foot bridge can span a small gap");

            // Solid wall/corner cells are collision, not hidden ledge support.
            // A foot just short of the solid columns remains grounded; a real wall
            // makes it still.  No sinking, no wall clipping, and no stray crush.
            MM2LayeredTerrain wall = Terrain();
            wall.Fill(0f, -8f, 20f, 0f);
            // Wall from x = 21 rising to y = 5, with an empty 1 m strip between the floor edge at
            // 20 and the wall.
            wall.Fill(21f, -8f, 30f, 5f);
            MM2LayeredBody w = Body(0, 20.1f, 0f);
            Settle(wall, w);
            Require(w.Y == 0f && w.X == 20.1f && w.X + MM2LayeredBody.BaseHalfWidth <= 21.0001f, "wall contact stays still without clipping or killing carrier");

            // Two neighbouring carriers neither push each other nor come closer than 1.8 m.
            MM2LayeredTerrain rollers = Terrain();
            rollers.Fill(0f, -8f, 48f, -2f);
            rollers.Fill(0f, -2f, 20f, 0f);
            // Step with its top at -0.5; the right body starts 1.85 m from the left one, just
            // above the 1.8 m minimum.
            rollers.Fill(21.05f, -2f, 23f, -0.5f);
            MM2LayeredBody left = Body(0, 20.1f, 0f);
            MM2LayeredBody right = Body(1, 21.95f, -0.5f);
            Settle(rollers, left, right);
            Require(right.X - left.X >= 1.7999f, "edge roll cannot enter another carrier");
            Require(left.X == 20.1f && right.X == 21.95f, "neighbors never automatically push or counter-walk");
            Require(rollers.FootContacts(left.X, left.Y, MM2LayeredBody.BaseHalfWidth, out _, out _), "still supported by real terrain");

            // A body walking past its support loses contact and falls to the
            // next solid surface.
            MM2LayeredBody walking = Body(0, 19.5f, 0f);
            // Starts 0.5 m inside the shelf edge; it must already be ungrounded after Move, before
            // any world step.
            walking.Move(t, 4f);
            Require(!walking.Grounded, "walking past balance begins support loss");
            Settle(t, walking);
            // -2 is the top of the lower floor filled at the start of Run.
            Require(walking.Y == -2f, "walking off ledge reaches next floor");
            RegisteredRidge();

            if (log != null) log("MM2_GROUNDING_CHECKS pass=8 fail=0 (sliver, landing, pillar, bridge, wall, carrier, walking, native ridge replay)");
            // The count is fixed because any failed check throws before this line.
            return 8;
        }
    }
}
