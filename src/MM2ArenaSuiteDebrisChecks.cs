/*
 * Runs a headless check suite for impact debris. It builds a flat ground slab, carves one crater
 * with a shot, lets the destruction view capture the destroyed cells, spawns debris from those
 * cells, and steps every body and dust puff frame by frame while recording statistics. Run fixes
 * the order: bound checks over crater sizes, then the fixture and shot, GroundBelow probes, Spawn,
 * Simulate and its assertions, then a reset and rematch that compares traces, and finally direct
 * checks on Retire, Unsettle and Step. Check adds to static counters that Run zeroes first, so
 * Passed and Failed describe only the latest Run.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Moonmail2
{
    /// <summary>
    /// Headless proof for the debris choreography and the single-pass spawn:
    /// bounded count and body sizes, fast contact (no delayed pop),
    /// restitution-free fragment motion, ground settle, bounded lifetime,
    /// smooth terminal fade (no abrupt vanish), and an identical trace for the
    /// same impact seed.
    /// </summary>
    public static class MM2ArenaSuiteDebrisChecks
    {
        /// <summary>
        /// Grid width and height in cells, passed as the first two arguments to both the terrain
        /// model and the destruction view.
        /// </summary>
        private const int C = 768;
        private const int R = 416;
        /// <summary>
        /// With this cell size and Bottom as the world y of row 0, Row(GroundTop) is (0 - -8) /
        /// 0.0625 = 128, so the slab fills rows 0 to 127.
        /// </summary>
        private const float Cell = 0.0625f;
        private const float Bottom = -8f;
        /// <summary>
        /// Fixed step of one sixtieth of a second for every simulated frame, so Simulate's
        /// 400-frame cap is about 6.67 s.
        /// </summary>
        private const float Dt = 1.0f / 60.0f;
        public const float GroundTop = 0f;

        /// <summary>
        /// Defaults to a no-op so Check can call it safely before Run assigns a logger.
        /// </summary>
        private static Action<string> log = s => { };
        /// <summary>
        /// Zeroed at the start of Run and only changed through Check.
        /// </summary>
        private static int passed, failed;

        public static int Passed => passed;
        public static int Failed => failed;

        /// <summary>
        /// Counts a pass silently and logs only failures, each with a fixed prefix followed by the
        /// check's name.
        /// </summary>
        private static void Check(bool ok, string name)
        {
            if (ok) passed++;
            else
            {
                failed++;
                log("MM2_SUITE_DEBRIS_CHECK_FAIL " + name);
            }
        }

        /// <summary>
        /// Keeps the registered cell list next to the model and view so the rematch can reload the
        /// same ground.
        /// </summary>
        private sealed class Fixture
        {
            public MM2LayeredTerrain Model;
            public MM2ArenaSuiteDestruction View;
            public int[] Cells;
        }

        /// <summary>
        /// Rounds to the nearest row, so a y on a row boundary such as GroundTop yields the number
        /// of rows below it.
        /// </summary>
        private static int Row(float y)
        {
            return (int)Math.Round((y - Bottom) / Cell);
        }

        /// <summary>
        /// One static ground slab filling every row below GroundTop. It is the
        /// registered base the debris settles on.
        /// </summary>
        private static Fixture Ground()
        {
            var cells = new List<int>();
            // Cell index is c + C * r: row-major, with the column varying fastest.
            for (int r = 0; r < Row(GroundTop); r++)
                for (int c = 0; c < C; c++) cells.Add(c + C * r);
            var f = new Fixture { Cells = cells.ToArray(), Model = new MM2LayeredTerrain(C, R, Cell, Bottom) };
            f.Model.LoadRegisteredCells(C, R, f.Cells);
            // The view gets the same grid parameters and cell list as the model, so both start
            // from the same solid set.
            f.View = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, f.Cells, null);
            return f;
        }

        /// <summary>
        /// Carves a hit at height ProjectileRadius with an upward normal, then hands the model's
        /// rendered cells to the view; the checks in Run expect this capture to fill Destroyed and
        /// set ImpactSeed.
        /// </summary>
        private static void Shoot(Fixture f, float x)
        {
            f.Model.Carve(new MM2LayeredTerrain.Hit { X = x, Y = MM2Ballistics.ProjectileRadius, NormalY = 1f });
            f.View.Capture(f.Model.RenderCells());
        }

        /// <summary>
        /// StartY stays index-aligned with Solid because Add is its only writer. Chooser is kept so
        /// Simulate can draw landing dust from the same seeded generator.
        /// </summary>
        private sealed class Sim
        {
            public readonly List<MM2ArenaSuiteDebrisChoreography.Body> Solid = new List<MM2ArenaSuiteDebrisChoreography.Body>();
            public readonly List<MM2ArenaSuiteDebrisChoreography.Dust> Soft = new List<MM2ArenaSuiteDebrisChoreography.Dust>();
            public readonly List<float> StartY = new List<float>();
            public int Chunks, Chips, GroundDust;
            public float OriginTop;
            public float CentroidX, CentroidY;
            public MM2ArenaSuiteDebrisChoreography Chooser;
        }

        /// <summary>
        /// Spawns one impact's debris: one chunk or chip per populated cluster,
        /// extra chips and fine chips, a binding puff and ground dust.
        /// </summary>
        private static Sim Spawn(MM2ArenaSuiteDestruction v)
        {
            // Begin seeds the generator before any Partition, Pick or Range call. The rematch
            // trace comparison depends on these draws keeping the same order.
            var ch = new MM2ArenaSuiteDebrisChoreography();
            var s = new Sim();
            var cells = v.Destroyed;
            int n = cells.Count;
            ch.Begin(v.ImpactSeed);
            var xs = new List<float>();
            var ys = new List<float>();
            // Extreme starting values let the first origin replace both minY and OriginTop.
            float minY = float.MaxValue;
            s.OriginTop = float.MinValue;
            foreach (int idx in cells)
            {
                var o = v.DestroyedOrigins[idx];
                xs.Add(o.X); ys.Add(o.Y);
                s.CentroidX += o.X;
                s.CentroidY += o.Y;
                minY = Math.Min(minY, o.Y);
                s.OriginTop = Math.Max(s.OriginTop, o.Y);
            }
            // Spawn is only called after a capture that destroyed cells, so n is positive here.
            s.CentroidX /= n; s.CentroidY /= n;
            var cluster = new int[n];
            // Partition writes a cluster number for each origin into cluster and returns how many
            // cluster numbers exist.
            int clusters = ch.Partition(xs, ys, cluster);
            var count = new int[clusters];
            var sx = new float[clusters];
            var sy = new float[clusters];
            // Sums the cell count and coordinates per cluster, so each cluster's launch point is
            // the mean of its origins.
            for (int i = 0; i < n; i++)
            {
                count[cluster[i]]++; sx[cluster[i]] += xs[i]; sy[cluster[i]] += ys[i];
            }
            for (int cl = 0; cl < clusters; cl++)
            {
                // A cluster number that got no cells is skipped, so it neither spawns a body nor
                // divides by zero.
                if (count[cl] == 0) continue;
                float px = sx[cl] / count[cl], py = sy[cl] / count[cl];
                // Radius grows with the square root of the cell count, e.g. 9 cells give 3 *
                // 0.0625 * 0.55 = 0.103125.
                float rad = (float)Math.Sqrt(count[cl]) * Cell * 0.55f;
                // Clusters with at least MinChunkCells cells become chunks whose second size is
                // 0.6 of the radius; smaller clusters become a single chip.
                if (count[cl] >= MM2ArenaSuiteDebrisChoreography.MinChunkCells)
                {
                    Add(s, ch.LaunchChunk(px, py, s.CentroidX, s.CentroidY, rad, rad * 0.6f));
                    s.Chunks++;
                }
                else
                {
                    Add(s, ch.LaunchChip(px, py, s.CentroidX, s.CentroidY, rad, false));
                    s.Chips++;
                }
            }
            int chipCount = MM2ArenaSuiteDebrisChoreography.ChipCount(n);
            int fineCount = MM2ArenaSuiteDebrisChoreography.FineCount(n);
            // The first chipCount draws are regular chips with radius 0.035 to 0.08; the remaining
            // fineCount draws get radius 0.014 to 0.028 and a true flag. Each draw calls Pick and
            // then Range.
            for (int i = 0; i < chipCount + fineCount; i++)
            {
                int p = ch.Pick(n);
                Add(s, ch.LaunchChip(xs[p], ys[p], s.CentroidX, s.CentroidY,
                    i < chipCount ? ch.Range(0.035f, 0.08f) : ch.Range(0.014f, 0.028f),
                    i >= chipCount));
                s.Chips++;
            }
            // One binding puff at the crater centroid, sized from the cell count and Cell.
            s.Soft.Add(ch.BindingPuff(s.CentroidX, s.CentroidY, n, Cell));
            s.GroundDust = MM2ArenaSuiteDebrisChoreography.GroundDustCount(n);
            for (int i = 0; i < s.GroundDust; i++)
            {
                int p = ch.Pick(n);
                // Each ground dust puff uses a random origin's x and starts its ground search at
                // the lowest origin y, reaching down at most 1.5.
                s.Soft.Add(ch.GroundDust(xs[p], v.GroundBelow(xs[p], minY, 1.5f), s.CentroidX));
            }
            s.Chooser = ch;
            return s;
        }

        /// <summary>
        /// Records the spawn height so Simulate can measure each body's rise above where it
        /// started.
        /// </summary>
        private static void Add(Sim s, MM2ArenaSuiteDebrisChoreography.Body b)
        {
            s.Solid.Add(b);
            s.StartY.Add(b.Y);
        }

        /// <summary>
        /// Holds maxima, counts and completion times gathered by Simulate, plus a position trace
        /// sampled every 20th frame.
        /// </summary>
        private sealed class Stats
        {
            public float MaxDelayChunk, MaxDelayChip;
            public float MaxChunkRise, MaxChipRise, BounceRise;
            public float MaxAlphaStep, LastAlpha;
            public float MaxDustAlphaStep, LastDustAlpha;
            public float DustMaxAboveGround;
            public float SolidDoneAt, SoftDoneAt;
            public float MaxSpeed;
            public int MovingBy100ms;
            public int ChunksRested, ChipsRested, Landings, LandingPuffs;
            public int DustBelowGround;
            public string Trace = "";
            public string Summary()
            {
                return "rested=" + ChunksRested + "+" + ChipsRested
                     + " solidDone=" + SolidDoneAt.ToString("0.00") + "s"
                     + " dustDone=" + SoftDoneAt.ToString("0.00") + "s"
                     + " chunkRise=" + MaxChunkRise.ToString("0.000")
                     + " bounce=" + BounceRise.ToString("0.0000");
            }
        }

        /// <summary>
        /// Steps all solid bodies and then all dust for up to 400 frames, ending early on the first
        /// frame where nothing is still alive. The terrain is only queried through Sweep, which
        /// lets Run check that the revision is unchanged.
        /// </summary>
        private static Stats Simulate(MM2LayeredTerrain model, Sim sim)
        {
            // Adapts model.Sweep to the choreography's Sweep delegate by copying the hit point and
            // normal into out parameters.
            var sweep = new MM2ArenaSuiteDebrisChoreography.Sweep(SweepTerrain);
            bool SweepTerrain(float ax, float ay, float bx, float by, float rad,
                     out float hx, out float hy, out float nx, out float ny)
            {
                MM2LayeredTerrain.Hit h;
                bool hit = model.Sweep(ax, ay, bx, by, rad, out h);
                hx = h.X; hy = h.Y; nx = h.NormalX; ny = h.NormalY;
                return hit;
            }

            var s = new Stats();
            var trace = new StringBuilder();
            // The solid count is fixed for the whole run; only Soft grows, when chunk landings add
            // puffs.
            int n = sim.Solid.Count;
            var alive = new bool[n];
            var held = new bool[n];
            var heldY = new float[n];
            // Alpha starts at 1 so the first frame's drop is measured against full opacity.
            var alpha = new float[n];
            for (int i = 0; i < n; i++)
            {
                alive[i] = true;
                alpha[i] = 1f;
                var body = sim.Solid[i];
                // Records the largest launch hold separately for chunks and chips, for the
                // fast-contact check.
                if (body.Chunk) s.MaxDelayChunk = Math.Max(s.MaxDelayChunk, body.Delay);
                else s.MaxDelayChip = Math.Max(s.MaxDelayChip, body.Delay);
            }
            var dust = sim.Soft;
            var dAlive = new bool[dust.Count];
            var dAlpha = new float[dust.Count];
            for (int i = 0; i < dust.Count; i++) dAlive[i] = true;
            float t = 0f;
            for (int frame = 0; frame < 400; frame++)
            {
                t += Dt;
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    if (!alive[i]) continue;
                    var b = sim.Solid[i];
                    int wasContacts = b.Contacts;
                    bool landed;
                    // A false return means the body has expired. The alpha kept from its previous
                    // frame becomes the candidate for LastAlpha, and the current time extends
                    // SolidDoneAt.
                    if (!MM2ArenaSuiteDebrisChoreography.Step(ref b, Dt, sweep, -9f, out landed))
                    {
                        alive[i] = false;
                        s.LastAlpha = Math.Max(s.LastAlpha, alpha[i]);
                        s.SolidDoneAt = Math.Max(s.SolidDoneAt, t);
                        continue;
                    }
                    any = true;
                    if (landed)
                    {
                        s.Landings++;
                        if (b.Chunk)
                        {
                            s.ChunksRested++;
                            s.LandingPuffs++;
                            // Landing dust sits at the chunk's bottom, Y - Contact. The dust
                            // arrays are resized to stay parallel to Soft, and the new puff is
                            // marked alive. Because the dust loop reads Soft.Count each pass, the
                            // puff is also stepped in this same frame.
                            sim.Soft.Add(sim.Chooser.LandingDust(b.X, b.Y - b.Contact, b.Radius));
                            Array.Resize(ref dAlive, sim.Soft.Count);
                            Array.Resize(ref dAlpha, sim.Soft.Count);
                            dAlive[sim.Soft.Count - 1] = true;
                        }
                        else s.ChipsRested++;
                    }
                    // The first frame with contacts sets a baseline height. After that, BounceRise
                    // tracks any height above the lowest point seen since contact, and the
                    // baseline follows the body down.
                    if (b.Contacts > 0 && wasContacts == 0) { held[i] = true; heldY[i] = b.Y; }
                    if (held[i])
                    {
                        s.BounceRise = Math.Max(s.BounceRise, b.Y - heldY[i]);
                        heldY[i] = Math.Min(heldY[i], b.Y);
                    }
                    // Frame 5 is the sixth step, t = 6/60 = 0.1 s, with a small tolerance for
                    // accumulated float error. Only bodies still alive and past their Delay at
                    // that frame are counted.
                    if (t <= 0.1001f && b.Age >= b.Delay && frame == 5)
                        s.MovingBy100ms++;
                    float rise = b.Y - sim.StartY[i];
                    if (b.Chunk) s.MaxChunkRise = Math.Max(s.MaxChunkRise, rise);
                    else s.MaxChipRise = Math.Max(s.MaxChipRise, rise);
                    s.MaxSpeed = Math.Max(s.MaxSpeed, (float)Math.Sqrt(b.VX * b.VX + b.VY * b.VY));
                    float a = MM2ArenaSuiteDebrisChoreography.Alpha(in b);
                    // Measures the per-frame alpha drop. A rising alpha gives a negative value and
                    // never raises the maximum.
                    s.MaxAlphaStep = Math.Max(s.MaxAlphaStep, alpha[i] - a);
                    alpha[i] = a;
                    // Writes the stepped body back into the list so the next frame continues from
                    // it.
                    sim.Solid[i] = b;
                    // Samples every 20th frame at four decimals. The rematch requires this string
                    // to match exactly.
                    if (frame % 20 == 0)
                        trace.Append(i).Append(':').Append(b.X.ToString("0.0000")).Append(',')
                             .Append(b.Y.ToString("0.0000")).Append(';');
                }
                for (int i = 0; i < sim.Soft.Count; i++)
                {
                    if (!dAlive[i]) continue;
                    var d = sim.Soft[i];
                    if (!MM2ArenaSuiteDebrisChoreography.StepDust(ref d, Dt))
                    {
                        dAlive[i] = false;
                        s.LastDustAlpha = Math.Max(s.LastDustAlpha, dAlpha[i]);
                        s.SoftDoneAt = Math.Max(s.SoftDoneAt, t);
                        continue;
                    }
                    any = true;
                    float a = MM2ArenaSuiteDebrisChoreography.DustAlpha(in d);
                    s.MaxDustAlphaStep = Math.Max(s.MaxDustAlphaStep, dAlpha[i] - a);
                    dAlpha[i] = a;
                    // Only grounded dust whose age is not negative is compared with its GroundY,
                    // using a 1e-4 tolerance for the below-ground count.
                    if (d.Grounded && d.Age >= 0f)
                    {
                        if (d.Y < d.GroundY - 1e-4f) s.DustBelowGround++;
                        s.DustMaxAboveGround = Math.Max(s.DustMaxAboveGround, d.Y - d.GroundY);
                    }
                    sim.Soft[i] = d;
                }
                // Ends the run once no body or puff stepped this frame.
                if (!any) break;
            }
            s.Trace = trace.ToString();
            return s;
        }

        public static bool Run(Action<string> logger)
        {
            // A null logger is replaced by a no-op so logging never needs a null check.
            log = logger ?? (s => { });
            passed = failed = 0;

            // Every crater size: 3-7 readable chunks, at most 25 solid and 14
            // soft pieces per impact.
            bool bounded = true;
            // Tests every size from 1 to 199 cells, then every 37th size up to 20000. Soft pieces
            // are one binding puff, the ground dust, one landing puff per chunk, and the glints.
            for (int n = 1; n <= 20000; n += n < 200 ? 1 : 37)
            {
                int chunks = MM2ArenaSuiteDebrisChoreography.ChunkCount(n);
                int solid = chunks + MM2ArenaSuiteDebrisChoreography.ChipCount(n) + MM2ArenaSuiteDebrisChoreography.FineCount(n);
                int soft = 1 + MM2ArenaSuiteDebrisChoreography.GroundDustCount(n)
                         + chunks + MM2ArenaSuiteDebrisChoreography.GlintCount(n, true);
                bounded &= chunks >= MM2ArenaSuiteDebrisChoreography.MinChunks && chunks <= MM2ArenaSuiteDebrisChoreography.MaxChunks && solid <= MM2ArenaSuiteDebrisChoreography.MaxSolidPerImpact && soft <= MM2ArenaSuiteDebrisChoreography.MaxSoftPerImpact;
            }
            Check(bounded, "every crater size: 3-7 chunks, solid <= " + MM2ArenaSuiteDebrisChoreography.MaxSolidPerImpact
                + ", soft <= " + MM2ArenaSuiteDebrisChoreography.MaxSoftPerImpact + " per impact");

            var f = Ground();
            // The model's cell-count drop across the shot is the number of removed cells that the
            // view must report.
            int solidBefore = f.Model.CellCount;
            Shoot(f, 24f);
            int removed = solidBefore - f.Model.CellCount;
            Check(f.View.Destroyed.Count == removed && removed > 0,
                "destroyed sources match the model's removed cells (" + f.View.Destroyed.Count + "/" + removed + ")");
            // One destructive capture since construction should give a nonzero seed and an impact
            // count of 1.
            Check(f.View.ImpactSeed != 0 && f.View.ImpactsSinceReset == 1,
                "impact seed set on a destructive capture");

            // GroundBelow lands every destroyed cell on the registered surface
            // beneath its own column: the in-place material the chunk settles on.
            int firstSeed = f.View.ImpactSeed;
            // For each destroyed cell, the surface must not be above the origin, must have solid
            // half a cell below it, and must have empty space half a cell above it.
            bool belowOk = true;
            int checkedCells = 0;
            foreach (int idx in f.View.Destroyed)
            {
                var o = f.View.DestroyedOrigins[idx];
                float g = f.View.GroundBelow(o.X, o.Y, 1.5f);
                checkedCells++;
                belowOk &= g <= o.Y + 1e-4f
                    && f.View.SolidAt(o.X, g - Cell / 2)
                    && !f.View.SolidAt(o.X, g + Cell / 2);
            }
            Check(belowOk, "GroundBelow lands on the in-place surface under every destroyed cell (" + checkedCells + ")");
            // The first call starts 5 above a surface at 0 with only 0.5 reach. The second uses x
            // = -3, which the check names as off grid. Both must return the input y unchanged.
            Check(f.View.GroundBelow(1f, 5f, 0.5f) == 5f && f.View.GroundBelow(-3f, 1f, 9f) == 1f,
                "GroundBelow returns y when no static ground is in reach / off grid");
            // Starting 0.2 inside the slab, the search must climb to GroundTop.
            Check(Math.Abs(f.View.GroundBelow(2f, GroundTop - 0.20f, 1f) - GroundTop) < 1e-4f,
                "GroundBelow from inside solid walks up to its surface");

            // Play the impact back and check the choreography.
            int revBefore = f.Model.Revision;
            int cellsBefore = f.Model.CellCount;
            var sim = Spawn(f.View);
            // Taken before simulation, so it excludes landing puffs, which are counted separately
            // in stats.LandingPuffs.
            int softBefore = sim.Soft.Count;
            var stats = Simulate(f.Model, sim);
            log("debris impact: removed=" + removed + " chunks=" + sim.Chunks + " chips=" + sim.Chips
                + " groundDust=" + sim.GroundDust + " solid=" + sim.Solid.Count + " soft=" + softBefore
                + "+" + stats.LandingPuffs + " " + stats.Summary());
            Check(sim.Chunks >= MM2ArenaSuiteDebrisChoreography.MinChunks && sim.Chunks <= MM2ArenaSuiteDebrisChoreography.MaxChunks, "a handful of readable chunks (" + sim.Chunks + ")");
            Check(sim.Solid.Count <= MM2ArenaSuiteDebrisChoreography.MaxSolidPerImpact && softBefore + stats.LandingPuffs <= MM2ArenaSuiteDebrisChoreography.MaxSoftPerImpact,
                "bounded spawn for the real crater");
            bool terrainUnchanged = f.Model.Revision == revBefore && f.Model.CellCount == cellsBefore;
            Check(terrainUnchanged, "choreography never mutates terrain/collision (revision " + revBefore + " -> " + f.Model.Revision + ")");
            // Chunks may hold up to 0.1 s and chips up to 0.03 s. Every solid piece must also be
            // counted as moving at the 0.1 s frame.
            Check(stats.MaxDelayChunk <= 0.10001f && stats.MaxDelayChip <= 0.03001f
                  && stats.MovingBy100ms == sim.Solid.Count,
                "fast contact: every piece is moving by 100 ms (chunk hold <= "
                + stats.MaxDelayChunk.ToString("0.000") + " s)");
            Check(stats.MaxChunkRise <= 0.10f && stats.MaxChipRise <= 0.50f,
                "no fountain: chunk rise " + stats.MaxChunkRise.ToString("0.000")
                + " m, chip rise " + stats.MaxChipRise.ToString("0.000") + " m");
            Check(stats.BounceRise <= 0.005f,
                "zero restitution: no piece rises after touching ground ("
                + stats.BounceRise.ToString("0.0000") + " m)");
            // At least three quarters of the chunks must rest, using integer division, and never
            // fewer than one; e.g. 5 chunks need 5 * 3 / 4 = 3.
            Check(stats.ChunksRested >= Math.Max(1, sim.Chunks * 3 / 4),
                "chunks come to rest on the ground (" + stats.ChunksRested + "/" + sim.Chunks + ")");
            // Every landing is counted as either a rested chunk or a rested chip, and only chunks
            // add landing puffs.
            Check(stats.Landings == stats.ChunksRested + stats.ChipsRested
                  && stats.LandingPuffs <= sim.Chunks,
                "one landing per rested piece; landing puffs only for chunks ("
                + stats.LandingPuffs + ")");
            // Smooth fade: no terminal alpha step, every body fully faded out
            // before it leaves the world.
            Check(stats.MaxAlphaStep <= 0.10f && stats.LastAlpha <= 0.06f,
                "no abrupt vanish: alpha step " + stats.MaxAlphaStep.ToString("0.000")
                + "/frame, last " + stats.LastAlpha.ToString("0.000"));
            Check(stats.MaxDustAlphaStep <= 0.08f && stats.LastDustAlpha <= 0.05f,
                "dust fades smoothly (step " + stats.MaxDustAlphaStep.ToString("0.000")
                + ", last " + stats.LastDustAlpha.ToString("0.000") + ")");
            Check(stats.DustBelowGround == 0 && stats.DustMaxAboveGround <= 0.25f,
                "ground dust hugs and settles on the ground (max "
                + stats.DustMaxAboveGround.ToString("0.000") + " m above)");
            Check(stats.SolidDoneAt <= 2.6166666f
                  && stats.SoftDoneAt <= 2f,
                "bounded lifetime: solid gone by " + stats.SolidDoneAt.ToString("0.00")
                + " s, dust by " + stats.SoftDoneAt.ToString("0.00") + " s");
            Check(stats.MaxSpeed <= 14.860001f,
                "speeds bounded");

            // Rematch: same shot -> same impact seed -> identical trace.
            f.Model.LoadRegisteredCells(C, R, f.Cells);
            // Reset follows the terrain reload so the view matches the fresh ground before the
            // rematch shot.
            f.View.Reset();
            Check(f.View.ImpactSeed == 0 && f.View.ImpactsSinceReset == 0 && f.View.Destroyed.Count == 0,
                "reset clears impact seed and destroyed list");
            // Same position on identical ground, so the view should derive the same seed as the
            // first shot.
            Shoot(f, 24f);
            Check(f.View.ImpactSeed == firstSeed, "rematch: same shot gives the same impact seed");
            // Spawn creates a fresh choreography seeded from the view, so equal seeds should
            // reproduce the first run's trace exactly.
            var stats2 = Simulate(f.Model, Spawn(f.View));
            Check(stats2.Trace == stats.Trace, "rematch: identical choreography trace");

            // No reset happens before this second shot, so the impact count should reach 2 and the
            // seed should differ from the previous one.
            int secondSeed = f.View.ImpactSeed;
            Shoot(f, 30f);
            Check(f.View.ImpactSeed != 0 && f.View.ImpactSeed != secondSeed && f.View.ImpactsSinceReset == 2,
                "a second impact gets its own seed");

            // A capture that removed nothing spawns no debris.
            f.View.Capture(f.Model.RenderCells());
            // Capturing unchanged cells removes nothing, so the destroyed list must be empty and
            // the seed must be back to zero.
            Check(f.View.Destroyed.Count == 0 && f.View.ImpactSeed == 0,
                "a non-destructive capture spawns nothing");

            // Theater guards: eviction retires through a bounded fade tail
            // (never a hard pop), and re-falls cannot extend life past the hard
            // cap.
            var ev = new MM2ArenaSuiteDebrisChoreography.Body { Life = 2f, Age = 0.30f, Delay = 0.05f };
            // A body 0.3 s into a 2 s life is retired. Its life must be cut to 0.75 while its
            // alpha is still near full, so it fades instead of vanishing.
            MM2ArenaSuiteDebrisChoreography.Retire(ref ev);
            Check(Math.Abs(ev.Life - 0.75f) < 1e-5f
                  && MM2ArenaSuiteDebrisChoreography.Alpha(in ev) > 0.99f,
                "eviction retires through the fade tail, not a pop");
            var re = new MM2ArenaSuiteDebrisChoreography.Body { Life = 1.5f, Age = 3.0f, Settled = true };
            // Ten re-falls, each adding 0.4 s of age, try to extend the life repeatedly. Life must
            // stay within 3.6.
            for (int i = 0; i < 10; i++)
            {
                MM2ArenaSuiteDebrisChoreography.Unsettle(ref re);
                re.Settled = true;
                re.Age += 0.4f;
            }
            Check(re.Life <= 3.60001f, "re-falls never extend life past HardLife (" + re.Life + ")");
            // A piece that falls below the floor retires through the tail.
            var fall = new MM2ArenaSuiteDebrisChoreography.Body
            {
                X = 1f, Y = -50f, Life = 2f, Delay = 0f, Contact = 0.02f,
            };
            {
                // With no sweep delegate and a floor at -20, a body already at -50 must have its
                // life cut to at most its age plus FadeTail.
                MM2ArenaSuiteDebrisChoreography.Step(ref fall, Dt, null, -20f, out _);
                Check(fall.Life <= fall.Age + MM2ArenaSuiteDebrisChoreography.FadeTail + 1e-5f, "below-floor pieces retire through the fade tail");
            }

            // Logs one summary line with a success or failure tag and the counts. The return value
            // is true only when no check failed.
            log((failed == 0 ? "MM2_SUITE_DEBRIS_CHECKS_OK" : "MM2_SUITE_DEBRIS_CHECKS_FAILED") +
                " passed=" + passed + " failed=" + failed);
            return failed == 0;
        }
    }
}
