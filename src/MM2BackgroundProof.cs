/*
 * Runs an in-player visual check of the background focus effect and records evidence in a fresh
 * output directory. Start calls Prepare, which validates the command line, creates the directory
 * and finds the scene and duel components; Start then either starts a quick duel in a requested
 * arena and captures one group, or watches real play for up to 1800 frames or 60 seconds and
 * captures a group the first time the menu, ready and projectile-flight states appear. Each group
 * snapshots protected game and camera state, saves a composed screenshot, then sets each strength
 * from Off through Strong and back to Off, rendering, hashing and saving a PNG per mode and
 * checking the snapshot after each. The report is rewritten after each stage, and Finish logs it
 * and quits with code 0 only when capture completed, otherwise 2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    // Real-player visual proof. Menu and ready captures use the live scene;
    // the projectile image waits for the user to fire one. Missing states fail the proof.
    public sealed class MM2BackgroundProof : MonoBehaviour
    {
        /// <summary>
        /// Compared only as JsonUtility text, so every serialized field takes part. Because frame
        /// and time are included, two snapshots match only when they are taken in the same frame
        /// with nothing else changed.
        /// </summary>
        [Serializable]
        public sealed class ProtectedState
        {
            public int frame, match, turn, actionVersion, shots, player, seed, terrainTriangles;
            public bool solo, menu, inputBlocked, flying, finished, orthographic, postProcessing, fog;
            public string phase, antialiasing;
            public float aim, power, moves, healthLeft, healthRight, size, aspect, near, far, time, timeScale;
            public Vector3 cameraPosition, left, right;
            public Quaternion cameraRotation;
            public Rect cameraRect;
            public Matrix4x4 projection, view;
            /// <summary>
            /// Nine terrain heights sampled at x = 0, 6, 12 … 48.
            /// </summary>
            public float[] terrainHeights;
        }

        /// <summary>
        /// One entry per rendered strength mode: sha256 is the lowercase hex SHA-256 of the PNG
        /// bytes written to path, and plan and diagnostics record the focus state at render time.
        /// </summary>
        [Serializable]
        public sealed class ImageEvidence
        {
            public string mode, path, sha256;
            public float referenceStep;
            public int width, height, frame, liveTargets;
            public string diagnostics;
            public MM2FocusPlan plan;
        }

        /// <summary>
        /// Evidence for one observed stage: before and after snapshots, the composed screenshot,
        /// and the six mode images in render order.
        /// </summary>
        [Serializable]
        public sealed class Group
        {
            public string stage;
            public string composedWitnessPath, composedWitnessMode, normalDefault, activeOrigin;
            public ProtectedState before, after;
            public bool stateUnchanged, restoredBaselinePixelsEqual;
            public List<ImageEvidence> images = new List<ImageEvidence>();
        }

        /// <summary>
        /// Serialized whole to background-result.json by Save; an empty failure string means no
        /// failure has been recorded yet.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public string outputDirectory;
            public string engine = Application.unityVersion;
            /// <summary>
            /// Starts as an empty string, not null, because the flow checks failure.Length.
            /// </summary>
            public string failure = "";
            public string restoredMode;
            public bool captureCompleted;
            public bool menuObserved, readyObserved, projectileFlightObserved;
            public int observedFrames;
            public string visualAssessment = "Not assessed. Native owner must review background and foreground.";
            public string mechanism = "Only Spaceport plate _BaseMap; cached two-pass Gaussian; no scene-color blur.";
            public string overlayLimit = "RenderRequest images exclude screen-space overlay UI. Composed witnesses include actual UI, once per observed state, not a same-state UI A/B.";
            public string quickArena = "";
            public string normalDefault = MM2BackgroundStrength.Off.ToString();
            public List<Group> groups = new List<Group>();
        }

        private MM2Scene scene;
        private MM2Duel duel;
        private MM2BackgroundFocus focus;
        private string folder;
        private string quickArena;
        /// <summary>
        /// Created with the component, so Finish can report a failure even when Prepare throws
        /// before any other field is set.
        /// </summary>
        private readonly Report report = new Report();
        private readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

        /// <summary>
        /// A coroutine with two paths: quick-arena mode when Prepare found an arena argument,
        /// otherwise observation of real play. Every exit goes through Finish, which quits the
        /// player.
        /// </summary>
        private IEnumerator Start()
        {
            try { Prepare(); }
            catch (Exception error) { report.failure = error.ToString(); }
            // A Prepare failure ends the run at once. Save writes nothing unless the folder was
            // already set, but the log line is still emitted.
            if (report.failure.Length > 0) { Finish(); yield break; }
            if (quickArena != null)
            {
                // Ten frames pass before the scene and duel are checked in quick mode.
                for (int frame = 0; frame < 10; frame++) yield return endOfFrame;
                try
                {
                    report.quickArena = quickArena;
                    if (!scene || !duel) throw new InvalidOperationException("Scene/duel not ready for quick proof");
                    scene.SelectedArenaId = quickArena;
                    duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
                }
                catch (Exception error) { report.failure = error.ToString(); }
                if (report.failure.Length == 0)
                {
                    // Two frames and an end of frame pass after the duel starts, before the focus
                    // is looked up and checked against the requested arena.
                    yield return null; yield return null; yield return endOfFrame;
                    try
                    {
                        focus = FindFirstObjectByType<MM2BackgroundFocus>();
                        if (!focus || !focus.Ready || scene.ArenaId != quickArena) throw new InvalidOperationException("Quick arena focus not ready");
                        if (focus.Failure.Length > 0) throw new InvalidOperationException(focus.Failure);
                        // Quick mode captures only this one group and marks capture complete; the
                        // menu, ready and flight flags stay false.
                        CaptureGroup("quick-" + quickArena + "-intact");
                        report.captureCompleted = true;
                    }
                    catch (Exception error) { report.failure = error.ToString(); }
                }
                Finish(); yield break;
            }
            // The loop is bounded by both 1800 frames and 60 real seconds, whichever comes first;
            // realtimeSinceStartup is not affected by Time.timeScale.
            float start = Time.realtimeSinceStartup;
            for (int frame = 0; frame < 1800 && Time.realtimeSinceStartup - start < 60f; frame++)
            {
                yield return endOfFrame; report.observedFrames = ++report.observedFrames;
                try
                {
                    // Frames are skipped until the camera, terrain, duel and a ready focus all
                    // exist. The focus is cached once found.
                    if (!scene || !scene.SceneCamera || !scene.Terrain || !duel) continue;
                    if (!focus) focus = FindFirstObjectByType<MM2BackgroundFocus>();
                    if (!focus || !focus.Ready) continue;
                    if (focus.Failure.Length > 0) throw new InvalidOperationException(focus.Failure);
                    // The else-if chain captures at most one group per frame, and each state only
                    // the first time it is seen. Save after each stage keeps partial evidence on
                    // disk if a later stage fails.
                    if (duel.MenuOpen && !report.menuObserved)
                    {
                        CaptureGroup("menu"); report.menuObserved = true; Save();
                    }
                    else if (!duel.MenuOpen && duel.Phase == "Ready" && !report.readyObserved)
                    {
                        CaptureGroup("ready"); report.readyObserved = true; Save();
                    }
                    else if (duel.IsFlying && !report.projectileFlightObserved)
                    {
                        CaptureGroup("real-projectile-flight"); report.projectileFlightObserved = true; Save();
                    }
                    // The loop stops once all three states have been captured.
                    if (report.menuObserved && report.readyObserved && report.projectileFlightObserved)
                    {
                        report.captureCompleted = true; break;
                    }
                }
                catch (Exception error) { report.failure = error.ToString(); break; }
            }
            // A timeout message is set only when no earlier error was recorded, so the first real
            // failure is kept.
            if (!report.captureCompleted && report.failure.Length == 0)
                report.failure = "Observation bound reached. Real menu, ready and user-fired projectile states are required; missing states were not fabricated.";
            Finish();
        }

        /// <summary>
        /// Must run before any capture: it sets folder, scene, duel and the optional quickArena.
        /// Any of its checks throws, and Start turns the exception into the report failure.
        /// </summary>
        private void Prepare()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            // Any other proof flag on the command line aborts, so this proof never runs alongside
            // the others.
            foreach (string argument in arguments)
                if (argument == "--mm2-visibility-proof" || argument == "--mm2-proof" || argument == "--mm2-camera-proof" ||
                    argument == "--mm2-ending-proof" || argument == "--mm2-gap-proof" || argument == "--mm2-turntable" ||
                    argument == "--mm2-solo-proof" || argument == "--mm2-menu-proof")
                    throw new ArgumentException("Run the background proof separately from all other proofs");
            int index = Array.IndexOf(arguments, "--mm2-background-output");
            if (index < 0 || index + 1 >= arguments.Length) throw new ArgumentException("--mm2-background-output FRESH_DIRECTORY is required");
            string requested = Path.GetFullPath(arguments[index + 1]);
            // The target must not exist yet, so WritePng's CreateNew never meets a file left by an
            // earlier run.
            if (Directory.Exists(requested) || File.Exists(requested)) throw new IOException("Background output must not already exist");
            string parent = Path.GetDirectoryName(requested);
            if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("Background output parent must already exist");
            Directory.CreateDirectory(requested);
            // The arena flag is optional; when it is present, its value must be a known arena id.
            int arenaIndex = Array.IndexOf(arguments, "--mm2-background-arena");
            if (arenaIndex >= 0)
            {
                if (arenaIndex + 1 >= arguments.Length || !MM2ArenaCatalog.Known(arguments[arenaIndex + 1])) throw new ArgumentException("--mm2-background-arena requires a known arena id such as lunar-turquoise");
                quickArena = arguments[arenaIndex + 1];
            }
            // folder is set only after the directory exists, so Save stays a no-op until this
            // point.
            folder = requested; report.outputDirectory = folder;
            scene = GetComponent<MM2Scene>(); duel = GetComponent<MM2Duel>();
            Save();
        }

        /// <summary>
        /// Reads duel progress, terrain, camera transform and projection, URP camera settings, fog
        /// and time into one comparable record.
        /// </summary>
        private ProtectedState Snapshot()
        {
            Camera camera = scene.SceneCamera;
            var additional = camera.GetUniversalAdditionalCameraData();
            float[] heights = new float[9];
            // index * 6 samples x = 0, 6, … 48 for index 0 through 8.
            for (int index = 0; index < heights.Length; index++) heights[index] = scene.Terrain.HeightAt(index * 6f);
            return new ProtectedState
            {
                frame = Time.frameCount, match = duel.MatchId, turn = duel.TurnNumber, actionVersion = duel.ActionVersion,
                shots = duel.ShotsFired, player = duel.ActivePlayer, seed = duel.Seed, terrainTriangles = scene.Terrain.VisualTriangleCount,
                solo = duel.Solo, menu = duel.MenuOpen, inputBlocked = duel.InputBlocked, flying = duel.IsFlying,
                finished = duel.IsFinished, phase = duel.Phase, aim = duel.AimDegrees, power = duel.Power,
                moves = duel.MovesRemaining, healthLeft = duel.Health(0), healthRight = duel.Health(1),
                left = duel.CarrierPosition(0), right = duel.CarrierPosition(1), orthographic = camera.orthographic,
                cameraPosition = camera.transform.position, cameraRotation = camera.transform.rotation, size = camera.orthographicSize,
                aspect = camera.aspect, cameraRect = camera.rect, near = camera.nearClipPlane, far = camera.farClipPlane,
                projection = camera.projectionMatrix, view = camera.worldToCameraMatrix, postProcessing = additional.renderPostProcessing,
                antialiasing = additional.antialiasing.ToString(), fog = RenderSettings.fog, time = Time.time, timeScale = Time.timeScale,
                terrainHeights = heights
            };
        }

        /// <summary>
        /// Captures one stage without yielding, so every render in the group shares one frame.
        /// Protected state must stay identical throughout, and the original strength is restored
        /// whatever happens.
        /// </summary>
        private void CaptureGroup(string stage)
        {
            // The group is added to the report before any capture, so a failure still leaves its
            // partial evidence in the saved JSON.
            var group = new Group { stage = stage, before = Snapshot() };
            report.groups.Add(group);
            string before = JsonUtility.ToJson(group.before);
            // The strength in effect at entry is kept for the finally block.
            var original = focus.Strength;
            try
            {
                group.composedWitnessMode = focus.Strength.ToString();
                // Taken at the current strength before any mode change, as the composed witness of
                // what the player actually sees.
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                if (!shot) throw new InvalidOperationException("Native composed screenshot unavailable");
                try { group.composedWitnessPath = WritePng(stage + "-native-composed", shot.EncodeToPNG()); }
                finally { Destroy(shot); }
                group.normalDefault = MM2BackgroundStrength.Off.ToString();
                group.activeOrigin = focus.Origin;
                // Six modes that start and end with Off, so the first and last images can show
                // whether the baseline returns byte for byte.
                var modes = new[] { MM2BackgroundStrength.Off, MM2BackgroundStrength.Gentle, MM2BackgroundStrength.Soft, MM2BackgroundStrength.Medium, MM2BackgroundStrength.Strong, MM2BackgroundStrength.Off };
                for (int index = 0; index < modes.Length; index++)
                {
                    if (!focus.SetStrength(modes[index])) throw new InvalidOperationException(focus.Failure);
                    string isolation = Isolation(modes[index]);
                    if (isolation.Length > 0) throw new InvalidOperationException(isolation);
                    group.images.Add(Capture(stage + "-" + index + "-" + modes[index], modes[index]));
                    // The state is rechecked after every mode. A difference aborts the group, and
                    // the finally block still restores the strength and records the after
                    // snapshot.
                    if (JsonUtility.ToJson(Snapshot()) != before)
                        throw new InvalidOperationException("Protected state changed inside same-frame capture group");
                }
                // Equal hashes mean the PNG bytes of the first and final Off renders are
                // identical.
                group.restoredBaselinePixelsEqual = group.images[0].sha256 == group.images[modes.Length - 1].sha256;
            }
            finally
            {
                // Runs on success and on failure. If restoring fails, the exception thrown here
                // replaces any exception from the try block, but only after the after snapshot and
                // Save have run.
                bool restoredOriginalIntensity = focus.SetStrength(original);
                report.restoredMode = focus.Strength.ToString();
                group.after = Snapshot();
                group.stateUnchanged = JsonUtility.ToJson(group.after) == before;
                Save();
                if (!restoredOriginalIntensity)
                    throw new InvalidOperationException("Could not restore original background strength: " + focus.Failure);
            }
        }

        /// <summary>
        /// Returns an empty string when the focus is in the expected configuration for the mode,
        /// otherwise a message that the caller throws.
        /// </summary>
        private string Isolation(MM2BackgroundStrength mode)
        {
            var objects = FindObjectsByType<MM2BackgroundFocus>(FindObjectsSortMode.None);
            // Exactly one focus object must exist at each check.
            if (objects.Length != 1) return "Expected exactly one active background focus, found " + objects.Length;
            if (focus.Strength != mode) return "Strength mismatch " + focus.Strength + " != " + mode;
            if (focus.BaselineMaterial.GetTexture("_BaseMap") != focus.SourceTexture) return "Baseline no longer samples source";
            // Off must put the exact baseline material back on the plate and leave no focused
            // material or texture alive.
            if (mode == MM2BackgroundStrength.Off)
            {
                if (focus.Plate.sharedMaterial != focus.BaselineMaterial || focus.FocusedMaterial || focus.FocusedTexture) return "Off did not restore the exact baseline material";
                return "";
            }
            if (focus.Plate.sharedMaterial != focus.FocusedMaterial) return "Plate is not using the focused material";
            // The focused material must sample its own blurred texture, never the source texture.
            if (focus.FocusedMaterial.GetTexture("_BaseMap") != focus.FocusedTexture || focus.FocusedTexture == focus.SourceTexture) return "Focused material does not sample the owned blurred texture";
            if (focus.FocusedTexture.width != focus.Active.width || focus.FocusedTexture.height != focus.Active.height) return "Blurred texture resolution differs from plan";
            // Counts every renderer material slot that is the focused material or samples the
            // focused texture through _BaseMap. Only the plate may match, so the count must be
            // exactly 1. A second renderer sharing the material would give 2 and fail.
            int leaks = 0;
            foreach (var renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                foreach (var material in renderer.sharedMaterials)
                    if (material && (material == focus.FocusedMaterial || (material.HasProperty("_BaseMap") && material.GetTexture("_BaseMap") == focus.FocusedTexture))) leaks++;
            if (leaks != 1) return "Blurred background leaked to " + leaks + " renderer material slots";
            // Static counters on the focus class must each show exactly one live target and one
            // live focused material.
            if (MM2BackgroundFocus.LiveTargets != 1 || MM2BackgroundFocus.LiveFocusedMaterials != 1) return "Unexpected live focus resources targets=" + MM2BackgroundFocus.LiveTargets + " materials=" + MM2BackgroundFocus.LiveFocusedMaterials;
            return "";
        }

        /// <summary>
        /// Renders the scene camera into an off-screen texture at screen size, reads it back,
        /// PNG-encodes it, hashes it and writes it out. The render target is always released
        /// afterwards.
        /// </summary>
        private ImageEvidence Capture(string name, MM2BackgroundStrength mode)
        {
            Camera camera = scene.SceneCamera;
            int width = Screen.width, height = Screen.height;
            // Both bounds are inclusive: 64 and 4096 pass, 63 or 4097 throw.
            if (width < 64 || height < 64 || width > 4096 || height > 4096) throw new InvalidOperationException("Native proof requires a visible 64..4096 pixel player window");
            var previous = RenderTexture.active;
            RenderTexture target = null;
            Texture2D texture = null;
            try
            {
                target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                if (!target.Create()) throw new InvalidOperationException("Proof render texture allocation failed");
                // The new target is cleared to black, and the previous active texture is restored
                // before the render request is submitted.
                RenderTexture.active = target;
                GL.Clear(true, true, Color.black);
                RenderTexture.active = previous;
                var backdrop = focus.GetComponent<MM2Backdrop>();
                // The backdrop, when present, is refreshed before rendering.
                if (backdrop) backdrop.Refresh();
                RenderPipeline.SubmitRenderRequest(camera, new UniversalRenderPipeline.SingleCameraRequest { destination = target });
                RenderTexture.active = target;
                // RGB24 drops alpha, so the hash covers colour only.
                texture = new Texture2D(width, height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0, 0, width, height), 0, 0); texture.Apply();
                var png = texture.EncodeToPNG(); string sha;
                // BitConverter gives "AB-CD-…"; removing the dashes and lowercasing yields a
                // 64-character hex string.
                using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(png)).Replace("-", "").ToLowerInvariant();
                return new ImageEvidence { mode = mode.ToString(), referenceStep = MM2BackgroundFocus.LegacyStep(mode), width = width, height = height,
                    frame = Time.frameCount, path = WritePng(name, png), sha256 = sha, plan = focus.Active, diagnostics = focus.Describe(),
                    liveTargets = MM2BackgroundFocus.LiveTargets };
            }
            finally
            {
                // Restores the previously active render texture and frees the readback texture and
                // the render target, even when encoding or writing throws.
                RenderTexture.active = previous;
                if (texture) Destroy(texture);
                if (target) { target.Release(); Destroy(target); }
            }
        }

        /// <summary>
        /// CreateNew throws if the file exists, so every name must be unique within the run; stage
        /// names plus mode index make them so.
        /// </summary>
        private string WritePng(string name, byte[] png)
        {
            string path = Path.Combine(folder, name + ".png");
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) stream.Write(png, 0, png.Length);
            return path;
        }

        /// <summary>
        /// A no-op until Prepare sets folder; otherwise it overwrites the whole pretty-printed
        /// report each time.
        /// </summary>
        private void Save()
        {
            if (folder == null) return;
            File.WriteAllText(Path.Combine(folder, "background-result.json"), JsonUtility.ToJson(report, true));
        }

        /// <summary>
        /// Exit code 0 only when captureCompleted is true, otherwise 2, including after any
        /// recorded failure.
        /// </summary>
        private void Finish()
        {
            Save(); Debug.Log("MM2_BACKGROUND_PROOF " + JsonUtility.ToJson(report));
            Application.Quit(report.captureCompleted ? 0 : 2);
        }
    }
}
