// Stand-in for Unity's cameras, lights and drawing entry points (not Unity): only the members the game calls.
// Camera matrices and projections are real math; nothing is drawn. A screen frame is the clear colour of the
// deepest enabled camera that clears to a solid colour (black if none).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Camera turns its viewport and the target's size into pixelRect, gets aspect from pixelRect
    /// unless one was set, and builds the projection from aspect unless a custom matrix was set.
    /// Point and ray conversions chain the view matrix, the projection and pixelRect. Lights,
    /// render settings and GL only hold values. GraphicsHost lists enabled cameras and resets the
    /// static state between runs.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public sealed class Camera : Behaviour
    {
        float fov = 60f, near = 0.3f, far = 1000f, orthoSize = 5f;
        bool ortho;
        bool hasAspect; float aspectValue;
        bool hasProjection; Matrix4x4 customProjection;
        Rect viewport = new Rect(0f, 0f, 1f, 1f);

        public float fieldOfView { get { return fov; } set { fov = Mathf.Clamp(value, 1e-5f, 179f); } }
        public float nearClipPlane { get { return near; } set { near = value; } }
        public float farClipPlane { get { return far; } set { far = value; } }
        public bool orthographic { get { return ortho; } set { ortho = value; } }
        public float orthographicSize { get { return orthoSize; } set { orthoSize = value; } }
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        public Rect rect { get { return viewport; } set { viewport = value; } }

        // The viewport rect clipped to 0..1, times the target's size (targetTexture, else the screen).
        public Rect pixelRect
        {
            get
            {
                float tw, th;
                TargetSize(out tw, out th);
                float x0 = Mathf.Round(Mathf.Clamp01(viewport.xMin) * tw), x1 = Mathf.Round(Mathf.Clamp01(viewport.xMax) * tw);
                float y0 = Mathf.Round(Mathf.Clamp01(viewport.yMin) * th), y1 = Mathf.Round(Mathf.Clamp01(viewport.yMax) * th);
                return new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0));
            }
        }

        void TargetSize(out float w, out float h)
        {
            var t = targetTexture;
            if (t != null) { w = t.width; h = t.height; }
            else { w = Screen.width; h = Screen.height; }
        }

        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        /// <summary>
        /// These equal pixelWidth and pixelHeight here, while Unity also applies dynamic-resolution
        /// scaling to them.
        /// </summary>
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;

        public float aspect
        {
            get
            {
                if (hasAspect) return aspectValue;
                var r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            set { hasAspect = true; aspectValue = value; }
        }

        public void ResetAspect() { hasAspect = false; }

        // Unity's camera looks down -Z in view space; the transform's scale is ignored.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var t = transform;
                Matrix4x4 camToWorld = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * camToWorld.inverse;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get { return hasProjection ? customProjection : ComputedProjection(); }
            set { hasProjection = true; customProjection = value; }
        }

        public void ResetProjectionMatrix() { hasProjection = false; }

        Matrix4x4 ComputedProjection()
        {
            float a = aspect, n = near, f = far;
            var m = Matrix4x4.zero;
            if (ortho)
            {
                m[0, 0] = 1f / (orthoSize * a);
                m[1, 1] = 1f / orthoSize;
                m[2, 2] = -2f / (f - n);
                m[2, 3] = -(f + n) / (f - n);
                m[3, 3] = 1f;
            }
            else
            {
                float c = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                m[0, 0] = c / a;
                m[1, 1] = c;
                m[2, 2] = -(f + n) / (f - n);
                m[2, 3] = -2f * f * n / (f - n);
                m[3, 2] = -1f;
            }
            return m;
        }

        static Vector4 Mul(Matrix4x4 m, Vector4 v)
        {
            return new Vector4(
                m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z + m[0, 3] * v.w,
                m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z + m[1, 3] * v.w,
                m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z + m[2, 3] * v.w,
                m[3, 0] * v.x + m[3, 1] * v.y + m[3, 2] * v.z + m[3, 3] * v.w);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = Mul(projectionMatrix, new Vector4(view.x, view.y, view.z, 1f));
            float w = clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        // View-space points on the near and far planes under normalised device coordinates (x, y).
        void Unproject(float ndcX, float ndcY, out Vector3 nearView, out Vector3 farView)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            Vector4 a = Mul(inv, new Vector4(ndcX, ndcY, -1f, 1f));
            Vector4 b = Mul(inv, new Vector4(ndcX, ndcY, 1f, 1f));
            nearView = new Vector3(a.x / a.w, a.y / a.w, a.z / a.w);
            farView = new Vector3(b.x / b.w, b.y / b.w, b.z / b.w);
        }

        Matrix4x4 CameraToWorld()
        {
            var t = transform;
            return Matrix4x4.TRS(t.position, t.rotation, Vector3.one) * Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Unproject(position.x * 2f - 1f, position.y * 2f - 1f, out Vector3 n, out Vector3 f);
            float dz = f.z - n.z;
            float t = Mathf.Abs(dz) < 1e-12f ? 0f : (-position.z - n.z) / dz;
            Vector3 view = n + (f - n) * t;
            return CameraToWorld().MultiplyPoint3x4(view);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Rect r = pixelRect;
            float vx = r.width > 0f ? (pos.x - r.x) / r.width : 0f;
            float vy = r.height > 0f ? (pos.y - r.y) / r.height : 0f;
            Unproject(vx * 2f - 1f, vy * 2f - 1f, out Vector3 n, out Vector3 f);
            Matrix4x4 toWorld = CameraToWorld();
            Vector3 a = toWorld.MultiplyPoint3x4(n), b = toWorld.MultiplyPoint3x4(f);
            return new Ray(a, (b - a).normalized);
        }

        public static Camera main
        {
            get
            {
                // As in Unity: the first enabled camera tagged "MainCamera" (the game tags its scene cameras), else null.
                foreach (var c in GraphicsHost.EnabledCameras())
                    if (c.tag == "MainCamera") return c;
                return null;
            }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Texture customReflection { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static float reflectionIntensity { get; set; }
        public static bool fog { get; set; }

        static RenderSettings() { ResetStatics(); }

        internal static void ResetStatics()
        {
            ambientMode = AmbientMode.Skybox;
            ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            ambientIntensity = 1f;
            ambientProbe = new SphericalHarmonicsL2();
            customReflection = null;
            defaultReflectionMode = DefaultReflectionMode.Skybox;
            reflectionIntensity = 1f;
            fog = false;
        }
    }

    public static class Graphics
    {
        // Copies source into dest (dest becomes the active render target, as in Unity). The material is not run.
        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null); }
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            RenderTexture.active = dest;
            // A null dest copies nothing here, where Unity would blit to the screen.
            if (dest == null || source == null) return;
            dest.CopyFrom(source);
        }

        /// <summary>
        /// Empty here, so nothing is drawn, while Unity draws the texture into the given screen
        /// rectangle.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null) { }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }

        /// <summary>
        /// Only the colour of an active render texture is cleared here. clearDepth and depth are
        /// ignored, and a null target (the screen) is left alone, while Unity clears the requested
        /// buffers of the current target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            var target = RenderTexture.active;
            if (clearColor && target != null) target.Clear(backgroundColor);
        }
    }

    internal static partial class GraphicsHost
    {
        // Forget cameras, the active render target and every cache (a new engine run).
        internal static void Reset()
        {
            RenderTexture.ResetStatics();
            Texture2D.ResetStatics();
            Resources.ResetStatics();
            Shader.ResetStatics();
            RenderSettings.ResetStatics();
            RenderPipelineManager.ResetStatics();
            GraphicsSettings.ResetStatics();
            GL.sRGBWrite = false; GL.invertCulling = false;
            ResetPrimitives();
        }

        internal static string ResourcesFolder() { return EngineHost.ResourcesRoot; }

        // Enabled cameras on active objects of a loaded scene, oldest first.
        internal static List<Camera> EnabledCameras()
        {
            var list = new List<Camera>();
            foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (c != null && c.isActiveAndEnabled) list.Add(c);
            return list;
        }

        // The colour of a screen frame: the background of the deepest enabled screen camera clearing to a solid colour.
        internal static Color32 ScreenColor()
        {
            Camera best = null;
            foreach (var c in EnabledCameras())
            {
                if (c.targetTexture != null || c.clearFlags != CameraClearFlags.SolidColor) continue;
                if (best == null || c.depth >= best.depth) best = c;
            }
            if (best == null) return new Color32(0, 0, 0, 255);
            Color bg = best.backgroundColor;
            bg.a = 1f;
            return bg;
        }

        // The colour a camera clears its target to.
        internal static Color ClearColor(Camera camera)
        {
            return camera.clearFlags == CameraClearFlags.SolidColor ? camera.backgroundColor : Color.black;
        }
    }
}
