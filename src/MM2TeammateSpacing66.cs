/*
 * When spacing option Uniform30 is active and the registration's play scale is exactly 0.7,
 * replaces registered spawn positions with fitted coordinates from a fixed table. Rows are keyed
 * by cell id, side and slot, and any spawn with no matching row keeps its position.
 */
namespace Moonmail2 {
    public static class MM2TeammateSpacing66 {
        public const float PreferredCenterDistance = 5.75f;
        /// <summary>
        /// This is constant false, so this condition in Apply never stops it on its own.
        /// </summary>
        public static bool BaselineControl => false;

        public static void Apply(MM2ArenaSuiteData.Registration d) {
            // playScale is compared by exact float equality, so a value merely close to 0.7 leaves
            // every spawn unchanged.
            if (BaselineControl || MM2Spacing.Active != MM2SpacingOption.Uniform30 ||
                d.playScale != 0.7f) return;
            // Assigning current.x inside a foreach only compiles when Spawn is a reference type,
            // so Apply edits the registration's spawn objects in place.
            foreach (var current in d.spawns) {
                if (Fits.TryGet(d.cellId, current.side, current.slot, out MM2ArenaSuiteData.Spawn spawn)) {
                    current.x = spawn.x;
                    current.y = spawn.y;
                }
            }
        }

/// <summary>
/// Each row holds a cell id, two integers and an x, y pair, matched by TryGet against cell, side
/// and slot. In these rows side 1 mirrors side 0 about x 16.8, since 2.84375 plus 30.756248 is
/// about 33.6. Heights can differ slightly between sides, for example 5.46875 against 5.425.
/// </summary>
static readonly MM2ArenaSuiteData.SpawnFitTable Fits=new MM2ArenaSuiteData.SpawnFitTable{{"lunar-bauhaus-v2--standard",0,0,2.84375f,5.6f},{"lunar-bauhaus-v2--standard",0,1,8.596875f,5.6f},{"lunar-bauhaus-v2--standard",1,0,30.756248f,5.6f},{"lunar-bauhaus-v2--standard",1,1,25.003124f,5.6f},{"lunar-bauhaus-v2--ridge",0,0,2.84375f,5.55625f},{"lunar-bauhaus-v2--ridge",0,1,8.596875f,5.55625f},{"lunar-bauhaus-v2--ridge",1,0,30.756248f,5.55625f},{"lunar-bauhaus-v2--ridge",1,1,25.003124f,5.55625f},{"lunar-bauhaus-v2--twin-bulwarks",0,0,2.3875f,5.8625f},{"lunar-bauhaus-v2--twin-bulwarks",0,1,8.224999f,8.53125f},{"lunar-bauhaus-v2--twin-bulwarks",1,0,31.212498f,5.8625f},{"lunar-bauhaus-v2--twin-bulwarks",1,1,25.374998f,8.53125f},{"lunar-brutalist-v2--standard",0,0,2.7124999f,5.03125f},{"lunar-brutalist-v2--standard",0,1,6.5625f,5.03125f},{"lunar-brutalist-v2--standard",1,0,30.887499f,5.03125f},{"lunar-brutalist-v2--standard",1,1,27.037498f,5.03125f},{"lunar-brutalist-v2--ridge",0,0,2.625f,5.03125f},{"lunar-brutalist-v2--ridge",0,1,5.009375f,5.03125f},{"lunar-brutalist-v2--ridge",1,0,30.974998f,5.03125f},{"lunar-brutalist-v2--ridge",1,1,28.590624f,5.03125f},{"lunar-turquoise--standard",0,0,2.84375f,5.46875f},{"lunar-turquoise--standard",0,1,8.596875f,5.46875f},{"lunar-turquoise--standard",1,0,30.756248f,5.425f},{"lunar-turquoise--standard",1,1,25.003124f,5.425f},{"lunar-turquoise--ridge",0,0,2.3625f,5.55625f},{"lunar-turquoise--ridge",0,1,6.2999997f,5.55625f},{"lunar-turquoise--ridge",1,0,31.2375f,5.55625f},{"lunar-turquoise--ridge",1,1,27.3f,5.55625f},{"lunar-purple--standard",0,0,2.8875f,4.55f},{"lunar-purple--standard",0,1,7.13125f,4.55f},{"lunar-purple--standard",1,0,30.712498f,4.55f},{"lunar-purple--standard",1,1,26.468748f,4.55f},{"lunar-purple--ridge",0,0,3.4f,5.6875f},{"lunar-purple--ridge",0,1,6.69375f,5.6875f},{"lunar-purple--ridge",1,0,30.199999f,5.6875f},{"lunar-purple--ridge",1,1,26.906248f,5.6875f},{"lunar-purple--matched-two-levels",0,0,7.153125f,7.39375f},{"lunar-purple--matched-two-levels",0,1,5.38125f,2.40625f},{"lunar-purple--matched-two-levels",1,0,26.446875f,7.39375f},{"lunar-purple--matched-two-levels",1,1,28.218748f,2.3187501f},{"lunar-polar--standard",0,0,2.75625f,5.46875f},{"lunar-polar--standard",0,1,7.634375f,5.46875f},{"lunar-polar--standard",1,0,30.843748f,5.425f},{"lunar-polar--standard",1,1,25.965624f,5.425f},{"lunar-polar--ridge",0,0,2.75625f,5.5125f},{"lunar-polar--ridge",0,1,5.1625f,5.5125003f},{"lunar-polar--ridge",1,0,30.843748f,5.46875f},{"lunar-polar--ridge",1,1,28.437498f,5.46875f},{"lunar-glass--barricades",0,0,2.64375f,5.46875f},{"lunar-glass--barricades",0,1,6.5625f,5.46875f},{"lunar-glass--barricades",1,0,30.95625f,5.38125f},{"lunar-glass--barricades",1,1,27.037498f,5.425f}};
    }
}
