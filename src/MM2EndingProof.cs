/*
 * Plays four scripted duels, aiming each shot with a ballistic solution until one carrier reaches
 * zero health, then records 210 frames of the two ending animations as PNG files and writes a JSON
 * verdict before quitting with exit code 0 on success or 1 otherwise. Start steps a stack of
 * coroutines by hand, so any exception, or any error written to the log, stops Run at its next
 * step. Run drives the matches, Pose samples each actor's bones frame by frame, and Render with
 * Surface draws the scene camera into fixed-size textures. Time and camera settings are captured
 * before they change, and Restore puts them back; Finish calls Restore only once, whether it is
 * reached from Start or from OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    /// <summary>
    /// Expects MM2Scene and MM2Duel on the same GameObject; Run fails its checks if either is
    /// absent.
    /// </summary>
    public sealed class MM2EndingProof : MonoBehaviour
    {
        /// <summary>
        /// Frame indices are turned into seconds with frame / Rate, so 210 frames at 30 per second
        /// make seven seconds of ending per match, and four matches make the 840 frames checked at
        /// the end.
        /// </summary>
        private const int Rate = 30, SequenceFrames = 210;
        private MM2Scene scene;
        private MM2Duel duel;
        private MM2Backdrop backdrop;
        private string folder;
        /// <summary>
        /// Set by OnLog and tested before every coroutine step, so an error logged anywhere fails
        /// the run at the next step.
        /// </summary>
        private string runtimeError;
        private int oldCaptureFramerate;
        private float oldTimeScale, oldCaptureDeltaTime;
        /// <summary>
        /// settingsSaved lets Restore put time settings back only when they were captured; done
        /// keeps Finish to a single run.
        /// </summary>
        private bool settingsSaved, done;
        private CameraState initialCamera;
        private bool cameraSaved;
        private Surface crop, still, world;
        private Texture2D combined;
        private byte[] combinedBytes, cropBytes;
        /// <summary>
        /// Terrain heights sampled after the first duel starts, then compared again after each
        /// rematch.
        /// </summary>
        private float[] terrainBaseline;
        private readonly Evidence evidence = new();
        private readonly WaitForEndOfFrame endOfFrame = new();

        /// <summary>
        /// When a step yields an IEnumerator, it is pushed and stepped here instead of being handed
        /// to Unity, so nested iterators share one try/catch. Any other yielded value goes to Unity
        /// as a normal wait.
        /// </summary>
        private IEnumerator Start()
        {
            Application.logMessageReceived += OnLog;
            Stack<IEnumerator> routines = new(); routines.Push(Run());
            while (routines.Count > 0)
            {
                bool next; object current;
                // An error logged since the previous step throws here, before MoveNext. The
                // exception text becomes the failure and the loop ends.
                try { Require(runtimeError == null, runtimeError); next = routines.Peek().MoveNext(); current = next ? routines.Peek().Current : null; }
                catch (System.Exception error) { evidence.failure = error.ToString(); break; }
                if (!next) { routines.Pop(); continue; }
                if (current is IEnumerator nested) routines.Push(nested);
                else yield return current;
            }
            // Disposing the iterators left on the stack after a break runs any finally blocks
            // inside them. Dispose errors are appended through Fail, so the first failure is kept.
            while (routines.Count > 0)
            {
                try { if (routines.Pop() is System.IDisposable disposable) disposable.Dispose(); }
                catch (System.Exception error) { Fail(error); }
            }
            Finish();
        }

        /// <summary>
        /// Only Error, Exception and Assert are kept, and each one overwrites the previous message.
        /// </summary>
        private void OnLog(string message, string trace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                runtimeError = message + "\n" + trace;
        }

        private IEnumerator Run()
        {
            // A fallback folder, so that result.json still has a destination if the argument check
            // below fails.
            folder = Directory.GetCurrentDirectory();
            var args = System.Environment.GetCommandLineArgs();
            int option = System.Array.IndexOf(args, "--proof-output");
            // The output folder is the argument right after the flag; "--proof-output out"
            // resolves to the full path of out under the current directory.
            Require(option >= 0 && option + 1 < args.Length && !string.IsNullOrWhiteSpace(args[option + 1]), "--proof-output is required");
            folder = Path.GetFullPath(args[option + 1]);
            Directory.CreateDirectory(folder);
            evidence.engine = Application.unityVersion;
            evidence.platform = Application.platform.ToString();
            evidence.graphicsDevice = SystemInfo.graphicsDeviceName;
            evidence.screenWidth = Screen.width; evidence.screenHeight = Screen.height;
            // settingsSaved is set only after all three values have been read, so Restore never
            // writes back values that were never captured.
            oldCaptureFramerate = Time.captureFramerate; oldCaptureDeltaTime = Time.captureDeltaTime; oldTimeScale = Time.timeScale;
            settingsSaved = true;
            // A fixed capture framerate advances game time by exactly 1/30 s per frame, however
            // slowly frames render, so frame counts map to seconds.
            Time.timeScale = 1f; Time.captureFramerate = Rate;
            // Two frames pass before the scene and duel components are read.
            yield return null; yield return null;
            scene = GetComponent<MM2Scene>(); duel = GetComponent<MM2Duel>();
            Require(scene != null && scene.Terrain != null && scene.SceneCamera != null && duel != null, "initialized scene, terrain, camera and duel");
            initialCamera = new CameraState(scene.SceneCamera); cameraSaved = true;
            backdrop = FindFirstObjectByType<MM2Backdrop>();
            // crop is half the width of the 1920x912 combined image, still is twice its size, and
            // world keeps the same 1920:912 ratio at 1280x608.
            crop = new Surface(960, 912); still = new Surface(3840, 1824); world = new Surface(1280, 608);
            combined = new Texture2D(1920, 912, TextureFormat.RGB24, false);
            // RGB24 uses three bytes per pixel, so the combined buffer is 1920 * 912 * 3 =
            // 5,253,120 bytes.
            combinedBytes = new byte[1920 * 912 * 3]; cropBytes = new byte[960 * 912 * 3];
            // These two kinds must be CarrierKind values 0 and 1, because match 0 requires exactly
            // that pairing.
            duel.StartDuel(CarrierKind.Post, CarrierKind.Relay);
            yield return null; yield return endOfFrame;
            terrainBaseline = new float[385];
            // Samples x = 0, 0.125, …, 48, which is 385 heights.
            for (int i = 0; i < terrainBaseline.Length; i++) terrainBaseline[i] = scene.Terrain.HeightAt(i * 0.125f);
            bool[] wins = new bool[4], losses = new bool[4];
            for (int match = 0; match < 4; match++)
            {
                // Match m puts kind m on the left against kind (m + 1) % 4: 0 v 1, 1 v 2, 2 v 3, 3
                // v 0, so each kind plays twice, once on each side.
                CarrierKind left = (CarrierKind)match, right = (CarrierKind)((match + 1) % 4);
                Require(duel.LeftKind == left && duel.RightKind == right, "scheduled rotating kinds");
                // A null previous array skips the check that the old actors were destroyed, which
                // only applies to rematches.
                GameObject[] actors = FindActors(left, right); VerifyReset(actors, null);
                Pose[] poses = { new(actors[0]), new(actors[1]) };
                MatchEvidence entry = new() { index = match, leftKind = left.ToString(), rightKind = right.ToString() };
                evidence.matches.Add(entry);
                bool victor = false;
                for (int attempt = 0; attempt < 16 && !victor; attempt++)
                {
                    Require(duel.CanAct && !duel.IsFinished, "live duel ready to fire");
                    Require(AimAtOpponent(duel), "analytic direct trajectory exists");
                    // The joint baseline is retaken before every shot and on every waiting frame.
                    // It therefore ends up as the pose on the last frame before a knockout, and
                    // articulation measures only motion after that frame.
                    foreach (var pose in poses) pose.SaveBefore();
                    Require(duel.Fire(), "real shot accepted");
                    int waitFrames = 0;
                    do
                    {
                        // Each shot gets at most 540 frames, 18 seconds at 30 fps, to fly and
                        // settle.
                        yield return endOfFrame; waitFrames++; Require(waitFrames <= 540, "shot/settling frame timeout");
                        // Breaking on a knockout skips the SaveBefore below and leaves the wait
                        // even if the shell is still flying or settling.
                        victor = duel.Health(0) <= 0f || duel.Health(1) <= 0f;
                        if (victor) break;
                        foreach (var pose in poses) pose.SaveBefore();
                    } while (duel.IsFlying || duel.Phase == "Settling");
                }
                entry.shots = duel.ShotsFired;
                Require(victor && entry.shots <= 16, "match reaches zero HP within 16 shots");
                // If both carriers are at zero, player 0 is taken as the loser, and the next check
                // then fails.
                int loser = duel.Health(0) <= 0f ? 0 : 1, winner = 1 - loser;
                Require(duel.Health(winner) > 0f, "zero HP is not a draw");
                entry.winner = winner; entry.loser = loser;
                entry.winnerKind = (winner == 0 ? left : right).ToString();
                entry.loserKind = (loser == 0 ? left : right).ToString();
                entry.winning.kind = entry.winnerKind; entry.winning.role = "winner";
                entry.losing.kind = entry.loserKind; entry.losing.role = "loser";
                // For example, winner Relay and loser Post give the folder
                // "relay-wins-post-loses".
                entry.directory = entry.winnerKind.ToLowerInvariant() + "-wins-" + entry.loserKind.ToLowerInvariant() + "-loses";
                Directory.CreateDirectory(Path.Combine(folder, entry.directory));
                if (match == 0) Directory.CreateDirectory(Path.Combine(folder, "world"));
                Vector3 winnerFocus = GroundFocus(winner), loserFocus = GroundFocus(loser);
                for (int frame = 0; frame < SequenceFrames; frame++)
                {
                    // finishedAtSeconds starts at -1, so this block runs only on the first frame
                    // the duel reports finished; finishing at frame 12 records 0.4 s.
                    if (duel.IsFinished && entry.finishedAtSeconds < 0f)
                    {
                        entry.finishedAtSeconds = frame / (float)Rate;
                        entry.legalWinner = duel.Winner == winner && duel.Health(loser) == 0f && duel.Health(winner) > 0f;
                        Require(entry.legalWinner, "finished winner agrees with live HP");
                        var leftBefore = duel.CarrierPosition(0); var rightBefore = duel.CarrierPosition(1);
                        int shotsBefore = duel.ShotsFired; float movesBefore = duel.MovesRemaining;
                        // Tries one shot and two opposite moves on the finished duel. The check
                        // passes only if the shot was refused, the shot count, remaining moves and
                        // both positions are unchanged, and CanAct is false.
                        bool fireAccepted = duel.Fire();
                        duel.MoveActive(1f); duel.MoveActive(-1f);
                        entry.finishRejectsFireAndMove = !fireAccepted && shotsBefore == duel.ShotsFired && movesBefore == duel.MovesRemaining
                            && leftBefore == duel.CarrierPosition(0) && rightBefore == duel.CarrierPosition(1) && !duel.CanAct;
                        Require(entry.finishRejectsFireAndMove, "finished duel rejects public fire and movement");
                    }
                    // poses is indexed by player number, so poses[0] is the left actor found for
                    // this match.
                    poses[winner].Observe(entry.winning, frame, duel.IsFinished);
                    poses[loser].Observe(entry.losing, frame, duel.IsFinished);
                    // Frame names are padded to four digits, so frame 7 becomes "0007".
                    CapturePair(entry.directory + "/" + frame.ToString("D4"), winnerFocus, loserFocus);
                    entry.frames++; evidence.totalframes++;
                    // The world view is captured only during the first match, into the shared
                    // world folder.
                    if (match == 0) CaptureWorld("world/" + frame.ToString("D4")); evidence.worldFrames += match == 0 ? 1 : 0;
                    // Frame 45 is 1.5 s at 30 fps, matching the "-t1.5" suffix; the final closeups
                    // come from frame 209.
                    if (frame == 45 || frame == SequenceFrames - 1)
                    {
                        string suffix = frame == 45 ? "-t1.5" : "-final";
                        CaptureCloseup(entry.directory + "/winner" + suffix, winnerFocus, still);
                        CaptureCloseup(entry.directory + "/loser" + suffix, loserFocus, still);
                    }
                    // There is no wait after the last frame, so the checks below read the same
                    // frame that was captured last.
                    if (frame + 1 < SequenceFrames) yield return endOfFrame;
                }
                entry.winnerHealth = duel.Health(winner); entry.loserHealth = duel.Health(loser);
                Require(entry.legalWinner && duel.IsFinished && duel.Winner == winner, "ending keeps legal match result");
                // For example, completion at frame 150 after finishing at 0.4 s gives 5.0 - 0.4 =
                // 4.6 s, which is inside the seven-second limit. An ending that never completes
                // leaves frame -1, which the next check rejects.
                entry.winnerCompleteAfterFinish = entry.winning.completeFirstFrame / (float)Rate - entry.finishedAtSeconds;
                entry.loserCompleteAfterFinish = entry.losing.completeFirstFrame / (float)Rate - entry.finishedAtSeconds;
                Require(entry.winning.completeFirstFrame >= 0 && entry.losing.completeFirstFrame >= 0 && entry.winnerCompleteAfterFinish <= 7f && entry.loserCompleteAfterFinish <= 7f,
                    "both endings complete within seven seconds of finish");
                poses[winner].Verify(entry.winning); poses[loser].Verify(entry.losing);
                // Indexed by kind number; after all four matches, each kind must have both won and
                // lost at least once.
                wins[(int)(winner == 0 ? left : right)] = true; losses[(int)(loser == 0 ? left : right)] = true;
                // After match 3 this starts kinds 0 v 1 again, and that duel is still set up when
                // Run ends.
                int next = (match + 1) % 4;
                duel.StartDuel((CarrierKind)next, (CarrierKind)((next + 1) % 4));
                // Two frames pass before checking that the previous actors are gone and that the
                // new ones are in place.
                yield return null; yield return null;
                GameObject[] fresh = FindActors((CarrierKind)next, (CarrierKind)((next + 1) % 4));
                VerifyReset(fresh, actors);
                entry.rematchPassed = true; entry.passed = true;
                yield return endOfFrame;
            }
            for (int kind = 0; kind < 4; kind++) Require(wins[kind] && losses[kind], ((CarrierKind)kind) + " independently recorded winning and losing");
            // 4 matches × 210 frames = 840.
            Require(evidence.totalframes == 840, "all four complete sequences captured");
            evidence.passed = true;
        }

        /// <summary>
        /// Finds the carrier roots by the kind's name. Index 0 must be the left carrier and sit
        /// within 0.0001 of the duel's reported position for player 0, and likewise for index 1.
        /// </summary>
        private GameObject[] FindActors(CarrierKind left, CarrierKind right)
        {
            GameObject[] actors = { GameObject.Find(left.ToString()), GameObject.Find(right.ToString()) };
            Require(actors[0] != null && actors[1] != null && actors[0] != actors[1], "two distinct live carrier roots");
            for (int i = 0; i < 2; i++) Require(Vector3.Distance(actors[i].transform.position, duel.CarrierPosition(i)) < 0.0001f, "actor agrees with public duel position");
            return actors;
        }

        /// <summary>
        /// Checks that a fresh duel is at its start state: turn 1, player 0 to act, no shots fired,
        /// both at 100 HP, and no ending state carried over. It also checks that the old actors
        /// were destroyed and the terrain matches the baseline.
        /// </summary>
        private void VerifyReset(GameObject[] fresh, GameObject[] previous)
        {
            Require(duel.CanAct && !duel.IsFinished && !duel.IsFlying && duel.Winner == -1 && duel.ShotsFired == 0 && duel.TurnNumber == 1 && duel.ActivePlayer == 0 && duel.Health(0) == 100f && duel.Health(1) == 100f,
                "rematch resets duel and HP");
            if (previous != null) foreach (GameObject actor in previous) Require(actor == null, "previous actor destroyed after two frames");
            MM2CarrierMotion[] motions = FindObjectsByType<MM2CarrierMotion>(FindObjectsSortMode.None);
            // Exactly two motion components may be found, so a leftover actor from the previous
            // match fails here.
            Require(motions.Length == 2, "only two active motion actors remain");
            foreach (GameObject actor in fresh)
            {
                MM2CarrierMotion motion = actor.GetComponent<MM2CarrierMotion>();
                Require(motion != null && motion.EndingPhase == "none" && Mathf.Abs(motion.EndingElapsed) < 0.0001f && !motion.EndingComplete, "new actor has no previous ending state");
                Require(System.Array.IndexOf(motions, motion) >= 0, "new motion is the active actor reference");
            }
            // Each of the 385 samples must be within 0.001 of its baseline height.
            for (int i = 0; i < terrainBaseline.Length; i++)
                Require(Mathf.Abs(terrainBaseline[i] - scene.Terrain.HeightAt(i * 0.125f)) < 0.001f,
                    "rematch restores terrain sample " + i);
        }

        /// <summary>
        /// Aims at 1.5 units above the terrain under the carrier rather than at the carrier's own
        /// height, so the framing follows the ground.
        /// </summary>
        private Vector3 GroundFocus(int player) { Vector3 position = duel.CarrierPosition(player); return new(position.x, scene.Terrain.HeightAt(position.x) + 1.5f, position.z); }

        /// <summary>
        /// Sweeps launch angles from 70° down to 15° in half-degree steps. For each angle it solves
        /// the projectile equation for the speed that reaches the target, using v² = g·dx² /
        /// (2·cos²θ·(dx·tanθ − dy)), and applies the first angle whose power falls in [10, 100].
        /// </summary>
        private static bool AimAtOpponent(MM2Duel duel)
        {
            int player = duel.ActivePlayer;
            // The target is 1.1 units above the opponent. Converting to Vector2 drops z, so only
            // the x–y plane is solved.
            Vector2 target = duel.CarrierPosition(1 - player) + Vector3.up * 1.1f, origin = duel.CarrierPosition(player);
            int sign = target.x > origin.x ? 1 : -1;
            for (float degrees = 70f; degrees >= 15f; degrees -= 0.5f)
            {
                float radians = degrees * Mathf.Deg2Rad;
                // The muzzle sits at an offset of (sign, 1.1) from the carrier, plus 1.25 units
                // along the barrel direction; sign mirrors x when the target is to the left.
                Vector2 muzzle = origin + new Vector2(sign, 1.1f) + new Vector2(Mathf.Cos(radians) * sign, Mathf.Sin(radians)) * 1.25f;
                float dx = Mathf.Abs(target.x - muzzle.x), dy = target.y - muzzle.y;
                float denominator = 2f * Mathf.Cos(radians) * Mathf.Cos(radians) * (dx * Mathf.Tan(radians) - dy);
                // A non-positive denominator means the target lies on or above the barrel's
                // straight line at this angle, so no speed reaches it.
                if (denominator <= 0f) continue;
                float speed = Mathf.Sqrt(MM2Ballistics.Gravity * dx * dx / denominator);
                // Maps speed linearly onto power, with speed 5 giving 10 and speed 23 giving 100;
                // a speed of 14 gives 10 + 9/18 × 90 = 55.
                float power = 10f + (speed - 5f) / 18f * 90f;
                if (power >= 10f && power <= 100f) { duel.SetAim(degrees, power); return true; }
            }
            return false;
        }

        /// <summary>
        /// Both views go through the same crop surface, so each one is copied out before the next
        /// render overwrites it. The winner fills the left half and the loser the right.
        /// </summary>
        private void CapturePair(string name, Vector3 winnerFocus, Vector3 loserFocus)
        {
            Render(crop, winnerFocus); CopyHalf(0);
            Render(crop, loserFocus); CopyHalf(960);
            combined.LoadRawTextureData(combinedBytes); combined.Apply(false, false);
            Save(name, combined);
        }

        private void CopyHalf(int x)
        {
            crop.pixels.GetRawTextureData<byte>().CopyTo(cropBytes);
            // A crop row is 960 × 3 = 2880 bytes. Row y goes to byte (y × 1920 + x) × 3 of the
            // combined image, so x = 960 starts 2880 bytes into that row.
            for (int y = 0; y < 912; y++) System.Buffer.BlockCopy(cropBytes, y * 2880, combinedBytes, (y * 1920 + x) * 3, 2880);
        }

        private void CaptureCloseup(string name, Vector3 focus, Surface surface) { Render(surface, focus); Save(name, surface.pixels); }
        private void CaptureWorld(string name) { Render(world, null); Save(name, world.pixels); }

        /// <summary>
        /// With a focus, the camera is moved into a close orthographic view; without one, it keeps
        /// its own placement and only its rect and aspect are changed for the surface.
        /// </summary>
        private void Render(Surface surface, Vector3? focus)
        {
            Camera camera = scene.SceneCamera; CameraState before = new(camera);
            RenderTexture oldTarget = camera.targetTexture, oldActive = RenderTexture.active;
            try
            {
                if (focus != null)
                {
                    // An orthographic size of 2.9 shows 5.8 world units vertically. The camera
                    // sits 16 units back and 1.4 units up, looking at the focus.
                    camera.orthographic = true; camera.orthographicSize = 2.9f;
                    camera.transform.position = focus.Value + new Vector3(0f, 1.4f, -16f); camera.transform.LookAt(focus.Value);
                }
                camera.rect = new Rect(0f, 0f, 1f, 1f);
                camera.aspect = (float)surface.width / surface.height;
                if (backdrop) backdrop.Refresh();
                // URP renders the camera into surface.target. ReadPixels then copies that render
                // texture, made active just before, into the CPU-side texture.
                UniversalRenderPipeline.SingleCameraRequest request = new() { destination = surface.target };
                RenderPipeline.SubmitRenderRequest(camera, request); evidence.nativeRenderRequests++;
                RenderTexture.active = surface.target;
                surface.pixels.ReadPixels(new Rect(0f, 0f, surface.width, surface.height), 0, 0, false);
                surface.pixels.Apply(false, false);
            }
            finally
            {
                // This runs in finally, so a failed render still returns the camera settings and
                // the active render texture to what they were before.
                RenderTexture.active = oldActive; camera.targetTexture = oldTarget; before.Restore(camera);
                if (backdrop) backdrop.Refresh();
            }
        }

        /// <summary>
        /// name may contain a "/" subfolder relative to the output folder. pngFiles counts every
        /// file written.
        /// </summary>
        private void Save(string name, Texture2D image) { File.WriteAllBytes(Path.Combine(folder, name + ".png"), image.EncodeToPNG()); evidence.pngFiles++; }
        private static void Require(bool condition, string message) { if (!condition) throw new System.InvalidOperationException("MM2 ending proof: " + message); }
        /// <summary>
        /// Appends each error on a new line and clears passed.
        /// </summary>
        private void Fail(System.Exception error) { evidence.passed = false; evidence.failure += (evidence.failure.Length == 0 ? "" : "\n") + error; }

        /// <summary>
        /// Each part clears its flag after restoring, so a second call leaves settings alone. The
        /// null checks cover a failure that happened before the surfaces were created.
        /// </summary>
        private void Restore()
        {
            if (settingsSaved)
            {
                Time.timeScale = oldTimeScale; Time.captureFramerate = oldCaptureFramerate; Time.captureDeltaTime = oldCaptureDeltaTime;
                settingsSaved = false;
            }
            if (cameraSaved && scene != null && scene.SceneCamera != null)
            {
                initialCamera.Restore(scene.SceneCamera); cameraSaved = false;
                if (backdrop) backdrop.Refresh();
            }
            crop?.Dispose(); crop = null; still?.Dispose(); still = null; world?.Dispose(); world = null;
            if (combined != null) Destroy(combined); combined = null; combinedBytes = null; cropBytes = null;
        }

        private void Finish()
        {
            // The logged-error text is used only when no exception was recorded, and any failure
            // forces passed to false. Exit code 1 means failure.
            if (done) return; done = true;
            Application.logMessageReceived -= OnLog;
            if (runtimeError != null && evidence.failure.Length == 0) evidence.failure = runtimeError;
            if (evidence.failure.Length != 0) evidence.passed = false;
            try { Restore(); } catch (System.Exception error) { Fail(error); }
            try
            {
                // Falls back to the current directory so that result.json is written even if Run
                // failed before the folder was set.
                if (string.IsNullOrEmpty(folder)) folder = Directory.GetCurrentDirectory();
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(evidence, true));
            }
            catch (System.Exception error) { Fail(error); Debug.LogError("Unable to write ending result.json: " + error); }
            // The compact JSON is also logged on one line after the "MM2_ENDING_PROOF" prefix, and
            // it includes any failure from writing the file.
            Debug.Log("MM2_ENDING_PROOF " + JsonUtility.ToJson(evidence));
            Application.Quit(evidence.passed ? 0 : 1);
        }

        private void OnDestroy()
        {
            // If the component is destroyed mid-run, a failure is recorded and Finish still writes
            // the result and quits.
            if (!done) { Fail(new System.InvalidOperationException("Proof component destroyed before completion")); Finish(); }
        }

        /// <summary>
        /// Per-actor record for one match. phaseFirstFrames runs parallel to observedPhases, giving
        /// the frame each phase first appeared.
        /// </summary>
        [System.Serializable] public sealed class ActorEvidence
        {
            public string kind, role, finalPhase;
            public List<string> observedPhases = new();
            public List<int> phaseFirstFrames = new();
            public int bones, completeFirstFrame = -1, terminalHeldFrames;
            public bool endingComplete, articulated, finalVisualStable, rootStationary;
            public float endingElapsed, maximumJointRotation, maximumJointDisplacement, finalVisualRotation, finalVisualDisplacement, rootDriftAfterSettling, rootRotationAfterSettling;
        }
        /// <summary>
        /// winner, loser and the timing fields stay at -1 until Run sets them.
        /// </summary>
        [System.Serializable] public sealed class MatchEvidence
        {
            public int index, winner = -1, loser = -1, shots, frames;
            public string leftKind, rightKind, winnerKind, loserKind, directory;
            public float winnerHealth, loserHealth, finishedAtSeconds = -1f, winnerCompleteAfterFinish = -1f, loserCompleteAfterFinish = -1f;
            public ActorEvidence winning = new(), losing = new();
            public bool legalWinner, finishRejectsFireAndMove, rematchPassed, passed;
        }
        [System.Serializable] public sealed class Evidence
        {
            public bool passed;
            public int screenWidth, screenHeight, totalframes, worldFrames, pngFiles, nativeRenderRequests;
            /// <summary>
            /// These numbers copy Rate and repeat the sizes used above; the sizes must be kept in
            /// step with them by hand.
            /// </summary>
            public int captureFramerate = Rate, width = 1920, height = 912, cropWidth = 960, cropHeight = 912, stillWidth = 3840, stillHeight = 1824, worldWidth = 1280, worldHeight = 608;
            public string failure = "", engine = "", platform = "", graphicsDevice = "";
            public bool earlyCancelExercised;
            public string rematchMode = "After terminal celebration; early knockout cancellation not exercised.";
            public List<MatchEvidence> matches = new();
        }

        /// <summary>
        /// One Pose per actor per match. It compares each bone against the pre-knockout baseline
        /// and against a snapshot taken late in the ending.
        /// </summary>
        private sealed class Pose
        {
            public readonly Transform root; public readonly MM2CarrierMotion motion; public readonly Transform[] bones;
            private readonly Quaternion[] before, stable;
            private readonly Vector3[] beforePosition, stablePosition;
            private Vector3 settledRoot;
            private Quaternion settledRotation;
            private bool hasSettledRoot, hasStable;
            /// <summary>
            /// Starts at -1 so the first clock reading always passes the rewind check.
            /// </summary>
            private float lastElapsed = -1f;

            public Pose(GameObject actor)
            {
                root = actor.transform; motion = actor.GetComponent<MM2CarrierMotion>();
                Require(motion != null, actor.name + " has motion component");
                HashSet<Transform> set = new();
                // Gathers bones from every skinned renderer, dropping nulls and root bones, and
                // the set removes duplicates.
                foreach (SkinnedMeshRenderer renderer in actor.GetComponentsInChildren<SkinnedMeshRenderer>())
                    foreach (Transform bone in renderer.bones) if (bone != null && bone != renderer.rootBone) set.Add(bone);
                bones = new Transform[set.Count]; set.CopyTo(bones);
                Require(bones.Length >= 2, actor.name + " has articulated bones");
                before = new Quaternion[bones.Length]; stable = new Quaternion[bones.Length];
                beforePosition = new Vector3[bones.Length]; stablePosition = new Vector3[bones.Length];
                SaveBefore();
            }

            private Vector3 RelativePosition(Transform bone) { return bone.position - root.position; }
            /// <summary>
            /// Positions are kept relative to the root, so movement of the whole carrier does not
            /// count as joint displacement.
            /// </summary>
            public void SaveBefore() { for (int i = 0; i < bones.Length; i++) { before[i] = bones[i].localRotation; beforePosition[i] = RelativePosition(bones[i]); } }
            public void Observe(ActorEvidence e, int frame, bool finished)
            {
                string phase = motion.EndingPhase;
                Require(phase == "none" || phase == "knockout" || phase == "defeated" || phase == "celebrating" || phase == "victorious", "known ending phase: " + phase);
                Require(MM2Ballistics.Finite(motion.EndingElapsed) && motion.EndingElapsed >= 0f, "finite ending clock");
                // Allows the clock to fall back by up to 0.001 without failing.
                Require(motion.EndingElapsed + 0.001f >= lastElapsed, "ending clock does not rewind");
                lastElapsed = motion.EndingElapsed;
                if (!e.observedPhases.Contains(phase)) { e.observedPhases.Add(phase); e.phaseFirstFrames.Add(frame); }
                if (motion.EndingComplete && e.completeFirstFrame < 0) e.completeFirstFrame = frame;
                string terminal = e.role == "winner" ? "victorious" : "defeated";
                // Counts consecutive frames in the terminal phase with the ending complete, and
                // resets otherwise. For example, terminal from frame 150 through 209 gives 60
                // frames, which meets the 30 required.
                if (phase == terminal && motion.EndingComplete) e.terminalHeldFrames++; else e.terminalHeldFrames = 0;
                // The root pose is captured on the first frame the duel reports finished, and all
                // later drift is measured against it.
                if (finished && !hasSettledRoot)
                {
                    settledRoot = root.position; settledRotation = root.rotation; hasSettledRoot = true;
                }
                if (hasSettledRoot)
                {
                    e.rootDriftAfterSettling = Mathf.Max(e.rootDriftAfterSettling, Vector3.Distance(settledRoot, root.position));
                    e.rootRotationAfterSettling = Mathf.Max(e.rootRotationAfterSettling, Quaternion.Angle(settledRotation, root.rotation));
                }
                // Frame 180 is 30 frames before the end, so the stability figures cover the final
                // second.
                if (frame >= 180 && !hasStable)
                {
                    hasStable = true;
                    for (int i = 0; i < bones.Length; i++) { stable[i] = bones[i].localRotation; stablePosition[i] = RelativePosition(bones[i]); }
                }
                for (int i = 0; i < bones.Length; i++)
                {
                    e.maximumJointRotation = Mathf.Max(e.maximumJointRotation, Quaternion.Angle(before[i], bones[i].localRotation));
                    e.maximumJointDisplacement = Mathf.Max(e.maximumJointDisplacement, Vector3.Distance(beforePosition[i], RelativePosition(bones[i])));
                    if (hasStable)
                    {
                        e.finalVisualRotation = Mathf.Max(e.finalVisualRotation, Quaternion.Angle(stable[i], bones[i].localRotation));
                        e.finalVisualDisplacement = Mathf.Max(e.finalVisualDisplacement, Vector3.Distance(stablePosition[i], RelativePosition(bones[i])));
                    }
                }
                e.finalPhase = phase; e.endingComplete = motion.EndingComplete; e.endingElapsed = motion.EndingElapsed; e.bones = bones.Length;
            }

            public void Verify(ActorEvidence e)
            {
                string opening = e.role == "winner" ? "celebrating" : "knockout", terminal = e.role == "winner" ? "victorious" : "defeated";
                // Articulation requires more than 3° of rotation or 0.05 units of displacement on
                // at least one bone.
                e.articulated = e.maximumJointRotation > 3f || e.maximumJointDisplacement > 0.05f;
                e.finalVisualStable = hasStable && e.finalVisualRotation < 1f && e.finalVisualDisplacement < 0.02f;
                e.rootStationary = hasSettledRoot && e.rootDriftAfterSettling < 0.001f && e.rootRotationAfterSettling < 0.1f;
                Require(e.observedPhases.Contains(opening) && e.observedPhases.Contains(terminal), e.kind + " observed distinct " + opening + " and " + terminal);
                Require(e.articulated, e.kind + " ending articulates bones");
                Require(e.endingComplete && e.finalPhase == terminal && e.terminalHeldFrames >= Rate, e.kind + " holds complete terminal pose for one second");
                Require(e.finalVisualStable, e.kind + " final visual stable for one second");
                Require(e.rootStationary, e.kind + " gameplay root stationary after settling");
            }
        }

        /// <summary>
        /// Pairs a GPU render target that has a 24-bit depth buffer with a CPU RGB24 texture of the
        /// same size. ReadPixels copies the target into the texture.
        /// </summary>
        private sealed class Surface : System.IDisposable
        {
            public readonly RenderTexture target; public readonly Texture2D pixels; public readonly int width, height;
            public Surface(int width, int height)
            {
                this.width = width; this.height = height;
                target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32); target.Create();
                pixels = new Texture2D(width, height, TextureFormat.RGB24, false);
            }
            public void Dispose() { target.Release(); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(pixels); }
        }

        /// <summary>
        /// Snapshot of the transform and projection fields that Render changes, so they can be put
        /// back exactly.
        /// </summary>
        private struct CameraState
        {
            private Vector3 position; private Quaternion rotation; private Rect rect; private float aspect, size; private bool orthographic;
            public CameraState(Camera camera) { position = camera.transform.position; rotation = camera.transform.rotation; rect = camera.rect; aspect = camera.aspect; size = camera.orthographicSize; orthographic = camera.orthographic; }
            public void Restore(Camera camera) { camera.transform.SetPositionAndRotation(position, rotation); camera.rect = rect; camera.aspect = aspect; camera.orthographicSize = size; camera.orthographic = orthographic; }
        }
    }
}
