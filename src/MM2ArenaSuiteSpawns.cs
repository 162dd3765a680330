/*
 * Turns registered spawn anchors for a 1v1 or 2v2 suite cell into spawns placed on a floor, and
 * throws on any anchor that is missing, unsupported or overlapping. Floor places a point on the
 * nearest supported floor within half a cell. VisualOccupancy merges two lists of cell indexes
 * into one grid mask. VisualObstacles reads that mask together with the model's solid cells and
 * counts the cells that fall inside a character's visual envelope, which InVisualEnvelope and
 * BarrelDistance define as a stand column plus the launcher barrel's sweep.
 */
using System;
using System.Collections.Generic;

namespace Moonmail2 {
    public static class MM2ArenaSuiteSpawns {
        /// <summary>
        /// Added to two body half-widths to give the smallest horizontal distance allowed between
        /// two spawns that are near the same height.
        /// </summary>
        public const float TeammateGap = 0.3f;
        public struct Anchor {
            public int Side, Slot;
            public float X, Y;
        }
        /// <summary>
        /// Goes side by side, then slot by slot, and uses the first anchor that matches, so later
        /// duplicates are ignored. Unit id is side*teamSize+slot: in a 2v2, side 1 slot 0 is unit
        /// 2. The result has 2*teamSize entries indexed by unit id.
        /// </summary>
        public static MM2LayeredSpawn[] Resolve(MM2LayeredTerrain model, IList<Anchor> anchors, int teamSize, string label) {
            if (model == null || anchors == null) throw new ArgumentNullException(model == null ? "model" : "anchors");
            if (teamSize < 1 || teamSize > 2) throw new ArgumentOutOfRangeException("teamSize", "Suite cells support 1v1 or 2v2");
            MM2LayeredSpawn[] r = new MM2LayeredSpawn[teamSize * 2];
            bool[] done = new bool[r.Length];
            for (int side = 0; side < 2; side++) for (int slot = 0; slot < teamSize; slot++) {
                int found = -1;
                for (int i = 0; i < anchors.Count; i++) if (anchors[i].Side == side && anchors[i].Slot == slot) { found = i; break; }
                if (found < 0) throw new InvalidOperationException("Suite cell " + label + " has no registered spawn side " + side + " slot " + slot + " for " + teamSize + "v" + teamSize);
                Anchor a = anchors[found]; float floor; string why;
                if (!Floor(model, a.X, a.Y, out floor, out why)) throw new InvalidOperationException("Unsafe registered spawn " + label + " side " + side + " slot " + slot + ": " + why);
                int unit = side * teamSize + slot;
                // Only units already placed are checked. Two spawns clash when they are close both
                // horizontally and vertically, so spawns on floors at least Clearance apart may
                // share an X.
                for (int i = 0; i < r.Length; i++) if (done[i] && Math.Abs(a.X - r[i].X) < 2f * MM2LayeredBody.HalfWidth + TeammateGap && Math.Abs(floor - r[i].Y) < MM2LayeredBody.Clearance) throw new InvalidOperationException("Overlapping registered spawns " + label + " unit " + unit + "/" + r[i].UnitId);
                // FloorId is the floor's row counted from BottomY, rounded: with BottomY 0 and
                // CellSize 2, floor 6 gives 3.
                r[unit] = new MM2LayeredSpawn { UnitId = unit, Side = side, Slot = slot, X = a.X, Y = floor, FloorId = (int)Math.Round((floor - model.BottomY) / model.CellSize) };
                done[unit] = true;
            }
            return r;
        }
        /// <summary>
        /// Returns the floor from model.Floors at x that is nearest to y, within half a cell. With
        /// CellSize 1 and y 3.2, floors 3 and 5 give 3, because 5 lies outside the 0.5001
        /// tolerance. x must be finite and at least 1 unit inside the world edges. On failure,
        /// floor keeps y and why holds the reason.
        /// </summary>
        public static bool Floor(MM2LayeredTerrain model, float x, float y, out float floor, out string why) {
            floor = y; why = "";
            if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || x < 1f || x > model.WorldWidth - 1f) { why = "x outside walk limits " + x; return false; }
            float best = float.PositiveInfinity; float tol = model.CellSize * 0.5f + 0.0001f;
            foreach (float f in model.Floors(x, MM2LayeredBody.HalfWidth, MM2LayeredBody.Clearance))
                if (Math.Abs(f - y) <= tol && Math.Abs(f - y) < Math.Abs(best - y)) best = f;
            if (float.IsInfinity(best)) { why = "no full-footprint supported floor with body clearance at x=" + x + " y=" + y; return false; }
            floor = best; return true;
        }
        /// <summary>
        /// Builds a columns*rows mask. Null lists are skipped, out-of-range indexes are ignored and
        /// duplicates do no harm.
        /// </summary>
        public static bool[] VisualOccupancy(int columns, int rows, int[] cells, int[] visualCells) {
            bool[] r = new bool[columns * rows];
            if (cells != null) foreach (int i in cells) if (i >= 0 && i < r.Length) r[i] = true;
            if (visualCells != null) foreach (int i in visualCells) if (i >= 0 && i < r.Length) r[i] = true;
            return r;
        }
        // In-cell visual blocker: the per-character stand column [−1.65,+2.45] × [0.45,3.25]
        // with the lip rule, plus the launcher barrel.
        public const float VisualForward = 2.45f, VisualBack = 1.65f, VisualTop = 3.25f;
        /// <summary>
        /// Past this forward distance only the barrel can block.
        /// </summary>
        public const float VisualBodyFront = 1.2f;
        /// <summary>
        /// Points lower than this above the feet are never inside the envelope.
        /// </summary>
        public const float VisualFootBand = 0.45f;
        /// <summary>
        /// Height limit of the lip rule in VisualObstacles: visual-only cells stacked up from the
        /// foot row are skipped while they stay under this height.
        /// </summary>
        public const float VisualLipMax = 1.6f;
        public const float LauncherPivotX = 1f, LauncherPivotY = 1.1f, LauncherReach = 1.285f, LauncherRadius = 0.17f;
        /// <summary>
        /// Aim limits in degrees, measured from the forward axis.
        /// </summary>
        public const float AimMin = 10f, AimMax = 80f;
        // Distance from a point to the barrel's sweep: the sector of radius LauncherReach
        // between AimMin and AimMax around the pivot.
        static double BarrelDistance(double dx, double dy) {
            // Inside the aim wedge, the result is how far the point lies past the reach, or 0 when
            // it is nearer. Outside the wedge, it is the distance to the nearer edge ray, clamped
            // to [0, reach]. For (1, 0), which is at 0°, the 10° ray gives about 0.174, just over
            // LauncherRadius.
            double len = Math.Sqrt(dx * dx + dy * dy);
            double deg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            if (deg >= AimMin && deg <= AimMax) return Math.Max(0, len - LauncherReach);
            double best = double.MaxValue;
            double[] endpoints = { AimMin, AimMax };
            foreach (double a in endpoints) {
                double cos = Math.Cos(a * Math.PI / 180.0), sin = Math.Sin(a * Math.PI / 180.0);
                double t = Math.Max(0, Math.Min(LauncherReach, dx * cos + dy * sin));
                double px = dx - t * cos, py = dy - t * sin;
                best = Math.Min(best, Math.Sqrt(px * px + py * py));
            }
            return best;
        }
        /// <summary>
        /// Takes local coordinates, with lx positive forward and ly measured up from the feet. The
        /// body column is checked first. The barrel is checked only when forward reaches past the
        /// body front, and never past forward itself.
        /// </summary>
        public static bool InVisualEnvelope(float lx, float ly, float forward = VisualForward, float back = VisualBack) {
            if (ly < VisualFootBand || ly > VisualTop) return false;
            if (lx >= -back && lx <= Math.Min(VisualBodyFront, forward)) return true;
            if (lx > forward || forward <= VisualBodyFront) return false;
            return BarrelDistance(lx - LauncherPivotX, ly - LauncherPivotY) <= LauncherRadius;
        }
        public static int VisualObstacles(MM2LayeredTerrain model, bool[] visual, float x, float y, int side,
                                          float forward = VisualForward, float back = VisualBack, List<int> cellsOut = null, float scale = 1f) {
            if (model == null) throw new ArgumentNullException("model");
            // Side 1 faces the other way, so dir mirrors the forward axis.
            int dir = side == 0 ? 1 : -1; int cols = model.Columns, rows = model.Rows; float cell = model.CellSize, bottom = model.BottomY;
            // The forward edge of the scan window always uses VisualForward, whatever the forward
            // argument is.
            float l = dir > 0 ? x - back * scale : x - VisualForward * scale, r = dir > 0 ? x + VisualForward * scale : x + back * scale;
            // The small epsilon stops a window edge that lies exactly on a cell boundary from
            // pulling in the next column. Column 0 starts at world x 0.
            int c0 = Math.Max(0, (int)Math.Floor((l + 0.0001f) / cell)), c1 = Math.Min(cols - 1, (int)Math.Floor((r - 0.0001f) / cell));
            int r0 = Math.Max(0, (int)Math.Floor((y + 0.0001f - bottom) / cell)), r1 = Math.Min(rows - 1, (int)Math.Floor((y + VisualTop * scale - 0.0001f - bottom) / cell));
            int count = 0;
            for (int c = c0; c <= c1; c++) {
                // Lip rule. Starting at the foot row, visual-only cells are passed over upward
                // until the skipped height reaches VisualLipMax*scale, so decor the character
                // stands over is not counted. A solid cell stops the skip. visual must hold
                // cols*rows entries.
                int fb = r0; while (fb <= r1 && visual != null && visual[c + cols * fb] && !model.Occupied(c, fb) && (fb - r0) * cell < VisualLipMax * scale) fb++;
                for (int rr = r0; rr <= r1; rr++) {
                    if (!(model.Occupied(c, rr) || rr >= fb && visual != null && visual[c + cols * rr])) continue;
                    // Clamps the anchor (x, pivot height) into the cell to get the cell's nearest
                    // point, which then stands in for the whole cell.
                    float nx = Math.Min(Math.Max(x, c * cell), (c + 1) * cell), ny = Math.Min(Math.Max(y + LauncherPivotY * scale, bottom + rr * cell), bottom + (rr + 1) * cell);
                    // Moves to the local frame: mirrored by dir and divided by scale.
                    if (!InVisualEnvelope((nx - x) * dir / scale, (ny - y) / scale, forward, back)) continue;
                    // cellsOut is appended to and never cleared.
                    count++; if (cellsOut != null) cellsOut.Add(c + cols * rr);
                }
            }
            return count;
        }
    }
}
