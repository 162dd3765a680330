/*
 * Plays the computer side of a duel. Each frame, Update claims the current match, turn and action
 * version. It then lets a Planner search a fixed grid of 45 angle and power candidates for a few
 * milliseconds and passes the chosen aim through MM2ComputerDifficulty.Perturb. Finally it sweeps
 * the aim toward that target and fires. Every aim and fire step goes through Act, which hands the
 * claimed tokens to the duel so it can accept or refuse the action. Losing the turn, losing
 * readiness or any change in the token triple drops the planner and restarts the turn's timeline
 * from zero.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace Moonmail2
{
    [DisallowMultipleComponent]
    public sealed class MM2SoloOpponent : MonoBehaviour
    {
        private MM2Duel duel;
        private MM2Scene scene;
        private Planner planner;
        /// <summary>
        /// Claimed match, turn and action version. A value of -1 means nothing is claimed, which is
        /// what Pending reports; Cancel resets all three together.
        /// </summary>
        private int match = -1;
        private int turn = -1;
        private int version = -1;
        /// <summary>
        /// Match and turn of the last accepted shot. They survive Cancel, so Update never fires
        /// twice in the same turn even after its claim is dropped.
        /// </summary>
        private int firedMatch = -1;
        private int firedTurn = -1;
        /// <summary>
        /// age counts capped frame time since the turn was claimed, and aimAge counts time since
        /// the aim sweep began; both gate firing.
        /// </summary>
        private float age;
        private float aimAge;
        private float fromAngle;
        private float fromPower;
        private float targetAngle;
        private float targetPower;
        /// <summary>
        /// Real time at the moment of the claim, so LastWallResponseSeconds measures uncapped time
        /// even when frame deltas are clipped.
        /// </summary>
        private float wallStarted;
        private bool aiming;

        /// <summary>
        /// Counts reclaims within the same match and turn, which only a version change causes; it
        /// goes back to 0 once the match or turn moves on.
        /// </summary>
        public int TurnRestarts { get; private set; }
        public int Actions { get; private set; }
        public int BotShots { get; private set; }
        public float LastResponseSeconds { get; private set; }
        public float LastWallResponseSeconds { get; private set; }
        /// <summary>
        /// Largest single-frame planning slice seen in any frame; it is never reset.
        /// </summary>
        public double MaxPlanningFrameMs { get; private set; }
        public bool Pending { get { return match >= 0; } }
        public bool IsAiming { get { return aiming; } }
        public string Wait { get; private set; } = "";

        void Start()
        {
            duel = GetComponent<MM2Duel>();
            scene = GetComponent<MM2Scene>();
        }

        /// <summary>
        /// Drops the planner and the claim but leaves firedMatch and firedTurn alone, so a turn
        /// that already fired stays marked.
        /// </summary>
        private void Cancel()
        {
            planner = null;
            match = turn = version = -1;
            age = aimAge = 0;
            aiming = false;
        }

        void OnDisable() { Cancel(); }

        void Update()
        {
            var ground = scene == null ? null : scene.Terrain;
            if (duel == null || ground == null) return;
            // When it is not the computer's turn or the duel is disabled, any claim is released so
            // a later turn starts fresh.
            if (!duel.IsComputerTurn || !duel.isActiveAndEnabled) { Wait = "human"; Cancel(); return; }
            if (!duel.TurnReady) { Wait = "not-ready"; Cancel(); return; }
            // This turn already produced a shot, so nothing more happens until the turn number
            // changes.
            if (firedMatch == duel.MatchId && firedTurn == duel.TurnNumber) return;

            // A new match, turn or version restarts planning. A version bump inside the same turn
            // keeps match and turn equal, so TurnRestarts rises by one.
            if (match != duel.MatchId || turn != duel.TurnNumber || version != duel.ActionVersion)
            {
                if (match == duel.MatchId && turn == duel.TurnNumber) TurnRestarts++;
                else TurnRestarts = 0;
                Cancel(); match = duel.MatchId; turn = duel.TurnNumber; version = duel.ActionVersion;
                wallStarted = Time.realtimeSinceStartup;
            }

            // Clamped to 50 ms so one long frame cannot jump past the planning and aim delays.
            float delta = Mathf.Min(Time.deltaTime, 0.050f);
            age += delta;
            Wait = aiming ? "aim" : "plan";
            if (!aiming)
            {
                // Built once per claim from the active player's view and reused across frames
                // until it finishes or is cancelled.
                var active = planner ?? (planner = new Planner(duel, ground, duel.ActivePlayer));
                var timer = Stopwatch.StartNew();
                // Tries at most four candidates per frame and stops once 2.5 ms have passed, so
                // the 45 candidates span at least 12 frames.
                int budget = 4;
                while (!active.Done && budget-- > 0 && timer.Elapsed.TotalMilliseconds < 2.5) active.WorkOne();
                MaxPlanningFrameMs = Math.Max(MaxPlanningFrameMs, timer.Elapsed.TotalMilliseconds);
                // Planning continues until all candidates are tried, but after 0.58 s the best
                // result so far is used. That is still the 45/80 default if no candidate scored.
                if (!active.Done && age < 0.580f) return;
                // The sweep starts from the duel's current aim.
                fromAngle = duel.AimDegrees; fromPower = duel.Power;
                MM2ComputerDifficulty.Perturb(active.Angle, active.Power, duel.Seed,
                    match, turn, out targetAngle, out targetPower);
                aiming = true;
            }

            aimAge += delta;
            // Eases from the start aim to the target over 0.3 s; for example, at aimAge 0.15 the
            // blend is 0.5.
            float blend = Mathf.SmoothStep(0, 1, aimAge / 0.3f);
            // A refused aim step drops the claim with status rejected, and the next frame claims
            // the turn again with fresh tokens.
            if (!Act(() => duel.SetAim(Mathf.Lerp(fromAngle, targetAngle, blend),
                Mathf.Lerp(fromPower, targetPower, blend)))) { Wait = "rejected"; Cancel(); return; }
            // Fires only after the sweep ends and at least 0.62 s of capped time has passed.
            if (aimAge < 0.3f || age < 0.620f) return;
            bool fired = false;
            Act(() => { fired = duel.Fire(); });
            if (fired)
            {
                // Recording match and turn makes the early return above skip the rest of this
                // turn.
                firedMatch = match; firedTurn = turn; BotShots++;
                LastResponseSeconds = age;
                LastWallResponseSeconds = Time.realtimeSinceStartup - wallStarted;
                Wait = "fired";
            }
            else Wait = "rejected";
            // Cancel runs whether or not the shot was accepted, so a refused fire leads to a fresh
            // claim and a new plan next frame.
            Cancel();
        }

        /// <summary>
        /// Runs the action only through duel.ComputerAction with the claimed tokens, and counts it
        /// when accepted.
        /// </summary>
        private bool Act(Action action)
        {
            var accepted = duel.ComputerAction(match, turn, version, action);
            if (accepted) Actions++;
            return accepted;
        }

        /// <summary>
        /// Scores candidate shots by tracing their flight against ground and bodies, and keeps the
        /// best angle and power. The duel constructor reads every unit; the other constructors use
        /// a height function and treat ids 0 and 1 as the shooter and a single target.
        /// </summary>
        public sealed class Planner
        {
            private readonly Func<float, float> height;
            private readonly MM2Duel layeredDuel;
            /// <summary>
            /// direction is +1 when the target is at or to the right of the shooter, otherwise -1.
            /// </summary>
            private readonly int player, direction;
            private readonly Vector2 body, target, shooterRoot, targetRoot;
            private readonly float wind;
            /// <summary>
            /// These arrays are filled only by the duel constructor; null selects the two-body mode
            /// in Trace.
            /// </summary>
            private Vector2[] bodies, roots;
            private bool[] enemies;
            private int cursor;
            /// <summary>
            /// Starts at negative infinity so the first scored candidate always replaces the 45/80
            /// default.
            /// </summary>
            private float best = float.NegativeInfinity;
            /// <summary>
            /// There are 15 angles, each with 3 power offsets.
            /// </summary>
            public bool Done { get { return cursor >= 45; } }
            public float Angle { get; private set; }
            public float Power { get; private set; }

            public Planner(MM2Duel duel, MM2Terrain ground, int index)
                : this(ground.HeightAt, duel.CarrierPosition(index), duel.CarrierPosition(duel.NearestOpponent(index)), index, duel.Wind)
            {
                // Keeps the duel only when it has a layered model; that switches muzzle clamping,
                // ground sweeps and cover checks over to the duel.
                layeredDuel = duel.LayeredModel == null ? null : duel;
                bodies = new Vector2[duel.UnitCount];
                roots = new Vector2[duel.UnitCount];
                enemies = new bool[duel.UnitCount];
                for (int id = 0; id < bodies.Length; id++)
                {
                    // Dead units get a far-off placeholder position and are never marked as
                    // enemies.
                    roots[id] = duel.Living(id) ? (Vector2)duel.CarrierPosition(id) : new Vector2(-10000, -10000);
                    bodies[id] = MM2BodyGeometry.Center(roots[id]);
                    enemies[id] = duel.Living(id) && duel.SideOf(id) != duel.SideOf(index);
                }
            }

            public Planner(Func<float, float> heightAt, Vector2 shooterFeet, Vector2 targetFeet, int index)
                : this(heightAt, shooterFeet, targetFeet, index, 0) { }

            public Planner(Func<float, float> heightAt, Vector2 shooterFeet, Vector2 targetFeet,
                int index, float solarWind)
            {
                height = heightAt; player = index;
                // Non-finite wind is replaced by 0.
                wind = MM2Ballistics.Finite(solarWind) ? solarWind : 0;
                shooterRoot = shooterFeet;
                targetRoot = targetFeet;
                body = MM2BodyGeometry.Center(shooterFeet);
                target = MM2BodyGeometry.Center(targetFeet);
                direction = target.x >= body.x ? 1 : -1;
                Angle = 45; Power = 80;
            }

            public void WorkOne()
            {
                if (Done) return;
                int index = cursor++;
                // Angles step by 4° from 22°, three candidates each. Index 7 gives 22 + 2*4 = 30°,
                // and index 44 gives 78°.
                float angle = 22 + (index / 3) * 4;
                float radians = angle * Mathf.Deg2Rad;
                Vector2 origin = MM2BodyGeometry.FeetFromCenter(body) +
                    MM2BodyGeometry.MuzzleOffset(direction, new Vector2(direction * Mathf.Cos(radians), Mathf.Sin(radians)));
                if (layeredDuel != null)
                    origin = layeredDuel.ClampLayeredMuzzle(
                        MM2BodyGeometry.FeetFromCenter(body), origin);
                float horizontal = Mathf.Abs(target.x - origin.x), rise = target.y - origin.y;
                // Drag-free launch speed is v² = g·x² / (2·cos²θ·(x·tanθ − y)). A non-positive
                // denominator means this angle cannot reach the target, so the candidate is
                // skipped unscored.
                float denominator = 2 * Mathf.Cos(radians) * Mathf.Cos(radians) * (horizontal * Mathf.Tan(radians) - rise);
                if (denominator <= 0.001f) return;
                float speed = Mathf.Sqrt(MM2Ballistics.Gravity * horizontal * horizontal / denominator);
                // Maps speed to power and adds -3, 0 or +3 by index%3. For example, speed 15 at
                // index 5 gives 10 + 50 + 3 = 63, clamped to 10..100.
                float power = Mathf.Clamp(10 + (speed - 5) * 5 + ((index % 3) - 1) * 3, 10, 100);
                Vector2 velocity = MM2Ballistics.Launch(angle, power, direction);
                float score = Trace(origin, velocity);
                // Strictly greater, so on a tie the earlier candidate stays.
                if (score > best) { best = score; Angle = angle; Power = power; }
            }

            /// <summary>
            /// Steps the flight at 1/120 s for up to 1440 steps (12 s). It scores the first
            /// contact, or returns -100 if nothing is touched.
            /// </summary>
            private float Trace(Vector2 origin, Vector2 velocity)
            {
                Vector2 previous = origin;
                float elapsed = 0;
                for (int step = 0; step < 1440; step++)
                {
                    Vector2 current = MM2Ballistics.Position(origin, velocity, elapsed + 0.008333334f, wind);
                    // A value of 2 means no contact; any sweep fraction in 0..1 replaces it, and
                    // the smallest fraction wins.
                    float fraction = 2;
                    if (layeredDuel != null
                        ? layeredDuel.SweepGround(previous, current, out float groundFraction)
                        : MM2Ballistics.SweepTerrain(previous, current, height, out groundFraction)) fraction = groundFraction;
                    int bodyId = -1;
                    // Without a duel, ids 0 and 1 are checked: the player's id at the shooter's
                    // feet and the other at the target's.
                    for (int id = 0; id < (bodies == null ? 2 : bodies.Length); id++)
                    {
                        // Allies other than the shooter are skipped, but the shooter can still hit
                        // itself.
                        if (enemies != null && id != player && !enemies[id]) continue;
                        if (MM2BodyGeometry.SweepShot(previous, current,
                            roots == null ? id == player ? shooterRoot : targetRoot : roots[id],
                            id == player, out float entry) && entry < fraction)
                        {
                            fraction = entry; bodyId = id;
                        }
                    }
                    if (fraction <= 1)
                    {
                        Vector2 hit = Vector2.Lerp(previous, current, fraction);
                        if (bodies != null)
                        {
                            // Sums splash over the shooter and living enemies, counting enemy
                            // damage as +1 and self damage as -1.4. A body behind layered cover is
                            // left out unless it was hit directly.
                            float value = 0;
                            for (int id = 0; id < bodies.Length; id++)
                                if ((id == player || enemies[id]) &&
                                    (bodyId == id || layeredDuel == null ||
                                     !layeredDuel.LayeredCoverBlocks(hit, bodies[id])))
                                    value += (enemies[id] ? 1f : -1.4f) *
                                        MM2Ballistics.SplashDamage(Vector2.Distance(hit, bodies[id]), bodyId == id);
                            // Subtracts 0.03 per unit of distance from the target, so between
                            // equal damage totals the closer landing scores higher.
                            return value - 0.03f * Vector2.Distance(hit, target);
                        }
                        float opponent = Vector2.Distance(hit, target);
                        // In the two-body form, a direct hit on the opponent counts only when the
                        // body hit is 1 - player.
                        return MM2Ballistics.SplashDamage(opponent, bodyId == 1 - player) -
                            1.4f * MM2Ballistics.SplashDamage(Vector2.Distance(hit, body), bodyId == player) -
                            0.03f * opponent;
                    }
                    elapsed += 0.008333334f; previous = current;
                    // Stops once the ballistics helper reports the shell as lost.
                    if (MM2Ballistics.Missed(current, elapsed)) break;
                }
                return -100;
            }
        }
    }
}
