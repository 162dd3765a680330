/*
 * Runs an opt-in automated proof of ordinary Original play when the launch arguments contain the
 * flag. It attaches a persistent object after scene load, drives the real menu through two crew
 * picks, then starts fixed-crew 2v2 matches on the Uniform30 cell bank and checks layout, muzzle,
 * camera stillness, movement, a searched shot, settling and the computer's reply. The menu, duel
 * and scene references are found once in Run and shared by every step, and Wait reports timeouts
 * through the shared timedOut flag. Each assertion goes through Add into one Report, and per-cell
 * results collect in Row objects whose failures Try records without stopping other cells. Guard
 * flattens the nested coroutines so an exception still reaches Finish, which restores player and
 * screen state, writes RESULT-PROOF65.json and can quit with a pass/fail exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2 {
    /// Build65 ordinary-game/lab proof. QA-only opt-in; it automates a real
    /// menu, shipped gameplay, real firing, lab controls and ordinary returns.
    public sealed class MM2OriginalProof65 : MonoBehaviour {
        /// <summary>
        /// Launch argument that Attach looks for; without it no proof object is created.
        /// </summary>
        public const string Flag = "--mm2-original-proof65";
        /// <summary>
        /// Cell id used for every stage screenshot, for the captures-only match and for the wind
        /// checks; Capture skips all other cells.
        /// </summary>
        const string DefaultCell = "lunar-turquoise--ridge";
        /// <summary>
        /// Adapter between the proof and the game: it pins the proof to the single Baseline61
        /// option with fixed labels, shared scales and zero spacing reduction, so the generic
        /// arithmetic in Job reduces to the Original case.
        /// </summary>
        static class Api {
            /// <summary>
            /// With only one option, Array.IndexOf in Job yields 0 and selects the first expected
            /// scale, 1.0.
            /// </summary>
            public static MM2LabOption[] Options => new[] { MM2LabOption.Baseline61 };
            public static string Label(MM2LabOption o) => "Original";
            public static string Chip => "Original";
            public static float CarrierScale => MM2LayoutLab.BodyScale;
            public static float GeometryScale => MM2BodyGeometry.Scale;
            public static float SpacingReduction(MM2LabOption o) => 0f;
            public static void Open(MM2Menu m) {
                m.OpenMain(); m.OpenOnePlayer();
            }
            /// <summary>
            /// If the cell id cannot be split into arena id and terrain, no match is started and
            /// false is returned. Otherwise the crew match puts Relay and Post against Cargo and
            /// Zip, which is the Relay,Post,Cargo,Zip unit order Job later requires.
            /// </summary>
            public static bool Start(MM2Menu m, MM2LabOption o, string cell) {
                if (!MM2ArenaSuiteProof.TrySplit(cell, out string id, out _, out MM2TerrainKind t)) return false;
            return m.StartCrewMatch(new[] { CarrierKind.Relay, CarrierKind.Post }, new[] { CarrierKind.Cargo, CarrierKind.Zip }, id, t);
            }
            public static bool Switch(MM2Menu m, MM2Duel d, MM2LabOption o) => false;
            public static Vector3 VisibleMuzzle(MM2Duel d) {
                // Use the shipping renderer's exact location, not a hand-built
                // guess, so the local visible fallback is identical to device.
                return UnityEngine.Object.FindFirstObjectByType<MM2Presentation>().CarrierProbeMuzzle(d.ActivePlayer);
            }
        }
        /// <summary>
        /// Runs once after the first scene has loaded; DontDestroyOnLoad keeps the proof object
        /// alive across scene changes so the coroutine started in Start can run to the end.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach() {
            if (MM2LaunchArgs.Has(Flag)) {
                var g = new GameObject("Build65 ordinary proof (opt-in)");
                UnityEngine.Object.DontDestroyOnLoad(g);
                g.AddComponent<MM2OriginalProof65>();
            }
        }
        /// <summary>
        /// Returns the token that follows key in the launch arguments, or fallback when the key is
        /// absent or is the last token. Example: with "--mm2-width 1376" among the arguments,
        /// Arg("--mm2-width", "2622") returns "1376".
        /// </summary>
        static string Arg(string key, string fallback = null) {
            var a = MM2LaunchArgs.All; int i = Array.IndexOf(a, key);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : fallback;
        }
        #region Report
        /// <summary>
        /// One entry per framebuffer screenshot. The offered field is filled when the entry is
        /// constructed, so each capture records the selectable roster names as they are at that
        /// moment.
        /// </summary>
        [Serializable] sealed class MenuCapture {
            public string build = "65";
            public string label;
            public string path;
            public int width;
            public int height;
            public string provenance = "Ordinary runtime framebuffer including actual IMGUI menu; automated navigation, not physical-touch evidence";
            public string[] offered = Array.ConvertAll(MM2Roster.Selectable, k => k.ToString());
        }

        /// <summary>
        /// Per-cell result that Job fills step by step: step holds the last step entered, failure
        /// holds the first failure message, and pass is set only after every step has completed.
        /// </summary>
        [Serializable] sealed class Row {
            public string registrationSha256;
            public string option, label, shownLabel, cell, playedCell;
            public bool pass, clampedMuzzle, firstTurnComputer, bandShot, aiFired, aiTurnAdvanced, groundedAfter;
            public float cameraAspect, baselineSeparationM, expectedSeparationM, hitAreaRatio, maxFlightLift;
            public float scale, d0M, sepM, reduction, mirrorDxM, slotAsymM, feetYAsymM;
            public float cameraOrtho, cameraAimDrift, idleDriftM, initialDragStrength;
            public float muzzleOffsetM, visibleMuzzleErrM, moveM, movesUsed, othersMovedM;
            public float aimAngle, aimStrength, impactErrM, targetDamage, teammateDamage, settleHpLoss;
            public int visualObstaclesAtSpawn;
            public int seed, windLevel, matchId, turn;
            public int target, removedCells, aiShots;
            public Vector3 cameraPosition;
            public Quaternion cameraRotation;
            public Vector2 predicted, impact;
            public string failure = "", step = "";
            public List<float> projectedHeightsPixels = new List<float>();
            public List<Rect> carrierViewportBounds = new List<Rect>();
            public List<string> kinds = new List<string>();
            public List<float> visibleHeights = new List<float>();
            public List<string> captures = new List<string>();
            public List<string> warnings = new List<string>();
        }

        /// <summary>
        /// A single named outcome; Add appends one for every assertion, and Finish adds one more
        /// for each Row.
        /// </summary>
        [Serializable] sealed class Check { public string name, detail; public bool pass; }
        /// <summary>
        /// Top-level JSON result; Add keeps passed and total in step, and Finish replaces
        /// provenance with a text chosen by platform.
        /// </summary>
        [Serializable] sealed class Report {
            public string build = "65";
            public string device;
            public int passed, total;
            public string outDir;
            public string note = "QA opt-in ordinary Original play, automated input, not physical touch evidence";
            public string provenance = Application.isEditor
                ? "Unity gameplay renderer at iPhone aspect (2622x1206), actual build65 shipping geometry/rig/camera; world-only RenderTexture, no IMGUI HUD; NOT physical device"
                : "Runtime framebuffer including HUD. Platform recorded; Mac engine simulation is not iOS device acceptance.";
            public string comparisonReference = "Actual fitted build61 Uniform30 baseline. baselineSeparationM is comparison denominator; d0M is legacy raw-source diagnostic, retained only for pinned Original provenance.";
            public List<Row> rows = new List<Row>();
            public List<Check> checks = new List<Check>();
            public List<MenuCapture> menuCaptures = new List<MenuCapture>();
        }
        #endregion

        /// <summary>
        /// report accumulates everything that is written out at the end. baselines holds each
        /// cell's Uniform30 registration, loaded in Run before that cell's match, and Job uses it
        /// as the reference for both the hash and the separation.
        /// </summary>
        readonly Report report = new Report();
        readonly Dictionary<string, MM2ArenaSuiteData.Registration> baselines =
            new Dictionary<string, MM2ArenaSuiteData.Registration>();
        /// <summary>
        /// menu, duel and scene are found once in Run and shared by every later step; duel and
        /// scene are components on the menu's own object.
        /// </summary>
        MM2Menu menu;
        MM2Duel duel;
        MM2Scene scene;
        /// <summary>
        /// Set by each Wait call: true when the last Wait gave up at its timeout. Callers must read
        /// it straight after the Wait they care about, because the next Wait resets it.
        /// </summary>
        bool timedOut;
        string outDir;
        /// <summary>
        /// Created only in the editor. While it exists the arena camera renders into it, Capture
        /// reads world-only frames from it, and Finish detaches and releases it.
        /// </summary>
        RenderTexture engineRT;
        float savedVolume;
        /// <summary>
        /// savedVolume and savedRight hold player state that Finish restores; capturesOnly selects
        /// the screenshot-only path in Run.
        /// </summary>
        bool savedRight, capturesOnly;
        /// <summary>
        /// Target capture size. Run replaces the defaults from launch arguments, or with the real
        /// screen size on iOS, and Framebuffer checks every screenshot against these values.
        /// </summary>
        int width = 2622, height = 1206;

        void Start() { StartCoroutine(Guard(Run())); }

        /// <summary>
        /// Runs a whole coroutine tree on one Unity coroutine. Nested IEnumerators yielded by Run
        /// are pushed and stepped here directly, and any other yielded value, such as null or
        /// WaitForEndOfFrame, is passed up to Unity. C# cannot yield inside a try that has a catch,
        /// so MoveNext and Current are each wrapped separately; an exception at any depth records
        /// an unhandled failure and still calls Finish, so the result file is written.
        /// </summary>
        IEnumerator Guard(IEnumerator run) {
            var stack = new Stack<IEnumerator>();
            stack.Push(run);
            while (stack.Count > 0) {
                bool has;
                try { has = stack.Peek().MoveNext(); }
                catch (Exception e) { Add("unhandled proof failure", false, e.ToString()); Finish(); yield break; }
                // A finished inner routine is popped, and its caller resumes on the next pass of
                // the loop.
                if (!has) { stack.Pop(); continue; }
                object cur;
                try { cur = stack.Peek().Current; }
                catch (Exception e) { Add("unhandled proof failure", false, e.ToString()); Finish(); yield break; }
                if (cur is IEnumerator inner) stack.Push(inner);
                else yield return cur;
            }
        }

        /// <summary>
        /// Every assertion passes through here, which keeps passed and total in the report
        /// consistent with the log. Each result is logged with the MM2_ORIGINAL_PROOF65 prefix
        /// followed by PASS or FAIL.
        /// </summary>
        void Add(string name, bool ok, string detail = "") {
            report.checks.Add(new Check { name = name, pass = ok, detail = detail });
            report.total++;
            if (ok) report.passed++;
            Debug.Log("MM2_ORIGINAL_PROOF65 " + (ok ? "PASS " : "FAIL ") + name + " " + detail);
        }

        /// <summary>
        /// Fingerprints a registration as the lower-case hex SHA-256 of its JsonUtility JSON text.
        /// Two registrations therefore hash equal when every field JsonUtility serializes matches;
        /// fields it does not serialize play no part.
        /// </summary>
        static string RegistrationHash(MM2ArenaSuiteData.Registration d) {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    JsonUtility.ToJson(d)))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Takes the mean x of the side-0 spawns and the mean x of all other spawns and returns the
        /// absolute difference. Example: side 0 at x 4 and 6 and side 1 at 18 and 20 gives |19 - 5|
        /// = 14. If one side has no spawns, its mean divides by a zero count and the result is NaN
        /// or infinity.
        /// </summary>
        static float Separation(MM2ArenaSuiteData.Registration d) {
            float a = 0, b = 0;
            int left = 0, right = 0;
            foreach (var sp in d.spawns) {
                if (sp.side == 0) { a += sp.x; left++; }
                else { b += sp.x; right++; }
            }
            return Mathf.Abs(b / right - a / left);
        }

        /// <summary>
        /// Main sequence: set up output and the simulated screen, wait for the menu, run
        /// CoreChecks, drive the menu through two crew picks, run Job for each selected cell (or
        /// only capture the default cell), run the wind checks, then return to the main menu and
        /// call Finish. CoreChecks needs the menu to be found first, and each Job relies on the lab
        /// being exited and Uniform30 being forced just before it runs.
        /// </summary>
        IEnumerator Run() {
            // When no capture output argument is given, output goes under the application's
            // persistent data path.
            outDir = Path.Combine(Arg("--mm2-capture-output", Application.persistentDataPath), "original-proof65");
            Directory.CreateDirectory(outDir);
            savedVolume = AudioListener.volume; savedRight = MM2Handedness.RightHanded;
            // Audio is muted for the whole run; Finish restores the saved volume.
            AudioListener.volume = 0f;
            capturesOnly = MM2LaunchArgs.Has("--mm2-captures-only65");
            // int.TryParse writes 0 into width or height when the argument is not a number.
            int.TryParse(Arg("--mm2-width", "2622"), out width);
            int.TryParse(Arg("--mm2-height", "1206"), out height);
            // Off device, the screen, safe area and UI scale are simulated. Width 2622 gets a
            // fixed inset rectangle with scale 3. Other widths get a top inset of 40 pixels and
            // scale 2, both halved for widths 1210 and 1376. Example: width 1376 gives a 20-pixel
            // inset and scale 1.
            if (Application.platform != RuntimePlatform.IPhonePlayer) {
                // Simulated playable safe area and UI scale for each checked aspect.
                float insetScale = (width == 1210 || width == 1376) ? .5f : 1f;
                MM2TouchProfile.Simulate(width, height,
                    width == 2622 ? new Rect(186, 63, 2250, 1143) : new Rect(0, 40 * insetScale, width, height - 40 * insetScale),
                    width == 2622 ? 3f : 2f * insetScale);
                // iPad framing is forced on for every width other than 2622; Finish clears this
                // override by passing null.
                MM2IPadFraming.OverrideForChecks(width != 2622);
                if (!Application.isEditor) Screen.SetResolution(width, height, FullScreenMode.Windowed);
            } else {
                // Real iOS has no desktop resolution change; honour exactly
                // what the platform provides.
                width = Screen.width;
                height = Screen.height;
            }
            // Waits until the menu exists and at least three seconds of real time have passed
            // since startup, for up to sixty seconds.
            yield return Wait(() => (menu = FindFirstObjectByType<MM2Menu>()) != null && Time.realtimeSinceStartup > 3f, 60f);
            // Need throws here; Guard catches the exception, records an unhandled failure and
            // calls Finish.
            Need(menu != null, "menu startup timeout");
            duel = menu.GetComponent<MM2Duel>();
            scene = menu.GetComponent<MM2Scene>();
            report.device = SystemInfo.deviceModel + " / " + Application.platform.ToString()
                + " / " + Screen.width + "x" + Screen.height;
            if (Application.isEditor) {
                // RenderPipeline.Render into an automation RT bypasses IMGUI;
                // this is the editor world-only fallback. iOS captures below
                // copy the real framebuffer with the shipping HUD.
                engineRT = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                engineRT.Create();
                // From this point, in the editor, the arena camera draws only into this texture;
                // Finish sets targetTexture back to null.
                duel.ArenaCamera.targetTexture = engineRT;
            }
            CoreChecks();

            menu.OpenMain();
            yield return CaptureMenu("Main", "main");
            menu.OpenOnePlayer();
            menu.FocusCrew(CarrierKind.Relay);
            yield return Frames(30);
            yield return CaptureMenu("Nine-carrier selection, Relay preview", "nine-carrier-selection");
            // The first pick must both succeed and place Relay in slot 0 of the crew picks.
            Add("Relay ordinary first pick", menu.PickCrew(CarrierKind.Relay) && menu.CrewPicks.Contains(0, CarrierKind.Relay), "");
            yield return CaptureMenu("Relay selected", "relay-selected");
            Add("ordinary second pick", menu.PickCrew(CarrierKind.Post), "");
            // The second pick is expected to start a match by itself; the next check requires the
            // Playing page, the lab off, Uniform30 active and Relay as unit 0.
            yield return Wait(() => menu.Current == MM2Menu.Page.Playing, 60f);
            Add("ordinary automatic selection starts Original",
                menu.Current == MM2Menu.Page.Playing && !MM2LayoutLab.Enabled
                && MM2Spacing.Active == MM2SpacingOption.Uniform30
                && duel.KindOf(0) == CarrierKind.Relay, "");

            // In capture-only mode just the canonical cell is captured;
            // otherwise the fixed crew proof runs on every enabled cell.
            string only = Arg("--mm2-proof65-cell");
            // Each cell starts from a reset state: the lab is exited and Uniform30 forced before
            // the baseline registration is loaded, so the stored baseline is the non-lab control
            // that Job compares against.
            foreach (var cell in MM2Spacing.Bank(MM2SpacingOption.Uniform30)) {
                if (only != null && cell != only) continue;
                MM2LayoutLab.Exit();
                MM2Spacing.SetActiveForTest(MM2SpacingOption.Uniform30);
                baselines[cell] = MM2ArenaSuiteData.Load(cell);
                // In captures-only mode every cell except the default one is skipped once its
                // baseline is loaded. The default cell starts one match, waits for a stable human
                // turn and takes a gameplay screenshot instead of running Job.
                if (capturesOnly) {
                    if (cell != DefaultCell) continue;
                    Api.Open(menu);
                    Need(Api.Start(menu, MM2LabOption.Baseline61, cell), "capture start");
                    yield return StableHuman(60f);
                    if (width != 2622)
                        Add("iPad framing and non-playable foreground active", MM2IPadFraming.IsIPad && scene.Suite.Apron != null, "");
                    yield return CaptureMenu("Ordinary Original gameplay", "gameplay");
                } else {
                    yield return Job(MM2LabOption.Baseline61, cell, true);
                }
            }

            // Wind checks run after all cell jobs and end on the main menu, with the wind
            // preference put back as it was.
            yield return AlwaysWind();
            // Original returns ordinary mode, not a lab preview or unusable crew.
            menu.OpenMain();
            yield return Frames(3);
            // Requires the main page, no layout test open, the lab off and body scale back to
            // exactly 1.
            Add("returns to useful ordinary menu",
                menu.Current == MM2Menu.Page.Main && !menu.LayoutTestOpen
                && !MM2LayoutLab.Enabled && MM2LayoutLab.BodyScale == 1f, "");
            yield return CaptureMenu("Main after proof", "main-return");

            Finish();
        }

        /// <summary>
        /// Checks that a saved wind-off preference has no effect on play. The key is forced to 0
        /// for the duration; the finally block rewrites the old value if one existed and otherwise
        /// deletes the key, then saves. Because Need throws inside the try, the finally block also
        /// runs when one of those checks fails.
        /// </summary>
        IEnumerator AlwaysWind() {
            bool had = PlayerPrefs.HasKey("MoonMail.SolarWind.Enabled");
            int old = PlayerPrefs.GetInt("MoonMail.SolarWind.Enabled", 1);
            try {
                PlayerPrefs.SetInt("MoonMail.SolarWind.Enabled", 0);
                Api.Open(menu);
                Need(Api.Start(menu, MM2LabOption.Baseline61, DefaultCell), "stale preference start");
                yield return StableHuman(60f);
                // The wind level must equal the level MM2SolarWind derives from the match seed for
                // turn 1, not a disabled value.
                Add("stale wind-Off preference ignored", duel.WindLevel == MM2SolarWind.LevelForTurn(duel.Seed, 1), "");
                // Weather must be active while aiming and be the same physical
                // value sampled every 16.666666ms (ulp-stable accumulation).
                duel.SetWindLevel(4); duel.SetDragAim(65, .8f); duel.PointerAimArmed = true;
                // Forecast point i is compared with MM2Ballistics at time (i + 1)/60 s with wind 2
                // × 0.8 = 1.6. The largest distance over all n points must stay below 0.00001, and
                // more than five points are required.
                var predicted = new Vector3[27];
                int n = duel.ForecastOriginalDragArc(predicted, 0f);
                float error = 0f;
                for (int i = 0; i < n; i++)
                    error = Mathf.Max(error, Vector2.Distance(predicted[i],
                        MM2Ballistics.Position(duel.MuzzlePosition, duel.LaunchVelocity,
                            (i + 1) * (1f / 60f), 2f * 0.8f)));
                Add("always-on wind aim agrees", n > 5 && error < 0.00001f, "");
                duel.PointerAimArmed = false;
                Add("always-on wind shot starts", duel.Fire(), "");
                // Exact float equality with 1.6f: the parcel must carry the same wind value used
                // in the forecast comparison above.
                Add("parcel captures ordinary wind", duel.ShotWind == 1.6f, "");
                // Waits for that shot's turn to end, or for the match to finish, before asking for
                // a rematch.
                yield return Wait(() => duel.TurnNumber > 1 || duel.IsFinished, 30f);
                menu.Rematch();
                yield return StableHuman(60f);
                Add("rematch ignores stale wind-Off preference", duel.WindLevel == MM2SolarWind.LevelForTurn(duel.Seed, 1), "");
                menu.OpenMain();
                // Settings must expose no weather control but still returns.
                menu.ToggleSettings();
                yield return CaptureMenu("Settings without weather choices", "settings");
                menu.ToggleSettings();
            } finally {
                if (had) PlayerPrefs.SetInt("MoonMail.SolarWind.Enabled", old);
                else PlayerPrefs.DeleteKey("MoonMail.SolarWind.Enabled");
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Checks that need no match in progress: roster order and portraits, random crew coverage,
        /// rejection of cut kinds, wire encoding, protocol identity, locked spacing selection,
        /// identical geometry for every offered cell, and that normal selection clears the lab. It
        /// leaves the menu on the one-player page.
        /// </summary>
        void CoreChecks() {
            Add("exact nine ordered roster",
                string.Join(",", MM2Roster.Selectable) == "Post,Relay,Cargo,Zip,Tuck,Dot,Coil,Fold,Stamp", "");
            foreach (var k in MM2Roster.Selectable)
                Add("available portrait " + k, MM2Roster.Available(k)
                    && MM2Roster.InspectPreview(MM2Roster.Preview(k)).nonblank, "");
            // The fixed seed 65 makes the 2000 random pairs repeatable; the check needs every pair
            // to be valid and all nine kinds to appear, Relay included.
            var rng = new System.Random(65); var seen = new HashSet<CarrierKind>();
            bool all = true;
            for (int i = 0; i < 2000; i++) {
                var pair = MM2CrewSelection.RandomPair(rng, MM2Roster.Available);
                all &= MM2CrewSelection.ValidCrew(pair);
                foreach (var k in pair) seen.Add(k);
            }
            Add("random crews cover all nine without cuts", all && seen.Count == 9 && seen.Contains(CarrierKind.Relay), "");
            foreach (var k in new[] { CarrierKind.Comet, CarrierKind.Stilt, CarrierKind.Caddy })
                Add("cut rejected " + k, !MM2Roster.Available(k) && !MM2CrewSelection.ValidCrew(new[] { k, CarrierKind.Post }), "");
            // Encodes a Relay/Stamp crew and parses it back; the wire values 1 and 11 must come
            // out in that order.
            var w = MM2OnlineProtocol.Parse(MM2OnlineProtocol.Crew(new[] { CarrierKind.Relay, CarrierKind.Stamp }));
            Add("Relay stable wire round trip", w.crew[0] == 1 && w.crew[1] == 11, "");
            Add("older peers cannot share compatibility identity (retained online66 contract)",
                MM2OnlineProtocol.Build == "moonmail2/spacing66-four/p3"
                && MM2OnlineProtocol.Build != "moonmail2/spacing66-four/p2"
                && MM2OnlineProtocol.Build != "moonmail2/online65-four/p2"
                && MM2OnlineProtocol.Build != "moonmail2/spacing51/p1", "");

            Add("normal launch diagnostics hidden", !MM2LayoutLab.DiagnosticsAvailable, "");
            // Writes a stale comparison value under the spacing preference key, then confirms that
            // both the read and the setter stay on Uniform30. The finally block restores the old
            // value or deletes the key, using hadDiag because GetInt returns 0 when the key is
            // absent.
            int oldDiag = PlayerPrefs.GetInt("mm2.spacing57.v1");
            bool hadDiag = PlayerPrefs.HasKey("mm2.spacing57.v1");
            try {
                PlayerPrefs.SetInt("mm2.spacing57.v1", 6);
                Add("stale persisted comparison cannot alter ordinary game",
                    MM2Spacing.Selected == MM2SpacingOption.Uniform30, "");
                MM2Spacing.Selected = MM2SpacingOption.Platform30;
                Add("normal setter cannot enable comparison", MM2Spacing.Selected == MM2SpacingOption.Uniform30, "");
            } finally {
                if (hadDiag) PlayerPrefs.SetInt("mm2.spacing57.v1", oldDiag); else PlayerPrefs.DeleteKey("mm2.spacing57.v1");
                PlayerPrefs.Save();
            }
            // Each offered pair is an arena id (Key) and a terrain (Value); all twenty pairs must
            // also be online-eligible.
            var pairs = MM2CrewSelection.OfferedCells();
            Add("20 enabled Original cells (13 build66 + 7 build67 pairs)", pairs.Count == 20, "");
            Add("20 online-eligible cells (protocol 3)",
                pairs.FindAll(c => MM2TerrainSelection.OnlineEligible(c.Key, c.Value)).Count == 20, "");
            var ids = new HashSet<string>();
            // For each cell the registration is loaded once with BeginArenaLoad(false) and once
            // with BeginArenaLoad(true), each followed by RevertArenaLoad, and the two hashes must
            // match while Uniform30 is active. The distinct arena ids across all pairs must number
            // six.
            foreach (var p in pairs) {
                ids.Add(p.Key);
                string cell = MM2TerrainSelection.CellId(p.Key, p.Value);
                MM2Spacing.BeginArenaLoad(false, cell);
                string control = RegistrationHash(MM2ArenaSuiteData.Load(cell));
                MM2Spacing.RevertArenaLoad();
                MM2Spacing.BeginArenaLoad(true, cell);
                string ordinary = RegistrationHash(MM2ArenaSuiteData.Load(cell));
                bool same = MM2Spacing.Active == MM2SpacingOption.Uniform30 && control == ordinary;
                MM2Spacing.RevertArenaLoad();
                Add("ordinary/online identical geometry " + cell, same, "");
            }
            Add("six arenas retained", ids.Count == 6, "");
            // Normal selection clears the hidden developer candidate rather than
            // allowing a stale lab pose to alter shipping play.
            MM2LayoutLab.Enter(MM2LabOption.Closer20Plus30, DefaultCell);
            menu.OpenOnePlayer();
            Add("ordinary selection clears lab", !MM2LayoutLab.Enabled
                && MM2LayoutLab.BodyScale == 1f, "");
        }

        /// <summary>
        /// In a batch-mode editor run no screenshot is taken and no framebuffer check is added.
        /// </summary>
        IEnumerator CaptureMenu(string label, string key) {
            if (Application.isEditor && Application.isBatchMode) yield break;
            yield return Framebuffer(label, key);
        }

        /// <summary>
        /// Lets twenty frames pass and waits for the end of the frame so the full frame, HUD
        /// included, is drawn. It then saves the screenshot as 65-&lt;key&gt;.png and checks that
        /// its size equals the target width and height; the texture is destroyed in finally even if
        /// writing fails.
        /// </summary>
        IEnumerator Framebuffer(string label, string key) {
            yield return Frames(20);
            yield return new WaitForEndOfFrame();
            var t = ScreenCapture.CaptureScreenshotAsTexture();
            try {
                string file = "65-" + key + ".png";
                File.WriteAllBytes(Path.Combine(outDir, file), t.EncodeToPNG());
                report.menuCaptures.Add(new MenuCapture {
                    label = label, path = file, width = t.width, height = t.height,
                });
                Add("framebuffer " + label, t.width == width && t.height == height,
                    "expected=" + width + "x" + height + " actual=" + t.width + "x" + t.height);
            } finally { Destroy(t); }
        }

        /// <summary>
        /// Takes stage screenshots for the default cell only. Outside the editor it uses the real
        /// framebuffer, and those files go to the report's menu captures. In the editor it submits
        /// a single-camera render into engineRT, reads it back while engineRT is the active
        /// texture, restores the previous active texture, and adds 65-engine-&lt;stage&gt;.png to
        /// the row.
        /// </summary>
        IEnumerator Capture(Row r, string stage) {
            if (r.cell != DefaultCell) yield break;
            if (!Application.isEditor) {
                yield return Framebuffer("Original " + stage, stage);
                yield break;
            }
            RenderPipeline.SubmitRenderRequest(duel.ArenaCamera,
                new UniversalRenderPipeline.SingleCameraRequest { destination = engineRT });
            var previous = RenderTexture.active;
            RenderTexture.active = engineRT;
            var t = new Texture2D(width, height, TextureFormat.RGB24, false);
            t.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            t.Apply();
            RenderTexture.active = previous;
            string file = "65-engine-" + stage + ".png";
            File.WriteAllBytes(Path.Combine(outDir, file), t.EncodeToPNG());
            Destroy(t);
            r.captures.Add(file);
            yield return null;
        }

        /// <summary>
        /// Single exit point, reached both at the normal end and from Guard after an exception. It
        /// restores the simulation, audio, handedness and camera target, turns each row into a cell
        /// check (a failed row carries its failure text), writes the indented JSON report, and,
        /// outside the editor with the exit flag, quits with code 0 only when every check passed.
        /// </summary>
        void Finish() {
            if (Application.platform != RuntimePlatform.IPhonePlayer) {
                MM2IPadFraming.OverrideForChecks(null);
                MM2TouchProfile.EndSimulation();
            }
            AudioListener.volume = savedVolume;
            MM2Handedness.RightHanded = savedRight;
            if (engineRT) {
                duel.ArenaCamera.targetTexture = null;
                engineRT.Release();
                Destroy(engineRT);
            }
            // Row checks are added last, so total counts both the individual assertions and the
            // cells.
            foreach (var row in report.rows)
                Add("cell " + row.cell, row.pass, row.failure);
            report.outDir = outDir;
            report.provenance = Application.isEditor
                ? "Unity Editor engine gameplay; RenderTexture world captures, no HUD; not device acceptance"
                : Application.platform == RuntimePlatform.IPhonePlayer
                    ? "Opt-in executing iOS runtime framebuffer; automated input, not finger drag"
                    : "Standalone Unity engine at simulated iOS dimensions, safe area and touch profile; includes actual IMGUI; not iOS device acceptance";
            File.WriteAllText(Path.Combine(outDir, "RESULT-PROOF65.json"), JsonUtility.ToJson(report, true));
            Debug.Log("MM2_ORIGINAL_PROOF65_END " + (report.passed == report.total ? "PASS " : "FAIL ")
                + report.passed + "/" + report.total);
            if (!Application.isEditor && MM2LaunchArgs.Has("--mm2-proof65-exit"))
                Application.Quit(report.passed == report.total ? 0 : 1);
        }

        /// <summary>
        /// Runs the assertions of one step. Any exception, including a Need failure, is caught and
        /// stored on the row as "&lt;step&gt;: &lt;message&gt;", and the false result tells Job to
        /// stop that row while the other cells still run.
        /// </summary>
        bool Try(Row r, string step, Action a) {
            r.step = step;
            try { a(); return true; }
            catch (Exception e) {
                r.failure = step + ": " + e.Message;
                Debug.Log("MM2_ORIGINAL_PROOF65 FAIL " + r.option + " " + r.cell + " " + r.failure);
                return false;
            }
        }

        /// <summary>
        /// Proves one full ordinary turn on a cell: start, wait for a stable human turn, check
        /// layout and muzzle, check camera and idle stillness, move, search and fire a shot, check
        /// its impact and the settling, then the computer's turn. Each step ends the row at its
        /// first failure. The row is added to the report before anything can fail, so a failed row
        /// still appears.
        /// </summary>
        IEnumerator Job(MM2LabOption o, string cell, bool fresh) {
            var r = new Row { option = o.ToString(), label = Api.Label(o), cell = cell };
            report.rows.Add(r);
            // Expected body scale for each option index; with the single Baseline61 option the
            // index is 0, so the expected scale is 1.0.
            float expectScale = new float[] { 1.0f, 1.10f, 1.20f, 1.30f, 1.10f, 1.20f, 1.30f
            }[Array.IndexOf(Api.Options, o)];
            // Right-handed controls are forced for the match; Finish restores the saved
            // handedness.
            if (!Try(r, fresh ? "start" : "switch", () => {
                MM2Handedness.RightHanded = true;
                if (fresh) { Api.Open(menu); Need(Api.Start(menu, o, cell), "StartLayoutTest refused"); }
                else { Need(Api.Switch(menu, duel, o), "switch refused"); }
            })) yield break;
            yield return Frames(3);
            // After the first-match AI chip the coroutine supervisor advances
            // Computer turns. Stable human-ready means the separation assertions
            // at layout are genuinely measuring the player's turn, not racing.
            yield return Frames(2);
            // Records whether the computer acted first, then waits up to sixty seconds for a
            // stable human turn; timedOut after StableHuman means that wait failed.
            r.firstTurnComputer = duel.IsComputerTurn;
            yield return StableHuman(60f);
            if (timedOut) {
                r.failure = "no stable human turn (AI first turn did not finish?)";
                yield break;
            }
            Vector2 baseOffset = default;
            if (!Try(r, "layout", () => {
                // The played cell, the registration hash and the lab state must all match the
                // non-lab control; the hash is compared with the baseline loaded in Run for this
                // cell.
                r.playedCell = scene.Suite.CellId;
                Need(r.playedCell == cell, "played " + r.playedCell);
                r.registrationSha256 = RegistrationHash(scene.Suite.Data);
                if (o == MM2LabOption.Baseline61)
                    Need(r.registrationSha256 == RegistrationHash(baselines[cell]),
                        "Original registration differs from non-lab build61 Uniform30 control");
                Need(!MM2LayoutLab.Enabled && !MM2LayoutLab.ActiveForMatch
                    && MM2Spacing.AppliedCell == cell, "ordinary game inherited lab state");
                r.shownLabel = "Original (no lab chip)";
                Need(MM2LayoutLab.Chip == "", "ordinary HUD exposes lab chip");
                // The body scale seen by the layout and by the body geometry must agree to within
                // 1e-5 and must match the expected scale to within 0.005.
                r.scale = Api.CarrierScale;
                Need(Mathf.Abs(Api.GeometryScale - r.scale) < 1e-5f,
                    "body geometry scale " + Api.GeometryScale + " != lab scale " + r.scale);
                Need(Mathf.Abs(r.scale - expectScale) < .005f, "scale " + r.scale + " expected " + expectScale);
                if (expectScale == 1f && o.Equals(Api.Options[0]))
                    Need(MM2Spacing.Active == MM2SpacingOption.Uniform30, "baseline applied " + MM2Spacing.Active);
                // Hit area of a 2D capsule, a circle of radius r plus a 2r-wide rectangle from r
                // up to the upper Y: πr² + 2r(upper - r). The constants are the radius and upper Y
                // that the check below treats as scale 1.0, so the ratio is 1 at that scale; at
                // scale 1.1 both dimensions grow and the ratio is about 1.21.
                float oldArea = (float)(Math.PI * .7117647 * .7117647 + 2 * .7117647 * (1.4882352 - .7117647));
                float newArea = Mathf.PI * MM2BodyGeometry.Radius * MM2BodyGeometry.Radius
                    + 2f * MM2BodyGeometry.Radius * (MM2BodyGeometry.UpperY - MM2BodyGeometry.Radius);
                r.hitAreaRatio = newArea / oldArea;
                Need(Mathf.Abs(MM2BodyGeometry.Radius / .7117647f - expectScale) < 1e-5f &&
                     Mathf.Abs(MM2BodyGeometry.UpperY / 1.4882352f - expectScale) < 1e-5f,
                    "shared capsule dimensions must scale vs 1.0");
                r.seed = duel.Seed; r.windLevel = duel.WindLevel; r.matchId = duel.MatchId;
                r.turn = duel.TurnNumber;
                r.initialDragStrength = duel.DragStrength;
                // Unit kinds must read exactly Relay,Post,Cargo,Zip in unit order, and there must
                // be four units.
                for (int i = 0; i < duel.UnitCount; i++) r.kinds.Add(duel.KindOf(i).ToString());
                Need(string.Join(",", r.kinds) == "Relay,Post,Cargo,Zip", "approved fixed lab crew differs: " + string.Join(",", r.kinds));
                Need(duel.UnitCount == 4, "expected Solo 2v2, units " + duel.UnitCount);
                // Splits carrier x positions by side, swaps the lists if side 0 is the right-hand
                // team, then sorts left ascending and right descending so index 0 is the outer
                // carrier and index 1 the inner one on each side. Example: left 4 and 6, right 20
                // and 18 give centres 5 and 19, separation 14, midpoint 12, and slot asymmetries
                // |8 - 8| and |6 - 6|, both 0.
                var left = new List<float>(); var right = new List<float>();
                for (int i = 0; i < duel.UnitCount; i++) {
                    var p = duel.CarrierPosition(i);
                    if (duel.SideOf(i) == 0) left.Add(p.x); else right.Add(p.x);
                }
                if (left[0] + left[1] > right[0] + right[1]) { var t = left; left = right; right = t; }
                left.Sort(); right.Sort(); right.Reverse();
                float centreA = (left[0] + left[1]) / 2f, centreB = (right[0] + right[1]) / 2f;
                float mid = (centreA + centreB) / 2f;
                float frame = duel.LayeredModel.WorldWidth;
                r.sepM = centreB - centreA; r.d0M = 0f;
                r.baselineSeparationM = Separation(baselines[cell]);
                r.expectedSeparationM = r.baselineSeparationM *
                    (1f - Api.SpacingReduction(o));
                // reduction is the fraction of the baseline separation removed. With zero spacing
                // reduction, the separation must stay within 0.07 of the baseline and the
                // reduction check is skipped. mirrorDxM is how far the midpoint sits from the
                // frame centre, and it and the slot asymmetry must each be at most 0.25.
                r.reduction = 1f - r.sepM / r.baselineSeparationM;
                r.mirrorDxM = Mathf.Abs(mid - frame / 2f);
                for (int i = 0; i < 2; i++)
                    r.slotAsymM = Mathf.Max(r.slotAsymM,
                        Mathf.Abs((mid - left[i]) - (right[i] - mid)));
                float expected = Api.SpacingReduction(o);
                Need(Mathf.Abs(r.sepM - r.expectedSeparationM) <= .07f,
                    "distance must equal displayed Original x " + (1 - expected) + ": "
                    + r.sepM + " vs " + r.expectedSeparationM);
                if (expected > 0) Need(Mathf.Abs(r.reduction - expected) <= .015f,
                    "reduction " + r.reduction.ToString("0.000") + " vs " + expected);
                Need(r.mirrorDxM <= .25f && r.slotAsymM <= .25f,
                    "mirror dx " + r.mirrorDxM + " slot " + r.slotAsymM);
                // For each unit, counts visual cover cells inside the scaled envelope around its
                // position, taking the side from which half of the world the unit stands in. Zero
                // overlaps and ground support are required, and any pair of bodies closer than 1.8
                // × scale - 0.01 horizontally while within 2.2 × scale vertically is rejected.
                var spawnData = scene.Suite.Data;
                var occupancy = MM2ArenaSuiteSpawns.VisualOccupancy(
                    spawnData.columns, spawnData.rows, spawnData.cells, spawnData.visualCells);
                for (int i = 0; i < duel.UnitCount; i++) {
                    var p = duel.CarrierPosition(i);
                    int side = p.x < spawnData.WorldWidth * .5f ? 0 : 1;
                    int overlaps = MM2ArenaSuiteSpawns.VisualObstacles(duel.LayeredModel,
                        occupancy, p.x, p.y, side, 2.45f, 1.65f, null, r.scale);
                    r.visualObstaclesAtSpawn += overlaps;
                    Need(overlaps == 0, "unit " + i + " overlaps " + overlaps + " cover cells in scaled visual/launcher envelope");
                    Need(duel.UnitGrounded(i), "unit " + i + " unsupported at spawn");
                    for (int i2 = i + 1; i2 < duel.UnitCount; i2++) {
                        var p2 = duel.CarrierPosition(i2);
                        if (Mathf.Abs(p.y - p2.y) < 2.2f * r.scale &&
                            Mathf.Abs(p.x - p2.x) < 1.8f * r.scale - .01f)
                            throw new Exception("bodies " + i + "/" + i2 + " overlap at scale " + r.scale);
                    }
                    r.visibleHeights.Add(VisibleHeight(duel.CarrierObject(i)));
                }
                // The camera pose is recorded for the report; the 45-degree, 0.6 aim set last is
                // the pose the muzzle step measures two frames later.
                var cam = duel.ArenaCamera;
                r.cameraPosition = cam.transform.position;
                r.cameraAspect = cam.aspect;
                r.cameraRotation = cam.transform.rotation;
                r.cameraOrtho = cam.orthographicSize;
                duel.SetDragAim(45f, .6f);
            })) yield break;
            yield return Frames(2);
            // Projects each carrier's actual mesh into viewport space and requires the whole
            // rectangle to lie within 0..1, so no carrier is clipped; the projected height in
            // pixels is stored for the report.
            if (!Try(r, "muzzle", () => {
                for (int i = 0; i < duel.UnitCount; i++) {
                    var vr = ProjectedBounds(duel.CarrierObject(i), duel.ArenaCamera);
                    r.carrierViewportBounds.Add(vr);
                    r.projectedHeightsPixels.Add(vr.height * duel.ArenaCamera.pixelHeight);
                    Need(vr.xMin >= 0 && vr.xMax <= 1 && vr.yMin >= 0 && vr.yMax <= 1,
                        "carrier " + i + " clipped: " + vr);
                }
                var muzzle = duel.MuzzlePosition;
                var root = duel.CarrierPosition(duel.ActivePlayer);
                baseOffset = muzzle - root;
                r.muzzleOffsetM = baseOffset.magnitude;
                // Expected muzzle reach at 45 degrees is scale × |(1 + 1.25 cos45, 1.10 + 1.25
                // sin45)|. At scale 1 that is |(1.884, 1.984)| ≈ 2.736 m, so an offset below about
                // 2.681 m (98 %) counts as clamped. Otherwise the reach must be within 0.05 m and
                // the drawn tip within 0.2 m, both multiplied by the scale.
                float need = r.scale * new Vector2(1f + 1.25f * Mathf.Cos(Mathf.Deg2Rad * 45f),
                    1.10f + 1.25f * Mathf.Sin(Mathf.Deg2Rad * 45f)).magnitude;
                var visible = Api.VisibleMuzzle(duel);
                r.visibleMuzzleErrM = Vector2.Distance(visible, muzzle);
                // A terrain-clamped muzzle at 45 deg cannot be compared with
                // the drawn barrel, so it is recorded as a warning only.
                if (r.muzzleOffsetM < .98f * need) {
                    r.clampedMuzzle = true;
                    r.warnings.Add("muzzle terrain-clamped at 45 deg (" + r.muzzleOffsetM.ToString("0.00") + " < "
                        + need.ToString("0.00")
                        + "): visible/physical and ratio checks not meaningful; "
                        + "visible-tip error " + r.visibleMuzzleErrM.ToString("0.00") + " m "
                        + "(ClampLayeredMuzzle clamps along body-centre->muzzle, not the barrel ray, so the drawn barrel can disagree)");
                } else {
                    Need(Mathf.Abs(r.muzzleOffsetM - need) <= .05f * r.scale,
                        "physical muzzle reach " + r.muzzleOffsetM.ToString("0.000") + " expected " + need.ToString("0.000"));
                    Need(r.visibleMuzzleErrM <= .2f * r.scale, "visible muzzle " + r.visibleMuzzleErrM.ToString("0.000") + " m from physical");
                }
                // Whether or not the muzzle was clamped, it may not lie inside terrain.
                Need(!duel.LayeredModel.Contains(muzzle.x, muzzle.y), "muzzle inside terrain");
            })) yield break;
            yield return Capture(r, "preshot");

            // Camera stillness is checked across twenty aim samples, then idle drift.
            var idle0 = Positions();
            var cam0 = duel.ArenaCamera.transform.position; float o0 = duel.ArenaCamera.orthographicSize;
            for (int i = 0; i < 20; i++) { duel.SetDragAim(15 + 3 * i, .2f + .04f * i); yield return null;
                r.cameraAimDrift = Mathf.Max(r.cameraAimDrift,
                    (duel.ArenaCamera.transform.position - cam0).magnitude + Mathf.Abs(duel.ArenaCamera.orthographicSize - o0)); }
            yield return Frames(40);
            r.idleDriftM = MaxDelta(idle0, Positions());
            if (!Try(r, "camera/idle", () => {
                Need(r.cameraAimDrift < .001f, "camera moved while aiming " + r.cameraAimDrift);
                Need(r.idleDriftM < .001f, "idle drift " + r.idleDriftM);
            })) yield break;

            // Moves the active carrier toward negative x for side 0 and toward positive x
            // otherwise, ten frames of 0.05 each. The step passes if the mover travelled more than
            // 0.1 m or spent more than 0.1 moves, no other carrier moved, and the mover is still
            // grounded.
            int active = duel.ActivePlayer;
            var before = Positions();
            float moves0 = duel.MovesRemaining;
            float dir = duel.SideOf(active) == 0 ? -1f : 1f;
            for (int i = 0; i < 10; i++) { duel.MoveActive(dir * .05f); yield return null; }
            yield return Frames(20);
            if (!Try(r, "move", () => {
                var after = Positions();
                r.moveM = Mathf.Abs(after[active].x - before[active].x);
                r.movesUsed = moves0 - duel.MovesRemaining;
                r.othersMovedM = MaxDelta(before, after, active);
                Need(r.moveM > .1f || r.movesUsed > .1f, "manual move had no effect " + r.moveM);
                Need(r.othersMovedM < .001f, "other carriers moved " + r.othersMovedM);
                Need(duel.UnitGrounded(active), "mover unsupported");
            })) yield break;

            // Fire the first usable 2-degree aim at a living opponent.
            float[] hp0 = default; int solid0 = default, impacts0 = default, shots0 = default;
            // The chosen aim is set again after FindShot because the search can leave a different
            // trial aim set. Health, solid cell count, impact count and shot count are taken just
            // before Fire so the shot's effects can be measured.
            if (!Try(r, "aim", () => {
                Need(FindShot(r.scale, out r.aimAngle, out r.aimStrength, out r.target,
                    out r.predicted, out r.bandShot), "no clear shot to an opponent");
                if (r.scale > 1f && !r.bandShot) r.warnings.Add("no shot found that only the scaled capsule explains; hitbox scale proven only by contact point");
                duel.SetDragAim(r.aimAngle, r.aimStrength);
                hp0 = Hp(); solid0 = Solid(); impacts0 = duel.ImpactsResolved; shots0 = duel.ShotsFired;
                Need(duel.Fire(), "Fire refused");
            })) yield break;
            // While waiting, maxFlightLift tracks camera movement along the camera's own up axis
            // divided by twice the starting orthographic size, that is, as a fraction of view
            // height. The wait ends on a newly resolved impact or once flight is over.
            yield return Wait(() => {
                r.maxFlightLift = Mathf.Max(r.maxFlightLift, Vector3.Dot(
                    duel.ArenaCamera.transform.position - cam0, duel.ArenaCamera.transform.up) / (2f * o0));
                return duel.ImpactsResolved > impacts0 || (!duel.IsFlying && duel.Phase != "Flight");
            }, 15f);
            float[] hpImpact = Hp();
            if (!Try(r, "impact", () => {
                Need(r.maxFlightLift <= .201f, "flight lift exceeded 20%: " + r.maxFlightLift);
                // Exactly one new impact is required, lying within 0.3 m of the contact FindShot
                // predicted. The target must lose at least 33.9 HP, and no teammate of the shooter
                // may lose any.
                Need(!timedOut && duel.ImpactsResolved == impacts0 + 1, "shot did not resolve an impact (missed?)");
                r.impact = duel.LastImpact;
                r.impactErrM = Vector2.Distance(r.impact, r.predicted);
                // The tested prediction shares the shipping projectile step/gravity/wind.
                Need(r.impactErrM <= .3f, "impact " + r.impact + " vs predicted " + r.predicted
                    + " (origin or hit shape differs from the specified scaled body)");
                r.targetDamage = hp0[r.target] - hpImpact[r.target];
                Need(r.targetDamage >= 33.9f, "target took " + r.targetDamage + " (not a direct hit)");
                for (int i = 0; i < duel.UnitCount; i++) {
                    if (i == active || duel.SideOf(i) != duel.SideOf(active)) continue;
                    r.teammateDamage = Mathf.Max(r.teammateDamage, hp0[i] - hpImpact[i]);
                }
                Need(r.teammateDamage <= 0f, "teammate damaged " + r.teammateDamage);
            })) yield break;
            // Once the world is idle and thirty more frames have passed, no HP may have been lost
            // during settling, the shot must have removed solid cells, and every living carrier
            // must be grounded.
            yield return Wait(() => Idle, 20f);
            yield return Frames(30);
            if (!Try(r, "settle", () => {
                Need(!timedOut, "settle timeout");
                float[] hp = Hp();
                for (int i = 0; i < hp.Length; i++) r.settleHpLoss = Mathf.Max(r.settleHpLoss, hpImpact[i] - hp[i]);
                Need(r.settleHpLoss <= 0f, "hp lost while settling (fall damage?) " + r.settleHpLoss);
                r.removedCells = solid0 - Solid();
                Need(r.removedCells > 0, "impact carved no terrain");
                r.groundedAfter = true;
                for (int i = 0; i < duel.UnitCount; i++)
                    if (duel.Living(i) && !duel.UnitGrounded(i)) r.groundedAfter = false;
                Need(r.groundedAfter, "living carrier unsupported after settle");
            })) yield break;
            yield return Capture(r, "postdestruction");

            // The human shot ends turn r.turn, so the computer's reply counts once ShotsFired
            // exceeds shots0 + 1 and the turn number has passed r.turn + 1. If the human shot
            // ended the match, both AI flags are set true with a warning. Otherwise the code waits
            // for the computer turn, its shot, and then an idle human turn with a higher turn
            // number.
            int turnAfterHuman = r.turn + 1, shotsHuman = shots0 + 1;
            if (duel.ShotsFired <= shotsHuman) yield return Wait(() => duel.IsComputerTurn || duel.IsFinished, 10f);
            if (!duel.IsFinished) {
                yield return Wait(() => duel.ShotsFired > shotsHuman || duel.IsFinished, 40f);
                r.aiFired = duel.ShotsFired > shotsHuman; r.aiShots = duel.ShotsFired - shotsHuman;
                yield return Wait(() => duel.IsFinished || (Idle && duel.TurnNumber > turnAfterHuman && !duel.IsComputerTurn), 40f);
                r.aiTurnAdvanced = duel.IsFinished || duel.TurnNumber > turnAfterHuman;
            } else { r.aiFired = r.aiTurnAdvanced = true; r.warnings.Add("match finished on the human shot"); }
            if (!Try(r, "ai", () => {
                Need(r.aiFired, "computer never fired");
                Need(r.aiTurnAdvanced, "turn did not return after the computer shot");
            })) yield break;
            // A row passes only when it reaches this point.
            r.pass = true; r.step = "done";
            Debug.Log("MM2_ORIGINAL_PROOF65 ROW PASS " + r.option + " " + r.cell
                + " s=" + r.scale + " red=" + r.reduction.ToString("0.000") + " impactErr=" + r.impactErrM.ToString("0.00") + " band=" + r.bandShot);
        }

        #region Shared probes
        /// <summary>
        /// Assertion helper that throws with the message; Try stores that message on the row, or
        /// Guard records it as an unhandled failure.
        /// </summary>
        static void Need(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Checks done once before each frame, so a condition that is already true returns at once.
        /// Uses real time, so the time scale does not affect the timeout. On timeout it sets
        /// timedOut and ends without throwing.
        /// </summary>
        IEnumerator Wait(Func<bool> done, float timeout) {
            timedOut = false;
            float t0 = Time.realtimeSinceStartup;
            while (!done()) {
                if (Time.realtimeSinceStartup - t0 > timeout) { timedOut = true; yield break; }
                yield return null;
            }
        }

        /// <summary>
        /// Yields n empty frames; an n of 0 or less returns immediately.
        /// </summary>
        static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }

        /// <summary>
        /// The human can act: a suite exists, the duel accepts input, it is not the computer's
        /// turn, and nothing is flying or settling.
        /// </summary>
        bool HumanReady => scene.Suite != null && duel.CanAct
            && !duel.IsComputerTurn && !duel.IsFlying && duel.Phase != "Settling";

        bool Idle => !duel.IsFlying && duel.Phase != "Settling";

        // Camera ease plus a human-ready turn supervisor; twelve frames with
        // six identical camera frames reject a still-running coroutine chain.
        IEnumerator StableHuman(float timeout) {
            // Only frames where HumanReady holds are counted; a frame that is not ready resets the
            // stable run but not the frame count. The first ready frame is compared with an
            // infinite position, so it never counts as stable. Example: if the camera stops moving
            // from the seventh ready frame on, stable reaches 6 on the twelfth frame.
            Vector3 lastPosition = Vector3.positiveInfinity; float lastSize = -1f;
            int stable = 0, frames = 0;
            yield return Wait(() => {
                if (!HumanReady) { stable = 0; return false; }
                var c = duel.ArenaCamera;
                bool same = (c.transform.position - lastPosition).sqrMagnitude < 1e-10f
                    && Mathf.Abs(c.orthographicSize - lastSize) < 1e-5f;
                stable = same ? stable + 1 : 0;
                lastPosition = c.transform.position; lastSize = c.orthographicSize; frames++;
                return frames >= 12 && stable >= 6;
            }, timeout);
        }

        /// <summary>
        /// Counts occupied terrain cells over the whole grid; the difference before and after a
        /// shot is the number of cells carved.
        /// </summary>
        int Solid() {
            var m = scene.Suite.Model; var d = scene.Suite.Data; int n = 0;
            for (int y = 0; y < d.rows; y++) for (int x = 0; x < d.columns; x++)
                if (m.Occupied(x, y)) n++;
            return n;
        }

        float[] Hp() {
            var hp = new float[duel.UnitCount];
            for (int i = 0; i < hp.Length; i++) hp[i] = duel.Health(i);
            return hp;
        }

        Vector3[] Positions() {
            var p = new Vector3[duel.UnitCount];
            for (int i = 0; i < p.Length; i++) p[i] = duel.CarrierPosition(i);
            return p;
        }

        /// <summary>
        /// Largest change in position between matching entries, leaving out index skip; both arrays
        /// are expected to have the same length, as Positions provides.
        /// </summary>
        static float MaxDelta(Vector3[] a, Vector3[] b, int skip = -1) {
            float m = 0f;
            for (int i = 0; i < a.Length; i++)
                if (i != skip) m = Mathf.Max(m, (a[i] - b[i]).magnitude);
            return m;
        }

        /// <summary>
        /// World-space height of the union of the enabled renderer bounds, ignoring particle and
        /// line renderers; returns 0 for a null object or when no renderer counts.
        /// </summary>
        static float VisibleHeight(GameObject g) {
            if (g == null) return 0f;
            bool any = false; Bounds bounds = default;
            foreach (var r in g.GetComponentsInChildren<Renderer>()) {
                if (!r.enabled || r is ParticleSystemRenderer || r is LineRenderer) continue;
                if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds);
            }
            return any ? bounds.size.y : 0f;
        }

        static Rect ProjectedBounds(GameObject g, Camera cam) {
            // Builds the viewport rectangle from every vertex of the visible meshes. Skinned
            // meshes are baked into a temporary mesh in their current pose and destroyed
            // afterwards. Disabled, hidden, shadow-only, particle and line renderers are skipped.
            // Throws if a mesh is not readable on the CPU or if no vertex was projected.
            var min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            int vertices = 0;
            // Project the rendered mesh itself, including skinned mesh bind
            // geometry. A default primitive has eight corners and cannot see how
            // far outstretched arms would project past the safe apron.
            foreach (var r in g.GetComponentsInChildren<Renderer>()) {
                if (!r.enabled || r.forceRenderingOff || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly ||
                    r is ParticleSystemRenderer || r is LineRenderer) continue;
                var skinned = r as SkinnedMeshRenderer;
                var filter = r.GetComponent<MeshFilter>();
                var shared = skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
                if (shared == null || shared.vertexCount == 0) continue;
                Mesh baked = null;
                try {
                    if (skinned != null) {
                        baked = new Mesh();
                        skinned.BakeMesh(baked);
                        shared = baked;
                    }
                    Need(shared.isReadable, "actual projection mesh not readable: " + shared.name);
                    foreach (var local in shared.vertices) {
                        Vector3 v = cam.WorldToViewportPoint(r.transform.TransformPoint(local));
                        min = Vector2.Min(min, new Vector2(v.x, v.y));
                        max = Vector2.Max(max, new Vector2(v.x, v.y));
                        vertices++;
                    }
                } finally { if (baked != null) Destroy(baked); }
            }
            Need(vertices > 0, "no actual carrier geometry for projection");
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Distance from p to segment a-b: t is p's projection onto the segment clamped to 0..1,
        /// and the denominator is floored at 1e-6 so a zero-length segment measures the distance to
        /// a.
        /// </summary>
        static float SegDist(Vector2 p, Vector2 a, Vector2 b) {
            Vector2 v = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, v) / Mathf.Max(1e-6f, v.sqrMagnitude));
            return (p - (a + v * t)).magnitude;
        }

        /// <summary>
        /// Distance from p to the body's core segment, which runs from BaseRadius × s to BaseUpperY
        /// × s above the feet. The radius output is the scaled radius plus projectile padding, so a
        /// hit is a distance no greater than that radius.
        /// </summary>
        static float CapsuleDist(Vector2 p, Vector2 feet, float s, out float radius) {
            // The kind-independent dimensions defined in MM2BodyGeometry.
            radius = MM2BodyGeometry.BaseRadius * s + MM2BodyGeometry.ProjectilePadding;
            return SegDist(p, feet + Vector2.up * MM2BodyGeometry.BaseRadius * s,
                feet + Vector2.up * MM2BodyGeometry.BaseUpperY * s);
        }

        // Brute force over the same explicit roots/physics the game uses.
        bool FindShot(float s, out float angle, out float strength, out int target,
            out Vector2 contact, out bool band) {
            // Scans angles in the order 45, 43, 47, 41, 49 and so on out to 13 and 77; 11 falls
            // below 12 and is skipped. For each angle, strengths run from 0.2 to 1.0 in 0.02
            // steps. Each trajectory is sampled every 1/200 s for up to 8 s until it leaves the
            // world margins or sweeps into ground, and the first living opponent whose capsule it
            // reaches is the hit.
            angle = 45f; strength = .6f; target = -1; contact = default; band = false;
            int me = duel.ActivePlayer; int n = duel.UnitCount;
            var root = new Vector2[n]; var ok = new bool[n];
            for (int i = 0; i < n; i++) {
                root[i] = duel.CarrierPosition(i);
                ok[i] = i != me && duel.Living(i) && duel.SideOf(i) != duel.SideOf(me);
            }
            float frame = duel.LayeredModel.WorldWidth;
            bool found = false;
            for (int li = 0; li <= 33; li++) {
                float off = ((li & 1) == 0 ? 1f : -1f) * 2f * ((li + 1) / 2);
                float a = 45f + off; if (a < 12f || a > 78f) continue;
                for (float p = .2f; p <= 1.0001f; p += .02f) {
                    duel.SetDragAim(a, p);
                    Vector2 muzzle = duel.MuzzlePosition, v = duel.LaunchVelocity;
                    Vector2 prev = muzzle; float wind = duel.Wind; int hit = -1; Vector2 impact = default;
                    for (float t = 1f / 200f; t < 8f && hit < 0; t += 1f / 200f) {
                        Vector2 q = MM2Ballistics.Position(muzzle, v, t, wind);
                        if (q.y < -12f || q.x < -2 || q.x > frame + 2 ||
                            duel.SweepGround(prev, q, out _)) break;
                        for (int i = 0; i < n && hit < 0; i++) {
                            if (!ok[i]) continue;
                            if (CapsuleDist(q, root[i], s, out var scaledRadius) <= scaledRadius) { hit = i; impact = q; }
                        }
                        prev = q;
                    }
                    // At scale up to 1.01 the first hit is returned. Above that, the first hit
                    // lying more than 0.15 outside the unscaled capsule is returned with band set;
                    // failing that, the first hit found is kept with band false, and found reports
                    // whether any hit existed.
                    if (hit < 0) continue;
                    // A contact more than .15 beyond the unscaled capsule is
                    // explained only by the scaled one.
                    bool wide = s > 1.01f && CapsuleDist(impact, root[hit], 1f, out var unitRadius) > unitRadius + .15f;
                    if (s <= 1.01f || wide) { angle = a; strength = p; target = hit;
                        contact = impact; band = wide; return true; }
                    if (!found) { found = true; angle = a; strength = p; target = hit; contact = impact; band = false; }
                }
            }
            return found;
        }
        #endregion
    }
}
