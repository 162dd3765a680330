/*
 * Builds and maintains a destructible terrain strip 48 units wide (x) and 2 units deep (z, FrontZ
 * to BackZ) from a height profile of 385 samples spaced 0.125 apart. Initialization picks the
 * heights, configures the photographic facade material and an optional layout structure, then
 * ResetTerrain copies the base heights into the live ones and builds every 6-unit mesh chunk.
 * Carving lowers the live heights and rebuilds only the chunks it touches, plus the structure
 * mesh. Height queries, surface sampling and mesh building all read the same baseH/curH arrays, so
 * the visible geometry and the queried heights agree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    public class MM2Terrain : MonoBehaviour
    {
        /// <summary>
        /// Width / Step is 384 intervals, which is why Samples is 385; apart from the
        /// MM2ApprovedRidge branch, SurfaceAt never returns a height below FloorY.
        /// </summary>
        public const float Width = 48f, FrontZ = -1.2f, BackZ = 0.8f, FloorY = -5f, Step = 0.125f;
        public const float TextureTopY = 13f;
        /// <summary>
        /// Each chunk owns 48 intervals (49 samples, sharing its edge samples with its neighbours),
        /// so 8 chunks span 6 world units each; CarveRebuild divides by that 6.
        /// </summary>
        const int Samples = 385, ChunkCount = 8;
        /// <summary>
        /// Vertex rows per sample column: facade height, soil band height, deck rows across z, and
        /// the strip below a raised facade floor.
        /// </summary>
        const int FacadeRows = 80, BandRows = 4, TopRows = 12, LowerRows = 4;
        /// <summary>
        /// renderMats fills its first slots from mats and puts photoMaterial in slot 6;
        /// soil-textured geometry in this class goes to slot 1.
        /// </summary>
        const int PhotoSlot = 6, SubCount = 7;
        internal const float SoilTextureSpan = 4.2f;

        MM2ApprovedRidgeSkin approvedSkin;
        /// <summary>
        /// baseH is the uncarved profile, curH the live carved one (restored from baseH by
        /// ResetTerrain), and crustT a per-sample crust thickness; each holds Samples entries.
        /// </summary>
        float[] baseH, curH, crustT;
        int seed;
        MM2ArenaCatalog.Bundle arena;
        bool initialized;
        Material[] mats;
        Material[] renderMats;
        Material photoMaterial;
        MM2LayoutKind? requestedLayout;
        MM2LayoutStructure structure;
        MeshFilter structureFilter;
        bool plateProjected;
        float plateLift;
        bool facadeExtended;
        public const float EdgeArtBand = 12f, EdgeArtReach = 2.6f;

        readonly List<MeshFilter> chunks = new List<MeshFilter>();
        readonly List<Vector3> vertices = new List<Vector3>(10000);
        readonly List<Vector2> uvs = new List<Vector2>(10000);
        readonly List<float> fields = new List<float>(10000);
        /// <summary>
        /// One index list per submesh, created on first use in BuildChunk and cleared on each
        /// rebuild.
        /// </summary>
        readonly List<int>[] triangles = new List<int>[SubCount];
        readonly List<Vector3> smoothNormals = new List<Vector3>(16000);
        /// <summary>
        /// Deck vertices whose normals SmoothDeckNormals replaces with ones taken from the surface
        /// gradient.
        /// </summary>
        readonly List<int> deckNormalIndices = new List<int>(6000);
        /// <summary>
        /// Scratch buffers for a single rubble stone; a stone has at most 5 sides.
        /// </summary>
        readonly Vector3[] rockFoot = new Vector3[5];
        readonly int[] rockBottom = new int[5];
        readonly int[] rockTop = new int[5];
        readonly int[] triangleCounts = new int[ChunkCount];
        /// <summary>
        /// Height of the facade's top (the cut top) for each of the 49 samples of the chunk being
        /// built.
        /// </summary>
        readonly float[] faceUpper = new float[49];
        readonly MM2LayoutStructure.MeshData structureMesh = new MM2LayoutStructure.MeshData();
        /// <summary>
        /// Facade floor; a value above FloorY means the facade is extended and a lower strip fills
        /// the gap down to FloorY.
        /// </summary>
        float facadeFloorY = FloorY;

        public static readonly Color CrustColor = new Color(0.24f, 0.48f, 0.49f);
        public static readonly Color SoilColor = new Color(0.4f, 0.25f, 0.14f);
        /// <summary>
        /// Control points of the fallback profile used when no height data is found: px are x
        /// positions, py heights.
        /// </summary>
        static readonly float[] px = {0f, 8f, 17f, 20f, 28f, 36f, 44f, 48f};
        static readonly float[] py = {8f, 8f, 4f, 4.5f, 4.5f, 9f, 9f, 6f};

        [Serializable]
        sealed class ProfileData
        {
            public float[] heights;
        }

        /// <summary>
        /// Holds the most recently initialized terrain, or the one that called MakeActive;
        /// OnDestroy clears it only if it still points here.
        /// </summary>
        public static MM2Terrain Active { get; private set; }
        internal void MakeActive() { Active = this; }
        public bool HasProjectedProfile { get; private set; }
        public MM2LayoutKind Layout { get; private set; }
        public bool ApprovedRidge { get; private set; }
        public MM2ApprovedRidgeSkin ApprovedSkin { get { return approvedSkin; } }
        public int VisualTriangleCount { get; private set; }
        public Material[] Materials { get { EnsureInit(); return mats; } }

        /// <summary>
        /// Eases between neighbouring control points with a smoothstep. Example: x = 18.5 lies
        /// between 17 and 20, t = 0.5, the eased t is still 0.5, so the height is 4.25; x beyond 48
        /// returns 6, and x below 0 clamps t to 0 and returns 8.
        /// </summary>
        static float Profile(float x)
        {
            for (int i = 0; i < px.Length - 1; i++)
                if (x <= px[i + 1])
                {
                    float t = Mathf.Clamp01((x - px[i]) / (px[i + 1] - px[i]));
                    return Mathf.Lerp(py[i], py[i + 1], t * t * (3f - 2f * t));
                }
            return py[py.Length - 1];
        }

        void EnsureInit()
        {
            // Any query made before explicit initialization builds the terrain with the default
            // seed and no arena, so heights come from the resource profile or the fallback curve.
            if (!initialized) Initialize(20261101);
        }

        public void Initialize(MM2ArenaCatalog.Bundle bundle, int seed = 20261101, MM2LayoutKind? layout = null)
        {
            // A second call throws, because the chunk meshes and structure are built from the
            // first bundle; a new terrain root is needed instead.
            if (initialized) throw new InvalidOperationException("Arena terrain is immutable; replace its root.");
            arena = bundle ?? throw new ArgumentNullException(nameof(bundle));
            requestedLayout = layout;
            Initialize(seed);
        }

        public void Initialize(int seed = 20261101)
        {
            Active = this;
            this.seed = seed;
            // Both flags are set before CreateMaterials runs, because CreateMaterials writes
            // plateProjected into the photo material; seed is also assigned first because the
            // material factory receives it.
            ApprovedRidge = arena != null && MM2ApprovedRidge.Applies(arena.id, requestedLayout ?? MM2Layout.Selected);
            plateProjected = !ApprovedRidge && arena != null && MM2TurquoiseComposition.UsesWidePlate(arena.id, arena.facade);
            if (mats == null) CreateMaterials();
            baseH = new float[Samples];
            curH = new float[Samples];
            crustT = new float[Samples];
            // Height source, first match wins: the ridge heights, then the arena's heights, then
            // the JSON resource; null means none was usable.
            float[] heights = ApprovedRidge ? MM2ApprovedRidge.Heights() : arena != null ? arena.heights : ReadProfile();
            HasProjectedProfile = heights != null;
            for (int i = 0; i < Samples; i++)
            {
                float x = i * Step;
                // Fallback: the eased control-point curve plus fractal noise centred by
                // subtracting .5 and scaled by .35, seeded so the same seed gives the same ground.
                baseH[i] = heights != null ? heights[i]
                    : Profile(x) + (MM2TerrNoise.Fbm(x * .35f, 3.1f, seed, 4) - .5f) * .35f;
                // Crust thickness per sample mixes two noise terms; the cubed Value term gives
                // occasional thicker patches. CrustBottomAt subtracts it from baseH.
                crustT[i] = .55f + .5f * MM2TerrNoise.Fbm(x * .9f, 7.7f, seed + 5, 4)
                    + .45f * Mathf.Pow(MM2TerrNoise.Value(x * 2.2f, 1.3f, seed + 9), 3f);
            }
            if (arena != null && MM2TurquoiseComposition.Applies(arena.id))
                photoMaterial.SetFloatArray("_MM2WalkingHeights", baseH);
            // The lift and facade floor depend on baseH, so they are computed only after the
            // sample loop has filled it.
            plateLift = plateProjected ? MM2TurquoiseComposition.RestLift(baseH) : 0f;
            facadeFloorY = MM2FacadeExtent.FloorY(arena, plateProjected, plateLift);
            facadeExtended = facadeFloorY > FloorY;
            if (photoMaterial.HasProperty("_FacadeExtend")) photoMaterial.SetFloat("_FacadeExtend", facadeExtended ? 1f : 0f);
            if (photoMaterial.HasProperty("_FacadeFloorY")) photoMaterial.SetFloat("_FacadeFloorY", facadeFloorY);
            if (plateProjected && photoMaterial.HasProperty("_ProjectedFacadeUV"))
            {
                Vector2 origin = MM2TurquoiseComposition.ProjectedUV(new Vector3(0f, facadeFloorY, FrontZ), plateLift);
                // Projecting a unit step in x and y from the floor origin gives the UV change per
                // world unit; the shader receives origin and span packed as x, y, z, w.
                Vector2 span = MM2TurquoiseComposition.ProjectedUV(new Vector3(1f, facadeFloorY + 1f, FrontZ), plateLift) - origin;
                photoMaterial.SetVector("_ProjectedFacadeUV", new Vector4(origin.x, origin.y, span.x, span.y));
            }
            // Without loaded heights the layout falls back to Default, so layout structures only
            // appear on a loaded profile.
            Layout = heights == null ? MM2LayoutKind.Default : requestedLayout ?? MM2Layout.Selected;
            // The structure is built from baseH, the uncarved profile, so it reflects the original
            // ground rather than any carving.
            structure = ApprovedRidge ? null : MM2LayoutStructure.Build(Layout, baseH);
            if (ApprovedRidge) approvedSkin = new MM2ApprovedRidgeSkin(this, mats);
            // Set before ResetTerrain, because ResetTerrain calls EnsureInit, which would
            // otherwise start another Initialize.
            initialized = true;
            ResetTerrain();
        }

        public MM2LayoutStructure Structure { get { EnsureInit(); return structure; } }
        public int StructureTriangleCount { get; private set; }

        public float GroundHeightAt(float x) { EnsureInit(); return GroundAt(x); }
        public float StructureLaneTop(int i)
        {
            EnsureInit();
            // Lane tops come from the last structure mesh build; the index is clamped into 0..384,
            // so out-of-range lanes read the end samples.
            return structureMesh.laneTop[Mathf.Clamp(i, 0, Samples - 1)];
        }
        public float SpawnSupportAt(float x)
        {
            EnsureInit();
            // NaN signals that nothing may spawn where the structure reports nearby cover; callers
            // must test for it.
            if (structure != null && structure.NearCover(x)) return float.NaN;
            return HeightAt(x);
        }

        void RebuildStructure()
        {
            if (structure == null) { StructureTriangleCount = 0; return; }
            // The structure's object, renderer and mesh are created on first rebuild and reused
            // afterwards; its four submeshes take mats 0, 1, 2 and 5 in that order.
            if (structureFilter == null)
            {
                GameObject o = new GameObject("MM2 layout structure / " + MM2Layout.Token(Layout) + " (prototype)");
                o.transform.SetParent(transform, false);
                structureFilter = o.AddComponent<MeshFilter>();
                MeshRenderer r = o.AddComponent<MeshRenderer>();
                r.sharedMaterials = new[] { mats[0], mats[1], mats[2], mats[5] };
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
                Mesh created = new Mesh { name = "MM2 destructible layout structure" };
                created.MarkDynamic(); structureFilter.sharedMesh = created;
            }
            // The structure samples the live terrain surface through SurfaceAt, so it must be
            // rebuilt after any change to curH.
            structure.BuildMesh(SurfaceAt, structureMesh);
            Mesh m = structureFilter.sharedMesh;
            m.Clear(); m.SetVertices(structureMesh.vertices); m.SetUVs(0, structureMesh.uvs); m.subMeshCount = 4;
            for (int i = 0; i < 4; i++) m.SetTriangles(structureMesh.triangles[i], i, false);
            m.RecalculateNormals(); m.RecalculateBounds();
            StructureTriangleCount = structureMesh.Triangles;
        }

        float[] ReadProfile()
        {
            TextAsset asset = Resources.Load<TextAsset>("TerrainProfile");
            if (asset != null)
            {
                try
                {
                    ProfileData data = JsonUtility.FromJson<ProfileData>(asset.text);
                    // The profile is accepted only with exactly 385 values, each finite and within
                    // FloorY..TextureTopY; a single bad value rejects the whole file.
                    if (data != null && data.heights != null && data.heights.Length == Samples)
                    {
                        bool valid = true;
                        foreach (float h in data.heights)
                            if (float.IsNaN(h) || float.IsInfinity(h) || h < FloorY || h > TextureTopY) { valid = false; break; }
                        if (valid) return data.heights;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("MM2 terrain profile JSON: " + e.Message, this);
                }
            }
            // Also reached after a parse exception, so a broken file logs two warnings before
            // falling back.
            Debug.LogWarning("MM2 terrain: missing/invalid Resources/TerrainProfile (expected 385 finite heights in -5..13). Using baseline collision profile; plate alignment is not guaranteed.", this);
            return null;
        }

        void CreateMaterials()
        {
            mats = MM2TerrainMaterials.Create(seed, arena);
            Shader shader = Shader.Find("Moonmail2/Terrain Surface");
            // Without this shader nothing can render the facade, so initialization stops here
            // instead of producing a mesh with no material.
            if (shader == null) throw new InvalidOperationException("MM2 terrain surface shader was not retained.");
            photoMaterial = new Material(shader) { name = "MM2 opaque photographic terrain" };
            Texture2D facade = arena != null ? arena.facade : Resources.Load<Texture2D>("TerrainFacade");
            if (facade == null)
                Debug.LogWarning("MM2 terrain: missing Resources/TerrainFacade; using Soil as visible fallback.", this);
            Texture baseMap = facade != null ? facade : Resources.Load<Texture2D>("Soil");
            // Each property is set only if the shader exposes it; together with One/Zero blending,
            // depth writes, the cleared transparency keywords and render queue 2000, this keeps
            // the facade drawn as opaque geometry.
            if (photoMaterial.HasProperty("_BaseMap")) photoMaterial.SetTexture("_BaseMap", baseMap);
            photoMaterial.SetTexture("_DetailMap", arena != null && MM2TurquoiseComposition.Applies(arena.id)
                ? MM2TurquoiseFinishAssets.Detail("Arenas/lunar-turquoise/TerrainFacade", facade) : baseMap);
            photoMaterial.SetFloat("_TurquoiseFinish", arena != null && MM2TurquoiseComposition.Applies(arena.id) ? 1f : 0f);
            photoMaterial.SetTexture("_InteriorMap", arena != null ? arena.soil : Resources.Load<Texture2D>("Soil"));
            photoMaterial.SetTexture("_CrustMap", arena != null ? arena.crust : Resources.Load<Texture2D>("Crust"));
            if (photoMaterial.HasProperty("_FacadeLod0"))
                photoMaterial.SetFloat("_FacadeLod0", MM2FidelityChecks.FacadeLod0Requested() ? 1f : 0f);
            if (photoMaterial.HasProperty("_ProjectedDeck")) photoMaterial.SetFloat("_ProjectedDeck", plateProjected ? 1f : 0f);
            if (photoMaterial.HasProperty("_MainTex")) photoMaterial.SetTexture("_MainTex", baseMap);
            if (photoMaterial.HasProperty("_BaseColor")) photoMaterial.SetColor("_BaseColor", Color.white);
            if (photoMaterial.HasProperty("_Color")) photoMaterial.SetColor("_Color", Color.white);
            if (photoMaterial.HasProperty("_Surface")) photoMaterial.SetFloat("_Surface", 0f);
            if (photoMaterial.HasProperty("_AlphaClip")) photoMaterial.SetFloat("_AlphaClip", 0f);
            if (photoMaterial.HasProperty("_ZWrite")) photoMaterial.SetFloat("_ZWrite", 1f);
            photoMaterial.SetOverrideTag("RenderType", "Opaque");
            if (photoMaterial.HasProperty("_SrcBlend")) photoMaterial.SetFloat("_SrcBlend", 1f);
            if (photoMaterial.HasProperty("_DstBlend")) photoMaterial.SetFloat("_DstBlend", 0f);
            photoMaterial.DisableKeyword("_ALPHATEST_ON");
            photoMaterial.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            photoMaterial.DisableKeyword("_ALPHABLEND_ON");
            photoMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            photoMaterial.renderQueue = 2000;
            renderMats = new Material[SubCount];
            // Slots beyond mats.Length stay null except slot 6, which is always the photographic
            // material.
            for (int i = 0; i < mats.Length; i++) renderMats[i] = mats[i];
            renderMats[PhotoSlot] = photoMaterial;
        }

        public float HeightAt(float x)
        {
            EnsureInit();
            // Structure heights are added on top of the carved ground, so carving either one
            // changes what HeightAt reports.
            if (structure != null) return GroundAt(x) + structure.At(x);
            return GroundAt(x);
        }
        public float BaseHeightAt(float x)
        {
            EnsureInit();
            if (structure != null) return GroundBaseAt(x) + structure.BaseAt(x);
            return GroundBaseAt(x);
        }
        float GroundAt(float x)
        {
            // Linear interpolation between samples. Example: x = 1.3 gives f = 10.4, i = 10,
            // blending curH[10] and curH[11] at 0.4. At x = 48, f = 384 but i is capped at 383, so
            // the result is curH[384].
            float f = Mathf.Clamp(x, 0f, Width) / Step;
            int i = Mathf.Min(Mathf.FloorToInt(f), Samples - 2);
            return Mathf.Lerp(curH[i], curH[i + 1], f - i);
        }
        float GroundBaseAt(float x)
        {
            float f = Mathf.Clamp(x, 0f, Width) / Step;
            int i = Mathf.Min(Mathf.FloorToInt(f), Samples - 2);
            return Mathf.Lerp(baseH[i], baseH[i + 1], f - i);
        }

        public void Carve(Vector3 point, float horizontalRadius = 2.5f, float depth = 1.25f)
        {
            CarveMeasured(point, horizontalRadius, depth);
        }

        public MM2CarveResult CarveMeasured(Vector3 point, float horizontalRadius = 2.5f, float depth = 1.25f)
        {
            EnsureInit();
            if (structure != null)
            {
                int first, last;
                bool changedGround, changedStructure;
                // With a structure, the combined carve updates curH and the structure together and
                // reports the sample range and what changed; meshes are rebuilt only when
                // something did.
                MM2CarveResult hit = MM2LayoutStructure.Carve(curH, structure, point, horizontalRadius, depth,
                    out first, out last, out changedGround, out changedStructure);
                if (changedGround || changedStructure)
                {
                    hit.chunksRebuilt = CarveRebuild(point, horizontalRadius);
                    RebuildStructure();
                }
                return hit;
            }
            MM2CarveResult result = new MM2CarveResult { point = point, radius = horizontalRadius, requestedDepth = depth };
            // A zero or negative radius or depth returns an empty result without rebuilding
            // anything.
            if (horizontalRadius <= 0f || depth <= 0f) return result;
            int lo = Mathf.Max(0, Mathf.FloorToInt((point.x - horizontalRadius) / Step));
            int hi = Mathf.Min(Samples - 1, Mathf.CeilToInt((point.x + horizontalRadius) / Step));
            for (int i = lo; i <= hi; i++)
            {
                // Parabolic crater: a sample at normalized distance d loses depth × (1 − d²).
                // Example: centre 10, radius 2.5, depth 1.25, sample at x = 11 gives d = 0.4 and a
                // drop of 1.25 × 0.84 = 1.05.
                float d = (i * Step - point.x) / horizontalRadius;
                if (d * d >= 1f) continue;
                float before = curH[i];
                // Outer Min means a carve never raises ground; the -4.5 limit stops the crater
                // just above FloorY, so a sample already below it stays unchanged.
                curH[i] = Mathf.Min(curH[i], Mathf.Max(-4.5f, curH[i] - depth * (1f - d * d)));
                float removed = before - curH[i];
                result.maxRemoval = Mathf.Max(result.maxRemoval, removed);
                result.removedArea += removed * Step;
                if (removed > 0f) result.changedSamples++;
            }
            result.chunksRebuilt = CarveRebuild(point, horizontalRadius);
            return result;
        }

        int CarveRebuild(Vector3 point, float horizontalRadius)
        {
            // Chunks are 6 units wide; the 0.5 padding also rebuilds a neighbour whose rubble,
            // normals or deck smoothing sample across the edge. Example: x = 11.8, radius 0.5
            // gives (10.8 / 6) → 1 and (12.8 / 6) → 2, so two chunks rebuild.
            int first = Mathf.Clamp((int)((point.x - horizontalRadius - .5f) / 6f), 0, ChunkCount - 1);
            int last = Mathf.Clamp((int)((point.x + horizontalRadius + .5f) / 6f), 0, ChunkCount - 1);
            for (int c = first; c <= last; c++) BuildChunk(c);
            return last - first + 1;
        }

        public event Action TerrainReset;

        public void ResetTerrain()
        {
            EnsureInit();
            // Restores all carving, rebuilds every chunk, then resets the structure; listeners run
            // only after all meshes match the restored heights.
            Array.Copy(baseH, curH, Samples);
            for (int c = 0; c < ChunkCount; c++) BuildChunk(c);
            if (structure != null)
            {
                structure.Reset();
                RebuildStructure();
            }
            TerrainReset?.Invoke();
        }

        public float VisibleSurfaceY(float x, float z)
        {
            EnsureInit();
            // Points outside the slab in x or z return NaN rather than an extrapolated height.
            if (x < 0f || x > Width || z < FrontZ || z > BackZ) return float.NaN;
            if (structure != null) return SurfaceAt(x, z) + structure.At(x);
            return SurfaceAt(x, z);
        }

        public float CrustBottomAt(float x)
        {
            // Uses the nearest sample of the uncarved profile, so the crust bottom does not move
            // when the ground is carved.
            int i = Mathf.Clamp(Mathf.RoundToInt(x / Step), 0, Samples - 1);
            return baseH[i] - crustT[i];
        }

        public bool PlateProjected { get { return plateProjected; } }
        public float FacadeFloorY { get { EnsureInit(); return facadeFloorY; } }
        public bool FacadeExtended { get { EnsureInit(); return facadeExtended; } }

        /// <summary>
        /// Keeps the facade floor from rising above the cut top, so a column whose top dips below
        /// the floor collapses to zero height.
        /// </summary>
        float PhotoFloor(float upper) { return Mathf.Min(facadeFloorY, upper); }
        int LowerSlot { get { return facadeExtended ? PhotoSlot : 1; } }
        Vector2 LowerUV(float x, float y)
        {
            if (plateProjected && facadeExtended)
                return PhotoUV(new Vector3(x, 2f * facadeFloorY - y, FrontZ), 0f);
            if (facadeExtended)
                return new Vector2(EdgeArtX(x) / Width, (2f * facadeFloorY - y - FloorY) / (TextureTopY - FloorY));
            return new Vector2(x / SoilTextureSpan, y / SoilTextureSpan);
        }

        internal Vector2 PhotoUV(Vector3 p, float wrap)
        { float x = EdgeArtX(p.x);
          if (plateProjected) return MM2TurquoiseComposition.ProjectedUV(new Vector3(x, p.y - wrap, p.z), plateLift);
          // TextureTopY − FloorY is 18, so v runs from 0 at y = −5 to 1 at y = 13; wrap samples
          // lower in the photo.
          return new Vector2(x / Width, (p.y - FloorY - wrap) / (TextureTopY - FloorY)); }
        internal float PhotoUAt(float x) { return PhotoUV(new Vector3(x, 0f, FrontZ), 0f).x; }
        /// <summary>
        /// Average photo U change per world unit across the left edge band, taken between x = 0 and
        /// x = EdgeArtBand.
        /// </summary>
        internal float MarginPhotoUPerX { get { return (PhotoUAt(EdgeArtBand) - PhotoUAt(0f)) / EdgeArtBand; } }
        public static float EdgeArtStretch { get { return (EdgeArtBand + EdgeArtReach) / EdgeArtBand; } }
        /// <summary>
        /// Within 12 units of either end, x is remapped so the edge art is stretched by (12 + 2.6)
        /// / 12 ≈ 1.22 while staying continuous. Example: x = 0 maps to 12 × 2.6 / 14.6 ≈ 2.14 and
        /// x = 12 maps to 12; x = 48 maps to about 45.86.
        /// </summary>
        public static float EdgeArtX(float x)
        { float v = x < EdgeArtBand ? EdgeArtBand * (x + EdgeArtReach) / (EdgeArtBand + EdgeArtReach)
                : (x > Width - EdgeArtBand ? Width - EdgeArtBand * (Width + EdgeArtReach - x) / (EdgeArtBand + EdgeArtReach) : x);
          return Mathf.Clamp(v, 0f, Width); }
        internal Vector2 ProjectedDeckUV(Vector3 p)
        { return PhotoUV(new Vector3(p.x, DeckBase(p.x, p.z), p.z), 0f); }
        /// <summary>
        /// Offsets the facade's z slightly with noise, scaled by .045 around FrontZ, so the front
        /// face is not perfectly flat.
        /// </summary>
        float FaceZ(float x, float y) { return FrontZ + (MM2TerrNoise.Value(x * .55f, y * .55f, seed + 101) - .5f) * .045f; }

        float Damage(int i) { return Mathf.Max(0f, baseH[i] - curH[i]); }
        float SampleDamage(float x) { return Mathf.Max(0f, GroundBaseAt(x) - GroundAt(x)); }
        float DeckBase(float x, float z)
        {
            // Smooths the base profile along x with 1-2-3-2-1 weights over ±0.6 (weights total 9)
            // and adds small noise.
            float center = GroundBaseAt(x);
            float along = (GroundBaseAt(x - .6f) + 2f * GroundBaseAt(x - .3f) + 3f * center
                + 2f * GroundBaseAt(x + .3f) + GroundBaseAt(x + .6f)) / 9f;
            float sideD = Mathf.Abs(z - FrontZ);
            // Near the front edge (within 0.3 of FrontZ) and near the centre lane (|z| ≤ 0.1,
            // fading out by 0.45) the result returns to the exact base height, so the front edge
            // and the lane match GroundBaseAt. Example: z = 0.6 gives zero for both weights and
            // keeps the smoothed value.
            float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sideD / .3f));
            float back = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(z) - .1f) / .35f));
            float body = (MM2TerrNoise.Value(x * 3.5f, z * 4f, seed + 127) - 0.5f) * 0.055f;
            return Mathf.Lerp(along + body, center, Mathf.Max(edge, back));
        }

        float SurfaceAt(float x, float z)
        {
            // Undamaged ground returns the deck base; damaged ground follows curH exactly in the
            // centre lane and partly toward the sides.
            if (ApprovedRidge) return MM2ApprovedRidge.SurfaceY(GroundAt(x), GroundBaseAt(x), z);
            float damage = SampleDamage(x);
            float baseZ = DeckBase(x, z);
            if (damage <= 0f) return baseZ;
            float ad = Mathf.Abs(z);
            if (ad <= .1f) return GroundAt(x);
            // Wall weight is 0 up to |z| = 0.3 and reaches 1 at 0.95; it lowers how much of the
            // damage shows, via depth, and enables the extra slump term.
            float wall = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ad - .3f) / .65f));
            float f = .72f + .16f * MM2TerrNoise.Value(x * 1.7f, z * 2.3f, seed + 131);
            float depth = Mathf.Lerp(1f, f, wall);
            float drift = MM2TerrNoise.Value(x * 8f, z * 6f, seed + 137);
            // Slump adds at most 0.095, only where the drift noise clears its threshold, and the
            // result never drops below -5.
            float wallSlump = Mathf.Min(damage * (1f - depth), .095f) * wall
                * Mathf.Clamp01((drift - .32f) * 2.1f);
            return Mathf.Max(-5f, baseZ - damage * depth - wallSlump);
        }
        float FrontHeight(int i) { return SurfaceAt(i * Step, FrontZ); }
        float BandDepth(int i)
        {
            // The soil band is 47% of the height lost at the front edge, capped at 0.6, scaled by
            // noise, and never extends below FloorY. Example: 1.0 lost gives min(0.6, 0.47) = 0.47
            // before the noise factor; undamaged ground gives 0, so no band is drawn.
            float lost = Mathf.Max(0f, baseH[i] - FrontHeight(i));
            float damped = .62f + .38f * MM2TerrNoise.Value(i * Step * 4.3f, 2f, seed + 107);
            return Mathf.Min(Mathf.Min(.6f, lost * .47f) * damped,
                FrontHeight(i) - FloorY);
        }
        Vector3 DeckPoint(int i, float t)
        { float x = i * Step, y = FrontHeight(i), z = Mathf.Lerp(FaceZ(x, y), BackZ, t);
          return new Vector3(x, t <= 0 ? y : SurfaceAt(x, z), z); }
        Mesh GetMesh(int c)
        {
            // Chunk objects are created in index order until index c exists, each with a dynamic
            // mesh and all seven render materials.
            while (chunks.Count <= c)
            {
                GameObject o = new GameObject("MM2 projected terrain chunk " + chunks.Count);
                o.transform.SetParent(transform, false);
                MeshFilter f = o.AddComponent<MeshFilter>();
                o.AddComponent<MeshRenderer>().sharedMaterials = renderMats;
                Mesh m = new Mesh { name = "MM2 destructible projected terrain" };
                m.MarkDynamic(); f.sharedMesh = m; chunks.Add(f);
            }
            return chunks[c].sharedMesh;
        }
        int DeckVertex(Vector3 p, Vector2 uv, float field = 0f)
        {
            // Registers the vertex so SmoothDeckNormals replaces its normal after
            // RecalculateNormals.
            int id = Vertex(p, uv, field);
            deckNormalIndices.Add(id);
            return id;
        }
        int Vertex(Vector3 p, Vector2 uv, float field = 0f)
        {
            int i = vertices.Count;
            vertices.Add(p); uvs.Add(uv); fields.Add(field);
            return i;
        }
        void Tri(int material, int a, int b, int c)
        {
            triangles[material].Add(a); triangles[material].Add(b); triangles[material].Add(c);
        }
        void Quad(int material, int a, int b, int c, int d)
        { Tri(material, a, b, c); Tri(material, a, c, d); }
        void FaceTri(int material, int a, int b, int c)
        {
            Vector3 pa = vertices[a], pb = vertices[b], pc = vertices[c];
            // The signed area in the xy plane decides the order; degenerate triangles are dropped,
            // and the others are always emitted with the same winding whatever order the corners
            // arrive in.
            float z = (pb.x - pa.x) * (pc.y - pa.y) - (pb.y - pa.y) * (pc.x - pa.x);
            if (Mathf.Abs(z) < 1e-9f) return;
            if (z < 0f) Tri(material, a, b, c); else Tri(material, a, c, b);
        }
        int Crossing(int a, int b)
        { float t = fields[a] / (fields[a] - fields[b]);
          return DeckVertex(Vector3.Lerp(vertices[a], vertices[b], t),
              Vector2.Lerp(uvs[a], uvs[b], t)); }
        int SoilVertex(int index)
        { Vector3 p = vertices[index]; return DeckVertex(p, new Vector2(p.x / SoilTextureSpan,
            p.z / SoilTextureSpan)); }
        void DeckTri(int material, int a, int b, int c)
        {
            if (material == 1) { Tri(1, SoilVertex(a), SoilVertex(b), SoilVertex(c)); return; }
            Tri(PhotoSlot, a, b, c);
        }
        void DeckTriangle(int a, int b, int c)
        {
            // Splits each deck triangle by the sign of its field: zero or above is photographic,
            // below is exposed soil.
            bool pa = fields[a] >= 0, pb = fields[b] >= 0, pc = fields[c] >= 0;
            if (pa == pb && pb == pc) { DeckTri(pa ? PhotoSlot : 1, a, b, c); return; }
            // Both swaps are cyclic rotations that move the odd vertex to a while keeping the
            // winding; a's corner becomes one triangle and the other two corners a quad.
            if (pa == pb) { int t = a; a = c; c = b; b = t; }
            else if (pa == pc) { int t = a; a = b; b = c; c = t; }
            int ad = Crossing(a, b), ae = Crossing(a, c);
            int slotA = fields[a] >= 0 ? PhotoSlot : 1;
            DeckTri(slotA, a, ad, ae);
            int otherSlot = slotA == PhotoSlot ? 1 : PhotoSlot;
            DeckTri(otherSlot, ad, b, c); DeckTri(otherSlot, ad, c, ae);
        }
        Vector3 FloorCrossing(int i, float upperA, float upperB)
        { float t = Mathf.Clamp01((facadeFloorY - upperA) / (upperB - upperA));
          float xa = i * Step, xb = (i + 1) * Step;
          float z = Mathf.Lerp(FaceZ(xa, upperA), FaceZ(xb, upperB), t);
          return new Vector3(Mathf.Lerp(xa, xb, t), facadeFloorY, z); }
        public int VisualRevision { get; private set; }
        void BuildChunk(int c)
        {
            // Counts every rebuild, including the ridge path, so callers can detect changed
            // visuals.
            VisualRevision++;
            if (ApprovedRidge) { approvedSkin.Build(c); VisualTriangleCount = approvedSkin.TriangleCount; return; }
            vertices.Clear(); uvs.Clear(); fields.Clear();
            deckNormalIndices.Clear();
            for (int s = 0; s < SubCount; s++)
                if (triangles[s] == null) triangles[s] = new List<int>(); else triangles[s].Clear();
            // Sample range of chunk c: samples c × 48 through c × 48 + 48, sharing edge samples
            // with neighbouring chunks.
            int a = c * 48, b = a + 48;
            for (int i = a; i <= b; i++) faceUpper[i - a] = FrontHeight(i) - BandDepth(i);

            // (a) Photographic facade from its floor up to the cut top.
            int fv = vertices.Count;
            // Each column gets 81 vertices from its photo floor to the cut top; columns whose top
            // is below the floor collapse into one point.
            for (int i = a; i <= b; i++)
            { float x = i * Step, upper = faceUpper[i - a], floor = PhotoFloor(upper);
              for (int r = 0; r <= FacadeRows; r++)
              { float y = Mathf.Lerp(floor, upper, r / (float)FacadeRows);
                Vector3 p = new Vector3(x, y, FaceZ(x, y)); Vertex(p, PhotoUV(p, 0f)); } }
            // Lower rows from the global floor up to the raised facade floor.
            int ev = -1;
            // The lower strip exists only for an extended facade; ev stays -1 otherwise and all
            // lower-strip triangles are skipped.
            if (facadeFloorY > FloorY)
            { ev = vertices.Count;
              for (int i = a; i <= b; i++)
              { float x = i * Step, seam = PhotoFloor(faceUpper[i - a]);
                for (int r = 0; r <= LowerRows; r++)
                { float y = Mathf.Lerp(FloorY, seam, r / (float)LowerRows);
                  Vertex(new Vector3(x, y, FaceZ(x, y)), LowerUV(x, y)); } } }

            for (int lx = 0; lx < 48; lx++)
            {
                float u=faceUpper[lx],v=faceUpper[lx+1];
                bool au=u>=facadeFloorY,bu=v>=facadeFloorY;
                int row=fv+lx*(FacadeRows+1),on=row+FacadeRows+1;
                // Columns above the floor on both sides get full quads; where only one side is
                // above, a fan from the floor crossing closes the facade; where neither is, only
                // the lower strip covers the face.
                if(au&&bu)for(int r=0;r<FacadeRows;r++){int aa=row+r,bb=on+r;Quad(PhotoSlot,aa,aa+1,bb+1,bb);}
                else if(au||bu)
                {   Vector3 q=FloorCrossing(a+lx,u,v);
                    int live=au?row:on,joint=Vertex(q,PhotoUV(q,0f));
                    for(int r=0;r<FacadeRows;r++)FaceTri(PhotoSlot,joint,live+r,live+r+1);
                    if(ev>=0)
                    {   int low=ev+lx*(LowerRows+1)+LowerRows,lj=Vertex(q,LowerUV(q.x,q.y));
                        FaceTri(LowerSlot,low,lj,low+LowerRows+1); }
                }
            }
            if(ev>=0)for(int lx=0;lx<48;lx++)for(int r=0;r<LowerRows;r++)
            { int q=ev+lx*(LowerRows+1)+r,d=q+LowerRows+1;Quad(LowerSlot,q,q+1,d+1,d); }

            {
                // (b) Soil band between the cut top and the front surface.
                int tv = vertices.Count;
                for (int i = a; i <= b; i++)
                { float x = i * Step, upper = FrontHeight(i), depth = BandDepth(i);
                  for (int r = 0; r <= BandRows; r++)
                  { float y = upper - depth + depth * r / BandRows;
                    Vertex(new Vector3(x, y, FaceZ(x, y)), new Vector2(x / SoilTextureSpan, y / SoilTextureSpan)); } }
                // Band quads are emitted only where at least one side has depth, so an undamaged
                // span adds no soil band triangles.
                for (int lx = 0; lx < 48; lx++) if (BandDepth(a + lx) > 0f || BandDepth(a + lx + 1) > 0f)
                    for (int r = 0; r < BandRows; r++)
                    { int q = tv + lx * (BandRows + 1) + r, on = q+BandRows+1;
                      Quad(1, q, q + 1, on+1, on); }
            }
            // (c) Deck from the front edge back to BackZ.
            int mv = vertices.Count;
            for (int i = a; i <= b; i++)
            {
                for (int r = 0; r <= TopRows; r++)
                { Vector3 p = DeckPoint(i, r / (float)TopRows);
                  // The rim shifts photo V slightly lower toward the back rows, up to .12 world
                  // units.
                  float rim = Mathf.SmoothStep(0f, 1f, r / (float)TopRows) * .12f;
                  // Field is the noise detail minus how far the surface sits below the deck base;
                  // once a crater is deeper than the detail allowance, the field turns negative
                  // and the deck shows soil.
                  float cut=DeckBase(p.x, p.z)-p.y;
                  float detail=.045f+.045f*MM2TerrNoise.Value(p.x*5.2f,p.z*4.7f,seed+139);
                  DeckVertex(p, plateProjected ? ProjectedDeckUV(p) : PhotoUV(p, rim),detail-cut); }
            }
            for (int lx = 0; lx < 48; lx++)
                for (int r = 0; r < TopRows; r++)
                { int q = mv + lx * (TopRows + 1) + r, on = q+TopRows+1;
                  DeckTriangle(q, q + 1, on+1); DeckTriangle(q, on+1, on); }
            for (int i = a; i < b; i++)
            {   // Back wall and floor.
                float l=i*Step,rr=(i+1)*Step;
                // Back wall and bottom faces use soil slot 1 with UVs tiled every 4.5 units; the
                // back wall top follows the carved surface at BackZ.
                int el=Vertex(new Vector3(l,FloorY,BackZ),new Vector2(l/4.5f,FloorY/4.5f));
                int er=Vertex(new Vector3(rr,FloorY,BackZ),new Vector2(rr/4.5f,FloorY/4.5f));
                int tl=Vertex(new Vector3(l,SurfaceAt(l,BackZ),BackZ),
                              new Vector2(l/4.5f,curH[i]/4.5f)),tr=Vertex(new Vector3(rr,SurfaceAt(rr,BackZ),BackZ),
                              new Vector2(rr/4.5f,curH[i+1]/4.5f));
                Quad(1,el,er,tr,tl);
                int fl=Vertex(new Vector3(l,FloorY,FaceZ(l,FloorY)),
                              new Vector2(l/4.5f,FrontZ/4.5f)),
                    fr=Vertex(new Vector3(rr,FloorY,FaceZ(rr,FloorY)),
                              new Vector2(rr/4.5f,FrontZ/4.5f));
                Quad(1,fl,fr,er,el);
            }
            // Only the outermost chunks close the strip's ends.
            if (c == 0) BuildEnd(a, false);
            if (c == ChunkCount - 1) BuildEnd(b, true);
            AddRubble(a * Step, b * Step);
            Mesh m = GetMesh(c);
            m.Clear(); m.SetVertices(vertices); m.SetUVs(0, uvs); m.subMeshCount = SubCount;
            int total = 0;
            for (int i = 0; i < SubCount; i++)
            { m.SetTriangles(triangles[i], i, false); total += triangles[i].Count / 3; }
            // Normals are recalculated first and then overridden for deck vertices; rubble
            // duplicates keep their faceted normals.
            m.RecalculateNormals(); SmoothDeckNormals(m); m.RecalculateBounds();
            triangleCounts[c] = total; VisualTriangleCount = 0;
            foreach (int n in triangleCounts) VisualTriangleCount += n;
        }

        // End geometry

        void BuildEnd(int i, bool right)
        {
            int first = vertices.Count;
            float upper = FrontHeight(i), band = BandDepth(i), cutUpper=upper-band;
            // Rows 0–80 span the facade from FloorY to the cut top and rows 81–84 the soil band,
            // matching the front face's vertical split.
            for (int n = 0; n <= FacadeRows + BandRows; n++)
            { float y = n <= FacadeRows ? Mathf.Lerp(FloorY, cutUpper, n / (float)FacadeRows)
                  : Mathf.Lerp(cutUpper, upper, (n - FacadeRows) / (float)BandRows);
              // t is the row's fraction of the front height; each row is scaled across z toward
              // the deck height at that depth. If the front is at or below FloorY, every row lies
              // on the floor.
              float t = upper > FloorY ? (y - FloorY) / (upper - FloorY) : 0f;
              for (int r = 0; r <= TopRows; r++)
              { float s = r / (float)TopRows;
                Vector3 deck = DeckPoint(i, s);
                float h = Mathf.Lerp(FloorY, deck.y, t);
                Vector3 p = new Vector3(i * Step, h, Mathf.Lerp(FaceZ(i * Step, h), BackZ, s));
                // The top row is snapped to the deck points exactly so the end cap meets the deck
                // without gaps.
                if (n == FacadeRows + BandRows) p = deck;
                Vertex(p, new Vector2(p.z / 4.5f, p.y / 4.5f)); } }
            for (int lx = 0; lx < FacadeRows + BandRows; lx++)
                for (int r = 0; r < TopRows; r++)
                { int a = first + lx * (TopRows + 1) + r, on = a+TopRows+1;
                  // The right end uses reversed winding so both end caps face outward.
                  if (right) Quad(1, a, on, on+1, a+1);
                  else Quad(1, a, a + 1, on+1, on); }
        }

        void SmoothDeckNormals(Mesh mesh)
        {
            mesh.GetNormals(smoothNormals);
            foreach (int i in deckNormalIndices)
            {
                Vector3 p = vertices[i];
                float l = Mathf.Max(0f, p.x - .3f), r = Mathf.Min(Width, p.x + .3f);
                // Central differences: ±0.3 in x (clamped to 0..Width) and ±0.08 in z; the normal
                // is built from the height slopes along x and z.
                float dzdx = (SurfaceAt(r, p.z) - SurfaceAt(l, p.z)) / Mathf.Max(.001f, r - l);
                float dzdz = (SurfaceAt(p.x, p.z + .08f) - SurfaceAt(p.x, p.z - .08f)) / .16f;
                smoothNormals[i] = new Vector3(-dzdx, 1f, -dzdz).normalized;
            }
            mesh.SetNormals(smoothNormals);
        }
        void FlatTri(int material, int a, int b, int c)
        {
            // Copies the corners so each rock face gets its own vertices and RecalculateNormals
            // gives it a flat normal.
            int ia = Vertex(vertices[a], uvs[a]), ib = Vertex(vertices[b], uvs[b]), ic = Vertex(vertices[c], uvs[c]);
            Tri(material, ia, ib, ic);
        }
        void FlatQuad(int material, int a, int b, int c, int d)
        { FlatTri(material, a, b, c); FlatTri(material, a, c, d); }
        void AddRubble(float xa, float xb)
        {
            // Flat-shaded stones on damaged ground; each stays inside this chunk's range.
            int first = Mathf.CeilToInt(xa / .36f), last = Mathf.FloorToInt(xb / .36f);
            // Cells are 0.36 units along x with 7 slots across z; the hashed inputs are the same
            // on every rebuild, so the same stones reappear wherever damage persists.
            for (int cell = first; cell <= last; cell++) for (int slot = 0; slot < 7; slot++)
            {
                float chance = MM2TerrNoise.Hash(cell, slot, seed + 211);
                // Slots whose hash exceeds .58 are skipped; those at or below .28 become 4-sided
                // stones, the rest 5-sided.
                if (chance > .58f) continue;
                float fx = (cell + .15f + .7f * MM2TerrNoise.Hash(cell, slot, seed + 213)) * .36f;
                float fz = FrontZ + .14f + (slot + .15f + .65f * MM2TerrNoise.Hash(cell, slot, seed + 217)) * .28f;
                float radius = .04f + .075f * MM2TerrNoise.Hash(cell, slot, seed + 219);
                // A stone must fit entirely inside this chunk's x range, inside the slab's z
                // margins and outside the centre lane, so no stone is split between chunks.
                if (fx - radius < xa || fx + radius > xb || fz - radius < FrontZ + .045f
                    || fz + radius > BackZ - .045f || Mathf.Abs(fz) < .34f + radius) continue;
                // Stones appear only where the ground has lost at least 0.12 height.
                if (SampleDamage(fx) < .12f) continue;
                float height = .025f + .09f * MM2TerrNoise.Hash(cell, slot, seed + 223);
                int sides = chance > .28f ? 5 : 4;
                float twist = MM2TerrNoise.Hash(cell, slot, seed + 227) * Mathf.PI * 2f;
                float low = 100f, high = -100f, sum = 0f;
                for (int s = 0; s < sides; s++)
                {
                    float ang = twist + s * Mathf.PI * 2f / sides;
                    float rr = radius * (.7f + .3f * MM2TerrNoise.Hash(cell * 7 + s, slot, seed + 229));
                    float ox = fx + Mathf.Cos(ang) * rr, oz = fz + Mathf.Sin(ang) * rr;
                    float oy = SurfaceAt(ox, oz);
                    rockFoot[s] = new Vector3(ox, oy, oz);
                    low = Mathf.Min(low, oy); high = Mathf.Max(high, oy); sum += oy;
                }
                float cy = SurfaceAt(fx, fz);
                low = Mathf.Min(low, cy); high = Mathf.Max(high, cy);
                // a detail rock cannot bridge a crater
                if (high - low > .08f + height * .65f) continue;
                int buriedCenter = Vertex(new Vector3(fx, cy - .025f, fz),
                    new Vector2(fx / SoilTextureSpan, fz / SoilTextureSpan));
                // The apex sits above the average foot height; the buried centre is slightly below
                // the surface, so the stone's underside never shows.
                int apex = Vertex(new Vector3(fx, sum / sides + height, fz),
                    new Vector2(fx / SoilTextureSpan, fz / SoilTextureSpan));
                for (int s = 0; s < sides; s++)
                {
                    Vector3 p = rockFoot[s];
                    rockBottom[s] = Vertex(p - Vector3.up * .018f, new Vector2(p.x / SoilTextureSpan, p.z / SoilTextureSpan));
                    Vector3 t = p + Vector3.up * (height * (.45f + .4f * MM2TerrNoise.Hash(cell * 7 + s, slot, seed + 233)));
                    rockTop[s] = Vertex(t, new Vector2(t.x / SoilTextureSpan, t.z / SoilTextureSpan));
                }
                for (int s = 0; s < sides; s++)
                {
                    int n = (s + 1) % sides;
                    // Some cap faces use material 0 instead of soil, chosen per side by hash.
                    int material = MM2TerrNoise.Hash(cell * 7 + s, slot, seed + 239) > .73f ? 0 : 1;
                    FlatTri(material, apex, rockTop[n], rockTop[s]);
                    FlatTri(1, buriedCenter, rockBottom[s], rockBottom[n]);
                    FlatQuad(1, rockBottom[s], rockTop[s], rockTop[n], rockBottom[n]);
                }
            }
        }

        void OnDestroy()
        {
            if (approvedSkin != null) approvedSkin.Dispose();
            // In edit mode the ridge path destroys materials immediately and returns, since that
            // path creates no chunk or structure objects.
            if (ApprovedRidge && !Application.isPlaying)
            {
                if (mats != null) foreach (Material m in mats) if (m) DestroyImmediate(m);
                if (photoMaterial) DestroyImmediate(photoMaterial);
                if (Active == this) Active = null;
                return;
            }
            foreach (MeshFilter f in chunks)
                if (f != null)
                {
                    if (f.sharedMesh != null) Destroy(f.sharedMesh);
                    Destroy(f.gameObject);
                }
            // The same material may appear more than once; destroy each only once.
            if (mats != null)
            {
                HashSet<Material> destroyed = new HashSet<Material>();
                foreach (Material m in mats) if (m != null && destroyed.Add(m)) Destroy(m);
            }
            if (photoMaterial != null) Destroy(photoMaterial);
            if (structureFilter != null)
            { if (structureFilter.sharedMesh != null) Destroy(structureFilter.sharedMesh);
              Destroy(structureFilter.gameObject); }
            // Clears Active only if no other terrain has taken it since.
            if (Active == this) Active = null;
        }
    }
}
