/*
 * Plans and checks a carrier match: a cyclic schedule in which each kind beats the next one,
 * per-seat unit kinds, shot scoring for an attack or a deliberate miss, and per-frame trackers for
 * HP, mover-root motion and pose holds. The trackers accumulate state across calls, so each needs
 * its baseline first (Begin or a first Observe, Reference) and then one Observe per frame.
 * MM2Performance33LedgerChecks.Run drives fixed scenarios through every part in turn. It logs a
 * pass line per check and returns 0, or stops at the first failing check, logs its message and
 * returns 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Match 33 plan. In every pairing one carrier wins and its rival loses.
    /// Post, Relay, Cargo and Zip are rigged; Comet and Tuck are rigid fallbacks.
    /// </summary>
    public static class MM2Performance33Plan
    {
        /// <summary>
        /// Left and Right give the seat order; Winner and Loser give the outcome. Schedule fills
        /// both so that WinnerSide picks the seat holding Winner and the other seat holds Loser.
        /// </summary>
        [Serializable]
        public struct Pairing
        {
            public CarrierKind Left;
            public CarrierKind Right;
            public CarrierKind Winner;
            public CarrierKind Loser;
            public int WinnerSide;   // 0 = Left, 1 = Right
        }

        /// <summary>Focus carriers: four rigged ones and two rigid fallbacks.</summary>
        public static readonly CarrierKind[] Focus = {
            CarrierKind.Post, CarrierKind.Relay, CarrierKind.Cargo, CarrierKind.Zip,
            CarrierKind.Comet, CarrierKind.Tuck
        };

        /// <summary>
        /// Depends only on MM2Roster.Provisional; the Roster check below expects Comet and Tuck to
        /// be the only provisional kinds in Focus.
        /// </summary>
        public static bool Rigged(CarrierKind kind) => !MM2Roster.Provisional(kind);

        /// <summary>Directed cycle over distinct kinds: each kind beats the next one
        /// and loses to the previous one, so every carrier wins once and loses once.
        /// The side that fields the winner alternates from match to match.</summary>
        public static Pairing[] Schedule(IList<CarrierKind> kinds)
        {
            // With a single kind, the next kind in the cycle would be itself, which gives a mirror
            // match.
            if (kinds == null || kinds.Count < 2) throw new ArgumentException("need at least two kinds");
            var seen = new HashSet<CarrierKind>();
            // A repeated kind would win and lose more than once in the cycle, so any repeat is
            // rejected before the plan is built.
            foreach (var k in kinds) if (!seen.Add(k)) throw new ArgumentException("duplicate kind " + k);
            var plan = new Pairing[kinds.Count];
            for (int i = 0; i < kinds.Count; i++)
            {
                // The modulo wraps the last kind onto the first. For Focus, index 5 (Tuck) beats
                // index 0 (Post).
                var winner = kinds[i]; var loser = kinds[(i + 1) % kinds.Count];
                int side = i % 2;   // alternate which team fields the winner - sides balance over the cycle
                plan[i] = new Pairing
                {
                    Winner = winner, Loser = loser, WinnerSide = side,
                    Left = side == 0 ? winner : loser, Right = side == 0 ? loser : winner
                };
            }
            return plan;
        }

        /// <summary>Roster unit i: the left kind leads the first team, the right kind
        /// leads the second; teammate seats cycle through the first four kinds by team.</summary>
        public static CarrierKind UnitKind(int unit, int teamSize, CarrierKind left, CarrierKind right)
        {
            // Seat 0 of each team is its lead and takes the selected kind. Other seats cast an
            // index from 0 to 3 into CarrierKind, so the result depends on the enum's numeric
            // order. With teamSize 2, unit 3 is team 1, seat 1, giving (1 + 2) % 4 = 3.
            int team = unit / teamSize, seat = unit % teamSize;
            if (seat != 0) return (CarrierKind)(((seat + team * 2) % 4));       // teammates cycling by team
            return team == 0 ? left : right;
        }
    }

    /// <summary>Pure aim model: predicts the damage a shot deals and scores it
    /// either as an attack or as a deliberate miss.</summary>
    public static class MM2Performance33Aim
    {
        /// <summary>
        /// Enemy and Self are summed predicted damage. The Nearest fields are distances from the
        /// impact point to living units, and they stay infinite when there is no contact or no such
        /// unit.
        /// </summary>
        public struct Prediction { public float Enemy, Self, NearestEnemy, NearestAny; }

        /// <summary>
        /// Walks every living unit once. It keeps the nearest distance to any unit and to units on
        /// the other team, which is found by integer division of the index by teamSize. It adds the
        /// splash damage for each unit that MM2TeamInteraction.ShotAffects allows. Dead units add
        /// neither distance nor damage.
        /// </summary>
        public static Prediction Predict(bool contact, Vector2 point, int directUnit,
            Vector2[] centers, bool[] alive, int shooter, int teamSize)
        {
            var p = new Prediction { NearestEnemy = float.PositiveInfinity, NearestAny = float.PositiveInfinity };
            // A shot with no contact deals nothing, so both distances are left infinite.
            if (!contact) return p;
            for (int u = 0; u < centers.Length; u++)
            {
                if (!alive[u]) continue;
                float d = Vector2.Distance(point, centers[u]);
                p.NearestAny = Mathf.Min(p.NearestAny, d);
                if (u / teamSize != shooter / teamSize) p.NearestEnemy = Mathf.Min(p.NearestEnemy, d);
                float damage = MM2Ballistics.SplashDamage(d, directUnit == u);
                if (MM2TeamInteraction.ShotAffects(shooter, u, teamSize))
                {
                    // Any affected unit other than the shooter counts toward Enemy, so teammates
                    // are kept out only by ShotAffects.
                    if (u == shooter) p.Self += damage; else p.Enemy += damage;
                }
            }
            return p;
        }

        /// <summary>
        /// A miss scores -1000000, which is below any contact score. Self damage costs three times
        /// what enemy damage earns. Distance to the nearest enemy is a small tie-break, and the
        /// case with no living enemy costs 1000. One enemy hit for 34 at distance 0 scores 340.
        /// </summary>
        public static float AttackScore(bool contact, Prediction p)
            => !contact ? -1000000f
                        : p.Enemy * 10f - p.Self * 30f
                          - (float.IsInfinity(p.NearestEnemy) ? 1000f : p.NearestEnemy * 0.01f);

        /// <summary>
        /// Ranks deliberate misses: leaving the arena is best and a direct body hit is worst. Any
        /// predicted damage costs 10000, and beyond that a crater farther from every living body
        /// scores higher. For example, no damage and 8 units from the nearest body gives 8.
        /// </summary>
        public static float MissScore(bool contact, int directUnit, Prediction p)
        {
            if (!contact) return 1000000f;          // leaving the arena - best miss
            if (directUnit >= 0) return -1000000f;  // a direct body hit is never a miss
            return (p.Enemy + p.Self > 0f ? -10000f : 0f)
                   + (float.IsInfinity(p.NearestAny) ? 1000f : p.NearestAny);
        }
    }

    /// <summary>Ledger for one whole match. HP may never rise, may fall
    /// only on impact frames, and only on a unit of the other team unless it is the
    /// shooter (self-splash). Damage on a non-impact frame is landing/effect damage.</summary>
    public sealed class MM2Performance33HealthLedger
    {
        /// <summary>
        /// Gets one entry per offending unit per frame. Begin does not clear it, and neither are
        /// the damage totals reset.
        /// </summary>
        public readonly List<string> Violations = new List<string>();
        private float[] last;
        /// <summary>
        /// An impact frame is any frame whose impact counter differs from this value. The counter's
        /// size does not matter, only that it changed.
        /// </summary>
        private int lastImpacts;
        public int ImpactFrames { get; private set; }
        public float FriendlyDamage { get; private set; }
        public float SelfDamage { get; private set; }
        public float EnemyDamage { get; private set; }
        public float NonImpactDamage { get; private set; }

        /// <summary>
        /// Clones the array, so later changes to the caller's array do not move the baseline.
        /// </summary>
        public void Begin(float[] hp, int impacts) { last = (float[])hp.Clone(); lastImpacts = impacts; }

        public void Observe(float[] hp, int impacts, int shooter, int teamSize, string where)
        {
            // The first Observe with no baseline only records one and classifies nothing.
            if (last == null) { Begin(hp, impacts); return; }
            bool impactFrame = impacts != lastImpacts;
            if (impactFrame) ImpactFrames++;
            for (int u = 0; u < hp.Length; u++)
            {
                float loss = last[u] - hp[u];
                // A rise is logged. Its negative loss then falls below the threshold on the next
                // line, so it adds to no total.
                if (loss < -0.0001f) Violations.Add(where + ": unit " + u + " HP rose " + last[u] + "->" + hp[u]);
                if (loss <= 0.0001f) continue;
                // Loss while the counter is unchanged is counted as NonImpactDamage and is also a
                // violation, whatever unit lost it.
                if (!impactFrame)
                {
                    NonImpactDamage += loss;
                    Violations.Add(where + ": unit " + u + " lost " + loss + " HP without an impact (landing/effect damage)");
                }
                else if (u == shooter) SelfDamage += loss;
                else if (u / teamSize == shooter / teamSize)
                {
                    FriendlyDamage += loss;
                    Violations.Add(where + ": teammate " + u + " of shooter " + shooter + " lost " + loss + " HP");
                }
                else EnemyDamage += loss;
            }
            // The baseline moves every frame, so each loss is measured against the previous frame,
            // not against the match start.
            last = (float[])hp.Clone();
            lastImpacts = impacts;
        }
    }

    /// <summary>Mover-root track over a whole match: horizontal movement and upward
    /// correction are gait; vertical fall is legal displacement. Motion after the
    /// match finishes must stay within the finished tolerance.</summary>
    public sealed class MM2Performance33RootTrack
    {
        public const float HorizontalTolerance = 0.0001f;
        public const float RiseTolerance = 0.02f;
        public const float FinishedTolerance = 0.001f;
        /// <summary>
        /// start is the first observed position; finishedAt is the position on the first frame
        /// flagged finished.
        /// </summary>
        private Vector3 start, finishedAt, last; private bool begun, finished;
        public float MaxHorizontal { get; private set; }
        public float MaxRise { get; private set; }
        public float Fall { get; private set; }
        public float AfterFinish { get; private set; }

        public void Observe(Vector3 p, bool matchFinished)
        {
            if (!begun) { start = last = p; begun = true; }
            // Horizontal drift is taken per axis from the start, x and z separately, not as a
            // combined distance.
            MaxHorizontal = Mathf.Max(new[] { MaxHorizontal, Mathf.Abs(p.x - start.x), Mathf.Abs(p.z - start.z) });
            // Rise is measured between consecutive observations, so it is the largest single-step
            // climb. A fall leaves it at 0.
            MaxRise = Mathf.Max(MaxRise, p.y - last.y);
            // Fall is the deepest drop below the starting height.
            Fall = Mathf.Max(Fall, start.y - p.y);
            if (matchFinished && !finished) { finished = true; finishedAt = p; }
            // After the finish, any motion in any direction counts, vertical included.
            if (finished) AfterFinish = Mathf.Max(AfterFinish, Vector3.Distance(finishedAt, p));
            last = p;
        }

        /// <summary>
        /// Needs at least one observation; a track that was never observed reports gait.
        /// </summary>
        public bool NoGait => begun && MaxHorizontal <= HorizontalTolerance && MaxRise <= RiseTolerance;
        public bool StillAfterFinish => finished && AfterFinish <= FinishedTolerance;
    }

    /// <summary>Presenter gate. Tracks the largest drift of every joint from a
    /// recorded reference pose; the pose holds once enough frames were observed with
    /// rotation within 1 degree and position within 0.01.</summary>
    public sealed class MM2Performance33Hold
    {
        /// <summary>
        /// Stable compares with strict less-than, so exactly 1 degree or 0.01 fails.
        /// </summary>
        public const float RotationTolerance = 1f;      // exclusive - "within 1 degree"
        public const float PositionTolerance = 0.01f;
        private Quaternion[] rotation; private Vector3[] position;
        public float MaxRotation { get; private set; }
        public float MaxPosition { get; private set; }
        public int Frames { get; private set; }

        /// <summary>
        /// Clones the reference and resets the maxima and the frame count, so a new hold window
        /// starts from zero.
        /// </summary>
        public void Reference(Quaternion[] r, Vector3[] p)
        { rotation = (Quaternion[])r.Clone(); position = (Vector3[])p.Clone(); MaxRotation = MaxPosition = 0f; Frames = 0; }

        public void Observe(Quaternion[] r, Vector3[] p)
        {
            // Only the rotation length is compared; p is indexed by the same i, so it must be at
            // least as long as r.
            if (rotation == null || r.Length != rotation.Length) throw new InvalidOperationException("hold reference missing or hierarchy changed");
            for (int i = 0; i < r.Length; i++)
            {
                // Quaternion.Angle gives degrees, and the maxima only grow until the next
                // Reference. One bad frame fails the whole window.
                MaxRotation = Mathf.Max(MaxRotation, Quaternion.Angle(rotation[i], r[i]));
                MaxPosition = Mathf.Max(MaxPosition, Vector3.Distance(position[i], p[i]));
            }
            Frames++;
        }

        public bool Stable(int minimumFrames) => Frames >= minimumFrames && MaxRotation < RotationTolerance && MaxPosition < PositionTolerance;

        /// <summary>Measure one body's drift between two poses.</summary>
        public static float Change(Quaternion[] a, Quaternion[] b, Vector3[] pa, Vector3[] pb, out float displacement)
        {
            float maximum = 0f; displacement = 0f;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            { maximum = Mathf.Max(maximum, Quaternion.Angle(a[i], b[i])); displacement = Mathf.Max(displacement, Vector3.Distance(pa[i], pb[i])); }
            return maximum;
        }
    }

    /// <summary>Shared pass/fail checks for the Match-33 plan.</summary>
    public static class MM2Performance33LedgerChecks
    {
        /// <summary>
        /// Counts passed checks across one Run and is reset at its start.
        /// </summary>
        private static int checks;
        /// <summary>
        /// Throwing on failure ends the current Run; the thrown message carries the check's name.
        /// </summary>
        private static void Check(bool ok, string name, Action<string> log)
        { checks++; if (!ok) throw new InvalidOperationException("MM2_PERF33_CHECK_FAIL " + name); log("MM2_PERF33_PASS " + name); }

        public static int Run(Action<string> log)
        {
            checks = 0;
            try
            {
                // The first failure anywhere skips all later groups. Exceptions from the code
                // under test, such as a missing dictionary key, are also logged and return 1.
                Schedule(log); Roster(log); Aim(log); Health(log); Roots(log); Holds(log);
            }
            catch (Exception exception) { log(exception.Message); return 1; }
            log("MM2_PERF33_CHECKS_OK " + checks);
            return 0;
        }

        private static void Schedule(Action<string> log)
        {
            // Covers a six-kind cycle and the full roster, so both an even-sized and a
            // roster-sized cycle are tested.
            foreach (var kinds in new IList<CarrierKind>[] { MM2Performance33Plan.Focus, MM2Roster.All })
            {
                var plan = MM2Performance33Plan.Schedule(kinds);
                var wins = new Dictionary<CarrierKind, int>(); var losses = new Dictionary<CarrierKind, int>();
                int winnerLeft = 0, winnerRight = 0;
                foreach (var a in plan)
                {
                    Check(a.Winner != a.Loser, "no mirror match " + a.Winner, log);
                    Check((a.WinnerSide == 0 ? a.Left : a.Right) == a.Winner
                          && (a.WinnerSide == 0 ? a.Right : a.Left) == a.Loser,
                        "winner seated on its side " + a.Winner, log);
                    wins[a.Winner] = (wins.TryGetValue(a.Winner, out int w) ? w : 0) + 1;
                    losses[a.Loser] = (losses.TryGetValue(a.Loser, out int l) ? l : 0) + 1;
                    if (a.WinnerSide == 0) winnerLeft++; else winnerRight++;
                }
                // A kind that never won or lost has no dictionary entry, so the indexer throws
                // instead of the check failing.
                foreach (var k in kinds) Check(wins[k] == 1 && losses[k] == 1, k + " wins once and loses once (" + kinds.Count + "-kind cycle)", log);
                // Winner sides may differ by at most one, which allows an odd cycle such as 3
                // kinds giving sides 0, 1, 0.
                bool bothTeamsWin = winnerLeft > 0 && winnerRight > 0 && Math.Abs(winnerLeft - winnerRight) <= 1;
                Check(bothTeamsWin, "both teams win in " + kinds.Count + "-kind cycle", log);
            }
            bool rejected = false;
            // A fresh array holds two default values, which are equal, so Schedule must reject it
            // as a duplicate.
            try { MM2Performance33Plan.Schedule(new CarrierKind[2]); }
            catch (ArgumentException) { rejected = true; }
            Check(rejected, "duplicate kinds rejected", log);
        }

        private static void Roster(Action<string> log)
        {
            int rigged = 0, unrigged = 0;
            foreach (var k in MM2Performance33Plan.Focus) { if (MM2Performance33Plan.Rigged(k)) rigged++; else unrigged++; }
            Check(rigged == 4 && unrigged == 2, "focus covers four rigged and two rigid carriers", log);
            Check(!MM2Performance33Plan.Rigged(CarrierKind.Comet) && !MM2Performance33Plan.Rigged(CarrierKind.Tuck), "Comet and Tuck are rigid fallbacks", log);
            // Treats kind values 0 to 11 as the roster, with the right lead being the next value
            // wrapping at 12. With two-unit teams, units 1 and 3 are teammates and units 0 and 2
            // are the leads.
            for (int left = 0; left < 12; left++)
                for (int unit = 0; unit < 4; unit++)
                {
                    var kind = MM2Performance33Plan.UnitKind(unit, 2, (CarrierKind)left, (CarrierKind)((left + 1) % 12));
                    if (unit % 2 == 1) Check(MM2Performance33Plan.Rigged(kind), "teammate unit " + unit + " rigged", log);
                    else Check(kind == (unit == 0 ? (CarrierKind)left : (CarrierKind)((left + 1) % 12)), "lead unit " + unit + " uses selected kind", log);
                }
        }

        private static void Aim(Action<string> log)
        {
            // Units 0 and 1 form the shooter's team at x 5 and 12; units 2 and 3 are enemies at x
            // 30 and 36.
            var c = new[] { new Vector2(5f, 1.2f), new Vector2(12f, 1.2f), new Vector2(30f, 1.2f), new Vector2(36f, 1.2f) };
            var a = new[] { true, true, true, true };
            // shooter 0 with teammate unit 1: splash on the teammate is never counted
            var teamSplash = MM2Performance33Aim.Predict(true, new Vector2(12f, 1.2f), 1, c, a, 0, 2);
            Check(teamSplash.Enemy == 0f && teamSplash.Self == 0f, "teammate splash is never counted as damage", log);
            var direct = MM2Performance33Aim.Predict(true, new Vector2(30f, 1.2f), 2, c, a, 0, 2);
            Check(Mathf.Abs(direct.Enemy - MM2Ballistics.DirectDamage) < 0.001f, "direct enemy hit predicts 34", log);
            var selfSplash = MM2Performance33Aim.Predict(true, new Vector2(5.5f, 1.2f), -1, c, a, 0, 2);
            Check(selfSplash.Self > 0f, "self splash retained", log);
            Check(MM2Performance33Aim.AttackScore(true, direct) > MM2Performance33Aim.AttackScore(true, teamSplash), "attack prefers enemy over teammate", log);
            Check(MM2Performance33Aim.AttackScore(true, selfSplash) < MM2Performance33Aim.AttackScore(true, teamSplash), "attack refuses self-harm", log);
            Check(MM2Performance33Aim.AttackScore(false, default) < MM2Performance33Aim.AttackScore(true, teamSplash), "attack prefers any contact over a miss", log);
            // At x 20 the nearest body is unit 1, 8 away, and unit 2 is 10 away.
            var between = MM2Performance33Aim.Predict(true, new Vector2(20f, 1.2f), -1, c, a, 0, 2);
            Check(MM2Performance33Aim.MissScore(false, -1, default) > MM2Performance33Aim.MissScore(true, -1, between), "miss prefers leaving the arena", log);
            Check(MM2Performance33Aim.MissScore(true, -1, between) > MM2Performance33Aim.MissScore(true, -1, teamSplash), "miss prefers the crater far from all bodies", log);
            Check(MM2Performance33Aim.MissScore(true, 2, direct) < MM2Performance33Aim.MissScore(true, -1, selfSplash), "miss never chooses a direct body hit", log);
            // With unit 2 dead, the nearest living enemy to x 30 is unit 3 at distance 6.
            a[2] = false;
            var knockedOut = MM2Performance33Aim.Predict(true, new Vector2(30f, 1.2f), -1, c, a, 0, 2);
            Check(knockedOut.Enemy == 0f && knockedOut.NearestEnemy > 5f, "knocked-out units are not targets", log);
        }

        private static void Health(Action<string> log)
        {
            var ledger = new MM2Performance33HealthLedger();
            ledger.Begin(new[] { 100f, 100f, 100f, 100f }, 0);
            // Units 2 and 3 are enemies of shooter 0 and lose 34 and 10 on an impact frame, giving
            // 44.
            ledger.Observe(new[] { 100f, 100f, 66f, 90f }, 1, 0, 2, "legal");
            Check(ledger.Violations.Count == 0 && Mathf.Abs(ledger.EnemyDamage - 44f) < .001f, "enemy damage on impact frame is legal", log);
            ledger.Observe(new[] { 95f, 100f, 66f, 90f }, 2, 0, 2, "self");
            Check(ledger.Violations.Count == 0 && Mathf.Abs(ledger.SelfDamage - 5f) < .001f, "self damage retained and legal", log);
            ledger.Observe(new[] { 95f, 97f, 66f, 90f }, 3, 0, 2, "friendly");
            Check(ledger.Violations.Count == 1 && ledger.FriendlyDamage > 0f, "teammate damage detected", log);
            // The impact counter stays at 3, so unit 2's loss of 6 is non-impact damage and the
            // second violation.
            ledger.Observe(new[] { 95f, 97f, 60f, 90f }, 3, 2, 2, "landing");
            Check(ledger.Violations.Count == 2 && ledger.NonImpactDamage > 5.9f, "HP loss without impact (landing damage) detected", log);
            // Unit 2 rising from 60 to 100 is the third violation; the frame is an impact frame
            // but nothing lost HP.
            ledger.Observe(new[] { 95f, 97f, 100f, 90f }, 4, 2, 2, "heal");
            Check(ledger.Violations.Count == 3, "HP increase detected", log);
        }

        private static void Roots(Action<string> log)
        {
            // vertical fall is legal displacement - not gait
            var fallThenStop = new MM2Performance33RootTrack();
            // A drop from 3 to 0.5 gives a Fall of 2.5. Every step goes down, so MaxRise stays 0,
            // and the finished position then stays put.
            fallThenStop.Observe(new Vector3(10, 3, 0), false); fallThenStop.Observe(new Vector3(10, 2, 0), false);
            fallThenStop.Observe(new Vector3(10, .5f, 0), true); fallThenStop.Observe(new Vector3(10, .5f, 0), true);
            Check(fallThenStop.NoGait && Mathf.Abs(fallThenStop.Fall - 2.5f) < .001f && fallThenStop.StillAfterFinish, "vertical fall then stop is legal", log);
            // a small horizontal move is gait
            var lateral = new MM2Performance33RootTrack();
            // A 0.003 move in x exceeds the horizontal tolerance of 0.0001.
            lateral.Observe(new Vector3(10, 1, 0), false); lateral.Observe(new Vector3(10.003f, 1, 0), false);
            Check(!lateral.NoGait, "3 mm horizontal settle/correction detected", log);
            var rise = new MM2Performance33RootTrack();
            // A single step up of 0.1 exceeds the rise tolerance of 0.02.
            rise.Observe(new Vector3(10, 1, 0), false); rise.Observe(new Vector3(10, 1.1f, 0), false);
            Check(!rise.NoGait, "upward correction detected", log);
            var after = new MM2Performance33RootTrack();
            // The first frame is already finished, so the 0.1 drop after it counts as motion after
            // the finish.
            after.Observe(new Vector3(10, 1, 0), true); after.Observe(new Vector3(10, .9f, 0), true);
            Check(!after.StillAfterFinish, "root motion after finish detected", log);
        }

        /// <summary>
        /// Builds a unit quaternion for a rotation about z (and X below about x) from the sine and
        /// cosine of half the angle.
        /// </summary>
        private static Quaternion Z(float degrees) { float r = degrees * Mathf.Deg2Rad * .5f; return new Quaternion(0f, 0f, (float)Math.Sin(r), (float)Math.Cos(r)); }
        private static Quaternion X(float degrees) { float r = degrees * Mathf.Deg2Rad * .5f; return new Quaternion((float)Math.Sin(r), 0f, 0f, (float)Math.Cos(r)); }

        private static void Holds(Action<string> log)
        {
            var rotations = new[] { Quaternion.identity, Z(20f) };
            var positions = new[] { Vector3.zero, Vector3.one };
            var hold = new MM2Performance33Hold(); hold.Reference(rotations, positions);
            // Exactly 30 identical frames, so Frames is 30: Stable(30) passes and Stable(31) does
            // not.
            for (int i = 0; i < 30; i++) hold.Observe(rotations, positions);
            Check(hold.Stable(30), "unchanged pose holds", log);
            Check(!hold.Stable(31), "hold needs the full window", log);
            // Joint 1 goes from 20 to 22 degrees, so MaxRotation becomes 2.
            hold.Observe(new[] { Quaternion.identity, Z(22f) }, positions);
            Check(!hold.Stable(30), "2 degree drift during hold detected", log);
            // Re-referencing clears the 2 degree drift and the frame count before the position
            // test.
            hold.Reference(rotations, positions);
            // Scaling (1,1,1) by 1.02 moves the joint about 0.035, above the 0.01 tolerance.
            hold.Observe(rotations, new[] { Vector3.zero, Vector3.one * 1.02f });
            Check(!hold.Stable(1), "2 cm drift during hold detected", log);
            Check(Mathf.Abs(MM2Performance33Hold.Change(rotations, new[] { X(10f), rotations[1] }, positions, positions, out float displacement) - 10f) < .01f
                  && displacement == 0f,
                "pose change measures largest joint rotation", log);
            bool mismatched = false;
            // One joint against a two-joint reference must throw rather than compare.
            try { hold.Observe(new[] { Quaternion.identity }, new[] { Vector3.zero }); }
            catch (InvalidOperationException) { mismatched = true; }
            Check(mismatched, "hierarchy change during hold rejected", log);
        }
    }
}
