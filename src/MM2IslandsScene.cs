/*
 * Builds and runs a three-island duel scene at runtime. Start makes the camera, lights, backdrop
 * plate, synthesized sounds, launcher materials and islands, then adds the duel component and
 * hands it this scene. ResetActors places two carriers with their launchers on the near and far
 * islands. AimLaunchers, SetFocus, NotifyLaunch and NotifyImpact are public hooks that change
 * launcher pose, camera mode and shake state. Every LateUpdate the camera picks a framing from the
 * focus mode, any shot in flight and any recent impact, rises clear of islands, eases toward that
 * pose and drags the backdrop along.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    // Three floating islands separated by air.
    [DefaultExecutionOrder(-100)]
    public sealed class MM2IslandsScene : MonoBehaviour
    {
        public Camera SceneCamera { get; private set; }
        public MM2Island[] Islands { get; private set; }
        public int FocusMode { get; private set; }
        public MM2IslandsDuel Duel { get; private set; }
        /// <summary>
        /// Index 0 is player 0's carrier and index 1 is player 1's, matching the player indices the
        /// duel reports.
        /// </summary>
        public GameObject[] CarrierObjects { get; private set; } = new GameObject[2];
        /// <summary>
        /// Parallel to CarrierObjects: launcher i belongs to carrier i.
        /// </summary>
        private readonly Transform[] launchers = new Transform[2];
        private Transform backdrop;
        private AudioSource sound;
        private AudioClip launchSound, impactSound;
        private Material enamel, brass, bore;
        /// <summary>
        /// Orbit is a yaw offset in degrees. shakeAge starts at 10 so the start shows neither shake
        /// nor the post-impact wide framing.
        /// </summary>
        private float orbit, shakeAge = 10f;
        private Vector3 lastImpact;
        /// <summary>
        /// Overview target; the default camera sits at this point plus the orbited offset (16, 23,
        /// -53).
        /// </summary>
        private readonly Vector3 boardCenter = new Vector3(0f, 2f, 4f);

        private void Start()
        {
            Application.targetFrameRate = 60; QualitySettings.vSyncCount = 1;
            SceneCamera = new GameObject("Islands perspective camera").AddComponent<Camera>(); SceneCamera.tag = "MainCamera"; SceneCamera.orthographic = false; SceneCamera.fieldOfView = 32f; SceneCamera.nearClipPlane = .2f; SceneCamera.farClipPlane = 300f;
            // The camera draws only into the band from 19% to 92% of screen height.
            SceneCamera.rect = new Rect(0f, .19f, 1f, .73f); SceneCamera.backgroundColor = new Color(.10f, .31f, .40f);
            // Post-processing is switched on so the global volume's bloom and color adjustments
            // built in Lighting take effect.
            SceneCamera.GetUniversalAdditionalCameraData().renderPostProcessing = true; SceneCamera.allowHDR = true; SceneCamera.gameObject.AddComponent<AudioListener>();
            Lighting(); Background(); CreateSounds();
            // These materials must exist before any ResetActors call, because MakeLauncher paints
            // its pieces with them.
            enamel = Surface("Postal enamel", new Color(.91f, .42f, .14f), .18f, .52f); brass = Surface("Brass joints", new Color(.64f, .43f, .20f), .70f, .52f); bore = Surface("Launcher bore", new Color(.035f, .05f, .06f), .30f, .36f);
            Islands = new MM2Island[3];
            Vector3[] c = { new Vector3(-14f, 3f, -10f), new Vector3(0f, 1f, 4f), new Vector3(14f, 5f, 17f) };
            Vector2[] size = { new Vector2(8f, 6f), new Vector2(7f, 5.5f), new Vector2(8f, 6f) };
            string[] names = { "Near postal island", "Middle crossing island", "Far postal island" };
            // Island i gets the values 8, 8.5 and 9 and 731, 942 and 1153 for its last two
            // arguments.
            for (int i = 0; i < 3; i++) { Islands[i] = new GameObject(names[i]).AddComponent<MM2Island>(); Islands[i].Initialize(c[i], size[i], 8f + i * .5f, 731 + i * 211); }
            // Duel.Initialize runs only after all three islands exist. The camera then snaps to
            // its first pose instead of easing in from the origin.
            Duel = gameObject.AddComponent<MM2IslandsDuel>(); Duel.Initialize(this); SetFocus(0); UpdateCamera(true);
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-proof") >= 0) gameObject.AddComponent<MM2IslandsProof>();
        }

        public void ResetActors()
        {
            for (int i = 0; i < 2; i++)
            {
                // Destroy takes effect only at the end of the frame, so the old objects are hidden
                // first and vanish at once.
                if (CarrierObjects[i]) { CarrierObjects[i].SetActive(false); Destroy(CarrierObjects[i]); }
                if (launchers[i]) { launchers[i].gameObject.SetActive(false); Destroy(launchers[i].gameObject); }
                // Player 0 stands on the near island and player 1 on the far one. Each stands at
                // its island's center, raised to that island's surface height.
                MM2Island island = Islands[i == 0 ? 0 : 2];
                Vector3 p = island.Center; p.y = island.SurfaceY(p.x, p.z);
                CarrierObjects[i] = MakeCarrier(i == 0 ? CarrierKind.Post : CarrierKind.Cargo, p, i == 0);
                launchers[i] = MakeLauncher();
            }
        }

        private GameObject MakeCarrier(CarrierKind kind, Vector3 position, bool faceRight)
        {
            // The root faces +Z for player 0 and is turned 180 degrees for player 1. The visual
            // gets its own extra yaw of 152 or 28 degrees.
            var body = new GameObject(kind.ToString()); body.transform.position = position; body.transform.rotation = Quaternion.Euler(0f, faceRight ? 0f : 180f, 0f);
            var prefab = Resources.Load<GameObject>("Carriers/" + kind + "/model");
            if (!prefab) throw new InvalidOperationException("Missing Moonmail 2 carrier " + kind);
            var visual = UnityEngine.Object.Instantiate(prefab, body.transform); visual.name = "Carrier visual";
            visual.transform.localRotation = Quaternion.Euler(0f, faceRight ? 152f : 28f, 0f) * visual.transform.localRotation;
            var renderers = visual.GetComponentsInChildren<Renderer>(); var bounds = renderers[0].bounds; foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            // Scales the model so its height becomes 3.7 for Cargo or 2.85 otherwise. For example,
            // a 1.9-tall Post model is scaled by 1.5. The .01 floor stops a flat model from
            // dividing by zero.
            visual.transform.localScale *= (kind == CarrierKind.Cargo ? 3.7f : 2.85f) / Mathf.Max(.01f, bounds.size.y);
            // Bounds are measured again because scaling changed them. The visual then shifts so
            // its footprint is centred on the position and its lowest point rests on it.
            bounds = renderers[0].bounds; foreach (var r in renderers) bounds.Encapsulate(r.bounds); visual.transform.position += new Vector3(position.x - bounds.center.x, position.y - bounds.min.y, position.z - bounds.center.z);
            var material = Resources.Load<Material>("Carriers/" + kind + "/Surface");
            // Every material slot of every renderer is replaced by the kind's shared Surface
            // material.
            foreach (var r in renderers) { r.shadowCastingMode = ShadowCastingMode.On; r.receiveShadows = true; var shared = r.sharedMaterials; for (int k = 0; k < shared.Length; k++) shared[k] = material; r.sharedMaterials = shared; }
            body.AddComponent<MM2CarrierMotion>().Initialize(kind, visual, null, null);
            return body;
        }
        private Transform MakeLauncher()
        {
            // The pieces sit along local +Z, ending at the bore disk at 0.89, with a brass ball at
            // the pivot. LookRotation in AimLaunchers points that axis along the aim.
            var t = new GameObject("Articulated island parcel launcher").transform;
            Piece(t, PrimitiveType.Cylinder, new Vector3(0f, 0f, .38f), new Vector3(.27f, .47f, .27f), Quaternion.Euler(90f, 0f, 0f), enamel);
            Piece(t, PrimitiveType.Cylinder, new Vector3(0f, 0f, .81f), new Vector3(.32f, .07f, .32f), Quaternion.Euler(90f, 0f, 0f), brass);
            Piece(t, PrimitiveType.Cylinder, new Vector3(0f, 0f, .89f), new Vector3(.23f, .015f, .23f), Quaternion.Euler(90f, 0f, 0f), bore);
            Piece(t, PrimitiveType.Sphere, Vector3.zero, new Vector3(.4f, .4f, .4f), Quaternion.identity, brass);
            return t;
        }
        private static void Piece(Transform parent, PrimitiveType type, Vector3 p, Vector3 s, Quaternion r, Material m)
        { var g = GameObject.CreatePrimitive(type); UnityEngine.Object.Destroy(g.GetComponent<Collider>()); g.transform.SetParent(parent, false); g.transform.localPosition = p; g.transform.localScale = s; g.transform.localRotation = r; g.GetComponent<Renderer>().sharedMaterial = m; }
        private static Material Surface(string name, Color color, float metal, float smooth) { var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name }; m.SetColor("_BaseColor", color); m.SetFloat("_Metallic", metal); m.SetFloat("_Smoothness", smooth); return m; }

        public void AimLaunchers(Vector3 direction, int activePlayer)
        {
            // Near-zero aims (length under about 0.03) are ignored, which keeps the previous pose
            // and avoids normalizing a zero vector.
            if (direction.sqrMagnitude < .001f) return;
            for (int i = 0; i < 2; i++) if (launchers[i] && CarrierObjects[i])
            {
                // Only the active player's launcher follows the given direction. The other one
                // points straight at its opponent.
                var d = i == activePlayer ? direction.normalized : (CarrierObjects[1 - i].transform.position - CarrierObjects[i].transform.position).normalized;
                launchers[i].position = CarrierObjects[i].transform.position + Vector3.up * 1.35f + d * .76f; launchers[i].rotation = Quaternion.LookRotation(d, Vector3.up);
            }
        }
        /// <summary>
        /// Modes are 0 overview, 1 behind the attacker and 2 on the defender. Out-of-range input is
        /// clamped, so SetFocus(5) gives mode 2.
        /// </summary>
        public void SetFocus(int mode) { FocusMode = Mathf.Clamp(mode, 0, 2); }
        public void SnapCamera() { UpdateCamera(true); }
        public void NotifyLaunch(Vector3 position) { if (sound && launchSound) sound.PlayOneShot(launchSound, .30f); }
        public void NotifyImpact(Vector3 position) { lastImpact = position; shakeAge = 0f; if (sound && impactSound) sound.PlayOneShot(impactSound, .35f); }
        /// <summary>
        /// Returns the highest surface among the islands at that spot. Islands must already exist,
        /// so this works only after Start.
        /// </summary>
        public float SurfaceAt(float x, float z) { float y = float.NegativeInfinity; foreach (var i in Islands) y = Mathf.Max(y, i.SurfaceY(x, z)); return y; }

        private void LateUpdate()
        {
            if (!SceneCamera || Duel == null) return;
            // Q and E orbit at 24 degrees per second, clamped to ±28 degrees.
            if (Input.GetKey(KeyCode.Q)) orbit -= Time.deltaTime * 24f; if (Input.GetKey(KeyCode.E)) orbit += Time.deltaTime * 24f; orbit = Mathf.Clamp(orbit, -28f, 28f);
            // shakeAge uses unscaled time, so shake and impact framing still time out while the
            // game's time scale is zero.
            UpdateCamera(false); shakeAge += Time.unscaledDeltaTime;
        }
        private void UpdateCamera(bool snap)
        {
            Vector3 target = boardCenter, position = boardCenter + Quaternion.Euler(0f, orbit, 0f) * new Vector3(16f, 23f, -53f); float fov = 32f;
            if (Duel != null && CarrierObjects[0] && CarrierObjects[1])
            {
                var attacker = CarrierObjects[Duel.ActivePlayer].transform.position; var defender = CarrierObjects[1 - Duel.ActivePlayer].transform.position;
                if (FocusMode == 1)
                {
                    // side is the horizontal perpendicular to the attack line. The camera sits 22
                    // units behind the attacker, 12 to the side and 16 up, looking at a point 35%
                    // of the way toward the defender.
                    var attacking = defender - attacker; attacking.y = 0f; attacking.Normalize(); var side = Vector3.Cross(Vector3.up, attacking);
                    target = Vector3.Lerp(attacker, defender, .35f) + Vector3.up * 1.5f; position = attacker - attacking * 22f + side * 12f + Vector3.up * 16f; fov = 46f;
                }
                else if (FocusMode == 2)
                {
                    target = defender + Vector3.up * .5f; position = target + Quaternion.Euler(0f, orbit, 0f) * new Vector3(8f, 12f, -24f); fov = 38f;
                }
                // While a shot flies, and for 1.1 seconds after an impact, this wide framing
                // overrides any focus mode.
                if (Duel.IsFlying || shakeAge < 1.1f)
                {
                    Vector3 focus = Duel.IsFlying ? Duel.ShotPosition : lastImpact; Bounds bounds = new Bounds(boardCenter, new Vector3(47f, 20f, 44f)); bounds.Encapsulate(focus + Vector3.up * 2f); bounds.Encapsulate(focus - Vector3.up * 2f);
                    target = bounds.center + Vector3.up * 1.5f;
                    Vector3 diagonal = (Quaternion.Euler(0f, orbit, 0f) * new Vector3(16f, 23f, -53f)).normalized;
                    // With the focus inside the base box, the extents are (23.5, 10, 22), length
                    // about 33.7. Times 1.65 that is about 55.6, so the 60 floor applies. Only a
                    // focus outside the box pulls the camera farther back.
                    float distance = Mathf.Max(60f, bounds.extents.magnitude * 1.65f);
                    position = target + diagonal * distance;
                    fov = 42f;
                }
            }
            if (Islands != null) for (int hop = 0; hop < 4; hop++)
                {
                    bool clipped = false;
                    // Hits within 1 unit of the target are ignored, so a target resting on an
                    // island surface does not count as blocking.
                    foreach (var island in Islands) if (island.SegmentHit(target, position, out Vector3 hit) && Vector3.Distance(hit, target) > 1f) { clipped = true; break; }
                    if (!clipped) break;
                    // Each blocked try lifts the camera 5 units, up to 20 units over four tries.
                    // The last lift is not rechecked.
                    position += Vector3.up * 5f;
                }
            // At 60 fps the blend is 1 - e^-0.1, about 9.5% of the way per frame, independent of
            // frame rate. A snap uses 1.
            var rotation = Quaternion.LookRotation(target - position, Vector3.up); float amount = snap ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f);
            SceneCamera.transform.position = Vector3.Lerp(SceneCamera.transform.position, position, amount);
            SceneCamera.transform.rotation = Quaternion.Slerp(SceneCamera.transform.rotation, rotation, amount); SceneCamera.fieldOfView = Mathf.Lerp(SceneCamera.fieldOfView, fov, amount);
            // A vertical wobble of up to 0.09 units oscillates and fades linearly to zero over
            // 0.35 s. It is added after smoothing, so it never builds up in the eased position.
            if (shakeAge < .35f && !snap) SceneCamera.transform.position += SceneCamera.transform.up * (Mathf.Sin(shakeAge * 72f) * .09f * (1f - shakeAge / .35f));
            UpdateBackdrop();
        }
        public void UpdateBackdrop()
        {
            if (!backdrop || !SceneCamera) return;
            backdrop.position = SceneCamera.transform.position + SceneCamera.transform.forward * 160f; backdrop.rotation = SceneCamera.transform.rotation;
            // At the default 32° field of view, tan 16° is about 0.287. That gives 91.8 at 160
            // units, times 16/9 is 163.1, and the 4% margin makes 169.6. The height is then 95.4.
            float width = 2f * 160f * Mathf.Tan(SceneCamera.fieldOfView * Mathf.Deg2Rad * .5f) * Mathf.Max(SceneCamera.aspect, 16f / 9f) * 1.04f;
            backdrop.localScale = new Vector3(width, width * 9f / 16f, 1f);
        }
        private void Background()
        {
            var plane = GameObject.CreatePrimitive(PrimitiveType.Quad); plane.name = "Distant spaceport image plate"; UnityEngine.Object.Destroy(plane.GetComponent<Collider>()); backdrop = plane.transform;
            // The unlit plate casts no shadow and has its collider removed, so it shows only as a
            // painted background.
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")); material.SetTexture("_BaseMap", Resources.Load<Texture2D>("Spaceport")); material.SetColor("_BaseColor", new Color(.79f, .85f, .88f)); plane.GetComponent<Renderer>().sharedMaterial = material; plane.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
        }
        private void Lighting()
        {
            RenderSettings.ambientMode = AmbientMode.Trilight; RenderSettings.ambientSkyColor = new Color(.49f, .67f, .75f); RenderSettings.ambientEquatorColor = new Color(.44f, .49f, .46f); RenderSettings.ambientGroundColor = new Color(.27f, .20f, .15f); RenderSettings.ambientIntensity = 1f; RenderSettings.fog = false;
            // The warm key light casts soft shadows. The cool fill from the opposite side only
            // brightens.
            var sun = new GameObject("Warm island daylight").AddComponent<Light>(); sun.type = LightType.Directional; sun.color = new Color(1f, .88f, .72f); sun.intensity = 1.15f; sun.transform.rotation = Quaternion.Euler(46f, -34f, 0f); sun.shadows = LightShadows.Soft; sun.shadowBias = .025f; sun.shadowNormalBias = .10f;
            var fill = new GameObject("Cool sky fill").AddComponent<Light>(); fill.type = LightType.Directional; fill.color = new Color(.58f, .79f, 1f); fill.intensity = .30f; fill.transform.rotation = Quaternion.Euler(30f, 150f, 0f);
            var volume = new GameObject("Island daylight finish").AddComponent<Volume>(); volume.isGlobal = true; volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // The profile is created in memory. Components added with false start with overrides
            // off, so only the settings overridden here apply.
            var bloom = volume.profile.Add<Bloom>(false); bloom.intensity.Override(.14f); bloom.threshold.Override(1.30f); var grade = volume.profile.Add<ColorAdjustments>(false); grade.contrast.Override(3f); grade.saturation.Override(2f);
        }
        private void CreateSounds()
        {
            // spatialBlend 0 plays the clips as 2D sound, at the same volume wherever the listener
            // is.
            sound = gameObject.AddComponent<AudioSource>(); sound.spatialBlend = 0; sound.playOnAwake = false;
            launchSound = Tone("Island postal launch", .24f, false); impactSound = Tone("Island rock impact", .48f, true);
        }
        private static AudioClip Tone(string name, float seconds, bool impact)
        { int n = (int)(44100 * seconds); var data = new float[n]; var r = new System.Random(72); for (int i = 0; i < n; i++) { float t = i / 44100f, u = t / seconds, envelope = Mathf.Sin(Mathf.PI * .5f * Mathf.Min(1f, u * 9f)) * Mathf.Exp(-u * 4f); data[i] = impact ? (float)(r.NextDouble() * 2 - 1) * Mathf.Exp(-u * 8f) * .55f + Mathf.Sin(t * 280f) * Mathf.Exp(-u * 9f) * .25f : Mathf.Sin(2 * Mathf.PI * (350 * t + 140 * t * t)) * envelope * .45f; } var clip = AudioClip.Create(name, n, 1, 44100, false); clip.SetData(data, 0); return clip; }
    }
}
