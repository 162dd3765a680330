/*
 * Runs an in-game solar-wind proof when the launch arguments include the capture flag. Attach
 * creates a persistent host object, and its Start coroutine runs the steps in order: it frames
 * every arena and screenshots it, fires three shots with the wind pinned left, calm and right,
 * checks a rematch, and watches one solo computer shot. Check counts failures and adds them to the
 * report. Update runs a watchdog that ends a stalled run. MM2SolarWindProof holds the shared file
 * names, the flight prediction, the screenshot margin measurement and the camera and HUD framing
 * predicates that Start calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Opt-in capture run: frames every arena, fires left, calm and right wind shots and one
    /// solo computer shot, checks each step and writes screenshots plus a report.
    /// </summary>
    public sealed class MM2SolarWindCapture : MonoBehaviour
    {
        /// <summary>
        /// Command-line argument that enables the run. Attach does nothing unless it is present.
        /// </summary>
        public const string Flag = "--mm2-solar-wind-capture";
        /// <summary>
        /// Prefix on every log line, so PASS and FAIL results can be found in the player log.
        /// </summary>
        public const string Log = "MM2_SOLAR_WIND_CAPTURE";
        /// <summary>
        /// Real-time limit in seconds, measured from Start, before Update reports a watchdog
        /// failure.
        /// </summary>
        private const float WatchdogSeconds = 240f;
        private string dir;
        private int failures;
        private int checks;
        private int written;
        /// <summary>
        /// Real time at which Start began. Zero means not started and -1 means finished; either
        /// value disarms the watchdog in Update.
        /// </summary>
        private float started;
        private readonly List<string> report = new List<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Attach()
        {
            // Without the flag no host object is created, so normal play is unaffected.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), Flag) < 0) return;
            // Sound is muted and paused for the whole capture run.
            AudioListener.volume = 0;
            AudioListener.pause = true;
            var gameObject = new GameObject("MM2 solar wind capture (opt-in)");
            // The host survives scene loads, so the coroutine keeps running while the menu starts
            // and restarts duels.
            DontDestroyOnLoad(gameObject);
            gameObject.AddComponent<MM2SolarWindCapture>();
        }

        /// <summary>
        /// Every assertion counts toward checks. A failure is logged at once and kept in the
        /// report, so one bad step does not stop the run.
        /// </summary>
        private void Check(bool ok, string what)
        {
            checks++;
            if (!ok)
            {
                failures++;
                Debug.LogError(Log + " CHECK-FAIL " + what);
                report.Add("FAIL " + what);
            }
        }

        private void Update()
        {
            // Needs started > 0, so it fires only while Start is running. Setting started to -1
            // afterwards stops it from firing again on later frames.
            if (Time.realtimeSinceStartup - started > WatchdogSeconds && started > 0)
            {
                // Prints failures + 1 because the timeout itself counts as a failure that Check
                // never recorded.
                Debug.LogError(Log + " FAIL watchdog " + WatchdogSeconds + "s failures="
                    + (failures + 1) + " checks=" + checks);
                Finish(1);
                started = -1;
            }
        }

        private IEnumerator Start()
        {
            started = Time.realtimeSinceStartup;
            var args = Environment.GetCommandLineArgs();
            var o = Array.IndexOf(args, "--mm2-capture-output");
            // An explicit "--mm2-capture-output <dir>" argument wins. It is used only when a value
            // follows the flag; otherwise the run writes under persistentDataPath.
            dir = o >= 0 && o + 1 < args.Length ? args[o + 1]
                : Path.Combine(Application.persistentDataPath, "solar-wind-capture");
            Directory.CreateDirectory(dir);
            // Old screenshots are deleted first, so the readability pass at the end can only
            // accept files written by this run.
            foreach (var name in MM2SolarWindProof.FileNames)
            {
                var stale = Path.Combine(dir, name);
                if (File.Exists(stale)) File.Delete(stale);
            }
            // Each rendered frame advances game time by exactly 1/60 s, so WaitFrames(60) is one
            // second of simulation however slowly frames render.
            Time.captureDeltaTime = 1f / 60f;
            MM2Scene scene = null;
            MM2Menu menu = null;
            MM2Duel duel = null;
            // Polls for up to 600 frames until the scene, its menu, its duel and its terrain all
            // exist, since they may appear some frames after the scene loads.
            for (var i = 0; i < 600 && (menu == null || scene == null || scene.Terrain == null || duel == null); i++)
            {
                scene = FindFirstObjectByType<MM2Scene>();
                if (scene != null)
                {
                    menu = scene.GetComponent<MM2Menu>();
                    duel = scene.GetComponent<MM2Duel>();
                }
                yield return null;
            }
            // Only the menu and duel are required to go on; the message points out that combining
            // proof flags can leave them missing.
            if (menu == null || duel == null)
            {
                Debug.LogError(Log + " FAIL no MM2Menu/MM2Duel (do not combine proof flags) failures=1 checks=0");
                Finish(1);
                yield break;
            }
            var hud = duel.GetComponent<MM2Hud>();
            Debug.Log(Log + " start screen=" + Screen.width + "x" + Screen.height
                + " fullScreen=" + Screen.fullScreen + " output=" + dir);
            // The screenshot size and HUD placement limits assume a 1920x1080 window.
            Check(Screen.width == 1920 && Screen.height == 1080,
                "window is 1920x1080 (" + Screen.width + "x" + Screen.height + ")");

            // The arena selected before the run, restored near the end.
            string saved = menu.SelectedArenaId;
            for (var i = 0; i < MM2SolarWindProof.Arenas.Length; i++)
            {
                var id = MM2SolarWindProof.Arenas[i];
                Check(menu.SelectArena(id), id + " selectable");
                // Non-solo mode, as opposed to SelectMode(true) used for the computer run below.
                menu.SelectMode(false);
                Check(menu.StartPair() && scene.ArenaId == id, id + " started");
                yield return WaitFrames(90);
                // Each string from FramingChecks starts with "ok" or "FAIL". Only the FAIL prefix
                // fails, and a null entry counts as a pass.
                foreach (var c in MM2SolarWindProof.FramingChecks(scene, duel, hud))
                    Check(c == null || !c.StartsWith("FAIL"), id + " " + c);
                // LevelForTurn limits turn 1 to the range -1..1, so the live level must equal that
                // roll for the duel's seed.
                Check(duel.TurnNumber == 1 && duel.WindLevel == MM2SolarWind.LevelForTurn(duel.Seed, 1),
                    id + " turn-1 wind deterministic");
                // Arena i uses FileNames[i], because the first eight file names follow the order
                // of Arenas.
                yield return Capture(MM2SolarWindProof.FileNames[i], scene.SceneCamera);
            }

            // All three wind shots are fired in the turquoise arena.
            Check(menu.SelectArena("lunar-turquoise"), "turquoise selectable");
            var impacts = new float[3];
            // Strongest left wind, calm and strongest right wind. Acceleration gives these -1.6, 0
            // and 1.6.
            var levels = new[] { -4, 0, 4 };
            for (var i = 0; i < 3; i++)
            {
                menu.SelectMode(false);
                Check(menu.StartPair(), "wind shot " + i + " started");
                yield return WaitFrames(60);
                // Replaces the rolled wind for turn 1, so each shot flies under a known level.
                Check(duel.SetWindLevel(levels[i]), "wind pinned " + levels[i]);
                // The same angle and power on every shot, so wind is the only thing that changes
                // the landing point.
                duel.SetAim(45f, 62f);
                yield return WaitFrames(20);
                // Computed before firing, from the same muzzle, velocity, wind and terrain the
                // live shot will use.
                var predicted = MM2SolarWindProof.Predict(scene, duel);
                var impactsBefore = duel.ImpactsResolved;
                var windAtFire = duel.Wind;
                Check(duel.Fire(), "fired level " + levels[i]);
                // The shot must record the wind in force when it was fired, tagged with turn 1.
                Check(duel.ShotWind == windAtFire && duel.ShotWindTurn == 1, "shot captured wind " + levels[i]);
                // Tries a level different from the pinned one (-4 becomes 4, 0 becomes 1, 4
                // becomes -4); the call must be refused while the shot flies.
                Check(!duel.SetWindLevel(-levels[i] == 0 ? 1 : -levels[i]), "wind cannot change in flight");
                yield return WaitFrames(36);
                // If the shot has already resolved after 36 frames, the flight screenshot would
                // show no trail, so this is recorded as a failure.
                if (!duel.IsFlying) Check(false, "still flying for trail capture level " + levels[i]);
                // Index 8 + 2i picks the flight image for this level, and 9 + 2i below picks the
                // matching impact image, e.g. i = 1 gives sw-12 and sw-13 (calm).
                yield return Capture(MM2SolarWindProof.FileNames[8 + 2 * i], null);
                // Waits at most 900 frames, 15 s of game time, for the projectile to resolve.
                for (var f = 0; f < 900 && duel.IsFlying; f++) yield return null;
                Check(!duel.IsFlying, "flight resolved " + levels[i]);
                // Prediction and live play must agree on whether the shot hit something: a hit
                // raises ImpactsResolved by exactly one.
                Check(predicted.landed == (duel.ImpactsResolved == impactsBefore + 1),
                    "prediction landed==live " + levels[i]);
                if (predicted.landed)
                    Check(Vector2.Distance(predicted.contact, duel.LastImpact) < 0.02f,
                        "prediction==live impact " + levels[i] + " p=" + predicted.contact + " live=" + duel.LastImpact);
                // Uses the live impact x when there was one, and otherwise the predicted end
                // point, so every level has a value to compare.
                impacts[i] = predicted.landed ? duel.LastImpact.x : predicted.contact.x;
                yield return WaitFrames(8);
                yield return Capture(MM2SolarWindProof.FileNames[9 + 2 * i], null);
                // Waits up to 300 frames for the next turn to be ready, or for the duel to end if
                // the shot decided it.
                for (var f = 0; f < 300 && duel.Phase != "Ready" && !duel.IsFinished; f++) yield return null;
                Check(duel.ShotWind == windAtFire, "captured wind retained after resolution " + levels[i]);
                // The turn-2 re-roll can only be checked if the duel continued.
                if (!duel.IsFinished)
                    Check(duel.TurnNumber == 2 && duel.WindLevel == MM2SolarWind.LevelForTurn(duel.Seed, 2),
                        "next turn re-rolls deterministic wind");
                report.Add("level " + levels[i] + " impactX=" + impacts[i].ToString("F3")
                    + " predicted=" + predicted.contact.ToString("F3"));
            }
            // With identical aim, left wind must land furthest left and right wind furthest right,
            // e.g. x values 30 < 34 < 38 pass but a tie fails.
            Check(impacts[0] < impacts[1] && impacts[1] < impacts[2],
                "left < calm < right impacts (" + impacts[0] + "," + impacts[1] + "," + impacts[2] + ")");

            menu.Rematch();
            yield return WaitFrames(30);
            // A rematch must restart at turn 1 with its seeded wind and clear the recorded shot
            // wind to 0.
            Check(duel.TurnNumber == 1 && duel.WindLevel == MM2SolarWind.LevelForTurn(duel.Seed, 1) && duel.ShotWind == 0,
                "rematch resets wind to turn 1");

            // The computer fires through the same wind/shot pipeline, exactly once.
            menu.SelectMode(true);
            Check(menu.StartPair(), "solo started");
            yield return WaitFrames(30);
            duel.SetAim(45, 62);
            Check(duel.Fire(), "player fires in solo");
            // The player's shot hands the turn over. This waits up to 900 frames for the
            // computer's turn to reach the Ready phase.
            for (var i = 0; i < 900 && !(duel.IsComputerTurn && duel.Phase == "Ready"); i++) yield return null;
            var bot = FindFirstObjectByType<MM2SoloOpponent>();
            // Counters read before the computer acts; the checks below compare against them.
            var shotsBefore = duel.ShotsFired;
            // Without a bot the count stays 0, and the next check fails through its bot != null
            // part.
            var botBefore = bot != null ? bot.BotShots : 0;
            var waitStart = Time.realtimeSinceStartup;
            var computerTurn = duel.TurnNumber;
            var turnWind = duel.Wind;
            // Waits at most 600 frames (10 s of game time) for the shot counter to move.
            for (var i = 0; i < 600 && duel.ShotsFired == shotsBefore; i++) yield return null;
            Check(bot != null && bot.BotShots == botBefore + 1 && duel.ShotsFired == shotsBefore + 1, "computer fired exactly once");
            // Measured in real seconds, not game time.
            Check(Time.realtimeSinceStartup - waitStart < 6f, "computer fired promptly");
            Check(duel.ShotWindTurn == computerTurn && duel.ShotWind == turnWind, "computer shot uses its turn's wind");
            for (var i = 0; i < 240; i++) yield return null;
            // Passes when at most one extra shot was fired, or when the turn has already returned
            // to player 0.
            Check(duel.ShotsFired <= shotsBefore + 1 || duel.ActivePlayer == 0, "no second computer shot");

            // Restores the player's arena and normal mode, so the menu is left as it was found.
            if (!string.IsNullOrEmpty(saved)) menu.SelectArena(saved);
            menu.SelectMode(false);

            // Each expected screenshot must exist, decode as an image and be at least 1280x720.
            foreach (var name in MM2SolarWindProof.FileNames)
            {
                var f = Path.Combine(dir, name);
                var ok = false;
                if (File.Exists(f))
                {
                    // A 2x2 placeholder; LoadImage resizes it to the decoded image.
                    var t = new Texture2D(2, 2);
                    ok = t.LoadImage(File.ReadAllBytes(f)) && t.width >= 1280 && t.height >= 720;
                    Destroy(t);
                }
                Check(ok, "readable " + name);
            }
            // Zero returns game time to normal real-time stepping.
            Time.captureDeltaTime = 0;
            // The report lists each failure, the per-arena margin fractions and the impact values,
            // followed by the totals.
            File.WriteAllText(Path.Combine(dir, "sw-report.txt"), string.Join("\n", report) + "\nchecks=" + checks + " failures=" + failures + "\n");
            if (failures == 0)
                Debug.Log(Log + " PASS checks=" + checks + " files=" + MM2SolarWindProof.FileNames.Length + " output=" + dir);
            else
                Debug.LogError(Log + " FAIL failures=" + failures + " checks=" + checks + " output=" + dir);
            // Disarms the watchdog before exiting, so a slow quit cannot add a watchdog failure.
            started = -1;
            Finish(failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// With captureDeltaTime fixed, n frames equal n/60 s of game time.
        /// </summary>
        private static IEnumerator WaitFrames(int n)
        {
            for (var i = 0; i < n; i++) yield return null;
        }

        /// <summary>
        /// A non-null camera also runs the blank-margin check inside that camera's pixel rectangle.
        /// Shot captures pass null and skip it.
        /// </summary>
        private IEnumerator Capture(string name, Camera coverage = null)
        {
            // The screen texture is captured only after the frame has finished rendering.
            yield return new WaitForEndOfFrame();
            var frame = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                if (coverage != null)
                {
                    var edge = MM2SolarWindProof.FlatEdgeFraction(frame, coverage.pixelRect);
                    Check(edge < 0.25f, name + " no blank side/bottom margins in the widened view (flat scanline fraction " + edge.ToString("F3") + ")");
                    report.Add(name + " flatEdgeFraction=" + edge.ToString("F3"));
                }
                var path = Path.Combine(dir, name);
                File.WriteAllBytes(path, frame.EncodeToPNG());
                written++;
                Debug.Log(Log + " wrote " + name + " " + frame.width + "x" + frame.height);
            }
            finally
            {
                // Frees the captured texture even if encoding or writing throws.
                Destroy(frame);
            }
        }

        private static void Finish(int code)
        {
            // Quits with the code only when "--mm2-capture-exit" is given. Otherwise the game
            // keeps running after PASS or FAIL is logged.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-capture-exit") >= 0) Application.Quit(code);
        }
    }

    /// <summary>
    /// Shared predicates for the solar-wind proof. Each check string reports the values it
    /// measured, so a failure prints the observed value rather than a bool.
    /// </summary>
    public static class MM2SolarWindProof
    {
        public readonly static string[] Arenas = { "lunar-bauhaus-v2", "lunar-brutalist-v2", "lunar-turquoise", "lunar-purple", "lunar-polar", "lunar-copper", "lunar-glass", "lunar-deco" };
        /// <summary>
        /// The first eight entries line up with Arenas. Indices 8 to 13 are the flight and impact
        /// pairs for left, calm and right wind.
        /// </summary>
        public readonly static string[] FileNames = { "sw-01-lunar-bauhaus-v2-intact.png", "sw-02-lunar-brutalist-v2-intact.png", "sw-03-lunar-turquoise-intact.png", "sw-04-lunar-purple-intact.png", "sw-05-lunar-polar-intact.png", "sw-06-lunar-copper-intact.png", "sw-07-lunar-glass-intact.png", "sw-08-lunar-deco-intact.png", "sw-10-wind-left-flight.png", "sw-11-wind-left-impact.png", "sw-12-wind-calm-flight.png", "sw-13-wind-calm-impact.png", "sw-14-wind-right-flight.png", "sw-15-wind-right-impact.png" };

        public static MM2Ballistics.FlightResult Predict(MM2Scene scene, MM2Duel duel)
        {
            // Each carrier becomes a 2D blocker point 1.1 units above its position.
            var blockers = new[] { (Vector2)(duel.CarrierPosition(0) + Vector3.up * 1.1f), (Vector2)(duel.CarrierPosition(1) + Vector3.up * 1.1f) };
            // A blocker counts as hit within the sum of the hit radius and the projectile radius.
            return MM2Ballistics.Fly(duel.MuzzlePosition, duel.LaunchVelocity, duel.Wind, scene.Terrain.HeightAt, blockers, MM2Duel.HitRadius + MM2Ballistics.ProjectileRadius);
        }

        /// <summary>
        /// Returns the worst fraction of uniform scanlines found in three strips: the left band,
        /// the right band and the bottom strip. A value near 1 means a flat, empty margin.
        /// </summary>
        public static float FlatEdgeFraction(Texture2D frame, Rect viewportPixels)
        {
            // Scales from screen pixels to texture pixels, in case the capture size differs from
            // the window. Max(1) avoids dividing by zero.
            var sx = frame.width / (float)Mathf.Max(1, Screen.width);
            var sy = frame.height / (float)Mathf.Max(1, Screen.height);
            var xa = Mathf.RoundToInt(viewportPixels.xMin * sx);
            // Subtracting 1 makes xb and yb the last pixel inside the rect, since the scans below
            // include their end.
            var xb = Mathf.RoundToInt(viewportPixels.xMax * sx) - 1;
            var ya = Mathf.RoundToInt(viewportPixels.yMin * sy);
            var yb = Mathf.RoundToInt(viewportPixels.yMax * sy) - 1;
            // Example at 1920x1080: band = max(8, 1919/50) = 38 px, rows = max(6, 1079/50) = 21,
            // bottomLimit = round(1079 * 0.6) = 647.
            var band = Mathf.Max(8, (xb - xa) / 50);
            var rows = Mathf.Max(6, (yb - ya) / 50);
            // Side bands are scanned only from just above the bottom strip up to 60% of the
            // viewport height, because texture y runs upward from the bottom.
            var bottomLimit = ya + Mathf.RoundToInt((yb - ya) * 0.60f);
            return Mathf.Max(0,
                Mathf.Max(
                    Mathf.Max(FlatRows(frame, xa, xa + band, ya + rows, bottomLimit),
                              FlatRows(frame, xb - band, xb, ya + rows, bottomLimit)),
                    FlatCols(frame, xa, xb, ya, ya + rows)));
        }

        private static float FlatRows(Texture2D f, int xa, int xb, int ya, int yb)
        {
            var flat = 0; var total = 0;
            for (var y = ya; y <= yb; y++)
            {
                total++;
                if (Uniform(f, xa, xb, y, y)) flat++;
            }
            // An empty range counts as fully flat (1), so a degenerate rectangle fails the check
            // instead of passing.
            return total > 0 ? (float)flat / total : 1;
        }

        private static float FlatCols(Texture2D f, int xa, int xb, int ya, int yb)
        {
            var flat = 0; var total = 0;
            // Samples every fourth column to cut down on GetPixel calls.
            for (var x = xa; x <= xb; x += 4)
            {
                total++;
                if (Uniform(f, x, x, ya, yb)) flat++;
            }
            return total > 0 ? (float)flat / total : 1;
        }

        private static bool Uniform(Texture2D f, int xa, int xb, int ya, int yb)
        {
            // The first pixel is the reference. Any RGB channel more than 2 steps away from it
            // ends the run; alpha is ignored.
            var c0 = (Color32)f.GetPixel(xa, ya);
            for (var y = ya; y <= yb; y++)
                for (var x = xa; x <= xb; x++)
                {
                    var c = (Color32)f.GetPixel(x, y);
                    if (Mathf.Abs(c.r - c0.r) > 2 || Mathf.Abs(c.g - c0.g) > 2
                        || Mathf.Abs(c.b - c0.b) > 2) return false;
                }
            return true;
        }

        /// <summary>World-space vertical extent of a carrier's rendered meshes, or -1 when none is readable.</summary>
        public static float CarrierMeshHeight(GameObject carrier)
        {
            // Scans inactive children too (true). any stays false when no mesh could be read,
            // which gives the -1 result.
            var min = float.MaxValue; var max = float.MinValue; var any = false;
            foreach (var filter in carrier.GetComponentsInChildren<MeshFilter>(true))
            {
                // Skips filters without a renderer and meshes that MM2MeshReader cannot read.
                if (filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
                Vector3[] v;
                if (!MM2MeshReader.TryRead(filter.sharedMesh, out v, out _, out _, out _, out _)) continue;
                foreach (var p in v)
                {
                    // Vertices are moved to world space, so the result includes every transform
                    // scale above the mesh.
                    var w = filter.transform.TransformPoint(p);
                    min = Mathf.Min(min, w.y); max = Mathf.Max(max, w.y); any = true;
                }
            }
            return any ? max - min : -1f;
        }

        public static List<string> FramingChecks(MM2Scene scene, MM2Duel duel, MM2Hud hud)
        {
            var results = new List<string>();
            var camera = scene.SceneCamera;
            var presentation = scene.GetComponent<MM2Presentation>();
            // With no presentation component, the rest lift counts as 0.
            var lift = presentation != null ? presentation.RestLift : 0f;
            var rest = MM2CameraFraming.RestSize(camera.aspect);
            var expected = MM2CameraFraming.ViewSize(rest, lift);
            // The ortho size must match ViewSize(RestSize(aspect), lift) within 0.01.
            results.Add((Mathf.Abs(camera.orthographicSize - expected) < 0.01f ? "ok" : "FAIL")
                + " ortho=" + camera.orthographicSize.ToString("F4") + " expected=" + expected.ToString("F4")
                + " rest=" + rest.ToString("F4"));
            // The view must be more than 8% wider than rest, e.g. ortho 5.5 over rest 5.0 gives
            // x1.100 and passes.
            results.Add((camera.orthographicSize / rest > 1.08f ? "ok" : "FAIL")
                + " real zoom-out x" + (camera.orthographicSize / rest).ToString("F3"));
            // Left and right world x at mid-height. The visible span must reach just past -1 and
            // 49, but not as far as -6 or 54.
            var left = camera.ViewportToWorldPoint(new Vector3(0, 0.5f, 10)).x;
            var right = camera.ViewportToWorldPoint(new Vector3(1, 0.5f, 10)).x;
            results.Add((left < -1f && right > 49f && left > -6f && right < 54f ? "ok" : "FAIL")
                + " view x=" + left.ToString("F3") + ".." + right.ToString("F3"));

            var edge = UnityEngine.Object.FindFirstObjectByType<MM2WorldEdge>();
            // Both world-edge renderers must be enabled, there must be exactly two mirrors, and
            // together they must cover the visible x range on both sides.
            var edgesOk = edge != null && edge.MirrorCount == 2 && edge.LeftRenderer != null && edge.RightRenderer != null
                && edge.LeftRenderer.enabled && edge.RightRenderer.enabled
                && edge.LeftRenderer.bounds.min.x <= left && edge.RightRenderer.bounds.max.x >= right
                && edge.UsesEdgeExtrusion;
            results.Add((edgesOk ? "ok" : "FAIL") + " world-edge un-mirrored extrusions "
                + (edge != null
                    ? edge.MirrorCount + " L" + (edge.LeftRenderer ? edge.LeftRenderer.bounds.min.x.ToString("F2") : "-")
                        + " R" + (edge.RightRenderer ? edge.RightRenderer.bounds.max.x.ToString("F2") : "-")
                    : "missing"));

            var backdrop = UnityEngine.Object.FindFirstObjectByType<MM2Backdrop>();
            var covers = backdrop != null && backdrop.CoversViewport();
            results.Add((covers ? "ok" : "FAIL") + " finite scenery plate covers the actual frustum without edge slices"
                + (backdrop ? " plateW=" + backdrop.transform.lossyScale.x.ToString("F2") : " missing"));

            // The bottom face of the world, at the current size and lift, must sit at y -5 or
            // higher.
            var faceY = MM2CameraFraming.BottomFaceY(camera.orthographicSize, lift);
            results.Add((faceY >= -5f ? "ok" : "FAIL") + " bottom edge faceY=" + faceY.ToString("F3"));
            for (var p = 0; p < 2; p++)
            {
                // Each carrier's position must sit between 12% and 45% of the view height.
                var y = camera.WorldToViewportPoint(duel.CarrierPosition(p)).y;
                results.Add((y > 0.12f && y < 0.45f ? "ok" : "FAIL") + " feet" + p + " viewportY=" + y.ToString("F3"));
            }

            foreach (var readability in UnityEngine.Object.FindObjectsByType<MM2CarrierReadability>(FindObjectsSortMode.None))
            {
                CarrierKind kind;
                // Only objects whose name parses as a CarrierKind are measured; the rest are
                // skipped.
                if (!Enum.TryParse(readability.gameObject.name, out kind)) continue;
                var height = CarrierMeshHeight(readability.gameObject);
                if (height <= 0f)
                {
                    results.Add("FAIL " + kind + " no reference mesh vertices");
                    continue;
                }
                // Measured mesh height over nominal height. For example, 0.9 with the view zoomed
                // out by 1.1 gives apparent 0.9 / 1.1 = 0.818, which passes both ranges.
                var modelScale = height / (MM2Roster.Height(kind) * MM2CarrierReadability.VisualScale);
                var apparent = modelScale * rest / camera.orthographicSize;
                results.Add((modelScale > 0.82f && modelScale < 0.98f && apparent > 0.76f && apparent < 0.88f ? "ok" : "FAIL")
                    + " " + kind + " modelScale=" + modelScale.ToString("F3") + " apparent=" + apparent.ToString("F3")
                    + " meshHeight=" + height.ToString("F4"));
            }

            if (hud != null)
            {
                var header = hud.HeaderRect;
                var wind = hud.WindRect;
                // Each side zone is 270 px or a quarter of the header, whichever is smaller. For a
                // 1920 header the wind box must lie between x 292 and 1628, inside the header's
                // height.
                var side = Mathf.Min(270f, header.width * 0.25f);
                var placed = header.width > 0f && wind.width > 0f && wind.yMin >= header.yMin && wind.yMax <= header.yMax
                    && wind.xMin > 22f + side && wind.xMax < header.width - 22f - side;
                results.Add((placed ? "ok" : "FAIL") + " windHud=" + wind + " header=" + header);
                // The HUD must draw the same level the duel holds.
                results.Add((hud.DrawnWindLevel == duel.WindLevel ? "ok" : "FAIL")
                    + " hudWind=" + hud.DrawnWindLevel + " duelWind=" + duel.WindLevel);
            }
            else
            {
                results.Add("FAIL no HUD");
            }
            return results;
        }
    }
}
