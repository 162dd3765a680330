/*
 * Runs a proof of carrier animation and terrain cratering and writes numbers and images into the
 * folder given by --proof-output. Start fixes the capture rate at 30 and steps Run through a stack
 * of enumerators; an exception stops Run and is stored as the failure, leaving passed false. Run
 * records each carrier kind's skinned bones while moving it and renders a close-up every frame. It
 * then fires one shot, measures the crater against a terrain baseline, carves once more, and
 * checks that a new duel restores the ground. Capture renders the scene camera offscreen through a
 * URP request into PNG files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2 {
public sealed class MM2GapProof : MonoBehaviour {
    [Serializable] public class MotionEvidence {
        public string carrier;
        public int skinnedMeshes, bones;
        public float distanceMoved, maximumJointRotation;
        public float maximumAppendageDisplacement, maximumAppendageRotation;
    }
    [Serializable] public class Evidence {
        public bool passed;
        public int frames, coreChecks;
        public float firstDepth, secondDepth, farHeightDifference;
        public string failure = "";
        /// <summary>
        /// Filled from the running engine version when the evidence object is created.
        /// </summary>
        public string engine = Application.unityVersion;
        public List<MotionEvidence> motion = new List<MotionEvidence>();
    }

    MM2Scene scene;
    MM2Duel duel;
    readonly Evidence evidence = new Evidence();
    /// <summary>
    /// A single WaitForEndOfFrame instance is reused for every end-of-frame wait.
    /// </summary>
    readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
    string folder;

    IEnumerator Start() {
        string[] arguments = Environment.GetCommandLineArgs();
        int option = Array.IndexOf(arguments, "--proof-output");
        // Thrown before Start's first yield, so no result.json is written and this method never
        // calls Quit.
        if (option < 0 || option + 1 >= arguments.Length) throw new ArgumentException("--proof-output is required");
        folder = arguments[option + 1];
        Directory.CreateDirectory(folder);
        scene = GetComponent<MM2Scene>();
        duel = GetComponent<MM2Duel>();
        // Each frame advances game time by 1/30 s, so the 72-frame walk covers 2.4 s of game time
        // whatever the render speed.
        Time.captureFramerate = 30;
        yield return null;
        yield return null;

        var work = new Stack<IEnumerator>();
        work.Push(Run());
        while (work.Count > 0) {
            bool moved;
            object current;
            try {
                moved = work.Peek().MoveNext();
                current = moved ? work.Peek().Current : null;
            } catch (Exception error) {
                evidence.failure = error.ToString();
                Debug.LogException(error);
                // Leaving the loop here skips the rest of Run, so passed stays false and the exit
                // code is 1.
                break;
            }
            if (!moved) work.Pop();
            else if (current is IEnumerator nested) work.Push(nested);
            else yield return current;
        }
        // Zero returns game time to following real time.
        Time.captureFramerate = 0;
        File.WriteAllText(Path.Combine(folder, "result.json"), JsonUtility.ToJson(evidence, true));
        Debug.Log("MM2_GAP_PROOF " + JsonUtility.ToJson(evidence));
        Application.Quit(evidence.passed ? 0 : 1);
    }

    IEnumerator Run() {
        evidence.coreChecks = MM2DuelChecks.RunAll();
        MM2DuelChecks.CheckTerrain(scene.Terrain);

        // Every CarrierKind value is tested as carrier 0; its opponent is Cargo, or Post when the
        // tested kind is Cargo.
        foreach (CarrierKind kind in Enum.GetValues(typeof(CarrierKind))) {
            duel.StartDuel(kind, kind == CarrierKind.Cargo ? CarrierKind.Post : CarrierKind.Cargo);
            yield return null;
            yield return null;
            // The carrier is looked up by a GameObject named exactly like the kind; if none
            // exists, the next line throws and the proof fails.
            var carrier = GameObject.Find(kind.ToString());
            var meshes = carrier.GetComponentsInChildren<SkinnedMeshRenderer>();
            var initial = new Dictionary<Transform, Quaternion>();
            var appendagePosition = new Dictionary<Transform, Vector3>();
            foreach (var mesh in meshes) {
                foreach (Transform bone in mesh.bones) {
                    // Each bone is recorded once even when several meshes share it; the root bone
                    // is skipped because it follows the actor root.
                    if (bone == null || bone == mesh.rootBone || initial.ContainsKey(bone)) continue;
                    initial.Add(bone, bone.localRotation);
                    string name = bone.name.ToLowerInvariant();
                    // Appendages are picked out by lower-cased name fragments; their local
                    // positions are tracked in addition to rotations.
                    if (name.Contains("foot") || name.Contains("wheel") || name.Contains("track") || name.Contains("neck")) appendagePosition.Add(bone, bone.localPosition);
                }
            }
            var item = new MotionEvidence { carrier = kind.ToString(), skinnedMeshes = meshes.Length, bones = initial.Count };
            var start = duel.CarrierPosition(0);
            string prefix = kind.ToString().ToLowerInvariant();
            Directory.CreateDirectory(Path.Combine(folder, prefix));
            for (int frame = 0; frame < 72; frame++) {
                // Frames 10 to 54 each request 17/300 of movement: 45 steps, 2.55 in total.
                if (frame >= 10 && frame < 55) duel.MoveActive(17f / 300f);
                yield return endOfFrame;
                foreach (var pair in initial)
                    item.maximumJointRotation = Mathf.Max(item.maximumJointRotation, Quaternion.Angle(pair.Value, pair.Key.localRotation));
                foreach (var pair in appendagePosition) {
                    item.maximumAppendageDisplacement = Mathf.Max(item.maximumAppendageDisplacement, Vector3.Distance(pair.Value, pair.Key.localPosition));
                    item.maximumAppendageRotation = Mathf.Max(item.maximumAppendageRotation, Quaternion.Angle(initial[pair.Key], pair.Key.localRotation));
                }
                var activeCamera = scene.SceneCamera;
                Vector3 cameraStart = activeCamera.transform.position;
                Quaternion cameraRotation = activeCamera.transform.rotation;
                float cameraSize = activeCamera.orthographicSize;
                // The close-up aims at a fixed point offset from the starting position, so the
                // carrier walks across a still frame.
                Vector3 target = start + new Vector3(1.25f, 1.65f, 0f);
                activeCamera.transform.position = target + new Vector3(0f, 1.5f, -16f);
                activeCamera.transform.LookAt(target);
                activeCamera.orthographicSize = 2.9f;
                // Capture renders immediately, so it uses the temporary close-up camera pose; the
                // pose is restored right after.
                Capture(prefix + "/" + frame.ToString("D4"), 1280, 608);
                // Frame 31 falls inside the walking window and is also saved at full size.
                if (frame == 31) Capture(prefix + "-moving", 1920, 912);
                activeCamera.transform.SetPositionAndRotation(cameraStart, cameraRotation);
                activeCamera.orthographicSize = cameraSize;
            }
            item.distanceMoved = Vector3.Distance(start, duel.CarrierPosition(0));
            evidence.motion.Add(item);
            Require(item.skinnedMeshes > 0 && item.bones >= 2, prefix + " has articulated mesh joints");
            // Moving 2.55 but ending under 0.5 from the start fails the proof.
            Require(item.distanceMoved > .5f, prefix + " actually moved");
            Require(item.maximumJointRotation > 1f, prefix + " joints rotate independently of actor root");
            Require(item.maximumAppendageDisplacement > .025f || item.maximumAppendageRotation > 2f, prefix + " feet/wheels/tracks articulate independently");
        }

        // A new contest creates a fresh in-memory moonscape; the proof never persists that test topography.
        duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
        yield return null;
        yield return null;
        Capture("00-initial", 1920, 912);
        duel.SetAim(12, 30);
        // Heights sampled at 385 points spaced MM2Terrain.Step apart from x 0, taken before the
        // shot for later comparison.
        float[] baseline = new float[385];
        for (int index = 0; index < baseline.Length; index++) baseline[index] = scene.Terrain.HeightAt(index * MM2Terrain.Step);
        Require(duel.Fire(), "terrain-delivery shot accepted");
        Directory.CreateDirectory(Path.Combine(folder, "impact"));
        bool impacted = false;
        int afterImpact = 0;
        for (int frame = 0; frame < 300; frame++) {
            yield return endOfFrame;
            Capture("impact/" + frame.ToString("D4"), 1280, 608);
            // Once the projectile stops flying, the 5th following frame is saved as the breakup
            // image and the 65th ends the wait; the loop gives up after 300 frames.
            if (!duel.IsFlying) {
                impacted = true;
                afterImpact++;
                // A fatal projectile breaks the match immediately. Capture projectile/field impact evidence without
                // advancing to another turn while the public game correctly holds the result for its release beat.
                if (afterImpact == 5) Capture("01-breakup", 1920, 912);
                if (afterImpact == 65) break;
            }
        }
        Require(impacted, "real delivery resolves");
        Capture("02-settled", 1920, 912);
        float deepest = 0f;
        int deepestIndex = 0;
        // Only lowering counts as depth; the sample with the greatest drop gives both the depth
        // and the crater position.
        for (int index = 0; index < baseline.Length; index++) {
            float depth = baseline[index] - scene.Terrain.HeightAt(index * MM2Terrain.Step);
            if (depth > deepest) { deepest = depth; deepestIndex = index; }
        }
        evidence.firstDepth = deepest;
        // The single shot must cut deeper than 0.9 but no deeper than 1.26.
        Require(deepest > .9f && deepest <= 1.26f, "one shot stays shallow");
        float x = deepestIndex * MM2Terrain.Step;
        float once = scene.Terrain.HeightAt(x);
        // The reference sample is taken at the opposite end of the field: x 47 when the crater
        // lies left of 24, otherwise x 1.
        float farX = x < 24 ? 47 : 1;
        float far = scene.Terrain.HeightAt(farX);
        // A second cut at the crater's current floor; its depth is measured from that floor, not
        // from the original surface.
        scene.Terrain.Carve(new Vector3(x, once, 0), 2.5f, 1.25f);
        yield return endOfFrame;
        evidence.secondDepth = once - scene.Terrain.HeightAt(x);
        evidence.farHeightDifference = Mathf.Abs(far - scene.Terrain.HeightAt(farX));
        Require(evidence.secondDepth > 1.1f && evidence.secondDepth <= 1.26f, "repeated hit bounded");
        Require(evidence.farHeightDifference < .001f, "distant terrain unchanged");
        Capture("03-repeated-cut", 1920, 912);

        // The next contest has no lasting new ground mechanic; its mountains are generated in memory at launch.
        duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
        yield return null;
        yield return endOfFrame;
        Capture("04-reset", 1920, 912);
        // Every baseline sample must return within 0.001 after a new duel starts.
        for (int index = 0; index < baseline.Length; index++)
            Require(Mathf.Abs(baseline[index] - scene.Terrain.HeightAt(index * MM2Terrain.Step)) < .001f, "reset restores terrain");
        evidence.passed = true;
    }

    /// <summary>
    /// Throws so the enumerator stack in Start records the message and stops the proof.
    /// </summary>
    static void Require(bool pass, string message) { if (!pass) throw new InvalidOperationException(message); }

    void Capture(string name, int width, int height) {
        Camera activeCamera = scene.SceneCamera;
        Rect savedRect = activeCamera.rect;
        float savedAspect = activeCamera.aspect;
        RenderTexture target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
        target.Create();
        // The full viewport and an aspect matching the image size make the offscreen render fill
        // the whole texture without stretching.
        activeCamera.rect = new Rect(0, 0, 1, 1);
        activeCamera.aspect = (float)width / height;
        MM2Backdrop shared = FindFirstObjectByType<MM2Backdrop>();
        // Refreshed while the temporary aspect is in place, and again at the end once the camera
        // is restored.
        if (shared) shared.Refresh();
        var request = new UniversalRenderPipeline.SingleCameraRequest { destination = target };
        // Renders this one camera straight into the target texture.
        RenderPipeline.SubmitRenderRequest(activeCamera, request);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = target;
        Texture2D image = new Texture2D(width, height, TextureFormat.RGB24, false);
        // Reads from RenderTexture.active, which is why the target is made active just before;
        // RGB24 drops the alpha channel.
        image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        image.Apply();
        File.WriteAllBytes(Path.Combine(folder, name + ".png"), image.EncodeToPNG());
        evidence.frames++;
        // Restoring the previous active texture and the camera settings leaves later rendering as
        // it was before the capture.
        RenderTexture.active = previous;
        activeCamera.rect = savedRect;
        activeCamera.aspect = savedAspect;
        Destroy(image);
        target.Release();
        Destroy(target);
        if (shared) shared.Refresh();
    }
}
}
