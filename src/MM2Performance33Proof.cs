/*
 * Plays a scheduled series of 2v2 matches through the game's own menu and duel components, then
 * checks and records how each one ends. Start checks for an empty output folder and saves the
 * preferences, capture rate and audio pause it is about to change. It then steps Run by hand, so
 * any exception raised by Require at any depth reaches Finish. Run builds the carrier schedule and
 * hands each pairing to Match. Match starts the duel through StartMatch, picks every aim by
 * searching simulated traces, checks HP, hit reactions and root motion each frame, inspects the
 * ending poses, and uses Clean to verify the Rematch and OpenMain resets. All stills share one
 * lazily created render texture, and Finish writes the report and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    // Native proof run:
    //   --mm2-performance33-proof --mm2-performance33-out <empty_dir>
    //     [--mm2-performance33-all] [--mm2-performance33-arena <name>]
    //     [--mm2-performance33-clips]
    // Scheduled 2v2 matches start through the ordinary menu path and are played
    // with live duel.SetAim + duel.Fire shots resolved by ordinary frames. The
    // proof only chooses the aim. Each match checks the side winner, the impact
    // reactions, the ending poses and the clean Rematch/OpenMain returns. It then
    // writes stills and a JSON report to the output folder and quits with 0 on a
    // pass and 1 on a failure.
    [DefaultExecutionOrder(1310)]
    public sealed class MM2Performance33Proof : MonoBehaviour
    {
        /// <summary>
        /// Command-line switch read by Requested through MM2LaunchArgs.
        /// </summary>
        public const string Flag = "--mm2-performance33-proof";
        /// <summary>
        /// Must be followed by a directory argument; without one Start logs an error and quits with
        /// code 2 before anything else is touched.
        /// </summary>
        public const string OutFlag = "--mm2-performance33-out";
        /// <summary>
        /// When present, the candidate carriers come from MM2Roster.All instead of
        /// MM2Performance33Plan.Focus.
        /// </summary>
        public const string AllFlag = "--mm2-performance33-all";
        /// <summary>
        /// Read through MM2CarrierReadability.Option, falling back to "lunar-brutalist-v2" when
        /// absent.
        /// </summary>
        public const string ArenaFlag = "--mm2-performance33-arena";
        /// <summary>
        /// Frames per simulated second: under captureFramerate each frame advances Time.time by
        /// 1/30 s, so ending frame 119 maps to (119 + 1) / 30 = 4 s.
        /// </summary>
        private const int Rate = 30;
        /// <summary>
        /// Match fails once ShotsFired reaches this count while the duel is still unfinished.
        /// </summary>
        private const int MaxShots = 60;
        /// <summary>
        /// 8 × 30 = 240 frames observed after the duel finishes.
        /// </summary>
        private const int EndingFrames = 8 * Rate; // extra capture / stability window

        /// <summary>
        /// True when the proof switch is on the command line.
        /// </summary>
        public static bool Requested => MM2LaunchArgs.Has(Flag);
        private MM2Scene scene;
        private MM2Duel duel;
        private MM2Menu menu;
        private MM2SoloOpponent bot;
        private Camera cam;
        /// <summary>
        /// One report shared by every match; Finish serializes it even when the run fails partway
        /// through.
        /// </summary>
        private readonly Report report = new();
        /// <summary>
        /// Found by type name on the first Capture and refreshed through reflection around each
        /// render.
        /// </summary>
        private MonoBehaviour backdrop;
        private string output;
        /// <summary>
        /// oldRate through terrainPref hold the values Start replaced, and Finish puts them back.
        /// </summary>
        private int oldRate;
        private bool hadArena;
        private string arenaPref;
        private bool hadTerrain;
        private int terrainPref;
        private bool oldPause;
        /// <summary>
        /// Set once by Finish. It stops Start's stepping loop, silences the watchdog and OnDestroy,
        /// and makes any later Finish call return at once.
        /// </summary>
        private bool finished;
        /// <summary>
        /// Becomes true only after oldRate and oldPause are stored, so Finish never writes back
        /// values that were never read.
        /// </summary>
        private bool settingsSaved;
        /// <summary>
        /// Wall-clock and simulated start times that the watchdog, report clocks and log timestamps
        /// are measured from.
        /// </summary>
        private double wallStart;
        private float simStart;
        /// <summary>
        /// Created on the first Capture at a size fixed for the whole run, and released in Finish.
        /// </summary>
        private RenderTexture target;
        private Texture2D pixels;
        private int captureHeight;
        /// <summary>
        /// The final 30 ending frames are compared against a reference pose taken on the frame just
        /// before them.
        /// </summary>
        private const int HoldFrames = 30;
        private const int CaptureWidth = 1920;
        /// <summary>
        /// Ending must complete within 7 simulated seconds after the finish.
        /// </summary>
        private const float CompleteLimit = 7f;
        /// <summary>
        /// Simulated seconds one shot may take to resolve and hand back the turn.
        /// </summary>
        private const float TurnLimit = 25f;
        /// <summary>
        /// 2400 wall-clock seconds (40 minutes) before Update forces a failure.
        /// </summary>
        private const float WatchdogSeconds = 2400f;
        private string arena;
        private MM2TerrainKind terrain;

        private IEnumerator Start()
        {
            // The out flag must be followed by one more argument; the flag as the last argument
            // counts as missing.
            string[] args = Environment.GetCommandLineArgs();
            int outFlag = Array.IndexOf(args, OutFlag);
            if (outFlag < 0 || outFlag + 1 >= args.Length)
            {
                Debug.LogError("MM2_PERF33 " + OutFlag + " <dir> required");
                Application.Quit(2);
                yield break;
            }
            output = Path.GetFullPath(args[outFlag + 1]);
            // A non-empty existing folder is refused, so results from an earlier run are never
            // mixed in. A missing folder is created.
            if (Directory.Exists(output) && Directory.GetFileSystemEntries(output).Length > 0)
            {
                Debug.LogError("MM2_PERF33 output must be empty");
                Application.Quit(2);
                yield break;
            }
            Directory.CreateDirectory(output);
            arena = MM2CarrierReadability.Option(ArenaFlag, "lunar-brutalist-v2");
            // Recording whether each key existed lets Finish delete keys that were absent rather
            // than leave default values behind.
            hadArena = PlayerPrefs.HasKey("Moonmail2.Arena.v1");
            arenaPref = PlayerPrefs.GetString("Moonmail2.Arena.v1");
            hadTerrain = PlayerPrefs.HasKey("mm2.terrain.approved.v1");
            terrainPref = PlayerPrefs.GetInt("mm2.terrain.approved.v1");
            oldRate = Time.captureFramerate;
            oldPause = AudioListener.pause;
            settingsSaved = true;
            // A fixed capture rate makes Time.time advance exactly 1/30 s per frame however long a
            // frame takes, which keeps the simulated timings repeatable.
            Time.captureFramerate = Rate;
            AudioListener.pause = true;
            wallStart = Time.realtimeSinceStartupAsDouble;
            simStart = Time.time;
            yield return null;
            // Nested IEnumerators are stepped on this stack instead of being handed to Unity, so
            // every MoveNext runs inside the try and a thrown failure reaches Finish with its
            // message.
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0 && !finished)
            {
                bool advanced = false;
                object yielded = null;
                try
                {
                    // C# forbids yield return inside a try that has a catch clause, so the step
                    // happens inside the try and the yield happens after it.
                    advanced = stack.Peek().MoveNext();
                    if (advanced) yielded = stack.Peek().Current;
                }
                catch (Exception error)
                {
                    Finish(error.ToString());
                    yield break;
                }
                // A finished enumerator is popped and its parent resumes in the same frame. A
                // yielded IEnumerator is pushed and stepped at once. Anything else, such as null,
                // is passed to Unity as a frame wait. For example, Match yielding StartMatch
                // pushes it, and StartMatch yielding null makes Start yield null.
                if (!advanced) stack.Pop();
                else if (yielded is IEnumerator nested) stack.Push(nested);
                else yield return yielded;
            }
            // The stack emptied without an exception, so Finish gets an empty error and the
            // outcome rests on the passed flag that Run set at its end.
            if (!finished) Finish(string.Empty);
        }

        /// <summary>
        /// A wall-clock watchdog. It stays idle until output is set, and after Finish.
        /// </summary>
        private void Update()
        {
            if (finished || output == null) return;
            if (Time.realtimeSinceStartupAsDouble - wallStart > WatchdogSeconds)
                Finish("native proof watchdog");
        }

        /// <summary>
        /// Every check throws on failure. Start's loop catches the exception and passes the message
        /// to Finish, which ends the whole run at the first failed check.
        /// </summary>
        private static void Require(bool ok, string message)
        {
            if (!ok) throw new InvalidOperationException("MM2 performance33 proof: " + message);
        }

        /// <summary>
        /// Collects the components on this object, fills the report header, builds the carrier list
        /// and schedule, runs every match in order, and sets report.passed only if every kind both
        /// won and lost.
        /// </summary>
        private IEnumerator Run()
        {
            scene = GetComponent<MM2Scene>();
            duel = GetComponent<MM2Duel>();
            menu = GetComponent<MM2Menu>();
            bot = GetComponent<MM2SoloOpponent>();
            Require(scene != null && duel != null && menu != null && scene.SceneCamera != null,
                    "scene, duel, menu and camera present (menu must be installed)");
            // The solo opponent is disabled here, before each match start, and in Finish.
            if (bot != null) bot.enabled = false;
            cam = scene.SceneCamera;
            report.engine = Application.unityVersion;
            report.platform = Application.platform.ToString();
            report.graphicsDevice = SystemInfo.graphicsDeviceName;
            report.arena = arena;
            report.layout = terrain.ToString();

            bool includeMissing = Array.IndexOf(Environment.GetCommandLineArgs(), AllFlag) >= 0;
            List<CarrierKind> available = new List<CarrierKind>();
            // The pool is either the whole roster or the focus list, filtered by
            // MM2Roster.Available.
            foreach (CarrierKind kind in includeMissing ? (IEnumerable<CarrierKind>)MM2Roster.All
                                                        : MM2Performance33Plan.Focus)
                if (MM2Roster.Available(kind)) available.Add(kind);
            Require(available.Count >= 2, "at least two carriers available");
            // Every focus carrier must be available, even when the wider roster is in use.
            foreach (CarrierKind kind in MM2Performance33Plan.Focus)
                Require(available.Contains(kind), "focus carrier available " + kind);

            MM2Performance33Plan.Pairing[] schedule = MM2Performance33Plan.Schedule(available);
            report.scheduledMatches = schedule.Length;
            // One coverage row per available kind. Match sets won and lost on it as pairings
            // complete.
            foreach (CarrierKind kind in available)
                report.coverage.Add(new Coverage { kind = kind.ToString(),
                                                   rigged = MM2Performance33Plan.Rigged(kind) });

            // Each Match enumerator is pushed onto Start's stack, so matches run strictly one
            // after another.
            for (int index = 0; index < schedule.Length; index++)
                yield return Match(index, schedule[index]);

            // A kind that was never scheduled as both winner and loser fails the run here, even
            // when every match passed.
            foreach (Coverage entry in report.coverage)
                Require(entry.won && entry.lost, entry.kind + " recorded both a win and a loss");
            report.passed = true;
        }

        /// <summary>
        /// Starts a duel through the menu the way a player would, then waits up to 5 simulated
        /// seconds (150 frames at 30 fps) for the first turn and checks the resulting layout.
        /// </summary>
        private IEnumerator StartMatch(CarrierKind left, CarrierKind right)
        {
            if (bot != null) bot.enabled = false;
            // The ordinary menu route: main -> terrain role -> arena -> layout ->
            // two selector trays -> confirmed row.
            menu.OpenMain();
            // The terrain is set to Standard before SelectArena and set to the run's terrain after
            // it; SelectArena must return true.
            menu.SelectTerrain(MM2TerrainKind.Standard);
            Require(menu.SelectArena(arena), "select arena " + arena);
            menu.SelectTerrain(terrain);
            menu.SelectMode(false);
            // The check below expects two units per side and four units in total.
            menu.ConfigureMatch(2, 2);
            menu.OpenSelector(0);
            menu.Select(left);
            menu.OpenSelector(1);
            menu.Select(right);
            Require(menu.StartPair(), "menu starts " + left + " vs " + right);
            float live = 0f;
            while (!duel.CanAct)
            {
                live += Time.deltaTime;
                Require(live <= 5f, "initial turn unavailable");
                yield return null;
            }
            // The duel must have placed the selected kinds on the left and right sides.
            Require(duel.LeftKind == left && duel.RightKind == right &&
                    duel.TeamSize == 2 && duel.UnitCount == 4,
                    "public 2v2 with scheduled kinds");
            Require(duel.LayeredModel != null, "arena has a live layered model");
        }

        /// <summary>
        /// Runs one scheduled pairing from menu start to shooting, ending inspection and cleanup.
        /// It writes match.json in the match folder and throws when any violation was collected.
        /// </summary>
        private IEnumerator Match(int index, MM2Performance33Plan.Pairing pair)
        {
            // The record joins the report before play begins, so a match that throws still appears
            // in the final report.
            MatchRecord rec = new MatchRecord
            {
                index = index,
                left = pair.Left.ToString(),
                right = pair.Right.ToString(),
                expectedWinnerSide = pair.WinnerSide,
                winnerKind = pair.Winner.ToString(),
                loserKind = pair.Loser.ToString(),
            };
            report.matches.Add(rec);
            Marker total = Mark();
            yield return StartMatch(pair.Left, pair.Right);
            yield return null;
            yield return null;
            // Scene roots are counted two frames after the first turn. The counts taken after
            // Rematch and OpenMain must not exceed this value.
            rec.rootsAtStart = RootCount();
            // For index 3 the folder is "03-<winner>-beats-<loser>", with both kind names in lower
            // case.
            string folder = index.ToString("D2") + "-" + pair.Winner.ToString().ToLowerInvariant() +
                            "-beats-" + pair.Loser.ToString().ToLowerInvariant();
            Directory.CreateDirectory(Path.Combine(output, folder));

            int units = duel.UnitCount;
            MM2Performance33RootTrack[] roots = new MM2Performance33RootTrack[units];
            MM2CarrierMotion[] motions = new MM2CarrierMotion[units];
            MM2CarrierReadability[] reads = new MM2CarrierReadability[units];
            for (int unit = 0; unit < units; unit++)
            {
                roots[unit] = new MM2Performance33RootTrack();
                GameObject carrier = duel.CarrierObject(unit);
                Require(carrier != null, "carrier object " + unit);
                motions[unit] = carrier.GetComponent<MM2CarrierMotion>();
                reads[unit] = carrier.GetComponent<MM2CarrierReadability>();
                CarrierKind kind = duel.KindOf(unit);
                // The plan's UnitKind maps each unit index, with team size 2, to the kind the
                // left/right pairing should produce.
                Require(kind == MM2Performance33Plan.UnitKind(unit, 2, pair.Left, pair.Right),
                        "unit kind follows roster rule " + unit);
                // Rigged kinds must carry MM2CarrierMotion and unrigged ones must not; every unit
                // needs MM2CarrierReadability.
                Require((motions[unit] != null) == MM2Performance33Plan.Rigged(kind) &&
                        reads[unit] != null, "rig classification matches components " + kind);
            }

            // The ledger starts from the current HP and impact count, so later frames are judged
            // as changes from here.
            MM2Performance33HealthLedger ledger = new MM2Performance33HealthLedger();
            ledger.Begin(HP(), duel.ImpactsResolved);
            // Poses taken while every unit is alive. A unit that ends knocked out is later
            // measured against this pose.
            Quaternion[][] livingRot = new Quaternion[units][];
            Vector3[][] livingPos = new Vector3[units][];
            for (int unit = 0; unit < units; unit++)
                Pose(unit, out livingRot[unit], out livingPos[unit]);

            // ---------------------------------------------------------- shooting
            bool impactStill = false;
            Marker shootMark = Mark();
            while (!duel.IsFinished)
            {
                Require(duel.ShotsFired < MaxShots, "match finishes within " + MaxShots + " shots");
                Require(duel.CanAct, "live turn ready");
                int shooter = duel.ActivePlayer;
                // Shooters on the scheduled winning side maximise AttackScore and all others
                // maximise MissScore, which pushes the match toward the planned result.
                bool attack = duel.SideOf(shooter) == pair.WinnerSide;
                // Proof policy: pick the aim a normal player would steer toward.
                float angle = 45f, power = 80f;
                // feet, centers and alive are snapshots taken before planning. alive is reused
                // later when attributing the impact.
                float best = float.NegativeInfinity;
                Vector2[] feet = new Vector2[units];
                Vector2[] centers = new Vector2[units];
                bool[] alive = new bool[units];
                for (int unit = 0; unit < units; unit++)
                {
                    alive[unit] = duel.Living(unit);
                    // Dead units are placed at (-10000, -10000) in these copies, far from any live
                    // position, before the arrays go to Trace and Predict.
                    feet[unit] = alive[unit] ? (Vector2)duel.CarrierPosition(unit)
                                             : new Vector2(-10000f, -10000f);
                    centers[unit] = MM2BodyGeometry.Center(feet[unit]);
                }
                // Fires toward +x when there is no opponent or the nearest one is at the same or a
                // larger x. A shooter at x = 10 facing an opponent at x = 4 gets -1.
                int nearest = duel.NearestOpponent(shooter);
                int direction = nearest < 0 ||
                                duel.CarrierPosition(nearest).x >= duel.CarrierPosition(shooter).x
                    ? 1 : -1;
                // The search covers angles 10..80 step 2 (36 values) and powers 12..100 step 4 (23
                // values), which is 828 traces per shot. Yielding at trialAngle 16, 32, 48, 64 and 80
                // spreads the search over five frames.
                for (int trialAngle = 10; trialAngle <= 80; trialAngle += 2)
                {
                    for (int trialPower = 12; trialPower <= 100; trialPower += 4)
                    {
                        // The muzzle depends on the trial angle, so it is recomputed inside the
                        // loop.
                        Vector2 muzzle = MM2LayeredFlight.Muzzle(duel.LayeredModel, feet[shooter],
                                                                 trialAngle, direction);
                        MM2LayeredFlight.Result result = MM2LayeredFlight.Trace(duel.LayeredModel, muzzle,
                            MM2Ballistics.Launch(trialAngle, trialPower, direction), duel.Wind, feet,
                            shooter, duel.TeamSize);
                        MM2Performance33Aim.Prediction pred =
                            MM2Performance33Aim.Predict(result.Contact, result.Point, result.Unit,
                                centers, alive, shooter, duel.TeamSize);
                        float score = attack
                            ? MM2Performance33Aim.AttackScore(result.Contact, pred)
                            : MM2Performance33Aim.MissScore(result.Contact, result.Unit, pred);
                        // The strict comparison keeps the first maximum, so ties go to the lower
                        // angle and then the lower power.
                        if (score > best)
                        {
                            best = score;
                            angle = trialAngle;
                            power = trialPower;
                        }
                    }
                    if ((trialAngle & 15) == 0) yield return null;
                }
                // One observation before firing, so the ledger and root tracks see the state that
                // planning left.
                ObserveFrame(rec, ledger, roots, shooter);
                // Planning spread over several frames, so the turn is checked again before the aim
                // is applied.
                Require(duel.CanAct, "turn still ready after planning");
                duel.SetAim(angle, power);
                // The counts before Fire let the loop below spot the first new impact and confirm
                // that exactly one shot was added.
                int impacts = duel.ImpactsResolved;
                int shots = duel.ShotsFired;
                Require(duel.Fire(), "live Fire accepted");
                Require(duel.ShotsFired == shots + 1, "exactly one shot");

                float turnStart = Time.time;
                ImpactRecord pending = null;
                // -1 means no impact is pending. After an impact is logged it counts down 12
                // frames (0.4 s) before reactions and debris are sampled.
                int sampleAt = -1;
                // Hit counts before the shot. The reaction check compares against these.
                int[] hitsBefore = HitCounts(motions);
                // && binds tighter than ||, so the loop runs while the turn has not come back and
                // the duel is unfinished, or while an impact sample is still counting down, even
                // after the duel ends.
                while (!duel.CanAct && !duel.IsFinished || (pending != null && sampleAt > 0))
                {
                    // HP is read before each frame, so the frame that resolves an impact has its
                    // own before and after values.
                    float[] before = HP();
                    yield return null;
                    // The limit is measured from Fire in simulated time and includes the 12
                    // sampling frames.
                    Require(Time.time - turnStart <= TurnLimit,
                        "shot resolves and returns the turn within " + TurnLimit + "s sim (" + duel.Phase + ")");
                    ObserveFrame(rec, ledger, roots, shooter);
                    // Only the first impact of a shot is logged, because pending stays set until
                    // the shot loop ends.
                    if (duel.ImpactsResolved != impacts && pending == null)
                    {
                        impacts = duel.ImpactsResolved;
                        pending = new ImpactRecord
                        {
                            index = impacts,
                            shooter = shooter,
                            shooterSide = duel.SideOf(shooter),
                            attack = attack,
                            point = duel.LastImpact,
                            hpBefore = before,
                            hpAfter = HP(),
                            impactFxLive = MM2Impact.LiveCount,
                        };
                        // directUnit becomes the last unit, among those alive when planning began,
                        // whose body centre lies within ExpandedRadius + 0.05 of the impact and
                        // that lost more than 30 HP in that frame.
                        for (int unit = 0; unit < units; unit++)
                        {
                            if (!alive[unit]) continue;
                            Vector2 center = MM2BodyGeometry.Center(duel.CarrierPosition(unit));
                            if (Vector2.Distance(pending.point, center) <
                                MM2BodyGeometry.ExpandedRadius + 0.05f &&
                                pending.hpAfter[unit] < pending.hpBefore[unit] - 30f)
                                pending.directUnit = unit;
                        }
                        MM2ArenaSuiteDestruction destruction =
                            scene.Suite != null ? scene.Suite.Destruction : null;
                        // -1 records that the arena has no suite destruction to count.
                        pending.removedCells = destruction != null ? destruction.RemovedCount : -1;
                        sampleAt = 12;
                        rec.impactLog.Add(pending);
                    }
                    // The pre-decrement runs only while the counter is positive, so this block
                    // fires exactly once, on the twelfth frame after the impact.
                    if (pending != null && sampleAt > 0 && --sampleAt == 0)
                    {
                        pending.suiteDebrisAfter = scene.Suite != null ? scene.Suite.ActiveDebris : -1;
                        // Any removed cell, live suite debris or live impact effect counts as
                        // crumbling.
                        pending.crumbled = pending.removedCells > 0 || pending.suiteDebrisAfter > 0 ||
                                           pending.impactFxLive > 0;
                        // Every station reacts exactly when its HP changed.
                        int[] hits = HitCounts(motions);
                        for (int unit = 0; unit < units; unit++)
                        {
                            if (motions[unit] == null) continue;
                            bool dealt = pending.hpAfter[unit] < pending.hpBefore[unit] - 0.01f;
                            bool survived = pending.hpAfter[unit] > 0f;
                            int reacted = hits[unit] - hitsBefore[unit];
                            pending.reactions += unit + ":" + (dealt ? "dmg" : "-") + "/" +
                                                 reacted + " ";
                            // A unit that took damage and survived must show at least one new hit.
                            // An undamaged unit must show none. A unit brought to 0 HP may show
                            // any count. For example, HP 100 → 60 with an unchanged hit count
                            // clears reactionsMatched.
                            if ((dealt && survived && reacted < 1) || (!dealt && reacted != 0))
                                pending.reactionsMatched = false;
                        }
                        if (!impactStill && pending.crumbled)
                        {
                            impactStill = true;
                            Capture(rec, folder, "impact-crumble");
                        }
                    }
                }
                // The time until the turn came back, stored on the shot's impact. A shot that
                // produced no impact adds no record.
                if (pending != null) pending.turnReadySimSeconds = Time.time - turnStart;
                rec.shots = duel.ShotsFired;
                pending = null;
            }
            Stop(rec.shooting, shootMark);
            rec.impacts = duel.ImpactsResolved;
            rec.winnerSide = duel.Winner;
            rec.finishSimSeconds = Time.time - simStart;
            // The duel's Winner must equal the scheduled side.
            Require(rec.winnerSide == pair.WinnerSide,
                    "scheduled side " + pair.WinnerSide + " won (got " + rec.winnerSide + ")");
            // Sides are 0 and 1, so 1 - WinnerSide is the scheduled loser, which must have no
            // living units.
            Require(duel.LivingOnSide(1 - pair.WinnerSide) == 0 &&
                    duel.LivingOnSide(pair.WinnerSide) > 0,
                    "zero-HP side loses, winning side alive");
            // A finished duel rejects Fire and MoveActive: the attempts change nothing.
            Vector3[] lockedPositions = new Vector3[units];
            for (int unit = 0; unit < units; unit++) lockedPositions[unit] = duel.CarrierPosition(unit);
            int shotsBefore = duel.ShotsFired;
            float movesBefore = duel.MovesRemaining;
            bool rejectedFire = duel.Fire();
            duel.MoveActive(1f);
            duel.MoveActive(-1f);
            bool positionsUnchanged = true;
            for (int unit = 0; unit < units; unit++)
                positionsUnchanged &= lockedPositions[unit] == duel.CarrierPosition(unit);
            rec.finishRejectsInput = !rejectedFire && shotsBefore == duel.ShotsFired &&
                                     movesBefore == duel.MovesRemaining && positionsUnchanged && !duel.CanAct;
            Require(rec.finishRejectsInput, "finished duel rejects fire and movement");

            // ------------------------------------------------------------ ending
            Marker endMark = Mark();
            UnitRecord[] unitRecords = new UnitRecord[units];
            Quaternion[][] startRot = new Quaternion[units][];
            Vector3[][] startPos = new Vector3[units][];
            MM2Performance33Hold[] holds = new MM2Performance33Hold[units];
            for (int unit = 0; unit < units; unit++)
            {
                CarrierKind kind = duel.KindOf(unit);
                unitRecords[unit] = new UnitRecord
                {
                    unit = unit,
                    side = duel.SideOf(unit),
                    kind = kind.ToString(),
                    rigged = motions[unit] != null,
                    alive = duel.Living(unit),
                };
                // Every unit on the losing side is "loser". On the winning side, a unit is
                // "winner" if it lived and "ko-on-winning-team" if it did not.
                unitRecords[unit].role = unitRecords[unit].side == pair.WinnerSide
                    ? (unitRecords[unit].alive ? "winner" : "ko-on-winning-team")
                    : "loser";
                Pose(unit, out startRot[unit], out startPos[unit]);
                holds[unit] = new MM2Performance33Hold();
                // A knocked-out unit's pose change is measured from its living pose, because its
                // current pose is already slumped.
                if (!unitRecords[unit].alive)
                {
                    startRot[unit] = livingRot[unit];
                    startPos[unit] = livingPos[unit];
                }
            }
            // --mm2-performance33-clips adds a motion sequence; the final-held
            // still remains the acceptance artifact.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-performance33-clips") >= 0)
            {
                // The %04d pattern matches the per-frame names written in the loop below,
                // ending-0000.jpg to ending-0239.jpg.
                rec.performanceSequence = folder + "/ending-%04d.jpg";
                rec.performanceFps = Rate;
            }
            for (int frame = 0; frame < EndingFrames; frame++)
            {
                yield return null;
                ObserveFrame(rec, ledger, roots, -1);
                for (int unit = 0; unit < units; unit++)
                {
                    // Rigged units report completion through MM2CarrierMotion and rigid ones
                    // through MM2CarrierReadability. The first complete frame is stored, so
                    // completion on frame 59 records 60 / 30 = 2 s.
                    bool complete = motions[unit] != null ? motions[unit].EndingComplete
                                                          : reads[unit].RigidComplete;
                    if (complete && unitRecords[unit].completeAfterFinishSim < 0f)
                        unitRecords[unit].completeAfterFinishSim = (frame + 1) / (float)Rate;
                    Quaternion[] rot;
                    Vector3[] pos;
                    Pose(unit, out rot, out pos);
                    // Frame 209 sets the reference pose and frames 210 to 239 are compared with
                    // it: exactly HoldFrames frames.
                    if (frame == EndingFrames - HoldFrames - 1) holds[unit].Reference(rot, pos);
                    else if (frame >= EndingFrames - HoldFrames) holds[unit].Observe(rot, pos);
                }
                // Frame 120 is four simulated seconds into the ending.
                if (frame == 120)
                    Capture(rec, folder, "ending-mid");
                // Clip frames crop on the winning side and are saved as JPEG. They are not counted
                // among the stills.
                if (Array.IndexOf(Environment.GetCommandLineArgs(),
                                  "--mm2-performance33-clips") >= 0)
                    Capture(rec, folder, "ending-" + frame.ToString("D4"), pair.WinnerSide);
            }
            Capture(rec, folder, "final-held");
            Stop(rec.ending, endMark);
            // Eight seconds of ending frames must not change the result.
            Require(duel.IsFinished && duel.Winner == pair.WinnerSide, "ending keeps the legal result");

            for (int unit = 0; unit < units; unit++)
            {
                UnitRecord row = unitRecords[unit];
                MM2CarrierMotion motion = motions[unit];
                MM2CarrierReadability read = reads[unit];
                row.hp = duel.Health(unit);
                // A unit without MM2CarrierMotion records -1 hits and 0 steps.
                row.hitCount = motion != null ? motion.HitCount : -1;
                row.steps = motion != null ? motion.StepsTaken : 0;
                // No gait needs both the root track's verdict and zero steps taken.
                row.noGait = roots[unit].NoGait && row.steps == 0;
                row.stillAfterFinish = roots[unit].StillAfterFinish;
                row.maxHorizontal = roots[unit].MaxHorizontal;
                row.maxRise = roots[unit].MaxRise;
                row.fall = roots[unit].Fall;
                row.afterFinish = roots[unit].AfterFinish;
                row.poweredDown = read.PoweredDown;
                row.powerDownWeight = read.PowerDownWeight;
                if (motion != null)
                {
                    row.endingPhase = motion.EndingPhase;
                    row.endingBeat = motion.EndingBeat;
                    row.endingComplete = motion.EndingComplete;
                    row.endingHeld = motion.EndingHeld;
                    row.fellOut = motion.EndingFellOut;
                }
                else
                {
                    row.endingPhase = read.RigidPhase;
                    row.endingBeat = read.RigidBeat;
                    row.endingComplete = read.RigidComplete;
                    row.endingHeld = read.RigidHeld;
                }
                row.cosmeticDrop = motion != null ? motion.EndingCosmeticDrop : read.CosmeticDrop;
                Quaternion[] endRot;
                Vector3[] endPos;
                Pose(unit, out endRot, out endPos);
                // Compares every child's pose relative to the root between the start (or living)
                // pose and now. The larger angular change is returned and the positional change
                // comes back through the out parameter.
                row.poseChangeDegrees = MM2Performance33Hold.Change(startRot[unit], endRot,
                                                                    startPos[unit], endPos,
                                                                    out row.poseChangeMeters);
                row.holdRotation = holds[unit].MaxRotation;
                row.holdPosition = holds[unit].MaxPosition;
                row.finalStable = holds[unit].Stable(HoldFrames);
                // Rigged units must move more than 3° or 0.03 m; rigid ones need only more than 2°
                // or 0.02 m.
                row.articulated = row.rigged ? row.poseChangeDegrees > 3f || row.poseChangeMeters > .03f
                                             : row.poseChangeDegrees > 2f || row.poseChangeMeters > .02f;
                List<string> problems = new List<string>();
                if (!row.noGait) problems.Add("gait/horizontal root motion " + row.maxHorizontal +
                                        " rise " + row.maxRise + " steps " + row.steps);
                if (!row.stillAfterFinish) problems.Add("root moved after finish " + row.afterFinish);
                if (!row.finalStable)
                    problems.Add("final pose not held (" + row.holdRotation + " deg, " +
                           row.holdPosition + " m)");
                // The losing side has no living units, so every unit that is alive here is on the
                // winning side.
                if (row.alive)
                {
                    if (row.poweredDown) problems.Add("living unit powered down");
                    if (row.endingPhase != "victorious" || !row.endingComplete || !row.endingHeld)
                        problems.Add("winner not holding victorious (" + row.endingPhase + ")");
                    if (!row.articulated) problems.Add("winner performance did not articulate");
                }
                else
                {
                    // Power-down must be essentially complete, with a weight of at least 0.999.
                    if (!row.poweredDown || row.powerDownWeight < 0.999f)
                        problems.Add("KO power-down incomplete " + row.powerDownWeight);
                    if (row.endingPhase != "defeated" || !row.endingComplete)
                        problems.Add("loser not holding defeated (" + row.endingPhase + ")");
                    if (!row.articulated) problems.Add("loser pose unchanged (" + row.poseChangeDegrees + " deg)");
                    float gap;
                    bool fell;
                    float gapError;
                    // Besides SupportGap's own verdict, the unit counts as resting on support only
                    // when its cosmetic drop is within 0.03 of the gap, so a drop of 0.40 against
                    // a gap of 0.42 passes.
                    row.onSupport = MM2CarrierMotion.SupportGap(duel, scene.Terrain,
                        duel.CarrierPosition(unit), row.cosmeticDrop, out gap, out fell, out gapError);
                    row.supportGap = gap;
                    row.fellOut |= fell;
                    row.onSupport &= Mathf.Abs(row.cosmeticDrop - row.supportGap) < 0.03f;
                    // A unit that fell out is exempt from the hovering check.
                    if (!row.onSupport && !row.fellOut)
                        problems.Add("KO visual hovers: drop " + row.cosmeticDrop + " gap " + row.supportGap);
                }
                // -1 means completion never happened in the 240 ending frames, which counts as
                // late just like a time over 7 s.
                if (row.completeAfterFinishSim < 0f || row.completeAfterFinishSim > CompleteLimit)
                    problems.Add("ending complete late " + row.completeAfterFinishSim);
                // Counts the logged impacts that damaged this unit without bringing it to 0 HP.
                foreach (ImpactRecord impact in rec.impactLog)
                    if (impact.hpAfter[unit] < impact.hpBefore[unit] - 0.01f && impact.hpAfter[unit] > 0f)
                        row.survivingHits++;
                row.passed = problems.Count == 0;
                foreach (string item in problems) rec.violations.Add(row.kind + "#" + unit + ": " + item);
                rec.units.Add(row);
            }
            // Impact-level checks. 8 s here is stricter than the 25 s TurnLimit that already
            // applied during play.
            foreach (ImpactRecord impact in rec.impactLog)
            {
                if (!impact.reactionsMatched)
                    rec.violations.Add("impact " + impact.index + " hit reactions do not match HP loss: " + impact.reactions);
                if (!impact.crumbled)
                    rec.violations.Add("impact " + impact.index + " produced no crater/crumble/impact effect");
                if (impact.turnReadySimSeconds > 8f)
                    rec.violations.Add("impact " + impact.index + " held the turn " + impact.turnReadySimSeconds + "s sim");
            }
            // Friendly, self and non-impact damage findings come from the ledger's frame-by-frame
            // view.
            rec.violations.AddRange(ledger.Violations);
            rec.friendlyDamage = ledger.FriendlyDamage;
            rec.selfDamage = ledger.SelfDamage;
            rec.enemyDamage = ledger.EnemyDamage;
            rec.nonImpactDamage = ledger.NonImpactDamage;

            // ------------------------------------------------------------- clean
            Marker cleanMark = Mark();
            // The current carriers become "previous" for Clean, which needs new objects after
            // Rematch and the old ones destroyed.
            GameObject[] oldObjects = new GameObject[units];
            for (int unit = 0; unit < units; unit++) oldObjects[unit] = duel.CarrierObject(unit);
            menu.Rematch();
            yield return null;
            yield return null;
            rec.rootsAfterRematch = RootCount();
            // A clean rematch needs every Clean check to pass and no growth in scene roots.
            rec.rematchClean = Clean(rec, oldObjects, "rematch") &&
                               rec.rootsAfterRematch <= rec.rootsAtStart;
            if (rec.rootsAfterRematch > rec.rootsAtStart)
                rec.violations.Add("rematch leaked scene roots " + rec.rootsAtStart + "->" + rec.rootsAfterRematch);
            Capture(rec, folder, "rematch-clean");
            // The carriers created by Rematch become the ones that OpenMain must replace.
            for (int unit = 0; unit < units; unit++) oldObjects[unit] = duel.CarrierObject(unit);
            menu.OpenMain();
            yield return null;
            yield return null;
            rec.rootsAfterMenu = RootCount();
            rec.menuClean = Clean(rec, oldObjects, "menu") &&
                            rec.rootsAfterMenu <= rec.rootsAtStart;
            if (rec.rootsAfterMenu > rec.rootsAtStart)
                rec.violations.Add("menu leaked scene roots " + rec.rootsAtStart + "->" + rec.rootsAfterMenu);
            Stop(rec.cleanup, cleanMark);
            Stop(rec.total, total);
            // Coverage is marked before the pass check; a failing match throws just below and ends
            // the run anyway.
            foreach (Coverage entry in report.coverage)
            {
                if (entry.kind == pair.Winner.ToString()) entry.won = true;
                if (entry.kind == pair.Loser.ToString()) entry.lost = true;
            }
            rec.passed = rec.violations.Count == 0;
            // match.json is written before the Require, so a failing match still leaves its record
            // on disk.
            File.WriteAllText(Path.Combine(output, folder, "match.json"), JsonUtility.ToJson(rec, true));
            Require(rec.passed, "match " + index + " " + folder + ": " +
                    string.Join(" | ", rec.violations));
            Debug.Log("MM2_PERF33_MATCH_PASS " + folder + " shots=" + rec.shots +
                      " sim=" + rec.total.simulationSeconds + " wall=" + rec.total.wallSeconds);
        }

        /// <summary>
        /// Checks that the duel, carriers, impact effects and suite are back at their starting
        /// state. Each failure is added as a violation tagged with the stage, and the method
        /// returns true only if none was added.
        /// </summary>
        private bool Clean(MatchRecord rec, GameObject[] previous, string stage)
        {
            void Need(bool ok, string what)
            {
                if (!ok) rec.violations.Add(stage + ": " + what);
            }
            int before = rec.violations.Count;
            // A reset duel is unfinished, has nothing in flight, has no winner (-1), and shows
            // zero shots and impacts on turn 1.
            Need(!duel.IsFinished && !duel.IsFlying && duel.Winner == -1 &&
                 duel.ShotsFired == 0 && duel.ImpactsResolved == 0 && duel.TurnNumber == 1,
                 "duel reset");
            for (int unit = 0; unit < duel.UnitCount; unit++)
            {
                // HP must be exactly 100 again.
                Need(duel.Health(unit) == 100f && duel.Living(unit), "unit " + unit + " HP reset");
                GameObject carrier = duel.CarrierObject(unit);
                Need(carrier != null && carrier != previous[unit],
                     "unit " + unit + " fresh carrier");
                if (carrier == null) continue;
                MM2CarrierMotion motion = carrier.GetComponent<MM2CarrierMotion>();
                MM2CarrierReadability read = carrier.GetComponent<MM2CarrierReadability>();
                // && binds tighter than ||, so a unit without MM2CarrierMotion passes, and one
                // with it must have no ending phase, no completion and zero elapsed ending time.
                Need(motion == null || motion.EndingPhase == "none" && !motion.EndingComplete &&
                     motion.EndingElapsed == 0f, "unit " + unit + " no ending state");
                Need(read != null && !read.PoweredDown && read.CosmeticDrop == 0f,
                     "unit " + unit + " no KO read");
            }
            // A destroyed Unity object compares equal to null, so this checks that each old
            // carrier was actually destroyed.
            foreach (GameObject old in previous) Need(old == null, "previous carrier destroyed");
            // One MM2CarrierReadability per current unit means no carrier from an earlier match is
            // still in the scene.
            Need(FindObjectsByType<MM2CarrierReadability>(FindObjectsSortMode.None).Length ==
                 duel.UnitCount, "only live carriers remain");
            Need(MM2Impact.LiveCount == 0 &&
                 FindObjectsByType<MM2Impact>(FindObjectsSortMode.None).Length == 0,
                 "impact effects cleared");
            if (scene.Suite != null)
            {
                Need(scene.Suite.ActiveDebris == 0, "suite debris cleared");
                Need(scene.Suite.Destruction == null || scene.Suite.Destruction.RemovedCount == 0,
                     "suite terrain restored");
            }
            return rec.violations.Count == before;
        }

        /// <summary>
        /// Feeds one frame into the health ledger and every root track. During shooting the active
        /// shooter is passed; the ending pass sends -1, which reaches the ledger as 0.
        /// </summary>
        private void ObserveFrame(MatchRecord rec, MM2Performance33HealthLedger ledger,
                                  MM2Performance33RootTrack[] roots, int shooter)
        {
            ledger.Observe(HP(), duel.ImpactsResolved,
                           shooter < 0 ? 0 : shooter, duel.TeamSize,
                           "match " + rec.index + " t=" + (Time.time - simStart).ToString("F2"));
            for (int unit = 0; unit < roots.Length; unit++)
                roots[unit].Observe(duel.CarrierPosition(unit), duel.IsFinished);
        }

        /// <summary>
        /// Returns a new array on every call, so stored before/after snapshots never share storage.
        /// </summary>
        private float[] HP()
        {
            float[] health = new float[duel.UnitCount];
            for (int unit = 0; unit < health.Length; unit++) health[unit] = duel.Health(unit);
            return health;
        }

        /// <summary>
        /// Units without MM2CarrierMotion read as 0 hits; the reaction check skips them.
        /// </summary>
        private static int[] HitCounts(MM2CarrierMotion[] motions)
        {
            int[] hitCounts = new int[motions.Length];
            for (int unit = 0; unit < motions.Length; unit++)
                hitCounts[unit] = motions[unit] != null ? motions[unit].HitCount : 0;
            return hitCounts;
        }

        private int RootCount() => gameObject.scene.rootCount;

        /// <summary>
        /// Records every descendant's rotation and position relative to the carrier root, including
        /// inactive children. Moving or turning the whole carrier therefore leaves these arrays
        /// unchanged. Index 0 of GetComponentsInChildren is the root itself, so it is skipped.
        /// </summary>
        private void Pose(int unit, out Quaternion[] rotation, out Vector3[] position)
        {
            Transform root = duel.CarrierObject(unit).transform;
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            rotation = new Quaternion[all.Length - 1];
            position = new Vector3[all.Length - 1];
            for (int index = 1; index < all.Length; index++)
            {
                rotation[index - 1] = Quaternion.Inverse(root.rotation) * all[index].rotation;
                position[index - 1] = root.InverseTransformPoint(all[index].position);
            }
        }

        /// <summary>
        /// Snapshot of simulated time, wall time and frame count, later turned into a Clock by
        /// Stop.
        /// </summary>
        private static Marker Mark() => new Marker
        {
            sim = Time.time,
            wall = Time.realtimeSinceStartupAsDouble,
            frame = Time.frameCount,
        };

        /// <summary>
        /// Fills the clock with the differences between now and the marker.
        /// </summary>
        private static void Stop(Clock clock, Marker start)
        {
            clock.simulationSeconds = Time.time - start.sim;
            clock.wallSeconds = Time.realtimeSinceStartupAsDouble - start.wall;
            clock.frames = Time.frameCount - start.frame;
        }

        /// <summary>
        /// Renders the gameplay camera into the shared target through a URP single-camera request
        /// and saves it to the match folder. With a focusSide, the view is cropped on that side's
        /// living units and saved as JPEG; otherwise a full-frame PNG is saved and listed as a
        /// still.
        /// </summary>
        private void Capture(MatchRecord rec, string folder, string stage, int focusSide = -1)
        {
            if (target == null)
            {
                // Falls back to 16:9 when the camera rect has no height.
                float aspect = cam.pixelRect.height > 0f ? cam.pixelRect.width / cam.pixelRect.height
                                                         : 16f / 9f;
                // The height is rounded to an even number and clamped to 540..1440. At 16:9, 1920
                // / 1.778 / 2 = 540, which gives 1080.
                captureHeight = Mathf.Clamp(Mathf.RoundToInt(CaptureWidth / aspect / 2f) * 2, 540, 1440);
                target = new RenderTexture(CaptureWidth, captureHeight, 24,
                                           RenderTextureFormat.ARGB32);
                target.Create();
                pixels = new Texture2D(CaptureWidth, captureHeight, TextureFormat.RGB24, false);
                backdrop = FindBackdrop();
            }
            UniversalRenderPipeline.SingleCameraRequest request =
                new UniversalRenderPipeline.SingleCameraRequest { destination = target };
            // Support is checked on every capture; an unsupported request fails the run through
            // Require.
            report.renderRequestSupported = RenderPipeline.SupportsRenderRequest(cam, request);
            Require(report.renderRequestSupported, "URP single-camera render request supported");
            // Every camera and render-target value changed below is saved here and restored in
            // finally.
            Rect oldRect = cam.rect;
            float oldAspect = cam.aspect;
            RenderTexture oldActive = RenderTexture.active;
            RenderTexture oldTarget = cam.targetTexture;
            Vector3 oldPosition = cam.transform.position;
            float oldSize = cam.orthographicSize;
            try
            {
                cam.rect = new Rect(0f, 0f, 1f, 1f);
                // The aspect follows the capture size rather than the screen, so crops and stills
                // match the render texture.
                cam.aspect = CaptureWidth / (float)captureHeight;
                if (focusSide >= 0)
                {
                    Vector3 sum = Vector3.zero;
                    int living = 0;
                    for (int unit = 0; unit < duel.UnitCount; unit++)
                        if (duel.SideOf(unit) == focusSide && duel.Living(unit))
                        {
                            sum += duel.CarrierPosition(unit);
                            living++;
                        }
                    if (living > 0)
                    {
                        sum /= living;
                        // A readable crop of the living side.
                        sum += Vector3.up * 0.9f;
                        // An orthographic size of 3.3 shows 6.6 world units vertically.
                        cam.orthographicSize = 3.3f;
                        // The viewport offset from centre, scaled to world units (full width 2 ×
                        // size × aspect, full height 2 × size), moves the camera so the target
                        // lands in the middle. At viewport x 0.75 and 16:9 the shift is 0.25 × 2 ×
                        // 3.3 × 1.778 ≈ 2.93 units.
                        Vector3 viewport = cam.WorldToViewportPoint(sum);
                        cam.transform.position +=
                            cam.transform.right * ((viewport.x - 0.5f) * 2f * cam.orthographicSize *
                                                   cam.aspect) +
                            cam.transform.up * ((viewport.y - 0.5f) * 2f * cam.orthographicSize);
                        // Keep the crop inside the ground: a living victor near a
                        // terrace edge must not be framed halfway over the void.
                        Vector3 p = cam.transform.position;
                        float half = cam.orthographicSize * cam.aspect;
                        // At 16:9, half ≈ 5.87, so the camera x is kept within about 5.97..42.03.
                        p.x = Mathf.Clamp(p.x, half + .1f, 48f - half - .1f);
                        cam.transform.position = p;
                    }
                }
                // The backdrop is refreshed for the changed camera before rendering, and again in
                // finally after the camera is restored.
                RefreshBackdrop();
                RenderPipeline.SubmitRenderRequest(cam, request);
                report.renderRequests++;
                // ReadPixels copies from the active render texture, so the target is made active
                // first.
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0f, 0f, CaptureWidth, captureHeight), 0, 0, false);
                pixels.Apply(false, false);
            }
            finally
            {
                RenderTexture.active = oldActive;
                cam.targetTexture = oldTarget;
                cam.transform.position = oldPosition;
                cam.orthographicSize = oldSize;
                cam.rect = oldRect;
                cam.aspect = oldAspect;
                cam.ResetAspect();
                cam.rect = oldRect;
                RefreshBackdrop();
            }
            // Focused victory/ending sequences are JPEG (quality 95); the
            // full-frame stills stay PNG.
            string file = folder + "/" + stage + (focusSide >= 0 ? ".jpg" : ".png");
            File.WriteAllBytes(Path.Combine(output, file),
                               focusSide >= 0 ? pixels.EncodeToJPG(95) : pixels.EncodeToPNG());
            // Only the full-frame PNGs are counted and listed as stills in the match record.
            if (focusSide < 0)
            {
                report.pngFiles++;
                rec.stills.Add(new Still
                {
                    file = file,
                    stage = stage,
                    simulationSeconds = Time.time - simStart,
                    width = CaptureWidth,
                    height = captureHeight,
                });
            }
        }

        /// <summary>
        /// Looks the backdrop up by its type name, so no compile-time reference to its type is
        /// needed.
        /// </summary>
        private MonoBehaviour FindBackdrop()
        {
            foreach (MonoBehaviour item in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (item.GetType().Name == "MM2Backdrop") return item;
            return null;
        }

        /// <summary>
        /// Calls a public Refresh method through reflection if the backdrop has one; otherwise
        /// nothing happens.
        /// </summary>
        private void RefreshBackdrop()
        {
            if (backdrop != null)
                backdrop.GetType().GetMethod("Refresh")?.Invoke(backdrop, null);
        }

        /// <summary>
        /// Ends the run once: it restores the preferences and time/audio settings, frees the
        /// capture textures, writes performance33.json and quits with 0 on a pass or 1 otherwise.
        /// </summary>
        private void Finish(string error)
        {
            if (finished) return;
            finished = true;
            if (bot != null) bot.enabled = false;
            report.failure = error;
            // An empty error leaves passed as Run set it; any non-empty error forces a failure.
            if (error.Length > 0) report.passed = false;
            try
            {
                if (hadArena) PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaPref);
                else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");
                if (hadTerrain) PlayerPrefs.SetInt("mm2.terrain.approved.v1", terrainPref);
                else PlayerPrefs.DeleteKey("mm2.terrain.approved.v1");
                PlayerPrefs.Save();
                report.preferencesRestored = true;
            }
            catch (Exception error2)
            {
                // A failure to restore preferences is appended to the reported failure and fails
                // the run.
                report.failure += "\nprefs: " + error2.Message;
                report.passed = false;
            }
            if (settingsSaved)
            {
                Time.captureFramerate = oldRate;
                AudioListener.pause = oldPause;
            }
            report.run.simulationSeconds = Time.time - simStart;
            report.run.wallSeconds = Time.realtimeSinceStartupAsDouble - wallStart;
            // The frame count since startup, not a difference from a start marker.
            report.run.frames = Time.frameCount;
            if (target != null) { target.Release(); Destroy(target); }
            if (pixels != null) Destroy(pixels);
            try
            {
                if (output != null)
                    File.WriteAllText(Path.Combine(output, "performance33.json"),
                                      JsonUtility.ToJson(report, true));
            }
            catch (Exception exception)
            {
                Debug.LogError("MM2_PERF33 unable to write report: " + exception);
            }
            Debug.Log("MM2_PERF33_COMPLETE passed=" + report.passed +
                      " matches=" + report.matches.Count + "/" + report.scheduledMatches +
                      " png=" + report.pngFiles + " " + error);
            Application.Quit(report.passed ? 0 : 1);
        }

        private void OnDestroy()
        {
            // Destruction before completion is reported as a failure, with the same restore and
            // quit path.
            if (!finished && output != null) Finish("proof component destroyed before completion");
        }

        /// <summary>
        /// Elapsed simulated seconds, wall seconds and frames for one phase, filled in by Stop.
        /// </summary>
        [Serializable]
        public sealed class Clock
        {
            public float simulationSeconds;
            public double wallSeconds;
            public int frames;
        }

        /// <summary>
        /// One shot's first impact: where it landed, HP on both sides of the resolving frame, and
        /// what was sampled 12 frames later.
        /// </summary>
        [Serializable]
        public sealed class ImpactRecord
        {
            public int index;
            public int shooter;
            public int shooterSide;
            public int removedCells;
            public int suiteDebrisAfter;
            public int impactFxLive;
            public bool attack;
            public bool crumbled;
            public Vector2 point;
            public float[] hpBefore;
            public float[] hpAfter;
            /// <summary>
            /// -1 when no unit met the distance and HP-loss test.
            /// </summary>
            public int directUnit = -1;
            public bool reactionsMatched = true;
            /// <summary>
            /// Stays -1 if the turn time was never stored.
            /// </summary>
            public float turnReadySimSeconds = -1f;
            /// <summary>
            /// Built as "unit:dmg/count" or "unit:-/count" entries, one per rigged unit.
            /// </summary>
            public string reactions = "";
        }

        /// <summary>
        /// Per-unit ending results. Each check that fails adds a violation, and passed is true only
        /// when none did.
        /// </summary>
        [Serializable]
        public sealed class UnitRecord
        {
            public int unit;
            public int side;
            public int steps;
            public int hitCount;
            public int survivingHits;
            public string kind;
            public string role;
            public bool rigged;
            public bool alive;
            public bool endingComplete;
            public bool endingHeld;
            public bool poweredDown;
            public bool fellOut;
            public bool onSupport;
            public bool noGait;
            public bool stillAfterFinish;
            public bool finalStable;
            public bool articulated;
            public bool passed;
            public float hp;
            public float powerDownWeight;
            public float cosmeticDrop;
            public float supportGap;
            public float maxHorizontal;
            public float maxRise;
            public float fall;
            public float afterFinish;
            public float poseChangeDegrees;
            public float poseChangeMeters;
            public float holdRotation;
            public float holdPosition;
            /// <summary>
            /// "none" and -1 are the defaults until the ending pass records something.
            /// </summary>
            public string endingPhase = "none";
            public string endingBeat = "";
            public float completeAfterFinishSim = -1f;
        }

        /// <summary>
        /// One full-frame PNG with its path relative to the output folder, its stage name, its
        /// simulated time and its size.
        /// </summary>
        [Serializable]
        public sealed class Still
        {
            public string file;
            public string stage;
            public float simulationSeconds;
            public int width;
            public int height;
        }

        /// <summary>
        /// Everything recorded for one match; JsonUtility turns it into match.json.
        /// </summary>
        [Serializable]
        public sealed class MatchRecord
        {
            public int index;
            public int expectedWinnerSide;
            public int shots;
            public int impacts;
            public int rootsAtStart;
            public int rootsAfterRematch;
            public int rootsAfterMenu;
            public string left;
            public string right;
            public string winnerKind;
            public string loserKind;
            public bool finishRejectsInput;
            public bool rematchClean;
            public bool menuClean;
            public bool passed;
            public float friendlyDamage;
            public float selfDamage;
            public float enemyDamage;
            public float nonImpactDamage;
            public float finishSimSeconds;
            public int performanceFps;
            /// <summary>
            /// -2 until the finished duel's Winner is stored.
            /// </summary>
            public int winnerSide = -2;
            public Clock shooting = new Clock();
            public Clock ending = new Clock();
            public Clock cleanup = new Clock();
            public Clock total = new Clock();
            public List<string> violations = new List<string>();
            public List<UnitRecord> units = new List<UnitRecord>();
            public List<ImpactRecord> impactLog = new List<ImpactRecord>();
            public List<Still> stills = new List<Still>();
            public string performanceSequence = "";
        }

        /// <summary>
        /// Whether an available kind appeared as a winner and as a loser across the schedule.
        /// </summary>
        [Serializable]
        public sealed class Coverage
        {
            public string kind;
            public bool rigged;
            public bool won;
            public bool lost;
        }

        /// <summary>
        /// Run-level summary serialized into performance33.json. scheduledMatches against
        /// matches.Count shows how far a failing run got.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public bool passed;
            public bool preferencesRestored;
            public bool renderRequestSupported;
            public int pngFiles;
            public int renderRequests;
            public int scheduledMatches;
            public string failure = "";
            public string engine = "";
            public string platform = "";
            public string graphicsDevice = "";
            public string arena = "";
            public string layout = "";
            public string timeModel =
                "simulationSeconds = Time.time deltas under Time.captureFramerate " +
                "(deterministic); wallSeconds = realtimeSinceStartupAsDouble deltas " +
                "(machine dependent).";
            public string method =
                "Normal menu start, live SetAim/Fire shots resolved by ordinary " +
                "frames; proof only chooses aims. URP SingleCameraRequest stills " +
                "of the gameplay camera.";
            /// <summary>
            /// Writes the fixed rate into the report, so the simulated timings can be read
            /// correctly.
            /// </summary>
            public int captureFramerate = Rate;
            public Clock run = new Clock();
            public List<Coverage> coverage = new List<Coverage>();
            public List<MatchRecord> matches = new List<MatchRecord>();
        }

        /// <summary>
        /// A value type produced by Mark and read by Stop.
        /// </summary>
        private struct Marker
        {
            public float sim;
            public double wall;
            public int frame;
        }
    }
}
