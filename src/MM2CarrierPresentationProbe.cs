/*
 * Drives a running duel through a scripted sequence of frame ticks and records what is on screen,
 * but only when the probe flag is on the command line. At chosen ticks it saves camera, muzzle and
 * per-carrier joint poses plus an actual-window screenshot, writing PNGs and a JSON report into a
 * fresh directory. Initialize must run before Start. Start steps Run and its nested coroutines by
 * hand so that any exception ends up in report.failure. LateUpdate advances the shared tick
 * counter and pins the camera, and CapturePair samples only after it checks that tick matches its
 * own count. Finish runs once, restores the saved duel, drag and solo state, rewrites capture.json
 * and can quit the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    [DisallowMultipleComponent, DefaultExecutionOrder(300)]
    public sealed class MM2CarrierPresentationProbe : MonoBehaviour
    {
        public const string Flag = "--mm2-carrier-probe";
        /// <summary>
        /// Ticks at which Capture runs, kept in ascending order so sampleIndex can walk them one by
        /// one; the last entry, 120, also bounds the capture loop in CapturePair.
        /// </summary>
        private static readonly int[] Samples = { 0, 15, 30, 45, 60, 90, 120 };
        /// <summary>
        /// Evaluated once when the class is first used; Initialize throws unless this exact
        /// argument is present.
        /// </summary>
        public static bool Requested { get; } = Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0;

        /// <summary>
        /// One carrier in a Frame; the two maximum fields stay zero on the first capture of each
        /// pair, because previous is reset there.
        /// </summary>
        [Serializable] public sealed class Actor
        {
            public string kind, rigStatus;
            public Vector3 rootPosition, rootScale;
            public Quaternion rootRotation;
            public float health, motionClock, maximumJointTranslationSincePrior, maximumJointDegreesSincePrior;
            public MM2CarrierMotion.JointPose[] joints;
        }

        /// <summary>
        /// Public fields form the JSON schema, because JsonUtility serializes this class as part of
        /// Report.
        /// </summary>
        [Serializable] public sealed class Frame
        {
            public string file, pair, phase, utc;
            public int tick, unityFrame, width, height;
            public float evaluatedSeconds, aimDegrees, muzzleError;
            public float[] mountErrors;
            public Vector3 cameraPosition, muzzle;
            public Quaternion cameraRotation;
            public Rect cameraRect;
            public float orthographicSize, aspect;
            public Actor[] actors;
        }

        /// <summary>
        /// The status keeps its default unless Run completes, and Finish replaces it with the
        /// failed text whenever failure is non-empty.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public string arena, presentation, unity, buildGuid, platform, operatingSystem,
                graphicsDevice, graphicsApi;
            public float step = 1f / 60f, scale;
            public bool controlsRestored;
            public string status = "native capture incomplete", failure = "",
                evidence = "Actual runtime window at end of frame; fixed-step runtime motion. Frames and joint transforms establish sampled poses, not motion quality, likeness, input latency or device acceptance.";
            public List<Frame> frames = new List<Frame>();
        }

        MM2Scene scene;
        MM2Duel duel;
        MM2Presentation presentation;
        /// <summary>
        /// Camera state cached in Initialize and reapplied in AdvanceTick on every tick, so every
        /// sample uses the same framing.
        /// </summary>
        Vector3 cameraPosition;
        Quaternion cameraRotation;
        float cameraSize;
        Rect cameraRect;
        string folder, pair;
        /// <summary>
        /// sessionCaptured becomes true only after Run has saved the prior states, so Finish never
        /// restores fields that still hold their false defaults.
        /// </summary>
        bool initialized, running, completed, priorDuel, priorDrag, priorSolo, priorSoloMode, priorInput, priorMenu, sessionCaptured;
        readonly Report report = new Report();
        MM2DragLaunch drag;
        MM2SoloOpponent solo;
        int tick;
        /// <summary>
        /// Actors from the previous capture of the current pair, indexed by player.
        /// </summary>
        Actor[] previous;
        /// <summary>
        /// Index 0 is the left carrier and 1 the right; a null entry is reported as rigid and
        /// contributes no joints.
        /// </summary>
        MM2CarrierMotion[] motions = new MM2CarrierMotion[2];
        float[] terrainHeights;
        /// <summary>
        /// Real time at the start of Run, measured against the 180 second bound in AdvanceTick.
        /// </summary>
        float started;
        readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

        /// <summary>
        /// Must be called before Start's first step, because Run requires initialized; the camera
        /// values cached here are the reference framing.
        /// </summary>
        public void Initialize(MM2Scene value)
        {
            if (!Requested)
                throw new InvalidOperationException("Carrier probe flag required");
            scene = value;
            duel = GetComponent<MM2Duel>();
            var camera = scene.SceneCamera;
            cameraPosition = camera.transform.position;
            cameraRotation = camera.transform.rotation;
            cameraSize = camera.orthographicSize;
            cameraRect = camera.rect;
            initialized = true;
        }

        IEnumerator Start()
        {
            // Unity logs exceptions thrown directly by a coroutine MoveNext and can
            // leave its native coroutine slot occupied. Flatten that boundary.
            var stack = new Stack<IEnumerator>();
            // Nested IEnumerators yielded by Run, such as CapturePair, are pushed and stepped here
            // instead of being handed to Unity, so a single try block catches an exception from
            // any level; any other yielded value, such as null or WaitForEndOfFrame, passes
            // through to Unity.
            stack.Push(Run());
            while (stack.Count > 0)
            {
                bool advanced;
                object current;
                try
                {
                    advanced = stack.Peek().MoveNext();
                    current = advanced ? stack.Peek().Current : null;
                }
                catch (Exception failure)
                {
                    report.failure = failure.ToString();
                    Debug.LogException(failure, this);
                    // Breaking out abandons the whole stack, and Finish below records the failure.
                    break;
                }
                if (!advanced)
                {
                    // A finished child is popped and its parent resumes in the same frame, without
                    // waiting.
                    stack.Pop();
                    continue;
                }
                if (current is IEnumerator child)
                    stack.Push(child);
                else
                    yield return current;
            }
            // Reached on both success and exception; if LateUpdate stops this coroutine instead,
            // LateUpdate calls Finish itself.
            Finish();
        }

        /// <summary>
        /// Every Require here throws, and the throw reaches the catch in Start.
        /// </summary>
        IEnumerator Run()
        {
            Require(initialized && duel != null, "Scene/duel missing");
            string output = MM2CarrierReadability.Option("--mm2-carrier-probe-output", "");
            Require(!string.IsNullOrWhiteSpace(output), "An explicit --mm2-carrier-probe-output=directory is required");
            // Together with FileMode.CreateNew in Capture, this makes sure a run only ever writes
            // new files.
            Require(!Directory.Exists(output), "Use a fresh capture directory; existing evidence is never overwritten");
            Directory.CreateDirectory(output);
            folder = output;
            started = Time.realtimeSinceStartup;
            report.presentation = MM2CarrierReadability.Refined ? "refined" : "original";
            report.scale = MM2CarrierReadability.VisualScale;
            report.arena = scene.ArenaId;
            report.unity = Application.unityVersion;
            report.buildGuid = Application.buildGUID;
            report.platform = Application.platform.ToString();
            report.operatingSystem = SystemInfo.operatingSystem;
            report.graphicsDevice = SystemInfo.graphicsDeviceName;
            report.graphicsApi = SystemInfo.graphicsDeviceType.ToString();
            // Preserve every visible and mutable operator/session context. The
            // receiver starts no shot, score, round or bout; the menu and button
            // states are restored exactly in Finish.
            priorDuel = duel.enabled;
            priorInput = duel.InputBlocked;
            priorMenu = duel.MenuOpen;
            priorSoloMode = duel.Solo;
            sessionCaptured = true;
            drag = GetComponent<MM2DragLaunch>();
            solo = GetComponent<MM2SoloOpponent>();
            // Drag and solo components are optional; their prior state is saved and they are
            // disabled only when present.
            if (drag != null)
            {
                priorDrag = drag.enabled;
                drag.enabled = false;
            }
            if (solo != null)
            {
                priorSolo = solo.enabled;
                solo.enabled = false;
            }
            duel.enabled = false;
            duel.MenuOpen = false;
            duel.SetSolo(false);

            // With "all", each roster entry is captured against itself in turn on the same duel;
            // file names are prefixed by the pair, so frames do not collide.
            if (MM2CarrierReadability.Option("--mm2-carrier-probe-roster", "pair") == "all")
                foreach (CarrierKind kind in MM2Roster.All)
                    yield return CapturePair(kind, kind);
            else
            {
                // "Post,Cargo" splits into two names that Parse converts; one name or three fails
                // the count check below.
                string[] pairText = MM2CarrierReadability.Option("--mm2-carrier-probe-pair", "Post,Cargo")
                    .Split(',');
                Require(pairText.Length == 2, "Pair must contain two canonical carrier names");
                yield return CapturePair(Parse(pairText[0]), Parse(pairText[1]));
            }
            // Reached only if every pair was captured without an exception.
            report.status = "native samples captured; integrator visual and motion review pending";
        }

        /// <summary>
        /// Matching is case-sensitive, and IsDefined rejects numeric strings that TryParse accepts
        /// for values outside the enum.
        /// </summary>
        static CarrierKind Parse(string value)
        {
            Require(Enum.TryParse(value, false, out CarrierKind kind) && Enum.IsDefined(typeof(CarrierKind), kind),
                "Unknown carrier: " + value);
            return kind;
        }

        IEnumerator CapturePair(CarrierKind left, CarrierKind right)
        {
            pair = left + "-" + right;
            duel.StartDuel(left, right);
            duel.InputBlocked = true;
            // Four frames pass before the presentation is checked for readiness.
            for (int i = 0; i < 4; ++i) yield return null;
            presentation = GetComponent<MM2Presentation>();
            Require(presentation != null && presentation.CarrierProbeReady, "Launcher presentation did not bind");
            for (int player = 0; player < 2; ++player)
            {
                var root = scene.CarrierAt(duel.CarrierPosition(player));
                Require(root != null, "Carrier root missing");
                motions[player] = root.GetComponent<MM2CarrierMotion>();
                CarrierKind kind = player == 0 ? left : right;
                // Provisional kinds may be captured without a skinned rig; every other kind must
                // have one.
                if (!MM2Roster.Provisional(kind))
                    Require(motions[player] != null && motions[player].Skinned, "Accepted rig unavailable: " + kind);
                if (motions[player] != null) motions[player].BeginPresentationProbe();
            }
            presentation.BeginCarrierProbe();
            // 97 heights spaced 0.5 apart cover x from 0 to 48; Capture compares against this
            // baseline to detect terrain changes.
            terrainHeights = new float[97];
            for (int i = 0; i < terrainHeights.Length; ++i)
                terrainHeights[i] = scene.Terrain.HeightAt(i * 0.5f);
            previous = null;
            // Starts at -1 so the first LateUpdate after running is set brings tick to 0, matching
            // the first tickToCapture.
            tick = -1;
            running = true;
            int sampleIndex = 0;
            // Runs 121 iterations, ticks 0 to 120 inclusive, and captures only the seven listed in
            // Samples.
            for (int tickToCapture = 0; tickToCapture <= Samples[Samples.Length - 1]; ++tickToCapture)
            {
                // Wait until a fully rendered frame exists before reading Unity's
                // actual window-backed render texture, then resume for its update
                // phase.  Tick counting belongs to LateUpdate, not MonoBehaviour.Update,
                // so canonical capture is independent of script execution order.
                yield return endOfFrame;
                // A LateUpdate that is missed or doubled makes tick diverge from the loop count,
                // and the run fails.
                Require(tick == tickToCapture, "Capture tick was skipped");
                if (sampleIndex < Samples.Length && tick == Samples[sampleIndex])
                {
                    Capture();
                    ++sampleIndex;
                }
                // The final iteration skips this wait, so running is cleared in the same frame and
                // no extra tick is counted.
                if (tickToCapture < Samples[Samples.Length - 1]) yield return null;
            }
            running = false;
            for (int player = 0; player < 2; ++player)
                if (motions[player] != null) motions[player].EndPresentationProbe();
            presentation.EndCarrierProbe();
        }

        void LateUpdate()
        {
            // On failure, StopAllCoroutines also stops Start, so Finish has to be called here
            // directly.
            if (!running) return;
            try { AdvanceTick(); }
            catch (Exception failure)
            {
                report.failure = failure.ToString();
                Debug.LogException(failure, this);
                StopAllCoroutines();
                Finish();
            }
        }

        void AdvanceTick()
        {
            if (Time.realtimeSinceStartup - started > 180f)
            {
                report.failure = "Native capture exceeded its 180 second wall-time bound";
                StopAllCoroutines();
                Finish();
                return;
            }
            ++tick;
            // Input stays blocked for ticks 0 to 59; from tick 60 the aim lerps from 25 to 70
            // degrees over 60 ticks, for example tick 90 gives t = 0.5 and 47.5 degrees, and tick
            // 120 gives 70.
            duel.InputBlocked = tick < 60;
            if (tick >= 60) duel.SetAim(Mathf.Lerp(25f, 70f, (tick - 60) / 60f), 65f);
            // Motions are not advanced on tick 0, so the first sample shows the starting pose.
            if (tick > 0)
                for (int player = 0; player < 2; ++player)
                    if (motions[player] != null) motions[player].AdvancePresentationProbe();
            presentation.SampleCarrierProbe();
            var camera = scene.SceneCamera;
            // The camera is reset on every tick, whatever else moved it during the frame.
            camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
            camera.orthographicSize = cameraSize;
            camera.rect = cameraRect;
        }

        void Capture()
        {
            // Exact checks: any shot fired or any change from 100 health fails the capture.
            Require(duel.ShotsFired == 0 && duel.Health(0) == 100f && duel.Health(1) == 100f,
                "Gameplay changed during capture");
            for (int i = 0; i < terrainHeights.Length; ++i)
                Require(Mathf.Abs(terrainHeights[i] - scene.Terrain.HeightAt(i * 0.5f)) < 0.00001f,
                    "Terrain changed during capture");
            var camera = scene.SceneCamera;
            var sample = new Frame
            {
                pair = pair,
                tick = tick,
                evaluatedSeconds = tick / 60f,
                unityFrame = Time.frameCount,
                phase = tick < 60 ? "idle" : "aiming",
                utc = DateTime.UtcNow.ToString("o"),
                file = pair + "-" + tick.ToString("D3") + ".png",
                aimDegrees = duel.AimDegrees,
                muzzle = duel.MuzzlePosition,
                muzzleError = Vector3.Distance(duel.MuzzlePosition, presentation.CarrierProbeMuzzle(duel.ActivePlayer)),
                cameraPosition = camera.transform.position,
                cameraRotation = camera.transform.rotation,
                cameraRect = camera.rect,
                orthographicSize = camera.orthographicSize,
                aspect = camera.aspect,
                actors = new Actor[2],
                mountErrors = new[] { presentation.CarrierProbeMountError(0), presentation.CarrierProbeMountError(1) }
            };
            // The launcher muzzle must lie within 0.001 units of the duel's muzzle position.
            Require(sample.muzzleError < 0.001f, "Launcher no longer meets Duel muzzle contract");
            for (int player = 0; player < 2; ++player)
            {
                var root = scene.CarrierAt(duel.CarrierPosition(player));
                var motion = motions[player];
                var actor = new Actor
                {
                    kind = player == 0 ? duel.LeftKind.ToString() : duel.RightKind.ToString(),
                    rigStatus = motion == null ? "rigid; no new rig claimed" : motion.RigSummary,
                    rootPosition = root.transform.position,
                    rootRotation = root.transform.rotation,
                    rootScale = root.transform.localScale,
                    health = duel.Health(player),
                    motionClock = motion == null ? 0f : motion.PresentationClock,
                    joints = motion == null ? new MM2CarrierMotion.JointPose[0] : motion.CaptureJointPoses()
                };
                Require(root.transform.localScale == Vector3.one, "Simulation root scaled");
                // Each joint is compared with the joint of the same index in this player's
                // previous capture, keeping the largest move and the largest rotation.
                if (previous != null)
                    for (int j = 0; j < actor.joints.Length; ++j)
                    {
                        actor.maximumJointTranslationSincePrior = Mathf.Max(actor.maximumJointTranslationSincePrior,
                            Vector3.Distance(actor.joints[j].position, previous[player].joints[j].position));
                        actor.maximumJointDegreesSincePrior = Mathf.Max(actor.maximumJointDegreesSincePrior,
                            Quaternion.Angle(actor.joints[j].rotation, previous[player].joints[j].rotation));
                    }
                sample.actors[player] = actor;
            }
            // The texture is destroyed in finally, even when encoding or writing throws.
            Texture2D screenshot = null;
            try
            {
                screenshot = ScreenCapture.CaptureScreenshotAsTexture();
                Require(screenshot != null, "Actual-window capture failed");
                sample.width = screenshot.width;
                sample.height = screenshot.height;
                byte[] png = screenshot.EncodeToPNG();
                using (var file = new FileStream(Path.Combine(folder, sample.file), FileMode.CreateNew, FileAccess.Write))
                    file.Write(png, 0, png.Length);
            }
            finally
            {
                if (screenshot != null) Destroy(screenshot);
            }
            // Updated only after the screenshot is written, so a failed capture leaves the
            // previous baseline in place.
            previous = sample.actors;
            report.frames.Add(sample);
            // Rewritten after every sample, so an interrupted run still leaves the frames captured
            // so far on disk.
            File.WriteAllText(Path.Combine(folder, "capture.json"), JsonUtility.ToJson(report, true));
        }

        void Finish()
        {
            // Guards against repeat calls from Start, LateUpdate, AdvanceTick and OnDestroy.
            if (completed) return;
            completed = true;
            running = false;
            if (report.failure.Length > 0) report.status = "failed; native evidence incomplete";
            for (int player = 0; player < motions.Length; ++player)
                if (motions[player] != null) motions[player].EndPresentationProbe();
            if (presentation != null) presentation.EndCarrierProbe();
            // Restoring happens only if Run saved the prior state; controlsRestored records that
            // it did.
            if (sessionCaptured)
            {
                if (duel != null)
                {
                    duel.enabled = priorDuel;
                    duel.InputBlocked = priorInput;
                    duel.MenuOpen = priorMenu;
                    duel.SetSolo(priorSoloMode);
                }
                if (drag != null) drag.enabled = priorDrag;
                if (solo != null) solo.enabled = priorSolo;
                report.controlsRestored = true;
            }
            try
            {
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    File.WriteAllText(Path.Combine(folder, "capture.json"), JsonUtility.ToJson(report, true));
            }
            catch (Exception failure) { report.failure += "\n" + failure; }
            Debug.Log("MM2_CARRIER_PRESENTATION_PROBE " + report.status + " frames=" + report.frames.Count
                + " output=" + folder + " failure=" + report.failure);
            // Quits only when the option is "1"; the exit code is 1 whenever any failure text
            // exists.
            if (MM2CarrierReadability.Option("--mm2-carrier-probe-quit", "0") == "1")
                Application.Quit(report.failure.Length == 0 ? 0 : 1);
        }

        void OnDestroy()
        {
            // A probe destroyed mid-run still records the failure and restores the saved controls.
            if (!completed && initialized)
            {
                report.failure += "\nProbe destroyed before completion";
                Finish();
            }
        }

        /// <summary>
        /// Every failed check throws this exception type with a common prefix, caught by Start or
        /// LateUpdate.
        /// </summary>
        static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("Carrier presentation probe: " + message);
        }
    }
}
