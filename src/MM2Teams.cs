/*
 * Tracks which of the 2·Size units are alive and which one is active, and alternates turns between
 * the two sides. Units 0 to Size-1 form side 0 and the rest form side 1. Each side keeps a cursor,
 * so its next turn resumes after the slot that last acted there.
 */
using System;

namespace Moonmail2 {
    /// <summary>
    /// Owns match size, living slots, side turn rotation, and win condition.
    /// </summary>
    public sealed class MM2Teams {
        readonly bool[] alive;
        /// <summary>
        /// Holds the last slot that acted on each side. Side 1 starts at -1 so that its first
        /// Advance lands on slot 0.
        /// </summary>
        readonly int[] cursor = { -1, -1 };
        public int Size { get; private set; }
        public int Humans { get; private set; }
        public int ActiveUnit { get; private set; }
        public int Turn { get; private set; }
        public bool ShotCommitted { get; private set; }
        public int Count => Size * 2;
        public int ActiveSide => Side(ActiveUnit);

        public MM2Teams(int size, int humans) {
            if (size < 1 || size > 4 || humans < 1 || humans > 4 || humans > size * 2)
                throw new ArgumentOutOfRangeException();
            Size = size; Humans = humans; alive = new bool[Count];
            Reset();
        }
        public int Side(int unit) { Validate(unit); return unit / Size; }

        /// <summary>-1 CPU; 0-1 singleton humans; 2-3 side humans.</summary>
        public int Owner(int unit) {
            int side = Side(unit), slot = unit % Size;
            if (Humans == 1) return side == 0 ? 0 : -1;
            if (Humans == 2) return side;
            // With size 2 and 3 humans, units 0 and 1 belong to owner 0, unit 2 to owner 1 and
            // unit 3 to owner 2. With 4 humans, size 3 unit 5 is slot 2 and maps to owner 2.
            if (Humans == 3) return side == 0 ? 0 : 1 + slot % 2;
            return side * 2 + slot % 2;
        }
        public bool Alive(int unit) { Validate(unit); return alive[unit]; }
        public void KnockOut(int unit) { Validate(unit); alive[unit] = false; }
        public int Living(int side) {
            if (side < 0 || side > 1) throw new ArgumentOutOfRangeException("side");
            int count = 0;
            for (int slot = side * Size; slot < (side + 1) * Size; slot++) if (alive[slot]) count++;
            return count;
        }
        /// <summary>-1 ongoing, 0/1 winning side, -2 no bodies left.</summary>
        public int Winner {
            get {
                bool first = Living(0) != 0, second = Living(1) != 0;
                // Returns -1 when both sides are alive, -2 when both are empty, and otherwise the
                // side still alive.
                return first == second ? (first ? -1 : -2) : (first ? 0 : 1);
            }
        }

        public bool CommitShot(int owner) {
            if (Winner != -1 || !alive[ActiveUnit] || ShotCommitted || Owner(ActiveUnit) != owner) return false;
            ShotCommitted = true;
            return true;
        }

        /// <summary>Advance the round-robin only after a settled, unfinished shot.</summary>
        public bool Advance() {
            if (Winner != -1) return false;
            int side = 1 - ActiveSide;
            // Tries each slot of the other side once, wrapping after its cursor and skipping
            // knocked-out units. For size 2 after Reset this gives 0, 2, 1, 3, then 0.
            // ShotCommitted is not checked here.
            for (int offset = 1; offset <= Size; offset++) {
                int slot = (cursor[side] + offset) % Size, unit = side * Size + slot;
                if (!alive[unit]) continue;
                cursor[side] = slot; ActiveUnit = unit; Turn++; ShotCommitted = false;
                return true;
            }
            return false;
        }

        public void Reset() {
            for (int i = 0; i < alive.Length; i++) alive[i] = true;
            cursor[0] = 0; cursor[1] = -1; ActiveUnit = 0; Turn = 1; ShotCommitted = false;
        }
        public void StartAt(int unit) {
            Validate(unit); Reset();
            // Clearing both cursors makes the other side begin at its slot 0. Turn stays at 1 from
            // Reset.
            int side = Side(unit); cursor[0] = cursor[1] = -1; cursor[side] = unit % Size;
            ActiveUnit = unit;
        }
        void Validate(int unit) { if (unit < 0 || unit >= Count) throw new ArgumentOutOfRangeException("unit"); }
    }
}
