/*
 * Runs a proof, started from the command line, that the MM2VisibilityPlane component makes
 * terrain-covered parts of the Cargo carrier visible again, then quits with exit code 0 or 1.
 * Start drives Run and its nested enumerators on its own stack, so every Require failure becomes a
 * recorded result. Run builds cases with StartDuel, Carve, SetAim and Fire: an intact control,
 * then up to 18 carve-and-shoot attempts, each handed to Compare. Compare renders ordinary and
 * flat-colour mask captures of one frozen frame with the component off and on, and Measure
 * classifies their pixels. Snapshot classes check that nothing drifted and that every renderer was
 * put back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Moonmail2
{
    /// <summary>Explicit native-only proof that terrain can visually hide and recover a live Cargo carrier.</summary>
    [DisallowMultipleComponent]
    public sealed class MM2VisibilityProof : MonoBehaviour
    {
        /// <summary>
        /// Single result tree shared by every step; SaveResult serializes it whole each time, so
        /// cases recorded before a later failure still reach disk.
        /// </summary>
        private readonly Result result = new Result();
        /// <summary>
        /// Reused yield instruction; resuming after it means the frame has finished rendering
        /// before a case is captured.
        /// </summary>
        private readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        private MM2Scene scene;
        private MM2Duel duel;
        private MM2VisibilityPlane visibility;
        private string folder;
        /// <summary>
        /// Originals captured in Run before anything is changed; RestoreSession writes them back
        /// only while initialized is true.
        /// </summary>
        private bool originalVisibility;
        private bool originalInputBlocked;
        private bool originalMenuOpen;
        private bool initialized;
        private CarrierKind originalLeft;
        private CarrierKind originalRight;

        private IEnumerator Start()
        {
            // Manual trampoline over Run and any child enumerators, so each MoveNext is wrapped in
            // try/catch and an exception becomes a failed result instead of an aborted coroutine.
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0)
            {
                bool advanced = false;
                object current = null;
                try
                {
                    // Current is read only after a MoveNext that returned true, since it is
                    // meaningless otherwise.
                    advanced = stack.Peek().MoveNext();
                    if (advanced) current = stack.Peek().Current;
                }
                catch (Exception problem)
                {
                    result.passed = false;
                    result.failure = problem.ToString();
                    Debug.LogException(problem, this);
                    // Breaking abandons the remaining stack, but the restore, save and quit below
                    // still run.
                    break;
                }
                // A finished enumerator hands control back to its parent, a yielded IEnumerator is
                // descended into, and anything else (null or the end-of-frame wait) is passed to
                // Unity to wait on.
                if (!advanced) stack.Pop();
                else if (current is IEnumerator child) stack.Push(child);
                else yield return current;
            }
            // Restore runs after success or failure; a restore error marks the run failed and is
            // appended to any earlier failure text rather than replacing it.
            try { RestoreSession(); result.restored = true; }
            catch (Exception problem) { result.passed = false; result.failure += "\nRESTORE: " + problem; Debug.LogException(problem, this); }
            result.stage = result.passed ? "native assertions passed; coordinator pixel review required" : "native failed";
            // Saved before quitting so the final stage and restored flag are on disk.
            SaveResult();
            Debug.Log("MM2_VISIBILITY_PROOF " + JsonUtility.ToJson(result));
            // Exit code 0 only when a qualifying case set passed and the restore succeeded.
            Application.Quit(result.passed ? 0 : 1);
        }

        /// <summary>
        /// Every Require here throws, which Start records as the failure; passed becomes true only
        /// at the first qualifying crater case.
        /// </summary>
        private IEnumerator Run()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            // Without the flag this throws before folder or initialized are set, so nothing is
            // restored and no result file is written.
            Require(Array.IndexOf(arguments, "--mm2-visibility-proof") >= 0, "Explicit CLI mode required.");
            int option = Array.IndexOf(arguments, "--proof-output");
            // The value after --proof-output must exist and must not itself start with "--"; for
            // example "--proof-output --x" is rejected.
            Require(option >= 0 && option + 1 < arguments.Length && !arguments[option + 1].StartsWith("--"), "--proof-output <folder> is required.");
            folder = Path.GetFullPath(arguments[option + 1]);
            Directory.CreateDirectory(folder);
            // First write produces the result file with its pending stage even if a later step
            // throws.
            SaveResult();

            scene = GetComponent<MM2Scene>();
            duel = GetComponent<MM2Duel>();
            visibility = GetComponent<MM2VisibilityPlane>();
            Require(scene != null && duel != null && visibility != null, "Scene, duel and supplied visibility component required.");
            Require(scene.SceneCamera != null && scene.Terrain != null, "Scene initialization required.");
            // initialized is set only after all originals are stored, so RestoreSession never
            // writes back unset fields.
            originalVisibility = visibility.enabled; originalInputBlocked = duel.InputBlocked; originalMenuOpen = duel.MenuOpen; originalLeft = duel.LeftKind; originalRight = duel.RightKind; initialized = true;
            Require(originalVisibility && !originalMenuOpen, "Proof must start with enabled candidate and without menu.");
            // Input stays blocked for the whole proof except around its own aim-and-fire calls.
            duel.InputBlocked = true;
            result.stage = "native running";
            result.camera = DescribeCamera();
            Require(result.camera.orthographic, "Unchanged orthographic arena camera required.");
            // Captures size their render targets from Screen, so a real surface of at least
            // 640x360 is needed.
            Require(Screen.width >= 640 && Screen.height >= 360, "Native graphics surface at least 640x360 required; do not use -nographics.");
            Require(scene.SceneCamera.targetTexture == null, "Ordinary screen camera required.");

            // Cargo must be left and Post right; Cargo() rejects any case where the duel reports
            // other kinds.
            duel.StartDuel(CarrierKind.Cargo, CarrierKind.Post);
            yield return null;
            yield return endOfFrame;
            // Control case with no carving, recorded as layers 0 and offset 0.
            CaseRecord neutral = DescribeCase("intact-ground", 0, 0f);
            result.cases.Add(neutral);
            Compare(neutral);
            // Cargo's y must be within 0.001 of the terrain height at its x.
            Require(neutral.groundError < 0.001f, "Intact Cargo must be grounded.");
            // The control must show at least 64 central body pixels with under 8% covered, so
            // coverage in later cases can be attributed to the craters.
            Require(neutral.bodyPixels >= 64 && neutral.hiddenBodyFraction < 0.08f, "Intact-ground control already hides Cargo body.");
            // With no hidden pixels the ratio tests in pixelRecovery hold trivially (0 >= 0), so
            // this checks only that enabling the component neither removes nor adds silhouette
            // pixels beyond tolerance.
            Require(neutral.pixelRecovery, "Enabled renderer changes Cargo silhouette in intact control.");
            neutral.outcome = "intact control passed";
            SaveResult();

            // Three carve positions relative to Cargo's x, tried for each layer count from 1 to 6:
            // 18 attempts in that fixed order.
            float[] offsets = new[] { 0f, -1.25f, 1.25f };
            for (int layers = 1; layers <= 6; layers++)
            {
                foreach (float offset in offsets)
                {
                    duel.StartDuel(CarrierKind.Cargo, CarrierKind.Post);
                    yield return null;
                    // x is fixed once, but each layer re-reads HeightAt(x), so every carve starts
                    // from the surface the previous one left; layers=3 carves three times at the
                    // same x.
                    float x = duel.CarrierPosition(0).x + offset;
                    for (int layer = 0; layer < layers; layer++) scene.Terrain.Carve(new Vector3(x, scene.Terrain.HeightAt(x), 0f), 2.5f, 1.25f);
                    // Pre-shot heights at the same 385 sample points, kept to measure what the
                    // real shot removed.
                    float[] beforeShot = Heights();
                    int beforeShots = duel.ShotsFired;
                    // The finally re-blocks input even when Fire is rejected and Require throws.
                    duel.InputBlocked = false;
                    try { duel.SetAim(12f, 30f); Require(duel.Fire(), "Actual affected-duel shot rejected."); }
                    finally { duel.InputBlocked = true; }
                    // Real-time deadline, independent of time scale, bounding how long flight and
                    // settling may take.
                    float deadline = Time.realtimeSinceStartup + 30f;
                    while (duel.Phase == "Flight" || duel.Phase == "Settling")
                    {
                        Require(Time.realtimeSinceStartup < deadline, "Actual shot/settling exceeded 30 seconds.");
                        yield return null;
                    }
                    // Exactly one new shot, the duel not finished and the phase back at Ready
                    // together show that a full normal turn ran.
                    Require(duel.ShotsFired == beforeShots + 1 && !duel.IsFinished && duel.Phase == "Ready", "Actual shot must resolve and complete a normal live turn.");
                    yield return endOfFrame;
                    // Layers 3 with offset -1.25 gives "crater-3-left"; the name also prefixes
                    // every PNG saved for the case.
                    string name = "crater-" + layers + "-" + (offset < 0f ? "left" : offset > 0f ? "right" : "center");
                    CaseRecord item = DescribeCase(name, layers, offset);
                    // Largest per-sample drop from the pre-shot heights to the settled heights; a
                    // sample going from 4.0 to 3.7 gives 0.3. Rises are ignored because the
                    // maximum starts at 0.
                    for (int i = 0; i < beforeShot.Length; i++) item.actualShotMaximumDrop = Mathf.Max(item.actualShotMaximumDrop, beforeShot[i] - item.terrainHeights[i]);
                    result.cases.Add(item);
                    Compare(item);
                    Require(item.groundError < 0.001f, "Settled Cargo does not match authoritative terrain height.");
                    Require(item.shots >= 1, "Affected duel must retain an actual shot.");
                    // Qualifies only if the ground under Cargo sits more than 0.5 below
                    // BaseHeightAt, the shot removed more than 0.01 somewhere, terrain partly
                    // covers the upper body, and enabling the component restores it.
                    if (item.originalGroundY - item.groundY > .5f && item.actualShotMaximumDrop > .01f && item.partialBodyCrossing && item.pixelRecovery)
                    {
                        item.outcome = "native rim crossing and recovery passed";
                        result.selectedCase = name;
                        result.passed = true;
                        SaveResult();
                        // The first qualifying case ends the search; later layer and offset
                        // combinations are not tried.
                        yield break;
                    }
                    item.outcome = "not qualifying: requires lowered grounded Cargo, partial upper-body terrain occlusion and recovery";
                    SaveResult();
                }
            }
            // Reached only after all 18 attempts fail to qualify; Start stores this message as the
            // failure.
            throw new InvalidOperationException("Public Carve plus real-shot settling did not produce a qualifying Cargo/rim pose in 18 bounded attempts. No positions, camera or collisions were fabricated. Inspect recorded cases; terrain implementation/asset geometry may need coordinator investigation.");
        }

        /// <summary>
        /// Snapshot taken after settling. groundError compares Cargo's y with HeightAt at its own
        /// x, and originalGroundY is BaseHeightAt at that x.
        /// </summary>
        private CaseRecord DescribeCase(string name, int layers, float offset)
        {
            GameObject root = Cargo();
            Transform visual = root.transform.Find("Carrier visual");
            Require(visual != null, "Expected existing carrier visual child.");
            float x = duel.CarrierPosition(0).x;
            return new CaseRecord
            {
                name = name, layers = layers, carveOffset = offset, shots = duel.ShotsFired,
                turn = duel.TurnNumber, activePlayer = duel.ActivePlayer, phase = duel.Phase,
                frame = Time.frameCount, cargoPosition = duel.CarrierPosition(0), otherPosition = duel.CarrierPosition(1),
                groundY = scene.Terrain.HeightAt(x), originalGroundY = scene.Terrain.BaseHeightAt(x),
                groundError = Mathf.Abs(duel.CarrierPosition(0).y - scene.Terrain.HeightAt(x)),
                rootScale = root.transform.localScale, visualScale = visual.localScale,
                cargoRotation = root.transform.rotation, rootName = root.name, visualName = visual.name,
                rootId = root.GetInstanceID(), rosterHeight = MM2Roster.Height(CarrierKind.Cargo),
                terrainHeights = Heights(), camera = DescribeCamera()
            };
        }

        /// <summary>
        /// Accepts the object named Cargo only if it is in this component's scene and lies within
        /// 0.0001 units of duel carrier 0 (squared distance under 1e-8), tying what is rendered to
        /// the duel's position.
        /// </summary>
        private GameObject Cargo()
        {
            Require(duel.LeftKind == CarrierKind.Cargo && duel.RightKind == CarrierKind.Post, "Cargo/Post identities required.");
            GameObject root = GameObject.Find("Cargo");
            Require(root != null && root.scene == gameObject.scene, "Active Cargo root missing.");
            Require((root.transform.position - duel.CarrierPosition(0)).sqrMagnitude < 0.00000001f, "Cargo root differs from duel authority.");
            return root;
        }
        /// <summary>
        /// Samples terrain height at 385 points 0.125 apart, from x = 0 to x = 48 inclusive.
        /// Fingerprints and drop measurement both depend on this grid being identical on every
        /// call.
        /// </summary>
        private float[] Heights()
        {
            int count = 385;
            float[] result = new float[count];
            for (int i = 0; i < count; i++) result[i] = scene.Terrain.HeightAt(i * 0.125f);
            return result;
        }
        /// <summary>
        /// Camera state record; it is also compared as a JSON string, so equality covers every
        /// field, including both matrices.
        /// </summary>
        private CameraRecord DescribeCamera()
        {
            Camera camera = scene.SceneCamera;
            return new CameraRecord { position = camera.transform.position, rotation = camera.transform.rotation, forward = camera.transform.forward, scale = camera.transform.lossyScale, orthographic = camera.orthographic, size = camera.orthographicSize, aspect = camera.aspect, nearClip = camera.nearClipPlane, farClip = camera.farClipPlane, rect = camera.rect, cullingMask = camera.cullingMask, width = Screen.width, height = Screen.height, projection = MatrixValues(camera.projectionMatrix), worldToCamera = MatrixValues(camera.worldToCameraMatrix) };
        }
        /// <summary>
        /// Matrix4x4's single-index accessor is column-major, so the 16 values are stored column by
        /// column.
        /// </summary>
        private static float[] MatrixValues(Matrix4x4 matrix)
        {
            float[] values = new float[16];
            for (int i = 0; i < values.Length; i++) values[i] = matrix[i];
            return values;
        }
        /// <summary>
        /// String fingerprint of the duel; two equal stamps mean phase, turn, active player, shots,
        /// both positions, health, aim, power and moves all match.
        /// </summary>
        private string DuelStamp()
        {
            return duel.Phase + "|" + duel.TurnNumber + "|" + duel.ActivePlayer + "|" + duel.ShotsFired + "|" + JsonUtility.ToJson(new DuelPositions { left = duel.CarrierPosition(0), right = duel.CarrierPosition(1), health0 = duel.Health(0), health1 = duel.Health(1), aim = duel.AimDegrees, power = duel.Power, moves = duel.MovesRemaining });
        }
        /// <summary>
        /// Records what must stay fixed during one Compare: frame, camera, duel, terrain, and the
        /// local pose of every Cargo descendant, inactive ones included, except those named Carrier
        /// depth copy.
        /// </summary>
        private PairStamp Stamp()
        {
            PairStamp stamp = new PairStamp { frame = Time.frameCount, camera = JsonUtility.ToJson(DescribeCamera()), duel = DuelStamp(), terrain = Heights() };
            Transform carrier = Cargo().transform;
            foreach (Transform transform in carrier.GetComponentsInChildren<Transform>(true)) if (transform.name != "Carrier depth copy") stamp.transforms.Add(new TransformState(transform));
            return stamp;
        }
        private void CheckStamp(PairStamp stamp)
        {
            // Requiring the same frameCount means every capture between Stamp and this check must
            // happen synchronously inside one frame.
            Require(Time.frameCount == stamp.frame && DuelStamp() == stamp.duel, "Frame or authoritative duel state drifted.");
            Require(JsonUtility.ToJson(DescribeCamera()) == stamp.camera, "Camera/projection drifted.");
            float[] currentTerrain = Heights();
            // Exact float equality with no tolerance, so any terrain change fails.
            for (int i = 0; i < currentTerrain.Length; i++) Require(currentTerrain[i].Equals(stamp.terrain[i]), "Terrain changed within paired capture.");
            foreach (TransformState transform in stamp.transforms) transform.Check();
        }
        /// <summary>
        /// Photographs the frozen frame with the component off then on, then draws flat masks
        /// (Cargo alone, off, on, off again) and hands all six captures to Measure. Everything
        /// changed is restored in finally and checked against the snapshots afterwards.
        /// </summary>
        private void Compare(CaseRecord item)
        {
            Camera camera = scene.SceneCamera;
            // The live camera must serialize identically to the one recorded for this case.
            Require(item.camera != null && item.camera.orthographic && JsonUtility.ToJson(DescribeCamera()) == JsonUtility.ToJson(item.camera), "Proof camera differs from this case's ordinary arena camera.");
            PairStamp stamp = Stamp();
            List<RendererState> allRenderers = new List<RendererState>();
            // A renderer found in both sets is treated as carrier, because that test is evaluated
            // first below.
            HashSet<Renderer> carrierRenderers = new HashSet<Renderer>(Cargo().GetComponentsInChildren<Renderer>(true));
            HashSet<Renderer> terrainRenderers = new HashSet<Renderer>(scene.Terrain.GetComponentsInChildren<Renderer>(true));
            // Snapshot of every renderer under the scene roots, inactive ones included, taken
            // before any change so the mask pass can be undone.
            foreach (GameObject root in gameObject.scene.GetRootGameObjects()) foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) allRenderers.Add(new RendererState(renderer));
            Require(carrierRenderers.Count > 0 && terrainRenderers.Count > 0, "Cargo/terrain native meshes required.");
            // Framing is checked with ordinary settings, before any renderer is altered.
            CheckFraming(carrierRenderers);
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            bool savedPostProcessing = data.renderPostProcessing, savedHdr = camera.allowHDR, savedEnabled = visibility.enabled; Color savedBackground = camera.backgroundColor; CameraClearFlags savedClear = camera.clearFlags; Material maskMaterial = null, obstacleMaterial = null;
            try
            {
                // Stamp and renderer checks follow each photograph, so the component toggle is the
                // only difference between BEFORE and AFTER.
                visibility.enabled = false;
                Color32[] beforeActual = Capture(item, "BEFORE", "ordinary materials, supplied component disabled");
                CheckStamp(stamp);
                foreach (RendererState state in allRenderers) state.Check();
                visibility.enabled = true;
                Color32[] afterActual = Capture(item, "AFTER", "ordinary materials, supplied component enabled");
                CheckStamp(stamp);
                foreach (RendererState state in allRenderers) state.Check();

                // Unlit flat colours keep the White and Red thresholds reliable; post-processing
                // and HDR are off and the background is cleared to black for the same reason.
                Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
                Require(unlit != null, "Existing URP unlit shader unavailable for depth-tested masks.");
                maskMaterial = new Material(unlit) { name = "Visibility proof Cargo mask" };
                obstacleMaterial = new Material(unlit) { name = "Visibility proof terrain mask" };
                maskMaterial.SetColor("_BaseColor", Color.white); obstacleMaterial.SetColor("_BaseColor", Color.red);
                visibility.enabled = false; data.renderPostProcessing = false; camera.allowHDR = false; camera.backgroundColor = Color.black; camera.clearFlags = CameraClearFlags.SolidColor;
                // Every renderer other than Cargo and terrain is force-hidden; Cargo gets the
                // white mask and terrain the red one in every material slot.
                foreach (RendererState state in allRenderers)
                {
                    Renderer renderer = state.renderer;
                    // Depth copy renderers are skipped entirely, keeping their original materials
                    // and force state.
                    if (renderer.name == "Carrier depth copy") continue;
                    bool carrier = carrierRenderers.Contains(renderer), terrain = terrainRenderers.Contains(renderer);
                    renderer.forceRenderingOff = !carrier && !terrain;
                    if (!carrier && !terrain) continue;
                    // Compared with the pre-pass snapshot, so a source that was already
                    // force-hidden is rejected rather than silently revealed by the line above.
                    Require(!state.forcedOff, "Required Cargo/terrain source is force-hidden.");
                    Material[] replacement = new Material[state.materials.Length];
                    for (int i = 0; i < replacement.Length; i++) replacement[i] = carrier ? maskMaterial : obstacleMaterial;
                    // Clearing the whole-renderer and per-slot property blocks stops existing
                    // overrides from tinting the mask colours.
                    renderer.sharedMaterials = replacement; renderer.SetPropertyBlock(null); for (int i = 0; i < replacement.Length; i++) renderer.SetPropertyBlock(null, i);
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
                // With terrain hidden, Cargo alone defines the full silhouette that Measure treats
                // as body pixels.
                foreach (Renderer terrain in terrainRenderers) terrain.forceRenderingOff = true;
                Color32[] carrierOnly = Capture(item, "mask-isolated", "Cargo only; white, ordinary depth test");
                foreach (Renderer terrain in terrainRenderers) terrain.forceRenderingOff = false;
                Color32[] beforeMask = Capture(item, "mask-BEFORE", "white Cargo/red terrain; renderer disabled");
                visibility.enabled = true;
                Color32[] afterMask = Capture(item, "mask-AFTER", "white Cargo/red terrain; renderer enabled");
                visibility.enabled = false;
                // Same disabled mask again in the same frame; Measure counts its differences from
                // mask-BEFORE to show the output is repeatable.
                Color32[] repeatMask = Capture(item, "mask-repeat", "disabled mask repeated in same frame");
                CheckStamp(stamp);
                Measure(item, carrierOnly, beforeMask, afterMask, repeatMask, beforeActual, afterActual);
                // Set only when every capture, stamp check and Measure completed.
                item.sameFrameAndState = true;
            }
            finally
            {
                // Runs on success or failure, so a thrown Require never leaves mask materials,
                // force-hidden renderers or altered camera settings behind.
                visibility.enabled = false; foreach (RendererState state in allRenderers) state.Restore(); data.renderPostProcessing = savedPostProcessing; camera.allowHDR = savedHdr; camera.backgroundColor = savedBackground; camera.clearFlags = savedClear; visibility.enabled = savedEnabled;
                // Temporary materials are destroyed only after renderers hold their original
                // materials again.
                if (maskMaterial != null) Destroy(maskMaterial); if (obstacleMaterial != null) Destroy(obstacleMaterial);
            }
            // Confirms the restore reproduced the original renderer, transform, camera, duel and
            // terrain state exactly.
            CheckStamp(stamp); foreach (RendererState state in allRenderers) state.Check();
            // Checked after the restore, so a failure here still leaves the scene as it was.
            Require(item.baselineRepeatDifferences == 0, "Repeated disabled native mask is not stable within the same frame.");
            SaveResult();
        }
        /// <summary>
        /// Each enabled, active Cargo renderer (depth copies excepted) must be drawable by the
        /// camera and have all eight bounds corners inside the view; at least one must qualify.
        /// </summary>
        private void CheckFraming(HashSet<Renderer> renderers)
        {
            Camera camera = scene.SceneCamera; int visible = 0;
            foreach (Renderer renderer in renderers)
            {
                if (renderer.name == "Carrier depth copy" || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                Require(!renderer.forceRenderingOff && renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly && (camera.cullingMask & (1 << renderer.gameObject.layer)) != 0, "Cargo source is excluded from ordinary camera.");
                Bounds bounds = renderer.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose the sign on x, y and z; corner 5 (binary
                    // 101) is center plus (+ex, -ey, +ez).
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 viewport = camera.WorldToViewportPoint(point);
                    // Each corner must lie inside the viewport with a 0.2% margin and at least
                    // 0.05 inside both clip planes, because the camera may not be moved to fit.
                    Require(viewport.x > .002f && viewport.x < .998f && viewport.y > .002f && viewport.y < .998f && viewport.z > camera.nearClipPlane + .05f && viewport.z < camera.farClipPlane - .05f, "Unchanged arena camera does not fully frame Cargo bounds; no reframing is allowed.");
                }
                visible++;
            }
            Require(visible > 0, "No ordinary visible Cargo source meshes.");
        }
        private Color32[] Capture(CaseRecord item, string suffix, string purpose)
        {
            Camera camera = scene.SceneCamera;
            // The record is added before rendering, so a capture that throws still appears in the
            // case with written false.
            CaptureRecord record = new CaptureRecord { file = item.name + "-" + suffix + ".png", purpose = purpose, rendererEnabled = visibility.enabled, frame = Time.frameCount, width = Screen.width, height = Screen.height };
            item.captures.Add(record);
            // Target matches the screen size and has a 24-bit depth buffer, which the depth-tested
            // masks need.
            RenderTexture previous = RenderTexture.active; RenderTexture target = new RenderTexture(record.width, record.height, 24, RenderTextureFormat.ARGB32); Texture2D readback = null;
            try
            {
                Require(target.Create(), "Native render target creation failed.");
                // Clears the target to black, then restores the previous active texture before the
                // render request.
                RenderTexture.active = target; GL.Clear(true, true, Color.black); RenderTexture.active = previous;
                // Renders the scene camera once into target through URP's single-camera render
                // request.
                RenderPipeline.SubmitRenderRequest(camera, new UniversalRenderPipeline.SingleCameraRequest { destination = target });
                // ReadPixels copies from the active RenderTexture; RGB24 drops alpha, which no
                // test uses.
                RenderTexture.active = target; readback = new Texture2D(record.width, record.height, TextureFormat.RGB24, false);
                readback.ReadPixels(new Rect(0, 0, record.width, record.height), 0, 0); readback.Apply();
                byte[] png = readback.EncodeToPNG();
                Require(png != null && png.Length > 0, "Native PNG encoding failed.");
                File.WriteAllBytes(Path.Combine(folder, record.file), png); record.written = true;
                // GetPixels32 returns rows bottom-up with index = y * width + x, the layout
                // Measure relies on.
                return readback.GetPixels32();
            }
            finally { RenderTexture.active = previous; if (readback != null) Destroy(readback); target.Release(); Destroy(target); }
        }
        private static bool White(Color32 color) { return color.r > 230 && color.g > 230 && color.b > 230; }
        private static bool Red(Color32 color) { return color.r > 200 && color.g < 50 && color.b < 50; }
        /// <summary>
        /// Largest single-channel difference; (10,20,30) against (15,18,50) gives 20.
        /// </summary>
        private static int Difference(Color32 a, Color32 b) { return Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Max(Mathf.Abs(a.g - b.g), Mathf.Abs(a.b - b.b))); }
        private static void Measure(CaseRecord item, Color32[] isolated, Color32[] before, Color32[] after, Color32[] repeat, Color32[] photographBefore, Color32[] photographAfter)
        {
            // All captures share the screen size, so the first record's dimensions apply to every
            // array.
            int width = item.captures[0].width, height = item.captures[0].height;
            Require(isolated.Length == width * height && before.Length == isolated.Length && after.Length == isolated.Length && repeat.Length == isolated.Length, "Native readback dimensions differ.");
            int minX = width, minY = height, maxX = -1, maxY = -1;
            // Counts white pixels in the Cargo-only mask and tracks their bounding box.
            for (int index = 0; index < isolated.Length; index++) if (White(isolated[index])) { item.isolatedPixels++; int x = index % width, y = index / width; minX = Mathf.Min(minX,x); maxX = Mathf.Max(maxX,x); minY = Mathf.Min(minY,y); maxY = Mathf.Max(maxY,y); }
            Require(item.isolatedPixels >= 128 && maxX > minX && maxY > minY, "Cargo native mask is absent or too small.");
            // The silhouette must stay at least three pixels from every edge.
            Require(minX > 2 && minY > 2 && maxX < width - 3 && maxY < height - 3, "Cargo silhouette touches capture boundary; unchanged camera does not frame it.");
            for (int index = 0; index < isolated.Length; index++)
            {
                // More than 1 in any channel between the two disabled masks counts as instability.
                if (Difference(before[index], repeat[index]) > 1) item.baselineRepeatDifferences++;
                bool body = White(isolated[index]), recovered = White(after[index]);
                // Lost: a body pixel not white with the component on. Leaked: a white pixel
                // outside the body.
                if (body && !recovered) item.lostAfterPixels++; if (!body && recovered) item.leakedAfterPixels++;
                if (!body) continue;
                // Position normalized to the bounding box; with minX 100 and maxX 200, pixel x 150
                // gives fx 0.5.
                float fx = (index % width - minX) / (float)(maxX - minX);
                float fy = (index / width - minY) / (float)(maxY - minY);
                // Only the central band, 20–80% of width and 40–90% of height, counts as body.
                if (fx < .2f || fx > .8f || fy < .4f || fy > .9f) continue;
                item.bodyPixels++;
                // Red in the disabled mask means terrain was drawn over this Cargo pixel by the
                // depth test.
                bool hidden = Red(before[index]);
                if (hidden)
                {
                    item.hiddenBodyPixels++;
                    if (recovered)
                    {
                        item.recoveredBodyPixels++;
                        // A recovered pixel also counts as visibly changed when any channel of the
                        // ordinary photographs differs by 12 or more.
                        if (Difference(photographBefore[index], photographAfter[index]) >= 12) item.photographChangedBodyPixels++;
                    }
                }
                // Because row 0 is the bottom, fy from 0.65 to 0.9 is the upper part of the
                // silhouette.
                if (fy < .65f) continue;
                item.upperBodyPixels++;
                if (!hidden) continue;
                item.hiddenUpperPixels++;
                if (recovered) item.recoveredUpperPixels++;
            }
            Require(item.bodyPixels >= 64 && item.upperBodyPixels >= 16, "Cargo upper/central body has insufficient native surface pixels.");
            item.hiddenBodyFraction = item.hiddenBodyPixels / (float)item.bodyPixels;
            // Partial crossing needs at least 24 hidden body pixels, 8 of them upper, a hidden
            // fraction from 8% to 85%, and at least 24 body pixels still visible.
            item.partialBodyCrossing = item.hiddenBodyPixels >= 24 && item.hiddenUpperPixels >= 8 && item.hiddenBodyFraction >= .08f && item.hiddenBodyFraction <= .85f && item.bodyPixels - item.hiddenBodyPixels >= 24;
            // 1% of the silhouette, never below 8: 2000 isolated pixels give 20, 500 give 8.
            int tolerance = Mathf.Max(8, Mathf.CeilToInt(item.isolatedPixels * .01f));
            // Recovery needs lost and leaked within tolerance, at least 95% of hidden body and 90%
            // of hidden upper pixels white again, and half the hidden pixels visibly changed in
            // the photographs.
            item.pixelRecovery = item.lostAfterPixels <= tolerance && item.leakedAfterPixels <= tolerance && item.recoveredBodyPixels >= item.hiddenBodyPixels * .95f && item.recoveredUpperPixels >= item.hiddenUpperPixels * .9f && item.photographChangedBodyPixels >= item.hiddenBodyPixels * .5f;
        }
        private void SaveResult()
        {
            // No-op until Run has set folder; each call overwrites the file with indented JSON.
            if (folder != null) File.WriteAllText(Path.Combine(folder, "visibility-result.json"), JsonUtility.ToJson(result, true));
        }
        private void RestoreSession()
        {
            // Guarded by initialized, so calls from both Start and OnDisable restore only once.
            if (!initialized) return;
            initialized = false;
            // Input and menu flags are restored even if restarting the duel throws.
            try { visibility.enabled = originalVisibility; duel.StartDuel(originalLeft, originalRight); }
            finally { duel.InputBlocked = originalInputBlocked; duel.MenuOpen = originalMenuOpen; }
        }
        private void OnDisable() { RestoreSession(); }
        /// <summary>
        /// Throws rather than returning, so any failed condition unwinds to Start's catch.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// Field initializers give a pending stage and empty failure text; construction and
        /// bodyRegion describe the method inside the saved JSON.
        /// </summary>
        [Serializable] public sealed class Result { public bool passed, restored; public string stage = "native execution pending", failure = "", selectedCase, unity = Application.unityVersion, construction = "Public StartDuel(Cargo, Post), Carve, SetAim and Fire only; real duel Update performs settling.", bodyRegion = "Actual isolated Cargo pixels: central 20-80% width, 40-90% height; upper subset 65-90%. Not semantic face annotation."; public CameraRecord camera; public List<CaseRecord> cases = new List<CaseRecord>(); }
        /// <summary>
        /// Per-case record written to the result file; the pixel counts are filled in by Measure.
        /// </summary>
        [Serializable] public sealed class CaseRecord { public string name, outcome = "not evaluated", phase, carrier = "Cargo"; public int layers, shots, turn, activePlayer, frame, isolatedPixels, bodyPixels, hiddenBodyPixels, recoveredBodyPixels, upperBodyPixels, hiddenUpperPixels, recoveredUpperPixels, lostAfterPixels, leakedAfterPixels, baselineRepeatDifferences, photographChangedBodyPixels; public float carveOffset, groundY, originalGroundY, groundError, actualShotMaximumDrop, hiddenBodyFraction; public bool sameFrameAndState, partialBodyCrossing, pixelRecovery; public Vector3 cargoPosition, otherPosition, rootScale, visualScale; public Quaternion cargoRotation; public string rootName, visualName; public int rootId; public float rosterHeight; public float[] terrainHeights; public CameraRecord camera; public List<CaptureRecord> captures = new List<CaptureRecord>(); }
        [Serializable] public sealed class CaptureRecord { public string file, purpose; public bool rendererEnabled, written; public int frame, width, height; }
        [Serializable] public sealed class CameraRecord { public Vector3 position, forward, scale; public Quaternion rotation; public bool orthographic; public float size, aspect, nearClip, farClip; public Rect rect; public int cullingMask, width, height; public float[] projection, worldToCamera; }
        /// <summary>
        /// Restore puts back materials, enable, force and shadow state and property blocks, an
        /// empty captured block becoming null. Check compares only enable, force, shadow and
        /// material references.
        /// </summary>
        private sealed class RendererState { public Renderer renderer; public bool enabled, forcedOff; public ShadowCastingMode shadows; public Material[] materials; public MaterialPropertyBlock properties; public MaterialPropertyBlock[] slotProperties; public RendererState(Renderer value) { renderer = value; enabled = value.enabled; forcedOff = value.forceRenderingOff; shadows = value.shadowCastingMode; materials = value.sharedMaterials; properties = new MaterialPropertyBlock(); value.GetPropertyBlock(properties); slotProperties = new MaterialPropertyBlock[materials.Length]; for (int i = 0; i < slotProperties.Length; i++) { slotProperties[i] = new MaterialPropertyBlock(); value.GetPropertyBlock(slotProperties[i], i); } } public void Restore() { if (renderer == null) return; renderer.sharedMaterials = materials; renderer.enabled = enabled; renderer.forceRenderingOff = forcedOff; renderer.shadowCastingMode = shadows; renderer.SetPropertyBlock(properties.isEmpty ? null : properties); for (int i = 0; i < slotProperties.Length; i++) renderer.SetPropertyBlock(slotProperties[i].isEmpty ? null : slotProperties[i], i); } public void Check() { Require(renderer != null && renderer.enabled == enabled && renderer.forceRenderingOff == forcedOff && renderer.shadowCastingMode == shadows, "Renderer enable/force/shadow state leaked from capture."); Material[] current = renderer.sharedMaterials; Require(current.Length == materials.Length, "Material slot count changed."); for (int i = 0; i < current.Length; i++) Require(current[i] == materials[i], "Source material changed."); } }
        /// <summary>
        /// Compares local position, rotation and scale with exact equality, so any change, however
        /// small, fails.
        /// </summary>
        private sealed class TransformState { public Transform transform; public Vector3 position, scale; public Quaternion rotation; public TransformState(Transform value) { transform = value; position = value.localPosition; rotation = value.localRotation; scale = value.localScale; } public void Check() { Require(transform != null && transform.localPosition.Equals(position) && transform.localRotation.Equals(rotation) && transform.localScale.Equals(scale), "Carrier root, visual or bone pose drifted during synchronous capture."); } }
        /// <summary>
        /// Holds everything recorded by Stamp for one Compare call.
        /// </summary>
        private sealed class PairStamp { public int frame; public string camera, duel; public float[] terrain; public readonly List<TransformState> transforms = new List<TransformState>(); }
        /// <summary>
        /// Groups positions and values so JsonUtility can serialize them into DuelStamp.
        /// </summary>
        [Serializable] private sealed class DuelPositions { public Vector3 left, right; public float health0, health1, aim, power, moves; }
    }
}
