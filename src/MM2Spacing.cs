/*
 * Keeps the player's spacing choice for arenas in PlayerPrefs and decides, on each arena load,
 * which spacing actually plays. BeginArenaLoad first copies the current applied state into the
 * prev* fields, which RevertArenaLoad copies back. It then takes either the layout-lab baseline or
 * the requested option, and drops to Closer20 with explanatory text when the cell is not covered.
 * SubstituteForSelected can swap in a covered cell ahead of time; it leaves a pending reason and
 * chip that the next non-lab BeginArenaLoad publishes. The remaining static helpers answer
 * per-cell questions about fit, scale, spawn points and UI wording.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    public static class MM2Spacing
    {
        public const string PreferenceKey = "mm2.spacing57.v1";
        public const MM2SpacingOption Default = MM2SpacingOption.Uniform30;

        public const MM2SpacingOption NetworkGeometry = MM2SpacingOption.Uniform30;

        /// <summary>
        /// Enum.GetValues yields every defined member of the enum, sorted by underlying value, so
        /// this is the full list rather than only the options valid for play.
        /// </summary>
        public static readonly MM2SpacingOption[] Options = (MM2SpacingOption[])Enum.GetValues(typeof(MM2SpacingOption));

        /// <summary>
        /// Cache for Selected: PlayerPrefs is read at most once, on the first get; a set also marks
        /// it loaded, so a later get does not re-read storage.
        /// </summary>
        static bool loaded;
        static MM2SpacingOption selected;

        public const string MigrationKey = "mm2.spacing65.original.v1";
        /// <summary>
        /// Per-process guard for MigrateOnce; the persisted flag under MigrationKey guards across
        /// runs.
        /// </summary>
        static bool migrationChecked;

        /// <summary>
        /// Written by SubstituteForSelected and consumed, then cleared, by BeginArenaLoad; the
        /// layout-lab path clears them without using them.
        /// </summary>
        static string pendingReason = "", pendingChip = "";

        /// <summary>
        /// The bank-based options: Fits accepts them only for cells listed in BankTable, unlike the
        /// other options, which fit almost everywhere.
        /// </summary>
        public static bool IsBuild57(MM2SpacingOption o)
        {
            return o == MM2SpacingOption.Uniform30
                || o == MM2SpacingOption.Platform30
                || o == MM2SpacingOption.Platform40;
        }

        /// <summary>
        /// The first time on a device (flag not yet 1), the stored preference is overwritten with
        /// Uniform30 whatever it held before, and the flag is saved so this happens once.
        /// </summary>
        static void MigrateOnce()
        {
            if (migrationChecked) return;
            migrationChecked = true;
            if (PlayerPrefs.GetInt(MigrationKey, 0) == 1) return;

            PlayerPrefs.SetInt(PreferenceKey, (int)MM2SpacingOption.Uniform30);
            PlayerPrefs.SetInt(MigrationKey, 1);
            PlayerPrefs.Save();
        }

        public static MM2SpacingOption Selected
        {
            get
            {
                // The stored value is accepted only if it is a defined enum value and one of the
                // bank-based options; a stored Closer25, for example, loads as Default
                // (Uniform30).
                if (!loaded)
                {
                    MigrateOnce();
                    loaded = true;
                    int raw = PlayerPrefs.GetInt(PreferenceKey, (int)Default);
                    selected = Enum.IsDefined(typeof(MM2SpacingOption), raw)
                        && IsBuild57((MM2SpacingOption)raw)
                        ? (MM2SpacingOption)raw : Default;
                }
                // The cached choice is kept but only reported while diagnostics are available;
                // otherwise every caller sees Default.
                return MM2LayoutLab.DiagnosticsAvailable ? selected : Default;
            }
            // Changes only the in-memory value and never writes PlayerPrefs. Undefined values are
            // ignored; any defined value is accepted here, including ones the loader would reject.
            set
            {
                if (!Enum.IsDefined(typeof(MM2SpacingOption), value)) return;
                MigrateOnce();
                selected = MM2LayoutLab.DiagnosticsAvailable
                    ? value : Default;
                loaded = true;
            }
        }

        /// <summary>
        /// The option actually playing in the current arena, set by BeginArenaLoad or
        /// SetActiveForTest.
        /// </summary>
        public static MM2SpacingOption Active { get; private set; }

        /// <summary>
        /// The option that was asked for; it differs from Active when the arena fell back to
        /// Closer20.
        /// </summary>
        public static MM2SpacingOption Requested { get; private set; }

        /// <summary>
        /// Terrain suffixes tried, in this order, within the same arena when FindSubstitute looks
        /// for a replacement cell.
        /// </summary>
        static readonly string[] SameWorldOrder =
        {
            "Medium",
            "Deep",
            "Empty"
        };

        /// <summary>
        /// Cells where Closer25 does not fit; Fits rejects exactly these ids for that option.
        /// </summary>
        public static readonly string[] Rejected25 =
        {
            "FrozenMaze--Deep", "IceDungeon--Medium", "ElvenWood--Medium",
            "ElvenWood--Deep", "LunarLab--Deep", "MarbleColumns--Deep",
            "TidalCave--Empty", "MarbleColumns--Empty"
        };

        public static string AppliedCell { get; private set; }

        public static string AppliedReason { get; private set; } = "";

        public static string AppliedChip { get; private set; }

        /// <summary>
        /// Single-level snapshot taken by BeginArenaLoad; a second load overwrites it, so only the
        /// most recent load can be reverted.
        /// </summary>
        static MM2SpacingOption prevActive, prevRequested;
        static string prevCell, prevReason, prevChip;
        static bool prevOnline;

        /// <summary>
        /// Restores the state captured by the last BeginArenaLoad and reverts the layout lab as
        /// well.
        /// </summary>
        public static void RevertArenaLoad()
        {
            MM2LayoutLab.RevertArenaLoad();
            Active = prevActive;
            Requested = prevRequested;
            AppliedCell = prevCell;
            AppliedReason = prevReason;
            AppliedChip = prevChip;
            OnlineForced = prevOnline;
        }

        public static bool OnlineForced { get; private set; }

        /// <summary>
        /// Snapshot first, so a throw further down can still be undone by RevertArenaLoad; the lab
        /// is then notified, and its state decides which path runs.
        /// </summary>
        public static void BeginArenaLoad(bool network, string cellId)
        {
            prevActive = Active;
            prevRequested = Requested;
            prevCell = AppliedCell;
            prevReason = AppliedReason;
            prevChip = AppliedChip;
            prevOnline = OnlineForced;
            OnlineForced = network;
            // A null id is stored as "" for display, but the original cellId is passed to Fits
            // below.
            AppliedCell = cellId ?? "";
            MM2LayoutLab.BeginArenaLoad(network, cellId);
            // Layout-lab path: Active and Requested both become the lab's spacing, with no
            // fallback and no substitution text.
            if (MM2LayoutLab.ActiveForMatch)
            {
                pendingReason = pendingChip = "";
                MM2SpacingOption baseline = MM2LayoutLab.SpacingFor(
                    MM2LayoutLab.AppliedOption);
                Active = baseline;
                Requested = baseline;
                AppliedReason = "";
                AppliedChip = "";
                if (Requested == MM2SpacingOption.Uniform30
                    && !Fits(cellId, Requested))
                {
                    throw new InvalidOperationException(
                        "Layout Test baseline cell " + cellId
                        + " is not in the build-61 Uniform30 bank");
                }
                return;
            }
            // Online matches always request Uniform30, ignoring the player's selection.
            Requested = network ? MM2SpacingOption.Uniform30 : Selected;
            AppliedReason = pendingReason;
            AppliedChip = pendingChip;
            pendingReason = pendingChip = "";
            // An online cell outside the Uniform30 bank is an error rather than a fallback. The
            // fields set above are already changed when this throws.
            if (network && !Fits(cellId, MM2SpacingOption.Uniform30))
            {
                throw new InvalidOperationException("Online arena is outside the Original bank: " + cellId);
            }
            // Example: Requested Platform30. BankTable has no Platform30 entry, so Fits is false,
            // Active becomes Closer20, and the fallback text replaces any pending substitution
            // text.
            if (Fits(cellId, Requested))
            {
                Active = Requested;
            }
            else
            {
                Active = MM2SpacingOption.Closer20;
                AppliedReason = Label(Requested) + " has no layout in this arena, so the"
                    + " standard 20% layout is playing.";
                AppliedChip = "Playing 20% · " + Short(Requested) + " not in this arena";
            }
        }

        /// <summary>
        /// Succeeds only outside the layout lab, for a non-null cell whose bank-based selection
        /// does not fit it, and only when a replacement exists. On false, newCell is the input id
        /// unchanged.
        /// </summary>
        public static bool SubstituteForSelected(string cellId, out string newCell)
        {
            newCell = cellId;
            if (MM2LayoutLab.Enabled) return false;
            MM2SpacingOption requested = Selected;
            if (cellId == null || !IsBuild57(requested) || Fits(cellId, requested)) return false;

            string substitute = FindSubstitute(cellId, requested);
            if (substitute == null) return false;
            newCell = substitute;
            pendingReason = Label(requested) + " has no layout in " + CellLabel(cellId)
                + ", so " + CellLabel(newCell) + " is playing.";
            pendingChip = Short(requested) + " · " + CellLabel(newCell)
                + " (not in " + TerrainLabel(cellId) + ")";
            return true;
        }

        /// <summary>
        /// Tries the same arena first: for "X--Deep" it checks "X--Medium", then "X--Empty",
        /// skipping the input id; each candidate must fit and be offered. Failing that, it returns
        /// the first offered cell of the option's bank in table order, or null.
        /// </summary>
        public static string FindSubstitute(string cellId, MM2SpacingOption o)
        {
            string arena;
            MM2TerrainKind terrain;
            if (cellId == null || !MM2ArenaSuiteProof.TrySplit(cellId, out arena, out _, out terrain)) return null;
            foreach (string name in SameWorldOrder)
            {
                string candidate = arena + "--" + name;
                if (candidate == cellId || !Fits(candidate, o) || !Offered(candidate)) continue;
                return candidate;
            }
            string[] table = Bank(o);
            for (int i = 0; i < table.Length; i++)
            {
                if (Offered(table[i])) return table[i];
            }
            return null;
        }

        /// <summary>
        /// A cell counts as offered only if its id splits and the terrain selection offers that
        /// arena/terrain pair.
        /// </summary>
        static bool Offered(string cell)
        {
            string arena;
            MM2TerrainKind terrain;
            return MM2ArenaSuiteProof.TrySplit(cell, out arena, out _, out terrain)
                && MM2TerrainSelection.Offered(arena, terrain);
        }

        /// <summary>
        /// Ids that do not split are returned unchanged, so any string yields some label.
        /// </summary>
        public static string CellLabel(string cell)
        {
            string arena;
            MM2TerrainKind terrain;
            if (!MM2ArenaSuiteProof.TrySplit(cell, out arena, out _, out terrain)) return cell;
            return MM2ArenaCatalog.Label(arena) + " · " + MM2TerrainSelection.Label(terrain);
        }

        /// <summary>
        /// Uses only the part of the catalog label after the first " / ": a label "A / B" gives "B
        /// · " plus the terrain label. An unsplittable AppliedCell is returned as is.
        /// </summary>
        public static string PlayedArenaShort()
        {
            string arena;
            MM2TerrainKind terrain;
            if (!MM2ArenaSuiteProof.TrySplit(AppliedCell, out arena, out _, out terrain)) return AppliedCell;
            string name = MM2ArenaCatalog.Label(arena);
            int cut = name.IndexOf(" / ", StringComparison.Ordinal);
            return (cut >= 0 ? name.Substring(cut + 3) : name) + " · " + MM2TerrainSelection.Label(terrain);
        }

        static string TerrainLabel(string cell)
        {
            MM2TerrainKind terrain;
            string arena;
            if (!MM2ArenaSuiteProof.TrySplit(cell, out arena, out _, out terrain)) return cell;
            return MM2TerrainSelection.Label(terrain);
        }

        /// <summary>
        /// While set, TrySelectFromUi refuses changes and reports false; direct writes to Selected
        /// are not blocked.
        /// </summary>
        public static bool AutomationLock { get; set; }

        public static bool TrySelectFromUi(MM2SpacingOption o)
        {
            if (AutomationLock) return false;
            Selected = o;
            return true;
        }

        public static void SetActiveForTest(MM2SpacingOption o)
        {
            Active = o;
        }

        /// <summary>
        /// Bank-based options need a non-null id listed in the bank. Closer25 fails only for ids in
        /// Rejected25, and a null id passes. Every other option always fits.
        /// </summary>
        public static bool Fits(string cellId, MM2SpacingOption o)
        {
            if (IsBuild57(o)) return cellId != null && InBank(o, cellId);
            return o != MM2SpacingOption.Closer25 || cellId == null
                || Array.IndexOf(Rejected25, cellId) < 0;
        }

        /// <summary>
        /// Does not check fit. Example: Closer15 has scale 0.85, so (1-0.85)*1000 = 150, rounded
        /// and divided by 10 gives 15.0, which is within 0.05 of a whole number, so "15%". A
        /// per-cell scale of 0.775 gives "22.5%".
        /// </summary>
        public static string AppliedPercent(string cellId, MM2SpacingOption o)
        {
            if (IsBuild57(o)) return Short(o);
            if (o == MM2SpacingOption.Original) return "Original";
            float scale = o == MM2SpacingOption.Closer20
                ? MM2ArenaSuiteData.CurrentScaleFor(cellId) : Scale(o);
            float percent = Mathf.Round((1f - scale) * 1000f) / 10f;
            return (Mathf.Abs(percent - Mathf.Round(percent)) < 0.05f
                ? Mathf.RoundToInt(percent).ToString() : percent.ToString("0.0")) + "%";
        }

        /// <summary>
        /// Any option that does not fit the cell is replaced by Closer20.
        /// </summary>
        public static MM2SpacingOption Effective(string cellId, MM2SpacingOption o)
        {
            return Fits(cellId, o) ? o : MM2SpacingOption.Closer20;
        }

        /// <summary>
        /// Closer20 takes the per-cell scale from the arena data; every other effective option uses
        /// the fixed Scale value.
        /// </summary>
        public static float ScaleFor(string cellId, MM2SpacingOption o)
        {
            o = Effective(cellId, o);
            return o == MM2SpacingOption.Closer20
                ? MM2ArenaSuiteData.CurrentScaleFor(cellId) : Scale(o);
        }

        /// <summary>
        /// Non-zero only when a bank-based option fits the cell; the fraction itself comes from
        /// CutFraction.
        /// </summary>
        public static float CutFractionFor(string cellId, MM2SpacingOption o)
        {
            if (cellId == null || !IsBuild57(o) || !Fits(cellId, o)) return 0f;
            return CutFraction(o);
        }

        /// <summary>
        /// Empty when there is nothing to explain. The Closer20 branch reports the per-cell scale
        /// only when it differs from PlayScale by more than 0.0001: a scale of 0.78 gives 220, then
        /// "22% closer".
        /// </summary>
        public static string Note(string cellId, MM2SpacingOption o)
        {
            if (IsBuild57(o))
            {
                if (!Fits(cellId, o))
                {
                    string reason = ExclusionReason(o, cellId);
                    return Label(o) + " has no layout in this arena"
                        + (reason != null && reason.Length > 0 ? " (" + reason + ")." : ".");
                }
                return "";
            }
            if (!Fits(cellId, o))
                return "No safe fit: at 25% this arena's cover would overlap a carrier.";
            if (Effective(cellId, o) == MM2SpacingOption.Closer20)
            {
                float adapted = MM2ArenaSuiteData.CurrentScaleFor(cellId);
                if (Mathf.Abs(adapted - MM2ArenaSuiteData.PlayScale) > 0.0001f)
                {
                    return "This arena is " + (Mathf.RoundToInt((1f - adapted) * 1000f) / 10f)
                        + "% closer so its cover stays clear.";
                }
            }
            return "";
        }

        /// <summary>
        /// Outputs start at 0 so any failure returns (0,0). The option is first replaced by its
        /// effective one; Original maps to no table and always returns false.
        /// </summary>
        public static bool TryFit(string cellId, MM2SpacingOption o, int side, int slot, out float x, out float y)
        {
            x = y = 0f;
            o = Effective(cellId, o);
            MM2ArenaSuiteData.SpawnFitTable table = o == MM2SpacingOption.Uniform30 ? Fits30
                : o == MM2SpacingOption.Closer25 ? Fits25
                : o == MM2SpacingOption.Closer15 ? Fits15
                : o == MM2SpacingOption.Closer20 ? MM2ArenaSuiteData.CompactSpawnFits : null;
            MM2ArenaSuiteData.Spawn point;
            if (table == null || !table.TryGet(cellId, side, slot, out point)) return false;
            x = point.x; y = point.y; return true;
        }

        /// <summary>
        /// Options without a BankTable entry have no bank, so no cell is in it.
        /// </summary>
        static bool InBank(MM2SpacingOption o, string cell)
        {
            string[] table;
            return BankTable.TryGetValue(o, out table) && Array.IndexOf(table, cell) >= 0;
        }

        /// <summary>
        /// Returns a new empty array for options without a bank, never null.
        /// </summary>
        public static string[] Bank(MM2SpacingOption o)
        {
            string[] table;
            return BankTable.TryGetValue(o, out table) ? table : new string[0];
        }

        /// <summary>
        /// The lookup key is the option's numeric value, a colon, then the cell id; a missing key
        /// gives "" rather than null.
        /// </summary>
        public static string ExclusionReason(MM2SpacingOption o, string cell)
        {
            string reason;
            return Excluded.TryGetValue(((int)o) + ":" + cell, out reason) ? reason : "";
        }

        /// <summary>
        /// Original and the platform-move options keep full size (1.0); Closer25 and any unlisted
        /// value fall to the 0.75 default.
        /// </summary>
        public static float Scale(MM2SpacingOption o)
        {
            switch (o)
            {
                case MM2SpacingOption.Original:
                case MM2SpacingOption.Platform30:
                case MM2SpacingOption.Platform40: return 1f;
                case MM2SpacingOption.Closer15: return 0.85f;
                case MM2SpacingOption.Closer20: return 0.80f;
                case MM2SpacingOption.Uniform30: return 0.70f;
                default: return 0.75f;
            }
        }

        /// <summary>
        /// Only the two platform-move options cut a fraction; every other option returns 0.
        /// </summary>
        public static float CutFraction(MM2SpacingOption o)
        {
            return o == MM2SpacingOption.Platform40 ? 0.4f
                : o == MM2SpacingOption.Platform30 ? 0.3f : 0f;
        }

        public static readonly MM2ArenaSuiteData.SpawnFitTable Fits30 = new MM2ArenaSuiteData.SpawnFitTable();
        public static readonly MM2ArenaSuiteData.SpawnFitTable Fits25 = new MM2ArenaSuiteData.SpawnFitTable();
        /// <summary>
        /// Only Uniform30 has a bank here, so Platform30 and Platform40 fit no cell and always
        /// resolve to Closer20.
        /// </summary>
        static readonly Dictionary<MM2SpacingOption, string[]> BankTable = new Dictionary<MM2SpacingOption, string[]>
        {
            { MM2SpacingOption.Uniform30, new[] {
                "lunar-bauhaus-v2--standard", "lunar-bauhaus-v2--ridge", "lunar-bauhaus-v2--twin-bulwarks",
                "lunar-brutalist-v2--standard", "lunar-brutalist-v2--ridge", "lunar-turquoise--standard",
                "lunar-turquoise--ridge", "lunar-purple--standard", "lunar-purple--ridge",
                "lunar-purple--matched-two-levels", "lunar-polar--standard", "lunar-polar--ridge",
                "lunar-glass--barricades", "lunar-turquoise--bowl", "lunar-polar--twin-peaks",
                "lunar-purple--staggered-terraces", "lunar-turquoise--rolling-hills", "lunar-bauhaus-v2--quarry",
                "lunar-brutalist-v2--broken-causeway", "lunar-purple--open-courtyard" } }
        };
        static readonly Dictionary<string, string> Excluded = new Dictionary<string, string>();
        public static readonly MM2ArenaSuiteData.SpawnFitTable Fits15 = new MM2ArenaSuiteData.SpawnFitTable();

        /// <summary>
        /// The default covers Closer25 and any value not listed.
        /// </summary>
        public static string Short(MM2SpacingOption o)
        {
            switch (o)
            {
                case MM2SpacingOption.Uniform30: return "Uniform 30%";
                case MM2SpacingOption.Platform30: return "Platform 30%";
                case MM2SpacingOption.Platform40: return "Platform 40%";
                case MM2SpacingOption.Original: return "ORIG";
                case MM2SpacingOption.Closer15: return "15%";
                case MM2SpacingOption.Closer20: return "20%";
                default: return "25%";
            }
        }

        /// <summary>
        /// The default builds on Short, e.g. Closer15 gives "15% closer".
        /// </summary>
        public static string Label(MM2SpacingOption o)
        {
            switch (o)
            {
                case MM2SpacingOption.Uniform30: return "Uniform shrink 30%";
                case MM2SpacingOption.Platform30: return "Platform move 30%";
                case MM2SpacingOption.Platform40: return "Platform move 40%";
                case MM2SpacingOption.Original: return "Original spacing";
                default: return Short(o) + " closer";
            }
        }

        /// <summary>
        /// Only the three bank-based options have a description; every other option returns "".
        /// </summary>
        public static string Meaning(MM2SpacingOption o)
        {
            switch (o)
            {
                case MM2SpacingOption.Uniform30:
                    return "The whole arena at 0.70 of Original: cover smaller, carriers unchanged.";
                case MM2SpacingOption.Platform30:
                    return "Teams 30% closer: the empty middle is removed"
                        + " (a central ridge gets skinnier, full height). Cover and carriers full size.";
                case MM2SpacingOption.Platform40:
                    return "Teams 40% closer: the empty middle is removed"
                        + " (a central ridge gets skinnier, full height). Cover and carriers full size.";
                default: return "";
            }
        }
    }
}
