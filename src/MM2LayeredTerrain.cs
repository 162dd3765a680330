using System;
using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// Destructible terrain as a grid of square cells. Cell (column, row) covers x from
    /// column·CellSize and y from BottomY + row·CellSize; its flat index is column + Columns·row,
    /// with row 0 at the bottom. Static cells sit in the grid. Material that loses its connection
    /// to row 0 becomes a falling rigid chunk (body id 1 and up) that drops under gravity and
    /// merges back into the grid where it lands. Every cell keeps the Source index it was created
    /// at, also while falling and after landing somewhere else.
    /// </summary>
    public sealed class MM2LayeredTerrain
    {
        /// <summary>
        /// A sweep contact: the circle centre at contact, the unit normal pointing from the solid
        /// toward that centre, and the fraction of the swept segment travelled (0 to 1).
        /// </summary>
        public struct Hit
        {
            public float X;
            public float Y;
            public float NormalX;
            public float NormalY;
            public float Fraction;
        }

        /// <summary>
        /// A standable top: its height, its row above BottomY, and whether it belongs to a falling
        /// chunk, with that chunk's vertical velocity.
        /// </summary>
        public struct Support
        {
            public float Y;
            public int FloorId;
            public bool Moving;
            public float Velocity;
        }

        /// <summary>
        /// What a carve would do to the support under a footprint, without carving. Removed counts
        /// the crater cells only; crumbling and detachment are reported through After,
        /// FootprintRemoved and Detached.
        /// </summary>
        public struct SupportPreview
        {
            public float Before;
            public float After;
            public int Removed;
            public int FootprintRemoved;
            public bool Detached;
        }

        /// <summary>
        /// One live cell for drawing: X is the column, Y the cell's current bottom, Source the
        /// index it was created at, and Body 0 for static cells or the falling chunk's id.
        /// </summary>
        public struct RenderCell
        {
            public int X;
            public float Y;
            public int Source;
            public int Body;

            public RenderCell(int x, float y, int source, int body)
            {
                X = x;
                Y = y;
                Source = source;
                Body = body;
            }
        }

        /// <summary>
        /// A solid rectangle on cell boundaries. Body 0 is static material; any other value is a
        /// falling chunk, whose Bottom and Top include its current drop.
        /// </summary>
        public struct Rect
        {
            public float Left;
            public float Right;
            public float Bottom;
            public float Top;
            public int Body;
        }

        /// <summary>
        /// A falling rigid piece. Its cells are stored over a bounding box at their grid position
        /// before the fall; Offset (world units, never above 0) is how far the piece has dropped.
        /// </summary>
        sealed class Chunk
        {
            public int Id;
            public int X0, Y0, W, H;
            public int[] Src;
            public int Count;
            public float Offset;
            public float Velocity;
            /// <summary>
            /// The drop in whole rows at which some cell first meets static material, valid while
            /// LandVersion equals the terrain's static version.
            /// </summary>
            public int LandRows;
            public bool CanLand;
            public int LandVersion = -1;
            public float SortKey;

            public bool Has(int lc, int lr)
            {
                return lc >= 0 && lc < W && lr >= 0 && lr < H && Src[lc + W * lr] >= 0;
            }

            public Chunk Copy()
            {
                Chunk c = (Chunk)MemberwiseClone();
                c.Src = (int[])Src.Clone();
                return c;
            }
        }

        sealed class CarvePlan
        {
            public readonly List<int> Crater = new List<int>();
            public readonly List<KeyValuePair<Chunk, int>> ChunkCrater =
                new List<KeyValuePair<Chunk, int>>();
            public readonly List<int> Crumbled = new List<int>();
            public readonly List<List<int>> Detached = new List<List<int>>();
        }

        struct Contact
        {
            public double T;
            public double NX;
            public double NY;
        }

        const float Gravity = 9.8f;
        /// <summary>
        /// The crater is a half-ellipse reaching CraterHalfWidth along the surface and CraterDepth
        /// into it. CraterDepth is about 1.25·√.67 and the half-width is twice it, so the area is
        /// about 67% of a 1.25 m disc.
        /// </summary>
        const float CraterHalfWidth = 2.0463383f;
        const float CraterDepth = 1.0231692f;
        /// <summary>
        /// A top within this distance of the feet counts as under them.
        /// </summary>
        const float FootTolerance = .001f;
        /// <summary>
        /// Overlap tests are strict: cells that only touch a box edge, or reach into it by less
        /// than this, do not count.
        /// </summary>
        const float Edge = .00001f;
        /// <summary>
        /// Side of the smallest solid square that damage may leave behind. Static cells that a
        /// carve leaves outside every such all-solid square crumble away.
        /// </summary>
        const float MinRemnant = .375f;

        readonly int columns;
        readonly int rows;
        readonly float cellSize;
        readonly float bottomY;
        /// <summary>
        /// Source index per static cell, -1 where empty.
        /// </summary>
        readonly int[] grid;
        readonly List<Chunk> falling = new List<Chunk>();
        int nextBody = 1;
        /// <summary>
        /// Bumped whenever static cells change, which invalidates the chunks' landing rows.
        /// </summary>
        int staticVersion;
        int cellCount;
        int removedCells;
        int crumbledCells;
        int lostCells;
        int settledChunks;
        int revision;

        // Scratch stamps, allocated on first use. removedMark holds cells a carve plan removes,
        // visitMark the connectivity search and goneMark the cells a preview treats as absent.
        int[] removedMark;
        int[] visitMark;
        int[] goneMark;
        int removedGen;
        int visitGen;
        int goneGen;
        int goneActive;
        readonly List<int> stack = new List<int>();
        int[] cursor = new int[0];

        /// <summary>
        /// 192 × 104 cells of 0.25 m from y = −8: a 48 × 26 m field.
        /// </summary>
        public MM2LayeredTerrain() : this(192, 104, .25f, -8f)
        {
        }

        public MM2LayeredTerrain(int columns, int rows, float cellSize, float bottomY)
        {
            if (columns < 1 || rows < 1 || (long)columns * rows > int.MaxValue / 4)
            {
                throw new ArgumentOutOfRangeException(columns < 1 ? "columns" : "rows");
            }
            if (!(cellSize > 0f) || float.IsInfinity(cellSize))
            {
                throw new ArgumentOutOfRangeException("cellSize");
            }
            if (!Finite(bottomY))
            {
                throw new ArgumentOutOfRangeException("bottomY");
            }
            this.columns = columns;
            this.rows = rows;
            this.cellSize = cellSize;
            this.bottomY = bottomY;
            grid = new int[columns * rows];
            for (int i = 0; i < grid.Length; i++) grid[i] = -1;
        }

        /// <summary>
        /// Deep copy, used to try a carve without touching this model.
        /// </summary>
        MM2LayeredTerrain(MM2LayeredTerrain source)
            : this(source.columns, source.rows, source.cellSize, source.bottomY)
        {
            Array.Copy(source.grid, grid, grid.Length);
            foreach (Chunk c in source.falling) falling.Add(c.Copy());
            nextBody = source.nextBody;
            staticVersion = source.staticVersion;
            cellCount = source.cellCount;
            removedCells = source.removedCells;
            crumbledCells = source.crumbledCells;
            lostCells = source.lostCells;
            settledChunks = source.settledChunks;
            revision = source.revision;
        }

        public int Columns => columns;
        public int Rows => rows;
        public float CellSize => cellSize;
        public float BottomY => bottomY;
        public float WorldWidth => columns * cellSize;
        /// <summary>
        /// Changes with every mutation, including each Step that moves falling material.
        /// </summary>
        public int Revision => revision;
        /// <summary>
        /// Live cells, static and falling.
        /// </summary>
        public int CellCount => cellCount;
        /// <summary>
        /// Cells removed since the last Clear or load: crater, crumbled and lost cells together.
        /// CellCount + RemovedCells equals the cells created since then.
        /// </summary>
        public int RemovedCells => removedCells;
        public int CrumbledCells => crumbledCells;
        /// <summary>
        /// Falling cells shattered over a body, dropped below the grid, or left without room where
        /// their chunk came to rest.
        /// </summary>
        public int LostCells => lostCells;
        public int FallingCount => falling.Count;
        public int SettledChunks => settledChunks;

        /// <summary>
        /// Removes every cell, static and falling, and zeroes the counters.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < grid.Length; i++) grid[i] = -1;
            falling.Clear();
            nextBody = 1;
            cellCount = 0;
            removedCells = 0;
            crumbledCells = 0;
            lostCells = 0;
            settledChunks = 0;
            staticVersion++;
            revision++;
        }

        /// <summary>
        /// Makes solid the cells between the grid lines nearest to the box edges, clamped to the
        /// grid. New cells take their own index as Source. Nothing is detached here, even material that
        /// floats; DetachUnsupported or a nearby carve does that.
        /// </summary>
        public void Fill(float x0, float y0, float x1, float y1)
        {
            if (!Finite(x0) || !Finite(y0) || !Finite(x1) || !Finite(y1)) return;
            int c0 = Math.Max(0, RoundToInt(x0 / cellSize));
            int c1 = Math.Min(columns, RoundToInt(x1 / cellSize));
            int r0 = Math.Max(0, RoundToInt((y0 - bottomY) / cellSize));
            int r1 = Math.Min(rows, RoundToInt((y1 - bottomY) / cellSize));
            bool changed = false;
            for (int row = r0; row < r1; row++)
            {
                for (int column = c0; column < c1; column++)
                {
                    int i = column + columns * row;
                    if (grid[i] >= 0) continue;
                    grid[i] = i;
                    cellCount++;
                    changed = true;
                }
            }
            if (changed)
            {
                staticVersion++;
                revision++;
            }
        }

        /// <summary>
        /// Replaces everything with the listed flat indices, each its own Source, and zeroes the
        /// counters. Repeated indices load once. Nothing is detached.
        /// </summary>
        public void LoadRegisteredCells(int columns, int rows, int[] cells)
        {
            if (columns != this.columns || rows != this.rows)
            {
                throw new ArgumentException("Registered grid " + columns + "x" + rows +
                    " does not match the terrain grid " + this.columns + "x" + this.rows);
            }
            if (cells == null) throw new ArgumentNullException("cells");
            foreach (int i in cells)
            {
                if (i < 0 || i >= grid.Length)
                {
                    throw new ArgumentOutOfRangeException("cells", "Registered cell " + i +
                        " lies outside the grid");
                }
            }
            Clear();
            foreach (int i in cells)
            {
                if (grid[i] >= 0) continue;
                grid[i] = i;
                cellCount++;
            }
        }

        /// <summary>
        /// Turns every static 4-connected group of cells that does not reach row 0 into a falling
        /// chunk at rest.
        /// </summary>
        public void DetachUnsupported()
        {
            EnsureScratch();
            removedGen++;
            visitGen++;
            int anchored = 3 * visitGen, floating = anchored + 1, progress = anchored + 2;
            bool any = false;
            for (int i = 0; i < grid.Length; i++)
            {
                if (grid[i] < 0 || visitMark[i] == anchored || visitMark[i] == floating) continue;
                List<int> component = Flood(i, anchored, floating, progress);
                if (component == null) continue;
                MakeChunk(component);
                any = true;
            }
            if (any) revision++;
        }

        /// <summary>
        /// Static cells only; falling pieces are not occupied cells until they land. False outside
        /// the grid.
        /// </summary>
        public bool Occupied(int column, int row)
        {
            return column >= 0 && column < columns && row >= 0 && row < rows &&
                grid[column + columns * row] >= 0;
        }

        /// <summary>
        /// Whether the point lies in a solid cell, static or falling. Cells are half-open: a
        /// cell's left and bottom edges belong to it, its right and top edges do not.
        /// </summary>
        public bool Contains(float x, float y)
        {
            if (!Finite(x) || !Finite(y)) return false;
            int column = FloorToInt(x / cellSize);
            if (Solid(column, FloorToInt((y - bottomY) / cellSize))) return true;
            foreach (Chunk c in falling)
            {
                if (c.Has(column - c.X0,
                        FloorToInt((y - bottomY - c.Offset) / cellSize) - c.Y0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether any solid cell, static or falling, reaches into the open box. Cells that only
        /// touch its edges do not count.
        /// </summary>
        public bool Overlaps(float x0, float y0, float x1, float y1)
        {
            if (!Finite(x0) || !Finite(y0) || !Finite(x1) || !Finite(y1)) return false;
            int c0, c1;
            if (!ColumnSpan(x0, x1, out c0, out c1)) return false;
            return BoxHasSolid(c0, c1, y0, y1, true);
        }

        /// <summary>
        /// Moves a circle of the given radius from a to b and reports the first contact with a
        /// solid cell, static or falling, using the exact round shape against square cells. A
        /// circle that already overlaps solid at a reports Fraction 0 there. Radius 0 tests the
        /// segment itself. On a miss, hit holds b with Fraction 1 and a zero normal.
        /// </summary>
        public bool Sweep(float ax, float ay, float bx, float by, float radius, out Hit hit)
        {
            hit = new Hit { X = bx, Y = by, Fraction = 1f };
            if (!Finite(ax) || !Finite(ay) || !Finite(bx) || !Finite(by) || !Finite(radius))
            {
                return false;
            }
            double r = Math.Max(0.0, radius);
            double dx = (double)bx - ax, dy = (double)by - ay;
            double pad = r + Edge;
            // Only the part of the segment within pad of the grid can touch a cell.
            double from = 0.0, to = 1.0;
            if (!Clip(ax, dx, -pad, columns * (double)cellSize + pad, ref from, ref to) ||
                !Clip(ay, dy, bottomY - pad, bottomY + rows * (double)cellSize + pad,
                    ref from, ref to))
            {
                return false;
            }
            double length = Math.Sqrt(dx * dx + dy * dy) * (to - from);
            // Pieces of at most two cells: any contact inside a piece comes from a cell within
            // pad of that piece, so the first piece holding a contact holds the earliest one.
            int pieces = (int)Math.Min(1 << 22,
                Math.Max(1.0, Math.Ceiling(length / (2.0 * cellSize))));
            Contact best = new Contact { T = double.PositiveInfinity };
            for (int piece = 0; piece < pieces; piece++)
            {
                double t0 = from + (to - from) * piece / pieces;
                double t1 = from + (to - from) * (piece + 1) / pieces;
                double px0 = ax + dx * t0, px1 = ax + dx * t1;
                double py0 = ay + dy * t0, py1 = ay + dy * t1;
                int c0 = Math.Max(0, FloorToInt((Math.Min(px0, px1) - pad) / cellSize));
                int c1 = Math.Min(columns - 1, FloorToInt((Math.Max(px0, px1) + pad) / cellSize));
                double low = Math.Min(py0, py1) - pad - bottomY;
                double high = Math.Max(py0, py1) + pad - bottomY;
                if (c0 <= c1)
                {
                    int r0 = Math.Max(0, FloorToInt(low / cellSize));
                    int r1 = Math.Min(rows - 1, FloorToInt(high / cellSize));
                    for (int row = r0; row <= r1; row++)
                    {
                        for (int column = c0; column <= c1; column++)
                        {
                            if (grid[column + columns * row] < 0) continue;
                            TestCell(ax, ay, dx, dy, r, column * cellSize, RowBottom(row),
                                ref best);
                        }
                    }
                    foreach (Chunk c in falling)
                    {
                        int lc0 = Math.Max(0, c0 - c.X0), lc1 = Math.Min(c.W - 1, c1 - c.X0);
                        int lr0 = Math.Max(0, FloorToInt((low - c.Offset) / cellSize) - c.Y0);
                        int lr1 = Math.Min(c.H - 1,
                            FloorToInt((high - c.Offset) / cellSize) - c.Y0);
                        for (int lr = lr0; lr <= lr1; lr++)
                        {
                            for (int lc = lc0; lc <= lc1; lc++)
                            {
                                if (c.Src[lc + c.W * lr] < 0) continue;
                                TestCell(ax, ay, dx, dy, r, (c.X0 + lc) * cellSize,
                                    RowBottom(c.Y0 + lr) + c.Offset, ref best);
                            }
                        }
                    }
                }
                if (best.T <= t1) break;
            }
            if (double.IsPositiveInfinity(best.T)) return false;
            hit = new Hit
            {
                X = (float)(ax + dx * best.T),
                Y = (float)(ay + dy * best.T),
                NormalX = (float)best.NX,
                NormalY = (float)best.NY,
                Fraction = (float)best.T
            };
            return true;
        }

        /// <summary>
        /// Blasts a crater at a hit and returns the cells removed: the crater itself plus static
        /// cells it leaves too thin to stand (see MinRemnant). Static material the blast cuts off
        /// from row 0 starts to fall. A hit that removes nothing changes nothing.
        /// </summary>
        public int Carve(Hit hit)
        {
            CarvePlan plan = Plan(hit);
            int crater = plan.Crater.Count + plan.ChunkCrater.Count;
            int crumbled = plan.Crumbled.Count;
            if (crater + crumbled == 0) return 0;
            foreach (int i in plan.Crater) grid[i] = -1;
            foreach (int i in plan.Crumbled) grid[i] = -1;
            foreach (KeyValuePair<Chunk, int> cell in plan.ChunkCrater)
            {
                cell.Key.Src[cell.Value] = -1;
                cell.Key.Count--;
                cell.Key.LandVersion = -1;
            }
            falling.RemoveAll(c => c.Count == 0);
            foreach (List<int> component in plan.Detached) MakeChunk(component);
            cellCount -= crater + crumbled;
            removedCells += crater + crumbled;
            crumbledCells += crumbled;
            staticVersion++;
            revision++;
            return crater + crumbled;
        }

        /// <summary>
        /// Predicts Carve(hit) for a footprint of halfWidth around x at feet height, without
        /// changing the terrain. Before and After are the highest tops no more than .001 above the
        /// feet (BottomY where there is none), After with the crater, crumbled and detached cells
        /// gone. FootprintRemoved counts those gone cells in the footprint's columns at or below the
        /// feet; Detached is set when a detached cell was one of the tops giving Before.
        /// </summary>
        public SupportPreview PreviewSupportLoss(Hit hit, float x, float feet, float halfWidth)
        {
            SupportPreview preview = new SupportPreview();
            Support support;
            bool before = FindSupport(x, feet, halfWidth, 0f, out support);
            preview.Before = before ? support.Y : bottomY;
            CarvePlan plan = Plan(hit);
            preview.Removed = plan.Crater.Count + plan.ChunkCrater.Count;
            EnsureScratch();
            goneGen++;
            foreach (int i in plan.Crater) goneMark[i] = goneGen;
            foreach (int i in plan.Crumbled) goneMark[i] = goneGen;
            foreach (List<int> component in plan.Detached)
            {
                foreach (int i in component) goneMark[i] = goneGen;
            }
            goneActive = goneGen;
            try
            {
                preview.After = FindSupport(x, feet, halfWidth, 0f, out support) ?
                    support.Y : bottomY;
            }
            finally
            {
                goneActive = 0;
            }
            int c0, c1;
            if (Finite(x) && Finite(feet) && Finite(halfWidth) &&
                ColumnSpan(x - halfWidth, x + halfWidth, out c0, out c1))
            {
                float limit = feet + FootTolerance;
                Action<int, bool> count = (i, detached) =>
                {
                    int column = i % columns, row = i / columns;
                    if (column < c0 || column > c1) return;
                    float top = RowBottom(row + 1);
                    if (top <= limit) preview.FootprintRemoved++;
                    if (detached && before && Math.Abs(top - preview.Before) <= FootTolerance)
                    {
                        preview.Detached = true;
                    }
                };
                foreach (int i in plan.Crater) count(i, false);
                foreach (int i in plan.Crumbled) count(i, false);
                foreach (List<int> component in plan.Detached)
                {
                    foreach (int i in component) count(i, true);
                }
            }
            return preview;
        }

        /// <summary>
        /// Rates a hit for opening a walking route under the boulder: the area of static material
        /// it clears from the corridor between MM2BoulderGeometry.Left and Right up to body
        /// clearance once the debris has settled, plus 100 when
        /// MM2BoulderGeometry.WalkingRouteOpen then holds. Works on a copy; this model is
        /// unchanged.
        /// </summary>
        public float WalkingExcavationScore(Hit hit)
        {
            MM2LayeredTerrain trial = new MM2LayeredTerrain(this);
            if (trial.Carve(hit) <= 0) return 0f;
            for (int i = 0; i < 2400 && trial.FallingCount > 0; i++) trial.Step(1f / 120f);
            float opened = (CorridorCells() - trial.CorridorCells()) * cellSize * cellSize;
            return opened + (MM2BoulderGeometry.WalkingRouteOpen(trial) ? 100f : 0f);
        }

        /// <summary>
        /// The highest standable top under the footprint of halfWidth around x that lies no more
        /// than .001 above the feet, static or falling. With a positive clearance, a top counts
        /// only if no solid reaches into the box of the footprint's width and clearance's height
        /// standing on it.
        /// </summary>
        public bool SupportBelow(float x, float feet, float halfWidth, float clearance,
                                 out Support support)
        {
            return FindSupport(x, feet, halfWidth, clearance, out support);
        }

        /// <summary>
        /// Every static top under the footprint, at any height, that has a free box of the
        /// footprint's width and clearance's height above it; ascending.
        /// </summary>
        public List<float> Floors(float x, float halfWidth, float clearance)
        {
            List<float> floors = new List<float>();
            int c0, c1;
            if (!Finite(x) || !Finite(halfWidth) || !Finite(clearance) ||
                !ColumnSpan(x - halfWidth, x + halfWidth, out c0, out c1))
            {
                return floors;
            }
            bool[] top = new bool[rows];
            for (int column = c0; column <= c1; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    if (Solid(column, row) && !Solid(column, row + 1)) top[row] = true;
                }
            }
            for (int row = 0; row < rows; row++)
            {
                if (!top[row]) continue;
                float y = RowBottom(row + 1);
                if (clearance <= 0f || !BoxHasSolid(c0, c1, y, y + clearance, false))
                {
                    floors.Add(y);
                }
            }
            return floors;
        }

        /// <summary>
        /// Whether a top, static or falling, lies within .001 of the feet in some column under the
        /// footprint. left and right are the footprint-clipped x extent of those columns, or +∞
        /// and −∞ when there is none.
        /// </summary>
        public bool FootContacts(float x, float feet, float halfWidth,
                                 out float left, out float right)
        {
            left = float.PositiveInfinity;
            right = float.NegativeInfinity;
            int c0, c1;
            if (!Finite(x) || !Finite(feet) || !Finite(halfWidth) ||
                !ColumnSpan(x - halfWidth, x + halfWidth, out c0, out c1))
            {
                return false;
            }
            int row = FloorToInt((feet + FootTolerance - bottomY) / cellSize) - 1;
            bool level = row >= 0 && row < rows &&
                Math.Abs(RowBottom(row + 1) - feet) <= FootTolerance;
            for (int column = c0; column <= c1; column++)
            {
                bool contact = level && Solid(column, row) && !Solid(column, row + 1);
                foreach (Chunk c in falling)
                {
                    if (contact) break;
                    int lc = column - c.X0;
                    int lr = RoundToInt((feet - bottomY - c.Offset) / cellSize) - 1 - c.Y0;
                    contact = c.Has(lc, lr) && !c.Has(lc, lr + 1) &&
                        Math.Abs(RowBottom(c.Y0 + lr + 1) + c.Offset - feet) <= FootTolerance;
                }
                if (!contact) continue;
                left = Math.Min(left, Math.Max(column * cellSize, x - halfWidth));
                right = Math.Max(right, Math.Min((column + 1) * cellSize, x + halfWidth));
            }
            return left <= right;
        }

        /// <summary>
        /// Whether solid, static or falling, fills part of the band from drop below the feet up to
        /// the feet in some column under the footprint. left and right are the footprint-clipped
        /// x extent of those columns, or +∞ and −∞ when there is none.
        /// </summary>
        public bool BalanceContacts(float x, float feet, float halfWidth, float drop,
                                    out float left, out float right)
        {
            left = float.PositiveInfinity;
            right = float.NegativeInfinity;
            int c0, c1;
            if (!Finite(x) || !Finite(feet) || !Finite(halfWidth) || !Finite(drop) ||
                !(drop > 0f) || !ColumnSpan(x - halfWidth, x + halfWidth, out c0, out c1))
            {
                return false;
            }
            for (int column = c0; column <= c1; column++)
            {
                if (!BoxHasSolid(column, column, feet - drop, feet, true)) continue;
                left = Math.Min(left, Math.Max(column * cellSize, x - halfWidth));
                right = Math.Max(right, Math.Min((column + 1) * cellSize, x + halfWidth));
            }
            return left <= right;
        }

        /// <summary>
        /// Advances falling chunks by dt under gravity (9.8, the same constant-acceleration step
        /// MM2LayeredBody uses). A chunk stops as one rigid piece at its first contact with static
        /// material, always a whole number of rows down, and merges into the grid there. A chunk
        /// that meets a slower chunk below joins it. Cells that drop wholly below the grid are
        /// lost.
        /// </summary>
        public void Step(float dt)
        {
            if (falling.Count == 0 || !(dt > 0f) || float.IsInfinity(dt)) return;
            List<Chunk> order = new List<Chunk>(falling);
            foreach (Chunk c in order) c.SortKey = RowBottom(c.Y0 + LowestRow(c)) + c.Offset;
            // Lowest first, so a chunk resting on another has its support moved before it.
            order.Sort((a, b) => a.SortKey != b.SortKey ? a.SortKey.CompareTo(b.SortKey) :
                a.Id.CompareTo(b.Id));
            List<Chunk> moved = new List<Chunk>();
            foreach (Chunk c in order)
            {
                float target = c.Offset + c.Velocity * dt - .5f * Gravity * dt * dt;
                c.Velocity -= Gravity * dt;
                if (c.LandVersion != staticVersion) FindLanding(c);
                float landAt = c.CanLand ? c.LandRows * cellSize : float.NegativeInfinity;
                Chunk onto = null;
                float ontoAt = float.NegativeInfinity;
                foreach (Chunk lower in moved)
                {
                    float at;
                    if (ChunkContact(c, lower, out at) && at > ontoAt)
                    {
                        onto = lower;
                        ontoAt = at;
                    }
                }
                if (c.CanLand && target <= landAt + cellSize * .00001f && landAt >= ontoAt)
                {
                    Settle(c);
                    continue;
                }
                if (onto != null && target <= ontoAt)
                {
                    Merge(c, onto, ontoAt);
                    continue;
                }
                c.Offset = target;
                DropLost(c);
                if (c.Count > 0) moved.Add(c);
            }
            moved.Sort((a, b) => a.Id.CompareTo(b.Id));
            falling.Clear();
            falling.AddRange(moved);
            revision++;
        }

        /// <summary>
        /// Removes the falling cells that reach into the box now or will during the next dt of
        /// fall, and returns how many. Static cells are never touched. Removed cells count as
        /// lost.
        /// </summary>
        public int ShatterFallingInto(float x0, float y0, float x1, float y1, float dt)
        {
            if (falling.Count == 0 || !Finite(x0) || !Finite(y0) || !Finite(x1) || !Finite(y1))
            {
                return 0;
            }
            int c0, c1;
            if (!ColumnSpan(x0, x1, out c0, out c1)) return 0;
            int shattered = 0;
            foreach (Chunk c in falling)
            {
                float reach = dt > 0f && !float.IsInfinity(dt) ?
                    Math.Min(0f, c.Velocity * dt - .5f * Gravity * dt * dt) : 0f;
                int lc0 = Math.Max(0, c0 - c.X0), lc1 = Math.Min(c.W - 1, c1 - c.X0);
                for (int lr = 0; lr < c.H && lc0 <= lc1; lr++)
                {
                    float bottom = RowBottom(c.Y0 + lr) + c.Offset;
                    if (!(bottom + reach < y1 - Edge && bottom + cellSize > y0 + Edge)) continue;
                    for (int lc = lc0; lc <= lc1; lc++)
                    {
                        int k = lc + c.W * lr;
                        if (c.Src[k] < 0) continue;
                        c.Src[k] = -1;
                        c.Count--;
                        c.LandVersion = -1;
                        shattered++;
                    }
                }
            }
            if (shattered > 0)
            {
                falling.RemoveAll(c => c.Count == 0);
                cellCount -= shattered;
                lostCells += shattered;
                removedCells += shattered;
                revision++;
            }
            return shattered;
        }

        /// <summary>
        /// Disjoint rectangles covering every live cell exactly: runs of cells along each row,
        /// stacked while the run above has the same ends. Static material comes first, then each
        /// falling chunk by id.
        /// </summary>
        public List<Rect> Rectangles()
        {
            List<Rect> result = new List<Rect>();
            AddRectangles(result, grid, 0, 0, columns, rows, 0f, 0);
            foreach (Chunk c in falling)
            {
                AddRectangles(result, c.Src, c.X0, c.Y0, c.W, c.H, c.Offset, c.Id);
            }
            return result;
        }

        /// <summary>
        /// One entry per live cell: static cells by index, then each falling chunk by id.
        /// </summary>
        public List<RenderCell> RenderCells()
        {
            List<RenderCell> cells = new List<RenderCell>(cellCount);
            for (int i = 0; i < grid.Length; i++)
            {
                if (grid[i] < 0) continue;
                cells.Add(new RenderCell(i % columns, RowBottom(i / columns), grid[i], 0));
            }
            foreach (Chunk c in falling)
            {
                for (int lr = 0; lr < c.H; lr++)
                {
                    for (int lc = 0; lc < c.W; lc++)
                    {
                        int source = c.Src[lc + c.W * lr];
                        if (source < 0) continue;
                        cells.Add(new RenderCell(c.X0 + lc, RowBottom(c.Y0 + lr) + c.Offset,
                            source, c.Id));
                    }
                }
            }
            return cells;
        }

        // ---- Support queries ----

        bool FindSupport(float x, float feet, float halfWidth, float clearance,
                         out Support support)
        {
            support = new Support { FloorId = -1 };
            int c0, c1;
            if (!Finite(x) || !Finite(feet) || !Finite(halfWidth) || !Finite(clearance) ||
                !ColumnSpan(x - halfWidth, x + halfWidth, out c0, out c1))
            {
                return false;
            }
            float limit = feet + FootTolerance;
            int start = FloorToInt((limit - bottomY) / cellSize) - 1;
            start = Math.Max(-1, Math.Min(rows - 1, start));
            while (start + 1 <= rows - 1 && RowBottom(start + 2) <= limit) start++;
            while (start >= 0 && RowBottom(start + 1) > limit) start--;
            int n = c1 - c0 + 1;
            if (cursor.Length < n) cursor = new int[n];
            for (int k = 0; k < n; k++) cursor[k] = NextTop(c0 + k, start);
            List<KeyValuePair<float, Chunk>> chunkTops = null;
            if (falling.Count > 0)
            {
                chunkTops = ChunkTops(c0, c1, limit);
            }
            int nextChunk = 0;
            while (true)
            {
                float bestY = float.NegativeInfinity;
                for (int k = 0; k < n; k++)
                {
                    if (cursor[k] >= 0) bestY = Math.Max(bestY, RowBottom(cursor[k] + 1));
                }
                Chunk moving = null;
                if (chunkTops != null && nextChunk < chunkTops.Count &&
                    chunkTops[nextChunk].Key > bestY)
                {
                    bestY = chunkTops[nextChunk].Key;
                    moving = chunkTops[nextChunk].Value;
                }
                if (float.IsNegativeInfinity(bestY)) return false;
                if (clearance <= 0f || !BoxHasSolid(c0, c1, bestY, bestY + clearance, true))
                {
                    support = new Support
                    {
                        Y = bestY,
                        FloorId = RoundToInt((bestY - bottomY) / cellSize),
                        Moving = moving != null,
                        Velocity = moving != null ? moving.Velocity : 0f
                    };
                    return true;
                }
                // The box test depends only on the height, so every candidate at this height
                // fails together.
                if (moving != null)
                {
                    nextChunk++;
                    continue;
                }
                for (int k = 0; k < n; k++)
                {
                    if (cursor[k] >= 0 && RowBottom(cursor[k] + 1) == bestY)
                    {
                        cursor[k] = NextTop(c0 + k, cursor[k] - 1);
                    }
                }
            }
        }

        /// <summary>
        /// The highest row at or below fromRow whose cell is static solid with air above, or -1.
        /// </summary>
        int NextTop(int column, int fromRow)
        {
            for (int row = Math.Min(fromRow, rows - 1); row >= 0; row--)
            {
                if (Solid(column, row) && !Solid(column, row + 1)) return row;
            }
            return -1;
        }

        /// <summary>
        /// Tops of falling cells in the columns, at or below limit, highest first.
        /// </summary>
        List<KeyValuePair<float, Chunk>> ChunkTops(int c0, int c1, float limit)
        {
            List<KeyValuePair<float, Chunk>> tops = new List<KeyValuePair<float, Chunk>>();
            foreach (Chunk c in falling)
            {
                int lc0 = Math.Max(0, c0 - c.X0), lc1 = Math.Min(c.W - 1, c1 - c.X0);
                for (int lc = lc0; lc <= lc1; lc++)
                {
                    for (int lr = 0; lr < c.H; lr++)
                    {
                        if (!c.Has(lc, lr) || c.Has(lc, lr + 1)) continue;
                        float top = RowBottom(c.Y0 + lr + 1) + c.Offset;
                        if (top <= limit) tops.Add(new KeyValuePair<float, Chunk>(top, c));
                    }
                }
            }
            tops.Sort((a, b) => b.Key.CompareTo(a.Key));
            return tops;
        }

        /// <summary>
        /// Whether solid reaches strictly into the columns c0..c1 between heights y0 and y1.
        /// </summary>
        bool BoxHasSolid(int c0, int c1, float y0, float y1, bool withFalling)
        {
            int r0 = Math.Max(0, FloorToInt((y0 + Edge - bottomY) / cellSize));
            int r1 = Math.Min(rows - 1, CeilToInt((y1 - Edge - bottomY) / cellSize) - 1);
            for (int row = r0; row <= r1; row++)
            {
                for (int column = c0; column <= c1; column++)
                {
                    if (Solid(column, row)) return true;
                }
            }
            if (!withFalling) return false;
            foreach (Chunk c in falling)
            {
                int lc0 = Math.Max(0, c0 - c.X0), lc1 = Math.Min(c.W - 1, c1 - c.X0);
                int lr0 = Math.Max(0,
                    FloorToInt((y0 + Edge - bottomY - c.Offset) / cellSize) - c.Y0);
                int lr1 = Math.Min(c.H - 1,
                    CeilToInt((y1 - Edge - bottomY - c.Offset) / cellSize) - 1 - c.Y0);
                for (int lr = lr0; lr <= lr1; lr++)
                {
                    for (int lc = lc0; lc <= lc1; lc++)
                    {
                        if (c.Src[lc + c.W * lr] >= 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Columns whose cells reach strictly into (left, right), clamped to the grid.
        /// </summary>
        bool ColumnSpan(float left, float right, out int c0, out int c1)
        {
            c0 = Math.Max(0, FloorToInt((left + Edge) / cellSize));
            c1 = Math.Min(columns - 1, CeilToInt((right - Edge) / cellSize) - 1);
            return c0 <= c1;
        }

        // ---- Carving ----

        /// <summary>
        /// Works out what a carve at the hit removes and detaches, without changing anything.
        /// </summary>
        CarvePlan Plan(Hit hit)
        {
            CarvePlan plan = new CarvePlan();
            if (!Finite(hit.X) || !Finite(hit.Y) || !Finite(hit.NormalX) || !Finite(hit.NormalY))
            {
                return plan;
            }
            double nx = hit.NormalX, ny = hit.NormalY;
            double length = Math.Sqrt(nx * nx + ny * ny);
            if (length < 1e-6)
            {
                nx = 0.0;
                ny = 1.0;
            }
            else
            {
                nx /= length;
                ny /= length;
            }
            // The hit is the projectile centre; the crater starts where it meets the surface.
            double cx = hit.X - MM2Ballistics.ProjectileRadius * nx;
            double cy = hit.Y - MM2Ballistics.ProjectileRadius * ny;
            // How much deeper than its centre a cell's deepest corner lies along the normal.
            double corner = cellSize * .5 * (Math.Abs(nx) + Math.Abs(ny));
            Func<double, double, bool> inCrater = (px, py) =>
            {
                double ex = px - cx, ey = py - cy;
                double depth = -(ex * nx + ey * ny);
                double along = ey * nx - ex * ny;
                double a = along / CraterHalfWidth, d = depth / CraterDepth;
                return depth >= 0.0 && a * a + d * d <= 1.0 && depth + corner <= CraterDepth;
            };
            EnsureScratch();
            removedGen++;
            int c0 = Math.Max(0, FloorToInt((cx - CraterHalfWidth) / cellSize));
            int c1 = Math.Min(columns - 1, FloorToInt((cx + CraterHalfWidth) / cellSize));
            int r0 = Math.Max(0, FloorToInt((cy - CraterHalfWidth - bottomY) / cellSize));
            int r1 = Math.Min(rows - 1, FloorToInt((cy + CraterHalfWidth - bottomY) / cellSize));
            int bx0 = int.MaxValue, bx1 = int.MinValue, by0 = int.MaxValue, by1 = int.MinValue;
            for (int row = r0; row <= r1; row++)
            {
                for (int column = c0; column <= c1; column++)
                {
                    int i = column + columns * row;
                    if (grid[i] < 0 ||
                        !inCrater((column + .5) * cellSize, bottomY + (row + .5) * cellSize))
                    {
                        continue;
                    }
                    plan.Crater.Add(i);
                    removedMark[i] = removedGen;
                    bx0 = Math.Min(bx0, column);
                    bx1 = Math.Max(bx1, column);
                    by0 = Math.Min(by0, row);
                    by1 = Math.Max(by1, row);
                }
            }
            foreach (Chunk c in falling)
            {
                for (int lr = 0; lr < c.H; lr++)
                {
                    double py = bottomY + (c.Y0 + lr + .5) * cellSize + c.Offset;
                    if (Math.Abs(py - cy) > CraterHalfWidth + cellSize) continue;
                    for (int lc = 0; lc < c.W; lc++)
                    {
                        int k = lc + c.W * lr;
                        if (c.Src[k] >= 0 && inCrater((c.X0 + lc + .5) * cellSize, py))
                        {
                            plan.ChunkCrater.Add(new KeyValuePair<Chunk, int>(c, k));
                        }
                    }
                }
            }
            if (plan.Crater.Count == 0) return plan;
            Crumble(plan, bx0, bx1, by0, by1);
            visitGen++;
            int anchored = 3 * visitGen, floating = anchored + 1, progress = anchored + 2;
            List<int> seeds = new List<int>();
            foreach (int i in plan.Crater) seeds.Add(i);
            foreach (int i in plan.Crumbled) seeds.Add(i);
            foreach (int i in seeds)
            {
                int column = i % columns, row = i / columns;
                for (int n = 0; n < 4; n++)
                {
                    int j = Neighbour(column, row, n);
                    if (j < 0 || !StaticAfter(j) || visitMark[j] == anchored ||
                        visitMark[j] == floating)
                    {
                        continue;
                    }
                    List<int> component = Flood(j, anchored, floating, progress);
                    if (component != null) plan.Detached.Add(component);
                }
            }
            return plan;
        }

        /// <summary>
        /// Adds to the plan the static cells near the crater that lay inside some all-solid square
        /// of side MinRemnant before it and inside none after it. Every cell still inside such a
        /// square keeps its whole square, so this never needs repeating.
        /// </summary>
        void Crumble(CarvePlan plan, int bx0, int bx1, int by0, int by1)
        {
            int k = Math.Max(1, (int)Math.Floor(MinRemnant / cellSize + .0001));
            if (k < 2) return;
            // Squares touching the crater lie within k-1 cells of it; cells they cover lie within
            // 2(k-1).
            int x0 = Math.Max(0, bx0 - 2 * (k - 1)), x1 = Math.Min(columns - 1, bx1 + 2 * (k - 1));
            int y0 = Math.Max(0, by0 - 2 * (k - 1)), y1 = Math.Min(rows - 1, by1 + 2 * (k - 1));
            int w = x1 - x0 + 1, h = y1 - y0 + 1;
            bool[] coveredBefore = Covered(x0, y0, w, h, k, false);
            bool[] coveredAfter = Covered(x0, y0, w, h, k, true);
            int ex0 = Math.Max(0, bx0 - (k - 1)), ex1 = Math.Min(columns - 1, bx1 + (k - 1));
            int ey0 = Math.Max(0, by0 - (k - 1)), ey1 = Math.Min(rows - 1, by1 + (k - 1));
            for (int row = ey0; row <= ey1; row++)
            {
                for (int column = ex0; column <= ex1; column++)
                {
                    int i = column + columns * row;
                    int local = column - x0 + w * (row - y0);
                    if (!StaticAfter(i) || !coveredBefore[local] || coveredAfter[local]) continue;
                    plan.Crumbled.Add(i);
                }
            }
            foreach (int i in plan.Crumbled) removedMark[i] = removedGen;
        }

        /// <summary>
        /// For each cell of the window, whether it lies in a k × k square of solid cells that fits
        /// in the window; with afterCarve, cells the current plan removes count as empty.
        /// </summary>
        bool[] Covered(int x0, int y0, int w, int h, int k, bool afterCarve)
        {
            int[] sum = new int[(w + 1) * (h + 1)];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = x0 + x + columns * (y0 + y);
                    bool solid = grid[i] >= 0 && (!afterCarve || removedMark[i] != removedGen);
                    sum[x + 1 + (w + 1) * (y + 1)] = (solid ? 1 : 0) + sum[x + (w + 1) * (y + 1)] +
                        sum[x + 1 + (w + 1) * y] - sum[x + (w + 1) * y];
                }
            }
            // full marks the bottom-left corners of all-solid squares, as prefix sums.
            int[] full = new int[(w + 1) * (h + 1)];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    bool square = x + k <= w && y + k <= h &&
                        sum[x + k + (w + 1) * (y + k)] - sum[x + (w + 1) * (y + k)] -
                        sum[x + k + (w + 1) * y] + sum[x + (w + 1) * y] == k * k;
                    full[x + 1 + (w + 1) * (y + 1)] = (square ? 1 : 0) +
                        full[x + (w + 1) * (y + 1)] + full[x + 1 + (w + 1) * y] -
                        full[x + (w + 1) * y];
                }
            }
            bool[] covered = new bool[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int lx = Math.Max(0, x - k + 1), ly = Math.Max(0, y - k + 1);
                    covered[x + w * y] = full[x + 1 + (w + 1) * (y + 1)] -
                        full[lx + (w + 1) * (y + 1)] - full[x + 1 + (w + 1) * ly] +
                        full[lx + (w + 1) * ly] > 0;
                }
            }
            return covered;
        }

        /// <summary>
        /// Collects the static 4-connected group around seed, skipping cells the current plan
        /// removes. Returns null as soon as the group proves connected to row 0 (or to a group
        /// already found to be), otherwise the whole group. visitMark records the outcome.
        /// </summary>
        List<int> Flood(int seed, int anchored, int floating, int progress)
        {
            List<int> members = new List<int>();
            stack.Clear();
            stack.Add(seed);
            members.Add(seed);
            visitMark[seed] = progress;
            bool grounded = false;
            while (stack.Count > 0 && !grounded)
            {
                int i = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                int column = i % columns, row = i / columns;
                if (row == 0)
                {
                    grounded = true;
                    break;
                }
                // The cell below is pushed last and so searched first, which heads for row 0.
                for (int n = 0; n < 4 && !grounded; n++)
                {
                    int j = Neighbour(column, row, n);
                    if (j < 0 || !StaticAfter(j)) continue;
                    int mark = visitMark[j];
                    if (mark == anchored)
                    {
                        grounded = true;
                    }
                    else if (mark != progress && mark != floating)
                    {
                        visitMark[j] = progress;
                        members.Add(j);
                        stack.Add(j);
                    }
                }
            }
            foreach (int i in members) visitMark[i] = grounded ? anchored : floating;
            return grounded ? null : members;
        }

        /// <summary>
        /// Neighbour n of a cell: 0 above, 1 left, 2 right, 3 below; -1 outside the grid.
        /// </summary>
        int Neighbour(int column, int row, int n)
        {
            switch (n)
            {
                case 0: return row + 1 < rows ? column + columns * (row + 1) : -1;
                case 1: return column > 0 ? column - 1 + columns * row : -1;
                case 2: return column + 1 < columns ? column + 1 + columns * row : -1;
                default: return row > 0 ? column + columns * (row - 1) : -1;
            }
        }

        bool StaticAfter(int i)
        {
            return grid[i] >= 0 && removedMark[i] != removedGen;
        }

        /// <summary>
        /// Moves a group of static cells into a new falling chunk at rest.
        /// </summary>
        void MakeChunk(List<int> cells)
        {
            int x0 = int.MaxValue, x1 = int.MinValue, y0 = int.MaxValue, y1 = int.MinValue;
            foreach (int i in cells)
            {
                x0 = Math.Min(x0, i % columns);
                x1 = Math.Max(x1, i % columns);
                y0 = Math.Min(y0, i / columns);
                y1 = Math.Max(y1, i / columns);
            }
            Chunk c = new Chunk
            {
                Id = nextBody++,
                X0 = x0,
                Y0 = y0,
                W = x1 - x0 + 1,
                H = y1 - y0 + 1
            };
            c.Src = new int[c.W * c.H];
            for (int k = 0; k < c.Src.Length; k++) c.Src[k] = -1;
            foreach (int i in cells)
            {
                c.Src[i % columns - x0 + c.W * (i / columns - y0)] = grid[i];
                grid[i] = -1;
                c.Count++;
            }
            falling.Add(c);
            staticVersion++;
        }

        // ---- Falling ----

        int LowestRow(Chunk c)
        {
            for (int lr = 0; lr < c.H; lr++)
            {
                for (int lc = 0; lc < c.W; lc++)
                {
                    if (c.Src[lc + c.W * lr] >= 0) return lr;
                }
            }
            return 0;
        }

        /// <summary>
        /// Finds how many whole rows the chunk can drop before some cell with nothing of the chunk
        /// below it rests on a static cell.
        /// </summary>
        void FindLanding(Chunk c)
        {
            double drop = c.Offset / (double)cellSize;
            int best = int.MinValue;
            for (int lc = 0; lc < c.W; lc++)
            {
                int column = c.X0 + lc;
                if (column < 0 || column >= columns) continue;
                for (int lr = 0; lr < c.H; lr++)
                {
                    if (!c.Has(lc, lr) || c.Has(lc, lr - 1)) continue;
                    int bottomRow = c.Y0 + lr;
                    int below = FloorToInt(bottomRow + drop + .0001) - 1;
                    for (int row = Math.Min(below, rows - 1); row >= 0; row--)
                    {
                        if (row + 1 - bottomRow <= best) break;
                        if (grid[column + columns * row] < 0) continue;
                        best = row + 1 - bottomRow;
                        break;
                    }
                }
            }
            c.CanLand = best != int.MinValue;
            c.LandRows = best;
            c.LandVersion = staticVersion;
        }

        /// <summary>
        /// The offset at which upper, falling from its current place, would rest on lower at
        /// lower's current place, if some cell of lower lies under it.
        /// </summary>
        bool ChunkContact(Chunk upper, Chunk lower, out float at)
        {
            at = float.NegativeInfinity;
            bool found = false;
            for (int lc = 0; lc < upper.W; lc++)
            {
                int olc = upper.X0 + lc - lower.X0;
                if (olc < 0 || olc >= lower.W) continue;
                for (int lr = 0; lr < upper.H; lr++)
                {
                    if (!upper.Has(lc, lr) || upper.Has(lc, lr - 1)) continue;
                    float bottom = RowBottom(upper.Y0 + lr) + upper.Offset;
                    int olr = FloorToInt((bottom + cellSize * .0001f - bottomY - lower.Offset) /
                        cellSize) - 1 - lower.Y0;
                    for (int r = Math.Min(olr, lower.H - 1); r >= 0; r--)
                    {
                        if (!lower.Has(olc, r)) continue;
                        float contact = (lower.Y0 + r + 1 - upper.Y0 - lr) * cellSize +
                            lower.Offset;
                        if (contact > at) at = contact;
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Puts a chunk down at its landing rows and merges its cells into the grid.
        /// </summary>
        void Settle(Chunk c)
        {
            int shift = c.LandRows;
            int lost = 0;
            for (int lr = 0; lr < c.H; lr++)
            {
                for (int lc = 0; lc < c.W; lc++)
                {
                    int source = c.Src[lc + c.W * lr];
                    if (source < 0) continue;
                    int column = c.X0 + lc, row = c.Y0 + lr + shift;
                    if (column < 0 || column >= columns || row < 0 || row >= rows ||
                        grid[column + columns * row] >= 0)
                    {
                        lost++;
                        continue;
                    }
                    grid[column + columns * row] = source;
                }
            }
            cellCount -= lost;
            lostCells += lost;
            removedCells += lost;
            settledChunks++;
            staticVersion++;
        }

        /// <summary>
        /// Joins upper, resting at offset at, into lower; the joined piece keeps lower's id and
        /// velocity.
        /// </summary>
        void Merge(Chunk upper, Chunk lower, float at)
        {
            int shift = RoundToInt((at - lower.Offset) / cellSize);
            int x0 = Math.Min(lower.X0, upper.X0);
            int y0 = Math.Min(lower.Y0, upper.Y0 + shift);
            int x1 = Math.Max(lower.X0 + lower.W, upper.X0 + upper.W);
            int y1 = Math.Max(lower.Y0 + lower.H, upper.Y0 + shift + upper.H);
            int w = x1 - x0, h = y1 - y0;
            int[] src = new int[w * h];
            for (int k = 0; k < src.Length; k++) src[k] = -1;
            int count = 0;
            foreach (Chunk part in new[] { lower, upper })
            {
                int dy = part == upper ? shift : 0;
                for (int lr = 0; lr < part.H; lr++)
                {
                    for (int lc = 0; lc < part.W; lc++)
                    {
                        int source = part.Src[lc + part.W * lr];
                        if (source < 0) continue;
                        int k = part.X0 + lc - x0 + w * (part.Y0 + lr + dy - y0);
                        if (src[k] >= 0) continue;
                        src[k] = source;
                        count++;
                    }
                }
            }
            int lost = lower.Count + upper.Count - count;
            cellCount -= lost;
            lostCells += lost;
            removedCells += lost;
            lower.X0 = x0;
            lower.Y0 = y0;
            lower.W = w;
            lower.H = h;
            lower.Src = src;
            lower.Count = count;
            lower.LandVersion = -1;
        }

        /// <summary>
        /// Removes the chunk's cells whose top has dropped below the grid.
        /// </summary>
        void DropLost(Chunk c)
        {
            int lost = 0;
            for (int lr = 0; lr < c.H && RowBottom(c.Y0 + lr + 1) + c.Offset < bottomY; lr++)
            {
                for (int lc = 0; lc < c.W; lc++)
                {
                    int k = lc + c.W * lr;
                    if (c.Src[k] < 0) continue;
                    c.Src[k] = -1;
                    lost++;
                }
            }
            if (lost == 0) return;
            c.Count -= lost;
            c.LandVersion = -1;
            cellCount -= lost;
            lostCells += lost;
            removedCells += lost;
        }

        // ---- Helpers ----

        void AddRectangles(List<Rect> into, int[] cells, int x0, int y0, int w, int h,
                           float offset, int body)
        {
            // Open rectangles as (first column, end column, first row), ordered by column.
            List<int[]> open = new List<int[]>();
            List<int[]> next = new List<int[]>();
            for (int row = 0; row <= h; row++)
            {
                next.Clear();
                int o = 0;
                for (int column = 0; row < h && column < w;)
                {
                    if (cells[column + w * row] < 0)
                    {
                        column++;
                        continue;
                    }
                    int start = column;
                    while (column < w && cells[column + w * row] >= 0) column++;
                    while (o < open.Count && open[o][0] < start) Close(into, open[o++], row);
                    if (o < open.Count && open[o][0] == start && open[o][1] == column)
                    {
                        next.Add(open[o++]);
                    }
                    else
                    {
                        next.Add(new[] { start, column, row });
                    }
                }
                while (o < open.Count) Close(into, open[o++], row);
                List<int[]> swap = open;
                open = next;
                next = swap;
            }

            void Close(List<Rect> list, int[] run, int endRow)
            {
                list.Add(new Rect
                {
                    Left = (x0 + run[0]) * cellSize,
                    Right = (x0 + run[1]) * cellSize,
                    Bottom = RowBottom(y0 + run[2]) + offset,
                    Top = RowBottom(y0 + endRow) + offset,
                    Body = body
                });
            }
        }

        /// <summary>
        /// Static solid cells in the boulder's walking corridor.
        /// </summary>
        int CorridorCells()
        {
            int c0, c1;
            if (!ColumnSpan(MM2BoulderGeometry.Left, MM2BoulderGeometry.Right, out c0, out c1))
            {
                return 0;
            }
            int r0 = Math.Max(0, FloorToInt((Edge - bottomY) / cellSize));
            int r1 = Math.Min(rows - 1,
                CeilToInt((MM2LayeredBody.Clearance - Edge - bottomY) / cellSize) - 1);
            int count = 0;
            for (int row = r0; row <= r1; row++)
            {
                for (int column = c0; column <= c1; column++)
                {
                    if (grid[column + columns * row] >= 0) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// First contact of the moving circle with one cell: the union of the cell widened by r,
        /// the cell heightened by r and the four corner discs of radius r.
        /// </summary>
        void TestCell(double ax, double ay, double dx, double dy, double r, float left,
                      float bottom, ref Contact best)
        {
            double x0 = left, x1 = left + (double)cellSize;
            double y0 = bottom, y1 = bottom + (double)cellSize;
            double t = double.PositiveInfinity, entry;
            if (RectEntry(ax, ay, dx, dy, x0 - r, x1 + r, y0, y1, out entry)) t = Math.Min(t, entry);
            if (RectEntry(ax, ay, dx, dy, x0, x1, y0 - r, y1 + r, out entry)) t = Math.Min(t, entry);
            if (r > 0.0)
            {
                if (DiscEntry(ax, ay, dx, dy, x0, y0, r, out entry)) t = Math.Min(t, entry);
                if (DiscEntry(ax, ay, dx, dy, x1, y0, r, out entry)) t = Math.Min(t, entry);
                if (DiscEntry(ax, ay, dx, dy, x0, y1, r, out entry)) t = Math.Min(t, entry);
                if (DiscEntry(ax, ay, dx, dy, x1, y1, r, out entry)) t = Math.Min(t, entry);
            }
            if (!(t < best.T)) return;
            double px = ax + dx * t, py = ay + dy * t;
            double vx = px - Math.Max(x0, Math.Min(x1, px));
            double vy = py - Math.Max(y0, Math.Min(y1, py));
            double distance = Math.Sqrt(vx * vx + vy * vy);
            best.T = t;
            if (distance > 1e-9)
            {
                best.NX = vx / distance;
                best.NY = vy / distance;
                return;
            }
            // The centre is on or inside the cell: take its nearest face, preferring the one
            // that faces the motion.
            double[] gap = { px - x0, x1 - px, py - y0, y1 - py };
            double[] fx = { -1, 1, 0, 0 };
            double[] fy = { 0, 0, -1, 1 };
            int face = 0;
            for (int f = 1; f < 4; f++)
            {
                if (gap[f] < gap[face] - 1e-9 ||
                    Math.Abs(gap[f] - gap[face]) <= 1e-9 &&
                    fx[f] * dx + fy[f] * dy < fx[face] * dx + fy[face] * dy)
                {
                    face = f;
                }
            }
            best.NX = fx[face];
            best.NY = fy[face];
        }

        /// <summary>
        /// Start of the part of the segment inside the closed box, clamped to 0; false when the
        /// segment misses it, only touches it, or only leaves it from its start.
        /// </summary>
        static bool RectEntry(double px, double py, double dx, double dy, double x0, double x1,
                              double y0, double y1, out double entry)
        {
            entry = 0.0;
            double low = double.NegativeInfinity, high = double.PositiveInfinity;
            if (!Slab(px, dx, x0, x1, ref low, ref high) || !Slab(py, dy, y0, y1, ref low, ref high))
            {
                return false;
            }
            if (!(low < high) || high <= 0.0 || low > 1.0) return false;
            entry = Math.Max(0.0, low);
            return true;
        }

        static bool Slab(double p, double d, double lo, double hi, ref double low, ref double high)
        {
            if (Math.Abs(d) < 1e-15) return p >= lo && p <= hi;
            double a = (lo - p) / d, b = (hi - p) / d;
            if (a > b)
            {
                double swap = a;
                a = b;
                b = swap;
            }
            low = Math.Max(low, a);
            high = Math.Min(high, b);
            return true;
        }

        static bool DiscEntry(double px, double py, double dx, double dy, double cx, double cy,
                              double r, out double entry)
        {
            entry = 0.0;
            double fx = px - cx, fy = py - cy;
            double a = dx * dx + dy * dy;
            double c = fx * fx + fy * fy - r * r;
            if (a < 1e-18) return c <= 0.0;
            double b = fx * dx + fy * dy;
            double disc = b * b - a * c;
            if (disc <= 0.0) return false;
            double root = Math.Sqrt(disc);
            double t0 = (-b - root) / a, t1 = (-b + root) / a;
            if (t1 <= 0.0 || t0 > 1.0) return false;
            entry = Math.Max(0.0, t0);
            return true;
        }

        /// <summary>
        /// Narrows [from, to] to where p + d·t lies within [lo, hi]; false if nowhere.
        /// </summary>
        static bool Clip(double p, double d, double lo, double hi, ref double from, ref double to)
        {
            if (!Slab(p, d, lo, hi, ref from, ref to)) return false;
            return from <= to;
        }

        bool Solid(int column, int row)
        {
            if (column < 0 || column >= columns || row < 0 || row >= rows) return false;
            int i = column + columns * row;
            return grid[i] >= 0 && (goneActive == 0 || goneMark[i] != goneActive);
        }

        float RowBottom(int row)
        {
            return bottomY + row * cellSize;
        }

        void EnsureScratch()
        {
            if (removedMark != null) return;
            removedMark = new int[grid.Length];
            visitMark = new int[grid.Length];
            goneMark = new int[grid.Length];
        }

        static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        static int FloorToInt(double v)
        {
            return v < -1e9 ? -1000000000 : v > 1e9 ? 1000000000 : (int)Math.Floor(v);
        }

        static int CeilToInt(double v)
        {
            return v < -1e9 ? -1000000000 : v > 1e9 ? 1000000000 : (int)Math.Ceiling(v);
        }

        static int RoundToInt(double v)
        {
            return v < -1e9 ? -1000000000 : v > 1e9 ? 1000000000 : (int)Math.Round(v);
        }
    }
}
