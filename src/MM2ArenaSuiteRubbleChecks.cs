using System;
using System.Collections.Generic;
using System.Linq;

namespace Moonmail2
{
    /// <summary>Self-check that the destroyed-block rubble is built from the
    /// material it moved, with every rock still moving as one.</summary>
    public static class MM2ArenaSuiteRubbleChecks
    {
        // Stage grid: columns, rows, cell size and bottom edge.
        const int C = 768, R = 416;
        const float Cell = 0.0625f, Bottom = -8f;
        /// <summary>
        /// Row rounds a world height to a grid row: Row(0f) = (0 - -8) / 0.0625 = 128 and Row(1f) =
        /// 144, so the box fills rows 128 to 143.
        /// </summary>
        static int Row(float y) { return (int)Math.Round((y - Bottom) / Cell); }

        /// <summary>
        /// These counters are static and shared by every call. Run zeroes them, so Passed and
        /// Failed cover only the latest run.
        /// </summary>
        static int passed, failed;
        static void Check(bool ok, string name)
        {
            if (ok) { passed++; return; }
            failed++;
            log("MM2_SUITE_RUBBLE_CHECK_FAIL " + name);
        }
        public static int Passed { get { return passed; } }
        public static int Failed { get { return failed; } }

        static Action<string> log = s => { };

        public static bool Run(Action<string> logger)
        {
            log = logger ?? (s => { });
            passed = failed = 0;

            // One self-contained chamber: a floor, a pillar standing on it and
            // a box resting on the pillar. Breaking the pillar drops the box.
            var numbers = new List<int>();
            for (int r = 0; r < R; r++)
                for (int x = 0; x < C; x++)
                {
                    bool floor = r < 16;
                    bool pillar = x >= 160 && x < 176 && r < Row(0f);
                    bool box = x >= 160 && x < 320 && r >= Row(0f) && r < Row(1f);
                    if (floor || pillar || box) numbers.Add(x + C * r);
                }
            var solids = numbers.ToArray();

            var terrain = new MM2LayeredTerrain(C, R, Cell, Bottom);
            terrain.LoadRegisteredCells(C, R, solids);
            var ground = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, solids, null);

            // The fixture really makes a body fall before anything measures it.
            terrain.Carve(new MM2LayeredTerrain.Hit { X = 11.194117647058824f, Y = -3f, NormalX = 1f });
            if (terrain.FallingCount == 0 && terrain.Sweep(12f, -3f, 9f, -3f, 0.19411764705882353f, out var flat))
                terrain.Carve(flat);
            ground.Capture(terrain.RenderCells());
            bool detached = terrain.FallingCount > 0 && ground.Falling.Count > 0;
            Check(detached, "fixture detaches a falling body (" + terrain.FallingCount + ")");

            var shape = new MM2ArenaSuiteRubbleShape(C, Cell, Bottom);

            // In flight: the pieces keep their shape relative to the body at
            // any offset along the way down.
            var flying = ground.Falling.Values.SelectMany(l => l)
                .Select(p => ToCell(ground, p)).ToList();
            // Counted before any shape is built, so the check after the drop loop can confirm
            // Build left the terrain alone.
            int cellsBefore = terrain.CellCount;
            // This copy holds the values from before the drops, so the later SequenceEqual can
            // detect any change to flying.
            var wantedFalling = flying.ToList();
            Geometry("falling", shape, flying);

            var fell = Snapshot(shape);
            // The small drops near one thousandth are the size of the row buckets Build groups
            // offsets into. The list also has one upward move. Every drop must give the same
            // pieces.
            foreach (float drop in new float[] { -1.2345f, -5e-4f, -1e-3f, -1.5e-3f, -1.0005f,
                                                 -1.001f, -7.2345f, 1.2345f })
            {
                // Cell is a struct, so c.Y += drop changes only the lambda's copy. flying is left
                // as it was, and each drop starts from the original heights instead of adding to
                // the one before.
                shape.Build(flying.Select(c => { c.Y += drop; return c; }).ToList());
                var moved = Snapshot(shape);
                bool still = fell.Count == moved.Count;
                for (int i = 0; still && i < fell.Count; i++)
                    still = Math.Abs(fell[i].Item1 - moved[i].Item1) < 1e-4f &&
                            Math.Abs(fell[i].Item2 + drop - moved[i].Item2) < 1e-4f;
                Check(still, "a body keeps identical pieces while it falls (drop " + drop + ")");
            }
            Check(wantedFalling.SequenceEqual(flying) && terrain.CellCount == cellsBefore,
                  "building rubble geometry never touches cells or collision");

            // Then it settles where it falls, as pieces.
            for (int guard = 0; guard < 4000 && terrain.FallingCount > 0; guard++)
                terrain.Step(1f / 60f);
            ground.Capture(terrain.RenderCells());
            var settled = ground.Rubble.Select(p => ToCell(ground, p)).ToList();
            bool landed = terrain.FallingCount == 0 && settled.Count > 0;
            Check(landed, "fixture settles into rubble (" + settled.Count + ")");
            Geometry("rubble", shape, settled);

            // Deterministic: the same cells give the same points every time.
            shape.Build(settled);
            var buildFirst = Snapshot(shape);
            shape.Build(settled);
            var buildReplayed = Snapshot(shape);
            Check(buildFirst.SequenceEqual(buildReplayed), "deterministic rebuild");

            // And an empty build clears it.
            shape.Build(new List<MM2ArenaSuiteRubbleShape.Cell>());
            Check(shape.Pieces.Count == 0 && shape.PointsX.Count == 0 && shape.PieceArea == 0f, "reset/empty capture leaves no pieces");

            log((failed == 0 ? "MM2_SUITE_RUBBLE_CHECKS_OK" : "MM2_SUITE_RUBBLE_CHECKS_FAILED") +
                " passed=" + passed + " failed=" + failed);
            return failed == 0;
        }

        static MM2ArenaSuiteRubbleShape.Cell ToCell(MM2ArenaSuiteDestruction d, MM2ArenaSuiteDestruction.Piece p)
        {
            return new MM2ArenaSuiteRubbleShape.Cell
            {
                X = p.X, Y = p.Y, Source = p.Source, VisualRun = d.VisualRun(p.Source)
            };
        }

        static List<(float, float)> Snapshot(MM2ArenaSuiteRubbleShape s)
        {
            var r = new List<(float, float)>();
            for (int i = 0; i < s.PointsX.Count; i++) r.Add((s.PointsX[i], s.PointsY[i]));
            return r;
        }

        static void Geometry(string name, MM2ArenaSuiteRubbleShape s,
                             List<MM2ArenaSuiteRubbleShape.Cell> cells)
        {
            s.Build(cells);
            int far = 0, degenerate = 0, exactN = 0, verts = 0, nonFinite = 0;

            // The cells we were asked to draw, each with the run drawn above it.
            var cellsWide = cells.Select(c => (minX: c.X * Cell, bottomY: c.Y, height: Cell * (1 + Math.Max(0, c.VisualRun)))).ToList();
            var silhouettes = new HashSet<string>();

            foreach (var p in s.Pieces)
            {
                if (p.Exact) exactN++;
                if (p.Count < 3) { degenerate++; continue; }
                verts += p.Count;
                for (int v = 0; v < p.Count; v++)
                {
                    float ax = s.PointsX[p.Start + v], ay = s.PointsY[p.Start + v];
                    float bx = s.PointsX[p.Start + (v + 1) % p.Count], by = s.PointsY[p.Start + (v + 1) % p.Count];
                    if (float.IsNaN(ax) || float.IsInfinity(ax) || float.IsNaN(ay) || float.IsInfinity(ay)) nonFinite++;
                    // every fan triangle around the centre must wind the same
                    // way; a nil or negative twist is a degenerate piece
                    if ((((ax - p.CentreX) * (by - p.CentreY) - (bx - p.CentreX) * (ay - p.CentreY)) * 0.5f) <= 1e-8f)
                        degenerate++;

                    // Distance from the point to the nearest cell it came from.
                    float best = float.MaxValue;
                    foreach (var k in cellsWide)
                    {
                        float dx = Math.Max(Math.Max(k.minX - ax, 0), ax - (k.minX + Cell));
                        float dy = Math.Max(Math.Max(k.bottomY - ay, 0), ay - (k.bottomY + k.height));
                        best = Math.Min(best, dx * dx + dy * dy);
                    }
                    if (Math.Sqrt(best) > Cell * 1.5f)
                        far++;
                }
                if (!p.Exact)
                {
                    // a recognisably carved rock, not a copy of a cell or of
                    // another rock
                    var sb = new System.Text.StringBuilder();
                    for (int v = 0; v < p.Count; v++)
                    {
                        // Offsets from the centre are rounded to hundredths. Two rocks match only
                        // if these rounded outlines are equal, wherever the rocks sit.
                        sb.Append((int)Math.Round((s.PointsX[p.Start + v] - p.CentreX) * 100f)).Append(',')
                            .Append((int)Math.Round((s.PointsY[p.Start + v] - p.CentreY) * 100f)).Append(';');
                    }
                    silhouettes.Add(sb.ToString());
                }
            }

            int broken = s.Pieces.Count - exactN;
            // The ratio is zero when nothing was drawn, which fails the 0.7 to 1.3 range check.
            float ratio = s.CellArea > 0f ? s.PieceArea / s.CellArea : 0f;
            log("rubble " + name + ": cells=" + cells.Count + " pieces=" + s.Pieces.Count + " broken=" + broken +
                " exact=" + exactN + " verts=" + verts + " area=" + ratio.ToString("0.00") +
                " far=" + far + " distinctSilhouettes=" + silhouettes.Count);
            Check(s.Pieces.Count > 0 && degenerate == 0 && nonFinite == 0,
                  name + ": non-degenerate finite fan pieces (bad " + degenerate + ", nonFinite " + nonFinite + ")");
            Check(far == 0, name + ": every outline point stays within 1.5 cells of its own material (" + far + ")");
            Check(ratio >= 0.7f && ratio <= 1.3f, name + ": drawn area matches moved material (ratio " + ratio + ")");
            // Most pieces must be broken rock rather than exact cell rectangles.
            Check(broken >= Math.Max(1, s.Pieces.Count * 3 / 4),
                  name + ": broken-rock pieces, not stepped cell runs (" + broken + "/" + s.Pieces.Count + ")");
            Check(silhouettes.Count == broken, name + ": no repeated silhouettes (" + silhouettes.Count + "/" + broken + ")");
        }
    }
}
