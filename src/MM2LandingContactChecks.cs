using System;

namespace Moonmail2 {
    // Behavior tests for landing: bodies falling beside crater walls, onto ledges, onto jagged
    // cell-step floors and into crater bowls settle on the real floor with HP intact, while void
    // falls, invalid body state and terrain genuinely inside the body still KO.
    public static class MM2LandingContactChecks {
        /// <summary>
        /// Fixed step of 1/120 s; Prompt divides the free-fall time by it, so changing it rescales
        /// every step budget.
        /// </summary>
        private const float Dt = 0.008333334f;
        private static int fails;
        /// <summary>
        /// Failures are counted in a static field that Run resets. A null log still counts
        /// failures.
        /// </summary>
        private static void Require(bool value, string label, Action<string> log) {
            if (!value) {
                fails++;
                if (log != null) log("FAIL " + label);
            } else if (log != null) log("PASS " + label);
        }

        // A fine-grid arena with a solid base floor filling everything below y = 0.
        private static MM2LayeredTerrain Fine() {
            var t = new MM2LayeredTerrain(768, 416, 0.0625f, -8f);
            t.Fill(0f, -8f, 48f, 0f);
            return t;
        }
        /// <summary>
        /// KO means crushed or below y = -10, two units under the base floor's bottom at -8.
        /// </summary>
        private static bool DuelKo(MM2LayeredBody b) { return b.Crushed || b.Y < -10f; }
        // The top of the highest solid cell under the body's bottom face, or NaN if none touches.
        private static float RealTop(MM2LayeredTerrain t, float x, float feet) {
            MM2LayeredTerrain.Support s;
            // The footprint is shrunk by 0.05 per side, so a column that only reaches into that
            // edge strip does not count as the real top.
            return t.SupportBelow(x, feet, MM2LayeredBody.HalfWidth - 0.05f, 0f, out s) ? s.Y
                : float.NaN;
        }
        /// <summary>
        /// Returns null on success, otherwise the first failure. It fails on any KO, any x drift or
        /// any rise over 1e-5. Once grounded with no terrain falling, the body must have foot
        /// contact and stay exactly still for 120 more steps.
        /// </summary>
        private static string Settle(MM2LayeredTerrain t, MM2LayeredBody b, int maxSteps) {
            MM2LayeredBody[] bodies = { b };
            bool[] alive = { true };
            float x0 = b.X;
            float prevY = b.Y;
            int startHp = 34;
            for (int i = 0; i < maxSteps; i++) {
                MM2LayeredWorld.Step(t, bodies, alive, Dt);
                // startHp is only a flag: it leaves 34 on the first KO and the trial fails at
                // once.
                if (DuelKo(b)) startHp = 0;
                if (startHp != 34) return "HP lost (" + (b.Crushed ? "crushed" : "void") + ") at y=" + b.Y;
                if (b.X != x0) return "x moved";
                if (b.Y > prevY + 1e-5f) return "upward teleport " + prevY + "->" + b.Y;
                prevY = b.Y;
                // Waiting for FallingCount == 0 keeps settling debris from being judged as a
                // landing.
                if (b.Grounded && t.FallingCount == 0) {
                    if (!t.FootContacts(b.X, b.Y, MM2LayeredBody.HalfWidth, out _, out _)) return "hovering";
                    float ySeen = b.Y;
                    // 120 steps is one second at Dt.
                    for (int k = 0; k < 120; k++) {
                        MM2LayeredWorld.Step(t, bodies, alive, Dt);
                        if (b.Y != ySeen || b.X != x0 || !b.Grounded || DuelKo(b)) return "not still after landing";
                    }
                    return null;
                }
            }
            return "not settled within " + maxSteps + " steps, y=" + b.Y;
        }

        // Enough steps to fall a drop of `drop` from a dead stop at the real 9.8 and come to rest.
        private static int Prompt(float drop) {
            // Example: drop 14 gives sqrt(28 / 9.8) = 1.690 s, which is 202.8, rounded up to 203
            // steps, plus 4 = 207. Negative drops clamp to 4 steps. A body falling slower than
            // free fall runs out of steps.
            return (int)Math.Ceiling(Math.Sqrt(2f * Math.Max(drop, 0f) / 9.8f) / Dt) + 4;
        }
        /// <summary>
        /// Runs every trial but makes one Require per sweep, so fails counts sweeps, not trials.
        /// Only the first bad trial is reported.
        /// </summary>
        private static void Sweep(string label, int count, Func<int, string> trial, Action<string> log) {
            int bad = 0; string first = "";
            for (int i = 0; i < count; i++) {
                string f = trial(i);
                // bad++ == 0 holds only for the first failure.
                if (f != null && bad++ == 0) first = "#" + i + " " + f;
            }
            Require(bad == 0, label + " (" + count + " trials, " + bad + " bad" + (bad > 0 ? "; first " + first : "") + ")", log);
        }

        public static int Run(Action<string> log) {
            // Reset so that repeated Run calls report only their own failures.
            fails = 0;
            // A high fall right beside a tall wall lands on the base floor, never on the wall's top
            // and never crushed against it.
            Sweep("high fall beside crater wall inside contact skin lands on real floor", 40, i => {
                MM2LayeredTerrain t = Fine(); t.Fill(24f, 0f, 48f, 17f);
                // The right face overlaps the wall by 0 to 0.045, inside the 0.05 skin. Drops are
                // 4, 7.5, 11 and 14.5.
                float x = 24 - MM2LayeredBody.HalfWidth + i % 10 * 0.005f, drop = 4f + i / 10 * 3.5f;
                var b = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = x, Y = drop });
                string s = Settle(t, b, Prompt(drop));
                // Only the base floor top at exactly 0 is accepted.
                return s != null ? s : (b.Y == 0f ? null : "wrong floor y=" + b.Y);
            }, log);

            // A high fall across the edge of a one-meter step lands on the real top under the body.
            Sweep("high fall onto step ledge lands on its real top", 221, i => {
                MM2LayeredTerrain t = Fine(); t.Fill(24f, 0f, 48f, 1f);
                // x runs from 22.9 to 25.1 in 221 steps, crossing the step edge at 24.
                float x = 22.9f + i * 0.01f;
                var b = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = x, Y = 14f });
                string s = Settle(t, b, Prompt(14f));
                // An edge inside the skin may rest on either surface, so either the skin-reduced
                // top or the step top 1 passes.
                return s != null ? s : (Math.Abs(b.Y - RealTop(t, x, 14f)) < 1e-4f || b.Y == 1f ? null : "wrong floor y=" + b.Y);
            }, log);

            // A high fall onto randomly jagged cell-step columns lands on the highest real top
            // under the body's footprint.
            Sweep("high fall onto jagged cell-step floor lands on highest real top", 300, i => {
                MM2LayeredTerrain t = Fine();
                // A per-trial seed keeps each jagged floor reproducible.
                var r = new Random(1000 + i);
                // The loop variable is an x position. Columns are 1 to 6 cells wide, 1 to 16 cells
                // tall and may overlap.
                for (float columnX = 18f; columnX < 30f; columnX += 0.0625f * (1 + r.Next(4)))
                    t.Fill(columnX, 0f, Math.Min(30f, columnX + 0.0625f * (1 + r.Next(6))), 0.0625f * (1 + r.Next(16)));
                float x = 21f + (float)r.NextDouble() * 6f;
                var b = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = x, Y = 20f });
                // The expected top uses the full half width, taken before the fall.
                MM2LayeredTerrain.Support under; t.SupportBelow(x, 20f, MM2LayeredBody.HalfWidth, 0f, out under);
                string s = Settle(t, b, Prompt(20f));
                return s != null ? s : (Math.Abs(b.Y - under.Y) < 1e-4f ? null : "wrong floor y=" + b.Y + " top=" + under.Y);
            }, log);

            // Two overlapping craters are carved and their debris settled; a high fall into the
            // resulting bowls must come to rest with HP intact.
            Sweep("high fall into real jagged crater bowls", 101, i => {
                // dx runs from -2.5 to 2.5 across 101 trials.
                float dx = -2.5f + i * 0.05f;
                MM2LayeredTerrain t = Fine(); t.Fill(14f, 0f, 34f, 1.5f);
                t.Carve(new MM2LayeredTerrain.Hit { X = 24f + dx, Y = 1.6941177f, NormalY = 1f });
                t.Carve(new MM2LayeredTerrain.Hit { X = 24 + dx * 0.5f + 0.7f, Y = 1.3941177f, NormalY = 1f });
                // Debris gets at most 1200 steps (10 s) to settle before the body drops.
                for (int k = 0; k < 1200 && t.FallingCount > 0; k++) t.Step(Dt);
                var b = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 24f, Y = 12f });
                // Budgeted for 14, above the 12-unit drop to the base floor.
                return Settle(t, b, Prompt(14f));
            }, log);

            // A crater carved right under a standing body lets it drop onto the floor below and
            // settle with HP intact.
            Sweep("direct-hit crater under standing carrier settles with HP intact", 105, i => {
                // dx runs from -2.6 to 2.6 across 105 trials.
                float dx = -2.6f + i * 0.05f;
                MM2LayeredTerrain t = Fine(); t.Fill(10f, 0f, 38f, 3f);
                var b = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 24f, Y = 3f });
                t.Carve(new MM2LayeredTerrain.Hit { X = 24 + dx, Y = 3.1941175f, NormalY = 1f });
                // 240 extra steps (2 s) cover crater debris and the fall.
                return Settle(t, b, Prompt(4f) + 240);
            }, log);
            // The slab at 6 to 6.5 has nothing beneath it, so the body rides it down onto a 0.5
            // post and a 1.25 block. x must not drift.
            Sweep("carrier riding falling fragment onto jagged floor", 49, i => {
                float dx = -1.2f + i * 0.05f;
                MM2LayeredTerrain t = Fine();
                t.Fill(20, 6, 28, 6.5f);
                t.Fill(23.5f, 0f, 24.5f, 0.5f);
                t.Fill(25f, 0f, 30f, 1.25f);
                var b = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 24 + dx, Y = 6.5f });
                t.DetachUnsupported();
                return Settle(t, b, Prompt(7f) + 240);
            }, log);

            // A body on a floating slab beside a falling fragment survives the debris settling; then
            // craters remove its support and it must land on the floor below.
            Sweep("fragment settled in contact skin, then support lost: lands on lower floor", 50, i => {
                MM2LayeredTerrain t = Fine();
                t.Fill(10f, 2f, 38f, 3f);
                float x = 24 + i % 5 * 0.01f;
                // Snaps up to the 0.0625 grid near the body's right face. Example: 24.3 gives
                // ceil(388.8) = 389 cells, so 24.3125.
                float seamX = (float)Math.Ceiling((x + MM2LayeredBody.HalfWidth - 0.049f) / 0.0625f) * 0.0625f;
                var b = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = x, Y = 3f });
                t.Fill(seamX, 8f, seamX + 0.5f, 12f);
                t.DetachUnsupported();
                // Terrain and body step directly here, not through the world.
                for (int k = 0; k < 1200 && t.FallingCount > 0; k++) { t.Step(Dt); b.Step(t, Dt); }
                if (DuelKo(b)) return "debris settle crushed";
                // The first crater shifts 0.06 per group of five trials.
                t.Carve(new MM2LayeredTerrain.Hit { X = x - 0.3f + i / 5 * 0.06f, Y = 3.1941175f, NormalY = 1f });
                t.Carve(new MM2LayeredTerrain.Hit { X = x + 0.3f, Y = 2.5941176f, NormalY = 1f });
                return Settle(t, b, Prompt(6f) + 480);
            }, log);

            // A body with no floor still falls and still KOs, and only terrain that genuinely lies
            // inside the body crushes it.
            var below = new MM2LayeredTerrain(768, 416, 0.0625f, -8f);
            var fall = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 24f, Y = 2f });
            for (int i = 0; i < 600 && !DuelKo(fall); i++) fall.Step(below, Dt);
            // The KO must come from falling, not crushing.
            Require(DuelKo(fall) && !fall.Crushed, "void fall below the world is still a KO", log);
            var invalid = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 24, Y = 0 });
            invalid.Y = float.NaN;
            invalid.Step(Fine(), Dt);
            Require(invalid.Invalid && DuelKo(invalid), "invalid body state guard still KOs", log);
            var wall = Fine();
            var inWall = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 24, Y = 0 });
            wall.Fill(23f, 0.5f, 25f, 1.5f);
            inWall.Step(wall, Dt);
            Require(inWall.Crushed, "terrain genuinely inside the body is still crushing", log);

            // A ceiling with open clearance above the floor does not keep the body from resting on
            // the floor.
            var open = Fine(); open.Fill(20f, 4f, 28f, 5f);
            var openB = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 24, Y = 0 });
            Require(Settle(open, openB, 240) == null && openB.Y == 0f, "open-clearance floor under a ceiling still supports", log);

            log?.Invoke("MM2_LANDING_CONTACT_CHECKS fail=" + fails);
            // 0 when every check passed, 1 otherwise.
            return fails == 0 ? 0 : 1;
        }
    }
}
