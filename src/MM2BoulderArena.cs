/*
 * MM2BoulderArena turns the rectangles of an MM2LayeredTerrain into a dynamic two-submesh mesh,
 * top and front in one and the remaining faces in the other, and rebuilds it in LateUpdate
 * whenever the model's Revision differs from the last one built. Initialize must run first: it
 * creates the mesh, renderer and materials and builds the model. MM2BoulderGeometry creates that
 * model from a floor, two ledges and 24 quarter-unit rows that approximate an ellipse. It also
 * places mirrored spawns that must stand on y = 0, and checks that a body can walk from x = 18 to
 * x = 30.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    // Renders the boulder arena terrain as one box per occupied rectangle.
    public sealed class MM2BoulderArena : MonoBehaviour
    {
        /// <summary>
        /// Every box spans z from -0.48 at the front to 1.15 at the back.
        /// </summary>
        private const float FrontZ = -0.48f;
        private const float BackZ = 1.15f;

        private Mesh mesh;
        private Material[] materials;

        public MM2LayeredTerrain Model { get; private set; }
        public int VisibleRectangles { get; private set; }
        /// <summary>
        /// -1 marks a mesh that has not been built yet.
        /// </summary>
        public int MeshRevision { get; private set; } = -1;

        public void Initialize(MM2ArenaCatalog.Bundle bundle)
        {
            materials = MM2SolidTerrainSkin.Materials(bundle);
            // 32-bit indices allow more than 65535 vertices; MarkDynamic suits a mesh that is
            // rebuilt.
            mesh = new Mesh { name = "Boulder / exact occupied fracture volume", indexFormat = IndexFormat.UInt32 };
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Slot 0 draws submesh 0 (top and front), slot 1 draws submesh 1 (bottom, left and
            // right).
            gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { materials[0], materials[1] };
            ResetTerrain();
        }

        /// <summary>
        /// Replaces the model with a freshly built one and rebuilds immediately, without waiting
        /// for a revision check.
        /// </summary>
        public void ResetTerrain()
        {
            Model = MM2BoulderGeometry.Build();
            Rebuild();
        }

        public void SyncMesh()
        {
            // With no model, or a revision already built, nothing happens.
            if (Model != null && MeshRevision != Model.Revision) Rebuild();
        }

        private void LateUpdate()
        {
            SyncMesh();
        }

        private void Rebuild()
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var surface = new List<int>();
            var sides = new List<int>();
            VisibleRectangles = 0;
            // For each rectangle, the skin helper adds the front, the top goes into the surface
            // list, and the bottom, left and right faces go into the sides list.
            foreach (var rect in Model.Rectangles())
            {
                VisibleRectangles++;
                float left = rect.Left, bottom = rect.Bottom, right = rect.Right, top = rect.Top;
                MM2SolidTerrainSkin.Front(Model, rect, FrontZ, BackZ, vertices, uvs, surface, sides);
                Quad(vertices, uvs, surface, new Vector3(left, top, FrontZ), new Vector3(left, top, BackZ), new Vector3(right, top, BackZ), new Vector3(right, top, FrontZ));
                Quad(vertices, uvs, sides, new Vector3(left, bottom, BackZ), new Vector3(left, bottom, FrontZ), new Vector3(right, bottom, FrontZ), new Vector3(right, bottom, BackZ));
                Quad(vertices, uvs, sides, new Vector3(left, bottom, BackZ), new Vector3(left, top, BackZ), new Vector3(left, top, FrontZ), new Vector3(left, bottom, FrontZ));
                Quad(vertices, uvs, sides, new Vector3(right, bottom, FrontZ), new Vector3(right, top, FrontZ), new Vector3(right, top, BackZ), new Vector3(right, bottom, BackZ));
            }
            // Clear comes first so the old index data does not outlive the new vertex count;
            // submesh 0 is the surface, submesh 1 the sides.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(surface, 0);
            mesh.SetTriangles(sides, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Stores the built revision so SyncMesh can skip further rebuilds until the model
            // changes.
            MeshRevision = Model.Revision;
        }

        /// <summary>
        /// Appends four vertices and two triangles (a, b, c) and (a, c, d). UVs are planar, picked
        /// by the dominant normal axis: horizontal faces use x, z / 8, x-facing faces use z, y /
        /// 4.2, and others use x, y / 4.2. For example, (24, 3.5, -0.48) on a top face maps to (3,
        /// -0.06).
        /// </summary>
        private static void Quad(List<Vector3> vertices, List<Vector2> uvs, List<int> indices, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            foreach (var corner in new[] { a, b, c, d })
            {
                if (Mathf.Abs(normal.y) > 0.5f) uvs.Add(new Vector2(corner.x, corner.z) / 8f);
                else if (Mathf.Abs(normal.x) > 0.5f) uvs.Add(new Vector2(corner.z, corner.y) / 4.2f);
                else uvs.Add(new Vector2(corner.x, corner.y) / 4.2f);
            }
            indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
        }

        /// <summary>
        /// The HashSet destroys each distinct material once, even if the array repeats one.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            if (materials != null)
                foreach (var material in new HashSet<Material>(materials))
                    if (material) Destroy(material);
        }
    }

    // Boulder arena terrain: a solid floor, two ledges and a stepped
    // elliptical boulder centred at x=24.
    public static class MM2BoulderGeometry
    {
        public const float Centre = 24f;
        public const float Left = 20.25f;
        /// <summary>
        /// Left and Right lie 3.75 either side of Centre, the ellipse's horizontal half-axis.
        /// </summary>
        public const float Right = 27.75f;

        public static MM2LayeredTerrain Build()
        {
            var m = new MM2LayeredTerrain();
            // Solid floor and two ledges.
            m.Fill(0f, -8f, 48f, 0f);
            m.Fill(21.75f, 0.0f, 22.5f, 3.5f);
            m.Fill(25.5f, 0.0f, 26.25f, 3.5f);
            // 24 rows of 0.25 from y = 1.5 to 7.5, following an ellipse centred at y = 4.5 with
            // vertical half-axis 3 and horizontal half-axis 3.75. Row 0: cy = 1.625, d ≈ -0.958,
            // 3.75·√(1 − d²) ≈ 1.07, floored to 1.0, so it spans 23 to 25. Rows 7 and 17 lose
            // another 0.25 before flooring, and no row is narrower than 0.25.
            for (int row = 0; row < 24; row++)
            {
                float y0 = 1.5f + row * 0.25f;
                float cy = y0 + 0.125f;
                float d = (cy - 4.5f) / 3f;
                float interiorHalf = 3.75f * (float)Math.Sqrt(Math.Max(0f, 1f - d * d));
                if (row == 7 || row == 17) interiorHalf -= 0.25f;
                interiorHalf = Math.Max(0.25f, (float)Math.Floor(interiorHalf / 0.25f) * 0.25f);
                // Each row is a quarter-unit slice of the boulder.
                m.Fill(Centre - interiorHalf, y0, Centre + interiorHalf, y0 + 0.25f);
            }
            return m;
        }

        // Both sides receive the same symmetric footprint pattern.
        public static MM2LayeredSpawn[] Spawns(MM2LayeredTerrain model, int size)
        {
            // Only 1 to 4 units per side are accepted.
            if (size < 1 || size > 4) throw new ArgumentOutOfRangeException("size");
            var spawns = new MM2LayeredSpawn[2 * size];
            for (int side = 0; side < 2; side++)
                for (int slot = 0; slot < size; slot++)
                {
                    // Side 0 places slots at 18, 15, 12, 9; side 1 mirrors them about 24 to 30,
                    // 33, 36, 39.
                    float x = 18f - slot * 3f;
                    if (side == 1) x = 48f - x;
                    // A spawn is rejected unless the floors found under the body's full footprint
                    // include y = 0.
                    if (!model.Floors(x, MM2LayeredBody.BaseHalfWidth, MM2LayeredBody.BaseClearance).Contains(0f))
                        throw new InvalidOperationException("Boulder spawn lost full-footprint support");
                    // Side 0 gets ids 0 to size − 1, side 1 gets size to 2·size − 1.
                    int unit = side * size + slot;
                    spawns[unit] = new MM2LayeredSpawn
                    {
                        UnitId = unit,
                        Side = side,
                        Slot = slot,
                        X = x,
                        Y = 0f,
                        FloorId = 32
                    };
                }
            return spawns;
        }

        /// <summary>
        /// Walks a body from x = 18 in 0.05 moves, at most 480 of them. After each move it steps up
        /// to 240 times of about 1/120 s until grounded. Fails on crush, on a move under 0.001 or
        /// when the body stays airborne, and succeeds once x reaches 29.95.
        /// </summary>
        public static bool WalkingRouteOpen(MM2LayeredTerrain model)
        {
            var b = new MM2LayeredBody(new MM2LayeredSpawn
            {
                X = 18f, Y = 0f,
                FloorId = 32
            });
            for (int i = 0; i < 480 && b.X < 30f; i++)
            {
                float dx = b.Move(model, 0.05f);
                for (int step = 0; step < 240 && !b.Grounded; step++) b.Step(model, 0.008333334f);
                if (b.Crushed || Math.Abs(dx) < 0.001f || !b.Grounded) return false;
            }
            return b.X >= 30f - 0.05f;
        }
    }
}
