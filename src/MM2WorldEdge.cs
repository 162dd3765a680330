/*
 * Builds and maintains two render-only strips that continue the outermost terrain chunks sideways
 * beyond the terrain's x range. Attach creates a sibling object that takes the terrain's local
 * transform, adds two child mesh renderers to it, and builds them once. Each LateUpdate,
 * SyncIfChanged compares the terrain's VisualRevision and the two source chunks' mesh identity and
 * visibility with what was last built, and it calls Sync only when one of them differs. Sync finds
 * the source chunks through Resolve when needed, and Copy then extrudes each chunk's boundary
 * edges outward and copies its renderer settings. Public static helpers compute extrusion lengths
 * and continued UVs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    // A render-only horizon skirt.  These copies are not a new physics layer:
    // they extrude the boundary edges of the leftmost and rightmost terrain
    // chunks outward, continuing their UVs along the way.
    [DisallowMultipleComponent]
    public sealed class MM2WorldEdge : MonoBehaviour
    {
        /// <summary>
        /// Lower and upper clamp margin that ContinueUV keeps both UV components inside.
        /// </summary>
        public const float EdgeUvInset = 0.00024414062f;
        private MM2Terrain terrain;
        private MeshFilter leftSource, rightSource, leftMirror, rightMirror;
        /// <summary>
        /// Instance IDs of the source meshes last built from; 0 records that no source mesh
        /// existed.
        /// </summary>
        private int syncedLeftMesh, syncedRightMesh;
        private bool syncedLeftEnabled, syncedRightEnabled, syncedValid;
        /// <summary>
        /// Starting at int.MinValue makes the first SyncIfChanged with a null terrain differ from
        /// -1, so the mirrors are cleared once.
        /// </summary>
        private int syncedRevision = int.MinValue;
        private MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// Counts mirrors that have a mesh assigned, even when that mesh is empty after Clear.
        /// </summary>
        public int MirrorCount { get { return (leftMirror != null && leftMirror.sharedMesh != null ? 1 : 0) + (rightMirror != null && rightMirror.sharedMesh != null ? 1 : 0); } }
        public Renderer LeftRenderer { get { return leftMirror != null ? leftMirror.GetComponent<Renderer>() : null; } }
        public Renderer RightRenderer { get { return rightMirror != null ? rightMirror.GetComponent<Renderer>() : null; } }

        /// <summary>
        /// The new object copies the terrain's local position, rotation and scale under the same
        /// parent, so it shares the terrain's frame. It is built immediately, so the strips are
        /// valid before the first LateUpdate. Returns null for a null terrain.
        /// </summary>
        public static MM2WorldEdge Attach(MM2Terrain value) {
            if (value == null) return null;
            Transform parent = value.transform.parent;
            var go = new GameObject("MM2 world-edge continuation (visual only)");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = value.transform.localPosition;
            go.transform.localRotation = value.transform.localRotation;
            go.transform.localScale = value.transform.localScale;
            var edge = go.AddComponent<MM2WorldEdge>();
            edge.terrain = value;
            edge.leftMirror = Mirror(go.transform, "left mirror about x=0", Vector3.zero);
            edge.rightMirror = Mirror(go.transform, "right mirror about x=48", new Vector3(96f, 0f, 0f));
            edge.Sync();
            return edge;
        }
        /// <summary>
        /// Creates one child at the parent's origin with unit scale and an empty dynamic mesh, so
        /// Copy writes vertices already expressed in the edge object's local space.
        /// </summary>
        private static MeshFilter Mirror(Transform parent, string label, Vector3 offset) {
            var go = new GameObject(label.Replace("mirror about", "edge extrusion beyond"));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localScale = Vector3.one;
            var renderer = go.AddComponent<MeshRenderer>();
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = new Mesh { name = label.Replace("mirror about", "edge extrusion beyond") };
            mf.sharedMesh.MarkDynamic();
            return mf;
        }
        /// <summary>
        /// True only when both mirrors exist and neither has been flipped or collapsed on x; Mirror
        /// sets scale to one, so this holds right after Attach.
        /// </summary>
        public bool UsesEdgeExtrusion {
            get { return leftMirror != null && rightMirror != null && leftMirror.transform.localScale.x > 0f && rightMirror.transform.localScale.x > 0f; }
        }
        /// <summary>
        /// Scratch buffers reused by Copy on every rebuild; Copy clears them before refilling, so
        /// nothing carries over between sides.
        /// </summary>
        private readonly List<Vector3> srcV = new List<Vector3>();
        private readonly List<Vector3> dstV = new List<Vector3>();
        private readonly List<Vector3> srcN = new List<Vector3>();
        private readonly List<Vector3> dstN = new List<Vector3>();
        private readonly List<Vector2> srcUV = new List<Vector2>();
        private readonly List<Vector2> dstUV = new List<Vector2>();
        private readonly List<int> srcT = new List<int>();
        private readonly List<List<int>> dstT = new List<List<int>>();
        public int Rebuilds { get; private set; }

        /// <summary>
        /// Change detection runs after Update so edits the terrain makes that frame are already
        /// visible.
        /// </summary>
        private void LateUpdate()
        {
            SyncIfChanged();
        }

        public bool SyncIfChanged()
        {
            // With the terrain gone, Sync clears and hides both strips once; setting the revision
            // to -1 afterwards stops repeated clearing on later frames.
            if (terrain == null) { if (syncedValid || syncedRevision != -1) { Sync(); syncedRevision = -1; } return false; }
            if (leftSource == null || rightSource == null || leftSource.sharedMesh == null || rightSource.sharedMesh == null) Resolve();
            // A rebuild is needed when the revision moved, a source now has a different mesh
            // object, or a source's visibility flipped.
            bool unchanged = syncedValid && syncedRevision == terrain.VisualRevision && SameSource(leftSource, syncedLeftMesh, syncedLeftEnabled) && SameSource(rightSource, syncedRightMesh, syncedRightEnabled);
            if (unchanged) return false;
            Sync();
            return true;
        }
        private static bool SameSource(MeshFilter f, int mesh, bool enabled) {
            // A missing source counts as unchanged only if the last build also had none (ID 0).
            if (f == null || f.sharedMesh == null) return mesh == 0;
            MeshRenderer r = f.GetComponent<MeshRenderer>();
            // Visibility uses the same renderer-enabled and active-in-hierarchy test as Key, so a
            // recorded key and a live check agree.
            return f.sharedMesh.GetInstanceID() == mesh && (r != null && r.enabled && f.gameObject.activeInHierarchy) == enabled;
        }
        private static void Key(MeshFilter f, out int mesh, out bool enabled) {
            mesh = f == null || f.sharedMesh == null ? 0 : f.sharedMesh.GetInstanceID();
            MeshRenderer r = f == null ? null : f.GetComponent<MeshRenderer>();
            enabled = r != null && r.enabled && f.gameObject.activeInHierarchy;
        }

        public void Sync()
        {
            // Counts every call, including ones that only clear.
            Rebuilds++;
            if (terrain == null) { Clear(leftMirror); Clear(rightMirror); syncedValid = false; return; }
            if (leftSource == null || rightSource == null || leftSource.sharedMesh == null || rightSource.sharedMesh == null) Resolve();
            Copy(leftSource, leftMirror, -1);
            Copy(rightSource, rightMirror, +1);
            syncedRevision = terrain.VisualRevision;
            syncedValid = true;
            Key(leftSource, out syncedLeftMesh, out syncedLeftEnabled);
            Key(rightSource, out syncedRightMesh, out syncedRightEnabled);
        }
        /// <summary>
        /// Empties the mesh and hides the renderer; the mesh object itself stays attached for later
        /// rebuilds.
        /// </summary>
        private static void Clear(MeshFilter f) { if (f && f.sharedMesh) f.sharedMesh.Clear(); if (f) f.GetComponent<MeshRenderer>().enabled = false; }

        private void Copy(MeshFilter source, MeshFilter target, int side)
        {
            if (target == null) return;
            MeshRenderer tr = target.GetComponent<MeshRenderer>();
            // A side with no source mesh is emptied and hidden instead of showing stale geometry.
            if (source == null || source.sharedMesh == null) { Clear(target); return; }
            Mesh src = source.sharedMesh;
            // Convert from the live source's local space into this renderer's
            // local space before judging anything.
            Matrix4x4 m = transform.worldToLocalMatrix * source.transform.localToWorldMatrix;
            srcV.Clear(); srcN.Clear(); srcUV.Clear();
            src.GetVertices(srcV); src.GetNormals(srcN); src.GetUVs(0, srcUV);
            // After this transform all positions and normals are in the edge object's space, so
            // plane, edgeX and the tolerances below are measured there.
            for (int i = 0; i < srcV.Count; i++) srcV[i] = m.MultiplyPoint3x4(srcV[i]);
            for (int i = 0; i < srcN.Count; i++) srcN[i] = m.MultiplyVector(srcN[i]).normalized;
            // The outermost x of the source chunk is the boundary plane.
            float plane = side < 0 ? float.PositiveInfinity : float.NegativeInfinity;
            // Left uses the smallest x and right the largest, so the plane is the chunk's outer
            // face on that side.
            foreach (var vv in srcV) plane = side < 0 ? Mathf.Min(plane, vv.x) : Mathf.Max(plane, vv.x);
            // Example: a right chunk ending at x=48 gives length 54-48=6 and edgeX=54; a left
            // chunk starting at 0 gives edgeX=-6.
            float edgeX = plane + side * EdgeExtrusionLength(plane, side);
            float photoUMargin = terrain.MarginPhotoUPerX;
            var sourceMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
            // Submeshes using the terrain surface shader continue their texture
            // by the terrain's margin; others by their own boundary slope.
            dstV.Clear(); dstN.Clear(); dstUV.Clear();
            while (dstT.Count < src.subMeshCount) dstT.Add(new List<int>());
            // dstT only grows, so it is reused across calls; only the first subMeshCount lists are
            // written and read.
            for (int s = 0; s < src.subMeshCount; s++) {
                bool terrainSubmesh = s < sourceMaterials.Length && sourceMaterials[s] != null && sourceMaterials[s].shader.name == "Moonmail2/Terrain Surface";
                dstT[s].Clear();
                srcT.Clear();
                src.GetTriangles(srcT, s);
                for (int tt = 0; tt + 2 < srcT.Count; tt += 3) {
                    // Triangles lying wholly in the boundary plane form the end
                    // cap; only edges of the open boundary strip are extruded.
                    if (IsEndCap(srcV[srcT[tt]], srcV[srcT[tt+1]], srcV[srcT[tt+2]], plane)) continue;
                    for (int e = 0; e < 3; e++) {
                        int a = srcT[tt + e], b = srcT[tt + (e + 1) % 3];
                        // Only edges whose two ends both lie within 0.001 of the plane are
                        // extruded.
                        if (Mathf.Abs(srcV[a].x - plane) > 0.001f || Mathf.Abs(srcV[b].x - plane) > 0.001f) continue;
                        // Four corners: the two boundary points and the same
                        // two pushed out to the extrusion edge.
                        int o = dstV.Count;
                        // c is the triangle's third vertex; because end caps were skipped, c lies
                        // off the plane and the division below cannot be by zero.
                        int c = srcT[tt + (e + 2) % 3];
                        // Example for the right side: u 0.9 at the plane x=48 and 0.85 at c's x=47
                        // give du=0.05, so the outer corner at x=54 gets u=0.9+0.05*6=1.2. Without
                        // UVs du is 0.
                        float du = terrainSubmesh ? photoUMargin : (a < srcUV.Count && c < srcUV.Count ? (srcUV[c].x - srcUV[a].x) / (srcV[c].x - plane) : 0f);
                        // Corners o and o+1 stay on the plane with unchanged UVs; o+2 and o+3 move
                        // to edgeX.
                        AddVertex(a, plane, plane, du); AddVertex(b, plane, plane, du);
                        AddVertex(a, edgeX, plane, du); AddVertex(b, edgeX, plane, du);
                        // Keep both orientations so the strip is visible from
                        // either side.
                        dstT[s].AddRange(new int[] { o, o+1, o+3, o, o+3, o+2,
                            o, o+3, o+1, o, o+2, o+3 });
                    }
                }
            }
            Mesh result = target.sharedMesh;
            result.Clear();
            // With no boundary edges the mesh stays empty and the strip is hidden; materials and
            // blocks are not updated in that case.
            if (dstV.Count == 0) { tr.enabled = false; return; }
            // UInt16 indices cannot address more than 65535 vertices, so larger results switch to
            // 32-bit.
            result.indexFormat = dstV.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            result.SetVertices(dstV);
            // AddVertex skips normals or UVs the source lacks, so these are only applied when
            // every vertex got one.
            if (dstN.Count == dstV.Count) result.SetNormals(dstN);
            if (dstUV.Count == dstV.Count) result.SetUVs(0, dstUV);
            result.subMeshCount = src.subMeshCount;
            // Bounds are skipped per submesh and computed once below.
            for (int s = 0; s < src.subMeshCount; s++) result.SetTriangles(dstT[s], s, false);
            result.RecalculateBounds();
            tr.sharedMaterials = sourceMaterials;
            // Copy the source's property blocks, both the whole-renderer block
            // and each per-submesh block.
            if (propertyBlock == null) propertyBlock = new MaterialPropertyBlock();
            MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>();
            sourceRenderer.GetPropertyBlock(propertyBlock);
            // An empty block is replaced by null, so the strip does not keep an override the
            // source lacks.
            tr.SetPropertyBlock(propertyBlock.isEmpty ? null : propertyBlock);
            for (int s = 0; s < src.subMeshCount; s++) {
                // Cleared before each read so one submesh's values do not leak into the next.
                propertyBlock.Clear();
                sourceRenderer.GetPropertyBlock(propertyBlock, s);
                tr.SetPropertyBlock(propertyBlock.isEmpty ? null : propertyBlock, s);
            }
            tr.shadowCastingMode = sourceRenderer.shadowCastingMode; tr.receiveShadows = sourceRenderer.receiveShadows; tr.gameObject.layer = sourceRenderer.gameObject.layer;
            // The strip is shown exactly when its source chunk is visible by the test used in
            // SameSource and Key.
            tr.enabled = sourceRenderer.enabled && sourceRenderer.gameObject.activeInHierarchy;
        }

        /// True when all three vertices lie on the boundary plane, i.e. the
        /// triangle belongs to the chunk's end cap.
        public static bool IsEndCap(Vector3 a, Vector3 b, Vector3 c, float plane)
        {
            // Uses the same 0.001 tolerance as the edge test in Copy, so a triangle is either a
            // cap or can contribute boundary edges.
            return Mathf.Abs(a.x - plane) <= 0.001f &&
                   Mathf.Abs(b.x - plane) <= 0.001f &&
                   Mathf.Abs(c.x - plane) <= 0.001f;
        }

        /// <summary>
        /// U grows linearly with distance from the plane; V, y and z are kept. At x=plane the UV
        /// equals the source's.
        /// </summary>
        private void AddVertex(int i, float x, float plane, float du)
        {
            var v = srcV[i];
            dstV.Add(new Vector3(x, v.y, v.z));
            if (i < srcN.Count) dstN.Add(srcN[i]);
            if (i < srcUV.Count) dstUV.Add(new Vector2(srcUV[i].x + du * (x - plane), srcUV[i].y));
        }
        /// <summary>
        /// Least-squares slope of U and of V against x over the first min(count) pairs. Example: x
        /// 0,1,2 with u 0.1,0.2,0.3 gives (0.1,0). Returns zero for fewer than two pairs or when x
        /// barely varies.
        /// </summary>
        public static Vector2 UvPerX(List<Vector3> v, List<Vector2> uv)
        {
            int n = Mathf.Min(v.Count, uv.Count);
            if (n < 2) return Vector2.zero;
            double meanX = 0, meanU = 0, meanV = 0;
            for (int i = 0; i < n; i++) { meanX += v[i].x; meanU += uv[i].x; meanV += uv[i].y; }
            meanX /= n; meanU /= n; meanV /= n;
            double den = 0, covU = 0, covV = 0;
            for (int i = 0; i < n; i++) { double d = v[i].x - meanX; den += d*d; covU += d*(uv[i].x-meanU); covV += d*(uv[i].y-meanV); }
            if (den < 1e-6) return Vector2.zero;
            return new Vector2((float)(covU / den), (float)(covV / den));
        }
        public static Vector2 ContinueUV(Vector2 boundary, Vector2 slope, float dx)
        {
            // Linear continuation clamped into the inset range; for example (0.95,0.5) with slope
            // (0.1,0) and dx 1 gives u 1.05, clamped to 1-EdgeUvInset.
            Vector2 uv = boundary + slope * dx;
            return new Vector2(Mathf.Clamp(uv.x, EdgeUvInset, 1f - EdgeUvInset), Mathf.Clamp(uv.y, EdgeUvInset, 1f - EdgeUvInset));
        }
        public static Vector2 MarginUV(Vector2 boundary, float plane, float photoUAtPlane, float photoUPerX, float dx) {
            // V is kept; U advances by the terrain margin when the boundary
            // sits at the photo's plane, otherwise by a fixed slope.
            if (Mathf.Abs(boundary.x - photoUAtPlane) < 0.001f)
                return new Vector2(boundary.x + photoUPerX * dx, boundary.y);
            // Fallback advance; for example dx 4.2 moves U by exactly 1.
            return new Vector2(boundary.x + dx / 4.2f, boundary.y);
        }

        public static float EdgeExtrusionLength(float boundaryX, int side)
        {
            // Extrude to a fixed end on each side, never less than half a unit.
            float macroEnd = side < 0 ? -6f : 54f;
            // Example: a right boundary at 53.8 would give 0.2, raised to 0.5, so edgeX becomes
            // 54.3.
            return Mathf.Max(0.5f, side * (macroEnd - boundaryX));
        }

        private void Resolve()
        {
            float lmin = float.PositiveInfinity, rmax = float.NegativeInfinity;
            // Ties keep the first chunk found because the comparisons are strict; a side whose
            // scan finds no qualifying chunk keeps its previous field value.
            foreach (MeshFilter f in terrain.GetComponentsInChildren<MeshFilter>()) {
                if (f.sharedMesh == null || f.GetComponent<MeshRenderer>() == null || !f.name.StartsWith("MM2 projected terrain chunk", System.StringComparison.Ordinal)) continue;
                // Compares each mesh's bounds in its own local space, without applying the chunk's
                // transform.
                Bounds b = f.sharedMesh.bounds;
                if (b.min.x < lmin) { lmin = b.min.x; leftSource = f; }
                if (b.max.x > rmax) { rmax = b.max.x; rightSource = f; }
            }
        }
    }
}
