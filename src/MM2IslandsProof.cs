/*
 * Runs the islands duel through its public methods as an automated check and saves screenshots
 * from the scene camera. Start parses the output folder and then drives Run, along with any
 * enumerators it yields, from its own stack. Run covers the scene checks, captures in each focus
 * mode, terrain carve and reset, a predicted shot into the middle island, a full match and a
 * rematch. Each Require that passes is logged and counted through a log listener; a failed Require
 * throws, which ends the run. While a shot is observed, LateUpdate takes timed flight, impact and
 * settled captures, and it also captures the winner. At the end the result is written to
 * result.json and logged, and the application quits with exit code 0 on a pass and 1 on a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    /// <summary>Runtime proof for the three-slice environmental duel.</summary>
    [DefaultExecutionOrder(1000)]
    public sealed class MM2IslandsProof : MonoBehaviour
    {
        /// <summary>
        /// Serialized with JsonUtility, so the field names become the keys in result.json.
        /// </summary>
        [Serializable] private class Result
        {
            public bool passed;
            public int coreChecks;
            public int failures;
            public int shots;
            /// <summary>
            /// Stays at −1 until LateUpdate sees a finished duel.
            /// </summary>
            public int winner = -1;
            /// <summary>
            /// Every capture is rendered at this fixed size, whatever the window size is.
            /// </summary>
            public int captureWidth = 3840;
            public int captureHeight = 2160;
            public int screenWidth;
            public int screenHeight;
            public float middleCraterDepth;
            public string engine = Application.unityVersion;
            public string scope = "Native public-method proof; physical keyboard input and human usability not tested";
            public string failure;
        }

        private string folder;
        private MM2IslandsScene scene;
        private MM2IslandsDuel duel;
        private Result result = new Result();
        /// <summary>
        /// True only around the cover shot; it enables the timed captures in LateUpdate.
        /// </summary>
        private bool observing;
        private bool flightCaptured;
        private bool impactCaptured;
        private bool settledCaptured;
        /// <summary>
        /// Counted in unscaled time and never reset, so each timed capture happens at most once.
        /// </summary>
        private float flightAge;
        private float impactAge;

        private IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            int flag = Array.IndexOf(args, "--proof-output");
            // Uses the argument after --proof-output if there is one; if the flag is missing or is
            // the last argument, it falls back to a Proof folder under persistentDataPath.
            folder = flag >= 0 && flag + 1 < args.Length ? args[flag + 1] : System.IO.Path.Combine(Application.persistentDataPath, "Proof");
            System.IO.Directory.CreateDirectory(folder);
            scene = GetComponent<MM2IslandsScene>();
            duel = scene.Duel;
            // Subscribed before any check runs, so every logged pass is counted.
            Application.logMessageReceived += CountCheck;
            yield return null;
            yield return null;

            // Nested enumerators are run from one stack instead of as nested coroutines.
            var running = new Stack<IEnumerator>();
            // C# does not allow yield return inside a try block that has a catch. So MoveNext runs
            // inside the try and the yield happens outside it. An exception records the failure
            // and stops the whole run, a finished enumerator is popped so its parent resumes, a
            // yielded IEnumerator is pushed and run in place, and any other yielded value goes to
            // Unity.
            running.Push(Run());
            while (running.Count > 0)
            {
                bool advanced = false; object yielded = null;
                try { advanced = running.Peek().MoveNext(); if (advanced) yielded = running.Peek().Current; }
                catch (Exception e) { result.failure = e.ToString(); result.failures++; Debug.LogException(e); break; }
                if (!advanced) { running.Pop(); continue; }
                if (yielded is IEnumerator nested) running.Push(nested);
                else yield return yielded;
            }
            // A pass needs both a zero failure count and no recorded exception.
            result.passed = result.failures == 0 && string.IsNullOrEmpty(result.failure);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "result.json"), JsonUtility.ToJson(result, true));
            Debug.Log("MM2_ISLANDS_NATIVE_PROOF " + JsonUtility.ToJson(result));
            Application.logMessageReceived -= CountCheck;
            Application.Quit(result.passed ? 0 : 1);
        }

        private void CountCheck(string message, string trace, LogType type)
        {
            // Any log message with this prefix is counted.
            if (message.StartsWith("ISLANDS PASS:")) result.coreChecks++;
        }

        private void Require(bool condition, string detail)
        {
            // The exception comes out of MoveNext in Start, which ends the run.
            if (!condition) throw new InvalidOperationException(detail);
            Debug.Log("ISLANDS PASS: " + detail);
        }

        private IEnumerator Run()
        {
            duel.KeyboardEnabled = false;
            result.screenWidth = Screen.width; result.screenHeight = Screen.height;
            // RunAll returns a failure count, which is added here.
            result.failures += MM2IslandsChecks.RunAll(scene, duel);
            for (int mode = 0; mode < 3; mode++)
            {
                // The camera is snapped and one frame passes before each capture.
                duel.SetFocus(mode); scene.SnapCamera(); yield return null;
                Capture(new[] { "00-overview", "01-aim", "02-target" }[mode]);
            }
            duel.SetFocus(0); scene.SnapCamera(); yield return null;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--capture-hud") >= 0)
            {
                yield return new WaitForEndOfFrame(); // GUI is submitted after late scene-camera rendering
                var native = ScreenCapture.CaptureScreenshotAsTexture();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "00-native-window.png"), native.EncodeToPNG());
                Destroy(native);
            }

            var middle = scene.Islands[1];
            // The height of island 0 at (−14, −10) is a control value, used to show that carving
            // the middle island leaves the others unchanged.
            Vector3 center = middle.Center; float island0Y = scene.Islands[0].SurfaceY(-14, -10);
            float before = middle.SurfaceY(center.x, center.z);
            middle.Carve(center, 2.5f, 0.85f);
            result.middleCraterDepth = before - middle.SurfaceY(center.x, center.z);
            // The measured crater depth must fall in (0.7, 0.85], with a tolerance of 0.0001 at
            // the top.
            Require(result.middleCraterDepth > .7f && result.middleCraterDepth <= .85f + .0001f, "one crater respects shallow vertical bound");
            Require(Mathf.Abs(scene.Islands[0].SurfaceY(-14, -10) - island0Y) < .0001f, "carve cannot alter another island");
            // A vertical segment from 10 above to 4 below the centre must hit within 0.001 of the
            // carved surface height.
            Require(middle.SegmentHit(center + Vector3.up * 10, center + Vector3.down * 4, out Vector3 carvedPoint) &&
                Mathf.Abs(carvedPoint.y - middle.SurfaceY(center.x, center.z)) < .001f,
                "carved rendering surface and collision agree");
            middle.ResetTerrain();
            Require(Mathf.Abs(before - middle.SurfaceY(center.x, center.z)) < .0001f, "island reset restores exact height");

            bool found = false; Vector3 best = Vector3.zero; MM2IslandsContact predicted = default;
            // Searches yaw 10–40 in steps of 5 and elevation 10–65 in steps of 3 (7 × 19 = 133
            // predictions at most), stopping at the first hit on island 1. best keeps the same
            // argument triple that was given to PredictHit and is passed to SetAim unchanged.
            for (int yaw = 10; yaw <= 40 && !found; yaw += 5)
                for (int elevation = 10; elevation <= 65 && !found; elevation += 3)
                    if (duel.PredictHit(0, yaw, elevation, out MM2IslandsContact contact, out _) && contact.Island == 1)
                    {
                        found = true; best = new Vector3(0, yaw, elevation); predicted = contact;
                    }
            Require(found, "low shot reaches middle cover before opponent");
            duel.SetAim(best.x, best.y, best.z);
            observing = true;
            Require(duel.Fire(), "cover shot launches");
            // Waits up to 18 real seconds. The loop ends when the duel can act again, when it is
            // finished, or on timeout, and the checks that follow decide the outcome.
            float until = Time.realtimeSinceStartup + 18;
            while (!duel.CanAct && !duel.IsFinished && Time.realtimeSinceStartup < until) yield return null;
            Require(duel.CanAct && duel.LastHitIsland == 1, "actual projectile stops at middle cover");
            // The real impact must lie within 0.01 of the predicted contact point.
            Require(Vector3.Distance(predicted.Point, duel.LastImpact) < .01f, "actual contact matches the prediction");
            Require(duel.Health(1) == 100, "middle cover preserves far opponent health");
            observing = false;
            duel.SetFocus(0); scene.SnapCamera(); Capture("06-after-cover-shot");
            // ExerciseMatch is yielded as an enumerator, so the Start stack runs it inline. Its
            // callback adds its failures and records the shot count.
            yield return MM2IslandsChecks.ExerciseMatch(duel, (failures, fired) =>
                { result.failures += failures; result.shots = fired; });
            duel.SetFocus(0); scene.SnapCamera(); Capture("07-rematch");
            Require(duel.CanAct && duel.ShotsFired == 0, "rematch is ready to play");
        }

        private void LateUpdate()
        {
            // Captured once, as soon as Winner gives a non-negative value.
            if (duel != null && duel.IsFinished && result.winner < 0)
            {
                result.winner = duel.Winner;
                Capture("08-winner");
            }
            if (!observing || duel == null) return;
            // Flight is captured after 0.35 s in the air. Once the shot is no longer flying,
            // impact is captured at 0.09 s and the settled frame at 0.55 s.
            if (duel.IsFlying)
            {
                flightAge += Time.unscaledDeltaTime;
                if (!flightCaptured && flightAge > .35f) { Capture("03-parcel-flight"); flightCaptured = true; }
            }
            else
            {
                impactAge += Time.unscaledDeltaTime;
                if (!impactCaptured && impactAge > .09f) { Capture("04-impact"); impactCaptured = true; }
                if (!settledCaptured && impactAge > .55f) { Capture("05-settled"); settledCaptured = true; }
            }
        }

        /// <summary>Renders the same configured camera through the URP path because SRP cameras do not call OnRenderImage.</summary>
        private void Capture(string name)
        {
            // Scriptable render pipeline cameras do not call OnRenderImage, so the camera is
            // rendered through a URP single-camera request into a texture.
            Camera camera = scene.SceneCamera;
            Rect oldRect = camera.rect;
            float oldAspect = camera.aspect;
            var target = new RenderTexture(result.captureWidth, result.captureHeight, 24, RenderTextureFormat.ARGB32);
            target.Create();
            RenderTexture oldActive = RenderTexture.active;
            Texture2D texture = null;
            try
            {
                // The camera temporarily renders a full viewport at a 16:9 aspect, and is restored
                // in finally.
                camera.rect = new Rect(0, 0, 1, 1);
                camera.aspect = result.captureWidth / (float)result.captureHeight;
                // Called under the capture settings and called again after restoring them.
                scene.UpdateBackdrop();
                RenderPipeline.SubmitRenderRequest(camera, new UniversalRenderPipeline.SingleCameraRequest { destination = target });
                // ReadPixels copies from the active render texture, so target has to be made
                // active first.
                RenderTexture.active = target;
                // RGB24 drops alpha from the saved PNG.
                texture = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                texture.Apply();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, name + ".png"), texture.EncodeToPNG());
            }
            finally
            {
                RenderTexture.active = oldActive;
                camera.rect = oldRect;
                camera.aspect = oldAspect;
                scene.UpdateBackdrop();
                if (texture) Destroy(texture);
                // Both the GPU surface and the RenderTexture object are freed after every capture.
                target.Release(); Destroy(target);
            }
        }
    }
}
