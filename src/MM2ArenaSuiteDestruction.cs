using System;
using System.Collections.Generic;

namespace Moonmail2
{
    // The render-side mirror of a registered suite cell. It sits on the same
    // grid as the live MM2LayeredTerrain (cell x + columns * row, row 0 at bottomY) and is built
    // from the registered collision cells plus the optional visual cells (art pixels that carry
    // no collision). It never reads or changes the terrain: it learns of damage only through
    // Capture(model.RenderCells()).
    //
    // From each capture it derives which registered cells are still in place, the moving
    // material (Falling pieces by chunk id and settled Rubble, both sampled at their source
    // cell), the sources destroyed since the previous capture, the exposed crater contour and
    // the RGBA destruction field uploaded as a columns x rows texture:
    //   R  drawn: 255 for standing collision and standing art, and for the one-cell rim of air
    //      around them unless removed material lies beside it
    //   G  scar proximity: falls off over a few cells around revealed cells (fracture lip)
    //   B  reveal: 255 where something drawn intact is no longer drawn (hidden backdrop shows)
    //   A  cover: 255 exactly for in-place collision; art never covers carriers
    public sealed class MM2ArenaSuiteDestruction
    {
        // One live cell of moving material: its current column, the world Y of its bottom and
        // the registered cell it came from (the art is sampled there).
        public struct Piece
        {
            public int X;
            public float Y;
            public int Source;
        }

        // Where a source cell was at the last capture that still had it: cell centre and the
        // body it belonged to (0 = static).
        public struct Origin
        {
            public float X, Y;
            public int Body;
        }

        // Per-source state after a capture.
        const byte Absent = 0, Placed = 1, Moving = 2;

        readonly int columns, rows, count;
        readonly float cellSize, bottomY;
        // Art above an owner is carried by a moving piece only inside a horizontal run of at
        // least one metre of moving owners; ownership reaches at most 1.5 m above the owner.
        readonly int band, maxRun;
        // Scar proximity reach in cells (a quarter metre).
        readonly int lip;

        readonly bool[] original;
        readonly bool[] visualOnly;
        readonly int[] owner;        // visual-only cell -> supporting collision cell, or -1
        readonly int[] ownedRun;     // collision cell -> number of art cells it owns
        readonly int[] visualList;   // visual-only cells in ascending index order
        readonly int[] ownedList;    // visual-only cells with an owner, ascending
        readonly byte[] intactField;

        byte[] state, nextState;
        readonly bool[] erased;
        readonly bool[] broken;      // owner whose art was partly erased while it stood
        readonly int[] carried;      // moving source -> art run it carries this capture
        readonly Origin[] origins;

        // field rebuild scratch
        readonly byte[] scratch;
        readonly bool[] damaged;
        readonly bool[] standing;
        readonly bool[] backing;
        int[] prefix;
        int[] visit;
        int visitStamp;
        readonly List<int> component = new List<int>();
        readonly Stack<int> pending = new Stack<int>();
        readonly List<int> pickets = new List<int>();
        readonly List<(int group, int row, int x, int source)> runs = new List<(int, int, int, int)>();

        public byte[] Field { get; private set; }
        public int FieldVersion { get; private set; }
        public bool FieldChanged { get; private set; }
        public int RemovedCount { get; private set; }
        public List<int> Destroyed { get; private set; }
        public Origin[] DestroyedOrigins { get { return origins; } }
        public int ImpactSeed { get; private set; }
        public int ImpactsSinceReset { get; private set; }
        public Dictionary<int, List<Piece>> Falling { get; private set; }
        public List<Piece> Rubble { get; private set; }
        public List<float> Contour { get; private set; }
        public int BoxX0 { get; private set; }
        public int BoxX1 { get; private set; }
        public int BoxY0 { get; private set; }
        public int BoxY1 { get; private set; }

        public MM2ArenaSuiteDestruction(int columns, int rows, float cellSize, float bottomY, int[] cells, int[] visualCells)
        {
            if (columns <= 0 || rows <= 0)
                throw new ArgumentOutOfRangeException("columns", "Suite destruction grid must have cells: " + columns + "x" + rows);
            if (!(cellSize > 0f))
                throw new ArgumentOutOfRangeException("cellSize", "Suite destruction cell size must be positive: " + cellSize);
            if (cells == null)
                throw new ArgumentNullException("cells");
            this.columns = columns;
            this.rows = rows;
            this.cellSize = cellSize;
            this.bottomY = bottomY;
            count = columns * rows;
            band = Math.Max(1, (int)Math.Round(1f / cellSize));
            maxRun = Math.Max(1, (int)Math.Round(1.5f / cellSize));
            lip = Math.Min(8, Math.Max(1, (int)Math.Round(0.25f / cellSize)));

            original = new bool[count];
            visualOnly = new bool[count];
            owner = new int[count];
            ownedRun = new int[count];
            // Registered lists may repeat ids (run-length decoding), which is harmless here.
            foreach (int id in cells)
            {
                if (id < 0 || id >= count)
                    throw new ArgumentOutOfRangeException("cells", "Registered cell " + id + " outside " + columns + "x" + rows);
                original[id] = true;
            }
            if (visualCells != null)
                foreach (int id in visualCells)
                {
                    if (id < 0 || id >= count)
                        throw new ArgumentOutOfRangeException("visualCells", "Visual cell " + id + " outside " + columns + "x" + rows);
                    // Art over collision is just collision; only art over air is visual-only.
                    if (!original[id]) visualOnly[id] = true;
                }

            // Ownership: a visual-only cell belongs to the collision cell directly under its
            // vertical run of art, if that cell is registered collision and no more than maxRun
            // rows down. Art over an air gap, or higher up, has no owner.
            var visuals = new List<int>();
            var owned = new List<int>();
            var runBase = new int[columns];   // per column: row under the current art run
            for (int i = 0; i < count; i++)
            {
                owner[i] = -1;
                if (!visualOnly[i]) continue;
                visuals.Add(i);
                int c = i % columns, r = i / columns;
                if (r == 0 || !visualOnly[i - columns]) runBase[c] = r - 1;
                int s = runBase[c];
                if (s >= 0 && original[c + columns * s] && r - s <= maxRun)
                {
                    owner[i] = c + columns * s;
                    ownedRun[owner[i]]++;
                    owned.Add(i);
                }
            }
            visualList = visuals.ToArray();
            ownedList = owned.ToArray();

            state = new byte[count];
            nextState = new byte[count];
            erased = new bool[count];
            broken = new bool[count];
            carried = new int[count];
            origins = new Origin[count];
            scratch = new byte[count * 4];
            damaged = new bool[count];
            standing = new bool[count];
            backing = new bool[count];
            Field = new byte[count * 4];
            intactField = new byte[count * 4];
            Destroyed = new List<int>();
            Falling = new Dictionary<int, List<Piece>>();
            Rubble = new List<Piece>();
            Contour = new List<float>();

            // The intact field: every registered cell in place, nothing erased.
            for (int i = 0; i < count; i++) state[i] = original[i] ? Placed : Absent;
            BuildField(intactField, false);
            FieldVersion = 0;
            Reset();
            FieldChanged = false;
        }

        // Back to the registered scene: all cells in place, nothing moving, no impacts. The
        // version always moves on so the arena re-uploads the intact field after a rematch.
        public void Reset()
        {
            bool differs = false;
            for (int i = 0; i < Field.Length; i++)
                if (Field[i] != intactField[i]) { differs = true; break; }
            Buffer.BlockCopy(intactField, 0, Field, 0, intactField.Length);
            FieldChanged = differs;
            FieldVersion++;

            for (int i = 0; i < count; i++)
            {
                bool o = original[i];
                state[i] = o ? Placed : Absent;
                erased[i] = false;
                broken[i] = false;
                carried[i] = 0;
                // The same arithmetic as a captured static cell, so a rematch replays exactly.
                origins[i] = o
                    ? new Origin { X = (i % columns + 0.5f) * cellSize, Y = bottomY + (i / columns) * cellSize + 0.5f * cellSize, Body = 0 }
                    : default(Origin);
            }
            Destroyed.Clear();
            Falling.Clear();
            Rubble.Clear();
            Contour.Clear();
            RemovedCount = 0;
            ImpactSeed = 0;
            ImpactsSinceReset = 0;
            BoxX0 = columns; BoxX1 = -1; BoxY0 = rows; BoxY1 = -1;
        }

        // Reads the live model. Static cells sitting on their own registered index are in
        // place; every other live cell is moving material (a falling chunk by body id, or
        // settled rubble). Sources present before and missing now are this capture's Destroyed.
        public void Capture(IEnumerable<MM2LayeredTerrain.RenderCell> cells)
        {
            if (cells == null) throw new ArgumentNullException("cells");
            Array.Clear(nextState, 0, count);
            Falling.Clear();
            Rubble.Clear();
            foreach (var cell in cells)
            {
                int s = cell.Source;
                if (s < 0 || s >= count)
                    throw new ArgumentOutOfRangeException("cells", "Render cell source " + s + " outside " + columns + "x" + rows);
                var piece = new Piece { X = cell.X, Y = cell.Y, Source = s };
                if (cell.Body == 0)
                {
                    int row = (int)Math.Round((cell.Y - bottomY) / cellSize);
                    if (original[s] && cell.X >= 0 && cell.X < columns && row >= 0 && row < rows && cell.X + columns * row == s)
                        nextState[s] = Placed;
                    else
                    {
                        nextState[s] = Moving;
                        Rubble.Add(piece);
                    }
                }
                else
                {
                    nextState[s] = Moving;
                    List<Piece> list;
                    if (!Falling.TryGetValue(cell.Body, out list)) Falling[cell.Body] = list = new List<Piece>();
                    list.Add(piece);
                }
                origins[s] = new Origin { X = (cell.X + 0.5f) * cellSize, Y = cell.Y + 0.5f * cellSize, Body = cell.Body };
            }

            // Ascending source order keeps the debris replay deterministic. A destroyed source
            // keeps the origin it had at the previous capture.
            Destroyed.Clear();
            int removed = 0;
            bool placedChanged = false;
            for (int i = 0; i < count; i++)
            {
                byte was = state[i], now = nextState[i];
                if (now == Absent)
                {
                    if (was != Absent) Destroyed.Add(i);
                    if (original[i]) removed++;
                }
                if ((was == Placed) != (now == Placed)) placedChanged = true;
            }
            byte[] swap = state; state = nextState; nextState = swap;
            RemovedCount = removed;

            if (Destroyed.Count > 0)
            {
                ImpactsSinceReset++;
                ImpactSeed = Seed(ImpactsSinceReset, Destroyed);
            }
            else ImpactSeed = 0;

            // The field depends only on which cells are in place, so falling and settling leave
            // it (and its version) alone.
            FieldChanged = false;
            if (placedChanged)
            {
                BuildField(scratch, true);
                for (int i = 0; i < scratch.Length; i++)
                    if (scratch[i] != Field[i]) { FieldChanged = true; break; }
                if (FieldChanged)
                {
                    Buffer.BlockCopy(scratch, 0, Field, 0, scratch.Length);
                    FieldVersion++;
                }
                BuildContour();
            }

            CarryRuns();
        }

        public bool Original(int cell)
        {
            return cell >= 0 && cell < count && original[cell];
        }

        public bool InPlace(int cell)
        {
            return cell >= 0 && cell < count && state[cell] == Placed;
        }

        public int VisualOwner(int cell)
        {
            return cell >= 0 && cell < count ? owner[cell] : -1;
        }

        public bool VisualOnly(int cell)
        {
            return cell >= 0 && cell < count && visualOnly[cell];
        }

        // Owned art that is no longer drawn.
        public bool VisualErased(int cell)
        {
            return cell >= 0 && cell < count && owner[cell] >= 0 && erased[cell];
        }

        // Art without an owner that is no longer drawn.
        public bool UnownedErased(int cell)
        {
            return cell >= 0 && cell < count && visualOnly[cell] && owner[cell] < 0 && erased[cell];
        }

        // The art run drawn above a cell of this source: its owned run while in place, the run
        // it carries while moving (0 for pieces narrower than a metre), 0 once destroyed.
        public int VisualRun(int source)
        {
            if (source < 0 || source >= count) return 0;
            if (state[source] == Placed) return ownedRun[source];
            if (state[source] == Moving) return carried[source];
            return 0;
        }

        // Registered centre of a source cell, where its art is sampled.
        public float CenterX(int source)
        {
            return (source % columns + 0.5f) * cellSize;
        }

        public float CenterY(int source)
        {
            return bottomY + (source / columns + 0.5f) * cellSize;
        }

        // True inside an in-place registered collision cell.
        public bool SolidAt(float x, float y)
        {
            int c, r;
            return CellAt(x, y, out c, out r) && state[c + columns * r] == Placed;
        }

        // The in-place surface under (x, y): from inside solid, the top of that solid; from air,
        // the first top below within reach. Anything else (off grid, nothing in reach) gives y.
        public float GroundBelow(float x, float y, float reach)
        {
            int c, r;
            if (!CellAt(x, y, out c, out r)) return y;
            if (state[c + columns * r] == Placed)
            {
                while (r + 1 < rows && state[c + columns * (r + 1)] == Placed) r++;
                return bottomY + (r + 1) * cellSize;
            }
            for (int k = r - 1; k >= 0; k--)
            {
                float top = bottomY + (k + 1) * cellSize;
                if (y - top > reach) break;
                if (state[c + columns * k] == Placed) return top;
            }
            return y;
        }

        // Only faces that look up or down get an inset; edge-on walls would extrude into strips.
        public static bool FaceEmitted(float ny)
        {
            return Math.Abs(ny) >= 0.5f;
        }

        // Inset depth of an exposed face at a contour vertex: 0.08 to 0.28 m of smooth value
        // noise, a pure function of the vertex so faces meeting there agree. Floors and
        // ceilings (any emitted ny) get the same depth range.
        public static float FaceRise(float x, float y, float ny)
        {
            return 0.08f + 0.2f * Noise(x * 3.1f, y * 3.1f, 41);
        }

        bool CellAt(float x, float y, out int c, out int r)
        {
            c = r = -1;
            float fx = x / cellSize, fy = (y - bottomY) / cellSize;
            if (!(fx >= 0f && fx < columns && fy >= 0f && fy < rows)) return false;
            c = Math.Min(columns - 1, (int)Math.Floor(fx));
            r = Math.Min(rows - 1, (int)Math.Floor(fy));
            return true;
        }

        static int Seed(int impact, List<int> destroyed)
        {
            unchecked
            {
                uint h = 2166136261u;
                h = (h ^ (uint)impact) * 16777619u;
                h = (h ^ (uint)destroyed.Count) * 16777619u;
                foreach (int s in destroyed) h = (h ^ (uint)s) * 16777619u;
                h ^= h >> 16; h *= 0x7feb352du; h ^= h >> 15; h *= 0x846ca68bu; h ^= h >> 16;
                int seed = (int)(h & 0x7fffffff);
                return seed == 0 ? 1 : seed;
            }
        }

        static float Noise(float x, float y, int salt)
        {
            float bx = (float)Math.Floor(x), by = (float)Math.Floor(y), fx = x - bx, fy = y - by;
            float sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy);
            // Hash works on 1/16 cells, so dividing by 16 gives every integer corner its own value.
            float a = MM2ArenaSuiteFractureFaces.Hash(bx / 16, by / 16, salt),
                b = MM2ArenaSuiteFractureFaces.Hash((bx + 1) / 16, by / 16, salt),
                c = MM2ArenaSuiteFractureFaces.Hash(bx / 16, (by + 1) / 16, salt),
                d = MM2ArenaSuiteFractureFaces.Hash((bx + 1) / 16, (by + 1) / 16, salt);
            float v = (a * (1 - sx) + b * sx) * (1 - sy) + (c * (1 - sx) + d * sx) * sy;
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        // ---- the destruction field ---------------------------------------------

        // Rebuilds the RGBA field from the current in-place state. With reveal false (the intact
        // build) B and G stay 0 and the box is left alone.
        void BuildField(byte[] target, bool reveal)
        {
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                damaged[i] = original[i] && state[i] != Placed;
                any |= damaged[i];
            }
            Erase(any);

            for (int i = 0; i < count; i++)
            {
                standing[i] = state[i] == Placed || visualOnly[i] && !erased[i];
                backing[i] = damaged[i] || visualOnly[i] && erased[i];
            }

            int x0 = columns, x1 = -1, y0 = rows, y1 = -1;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                {
                    int i = c + columns * r, k = i * 4;
                    byte drawn;
                    if (original[i] || visualOnly[i]) drawn = standing[i] ? (byte)255 : (byte)0;
                    else drawn = Rim(c, r) ? (byte)255 : (byte)0;
                    target[k] = drawn;
                    target[k + 1] = 0;
                    byte revealed = reveal && intactField[k] == 255 && drawn == 0 ? (byte)255 : (byte)0;
                    target[k + 2] = revealed;
                    target[k + 3] = state[i] == Placed ? (byte)255 : (byte)0;
                    if (revealed != 0)
                    {
                        if (c < x0) x0 = c;
                        if (c > x1) x1 = c;
                        if (r < y0) y0 = r;
                        if (r > y1) y1 = r;
                    }
                }
            if (!reveal) return;
            BoxX0 = x0; BoxX1 = x1; BoxY0 = y0; BoxY1 = y1;
            if (x1 >= 0) Scar(target);
        }

        // Air beside standing material is drawn as a one-cell rim for the mask silhouette, unless
        // removed material lies beside it too.
        bool Rim(int c, int r)
        {
            bool near = false;
            for (int dy = -1; dy <= 1; dy++)
            {
                int y = r + dy;
                if (y < 0 || y >= rows) continue;
                for (int dx = -1; dx <= 1; dx++)
                {
                    int x = c + dx;
                    if (x < 0 || x >= columns) continue;
                    int j = x + columns * y;
                    if (backing[j]) return false;
                    near |= standing[j];
                }
            }
            return near;
        }

        // G: Chebyshev distance to the nearest revealed cell, 255 on it and fading to 0 past lip
        // cells. Confined to the damage box plus the lip.
        void Scar(byte[] target)
        {
            int ax = Math.Max(0, BoxX0 - lip), bx = Math.Min(columns - 1, BoxX1 + lip);
            int ay = Math.Max(0, BoxY0 - lip), by = Math.Min(rows - 1, BoxY1 + lip);
            int w = bx - ax + 1, h = by - ay + 1, none = lip + 1;
            var across = new byte[w * h];
            for (int r = 0; r < h; r++)
            {
                int last = -1000;
                for (int c = 0; c < w; c++)
                {
                    if (target[((ax + c) + columns * (ay + r)) * 4 + 2] != 0) last = c;
                    across[c + w * r] = (byte)Math.Min(none, c - last);
                }
                last = 1000000;
                for (int c = w - 1; c >= 0; c--)
                {
                    if (target[((ax + c) + columns * (ay + r)) * 4 + 2] != 0) last = c;
                    across[c + w * r] = (byte)Math.Min(across[c + w * r], Math.Min(none, last - c));
                }
            }
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                {
                    int d = none;
                    for (int dy = -lip; dy <= lip; dy++)
                    {
                        int y = r + dy;
                        if (y < 0 || y >= h) continue;
                        d = Math.Min(d, Math.Max(Math.Abs(dy), across[c + w * y]));
                    }
                    if (d > lip) continue;
                    target[((ax + c) + columns * (ay + r)) * 4 + 1] = (byte)Math.Round(255f * (1f - d / (float)none));
                }
        }

        // Which visual-only cells are no longer drawn.
        void Erase(bool any)
        {
            Array.Clear(erased, 0, count);
            if (!any) return;

            // Damage counts by rectangle, for the taper below.
            int stride = columns + 1;
            if (prefix == null) prefix = new int[stride * (rows + 1)];
            for (int r = 0; r < rows; r++)
            {
                int line = 0;
                for (int c = 0; c < columns; c++)
                {
                    if (damaged[c + columns * r]) line++;
                    prefix[(r + 1) * stride + c + 1] = prefix[r * stride + c + 1] + line;
                }
            }

            // Owned art goes with its owner. Beside damage it also tapers: a cell h rows above
            // its owner is erased when damaged collision lies within min(band, h - 1) columns
            // between the owner row and its own row, so the erased face widens with height.
            foreach (int i in ownedList)
            {
                int o = owner[i];
                if (state[o] != Placed) { erased[i] = true; continue; }
                int c = i % columns, r = i / columns, s = o / columns;
                int d = Math.Min(band, r - s - 1);
                int c0 = Math.Max(0, c - d), c1 = Math.Min(columns - 1, c + d);
                int sum = prefix[(r + 1) * stride + c1 + 1] - prefix[s * stride + c1 + 1]
                    - prefix[(r + 1) * stride + c0] + prefix[s * stride + c0];
                if (sum > 0) erased[i] = true;
            }

            // Nothing stands on erased art or on removed collision: the rest of the vertical art
            // run above goes too, owned or not.
            foreach (int i in visualList)
            {
                if (erased[i]) continue;
                int below = i - columns;
                if (below < 0) continue;
                if (visualOnly[below] ? erased[below] : damaged[below]) erased[i] = true;
            }

            // Pickets: narrow leftovers of art beside erased art or removed collision would
            // stand free, so a whole component narrower than a band that touches them goes.
            if (visit == null) visit = new int[count];
            visitStamp++;
            pickets.Clear();
            foreach (int i in visualList)
            {
                if (erased[i] || visit[i] == visitStamp || !TouchesLoss(i)) continue;
                component.Clear();
                pending.Push(i);
                visit[i] = visitStamp;
                int minX = columns, maxX = -1;
                while (pending.Count > 0)
                {
                    int j = pending.Pop();
                    component.Add(j);
                    int c = j % columns, r = j / columns;
                    if (c < minX) minX = c;
                    if (c > maxX) maxX = c;
                    if (c > 0) Join(j - 1);
                    if (c < columns - 1) Join(j + 1);
                    if (r > 0) Join(j - columns);
                    if (r < rows - 1) Join(j + columns);
                }
                if (maxX - minX + 1 < band) pickets.AddRange(component);
            }
            foreach (int j in pickets) erased[j] = true;

            // An owner whose art was partly erased while it stood no longer carries a whole run.
            foreach (int i in ownedList)
                if (erased[i] && state[owner[i]] == Placed) broken[owner[i]] = true;
        }

        void Join(int j)
        {
            if (!visualOnly[j] || erased[j] || visit[j] == visitStamp) return;
            visit[j] = visitStamp;
            pending.Push(j);
        }

        bool TouchesLoss(int i)
        {
            int c = i % columns, r = i / columns;
            for (int dy = -1; dy <= 1; dy++)
            {
                int y = r + dy;
                if (y < 0 || y >= rows) continue;
                for (int dx = -1; dx <= 1; dx++)
                {
                    int x = c + dx;
                    if (x < 0 || x >= columns) continue;
                    int j = x + columns * y;
                    if (damaged[j] || visualOnly[j] && erased[j]) return true;
                }
            }
            return false;
        }

        // ---- moving art -------------------------------------------------------

        // A moving owner carries its art run only inside a horizontal run of at least a band of
        // moving owners on one row of one body (falling chunks by body, rubble by settled row),
        // so narrow pieces never drag art stubs along.
        void CarryRuns()
        {
            runs.Clear();
            foreach (var body in Falling)
                foreach (var p in body.Value)
                {
                    carried[p.Source] = 0;
                    if (Carries(p.Source)) runs.Add((body.Key, p.Source / columns, p.X, p.Source));
                }
            foreach (var p in Rubble)
            {
                carried[p.Source] = 0;
                if (Carries(p.Source)) runs.Add((0, (int)Math.Round((p.Y - bottomY) / cellSize), p.X, p.Source));
            }
            if (runs.Count == 0) return;
            runs.Sort((a, b) =>
            {
                int k = a.group.CompareTo(b.group);
                if (k == 0) k = a.row.CompareTo(b.row);
                return k == 0 ? a.x.CompareTo(b.x) : k;
            });
            int start = 0;
            for (int i = 1; i <= runs.Count; i++)
            {
                bool joined = i < runs.Count && runs[i].group == runs[i - 1].group
                    && runs[i].row == runs[i - 1].row && runs[i].x == runs[i - 1].x + 1;
                if (joined) continue;
                if (i - start >= band)
                    for (int k = start; k < i; k++) carried[runs[k].source] = ownedRun[runs[k].source];
                start = i;
            }
        }

        bool Carries(int source)
        {
            return original[source] && ownedRun[source] > 0 && !broken[source];
        }

        // ---- the exposed contour ----------------------------------------------

        // Marching squares over the cell centres of in-place collision, only in 2x2 blocks that
        // hold removed or moved collision. Six floats per face: a, b and the unit normal, which
        // points into the solid. Endpoints sit halfway between centres and are computed the same
        // way from both sides, so faces chain exactly.
        void BuildContour()
        {
            Contour.Clear();
            if (BoxX1 < 0) return;
            int c0 = Math.Max(0, BoxX0 - 1), c1 = Math.Min(columns - 2, BoxX1);
            int r0 = Math.Max(0, BoxY0 - 1), r1 = Math.Min(rows - 2, BoxY1);
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    int bl = c + columns * r, br = bl + 1, tl = bl + columns, tr = tl + 1;
                    if (!damaged[bl] && !damaged[br] && !damaged[tl] && !damaged[tr]) continue;
                    int mask = (state[bl] == Placed ? 1 : 0) | (state[br] == Placed ? 2 : 0)
                        | (state[tr] == Placed ? 4 : 0) | (state[tl] == Placed ? 8 : 0);
                    // Edge midpoints: 0 bottom, 1 right, 2 top, 3 left. Each face runs with the
                    // solid on its right.
                    switch (mask)
                    {
                        case 1: Face(c, r, 3, 0); break;
                        case 2: Face(c, r, 0, 1); break;
                        case 3: Face(c, r, 3, 1); break;
                        case 4: Face(c, r, 1, 2); break;
                        case 5: Face(c, r, 1, 0); Face(c, r, 3, 2); break;
                        case 6: Face(c, r, 0, 2); break;
                        case 7: Face(c, r, 3, 2); break;
                        case 8: Face(c, r, 2, 3); break;
                        case 9: Face(c, r, 2, 0); break;
                        case 10: Face(c, r, 0, 3); Face(c, r, 2, 1); break;
                        case 11: Face(c, r, 2, 1); break;
                        case 12: Face(c, r, 1, 3); break;
                        case 13: Face(c, r, 1, 0); break;
                        case 14: Face(c, r, 0, 3); break;
                    }
                }
        }

        void Face(int c, int r, int from, int to)
        {
            int ax, ay, bx, by;
            Mid(c, r, from, out ax, out ay);
            Mid(c, r, to, out bx, out by);
            float half = cellSize * 0.5f;
            Contour.Add(ax * half);
            Contour.Add(bottomY + ay * half);
            Contour.Add(bx * half);
            Contour.Add(bottomY + by * half);
            // Right-hand perpendicular of a -> b; the steps are whole or diagonal half cells.
            int dx = bx - ax, dy = by - ay;
            float nx = dy, ny = -dx;
            if (nx != 0f && ny != 0f) { nx = Math.Sign(nx) * 0.70710677f; ny = Math.Sign(ny) * 0.70710677f; }
            else { nx = Math.Sign(nx); ny = Math.Sign(ny); }
            Contour.Add(nx);
            Contour.Add(ny);
        }

        // Midpoint of a block edge in half-cell units: the block's corners are the centres of
        // cells (c, r) to (c + 1, r + 1).
        static void Mid(int c, int r, int edge, out int x, out int y)
        {
            switch (edge)
            {
                case 0: x = 2 * c + 2; y = 2 * r + 1; break;
                case 1: x = 2 * c + 3; y = 2 * r + 2; break;
                case 2: x = 2 * c + 2; y = 2 * r + 3; break;
                default: x = 2 * c + 1; y = 2 * r + 2; break;
            }
        }
    }
}
