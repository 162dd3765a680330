/*
 * Chooses the arena and terrain pair for a rematch, preferring pairs that differ from the previous
 * match and, within that preference, pairs not played recently. Key joins arena and terrain into
 * one string, used both for the recent-history list and for de-duplication. Remember keeps that
 * history as a most-recent-last list of unique keys capped at 64. Order de-duplicates the offered
 * pairs, shuffles them with the supplied random function, ranks them by tier and history age and
 * sorts stably; Pick returns the first result.
 */
using System;
using System.Collections.Generic;

namespace Moonmail2
{
    public static class MM2RematchRotation
    {
        public const int BothNew = 0;
        public const int OneNew = 1;
        public const int SameCell = 2;
        public const int HistoryLimit = 64;

        public static string Key(string arena, MM2TerrainKind terrain)
        {
            return arena + "#" + ((int)terrain).ToString();
        }

        public static int Tier(string arena, MM2TerrainKind terrain,
            string previousArena, MM2TerrainKind previousTerrain)
        {
            // With no previous arena every candidate counts as fully new, so only history age and
            // the shuffle decide.
            if (string.IsNullOrEmpty(previousArena)) return BothNew;
            bool sameArena = string.Equals(arena, previousArena, StringComparison.Ordinal);
            bool sameTerrain = terrain == previousTerrain;
            if (sameArena && sameTerrain) return SameCell;
            // For example, the same arena on a different terrain gives OneNew, and a different
            // arena on a different terrain gives BothNew.
            return sameArena || sameTerrain ? OneNew : BothNew;
        }

        public static void Remember(IList<string> recent, string arena, MM2TerrainKind terrain)
        {
            if (recent == null || string.IsNullOrEmpty(arena)) return;
            string k = Key(arena, terrain);
            // Removing every existing copy before appending keeps each key at most once, at the
            // end, so a higher index means more recently played.
            for (int i = recent.Count - 1; i >= 0; i--)
                if (recent[i] == k) recent.RemoveAt(i);
            recent.Add(k);
            while (recent.Count > HistoryLimit) recent.RemoveAt(0);
        }

        public static List<KeyValuePair<string, MM2TerrainKind>> Order(
            IList<KeyValuePair<string, MM2TerrainKind>> offered,
            string previousArena, MM2TerrainKind previousTerrain,
            IList<string> recent, Func<int, int> next)
        {
            var seen = new HashSet<string>();
            var uniq = new List<KeyValuePair<string, MM2TerrainKind>>();
            // Entries with an empty arena are skipped, and for duplicate keys only the first
            // occurrence is kept.
            if (offered != null) foreach (var c in offered)
                if (!string.IsNullOrEmpty(c.Key) &&
                    seen.Add(Key(c.Key, c.Value))) uniq.Add(c);
            // Fisher–Yates shuffle; next(n) should return a value in 0..n-1, and with a null next
            // j equals i, so nothing moves.
            for (int i = uniq.Count - 1; i > 0; i--)
            {
                int j = next == null ? i : next(i + 1);
                // Out-of-range results are wrapped into 0..i; for example with i = 3, j = -1
                // becomes 3 and j = 9 becomes 1.
                if (j < 0 || j > i) j = ((j % (i + 1)) + (i + 1)) % (i + 1);
                var swap = uniq[i]; uniq[i] = uniq[j]; uniq[j] = swap;
            }
            var rank = new int[uniq.Count];
            for (int i = 0; i < uniq.Count; i++)
            {
                int age = -1;
                string k = Key(uniq[i].Key, uniq[i].Value);
                if (recent != null) for (int j = recent.Count - 1; j >= 0; j--)
                    if (recent[j] == k) { age = j; break; }
                // Rank is tier * 66 plus 0 for never played, or 1 + history index; with history
                // capped at 64 the age part stays below 66, so tier always dominates. For example
                // OneNew at index 5 ranks 66 + 6 = 72, behind any BothNew pair.
                rank[i] = Tier(uniq[i].Key, uniq[i].Value,
                    previousArena, previousTerrain) * 66 + (age < 0 ? 0 : 1 + age);
            }
            var order = new int[uniq.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Equal ranks fall back to shuffled position, which makes the choice random among
            // equally good pairs.
            Array.Sort(order, (a, b) => rank[a] != rank[b] ?
                rank[a].CompareTo(rank[b]) : a.CompareTo(b));
            var result = new List<KeyValuePair<string, MM2TerrainKind>>(uniq.Count);
            foreach (var i in order) result.Add(uniq[i]);
            return result;
        }

        public static bool Pick(IList<KeyValuePair<string, MM2TerrainKind>> offered,
            string previousArena, MM2TerrainKind previousTerrain,
            IList<string> recent, Func<int, int> next,
            out string arena, out MM2TerrainKind terrain)
        {
            arena = null; terrain = MM2TerrainKind.Standard;
            var order = Order(offered, previousArena, previousTerrain, recent, next);
            if (order.Count == 0) return false;
            arena = order[0].Key; terrain = order[0].Value; return true;
        }
    }
}
