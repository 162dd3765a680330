/*
 * Batches camera-facing quads into one dynamic mesh with two submeshes: additive quads go to
 * submesh 0 and alpha quads to submesh 1, in the same order as Materials. Each frame, call Begin,
 * then any number of Sprite or Streak calls, then End. Begin clears the reused lists and captures
 * the main camera's right and up axes, which orient every quad. End uploads the lists to Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// Minimal unlit camera-facing billboard batcher for transient GL-free FX meshes.
    public class MM2FxBatch
    {
        public readonly Mesh Mesh = new Mesh { name = "MM2FxBatch" };
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Color> col = new List<Color>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> additiveTris = new List<int>();
        readonly List<int> alphaTris = new List<int>();
        /// <summary>
        /// Holds the last camera basis captured by Begin. If Begin finds no main camera, the
        /// previous values remain, starting from the world axes.
        /// </summary>
        Vector3 right = Vector3.right, up = Vector3.up;

        public MM2FxBatch() { Mesh.MarkDynamic(); }

        public void Begin()
        {
            v.Clear(); col.Clear(); uv.Clear(); additiveTris.Clear(); alphaTris.Clear();
            var cam = Camera.main;
            if (cam != null)
            {
                right = cam.transform.right;
                up = cam.transform.up;
            }
        }

        /// Camera-facing quad of the given size (vertex-coloured).
        public void Sprite(Vector3 p, float size, float angle, Color c, bool additive)
        {
            // Half-size rotated by angle. For example, angle 0 and size 2 give r = right and u =
            // up, which makes a 2 by 2 quad.
            float co = Mathf.Cos(angle) * size * 0.5f, si = Mathf.Sin(angle) * size * 0.5f;
            var r = right * co + up * si;
            var u = -right * si + up * co;
            Push(p - r - u, p + r - u, p + r + u, p - r + u, c, c, additive);
        }

        /// Narrow streak from tail to head, widened across the view direction.
        public void Streak(Vector3 tail, Vector3 head, float wTail, float wHead, Color cTail, Color cHead, bool additive)
        {
            // Cross(right, up) is the view axis, so the width direction is perpendicular to both
            // the segment and the view. A zero-length or view-aligned segment yields zero, and up
            // is used instead.
            var axis = Vector3.Cross(head - tail, Vector3.Cross(right, up)).normalized;
            if (axis.sqrMagnitude < 0.000001f) axis = up;
            Push(tail - axis * wTail, head - axis * wHead, head + axis * wHead, tail + axis * wTail,
                 cTail, cHead, additive);
        }

        /// <summary>
        /// a and d get c0 and b and c get c1, so a Streak blends from tail colour to head colour.
        /// </summary>
        void Push(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color c0, Color c1, bool additive)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            col.Add(c0); col.Add(c1); col.Add(c1); col.Add(c0);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
            var tris = additive ? additiveTris : alphaTris;
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 1);
            tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
        }

        public void End()
        {
            Mesh.Clear();
            Mesh.SetVertices(v);
            Mesh.SetColors(col);
            Mesh.SetUVs(0, uv);
            // Slot 0 is additive and slot 1 is alpha, matching Materials. Bounds are skipped per
            // submesh and recalculated once afterwards.
            Mesh.subMeshCount = 2;
            Mesh.SetTriangles(additiveTris, 0, false);
            Mesh.SetTriangles(alphaTris, 1, false);
            Mesh.RecalculateBounds();
        }

        /// <summary>
        /// Builds a new array on every access.
        /// </summary>
        public static Material[] Materials => new[] { MM2FxMat.Additive, MM2FxMat.Alpha };
    }
}
