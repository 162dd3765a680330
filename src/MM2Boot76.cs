/*
 * Runs a one-time boot opening before the game takes input. A BeforeSceneLoad hook creates a
 * persistent object carrying this component, and an AfterSceneLoad hook disables the scene's
 * MM2Scene so that Update can re-enable it on a later frame. Update advances a phase machine
 * (Holding, Playing, EndHold, Fading, Done) on unscaled real time. Frames are loaded from
 * Resources a few at a time using a JSON manifest and unloaded once passed, and OnGUI draws the
 * current frame or the final still through the composite material on every repaint. While holding
 * or playing, the menu and remote-driver components are disabled, and they come back only when no
 * input is held. A launch flag adds a proof recorder that takes screenshots, writes a log and can
 * quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2
{
    // MM2_BOOT76: the boot opening. A cached frame sequence from Resources is drawn through a composite shader over
    // a turquoise backdrop, then the final still is held and faded out before the menu takes input. Any press skips.
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public sealed class MM2Boot76 : MonoBehaviour
    {
        public const string SequenceResource = "MM2Boot76/Seq/sequence";
        public const string FrameResourcePrefix = "MM2Boot76/Seq/";
        public const string LastStillResource = "MM2Boot76/OrbitalDispatchE-last";
        public const string ShaderResource = "MM2Boot76/MM2Boot76Composite";
        public const string StreamingFile = "MM2Boot76/OrbitalDispatchE.mp4";
        /// <summary>
        /// Film frame index of the final still; the proof recorder's still screenshot tag uses the
        /// same number.
        /// </summary>
        public const int LastFrame = 102;
        public const float FilmSeconds = 1.7166667f; // 103 frames at 60fps
        public const float FadeSeconds = 0.2f;
        public const float FirstFrameWaitSeconds = 0.4f;
        /// <summary>
        /// Width of the index window that Request looks ahead from its starting entry.
        /// </summary>
        public const int LoadAhead = 6;
        public const string ProofFlag = "--mm2-boot76-proof";

        /// <summary>
        /// Phases only move forward. Finish can jump from any phase to Done, and Done is never
        /// left.
        /// </summary>
        public enum Phase
        {
            Holding = 0,
            Playing = 1,
            EndHold = 2,
            Fading = 3,
            Done = 4
        }

        /// <summary>
        /// One manifest entry. frame is the film frame it stands for, and name is the texture name
        /// under FrameResourcePrefix. rect is x, y, width, height in pixels, with y counted from
        /// the top, as the crop maths in OnGUI shows.
        /// </summary>
        [Serializable]
        private sealed class SeqFrame
        {
            public int frame;
            public string name;
            public int[] rect;
        }

        /// <summary>
        /// frameSize holds the full film width and height in pixels. holdFromFrame is the film
        /// frame from which the final still replaces the sequence.
        /// </summary>
        [Serializable]
        private sealed class SeqManifest
        {
            public int[] frameSize;
            public int holdFromFrame;
            public int lastFrame;
            public SeqFrame[] frames;
        }

        public static readonly Color32 Turquoise = new Color32(0x32, 0xc6, 0xd4, 0xff);

        /// <summary>
        /// Becomes true once playback starts, when only the still is shown, or on any Finish, even
        /// one that skips everything.
        /// </summary>
        public static bool Played { get; private set; }
        public static MM2Boot76 Instance { get; private set; }
        public Phase Current { get; private set; } = Phase.Holding;
        public string EndReason { get; private set; } = "";
        /// <summary>-1 undecided, 0 pass-through, 1 swap; read back from a calibration patch while holding.</summary>
        public int Encode { get; private set; } = -1;

        /// <summary>
        /// Keeps Begin to a single run. ResetStatics clears it at SubsystemRegistration, which runs
        /// before BeforeSceneLoad.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Passes the proof recorder from the static Begin to the instance, because Awake runs
        /// inside AddComponent.
        /// </summary>
        private static Proof pendingProof;

        private Camera bootCamera;
        private MM2Scene scene;
        /// <summary>
        /// sceneDeferred is set only if this component disabled the scene; sceneResumed makes sure
        /// it is re-enabled exactly once.
        /// </summary>
        private bool sceneDeferred;
        private bool sceneResumed;
        private bool skipRequested;
        /// <summary>
        /// False if input was already held when Awake ran, so a press carried over from launch
        /// cannot count as a skip until everything has been released once.
        /// </summary>
        private bool armed;
        private bool pressing;
        /// <summary>
        /// Slot 0 holds the MM2Menu and slot 1 holds the component named MM2RemoteDriver on the
        /// scene object.
        /// </summary>
        private readonly Behaviour[] gated = new Behaviour[2];
        /// <summary>
        /// True only after GateInputs has actually disabled something, so release work happens only
        /// when needed.
        /// </summary>
        private bool inputsOff;
        private float readyAt = -1f;
        private float playStart = -1f;
        private float fadeStart = -1f;
        private float endHoldStart = -1f;
        private float endHoldFor;
        private bool calibrateNow;
        private Proof proof;
        private int firstUpdateFrame = -1;

        private Material composite;
        private Texture2D lastStill;
        private SeqManifest seq;
        /// <summary>
        /// Keyed by manifest index. A null value means a load was tried and failed, so ContainsKey
        /// stops further attempts.
        /// </summary>
        private readonly Dictionary<int, Texture2D> loaded = new Dictionary<int, Texture2D>();
        private float loadStart = -1f;
        /// <summary>
        /// Counts Playing updates in which the wanted entry was not the one on screen; it is only
        /// logged.
        /// </summary>
        private int repeats;
        private int shownIndex = -1;
        private int shownFrame = -1;
        private bool showStill;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            started = false;
            Played = false;
            Instance = null;
            pendingProof = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Begin()
        {
            // Skipped when the opening is suppressed, so Instance stays null and the
            // AfterSceneLoad hook does nothing.
            if (started) return;
            started = true;
            string[] args = MM2LaunchArgs.All;
            bool proofArg = Array.IndexOf(args, ProofFlag) >= 0;
            // The proof flag forces the opening even in batch mode.
            if (!proofArg && !Wanted(args, Application.isBatchMode))
            {
                Debug.Log("MM2_BOOT76 suppressed (batch/diagnostic launch)");
                return;
            }
            GameObject go = new GameObject("MM2 Boot76 opening");
            DontDestroyOnLoad(go);
            // Must be set before AddComponent, because Awake reads and clears it during that call.
            if (proofArg) pendingProof = new Proof(args);
            Instance = go.AddComponent<MM2Boot76>();
        }

        /// <summary>Plays only for a normal, non-batch launch; any --mm2-* diagnostic argument other than the
        /// boot76 ones suppresses it.</summary>
        public static bool Wanted(string[] args, bool batch)
        {
            // Examples: {"--mm2-boot76-slow","50"} plays, {"--MM2-trace"} suppresses (prefixes are
            // matched ignoring case), and a batch launch always suppresses.
            if (batch) return false;
            foreach (string x in args)
                if (x != null && x.StartsWith("--mm2-", StringComparison.OrdinalIgnoreCase)
                    && !x.StartsWith("--mm2-boot76", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void DeferFirstSceneStart()
        {
            if (Instance == null) return;
            Instance.scene = FindFirstObjectByType<MM2Scene>();
            // With no MM2Scene there is nothing to hold back, so the opening ends at once.
            if (Instance.scene == null) { Instance.Finish("no MM2Scene"); return; }
            // A scene that is already disabled is left alone, and this component never enables it.
            if (Instance.scene.enabled)
            {
                Instance.scene.enabled = false;
                Instance.sceneDeferred = true;
            }
        }

        private void Awake()
        {
            proof = pendingProof;
            pendingProof = null;
            // The camera culls every layer and only clears to turquoise. Depth 100 lets it render
            // after lower-depth cameras, so it hides the scene until BeginFade or Finish removes
            // it.
            GameObject cameraObject = new GameObject("MM2 Boot76 camera");
            cameraObject.transform.SetParent(transform, false);
            cameraObject.transform.position = new Vector3(0f, -10000f, 0f);
            bootCamera = cameraObject.AddComponent<Camera>();
            bootCamera.clearFlags = CameraClearFlags.SolidColor;
            bootCamera.backgroundColor = Turquoise;
            bootCamera.cullingMask = 0;
            bootCamera.depth = 100f;
            bootCamera.orthographic = true;
            bootCamera.allowHDR = false;
            bootCamera.allowMSAA = false;
            bootCamera.useOcclusionCulling = false;
            armed = !AnyInputHeld();
            Log("hold");

            Shader shader = Resources.Load<Shader>(ShaderResource);
            // Returning here leaves composite, seq and the still unset, and TryPlay then ends the
            // opening with "no composite shader".
            if (shader == null || !shader.isSupported)
            {
                Log("composite-shader-unavailable");
                return;
            }
            composite = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            composite.SetColor("_Bg", Turquoise);
            // Asks OnGUI to draw the calibration patch on the first Holding repaint.
            calibrateNow = true;

            TextAsset manifestAsset = Resources.Load<TextAsset>(SequenceResource);
            if (manifestAsset != null)
            {
                try { seq = JsonUtility.FromJson<SeqManifest>(manifestAsset.text); }
                catch (Exception e) { Log("sequence-manifest " + e.Message); }
                // The manifest text is not needed after parsing, so it is unloaded straight away.
                Resources.UnloadAsset(manifestAsset);
            }
            // An empty or unparsable manifest sets seq to null, and TryPlay then shows only the
            // final still.
            if (seq == null || seq.frames == null || seq.frames.Length == 0)
            {
                seq = null;
                Log("sequence-missing");
            }
            TextAsset stillAsset = Resources.Load<TextAsset>(LastStillResource);
            if (stillAsset != null)
            {
                // The still is stored as encoded image bytes in a TextAsset. LoadImage resizes
                // this 2x2 placeholder and, with the true argument, drops the CPU copy.
                lastStill = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = "MM2 Boot76 final still" };
                if (lastStill.LoadImage(stillAsset.bytes, true))
                {
                    lastStill.wrapMode = TextureWrapMode.Clamp;
                    lastStill.filterMode = FilterMode.Bilinear;
                }
                else
                {
                    Destroy(lastStill);
                    lastStill = null;
                }
                Resources.UnloadAsset(stillAsset);
            }
            if (lastStill == null) Log("final-still-missing");
        }

        private void Update()
        {
            // In Done, Update keeps running only to hand input back; ReleaseInputsWhenFree then
            // disables the component unless a proof recorder still needs LateUpdate.
            if (Current == Phase.Done) { ReleaseInputsWhenFree(); return; }
            if (firstUpdateFrame < 0)
            {
                firstUpdateFrame = Time.frameCount;
                if (proof != null) proof.FirstFrame();
            }

            // The strict comparison resumes the scene one frame after the first Update, so that
            // frame shows only the turquoise camera.
            if (sceneDeferred && !sceneResumed && Time.frameCount > firstUpdateFrame)
            {
                // Proof-only blocking delay that makes the scene start slowly.
                if (proof != null && proof.slowMs > 0) System.Threading.Thread.Sleep(proof.slowMs);
                sceneResumed = true;
                scene.enabled = true;
                Log("game-start");
            }
            // Gating stops once the phase reaches EndHold, so menus re-enabled after the fade
            // begins are not switched off again.
            if (Current == Phase.Holding || Current == Phase.Playing) GateInputs();
            TrackSkip();
            MM2Menu menu = MenuOf();
            // An invite or lobby page replacing Main ends the opening at once.
            if (menu != null && menu.Current != MM2Menu.Page.Main)
            {
                Finish("menu left Main (invite or lobby)");
                return;
            }

            bool ready = GameReady();
            float now = Time.realtimeSinceStartup;
            if (ready && readyAt < 0f)
            {
                // The first ready time anchors the one-second calibration timeout in TryPlay.
                readyAt = now;
                Log("game-ready");
            }

            switch (Current)
            {
                case Phase.Holding:
                    if (!ready) return;
                    // A skip only takes effect after the game is ready, so the scene has been
                    // resumed before Finish runs.
                    if (skipRequested) { Finish("skipped before play"); break; }
                    if (PageCovered()) return;
                    TryPlay(now);
                    break;
                case Phase.Playing:
                    if (skipRequested) { Finish("skipped"); break; }
                    UpdatePlaying(now);
                    break;
                case Phase.EndHold:
                    if (skipRequested) { Finish("skipped during end hold"); break; }
                    if (now - endHoldStart >= endHoldFor) BeginFade();
                    break;
                case Phase.Fading:
                    if (now - fadeStart >= FadeSeconds) Finish("complete");
                    break;
            }
            if (proof != null && Current != Phase.Done) proof.Tick(this);
        }

        /// <summary>
        /// A missing scene counts as ready. Otherwise Holding waits until the deferred scene is
        /// enabled again and has a camera.
        /// </summary>
        private bool GameReady()
        {
            return scene == null || (scene.enabled && scene.SceneCamera != null);
        }

        private MM2Menu MenuOf()
        {
            return scene != null ? scene.GetComponent<MM2Menu>() : null;
        }

        /// <summary>
        /// Runs on every Holding update until it changes the phase or finishes.
        /// </summary>
        private void TryPlay(float now)
        {
            if (composite == null || lastStill == null)
            {
                Finish(composite == null ? "no composite shader" : "no final still");
                return;
            }
            if (Encode < 0)
            {
                // Waits up to one second after game-ready for ReadCalibration, then falls back to
                // no swap.
                if (now - readyAt > 1f)
                {
                    Encode = 0; // fallback: no swap
                    Log("calibration missing; encode=0");
                }
                else return;
            }
            if (seq == null)
            {
                // Without a manifest, the still is held for 0.35 s and then faded.
                BeginEndHold(0.35f, "no sequence: final still only");
                Played = true;
                return;
            }
            if (loadStart < 0f)
            {
                loadStart = now;
                // Resources.Load is synchronous, so after this call entry 0 is either loaded or
                // recorded as null.
                Request(0, 3); // the first request gets a larger budget
                Log("load first=" + (loaded.TryGetValue(0, out Texture2D f) && f != null ? f.width + "x" + f.height : "missing"));
            }
            // Keeps requesting from index 0 until entry 0 has been tried or FirstFrameWaitSeconds
            // have passed.
            if (!loaded.ContainsKey(0) && now - loadStart < FirstFrameWaitSeconds)
            {
                Request(0, 2);
                return;
            }
            Current = Phase.Playing;
            playStart = now;
            Played = true;
            // If entry 0 failed, shownIndex stays -1 and OnGUI draws without a texture until a
            // later entry loads.
            if (loaded.TryGetValue(0, out Texture2D t0) && t0 != null)
            {
                shownIndex = 0;
                shownFrame = 0;
                if (proof != null) proof.Frame(0);
            }
            Log("play sequence frames=" + seq.frames.Length + " first=" + (loaded.TryGetValue(0, out Texture2D t0b) && t0b != null ? "ready" : "late")
                + " encode=" + Encode);
        }

        private void UpdatePlaying(float now)
        {
            float t = now - playStart;
            // Film frames run at 60 per second; at t = 0.5 s the target is frame 30.
            int targetFrame = Mathf.FloorToInt(t * 60f);
            // A zero-second end hold goes straight to the fade.
            if (t >= FilmSeconds)
            {
                BeginEndHold(0f, "film end t=" + t.ToString("0.000") + " repeats=" + repeats);
                return;
            }
            if (targetFrame >= seq.holdFromFrame)
            {
                if (!showStill)
                {
                    showStill = true;
                    // Once the still takes over, every sequence texture is unloaded.
                    ReleaseFrames(int.MaxValue);
                    Log("final-still frame=" + targetFrame);
                }
                return;
            }
            // map the film frame to a sequence entry and show the newest loaded entry at or before it
            int want = Mathf.Clamp(targetFrame / Mathf.Max(1, seq.frames[seq.frames.Length > 1 ? 1 : 0].frame - seq.frames[0].frame), 0, seq.frames.Length - 1);
            // The entry index comes from dividing the film frame by the step between the first two
            // entries. With entries at frames 0 and 2, target frame 37 gives index 18, clamped to
            // the last entry. Request then loads up to two missing entries from there.
            Request(want, 2);
            int show = -1;
            // Searches down from the wanted entry, but not below the one already shown, so the
            // picture never steps backward. With shownIndex 5, want 8 and entries 6 to 8 missing,
            // show stays 5.
            for (int i = want; i >= 0 && i > shownIndex - 1; i--)
            {
                if (loaded.TryGetValue(i, out Texture2D tex) && tex != null) { show = i; break; }
            }
            if (show >= 0 && show != shownIndex)
            {
                if (show != want) repeats++;
                shownIndex = show;
                shownFrame = seq.frames[show].frame;
                // Entries below the one now shown are unloaded, because playback never returns to
                // them.
                ReleaseFrames(show);
                if (proof != null) proof.Frame(shownFrame);
            }
            else if (show < 0 || show != want)
            {
                repeats++;
            }
        }

        /// <summary>
        /// Loads at most budget missing entries inside [from, from + LoadAhead). Entries already
        /// tried cost nothing. For example, from 10 with 10 and 11 loaded and budget 2 loads 12 and
        /// 13.
        /// </summary>
        private void Request(int from, int budget = 2)
        {
            if (seq == null) return;
            int start = Mathf.Max(0, from);
            for (int i = start; i < Mathf.Min(seq.frames.Length, start + LoadAhead) && budget > 0; i++)
            {
                if (loaded.ContainsKey(i)) continue;
                Texture2D t = Resources.Load<Texture2D>(FrameResourcePrefix + seq.frames[i].name);
                budget--;
                if (t != null) loaded[i] = t;
                else { Log("frame-missing " + seq.frames[i].name); loaded[i] = null; }
            }
        }

        private void ReleaseFrames(int keep)
        {
            List<int> drop = null;
            // Keys are gathered first, because removing from a Dictionary while enumerating it
            // throws. A keep of int.MaxValue drops every entry.
            foreach (KeyValuePair<int, Texture2D> kv in loaded) if (kv.Key < keep) (drop ?? (drop = new List<int>())).Add(kv.Key);
            if (drop != null)
                foreach (int k in drop) { if (loaded[k] != null) Resources.UnloadAsset(loaded[k]); loaded.Remove(k); }
        }

        private void BeginEndHold(float seconds, string why)
        {
            Current = Phase.EndHold;
            endHoldStart = Time.realtimeSinceStartup;
            endHoldFor = seconds;
            Log("end-hold " + why);
            if (seconds <= 0f) BeginFade();
        }

        /// <summary>
        /// Disabling the boot camera uncovers the scene behind the still, which OnGUI keeps drawing
        /// with falling alpha.
        /// </summary>
        private void BeginFade()
        {
            Current = Phase.Fading;
            fadeStart = Time.realtimeSinceStartup;
            if (bootCamera) bootCamera.enabled = false;
            ReleaseInputsWhenFree();
            Log("fade");
        }

        public void Finish(string reason)
        {
            // Finish can be reached from several paths in one frame, and only the first call
            // counts.
            if (Current == Phase.Done) return;
            Current = Phase.Done;
            EndReason = reason;
            Played = true;
            ReleaseFrames(int.MaxValue);
            seq = null;
            if (lastStill != null) { Destroy(lastStill); lastStill = null; }
            if (composite != null) { Destroy(composite); composite = null; }
            if (bootCamera) Destroy(bootCamera.gameObject);
            // The deferred scene is re-enabled here if Update had not done it yet.
            if (sceneDeferred && !sceneResumed && scene != null)
            {
                sceneResumed = true;
                scene.enabled = true; // the game resumes whether or not the opening played
            }
            Log("done " + reason);
            ReleaseInputsWhenFree();
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused && Current != Phase.Done) Finish("app backgrounded");
        }

        /// <summary>
        /// Each call looks again for a component that was missing, since it may appear later. A
        /// string lookup finds MM2RemoteDriver by name.
        /// </summary>
        private void GateInputs()
        {
            if (scene == null) return;
            if (gated[0] == null) gated[0] = MenuOf() as Behaviour;
            if (gated[1] == null) gated[1] = scene.GetComponent("MM2RemoteDriver") as Behaviour;
            foreach (Behaviour b in gated)
                if (b != null && b.enabled) { b.enabled = false; inputsOff = true; }
        }

        private void ReleaseInputsWhenFree()
        {
            // When nothing was gated, a finished opening with no proof recorder just disables
            // itself, which stops Update, LateUpdate and OnGUI.
            if (!inputsOff)
            {
                if (Current == Phase.Done && proof == null) enabled = false;
                return;
            }
            // Input is handed back only once every input is released, so the press that skipped
            // cannot reach the menu.
            if (AnyInputHeld()) return;
            foreach (Behaviour b in gated) if (b != null) b.enabled = true;
            inputsOff = false;
            Log("menu-input");
        }

        /// <summary>
        /// A skip fires on the release of a press, not on the press itself, and only after armed
        /// has seen a frame with nothing held.
        /// </summary>
        private void TrackSkip()
        {
            bool any = AnyInputHeld();
            if (!armed)
            {
                if (!any) armed = true;
                return;
            }
            // During the fade, presses are ignored and pressing keeps its last value.
            if (Current == Phase.Fading) return;
            if (any) pressing = true;
            else if (pressing) { pressing = false; skipRequested = true; Log("skip"); }
            if (proof != null && proof.SkipNow(this)) skipRequested = true;
        }

        /// <summary>True while any key, mouse button, touch or gamepad button is held (pointer movement does not count).</summary>
        public static bool AnyInputHeld()
        {
            // Checks Input System devices and then the legacy Input manager; any one held input
            // makes the result true.
            bool any = false;
            if (Keyboard.current != null && Keyboard.current.anyKey.isPressed) any = true;
            Mouse m = Mouse.current;
            if (m != null && (m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed)) any = true;
            Touchscreen t = Touchscreen.current;
            if (t != null && t.primaryTouch.press.isPressed) any = true;
            foreach (Gamepad g in Gamepad.all)
                if (g.buttonSouth.isPressed || g.buttonEast.isPressed || g.buttonWest.isPressed || g.buttonNorth.isPressed
                    || g.startButton.isPressed || g.selectButton.isPressed || g.leftShoulder.isPressed || g.rightShoulder.isPressed
                    || g.dpad.up.isPressed || g.dpad.down.isPressed || g.dpad.left.isPressed || g.dpad.right.isPressed) any = true;
            if (Input.anyKey || Input.touchCount > 0) any = true;
            return any;
        }

        private void OnGUI()
        {
            if (Current == Phase.Done || composite == null) return;
            Event e = Event.current;
            // Outside the fade, mouse and key events are consumed so that IMGUI code drawing after
            // this one does not receive them.
            if (Current != Phase.Fading && (e.isMouse || e.type == EventType.KeyDown || e.type == EventType.KeyUp))
            {
                e.Use(); // hold/playing own every pointer; the scene behind never receives a click
                return;
            }
            if (e.type != EventType.Repaint) return;
            // The lowest GUI.depth is drawn on top of other OnGUI scripts.
            GUI.depth = -32000;
            Matrix4x4 prev = GUI.matrix;
            // The identity matrix makes Rect values plain screen pixels, and the caller's matrix
            // is restored before returning.
            GUI.matrix = Matrix4x4.identity;
            // Draws a 4x4 patch in the bottom-left corner with no texture and no swap.
            // ReadCalibration then reads pixel (1,1) in bottom-origin screen space, which lies
            // inside that patch.
            if (calibrateNow && Current == Phase.Holding)
            {
                composite.SetFloat("_Encode", 0f);
                composite.SetFloat("_HasTex", 0f);
                composite.SetFloat("_Alpha", 1f);
                Graphics.DrawTexture(new Rect(0f, Screen.height - 4f, 4f, 4f), Texture2D.whiteTexture, composite);
                calibrateNow = false;
                StartCoroutine(ReadCalibration());
            }
            Texture2D want = null;
            Vector4 cropUv = new Vector4(0f, 0f, 1f, 1f);
            if (Current == Phase.EndHold || Current == Phase.Fading || (Current == Phase.Playing && showStill))
            {
                want = lastStill;
            }
            else if (Current == Phase.Playing && shownIndex >= 0 && loaded.TryGetValue(shownIndex, out Texture2D tex) && tex != null)
            {
                want = tex;
                int[] r = seq.frames[shownIndex].rect;
                float fw = seq.frameSize[0], fh = seq.frameSize[1];
                // Turns a top-origin pixel rect into a bottom-origin UV rect. With frameSize
                // 1920x1080 and rect [0,0,960,540], the crop is (0, 0.5, 0.5, 0.5).
                cropUv = new Vector4(r[0] / fw, (fh - r[1] - r[3]) / fh, r[2] / fw, r[3] / fh);
            }
            if (Current == Phase.Playing || Current == Phase.EndHold || Current == Phase.Fading)
            {
                // Drawing nothing leaves the camera's turquoise clear on screen.
                if (Encode < 0) { GUI.matrix = prev; return; } // calibration pending: turquoise only
                // Alpha falls linearly from 1 to 0 across FadeSeconds; 0.1 s into the fade gives
                // 0.5.
                float alpha = Current == Phase.Fading ? Mathf.Clamp01(1f - (Time.realtimeSinceStartup - fadeStart) / FadeSeconds) : 1f;
                // Fits the film aspect inside the screen. A 1920x1080 film on a 1600x1200 screen
                // gives scale 0.8333 and _Fit (0, 0.125, 1, 0.75), which adds bars above and
                // below. Without a manifest, 1920x1080 is assumed.
                float pw = seq != null ? seq.frameSize[0] : 1920f, ph = seq != null ? seq.frameSize[1] : 1080f;
                float scX = Screen.width, scY = Screen.height;
                float sc = Mathf.Min(scX / pw, scY / ph);
                float sw = pw * sc / scX, sh = ph * sc / scY;
                composite.SetVector("_Fit", new Vector4((1f - sw) * 0.5f, (1f - sh) * 0.5f, sw, sh));
                composite.SetVector("_Crop", cropUv);
                composite.SetFloat("_Alpha", alpha);
                composite.SetFloat("_Encode", Encode);
                composite.SetFloat("_HasTex", want != null ? 1f : 0f);
                Graphics.DrawTexture(new Rect(0f, 0f, scX, scY), want != null ? want : Texture2D.whiteTexture, composite);
            }
            GUI.matrix = prev;
        }

        private IEnumerator ReadCalibration()
        {
            // Waiting for the end of the frame lets ReadPixels read the rendered frame that
            // contains the patch.
            yield return new WaitForEndOfFrame();
            int vote = 0;
            string log = "unread";
            try
            {
                Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(1f, 1f, 1f, 1f), 0, 0, false);
                tex.Apply(false);
                Color32 p = tex.GetPixel(0, 0);
                Destroy(tex);
                log = p.r + "," + p.g + "," + p.b;
                // turquoise reads back with G=198; a clearly lower green channel means swap, anything else keeps encode=0
                vote = Math.Abs(p.g - Turquoise.g) <= 12 ? 0 : p.g < 175 ? 1 : 0;
            }
            catch (Exception ex) { log = "error " + ex.Message; }
            // Reads such as G=150 give 1, while G=205 or G=180 give 0. An exception during the
            // read also leaves 0, so playback can continue.
            Encode = vote;
            Log("calibrated encode=" + vote + " read=" + log);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (composite != null) Destroy(composite);
            if (lastStill != null) Destroy(lastStill);
        }

        private void Log(string what)
        {
            string line = "MM2_BOOT76 " + what + " t="
                + Time.realtimeSinceStartup.ToString("0.000", CultureInfo.InvariantCulture) + " frame=" + Time.frameCount;
            Debug.Log(line);
            // Every log line is also kept for the proof log file and can trigger a screenshot
            // there.
            if (proof != null) proof.Record(line, what);
        }

        private static bool PageCovered() { return false; }

        private void LateUpdate()
        {
            if (proof != null) proof.Late(this);
        }

        /// <summary>
        /// Called by name through Invoke from the proof recorder.
        /// </summary>
        private void QuitNow() { Application.Quit(0); }

        /// <summary>
        /// Proof mode only. It holds the settings from launch arguments, the collected log lines,
        /// the film frames shown and the screenshot state.
        /// </summary>
        private sealed class Proof
        {
            public readonly int slowMs;
            private readonly string dir;
            private readonly float skipAt = -1f;
            private readonly float quitAfter = -1f;
            private readonly StringBuilder log = new StringBuilder();
            private readonly List<int> frames = new List<int>();
            private int shot;
            private float menuAt = -1f, lastShot = -1f;
            private bool midFadeShot, endShot, stillShot;
            public bool Finished { get; private set; }

            public Proof(string[] a)
            {
                dir = Arg(a, "--mm2-boot76-shots");
                // A value that is missing gives the default -1 or 0. A value that fails to parse
                // makes TryParse write 0, so a bad skip value skips as soon as playback starts.
                float.TryParse(Arg(a, "--mm2-boot76-skip") ?? "-1", NumberStyles.Float, CultureInfo.InvariantCulture, out skipAt);
                float.TryParse(Arg(a, "--mm2-boot76-quit") ?? "-1", NumberStyles.Float, CultureInfo.InvariantCulture, out quitAfter);
                int.TryParse(Arg(a, "--mm2-boot76-slow") ?? "0", out slowMs);
                if (dir != null) Directory.CreateDirectory(dir);
            }

            /// <summary>
            /// Returns the argument that follows the flag, or null if the flag is absent or comes
            /// last.
            /// </summary>
            private static string Arg(string[] a, string k)
            {
                int i = Array.IndexOf(a, k);
                return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
            }

            public void FirstFrame() { Shot("frame0"); }
            public void Frame(int f) { frames.Add(f); }

            public bool SkipNow(MM2Boot76 b)
            {
                return skipAt >= 0f && b.Current == Phase.Playing && Time.realtimeSinceStartup - b.playStart >= skipAt;
            }

            public void Record(string line, string what)
            {
                log.Append(line).Append('\n');
                if (what == "menu-input") menuAt = Time.realtimeSinceStartup;
                // "done ..." and "skip" lines each take a screenshot tagged with their first word.
                if (what.StartsWith("done") || what == "skip") Shot(what.Split(' ')[0]);
            }

            public void Tick(MM2Boot76 b)
            {
                // While frames play, a screenshot is taken at most every 0.2 s.
                if (b.Current == Phase.Playing && b.shownFrame >= 0 && !b.showStill
                    && Time.realtimeSinceStartup - lastShot > 0.2f) Shot("playing-f" + b.shownFrame.ToString("000"));
                if (b.Current == Phase.Playing && b.showStill && !stillShot) { stillShot = true; Shot("still-f102"); }
                if (b.Current == Phase.EndHold || b.Current == Phase.Fading)
                {
                    // The first EndHold or Fading update takes one screenshot and returns; the
                    // mid-fade shot comes on a later update.
                    if (!endShot) { endShot = true; Shot(b.Current == Phase.Fading ? "fade-start" : "endhold"); return; }
                    if (b.Current == Phase.Fading && !midFadeShot && Time.realtimeSinceStartup - b.fadeStart >= 0.08f)
                    { midFadeShot = true; Shot("midfade"); }
                }
            }

            private void Shot(string tag)
            {
                if (dir == null) return;
                lastShot = Time.realtimeSinceStartup;
                // Files are named with a two-digit counter, the tag and the Unity frame count.
                // Without a shots directory nothing is captured.
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, (shot++).ToString("00") + "-" + tag + "-f" + Time.frameCount + ".png"));
            }

            public void Late(MM2Boot76 b)
            {
                // Does nothing until a menu-input line has been recorded.
                if (Finished || menuAt < 0f) return;
                // One screenshot is taken 0.5 s after input returns, and menuAt is then set to
                // MaxValue to mark it as taken.
                if (Time.realtimeSinceStartup - menuAt > 0.5f && shot < 64) { Shot("menu"); menuAt = float.MaxValue; }
                // Quitting waits for the menu screenshot, Done and restored input. It then writes
                // the log with the shown frames and quits after quitAfter seconds.
                if (quitAfter >= 0f && b.Current == Phase.Done && !b.inputsOff && menuAt == float.MaxValue)
                {
                    Finished = true;
                    if (dir != null)
                        File.WriteAllText(Path.Combine(dir, "boot76-proof.log"), log + "videoFramesSeen=" + string.Join(",", frames)
                            + "\nend=" + b.EndReason + " played=" + Played + " encode=" + b.Encode + "\n");
                    b.Invoke("QuitNow", quitAfter);
                }
            }
        }
    }
}
