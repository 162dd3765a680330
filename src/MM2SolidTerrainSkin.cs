/*
 * Builds the materials and the front and back wall geometry for solid terrain blocks. Front walks
 * a block from left to right in 0.25-unit steps, uses Rock to label each step as rock or soil, and
 * merges equal steps into runs. Each run becomes a front quad and a back quad with reversed
 * winding, appended through Quad to shared vertex and UV lists and to the index list for its
 * material. Quad derives the face normal that UV uses to choose a projection plane and a tile
 * size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Tinted materials and front/back face geometry for solid terrain blocks. Each face is split
    /// into runs of rock and soil, each written to its own index list with its own UV tiling.
    /// </summary>
    public static class MM2SolidTerrainSkin
    {
        public static Material[] Materials(MM2ArenaCatalog.Bundle bundle)
        {
            // Builds two materials from a fixed seed and the arena bundle, then tints each one.
            var m = MM2TerrainMaterials.Create(20261108, bundle);
            Tint(m[0], new Color(0.86f, 0.96f, 0.98f));
            Tint(m[1], new Color(0.7f, 0.72f, 0.73f));
            return m;
        }

        private static void Tint(Material material, Color value)
        {
            // Sets whichever color property the shader exposes, "_BaseColor" or "_Color", or both
            // if it has both.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", value);
            if (material.HasProperty("_Color")) material.SetColor("_Color", value);
        }

        /// <summary>Planar UV projected along the dominant normal axis; rock tiles larger than soil.</summary>
        public static Vector2 UV(Vector3 p, Vector3 normal, bool rock)
        {
            // Example: on a front face at x = 8.4, rock gives u = 1.05 and soil gives u = 2.0.
            var tile = rock ? 8f : 4.2f;
            return (Mathf.Abs(normal.y) > 0.5f ? new Vector2(p.x, p.z) :
                    Mathf.Abs(normal.x) > 0.5f ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y)) / tile;
        }

        public static void Front(MM2LayeredTerrain model, MM2LayeredTerrain.Rect r, float front, float back,
            List<Vector3> vertices, List<Vector2> uv, List<int> rock, List<int> soil)
        {
            var mid = (r.Bottom + r.Top) * 0.5f;
            var start = r.Left;
            // Each 0.25 step is classified by sampling its centre (offset 0.125) at the block's
            // mid height.
            var isRock = Rock(model, start + 0.125f, mid);
            // The +0.001 tolerance keeps float drift from skipping the last step. end then closes
            // the final run at the right edge.
            for (var x = r.Left + 0.25f; x <= r.Right + 0.001f; x += 0.25f)
            {
                var end = x >= r.Right - 0.001f;
                var next = !end && Rock(model, x + 0.125f, mid);
                if (end || next != isRock)
                {
                    var target = isRock ? rock : soil;
                    // E.g. Left 0, Right 1, with rock in the first two steps: a rock run 0..0.5 is
                    // emitted at x = 0.5, and a soil run 0.5..1 at the end.
                    Quad(vertices, uv, target, new Vector3(start, r.Bottom, front), new Vector3(start, r.Top, front),
                        new Vector3(x, r.Top, front), new Vector3(x, r.Bottom, front), isRock);
                    // The back quad lists its corners in reverse order, so it faces the opposite
                    // way.
                    Quad(vertices, uv, target, new Vector3(x, r.Bottom, back), new Vector3(x, r.Top, back),
                        new Vector3(start, r.Top, back), new Vector3(start, r.Bottom, back), isRock);
                    start = x;
                    isRock = next;
                }
            }
        }

        private static bool Rock(MM2LayeredTerrain model, float x, float y)
        {
            var top = y;
            // Climbs in 0.25 steps, at most 104 times (26 units), while the terrain still contains
            // the point above, to find the surface over (x, y).
            for (var i = 0; i < 104 && model.Contains(x, top + 0.25f); i++) top += 0.25f;
            var depth = top - y;
            var crust = 0.65f + MM2TerrNoise.Value(x * 0.9f, top * 0.4f, 2301) * 0.9f;
            var vein = MM2TerrNoise.Value(x * 0.65f, y * 1.3f, 2303);
            // Rock when the point lies closer to the surface than a noisy crust depth, or above y
            // = 0 where the vein noise exceeds 0.38.
            return depth < crust || y > 0f && vein > 0.38f;
        }

        private static void Quad(List<Vector3> vertices, List<Vector2> uv, List<int> indices,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d, bool rock)
        {
            var i = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            // The normal comes from the winding order and picks the UV plane, e.g. front quads get
            // -z and use (x, y).
            var normal = Vector3.Cross(b - a, c - a).normalized;
            uv.Add(UV(a, normal, rock));
            uv.Add(UV(b, normal, rock));
            uv.Add(UV(c, normal, rock));
            uv.Add(UV(d, normal, rock));
            // Two triangles, (a, b, c) and (a, c, d), share the a-c diagonal.
            indices.Add(i); indices.Add(i + 1); indices.Add(i + 2);
            indices.Add(i); indices.Add(i + 2); indices.Add(i + 3);
        }
    }
}
