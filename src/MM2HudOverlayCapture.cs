/*
 * Provides an opt-in capture driver that steers the game's menu and duel through scripted matches
 * and synthetic pointer pulls. It checks HUD geometry and readings against the duel's live state,
 * and writes PNG screenshots with a text report or a JSON framing result. Attach creates a
 * persistent holder after scene load. Start waits for the scene components, then runs either the
 * framing pass (Framing and FramingCapture, stepped through a manual enumerator stack) or the
 * per-arena HUD pass, while Update watches the shared started, failures and checks fields as a
 * time limit. A static iPad helper computes a bounded camera raise, and a static FX class lazily
 * builds one soft-dot texture and two particle materials that are cached for the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    /// <summary>
    /// Opt-in full-screen visual proof of the duel HUD: drives each arena through the menu,
    /// performs a scripted pull through the drag adapter, checks health tags, the power badge
    /// and the wind instrument, and writes screenshots plus a report. Active only with an
    /// explicit command-line flag.
    /// </summary>
    public sealed class MM2HudOverlayCapture : MonoBehaviour
    {
        /// <summary>
        /// Either this flag or FramingFlag activates the component; FramingFlag also switches Start
        /// from the per-arena HUD pass to the framing pass.
        /// </summary>
        public const string Flag = "--mm2-hud-overlay-capture";
        public const string Log = "MM2_HUD_OVERLAY_CAPTURE";
        public const string FramingFlag = "--mm2-framing-capture";

        /// <summary>
        /// One serialized framing frame: screen size, camera state and HUD layout rectangles, plus
        /// per-actor arrays indexed by unit index and sized to the duel's UnitCount when the row is
        /// built.
        /// </summary>
        [Serializable] sealed class CaptureRow
        {
            public string file;
            public string arena;
            public string terrain;
            public string state;
            public int width; public int height; public int shots; public int impacts;
            public float scale; public float orthoSize; public float aspect;
            public float aim; public float power; public float appliedStrength;
            public Vector3 cameraPosition; public Quaternion cameraRotation;
            public Rect viewport;
            public Rect aimPanel, angleHit, powerHit, windPanel, actionPanel, utilityPanel;
            public Rect[] actorBounds, tagBounds;
            public string[] actorKinds;
            public Vector3[] actorRoots;
        }

        /// <summary>
        /// Written with JsonUtility to framing-result.json, either by Start at the end of the
        /// framing pass or by the watchdog.
        /// </summary>
        [Serializable] sealed class CaptureResult
        {
            public bool completed;
            public bool nativeAccepted;
            public bool physicalInputTested;
            /// <summary>
            /// Starts empty so Start can test Length to decide whether to fill it from the report's
            /// FAIL lines.
            /// </summary>
            public string failure = "";
            public List<CaptureRow> frames = new List<CaptureRow>();
        }

        /// <summary>
        /// Accumulates rows across the whole framing pass; Start later requires exactly 24 of them.
        /// </summary>
        readonly CaptureResult framing = new CaptureResult();
        bool framingOnly;

        /// <summary>
        /// Read in parallel with MM2SolarWindProof.Arenas, so arena i is started with TeamSizes[i]
        /// carriers per side.
        /// </summary>
        public static readonly int[] TeamSizes = { 1, 2, 1, 2, 1, 2, 3, 4 };

        /// <summary>
        /// Runs once after the first scene loads and does nothing unless one of the two flags is on
        /// the command line; DontDestroyOnLoad keeps the driver alive while the menu starts
        /// matches.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach()
        {
            var args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, Flag) < 0 && Array.IndexOf(args, FramingFlag) < 0) return;
            // Audio is muted and paused for the whole scripted run.
            AudioListener.volume = 0f;
            AudioListener.pause = true;
            var holder = new GameObject("MM2 HUD overlay capture (opt-in)");
            DontDestroyOnLoad(holder);
            holder.AddComponent<MM2HudOverlayCapture>();
        }

        readonly List<string> report = new List<string>();
        readonly List<string> files = new List<string>();
        /// <summary>
        /// Both are fed only by Check (and the framing exception path), and they decide the exit
        /// code and the PASS/FAIL line.
        /// </summary>
        int failures, checks;
        /// <summary>
        /// Zero until Start runs, so the watchdog stays inert; set to -1 when a run ends so the
        /// watchdog cannot fire afterwards.
        /// </summary>
        float started;
        string dir;
        const float WatchdogSeconds = 300f; // hard bound on the whole scripted run
        /// <summary>
        /// With a stride of 2 this yields at most 48 flight images.
        /// </summary>
        const int ClipFrames = 96;          // ~1.6 s of unslowed flight at 60 Hz, every 2nd frame
        const int ClipStride = 2;

        /// <summary>
        /// A failed check is logged and recorded but never stops the run; only the totals decide
        /// the outcome.
        /// </summary>
        void Check(bool ok, string what)
        {
            checks++;
            if (!ok) { failures++; Debug.LogError(Log + " CHECK-FAIL " + what); report.Add("FAIL " + what); }
        }

        void Update()
        {
            // Hard watchdog: the coroutine drives the game (forced starts, synthetic pull,
            // capture waits); if anything it waits on throws or stalls, this is the only
            // thing that still ends the proof.
            if (started > 0f && Time.realtimeSinceStartup - started > WatchdogSeconds)
            {
                // failures + 1 counts the watchdog itself as a failure.
                Debug.LogError(Log + " FAIL watchdog " + WatchdogSeconds + "s failures=" + (failures + 1) + " checks=" + checks);
                // Setting started to -1 makes the watchdog fire only once; a captureDeltaTime of 0
                // returns the game to real-time stepping.
                started = -1f; Time.captureDeltaTime = 0f;
                // In framing mode the partial result is still written, and the process quits with
                // 1 whether or not --mm2-capture-exit was given.
                if (framingOnly)
                {
                    framing.failure = "300-second capture watchdog";
                    File.WriteAllText(Path.Combine(dir, "framing-result.json"), JsonUtility.ToJson(framing, true));
                    Application.Quit(1);
                    return;
                }
                Finish(1);
            }
        }

        /// <summary>
        /// Waits n frames. Unity runs a yielded IEnumerator as a nested coroutine, and the framing
        /// stack pushes it instead.
        /// </summary>
        static IEnumerator Frames(int n)
        {
            for (int i = 0; i < n; i++) yield return null;
        }

        /// <summary>
        /// Waiting for end of frame makes the screenshot include everything rendered that frame,
        /// HUD included; the texture is destroyed in finally even if encoding or writing throws.
        /// </summary>
        IEnumerator Capture(string name, bool log = true)
        {
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                File.WriteAllBytes(Path.Combine(dir, name), tex.EncodeToPNG());
                files.Add(name);
                if (log) Debug.Log(Log + " wrote " + name + " " + tex.width + "x" + tex.height);
            }
            finally { UnityEngine.Object.Destroy(tex); }
        }

        /// <summary>
        /// Without --mm2-capture-exit the process keeps running after a finished pass.
        /// </summary>
        static void Finish(int code)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-capture-exit") >= 0) Application.Quit(code);
            // Otherwise keep running so the result can be inspected.
        }

        IEnumerator Start()
        {
            started = Time.realtimeSinceStartup;
            var args = Environment.GetCommandLineArgs();
            framingOnly = Array.IndexOf(args, FramingFlag) >= 0;
            int oi = Array.IndexOf(args, "--mm2-capture-output");
            // Uses the argument after --mm2-capture-output; if the flag is missing or is the last
            // argument, the output falls back to a folder under persistentDataPath.
            dir = oi >= 0 && oi + 1 < args.Length ? args[oi + 1] : Path.Combine(Application.persistentDataPath, "hud-overlay-capture");
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(dir, "clip"));
            // Each rendered frame advances game time by exactly 1/60 s however long capturing
            // takes, so frame counts map to game time: Frames(90) is 1.5 s.
            Time.captureDeltaTime = 0.0166666675f; // fixed 60 Hz capture step

            MM2Scene scene = null;
            MM2Menu menu = null;
            MM2Duel duel = null;
            // Polls for up to 600 frames until the scene, its terrain, the menu and the duel all
            // exist.
            for (int i = 0; i < 600 && (menu == null || scene == null || scene.Terrain == null || duel == null); i++)
            {
                scene = FindFirstObjectByType<MM2Scene>();
                if (scene != null) { menu = scene.GetComponent<MM2Menu>(); duel = scene.GetComponent<MM2Duel>(); }
                yield return null;
            }
            // Only the menu and duel are required here; the polling loop may also end with terrain
            // still null.
            if (menu == null || duel == null)
            {
                Debug.LogError(Log + " FAIL no MM2Menu/MM2Duel (do not combine proof flags) failures=1 checks=0");
                Finish(1);
                yield break;
            }
            var hud = duel.GetComponent<MM2Hud>();
            var drag = duel.GetComponent<MM2DragLaunch>();
            Debug.Log(Log + " start screen=" + Screen.width + "x" + Screen.height + " output=" + dir);
            // The framing pass accepts any window of at least 1280x720, but the HUD pass needs
            // exactly 1920x1080.
            Check(framingOnly ? Screen.width >= 1280 && Screen.height >= 720 : Screen.width == 1920 && Screen.height == 1080,
                "capture window " + Screen.width + "x" + Screen.height);
            Check(hud != null && drag != null, "HUD and drag adapter present");

            // These saved selections are put back after either pass so the player's own setup
            // survives the run.
            string savedArena = menu.SelectedArenaId;
            int savedSize = menu.TeamSize, savedPeople = menu.People;
            MM2TerrainKind savedTerrain = menu.SelectedTerrain;
            if (framingOnly)
            {
                // Drive the framing coroutine by hand so a thrown exception is recorded instead of lost.
                var stack = new Stack<IEnumerator>(); stack.Push(Framing(scene, menu, duel, hud, drag));
                while (stack.Count > 0)
                {
                    object current = null;
                    bool next;
                    try { next = stack.Peek().MoveNext(); if (next) current = stack.Peek().Current; }
                    catch (Exception e) { framing.failure = e.ToString(); failures++; break; }
                    // A finished enumerator is popped so its parent resumes on the next loop.
                    if (!next) { stack.Pop(); continue; }
                    if (current is IEnumerator nested) stack.Push(nested);
                    else yield return current;
                }
                // Pointer phase 3 is the one the framing pass uses to let go without a shot, so no
                // synthetic press is left held.
                drag.ProbePointer(3, Vector2.zero, true);
                // As in Framing, the terrain is reset to Standard before the arena is selected,
                // and the saved terrain is applied afterwards; the preferences are written so the
                // restored choice persists.
                menu.OpenMain(); menu.SelectTerrain(MM2TerrainKind.Standard); menu.SelectArena(savedArena);
                menu.SelectTerrain(savedTerrain); menu.ConfigureMatch(savedSize, savedPeople);
                PlayerPrefs.SetString("Moonmail2.Arena.v1", savedArena); PlayerPrefs.SetInt("mm2.terrain.approved.v1", (int)savedTerrain); PlayerPrefs.Save();
                Time.captureDeltaTime = 0f; started = -1f;
                // 24 rows equals 12 matches times the idle and pull captures.
                framing.completed = failures == 0 && framing.frames.Count == 24;
                // Failures raised through Check rather than an exception leave failure empty, so
                // the report's FAIL lines are copied in.
                if (failures > 0 && framing.failure.Length == 0) framing.failure = string.Join("\n", report.FindAll(line => line.StartsWith("FAIL ")));
                File.WriteAllText(Path.Combine(dir, "framing-result.json"), JsonUtility.ToJson(framing, true));
                Debug.Log(Log + " FRAMING completed=" + framing.completed + " physicalInputTested=false " + framing.failure);
                Application.Quit(framing.completed ? 0 : 1);
                yield break;
            }

            // HUD pass: each arena is started from the menu, checked at rest, pulled and released,
            // and checked again on the representative arena after impact.
            for (int i = 0; i < MM2SolarWindProof.Arenas.Length; i++)
            {
                string id = MM2SolarWindProof.Arenas[i];
                int size = TeamSizes[i];
                Check(menu.SelectArena(id), id + " selectable");
                menu.SelectMode(false);
                menu.ConfigureMatch(size, 2);
                Check(menu.StartPair() && scene.ArenaId == id, id + " started");
                // 90 frames at the fixed step give 1.5 s of game time for the match to settle
                // before checking.
                yield return Frames(90);
                Check(duel.TeamSize == size, id + " team size " + duel.TeamSize + " == " + size);
                VerifyHud(id, duel, hud);
                // For example, i = 0 at 1v1 with id "x" gives "hud-01-x-1v1".
                string stem = "hud-" + (i + 1).ToString("00") + "-" + id + "-" + duel.TeamSize + "v" + duel.TeamSize;
                yield return Capture(stem + "-rest.png");

                // Scripted pull + release through the drag adapter.
                bool clip = id == "lunar-turquoise"; // representative arena gets the flight frames
                int shotsBefore = duel.ShotsFired;
                // TryDragAnchor supplies the screen-space grab point, the body size in pixels and
                // a facing sign; without it the arena records a failed check.
                if (duel.TryDragAnchor(out var anchor, out float bodyPixels, out int facing))
                {
                    drag.ProbePointer(0, anchor, true);
                    yield return null;
                    // The pull goes back against facing by 1.4 body sizes and down by 0.9; with
                    // facing +1 and a 40 px body, the offset is (-56, -36).
                    var pulled = anchor + new Vector2(-facing * bodyPixels * 1.4f, -bodyPixels * 0.9f);
                    // Clamping keeps the pull target at least 2 px inside the screen.
                    pulled.x = Mathf.Clamp(pulled.x, 2f, Screen.width - 2f);
                    pulled.y = Mathf.Clamp(pulled.y, 2f, Screen.height - 2f);
                    // Twelve interpolated moves, one per frame, so the adapter sees a continuous
                    // drag rather than a jump.
                    for (int s = 1; s <= 12; s++) { drag.ProbePointer(1, Vector2.Lerp(anchor, pulled, s / 12f), true); yield return null; if (clip) yield return Capture("clip/pull-" + s.ToString("000") + ".png", false); }
                    yield return null;
                    var meter = drag.PowerReading;
                    Check(duel.PointerAimHeld && meter.Live, id + " pull held and live");
                    Check(hud.PowerBadgeShown && hud.PowerBadgeUnit == duel.ActivePlayer, id + " power badge drawn for the firing carrier");
                    // The badge must show the meter fill converted with the same PowerPercent
                    // helper, so both read the same rounding.
                    Check(hud.PowerBadgePercent == MM2CarrierOverlay.PowerPercent(meter.Fill), id + " badge percent == meter fill (" + hud.PowerBadgePercent + ")");
                    // Compared only when the pull is armed and DragStrength is non-negative; the
                    // strength is clamped to 0..1 and rounded to a whole percent.
                    if (duel.PointerAimArmed && duel.DragStrength >= 0f)
                        Check(hud.PowerBadgePercent == Mathf.RoundToInt(Mathf.Clamp01(duel.DragStrength) * 100f), id + " badge percent == applied drag strength");
                    Check(hud.TagDrawn(duel.ActivePlayer) && !hud.PowerBadgeRect.Overlaps(hud.TagRect(duel.ActivePlayer)), id + " badge beside, not over, the health tag");
                    Check(Inside(hud.PowerBadgeRect, hud.LastLayout.World), id + " badge inside the viewport");
                    yield return Capture(stem + "-pull.png");
                    // Read before release because releasing changes the armed state.
                    bool armed = duel.PointerAimArmed;
                    drag.ProbePointer(2, pulled, true);
                    yield return null;
                    // An unarmed release passes trivially; an armed one must raise ShotsFired by
                    // exactly 1.
                    Check(!armed || duel.ShotsFired == shotsBefore + 1, id + " armed release fired exactly once");
                    // Flight frames (representative arena only): one capture every ClipStride frames while it flies.
                    if (clip)
                    {
                        for (int s = 0; s < ClipFrames; s++)
                        {
                            yield return null;
                            if ((s % ClipStride) == 0) yield return Capture("clip/flight-" + s.ToString("000") + ".png", false);
                            // Stops early once the shot is neither flying nor settling, but never
                            // before frame 21.
                            if (!duel.IsFlying && duel.Phase != "Settling" && s > 20) break;
                        }
                        // Drain to ready, then one impact-frame HUD proof.
                        for (int s = 0; s < 300 && duel.Phase != "Ready" && !duel.IsFinished; s++) yield return null;
                        VerifyHud(id + " after impact", duel, hud);
                        yield return Capture(stem + "-after-impact.png");
                    }
                }
                else Check(false, id + " drag anchor available");
                // Let the turn settle before the next arena (never depend on hitting anyone).
                for (int s = 0; s < 300 && duel.Phase != "Ready" && !duel.IsFinished; s++) yield return null;
                // On a human turn, a press on the fire console must not begin a world pull; release it afterwards.
                if (duel.CanAct && !duel.IsComputerTurn)
                {
                    var layout = hud.LastLayout;
                    float scale = hud.LastScale;
                    // Layout coordinates are scaled to pixels and y is flipped to screen space:
                    // with Action centre (960, 100), scale 1 and a 1080 px screen, the press lands
                    // at (960, 980).
                    Vector2 point = new Vector2(layout.Action.center.x * scale, Screen.height - layout.Action.center.y * scale);
                    Check(hud.OwnsPointer(point), id + " fire console owns its press");
                    drag.ProbePointer(0, point, true); yield return null;
                    Check(!duel.PointerAimHeld, id + " console press did not begin a world pull");
                    // Ends the console press with phase 3 so it leaves no pointer held for the
                    // next arena.
                    drag.ProbePointer(3, point, true); yield return null;
                }
            }

            // Restore the player's own configuration.
            menu.ConfigureMatch(Mathf.Clamp(savedSize, 1, 4), Mathf.Clamp(savedPeople, 1, 4));
            if (!string.IsNullOrEmpty(savedArena)) menu.SelectArena(savedArena);

            // Every written PNG, clip frames included, is read back and must decode to at least
            // 1280x720.
            foreach (var name in files)
            {
                string path = Path.Combine(dir, name);
                bool readable = false;
                if (File.Exists(path))
                {
                    // The 2x2 size is a placeholder; LoadImage replaces it with the file's
                    // dimensions.
                    var t = new Texture2D(2, 2);
                    readable = t.LoadImage(File.ReadAllBytes(path)) && t.width >= 1280 && t.height >= 720;
                    UnityEngine.Object.Destroy(t);
                }
                Check(readable, "readable " + name);
            }

            Time.captureDeltaTime = 0f;
            File.WriteAllText(Path.Combine(dir, "hud-overlay-report.txt"), string.Join("\n", report) + "\nchecks=" + checks + " failures=" + failures + "\n");
            if (failures == 0) Debug.Log(Log + " PASS checks=" + checks + " files=" + files.Count + " output=" + dir);
            else Debug.LogError(Log + " FAIL failures=" + failures + " checks=" + checks + " output=" + dir);
            // Disarms the watchdog before the exit decision.
            started = -1f;
            Finish(failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Plays 12 matches at 2v2: the first eight public arenas on Standard terrain, then
        /// lunar-turquoise on four terrain kinds. Each match is captured idle and mid-pull and
        /// released without firing; any unmet condition throws and ends the pass.
        /// </summary>
        IEnumerator Framing(MM2Scene scene, MM2Menu menu, MM2Duel duel, MM2Hud hud, MM2DragLaunch drag)
        {
            for (int index = 0; index < 12; index++)
            {
                string id = index < 8 ? MM2ArenaCatalog.PublicIds[index] : "lunar-turquoise";
                MM2TerrainKind kind = index < 8 ? MM2TerrainKind.Standard :
                    new[] { MM2TerrainKind.CentralRidge, MM2TerrainKind.Barricades, MM2TerrainKind.TwoLevels, MM2TerrainKind.ShelteredOutposts }[index - 8];
                // The terrain is reset to Standard before the arena is chosen, and only then set
                // to this match's kind.
                menu.SelectTerrain(MM2TerrainKind.Standard);
                if (!menu.SelectArena(id)) throw new Exception("Unavailable arena " + id);
                menu.SelectTerrain(kind); menu.SelectMode(false); menu.ConfigureMatch(2, 2);
                if (!menu.StartPair()) throw new Exception("StartPair refused " + id + "/" + kind);
                yield return Frames(60);
                // Fails if the duel cannot act within about 300 frames after the initial 60.
                for (int ready = 0; !duel.CanAct; ready++) { if (ready > 300) throw new Exception("Gameplay ready timeout"); yield return null; }
                // For example, index 9 produces "09-lunar-turquoise-Barricades".
                string stem = index.ToString("D2") + "-" + id + "-" + kind; yield return FramingCapture(stem + "-idle.png", scene, menu, duel, hud, "idle");
                if (!duel.TryDragAnchor(out Vector2 anchor, out float body, out int facing)) throw new Exception("No drag anchor");
                drag.ProbePointer(0, anchor, true); yield return null;
                Vector2 pull = anchor + new Vector2(-facing * body * 1.4f, -body * 0.9f);
                // Eight moves toward the pull point with no screen clamp, unlike the twelve
                // clamped steps of the HUD pass.
                for (int step = 1; step <= 8; step++) { drag.ProbePointer(1, Vector2.Lerp(anchor, pull, step / 8f), true); yield return null; }
                if (!duel.PointerAimArmed || !drag.PowerReading.Live) throw new Exception("Real adapter pull not live");
                yield return FramingCapture(stem + "-pull.png", scene, menu, duel, hud, "pull");
                drag.ProbePointer(3, pull, true); yield return null;
                // After the phase-3 release, both the shot and impact counters must still read
                // zero.
                if (duel.ShotsFired != 0 || duel.ImpactsResolved != 0) throw new Exception("Capture must not fire or damage");
            }
        }

        /// <summary>
        /// Takes the screenshot first, then verifies the HUD and records the camera and layout. It
        /// throws if the camera does not cover the full screen, or if any actor leaves the world
        /// rect, sits under a console or comes within 10 units of the aim panel's top.
        /// </summary>
        IEnumerator FramingCapture(string file, MM2Scene scene, MM2Menu menu, MM2Duel duel, MM2Hud hud, string state)
        {
            yield return Capture(file);
            VerifyHud(file, duel, hud);
            Camera camera = scene.SceneCamera;
            var layout = hud.LastLayout;
            if (camera.rect != new Rect(0, 0, 1, 1)) throw new Exception("Not full bleed");
            var row = new CaptureRow { file = file, arena = scene.ArenaId, terrain = menu.SelectedTerrain.ToString(), state = state,
                width = Screen.width, height = Screen.height, scale = hud.LastScale, viewport = camera.pixelRect,
                orthoSize = camera.orthographicSize, aspect = camera.aspect, cameraPosition = camera.transform.position, cameraRotation = camera.transform.rotation,
                aimPanel = layout.Aim, angleHit = MM2CarrierOverlay.SliderHit(layout.Aim, 0), powerHit = MM2CarrierOverlay.SliderHit(layout.Aim, 1),
                windPanel = layout.Wind, actionPanel = layout.Action, utilityPanel = layout.Utility,
                aim = duel.AimDegrees, power = duel.Power, appliedStrength = duel.DragStrength,
                shots = duel.ShotsFired, impacts = duel.ImpactsResolved, actorBounds = new Rect[duel.UnitCount], tagBounds = new Rect[duel.UnitCount],
                actorKinds = new string[duel.UnitCount], actorRoots = new Vector3[duel.UnitCount] };
            // With an actor yMax of 600 and an aim panel yMin of 605, 600 + 10 > 605, so the row
            // throws as a margin failure.
            for (int actor = 0; actor < duel.UnitCount; actor++) { row.actorBounds[actor] = hud.BodyRect(actor); row.tagBounds[actor] = hud.TagRect(actor); row.actorKinds[actor] = duel.KindOf(actor).ToString(); row.actorRoots[actor] = duel.CarrierPosition(actor); if (!Inside(row.actorBounds[actor], layout.World) || layout.OverlapsConsole(row.actorBounds[actor])) throw new Exception(file + " actor clipped/covered " + actor); if (row.actorBounds[actor].yMax + 10f > layout.Aim.yMin) throw new Exception(file + " lower walkway/control margin " + actor); }
            framing.frames.Add(row);
        }

        /// <summary>
        /// Checks each unit: a knocked-out unit must have no tag. A living unit's tag must show the
        /// formatted health, stay inside the world rect and clear of consoles, follow its body
        /// horizontally and overlap no other living tag; each pair is compared once because other
        /// starts at unit + 1.
        /// </summary>
        void VerifyHud(string id, MM2Duel duel, MM2Hud hud)
        {
            var layout = hud.LastLayout;
            int living = 0;
            for (int unit = 0; unit < duel.UnitCount; unit++)
            {
                if (!duel.Living(unit))
                {
                    Check(!hud.TagDrawn(unit), id + " KO unit " + unit + " has no tag");
                    continue;
                }
                living++;
                Rect tag = hud.TagRect(unit);
                Rect body = hud.BodyRect(unit);
                Check(hud.TagDrawn(unit), id + " living unit " + unit + " has a tag");
                Check(hud.DrawnHealth(unit) == MM2CarrierOverlay.HealthNumber(duel.Health(unit)), id + " unit " + unit + " HP shown " + hud.DrawnHealth(unit) + " == " + duel.Health(unit));
                Check(Inside(tag, layout.World), id + " unit " + unit + " tag inside the viewport");
                Check(!layout.OverlapsConsole(tag), id + " unit " + unit + " tag clear of consoles");
                // With an 80-unit-wide tag, the tag and body centres may differ by at most 41.
                Check(Mathf.Abs(tag.center.x - body.center.x) < tag.width * 0.5f + 1f, id + " unit " + unit + " tag follows its body horizontally");
                Check(!layout.Owns(body.center), id + " unit " + unit + " body grab is never owned by the HUD");
                for (int other = unit + 1; other < duel.UnitCount; other++)
                    if (duel.Living(other)) Check(!tag.Overlaps(hud.TagRect(other)), id + " tags " + unit + "/" + other + " do not overlap");
                report.Add(id + " unit " + unit + " side " + duel.SideOf(unit) + " hp " + duel.Health(unit) + " tag " + tag + " body " + body);
            }
            Check(hud.DrawnTags == living, id + " one tag per living carrier (" + hud.DrawnTags + "/" + living + ")");
            Check(hud.DrawnWindLevel == duel.WindLevel && hud.DrawnArrowSign == MM2SolarWind.Sign(duel.WindLevel),
                id + " wind instrument shows the live simulation level " + duel.WindLevel);
            // The wind instrument must be horizontally centred on the world rect to within 1 unit.
            Check(Mathf.Abs(hud.WindRect.center.x - layout.World.center.x) < 1f, id + " wind top centre");
        }

        /// <summary>
        /// Each inner edge may pass the outer edge by up to 0.5 to absorb rounding.
        /// </summary>
        static bool Inside(Rect inner, Rect outer)
        {
            const float tolerance = 0.5f;
            return inner.xMin >= outer.xMin - tolerance && inner.yMin >= outer.yMin - tolerance &&
                   inner.xMax <= outer.xMax + tolerance && inner.yMax <= outer.yMax + tolerance;
        }
    }
    public static class MM2IPadFraming
    {
        public const float RaiseFraction = 0.12f;
        public const float NudgeAllowance = 0.1f;
        /// <summary>
        /// -1 means no override; 1 or 0 forces the answer for checks.
        /// </summary>
        static int overrideState = -1;
        /// <summary>
        /// -1 until first read, then caches Detect's result for the process.
        /// </summary>
        static int detected = -1;
        public static bool IsIPad
        {
            get
            {
                if (overrideState >= 0) return overrideState == 1;
                // With Detect as written, IsIPad reads true only through OverrideForChecks(true).
                if (detected < 0) detected = Detect() ? 1 : 0;
                return detected == 1;
            }
        }
        /// <summary>
        /// Passing null clears the override and returns to the cached detection.
        /// </summary>
        public static void OverrideForChecks(bool? ipad) { overrideState = ipad == null ? -1 : (ipad.Value ? 1 : 0); }
        static bool Detect() { return false; }
        /// <summary>
        /// An ordinal, case-sensitive prefix match; null or empty models return false.
        /// </summary>
        public static bool IsIPadModel(string deviceModel) { return !string.IsNullOrEmpty(deviceModel) && deviceModel.StartsWith("iPad", StringComparison.Ordinal); }
        /// <summary>
        /// The !(x &gt; 0f) form also rejects NaN. For example, size 5, fraction 0.12 and coverage
        /// 0.5 give min(1.2, 0.4) = 0.4, while coverage 0.05 gives -0.05, floored to 0.
        /// </summary>
        public static float Raise(float size, float raiseFraction, float coverageBelow)
        {
            if (!(raiseFraction > 0f) || !(coverageBelow > 0f) || !(size > 0f)) return 0f;
            return Mathf.Max(0f, Mathf.Min(raiseFraction * 2f * size, coverageBelow - NudgeAllowance));
        }
    }



    /// <summary>
    /// Shared by every VFX and debris piece: one white radial-falloff texture per
    /// process, and additive/alpha particle materials built on it.
    /// </summary>
    public static class MM2FxMat
    {
        /// <summary>
        /// Built lazily on first use and reused for the rest of the process.
        /// </summary>
        static Material additive, alpha;
        static Texture2D soft;

        /// <summary>
        /// Builds a 64x64 mipmapped texture once: white colour, with alpha that smoothly falls from
        /// the centre to zero at the inscribed circle, modulated by a noise term.
        /// </summary>
        public static Texture2D Soft
        {
            get
            {
                if (soft != null) return soft;
                const int size = 64;
                soft = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "MM2SoftDot" };
                soft.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Pixel centres map to -1..1 on each axis, so the disc touches the texture
                        // edges.
                        float fx = (x + 0.5f) / size * 2f - 1f, fy = (y + 0.5f) / size * 2f - 1f;
                        // Here radius is one minus the distance from the centre; the corners,
                        // beyond distance 1, clamp to 0.
                        float radius = Mathf.Clamp01(1f - Mathf.Sqrt(fx * fx + fy * fy));
                        // Smoothstep r²(3 - 2r), for example 0.5 at r = 0.5, scaled by 0.8 plus
                        // 0.2 times a noise value.
                        float v = radius * radius * (3f - 2f * radius)
                                  * (0.8f + 0.2f * MM2TerrNoise.Value(x * 0.25f, y * 0.25f, 77));
                        pixels[y * size + x] = new Color(1f, 1f, 1f, v);
                    }
                soft.SetPixels(pixels);
                // Apply(true) uploads the pixels and regenerates the mip chain from them.
                soft.Apply(true);
                return soft;
            }
        }

        public static Material Additive { get { return additive != null ? additive : additive = Make(true); } }
        public static Material Alpha { get { return alpha != null ? alpha : alpha = Make(false); } }

        /// <summary>
        /// Prefers the URP unlit particle shader and falls back to Sprites/Default. Both URP and
        /// built-in property names are set so either shader picks up the texture and colour.
        /// Additive output blends with a destination factor of One; alpha output uses
        /// OneMinusSrcAlpha.
        /// </summary>
        static Material Make(bool add)
        {
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            var material = new Material(shader) { name = add ? "MM2FxAdditive" : "MM2FxAlpha" };
            material.SetTexture("_BaseMap", Soft);
            material.SetTexture("_MainTex", Soft);
            material.SetColor("_BaseColor", Color.white);
            material.SetColor("_Color", Color.white);
            material.SetFloat("_Surface", 1f); // transparent surface, unlit
            material.SetFloat("_Blend", add ? 2f : 0f);
            material.SetFloat("_SrcBlend", add ? (float)BlendMode.SrcAlpha : (float)BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", add ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
            material.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
            material.SetFloat("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
            // No depth writes and no culling, so overlapping particles don't hide each other and
            // both faces draw.
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            // Queue 3100 is drawn after 3050, so additive pieces render over alpha-blended ones.
            material.renderQueue = add ? 3100 : 3050;
            return material;
        }
    }
}
