// Opt-in device smoke for build 58 plate spacings. Every spacing option
// is paired with every cell in its own bank, and each pair is played as a
// real crew match (two carriers a side) through the shipping Solo entry.
// One engine-derived shot is fired. FindShot sweeps this build's own
// ballistics and wind and returns a firable angle/strength that reaches a
// living enemy. The shot must remove terrain and leave every living
// carrier supported. Selected cells also capture pre-shot and
// post-destruction frames. A second pass proves that the two-tap crew flow
// auto-starts a match on a cell from the option's own bank.
// Result: spacing58-smoke.json in the capture output directory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// Runs as a per-frame state machine inside Update, advancing an index over option/cell jobs
    /// and a phase number (0 start, 1 settle and aim, 4 capture and fire, 2 judge) until each job
    /// passes or throws. A thrown exception records the failure on the current row and moves on, so
    /// one bad cell never stops the run. After the matrix, CrewFlow runs its own two-phase loop,
    /// and Finish writes the report and decides the single END verdict. The user's spacing and
    /// handedness are saved in Start and put back exactly once, by Finish, OnDestroy or
    /// OnApplicationQuit. The capturing flag suspends the state machine while a screenshot
    /// coroutine is pending.
    /// </summary>
    public sealed class MM2Spacing58Smoke : MonoBehaviour {
        /// <summary>
        /// Launch argument Attach looks for; without it no runner is created and the game is
        /// untouched.
        /// </summary>
        public const string Flag = "--mm2-spacing58-smoke";
        /// <summary>
        /// When also present, Finish quits the application after writing the report.
        /// </summary>
        public const string ExitFlag = "--mm2-spacing58-smoke-exit";
        // Cells whose pre-shot and post-destruction frames are captured.
        private static readonly string[,] CaptureCases = {
            { "Uniform30", "lunar-turquoise--standard" },
            { "Platform30", "lunar-turquoise--standard" },
            { "Platform40", "lunar-turquoise--standard" },
            { "Platform30", "lunar-turquoise--ridge" },
            { "Platform40", "lunar-turquoise--ridge" },
            { "Platform40", "lunar-glass--barricades" }
        };
        /// <summary>
        /// Linear scan of the table, matching the option's ToString text and the cell id exactly;
        /// an option absent from the table never captures.
        /// </summary>
        static bool IsCaptureCase(MM2SpacingOption o, string cell) {
            for (int i = 0; i < CaptureCases.GetLength(0); i++)
                if (CaptureCases[i, 0] == o.ToString() && CaptureCases[i, 1] == cell) return true;
            return false;
        }

        /// <summary>
        /// Update returns early while capturing is set, so no phase advances during the capture.
        /// Waiting for end of frame lets the frame finish rendering before it is read. Errors are
        /// only logged, so a failed capture never fails the row.
        /// </summary>
        IEnumerator Capture(Row row, string stage) {
            capturing = true;
            yield return new WaitForEndOfFrame();
            try {
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                // Example: Platform30 on lunar-turquoise--standard at stage preshot gives
                // 58-Platform30--lunar-turquoise--standard--preshot.png.
                string name = "58-" + row.option + "--" + row.cell + "--" + stage + ".png";
                File.WriteAllBytes(Path.Combine(captureDir, name), tex.EncodeToPNG());
                Destroy(tex);
                row.captures.Add(Path.Combine(captureDir, name));
                Debug.Log("MM2_SPACING58_SMOKE CAPTURE " + Path.Combine(captureDir, name));
            }
            catch (Exception e) {
                Debug.Log("MM2_SPACING58_SMOKE CAPTURE failed " + row.option + " " + row.cell + " " + stage + " " + e.Message);
            }
            capturing = false;
        }

        /// <summary>
        /// Subdirectory of the output directory that receives the PNG frames.
        /// </summary>
        public const string CaptureDir = "spacing58-captures";
        // Guard the summary denominator: a wrong host spacing list must
        // fail, not back-fill.
        public const int ExpectedJobs = 48;

        /// <summary>
        /// Runs once after the first scene loads; the runner object survives later scene loads so
        /// the jobs can span menu and match scenes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach() {
            if (!MM2LaunchArgs.Has(Flag)) {
                return;
            }

            GameObject runner = new GameObject("MM2 spacing58 smoke (opt-in)");
            DontDestroyOnLoad(runner);
            runner.AddComponent<MM2Spacing58Smoke>();
        }

        /// <summary>
        /// One entry per option/cell pair, options in MM2Spacing.Options order and cells in bank
        /// order; job indexes it.
        /// </summary>
        private readonly List<KeyValuePair<MM2SpacingOption, string>> jobs
            = new List<KeyValuePair<MM2SpacingOption, string>>();
        private readonly Report report = new Report();
        /// <summary>
        /// -1 means the matrix has not begun; Update starts it only after 4 seconds of real time.
        /// </summary>
        private int job = -1;
        /// <summary>
        /// -1 means the crew pass has not begun; CrewFlow initialises it on first call.
        /// </summary>
        private int crewJob = -1;
        /// <summary>
        /// 0 starts a match, 1 waits for stability and aims, 4 captures and fires, 2 waits for the
        /// impact and judges.
        /// </summary>
        private int phase;
        /// <summary>
        /// Frames counted in the current phase; only frames where the player can act count in phase
        /// 1.
        /// </summary>
        private int wait;
        /// <summary>
        /// Consecutive frames with the camera unmoved; any movement resets it to 0.
        /// </summary>
        private int stable;
        /// <summary>
        /// Snapshots taken just before Fire, compared after the impact to find terrain removed and
        /// health lost.
        /// </summary>
        private int impactsBefore;
        private int solidBefore;
        private float hpBefore;
        /// <summary>
        /// Real time of the job's start, for the 90 second timeout.
        /// </summary>
        private float jobStart;
        /// <summary>
        /// Reset to -1 each job so the stillness test starts from a fresh comparison.
        /// </summary>
        private float lastSize;
        private Vector3 lastPos;
        /// <summary>
        /// The user's settings before the run, restored by Restore.
        /// </summary>
        private MM2SpacingOption saved;
        private bool savedRight;
        private bool capturing;
        /// <summary>
        /// Each capture is tried at most once per job, even when it fails, so a failing capture
        /// cannot loop.
        /// </summary>
        private bool preTried, postTried;
        /// <summary>
        /// Set by Finish so OnDestroy and OnApplicationQuit do not restore a second time.
        /// </summary>
        private bool finished;
        private string outDir;
        private string captureDir;

        /// <summary>
        /// AutomationLock stays set until Restore releases it. The job list is built here, so
        /// report.total reflects the host's options and banks, not ExpectedJobs.
        /// </summary>
        void Start() {
            AudioListener.volume = 0;
            saved = MM2Spacing.Selected;
            savedRight = MM2Handedness.RightHanded;
            MM2Spacing.AutomationLock = true;

            foreach (MM2SpacingOption o in MM2Spacing.Options)
                foreach (string cell in MM2Spacing.Bank(o))
                    jobs.Add(new KeyValuePair<MM2SpacingOption, string>(o, cell));
            report.total = jobs.Count;
            report.device = SystemInfo.deviceModel + " " + Screen.width + "x" + Screen.height;

            // Output goes to the path after --mm2-capture-output; e.g. args ending in
            // --mm2-capture-output /sdcard/out put frames in /sdcard/out/spacing58-captures. If
            // the flag is missing or last, persistentDataPath is used.
            string[] args = MM2LaunchArgs.All;
            int i = Array.IndexOf(args, "--mm2-capture-output");
            outDir = i >= 0 && i + 1 < args.Length ? args[i + 1] : Application.persistentDataPath;
            captureDir = Path.Combine(outDir, CaptureDir);
            report.captureDir = captureDir;
            // A failure here is only logged; each later capture then fails on its own and logs.
            try { Directory.CreateDirectory(captureDir); }
            catch (Exception e) { Debug.Log("MM2_SPACING58_SMOKE capture dir failed " + e.Message); }
            Debug.Log("MM2_SPACING58_SMOKE START jobs=" + jobs.Count + " expected=" + ExpectedJobs + " captures=" + captureDir);
        }

        /// <summary>
        /// Called every frame; all progress happens here, one phase step per frame at most.
        /// </summary>
        void Update() {
            if (capturing) {
                return;
            }

            MM2Menu menu = FindFirstObjectByType<MM2Menu>();
            if (!menu) {
                return;
            }

            MM2Duel duel = menu.GetComponent<MM2Duel>();
            MM2Scene scene = menu.GetComponent<MM2Scene>();
            // The first job starts only after 4 seconds of real time since startup.
            if (job < 0) {
                if (Time.realtimeSinceStartup < 4f) {
                    return;
                }

                job = 0;
                phase = 0;
            }

            // Once every job is consumed, each frame is handed to the crew pass.
            if (job >= jobs.Count) {
                CrewFlow(menu, scene);
                return;
            }

            MM2SpacingOption option = jobs[job].Key;
            string cell = jobs[job].Value;
            // Row is created in phase 0; later phases continue the last one.
            Row row = phase == 0 ? null : report.rows[report.rows.Count - 1];
            // Any exception below fails the current job and advances to the next.
            try {
                if (phase == 0) {
                    row = new Row { option = option.ToString(), cell = cell };
                    report.rows.Add(row);
                    jobStart = Time.realtimeSinceStartup;
                    preTried = postTried = false;
                    // The spacing and handedness must be set before the match starts so the match
                    // is built with them.
                    MM2Spacing.Selected = option;
                    MM2Handedness.RightHanded = true;
                    if (menu.Current != MM2Menu.Page.Main)
                        menu.OpenMain();

                    // Single-player crew match through Solo's shipping
                    // entry, two carriers a side, on exactly this cell.
                    string arena;
                    MM2TerrainKind terrain;
                    // TrySplit parses the cell id into arena and terrain; the middle output is
                    // discarded.
                    if (!MM2ArenaSuiteProof.TrySplit(cell, out arena, out _, out terrain))
                        throw new Exception("bad cell");
                    menu.OpenOnePlayer();
                    // Stock roster order: the first four available
                    // carriers play, two per side.
                    CarrierKind[] human, computer;
                    if (!Crews(menu, out human, out computer))
                        throw new Exception("fewer than four carriers available");
                    if (!menu.StartCrewMatch(human, computer, arena, terrain))
                        throw new Exception("crew match refused");
                    // The menu reports what it actually started; a mismatch means a different cell
                    // was played and the job fails.
                    if (menu.LastRandomArena != arena || menu.LastRandomTerrain != terrain)
                        throw new Exception("played " + menu.LastRandomArena + "/" + menu.LastRandomTerrain);
                    // Counters reset for the stability wait in phase 1.
                    phase = 1;
                    wait = 0;
                    stable = 0;
                    lastSize = -1f;
                } else if (Time.realtimeSinceStartup - jobStart > 90f) {
                    throw new Exception("timeout phase " + phase);
                } else if (phase == 1) {
                    // These early-return frames do not count toward wait, so the 12 frame minimum
                    // only counts frames where the human can act.
                    if (!scene.Suite || !duel.CanAct || duel.IsComputerTurn)
                        return;

                    // Stability: at least 12 frames in, with the camera
                    // held still for six frames in a row.
                    wait++;
                    Camera sceneCamera = duel.ArenaCamera;
                    // Still means moved less than 1e-5 units (squared 1e-10) and zoom changed less
                    // than 1e-5. If the camera moves on frame 10, frames 11 to 16 must be still,
                    // so the earliest pass is frame 16, not 12.
                    bool still = (sceneCamera.transform.position - lastPos).sqrMagnitude < 1e-10f
                        && Mathf.Abs(sceneCamera.orthographicSize - lastSize) < 1e-5f;
                    stable = still ? stable + 1 : 0;
                    lastPos = sceneCamera.transform.position;
                    lastSize = sceneCamera.orthographicSize;
                    if (wait < 12 || stable < 6)
                        return;

                    // Strict identity: the ACTUAL suite cell must be the
                    // case - never a nearby-but-unplayed arena.
                    row.playedCell = scene.Suite.CellId;
                    if (scene.Suite.CellId != cell)
                        throw new Exception("arena changed to " + scene.Suite.CellId);
                    if (MM2Spacing.Active != option)
                        throw new Exception("applied " + MM2Spacing.Active);
                    // Recorded for the report and PASS line only; not checked.
                    row.k = scene.Suite.Data.playScale;
                    row.cutM = scene.Suite.Data.cutWidth;

                    // No two carriers may overlap inside the body-sized
                    // clearance band.
                    for (int u = 0; u < duel.UnitCount; u++) {
                        for (int v = u + 1; v < duel.UnitCount; v++) {
                            Vector3 a = duel.CarrierPosition(u);
                            Vector3 b = duel.CarrierPosition(v);
                            if (Mathf.Abs(a.y - b.y) < MM2LayeredBody.Clearance
                                && Mathf.Abs(a.x - b.x) < 2f * MM2LayeredBody.HalfWidth + 0.3f - 1e-3f)
                                throw new Exception("carriers overlap");
                        }
                    }

                    // Sweep for a firable angle/strength at this build's
                    // own muzzle under this cell's wind.
                    float pickA, pickS;
                    // FindShot leaves the aim at its last sweep value, so the chosen aim must be
                    // set again afterwards.
                    if (!FindShot(duel, out pickA, out pickS, out row.clearShots))
                        throw new Exception("no clear shot");
                    duel.SetDragAim(pickA, pickS);
                    // Phase numbers are not sequential: 1 goes to 4, then 4 to 2.
                    phase = 4;
                } else if (phase == 4) {
                    // Returns after starting the capture; on a later frame preTried is set, so the
                    // same code falls through to fire.
                    if (IsCaptureCase(option, cell) && !preTried) {
                        preTried = true;
                        StartCoroutine(Capture(row, "preshot"));
                        return;
                    }
                    solidBefore = Solid(scene);
                    impactsBefore = duel.ImpactsResolved;
                    hpBefore = Hp(duel);
                    if (!duel.Fire())
                        throw new Exception("Fire refused");
                    phase = 2;
                    wait = 0;
                } else if (phase == 2) {
                    // Wait for the impact to resolve, the shot to land and
                    // the terrain to settle, for at least 90 frames.
                    wait++;
                    // All four must hold at once: a new impact resolved, no shot in flight, the
                    // duel not settling, and at least 90 frames since Fire.
                    if (duel.ImpactsResolved <= impactsBefore || duel.IsFlying
                        || duel.Phase == "Settling" || wait < 90)
                        return;

                    // Removed counts grid cells occupied before minus after; damage is recorded
                    // but not judged.
                    row.removed = solidBefore - Solid(scene);
                    row.damage = hpBefore - Hp(duel);
                    if (row.removed <= 0)
                        throw new Exception("impact removed no terrain");
                    // Dead carriers are exempt; any living carrier left ungrounded fails the job.
                    for (int i = 0; i < duel.UnitCount; i++)
                        if (duel.Living(i) && !duel.UnitGrounded(i))
                            throw new Exception("carrier " + i + " unsupported after the shot");
                    // After this capture returns, the next frame re-runs phase 2 and recomputes
                    // removed and damage before passing.
                    if (IsCaptureCase(option, cell) && !postTried) {
                        postTried = true;
                        StartCoroutine(Capture(row, "postdestruction"));
                        return;
                    }
                    row.pass = true;
                    report.passed++;
                    Debug.Log("MM2_SPACING58_SMOKE PASS " + option + " " + cell
                        + " cut=" + row.cutM + " k=" + row.k
                        + " removed=" + row.removed + " clearShots=" + row.clearShots);
                    // Back to the main menu so the next job starts from a known page.
                    menu.OpenMain();
                    job++;
                    phase = 0;
                }
            }
            catch (Exception e) {
                // A failure is recorded on the row when one exists for this job.
                if (row != null) {
                    row.failure = e.Message;
                }

                Debug.Log("MM2_SPACING58_SMOKE FAIL " + option + " " + cell + " " + e.Message);
                // A menu error here is swallowed so the job index still advances.
                try { menu.OpenMain(); }
                catch (Exception) { }
                job++;
                phase = 0;
            }
        }

        /// <summary>
        /// Sums health over every unit, both sides, including the dead.
        /// </summary>
        static float Hp(MM2Duel d) {
            float h = 0f;
            for (int i = 0; i < d.UnitCount; i++)
                h += d.Health(i);
            return h;
        }

        /// <summary>
        /// Counts every occupied cell in the suite's full grid, rows times columns checks per call.
        /// </summary>
        static int Solid(MM2Scene s) {
            MM2LayeredTerrain m = s.Suite.Model;
            MM2ArenaSuiteData.Registration r = s.Suite.Data;
            int n = 0;
            // row walks the rows and is passed as the second argument of Occupied, with column as
            // the first.
            for (int row = 0; row < r.rows; row++)
                for (int column = 0; column < r.columns; column++)
                    if (m.Occupied(column, row))
                        n++;
            return n;
        }

        // Sweeps angle 10..80 and strength 0.15..1 through this build's own
        // ballistics and wind. A candidate counts when its path reaches a
        // living enemy's expanded body band before it hits ground or leaves
        // the map. The counted shot nearest to 45 degrees at 0.6 strength
        // wins.
        static bool FindShot(MM2Duel duel, out float angle, out float strength, out int found) {
            // Defaults returned when nothing hits: 45 degrees, 0.6 strength, found 0.
            angle = 45f;
            strength = 0.6f;
            found = 0;
            float best = float.MaxValue;
            int shooter = duel.ActivePlayer;
            Vector2 muzzle = duel.MuzzlePosition;
            float wind = duel.Wind;
            // 36 angles (10, 12, ..., 80) times about 86 strengths; the 1.0001 bound keeps the
            // last step near 1.0 despite float accumulation.
            for (float a = 10f; a <= 80f; a += 2f) {
                for (float s = 0.15f; s <= 1.0001f; s += 0.01f) {
                    // Aiming is the only way to read this build's launch velocity, so the duel's
                    // aim changes as a side effect of the sweep.
                    duel.SetDragAim(a, s);
                    Vector2 velocity = duel.LaunchVelocity;
                    Vector2 prev = muzzle;
                    bool hit = false;
                    // Samples the path every 0.02 seconds for up to 8 seconds, at most 399
                    // samples.
                    for (float t = 0.02f; t < 8f && !hit; t += 0.02f) {
                        Vector2 p = MM2Ballistics.Position(muzzle, velocity, t, wind);
                        // A path that drops below -12 or strays more than 2 units past either map
                        // edge is abandoned without a hit.
                        if (p.y < -12f || p.x < -2f || p.x > duel.LayeredModel.WorldWidth + 2f)
                            break;
                        for (int u = 0; u < duel.UnitCount && !hit; u++) {
                            // Only living carriers on the other side count as targets.
                            if (duel.SideOf(u) == duel.SideOf(shooter) || !duel.Living(u))
                                continue;
                            Vector2 c = duel.CarrierPosition(u);
                            Vector2 low = c + Vector2.up * MM2BodyGeometry.LowerY;
                            Vector2 high = c + Vector2.up * MM2BodyGeometry.UpperY;
                            // Nearest point on the vertical segment from LowerY to UpperY above
                            // the carrier; within ExpandedRadius of it counts as a hit, making a
                            // capsule-shaped target.
                            Vector2 nearest = p.y < low.y ? low : p.y > high.y ? high : new Vector2(c.x, p.y);
                            hit = (p - nearest).sqrMagnitude
                                <= MM2BodyGeometry.ExpandedRadius * MM2BodyGeometry.ExpandedRadius;
                        }
                        float ground;
                        // The hit test runs before the ground sweep, so a sample inside the body
                        // counts even when the segment from the previous sample also crosses
                        // ground.
                        if (hit || duel.SweepGround(prev, p, out ground))
                            break;
                        prev = p;
                    }
                    if (hit) {
                        found++;
                        // Example: 44 degrees at 0.62 scores 1 + 0.4 = 1.4 and beats 46 degrees at
                        // 0.6 scoring 2. Strict less-than keeps the earlier candidate on ties.
                        float score = Mathf.Abs(a - 45f) + Mathf.Abs(s - 0.6f) * 20f;
                        if (score < best) {
                            best = score;
                            angle = a;
                            strength = s;
                        }
                    }
                }
            }
            return found > 0;
        }

        // First four available carriers in roster order: two human, two
        // computer.
        static bool Crews(MM2Menu menu, out CarrierKind[] human, out CarrierKind[] computer) {
            // Roster order decides who plays; only carriers the crew picker reports available are
            // kept.
            List<CarrierKind> open = new List<CarrierKind>();
            foreach (CarrierKind kind in MM2Roster.All)
                if (menu.CrewPicks.Available(kind))
                    open.Add(kind);
            human = null;
            computer = null;
            // With fewer than four available both arrays stay null and false is returned.
            if (open.Count < 4)
                return false;
            human = new CarrierKind[] { open[0], open[1] };
            computer = new CarrierKind[] { open[2], open[3] };
            return true;
        }

        /// <summary>
        /// State of the crew pass, mirroring row, phase and jobStart of the matrix.
        /// </summary>
        private CrewRow crewRow;
        private int crewPhase;
        private float crewStart;

        // Two-tap crew flow through the Solo entry, one case per spacing
        // option. The match starts asynchronously, so the driver polls.
        void CrewFlow(MM2Menu menu, MM2Scene scene) {
            MM2SpacingOption[] opts = MM2Spacing.Options;
            if (crewJob < 0) {
                crewJob = 0;
                crewPhase = 0;
                report.crewTotal = opts.Length;
            }

            // Finish disables this component, so Update and this method stop after it.
            if (crewJob >= opts.Length) {
                Finish();
                return;
            }

            MM2SpacingOption option = opts[crewJob];
            try {
                if (crewPhase == 0) {
                    crewRow = new CrewRow { option = option.ToString() };
                    report.crewRows.Add(crewRow);
                    crewStart = Time.realtimeSinceStartup;
                    MM2Spacing.Selected = option;
                    MM2Handedness.RightHanded = true;
                    if (menu.Current != MM2Menu.Page.Main)
                        menu.OpenMain();

                    // Solo: open it once, pick two carriers, then expect
                    // the auto-commit.
                    menu.OpenOnePlayer();
                    CarrierKind[] human, computer;
                    if (!Crews(menu, out human, out computer))
                        throw new Exception("fewer than four carriers available");
                    // Only the two human picks are tapped; the computer crew is left to the game's
                    // own auto-commit.
                    if (!menu.PickCrew(human[0]) || !menu.PickCrew(human[1]))
                        throw new Exception("crew pick refused");
                    // The advance must be pending right after the second tap; the match itself
                    // starts on a later frame.
                    if (!menu.CrewAdvancePending)
                        throw new Exception("auto-advance not scheduled after two taps");
                    crewPhase = 1;
                } else if (Time.realtimeSinceStartup - crewStart > 30f) {
                    throw new Exception("auto-commit did not start a match");
                } else if (!menu.CrewAdvancePending && menu.Current == MM2Menu.Page.Playing
                    && scene.Suite != null) {
                    // Prove the exact cell: LastRandom* names what the
                    // suite actually loaded, matched through the game's
                    // own bank membership.
                    string cell = MM2TerrainSelection.CellId(
                        menu.LastRandomArena, menu.LastRandomTerrain);
                    crewRow.playedCell = cell;
                    crewRow.inBank = MM2Spacing.Fits(cell, option);
                    if (!crewRow.inBank)
                        throw new Exception(cell + " is not in the " + option + " bank");
                    if (scene.Suite.CellId != cell)
                        throw new Exception("loaded " + scene.Suite.CellId + " not " + cell);
                    if (MM2Spacing.Active != option)
                        throw new Exception("applied " + MM2Spacing.Active);
                    crewRow.pass = true;
                    report.crewPassed++;
                    Debug.Log("MM2_SPACING58_SMOKE CREW PASS " + option + " " + cell);
                    menu.OpenMain();
                    crewJob++;
                    crewPhase = 0;
                }
            }
            catch (Exception e) {
                if (crewRow != null)
                    crewRow.failure = e.Message;
                Debug.Log("MM2_SPACING58_SMOKE CREW FAIL " + option + " " + e.Message);
                try { menu.OpenMain(); }
                catch (Exception) { }
                crewJob++;
                crewPhase = 0;
            }
        }

        /// <summary>
        /// Releases the automation lock and puts back the user's spacing and handedness.
        /// </summary>
        void Restore() {
            MM2Spacing.AutomationLock = false;
            MM2Spacing.Selected = saved;
            MM2Handedness.RightHanded = savedRight;
        }

        /// <summary>
        /// Covers runs cut short, so user settings are not left overwritten.
        /// </summary>
        void OnDestroy() {
            if (!finished) {
                Restore();
            }
        }

        void OnApplicationQuit() {
            if (!finished) {
                Restore();
            }
        }

        /// <summary>
        /// Disabled first so no further frame runs the state machine.
        /// </summary>
        void Finish() {
            enabled = false;
            finished = true;
            Restore();
            // The matrix counts only if the host produced exactly ExpectedJobs pairs.
            bool matrix = report.total == ExpectedJobs;
            try {
                Directory.CreateDirectory(outDir);
                // A write failure is only logged; the END line is still emitted.
                File.WriteAllText(Path.Combine(outDir, "spacing58-smoke.json"),
                    JsonUtility.ToJson(report, true));
            }
            catch (Exception e) {
                Debug.Log("MM2_SPACING58_SMOKE write failed " + e.Message);
            }

            // The shipping path is crewed (two carriers a side): every
            // option must prove its crew flow started a match in its bank.
            bool crew = report.crewTotal == MM2Spacing.Options.Length
                && report.crewPassed == report.crewTotal;
            // PASS needs all three: every job passed, the job count matched, and the crew pass
            // succeeded.
            Debug.Log("MM2_SPACING58_SMOKE_END " + (report.passed == report.total && matrix && crew ? "PASS " : "FAIL ")
                + report.passed + "/" + report.total
                + (matrix ? "" : " (expected " + ExpectedJobs + " jobs)")
                + " crew " + report.crewPassed + "/" + report.crewTotal + " -> " + outDir);
            if (MM2LaunchArgs.Has(ExitFlag))
                Application.Quit();
        }

        /// <summary>
        /// Serialized by JsonUtility as one entry of report rows; public fields become JSON keys.
        /// </summary>
        [Serializable]
        private sealed class Row {
            public string option;
            public string cell;
            public string playedCell;
            public bool pass;
            public float cutM;
            public float k;
            public float damage;
            public int removed;
            public int clearShots;
            /// <summary>
            /// Defaults to empty so passing rows carry an empty failure in the JSON.
            /// </summary>
            public string failure = "";
            /// <summary>
            /// Full paths of frames written for this row; empty for cells outside the capture
            /// table.
            /// </summary>
            public List<string> captures = new List<string>();
        }

        [Serializable]
        private sealed class CrewRow {
            public string option;
            public string playedCell;
            public bool pass;
            public bool inBank;
            public string failure = "";
        }

        /// <summary>
        /// Root of spacing58-smoke.json, filled while the run progresses and written once by
        /// Finish.
        /// </summary>
        [Serializable]
        private sealed class Report {
            public string device;
            public int passed;
            public int total;
            public int crewPassed;
            public int crewTotal;
            public string captureDir;
            public string build = "58";
            public string note = "device smoke (automated, shipping Solo entry + two-tap crew flow), not physical touch evidence";
            /// <summary>
            /// Holds ExpectedJobs, written into the JSON.
            /// </summary>
            public int expected = ExpectedJobs;
            public List<Row> rows = new List<Row>();
            public List<CrewRow> crewRows = new List<CrewRow>();
        }
    }
}
