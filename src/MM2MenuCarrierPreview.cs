/*
 * Builds a hidden rig far below the scene on a spare layer, clones a carrier prefab onto a
 * turntable inside it, and renders that clone through its own URP camera into a RenderTexture,
 * which Draw paints into an IMGUI rect. Show loads, strips, rescales and grounds the clone and
 * then frames the camera, Tick turns the turntable, and Draw handles drag input and keeps the
 * texture sized to the rect. The clone's renderers, the platform and the rig's lights stay
 * disabled except between BeginPreviewRender and EndPreviewRender, which also swap the scene's
 * ambient settings and lights out and back in. In play mode the render-pipeline callbacks make
 * those calls around the preview camera; outside play mode nothing subscribes them, so they must
 * be called directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    // Interactive turntable preview of a carrier model for menus.
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class MM2MenuCarrierPreview : MonoBehaviour
    {
        /// <summary>
        /// FrameFill is both the fraction of the view the subject fills and the deck-to-rim radius
        /// ratio in BuildPlatformMesh.
        /// </summary>
        public const float FieldOfView = 22f, CameraPitch = 7f, FrameFill = .86f;
        /// <summary>
        /// Dragging turns the model by DragDegreesPerPoint for each GUI point of horizontal
        /// movement; auto-spin starts to ramp back after ResumeDelay seconds without input.
        /// </summary>
        public const float AutoSpinDegreesPerSecond = 11f, DragDegreesPerPoint = .42f, ResumeDelay = 1.6f;
        /// <summary>
        /// Render-target limits used by TargetSize: no side over 2048, at most 3,145,728 pixels,
        /// and both sides rounded down to multiples of 32.
        /// </summary>
        public const int MaxSide = 2048, MaxPixels = 3 * 1024 * 1024, SizeStep = 32;
        /// <summary>
        /// Dimensions of the unit platform mesh; BuildPlatform then scales it by the platform
        /// radius in x and z and by the carrier height in y.
        /// </summary>
        public const float PlatformRadius = 1f, PlatformHeight = 0.085f;
        /// <summary>
        /// The rig, turntable and platform all sit here, far from ordinary scene content; Frame
        /// aims the camera at this point.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(0f, -10000f, 0f);

        /// <summary>
        /// Alpha zero so the texture composites over whatever the menu draws behind it.
        /// </summary>
        public static readonly Color ClearColor = new Color(0f, 0f, 0f, 0f);
        public static readonly Color DeckColor = new Color(0.075f, 0.205f, 0.215f, 1f);
        public static readonly Color RimColor = new Color(0.930f, 0.430f, 0.160f, 1f);
        public static readonly Color KeyColor = new Color(1f, 0.87f, 0.70f), FillColor = new Color(0.56f, 0.80f, 1f);
        public static readonly Color RimLightColor = new Color(1f, 0.93f, 0.80f);

        public Texture PreviewTexture { get { return target; } }
        /// <summary>
        /// Set only by Show; checked there to skip reloading when the same kind is shown again.
        /// </summary>
        public CarrierKind Kind { get; private set; }
        public bool Showing { get { return clone != null; } }
        public bool Initialized { get { return rig != null; } }
        public int Layer { get { return layer; } }
        public Camera PreviewCamera { get { return previewCamera; } }
        public GameObject Clone { get { return clone; } }
        public Bounds ModelBounds { get { return modelBounds; } }
        public float Yaw { get { return yaw; } }
        /// <summary>
        /// Read by BuildPlatform and Frame, so a change takes effect at the next Show or reframe.
        /// </summary>
        public bool ShowPlatform = true;

        /// <summary>
        /// rig is the root that owns the turntable, camera, lights and platform; the clone sits
        /// under the turntable, so only the clone spins.
        /// </summary>
        GameObject rig, turntable, clone, platform;
        Renderer[] cloneRenderers = new Renderer[0];
        Camera previewCamera;
        Light key, fill, rimLight;
        Light[] ownLights;
        RenderTexture target;
        Material deckMaterial, rimMaterial;
        Mesh platformMesh;
        Renderer platformRenderer;
        /// <summary>
        /// -1 until Initialize picks a free layer; Child and AddLight assign this value, so they
        /// must run after it is set.
        /// </summary>
        int layer = -1;
        /// <summary>
        /// inPreviewRender pairs BeginPreviewRender with EndPreviewRender so a repeated call does
        /// nothing; subscribed prevents adding the render callbacks twice.
        /// </summary>
        bool inPreviewRender, dragging, subscribed;
        /// <summary>
        /// Scene ambient values saved by BeginPreviewRender and put back by EndPreviewRender.
        /// </summary>
        SphericalHarmonicsL2 sceneAmbientProbe;
        float sceneAmbientIntensity, sceneReflectionIntensity;
        Light[] sceneLights = new Light[0];
        /// <summary>
        /// Parallel to sceneLights: true where BeginPreviewRender switched that light off, so only
        /// those lights are switched back on.
        /// </summary>
        bool[] sceneLightState = new bool[0];
        int dragControl, requestedWidth, requestedHeight;
        /// <summary>
        /// idle starting at ResumeDelay and spinBlend at 1 means a freshly shown model spins at
        /// full speed at once.
        /// </summary>
        float idle = ResumeDelay, spinBlend = 1f, yaw, aspect = 1f;
        Bounds modelBounds;
        /// <summary>
        /// carrierHeight is the height the clone is scaled to; orbitRadius is the largest
        /// horizontal distance of any clone vertex from the turntable axis.
        /// </summary>
        float carrierHeight = 1f, orbitRadius;

        public void Initialize()
        {
            // Safe to call repeatedly; a built rig is reused.
            if (rig != null) return;
            layer = FindUnusedLayer();
            if (layer < 0) throw new InvalidOperationException("MM2 preview: no unused layer; production layers are not changed");
            // HideAndDontSave keeps the rig out of the hierarchy and out of saved scenes, so
            // Dispose must destroy it explicitly.
            rig = new GameObject("MM2 menu carrier preview rig") { hideFlags = HideFlags.HideAndDontSave };
            rig.layer = layer;
            rig.transform.position = Origin;
            turntable = Child("Turntable", rig.transform);
            var cam = Child("Preview camera", rig.transform);
            previewCamera = cam.AddComponent<Camera>();
            previewCamera.tag = "Untagged";
            // Stays off until Show has a clone for it to render.
            previewCamera.enabled = false;
            // Sees only the spare layer, so nothing from the scene leaks into the preview.
            previewCamera.cullingMask = 1 << layer;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = ClearColor;
            previewCamera.fieldOfView = FieldOfView;
            previewCamera.nearClipPlane = 0.05f;
            previewCamera.farClipPlane = 80f;
            // A low depth renders this camera before the usual scene cameras.
            previewCamera.depth = -100f;
            previewCamera.useOcclusionCulling = false;
            previewCamera.allowHDR = false;
            previewCamera.allowMSAA = true;
            var data = previewCamera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.renderShadows = false;
            data.requiresDepthTexture = false;
            data.requiresColorTexture = false;
            data.antialiasing = AntialiasingMode.None;
            // An empty volume mask keeps scene post-processing volumes from affecting the preview.
            data.volumeLayerMask = 0;
            data.renderType = CameraRenderType.Base;

            // Lights start disabled and are enabled only during the preview render; Frame later
            // overwrites these placements.
            key = AddLight("Warm key", LightType.Directional, KeyColor, 1.25f, Quaternion.Euler(32f, 38f, 0f), Vector3.zero);
            fill = AddLight("Cool fill", LightType.Point, FillColor, 9f, Quaternion.identity, new Vector3(3.2f, 1.6f, 2.6f));
            rimLight = AddLight("Warm rim", LightType.Point, RimLightColor, 12f, Quaternion.identity, new Vector3(-1.4f, 3f, -3.2f));
            ownLights = new[] { key, fill, rimLight };
            // Render callbacks are hooked only in play mode; OnEnable repeats this after a
            // disable.
            if (Application.isPlaying) Subscribe();
        }

        public void Show(CarrierKind kind)
        {
            Initialize();
            // Showing the same kind again just re-enables the camera instead of reloading the
            // model.
            if (clone != null && Kind == kind) { previewCamera.enabled = true; return; }
            ClearClone();
            Kind = kind;
            var dir = "Carriers/" + kind;
            // Models load from Resources under Carriers/<kind>/model; a missing prefab throws
            // rather than showing nothing.
            var prefab = Resources.Load<GameObject>(dir + "/model");
            if (prefab == null) throw new InvalidOperationException("MM2 preview: missing real carrier model " + kind);
            // Optional; when present it replaces every material slot on every clone renderer.
            var surface = Resources.Load<Material>(dir + "/Surface");
            var holder = Child("Clone holder", turntable.transform);
            // Instantiating under an inactive holder keeps the clone's scripts from waking up
            // before Strip removes them.
            holder.SetActive(false);
            clone = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            clone.name = "Preview " + kind;
            Strip(clone);
            cloneRenderers = clone.GetComponentsInChildren<Renderer>(true);
            // At least one renderer is required, because Encapsulate reads the first element.
            if (cloneRenderers.Length == 0) throw new InvalidOperationException("MM2 preview: carrier has no mesh " + kind);
            foreach (var r in cloneRenderers)
            {
                r.gameObject.layer = layer;
                // Shadows, probes and occlusion are switched off, since the preview uses only its
                // own lights.
                r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; r.lightProbeUsage = LightProbeUsage.Off;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off; r.allowOcclusionWhenDynamic = false;
                if (surface)
                {
                    var materials = r.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++) materials[i] = surface;
                    r.sharedMaterials = materials;
                }
            }
            // Renderers were moved above; this also moves the objects that carry no renderer onto
            // the preview layer.
            SetLayer(clone.transform, layer);
            // The clone now hangs straight off the turntable, and the empty holder is destroyed.
            clone.transform.SetParent(turntable.transform, false);
            DestroyOwned(holder);
            var authoredRotation = prefab.transform.localRotation;
            clone.SetActive(true);
            // The roster's yaw for this kind is applied on top of the prefab's authored rotation,
            // and the turntable is reset so that yaw starts from a known pose.
            clone.transform.localRotation = Quaternion.Euler(0f, MM2Roster.Yaw(kind, true), 0f) * authoredRotation;
            turntable.transform.localRotation = Quaternion.identity;
            carrierHeight = MM2Roster.Height(kind);
            var before = Encapsulate(cloneRenderers);
            // Scales so the bounds height equals carrierHeight: measured 4 units tall with
            // carrierHeight 2 gives half the prefab scale. The .01 floor guards against a flat
            // model.
            clone.transform.localScale = prefab.transform.localScale * (carrierHeight / Mathf.Max(.01f, before.size.y));
            // Bounds are measured again because the scale change moved them.
            before = Encapsulate(cloneRenderers);
            var turntablePos = turntable.transform.position;
            // Centres the bounds on the turntable axis in x and z and puts their lowest point on
            // the turntable's height, so the model stands on the deck.
            clone.transform.position += new Vector3(turntablePos.x - before.center.x, turntablePos.y - before.min.y, turntablePos.z - before.center.z);
            // LocalBounds converts only the centre into turntable space; the turntable was just
            // reset to identity, so the world-aligned size still matches.
            modelBounds = LocalBounds(cloneRenderers, turntable.transform);
            orbitRadius = MeshOrbitRadius(cloneRenderers, turntable.transform);
            // Hidden from every camera until BeginPreviewRender turns them on for the preview
            // pass.
            foreach (var r in cloneRenderers) r.enabled = false;
            BuildPlatform();
            yaw = 0f; idle = ResumeDelay; spinBlend = 1f; dragging = false;
            // Scene lights are collected afresh on each Show, so lights added since the last Show
            // are covered.
            CacheSceneLights();
            Frame();
            // Uses at least 512 per side until Draw reports the real rect size; this has to follow
            // the clone assignment because EnsureTarget returns early without a clone.
            EnsureTarget(Mathf.Max(requestedWidth, 512), Mathf.Max(requestedHeight, 512));
            previewCamera.enabled = true;
        }

        public void Hide()
        {
            // ClearClone ends any open preview render first, so scene lights and ambient are
            // restored before the clone goes.
            ClearClone();
            if (previewCamera) { previewCamera.enabled = false; previewCamera.targetTexture = null; }
            ReleaseTarget();
            // Releases the GUI's hot control only if this preview's drag still holds it.
            if (dragging && GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
            dragging = false;
            sceneLights = new Light[0];
            sceneLightState = new bool[0];
        }

        public void Dispose()
        {
            // Unsubscribes first so no callback reaches half-destroyed objects.
            Unsubscribe(); Hide();
            if (platformMesh) DestroyOwned(platformMesh);
            if (deckMaterial) DestroyOwned(deckMaterial);
            if (rimMaterial) DestroyOwned(rimMaterial);
            if (rig) DestroyOwned(rig);
            // Clearing rig makes Initialized false again, so a later Show builds a new rig.
            rig = turntable = platform = null; previewCamera = null;
            key = fill = rimLight = null; ownLights = null;
            platformMesh = null; deckMaterial = rimMaterial = null; platformRenderer = null;
        }

        public void Draw(Rect rect)
        {
            // Nothing to draw or interact with without a clone or with a rect smaller than 2
            // points.
            if (clone == null || rect.width < 2f || rect.height < 2f) return;
            Event e = Event.current;
            int control = GUIUtility.GetControlID(FocusType.Passive, rect);
            if (e == null) return;
            switch (e.GetTypeForControl(control))
            {
                case EventType.MouseDown:
                    // Only a left-button press inside the rect starts a drag; idle is reset so
                    // Tick stops adding spin.
                    if (e.button != 0 || !rect.Contains(e.mousePosition)) break;
                    GUIUtility.hotControl = control; dragControl = control; dragging = true; idle = 0f; e.Use(); break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != control) break;
                    // A 10-point drag turns the model 4.2 degrees; spinBlend drops to 0 so
                    // auto-spin eases back in after release instead of jumping to full speed.
                    yaw += e.delta.x * DragDegreesPerPoint; idle = 0f; spinBlend = 0f; e.Use(); break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != control) break;
                    GUIUtility.hotControl = 0; dragging = false; e.Use(); break;
                case EventType.Repaint:
                    // The GUI matrix's x scale turns points into pixels: a 400×300 rect at scale 2
                    // requests 800×600. A zero scale falls back to 1.
                    float guiScale = Mathf.Abs(GUI.matrix.m00); if (guiScale <= 0f) guiScale = 1f;
                    requestedWidth = Mathf.RoundToInt(rect.width * guiScale);
                    requestedHeight = Mathf.RoundToInt(rect.height * guiScale);
                    EnsureTarget(requestedWidth, requestedHeight);
                    float viewAspect = rect.width / rect.height;
                    // Reframes only when the aspect ratio changes by more than .001.
                    if (Mathf.Abs(viewAspect - aspect) > .001f) { aspect = viewAspect; Frame(); }
                    if (target) GUI.DrawTexture(rect, target, ScaleMode.StretchToFill);
                    break;
            }
        }

        public void Tick(float dt)
        {
            if (clone == null) return;
            // While dragging, yaw comes only from Draw and idle stays where the drag left it.
            if (!dragging) {
                idle += dt;
                // spinBlend climbs back to 1 at 1/1.2 per second once idle passes ResumeDelay, so
                // the ramp lasts 1.2 seconds.
                if (idle >= ResumeDelay) spinBlend = Mathf.MoveTowards(spinBlend, 1f, dt / 1.2f);
                // Smoothstep easing: spinBlend 0.25 gives 0.15625 and 0.5 gives 0.5, so speed
                // rises slowly and then levels off.
                float ease = spinBlend * spinBlend * (3f - 2f * spinBlend);
                yaw += AutoSpinDegreesPerSecond * ease * dt;
            }
            // Wraps yaw into 0–360 so it never grows without bound.
            yaw = Mathf.Repeat(yaw, 360f);
            turntable.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }
        public void SetViewAspect(float value)
        {
            // Clamped to 0.2–5 before reframing.
            value = Mathf.Clamp(value, 0.2f, 5f);
            if (Mathf.Abs(value - aspect) > .001f || previewCamera != null) { aspect = value; Frame(); }
        }
        /// <summary>
        /// Wraps the angle (-30 becomes 330) and rotates the turntable right away instead of
        /// waiting for Tick.
        /// </summary>
        public void SetYaw(float degrees) { yaw = Mathf.Repeat(degrees, 360f); if (turntable) turntable.transform.localRotation = Quaternion.Euler(0f, yaw, 0f); }

        /// <summary>
        /// Unscaled time keeps the turntable spinning when the game's time scale is zero.
        /// </summary>
        void Update() { Tick(Time.unscaledDeltaTime); }
        void OnEnable() { if (rig != null && Application.isPlaying) Subscribe(); }

        void OnDisable()
        {
            // Closing an open preview render here restores the scene's lights and ambient if the
            // component is disabled mid-frame.
            Unsubscribe(); EndPreviewRender(); if (previewCamera) previewCamera.enabled = false;
        }

        void OnDestroy() { Dispose(); }

        /// <summary>
        /// Clamps a requested size to the limits while keeping its proportions. 800×600 becomes
        /// 800×576; 3000×2000 is scaled by 2048/3000 to 2048×1344; 10×10 becomes 32×32.
        /// </summary>
        public static Vector2Int TargetSize(int width, int height)
        {
            width = Mathf.Max(SizeStep, width); height = Mathf.Max(SizeStep, height);
            float scale = Mathf.Min(1f, MaxSide / (float)Mathf.Max(width, height));
            scale = Mathf.Min(scale, Mathf.Sqrt(MaxPixels / ((float)width * height)));
            int w = Mathf.Max(SizeStep, Mathf.FloorToInt(width * scale / SizeStep) * SizeStep);
            int h = Mathf.Max(SizeStep, Mathf.FloorToInt(height * scale / SizeStep) * SizeStep);
            return new Vector2Int(w, h);
        }

        // 4x MSAA up to ~2 megapixels, 2x above.
        public static int MsaaFor(Vector2Int size) { return size.x * size.y <= 1920000 ? 4 : 2; }

        /// <summary>
        /// byHeight is the distance at which the height fills the fill fraction of the vertical
        /// half-angle, plus radius for the near side of the orbit. byWidth is radius divided by the
        /// sine of the fill-scaled horizontal half-angle, which keeps a circle of that radius
        /// inside the view. With fov 22, fill .86, height 2, radius 1 and aspect 1, these give
        /// about 6.98 and 6.06, so 6.98 is returned.
        /// </summary>
        public static float FitDistance(float radius, float height, float aspect, float fov, float fill)
        {
            float f = fov * .5f * Mathf.Deg2Rad;
            float byHeight = height * .5f / (Mathf.Tan(f) * fill) + radius;
            float horizontal = Mathf.Tan(Mathf.Atan(Mathf.Tan(f) * Mathf.Max(.1f, aspect))) * fill;
            float byWidth = radius * Mathf.Sqrt(1f + 1f / (horizontal * horizontal));
            return Mathf.Max(byHeight, byWidth);
        }

        // Two submeshes: a flat deck disc at y=0 with its normal up, and a raised rim with an outer skirt
        // and inner wall. Segments clamped.
        public static Mesh BuildPlatformMesh(float radius, float height, int segments)
        {
            // Segment count is kept between 12 and 256.
            segments = Mathf.Clamp(segments, 12, 256);
            // The deck reaches inner = 86% of the radius; the rim top is raised by 35% of the
            // height and the skirt drops the rest below zero.
            float inner = radius * FrameFill, step = height * .35f;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t0 = new List<int>(); var t1 = new List<int>();
            // Vertex 0 is the deck centre that every deck triangle fans from.
            v.Add(new Vector3(0f,0f,0f)); n.Add(Vector3.up);
            // The loop runs segments+1 times, so the last ring duplicates the first and closes the
            // seam; 12 segments make 1 + 13×7 = 92 vertices.
            for (int i = 0; i <= segments; i++)
            {
                float a = i / (float)segments * Mathf.PI * 2f; var o = new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a));
                // Each ring adds seven vertices from b: deck edge, rim top inner and outer with up
                // normals, then outer top and bottom with outward normals, then inner bottom and
                // top with inward normals.
                int b = v.Count;
                v.Add(o * inner); n.Add(Vector3.up);
                v.Add(o * inner + Vector3.up * step); n.Add(Vector3.up);
                v.Add(o * radius + Vector3.up * step); n.Add(Vector3.up);
                v.Add(o * radius + Vector3.up * step); n.Add(o);
                v.Add(o * radius + Vector3.down * (height - step)); n.Add(o);
                v.Add(o * inner); n.Add(-o);
                v.Add(o * inner + Vector3.up * step); n.Add(-o);
                // p is the previous ring's start. Submesh 0 gets one deck triangle per segment;
                // submesh 1 gets quads for the rim top, the outer skirt and the inner wall.
                // Duplicated positions let each face keep its own normal.
                if (i != 0) { int p = b - 7; t0.Add(0); t0.Add(b); t0.Add(p); Quad(t1,p+1,b+1,b+2,p+2); Quad(t1,p+3,b+3,b+4,p+4); Quad(t1,p+5,b+5,b+6,p+6); }
            }
            var m = new Mesh { name = "MM2 preview platform" };
            // Submesh order matches the deck-then-rim material order in BuildPlatform.
            m.SetVertices(v); m.SetNormals(n); m.subMeshCount = 2; m.SetTriangles(t0, 0); m.SetTriangles(t1, 1);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Triangles are wound a, b, c; reversing the order flips which side faces out.
        /// </summary>
        static void Quad(List<int> t,int a,int b,int c,int d){ t.Add(a);t.Add(b);t.Add(c);t.Add(a);t.Add(c);t.Add(d); }

        public static int FindUnusedLayer()
        {
            // Searches downward from 31 and stops at 8, so layers 0–7 are never used; the first
            // layer with no name is returned.
            for (int i = 31; i >= 8; i--) if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            return -1;
        }

        // Removes every component except Transform, MeshFilter and mesh renderers. Components that others
        // depend on cannot go first, so behaviours are removed, then joints, then the rest, in passes until
        // nothing is left to remove.
        public static void Strip(GameObject root)
        {
            // At most four passes; a component that still cannot be destroyed after those is left
            // in place.
            for (int pass = 0; pass < 4; pass++) {
                bool any = false;
                // Components are fetched again each pass because the previous pass destroyed some
                // of them.
                var all = root.GetComponentsInChildren<Component>(true);
                foreach (var c in all) {
                    // Null entries and kept components are skipped.
                    if (c == null || Keep(c)) continue;
                    // Any removable component, even one left for a later pass, allows another
                    // pass.
                    any = true;
                    if (pass == 0 && !(c is Behaviour)) continue;
                    if (pass == 1 && !(c is Behaviour || c is Joint)) continue;
                    // Immediate destruction lets the next pass see the result at once.
                    UnityEngine.Object.DestroyImmediate(c);
                }
                if (!any) break;
            }
        }
        /// <summary>
        /// Only transforms and mesh rendering components survive Strip.
        /// </summary>
        public static bool Keep(Component c) { return c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer; }

        void Frame()
        {
            // Does nothing before Initialize has built the camera.
            if (previewCamera == null) return;
            float radius = PlatformRadiusFor();
            // With the platform shown, the horizontal extent is at least 92% of the platform
            // radius.
            float horizontal = Mathf.Max(orbitRadius, ShowPlatform ? radius * .92f : 0f);
            // The lowest point framed is just below the deck when the platform is shown, otherwise
            // the model's own bottom.
            float low = ShowPlatform ? -0.085f * carrierHeight : modelBounds.min.y;
            // The model's top is treated as at least .1, so a very flat model still gets some
            // framed height.
            float height = Mathf.Max(modelBounds.max.y, .1f) - low;
            // The camera looks down at CameraPitch, so twice the horizontal extent times
            // sin(pitch) is added to the height to cover the depth of the disc seen from above.
            float distance = FitDistance(horizontal, height + horizontal * Mathf.Sin(CameraPitch * Mathf.Deg2Rad) * 2f, aspect, FieldOfView, FrameFill);
            // The subject centre is halfway up the framed span on the turntable axis.
            var subject = Origin + Vector3.up * (low + height * .5f);
            var rotation = Quaternion.Euler(CameraPitch, 0f, 0f);
            // The camera is placed distance units back along its pitched forward direction,
            // looking at the subject.
            previewCamera.transform.SetPositionAndRotation(subject - rotation * Vector3.forward * distance, rotation);
            previewCamera.aspect = aspect;
            // The far plane follows the distance, with margin for the full width of the orbit.
            previewCamera.farClipPlane = distance + horizontal * 4f + 2f;
            key.transform.rotation = rotation * Quaternion.Euler(32f, 38f, 0f);
            // Light offsets and ranges grow with carrierHeight, but never shrink below their
            // unit-size values.
            float scale = Mathf.Max(1f, carrierHeight);
            fill.transform.position = subject + rotation * new Vector3(3.2f, .6f, -2.6f) * scale;
            rimLight.transform.position = subject + rotation * new Vector3(-1.4f, 2f, 3.2f) * scale;
            fill.range = rimLight.range = 12f * scale;
        }

        // Single source of the platform footprint for Frame and BuildPlatform; it scales with the carrier.
        float PlatformRadiusFor()
        {
            // Covers slightly less than the model's orbit, but never less than 36% of the carrier
            // height: orbitRadius 1 and height 2 give max(0.95, 0.72) = 0.95.
            return Mathf.Max(orbitRadius * 0.95f, carrierHeight * 0.36f);
        }

        // Horizontal radius about the turntable axis over the displayed vertices. Skinned renderers are baked first.
        static float MeshOrbitRadius(Renderer[] renderers, Transform pivot)
        {
            float r2 = 0f;
            var vertices = new List<Vector3>();
            foreach (var r in renderers) {
                Mesh mesh = null; bool owned = false;
                var skinned = r as SkinnedMeshRenderer;
                // Skinned renderers are baked into a temporary mesh to get their current pose;
                // that mesh is destroyed after use.
                if (skinned != null) { mesh = new Mesh(); skinned.BakeMesh(mesh); owned = true; }
                else { var f = r.GetComponent<MeshFilter>(); if (f) mesh = f.sharedMesh; }
                if (mesh == null) continue;
                // The vertex list is reused across renderers to avoid allocating one per mesh.
                mesh.GetVertices(vertices);
                // Maps mesh vertices into the pivot's space; only x and z count, so height does
                // not affect the radius.
                var m = pivot.worldToLocalMatrix * r.localToWorldMatrix;
                foreach (var v in vertices) { var p = m.MultiplyPoint3x4(v); r2 = Mathf.Max(r2, p.x * p.x + p.z * p.z); }
                if (owned) DestroyOwned(mesh);
            }
            // Floored at .01 so later framing never works with a zero radius.
            return Mathf.Max(.01f, Mathf.Sqrt(r2));
        }

        public static float HorizontalRadius(Bounds b)
        {
            // Uses the farthest corner from the y axis: x from -1 to 3 and z from -2 to 1 give
            // sqrt(13), about 3.61.
            float x = Mathf.Max(Mathf.Abs(b.min.x), Mathf.Abs(b.max.x));
            float z = Mathf.Max(Mathf.Abs(b.min.z), Mathf.Abs(b.max.z));
            return Mathf.Sqrt(x * x + z * z);
        }

        void BuildPlatform()
        {
            // With the platform off, an existing one is hidden and nothing is built.
            if (!ShowPlatform) { if (platform) platform.SetActive(false); return; }
            // Mesh and materials are built once per rig and reused, so their colours come from the
            // Surface of whichever kind was shown when the platform was first built.
            if (platform == null)
            {
                platformMesh = BuildPlatformMesh(PlatformRadius, PlatformHeight, 96);
                var surface = Resources.Load<Material>("Carriers/" + Kind + "/Surface");
                deckMaterial = Plain(surface, DeckColor, .35f, .55f);
                rimMaterial = Plain(surface, RimColor, .15f, .45f);
                // The platform is a child of the rig, not the turntable, so it does not spin.
                platform = Child("Platform", rig.transform);
                platform.transform.position = Origin;
                platform.AddComponent<MeshFilter>().sharedMesh = platformMesh;
                platformRenderer = platform.AddComponent<MeshRenderer>();
                platformRenderer.sharedMaterials = new[] { deckMaterial, rimMaterial };
                platformRenderer.shadowCastingMode = ShadowCastingMode.Off; platformRenderer.receiveShadows = false;
                platformRenderer.lightProbeUsage = LightProbeUsage.Off; platformRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Like the clone, it is drawn only between BeginPreviewRender and
                // EndPreviewRender.
                platformRenderer.enabled = false;
            }
            platform.SetActive(true);
            // Scales the unit mesh out to the platform radius and up with the carrier height.
            float radius = PlatformRadiusFor(); platform.transform.localScale = new Vector3(radius, carrierHeight, radius);
        }

        static Material Plain(Material template, Color color, float metallic, float smoothness)
        {
            // A copy of the carrier's surface material when one exists, otherwise a new URP Lit
            // material.
            var m = template ? new Material(template) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.name = "MM2 preview platform " + ColorUtility.ToHtmlStringRGB(color);
            m.hideFlags = HideFlags.HideAndDontSave;
            // Clears every texture slot and the matching keywords so the material shows only the
            // flat colour.
            foreach (var name in new[] { "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_SpecGlossMap" })
                if (m.HasProperty(name)) m.SetTexture(name, null);
            foreach (var keyword in new[] { "_NORMALMAP", "_METALLICSPECGLOSSMAP", "_OCCLUSIONMAP", "_EMISSION", "_SPECGLOSSMAP" }) m.DisableKeyword(keyword);
            // Both URP and legacy property names are set where the shader has them.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            return m;
        }

        Light AddLight(string name, LightType type, Color color, float intensity, Quaternion rotation, Vector3 offset)
        {
            var l = Child(name, rig.transform).AddComponent<Light>();
            // Lights only the preview layer, casts no shadows, and is forced to per-pixel
            // lighting.
            l.type = type; l.color = color; l.intensity = intensity; l.cullingMask = 1 << layer;
            l.shadows = LightShadows.None; l.renderMode = LightRenderMode.ForcePixel;
            l.transform.SetPositionAndRotation(Origin + offset, rotation);
            l.enabled = false; return l;
        }
        GameObject Child(string name, Transform parent)
        {
            // Every rig object is hidden, left out of saves, and placed on the preview layer.
            var o = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = layer };
            o.transform.SetParent(parent, false); return o;
        }

        void EnsureTarget(int width, int height)
        {
            // No target is created without a camera and a clone.
            if (previewCamera == null || clone == null) return;
            var s = TargetSize(width, height);
            // The existing texture is kept when the clamped size has not changed.
            if (target != null && target.width == s.x && target.height == s.y) return;
            ReleaseTarget();
            // 24-bit depth, sRGB colour, MSAA level chosen by MsaaFor, and no mipmaps.
            target = new RenderTexture(s.x, s.y, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "MM2 menu carrier preview",
                antiAliasing = MsaaFor(s),
                hideFlags = HideFlags.HideAndDontSave,
                useMipMap = false
            };
            target.Create();
            previewCamera.targetTexture = target;
        }
        void ReleaseTarget()
        {
            if (target == null) return;
            // The camera is detached before the texture is released so it never renders into a
            // freed target.
            if (previewCamera) previewCamera.targetTexture = null;
            target.Release(); DestroyOwned(target); target = null;
        }
        void ClearClone()
        {
            // Ends any open preview render first so scene state is restored before the clone is
            // destroyed; the platform is only hidden, and is reused.
            EndPreviewRender();
            if (clone) DestroyOwned(clone); clone = null; cloneRenderers = new Renderer[0];
            if (platform) platform.SetActive(false);
        }

        void CacheSceneLights()
        {
            // FindObjectsOfTypeAll also returns inactive lights and assets, so it is filtered; one
            // pass counts and a second fills the arrays.
            var all = Resources.FindObjectsOfTypeAll<Light>(); int count = 0;
            foreach (var l in all) if (IsSceneLight(l)) count++;
            sceneLights = new Light[count]; sceneLightState = new bool[count]; count = 0;
            foreach (var l in all) if (IsSceneLight(l)) sceneLights[count++] = l;
        }
        /// <summary>
        /// Excludes the rig's own lights, lights not in a loaded scene such as prefab assets, and
        /// lights hidden from the hierarchy.
        /// </summary>
        bool IsSceneLight(Light l) { return l != null && Array.IndexOf(ownLights, l) < 0 && l.gameObject.scene.IsValid() && (l.hideFlags & HideFlags.HideInHierarchy) == 0; }

        void Subscribe() { if (!subscribed) { RenderPipelineManager.beginCameraRendering += BeginCamera; RenderPipelineManager.endCameraRendering += EndCamera; subscribed = true; } }
        void Unsubscribe() { if (subscribed) { RenderPipelineManager.beginCameraRendering -= BeginCamera; RenderPipelineManager.endCameraRendering -= EndCamera; subscribed = false; } }
        /// <summary>
        /// Responds only to the preview camera, and only while a clone exists.
        /// </summary>
        void BeginCamera(ScriptableRenderContext context, Camera camera) { if (camera != previewCamera || clone == null) return; BeginPreviewRender(); }
        void EndCamera(ScriptableRenderContext context, Camera camera) { if (camera == previewCamera) EndPreviewRender(); }
        public void BeginPreviewRender()
        {
            // The current ambient probe and intensities are saved before being replaced.
            if (inPreviewRender) return; inPreviewRender = true;
            sceneAmbientProbe = RenderSettings.ambientProbe;
            sceneAmbientIntensity = RenderSettings.ambientIntensity;
            sceneReflectionIntensity = RenderSettings.reflectionIntensity;
            // A flat ambient colour replaces the scene's ambient lighting for the preview pass.
            var probe = new SphericalHarmonicsL2();
            probe.AddAmbientLight(new Color(.18f, .22f, .25f));
            RenderSettings.ambientProbe = probe;
            RenderSettings.ambientIntensity = .7f;
            RenderSettings.reflectionIntensity = .45f;
            // Turns off each enabled scene light and records which ones it turned off.
            for (int i = 0; i < sceneLights.Length; i++)
            {
                var light = sceneLights[i];
                sceneLightState[i] = light != null && light.enabled;
                if (sceneLightState[i]) light.enabled = false;
            }
            for (int i = 0; i < cloneRenderers.Length; i++) if (cloneRenderers[i]) cloneRenderers[i].enabled = true;
            if (platformRenderer && platform.activeSelf) platformRenderer.enabled = true;
            // Safe after Initialize, which always fills ownLights.
            for (int i = 0; i < ownLights.Length; i++) ownLights[i].enabled = true;
        }
        public void EndPreviewRender()
        {
            // A second call, or a call without a matching begin, does nothing.
            if (!inPreviewRender) return; inPreviewRender = false;
            RenderSettings.ambientProbe = sceneAmbientProbe;
            RenderSettings.ambientIntensity = sceneAmbientIntensity;
            RenderSettings.reflectionIntensity = sceneReflectionIntensity;
            if (ownLights != null) for (int i = 0; i < ownLights.Length; i++) if (ownLights[i]) ownLights[i].enabled = false;
            for (int i = 0; i < cloneRenderers.Length; i++) if (cloneRenderers[i]) cloneRenderers[i].enabled = false;
            if (platformRenderer) platformRenderer.enabled = false;
            // Turns back on only the lights that BeginPreviewRender turned off.
            for (int i = 0; i < sceneLights.Length; i++) if (sceneLightState[i] && sceneLights[i] != null) sceneLights[i].enabled = true;
        }

        static Bounds Encapsulate(Renderer[] renderers)
        {
            // The renderer array must hold at least one element; the result is in world space.
            var b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
            return b;
        }
        static Bounds LocalBounds(Renderer[] renderers, Transform space)
        {
            var b = Encapsulate(renderers);
            // Only the centre moves into the target space; the size keeps world-axis extents.
            return new Bounds(space.InverseTransformPoint(b.center), b.size);
        }
        static void SetLayer(Transform t, int layer) { t.gameObject.layer = layer; for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer); }
        /// <summary>
        /// Uses deferred Destroy in play mode and DestroyImmediate in edit mode, where deferred
        /// destruction is not available.
        /// </summary>
        static void DestroyOwned(UnityEngine.Object o) { if (o == null) return; if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o); }
    }
}
