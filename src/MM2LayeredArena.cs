/*
 * Builds the terrain model from a preset, gives it two materials and keeps one dynamic mesh in
 * step with it. Initialize has to run first, since it creates the model, the mesh and the renderer
 * that LateUpdate and Rebuild rely on. After that, each frame compares the model's Revision with
 * the one stored at the last rebuild and regenerates everything only when they differ. Each solid
 * rectangle becomes a skin front plus top, bottom and side quads spanning depth -0.48 to 1.15.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2 {
    // Unity adapter that draws the layered terrain model as a mesh of its solid rectangles. The
    // mesh is for display only and is never used as a collider.
    public sealed class MM2LayeredArena : MonoBehaviour {
        public MM2LayeredTerrain Model { get; private set; }
        public MM2LayeredPreset Preset { get; private set; }
        Mesh mesh; Material[] materials;
        /// <summary>
        /// Starts at -1 to mean no mesh has been built yet.
        /// </summary>
        public int MeshRevision { get; private set; } = -1;

        public void Initialize(MM2LayeredPreset preset, MM2ArenaCatalog.Bundle bundle) {
            Preset = preset;
            Model = MM2LayeredPresets.Build(preset);
            materials = MM2SolidTerrainSkin.Materials(bundle);
            // 32-bit indices let the mesh go past 65,535 vertices, which many rectangles at four
            // vertices per quad can exceed.
            mesh = new Mesh { name = "Layered occupied solids", indexFormat = IndexFormat.UInt32 };
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            // The order matters because submesh 0 holds the opaque tops and submesh 1 the
            // translucent bottom and side faces.
            renderer.sharedMaterials = new[] { materials[0], materials[1] };
            Rebuild();
        }
        // Sweeps a body-sized shape from one point to another; fraction tells how far it got.
        public bool Sweep(Vector2 from, Vector2 to, out float fraction) {
            bool result = Model.Sweep(from.x, from.y, to.x, to.y,
                MM2Ballistics.ProjectileRadius, out var hit);
            fraction = hit.Fraction;
            return result;
        }
        // Rebuilds the preset's terrain from scratch and redraws it.
        public void ResetTerrain() {
            Model = MM2LayeredPresets.Build(Preset);
            Rebuild();
        }

        // Rebuild the mesh whenever the model's revision has changed since the last rebuild.
        public void SyncMesh() { if (MeshRevision != Model.Revision) Rebuild(); }
        void LateUpdate() { SyncMesh(); }
        void Rebuild() {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var opaque = new List<int>();
            var translucent = new List<int>();
            foreach (var rect in Model.Rectangles()) {
                float l = rect.Left, b = rect.Bottom, r = rect.Right, t = rect.Top;
                // Front writes into the same lists, which stays consistent because Quad bases its
                // indices on the current vertex count.
                MM2SolidTerrainSkin.Front(Model, rect, -0.48f, 1.15f, vertices, uvs, opaque, translucent);
                Quad(vertices, uvs, opaque, new Vector3(l, t, -.48f), new Vector3(l, t, 1.15f),
                    new Vector3(r, t, 1.15f), new Vector3(r, t, -.48f));
                Quad(vertices, uvs, translucent, new Vector3(l, b, 1.15f), new Vector3(l, b, -.48f),
                    new Vector3(r, b, -.48f), new Vector3(r, b, 1.15f));
                Quad(vertices, uvs, translucent, new Vector3(l, b, 1.15f), new Vector3(l, t, 1.15f),
                    new Vector3(l, t, -.48f), new Vector3(l, b, -.48f));
                Quad(vertices, uvs, translucent, new Vector3(r, b, -.48f), new Vector3(r, t, -.48f),
                    new Vector3(r, t, 1.15f), new Vector3(r, b, 1.15f));
            }
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uvs);
            // subMeshCount must be 2 before triangles can be assigned to submesh index 1.
            mesh.subMeshCount = 2; mesh.SetTriangles(opaque, 0, true); mesh.SetTriangles(translucent, 1, true);
            // Storing the revision here stops SyncMesh from rebuilding again until the model
            // changes.
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); MeshRevision = Model.Revision;
        }

        static void Quad(List<Vector3> v, List<Vector2> uv, List<int> indices, Vector3 a, Vector3 b,
            Vector3 c, Vector3 d) {
            int first = v.Count; v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            // The face normal chooses the UV projection: a top face maps a point with x=16, z=1.15
            // to (2, 0.14375) by dividing by 8, and the other faces divide by 4.2.
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            foreach (var p in new[] { a, b, c, d })
                uv.Add(Mathf.Abs(n.y) > .5f ? new Vector2(p.x, p.z) / 8f
                    : Mathf.Abs(n.x) > .5f ? new Vector2(p.z, p.y) / 4.2f : new Vector2(p.x, p.y) / 4.2f);
            // The two triangles a-b-c and a-c-d share the diagonal a–c.
            indices.Add(first); indices.Add(first + 1); indices.Add(first + 2);
            indices.Add(first); indices.Add(first + 2); indices.Add(first + 3);
        }

        void OnDestroy() {
            if (mesh) Destroy(mesh);
            // The HashSet makes sure a material listed twice is destroyed only once.
            if (materials != null) foreach (var m in new HashSet<Material>(materials)) if (m) Destroy(m);
        }
    }
}
