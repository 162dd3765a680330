/*
 * Runs self-checks on the layered destructible terrain. Each check builds a small synthetic map or
 * loads registered cells, fires simulated blasts, lets debris settle, and counts passes and
 * failures through a shared log callback. Run covers a single crater's volume, three blast
 * scenarios, an authored deck, a thin tower and a fracture-face slot. RunRegistered runs the blast
 * scenario on a loaded arena. Scenario compares occupancy snapshots, using Uncovered to find cells
 * that no solid k×k square covers. The logger and counters are static and are reset at the start
 * of each run, so runs must not overlap.
 */
using System;
using System.Collections.Generic;
using Moonmail2;

namespace Moonmail2 {
/// <summary>
/// Repeatable probes for the damage-noise remnant/floating-skin contract:
/// overlapping carves, edge blasts, overhang lips, supported authored decks,
/// real gravity settling, and the terrain reader's carrier/skin classification.
/// All checks run through MM2LayeredTerrain.
/// </summary>
public static class MM2TerrainRemnantChecks {
	/// <summary>
	/// The grid is 768×416 cells of 0.0625 m, so 48 m wide and 26 m tall, spanning y = -8 to 18.
	/// </summary>
	const int C = 768, R = 416;
	const float Cell = 0.0625f;
	const float Bottom = -8f;
	/// <summary>
	/// 0.375 m is 6 cells; Scenario turns it into k = floor(6 + 1e-9) = 6, and the epsilon guards
	/// against float rounding just below 6.
	/// </summary>
	const float MinRemnant = 0.375f;

	static System.Action<string> log = _ => { };
	static int passed, failed;

	static void Check(bool ok, string name) {
		if (ok) { passed++; return; }
		failed++; log("MM2_TERRAIN_REMNANT_CHECK_FAIL " + name);
	}

	public static bool Run(System.Action<string> logger) {
		// A null logger is replaced with a no-op so the checks can always log.
		log = logger ?? (_ => { }); passed = failed = 0;
		// A single flat crater keeps the exact 33%-reduced volume.
		float rField = MM2Ballistics.ProjectileRadius;
		MM2LayeredTerrain ground = Ground();
		// Carves at x 24, resting on the flat ground at projectile-radius height with an upward
		// normal; exactly 840 removed cells are expected.
		int removed = ground.Carve(new MM2LayeredTerrain.Hit{ X = 24, Y = rField, NormalY = 1 });
		Check(removed == 840, "single flat crater keeps the 33%-reduced volume (removed "
			+ removed + ", expected 840)");
		// Each tuple is (x, lean); Blast turns lean into a slanted sweep path.
		Scenario("repeated overlapping", Ground(), new[]{
			(20f, 0f), (21.30f, 0f), (22.50f, -0.4f), (21.90f, 0.5f),
			(20.70f, -0.6f), (23.40f, 0.7f), (21.60f, 0f)});
		// Ground plus a 4 m by 3 m block at x 30..34; the shots work at its edges.
		Scenario("edge blasts", Build(m => { m.Fill(0, Bottom, 48, 0); m.Fill(30, 0, 34, 3); }),
			new[]{
			(34.60f,  0.7071f), (34.60f, 0.7071f), (33.50f, 0f),
			(35.50f,  0.95f), (29.40f, -0.7071f), (34.20f, 0.5f), (30.50f, 0f)});
		// A 1.5 m post at x 10..11.5 carries a slab from x 10 to 18 at 3..4.5 m, leaving an
		// overhang that the shots chip at.
		Scenario("overhang lip", Build(m => {
			m.Fill(0, Bottom, 48, 0); m.Fill(10, 0, 11.5f, 3); m.Fill(10, 3, 18, 4.5f);
		}), new[]{(17.8f, 0f), (17.2f, 0.6f), (18.3f, 0.8f), (16.4f, 0f), (17f, 0.4f)});

		// 2. Supported authored decks (valid imported terrain) survive nearby
		// damage intact; a deck hit keeps both supported ends.
		MM2LayeredTerrain d = Build(m => {
			m.Fill(0, Bottom, 48, 0);
			// Two 0.75 m pillars, 2 m tall, carry a 0.25 m deck from x 5 to 10.
			m.Fill(5, 0, 5.75f, 2); m.Fill(9.25f, 0, 10, 2); m.Fill(5, 2, 10, 2.25f);
		});
		// Baseline is 80 columns × 4 rows = 320 deck cells.
		int deck0 = Count(d, 5, 10, 2f, 2.25f);
		Blast(d, 12.40f, 0.0f); Blast(d, 13.20f, 0.3f); Settle(d);
		int supported = Count(d, 5, 10, 2f, 2.25f);
		Check(supported == deck0, "authored .25 m deck intact after nearby repeated blasts");
		// A direct hit mid-deck passes only if deck cells remain over both pillar spans, x 5..6
		// and 9..10.
		Blast(d, 7.50f, 0.0f); Settle(d);
		int caught = Count(d, 5, 10, 2f, 2.25f);
		Check(caught > 0 && Count(d, 5, 6, 2f, 2.25f) > 0 && Count(d, 9, 10, 2f, 2.25f) > 0,
			"deck hit keeps both supported deck ends (" + caught + "/" + deck0 + ")");

		// A supported .5 m wide, 6 m tall tower stays standing after a nearby blast.
		MM2LayeredTerrain t = Build(m => { m.Fill(0, Bottom, 48, 0); m.Fill(26, 0, 26.5f, 6); });
		Blast(t, 28.6f, 0); Settle(t);
		// The reference is the same tower built alone, counted over y 1..6, so every cell above 1
		// m must still stand.
		Check(Count(t, 26, 26.5f, 1, 6) == Count(Build(
			m => m.Fill(26, 0, 26.5f, 6)), 26, 26.5f, 1, 6),
			"nearby blast leaves a .5 m tower standing");
		SlotFacade();

		log((failed == 0 ? "MM2_TERRAIN_REMNANT_CHECKS_OK" : "MM2_TERRAIN_REMNANT_CHECKS_FAILED")
			+ " passed=" + passed + " failed=" + failed);
		return failed == 0;
	}

	/// <summary>
	/// Loads a registered arena's collision cells and runs the repeated-blast
	/// remnant/floating-skin scenario on it.
	/// </summary>
	public static bool RunRegistered(string name, int[] cells, float[] xs, System.Action<string> logger) {
		// Reset per run, as in Run.
		log = logger ?? (_ => { }); passed = failed = 0;
		var m = new MM2LayeredTerrain(C, R, Cell, Bottom);
		m.LoadRegisteredCells(C, R, cells);
		// This assumes the cell list has no duplicates; otherwise the count falls short.
		Check(m.CellCount == cells.Length, name + ": registration loads every collision cell");
		var shots = new List<(float, float)>();
		// Each listed x gives four shots: straight, +0.9 m leaning right, -0.8 m leaning left, and
		// +0.3 m straight.
		foreach (var x in xs) {
			shots.Add((x, 0f)); shots.Add((x + .9f, 0.45f));
			shots.Add((x - .8f, -0.5f)); shots.Add((x + .3f, 0f));
		}
		Scenario(name, m, shots.ToArray(), cells);
		log((failed == 0 ? "MM2_TERRAIN_REMNANT_ARENA_OK " : "MM2_TERRAIN_REMNANT_ARENA_FAILED ")
			+ name + " passed=" + passed + " failed=" + failed);
		return failed == 0;
	}

	static void Scenario(string name, MM2LayeredTerrain m, (float x, float lean)[] shots,
			int[] registered = null) {
		// The before snapshot must come before any blast so that already-thin authored geometry
		// can be told apart from damage.
		bool[] before = Snapshot(m);
		int cells0 = m.CellCount;
		int removed = 0, count = 0;
		foreach (var s in shots) { removed += Blast(m, s.x, s.lean); count++; }
		Settle(m);
		bool[] after = Snapshot(m);
		int k = (int)System.Math.Floor(MinRemnant / Cell + 1e-9);
		bool[] uBefore = Uncovered(before, k);
		bool[] uAfter = Uncovered(after, k);
		// Maps each body-0 render cell's current grid index to its Source index; when the two
		// differ, the cell has moved since capture.
		Dictionary<int, int> cellBefore = new Dictionary<int, int>();
		foreach (var rc in m.RenderCells())
			if (rc.Body == 0) cellBefore[rc.X + C * (int)System.Math.Round((rc.Y - Bottom) / Cell)] = rc.Source;
		int bad = 0, tops = 0, first = C, last = -1, rubble = 0, moved = 0;
		// The outer border rows and columns are skipped.
		for (int y = 1; y < R; y++) for (int x = 1; x < C - 1; x++) {
			int i = x + C * y;
			if (!after[i] || !uAfter[i]) continue;
			int src;
			if (!cellBefore.TryGetValue(i, out src)) src = -1;
			// A thin cell is accepted only when its source cell was occupied and already thin
			// before the blasts.
			if (src >= 0 && src < uBefore.Length && before[src] && uBefore[src]) {
				// Thin authored geometry that moved as settled debris.
				if (src != i) moved++;
			} else {
				// Otherwise it counts as damage-made thin rock, and as a standable top when the
				// cell above is empty.
				bad++; if (x < first) first = x; if (x > last) last = x;
				if (src != i) rubble++;
				if (y + 1 < R && !after[i + C]) tops++;
			}
		}
		log("remnant " + name + ": shots=" + count + " removed=" + removed
			+ " cells " + cells0 + "->" + m.CellCount + " thinRemnantCells=" + bad
			+ " standableThinTops=" + tops + (bad > 0
				? " x=" + (first * Cell).ToString("0.00") + ".."
					+ ((last + 1) * Cell).ToString("0.00") + " settledDebris=" + rubble : "")
			+ " movedAuthoredThin=" + moved + " falling=" + m.FallingCount);
		Check(removed > 0, name + ": blasts removed real terrain");
		Check(m.FallingCount == 0, name + ": debris settles under real gravity");
		Check(bad == 0, name + ": no damage-made rock thinner than " + MinRemnant
			+ " m remains (" + bad + " cells, " + tops + " standable tops)");
		// Carrier truth: no floor report sits on a thin remnant.
		int misreport = 0;
		// Samples x every 0.25 m and maps each reported floor height to the cell just below it.
		// Example: fy = 0 gives round(128) - 1 = 127, the top row of ground filled to y = 0.
		for (float fx = .5f; fx < C * Cell - .5f; fx += .25f)
			foreach (float fy in m.Floors(fx, 0.30f, 1.2f)) {
				int cx = (int)System.Math.Floor(fx / Cell);
				int cry = (int)System.Math.Round((fy - Bottom) / Cell) - 1;
				int ii = cx + C * cry;
				// Only floors resting on cells that are now thin are checked.
				if (cry < 1 || cry >= R || !after[ii] || !uAfter[ii]) continue;
				int src2;
				if (!cellBefore.TryGetValue(ii, out src2)) misreport++;
				else if (src2 < 0 || src2 >= uBefore.Length || !before[src2] || !uBefore[src2]) misreport++;
			}
		Check(misreport == 0, name + ": no carrier floor reported on a thin remnant (" + misreport + ")");
	}

	/// <summary>
	/// A slot cleared through a solid block: fracture faces bounded by the solid
	/// test must keep reaching both walls without painting across the slot's midline.
	/// </summary>
	static void SlotFacade() {
		// A 128-row solid block spans the full width, and a 6-column slot at columns 384..389 is
		// cleared 24 rows down from its top; all cells stay collision cells, but the slot is left
		// out of the render capture.
		int top = 128;
		int slotLeft = 384, slotRight = slotLeft + 6;
		int depth = 24;
		var cells = new List<int>();
		var render = new List<MM2LayeredTerrain.RenderCell>();
		for (int y = 0; y < top; y++)
			for (int x = 0; x < C; x++) {
				cells.Add(x + C * y);
				if (x < slotLeft || x >= slotRight || y < top - depth)
					render.Add(new MM2LayeredTerrain.RenderCell(x, Bottom + y * Cell, x + C * y, 0));
			}
		var destruction = new MM2ArenaSuiteDestruction(C, R, Cell, Bottom, cells.ToArray(), null);
		destruction.Capture(render);
		// The slot midline is (384 + 390) / 2 × 0.0625 = 24.1875 m.
		float mid = (slotLeft + slotRight) * 0.5f * Cell;
		// This is 5, so rows 5 through 21 are tested, which is the 17 reported by the log line.
		int floorRise = (int)System.Math.Ceiling(4.48f);
		Func<MM2ArenaSuiteFractureFaces, int> paintedRows = f => {
			int rows = 0;
			for (int row = floorRise; row < depth - 2; row++) {
				float y = Bottom + (top - depth + row + 0.5f) * Cell;
				for (int tri = 0; tri + 2 < f.Triangles.Count; tri += 3) {
					var a = f.Vertices[f.Triangles[tri]];
					var b = f.Vertices[f.Triangles[tri + 1]];
					var c = f.Vertices[f.Triangles[tri + 2]];
					// Triangles with any vertex Depth above 1 are ignored; a row counts once if
					// any remaining triangle covers the midline point.
					if (!(a.Depth > 1f) && !(b.Depth > 1f) && !(c.Depth > 1f) && Inside(mid, y, a, b, c)) {
						rows++;
						break;
					}
				}
			}
			return rows;
		};
		var unbounded = new MM2ArenaSuiteFractureFaces();
		// The same contour is built twice, once unbounded and once bounded by destruction.SolidAt,
		// so only the bounding differs.
		unbounded.Build(destruction.Contour, null);
		var bounded = new MM2ArenaSuiteFractureFaces();
		bounded.Build(destruction.Contour, destruction.SolidAt);
		int paintedUnbounded = paintedRows(unbounded);
		int paintedBounded = paintedRows(bounded);
		log("facade slot: midline rows painted unbounded=" + paintedUnbounded + " bounded=" + paintedBounded
			+ " of " + (depth - 2 - floorRise) + " segments=" + bounded.Segments);
		// Bounding must keep the same nonzero segment count, meaning both walls still get faces.
		Check(bounded.Segments > 0 && bounded.Segments == unbounded.Segments,
			"slot: both walls still get fracture faces");
		Check(paintedBounded == 0, "slot: fracture cavity never closes the cleared slot ("
			+ paintedBounded + " midline rows painted)");
	}

	static bool Inside(float x, float y, MM2ArenaSuiteFractureFaces.Vertex a,
			MM2ArenaSuiteFractureFaces.Vertex b, MM2ArenaSuiteFractureFaces.Vertex c) {
		// These are edge cross products; the point is inside or on an edge when their signs do not
		// mix, and a degenerate triangle with all zero products counts as inside.
		float d1 = (x - b.X) * (a.Y - b.Y) - (a.X - b.X) * (y - b.Y);
		float d2 = (x - c.X) * (b.Y - c.Y) - (b.X - c.X) * (y - c.Y);
		float d3 = (x - a.X) * (c.Y - a.Y) - (c.X - a.X) * (y - a.Y);
		bool negative = d1 < 0f || d2 < 0f || d3 < 0f;
		bool positive = d1 > 0f || d2 > 0f || d3 > 0f;
		return !(negative && positive);
	}

	/// <summary>
	/// v holds the run of occupied cells ending at each cell going upward. A row run of k columns
	/// with v ≥ k marks a solid k×k square by its lower-left corner in u. An occupied cell is thin
	/// when no such square covers it. Example with k = 6: every cell of a 5-row slab is thin, while
	/// a 6-row slab is fully covered.
	/// </summary>
	static bool[] Uncovered(bool[] s, int k) {
		bool[] u = new bool[C * R];
		int[] v = new int[C * R];
		for (int x = 0; x < C; x++) for (int y = 0; y < R; y++)
			v[x + C * y] = s[x + C * y] ? (y > 0 ? v[x + C * (y - 1)] : 0) + 1 : 0;
		for (int y = k - 1; y < R; y++) {
			int run = 0;
			for (int x = 0; x < C; x++) {
				run = v[x + C * y] >= k ? run + 1 : 0;
				if (run >= k) u[x - k + 1 + C * (y - k + 1)] = true;
			}
		}
		bool[] d = new bool[C * R];
		for (int y = 0; y < R; y++) for (int x = 0; x < C; x++) {
			int i = x + C * y;
			if (!s[i]) continue;
			bool hit = false;
			for (int cx = System.Math.Max(0, x - k + 1); cx <= x && !hit; cx++)
				for (int cy = System.Math.Max(0, y - k + 1); cy <= y && !hit; cy++)
					hit = u[cx + C * cy];
			d[i] = !hit;
		}
		return d;
	}

	static int Blast(MM2LayeredTerrain m, float x, float lean) {
		MM2LayeredTerrain.Hit h;
		// Sweeps a projectile-radius circle from (x - 12·lean, 12) to (x + 8·lean, -8); for
		// example, x 20 and lean 0.5 runs from (14, 12) to (24, -8). A miss removes nothing.
		if (!m.Sweep(x - lean * 12, 12f, x + lean * 8, -8, MM2Ballistics.ProjectileRadius, out h)) return 0;
		return m.Carve(h);
	}

	static int Count(MM2LayeredTerrain m, float x0, float x1, float y0, float y1) {
		int n = 0;
		// The cell ranges are rounded and half-open, so x1 and y1 are excluded.
		for (int cx = (int)System.Math.Round(x0 / Cell); cx < (int)System.Math.Round(x1 / Cell); cx++)
			for (int cy = (int)System.Math.Round((y0 - Bottom) / Cell); cy < (int)System.Math.Round((y1 - Bottom) / Cell); cy++)
				if (m.Occupied(cx, cy)) n++;
		return n;
	}

	static void Settle(MM2LayeredTerrain m) {
		// Runs at most 4800 steps of 1/120 s, which is 40 simulated seconds, and stops early once
		// nothing is falling; Scenario then checks that FallingCount is zero.
		for (int i = 0; i < 4800 && m.FallingCount > 0; i++) m.Step(1f / 120f);
	}

	static MM2LayeredTerrain Ground() {
		return Build(m => m.Fill(0, Bottom, 48, 0));
	}

	static MM2LayeredTerrain Build(System.Action<MM2LayeredTerrain> f) {
		var m = new MM2LayeredTerrain(C, R, Cell, Bottom);
		f(m);
		return m;
	}

	static bool[] Snapshot(MM2LayeredTerrain m) {
		bool[] s = new bool[C * R];
		// Records occupancy for every cell of the full grid.
		for (int x = 0; x < C; x++) for (int y = 0; y < R; y++) s[x + C * y] = m.Occupied(x, y);
		return s;
	}
}
}
