using System;
using UnityEngine;

namespace Moonmail2 {
// Terrain / collision model choice for the Moonmail 2 arenas. The default is the arena's
// approved standard map.
public static class MM2TerrainSelection {
    /// <summary>
    /// Nothing in this file reads this key.
    /// </summary>
    public const string PreferenceKey = "mm2.terrain.approved.v1";
    public const string TrialArena = "lunar-turquoise";
    /// <summary>
    /// FirstOffered walks this array in order, so Standard wins whenever it is offered. A kind
    /// missing here is never Public, never offered and never SuiteAvailable; BreakableBoulder and
    /// ShelteredOutposts are left out.
    /// </summary>
    public static readonly MM2TerrainKind[] PublicKinds = {
        MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge, MM2TerrainKind.Barricades,
        MM2TerrainKind.TwinBulwarks, MM2TerrainKind.TwoLevels,
        MM2TerrainKind.Bowl, MM2TerrainKind.TwinPeaks, MM2TerrainKind.StaggeredTerraces,
        MM2TerrainKind.RollingHills, MM2TerrainKind.Quarry, MM2TerrainKind.BrokenCauseway,
        MM2TerrainKind.OpenCourtyard
    };
    // Made only for their own world: an entry here is a layout, finish, spacing
    // and obstacle set pressed against that arena and no other.
    public static readonly MM2TerrainKind[] PairedKinds = {
        MM2TerrainKind.Bowl, MM2TerrainKind.TwinPeaks, MM2TerrainKind.StaggeredTerraces,
        MM2TerrainKind.RollingHills, MM2TerrainKind.Quarry, MM2TerrainKind.BrokenCauseway,
        MM2TerrainKind.OpenCourtyard
    };
    // Paired-only choices are offered online as well.
    public static readonly bool PairedOnline = true;

    // Cells deliberately absent from the current Suite roster; these pairs remain out of the
    // public chooser and out of online admission.
    public static readonly string[] RosterRetiredCells = {
        "lunar-turquoise--matched-two-levels", "lunar-polar--matched-two-levels",
        "lunar-bauhaus-v2--matched-two-levels",
        "lunar-glass--standard", "lunar-glass--ridge", "lunar-glass--twin-bulwarks",
        "lunar-glass--matched-two-levels"
    };

    public static bool Public(MM2TerrainKind kind) {
        return Array.IndexOf(PublicKinds, kind) >= 0;
    }

    /// <summary>
    /// The one arena a paired layout belongs to, or null for any kind that is not paired. Paired()
    /// and PairAllowed go by this switch, not by PairedKinds, so the two lists must name the same
    /// kinds. Bowl and Rolling hills share the trial arena.
    /// </summary>
    public static string PairedWorld(MM2TerrainKind kind) {
        switch (kind) {
            case MM2TerrainKind.Bowl:
            case MM2TerrainKind.RollingHills: return TrialArena;
            case MM2TerrainKind.TwinPeaks: return "lunar-polar";
            case MM2TerrainKind.StaggeredTerraces:
            case MM2TerrainKind.OpenCourtyard: return "lunar-purple";
            case MM2TerrainKind.Quarry: return "lunar-bauhaus-v2";
            case MM2TerrainKind.BrokenCauseway: return "lunar-brutalist-v2";
            default: return null;
        }
    }

    public static bool Paired(MM2TerrainKind kind) {
        return PairedWorld(kind) != null;
    }

    // A selectable arena that is not a world of its own: Twin bulwarks and the Paired-only
    // layouts appear only inside some arena's Suite.
    public static bool SuiteOnly(MM2TerrainKind kind) {
        return kind == MM2TerrainKind.TwinBulwarks || Paired(kind);
    }

    // Whether this arena's own Suite may offer the layout. A layout pressed against
    // one arena's faces and spacing is not the same match in another world.
    public static bool PairAllowed(string arena, MM2TerrainKind kind) {
        // Kinds that are not paired pass in every arena. Quarry passes only when arena is exactly
        // "lunar-bauhaus-v2", so a null arena never passes for a paired kind.
        return !Paired(kind) || PairedWorld(kind) == arena;
    }

    public static bool OnlineEligible(string arena, MM2TerrainKind kind) {
        // While PairedOnline is true, this gives the same answer as Offered.
        return (PairedOnline || !Paired(kind)) && Offered(arena, kind);
    }

    // Sheltered outposts is retired from terrain selection.
    public static bool Retired(MM2TerrainKind kind) {
        return kind == MM2TerrainKind.ShelteredOutposts;
    }

    /// <summary>
    /// Builds the id the same way CellId does: arena, "--", then the suite key. A kind that TryKey
    /// cannot resolve is never counted as roster-retired.
    /// </summary>
    public static bool RosterRetired(string arena, MM2TerrainKind kind) {
        string key;
        return MM2ArenaSuiteData.TryKey(kind, out key)
            && Array.IndexOf(RosterRetiredCells, arena + "--" + key) >= 0;
    }

    // First selectable public entry the arena offers, else Standard.
    public static MM2TerrainKind FirstOffered(string arena) {
        // Returns Standard when nothing is offered, even if Standard itself is not offered in that
        // arena.
        foreach (MM2TerrainKind kind in PublicKinds) {
            if (Offered(arena, kind)) return kind;
        }
        return MM2TerrainKind.Standard;
    }

    /// <summary>
    /// Consulted only for the trial arena, in Supported.
    /// </summary>
    private static bool LegacyLayout(MM2TerrainKind kind) {
        return kind == MM2TerrainKind.CentralRidge || kind == MM2TerrainKind.Barricades ||
            kind == MM2TerrainKind.TwoLevels || kind == MM2TerrainKind.ShelteredOutposts ||
            kind == MM2TerrainKind.BreakableBoulder;
    }

    // The Suite cell a terrain entry names in an arena's directory.
    public static string CellId(string arena, MM2TerrainKind kind) {
        return arena + "--" + MM2ArenaSuiteData.Key(kind);
    }

    // Whether the arena's approved Suite supplies this entry: the catalogue has the cell
    // installed and the Suite data applies to this arena.
    public static bool SuiteAvailable(string arena, MM2TerrainKind kind) {
        // The same gates as the start of Offered, applied before the catalogue is queried.
        if (!MM2ArenaCatalog.Public(arena) || !Public(kind) || !PairAllowed(arena, kind)) return false;
        // Any exception from the catalogue or the suite data, including from building the key,
        // counts as "not available" rather than reaching the chooser.
        try {
            return MM2ArenaCatalog.SuiteCellInstalled(CellId(arena, kind))
                && MM2ArenaSuiteData.Applies(arena, kind);
        } catch (Exception) {
            return false;
        }
    }

    // Whether the arena grammar can build this entry at all, whether or not its art ships.
    public static bool Supported(string arena, MM2TerrainKind kind) {
        // Rejects cast integers outside the enum before any lookup.
        if (!Enum.IsDefined(typeof(MM2TerrainKind), kind) || !MM2ArenaCatalog.Known(arena)) return false;
        if (SuiteAvailable(arena, kind)) return true;
        // Twin bulwarks and paired layouts exist only as suite cells, so without an installed cell
        // they cannot be built.
        if (kind == MM2TerrainKind.TwinBulwarks || Paired(kind)) return false;
        // Standard can be built in any known arena. The legacy layouts can be built only in the
        // trial arena.
        return kind == MM2TerrainKind.Standard || (arena == TrialArena && LegacyLayout(kind));
    }

    // What the chooser offers in an arena: public, admitted by that world and its roster,
    // fitting the approved spacing, and either installed or the standard arena.
    public static bool Offered(string arena, MM2TerrainKind kind) {
        // Keep these checks in the same order as in Unavailable, which reports the first one that
        // fails.
        if (!MM2ArenaCatalog.Public(arena) || !Public(kind) || !PairAllowed(arena, kind)) return false;
        if (RosterRetired(arena, kind)) return false;
        // When layout diagnostics are available, cells that fail the Uniform30 spacing are still
        // offered.
        if (!MM2LayoutLab.DiagnosticsAvailable && !MM2Spacing.Fits(CellId(arena, kind), MM2SpacingOption.Uniform30)) {
            return false;
        }
        // Standard stays offered in a known arena without installed suite art; ArtLabel then
        // reports the original terrain.
        return SuiteAvailable(arena, kind) || (kind == MM2TerrainKind.Standard && MM2ArenaCatalog.Known(arena));
    }

    /// <summary>
    /// An empty string means the choice is offered.
    /// </summary>
    public static string Unavailable(string arena, MM2TerrainKind kind) {
        if (Offered(arena, kind)) return "";
        if (!MM2ArenaCatalog.Public(arena)) return MM2ArenaCatalog.Label(arena) + " is retired.";
        if (!Public(kind)) return Label(kind) + " is retired.";
        // PairedWorld is non-null here, because PairAllowed fails only for paired kinds.
        if (!PairAllowed(arena, kind)) return Label(kind) + " is only made for " + MM2ArenaCatalog.Label(PairedWorld(kind)) + ".";
        if (RosterRetired(arena, kind)) return Label(kind) + " is not in the current " + MM2ArenaCatalog.Label(arena) + " roster.";
        return Label(kind) + " approved arena is not installed for " + MM2ArenaCatalog.Label(arena) + ".";
    }

    // What the choice looks like now, for the round summary.
    public static string ArtLabel(string arena, MM2TerrainKind kind) {
        if (SuiteAvailable(arena, kind)) return "approved suite";
        // Only Standard has the original terrain to fall back on.
        if (kind != MM2TerrainKind.Standard) return "not installed";
        return "original terrain (suite art not installed)";
    }

    /// <summary>
    /// Only Central ridge and Barricades have a layout of their own; every other kind, paired ones
    /// included, maps to Default.
    /// </summary>
    public static MM2LayoutKind LayoutFor(MM2TerrainKind kind) {
        if (kind == MM2TerrainKind.CentralRidge) return MM2LayoutKind.CentralRidge;
        if (kind == MM2TerrainKind.Barricades) return MM2LayoutKind.BreakableCover;
        return MM2LayoutKind.Default;
    }

    // Layered presets remain families of their own. They are never stacked with the
    // single-story obstacle models.
    public static MM2LayeredPreset LayeredFor(MM2TerrainKind kind) {
        if (kind == MM2TerrainKind.TwoLevels) return MM2LayeredPreset.TwoLevels;
        if (kind == MM2TerrainKind.ShelteredOutposts) return MM2LayeredPreset.ShelteredOutposts;
        return MM2LayeredPreset.None;
    }

    /// <summary>
    /// Inverse of LayoutFor and LayeredFor plus the boulder flag. At most one collision model may
    /// be set, so the order of the checks below cannot change the result. This never yields Twin
    /// bulwarks or a paired kind.
    /// </summary>
    public static MM2TerrainKind From(MM2LayoutKind layout, MM2LayeredPreset layered, bool boulder = false) {
        if (!Enum.IsDefined(typeof(MM2LayoutKind), layout) || !Enum.IsDefined(typeof(MM2LayeredPreset), layered)) {
            throw new ArgumentOutOfRangeException();
        }
        if (layout != MM2LayoutKind.Default && layered != MM2LayeredPreset.None) {
            throw new ArgumentException("Choose one terrain collision model.");
        }
        if (boulder) {
            if (layout != MM2LayoutKind.Default || layered != MM2LayeredPreset.None) {
                throw new ArgumentException("Boulder has its own solid terrain.");
            }
            return MM2TerrainKind.BreakableBoulder;
        }
        if (layered == MM2LayeredPreset.TwoLevels) return MM2TerrainKind.TwoLevels;
        if (layered == MM2LayeredPreset.ShelteredOutposts) return MM2TerrainKind.ShelteredOutposts;
        if (layout == MM2LayoutKind.CentralRidge) return MM2TerrainKind.CentralRidge;
        if (layout == MM2LayoutKind.BreakableCover) return MM2TerrainKind.Barricades;
        return MM2TerrainKind.Standard;
    }

    /// <summary>
    /// Undefined values fall through to "Standard".
    /// </summary>
    public static string Label(MM2TerrainKind kind) {
        switch (kind) {
            case MM2TerrainKind.BreakableBoulder: return "Breakable boulder";
            case MM2TerrainKind.CentralRidge: return "Central ridge";
            case MM2TerrainKind.Barricades: return "Barricades";
            case MM2TerrainKind.TwinBulwarks: return "Twin bulwarks";
            case MM2TerrainKind.TwoLevels: return "Matched two levels";
            case MM2TerrainKind.ShelteredOutposts: return "Sheltered outposts (retired)";
            case MM2TerrainKind.Bowl: return "The Bowl";
            case MM2TerrainKind.TwinPeaks: return "Twin peaks";
            case MM2TerrainKind.StaggeredTerraces: return "Staggered terraces";
            case MM2TerrainKind.RollingHills: return "Rolling hills";
            case MM2TerrainKind.Quarry: return "The Quarry";
            case MM2TerrainKind.BrokenCauseway: return "Broken causeway";
            case MM2TerrainKind.OpenCourtyard: return "Open courtyard";
            default: return "Standard";
        }
    }

    public static string Description(MM2TerrainKind kind) {
        switch (kind) {
            case MM2TerrainKind.BreakableBoulder: return "A separate fractured rock on two supports. Real cavities, falling fragments and a route to excavate.";
            case MM2TerrainKind.CentralRidge: return "A continuous central ridge. Break the crest to open a lower route.";
            case MM2TerrainKind.Barricades: return "A matched pair of tall breakable barricades joined to the near cliff.";
            case MM2TerrainKind.TwinBulwarks: return "Two mirrored bulwarks guard each team. Shots and collapses open the walls.";
            case MM2TerrainKind.TwoLevels: return "Matched upper and lower floors for both teams. Broken supports bring platforms down.";
            case MM2TerrainKind.ShelteredOutposts: return "Retired layout. Archived data is preserved but it is not offered.";
            case MM2TerrainKind.Bowl: return "One broad basin: a high and a low seat per team above an open floor.";
            case MM2TerrainKind.TwinPeaks: return "Two crests guard each team's inner shoulder above a low saddle.";
            case MM2TerrainKind.StaggeredTerraces: return "High rear and low forward terraces for each team, joined by ramps.";
            case MM2TerrainKind.RollingHills: return "Low humps between four shallow pockets; small moves change the angle.";
            case MM2TerrainKind.Quarry: return "Upper rims and mid benches around a deep excavated floor.";
            case MM2TerrainKind.BrokenCauseway: return "Four platforms on piers joined by narrow spans that shots can break.";
            case MM2TerrainKind.OpenCourtyard: return "A wide flat court with one low outcrop sheltering each team's outer seat.";
            default: return "The selected world's approved standard arena.";
        }
    }
}
}
