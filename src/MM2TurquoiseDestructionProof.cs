/*
 * Drives a scripted Turquoise match from command-line flags and records evidence that terrain
 * damage and debris behave as checked, writing a JSON report and optionally a PNG sequence. Start
 * rejects realtime and sequence together, picks an output directory and, in sequence mode, pins
 * Time.captureFramerate and starts the Recorder coroutine before launching Run. Run steps the
 * ExecutionStates coroutine by hand so that any exception thrown by Require ends the script, then
 * writes the report (and the sequence manifest) and quits with exit code 0 on pass or 3 on fail.
 * ExecutionStates fires three shots aimed by the static Choose search, samples every rendered
 * frame into a Shot from Fire until debris settles, then checks rematch, home and arena switching.
 * BeginWindow, SetPhase and EndWindow share the recording state with Recorder, and RestoreSequence
 * hands the capture framerate back when the run ends or the component is disabled or destroyed.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Debug=UnityEngine.Debug;

namespace Moonmail2
{
    /// <summary>
    /// Disposable Turquoise destruction proof. Runs three ordinary aim-and-fire shots (real bomb
    /// flight + collision) on the visible Turquoise surface, either with the original effects
    /// (control) or the new debris. It records PNGs, per-frame raw monotonic samples from Fire
    /// to debris settle, and object/collision/surface data, then checks that rematch, home and
    /// arena switching clear all damage.
    /// Argv: [--mm2-turquoise-destruction-proof] [--mm2-turquoise-destruction-realtime]
    /// [--mm2-turquoise-destruction-output PATH]
    /// [--mm2-turquoise-destruction-sequence] (mutually exclusive with realtime).
    /// </summary>
    public sealed class MM2TurquoiseDestructionProof : MonoBehaviour
    {
        public const string Flag = "--mm2-turquoise-destruction-proof";
        /// <summary>
        /// The argument after this switch is the output directory; when the switch is absent or
        /// last in argv, Start falls back to a folder under Application.persistentDataPath named
        /// after the report mode.
        /// </summary>
        public const string OutputFlag = "--mm2-turquoise-destruction-output";
        /// <summary>
        /// Choose advances each candidate trajectory by this step up to
        /// MM2Ballistics.MaxFlightSeconds, testing the segment between each pair of consecutive
        /// samples.
        /// </summary>
        public const float SearchDt = 0.008333334f; // the real 1/120 s physics step
        /// <summary>
        /// Minimum horizontal distance, in world units, between a candidate impact x and either
        /// carrier's x; Choose skips impacts closer than this.
        /// </summary>
        public const float CarrierClearance = 3.2f;
        /// <summary>
        /// Radius around each carrier's body point (its position raised 1.1 units) that a
        /// trajectory sample must not enter; the firing carrier is only tested after 0.3 s of
        /// flight so the launch itself is not rejected.
        /// </summary>
        public const float BodyClearance = 2.2f;
        /// <summary>The crater floor must stay inside the visible scene band.</summary>
        public const float MinCraterViewportY = 0.06f;

        /// <summary>
        /// One named capture point inside a shot, with the frame and wall time at which Capture
        /// ran; file stays empty outside visual mode.
        /// </summary>
        [System.Serializable]
        public sealed class Phase
        {
            public string name;
            public string file;
            public int frame;
            public double realtime;
            public float sinceImpact;
        }

        /// <summary>
        /// Everything recorded for one fired shot, serialized into the JSON report. The four sample
        /// lists grow together, one entry per rendered frame added by AddSample, and the
        /// sample-index fields point into them to mark fire, impact, turn completion and settle.
        /// </summary>
        [System.Serializable]
        public sealed class Shot
        {
            public string label;
            public string region;
            public int player;
            public int turnBefore;
            public int turnAfter;
            public int impactFrame;
            public int searched;
            public float aim;
            public float power;
            public float regionMin;
            public float regionMax;
            public float predictedX;
            public float predictedY;
            public float actualX;
            public float actualY;
            public float predictionError;
            public float collisionBase;
            public float collisionBefore;
            public float collisionAfter;
            public float maxRemoval;
            public float removedArea;
            public float laneSurfaceError;
            public float craterViewportY;
            public float hpBefore0;
            public float hpBefore1;
            public float hpAfter0;
            public float hpAfter1;
            public float contactError;
            public float maxTravel;
            public int chunks;
            public int grains;
            public int settledPieces;
            public int activePieces;
            public int genericRocks;
            public bool impacted;
            public bool allSettled;
            public bool turnCompleted;
            public List<Phase> phases = new List<Phase>();
            /// <summary>
            /// Capacity 4096 only preallocates; the lists keep growing if a window runs longer.
            /// </summary>
            public List<float> rawFrameMs = new List<float>(4096);
            public int impactSampleIndex = -1; // first rendered component at/after live collision
            public List<long> stopwatchTicks = new List<long>(4096);
            public List<double> wallSeconds = new List<double>(4096);
            public List<int> frameCounts = new List<int>(4096);
            /// <summary>
            /// Set to 0 right after Fire, because the first sample the flight loop takes is in that
            /// same frame.
            /// </summary>
            public int fireSampleIndex = -1;
            public int turnCompleteSampleIndex = -1;
            public int settledSampleIndex = -1;
        }

        /// <summary>
        /// Snapshot of device, graphics and timing settings filled by Describe; the required size
        /// fields echo the resolution ValidateRealtime enforces.
        /// </summary>
        [System.Serializable]
        public sealed class Environment46
        {
            public bool realtime;
            public int screenWidth;
            public int screenHeight;
            public int requiredWidth = RequiredWidth;
            public int requiredHeight = RequiredHeight;
            public string os;
            public string device;
            public string deviceModel;
            public string cpu;
            public string graphicsDevice;
            public string graphicsApi;
            public string fullScreenMode;
            public int cpuCores;
            public int qualityLevel;
            public int vSyncCount;
            public int targetFrameRate;
            public int captureFramerate;
            public float timeScale;
            public float fixedDeltaTime;
            public float maximumDeltaTime;
            public bool focused;
            public bool runInBackground;
            public long stopwatchFrequency;
            public string scope = "Wall-clock frame intervals of the full rendered game (effects on) between Fire and debris settle per shot; CPU+present cadence under vSync; no GPU timing, no uncapped headroom.";
        }

        /// <summary>
        /// Root object of turquoise-destruction-proof.json; status stays "unrun" until Run sets
        /// pass or fail at the end, and the cleared flags are filled by the post-shot checks in
        /// ExecutionStates.
        /// </summary>
        [System.Serializable]
        private sealed class Report
        {
            public string mode;
            public string arena;
            public string camera;
            public Environment46 environment = new Environment46();
            public List<Shot> shots = new List<Shot>();
            public bool performanceAccepted;
            public bool rematchCleared;
            public bool homeCleared;
            public bool otherArenaClean;
            public bool switchedBackCleared;
            public bool profileRestored;
            public string status = "unrun";
            public string failure = "";
            public string note =
                "rawFrameMs = Time.unscaledDeltaTime per rendered frame from Fire to settle; stopwatchTicks/wallSeconds/frameCounts are the matching raw monotonic samples. " +
                "Visual mode: frames with captures include ScreenCapture work (see phases). Realtime mode: no capture or file write inside any window; JSON flushed after all shots. " +
                "Not performance approval; never infer FPS from encoded frames.";
        }

        /// <summary>
        /// One row per PNG written by Recorder; impactMarker is true only on the first frame
        /// recorded after ExecutionStates stamped the live impact.
        /// </summary>
        [System.Serializable]
        public sealed class SequenceFrame
        {
            public int index;
            public string file;
            public string caseLabel;
            public string phase;
            public int unityFrame;
            public float simulationTime;
            public double wallTime;
            public int width;
            public int height;
            public int captureFps;
            public bool impactMarker;
        }

        /// <summary>
        /// Range of sequence frame indices belonging to one shot. The three indices start at -1 and
        /// Run fails the proof unless first &lt;= impact &lt;= last; phases lists the names passed
        /// to SetPhase in order.
        /// </summary>
        [System.Serializable]
        public sealed class SequenceWindow
        {
            public string caseLabel;
            public int firstIndex = -1;
            public int impactIndex = -1;
            public int lastIndex = -1;
            public List<string> phases = new List<string>();
        }

        /// <summary>Explicit opt-in export of the ordinary game to a deterministic 30 fps image
        /// sequence (game time == encoded time via Time.captureFramerate; wall clock may stall
        /// during capture, so the event-side wall window must be checked separately). Every
        /// rendered game frame at the native displayed size (no offscreen scene camera,
        /// cropping, interpolation or overlays) is one PNG.</summary>
        [System.Serializable]
        public sealed class SequenceManifest
        {
            public string directory = "sequence";
            public string pattern = "frame_%06d.png";
            public string provenance = "ScreenCapture.CaptureScreenshotAsTexture after WaitForEndOfFrame: completed native main-window framebuffer with the ordinary camera and HUD; no offscreen rerender, crop or interpolation";
            public int captureFps = SequenceFps;
            public int screenWidth;
            public int screenHeight;
            /// <summary>
            /// Capture framerate in effect before Start applied SequenceFps; RestoreSequence writes
            /// it back and records the outcome in restoredCaptureFramerate and restored.
            /// </summary>
            public int previousCaptureFramerate;
            public int restoredCaptureFramerate = -1;
            public int frameCount;
            /// <summary>
            /// Cleared by Recorder when any captured texture differs from the current Screen size.
            /// </summary>
            public bool dimensionsConsistent = true;
            /// <summary>
            /// Cleared when two neighbouring frames of the same case are not from consecutive Unity
            /// frames; a gap across a case boundary is allowed.
            /// </summary>
            public bool consecutive = true;
            public bool restored;
            public string recorderError = "";
            public string note = "Encode at 30 fps = game time; wall clock stalls during capture; not realtime or performance evidence.";
            public List<SequenceWindow> windows = new List<SequenceWindow>();
            public List<SequenceFrame> frames = new List<SequenceFrame>();
        }

        /// <summary>Pure realtime mode preconditions: the actual native 3840x2160
        /// framebuffer and an uncapped Time.captureFramerate.</summary>
        public static bool ValidateRealtime(int width, int height, int captureFramerate, out string reason)
        {
            // Size is checked before the capture framerate, so a 1920x1080 screen with
            // captureFramerate 30 reports only the size message.
            reason = "";
            if (width != RequiredWidth || height != RequiredHeight)
            {
                reason = "realtime requires the actual " + RequiredWidth + "x" + RequiredHeight +
                         " framebuffer; got " + width + "x" + height + " (no resize/camera change performed)";
            }
            else if (captureFramerate != 0)
            {
                reason = "realtime requires Time.captureFramerate == 0; got " + captureFramerate;
            }
            // An empty reason means both checks passed.
            return reason.Length == 0;
        }

        /// <summary>Realtime calibration and sequence export need different clocks, so the two
        /// flags are rejected together (no clock change or capture is performed on rejection).</summary>
        public static bool ValidateModes(bool realtimeMode, bool sequenceMode, out string reason)
        {
            // Either flag alone, or neither, leaves the reason empty and returns true.
            reason = realtimeMode && sequenceMode
                ? "conflicting flags: " + RealtimeFlag + " and " + SequenceFlag + " are mutually exclusive (no capture, no clock change performed)"
                : "";
            return reason.Length == 0;
        }

        /// <summary>Zero-padded so ffmpeg ordering is lexicographic == temporal order.</summary>
        public static string SequenceFileName(int index) { return "frame_" + index.ToString("D6") + ".png"; }

        /// <summary>
        /// Single report filled throughout the run and serialized once by Run, after
        /// ExecutionStates finishes or throws.
        /// </summary>
        private readonly Report report = new Report();
        public const string RealtimeFlag = "--mm2-turquoise-destruction-realtime";
        public const int RequiredWidth = 3840;
        public const int RequiredHeight = 2160;
        public const string SequenceFlag = "--mm2-turquoise-destruction-sequence";
        public const int SequenceFps = 30;
        /// <summary>
        /// Output directory chosen in Start; the PNGs, the manifest and the report are all written
        /// under it.
        /// </summary>
        private string output;
        /// <summary>
        /// Copied from MM2TurquoiseDestruction.ControlOriginal; selects which effect set every
        /// later check expects.
        /// </summary>
        private bool control;
        private bool realtime;
        private bool sequence;
        private SequenceManifest manifest;
        /// <summary>
        /// True between BeginWindow and EndWindow; Recorder writes frames only while it is set.
        /// </summary>
        private bool recording;
        /// <summary>
        /// Keeps the Recorder loop running; cleared by RestoreSequence or when a capture or write
        /// throws.
        /// </summary>
        private bool recorderAlive;
        /// <summary>
        /// True only while this component has overwritten Time.captureFramerate, so RestoreSequence
        /// restores it at most once.
        /// </summary>
        private bool sequenceOwnsClock;
        private int previousCaptureFramerate;
        /// <summary>
        /// Unity frame last written by Recorder, so no frame produces a second PNG.
        /// </summary>
        private int lastSequenceFrame = -1;
        /// <summary>
        /// Set by ExecutionStates at impact and consumed by the next recorded frame, which becomes
        /// the window's impactIndex.
        /// </summary>
        private bool seqImpactPending;
        private string seqCase = "";
        private string seqPhase = "";
        /// <summary>
        /// In sequence mode captureFramerate fixes game time per frame, so waits use Time.time to
        /// match encoded time; otherwise unscaled real time is used. At 30 fps capture and
        /// timeScale 1, a 0.12 s wait lasts four frames (0.133 s).
        /// </summary>
        private float Clock => sequence ? Time.time : Time.unscaledTime;

        /// <summary>
        /// recording is tested first, so manifest, which stays null outside sequence mode, is only
        /// touched while a window is open.
        /// </summary>
        private void SetPhase(string phase)
        {
            seqPhase = phase;
            if (recording && manifest.windows.Count > 0) manifest.windows[manifest.windows.Count - 1].phases.Add(phase);
        }

        /// <summary>
        /// Opens the window before Fire so the first recorded frame of the shot already carries its
        /// label and the fire-flight phase; does nothing outside sequence mode.
        /// </summary>
        private void BeginWindow(string label)
        {
            if (!sequence) return;
            seqCase = label;
            manifest.windows.Add(new SequenceWindow { caseLabel = label });
            recording = true;
            SetPhase("fire-flight");
        }

        /// <summary>
        /// Run pushes this enumerator on its stack and forwards the end-of-frame and null yields to
        /// Unity, giving Recorder's end-of-frame pass the chance to write the frame on which
        /// e-settled was captured before recording is cleared.
        /// </summary>
        private IEnumerator EndWindow()
        {
            if (!sequence) yield break;
            // Let the final rendered frame be recorded before the recorder closes.
            yield return new WaitForEndOfFrame();
            yield return null;
            recording = false;
        }

        /// <summary>Per-frame native framebuffer recorder: on every rendered frame after
        /// WaitForEndOfFrame it captures the completed main-window framebuffer and writes the
        /// next sequence index. One game frame = one PNG.</summary>
        private IEnumerator Recorder()
        {
            // Runs as its own coroutine for the whole run; at each end of frame it skips unless a
            // window is recording, and writes at most one PNG per Unity frame.
            recorderAlive = true;
            var eof = new WaitForEndOfFrame();
            string dir = Path.Combine(output, manifest.directory);
            while (recorderAlive)
            {
                yield return eof;
                if (!recording || Time.frameCount == lastSequenceFrame) continue;
                lastSequenceFrame = Time.frameCount;
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                    // The index equals the count of frames already listed, so file names run
                    // without gaps; the fourth frame written is frame_000003.png.
                    int index = manifest.frames.Count;
                    var rec = new SequenceFrame
                    {
                        index = index,
                        file = SequenceFileName(index),
                        caseLabel = seqCase,
                        phase = seqPhase,
                        unityFrame = Time.frameCount,
                        simulationTime = Time.time,
                        wallTime = Time.realtimeSinceStartupAsDouble,
                        width = tex.width,
                        height = tex.height,
                        captureFps = Time.captureFramerate,
                        impactMarker = seqImpactPending,
                    };
                    // The PNG is written before the checks and the manifest entry, so a failing
                    // write throws before the frame is listed and stops the recorder.
                    File.WriteAllBytes(Path.Combine(dir, rec.file), tex.EncodeToPNG());
                    if (tex.width != Screen.width || tex.height != Screen.height) manifest.dimensionsConsistent = false;
                    if (index > 0)
                    {
                        var prev = manifest.frames[index - 1];
                        if (prev.unityFrame + 1 != rec.unityFrame && prev.caseLabel == rec.caseLabel) manifest.consecutive = false;
                    }
                    // Frames always go to the newest window, which BeginWindow added before it set
                    // recording.
                    var window = manifest.windows[manifest.windows.Count - 1];
                    if (window.firstIndex < 0) window.firstIndex = index;
                    if (seqImpactPending)
                    {
                        window.impactIndex = index;
                        seqImpactPending = false;
                    }
                    window.lastIndex = index;
                    manifest.frames.Add(rec);
                }
                catch (System.Exception error)
                {
                    manifest.recorderError = error.Message;
                    recorderAlive = false;
                }
                finally
                {
                    // Destroyed on every iteration, including after an error, so captured textures
                    // do not build up.
                    Destroy(tex);
                }
            }
        }

        /// <summary>
        /// Called from Run, OnDisable and OnDestroy; only the first call after Start restores the
        /// clock, because sequenceOwnsClock is then cleared, while later calls just stop recording.
        /// </summary>
        private void RestoreSequence()
        {
            recording = false;
            recorderAlive = false;
            if (!sequenceOwnsClock) return;
            Time.captureFramerate = previousCaptureFramerate;
            sequenceOwnsClock = false;
            manifest.restoredCaptureFramerate = Time.captureFramerate;
            // restored compares the value read back from Time with the saved one.
            manifest.restored = Time.captureFramerate == previousCaptureFramerate;
        }

        private void OnDisable() { RestoreSequence(); }
        private void OnDestroy() { RestoreSequence(); }

        /// <summary>Samples the current rendered component once, de-dupes repeats inside one
        /// component. Records raw monotonic and wall-clock values separately.</summary>
        private static int Sample(Shot s)
        {
            int n = s.frameCounts.Count;
            if (n > 0 && s.frameCounts[n - 1] == Time.frameCount) return n - 1;
            AddSample(s);
            return n;
        }

        /// <summary>Always records a fresh component.</summary>
        private static void AddSample(Shot s)
        {
            s.rawFrameMs.Add(Time.unscaledDeltaTime * 1000f);
            s.stopwatchTicks.Add(Stopwatch.GetTimestamp());
            s.wallSeconds.Add(Time.realtimeSinceStartupAsDouble);
            s.frameCounts.Add(Time.frameCount);
        }

        /// <summary>Captures the production environment (device, graphics, quality, vSync,
        /// rates, fullscreen). Identical in visual and realtime mode.</summary>
        private void Describe()
        {
            var e = report.environment;
            e.realtime = realtime;
            e.screenWidth = Screen.width;
            e.screenHeight = Screen.height;
            e.fullScreenMode = Screen.fullScreenMode.ToString();
            e.os = SystemInfo.operatingSystem;
            e.device = SystemInfo.deviceName;
            e.deviceModel = SystemInfo.deviceModel;
            e.cpu = SystemInfo.processorType;
            e.cpuCores = SystemInfo.processorCount;
            e.graphicsDevice = SystemInfo.graphicsDeviceName;
            e.graphicsApi = SystemInfo.graphicsDeviceType.ToString();
            e.qualityLevel = QualitySettings.GetQualityLevel();
            e.vSyncCount = QualitySettings.vSyncCount;
            e.targetFrameRate = Application.targetFrameRate;
            e.captureFramerate = Time.captureFramerate;
            e.timeScale = Time.timeScale;
            e.fixedDeltaTime = Time.fixedDeltaTime;
            e.maximumDeltaTime = Time.maximumDeltaTime;
            e.focused = Application.isFocused;
            e.runInBackground = Application.runInBackground;
            e.stopwatchFrequency = Stopwatch.Frequency;
        }

        private void Start()
        {
            // Flags are matched by exact string anywhere in argv.
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, OutputFlag);
            control = MM2TurquoiseDestruction.ControlOriginal;
            realtime = System.Array.IndexOf(args, RealtimeFlag) >= 0;
            sequence = System.Array.IndexOf(args, SequenceFlag) >= 0;
            // On conflicting flags the run stops before touching the clock, creating directories
            // or starting coroutines, and the app quits with code 4.
            if (!ValidateModes(realtime, sequence, out string conflict))
            {
                sequence = false;
                Debug.LogError("MM2_TURQUOISE_DESTRUCTION_PROOF status=rejected " + conflict);
                Application.Quit(4);
                return;
            }
            // New debris in sequence mode gives "new-debris-sequence"; a control run in realtime
            // gives "original-effects-control-realtime".
            report.mode = (control ? "original-effects-control" : "new-debris") + (realtime ? "-realtime" : "") + (sequence ? "-sequence" : "");
            // The default folder name includes the mode, so runs in different modes do not write
            // into the same folder.
            output = i >= 0 && i + 1 < args.Length
                ? args[i + 1]
                : Path.Combine(Application.persistentDataPath, "turquoise-destruction-proof-" + report.mode);
            Directory.CreateDirectory(output);
            // The old capture framerate is saved in the manifest and in the field RestoreSequence
            // uses before SequenceFps is applied; Recorder is started before Run so it is already
            // waiting when the first window opens.
            if (sequence)
            {
                manifest = new SequenceManifest
                {
                    previousCaptureFramerate = Time.captureFramerate,
                    screenWidth = Screen.width,
                    screenHeight = Screen.height,
                };
                Directory.CreateDirectory(Path.Combine(output, manifest.directory));
                previousCaptureFramerate = Time.captureFramerate;
                Time.captureFramerate = SequenceFps;
                sequenceOwnsClock = true;
                StartCoroutine(Recorder());
            }
            StartCoroutine(Run());
        }

        /// <summary>
        /// Every check in ExecutionStates goes through here; the exception leaves MoveNext inside
        /// Run, which records it as the report's failure.
        /// </summary>
        private static void Require(bool ok, string what)
        {
            if (!ok) throw new System.InvalidOperationException(what);
        }

        /// <summary>
        /// Yields null n times, so a caller that yields it waits n rendered frames through Run's
        /// stack.
        /// </summary>
        private static IEnumerator Frames(int n)
        {
            for (int k = 0; k < n; k++) yield return null;
        }

        /// <summary>Visual mode captures named PNGs (work between shots); realtime mode only
        /// records object state per rendered component, no capture or file write inside a window.
        /// Sequence mode additionally opens/rotates the rendered-component recorder phase.</summary>
        private void Capture(Shot shot, string name, float sinceImpact)
        {
            if (sequence && shot != null) SetPhase(name);
            bool visual = !realtime && !sequence;
            string file = visual ? (shot != null ? shot.label + "-" : "") + name + ".png" : "";
            if (visual) ScreenCapture.CaptureScreenshot(Path.Combine(output, file));
            shot?.phases.Add(new Phase
            {
                name = name,
                file = file,
                frame = Time.frameCount,
                realtime = Time.realtimeSinceStartupAsDouble,
                sinceImpact = sinceImpact,
            });
        }

        /// <summary>Ordinary-input-only aim/power search: scans the same 15..80 deg / 20..100 %
        /// grid the menu offers (deterministic enumeration order), simulates each candidate
        /// with the real 1/120 s ballistic step and the current wind, and returns the ground
        /// impact in the requested region nearest the region center: at least
        /// <see cref="CarrierClearance"/> from carriers, the crater floor above
        /// <see cref="MinCraterViewportY"/> in the viewport, no body hit. Candidates that hit a
        /// body or detonate off-region are rejected. Nothing in the match is changed.
        /// </summary>
        public static bool Choose(MM2Scene scene, MM2Duel duel, float regionMin, float regionMax,
            out float aim, out float power, out Vector2 predicted, out int searched)
        {
            aim = power = 0;
            predicted = Vector2.zero;
            searched = 0;
            // Impacts are tested against the live collision height, so ground cut by an earlier
            // shot changes later predictions.
            System.Func<float, float> surface = scene.Terrain.HeightAt;
            int player = duel.ActivePlayer;
            Vector3 from = duel.CarrierPosition(player);
            Vector3 otherCarrier = duel.CarrierPosition(1 - player);
            // Shots always head toward the other carrier: dir is +1 when it lies at or to the
            // right of the shooter.
            int dir = otherCarrier.x >= from.x ? 1 : -1;
            float targetX = (regionMin + regionMax) * 0.5f;
            float best = float.PositiveInfinity;
            Camera cam = scene.SceneCamera;
            float wind = duel.Wind;
            // Integer grid of 66 angles by 81 powers, so searched ends at 5346 when every
            // candidate is tried.
            for (int a = 15; a <= 80; a++)
            for (int p = 20; p <= 100; p++)
            {
                searched++;
                Vector2 v = MM2Ballistics.Launch(a, p, dir);
                // Each candidate starts dir units ahead of and 1.1 units above the carrier, then
                // 1.25 units further along the launch direction.
                Vector2 start = (Vector2)(from + new Vector3(dir, 1.1f, 0)) + v.normalized * 1.25f;
                bool impact = false, onBody = false;
                Vector2 hit = Vector2.zero;
                // Each step tests the segment from t to t+SearchDt: body proximity first, then a
                // terrain sweep, then bounds; the first that applies ends this candidate's flight.
                for (float t = 0; t < MM2Ballistics.MaxFlightSeconds; t += SearchDt)
                {
                    Vector2 a0 = MM2Ballistics.Position(start, v, t, wind);
                    Vector2 a1 = MM2Ballistics.Position(start, v, t + SearchDt, wind);
                    if (Vector2.Distance(a1, (Vector2)(otherCarrier + Vector3.up * 1.1f)) < BodyClearance ||
                        (t > 0.3f && Vector2.Distance(a1, (Vector2)(from + Vector3.up * 1.1f)) < BodyClearance))
                    {
                        onBody = true;
                        break;
                    }
                    if (MM2Ballistics.SweepTerrain(a0, a1, surface, out float frac))
                    {
                        hit = Vector2.Lerp(a0, a1, frac);
                        impact = true;
                        break;
                    }
                    // Leaving the bounds ends the flight without an impact, so the candidate is
                    // discarded below.
                    if (a1.x < -MM2Ballistics.MissMargin || a1.x > MM2Ballistics.LegacyMissMaxX || a1.y < MM2Ballistics.LegacyMissMinY) break;
                }
                // Rejected here: no ground hit, a body hit, an x outside [regionMin, regionMax],
                // or an impact within CarrierClearance of either carrier.
                if (!impact || onBody || hit.x < regionMin || hit.x > regionMax ||
                    Mathf.Abs(hit.x - from.x) < CarrierClearance || Mathf.Abs(hit.x - otherCarrier.x) < CarrierClearance)
                    continue;
                // Reject where the crater floor (surface - 1.25) drops below the scene band:
                // a visibly-clipped cut is not the proven crater shape.
                float craterTop = surface(hit.x) - 1.25f;
                if (cam.WorldToViewportPoint(new Vector3(hit.x, craterTop, -1.2f)).y < MinCraterViewportY) continue;
                // Distance to the region centre decides and the small power term breaks ties
                // toward lower power: with centre 13, an impact at 13.2 with power 40 scores 0.24
                // and beats the same impact at power 60 (0.26). Strict comparison keeps the
                // earliest candidate on exact ties.
                float score = Mathf.Abs(hit.x - targetX) + p * 0.001f;
                if (score < best)
                {
                    best = score;
                    aim = a;
                    power = p;
                    predicted = hit;
                }
            }
            // False when no candidate survived; aim, power and predicted then stay zero while
            // searched holds the full count.
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// Steps ExecutionStates by hand: a nested IEnumerator it yields is pushed and run inline,
        /// other yield values go to Unity. C# forbids yield return inside a try with a catch, so
        /// only MoveNext and Current are wrapped, which lets the first exception be recorded and
        /// ends the loop.
        /// </summary>
        private IEnumerator Run()
        {
            MM2Scene scene = GetComponent<MM2Scene>();
            MM2Duel duel = GetComponent<MM2Duel>();
            MM2Menu menu = GetComponent<MM2Menu>();
            System.Exception failure = null;
            var stack = new Stack<IEnumerator>();
            stack.Push(ExecutionStates(scene, duel, menu));
            while (stack.Count > 0)
            {
                object current;
                try
                {
                    if (!stack.Peek().MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    current = stack.Peek().Current;
                }
                catch (System.Exception error)
                {
                    failure = error;
                    break;
                }
                if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            // A run that failed before ExecutionStates reached Describe still gets its environment
            // filled here.
            if (report.environment.os == null) Describe();
            // The manifest only adds a failure when the shots passed, so an earlier shot failure
            // stays the reported one. It fails on a recorder error, an unrestored clock, varying
            // sizes, skipped frames within a case, or a window count different from the shots
            // added.
            if (sequence)
            {
                RestoreSequence();
                manifest.frameCount = manifest.frames.Count;
                if (failure == null && (manifest.recorderError.Length > 0 || !manifest.restored ||
                    !manifest.dimensionsConsistent || !manifest.consecutive || manifest.windows.Count != report.shots.Count))
                    failure = new System.InvalidOperationException(
                        "sequence manifest invalid: restored=" + manifest.restored + " dims=" + manifest.dimensionsConsistent +
                        " consecutive=" + manifest.consecutive + " windows=" + manifest.windows.Count);
                // Each window must have a first frame, an impact frame at or after it, and a last
                // frame at or after the impact.
                foreach (var window in manifest.windows)
                    if (failure == null && (window.firstIndex < 0 || window.impactIndex < window.firstIndex || window.lastIndex < window.impactIndex))
                        failure = new System.InvalidOperationException("sequence window incomplete: " + window.caseLabel);
                // The manifest is written whether the proof passed or failed.
                File.WriteAllText(Path.Combine(output, "sequence-manifest.json"), JsonUtility.ToJson(manifest, true));
            }
            // Report status and failure text are filled in only now, after every check including
            // the manifest.
            report.status = failure == null ? "pass" : "fail";
            report.failure = failure == null ? "" : failure.ToString();
            File.WriteAllText(Path.Combine(output, "turquoise-destruction-proof.json"), JsonUtility.ToJson(report, true));
            Debug.Log("MM2_TURQUOISE_DESTRUCTION_PROOF mode=" + report.mode + " status=" + report.status +
                " output=" + output + (failure == null ? "" : " failure=" + failure.Message));
            // Ten more frames are rendered before Application.Quit, whose exit code is 0 on pass
            // and 3 on fail.
            for (int k = 0; k < 10; k++) yield return null;
            Application.Quit(failure == null ? 0 : 3);
        }

        private IEnumerator ExecutionStates(MM2Scene scene, MM2Duel duel, MM2Menu menu)
        {
            // Each Require that fails throws, ending the run at that step with its message as the
            // failure.
            Require(menu != null && duel != null && scene != null, "ordinary menu/duel/scene missing");
            yield return Frames(5);
            // Starts the ordinary Turquoise match through the menu, then waits 30 frames before
            // reading the arena and camera.
            Require(menu.SelectArena("lunar-turquoise"), "Turquoise not selectable");
            menu.SelectMode(false);
            Require(menu.StartPair(), "ordinary StartPair failed");
            yield return Frames(30);
            report.arena = scene.ArenaId;
            Camera cam = scene.SceneCamera;
            report.camera = "pos=" + cam.transform.position.ToString("F3") + " ortho=" + cam.orthographicSize.ToString("F4") +
                            " rect=" + cam.rect.ToString();
            Require(scene.ArenaId == "lunar-turquoise", "not on Turquoise");
            // Control runs must have no Destruction component on the scene and new-debris runs
            // must have one.
            Require(control ? scene.Destruction == null : scene.Destruction != null,
                "destruction mode mismatch for " + report.mode);
            Describe();
            if (realtime)
            {
                // Checked after the match has started, so a wrong screen size fails realtime mode
                // before any shot is fired.
                Require(ValidateRealtime(Screen.width, Screen.height, Time.captureFramerate, out string reason), reason);
            }
            Capture(null, "00-intact", 0f);
            float firstX = 0f;
            for (int s = 0; s < 3; s++)
            {
                Require(!duel.IsFinished, "match finished before case " + s);
                while (!duel.TurnReady) yield return null;
                var shot = new Shot
                {
                    player = duel.ActivePlayer,
                    turnBefore = duel.TurnNumber,
                    hpBefore0 = duel.Health(0),
                    hpBefore1 = duel.Health(1),
                };
                // The second region is centred on the first shot's actual impact, aiming at
                // already cut ground: a first impact at 13.4 gives [12.15, 14.65].
                if (s == 0) { shot.label = "1-first"; shot.region = "left plateau"; shot.regionMin = 10f; shot.regionMax = 16f; }
                else if (s == 1) { shot.label = "2-repeat"; shot.region = "near first real cut"; shot.regionMin = firstX - 1.25f; shot.regionMax = firstX + 1.25f; }
                else { shot.label = "3-edge"; shot.region = "ravine lip"; shot.regionMin = 16.25f; shot.regionMax = 17.75f; }
                // With no candidate reaching the region, the shot fails here instead of being
                // forced.
                Require(Choose(scene, duel, shot.regionMin, shot.regionMax,
                    out shot.aim, out shot.power, out Vector2 predicted, out shot.searched), shot.label +
                    ": no ordinary aim/power reaches " + shot.region + " [" + shot.regionMin + "," + shot.regionMax +
                    "] visibly (unreachable; no forced hit)");
                shot.predictedX = predicted.x;
                shot.predictedY = predicted.y;
                // Base and current collision heights are read at the predicted x before firing, so
                // the later cut check compares against this shot's starting ground.
                shot.collisionBase = scene.Terrain.BaseHeightAt(predicted.x);
                shot.collisionBefore = scene.Terrain.HeightAt(predicted.x);
                duel.SetAim(shot.aim, shot.power);
                yield return null;
                // Read before Fire so the loop below can detect a newly resolved impact by the
                // counter changing.
                int impactsBefore = duel.ImpactsResolved;
                BeginWindow(shot.label);
                Require(duel.Fire(), shot.label + ": ordinary Fire refused");
                shot.fireSampleIndex = 0; // first component since Fire is this very frame
                int guard = 0;
                // Sample every rendered frame from Fire until the impact resolves (or the guard
                // expires); impact fields are stamped on the first post-collision sample.
                while (duel.ImpactsResolved == impactsBefore && duel.IsFlying && guard++ < 1200)
                    { Sample(shot); yield return null; }
                shot.impacted = duel.ImpactsResolved > impactsBefore;
                Require(shot.impacted, shot.label + ": live shot did not resolve an impact");
                shot.impactFrame = Time.frameCount;
                // The impact sample may share an index with the last flight sample only if no
                // frame passed between them.
                shot.impactSampleIndex = Sample(shot);
                if (sequence) seqImpactPending = true;

                MM2Terrain terrain = scene.Terrain;
                Vector2 impact = duel.LastImpact;
                shot.actualX = impact.x;
                shot.actualY = impact.y;
                shot.predictionError = Vector2.Distance(impact, predicted);
                shot.collisionAfter = terrain.HeightAt(impact.x);
                // The visible surface at the clamped impact x must match the collision height
                // within 0.001 units.
                shot.laneSurfaceError = Mathf.Abs(
                    terrain.VisibleSurfaceY(Mathf.Clamp(impact.x, 0f, MM2Terrain.Width), 0f) - shot.collisionAfter);
                shot.craterViewportY = cam.WorldToViewportPoint(new Vector3(impact.x, shot.collisionAfter, -1.2f)).y;
                if (s == 0) firstX = impact.x;
                MM2TurquoiseDestruction debris = scene.Destruction;
                // With new debris, removal figures come from the last cut; otherwise maxRemoval is
                // the depth below the base profile at the impact, clamped at zero.
                if (debris != null) { shot.maxRemoval = debris.LastCut.maxRemoval; shot.removedArea = debris.LastCut.removedArea; shot.chunks = debris.LastChunks; shot.grains = debris.LastGrains; }
                else shot.maxRemoval = Mathf.Max(0, terrain.BaseHeightAt(impact.x) - shot.collisionAfter);
                // The live impact may miss the chosen region by up to 0.75 units on either side;
                // region [10,16] accepts x from 9.25 to 16.75.
                Require(impact.x >= shot.regionMin - 0.75f && impact.x <= shot.regionMax + 0.75f,
                    shot.label + ": live impact left the visible region (x=" + impact.x + ")");
                // The ground must be lower after the shot and the crater point must lie above the
                // bottom of the view.
                Require(shot.collisionAfter < shot.collisionBefore && shot.craterViewportY > 0f,
                    shot.label + ": no visible collision cut");
                Require(shot.laneSurfaceError < 0.001f, shot.label + ": visible lane surface disagrees with collision");
                Capture(shot, "a-impact", 0f);
                // Burst / breakup / falling are captured 0.12 / 0.35 / 0.8 s after the stamped
                // impact; realtime mode writes no PNG inside that window.
                float t0 = Clock;
                // Each wait samples every frame until the elapsed Clock passes the offset, so
                // captures land on the first frames at or after 0.12, 0.35 and 0.8 s, named
                // b-burst, c-breakup and d-falling.
                foreach (float at in new[] { 0.12f, 0.35f, 0.8f })
                {
                    while (Clock - t0 < at) { Sample(shot); yield return null; }
                    Capture(shot, at < 0.2f ? "b-burst" : at < 0.5f ? "c-breakup" : "d-falling", Clock - t0);
                }
                // Only the first MM2Impact found is inspected; control needs its rocks, while new
                // debris needs none of them plus at least three chunks.
                var generic = FindFirstObjectByType<MM2Impact>();
                shot.genericRocks = generic != null ? generic.RockCount : 0;
                if (control)
                    Require(shot.genericRocks > 0, shot.label + ": control lacks original generic rubble");
                else
                    Require(shot.genericRocks == 0 && debris != null && shot.chunks >= 3,
                        shot.label + ": new debris missing or doubled");
                // Sampling continues through the rest of the turn, bounded again by 1200 frames.
                guard = 0;
                while (!duel.TurnReady && !duel.IsFinished && guard++ < 1200) { Sample(shot); yield return null; }
                // A finished match also counts as a completed turn.
                shot.turnCompleted = duel.TurnReady || duel.IsFinished;
                shot.turnAfter = duel.TurnNumber;
                shot.turnCompleteSampleIndex = Sample(shot);
                if (debris != null)
                {
                    // Wait up to 7 s for every debris piece to settle on its visible floor.
                    t0 = Clock;
                    // Waits at most 7 s by Clock for every piece to report settled.
                    while (!debris.AllSettled && Clock - t0 < 7f) { Sample(shot); yield return null; }
                    shot.allSettled = debris.AllSettled;
                    shot.settledPieces = debris.Settled;
                    shot.activePieces = debris.Count;
                    shot.contactError = debris.MaxSettledContactError;
                    shot.maxTravel = debris.MaxTravel;
                    // Settled pieces may rest at most 0.02 units from the visible floor.
                    Require(shot.allSettled && shot.contactError <= 0.02f, shot.label + ": new debris did not settle on the visible floor");
                }
                // Taken after settling, or right after turn completion in control runs, where no
                // settle wait happens.
                shot.settledSampleIndex = Sample(shot);
                shot.hpAfter0 = duel.Health(0);
                shot.hpAfter1 = duel.Health(1);
                // In control runs t0 is still the impact time, so sinceImpact is time since
                // impact; with new debris it is time since the settle wait began.
                Capture(shot, "e-settled", Clock - t0);
                // The window is closed before the turn check below, so a turn failure is raised
                // after recording has ended.
                yield return EndWindow();
                Require(shot.turnCompleted, shot.label + ": turn did not complete");
                report.shots.Add(shot);
                yield return Frames(5);
            }
            // Keeps the pre-rematch destruction instance so the check can require a fresh, empty
            // one after the rematch.
            MM2TurquoiseDestruction first = scene.Destruction;
            menu.Rematch();
            yield return Frames(3);
            // After a rematch no generic impacts may be live, and new-debris runs need a new empty
            // Destruction instance.
            report.rematchCleared = MM2Impact.LiveCount == 0 &&
                (control ? scene.Destruction == null : scene.Destruction != null && scene.Destruction != first && scene.Destruction.Count == 0);
            // Starts true and is combined per shot: the ground at each actual impact x must be
            // back at its base height within 0.0001 units.
            report.profileRestored = true;
            foreach (Shot shot in report.shots)
                report.profileRestored &= Mathf.Abs(scene.Terrain.HeightAt(shot.actualX) - scene.Terrain.BaseHeightAt(shot.actualX)) < 0.0001f;
            Capture(null, "10-rematch", 0f);
            Require(report.rematchCleared && report.profileRestored, "rematch did not clear damage/effects");
            menu.OpenMain();
            yield return Frames(3);
            // Opening the main menu must keep Turquoise loaded while leaving no live impacts or
            // debris pieces.
            report.homeCleared = scene.ArenaId == "lunar-turquoise" && MM2Impact.LiveCount == 0 &&
                (scene.Destruction == null || scene.Destruction.Count == 0);
            Require(report.homeCleared, "Home did not clear");
            Require(menu.SelectArena("lunar-copper"), "other arena not selectable");
            menu.SelectMode(false);
            Require(menu.StartPair(), "other arena StartPair failed");
            yield return Frames(10);
            // Starting Lunar Copper must leave the scene without any Destruction component in
            // either mode.
            report.otherArenaClean = scene.ArenaId == "lunar-copper" && scene.Destruction == null;
            Require(report.otherArenaClean, "Turquoise debris leaked into another arena");
            menu.OpenMain();
            yield return Frames(2);
            Require(menu.SelectArena("lunar-turquoise"), "Turquoise reselect failed");
            menu.SelectMode(false);
            Require(menu.StartPair(), "Turquoise restart failed");
            yield return Frames(10);
            // Returning to Turquoise must give the same empty starting state as a fresh match for
            // the mode in use.
            report.switchedBackCleared = scene.ArenaId == "lunar-turquoise" &&
                (control ? scene.Destruction == null : scene.Destruction != null && scene.Destruction.Count == 0);
            Capture(null, "30-turquoise-again", 0f);
            Require(report.switchedBackCleared, "switch back not clean");
        }
    }
}
