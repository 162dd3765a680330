/*
 * Holds two crews, one for each side index 0 or 1, each limited to two distinct carriers that pass
 * roster approval and an availability rule supplied by the caller. Toggle and Pick both go through
 * one commit routine that returns an empty string on success or no-op and a player-facing message
 * otherwise, while Assign replaces a side at once after static validation. Static helpers draw a
 * random distinct pair and a random offered arena/terrain cell without touching any crew. A second
 * static class runs terrain-carving and stacked-body self-checks, throwing on the first failed
 * expectation.
 */
using System;
using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// Two distinct carriers per side, chosen from the approved roster.
    /// </summary>
    public sealed class MM2CrewSelection
    {
        public const int Size = 2;
        /// <summary>
        /// A null rule is replaced at construction by one that accepts everything, so Available
        /// never invokes null.
        /// </summary>
        readonly Func<CarrierKind, bool> available;
        /// <summary>
        /// Indexed by side; list order is slot order, which SlotOf and Remove rely on.
        /// </summary>
        readonly List<CarrierKind>[] picks = { new List<CarrierKind>(), new List<CarrierKind>() };
        public MM2CrewSelection(Func<CarrierKind, bool> available)
        {
            this.available = available ?? (k => true);
        }
        /// <summary>
        /// Every per-side member calls this first; the parameterless Clear skips it because it
        /// clears both sides directly.
        /// </summary>
        static void Side(int side) { if (side < 0 || side > 1) throw new ArgumentOutOfRangeException("side"); }
        public int Count(int side) { Side(side); return picks[side].Count; }
        public bool Full(int side) { return Count(side) == Size; }
        public bool Contains(int side, CarrierKind kind) { Side(side); return picks[side].Contains(kind); }
        public int SlotOf(int side, CarrierKind kind) { Side(side); return picks[side].IndexOf(kind); }
        public CarrierKind[] Crew(int side) { Side(side); return picks[side].ToArray(); }
        /// <summary>A carrier can be picked when it is approved and the availability rule allows it.</summary>
        public bool Available(CarrierKind kind)
        {
            return MM2Roster.Approved(kind) && available(kind);
        }
        public string Toggle(int side, CarrierKind kind) { return Commit(side, kind, false); }
        public string Pick(int side, CarrierKind kind) { return Commit(side, kind, true); }
        /// <summary>
        /// With additive false, an already-picked carrier is removed; with true it stays. Both
        /// return "" in that case. Membership is tested before availability, so a picked carrier
        /// that has since become unavailable can still be toggled off.
        /// </summary>
        string Commit(int side, CarrierKind kind, bool additive)
        {
            Side(side);
            // Rejects integers cast to CarrierKind that name no member.
            if (!Enum.IsDefined(typeof(CarrierKind), kind)) throw new ArgumentOutOfRangeException("kind");
            int i = picks[side].IndexOf(kind);
            if (i >= 0)
            {
                if (!additive) picks[side].RemoveAt(i);
                return "";
            }
            if (!Available(kind)) return kind + " is unavailable. Choose another carrier.";
            // Availability is checked first, so an unavailable carrier gets that message even on a
            // full crew. With two picks, Toggle adds the swap hint and Pick gives the plain
            // message.
            if (picks[side].Count >= Size)
                return additive ? "Your crew is full."
                    : "Your crew is full. Tap a crew stamp to swap a carrier out.";
            picks[side].Add(kind);
            return "";
        }
        public void Remove(int side, int slot)
        {
            Side(side);
            // An out-of-range slot is ignored; removing slot 0 shifts slot 1 down to 0.
            if (slot >= 0 && slot < picks[side].Count) picks[side].RemoveAt(slot);
        }
        public void Clear(int side) { Side(side); picks[side].Clear(); }
        public void Clear() { picks[0].Clear(); picks[1].Clear(); }
        /// <summary>Assign a complete validated crew.</summary>
        public void Assign(int side, CarrierKind[] crew)
        {
            Side(side);
            // Validation runs before Clear, so a rejected crew leaves the side unchanged. Only
            // roster approval is checked here, not the availability rule.
            if (!ValidCrew(crew)) throw new ArgumentException("A crew is two distinct carriers.", "crew");
            picks[side].Clear();
            picks[side].AddRange(crew);
        }
        /// <summary>True when the crew is exactly two distinct approved carriers.</summary>
        public static bool ValidCrew(CarrierKind[] crew)
        {
            if (crew == null || crew.Length != Size) return false;
            for (int i = 0; i < Size; i++)
            {
                if (!MM2Roster.Approved(crew[i])) return false;
                // Compares each entry with all earlier ones; for two entries this is the single
                // check crew[1] against crew[0].
                for (int j = 0; j < i; j++) if (crew[j] == crew[i]) return false;
            }
            return true;
        }
        public static CarrierKind[] RandomPair(System.Random rng, Func<CarrierKind, bool> available)
        {
            if (rng == null) throw new ArgumentNullException("rng");
            var ok = new List<CarrierKind>();
            // Candidates come from MM2Roster.Selectable, and a null rule accepts every one.
            foreach (var kind in MM2Roster.Selectable)
                if (available == null || available(kind)) ok.Add(kind);
            // Fewer than two candidates yields null rather than an exception.
            if (ok.Count < Size) return null;
            int first = rng.Next(ok.Count);
            // Drawing from one fewer and stepping past first keeps the pair distinct. With 4
            // candidates and first 1, a draw of 1 becomes 2 and a draw of 0 stays 0.
            int second = rng.Next(ok.Count - 1);
            if (second >= first) second++;
            return new[] { ok[first], ok[second] };
        }
        /// <summary>Every arena/terrain pair that is offered and whose arena and cell content load.</summary>
        public static List<KeyValuePair<string, MM2TerrainKind>> OfferedCells(Func<string, bool> arenaLoads = null)
        {
            if (arenaLoads == null) arenaLoads = MM2Selection78Content.Arena;
            var cells = new List<KeyValuePair<string, MM2TerrainKind>>();
            // Arenas form the outer loop, so a failing arena skips all its terrain kinds and the
            // result is grouped by arena.
            foreach (var id in MM2ArenaCatalog.PublicIds)
                if (arenaLoads(id))
                    foreach (MM2TerrainKind kind in MM2TerrainSelection.PublicKinds)
                        if (MM2TerrainSelection.Offered(id, kind)
                            && MM2Selection78Content.Cell(id, kind))
                            cells.Add(new KeyValuePair<string, MM2TerrainKind>(id, kind));
            return cells;
        }
        /// <summary>Pick one offered arena/terrain cell at random.</summary>
        public static bool PickCell(System.Random rng, List<KeyValuePair<string, MM2TerrainKind>> cells,
            out string arena, out MM2TerrainKind terrain)
        {
            // Outputs are set before the early return, so a false result leaves arena null and
            // terrain Standard.
            arena = null;
            terrain = MM2TerrainKind.Standard;
            if (rng == null || cells == null || cells.Count == 0) return false;
            var cell = cells[rng.Next(cells.Count)];
            arena = cell.Key;
            terrain = cell.Value;
            return true;
        }
    }

    /// <summary>Self-checks for terrain carving area and stacked carriers losing their support,
    /// run without creating a match.</summary>
    public static class MM2DestructionBalanceChecks
    {
        static void Require(bool value, string message)
        {
            if (!value)
                throw new InvalidOperationException("MM2_BREAKAGE_FAIL " + message);
        }

        public static void Run(Action<string> log)
        {
            // Area of a circle of radius 1.25, about 4.909, used as the reference for the carved
            // area.
            const double disc = Math.PI * 1.25 * 1.25;
            // Runs a floor pass hit from above with an upward normal, then a wall pass hit from
            // the side with normal -X.
            foreach (bool wall in new[] { false, true })
            {
                var layer = new MM2LayeredTerrain(768, 416, 0.0625f, -8f);
                if (wall) layer.Fill(24f, -8f, 48f, 18f);
                else layer.Fill(0f, -8f, 48f, 0f);
                var hit = wall
                    ? new MM2LayeredTerrain.Hit { X = 23.805882f, Y = 5f, NormalX = -1f }
                    : new MM2LayeredTerrain.Hit { X = 24f, Y = MM2Ballistics.ProjectileRadius, NormalY = 1f };

                int removed = layer.Carve(hit);
                // Each removed cell counts as 0.0625 squared. Passing 0.64 to 0.69 needs about 805
                // to 867 cells; 842 cells gives about 0.67.
                double relative = removed * 0.0625f * 0.0625f / disc;
                Require(relative >= 0.64 && relative <= 0.69,
                    "actual cut area stays near 67% despite grid rounding: " + relative);
                if (wall)
                {
                    Require(layer.Contains(25.0625f, 5f), "material beyond reduced depth survives");
                    Require(layer.Contains(24.1f, 7.125f), "impact width respects proportional reduction");
                }
                else
                {
                    Require(layer.Contains(24f, -1.0625f), "material beyond reduced depth survives");
                    Require(layer.Contains(26.125f, -0.1f), "impact width respects proportional reduction");
                }
                // Carving must leave nothing in a falling state.
                Require(layer.FallingCount == 0, "flat stable body does not detach unrelated material");
                if (log != null) log("MM2_BREAKAGE_AREA " + (wall ? "wall" : "floor")
                    + " removed=" + removed + " relativeArea=" + relative.ToString("F4"));
            }

            var stackTerrain = new MM2LayeredTerrain(768, 416, 0.0625f, -8f);
            stackTerrain.Fill(0f, -8f, 48f, 0f);
            var lower = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = 0, X = 24f, Y = 0f });
            // The upper body starts exactly one Clearance above the lower one, both at X 24.
            var upper = new MM2LayeredBody(new MM2LayeredSpawn
            {
                UnitId = 1,
                X = 24f,
                Y = MM2LayeredBody.Clearance
            });
            var bodies = new[] { lower, upper };
            var grounded = new[] { true, true };
            // The floor under the stack is carved before any stepping, removing support at once.
            stackTerrain.Carve(new MM2LayeredTerrain.Hit { X = 24f, Y = MM2Ballistics.ProjectileRadius, NormalY = 1f });
            // 1200 steps of 1/120 s simulate ten seconds, with both checks applied after every
            // step.
            for (int i = 0; i < 20 * 60; i++)
            {
                MM2LayeredWorld.Step(stackTerrain, bodies, grounded,
                    1f / 120f, 0);
                Require(!lower.Crushed && !upper.Crushed
                    && !lower.Invalid && !upper.Invalid, "stack survives support loss");
                // The 0.0001 tolerance absorbs float error in the separation.
                Require(upper.Y - lower.Y >= MM2LayeredBody.Clearance - 0.0001f,
                    "stack never overlaps");
            }
            // Y below -0.5 proves the lower body fell past the original surface at 0.
            Require(lower.Grounded && upper.Grounded && lower.Y < -0.5f,
                "both carriers descend to real surviving floor");
            float left, right;
            // Only the boolean result matters; the left and right contact values are not checked.
            Require(stackTerrain.FootContacts(lower.X, lower.Y, MM2LayeredBody.HalfWidth,
                    out left, out right),
                "bottom carrier has actual terrain contact");
            if (log != null)
                log("MM2_BREAKAGE_CHECKS pass=3 fail=0 (floor, wall, stack support loss)");
        }
    }
}
