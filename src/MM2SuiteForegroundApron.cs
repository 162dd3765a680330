/*
 * Adds a non-playable foreground apron quad below the arena art, on iPad only. TryAttach loads a
 * JSON layout and a texture, rejects them through Layout.Problem, finds the shader and reads
 * optional tone data, then creates a child object and calls Build. Build makes a four-vertex mesh
 * in lane coordinates, sets up a material with layout, key and tone vectors, and adds an unlit
 * renderer. A static owner count shared by all aprons decides when a texture may be unloaded:
 * OnDestroy releases the mesh, the material and the apron's claim on the texture, and only the
 * last owner unloads it. Any failure logs a warning, returns null and unloads the texture if no
 * apron holds it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2 {
    [DisallowMultipleComponent]
    public sealed class MM2SuiteForegroundApron : MonoBehaviour {
        public const string ShaderName = "Moonmail2/Arena Suite Foreground Apron";
        public const string ResourceRoot = "ArenaSuite/Aprons/";
        public const float SourceWidth = 6336f, SourceHeight = 2688f;
        /// <summary>
        /// Upper bound for a layout's maxOverlapPx, checked in Problem.
        /// </summary>
        public const float MaxOverlapPx = 64f;
        /// <summary>
        /// Smallest CoveragePx a layout may have below the seam.
        /// </summary>
        public const float RequiredCoveragePx = 590f;
        /// <summary>
        /// Widens the quad by this much past each side of the image span.
        /// </summary>
        public const float SideMargin = .1f;
        public const float ApronZ = -2.6f;
        MM2ArenaSuiteData.Registration data;
        Texture2D texture;
        Mesh mesh;
        Material material;
        MeshRenderer meshRenderer;
        /// <summary>
        /// Set only after Acquire, so that OnDestroy releases the texture once, and only if it was
        /// counted.
        /// </summary>
        bool ownsTexture;
        [Serializable]
        public sealed class Layout {
            public int schema = 1;
            public string world, jobId, sha256;
            public int width, height;
            /// <summary>
            /// Fractions of the image height, measured from the top. Problem requires 0 &lt;=
            /// keyOnlyTop &lt; solidBy &lt;= seamFromTop &lt; 1.
            /// </summary>
            public float keyOnlyTop, solidBy, seamFromTop;
            public float maxOverlapPx = MaxOverlapPx;
            public float featherPx = 48f;
            public float keyLo = .1f, keyHi = .3f, keyGreenness = .98f;
            public float Aspect { get { return height > 0 ? width / (float)height : 0f; } }
            /// <summary>
            /// Image height scaled to a SourceWidth-wide image: a 3168x1344 layout gives
            /// 6336*1344/3168 = 2688.
            /// </summary>
            public float HeightPx { get { return width > 0 ? MM2SuiteForegroundApron.SourceWidth * height / width : 0f; } }
            public float CrownPx { get { return Mathf.Min((seamFromTop - keyOnlyTop) * HeightPx, maxOverlapPx); } }
            /// <summary>
            /// With seamFromTop .7 and HeightPx 2688, this is .3*2688 = 806.4 px, which passes the
            /// 590 px check.
            /// </summary>
            public float CoveragePx { get { return (1f - seamFromTop) * HeightPx; } }
            /// <summary>
            /// x is the row where the overlap starts, y is where the feather starts, z is the seam,
            /// and w is the key greenness. With h 2688, overlap 64 and feather 48, x = seam-.0238
            /// and y = seam-.0060.
            /// </summary>
            public Vector4 ShaderRows { get { float h = Mathf.Max(1f, HeightPx); return new Vector4(seamFromTop - maxOverlapPx / h, seamFromTop - (maxOverlapPx - featherPx) / h, seamFromTop, keyGreenness); } }
            // Rejects an unknown schema, reversed rows, out-of-range overlap or key, a texture of
            // another aspect, or too little coverage below the seam.
            public string Problem(int textureWidth, int textureHeight) {
                if (schema != 1) return "schema " + schema;
                if (width <= 0 || height <= 0) return "size " + width + "x" + height;
                if (!(keyOnlyTop >= 0f && keyOnlyTop < solidBy && solidBy <= seamFromTop && seamFromTop < 1f)) return "rows keyOnly " + keyOnlyTop + " solidBy " + solidBy + " seam " + seamFromTop;
                if (!(maxOverlapPx > 0f && maxOverlapPx <= MM2SuiteForegroundApron.MaxOverlapPx && featherPx > 0f && featherPx <= maxOverlapPx)) return "overlap " + maxOverlapPx + " feather " + featherPx;
                if (!(keyLo > 0f && keyHi > keyLo && keyHi < keyGreenness && keyGreenness <= 1f && keyGreenness >= .5f)) return "key " + keyLo + ".." + keyHi + " / " + keyGreenness;
                // The aspect must match within 1%. The check is skipped when the texture size is
                // not positive.
                if (textureWidth > 0 && textureHeight > 0 && Mathf.Abs(textureWidth / (float)textureHeight - Aspect) > .01f * Aspect) return "texture " + textureWidth + "x" + textureHeight + " does not match layout " + width + "x" + height;
                if (CoveragePx < RequiredCoveragePx) return "coverage " + CoveragePx.ToString("0.#") + " px < " + RequiredCoveragePx;
                // An empty string means the layout is accepted.
                return "";
            }
        }
        // Apron tone, read from optional per-arena data; the defaults give the neutral look.
        [Serializable] public sealed class Tone {
            /// <summary>
            /// Build expects three entries, and TryAttach resets the array when it has another
            /// length.
            /// </summary>
            public float[] seamGain = { 1f, 1f, 1f };
            public float fadePx = 200f;
            public float shadeLevel = .8f;
            public float shadeDepthPx = 250f;
            public float shadeBottom = .94f;
            public float edgeJitterPx = 40f;
            public float edgeRampPx = 20f;
            public float edgeFreq1 = 35f;
            public float edgeFreq2 = 120f;
            public float contactShadow = .18f;
            public float contactPx = 24f;
            public CellTone[] cells = new CellTone[0];
            // Per-cell override, or null when the cell is not listed.
            public CellTone For(string cellId) {
                // The first entry with a matching id wins, and null entries are skipped.
                if (cells != null) foreach (CellTone c in cells) if (c != null && c.cell == cellId) return c;
                return null;
            }
        }
        [Serializable] public sealed class CellTone {
            public string cell;
            public float[] gain = { 1f, 1f, 1f };
            // Negative borrows the global contact shadow.
            public float contactShadow = -1f;
            // Uniform multiplier on the gain, clamped to 0.7–1.
            public float seamDarken = 1f;
        }
        public static string PathFor(string arenaId) { return ResourceRoot + arenaId + "/apron"; }
        public static string TonePathFor(string arenaId) { return ResourceRoot + arenaId + "/apron-tone"; }
        public Tone AppliedTone { get; private set; }
        /// <summary>
        /// The raw product of gain and darken. The shader gets a copy clamped to .5–1.5.
        /// </summary>
        public Vector3 AppliedCellGain { get; private set; } = Vector3.one;
        public float AppliedContact { get; private set; }
        public static string LayoutPathFor(string arenaId) { return ResourceRoot + arenaId + "/apron-layout"; }
        public string ArenaId { get; private set; }
        public Layout AcceptedLayout { get; private set; }
        public Texture2D Texture { get { return texture; } }
        public Material ApronMaterial { get { return material; } }
        public Renderer ApronRenderer { get { return meshRenderer; } }
        /// <summary>
        /// World height the apron covers below the seam, taken from ViewUpExtent.
        /// </summary>
        public float CoverageBelow { get; private set; }
        // x:left y:bottom z:right w:top.
        public Vector4 LaneRect { get; private set; }
        /// <summary>
        /// Art height in registration units is d.width*height/width, scaled by viewHeight/height. x
        /// is the part below the seam and y the part above it. Art 5 high with the seam at .7 gives
        /// 1.5 and 3.5 before scaling.
        /// </summary>
        public static Vector2 ViewUpExtent(MM2ArenaSuiteData.Registration d, Layout layout) {
            if (d == null || layout == null || layout.width <= 0 || layout.height <= 0) return Vector2.zero;
            float artHeight = d.width * (float)layout.height / layout.width;
            float scale = d.viewHeight / d.height;
            return new Vector2(artHeight * (1f - layout.seamFromTop), artHeight * layout.seamFromTop) * scale;
        }
        public static MM2SuiteForegroundApron TryAttach(Transform parent, MM2ArenaSuiteData.Registration data, string arenaId) {
            // Outside iPad, or without a parent or data, no apron is made.
            if (parent == null || data == null || !MM2IPadFraming.IsIPad) return null;
            TextAsset asset = Resources.Load<TextAsset>(LayoutPathFor(arenaId));
            if (asset == null) return null;
            Layout layout;
            // The finally clause unloads the JSON asset whether parsing works or not.
            try { layout = JsonUtility.FromJson<Layout>(asset.text); }
            catch (Exception ex) { Debug.LogWarning("MM2_APRON layout unreadable " + arenaId + ": " + ex.Message); return null; }
            finally { Resources.UnloadAsset(asset); }
            if (layout == null) return null;
            Texture2D tex = Resources.Load<Texture2D>(PathFor(arenaId));
            if (tex == null) { Debug.LogWarning("MM2_APRON layout without texture " + arenaId); return null; }
            string problem = layout.Problem(tex.width, tex.height);
            if (problem.Length > 0) {
                Debug.LogWarning("MM2_APRON rejected " + arenaId + ": " + problem);
                // Another apron may still hold this texture, so it is unloaded only when the owner
                // count is zero.
                UnloadIfUnowned(tex);
                return null;
            }
            Shader shader = Shader.Find(ShaderName);
            if (!shader) {
                Debug.LogWarning("MM2_APRON shader unavailable");
                UnloadIfUnowned(tex);
                return null;
            }
            Tone tone = new Tone();
            TextAsset toneAsset = Resources.Load<TextAsset>(TonePathFor(arenaId));
            if (toneAsset != null) {
                // Missing or unreadable tone data falls back to the neutral defaults.
                try { tone = JsonUtility.FromJson<Tone>(toneAsset.text) ?? new Tone(); }
                catch (Exception ex) { Debug.LogWarning("MM2_APRON tone unreadable " + arenaId + ": " + ex.Message); tone = new Tone(); }
                finally { Resources.UnloadAsset(toneAsset); }
            }
            // Build reads cg[0..2], so a seamGain with any other length is replaced by neutral
            // gain.
            if (tone.seamGain == null || tone.seamGain.Length != 3) tone.seamGain = new[] { 1f, 1f, 1f };
            GameObject go = new GameObject("Foreground apron below approved art (non-playable, iPad)");
            go.transform.SetParent(parent, false);
            MM2SuiteForegroundApron apron = go.AddComponent<MM2SuiteForegroundApron>();
            // Set before Build, because Build reads the tone from AppliedTone.
            apron.AppliedTone = tone;
            apron.Build(data, arenaId, tex, layout, shader);
            return apron;
        }
        /// <summary>
        /// Maps a texture's instance id to the number of live aprons that hold it.
        /// </summary>
        static readonly Dictionary<int, int> textureOwners = new Dictionary<int, int>();
        public static int OwnerCount(Texture2D tex) {
            int count;
            return tex != null && textureOwners.TryGetValue(tex.GetInstanceID(), out count) ? count : 0;
        }
        // Textures are shared between aprons; owners are counted so only the last release
        // unloads the texture.
        static void Acquire(Texture2D tex) {
            int id = tex.GetInstanceID(), count;
            textureOwners[id] = textureOwners.TryGetValue(id, out count) ? count + 1 : 1;
        }
        /// <summary>
        /// Returns true when the caller should unload: the texture is untracked, or this was its
        /// last owner.
        /// </summary>
        static bool Release(Texture2D tex) {
            int id = tex.GetInstanceID(), count;
            if (!textureOwners.TryGetValue(id, out count)) return true;
            if (count <= 1) { textureOwners.Remove(id); return true; }
            textureOwners[id] = count - 1;
            return false;
        }
        static void UnloadIfUnowned(Texture2D tex) {
            if (tex != null && OwnerCount(tex) == 0) Resources.UnloadAsset(tex);
        }
        void Build(MM2ArenaSuiteData.Registration d, string arenaId, Texture2D tex, Layout layout, Shader shader) {
            data = d; ArenaId = arenaId; texture = tex; AcceptedLayout = layout;
            Acquire(texture);
            ownsTexture = true;
            texture.wrapMode = TextureWrapMode.Clamp;
            Vector2 up = ViewUpExtent(d, layout);
            CoverageBelow = up.x;
            // The seam sits at the image bottom. Coverage above and below it is divided by upY to
            // give lane Y values.
            float seam = d.ImageBottomY, bottom = seam - up.x / d.upY, top = seam + up.y / d.upY;
            float left = -SideMargin, right = d.imageSpan + SideMargin;
            LaneRect = new Vector4(left, bottom, right, top);
            // U coordinates shift the lane X by half the cut width and divide by ArtSpan, so the
            // texture lines up with the art across the margins.
            float lu = (left + d.cutWidth * .5f) / d.ArtSpan, ru = (right + d.cutWidth * .5f) / d.ArtSpan;
            mesh = new Mesh { name = "Suite foreground apron / " + arenaId };
            // Vertices run bottom-left, top-left, top-right, bottom-right, and triangles 0-1-2 and
            // 0-2-3 cover the quad.
            mesh.vertices = new[] { d.Project(left, bottom, ApronZ), d.Project(left, top, ApronZ), d.Project(right, top, ApronZ), d.Project(right, bottom, ApronZ) };
            mesh.uv = new[] { new Vector2(lu, 0f), new Vector2(lu, 1f), new Vector2(ru, 1f), new Vector2(ru, 0f) };
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            material = new Material(shader) { name = "Suite foreground apron / " + arenaId };
            material.SetTexture("_MainTex", texture);
            material.SetVector("_Layout", layout.ShaderRows);
            // w is keyLo plus a .1 offset, capped at keyHi: keyLo .1 and keyHi .3 give .2.
            material.SetVector("_Key", new Vector4(layout.keyLo, layout.keyHi, .02f, Mathf.Min(layout.keyLo + .1f, layout.keyHi)));
            MM2ArenaSuiteBlacksitePalette.Apply(material, arenaId);
            Tone tone = AppliedTone ?? new Tone();
            float height = Mathf.Max(1f, layout.HeightPx);
            CellTone ct = tone.For(d.cellId);
            // A cell gain is used only when it has exactly three entries; otherwise the global
            // seamGain applies.
            float[] cg = ct != null && ct.gain != null && ct.gain.Length == 3 ? ct.gain : tone.seamGain;
            // Per-cell darken scales all three gain channels alike.
            float darken = ct != null ? Mathf.Clamp(ct.seamDarken, .7f, 1f) : 1f;
            AppliedCellGain = new Vector3(cg[0] * darken, cg[1] * darken, cg[2] * darken);
            // A negative cell value falls back to the global contact shadow.
            AppliedContact = ct != null && ct.contactShadow >= 0f ? ct.contactShadow : tone.contactShadow;
            // Jitter is kept within the overlap, and the ramp within what is left of it. With
            // overlap 64 and jitter 40, the ramp is limited to 1–24, so 20 is kept.
            float jitter = Mathf.Clamp(tone.edgeJitterPx, 0f, layout.maxOverlapPx), ramp = Mathf.Clamp(tone.edgeRampPx, 1f, Mathf.Max(1f, layout.maxOverlapPx - jitter));
            // w turns the fade from pixels into a fraction of the image height.
            material.SetVector("_Tone", new Vector4(Mathf.Clamp(AppliedCellGain.x, .5f, 1.5f), Mathf.Clamp(AppliedCellGain.y, .5f, 1.5f), Mathf.Clamp(AppliedCellGain.z, .5f, 1.5f), Mathf.Max(1f, tone.fadePx) / height));
            material.SetVector("_Contact", new Vector4(Mathf.Clamp(AppliedContact, 0f, .4f), Mathf.Clamp(tone.contactPx, 1f, layout.maxOverlapPx) / height, 0f, 0f));
            // w is the coverage fraction below the seam, at least .01.
            material.SetVector("_Shade", new Vector4(Mathf.Clamp(tone.shadeLevel, .6f, 1f), Mathf.Max(1f, tone.shadeDepthPx) / height, Mathf.Clamp(tone.shadeBottom, .8f, 1f), Mathf.Max(.01f, 1f - layout.seamFromTop)));
            material.SetVector("_Edge", new Vector4(jitter / height, ramp / height, tone.edgeFreq1, tone.edgeFreq2));
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            meshRenderer = gameObject.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = LightProbeUsage.Off;
            meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }
        /// <summary>
        /// Destroy is for play mode, and DestroyImmediate is used in edit mode, where Destroy is
        /// not allowed.
        /// </summary>
        void OnDestroy() {
            if (mesh) { if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh); }
            if (material) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
            // Unload the texture only when no other apron still owns it.
            if (ownsTexture && (object)texture != null) {
                // Cleared first, so a second call cannot release the texture twice.
                ownsTexture = false;
                // The managed-reference test above still lets the count drop after the native
                // texture is gone; the Unity truth test here avoids unloading a destroyed texture.
                if (Release(texture) && texture) Resources.UnloadAsset(texture);
            }
        }
    }
}
