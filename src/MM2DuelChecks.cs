/*
 * Self-checks that throw InvalidOperationException on the first failed expectation. RunAll
 * exercises the pure ballistics helpers with hand-computed cases, CheckTerrain tests a live
 * terrain's carving and collision and restores it afterwards, and ExerciseMatch is a coroutine
 * that plays a full scripted duel through a real MM2Duel, yielding frames while shots fly, then
 * checks the result and a rematch reset. AimAtOpponent supplies each scripted shot by solving the
 * windless parabola for a power that reaches the opponent.
 */
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Self-checks for the ballistics rules, the terrain and a full duel.</summary>
    public static class MM2DuelChecks
    {
        static void Require(bool condition, string message)
        {
            if (!condition)
                throw new System.InvalidOperationException("MM2 check failed: " + message);
        }

        static void Near(float actual, float expected, float tolerance, string message)
        {
            Require(Mathf.Abs(actual - expected) <= tolerance,
                message + " (" + actual + " vs " + expected + ")");
        }

        public static int RunAll()
        {
            // Counts passed checks; a full pass returns 37, and any failure throws before
            // returning.
            int checks = 0;
            Vector2 point = MM2Ballistics.Position(new Vector2(2f, 5f), new Vector2(10f, 12f), 2f);
            Near(point.x, 22f, 0.0001f, "analytic horizontal trajectory"); ++checks;
            // 5 + 12 * 2 - 0.5 * 9.8 * 4 = 9.4.
            Near(point.y, 9.4f, 0.0001f, "analytic gravity trajectory"); ++checks;

            Vector2 right = MM2Ballistics.Launch(37f, 83f, 1);
            Vector2 left = MM2Ballistics.Launch(37f, 83f, -1);
            Near(right.x, -left.x, 0.0001f, "mirrored horizontal launch"); ++checks;
            Near(right.y, left.y, 0.0001f, "equal launch height for both players"); ++checks;

            float fraction;
            Require(MM2Ballistics.SweepCircle(new Vector2(-10f, 0f), new Vector2(10f, 0f),
                Vector2.zero, 1f, out fraction), "fast segment cannot skip an opponent"); ++checks;
            Near(fraction, 0.45f, 0.0001f, "earliest circle entry"); ++checks;
            Require(MM2Ballistics.SweepCircle(new Vector2(-2f, 1f), new Vector2(2f, 1f),
                Vector2.zero, 1f, out fraction), "tangent hit"); ++checks;
            // Along y = 1 the unit circle is only touched, so the discriminant is exactly zero and
            // the single root is 8 / 16 = 0.5.
            Near(fraction, 0.5f, 0.0001f, "tangent fraction"); ++checks;
            Require(MM2Ballistics.SweepCircle(Vector2.zero, Vector2.zero, Vector2.zero, 1f,
                out fraction) && fraction == 0f, "stationary overlap"); ++checks;
            Require(!MM2Ballistics.SweepCircle(new Vector2(2f, 0f), new Vector2(3f, 0f),
                Vector2.zero, 1f, out fraction), "moving away cannot hit behind segment"); ++checks;
            Require(!MM2Ballistics.SweepCircle(new Vector2(-5f, 2f), new Vector2(5f, 2f),
                Vector2.zero, 1f, out fraction), "near miss stays a miss"); ++checks;

            Require(MM2Ballistics.SweepTerrain(new Vector2(5f, 12f), new Vector2(5f, -4f),
                x => 4f, out fraction), "vertical shot crosses terrain"); ++checks;
            // Contact needs y - 0.19411765 <= 4, reached at y = 4.19411765, i.e. (12 - 4.19411765)
            // / 16 of the way down.
            Near(fraction, 0.48786765f, 0.0001f, "terrain contact includes parcel radius"); ++checks;
            Require(MM2Ballistics.SweepTerrain(new Vector2(1f, 8f), new Vector2(47f, 8f),
                x => 10f - Mathf.Abs(x - 24f) * 3f, out fraction),
                "sweep catches ridge even with both endpoints above terrain"); ++checks;
            // Both endpoints are clear of the ridge; 8 - radius <= 10 - 3|x - 24| first holds at x
            // = 24 - 0.7314, about 23.2686.
            Near(1f + 46f * fraction, 23.268627f, 0.001f, "first ridge crossing"); ++checks;
            Require(!MM2Ballistics.SweepTerrain(new Vector2(1f, 15f), new Vector2(47f, 15f),
                x => 8f, out fraction), "clear flight stays clear"); ++checks;
            Require(MM2Ballistics.SweepTerrain(new Vector2(5f, 3f), new Vector2(5f, 8f),
                x => 4f, out fraction) && fraction == 0f, "starts inside terrain"); ++checks;

            Near(MM2Ballistics.SplashDamage(0f, true), 34f, 0.0001f, "equal direct damage"); ++checks;
            Require(MM2Ballistics.SplashDamage(2f, false) > MM2Ballistics.SplashDamage(3f, false),
                "splash falls with distance"); ++checks;
            // 4.3 is exactly where the splash falloff reaches zero.
            Near(MM2Ballistics.SplashDamage(4.3f, false), 0f, 0.0001f, "splash ends at finite radius"); ++checks;

            for (int combination = 0; combination < 16; ++combination)
            {
                bool ready = (combination & 1) != 0;
                bool flying = (combination & 2) != 0;
                bool settling = (combination & 4) != 0;
                bool finished = (combination & 8) != 0;
                // Bit 0 is ready and bits 1 to 3 are flying, settling and finished, so only
                // combination 1, ready alone, may act.
                Require(MM2Ballistics.CanAct(ready, flying, settling, finished) == (combination == 1),
                    "all turn guard combinations " + combination);
                ++checks;
            }

            Require(!MM2Ballistics.Finite(float.NaN) && !MM2Ballistics.Finite(float.PositiveInfinity)
                && MM2Ballistics.Finite(45f), "invalid native inputs rejected"); ++checks;
            return checks;
        }

        public static void CheckTerrain(MM2Terrain terrain)
        {
            if (terrain == null) throw new System.ArgumentNullException("terrain");
            // The terrain is reset before the checks and again in finally, so it is left in its
            // reset state whether the checks pass or throw.
            terrain.ResetTerrain();
            try
            {
                float center = terrain.HeightAt(24f);
                float distant = terrain.HeightAt(28f);
                terrain.Carve(new Vector3(24f, center, 0f), 2.5f, 1.25f);
                float carved = terrain.HeightAt(24f);
                // A carve at the surface is expected to lower the height at x = 24 by about 1.25,
                // while x = 28, four units away, must not move.
                Near(center - carved, 1.25f, 0.12f, "one crater depth");
                Near(terrain.HeightAt(28f), distant, 0.001f, "crater leaves distant profile intact");
                terrain.Carve(new Vector3(24f, carved, 0f), 2.5f, 1.25f);
                Near(carved - terrain.HeightAt(24f), 1.25f, 0.12f, "repeated craters accumulate");
                float fraction;
                Require(MM2Ballistics.SweepTerrain(new Vector2(24f, center + 4f), new Vector2(24f, -6f),
                    terrain.HeightAt, out fraction), "live deformed terrain collision");
                // The contact point's bottom (center minus projectile radius) must sit on the
                // carved surface, showing the sweep reads the live height function.
                Near(Mathf.Lerp(center + 4f, -6f, fraction) - MM2Ballistics.ProjectileRadius,
                    terrain.HeightAt(24f), 0.001f, "collision agrees with deformed heightfield");
            }
            finally
            {
                terrain.ResetTerrain();
            }
        }

        public static System.Collections.IEnumerator ExerciseMatch(MM2Duel duel,
            System.Action<int, int> completed = null)
        {
            if (duel == null) throw new System.ArgumentNullException("duel");
            // The pure checks run first, so a ballistics failure throws before any duel state
            // changes.
            RunAll();

            duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
            Require(duel.Winner == -1 && duel.Health(0) == 100f && duel.Health(1) == 100f,
                "fresh equal health");
            duel.SetAim(-100f, 1000f);
            // Out-of-range aim and power clamp to 10 degrees and 100; the NaN call must leave the
            // clamped angle unchanged.
            Near(duel.AimDegrees, 10f, 0f, "aim clamp");
            Near(duel.Power, 100f, 0f, "power clamp");
            duel.SetAim(float.NaN, 50f);
            Near(duel.AimDegrees, 10f, 0f, "NaN is ignored");
            Vector3 start = duel.CarrierPosition(0);
            duel.MoveActive(-100f);
            // A move far beyond the budget may carry the carrier at most 3.2 units and must use
            // the whole remaining allowance.
            Require(Vector3.Distance(start, duel.CarrierPosition(0)) <= 3.2f && duel.MovesRemaining <= 0.001f,
                "walk budget enforced");

            duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
            Require(duel.Fire(), "first fire accepted");
            Require(!duel.Fire() && duel.ShotsFired == 1, "double fire rejected");
            Vector3 firedFrom = duel.CarrierPosition(0);
            duel.MoveActive(1f);
            Near(Vector3.Distance(firedFrom, duel.CarrierPosition(0)), 0f, 0f, "cannot walk during flight");

            duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
            // Restarting during the flight left by the previous block, then waiting a frame, must
            // leave no flight running and a fresh first turn.
            yield return null;
            Require(!duel.IsFlying && duel.CanAct && duel.ShotsFired == 0 && duel.TurnNumber == 1,
                "flight cancellation and fresh state");

            int attempt = 0;
            while (attempt < 16 && !duel.IsFinished)
            {
                int active = duel.ActivePlayer;
                int turn = duel.TurnNumber;
                Require(AimAtOpponent(duel), "a legal direct trajectory exists");
                Require(duel.Fire(), "scripted shot accepted");
                // The deadline uses real time since startup, so it does not depend on the game's
                // time scale.
                float deadline = Time.realtimeSinceStartup + 18f;
                while (duel.IsFlying || duel.Phase == "Settling")
                {
                    Require(Time.realtimeSinceStartup < deadline, "flight/settling completed before timeout");
                    yield return null;
                }
                Require(duel.CarrierPosition(0).z == 0f && duel.CarrierPosition(1).z == 0f,
                    "actors stay at path center");
                if (!duel.IsFinished)
                    Require(duel.ActivePlayer == 1 - active && duel.TurnNumber == turn + 1,
                        "exactly one turn transition");
                attempt++;
            }

            Require(duel.IsFinished, "real match reached a result");
            Require(!duel.Fire(), "finished match rejects fire");
            // The loser's health must be exactly zero, so the result matches the reported winner.
            Require(duel.Winner >= 0 && duel.Health(1 - duel.Winner) == 0f, "winner matches defeated health");
            if (completed != null) completed(duel.ShotsFired, duel.Winner);

            duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
            Require(duel.CanAct && duel.Health(0) == 100f && duel.Health(1) == 100f
                && duel.Winner == -1 && duel.ShotsFired == 0, "rematch resets health, phase and counters");
        }

        static bool AimAtOpponent(MM2Duel duel)
        {
            int active = duel.ActivePlayer;
            // Aims 1.1 units above the opponent's position.
            Vector2 target = (Vector2)(duel.CarrierPosition(1 - active) + Vector3.up * 1.1f);
            Vector2 shooter = (Vector2)duel.CarrierPosition(active);
            int direction = target.x > shooter.x ? 1 : -1;
            for (float degrees = 70f; degrees >= 15f; degrees -= 0.5f)
            {
                float angle = degrees * Mathf.Deg2Rad;
                // The muzzle is modelled as 1.1 up and one unit forward of the shooter plus 1.25
                // along the barrel; this is the check's own approximation.
                Vector2 muzzle = shooter + new Vector2(direction, 1.1f)
                    + new Vector2(Mathf.Cos(angle) * direction, Mathf.Sin(angle)) * 1.25f;
                float dx = Mathf.Abs(target.x - muzzle.x);
                float dy = target.y - muzzle.y;
                // From the windless parabola y = x tan a - g x^2 / (2 v^2 cos^2 a); a non-positive
                // denominator means the target is on or above the line of fire at this angle, so
                // no speed reaches it.
                float denominator = 2f * Mathf.Cos(angle) * Mathf.Cos(angle) * (dx * Mathf.Tan(angle) - dy);
                if (denominator <= 0f) continue;
                float speed = Mathf.Sqrt(MM2Ballistics.Gravity * dx * dx / denominator);
                // Inverts Launch's speed mapping without clamping, so speeds outside [5, 23] are
                // skipped rather than forced into range; wind and terrain are ignored, and the
                // steepest angle that fits is used.
                float power = 10f + (speed - 5f) / 18f * 90f;
                if (power < 10f || power > 100f) continue;
                duel.SetAim(degrees, power);
                return true;
            }
            return false;
        }
    }
}
