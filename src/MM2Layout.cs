/*
 * Chooses a terrain layout from the command line and builds, for the ridge and cover layouts, the
 * extra earth and breakable cover rows that sit on a 385-sample ground profile. Build mirrors the
 * profile so both halves match, adds a ridge or eight cover columns, and calls Reset to copy the
 * base state into the live arrays. Carve then cuts the live earth, the cover rows and the passed
 * ground array together, and raises Version whenever the structure changes. BuildMesh turns the
 * live thickness into a mesh over a caller-supplied deck height and records the lane-row height of
 * each drawn sample.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Selectable terrain layouts and the command-line flag that picks one.</summary>
    public static class MM2Layout
    {
        /// <summary>
        /// ReadFlag takes the argument right after this one as the layout name.
        /// </summary>
        public const string Flag = "--mm2-layout";
        /// <summary>
        /// The profile has 384 steps of 0.125, which span 0 to 48, so 24 is its middle.
        /// </summary>
        public const float Centre = 24f;
        /// <summary>
        /// The ridge reaches RidgeHalfWidth either side of Centre and rises RidgeRise at its crest
        /// above the higher of its two feet. RidgeRelief scales the noise added to it.
        /// </summary>
        public const float RidgeHalfWidth = 8f, RidgeRise = 3f, RidgeRelief = 0.06f;
        /// <summary>
        /// One cover wall is centred at CoverX, and Build mirrors it by sample index to x = 48 -
        /// 13.5 = 34.5. Each cover row is CoverBlock tall.
        /// </summary>
        public const float CoverX = 13.5f, CoverHalfWidth = 0.75f, CoverBlock = 0.5f;
        /// <summary>
        /// A column holds six rows when built, and a wall has four columns, so the two walls need
        /// eight columns.
        /// </summary>
        public const int CoverRows = 6, CoverColumnsPerWall = 4;
        /// <summary>
        /// NearCover uses this as the distance around each wall span.
        /// </summary>
        public const float CoverSpawnMargin = 0.6f;
        /// <summary>
        /// ReadFlag sets this before the first scene loads.
        /// </summary>
        public static MM2LayoutKind Selected;

        /// <summary>
        /// Adds one to the integer value and wraps at 3, so it cycles among the values 0, 1 and 2.
        /// </summary>
        public static MM2LayoutKind Next(MM2LayoutKind kind) => (MM2LayoutKind)(((int)kind + 1) % 3);
        /// <summary>
        /// Any kind not listed here, Default included, reads as standard terrain.
        /// </summary>
        public static string Label(MM2LayoutKind kind) => kind switch {
            MM2LayoutKind.CentralRidge => "Central ridge (prototype)",
            MM2LayoutKind.BreakableCover => "Breakable cover (prototype)",
            _ => "Standard terrain"
        };
        /// <summary>
        /// These are the same strings that TryParse accepts.
        /// </summary>
        public static string Token(MM2LayoutKind kind) => kind switch {
            MM2LayoutKind.BreakableCover => "cover",
            MM2LayoutKind.CentralRidge => "ridge",
            _ => "standard"
        };
        public static bool TryParse(string value, out MM2LayoutKind kind)
        {
            // Set first so that kind is Default both for "standard" and for a failed parse.
            kind = MM2LayoutKind.Default;
            // A null value is read as empty, which matches no case. Surrounding spaces and letter
            // case are ignored, so " Ridge " parses as CentralRidge.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "standard": case "default": return true;
                case "ridge": kind = MM2LayoutKind.CentralRidge; return true;
                case "cover": kind = MM2LayoutKind.BreakableCover; return true;
                // An unknown value returns false and leaves kind at Default.
                default: return false;
            }
        }

        /// <summary>
        /// Runs before the first scene loads, so Selected is already set when scene code reads it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ReadFlag()
        {
            // Reset first, so a missing or unknown flag value leaves Default in place of any
            // earlier selection.
            Selected = MM2LayoutKind.Default;
            string[] args = Environment.GetCommandLineArgs();
            // Only the first occurrence of the flag counts. A flag with no argument after it
            // leaves Default.
            int i = Array.IndexOf(args, Flag);
            if (i >= 0 && i + 1 < args.Length && TryParse(args[i + 1], out MM2LayoutKind kind)) Selected = kind;
        }

        /// <summary>
        /// Units are numbered by side: side 0 holds 0 to size-1 and side 1 holds size to 2*size-1.
        /// The front unit is the last one of its side, so size 3 and side 1 give 5.
        /// </summary>
        public static int FrontUnit(int size, int side)
        {
            // Only sizes 1 to 4 and sides 0 or 1 are allowed; anything else throws.
            if (size < 1 || size > 4 || side < 0 || side > 1) throw new ArgumentOutOfRangeException();
            return side * size + size - 1;
        }
        /// <summary>
        /// The rear unit is the first one of its side, so size 3 and side 1 give 3.
        /// </summary>
        public static int RearUnit(int size, int side)
        {
            if (size < 1 || size > 4 || side < 0 || side > 1) throw new ArgumentOutOfRangeException();
            return side * size;
        }
        /// <summary>1 at the ridge centre, 0 at its foot.</summary>
        public static float Bell(float x)
        {
            // This is the distance from Centre measured in ridge half-widths, so x = 28 gives 0.5.
            float distance = Mathf.Abs(x - Centre) / RidgeHalfWidth;
            // A raised cosine gives 1 at distance 0, 0.5 at distance 0.5 and 0 at distance 1 or
            // more, and it is flat at both ends.
            return distance >= 1f ? 0f : 0.5f * (1f + Mathf.Cos(distance * Mathf.PI));
        }
    }

    /// <summary>The selected layout's shape and, for cover, its breakable columns.</summary>
    public sealed class MM2LayoutStructure
    {
        /// <summary>
        /// The 385 samples, 0.125 apart, cover x from 0 to 48.
        /// </summary>
        public const int Samples = 385;
        public const float Step = 0.125f, Epsilon = 0.0005f;
        /// <summary>
        /// These are the indices of the four submesh lists in MeshData.triangles.
        /// </summary>
        public const int SubCrust = 0, SubSoil = 1, SubCrate = 2, SubBand = 3, SubCount = 4;
        /// <summary>
        /// FootSink lowers the bottom edge of the front, back and end faces below the deck.
        /// </summary>
        public const float FrontInset = 0.03f, FootSink = 0.06f;
        /// <summary>
        /// This is the index in DepthRows of the depth-0 row; BuildMesh stores that row's top
        /// heights in laneTop.
        /// </summary>
        public const int LaneRow = 3;
        public readonly MM2LayoutKind Kind;
        /// <summary>
        /// Reset raises this every time, and Carve raises it when cover rows or structure earth
        /// change.
        /// </summary>
        public int Version { get; private set; }
        public int Columns => rows.Length;
        /// <summary>
        /// With four columns per wall, eight columns give two walls and no columns give zero.
        /// </summary>
        public int Walls => rows.Length / 4;
        /// <summary>
        /// earthBase is the earth that Build adds above the ground, and earth is the live copy that
        /// Carve wears down.
        /// </summary>
        private readonly float[] earthBase = new float[Samples], earth = new float[Samples];
        private readonly int[] rowsBase, rows;
        private readonly float[] columnX;
        /// <summary>
        /// column maps each sample to its cover column, or -1 when it has none. columnFirst and
        /// columnLast hold the first and last sample of each column.
        /// </summary>
        private readonly int[] columnFirst, columnLast, column = new int[Samples];
        /// <summary>Depths of the mesh rows, front to back.</summary>
        public static readonly float[] DepthRows = { -1.23f, -0.85f, -0.40f, 0f, 0.40f, 0.80f };

        private MM2LayoutStructure(MM2LayoutKind kind, int columns)
        {
            Kind = kind; rowsBase = new int[columns]; rows = new int[columns]; columnX = new float[columns];
            columnFirst = new int[columns]; columnLast = new int[columns];
            // Every sample starts outside any column; Build assigns the cover samples afterwards.
            for (int i = 0; i < Samples; i++) column[i] = -1;
        }

        public static MM2LayoutStructure Build(MM2LayoutKind kind, float[] ground)
        {
            // The default layout has no structure, so the caller gets null.
            if (kind == MM2LayoutKind.Default) return null;
            // Indices are mirrored as last - i, so the profile must have exactly Samples entries.
            if (ground == null || ground.Length != Samples) throw new ArgumentException("Layout needs the 385-sample approved profile.");
            // Only the cover layout gets columns. The ridge has none, so its walls, rows and row
            // breaking are all empty.
            var structure = new MM2LayoutStructure(kind, kind == MM2LayoutKind.BreakableCover ? 8 : 0);
            int last = Samples - 1;
            float crest = 0f;
            if (kind == MM2LayoutKind.CentralRidge)
            {
                // This is the sample at the ridge's left foot: (24 - 8) / 0.125 = 128. Its mirror
                // is 384 - 128 = 256.
                int quarter = Mathf.RoundToInt((MM2Layout.Centre - MM2Layout.RidgeHalfWidth) / Step);
                // The ridge stands on the higher of its two feet, so both slopes start from the
                // same height.
                crest = Mathf.Max(ground[quarter], ground[last - quarter]);
            }
            for (int i = 0; i < Samples; i++)
            {
                // Taking the higher of each sample and its mirror makes the surface symmetric
                // about the centre and never lower than the ground.
                float natural = Mathf.Max(ground[i], ground[last - i]);
                if (kind == MM2LayoutKind.CentralRidge)
                {
                    float x = i * Step, bell = MM2Layout.Bell(x);
                    // The noise is centred by subtracting 0.5, then scaled by RidgeRelief and by
                    // the bell, so it fades out at the feet. Sampling it by distance from Centre
                    // keeps it symmetric.
                    float relief = MM2Layout.RidgeRelief * (MM2TerrNoise.Value(Mathf.Abs(x - MM2Layout.Centre) * 1.7f, 4.2f, 9031) - 0.5f) * 2f * bell;
                    // The ridge can only raise the surface.
                    if (bell > 0f) natural = Mathf.Max(natural, crest + MM2Layout.RidgeRise * bell + relief);
                }
                // The surface is capped at 12.5.
                float surface = Mathf.Min(natural, 12.5f);
                // Only the height above the ground is stored. Where the ground already stands
                // above the capped surface, the earth is zero.
                structure.earthBase[i] = Mathf.Max(0f, surface - ground[i]);
            }
            if (kind == MM2LayoutKind.BreakableCover)
            {
                // Cover spans samples 102 to 114: (13.5 - 0.75) / 0.125 = 102 and (13.5 + 0.75) /
                // 0.125 = 114.
                int first = Mathf.RoundToInt((MM2Layout.CoverX - MM2Layout.CoverHalfWidth) / Step), lastX = Mathf.RoundToInt((MM2Layout.CoverX + MM2Layout.CoverHalfWidth) / Step);
                // This gives 12 / 4 = 3 samples per column.
                int width = (lastX - first) / MM2Layout.CoverColumnsPerWall;
                // These sentinels let Assign's Min and Max pick up the first real sample.
                for (int c = 0; c < structure.Columns; c++)
                { structure.columnFirst[c] = int.MaxValue; structure.columnLast[c] = -1; }
                for (int i = first; i <= lastX; i++)
                {
                    // Samples 102-104 go to column 0, 105-107 to column 1 and 108-110 to column 2.
                    // Samples 111-114 go to column 3, because (114 - 102) / 3 = 4 is clamped to 3.
                    int sourceColumn = Mathf.Min(MM2Layout.CoverColumnsPerWall - 1, (i - first) / width);
                    // Mirrored samples get columns 7 down to 4. Column 4 mirrors column 3, so wall
                    // 1 is made of columns 4 to 7.
                    int mirroredColumn = (2 * MM2Layout.CoverColumnsPerWall - 1) - sourceColumn;
                    structure.Assign(i, sourceColumn); structure.Assign(last - i, mirroredColumn);
                }
                for (int c = 0; c < structure.Columns; c++)
                {
                    // Every column starts with six rows, which is 3.0 tall.
                    structure.rowsBase[c] = MM2Layout.CoverRows;
                    // The column centre in world x: column 0 spans samples 102 to 104, so its
                    // centre is 103 * 0.125 = 12.875.
                    structure.columnX[c] = 0.5f * (structure.columnFirst[c] + structure.columnLast[c]) * Step;
                }
            }
            // Copies the base values into the live state and raises Version from 0 to 1.
            structure.Reset();
            return structure;
        }
        /// <summary>
        /// Widens the column's sample range so that it includes sample i.
        /// </summary>
        private void Assign(int i, int c) { column[i] = c; columnFirst[c] = Mathf.Min(columnFirst[c], i); columnLast[c] = Mathf.Max(columnLast[c], i); }
        /// <summary>
        /// Restores the earth and rows to their built values; the ground array is not changed.
        /// </summary>
        public void Reset()
        { Array.Copy(earthBase, earth, Samples); Array.Copy(rowsBase, rows, rows.Length); Version++; }
        /// <summary>
        /// Indices outside the profile are clamped to its ends.
        /// </summary>
        public int ColumnOf(int i) => column[Mathf.Clamp(i, 0, Samples - 1)];
        public int Rows(int c) => rows[c]; public int BaseRows(int c) => rowsBase[c];
        public float ColumnX(int c) => columnX[c];
        public int WallOf(int c) => c / MM2Layout.CoverColumnsPerWall;
        public float Earth(int i) => earth[i]; public float BaseEarth(int i) => earthBase[i];
        /// <summary>
        /// The height of the cover at this sample: six rows give 6 * 0.5 = 3.0.
        /// </summary>
        public float Block(int i) { int c = column[i]; return c < 0 ? 0f : rows[c] * MM2Layout.CoverBlock; }
        /// <summary>
        /// Gives the total height of the structure above the ground at this sample.
        /// </summary>
        public float Thickness(int i) => earth[i] + Block(i);
        public float BaseThickness(int i) { int c = column[i]; return earthBase[i] + (c < 0 ? 0f : rowsBase[c] * MM2Layout.CoverBlock); }
        /// <summary>
        /// Interpolates between the two samples around x. The index is capped at Samples - 2 so
        /// that i + 1 stays in range.
        /// </summary>
        public float At(float x)
        { float p = Mathf.Clamp(x, 0f, MM2Terrain.Width) / Step; int i = Mathf.Min(Mathf.FloorToInt(p), Samples - 2); return Mathf.Lerp(Thickness(i), Thickness(i + 1), p - i); }
        public float BaseAt(float x)
        { float p = Mathf.Clamp(x, 0f, MM2Terrain.Width) / Step; int i = Mathf.Min(Mathf.FloorToInt(p), Samples - 2); return Mathf.Lerp(BaseThickness(i), BaseThickness(i + 1), p - i); }
        /// <summary>
        /// A wall runs from the first sample of its first column to the last sample of its last
        /// column. WallLeft and WallRight order the two ends with Min and Max.
        /// </summary>
        public float WallMinX(int wall) => columnFirst[wall * MM2Layout.CoverColumnsPerWall] * Step;
        public float WallMaxX(int wall) => columnLast[wall * MM2Layout.CoverColumnsPerWall + MM2Layout.CoverColumnsPerWall - 1] * Step;
        public float WallLeft(int wall) => Mathf.Min(WallMinX(wall), WallMaxX(wall));
        public float WallRight(int wall) => Mathf.Max(WallMinX(wall), WallMaxX(wall));
        /// <summary>
        /// Counts the rows left in the wall's four columns; zero means every column of the wall is
        /// broken.
        /// </summary>
        public int WallRows(int wall)
        {
            int sum = 0;
            for (int c = wall * MM2Layout.CoverColumnsPerWall; c < (wall + 1) * MM2Layout.CoverColumnsPerWall; c++) sum += rows[c];
            return sum;
        }
        /// <summary>
        /// Only cover walls can be breached.
        /// </summary>
        public bool Breached(int wall) => Kind == MM2LayoutKind.BreakableCover && WallRows(wall) == 0;
        /// <summary>
        /// Returns true within CoverSpawnMargin of either wall's span. It returns false when there
        /// are no walls.
        /// </summary>
        public bool NearCover(float x)
        { for (int w = 0; w < Walls; w++) if (x > WallLeft(w) - MM2Layout.CoverSpawnMargin && x < WallRight(w) + MM2Layout.CoverSpawnMargin) return true; return false; }

        /// <summary>Breaks cover rows the crater reaches, then removes structure earth and ground
        /// beneath. Only the given instance and ground array are changed.</summary>
        public static MM2CarveResult Carve(float[] ground, MM2LayoutStructure s, Vector3 point, float radius, float depth,
                                           out int lo, out int hi, out bool structureChanged, out bool groundChanged)
        {
            var result = new MM2CarveResult { point = point, radius = radius, requestedDepth = depth };
            // lo = int.MaxValue and hi = -1 mean that no sample changed.
            lo = int.MaxValue; hi = -1; structureChanged = groundChanged = false;
            // A non-positive radius or depth, or a ground array of the wrong size, changes
            // nothing.
            if (radius <= 0f || depth <= 0f || ground == null || ground.Length != Samples) return result;
            // These are the samples under the crater circle, clamped to the profile.
            int first = Mathf.Max(0, Mathf.FloorToInt((point.x - radius) / Step));
            int last = Mathf.Min(Samples - 1, Mathf.CeilToInt((point.x + radius) / Step));
            int columns = s == null ? 0 : s.Columns;
            // For cover only, keep the ground and the full top height from before the carve. The
            // relaxation and the recount below need both.
            float[] original = s != null && s.Kind == MM2LayoutKind.BreakableCover ? (float[])ground.Clone() : null;
            float[] originalStructure = null;
            if (original != null) { originalStructure = new float[Samples]; for (int i = 0; i < Samples; i++) originalStructure[i] = ground[i] + s.Thickness(i); }
            // Keep the rows from before the carve, so the sample loop knows how much rock each
            // column had.
            int[] originalRows = columns > 0 ? (int[])s.rows.Clone() : null;

            // Break only the columns the crater reaches. The loop below then removes
            // earth and ground by the depth the broken rows have not consumed.
            for (int c = 0; c < columns; c++)
            {
                if (s.rows[c] == 0) continue;
                // A column whose centre lies outside the radius stays untouched, even if part of
                // its span is inside.
                float fraction = (s.columnX[c] - point.x) / radius; if (fraction * fraction >= 1f) continue;
                // The crater is a parabola: full depth at the centre and zero at the rim.
                float requested = depth * (1f - fraction * fraction);
                float rockHeight = s.rows[c] * MM2Layout.CoverBlock;
                // Rows left after cutting the requested height, rounded up so a partly hit row
                // stays. Six rows (3.0) hit by 1.2 leave ceil(3.6) = 4. The 0.0001 stops float
                // error at exact multiples from keeping an extra row.
                int remaining = Mathf.Max(0, Mathf.CeilToInt((rockHeight - requested) / MM2Layout.CoverBlock - 0.0001f));
                // The hit is too shallow to break even one row.
                if (remaining >= s.rows[c]) continue;
                s.rows[c] = remaining; structureChanged = true;
                // The range grows to cover the whole column, so every one of its samples is cut
                // again below.
                first = Mathf.Min(first, s.columnFirst[c]); last = Mathf.Max(last, s.columnLast[c]);
            }

            for (int i = first; i <= last; i++)
            {
                // Column index, or -1 outside any column.
                int col = s == null ? -1 : s.column[i];
                // rock is the column's height before this carve, and remainingRock is its height
                // after.
                float rock = col < 0 ? 0f : originalRows[col] * MM2Layout.CoverBlock;
                float remainingRock = col < 0 ? 0f : s.rows[col] * MM2Layout.CoverBlock;
                float stale = s == null ? 0f : s.earth[i], oldGround = ground[i];
                float fraction = (i * Step - point.x) / radius;
                // For bare ground, cut the parabola directly. Ground never goes below -4.5 and is
                // never raised.
                if (rock <= 0f && stale <= 0f)
                {
                    if (fraction * fraction < 1f)
                        ground[i] = Mathf.Min(ground[i], Mathf.Max(-4.5f, ground[i] - depth * (1f - fraction * fraction)));
                }
                else
                {
                    // A sample outside the radius requests nothing, even when its column was
                    // broken.
                    float requested = fraction * fraction >= 1f ? 0f : depth * (1f - fraction * fraction);
                    // Any rock that is left shields everything beneath it. Once the column is
                    // gone, the rock's former height is used up first: depth 4.0 at a six-row
                    // column leaves 4.0 - 3.0 = 1.0 for earth and ground.
                    if (col >= 0) requested = remainingRock > 0f ? 0f : Mathf.Max(0f, requested - rock);
                    // Structure earth is removed before the ground beneath it.
                    if (requested > 0f && s.earth[i] > 0f) { float e = Mathf.Min(s.earth[i], requested); s.earth[i] -= e; requested -= e; structureChanged = true; }
                    if (requested > 0f) ground[i] = Mathf.Min(ground[i], Mathf.Max(-4.5f, ground[i] - requested));
                }
                if (ground[i] != oldGround) groundChanged = true;

                // This is the height lost at this sample, counting broken rock, worn earth and
                // lowered ground together.
                float removed = rock - remainingRock + (stale - (s == null ? 0f : s.earth[i])) + (oldGround - ground[i]);
                if (removed > 0f)
                {
                    result.maxRemoval = Mathf.Max(result.maxRemoval, removed);
                    result.removedArea += removed * Step; result.changedSamples++;
                    // The relaxation below only raises samples that this call lowered, so it stays
                    // inside lo and hi.
                    lo = Mathf.Min(lo, i); hi = Mathf.Max(hi, i);
                }
            }
            if (original != null)
            {
                // Relax the crater until no sample lies more than three steps below its higher
                // neighbour, never raising ground above where it started.
                for (int pass = 0; pass < Samples; pass++)
                {
                    bool changed = false;
                    for (int i = 1; i < Samples - 1; i++)
                    {
                        if (ground[i] >= original[i]) continue;
                        float neighbour = Mathf.Max(ground[i - 1], ground[i + 1]);
                        // Raise the sample to no more than 0.375 (3 * 0.125) below its higher
                        // neighbour, but never above its ground from before the carve.
                        float hole = Mathf.Min(original[i], Mathf.Max(ground[i], neighbour - 3f * Step));
                        if (hole > ground[i]) { ground[i] = hole; changed = true; }
                    }
                    // The loop stops at the first pass that changes nothing, or after Samples
                    // passes.
                    if (!changed) break;
                }
                // The statistics are counted again over the whole profile, because the relaxation
                // has undone part of the cut.
                result.maxRemoval = result.removedArea = 0f; result.changedSamples = 0; groundChanged = false;
                for (int i = 0; i < Samples; i++)
                {
                    groundChanged |= ground[i] != original[i];
                    // This is the drop in top height: the ground plus structure from before the
                    // carve, minus the same values now.
                    float removed = originalStructure[i] - ground[i] - s.Thickness(i);
                    if (removed <= 0f) continue;
                    result.maxRemoval = Mathf.Max(result.maxRemoval, removed);
                    result.removedArea += removed * Step; result.changedSamples++;
                }
            }
            // Version rises when the structure changes; a change to the ground alone leaves it as
            // it is.
            if (s != null && structureChanged) s.Version++;
            return result;
        }

        /// <summary>
        /// A sample is drawn once its structure is thicker than Epsilon.
        /// </summary>
        private bool Drawn(int i) => Thickness(i) > Epsilon;
        private int TopMaterial(int i, int j)
        {
            // Crate when either end lies over a column that still has rows. Otherwise soil when
            // either end's earth sits more than 0.02 below its built height, and crust in the
            // other cases.
            if (column[i] >= 0 && rows[column[i]] > 0 || column[j] >= 0 && rows[column[j]] > 0) return 2;
            return earth[i] < earthBase[i] - 0.02f || earth[j] < earthBase[j] - 0.02f ? 1 : 0; // crater : natural
        }

        /// <summary>Vertices, uvs and per-submesh triangles of the structure mesh.</summary>
        public sealed class MeshData
        {
            public readonly List<Vector3> vertices = new List<Vector3>(4096);
            public readonly List<Vector2> uvs = new List<Vector2>(4096);
            /// <summary>Submeshes: 0 crust, 1 soil, 2 crate, 3 band.</summary>
            public readonly List<int>[] triangles = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            /// <summary>Top of the lane row, per sample.</summary>
            public readonly float[] laneTop = new float[Samples];

            public void Clear()
            {
                vertices.Clear(); uvs.Clear(); foreach (var t in triangles) t.Clear();
                // NaN marks samples that no drawn segment touches after a rebuild.
                for (int i = 0; i < Samples; i++) laneTop[i] = float.NaN;
            }
            public int Triangles { get { int n = 0; foreach (var t in triangles) n += t.Count / 3; return n; } }
            /// <summary>
            /// Adds one vertex with its uv and returns its index for Quad.
            /// </summary>
            public int V(Vector3 p, Vector2 uv) { vertices.Add(p); uvs.Add(uv); return vertices.Count - 1; }
            public void Quad(int sub, int a, int b, int c, int d)
            { var t = triangles[sub]; t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d); }
        }

        /// <summary>Top surface over all depth rows, a front face (earth plus cover rows),
        /// a back face, and end caps at both edges of the world.</summary>
        public void BuildMesh(Func<float, float, float> deck, MeshData m)
        {
            // The whole mesh is rebuilt on every call.
            m.Clear();
            int rowCount = DepthRows.Length;
            for (int i = 0; i < Samples - 1; i++)
            {
                // A segment is skipped only when neither end is drawn, so a segment with one drawn
                // end still gets a sloped edge.
                if (!Drawn(i) && !Drawn(i + 1)) continue;
                float xa = i * Step, xb = (i + 1) * Step, ba = Thickness(i), bb = Thickness(i + 1);
                int nearStart = m.vertices.Count;
                for (int row = 0; row < rowCount; row++)
                {
                    float z = DepthRows[row];
                    // The top vertex sits at the deck height for this x and depth plus the
                    // structure thickness. The uvs map world x and z through SoilTextureSpan.
                    m.V(new Vector3(xa, deck(xa, z) + ba, z), new Vector2(xa / MM2Terrain.SoilTextureSpan, z / MM2Terrain.SoilTextureSpan));
                }
                int farStart = m.vertices.Count;
                for (int row = 0; row < rowCount; row++)
                {
                    float z = DepthRows[row];
                    m.V(new Vector3(xb, deck(xb, z) + bb, z), new Vector2(xb / MM2Terrain.SoilTextureSpan, z / MM2Terrain.SoilTextureSpan));
                }
                // Neighbouring segments share a sample and write the same height to it, because x
                // and thickness match.
                m.laneTop[i] = m.vertices[nearStart + LaneRow].y;
                m.laneTop[i + 1] = m.vertices[farStart + LaneRow].y;
                // A slope steeper than 3 counts as a wall face: a drop of 0.5 between samples
                // gives 0.5 / 0.125 = 4.
                bool inWall = Mathf.Abs(ba - bb) / Step > 3f;
                int topMaterial = TopMaterial(i, i + 1);
                // A steep face shows soil in place of crust or crater, unless rock is present.
                if (inWall && topMaterial != SubCrate) topMaterial = SubSoil;
                for (int row = 0; row < rowCount - 1; row++)
                    m.Quad(topMaterial, nearStart + row, nearStart + row + 1, farStart + row + 1, farStart + row);

                float front = DepthRows[0];
                // The bottom edge comes from the deck at MM2Terrain.FrontZ, sunk by FootSink; the
                // top edges use depth DepthRows[0].
                float footA = deck(xa, MM2Terrain.FrontZ) - FootSink, footB = deck(xb, MM2Terrain.FrontZ) - FootSink;
                // This is the top of the earth under any cover, taken at the front row.
                float earthA = deck(xa, front) + earth[i], earthB = deck(xb, front) + earth[i + 1];
                // When the whole segment lies in one column that still has rows, draw a soil face
                // up to the earth and then one face for each cover row stacked above it.
                if (column[i] >= 0 && column[i] == column[i + 1] && rows[column[i]] > 0)
                {
                    FrontQuad(m, SubSoil, xa, xb, footA, footB, earthA, earthB, front);
                    for (int c = column[i], wallRow = 0; wallRow < rows[c]; wallRow++)
                    {
                        // Row k spans from earth + 0.5k to earth + 0.5(k + 1).
                        float lowA = earthA + wallRow * MM2Layout.CoverBlock, lowB = earthB + wallRow * MM2Layout.CoverBlock;
                        // A hash of column and row picks crate or band, so each row keeps the same
                        // material on every rebuild.
                        int rockSub = MM2TerrNoise.Hash(c, wallRow, 4441) > .38f ? SubCrate : SubBand;
                        // A small z offset from a second hash, scaled by 0.02, is applied to each
                        // row.
                        float twist = (MM2TerrNoise.Hash(c, wallRow, 4447) - .5f) * .02f;
                        FrontQuad(m, rockSub, xa, xb, lowA, lowB, lowA + MM2Layout.CoverBlock, lowB + MM2Layout.CoverBlock, front + twist);
                    }
                }
                else
                {
                    // A segment at a column edge or outside any column gets a single face. It
                    // shows crate when either end has rock.
                    bool rock = column[i] >= 0 && rows[column[i]] > 0 || column[i + 1] >= 0 && rows[column[i + 1]] > 0;
                    FrontQuad(m, rock ? SubCrate : SubSoil, xa, xb, footA, footB, deck(xa, front) + ba, deck(xb, front) + bb, front);
                }

                float back = DepthRows[rowCount - 1];
                // The back face at the deepest row runs from the sunk deck up to the top
                // thickness.
                int a = m.V(new Vector3(xa, deck(xa, back) - FootSink, back), new Vector2(xa / MM2Terrain.SoilTextureSpan, 0f));
                int b = m.V(new Vector3(xb, deck(xb, back) - FootSink, back), new Vector2(xb / MM2Terrain.SoilTextureSpan, 0f));
                int cc = m.V(new Vector3(xb, deck(xb, back) + bb, back), new Vector2(xb / MM2Terrain.SoilTextureSpan, bb / MM2Terrain.SoilTextureSpan));
                int d = m.V(new Vector3(xa, deck(xa, back) + ba, back), new Vector2(xa / MM2Terrain.SoilTextureSpan, ba / MM2Terrain.SoilTextureSpan));
                m.Quad(SubSoil, a, b, cc, d);
            }
            // End caps at the first and last sample close each side between the front row and
            // depth 0.80.
            for (int side = 0; side < 2; side++)
            {
                int i = side == 0 ? 0 : Samples - 1;
                if (!Drawn(i)) continue;
                float x = i * Step, b = Thickness(i);
                int ea = m.V(new Vector3(x, deck(x, DepthRows[0]) - FootSink, DepthRows[0]), Vector2.zero);
                int eb = m.V(new Vector3(x, deck(x, DepthRows[0]) + b, DepthRows[0]), new Vector2(0f, b / MM2Terrain.SoilTextureSpan));
                int ec = m.V(new Vector3(x, deck(x, .80f) + b, .80f), new Vector2(1f, b / MM2Terrain.SoilTextureSpan));
                int ed = m.V(new Vector3(x, deck(x, .80f) - FootSink, .80f), new Vector2(1f, 0f));
                // The corner order is reversed on the left end, so the two caps wind in opposite
                // directions.
                if (side == 0) m.Quad(SubSoil, ea, ed, ec, eb);
                else m.Quad(SubSoil, ea, eb, ec, ed);
            }
        }

        /// <summary>A vertical face at depth z between a bottom and a top edge; skipped when it has no height.</summary>
        private static void FrontQuad(MeshData m, int sub, float xa, float xb, float ba, float bb, float ta, float tb, float z)
        {
            // Skip the face when it has no height at either end.
            if (ta - ba <= Epsilon && tb - bb <= Epsilon) return;
            // Soil uses SoilTextureSpan, while rock repeats every 0.75 across and 0.5 up, so each
            // 0.5-tall cover row spans one texture height.
            float ux = sub == 1 ? MM2Terrain.SoilTextureSpan : .75f, uy = sub == 1 ? MM2Terrain.SoilTextureSpan : .5f;
            int a = m.V(new Vector3(xa, ba, z), new Vector2(xa / ux, ba / uy));
            int b = m.V(new Vector3(xa, ta, z), new Vector2(xa / ux, ta / uy));
            int c = m.V(new Vector3(xb, tb, z), new Vector2(xb / ux, tb / uy));
            int d = m.V(new Vector3(xb, bb, z), new Vector2(xb / ux, bb / uy));
            m.Quad(sub, a, b, c, d);
        }
    }
}
