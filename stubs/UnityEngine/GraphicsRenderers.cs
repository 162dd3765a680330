// Stand-in for Unity's renderers, mesh/collider components, materials and shaders (not Unity): only the members
// the game calls. They hold what the game sets; bounds are computed from the meshes; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers keep their material array and per-slot copies of property blocks, and derive
    /// bounds from a custom local box or their mesh through MeshLocalBounds, which TransformBounds
    /// maps corner by corner into world space. SkinnedMeshRenderer.BakeMesh blends each vertex over
    /// up to four bone matrices. Materials store values by name and answer HasProperty from their
    /// shader's declared names. Shader.Find takes those names from fixed built-in lists or from
    /// .shader files under the Resources folder, and caches them until ResetStatics.
    /// </summary>
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        internal Material[] mats = new Material[0];
        MaterialPropertyBlock block;
        Dictionary<int, MaterialPropertyBlock> slotBlocks;
        bool hasLocalBounds; Bounds customLocalBounds;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0) mats = new Material[1];
                else mats = (Material[])mats.Clone();
                mats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void SetSharedMaterials(List<Material> materials) { mats = materials == null ? new Material[0] : materials.ToArray(); }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) properties.CopyFrom(block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (slotBlocks != null && slotBlocks.TryGetValue(materialIndex, out var b)) properties.CopyFrom(b);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock(); block.CopyFrom(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { slotBlocks?.Remove(materialIndex); return; }
            if (slotBlocks == null) slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
            var b = new MaterialPropertyBlock(); b.CopyFrom(properties);
            slotBlocks[materialIndex] = b;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        internal virtual Bounds MeshLocalBounds(out bool any) { any = false; return default; }

        public Bounds localBounds
        {
            get { if (hasLocalBounds) return customLocalBounds; return MeshLocalBounds(out _); }
            set { hasLocalBounds = true; customLocalBounds = value; }
        }

        // World-space axis-aligned box of the local bounds.
        public virtual Bounds bounds
        {
            get
            {
                bool any = hasLocalBounds;
                Bounds local = hasLocalBounds ? customLocalBounds : MeshLocalBounds(out any);
                if (!any) return new Bounds(transform.position, Vector3.zero);
                return GraphicsHost.TransformBounds(local, transform.localToWorldMatrix);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshLocalBounds(out bool any)
        {
            var f = GetComponent<MeshFilter>();
            var m = f != null ? f.sharedMesh : null;
            any = m != null;
            return any ? m.bounds : default;
        }
    }

    /// <summary>
    /// This renderer has no bounds source here, so bounds is always an empty box at the transform's
    /// position, unlike Unity, which encloses the particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds MeshLocalBounds(out bool any)
        {
            var m = sharedMesh;
            any = m != null;
            return any ? m.bounds : default;
        }

        public void BakeMesh(Mesh mesh) { BakeMesh(mesh, false); }

        // Linear blend skinning of the shared mesh into this renderer's local space.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var src = sharedMesh;
            if (src == null) { mesh.Clear(); return; }
            Vector3[] v = src.RawVertices, n = src.RawNormals;
            var outV = new Vector3[v.Length];
            var outN = n == null ? null : new Vector3[n.Length];
            var w = src.RawWeights; var binds = src.RawBindposes; var b = bones ?? new Transform[0];
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            bool skinned = w != null && w.Length == v.Length && binds.Length > 0 && b.Length > 0;
            Matrix4x4[] skin = null;
            if (skinned)
            {
                skin = new Matrix4x4[Math.Min(binds.Length, b.Length)];
                for (int i = 0; i < skin.Length; i++)
                    skin[i] = b[i] != null ? toLocal * b[i].localToWorldMatrix * binds[i] : Matrix4x4.identity;
            }
            for (int i = 0; i < v.Length; i++)
            {
                if (!skinned) { outV[i] = v[i]; if (outN != null) outN[i] = n[i]; continue; }
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                Accumulate(skin, bw.boneIndex0, bw.weight0, v[i], n?[i], ref p, ref q);
                Accumulate(skin, bw.boneIndex1, bw.weight1, v[i], n?[i], ref p, ref q);
                Accumulate(skin, bw.boneIndex2, bw.weight2, v[i], n?[i], ref p, ref q);
                Accumulate(skin, bw.boneIndex3, bw.weight3, v[i], n?[i], ref p, ref q);
                outV[i] = p;
                if (outN != null) outN[i] = q.sqrMagnitude > 0f ? q.normalized : n[i];
            }
            src.CopyInto(mesh, outV, outN);
        }

        static void Accumulate(Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3? n, ref Vector3 p, ref Vector3 q)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            if (n.HasValue) q += skin[bone].MultiplyVector(n.Value) * weight;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get { return points.Length; }
            set { Array.Resize(ref points, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index out of bounds!");
            points[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.GetPosition index out of bounds!");
            return points[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            int n = Math.Min(positions.Length, points.Length);
            Array.Copy(positions, points, n);
        }

        internal override Bounds MeshLocalBounds(out bool any)
        {
            any = points.Length > 0;
            if (!any) return default;
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            float width = Mathf.Max(startWidth, endWidth);
            return new Bounds(b.center, b.size + new Vector3(width, width, width));
        }

        public override Bounds bounds
        {
            get
            {
                if (!useWorldSpace) return base.bounds;
                if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
                return MeshLocalBounds(out _);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Empty in this stub, while Unity's Joint also has members such as connectedBody and
    /// breakForce.
    /// </summary>
    public class Joint : Component { }

    /// <summary>
    /// Only colours can be set in this stub's block, while Unity's block also takes floats,
    /// vectors, textures and matrices.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool isEmpty => values.Count == 0;
        public void Clear() { values.Clear(); }
        public void SetColor(string name, Color value) { values[name] = value; }
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other.values) values[kv.Key] = kv.Value; }
    }

    public class Material : Object
    {
        Shader sh;
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            sh = shader; name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            sh = source.sh; name = source.name; queue = source.queue;
            foreach (var kv in source.props) props[kv.Key] = kv.Value is float[] a ? a.Clone() : kv.Value;
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }

        public Shader shader { get { return sh; } set { sh = value; } }

        public int renderQueue
        {
            get { return queue >= 0 ? queue : sh != null ? sh.queue : 2000; }
            set { queue = value; }
        }

        string MainColor => sh != null && sh.Declares("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTex => sh != null && sh.Declares("_BaseMap") ? "_BaseMap" : "_MainTex";

        public Color color { get { return GetColor(MainColor); } set { SetColor(MainColor, value); } }
        public Texture mainTexture { get { return GetTexture(MainTex); } set { SetTexture(MainTex, value); } }

        public bool HasProperty(string name) { return props.ContainsKey(name) || (sh != null && sh.Declares(name)); }
        public bool HasProperty(int nameID) { return HasProperty(Shader.NameOf(nameID)); }

        public void SetColor(string name, Color value) { props[name] = value; }
        public void SetFloat(string name, float value) { props[name] = value; }
        public void SetTexture(string name, Texture value) { props[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.NameOf(nameID), value); }
        public void SetVector(string name, Vector4 value) { props[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.NameOf(nameID), value); }
        public void SetFloatArray(string name, float[] values) { props[name] = values == null ? null : (float[])values.Clone(); }

        /// <summary>
        /// An unset colour gives a fixed value in this stub: white for the two main colour names,
        /// otherwise transparent black. Unity gives the default that the shader's Properties block
        /// declares.
        /// </summary>
        public Color GetColor(string name)
        {
            if (props.TryGetValue(name, out var v))
            {
                if (v is Color c) return c;
                if (v is Vector4 q) return new Color(q.x, q.y, q.z, q.w);
            }
            return name == "_BaseColor" || name == "_Color" ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// An unset float is 0 in this stub, not the shader's declared default as in Unity.
        /// </summary>
        public float GetFloat(string name) { return props.TryGetValue(name, out var v) && v is float f ? f : 0f; }

        public Texture GetTexture(string name) { return props.TryGetValue(name, out var v) ? v as Texture : null; }

        Vector4 GetVector(string name)
        {
            if (props.TryGetValue(name, out var v))
            {
                if (v is Vector4 q) return q;
                if (v is Color c) return new Vector4(c.r, c.g, c.b, c.a);
            }
            return Vector4.zero;
        }
        public Vector4 GetVector(int nameID) { return GetVector(Shader.NameOf(nameID)); }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly object idLock = new object();
        static Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static Dictionary<string, string> fileShaders; // declared name -> file text

        readonly HashSet<string> properties;
        internal readonly int queue;

        Shader(string name, IEnumerable<string> properties, int queue)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            this.queue = queue;
        }

        /// <summary>
        /// Always true in this stub, while Unity reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;

        internal bool Declares(string property) { return properties.Contains(property); }

        /// <summary>
        /// IDs in this stub count up from 1 in the order names are first requested. Unity promises
        /// only one stable ID per name, so only equality between IDs carries over.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (idLock)
            {
                if (name == null) name = "";
                if (ids.TryGetValue(name, out int id)) return id;
                id = idNames.Count + 1;
                ids[name] = id; idNames.Add(name);
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (idLock) { return id >= 1 && id <= idNames.Count ? idNames[id - 1] : "#" + id; }
        }

        /// <summary>
        /// In this stub, a shader's property set comes from fixed name lists or from a text scan of
        /// a file's Properties block, not from a compiled shader as in Unity. HasProperty, color
        /// and mainTexture therefore only approximate Unity.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (shaders.TryGetValue(name, out var s) && s != null) return s;
            s = null;
            var builtin = BuiltinProperties(name);
            if (builtin != null) s = new Shader(name, builtin, name.StartsWith("Sprites/", StringComparison.Ordinal) ? 3000 : 2000);
            else
            {
                ScanResources();
                if (fileShaders.TryGetValue(name, out string text)) s = new Shader(name, DeclaredProperties(text), DeclaredQueue(text));
            }
            if (s != null) shaders[name] = s;
            return s;
        }

        internal static void ResetStatics() { shaders = new Dictionary<string, Shader>(); fileShaders = null; }

        static readonly string[] CommonUrp = { "_BaseMap", "_BaseColor", "_Cutoff", "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha", "_ZWrite", "_Cull", "_QueueOffset", "_MainTex", "_Color" };
        static readonly string[] LitUrp = { "_WorkflowMode", "_Smoothness", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap", "_SpecColor", "_SpecGlossMap", "_SpecularHighlights", "_EnvironmentReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap", "_ReceiveShadows", "_GlossMapScale", "_Glossiness" };
        static readonly string[] ParticlesUrp = { "_EmissionColor", "_EmissionMap", "_ColorMode", "_SoftParticlesEnabled", "_CameraFadingEnabled", "_DistortionEnabled", "_FlipbookBlending" };
        static readonly string[] Standard = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic", "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
        static readonly string[] Sprites = { "_MainTex", "_Color", "_RendererColor", "_Flip", "PixelSnap", "_AlphaTex", "_EnableExternalAlpha" };

        // The property names of the pipeline's built-in shaders, or null for a name that is not built in.
        static IEnumerable<string> BuiltinProperties(string name)
        {
            if (name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal))
            {
                var list = new List<string>(CommonUrp);
                if (name.Contains("Particles")) list.AddRange(ParticlesUrp);
                if (name.Contains("Lit") && !name.EndsWith("/Unlit", StringComparison.Ordinal)) list.AddRange(LitUrp);
                return list;
            }
            if (name == "Standard") return Standard;
            if (name.StartsWith("Sprites/", StringComparison.Ordinal)) return name == "Sprites/Default" ? Sprites : null;
            if (name.StartsWith("Unlit/", StringComparison.Ordinal)) return new[] { "_MainTex", "_Color", "_Cutoff" };
            if (name.StartsWith("Hidden/", StringComparison.Ordinal)) return new[] { "_MainTex", "_Color" };
            return null;
        }

        static readonly Regex ShaderName = new Regex("^\\s*Shader\\s+\"([^\"]+)\"", RegexOptions.Multiline);
        static readonly Regex PropertyDecl = new Regex("(?<![\\w.])([A-Za-z_]\\w*)\\s*\\(\\s*\"");
        static readonly Regex QueueTag = new Regex("\"Queue\"\\s*=\\s*\"(\\w+)\\s*([+-]\\s*\\d+)?\"");

        internal static string DeclaredName(string text)
        {
            var m = ShaderName.Match(text ?? "");
            return m.Success ? m.Groups[1].Value : null;
        }

        // Names declared in the Properties { ... } block: `_Name ("Label", Type) = default`.
        static IEnumerable<string> DeclaredProperties(string text)
        {
            var m = Regex.Match(text, "\\bProperties\\s*\\{");
            if (!m.Success) yield break;
            int start = m.Index + m.Length, depth = 1, end = start;
            for (; end < text.Length && depth > 0; end++)
            {
                if (text[end] == '{') depth++;
                else if (text[end] == '}') depth--;
            }
            foreach (Match p in PropertyDecl.Matches(text.Substring(start, Math.Max(0, end - 1 - start)))) yield return p.Groups[1].Value;
        }

        static int DeclaredQueue(string text)
        {
            var m = QueueTag.Match(text);
            if (!m.Success) return 2000;
            int q;
            switch (m.Groups[1].Value)
            {
                case "Background": q = 1000; break;
                case "AlphaTest": q = 2450; break;
                case "Transparent": q = 3000; break;
                case "Overlay": q = 4000; break;
                default: q = 2000; break;
            }
            if (m.Groups[2].Success && int.TryParse(m.Groups[2].Value.Replace(" ", ""), out int off)) q += off;
            return q;
        }

        // Every `Shader "Name"` declared by a .shader file under the Resources folder.
        static void ScanResources()
        {
            if (fileShaders != null) return;
            var found = new Dictionary<string, string>();
            string root = GraphicsHost.ResourcesFolder();
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
            {
                var files = Directory.GetFiles(root, "*.shader", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (var f in files)
                {
                    string text;
                    try { text = File.ReadAllText(f); } catch (IOException) { continue; }
                    string n = DeclaredName(text);
                    if (n != null && !found.ContainsKey(n)) found[n] = text;
                }
            }
            fileShaders = found;
        }
    }

    internal static partial class GraphicsHost
    {
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                result.Encapsulate(m.MultiplyPoint3x4(c + corner));
            }
            return result;
        }
    }
}
