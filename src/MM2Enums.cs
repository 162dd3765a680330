/*
 * Names the fixed choice sets: carrier kinds, background strength levels, lab and spacing options,
 * layered presets, layouts, rematch modes, result kinds and terrain kinds. Every member is given
 * an explicit number, so integer casts and stored values stay tied to the same names.
 */
namespace Moonmail2
{
    public enum CarrierKind
    {
        Post = 0,
        Relay = 1,
        Cargo = 2,
        Zip = 3,
        Tuck = 4,
        Dot = 5,
        Coil = 6,
        Comet = 7,
        Fold = 8,
        Stilt = 9,
        Caddy = 10,
        Stamp = 11,
    }

    public enum MM2BackgroundStrength
    {
        /// <summary>
        /// Off is the zero value, so an unset field of this type reads as Off.
        /// </summary>
        Off = 0,
        Gentle = 1,
        Soft = 2,
        Medium = 3,
        Strong = 4,
    }

    public enum MM2LabOption
    {
        Baseline61 = 0,
        Closer20Normal = 1,
        Closer20Plus30 = 2,
        Closer30Normal = 3,
        Closer30Plus30 = 4,
        Closer10Plus10 = 5,
        Closer10Plus20 = 6,
        Closer10Plus30 = 7,
        Closer20Plus10 = 8,
        Closer20Plus20 = 9,
    }

    public enum MM2LayeredPreset
    {
        None = 0,
        TwoLevels = 1,
        ShelteredOutposts = 2,
    }

    public enum MM2LayoutKind
    {
        Default = 0,
        CentralRidge = 1,
        BreakableCover = 2,
    }

    public enum MM2RematchMode
    {
        /// <summary>
        /// None is the zero value, so an unset rematch mode reads as None until it is assigned.
        /// </summary>
        None = 0,
        SameArena = 1,
        NewOnlineRoom = 2,
    }

    public enum MM2ResultKind
    {
        /// <summary>
        /// None is the zero value, so a fresh MM2ResultKind holds no result until one is assigned.
        /// </summary>
        None = 0,
        Win = 1,
        Lose = 2,
        Draw = 3,
        PlayerWins = 4,
    }

    public enum MM2SpacingOption
    {
        Original = 0,
        Closer15 = 1,
        Closer20 = 2,
        Closer25 = 3,
        Uniform30 = 4,
        Platform30 = 5,
        Platform40 = 6,
    }

    public enum MM2TerrainKind
    {
        Standard = 0,
        CentralRidge = 1,
        Barricades = 2,
        TwoLevels = 3,
        ShelteredOutposts = 4,
        BreakableBoulder = 5,
        TwinBulwarks = 6,
        Bowl = 7,
        TwinPeaks = 8,
        StaggeredTerraces = 9,
        RollingHills = 10,
        Quarry = 11,
        BrokenCauseway = 12,
        OpenCourtyard = 13,
    }
}
