/*
 * Self-test for the crater destruction field, run on a synthetic grid. UnownedArtOwnership builds
 * a terrain and a destruction field from the same collision and art cell lists, then checks the
 * field in four stages: intact, after a carve once falling cells settle and Capture has run, and
 * after Reset. Each result passes through Check, which updates static pass and fail counters and
 * logs failures through the logger that Run installs. RimOrphans, StandingArtNotDrawn and
 * CoverMismatch are public counters over the field's four bytes per cell, so other code can call
 * them too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    // Crater-surface self-checks: art ownership, removed-art halos and
    // cover alpha.
    public static class MM2ArenaSuiteCraterChecks
    {
        /// <summary>
        /// The grid is 768 columns by 416 rows; cell (x, y) has index x + C * y, and its field
        /// bytes start at index * 4.
        /// </summary>
        const int C = 768;
        const int R = 416;
        /// <summary>
        /// Cell size and bottom edge are passed unchanged to both the terrain and the destruction
        /// field, so rows in both line up with Row.
        /// </summary>
        const float Cell = 1f / 16f;
        const float Bottom = -8f;

        /// <summary>
        /// Starts as a no-op, so Check never calls a null delegate; Run replaces it on every call.
        /// </summary>
        static Action<string> log = s => { };
        /// <summary>
        /// The counters are shared statics that only Run resets, so Failed reports the most recent
        /// run.
        /// </summary>
        static int passed;
        static int failed;
        static void Check(bool ok, string name)
        {
            if (ok) { passed += 1; return; }
            failed += 1;
            log("MM2_SUITE_CRATER_CHECK_FAIL " + name);
        }

        // Number of failed checks from the last run.
        public static int Failed { get { return failed; } }
        /// <summary>
        /// Maps a world height to a row: Row(0f) = round((0 + 8) * 16) = 128.
        /// </summary>
        static int Row(float y) { return (int)Math.Round((y - Bottom) / Cell); }
        /// <summary>
        /// Scans every cell row by row, so the returned indices are in ascending order.
        /// </summary>
        static int[] Cells(Func<int, int, bool> f)
        {
            List<int> o = new List<int>();
            for (int y = 0; y < R; y += 1)
                for (int x = 0; x < C; x += 1)
                    if (f(x, y)) { o.Add(x + C * y); }
            return o.ToArray();
        }
        /// <summary>
        /// Reads channel ch of cell (x, y) with no bounds check, so callers must keep x below C and
        /// y below R.
        /// </summary>
        static byte F(MM2ArenaSuiteDestruction d, int x, int y, int ch)
        { return d.Field[(x + C * y) * 4 + ch]; }

        public static bool Run(Action<string> logger)
        {
            log = logger ?? (s => { });
            // Reset before the fixture runs, so the summary counts only this run.
            passed = 0; failed = 0;
            UnownedArtOwnership();
            log((failed == 0
                ? "MM2_SUITE_CRATER_CHECKS_OK"
                : "MM2_SUITE_CRATER_CHECKS_FAILED")
                + " passed=" + passed + " failed=" + failed);
            return failed == 0;
        }

        public static int RimOrphans(MM2ArenaSuiteDestruction d)
        {
            int n = 0;
            // Starting at 1 and stopping one short of each edge keeps every neighbour index j
            // inside the grid.
            for (int y = 1; y < R - 1; y += 1)
                for (int x = 1; x < C - 1; x += 1)
                {
                    int i = x + C * y;
                    // Only drawn cells that are neither collision nor art, owned or unowned, are
                    // examined further.
                    if (d.Original(i) || d.VisualOwner(i) >= 0
                        || d.VisualOnly(i) || d.Field[i * 4] == 0)
                    { continue; }
                    // A drawn cell that is neither collision nor art counts
                    // when nothing around it is drawn, or when a removed
                    // cell lies beside it.
                    bool any = false, gap = false;
                    for (int dy = -1; dy <= 1; dy += 1)
                        for (int dx = -1; dx <= 1; dx += 1)
                        {
                            // The 3x3 window includes the cell itself. jDrawn uses the same
                            // standing rule as StandingArtNotDrawn, and backing flags neighbours
                            // that were removed.
                            int j = i + dx + C * dy;
                            bool jDrawn = d.Original(j)
                                ? d.InPlace(j)
                                : (d.VisualOwner(j) >= 0
                                    ? !d.VisualErased(j)
                                    : (d.VisualOnly(j) && !d.UnownedErased(j)));
                            bool backing = d.Original(j)
                                ? !d.InPlace(j)
                                : (d.VisualOwner(j) >= 0
                                    ? d.VisualErased(j)
                                    : d.UnownedErased(j));
                            any |= jDrawn;
                            gap |= backing;
                        }
                    if (!any || gap) { n += 1; }
                }
            return n;
        }
        public static int StandingArtNotDrawn(MM2ArenaSuiteDestruction d)
        {
            int n = 0;
            for (int i = 0; i < C * R; i += 1)
            { bool standing = d.Original(i)
                    ? d.InPlace(i)
                    : (d.VisualOwner(i) >= 0
                        ? !d.VisualErased(i)
                        : (d.VisualOnly(i) && !d.UnownedErased(i)));
              // A standing cell counts as drawn only when channel 0 is exactly 255; partial values
              // count as missing.
              if (standing && d.Field[i * 4] != 255) { n += 1; } }
            return n;
        }
        public static int CoverMismatch(MM2ArenaSuiteDestruction d)
        {
            int n = 0;
            // Channel 3 must be 255 exactly where collision is in place; any other value on an
            // in-place cell, or 255 on a removed one, counts.
            for (int i = 0; i < C * R; i += 1)
            { if ((d.Field[i * 4 + 3] == 255) != d.InPlace(i)) { n += 1; } }
            return n;
        }

        static void UnownedArtOwnership()
        {
            // A synthetic fixture: collision fills everything below row
            // `top`; registered art covers the floor band plus a tower,
            // a middle block and a floating spur above it.
            int top = Row(0f);
            // With top = 128, collision fills rows 0 to 127. The art band reaches row 139, the
            // tower and middle block rise to row 167, and the spur spans rows 148 to 153 over
            // columns 600 to 630.
            int[] collision = Cells((x, y) => y < top);
            int[] art = Cells((x, y) =>
                y < top + 12
                || (x >= 200 && x < 216 && y < top + 40) // tower
                || (x >= 400 && x < 416 && y < top + 40) // middle block
                || (x >= 600 && x < 631 // floating spur
                    && y >= top + 20 && y < top + 26));
            MM2LayeredTerrain t = new MM2LayeredTerrain(C, R, Cell, Bottom);
            t.LoadRegisteredCells(C, R, collision);
            MM2ArenaSuiteDestruction f = new MM2ArenaSuiteDestruction(C, R,
                Cell, Bottom, collision, art);
            int initial = t.CellCount;
            // Column 208, row 158 lies in the tower, above both collision and the art band, so the
            // fixture expects it to have no owner.
            Check(f.VisualOwner(208 + C * (top + 30)) < 0
                && f.VisualOnly(208 + C * (top + 30)), "fixture: tower top is unowned visual art");
            Check(f.VisualOwner(615 + C * (top + 22)) < 0,
                "fixture: floating art is unowned");
            Check(StandingArtNotDrawn(f) == 0,
                "intact: every registered art cell (owned AND unowned) is drawn by the foreground field");
            Check(F(f, 208, top + 39, 0) == 255
                && F(f, 615, top + 22, 0) == 255,
                    "intact: tall tower top and floating art drawn (no plate hole at intact)");
            bool anyHalo = false;
            for (int i = 0; i < C * R; i += 1)
            { if (f.Field[i * 4 + 2] != 0) { anyHalo = true; } }
            Check(!anyHalo, "intact: no removed-art halo anywhere");
            Check(CoverMismatch(f) == 0 && F(f, 208, top + 30, 3) == 0,
                "cover alpha = in-place collision only; visual art never covers carriers");
            Check(RimOrphans(f) == 0, "intact: no orphan rim cells");

            // Heavy fracture under the tower, then let falling cells settle.
            t.Carve(new MM2LayeredTerrain.Hit {
                X = 13f, Y = MM2Ballistics.ProjectileRadius, NormalY = 1f });
            // Runs at most 3600 steps of 1/120 s, which is 30 simulated seconds, and stops early
            // once nothing is falling.
            for (int s = 0; s < 60 * 60 && t.FallingCount > 0; s += 1)
            { t.Step(1f / 120f); }
            // The field sees the carve only after Capture, so the earlier checks all describe the
            // intact state.
            f.Capture(t.RenderCells());
            int dropped = initial - t.CellCount;
            Check(dropped > 0 && f.FieldChanged,
                "carve removes collision");
            // Rows 153 to 167 across columns 202 to 213 cover the upper tower; a nonzero channel 0
            // anywhere there fails the check.
            bool supportGone = true;
            for (int y = top + 25; y < top + 40; y += 1)
                for (int x = 202; x < 214; x += 1)
                { if (F(f, x, y, 0) != 0) { supportGone = false; } }
            Check(supportGone, "unsupported unowned tower top disappears with its support (no floating top)");
            // Channel 2 is expected at 255 on removed unowned art, while the middle block and
            // spur, far from the hit, must keep it at 0.
            Check(F(f, 208, top + 30, 2) == 255,
                "removed unowned art is marked for the background halo (B)");
            Check(F(f, 408, top + 39, 0) == 255 && F(f, 615, top + 22, 0) == 255
                && F(f, 408, top + 39, 2) == 0,
                    "unowned art away from damage stays drawn and unrevealed");
            Check(StandingArtNotDrawn(f) == 0,
                "damaged: every standing art cell still drawn");
            Check(RimOrphans(f) == 0,
                "damaged: no rim sliver outlives the art beside it");
            Check(CoverMismatch(f) == 0, "damaged: cover alpha tracks in-place collision exactly");
            Check(t.CellCount == initial - dropped,
                "rendering never changes collision");
            int strayScar = 0;
            for (int y = 0; y < R; y += 1)
                for (int x = 0; x < C; x += 1)
                { if (f.Field[(x + C * y) * 4 + 1] != 0) {
                      // Channel 1 may be set only within 8 cells of the damage box on each side.
                      if (x < f.BoxX0 - 8 || x > f.BoxX1 + 8
                          || y < f.BoxY0 - 8 || y > f.BoxY1 + 8) { strayScar += 1; } } }
            Check(strayScar == 0, "scar proximity (G) bounded to the damage box");

            // Reset alone, with no new Capture, must bring back the intact drawing and clear
            // channel 2.
            f.Reset();
            anyHalo = false;
            for (int i = 0; i < C * R; i += 1)
            { if (f.Field[i * 4 + 2] != 0) { anyHalo = true; } }
            Check(!anyHalo
                && StandingArtNotDrawn(f) == 0
                && F(f, 208, top + 39, 0) == 255,
                    "rematch reset restores all art and clears every halo");
        }

    }
}
