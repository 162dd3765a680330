/*
 * Holds a diagnostic layout choice and runs an opt-in scripted scene check of arena layouts.
 * MM2LayoutLab is static state: Enter, Select, SelectCell and Exit record the requested option and
 * cell, raise Changed and bump Generation. BeginArenaLoad copies that request into the Applied*
 * snapshot for one local match, and RevertArenaLoad or ClearApplied undo it. MM2LayoutProof is
 * attached only when the proof flag is on the command line. It drives the real menu through
 * several match starts, checks terrain, spawns, ballistics, breaching and rematch, captures
 * screenshots, then writes a JSON result and may quit with an exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    // Internal diagnostic option for manual layout study.
    // `Enabled` is the user choice; `ActiveForMatch` is the snapshot used by one started match.
    public static class MM2LayoutLab
    {
        /// <summary>
        /// Raised after every Enter and after any Exit that has something to clear, so listeners
        /// can re-read the requested state.
        /// </summary>
        public static event Action Changed;

        // BigScale = carrier/hitbox-only scale.
        public const float BigScale = 1.30f;

        /// <summary>
        /// Options Enter accepts. Any option missing from this array, for example Closer20Normal,
        /// is replaced by DefaultOption on Enter.
        /// </summary>
        public static readonly MM2LabOption[] Options =
        {
            MM2LabOption.Baseline61,
            MM2LabOption.Closer10Plus10, MM2LabOption.Closer10Plus20, MM2LabOption.Closer10Plus30,
            MM2LabOption.Closer20Plus10, MM2LabOption.Closer20Plus20, MM2LabOption.Closer20Plus30
        };

        // Playable cells that are genuinely different terrain: flat / central ridge / barricades.
        public static readonly string[] Cells =
        {
            "lunar-turquoise--standard", DefaultCell, "lunar-glass--barricades"
        };

        /// <summary>
        /// Also the middle entry of Cells and the fallback cell for Enter.
        /// </summary>
        public const string DefaultCell = "lunar-turquoise--ridge";
        public const MM2LabOption DefaultOption = MM2LabOption.Baseline61;

        /// <summary>
        /// The requested option from the menu. Matches only see it once BeginArenaLoad copies it
        /// into AppliedOption.
        /// </summary>
        public static MM2LabOption Option { get; private set; } = DefaultOption;
        public static string Cell { get; private set; } = DefaultCell;
        /// <summary>
        /// True only with full terrain content present and one of: the lab flag, the proof flag, or
        /// the MM2_LAYOUT_PROOF environment variable set exactly to "1".
        /// </summary>
        public static bool DiagnosticsAvailable =>
            MM2Terrain77Content.FullContent &&
            (MM2LaunchArgs.Has("--mm2-layout-lab") ||
             MM2LaunchArgs.Has(MM2LayoutProof.Flag) ||
             Environment.GetEnvironmentVariable("MM2_LAYOUT_PROOF") == "1");

        // ---- diagnostic readback ----
        public static float LastCameraStudyWidth { get; private set; }
        /// <summary>
        /// Readback of the last values passed to RecordCamera. They stay zero until it is first
        /// called.
        /// </summary>
        public static float LastCameraWidth { get; private set; }
        public static float LastSafeLeft { get; private set; }
        public static float LastSafeRight { get; private set; }
        /// <summary>
        /// Overwrites all four readback values together, so they always describe a single call.
        /// </summary>
        internal static void RecordCamera(
            float study, float width, float safeLeft, float safeRight)
        {
            LastCameraStudyWidth = study;
            LastCameraWidth = width;
            LastSafeLeft = safeLeft;
            LastSafeRight = safeRight;
        }

        /// <summary>
        /// Display names for the overlay. The default branch covers Closer30Plus30 and any other
        /// enum value.
        /// </summary>
        public static string Label(MM2LabOption o)
        {
            switch (o)
            {
                case MM2LabOption.Baseline61: return "Original";
                case MM2LabOption.Closer10Plus10: return "10% closer +10%";
                case MM2LabOption.Closer10Plus20: return "10% closer +20%";
                case MM2LabOption.Closer10Plus30: return "10% closer +30%";
                case MM2LabOption.Closer20Plus10: return "20% closer +10%";
                case MM2LabOption.Closer20Plus20: return "20% closer +20%";
                case MM2LabOption.Closer20Normal: return "20% closer Normal";
                case MM2LabOption.Closer20Plus30: return "20% closer +30%";
                case MM2LabOption.Closer30Normal: return "30% closer Normal";
                default: return "30% closer +30%";
            }
        }

        // What the option means, kept here for the overlay.
        public static string Meaning(MM2LabOption o)
        {
            // Trial text is built from Reduction and ScaleOf. For Closer20Plus30, Reduction gives
            // 0.20, shown as 20, and ScaleOf gives 1.30, so (1.30 − 1) × 100 rounds to 30.
            if (o == MM2LabOption.Baseline61)
                return "Build 61 original: whole arena at 0.70, carriers normal.";
            return "Teams " + Mathf.RoundToInt(Reduction(o) * 100f) + "% closer than Original; " +
                   "carriers and hitboxes " + Mathf.RoundToInt((ScaleOf(o) - 1f) * 100f) +
                   "% larger, at the same zoom.";
        }

        /// <summary>
        /// Unknown cells are returned unchanged, and null becomes an empty string.
        /// </summary>
        public static string CellLabel(string cell)
        {
            switch (cell)
            {
                case "lunar-turquoise--standard": return "Turquoise Quarry · Standard";
                case DefaultCell: return "Turquoise Quarry · Central Ridge";
                case "lunar-glass--barricades": return "Silica Works · Barricades";
                default: return cell ?? "";
            }
        }

        /// <summary>
        /// Short cell name used by Chip. It falls back the same way CellLabel does.
        /// </summary>
        public static string CellShort(string cell)
        {
            switch (cell)
            {
                case "lunar-turquoise--standard": return "Standard";
                case DefaultCell: return "Ridge";
                case "lunar-glass--barricades": return "Barricades";
                default: return cell ?? "";
            }
        }

        // How much closer the teams move toward the arena centre.
        public static float Reduction(MM2LabOption o)
        {
            // Options are grouped by their first step: 0.10, 0.20 or 0.30. Baseline61 and anything
            // unlisted give 0, meaning no change in spacing.
            if (o == MM2LabOption.Closer10Plus10 ||
                o == MM2LabOption.Closer10Plus20 ||
                o == MM2LabOption.Closer10Plus30) return 0.10f;
            if (o == MM2LabOption.Closer20Plus10 ||
                o == MM2LabOption.Closer20Plus20 ||
                o == MM2LabOption.Closer20Normal ||
                o == MM2LabOption.Closer20Plus30) return 0.20f;
            if (o == MM2LabOption.Closer30Normal ||
                o == MM2LabOption.Closer30Plus30) return 0.30f;
            return 0f;
        }

        /// <summary>
        /// True only for the three options whose carrier scale is BigScale.
        /// </summary>
        public static bool Plus30(MM2LabOption o)
        {
            return o == MM2LabOption.Closer10Plus30 || o == MM2LabOption.Closer20Plus30 ||
                   o == MM2LabOption.Closer30Plus30;
        }

        /// <summary>
        /// Checked in order: the two Plus10 options give 1.10 and the two Plus20 options give 1.20.
        /// The Plus30 options give BigScale (1.30). Every other option, including the Normal ones
        /// and Baseline61, gives 1.
        /// </summary>
        public static float ScaleOf(MM2LabOption o)
        {
            if (o == MM2LabOption.Closer10Plus10 || o == MM2LabOption.Closer20Plus10) return 1.10f;
            if (o == MM2LabOption.Closer10Plus20 || o == MM2LabOption.Closer20Plus20) return 1.20f;
            return Plus30(o) ? BigScale : 1f;
        }

        /// <summary>
        /// Every option other than Baseline61 counts as a trial, which gates AppliedReductionFor
        /// and TrialCameraActive.
        /// </summary>
        public static bool IsTrial(MM2LabOption o)
        {
            return o != MM2LabOption.Baseline61;
        }

        /// <summary>
        /// Returns Uniform30 whatever option is passed.
        /// </summary>
        public static MM2SpacingOption SpacingFor(MM2LabOption o)
        {
            return MM2SpacingOption.Uniform30;
        }

        public const float CameraPad = 2.942f;
        public const float BackReach = 2.522f;
        public const float RidgeInnerMargin = 1.5f;
        /// <summary>
        /// Only the three exact ids in Cells qualify. Null is rejected before the array search.
        /// </summary>
        public static bool IsLabCell(string cell)
        {
            return cell != null && Array.IndexOf(Cells, cell) >= 0;
        }

        /// <summary>
        /// The user's lab choice. It is set by Enter and cleared by Exit.
        /// </summary>
        public static bool Enabled { get; private set; }
        /// <summary>
        /// Incremented on every Enter and on every effective Exit, so a change is visible even when
        /// option and cell are re-entered unchanged.
        /// </summary>
        public static int Generation { get; private set; }

        /// <summary>
        /// Invalid inputs are replaced by defaults before anything is stored, so Option and Cell
        /// always hold a value from Options and Cells.
        /// </summary>
        public static void Enter(MM2LabOption option, string cell)
        {
            if (Array.IndexOf(Options, option) < 0) option = DefaultOption;
            if (!IsLabCell(cell)) cell = DefaultCell;

            Enabled = true;
            Option = option;
            Cell = cell;
            Generation++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Keeps the current cell and goes through the same validation, Generation bump and Changed
        /// event as Enter.
        /// </summary>
        public static void Select(MM2LabOption option)
        {
            Enter(option, Cell);
        }

        public static void SelectCell(string cell)
        {
            Enter(Option, cell);
        }

        public static void Exit()
        {
            // Returns without raising Changed or bumping Generation when there is neither a
            // request nor an applied match.
            if (!Enabled && !ActiveForMatch) return;

            // Exit also drops any snapshot already applied to the current match, unlike
            // LeaveMatch, which leaves Enabled untouched.
            Enabled = false;
            ClearApplied();
            Generation++;
            Changed?.Invoke();
        }

        // MATCH SNAPSHOT. The menu Lab choice is only "requested" until an arena load applies it.
        public static bool ActiveForMatch { get; private set; }
        /// <summary>
        /// The option, cell and scale fixed at the last accepted arena load. Menu changes during a
        /// match do not alter them.
        /// </summary>
        public static MM2LabOption AppliedOption { get; private set; } = DefaultOption;
        public static string AppliedCell { get; private set; } = "";
        // Carrier/hitbox scale of the applied match: 1 when off.
        public static float BodyScale { get; private set; } = 1f;

        /// <summary>
        /// One-level backup taken at the start of each BeginArenaLoad, for RevertArenaLoad to
        /// restore.
        /// </summary>
        private static bool prevActive;
        private static MM2LabOption prevOption;
        private static string prevCell = "";
        private static float prevScale = 1f;

        /// <summary>
        /// Always saves the previous snapshot first, even when the load goes on to clear it. That
        /// lets a failed load be undone with RevertArenaLoad.
        /// </summary>
        internal static void BeginArenaLoad(bool network, string cellId)
        {
            prevActive = ActiveForMatch;
            prevOption = AppliedOption;
            prevCell = AppliedCell;
            prevScale = BodyScale;

            // Online, Lab off, or another cell: clear.
            if (network || !Enabled || cellId != Cell)
            {
                ClearApplied();
                return;
            }

            // Copies the request into the match snapshot. BodyScale comes from ScaleOf, so
            // Closer10Plus20 gives 1.20.
            ActiveForMatch = true;
            AppliedOption = Option;
            AppliedCell = cellId;
            BodyScale = ScaleOf(Option);
        }

        /// <summary>
        /// Restores only the state saved by the most recent BeginArenaLoad. A second call restores
        /// the same values again.
        /// </summary>
        internal static void RevertArenaLoad()
        {
            ActiveForMatch = prevActive;
            AppliedOption = prevOption;
            AppliedCell = prevCell;
            BodyScale = prevScale;
        }

        /// <summary>
        /// The "off" state: Baseline61, empty cell, scale 1. It does not touch Enabled, Option or
        /// Cell.
        /// </summary>
        private static void ClearApplied()
        {
            ActiveForMatch = false;
            AppliedOption = DefaultOption;
            AppliedCell = "";
            BodyScale = 1f;
        }

        // Called when a Lab match stops (back to menu / end).
        public static void LeaveMatch()
        {
            // Clears only the applied snapshot. The menu request stays enabled for the next load.
            if (ActiveForMatch) ClearApplied();
        }

        // The reduction to apply for a matching arena (0 = none).
        // Accepted only for an APPLIED trial Lab match with Uniform30 spacing active.
        public static float AppliedReductionFor(string cellId)
        {
            // Each condition returns 0 on its own. For example, an applied Closer10Plus20 on the
            // matching cell with Uniform30 active returns 0.10, and the same state on another cell
            // returns 0.
            if (!ActiveForMatch || cellId != AppliedCell || !IsTrial(AppliedOption)) return 0f;
            if (MM2Spacing.Active != MM2SpacingOption.Uniform30) return 0f;
            return Reduction(AppliedOption);
        }

        // True while an applied trial option is in force for this match.
        public static bool TrialCameraActive =>
            ActiveForMatch && IsTrial(AppliedOption);

        /// <summary>
        /// Fixed per-cell values, with 0.365 for any cell not listed.
        /// </summary>
        public static float BaselineFeetViewport(string cell)
        {
            switch (cell)
            {
                case DefaultCell: return 0.36989f;
                case "lunar-glass--barricades": return 0.36228f;
                case "lunar-turquoise--standard": return 0.36298f;
                default: return 0.365f;
            }
        }

        // Readback for the overlay — always the applied match's option/cell.
        public static string Chip
        {
            get
            {
                // Empty outside an applied lab match, so the overlay shows nothing then.
                if (!ActiveForMatch) return "";
                return "LAYOUT TEST · " + Label(AppliedOption) + " · " + CellShort(AppliedCell);
            }
        }

        // Deterministic, side-effect-free diagnostic (for proof logs).
        public static string Describe()
        {
            // Reads state only and changes nothing, so calling it while logging does not affect
            // Generation or Changed.
            return "lab enabled=" + Enabled +
                   " option=" + Option + " cell=" + Cell +
                   " active=" + ActiveForMatch + " applied=" + AppliedOption + "/" + AppliedCell +
                   " bodyScale=" + BodyScale.ToString("0.###") +
                   " spacing=" + MM2Spacing.Active + " online=" + MM2Spacing.OnlineForced +
                   " gen=" + Generation;
        }
    }

    // Scene proof: runs the REAL startup (real menu actions, real match starts)
    // on every generated cell, captures and verifies. Opt-in by a hidden CLI flag; without it the
    // component is never added, so normal launches are unaffected.
    public sealed class MM2LayoutProof : MonoBehaviour
    {
        /// <summary>
        /// Serializable with public fields so JsonUtility can write it both to result.json and to
        /// the log line in Finish.
        /// </summary>
        [Serializable]
        public sealed class Result
        {
            /// <summary>
            /// Set to true only when Run finishes with no exception and before the watchdog.
            /// </summary>
            public bool passed;
            public bool nativeVisualAccepted;
            public bool finalArt;
            public bool physicalInputTested;
            /// <summary>
            /// Counts every Check call, including the one that fails.
            /// </summary>
            public int assertions;
            public int actualFlights;
            public int ridgeHits;
            public int coverShots;
            public int breachShotsSide0;
            public int breachShotsSide1;
            public float ridgeCrest; // must stay >= 9.93m
            public float ridgeOpponentDamage;
            public float maxSettledDebrisError;
            public float maxAgreementError;
            /// <summary>
            /// Holds the exception text or the watchdog message. It stays empty on a pass.
            /// </summary>
            public string failure = "";
            public string unityVersion = "";
            public string representativeArena = "lunar-turquoise";
            /// <summary>
            /// Frame file names in the order they were captured.
            /// </summary>
            public List<string> frames = new List<string>();
            /// <summary>
            /// Distinct messages of passed checks. A repeated message is stored once.
            /// </summary>
            public List<string> checks = new List<string>();
        }

        public const string Flag = "--mm2-layout-proof";
        public const string OutputFlag = "--mm2-layout-output";
        public const string ExitFlag = "--mm2-layout-exit";
        public const string Marker = "MM2_LAYOUT_PROOF";
        public const string ResultFile = "result.json";
        public const float WatchdogSeconds = 240f;
        /// <summary>
        /// Capture(n) writes Frames[n]. Run captures indices 0 to 6 in order, one per stage.
        /// </summary>
        public static readonly string[] Frames =
{
    "layout-00-turquoise-standard.png",
    "layout-01-ridge-intact.png",
    "layout-02-ridge-after-hit.png",
    "layout-03-cover-intact.png",
    "layout-04-cover-breached.png",
    "layout-05-cover-rematch.png",
    "layout-06-purple-standard.png"
};

        /// <summary>
        /// All state is per component. Only one instance is created, by Boot.
        /// </summary>
        private readonly Result result = new Result();
        private MM2Scene scene;
        private MM2Duel duel;
        private MM2Menu menu;
        private float started;
        private bool complete;
        private string output;
        private string savedArena;

        /// <summary>
        /// Runs after the first scene loads. The component exists only if the exact proof flag
        /// appears among the command-line arguments.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0)
                new GameObject("M3 layout opt-in proof").AddComponent<MM2LayoutProof>();
        }

        /// <summary>
        /// Failure is reported by throwing. The trampoline in Start catches the exception, records
        /// it and calls Finish, which stops the whole run.
        /// </summary>
        private void Check(bool ok, string message)
        {
            result.assertions++;
            if (!ok) throw new InvalidOperationException(message);
            if (!result.checks.Contains(message)) result.checks.Add(message);
        }

        /// <summary>
        /// Output goes to the path after OutputFlag when one follows it, otherwise to a
        /// layout-proof folder under persistentDataPath. It waits two frames so scene components
        /// can initialise before they are looked up.
        /// </summary>
        private IEnumerator Start()
        {
            started = Time.realtimeSinceStartup;
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, OutputFlag);
            output = index >= 0 && index + 1 < args.Length
                ? Path.GetFullPath(args[index + 1])
                : Path.Combine(Application.persistentDataPath, "layout-proof");
            Directory.CreateDirectory(output);
            result.unityVersion = Application.unityVersion;
            savedArena = MM2ArenaCatalog.SavedSelection();
            yield return null;
            yield return null;

            // Missing components leave the fields null. The first Check in Run then reports this,
            // instead of a null dereference here.
            scene = FindFirstObjectByType<MM2Scene>();
            if (scene != null)
            {
                duel = scene.GetComponent<MM2Duel>();
                menu = scene.GetComponent<MM2Menu>();
            }
            // C# does not allow yield return inside a try with a catch. So each enumerator is
            // advanced by hand inside try/catch, nested IEnumerator steps are pushed onto a stack,
            // and only Unity yield instructions are passed up. An exception at any depth thus
            // reaches one handler.
            var stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0 && !complete)
            {
                object value = null;
                bool next;
                try
                {
                    next = stack.Peek().MoveNext();
                    if (next) value = stack.Peek().Current;
                }
                catch (Exception error)
                {
                    result.failure = error.ToString();
                    // Finish sets complete, which ends the loop, so later steps do not run after a
                    // failure.
                    Finish();
                    next = false;
                }
                if (!next)
                {
                    stack.Pop();
                    continue;
                }
                // A nested step runs to its end before its parent resumes, because the parent
                // stays below it on the stack.
                if (value is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                yield return value;
            }
            // Reaching here without complete means every step ran without throwing and the
            // watchdog did not fire.
            if (!complete)
            {
                result.passed = true;
                Finish();
            }
        }

        private MM2Terrain T { get { return scene.Terrain; } }

        /// <summary>
        /// ConfigureMatch is repeated after SelectMode, so the settings in force at StartPair come
        /// from the second call. It waits at most 30 frames for the duel to accept input, then
        /// checks the live arena and layout and that every unit has 100 HP.
        /// </summary>
        private IEnumerator StartOn(string arena, MM2LayoutKind layout, int size, int people)
        {
            Check(menu.SelectArena(arena), "menu selects arena " + arena);
            menu.SelectLayout(layout);
            menu.ConfigureMatch(size, people);
            menu.SelectMode(people == 1);
            menu.ConfigureMatch(size, people);
            Check(menu.StartPair(), "menu StartPair " + arena + " / " + MM2Layout.Token(layout));
            for (int i = 0; i < 30 && !duel.CanAct; i++) yield return null;
            Check(duel.CanAct && T.Layout == layout && scene.ArenaId == arena,
                "actual arena + layout live: " + arena + " / " + MM2Layout.Token(layout));
            for (int i = 0; i < duel.UnitCount; i++)
                Check(duel.Health(i) == 100f, "accepted 100 HP");
        }

        /// <summary>
        /// Yields one frame and then waits for end of frame, so the capture is taken after that
        /// frame has rendered.
        /// </summary>
        private IEnumerator Capture(int frame)
        {
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, Frames[frame]));
            result.frames.Add(Frames[frame]);
            yield return null;
        }

        /// <summary>
        /// Scans 385 columns at x = column × Step. Wherever the structure has thickness, a rendered
        /// top must exist. Wherever one exists, it must match collision height within 0.001.
        /// Returns without checks when there is no structure.
        /// </summary>
        private void Agree(string label)
        {
            MM2LayoutStructure structure = T.Structure;
            if (structure == null) return;
            for (int column = 0; column < 48 * 8 + 1; column++)
            {
                float x = column * MM2Terrain.Step;
                float collision = T.HeightAt(x);
                float render = T.StructureLaneTop(column);
                if (structure.Thickness(column) > 0.0005f)
                    Check(!float.IsNaN(render), label + ": collision above ground is rendered");
                if (!float.IsNaN(render))
                {
                    float error = Mathf.Abs(render - collision);
                    result.maxAgreementError = Mathf.Max(result.maxAgreementError, error);
                    Check(error < 0.001f, label + ": rendered top == collision");
                }
            }
        }

        /// <summary>
        /// Spawns are mirrored in pairs: unit i and unit count + i sum to the terrain width, so x
        /// on one side pairs with Width − x. They must also stand on equal ground height, rest on
        /// the ground and keep clear of cover.
        /// </summary>
        private void Spawns(string label)
        {
            int count = duel.TeamSize;
            float[] xs = duel.SpawnXs;
            Check(xs.Length == 2 * count, label + ": spawn per unit");
            for (int i = 0; i < count; i++)
            {
                Check(Mathf.Abs((xs[i] + xs[count + i]) - MM2Terrain.Width) < 0.001f, label + ": mirrored spawns");
                Check(Mathf.Abs(T.HeightAt(xs[i]) - T.HeightAt(xs[count + i])) < 0.001f,
                    label + ": equal spawn ground");
                Check(Mathf.Abs(duel.CarrierPosition(i).y - T.HeightAt(duel.CarrierPosition(i).x)) < 0.001f,
                    label + ": grounded carrier");
                Check(T.Structure == null || (!T.Structure.NearCover(xs[i]) &&
                    !T.Structure.NearCover(xs[count + i])), label + ": clear of cover");
            }
        }

        /// <summary>
        /// Dead units are moved far off at (−100, −100) instead of removed, so list indices still
        /// match unit indices and hitBody can be passed to Health and SideOf.
        /// </summary>
        private Vector2[] Bodies()
        {
            List<Vector2> bodies = new List<Vector2>();
            for (int i = 0; i < duel.UnitCount; i++)
                bodies.Add(duel.Living(i)
                    ? (Vector2)(duel.CarrierPosition(i) + Vector3.up * 1.1f)
                    : new Vector2(-100f, -100f));
            return bodies.ToArray();
        }

        // Scan the angle/power range for a wind-off route — the same shared
        // MM2Ballistics.Launch/Fly the live shot uses — that satisfies a predicate.
        private bool FindAim(Func<MM2Ballistics.FlightResult, bool> accept,
            out float angle, out float power, out MM2Ballistics.FlightResult flight)
        {
            // Side 0 fires toward +x and side 1 toward −x.
            int shooter = duel.ActivePlayer;
            int direction = duel.SideOf(shooter) == 0 ? 1 : -1;
            Vector2[] bodies = Bodies();
            Vector3 carrier = duel.CarrierPosition(shooter);
            // Tries 31 angles (20 to 80) by 36 powers (30 to 100) in steps of 2, with 0.001 slack
            // so float accumulation does not skip the last value. It returns the first accepted
            // route: lowest angle, then lowest power.
            for (angle = 20f; angle <= 80f + 0.001f; angle += 2f)
            for (power = 30f; power <= 100f + 0.001f; power += 2f)
            {
                // Launch point: one unit forward and 1.1 up from the carrier, then 1.25 along the
                // aim direction. Wind is passed as 0 to match SetWindLevel(0) in Shoot.
                Vector2 start = new Vector2(carrier.x + direction, carrier.y + 1.1f) +
                                MM2Ballistics.Direction(angle, direction) * 1.25f;
                flight = MM2Ballistics.Fly(start, MM2Ballistics.Launch(angle, power, direction),
                    0f, T.HeightAt, bodies,
                    MM2BodyGeometry.ExpandedRadius);
                if (accept(flight)) return true;
            }
            // Outputs are zeroed on failure because out parameters must be assigned. Callers Check
            // the return value.
            angle = 0f;
            power = 0f;
            flight = default(MM2Ballistics.FlightResult);
            return false;
        }

        /// <summary>
        /// Fires through the real duel and waits until the turn number changes or the match ends,
        /// with a 20-second real-time limit. It then requires exactly one new impact, within 0.35
        /// of the predicted contact.
        /// </summary>
        private IEnumerator Shoot(float angle, float power, MM2Ballistics.FlightResult predicted)
        {
            int lastTurn = duel.TurnNumber;
            int lastImpacts = duel.ImpactsResolved;
            Check(duel.SetWindLevel(0), "wind off for the route");
            duel.SetAim(angle, power);
            // Confirms SetAim stored the values unchanged, so the live shot uses the same inputs
            // as the prediction.
            Check(Mathf.Abs(duel.AimDegrees - angle) < 0.001f && Mathf.Abs(duel.Power - power) < 0.001f,
                "legal aim accepted unchanged (no power retuning)");
            Check(duel.Fire(), "actual Fire");
            result.actualFlights++;
            float deadline = Time.realtimeSinceStartup + 20f;
            while (duel.TurnNumber == lastTurn && !duel.IsFinished)
            {
                if (Time.realtimeSinceStartup >= deadline)
                    throw new InvalidOperationException("flight/settling timeout");
                yield return null;
            }
            Check(duel.ImpactsResolved == lastImpacts + 1, "actual flight resolved one impact");
            Check(Vector2.Distance(duel.LastImpact, predicted.contact) < 0.35f,
                "live flight matches the shared wind-off route");
        }

        /// <summary>
        /// Waits up to 7 seconds for debris to settle, then checks the contact error whether or not
        /// settling finished. Skipped when the scene has no destruction component.
        /// </summary>
        private IEnumerator Debris()
        {
            MM2TurquoiseDestruction destruction = scene.Destruction;
            if (destruction == null) yield break;
            float deadline = Time.realtimeSinceStartup + 7f;
            while (!destruction.AllSettled && Time.realtimeSinceStartup < deadline) yield return null;
            result.maxSettledDebrisError =
                Mathf.Max(result.maxSettledDebrisError, destruction.MaxSettledContactError);
            Check(destruction.MaxSettledContactError < 0.05f,
                "debris grounded on the visible (structure-aware) surface");
        }

        private IEnumerator Run()
        {
            // Stages run in a fixed order, and each starts a new match through the menu. Stages 2
            // to 6 depend on scene state set up earlier in the run.
            Check(scene != null && duel != null && menu != null, "real scene components");
            Check(menu.Layout == MM2LayoutKind.Default, "ordinary menu default is Standard terrain");

            // Every generated playable cell, observed on a REAL match start.
            yield return StartOn("lunar-turquoise", MM2LayoutKind.Default, 2, 2);
            // Standard terrain must build no structure, and its collision must match the catalog
            // heights within 0.00001 at every sample.
            Check(T.Structure == null && T.StructureTriangleCount == 0, "Standard builds no layout structure");
            MM2ArenaCatalog.Bundle turquoise;
            string failure;
            Check(MM2ArenaCatalog.TryLoad("lunar-turquoise", out turquoise, out failure), "approved Turquoise profile");
            for (int i = 0; i < MM2LayoutStructure.Samples; i++)
                Check(Mathf.Abs(T.HeightAt(i * MM2Terrain.Step) - turquoise.heights[i]) < 0.00001f,
                    "Standard collision is the approved profile");
            yield return Capture(0);

            // With the ridge, GroundHeightAt must still equal the approved profile, so the ridge
            // adds on top of the ground without changing it.
            yield return StartOn("lunar-turquoise", MM2LayoutKind.CentralRidge, 2, 2);
            for (int i = 0; i < MM2LayoutStructure.Samples; i++)
                Check(Mathf.Abs(T.GroundHeightAt(i * MM2Terrain.Step) - turquoise.heights[i]) < 0.00001f,
                    "ridge sits on the untouched approved ground");
            // Sampled at x = 24 and required to be at least 9.93, the minimum noted on the result
            // field.
            result.ridgeCrest = T.HeightAt(24f);
            Check(result.ridgeCrest >= 9.93f, "ridge crest between teams");
            Spawns("ridge");
            Agree("ridge intact");
            yield return Capture(1);

            // Searches for a route that lands on a body of the side that is not firing, and
            // records that body's health so the damage can be measured.
            int victimSide = 1 - duel.SideOf(duel.ActivePlayer);
            Check(FindAim(f => f.landed && f.hitBody >= 0 && duel.SideOf(f.hitBody) == victimSide,
                out float angle, out float power, out MM2Ballistics.FlightResult ridgeRoute),
                "wind-off high arc over the ridge exists");
            float before = duel.Health(ridgeRoute.hitBody);
            yield return Shoot(angle, power, ridgeRoute);
            result.ridgeHits++;
            result.ridgeOpponentDamage = before - duel.Health(ridgeRoute.hitBody);
            Check(result.ridgeOpponentDamage > 0f, "ridge route delivers accepted damage");
            Agree("ridge after hit");
            // After damage, every carrier must rest exactly on the current collision height.
            for (int i = 0; i < duel.UnitCount; i++)
                Check(Mathf.Abs(duel.CarrierPosition(i).y - T.HeightAt(duel.CarrierPosition(i).x)) < 0.001f,
                    "carriers settle onto the damaged support");
            yield return Debris();
            yield return Capture(2);

            // ---- fresh Barricades match: pixel proof, breach, debris, rematch ----
            yield return StartOn("lunar-turquoise", MM2LayoutKind.BreakableCover, 2, 2);
            // A fresh BreakableCover match must have two walls of 24 rows each.
            MM2LayoutStructure structure = T.Structure;
            Check(structure != null && structure.Walls == 2 && structure.WallRows(0) == 24 &&
                  structure.WallRows(1) == structure.WallRows(0), "two intact equal barricades");
            Spawns("cover");
            Agree("cover intact");
            // Triangle count, collision heights and a copy of the spawn positions are saved before
            // any shot, for the later checks that crates were removed and the rematch is exact.
            int intactTriangles = T.StructureTriangleCount;
            float[] intact = new float[MM2LayoutStructure.Samples];
            for (int i = 0; i < intact.Length; i++) intact[i] = T.HeightAt(i * MM2Terrain.Step);
            float[] spawnXs = (float[])duel.SpawnXs.Clone();
            yield return Capture(3);

            int shot = 0;
            // Same as shot < 24 && (either wall not breached). It stops after 24 shots even if a
            // wall still stands, and the check after the loop then fails.
            while (shot < 24 && !structure.Breached(0) || (shot < 24 && !structure.Breached(1)))
            {
                Check(!duel.IsFinished, "match still running during breach");
                int side = duel.SideOf(duel.ActivePlayer);
                // Targets the opponent's wall while it stands, then the shooter's own wall.
                // Example: side 0 is firing and wall 1 is breached, so target is 0.
                int target = structure.Breached(1 - side) ? side : 1 - side;
                // The aim window is the wall span widened by 0.2 on each side. A route must land
                // there without hitting a body, on a point where the structure still exists.
                float lo = structure.WallLeft(target) - 0.2f;
                float hi = structure.WallRight(target) + 0.2f;
                Check(FindAim(f => f.landed && f.hitBody < 0 && f.contact.x >= lo &&
                                   f.contact.x <= hi && structure.At(f.contact.x) > 0f,
                    out float a, out float p, out MM2Ballistics.FlightResult route),
                    "a legal wind-off aim reaches the barricade");
                int rows = structure.WallRows(target);
                // Height at the window centre before the shot. Each shot may lower it by at most
                // 1.251 and must remove at least one row.
                float top = T.HeightAt((lo + hi) * 0.5f);
                yield return Shoot(a, p, route);
                result.coverShots++;
                if (side == 0) result.breachShotsSide0++; else result.breachShotsSide1++;
                Check(structure.WallRows(target) < rows, "each barricade hit removes crate rows");
                Check(top - T.HeightAt((lo + hi) * 0.5f) <= 1.251f,
                    "shallow per-shot destruction retained");
                Agree("cover after shot");
                yield return Debris();
                shot++;
            }
            Check(structure.Breached(0) && structure.Breached(1), "both barricades eventually breached without power retuning");
            // For each whole column inside each wall span (ceil of left / Step to floor of right /
            // Step), collision must be back at ground level, and any rendered top must sit on the
            // ground.
            for (int wall = 0; wall < 2; wall++)
                for (int column = Mathf.CeilToInt(structure.WallLeft(wall) / MM2Terrain.Step);
                     column <= Mathf.FloorToInt(structure.WallRight(wall) / MM2Terrain.Step); column++)
                {
                    Check(Mathf.Abs(T.HeightAt(column * MM2Terrain.Step) - T.GroundHeightAt(column * MM2Terrain.Step)) < 0.00001f,
                        "breach opens collision");
                    float render = T.StructureLaneTop(column);
                    Check(float.IsNaN(render) || Mathf.Abs(render - T.GroundHeightAt(column * MM2Terrain.Step)) < 0.001f,
                        "breach opens the rendered route");
                }
            Check(T.StructureTriangleCount < intactTriangles, "crate geometry actually removed");
            yield return Capture(4);

            // Match-owned reset through the real startup action (rematch).
            int match = duel.MatchId;
            // Restarts with the same sides through StartDuel, then waits up to 30 frames, reusing
            // shot as the frame counter. The new match needs a higher MatchId, turn 1 and no
            // shots.
            duel.StartDuel(duel.LeftKind, duel.RightKind);
            shot = 0;
            while (shot < 30 && !duel.CanAct) { yield return null; shot++; }
            structure = T.Structure;
            Check(duel.MatchId > match && duel.TurnNumber == 1 && duel.ShotsFired == 0, "rematch resets the match");
            Check(T.Layout == MM2LayoutKind.BreakableCover && structure.WallRows(0) == 24 &&
                  structure.WallRows(1) == 24, "rematch restores every crate");
            // Compared with exact equality against the snapshot taken before the breach shots, so
            // restored heights must be bit-identical.
            for (int i = 0; i < intact.Length; i++)
                Check(T.HeightAt(i * MM2Terrain.Step) == intact[i], "rematch collision is exact");
            for (int i = 0; i < spawnXs.Length; i++)
                Check(duel.SpawnXs[i] == spawnXs[i] && duel.Health(i) == 100f,
                    "rematch spawns / HP exact");
            Agree("cover rematch");
            Check(scene.Destruction == null || scene.Destruction.Count == 0, "rematch clears debris");
            yield return Capture(5);

            // A DIFFERENT playable arena keeps its own chosen terrain.
            yield return StartOn("lunar-purple", MM2LayoutKind.Default, 2, 2);
            MM2ArenaCatalog.Bundle purple;
            Check(MM2ArenaCatalog.TryLoad("lunar-purple", out purple, out failure), "approved Purple profile");
            Check(T.Structure == null, "arena switch leaves no layout structure");
            for (int i = 0; i < MM2LayoutStructure.Samples; i++)
                Check(Mathf.Abs(T.HeightAt(i * MM2Terrain.Step) - purple.heights[i]) < 0.00001f,
                    "Standard Purple collision is the approved profile");
            yield return Capture(6);
        }

        private void Update()
        {
            // Real time since Start began. If the run overruns, this records a failure and calls
            // Finish, which also stops the trampoline loop.
            if (!complete && Time.realtimeSinceStartup - started > WatchdogSeconds)
            {
                result.failure = "Layout proof exceeded " + WatchdogSeconds + " seconds";
                Finish();
            }
        }

        /// <summary>
        /// Guarded by complete, so only the first caller writes results. It resets the layout
        /// selection to Default and restores the arena saved in Start before writing.
        /// </summary>
        private void Finish()
        {
            if (complete) return;
            complete = true;
            MM2Layout.Selected = MM2LayoutKind.Default;
            if (menu != null && !string.IsNullOrEmpty(savedArena)) menu.SelectArena(savedArena);
            // The JSON is written to result.json and also logged on one line prefixed with Marker,
            // so it can be found in the player log.
            File.WriteAllText(Path.Combine(output, ResultFile), JsonUtility.ToJson(result, true));
            Debug.Log(Marker + " " + JsonUtility.ToJson(result));
            // Quits only when ExitFlag was given, with exit code 0 on pass and 1 on failure.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), ExitFlag) >= 0)
                Application.Quit(result.passed ? 0 : 1);
        }
    }
}
