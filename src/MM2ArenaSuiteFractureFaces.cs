/*
 * Builds a triangle mesh of recessed, faceted wall bands from 2D boundary segments and an optional
 * solid-cell test. Build links segments by their quantised endpoints and passes each chain to
 * Walk, which fills the shared point and normal lists that Emit then reads. Emit derives smoothed
 * normals, sweep directions, free room, panel breaks and per-point depths, relaxes the depths with
 * Unfold, and appends four quads per segment through Quad. The outputs and counters accumulate
 * across chains, while the scratch lists and ring buffers are instance state reused by every
 * chain, so one Build must finish before another starts on the same instance.
 */
using System;
using System.Collections.Generic;

namespace Moonmail2
{
    // Split-glass wall faces.
    //
    // The contour is a list of boundary segments, six floats each: start XY,
    // end XY and the segment's outward normal XY.  Segments sharing an
    // endpoint are chained end to end; each chain is cut into panels on a
    // rotated lattice, and every panel is swept inward as five rings (rim,
    // lip, face, back, skirt) joined by quads.
    //
    // Per-vertex data: XYZ = ring point and its depth plane, NXNYNZ = facet
    // normal, SampleX/SampleY = sample point just outside the rim, Along = arc
    // length, Depth = band coordinate, Tone = facet tone, Row = band (0 rim,
    // 0.5 face, 1 back and skirt), Cavity = crack amount of the panel.
    public sealed class MM2ArenaSuiteFractureFaces
    {
        /// <summary>
        /// Distances are in contour units. LipT, PlaneT and SkirtT are band coordinates: Quad maps
        /// 0 to FrontZ and 1 to BackZ, and adds 0.05 of depth per unit beyond 1.
        /// </summary>
        public const float Inset = 0.07f, LipDepth = 0.06f, MinDepth = 0.17f,
            MaxDepth = 0.32f, BackBreak = 0.10f, FrontZ = 0.55f, BackZ = 0.9f,
            LipT = 0.12f, PlaneT = 0.78f, SkirtT = 1.5f, Skirt = 0.22f,
            UndersideScale = 0.5f, CameraRise = 0.22f,
            PanelU = 0.34f, PanelW = 0.29f, MinPanel = 0.12f,
            BlockShare = 0.55f, BlockDepth = 0.2f, CreviceShare = 0.3f,
            CreviceScale = 0.45f,
            MaxBack = 0.74f, MaxRamp = 0.9f, MaxStep = 0.8f,
            LipMin = 0.8f, LipVar = 0.45f,
            BackMin = 0.55f, BackVar = 0.6f,
            RidgeMin = 0.025f, RidgeVar = 0.035f,
            WallBlock = 0.45f, VoidShare = 0.4f, SkirtShare = 0.5f,
            VoidProbe = 0.03f, VoidStart = 0.09f;
        /// <summary>
        /// Lower bound for a skirt band's start coordinate. A fully open skirt would otherwise
        /// start at exactly 1, where the back band ends.
        /// </summary>
        public const float SkirtStartMin = 1.001f;
        /// <summary>
        /// Optional test probed at points along the sweep. When it is null, every point gets the
        /// full free room of 1.92.
        /// </summary>
        Func<float, float, bool> solidAt;

        public struct Vertex
        {
            public float X, Y, Z, NX, NY, NZ;
            public float SampleX, SampleY, Along, Depth, Tone, Row, Cavity;
        }
        /// <summary>
        /// Quads share no vertices: each appends four vertices here and two index triples to
        /// Triangles.
        /// </summary>
        public readonly List<Vertex> Vertices = new List<Vertex>();
        public readonly List<int> Triangles = new List<int>();
        /// <summary>
        /// These counters sum over all chains of one Build and are reset when Build starts.
        /// </summary>
        public int Chains { get; private set; }
        public int Panels { get; private set; }
        public int Segments { get; private set; }

        /// <summary>
        /// Per-chain scratch indexed by chain point: raw points, smoothed outward normals, smoothed
        /// sample points, unnormalised sweep directions and cumulative arc length.
        /// </summary>
        readonly List<float> px = new List<float>(), py = new List<float>(),
            nx = new List<float>(), ny = new List<float>(),
            sx = new List<float>(), sy = new List<float>(),
            vx = new List<float>(), vy = new List<float>(),
            arc = new List<float>();
        /// <summary>
        /// First chain point of each panel. Entry 0 is always point 0.
        /// </summary>
        readonly List<int> panelStart = new List<int>();
        /// <summary>
        /// The stored normal of each walked segment, so there is one entry fewer than there are
        /// points.
        /// </summary>
        readonly List<float> segNx = new List<float>(), segNy = new List<float>();
        /// <summary>
        /// Free distance along the sweep at each point, after the neighbour minimum filter.
        /// </summary>
        readonly List<float> free = new List<float>();
        /// <summary>
        /// Grown to twice the chain length when too small and kept for later chains; only the first
        /// n entries belong to the current chain.
        /// </summary>
        float[] skirtStart = new float[0];
        /// <summary>
        /// Facet breaks as fractions of the current panel's arc length, followed by one normal and
        /// one tone per facet.
        /// </summary>
        readonly List<float> facetU = new List<float>(),
            facetTone = new List<float>();
        readonly List<(float, float, float)> facetN =
            new List<(float, float, float)>();
        /// <summary>
        /// Per-point lip, depth and back offsets along the sweep, written in Emit and relaxed by
        /// Unfold. Grown like skirtStart.
        /// </summary>
        float[] lipOf = new float[0], depthOf = new float[0], backOf = new float[0];
        readonly List<float> limit = new List<float>();
        /// <summary>
        /// Ring points r0 to r4 (rim, lip, face, back and skirt edge) for the current chain.
        /// </summary>
        P2[] r0 = new P2[0], r1 = new P2[0], r2 = new P2[0], r3 = new P2[0],
            r4 = new P2[0];
        struct P2 { public float X, Y; }

        /// <summary>
        /// Rebuilds from scratch using six floats per segment. A trailing group of fewer than six
        /// floats is ignored, and a contour with no whole segment leaves the outputs empty.
        /// </summary>
        public void Build(IList<float> contour, Func<float, float, bool> standing = null)
        {
            solidAt = standing;
            Vertices.Clear(); Triangles.Clear(); Panels = Segments = Chains = 0;
            int n = contour.Count / 6;
            if (n == 0) return;

            // Every segment is listed under both of its endpoints.
            var ends = new Dictionary<long, List<int>>();
            // Endpoints that round to the same Key share one list. A list of size one therefore
            // marks a free end of an open chain.
            for (int k = 0; k < n; k++)
                for (int e = 0; e < 2; e++)
                {
                    long key = Key(contour[k * 6 + e * 2], contour[k * 6 + e * 2 + 1]);
                    if (!ends.TryGetValue(key, out var l)) ends[key] = l = new List<int>(2);
                    l.Add(k);
                }

            // Open chains are walked first, starting from a free end; what is
            // left after that are closed loops.
            var used = new bool[n];
            // The used array is shared by both passes, so each segment is walked exactly once.
            // Where three or more segments meet, Walk follows the first unused one listed, and the
            // others start later chains.
            for (int side = 0; side < 2; side++)
                for (int s = 0; s < n; s++)
                {
                    if (used[s]) continue;
                    long aKey = Key(contour[s * 6], contour[s * 6 + 1]);
                    long bKey = Key(contour[s * 6 + 2], contour[s * 6 + 3]);
                    int first;
                    if (side == 0)
                    {
                        // Starting at the free end lets one walk cover the whole open chain. A
                        // segment with both ends free becomes a two-point chain.
                        if (ends[aKey].Count == 1) first = 0;
                        else if (ends[bKey].Count == 1) first = 1;
                        else continue;
                    }
                    else first = 0;
                    // Walk overwrites the shared scratch lists and calls Emit before returning, so
                    // each chain is fully emitted before the next one is walked.
                    Walk(contour, ends, used, s, first);
                }
        }

        /// <summary>
        /// Follows linked segments from end startEnd of segment first. It appends each segment's
        /// far endpoint to px/py and its stored normal to segNx/segNy, and stops once the current
        /// endpoint has no unused segment left.
        /// </summary>
        void Walk(IList<float> c, Dictionary<long, List<int>> ends, bool[] used, int first, int startEnd)
        {
            px.Clear(); py.Clear(); segNx.Clear(); segNy.Clear();
            int seg = first, end = startEnd;
            px.Add(c[seg * 6 + end * 2]); py.Add(c[seg * 6 + end * 2 + 1]);
            while (seg >= 0)
            {
                used[seg] = true;
                int other = 1 - end;
                float x = c[seg * 6 + other * 2], y = c[seg * 6 + other * 2 + 1];
                px.Add(x); py.Add(y);
                segNx.Add(c[seg * 6 + 4]); segNy.Add(c[seg * 6 + 5]);
                int next = -1, nextEnd = 0;
                foreach (int l in ends[Key(x, y)])
                {
                    if (!used[l])
                    {
                        next = l;
                        // The next segment may be stored in either direction, so the end that
                        // touches the current point becomes the entry end. Its normal is still
                        // taken exactly as stored.
                        nextEnd = Key(c[l * 6], c[l * 6 + 1]) == Key(x, y) ? 0 : 1;
                        break;
                    }
                }
                seg = next;
                end = nextEnd;
            }
            int count = px.Count;
            if (count < 2) return;
            // A closed chain needs at least three segments and must return to its starting key.
            // Its last point then duplicates the first, and later code relies on this when it
            // wraps indices modulo n - 1.
            bool loop = count > 3 && Key(px[0], py[0]) == Key(px[count - 1], py[count - 1]);
            Chains++;
            Emit(loop);
        }

        /// <summary>
        /// For loops, index n - 1 repeats index 0, and every wrap uses the n - 1 distinct points.
        /// </summary>
        void Emit(bool loop)
        {
            int n = px.Count, segs = n - 1;

            // Corner normals from the adjoining segments, then smoothed.
            nx.Clear(); ny.Clear();
            for (int t = 0; t < n; t++)
            {
                float x = 0, y = 0;
                // Interior points sum the normals of both adjoining segments; open ends have only
                // one.
                if (t > 0) { x += segNx[t - 1]; y += segNy[t - 1]; }
                if (t < segs) { x += segNx[t]; y += segNy[t]; }
                // Both copies of a loop's closing point blend the first and last segments, so they
                // start equal.
                if (loop && (t == 0 || t == n - 1))
                {
                    x = segNx[0] + segNx[segs - 1];
                    y = segNy[0] + segNy[segs - 1];
                }
                Normalize(ref x, ref y);
                nx.Add(x); ny.Add(y);
            }
            // Normals are smoothed with radius 5 and sigma 2.4 and re-normalised.
            Smooth(nx, ny, loop, 5, 2.4f, true);

            sx.Clear(); sy.Clear();
            // Sample points are a lightly smoothed copy of the rim. Open chains keep their end
            // points.
            sx.AddRange(px); sy.AddRange(py);
            Smooth(sx, sy, loop, 2, 1.2f, false);

            arc.Clear();
            // Arc length is measured on the raw points, not the smoothed ones.
            arc.Add(0);
            for (int t = 1; t < n; t++)
                arc.Add(arc[t - 1] + Dist(px[t - 1], py[t - 1], px[t], py[t]));
            float total = arc[n - 1];

            // Sweep direction: inward, with downward travel halved and a
            // constant rise.
            vx.Clear(); vy.Clear();
            for (int t = 0; t < n; t++)
            {
                // The sweep is the negated outward normal, with any downward part halved and 0.22
                // added to y, so it is not unit length. For example, outward (0, 1) gives (0,
                // -0.5) and then (0, -0.28), while outward (1, 0) gives (-1, 0.22).
                float x = -nx[t], y = -ny[t];
                if (y < 0) y *= 0.5f;
                vx.Add(x);
                vy.Add(y + 0.22f);
            }

            // Free room along the sweep before the next solid cell.
            free.Clear();
            // Probe range. Without a hit or a solid test, the open distance stays at twice this
            // value, 1.92.
            float reach = 0.96000004f;
            for (int t = 0; t < n; t++)
            {
                float open = reach * 2;
                if (solidAt != null)
                {
                    float d = 0;
                    // First steps past solid cells at the sample point itself, giving up at
                    // VoidStart. The scan then starts no nearer than VoidStart, so a sample point
                    // lying inside a solid cell is not reported as a hit at distance zero.
                    while (d < VoidStart && solidAt(sx[t] + vx[t] * d, sy[t] + vy[t] * d))
                        d += VoidProbe;
                    d = Math.Max(d, VoidStart);
                    // Steps of VoidProbe (0.03) out to reach; the first solid sample sets the open
                    // distance.
                    for (; d <= reach; d += VoidProbe)
                    {
                        if (solidAt(sx[t] + vx[t] * d, sy[t] + vy[t] * d))
                        {
                            open = d;
                            break;
                        }
                    }
                }
                free.Add(open);
            }
            if (solidAt != null)
            {
                // The minimum over each point and two neighbours per side is read from an
                // unfiltered copy, so one pass cannot cascade. For example, raw values 1.92, 1.92,
                // 0.3, 1.92, 1.92 all become 0.3.
                float[] raw = free.ToArray();
                // Loops wrap over the n - 1 distinct points, so the duplicate end is never counted
                // twice.
                int m = loop ? n - 1 : n;
                for (int t = 0; t < n; t++)
                {
                    float v = raw[t];
                    for (int q = -2; q <= 2; q++)
                    {
                        int idx = t + q;
                        if (loop) idx = (idx % m + m) % m;
                        else if (idx < 0 || idx >= n) continue;
                        v = Math.Min(v, raw[idx]);
                    }
                    free[t] = v;
                }
            }

            // Panels break where the lattice cell changes, never shorter than
            // the minimum panel length.
            panelStart.Clear();
            panelStart.Add(0);
            // The first cell is taken from point 0, and later cells from the midpoint of each
            // segment.
            long cell = PanelCell(px[0], py[0]);
            for (int t = 1; t < segs; t++)
            {
                long here = PanelCell((px[t] + px[t + 1]) * 0.5f, (py[t] + py[t + 1]) * 0.5f);
                if (here != cell)
                {
                    cell = here;
                    // When a cell change comes less than MinPanel after the last break, no break
                    // is added, but cell still takes the new value. The panel therefore continues,
                    // and only a later change can split it.
                    if (!(arc[t] - arc[panelStart[panelStart.Count - 1]] < MinPanel))
                        panelStart.Add(t);
                }
            }
            // A final panel shorter than MinPanel is merged into the previous one. A chain with
            // only one panel keeps it whatever its length.
            if (panelStart.Count > 1 && total - arc[panelStart[panelStart.Count - 1]] < MinPanel)
                panelStart.RemoveAt(panelStart.Count - 1);
            int panels = panelStart.Count;
            Panels += panels;

            float[] faceX = new float[panels], faceY = new float[panels];
            for (int p = 0; p < panels; p++)
            {
                // A panel runs to the next panel's start, so boundary points fall in both ranges;
                // the last panel ends at n - 1.
                int s0 = panelStart[p], s1 = p + 1 < panels ? panelStart[p + 1] : n - 1;
                float x = 0, y = 0;
                // Averages the sweep directions over the panel. faceY later scales the raised
                // blocks and ridges.
                for (int t = s0; t <= s1; t++) { x += vx[t]; y += vy[t]; }
                Normalize(ref x, ref y);
                faceX[p] = x;
                faceY[p] = y;
            }

            float[] cornerDepth = new float[panels + 1], cornerExtra = new float[panels + 1],
                cornerLip = new float[panels + 1];
            float[] crack = new float[panels], block = new float[panels],
                blockLo = new float[panels], blockHi = new float[panels],
                ridge = new float[panels], ridgeAt = new float[panels];
            // Values on the panels+1 boundaries are hashed from the boundary point, so the same
            // point always gets the same values.
            for (int p = 0; p <= panels; p++)
            {
                int at = p < panels ? panelStart[p] : n - 1;
                // A loop's closing boundary copies boundary 0, so depths match across the seam.
                if (loop && p == panels)
                {
                    cornerDepth[p] = cornerDepth[0];
                    cornerExtra[p] = cornerExtra[0];
                    cornerLip[p] = cornerLip[0];
                }
                else
                {
                    float h0 = Hash(px[at] * 3.1f, py[at] * 3.1f, 11);
                    float h1 = Hash(px[at] * 3.1f, py[at] * 3.1f, 13);
                    // Depth is 0.2075 to 0.32 before the crevice test. A crevice (hash below 0.3)
                    // scales it by 0.45, to about 0.093 to 0.144.
                    cornerDepth[p] = MinDepth + (MaxDepth - MinDepth) * (0.25f + 0.75f * h0);
                    if (Hash(px[at] * 3.1f, py[at] * 3.1f, 17) < CreviceShare)
                        cornerDepth[p] *= CreviceScale;
                    // Extra back depth is 0.055 to 0.115, and the lip on the next line is 0.048 to
                    // 0.075.
                    cornerExtra[p] = BackBreak * (BackMin + BackVar * h1);
                    cornerLip[p] = LipDepth * (LipMin + LipVar * Hash(px[at] * 3.1f, py[at] * 3.1f, 19));
                }
            }

            // Per panel: a crack amount, and either a raised block or a ridge.
            for (int p = 0; p < panels; p++)
            {
                int s0 = panelStart[p], s1 = p + 1 < panels ? panelStart[p + 1] : n - 1;
                int mid = (s0 + s1) / 2;
                float hc = Hash(px[mid] * 2.3f, py[mid] * 2.3f, 23);
                // Only hashes above 0.62 crack, remapped to 0..1. For example, hc = 0.81 gives
                // 0.5.
                crack[p] = hc > 0.62f ? (hc - 0.62f) / 0.38f : 0;
                float hb = Hash(px[mid] * 2.9f, py[mid] * 2.9f, 29);
                // scale is 0.45 for faces with y at or below 0.45 and rises smoothly to 1 at 0.85
                // and above.
                float up = SmoothStep(0.45f, 0.85f, faceY[p]);
                float scale = 0.45f + 0.55f * up;
                // A hash below BlockShare raises a block of 0.09 to 0.2 depth before scaling.
                block[p] = hb < BlockShare ? BlockDepth * (0.45f + 0.55f * hb / BlockShare) * scale : 0;
                blockLo[p] = 0.14f + 0.2f * Hash(px[s0] * 2.9f, py[s0] * 2.9f, 31);
                blockHi[p] = 0.66f + 0.2f * Hash(px[s1] * 2.9f, py[s1] * 2.9f, 33);
                float len = Math.Max(arc[s1] - arc[s0], 0.0001f);
                // A ramp takes at most 0.9 of the panel, and its slope is capped at 0.45. For
                // example, block 0.2 on a panel of length 0.3 gives slope 0.74, so the block
                // shrinks to 0.2 × 0.45 / 0.74 ≈ 0.12.
                float slope = block[p] / (0.9f * len);
                if (slope > 0.45f)
                {
                    block[p] *= 0.45f / slope;
                    slope = 0.45f;
                }
                // The plateau keeps at least a ramp-width of room from each panel end, in units of
                // the panel fraction.
                blockLo[p] = Math.Max(blockLo[p], slope);
                blockHi[p] = Math.Min(blockHi[p], 1 - slope);
                // A ridge is placed only where there is no block.
                if (block[p] <= 0)
                {
                    float hr = Hash(px[mid] * 3.7f, py[mid] * 3.7f, 43);
                    ridgeAt[p] = 0.3f + 0.4f * Hash(px[s0] * 3.7f, py[s0] * 3.7f, 47);
                    float height = (RidgeMin + RidgeVar * hr) * scale;
                    // The ridge height is capped at 0.9 of the arc distance from ridgeAt to the
                    // nearer panel end. Panels shorter than MinPanel get no ridge.
                    float room = Math.Max(Math.Min(ridgeAt[p], 1 - ridgeAt[p]) * len, 0.0001f);
                    if (Math.Abs(height) > 0.9f * room) height = Math.Sign(height) * 0.9f * room;
                    ridge[p] = len >= MinPanel ? height : 0;
                }
            }

            // Later panels overwrite shared boundary points, so each boundary point belongs to the
            // panel it starts. Only point n - 1 falls at a panel's end.
            int[] owner = new int[n];
            for (int p = 0; p < panels; p++)
            {
                int s0 = panelStart[p];
                for (int s1 = p + 1 < panels ? panelStart[p + 1] : n - 1, t = s0; t <= s1; t++)
                    owner[t] = p;
            }

            limit.Clear();
            // Smooth needs a paired list. A zero list is reset before each pass because Smooth
            // writes its result into it.
            var zero = new List<float>(n);
            for (int t = 0; t < n; t++)
            {
                limit.Add(FoldLimit(t, n, loop));
                zero.Add(0);
            }
            for (int pass = 0; pass < 2; pass++)
            {
                for (int t = 0; t < n; t++) zero[t] = 0;
                Smooth(limit, zero, loop, 4, 2f, false);
            }

            // Ring and offset buffers are reallocated only when too small, so longer chains may
            // leave stale entries past n.
            if (depthOf.Length < n)
            {
                lipOf = new float[n * 2];
                depthOf = new float[n * 2];
                backOf = new float[n * 2];
            }
            if (r0.Length < n)
            {
                r0 = new P2[n * 2];
                r1 = new P2[n * 2];
                r2 = new P2[n * 2];
                r3 = new P2[n * 2];
                r4 = new P2[n * 2];
            }

            for (int t = 0; t < n; t++)
            {
                int p = owner[t];
                int s0 = panelStart[p], s1 = p + 1 < panels ? panelStart[p + 1] : n - 1;
                float depth, extra, lip;
                // The case t == s1 is reached only at the final point of the last panel.
                if (t == s0)
                {
                    depth = cornerDepth[p]; extra = cornerExtra[p]; lip = cornerLip[p];
                }
                else if (t == s1)
                {
                    depth = cornerDepth[p + 1]; extra = cornerExtra[p + 1]; lip = cornerLip[p + 1];
                }
                else
                {
                    // Interior points blend the two corner values by the fraction of arc length
                    // along the panel.
                    float u = Clamp((arc[t] - arc[s0]) / Math.Max(arc[s1] - arc[s0], 0.0001f), 0, 1);
                    depth = cornerDepth[p] + (cornerDepth[p + 1] - cornerDepth[p]) * u;
                    extra = cornerExtra[p] + (cornerExtra[p + 1] - cornerExtra[p]) * u;
                    lip = cornerLip[p] + (cornerLip[p + 1] - cornerLip[p]) * u;
                    // With a equal to b, Tent peaks at ridgeAt and gives a triangular ridge.
                    depth += ridge[p] * Tent(u, ridgeAt[p], ridgeAt[p], true);
                    // A crack adds up to 0.08 of depth, peaking midway between blockLo and
                    // blockHi.
                    depth += crack[p] * 0.08f * Tent(u, blockLo[p], blockHi[p], true);
                    float plateau = Tent(u, blockLo[p], blockHi[p], false);
                    // The block raises depth and, by 35%, the extra back depth across the plateau,
                    // with ramps at the ends.
                    depth += block[p] * plateau;
                    extra += block[p] * 0.35f * plateau;
                }
                // Open chains taper towards their ends.
                if (!loop)
                    depth *= 0.6f + 0.4f * SmoothStep(0, 0.3f, Math.Min(arc[t], total - arc[t]));
                // After the open-chain taper (× 0.6 at an end, × 1 from 0.3 inward), depth is
                // capped by the fold bound and by 0.72.
                depth = Math.Min(depth, limit[t]);
                depth = Math.Min(depth, 0.72f);
                // back adds extra scaled by 0.9 to 1.1 of noise, is no more than max(depth, 1.25 ×
                // limit), and is no more than MaxBack.
                float back = Math.Min(Math.Min(depth + extra * (0.9f + 0.2f * Noise2(sx[t] * 1.7f, sy[t] * 1.7f, 5)),
                    Math.Max(depth, limit[t] * 1.25f)), MaxBack);
                // Only 40% of the free room may be used. Without a solid test, room is 0.768, so
                // MaxBack is the bound that applies.
                float room = VoidShare * free[t];
                back = Math.Min(back, room);
                depth = Math.Min(depth, back);
                // The lip stays within 60% of the depth and never goes negative.
                lip = Math.Min(lip, Math.Max(depth * 0.6f, 0));
                lipOf[t] = lip;
                depthOf[t] = depth;
                backOf[t] = back;
            }

            // Unfold reads and rewrites lipOf, depthOf and backOf in place.
            Unfold(n, loop);

            if (skirtStart.Length < n) skirtStart = new float[n * 2];
            for (int t = 0; t < n; t++)
            {
                float lip = lipOf[t], depth = depthOf[t], back = backOf[t];
                // The skirt extends back by up to Skirt but stops within half the free room, and
                // never comes in front of back. For example, free 1.92 and back 0.74 give
                // min(0.96, 0.96) = 0.96.
                float skirt = Math.Min(back + Skirt, Math.Max(back, SkirtShare * free[t]));
                // The rim ring pushes the raw point outward by Inset; the other rings are swept
                // from the smoothed sample point.
                r0[t] = new P2 { X = px[t] + nx[t] * Inset, Y = py[t] + ny[t] * Inset };
                r1[t] = new P2 { X = sx[t] + vx[t] * lip, Y = sy[t] + vy[t] * lip };
                r2[t] = new P2 { X = sx[t] + vx[t] * depth, Y = sy[t] + vy[t] * depth };
                r3[t] = new P2 { X = sx[t] + vx[t] * back, Y = sy[t] + vy[t] * back };
                r4[t] = new P2 { X = sx[t] + vx[t] * skirt, Y = sy[t] + vy[t] * skirt };
                // A full skirt gives 1, raised to SkirtStartMin; no skirt gives 1.5, which equals
                // SkirtT.
                float open = Clamp((skirt - back) / Skirt, 0, 1);
                skirtStart[t] = Math.Max(1f + 0.5f * (1 - open), SkirtStartMin);
            }
            // Copying ring point 0 to the closing point makes the last quad meet the first
            // exactly.
            if (loop)
            {
                r0[n - 1] = r0[0];
                r1[n - 1] = r1[0];
                r2[n - 1] = r2[0];
                r3[n - 1] = r3[0];
                r4[n - 1] = r4[0];
                skirtStart[n - 1] = skirtStart[0];
            }

            for (int p = 0; p < panels; p++)
            {
                int s0 = panelStart[p], s1 = p + 1 < panels ? panelStart[p + 1] : n - 1;
                float len = Math.Max(arc[s1] - arc[s0], 0.0001f);
                // The tone is hashed from the panel's start point and shared by all bands of the
                // panel.
                float tone = Hash(px[s0] * 5.7f, py[s0] * 5.7f, 37);
                float fx = faceX[p], fy = faceY[p];
                // Unit chord from the panel's first point to its last; facet normals lean along
                // it.
                float ax = px[s1] - px[s0], ay = py[s1] - py[s0];
                Normalize(ref ax, ref ay);
                // pitch is 0.28 to 0.66 and tilt is -0.15 to 0.15; they set how far facet and rim
                // normals turn out of the plane.
                float pitch = 0.28f + 0.38f * Hash(px[s0] * 1.9f, py[s0] * 1.9f, 41);
                float tilt = (Hash(px[s0] * 4.3f, py[s0] * 4.3f, 53) - 0.5f) * 0.3f;
                // The rim normal leans partly toward the face, slightly sideways along the chord
                // and up, and mostly toward negative z.
                var rimN = Norm3(fx * 0.62f + ax * tilt, fy * 0.62f + ay * tilt + 0.12f, -0.78f);

                // Facet breaks across the face: at the block edges or the ridge.
                facetU.Clear();
                facetU.Add(0);
                // Two facet breaks at the block edges, one at a ridge, or none, which gives one to
                // three facets.
                if (block[p] > 0)
                {
                    facetU.Add(blockLo[p]);
                    facetU.Add(blockHi[p]);
                }
                else if (ridge[p] != 0) facetU.Add(ridgeAt[p]);
                facetU.Add(1);

                facetN.Clear();
                facetTone.Clear();
                for (int f = 0; f + 1 < facetU.Count; f++)
                {
                    // Facet ends are snapped to the nearest chain points. If both land on the same
                    // point, the whole panel's slope is used instead.
                    int a = Nearest(s0, s1, arc[s0] + facetU[f] * len);
                    int b = Nearest(s0, s1, arc[s0] + facetU[f + 1] * len);
                    // The facet's depth gradient along the arc becomes the lean of its normal
                    // along the chord.
                    float slope = b > a
                        ? (depthOf[b] - depthOf[a]) / Math.Max(arc[b] - arc[a], 0.0001f)
                        : (depthOf[s1] - depthOf[s0]) / len;
                    slope = Clamp(slope, -1.4f, 1.4f);
                    float jitter = Hash(px[s0] * 2.1f + f * 0.37f, py[s0] * 2.1f, 59);
                    // The z part is -pitch × 0.82 to 1.18, so facets within a panel differ in
                    // steepness.
                    facetN.Add(Norm3(fx + ax * slope * 0.55f, fy + ay * slope * 0.55f, -pitch * (0.82f + 0.36f * jitter)));
                    facetTone.Add(Clamp(tone + (jitter - 0.5f) * 0.3f, 0, 1));
                }
                // The back and skirt bands share one normal for the whole panel, leaning against
                // the panel's overall depth change.
                float fall = Clamp((depthOf[s1] - depthOf[s0]) / len, -1, 1);
                var backN = Norm3(fx * 0.5f - ax * fall * 0.3f, fy * 0.5f - ay * fall * 0.3f, -0.12f);

                for (int t = s0; t < s1; t++)
                {
                    // Counted once per rim segment; each one adds four quads.
                    Segments++;
                    float sA = arc[t], sB = arc[t + 1];
                    // The rim band runs from band coordinate 0 to LipT, dimmed to 80% tone, in row
                    // 0.
                    Quad(r0[t], r0[t + 1], r1[t + 1], r1[t], 0, 0, LipT, rimN, tone * 0.8f, 0, crack[p], t, sA, sB);
                    // The segment's midpoint, as a fraction of the panel, selects a facet. The
                    // while loop never passes the last facet, even for u above 1.
                    float u = ((sA + sB) * 0.5f - arc[s0]) / len;
                    int f = 0;
                    while (f + 2 < facetU.Count && u > facetU[f + 1]) f++;
                    // Face band, LipT to PlaneT, row 0.5.
                    Quad(r1[t], r1[t + 1], r2[t + 1], r2[t], LipT, LipT, PlaneT, facetN[f], facetTone[f], 0.5f, crack[p], t, sA, sB);
                    // Back band, PlaneT to 1.
                    Quad(r2[t], r2[t + 1], r3[t + 1], r3[t], PlaneT, PlaneT, 1, backN, tone, 1, crack[p], t, sA, sB);
                    // Skirt band: each near corner carries its own skirtStart, and the far edge
                    // ends at SkirtT.
                    Quad(r3[t], r3[t + 1], r4[t + 1], r4[t], skirtStart[t], skirtStart[t + 1], SkirtT, backN, tone, 1, crack[p], t, sA, sB);
                }
            }
        }

        /// <summary>
        /// Returns the point in [from, to] whose arc length is closest to s; ties keep the earlier
        /// point.
        /// </summary>
        int Nearest(int from, int to, float s)
        {
            int best = from;
            float bestD = float.MaxValue;
            for (int t = from; t <= to; t++)
            {
                float d = Math.Abs(arc[t] - s);
                if (d < bestD)
                {
                    bestD = d;
                    best = t;
                }
            }
            return best;
        }

        // Depth bound from the local bend: the rim length over up to six
        // segments around a corner divided by the turn of the sweep direction
        // across them.  Straight runs get a fixed bound.
        float FoldLimit(int i, int n, bool loop)
        {
            // The window spans three points to each side. Loops wrap it over the n - 1 distinct
            // points; open chains clip it at the ends.
            int lo = i - 3, hi = i + 3, m = loop ? n - 1 : n;
            if (loop) { lo = (lo % m + m) % m; hi %= m; }
            else { lo = Math.Max(0, lo); hi = Math.Min(n - 1, hi); }
            float reach = 0;
            // Sums up to six rim segments walked from lo toward hi.
            for (int j = 0, k = lo; k != hi && j < 6; j++)
            {
                int next = loop ? (k + 1) % m : k + 1;
                reach += Dist(px[k], py[k], px[next], py[next]);
                k = next;
            }
            // turn is the angle between the sweep directions at the two window ends.
            float dot = vx[lo] * vx[hi] + vy[lo] * vy[hi],
                len = (float)Math.Sqrt(vx[lo] * vx[lo] + vy[lo] * vy[lo]) * (float)Math.Sqrt(vx[hi] * vx[hi] + vy[hi] * vy[hi]),
                turn = (float)Math.Acos(Clamp(dot / Math.Max(len, 1e-6f), -1, 1));
            // Straight or degenerate windows get a fixed 0.64.
            if (turn < 0.001f || reach < 0.0001f) return 0.64f;
            // For example, 0.6 of rim with a 90 degree turn (1.571 radians) gives 0.7 × 0.6 /
            // 1.571 ≈ 0.27, so sharper bends allow shallower depths.
            return 0.7f * reach / turn;
        }

        // Relaxes the depth and back rings until neighbouring offsets neither
        // fold back on the rim direction nor step by more than the segment
        // allows, and no corner pokes out past its neighbours.
        void Unfold(int n, bool loop)
        {
            // m counts the distinct points, so the final ordering pass skips a loop's duplicate.
            int m = loop ? n - 1 : n;
            // At most 24 passes; the loop stops early once a pass changes nothing.
            for (int iter = 0; iter < 24; iter++)
            {
                bool moved = false;
                // stretch
                for (int i = 0; i + 1 < n; i++)
                {
                    // A loop's last segment uses offset 0, because the duplicate at n - 1 is only
                    // resynced at the end of each pass.
                    int j = loop && i + 1 == n - 1 ? 0 : i + 1;
                    float dx = sx[i + 1] - sx[i], dy = sy[i + 1] - sy[i],
                        len2 = dx * dx + dy * dy;
                    // Zero-length rim segments are skipped.
                    if (len2 < 1e-10f) continue;
                    for (int ch = 0; ch < 2; ch++)
                    {
                        float[] d = ch == 0 ? depthOf : backOf;
                        float vx0 = sx[i + 1] + vx[i + 1] * d[j] - sx[i] - vx[i] * d[i],
                            vy0 = sy[i + 1] + vy[i + 1] * d[j] - sy[i] - vy[i] * d[i];
                        // The largest allowed difference between neighbouring offsets is 0.8 of
                        // the segment length.
                        float along = (float)Math.Sqrt(len2) * 0.8f;
                        // The swept edge passes if it advances at least a quarter of the segment
                        // along the rim and stays within that step. For example, segment 0.1 with
                        // offsets 0.3 and 0.1 fails, and the larger becomes max(0.1, min(0.18,
                        // 0.2)) = 0.18.
                        if (vx0 * dx + vy0 * dy >= 0.25f * len2 &&
                            Math.Abs(d[j] - d[i]) <= along + 1e-5f) continue;
                        bool forward = vx0 * dx + vy0 * dy >= 0.25f * len2;
                        int hi = d[i] > d[j] ? i : j;
                        int lo = hi == i ? j : i;
                        // A backward fold with near-equal offsets cannot be fixed by levelling, so
                        // both offsets shrink by 8% toward the rim.
                        if (!forward && d[hi] - d[lo] < 0.01f)
                        {
                            d[i] *= 0.92f;
                            d[j] *= 0.92f;
                        }
                        else
                            d[hi] = Math.Max(d[lo], Math.Min(d[lo] + along, d[lo] + (d[hi] - d[lo]) * 0.5f));
                        // A change on either ring forces another pass.
                        moved = true;
                    }
                }
                // bending
                for (int h = 1; h + 1 < n || loop && h < n - 1; h++)
                {
                    // For a loop, the neighbour after the last distinct point is point 0.
                    int i = h - 1, j = h + 1 < n ? h + 1 : 1;
                    if (loop && h + 1 == n - 1) j = 0;
                    for (int ch = 0; ch < 2; ch++)
                    {
                        float[] d = ch == 0 ? depthOf : backOf;
                        float ax = sx[h] + vx[h] * d[h] - sx[i] - vx[i] * d[i],
                            ay = sy[h] + vy[h] * d[h] - sy[i] - vy[i] * d[i],
                            bx = sx[j] + vx[j] * d[j] - sx[h] - vx[h] * d[h],
                            by = sy[j] + vy[j] * d[j] - sy[h] - vy[h] * d[h],
                            la = (float)Math.Sqrt(ax * ax + ay * ay),
                            lb = (float)Math.Sqrt(bx * bx + by * by);
                        // The edges on either side of h turn by about 85 degrees or more, since
                        // their cosine is below 0.08.
                        if (!(ax * bx + ay * by >= 0.08f * la * lb))
                        {
                            // h is only ever pulled down to its neighbours' mean, never raised.
                            float avg = (d[i] + d[j]) * 0.5f;
                            if (avg < d[h] - 1e-5f) { d[h] = avg; moved = true; }
                        }
                    }
                }
                // Restores the ordering lip ≤ 0.6 × depth ≤ 0.54 × back after relaxing.
                for (int g = 0; g < m; g++)
                {
                    depthOf[g] = Math.Min(depthOf[g], backOf[g] * 0.9f);
                    lipOf[g] = Math.Min(lipOf[g], depthOf[g] * 0.6f);
                }
                // Resyncs the loop's duplicate point with point 0.
                if (loop)
                {
                    depthOf[n - 1] = depthOf[0];
                    backOf[n - 1] = backOf[0];
                    lipOf[n - 1] = lipOf[0];
                }
                if (!moved) break;
            }
        }

        // One quad of a band between two rings.  The near edge sits on the
        // depth plane of its band start, the far edge on the band end.
        void Quad(P2 fa, P2 fb, P2 bb, P2 ba, float tfa, float tfb, float tb,
            (float, float, float) n, float tone, float row, float cav, int i, float sA, float sB)
        {
            // New vertices start at vbase, so the triangle indices below are offsets from it.
            int vbase = Vertices.Count;
            // The near edge uses the smaller band start, capped at 1. Both skirt corners therefore
            // sit at BackZ even when their Depth values differ.
            float near = Math.Min(Math.Min(tfa, tfb), 1);
            float zNear = FrontZ + (BackZ - FrontZ) * near;
            // Beyond 1 the far edge deepens slowly. The skirt's 1.5 gives 0.9 + 0.025 = 0.925, and
            // the rim's 0.12 gives 0.55 + 0.35 × 0.12 = 0.592.
            float zFar = FrontZ + (BackZ - FrontZ) * Math.Min(tb, 1) + 0.05f * Math.Max(tb - 1, 0);
            // Sample points lie 0.2 outside the raw rim points at the segment's two ends, along
            // the smoothed normals.
            float ax = px[i] + nx[i] * 0.2f, ay = py[i] + ny[i] * 0.2f,
                bx = px[i + 1] + nx[i + 1] * 0.2f, by = py[i + 1] + ny[i + 1] * 0.2f;
            // Vertices go in the order near a, near b, far b, far a; every band of one segment
            // shares these sample points and arc values.
            Vertices.Add(V(fa, zNear, n, ax, ay, sA, tfa, tone, row, cav));
            Vertices.Add(V(fb, zNear, n, bx, by, sB, tfb, tone, row, cav));
            Vertices.Add(V(bb, zFar, n, bx, by, sB, tb, tone, row, cav));
            Vertices.Add(V(ba, zFar, n, ax, ay, sA, tb, tone, row, cav));
            // Two triangles, (0, 1, 2) and (0, 2, 3), with the same winding as the vertex order.
            Triangles.Add(vbase); Triangles.Add(vbase + 1); Triangles.Add(vbase + 2);
            Triangles.Add(vbase); Triangles.Add(vbase + 2); Triangles.Add(vbase + 3);
        }

        static Vertex V(P2 p, float z, (float, float, float) n, float smx, float smy,
            float s, float t, float tone, float row, float cav)
        {
            return new Vertex
            {
                X = p.X, Y = p.Y, Z = z,
                NX = n.Item1, NY = n.Item2, NZ = n.Item3,
                SampleX = smx, SampleY = smy,
                Along = s, Depth = t, Tone = tone, Row = row, Cavity = cav
            };
        }

        // Gaussian smoothing of a point or vector list along the chain.  Open
        // chains keep their end points when smoothing positions.
        static void Smooth(List<float> xs, List<float> ys, bool loop, int radius, float sigma, bool normalize)
        {
            // Results are written to temporary arrays first, so every point is smoothed from the
            // unsmoothed inputs.
            int n = xs.Count;
            float[] u = new float[n], v = new float[n];
            // Loops wrap over n - 1 distinct points, so the duplicate end has no extra weight.
            int m = loop ? n - 1 : n;
            for (int g = 0; g < n; g++)
            {
                float s = 0, z = 0, a = 0;
                // At open ends the window is clipped and the weight total shrinks with it, so no
                // bias toward zero appears.
                for (int t = -radius; t <= radius; t++)
                {
                    int idx = g + t;
                    if (loop) idx = (idx % m + m) % m;
                    else if (idx < 0 || idx >= n) continue;
                    // With sigma 1.2 the weights are 1, 0.71 and 0.25 for offsets 0, ±1 and ±2.
                    float wgt = (float)Math.Exp(-t * t / (2f * sigma * sigma));
                    s += xs[idx] * wgt;
                    z += ys[idx] * wgt;
                    a += wgt;
                }
                u[g] = s / a;
                v[g] = z / a;
                if (normalize) Normalize(ref u[g], ref v[g]);
            }
            // Only position smoothing pins open ends; normal smoothing moves them too.
            if (!loop && !normalize)
            {
                u[0] = xs[0]; v[0] = ys[0];
                u[n - 1] = xs[n - 1]; v[n - 1] = ys[n - 1];
            }
            for (int g = 0; g < n; g++)
            {
                xs[g] = u[g];
                ys[g] = v[g];
            }
            // The loop's duplicate is reset to point 0 after smoothing.
            if (loop) { xs[n - 1] = xs[0]; ys[n - 1] = ys[0]; }
        }

        // Quantised endpoint key, so shared endpoints match exactly.
        public static long Key(float x, float y)
        {
            // Coordinates are rounded to 1/2048 steps, so 0.5 and 0.50004 both become 1024. x
            // fills the high 32 bits, and y is cast through uint so a negative y does not
            // sign-extend over them.
            return ((long)Math.Round(x * 2048) << 32) ^ (uint)(int)Math.Round(y * 2048);
        }

        // Panel lattice cell, on axes rotated against the plate axes.
        static long PanelCell(float x, float y)
        {
            // (0.8, 0.6) is a unit rotation, so cells are PanelU by PanelW in the rotated frame.
            // Floor keeps negative coordinates in their own cells.
            float gx = x * 0.8f + y * 0.6f, gy = -x * 0.6f + y * 0.8f;
            return ((long)Math.Floor(gx / PanelU) << 32) ^ (uint)(int)Math.Floor(gy / PanelW);
        }

        // Integer hash of a 1/16 cell, 0..1.
        public static float Hash(float x, float y, int salt)
        {
            // Every point in the same 1/16 cell with the same salt gets the same value.
            int bx = (int)Math.Floor(x * 16), by = (int)Math.Floor(y * 16);
            // The int products wrap on overflow in C#'s default unchecked context.
            int v = bx * 374761393 + by * 668265263 + salt * 1442695041;
            v = (v ^ (int)((uint)v >> 13)) * 1274126177;
            // The low 16 bits are divided by 65535, giving 0 to 1 inclusive.
            return ((uint)((v ^ (int)((uint)v >> 16)) & 0xFFFF)) / 65535f;
        }

        // Smoothly blended value noise over the same hash, one cell per unit.
        static float Noise2(float x, float y, int salt)
        {
            // Integer lattice corners; fx and fy are the position within the cell.
            float bx = (float)Math.Floor(x), by = (float)Math.Floor(y),
                fx = x - bx, fy = y - by;
            // Smoothstep weights make the blend continuous with a flat slope at the corners.
            float sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy);
            // Hash floors its input times 16, so dividing by 16 samples exactly the integer
            // corner.
            float a = Hash(bx / 16, by / 16, salt),
                b = Hash((bx + 1) / 16, by / 16, salt),
                c = Hash(bx / 16, (by + 1) / 16, salt),
                d = Hash((bx + 1) / 16, (by + 1) / 16, salt);
            // A bilinear blend that stays in 0..1. At x = 2.5 each x corner has weight 0.5.
            return (a * (1 - sx) + b * sx) * (1 - sy) + (c * (1 - sx) + d * sx) * sy;
        }

        static float Dist(float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        static void Normalize(ref float x, ref float y)
        {
            float d = (float)Math.Sqrt(x * x + y * y);
            // Vectors shorter than 1e-6 are left unchanged instead of being divided.
            if (d > 0.000001f) { x /= d; y /= d; }
        }

        static (float, float, float) Norm3(float x, float y, float z)
        {
            float d = (float)Math.Sqrt(x * x + y * y + z * z);
            return (x / d, y / d, z / d);
        }

        static float Clamp(float v, float a, float b)
        {
            if (v < a) return a;
            if (v > b) return b;
            return v;
        }

        // Ramp up to a, flat to b, down to 1; with peak, a triangle whose top
        // sits halfway between a and b.
        public static float Tent(float u, float a, float b, bool peak)
        {
            // For example, peak with a = b = 0.4 gives 0.5 at u = 0.2 and at u = 0.7.
            if (peak)
            {
                float c = (a + b) * 0.5f;
                if (u <= c) return Clamp(u / Math.Max(c, 0.0001f), 0, 1);
                return Clamp((1 - u) / Math.Max(1 - c, 0.0001f), 0, 1);
            }
            // For example, without peak and with a = 0.3, b = 0.7, u = 0.15 gives 0.5, u = 0.5
            // gives 1, and u = 0.85 gives 0.5.
            if (u < a) return Clamp(u / Math.Max(a, 0.0001f), 0, 1);
            if (u > b) return Clamp((1 - u) / Math.Max(1 - b, 0.0001f), 0, 1);
            return 1;
        }

        static float SmoothStep(float a, float b, float v)
        {
            // A cubic ease from 0 at a to 1 at b, clamped outside that range.
            float t = Clamp((v - a) / (b - a), 0, 1);
            return t * t * (3 - 2 * t);
        }
    }
}
