/*
 * Builds and keeps in step the drawn layers of one destructible arena cell: a pinned foreground
 * picture and a cover copy of it, exposed fracture faces, settled rubble, one mesh per falling
 * body, a backdrop quad, and a single debris mesh. Initialize loads the cell's registration,
 * images and shaders, creates the layered terrain model and the destruction tracker, builds
 * materials and child objects, and ends with ResetTerrain, which loads the cells and runs a first
 * sync. Each LateUpdate compares the model's revision and counters with the values last synced.
 * When only falling bodies moved down, the chunk roots are just offset; otherwise Rebuild
 * recaptures the render cells, uploads the destruction field, rebuilds faces and moving meshes,
 * and spawns impact debris. Fracture pieces, sparks and dust are stepped and re-emitted every
 * frame into one two-submesh mesh, and OnDestroy frees every runtime-created object.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    // Moonmail 2 only. The registered-art suite world: the full screenshot is the
    // picture, over a live layered terrain model shared by shots, spawns and
    // collision. Falling chunks and settled rubble are drawn from the model.
    // MM2Duel is its presentation owner.
    [DefaultExecutionOrder(210)]
    public sealed class MM2ArenaSuiteArena : MonoBehaviour
    {
        // Depths of the stacked layers in front of and behind the registered scene.
        public const float PictureZ = 0.55f;
        public const float CoverZ = -1.8f;
        public const float ChunkZ = -1.85f;
        public const float InteriorZ = 0.9f;
        public const float BackgroundZ = 35f;
        /// <summary>
        /// Base depth for fracture pieces; EmitFracture scales each vertex's local z by its own
        /// factor around this value.
        /// </summary>
        public const float DebrisZ = -2f;
        public const float FaceInset = 0.07f;
        /// <summary>
        /// Cap on dust and spark entries: RetireDustOverflow retires entries past it, and landing
        /// dust is only added while the list is below it.
        /// </summary>
        public const int MaxDebris = 160;

        /// <summary>
        /// Built in Initialize and never cleared, so a non-null Model is the initialized marker
        /// that Initialize, ResetTerrain, Spawns, SyncMesh and LateUpdate all test.
        /// </summary>
        public MM2LayeredTerrain Model { get; private set; }
        public string CellId { get; private set; }
        public string ArenaId { get; private set; }
        public MM2TerrainKind Kind { get; private set; }
        public MM2ArenaSuiteData.Registration Data { get; private set; }

        // runtime-owned resources
        Texture2D foreground, mask, plate, field;
        /// <summary>
        /// Downsampled copies made by Downsample with a 128 target width; owned here and released
        /// in OnDestroy.
        /// </summary>
        RenderTexture fill, plateLow, maskLow;
        Material front, cover, moving, rock, backgroundMaterial, debrisMaterial;
        Mesh pictureMesh, coverMesh, faceMesh, rubbleMesh, backgroundMesh, debrisMesh;
        Camera viewCamera;
        MM2SuiteSkyExtension sky;
        MM2SuiteForegroundApron apron;

        // content sync
        int syncedRevision = -1, lastRemoved = -1, lastSettled = -1, lastFalling = -1;
        /// <summary>
        /// Compared with Destruction.FieldVersion by FieldReady and by Rebuild to decide whether
        /// the field texture and faces need rebuilding.
        /// </summary>
        int uploadedFieldVersion = -1;

        /// <summary>
        /// Render object for one falling body. CaptureLowest is the lowest piece Y when the mesh
        /// was built; Delta is how far the body's lowest rectangle has moved since, applied as the
        /// root's local Y so the vertices need no rebuild.
        /// </summary>
        sealed class ChunkView
        {
            public int Body;
            public GameObject Root;
            public Mesh Mesh;
            public float CaptureLowest, Delta;
        }
        /// <summary>
        /// Live views keyed by body id; views leave through Recycle (mesh cleared, root hidden)
        /// into chunkPool and are reused before new ones are made.
        /// </summary>
        readonly Dictionary<int, ChunkView> chunks = new Dictionary<int, ChunkView>();
        readonly Stack<ChunkView> chunkPool = new Stack<ChunkView>();
        /// <summary>
        /// Scratch map of each body's lowest rectangle bottom, refilled by every UpdateChunkOffsets
        /// call.
        /// </summary>
        readonly Dictionary<int, float> lowest = new Dictionary<int, float>();
        /// <summary>
        /// Each body's last applied offset, read by Origin so that destroyed cells of a moving body
        /// are placed where they were drawn; cleared at the end of Rebuild and on reset.
        /// </summary>
        readonly Dictionary<int, float> lastDelta = new Dictionary<int, float>();

        /// <summary>
        /// Set lazily in StepFractures to wrap ModelSweep for the choreography's Step.
        /// </summary>
        MM2ArenaSuiteDebrisChoreography.Sweep sweepFn; // cached bound delegate
        Material dustMaterial;        // soft alpha particles
        bool builtDebrisStatic;
        MM2ArenaSuiteRubbleShape shapeBuilder;

        /// <summary>
        /// Kind 1 entries are dust driven by the Dust member; Kind 2 entries are sparks whose
        /// Position and Velocity are integrated here. These are the two kinds this class adds. A
        /// negative Age keeps an entry hidden and unmoved.
        /// </summary>
        struct Debris {
            public Vector2 Position, Velocity, UV;
            public float Age, Life, Size, Angle, Spin, Grow, Alpha;
            public int Kind, Seed;
            public MM2ArenaSuiteDebrisChoreography.Dust Dust;
        }

        /// <summary>
        /// A slab extruded from Outline. The front face sits at -Thickness/2, and the back cap at
        /// +Thickness/2 is scaled by BackScale and shifted by BackShift. Picture is 1 for chunks
        /// cut from the picture and 0 for chips; it goes to the shader and gates landing dust.
        /// UVOffset maps an outline point back to the texel it came from.
        /// </summary>
        sealed class FracturePiece
        {
            public Vector2 Origin, UVOffset, BackShift;
            public Vector3 Grain;
            public float Inner, Thickness, BackScale, Picture;
            public MM2ArenaSuiteDebrisChoreography.Body Motion;
            public readonly List<Vector2> Outline = new List<Vector2>();
            public Quaternion Rotation = Quaternion.identity;
        }

        readonly List<Debris> debris = new List<Debris>();
        readonly MM2ArenaSuiteDebrisChoreography choreo = new MM2ArenaSuiteDebrisChoreography();
        readonly List<FracturePiece> fractures = new List<FracturePiece>();
        readonly List<Vector2> shapePoints = new List<Vector2>();
        readonly List<Vector2> shapeHull = new List<Vector2>();
        readonly List<MM2ArenaSuiteRubbleShape.Cell> shapeCells = new List<MM2ArenaSuiteRubbleShape.Cell>();
        int builtDebrisCount = -1;
        /// <summary>
        /// Reseeded from the CellId hash on reset and from the impact seed at each impact, so
        /// shapes drawn from it follow the seed.
        /// </summary>
        System.Random random = new System.Random(1);

        // shared mesh build lists
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Vector2> uv0 = new List<Vector2>();
        readonly List<Vector2> uv1 = new List<Vector2>();
        readonly List<Vector4> uv1v = new List<Vector4>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> trisA = new List<int>();
        readonly List<int> trisB = new List<int>();

        public MM2ArenaSuiteDestruction Destruction { get; private set; }
        public MM2ArenaSuiteData.Theme Theme { get; private set; }
        public string BackgroundSource { get; private set; }

        /// <summary>
        /// Incremented once per Rebuild call.
        /// </summary>
        public int StructuralRebuilds { get; private set; }     // topology + offsets
        public int FieldUploads { get; private set; }           // GPU destruction field
        public int ExposedFaceSegments { get; private set; }
        /// <summary>
        /// Counts both particle entries and fracture pieces.
        /// </summary>
        public int ActiveDebris { get { return debris.Count + fractures.Count; } }
        public MM2Duel PresentationOwner { get; set; }         // set by MM2Duel
        public int ActiveFracturePieces { get { return fractures.Count; } }
        public int ChunkViews { get { return chunks.Count; } }
        public int SyncedRevision { get { return syncedRevision; } }

        // True for the paired cells, named "<arena>--<kind>".
        public bool PairedCell
        {
            get
            {
                // Example: for CellId "a--b", dash is 1 and "b" is parsed as a kind. A "--" at
                // position 0 or no "--" at all gives false.
                int dash = CellId == null ? -1 : CellId.IndexOf("--", System.StringComparison.Ordinal);
                MM2TerrainKind k;
                return dash > 0 && MM2ArenaSuiteData.TryKind(CellId.Substring(dash + 2), out k) && MM2TerrainSelection.Paired(k);
            }
        }

        // True when a cell-specific background image is being displayed; otherwise
        // a shared, tone-matched world plate stands in.
        public bool BackgroundIsPerCell
        {
            // The "cell:" prefix comes from the source string that LoadBackground returns through
            // its out parameter.
            get { return BackgroundSource != null && BackgroundSource.StartsWith("cell:"); }
        }

        public MM2SuiteSkyExtension Sky { get { return sky; } }
        public MM2SuiteForegroundApron Apron { get { return apron; } }

        public bool FieldReady
        {
            // True once the texture holds the tracker's current field version; ResetTerrain throws
            // if its sync leaves this false.
            get { return Destruction != null && uploadedFieldVersion == Destruction.FieldVersion; }
        }

        /// <summary>
        /// Adapts the terrain's Hit result to the out-parameter form the choreography's sweep
        /// callback takes; the outs are copied from hit whether or not there was a contact.
        /// </summary>
        bool ModelSweep(float ax, float ay, float bx, float by, float r, out float hx, out float hy, out float nx, out float ny)
        {
            MM2LayeredTerrain.Hit hit;
            bool result = Model.Sweep(ax, ay, bx, by, r, out hit);
            hx = hit.X;
            hy = hit.Y;
            nx = hit.NormalX;
            ny = hit.NormalY;
            return result;
        }

        /// <summary>
        /// Order matters: Data, images and Theme must exist before Configure reads them, the field
        /// texture must be made and uploaded before materials bind it, and the sky must be attached
        /// before FitBackground reads it. Throws on a second call, on a cell that is not approved,
        /// and when any of the four shaders is missing.
        /// </summary>
        public void Initialize(string arenaId, MM2TerrainKind kind, MM2ArenaCatalog.Bundle bundle, Camera camera)
        {
            if (Model != null)
                throw new System.InvalidOperationException("Suite arena already initialized");
            if (!MM2ArenaSuiteData.Approved(arenaId, kind))
                throw new System.InvalidOperationException("Not an approved suite cell: " + arenaId + "/" + kind);

            ArenaId = arenaId;
            Kind = kind;
            CellId = MM2ArenaSuiteData.CellId(arenaId, kind);
            viewCamera = camera;
            Data = MM2ArenaSuiteData.Load(CellId);
            foreground = Resources.Load<Texture2D>(MM2ArenaSuiteData.PathFor(CellId, "foreground"));
            mask = Resources.Load<Texture2D>(MM2ArenaSuiteData.PathFor(CellId, "mask"));
            string source;
            plate = MM2ArenaSuiteData.LoadBackground(CellId, arenaId, out source);
            BackgroundSource = source;
            // A fallback plate only logs a warning; setup carries on with tone matching switched
            // on below.
            if (!BackgroundIsPerCell)
                Debug.LogWarning("MM2_SUITE_BACKGROUND_FALLBACK " + CellId + " uses " + source + " (no exact per-cell background; tone-matched world plate)");
            // Runs before any GPU resource is made, so images that fail here leave no materials or
            // meshes behind.
            MM2ArenaSuiteData.ValidateImages(Data, foreground, mask, plate);

            Shader frontShader = Shader.Find("Moonmail2/Arena Suite Foreground");
            Shader rockShader = Shader.Find("Moonmail2/Arena Suite Rock");
            Shader backgroundShader = Shader.Find("Moonmail2/Arena Suite Background");
            Shader debrisShader = Shader.Find("Moonmail2/Arena Suite Debris");
            if (!frontShader || !rockShader || !backgroundShader || !debrisShader)
                throw new System.InvalidOperationException("Suite shaders unavailable (Resources/ArenaSuite/*.shader): " + CellId);

            Theme = MM2ArenaSuiteData.ThemeFor(arenaId);
            Model = new MM2LayeredTerrain(Data.columns, Data.rows, Data.cellSize, Data.bottomY);
            Destruction = new MM2ArenaSuiteDestruction(Data.columns, Data.rows, Data.cellSize, Data.bottomY, Data.cells, Data.visualCells);

            // One texel per terrain cell, with linear color data (last argument). Bilinear
            // filtering lets the shader blend between neighbouring cells, and clamping stops the
            // edges from wrapping.
            field = new Texture2D(Data.columns, Data.rows, TextureFormat.RGBA32, false, true) { name = CellId + " / live destruction field" };
            field.filterMode = FilterMode.Bilinear;
            field.wrapMode = TextureWrapMode.Clamp;
            UploadField();

            fill = Downsample(foreground, 128);
            plateLow = Downsample(plate, 128);
            maskLow = Downsample(mask, 128);

            Texture2D soil = bundle != null && bundle.soil ? bundle.soil : null;
            // An Alpha8 mask tells every material to read only the mask's alpha channel.
            bool alphaMask = mask.format == TextureFormat.Alpha8;

            front = Configure(new Material(frontShader) { name = CellId + " / registered clean scene" }, soil, alphaMask);
            front.SetFloat("_UseField", 1f);
            cover = Configure(new Material(frontShader) { name = CellId + " / physical cover occlusion" }, soil, alphaMask);
            cover.SetFloat("_UseField", 1f);
            cover.SetFloat("_CoverPass", 1f);
            // Unlike front and cover, this material has _UseField at 0; its vertices sample the
            // picture at their source cells (see MovingVertex) while being drawn elsewhere.
            moving = Configure(new Material(frontShader) { name = CellId + " / moving material (source UV)" }, soil, alphaMask);
            moving.SetFloat("_UseField", 0f);
            rock = Configure(new Material(rockShader) { name = CellId + " / exposed fractured interior" }, soil, alphaMask);
            rock.SetVector("_Fracture", FractureShading(arenaId));

            backgroundMaterial = Configure(new Material(backgroundShader) { name = CellId + " / clean scene + revealed plate" }, null, alphaMask);
            backgroundMaterial.SetTexture("_PlateTex", plate);
            backgroundMaterial.SetTexture("_FillTex", fill);
            backgroundMaterial.SetTexture("_PlateLowTex", plateLow);
            backgroundMaterial.SetTexture("_MaskLowTex", maskLow);
            // A per-cell plate gets no tone match and a coherent plate, and a fallback plate gets
            // tone matching. A paired cell with its own plate turns tone matching on, coherence
            // off, and also tone-matches the reveal.
            backgroundMaterial.SetFloat("_ToneMatch", BackgroundIsPerCell ? 0f : 1f);
            backgroundMaterial.SetFloat("_CoherentPlate", 1f);
            backgroundMaterial.SetFloat("_RevealToneMatch", 0f);
            if (PairedCell && BackgroundIsPerCell)
            {
                backgroundMaterial.SetFloat("_ToneMatch", 1f);
                backgroundMaterial.SetFloat("_CoherentPlate", 0f);
                backgroundMaterial.SetFloat("_RevealToneMatch", 1f);
            }

            debrisMaterial = Configure(new Material(debrisShader) { name = CellId + " / debris rock" }, soil, alphaMask);
            debrisMaterial.SetTexture("_FillTex", fill);
            // A copy of the debris material drawn later, in queue 3001, with depth writes off; it
            // renders the debris mesh's second submesh.
            dustMaterial = new Material(debrisMaterial) { name = CellId + " / debris dust", renderQueue = 3001 };
            dustMaterial.SetFloat("_ZWrite", 0f);
            dustMaterial.SetFloat("_SrcBlend", 5f);
            dustMaterial.SetFloat("_DstBlend", 10f);

            pictureMesh = BuildPicture(PictureZ);
            faceMesh = NewMesh("exposed faces");
            rubbleMesh = NewMesh("settled rubble");
            debrisMesh = NewMesh("debris");
            backgroundMesh = NewMesh("background");
            Child("Foreground picture", pictureMesh, front);
            // Built from the same quad as the picture, but at CoverZ and drawn with the cover
            // pass.
            coverMesh = BuildPicture(CoverZ);
            Child("Physical cover in carrier lane", coverMesh, cover);
            Child("Exposed rock faces", faceMesh, rock);
            // Rubble and falling chunks take two materials because Apply gives every moving mesh
            // two submeshes.
            Child("Settled rubble", rubbleMesh, moving, rock);
            Child("Background", backgroundMesh, backgroundMaterial);
            Child("Debris", debrisMesh, debrisMaterial, dustMaterial);

            // Attached before FitBackground, because FitBackground leaves the area above the plate
            // to the sky when one exists.
            sky = MM2SuiteSkyExtension.Attach(transform, Data, arenaId, fill, backgroundMaterial, viewCamera);
            apron = MM2SuiteForegroundApron.TryAttach(transform, Data, arenaId);
            FitBackground(true);
            ResetTerrain();
        }

        /// <summary>
        /// Binds the textures and frame parameters that all materials share. The rock texture flag
        /// is set only when a soil texture exists; otherwise it keeps the shader's default. The
        /// arena palette is applied after the shared values.
        /// </summary>
        Material Configure(Material m, Texture rockTexture, bool alphaMask)
        {
            m.SetTexture("_MainTex", foreground);
            m.SetTexture("_MaskTex", mask);
            m.SetTexture("_FieldTex", field);
            m.SetFloat("_MaskAlphaOnly", alphaMask ? 1f : 0f);
            m.SetVector("_FieldSize", new Vector4(Data.columns, Data.rows, Data.cellSize, Data.bottomY));
            m.SetColor("_RockLight", Theme.Light);
            m.SetColor("_RockDark", Theme.Dark);
            m.SetColor("_Dust", Theme.Dust);
            m.SetColor("_Accent", Theme.Accent);
            m.SetVector("_Frame", new Vector4(Data.ArtSpan, Data.viewHeight, Data.upY, Data.upZ));
            // The third component is a flag, 1 only when the art has a cut band.
            m.SetVector("_Cut", new Vector4(Data.cutSeamX, Data.cutWidth, Data.cutWidth > 0f ? 1f : 0f, Data.cutBand));
            if (rockTexture)
            {
                m.SetTexture("_RockTex", rockTexture);
                m.SetFloat("_HasRockTex", 1f);
            }
            MM2ArenaSuiteBlacksitePalette.Apply(m, ArenaId);
            return m;
        }

        /// <summary>
        /// Arena ids without a case take the default vector.
        /// </summary>
        public static Vector4 FractureShading(string arenaId)
        {
            switch (arenaId)
            {
                case "lunar-brutalist-v2": return new Vector4(0.85f, 0.10f, 0f, 0.85f);
                case "lunar-bauhaus-v2":   return new Vector4(0.55f, 0.14f, 0.05f, 0.9f);
                case "lunar-glass":        return new Vector4(0.15f, 0.45f, 0.55f, 1.25f);
                case "lunar-polar":        return new Vector4(0.30f, 0.35f, 0.30f, 1.10f);     // ice
                default:      return new Vector4(0.60f, 0.22f, 0.06f, 1f);
            }
        }

        /// <summary>
        /// 32-bit indices let a dynamic mesh pass 65535 vertices; MarkDynamic suits meshes that are
        /// rewritten often.
        /// </summary>
        static Mesh NewMesh(string label)
        {
            var mesh = new Mesh { name = "Suite " + label, indexFormat = IndexFormat.UInt32 };
            mesh.MarkDynamic();
            return mesh;
        }

        /// <summary>
        /// Parented without keeping world position, so each child sits at its parent's origin.
        /// Shadow casting is off, but shadows are received.
        /// </summary>
        GameObject Child(string label, Mesh mesh, params Material[] materials)
        {
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            return go;
        }

        // Halves the texture until it is no more than twice the target width.
        static RenderTexture Downsample(Texture source, int width)
        {
            // Example with target 128: a 1024-wide source blits to 512, then 256, then 128 and
            // stops because 64 < 128; a 1000-wide source stops at 250. A source narrower than 256
            // gets one blit at its own width.
            Texture current = source;
            RenderTexture temporary = null;
            int w = source.width, h = source.height;
            while (w / 2 >= width)
            {
                w /= 2;
                // Height halves in step with width but never drops below one pixel.
                h = Mathf.Max(1, h / 2);
                RenderTexture next = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                next.filterMode = FilterMode.Bilinear;
                Graphics.Blit(current, next);
                // Each pass frees the previous temporary once its contents are blitted onward, so
                // at most two are held at once.
                if (temporary) RenderTexture.ReleaseTemporary(temporary);
                temporary = next;
                current = next;
            }
            var result = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "Suite excursion fill" };
            result.filterMode = FilterMode.Bilinear;
            result.wrapMode = TextureWrapMode.Clamp;
            Graphics.Blit(current, result);
            if (temporary) RenderTexture.ReleaseTemporary(temporary);
            return result;
        }

        /// <summary>
        /// Spans the world width from the image top down to the image bottom, but never below the
        /// model's bottom. uv0 holds art coordinates and uv1 holds world coordinates, which the
        /// shader uses for field lookup.
        /// </summary>
        Mesh BuildPicture(float z = PictureZ)
        {
            float left = 0f, right = Data.WorldWidth;
            float bottom = Mathf.Max(Data.bottomY, Data.ImageBottomY);
            float top = Data.ImageTopY;
            var mesh = new Mesh { name = CellId + " / pinned picture" };

            if (Data.cutWidth > 0f)
            {
                // The art has a band cut out at the seam: the world is drawn in
                // three strips whose art coordinates skip the cut.
                float seam = Data.cutSeamX;
                float bandEnd = seam + Data.cutBand;
                float span = Data.ArtSpan;
                // The V coordinate comes from Data.UV; U is the art X divided by the full art
                // span.
                Vector2 Uv(float artX, float y)
                {
                    Vector2 t = Data.UV(0f, y);
                    t.x = artX / span;
                    return t;
                }
                float[] worldX = { left, seam, bandEnd, right };
                // Example: seam 10, cutBand 2, cutWidth 3 and world width 20 give world strips
                // 0–10, 10–12 and 12–20 drawn with art 0–10, 10–15 and 15–23. The middle strip
                // squeezes art over the band, and the right strip is shifted by the cut width.
                float[] artX = { left, seam, bandEnd + Data.cutWidth, right + Data.cutWidth };
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                var world = new List<Vector2>();
                var tris = new List<int>();
                for (int s = 0; s < 3; s++)
                {
                    // A strip narrower than 1e-5 is skipped, such as a seam at 0 or a cutBand of
                    // 0.
                    if (worldX[s + 1] - worldX[s] < 1e-5f) continue;
                    int start = verts.Count;
                    verts.Add(Data.Project(worldX[s], bottom, z));
                    verts.Add(Data.Project(worldX[s], top, z));
                    verts.Add(Data.Project(worldX[s + 1], top, z));
                    verts.Add(Data.Project(worldX[s + 1], bottom, z));
                    uvs.Add(Uv(artX[s], bottom));
                    uvs.Add(Uv(artX[s], top));
                    uvs.Add(Uv(artX[s + 1], top));
                    uvs.Add(Uv(artX[s + 1], bottom));
                    world.Add(new Vector2(worldX[s], bottom));
                    world.Add(new Vector2(worldX[s], top));
                    world.Add(new Vector2(worldX[s + 1], top));
                    world.Add(new Vector2(worldX[s + 1], bottom));
                    tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                }
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                mesh.SetUVs(1, world);
                var backs = new List<Vector3>();
                for (int i = 0; i < verts.Count; i++) backs.Add(Vector3.back);
                mesh.SetNormals(backs);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                return mesh;
            }

            // Without a cut, one quad maps the world rectangle straight through Data.UV.
            mesh.vertices = new[] { Data.Project(left, bottom, z), Data.Project(left, top, z), Data.Project(right, top, z), Data.Project(right, bottom, z) };
            mesh.uv = new[] { Data.UV(left, bottom), Data.UV(left, top), Data.UV(right, top), Data.UV(right, bottom) };
            mesh.uv2 = new[] { new Vector2(left, bottom), new Vector2(left, top), new Vector2(right, top), new Vector2(right, bottom) };
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns the arena to its registered state: debris and fracture pieces are dropped, chunk
        /// views go back to the pool, cells are reloaded, destruction is reset and random is
        /// reseeded. The counters go back to -1 so that SyncMesh rebuilds everything without
        /// spawning impact debris.
        /// </summary>
        public void ResetTerrain()
        {
            if (Model == null)
                throw new System.InvalidOperationException("Suite arena not initialized");
            debris.Clear();
            fractures.Clear();
            // Cleared directly because StepDebris does not clear the mesh again while
            // builtDebrisCount... is simply reset below; the next frame with debris rewrites it.
            debrisMesh.Clear();
            builtDebrisCount = -1;
            foreach (var v in chunks.Values) Recycle(v);
            chunks.Clear();
            lastDelta.Clear();
            Model.LoadRegisteredCells(Data.columns, Data.rows, Data.cells);
            Destruction.Reset();
            random = new System.Random(CellId.GetHashCode());
            syncedRevision = lastRemoved = lastSettled = lastFalling = -1;
            SyncMesh();
            if (!FieldReady)
                throw new System.InvalidOperationException("Suite field not uploaded after reset: " + CellId);
        }

        /// <summary>
        /// Turns the registration's spawn records into anchors and resolves them against the live
        /// model, so the spawns follow the terrain as it stands now.
        /// </summary>
        public MM2LayeredSpawn[] Spawns(int teamSize)
        {
            if (Model == null)
                throw new System.InvalidOperationException("Suite arena not initialized");
            var anchors = new List<MM2ArenaSuiteSpawns.Anchor>();
            foreach (MM2ArenaSuiteData.Spawn s in Data.spawns)
                anchors.Add(new MM2ArenaSuiteSpawns.Anchor { Side = s.side, Slot = s.slot, X = s.x, Y = s.y });
            return MM2ArenaSuiteSpawns.Resolve(Model, anchors, teamSize, CellId);
        }

        public float BackgroundAbove { get { return 0f; } }
        public float BackgroundBelow { get { return 0f; } }

        public float MaxArtLift(Camera camera)
        {
            // Example: ImageTopY 20, upY 1 and orthographicSize 5 give (20 - 7) * 1 - 5 = 8. With
            // no camera the result is 0.
            float top = (Data.ImageTopY - 7f) * Data.upY;
            if (!camera) return 0f;
            return top - camera.orthographicSize;
        }

        void LateUpdate()
        {
            // Nothing syncs or moves while the presentation owner is paused offline.
            if (PresentationOwner != null && PresentationOwner.OfflinePresentationPaused)
                return;
            if (Model == null)
                return;

            SyncMesh();
            // Clamped so that one long frame advances debris by at most 1/30 s. Syncing first lets
            // debris spawned by a rebuild step in the same frame.
            StepDebris(Mathf.Min(Time.deltaTime, 1f / 30f));
            FitBackground(false);    // no-ops while the camera/sky size are unchanged
        }

        public void SyncMesh()
        {
            // Does nothing when the model's revision has not moved since the last sync.
            if (Model == null || syncedRevision == Model.Revision) return;
            bool structural = Model.RemovedCells != lastRemoved
                || Model.SettledChunks != lastSettled
                || Model.FallingCount != lastFalling;
            // A change in removed cells, settled chunks or falling count forces a rebuild;
            // otherwise offsets are tried, and a mismatch in the set of bodies also falls back to
            // Rebuild.
            if (!structural) structural = !UpdateChunkOffsets();
            if (structural) Rebuild();
            syncedRevision = Model.Revision;
        }

        // a falling chunk only moves down: offsets only, no vertices.
        bool UpdateChunkOffsets()
        {
            lowest.Clear();
            foreach (var r in Model.Rectangles())
            {
                // Body 0 is fixed terrain and has no view.
                if (r.Body == 0) continue;
                float y;
                lowest[r.Body] = lowest.TryGetValue(r.Body, out y) ? Mathf.Min(y, r.Bottom) : r.Bottom;
            }
            bool ok = (lowest.Count == chunks.Count);
            foreach (var p in chunks)
            {
                float y;
                // A view whose body is gone makes the result false; the caller then rebuilds,
                // which discards these offsets.
                if (!lowest.TryGetValue(p.Key, out y)) { ok = false; continue; }
                p.Value.Delta = y - p.Value.CaptureLowest;
                lastDelta[p.Key] = p.Value.Delta;
                p.Value.Root.transform.localPosition = new Vector3(0f, p.Value.Delta, 0);
            }
            return ok;
        }

        /// <summary>
        /// Recaptures the render cells. The field texture and faces are rebuilt only when the field
        /// version changed, rubble is rebuilt every time, and every falling chunk is rebuilt into a
        /// fresh view with zero offset.
        /// </summary>
        void Rebuild()
        {
            StructuralRebuilds++;
            Destruction.Capture(Model.RenderCells());

            if (Destruction.FieldVersion != uploadedFieldVersion)
            {
                UploadField();
                BuildFaces();
            }

            float lowestRubble;
            BuildMoving(rubbleMesh, Destruction.Rubble, out lowestRubble);   // on the settled floor

            foreach (var p in chunks) Recycle(p.Value);
            chunks.Clear();
            foreach (var c in Destruction.Falling)
            {
                ChunkView v = chunkPool.Count > 0 ? chunkPool.Pop() : NewChunk();
                v.Body = c.Key;
                v.Delta = 0f;
                v.Root.SetActive(true);
                v.Root.transform.localPosition = Vector3.zero;
                // The captured lowest Y becomes the reference that later offsets are measured
                // from.
                BuildMoving(v.Mesh, c.Value, out v.CaptureLowest);
                chunks[c.Key] = v;
            }

            // A settled piece whose support is gone falls again.
            for (int i = 0; i < fractures.Count; i++)
            {
                var f = fractures[i];
                // Probes 0.03 below the piece's contact point; if no terrain is there, the piece
                // is set moving again.
                if (f.Motion.Settled && !Model.Contains(f.Motion.X, f.Motion.Y - f.Motion.Contact - 0.03f))
                    MM2ArenaSuiteDebrisChoreography.Unsettle(ref f.Motion);
            }

            // Debris comes before lastDelta is cleared, because Origin reads the offsets to place
            // destroyed cells of bodies that were falling.
            if (Destruction.Destroyed.Count > 0 && syncedRevision >= 0)
                SpawnDebris();

            lastDelta.Clear();
            lastRemoved = Model.RemovedCells;
            lastSettled = Model.SettledChunks;
            lastFalling = Model.FallingCount;
        }

        void UploadField()
        {
            // Copies the field array into mip 0; Apply(false) uploads it without building mips.
            field.SetPixelData(Destruction.Field, 0);
            field.Apply(false);
            uploadedFieldVersion = Destruction.FieldVersion;
            FieldUploads++;
        }

        ChunkView NewChunk()
        {
            var v = new ChunkView { Mesh = NewMesh("falling chunk") };
            v.Root = Child("Falling chunk", v.Mesh, moving, rock);
            return v;
        }

        void Recycle(ChunkView v) { v.Mesh.Clear(); v.Root.SetActive(false); chunkPool.Push(v); }

        // ---- the exposed fracture faces ---------------------------------------

        // The fracture rebuild's counters: exposed panels and contour chains.
        public int ExposedFacePanels { get { return fracture.Panels; } }
        public int ExposedFaceChains { get { return fracture.Chains; } }

        readonly MM2ArenaSuiteFractureFaces fracture = new MM2ArenaSuiteFractureFaces();

        /// <summary>
        /// Converts the fracture builder's vertices: positions are projected, uv0 samples the
        /// picture at the sample point, uv1 carries distance along and depth, and the color carries
        /// tone, row and cavity.
        /// </summary>
        void BuildFaces()
        {
            ClearLists();
            fracture.Build(Destruction.Contour, Destruction.SolidAt);
            foreach (var v in fracture.Vertices)
            {
                vertices.Add(Data.Project(v.X, v.Y, v.Z));
                normals.Add(new Vector3(v.NX, v.NY, v.NZ));
                uv0.Add(Data.UV(v.SampleX, v.SampleY));
                uv1.Add(new Vector2(v.Along, v.Depth));
                colors.Add(new Color(v.Tone, v.Row, v.Cavity, 1f));
            }
            trisB.AddRange(fracture.Triangles);
            ExposedFaceSegments = fracture.Segments;
            Apply(faceMesh, false);
        }

        // ---- moving material: falling chunks and settled rubble ---------------

        public int MovingPieces { get; private set; }

        /// <summary>
        /// Leaves the mesh empty and lowestY infinite when there are no pieces. Pieces are sorted
        /// in place, by Y then X, so the shape builder always sees the same order. Each output
        /// piece becomes a triangle fan around its centre.
        /// </summary>
        void BuildMoving(Mesh mesh, List<MM2ArenaSuiteDestruction.Piece> pieces, out float lowestY)
        {
            ClearLists();
            lowestY = float.PositiveInfinity;
            if (pieces.Count == 0)
            {
                mesh.Clear();
                return;
            }
            if (shapeBuilder == null)
                shapeBuilder = new MM2ArenaSuiteRubbleShape(Data.columns, Data.cellSize, Data.bottomY);

            // The minimum is taken over the unsorted input and becomes the CaptureLowest of a
            // chunk view.
            foreach (var piece in pieces) lowestY = Mathf.Min(lowestY, piece.Y);
            pieces.Sort((a, b) =>
            {
                int k = a.Y.CompareTo(b.Y);
                return k == 0 ? a.X.CompareTo(b.X) : k;
            });
            shapeCells.Clear();
            foreach (var piece in pieces)
                shapeCells.Add(new MM2ArenaSuiteRubbleShape.Cell { X = piece.X, Y = piece.Y, Source = piece.Source, VisualRun = Destruction.VisualRun(piece.Source) });
            shapeBuilder.Build(shapeCells);

            var shape = shapeBuilder;
            MovingPieces = shape.Pieces.Count;
            foreach (var g in shape.Pieces)
            {
                int fan = vertices.Count;
                MovingVertex(g.CentreX, g.CentreY, g.OffsetX, g.OffsetY);
                for (int i = 0; i < g.Count; i++)
                    MovingVertex(shape.PointsX[g.Start + i], shape.PointsY[g.Start + i], g.OffsetX, g.OffsetY);
                // Example: 4 outline points with the centre at index 10 give triangles (10,12,11),
                // (10,13,12), (10,14,13) and (10,11,14).
                for (int i = 0; i < g.Count; i++) { trisA.Add(fan); trisA.Add(fan + 1 + (i + 1) % g.Count); trisA.Add(fan + 1 + i); }
            }
            Apply(mesh, true);
        }

        // Drawn where it is now, sampled where it came from.
        void MovingVertex(float x, float y, float ox, float oy)
        {
            // Subtracting the piece's offset gives its source position. Example: x 5, y 2 with
            // offset (0,-1) samples the picture at (5,3) while drawing at (5,2).
            float sx = x - ox, sy = y - oy;
            vertices.Add(Data.Project(x, y, ChunkZ));
            normals.Add(Vector3.back);
            uv0.Add(Data.UV(sx, sy));
            uv1.Add(new Vector2(sx, sy));
        }

        void ClearLists()
        {
            vertices.Clear(); normals.Clear(); uv0.Clear(); uv1.Clear();
            uv1v.Clear(); colors.Clear(); trisA.Clear(); trisB.Clear();
        }

        /// <summary>
        /// Leaves the mesh cleared when nothing was emitted. Colors are set only when there is one
        /// per vertex, which holds for faces but not for moving material.
        /// </summary>
        void Apply(Mesh mesh, bool twoMaterials)
        {
            mesh.Clear();
            if (vertices.Count == 0) return;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(1, uv1);
            if (colors.Count == vertices.Count) mesh.SetColors(colors);
            if (twoMaterials)
            {
                mesh.subMeshCount = 2;
                mesh.SetTriangles(trisA, 0, false);
                mesh.SetTriangles(trisB, 1, false);
            }
            else
            {
                mesh.subMeshCount = 1;
                mesh.SetTriangles(trisB, 0, false);
            }
            mesh.RecalculateBounds();
        }

        // ---- fragment debris: pieces of the break -----------------------------

        public const int MaxChunksPerImpact = 7;
        /// <summary>
        /// RetireOverflow begins retiring pieces past this count.
        /// </summary>
        public const int MaxFracturePieces = 110;

        /// <summary>
        /// The caller only calls this when at least one cell was destroyed, so the centroid
        /// division has n &gt; 0. Both the choreography and random are seeded from the impact seed.
        /// Large chunks come first, then coarse and fine chips, one overflow pass, then a binding
        /// puff, ground dust, sparks and a dust overflow pass.
        /// </summary>
        void SpawnDebris()
        {
            var destroyed = Destruction.Destroyed; int n = destroyed.Count;
            choreo.Begin(Destruction.ImpactSeed);
            random = new System.Random(Destruction.ImpactSeed);
            // The origins are filled before SpawnFractures, which partitions and reads them by
            // index in step with destroyed.
            originX.Clear(); originY.Clear();
            Vector2 centroid = Vector2.zero;
            float lowestY = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = Origin(destroyed[i]);
                originX.Add(p.x); originY.Add(p.y); centroid += p;
                lowestY = Mathf.Min(lowestY, p.y);
            }
            centroid /= n;
            SpawnFractures(destroyed, centroid);

            int chip = MM2ArenaSuiteDebrisChoreography.ChipCount(n);
            int fine = MM2ArenaSuiteDebrisChoreography.FineCount(n);
            // Example: chip 3 and fine 5 give indices 0–2 with radii 0.035–0.08 as coarse chips,
            // and indices 3–7 with radii 0.014–0.028 as fine chips.
            for (int i = 0; i < chip + fine; i++)
            {
                int k = choreo.Pick(n);
                SpawnChip(new Vector2(originX[k], originY[k]), centroid, destroyed[k],
                    i < chip ? choreo.Range(0.035f, 0.08f) : choreo.Range(0.014f, 0.028f),
                    i >= chip);
            }
            RetireOverflow();     // one call, after every piece the impact will spawn exists

            int groundN = MM2ArenaSuiteDebrisChoreography.GroundDustCount(n);
            int sparkN = MM2ArenaSuiteDebrisChoreography.GlintCount(n, Theme.Sparks);
            int atom = destroyed[n / 2];
            // The puff samples the picture at the middle destroyed cell's centre.
            AddDust(choreo.BindingPuff(centroid.x, centroid.y, n, Data.cellSize), Data.UV(Destruction.CenterX(atom), Destruction.CenterY(atom)));
            for (int i = 0; i < groundN; i++)
            {
                int k = choreo.Pick(n);
                int s = destroyed[k];
                float y = Destruction.GroundBelow(originX[k], lowestY, 1.5f);
                AddDust(choreo.GroundDust(originX[k], y, centroid.x), Data.UV(Destruction.CenterX(s), Destruction.CenterY(s)));
            }
            for (int i = 0; i < sparkN; i++)
            {
                int k = choreo.Pick(n);
                int s = destroyed[k];
                Vector2 p = new Vector2(originX[k], originY[k]);
                Vector2 dir = p - centroid + new Vector2(choreo.Range(-0.15f, 0.15f), choreo.Range(-0.05f, 0.2f));
                // Points outward from the centroid with jitter; a direction of near-zero length
                // falls back to straight up.
                dir = dir.sqrMagnitude < 1e-4f ? Vector2.up : dir.normalized;
                debris.Add(new Debris { Kind = 2, Position = p, UV = Data.UV(Destruction.CenterX(s), Destruction.CenterY(s)), Seed = random.Next(1 << 20), Velocity = dir * choreo.Range(2.5f, 4f) + Vector2.up * choreo.Range(0.5f, 1.5f), Size = choreo.Range(0.012f, 0.02f), Life = choreo.Range(0.08f, 0.16f), Alpha = 0.6f });
            }
            RetireDustOverflow();
        }

        void AddDust(MM2ArenaSuiteDebrisChoreography.Dust d, Vector2 uv)
        {
            debris.Add(new Debris { Kind = 1, Dust = d, UV = uv, Seed = random.Next(1 << 20) });
        }

        // Past the cap the oldest pieces are retired; well past it they go at once.
        void RetireOverflow()
        {
            int over = fractures.Count - MaxFracturePieces;
            for (int i = 0; i < fractures.Count && over > 0; i++, over--)
            {
                // FracturePiece is a class, so retiring through f changes the stored piece.
                var f = fractures[i]; MM2ArenaSuiteDebrisChoreography.Retire(ref f.Motion);
            }
            const int live = MaxFracturePieces + 25;
            if (fractures.Count > live) fractures.RemoveRange(0, fractures.Count - live);
        }

        // Same rule for dust and sparks.
        void RetireDustOverflow()
        {
            int over = debris.Count - MaxDebris;
            for (int i = 0; i < debris.Count && over > 0; i++, over--)
            {
                var d = debris[i];
                if (d.Kind == 1) MM2ArenaSuiteDebrisChoreography.Retire(ref d.Dust);
                else d.Life = Mathf.Min(d.Life, d.Age + 0.05f);
                // Debris is a struct, so the changed copy must be written back.
                debris[i] = d;
            }
            const int live = MaxDebris + 14;
            if (debris.Count > live) debris.RemoveRange(0, debris.Count - live);
        }

        // Where the destroyed cell actually was: a falling chunk's own fall is added.
        Vector2 Origin(int source)
        {
            var o = Destruction.DestroyedOrigins[source];
            return new Vector2(o.X, o.Y + (o.Body != 0 && lastDelta.TryGetValue(o.Body, out float d) ? d : 0f));
        }

        int[] assignment = new int[0];
        readonly List<float> originX = new List<float>(), originY = new List<float>();

        /// <summary>
        /// Partition gives each origin a group index and returns the group count. A group's square
        /// cell corners are hulled into an outline, and the mean source-minus-origin offset becomes
        /// its UV offset. The assignment array only grows.
        /// </summary>
        void SpawnFractures(List<int> destroyed, Vector2 centroid)
        {
            int n = destroyed.Count;
            if (assignment.Length < n) assignment = new int[n];
            int count = choreo.Partition(originX, originY, assignment);
            float h = Data.cellSize * 0.5f;
            for (int g = 0; g < count; g++)
            {
                shapePoints.Clear();
                Vector2 mean = Vector2.zero; int size = 0, first = -1;
                for (int i = 0; i < n; i++)
                {
                    if (assignment[i] != g) continue;
                    if (first < 0) first = i;
                    size++;
                    Vector2 p = new Vector2(originX[i], originY[i]);
                    int atom = destroyed[i]; mean += new Vector2(Destruction.CenterX(atom), Destruction.CenterY(atom)) - p;
                    shapePoints.Add(p + new Vector2(-h, -h));
                    shapePoints.Add(p + new Vector2(h, -h));
                    shapePoints.Add(p + new Vector2(h, h));
                    shapePoints.Add(p + new Vector2(-h, h));
                }
                if (size == 0) continue;
                if (size < MM2ArenaSuiteDebrisChoreography.MinChunkCells)
                {
                    // a small group falls as one chip instead
                    SpawnChip(new Vector2(originX[first], originY[first]), centroid,
                        destroyed[first], Mathf.Sqrt(size) * Data.cellSize * 0.6f, false);
                    continue;
                }
                MM2ArenaSuiteDebrisShape.Hull(shapePoints, shapeHull);
                if (shapeHull.Count < 3) continue;
                // The second argument is drawn from 5 to 7.
                MM2ArenaSuiteDebrisShape.Simplify(shapeHull, 5 + random.Next(3));

                var f = new FracturePiece { Picture = 1f, UVOffset = mean / size };
                f.Origin = MM2ArenaSuiteDebrisShape.Break(shapeHull, random, 0.008f, f.Outline);
                Launch(f, centroid, false, false);
            }
        }

        void SpawnChip(Vector2 p, Vector2 centroid, int source, float radius, bool fine)
        {
            // The UV offset runs from the launch point to the destroyed cell's centre, so the
            // shard shows that cell's picture.
            var f = new FracturePiece { Picture = 0, Origin = p, UVOffset = new Vector2(Destruction.CenterX(source), Destruction.CenterY(source)) - p };
            MM2ArenaSuiteDebrisShape.Shard(random, radius, f.Outline);
            Launch(f, centroid, true, fine);
        }

        void Launch(FracturePiece p, Vector2 centroid, bool chip, bool fine)
        {
            float radius = MM2ArenaSuiteDebrisShape.MeanRadius(p.Outline);
            p.Inner = MM2ArenaSuiteDebrisShape.Inradius(p.Outline);
            p.Motion = chip
                ? choreo.LaunchChip(p.Origin.x, p.Origin.y, centroid.x, centroid.y, radius, fine)
                : choreo.LaunchChunk(p.Origin.x, p.Origin.y, centroid.x, centroid.y, radius, p.Inner);
            // Chips are at least 0.012 thick; chunks are clamped to 0.025–0.22. Example: a chunk
            // of radius 0.2 with factor 0.7 gets 0.14.
            p.Thickness = chip ? Mathf.Max(0.012f, radius * choreo.Range(0.6f, 1f)) : Mathf.Clamp(radius * choreo.Range(0.5f, 0.85f), 0.025f, 0.22f);
            p.BackScale = chip ? choreo.Range(0.5f, 0.8f) : choreo.Range(0.62f, 0.88f);
            // The back cap is offset by up to 15% of the radius on each axis.
            p.BackShift = new Vector2(choreo.Range(-.15f, .15f), choreo.Range(-.15f, .15f)) * radius;
            p.Grain = new Vector3(choreo.Range(-50, 50), choreo.Range(-50, 50), choreo.Range(-50, 50));
            fractures.Add(p);
        }

        void StepFractures(float dt)
        {
            // Pieces are given a floor one unit below the image bottom.
            float floor = Data.ImageBottomY - 1f;
            if (sweepFn == null) sweepFn = ModelSweep;          // allocate once, not per swept body
            for (int i = fractures.Count - 1; i >= 0; i--)
            {
                var f = fractures[i];
                // Worked out before Step moves the piece: it must be unsettled and its delay
                // reached this frame, and only then does it spin.
                bool armed = !f.Motion.Settled && f.Motion.Age + dt >= f.Motion.Delay;
                bool landed;
                if (!MM2ArenaSuiteDebrisChoreography.Step(ref f.Motion, dt, sweepFn, floor, out landed))
                    { fractures.RemoveAt(i); continue; }
                if (armed)
                {
                    var ax = new Vector3(f.Motion.SpinX, f.Motion.SpinY, f.Motion.SpinZ);
                    float angle = ax.magnitude;
                    // The spin vector's length is the angular speed in radians per second and its
                    // direction the axis; the rotation is composed onto the existing one.
                    if (angle > 1e-4f) f.Rotation = Quaternion.AngleAxis(angle * dt * Mathf.Rad2Deg, ax / angle) * f.Rotation;
                }
                // Only picture chunks raise landing dust, and only while the dust list is under
                // its cap.
                if (landed && f.Picture > 0 && debris.Count < MaxDebris)
                    AddDust(choreo.LandingDust(f.Motion.X, f.Motion.Y - f.Motion.Contact, f.Motion.Radius), Data.UV(f.Origin.x + f.UVOffset.x, f.Origin.y + f.UVOffset.y));
            }
        }

        /// <summary>
        /// Emits one slab into the shared lists: a front fan, a back cap and one side quad per
        /// outline edge, all in trisA. uv1v's first two values are rim and face: the front uses the
        /// inradius at its centre and 0 at its edge, the back cap uses 1 and 1, and sides use 0 at
        /// the front edge and 1 at the back.
        /// </summary>
        void EmitFracture(FracturePiece p)
        {
            var outline = p.Outline; int n = outline.Count;
            if (n < 3) return;
            float fade = MM2ArenaSuiteDebrisChoreography.Alpha(in p.Motion);
            float half = p.Thickness * 0.5f;
            // Settled pieces shrink from 100% toward 90% as they fade; this shared field must be
            // set before any DebrisVertex call for this piece.
            emitScale = p.Motion.Settled ? 0.9f + 0.1f * fade : 1f;
            // Example: radius 0.05 gives zs 1; radius 0.5 gives 0.13 / 0.7, about 0.19.
            float zs = 0.13f / Mathf.Max(p.Motion.Radius * 1.4f, 0.13f);   // depth < a cell, so it never crosses the foreground
            Quaternion q = p.Rotation;
            Vector3 front = q * Vector3.back, back = -front;

            int fan = vertices.Count;
            DebrisVertex(p, q, zs, fade, new Vector3(0, 0, -half), front, p.Inner, 0, Vector2.zero);
            for (int i = 0; i < n; i++)
                DebrisVertex(p, q, zs, fade, new Vector3(outline[i].x, outline[i].y, -half), front, 0, 0, outline[i]);
            // The outline runs counter-clockwise, so the front fan winds centre, i+1, i to face -z
            // and the back cap winds centre, i, i+1 to face +z, each away from the slab.
            for (int i = 0; i < n; i++) { trisA.Add(fan); trisA.Add(fan + 1 + (i + 1) % n); trisA.Add(fan + 1 + i); }
            int cap = vertices.Count;
            DebrisVertex(p, q, zs, fade, new Vector3(p.BackShift.x, p.BackShift.y, half), back, 1, 1, p.BackShift);
            for (int i = 0; i < n; i++)
            {
                Vector2 o = outline[i] * p.BackScale + p.BackShift;
                DebrisVertex(p, q, zs, fade, new Vector3(o.x, o.y, half), back, 1, 1, o);
            }
            for (int i = 0; i < n; i++) { trisA.Add(cap); trisA.Add(cap + 1 + i); trisA.Add(cap + 1 + (i + 1) % n); }

            for (int i = 0; i < n; i++)
            {
                Vector2 a0 = outline[i], a1 = outline[(i + 1) % n];
                Vector2 b0 = a0 * p.BackScale + p.BackShift, b1 = a1 * p.BackScale + p.BackShift;
                Vector3 f0 = new Vector3(a0.x, a0.y, -half), f1 = new Vector3(a1.x, a1.y, -half);
                Vector3 k0 = new Vector3(b0.x, b0.y, half), k1 = new Vector3(b1.x, b1.y, half);
                // The normal is checked against the quad's centre and flipped if it points inward,
                // then rotated with the piece.
                Vector3 nrm = Vector3.Cross(f1 - f0, k0 - f0).normalized;       // local outward, then rotated
                Vector3 middle = (f0 + f1 + k0 + k1) * 0.25f;
                if (Vector3.Dot(nrm, new Vector3(middle.x, middle.y, 0)) < 0) nrm = -nrm;
                nrm = q * nrm;
                int s = vertices.Count;
                DebrisVertex(p, q, zs, fade, f0, nrm, 0, 1, a0);
                DebrisVertex(p, q, zs, fade, f1, nrm, 0, 1, a1);
                DebrisVertex(p, q, zs, fade, k1, nrm, 1, 1, b1);
                DebrisVertex(p, q, zs, fade, k0, nrm, 1, 1, b0);
                trisA.Add(s); trisA.Add(s + 1); trisA.Add(s + 2);
                trisA.Add(s); trisA.Add(s + 2); trisA.Add(s + 3);
            }
        }
        // `grain` carries each vertex's fragment-seeded offset to the shader.
        readonly List<Vector3> grain = new List<Vector3>();

        // `emitScale` shrinks a settled piece as it fades out.
        float emitScale = 1f;

        /// <summary>
        /// The local point is scaled and rotated, then its xy is added to the piece's position,
        /// while its z is scaled by zs around DebrisZ. uv0 samples the source texel next to the
        /// piece's source centre, and alpha carries the fade.
        /// </summary>
        void DebrisVertex(FracturePiece p, Quaternion q, float zs, float fade,
            Vector3 local, Vector3 normal, float rim, float face, Vector2 source)
        {
            Vector3 v = q * (local * emitScale);
            vertices.Add(Data.Project(p.Motion.X + v.x, p.Motion.Y + v.y, DebrisZ + v.z * zs));
            normals.Add(normal);
            uv0.Add(Data.UVSide(p.Origin.x + p.UVOffset.x + source.x, p.Origin.y + p.UVOffset.y + source.y, p.Origin.x + p.UVOffset.x));
            uv1v.Add(new Vector4(rim, face, 0f, p.Picture));
            colors.Add(new Color(1f, 1f, 1f, fade));
            // Must be added once per vertex here and in EmitDebris, because ClearLists does not
            // clear grain and its count must match the vertices.
            grain.Add(local + p.Grain);
        }

        void StepDebris(float dt)
        {
            // Fractures step first; landing dust they add is then stepped by the loop below in the
            // same frame.
            StepFractures(dt);
            if (debris.Count == 0 && fractures.Count == 0)
            {
                // nothing left: clear the mesh once, not every frame
                if (debrisMesh.vertexCount > 0) debrisMesh.Clear();
                // When nothing is live, the mesh is cleared only if it still has vertices.
                builtDebrisCount = 0;
                return;
            }
            for (int i = debris.Count - 1; i >= 0; i--)
            {
                Debris d = debris[i];
                if (d.Kind == 1)     // dust is the shared particle model
                {
                    // A dust entry whose model reports it finished is removed.
                    if (!MM2ArenaSuiteDebrisChoreography.StepDust(ref d.Dust, dt)) { debris.RemoveAt(i); continue; }
                    debris[i] = d;
                    continue;
                }
                d.Age += dt;
                if (d.Age >= d.Life) { debris.RemoveAt(i); continue; }
                if (d.Age >= 0)
                {
                    // Constant-gravity step: position advances by v·dt - 4.9·dt², and velocity
                    // drops by 9.8·dt.
                    Vector2 next = d.Position + d.Velocity * dt + Vector2.down * (4.9f * dt * dt);
                    d.Velocity += Vector2.down * (9.8f * dt);
                    MM2LayeredTerrain.Hit hit;
                    if (Model.Sweep(d.Position.x, d.Position.y, next.x, next.y, 0.02f, out hit))
                    {
                        next = new Vector2(hit.X, hit.Y);
                        // A spark that hits terrain snaps to the contact point and keeps at most
                        // 0.03 s of life.
                        d.Age = Mathf.Max(d.Age, d.Life - 0.03f);
                    }
                    d.Position = next;
                }
                debris[i] = d;
            }

            // The whole debris mesh is rebuilt each frame from the surviving pieces and particles.
            ClearLists();
            grain.Clear();
            foreach (var f in fractures) EmitFracture(f);
            foreach (var d in debris) EmitDebris(d);

            builtDebrisCount = debris.Count;
            builtDebrisStatic = false;
            debrisMesh.Clear();
            if (vertices.Count == 0) return;
            debrisMesh.SetVertices(vertices);
            debrisMesh.SetNormals(normals);
            debrisMesh.SetUVs(0, uv0);
            debrisMesh.SetUVs(1, uv1v);
            // Channel 1 holds the 4D values and channel 2 the grain offsets.
            debrisMesh.SetUVs(2, grain);
            debrisMesh.SetColors(colors);
            debrisMesh.subMeshCount = 2;   // one mesh, two draws: rock pieces and dust
            debrisMesh.SetTriangles(trisA, 0, false);
            debrisMesh.SetTriangles(trisB, 1, false);
            debrisMesh.RecalculateBounds();
        }

        /// <summary>
        /// d is a copy, so writing the dust position into it does not change the list. Sparks are
        /// stretched three times their width along their velocity. Corners run (-1,-1), (-1,1),
        /// (1,1), (1,-1).
        /// </summary>
        void EmitDebris(Debris d)
        {
            if (d.Kind == 1)      // dust is the shared particle model, in world space
            {
                if (d.Dust.Age < 0) return;
                d.Position = new Vector2(d.Dust.X, d.Dust.Y);
                d.Angle = d.Dust.Angle;
            }
            else if (d.Age < 0) return;
            float fade = d.Kind == 1 ? MM2ArenaSuiteDebrisChoreography.DustAlpha(in d.Dust) : (1f - d.Age / d.Life) * d.Alpha;
            float width = d.Kind == 1 ? MM2ArenaSuiteDebrisChoreography.DustSize(in d.Dust) : d.Size;
            float c = Mathf.Cos(d.Angle), s = Mathf.Sin(d.Angle);
            Vector2 along = new Vector2(c, s), across = new Vector2(-s, c);
            if (d.Kind == 2)
            {
                Vector2 dir = d.Velocity.sqrMagnitude > 0.01f ? d.Velocity.normalized : Vector2.up;
                along = dir * 3f;
                across = new Vector2(-dir.y, dir.x);
            }

            int start = vertices.Count;
            for (int i = 0; i < 4; i++)
            {
                float a = i == 0 || i == 1 ? -1 : 1;
                float b = i == 0 || i == 3 ? -1 : 1;
                Vector2 o = (along * a + across * b) * (width * 0.5f);
                vertices.Add(Data.Project(d.Position.x + o.x, d.Position.y + o.y, -2.2f));
                normals.Add(Vector3.back);
                uv0.Add(d.UV);
                grain.Add(Vector3.zero);
                // The seed's low 10 bits become a value from 0 to 1; for example, seed 2049 gives
                // 1/1023.
                uv1v.Add(new Vector4(a, b, d.Kind, (d.Seed & 1023) / 1023f));
                colors.Add(new Color(1, 1, 1, fade));
            }
            trisB.Add(start); trisB.Add(start + 1); trisB.Add(start + 2); trisB.Add(start); trisB.Add(start + 2); trisB.Add(start + 3);
        }

        // ---- the backdrop covers the camera's view ----------------------------

        Vector4 lastBackgroundRect;

        /// <summary>
        /// Starts from the picture plus a 0.5 margin, with the top margin only when there is no
        /// sky. An orthographic camera widens this to cover its view. Example: size 5 gives half
        /// 5.35, and aspect 1.6 gives halfW about 8.56. Rebuilds only when forced or when the
        /// rectangle moved by at least 0.001.
        /// </summary>
        void FitBackground(bool force)
        {
            float left = -0.5f, right = Data.WorldWidth + 0.5f;
            float bottom = Data.ImageBottomY - 0.5f;
            float top = Data.ImageTopY + (sky ? 0f : 0.5f);
            if (viewCamera && viewCamera.orthographic)
            {
                // the backdrop covers the camera's own view, plus a margin
                Vector3 up = viewCamera.transform.up, cameraRight = viewCamera.transform.right, pos = viewCamera.transform.position;
                float half = viewCamera.orthographicSize * 1.03f + 0.2f;
                float halfW = half * viewCamera.aspect;
                // Recovers the camera's height along world Y by dividing by up.y; the 1e-4 floor
                // keeps the division finite.
                float cz = Vector3.Dot(pos, up) / Mathf.Max(1e-4f, up.y);
                float cx = Vector3.Dot(pos, cameraRight);
                left = Mathf.Min(left, cx - halfW); right = Mathf.Max(right, cx + halfW);
                bottom = Mathf.Min(bottom, cz - half / Mathf.Max(1e-4f, up.y));
                // With the sky in play, the sky extension covers what is above the plate.
                if (!sky) top = Mathf.Max(top, cz + half / Mathf.Max(1e-4f, up.y));
            }
            var rect = new Vector4(left, bottom, right, top);
            if (!force && (rect - lastBackgroundRect).sqrMagnitude < 1e-6f) return;
            lastBackgroundRect = rect;
            backgroundMesh.Clear();
            backgroundMesh.SetVertices(new List<Vector3> { Data.Project(left, bottom, BackgroundZ),
                Data.Project(left, top, BackgroundZ), Data.Project(right, top, BackgroundZ), Data.Project(right, bottom, BackgroundZ) });
            backgroundMesh.SetUVs(0, new List<Vector2> { Data.BackdropUV(left, bottom), Data.BackdropUV(left, top), Data.BackdropUV(right, top), Data.BackdropUV(right, bottom) });
            backgroundMesh.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
            backgroundMesh.RecalculateBounds();
        }

        // ---- lifetime ---------------------------------------------------------

        void OnDestroy()
        {
            var all = new List<Object> { pictureMesh, coverMesh, faceMesh, rubbleMesh, backgroundMesh, debrisMesh,
                front, cover, moving, rock, backgroundMaterial, debrisMaterial, dustMaterial, field, fill, plateLow, maskLow };
            foreach (var p in chunks) all.Add(p.Value.Mesh);
            foreach (var v in chunkPool) all.Add(v.Mesh);
            foreach (var o in all) if (o)
            {
                if (Application.isPlaying) Destroy(o); else DestroyImmediate(o);
            }
        }
    }
}
