/*
 * Drives one scripted Moonmail2 session through the game's own menu and duel components, and
 * records a JSON report, PNG stills and a numbered PNG frame sequence for a 30 fps clip under a
 * fresh output folder. Start runs Run as a stack of nested enumerators, so an exception at any
 * depth ends the run and is recorded. Run parses the options, saves the session, starts a 2v2
 * match, walks each active carrier, performs one controlled terrain carve, plays two matches to
 * scheduled endings, and checks the objectives in Verify. Every simulated frame passes through
 * Tick, which samples the units, feeds ObserveSupport and sends clip frames through RenderFixed
 * and WritePng. Finish runs once, whichever of run end, watchdog, quit or destroy reaches it
 * first; it restores the saved session and preferences, waits for background PNG writes and writes
 * signature.json.
 */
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
    // Native production-camera proof of the four core carriers. Walking uses
    // the ordinary MM2Duel.MoveActive path, every shot uses Fire() and the
    // read-only MM2LayeredFlight aim, and endings are reached by real layered
    // damage.
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(1103)]
    public sealed class MM2SignatureProof : MonoBehaviour
    {
        /// <summary>
        /// Command-line switches read by TryParse. Every switch except Flag and ExitFlag must be
        /// written as switch=value; a bare switch is rejected.
        /// </summary>
        public const string Flag = "--mm2-signature-proof";
        public const string OutFlag = "--mm2-signature-out";
        public const string ExitFlag = "--mm2-signature-exit";
        public const string CellFlag = "--mm2-signature-cell";
        public const string WidthFlag = "--mm2-signature-width";
        public const string ClipWidthFlag = "--mm2-signature-clip-width";
        public const string TimeoutFlag = "--mm2-signature-timeout";
        /// <summary>
        /// Cell used when no cell switch is given. It must pass MM2ArenaSuiteProof.TrySplit like
        /// any other cell, or parsing fails.
        /// </summary>
        public const string DefaultCell = "lunar-turquoise--standard";
        /// <summary>
        /// Run assigns SimFps to Time.captureFramerate, so each Unity frame advances game time by
        /// exactly 1/60 s however long rendering and PNG copying take in wall time.
        /// </summary>
        public const int SimFps = 60;
        public const int ClipFps = 30;
        public const int Stride = 2; // 60 fps simulation, 30 fps MP4
        /// <summary>
        /// Widths feed HeightFor: the default still is 3840×1629 and the default clip frame is
        /// 2560×1086.
        /// </summary>
        public const int DefaultWidth = 3840;
        public const int DefaultClipWidth = 2560;
        public const int MinClipHeight = 1080;
        /// <summary>
        /// Wall-clock seconds for the watchdog in Update. The value is measured from Start, not per
        /// segment.
        /// </summary>
        public const float DefaultTimeout = 900f;
        /// <summary>
        /// EndingSeconds becomes 300 ticks after each match ends. WalkDistance and WalkSpeed drive
        /// Walk. MaxDropHeight caps UsableDrop. MaxShotsPerMatch bounds the shot loop in Ending.
        /// </summary>
        public const float EndingSeconds = 5f;
        public const float WalkDistance = 1.4f;
        public const float WalkSpeed = 1.1f;
        public const float MaxDropHeight = 3.5f;
        public const int MaxShotsPerMatch = 48;
        /// <summary>
        /// Cap on PNG bytes queued for background encoding, which is 256 MiB. WritePng blocks the
        /// main thread while a new image would push the queue past it.
        /// </summary>
        public const long MaxPendingBytes = 256L * 1024 * 1024;
        /// <summary>
        /// Radius passed to every Sweep that plans a carve. CraterHalfWidth is used only in Choose,
        /// to decide which carriers are near enough to a harmless impact to need a support-loss
        /// preview.
        /// </summary>
        private const float CarveRadius = 0.19411765f;
        private const float CraterHalfWidth = 2.0463383f;
        /// <summary>
        /// The order matters: CoreRoster compares unit by unit against it, SupportLoss tries
        /// carriers in this order, and Verify expects every entry to walk, win and lose.
        /// </summary>
        public static readonly CarrierKind[] Core = { CarrierKind.Post, CarrierKind.Relay, CarrierKind.Cargo, CarrierKind.Zip };
        /// <summary>
        /// TryParse rejects any command line that also carries one of these switches, so a single
        /// process runs only this proof.
        /// </summary>
        public static readonly string[] ConflictingFlags =
            { "--mm2-suite-proof", "--mm2-carrier-probe", "--mm2-layered-proof",
              "--mm2-ending-proof", "--mm2-proof", "--mm2-arena-proof" };

        /// <summary>
        /// Copy of an MM2CarrierTerrainState snapshot in a form JsonUtility can serialize, stored
        /// per unit in each sampled frame.
        /// </summary>
        [Serializable] public sealed class TerrainSample
        {
            public bool valid;
            public bool grounded;
            public bool lostSupport;
            public bool landed;
            public float fallSpeed;
            public float landingSpeed;
            public float airTime;
            public float slope;
            public float roughness;
        }
        /// <summary>
        /// One unit's state on one sampled frame. joints is filled only on clip frames; on other
        /// samples it stays empty.
        /// </summary>
        [Serializable] public sealed class UnitSample
        {
            public int unit, side, floor;
            public string kind, endingPhase;
            public Vector3 feet;
            public float health, endingElapsed, distanceTravelled, rootVelocityY;
            public bool living, physicsGrounded, braced, endingComplete;
            public int steps, recoils, hits;
            public TerrainSample terrain;
            public bool terrainAgrees;
            public string reactionPhase, endingBeat;
            public int reactionCount, landingCount;
            public float lastLandingSpeed, endingDrop;
            public bool endingHeld;
            public List<MM2CarrierMotion.JointPose> joints = new List<MM2CarrierMotion.JointPose>();
        }
        /// <summary>
        /// One sampled tick. clipFile and still stay empty unless that tick wrote a clip frame or
        /// was the latest sample when a still was taken.
        /// </summary>
        [Serializable] public sealed class FrameSample
        {
            public int frame, unityFrame, turn, shots, impacts, active;
            public int revision, falling, fracturePieces;
            public float simTime, aim, power;
            public string segment, phase;
            public Vector3 muzzle;
            public Vector2 launchVelocity;
            public string clipFile = "", still = "";
            public List<UnitSample> units = new List<UnitSample>();
        }
        /// <summary>
        /// Result of one Walk call. The before and after fields come from MM2CarrierMotion counters
        /// read around the walk, and maximumJointRotation is in degrees relative to the pose before
        /// the walk.
        /// </summary>
        [Serializable] public sealed class WalkRecord
        {
            public int unit;
            public string kind;
            public Vector3 start, end;
            public float requested, moved;
            public int stepsBefore, stepsAfter, frames;
            public float distanceBefore, distanceAfter;
            public bool reversed, articulated;
            public float maximumJointRotation;
        }
        /// <summary>
        /// One fired shot. hitUnit holds the unit the aim trace predicted to touch and stays -1
        /// when the trace hit terrain only. realContact is set only when exactly one impact
        /// resolved.
        /// </summary>
        [Serializable] public sealed class ShotRecord
        {
            public int shot, shooter;
            public int intendedTarget;
            public string purpose, kind;
            public float angle, power;
            public Vector2 predictedImpact, actualImpact;
            public bool realContact;
            public int removed, framesToReady;
            public int hitUnit = -1;
        }
        /// <summary>
        /// Outcome of the controlled carve. The frame fields stay -1 until ObserveSupport or
        /// SupportLoss reaches that stage, and Verify reads the booleans.
        /// </summary>
        [Serializable] public sealed class SupportRecord
        {
            public string label = "controlled carve (proof-injected support removal; NOT a fired shot)";
            public string method = "", kind = "";
            public int subject = -1, removed;
            public int carveFrame = -1, supportLostFrame = -1, landedFrame = -1, readyFrame = -1;
            public Vector2 hit;
            public int terrainMismatchFrames;
            public float predictedBefore, predictedAfter, startY, landedY;
            public float peakFallSpeed, landingSpeed, airTime;
            public bool fell, landed, survived, terrainLostSupportSeen, terrainLandedSeen;
            public bool turnPreserved, otherCarriersUnaffected;
        }
        /// <summary>
        /// One carrier's behaviour during an ending window. phases and phaseFrames are parallel
        /// lists holding each ending phase the first time it was seen and the ending tick at which
        /// that happened.
        /// </summary>
        [Serializable] public sealed class EndingActor
        {
            public int unit;
            public string kind, role, finalPhase = "none";
            public List<string> phases = new List<string>();
            public List<int> phaseFrames = new List<int>();
            public float maximumJointRotation, maximumJointDisplacement, rootDriftAfterFinish, visualFeetY;
            public int completeFrame = -1;
            public bool complete, distinct, articulated, grounded, fellOut;
        }
        /// <summary>
        /// One scheduled match. legal reflects the real duel outcome, and passed also requires
        /// every actor's ending checks to hold.
        /// </summary>
        [Serializable] public sealed class EndingRecord
        {
            public int match, shots, frames;
            public int winnerSide = -1;
            public string label = "";
            public List<ShotRecord> shotLog = new List<ShotRecord>();
            public List<EndingActor> actors = new List<EndingActor>();
            public bool legal, passed, rematchReset;
            public int finishedFrame = -1;
        }
        /// <summary>
        /// Outcome of the terrain cut under a knocked-out carrier, checked for visual fall,
        /// grounding, unchanged gameplay and HUD tag tracking.
        /// </summary>
        [Serializable] public sealed class DefeatedSupportRecord
        {
            public string method = "Proof-injected Sweep/Carve after a real knockout; cosmetic support follows the changed terrain";
            public int unit = -1, removed;
            public string kind;
            public float beforeFeet, afterFeet, hudBeforeError, hudAfterError;
            public bool fell, grounded, gameplayUnchanged, hudTracked, passed;
        }
        /// <summary>
        /// Root of signature.json. JsonUtility serializes these public fields as they stand when
        /// Finish runs. frames counts stills plus clip frames, and stills counts stills only.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public string schema = "mm2-signature-proof/v1";
            public string status = "incomplete", cell, unity, platform, gpu, commandLine, method, failure = "";
            public bool passed, nativeAccepted, visualAccepted, generatedArtUsed;
            public bool preferencesRestored, controlsRestored, terrainStateInterface;
            public string evidenceNote = "Native production-camera frames and runtime joint/physics samples. Controlled carve is labelled as proof-injected; normal shots are ordinary MM2Duel.Fire. Not visual acceptance.";
            public int stillWidth, stillHeight, clipWidth, clipHeight, clipFrames, stills, frames;
            public int clipFps = ClipFps, simFps = SimFps;
            public float seconds, clipSeconds, timeout;
            public List<string> roster = new List<string>();
            public List<WalkRecord> walks = new List<WalkRecord>();
            public SupportRecord support = new SupportRecord();
            public List<EndingRecord> endings = new List<EndingRecord>();
            public List<ShotRecord> walkShots = new List<ShotRecord>();
            public DefeatedSupportRecord defeatedSupport = new DefeatedSupportRecord();
            public List<string> clip = new List<string>();
            public List<float> clipSimTimes = new List<float>();
            public string concatFile = "", encodeCommand = "";
            public List<FrameSample> samples = new List<FrameSample>();
        }

        /// <summary>
        /// The single report every step writes into. Only Finish serializes it, including after a
        /// failure, so partial evidence is kept.
        /// </summary>
        private readonly Report report = new Report();
        /// <summary>
        /// One cached WaitForEndOfFrame reused by every Tick, which avoids an allocation per
        /// simulated frame.
        /// </summary>
        private readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        /// <summary>
        /// Guards writeError, which thread-pool PNG writers set and DrainWrites reads and clears on
        /// the main thread.
        /// </summary>
        private readonly object writeLock = new object();
        /// <summary>
        /// Holds default values, including a zero timeout, until Run parses the command line.
        /// Update and Finish can run before that happens.
        /// </summary>
        private Options options;
        private MM2Scene scene;
        private MM2Duel duel;
        private MM2Menu menu;
        private MM2DragLaunch drag;
        private MM2SoloOpponent soloOpponent;
        /// <summary>
        /// initialized gates Update and OnDestroy. finished makes Finish run once. sessionSaved and
        /// prefsSaved tell Finish which restores have something to restore.
        /// </summary>
        private bool initialized, finished, sessionSaved, prefsSaved;
        /// <summary>
        /// State captured by SaveSession and written back by Finish.
        /// </summary>
        private bool priorInputBlocked, priorMenuOpen, priorSolo, priorDrag, priorSoloOpponent;
        private int priorPeople, priorCapture;
        private string priorArena;
        private MM2TerrainKind priorTerrain;
        private bool hadArenaPref, hadTerrainPref;
        private string arenaPref;
        private int terrainPref;
        private Vector3 cameraPosition;
        private Quaternion cameraRotation;
        private float cameraSize, cameraAspect;
        private Rect cameraRect;
        private bool cameraSaved;
        private float started;
        /// <summary>
        /// frame counts every Tick in the run and is used for frame stamps and timeouts.
        /// segmentFrame restarts at 0 in Segment and decides which ticks become clip frames.
        /// </summary>
        private int frame, segmentFrame;
        /// <summary>
        /// Unity frame of the last Tick. Tick requires a new Unity frame each time, so no sample is
        /// ever duplicated within one rendered frame.
        /// </summary>
        private int lastUnityFrame = -1;
        /// <summary>
        /// The current segment name goes into samples, clip file names and the watchdog message.
        /// </summary>
        private string segment = "boot";
        /// <summary>
        /// Per-unit trackers, rebuilt by BindMatch for each match. lastFeet holds the previous
        /// tick's feet so Tick can derive vertical velocity.
        /// </summary>
        private MM2CarrierTerrainState[] terrainStates = new MM2CarrierTerrainState[0];
        private Vector3[] lastFeet = new Vector3[0];
        /// <summary>
        /// Shared with thread-pool writers and changed only through Interlocked, so WritePng's
        /// back-pressure check and DrainWrites see current counts.
        /// </summary>
        private int pendingWrites;
        private long pendingBytes;
        private string writeError;
        /// <summary>
        /// True whenever Flag appears in the launch arguments. Initialize throws without it.
        /// </summary>
        public static bool Requested { get { return MM2LaunchArgs.Has(Flag); } }
        /// <summary>
        /// Scales by 2688/6336 and rounds: 3840 gives 1629.09, so 1629 rows, and 2560 gives 1086.
        /// The smallest width that yields 1080 rows is 2545, since 2545 gives 1079.70 and rounds
        /// up, while 2544 gives 1079.27.
        /// </summary>
        public static int HeightFor(int width) { return Mathf.RoundToInt(width * 2688f / 6336f); }

        /// <summary>
        /// Parsed launch options. output is a full path, and TryParse has checked that it is
        /// missing or empty.
        /// </summary>
        public struct Options
        {
            public bool requested, exit;
            public string output, cell;
            public int width, clipWidth;
            public float timeout;
        }

        /// <summary>
        /// Validates the whole command line and fills o with defaults plus any overrides. It fails
        /// on the first problem and leaves the reason in error.
        /// </summary>
        public static bool TryParse(string[] args, string assetsPath, out Options o, out string error)
        {
            o = new Options { cell = DefaultCell, width = DefaultWidth, clipWidth = DefaultClipWidth, timeout = DefaultTimeout };
            error = "";
            // Returns false with an empty error when the proof is not requested. Callers can tell
            // that case apart from invalid arguments, which set error.
            if (args == null || Array.IndexOf(args, Flag) < 0) return false;
            o.requested = true;
            foreach (string other in ConflictingFlags)
                if (Array.IndexOf(args, other) >= 0)
                {
                    error = "choose one native proof per process (" + other + ")";
                    return false;
                }
            int outputCount = 0;
            string outputText = null;
            // Unknown arguments are ignored. Because each matching switch overwrites its field,
            // the last cell, width or timeout given wins; only the output is counted.
            foreach (string a in args)
            {
                if (a == ExitFlag) { o.exit = true; continue; }
                // A switch without =value would otherwise fall through silently, because the
                // StartsWith checks below require the '=' suffix.
                if (a == OutFlag || a == CellFlag || a == WidthFlag || a == ClipWidthFlag || a == TimeoutFlag)
                {
                    error = a + " requires =value";
                    return false;
                }
                // Surrounding double quotes are stripped from the path. outputCount makes a second
                // output switch an error instead of a silent override.
                if (a.StartsWith(OutFlag + "=", StringComparison.Ordinal))
                {
                    outputText = a.Substring(OutFlag.Length + 1).Trim('"');
                    outputCount++;
                }
                else if (a.StartsWith(CellFlag + "=", StringComparison.Ordinal)) o.cell = a.Substring(CellFlag.Length + 1).Trim();
                else if (a.StartsWith(WidthFlag + "=", StringComparison.Ordinal))
                {
                    // Rejects non-integers, widths whose HeightFor is below 1080 (any width under
                    // 2545), and widths above 7680.
                    if (!int.TryParse(a.Substring(WidthFlag.Length + 1), out o.width) || HeightFor(o.width) < MinClipHeight || o.width > 7680)
                    {
                        error = "--mm2-signature-width must give >=1080 rows and <=7680 columns";
                        return false;
                    }
                }
                else if (a.StartsWith(ClipWidthFlag + "=", StringComparison.Ordinal))
                {
                    // Clip frames share the 1080-row floor, and their width is capped at
                    // DefaultWidth, which is 3840.
                    if (!int.TryParse(a.Substring(ClipWidthFlag.Length + 1), out o.clipWidth) || HeightFor(o.clipWidth) < MinClipHeight || o.clipWidth > DefaultWidth)
                    {
                        error = "--mm2-signature-clip-width must give >=1080 rows and <=3840 columns";
                        return false;
                    }
                }
                else if (a.StartsWith(TimeoutFlag + "=", StringComparison.Ordinal))
                {
                    // Invariant culture makes "120.5" parse the same under any system locale.
                    // Values outside 60..3600 are rejected.
                    if (!float.TryParse(a.Substring(TimeoutFlag.Length + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out o.timeout) ||
                        o.timeout < 60f || o.timeout > 3600f)
                    {
                        error = "--mm2-signature-timeout must be 60..3600 seconds";
                        return false;
                    }
                }
            }
            // Also catches an empty value such as "--mm2-signature-out=" or a value made only of
            // quote characters.
            if (outputCount != 1 || string.IsNullOrEmpty(outputText))
            {
                error = "Exactly one " + OutFlag + "=<fresh absolute path> is required";
                return false;
            }
            if (!Path.IsPathRooted(outputText))
            {
                error = "Output must be absolute";
                return false;
            }
            // Full-path normalisation resolves ".." segments before the existing-file,
            // non-empty-folder and assets checks compare paths.
            string full = Path.GetFullPath(outputText);
            if (File.Exists(full))
            {
                error = "Output is a file: " + full;
                return false;
            }
            if (Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length != 0)
            {
                error = "Output must be fresh (missing or empty): " + full;
                return false;
            }
            string assets = Path.GetFullPath(assetsPath).TrimEnd(Path.DirectorySeparatorChar);
            // The separator is added to the prefix, so a sibling folder whose name merely begins
            // with the assets folder name is not treated as inside it.
            if (full == assets || full.StartsWith(assets + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                error = "Output must not be inside project assets";
                return false;
            }
            o.output = full;
            string arena, terrainId;
            MM2TerrainKind kind;
            // Only validity is checked here; Run calls TrySplit again to get the arena and terrain
            // kind.
            if (!MM2ArenaSuiteProof.TrySplit(o.cell, out arena, out terrainId, out kind))
            {
                error = "Unknown suite cell " + o.cell;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Order-sensitive: the roster must be exactly four units matching Core position by
        /// position. A null list, a different count or a reordered roster fails.
        /// </summary>
        public static bool CoreRoster(IList<CarrierKind> kinds)
        {
            if (kinds == null || kinds.Count != 4) return false;
            for (int index = 0; index < 4; index++)
                if (kinds[index] != Core[index]) return false;
            return true;
        }

        /// <summary>
        /// drop is measured downwards. For example, before 4.0 and after 2.8 gives a 1.2 drop,
        /// which is usable if 2.8 is more than 0.5 above bottom. A 0.2 drop or a 4.0 drop is
        /// rejected.
        /// </summary>
        public static bool UsableDrop(float before, float after, float bottom)
        {
            float drop = before - after;
            return drop >= .3f && drop <= MaxDropHeight && after > bottom + .5f;
        }

        /// <summary>
        /// With Stride 2, segment frames 0, 2, 4 and so on become clip frames, so 60 fps simulation
        /// yields 30 fps of frames. Negative frame numbers never qualify.
        /// </summary>
        public static bool ClipFrame(int frameInSegment)
        {
            return frameInSegment >= 0 && frameInSegment % Stride == 0;
        }

        /// <summary>
        /// Must be called by the scene before Start's Run checks it. Setting initialized also arms
        /// the watchdog and the OnDestroy failure path.
        /// </summary>
        public void Initialize(MM2Scene value)
        {
            if (!Requested) throw new InvalidOperationException("Signature proof flag required");
            scene = value;
            initialized = true;
        }

        /// <summary>
        /// A manual trampoline for nested coroutines. C# forbids yield return inside a try block
        /// that has a catch, so each MoveNext runs inside try/catch and the yield happens outside
        /// it. That way a Require failure at any depth is recorded and ends the run.
        /// </summary>
        private IEnumerator Start()
        {
            started = Time.realtimeSinceStartup;
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0 && !finished)
            {
                bool advanced = false;
                object value = null;
                try
                {
                    // Only the top enumerator advances. Its parents stay suspended on the stack
                    // until it is exhausted.
                    advanced = stack.Peek().MoveNext();
                    if (advanced) value = stack.Peek().Current;
                }
                catch (Exception error)
                {
                    report.failure = error.ToString();
                    Debug.LogException(error, this);
                    break;
                }
                // An exhausted child is popped and its parent resumes on the next loop pass in the
                // same Unity frame, without yielding.
                if (!advanced) { stack.Pop(); continue; }
                // Nested IEnumerators such as Tick, Ready or Walk run inline on the stack.
                // Anything else, such as null or the end-of-frame wait, goes to Unity and costs a
                // frame.
                IEnumerator child = value as IEnumerator;
                if (child != null) stack.Push(child);
                else yield return value;
            }
            // Reached after normal completion, after a caught exception, or when finished was set
            // elsewhere.
            Finish();
        }

        /// <summary>
        /// Watchdog on real elapsed time since Start. Under a fixed capture frame rate, game time
        /// alone would not reveal a stalled run.
        /// </summary>
        private void Update()
        {
            if (finished || !initialized) return;
            // options.timeout is still 0 until Run parses the arguments, so DefaultTimeout applies
            // during that window.
            float timeout = options.timeout > 0f ? options.timeout : DefaultTimeout;
            if (Time.realtimeSinceStartup - started > timeout)
            {
                report.failure = "watchdog: exceeded " + options.timeout.ToString("0") + " s wall time in segment " + segment;
                // Stops Start's trampoline so no further proof steps run once Finish has begun
                // restoring state.
                StopAllCoroutines();
                Finish();
            }
        }

        /// <summary>
        /// Appends to any earlier failure rather than replacing it. Finish then saves whatever
        /// evidence exists.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (!finished)
            {
                report.failure = report.failure + (report.failure.Length > 0 ? "\n" : "") + "application quit before completion";
                Finish();
            }
        }
        /// <summary>
        /// Checked only after Initialize, so a component that was never initialized does not write
        /// a report on teardown.
        /// </summary>
        private void OnDestroy()
        {
            if (!finished && initialized)
            {
                report.failure = report.failure + (report.failure.Length > 0 ? "\n" : "") + "proof destroyed before completion";
                Finish();
            }
        }

        /// <summary>
        /// Throws rather than returns, so a failed check unwinds the whole nested coroutine stack
        /// into Start's catch, which stores the message in report.failure.
        /// </summary>
        private static void Require(bool ok, string why)
        {
            if (!ok) throw new InvalidOperationException("MM2 signature proof: " + why);
        }

        /// <summary>
        /// The scripted sequence. Each yield return of a nested coroutine runs to completion before
        /// the next step, and any Require failure ends the run.
        /// </summary>
        private IEnumerator Run()
        {
            Require(initialized && scene != null, "Initialize(MM2Scene) was not called");
            string problem;
            Require(TryParse(Environment.GetCommandLineArgs(), Application.dataPath, out options, out problem),
                string.IsNullOrEmpty(problem) ? "invalid arguments" : problem);
            // TryParse has already required the folder to be missing or empty. The clip subfolder
            // must exist before Tick writes "clip/NNNN-segment.png" files.
            Directory.CreateDirectory(options.output);
            Directory.CreateDirectory(Path.Combine(options.output, "clip"));
            report.cell = options.cell;
            report.timeout = options.timeout;
            report.unity = Application.unityVersion;
            report.platform = Application.platform.ToString();
            report.gpu = SystemInfo.graphicsDeviceName;
            report.commandLine = string.Join(" ", Environment.GetCommandLineArgs());
            report.stillWidth = options.width;
            report.stillHeight = HeightFor(options.width);
            report.clipWidth = options.clipWidth;
            report.clipHeight = HeightFor(options.clipWidth);
            report.terrainStateInterface = true;
            report.method = "Public MM2Menu selection + StartPair(2v2, 2 people, Post/Cargo -> Post, Relay, Cargo, Zip); " +
                "walking via MM2Duel.MoveActive; normal shots via SetAim + Fire with read-only MM2LayeredFlight aim; " +
                "one controlled support carve via MM2Duel.LayeredDiagnosticCut (probe guard) or, if that guard is not " +
                "extended, the identical public MM2LayeredTerrain.Sweep/Carve + suite SyncMesh, after which the ordinary " +
                "MM2Duel support step owns the fall; endings reached only by real Fire() damage; production SceneCamera " +
                "via URP SingleCameraRequest.";
            float opened = Time.realtimeSinceStartup;
            // Waits up to 60 s of real time for the menu and duel components on this object, a
            // started turn, and the ordinary Main page that Finish returns to (nothing but the
            // proof itself starts a match, so waiting for page Playing could never end).
            while (menu == null || duel == null || duel.TurnNumber == 0 || menu.Current != MM2Menu.Page.Main)
            {
                Require(Time.realtimeSinceStartup - opened < 60f, "menu/duel never became ready");
                menu = GetComponent<MM2Menu>();
                duel = GetComponent<MM2Duel>();
                yield return null;
            }
            // Called after the components are found and before any selection or camera change, so
            // Finish restores the pre-proof state.
            SaveSession();
            string arena, terrainId;
            MM2TerrainKind kind;
            Require(MM2ArenaSuiteProof.TrySplit(options.cell, out arena, out terrainId, out kind), "cell");
            string preflight = MM2ArenaSuiteProof.Preflight(options.cell);
            Require(preflight == null, "preflight: " + preflight);
            // The selection is applied as Standard terrain, then the arena, then the cell's
            // terrain if it differs. Finish repeats the same order with the saved values.
            menu.SelectTerrain(MM2TerrainKind.Standard);
            Require(menu.SelectArena(arena), "arena refused: " + arena);
            if (kind != MM2TerrainKind.Standard) menu.SelectTerrain(kind);
            Require(menu.SelectedArenaId == arena && menu.SelectedTerrain == kind, "menu selection is not " + options.cell);
            // Selector 0 gets Post and selector 1 gets Cargo. CoreRoster then requires the started
            // match to hold exactly Post, Relay, Cargo, Zip in unit order.
            menu.OpenSelector(0);
            menu.Select(CarrierKind.Post);
            menu.OpenSelector(1);
            menu.Select(CarrierKind.Cargo);
            menu.ConfigureMatch(2, 2);
            Require(menu.StartPair(), "StartPair failed");
            // From here each frame is exactly 1/60 s of game time. Finish puts back the saved
            // capture rate.
            Time.captureFramerate = SimFps;
            yield return Ready();
            // The fallback carve edits duel.LayeredModel and then rebuilds scene.Suite's mesh,
            // which only reflects the change if both refer to the same model.
            Require(scene.Suite != null && scene.Suite.Model == duel.LayeredModel,
                "suite model is not the duel authority");
            // Resets per-unit terrain trackers and the previous-feet table for this match. Without
            // it, the first velocity sample would measure from stale positions.
            BindMatch();
            List<CarrierKind> roster = new List<CarrierKind>();
            for (int unit = 0; unit < duel.UnitCount; unit++) roster.Add(duel.KindOf(unit));
            foreach (CarrierKind carrier in roster) report.roster.Add(carrier.ToString());
            Require(CoreRoster(roster), "roster is not Post, Relay, Cargo, Zip: " + string.Join(",", report.roster));
            StillNow("00-initial", null);

            // Four passes: each walks whichever unit is active and then fires a harmless shot to
            // hand the turn on. Verify checks afterwards that every core kind produced a
            // qualifying walk.
            for (int pass = 0; pass < 4; pass++)
            {
                yield return Ready();
                int unit = duel.ActivePlayer;
                yield return Walk(unit);
                ShotRecord passShot = new ShotRecord { shot = report.walkShots.Count, purpose = "turn pass after walk (harmless terrain shot)" };
                report.walkShots.Add(passShot);
                yield return Shoot(passShot, -1, "walk-shot-" + pass, true);
            }
            yield return Ready();
            // Order matters: the carve needs all carriers alive for an isolated drop, and
            // DefeatedSupportLoss needs the knocked-out carriers that Ending(0, 1) leaves behind.
            yield return SupportLoss();
            yield return Ending(0, 1);
            yield return DefeatedSupportLoss();

            // BindMatch runs again because the rematch resets positions. Otherwise lastFeet would
            // turn the reset jump into a huge velocity sample.
            menu.Rematch();
            BindMatch();
            yield return Ready();
            // The rematch counts as a reset only if shots, turn, winner and carved cells are back
            // to their start values and every carrier is alive at 100 health with no ending pose.
            report.endings[0].rematchReset = duel.ShotsFired == 0 && duel.TurnNumber == 1 &&
                duel.Winner == -1 && duel.LayeredModel.RemovedCells == 0 && AllFresh();
            Require(report.endings[0].rematchReset, "rematch did not reset match, terrain and ending poses");
            StillNow("20-rematch", null);
            // The second match schedules the other side to win. Across both matches each core kind
            // should then finish one ending as winner and one as loser, which Verify checks.
            yield return Ending(1, 0);
            // status is only an interim verdict. Finish later forces passed to false if any
            // failure text was recorded.
            report.passed = Verify();
            report.status = report.passed ? "native samples captured; root visual/motion review pending" :
                "objectives missing";
        }

        /// <summary>
        /// Records whether each preference key existed, not just its value. Finish can then delete
        /// a key that was absent before instead of leaving a default behind.
        /// </summary>
        private void SaveSession()
        {
            hadArenaPref = PlayerPrefs.HasKey("Moonmail2.Arena.v1");
            arenaPref = PlayerPrefs.GetString("Moonmail2.Arena.v1", "");
            hadTerrainPref = PlayerPrefs.HasKey("mm2.terrain.approved.v1");
            terrainPref = PlayerPrefs.GetInt("mm2.terrain.approved.v1", 0);
            prefsSaved = true;
            priorArena = menu.SelectedArenaId;
            priorTerrain = menu.SelectedTerrain;
            priorPeople = menu.People;
            priorCapture = Time.captureFramerate;
            priorInputBlocked = duel.InputBlocked;
            priorMenuOpen = duel.MenuOpen;
            priorSolo = duel.Solo;
            // Drag launching and the solo opponent are disabled for the whole run and set back to
            // their saved enabled state in Finish.
            drag = GetComponent<MM2DragLaunch>();
            soloOpponent = GetComponent<MM2SoloOpponent>();
            if (drag != null) { priorDrag = drag.enabled; drag.enabled = false; }
            if (soloOpponent != null) { priorSoloOpponent = soloOpponent.enabled; soloOpponent.enabled = false; }
            // The camera state is saved once here. RenderFixed also restores the camera after
            // every render, so this copy only matters if a render is interrupted.
            Camera camera = scene.SceneCamera;
            cameraPosition = camera.transform.position;
            cameraRotation = camera.transform.rotation;
            cameraSize = camera.orthographicSize;
            cameraAspect = camera.aspect;
            cameraRect = camera.rect;
            cameraSaved = true;
            sessionSaved = true;
        }

        /// <summary>
        /// Runs once. It clears coroutines, restores state, flushes writes, and writes
        /// signature.json even after a failure, so partial evidence survives.
        /// </summary>
        private void Finish()
        {
            if (finished) return;
            finished = true;
            StopAllCoroutines();
            // Any recorded failure overrides an earlier pass verdict before restore problems are
            // added.
            if (report.failure.Length > 0)
            {
                report.passed = false;
                report.status = "failed; native evidence incomplete";
            }
            string restoreErrors = "";
            try
            {
                // Restore errors are collected into restoreErrors rather than thrown, so the
                // preference restore, write drain and report file still happen.
                if (sessionSaved)
                {
                    Time.captureFramerate = priorCapture;
                    if (cameraSaved && scene != null && scene.SceneCamera != null)
                    {
                        Camera camera = scene.SceneCamera;
                        camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                        camera.orthographicSize = cameraSize;
                        camera.rect = cameraRect;
                        camera.aspect = cameraAspect;
                    }
                    if (menu != null)
                    {
                        // Reselects the saved arena and terrain in the same order Run used, starts
                        // a match with the saved people count and returns to the Main page.
                        menu.SelectTerrain(MM2TerrainKind.Standard);
                        menu.SelectArena(priorArena);
                        if (priorTerrain != MM2TerrainKind.Standard) menu.SelectTerrain(priorTerrain);
                        menu.ConfigureMatch(2, priorPeople);
                        menu.StartPair();
                        menu.OpenMain();
                    }
                    if (duel != null)
                    {
                        duel.SetSolo(priorSolo);
                        duel.MenuOpen = priorMenuOpen;
                        duel.InputBlocked = priorInputBlocked;
                    }
                    if (drag != null) drag.enabled = priorDrag;
                    if (soloOpponent != null) soloOpponent.enabled = priorSoloOpponent;
                    report.controlsRestored = true;
                }
            }
            catch (Exception e) { restoreErrors = "restore: " + e.Message; }
            try
            {
                // Puts back or deletes each key, then reads them back. preferencesRestored is true
                // only if presence and value both match what SaveSession saw.
                if (prefsSaved)
                {
                    if (hadArenaPref) PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaPref);
                    else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");
                    if (hadTerrainPref) PlayerPrefs.SetInt("mm2.terrain.approved.v1", terrainPref);
                    else PlayerPrefs.DeleteKey("mm2.terrain.approved.v1");
                    PlayerPrefs.Save();
                    report.preferencesRestored = PlayerPrefs.HasKey("Moonmail2.Arena.v1") == hadArenaPref &&
                        PlayerPrefs.GetString("Moonmail2.Arena.v1", "") == arenaPref &&
                        PlayerPrefs.HasKey("mm2.terrain.approved.v1") == hadTerrainPref &&
                        PlayerPrefs.GetInt("mm2.terrain.approved.v1", 0) == terrainPref;
                }
            }
            catch (Exception e) { restoreErrors += " prefs: " + e.Message; }
            // Background PNG writes are drained before the report is written, so a failed frame
            // write ends up in failure and clears passed.
            string drainError = DrainWrites();
            if (drainError != null) restoreErrors += " frame write: " + drainError;
            if (restoreErrors.Length > 0)
            {
                report.failure = report.failure + (report.failure.Length > 0 ? "\n" : "") + restoreErrors.Trim();
                report.passed = false;
            }
            report.seconds = Time.realtimeSinceStartup - started;
            // WriteConcat and the JSON write each have their own try, so a failure in one does not
            // prevent the other or the final log line.
            try { WriteConcat(); }
            catch (Exception e) { report.failure = report.failure + "\nconcat: " + e.Message; }
            try
            {
                // Recreates the output folder if it vanished. This is skipped when parsing never
                // produced a rooted path, for example when the proof failed before Run parsed the
                // arguments.
                if (!string.IsNullOrEmpty(options.output) && Path.IsPathRooted(options.output) && !File.Exists(options.output)) Directory.CreateDirectory(options.output);
                if (!string.IsNullOrEmpty(options.output) && Directory.Exists(options.output))
                    File.WriteAllText(Path.Combine(options.output, "signature.json"), JsonUtility.ToJson(report, true));
            }
            catch (Exception e) { Debug.LogError("MM2_SIGNATURE_PROOF cannot write signature.json: " + e.Message); }
            // The log line and exit code agree with the report: a pass needs both passed and an
            // empty failure string.
            bool pass = report.passed && report.failure.Length == 0;
            Debug.Log("MM2_SIGNATURE_PROOF " + (pass ? "PASS" : "FAIL") + " frames=" + report.frames +
                " clip=" + report.clipFrames + " out=" + options.output + " failure=" + report.failure);
            // Exits with code 0 on pass and 1 on fail only when ExitFlag was given; otherwise the
            // application keeps running on the Main page.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), ExitFlag) >= 0) Application.Quit(pass ? 0 : 1);
        }

        /// <summary>
        /// Called after each match start. The array lengths follow duel.UnitCount, and Tick bounds
        /// its loop by both lengths.
        /// </summary>
        private void BindMatch()
        {
            terrainStates = new MM2CarrierTerrainState[duel.UnitCount];
            for (int unit = 0; unit < terrainStates.Length; unit++)
            {
                terrainStates[unit] = new MM2CarrierTerrainState();
                terrainStates[unit].Reset();
            }
            lastFeet = new Vector3[duel.UnitCount];
            for (int unit = 0; unit < lastFeet.Length; unit++) lastFeet[unit] = duel.CarrierPosition(unit);
        }

        /// <summary>
        /// Returns null when the unit has no body object or no MM2CarrierMotion. Callers treat null
        /// as no motion data.
        /// </summary>
        private MM2CarrierMotion Motion(int unit)
        {
            GameObject body = duel.CarrierObject(unit);
            return body == null ? null : body.GetComponent<MM2CarrierMotion>();
        }

        /// <summary>
        /// Any missing motion, leftover ending phase, completed ending, dead carrier or health
        /// other than exactly 100 fails the freshness check.
        /// </summary>
        private bool AllFresh()
        {
            for (int unit = 0; unit < duel.UnitCount; unit++)
            {
                MM2CarrierMotion motion = Motion(unit);
                if (motion == null || motion.EndingPhase != "none" || motion.EndingComplete ||
                    !duel.Living(unit) || duel.Health(unit) != 100f) return false;
            }
            return true;
        }

        /// <summary>
        /// One simulated frame. It waits for end of frame so the frame has rendered, then samples,
        /// tracks support, and writes a clip frame when requested and segmentFrame is even.
        /// </summary>
        private IEnumerator Tick(bool clip)
        {
            yield return endOfFrame;
            // Each Tick must land on a new Unity frame, so frame counts and the 60 fps timing stay
            // one-to-one with game frames.
            Require(Time.frameCount != lastUnityFrame, "sample frame repeated");
            lastUnityFrame = Time.frameCount;
            // Under the fixed capture rate this is 1/60 s, which makes the velocity and air-time
            // numbers below frame-exact.
            float delta = Time.deltaTime;
            bool clipFrame = clip && ClipFrame(segmentFrame);
            // A sample is kept on every clip-eligible tick and on every sixth tick otherwise,
            // which is 10 samples per simulated second.
            FrameSample sample = clip || frame % 6 == 0 ? new FrameSample() : null;
            if (sample != null)
            {
                MM2LayeredTerrain model = duel.LayeredModel;
                sample.frame = frame; sample.unityFrame = Time.frameCount; sample.simTime = Time.time;
                sample.segment = segment; sample.phase = duel.Phase; sample.turn = duel.TurnNumber;
                sample.shots = duel.ShotsFired; sample.impacts = duel.ImpactsResolved;
                sample.active = duel.ActivePlayer; sample.aim = duel.AimDegrees; sample.power = duel.Power;
                sample.muzzle = duel.MuzzlePosition; sample.launchVelocity = duel.LaunchVelocity;
                sample.revision = model != null ? model.Revision : -1;
                sample.falling = model != null ? model.FallingCount : 0;
                sample.fracturePieces = scene.Suite != null ? scene.Suite.ActiveFracturePieces : 0;
            }
            for (int unit = 0; unit < duel.UnitCount && unit < terrainStates.Length; unit++)
            {
                MM2CarrierTerrainState.Snapshot snap = terrainStates[unit].Sample(duel, unit, delta);
                Vector3 feet = duel.CarrierPosition(unit);
                // Finite difference of the feet height. For example, dropping 0.05 units in one
                // 1/60 s tick gives vy = -3 units/s. It is zero when delta is zero.
                float vy = delta > 0f ? (feet.y - lastFeet[unit].y) / delta : 0f;
                lastFeet[unit] = feet;
                bool grounded = duel.UnitGrounded(unit);
                // An invalid terrain snapshot counts as agreement. Only valid snapshots that
                // contradict physics grounding are counted as mismatches.
                bool agrees = !snap.Valid || snap.Grounded == grounded;
                // Runs on every tick for every unit, sampled or not, so the support timing in
                // ObserveSupport is exact to the frame.
                ObserveSupport(unit, snap, grounded, vy, agrees);
                if (sample != null)
                {
                    MM2CarrierMotion motion = Motion(unit);
                    UnitSample u = new UnitSample
                    {
                        unit = unit, side = duel.SideOf(unit), floor = duel.FloorOf(unit), kind = duel.KindOf(unit).ToString(),
                        feet = feet, health = duel.HealthOf(unit), living = duel.Living(unit), physicsGrounded = grounded,
                        braced = duel.UnitBraced(unit), rootVelocityY = vy, terrainAgrees = agrees,
                        endingPhase = motion == null ? "none" : motion.EndingPhase,
                        endingElapsed = motion == null ? 0f : motion.EndingElapsed,
                        endingComplete = motion != null && motion.EndingComplete,
                        reactionPhase = motion == null ? "none" : motion.TerrainReactionPhase,
                        reactionCount = motion == null ? 0 : motion.TerrainReactionCount,
                        landingCount = motion == null ? 0 : motion.LandingReactionCount,
                        lastLandingSpeed = motion == null ? 0f : motion.LastLandingSpeed,
                        endingDrop = motion == null ? 0f : motion.EndingCosmeticDrop,
                        endingBeat = motion == null ? "none" : motion.EndingBeat,
                        endingHeld = motion != null && motion.EndingHeld,
                        distanceTravelled = motion == null ? 0f : motion.DistanceTravelled,
                        steps = motion == null ? 0 : motion.StepsTaken,
                        recoils = motion == null ? 0 : motion.RecoilCount,
                        hits = motion == null ? 0 : motion.HitCount,
                        terrain = new TerrainSample
                        {
                            valid = snap.Valid, grounded = snap.Grounded, lostSupport = snap.LostSupport, landed = snap.Landed,
                            fallSpeed = snap.FallSpeed, landingSpeed = snap.LandingSpeed, airTime = snap.AirTime,
                            slope = snap.Slope, roughness = snap.Roughness
                        }
                    };
                    // Full joint poses are kept only on clip frames, which keeps the JSON smaller
                    // on the sparse samples.
                    if (clipFrame && motion != null) u.joints.AddRange(motion.CaptureJointPoses());
                    sample.units.Add(u);
                }
            }
            if (sample != null) report.samples.Add(sample);
            // Clip files are numbered by a running four-digit counter across all segments, for
            // example "clip/0012-walk-post.png", so their lexical order matches capture order.
            if (clipFrame)
            {
                string clipName = "clip/" + report.clipFrames.ToString("D4") + "-" + segment + ".png";
                WritePng(RenderFixed(options.clipWidth, null, 0f), clipName);
                report.clip.Add(Path.GetFileName(clipName));
                report.clipSimTimes.Add(Time.time);
                report.clipFrames++;
                report.frames++;
                if (sample != null) sample.clipFile = clipName;
            }
            frame++;
            segmentFrame++;
        }

        /// <summary>
        /// Resets segmentFrame to 0, so the first tick of every segment is clip-eligible.
        /// </summary>
        private void Segment(string name)
        {
            segment = name;
            segmentFrame = 0;
        }

        /// <summary>
        /// Ticks without clip frames until the active turn can act with no terrain falling, or the
        /// match is over. It fails after 30 s of real time.
        /// </summary>
        private IEnumerator Ready()
        {
            float wait = Time.realtimeSinceStartup;
            while (!duel.IsFinished)
            {
                Require(Time.realtimeSinceStartup - wait < 30f, "turn never became ready in " + segment);
                // While the turn is not ready or terrain is falling, it just advances a frame.
                // Input ownership is assigned only once the turn is ready.
                if (!duel.TurnReady || duel.LayeredModel != null && duel.LayeredModel.FallingCount > 0)
                {
                    yield return Tick(false);
                    continue;
                }
                // Hands input to the active owner and waits one frame. It finishes only if the
                // duel then allows acting and nothing has started falling.
                duel.SelectInputOwner(duel.ActiveOwner);
                yield return Tick(false);
                if (duel.CanAct && (duel.LayeredModel == null || duel.LayeredModel.FallingCount == 0)) break;
            }
        }

        /// <summary>
        /// Walks the active unit with per-frame MoveActive calls, recording clip frames and joint
        /// motion, then settles and takes a still.
        /// </summary>
        private IEnumerator Walk(int unit)
        {
            MM2CarrierMotion motion = Motion(unit);
            WalkRecord record = new WalkRecord
            {
                unit = unit, kind = duel.KindOf(unit).ToString(), start = duel.CarrierPosition(unit), requested = WalkDistance,
                stepsBefore = motion == null ? 0 : motion.StepsTaken,
                distanceBefore = motion == null ? 0f : motion.DistanceTravelled
            };
            Quaternion[] before = Joints(motion);
            // The walk heads towards the nearest opponent: left if that opponent's x is smaller,
            // otherwise right, including when NearestOpponent returns a negative index.
            int threat = duel.NearestOpponent(unit);
            float direction = threat >= 0 && duel.CarrierPosition(threat).x < record.start.x ? -1f : 1f;
            Segment("walk-" + record.kind.ToLowerInvariant());
            // Nine warm-up ticks give five clip frames (segment frames 0, 2, 4, 6, 8) of the
            // stance before movement.
            for (int warm = 0; warm < 9; warm++) yield return Tick(true);
            float moved = 0f, blockedTime = 0f;
            // Each frame asks for 1.1/60 ≈ 0.0183 units, so an unobstructed 1.4-unit walk takes
            // about 77 frames. The 240-frame cap is 4 s of simulation.
            while (moved < WalkDistance && duel.CanAct && record.frames < 240)
            {
                float beforeX = duel.CarrierPosition(unit).x;
                duel.MoveActive(direction * WalkSpeed / SimFps);
                float step = Mathf.Abs(duel.CarrierPosition(unit).x - beforeX);
                moved += step;
                // A push against a ledge or a blocking body can make no forward
                // progress: after 0.2 s without movement reverse once, then stop.
                if (step < 0.0001f) blockedTime += 1f / SimFps; else blockedTime = 0f;
                if (blockedTime > 0.2f && !record.reversed) { record.reversed = true; direction = -direction; blockedTime = 0f; }
                else if (blockedTime > 0.2f) break;
                record.frames++;
                yield return Tick(true);
                // Rotation is measured against the pose captured before the walk, so it records
                // the largest joint swing seen so far.
                record.maximumJointRotation = Mathf.Max(record.maximumJointRotation, MaxRotation(motion, before));
            }
            // SimFps * 3 / 10 is 18 ticks, which is 0.3 s of settling after the last move.
            for (int settle = 0; settle < SimFps * 3 / 10; settle++)
            {
                yield return Tick(true);
                record.maximumJointRotation = Mathf.Max(record.maximumJointRotation, MaxRotation(motion, before));
            }
            record.end = duel.CarrierPosition(unit);
            record.moved = moved;
            record.stepsAfter = motion == null ? 0 : motion.StepsTaken;
            record.distanceAfter = motion == null ? 0f : motion.DistanceTravelled;
            // A walk counts as articulated only if some joint turned more than 3 degrees. Verify
            // also needs more than 0.3 units moved.
            record.articulated = record.maximumJointRotation > 3f;
            report.walks.Add(record);
            StillNow("walk-" + record.kind.ToLowerInvariant(), MM2BodyGeometry.Center(record.end));
        }

        /// <summary>
        /// Keeps only the rotation of each joint pose, in CaptureJointPoses order. It returns an
        /// empty array without motion, which makes MaxRotation compare nothing.
        /// </summary>
        private static Quaternion[] Joints(MM2CarrierMotion motion)
        {
            if (motion == null) return new Quaternion[0];
            MM2CarrierMotion.JointPose[] poses = motion.CaptureJointPoses();
            Quaternion[] result = new Quaternion[poses.Length];
            for (int index = 0; index < poses.Length; index++) result[index] = poses[index].rotation;
            return result;
        }

        /// <summary>
        /// Compares joints by index up to the shorter array, returning the largest angle in
        /// degrees. It returns 0 with no motion or an empty baseline.
        /// </summary>
        private static float MaxRotation(MM2CarrierMotion motion, Quaternion[] before)
        {
            if (motion == null) return 0f;
            MM2CarrierMotion.JointPose[] poses = motion.CaptureJointPoses();
            float maximum = 0f;
            for (int index = 0; index < poses.Length && index < before.Length; index++)
                maximum = Mathf.Max(maximum, Quaternion.Angle(before[index], poses[index].rotation));
            return maximum;
        }

        private struct Aim { public bool ok; public float angle, power, score; public MM2LayeredFlight.Result hit; }

        // Deterministic aim search with the live-aim math. Harmless shots are
        // penalised for any damage and for undermining a living carrier; attack
        // shots reward damage to the chosen target.
        private Aim Choose(int target, bool harmless)
        {
            // Grid search: angles 15..75 in steps of 3 and powers 20..100 in steps of 4 give 21 ×
            // 21 = 441 traced shots. Each trace uses the same model, wind and body list as live
            // aiming.
            MM2LayeredTerrain model = duel.LayeredModel;
            int shooter = duel.ActivePlayer;
            // Only facing is used from the drag anchor. It sets both the muzzle offset and the
            // launch direction.
            duel.TryDragAnchor(out Vector2 anchor, out float bodyPixels, out int facing);
            Vector2[] bodies = new Vector2[duel.UnitCount];
            for (int unit = 0; unit < bodies.Length; unit++)
                bodies[unit] = duel.Living(unit) ? (Vector2)duel.CarrierPosition(unit) : new Vector2(-10000f, -10000f);
            Vector2 feet = bodies[shooter];
            Aim best = new Aim { score = float.NegativeInfinity };
            for (int angle = 15; angle <= 75; angle += 3)
            {
                for (int power = 20; power <= 100; power += 4)
                {
                    Vector2 muzzle = MM2LayeredFlight.Muzzle(model, feet, angle, facing);
                    MM2LayeredFlight.Result hit = MM2LayeredFlight.Trace(model, muzzle, MM2Ballistics.Launch(angle, power, facing), duel.Wind, bodies, shooter, 0);
                    // Shots with no contact, or contact sooner than 0.2 s, are discarded before
                    // scoring.
                    if (!hit.Contact || hit.Time < .2f) continue;
                    float value = 0f;
                    for (int victim = 0; victim < bodies.Length; victim++)
                    {
                        if (!duel.Living(victim)) continue;
                        bool direct = hit.Unit == victim;
                        float distanceToBody = Vector2.Distance(hit.Point, MM2BodyGeometry.Center(bodies[victim]));
                        float damage = MM2Ballistics.SplashDamage(distanceToBody, direct);
                        bool friendly = duel.SideOf(victim) == duel.SideOf(shooter);
                        // Damage that would kill is weighted 10000 instead of 50. For example, 12
                        // splash on a friend at 100 health costs 600, while 30 direct damage on
                        // the target earns 300 + 200 = 500.
                        if (harmless || friendly) value -= damage * (damage >= duel.HealthOf(victim) ? 10000f : 50f);
                        else if (victim == target) value += damage * 10f + (direct ? 200f : 0f);
                    }
                    if (harmless)
                    {
                        // Harmless shots also prefer landing near the shooter, at 0.1 per unit of
                        // horizontal distance, and lose 1000 for each living carrier whose support
                        // the impact would detach.
                        value -= Mathf.Abs(hit.Point.x - feet.x) * .1f;
                        for (int unit = 0; unit < bodies.Length; unit++)
                            if (duel.Living(unit) && Mathf.Abs(bodies[unit].x - hit.Point.x) < CraterHalfWidth + MM2LayeredBody.HalfWidth + 1f &&
                                model.PreviewSupportLoss(hit.TerrainHit, bodies[unit].x, bodies[unit].y, MM2LayeredBody.HalfWidth).Detached)
                                value -= 1000f;
                    }
                    // The comparison is strict, so among equal scores the first in scan order
                    // wins: the lowest angle, then the lowest power. That keeps the choice
                    // deterministic.
                    if (value > best.score) best = new Aim { ok = true, angle = angle, power = power, score = value, hit = hit };
                }
            }
            return best;
        }

        /// <summary>
        /// Waits for readiness, aims with Choose, fires through the normal Fire path, and ticks
        /// until flight, settling and terrain falls are over, recording predicted against actual
        /// results.
        /// </summary>
        private IEnumerator Shoot(ShotRecord record, int target, string clipSegment, bool harmless)
        {
            yield return Ready();
            record.shooter = duel.ActivePlayer; record.kind = duel.KindOf(record.shooter).ToString(); record.intendedTarget = target;
            Aim aim = Choose(target, harmless);
            Require(aim.ok, "no deterministic aim from unit " + record.shooter);
            record.angle = aim.angle; record.power = aim.power; record.predictedImpact = aim.hit.Point; record.hitUnit = aim.hit.Unit;
            duel.SetAim(aim.angle, aim.power);
            // Baselines taken just before Fire. realContact and removed are measured as
            // differences from them.
            int impacts = duel.ImpactsResolved; int removed = duel.LayeredModel.RemovedCells; int start = frame;
            Require(duel.Fire(), "MM2Duel.Fire refused");
            // Without a clip segment the shot is labelled "exchange" and no clip frames are
            // written.
            Segment(clipSegment ?? "exchange");
            bool clip = clipSegment != null;
            int impactFrame = -1;
            // Bounded at 1200 ticks, which is 20 s of simulation. The loop also leaves as soon as
            // the duel is finished.
            while (duel.IsFlying || duel.Phase == "Settling" || duel.LayeredModel.FallingCount > 0)
            {
                Require(frame - start < 1200, "shot did not resolve");
                if (impactFrame < 0 && duel.ImpactsResolved > impacts) impactFrame = frame;
                // Contact plus a short pause only on the 30 fps MP4 frames. The
                // simulation and every unaffected carrier continue at 60 fps.
                bool sample = clip && (impactFrame < 0
                    ? frame - start >= Mathf.RoundToInt(aim.hit.Time * SimFps) - ClipFps
                    : frame - impactFrame <= SimFps);
                // For example, a predicted flight of 1.5 s starts eligible ticks at frame 90 - 30
                // = 60 after firing, and they continue until 60 ticks past the first resolved
                // impact. Within that window only even segment frames become clip frames.
                yield return Tick(sample);
                if (duel.IsFinished) break;
            }
            // Exactly one new impact counts as real contact. Zero or several impacts leave it
            // false.
            record.realContact = duel.ImpactsResolved == impacts + 1;
            record.actualImpact = duel.LastImpact;
            record.removed = duel.LayeredModel.RemovedCells - removed;
            // framesToReady covers flight, settling and the wait until the next turn can act.
            yield return Ready();
            record.framesToReady = frame - start;
        }

        /// <summary>
        /// A planned vertical carve: the sweep segment, the predicted feet heights before and
        /// after, the terrain hit, and the carrier it undermines.
        /// </summary>
        private struct Carve { public bool ok; public float x, top, bottom, before, after; public MM2LayeredTerrain.Hit hit; public int unit; }

        /// <summary>
        /// Tries 29 vertical sweeps under one carrier and returns the best cut that gives it a
        /// usable drop while leaving every other living carrier's support untouched. ok stays false
        /// if none qualifies.
        /// </summary>
        private Carve ChooseCarve(int unit)
        {
            MM2LayeredTerrain model = duel.LayeredModel;
            Vector2 feet = duel.CarrierPosition(unit);
            Carve best = new Carve();
            float bestScore = float.NegativeInfinity;
            for (int offset = -14; offset <= 14; offset++)
            {
                // x spans ±1.4 units around the feet in 0.1 steps, and each sweep runs from 0.6
                // above the feet down to 2.5 below them.
                float x = feet.x + offset * .1f, top = feet.y + .6f, bottom = feet.y - 2.5f;
                if (!model.Sweep(x, top, x, bottom, CarveRadius, out MM2LayeredTerrain.Hit hit)) continue;
                MM2LayeredTerrain.SupportPreview preview = model.PreviewSupportLoss(hit, feet.x, feet.y, MM2LayeredBody.HalfWidth);
                // The cut must remove cells under this carrier's footprint and produce a drop
                // UsableDrop accepts.
                if (preview.Removed <= 0 || !UsableDrop(preview.Before, preview.After, model.BottomY)) continue;
                bool othersUnaffected = true;
                for (int other = 0; other < duel.UnitCount; other++)
                {
                    if (other == unit || !duel.Living(other)) continue;
                    Vector2 otherFeet = duel.CarrierPosition(other);
                    MM2LayeredTerrain.SupportPreview otherPreview = model.PreviewSupportLoss(hit, otherFeet.x, otherFeet.y, MM2LayeredBody.HalfWidth);
                    // Another carrier counts as unaffected only if its predicted height changes by
                    // less than 0.001 and none of its footprint cells are removed.
                    othersUnaffected &= Mathf.Abs(otherPreview.Before - otherPreview.After) < 1e-3f &&
                        otherPreview.FootprintRemoved == 0;
                }
                if (!othersUnaffected) continue;
                // Prefer a drop close to 1.2 units, cut near the feet.
                float score = -Mathf.Abs(preview.Before - preview.After - 1.2f) - Mathf.Abs(offset) * .02f;
                // For example, a 1.0 drop at offset 3 scores -0.2 - 0.06 = -0.26, and a 1.4 drop
                // at offset 0 scores -0.2. The centred cut wins.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = new Carve { ok = true, x = x, top = top, bottom = bottom, before = preview.Before, after = preview.After, hit = hit, unit = unit };
                }
            }
            return best;
        }

        /// <summary>
        /// Cuts terrain under one living carrier without firing, then ticks through its fall,
        /// landing and settling and records whether the fall stayed isolated from the others and
        /// left the turn unchanged.
        /// </summary>
        private IEnumerator SupportLoss()
        {
            SupportRecord record = report.support;
            Carve carve = new Carve();
            int active = duel.ActivePlayer;
            // Carriers are tried in Core order and the first carrier with a qualifying carve is
            // used. Once carve.ok is set, no further ChooseCarve calls happen.
            foreach (CarrierKind wanted in Core)
                for (int unit = 0; unit < duel.UnitCount && !carve.ok; unit++)
                    if (duel.Living(unit) && duel.KindOf(unit) == wanted) carve = ChooseCarve(unit);
            Require(carve.ok, "no controlled carve under any living core carrier gives a survivable isolated drop");
            int subject = carve.unit;
            record.subject = subject; record.kind = duel.KindOf(subject).ToString();
            record.hit = new Vector2(carve.hit.X, carve.hit.Y);
            record.predictedBefore = carve.before; record.predictedAfter = carve.after;
            record.startY = duel.CarrierPosition(subject).y;
            int turn = duel.TurnNumber;
            // Every carrier's position is recorded so the subject's fall can be checked to have
            // moved no one else.
            Vector3[] others = new Vector3[duel.UnitCount];
            for (int unit = 0; unit < others.Length; unit++) others[unit] = duel.CarrierPosition(unit);
            Segment("support-" + record.kind.ToLowerInvariant());
            // Eighteen warm-up ticks give nine clip frames of the intact terrain before the cut.
            for (int warm = 0; warm < 18; warm++) yield return Tick(true);
            StillNow("10-support-before", MM2BodyGeometry.Center(duel.CarrierPosition(subject)));
            int removed = duel.LayeredModel.RemovedCells;
            // The diagnostic cut is tried first. If it returns false, the same sweep is repeated
            // through the public model calls.
            if (duel.LayeredDiagnosticCut(carve.x, carve.top, carve.x, carve.bottom))
                record.method = "MM2Duel.LayeredDiagnosticCut (probe-guarded diagnostic hook)";
            else
            {
                // Fallback: the public Sweep/Carve, then the suite's mesh rebuild.
                MM2LayeredTerrain model = duel.LayeredModel;
                // Recomputes the sweep on the live model, because the planned hit came from the
                // same model state, and requires that Carve reports removed cells.
                Require(model.Sweep(carve.x, carve.top, carve.x, carve.bottom, CarveRadius, out MM2LayeredTerrain.Hit hit) && model.Carve(hit) > 0,
                    "controlled carve removed nothing");
                // The model edit alone does not update the suite's visible mesh. SyncMesh rebuilds
                // it from the model.
                scene.Suite.SyncMesh();
                record.method = "public MM2LayeredTerrain.Sweep/Carve + MM2ArenaSuiteArena.SyncMesh (diagnostic guard not extended)";
            }
            record.removed = duel.LayeredModel.RemovedCells - removed;
            record.carveFrame = frame;

            // Framing assertions only; no frame is skipped or time jumped, so the
            // proof records a genuine suspension, the authoritative landing, then
            // the sustained settling window and the ordinary handoff to readiness.
            float settledTime = 0f;
            // Exits after 3 s (180 ticks) if no suspension was ever seen. Once support is lost, it
            // ticks until 1.2 s (72 ticks) have accumulated with landing seen, turn ready and
            // nothing falling. Twelve seconds is the limit either way.
            do
            {
                Require(frame - record.carveFrame < SimFps * 12, "controlled fall did not settle");
                yield return Tick(true);
                if (record.landedFrame >= 0 && duel.TurnReady && duel.LayeredModel.FallingCount == 0)
                {
                    settledTime += 1f / SimFps;
                    if (settledTime >= 1.2f) break;
                }
            }
            while (record.supportLostFrame >= 0 || frame - record.carveFrame <= SimFps * 3);
            StillNow("11-support-landed", MM2BodyGeometry.Center(duel.CarrierPosition(subject)));
            // readyFrame also closes ObserveSupport's window, so the pass shot that follows cannot
            // change the support record.
            yield return Ready();
            record.readyFrame = frame;
            record.landedY = duel.CarrierPosition(subject).y;
            // A fall needs an observed suspension and more than 0.2 units of height lost. A
            // landing needs a grounded frame after the suspension and the unit to still be
            // grounded now.
            record.fell = record.supportLostFrame >= 0 && record.startY - record.landedY > .2f;
            record.landed = record.landedFrame > record.supportLostFrame && duel.UnitGrounded(subject);
            record.survived = duel.Living(subject);
            record.turnPreserved = duel.TurnNumber == turn && duel.ActivePlayer == active;
            record.otherCarriersUnaffected = true;
            // The squared-distance test allows at most 0.001 units of movement for each other
            // carrier.
            for (int unit = 0; unit < others.Length; unit++)
                if (unit != subject) record.otherCarriersUnaffected &= (duel.CarrierPosition(unit) - others[unit]).sqrMagnitude < 1e-6f;

            // If the fallen carrier is the active one and has moves left, it walks again, which
            // records walking on the changed ground.
            if (subject == active && duel.CanAct && duel.MovesRemaining > .2f) yield return Walk(active);
            ShotRecord passShot = new ShotRecord { shot = report.walkShots.Count, purpose = "turn pass after controlled fall (harmless terrain shot)" };
            report.walkShots.Add(passShot);
            yield return Shoot(passShot, -1, "support-pass", true);
        }

        /// <summary>
        /// Tracks only the carved subject, from the carve until readyFrame is set, and derives
        /// support-loss timing from physics grounding on each tick.
        /// </summary>
        private void ObserveSupport(int unit, MM2CarrierTerrainState.Snapshot snap, bool grounded, float vy, bool agrees)
        {
            SupportRecord support = report.support;
            if (unit != support.subject || support.carveFrame < 0 || support.readyFrame >= 0) return;
            // Counts ticks where a valid terrain snapshot disagrees with physics grounding. Verify
            // fails the run if any were seen.
            if (!agrees) support.terrainMismatchFrames++;
            if (snap.Valid && snap.LostSupport) support.terrainLostSupportSeen = true;
            if (snap.Valid && snap.Landed) support.terrainLandedSeen = true;
            // First suspension only: the landing is the first grounded frame
            // after support was lost.
            if (support.supportLostFrame < 0 && !grounded) support.supportLostFrame = frame;
            if (support.supportLostFrame >= 0 && support.landedFrame < 0)
            {
                // vy is negative while falling, so peakFallSpeed keeps the largest downward speed
                // between the suspension and the landing.
                support.peakFallSpeed = Mathf.Max(support.peakFallSpeed, -vy);
                if (grounded)
                {
                    support.landedFrame = frame;
                    support.landingSpeed = support.peakFallSpeed;
                    // For example, support lost at frame 300 and landed at frame 342 gives (342 -
                    // 300) / 60 = 0.7 s airborne. landingSpeed is the peak fall speed rather than
                    // the speed on the last frame.
                    support.airTime = (support.landedFrame - support.supportLostFrame) / (float)SimFps;
                }
            }
        }

        /// <summary>
        /// Plays the current match to the scheduled winner using only fired shots, then ticks a 5 s
        /// ending window and judges each carrier's ending pose.
        /// </summary>
        private IEnumerator Ending(int match, int winnerSide)
        {
            EndingRecord record = new EndingRecord { match = match, winnerSide = winnerSide, label = (winnerSide == 0 ? "Team A (Post, Relay)" : "Team B (Cargo, Zip)") + " wins by real Fire() damage" };
            report.endings.Add(record);
            int startShots = duel.ShotsFired;
            // Joint rotations at the start of the match, used as the baseline for measuring ending
            // articulation.
            Quaternion[][] bases = new Quaternion[duel.UnitCount][];
            for (int unit = 0; unit < duel.UnitCount; unit++) bases[unit] = Joints(Motion(unit));
            while (!duel.IsFinished)
            {
                // Counts shots from this match only. The run fails once 48 have been fired without
                // a finish.
                Require(duel.ShotsFired - startShots < MaxShotsPerMatch, "ending " + match + " not reached within " + MaxShotsPerMatch + " shots");
                yield return Ready();
                if (duel.IsFinished) break;
                int shooter = duel.ActivePlayer;
                // The scheduled side attacks the weakest living enemy. The other side fires
                // harmless shots with no target, so only the scheduled side can win.
                bool attack = duel.SideOf(shooter) == winnerSide;
                int target = attack ? Weakest(1 - winnerSide, shooter) : -1;
                ShotRecord shot = new ShotRecord { shot = duel.ShotsFired - startShots, purpose = attack ? "decisive-side attack" : "losing-side harmless shot" };
                record.shotLog.Add(shot);
                yield return Shoot(shot, target, null, harmless: !attack);
            }
            record.shots = duel.ShotsFired - startShots;
            // Legal means the duel itself declares the scheduled winner, with every loser dead and
            // at least one winner still alive.
            record.legal = duel.Winner == winnerSide && duel.LivingOnSide(1 - winnerSide) == 0 && duel.LivingOnSide(winnerSide) > 0;
            Require(record.legal, "ending " + match + " winner " + duel.Winner + " does not match the scheduled result");
            record.finishedFrame = frame;

            // Root positions at the moment of finishing. Winners must not drift from them during
            // the ending window.
            Vector3[] roots = new Vector3[duel.UnitCount];
            for (int unit = 0; unit < duel.UnitCount; unit++)
            {
                EndingActor actor = new EndingActor { unit = unit, kind = duel.KindOf(unit).ToString(), role = duel.SideOf(unit) == winnerSide ? "winner" : "loser" };
                record.actors.Add(actor);
                roots[unit] = duel.CarrierPosition(unit);
            }
            Segment("ending-" + match + "-" + (winnerSide == 0 ? "team-a" : "team-b") + "-wins");
            // 5 s at 60 fps is 300 ticks. The still at elapsed 90 is taken 1.5 s in.
            int totalFrames = Mathf.RoundToInt(EndingSeconds * SimFps);
            for (int elapsed = 0; elapsed < totalFrames; elapsed++)
            {
                yield return Tick(true);
                for (int unit = 0; unit < duel.UnitCount; unit++)
                {
                    EndingActor actor = record.actors[unit];
                    MM2CarrierMotion motion = Motion(unit);
                    if (motion == null) continue;
                    // Records each ending phase the first time it appears, with its tick, so the
                    // order of phases is kept.
                    if (!actor.phases.Contains(motion.EndingPhase)) { actor.phases.Add(motion.EndingPhase); actor.phaseFrames.Add(elapsed); }
                    if (motion.EndingComplete && actor.completeFrame < 0) actor.completeFrame = elapsed;
                    actor.maximumJointRotation = Mathf.Max(actor.maximumJointRotation, MaxRotation(motion, bases[unit]));
                    actor.rootDriftAfterFinish = Mathf.Max(actor.rootDriftAfterFinish, Vector3.Distance(roots[unit], duel.CarrierPosition(unit)));
                    actor.finalPhase = motion.EndingPhase; actor.complete = motion.EndingComplete;
                }
                if (elapsed == SimFps * 3 / 2) StillNow("ending-" + match + "-t1.5", null);
            }
            record.frames = totalFrames;
            foreach (EndingActor actor in record.actors)
            {
                string rolePhase = actor.role == "winner" ? "celebrating" : "knockout";
                string expected = actor.role == "winner" ? "victorious" : "defeated";
                // Winners must have shown both "celebrating" and "victorious". Losers must have
                // shown "defeated".
                actor.distinct = actor.phases.Contains(expected) && (actor.role == "loser" || actor.phases.Contains(rolePhase));
                actor.articulated = actor.maximumJointRotation > 3f;
                MM2CarrierMotion motion = Motion(actor.unit);
                Vector3 visualFeet = duel.CarrierPosition(actor.unit);
                // The visible feet are the root position lowered by the motion's cosmetic ending
                // drop. Grounding and the close-up still use this point.
                visualFeet.y -= motion.EndingCosmeticDrop;
                actor.visualFeetY = visualFeet.y;
                actor.grounded = VisualGrounded(actor.unit);
                // Falling out counts only if the motion reports it and the visible feet are more
                // than 1 unit below the terrain bottom.
                actor.fellOut = motion.EndingFellOut && visualFeet.y < duel.LayeredModel.BottomY - 1f;
                StillNow("ending-" + match + "-" + actor.role + "-" + actor.kind.ToLowerInvariant(), MM2BodyGeometry.Center(visualFeet));
            }
            // Every actor must complete, be distinct, articulate over 3 degrees, and end grounded
            // or fallen out. Winners must also drift less than 0.001 from their finishing root.
            record.passed = record.legal && record.actors.TrueForAll(actor => actor.complete && actor.distinct && actor.articulated &&
                (actor.grounded || actor.fellOut) && (actor.role == "loser" || actor.rootDriftAfterFinish < .001f));
        }

        /// <summary>
        /// Checks the carrier's visible feet, not its gameplay root, against the terrain. It
        /// returns false while the ending reports airborne or fell-out, or when data is missing.
        /// </summary>
        private bool VisualGrounded(int unit)
        {
            MM2CarrierMotion motion = Motion(unit);
            MM2LayeredTerrain model = duel.LayeredModel;
            if (motion == null || model == null || motion.EndingAirborne > .01f || motion.EndingFellOut) return false;
            Vector3 visual = duel.CarrierPosition(unit);
            visual.y -= motion.EndingCosmeticDrop;
            float centerTop, centerBottom, frontWorld, backWorld;
            // Needs footprint contact and balance contacts, with frontWorld at most 0.025 right of
            // the visible x and backWorld at most 0.025 left of it.
            return model.FootContacts(visual.x, visual.y, MM2LayeredBody.HalfWidth, out centerTop, out centerBottom) &&
                model.BalanceContacts(visual.x, visual.y, MM2LayeredBody.HalfWidth, .0625f, out frontWorld, out backWorld) &&
                frontWorld <= visual.x + .025f && backWorld >= visual.x - .025f;
        }

        /// <summary>
        /// After a real knockout, cuts the ground under one knocked-out carrier and checks that
        /// only the cosmetic pose falls and the HUD tag follows it, while gameplay state stays
        /// fixed.
        /// </summary>
        private IEnumerator DefeatedSupportLoss()
        {
            DefeatedSupportRecord record = report.defeatedSupport;
            MM2LayeredTerrain model = duel.LayeredModel;
            MM2LayeredTerrain.Hit best = new MM2LayeredTerrain.Hit(); float bestScore = float.NegativeInfinity;
            for (int unit = 0; unit < duel.UnitCount; unit++)
            {
                // Only dead carriers whose visible feet are grounded are candidates. The best cut
                // over all of them is kept.
                if (!duel.Living(unit) && VisualGrounded(unit))
                {
                    Vector2 feet = duel.CarrierPosition(unit);
                    feet.y -= Motion(unit).EndingCosmeticDrop;
                    for (int offset = -10; offset <= 10; offset++)
                    {
                        float x = feet.x + offset * .1f;
                        if (!model.Sweep(x, feet.y + .5f, x, feet.y - 3f, CarveRadius, out MM2LayeredTerrain.Hit hit)) continue;
                        MM2LayeredTerrain.SupportPreview preview = model.PreviewSupportLoss(hit, feet.x, feet.y, MM2LayeredBody.HalfWidth);
                        if (!UsableDrop(preview.Before, preview.After, model.BottomY)) continue;
                        // Unlike ChooseCarve, this prefers the largest usable drop. For example, a
                        // 2.0 drop at offset 4 scores 1.96 and beats a 1.5 drop at offset 0.
                        float score = preview.Before - preview.After - Mathf.Abs(offset) * .01f;
                        if (score > bestScore) { bestScore = score; best = hit; record.unit = unit; record.beforeFeet = feet.y; }
                    }
                }
            }
            // record.unit starts at -1 and is set only when some candidate cut passes UsableDrop.
            Require(record.unit >= 0, "real knockout with a removable surviving floor is required");
            record.kind = duel.KindOf(record.unit).ToString();
            Vector3 knocked = duel.CarrierPosition(record.unit);
            // Gameplay baselines that must be exactly unchanged after the cut and the 4 s of
            // ticks.
            int winner = duel.Winner, shots = duel.ShotsFired, turn = duel.TurnNumber; float hp = duel.HealthOf(record.unit);
            Segment("defeated-support-" + record.kind.ToLowerInvariant());
            StillNow("defeated-support-before", MM2BodyGeometry.Center(new Vector3(knocked.x, record.beforeFeet, knocked.z)));
            record.hudBeforeError = HudFeetError(record.unit, new Vector3(knocked.x, record.beforeFeet, knocked.z));
            // The screenshot records the HUD as drawn on screen, which the SceneCamera render does
            // not include. WritePng takes the texture and destroys it.
            WritePng(ScreenCapture.CaptureScreenshotAsTexture(), "defeated-support-hud-before.png");
            // The cut uses the planned hit directly on the model, and SyncMesh then makes it
            // visible.
            record.removed = model.Carve(best);
            Require(record.removed > 0, "post-knockout controlled cut removed terrain");
            scene.Suite.SyncMesh();
            // 240 ticks (4 s) let the cosmetic fall finish before measuring.
            for (int additional = 0; additional < SimFps * 4; additional++) yield return Tick(true);
            // The root must stay at knocked.y, so the visible feet after the cut are that height
            // minus the new cosmetic drop.
            record.afterFeet = knocked.y - Motion(record.unit).EndingCosmeticDrop;
            record.fell = record.beforeFeet - record.afterFeet > .1f;
            record.grounded = VisualGrounded(record.unit);
            // Exact vector and float equality: any change in the dead carrier's root or health, or
            // in winner, shot count or turn, fails the gameplay check.
            record.gameplayUnchanged = duel.CarrierPosition(record.unit) == knocked && duel.HealthOf(record.unit) == hp &&
                duel.Winner == winner && duel.ShotsFired == shots && duel.TurnNumber == turn;
            record.hudAfterError = HudFeetError(record.unit, new Vector3(knocked.x, record.afterFeet, knocked.z));
            // The HUD tag must sit within 0.5 screen pixels of the visible feet both before and
            // after the fall.
            record.hudTracked = record.hudBeforeError <= .5f && record.hudAfterError <= .5f;
            record.passed = record.fell && record.grounded && record.gameplayUnchanged && record.hudTracked;
            StillNow("defeated-support-after", MM2BodyGeometry.Center(new Vector3(knocked.x, record.afterFeet, knocked.z)));
            WritePng(ScreenCapture.CaptureScreenshotAsTexture(), "defeated-support-hud-after.png");
            Require(record.passed, "defeated carrier must fall and settle after a later support removal");
        }

        /// <summary>
        /// Compares the bottom of the HUD body rectangle, scaled by the HUD's last scale, with the
        /// visible feet projected to the screen. It returns float.MaxValue if there is no HUD or
        /// the tag is not drawn.
        /// </summary>
        private float HudFeetError(int unit, Vector3 visibleFeet)
        {
            MM2Hud hud = GetComponent<MM2Hud>();
            if (hud == null || !hud.TagDrawn(unit)) return float.MaxValue;
            Vector3 screen = duel.ArenaCamera.WorldToScreenPoint(visibleFeet);
            // Camera screen y starts at the bottom while the HUD rectangle's y starts at the top,
            // so the projected y is flipped with Screen.height.
            float expectedBottom = Screen.height - screen.y;
            return Mathf.Abs(hud.BodyRect(unit).yMax * hud.LastScale - expectedBottom);
        }

        /// <summary>
        /// Picks the living unit on the given side with the lowest health. Healths within 0.01 of
        /// each other tie, and the tie goes to the unit horizontally nearest the shooter. It
        /// returns -1 if the side has no living unit.
        /// </summary>
        private int Weakest(int side, int shooter)
        {
            int best = -1; float bestHealth = float.PositiveInfinity, distance = float.PositiveInfinity;
            for (int unit = 0; unit < duel.UnitCount; unit++)
            {
                if (duel.SideOf(unit) != side || !duel.Living(unit)) continue;
                float health = duel.HealthOf(unit);
                float d = Mathf.Abs(duel.CarrierPosition(unit).x - duel.CarrierPosition(shooter).x);
                if (health < bestHealth - .01f || (Mathf.Abs(health - bestHealth) <= .01f && d < distance)) { best = unit; bestHealth = health; distance = d; }
            }
            return best;
        }

        /// <summary>
        /// Collects every unmet objective by name. Any entry fails the run and the list becomes the
        /// failure text.
        /// </summary>
        private bool Verify()
        {
            List<string> missing = new List<string>();
            if (report.walks.Count < 4) missing.Add("four walks");
            HashSet<string> walked = new HashSet<string>();
            foreach (WalkRecord w in report.walks)
                if (w.moved > .3f && w.articulated) walked.Add(w.kind);
            foreach (CarrierKind kind in Core) if (!walked.Contains(kind.ToString())) missing.Add("walk " + kind);
            SupportRecord s = report.support;
            if (!(s.fell && s.landed && s.survived && s.turnPreserved && s.otherCarriersUnaffected))
                missing.Add("controlled support loss/fall/landing");
            if (s.terrainMismatchFrames > 0)
                missing.Add("MM2CarrierTerrainState disagrees with physics grounding on " + s.terrainMismatchFrames + " frames");
            HashSet<string> won = new HashSet<string>(), lost = new HashSet<string>();
            foreach (EndingRecord e in report.endings)
            {
                if (!e.passed) missing.Add("ending " + e.match);
                // A kind is credited only when its ending completed. Each Core kind must be
                // credited once as winner and once as loser across the endings.
                foreach (EndingActor a in e.actors) if (a.complete) (a.role == "winner" ? won : lost).Add(a.kind);
            }
            foreach (CarrierKind kind in Core)
            {
                if (!won.Contains(kind.ToString())) missing.Add(kind + " win");
                if (!lost.Contains(kind.ToString())) missing.Add(kind + " loss");
            }
            // The rematch flag is checked only when both endings exist. A run that stopped earlier
            // already fails on the missing objectives above.
            if (report.endings.Count == 2 && !report.endings[0].rematchReset) missing.Add("rematch reset");
            report.clipSeconds = report.clipFrames / (float)ClipFps;
            if (missing.Count > 0) report.failure = "Objectives missing: " + string.Join(", ", missing);
            return missing.Count == 0;
        }

        /// <summary>
        /// Writes one still named by a two-digit running index. frames is increased too, so it
        /// counts stills plus clip frames.
        /// </summary>
        private void StillNow(string name, Vector2? focus)
        {
            string relative = report.stills.ToString("D2") + "-" + name + ".png";
            // An overview frames the suite center at full still width; a close
            // look renders a 3.2-unit view around the focus.
            WritePng(focus.HasValue ? RenderFixed(DefaultClipWidth, focus, 3.2f, 1440) :
                RenderFixed(options.width, null, 0f), relative);
            report.stills++; report.frames++;
            // Links the still to the most recent sample so the report can match images to runtime
            // data.
            if (report.samples.Count > 0) report.samples[report.samples.Count - 1].still = relative;
        }

        // Retarget the SceneCamera position, rect, aspect and orthographic size,
        // submit through URP SingleCameraRequest, then restore the camera.
        private Texture2D RenderFixed(int width, Vector2? focus, float closeSize, int closeHeight = 0)
        {
            // Renders the SceneCamera once into an off-screen texture at the requested size and
            // returns the pixels. The caller owns the returned texture.
            Camera camera = scene.SceneCamera;
            Transform cameraTransform = camera.transform;
            Vector3 originalPosition = cameraTransform.position;
            Rect originalRect = camera.rect;
            float originalSize = camera.orthographicSize, originalAspect = camera.aspect;
            RenderTexture originalTarget = camera.targetTexture;
            // A close-up uses the explicit closeHeight, so StillNow's close-ups are 2560×1440.
            // Overview renders take HeightFor of the width.
            int height = focus.HasValue ? closeHeight : HeightFor(width);
            RenderTexture render = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            render.Create();
            try
            {
                Vector3 forward = cameraTransform.forward;
                // Finds where the camera's forward ray meets the z = 0 plane. For example, a
                // camera at z = -10 looking along +z gives plane = 10 and onPlane = (x, y, 0). It
                // then shifts the camera in x and y so that point lands on the goal.
                float plane = Mathf.Abs(forward.z) > 1e-5f ? -originalPosition.z / forward.z : 0f;
                Vector3 onPlane = originalPosition + forward * plane;
                Vector2 goal = focus ?? MM2ArenaSuiteProof.BaseCenter;
                cameraTransform.position = originalPosition + new Vector3(goal.x - onPlane.x, goal.y - onPlane.y, 0f);
                camera.rect = new Rect(0f, 0f, 1f, 1f);
                // Orthographic size is half the view height: a close-up shows 6.4 units from top
                // to bottom, and an overview uses half the suite's view height.
                camera.orthographicSize = focus.HasValue ? closeSize : MM2ArenaSuiteProof.ViewHeight(6336, 2688) * .5f;
                // Matching the aspect to the target texture keeps the framing unstretched at any
                // output size.
                camera.aspect = width / (float)height;
                RenderPipeline.SubmitRenderRequest(camera, new UniversalRenderPipeline.SingleCameraRequest { destination = render });
                RenderTexture previousTarget = RenderTexture.active;
                RenderTexture.active = render;
                // The render texture is read back as 8-bit RGB without alpha, and the previous
                // active render texture is restored afterwards.
                Texture2D image = new Texture2D(width, height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                image.Apply();
                RenderTexture.active = previousTarget;
                return image;
            }
            finally
            {
                // The finally block restores the camera even if rendering or readback throws, and
                // releases and destroys the temporary render texture.
                cameraTransform.position = originalPosition;
                camera.rect = originalRect;
                camera.orthographicSize = originalSize;
                camera.aspect = originalAspect;
                camera.targetTexture = originalTarget;
                render.Release();
                Destroy(render);
            }
        }

        /// <summary>
        /// Takes ownership of image and always destroys it, even on failure. The PNG is written
        /// relative to the output folder.
        /// </summary>
        private void WritePng(Texture2D image, string relative)
        {
            // Copy the pixels synchronously, then encode and write the PNG
            // off-thread behind a bounded queue.
            string path = Path.Combine(options.output, relative);
            byte[] data;
            UnityEngine.Experimental.Rendering.GraphicsFormat format;
            uint w, h;
            try
            {
                // The raw bytes and format are copied out before the texture is destroyed. The
                // worker thread only touches these copies, never the Unity object.
                data = image.GetRawTextureData();
                format = image.graphicsFormat;
                w = (uint)image.width;
                h = (uint)image.height;
                // Blocks while queued bytes plus this image would exceed 256 MiB. For example,
                // with 250 MiB pending a 20 MiB frame waits. Once nothing is pending, even an
                // image larger than the cap proceeds.
                while (Interlocked.Read(ref pendingBytes) + data.Length > MaxPendingBytes && Volatile.Read(ref pendingWrites) > 0)
                    Thread.Sleep(1);
                Interlocked.Increment(ref pendingWrites);
                Interlocked.Add(ref pendingBytes, data.Length);
                // Counters are raised before queueing, so DrainWrites sees the write as pending
                // from now on.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        byte[] png = ImageConversion.EncodeArrayToPNG(data, format, w, h);
                        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                            stream.Write(png, 0, png.Length);
                    }
                    catch (Exception error)
                    {
                        // Only the first write error is kept. Later failures are dropped, and
                        // DrainWrites reports this one.
                        lock (writeLock) { if (writeError == null) writeError = relative + ": " + error.Message; }
                    }
                    finally
                    {
                        // Runs whether the write succeeded or failed, so the queue size and
                        // pending count always go back down.
                        Interlocked.Add(ref pendingBytes, -data.Length);
                        Interlocked.Decrement(ref pendingWrites);
                    }
                });
            }
            finally { Destroy(image); }
        }

        /// <summary>
        /// Waits up to 120 s of real time for queued writes, then returns and clears the first
        /// error. It returns null when everything finished cleanly.
        /// </summary>
        private string DrainWrites()
        {
            float wait = Time.realtimeSinceStartup;
            while (Volatile.Read(ref pendingWrites) > 0 && Time.realtimeSinceStartup - wait < 120f) Thread.Sleep(1);
            lock (writeLock)
            {
                string first = writeError;
                writeError = null;
                // If writes are still pending after the wait, a note is appended to whatever error
                // was recorded.
                return Volatile.Read(ref pendingWrites) > 0 ? first + " writes still pending after 120 s" : first;
            }
        }

        /// <summary>
        /// Writes an ffconcat list for the clip frames and stores an ffmpeg command in the report.
        /// It does nothing without clip frames or an output path.
        /// </summary>
        private void WriteConcat()
        {
            if (report.clip.Count == 0 || string.IsNullOrEmpty(options.output)) return;
            List<float> times = new List<float>();
            // Frames are spaced at 1/30 s, so frame index 45 gets time 1.5. Segment gaps in
            // simulation time are dropped and kept only in clipSimTimes.
            for (int index = 0; index < report.clip.Count; index++) times.Add(index / (float)ClipFps);
            report.concatFile = "clip/signature.ffconcat";
            // ClipFrame(0) is true with Stride 2, so each listed frame gets a 1/30 s duration.
            File.WriteAllText(Path.Combine(options.output, report.concatFile), MM2ArenaSuiteProof.ConcatList(report.clip, times, ClipFrame(0) ? 1f / ClipFps : 1f / SimFps));
            // The command joins the listed frames into a constant 30 fps H.264 file inside the
            // clip folder. It is only recorded in the report, never run.
            report.encodeCommand = "cd clip && ffmpeg -f concat -safe 0 -i signature.ffconcat -fps_mode cfr -r " +
                ClipFps + " -pix_fmt yuv420p -c:v libx264 -crf 16 signature.mp4   # " + report.clip.Count +
                " frames; segments joined (see samples[].segment / clipSimTimes)";
        }
    }
}
