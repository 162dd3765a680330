using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    // Native proof that drives every approved suite cell through the public menu and records
    // stills, clip frames and a manifest.
    [DefaultExecutionOrder(1102)]
    public sealed class MM2ArenaSuiteProof : MonoBehaviour
    {
        /// <summary>
        /// Master switch: PrepareBoot, TryParse and PlanBootFromArgs return at once unless this
        /// exact argument is among the launch arguments.
        /// </summary>
        public const string Flag = "--mm2-suite-proof";
        /// <summary>
        /// Taken only in the form "--mm2-suite-out=&lt;path&gt;"; TryParse trims surrounding double
        /// quotes, rejects the bare flag and rejects more than one occurrence.
        /// </summary>
        public const string OutFlag = "--mm2-suite-out";
        /// <summary>
        /// Value is "all" (the default) or a comma-separated list of world--layout ids; TryParse
        /// rejects a second occurrence of the flag.
        /// </summary>
        public const string CellFlag = "--mm2-suite-cell";
        /// <summary>
        /// When present, Finish quits with 0 on a completed run and 1 otherwise; StartupFailure and
        /// Bootstrap quit with 1.
        /// </summary>
        public const string ExitFlag = "--mm2-suite-exit";
        /// <summary>
        /// Accepts exactly "fixed" or "window"; any other value makes TryParse fail with an error
        /// naming both choices.
        /// </summary>
        public const string CameraFlag = "--mm2-suite-camera";
        /// <summary>
        /// Still capture width in pixels, limited by TryParse to 640..7680; the height follows from
        /// the cell's image aspect in Grab.
        /// </summary>
        public const string WidthFlag = "--mm2-suite-width";
        /// <summary>
        /// Clip frame width in pixels, limited to 320..3840; used both for captures and for the
        /// per-cell budget estimate.
        /// </summary>
        public const string ClipWidthFlag = "--mm2-suite-clip-width";
        /// <summary>
        /// When present, Choose replaces its target scoring with closeness to a teammate and drops
        /// the detachment penalty for nearby units.
        /// </summary>
        public const string GroundingFlag = "--mm2-suite-grounding";
        /// <summary>
        /// When present, Exercise ends each cell with SpacingUi, which also needs the window camera
        /// mode to succeed.
        /// </summary>
        public const string SpacingUiFlag = "--mm2-suite-spacing-ui";
        // Records clip bookkeeping without rendering or writing the clip frames.
        public const string NoClipsFlag = "--mm2-suite-no-clips";
        /// <summary>
        /// Looked up in the launch arguments on every read, so Capture and All see the same answer
        /// for the whole run.
        /// </summary>
        static bool NoClips
        {
            get { return Array.IndexOf(MM2LaunchArgs.All, NoClipsFlag) >= 0; }
        }
        /// <summary>
        /// Read on each access; Exercise checks it once per cell after the rematch replay.
        /// </summary>
        bool SpacingUiRequested => Array.IndexOf(MM2LaunchArgs.All, SpacingUiFlag) >= 0;
        /// <summary>
        /// Read for every aim candidate inside Choose's grid and ranking loops.
        /// </summary>
        bool GroundingRequested => Array.IndexOf(MM2LaunchArgs.All, GroundingFlag) >= 0;
        /// <summary>
        /// Set by Awake; a second component finds another live instance and destroys itself, so
        /// only one proof runs.
        /// </summary>
        static MM2ArenaSuiteProof instance;
        /// <summary>
        /// Required column count of the live collision model (modelGeometryExact) and the aspect
        /// basis for the budget height estimate in Update.
        /// </summary>
        public const int SuiteColumns = 768;
        /// <summary>
        /// Required row count; with 768 columns, HeightFor(2520, 768, 416) gives 2520 × 416 / 768 =
        /// 1365 pixels.
        /// </summary>
        public const int SuiteRows = 416;
        /// <summary>
        /// Default still width when no width flag is given.
        /// </summary>
        public const int DefaultWidth = 2520;
        /// <summary>
        /// Default clip width when no clip-width flag is given.
        /// </summary>
        public const int DefaultClipWidth = 1920;
        /// <summary>
        /// Frame offsets are divided by this to get simulated seconds: 84 frames since fire become
        /// 84 / 60 = 1.4 s of shot time.
        /// </summary>
        public const int SimFps = 60; // fixed physics steps per simulated second
        public static readonly float UpY = 46f / Mathf.Sqrt(2216f);
        public static readonly float UpZ = 10f / Mathf.Sqrt(2216f);
        /// <summary>
        /// Fallback frame centre used by FrameCenter before a cell has a model width; its x of 19.2
        /// is half of ImageSpan.
        /// </summary>
        public static readonly Vector2 BaseCenter = new Vector2(19.2f, 7.0f);
        /// <summary>
        /// Still stages that must each appear at least once in a cell's frames for stagesCaptured;
        /// the shot stages come from the "shot1"/"shot2" tags in Shot.
        /// </summary>
        public static readonly string[] RequiredStages =
        {
            "initial", "shot1-impact", "shot1-breakup", "shot2-impact", "shot2-breakup",
            "settled", "rematch"
        };
        /// <summary>
        /// Suite grid cell size in world units; multiplied by the column count it fixes ImageSpan.
        /// </summary>
        public const float SuiteCellSize = 0.05f;
        public const float SuiteBottom = -5f;
        /// <summary>
        /// 768 × 0.05 = 38.4 world units across the full suite image, the width ViewHeight scales
        /// by.
        /// </summary>
        public const float ImageSpan = SuiteColumns * SuiteCellSize;
        /// <summary>
        /// Persisted by PrepareBoot and locked; Exercise fails a cell whose active spacing or view
        /// height does not match it.
        /// </summary>
        public const MM2SpacingOption RunSpacing = MM2SpacingOption.Closer20;

        // Pure render-size geometry, testable without a Player.
        public static float Megapixels(int width, int height) =>
            Mathf.Max(0, width) * (float)Mathf.Max(0, height) / 1000000f;

        // Level load and readiness allowance before any cell runs.
        public const float StartupBudget = 60f;
        /// <summary>
        /// Fixed part of each cell's wall-clock allowance, before the size-dependent part from
        /// CellBudgetFor.
        /// </summary>
        public const float BaseCellBudget = 45f;
        /// <summary>
        /// Wall seconds granted per megapixel rendered, applied to both still and clip pixels.
        /// </summary>
        public const float SecondsPerMegapixel = 0.15f;
        /// <summary>
        /// Extra wall seconds added once to the total run allowance in Update.
        /// </summary>
        public const float TotalBudgetMargin = 120f;

        /// <summary>
        /// Count of full-width stills per cell the budget estimate assumes.
        /// </summary>
        public const int StillsPerCell = 10;

        /// <summary>
        /// Wall budget for one cell: base plus 0.15 s per rendered megapixel. With defaults, stills
        /// are 10 × 2520 × 1365 px ≈ 34.40 MP and clips 274 × 1920 × 1040 px ≈ 547.12 MP, so 45 +
        /// 0.15 × 581.52 ≈ 132.2 s.
        /// </summary>
        public static float CellBudgetFor(int stillWidth, int stillHeight, int clipWidth, int clipHeight)
        {
            // Megapixels clamps negative sizes to zero, so a bad size only lowers the allowance.
            float stillMp = StillsPerCell * Megapixels(stillWidth, stillHeight);
            float clipMp = 274f * Megapixels(clipWidth, clipHeight);
            // Returns wall seconds; Budget compares it with realtimeSinceStartup since the cell
            // started.
            return BaseCellBudget + SecondsPerMegapixel * (stillMp + clipMp);
        }

        // Whole-frame capture height for an aspect-preserving still.
        public static int HeightFor(int width, int imageWidth, int imageHeight) =>
            Mathf.RoundToInt(width * (float)imageHeight / Mathf.Max(1, imageWidth));

        /// <summary>
        /// Frame centre for fixed captures: half the live model's world width on x with the suite
        /// data's centre height, or BaseCenter before any cell has reported a width.
        /// </summary>
        Vector2 FrameCenter => (current != null && current.worldWidth > 0f)
            ? new Vector2(current.worldWidth * 0.5f, MM2ArenaSuiteData.CenterY) : BaseCenter;

        /// <summary>
        /// The "--" separator is what TrySplit splits on, at its first occurrence.
        /// </summary>
        public static string CellIdFor(string world, string layout) => world + "--" + layout;

        /// <summary>
        /// Run order and boot preflight order in one list: every world crossed with every layout
        /// key (6 × 5 = 30 ids), then one id per paired terrain kind.
        /// </summary>
        public static List<string> AllCells()
        {
            var c = new List<string>();
            foreach (var w in Worlds)
                foreach (var l in LayoutKeys)
                    c.Add(CellIdFor(w, l));
            // Paired kinds each add one cell in the world MM2TerrainSelection pairs them with,
            // using its own id format.
            foreach (var k in MM2TerrainSelection.PairedKinds)
                c.Add(MM2TerrainSelection.CellId(MM2TerrainSelection.PairedWorld(k), k));
            return c;
        }

        /// <summary>
        /// Validates a cell id and splits it; world and layout may already be set when it returns
        /// false. For "lunar-polar--ridge" it yields world "lunar-polar", layout "ridge" and kind
        /// CentralRidge.
        /// </summary>
        public static bool TrySplit(string cell, out string world, out string layout, out MM2TerrainKind kind)
        {
            // Outputs get defaults first so every early return leaves them defined.
            world = layout = null;
            kind = MM2TerrainKind.Standard;
            if (string.IsNullOrEmpty(cell)) return false;
            int cut = cell.IndexOf("--", StringComparison.Ordinal);
            // A cut at 0 rejects ids starting with "--" (empty world); -1 rejects ids with no
            // separator.
            if (cut <= 0) return false;
            world = cell.Substring(0, cut);
            // Everything after the first separator is the layout, so hyphenated keys such as
            // "twin-bulwarks" survive intact.
            layout = cell.Substring(cut + 2);
            int wi = Array.IndexOf(Worlds, world);
            int li = Array.IndexOf(LayoutKeys, layout);
            // The world must be one of Worlds even for paired kinds.
            if (wi < 0) return false;
            // LayoutKeys and LayoutKinds are parallel arrays, so the index picks the kind.
            if (li >= 0) { kind = LayoutKinds[li]; return true; }
            // Otherwise the layout must name a paired kind that is permitted in this world.
            if (MM2ArenaSuiteData.TryKind(layout, out kind) && MM2TerrainSelection.Paired(kind)
                && MM2TerrainSelection.PairAllowed(world, kind)) return true;
            return false;
        }


        /// <summary>
        /// View height for an image aspect: 38.4 × 416 / 768 = 20.8 world units.
        /// </summary>
        public static float ViewHeight(int width, int height) => ImageSpan * height / width;

        /// <summary>
        /// Uses the player's data folder as the protected asset root, with no default output, so
        /// the out flag stays mandatory.
        /// </summary>
        public static bool TryParse(string[] args, out Options options, out string error) =>
            TryParse(args, Application.dataPath, out options, out error);

        /// <summary>
        /// Fresh output root under persistentDataPath with a UTC timestamp to the second;
        /// PrepareBoot uses it when no out flag is given.
        /// </summary>
        public static string PersistentDefaultOutput() => Path.Combine(
            Application.persistentDataPath,
            "suite-proof-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));

        /// <summary>
        /// Same as the full overload with no default output.
        /// </summary>
        public static bool TryParse(string[] args, string assetsPath, out Options options,
            out string error) => TryParse(args, assetsPath, null, out options, out error);

        /// <summary>
        /// Parses the suite arguments into options. Returns false with an empty error when the
        /// suite flag is absent, and false with a message on the first bad value. Unknown arguments
        /// are ignored, and later camera or width values overwrite earlier ones.
        /// </summary>
        public static bool TryParse(string[] args, string assetsPath, string defaultOutput,
            out Options options, out string error)
        {
            // Defaults: fixed camera, default widths and all cells, so an argument list with only
            // the flag and an out path is complete.
            options = new Options
            { cells = new List<string>(), camera = CameraMode.Fixed, width = DefaultWidth, clipWidth = DefaultClipWidth, cellArg = "all" };
            error = "";
            // The empty error lets callers tell "not requested" apart from "invalid".
            if (args == null || Array.IndexOf(args, Flag) < 0) return false; // not a suite request
            options.requested = true;
            // Occurrence counts, checked after the loop so duplicates are reported rather than
            // silently replaced.
            int outs = 0, cells = 0;
            foreach (var arg in args)
            {
                if (arg == ExitFlag) options.exit = true;
                else if (arg.StartsWith(OutFlag + "=", StringComparison.Ordinal))
                { options.output = arg.Substring(OutFlag.Length + 1).Trim('"'); outs++; }
                else if (arg.StartsWith(CellFlag + "=", StringComparison.Ordinal))
                {
                    // Trimmed so "--mm2-suite-cell= all" still matches the "all" check below.
                    options.cellArg = arg.Substring(CellFlag.Length + 1).Trim();
                    cells++;
                }
                else if (arg.StartsWith(CameraFlag + "=", StringComparison.Ordinal))
                {
                    var value = arg.Substring(CameraFlag.Length + 1);
                    if (value == "fixed") options.camera = CameraMode.Fixed;
                    else if (value == "window") options.camera = CameraMode.Window;
                    else { error = "Unknown " + CameraFlag + " value " + value + " (fixed|window)"; return false; }
                }
                else if (arg.StartsWith(WidthFlag + "=", StringComparison.Ordinal))
                {
                    // int.TryParse overwrites options.width even on failure, but the error return
                    // makes that value irrelevant.
                    if (!int.TryParse(arg.Substring(WidthFlag.Length + 1), out options.width)
                        || options.width < 640 || options.width > 7680)
                    { error = WidthFlag + " must be 640..7680"; return false; }
                }
                else if (arg.StartsWith(ClipWidthFlag + "=", StringComparison.Ordinal))
                {
                    if (!int.TryParse(arg.Substring(ClipWidthFlag.Length + 1), out options.clipWidth)
                        || options.clipWidth < 320 || options.clipWidth > 3840)
                    { error = ClipWidthFlag + " must be 320..3840"; return false; }
                }
                else if (arg == OutFlag || arg == CellFlag) { error = arg + " requires =value"; return false; }
            }
            // A default output is used only when no out flag was seen at all.
            if (outs == 0 && !string.IsNullOrEmpty(defaultOutput))
            {
                options.output = defaultOutput;   // the bare flag gets a fresh unique root
                outs = 1;
            }
            // Rejects zero or several out flags and an empty value such as "--mm2-suite-out=".
            if (outs != 1 || string.IsNullOrEmpty(options.output))
            { error = "Exactly one " + OutFlag + "=<fresh absolute path> is required"; return false; }
            if (cells > 1) { error = "At most one " + CellFlag + " is allowed"; return false; }
            // Relative paths are refused before GetFullPath, which would otherwise resolve them
            // against the working directory.
            if (!Path.IsPathRooted(options.output)) { error = "Output must be absolute"; return false; }
            string full = Path.GetFullPath(options.output);
            // An existing directory is accepted only when it has no entries, so earlier results
            // are never mixed in.
            if (Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length > 0)
            { error = "Output must be fresh (missing or empty): " + full; return false; }
            if (File.Exists(full)) { error = "Output is a file: " + full; return false; }
            // The trailing separator is stripped so the prefix test below matches whole folder
            // names: with assets "/p/Assets", "/p/Assets/out" is refused but "/p/AssetsOut"
            // passes.
            string assets = Path.GetFullPath(assetsPath).TrimEnd(Path.DirectorySeparatorChar);
            // Ordinal comparison, so the test is case-sensitive even on case-insensitive file
            // systems.
            if (full == assets || full.StartsWith(assets + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            { error = "Output must not be inside approved project assets"; return false; }
            // Later writers combine paths against this normalized absolute root.
            options.output = full;
            // "all" expands to AllCells; an explicit list keeps its given order with repeated ids
            // dropped.
            if (options.cellArg == "all") options.cells = AllCells();
            else
                foreach (var id in options.cellArg.Split(','))
                {
                    // One unknown id fails the whole parse; the message shows the id before
                    // trimming.
                    if (!TrySplit(id.Trim(), out _, out _, out _))
                    { error = "Unknown suite cell " + id + " (use world--layout or all)"; return false; }
                    if (!options.cells.Contains(id.Trim())) options.cells.Add(id.Trim());
                }
            return true;
        }

        // A proof may own the process only for its own flag.
        public static readonly string[] OtherProofFlags =
        {
            "--mm2-approved-layouts-proof", "--mm2-approved-ridge-proof",
            "--mm2-compact-standard-proof", "--mm2-root-menu-proof"
        };

        /// <summary>
        /// Expected camera view height for a cell at a spacing: contract image span times the
        /// spacing scale times height over width; width is clamped to 1 against division by zero.
        /// </summary>
        public static float ExpectedViewHeight(string cellId, MM2SpacingOption o, int width, int height)
            => MM2ArenaSuiteData.ContractImageSpan * MM2Spacing.ScaleFor(cellId, o) * height / Mathf.Max(1, width);

        /// <summary>
        /// Set by PrepareBoot only when the suite flag is present; Bootstrap does nothing without
        /// it.
        /// </summary>
        static bool bootDone;
        /// <summary>
        /// Options planned before scene load and handed to the component by Install.
        /// </summary>
        static Options bootOptions;
        /// <summary>
        /// Non-null when planning failed; Bootstrap then only logs and optionally quits.
        /// </summary>
        static string bootError;
        /// <summary>
        /// Makes RestorePreferences write once even though Finish, StartupFailure and
        /// OnApplicationQuit can all call it.
        /// </summary>
        static bool prefsRestored;
        /// <summary>
        /// Written to persistentDataPath, not the output folder, so a failure before output
        /// validation still leaves a receipt.
        /// </summary>
        public const string BootReceiptName = "suite-proof-boot.json";

        /// <summary>
        /// Copied from bootOptions by Install; Update reads it before starting All.
        /// </summary>
        Options options;
        MM2Menu menu;
        MM2Duel duel;
        MM2Scene scene;
        /// <summary>
        /// Set once the start attempt ends, whether by a run starting or by startup failure, so
        /// Update stops retrying.
        /// </summary>
        bool attempted;
        /// <summary>
        /// True from run start until Finish; All and Capture stop early when it is cleared.
        /// </summary>
        bool running;
        /// <summary>
        /// Set by Finish and StartupFailure.
        /// </summary>
        bool finished;
        /// <summary>
        /// realtimeSinceStartup at run start, the base for the total wall budget.
        /// </summary>
        float started;
        /// <summary>
        /// realtimeSinceStartup at cell start, the base for Budget and for clip wallSeconds.
        /// </summary>
        float cellStarted;
        /// <summary>
        /// Run-wide still counter used in file names, so still names stay ordered across cells.
        /// </summary>
        int frameCount;
        /// <summary>
        /// Result object for the cell being run; Exercise, Shot, Capture and Grab all write into
        /// it.
        /// </summary>
        CellResult current;
        /// <summary>
        /// Menu state saved in Update and reapplied by Finish when leaving the player on a fresh
        /// match.
        /// </summary>
        string savedArena;
        MM2TerrainKind savedTerrain;
        int savedPeople;
        /// <summary>
        /// The capture framerate before the run, put back by Finish.
        /// </summary>
        int savedCaptureFramerate;
        readonly Manifest manifest = new Manifest();
        /// <summary>
        /// Replaced in Update with the size-dependent value before any cell runs.
        /// </summary>
        float cellBudget = BaseCellBudget;
        /// <summary>
        /// Placeholder that Update replaces before the check against it can fire.
        /// </summary>
        float totalBudget = 1500f;
        /// <summary>
        /// Registered target points of the current cell, filled by Exercise and scored against in
        /// Choose.
        /// </summary>
        readonly List<Vector2> targets = new List<Vector2>();
        /// <summary>
        /// Target index Choose picked for shot 0, so shot 1 is pushed toward a different target.
        /// </summary>
        int firstTarget = -1;
        /// <summary>
        /// Target index of the aim Choose returned last.
        /// </summary>
        int chosenTarget = -1;

        /// <summary>
        /// Before the scene loads: plans the run from the launch, snapshots the preferences the
        /// run changes and persists the first runnable cell with the run spacing, so the cold boot
        /// already stands in a suite world. Only the suite flag does anything.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void PrepareBoot()
        {
            // The launch arguments are read once here and again later by Update for the manifest.
            string[] args = MM2LaunchArgs.All;
            if (Array.IndexOf(args, Flag) < 0) return;
            // Uses the real Preflight and a timestamped default output, so the bare flag still
            // plans a run.
            var plan = PlanBootFromArgs(args, Application.dataPath, Preflight, PersistentDefaultOutput());
            // Stored statically for Bootstrap, which runs after scene load in a separate step.
            bootDone = true; bootOptions = plan.options; bootError = plan.error;
            boot.skipped.AddRange(plan.skipped);
            // The receipt is written before anything else can fail, including on a planning error.
            BootReceipt("prepare", args, plan.error, plan);
            // On a planning error the preferences are neither snapshotted nor changed.
            if (bootError != null) { boot.failure = bootError; return; }
            // Collects up to 20 error log lines until Update starts the run or StartupFailure
            // reports them.
            Application.logMessageReceived += CaptureStartupError;
            // Taken before any preference write so RestorePreferences can return the originals.
            Snapshot(original);
            // Without a passing cell the prefs stay untouched; the run still starts, and the
            // reason lands in the manifest's boot record.
            if (plan.chosenCell == null) { boot.failure = "no requested cell passed preflight"; return; }
            // The return value is unused because the chosen cell already passed TrySplit inside
            // Preflight.
            TrySplit(plan.chosenCell, out string world, out _, out MM2TerrainKind kind);
            // Stores the chosen world and kind under the same keys Snapshot guards, then saves at
            // once so they are on disk before the scene reads them.
            PlayerPrefs.SetString("Moonmail2.Arena.v1", world);
            PlayerPrefs.SetInt("mm2.terrain.approved.v1", (int)kind);
            PlayerPrefs.Save();
            // Selects the run spacing and locks it; only RestorePreferences clears the lock.
            MM2Spacing.Selected = RunSpacing;
            MM2Spacing.AutomationLock = true;
            // Recorded for the manifest so the persisted boot state can be checked afterwards.
            boot.chosenCell = plan.chosenCell; boot.persistedArena = world; boot.persistedTerrain = kind.ToString();
            boot.persistedSpacing = MM2Spacing.Selected.ToString(); boot.prepared = true;
        }

        /// <summary>
        /// Best effort: any failure is logged and swallowed so the receipt cannot stop boot. A null
        /// plan yields empty cell and output fields.
        /// </summary>
        static void BootReceipt(string phase, string[] args, string error, BootPlan plan)
        {
            try
            {
                var r = new BootReceiptRecord
                {
                    phase = phase,
                    error = error ?? "",
                    args = args,
                    chosenCell = plan == null ? "" : plan.chosenCell ?? "",
                    output = plan == null ? "" : plan.options.output ?? "",
                    platform = Application.platform.ToString(),
                    time = DateTime.UtcNow.ToString("o")
                };
                // Copies the cells preflight refused, each with its reason.
                if (plan != null) r.skipped.AddRange(plan.skipped);
                // Fixed file name, so each boot overwrites the previous receipt.
                File.WriteAllText(Path.Combine(Application.persistentDataPath, BootReceiptName), JsonUtility.ToJson(r, true));
            }
            catch (Exception e) { Debug.LogError("MM2_SUITE_PROOF BOOT receipt: " + e.Message); }
        }

        // Pure, testable boot planning. args/preflight/skipped let unit tests drive the
        // whole selection order exactly as production does.
        public static BootPlan PlanBootFromArgs(string[] args, string assetsPath,
            Func<string, string> preflight)
            => PlanBootFromArgs(args, assetsPath, preflight, null);

        /// <summary>
        /// Plans a boot in a fixed order: suite flag present, no other proof flag, arguments valid,
        /// then the first cell passing preflight. Errors stop the plan early, and chosenCell stays
        /// null when no cell passes.
        /// </summary>
        public static BootPlan PlanBootFromArgs(string[] args, string assetsPath,
            Func<string, string> preflight, string defaultOutput)
        {
            var rec = new BootPlan();
            if (args == null || Array.IndexOf(args, Flag) < 0)
            {
                // Production never reaches this branch, since PrepareBoot checks the flag first;
                // it keeps direct callers honest.
                rec.error = Flag + " not requested";
                return rec;
            }
            string parseError;
            // Any other proof flag refuses the whole run, because each proof expects to own the
            // process.
            foreach (var proof in OtherProofFlags)
                if (Array.IndexOf(args, proof) >= 0) { rec.error = "choose one native proof per process (" + proof + ")"; return rec; }
            if (!TryParse(args, assetsPath, defaultOutput, out rec.options, out parseError))
            {
                // TryParse leaves an empty error when the flag is absent, so a generic message
                // takes its place.
                rec.error = string.IsNullOrEmpty(parseError) ? ("invalid " + Flag + " arguments") : parseError;
                return rec;
            }
            // Skipped reasons gathered here later appear in the boot receipt and the manifest.
            rec.chosenCell = PlanBoot(rec.options.cells, preflight, rec.skipped);
            return rec;
        }

        /// <summary>
        /// Returns the first cell whose preflight returns null, in list order, or null. An
        /// exception counts as a refusal with its message. For cells A, B, C where A returns "x"
        /// and B passes, it returns B, records "A: x" and never checks C.
        /// </summary>
        public static string PlanBoot(IList<string> cells, Func<string, string> preflight,
            List<string> skipped)
        {
            // Pick in the same order the runner iterates.
            if (cells != null)
                foreach (var c in cells)
                {
                    // Null means the cell passed; any string is the refusal reason.
                    string why;
                    try { why = preflight(c); }
                    catch (Exception e) { why = e.Message; }
                    if (why == null) return c;
                    // The skipped list is optional, so tests may pass null.
                    skipped?.Add(c + ": " + why);
                }
            return null;
        }

        // Read-only cell proof: the world bundle, the suite registration and its spawn anchors.
        public static string Preflight(string cell)
        {
            // Read-only check of one cell; returns null on success or the first failure reason,
            // checking id, offer, world bundle, suite data and spawn anchors in that order.
            string world;
            MM2TerrainKind kind;
            string layout;
            if (!TrySplit(cell, out world, out layout, out kind)) return "not an approved suite cell";
            // Cells the terrain selection does not offer report that component's own reason.
            if (!MM2TerrainSelection.Offered(world, kind))
                return MM2TerrainSelection.Unavailable(world, kind);
            MM2ArenaCatalog.Bundle ignored;
            string why;
            // Loads the world bundle only to prove it loads; the bundle itself is discarded.
            if (!MM2ArenaCatalog.TryLoad(world, out ignored, out why)) return "world bundle: " + why;
            if (!MM2ArenaSuiteData.Available(world, kind, out why)) return why;
            // Builds a throwaway terrain from the registration, apart from any scene object, so
            // spawn anchors can be resolved without a match.
            var reg = MM2ArenaSuiteData.Load(cell);
            var terrain = new MM2LayeredTerrain(reg.columns, reg.rows, reg.cellSize, reg.bottomY);
            terrain.LoadRegisteredCells(reg.columns, reg.rows, reg.cells);
            // Registration spawns are copied into the anchor type the resolver takes.
            var checks = new List<MM2ArenaSuiteSpawns.Anchor>();
            foreach (var s in reg.spawns)
                checks.Add(new MM2ArenaSuiteSpawns.Anchor { Side = s.side, Slot = s.slot, X = s.x, Y = s.y });
            // Any exception the resolver throws becomes the refusal reason instead of escaping.
            try { MM2ArenaSuiteSpawns.Resolve(terrain, checks, 2, cell); }
            catch (Exception e) { return e.Message; }
            return null;
        }

        // ------------------------------------------------------------- prefs guard

        static void Snapshot(PrefSnapshot s)
        {
            // Records for each of the three keys whether it existed and its value, with defaults
            // standing in when absent.
            s.captured = true;
            s.hadArena = PlayerPrefs.HasKey("Moonmail2.Arena.v1");
            s.arena = PlayerPrefs.GetString("Moonmail2.Arena.v1", "");
            s.hadTerrain = PlayerPrefs.HasKey("mm2.terrain.approved.v1");
            s.terrain = PlayerPrefs.GetInt("mm2.terrain.approved.v1", (int)MM2TerrainKind.Standard);
            s.hadSpacing = PlayerPrefs.HasKey("mm2.spacing57.v1");
            s.spacing = PlayerPrefs.GetInt("mm2.spacing57.v1", (int)MM2SpacingOption.Uniform30);
        }

        // Writes the original stored preferences back once and reports whether they match.
        static bool RestorePreferences()
        {
            // Without a snapshot there is nothing to restore, and the result reports failure.
            if (!original.captured) return false;
            // Writes happen once; later calls only verify.
            if (!prefsRestored)
            {
                // A key absent before the run is deleted rather than written, so a clean profile
                // stays clean.
                if (original.hadArena) PlayerPrefs.SetString("Moonmail2.Arena.v1", original.arena);
                else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");
                if (original.hadTerrain) PlayerPrefs.SetInt("mm2.terrain.approved.v1", original.terrain);
                else PlayerPrefs.DeleteKey("mm2.terrain.approved.v1");
                // Unlocks spacing first so the selection below is accepted.
                MM2Spacing.AutomationLock = false;
                // A stored integer that is not a defined option is treated like a missing key.
                if (original.hadSpacing && Enum.IsDefined(typeof(MM2SpacingOption), original.spacing))
                    MM2Spacing.Selected = (MM2SpacingOption)original.spacing;
                else
                {
                    // A clean profile falls back to the default spacing and leaves the key unset.
                    MM2Spacing.Selected = MM2SpacingOption.Uniform30;
                    PlayerPrefs.DeleteKey("mm2.spacing57.v1");
                }
                // Saved at once so the restore survives an immediate quit.
                PlayerPrefs.Save();
                prefsRestored = true;
            }
            // True only when the presence and value of all three keys match the snapshot; the
            // spacing value is compared only when it existed before.
            return PlayerPrefs.HasKey("Moonmail2.Arena.v1") == original.hadArena
                && PlayerPrefs.GetString("Moonmail2.Arena.v1", "") == original.arena
                && PlayerPrefs.HasKey("mm2.terrain.approved.v1") == original.hadTerrain
                && PlayerPrefs.GetInt("mm2.terrain.approved.v1", (int)MM2TerrainKind.Standard) == original.terrain
                && PlayerPrefs.HasKey("mm2.spacing57.v1") == original.hadSpacing
                && (!original.hadSpacing || PlayerPrefs.GetInt("mm2.spacing57.v1", -1) == original.spacing);
        }

        /// <summary>
        /// Static because it is filled before any component exists; the manifest embeds it.
        /// </summary>
        static readonly PrefSnapshot original = new PrefSnapshot();
        /// <summary>
        /// Boot-time record shared by PrepareBoot, CaptureStartupError and the manifest.
        /// </summary>
        static readonly BootRecord boot = new BootRecord();
        /// <summary>
        /// Approved worlds; TrySplit rejects any other world.
        /// </summary>
        public static readonly string[] Worlds =
        {
            "lunar-turquoise", "lunar-purple", "lunar-polar", "lunar-glass",
            "lunar-bauhaus-v2", "lunar-brutalist-v2"
        };
        /// <summary>
        /// Layout keys for the standard cells; AllCells crosses them with every world.
        /// </summary>
        public static readonly string[] LayoutKeys =
        {
            "standard", "ridge", "barricades", "twin-bulwarks", "matched-two-levels"
        };
        /// <summary>
        /// Parallel to LayoutKeys by index; TrySplit maps a key to its kind through this array.
        /// </summary>
        public static readonly MM2TerrainKind[] LayoutKinds =
        {
            MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge,
            MM2TerrainKind.Barricades, MM2TerrainKind.TwinBulwarks, MM2TerrainKind.TwoLevels
        };
        /// <summary>
        /// Log hook installed by PrepareBoot and removed when the run starts or startup fails.
        /// </summary>
        static void CaptureStartupError(string message, string stack, LogType type)
        {
            // Keeps only exceptions, errors and asserts, at most 20, each with the first stack
            // line.
            if ((type == LogType.Exception || type == LogType.Error || type == LogType.Assert) && boot.startupErrors.Count < 20)
                boot.startupErrors.Add(type + ": " + message + (string.IsNullOrEmpty(stack) ? "" : " @ " + stack.Split('\n')[0]));
        }

        /// <summary>
        /// After the scene loads: a planned run goes onto the scene object; invalid arguments are
        /// only reported, and quit with 1 when the exit flag asked for a code.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Without the suite flag PrepareBoot never set this, so ordinary launches are
            // unaffected.
            if (!bootDone) return;
            if (bootError != null)
            {
                Debug.LogError("MM2_SUITE_PROOF FAIL boot: " + bootError);
                // The exit flag is honoured only when parsed before the error; a conflicting proof
                // flag leaves it false.
                if (bootOptions.exit) Application.Quit(1);
                return;
            }
            // With no MM2Scene in the loaded scene, nothing is installed and the run never starts.
            var scene = FindFirstObjectByType<MM2Scene>();
            // The scene object is the host because Update looks for the menu, duel and scene on
            // that object.
            if (scene != null) Install(scene.gameObject);
        }

        // Puts the proof beside the host's menu and duel with the options planned at boot.
        public static void Install(GameObject host)
        {
            // Idempotent: an existing component keeps its options.
            if (host.GetComponent<MM2ArenaSuiteProof>() == null)
                host.AddComponent<MM2ArenaSuiteProof>().options = bootOptions;
        }

        void Awake()
        {
            // Keeps the first live instance; later duplicates remove themselves.
            if (instance != null && instance != this) { Destroy(this); return; }
            // The static instance lets OnApplicationQuit tell the live proof from a destroyed
            // duplicate.
            instance = this;
        }

        /// <summary>
        /// Clears the slot only when this component owns it.
        /// </summary>
        void OnDestroy() { if (instance == this) instance = null; }

        // Quitting mid-run still restores the player's preferences.
        void OnApplicationQuit()
        {
            // Only the live instance restores, and RestorePreferences writes at most once.
            if (instance == this) RestorePreferences();
        }

        /// <summary>
        /// Waits up to StartupBudget for the ordinary Main, then saves what Finish restores, pins
        /// one simulated step per frame and starts All; the total budget bounds the whole run.
        /// </summary>
        void Update()
        {
            // Checked every frame, even after the start attempt; Finish ignores calls once the run
            // has stopped.
            if (running && Time.realtimeSinceStartup - started > totalBudget)
                Finish(totalBudget.ToString("0") + " s total wall budget exhausted");
            // After the run starts or startup fails, Update only does the budget check.
            if (attempted) return;
            // Looked up each frame until ready, since the components may appear after this one.
            menu = GetComponent<MM2Menu>(); duel = GetComponent<MM2Duel>(); scene = GetComponent<MM2Scene>();
            // Ready means the main menu page is showing and the duel has a started turn.
            if (menu == null || duel == null || scene == null || menu.Current != MM2Menu.Page.Main || duel.TurnNumber == 0)
            {
                // Compared with time since process start, so the 60 s includes scene loading.
                if (Time.realtimeSinceStartup > StartupBudget) { attempted = true; StartupFailure(); }
                return;
            }
            attempted = true;
            // From here on, errors are recorded per cell rather than as startup errors.
            Application.logMessageReceived -= CaptureStartupError;
            // Restored by Finish when rebuilding the player's match.
            savedArena = menu.SelectedArenaId; savedTerrain = menu.SelectedTerrain; savedPeople = menu.People;
            savedCaptureFramerate = Time.captureFramerate;
            // From here each rendered frame advances game time by exactly 1/60 s however long the
            // capture takes, so clip timing is independent of render speed.
            Time.captureFramerate = SimFps;
            // Created even when clips are skipped, which also creates the output root.
            Directory.CreateDirectory(Path.Combine(options.output, "clip"));
            // Budget heights use the suite grid aspect, not each cell's image aspect.
            cellBudget = CellBudgetFor(options.width, HeightFor(options.width, SuiteColumns, SuiteRows),
                options.clipWidth, HeightFor(options.clipWidth, SuiteColumns, SuiteRows));
            // With default widths and one cell: 60 + 132.2 + 120 ≈ 312.2 s.
            totalBudget = StartupBudget + cellBudget * options.cells.Count + TotalBudgetMargin;
            manifest.boot = boot; manifest.originalPreferences = original;
            manifest.requested = options.cells; manifest.requestedCells = options.cells.Count;
            manifest.commandLine = string.Join(" ", MM2LaunchArgs.All);
            manifest.unityVersion = Application.unityVersion; manifest.platform = Application.platform.ToString();
            manifest.gpu = SystemInfo.graphicsDeviceName; manifest.cameraMode = options.camera.ToString();
            manifest.screenWidth = Screen.width; manifest.screenHeight = Screen.height;
            manifest.stillWidth = options.width; manifest.clipWidth = options.clipWidth;
            // Frames are counted per written file, so a run without clips counts stills only.
            manifest.clipFps = ClipPlan.Fps; manifest.simFps = SimFps; manifest.clipsRendered = !NoClips;
            manifest.cellBudgetSeconds = cellBudget; manifest.totalBudgetSeconds = totalBudget;
            manifest.timeSemantics = "Time.captureFramerate = " + SimFps + ": one frame is one simulated step; clip times are simulated, budgets are wall seconds";
            manifest.method = "Public MM2Menu arena/terrain selection + StartPair (2v2, 2 people) per approved suite cell; "
                + "real SetAim + Fire shots resolved by ordinary frames; rematch and replay; stills and 30 fps clips from the production camera";
            // started is set just before All begins, so the total budget covers all cells.
            running = true; started = Time.realtimeSinceStartup;
            StartCoroutine(All());
        }

        /// <summary>
        /// Turns a failed check into an exception; All catches it and fails only the current cell.
        /// </summary>
        static void Require(bool ok, string why)
        {
            if (!ok) throw new InvalidOperationException(why);
        }

        void Budget()
        {
            // Thrown from All's stepping loop and from inside Shot, so an overlong cell stops at
            // its next step.
            Require(Time.realtimeSinceStartup - cellStarted < cellBudget, cellBudget.ToString("0.0")
                + " s per-cell wall budget exhausted (width-dependent, see CellBudgetFor); later cells stay independent");
        }

        // Runs every requested cell; nested coroutines are driven by hand so an exception
        // ends only the current cell.
        IEnumerator All()
        {
            // Cells run in requested order, the same order PlanBoot used to pick the boot cell.
            foreach (var cell in options.cells)
            {
                // Finish from the total budget clears running, and no further cell starts.
                if (!running) yield break;
                // The return value is unused because TryParse already validated every id.
                TrySplit(cell, out var world, out var layout, out var kind);
                current = new CellResult
                {
                    cellId = cell, arenaId = world, layout = layout, terrainKind = kind.ToString(),
                    method = manifest.method
                };
                // Listed in the manifest before it runs, so an abort still leaves its partial
                // result.
                manifest.cells.Add(current);
                cellStarted = Time.realtimeSinceStartup;
                current.exercised = true;
                // Clears the "Not exercised" default; success checks later treat null as no
                // failure.
                current.failure = null;
                // Runs Exercise on a manual stack so nested IEnumerators advance inside this loop
                // and exceptions can be caught here. A nested enumerator is pushed and stepped at
                // once; any other yield, such as null or WaitForEndOfFrame, goes to Unity; a
                // finished enumerator is popped so its parent resumes.
                var stack = new Stack<IEnumerator>();
                stack.Push(Exercise(world, layout, kind));
                while (stack.Count > 0 && running)
                {
                    object step = null;
                    bool moved = false;
                    Exception thrown = null;
                    try
                    {
                        // Checked before every step, so a stalled cell fails at its next step.
                        Budget();
                        moved = stack.Peek().MoveNext();
                        if (moved) step = stack.Peek().Current;
                    }
                    catch (Exception error) { thrown = error; }
                    if (thrown != null)
                    {
                        // The first exception ends the cell; the remaining checks still run on
                        // what was recorded.
                        current.failure = thrown.Message;
                        // Unit state can only be recorded while the duel and its model exist.
                        if (duel == null || duel.LayeredModel == null) break;
                        current.failurePhase = duel.Phase;
                        Units(current.failureUnits);
                        break;
                    }
                    // A finished enumerator returns control to its caller on the same frame.
                    if (!moved) stack.Pop();
                    else if (step is IEnumerator nested) stack.Push(nested);
                    else yield return step;
                }
                // Waits for every pending PNG before checking results, so missing or failed frames
                // show here.
                string writeFailure = DrainWrites();
                // A write failure fails the cell only when nothing else failed first.
                if (writeFailure != null && current.failure == null)
                    current.failure = "frame write failed: " + writeFailure;
                // Concat lists go only with rendered clips; without clips there are no files to
                // list.
                if (!NoClips)
                {
                    foreach (var shot in current.clips) WriteConcat(shot);
                    foreach (var shot in current.lowerBayClips) WriteConcat(shot);
                }
                current.seconds = Time.realtimeSinceStartup - cellStarted;
                // At least one still is required, so a cell with none fails render parity.
                current.renderParity = current.frames.Count > 0 && current.frames.TrueForAll(f => f.renderParity);
                // True only in fixed mode, because window frames always have targetMatched false.
                current.framesTargetMatched = options.camera == CameraMode.Fixed && current.frames.Count > 0
                    && current.frames.TrueForAll(f => f.targetMatched);
                // Every required stage must appear among the stills at least once.
                bool stages = true;
                foreach (var stage in RequiredStages)
                    stages &= current.frames.Exists(f => f.stage == stage);
                current.stagesCaptured = stages;
                // Exactly two clips, each with impact, final settled frame, unbroken stride after
                // impact and at least 2.8 s after impact; 2.7999 absorbs float rounding of 168 /
                // 60.
                current.clipsComplete = current.clips.Count == 2 && current.clips.TrueForAll(c =>
                    c.impactIncluded && c.finalSettledIncluded && c.contiguousAfterImpact && c.postImpactSimSeconds >= 2.7999f);
                // Each clip must show fracture pieces on some frame, then a final frame with none
                // left.
                current.fractureSequence = current.clips.Count == 2 && current.clips.TrueForAll(c =>
                    current.clipFrames.Exists(f => f.shotId == c.shotId && f.fracturePieces > 0)
                    && current.clipFrames.Exists(f => f.shotId == c.shotId && f.final && f.fracturePieces == 0));
                // Every mandatory objective must hold, plus target matching in fixed mode.
                current.success = current.failure == null && current.selectionExact && current.suiteActive
                    && current.collisionParity && current.modelGeometryExact && current.hitDestructible
                    && current.continuousCollisions && current.noUnsupported && current.turnConsistent
                    && current.rematchRestored && current.rematchReplayConsistent && current.renderParity
                    && current.stagesCaptured && current.clipsComplete && current.fractureSequence
                    && (options.camera != CameraMode.Fixed || current.framesTargetMatched);
                // Lower bays and the spacing sweep count only for cells that require them.
                current.success &= !current.lowerBaysRequired || current.lowerBaysVerified;
                current.success &= !current.spacingUiRequested || current.spacingUiVerified;
                // A failed objective with no exception lists the missing objectives as the
                // failure.
                if (!current.success && current.failure == null)
                    current.failure = "Objectives missing: " + Missing(current);
                if (current.success) manifest.passedCells++;
                // One result file per cell, written whether it passed or failed, before the next
                // cell starts.
                File.WriteAllText(Path.Combine(options.output, cell + "-result.json"), JsonUtility.ToJson(current, true));
            }
            // Skipped when the total budget already finished the run.
            if (running) Finish(null);
        }

        static string Missing(CellResult c)
        {
            // Names each failed objective in result order; some names carry a short hint of what
            // was checked.
            var missing = new List<string>();
            if (!c.selectionExact) missing.Add("selectionExact");
            if (!c.suiteActive) missing.Add("suiteActive");
            if (!c.collisionParity) missing.Add("collisionParity");
            if (!c.modelGeometryExact) missing.Add("modelGeometryExact(768x416 .0625 bottom -8)");
            if (!c.hitDestructible) missing.Add("hitDestructible");
            if (!c.continuousCollisions) missing.Add("continuousCollisions");
            if (!c.noUnsupported) missing.Add("noUnsupported");
            if (!c.turnConsistent) missing.Add("turnConsistent");
            if (!c.rematchRestored) missing.Add("rematchRestored");
            if (!c.rematchReplayConsistent) missing.Add("rematchReplayConsistent");
            if (!c.renderParity) missing.Add("renderParity(renderer revision == model revision)");
            if (!c.stagesCaptured) missing.Add("stagesCaptured");
            if (!c.clipsComplete)
                missing.Add("clipsComplete(impact frame, >=2.8 s post-impact at 30 fps, final settled frame, both shots)");
            if (!c.fractureSequence)
                missing.Add("fractureSequence(actual source fragments visible, then all transient pieces settled/faded)");
            // Target matching is listed only for runs whose first still came from the fixed
            // camera.
            if (c.frames.Count > 0 && c.frames[0].camera == "fixed-target" && !c.framesTargetMatched)
                missing.Add("framesTargetMatched");
            return string.Join(",", missing);
        }

        IEnumerator Ready()
        {
            // Wall-clock start of the wait; the 20 s limit is separate from the cell budget.
            float wait = Time.realtimeSinceStartup;
            while (true)
            {
                // A finished match cannot reach the next objective, so waiting stops with an
                // error.
                Require(!duel.IsFinished, "match finished before objective");
                Require(Time.realtimeSinceStartup - wait < 20f, "turn never became ready");
                // Waits a frame at a time while the turn is not ready or terrain is still falling.
                if (!duel.TurnReady || (duel.LayeredModel != null && duel.LayeredModel.FallingCount > 0))
                {
                    yield return null;
                    continue;
                }
                // Hands input to the active owner, then waits two frames for it to take effect.
                duel.SelectInputOwner(duel.ActiveOwner);
                yield return null;
                yield return null;
                // Stops waiting only when the unit can act and nothing is falling; otherwise the
                // checks repeat.
                if (duel.CanAct && (duel.LayeredModel == null || duel.LayeredModel.FallingCount == 0)) break;
            }
        }

        // The scene's suite arena, only while it is the single active one.
        MM2ArenaSuiteArena Suite()
        {
            // Counts every enabled suite arena in the scene, so a stale second arena is caught.
            int active = 0;
            foreach (var arena in FindObjectsByType<MM2ArenaSuiteArena>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (arena.isActiveAndEnabled) active++;
            var suite = scene.Suite;
            // Null unless the scene's suite is active and the only one; callers treat null as
            // failure.
            if (suite == null || !suite.isActiveAndEnabled || active != 1) return null;
            return suite;
        }

        IEnumerator Exercise(string world, string layout, MM2TerrainKind kind)
        {
            // Stored as "" on success so JSON shows an empty string rather than null.
            current.preflight = Preflight(current.cellId) ?? "";
            Require(current.preflight.Length == 0, "preflight: " + current.preflight);
            // Standard terrain is selected before the arena, then the cell's kind; the arena is
            // picked again if the terrain change moved it.
            menu.SelectTerrain(MM2TerrainKind.Standard);
            Require(menu.SelectArena(world), "Arena selection refused: " + world);
            if (kind != MM2TerrainKind.Standard) menu.SelectTerrain(kind);
            if (menu.SelectedArenaId != world) menu.SelectArena(world);
            current.menuArena = menu.SelectedArenaId;
            current.menuTerrain = menu.SelectedTerrain.ToString();
            // Both menu values must match the cell before a match starts.
            Require(menu.SelectedArenaId == world && menu.SelectedTerrain == kind,
                "Runtime selection is not this cell (menu " + menu.SelectedArenaId + "/" + menu.SelectedTerrain
                + "); not integrated");
            // Two units per side with two human owners, matching the 2v2 check below.
            menu.ConfigureMatch(2, 2);
            // Starts through the menu's public entry, the same path a player uses.
            Require(menu.StartPair(), "public entry failed for " + current.cellId);
            // Nested IEnumerator: All's stack runs it before Exercise continues.
            yield return Ready();
            current.sceneArena = scene.ArenaId;
            current.sceneTerrain = scene.LoadedTerrain.ToString();
            // The scene, the menu and the cell id rebuilt from world and kind must all agree.
            current.selectionExact = scene.ArenaId == world && menu.SelectedTerrain == kind
                && scene.LoadedTerrain == kind && MM2TerrainSelection.CellId(world, kind) == current.cellId;
            var suite = Suite();
            var model = duel.LayeredModel;
            // Without a single active suite arena the cell fails here.
            Require(suite != null, "No active MM2ArenaSuiteArena for " + current.cellId);
            current.suiteCellId = suite.CellId;
            current.suiteActive = suite.CellId == current.cellId;
            Require(current.suiteActive, "Active suite cell " + suite.CellId + " is not " + current.cellId);
            Require(model != null, "MM2Duel has no layered collision model");
            // Parity means the duel collides against the very model the suite arena owns, not a
            // copy.
            current.collisionParity = ReferenceEquals(model, suite.Model);
            current.columns = model.Columns;
            current.rows = model.Rows;
            current.cellSize = model.CellSize;
            current.bottomY = model.BottomY;
            current.worldWidth = model.WorldWidth;
            float scale = MM2ArenaSuiteData.PlayScaleFor(current.cellId);
            // Grid must be 768 × 416 with cell size and bottom at the contract values scaled by
            // the cell's play scale, within 1e-6 and 1e-5.
            current.modelGeometryExact = model.Columns == SuiteColumns && model.Rows == SuiteRows
                && Mathf.Abs(model.CellSize - MM2ArenaSuiteData.ContractCellSize * scale) < 1e-6f
                && Mathf.Abs(model.BottomY - MM2ArenaSuiteData.PlayY(MM2ArenaSuiteData.ContractBottomY, scale)) < 1e-5f;
            // Four units with two humans confirm the 2v2 configured above.
            Require(duel.UnitCount == 4 && duel.HumanCount == 2, "public 2v2 missing");
            var data = suite.Data;
            Require(data != null, "suite has no registration data");
            current.targetSha256 = data.targetSha256;
            current.registrationLayout = data.layout;
            current.registrationArena = data.arenaId;
            current.imageWidth = data.width;
            current.imageHeight = data.height;
            current.viewHeight = data.viewHeight;
            // The registration must name this exact cell, world and layout.
            Require(data.cellId == current.cellId && data.arenaId == world && data.layout == layout,
                "registration names " + data.cellId);
            current.appliedSpacing = MM2Spacing.Active.ToString();
            current.requestedSpacing = MM2Spacing.Requested.ToString();
            // Expected view height at the run spacing, from the registration's own image size.
            float expected = ExpectedViewHeight(current.cellId, RunSpacing, data.width, data.height);
            Require(MM2Spacing.Active == RunSpacing && Mathf.Abs(current.viewHeight - expected) < 0.001f,
                "spacing changed during proof: loaded " + MM2Spacing.Active + " (viewHeight "
                + current.viewHeight.ToString("F3") + "), expected " + RunSpacing + " (" + expected.ToString("F3") + ")");
            // Targets are rebuilt per cell; a cell with none makes Choose skip target scoring.
            targets.Clear();
            if (data.targets != null)
                foreach (var target in data.targets)
                    targets.Add(new Vector2(target.x, target.y));
            current.registeredTargets = targets.Count;
            // Intact count, revision and hash are the baseline the rematch must restore.
            current.intactCells = model.CellCount;
            current.initialRevision = model.Revision;
            current.intactHash = Hash(model);
            // Initial feet positions are kept to compare against the rematch spawns.
            var initial = Units(current.initialUnits);
            // Every spawn must stand grounded on solid support before any shot.
            foreach (var unit in current.initialUnits)
                Require(unit.supported && unit.grounded, "spawn " + unit.unit + " unsupported at " + unit.feet);
            yield return Capture("initial", false);

            // Largest falling count seen across both shots; any falling terrain counts as breakup.
            int falling = 0;
            // Shots 0 and 1 get the tags "shot1" and "shot2", which supply the required impact and
            // breakup stages.
            for (int shot = 0; shot < 2; shot++)
            {
                yield return Ready();
                var record = new ShotRecord { shot = shot };
                yield return Shot(record, shot, false);
                current.shots.Add(record);
                falling = Mathf.Max(falling, record.fallingPeak);
            }
            // Recorded for the report; success does not depend on it.
            current.breakupObserved = falling > 0;
            // Waits for a settled, ready turn before measuring the aftermath.
            yield return Ready();
            current.cellsAfterShots = model.CellCount;
            current.removedCells = model.RemovedCells;
            current.settledChunks = model.SettledChunks;
            current.fallingAtEnd = model.FallingCount;
            current.afterHash = Hash(model);
            Units(current.settledUnits);
            current.unsupportedCarriers = 0;
            // A living unit counts as unsupported when ungrounded or failing ClassifySupport.
            foreach (var unit in current.settledUnits)
                if (unit.living && (!unit.grounded || !unit.supported)) current.unsupportedCarriers++;
            // Also requires that nothing is still falling.
            current.noUnsupported = current.unsupportedCarriers == 0 && model.FallingCount == 0;
            current.centerOverhangCarriers = 0;
            foreach (var unit in current.settledUnits)
                if (unit.living && unit.centerOverhang) current.centerOverhangCarriers++;
            // Both shots must make real contact and remove at least one cell.
            current.hitDestructible = current.shots.Count == 2
                && current.shots[0].realContact && current.shots[1].realContact
                && current.shots[0].removedDelta > 0 && current.shots[1].removedDelta > 0;
            current.continuousCollisions = current.shots.TrueForAll(s => s.continuousOk && s.launchParity && s.removalParity);
            current.turnConsistent = current.shots.TrueForAll(s => s.turnAdvanced && s.turnToOpponent && s.sameMatch);
            current.finalRevision = model.Revision;
            yield return Capture("settled", false);

            // Lower bays: only the matched two-level cells require them.
            current.lowerBaysRequired = current.cellId == "lunar-turquoise--matched-two-levels"
                || current.cellId == "lunar-purple--matched-two-levels";
            // Only two cells run lower-bay shots.
            if (current.lowerBaysRequired)
            {
                for (int shot = 0; shot < 2; shot++)
                {
                    yield return Ready();
                    // Units 1 then 3 must hold the turn, one per side.
                    Require(duel.ActivePlayer == shot * 2 + 1, "lower bay turn did not reach its carrier");
                    yield return Capture("lower-bay-" + shot + "-before", false);
                    var record = new ShotRecord { shot = shot + 2 };
                    // Index 2 and 3 give the tags "lower-bay-shot-1" and "lower-bay-shot-2"; the
                    // replay flag skips the launch still, and bayClip still records a clip.
                    yield return Shot(record, shot + 2, true, true);
                    current.lowerBayShots.Add(record);
                    yield return Capture("lower-bay-" + shot + "-after", false);
                }
                // Both bay shots must break terrain with clean flight and pass the turn, with the
                // shooter alive, and both clips must be complete.
                current.lowerBaysVerified = current.lowerBayShots.Count == 2
                    && current.lowerBayShots.TrueForAll(s => s.realContact && s.removedDelta > 0 && s.continuousOk
                        && s.turnToOpponent && s.shooterSurvived)
                    && current.lowerBayClips.Count == 2
                    && current.lowerBayClips.TrueForAll(c => c.impactIncluded && c.finalSettledIncluded && c.contiguousAfterImpact);
                Require(current.lowerBaysVerified, "lower bay shots did not break real terrain for both teams");
            }

            // Rematch must rebuild the same cell on the same suite model.
            menu.Rematch();
            yield return Ready();
            model = duel.LayeredModel;
            suite = Suite();
            Require(model != null && suite != null && ReferenceEquals(model, suite.Model) && suite.CellId == current.cellId,
                "rematch lost the suite cell or authority");
            current.rematchCells = model.CellCount;
            current.rematchHash = Hash(model);
            var rematch = Units(current.rematchUnits);
            bool sameFeet = true;
            // Each of the four spawns must match its initial feet within 0.001 units.
            for (int i = 0; i < 4; i++)
                sameFeet &= (rematch[i] - initial[i]).sqrMagnitude < 1e-6f;
            // The rematch counts as restored when no shots are fired, turn 1 belongs to unit 0,
            // nothing is removed or falling, and the hash and feet equal the initial ones.
            current.rematchRestored = duel.ShotsFired == 0 && duel.TurnNumber == 1 && duel.ActivePlayer == 0
                && model.FallingCount == 0 && model.RemovedCells == 0
                && current.rematchCells == current.intactCells && current.rematchHash == current.intactHash
                && sameFeet;
            yield return Capture("rematch", false);
            // Replays shot 0's aim with no stills or clip; Choose runs again on restored terrain
            // and resets firstTarget.
            var replay = new ShotRecord { shot = 0 };
            yield return Shot(replay, 0, true);
            current.replay = replay;
            var first = current.shots[0];
            // The replay must land with the same aim, impact and removal count as the first shot.
            current.rematchReplayConsistent = replay.realContact
                && Mathf.Abs(replay.angle - first.angle) < 0.0001f
                && Mathf.Abs(replay.power - first.power) < 0.0001f
                && (replay.actualImpact - first.actualImpact).sqrMagnitude < 1e-6f
                && replay.removedDelta == first.removedDelta;
            if (SpacingUiRequested)
            {
                current.spacingUiRequested = true;
                yield return SpacingUi();
            }
        }

        // Drives every spacing option through the HUD sheet: options that fit must apply with
        // matching geometry, the others must be refused without touching the match.
        IEnumerator SpacingUi()
        {
            // The HUD is looked up on the menu's object; without one the sweep records its reason
            // and stops.
            var hud = menu.GetComponent<MM2Hud>();
            if (hud == null)
            {
                current.spacingUiFailure = "no MM2Hud";
                yield break;
            }
            // The sheet is only on screen, so fixed-target renders would miss it.
            if (options.camera != CameraMode.Window)
            {
                current.spacingUiFailure = "needs " + CameraFlag + "=window to capture the HUD sheet";
                yield break;
            }
            // Restored after the sweep so later cells keep the run spacing.
            var saved = MM2Spacing.Selected;
            bool ok = true;
            yield return Ready();
            hud.OpenSpacingSheet();
            // Six frames let the sheet open before it is checked and captured.
            for (int i = 0; i < 6; i++) yield return null;
            ok &= hud.SpacingSheetOpen;
            yield return Capture("spacing-sheet", false);
            hud.CloseSpacingSheet();
            // Tries each spacing option in turn and records one entry for each.
            foreach (var option in MM2Spacing.Options)
            {
                var rec = new SpacingUiRecord
                {
                    option = option.ToString(),
                    fits = MM2Spacing.Fits(current.cellId, option),
                    expectedWorldWidth = MM2ArenaSuiteData.ContractImageSpan * MM2Spacing.ScaleFor(current.cellId, option)
                };
                current.spacingUi.Add(rec);
                // An option that does not fit must be refused, leaving the active spacing and the
                // match untouched.
                if (!rec.fits)
                {
                    var active = MM2Spacing.Active;
                    int match = duel.MatchId;
                    rec.refusedWhenRejected = !hud.ReplaySpacingForProof(option)
                        && MM2Spacing.Active == active && duel.MatchId == match;
                    rec.reason = MM2Spacing.Note(current.cellId, option);
                    ok &= rec.refusedWhenRejected;
                    continue;
                }
                // A fitting option is applied only at a ready turn, then waited on until the
                // rebuilt match is ready.
                yield return Ready();
                bool applied = hud.ReplaySpacingForProof(option);
                yield return Ready();
                rec.requested = MM2Spacing.Requested.ToString();
                rec.applied = MM2Spacing.Active.ToString();
                rec.appliedPercent = MM2Spacing.AppliedPercent(current.cellId, MM2Spacing.Active);
                // Applied means the call succeeded and the active spacing and cell are now this
                // option's.
                rec.appliedMatches = applied && MM2Spacing.Active == option && MM2Spacing.AppliedCell == current.cellId;
                var camera = duel.ArenaCamera;
                rec.orthographicSize = camera.orthographicSize;
                rec.cameraPosition = camera.transform.position;
                rec.worldWidth = duel.LayeredModel != null ? duel.LayeredModel.WorldWidth : -1f;
                // Geometry matches when the model width is within 0.001 of the expected width and
                // the same cell is still active.
                rec.geometryMatches = Mathf.Abs(rec.worldWidth - rec.expectedWorldWidth) < 0.001f
                    && Suite() != null && Suite().CellId == current.cellId;
                ok &= rec.appliedMatches && rec.geometryMatches;
                hud.OpenSpacingSheet();
                for (int i = 0; i < 6; i++) yield return null;
                // The file name uses the option's short label with "%" turned into "pct".
                yield return Capture("spacing-" + MM2Spacing.Short(option).Replace("%", "pct"), false);
                // Links this record to the still just captured.
                if (current.frames.Count > 0) rec.frame = current.frames[current.frames.Count - 1].file;
                hud.CloseSpacingSheet();
            }
            MM2Spacing.Selected = saved;
            current.spacingUiVerified = ok;
            // A failing sweep with no earlier reason gets a general message.
            if (!ok && current.spacingUiFailure.Length == 0)
                current.spacingUiFailure = "a spacing option did not apply/refuse as required (see spacingUi)";
        }

        /// <summary>
        /// One aim candidate from Choose's grid and its predicted result.
        /// </summary>
        struct Aim
        {
            /// <summary>
            /// near is the distance from impact to the nearest target, or -1 without targets; in
            /// grounding mode it is the teammate distance.
            /// </summary>
            public float angle, power, score, wind, near;
            public MM2LayeredFlight.Result hit;
            public Vector2 muzzle, velocity;
            /// <summary>
            /// Cells the impact is previewed to remove; zero until ranking fills it.
            /// </summary>
            public int removed;
        }

        /// <summary>
        /// One spacing option's outcome in the sweep, serialized in the cell result.
        /// </summary>
        [Serializable] public sealed class SpacingUiRecord
        {
            public string option; public string requested; public string applied;
            public string appliedPercent; public bool fits; public bool refusedWhenRejected;
            public bool appliedMatches; public bool geometryMatches;
            public float orthographicSize; public float worldWidth; public float expectedWorldWidth;
            public Vector3 cameraPosition; public string reason = ""; public string frame = "";
        }

        /// <summary>
        /// Value type, so copies share only the cells list.
        /// </summary>
        public struct Options
        {
            public bool requested, exit;
            public string output, cellArg;
            public CameraMode camera;
            public int width, clipWidth;
            public List<string> cells;
        }

        public enum CameraMode { Fixed, Window }

        /// <summary>
        /// Support classification of a unit's feet against terrain.
        /// </summary>
        public struct SupportVerdict
        {
            public bool supported, footContact, staticFloor, solidRemnant, centerOverhang;
            /// <summary>
            /// Left and right edges of foot contact; they stay at +∞ and -∞ when no contact is
            /// found.
            /// </summary>
            public float contactLeft, contactRight;
        }

        /// <summary>
        /// Classifies support under a unit. Supported needs grounded, a static floor within 0.001
        /// of the feet, foot contact and a solid remnant. Foot cells count as solid when they sit
        /// inside a fully occupied square now, or were authored thin in the intact layout.
        /// </summary>
        public static SupportVerdict ClassifySupport(MM2LayeredTerrain model, float x, float feet,
            bool grounded, bool[] intact = null)
        {
            var verdict = new SupportVerdict
            {
                contactLeft = float.PositiveInfinity,
                contactRight = float.NegativeInfinity
            };
            // A missing model yields all false.
            if (model == null) return verdict;
            MM2LayeredTerrain.Support support;
            // Static floor: the support found below sits at the feet within 0.001 and is not
            // moving.
            verdict.staticFloor = model.SupportBelow(x, feet, MM2LayeredBody.HalfWidth, MM2LayeredBody.Clearance, out support)
                && Mathf.Abs(support.Y - feet) <= 0.001f && !support.Moving;
            verdict.footContact = model.FootContacts(x, feet, MM2LayeredBody.HalfWidth,
                out verdict.contactLeft, out verdict.contactRight);
            if (verdict.footContact)
            {
                float cell = model.CellSize;
                // Square size in cells: 0.375 / cell size rounded down, at least 1. A 0.05 cell
                // gives 7; a 0.0625 cell gives 6.
                int step = Mathf.Max(1, Mathf.FloorToInt(0.375f / cell + 0.0001f));
                // The cell row just under the feet: feet 0 with bottom -5 and cell 0.05 gives 5 /
                // 0.05 - 1 = row 99.
                int row = Mathf.RoundToInt((feet - model.BottomY) / cell) - 1;
                int cols = model.Columns;
                bool occupied = false;
                Func<int, int, bool> hasCurrent = (ix, iy) => model.Occupied(ix, iy);
                // Intact occupancy uses flat indices ix + columns × iy and is false outside the
                // grid.
                Func<int, int, bool> hasIntact = (ix, iy) =>
                    intact != null && ix >= 0 && iy >= 0 && ix < cols && iy < model.Rows && intact[ix + cols * iy];
                // Walks cell centres across the contact span and stops once a solid remnant is
                // found.
                for (float t = verdict.contactLeft + cell * 0.5f; t < verdict.contactRight && !verdict.solidRemnant; t += cell)
                {
                    int col = Mathf.FloorToInt(t / cell);
                    if (model.Occupied(col, row))
                    {
                        occupied = true;
                        // Still inside a fully occupied square counts as solid.
                        if (InSolidSquare(hasCurrent, col, row, step)) verdict.solidRemnant = true;
                        else if (intact != null && hasIntact(col, row) && !InSolidSquare(hasIntact, col, row, step))
                            verdict.solidRemnant = true;
                    }
                }
                // Contact with no occupied cell in that row counts as solid.
                if (!occupied) verdict.solidRemnant = true;
            }
            // Overhang: feet in contact, but no terrain 0.015 under the centre.
            verdict.centerOverhang = verdict.footContact && !model.Contains(x, feet - 0.015f);
            verdict.supported = grounded && verdict.staticFloor && verdict.footContact && verdict.solidRemnant;
            return verdict;
        }

        /// <summary>
        /// True when some size × size fully occupied square contains (col, row). It tries every
        /// placement with that cell inside, size² of them: with size 7 that is 49 placements of up
        /// to 49 checks each.
        /// </summary>
        static bool InSolidSquare(Func<int, int, bool> occupied, int col, int row, int size)
        {
            for (int left = col - size + 1; left <= col; left++)
                for (int bottom = row - size + 1; bottom <= row; bottom++)
                {
                    bool solid = true;
                    for (int x = left; x < left + size && solid; x++)
                        for (int y = bottom; y < bottom + size && solid; y++)
                            solid = occupied(x, y);
                    if (solid) return true;
                }
            return false;
        }

        /// <summary>
        /// Intact occupancy of the last cell seen, keyed by cell id so a new cell rebuilds it.
        /// </summary>
        bool[] intactCache;
        string intactCell;

        /// <summary>
        /// The registered cells as a flat occupancy mask, or null without an active suite.
        /// </summary>
        bool[] IntactOccupancy()
        {
            var suite = Suite();
            if (suite == null || suite.Data == null) return null;
            if (intactCell == suite.CellId && intactCache != null) return intactCache;
            var data = suite.Data;
            intactCache = new bool[data.columns * data.rows];
            // Registration cells are flat indices in the same layout hasIntact reads.
            foreach (int index in data.cells) intactCache[index] = true;
            intactCell = suite.CellId;
            return intactCache;
        }

        /// <summary>
        /// Refills the list with one record per unit and returns the feet positions in unit order.
        /// </summary>
        Vector3[] Units(List<UnitRecord> into)
        {
            into.Clear();
            // Positions of all units, dead ones included, in unit index order.
            var positions = new Vector3[duel.UnitCount];
            var terrain = duel.LayeredModel;
            for (int i = 0; i < duel.UnitCount; i++)
            {
                positions[i] = duel.CarrierPosition(i);
                MM2LayeredTerrain.Support support;
                bool onCarrier = terrain.SupportBelow(positions[i].x, positions[i].y, MM2LayeredBody.HalfWidth,
                    MM2LayeredBody.Clearance, out support)
                    && Mathf.Abs(support.Y - positions[i].y) <= 0.001f && !support.Moving;
                // A floor id at or below -1000 makes the unit count as supported whatever the
                // verdict.
                int floor = duel.FloorOf(i);
                bool footContact = terrain.FootContacts(positions[i].x, positions[i].y, MM2LayeredBody.HalfWidth,
                    out var left, out var right);
                // Balanced when balance contacts exist on both sides within 0.025 of the centre
                // and the feet also touch.
                bool balanced = terrain.BalanceContacts(positions[i].x, positions[i].y, MM2LayeredBody.HalfWidth,
                    MM2LayeredBody.BalanceDrop, out var contactLeft, out var contactRight) && footContact
                    && contactLeft <= positions[i].x + 0.025f && contactRight >= positions[i].x - 0.025f;
                int contactSamples = 0;
                // Five samples across the body at -0.8 to 0.8 half-widths, each 0.015 below the
                // feet.
                for (int offset = -2; offset <= 2; offset++)
                    if (terrain.Contains(positions[i].x + offset * MM2LayeredBody.HalfWidth * 0.4f,
                        positions[i].y - 0.015f)) contactSamples++;
                var verdict = ClassifySupport(terrain, positions[i].x, positions[i].y, duel.UnitGrounded(i),
                    IntactOccupancy());
                into.Add(new UnitRecord
                {
                    unit = i,
                    side = duel.SideOf(i),
                    owner = duel.OwnerOf(i),
                    feet = positions[i],
                    health = duel.HealthOf(i),
                    living = duel.Living(i),
                    grounded = duel.UnitGrounded(i),
                    supported = verdict.supported || floor <= -1000,
                    onCarrier = !onCarrier && floor <= -1000,
                    floorId = floor,
                    supportY = support.Y,
                    footContact = verdict.footContact,
                    solidRemnant = verdict.solidRemnant,
                    centerOverhang = verdict.centerOverhang,
                    footLeft = verdict.contactLeft,
                    footRight = verdict.contactRight,
                    balancedContact = balanced,
                    braced = duel.UnitBraced(i),
                    contactLeft = contactLeft,
                    contactRight = contactRight,
                    balanceDrop = MM2LayeredBody.BalanceDrop,
                    centerContact = terrain.Contains(positions[i].x, positions[i].y - 0.015f),
                    contactSamples = contactSamples
                });
            }
            // Exercise compares these positions between initial spawn and rematch.
            return positions;
        }

        // -------------------------------------------------------------- hashing

        public static string Hash(MM2LayeredTerrain model)
        {
            // 32-bit FNV offset basis and prime, folding in each occupied cell's whole flat index
            // rather than bytes.
            uint h = 2166136261;
            int occ = 0;
            // Row-major scan, so equal occupancy always gives the same hash.
            for (int r = 0; r < model.Rows; r++)
                for (int c = 0; c < model.Columns; c++)
                {
                    if (!model.Occupied(c, r)) continue;
                    unchecked { h = (h ^ (uint)(r * model.Columns + c)) * 16777619; }
                    occ++;
                }
            // Returns eight hex digits and the occupied count, for example "…:12345".
            return h.ToString("x8") + ":" + occ;
        }

        // Deterministic aim honouring the live wind: scores every (angle, power) on the grid
        // against registered targets, unit safety and predicted terrain removal.
        Aim Choose(int shot, bool bayWall = false)
        {
            // Scores the aim grid, then ranks the best candidates by previewed terrain removal.
            // Ties keep grid order, so equal states give equal aims.
            var terrain = duel.LayeredModel;
            int shooter = duel.ActivePlayer;
            // The anchor's facing is a screen direction; ViewDirection turns it back into the
            // world direction the flight uses when the pass-and-play view is mirrored.
            duel.TryDragAnchor(out _, out _, out int facing);
            // Facing comes from the drag anchor only; its other outputs are discarded.
            facing = duel.ViewDirection(facing);
            var origins = new Vector2[duel.UnitCount];
            for (int i = 0; i < origins.Length; i++)
                origins[i] = duel.Living(i) ? (Vector2)duel.CarrierPosition(i) : new Vector2(-10000, -10000);
            var origin = (Vector2)duel.CarrierPosition(shooter);
            var candidates = new List<Aim>();
            var owners = new List<int>();
            // Normal grid: 13 angles (15–75) × 15 powers (30–100) = 195 candidates; bay-wall grid:
            // 14 × 19 = 266.
            for (int a = bayWall ? 10 : 15; a <= 75; a += 5)
                for (int p = bayWall ? 10 : 30; p <= 100; p += 5)
                {
                    var muzzle = MM2LayeredFlight.Muzzle(terrain, origin, a, facing);
                    var velocity = MM2Ballistics.Launch(a, p, facing);
                    var hit = MM2LayeredFlight.Trace(terrain, muzzle, velocity,
                        duel.Wind, origins, shooter, 0);
                    // Misses and unit hits are dropped. Bay-wall shots also need a steep face
                    // between 0.25 above the feet and clearance plus 0.5. Base score is capped
                    // distance × 4 (at most 64), minus 500 for flights under 0.15 s.
                    if (!hit.Contact || hit.Unit >= 0) continue;
                    // Bay wall shots must hit a steep face between the shooter's feet and head height.
                    if (bayWall && (Mathf.Abs(hit.TerrainHit.NormalX) < 0.5f
                        || hit.Point.y < origin.y + 0.25f || hit.Point.y > origin.y + MM2LayeredBody.Clearance + 0.5f))
                        continue;
                    // Prefer impacts away from the shooter and near the registered targets;
                    // never a very short flight.
                    float score = Mathf.Min(Mathf.Abs(hit.Point.x - origin.x), 16f) * 4f
                        - (hit.Time < 0.15f ? 500f : 0f);

                    // Nearest target distance costs 60 per unit: an impact 2 units away scores
                    // -120.
                    float near = -1f;
                    int which = -1;
                    if (targets.Count > 0)
                    {
                        near = float.PositiveInfinity;
                        for (int i = 0; i < targets.Count; i++)
                        {
                            float dist = Vector2.Distance(hit.Point, targets[i]);
                            if (dist < near) { near = dist; which = i; }
                        }
                        score -= near * 60f;
                        // Shot 1 loses 400 for reusing shot 0's target when more than one target
                        // exists.
                        if (shot == 1 && which == firstTarget && targets.Count > 1) score -= 400f;
                    }
                    if (GroundingRequested)
                    {
                        // Units 1 and 3 are the teammates for sides 0 and 1; grounding replaces
                        // the whole score with -120 × distance.
                        int sameTeam = duel.SideOf(shooter) * 2 + 1;
                        near = Vector2.Distance(hit.Point, origins[sameTeam]);
                        score = -near * 120f;
                    }
                    for (int i = 0; i < origins.Length; i++)
                    {
                        if (!duel.Living(i)) continue;
                        float damage = MM2Ballistics.SplashDamage(
                            Vector2.Distance(hit.Point, MM2BodyGeometry.Center(origins[i])), false);
                        // A lethal splash on any living unit, shooter included, costs 100000;
                        // otherwise twice the damage.
                        score -= damage >= duel.HealthOf(i) ? 100000f : damage * 2f;
                    }
                    candidates.Add(new Aim { angle = a, power = p, score = score, wind = duel.Wind,
                        hit = hit, muzzle = muzzle, velocity = velocity,
                        near = near });
                    owners.Add(which);
                }

            var order = new List<int>();
            for (int k = 0; k < candidates.Count; k++) order.Add(k);
            // Highest score first, ties by candidate index, so the result is deterministic.
            order.Sort((x, y) =>
            {
                int c = candidates[y].score.CompareTo(candidates[x].score);
                return c == 0 ? x.CompareTo(y) : c;
            });
            var chosen = new Aim { score = float.NegativeInfinity };
            chosenTarget = -1;
            // Checks the top twelve, and beyond them only until one candidate with positive
            // removal is found.
            for (int k = 0; k < order.Count && (k < 12 || float.IsNegativeInfinity(chosen.score)); k++)
            {
                var candidate = candidates[order[k]];
                var loss = terrain.PreviewSupportLoss(candidate.hit.TerrainHit,
                    candidate.hit.Point.x, candidate.hit.Point.y, 0.9f);
                // Candidates that preview no removal are skipped; they cannot prove destructible
                // contact.
                if (loss.Removed <= 0) continue;
                candidate.removed = loss.Removed;
                // Adds 0.25 per previewed removed cell.
                candidate.score += loss.Removed * 0.25f;
                for (int i = 0; i < origins.Length && !GroundingRequested; i++)
                {
                    // Units further in x than crater radius + half width + 1 cannot be detached
                    // and are skipped.
                    if (!duel.Living(i)
                        || Mathf.Abs(origins[i].x - candidate.hit.Point.x)
                            >= 2.0463383f + MM2LayeredBody.HalfWidth + 1f)
                        continue;
                    // Detaching a nearby unit's support costs 200.
                    if (terrain.PreviewSupportLoss(candidate.hit.TerrainHit,
                        origins[i].x, origins[i].y, MM2LayeredBody.HalfWidth).Detached)
                        candidate.score -= 200f;
                }
                if (candidate.score > chosen.score)
                {
                    chosen = candidate;
                    chosenTarget = owners[order[k]];
                }
            }
            // Only shot index 0 records its target, so shot 1 and the replay see it.
            if (shot == 0) firstTarget = chosenTarget;
            // A score of -∞ means no candidate qualified; Shot fails on it.
            return chosen;
        }

        // -------------------------------------------------------------- aiming

        IEnumerator Shot(ShotRecord record, int index, bool replay, bool bayClip = false)
        {
            // Fires one chosen shot and steps frame by frame until it settles, capturing stills
            // and clip frames as it goes. It records aim, launch, removal and turn checks in
            // record. The replay flag skips stills, and clips are recorded unless this is a plain
            // replay.
            var terrain = duel.LayeredModel;
            int match = duel.MatchId;
            record.shooter = duel.ActivePlayer;
            record.shooterSide = duel.SideOf(record.shooter);
            record.turnBefore = duel.TurnNumber;
            record.shooterHealthBefore = duel.HealthOf(record.shooter);
            record.windLevel = duel.WindLevel;
            record.wind = duel.Wind;
            // Choose reads the live wind, so the aim fits the current turn.
            var aim = Choose(index, bayClip);
            // Aim search can be slow, so the budget is checked right after it.
            Budget();
            Require(!float.IsNegativeInfinity(aim.score), "no deterministic aim reaches destructible terrain from unit "
                + record.shooter);
            record.angle = aim.angle;
            record.power = aim.power;
            record.muzzle = aim.muzzle;
            record.velocity = aim.velocity;
            record.predictedTerrain = true;
            record.predictedImpact = aim.hit.Point;
            record.predictedTime = aim.hit.Time;
            record.predictedRemoved = aim.removed;
            record.hitNormal = new Vector2(aim.hit.TerrainHit.NormalX, aim.hit.TerrainHit.NormalY);
            record.projectileRadius = MM2Ballistics.ProjectileRadius;
            record.craterRadius = 2.0463383f;
            record.craterDepth = 1.0231692f;
            // Counts flight samples inside terrain before contact; zero is part of continuousOk.
            record.insideSamplesBeforeContact = InsideBeforeContact(terrain, aim);

            duel.SetAim(aim.angle, aim.power);
            record.duelMuzzle = duel.MuzzlePosition;
            record.duelVelocity = duel.LaunchVelocity;
            // The duel's muzzle and velocity must equal the predicted ones within a squared error
            // of 1e-8.
            record.launchParity = (record.duelMuzzle - aim.muzzle).sqrMagnitude < 1e-8f
                && (record.duelVelocity - aim.velocity).sqrMagnitude < 1e-8f;
            record.cellsBefore = terrain.CellCount;
            record.revisionBefore = terrain.Revision;
            int removedBefore = terrain.RemovedCells, chunksBefore = terrain.SettledChunks;
            int impactsBefore = duel.ImpactsResolved, firedBefore = duel.ShotsFired;
            // Counters taken before firing; the deltas after settling feed the parity checks.
            int crumbledBefore = terrain.CrumbledCells, lostBefore = terrain.LostCells;

            bool fired = duel.Fire();
            Require(fired, "MM2Duel.Fire refused");
            // Fire must add exactly one shot and leave it in flight.
            Require(duel.ShotsFired == firedBefore + 1 && duel.IsFlying, "Fire did not create a live shot");
            // Tags: "shot1"/"shot2" for normal shots, "rematch-replay" for the replay,
            // "lower-bay-shot-1"/"-2" for bays.
            string tag = bayClip ? "lower-bay-shot-" + (index - 1) : replay ? "rematch-replay" : "shot" + (index + 1);
            // Frame offsets from here, divided by SimFps, give simulated shot time.
            int fireFrame = Time.frameCount; float fireTime = Time.time;
            // A plain replay has no clip plan or clip; bay shots keep theirs.
            ClipPlan plan = replay && !bayClip ? null : new ClipPlan(aim.hit.Time);
            ClipShot shotClip = replay && !bayClip ? null : new ClipShot
            {
                shotId = current.cellId + "/" + tag, tag = tag, shot = index + 1,
                fireSimFrame = fireFrame, fireSimTime = fireTime, firstShotSimTime = -1f
            };
            if (shotClip != null)
            {
                if (bayClip) current.lowerBayClips.Add(shotClip);
                else current.clips.Add(shotClip);
            }
            // Launch still only for non-replay shots.
            if (!replay) yield return Capture(tag + "-launch", null);
            bool breakupCaptured = false;
            bool lateFinal = false;
            int impactAt = -1, settledAt = -1;
            while (true)
            {
                Budget();
                // Frames since fire: the first loop pass can be 0 or later.
                int f = Time.frameCount - fireFrame;
                // In flight while the projectile flies, the duel settles or terrain falls.
                bool inFlight = duel.IsFlying || duel.Phase == "Settling"
                    || terrain.FallingCount > 0;
                // Impact is the first frame the resolved-impact counter rises.
                if (impactAt < 0 && duel.ImpactsResolved > impactsBefore) impactAt = f;
                // Settled is the first frame after impact with a ready turn, nothing falling and
                // no fracture pieces.
                if (impactAt >= 0 && settledAt < 0 && duel.TurnReady
                    && terrain.FallingCount == 0 && scene.Suite.ActiveFracturePieces == 0) settledAt = f;
                // Exits once nothing is in flight and the clip needs no more frames: no plan, no
                // impact, final frame taken, late final taken, or the window ended unsettled.
                if (!inFlight && (plan == null || impactAt < 0 || plan.FinalCaptured || lateFinal
                    || (plan.Done(f, impactAt) && settledAt < 0)))
                    break;
                // Counted only while the projectile itself flies.
                if (duel.IsFlying) record.framesInFlight++;
                record.fallingPeak = Mathf.Max(record.fallingPeak, terrain.FallingCount);
                string stage = null;
                // The impact still lands on the exact impact frame.
                if (impactAt == f) { if (!replay) stage = tag + "-impact"; }
                else if (impactAt >= 0 && !breakupCaptured && !replay
                    && (terrain.FallingCount > 0 || f - impactAt >= 12))
                { breakupCaptured = true; stage = tag + "-breakup"; }
                // Null phase means no clip frame on this frame.
                string clipPhase = plan?.Phase(f, impactAt, settledAt);
                // Settling outlasted the clip window: still record one final settled frame.
                if (plan != null && clipPhase == null && !plan.FinalCaptured
                    && !lateFinal && plan.Done(f, impactAt) && settledAt >= 0)
                {
                    // One late settled frame after the window; it may break the stride.
                    clipPhase = "settled";
                    lateFinal = true;
                    shotClip.finalAfterCap = true;
                }
                var clipRequest = clipPhase == null ? null : new ClipRequest
                {
                    shot = shotClip, phase = clipPhase, framesSinceFire = f, impactAt = impactAt
                };
                // Capture waits for end of frame, then the yield below moves to the next frame, so
                // each pass is one simulated step.
                if (stage != null || clipRequest != null) yield return Capture(stage, clipRequest);
                // Yielding null advances one frame, which is exactly 1/60 s with the pinned
                // capture rate.
                yield return null;
            }
            if (shotClip != null)
            {
                shotClip.impactFramesSinceFire = impactAt;
                shotClip.settledFramesSinceFire = settledAt;
                // Impact at frame 73 gives 73 / 60 ≈ 1.217 s of shot time.
                shotClip.impactShotSimTime = impactAt < 0 ? -1f : impactAt / (float)SimFps;
                // Time from impact to the last clip frame: with impact at 73 and a last frame at
                // 241, (241 − 73) / 60 = 2.8 s.
                shotClip.postImpactSimSeconds = impactAt < 0 || shotClip.frames == 0
                    ? 0f : shotClip.lastShotSimTime - shotClip.impactShotSimTime;
                bool contiguous = true;
                int prev = -1;
                // Scans all clip frames of the cell, keeping only this shot's post-impact frames.
                foreach (var clipFrame in current.clipFrames)
                {
                    // After impact every clip frame must follow the stride; only a late final
                    // settled frame may break it.
                    if (clipFrame.shotId != shotClip.shotId) continue;
                    if (clipFrame.framesSinceImpact < 0) continue;
                    // Post-impact frames must be exactly two frames apart.
                    if (prev >= 0 && clipFrame.framesSinceImpact - prev != ClipPlan.Stride)
                    {
                        // Only the late final frame of a shot that ran past the window may break
                        // the stride.
                        if (!clipFrame.final || !shotClip.finalAfterCap) contiguous = false;
                    }
                    prev = clipFrame.framesSinceImpact;
                }
                // At least one post-impact frame is also needed.
                shotClip.contiguousAfterImpact = contiguous && prev >= 0;
            }
            // Real contact means exactly one impact resolved for this shot.
            record.realContact = duel.ImpactsResolved == impactsBefore + 1;
            record.shooterHealthAfter = duel.HealthOf(record.shooter);
            record.shooterSurvived = duel.Living(record.shooter);
            record.actualImpact = duel.LastImpact;
            // Distance between actual and predicted impact; continuousOk allows under 0.02.
            record.impactError = Vector2.Distance(duel.LastImpact, aim.hit.Point);
            record.removedDelta = terrain.RemovedCells - removedBefore;
            record.settledDelta = terrain.SettledChunks - chunksBefore;
            record.cellsAfter = terrain.CellCount;
            record.revisionAfter = terrain.Revision;
            record.crumbledDelta = terrain.CrumbledCells - crumbledBefore;
            // Removal parity example: predicted 40, crumbled 5, lost 2 means removedDelta must be
            // 47.
            record.lostDelta = terrain.LostCells - lostBefore;
            // Removal parity is tier-aware: the predicted contact set plus the recorded
            // crumble and lost tiers must account for every removed cell.
            record.removalParity = record.crumbledDelta >= 0 && record.lostDelta >= 0
                && record.removedDelta == record.predictedRemoved + record.crumbledDelta + record.lostDelta;
            record.nearestTargetDistance = aim.near;
            // Clean flight: real contact, impact within 0.02 of prediction and no sample inside
            // terrain before contact.
            record.continuousOk = record.realContact && record.impactError < 0.02f
                && record.insideSamplesBeforeContact == 0;
            // Waits for the next ready turn before checking turn order.
            yield return Ready();
            record.turnAfter = duel.TurnNumber;
            record.activeAfter = duel.ActivePlayer;
            record.activeSideAfter = duel.SideOf(duel.ActivePlayer);
            // The turn number must rise by one and pass to the other side within the same match.
            record.turnAdvanced = record.turnAfter == record.turnBefore + 1;
            record.turnToOpponent = record.activeSideAfter != record.shooterSide;
            record.sameMatch = duel.MatchId == match;
            // Failure text for the report only; cell success uses the other checks.
            if (!record.realContact) record.failure = "no real contact";
            else if (record.removedDelta <= 0) record.failure = "contact removed no destructible cells";
        }

        static int InsideBeforeContact(MM2LayeredTerrain terrain, Aim aim)
        {
            // Samples every 0.00025 s up to half a step before contact: a 1.2 s flight gives about
            // 4767 samples.
            int inside = 0;
            var radius = 0.1902353f;
            // Stopping half a frame early keeps the contact itself out of the count.
            float end = aim.hit.Time - 0.5f / SimFps;
            for (float t = 0f; t < end; t += 0.00025f)
            {
                // Positions include the aim's recorded wind, as the trace did.
                var p = MM2Ballistics.Position(aim.muzzle, aim.velocity, t, aim.wind);
                // A sample counts when its centre or any of eight rim points is inside terrain.
                if (terrain.Contains(p.x, p.y)) { inside++; continue; }
                for (int k = 0; k < 8; k++)
                {
                    // Eight rim points 45° apart.
                    float a = k * Mathf.PI * 0.25f;
                    if (terrain.Contains(p.x + Mathf.Cos(a) * radius, p.y + Mathf.Sin(a) * radius))
                    { inside++; break; }
                }
            }
            return inside;
        }

        /// <summary>
        /// Still-only capture: it passes no clip request.
        /// </summary>
        IEnumerator Capture(string stage, bool clipFrame)
            => Capture(stage, (ClipRequest)null);

        /// <summary>
        /// Captures at end of frame a still, a clip frame or both, and updates the counts and clip
        /// bookkeeping.
        /// </summary>
        IEnumerator Capture(string still, ClipRequest clip)
        {
            // End of frame, so the frame being captured has been rendered.
            yield return new WaitForEndOfFrame();
            // Stops when Finish ran during the wait.
            if (!running) yield break;
            var camera = duel.ArenaCamera;
            // Fails the cell when the duel has no arena camera.
            Require(camera, "production SceneCamera missing");
            if (still != null)
            {
            // Example still name: "lunar-polar--ridge-0003-initial.png", numbered across the whole
            // run.
            string name = current.cellId + "-" + frameCount.ToString("D4") + "-" + still + ".png";
            Debug.Log("MM2_SUITE_PROOF STAGE " + current.cellId + " " + still + " t=" + Time.realtimeSinceStartup.ToString("0.0"));
            // Grab renders or grabs the frame and fills the record.
            var record = Grab(camera, options.width, name, out var image);
            record.stage = still;
            current.frameWidth = record.width;
            current.frameHeight = record.height;
            // WritePng frees the image once written or queued.
            WritePng(image, name);
            frameCount++;
            manifest.frames++;
            current.frames.Add(record);
            }
            if (clip != null)
            {
                var shot = clip.shot;
                int index = shot.frames;
                // Clip names carry the cell, tag, three-digit index and phase, under "clip/".
                string relative = "clip/" + current.cellId + "-" + shot.tag + "-" + index.ToString("D3") + "-"
                    + clip.phase + ".png";
                FrameRecord record;
                Texture2D image = null;
                // NoClips: bookkeeping only, no grab, no encode and no file.
                if (NoClips)
                {
                    // Builds the same parity fields without rendering; targetMatched is set true
                    // so skipped renders do not fail.
                    record = new FrameRecord
                    {
                        revision = duel.LayeredModel != null ? duel.LayeredModel.Revision : -1,
                        rendererRevision = scene.Suite ? scene.Suite.SyncedRevision : -1,
                        debris = scene.Suite ? scene.Suite.ActiveDebris : 0,
                        fracturePieces = scene.Suite ? scene.Suite.ActiveFracturePieces : 0,
                        falling = duel.LayeredModel != null ? duel.LayeredModel.FallingCount : 0
                    };
                    record.renderParity = scene.Suite
                        && scene.Suite.Model == duel.LayeredModel
                        && record.rendererRevision == record.revision;
                    record.targetMatched = true;
                    // Empty path: no file and no concat entry.
                    relative = "";
                }
                else
                    record = Grab(camera, options.clipWidth, relative, out image);
                // Shot time comes from the frame offset, not Time.time.
                float shotTime = clip.framesSinceFire / (float)SimFps; // simulated, never wall time
                var clipFrame = new ClipFrame
                {
                    file = relative,
                    shotId = shot.shotId,
                    phase = clip.phase,
                    shot = shot.shot,
                    index = index,
                    simFrame = Time.frameCount,
                    framesSinceFire = clip.framesSinceFire,
                    framesSinceImpact = clip.impactAt < 0 ? -1 : clip.framesSinceFire - clip.impactAt,
                    width = record.width,
                    height = record.height,
                    revision = record.revision,
                    rendererRevision = record.rendererRevision,
                    falling = record.falling,
                    debris = record.debris,
                    fracturePieces = record.fracturePieces,
                    simTime = Time.time,
                    shotSimTime = shotTime,
                    wallSeconds = Time.realtimeSinceStartup - cellStarted,
                    renderParity = record.renderParity,
                    targetMatched = record.targetMatched,
                    final = clip.phase == "settled"
                };
                // Only rendered frames are written and counted.
                if (image != null)
                {
                    WritePng(image, relative);
                    manifest.frames++;
                    current.clip.Add(relative);
                }
                current.clipFrames.Add(clipFrame);
                shot.frames++;
                // File names only, since the concat list lives in the same clip folder.
                if (relative.Length > 0) shot.files.Add(Path.GetFileName(relative));
                shot.shotSimTimes.Add(shotTime);
                if (shot.firstShotSimTime < 0f) shot.firstShotSimTime = shotTime;
                shot.lastShotSimTime = shotTime;
                // Impact and final flags feed clipsComplete.
                if (clip.phase == "impact") shot.impactIncluded = true;
                if (clipFrame.final) shot.finalSettledIncluded = true;
            }
        }

        /// <summary>
        /// Produces one frame with its record. Fixed mode renders a normalized view at the cell's
        /// image aspect; window mode copies the screen at its native size.
        /// </summary>
        FrameRecord Grab(Camera camera, int width, string name, out Texture2D image)
        {
            // The record is filled from duel, model and suite state before rendering.
            var record = new FrameRecord
            {
                file = name, shots = duel.ShotsFired, impacts = duel.ImpactsResolved,
                turn = duel.TurnNumber, time = Time.time,
                revision = duel.LayeredModel.Revision, cells = duel.LayeredModel.CellCount,
                falling = duel.LayeredModel.FallingCount,
                rendererRevision = scene.Suite ? scene.Suite.SyncedRevision : -1,
                debris = scene.Suite ? scene.Suite.ActiveDebris : 0,
                fracturePieces = scene.Suite ? scene.Suite.ActiveFracturePieces : 0,
                expectedAspect = current.imageWidth / (float)current.imageHeight,
                expectedOrthographicSize = current.viewHeight * 0.5f
            };
            int height;
            // Fixed mode height follows the cell's image aspect at the requested width.
            if (options.camera == CameraMode.Fixed)
            {
                // A pinned, normalized virtual capture at the requested width.
                height = HeightFor(width, current.imageWidth, current.imageHeight);
                image = RenderFixed(camera, width, height, record);
            }
            else
            {
                // Window mode ignores the requested width.
                width = Screen.width;
                height = Screen.height;
                var target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
                target.Create();
                // Copies the final screen image, overlays included, into the render texture.
                ScreenCapture.CaptureScreenshotIntoRenderTexture(target);
                // Flipped when the platform's texture origin is at the top.
                image = Read(target, width, height, flip: true);
                target.Release();
                Destroy(target);
                record.camera = "window";
                record.cameraPosition = camera.transform.position;
                record.cameraRotation = camera.transform.rotation;
                record.orthographicSize = camera.orthographicSize;
                record.aspect = camera.aspect;
                record.viewCenter = ViewCenter(camera);
                record.targetMatched = false; // native window screenshot, not a normalized fixed target
            }
            // Parity: the suite renders the duel's model and its synced revision equals the model
            // revision.
            record.renderParity = scene.Suite && scene.Suite.Model == duel.LayeredModel
                && record.rendererRevision == record.revision;
            record.width = width;
            record.height = height;
            return record;
        }

        void WritePng(Texture2D image, string relative)
        {
            // Relative names resolve under the output root, clip frames into "clip/".
            string path = Path.Combine(options.output, relative);
            // The first frame compares the synchronous encoder with the worker-thread encoder;
            // only byte-identical output enables asynchronous writes for later frames.
            try
            {
                // On the first frame both encoders run; the sync bytes are written and async is
                // used afterwards only if the bytes match exactly.
                if (!encodeChecked)
                {
                    encodeChecked = true;
                    byte[] synchronous = image.EncodeToPNG();
                    byte[] parallel = null;
                    string why = "bytes differ";
                    try
                    {
                        parallel = ImageConversion.EncodeArrayToPNG(image.GetRawTextureData(), image.graphicsFormat,
                            (uint)image.width, (uint)image.height);
                    }
                    catch (Exception error) { why = error.GetType().Name + ": " + error.Message; }
                    // Byte-by-byte equality decides async use for the rest of the run.
                    asyncEncode = parallel != null && synchronous.Length == parallel.Length
                        && ((IStructuralEquatable)synchronous).Equals(parallel, System.Collections.StructuralComparisons.StructuralEqualityComparer);
                    manifest.asyncEncodeParity = asyncEncode;
                    manifest.pngEncoding = asyncEncode
                        ? "ReadPixels main thread + EncodeArrayToPNG worker threads (byte-identical to EncodeToPNG on first frame)"
                        : "sync EncodeToPNG (async parity failed: " + why + ")";
                    File.WriteAllBytes(path, synchronous);
                    return;
                }
                // Without parity every frame is encoded on the main thread.
                if (!asyncEncode)
                {
                    File.WriteAllBytes(path, image.EncodeToPNG());
                    return;
                }
                // Raw pixels are taken before the image is destroyed in finally.
                byte[] snapshot = image.GetRawTextureData();
                var format = image.graphicsFormat;
                uint width = (uint)image.width, height = (uint)image.height;
                // Waits while pending raw bytes would pass 384 MiB; a lone frame always proceeds.
                while (Interlocked.Read(ref pendingBytes) + snapshot.Length > MaxPendingPngBytes
                    && Volatile.Read(ref pendingWrites) > 0)
                    System.Threading.Thread.Sleep(1);
                // Counters rise before queuing, so DrainWrites cannot miss the work.
                Interlocked.Increment(ref pendingWrites);
                Interlocked.Add(ref pendingBytes, snapshot.Length);
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        File.WriteAllBytes(path, ImageConversion.EncodeArrayToPNG(snapshot, format, width, height));
                    }
                    catch (Exception error)
                    {
                        // Keeps only the first write error; DrainWrites reports it.
                        lock (writeLock) { if (writeError == null) writeError = relative + ": " + error.Message; }
                    }
                    finally
                    {
                        // Counters fall on success and failure alike.
                        Interlocked.Add(ref pendingBytes, -snapshot.Length);
                        Interlocked.Decrement(ref pendingWrites);
                    }
                });
            }
            finally { Destroy(image); }
        }

        // Raw snapshots still waiting for a worker encode may not exceed 384 MiB.
        public const long MaxPendingPngBytes = 384L * 1024L * 1024L;
        /// <summary>
        /// Set by the first frame's parity test and kept for the whole run.
        /// </summary>
        bool encodeChecked, asyncEncode;
        /// <summary>
        /// Queued writes not yet finished, changed only with Interlocked.
        /// </summary>
        int pendingWrites;
        /// <summary>
        /// Raw bytes held by queued writes.
        /// </summary>
        long pendingBytes;
        /// <summary>
        /// First worker error, guarded by writeLock.
        /// </summary>
        string writeError;
        readonly object writeLock = new object();

        // Waits for every pending write; returns the first write error, or null.
        string DrainWrites()
        {
            while (Volatile.Read(ref pendingWrites) > 0) System.Threading.Thread.Sleep(1);
            // Returns and clears the error so the next cell starts fresh.
            lock (writeLock) { var e = writeError; writeError = null; return e; }
        }

        // One ffconcat list per shot: each duration is the simulated time to the next frame,
        // so MP4 timing follows simulated seconds rather than encoder fps.
        public static string ConcatList(IList<string> files, IList<float> shotSimTimes, float lastDuration)
        {
            // Each frame lasts until the next frame's shot time, the last one for lastDuration.
            // Times 0, 0.0333 and 0.0667 with 1/30 last give 0.0333 each. The last file is
            // repeated so its duration is applied.
            var sb = new System.Text.StringBuilder("ffconcat version 1.0\n");
            for (int i = 0; i < files.Count; i++)
            {
                float duration = i + 1 < shotSimTimes.Count ? shotSimTimes[i + 1] - shotSimTimes[i] : lastDuration;
                // Single quotes are escaped as '\'' inside quoted names.
                sb.Append("file '").Append(files[i].Replace("'", "'\\''"))
                    .Append("'\nduration ").Append(duration.ToString("0.######", CultureInfo.InvariantCulture)).Append('\n');
            }
            if (files.Count > 0) sb.Append("file '").Append(files[files.Count - 1].Replace("'", "'\\''")).Append("'\n");
            return sb.ToString();
        }
        void WriteConcat(ClipShot shot)
        {
            // No concat list for a clip without frames.
            if (shot.frames == 0) return;
            shot.concatFile = "clip/" + current.cellId + "-" + shot.tag + ".ffconcat";
            // The last frame lasts one clip-grid step, 1/30 s.
            File.WriteAllText(Path.Combine(options.output, shot.concatFile), ConcatList(shot.files, shot.shotSimTimes, 1f / ClipPlan.Fps));
            // Reproduction documentation only: the matching ffmpeg one-liner, never executed.
            shot.encodeCommand = "cd clip && ffmpeg -f concat -safe 0 -i '" + Path.GetFileName(shot.concatFile)
                + "' -fps_mode vfr -pix_fmt yuv420p -c:v libx264 '" + current.cellId + "-" + shot.tag
                + ".mp4'   # timing = simulated seconds; " + shot.frames + " frames, " + shot.fps + " fps grid";
        }

        /// <summary>
        /// Renders the camera off-screen to a fixed target centred on the frame centre, then puts
        /// back every camera setting it changed.
        /// </summary>
        Texture2D RenderFixed(Camera camera, int width, int height, FrameRecord record)
        {
            var transform = camera.transform;
            var savedPosition = transform.position;
            var savedRect = camera.rect;
            var savedSize = camera.orthographicSize;
            var savedAspect = camera.aspect;
            var savedTarget = camera.targetTexture;
            var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            target.Create();
            try
            {
                // Absolute position on the authored plane, centred on the frame centre.
                var forward = transform.forward;
                // Distance along the view ray to the z = 0 plane: a camera at z = -10 looking
                // straight along +z gives 10.
                float distance = Mathf.Abs(forward.z) > 0.00001f ? -savedPosition.z / forward.z : 0f;
                var hit = savedPosition + forward * distance;
                var center = FrameCenter;
                // Shifts only x and y so the ray meets the plane at the frame centre.
                transform.position = savedPosition + new Vector3(center.x - hit.x, center.y - hit.y, 0f);
                camera.rect = new Rect(0f, 0f, 1f, 1f);
                // Orthographic size is half the view height, with the cell's image aspect.
                camera.orthographicSize = record.expectedOrthographicSize;
                camera.aspect = record.expectedAspect;
                // A single-camera render request into the render texture, leaving the screen
                // alone.
                RenderPipeline.SubmitRenderRequest(camera,
                    new UniversalRenderPipeline.SingleCameraRequest { destination = target });
                record.camera = "fixed-target";
                record.cameraPosition = transform.position;
                record.cameraRotation = transform.rotation;
                record.orthographicSize = camera.orthographicSize;
                record.aspect = camera.aspect;
                record.viewCenter = ViewCenter(camera);
                // Matched when orthographic, centred within 0.01 and at the expected size.
                record.targetMatched = camera.orthographic
                    && (record.viewCenter - center).sqrMagnitude < 0.0001f
                    && Mathf.Abs(camera.orthographicSize - record.expectedOrthographicSize) < 0.0001f;
                return Read(target, width, height, flip: false);
            }
            finally
            {
                // Runs even after a failure, so the live camera is always restored.
                transform.position = savedPosition;
                camera.rect = savedRect;
                camera.orthographicSize = savedSize;
                camera.aspect = savedAspect;
                camera.targetTexture = savedTarget;
                target.Release();
                Destroy(target);
            }
        }

        static Vector2 ViewCenter(Camera camera)
        {
            var transform = camera.transform;
            var forward = transform.forward;
            // A ray parallel to the plane falls back to the camera position.
            float distance = Mathf.Abs(forward.z) > 0.00001f ? -transform.position.z / forward.z : 0f;
            var point = transform.position + forward * distance;
            return new Vector2(point.x, point.y);
        }

        static Texture2D Read(RenderTexture target, int width, int height, bool flip)
        {
            // The active render texture is restored after the readback.
            var previous = RenderTexture.active;
            RenderTexture.active = target;
            // RGB24 with no mipmaps; PNGs have no alpha.
            var image = new Texture2D(width, height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            if (flip && SystemInfo.graphicsUVStartsAtTop)
            {
                var pixels = image.GetPixels32();
                var buffer = new Color32[width];
                // Swaps row pairs from the edges inward; an odd middle row stays put.
                for (int bottom = 0; bottom < height / 2; bottom++)
                {
                    Array.Copy(pixels, bottom * width, buffer, 0, width);
                    Array.Copy(pixels, (height - 1 - bottom) * width, pixels, bottom * width, width);
                    Array.Copy(buffer, 0, pixels, (height - 1 - bottom) * width, width);
                }
                image.SetPixels32(pixels);
                image.Apply();
            }
            return image;
        }



        void StartupFailure()
        {
            // Ends startup: the manifest marks every requested cell not exercised, preferences are
            // restored and the process can quit with 1.
            finished = true;
            Application.logMessageReceived -= CaptureStartupError;
            manifest.boot = boot;
            manifest.originalPreferences = original;
            manifest.requested = options.cells; manifest.requestedCells = options.cells.Count;
            manifest.commandLine = string.Join(" ", MM2LaunchArgs.All);
            manifest.unityVersion = Application.unityVersion;
            manifest.platform = Application.platform.ToString();
            // The reason adds the first startup error and any boot failure.
            manifest.failure = "startup: MM2Menu/MM2Duel not ready on Main within " + StartupBudget + " s"
                + (boot.startupErrors.Count > 0 ? "; first error: " + boot.startupErrors[0] : "")
                + (boot.failure.Length > 0 ? "; boot: " + boot.failure : "");
            foreach (var id in options.cells)
                manifest.cells.Add(new CellResult { cellId = id, failure = "not exercised: " + manifest.failure });
            // Restored before the manifest write, so the result is reported.
            manifest.preferencesRestored = RestorePreferences();
            manifest.seconds = Time.realtimeSinceStartup;
            try { File.WriteAllText(Path.Combine(options.output, "manifest.json"), JsonUtility.ToJson(manifest, true)); }
            catch (Exception error) { Debug.LogError("MM2_SUITE_PROOF manifest: " + error.Message); }
            Debug.LogError("MM2_SUITE_PROOF FAIL " + manifest.failure + " preferencesRestored="
                + manifest.preferencesRestored + " out=" + options.output);
            if (options.exit) Application.Quit(1);
        }

        void Finish(string error)
        {
            // Runs once; later calls return.
            if (!running) return;
            running = false;
            finished = true;
            // Stops All and any capture in progress.
            StopAllCoroutines();
            // A budget error fails the current cell as well.
            if (current != null && error != null)
            {
                current.failure = error;
                current.success = false;
            }
            // Real time resumes before the match is rebuilt.
            Time.captureFramerate = savedCaptureFramerate;
            try
            {
                // Leave the player on a fresh match with their original arena and team size.
                menu.SelectTerrain(MM2TerrainKind.Standard);
                // Rebuilds a fresh match with the player's arena, terrain and team size.
                menu.SelectArena(savedArena);
                if (savedTerrain != MM2TerrainKind.Standard) menu.SelectTerrain(savedTerrain);
                menu.ConfigureMatch(2, savedPeople);
                Require(menu.StartPair(), "restore fresh match failed");
                menu.OpenMain();
            }
            catch (Exception restore) { error = error + " Restore: " + restore.Message; }
            // All queued PNGs finish before the manifest reports.
            string writeFailure = DrainWrites();
            if (writeFailure != null) error = error + " Frame write: " + writeFailure;
            manifest.preferencesRestored = RestorePreferences();
            manifest.failure = error;
            manifest.seconds = Time.realtimeSinceStartup - started;
            // Complete means no error, restored preferences and every requested cell passing.
            manifest.completed = error == null && manifest.preferencesRestored
                && manifest.passedCells == manifest.requestedCells;
            File.WriteAllText(Path.Combine(options.output, "manifest.json"), JsonUtility.ToJson(manifest, true));
            Debug.Log("MM2_SUITE_PROOF " + (manifest.completed ? "PASS" : "FAIL") + " cells " + manifest.passedCells
                + "/" + manifest.requestedCells + " nativeAccepted=false visualAccepted=false out=" + options.output);
            // Exit 0 only for a complete run.
            if (options.exit) Application.Quit(manifest.completed ? 0 : 1);
        }

        public sealed class ClipPlan
        {
            /// <summary>
            /// Clip frame rate; with 60 simulated steps per second that is one frame every 2 steps.
            /// </summary>
            public const int Fps = 30;
            public const int Stride = 2;
            /// <summary>
            /// Flight frames start 30 steps (0.5 s) before the predicted impact.
            /// </summary>
            public const int PreImpactFrames = 30;
            // First impact through 2.80 simulated seconds after it.
            public const int PostImpactFrames = 168;
            /// <summary>
            /// Clip frames stop 240 steps (4 s) after impact at the latest.
            /// </summary>
            public const int MaxAfterImpactFrames = 240;
            public const int MaxFramesPerShot = 137;
            /// <summary>
            /// Simulated frame offset from fire, at least 1.
            /// </summary>
            public readonly int PredictedImpactFrame; // frame offset from fire
            public bool FinalCaptured { get; private set; }

            /// <summary>
            /// 1.2 s predicts frame 72; 0.004 s would round to 0 and become 1.
            /// </summary>
            public ClipPlan(float predictedImpactSeconds)
            {
                // Simulated seconds times the fixed step rate, never Time.time or wall time.
                PredictedImpactFrame = Mathf.Max(1, Mathf.RoundToInt(predictedImpactSeconds * SimFps));
            }
            /// <summary>
            /// Clip phase for a frame, or null to skip it. With predicted 72 and no impact,
            /// "flight" falls on 42, 44 … 72. After impact at 73, frame 73 is "impact", then every
            /// second frame "post" until 168 steps after and settled give one "settled".
            /// </summary>
            public string Phase(int frame, int impact, int settled)
            {
                // Nothing after the final frame, and nothing at frame 0.
                if (FinalCaptured || frame < 1) return null;
                if (impact < 0) // flight: PreImpactFrames before the predicted frame
                {
                    // Flight frames sit on the stride grid counted back from the predicted frame.
                    if (frame < PredictedImpactFrame - PreImpactFrames
                        || (PredictedImpactFrame - frame) % Stride != 0) return null;
                    return "flight";
                }
                int after = frame - impact;
                // Frames after the window are skipped.
                if (after < 0 || after > MaxAfterImpactFrames) return null;
                if (after == 0) return "impact";
                if (after % Stride != 0) return null;
                // The final settled frame needs the full 2.8 s after impact and a settled frame
                // reached.
                if (after >= PostImpactFrames && settled >= 0 && frame >= settled)
                { FinalCaptured = true; return "settled"; }
                // Before settling "post", afterwards "post-settled".
                return settled < 0 || frame < settled ? "post" : "post-settled";
            }
            /// <summary>
            /// Done once the final frame exists or the window has passed.
            /// </summary>
            public bool Done(int frame, int impact)
                => impact >= 0 && (FinalCaptured || frame - impact > MaxAfterImpactFrames);
        }

        /// <summary>
        /// One shot's aim, launch, contact, removal and turn checks, serialized in the cell result.
        /// </summary>
        [Serializable] public sealed class ShotRecord
        {
            public int shot, shooter, shooterSide, turnBefore, turnAfter, activeAfter, activeSideAfter;
            public int windLevel;
            public float angle, power, wind, projectileRadius, craterRadius, craterDepth,
                predictedTime, impactError;
            public Vector2 muzzle, velocity, predictedImpact, actualImpact, hitNormal, duelMuzzle, duelVelocity;
            public bool predictedTerrain, realContact, launchParity, removalParity,
                continuousOk, turnAdvanced, turnToOpponent, sameMatch;
            public float nearestTargetDistance;
            // Where the shooter stood and whether the shot killed it.
            public float shooterHealthBefore, shooterHealthAfter;
            public bool shooterSurvived;
            public int insideSamplesBeforeContact, predictedRemoved,
                removedDelta, crumbledDelta, lostDelta, cellsBefore, cellsAfter,
                fallingPeak, settledDelta, revisionBefore, revisionAfter, framesInFlight;
            public string failure = "";
        }

        /// <summary>
        /// One captured still or clip frame's state and camera pose.
        /// </summary>
        [Serializable] public sealed class FrameRecord
        {
            public string file, stage, camera;
            public int width, height, shots, impacts, turn,
                revision, rendererRevision, cells, falling, debris, fracturePieces;
            public float time;
            public bool renderParity;
            public Vector3 cameraPosition;
            public Quaternion cameraRotation;
            public float orthographicSize, aspect, expectedOrthographicSize, expectedAspect;
            public Vector2 viewCenter;
            public bool targetMatched;
        }

        /// <summary>
        /// One unit's position, health and support checks.
        /// </summary>
        [Serializable] public sealed class UnitRecord
        {
            public int unit, side, owner, floorId;
            public Vector3 feet;
            public float health, supportY;
            public bool living, grounded, supported, onCarrier, centerContact, balancedContact, braced;
            public int contactSamples;
            public bool footContact, solidRemnant, centerOverhang;
            public float footLeft, footRight;
            public float contactLeft, contactRight, balanceDrop;
        }

        /// <summary>
        /// All checks and captures for one cell, written as "&lt;cell&gt;-result.json".
        /// </summary>
        [Serializable] public sealed class CellResult
        {
            public string cellId, arenaId, layout, terrainKind, menuArena, menuTerrain,
                sceneArena, sceneTerrain, method, suiteCellId,
                registrationArena, registrationLayout, targetSha256;
            /// <summary>
            /// "Not exercised" until All clears it as the cell starts.
            /// </summary>
            public string preflight = "", failure = "Not exercised";
            public bool exercised, success,
                selectionExact, suiteActive, collisionParity, modelGeometryExact,
                hitDestructible, continuousCollisions, noUnsupported, turnConsistent,
                rematchRestored, rematchReplayConsistent, breakupObserved,
                renderParity, framesTargetMatched, stagesCaptured;
            public int columns, rows, intactCells, cellsAfterShots, removedCells, settledChunks,
                fallingAtEnd, unsupportedCarriers, centerOverhangCarriers,
                frameWidth, frameHeight, initialRevision, finalRevision, rematchCells,
                imageWidth, imageHeight, registeredTargets;
            public float cellSize, bottomY, worldWidth, viewHeight, seconds;
            public string intactHash, afterHash, rematchHash;
            public bool lowerBaysRequired, lowerBaysVerified;
            public List<ShotRecord> shots = new List<ShotRecord>();
            public List<ShotRecord> lowerBayShots = new List<ShotRecord>();
            public List<ClipShot> lowerBayClips = new List<ClipShot>();
            public List<UnitRecord> initialUnits = new List<UnitRecord>();
            public List<UnitRecord> settledUnits = new List<UnitRecord>();
            public List<UnitRecord> rematchUnits = new List<UnitRecord>();
            public List<UnitRecord> failureUnits = new List<UnitRecord>();
            public ShotRecord replay;
            public bool spacingUiRequested, spacingUiVerified;
            public string failurePhase, spacingUiFailure = "";
            public List<SpacingUiRecord> spacingUi = new List<SpacingUiRecord>();
            public string appliedSpacing = "", requestedSpacing = "";
            public bool clipsComplete, fractureSequence;
            public List<FrameRecord> frames = new List<FrameRecord>();
            public List<string> clip = new List<string>();
            public List<ClipShot> clips = new List<ClipShot>();
            public List<ClipFrame> clipFrames = new List<ClipFrame>();
        }

        /// <summary>
        /// One clip frame with its simulated timing and parity.
        /// </summary>
        [Serializable] public sealed class ClipFrame
        {
            public string file, shotId, phase;
            public int shot, index, simFrame, framesSinceFire, width, height,
                revision, rendererRevision, falling, debris, fracturePieces;
            public float simTime, shotSimTime, wallSeconds;
            public bool renderParity, targetMatched, final;
            /// <summary>
            /// -1 until the shot's impact is known.
            /// </summary>
            public int framesSinceImpact = -1;
        }

        // One game-camera clip: its frames, their simulated times and the ffconcat receipt.
        [Serializable] public sealed class ClipShot
        {
            /// <summary>
            /// shotId is "&lt;cell&gt;/&lt;tag&gt;"; tag names its files.
            /// </summary>
            public string shotId, tag;
            public int shot, frames, fireSimFrame;
            public float fireSimTime, firstShotSimTime, lastShotSimTime, postImpactSimSeconds;
            public bool impactIncluded, finalSettledIncluded, contiguousAfterImpact, finalAfterCap;
            public string concatFile = "", encodeCommand = "";
            /// <summary>
            /// fps records the clip grid rate; the frame offsets default to -1 until known.
            /// </summary>
            public int fps = ClipPlan.Fps, impactFramesSinceFire = -1, settledFramesSinceFire = -1;
            public float impactShotSimTime = -1f;
            public List<float> shotSimTimes = new List<float>();
            public List<string> files = new List<string>();
        }

        /// <summary>
        /// Run-wide report written as "manifest.json" by Finish or StartupFailure.
        /// </summary>
        [Serializable] sealed class Manifest
        {
            public string failure, method, cameraMode, unityVersion, platform, gpu, commandLine;
            public bool completed, nativeAccepted, visualAccepted, conceptImagesUsed, preferencesRestored;
            public int requestedCells, passedCells, frames, screenWidth, screenHeight;
            public float seconds;
            public BootRecord boot;
            public PrefSnapshot originalPreferences;
            public string timeSemantics;
            public bool asyncEncodeParity;
            public int stillWidth, clipWidth, clipFps, simFps;
            public float cellBudgetSeconds, totalBudgetSeconds;
            /// <summary>
            /// Schema id written into every manifest.
            /// </summary>
            public string schema = "mm2-arena-suite-proof/v1";
            public List<string> requested = new List<string>();
            public List<CellResult> cells = new List<CellResult>();
            public string pngEncoding = "sync EncodeToPNG";
            public bool clipsRendered = true;
        }

        /// <summary>
        /// Stored preferences before the run; captured stays false when boot stopped early.
        /// </summary>
        [Serializable] public sealed class PrefSnapshot
        {
            public bool captured, hadArena, hadTerrain, hadSpacing;
            public int terrain, spacing;
            public string arena = "";
        }

        /// <summary>
        /// Boot planning results for the manifest, plus startup errors.
        /// </summary>
        [Serializable] public sealed class BootRecord
        {
            public bool prepared;
            public string chosenCell = "", failure = "", persistedArena = "", persistedTerrain = "",
                persistedSpacing = "";
            public List<string> skipped = new List<string>();
            public List<string> startupErrors = new List<string>();
        }

        /// <summary>
        /// Boot receipt body written by BootReceipt.
        /// </summary>
        [Serializable] sealed class BootReceiptRecord
        {
            public string phase, error, chosenCell, output, platform, time;
            public string[] args;
            public List<string> skipped = new List<string>();
        }

        /// <summary>
        /// Result of PlanBootFromArgs: an error, or options plus the chosen cell.
        /// </summary>
        public sealed class BootPlan
        {
            public string error, chosenCell;
            public Options options;
            public readonly List<string> skipped = new List<string>();
        }

        /// <summary>
        /// A clip frame asked of Capture: its clip, phase and frame offsets.
        /// </summary>
        sealed class ClipRequest
        {
            public ClipShot shot;
            public string phase;
            public int framesSinceFire, impactAt;
        }
    }
}
