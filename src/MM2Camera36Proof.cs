/*
 * Runs an opt-in native camera check and exits with a pass or fail code. With the launch flag
 * present, it starts 2v2 matches through the normal menu at several window sizes and fires a live
 * shot at each. It asserts that the camera holds still while aiming, lifts by at most about a
 * fifth of the view in flight without zooming, and returns to rest. It then frames every suite
 * arena on two-level terrain. Start saves player prefs, capture rate and audio pause, then steps
 * Run's nested enumerators by hand so any thrown requirement reaches Finish. Finish restores that
 * state once, writes camera36.json and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Actual-display native camera proof.  It drives the normal menu  and live Fire calls only.</summary>
    public sealed class MM2Camera36Proof : MonoBehaviour
    {
        /// <summary>
        /// Launch flag checked by Boot; without it no proof object is created and the game runs
        /// normally.
        /// </summary>
        private const string Flag = "--mm2-camera36-proof";
        private const string TerrainKey = "mm2.terrain.approved.v1";
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (MM2LaunchArgs.Has(Flag)) new GameObject("Camera36 opt-in proof").AddComponent<MM2Camera36Proof>();
        }

        /// <summary>
        /// Record of one screenshot: feet holds each carrier's viewport position, and liftFraction
        /// is the camera's offset along its own up axis divided by the visible height.
        /// </summary>
        [Serializable] public sealed class Frame
        {
            public string name, file, arena, terrain; public int width, height, turn, markerUnit;
            public float aspect, worldWidth, liftFraction, arrowWidth, arrowHeight; public Vector3 camera;
            public Vector2[] feet;
        }
        /// <summary>
        /// Serialized to camera36.json by Finish; maxLift and maxAimDrift are running maxima across
        /// every window size.
        /// </summary>
        [Serializable] public sealed class Result
        {
            public bool passed; public string engine, gpu, failure = "";
            public int shots, impacts; public float maxLift, maxAimDrift;
            public string method = "Actual Mac window captures and production camera. Normal menu-selected match and live Fire calls.";
            public List<Frame> frames = new List<Frame>();
        }
        private readonly Result result = new Result();
        private MM2Scene scene; private MM2Duel duel; private MM2Menu menu; private MM2Hud hud; private Camera cam;
        /// <summary>
        /// arenaPref and terrainPref, with their had flags, let Finish put back or delete exactly
        /// the prefs the menu selections overwrite.
        /// </summary>
        private string output; private string arenaPref; private int terrainPref; private bool hadArena, hadTerrain, finished;
        /// <summary>
        /// started is the realtime origin for the 600-second timeout in Update.
        /// </summary>
        private double started; private int oldRate; private bool oldPause;

        private IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            int o = Array.IndexOf(args, "--mm2-camera36-out");
            // Exit code 2 marks setup errors, distinct from 1 for a failed check.
            if (o < 0 || o + 1 >= args.Length) { Application.Quit(2); yield break; }
            output = Path.GetFullPath(args[o + 1]);
            // An existing non-empty output directory is refused, so captures from different runs
            // never mix.
            if (Directory.Exists(output) && Directory.GetFileSystemEntries(output).Length > 0) { Application.Quit(2); yield break; }
            Directory.CreateDirectory(output);
            hadArena = PlayerPrefs.HasKey("Moonmail2.Arena.v1"); arenaPref = PlayerPrefs.GetString("Moonmail2.Arena.v1");
            hadTerrain = PlayerPrefs.HasKey(TerrainKey); terrainPref = PlayerPrefs.GetInt(TerrainKey);
            // A capture framerate of 60 advances game time by 1/60 s per rendered frame, so the
            // frame counts in Run stand for fixed simulated durations.
            oldRate = Time.captureFramerate; oldPause = AudioListener.pause; Time.captureFramerate = 60; AudioListener.pause = true;
            started = Time.realtimeSinceStartupAsDouble; yield return null; yield return null;
            // Each MoveNext runs inside try, so an exception from Require or game code ends in
            // Finish with its text. Nested enumerators are pushed and stepped here, and any other
            // yielded value (null, WaitForEndOfFrame) goes to Unity.
            var stack = new Stack<IEnumerator>(); stack.Push(Run());
            while (stack.Count > 0 && !finished)
            {
                bool advanced; object value;
                try { advanced = stack.Peek().MoveNext(); value = advanced ? stack.Peek().Current : null; }
                catch (Exception failure) { Finish(failure.ToString()); yield break; }
                if (!advanced) stack.Pop();
                else if (value is IEnumerator nested) stack.Push(nested);
                else yield return value;
            }
            // Running to completion without an exception counts as a pass.
            if (!finished) Finish("");
        }
        /// <summary>
        /// The output check keeps the timeout from firing before Start has set up.
        /// </summary>
        private void Update() { if (output != null && !finished && Time.realtimeSinceStartupAsDouble - started > 600) Finish("Native camera proof timed out"); }
        private static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
        /// <summary>
        /// Standard terrain is selected before the arena and the requested terrain after it. The
        /// helper waits up to 120 frames for a playable turn, then 45 more frames to settle.
        /// </summary>
        private IEnumerator StartMatch(string arena, MM2TerrainKind terrain)
        {
            menu.OpenMain(); menu.SelectTerrain(MM2TerrainKind.Standard); Require(menu.SelectArena(arena), "select arena"); menu.SelectTerrain(terrain); menu.SelectMode(false);
            menu.ConfigureMatch(2, 2); menu.OpenSelector(0); menu.Select(CarrierKind.Post); menu.OpenSelector(1); menu.Select(CarrierKind.Cargo);
            Require(menu.StartPair(), "start 2v2"); for (int i = 0; i < 120 && !duel.CanAct; i++) yield return null; Require(duel.CanAct, "turn ready");
            for (int i = 0; i < 45; i++) yield return null;
        }
        private IEnumerator Run()
        {
            scene = FindFirstObjectByType<MM2Scene>(); Require(scene != null, "native scene exists");
            duel = scene.GetComponent<MM2Duel>(); menu = scene.GetComponent<MM2Menu>(); hud = scene.GetComponent<MM2Hud>(); cam = scene.SceneCamera;
            Require(duel != null && menu != null && cam != null && hud != null, "native runtime installed");
            // The solo opponent component is disabled when present, keeping the match under this
            // script's calls.
            var solo = scene.GetComponent<MM2SoloOpponent>(); if (solo != null) solo.enabled = false;
            result.engine = Application.unityVersion; result.gpu = SystemInfo.graphicsDeviceName;
            // Aspect ratios range from about 1.33 (1600x1200) to 2.33 (2520x1080); 1920x886 is
            // about 2.17.
            var sizes = new[] { new Vector2Int(1920, 886), new Vector2Int(1920, 1200), new Vector2Int(1920, 1080), new Vector2Int(1600, 1200), new Vector2Int(2520, 1080) };
            foreach (var size in sizes)
            {
                // Thirty frames let the window resize take effect before a match starts.
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed); for (int i = 0; i < 30; i++) yield return null;
                yield return StartMatch("lunar-turquoise", MM2TerrainKind.Standard);
                string prefix = size.x + "x" + size.y; Vector3 resting = cam.transform.position; float scale = cam.orthographicSize;
                // Visible world width 2·size·aspect must cover the 48-unit battlefield, with a
                // small tolerance.
                Require(2f * scale * cam.aspect >= 47.9f, "full battlefield width preserved"); Require(cam.rect == new Rect(0, 0, 1, 1), "full-bleed camera");
                // Sweeps the drag aim over 45 frames (first argument 35 to 57, second 0.4 to 0.84)
                // while tracking the largest distance from the resting position.
                for (int i = 0; i < 45; i++) { duel.SetDragAim(35 + i * 0.5f, 0.4f + i * 0.010f); yield return null; result.maxAimDrift = Mathf.Max(result.maxAimDrift, Vector3.Distance(resting, cam.transform.position)); }
                Require(result.maxAimDrift < 0.015f, "camera stationary during aim");
                yield return Capture(prefix + "-rest", "lunar-turquoise", "standard", resting);
                int shots = duel.ShotsFired; int impacts = duel.ImpactsResolved; duel.SetAim(72, 100); duel.Fire(); Require(duel.ShotsFired == shots + 1, "live shot fired"); result.shots++;
                float peak = 0; bool captured = false;
                // Loops while the shell flies or the turn is not yet actionable, capped at 1800
                // frames, which is 30 simulated seconds.
                for (int i = 0; i < 1800 && (duel.IsFlying || !duel.CanAct); i++)
                {
                    // h is the lift as a fraction of visible height: with size 10 and a
                    // displacement of 3 along up, h = 3/20 = 0.15.
                    yield return null; float h = Vector3.Dot(cam.transform.position - resting, cam.transform.up) / (2f * scale); peak = Mathf.Max(peak, h); result.maxLift = Mathf.Max(result.maxLift, h);
                    Require(h <= 0.201f, "shot lift stays within20percent"); Require(Mathf.Abs(cam.orthographicSize - scale) < 0.01f, "no automatic shot zoom");
                    for (int unit = 0; unit < duel.UnitCount; unit++) if (duel.Living(unit)) { var p = cam.WorldToViewportPoint(duel.CarrierPosition(unit)); Require(p.x >= 0 && p.x <= 1, "both teams stay onscreen horizontally"); }
                    // Only the first frame with lift above 0.065 is captured, once per window
                    // size.
                    if (!captured && h > 0.065f) { yield return Capture(prefix + "-flight", "lunar-turquoise", "standard", resting); captured = true; }
                }
                Require(duel.CanAct || duel.IsFinished, "next turn available"); result.impacts += duel.ImpactsResolved - impacts;
                // After 120 frames (2 simulated seconds) the camera must be within 0.04 of rest.
                for (int i = 0; i < 120; i++) yield return null;
                Require(Vector3.Distance(resting, cam.transform.position) < 0.04f, "camera returns after shot");
                yield return Capture(prefix + "-returned", "lunar-turquoise", "standard", resting);
            }
            // Second phase: every suite arena at 1920x1200 on two-level terrain. Every unit,
            // living or not, must sit inside the viewport margins.
            Screen.SetResolution(1920, 1200, FullScreenMode.Windowed); for (int i = 0; i < 20; i++) yield return null;
            foreach (var arena in MM2ArenaSuiteData.Worlds)
            {
                yield return StartMatch(arena, MM2TerrainKind.TwoLevels);
                for (int unit = 0; unit < duel.UnitCount; unit++) { var p = cam.WorldToViewportPoint(duel.CarrierPosition(unit)); Require(p.x > .010f && p.x < .990f && p.y > .035f && p.y < .9f, "both floors visible " + arena); }
                // The current position is passed as rest, so these frames record a liftFraction of
                // 0.
                yield return Capture(arena + "-two-levels", arena, "matched-two-levels", cam.transform.position);
            }
        }
        /// <summary>
        /// Waits for end of frame so the screen is fully drawn, saves it as PNG and frees the
        /// texture. It then records the viewport feet and HUD marker size for the frame.
        /// </summary>
        private IEnumerator Capture(string name, string arena, string terrain, Vector3 rest)
        {
            yield return new WaitForEndOfFrame(); var tex = ScreenCapture.CaptureScreenshotAsTexture(); string file = Path.Combine(output, name + ".png");
            File.WriteAllBytes(file, tex.EncodeToPNG()); UnityEngine.Object.Destroy(tex);
            var feet = new Vector2[duel.UnitCount]; for (int i = 0; i < feet.Length; i++) feet[i] = cam.WorldToViewportPoint(duel.CarrierPosition(i));
            result.frames.Add(new Frame { name = name, file = file, arena = arena, terrain = terrain, width = Screen.width, height = Screen.height, aspect = cam.aspect,
                worldWidth = 2f * cam.orthographicSize * cam.aspect, camera = cam.transform.position, feet = feet, turn = duel.TurnNumber,
                liftFraction = Vector3.Dot(cam.transform.position - rest, cam.transform.up) / (2f * cam.orthographicSize), markerUnit = hud.DrawnTurnMarkerUnit,
                arrowWidth = hud.TurnMarkerRect.width, arrowHeight = hud.TurnMarkerRect.height });
            // The turn-marker check applies only while a turn is actionable: it must mark the
            // actionable unit and be at least 32 wide.
            if (duel.CanAct) Require(hud.DrawnTurnMarkerUnit == duel.ActionableUnit && hud.TurnMarkerRect.width >= 32, "large arrow on active carrier");
        }
        /// <summary>
        /// The finished guard makes this run once whether reached by success, exception or timeout.
        /// Prefs are saved before quitting with 0 on pass and 1 on fail.
        /// </summary>
        private void Finish(string failure)
        {
            if (finished) return; finished = true; result.failure = failure; result.passed = string.IsNullOrEmpty(failure);
            if (hadArena) PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaPref); else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");
            if (hadTerrain) PlayerPrefs.SetInt(TerrainKey, terrainPref); else PlayerPrefs.DeleteKey(TerrainKey); PlayerPrefs.Save();
            Time.captureFramerate = oldRate; AudioListener.pause = oldPause;
            if (output != null) File.WriteAllText(Path.Combine(output, "camera36.json"), JsonUtility.ToJson(result, true));
            Debug.Log("MM2_CAMERA36_PROOF " + (result.passed ? "PASS" : "FAIL " + failure)); Application.Quit(result.passed ? 0 : 1);
        }
    }
}
