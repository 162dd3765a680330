/*
 * Runs an on-device end-to-end check of the offered terrain cells. For each cell it starts a local
 * four-unit match and verifies the spawns. It then fires a searched terrain shot and a searched
 * direct hit, rematches, and checks that spawns and terrain come back unchanged. Run walks the
 * cells in order under Guard, which steps the nested coroutines itself and turns any thrown
 * assertion into a recorded error followed by Finish. Each cell appends a Row to the shared
 * Report, and the report is rewritten to disk after every cell. Audio volume and handedness are
 * overridden for the run and restored in Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Opt-in hardware proof. It is attached only by its flag.</summary>
    public sealed class MM2TerrainProof67 : MonoBehaviour
    {
        /// <summary>
        /// One record per cell: the flags say which checks passed, and the numbers keep the chosen
        /// aims, impacts, damage and hashes behind them.
        /// </summary>
        [Serializable] sealed class Row
        {
            public string cell;
            public bool build67;
            public bool pass;
            public string error = "";
            public bool grounded;
            public bool inView;
            public bool terrainShot;
            public bool directHit;
            public bool turnAdvanced;
            public bool rematchSpawns;
            public bool rematchTerrain;
            public string[] crew;
            public Vector3[] spawn;
            public float teammateLeft;
            public float teammateRight;
            public float shot1Angle;
            public float shot1Strength;
            public float shot1TargetError;
            public float shot2Angle;
            public float shot2Strength;
            public float targetDamage;
            public float mateDamage;
            public Vector2 shot1Impact;
            public Vector2 shot2Impact;
            public float[] shot1Splash;
            public int removedCells;
            public int turnAfterShot1;
            public int turnAfterShot2;
            public int detachedPieces;
            public string backgroundSource;
            public string terrainHashIntact;
            public string terrainHashAfter;
            public string terrainHashRematch;
            public List<string> captures = new List<string>();
        }

        /// <summary>
        /// Serialized with JsonUtility; complete and passed are only set by Finish.
        /// </summary>
        [Serializable] sealed class Report
        {
            public string build = MM2OnlineProtocol.Build;
            public string candidate = "moonmail2-terrain-candidate-20261116";
            public string platform;
            public bool complete;
            public bool passed;
            public string error = "";
            public int width;
            public int height;
            public int cells;
            public List<Row> rows = new List<Row>();
        }

        MM2Menu menu;
        MM2Duel duel;
        Report report = new Report();
        string root;
        int width, height;
        float savedVolume;
        bool savedRight;
        /// <summary>
        /// Set by FindDirectShot and read by Cell immediately afterwards, so no other search may
        /// run between the two.
        /// </summary>
        int hitUnit;

        /// <summary>
        /// Returns the token after key, or fallback when the key is absent or is the last token;
        /// "--mm2-width 1920" yields "1920".
        /// </summary>
        static string Arg(string key, string fallback = null)
        {
            string[] args = MM2LaunchArgs.All;
            int index = Array.IndexOf(args, key);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }

        /// <summary>
        /// Runs once after the first scene loads and creates nothing without the flag.
        /// DontDestroyOnLoad keeps the proof alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach()
        {
            if (!MM2LaunchArgs.Has("--mm2-terrain-proof67")) return;
            GameObject host = new GameObject("Terrain67 opt-in proof");
            DontDestroyOnLoad(host);
            host.AddComponent<MM2TerrainProof67>();
        }

        void Start() { StartCoroutine(Guard(Run())); }

        /// <summary>
        /// A yielded IEnumerator is pushed and stepped here rather than handed to Unity, while null
        /// and WaitForEndOfFrame pass through to Unity. An exhausted enumerator is popped so its
        /// parent resumes. Because every MoveNext runs inside the try, an exception at any nesting
        /// depth is caught.
        /// </summary>
        System.Collections.IEnumerator Guard(System.Collections.IEnumerator run)
        {
            // Never rethrow: a failed assert is recorded in the report and
            // finishes the run.
            var stack = new Stack<System.Collections.IEnumerator>();
            stack.Push(run);
            while (stack.Count > 0)
            {
                object current = null;
                bool advanced = false;
                Exception error = null;
                try { advanced = stack.Peek().MoveNext(); if (advanced) current = stack.Peek().Current; }
                catch (Exception e) { error = e; }
                // Any exception, including a failed Need or a Wait timeout, ends the whole run.
                // Its text goes into the report and Finish saves, restores settings and may quit.
                if (error != null)
                {
                    report.error = error.ToString();
                    Finish();
                    yield break;
                }
                if (!advanced) { stack.Pop(); continue; }
                if (current is System.Collections.IEnumerator child)
                {
                    stack.Push(child);
                }
                else
                {
                    yield return current;
                }
            }
        }

        /// <summary>
        /// The assertion used throughout: a false condition throws, and Guard records the message
        /// as the run's error.
        /// </summary>
        static void Need(bool ok, string s) { if (!ok) throw new Exception(s); }

        /// <summary>
        /// Polls once per frame against real time, so timeScale does not stretch the timeout;
        /// running past it throws through Need.
        /// </summary>
        IEnumerator Wait(Func<bool> f, float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (!f()) { Need(Time.realtimeSinceStartup < end, "Runtime wait timeout"); yield return null; }
        }

        static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
        static IEnumerator Seconds(float s) { float end = Time.realtimeSinceStartup + s; while (Time.realtimeSinceStartup < end) yield return null; }
        Vector3[] Positions() { var p = new Vector3[4]; for (int i = 0; i < 4; i++) p[i] = duel.CarrierPosition(i); return p; }
        string Hash() { return MM2ArenaSuiteProof.Hash(duel.LayeredModel); }
        /// <summary>
        /// Counts occupied layered-terrain cells; the difference before and after shot 1 gives
        /// removedCells.
        /// </summary>
        int Solid()
        {
            int n = 0; var m = duel.LayeredModel;
            for (int y = 0; y < m.Rows; y++) for (int x = 0; x < m.Columns; x++) if (m.Occupied(x, y)) n++;
            return n;
        }

        /// <summary>
        /// Screenshots are taken only for paired build67 cells plus one named reference cell; for
        /// the rest, Capture returns at once.
        /// </summary>
        bool Captured(Row row) { return row.build67 || row.cell == "lunar-turquoise--standard"; }

        IEnumerator Capture(Row row, string suffix)
        {
            if (!Captured(row)) yield break;
            // Waiting for the end of the frame means the grabbed framebuffer holds the fully
            // rendered frame.
            yield return new WaitForEndOfFrame();
            Texture2D image = UnityEngine.ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                // A capture whose size differs from the requested resolution fails the run. The
                // finally block still destroys the texture.
                Need(image.width == width && image.height == height,
                    "Framebuffer clamped: " + image.width + "x" + image.height);
                string file = row.cell + "-" + suffix + ".png";
                File.WriteAllBytes(Path.Combine(root, file), image.EncodeToPNG());
                row.captures.Add(file);
            }
            finally { Destroy(image); }
        }

        IEnumerator Run()
        {
            // Output goes under --mm2-capture-output, or under persistentDataPath without it. The
            // resolution defaults to 2622 by 1206.
            root = Path.Combine(Arg("--mm2-capture-output",
                Application.persistentDataPath), "terrain-proof67");
            Directory.CreateDirectory(root);
            width = int.Parse(Arg("--mm2-width", "2622"));
            height = int.Parse(Arg("--mm2-height", "1206"));
            savedVolume = AudioListener.volume;
            savedRight = MM2Handedness.RightHanded;
            AudioListener.volume = 0f;
            MM2Handedness.RightHanded = false;
            // iPhone builds keep their native screen; elsewhere the window is resized so captures
            // can match width and height.
            if (Application.platform != RuntimePlatform.IPhonePlayer)
                Screen.SetResolution(width, height, FullScreenMode.Windowed);
            // Requires the menu to exist and three seconds of real time since startup, and fails
            // after 60 seconds.
            yield return Wait(() => (menu = FindFirstObjectByType<MM2Menu>()) != null &&
                Time.realtimeSinceStartup > 3f, 60f);
            duel = menu.GetComponent<MM2Duel>();
            report.platform = Application.platform.ToString();
            report.width = width;
            report.height = height;
            string only = Arg("--mm2-proof67-cell");
            bool newOnly = MM2LaunchArgs.Has("--mm2-proof67-new-only");
            int index = 0;
            foreach (var pair in MM2CrewSelection.OfferedCells())
            {
                string cell = MM2TerrainSelection.CellId(pair.Key, pair.Value);
                bool build67 = MM2TerrainSelection.Paired(pair.Value);
                // Filtered-out cells add no row and consume no crew index.
                if (only != null && only != cell) continue;
                if (newOnly && !build67) continue;
                Row row = new Row { cell = cell, build67 = build67 };
                report.rows.Add(row);
                report.cells++;
                // By default the crew index counts the cells actually run. The crew-index argument
                // instead forces one fixed index on every cell.
                int crew = int.Parse(Arg("--mm2-proof67-crew-index", index.ToString()));
                index++;
                yield return Cell(row, pair.Key, pair.Value, crew);
                // Saving after each cell keeps finished rows on disk even if a later cell throws.
                Save();
            }
            menu.OpenMain();
            Finish();
        }

        /// <summary>
        /// The first failed Need throws out of Cell before row.pass is set, so that row stays
        /// failed and Guard ends the run.
        /// </summary>
        IEnumerator Cell(Row row, string world, MM2TerrainKind terrain, int index)
        {
            menu.OpenMain(); menu.OpenLocal();
            CarrierKind[] selected = MM2Roster.Selectable;
            // Takes four consecutive roster slots from 2*index, wrapping modulo 9. Index 0 picks
            // slots 0-3, index 1 picks 2-5, and index 4 picks 8, 0, 1, 2.
            CarrierKind[] pick = new CarrierKind[] {
                selected[(2 * index) % 9], selected[(2 * index + 1) % 9],
                selected[(2 * index + 2) % 9], selected[(2 * index + 3) % 9]
            };
            row.crew = Array.ConvertAll(pick, k => k.ToString());
            Need(menu.StartCrewMatch(new[] { pick[0], pick[1] }, new[] { pick[2], pick[3] }, world, terrain),
                "start refused " + row.cell);
            yield return Wait(() => duel.CanAct, 30f);
            yield return Frames(30);
            // Confirms that the layout actually applied is this cell's Uniform30 spacing before
            // anything is measured.
            Need(MM2Spacing.AppliedCell == row.cell && MM2Spacing.Active == MM2SpacingOption.Uniform30,
                "played " + MM2Spacing.AppliedCell + " " + MM2Spacing.Active);
            row.spawn = Positions();
            // Units 0-1 and 2-3 are the two crews passed to StartCrewMatch, so these are the
            // teammate gaps on each side.
            row.teammateLeft = Vector3.Distance(row.spawn[0], row.spawn[1]);
            row.teammateRight = Vector3.Distance(row.spawn[2], row.spawn[3]);
            row.grounded = true; row.inView = true;
            for (int p = 0; p < 4; p++)
            {
                row.grounded &= duel.UnitGrounded(p);
                // Probes a point 1.1 units above each carrier against the open range 0 to 1, so a
                // point exactly on the viewport edge counts as out of view.
                Vector3 v = duel.ArenaCamera.WorldToViewportPoint(row.spawn[p] + Vector3.up * 1.1f);
                row.inView &= v.x > 0f && v.x < 1f && v.y > 0f && v.y < 1f;
            }
            Need(row.grounded, "unsupported at spawn");
            Need(row.inView, "carrier outside the camera");
            row.terrainHashIntact = Hash();
            row.backgroundSource = FindFirstObjectByType<MM2ArenaSuiteArena>()?.BackgroundSource ?? "";
            yield return Capture(row, "intact");

            MM2ArenaSuiteData.Registration reg = MM2ArenaSuiteData.Load(row.cell);
            // Aims at the first registered fracture target, or at half the image span at height 0
            // when none is registered.
            Vector2 goal = reg.targets.Length > 0 ? new Vector2(reg.targets[0].x, reg.targets[0].y)
                : new Vector2(reg.imageSpan * .5f, 0f);
            Need(FindTerrainShot(row, goal), "no terrain shot");
            // The search leaves the duel aimed at its last trial, so the winning angle and
            // strength must be applied again before firing.
            duel.SetDragAim(row.shot1Angle, row.shot1Strength);
            // Impacts, turn, solid count and health are snapshotted first, so this shot's effects
            // can be measured alone.
            int impacts = duel.ImpactsResolved, turn = duel.TurnNumber, solid = Solid();
            float[] h0 = new float[4];
            for (int p = 0; p < 4; p++) h0[p] = duel.Health(p);
            Need(duel.Fire(), "Fire refused (shot 1)");
            row.terrainShot = true;
            yield return Wait(() => duel.ImpactsResolved > impacts, 20f);
            row.shot1Impact = duel.LastImpact;
            row.shot1TargetError = Vector2.Distance(row.shot1Impact, goal);
            yield return Wait(() => duel.CanAct, 30f);
            row.shot1Splash = new float[4];
            for (int p = 0; p < 4; p++) row.shot1Splash[p] = h0[p] - duel.Health(p);
            row.removedCells = solid - Solid();
            row.turnAfterShot1 = duel.TurnNumber;
            row.detachedPieces = duel.LayeredModel.FallingCount;
            Need(row.removedCells > 0, "terrain shot removed no cells");
            // The 1.5-unit accuracy bound applies only to build67 cells; other cells need only
            // remove some terrain.
            Need(row.shot1TargetError < 1.5f || !row.build67,
                "terrain shot missed the registered fracture target by " + row.shot1TargetError);
            Need(row.turnAfterShot1 > turn, "turn did not advance after shot 1");
            // The pause lets detached pieces settle before the changed terrain is hashed and
            // captured.
            yield return Seconds(1.5f);
            row.terrainHashAfter = Hash();
            Need(row.terrainHashAfter != row.terrainHashIntact, "terrain unchanged after impact");
            yield return Capture(row, "after-shot");
            for (int p = 0; p < 4; p++) if (duel.Living(p))
                Need(duel.UnitGrounded(p), "unit " + p + " unsupported after shot 1");

            Need(FindDirectShot(row), "no direct shot");
            duel.SetDragAim(row.shot2Angle, row.shot2Strength);
            int target = hitUnit;
            // An even index pairs with the next unit and an odd one with the previous, so 2 pairs
            // with 3 and 3 with 2.
            int mate = target % 2 == 0 ? target + 1 : target - 1;
            float targetBefore = duel.Health(target), mateBefore = duel.Health(mate);
            impacts = duel.ImpactsResolved; turn = duel.TurnNumber;
            Need(duel.Fire(), "Fire refused (shot 2)");
            yield return Wait(() => duel.ImpactsResolved > impacts, 20f);
            row.shot2Impact = duel.LastImpact;
            row.targetDamage = targetBefore - duel.Health(target);
            row.mateDamage = mateBefore - duel.Health(mate);
            row.directHit = row.targetDamage > 0f;
            Need(row.directHit, "direct hit dealt no damage");
            // This shot may end the match, so the wait also stops when the active player is dead.
            yield return Wait(() => duel.CanAct || !duel.Living(duel.ActivePlayer), 30f);
            row.turnAfterShot2 = duel.TurnNumber;
            row.turnAdvanced = row.turnAfterShot2 > row.turnAfterShot1;
            Need(row.turnAdvanced, "turn did not advance after shot 2");

            // End with a restored menu layout; the master hash must match.
            menu.Rematch();
            // The ten extra frames let the rematch place its carriers before each one is compared
            // with its first spawn within 0.0001 units.
            yield return Wait(() => duel.CanAct, 30f);
            yield return Frames(10);
            row.rematchSpawns = true;
            for (int p = 0; p < 4; p++)
                row.rematchSpawns &= Vector3.Distance(row.spawn[p], duel.CarrierPosition(p)) < .0001f;
            row.terrainHashRematch = Hash();
            row.rematchTerrain = row.terrainHashRematch == row.terrainHashIntact;
            Need(row.rematchSpawns, "rematch spawns changed");
            Need(row.rematchTerrain, "rematch terrain not restored");
            row.pass = true;
        }

        /// <summary>
        /// Tries 35 angles (12 to 80 in steps of 2) times 35 strengths (6/40 to 40/40), tracing
        /// each flight against the current terrain and bodies. Only terrain contacts count, not
        /// unit hits, and the contact nearest to goal wins. Equally close shots keep the first one
        /// tried.
        /// </summary>
        bool FindTerrainShot(Row row, Vector2 goal)
        {
            Vector2[] bodies = new Vector2[4];
            for (int i = 0; i < 4; i++) bodies[i] = (Vector2)duel.CarrierPosition(i);
            int active = duel.ActivePlayer;
            float best = float.MaxValue; bool found = false;
            for (float a = 12f; a <= 80f; a += 2f) for (int p = 6; p <= 40; p++)
            {
                float power = p / 40f;
                duel.SetDragAim(a, power);
                MM2LayeredFlight.Result trace = MM2LayeredFlight.Trace(duel.LayeredModel,
                    duel.MuzzlePosition, duel.LaunchVelocity, duel.Wind, bodies, active, 2);
                if (!trace.Contact || trace.Unit >= 0) continue;
                float d = Vector2.Distance(trace.Point, goal);
                if (d >= best) continue;
                best = d; found = true; row.shot1Angle = a; row.shot1Strength = power;
            }
            return found;
        }

        /// <summary>
        /// Uses the same grid, but only hits on a living enemy qualify. It picks the shot whose
        /// expected splash on the target's teammate is lowest. That splash counts as zero when
        /// cover blocks the line to the teammate's body center.
        /// </summary>
        bool FindDirectShot(Row row)
        {
            Vector2[] bodies = new Vector2[4];
            for (int i = 0; i < 4; i++) bodies[i] = (Vector2)duel.CarrierPosition(i);
            int shooter = duel.ActivePlayer;
            bool found = false; float best = float.MaxValue;
            for (float a = 12f; a <= 80f; a += 2f) for (int p = 6; p <= 40; p++)
            {
                float power = p / 40f;
                duel.SetDragAim(a, power);
                MM2LayeredFlight.Result trace = MM2LayeredFlight.Trace(duel.LayeredModel,
                    duel.MuzzlePosition, duel.LaunchVelocity, duel.Wind, bodies, shooter, 2);
                if (!trace.Contact || trace.Unit < 0 || duel.SideOf(trace.Unit) == duel.SideOf(shooter)
                    || !duel.Living(trace.Unit)) continue;
                int mate = trace.Unit % 2 == 0 ? trace.Unit + 1 : trace.Unit - 1;
                float expected = duel.LayeredCoverBlocks(trace.Point,
                    MM2BodyGeometry.Center(bodies[mate])) ? 0f : MM2Ballistics.SplashDamage(
                    Vector2.Distance(trace.Point, MM2BodyGeometry.Center(bodies[mate])), false);
                if (expected >= best) continue;
                best = expected; found = true; row.shot2Angle = a; row.shot2Strength = power;
                hitUnit = trace.Unit;
            }
            return found;
        }

        void Save()
        {
            File.WriteAllText(Path.Combine(root, "RESULT-TERRAIN67.json"),
                JsonUtility.ToJson(report, true));
        }

        void Finish()
        {
            report.complete = true;
            // An empty run fails, as does any recorded error or any row whose pass is false.
            report.passed = report.error == "" && report.rows.Count > 0 && report.rows.TrueForAll(r => r.pass);
            Save();
            Debug.Log("MM2_TERRAIN67_PROOF_END " + (report.passed ? "PASS" : "FAIL") + " rows=" +
                report.rows.Count + " " + report.error);
            AudioListener.volume = savedVolume;
            MM2Handedness.RightHanded = savedRight;
            // With the exit flag the process quits with code 0 on pass and 1 on fail.
            if (MM2LaunchArgs.Has("--mm2-proof67-exit")) Application.Quit(report.passed ? 0 : 1);
        }

    }
}
