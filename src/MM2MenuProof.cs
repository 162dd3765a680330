/*
 * Drives the menu and duel through a scripted end-to-end check, collects pass/fail evidence for
 * every roster carrier, saves screenshots and a result.json to an output folder, and quits with
 * exit code 0 on a pass or 1 otherwise. Start picks the folder, waits two frames, fetches the
 * sibling menu, duel, scene and HUD components, and then steps Run by hand. Run asserts through
 * Require, which throws, and Start turns any exception into the recorded failure. Finish writes
 * the result once and is reached either when Run ends or from Update after a 150 second real-time
 * limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2
{
    public sealed class MM2MenuProof : MonoBehaviour
    {
        private MM2Menu menu;
        private MM2Duel duel;
        private MM2Scene scene;
        private MM2Hud hud;
        /// <summary>
        /// Accumulates every flag and measurement; Finish serializes it with JsonUtility, so only
        /// public fields of these Serializable classes reach the JSON.
        /// </summary>
        private readonly Result result = new Result();
        private string folder;
        /// <summary>
        /// Set by the first Finish call so the file is written and Quit requested once, whether the
        /// timeout or the end of Start gets there first.
        /// </summary>
        private bool complete;
        /// <summary>
        /// Real time, so the timeout still advances if the game's timeScale is changed.
        /// </summary>
        private float started;
        /// <summary>
        /// One record per roster kind; distances are world units, and each "error" is an absolute
        /// difference that Run compares against a fixed threshold.
        /// </summary>
        [Serializable] private class CarrierEvidence
        {
            public string name;
            public bool provisional;
            public bool preview;
            public bool visible;
            public bool moved;
            public bool fired;
            public bool settled;
            public bool grounded;
            public bool heightPreserved;
            public float height;
            public float referenceHeight;
            public float rendererBoundsHeight;
            public float evaluatedMinimumY;
            public float referenceMinimumY;
            public float maximumCameraLift;
            public int evaluatedVertices;
            public int referenceVertices;
            public MM2Roster.PreviewEvidence portrait;
            public bool spawnNeutralGrounded;
            public bool settledAnchorGrounded;
            public bool animatedPenetrationDetected;
            public float spawnRootGroundError;
            public float spawnNeutralContactError;
            public float settledRootGroundError;
            public float settledReferenceContactError;
            public float animatedMinimumYOffsetFromReference;
            public float animatedMinimumTerrainClearance;
            public float animatedMaximumPenetration;
            public float settledAnimatedMinimumY;
            public float settledAnimatedMinimumTerrainClearance;
            public bool settledAnimatedPenetrationDetected;
            public string groundPredicate = "spawn neutral evaluated/reference contact and settled root/reference anchor; animated contact reported separately";
        }
        [Serializable] private class Result
        {
            public bool passed;
            public bool menuBlocked;
            public bool selectorBlocked;
            public bool pairSelected;
            public bool rematch;
            public bool back;
            public bool newPair;
            public bool physicalKeyboardTested;
            public bool nativeFacingAccepted;
            public bool rigsAccepted;
            public bool animatedGroundContactAccepted;
            public string failure = "";
            public string engine = Application.unityVersion;
            public List<CarrierEvidence> carriers = new List<CarrierEvidence>();
        }
        private IEnumerator Start()
        {
            started = Time.realtimeSinceStartup;
            var arguments = Environment.GetCommandLineArgs();
            int outputIndex = Array.IndexOf(arguments, "--proof-output");
            // With arguments "--proof-output out", folder becomes "out"; if the flag is absent or
            // is the last argument, the persistent data path is used instead.
            folder = outputIndex >= 0 && outputIndex + 1 < arguments.Length ? arguments[outputIndex + 1] : Path.Combine(Application.persistentDataPath, "MenuProof");
            Directory.CreateDirectory(folder);
            yield return null;
            yield return null;
            scene = GetComponent<MM2Scene>();
            menu = GetComponent<MM2Menu>();
            duel = GetComponent<MM2Duel>();
            hud = GetComponent<MM2Hud>();
            menu.ConfigureMatch(1, 2);
            // Run yields nested enumerators such as Capture and Unblock; they are pushed and
            // stepped here so one try block catches exceptions from any depth, while plain yields
            // like null or WaitForEndOfFrame are handed to Unity.
            var stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0)
            {
                object current = null;
                bool advanced = false;
                try { advanced = stack.Peek().MoveNext(); if (advanced) current = stack.Peek().Current; }
                catch (Exception error) { result.failure = error.ToString(); Debug.LogException(error); break; }
                // A finished child is popped and its parent resumes in the same frame, without an
                // extra yield.
                if (!advanced) { stack.Pop(); continue; }
                if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            Finish();
        }
        private void Update()
        {
            // Finish sets complete, so the later Finish at the end of Start returns immediately.
            if (!complete && Time.realtimeSinceStartup - started > 150f)
            {
                result.failure = "Menu proof exceeded 150 seconds"; result.passed = false; Finish();
            }
        }
        private void Finish()
        {
            if (complete) return; complete = true;
            File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
            Debug.Log("MM2_MENU_PROOF " + JsonUtility.ToJson(result));
            Application.Quit(result.passed ? 0 : 1);
        }
        /// <summary>
        /// Every check in the run goes through here; the thrown message becomes result.failure via
        /// the loop in Start.
        /// </summary>
        private static void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
        /// <summary>
        /// Returns world-space bounds over mesh vertices. Non-evaluated mode reads static
        /// MeshFilter meshes even on disabled renderers, giving a rest-pose reference; evaluated
        /// mode keeps only enabled renderers and adds skinned meshes baked in their current pose.
        /// Each vertex is also passed to inspect, and count reports how many were seen.
        /// </summary>
        private static Bounds VertexBounds(GameObject actor, bool evaluated, out int count, Action<Vector3> inspect = null)
        {
            Bounds bounds = new Bounds(); int vertices = 0;
            Action<Vector3> include = point =>
            {
                if (!MM2Ballistics.Finite(point.x) || !MM2Ballistics.Finite(point.y) ||
                    !MM2Ballistics.Finite(point.z))
                    throw new InvalidOperationException("Nonfinite Carrier vertex");
                // The first vertex seeds a zero-size box; encapsulating into the default Bounds
                // would wrongly pull the world origin into the result.
                if (vertices++ == 0) bounds = new Bounds(point, Vector3.zero);
                else bounds.Encapsulate(point);
                inspect?.Invoke(point);
            };
            foreach (var filter in actor.GetComponentsInChildren<MeshFilter>())
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || filter.sharedMesh == null || (evaluated && !renderer.enabled)) continue;
                foreach (var vertex in filter.sharedMesh.vertices) include(filter.transform.TransformPoint(vertex));
            }
            if (evaluated) foreach (var renderer in actor.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!renderer.enabled || renderer.sharedMesh == null) continue;
                // The temporary baked mesh is destroyed in finally, even when include throws on a
                // nonfinite vertex.
                var baked = new Mesh();
                try
                {
                    renderer.BakeMesh(baked);
                    foreach (var vertex in baked.vertices) include(renderer.transform.TransformPoint(vertex));
                }
                finally { UnityEngine.Object.Destroy(baked); }
            }
            // An actor with no usable vertices fails the run instead of returning empty bounds.
            count = vertices; Require(count > 0, evaluated ? "No evaluated mesh vertices" : "No reference mesh vertices"); return bounds;
        }
        /// <summary>
        /// Snapshots position, aim, power and shot count, then actually tries to move, aim and
        /// fire; true only if Fire reports false, CanAct is false and nothing changed.
        /// </summary>
        private bool Blocked()
        {
            var position = duel.CarrierPosition(0); var aim = duel.AimDegrees; var power = duel.Power; int shots = duel.ShotsFired;
            duel.MoveActive(1f); duel.SetAim(20f, 30f);
            return duel.Fire() == false && duel.CanAct == false && position == duel.CarrierPosition(0) && aim == duel.AimDegrees && power == duel.Power && shots == duel.ShotsFired;
        }
        private IEnumerator Capture(string name)
        {
            // Waits until the frame has finished rendering, so the capture shows the state just
            // set up.
            yield return new WaitForEndOfFrame();
            var texture = UnityEngine.ScreenCapture.CaptureScreenshotAsTexture(); Require(texture != null, "No native screenshot: " + name);
            File.WriteAllBytes(Path.Combine(folder, name + ".png"), texture.EncodeToPNG()); Destroy(texture);
        }
        private IEnumerator Unblock()
        {
            // Allows up to three real seconds for the duel's input block to clear before failing.
            float until = Time.realtimeSinceStartup + 3f;
            while (duel.InputBlocked && Time.realtimeSinceStartup < until) yield return null;
            Require(!duel.InputBlocked, "Release physical action keys for automated menu proof");
        }
        private IEnumerator Run()
        {
            Require(menu != null, "Menu component missing");
            menu.OpenMain(); result.menuBlocked = Blocked(); Require(result.menuBlocked, "Input behind main menu");
            yield return Capture("00-menu");
            menu.OpenSelector(0); result.selectorBlocked = Blocked(); Require(result.selectorBlocked, "Input behind selector");
            // Player 1 gets Tuck and Player 2 gets Stamp; the selector screenshot is taken before
            // the pair starts.
            menu.Select(CarrierKind.Tuck); menu.OpenSelector(1); menu.Select(CarrierKind.Stamp); yield return Capture("01-selector");
            Require(menu.StartPair(), "Cannot start selected pair"); yield return Unblock(); result.pairSelected = duel.LeftKind == CarrierKind.Tuck && duel.RightKind == CarrierKind.Stamp; Require(result.pairSelected, "Selected pair not spawned");
            Require(hud != null && !hud.Overlay, "HUD must stay in the outside rails");
            yield return Capture("03-outside");
            var viewport = scene.SceneCamera.rect; var ortho = scene.SceneCamera.orthographicSize;
            // Each pass changes only Player 1's selection and restarts, so the measured actor is
            // always Player 1's carrier of this kind.
            foreach (var kind in MM2Roster.All)
            {
                menu.OpenSelector(0); menu.Select(kind); Require(menu.StartPair(), "Cannot start " + kind);
                var evidence = new CarrierEvidence { name = kind.ToString(), provisional = MM2Roster.Provisional(kind) };
                evidence.portrait = MM2Roster.InspectPreview(MM2Roster.Preview(kind));
                evidence.preview = evidence.portrait.nonblank;
                result.carriers.Add(evidence);
                GameObject root = null;
                // The actor is an active scene root named after the kind and lying within 0.01
                // units of Player 1's position (squared distance below .0001).
                foreach (var candidate in gameObject.scene.GetRootGameObjects())
                    if (candidate.activeInHierarchy && candidate.name == kind.ToString() &&
                        (candidate.transform.position - duel.CarrierPosition(0)).sqrMagnitude < .0001f)
                    { root = candidate; break; }
                Require(root != null, "No Player 1 actor " + kind);
                // Measured before any frame passes, so these bounds describe the spawn pose.
                var neutralBounds = VertexBounds(root, false, out _);
                var neutralEvaluated = VertexBounds(root, true, out _);
                evidence.spawnRootGroundError = Mathf.Abs(root.transform.position.y - scene.Terrain.HeightAt(root.transform.position.x));
                evidence.spawnNeutralContactError = Mathf.Abs(neutralEvaluated.min.y - neutralBounds.min.y);
                // Spawn grounding needs the root within 0.1 of the terrain at its x, the rest-pose
                // lowest point within 0.01 of the root, and posed and rest lowest points within
                // 0.1 of each other.
                evidence.spawnNeutralGrounded = evidence.spawnRootGroundError < .1f &&
                    Mathf.Abs(neutralBounds.min.y - root.transform.position.y) < .01f &&
                    evidence.spawnNeutralContactError < .1f;
                // One more frame lets renderer bounds reflect the current pose before visibility
                // is tested.
                yield return Unblock(); yield return null;
                // Union of enabled renderer bounds gives rendererBoundsHeight; the carrier counts
                // as visible if any single renderer box touches the camera frustum.
                var renderers = root.GetComponentsInChildren<Renderer>(); Bounds bounds = default; bool first = true;
                var planes = GeometryUtility.CalculateFrustumPlanes(scene.SceneCamera);
                foreach (var r in renderers)
                    if (r.enabled && r.gameObject.activeInHierarchy)
                    {
                        if (first) { bounds = r.bounds; first = false; } else bounds.Encapsulate(r.bounds);
                        if (GeometryUtility.TestPlanesAABB(planes, r.bounds)) evidence.visible = true;
                    }
                evidence.rendererBoundsHeight = bounds.size.y;
                var reference = VertexBounds(root, false, out evidence.referenceVertices);
                float minimumClearance = float.PositiveInfinity;
                // The callback records each posed vertex's height above the terrain at that
                // vertex's x; the smallest value is the minimum clearance.
                var evaluated = VertexBounds(root, true, out evidence.evaluatedVertices,
                    point => minimumClearance = Mathf.Min(minimumClearance, point.y -
                        scene.Terrain.HeightAt(point.x)));
                evidence.referenceHeight = reference.size.y;
                evidence.referenceMinimumY = reference.min.y;
                evidence.height = evaluated.size.y;
                evidence.evaluatedMinimumY = evaluated.min.y;
                // With a roster height of 2.0, a reference height of 2.005 passes; a posed height
                // of 2.3 passes (difference .3 < .35) while 2.4 fails.
                evidence.heightPreserved = Mathf.Abs(evidence.referenceHeight - MM2Roster.Height(kind)) < .01f &&
                                           Mathf.Abs(evidence.height - evidence.referenceHeight) < .35f;
                evidence.animatedMinimumYOffsetFromReference = evaluated.min.y - reference.min.y;
                evidence.animatedMinimumTerrainClearance = minimumClearance;
                // A clearance of -0.15 gives a penetration of 0.15, which is over 0.1 and so
                // flagged; positive clearance gives 0.
                evidence.animatedMaximumPenetration = Mathf.Max(0f, -minimumClearance);
                evidence.animatedPenetrationDetected =
                    evidence.animatedMaximumPenetration > .1f;
                // Only spawn grounding is available here; the settled anchor is added after the
                // shot.
                evidence.grounded = evidence.spawnNeutralGrounded;
                Require(evidence.preview && evidence.visible && evidence.heightPreserved &&
                        evidence.grounded, "Preview/mesh/height/anchor check: " + kind);
                // Counts as moved if MoveActive(.35) shifts the carrier more than 0.1 units.
                Vector3 origin = duel.CarrierPosition(0); duel.MoveActive(.35f); evidence.moved = Vector3.Distance(origin, duel.CarrierPosition(0)) > .1f;
                yield return Capture("carrier-" + kind); duel.SetAim(80f, 100f);
                var cameraStart = scene.SceneCamera.transform.position; evidence.fired = duel.Fire();
                float deadline = Time.realtimeSinceStartup + 12f;
                // Waits up to 12 real seconds while a shot flies or the duel is settling, sampling
                // the camera's highest rise above its position at the moment of firing.
                while ((duel.IsFlying || duel.Phase == "Settling") && Time.realtimeSinceStartup < deadline)
                {
                    evidence.maximumCameraLift = Mathf.Max(evidence.maximumCameraLift, scene.SceneCamera.transform.position.y - cameraStart.y); yield return null;
                }
                // False if the 12-second deadline ran out first.
                evidence.settled = !duel.IsFlying && duel.Phase != "Settling";
                var settledReference = VertexBounds(root, false, out _);
                evidence.settledRootGroundError = Mathf.Abs(root.transform.position.y -
                                                            scene.Terrain.HeightAt(root.transform.position.x));
                evidence.settledReferenceContactError = Mathf.Abs(settledReference.min.y -
                                                                  root.transform.position.y);
                // After settling, the root must be within 0.1 of the terrain and the rest-pose
                // lowest point within 0.01 of the root.
                evidence.settledAnchorGrounded = evidence.settled && evidence.settledRootGroundError < .1f &&
                    evidence.settledReferenceContactError < .01f;
                float settledClearance = float.PositiveInfinity;
                var settledEvaluated = VertexBounds(root, true, out _, point =>
                    settledClearance = Mathf.Min(settledClearance, point.y - scene.Terrain.HeightAt(point.x)));
                evidence.settledAnimatedMinimumY = settledEvaluated.min.y;
                evidence.settledAnimatedMinimumTerrainClearance = settledClearance;
                evidence.settledAnimatedPenetrationDetected = settledClearance < -.1f;
                // Animated penetration from either sample only logs a warning; it never fails the
                // run.
                if (evidence.animatedPenetrationDetected || evidence.settledAnimatedPenetrationDetected)
                    Debug.LogWarning("MM2_ANIMATED_CONTACT_REVIEW " + kind +
                        " spawnClearance=" + evidence.animatedMinimumTerrainClearance +
                        " settledClearance=" + settledClearance +
                        "; neutral anchor pass does not accept animated contact");
                // Final grounding needs both the spawn and the settled anchor checks.
                evidence.grounded = evidence.spawnNeutralGrounded && evidence.settledAnchorGrounded;
                Require(evidence.grounded, "Spawn/settled neutral anchor check: " + kind);
                Require(evidence.moved && evidence.fired && evidence.settled, "Move/fire/settle: " + kind);
                Require(evidence.maximumCameraLift <= 1.601f, "Camera exceeded 1.6 lift: " + kind);
                // Compares against the values saved before the loop; orthographic size may differ
                // by under 0.001.
                Require(scene.SceneCamera.rect == viewport && Mathf.Abs(scene.SceneCamera.orthographicSize - ortho) < .001f, "Arena scale changed");
                root = null;
            }
            // Rematch passes only if the shot count is back to zero and both health values are
            // exactly 100.
            menu.Rematch(); yield return Unblock(); result.rematch = duel.ShotsFired == 0 && duel.Health(0) == 100f && duel.Health(1) == 100f;
            menu.OpenMain(); result.back = menu.IsOpen && Blocked();
            // StartPair's return value is not checked here; newPair verifies the spawned kinds
            // instead.
            menu.OpenSelector(0); menu.Select(CarrierKind.Post); menu.OpenSelector(1); menu.Select(CarrierKind.Zip); menu.StartPair(); yield return Unblock(); result.newPair = duel.LeftKind == CarrierKind.Post && duel.RightKind == CarrierKind.Zip;
            // passed becomes true only here, so any earlier throw or the timeout leaves it false.
            Require(result.rematch && result.back && result.newPair, "Rematch/back/new pair failed"); result.passed = true;
        }
    }
}
