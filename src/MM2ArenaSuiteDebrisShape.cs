/*
 * Builds debris outlines with Unity 2D vectors, drawing all randomness from a caller-supplied
 * System.Random, so one seeded generator repeats its shapes when calls run in the same order. Hull
 * and Simplify reduce a point set to a small convex outline. Break turns an outline into a notched
 * ring shrunk toward its centroid, returning the centroid and leaving the ring relative to it.
 * Shard builds a random polygon around the origin. MeanRadius and Inradius measure origin-centred
 * polygons such as these.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    public static class MM2ArenaSuiteDebrisShape
    {
        /// <summary>
        /// The z component of (a - o) × (b - o) is positive for a counter-clockwise turn and zero
        /// for collinear points.
        /// </summary>
        static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        static float Next(System.Random r) => (float)r.NextDouble();

        // Andrew's monotone chain: sorts the input in place and writes the counter-clockwise strict
        // convex hull; collinear points are dropped. Fewer than three points are copied as they are.
        public static void Hull(List<Vector2> points, List<Vector2> hull)
        {
            hull.Clear();
            points.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            int n = points.Count;
            if (n < 3) { hull.AddRange(points); return; }
            // 2n slots cover the lower and upper chains together.
            var stack = new Vector2[2 * n];
            int k = 0;
            for (int i = 0; i < n; i++) { while (k >= 2 && Cross(stack[k - 2], stack[k - 1], points[i]) <= 0) k--; stack[k++] = points[i]; }
            // t = k + 1 stops the upper pass from popping points of the finished lower chain.
            for (int i = n - 2, t = k + 1; i >= 0; i--) { while (k >= t && Cross(stack[k - 2], stack[k - 1], points[i]) <= 0) k--; stack[k++] = points[i]; }
            // The last stack entry repeats the first point, so it is left out.
            for (int i = 0; i < k - 1; i++) hull.Add(stack[i]);
        }

        // Removes the vertex whose triangle with its neighbours has the smallest area until at most
        // target vertices remain (never fewer than 3); ties resolve to the lowest index.
        public static void Simplify(List<Vector2> poly, int target)
        {
            while (poly.Count > Mathf.Max(3, target))
            {
                int bestIndex = 0;
                int count = poly.Count;
                float bestArea = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    // The absolute cross product is twice the triangle area, which ranks vertices
                    // the same way as the area itself.
                    float area = Mathf.Abs(Cross(poly[(i + count - 1) % count], poly[i], poly[(i + 1) % count]));
                    if (area < bestArea) { bestArea = area; bestIndex = i; }
                }
                poly.RemoveAt(bestIndex);
            }
        }

        public static Vector2 Centroid(List<Vector2> poly)
        {
            float area = 0f;
            Vector2 center = Vector2.zero;
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
                // Shoelace terms: area collects twice the signed area, so dividing center by 3 ×
                // area gives the usual 1/(6A) factor.
                float cross = a.x * b.y - b.x * a.y;
                area += cross;
                center += (a + b) * cross;
            }
            if (Mathf.Abs(area) < 1e-7f)
            {
                center = Vector2.zero;
                foreach (Vector2 p in poly) center += p;
                // Degenerate or empty outlines fall back to the vertex mean; an empty list returns
                // zero.
                return center / Mathf.Max(1, poly.Count);
            }
            return center / (3f * area);
        }

        public static Vector2 Break(List<Vector2> poly, System.Random r, float gap, List<Vector2> result)
        {
            result.Clear();
            Vector2 center = Centroid(poly);
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
                result.Add(Shrink(a, center, gap));
                float length = (b - a).magnitude;
                // Edges longer than 0.34 get two cuts, and edges above 0.07 get one with 65%
                // chance; the chance is drawn only for those middle-length edges, so the number of
                // draws depends on edge lengths.
                int cuts = length > 0.34f ? 2 : length > 0.07f && Next(r) < 0.65f ? 1 : 0;
                for (int c = 0; c < cuts; c++)
                {
                    // One cut lands at 30–70% of the edge; two cuts land at 12.5–37.5% and
                    // 62.5–87.5%, so they never cross.
                    float t = cuts == 1 ? 0.3f + 0.4f * Next(r) : ((c + 0.25f + 0.5f * Next(r)) / 2f);
                    Vector2 p = Vector2.Lerp(a, b, t);
                    // Each cut point is pulled 6–26% toward the center, which notches the edge
                    // inward.
                    p += (center - p) * (0.06f + 0.2f * Next(r));
                    result.Add(Shrink(p, center, gap));
                }
            }
            // Points become relative to the returned center, which the caller uses to place the
            // piece.
            for (int i = 0; i < result.Count; i++) result[i] -= center;
            return center;
        }

        static Vector2 Shrink(Vector2 p, Vector2 c, float gap)
        {
            Vector2 d = c - p;
            float distance = d.magnitude;
            // The move never exceeds 30% of the distance: gap 0.05 at distance 0.1 moves 0.03.
            return distance < 1e-5f ? p : p + d * (Mathf.Min(gap, distance * 0.3f) / distance);
        }

        public static void Shard(System.Random r, float radius, List<Vector2> result)
        {
            result.Clear();
            // 4 to 6 vertices at evenly spaced angles, each jittered within about a quarter slot,
            // so the polygon stays in angular order.
            int n = 4 + r.Next(3);
            float angle = Next(r) * 6.2832f, stretch = 0.7f + 0.6f * Next(r);
            for (int i = 0; i < n; i++)
            {
                float a = angle + (i + (Next(r) - 0.5f) * 0.55f) * 6.2832f / n;
                // Each vertex lies at 55–100% of radius.
                float d = radius * (0.55f + 0.45f * Next(r));
                // x is scaled by stretch and y by its inverse, which stretches the shard while
                // roughly keeping its area.
                result.Add(new Vector2(Mathf.Cos(a) * d * stretch, Mathf.Sin(a) * d / stretch));
            }
        }

        public static float MeanRadius(List<Vector2> poly)
        {
            float s = 0f;
            foreach (Vector2 p in poly) s += p.magnitude;
            return poly.Count > 0 ? s / poly.Count : 0f;
        }

        public static float Inradius(List<Vector2> poly)
        {
            float inradius = float.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 p = poly[i], d = poly[(i + 1) % poly.Count] - p;
                // Projects the origin onto each edge, clamped to the segment, and keeps the
                // smallest distance; this assumes the polygon surrounds the origin.
                float t = d.sqrMagnitude > 1e-9f ? Mathf.Clamp01(-Vector2.Dot(p, d) / d.sqrMagnitude) : 0f;
                inradius = Mathf.Min(inradius, (p + d * t).magnitude);
            }
            return poly.Count > 0 ? inradius : 0f;
        }
    }
}
