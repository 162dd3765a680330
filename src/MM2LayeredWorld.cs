using System;

namespace Moonmail2
{
    /// <summary>Steps the layered terrain and unit bodies together. Material falling into a
    /// body is shattered first, then the terrain settles, then bodies step from the lowest up
    /// so a body that drops onto another lands on it.
    /// <paramref name="teamSize"/> > 0 lets team rules decide which bodies block each other; 0 is solo.</summary>
    public static class MM2LayeredWorld
    {
        /// <summary>
        /// Bodies whose alive flag is false are never moved, shattered onto or landed on. alive may
        /// be longer than bodies, but not shorter.
        /// </summary>
        public static void Step(MM2LayeredTerrain terrain, MM2LayeredBody[] bodies, bool[] alive,
                                float dt, int teamSize = 0)
        {
            if (bodies == null || alive == null || alive.Length < bodies.Length)
                throw new ArgumentException();
            for (int index = 0; index < bodies.Length; index++)
            {
                MM2LayeredBody body = bodies[index];
                // Cleared for every body, dead ones included, so a strike never carries over from
                // an earlier step.
                body.RockStruck = 0;
                if (alive[index] && !body.Crushed && !body.Invalid)
                    body.RockStruck = terrain.ShatterFallingInto(
                        body.X - MM2LayeredBody.HalfWidth, body.Y + 0.05f,
                        body.X + MM2LayeredBody.HalfWidth, body.Y + MM2LayeredBody.Clearance, dt);
            }
            // Terrain settles after the shattering, so material broken over a body this step is no
            // longer there to fall on it.
            terrain.Step(dt);
            int[] order = new int[bodies.Length];
            for (int index = 0; index < order.Length; index++) order[index] = index;
            // Ascending Y, with ties broken by index so the order stays the same from run to run.
            // A body below has already moved when one above checks for landing on it.
            Array.Sort(order, (a, b) => bodies[a].Y == bodies[b].Y
                ? a.CompareTo(b) : bodies[a].Y.CompareTo(bodies[b].Y));
            foreach (int index in order)
            {
                if (!alive[index]) continue;
                MM2LayeredBody body = bodies[index];
                float previousY = body.Y;
                body.Step(terrain, dt);
                if (body.Crushed) continue;
                foreach (int otherIndex in order)
                {
                    if (index == otherIndex || !alive[otherIndex]) continue;
                    MM2LayeredBody other = bodies[otherIndex];
                    if (other.Crushed) continue;
                    if (teamSize > 0 && !MM2TeamInteraction.BlocksMovement(index, otherIndex, teamSize)) continue;
                    float deck = other.Y + MM2LayeredBody.Clearance;
                    // A body only lands if it started on or above the other's deck. One already
                    // beside or below it passes through.
                    bool wasAbove = previousY >= deck - 0.0001f;
                    // Landing needs horizontal overlap (centres closer than two half-widths) and
                    // an end position below the deck.
                    if (Math.Abs(body.X - other.X) >= 2f * MM2LayeredBody.HalfWidth - 0.0001f ||
                        !wasAbove || body.Y >= deck) continue;
                    body.LandOnBody(other, terrain);
                }
            }
        }
    }
}
