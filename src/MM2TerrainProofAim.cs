/*
 * Searches a fixed grid of 135 aims, one candidate per WorkOne call, for the shot that best hits
 * terrain for the selected kind. The constructor snapshots the shooter's feet, facing and the
 * living units' positions. WorkOne then steps one flight at 120 steps per second and scores only
 * terrain contacts. Angle and Power hold the best candidate so far, and Found turns true once any
 * candidate scored.
 */
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Deterministic millisecond-bounded search with four full flights per frame.</summary>
    public sealed class MM2TerrainProofAim
    {
        readonly MM2Duel duel;
        readonly MM2Terrain terrain;
        readonly MM2TerrainKind kind;
        readonly Vector2[] bodies;
        readonly Vector2 feet;
        readonly int facing;
        int cursor;
        public bool Done => cursor >= 135;
        public bool Found => best > float.NegativeInfinity;
        public float Angle { get; private set; }
        public float Power { get; private set; }
        float best = float.NegativeInfinity;

        public MM2TerrainProofAim(MM2Duel duel, MM2Terrain ground, MM2TerrainKind selection)
        {
            this.duel = duel; terrain = ground; kind = selection;
            feet = (Vector2)duel.CarrierPosition(duel.ActivePlayer);
            facing = duel.ActiveSide == 0 ? 1 : -1;
            bodies = new Vector2[duel.UnitCount];
            for (int i = 0; i < bodies.Length; i++)
                bodies[i] = duel.Living(i) ? (Vector2)duel.CarrierPosition(i) : new Vector2(-10000, -10000);
        }

        public void WorkOne()
        {
            if (Done) return;
            int index = cursor++;
            // Integer division gives 15 angles from 10 to 80 in steps of 5, each paired with 9
            // powers from 20 to 100 in steps of 10. Index 40 yields angle 30 and power 60.
            float angle = 10 + index / 9 * 5, power = 20 + index % 9 * 10;
            Vector2 direction = MM2Ballistics.Direction(angle, facing);
            Vector2 muzzle = (Vector2)duel.ClampLayeredMuzzle(feet,
                (Vector3)(feet + new Vector2(facing, 1.1f) + direction * 1.25f));
            Vector2 velocity = MM2Ballistics.Launch(angle, power, facing);
            Vector2 from = muzzle;
            float clock = 0f;
            // 1440 steps of 1/120 s cap a flight at 12 seconds of simulated time.
            for (int step = 0; step < 1440; step++)
            {
                Vector2 to = MM2Ballistics.Position(muzzle, velocity, clock + 1f / 120f, duel.Wind);
                clock += 1f / 120f;
                // Sweep fractions run from 0 to 1 along the segment, so 2 means no contact. A body
                // only wins when it is nearer than the terrain contact.
                float closest = 2f; int hitUnit = -1;
                MM2LayeredTerrain.Hit layered = default;
                float fraction;
                if (duel.LayeredModel != null)
                {
                    if (duel.LayeredModel.Sweep(from.x, from.y, to.x, to.y,
                        MM2Ballistics.ProjectileRadius, out layered)) closest = layered.Fraction;
                }
                else if (duel.SweepGround(from, to, out fraction)) closest = fraction;
                for (int i = 0; i < bodies.Length; i++)
                    if (MM2BodyGeometry.Sweep(from, to, bodies[i], out fraction) &&
                        fraction < closest)
                    { closest = fraction; hitUnit = i; }
                if (closest <= 1f)
                {
                    Vector2 hit = Vector2.Lerp(from, to, closest);
                    if (hitUnit < 0)
                    {
                        float score = float.NegativeInfinity;
                        // Barricade hits score only where a structure stands, with a mild
                        // preference for lower hits. Other kinds score any hit above 0.15 as 100 -
                        // 4y, favoring low hits strongly.
                        if (kind == MM2TerrainKind.Barricades)
                        {
                            if (terrain.Structure.At(hit.x) > 0f) score = 100f - hit.y * .1f;
                        }
                        else if (kind == MM2TerrainKind.BreakableBoulder)
                        {
                            // A walk is useful when it opens an understandable crawl route.
                            if (hit.x > 19f && hit.x < 29f && hit.y > .15f)
                                score = duel.LayeredModel.WalkingExcavationScore(layered);
                        }
                        else if (hit.y > .15f) score = 100f - hit.y * 4f;
                        // The strict comparison keeps the earliest candidate among equal scores.
                        if (score > best) { best = score; Angle = angle; Power = power; }
                    }
                    // Any contact ends the flight, so a unit hit ends it without a score.
                    return;
                }
                if (to.x < -MM2Ballistics.MissMargin || to.x > MM2Ballistics.LegacyMissMaxX || to.y < MM2Ballistics.LegacyMissMinY) return;
                from = to;
            }
        }
    }
}
