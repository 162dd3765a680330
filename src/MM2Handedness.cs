/*
 * Keeps the solo player's handedness in PlayerPrefs, reading it once and caching it, and writing
 * it back on each set. The helpers mirror team placement: swapping rotates unit indices by one
 * team size and relabels each spawn with the side and slot of its new index.
 */
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Device preference for solo first-human placement.</summary>
    public static class MM2Handedness
    {
        public const string PreferenceKey = "mm2.solo.handedness";
        /// <summary>
        /// loaded gates the one-time read; right holds the cached value.
        /// </summary>
        static bool right = true, loaded;

        public static bool RightHanded
        {
            // A missing key reads as 1, so the default is right-handed.
            get { if (!loaded) { right = PlayerPrefs.GetInt(PreferenceKey, 1) != 0; loaded = true; } return right; }
            set { right = value; loaded = true; PlayerPrefs.SetInt(PreferenceKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }
        public static bool HumanStartsRight(bool solo, bool online, bool rightHanded)
        { return solo && !online && rightHanded; }
        public static int SpawnSource(int unit, int teamSize, bool swapped)
        { return swapped ? (unit + teamSize) % (teamSize * 2) : unit; }
        public static MM2LayeredSpawn[] SwapSides(MM2LayeredSpawn[] spawns, int teamSize)
        {
            var result = new MM2LayeredSpawn[spawns.Length];
            for (int u = 0; u < spawns.Length; u++)
            {
                MM2LayeredSpawn s = spawns[SpawnSource(u, teamSize, true)];
                // Each entry keeps the source spawn's position but takes the ID, side and slot of
                // its new index u.
                s.UnitId = u;
                s.Side = u / teamSize;
                s.Slot = u % teamSize;
                result[u] = s;
            }
            return result;
        }
        public static bool SideFacesRight(int side, bool swapped)
        { return (side == 0) != swapped; }
    }
}
