/*
 * Builds and rebuilds the visible mesh for a strip of terrain split into eight chunks of 48
 * columns each, with 0.125 units per column, so columns run from x 0 to 48; the first and last
 * chunks also cover the image margins outside that range. The constructor loads a texture of fixed
 * size and a shader, scans the texture once for a copper pipe in each column, and creates one
 * child object per chunk with a dynamic mesh of five submeshes. Build(chunk) refills shared
 * scratch lists through Strip, BaseFacade and Fracture, then adds stones and copper stubs in
 * Details, and uploads the result into that chunk's mesh. The scratch lists are shared by all
 * chunks, while triangle counts, fragment feet and stub ends are kept per chunk and read back
 * through the public counters and indexers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    /// <summary>
    /// The registered columns as the long side of the world prism. The surface and each new cross-section are
    /// one RGBA projection; the side and a glowing pipe come from the same pixels. A mineable column removes only below its cap and
    /// uses the corresponding rock layer of the same projection. Every regenerated chunk owns
    /// its bounded fractures and procedural stones, plus copper knockout stubs.
    /// </summary>
    public sealed class MM2ApprovedRidgeSkin : IDisposable
    {
        /// <summary>
        /// Number of submeshes. The submesh index is the position in the materials array: 0 is the
        /// front projection, 1 and 2 are the interiors, and 3 and 4 both use the fracture material.
        /// The triangles array must hold exactly this many lists.
        /// </summary>
        const int Slots = 5;
        public const int FractureSlot = 3;
        public const int DetailSlot = 4;

        /// <summary>
        /// Fixed light direction, normalized once, used by Shade to bake brightness into vertex
        /// colours.
        /// </summary>
        static readonly Vector3 Light = new Vector3(-0.35f, 0.75f, -0.55f).normalized;

        readonly MM2Terrain terrain;
        readonly Material front, fracture;
        readonly Material[] materials;
        /// <summary>
        /// Indexed by chunk 0..7. Each chunk has its own mesh and its own object in the scene.
        /// </summary>
        readonly Mesh[] meshes = new Mesh[8];
        /// <summary>
        /// Per-chunk triangle totals over all submeshes. FractureTriangleCount draws on a separate
        /// array that counts only slots 3 and 4.
        /// </summary>
        readonly int[] counts = new int[8];
        readonly int[] fractureCounts = new int[8];
        /// <summary>
        /// Scratch buffers shared by every chunk. Build clears them, fills them and uploads them,
        /// so one Build must finish before the next begins.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>(4096);
        readonly List<Vector2> uv = new List<Vector2>(4096);
        readonly List<Color> colors = new List<Color>(4096);
        readonly List<int>[] triangles = { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        /// <summary>
        /// Per-chunk outputs, cleared only when that chunk is rebuilt. The public totals therefore
        /// combine the latest build of every chunk.
        /// </summary>
        readonly List<Vector3>[] fragmentFeet = new List<Vector3>[8];
        /// <summary>
        /// Each entry is (stub root x, stub root y, support y at the last sample, pipe
        /// half-thickness), as written at the end of CopperStub.
        /// </summary>
        readonly List<Vector4>[] stubEnds = new List<Vector4>[8];

        // The pipe is found by an upward scan of the original RGBA surface.
        readonly float[] pipeY = new float[385];
        /// <summary>
        /// Half-thickness of the pipe found in each column, clamped to 0.04..0.12. It stays 0 where
        /// pipeY is NaN.
        /// </summary>
        readonly float[] pipeHalf = new float[385];

        // Small per-fragment reusable closed rings.
        readonly Vector3[] foot = new Vector3[6], crown = new Vector3[6];
        readonly Vector3[] stub = new Vector3[4], stubTop = new Vector3[4], stubBottom = new Vector3[4];

        /// <summary>
        /// Chunks that have never been built add 0, because their counts entries keep their default
        /// value.
        /// </summary>
        public int TriangleCount
        {
            get { int sum = 0; foreach (int count in counts) sum += count; return sum; }
        }

        /// <summary>
        /// Goes up by one on every Build, so a caller can compare revisions to tell that some
        /// chunk's mesh has changed.
        /// </summary>
        public int Revision { get; private set; }
        public bool FractureShaderBound { get; private set; }
        public bool CopperScanAvailable { get; private set; }

        public int FractureTriangleCount
        {
            get { int sum = 0; foreach (int count in fractureCounts) sum += count; return sum; }
        }

        public int FragmentCount
        {
            get { int sum = 0; foreach (var feet in fragmentFeet) sum += feet.Count; return sum; }
        }

        /// <summary>
        /// Treats the feet of all chunks as one flat sequence in chunk order. For example, if chunk
        /// 0 holds 3 feet and chunk 1 holds 5, index 4 returns chunk 1's entry 1. An index past the
        /// end throws.
        /// </summary>
        public Vector3 FragmentFoot(int index)
        {
            foreach (var feet in fragmentFeet)
            {
                if (index < feet.Count) return feet[index];
                index -= feet.Count;
            }
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        public int CopperStubCount
        {
            get { int sum = 0; foreach (var stubs in stubEnds) sum += stubs.Count; return sum; }
        }

        /// <summary>
        /// Uses the same flat indexing across chunks as FragmentFoot.
        /// </summary>
        public Vector4 CopperStubEnd(int index)
        {
            foreach (var stubs in stubEnds)
            {
                if (index < stubs.Count) return stubs[index];
                index -= stubs.Count;
            }
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        /// <summary>
        /// interiors must supply at least two materials, for slots 1 and 2. Everything is created
        /// eagerly here, so Build can be called for any chunk straight away.
        /// </summary>
        public MM2ApprovedRidgeSkin(MM2Terrain owner, Material[] interiors)
        {
            terrain = owner;
            Texture2D image = Resources.Load<Texture2D>("ApprovedRidge/foreground");
            Shader approved = Shader.Find("Moonmail2/Approved Ridge");
            // The size must be exactly 1918 by 820, because ScanCopper turns UVs into pixel
            // indices with those same constants.
            if (image == null || approved == null || image.width != 1918 || image.height != 820)
                throw new InvalidOperationException("Approved Ridge exact RGBA/shader unavailable; refusing generic fallback.");
            front = new Material(approved) { name = "Approved Ridge / original RGBA / stable world projection" };
            front.SetTexture("_MainTex", image);
            // The same detail map is bound to both the front and the fracture material.
            Texture2D detail = MM2TurquoiseFinishAssets.Detail("ApprovedRidge/foreground", image);
            front.SetTexture("_DetailMap", detail);

            Shader fractureShader = Shader.Find("Moonmail2/Approved Ridge Fracture");
            FractureShaderBound = fractureShader != null;
            // A missing fracture shader does not replace terrain with the generic fallback: the exact
            // approved shader still carries the same texture.
            fracture = FractureShaderBound ? new Material(fractureShader) { name = "Approved Ridge / fracture from same rock" }
                                           : new Material(front) { name = "Approved Ridge / fracture (exact shader fallback)" };
            fracture.SetTexture("_MainTex", image);
            fracture.SetTexture("_DetailMap", detail);
            // Only set when the material exposes the property, since the fallback copy of the
            // front material may not have it.
            if (fracture.HasProperty("_DustColor")) fracture.SetColor("_DustColor", MM2ApprovedRidge.DustColor);
            // Slots 3 and 4 share one material but stay separate submeshes. Fracture faces go into
            // slot 3, while stones and copper go into slot 4.
            materials = new[] { front, interiors[0], interiors[1], fracture, fracture };
            // Must run before any Build, because CopperStub reads pipeY and pipeHalf.
            ScanCopper(image);
            for (int chunk = 0; chunk < 8; chunk++)
            {
                fragmentFeet[chunk] = new List<Vector3>(32);
                stubEnds[chunk] = new List<Vector4>(4);
                GameObject go = new GameObject("Approved Ridge / registered cut mesh " + chunk);
                go.transform.SetParent(owner.transform, false);
                meshes[chunk] = new Mesh { name = "Approved Ridge cut columns " + chunk };
                // Marked dynamic because Build replaces this mesh's contents each time the chunk
                // is rebuilt.
                meshes[chunk].MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = meshes[chunk];
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                // Every renderer gets all five materials, matching the Slots submeshes that Build
                // always sets.
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = true;
            }
        }

        /// <summary>
        /// For each column, walks upward one texel at a time, from FrontY(height) to
        /// FrontY(decorationTop) + 0.03, sampling the texture at z = -1.2, and keeps the longest
        /// run of copper-coloured samples. Only the longest run is kept. For example, if
        /// TexelsPerUnit were 40 (up = 0.025), a run of 5 samples gives half = clamp(0.0625, 0.04,
        /// 0.12) = 0.0625.
        /// </summary>
        void ScanCopper(Texture2D image)
        {
            // Resets every column to "no pipe" first, so an unreadable texture leaves all columns
            // without stubs and CopperScanAvailable stays false.
            for (int i = 0; i <= 384; i++) { pipeY[i] = float.NaN; pipeHalf[i] = 0f; }
            // GetPixel needs a readable texture, so the scan returns early without setting
            // CopperScanAvailable.
            if (!image.isReadable) return;
            var data = MM2ApprovedRidge.Data;
            float tex = MM2ApprovedRidge.TexelsPerUnit;
            float up = 1f / tex;
            for (int i = 0; i <= 384; i++)
            {
                float x = i * 0.125f;
                float heightY = data.heights[i];
                float top = data.decorationTop[i];
                // The peripheral copper decoration is below/behind the continuous top and is never launched.
                if (top - heightY < 0.12f) continue;
                float start = MM2ApprovedRidge.FrontY(heightY);
                float end = MM2ApprovedRidge.FrontY(top) + 0.03f;
                // current counts the copper samples in a row, best is the longest such run, and
                // bestY is the y where best last grew, which is the top end of that run.
                int best = 0, current = 0; float bestY = 0f;
                for (float y = start; y <= end; y += up)
                {
                    Vector2 p = MM2ApprovedRidge.UV(new Vector3(x, y, -1.2f));
                    // The pixel index is clamped so that UVs outside 0..1 sample the edge pixel.
                    Color c = image.GetPixel(Mathf.Clamp((int)(p.x * 1918f), 0, 1917), Mathf.Clamp((int)(p.y * 820f), 0, 819));
                    // A copper pixel here is opaque, has red strong and well above green, and has
                    // green slightly above blue and not too dark.
                    bool copper = c.a > 0.5f && c.r > 0.55f && c.r > c.g * 1.4f && c.g > c.b * 1.05f && c.g > 0.2f;
                    if (copper)
                    {
                        current++;
                        if (current > best) { best = current; bestY = y; }
                    }
                    else current = 0;
                }
                // A run shorter than three samples is treated as no pipe.
                if (best < 3) continue;
                float half = Mathf.Clamp(best * up * 0.5f, 0.04f, 0.12f);
                // The centre is the top of the run minus half its length.
                pipeY[i] = bestY - best * up * 0.5f; pipeHalf[i] = half;
            }
            CopperScanAvailable = true;
        }

        /// <summary>
        /// Appends four vertices as triangles a-b-c and a-c-d, and colours them plain white. Unlike
        /// FQuad, it bakes no shading or dust.
        /// </summary>
        void Quad(int slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            // The normal comes from the first triangle only. Slots 1 and 2 use it to choose the UV
            // projection.
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            uv.Add(QuadUV(slot, a, normal)); uv.Add(QuadUV(slot, b, normal));
            uv.Add(QuadUV(slot, c, normal)); uv.Add(QuadUV(slot, d, normal));
            colors.Add(Color.white); colors.Add(Color.white); colors.Add(Color.white); colors.Add(Color.white);
            var target = triangles[slot];
            target.Add(start); target.Add(start + 1); target.Add(start + 2); target.Add(start); target.Add(start + 2); target.Add(start + 3);
        }

        static Vector2 QuadUV(int slot, Vector3 p, Vector3 normal)
        {
            // Slot 0 uses the front world projection. Slot 1 passes true to the solid-terrain UV
            // and every other slot passes false.
            return slot == 0 ? MM2ApprovedRidge.UV(p)
                : MM2SolidTerrainSkin.UV(p, normal, slot == 1);          // front-top or back-bevel sample
        }

        /// <summary>
        /// Normals with positive z are flipped first, so shading is always taken as if the face
        /// looks toward negative z. The result runs from 0.4, when the face points away from the
        /// light, up to 1.06, when it faces the light fully.
        /// </summary>
        static float Shade(Vector3 normal)
        {
            if (normal.z > 0f) normal = -normal;           // baked towards the ridge/camera.
            return 0.4f + 0.66f * Mathf.Max(0f, Vector3.Dot(normal.normalized, Light));
        }

        /// <summary>
        /// Unlike Quad, takes explicit UVs. It bakes the colour as Shade times tint, and a and d
        /// are further darkened by aoLow. Alpha carries dust: a and b get dustA and c and d get
        /// dustB, which the callers use as the x end and the next end.
        /// </summary>
        void FQuad(int slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud,
                   float tint, float aoLow, float dustA, float dustB)
        {
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
            Vector3 normal = Vector3.Cross(b - a, c - a);
            // Falls back to the second triangle when the first has no area, and then to
            // Vector3.back. For example, Fracture's last quad has a == b when the back offset at x
            // is 0.
            if (normal.sqrMagnitude < 1e-12f) normal = Vector3.Cross(c - a, d - a);
            if (normal.sqrMagnitude < 1e-12f) normal = Vector3.back;
            float top = Shade(normal) * tint, low = top * aoLow;
            colors.Add(new Color(low, low, low * 0.98f, dustA));
            colors.Add(new Color(top, top, top * 0.98f, dustA));
            colors.Add(new Color(top, top, top * 0.98f, dustB));
            colors.Add(new Color(low, low, low * 0.98f, dustB));
            var target = triangles[slot];
            target.Add(start); target.Add(start + 1); target.Add(start + 2);
            target.Add(start); target.Add(start + 2); target.Add(start + 3);
        }

        /// <summary>
        /// Flips the normal so it points away from centre, which gives outward shading whatever the
        /// winding. All these triangles go to DetailSlot and use one flat colour.
        /// </summary>
        void FTri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, Vector3 centre, float tint, float dust)
        {
            Vector3 normal = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(normal, (a + b + c) / 3f - centre) < 0f) normal = -normal;
            float shade = Shade(normal) * tint;
            Color color = new Color(shade, shade, shade * 0.98f, dust);
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c);
            uv.Add(ua); uv.Add(ub); uv.Add(uc);
            colors.Add(color); colors.Add(color); colors.Add(color);
            var target = triangles[DetailSlot];
            target.Add(start); target.Add(start + 1); target.Add(start + 2);
        }

        /// <summary>
        /// chunk must be 0..7, matching the arrays of 8. For example, chunk 2 has first = 96 and
        /// last = 144, so it covers x from 12 to 18.
        /// </summary>
        public void Build(int chunk)
        {
            // The shared buffers are emptied so this mesh receives only this chunk's geometry, and
            // this chunk's old feet and stubs are dropped.
            vertices.Clear(); uv.Clear(); colors.Clear();
            foreach (var t in triangles) t.Clear();
            fragmentFeet[chunk].Clear(); stubEnds[chunk].Clear();
            int first = chunk * 48, last = first + 48;
            float x = chunk == 0 ? MM2ApprovedRidge.Data.imageLeft : first * 0.125f;
            // Chunk 0 first gets an extra strip from Data.imageLeft up to 0, and chunk 7 ends with
            // one from 48 to imageLeft + imageSpan.
            if (chunk == 0) Strip(x, 0f);
            for (int i = first; i < last; i++) Strip(i * 0.125f, (i + 1) * 0.125f);
            if (chunk == 7) Strip(48f, MM2ApprovedRidge.Data.imageLeft + MM2ApprovedRidge.Data.imageSpan);
            // Stones and copper stubs are appended to the same buffers after the strips, mostly
            // into slot 4.
            Details(chunk, first, last);
            Mesh mesh = meshes[chunk];
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetColors(colors);
            // All five submeshes are always set, even empty ones, so each mesh matches the five
            // shared materials.
            mesh.subMeshCount = Slots;
            counts[chunk] = 0;
            // Bounds are not computed for each submesh; RecalculateBounds runs once after all of
            // them are set.
            for (int s = 0; s < Slots; s++) { mesh.SetTriangles(triangles[s], s, false); counts[chunk] += triangles[s].Count / 3; }
            // Slot 4 also holds stones and copper stubs, so this counts more than the fracture
            // faces themselves.
            fractureCounts[chunk] = (triangles[FractureSlot].Count + triangles[DetailSlot].Count) / 3;
            // The mesh normals are recomputed from the final geometry. The normals inside Quad and
            // FQuad only served UVs and baked colour.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Revision++;
        }

        /// <summary>
        /// Emits one column from x to next. A column end counts as mined when its base height
        /// exceeds its current height by more than 0.001. The front face sits at z = -1.2, the top
        /// runs from z 0 to 0.8, the back at z 0.8 and the bottom at y = -5.
        /// </summary>
        void Strip(float x, float next)
        {
            float floor = terrain.HeightAt(x), nextFloor = terrain.HeightAt(next);
            float baseA = terrain.BaseHeightAt(x), baseB = terrain.BaseHeightAt(next);
            // Removal belongs to the footprint of the prism being mined; the cap is always one connected surface.
            float dA = MM2ApprovedRidge.DecorationTop(x), dB = MM2ApprovedRidge.DecorationTop(next);
            // Outside 0..48, both ends take the larger decoration top, so the margin strips get a
            // level top edge.
            if (x < 0f || next > 48f) dA = dB = Mathf.Max(dA, dB);
            bool removeA = baseA - floor > 0.001f, removeB = baseB - nextFloor > 0.001f;
            float yA = MM2ApprovedRidge.FrontY(floor), yB = MM2ApprovedRidge.FrontY(nextFloor);
            // The cut depth is computed only for a mined end and is 0 otherwise.
            float cutA = removeA ? MM2ApprovedRidge.FractureProfile(x, baseA - floor) : 0f;
            float cutB = removeB ? MM2ApprovedRidge.FractureProfile(next, baseB - nextFloor) : 0f;
            float bottomY = -5f;
            var data = MM2ApprovedRidge.Data;
            // Front texels below photoFloorY are drawn with slot 2 instead of the slot 0
            // projection. The value is built from the Data view fields and never falls below
            // bottomY.
            float photoFloorY = Mathf.Max(bottomY, 7f + (-0.5f * data.viewHeight + 1.2f * data.upZ) / data.upY);
            // Facade is the original Z=-1.2 long surface and exact source top, broken into lateral source quads.
            BaseFacade(x, next, bottomY, yA - cutA, yB - cutB, photoFloorY);
            // The decoration band is drawn while at least one end is intact. A mined end shrinks
            // it to zero height there; for example, with only B mined, the quad tapers from topA
            // at x down to yB at next.
            if (!removeA || !removeB)
            {
                float topA = removeA ? yA : Mathf.Max(yA, MM2ApprovedRidge.FrontY(dA) + 0.03f);
                float topB = removeB ? yB : Mathf.Max(yB, MM2ApprovedRidge.FrontY(dB) + 0.03f);
                Quad(0, new Vector3(x, yA, -1.2f), new Vector3(x, topA, -1.2f), new Vector3(next, topB, -1.2f), new Vector3(next, yB, -1.2f));
            }
            // With both ends intact, slot 1 draws a bevel from the front y up to the floor at z 0,
            // then a flat top back to z 0.8. Otherwise Fracture draws the opened ground, with 0
            // removal for any intact end.
            if (!removeA && !removeB)
            {
                Quad(1, new Vector3(x, yA, -1.2f), new Vector3(x, floor, 0f), new Vector3(next, nextFloor, 0f), new Vector3(next, yB, -1.2f));
                Quad(1, new Vector3(x, floor, 0f), new Vector3(x, floor, 0.8f), new Vector3(next, nextFloor, 0.8f), new Vector3(next, nextFloor, 0f));
            }
            else Fracture(x, next, floor, nextFloor, removeA ? baseA - floor : 0f, removeB ? baseB - nextFloor : 0f, cutA, cutB);
            // Side caps close the prism only on the outer margin strips.
            if (x < 0f) Quad(2, new Vector3(x, bottomY, 0.8f), new Vector3(x, floor, 0.8f), new Vector3(x, yA - cutA, -1.2f), new Vector3(x, bottomY, -1.2f));
            if (next > 48f) Quad(2, new Vector3(next, bottomY, -1.2f), new Vector3(next, yB - cutB, -1.2f), new Vector3(next, nextFloor, 0.8f), new Vector3(next, bottomY, 0.8f));
            // The bottom and back faces are emitted for every strip.
            Quad(2, new Vector3(x, bottomY, -1.2f), new Vector3(next, bottomY, -1.2f), new Vector3(next, bottomY, 0.8f), new Vector3(x, bottomY, 0.8f));
            Quad(2, new Vector3(x, bottomY, 0.8f), new Vector3(next, bottomY, 0.8f), new Vector3(next, nextFloor, 0.8f), new Vector3(x, floor, 0.8f));
        }

        /// <summary>
        /// Where the top edge crosses photoFloor, the span is split at the crossing. For example,
        /// with topA = 2, topB = -2 and photoFloor = 0, m is the midpoint. Each half then has one
        /// end exactly at photoFloor, so neither strict crossing test passes again and the
        /// recursion is at most one level deep.
        /// </summary>
        void BaseFacade(float x, float next, float floor, float topA, float topB, float photoFloor)
        {
            if ((topA < photoFloor && topB > photoFloor) || (topB < photoFloor && topA > photoFloor))
            {
                float m = Mathf.Lerp(x, next, (photoFloor - topA) / (topB - topA));
                BaseFacade(x, m, floor, topA, photoFloor, photoFloor);
                BaseFacade(m, next, floor, photoFloor, topB, photoFloor);
                return;
            }
            // Slot 0 is drawn only where both ends reach photoFloor. Slot 2 always fills from
            // floor up to the lower of photoFloor and the top.
            if (topA >= photoFloor && topB >= photoFloor)
                Quad(0, new Vector3(x, photoFloor, -1.2f), new Vector3(x, topA, -1.2f), new Vector3(next, topB, -1.2f), new Vector3(next, photoFloor, -1.2f));
            Quad(2, new Vector3(x, floor, -1.2f), new Vector3(x, Mathf.Min(photoFloor, topA), -1.2f),
                 new Vector3(next, Mathf.Min(photoFloor, topB), -1.2f), new Vector3(next, floor, -1.2f));
        }

        /// <summary>
        /// The removal term saturates at removal 3.125, since 3.125 * 0.32 = 1. For example,
        /// removal 1 gives 0.1344 times the noise factor 0.65 + 0.35 * Value.
        /// </summary>
        static float Dust(float x, float removal)
        {
            return Mathf.Clamp01(removal * 0.32f) * 0.42f * (0.65f + 0.35f * MM2TerrNoise.Value(x * 1.9f, 8.3f, 9141));
        }

        /// <summary>
        /// hA and hB are the current heights, rA and rB the removal amounts (0 at an intact end),
        /// and fA and fB the cut depths. It draws the top cap and an inclined debris face. Unless
        /// both splits are tiny, it then adds a crust band and stepped stone layers that move
        /// inward in z.
        /// </summary>
        void Fracture(float x, float next, float hA, float hB, float rA, float rB, float fA, float fB)
        {
            float tex = MM2ApprovedRidge.TexelsPerUnit, length = next - x;
            float sA = MM2ApprovedRidge.FrontY(hA), sB = MM2ApprovedRidge.FrontY(hB);
            float bA = MM2ApprovedRidge.CutBevel(rA), bB = MM2ApprovedRidge.CutBevel(rB);
            float topA = sA - bA, topB = sB - bB;
            // The split is the part of the cut below the bevel, and it is never negative.
            float splitA = Mathf.Max(0f, fA - bA), splitB = Mathf.Max(0f, fB - bB);
            // The crust and debris levels sit below the bevelled top by fractions of the split
            // given by StrataSplit.
            float stratumA = topA - splitA * MM2ApprovedRidge.StrataSplit(x, 0.34f), stratumB = topB - splitB * MM2ApprovedRidge.StrataSplit(next, 0.34f);
            float debrisA = topA - splitA * MM2ApprovedRidge.StrataSplit(x + 11.1f, 0.7f), debrisB = topB - splitB * MM2ApprovedRidge.StrataSplit(next + 11.1f, 0.7f);
            // restA and restB are the bottom of the fracture profile at each end, where the
            // stepped face ends.
            float restA = sA - fA, restB = sB - fB;
            // The step sizes scale with the split: a 10% vertical drop at each ledge, a 14% inward
            // step to the first layer and a 26% inward step to the deepest.
            float peak = splitA * 0.1f, peakB = splitB * 0.1f;
            float split = splitA * 0.14f, splitBackB = splitB * 0.14f;
            float back = splitA * 0.26f, backB = splitB * 0.26f;
            float dA = Dust(x, rA), dB = Dust(next, rB);
            var debris = MM2ApprovedRidge.Donor.Rubble;
            var stone = MM2ApprovedRidge.Donor.Stone;
            var crust = MM2ApprovedRidge.Donor.Crust;
            // srcTop is the source row for the inclined debris face, taken from the debris donor
            // rectangle height.
            float srcTop = MM2ApprovedRidge.DonorRect(debris)[3] - 11f - 1.2f * MM2ApprovedRidge.Data.upZ * tex;
            float dA0 = MM2ApprovedRidge.DonorPx(debris, x, length, x), dA1 = MM2ApprovedRidge.DonorPx(debris, x, length, next);
            float bAt = MM2ApprovedRidge.DonorPx(stone, x, length, x), bAn = MM2ApprovedRidge.DonorPx(stone, x, length, next);
            float cAt = MM2ApprovedRidge.DonorPx(crust, x, length, x), cAn = MM2ApprovedRidge.DonorPx(crust, x, length, next);
            // The top cap at the current floor spans z 0 to 0.8 and uses the cut-cap UVs.
            FQuad(FractureSlot, new Vector3(x, hA, 0f), new Vector3(x, hA, 0.8f), new Vector3(next, hB, 0.8f), new Vector3(next, hB, 0f),
                  MM2ApprovedRidge.CutCapUV(x, length, x, 0f), MM2ApprovedRidge.CutCapUV(x, length, x, 0.8f),
                  MM2ApprovedRidge.CutCapUV(x, length, next, 0.8f), MM2ApprovedRidge.CutCapUV(x, length, next, 0f),
                  0.97f, 1f, dA, dB);
            // The ordinary front stops at the bevelled top. The debris below becomes an inclined pseudo-cut.
            FQuad(FractureSlot, new Vector3(x, topA, -1.2f), new Vector3(x, hA, 0f), new Vector3(next, hB, 0f), new Vector3(next, topB, -1.2f),
                  MM2ApprovedRidge.DonorUV(debris, dA0, srcTop + bA * MM2ApprovedRidge.Data.upY * tex), MM2ApprovedRidge.DonorUV(debris, dA0, srcTop),
                  MM2ApprovedRidge.DonorUV(debris, dA1, srcTop), MM2ApprovedRidge.DonorUV(debris, dA1, srcTop + bB * MM2ApprovedRidge.Data.upY * tex),
                  0.95f, 0.92f, dA * 0.8f, dB * 0.8f);
            // With almost no split at either end, only the cap and the inclined face are drawn.
            if (splitA < 0.004f && splitB < 0.004f) return;
            FQuad(FractureSlot, new Vector3(x, stratumA, -1.2f), new Vector3(x, topA, -1.2f), new Vector3(next, topB, -1.2f), new Vector3(next, stratumB, -1.2f),
                  MM2ApprovedRidge.DonorUV(crust, cAt, 1f + (topA - stratumA) * tex), MM2ApprovedRidge.DonorUV(crust, cAt, 1f),
                  MM2ApprovedRidge.DonorUV(crust, cAn, 1f), MM2ApprovedRidge.DonorUV(crust, cAn, 1f + (topB - stratumB) * tex),
                  1.02f, 0.86f, dA * 0.15f, dB * 0.15f);
            // The face below the crust steps inward in layers of the same stone.
            FQuad(FractureSlot, new Vector3(x, stratumA - peak, -1.2f - split), new Vector3(x, stratumA, -1.2f), new Vector3(next, stratumB, -1.2f), new Vector3(next, stratumB - peakB, -1.2f - splitBackB),
                  MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - stratumA + peak) * tex), MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - stratumA) * tex),
                  MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - stratumB) * tex), MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - stratumB + peakB) * tex),
                  1.04f, 1f, dA * 0.35f, dB * 0.35f);
            FQuad(FractureSlot, new Vector3(x, debrisA, -1.2f - split), new Vector3(x, stratumA - peak, -1.2f - split), new Vector3(next, stratumB - peakB, -1.2f - splitBackB), new Vector3(next, debrisB, -1.2f - splitBackB),
                  MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - debrisA) * tex), MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - stratumA + peak) * tex),
                  MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - stratumB + peakB) * tex), MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - debrisB) * tex),
                  0.96f, 0.84f, 0f, 0f);
            FQuad(FractureSlot, new Vector3(x, debrisA - peak, -1.2f - back), new Vector3(x, debrisA, -1.2f - split), new Vector3(next, debrisB, -1.2f - splitBackB), new Vector3(next, debrisB - peakB, -1.2f - backB),
                  MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - debrisA + peak) * tex), MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - debrisA) * tex),
                  MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - debrisB) * tex), MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - debrisB + peakB) * tex),
                  1f, 1f, dA * 0.2f, dB * 0.2f);
            FQuad(FractureSlot, new Vector3(x, restA, -1.2f - back), new Vector3(x, debrisA - peak, -1.2f - back), new Vector3(next, debrisB - peakB, -1.2f - backB), new Vector3(next, restB, -1.2f - backB),
                  MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - restA) * tex), MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - debrisA + peak) * tex),
                  MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - debrisB + peakB) * tex), MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - restB) * tex),
                  0.88f, 0.72f, 0f, 0f);
            // This closing ledge at the rest level joins z -1.2 to the deepest layer and carries
            // the darkest tint.
            FQuad(FractureSlot, new Vector3(x, restA, -1.2f), new Vector3(x, restA, -1.2f - back), new Vector3(next, restB, -1.2f - backB), new Vector3(next, restB, -1.2f),
                  MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - restA) * tex), MM2ApprovedRidge.DonorUV(stone, bAt, 2f + (topA - restA) * tex),
                  MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - restB) * tex), MM2ApprovedRidge.DonorUV(stone, bAn, 2f + (topB - restB) * tex),
                  0.7f, 1f, 0f, 0f);
        }

        /// <summary>
        /// Positive where the column has been mined below its base height.
        /// </summary>
        float Removal(float x) { return terrain.BaseHeightAt(x) - terrain.HeightAt(x); }
        /// <summary>
        /// From z 0 back the support is the floor height. In front of that, SurfaceY gives the
        /// height on the front slope.
        /// </summary>
        float Support(float x, float z)
        {
            float f = terrain.HeightAt(x);
            return z >= 0f
                ? f
                : MM2ApprovedRidge.SurfaceY(f, terrain.BaseHeightAt(x), z);
        }

        /// <summary>
        /// Walks cells of width 0.26 over the chunk, with four candidate stones per cell. The
        /// hashes are fixed by cell and slot, so the same terrain yields the same stones. Cells
        /// that straddle a chunk boundary are tested by both chunks, but the [x0, x1) check assigns
        /// each stone to one chunk.
        /// </summary>
        void Details(int chunk, int first, int last)
        {
            float x0 = first * 0.125f, x1 = last * 0.125f;
            int cell0 = Mathf.FloorToInt(x0 / 0.26f), cell1 = Mathf.CeilToInt(x1 / 0.26f);
            for (int cell = cell0; cell <= cell1; cell++)
                for (int slot = 0; slot < 4; slot++)
                {
                    float presence = MM2TerrNoise.Hash(cell, slot, 9201);
                    // Slots 0 and 1 appear when the hash is at most 0.6, and slots 2 and 3 when it
                    // is at most 0.48.
                    if (presence > (slot < 2 ? 0.6f : 0.48f)) continue;
                    // The stone's x falls between 0.15 and 0.85 of the cell width.
                    float x = (cell + 0.15f + 0.7f * MM2TerrNoise.Hash(cell, slot, 9203)) * 0.26f;
                    if (x < x0 || x >= x1) continue;
                    float removal = Removal(x);
                    if (removal < 0.2f) continue;
                    // The base radius of 0.045..0.115 is scaled by 0.75..1.15 as removal rises.
                    // For example, removal 0.75 gives t = 0.5 and a factor of 0.95.
                    float r = (0.045f + 0.07f * MM2TerrNoise.Hash(cell, slot, 9205)) * Mathf.Lerp(0.75f, 1.15f, Mathf.Clamp01(removal / 1.5f));
                    if (Removal(x - r) < 0.15f || Removal(x + r) < 0.15f) continue;      // needs support from both sides
                    float jitter = MM2TerrNoise.Hash(cell, slot, 9207);
                    // Each slot uses its own z band: slot 2 from -1.05 + r to -0.62, slot 3 from
                    // -0.62 to -0.18 - r, slot 0 from 0.1 + r to 0.4, and slot 1 from 0.4 to 0.7 -
                    // r.
                    float top = slot == 2 ? Mathf.Lerp(-1.05f + r, -0.62f, jitter)
                              : slot == 1 ? Mathf.Lerp(0.4f, 0.7f - r, jitter)
                              : slot == 0 ? Mathf.Lerp(0.1f + r, 0.4f, jitter)
                              : Mathf.Lerp(-0.62f, -0.18f - r, jitter);
                    float height = 0.05f + 0.08f * MM2TerrNoise.Hash(cell, slot, 9209);
                    bool useStone = MM2TerrNoise.Hash(cell, slot, 9211) > 0.78f;
                    // Five sides when presence is above 0.3, otherwise four, which stays within
                    // the six-entry rings.
                    Fragment(chunk, x, top, r, height, presence > 0.3f ? 5 : 4, MM2TerrNoise.Hash(cell, slot, 9213) * Mathf.PI * 2,
                             useStone ? MM2ApprovedRidge.Donor.Stone : MM2ApprovedRidge.Donor.Rubble,
                             useStone ? 1f : 0.95f, Dust(x, removal) * 0.5f, cell, slot);
                }
            // Copper stubs appear where a scanned pipe column meets a disturbed column.
            for (int i = first; i < last; i++)
            {
                float a = i * 0.125f, b = a + 0.125f;
                bool ra = Removal(a) > 0.001f, rb = Removal(b) > 0.001f;
                if (ra == rb) continue;
                if (ra) CopperStub(chunk, b, -1, i + 1); else CopperStub(chunk, a, 1, i);
            }
        }

        /// <summary>
        /// Places a ring of foot points around (x, z) at 68..100% of radius on the support surface.
        /// Stones on steep ground are rejected. Otherwise it adds a crown ring pulled 38% toward
        /// the centre and raised, plus a tip above the mean foot height, and emits three triangles
        /// per side. Only placed stones add their foot to fragmentFeet.
        /// </summary>
        void Fragment(int chunk, float x, float z, float radius, float height, int sides, float rotation,
                      MM2ApprovedRidge.Donor donor, float tint, float dust, int hashCell, int hashSlot)
        {
            float lo = 1e9f, hi = -1e9f, sum = 0f;
            for (int i = 0; i < sides; i++)
            {
                float a = rotation + i * Mathf.PI * 2 / sides;
                float r = radius * (0.68f + 0.32f * MM2TerrNoise.Hash(hashCell * 7 + i, hashSlot, 9151));
                float px = x + Mathf.Cos(a) * r, pz = z + Mathf.Sin(a) * r;
                float s = Support(px, pz);
                // The foot sinks 0.012 below the surface so no gap shows under the stone.
                foot[i] = new Vector3(px, s - 0.012f, pz);
                lo = Mathf.Min(lo, s); hi = Mathf.Max(hi, s); sum += s;
            }
            float centre = Support(x, z);
            lo = Mathf.Min(lo, centre); hi = Mathf.Max(hi, centre);
            // The allowed spread grows with height; for example, height 0.1 allows 0.11.
            if (hi - lo > 0.05f + height * 0.6f) return;                 // does not bury into a slope
            for (int i = 0; i < sides; i++)
            {
                Vector3 f = foot[i];
                crown[i] = new Vector3(Mathf.Lerp(f.x, x, 0.38f), f.y + 0.012f + height * (0.45f + 0.4f * MM2TerrNoise.Hash(hashCell * 7 + i, hashSlot, 9153)), Mathf.Lerp(f.z, z, 0.38f));
            }
            var tip = new Vector3(x + (MM2TerrNoise.Hash(hashCell, hashSlot, 9155) - 0.5f) * radius * 0.3f, sum / sides + height, z);
            var core = new Vector3(x, centre + height * 0.4f, z);
            var source = MM2ApprovedRidge.DonorRect(donor);
            float tex = MM2ApprovedRidge.TexelsPerUnit;
            // ox and oy pick a random offset inside the donor rectangle so the stone's texel
            // footprint stays inside it, starting at least 1 pixel in.
            float ox = 1f + MM2TerrNoise.Hash(hashCell, hashSlot, 9157) * Mathf.Max(0f, source[2] - 2f - 2f * radius * tex);
            float oy = 1f + MM2TerrNoise.Hash(hashCell, hashSlot, 9159) * Mathf.Max(0f, source[3] - 2f - (2f * radius + height) * tex);
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                // core lies inside the stone and serves as the reference point, so FTri turns
                // every face normal outward.
                FTri(tip, crown[j], crown[i], FUV(donor, tip, x, radius, tip.y, ox, oy), FUV(donor, crown[j], x, radius, tip.y, ox, oy), FUV(donor, crown[i], x, radius, tip.y, ox, oy), core, tint * 1.04f, dust);
                FTri(foot[i], crown[i], crown[j], FUV(donor, foot[i], x, radius, tip.y, ox, oy), FUV(donor, crown[i], x, radius, tip.y, ox, oy), FUV(donor, crown[j], x, radius, tip.y, ox, oy), core, tint, dust * 0.4f);
                FTri(foot[i], crown[j], foot[j], FUV(donor, foot[i], x, radius, tip.y, ox, oy), FUV(donor, crown[j], x, radius, tip.y, ox, oy), FUV(donor, foot[j], x, radius, tip.y, ox, oy), core, tint * 0.9f, dust * 0.4f);
            }
            fragmentFeet[chunk].Add(new Vector3(x, centre, z));
        }

        /// <summary>
        /// Maps a point to donor pixels, counting x from the stone's left edge and y downward from
        /// the tip.
        /// </summary>
        static Vector2 FUV(MM2ApprovedRidge.Donor donor, Vector3 p, float x, float radius, float top, float ox, float oy)
        {
            float tex = MM2ApprovedRidge.TexelsPerUnit;
            return MM2ApprovedRidge.DonorUV(donor, ox + (p.x - x + radius) * tex, oy + (top - p.y) * tex);
        }

        /// <summary>
        /// Samples four points 0.1 apart from the intact edge into the mined side, easing from the
        /// pipe centre down toward support + half. It gives up with no geometry if a later sample
        /// is barely mined. It then draws three textured segments, an end cap, up to two small
        /// bridge stones, and records the stub end.
        /// </summary>
        void CopperStub(int chunk, float xb, int dir, int index)
        {
            // Nothing is drawn for an edge index out of range or a column where the scan found no
            // pipe.
            if (index < 0 || index > 384 || float.IsNaN(pipeY[index])) return;
            float center = pipeY[index], half = pipeHalf[index];
            float lastSupport = 0f;
            for (int n = 0; n <= 3; n++)
            {
                float x = xb + dir * 0.1f * n;
                float r = Removal(x);
                // Returns before emitting anything, so a partly filled stub array is simply
                // abandoned.
                if (n > 0 && r < 0.05f) return;
                float support = MM2ApprovedRidge.FrontY(terrain.HeightAt(x)) - MM2ApprovedRidge.CutBevel(Mathf.Max(0f, r));
                // This is a smoothstep: n = 1 gives 0.259, n = 2 gives 0.741 and n = 3 gives 1.
                float u = n / 3f; u = u * u * (3f - 2f * u);
                // The path never dips below support + half, so the final sample rests exactly at
                // support + half.
                float y = n == 0 ? center : Mathf.Max(support + half, Mathf.Lerp(center, support + half, u));
                // At z = -1.215 the stub sits just in front of the facade plane at -1.2.
                stub[n] = new Vector3(x, y, -1.215f);
                lastSupport = support;
            }
            float[] source = MM2ApprovedRidge.DonorRect(MM2ApprovedRidge.Donor.Copper);
            // Path length is converted to donor pixels so the texture keeps the pipe's
            // thickness-to-length ratio.
            float vPerLength = source[3] / (2f * half), pathLength = 0f;
            for (int i = 0; i <= 3; i++)
            {
                // Tangents use central differences inside the path and one-sided differences at
                // the two ends.
                Vector3 tangent = (stub[Mathf.Min(3, i + 1)] - stub[Mathf.Max(0, i - 1)]).normalized;
                var normal = new Vector3(-tangent.y, tangent.x, 0f) * half;
                // The side offset is kept pointing up, so stubTop is always the upper edge.
                if (normal.y < 0f) normal = -normal;
                stubTop[i] = stub[i] + normal; stubBottom[i] = stub[i] - normal;
            }
            for (int i = 0; i < 3; i++)
            {
                float length = Vector3.Distance(stub[i], stub[i + 1]);
                float ua = 1 + pathLength * vPerLength, ub = 1 + (pathLength + length) * vPerLength;
                pathLength += length;
                var donor = MM2ApprovedRidge.Donor.Copper;
                FQuad(DetailSlot, stubBottom[i], stubTop[i], stubTop[i + 1], stubBottom[i + 1],
                      MM2ApprovedRidge.DonorUV(donor, ua, source[3]), MM2ApprovedRidge.DonorUV(donor, ua, 0),
                      MM2ApprovedRidge.DonorUV(donor, ub, 0), MM2ApprovedRidge.DonorUV(donor, ub, source[3]),
                      1.08f, 0.8f, 0f, i == 2 ? 0.12f : 0f);
            }
            Vector3 root = stub[3], axis = (stub[3] - stub[2]).normalized;
            // The tip reaches 0.9 half-widths beyond the last sample and drops by 0.35
            // half-widths.
            var tip = root + axis * half * 0.9f + new Vector3(0, -half * 0.35f, 0);
            var rootBottom = root + new Vector3(0f, 0f, 1f);
            Vector2 cap = MM2ApprovedRidge.DonorUV(MM2ApprovedRidge.Donor.Copper, 1 + pathLength * vPerLength, source[3] * 0.5f);
            // All three corners share one cap UV. rootBottom, one unit toward +z, is the inside
            // reference for the cap's normal.
            FTri(stubTop[3], stubBottom[3], tip, cap, cap, cap, rootBottom, 0.82f, 0.1f);
            for (int k = 0; k < 2; k++)
            {
                // Two bridge pieces are placed at z -0.9 and -0.58, further along dir for the
                // second.
                float cx = root.x + dir * (0.05f + 0.09f * k), cz = -0.9f + 0.32f * k;
                // Each piece needs mined ground on both sides of it.
                if (Removal(cx - 0.05f) < 0.1f || Removal(cx + 0.05f) < 0.1f) continue;
                float s = Support(cx, cz);
                Vector3 bl = new Vector3(cx - 0.045f, Support(cx - 0.045f, cz - 0.02f) + 0.006f, cz - 0.02f);
                Vector3 br = new Vector3(cx + 0.04f, Support(cx + 0.04f, cz + 0.015f) + 0.006f, cz + 0.015f);
                Vector3 top = new Vector3(cx + 0.005f, s + 0.03f, cz + 0.035f);
                Vector2 bridge = MM2ApprovedRidge.DonorUV(MM2ApprovedRidge.Donor.Copper, 8 + 6 * k, source[3] * 0.4f);
                FTri(bl, br, top, bridge, bridge + new Vector2(0.002f, 0), bridge + new Vector2(0.001f, 0.004f), new Vector3(cx, s - 0.2f, cz), 0.95f, 0.15f);
                // Bridge pieces are also recorded as fragment feet, alongside the stones.
                fragmentFeet[chunk].Add(new Vector3(cx, s, cz));
            }
            stubEnds[chunk].Add(new Vector4(root.x, root.y, lastSupport, half));
        }

        /// <summary>
        /// Uses Destroy while playing and DestroyImmediate in the editor, where Destroy is not
        /// allowed.
        /// </summary>
        static void Release(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Destroys the eight meshes and the two materials created here. The interior materials
        /// were passed in by the caller and are not released.
        /// </summary>
        public void Dispose()
        {
            foreach (Mesh mesh in meshes) Release(mesh);
            Release(front); Release(fracture);
        }
    }
}
