/*
 * Runs a scripted capture pass over a fixed list of arenas, but only when the opt-in flag is on
 * the command line. Attach creates a persistent host after scene load. Start waits for the scene
 * objects, then for each arena starts a match, plays a duel using searched aims, carves impacts,
 * resets the terrain, and takes a shot after each stage. Each Shot pins the camera through
 * LateUpdate using three hold fields that it sets and then clears, grabs the finished frame, runs
 * Check and writes a PNG. Check combines mesh UV tests, a 2D coverage sampling of front-facing
 * triangles and pixel statistics into one PASS or FAIL line, feeding the shared failures counter
 * that picks the exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Opt-in lower terrain review capture. Drives a deterministic
    /// opponent-hit duel on every arena through the same sequence of states
    /// (intact, duel-complete, rematch, carve-impacts, carve-edge-impacts,
    /// reset) with a fixed seed. It saves a screenshot of each state and
    /// checks that the painted facade below the floor is covered and
    /// textured.
    ///
    /// Do not combine with the other proof flags: this capture owns the
    /// scene. While a frame is captured, the camera is held at its home pose
    /// plus the settled rest lift (or lift 0 for the regression views).
    ///
    /// Output goes to --mm2-capture-output (default: persistent data path);
    /// append --mm2-capture-exit to quit with the result code.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class MM2LowerTerrainCapture : MonoBehaviour
    {
        /// <summary>
        /// Attach matches this switch exactly against each argument; without it no host object is
        /// created and nothing else here runs.
        /// </summary>
        public const string Flag = "--mm2-lower-terrain-capture";
        /// <summary>
        /// Prefix on every log line from this class, so the run's STATE, SHOT, SETTLE, PASS and
        /// FAIL lines can be filtered together.
        /// </summary>
        public const string Log = "MM2_LOWER_TERRAIN";
        // Submesh / material slot that holds the painted facade photo.
        const int PhotoSlot = 6;
        /// <summary>
        /// Passed to UnityEngine.Random.InitState once in Start; the aim search draws no random
        /// numbers itself.
        /// </summary>
        const int Seed = 20261107;
        /// <summary>
        /// Upper bound on the shots PlayDuel fires per arena; a duel still unfinished after this
        /// many is logged as a failure.
        /// </summary>
        const int MaxShots = 16;

        /// <summary>
        /// Output folder, taken from the argument after --mm2-capture-output or else a subfolder of
        /// persistentDataPath; PNGs are named arena-state-WIDTHxHEIGHT.png.
        /// </summary>
        string dir;
        /// <summary>
        /// Incremented by Fail and by every failing Check; any nonzero value makes Finish exit with
        /// code 1.
        /// </summary>
        int failures;
        /// <summary>
        /// Counts Check calls, one per Shot that got past its camera and presentation lookups.
        /// </summary>
        int checks;
        /// <summary>
        /// Both counters change only on the duel-complete shot of the first three oracle arenas;
        /// exposed counts the shots where Pixels found a positive below-floor row span.
        /// </summary>
        int reproExposed;
        int reproRequired;

        // Camera pose held across the frames of one capture.
        Camera holdCamera;
        /// <summary>
        /// LateUpdate overrides the camera only while this and holdCamera are both set; Shot sets
        /// all three hold fields and clears them afterwards or on failure.
        /// </summary>
        MM2CameraHome holdHome;
        /// <summary>
        /// Null means the held pose uses lift 0, which is how the lift0 regression views are
        /// produced.
        /// </summary>
        MM2Presentation holdPresentation;

        /// <summary>
        /// Runs once after the first scene has loaded; DontDestroyOnLoad keeps the host and its
        /// Start coroutine alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), Flag) < 0) return;
            // Audio is muted and paused here, and again before each arena in Start.
            AudioListener.volume = 0;
            AudioListener.pause = true;
            var host = new GameObject("MM2 lower terrain capture (opt-in)");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<MM2LowerTerrainCapture>();
        }

        /// <summary>
        /// Returns IEnumerator, so Unity runs Start as a coroutine, and each yield spreads the pass
        /// over many frames.
        /// </summary>
        IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "--mm2-capture-output");
            // If the output switch is the last argument and has no value, the default folder is
            // used.
            dir = at >= 0 && at + 1 < args.Length
                ? args[at + 1]
                : Path.Combine(Application.persistentDataPath, "lower-terrain-capture");
            // CreateDirectory also succeeds when the folder already exists.
            Directory.CreateDirectory(dir);
            // Makes every frame advance game time by exactly 1/60 s whatever the real frame time,
            // so frame-counted waits are fixed amounts of game time, for example Settle(90) = 1.5
            // s.
            Time.captureDeltaTime = 1f / 60f;
            UnityEngine.Random.InitState(Seed);

            MM2Scene scene = null; MM2Menu menu = null; MM2Duel duel = null;
            // Polls for up to 600 frames, 10 s of captured time, until the scene, its terrain,
            // menu and duel all exist.
            for (int attempt = 0; attempt < 600 && (menu == null || scene == null || scene.Terrain == null || duel == null); attempt++)
            {
                scene = FindFirstObjectByType<MM2Scene>();
                if (scene != null)
                {
                    menu = scene.GetComponent<MM2Menu>();
                    duel = scene.GetComponent<MM2Duel>();
                }
                yield return null;
            }
            if (menu == null || duel == null)
            {
                Debug.LogError(Log + " FAIL no MM2Menu/MM2Duel (do not combine with other proof flags)");
                Finish(1);
                yield break;
            }

            // Remembered so the player's selection can be restored once every arena has been
            // captured.
            string savedArena = menu.SelectedArenaId;
            // The build label is "repaired" when Type.GetType resolves Moonmail2.MM2FacadeExtent,
            // and "baseline" otherwise.
            Debug.Log(Log + " start screen=" + Screen.width + "x" + Screen.height + " fullScreen=" + Screen.fullScreen
                + " build=" + (Type.GetType("Moonmail2.MM2FacadeExtent") != null ? "repaired" : "baseline")
                + " captureDeltaTime=" + Time.captureDeltaTime.ToString("0.#####")
                + " camera=settled-rest-pose output=" + dir);

            foreach (string id in Arenas)
            {
                AudioListener.volume = 0;
                AudioListener.pause = true;
                // An arena that cannot be selected or started is logged, and its remaining stages
                // are skipped.
                if (!menu.SelectArena(id)) { Fail("arena=" + id + " unavailable"); continue; }
                menu.SelectMode(false);
                // Start success alone is not enough; the loaded ArenaId must also equal the
                // requested id.
                if (!menu.StartPair() || scene.ArenaId != id)
                { Fail("arena=" + id + " did not start (loaded " + scene.ArenaId + ")"); continue; }
                // 90 frames give the freshly started arena 1.5 s of game time before the intact
                // shot.
                yield return Settle(90);
                yield return Shot(scene, duel, id, "intact", false);

                // A failing PlayDuel logs and returns early, but the later stages still run for
                // the same arena.
                yield return PlayDuel(scene, duel, id);
                yield return Settle(240);       // let the duel's marks settle
                LogState(scene, duel, id, "duel-complete");
                yield return Shot(scene, duel, id, "duel-complete", false);
                // The same state with the camera held at lift 0.
                yield return Shot(scene, duel, id, "duel-complete-lift0", true);
                // After a rematch, the next shot records the arena as it is once the duel's marks
                // should be cleared.
                menu.Rematch();
                yield return Settle(90);
                yield return Shot(scene, duel, id, "rematch", false);

                // Three rounds of impacts across the deck.
                for (int i = 0; i < 3; i++)
                    foreach (float x in new float[] { 6f, 24f, 39f })
                        scene.Terrain.CarveMeasured(new Vector3(x, scene.Terrain.HeightAt(x), 0),
                            2.5f, 1.25f);
                // Nine carves happen before this wait: x = 6, 24 and 39, three times each.
                // HeightAt is read for every carve, so each one is centred at the surface height
                // at that moment.
                yield return Settle(30);
                yield return Shot(scene, duel, id, "carve-impacts", false);

                // Impacts at both extreme edges of the deck.
                for (int i = 0; i < 4; i++)
                    foreach (float x in new float[] { 0.4f, 47.6f })
                        scene.Terrain.CarveMeasured(new Vector3(x, scene.Terrain.HeightAt(x), 0),
                            2.5f, 1.25f);
                // The edge positions 0.4 and 47.6 sit just inside the 48 m deck (Columns ×
                // ColumnWidth), and each is carved four times.
                yield return Settle(30);
                yield return Shot(scene, duel, id, "carve-edge-impacts", false);
                yield return Shot(scene, duel, id, "carve-edge-lift0", true);

                // The reset shot follows; it is the last stage for each arena.
                scene.Terrain.ResetTerrain();
                yield return Settle(30);
                yield return Shot(scene, duel, id, "reset", false);
            }

            // The return value of this restoring call is ignored; a failure here does not count
            // toward failures.
            if (!string.IsNullOrEmpty(savedArena)) menu.SelectArena(savedArena);
            // Zero hands Time.deltaTime back to real frame timing.
            Time.captureDeltaTime = 0;
            Debug.Log(Log + " done arenas=" + Arenas.Length + " checks=" + checks
                + " failures=" + failures + " reproExposedPadded=" + reproExposed + "/"
                + reproRequired + " output=" + dir);
            Finish(failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Counts toward the exit code as well as logging.
        /// </summary>
        void Fail(string message) { failures++; Debug.LogError(Log + " FAIL " + message); }

        /// <summary>
        /// Each yield null waits one frame; with captureDeltaTime fixed, N frames are N/60 s of
        /// game time.
        /// </summary>
        static IEnumerator Settle(int frames)
        { for (int i = 0; i < frames; i++) yield return null; }

        IEnumerator PlayDuel(MM2Scene scene, MM2Duel duel, string id)
        {
            // The loop stops at MaxShots or as soon as the duel reports finished, including when
            // it finishes during a flight.
            for (int shot = 0; shot < MaxShots && !duel.IsFinished; shot++)
            {
                // Waits at most 600 frames (10 s) for the active player to be able to act.
                for (int i = 0; i < 600 && !duel.CanAct && !duel.IsFinished; i++) yield return null;
                if (duel.IsFinished) break;
                if (!duel.CanAct) { Fail("arena=" + id + " duel never became actionable (phase=" + duel.Phase + ")"); yield break; }
                // Players are indexed 0 and 1, so the target is the other one: shooter 1 gives
                // target 0.
                int shooter = duel.ActivePlayer;
                int target = 1 - shooter;
                // Aim only simulates. The found angle and power are then applied to the real duel,
                // so the logged prediction can be compared with the actual impact.
                if (!Aim(scene, duel, shooter, target, out float angle, out float power,
                    out Vector2 predicted, out int predictedHit))
                { Fail("arena=" + id + " no deterministic aim found for player " + shooter); yield break; }
                duel.SetAim(angle, power);
                if (!duel.Fire()) { Fail("arena=" + id + " Fire refused (phase=" + duel.Phase + ")"); yield break; }
                // Waits up to 1800 frames (30 s) while the projectile flies or the phase string
                // reads "Settling".
                for (int i = 0; i < 1800 && (duel.IsFlying || duel.Phase == "Settling"); i++) yield return null;
                Debug.Log(Log + " SHOT arena=" + id + " n=" + (shot + 1)
                    + " shooter=" + shooter + " angle=" + angle.ToString("0.##") + " power=" + power.ToString("0.##")
                    + " predicted=" + predicted.ToString("F3") + " predictedHit=" + predictedHit
                    + " impact=" + duel.LastImpact.ToString("F3")
                    + " hp=" + duel.Health(0).ToString("0.#") + "/" + duel.Health(1).ToString("0.#")
                    + " carriers=" + duel.CarrierPosition(0).ToString("F3") + "/" + duel.CarrierPosition(1).ToString("F3")
                    + " phase=" + duel.Phase);
            }
            if (!duel.IsFinished) Fail("arena=" + id + " duel did not finish within " + MaxShots + " shots");
        }

        // Deterministic aim search: walks angle x power, predicting each shot
        // at a fixed 120 Hz step, preferring an opponent hit and falling back
        // to the closest near miss. No UnityEngine.Random draws.
        static bool Aim(MM2Scene scene, MM2Duel duel, int shooter, int target, out float angle,
            out float power, out Vector2 impact, out int hit)
        {
            // hit starts at -2, which no Predict result produces, because Predict reports -1 for a
            // terrain impact; it stays -2 if no candidate ever scores.
            angle = power = 0;
            impact = Vector2.zero;
            hit = -2;
            float best = float.PositiveInfinity;
            // An opponent hit outranks any near miss; a self hit never counts.
            float targetX = duel.CarrierPosition(target).x;
            Vector3 carrier = duel.CarrierPosition(shooter);
            // Fires rightward (+1) when the target is level with or right of the shooter,
            // otherwise leftward.
            int signX = duel.CarrierPosition(target).x >= carrier.x ? 1 : -1;
            Func<float, float> height = scene.Terrain.HeightAt;
            // Angles are tried in the stored order, from the middle outward. Because the search
            // returns on the first exact hit, this order decides which hitting aim is chosen.
            foreach (float candidate in AimAngles)
            {
                // Powers from 10 to 100 in 0.5 steps give 181 candidates per angle, so at most 7 ×
                // 181 = 1267 predictions.
                for (float candidatePower = 10f; candidatePower <= 100f; candidatePower += 0.5f)
                {
                    Vector2 direction = MM2Ballistics.Direction(candidate, signX);
                    // Launch starts one unit toward the target and 1.1 up from the carrier, then
                    // 1.25 further along the launch direction.
                    Vector2 origin = (Vector2)(carrier + new Vector3(signX, 1.1f, 0f))
                        + direction * 1.25f;
                    Vector2 velocity = MM2Ballistics.Launch(candidate, candidatePower, signX);
                    // Flights that leave the bounds or run out of time, and shots that would hit
                    // the shooter, are dropped entirely.
                    if (!Predict(duel, origin, velocity, height, out Vector2 point, out int victim)
                        || victim == shooter)
                        continue;
                    // A target hit scores 0. Any other impact scores its horizontal gap to the
                    // target plus 0.5, so with the final < 1.5 test a near miss qualifies only
                    // when the gap is under 1.0; for example a gap of 0.8 scores 1.3 and passes.
                    float distance = victim == target
                        ? 0f
                        : Mathf.Abs(point.x - targetX) + 0.5f;
                    // Strict less-than keeps the earliest candidate among equal scores.
                    if (distance < best)
                    {
                        best = distance;
                        angle = candidate;
                        power = candidatePower;
                        impact = point;
                        hit = victim;
                    }
                    // Ends the search at the first target hit; a better-scoring candidate cannot
                    // exist.
                    if (best == 0f)
                        return true;
                }
            }
            // When false, the out values still describe the best candidate found, or zeros with
            // hit -2 if none scored.
            return best < 1.5f;
        }

        /// <summary>
        /// Steps along the analytic trajectory at 120 Hz. For each step it sweeps the segment
        /// against terrain and both carriers and reports the earliest crossing; player is -1 for
        /// terrain, otherwise the body index.
        /// </summary>
        static bool Predict(MM2Duel duel, Vector2 origin, Vector2 velocity,
            Func<float, float> height, out Vector2 point, out int player)
        {
            point = Vector2.zero;
            player = -1;
            const float step = 1f / 120f;
            for (float time = 0f; time < MM2Ballistics.MaxFlightSeconds; time += step)
            {
                Vector2 start = MM2Ballistics.Position(origin, velocity, time);
                Vector2 end = MM2Ballistics.Position(origin, velocity, time + step);
                // 2 is a sentinel above every valid sweep fraction (0 to 1), meaning nothing was
                // crossed in this step.
                float first = 2f;
                if (MM2Ballistics.SweepTerrain(start, end, height, out float fraction))
                    first = fraction;
                int victim = -1;
                for (int body = 0; body < 2; body++)
                {
                    // The fraction variable is reused; a body hit counts only if it occurs earlier
                    // along the segment than the terrain crossing or an earlier body.
                    if (!MM2BodyGeometry.Sweep(start, end, duel.CarrierPosition(body), out fraction))
                        continue;
                    if (fraction < first)
                    {
                        first = fraction;
                        victim = body;
                    }
                }
                // A terrain crossing also returns true, with player left at -1.
                if (first <= 1f)
                {
                    // The impact point is interpolated inside the step segment at the winning
                    // fraction.
                    point = Vector2.Lerp(start, end, first);
                    player = victim;
                    return true;
                }
                // Leaving past the left margin, right limit or bottom limit ends the prediction as
                // a miss, without waiting for MaxFlightSeconds.
                if (end.x < -MM2Ballistics.MissMargin || end.x > MM2Ballistics.LegacyMissMaxX || end.y < MM2Ballistics.LegacyMissMinY)
                    return false;
            }
            // Flight time ran out without any crossing.
            return false;
        }

        void LogState(MM2Scene scene, MM2Duel duel, string id, string state)
        {
            var presentation = scene.GetComponent<MM2Presentation>();
            // Fingerprint of the terrain: 385 samples from x = 0 to 48 m every 1/8 m, heights
            // rounded to millimetres, folded with the 17/31 polynomial hash. The long wraps on
            // overflow in the default unchecked context.
            long hash = 17;
            for (int i = 0; i <= 384; i++)
                hash = hash * 31 + Mathf.RoundToInt(scene.Terrain.HeightAt(i / 8f) * 1000f);
            var cam = scene.SceneCamera;
            Debug.Log(Log + " STATE arena=" + id + " state=" + state + " phase=" + duel.Phase
                + " winner=" + duel.Winner + " shots=" + duel.ShotsFired + " impacts=" + duel.ImpactsResolved
                + " hp=" + duel.Health(0).ToString("0.#") + "/" + duel.Health(1).ToString("0.#")
                + " carriers=" + duel.CarrierPosition(0).ToString("F3") + "/" + duel.CarrierPosition(1).ToString("F3")
                + " restLift=" + (presentation != null ? presentation.RestLift.ToString("0.####") : "none")
                + " settledLift=" + (presentation != null ? presentation.RestingLift().ToString("0.####") : "none")
                + " camPos=" + cam.transform.position.ToString("F4")
                + " heightHash=" + hash);
        }

        // Re-impose the held pose every frame while a capture is in progress.
        void LateUpdate()
        {
            // Outside a Shot, the camera is left to its normal controllers.
            if (holdCamera == null || holdHome == null) return;
            // The lift is re-evaluated every frame, so the held pose follows any change in the
            // settled rest lift.
            float lift = holdPresentation != null ? holdPresentation.RestingLift() : 0f;
            // The lift moves along the home pose's own up axis, not world up, and the rotation is
            // reset to the home rotation. DefaultExecutionOrder(1000) makes this LateUpdate run
            // after components with lower order.
            holdCamera.transform.SetPositionAndRotation(
                holdHome.position + holdHome.rotation * Vector3.up * lift, holdHome.rotation);
        }

        IEnumerator Shot(MM2Scene scene, MM2Duel duel, string id, string state, bool lift0)
        {
            var cam = scene.SceneCamera;
            // The camera is held only if it carries an MM2CameraHome; the presentation is skipped
            // for lift0 so LateUpdate uses lift 0.
            holdHome = cam.GetComponent<MM2CameraHome>();
            holdPresentation = lift0 ? null : scene.GetComponent<MM2Presentation>();
            holdCamera = holdHome != null ? cam : null;
            // Both failure paths clear every hold field, so LateUpdate stops overriding before the
            // coroutine exits.
            if (holdCamera == null) { Fail("arena=" + id + " state=" + state + " no MM2CameraHome"); holdHome = null; holdPresentation = null; yield break; }
            if (!lift0 && holdPresentation == null) { Fail("arena=" + id + " state=" + state + " no MM2Presentation"); holdCamera = null; holdHome = null; yield break; }
            // Read before any held LateUpdate has run, so it records the camera position the game
            // itself produced.
            Vector3 production = cam.transform.position;
            // Two full frames render with the held pose, then the wait reaches the end of a frame,
            // when the screen grab reads a finished image.
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();   // frame completed
            // Log the production (unheld) rest position against the held one.
            if (!lift0)
                Debug.Log(Log + " SETTLE arena=" + id + " state=" + state
                    + " productionRestLift=" + holdPresentation.RestLift.ToString("0.######")
                    + " settledLift=" + holdPresentation.RestingLift().ToString("0.######")
                    + " delta=" + (holdPresentation.RestingLift() - holdPresentation.RestLift).ToString("0.######")
                    + " productionCamPos=" + production.ToString("F5")
                    + " heldCamPos=" + cam.transform.position.ToString("F5")
                    + " ortho=" + cam.orthographicSize.ToString("0.#####"));
            // The texture is built from the frame just rendered; it is inspected, encoded and then
            // destroyed so each shot does not leak a texture.
            var frame = ScreenCapture.CaptureScreenshotAsTexture();
            // Check runs before the write, and the PNG is saved whether or not the check passes.
            Check(scene, duel, id, state, lift0, frame);
            File.WriteAllBytes(Path.Combine(dir, id + "-" + state + "-" + Screen.width + "x" + Screen.height + ".png"),
                frame.EncodeToPNG());
            UnityEngine.Object.Destroy(frame);
            // Hold fields are cleared before the two trailing frames, so the normal camera
            // behaviour resumes before the next stage.
            holdCamera = null;
            holdHome = null;
            holdPresentation = null;
            yield return null;
            yield return null;
        }

        void Check(MM2Scene scene, MM2Duel duel, string id, string state, bool lift0, Texture2D frame)
        {
            var terrain = scene.Terrain;
            var cam = scene.SceneCamera;
            // -1 for arenas without an oracle entry; for those floorV becomes 0, and the size and
            // pixel-signature tests are skipped.
            int oracle = Array.IndexOf(OracleIds, id);
            // Turquoise has no oracle row, so its painted floor height comes from ProjectedFloorY
            // instead.
            bool reorder = id == "lunar-turquoise";
            var reasons = new List<string>();

            Texture facadeTexture = null;
            // The first terrain renderer with a material in the photo slot supplies the texture,
            // read from _BaseMap when the shader has it, otherwise mainTexture.
            foreach (var renderer in terrain.GetComponentsInChildren<MeshRenderer>())
            {
                var materials = renderer.sharedMaterials;
                if (materials.Length > PhotoSlot && materials[PhotoSlot] != null)
                {
                    facadeTexture = materials[PhotoSlot].HasProperty("_BaseMap")
                        ? materials[PhotoSlot].GetTexture("_BaseMap") : materials[PhotoSlot].mainTexture;
                    break;
                }
            }
            string textureSize = facadeTexture != null ? facadeTexture.width + "x" + facadeTexture.height : "none";
            if (facadeTexture == null) reasons.Add("no-facade-texture");
            else if (oracle >= 0 && (facadeTexture.width != OracleWidths[oracle] || facadeTexture.height != OracleHeights[oracle]))
                reasons.Add("facade-size-not-oracle");

            // Required V to expose the support, with a half-texel guard.
            float floorV = oracle >= 0 ? OracleRows[oracle] / (float)OracleHeights[oracle] : 0f;
            // Example for lunar-purple: floorV = 383/1412 ≈ 0.27125, so paintedFloorY = -5 +
            // 0.27125 × 18 ≈ -0.118 world units.
            float paintedFloorY = oracle >= 0 ? OracleFloorBottom + floorV * OracleFloorSpan : OracleFloorBottom;
            if (reorder)
                paintedFloorY = ProjectedFloorY(terrain);
            // Half a texel of the oracle height, about 0.00035 for 1412 rows; non-oracle arenas
            // use a fixed 0.001, so their V only fails below -0.001.
            float guard = oracle >= 0 ? 0.5f / OracleHeights[oracle] : 0.001f;

            // Object check over the painted floor (photo slot) and support
            // fill (slot 1) triangles: any photo triangle whose lowest V lies
            // below the support row is a failure. Forward-facing front
            // triangles are collected for the coverage check.
            int photoTriangles = 0, photoBelow = 0, degenerateBelow = 0;
            // worstPx sums the screen area of offending triangles. minPositiveV holds the smallest
            // corner V over non-degenerate photo triangles and stays infinite if there are none.
            float worstPx = 0, minPositiveV = float.PositiveInfinity;
            var allFront = new List<Vector3>();
            var allUV = new List<Vector2>();
            var photoFlags = new List<bool>();
            foreach (var filter in terrain.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter.sharedMesh;
                // Meshes without a photo submesh are skipped entirely, including their
                // support-fill triangles.
                if (mesh == null || mesh.subMeshCount <= PhotoSlot) continue;
                var toWorld = filter.transform.localToWorldMatrix;
                // Shared scratch lists; each Get call replaces their contents with the current
                // mesh's data.
                mesh.GetUVs(0, uv);
                mesh.GetVertices(pos);
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    if (sub != PhotoSlot && sub != 1) continue;   // painted floor + support fill faces only
                    mesh.GetTriangles(tris, sub);
                    // Stepping by three with t + 2 < Count ignores any trailing indices that do
                    // not form a full triangle.
                    for (int t = 0; t + 2 < tris.Count; t += 3)
                    {
                        var a = toWorld.MultiplyPoint3x4(pos[tris[t]]);
                        var b = toWorld.MultiplyPoint3x4(pos[tris[t + 1]]);
                        var c = toWorld.MultiplyPoint3x4(pos[tris[t + 2]]);
                        var normal = Vector3.Cross(b - a, c - a);
                        // The cross product's length is twice the triangle area; triangles below
                        // 1e-7 are treated as degenerate.
                        bool ok = normal.magnitude > 1e-7f;
                        if (sub == PhotoSlot)
                        {
                            photoTriangles++;
                            // A triangle is judged by its lowest corner V, so a single corner
                            // below the support row flags the whole face.
                            float vMin = Mathf.Min(uv[tris[t]].y, Mathf.Min(uv[tris[t + 1]].y, uv[tris[t + 2]].y));
                            if (ok) minPositiveV = Mathf.Min(minPositiveV, vMin);
                            if (vMin < floorV - guard)
                            {
                                // Degenerate faces below the floor are counted separately because
                                // they have no visible area to add.
                                if (ok) { photoBelow++; worstPx += ScreenArea(cam, a, b, c); }
                                else degenerateBelow++;
                            }
                        }
                        // Keeps faces whose normal lies within about 45.6° of -z (cosine 0.7) and
                        // whose three corners all have z below -1.12. Each kept face adds three
                        // positions, three UVs and one flag, so flag index tri maps to entries
                        // tri×3 to tri×3+2.
                        if (ok && normal.z < -0.7f * normal.magnitude && Mathf.Max(a.z, Mathf.Max(b.z, c.z)) < -1.12f)
                        {
                            allFront.Add(a); allFront.Add(b); allFront.Add(c);
                            allUV.Add(uv[tris[t]]); allUV.Add(uv[tris[t + 1]]); allUV.Add(uv[tris[t + 2]]);
                            photoFlags.Add(sub == PhotoSlot);
                        }
                    }
                }
            }
            // Each failure kind adds its own reason, so the log shows which tests failed.
            if (photoBelow > 0) reasons.Add("positive-area-photo-below-floor");
            if (degenerateBelow > 0) reasons.Add("degenerate-photo-below-floor");

            // The same floorV - guard threshold is applied to UVs interpolated at each sample
            // point.
            Coverage(terrain, allFront, allUV, photoFlags, floorV - guard,
                out int coveredSamples, out int gaps, out int overlaps, out int photoBelowSamples);
            if (gaps > 0) reasons.Add("front-coverage-gap");
            if (overlaps > 0) reasons.Add("front-coverage-overlap");
            if (photoBelowSamples > 0) reasons.Add("photo-sampled-below-floor");

            Pixels(frame, cam, terrain, paintedFloorY, out int rows, out int pixels,
                out float meanV, out float meanH, out float luma, out string signature);
            // For arenas other than the oracle ones and Turquoise, the signature is logged but
            // never fails the check.
            if ((oracle >= 0 || reorder) && (signature == "stripes" || signature == "unfilled"))
                reasons.Add("pixel-" + signature + "-below-floor");

            if (state == "duel-complete" && oracle >= 0 && oracle < 3)
            {
                reproRequired++;
                // A duel-complete shot counts as exposed when at least one sampled column had a
                // positive below-floor span.
                if (rows > 0) reproExposed++;
            }

            // Projects from the bottom-centre of the viewport along the camera's forward axis onto
            // the backdrop plane; the Max keeps the divisor from reaching zero.
            var bottom = cam.ViewportToWorldPoint(new Vector3(0.5f, 0f, 0f));
            var fwd = cam.transform.forward;
            float lowestFaceY = bottom.y + (OraclePaintPlaneZ - bottom.z) * fwd.y / Mathf.Max(0.0001f, fwd.z);
            var presentation = scene.GetComponent<MM2Presentation>();
            // A check passes only when no reason was recorded; the PASS or FAIL line is logged
            // either way.
            bool pass = reasons.Count == 0;
            checks++;
            if (!pass) failures++;
            Debug.Log(Log + (pass ? " PASS" : " FAIL") + " arena=" + id + " state=" + state
                + (lift0 ? " view=lift0-regression" : " view=game-settled")
                + " reasons=" + (pass ? "none" : string.Join(",", reasons.ToArray()))
                + " facadeTexture=" + textureSize + " requiredV>=" + floorV.ToString("0.#####")
                + " paintedFloorY=" + paintedFloorY.ToString("0.###")
                + " photoTris=" + photoTriangles + " positiveBelowFloor=" + photoBelow
                + " degenerateBelowFloor=" + degenerateBelow
                + " badVisiblePx=" + worstPx.ToString("0.#") + " minVPositive=" + minPositiveV.ToString("0.#####")
                + " frontSamples=" + coveredSamples + " gaps=" + gaps
                + " overlaps=" + overlaps + " photoSamplesBelowFloor=" + photoBelowSamples
                + " belowFloorRows=" + rows + " belowFloorPixels=" + pixels
                + " meanVertDiff=" + meanV.ToString("0.##") + " meanHorizDiff=" + meanH.ToString("0.##")
                + " luma=" + luma.ToString("0.#") + " signature=" + signature
                + " lowestVisibleFaceY=" + lowestFaceY.ToString("0.###")
                + " restLift=" + (presentation != null ? presentation.RestLift.ToString("0.####") : "none")
                + " settledLift=" + (presentation != null && !lift0 ? presentation.RestingLift().ToString("0.####") : "0")
                + " camY=" + cam.transform.position.y.ToString("0.####") + " pixelRect=" + cam.pixelRect.ToString()
                + " ortho=" + cam.orthographicSize.ToString("0.###") + " phase=" + duel.Phase
                + " hp=" + duel.Health(0).ToString("0.#") + "/" + duel.Health(1).ToString("0.#"));
        }

        // Locate Turquoise's floor at the centreline world x=24: bisect for
        // the lowest world height whose projected photo V, at the settled rest
        // lift of the base profile, is no longer negative.
        static float ProjectedFloorY(MM2Terrain terrain)
        {
            // Builds the base profile at 1/8 m spacing, the same spacing the other samplers use.
            var profile = new float[MM2LayoutStructure.Samples];
            for (int i = 0; i < profile.Length; i++) profile[i] = terrain.BaseHeightAt(i / 8f);
            // Evaluated on the base heights, so carves and duel damage do not move this floor.
            float settled = MM2TurquoiseComposition.RestLift(profile);
            // The bracket covers photo V from 0 to 1: from -5 up to 13 world units.
            float low = OracleFloorBottom, high = OracleFloorBottom + OracleFloorSpan;
            var centre = new Vector3(24f, low, OraclePaintPlaneZ);
            // If the bottom of the bracket already projects to V ≥ 0, the bottom itself is the
            // floor.
            if (MM2TurquoiseComposition.ProjectedUV(centre, settled).y >= 0f) return low;
            // Forty halvings shrink the 18-unit bracket far below float resolution, so the result
            // is limited by float precision; high stays the lowest tested height with V ≥ 0.
            for (int i = 0; i < 40; i++)
            {
                float middle = (low + high) * 0.5f;
                if (MM2TurquoiseComposition.ProjectedUV(new Vector3(24f, middle, OraclePaintPlaneZ), settled).y < 0f)
                    low = middle;
                else
                    high = middle;
            }
            return high;
        }

        /// <summary>
        /// Pixel area of a triangle from the absolute 2D cross product of its screen corners.
        /// </summary>
        static float ScreenArea(Camera cam, Vector3 a, Vector3 b, Vector3 c)
        {
            var sa = cam.WorldToScreenPoint(a);
            var sb = cam.WorldToScreenPoint(b);
            var sc = cam.WorldToScreenPoint(c);
            var rect = cam.pixelRect;
            // Only the vertical extent is tested against the pixel rect; a face is not clipped, so
            // a partly visible face counts its full area.
            if (Mathf.Max(sa.y, Mathf.Max(sb.y, sc.y)) < rect.yMin ||
                Mathf.Min(sa.y, Mathf.Min(sb.y, sc.y)) > rect.yMax) return 0f;  // out-of-window face contributes nothing
            return Mathf.Abs((sb.x - sa.x) * (sc.y - sa.y) - (sb.y - sa.y) * (sc.x - sa.x)) * 0.5f;
        }

        // 2D front-triangle coverage: for every terrain column, sample the
        // backdrop plane every 0.1 m from the bottom up to just below the
        // visible surface. A sample no front triangle covers is a gap; one
        // strictly inside more than one triangle is an overlap; a photo
        // triangle sampled below the support row is counted too.
        static void Coverage(MM2Terrain terrain, List<Vector3> front, List<Vector2> frontUV, List<bool> photo,
            float minV, out int samples, out int gaps, out int overlaps, out int photoBelow)
        {
            samples = gaps = overlaps = photoBelow = 0;
            // One bucket per 0.125 m column, created only when a triangle reaches it. Column i
            // covers x from i × 0.125 to (i+1) × 0.125.
            var near = new List<int>[Columns];
            for (int tri = 0; tri < photo.Count; tri++)
            {
                float minX = Mathf.Min(front[tri * 3].x, Mathf.Min(front[tri * 3 + 1].x, front[tri * 3 + 2].x));
                float maxX = Mathf.Max(front[tri * 3].x, Mathf.Max(front[tri * 3 + 1].x, front[tri * 3 + 2].x));
                // The 0.001 nudges stop edges lying exactly on a column boundary from claiming the
                // neighbour. For example, x from 1.0 to 1.25 maps to columns 8 and 9 only.
                int firstColumn = Mathf.Clamp(Mathf.FloorToInt(minX / ColumnWidth + 0.001f), 0, Columns - 1);
                int lastColumn = Mathf.Clamp(Mathf.CeilToInt(maxX / ColumnWidth - 0.001f) - 1, 0, Columns - 1);
                for (int i = firstColumn; i <= lastColumn; i++) (near[i] ??= new List<int>()).Add(tri);
            }
            for (int i = 0; i < Columns; i++)
            {
                // Samples run up the column centre, for example x = 0.0625 for column 0.
                float cx = (i + 0.5f) * ColumnWidth;
                // The lower of the visible surface heights at the two column edges, minus 0.03,
                // sets the top sample height, so sampling stops just short of the sloping surface.
                float maxV = Mathf.Min(terrain.VisibleSurfaceY(i * ColumnWidth, OraclePaintPlaneZ),
                                       terrain.VisibleSurfaceY((i + 1) * ColumnWidth, OraclePaintPlaneZ)) - 0.03f;
                // Starts just above the photo's V=0 height of -5 and steps up 0.1 m at a time.
                for (float y = -4.963f; y < maxV; y += 0.1f)
                {
                    samples++;
                    int covering = 0, strictly = 0;
                    if (near[i] != null)
                    {
                        foreach (int tri in near[i])
                        {
                            if (!Barycentric(front[tri * 3], front[tri * 3 + 1], front[tri * 3 + 2], cx, y,
                                out float bu, out float bv, out float bw)) continue;
                            // Points within 1e-4 outside an edge still count as covered, so seams
                            // between triangles do not produce false gaps.
                            if (bu < -1e-4f || bv < -1e-4f || bw < -1e-4f) continue;
                            covering++;
                            // Only points well inside a triangle count toward overlaps, so points
                            // on shared edges are not flagged.
                            if (bu > 1e-3f && bv > 1e-3f && bw > 1e-3f) strictly++;
                            // V is interpolated with the barycentric weights, so the test checks
                            // what the photo shows at that exact point.
                            if (photo[tri] && bu * frontUV[tri * 3].y + bv * frontUV[tri * 3 + 1].y + bw * frontUV[tri * 3 + 2].y < minV)
                                photoBelow++;
                        }
                    }
                    if (covering == 0) gaps++;
                    if (strictly > 1) overlaps++;
                }
            }
        }

        /// <summary>
        /// Uses only x and y, treating the triangle as flat on the backdrop; returns false when its
        /// 2D projection is almost collinear.
        /// </summary>
        static bool Barycentric(Vector3 a, Vector3 b, Vector3 c, float x, float y,
            out float u, out float v, out float w)
        {
            float d = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
            u = v = w = 0;
            if (Mathf.Abs(d) < 1e-9f) return false;
            u = ((b.y - c.y) * (x - c.x) + (c.x - b.x) * (y - c.y)) / d;
            v = ((c.y - a.y) * (x - c.x) + (a.x - c.x) * (y - c.y)) / d;
            w = 1 - u - v;
            return true;
        }

        static void Pixels(Texture2D frame, Camera cam, MM2Terrain terrain, float floorY, out int rows,
            out int pixels, out float meanV, out float meanH, out float luma, out string signature)
        {
            rows = pixels = 0;
            meanV = meanH = luma = 0;
            signature = "not-exposed";
            var all = frame.GetPixels32();
            int stride = frame.width;
            var rect = cam.pixelRect;
            // Scales screen coordinates to screenshot pixels in case the captured texture differs
            // from the screen size.
            float sx = (float)frame.width / Screen.width, sy = (float)frame.height / Screen.height;
            double accV = 0, accH = 0, lum = 0;
            int count = 0;
            // Every second pixel column, skipping a 2-pixel margin on the left and 3 on the right.
            for (int x = Mathf.CeilToInt(rect.xMin) + 2; x < Mathf.FloorToInt(rect.xMax) - 3; x += 2)
            {
                // Casts a ray through the vertical centre of the pixel rect and meets the backdrop
                // plane to find this column's world x.
                var ray = cam.ScreenPointToRay(new Vector3(x + 0.5f, rect.center.y, 0));
                if (Mathf.Abs(ray.direction.z) < 1e-5f) continue;
                var hit = ray.GetPoint((OraclePaintPlaneZ - ray.origin.z) / ray.direction.z);
                // Columns within 0.3 m of either end of the 48 m deck are skipped.
                if (hit.x < 0.3f || hit.x > 47.7f) continue;
                float heightAtColumn = terrain.VisibleSurfaceY(hit.x, OraclePaintPlaneZ);
                // Rows stop at the painted floor or 0.8 m below the visible surface, whichever is
                // lower; a NaN surface height falls back to the floor.
                float stopWorldY = Mathf.Min(floorY, float.IsNaN(heightAtColumn)
                    ? floorY : heightAtColumn - 0.8f);
                // Back to screen y, with 3 more pixels of margin below the stop line.
                float stopScreenY = cam.WorldToScreenPoint(
                    new Vector3(hit.x, stopWorldY, OraclePaintPlaneZ)).y - 3f;
                int firstRow = Mathf.CeilToInt(rect.yMin) + 2;
                int lastRow = Mathf.Min(Mathf.FloorToInt(stopScreenY), Mathf.FloorToInt(rect.yMax) - 2);
                // rows records the tallest span of any single column, not a total.
                if (lastRow - firstRow > rows) rows = lastRow - firstRow;
                for (int y = firstRow; y < lastRow; y++)
                {
                    // Map screen pixels onto the screenshot's pixels.
                    int u = Mathf.Clamp(Mathf.RoundToInt(x * sx), 0, frame.width - 2);
                    // Clamping to width-2 and height-2 keeps the neighbour reads in range. Pixel
                    // arrays run bottom row first, so v+1 is the row one pixel higher on screen.
                    int v = Mathf.Clamp(Mathf.RoundToInt(y * sy), 0, frame.height - 2);
                    var c0 = all[v * stride + u];
                    var below = all[(v + 1) * stride + u];
                    var right = all[v * stride + u + 1];
                    // Per-channel absolute differences on the 0–255 scale; they are later divided
                    // by the sample count and by 3 to give a mean per channel.
                    accV += Mathf.Abs(c0.r - below.r) + Mathf.Abs(c0.g - below.g) + Mathf.Abs(c0.b - below.b);
                    accH += Mathf.Abs(c0.r - right.r) + Mathf.Abs(c0.g - right.g) + Mathf.Abs(c0.b - right.b);
                    // Rec. 709 luma weights, on the 0–255 scale.
                    lum += 0.2126f * c0.r + 0.7152f * c0.g + 0.0722f * c0.b;
                    count++;
                }
            }
            pixels = count;
            // Fewer than 600 samples leaves the signature "not-exposed" and the means at zero.
            if (count < 600) return;
            meanV = (float)(accV / count / 3);
            meanH = (float)(accH / count / 3);
            luma = (float)(lum / count);
            // Dark and flat reads as unfilled. Little vertical change with much more horizontal
            // change reads as stripes: meanV 1.0 and meanH 8.0 gives 8 > 3×1 + 4, so stripes.
            // Anything else is textured.
            if (meanV < 1.2f && meanH < 1.2f && luma < 24f) signature = "unfilled";
            else if (meanV < 2.5f && meanH > 3f * meanV + 4f) signature = "stripes";
            else signature = "textured";
        }

        static void Finish(int code)
        {
            // Without --mm2-capture-exit the application keeps running after the pass; the code is
            // only visible in the log.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-capture-exit") >= 0)
                Application.Quit(code);
        }

        /// <summary>
        /// Scratch buffers reused by Check's mesh loop so each mesh does not allocate new lists.
        /// </summary>
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<Vector3> pos = new List<Vector3>();
        readonly List<int> tris = new List<int>();

        /// <summary>
        /// Arenas are captured in this order; the first three oracle ids are the ones counted for
        /// the duel-complete reproduction tally.
        /// </summary>
        static readonly string[] Arenas =
            { "lunar-bauhaus-v2", "lunar-brutalist-v2", "lunar-turquoise",
              "lunar-purple", "lunar-polar", "lunar-copper", "lunar-glass", "lunar-deco" };
        // Arenas with a production photo oracle: support row and facade size.
        static readonly string[] OracleIds =
            { "lunar-purple", "lunar-bauhaus-v2", "lunar-brutalist-v2", "lunar-copper" };
        /// <summary>
        /// Parallel to OracleIds: entry k holds the support row, facade width and facade height for
        /// OracleIds[k].
        /// </summary>
        static readonly int[] OracleRows = { 383, 416, 471, 113 };
        static readonly int[] OracleWidths = { 3852, 3852, 3852, 3762 };
        static readonly int[] OracleHeights = { 1412, 1412, 1412, 1154 };
        // World height of photo V=0 and the world height the full V range spans.
        const float OracleFloorBottom = -5f;
        /// <summary>
        /// The top of the photo, V=1, lies at -5 + 18 = 13.
        /// </summary>
        const float OracleFloorSpan = 18f;
        // Depth of the painted backdrop plane.
        const float OraclePaintPlaneZ = -1.2f;
        // Terrain columns sampled by the coverage check.
        const int Columns = 384;
        /// <summary>
        /// 384 columns of 0.125 m cover the 48 m deck.
        /// </summary>
        const float ColumnWidth = 0.125f;
        /// <summary>
        /// Ordered from the middle outward, so shallow and steep aims are tried only after the
        /// middle angles fail to hit.
        /// </summary>
        static readonly float[] AimAngles = { 45f, 55f, 35f, 65f, 25f, 72f, 15f };
    }
}
