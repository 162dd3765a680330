/*
 * Turns a list of moved block cells into polygon outlines that look like broken rock, stored in
 * flat vertex lists that can be fan-triangulated around each piece's centre. Build puts each cell,
 * and the run drawn above it, into a group by how far it has moved. Within a group it sorts
 * rectangles into a diagonal band and a slot along that band, using only the cell's original
 * position; slots that are too small merge into a neighbour. Emit then outlines each slot, falling
 * back to plain rectangles when the material is too sparse or the outline degenerates. Banding and
 * seeding never see the movement, so a body gives the same pieces at any offset, only shifted. All
 * working storage is reused, so each Build replaces the last output.
 */
using System;
using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// What a destroyed patch of block leaves behind, drawn as broken rock.
    ///
    /// Cells are grouped by the offset they have moved together, split into
    /// diagonal bands, and each band's outline is simplified and cut back at
    /// uneven angles into a separate piece. A band too sparse to outline is
    /// drawn as its plain cell rectangles instead.
    /// </summary>
    public sealed class MM2ArenaSuiteRubbleShape
    {
        /// <summary>One cell to draw: its current index, world Y, the cell it
        /// came from and the run drawn above it.</summary>
        public struct Cell { public int X, Source, VisualRun; public float Y; }

        /// <summary>A polygon in PointsX/PointsY: its vertex range, centre and
        /// group offset. Exact pieces are plain rectangles.</summary>
        public struct Piece
        {
            /// <summary>
            /// Start and Count index a run of vertices in PointsX/PointsY.
            /// </summary>
            public int Start, Count;
            /// <summary>
            /// CentreX/CentreY are in output coordinates with the group offset already added;
            /// OffsetX/OffsetY are that offset alone.
            /// </summary>
            public float CentreX, CentreY, OffsetX, OffsetY;
            public bool Exact;
        }

        /// <summary>
        /// Slot lengths along a band vary from 0.75 to 1.25 times this value, and slot starts are
        /// shifted by up to this value, both per band.
        /// </summary>
        public const float PartU = 0.36f;     // part length along the band
        public const float PartW = 0.30f;     // band width
        /// <summary>
        /// Most distance a vertex is pulled toward the centroid by Shrink, which leaves a thin seam
        /// between neighbouring pieces.
        /// </summary>
        public const float Gap = 0.006f;
        /// <summary>
        /// Smallest ratio of rectangle area to hull area that still counts as solid. Emit and the
        /// merge step in Build both use it.
        /// </summary>
        public const float MinFill = 0.62f;
        /// <summary>
        /// Slots below this many cells' worth of area try to merge into a neighbour.
        /// </summary>
        public const float MinCells = 4.5f;

        readonly int columns;
        readonly float cell, bottom;
        /// <summary>
        /// Total area of the input cells and their runs. Tests compare it with PieceArea, which
        /// adds up the areas actually emitted.
        /// </summary>
        public float CellArea { get; private set; }
        public float PieceArea { get; private set; }

        public readonly List<MM2ArenaSuiteRubbleShape.Piece> Pieces = new List<MM2ArenaSuiteRubbleShape.Piece>();
        public readonly List<float> PointsX = new List<float>(), PointsY = new List<float>();

        // scratch, reused every build
        readonly Dictionary<(int, int, int), List<(float, float, float, float)>> parts = new Dictionary<(int, int, int), List<(float, float, float, float)>>();
        readonly List<(int, int, int)> partOrder = new List<(int, int, int)>();
        /// <summary>
        /// Buckets group ids by column shift and by vertical offset in thousandths, so Build can
        /// find a matching group without scanning every group.
        /// </summary>
        readonly Dictionary<(int, int), List<int>> groupIds = new Dictionary<(int, int), List<int>>();
        readonly List<(float, float)> groupOffset = new List<(float, float)>();
        readonly List<(float, float)> pts = new List<(float, float)>();
        readonly List<(float, float)> hull = new List<(float, float)>();
        readonly List<(float, float)> broken = new List<(float, float)>();
        readonly List<(float, float)> fillPts = new List<(float, float)>();
        readonly List<(float, float)> fillHull = new List<(float, float)>();

        public MM2ArenaSuiteRubbleShape(int columns, float cell, float bottom)
        {
            this.columns = columns; this.cell = cell; this.bottom = bottom;
        }

        /// <summary>Turn the given cells into broken-rock pieces. Pass an empty
        /// list to clear.</summary>
        public void Build(IList<Cell> cells)
        {
            // Output and scratch are cleared first, so lists a caller holds from an earlier build
            // are emptied here.
            Pieces.Clear(); PointsX.Clear(); PointsY.Clear();
            parts.Clear(); partOrder.Clear(); groupIds.Clear(); groupOffset.Clear();
            CellArea = PieceArea = 0f;
            if (cells == null || cells.Count == 0) return;

            foreach (var c in cells)
            {
                // Source is a row-major index. With 768 columns, Source 153605 gives x=5 and
                // r=200.
                int x = c.Source % columns; int r = c.Source / columns;
                float sx = x * cell, sy = bottom + r * cell;
                // How far the cell has moved, in whole columns across and in world units down or
                // up.
                int columnShift = c.X - x; float oy = c.Y - sy;
                int row = (int)Math.Floor(oy * 1000f);
                int g = -1;
                // The neighbouring buckets are searched as well, because two offsets within 0.0001
                // of each other can still floor into adjacent thousandths.
                for (int n = row - 1; n <= row + 1 && g < 0; n++)
                    if (groupIds.TryGetValue((columnShift, n), out var ids))
                        foreach (var id in ids)
                            if (Math.Abs(groupOffset[id].Item2 - oy) < 0.0001f) { g = id; break; }
                if (g < 0)
                {
                    g = groupOffset.Count;
                    // The offset is stored once per group, at the value of the group's first cell.
                    // Later cells that match within the tolerance reuse it.
                    groupOffset.Add((columnShift * cell, oy));
                    if (!groupIds.TryGetValue((columnShift, row), out var ids)) groupIds[(columnShift, row)] = ids = new List<int>();
                    ids.Add(g);
                }
                // Rectangles are placed at the original position, not the moved one, so banding
                // cannot depend on how far the body has fallen.
                AddRect(g, sx, sy, cell, cell);
                if (c.VisualRun > 0)
                    AddRect(g, sx, sy + cell, cell, c.VisualRun * cell);
                CellArea += cell * cell * (1 + Math.Max(0, c.VisualRun));
            }

            // With the default 4.5 and a cell of 0.0625, this is about 0.0176 square units.
            float minArea = MinCells * cell * cell;
            foreach (var key in partOrder)
            {
                var rects = parts[key];
                // A slot emptied by an earlier merge, or already large enough, is left as it is.
                if (rects.Count == 0 || AreaOf(rects) >= minArea) continue;
                var best = key; float bestArea = 0f;
                for (int dq = -1; dq <= 1; dq++)
                    for (int dn = -1; dn <= 1; dn++)
                    {
                        if (dq == 0 && dn == 0) continue;
                        var n = (key.Item1, key.Item2 + dq, key.Item3 + dn);
                        if (!parts.TryGetValue(n, out var o) || o.Count == 0) continue;
                        float a = AreaOf(o);
                        // The candidate is the largest neighbour in the same group whose combined
                        // hull is still at least MinFill solid.
                        if (a > bestArea && Fill(o, rects) >= MinFill) { best = n; bestArea = a; }
                    }
                // Moving the rectangles and clearing the source slot means Emit later skips the
                // emptied key.
                if (bestArea > 0f) { parts[best].AddRange(rects); rects.Clear(); }
            }

            foreach (var key in partOrder)
                if (parts[key].Count > 0)
                    Emit(key, parts[key]);
        }

        void AddRect(int g, float sx, float sy, float w, float h)
        {
            // The centre is projected onto the unit direction (0.8, 0.6) to give a position along
            // the band, and onto its perpendicular to give the band index.
            float cx = sx + w * 0.5f, cy = sy + h * 0.5f;
            float a = cx * 0.8f + cy * 0.6f;
            int n = (int)Math.Floor((-cx * 0.6f + cy * 0.8f) / PartW);
            // Both values are hashed from the band index alone, so every rectangle in one band
            // shares the same slot grid.
            float off = Hash01(n, 7) * PartU;
            float len = PartU * (0.75f + 0.5f * Hash01(n, 11));
            int q = (int)Math.Floor((a + off) / len);
            var key = (g, q, n);
            if (!parts.TryGetValue(key, out var l)) { parts[key] = l = new List<(float, float, float, float)>(); partOrder.Add(key); }
            l.Add((sx, sy, w, h));
        }

        void Emit((int, int, int) key, List<(float, float, float, float)> rects)
        {
            float gx = groupOffset[key.Item1].Item1, gy = groupOffset[key.Item1].Item2;
            pts.Clear(); float exact = 0f;
            foreach (var r in rects)
            {
                pts.Add((r.Item1, r.Item2));
                pts.Add((r.Item1 + r.Item3, r.Item2));
                pts.Add((r.Item1 + r.Item3, r.Item2 + r.Item4));
                pts.Add((r.Item1, r.Item2 + r.Item4));
                exact += r.Item3 * r.Item4;
            }
            Hull(pts, hull);
            float ha = Math.Abs(Area(hull));
            // Rectangles filling less than MinFill of their hull are too scattered for one
            // outline, so each is drawn as an exact rectangle instead.
            if (hull.Count < 3 || ha < 1e-8f || exact / ha < MinFill)
            {
                foreach (var r in rects) EmitExact(r, gx, gy);
                return;
            }

            // The seed depends only on the slot and band, never on the group offset. This keeps
            // the jitter identical while a body moves. The int products wrap in the default
            // unchecked context.
            uint seed = Mix((uint)(key.Item2 * 73856093 ^ key.Item3 * 19349663 ^ unchecked((int)0x9E3779B9)));
            // Leaves between 5 and 8 vertices, chosen by the seed.
            Simplify(hull, 5 + (int)(seed % 4u));
            Break(hull, ref seed, broken, out float cx2, out float cy2);
            if (broken.Count < 3 || Math.Abs(Area(broken)) < 1e-8f)
            {
                foreach (var r in rects) EmitExact(r, gx, gy);
                return;
            }

            var p = new MM2ArenaSuiteRubbleShape.Piece
            {
                Start = PointsX.Count, Count = broken.Count,
                CentreX = cx2 + gx, CentreY = cy2 + gy, OffsetX = gx, OffsetY = gy
            };
            // Broken vertices are in original coordinates, so the group offset is added as they
            // are stored.
            foreach (var v in broken)
            {
                PointsX.Add(v.Item1 + gx);
                PointsY.Add(v.Item2 + gy);
            }
            Pieces.Add(p);
            PieceArea += Math.Abs(Area(broken));
        }

        /// <summary>
        /// Ratio of the two lists' total rectangle area to the area of their joint convex hull. It
        /// returns zero when the hull is flat.
        /// </summary>
        float Fill(List<(float, float, float, float)> a, List<(float, float, float, float)> b)
        {
            fillPts.Clear();
            foreach (var r in new List<(float, float, float, float)>[] { a, b }) foreach (var s in r)
            {
                fillPts.Add((s.Item1, s.Item2));
                fillPts.Add((s.Item1 + s.Item3, s.Item2));
                fillPts.Add((s.Item1 + s.Item3, s.Item2 + s.Item4));
                fillPts.Add((s.Item1, s.Item2 + s.Item4));
            }
            Hull(fillPts, fillHull);
            float o = Math.Abs(Area(fillHull));
            return o <= 1e-8f ? 0f : (AreaOf(a) + AreaOf(b)) / o;
        }

        static float AreaOf(List<(float, float, float, float)> rects)
        {
            float a = 0f;
            foreach (var r in rects) a += r.Item3 * r.Item4;
            return a;
        }

        void EmitExact((float, float, float, float) r, float ox, float oy)
        {
            var p = new MM2ArenaSuiteRubbleShape.Piece
            {
                Start = PointsX.Count, Count = 4,
                CentreX = r.Item1 + r.Item3 * 0.5f + ox, CentreY = r.Item2 + r.Item4 * 0.5f + oy,
                OffsetX = ox, OffsetY = oy, Exact = true
            };
            PointsX.Add(r.Item1 + ox); PointsY.Add(r.Item2 + oy);
            PointsX.Add(r.Item1 + r.Item3 + ox); PointsY.Add(r.Item2 + oy);
            PointsX.Add(r.Item1 + r.Item3 + ox); PointsY.Add(r.Item2 + r.Item4 + oy);
            PointsX.Add(r.Item1 + ox); PointsY.Add(r.Item2 + r.Item4 + oy);
            Pieces.Add(p);
            PieceArea += r.Item3 * r.Item4;
        }

        /// <summary>
        /// Positive when o, a, b turn counter-clockwise with y pointing up.
        /// </summary>
        static float Cross((float, float) o, (float, float) a, (float, float) b)
        { return (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1); }

        /// <summary>
        /// Shoelace formula. The sign is positive for counter-clockwise order.
        /// </summary>
        public static float Area(List<(float, float)> p)
        {
            float a = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                var s = p[i]; var t = p[(i + 1) % p.Count];
                a += s.Item1 * t.Item2 - t.Item1 * s.Item2;
            }
            return a * 0.5f;
        }

        /// <summary>
        /// Monotone-chain convex hull. It sorts the input list in place and drops collinear points,
        /// because the pops use &lt;= 0.
        /// </summary>
        static void Hull(List<(float, float)> points, List<(float, float)> h)
        {
            h.Clear();
            points.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            int n = points.Count;
            // Fewer than three points are copied without being checked.
            if (n < 3) { h.AddRange(points); return; }
            var lower = new (float, float)[2 * n];
            int k = 0;
            for (int i = 0; i < n; i++)
            {
                while (k >= 2 && Cross(lower[k - 2], lower[k - 1], points[i]) <= 0) k--;
                lower[k++] = points[i];
            }
            // The upper chain may only pop back to the end of the lower chain, never into it.
            int t = k + 1;
            for (int i = n - 2; i >= 0; i--)
            {
                while (k >= t && Cross(lower[k - 2], lower[k - 1], points[i]) <= 0) k--;
                lower[k++] = points[i];
            }
            // The last point repeats the first and is left out.
            for (int i = 0; i < k - 1; i++) h.Add(lower[i]);
        }

        /// <summary>
        /// Repeatedly removes the vertex that forms the smallest triangle with its neighbours. This
        /// keeps the overall silhouette while cutting the vertex count.
        /// </summary>
        static void Simplify(List<(float, float)> p, int target)
        {
            while (p.Count > Math.Max(3, target))
            {
                int drop = 0; int n = p.Count; float bd = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    float d = Math.Abs(Cross(p[(i + n - 1) % n], p[i], p[(i + 1) % n]));
                    if (d < bd) { bd = d; drop = i; }
                }
                p.RemoveAt(drop);
            }
        }

        static void Break(List<(float, float)> p, ref uint seed, List<(float, float)> result, out float cx, out float cy)
        {
            result.Clear();
            cx = cy = 0f;

            // A accumulates twice the signed area, which the centroid formula divides by three
            // times.
            float A = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                float cr = a.Item1 * b.Item2 - b.Item1 * a.Item2;
                A += cr; cx += (a.Item1 + b.Item1) * cr; cy += (a.Item2 + b.Item2) * cr;
            }
            // For a near-zero area the centroid formula is unstable, so the plain vertex average
            // is used instead.
            if (Math.Abs(A) < 1e-9f)
            {
                cx = cy = 0f;
                foreach (var v in p) { cx += v.Item1; cy += v.Item2; }
                cx /= p.Count; cy /= p.Count;
            }
            else { cx /= 3f * A; cy /= 3f * A; }

            // The longest edge always gets at least one extra vertex, so even a small piece gets a
            // visible break.
            int fractureEdge = 0; float longestSq = -1f;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                float d = (b.Item1 - a.Item1) * (b.Item1 - a.Item1) + (b.Item2 - a.Item2) * (b.Item2 - a.Item2);
                if (d > longestSq) { longestSq = d; fractureEdge = i; }
            }
            // |A| * 0.5 is the real area. Pieces under 0.02 square units get corners pulled in up
            // to 22%; larger ones up to 6%.
            float kinkPull = Math.Abs(A) * 0.5f < 0.02f ? 0.22f : 0.06f;

            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                float pull = kinkPull * Next(ref seed);
                result.Add(Shrink((a.Item1 + (cx - a.Item1) * pull, a.Item2 + (cy - a.Item2) * pull), cx, cy));
                float len = (float)Math.Sqrt((b.Item1 - a.Item1) * (b.Item1 - a.Item1) + (b.Item2 - a.Item2) * (b.Item2 - a.Item2));
                // Edges longer than PartW get two extra vertices. Edges longer than 0.08 get one
                // in about 70% of cases, and shorter edges get none.
                int sub = len > PartW ? 2 : (len > 0.08f && Next(ref seed) < 0.7f ? 1 : 0);
                if (sub == 0 && i == fractureEdge) sub = 1;
                for (int j = 0; j < sub; j++)
                {
                    // A single point lands 30–70% along the edge. With two points, the first lands
                    // at 12.5–37.5% and the second at 62.5–87.5%.
                    float at = sub == 1 ? 0.30f + 0.4f * Next(ref seed) : (j + 0.25f + 0.5f * Next(ref seed)) / 2f;
                    float px = a.Item1 + (b.Item1 - a.Item1) * at;
                    float py = a.Item2 + (b.Item2 - a.Item2) * at;
                    // Each added point is pulled 5–22% of the way toward the centroid, which cuts
                    // a notch into the edge.
                    float along = 0.05f + 0.17f * Next(ref seed);
                    px += (cx - px) * along; py += (cy - py) * along;
                    result.Add(Shrink((px, py), cx, cy));
                }
            }
        }

        static (float, float) Shrink((float, float) p, float cx, float cy)
        {
            float dx = cx - p.Item1, dy = cy - p.Item2;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-5f) return p;
            // The pull is Gap or 30% of the distance, whichever is smaller. At distance 0.1 it
            // moves 0.006; at 0.01 it moves 0.003.
            float k = Math.Min(Gap, d * 0.30f) / d;
            return (p.Item1 + dx * k, p.Item2 + dy * k);
        }

        /// <summary>
        /// Takes the low 16 bits of the mixed value and scales them to [0, 1].
        /// </summary>
        static float Hash01(int i, int salt)
        { return (float)(Mix((uint)(i * 668265263 ^ salt * 374761393)) & 0xFFFFu) / 65535f; }

        /// <summary>
        /// Never returns zero. A zero seed would keep Next at zero forever.
        /// </summary>
        static uint Mix(uint h)
        { h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16; return h != 0 ? h : 1u; }

        /// <summary>
        /// Xorshift step. It returns the low 24 bits scaled to [0, 1) and advances the seed, so the
        /// order of calls fixes the shape.
        /// </summary>
        static float Next(ref uint s)
        { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (float)(s & 0xFFFFFFu) / 16777216f; }
    }
}
