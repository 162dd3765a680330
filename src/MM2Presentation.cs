/*
 * Renders and voices a running duel. It reads the MM2Duel and MM2Scene on the same object, places
 * a launcher made of primitives on each carrier, plays procedurally synthesized clips, and frames
 * an orthographic camera. Nothing runs until Bind succeeds, and LateUpdate retries it every frame
 * until then. Each frame, LateUpdate compares the match id, shot count, turn number and flight
 * flag with the values seen last frame; from the differences it detects resets, launches, landings
 * and turn changes, then updates rigs, resting lift and camera in that order. A probe mode
 * suspends LateUpdate so outside code can drive the rigs through SampleCarrierProbe.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Execution order 200 runs this component's Update and LateUpdate after scripts with a lower
    /// order, so it reads duel and carrier state those scripts have already set in the same frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(200)]
    public sealed class MM2Presentation : MonoBehaviour
    {
        private MM2Scene scene;
        private MM2Duel duel;
        private Camera cameraRef;
        private GameObject owned;
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Room for eight units; this array and the per-unit arrays below are indexed by the duel's
        /// unit index.
        /// </summary>
        private readonly Rig[] rigs = new Rig[8];
        private Material[] rigMaterials;
        /// <summary>
        /// Terrain heights sampled every 0.5 units from x 0 to 48, taken at launch and compared
        /// after landing to tell whether the shot changed the ground.
        /// </summary>
        private readonly float[] heights = new float[97];
        /// <summary>
        /// Health at the last launch or reset; a lower value after landing counts as an impact.
        /// </summary>
        private readonly float[] lastHealth = new float[8];
        private readonly Vector3[] lastPosition = new Vector3[8];
        /// <summary>
        /// Barrel elevation in degrees per unit; only the active player's entry is refreshed from
        /// the duel, the others keep their last value.
        /// </summary>
        private readonly float[] aim = new float[8];
        /// <summary>
        /// Recoil per unit, set to 1 on launch and decayed toward 0 each frame; it drives breech
        /// travel, glow size and lamp.
        /// </summary>
        private readonly float[] recoil = new float[8];
        private AudioSource audioSource;
        private AudioClip launchClip, chimeClip, machineClip, shutdownClip, victoryClip;
        private readonly AudioClip[] impactClips = new AudioClip[4];
        [Range(0.0f, 0.25f)] public float MasterVolume = 0.14f;
        private static readonly float[] Notes = { 523.25f, 659.25f, 783.99f };
        private int impactVoice, observedShots, observedTurn, shooter, observedMatch = -1;
        private MM2ShotVisual trackedShot;
        private Vector3 baselinePosition;
        private Quaternion baselineRotation;
        /// <summary>
        /// returnAge starts at 1 and impactAge at 10 so that no shake or return easing is active
        /// before the first shot.
        /// </summary>
        private float baselineSize, zoom, returnZoom, returnAge = 1.0f;
        private float machineTimer, lastAim, impactAge = 10.0f;
        private float shotLiftFraction, shotLiftVelocity;
        /// <summary>
        /// Aspect at the last full camera update; -1 means none yet, so the pull freeze cannot
        /// engage until one full update has run.
        /// </summary>
        private float frozenAspect = -1.0f;
        private float restLift;
        private float restSize;
        private bool restTracking;
        /// <summary>
        /// Of these constants, only FeetStrip is read here: WindowFit subtracts it from each
        /// carrier's height to get the lowest framed point.
        /// </summary>
        public const float RestSupport = 0.305f, SupportCeiling = 0.33f, SupportFloor = 0.28f, FeetStrip = 0.65f;
        private bool ready, wasFlying, baselineCaptured, victoryHeard, finishedObserved = false;
        private float finishAge = -1.0f;
        /// <summary>
        /// Frame in which sound was last toggled; -1 allows a toggle on the first frame.
        /// </summary>
        private int muteFrame = -1;
        private readonly bool[] shutdownHeard = new bool[8];

        public bool SoundEnabled { get; private set; } = true;

        private void Start() { Bind(); }

        /// <summary>
        /// Returns false with no other effect beyond caching scene and duel until both components
        /// exist, the duel has left the "Uninitialized" phase and the scene has a camera. Call
        /// order matters: the baseline must be captured before RestingLift is called, and owned
        /// must exist before the rigs and audio are built.
        /// </summary>
        private bool Bind()
        {
            scene = GetComponent<MM2Scene>();
            duel = GetComponent<MM2Duel>();
            if (scene == null || duel == null || duel.Phase == "Uninitialized" || scene.SceneCamera == null) return false;

            cameraRef = scene.SceneCamera;
            MM2CameraHome home = cameraRef.GetComponent<MM2CameraHome>();
            // The first bind stores the camera's current pose on an MM2CameraHome, so later binds
            // reuse that home pose rather than wherever the camera has since moved.
            if (home == null)
            {
                home = cameraRef.gameObject.AddComponent<MM2CameraHome>();
                home.position = cameraRef.transform.position;
                home.rotation = cameraRef.transform.rotation;
                home.size = cameraRef.orthographicSize;
            }
            baselinePosition = home.position;
            baselineRotation = home.rotation;
            // Falls back to the live orthographic size when the stored home size is zero or
            // negative.
            baselineSize = home.size > 0.0f ? home.size : cameraRef.orthographicSize;
            zoom = returnZoom = baselineSize;
            baselineCaptured = true;
            shooter = duel.ActivePlayer;
            observedShots = duel.ShotsFired;
            observedTurn = duel.TurnNumber;
            // RestingLift returns 0 unless baselineCaptured is set, so it must run after the line
            // above.
            restLift = RestingLift();
            restSize = ArenaSize();
            observedMatch = duel.MatchId;
            restTracking = false;
            // Parent for every rig and the audio source; OnEnable and OnDisable toggle it, and
            // OnDestroy removes it.
            owned = new GameObject("Moonmail presentation (owned)");
            owned.transform.SetParent(transform, false);

            // Tries the URP Lit shader, then Standard. With neither, no launchers are built, but
            // audio and camera framing still work.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) { Debug.LogWarning("MM2Presentation: no supported material shader; launchers omitted.", this); }
            else
            {
                Material cream = MakeMaterial(shader, "Warm postal enamel", new Color(0.94f, 0.86f, 0.68f), 0.18f, 0.55f);
                Material orange = MakeMaterial(shader, "Stamp orange", new Color(0.91f, 0.27f, 0.06f), 0.20f, 0.48f);
                Material dark = MakeMaterial(shader, "Recessed gunmetal bore", new Color(0.035f,0.065f,0.067f), 0.55f, 0.40f);
                Material brass = MakeMaterial(shader, "Mount hardware", new Color(0.48f,0.34f,0.16f), 0.70f, 0.45f);
                Material glow = MakeMaterial(shader, "Amber muzzle bead", new Color(1.0f, 0.49f, 0.12f), 0.1f, 0.6f);
                // The emission keyword must be on for _EmissionColor to render; UpdateRig later
                // overrides that color per launcher through a property block.
                glow.EnableKeyword("_EMISSION");
                glow.SetColor("_EmissionColor", new Color(0.5f, 0.16f, 0.025f));
                // Order matters: RebuildRigs passes indices 0 to 4 as cream, orange, dark, brass
                // and glow.
                rigMaterials = new [] { cream, orange, dark, brass, glow };
                RebuildRigs();
            }
            BuildAudio();
            CaptureTerrain();
            // Seeds health and position snapshots and sets every bound unit's aim to 45 degrees
            // before the first LateUpdate.
            for (int i = 0; i < duel.UnitCount; i++) { lastHealth[i] = duel.Health(i); lastPosition[i] = duel.CarrierPosition(i); aim[i] = 45.0f; }
            lastAim = duel.AimDegrees;
            ready = true;
            return true;
        }

        /// <summary>
        /// Sets both _BaseColor, read by URP Lit, and color, which maps to Standard's _Color, so
        /// either shader shows the tint. Each material is kept for destruction in OnDestroy.
        /// </summary>
        private Material MakeMaterial(Shader shader, string label, Color color, float metal, float smooth)
        {
            Material material = new Material(shader) { name = label };
            material.SetColor("_BaseColor", color); material.color = color;
            material.SetFloat("_Metallic", metal); material.SetFloat("_Smoothness", smooth);
            materials.Add(material); return material;
        }

        /// <summary>
        /// Clears all eight slots, including empty ones, and resets their aim and recoil. The old
        /// root is deactivated first because Destroy only takes effect at the end of the frame, and
        /// the inactive root stops rendering at once. When no materials exist, the method stops
        /// after clearing.
        /// </summary>
        private void RebuildRigs()
        {
            for (int i = 0; i < rigs.Length; i++)
            {
                if (rigs[i] != null) { rigs[i].root.gameObject.SetActive(false); Destroy(rigs[i].root.gameObject); rigs[i] = null; }
                aim[i] = 45.0f; recoil[i] = 0.0f;
            }
            if (rigMaterials == null) return;
            for (int i = 0; i < duel.UnitCount; i++)
                rigs[i] = BuildRig(i, rigMaterials[0], rigMaterials[1], rigMaterials[2], rigMaterials[3], rigMaterials[4]);
        }

        /// <summary>
        /// Built-in primitives come with a collider; it is disabled at once and then destroyed, so
        /// launcher parts never take part in physics or raycasts.
        /// </summary>
        private Transform Part(string label, PrimitiveType type, Transform parent, Vector3 position, Vector3 scale, Material material)
        {
            var g = GameObject.CreatePrimitive(type); g.name = label; g.transform.SetParent(parent, false);
            g.transform.localPosition = position; g.transform.localScale = scale; g.GetComponent<Renderer>().sharedMaterial = material;
            Collider c = g.GetComponent<Collider>(); if (c != null) { c.enabled = false; Destroy(c); } return g.transform;
        }

        /// <summary>
        /// Unity's cylinder primitive is two units tall along Y, so a Y scale of length * 0.5 gives
        /// the requested length; for example, 0.63 becomes a scale of 0.315. The 90 degree Z
        /// rotation then lays it along local X, the bore axis.
        /// </summary>
        private Transform Cylinder(string label, Transform parent, float x, float length, float diameter, Material material)
        {
            var t = Part(label, PrimitiveType.Cylinder, parent, new Vector3(x, 0, 0), new Vector3(diameter, length * 0.5f, diameter), material);
            t.localRotation = Quaternion.Euler(0, 0, 90); return t;
        }

        /// <summary>
        /// Builds one launcher under owned. The elevation pivot sits at (1.0, 1.1, 0), matching the
        /// joint sphere, and the bore points along +X. The breech is a child of the pivot, so
        /// recoil slides it along the bore at any elevation.
        /// </summary>
        private Rig BuildRig(int player, Material cream, Material orange, Material dark, Material brass, Material glow)
        {
            Rig r = new Rig();
            r.root = new GameObject("P" + (player + 1) + " postal launcher").transform; r.root.SetParent(owned.transform, false);
            r.root.position = duel.CarrierPosition(player);
            // Initial facing comes from the side; UpdateRig replaces it every frame using the
            // nearest opponent.
            r.root.rotation = Quaternion.Euler(0, duel.SideOf(player) == 0 ? 0 : 180, 0);

            float h = MM2CameraFraming.CarrierHeightScale;
            // This rest position for the shoe is repeated in BeginCarrierProbe, and the two must
            // stay equal for the probe to rebind from the build layout.
            r.shoe = Part("Flank mounting shoe", PrimitiveType.Cube, r.root, new Vector3(0.22f,0.91f,-0.43f)*h, new Vector3(0.42f,0.18f,0.16f), dark);
            Transform support = Part("Enamel support arm", PrimitiveType.Cube, r.root, new Vector3(0.65f,1.0f,-0.18f), new Vector3(0.85f,0.13f,0.13f), orange);
            support.localRotation = Quaternion.Euler(0,0,12); r.support = support;
            Transform joint = Part("Articulated mounting joint", PrimitiveType.Sphere, r.root, new Vector3(1.0f,1.1f,0), Vector3.one*0.32f, brass);
            Part("Joint axle cap", PrimitiveType.Sphere, joint, new Vector3(0,0,-0.43f), new Vector3(0.48f,0.48f,0.2f), dark);
            r.barrel = new GameObject("Elevation pivot (+X bore)").transform; r.barrel.SetParent(r.root, false); r.barrel.localPosition = new Vector3(1.0f,1.1f,0);
            r.breech = new GameObject("Spring breech").transform; r.breech.SetParent(r.barrel, false);
            Cylinder("Rear orange chamber", r.breech, 0.24f, 0.40f, 0.34f, orange);
            Cylinder("Cream parcel barrel", r.barrel, 0.68f, 0.63f, 0.27f, cream);
            Cylinder("Rear band", r.barrel, 0.43f, 0.065f, 0.31f, brass);
            Cylinder("Enamel forward band", r.barrel, 0.91f, 0.075f, 0.31f, orange);
            Cylinder("Dark recessed bore", r.barrel, 1.145f, 0.155f, 0.25f, dark);
            // Twelve rim cubes, one every 30 degrees (PI/6), on a circle of radius 0.145 in the YZ
            // plane at x 1.215.
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6.0f;
                var rim = Part("Muzzle rim", PrimitiveType.Cube, r.barrel, new Vector3(1.215f, Mathf.Cos(a)*0.145f, Mathf.Sin(a)*0.145f), new Vector3(0.07f,0.078f,0.058f), cream);
                rim.localRotation = Quaternion.Euler(i*30, 0, 0);
            }
            for (int i = 0; i < 4; i++)
            {
                float x = 0.14f + i * 0.075f;
                Part("Breech fastening", PrimitiveType.Sphere, r.breech, new Vector3(x,0.085f,-0.158f), Vector3.one*0.035f, brass);
            }
            Transform stamp = Part("Small orange stamp plate", PrimitiveType.Cube, r.barrel, new Vector3(0.66f,0,-0.14f), new Vector3(0.19f,0.14f,0.018f), orange);
            Transform slot = Part("Postal slash", PrimitiveType.Cube, stamp, Vector3.zero, new Vector3(0.7f,0.12f,1.2f), cream);
            slot.localRotation = Quaternion.Euler(0,0,-25);
            // The indicator sits 1.25 along the bore, the same distance CarrierProbeMuzzle reports
            // as the muzzle.
            r.glow = Part("Muzzle indicator", PrimitiveType.Sphere, r.barrel, new Vector3(1.25f,-0.105f,-0.07f), Vector3.one*0.065f, glow);
            r.glowRenderer = r.glow.GetComponent<Renderer>();
            // The lamp starts dark; UpdateRig sets its intensity from heat and recoil.
            r.lamp = r.glow.gameObject.AddComponent<Light>(); r.lamp.color = new Color(1.0f, 0.47f, 0.12f); r.lamp.range = 1.2f; r.lamp.shadows = LightShadows.None; r.lamp.intensity = 0;
            BindCarrierAnchor(r, player);
            scene.RegisterCarrierPresentation(r.root.gameObject);
            return r;
        }

        /// <summary>
        /// Finds the scene carrier at this unit's position and records the attachment body's rest
        /// pose relative to the carrier, plus the shoe's pose in body space. These offsets assume
        /// the launcher is in its rest layout when this runs. All references are cleared first, so
        /// a unit with no carrier keeps no stale links.
        /// </summary>
        private void BindCarrierAnchor(Rig r, int player)
        {
            r.carrier = r.body = null; r.motion = null; r.readability = null;
            var carrier = scene.CarrierAt(duel.CarrierPosition(player));
            if (carrier == null) return;
            r.carrier = carrier.transform;
            r.motion = carrier.GetComponent<MM2CarrierMotion>();
            r.readability = carrier.GetComponent<MM2CarrierReadability>();
            r.body = r.motion == null ? null : r.motion.AttachmentBody;
            if (r.body != null)
            {
                r.restBodyPosition = r.carrier.InverseTransformPoint(r.body.position);
                r.restBodyRotation = Quaternion.Inverse(r.carrier.rotation) * r.body.rotation;
                r.shoeInBody = r.body.InverseTransformPoint(r.shoe.position);
                r.shoeRotationInBody = Quaternion.Inverse(r.body.rotation) * r.shoe.rotation;
            }
        }

        public bool ProbeDriven { get; private set; }
        public bool CarrierProbeReady { get { return ready; } }

        /// <summary>
        /// Throws unless a probe was requested and Bind has finished. It silences audio, moves each
        /// shoe back to its build pose and then rebinds, so the body-space offsets are captured
        /// from the unmoved layout.
        /// </summary>
        public void BeginCarrierProbe()
        {
            if (!MM2CarrierPresentationProbe.Requested || !ready) throw new InvalidOperationException("Carrier probe not ready");
            ProbeDriven = true;
            if (audioSource != null) audioSource.Stop();
            for (int i = 0; i < rigs.Length; i++)
                if (rigs[i] != null)
                {
                    rigs[i].shoe.localPosition = new Vector3(0.22f,0.91f,-0.43f)*MM2CameraFraming.CarrierHeightScale; rigs[i].shoe.localRotation = Quaternion.identity;
                    BindCarrierAnchor(rigs[i], i);
                }
        }
        public void EndCarrierProbe() { ProbeDriven = false; }
        public void SampleCarrierProbe()
        {
            if (!ProbeDriven) throw new InvalidOperationException("Carrier probe not initialized");
            // All eight slots are passed to UpdateRig, which skips empty ones.
            aim[duel.ActivePlayer] = duel.AimDegrees;
            for (int i = 0; i < rigs.Length; i++) UpdateRig(i);
        }
        public Vector3 CarrierProbeMuzzle(int player)
        {
            Rig r = rigs[player]; if (r == null) throw new InvalidOperationException("Launcher missing");
            // Returns the world point 1.25 along the bore, where the muzzle indicator sits.
            return r.barrel.TransformPoint(Vector3.right*1.25f);
        }
        public float CarrierProbeMountError(int player)
        {
            Rig r = rigs[player];
            // Returns -1 when there is no launcher or attachment body. Otherwise it returns the
            // world distance between the shoe and the point its stored body-space offset maps to;
            // 0 means the shoe is exactly on the body.
            return r == null || r.body == null ? -1.0f : Vector3.Distance(r.shoe.position, r.body.TransformPoint(r.shoeInBody));
        }

        /// <summary>
        /// Per-frame driver. It does nothing while probing, binds lazily, handles events in a fixed
        /// order (reset, launch, landing, turn, shutdown, finish, servo), then updates rigs,
        /// resting lift and camera. The observed counters are stored last because the steps before
        /// compare against them.
        /// </summary>
        private void LateUpdate()
        {
            if (ProbeDriven) return;
            if (!ready && !Bind()) return;
            if (duel == null || cameraRef == null) return;
            // Unscaled time keeps the camera and recoil moving when timeScale is zero; the 0.1 s
            // cap stops a long frame from jumping the easing.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // A reset is a new match id or a counter that moved backward. For example, 5 shots
            // observed and 0 reported now means a fresh round.
            bool reset = observedMatch != duel.MatchId || duel.ShotsFired < observedShots || duel.TurnNumber < observedTurn;
            if (reset)
            {
                // Rebuilds launchers, clears shot tracking and shake, puts the camera back at rest
                // framing and resamples the terrain so the next landing compares against the new
                // ground.
                RebuildRigs(); audioSource.Stop(); trackedShot = null; wasFlying = false; impactAge = 10.0f;
                recoil[0] = recoil[1] = 0; zoom = returnZoom = baselineSize; ResetShotLift(); returnAge = 1.0f; RestoreCamera(); CaptureTerrain();
                finishAge = -1.0f; victoryHeard = false; finishedObserved = false;
                for (int i = 0; i < duel.UnitCount; i++) { lastHealth[i] = duel.Health(i); shutdownHeard[i] = false;
                    if (rigs[i] != null) { BindCarrierAnchor(rigs[i], i); } }
            }

            bool newLaunch = duel.ShotsFired > observedShots;
            // On a launch, terrain and health are snapshotted at that moment so the landing check
            // measures only this shot. The visual nearest the muzzle is remembered so the camera
            // can follow it.
            if (newLaunch) { shooter = duel.ActivePlayer; recoil[shooter] = 1; CaptureTerrain(); for (int i=0;i<duel.UnitCount;i++) lastHealth[i]=duel.Health(i); trackedShot = FindShot(); Play(launchClip, 0.8f); }
            // A landing is a frame where the shot was flying last frame, or was launched this
            // frame, and is no longer flying. Reset frames are excluded.
            if ((wasFlying || newLaunch) && !duel.IsFlying && !reset)
            {
                returnZoom = zoom; returnAge = 0;
                bool impacted = false;
                // Any terrain sample that moved by more than 0.001 counts as an impact.
                for (int i = 0; i < heights.Length; i++) if (Mathf.Abs(scene.Terrain.HeightAt(i*0.5f)-heights[i]) > 0.001f) { impacted = true; break; }
                for (int i = 0; i < duel.UnitCount; i++) impacted |= duel.Health(i) < lastHealth[i];
                // Exact string matches on the duel's status text; if that text changes, direct
                // hits stop producing the impact sound.
                bool direct = duel.Status == "Signed, sealed. Direct delivery!" || duel.Status == "A little off the beaten path";
                // Impact sounds only in the "Settling" phase, cycling through the four clips: 0,
                // 1, 2, 3, 0 and so on.
                if (duel.Phase == "Settling" && (impacted || direct)) { impactAge = 0; Play(impactClips[impactVoice++ % impactClips.Length], 1.0f); }
                trackedShot = null;
            }
            if (!reset && observedTurn != duel.TurnNumber && duel.CanAct) Play(chimeClip, 0.6f);
            // Each unit plays the shutdown sound once when its health reaches zero; the flag
            // clears only on a reset.
            for (int i = 0; i < duel.UnitCount; i++) if (!shutdownHeard[i] && duel.Health(i) <= 0.0f) { shutdownHeard[i] = true; Play(shutdownClip, 0.55f); }

            // The finish timer starts on the frame the duel becomes finished; -1 means not
            // started.
            if (!reset && duel.IsFinished && !finishedObserved) finishAge = 0.0f;
            // Uses scaled time, unlike dt, so a paused game also delays the victory sound. The
            // sound plays 0.5 s after the finish, only once, and only when there is a winner.
            if (finishAge >= 0.0f) { finishAge += Mathf.Min(Time.deltaTime, 0.1f); if (!victoryHeard && finishAge >= 0.5f) { victoryHeard = true; if (duel.Winner >= 0) Play(victoryClip, 0.7f); } }
            finishedObserved = duel.IsFinished;

            machineTimer -= dt;
            // The servo sound plays while the player can act and either the aim moved by more than
            // 0.3 degrees or a carrier moved by more than 0.01, at most once every 0.4 s.
            bool changed = Mathf.Abs(duel.AimDegrees - lastAim) > 0.3f;
            for (int i = 0; i < duel.UnitCount; i++) changed |= Vector3.Distance(lastPosition[i], duel.CarrierPosition(i)) > 0.01f;
            if (duel.CanAct && changed && machineTimer <= 0) { Play(machineClip, 0.32f); machineTimer = 0.4f; }
            lastAim = duel.AimDegrees;

            aim[duel.ActivePlayer] = duel.AimDegrees;
            for (int i = 0; i < duel.UnitCount; i++)
            {
                // Exponential decay: at 60 fps each frame keeps about 0.78 of the recoil, and
                // after 0.2 s about 0.05 remains.
                recoil[i] *= Mathf.Exp(-15.0f * dt);
                UpdateRig(i);
                lastPosition[i] = duel.CarrierPosition(i);
            }
            UpdateRestingLift(dt, reset);
            UpdateCamera(dt);
            // Storing these last means UpdateRestingLift above still sees the previous turn and
            // match.
            observedShots = duel.ShotsFired; observedTurn = duel.TurnNumber; wasFlying = duel.IsFlying; impactAge += dt;
        }

        // Refreshes only the active player's launcher from the current aim and
        // counts each refresh.
        public int HeldLauncherSyncs { get; private set; }
        internal void SyncActiveLauncher()
        {
            if (!ready || ProbeDriven || duel == null) return;
            int player = duel.ActivePlayer;
            // Skips without counting when the active index has no launcher.
            if (player < 0 || player >= rigs.Length || rigs[player] == null) return;
            aim[player] = duel.AimDegrees;
            UpdateRig(player);
            HeldLauncherSyncs++;
        }

        /// <summary>
        /// Samples x = 0, 0.5, ... 48 into the 97 height slots.
        /// </summary>
        private void CaptureTerrain() { for (int i = 0; i < heights.Length; i++) heights[i] = scene.Terrain.HeightAt(i * 0.5f); }

        /// <summary>
        /// Hides launchers of dead units. For live ones it faces the nearest opponent, follows the
        /// carrier body during ending or rigid poses, stretches the support arm, aims the barrel at
        /// the muzzle point and applies recoil and glow.
        /// </summary>
        private void UpdateRig(int i)
        {
            Rig r = rigs[i]; if (r == null) return;
            bool living = duel.Living(i) && duel.Health(i)>0.0f;
            if (r.root.gameObject.activeSelf != living) r.root.gameObject.SetActive(living);
            if (!living) return;
            Vector3 p = duel.CarrierPosition(i);
            int opponent = duel.NearestOpponent(i);
            // With no opponent, facing comes from side and handedness; otherwise the launcher
            // faces toward the opponent, and equal x counts as facing right.
            bool faceRight = opponent < 0
                ? MM2Handedness.SideFacesRight(duel.SideOf(i), duel.HumanOnRight)
                : duel.CarrierPosition(opponent).x >= p.x;
            r.root.position = p; r.root.rotation = Quaternion.Euler(0, faceRight ? 0f : 180f, 0);
            bool ending = r.motion != null && r.motion.EndingPhase != "none";
            bool rigid = r.motion == null && r.readability != null && r.readability.RigidPhase != "none";
            bool riderPose = ending || rigid;
            r.root.localScale = Vector3.one * MM2BodyGeometry.Scale;
            // During an ending, the root moves by the body's displacement from its recorded rest
            // point and turns by the body's rotation relative to its rest rotation.
            if (ending && r.body != null && r.carrier != null)
            {
                r.root.position += r.body.position - r.carrier.TransformPoint(r.restBodyPosition);
                Quaternion deltaRotation = r.body.rotation
                    * Quaternion.Inverse(r.carrier.rotation * r.restBodyRotation);
                r.root.rotation = deltaRotation * r.root.rotation;
            }
            else if (rigid && r.carrier != null)
            {
                // In a rigid phase, the root is placed at the readability pivot in carrier space
                // and scaled by the pivot scale.
                r.root.position = r.carrier.TransformPoint(r.readability.RigidPivotPosition);
                Quaternion delta = r.carrier.rotation * r.readability.RigidPivotRotation
                    * Quaternion.Inverse(r.carrier.rotation);
                r.root.rotation = delta * r.root.rotation;
                r.root.localScale = r.readability.RigidPivotScale * MM2BodyGeometry.Scale;
            }
            // With refined carriers, keep the shoe on the carrier body and
            // stretch the support arm from the shoe to the joint.
            if (MM2CarrierReadability.Refined && !riderPose && r.shoe != null)
            {
                if (r.body != null)
                {
                    r.shoe.position = r.body.TransformPoint(r.shoeInBody);
                    r.shoe.rotation = r.body.rotation * r.shoeRotationInBody;
                }
                // The holder's z is set to the joint's -0.18, so the arm lies in one plane. The
                // cube is one unit long, so an X scale equal to the arm length spans shoe to
                // joint, and it is centered at their midpoint.
                Vector3 localHolder = r.shoe.localPosition; localHolder.z = -0.18f;
                Vector3 localJoint = new Vector3(1.0f, 1.1f, -0.18f);
                Vector3 arm = localJoint - localHolder;
                r.support.localPosition = (localHolder + localJoint) * 0.5f;
                r.support.localRotation = Quaternion.FromToRotation(Vector3.right, arm.normalized);
                r.support.localScale = new Vector3(arm.magnitude, 0.13f, 0.13f);
            }
            // The active player uses the duel's own muzzle position. Other units derive one from
            // their stored aim, with the x component mirrored by facing.
            Vector3 muzzle = i == duel.ActivePlayer ? duel.MuzzlePosition : p + (Vector3)MM2BodyGeometry.MuzzleOffset(faceRight ? 1 : -1, new Vector2((faceRight ? 1 : -1) * Mathf.Cos(aim[i] * Mathf.Deg2Rad), Mathf.Sin(aim[i] * Mathf.Deg2Rad)));
            Vector3 local = r.root.InverseTransformDirection(muzzle - r.barrel.position);
            r.barrel.localRotation = Quaternion.FromToRotation(Vector3.right, local.normalized);
            if (riderPose)
            {
                float t = ending ? r.motion.EndingElapsed : r.readability.RigidElapsed;
                // Over 0.75 s the barrel eases from its aim down to -8 degrees; at 0.375 s it is
                // halfway, since SmoothStep gives 0.5 there.
                float shut = Mathf.SmoothStep(0f, 1f, t / 0.75f);
                r.barrel.localRotation = Quaternion.Euler(0,0,Mathf.Lerp(aim[i],-8f,shut));
            }
            r.breech.localPosition = Vector3.left * (0.075f * recoil[i]);
            // Heat is 0 at power 10 and 1 at power 100, and applies only to the active player
            // while they can act.
            float heat = i == duel.ActivePlayer && duel.CanAct ? Mathf.InverseLerp(10.0f, 100.0f, duel.Power) : 0.0f;
            // For example, full heat without recoil gives 0.18; adding full recoil gives 1.98.
            float intensity = 0.07f + heat * 0.11f + recoil[i] * 1.8f;
            r.glow.localScale = Vector3.one * (0.065f + recoil[i] * 0.035f);
            r.property.SetColor("_EmissionColor", new Color(1.0f, 0.35f, 0.055f) * intensity); r.glowRenderer.SetPropertyBlock(r.property);
            // Capped at 0.45; full heat with full recoil gives 0.435.
            r.lamp.intensity = Mathf.Min(0.45f, heat * 0.035f + recoil[i] * 0.4f);
        }

        // The active shot visual in this scene nearest to the muzzle.
        private MM2ShotVisual FindShot()
        {
            MM2ShotVisual nearest = null;
            float best = float.PositiveInfinity;
            // Only active visuals in this component's own scene are considered. Squared distance
            // is enough for the comparison and avoids a square root.
            foreach (var visual in GameObject.FindObjectsByType<MM2ShotVisual>(FindObjectsSortMode.None))
            {
                if (visual.gameObject.scene != gameObject.scene || !visual.gameObject.activeInHierarchy) continue;
                float squared = (visual.transform.position - duel.MuzzlePosition).sqrMagnitude;
                if (squared < best) { best = squared; nearest = visual; }
            }
            return nearest;
        }

        public float RestLift { get { return restLift; } }
        public float ArenaSize() { return 10.217249f; }

        /// <summary>
        /// Measures living carriers along the camera's up axis, relative to the baseline: the
        /// bottom is each position minus FeetStrip, and the top adds the roster height times the
        /// carrier scale plus 0.7. With no living carriers it assumes -6 to 3. A suite frame
        /// bypasses the occupied fit and uses only the shot lift and the bottom.
        /// </summary>
        private MM2CameraFraming.Fit WindowFit(float lift, float shotLift = 0.0f)
        {
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            for (int i = 0; i < duel.UnitCount; i++) if (duel.Living(i))
            {
                Vector3 p = duel.CarrierPosition(i);
                low = Mathf.Min(low, Vector3.Dot(p - baselinePosition, baselineRotation * Vector3.up) - FeetStrip);
                high = Mathf.Max(high, Vector3.Dot(
                    p + Vector3.up * (MM2Roster.Height(duel.KindOf(i)) * MM2CameraFraming.CarrierHeightScale + 0.7f) - baselinePosition,
                    baselineRotation * Vector3.up));
            }
            if (float.IsInfinity(low)) { low = -6.0f; high = 3.0f; }
            float bottomSafe = BottomSafeFraction();
            float topSafe = TopSafeFraction();
            if (MM2CameraFraming.SuiteFrameActive)
                return MM2CameraFraming.FitSuite(MM2CameraFraming.ActiveSuiteFrame,
                    cameraRef.aspect, shotLift, low, bottomSafe);
            // The wider fit is chosen when the scene has approved layouts or the terrain has an
            // approved ridge.
            bool wideFit = scene.ApprovedLayouts != null || (scene.Terrain != null && scene.Terrain.ApprovedRidge);
            MM2CameraFraming.Fit fit = MM2CameraFraming.FitOccupied(cameraRef.aspect, lift + shotLift,
                low, high, bottomSafe, topSafe, wideFit);
            // Splits the fitted lift into the resting part and the extra part added for the shot.
            fit.Rest = lift; fit.ShotLift = fit.Lift - lift;
            return fit;
        }
        // The overlay's bottom band (115 canvas pixels) as a fraction of the
        // visible height, capped at 0.30.
        private float BottomSafeFraction()
        {
            // Converts camera pixels to overlay canvas pixels. For example, with pixelHeight 1080
            // and scale 1.5, 720 canvas pixels are visible and 115 / 720 gives about 0.16.
            float scale = MM2CarrierOverlay.Scale(Screen.width, Screen.height);
            float visibleHeight = Mathf.Max(1.0f, cameraRef.pixelHeight / scale);
            float fraction = 115.0f / visibleHeight;
            return Mathf.Min(0.30f, fraction);
        }
        // The overlay's top band (80 canvas pixels) as a fraction of the
        // visible height, capped at 0.24.
        private float TopSafeFraction()
        {
            // With the same 720 visible canvas pixels, 80 / 720 gives about 0.11.
            float scale = MM2CarrierOverlay.Scale(Screen.width, Screen.height);
            float visibleHeight = Mathf.Max(1.0f, cameraRef.pixelHeight / scale);
            float fraction = 80.0f / visibleHeight;
            return Mathf.Min(0.24f, fraction);
        }

        /// <summary>
        /// Height of a carrier along the camera's up axis, measured from the baseline position.
        /// </summary>
        private float SupportView(int player)
        {
            return Vector3.Dot(duel.CarrierPosition(player) - baselinePosition, baselineRotation * Vector3.up);
        }

        /// <summary>
        /// Resting camera lift. With teams it uses the lowest and highest living carriers, and
        /// keeps the current lift when none is alive; otherwise it uses units 0 and 1. The midpoint
        /// plus 0.39 size is clamped between a floor and a ceiling, and never goes below 0. For
        /// example, with low 0, high 2 and a size of 10: the midpoint gives 4.9, the floor is 5.4,
        /// the ceiling is max(5.4, 4.4) = 5.4, so the result is 5.4.
        /// </summary>
        public float RestingLift()
        {
            if (duel == null || cameraRef == null || !baselineCaptured) return 0.0f;
            float low = SupportView(0), high = SupportView(1), size = ArenaSize();
            if (duel.TeamSize > 1)
            {
                low = float.PositiveInfinity; high = float.NegativeInfinity;
                for (int i = 0; i < duel.UnitCount; i++) if (duel.Living(i))
                {
                    float v = SupportView(i);
                    low = Mathf.Min(low, v); high = Mathf.Max(high, v);
                }
                if (float.IsInfinity(low)) return restLift;
            }
            float floorLift = Mathf.Max(low, high) + 0.33999997f * size;
            float ceilingLift = Mathf.Max(floorLift, Mathf.Min(low, high) + 0.44f * size);
            return Mathf.Max(0.0f, Mathf.Clamp((low + high) * 0.5f + 0.39f * size, floorLift, ceilingLift));
        }

        // Eases the resting lift toward its target after a turn change; a reset,
        // a new match or a size change snaps it.
        private void UpdateRestingLift(float dt, bool reset)
        {
            float target = RestingLift(), size = ArenaSize();
            // Reset, new match or size change set the lift directly and stop any easing.
            if (reset || observedMatch != duel.MatchId || Mathf.Abs(size - restSize) > 0.001f)
            { restLift = target; restTracking = false; }
            else
            {
                // A turn change starts easing toward the new target; between turns the target is
                // held at the current lift.
                if (observedTurn != duel.TurnNumber) restTracking = true;
                // While settling the lift may only drop.
                if (duel.Phase == "Settling") target = Mathf.Min(target, restLift);
                else if (!restTracking) target = restLift;
                // Eases at a rate of 4 per second, about 6.4 percent of the gap per frame at 60
                // fps, and snaps once within 0.002.
                restLift = Mathf.Lerp(restLift, target, 1.0f - Mathf.Exp(-4.0f * dt));
                if (Mathf.Abs(restLift - target) < 0.002f) { restLift = target; restTracking = false; }
            }
            restSize = size;
            observedMatch = duel.MatchId;
        }

        /// <summary>
        /// Returns the orthographic size needed to contain a point plus a margin in camera space.
        /// Horizontal extent is divided by aspect because the size is half the visible height. For
        /// example, local (8, 2) with margin 1 and aspect 2 needs max(3, 4.5) = 4.5.
        /// </summary>
        private float RequiredSize(Vector3 point, float margin)
        {
            Vector3 local = Quaternion.Inverse(baselineRotation) * (point - baselinePosition);
            float aspect = Mathf.Max(0.1f, cameraRef.aspect);
            return Mathf.Max(Mathf.Abs(local.y) + margin, (Mathf.Abs(local.x) + margin) / aspect);
        }

        public float ShotLiftFraction { get { return shotLiftFraction; } }
        public float EffectiveShotLift { get; private set; }
        public float EffectiveShotLiftFraction { get; private set; }
        public float ShotLiftTarget { get; private set; }
        public bool CameraFrozenForPull { get; private set; }
        /// <summary>
        /// Setting frozenAspect back to -1 stops the pull freeze until a full camera update has run
        /// again.
        /// </summary>
        private void ResetShotLift()
        {
            shotLiftFraction = shotLiftVelocity = 0.0f;
            EffectiveShotLift = EffectiveShotLiftFraction = ShotLiftTarget = 0.0f;
            frozenAspect = -1.0f;
        }

        /// <summary>
        /// Does nothing for perspective cameras. While the pull is held and the aspect is
        /// unchanged, only the shot-lift spring advances and the camera stays put. Otherwise it
        /// fits the rest framing, sets a shot-lift goal from where the tracked shot sits in that
        /// frame, steps the spring toward it, refits at the chosen lift, and applies size, position
        /// and impact shake.
        /// </summary>
        private void UpdateCamera(float dt)
        {
            if (!cameraRef.orthographic) return;

            // Hold the camera while the pull is held and the aspect is unchanged.
            CameraFrozenForPull = duel.CanAct && duel.PointerAimHeld;
            if (CameraFrozenForPull && frozenAspect > 0.0f
                && Mathf.Abs(frozenAspect - cameraRef.aspect) < 1e-5f)
            {
                // The spring is stepped toward 0 with the frozen flag, leaving the camera
                // transform untouched this frame.
                MM2CameraFraming.StepShotLift(ref shotLiftFraction, ref shotLiftVelocity, 0f, true, dt);
                return;
            }
            MM2CameraFraming.Fit baseFit = WindowFit(restLift);
            float visibleHeight = Mathf.Max(0.001f, baseFit.VisibleHeight);
            float goal = 0.0f;
            if (duel.IsFlying)
            {
                if (trackedShot == null) trackedShot = FindShot();
                if (trackedShot != null)
                {
                    float height = Vector3.Dot(trackedShot.transform.position - baselinePosition, baselineRotation * Vector3.up);
                    // Shot height as a fraction of the visible height above the frame's bottom
                    // edge.
                    float aboveVisibleBottom = (height - (baseFit.Lift - baseFit.Size)) / visibleHeight;
                    goal = MM2CameraFraming.ShotLiftGoal(aboveVisibleBottom);
                }
            }
            // The fit may give back less lift than the goal, so the target is the lift it actually
            // gave, as a fraction of the rest view height.
            ShotLiftTarget = goal > 0f ? WindowFit(restLift, goal * visibleHeight).ShotLift / visibleHeight : 0f;
            MM2CameraFraming.StepShotLift(ref shotLiftFraction, ref shotLiftVelocity, ShotLiftTarget, CameraFrozenForPull, dt);

            // Second pass at the chosen lift.
            MM2CameraFraming.Fit fit = WindowFit(restLift, shotLiftFraction * visibleHeight);
            EffectiveShotLift = fit.Lift - baseFit.Lift;
            EffectiveShotLiftFraction = EffectiveShotLift / Mathf.Max(0.001f, fit.VisibleHeight);
            cameraRef.orthographicSize = fit.Size;

            // Shake amplitude starts at 0.045 and decays quickly: at 0.1 s it is about 0.0074, and
            // after 0.24 s it is zero.
            float shake = impactAge < 0.24f ? 0.045f * Mathf.Exp(-18.0f * impactAge) : 0.0f;
            // Two sine rates, 38 and 27 per second, give a wandering offset in the camera plane,
            // with the vertical part scaled by 0.55; the offset is clamped to 0.08 below.
            Vector3 amount = baselineRotation * new Vector3(Mathf.Sin(impactAge * 38.0f), Mathf.Sin(impactAge * 27.0f) * 0.55f, 0) * shake;
            cameraRef.transform.SetPositionAndRotation(
                baselinePosition + MM2CameraFraming.SuiteCameraShift + baselineRotation * Vector3.up * fit.Lift + Vector3.ClampMagnitude(amount, 0.08f),
                baselineRotation);
            // Recorded only after a full update, so the pull freeze holds the framing computed for
            // this aspect.
            frozenAspect = cameraRef.aspect;
        }

        private void Update()
        {
            // The M key is ignored while a menu is open or input is blocked.
            if (duel != null) { if (duel.MenuOpen || duel.InputBlocked) return; }
            if (Input.GetKeyDown(KeyCode.M)) ToggleSound();
        }
        private void OnGUI()
        {
            if (duel != null) { if (duel.MenuOpen || duel.InputBlocked) return; }
            Event input = Event.current;
            if (input != null && input.type == EventType.KeyDown && input.keyCode == KeyCode.M)
            {
                // Using the event keeps other OnGUI handlers from also acting on this key press.
                ToggleSound(); input.Use();
            }
        }
        public void ToggleSound()
        {
            // Update and OnGUI both listen; ignore a second toggle in the same frame.
            if (muteFrame == Time.frameCount) return;
            muteFrame = Time.frameCount;
            SoundEnabled = !SoundEnabled;
            if (audioSource != null && !SoundEnabled) audioSource.Stop();
        }
        /// <summary>
        /// Sets the source volume from MasterVolume, clamped to 0 to 0.25, on every call;
        /// PlayOneShot then scales it by level. Nothing plays while muted.
        /// </summary>
        private void Play(AudioClip clip, float level)
        {
            if (!SoundEnabled || audioSource == null || clip == null) return;
            audioSource.volume = Mathf.Clamp(MasterVolume, 0.0f, 0.25f);
            audioSource.PlayOneShot(clip, level);
        }

        private void BuildAudio()
        {
            audioSource = owned.AddComponent<AudioSource>();
            // A spatial blend of 0 makes the source fully 2D. In Unity's priority scale 0 is
            // highest and 256 lowest, so 180 ranks below the default of 128.
            audioSource.playOnAwake = false; audioSource.spatialBlend = 0.0f; audioSource.volume = MasterVolume; audioSource.priority = 180;
            launchClip = Synthesize("Parcel air-and-pluck", 0.38f, 0);
            // Each clip gets its own seed, so the round-robin in LateUpdate cycles through
            // different booms.
            for (int i = 0; i < impactClips.Length; i++)
                impactClips[i] = StoneImpactClip(1296904706 + i * 1241921);
            chimeClip = Synthesize("Delivery bell", 0.85f, 2);
            machineClip = Synthesize("Postal servo", 0.18f, 3);
            shutdownClip = Synthesize("Sleepy postal power-down", 0.80f, 4);
            victoryClip = Synthesize("Route delivered fanfare", 1.45f, 5);
        }
        // One deterministic boulder boom per seed.
        private static AudioClip StoneImpactClip(int seed)
        {
            float[] v = MM2ImpactSound.Synthesize(seed);
            // Mono, 44.1 kHz, not streamed; the sample count comes from the synthesizer's output.
            AudioClip clip = AudioClip.Create("Lunar boulder boom", v.Length, 1, 44100, false);
            clip.SetData(v, 0); return clip;
        }

        /// <summary>
        /// Builds a mono 44.1 kHz clip with ceil(44100 * seconds) samples; for example, 0.38 s
        /// gives 16758. Each sample combines a 32-bit xorshift noise value in about -1 to 1,
        /// low-passed into smooth, with a voice-specific tone, under a 12 ms attack and 70 ms
        /// release envelope. Voice 3 and any unlisted voice take the last branch.
        /// </summary>
        private AudioClip Synthesize(string label, float seconds, int voice)
        {
            float[] v = new float[Mathf.CeilToInt(44100f*seconds)];
            uint seed = (uint)(1296904705 + voice); float smooth = 0, peak = 0;
            for (int i = 0; i < v.Length; i++)
            {
                float t = i/44100f; seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5; float n = (seed & 65535)/32767.5f - 1f;
                smooth += 0.045f * (n - smooth);
                float envelope = Mathf.Clamp01(t/0.012f)*Mathf.Clamp01((seconds-t)/0.070f);
                float value;
                if (voice == 0)
                    value = 0.40f*Mathf.Sin(2f*Mathf.PI*(240f*t+180f*t*t))*Mathf.Exp(-8f*t) + smooth*0.24f*Mathf.Exp(-11f*t);
                else if (voice == 1)
                    value = (0.36f*Mathf.Sin(922.37164f*t)+0.16f*Mathf.Sin(1401.7787f*t) + smooth*0.28f)*Mathf.Exp(-10f*t);
                else if (voice == 2)
                {
                    // Three notes start 0.115 s apart, each with its own decay and a 9 ms attack.
                    value = 0; for (int n2=0;n2<3;n2++){float lt=t-n2*0.115f; if(lt>=0) value+=0.22f*Mathf.Sin(2f*Mathf.PI*Notes[n2]*lt)*Mathf.Exp(-6f*lt)*Mathf.Clamp01(lt/0.009f);}
                }
                else if (voice == 4)
                {
                    // A falling frequency sweep with a quieter component at twice the frequency.
                    float sweep = 2f*Mathf.PI*(340f*t-160f*t*t);
                    value = (0.16f*Mathf.Sin(sweep)+0.045f*Mathf.Sin(sweep*2f))*Mathf.Exp(-3f*t);
                }
                else if (voice == 5)    // delivered route: persistent little music box
                {
                    // Four notes 0.18 s apart; the fourth doubles the first frequency, an octave
                    // above it.
                    value = 0; for (int n2=0;n2<4;n2++) {float lt=t-n2*0.18f; if(lt<0)continue; float f=n2<3?Notes[n2]:Notes[0]*2f; value+=(0.14f*Mathf.Sin(2f*Mathf.PI*f*lt)+0.035f*Mathf.Sin(4f*Mathf.PI*f*lt))*Mathf.Exp(-4.6f*lt)*Mathf.Clamp01(lt/0.018f);} }
                else
                    value = (0.16f*Mathf.Sin(2f*Mathf.PI*(90f*t+25f*t*t))+0.06f*Mathf.Sin(360f*Mathf.PI*t)+smooth*0.1f)*Mathf.Exp(-13f*t);
                v[i] = value*envelope; peak = Mathf.Max(peak, Mathf.Abs(v[i]));
            }
            // Peaks above 0.6 are scaled down to 0.6; quieter clips are unchanged. For example, a
            // peak of 0.8 gives a gain of 0.75.
            float gain = peak>0.6f ? 0.6f/peak : 1f;
            for(int i=0;i<v.Length;i++)v[i]*=gain;
            // Forces the first and last samples to silence.
            v[0]=v[v.Length-1]=0;
            AudioClip clip = AudioClip.Create(label, v.Length, 1, 44100, false); clip.SetData(v, 0); return clip;
        }

        /// <summary>
        /// Puts the camera at the rest framing, with no shot lift or shake; it does nothing before
        /// Bind has captured a baseline.
        /// </summary>
        private void RestoreCamera()
        {
            if (!baselineCaptured || cameraRef == null) return;
            MM2CameraFraming.Fit fit = WindowFit(restLift);
            cameraRef.orthographicSize = fit.Size;
            cameraRef.transform.SetPositionAndRotation(
                baselinePosition + MM2CameraFraming.SuiteCameraShift + baselineRotation * Vector3.up * fit.Lift, baselineRotation);
        }

        /// <summary>
        /// Resyncs the observed counters, terrain and health, so changes made while disabled do not
        /// set off launch, landing, chime or victory handling on return.
        /// </summary>
        private void OnEnable()
        {
            if (owned != null) owned.SetActive(true);
            if (ready && duel != null)
            {
                observedShots = duel.ShotsFired; observedTurn = duel.TurnNumber; wasFlying = duel.IsFlying; shooter = duel.ActivePlayer;
                finishedObserved = duel.IsFinished;
                CaptureTerrain();
                for (int i = 0; i < duel.UnitCount; i++) lastHealth[i] = duel.Health(i);
            }
        }
        /// <summary>
        /// Silences and hides the owned objects, clears transient animation and shot-lift state,
        /// recomputes the resting lift and puts the camera back at rest framing.
        /// </summary>
        private void OnDisable()
        {
            if (audioSource != null) audioSource.Stop();
            if (owned != null) owned.SetActive(false);
            zoom = returnZoom = baselineSize; returnAge = 1.0f; impactAge = 10.0f; recoil[0]=recoil[1]=0; trackedShot = null; ResetShotLift();
            if (ready && duel != null) restLift = RestingLift();
            RestoreCamera();
        }
        /// <summary>
        /// Materials and clips created here with new or AudioClip.Create are not freed with the
        /// GameObject, so each one is destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            RestoreCamera();
            if (owned != null) { owned.SetActive(false); Destroy(owned); }
            foreach (var material in materials) if (material != null) Destroy(material);
            foreach (var clip in impactClips) if (clip != null) Destroy(clip);
            AudioClip[] ownedClips = { launchClip, chimeClip, machineClip, shutdownClip, victoryClip };
            foreach (var clip in ownedClips) if (clip != null) Destroy(clip);
        }

        /// <summary>
        /// Per-launcher state: scene transforms, links to the carrier it rides and the rest offsets
        /// recorded by BindCarrierAnchor.
        /// </summary>
        private sealed class Rig
        {
            public Transform root, barrel, breech, glow, shoe, support;
            /// <summary>
            /// Shoe pose in attachment-body space, used to keep the shoe on the body as it moves.
            /// </summary>
            public Vector3 shoeInBody;
            public Quaternion shoeRotationInBody;
            public Transform carrier, body;
            public MM2CarrierMotion motion;
            public MM2CarrierReadability readability;
            /// <summary>
            /// Attachment body pose relative to the carrier at bind time, the reference for
            /// ending-phase displacement.
            /// </summary>
            public Vector3 restBodyPosition;
            public Quaternion restBodyRotation;
            public Renderer glowRenderer;
            public Light lamp;
            /// <summary>
            /// One property block per launcher lets each set its own emission while sharing the
            /// glow material.
            /// </summary>
            public MaterialPropertyBlock property = new MaterialPropertyBlock();
        }
    }
}
