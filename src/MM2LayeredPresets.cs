/*
 * Builds the fixed layered terrains, mirrored about x = 24 on a 48 m world, and places mirrored
 * spawns on their floors. Build lays a ground slab from -8 to 0 and adds a raised slab on two
 * pillars for each side. ShelteredOutposts also adds walls and a roof. Spawns needs a built
 * terrain because it verifies each spawn's floor.
 */
using System;

namespace Moonmail2
{
    public static class MM2LayeredPresets
    {
        /// <summary>
        /// None (the original terrain) and undefined values share the fallback label.
        /// </summary>
        public static string Label(MM2LayeredPreset preset)
        {
            switch (preset)
            {
                case MM2LayeredPreset.ShelteredOutposts:
                    return "Sheltered outposts";
                case MM2LayeredPreset.TwoLevels:
                    return "Two levels";
                default:
                    return "Original terrain";
            }
        }

        public static MM2LayeredTerrain Build(MM2LayeredPreset preset)
        {
            // None has no layered layout; undefined enum casts are rejected the same way.
            if (preset == MM2LayeredPreset.None ||
                !Enum.IsDefined(typeof(MM2LayeredPreset), preset))
            {
                throw new ArgumentOutOfRangeException("preset");
            }
            MM2LayeredTerrain t = new MM2LayeredTerrain();
            t.Fill(0f, -8f, 48f, 0f);
            // Each side gets a slab from 3 to 17 at heights 3.5 to 5, resting on pillars at 3 to 5
            // and 15 to 17.
            for (int side = 0; side < 2; side++)
            {
                Add(t, side, 3f, 3.5f, 17f, 5f);
                Add(t, side, 3f, 0f, 5f, 3.5f);
                Add(t, side, 15f, 0f, 17f, 3.5f);
                if (preset == MM2LayeredPreset.ShelteredOutposts)
                {
                    // Walls rise to 10 above each pillar, and a roof spans 8.5 to 10.
                    Add(t, side, 3f, 5f, 5f, 10f);
                    Add(t, side, 15f, 5f, 17f, 10f);
                    Add(t, side, 3f, 8.5f, 17f, 10f);
                }
            }
            return t;
        }

        static void Add(MM2LayeredTerrain t, int side, float l, float b,
                        float r, float top)
        {
            // Side 1 mirrors the span, so 3 to 17 becomes 31 to 45.
            t.Fill(side == 0 ? l : 48f - r, b,
                   side == 0 ? r : 48f - l, top);
        }

        public static MM2LayeredSpawn[] Spawns(MM2LayeredTerrain terrain,
                                               int size)
        {
            if (size < 1 || size > 4)
            {
                throw new ArgumentOutOfRangeException("size");
            }
            MM2LayeredSpawn[] spawns = new MM2LayeredSpawn[size * 2];
            for (int side = 0; side < 2; side++)
            {
                for (int slot = 0; slot < size; slot++)
                {
                    // Slots 0 and 1 stand at x = 8 and slots 2 and 3 at x = 12. Even slots are on
                    // the ground and odd slots on the slab.
                    float x = slot < 2 ? 8 : 12;
                    float feet = slot % 2 == 0 ? 0 : 5;
                    if (side == 1) x = 48f - x;
                    if (!terrain.Floors(x, MM2LayeredBody.BaseHalfWidth, MM2LayeredBody.BaseClearance).Contains(feet))
                    {
                        throw new InvalidOperationException(
                            "Missing mirrored full-footprint spawn floor");
                    }
                    // IDs list side 0 first, so unit i and unit i + size are mirrored partners.
                    int unit = side * size + slot;
                    // FloorId counts .25 m rows up from -8, so feet at 0 give 32 and feet at 5
                    // give 52.
                    spawns[unit] = new MM2LayeredSpawn
                    {
                        UnitId = unit,
                        Side = side,
                        Slot = slot,
                        X = x,
                        Y = feet,
                        FloorId = (int)((feet + 8f) / .25f)
                    };
                }
            }
            return spawns;
        }
    }
}
