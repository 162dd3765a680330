// Stand-in for Unity's render-pipeline API (UnityEngine.Rendering and URP's UnityEngine.Rendering.Universal; not
// Unity): only the members the game calls. Volumes and camera data hold values; a render request fills its
// destination with the camera's clear colour and raises the camera-rendering events. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public struct ScriptableRenderContext { }

    // Second-order spherical harmonics: 3 colour channels x 9 coefficients (value semantics).
    public struct SphericalHarmonicsL2
    {
        float[] c; // 27 values, channel-major; null means all zero

        public void AddAmbientLight(Color color)
        {
            var n = c == null ? new float[27] : (float[])c.Clone();
            n[0] += color.r; n[9] += color.g; n[18] += color.b;
            c = n;
        }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public abstract class RenderPipeline
    {
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            return camera != null && data is UniversalRenderPipeline.SingleCameraRequest;
        }

        // Renders nothing: the destination is cleared to the camera's clear colour, with the camera events around it.
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (camera == null) throw new ArgumentNullException(nameof(camera));
            var request = data as UniversalRenderPipeline.SingleCameraRequest;
            if (request == null) { Debug.LogWarning("RenderRequest type: " + typeof(RequestData).FullName + " is either invalid or unsupported by the current pipeline"); return; }
            var context = new ScriptableRenderContext();
            RenderPipelineManager.RaiseBeginCamera(context, camera);
            var target = request.destination != null ? request.destination : camera.targetTexture;
            if (target != null) target.Clear(GraphicsHost.ClearColor(camera));
            RenderPipelineManager.RaiseEndCamera(context, camera);
        }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBeginCamera(ScriptableRenderContext context, Camera camera) { beginCameraRendering?.Invoke(context, camera); }
        internal static void RaiseEndCamera(ScriptableRenderContext context, Camera camera) { endCameraRendering?.Invoke(context, camera); }

        internal static void ResetStatics() { beginCameraRendering = null; endCameraRendering = null; }
    }

    public static class GraphicsSettings
    {
        static UniversalRenderPipelineAsset asset;

        /// <summary>
        /// Reading this in the stub always gives a Universal pipeline asset, created on first read
        /// and kept until ResetStatics clears it. Unity instead returns the asset set in the
        /// project's graphics settings, or null when no scriptable pipeline is set.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                if (asset == null)
                {
                    asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
                    asset.name = "UniversalRenderPipelineAsset";
                    asset.hideFlags = HideFlags.DontSave;
                }
                return asset;
            }
        }

        internal static void ResetStatics() { asset = null; }
    }

    // ---- volumes ----
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        /// <summary>
        /// Reading profile before it is set gives null in this stub. Unity's Volume instead creates
        /// a new profile instance on first read, copied from its shared profile when one is set.
        /// </summary>
        public VolumeProfile profile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        internal List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c.GetType() == typeof(T)) throw new InvalidOperationException("Component already exists in the volume");
            var component = ScriptableObject.CreateInstance<T>();
            component.name = typeof(T).Name;
            if (overrides) component.SetAllOverrides(true);
            components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        internal IEnumerable<VolumeParameter> Parameters()
        {
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) yield return p;
        }

        internal void SetAllOverrides(bool state) { foreach (var p in Parameters()) p.overrideState = state; }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get { return m_Value; } set { m_Value = value; } }

        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get { return m_Value; } set { m_Value = Mathf.Max(value, min); } }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get { return m_Value; } set { m_Value = Mathf.Clamp(value, min, max); } }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum CameraRenderType { Base = 0, Overlay = 1 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
    public enum UpscalingFilterSelection { Auto = 0, Linear = 1, Point = 2, FSR = 3, STP = 4 }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 4;
        public bool supportsHDR { get; set; } = true;
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        UniversalRenderPipeline() { }

        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }

    [DisallowMultipleComponent]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }
}
