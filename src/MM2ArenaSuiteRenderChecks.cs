/*
 * Tests the arena destruction renderer against its collision model on synthetic grids. Each check
 * group builds cell id lists with Cells and loads them into an MM2LayeredTerrain and an
 * MM2ArenaSuiteDestruction. It then carves hits, calls Capture with the terrain's RenderCells, and
 * asserts on the RGBA field bytes, visual ownership, contour faces and falling or rubble pieces.
 * Results accumulate in the shared static passed and failed counters through Check and Throws, and
 * are logged through the sink that Run installs. Run resets that state, runs the groups in a fixed
 * order and logs a summary line. RealRemnants is a separate metric that replays a list of hits and
 * counts leftover torn art.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Moonmail2
{
    // Render checks for the integrated arena suite: source art is checked for exact cell
    // ownership, visual-only removal, falling/rubble source and honest FieldChanged notices.
    public static class MM2ArenaSuiteRenderChecks
    {
        /// <summary>
        /// Grid is 768 columns by 416 rows; a cell id is column + C * row.
        /// </summary>
        public const int C = 768, R = 416;
        /// <summary>
        /// Cell is 1/16 m, so there are 16 cells per meter; Bottom is the world y of row 0, so the
        /// grid spans y from -8 to 18 and Row(0) is 128.
        /// </summary>
        public const float Cell = 1f / 16f, Bottom = -8f;
        /// <summary>
        /// Shared by every check group; Run zeroes both, and Throws increments passed directly
        /// without going through Check.
        /// </summary>
        static int passed, failed;
        /// <summary>
        /// No-op default so Check and the groups can log before Run installs a logger.
        /// </summary>
        static Action<string> log = s => { };
        /// <summary>
        /// A pass is only counted; a failure is counted and its name is logged with a fixed prefix,
        /// so a logger must be set to see which check failed.
        /// </summary>
        public static void Check(bool ok, string name)
        {
            if (ok) { passed++; return; }
            failed++; log("MM2_SUITE_RENDER_CHECK_FAIL " + name);
        }

        public static int Passed => passed;
        public static int Failed => failed;
        /// <summary>
        /// Returns true only when no check failed. Each group builds its own terrain, so the group
        /// order matters only for the shared counters.
        /// </summary>
        public static bool Run(Action<string> logger)
        {
            // A null logger becomes a no-op, and the counters are reset so that a repeated run
            // reports only its own results.
            log = logger ?? (s => { }); passed = failed = 0;
            FieldUploadPolicy(); Ground(); Bridge(); Spawns(); VisualTopFaces(); SteppedStairArt();
            NarrowMovingArt(); UnownedArtReveal(); ExposedFaceRules();
            log((failed == 0 ? "MM2_SUITE_RENDER_CHECKS_OK" : "MM2_SUITE_RENDER_CHECKS_FAILED") +
                " passed=" + passed + " failed=" + failed);
            return failed == 0;
        }

        // Top faces belong to the supporting solid directly BELOW them.
        static int Row(float y) { return (int)Math.Round((y - Bottom) / Cell); }
        /// <summary>
        /// Scans every row and then every column within it, so the returned ids are in ascending
        /// row-major order. Example: the predicate y &lt; Row(0) yields 128 * 768 = 98304 ids.
        /// </summary>
        static int[] Cells(Func<int, int, bool> solid)
        {
            var cells = new List<int>();
            for (var r = 0; r < R; r++)
                for (var c = 0; c < C; c++)
                    if (solid(c, r)) cells.Add(c + C * r);
            return cells.ToArray();
        }

        /// <summary>
        /// Builds collision and art from the same ids with no extra visual cells, so the drawn
        /// field starts as exactly the collision silhouette.
        /// </summary>
        public static (MM2LayeredTerrain terrain, MM2ArenaSuiteDestruction art) Make(int[] cells)
        {
            var terrain = new MM2LayeredTerrain(C, R, Cell, Bottom);
            terrain.LoadRegisteredCells(C, R, cells);
            return (terrain, new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, cells, null));
        }

        /// <summary>
        /// Checks drawn-only art placed above collision: it adds no collision, is owned by the
        /// solid beneath it, is erased and revealed when that owner is carved, is restored by
        /// Reset, and travels with a detached bridge deck.
        /// </summary>
        static void VisualTopFaces()
        {
            // surface is row 128; deckGhost is row 104, the bottom of an air notch cut into
            // columns 400 to 479 that reaches up to the surface.
            int surface = Row(0), deckGhost = surface - 24;
            // Collision is the floor band below row 16 plus ground up to the surface, except for
            // the notch.
            var walls = Cells((x, y) => y < 16 || (y < surface && (x < 400 || x >= 480 || y < deckGhost)));
            // Art is the same ground raised 12 rows above the surface, plus a 10-column post 32
            // rows tall at x 600..609 and a free strip at rows surface+48 to surface+51 with no
            // solid under it.
            var floats = Cells((x, y) => (y < surface + 12 && (x < 400 || x >= 480 || y < deckGhost))
                || (x >= 600 && x < 610 && y >= surface && y < surface + 32) || (x >= 300 && x < 320 && y >= surface + 48 && y < surface + 52));
            var terrain = new MM2LayeredTerrain(C, R, Cell, Bottom); terrain.LoadRegisteredCells(C, R, walls);
            // before is read after collision is loaded and the art is built afterwards, so the
            // first check shows that the art constructor left the collision count alone.
            int before = terrain.CellCount; var art = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, walls, floats);
            Check(terrain.CellCount == before && before == walls.Length,
                "visual cells add no collision");
            // Rows surface+5 and surface+11 exist only in the art; red 255 means drawn material.
            Check(Fr(art, 100, surface + 11) == 255 && Fr(art, 100, surface + 5) == 255,
                "reset: intact receding top face drawn (no initial hole)");
            // Cell (100, surface+11) must be owned by (100, surface-1), the top solid row in that
            // column.
            Check(art.VisualOwner(100 + C * (surface + 11)) == 100 + C * (surface - 1),
                "top face owned by supporting solid directly below");
            // Column 440 lies over the notch, so the space directly below its top-face art is air
            // and no owner is assigned.
            Check(Fr(art, 440, surface + 2) == 0 && art.VisualOwner(440 + C * (surface + 2)) < 0,
                "art over a notch/arch air gap is not mapped");
            // The free strip at row surface+50 is drawn but has no owner, so a carve cannot erase
            // it through ownership.
            Check(Fr(art, 310, surface + 50) == 255 && art.VisualOwner(310 + C * (surface + 50)) < 0,
                "floating art over an air gap never owned; repair15: drawn by the foreground until unsupported");
            // Ownership reaches 24 rows, which is 1.5 m at 16 cells per meter: row surface+23 of
            // the post is owned, row surface+24 is not, and row surface+30 is still drawn.
            Check(art.VisualOwner(605 + C * (surface + 23)) >= 0 && art.VisualOwner(605 + C * (surface + 24)) < 0
                && Fr(art, 605, surface + 30) == 255,
                "ownership bounded to 1.5 m; repair15: unowned upper art still drawn intact");
            // The owner records how many art rows it supports: rows surface..surface+11 give 12.
            Check(art.VisualRun(100 + C * (surface - 1)) == 12, "visual run recorded on owner");

            // Ground hit at x = 24 m, which is column 384, with an upward normal.
            terrain.Carve(new MM2LayeredTerrain.Hit { X = 24, Y = MM2Ballistics.ProjectileRadius, NormalY = 1 });
            // Capture reconciles the art with the terrain's current cells; it has to run after
            // each carve before the field is read.
            art.Capture(terrain.RenderCells());
            // The removed column erases its own supported art.
            int c = 384;
            // Column 384 is the crater centre, so the art rows surface+6 and surface+11 above it
            // must be erased.
            Check(art.FieldChanged && Fr(art, c, surface + 6) == 0 && Fr(art, c, surface + 11) == 0,
                "removal erases its supported top face");
            Check(Fr(art, 100, surface + 6) == 255, "far top face untouched");
            // Green marks the fracture lip drawn where supported art was cut away.
            Check((Fg(art, c, surface + 6) > 0),
                "erased top face gets fracture lip/roughness");
            // Counts the cells in one row whose visual art has been erased.
            Func<int, int> gone = row => { int g = 0; for (int i = 0; i < C; i++) if (art.VisualErased(i + C * row)) g++; return g; };
            // The erased top face tapers with height: the rows right under the lip erase less
            // than the higher rows, but never more than one band wider.
            int first = gone(surface), deep = gone(surface + 11), surfaceGone = 0;
            // Counts cells of the top solid row that were collision originally and are no longer
            // in place.
            for (int i = 0; i < C; i++) if (art.Original(i + C * (surface - 1)) && !art.InPlace(i + C * (surface - 1))) surfaceGone++;
            // Row surface must erase exactly as many cells as the top solid row lost; row
            // surface+11 must erase more, but at most 18 more.
            Check(first == surfaceGone && deep > first && deep <= first + 16 + 2,
                "erased top face tapers with height: row0=" + first + " row11=" + deep + " surfaceGone=" + surfaceGone);
            // The hidden backdrop is revealed only where this crater removed visual material
            // (channel B).
            Check(Fb(art, c, surface + 6) == 255 && Fb(art, c, Row(-0.3f)) == 255
                && Fb(art, 100, surface + 6) == 0 && Fb(art, 100, Row(-1)) == 0,
                "reveal channel marks gone material only");
            // The one-cell rim above the erased art is revealed too.
            Check(Fb(art, c, surface + 12) == 255,
                "one-cell rim above erased art is revealed (no silhouette hairline)");
            // Reset: the intact field is restored and collision is never changed by the art.
            terrain.LoadRegisteredCells(C, R, walls); art.Reset();
            // Reset follows a reload of the same cells; red at column 384 must be back to 255 and
            // the collision count must equal the pre-carve value.
            Check(Fr(art, c, surface + 6) == 255 && terrain.CellCount == before,
                "reset restores intact art exactly, collision unchanged");
            // The intact field has no channel B anywhere until a crater removes something.
            bool interior = false;
            // Blue is byte 2 of each 4-byte cell; a single nonzero value anywhere fails the check.
            for (int i = 0; i < C * R; i++)
                if (art.Field[i * 4 + 2] != 0) { interior = true; break; }
            Check(!interior, "intact field reveals nothing: background draws the exact scene everywhere (no seam)");

            // A bridge deck whose top-face art falls with the detached chunk.
            var deck = Cells((x, y) => y < 16 || (x >= 160 && x < 176 && y < surface)
                || (x >= 160 && x < 320 && y >= surface && y < surface + 16));
            // The deck is a 16-column pillar (x 160..175) holding a 16-row deck across x 160..319.
            // Its art is 4 rows on top of that deck, 640 visual cells in all.
            var deckArt = Cells((x, y) => x >= 160 && x < 320 && y >= surface + 16 && y < surface + 20);
            var deckTerrain = new MM2LayeredTerrain(C, R, Cell, Bottom); deckTerrain.LoadRegisteredCells(C, R, deck);
            var deckDraw = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, deck, deckArt);
            // Side hit with a +x normal against the single pillar at y = -3.
            deckTerrain.Carve(new MM2LayeredTerrain.Hit { X = 11.194118f, Y = -3f, NormalX = 1 });
            // If the first hit left the deck supported, a sweep from x = 12 to x = 9 at y = -3
            // finds the pillar's remaining face, and a second carve cuts it.
            if (deckTerrain.FallingCount == 0)
            {
                Check(deckTerrain.Sweep(12, -3, 9, -3, MM2Ballistics.ProjectileRadius, out var second),
                    "second bridge shot reaches surviving column");
                deckTerrain.Carve(second);
            }
            deckDraw.Capture(deckTerrain.RenderCells());
            int carried = 0;
            // Sums the art runs over each falling piece's source cell; the total must equal all
            // 640 deck art cells.
            foreach (var fs in deckDraw.Falling.Values) foreach (var p in fs) carried += deckDraw.VisualRun(p.Source);
            Check(deckTerrain.FallingCount > 0 && carried == deckArt.Length,
                "falling chunk carries all its owned top-face art: " + carried + "/" + deckArt.Length);
            // Column 240, row surface+18, is in the middle of the deck art, which now travels with
            // the chunk.
            Check(Fr(deckDraw, 240, surface + 18) == 0, "carried art no longer drawn at its original place");
        }

        /// <summary>
        /// Checks a stair: art stacked beside a higher step belongs to the lower step beneath it,
        /// so a crater in the higher step must leave no standalone picket of art.
        /// </summary>
        static void SteppedStairArt()
        {
            // low is row 106, the top of the lower ground; the higher steps reach the surface row.
            int surface = Row(0), low = surface - 22;
            // Collision is the lower ground everywhere plus two higher steps, at x 300..399 and x
            // 600..699.
            Func<int, int, bool> collision = (x, y) => y < 16 || y < low
                || (x >= 300 && x < 400 && y < surface) || (x >= 600 && x < 700 && y < surface);
            // Visual-only stacks 9 columns wide sit just right of each higher step, from row low
            // up to row surface-7.
            Func<int, int, bool> stack = (x, y) => y >= low && y < surface - 6
                && ((x >= 400 && x < 409) || (x >= 700 && x < 709));
            var stairCells = Cells(collision);
            var stairArt = Cells((x, y) => collision(x, y) || stack(x, y));
            var stairTerrain = new MM2LayeredTerrain(C, R, Cell, Bottom); stairTerrain.LoadRegisteredCells(C, R, stairCells);
            var stairDraw = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, stairCells, stairArt);
            int before = stairTerrain.CellCount;
            // Riser art at (404, surface-10) is owned by (404, low-1), 13 rows below it, which is
            // the top of the lower step.
            Check(stairDraw.VisualOwner(404 + C * (surface - 10)) == 404 + C * (low - 1) && Fr(stairDraw, 404, surface - 10) == 255,
                "stair: riser art owned by the lower step, drawn intact");
            // x = 24.5 m is column 392, inside the first higher step near its right edge.
            stairTerrain.Carve(new MM2LayeredTerrain.Hit { X = 24.5f, Y = MM2Ballistics.ProjectileRadius, NormalY = 1 });
            stairDraw.Capture(stairTerrain.RenderCells());
            // The deep owner survives, while the step cell at (398, surface-10) next to the art is
            // gone.
            Check(stairDraw.InPlace(404 + C * (low - 1)) && stairDraw.Original(398 + C * (surface - 10))
                && !stairDraw.InPlace(398 + C * (surface - 10)),
                "stair: crater removes the higher step beside the art but not its deep owner");
            // Counts still-drawn cells in the first stack; every one of them must be erased even
            // though their owner remains in place.
            int orphans = 0;
            for (int y = low; y < surface - 6; y++)
                for (int x = 400; x < 409; x++) if (Fr(stairDraw, x, y) != 0) orphans++;
            Check(orphans == 0, "stair: no free-standing picket/orphan art left in the removed stair: " + orphans + " cells");
            // The second stack, beside the untouched step at x 600..699, keeps its art.
            Check(Fr(stairDraw, 704, surface - 10) == 255 && !stairDraw.VisualErased(704 + C * (surface - 10)),
                "stair: identical art far from the crater untouched");
            // Collision loses exactly the terrain's own removed cells; the art erasure removes
            // nothing further.
            Check(stairTerrain.CellCount == before - stairTerrain.RemovedCells, "stair: renderer erasure changes no collision");
            // Reload the collision, then Reset the art, the same order used in the other groups.
            stairTerrain.LoadRegisteredCells(C, R, stairCells); stairDraw.Reset();
            Check(Fr(stairDraw, 404, surface - 10) == 255, "stair: rematch restores the riser art");
        }

        /// <summary>
        /// Checks that a detached piece narrower than 1 m carries no visual-only art, and that this
        /// art is also hidden at its old place.
        /// </summary>
        static void NarrowMovingArt()
        {
            // A moving piece narrower than one meter carries no drawn-only art.
            int surface = Row(0);
            // A 10-column (0.625 m) pillar that reaches row surface+15, standing on the floor
            // band.
            var narrowCells = Cells((x, y) => y < 16
                || (x >= 160 && x < 170 && y < surface + 16));
            // Art is the pillar plus 4 rows above it (surface+16..surface+19) plus the floor band.
            var narrowArt = Cells((x, y) => (x >= 160 && x < 170 && y < surface + 20) || y < 16);
            var narrowTerrain = new MM2LayeredTerrain(C, R, Cell, Bottom); narrowTerrain.LoadRegisteredCells(C, R, narrowCells);
            var narrowDraw = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, narrowCells, narrowArt);
            // Top cell of the pillar, which owns the 4 art rows.
            int nwIn = 165 + C * (surface + 15);
            Check(narrowDraw.VisualRun(nwIn) == 4, "narrow: in-place stair crest owns its art run");
            // Side hit on the pillar with a +x normal at y = -3.
            narrowTerrain.Carve(new MM2LayeredTerrain.Hit { X = 10.819118f, Y = -3f, NormalX = 1 });
            narrowDraw.Capture(narrowTerrain.RenderCells());
            int carried = 0, moving = 0;
            // Counts pieces in both the falling chunks and the settled rubble; art runs are read
            // through each piece's source cell.
            foreach (var fs in narrowDraw.Falling.Values) foreach (var p in fs)
            { moving++; carried += narrowDraw.VisualRun(p.Source); }
            foreach (var p in narrowDraw.Rubble) { moving++; carried += narrowDraw.VisualRun(p.Source); }
            Check(moving > 0 && carried == 0,
                "narrow: a moving piece narrower than 1 m carries no drawn-only art: carried=" + carried + " moving=" + moving);
            // Row surface+17 of the old art must not be drawn, even though no piece carries it.
            Check(Fr(narrowDraw, 165, surface + 17) == 0, "narrow: its art is not drawn at the original place either");
            narrowTerrain.LoadRegisteredCells(C, R, narrowCells); narrowDraw.Reset();
            // After reload and Reset, the pillar top again owns 4 rows and the art is drawn.
            Check(narrowDraw.VisualRun(nwIn) == 4 && Fr(narrowDraw, 165, surface + 17) == 255,
                "narrow: rematch restores the in-place art run");
        }

        /// <summary>
        /// Checks art taller than the ownership reach: the unowned upper part of a strip over a
        /// crater must be both hidden and revealed, while a matching strip elsewhere stays intact.
        /// </summary>
        static void UnownedArtReveal()
        {
            // Unowned art over a removed support is revealed; the far strip stays intact.
            int surface = Row(0);
            var unownedCells = Cells((x, y) => y < surface);
            // Two 3-column strips 30 rows tall: x 384..386 sits over the coming crater and x
            // 700..702 is far from it.
            Func<int, int, bool> strip = (x, y) => y >= surface && y < surface + 30 && ((x >= 384 && x < 387) || (x >= 700 && x < 703));
            var unownedArt = Cells((x, y) => y < surface || strip(x, y));
            var unownedTerrain = new MM2LayeredTerrain(C, R, Cell, Bottom); unownedTerrain.LoadRegisteredCells(C, R, unownedCells);
            var unownedDraw = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, unownedCells, unownedArt);
            // Row surface+27 lies above the 24-row ownership reach.
            int stripIn = 385 + C * (surface + 27);
            // While intact, the cell is unowned, drawn in red and not revealed in blue.
            Check(unownedDraw.VisualOwner(stripIn) < 0 && Fr(unownedDraw, 385, surface + 27) == 255 && Fb(unownedDraw, 385, surface + 27) == 0,
                "unowned: art above 1.5 m is unowned; repair15: intact it is drawn by the foreground (background shows plate inside the mask)");
            // x = 24.0625 m is column 385, the centre of the first strip.
            unownedTerrain.Carve(new MM2LayeredTerrain.Hit { X = 24.0625f, Y = MM2Ballistics.ProjectileRadius, NormalY = 1 });
            unownedDraw.Capture(unownedTerrain.RenderCells());
            int stripBad = 0;
            // Every cell of the first strip must be revealed (blue nonzero) and not drawn (red
            // zero); each failing cell counts once.
            for (int y = surface; y < surface + 30; y++)
                for (int x = 384; x < 387; x++) if (Fb(unownedDraw, x, y) == 0 || Fr(unownedDraw, x, y) != 0) stripBad++;
            Check(stripBad == 0,
                "unowned: no stair strip survives on removed support in either layer: " + stripBad + " cells");
            // The far strip keeps blue 0 high up and red 255 low down.
            Check(Fb(unownedDraw, 701, surface + 27) == 0 && Fr(unownedDraw, 701, surface + 5) == 255,
                "unowned: identical far strip untouched");
            unownedTerrain.LoadRegisteredCells(C, R, unownedCells); unownedDraw.Reset();
            bool any = false;
            // Any blue byte left after Reset means the reveal state was not cleared.
            for (int i = 0; i < C * R; i++) if (unownedDraw.Field[i * 4 + 2] != 0) { any = true; break; }
            Check(!any && Fr(unownedDraw, 385, surface + 5) == 255, "unowned: rematch restores the intact field exactly");
        }

        // Counts remnants after the given hits: short contiguous rubble runs that still carry
        // art, and visual-only cells under a removed or erased cell that are still drawn or
        // not revealed.
        public static int RealRemnants(int columns, int rows, float cell, float bottom, int[] cells,
            int[] visualCells, MM2LayeredTerrain.Hit[] hits, Action<string> logger = null)
        {
            // Uses its own grid size and cell parameters rather than C, R and Cell, so a caller
            // can pass any map.
            var terrain = new MM2LayeredTerrain(columns, rows, cell, bottom);
            terrain.LoadRegisteredCells(columns, rows, cells);
            var art = new MM2ArenaSuiteDestruction(columns, rows, cell, bottom, cells, visualCells);
            foreach (var hit in hits)
            {
                terrain.Carve(hit);
                // Steps up to 4000 frames of 1/60 s (about 67 s) so falling chunks settle into
                // rubble before each capture.
                for (var n = 0; n < 4000 && terrain.FallingCount > 0; n++) terrain.Step(1f / 60f);
                art.Capture(terrain.RenderCells());
            }
            // Cells per meter: 16 when cell is 1/16.
            int ownerRun = (int)Math.Round(1f / cell);
            int rem = 0;
            // Each key holds a row number (p.Y / cell, rounded) in the upper 32 bits and the
            // column in the lower 32; each value is the source cell.
            var remain = new Dictionary<long, int>();
            // Only rubble whose source has a nonzero art run is considered.
            foreach (var p in art.Rubble) if (art.VisualRun(p.Source) > 0)
                    remain[((long)Math.Round(p.Y / cell) << 32) | (uint)p.X] = p.Source;
            // Only contiguous runs shorter than one meter count as torn art.
            foreach (var kv in remain)
            {
                // x0 starts at this piece's column, and seen counts the run including this piece.
                int x0 = (int)(kv.Key & 0xffffffffL); var seen = 1;
                long row = kv.Key >> 32;
                while (remain.ContainsKey((row << 32) | (uint)(x0 + seen))) seen++;
                // Extends the run to the left; combined with the rightward scan, each member of a
                // run measures the same full length.
                while (remain.ContainsKey((row << 32) | (uint)(x0 - 1))) { x0--; seen++; }
                // Each piece in a short run adds one, so a run of 3 pieces adds 3 and a run of 16
                // or more adds nothing.
                if (seen < ownerRun) rem++;
            }
            int c = columns, r = rows;
            // The second pass walks each column upward from row 1, because each cell is compared
            // with the cell below it.
            for (int x = 0; x < c; x++)
            {
                var erased = false;
                for (int y = 1; y < r; y++)
                {
                    var id = x + c * y;
                    // A cell counts as visual if it was not collision and either has an owner or
                    // appears in the visual-only list.
                    var visual = !art.Original(id) && (art.VisualOwner(id) >= 0
                        || IsVisualOnly(visualCells, id));
                    // A non-visual cell breaks the stack, so the erased state carries only through
                    // unbroken visual runs.
                    if (!visual) { erased = false; continue; }
                    // Because && binds tighter than ||, the flag is set when the cell below is an
                    // original cell no longer in place or is erased art; once set, it stays set up
                    // the run.
                    if (art.Original(id - c) && !art.InPlace(id - c) || art.VisualErased(id - c)) erased = true;
                    if (!erased) continue;
                    // A flagged cell is a remnant if it is still drawn (red nonzero) or not
                    // revealed (blue zero).
                    if (art.Field[id * 4] != 0 || art.Field[id * 4 + 2] == 0) rem++;
                }
            }
            logger?.Invoke("MM2_SUITE_REAL_REMNANTS " + rem);
            return rem;
        }
        // Cached set of the last visual-only cell array.
        static HashSet<int> lastVisualSet; static int[] lastVisual;
        /// <summary>
        /// Caches by array reference, so the set is rebuilt only when a different array instance is
        /// passed; a null array gives an empty set.
        /// </summary>
        static bool IsVisualOnly(int[] visualCells, int id)
        {
            if (lastVisual != visualCells) { lastVisual = visualCells; lastVisualSet = new HashSet<int>(visualCells ?? new int[0]); }
            return lastVisualSet.Contains(id);
        }

        /// <summary>
        /// Simulates a renderer that uploads the CPU field whenever FieldVersion differs from the
        /// last uploaded value, whatever FieldChanged reports.
        /// </summary>
        static void FieldUploadPolicy()
        {
            var cells = Cells((x, y) => y < Row(0));
            var (t, a) = Make(cells);
            // Starting at -1 guarantees the first sync uploads, because the constructor already
            // produced a positive version.
            int uploaded = -1; // -1: not uploaded yet
            Action sync = () =>
            {
                a.Capture(t.RenderCells());
                if (a.FieldVersion != uploaded) uploaded = a.FieldVersion;
            };
            // (100, Row(-1)) is row 112, inside the ground.
            Check(a.FieldVersion > 0 && a.Field[(100 + C * Row(-1)) * 4] == 255,
                "constructor builds intact CPU field");
            sync();
            // The first Capture reports no change, but the version comparison still uploads the
            // constructor's field.
            Check(!a.FieldChanged && uploaded == a.FieldVersion,
                "initial sync uploads although Capture reports no change");
            // A collision change makes FieldChanged true; then the reset must re-upload
            t.Carve(new MM2LayeredTerrain.Hit { X = 24, Y = MM2Ballistics.ProjectileRadius, NormalY = 1 });
            // Records the version uploaded after the crater.
            sync(); int damaged = uploaded;
            // Reload collision, Reset the art, then sync; the reset must raise the version past
            // the damaged one.
            t.LoadRegisteredCells(C, R, cells); a.Reset(); sync();
            // (384, Row(-0.3)) is row 123, inside the old crater, and must be drawn again.
            Check(!a.FieldChanged && uploaded != damaged && uploaded == a.FieldVersion
                && a.Field[(384 + C * Row(-0.3f)) * 4] == 255,
                "rematch reset uploads the intact field (no stale crater, no blank foreground)");
            // A capture with nothing changed must keep the version, so sync uploads nothing.
            int v = a.FieldVersion; sync();
            Check(a.FieldVersion == v, "unchanged frames do not rebuild or re-upload");
        }

        // Exposed crater faces: only emitted faces get an inset, its front starts inside the
        // original silhouette, and the inset depth is bounded, irregular and continuous.
        static void ExposedFaceRules()
        {
            // surface is row 128 and blockTop is row 176; the block covers x 30 to 34 m and stands
            // 3 m tall on the ground.
            int surface = Row(0), blockTop = Row(3);
            int bx0 = 480, bx1 = 544;
            var cells = Cells((x, y) => y < surface || (x >= bx0 && x < bx1 && y < blockTop));
            var original = new HashSet<int>(cells);
            var (t, a) = Make(cells);
            float reach = MM2Ballistics.ProjectileRadius;
            // Diagonal hit at the block's upper-right corner (34, 3), placed one projectile radius
            // out along the 45 degree normal.
            int removed = t.Carve(new MM2LayeredTerrain.Hit { X = 34 + reach * 0.7071f, Y = 3 + reach * 0.7071f,
                NormalX = 0.7071f, NormalY = 0.7071f });
            // Second hit on the block's right face at y = 0.75; removed sums both carves for the
            // final collision check.
            removed += t.Carve(new MM2LayeredTerrain.Hit { X = 34 + reach, Y = 0.75f, NormalX = 1 });
            a.Capture(t.RenderCells());
            // True when a world point falls in or next to an original solid cell, using a 3 by 3
            // neighbourhood.
            Func<float, float, bool> inSilhouette = (x, y) =>
            {
                int cx = (int)Math.Floor(x / Cell), cy = (int)Math.Floor((y - Bottom) / Cell);
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        if (original.Contains(cx + dx + C * (cy + dy))) return true;
                return false;
            };
            // Sums face normals per shared vertex so that each vertex gets a single rise value.
            var averaged = new Dictionary<(int, int), (float x, float y)>();
            // Quantizes coordinates to 1/64 m so that equal vertices from adjacent faces share a
            // key.
            Func<float, float, (int, int)> key = (x, y) => ((int)Math.Round(x * 64f), (int)Math.Round(y * 64f));
            // Contour holds 6 floats per face: ax, ay, bx, by, nx, ny.
            for (int i = 0; i < a.Contour.Count; i += 6)
            {
                // Whether a face is emitted depends only on the y component of its normal.
                if (!MM2ArenaSuiteDestruction.FaceEmitted(a.Contour[i + 5])) continue;
                foreach (var k in new[] { key(a.Contour[i], a.Contour[i + 1]), key(a.Contour[i + 2], a.Contour[i + 3]) })
                {
                    averaged.TryGetValue(k, out var sum);
                    averaged[k] = (sum.x + a.Contour[i + 4], sum.y + a.Contour[i + 5]);
                }
            }
            // Uses the y component of the normalized summed normal; when the sum nearly cancels,
            // it falls back to the face's own ny.
            Func<float, float, float, float> rise = (x, y, fallbackNy) =>
            {
                var n = averaged[key(x, y)];
                float len = (float)Math.Sqrt(n.x * n.x + n.y * n.y);
                return MM2ArenaSuiteDestruction.FaceRise(x, y, len > 1e-6f ? n.y / len : fallbackNy);
            };
            int count = a.Contour.Count / 6, emitted = 0, outside = 0, wouldLeave = 0, kept = 0;
            var rises = new List<float>();
            bool continuous = true;
            var seen = new Dictionary<(int, int), float>();
            for (int i = 0; i < a.Contour.Count; i += 6)
            {
                float ax = a.Contour[i], ay = a.Contour[i + 1], bx = a.Contour[i + 2], by = a.Contour[i + 3];
                float ny = a.Contour[i + 5];
                if (!MM2ArenaSuiteDestruction.FaceEmitted(ny)) continue;
                emitted++;
                float ra = rise(ax, ay, ny), rb = rise(bx, by, ny);
                // An offset of 0.07 m along the sign of ny tests the point just in front of the
                // face.
                float lift = Math.Sign(ny) * 0.07f;
                foreach (var (k, value) in new[] { (key(ax, ay), ra), (key(bx, by), rb) })
                {
                    // A vertex seen again with a rise that differs by more than 1e-6 breaks
                    // continuity.
                    if (seen.TryGetValue(k, out var prior) && Math.Abs(prior - value) > 1e-6f) continuous = false;
                    seen[k] = value;
                    rises.Add(value);
                }
                // Five samples per face, at fractions 0, 0.25, 0.5, 0.75 and 1. At each sample,
                // four depths at quarters of the interpolated rise are tested against the
                // silhouette.
                for (int s = 0; s <= 4; s++)
                {
                    float f = s / 4f;
                    float px = ax + (bx - ax) * f, py = ay + (by - ay) * f, pr = ra + (rb - ra) * f;
                    if (!inSilhouette(px, py + lift)) outside++;
                    for (int d = 1; d <= 4; d++)
                        if (inSilhouette(px, py + pr * d / 4f)) kept++; else wouldLeave++;
                }
            }
            float mean = rises.Count > 0 ? rises.Average() : 0f;
            float max = rises.Count > 0 ? rises.Max() : 0f;
            // Population standard deviation over all vertex rises, with each face contributing two
            // entries, one per end.
            float sd = rises.Count > 0 ? (float)Math.Sqrt(rises.Average(v => (v - mean) * (v - mean))) : 0f;
            log("faces: emitted=" + emitted + "/" + count + " riseMean=" + mean.ToString("0.000")
                + " riseMax=" + max.ToString("0.000") + " sd=" + sd.ToString("0.000")
                + " wouldLeave=" + wouldLeave + " kept=" + kept);
            // At least one face must be skipped, so count must exceed emitted.
            Check(count > emitted && emitted > 0, "edge-on walls not extruded (no vertical strips): emitted " + emitted + "/" + count);
            Check(outside == 0, "every face front starts inside the original silhouette: outside=" + outside);
            // Rises must stay at or below about 0.28 m while averaging at least 0.1 m.
            Check(max <= 0.28001f && max <= 0.31086954f && mean >= 0.1f,
                "inset thicker than build04 yet below build03's rubber band: mean " + mean + " max " + max + " vs " + 0.47826087f);
            // Example: a mean of 0.2 needs sd above 0.03.
            Check(sd > 0.15f * mean && continuous, "irregular yet continuous interior edge: sd=" + sd + " mean=" + mean);
            Check(kept > 0, "inset interior present inside the silhouette");
            // The collision count must drop by exactly what the two carves reported.
            Check(t.CellCount == cells.Length - removed && removed > 0, "rendering rules leave collision and damage bounds unchanged");
        }

        /// <summary>
        /// Checks a single ground crater: the intact reset state, capture as a no-op without
        /// change, exact removal counts, bounded capture time, correctly oriented rounded contour
        /// faces, and the field bytes around the crater.
        /// </summary>
        static void Ground()
        {
            var cells = Cells((x, y) => y < Row(0));
            var (t, a) = Make(cells);
            // Intact ground has no removed cells and no faces; row 112 is drawn.
            Check(a.RemovedCount == 0 && a.Contour.Count == 0 && Fr(a, 100, Row(-1)) == 255, "reset: intact field, no faces");
            // Row 128 is the one-cell rim above the top solid row, 127; row 129 is empty.
            Check(Fr(a, 100, Row(0)) == 255 && Fr(a, 100, Row(0) + 1) == 0,
                "reset: one-cell rim kept for mask silhouette, no orphan beyond");
            // Times an idle capture for the log only; just the capture after the carve has a time
            // bound.
            var sw = Stopwatch.StartNew(); a.Capture(t.RenderCells()); var idleMs = sw.ElapsedMilliseconds;
            Check(!a.FieldChanged && a.Destroyed.Count == 0, "capture without change is a no-op");
            int removed = t.Carve(new MM2LayeredTerrain.Hit { X = 24, Y = MM2Ballistics.ProjectileRadius, NormalY = 1 });
            sw.Restart(); a.Capture(t.RenderCells()); var carveMs = sw.ElapsedMilliseconds;
            log("ground: removed=" + removed + " faces=" + (a.Contour.Count / 6)
                + " captureIdleMs=" + idleMs + " captureCarveMs=" + carveMs);
            Check(removed > 0 && t.FallingCount == 0, "carve removes cells");
            // The art's removed and destroyed counts must equal the terrain's carve result.
            Check(a.FieldChanged && a.RemovedCount == removed && a.Destroyed.Count == removed,
                "removed/destroyed match model exactly");
            // Wall-clock bound of 250 ms on the capture after the carve.
            Check(carveMs < 250, "capture+field+contour bounded time (" + carveMs + "ms)");

            // EVERY emitted edge is a true boundary: its front side is solid, its back side
            // is air - checked by point-in-solid on both sides of the midpoint; rounded means
            // diagonal normals (the crater is round, not per-cell squares)
            int wrongSide = 0, rounded = 0, count = a.Contour.Count / 6;
            // Starting values lie outside the crater range, so the first face overwrites them.
            float minX = 99f, maxX = -99f, minY = 99f, maxY = -99f;
            for (int i = 0; i < a.Contour.Count; i += 6)
            {
                float ax = a.Contour[i], ay = a.Contour[i + 1], bx = a.Contour[i + 2], by = a.Contour[i + 3];
                float nx = a.Contour[i + 4], ny = a.Contour[i + 5];
                float midX = (ax + bx) / 2, midY = (ay + by) / 2;
                // A face is wrong if the point 0.75 cell along its normal is not solid or the
                // point 0.75 cell against it is solid, so normals must point into solid.
                if (!t.Contains(midX + nx * Cell * 0.75f, midY + ny * Cell * 0.75f)
                    || t.Contains(midX - nx * Cell * 0.75f, midY - ny * Cell * 0.75f)) wrongSide++;
                // A face counts as diagonal when both normal components exceed 0.3.
                if (Math.Abs(nx) > 0.3f && Math.Abs(ny) > 0.3f) rounded++;
                minX = Math.Min(minX, Math.Min(ax, bx)); maxX = Math.Max(maxX, Math.Max(ax, bx));
                minY = Math.Min(minY, Math.Min(ay, by)); maxY = Math.Max(maxY, Math.Max(ay, by));
            }
            Check(count > 40 && wrongSide == 0,
                "every exposed face separates live solid (inward) from removed air: bad=" + wrongSide + "/" + count);
            Check(rounded > count / 5, "rounded contour, not per-cell squares: diagonal=" + rounded + "/" + count);
            // The x band is symmetric about x = 24, about 2.11 m to each side; faces must stay no
            // higher than one cell above the surface.
            Check(minX >= 21.891161f && maxX <= 26.108839f && maxY <= Cell && minY >= -1.0856692f,
                "faces only around the real crater x=[" + minX + "," + maxX + "] y=[" + minY + "," + maxY + "]");

            // Row 123 lies inside the removed region.
            Check(Fr(a, 384, Row(-0.3f)) == 0, "picture hidden in removed cell");
            // The rim cell above the crater must go with the solid it sat on.
            Check(Fr(a, 384, Row(0)) == 0, "no dangling rim above the crater");
            // Column 160 (x = 10) is away from the crater.
            Check(Fr(a, 160, Row(0)) == 255, "approved rim kept away from crater");
            // Row 110 lies just below the crater floor, where green marks the lip.
            Check(Fg(a, 384, Row(-1.1231692f)) > 0, "fracture lip below crater floor");
            // Column 80 keeps red 255 and shows no lip.
            Check(Fg(a, 80, Row(-1)) == 0 && Fr(a, 80, Row(-1)) == 255, "far material untouched");
        }

        /// <summary>
        /// Checks a bridge deck cut free from its single column. Falling chunks keep their source
        /// UVs, motion triggers no rebuild, settled rubble shows it moved, and each live cell is
        /// drawn once.
        /// </summary>
        static void Bridge()
        {
            // Bridge deck on one column; cutting the column detaches the deck, which falls.
            var cells = Cells((x, y) => y < 16 || (x >= 160 && x < 176 && y < Row(0))
                || (x >= 160 && x < 320 && y >= Row(0) && y < Row(1)));
            // Deck rows 128..143 span x 160..319 on a 16-column pillar.
            var (t, d) = Make(cells);
            // Side hit on the pillar with a +x normal at y = -3.
            t.Carve(new MM2LayeredTerrain.Hit { X = 11.194118f, Y = -3f, NormalX = 1 });
            if (t.FallingCount == 0)
            {
                // Fallback second shot, used when one carve did not detach the deck.
                bool reached = t.Sweep(12, -3, 9, -3, MM2Ballistics.ProjectileRadius, out var second);
                Check(reached, "second column shot reaches surviving support");
                t.Carve(second);
            }
            d.Capture(t.RenderCells());
            // The art keeps one falling entry per terrain falling chunk.
            Check(t.FallingCount > 0 && d.Falling.Count == t.FallingCount, "detached material becomes falling chunks: " + t.FallingCount);
            // While falling, each piece's source equals the cell computed from its own X and
            // Row(Y).
            Check(d.Falling.Values.All(list => list.All(p => p.Source == p.X + C * Row(p.Y))), "falling pieces keep original source UV");
            // Falling only feeds collision; NO art rebuild runs during the fall and the live
            // in-place field does not change (only settlement moves art).
            var minY = d.Falling.ToDictionary(p => p.Key, p => p.Value.Min(q => q.Y));
            // Baseline used to tell pure motion apart from structural change.
            int removed = t.RemovedCells, settledBefore = t.SettledChunks, falling = t.FallingCount;
            int steps = 0, guard = 0; var monotonic = true; var stable = true;
            // guard caps the loop at 4000 steps of 1/120 s.
            while (t.FallingCount > 0 && guard++ < 4000)
            {
                int rev = t.Revision; t.Step(1 / 120f);
                // A quiet step changed the revision but left the removed, settled and falling
                // counts alone, so it was motion only.
                if (t.Revision != rev && t.RemovedCells == removed && t.SettledChunks == settledBefore
                    && t.FallingCount == falling)
                {
                    steps++;
                    var expected = new Dictionary<int, float>();
                    // Expected position per body is the lowest bottom among that body's
                    // rectangles.
                    foreach (var r in t.Rectangles())
                        if (r.Body != 0) expected[r.Body] = expected.TryGetValue(r.Body, out var prior) ? Math.Min(prior, r.Bottom) : r.Bottom;
                    // On every 25th quiet step (1, 26, 51, ...), a fresh capture is compared with
                    // the rectangle positions, and d is recaptured.
                    if (steps % 25 == 1)
                    {
                        // A new destruction object, captured once, gives piece positions without
                        // d's history.
                        var capture = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, cells, null);
                        capture.Capture(t.RenderCells());
                        foreach (var kv in capture.Falling)
                        {
                            if (!minY.ContainsKey(kv.Key)) { monotonic = false; continue; }
                            float moved = kv.Value.Min(p => p.Y) - minY[kv.Key], expectedMove = expected[kv.Key] - minY[kv.Key];
                            // The drop in the lowest piece Y must match the rectangle drop within
                            // 1e-4.
                            if (Math.Abs(moved - expectedMove) > 0.0001f) monotonic = false;
                        }
                        if (capture.Falling.Count != d.Falling.Count) monotonic = false;
                        d.Capture(t.RenderCells());
                        // Capturing d during motion must not rebuild the field or destroy cells.
                        if (d.FieldChanged || d.Destroyed.Count != 0) stable = false;
                    }
                }
                else
                {
                    // After a structural change, the counters are rebased and d is recaptured, so
                    // later offsets are measured from here.
                    removed = t.RemovedCells; settledBefore = t.SettledChunks; falling = t.FallingCount;
                    d.Capture(t.RenderCells());
                    minY = d.Falling.ToDictionary(p => p.Key, p => p.Value.Min(q => q.Y));
                }
            }
            Check(steps > 10 && stable, "falling motion changes revision only; no structural rebuild needed (" + steps + " quiet steps)");
            Check(monotonic, "chunk translation from rectangles equals model cell offsets");
            Check(t.FallingCount == 0 && t.SettledChunks > 0, "chunks settle");
            d.Capture(t.RenderCells());
            Check(!d.FieldChanged, "settling moves rubble only; the live in-place field is unchanged");
            // A settled rubble piece's source no longer matches its current cell, which shows it
            // moved.
            Check(d.Rubble.Count > 0 && d.Rubble.All(p => p.Source != p.X + C * Row(p.Y)), "settled rubble keeps displaced source UV: " + d.Rubble.Count);
            // The destroyed count may equal the terrain's lost cells or be zero.
            Check(d.Destroyed.Count == t.LostCells || d.Destroyed.Count == 0, "settle destroys nothing (lost=" + t.LostCells + ")");
            var modelCount = 0; foreach (var c in t.RenderCells()) modelCount++;
            int live = 0; for (int i = 0; i < C * R; i++) if (d.InPlace(i)) live++;
            // Live in-place cells plus rubble pieces must equal the number of model render cells.
            Check(live + d.Rubble.Count == modelCount,
                "every live model cell is drawn exactly once (in place or rubble)");
            // Reload, Reset and Capture together restore the intact bridge.
            t.LoadRegisteredCells(C, R, cells); d.Reset(); d.Capture(t.RenderCells());
            Check(d.RemovedCount == 0 && d.Rubble.Count == 0 && d.Falling.Count == 0 && !d.FieldChanged, "reset restores intact state");
        }

        /// <summary>
        /// Checks spawn resolution: 2v2 and 1v1 ordering, Y snapped to model floors, bodies
        /// standing, and rejection of bad anchor sets.
        /// </summary>
        static void Spawns()
        {
            var cells = Cells((x, y) => y < Row(0));
            var t = new MM2LayeredTerrain(C, R, Cell, Bottom);
            t.LoadRegisteredCells(C, R, cells);
            // The slot 1 anchors sit 0.02 above and 0.01 below the surface, so Resolve has to snap
            // their Y.
            var anchors = new List<MM2ArenaSuiteSpawns.Anchor>
            {
                new MM2ArenaSuiteSpawns.Anchor { Side = 0, Slot = 0, X = 6, Y = 0 },
                new MM2ArenaSuiteSpawns.Anchor { Side = 0, Slot = 1, X = 10, Y = 0.02f },
                new MM2ArenaSuiteSpawns.Anchor { Side = 1, Slot = 0, X = 42, Y = 0 },
                new MM2ArenaSuiteSpawns.Anchor { Side = 1, Slot = 1, X = 38, Y = -0.010f }
            };
            var two = MM2ArenaSuiteSpawns.Resolve(t, anchors, 2, "ground");
            // Unit i has side i / 2 and slot i % 2: units 0 and 1 are side 0, units 2 and 3 are
            // side 1.
            Check(two.Length == 4 && Enumerable.Range(0, 4).All(i => two[i].UnitId == i
                && two[i].Side == i / 2 && two[i].Slot == i % 2), "2v2 MM2Teams order");
            // Each resolved Y must match one of the Floors values at that X within 0.001.
            Check(two.All(s => t.Floors(s.X, MM2LayeredBody.HalfWidth, MM2LayeredBody.Clearance)
                .Any(f => Math.Abs(f - s.Y) < 0.001f)), "2v2 Y is the model's Floors value");
            var one = MM2ArenaSuiteSpawns.Resolve(t, anchors, 1, "ground");
            // Team size 1 keeps slot 0 of each side: x = 6 and x = 42.
            Check(one.Length == 2 && one[0].Side == 0 && one[1].Side == 1
                && one[0].X == 6 && one[1].X == 42, "1v1 uses slot 0 per side");
            // One step of 1/120 s per body; each must be grounded, not crushed, and have Y within
            // 1e-4 of 0.
            foreach (var b in two.Select(s => new MM2LayeredBody(s)))
            { b.Step(t, 1 / 120f); Check(b.Grounded && !b.Crushed && Math.Abs(b.Y) < 0.0001f, "spawned body stands on support"); }
            // Side 1 slot 1 is replaced by an anchor 0.5 m above the ground, and the list is also
            // passed out of order.
            Throws(() => MM2ArenaSuiteSpawns.Resolve(t, new[]
                { anchors[0], anchors[2], new MM2ArenaSuiteSpawns.Anchor { Side = 1, Slot = 1, X = 38, Y = 0.5f }, anchors[1] }, 2, "g"),
                "floating anchor rejected");
            // A teammate at x = 7, right beside the anchor at x = 6.
            Throws(() => MM2ArenaSuiteSpawns.Resolve(t, new[]
                { anchors[0], new MM2ArenaSuiteSpawns.Anchor { Side = 0, Slot = 1, X = 7, Y = 0 }, anchors[2], anchors[3] }, 2, "g"),
                "overlapping teammates rejected");
            Throws(() => MM2ArenaSuiteSpawns.Resolve(t, new[]
                { anchors[0], anchors[2] }, 2, "g"), "missing 2v2 slot rejected");
            // A team size of 3.
            Throws(() => MM2ArenaSuiteSpawns.Resolve(t, anchors, 3, "g"), "3v3 rejected");
            // Crater at x = 10, under side 0 slot 1.
            t.Carve(new MM2LayeredTerrain.Hit { X = 10, Y = MM2Ballistics.ProjectileRadius, NormalY = 1 });
            Throws(() => MM2ArenaSuiteSpawns.Resolve(t, anchors, 2, "g"),
                "anchor over a crater rejected (no full footprint)");
        }

        /// <summary>
        /// Counts a pass only for InvalidOperationException or ArgumentOutOfRangeException. No
        /// exception at all records a failure, and any other exception type propagates out of
        /// Throws.
        /// </summary>
        public static void Throws(Action a, string name)
        {
            try { a(); Check(false, name); } catch (InvalidOperationException) { passed++; }
            catch (ArgumentOutOfRangeException) { passed++; }
        }

        /// <summary>
        /// Field has 4 bytes per cell; red is drawn material.
        /// </summary>
        static byte Fr(MM2ArenaSuiteDestruction d, int x, int y) => d.Field[(x + C * y) * 4];
        /// <summary>
        /// Green marks the fracture lip.
        /// </summary>
        static byte Fg(MM2ArenaSuiteDestruction d, int x, int y) => d.Field[(x + C * y) * 4 + 1];
        /// <summary>
        /// Blue marks the revealed backdrop where material was removed.
        /// </summary>
        static byte Fb(MM2ArenaSuiteDestruction d, int x, int y) => d.Field[(x + C * y) * 4 + 2];
    }
}
