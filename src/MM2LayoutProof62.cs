/*
 * Runs an automated test pass over the Layout Test options and cells, but only when a launch flag
 * or environment variable asks for it. A host object is attached after scene load and runs one
 * coroutine, Run. Run mutes audio, waits for the menu and snapshots the spacing, preference and
 * handedness state. It then runs structural roster and API checks before any match. If those pass,
 * it captures menu frames, plays one Job per option and cell (starting once per cell, then
 * switching in place), and runs CrossChecks over the recorded rows. After that, three scenario
 * coroutines test switching, leaving via Main, and exit isolation, and Finish restores the saved
 * state, writes the JSON report and can quit with a pass/fail exit code. The nested Api class
 * wraps the layout lab and uses reflection to call menu and duel actions when they exist,
 * recording each substitute route in Fallbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Moonmail2
{
    /// Opt-in QA proof. A launch flag or environment variable starts it; it is
    /// never a player path. It drives the shipping Layout Test through automated
    /// lab matches for every option and cell. It checks the eight-carrier roster,
    /// carrier scale, start-distance reductions, mirrored spawns, muzzle reach,
    /// hit-box impact, settled grounding, no fall damage and the computer turn.
    /// Evidence is runtime ScreenCapture plus a JSON manifest. It never writes
    /// the spacing preference.
    public sealed class MM2LayoutProof62 : MonoBehaviour
    {
        /// <summary>
        /// The order matters: Labels compares these index by index against Api.Options, and
        /// SwitchTests reads index 6 to check the chip after switching to the 20% closer +30%
        /// option.
        /// </summary>
        private static readonly string[] ExpectedLabels =
        {
            "Original", "10% closer +10%", "10% closer +20%", "10% closer +30%",
            "20% closer +10%", "20% closer +20%", "20% closer +30%",
        };
        /// <summary>
        /// Only membership is checked here, not order; the three-cell check requires Api.Cells to
        /// contain each of these and to have exactly three entries.
        /// </summary>
        private static readonly string[] ExpectedCells =
        {
            "lunar-turquoise--standard", "lunar-turquoise--ridge",
            "lunar-glass--barricades",
        };
        /// <summary>
        /// Used for the load probes and all the scenario rows; if a cell filter on the command line
        /// excludes it, Find returns null for its job rows and the row-based comparisons in
        /// SwitchTests are skipped.
        /// </summary>
        private const string DefaultCell = "lunar-turquoise--ridge";
        /// <summary>
        /// Requested starts the proof when Flag is present or when Env equals exactly "1"; ExitFlag
        /// only controls whether Finish quits the application with a pass/fail exit code.
        /// </summary>
        public const string Flag = "--mm2-layout-proof";
        public const string ExitFlag = "--mm2-layout-proof-exit";
        public const string Env = "MM2_LAYOUT_PROOF";
        /// <summary>
        /// A subfolder created under the capture root; every PNG and the JSON manifest are written
        /// into it.
        /// </summary>
        public const string Dir = "layout-proof64";
        private const float JobTimeout = 150f;
        /// <summary>
        /// The scale expected for the two +30% options (indices 3 and 6 of Api.Options), also used
        /// to confirm the switch in the held-pull scenario.
        /// </summary>
        private const float BigScale = 1.3f;

        /// <summary>
        /// Returns true if the launch flag is present or the variable reads exactly "1"; a value
        /// such as "true" does not count, and any exception while reading the environment is
        /// swallowed and treated as not requested.
        /// </summary>
        private static bool Requested()
        {
            if (MM2LaunchArgs.Has(Flag)) return true;
            try
            {
                if (Environment.GetEnvironmentVariable(Env) == "1") return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Unity calls this once after the first scene loads; the host is marked DontDestroyOnLoad
        /// so the coroutine keeps running across scene changes, and nothing is created at all
        /// unless Requested is true.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Attach()
        {
            if (!Requested()) return;
            var host = new GameObject("MM2 layout proof 62 (opt-in)");
            DontDestroyOnLoad(host);
            host.AddComponent<MM2LayoutProof62>();
        }

        // ------------------------------------------------------------------
        private readonly Report report = new Report();
        private RenderTexture engineRT;
        private string engineDir;
        private string outDir;
        /// <summary>
        /// Captured at the start of Run and restored in Finish; audio is muted for the whole proof.
        /// </summary>
        private float savedVolume = 1f;
        /// <summary>
        /// Set by Wait and read immediately after a yield on Wait or StableHuman; each new Wait
        /// resets it first, so it must be read before the next wait starts.
        /// </summary>
        private bool timedOut;
        /// <summary>
        /// Resolved once in Run; duel and scene are components taken from the menu's own
        /// GameObject.
        /// </summary>
        private MM2Menu menu;
        private MM2Duel duel;
        private MM2Scene scene;
        /// <summary>
        /// Snapshot of the player's spacing selection, stored preference and handedness; savedPref
        /// is -1 when the key is absent, and the isolation checks compare against these values
        /// before Finish restores them.
        /// </summary>
        private MM2SpacingOption savedSpacing;
        private int savedPref;
        private bool savedRight;

        // Shipping API access for the Layout Test actions; missing menu
        // actions are recorded as fallbacks.
        private static class Api
        {
            /// <summary>
            /// Every index-based lookup in the proof (the expectScale table, Find, ExpectedLabels)
            /// assumes this array keeps the same order.
            /// </summary>
            public static MM2LabOption[] Options => MM2LayoutLab.Options;
            public static string Label(MM2LabOption o) => MM2LayoutLab.Label(o);
            public static string[] Cells => MM2LayoutLab.Cells;
            public static bool Active => MM2LayoutLab.ActiveForMatch;
            public static MM2LabOption Current => MM2LayoutLab.AppliedOption;
            public static string CurrentCell => MM2LayoutLab.AppliedCell;
            public static string Chip => MM2LayoutLab.Chip;
            /// <summary>
            /// Job requires this lab scale to equal the body-geometry scale below within 1e-5, so
            /// both holders must move together.
            /// </summary>
            public static float CarrierScale => MM2LayoutLab.BodyScale;
            public static float GeometryScale => MM2BodyGeometry.Scale;
            public static float SpacingReduction(MM2LabOption o)
                => MM2LayoutLab.Reduction(o);
            /// <summary>
            /// Simulates the arena load resolver for an online or offline load, reads the resulting
            /// scale, and always reverts in finally, so the probe leaves the currently loaded match
            /// untouched even if the read throws.
            /// </summary>
            public static float ScaleAfterLoad(bool network, string cell)
            {
                MM2Spacing.BeginArenaLoad(network, cell);
                try { return MM2LayoutLab.BodyScale; }
                finally { MM2Spacing.RevertArenaLoad(); }
            }
            /// <summary>
            /// Same begin/revert pattern as ScaleAfterLoad, but it reports which spacing option the
            /// resolver requested for that load.
            /// </summary>
            public static MM2SpacingOption RequestedAfterLoad(
                bool network, string cell)
            {
                MM2Spacing.BeginArenaLoad(network, cell);
                try { return MM2Spacing.Requested; }
                finally { MM2Spacing.RevertArenaLoad(); }
            }
            /// <summary>
            /// Start and Exit append a line here whenever they take a substitute route; any entry
            /// makes the final wiring check fail.
            /// </summary>
            public static readonly List<string> Fallbacks = new List<string>();

            /// <summary>
            /// Returns false without doing anything when the menu has no OpenLayoutTest method;
            /// callers ignore the result and rely on later state checks.
            /// </summary>
            public static bool Open(MM2Menu m) => Call(m, "OpenLayoutTest");

            /// <summary>
            /// Enter runs first so the lab option and cell apply whichever route starts the match.
            /// The reflected StartLayoutTest is tried with (option, cell) and then with no
            /// arguments. Only if neither exists does it split the cell id, open One Player and
            /// start a 2v2 with the first four available carriers in roster order; fewer than four
            /// available carriers, or an unparseable cell, returns false.
            /// </summary>
            public static bool Start(MM2Menu m, MM2LabOption o, string cell)
            {
                MM2LayoutLab.Enter(o, cell);
                object r;
                // TryCall matches parameter types exactly from the runtime argument types, so here
                // it looks for a (MM2LabOption, string) overload.
                if (TryCall(m, "StartLayoutTest", out r, o, cell)
                    || TryCall(m, "StartLayoutTest", out r))
                {
                    // A method returning void gives a null result, which counts as success; a bool
                    // result is passed through as is.
                    return !(r is bool b) || b;
                }
                // The substitute route is still recorded, which makes the final wiring check fail
                // even when the match itself starts.
                Fallbacks.Add("StartLayoutTest missing: used OpenOnePlayer + StartCrewMatch");
                if (!MM2ArenaSuiteProof.TrySplit(cell, out var arena,
                        out _, out var terrain)) return false;
                m.OpenMain();
                m.OpenOnePlayer();
                var avail = new List<CarrierKind>();
                foreach (var k in MM2Roster.All)
                    if (m.CrewPicks.Available(k)) avail.Add(k);
                return avail.Count >= 4 && m.StartCrewMatch(
                    new[] { avail[0], avail[1] }, new[] { avail[2], avail[3] },
                    arena, terrain);
            }

            /// <summary>
            /// Prefers the menu's SwitchLayoutTest(option); otherwise it selects the option on the
            /// lab and asks the duel to restart. If neither method exists it throws, and Try
            /// records that exception as the step's failure.
            /// </summary>
            public static bool Switch(MM2Menu m, MM2Duel d, MM2LabOption o)
            {
                // As in Start, a non-bool return counts as success.
                if (TryCall(m, "SwitchLayoutTest", out var r, o)) return !(r is bool b) || b;
                MM2LayoutLab.Select(o);
                if (TryCall(d, "RestartLayoutTest", out var r2)) return !(r2 is bool b2) || b2;
                throw new Exception(
                    "no restart API (menu.SwitchLayoutTest / duel.RestartLayoutTest) present");
            }

            /// <summary>
            /// Falls back to leaving the lab directly and opening Main when ExitLayoutTest is
            /// absent, recording that route in Fallbacks.
            /// </summary>
            public static void Exit(MM2Menu m)
            {
                if (!Call(m, "ExitLayoutTest"))
                {
                    Fallbacks.Add("ExitLayoutTest missing: used MM2LayoutLab.Exit + OpenMain");
                    MM2LayoutLab.Exit();
                    m.OpenMain();
                }
            }
            public static bool OnLayoutTestPage(MM2Menu m) => m.OnLayoutTestPage;

            /// <summary>
            /// Returns the barrel tip as drawn by the presentation layer for the active player; Job
            /// measures its distance from the physical muzzle.
            /// </summary>
            public static Vector3 VisibleMuzzle(MM2Duel d)
            {
                var pres = FindFirstObjectByType<MM2Presentation>();
                if (pres == null) throw new Exception("MM2Presentation missing");
                return pres.CarrierProbeMuzzle(d.ActivePlayer);
            }

            private static bool Call(object t, string name)
                => TryCall(t, name, out _);
            /// <summary>
            /// Collects the runtime type of each argument (so a null argument would throw on
            /// GetType), then looks for a public or non-public instance method with exactly those
            /// parameter types. A missing method returns false with a null result; an exception
            /// thrown inside the invoked method surfaces wrapped in TargetInvocationException.
            /// </summary>
            private static bool TryCall(object t, string name, out object result,
                params object[] a)
            {
                result = null;
                var types = new Type[a.Length];
                for (int i = 0; i < a.Length; i++) types[i] = a[i].GetType();
                var mi = t.GetType().GetMethod(
                    name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, types, null);
                if (mi == null) return false;
                result = mi.Invoke(t, a);
                return true;
            }
        }

        /// <summary>
        /// Per cell, the spawn-group separation of the fitted Original (Uniform30) layout; CacheD0
        /// fills it during the structural checks and it is the denominator for every reduction
        /// check.
        /// </summary>
        private static readonly Dictionary<string, float> d0Cache =
            new Dictionary<string, float>();
        /// <summary>
        /// Per cell, the separation measured from the unfitted Original source; it is copied into
        /// each row for reporting only and is never asserted.
        /// </summary>
        private static readonly Dictionary<string, float> legacyRawD0 =
            new Dictionary<string, float>();
        /// <summary>
        /// Per cell, the SHA-256 of the Uniform30 registration; the Original option's row must
        /// reproduce it exactly.
        /// </summary>
        private static readonly Dictionary<string, string> baselineHashes =
            new Dictionary<string, string>();

        // ------------------------------------------------------------------
        void Start() => StartCoroutine(Run());

        /// <summary>
        /// Each call counts toward total and, if ok, toward passed; Finish treats the run as
        /// passing only when the two counts are equal and non-zero. Every result is also logged
        /// with the PASS/FAIL prefix.
        /// </summary>
        private void Add(string name, bool ok, string detail = "")
        {
            report.checks.Add(new Check { name = name, pass = ok, detail = detail });
            report.total++;
            if (ok) report.passed++;
            Debug.Log("MM2_LAYOUT_PROOF64 " + (ok ? "PASS " : "FAIL ") + name
                + (detail.Length > 0 ? " " + detail : ""));
        }

        /// <summary>
        /// Turns a false condition into an exception carrying the message; inside a Try lambda or
        /// the structural block this ends the current step at the first unmet condition.
        /// </summary>
        private static void Need(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Records the step name before running it, so a row always shows where it stopped. On an
        /// exception it stores "step: message" as the failure and returns false; callers then yield
        /// break, leaving the row's pass at false and the first failing step as its failure.
        /// </summary>
        private bool Try(Row r, string step, Action a)
        {
            r.step = step;
            try { a(); return true; }
            catch (Exception e)
            {
                r.failure = step + ": " + e.Message;
                Debug.Log("MM2_LAYOUT_PROOF64 FAIL " + r.option + " " + r.cell
                    + " " + r.failure);
                return false;
            }
        }

        /// <summary>
        /// Polls done once per frame against real time, so the timeout holds even if Time.timeScale
        /// is zero; it resets timedOut on entry and, on timeout, only sets the flag and ends
        /// without throwing.
        /// </summary>
        private IEnumerator Wait(Func<bool> done, float timeout)
        {
            timedOut = false;
            float t0 = Time.realtimeSinceStartup;
            while (!done())
            {
                if (Time.realtimeSinceStartup - t0 > timeout)
                {
                    timedOut = true;
                    yield break;
                }
                yield return null;
            }
        }
        /// <summary>
        /// Yields n frames; Frames(0) returns immediately.
        /// </summary>
        private static IEnumerator Frames(int n)
        {
            for (int i = 0; i < n; i++) yield return null;
        }

        /// <summary>
        /// True only when the arena suite is loaded, the duel accepts input, it is not the
        /// computer's turn, nothing is in flight and the phase is not Settling.
        /// </summary>
        private bool HumanReady =>
            scene.Suite != null && duel.CanAct && !duel.IsComputerTurn
            && !duel.IsFlying && duel.Phase != "Settling";

        /// <summary>
        /// Weaker than HumanReady: it ignores whose turn it is and only requires that nothing flies
        /// and nothing settles.
        /// </summary>
        private bool Idle => !duel.IsFlying && duel.Phase != "Settling";

        /// <summary>
        /// Waits for a human turn with a still camera. Frames are counted only while HumanReady
        /// holds, and any not-ready frame resets the streak. The first ready frame compares against
        /// infinity, so it never counts as unchanged. Example: if the camera is still from the
        /// first ready frame on, the streak reaches 11 when 12 ready frames have passed, and the
        /// wait ends there. If the camera moves until the tenth ready frame, the streak reaches 6
        /// at the sixteenth.
        /// </summary>
        private IEnumerator StableHuman(float timeout)
        {
            var lastPos = Vector3.positiveInfinity; float lastSize = -1f;
            int stable = 0, frames = 0;
            yield return Wait(() =>
            {
                if (!HumanReady) { stable = 0; return false; }
                var c = duel.ArenaCamera;
                bool same = (c.transform.position - lastPos).sqrMagnitude < 1e-10f
                            && Mathf.Abs(c.orthographicSize - lastSize) < 1e-5f;
                stable = same ? stable + 1 : 0;
                lastPos = c.transform.position; lastSize = c.orthographicSize;
                // Both conditions are needed: at least 12 ready frames overall and at least 6
                // consecutive frames with position within 1e-5 m and ortho size within 1e-5.
                return ++frames >= 12 && stable >= 6;
            }, timeout);
        }

        // ------------------------------------------------------------------
        private static string CaptureRoot()
        {
            // Takes the argument following --mm2-capture-output when it is present and not the
            // last argument; otherwise it uses the persistent data path.
            var argv = MM2LaunchArgs.All;
            int i = Array.IndexOf(argv, "--mm2-capture-output");
            return i >= 0 && i + 1 < argv.Length
                ? argv[i + 1] : Application.persistentDataPath;
        }

        /// <summary>
        /// In batch mode it logs and returns without adding a check, so menu captures only count on
        /// runs that render. Otherwise a failure to capture or write becomes a failed check
        /// carrying the exception message instead of stopping the proof.
        /// </summary>
        private IEnumerator CaptureMenu(string label, string key)
        {
            if (Application.isBatchMode)
            {
                Debug.Log("MM2_LAYOUT_PROOF64 menu framebuffer skipped in Editor batch: " + label);
                yield break;
            }
            // Thirty frames give the menu page time to draw after navigation, and
            // WaitForEndOfFrame is needed so CaptureScreenshotAsTexture reads a completed frame.
            yield return Frames(30);
            yield return new WaitForEndOfFrame();
            bool ok = false;
            string detail = "";
            try
            {
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                    // The key is stable per page, so a rerun into the same folder replaces the
                    // earlier image.
                    string name = "64-menu-" + key + ".png";
                    File.WriteAllBytes(Path.Combine(outDir, name), tex.EncodeToPNG());
                    report.menuCaptures.Add(new MenuCapture
                    {
                        label = label, path = name,
                        width = tex.width, height = tex.height,
                    });
                    ok = true;
                    detail = name + " " + tex.width + "x" + tex.height;
                }
                finally { Destroy(tex); }
            }
            catch (Exception e) { detail = e.Message; }
            Add("native menu framebuffer " + label, ok, detail);
        }

        // Runtime ScreenCapture of the current frame.
        private IEnumerator Capture(Row r, string stage)
        {
            // Batch mode only adds a warning, and capture errors below also become warnings, so
            // screenshots never decide whether a row passes.
            if (Application.isBatchMode)
            {
                r.warnings.Add("capture " + stage
                    + " skipped (Editor batch mode: no end-of-frame)");
                yield break;
            }
            yield return new WaitForEndOfFrame();
            try
            {
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                // The file name combines option, cell and stage, for example
                // 64-<option>--<cell>--preshot.png, and the name is listed in the row.
                string name = "64-" + r.option + "--" + r.cell + "--" + stage + ".png";
                File.WriteAllBytes(Path.Combine(outDir, name), tex.EncodeToPNG());
                Destroy(tex);
                r.captures.Add(name);
            }
            catch (Exception e) { r.warnings.Add("capture " + stage + " failed: " + e.Message); }
        }

        /// <summary>
        /// Counts occupied grid cells over the full rows-by-columns extent; the settle step
        /// compares the count before and after the human shot to prove the impact removed terrain.
        /// </summary>
        private int Solid()
        {
            var L = scene.Suite.Model;
            var d = scene.Suite.Data;
            int n = 0;
            for (int row = 0; row < d.rows; row++)
                for (int col = 0; col < d.columns; col++)
                    if (L.Occupied(col, row)) n++;
            return n;
        }

        /// <summary>
        /// Index i matches duel unit i, so snapshots taken at different times can be subtracted
        /// element by element.
        /// </summary>
        private float[] Hp()
        {
            var a = new float[duel.UnitCount];
            for (int i = 0; i < a.Length; i++) a[i] = duel.Health(i);
            return a;
        }

        private Vector3[] Positions()
        {
            var a = new Vector3[duel.UnitCount];
            for (int i = 0; i < a.Length; i++) a[i] = duel.CarrierPosition(i);
            return a;
        }

        /// <summary>
        /// Largest displacement of any unit between two snapshots, ignoring index skip; both arrays
        /// must have the same length. Passing the mover's index lets the move step measure only the
        /// other carriers.
        /// </summary>
        private static float MaxDelta(Vector3[] a, Vector3[] b, int skip = -1)
        {
            float m = 0;
            for (int i = 0; i < a.Length; i++)
                if (i != skip) m = Mathf.Max(m, (a[i] - b[i]).magnitude);
            return m;
        }

        /// <summary>
        /// Unions the world bounds of enabled renderers, leaving out particles and lines, and
        /// returns the union's world height; null or no renderers gives 0, which CrossChecks then
        /// treats as a ratio of 0.
        /// </summary>
        private static float VisibleHeight(GameObject g)
        {
            if (g == null) return 0;
            bool any = false;
            Bounds b = new Bounds();
            foreach (var r in g.GetComponentsInChildren<Renderer>())
            {
                // Particle and line renderers are excluded so effects and aim lines do not inflate
                // the carrier's height.
                if (!r.enabled || r is ParticleSystemRenderer
                    || r is LineRenderer) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return any ? b.size.y : 0;
        }

        // Viewport bounds of carrier vertices through the ACTUAL arena camera.
        private static Rect ProjectedBounds(GameObject g, Camera cam)
        {
            // Starts from an inverted box (min at +infinity, max at -infinity) so the first vertex
            // sets both corners. Viewport coordinates run from 0 to 1 across the camera view,
            // which is why the caller requires every bound to lie inside [0,1].
            var min = Vector2.positiveInfinity;
            var max = Vector2.negativeInfinity;
            int n = 0;
            foreach (var r in g.GetComponentsInChildren<Renderer>())
            {
                // Disabled, forced-off and shadow-only renderers are skipped because they draw no
                // visible pixels.
                if (!r.enabled || r.forceRenderingOff || r.shadowCastingMode
                    == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                    || r is ParticleSystemRenderer || r is LineRenderer) continue;
                var skinned = r as SkinnedMeshRenderer;
                var filter = r.GetComponent<MeshFilter>();
                Mesh mesh = skinned != null ? skinned.sharedMesh
                    : filter != null ? filter.sharedMesh : null;
                if (mesh == null || mesh.vertexCount == 0) continue;
                Mesh bake = null;
                try
                {
                    // A skinned mesh is baked into a temporary mesh so its current pose is
                    // projected rather than the bind pose; the temporary mesh is destroyed in
                    // finally.
                    if (skinned != null)
                    {
                        bake = new Mesh();
                        skinned.BakeMesh(bake);
                        mesh = bake;
                    }
                    // Reading mesh.vertices requires a CPU-readable mesh, so an unreadable mesh
                    // fails the step with its name instead of returning partial bounds.
                    Need(mesh.isReadable, "actual projection mesh not readable: " + mesh.name);
                    var v = mesh.vertices;
                    var tr = r.transform;
                    for (int i = 0; i < v.Length; i++)
                    {
                        // Each vertex goes from local space to world space through the renderer's
                        // transform, then into the camera's viewport.
                        var vp = cam.WorldToViewportPoint(tr.TransformPoint(v[i]));
                        min = Vector2.Min(min, vp); max = Vector2.Max(max, vp); n++;
                    }
                }
                finally { if (bake != null) Destroy(bake); }
            }
            // With no usable geometry the bounds would stay infinite, so the step fails instead.
            Need(n > 0, "no actual carrier geometry for projection");
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Distance from p to segment ab. Example: p=(1,1), a=(0,0), b=(0,2): ab=(0,2), t=2/4=0.5,
        /// closest point (0,1), distance 1.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The 1e-6 floor avoids dividing by zero when a equals b; t then becomes 0 and the
            // distance is measured to a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab)
                                    / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }
        /// <summary>
        /// The returned distance is to the capsule's core segment; the caller compares it with the
        /// out radius, so a point is inside exactly when the distance is no greater than the
        /// radius. At any s the lower end sits BaseRadius*s above the feet, so the bottom of the
        /// capsule rests on them.
        /// </summary>
        private static float CapsuleDist(Vector2 p, Vector2 feet, float s, out float radius)
        {
            // Hit capsule at scale s: a vertical segment above the feet
            // with a scaled radius plus a fixed margin.
            radius = MM2BodyGeometry.BaseRadius * s + MM2BodyGeometry.ProjectilePadding;
            return SegDist(p, feet + Vector2.up * MM2BodyGeometry.BaseRadius * s,
                feet + Vector2.up * MM2BodyGeometry.BaseUpperY * s);
        }

        /// <summary>
        /// Hashes the JsonUtility serialization of the registration, which covers the fields
        /// JsonUtility writes; any change in those fields changes the hash.
        /// </summary>
        private static string RegistrationHash(MM2ArenaSuiteData.Registration d)
        {
            using (var sha = SHA256.Create())
            {
                var json = JsonUtility.ToJson(d);
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
                // BitConverter produces dash-separated upper-case pairs; removing the dashes and
                // lowering the case gives 64 lowercase hex characters.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Measures both baselines for one cell and always restores the previously active spacing
        /// in finally. The fitted Uniform30 layout gives d0Cache and the baseline hash; the
        /// unfitted Original source, loaded with argument 1f, gives the legacy figure. Spawns with
        /// side 0 form one group, and every other side value forms the other.
        /// </summary>
        private static void CacheD0(string cell)
        {
            var prior = MM2Spacing.Active;
            try
            {
                MM2Spacing.SetActiveForTest(MM2SpacingOption.Uniform30);
                var data = MM2ArenaSuiteData.Load(cell);
                // An already cut frame would give a different separation, so a cut width other
                // than zero stops the structural checks with a description of the lab state.
                Need(data.cutWidth == 0, cell + " unfitted frame already cut (" + MM2LayoutLab.Describe() + ")");
                float leftX = 0, rightX = 0; int ln = 0, rn = 0;
                foreach (var s in data.spawns)
                {
                    if (s.side == 0) { leftX += s.x; ln++; }
                    else { rightX += s.x; rn++; }
                }
                Need(ln > 0 && rn > 0, "original spawns missing");
                // The separation is the absolute difference of the two group means. Example:
                // side-0 spawns at x 10 and 12, others at 40 and 42 give means 11 and 41, so d0 =
                // 30.
                d0Cache[cell] = Mathf.Abs(rightX / rn - leftX / ln);
                baselineHashes[cell] = RegistrationHash(data);
                // Legacy unfitted source: the historical d0 for reporting.
                MM2Spacing.SetActiveForTest(MM2SpacingOption.Original);
                // Spacing is switched to Original before this load; the finally block still
                // restores the prior selection afterwards.
                var raw = MM2ArenaSuiteData.LoadUnfitted(cell, 1f);
                Need(raw.cutWidth == 0, "legacy source unexpectedly cut");
                leftX = 0; rightX = 0; ln = 0; rn = 0;
                foreach (var s in raw.spawns)
                {
                    if (s.side == 0) { leftX += s.x; ln++; }
                    else { rightX += s.x; rn++; }
                }
                legacyRawD0[cell] = Mathf.Abs(rightX / rn - leftX / ln);
            }
            finally { MM2Spacing.SetActiveForTest(prior); }
        }

        /// <summary>
        /// Run fills every cell's entry before any match, so in a normal run a lookup only fails if
        /// the structural checks aborted.
        /// </summary>
        private static void D0(string cell, out float d0)
        {
            // The cache is the only authority for measuring: a missing
            // entry throws rather than measuring against a constant.
            Need(d0Cache.TryGetValue(cell, out d0), "D0 not cached for " + cell);
        }

        // A shot from the ACTIVE carrier at an enemy capsule, found by
        // sweeping the predicted trajectory over angles and strengths
        // (stopping at the ground). Above scale 1 a contact that the
        // unscaled capsule misses by more than 0.15 m (a band shot) is
        // returned at once; otherwise the first hit found is kept.
        private bool FindShot(float s, out float angle, out float strength,
            out int target, out Vector2 contact, out bool band)
        {
            // Defaults returned when no shot is found; the caller only uses them after a true
            // result.
            angle = 45f; strength = 0.6f; target = -1; contact = default; band = false;
            int me = duel.ActivePlayer;
            int n = duel.UnitCount;
            var carriers = new Vector2[n];
            var ok = new bool[n];
            for (int i = 0; i < n; i++)
            {
                carriers[i] = duel.CarrierPosition(i);
                // Candidates are living units other than the shooter whose side differs from the
                // shooter's.
                ok[i] = i != me && duel.Living(i)
                        && duel.SideOf(i) != duel.SideOf(me);
            }
            float W = duel.LayeredModel.WorldWidth;
            bool found = false;
            // k walks outward from 45 degrees in 2-degree steps, alternating sides: k=0 gives 45,
            // k=1 gives 43, k=2 gives 47, k=3 gives 41. The range ends at 77 (k=32) and 13 (k=31);
            // k=33 would give 11 and is skipped by the 12-78 bound.
            for (int k = 0; k <= 33; k++)
            {
                float a = 45f + ((k & 1) == 0 ? 1 : -1) * 2f * ((k + 1) / 2);
                if (a < 12 || a > 78) continue;
                // Strength steps by 0.02 from 0.2 to 1.0, 41 values; the 1.0001 bound keeps the
                // last step despite float rounding.
                for (float str = 0.2f; str <= 1.0001f; str += 0.02f)
                {
                    // Setting the drag aim changes the duel's muzzle position and launch velocity,
                    // which are read back for this candidate; the aim is left on the last
                    // candidate tried, so the caller sets it again before firing.
                    duel.SetDragAim(a, str);
                    var muzzle = (Vector2)duel.MuzzlePosition;
                    var vel = duel.LaunchVelocity;
                    var prev = muzzle; float wind = duel.Wind;
                    int hit = -1; Vector2 hitPoint = default;
                    // The trajectory is sampled every 5 ms for up to 8 s. Sampling stops below y
                    // -12, more than 2 m past either arena edge, or when the segment from the
                    // previous sample meets ground, so shots through terrain are never counted.
                    for (float t = 0.005f; t < 8 && hit < 0; t += 0.005f)
                    {
                        var p = MM2Ballistics.Position(muzzle, vel, t, wind);
                        if (p.y < -12f || p.x < -2f || p.x > W + 2f
                            || duel.SweepGround(prev, p, out _)) break;
                        for (int i = 0; i < n; i++)
                        {
                            if (!ok[i]) continue;
                            float rad;
                            // The first enemy capsule that contains the sample wins; later enemies
                            // in index order are not tested at that sample.
                            if (CapsuleDist(p, carriers[i], s, out rad) <= rad)
                            { hit = i; hitPoint = p; break; }
                        }
                        prev = p;
                    }
                    // A hit exists from here on; a miss moves to the next strength.
                    if (hit < 0) continue;
                    float unscaledRadius;
                    // A band contact is one the scaled capsule hits but the unscaled capsule
                    // misses by more than 0.15 m beyond its radius; it can only occur above scale
                    // 1.01.
                    bool thin = s > 1.01f && CapsuleDist(hitPoint, carriers[hit], 1f, out unscaledRadius)
                                > unscaledRadius + 0.15f;
                    if (s <= 1.01f || thin)
                    {
                        angle = a; strength = str; target = hit;
                        contact = hitPoint; band = thin;
                        return true;
                    }
                    // Above scale 1 the search keeps going for a band shot; the first ordinary hit
                    // is kept as the result in case none is found.
                    if (!found)
                    {
                        found = true;
                        angle = a; strength = str; target = hit;
                        contact = hitPoint; band = false;
                    }
                }
            }
            // True if at least one hit was found; the band flag stays false unless a band shot
            // returned earlier.
            return found;
        }

        // ------------------------------------------------------------------
        private IEnumerator Run()
        {
            // Audio is muted for the whole run and restored in Finish.
            savedVolume = AudioListener.volume;
            AudioListener.volume = 0;
            // Waits up to 60 s for the menu to exist and for at least 3 s of real time since
            // startup.
            yield return Wait(() =>
            {
                return (menu = FindFirstObjectByType<MM2Menu>()) != null
                    && Time.realtimeSinceStartup > 3f;
            }, 60f);
            // Both components are taken from the menu's GameObject, so the proof assumes the menu,
            // duel and scene share it.
            duel = menu.GetComponent<MM2Duel>();
            scene = menu.GetComponent<MM2Scene>();
            // Automation never permanently changes the feature preference.
            savedSpacing = MM2Spacing.Selected;
            // GetInt returns -1 when the key is absent, so "no stored preference" is snapshotted
            // as -1 and compared the same way later.
            savedPref = PlayerPrefs.GetInt("mm2.spacing57.v1", -1);
            savedRight = MM2Handedness.RightHanded;
            // Locked while the proof runs; released in Finish.
            MM2Spacing.AutomationLock = true;
            // The output root is the argument after --mm2-capture-output, or the persistent data
            // path when the flag is missing or has no value.
            var argv = MM2LaunchArgs.All;
            int oi = Array.IndexOf(argv, "--mm2-capture-output");
            string baseOut = oi >= 0 && oi + 1 < argv.Length
                ? argv[oi + 1] : Application.persistentDataPath;
            outDir = Path.Combine(baseOut, Dir);
            report.outDir = outDir;
            // A failure to create the folder is only logged; each later write then fails on its
            // own and is recorded as a warning or failed check.
            try { Directory.CreateDirectory(outDir); }
            catch (Exception e) { Debug.Log("MM2_LAYOUT_PROOF64 outdir " + e.Message); }
            // Records the device model and current screen size in pixels for the report.
            report.device = SystemInfo.deviceModel + " " + Screen.width + "x" + Screen.height;
            Debug.Log("MM2_LAYOUT_PROOF64 START out=" + outDir);

            // ---------- STRUCTURAL API CHECKS (before any match) ----------
            bool api = true;
            // Every structural check in this block throws through Need on its first failure; the
            // catch turns that into one failed check and skips all matches.
            try
            {
                // Roster: the approved eight carriers; four are cut.
                var eight = new[] { CarrierKind.Post, CarrierKind.Cargo, CarrierKind.Zip,
                    CarrierKind.Tuck, CarrierKind.Dot, CarrierKind.Coil,
                    CarrierKind.Fold, CarrierKind.Stamp };
                // The four cut IDs; the next check requires twelve IDs in the roster, of which
                // exactly eight are selectable.
                var cut = new[] { CarrierKind.Relay, CarrierKind.Comet,
                    CarrierKind.Stilt, CarrierKind.Caddy };
                // Each of the eight kept carriers must be offered both by the roster and by the
                // menu's pick state.
                Need(MM2Roster.All.Length == 12 && MM2Roster.Selectable.Length == eight.Length,
                    "stable IDs / approved roster count");
                foreach (var k in eight)
                    Need(MM2Roster.Available(k) && menu.CrewPicks.Available(k),
                        "kept carrier unavailable " + k);
                // Cut carriers: no menu, local, online, pick, wire or
                // direct-API route may keep one; invalid IDs never spawn.
                var vm = typeof(MM2OnlineSession).GetMethod("ValidCrew",
                    BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(int[]) }, null);
                // Each cut carrier must be refused by the roster, the menu, the online crew
                // validation, the raw-ID wire validation (called through reflection with integer
                // IDs), the pick assignment, the duel crew setter and the duel start.
                foreach (var k in cut)
                {
                    Need(!MM2Roster.Available(k) && !menu.CrewPicks.Available(k)
                            && !MM2OnlineSession.ValidCrew(new[]
                                { CarrierKind.Post, k }),
                        "cut carrier offered " + k);
                    // The wire check passes raw integer IDs, as a network message would carry
                    // them, to the private static ValidCrew(int[]) overload found through
                    // reflection.
                    Need(!(bool)vm.Invoke(null, new object[] { new[] { 0, (int)k } }),
                        "wire accepted cut " + k);
                    // Each direct route must throw ArgumentException; any other exception type
                    // escapes to the outer catch and fails the structural checks.
                    bool threw = false;
                    try { menu.CrewPicks.Assign(0, new[] { CarrierKind.Post, k }); }
                    catch (ArgumentException) { threw = true; }
                    Need(threw, "direct Assign accepted cut " + k);
                    threw = false;
                    try { duel.SetSelectedCrews(
                        new[] { CarrierKind.Post, k },
                        new[] { CarrierKind.Cargo, CarrierKind.Zip }); }
                    catch (ArgumentException) { threw = true; }
                    Need(threw, "direct duel crew accepted cut " + k);
                    // Besides throwing, the start must leave MatchId unchanged, so a refused start
                    // cannot leave a half-started match.
                    int matchBefore = duel.MatchId;
                    threw = false;
                    try { duel.StartDuel(k, CarrierKind.Cargo); }
                    catch (ArgumentException) { threw = true; }
                    Need(threw && duel.MatchId == matchBefore,
                        "cut leader mutated match " + k);
                }
                // IDs outside the roster (-1 and 999) must also be refused by the wire validation.
                Need(!(bool)vm.Invoke(null, new object[] { new[] { -1, 999 } }),
                    "wire accepted invalid IDs");
                // Focus never lands the cursor on a cut carrier.
                foreach (var k in eight)
                    foreach (int step in new[] { -4, -3, -1, 1, 3, 4 })
                        Need(MM2Roster.Approved(MM2Roster.MoveFocus(k, step)),
                            "focus enters cut");
                // Local fallback: the approved selectable order.
                duel.ClearSelectedCrews();
                // With no stored selection, starting with leaders Post and Cargo must fill units
                // in the order Post, Tuck, Cargo, Zip; the job rows later expect the same fixed
                // crew.
                duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
                // Units are read by index, so the expected order is exactly Post, Tuck, Cargo,
                // Zip.
                Need(duel.KindOf(0) == CarrierKind.Post && duel.KindOf(1) == CarrierKind.Tuck
                    && duel.KindOf(2) == CarrierKind.Cargo && duel.KindOf(3) == CarrierKind.Zip,
                    "default fallback roster");
                // A rematch whose stored selection is invalid or short
                // must leave the current match untouched.
                var field = typeof(MM2Duel).GetField("selectedCrews",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                // The private selectedCrews field is overwritten through reflection with a crew
                // containing a cut carrier, then with a one-element crew holding a single default
                // value; the next start must throw and leave MatchId as it was.
                foreach (var bad in new[]
                {
                    new[] { CarrierKind.Post, CarrierKind.Relay },
                    new CarrierKind[1],
                })
                {
                    // The second crew stays valid in both cases, so only the first crew can
                    // trigger the refusal.
                    field.SetValue(duel, new[] { bad,
                        new[] { CarrierKind.Cargo, CarrierKind.Zip } });
                    int matchBefore = duel.MatchId;
                    bool threw = false;
                    try { duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo); }
                    catch (ArgumentException) { threw = true; }
                    Need(threw && duel.MatchId == matchBefore,
                        "stale/short rematch mutated match");
                }
                duel.ClearSelectedCrews();
                // Random selection only ever draws approved carriers.
                menu.OpenMain();
                // The fixed seed makes the 128 random pairs the same on every run.
                var rnd = new System.Random(20261101);
                for (int i = 0; i < 128; i++)
                {
                    var pick = MM2CrewSelection.RandomPair(rnd, null);
                    foreach (var k in pick)
                        Need(Array.IndexOf(eight, k) >= 0, "random fallback selected cut " + k);
                }
                // With a filter that admits only Post, no pair can be formed, and RandomPair must
                // return null instead of filling in a cut or excluded carrier.
                Need(MM2CrewSelection.RandomPair(rnd, k => k == CarrierKind.Post) == null,
                    "insufficient available random roster accepted");
                // Local / One Player selection: a cut carrier press is a
                // no-op; kept choices work.
                foreach (var solo in new[] { false, true })
                {
                    // The same checks run on the Local page and then the One Player page,
                    // returning to Main after each.
                    if (solo) menu.OpenOnePlayer(); else menu.OpenLocal();
                    foreach (var k in cut)
                        Need(!menu.PickCrew(k) && menu.CrewPicks.Count(0) == 0,
                            "local/solo accepted cut " + k);
                    foreach (var k in cut)
                    {
                        // Focusing a cut carrier must leave the cursor on an approved one.
                        menu.FocusCrew(k);
                        Need(MM2Roster.Approved(menu.CrewCursor),
                            "cut preview focus " + k);
                    }
                    // A kept carrier pick must still succeed on the same page.
                    Need(menu.PickCrew(CarrierKind.Post)
                            && menu.CrewPicks.Contains(0, CarrierKind.Post),
                        "local/solo kept pick refused");
                    menu.OpenMain();
                }
                // Calls the menu's private LabCrew with the cut list and Cargo/Zip as exclusions;
                // it must return exactly two carriers, both among the eight and neither excluded.
                var fallback = (CarrierKind[])typeof(MM2Menu).GetMethod("LabCrew",
                    BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu,
                    new object[] { cut, new[] { CarrierKind.Cargo, CarrierKind.Zip } });
                Need(fallback != null && fallback.Length == 2, "lab fallback lacks two carriers");
                foreach (var k in fallback)
                    Need(Array.IndexOf(eight, k) >= 0 && k != CarrierKind.Cargo
                        && k != CarrierKind.Zip, "lab fallback selected excluded carrier");
                // Reached only if every roster check above passed, so it records a single summary
                // pass.
                Add("approved eight roster; cuts rejected local/solo/online/random/lab fallback; minimum four available", true);
                // Seven options in order with exact labels; three cells.
                var opts = Api.Options;
                var cells = Api.Cells;
                // The && short-circuit keeps Labels from indexing past a shorter array.
                Add("seven options in order with exact labels",
                    opts.Length == 7 && Labels(opts),
                    string.Join("|", Array.ConvertAll(opts, Api.Label)));
                // The detail lists the cells actually returned, so a mismatch shows in the report.
                Add("three Layout Test cells",
                    cells.Length == 3 && Array.IndexOf(cells, ExpectedCells[0]) >= 0
                    && Array.IndexOf(cells, ExpectedCells[1]) >= 0
                     && Array.IndexOf(cells, ExpectedCells[2]) >= 0,
                    string.Join("|", cells));
                // Outside the test: scale 1.0.
                Add("outside Layout Test scale is 1",
                    !Api.Active && Mathf.Abs(Api.CarrierScale - 1f) < 1e-4f,
                    "active=" + Api.Active + " s=" + Api.CarrierScale);
                // Baselines are measured before any lab match exists; D0 throws later for any cell
                // missing here.
                foreach (var cell in cells) CacheD0(cell);
                // Without Enter, the load resolver applies Original.
                Add("lab not applied before Enter (offline load probe)",
                    Mathf.Abs(Api.ScaleAfterLoad(false, DefaultCell) - 1f) < 1e-4f);
            }
            catch (Exception e)
            {
                // Any structural failure is reported as one failed "api reachable" check and no
                // matches run; the run then fails, because no rows exist and that check counts as
                // failed.
                api = false;
                Add("api reachable", false, e.Message);
            }
            // Phases run in a fixed order: menu captures, one Job per cell and option, CrossChecks
            // over those rows, then the scenarios, which leave the lab and start ordinary matches
            // themselves.
            if (api)
            {
                menu.OpenMain();
                yield return CaptureMenu("Main", "main");
                menu.OpenOnePlayer();
                // The selection page must be captured with no picks made; this check is outside
                // Try, so a failure throws out of the coroutine itself.
                Need(menu.CrewPicks.Count(0) == 0, "selector capture must have no picks");
                yield return CaptureMenu("Eight-carrier selection", "eight-carrier-selection");
                menu.OpenMain();
                Api.Open(menu);
                yield return CaptureMenu("Layout Test", "layout-test");
                // Only the first option of each cell starts a match; the remaining six switch the
                // running lab match, so each of those rows depends on the previous job leaving the
                // lab match in place.
                foreach (var cell in RunCells)
                {
                    bool first = true;
                    foreach (var o in Api.Options)
                    {
                        yield return Job(o, cell, first);
                        first = false;
                    }
                }
                // CrossChecks only reads the rows recorded so far; SwitchTests also reads job rows
                // through Find, so both must follow the job loop.
                CrossChecks();
                yield return SwitchTests();
                yield return LeaveWithoutExit();
                yield return ExitAndIsolation();
                yield return CaptureMenu("Layout Test ready after proof", "layout-test-ready");
                // Any substitute route used by Start or Exit during the whole proof fails this
                // check.
                Add("Layout Test menu/restart wiring used (no harness fallbacks)",
                    Api.Fallbacks.Count == 0, string.Join("; ", Api.Fallbacks.ToArray()));
            }

            // Each row, including the scenario rows, becomes one check carrying its failure text,
            // so any failed row fails the run.
            foreach (var r in report.rows)
                Add("job " + r.option + " " + r.cell, r.pass, r.failure);
            Finish();
        }

        /// <summary>
        /// Checks only the first seven entries; callers ensure the array has at least seven.
        /// </summary>
        private static bool Labels(MM2LabOption[] o)
        {
            for (int i = 0; i < 7; i++)
                if (Api.Label(o[i]) != ExpectedLabels[i]) return false;
            return true;
        }

        // One option x cell job: start (first option of a cell) or switch,
        // then layout, muzzle, idle, move, shot, settle and computer turn.
        private IEnumerator Job(MM2LabOption o, string cell, bool fresh)
        {
            // The row is registered before any step runs, so a job that fails at start still
            // appears in the report.
            var r = new Row { option = o.ToString(), label = Api.Label(o), cell = cell };
            report.rows.Add(r);
            // Expected scale by option position: 1, 1.1, 1.2, 1.3, then 1.1, 1.2, 1.3 for the
            // second closeness group. Example: index 5 gives 1.2.
            float expectScale = new[] { 1f, 1.1f, 1.2f, BigScale,
                    1.1f, 1.2f, BigScale }[Array.IndexOf(Api.Options, o)];
            // A fresh job opens the Layout Test and starts the cell; later jobs switch the option
            // inside the running match.
            if (!Try(r, fresh ? "start" : "switch", () =>
            {
                // Handedness is forced to right-handed for every job, and Finish restores the
                // saved value.
                MM2Handedness.RightHanded = true;   // mirrored start probe
                if (fresh)
                {
                    Api.Open(menu);
                    Need(Api.Start(menu, o, cell), "StartLayoutTest refused");
                }
                else
                {
                    Need(Api.Switch(menu, duel, o), "switch refused");
                }
            })) yield break;

            // After five frames, the row records whether the computer moves first; the switch
            // scenarios use that flag to decide whether shots in the new match are allowed.
            yield return Frames(3);
            yield return Frames(2);
            r.firstTurnComputer = duel.IsComputerTurn;
            // A computer-first turn has to finish within 60 s for a stable human turn to be
            // reached; otherwise the row fails here.
            yield return StableHuman(60f);
            if (timedOut)
            {
                r.failure = "no stable human turn (AI first turn did not finish?)";
                yield break;
            }

            Vector2 baseOffset = default;
            if (!Try(r, "layout", () =>
            {
                // The suite actually loaded must be the requested cell.
                r.playedCell = scene.Suite.CellId;
                Need(r.playedCell == cell, "played " + r.playedCell);
                r.registrationSha256 = RegistrationHash(scene.Suite.Data);
                // The Original option must reproduce the Uniform30 registration hash cached before
                // any lab match.
                if (o == MM2LabOption.Baseline61)
                    Need(r.registrationSha256 == baselineHashes[cell],
                        "Original registration differs from non-lab build61 Uniform30 control");
                // The lab must report itself active with exactly this option and cell.
                Need(Api.Active && Api.Current.Equals(o)
                     && Api.CurrentCell == cell, "Active/Current mismatch");
                // The chip text only has to contain the label, so extra text around it is allowed.
                r.shownLabel = Api.Chip;
                Need(r.shownLabel.Contains(r.label),
                    "visible chip '" + r.shownLabel + "'");
                // Both the lab scale and the shared body geometry must match the expected scale;
                // the check against the table allows 5e-3.
                r.scale = Api.CarrierScale;
                // The body-geometry holder must equal the lab's BodyScale.
                Need(Mathf.Abs(Api.GeometryScale - r.scale) < 1e-5f,
                    "body geometry scale " + Api.GeometryScale + " != lab scale " + r.scale);
                Need(Mathf.Abs(r.scale - expectScale) < 5e-3f,
                    "scale " + r.scale + " expected " + expectScale);
                // The Original option must run with Uniform30 spacing active.
                if (expectScale == 1f && o.Equals(Api.Options[0]))
                {
                    Need(MM2Spacing.Active == MM2SpacingOption.Uniform30,
                        "baseline applied " + MM2Spacing.Active);
                }
                // Capsule hit area relative to the unscaled capsule.
                r.hitAreaRatio = (MM2BodyGeometry.Radius*MM2BodyGeometry.Radius*Mathf.PI
                    + 2f * MM2BodyGeometry.Radius * (MM2BodyGeometry.UpperY - MM2BodyGeometry.Radius))
                    / 2.6968877f;
                // The shared capsule's radius and upper height must each be exactly the expected
                // multiple of their base values. The area ratio above is circle area plus the
                // straight section (2R times UpperY minus R); CrossChecks expects it to equal the
                // square of the scale, e.g. 1.44 at 1.2.
                Need(Mathf.Abs(MM2BodyGeometry.Radius / MM2BodyGeometry.BaseRadius - expectScale) < 1e-5f
                     && Mathf.Abs(MM2BodyGeometry.UpperY / MM2BodyGeometry.BaseUpperY - expectScale) < 1e-5f,
                     "shared capsule dimensions must scale vs 1.0");
                // Seed, wind, match, turn and the initial drag strength are recorded for the
                // cross-option and switch comparisons.
                r.seed = duel.Seed; r.windLevel = duel.WindLevel;
                r.matchId = duel.MatchId; r.turn = duel.TurnNumber;
                r.initialDragStrength = duel.DragStrength;
                for (int i = 0; i < duel.UnitCount; i++)
                    r.kinds.Add(duel.KindOf(i).ToString());
                // Unit kinds are joined in index order and must read exactly
                // "Post,Tuck,Cargo,Zip".
                Need(string.Join(",", r.kinds) == "Post,Tuck,Cargo,Zip",
                    "approved fixed lab crew differs: " + string.Join(",", r.kinds));
                Need(duel.UnitCount == 4, "expected Solo 2v2, units " + duel.UnitCount);
                // Separation between the two mirrored groups.
                var left = new List<float>(); var right = new List<float>();
                // Units with side 0 go into one list and all other sides into the other; the code
                // then assumes two units in each list.
                for (int i = 0; i < duel.UnitCount; i++)
                {
                    var p = duel.CarrierPosition(i);
                    if (duel.SideOf(i) == 0) left.Add(p.x);
                    else right.Add(p.x);
                }
                // The lists are swapped if needed so left holds the group with the smaller x sum.
                if (left[0] + left[1] > right[0] + right[1])
                    (left, right) = (right, left);
                // After sorting, left runs inward from the leftmost unit and right is reversed to
                // run inward from the rightmost, so slot 0 pairs the two outer units and slot 1
                // the two inner ones.
                left.Sort(); right.Sort(); right.Reverse();
                float leftMean = (left[0] + left[1]) / 2f, rightMean = (right[0] + right[1]) / 2f, center = (leftMean+rightMean)/2f;
                // Example: left at 10 and 14, right at 36 and 40 gives means 12 and 38, centre 25
                // and separation 26.
                r.sepM = rightMean - leftMean;
                D0(cell, out r.baselineSeparationM);
                r.d0M = legacyRawD0[cell];             // historical diagnostic
                // "X% closer" is relative to the fitted Original start distance.
                r.expectedSeparationM = r.baselineSeparationM
                        * (1f - Api.SpacingReduction(o));
                // The measured reduction is relative to the cached fitted Original; with a 30 m
                // baseline and 24 m measured it is 0.2. The expected separation above follows the
                // same rule, so 20% closer on a 30 m baseline expects 24 m.
                r.reduction = 1f - r.sepM / r.baselineSeparationM;
                // The midpoint of the two groups must lie within 0.25 m of the arena's centre
                // line.
                r.mirrorDxM = Mathf.Abs(center - duel.LayeredModel.WorldWidth / 2);
                // For each slot the inward distances from the centre are compared. In the
                // 10/14/36/40 example both slots give |15 - 15| and |11 - 11|, so the asymmetry is
                // 0.
                for (int slot = 0; slot < 2; slot++)
                    r.slotAsymM = Mathf.Max(r.slotAsymM,
                        Mathf.Abs(center - left[slot] - (right[slot] - center)));
                float expectedReduction = Api.SpacingReduction(o);
                // The absolute separation must be within 7 cm of the expected value for every
                // option, including Original, where no reduction is expected.
                Need(Mathf.Abs(r.sepM - r.expectedSeparationM) <= 7e-2f,
                    "distance must equal displayed Original x "
                    + (1f - expectedReduction) + ": " + r.sepM + " vs " + r.expectedSeparationM);
                // The relative check is skipped for Original, whose expected reduction is zero.
                if (expectedReduction > 0f)
                    Need(Mathf.Abs(r.reduction - expectedReduction) <= 1.5e-2f,
                        "reduction " + r.reduction.ToString("0.000") + " vs " + expectedReduction);
                Need(r.mirrorDxM <= 0.25f && r.slotAsymM <= 0.25f,
                    "mirror dx " + r.mirrorDxM + " slot " + r.slotAsymM);
                // Both sides clear of terrain under larger bodies.
                var sd = scene.Suite.Data;
                // Builds the visual occupancy grid once from the suite data and reuses it for each
                // unit's envelope test.
                bool[] occupied = MM2ArenaSuiteSpawns.VisualOccupancy(sd.columns, sd.rows, sd.cells, sd.visualCells);
                for (int i = 0; i < duel.UnitCount; i++)
                {
                    var p = duel.CarrierPosition(i);
                    int side = p.x < sd.WorldWidth * .5f ? 0 : 1;
                    // Side is taken from which half of the world the unit stands in; the 2.45 and
                    // 1.65 envelope values are passed along with the row's scale, and every unit's
                    // overlap must be zero.
                    int overlap = MM2ArenaSuiteSpawns.VisualObstacles(
                        duel.LayeredModel, occupied, p.x, p.y, side,
                        2.45f, 1.65f, null, r.scale);
                    r.visualObstaclesAtSpawn += overlap;
                    Need(overlap == 0,
                        "unit " + i + " overlaps " + overlap + " cover cells in scaled visual/launcher envelope");
                    Need(duel.UnitGrounded(i), "unit " + i + " unsupported at spawn");
                    // Every pair of units must be separated by at least 1.8*s horizontally (less 1
                    // cm) or 2.2*s vertically. At s = 1.3 that is 2.33 m across or 2.86 m up.
                    for (int j = i + 1; j < duel.UnitCount; j++)
                    {
                        var pi = duel.CarrierPosition(i);
                        var pj = duel.CarrierPosition(j);
                        if (Mathf.Abs(pi.y - pj.y) < 2.2f * r.scale
                            && Mathf.Abs(pi.x - pj.x) < 1.8f * r.scale - 0.01f)
                            throw new Exception("bodies " + i + "/" + j
                                + " overlap at scale " + r.scale);
                    }
                    // World heights are kept per unit for the rig-ratio cross-check against
                    // Original.
                    r.visibleHeights.Add(VisibleHeight(duel.CarrierObject(i)));
                }
                // Camera pose and zoom are stored for the cross-option camera comparison and the
                // switch scenario.
                r.cameraPosition = duel.ArenaCamera.transform.position;
                r.cameraAspect = duel.ArenaCamera.aspect;
                r.cameraRotation = duel.ArenaCamera.transform.rotation;
                r.cameraOrtho = duel.ArenaCamera.orthographicSize;
                // Aiming at 45 degrees and strength 0.6 makes the muzzle step measure a known
                // barrel angle.
                duel.SetDragAim(45f, 0.6f);
            })) yield break;

            yield return Frames(2);
            if (!Try(r, "muzzle", () =>
            {
                // Every carrier must project fully inside the arena camera view.
                for (int i = 0; i < duel.UnitCount; i++)
                {
                    // Every carrier's projected bounds must lie fully inside the viewport; the
                    // pixel heights feed the projected-size cross-check.
                    var b = ProjectedBounds(duel.CarrierObject(i), duel.ArenaCamera);
                    r.carrierViewportBounds.Add(b);
                    r.projectedHeightsPixels.Add(b.height * duel.ArenaCamera.pixelHeight);
                    Need(b.xMin >= 0f && b.xMax <= 1f && b.yMin >= 0f && b.yMax <= 1f,
                        "carrier " + i + " clipped: " + b);
                }
                var mz = duel.MuzzlePosition;
                var body = duel.CarrierPosition(duel.ActivePlayer);
                // The physical muzzle offset from the active carrier's body position, as a 2D
                // vector.
                baseOffset = mz - body;
                r.muzzleOffsetM = baseOffset.magnitude;
                // The expected reach at 45 degrees is the scaled length of the vector (pivot x
                // plus barrel cos 45, centre y plus barrel sin 45); CrossChecks computes the same
                // vector unscaled.
                float unclamped = r.scale * new Vector2(
                    MM2BodyGeometry.BasePivotX + MM2BodyGeometry.BaseBarrel * Mathf.Cos(45f * Mathf.Deg2Rad),
                    MM2BodyGeometry.BaseCenterY + MM2BodyGeometry.BaseBarrel * Mathf.Sin(45f * Mathf.Deg2Rad)).magnitude;
                // The drawn tip and the physical muzzle are compared directly.
                var vis = Api.VisibleMuzzle(duel);
                r.visibleMuzzleErrM = Vector2.Distance(vis, mz);
                // A reach below 98% of the expected value means terrain shortened the muzzle; the
                // row then carries a warning instead of the reach and tip checks.
                if (r.muzzleOffsetM < 0.98f * unclamped)
                {
                    r.clampedMuzzle = true;
                    r.warnings.Add("muzzle terrain-clamped at 45 deg ("
                        + r.muzzleOffsetM.ToString("0.00") + " < " + unclamped.ToString("0.00")
                        + "): visible/physical and ratio checks not meaningful; "
                        + "visible-tip error " + r.visibleMuzzleErrM.ToString("0.00")
                        + " m (ClampLayeredMuzzle clamps along body-centre->muzzle, "
                        + "not the barrel ray, so the drawn barrel can disagree)");
                }
                else
                {
                    // Unclamped reach must be within 5% of s in metres, and the drawn tip within
                    // 0.2*s of the physical muzzle.
                    Need(Mathf.Abs(r.muzzleOffsetM - unclamped) <= 0.05f * r.scale,
                        "physical muzzle reach " + r.muzzleOffsetM.ToString("0.000")
                        + " expected " + unclamped.ToString("0.000"));
                    // The visible barrel tip must match the physical muzzle within 0.2*s.
                    Need(r.visibleMuzzleErrM <= 0.2f * r.scale,
                        "visible muzzle " + r.visibleMuzzleErrM.ToString("0.000")
                        + " m from physical");
                }
                // This holds whether or not the muzzle was clamped.
                Need(!duel.LayeredModel.Contains(mz.x, mz.y),
                    "muzzle inside terrain");
            })) yield break;

            // The capture is taken only after the muzzle step has passed.
            yield return Capture(r, "preshot");

            // CAMERA/IDLE STABILITY: the camera must not move while aiming
            // and the carriers must not drift while idle.
            var idle0 = Positions();
            // Reference camera pose for both the aim-drift check and the flight-lift measurement.
            var c0 = duel.ArenaCamera.transform.position;
            float o0 = duel.ArenaCamera.orthographicSize;
            // Twenty aim changes sweep angle 15 to 72 degrees and strength 0.2 to 0.96, one per
            // frame. Drift is the camera's position change plus its ortho change, and it must stay
            // below 1e-3.
            for (int i = 0; i < 20; i++)
            {
                duel.SetDragAim(15f + 3f * i, 0.2f + 0.04f * i);
                yield return null;
                r.cameraAimDrift = Mathf.Max(r.cameraAimDrift,
                    (duel.ArenaCamera.transform.position - c0).magnitude
                    + Mathf.Abs(duel.ArenaCamera.orthographicSize - o0));
            }
            // Forty extra frames before comparing carrier positions, so any idle drift has time to
            // show up.
            yield return Frames(40);
            r.idleDriftM = MaxDelta(idle0, Positions());
            if (!Try(r, "camera/idle", () =>
            {
                Need(r.cameraAimDrift < 1e-3f, "camera moved while aiming " + r.cameraAimDrift);
                Need(r.idleDriftM < 1e-3f, "idle drift " + r.idleDriftM);
            })) yield break;

            // Local MANUAL move: grounded, others still.
            int me = duel.ActivePlayer;
            // Snapshots of all positions and the remaining move budget before the manual move.
            var before = Positions();
            float moves0 = duel.MovesRemaining;
            // A side-0 carrier steps toward negative x and any other side toward positive x, ten
            // steps of 0.05 each, one per frame.
            float dir = duel.SideOf(me) == 0 ? -1f : 1f;
            for (int i = 0; i < 10; i++) { duel.MoveActive(dir * 0.05f); yield return null; }
            yield return Frames(20);
            if (!Try(r, "move", () =>
            {
                var after = Positions();
                // The move passes if the carrier travelled more than 0.1 m or more than 0.1 of the
                // move budget was spent; other carriers must stay within 1e-3.
                r.moveM = Mathf.Abs(after[me].x - before[me].x);
                r.movesUsed = moves0 - duel.MovesRemaining;
                r.othersMovedM = MaxDelta(before, after, me);
                Need(r.moveM > 0.1f || r.movesUsed > 0.1f, "manual move had no effect " + r.moveM);
                Need(r.othersMovedM < 1e-3f, "other carriers moved " + r.othersMovedM);
                Need(duel.UnitGrounded(me), "mover unsupported");
            })) yield break;

            // AIM from the actual muzzle at an enemy capsule; shoot and
            // require an impact within 0.30 m of the predicted contact.
            float[] hp0 = null, hpImpact;
            // Snapshots are taken inside the aim step immediately before Fire, so the impact
            // checks measure only this shot.
            int solid0 = 0, impacts0 = 0, shots0 = 0;
            if (!Try(r, "aim", () =>
            {
                // The shot search uses the row's measured scale, so the predicted contact reflects
                // the scaled capsule.
                Need(FindShot(r.scale, out r.aimAngle, out r.aimStrength,
                        out r.target, out r.predicted, out r.bandShot),
                    "no clear shot to an opponent");
                // Above scale 1 without a band shot, the hitbox scale is supported only by the
                // impact point matching the scaled prediction, so a warning is recorded.
                if (r.scale > 1f && !r.bandShot)
                    r.warnings.Add("no shot found that only the scaled capsule "
                        + "explains; hitbox scale proven only by contact point");
                duel.SetDragAim(r.aimAngle, r.aimStrength);
                // Health, solid cell count, impact count and shot count are captured before
                // firing.
                hp0 = Hp(); solid0 = Solid();
                impacts0 = duel.ImpactsResolved; shots0 = duel.ShotsFired;
                Need(duel.Fire(), "Fire refused");
            })) yield break;

            // Waits up to 15 s for either a new resolved impact or the end of flight.
            yield return Wait(() =>
            {
                // Lift is the camera's climb along its own up axis divided by the initial view
                // height (2 times ortho). Example: ortho 10 and a rise of 3 give 0.15.
                r.maxFlightLift = Mathf.Max(r.maxFlightLift,
                    Vector3.Dot(duel.ArenaCamera.transform.position - c0,
                                duel.ArenaCamera.transform.up)
                    / (2f * o0));
                return duel.ImpactsResolved > impacts0
                    || (!duel.IsFlying && duel.Phase != "Flight");
            }, 15f);
            hpImpact = Hp();
            if (!Try(r, "impact", () =>
            {
                // Flight lift may reach 20% of the view height, with a small tolerance.
                Need(r.maxFlightLift <= 0.201f,
                    "flight lift exceeded 20%: " + r.maxFlightLift);
                // Exactly one new impact is required; a timeout or a miss fails the step.
                Need(!timedOut && duel.ImpactsResolved == impacts0 + 1,
                    "shot did not resolve an impact (missed?)");
                r.impact = duel.LastImpact;
                r.impactErrM = Vector2.Distance(r.impact, r.predicted);
                // The actual impact must land within 0.30 m of the contact predicted from the
                // scaled capsule.
                Need(r.impactErrM <= 0.30f, "impact " + r.impact + " vs predicted " + r.predicted
                     + " (origin or hit shape differs from the specified scaled body)");
                // Damage is measured on the predicted target and must be at least 33.9.
                r.targetDamage = hp0[r.target] - hpImpact[r.target];
                Need(r.targetDamage >= 33.9f, "target took " + r.targetDamage + " (not a direct hit)");
                // Teammates on the shooter's side, other than the shooter, must take no damage
                // from the shot.
                for (int i = 0; i < duel.UnitCount; i++)
                    if (i != me && duel.SideOf(i) == duel.SideOf(me))
                        r.teammateDamage = Mathf.Max(r.teammateDamage, hp0[i] - hpImpact[i]);
                Need(r.teammateDamage <= 0f, "teammate damaged " + r.teammateDamage);
            })) yield break;

            // Settled grounding, no fall damage.
            yield return Wait(() => { return Idle; }, 20f);
            // Waits up to 20 s for idle, then 30 more frames so settling effects have finished.
            yield return Frames(30);
            if (!Try(r, "settle", () =>
            {
                Need(!timedOut, "settle timeout");
                var hpNow = Hp();
                // Health is compared with the post-impact snapshot, so any loss here happened
                // while settling.
                for (int i = 0; i < hpNow.Length; i++)
                    r.settleHpLoss = Mathf.Max(r.settleHpLoss, hpImpact[i] - hpNow[i]);
                Need(r.settleHpLoss <= 0f, "hp lost while settling (fall damage?) " + r.settleHpLoss);
                // The solid cell count must have dropped, proving the impact carved terrain.
                r.removedCells = solid0 - Solid();
                Need(r.removedCells > 0, "impact carved no terrain");
                r.groundedAfter = true;
                // Only living carriers need ground support after settling.
                for (int i = 0; i < duel.UnitCount; i++)
                    if (duel.Living(i) && !duel.UnitGrounded(i)) r.groundedAfter = false;
                Need(r.groundedAfter, "living carrier unsupported after settle");
            })) yield break;
            // The post-destruction image is only captured for scaled options.
            if (r.scale > 1f)
                yield return Capture(r, "postdestruction");

            // Computer becomes active and FIRES (hard criterion); the
            // turn returns to the human afterwards.
            int turnAfterHuman = duel.TurnNumber;
            // Shot count and turn number after the human shot are the reference for the computer
            // turn.
            int shotsHuman = duel.ShotsFired;
            // Waits up to 10 s for the computer's turn or the match end; a timeout here still goes
            // on to the shot wait.
            yield return Wait(() => duel.IsComputerTurn || duel.IsFinished, 10f);
            // Up to 40 s for the computer to fire, then up to 40 s for the turn to move on and
            // return to the human with nothing in flight.
            if (!duel.IsFinished)
            {
                yield return Wait(() => duel.ShotsFired > shotsHuman
                                       || duel.IsFinished, 40f);
                r.aiFired = duel.ShotsFired > shotsHuman;
                r.aiShots = duel.ShotsFired - shotsHuman;
                yield return Wait(() => duel.IsFinished
                                        || (Idle && duel.TurnNumber > turnAfterHuman
                                            && !duel.IsComputerTurn), 40f);
                // A finished match also counts as the turn having advanced.
                r.aiTurnAdvanced = duel.IsFinished || duel.TurnNumber > turnAfterHuman;
            }
            else { r.aiFired = r.aiTurnAdvanced = true; r.warnings.Add("match finished on the human shot"); }
            if (!Try(r, "ai", () =>
            {
                Need(r.aiFired, "computer never fired");
                Need(r.aiTurnAdvanced, "turn did not return after the computer shot");
            })) yield break;
            // Reached only when every step passed; the row is then marked passed and done.
            r.pass = true;
            r.step = "done";
            Debug.Log("MM2_LAYOUT_PROOF64 ROW PASS " + r.option + " " + r.cell
                      + " s=" + r.scale + " red=" + r.reduction.ToString("0.000")
                      + " impactErr=" + r.impactErrM.ToString("0.00") + " band=" + r.bandShot);
        }

        /// <summary>
        /// Finds the row for a cell and the option at that index by the option's name; returns null
        /// when that job never ran.
        /// </summary>
        private Row Find(string cell, int optionIndex)
        {
            string name = Api.Options[optionIndex].ToString();
            return report.rows.Find(x => x.cell == cell && x.option == name);
        }

        private static string[] RunCells
        {
            get
            {
                // The --mm2-layout-proof-cell value limits the run to one cell only if it names a
                // known cell; otherwise all cells run.
                var argv = MM2LaunchArgs.All;
                int i = Array.IndexOf(argv, "--mm2-layout-proof-cell");
                if (i >= 0 && i + 1 < argv.Length
                    && Array.IndexOf(Api.Cells, argv[i + 1]) >= 0)
                    return new[] { argv[i + 1] };
                return Api.Cells;
            }
        }

        // Cross-option assertions per cell: same seed/roster/wind and camera
        // as Original, equal separation within a closeness group, muzzle,
        // rig, projected size and hit area ratios against Original, and
        // 20% closer distinctly closer than 10% closer.
        private void CrossChecks()
        {
            // Compares every scaled option's row against the Original row of the same cell.
            foreach (var cell in RunCells)
            {
                // Index 0 is Original.
                var orig = Find(cell, 0);
                for (int close = 0; close < 2; close++)
                {
                    // close 0 covers options 1 to 3 (10% closer) and close 1 covers 4 to 6 (20%
                    // closer); first is the +10% option of the group.
                    var first = Find(cell, 1 + close * 3);
                    for (int step = 0; step < 3; step++)
                    {
                        var cur = Find(cell, 1 + close * 3 + step);
                        // Example: close 1, step 2 gives option index 6, label "20% closer +30"
                        // and expected ratio 1.3.
                        float expectRatio = 1.1f + 0.1f * step;
                        string c = cell + " " + (10 + close * 10) + "% closer +" + (10 + step * 10);
                        // A missing row, or one that failed before recording its crew, is reported
                        // as a failed check and the other comparisons are skipped for it.
                        if (orig == null || first == null || cur == null
                            || cur.kinds.Count == 0)
                        { Add(c + " rows present", false, ""); continue; }
                        Add(c + " same seed/roster/wind",
                            orig.seed == cur.seed && orig.windLevel == cur.windLevel
                            && string.Join(",", orig.kinds) == string.Join(",", cur.kinds),
                            cur.seed.ToString());
                        // Camera x is not compared, only y, z, ortho size and rotation.
                        Add(c + " identical Original camera zoom/orientation/vertical framing",
                            Mathf.Abs(orig.cameraPosition.y-cur.cameraPosition.y)<1e-3f
                            && Mathf.Abs(orig.cameraPosition.z-cur.cameraPosition.z)<1e-3f
                            && Mathf.Abs(orig.cameraOrtho-cur.cameraOrtho)<1e-3f
                            && Quaternion.Angle(orig.cameraRotation,cur.cameraRotation)<1e-3f,
                            orig.cameraPosition+" "+orig.cameraOrtho+" / "+cur.cameraPosition+" "+cur.cameraOrtho);
                        // All three sizes in a closeness group must share the group's separation
                        // within 7 cm.
                        Add(c + " identical group separation",
                            Mathf.Abs(first.sepM - cur.sepM) <= 7e-2f, first.sepM + "/" + cur.sepM);
                        // A clamped muzzle fails this check, because the ratio below would then be
                        // meaningless.
                        Add(c + " launcher unclamped", !cur.clampedMuzzle,
                            "tipErr=" + cur.visibleMuzzleErrM);
                        // Unscaled reach at 45 degrees, matching the expression Job uses before
                        // multiplying by scale.
                        float unscaledReach = new Vector2(
                            MM2BodyGeometry.BasePivotX + MM2BodyGeometry.BaseBarrel * Mathf.Cos(45f * Mathf.Deg2Rad),
                            MM2BodyGeometry.BaseCenterY + MM2BodyGeometry.BaseBarrel * Mathf.Sin(45f * Mathf.Deg2Rad)).magnitude;
                        Add(c + " muzzle ratio vs scale1",
                            Mathf.Abs(cur.muzzleOffsetM / unscaledReach - expectRatio) <= 0.025f,
                            (cur.muzzleOffsetM / unscaledReach).ToString("0.000"));
                        // Visible heights are compared unit by unit; a differing unit count fails,
                        // and a zero Original height gives a ratio of 0, which fails.
                        bool heightSizes = orig.visibleHeights.Count == cur.visibleHeights.Count;
                        float heWorst = 0;
                        for (int i = 0; heightSizes && i < orig.visibleHeights.Count; i++)
                        {
                            // Each unit's height ratio must lie within 0.06 of the expected scale.
                            float heRatio = orig.visibleHeights[i] > 0
                                ? cur.visibleHeights[i] / orig.visibleHeights[i] : 0f;
                            heWorst = Mathf.Max(heWorst, Mathf.Abs(heRatio - expectRatio));
                        }
                        Add(c + " rig ratio vs scale1", heightSizes && heWorst <= 0.06f,
                            "worst |ratio-scale|=" + heWorst.ToString("0.000"));
                        // Screen projection must match the same ratio against
                        // the displayed Original.
                        bool projectedSizes = orig.projectedHeightsPixels.Count == cur.projectedHeightsPixels.Count;
                        // Projected pixel heights use the tighter tolerance 0.025.
                        float projWorst = 0;
                        for (int i = 0; projectedSizes && i < orig.projectedHeightsPixels.Count; i++)
                            projWorst = Mathf.Max(projWorst, Mathf.Abs(cur.projectedHeightsPixels[i] / orig.projectedHeightsPixels[i] - expectRatio));
                        Add(c + " projected carrier size vs displayed Original",
                            projectedSizes && projWorst <= 0.025f, "worst |screen ratio-scale|=" + projWorst);
                        // The hit area must grow with the square of the scale: 1.21, 1.44 or 1.69.
                        Add(c + " hit area ratio vs scale1",
                            Mathf.Abs(cur.hitAreaRatio - expectRatio * expectRatio) < 1e-3f,
                            cur.hitAreaRatio.ToString("0.000"));
                    }
                }
                // 20%-closer is distinctly CLOSER than 10%-closer.
                var near10 = Find(cell, 1); var near20 = Find(cell, 4);
                // Option 4 (20% closer +10%) must be at least 0.1 m closer than option 1 (10%
                // closer +10%).
                if (near10 != null && near20 != null)
                    Add(cell + " 20% closer than 10%",
                        near20.sepM < near10.sepM - 1e-1f,
                        near10.sepM + " > " + near20.sepM);
                // The Original row must have been measured at scale 1.
                if (orig != null)
                    Add(cell + " Original unscaled", Mathf.Abs(orig.scale - 1f) < 1e-3f,
                        "s=" + orig.scale);
            }

        }

        // Switching between options restarts the match: a held pull is
        // cancelled, an in-flight shot is ignored, and a switch during the
        // computer turn keeps the queued action out of the new match.
        private IEnumerator SwitchTests()
        {
            // Each scenario row waits for a stable human turn first, so a computer turn left over
            // from the previous case has finished before it starts.
            var opts = Api.Options;

            // (a) switch while a pull is HELD (never fired).
            var fresh20Plus30 = Find(DefaultCell, 6);
            // The earlier job rows for the default cell act as fresh-start references; either is
            // null when that cell did not run.
            var fresh10Plus10 = Find(DefaultCell, 1);
            // Starts the 10% closer +10% option, arms a held pull, then switches to option 6.
            var ht = new Row { option = "switch-held-pull", cell = DefaultCell };
            report.rows.Add(ht);
            if (Try(ht, "start", () =>
            {
                Api.Open(menu);
                Need(Api.Start(menu, opts[1], DefaultCell), "start refused");
            }))
            {
                // Each later step runs only if the previous wait did not time out.
                yield return StableHuman(60f);
                // The match id before the switch proves a restart happened.
                int match0 = duel.MatchId;
                if (!timedOut && Try(ht, "pull+switch", () =>
                {
                    // Programmatic held pull, then switch.
                    duel.SetDragAim(62f, 0.85f);
                    // The pull is held through the duel's flags, without real pointer input.
                    duel.PointerAimArmed = true;
                    duel.PointerAimHeld = true;
                    Need(Api.Switch(menu, duel, opts[6]), "SwitchLayoutTest refused");
                }))
                {
                    yield return StableHuman(60f);
                    // The drag component is optional; a missing one skips its pull check.
                    var drag = FindFirstObjectByType<MM2DragLaunch>();
                    if (Try(ht, "after", () =>
                    {
                        Need(!timedOut, "no human turn after switch");
                        // After the switch no pull flag may remain, and a new match id is
                        // required.
                        Need(!duel.PointerAimHeld && !duel.PointerAimArmed
                             && (drag == null || !drag.PullHeld),
                             "stale pull survived the switch");
                        Need(duel.MatchId != match0, "match not restarted");
                        Need(Api.Current.Equals(opts[6]) && Mathf.Abs(Api.CarrierScale - BigScale) < 5e-3f
                             && Api.Chip.Contains(ExpectedLabels[6]),
                             "switch not applied");
                        // The restart stays on the chosen cell.
                        Need(scene.Suite.CellId == DefaultCell,
                             "cell changed on switch");
                        // Fresh-start determinism against the earlier job row.
                        Need(duel.ShotsFired == 0 || (fresh20Plus30 != null
                            && fresh20Plus30.firstTurnComputer),
                            "stale shot count " + duel.ShotsFired);
                        // The restarted match must match the fresh job row for option 6 in seed,
                        // wind, initial drag strength and camera position.
                        if (fresh20Plus30 != null)
                        {
                            Need(duel.Seed == fresh20Plus30.seed
                                 && duel.WindLevel == fresh20Plus30.windLevel,
                                 "seed/wind differ from a fresh start");
                            Need(Mathf.Abs(duel.DragStrength - fresh20Plus30.initialDragStrength)
                                 < 1e-4f, "aim strength carried over " + duel.DragStrength);
                            Need((duel.ArenaCamera.transform.position
                                  - fresh20Plus30.cameraPosition).magnitude < 1e-3f,
                                 "camera differs from a fresh start");
                        }
                    })) ht.pass = true;
                }
            }

            // (b) switch WHILE FIRED: ignore that projectile.
            var fl = new Row { option = "switch-in-flight", cell = DefaultCell };
            // Fires at 45 degrees and 0.6, waits one frame with the shot in flight, then switches
            // to option 1.
            report.rows.Add(fl);
            // Waits up to 30 s for a human turn before firing.
            yield return StableHuman(30f);   // await any AI this case owes
            if (!timedOut && Try(fl, "fire+switch", () =>
            {
                // The held flag left over from the first case is cleared so Fire is not blocked.
                duel.PointerAimHeld = false;
                duel.SetDragAim(45f, 0.6f);
                Need(duel.Fire(), "Fire refused");
                Need(duel.IsFlying, "not flying");
            }))
            {
                // One frame lets the shot begin flying before the switch.
                yield return null;                     // one flight frame
                if (Try(fl, "switch", () =>
                {
                    Need(Api.Switch(menu, duel, opts[1]), "SwitchLayoutTest refused");
                }))
                {
                    yield return StableHuman(60f);
                    // Another 240 frames gives any leftover flight time to land before the counts
                    // are read.
                    yield return Frames(240);   // let any stale flight finish
                    if (Try(fl, "after", () =>
                    {
                        Need(!timedOut, "no human turn after switch");
                        // Without an AI first turn, nothing may have fired
                        // into the new match.
                        if (fresh10Plus10 == null || !fresh10Plus10.firstTurnComputer)
                            Need(duel.ShotsFired == 0 && duel.ImpactsResolved == 0,
                                 "stale projectile resolved: shots " + duel.ShotsFired
                                 + " impacts " + duel.ImpactsResolved);
                        // No projectile object with that name may remain in the scene.
                        Need(!duel.IsFlying && GameObject.Find("Moonmail parcel") == null,
                             "orphan projectile visual");
                        // The switch back must apply option 1's scale of 1.1.
                        Need(Api.Current.Equals(opts[1]) && Mathf.Abs(Api.CarrierScale - 1.1f) < 0.001f,
                             "switch back to +10 not applied");
                    })) fl.pass = true;
                }
            }

            // (c) switch once the computer turn is active: the queued
            // computer action must not fire into the new match.
            var cp = new Row { option = "switch-during-ai", cell = DefaultCell };
            // Fires a human shot, waits for the computer's turn with nothing in flight, and
            // switches to option 3 during it.
            report.rows.Add(cp);
            // Waits up to 30 s for any computer turn still pending.
            yield return StableHuman(30f);   // drain any AI this case owes
            if (!timedOut && Try(cp, "human shot", () =>
            {
                duel.SetDragAim(45f, 0.6f);
                Need(duel.Fire(), "Fire refused");
            }))
            {
                // The switch happens only once the computer turn is active and the human shot has
                // landed.
                yield return Wait(() => duel.IsComputerTurn && !duel.IsFlying, 30f);
                if (!timedOut && Try(cp, "switch", () =>
                {
                    Need(Api.Switch(menu, duel, opts[3]), "SwitchLayoutTest refused during AI turn");
                }))
                {
                    // Five frames for the restart to begin, a stable human turn, then 180 frames
                    // for any queued computer action to surface.
                    yield return Frames(5);
                    yield return StableHuman(60f);
                    yield return Frames(180);
                    if (Try(cp, "after", () =>
                    {
                        Need(!timedOut, "no human turn after switch");
                        // Without an AI first turn at this cell, no shot
                        // may have fired into the new match.
                        var fresh10Plus30 = Find(DefaultCell, 3);
                        // Zero shots are only required when that cell's fresh option-3 row did not
                        // start with a computer turn.
                        if (fresh10Plus30 == null || !fresh10Plus30.firstTurnComputer)
                        {
                            Need(duel.ShotsFired == 0,
                                 "stale AI action fired into the new match");
                        }
                        // Only the option is checked here; scale was covered in the job rows.
                        Need(Api.Current.Equals(opts[3]),
                             "switch not applied");
                    })) cp.pass = true;
                }
            }
        }

        // Player route without Exit: go to the Main menu and start an
        // ordinary One Player match, which must be unscaled, unlabelled
        // and use the saved spacing.
        private IEnumerator LeaveWithoutExit()
        {
            // Starts option 4 in the lab, then goes to Main without ExitLayoutTest and starts an
            // ordinary One Player match.
            var r = new Row { option = "main-menu-then-ordinary-match", cell = DefaultCell };
            report.rows.Add(r);
            if (!Try(r, "start", () =>
            {
                Api.Open(menu);
                // Index 4 is 20% closer +10%.
                Need(Api.Start(menu, Api.Options[4], DefaultCell), "start refused");
            })) yield break;
            yield return StableHuman(60f);
            if (!Try(r, "leave", () =>
            {
                Need(!timedOut, "lab match not ready");
                // Opening Main alone must clear the lab for the next ordinary match.
                menu.OpenMain();
                // Ordinary route: a tile from the saved spacing bank.
                var bankNow = MM2Spacing.Bank(savedSpacing);
                // Uses the default cell if the saved spacing's bank contains it, otherwise the
                // bank's first tile.
                int ti = Array.IndexOf(bankNow, DefaultCell);
                string cell = ti >= 0 ? DefaultCell : bankNow[0];
                r.cell = cell;
                Need(MM2ArenaSuiteProof.TrySplit(cell, out var arena, out _, out var terrain), "bad cell");
                menu.OpenOnePlayer();
                var avail = new List<CarrierKind>();
                foreach (var k in MM2Roster.All)
                    if (menu.CrewPicks.Available(k)) avail.Add(k);
                // The same first-four-available crew rule as the Start fallback.
                Need(avail.Count >= 4 && menu.StartCrewMatch(
                        new[] { avail[0], avail[1] }, new[] { avail[2], avail[3] }, arena, terrain),
                    "ordinary crew match refused");
            })) yield break;
            // Waits up to 60 s for a loaded suite, a started turn and idle.
            yield return Wait(() => scene.Suite != null && duel.TurnNumber > 0 && Idle, 60f);
            yield return Frames(20);
            if (Try(r, "ordinary", () =>
            {
                // An ordinary match must show no lab state: inactive, scale 1 and an empty chip.
                Need(!Api.Active && Mathf.Abs(Api.CarrierScale - 1f) < 1e-4f
                     && Api.Chip.Length == 0,
                     "ordinary One Player match after Main menu is lab-scaled/labelled: "
                     + MM2LayoutLab.Describe());
                // The saved spacing, not the lab's, must be active.
                Need(MM2Spacing.Active == savedSpacing,
                     "ordinary match applied " + MM2Spacing.Active);
            })) r.pass = true;

            // Returns to Main and ignores any error, so the exit scenario starts from a known
            // page.
            try { menu.OpenMain(); } catch (Exception) { }
        }

        // Exit and normal-match isolation: back to Original, preferences
        // and online loading untouched, normal match unscaled.
        private IEnumerator ExitAndIsolation()
        {
            // The cell starts empty and is filled in once the normal match's tile is known.
            var r = new Row { option = "exit+normal-isolation", cell = "" };
            report.rows.Add(r);
            if (!Try(r, "lab start", () =>
            {
                Api.Open(menu);
                // Index 2 is 10% closer +20%.
                Need(Api.Start(menu, Api.Options[2], DefaultCell), "start refused");
            })) yield break;
            yield return StableHuman(60f);
            if (!Try(r, "exit", () =>
            {
                // The lab must still be enabled from the start above.
                Need(MM2LayoutLab.Enabled, "lab not enabled before exit");
                // An online load never applies the lab scale; an offline
                // load of the lab cell does.
                var labCell = MM2LayoutLab.Cell;
                // The scale the lab's current option should produce on an offline load.
                float labScale = MM2LayoutLab.ScaleOf(MM2LayoutLab.Option);
                // An online load must stay at scale 1 and request Uniform30; the offline probe on
                // the same cell must reproduce the lab scale, showing the probe itself can detect
                // scaling.
                float networkL = Api.ScaleAfterLoad(true, labCell);
                float offlineL = Api.ScaleAfterLoad(false, labCell);
                Need(Mathf.Abs(networkL - 1f) < 1e-4f,
                     "online load applied lab scale " + networkL);
                Need(Api.RequestedAfterLoad(true, labCell) == MM2SpacingOption.Uniform30,
                     "online load did not request the shared geometry");
                Need(Mathf.Abs(offlineL - labScale) < 1e-3f,
                     "control: offline lab load did not apply +30 (" + offlineL + ")");
                // Both probes revert, so the running match's scale must be unchanged.
                Need(Mathf.Abs(Api.CarrierScale - labScale) < 1e-3f,
                     "probe did not revert the loaded match scale");
                // After Exit the lab must be inactive at scale 1.
                Api.Exit(menu);
                Need(!Api.Active && Mathf.Abs(Api.CarrierScale - 1f) < 1e-4f,
                     "Layout Test still active after exit");
                // Neither the selected spacing nor the stored preference may have changed since
                // Run started.
                Need(MM2Spacing.Selected == savedSpacing
                     && PlayerPrefs.GetInt("mm2.spacing57.v1", -1) == savedPref,
                     "saved spacing preference changed by Layout Test");
                // After exit, an offline load of the default cell must be unscaled.
                Need(Mathf.Abs(Api.ScaleAfterLoad(false, DefaultCell) - 1f) < 1e-4f,
                     "offline load after exit still lab-scaled");
                menu.OpenMain();
                menu.OpenOnePlayer();
                var full = new List<CarrierKind>();
                foreach (var k in MM2Roster.All)
                    if (menu.CrewPicks.Available(k)) full.Add(k);
                Need(full.Count >= 4, "fewer than four carriers");
                // The normal match uses the first tile of the saved spacing bank.
                var bankNow = MM2Spacing.Bank(savedSpacing);
                // An empty bank fails the step before indexing into it.
                Need(bankNow != null && bankNow.Length > 0, "empty bank");
                Need(MM2ArenaSuiteProof.TrySplit(bankNow[0], out var tn, out _, out var tt), "bad cell");
                r.cell = bankNow[0];
                // The normal match uses the first four available carriers on the bank's first
                // tile.
                Need(menu.StartCrewMatch(
                        new[] { full[0], full[1] }, new[] { full[2], full[3] }, tn, tt),
                    "normal crew match refused");
            })) yield break;
            // Waits up to 60 s for a loaded, started and idle match.
            yield return Wait(() => scene.Suite != null && duel.TurnNumber > 0 && Idle, 60f);
            yield return Frames(30);   // settle presentation + idle
            if (Try(r, "normal", () =>
            {
                Need(!timedOut, "normal match not ready");
                Need(!Api.Active && Mathf.Abs(Api.CarrierScale - 1f) < 1e-4f,
                     "Layout Test scale leaked into a normal match");
                Need(MM2Spacing.Active == savedSpacing,
                     "normal match applied " + MM2Spacing.Active
                     + " not " + savedSpacing);
            })) r.pass = true;
            // Goes back to the Layout Test page so the run ends where a tester expects it; failure
            // is only a warning here, and the check below decides.
            try { menu.OpenMain(); Api.Open(menu); }
            catch (Exception e) { r.warnings.Add("return to Layout Test page: " + e.Message); }
            yield return Frames(5);
            // The detail reports which menu page is showing.
            Add("proof returns to the Layout Test page",
                Api.OnLayoutTestPage(menu), "page " + menu.Current);
        }
        /// <summary>
        /// Releases the automation lock and restores handedness, volume and the spacing selection,
        /// which is assigned only when it differs from the snapshot. The report is then written as
        /// indented JSON, the summary line is logged, and with ExitFlag the application quits with
        /// code 0 on pass and 1 otherwise.
        /// </summary>
        private void Finish()
        {
            MM2Spacing.AutomationLock = false;
            MM2Handedness.RightHanded = savedRight;
            AudioListener.volume = savedVolume;
            // Restore the original spacing selection.
            if (MM2Spacing.Selected != savedSpacing)
                MM2Spacing.Selected = savedSpacing;
            // A run with no checks at all counts as failed.
            bool pass = report.total > 0 && report.passed == report.total;
            try
            {
                // A failed write is only logged; the verdict and exit code do not depend on it.
                File.WriteAllText(Path.Combine(outDir, "layout-proof64.json"),
                    JsonUtility.ToJson(report, true));
            }
            catch (Exception e) { Debug.Log("MM2_LAYOUT_PROOF64 json write failed " + e.Message); }
            Debug.Log("MM2_LAYOUT_PROOF64_END " + (pass ? "PASS " : "FAIL ")
                      + report.passed + "/" + report.total + " out=" + outDir);
            if (MM2LaunchArgs.Has(ExitFlag)) Application.Quit(pass ? 0 : 1);
        }

        // ------------------------------------------------------------------
        [Serializable]
        private sealed class Check
        {
            /// <summary>
            /// One entry per Add call, in the order the checks ran.
            /// </summary>
            public string name; public bool pass; public string detail;
        }
        [Serializable]
        private sealed class MenuCapture
        {
            public string label;
            public string path;
            public int width;
            public int height;
            /// <summary>
            /// The offered roster is read when each capture record is created, so it reflects the
            /// roster at that moment.
            /// </summary>
            public string[] offered = Array.ConvertAll(MM2Roster.Selectable,
                k => k.ToString());
            /// <summary>
            /// Build tag written with every capture record.
            /// </summary>
            public string build = "64";
            public string provenance =
                "Ordinary runtime framebuffer including actual IMGUI menu; automated navigation, not physical-touch evidence";
        }
        [Serializable]
        private sealed class Row
        {
            /// <summary>
            /// Identity and display fields; label and shownLabel stay null for the scenario rows,
            /// which set option and cell only.
            /// </summary>
            public string option, label, cell, playedCell, registrationSha256, shownLabel;
            public bool pass, clampedMuzzle, firstTurnComputer, bandShot;
            public bool aiFired, aiTurnAdvanced, groundedAfter;
            public float cameraAspect, baselineSeparationM, expectedSeparationM, hitAreaRatio, maxFlightLift;
            /// <summary>
            /// Measured values in metres unless the name says otherwise; they stay 0 for steps that
            /// never ran.
            /// </summary>
            public float scale, d0M, sepM, reduction, mirrorDxM, slotAsymM,
                feetYAsymM, cameraOrtho, cameraAimDrift, idleDriftM,
                initialDragStrength, muzzleOffsetM, visibleMuzzleErrM, moveM,
                movesUsed, othersMovedM, aimAngle, aimStrength, impactErrM,
                targetDamage, teammateDamage, settleHpLoss;
            public int visualObstaclesAtSpawn,
                seed, windLevel, matchId, turn, target, removedCells, aiShots;
            public Vector3 cameraPosition;
            public Quaternion cameraRotation;
            public Vector2 predicted, impact;
            public List<float> projectedHeightsPixels = new List<float>();
            public List<Rect> carrierViewportBounds = new List<Rect>();
            /// <summary>
            /// Starting both as empty strings keeps Add's detail.Length check from throwing when a
            /// row passes with no failure.
            /// </summary>
            public string failure = "", step = "";
            public List<string> kinds = new List<string>();
            public List<float> visibleHeights = new List<float>();
            public List<string> captures = new List<string>();
            public List<string> warnings = new List<string>();
        }
        [Serializable]
        private sealed class Report
        {
            /// <summary>
            /// Device model and screen size at start.
            /// </summary>
            public string device;
            public int passed, total;
            public string outDir;
            /// <summary>
            /// Chosen when the report is constructed, depending on whether the code runs inside the
            /// editor.
            /// </summary>
            public string provenance = Application.isEditor
                ? "Unity gameplay renderer at iPhone aspect (2622x1206), actual build64 shipping geometry/rig/camera; world-only RenderTexture, no IMGUI HUD; NOT physical device"
                : "Native runtime opt-in proof; ScreenCapture from the actual executing device, including HUD. Device identity recorded separately.";
            /// <summary>
            /// Explains which separation is the comparison denominator and which is only a
            /// diagnostic.
            /// </summary>
            public string comparisonReference = "Actual fitted build61 Uniform30 baseline. baselineSeparationM is comparison denominator; d0M is legacy raw-source diagnostic, retained only for pinned Original provenance.";
            public string build = "64";
            public string note = "QA opt-in runtime proof (shipping Layout Test actions, automated input), not physical touch evidence";
            /// <summary>
            /// JsonUtility serializes these lists in insertion order, so the manifest lists rows,
            /// checks and captures in the order they were made.
            /// </summary>
            public List<Row> rows = new List<Row>();
            public List<Check> checks = new List<Check>();
            public List<MenuCapture> menuCaptures = new List<MenuCapture>();
        }
    }
}
