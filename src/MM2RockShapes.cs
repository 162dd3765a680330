using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// Small subdivided-sphere rubble templates: noisy radius, hard-facet normals, and UV material regions.
    public static class MM2RockShapes
    {
        public class Shape
        {
            /// <summary>
            /// Unshared: three vertices per triangle, in triangle order.
            /// </summary>
            public Vector3[] verts;    // template space, ~unit size
            public Vector3[] normals;  // template space (includes hard facets)
            public Vector2[] uvs;      // template space UV; these render in the rock materials
            public bool[] crust;       // per triangle: true → crust sub-mesh, else regolith
        }

        public const int Count = 8;
        static Shape[] shapes;

        // Heavy rubble carries the real terrain rock materials when a terrain is active;
        // these back the pure-FX impacts that own no arena strata.
        static Material[] fallback;
        /// <summary>
        /// Built on first use and shared by every impact; crust comes first to match submesh 0.
        /// </summary>
        public static Material[] FallbackMaterials => fallback ?? (fallback = new[]
        {
            MM2TerrainMaterials.Make("MM2ChipCrust", MM2Terrain.CrustColor, .25f, 5, .2f, 9, 2),
            MM2TerrainMaterials.Make("MM2ChipSoil", MM2Terrain.SoilColor, .08f, 6, .35f, 20, 3),
        });

        public static Shape Get(int i)
        {
            // Built lazily once and shared, so later changes to Build only apply before the first
            // Get.
            if (shapes == null)
            {
                shapes = new Shape[Count];
                for (int k = 0; k < Count; k++)
                    shapes[k] = Build(1000 + k * 17, k < 3 ? 2 : 1);   // 3 hero shapes kept finer
            }
            // Out-of-range indices clamp to the first or last shape.
            return shapes[Mathf.Clamp(i, 0, Count - 1)];
        }

        // --- build -----------------------------------------------------------

        static Shape Build(int seed, int subdiv)
        {
            // Octahedron: eight faces, each listed as three corner vertices.
            var tris = new List<Vector3>
            {
                Vector3.up, Vector3.forward, Vector3.right,   Vector3.up, Vector3.right, Vector3.back,
                Vector3.up, Vector3.back, Vector3.left,       Vector3.up, Vector3.left, Vector3.forward,
                Vector3.down, Vector3.right, Vector3.forward, Vector3.down, Vector3.back, Vector3.right,
                Vector3.down, Vector3.left, Vector3.back,     Vector3.down, Vector3.forward, Vector3.left,
            };
            for (int s = 0; s < subdiv; s++)
            {
                var next = new List<Vector3>();
                for (int i = 0; i < tris.Count; i += 3)
                {
                    var a = tris[i]; var b = tris[i + 1]; var c = tris[i + 2];
                    // Normalised midpoints push new vertices onto the unit sphere.
                    var ab = (a + b).normalized; var bc = (b + c).normalized; var ca = (c + a).normalized;
                    // Each triangle splits into four: three corners and the centre.
                    next.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
                }
                tris = next;
            }
            // x stays 1; y and z are flattened by amounts fixed per seed.
            var squash = new Vector3(1f, 0.55f + 0.35f * MM2TerrNoise.Hash(seed, 1, 3), 0.7f + 0.3f * MM2TerrNoise.Hash(seed, 2, 3));
            var sh = new Shape
            {
                verts = new Vector3[tris.Count],
                normals = new Vector3[tris.Count],
                uvs = new Vector2[tris.Count],
                crust = new bool[tris.Count / 3],
            };
            for (int i = 0; i < tris.Count; i++)
            {
                var v = tris[i];
                float n = MM2TerrNoise.Fbm(v.x * 1.7f + v.z * 0.9f + 3, v.y * 1.7f - v.z * 1.3f + 5, seed, 3);
                // banded material proxy: each flake reads as one surface slab, not confetti
                float band = Mathf.Floor(MM2TerrNoise.Value(v.x * 2.5f + 9, v.y * 2.5f + v.z * 2f, seed + 4) * 3f) / 3f;
                float r = 0.62f + n * 0.55f + band * 0.18f;
                // Tested on the unit direction before squashing.
                if (v.y > 0.55f) r = Mathf.Min(r, 0.72f + 0.08f * n);   // flat-ish tops for crust strata
                sh.verts[i] = Vector3.Scale(v * r, squash);
                // UVs come from the unit direction, so they ignore noise and squash.
                sh.uvs[i] = new Vector2(v.x + v.z, v.y) * 0.5f;
            }
            for (int i = 0; i < tris.Count; i += 3)
            {
                // Face normal from the final positions; unshared vertices keep facets hard.
                var outward = Vector3.Cross(sh.verts[i + 1] - sh.verts[i], sh.verts[i + 2] - sh.verts[i]).normalized;
                // The first vertex's position serves as the outward direction.
                if (Vector3.Dot(outward, sh.verts[i]) < 0f)   // flip winding so the facet faces outward
                {
                    (sh.verts[i + 1], sh.verts[i + 2]) = (sh.verts[i + 2], sh.verts[i + 1]);
                    (sh.uvs[i + 1], sh.uvs[i + 2]) = (sh.uvs[i + 2], sh.uvs[i + 1]);
                    outward = -outward;
                }
                sh.normals[i] = sh.normals[i + 1] = sh.normals[i + 2] = outward;
                // Triangles whose centroid sits above 0.18 after squashing go to the crust
                // submesh.
                sh.crust[i / 3] = (sh.verts[i].y + sh.verts[i + 1].y + sh.verts[i + 2].y) / 3f > 0.18f;
            }
            return sh;
        }
    }
}
