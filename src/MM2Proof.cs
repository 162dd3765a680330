/*
 * Runs a scripted in-game proof pass selected by command-line flags and writes its evidence next
 * to a result file. Start picks the output folder and capture width, then drives Run one step at a
 * time so that any exception becomes a recorded failure rather than an unhandled coroutine error.
 * Run takes one of four paths: per-arena shot sequences, a high-arc camera check, a carrier
 * turntable, or the default match walkthrough. Every still goes through Capture. In arena mode
 * that means a real window screenshot with strict window checks; otherwise it is an offscreen URP
 * render at a fixed 1920:912 aspect. LateUpdate adds timed flight, breakup and settled stills
 * outside arena mode, and the process always ends by quitting with exit code 0 or 1.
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
    /// <summary>Launch-gated native proof. It never simulates pixels.</summary>
    public sealed class MM2Proof : MonoBehaviour
    {
        /// <summary>
        /// Serialized to result.json and logged at the end. engine is filled from
        /// Application.unityVersion when the object is created, and failure stays null unless an
        /// exception or unavailable arenas are recorded.
        /// </summary>
        [Serializable] class Result { public bool passed; public int coreChecks; public int shots; public int winner; public string failure; public string engine = Application.unityVersion; }
        Result result = new Result();
        string folder;
        MM2Scene scene;
        MM2Duel duel;
        bool complete;
        /// <summary>
        /// Unscaled seconds used only by LateUpdate. They add up across every flight in the run and
        /// are never reset.
        /// </summary>
        float flightTime, settledTime;
        bool hadFlight, capturedFlight, capturedImpact, capturedSettled;
        /// <summary>
        /// Width in pixels for offscreen captures. The height is derived from it in CaptureAt, so
        /// 3840 gives round(3840 × 912 / 1920) = 1824.
        /// </summary>
        int captureWidth = 3840;
        /// <summary>
        /// Entry point as a Unity coroutine. It resolves settings, steps Run through a manual
        /// stack, then writes result.json and quits whether Run finished or threw.
        /// </summary>
        IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            int outputArg = Array.IndexOf(args, "--proof-output");
            // Takes the token after --proof-output. If the flag is missing or is the last
            // argument, it falls back to a Proof folder under persistentDataPath.
            folder = outputArg >= 0 && outputArg + 1 < args.Length ? args[outputArg + 1]
                : Path.Combine(Application.persistentDataPath, "Proof");
            int widthArg = Array.IndexOf(args, "--mm2-proof-width");
            // Ignores a missing or non-numeric value. Accepted values are clamped, so 800 becomes
            // 960 and 6000 becomes 5120.
            if (widthArg >= 0 && widthArg + 1 < args.Length && int.TryParse(args[widthArg + 1], out int requested))
                captureWidth = Mathf.Clamp(requested, 960, 5120);
            Directory.CreateDirectory(folder);
            scene = GetComponent<MM2Scene>(); duel = GetComponent<MM2Duel>();
            // Two frames let the already-built terrain mesh, backdrop mesh and
            // collider settle before we touch any scene state.
            yield return null; yield return null;
            // C# forbids yield inside a try that has a catch, so Run cannot simply be yielded
            // here. Instead each enumerator is advanced by hand inside the try, and only the
            // resulting yield value is passed to Unity outside it.
            var bridge = new Stack<IEnumerator>();
            bridge.Push(Run());
            while (bridge.Count > 0)
            {
                object current = null;
                try
                {
                    // An exhausted enumerator is popped and its parent resumes on the same frame
                    // with no extra yield.
                    if (!bridge.Peek().MoveNext())
                    {
                        bridge.Pop();
                        continue;
                    }
                    current = bridge.Peek().Current;
                    // A nested IEnumerator, such as ArenaProof or ExerciseMatch, is pushed and
                    // stepped right away rather than handed to Unity. That keeps its exceptions
                    // inside this try.
                    if (current is IEnumerator nested)
                    {
                        bridge.Push(nested);
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    // The first exception stops the whole run. passed keeps whatever value it had,
                    // which is false unless a mode had already set it.
                    result.failure = exception.ToString();
                    Debug.LogException(exception);
                    break;
                }
                // Non-enumerator values such as null or WaitForEndOfFrame go to Unity, so the
                // stack resumes on the matching frame.
                yield return current;
            }
            // Setting complete stops LateUpdate from capturing while the result is written and the
            // app quits.
            complete = true;
            File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
            Debug.Log("MM2_NATIVE_PROOF " + JsonUtility.ToJson(result));
            // Always quit the real Player with an exit code reflecting the result.
            Application.Quit(result.passed ? 0 : 1);
        }
        /// <summary>
        /// Chooses the proof mode. --mm2-arena-proof takes precedence, and the arena-only option
        /// flags are rejected in every other mode so they cannot be silently ignored.
        /// </summary>
        IEnumerator Run()
        {
            var args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "--mm2-arena-proof") >= 0)
                yield return ArenaProof();
            else
            {
                if (HasArg("--mm2-arena-only") || HasArg("--mm2-arena-stills-only"))
                    throw new ArgumentException("--mm2-arena-only and --mm2-arena-stills-only require --mm2-arena-proof");
                if (HasArg("--mm2-arena-4k"))
                    throw new ArgumentException("--mm2-arena-4k requires --mm2-arena-proof");
                if (Array.IndexOf(args, "--mm2-camera-proof") >= 0)
                {
                    yield return CheckHighArcCamera();
                    result.passed = true;
                }
                else if (Array.IndexOf(args, "--mm2-turntable") >= 0)
                {
                    // Turntable: starts a duel with each kind against Cargo (or Post when the kind
                    // is Cargo). It waits two frames, then shoots four closeups with the car
                    // turned 0, 90, 180 and 270 degrees about Y.
                    foreach (CarrierKind kind in Enum.GetValues(typeof(CarrierKind)))
                    {
                        duel.StartDuel(kind, kind == CarrierKind.Cargo ? CarrierKind.Post : CarrierKind.Cargo);
                        yield return null; yield return null;
                        // Looks the car up by a GameObject named after the kind, so this relies on
                        // the duel naming its carrier objects that way.
                        GameObject car = GameObject.Find(kind.ToString());
                        for (int angle = 0; angle < 4; angle++)
                        {
                            car.transform.rotation = Quaternion.Euler(0, angle * 90, 0);
                            Closeup(0, kind.ToString().ToLower() + "-angle-" + angle);
                        }
                    }
                    result.passed = true;
                }
                else
                {
                    // Default walkthrough. Stills are numbered 00 to 07, and the LateUpdate
                    // latches fill in 01 to 03 while ExerciseMatch is running.
                    result.coreChecks = MM2DuelChecks.RunAll();
                    MM2DuelChecks.CheckTerrain(scene.Terrain);
                    WriteRenderEvidence();
                    Capture("00-initial");
                    if (Array.IndexOf(args, "--capture-hud") >= 0)
                    {
                        // Capture the completed game window, HUD included.
                        yield return new WaitForEndOfFrame();
                        Texture2D nativeWindow = ScreenCapture.CaptureScreenshotAsTexture();
                        File.WriteAllBytes(Path.Combine(folder, "00-native-window.png"), nativeWindow.EncodeToPNG());
                        Destroy(nativeWindow);
                    }
                    Closeup(0, "post-detail");
                    Closeup(1, "cargo-detail");
                    // The callback stores the shot count and winner and captures the 04 still from
                    // inside the match helper. It runs before 05-match-proof is taken.
                    yield return MM2DuelChecks.ExerciseMatch(duel, (shots, winner) =>
                    {
                        result.shots = shots; result.winner = winner;
                        Capture("04-winner");
                    });
                    Capture("05-match-proof");
                    // Each StartDuel is followed by two frames before capturing, so the new
                    // carriers are in place when the still is taken.
                    duel.StartDuel(CarrierKind.Relay, CarrierKind.Zip);
                    yield return null; yield return null;
                    Capture("06-relay-zip");
                    Closeup(0, "relay-detail"); Closeup(1, "zip-detail");
                    duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
                    yield return null; yield return null;
                    Capture("07-rematch");
                    result.passed = true;
                }
            }
        }
        /// <summary>
        /// Rescans the full argument list on every call. None of these flag checks are cached.
        /// </summary>
        static bool HasArg(string flag) => Array.IndexOf(Environment.GetCommandLineArgs(), flag) >= 0;
        static bool Arena4K => HasArg("--mm2-arena-4k");
        /// <summary>
        /// 1920x1080 is the default window size the arena proof demands, and 3840x2160 is used only
        /// with --mm2-arena-4k.
        /// </summary>
        static int ArenaWidth => Arena4K ? 3840 : 1920;
        static int ArenaHeight => Arena4K ? 2160 : 1080;
        /// <summary>
        /// Returns every catalog ID when --mm2-arena-only is absent, or one validated ID. On any
        /// problem it returns null and puts a message in error.
        /// </summary>
        static string[] SelectedArenaIds(out string error)
        {
            error = null;
            var args = Environment.GetCommandLineArgs();
            int selector = Array.IndexOf(args, "--mm2-arena-only");
            if (selector < 0) return MM2ArenaCatalog.Ids;
            // Searching again from selector + 1 detects a second occurrence of the flag.
            if (Array.IndexOf(args, "--mm2-arena-only", selector + 1) >= 0)
            {
                error = "--mm2-arena-only may be given only once"; return null;
            }
            // A value that starts with "--" is treated as the next flag, so "--mm2-arena-only
            // --mm2-arena-4k" counts as a missing ID.
            if (selector + 1 >= args.Length || args[selector + 1].StartsWith("--"))
            {
                error = "--mm2-arena-only requires a canonical arena ID: " + string.Join(", ", MM2ArenaCatalog.Ids);
                return null;
            }
            string id = args[selector + 1];
            if (!MM2ArenaCatalog.Known(id))
            {
                error = "--mm2-arena-only unknown arena ID '" + id + "'; canonical IDs: " + string.Join(", ", MM2ArenaCatalog.Ids);
                return null;
            }
            return new[] { id };
        }
        /// <summary>
        /// For each selected arena it loads the bundle, resets the duel, and checks the profile and
        /// single arena root. It then fires two fixed shots, records per-frame evidence, and
        /// verifies that a reset restores the intact arena.
        /// </summary>
        IEnumerator ArenaProof()
        {
            var summary = new ArenaSummary();
            string error;
            var ids = SelectedArenaIds(out error);
            if (ids == null)
            {
                // Writes the summary before throwing, so an invalid selection still leaves
                // arena-summary.json behind.
                summary.selection = "invalid"; summary.failure = error;
                File.WriteAllText(Path.Combine(folder, "arena-summary.json"), JsonUtility.ToJson(summary, true));
                throw new ArgumentException(error);
            }
            summary.selection = ids.Length == 1 && HasArg("--mm2-arena-only") ? ids[0] : "all";
            summary.requested = ids.Length;
            bool stillsOnly = HasArg("--mm2-arena-stills-only");
            summary.stillsOnly = stillsOnly;
            // The scope text is replaced only for partial runs, meaning a single-arena selection
            // or stills-only mode.
            if (stillsOnly || summary.selection != "all")
                summary.scope = "Selective native review evidence (selection " + summary.selection + (stillsOnly ? ", stills only" : "") + "); not full-catalog arena acceptance. Unavailable arenas do not count as playable or accepted.";
            Debug.Log("MM2_ARENA_SELECTION selection=" + summary.selection + " requested=" + ids.Length + " stillsOnly=" + stillsOnly);
            if (Arena4K)
                Debug.Log("MM2_ARENA_RESOLUTION required=" + ArenaWidth + "x" + ArenaHeight + " (--mm2-arena-4k) screen=" + Screen.width + "x" + Screen.height);
            int oldRate = Time.captureFramerate;
            // With captureFramerate set to 30, Unity advances Time.deltaTime by a fixed 1/30 s
            // each frame whatever the real render speed is. The finally block restores the
            // previous rate even when a check throws.
            Time.captureFramerate = 30;
            try
            {
                foreach (string id in ids)
                {
                    var evidence = new ArenaEvidence { id = id, stillsOnly = stillsOnly };
                    string arenaFolder = Path.Combine(folder, id);
                    Directory.CreateDirectory(arenaFolder);
                    MM2ArenaCatalog.Bundle bundle;
                    // A bundle that cannot be loaded is recorded and counted as unavailable, and
                    // the loop moves on without throwing. That arena later makes summary.passed
                    // false.
                    if (!MM2ArenaCatalog.TryLoad(id, out bundle, out error))
                    {
                        evidence.status = "unavailable"; evidence.reason = error; summary.unavailable++;
                        File.WriteAllText(Path.Combine(arenaFolder, "arena-result.json"), JsonUtility.ToJson(evidence, true));
                        continue;
                    }
                    scene.SelectedArenaId = id;
                    // Duel is null only if no MM2Duel was found in Start. The first arena then
                    // reloads the scene arena and adds the duel and presentation components. Later
                    // arenas restart the existing duel instead.
                    if (duel == null)
                    {
                        if (!scene.ReloadArena(out error)) throw new Exception(error);
                        duel = gameObject.AddComponent<MM2Duel>();
                        duel.Initialize(scene, true);
                        gameObject.AddComponent<MM2Presentation>();
                    }
                    else
                    {
                        duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
                    }
                    // Clears solo, menu and input-block state, so Fire and SetAim are accepted by
                    // the duel.
                    duel.SetSolo(false); duel.MenuOpen = false; duel.InputBlocked = false;
                    yield return null;
                    // Waiting for end of frame lets the camera and carriers show the new arena
                    // before they are sampled.
                    yield return new WaitForEndOfFrame();
                    evidence.cameraPosition = scene.SceneCamera.transform.position;
                    evidence.cameraRotation = scene.SceneCamera.transform.rotation;
                    evidence.cameraSize = scene.SceneCamera.orthographicSize;
                    evidence.leftIntact = duel.CarrierPosition(0);
                    evidence.rightIntact = duel.CarrierPosition(1);
                    evidence.intactProfile = IntactArena(id);
                    evidence.singleArenaRoot = SingleArenaRoot();
                    // Any mismatch in terrain heights or any count of arena roots other than one
                    // means the switch left old state behind, so the run aborts.
                    if (!evidence.intactProfile || !evidence.singleArenaRoot) throw new Exception(id + ": stale arena/profile at switch boundary");
                    evidence.maxContactError = ContactError();
                    Capture(id + "/00-intact");
                    // A checks object exists only in stills-only mode. SequenceFrame uses null to
                    // mean a PNG should be written for every frame.
                    ArenaSequenceChecks checks = stillsOnly ? new ArenaSequenceChecks { arenaId = id } : null;
                    if (!stillsOnly) Directory.CreateDirectory(Path.Combine(arenaFolder, "sequence"));
                    for (int shot = 1; shot <= 2; shot++)
                    {
                        int beforeImpacts = duel.ImpactsResolved;
                        duel.SetAim(60, 45);
                        // Reads the aim back and requires it to match within 0.0001, so both shots
                        // use exactly 60 degrees and power 45.
                        if (Mathf.Abs(duel.AimDegrees - 60) > 0.0001f || Mathf.Abs(duel.Power - 45) > 0.0001f) throw new Exception(id + ": deterministic aim rejected for shot " + shot);
                        evidence.aimAccepted++;
                        if (!duel.Fire()) throw new Exception(id + ": deterministic shot rejected");
                        int fired = duel.ShotsFired;
                        // Right after a shot, CanAct must be false, a second Fire must return
                        // false, and ShotsFired must not change.
                        if (duel.CanAct || duel.Fire() || duel.ShotsFired != fired) throw new Exception(id + ": repeated fire accepted during flight for shot " + shot);
                        evidence.repeatFireRejected++;
                        bool impactCaptured = false, settled = false, flightCaptured = false;
                        // 450 frames at 30 fps gives 15 s of game time for the shot to land and
                        // the duel to become actionable again.
                        for (int frame = 0; frame < 450; frame++)
                        {
                            yield return new WaitForEndOfFrame();
                            SequenceFrame(id, evidence, checks);
                            // Frame index 19 is the 20th frame, about 0.67 s into the flight. Only
                            // one flight still is taken per shot.
                            if (stillsOnly && !flightCaptured && frame >= 19 && duel.IsFlying) { Capture(id + "/shot-" + shot + "-flight"); flightCaptured = true; evidence.flightStills++; }
                            if (!impactCaptured && duel.ImpactsResolved > beforeImpacts)
                            {
                                Capture(id + "/shot-" + shot + "-impact");
                                impactCaptured = true;
                            }
                            // Settled means not flying and able to act. If the impact has not been
                            // seen by then, the check after the loop throws.
                            if (!duel.IsFlying && duel.CanAct) { settled = true; break; }
                        }
                        if (!settled || !impactCaptured) throw new Exception(id + ": missing impact or settled state for shot " + shot);
                        // Fifteen more frames, or 0.5 s, of sequence evidence are collected before
                        // the contact error is measured and the settled still is taken.
                        for (int frame = 0; frame < 15; frame++)
                        {
                            yield return new WaitForEndOfFrame();
                            SequenceFrame(id, evidence, checks);
                        }
                        evidence.maxContactError = Mathf.Max(evidence.maxContactError, ContactError());
                        Capture(id + "/shot-" + shot + "-settled");
                    }
                    if (checks != null)
                    {
                        checks.frames = checks.states.Count;
                        File.WriteAllText(Path.Combine(arenaFolder, "sequence-checks.json"), JsonUtility.ToJson(checks, true));
                    }
                    evidence.shots = duel.ShotsFired; evidence.impacts = duel.ImpactsResolved;
                    // Two shots per arena are required, so a shot that produced no impact, or more
                    // than one, fails the run.
                    if (evidence.shots != 2 || evidence.impacts != 2) throw new Exception(id + ": expected exactly two shots and two impacts");
                    duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
                    yield return null; yield return null;
                    yield return new WaitForEndOfFrame();
                    // A reset must zero both counters and restore the catalog height profile with
                    // exactly one arena root.
                    evidence.resetClean = duel.ShotsFired == 0 && duel.ImpactsResolved == 0 && IntactArena(id) && SingleArenaRoot();
                    if (!evidence.resetClean) throw new Exception(id + ": reset retained old terrain/damage");
                    evidence.maxContactError = Mathf.Max(evidence.maxContactError, ContactError());
                    Capture(id + "/99-reset");
                    evidence.status = "captured-awaiting-integrator-review"; summary.available++;
                    File.WriteAllText(Path.Combine(arenaFolder, "arena-result.json"), JsonUtility.ToJson(evidence, true));
                }
                // Passing requires every selected arena to be available. Arenas that fail a check
                // throw before reaching this line, so they never count as available.
                summary.passed = summary.available == ids.Length;
                result.shots = summary.available * 2; result.passed = summary.passed;
                if (!summary.passed) result.failure = "Unavailable bundles: " + summary.unavailable + ". Native acceptance remains incomplete.";
                File.WriteAllText(Path.Combine(folder, "arena-summary.json"), JsonUtility.ToJson(summary, true));
            }
            finally { Time.captureFramerate = oldRate; }
        }
        /// <summary>
        /// Called once per frame of each shot. It either saves a numbered window PNG or, in
        /// stills-only mode, records only the validated window state.
        /// </summary>
        void SequenceFrame(string id, ArenaEvidence evidence, ArenaSequenceChecks checks)
        {
            // The numbering is zero-padded to four digits, so frame 7 is saved as sequence/0007.
            if (checks == null) Capture(id + "/sequence/" + (evidence.sequenceFrames++).ToString("D4"));
            else
            {
                var state = ArenaWindowState(id + "/sequence/" + evidence.framesChecked.ToString("D4"));
                state.source = "Per-frame validation only; no screenshot (--mm2-arena-stills-only)";
                // Tracks the largest camera movement between consecutive recorded frames. The
                // first state has no predecessor and is skipped.
                if (checks.states.Count > 0) checks.maximumCameraStep = Mathf.Max(checks.maximumCameraStep, Vector3.Distance(checks.states[checks.states.Count - 1].cameraPosition, state.cameraPosition));
                checks.states.Add(state);
            }
            evidence.framesChecked++;
        }
        /// <summary>
        /// Returns the larger vertical gap between either carrier and the terrain height at its x
        /// position. For example, carrier y values 2.00 and 3.05 over ground heights 2.00 and 3.00
        /// give 0.05.
        /// </summary>
        float ContactError()
        {
            float worst = 0;
            for (int player = 0; player < 2; player++)
            {
                Vector3 b = duel.CarrierPosition(player);
                worst = Mathf.Max(worst, Mathf.Abs(b.y - scene.Terrain.HeightAt(b.x)));
            }
            return worst;
        }
        bool IntactArena(string id)
        {
            MM2ArenaCatalog.Bundle expected;
            string error;
            if (!MM2ArenaCatalog.TryLoad(id, out expected, out error)) return false;
            if (scene.ArenaId != id) return false;
            // Samples 385 columns at multiples of MM2Terrain.Step and compares them with the
            // bundle heights, allowing a tolerance of 0.001.
            for (int column = 0; column < 385; column++)
                if (Mathf.Abs(scene.Terrain.HeightAt(column * MM2Terrain.Step) - expected.heights[column]) > 0.001f) return false;
            return true;
        }
        bool SingleArenaRoot()
        {
            int arenas = 0;
            // Counts only active root objects whose names start with the arena prefix, so inactive
            // leftovers are not counted.
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                if (root.activeInHierarchy && root.name.StartsWith("MM2 arena / ")) arenas++;
            return arenas == 1;
        }
        /// <summary>
        /// Fires an 80-degree, power-100 shot and records camera motion every frame for up to 420
        /// frames, or 14 s at 30 fps. It throws if the camera motion misses any threshold.
        /// </summary>
        IEnumerator CheckHighArcCamera()
        {
            var evidence = new CameraEvidence();
            var cam = scene.SceneCamera;
            int oldRate = Time.captureFramerate;
            Time.captureFramerate = 30;
            Directory.CreateDirectory(Path.Combine(folder, "camera"));
            duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
            yield return null; yield return new WaitForEndOfFrame();
            // The starting position, up vector, rotation, size and rect are the baseline that
            // every later frame is compared with.
            Vector3 origin = cam.transform.position;
            Vector3 up = cam.transform.up;
            Vector3 previous = origin;
            Quaternion rotation = cam.transform.rotation;
            float size = cam.orthographicSize;
            Rect rect = cam.rect;
            evidence.constantFraming = true;
            duel.SetAim(80, 100);
            if (!duel.Fire()) throw new Exception("Camera proof: high shot rejected");
            float returnTime = 0;
            bool sawFlight = false;
            for (int frame = 0; frame < 420; frame++)
            {
                yield return new WaitForEndOfFrame();
                Vector3 offset = cam.transform.position - origin;
                // Lift is the displacement projected onto the camera's starting up axis, so a
                // sideways drift does not count toward it.
                evidence.maximumLift = Mathf.Max(evidence.maximumLift, Vector3.Dot(offset, up));
                evidence.maximumFrameStep = Mathf.Max(evidence.maximumFrameStep, Vector3.Distance(previous, cam.transform.position));
                previous = cam.transform.position;
                evidence.constantFraming &= Quaternion.Angle(rotation, cam.transform.rotation) < 0.01f
                    && Mathf.Abs(size - cam.orthographicSize) < 0.001f && cam.rect == rect;
                if (duel.IsFlying)
                {
                    sawFlight = true;
                    var visual = FindFirstObjectByType<MM2ShotVisual>();
                    if (visual != null)
                    {
                        float viewportY = cam.WorldToViewportPoint(visual.transform.position).y;
                        evidence.maximumViewportY = Mathf.Max(evidence.maximumViewportY, viewportY);
                        // Viewport y above 1 means the shot visual is above the frame. It counts
                        // as re-entered only if it later shows above 0.05, after having left.
                        if (viewportY > 1f) evidence.wentAboveFrame = true;
                        else if (evidence.wentAboveFrame && viewportY > 0.05f) evidence.reenteredFrame = true;
                    }
                }
                else if (sawFlight) returnTime += Time.deltaTime;
                Capture("camera/" + frame.ToString("D4"));
                evidence.frames++;
                // The loop stops once 1.5 s of game time has passed since the flight ended and the
                // duel can act again.
                if (returnTime > 1.5f && duel.CanAct) break;
            }
            evidence.finalOffset = Vector3.Distance(cam.transform.position, origin);
            evidence.returnedToArena = evidence.finalOffset < 0.03f && duel.CanAct;
            // Passing requires lift between 0.4 and 1.65, every frame step under 0.25, and the
            // shot leaving and re-entering the frame. The camera must also end within 0.03 of its
            // start with framing unchanged.
            evidence.passed = evidence.maximumLift > 0.4f && evidence.maximumLift < 1.65f
                && evidence.maximumFrameStep < 0.25f && evidence.wentAboveFrame && evidence.reenteredFrame
                && evidence.returnedToArena && evidence.constantFraming;
            Time.captureFramerate = oldRate;
            File.WriteAllText(Path.Combine(folder, "camera-motion.json"), JsonUtility.ToJson(evidence, true));
            if (!evidence.passed) throw new Exception("Camera proof failed: " + JsonUtility.ToJson(evidence));
        }
        /// <summary>
        /// Moves the camera temporarily to frame one carrier tightly, captures the still, and
        /// restores the camera's position, rotation and size.
        /// </summary>
        void Closeup(int player, string name)
        {
            var cam = scene.SceneCamera;
            Vector3 o = cam.transform.position; Quaternion r = cam.transform.rotation; float s = cam.orthographicSize;
            Vector3 center = duel.CarrierPosition(player) + Vector3.up * 1.6f;
            // The aim point is 1.6 above the carrier. The camera sits 1.4 higher and 16 units
            // toward negative z, then looks at that point with an orthographic size of 2.8.
            cam.transform.position = center + new Vector3(0, 1.4f, -16);
            cam.transform.LookAt(center);
            cam.orthographicSize = 2.8f;
            Capture(name);
            cam.transform.SetPositionAndRotation(o, r); cam.orthographicSize = s;
        }
        void LateUpdate()
        {
            // Arena proof captures its own flight, impact and settled stills, so the timed latches
            // are disabled there.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-arena-proof") >= 0) return;
            if (complete || duel == null || scene == null || folder == null) return;
            // These latches make each flight/breakup/settled still capture only once.
            if (duel.IsFlying)
            {
                flightTime += Time.unscaledDeltaTime; hadFlight = true;
                // The 01 still is taken once the first flight has lasted more than 0.65 s of
                // unscaled time.
                if (!capturedFlight && flightTime > .65f) { Capture("01-delivery-flight"); capturedFlight = true; }
            }
            else if (hadFlight)
            {
                settledTime += Time.unscaledDeltaTime;
                // The landing phase starts when flying stops after a flight. Breakup is taken
                // after 0.12 s and settled after 0.65 s.
                if (!capturedImpact && settledTime > .12f) { Capture("02-breakup"); capturedImpact = true; }
                if (!capturedSettled && settledTime > .65f) { Capture("03-settled"); capturedSettled = true; }
            }
        }
        /// <summary>
        /// Single capture entry point. In arena mode it always saves a real window screenshot;
        /// otherwise it renders offscreen at captureWidth.
        /// </summary>
        public void Capture(string name)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-arena-proof") >= 0)
            {
                CaptureArenaWindow(name);
                return;
            }
            // Names may contain a subfolder, as in "camera/0005". That folder must already exist,
            // because CaptureAt does not create it.
            CaptureAt(name, captureWidth);
            // The 1920-wide comparison capture is opt-in.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-resolution-pair") >= 0 &&
                captureWidth != 1920) CaptureAt(name + "-1920", 1920);
        }
        /// <summary>
        /// Records where a world point lands in viewport space (0 to 1) and in screen pixels for
        /// this camera.
        /// </summary>
        static ArenaAnchorEvidence ArenaAnchor(Camera camera, string name, Vector3 world)
        {
            return new ArenaAnchorEvidence { name = name, world = world, viewport = camera.WorldToViewportPoint(world), screen = camera.WorldToScreenPoint(world) };
        }
        void CaptureArenaWindow(string name)
        {
            var state = ArenaWindowState(name);
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                // The screenshot must match Screen's size exactly. Any difference throws rather
                // than scaling the image.
                if (shot == null || shot.width != state.screenWidth || shot.height != state.screenHeight)
                    throw new InvalidOperationException("Arena proof screenshot does not match the actual game window; no resampling is permitted");
                state.imageWidth = shot.width; state.imageHeight = shot.height;
                File.WriteAllBytes(Path.Combine(folder, name + ".png"), shot.EncodeToPNG());
                File.WriteAllText(Path.Combine(folder, name + "-window.json"), JsonUtility.ToJson(state, true));
            }
            finally { if (shot != null) Destroy(shot); }
        }
        /// <summary>
        /// Checks that the real window, backbuffer and camera match the required arena resolution
        /// and the fixed camera rect, and throws if they do not. It then returns a snapshot of
        /// window, camera, duel and anchor state for the JSON evidence.
        /// </summary>
        ArenaWindowEvidence ArenaWindowState(string name)
        {
            var camera = scene.SceneCamera;
            Rect held = camera.rect;
            Rect actual = camera.pixelRect;
            bool resolution4k = Arena4K;
            int requiredWidth = ArenaWidth;
            int requiredHeight = ArenaHeight;
            // A camera rendering to a texture, or a perspective camera, is rejected even when the
            // window size is correct.
            if (Screen.width != requiredWidth || Screen.height != requiredHeight || camera.targetTexture != null || !camera.orthographic)
                throw new InvalidOperationException("Arena proof requires an actual " + requiredWidth + "x" + requiredHeight + " game window and orthographic screen camera" +
                    (resolution4k ? " (--mm2-arena-4k; actual Screen " + Screen.width + "x" + Screen.height + ", targetTexture " + (camera.targetTexture != null) + ", orthographic " + camera.orthographic + ")" : ""));
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // When no URP asset is active, the render scale is reported as 1.
            float renderScale = pipeline ? pipeline.renderScale : 1f;
            if (resolution4k)
            {
                // The 4K mode also checks the actual rendering size of the main display and
                // refuses any render scale other than 1, so the 3840x2160 output is not upscaled.
                if (Display.main.renderingWidth != requiredWidth || Display.main.renderingHeight != requiredHeight)
                    throw new InvalidOperationException("--mm2-arena-4k requires a real 3840x2160 backbuffer; Display.main renders " + Display.main.renderingWidth + "x" + Display.main.renderingHeight);
                if (Mathf.Abs(renderScale - 1) > 0.0001f || camera.scaledPixelWidth != camera.pixelWidth || camera.scaledPixelHeight != camera.pixelHeight)
                    throw new InvalidOperationException("--mm2-arena-4k refuses upscaled output: URP renderScale " + renderScale + ", camera scaled " + camera.scaledPixelWidth + "x" + camera.scaledPixelHeight + " vs pixel " + camera.pixelWidth + "x" + camera.pixelHeight);
            }
            // The camera's normalized rect must be exactly (0, 0.16, 1, 0.76) within 0.00001.
            if (Mathf.Abs(held.x) > 0.00001f || Mathf.Abs(held.y - 0.16f) > 0.00001f || Mathf.Abs(held.width - 1) > 0.00001f || Mathf.Abs(held.height - 0.76f) > 0.00001f)
                throw new InvalidOperationException("Arena proof requires the unchanged ordinary Camera.rect (0,.16,1,.76)");
            // Converts the rect to pixels. At 1920x1080 that gives (0, 172.8, 1920, 820.8), and at
            // 3840x2160 it gives (0, 345.6, 3840, 1641.6). pixelRect must match within 1 pixel on
            // every field.
            var expected = new Rect(held.x * requiredWidth, held.y * requiredHeight, held.width * requiredWidth, held.height * requiredHeight);
            if (Mathf.Abs(actual.x - expected.x) > 1f || Mathf.Abs(actual.y - expected.y) > 1f || Mathf.Abs(actual.width - expected.width) > 1f || Mathf.Abs(actual.height - expected.height) > 1f)
                throw new InvalidOperationException("Arena proof camera pixelRect does not match the actual game window" + (resolution4k ? " (--mm2-arena-4k; expected " + expected + ", actual " + actual + ")" : ""));
            var state = new ArenaWindowEvidence
            {
                arenaId = scene.ArenaId,
                capture = name,
                requiredWidth = requiredWidth,
                requiredHeight = requiredHeight,
                resolutionMode = resolution4k ? "3840x2160 --mm2-arena-4k" : "1920x1080 default",
                displayRenderingWidth = Display.main.renderingWidth,
                displayRenderingHeight = Display.main.renderingHeight,
                renderScale = renderScale,
                targetPixelRect = new ArenaRectEvidence(expected),
                screenWidth = Screen.width,
                screenHeight = Screen.height,
                frame = Time.frameCount,
                captureFramerate = Time.captureFramerate,
                time = Time.time,
                cameraPixelWidth = camera.pixelWidth,
                cameraPixelHeight = camera.pixelHeight,
                cameraScaledPixelWidth = camera.scaledPixelWidth,
                cameraScaledPixelHeight = camera.scaledPixelHeight,
                shots = duel.ShotsFired,
                impacts = duel.ImpactsResolved,
                isFlying = duel.IsFlying,
                canAct = duel.CanAct,
                orthographic = camera.orthographic,
                rendersToWindow = camera.targetTexture == null,
                cameraAspect = camera.aspect,
                cameraSize = camera.orthographicSize,
                worldWidth = 2f * camera.orthographicSize * camera.aspect,
                worldHeight = 2f * camera.orthographicSize,
                cameraRect = new ArenaRectEvidence(held),
                cameraPixelRect = new ArenaRectEvidence(actual),
                cameraPosition = camera.transform.position,
                cameraRotation = camera.transform.rotation
            };
            state.anchors.Add(ArenaAnchor(camera, "left-carrier-ground", duel.CarrierPosition(0)));
            state.anchors.Add(ArenaAnchor(camera, "right-carrier-ground", duel.CarrierPosition(1)));
            // Three fixed terrain anchors on the ground surface at x = 0, 24 and 48, named
            // terrain-0, terrain-24 and terrain-48.
            foreach (float x in new[] { 0f, 24f, 48f })
                state.anchors.Add(ArenaAnchor(camera, "terrain-" + Mathf.RoundToInt(x), new Vector3(x, scene.Terrain.HeightAt(x), 0f)));
            return state;
        }
        void CaptureAt(string name, int width)
        {
            // The height keeps the 1920:912 gameplay aspect, so a width of 1920 gives 912 and 960
            // gives 456.
            int height = Mathf.RoundToInt(width * 912f / 1920f);
            // Render the camera into a full-size target at the gameplay
            // aspect ratio so shapes are not stretched in the capture.
            var cam = scene.SceneCamera;
            Rect held = cam.rect;
            float heldAspect = cam.aspect;
            RenderTexture target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            target.Create();
            // Full-viewport rect and a forced aspect make the whole target show the gameplay
            // framing. Both are restored after the read.
            cam.rect = new Rect(0, 0, 1, 1);
            cam.aspect = 1920f / 912f;
            // The backdrop is refreshed once while the capture rect and aspect are in place, and
            // again after they are restored.
            var backdrop = FindFirstObjectByType<MM2Backdrop>();
            if (backdrop) backdrop.Refresh();
            // URP's SingleCameraRequest renders this camera straight into target, outside the
            // normal frame loop.
            UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(cam,
                new UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest { destination = target });
            var active = RenderTexture.active;
            RenderTexture.active = target;
            // ReadPixels copies from RenderTexture.active, which is why target is made active
            // first and the previous active texture is put back afterwards.
            Texture2D shot = new Texture2D(width, height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            shot.Apply();
            File.WriteAllBytes(Path.Combine(folder, name + ".png"), shot.EncodeToPNG());
            RenderTexture.active = active;
            cam.rect = held;
            cam.aspect = heldAspect;
            Destroy(shot);
            target.Release(); Destroy(target);
            if (backdrop) backdrop.Refresh();
        }
        void WriteRenderEvidence()
        {
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            var evidence = new RenderEvidence
            {
                screenWidth = Screen.width, screenHeight = Screen.height,
                cameraWidth = scene.SceneCamera.scaledPixelWidth, cameraHeight = scene.SceneCamera.scaledPixelHeight,
                captureWidth = captureWidth, captureHeight = Mathf.RoundToInt(captureWidth * 912f / 1920f),
                renderScale = pipeline ? pipeline.renderScale : 1,
                msaa = pipeline ? pipeline.msaaSampleCount : QualitySettings.antiAliasing,
                mipLimit = QualitySettings.globalTextureMipmapLimit,
                gpu = SystemInfo.graphicsDeviceName
            };
            // Texture paths under Resources to report. Each carrier kind adds a base_color_0 and a
            // normal_0 entry under Carriers/<kind>/.
            var textures = new List<string> { "Spaceport", "TerrainFacade", "Crust", "Soil" };
            foreach (CarrierKind kind in Enum.GetValues(typeof(CarrierKind)))
                foreach (string map in new[] { "base_color_0", "normal_0" })
                    textures.Add("Carriers/" + kind + "/" + map);
            foreach (string texturePath in textures)
            {
                Texture2D texture = Resources.Load<Texture2D>(texturePath);
                // Textures that fail to load are skipped without error, so the report lists only
                // the ones found.
                if (!texture) continue;
                evidence.textures.Add(new TextureEvidence
                {
                    path = texturePath, width = texture.width, height = texture.height,
                    format = texture.format.ToString(), filter = texture.filterMode.ToString(),
                    anisotropy = texture.anisoLevel
                });
            }
            // Written once at the start of the default walkthrough, before any capture.
            File.WriteAllText(Path.Combine(folder, "render-quality.json"), JsonUtility.ToJson(evidence, true));
        }
        /// <summary>
        /// Camera proof evidence written to camera-motion.json. If it fails, the same JSON is
        /// embedded in the thrown message.
        /// </summary>
        [Serializable] class CameraEvidence
        {
            public bool passed, wentAboveFrame, reenteredFrame, returnedToArena, constantFraming;
            public float maximumLift, maximumFrameStep, finalOffset, maximumViewportY;
            public int frames;
            public string description = "Real 80-degree, full-power delivery; native 30fps capture, no camera edits.";
        }
        /// <summary>
        /// Whole-run arena summary. available and unavailable count the arenas that passed and the
        /// bundles that failed to load.
        /// </summary>
        [Serializable] sealed class ArenaSummary { public bool passed; public int available, unavailable; public string scope = "Native execution evidence; unavailable arenas do not count as playable or accepted."; public string selection = "all"; public int requested; public bool stillsOnly; public string failure; }
        /// <summary>
        /// Per-arena record written to &lt;id&gt;/arena-result.json. It is written either as
        /// unavailable with a reason, or as captured after both shots and the reset check pass.
        /// </summary>
        [Serializable] sealed class ArenaEvidence
        {
            public string id, status, reason; public int shots, impacts, sequenceFrames; public bool intactProfile, singleArenaRoot, resetClean;
            public int requestedShots = 2; public string pair = "Post/Cargo"; public string shotContract = "Both turns: 60 degrees, power 45; no movement; 30fps";
            public Vector3 cameraPosition; public Quaternion cameraRotation; public float cameraSize; public Vector3 leftIntact, rightIntact;
            public bool stillsOnly; public int framesChecked, flightStills, aimAccepted, repeatFireRejected; public float maxContactError;
        }
        /// <summary>
        /// Used only in stills-only mode, where states keeps one window snapshot per checked frame
        /// in place of sequence PNGs.
        /// </summary>
        [Serializable] sealed class ArenaSequenceChecks { public string arenaId; public int frames; public float maximumCameraStep; public string scope = "--mm2-arena-stills-only: per-frame window/camera/contact validation without sequence PNGs."; public List<ArenaWindowEvidence> states = new List<ArenaWindowEvidence>(); }
        [Serializable] sealed class ArenaRectEvidence { public float x, y, width, height; public ArenaRectEvidence(Rect value) { x = value.x; y = value.y; width = value.width; height = value.height; } }
        [Serializable] sealed class ArenaAnchorEvidence { public string name; public Vector3 world, viewport, screen; }
        /// <summary>
        /// Window and camera snapshot taken with each arena capture or checked frame. imageWidth
        /// and imageHeight are filled in only when a screenshot is actually taken.
        /// </summary>
        [Serializable] sealed class ArenaWindowEvidence
        {
            public string arenaId, capture, resolutionMode, source = "ScreenCapture.CaptureScreenshotAsTexture; completed full game window";
            public int requiredWidth, requiredHeight, displayRenderingWidth, displayRenderingHeight, screenWidth, screenHeight, imageWidth, imageHeight, frame, captureFramerate, cameraPixelWidth, cameraPixelHeight, cameraScaledPixelWidth, cameraScaledPixelHeight, shots, impacts;
            public float renderScale;
            public bool isFlying, canAct, orthographic, rendersToWindow;
            public float time, cameraAspect, cameraSize, worldWidth, worldHeight;
            public ArenaRectEvidence targetPixelRect, cameraRect, cameraPixelRect;
            public Vector3 cameraPosition; public Quaternion cameraRotation;
            public List<ArenaAnchorEvidence> anchors = new List<ArenaAnchorEvidence>();
        }
        [Serializable] class RenderEvidence
        {
            public int screenWidth, screenHeight, cameraWidth, cameraHeight, captureWidth, captureHeight;
            public float renderScale; public int msaa, mipLimit;
            public string gpu;
            public List<TextureEvidence> textures = new List<TextureEvidence>();
        }
        [Serializable] class TextureEvidence
        {
            public string path, format, filter;
            public int width, height, anisotropy;
        }
    }
}
