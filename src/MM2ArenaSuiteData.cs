/*
 * Turns a suite cell's JSON registration from Resources into a play-ready arena frame, and reports
 * which world/layout cells are approved and available. Load reads the asset and Parse runs
 * JsonUtility, whose deserialize hook expands run-encoded cell lists. Validate checks the result
 * against the fixed 768 × 416 contract grid. Compact then rescales it once to a play scale and
 * applies spawn fits, teammate spacing and terrain expansion. Last, it applies either a
 * layout-test move or a spacing cut that deletes or compresses a centred column band, and records
 * seam, width and band fields that the Registration's UV and art-x helpers read so a narrowed play
 * frame still samples the full image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Suite registrations: per-cell images plus a JSON registration loaded from Resources, validated against the
    /// contract frame and then scaled into the play frame.
    /// </summary>
    public static class MM2ArenaSuiteData
    {
        /// <summary>
        /// Resources folder prefix; PathFor appends the cell id and asset name, e.g. "ArenaSuite/"
        /// + "lunar-polar--ridge" + "/mask".
        /// </summary>
        public const string Resource = "ArenaSuite/";
        /// <summary>
        /// Contract grid every raw registration must match in Validate; cell ids are row-major (id
        /// = row × Columns + column), so valid ids run 0 to 319487.
        /// </summary>
        public const int Columns = 768, Rows = 416;             // 48 x 26 m at .0625
        /// <summary>
        /// Default play scale; the frame shrinks about CenterY, so contract y -8 maps to 7 + (-15 ×
        /// 0.8) = -5, which is BottomY.
        /// </summary>
        public const float PlayScale = 0.8f;
        public const float ContractCellSize = 0.0625f;
        public const float ContractBottomY = -8f;
        public const float ContractImageSpan = 48f;
        /// <summary>
        /// Play-frame values at the default 0.8 scale, e.g. cells 0.0625 × 0.8 = 0.05 m; Compact
        /// writes per-registration values from its own k instead.
        /// </summary>
        public const float CenterY = 7f, CellSize = ContractCellSize * PlayScale, BottomY = -5f;
        /// <summary>
        /// 48 × 0.8 = 38.4 m, so CenterX is 19.2.
        /// </summary>
        public const float ImageSpan = ContractImageSpan * PlayScale;
        public const float CenterX = ImageSpan / 2f;
        /// <summary>
        /// Width of one step of the default platform cut; ApplyPlatformCut rounds its removal to
        /// whole steps.
        /// </summary>
        public const float PlatformCutStep = 0.5f;
        /// <summary>
        /// Minimum distance a centred cut column or ridge band must keep from the innermost spawn
        /// on each side.
        /// </summary>
        public const float PlatformInnerMargin = 3.5f;
        /// <summary>
        /// A cut column is refused when its highest solid cell rises more than this above the mean
        /// feet height of the innermost spawns.
        /// </summary>
        public const float PlatformCoverRise = 0.75f;
        /// <summary>
        /// CompressRidgeBand refuses any removal that leaves the band below 45% of its width.
        /// </summary>
        public const float RidgeMinBandRatio = 0.45f;
        /// <summary>
        /// These strings equal the prefixes LoadBackground writes into its source string.
        /// </summary>
        public const string CellBackground = "cell";
        public const string WorldFallback = "world-fallback";
        // Per-cell approved play-scale exceptions, keyed by cell id.
        static readonly Dictionary<string, float> CellPlayScale = new Dictionary<string, float>
        {
            { "lunar-turquoise--twin-bulwarks", 0.835f },
            { "lunar-polar--twin-bulwarks", 0.835f },
            { "lunar-turquoise--matched-two-levels", 0.85f },
        };
        /// <summary>
        /// Contract x scales about 0 at the default scale, e.g. 40 → 32.
        /// </summary>
        public static float PlayX(float contractX) { return contractX * PlayScale; }
        /// <summary>
        /// Contract y scales about CenterY, so height 7 stays put and 17 → 7 + 10 × 0.8 = 15.
        /// </summary>
        public static float PlayY(float contractY) { return CenterY + (contractY - CenterY) * PlayScale; }
        /// <summary>Explicit-k variants.</summary>
        public static float PlayX(float contractX, float k) { return contractX * k; }
        public static float PlayY(float contractY, float k) { return CenterY + (contractY - CenterY) * k; }
        /// <summary>Play scale the active spacing assigns to a cell.</summary>
        public static float PlayScaleFor(string cellId)
        {
            // Comes from the active spacing selection in MM2Spacing, not from CellPlayScale, which
            // only CurrentScaleFor reads.
            return MM2Spacing.ScaleFor(cellId, MM2Spacing.Active);
        }
        /// <summary>The cell's approved exception scale, else PlayScale.</summary>
        public static float CurrentScaleFor(string cellId)
        {
            float k;
            // Null or unlisted ids fall back to PlayScale, e.g. "lunar-polar--ridge" gives 0.8
            // while "lunar-polar--twin-bulwarks" gives 0.835.
            return cellId != null && CellPlayScale.TryGetValue(cellId, out k) ? k : PlayScale;
        }
        /// <summary>Cells that carry an approved play-scale exception.</summary>
        public static IEnumerable<string> ScaleExceptionCells { get { return CellPlayScale.Keys; } }
        /// <summary>
        /// Unit vector from the components 46 and 10 (length √2216 ≈ 47.07), so UpY ≈ 0.977 and UpZ
        /// ≈ 0.212; Validate requires each registration's upY and upZ to match within 1e-5.
        /// </summary>
        public static readonly float UpY = 46f / Mathf.Sqrt(46f * 46f + 10f * 10f), UpZ = 10f / Mathf.Sqrt(46f * 46f + 10f * 10f);
        public static readonly string[] Worlds = { "lunar-bauhaus-v2", "lunar-brutalist-v2", "lunar-turquoise", "lunar-purple", "lunar-polar", "lunar-glass" };
        public static readonly string[] Layouts = { "standard", "ridge", "barricades", "twin-bulwarks", "matched-two-levels" };
        /// <summary>
        /// Paired layout keys; ApprovedCells draws paired cells from
        /// MM2TerrainSelection.PairedKinds rather than from this list.
        /// </summary>
        public static readonly string[] PairedLayouts = { "bowl", "twin-peaks", "staggered-terraces", "rolling-hills", "quarry", "broken-causeway", "open-courtyard" };
        /// <summary>Fitted spawn positions, exact-keyed by (arena--layout, side, slot).</summary>
        public static readonly SpawnFitTable CompactSpawnFits = new SpawnFitTable
        {
            { "lunar-bauhaus-v2--barricades", 0, 0, 3.04f, 5.4f }, { "lunar-bauhaus-v2--barricades", 0, 1, 5.15f, 5.4f }, { "lunar-bauhaus-v2--barricades", 1, 0, 35.36f, 5.4f }, { "lunar-bauhaus-v2--barricades", 1, 1, 33.25f, 5.4f },
            { "lunar-bauhaus-v2--twin-bulwarks", 0, 0, 3.3f, 5.7f }, { "lunar-bauhaus-v2--twin-bulwarks", 0, 1, 5.5f, 5.7f }, { "lunar-bauhaus-v2--twin-bulwarks", 1, 0, 35.1f, 5.7f }, { "lunar-bauhaus-v2--twin-bulwarks", 1, 1, 32.9f, 5.7f },
            { "lunar-brutalist-v2--ridge", 0, 0, 3, 4.75f }, { "lunar-brutalist-v2--ridge", 0, 1, 5.85f, 4.75f }, { "lunar-brutalist-v2--ridge", 1, 0, 35.4f, 4.75f }, { "lunar-brutalist-v2--ridge", 1, 1, 32.55f, 4.75f },
            { "lunar-brutalist-v2--barricades", 0, 0, 2.5f, 4.75f }, { "lunar-brutalist-v2--barricades", 0, 1, 4.6f, 4.75f }, { "lunar-brutalist-v2--barricades", 1, 0, 35.9f, 4.75f }, { "lunar-brutalist-v2--barricades", 1, 1, 33.8f, 4.75f },
            { "lunar-brutalist-v2--twin-bulwarks", 0, 0, 2.95f, 4.8f }, { "lunar-brutalist-v2--twin-bulwarks", 0, 1, 5.1f, 4.8f }, { "lunar-brutalist-v2--twin-bulwarks", 1, 0, 35.45f, 4.8f }, { "lunar-brutalist-v2--twin-bulwarks", 1, 1, 33.3f, 4.8f },
            { "lunar-turquoise--barricades", 0, 0, 2.9f, 5.5f }, { "lunar-turquoise--barricades", 0, 1, 5.05f, 5.5f }, { "lunar-turquoise--barricades", 1, 0, 35.5f, 5.45f }, { "lunar-turquoise--barricades", 1, 1, 33.35f, 5.45f },
            { "lunar-turquoise--twin-bulwarks", 0, 0, 3.40531f, 5.22563f }, { "lunar-turquoise--twin-bulwarks", 0, 1, 5.54938f, 5.17344f }, { "lunar-turquoise--twin-bulwarks", 1, 0, 36.67469f, 5.17344f }, { "lunar-turquoise--twin-bulwarks", 1, 1, 34.53062f, 5.17344f },
            { "lunar-purple--ridge", 0, 0, 3.75f, 5.5f }, { "lunar-purple--ridge", 0, 1, 6.2f, 5.5f }, { "lunar-purple--ridge", 1, 0, 34.65f, 5.5f }, { "lunar-purple--ridge", 1, 1, 32.2f, 5.5f },
            { "lunar-purple--barricades", 0, 0, 2.8f, 5.35f }, { "lunar-purple--barricades", 0, 1, 4.95f, 5.35f }, { "lunar-purple--barricades", 1, 0, 35.6f, 5.35f }, { "lunar-purple--barricades", 1, 1, 33.45f, 5.35f },
            { "lunar-purple--twin-bulwarks", 0, 0, 3.15f, 5.4f }, { "lunar-purple--twin-bulwarks", 0, 1, 5.4f, 5.4f }, { "lunar-purple--twin-bulwarks", 1, 0, 35.25f, 5.35f }, { "lunar-purple--twin-bulwarks", 1, 1, 33f, 5.35f },
            { "lunar-polar--ridge", 0, 0, 3.15f, 5.3f }, { "lunar-polar--ridge", 0, 1, 7.85f, 5.3f }, { "lunar-polar--ridge", 1, 0, 35.25f, 5.25f }, { "lunar-polar--ridge", 1, 1, 30.55f, 5.3f },
            { "lunar-polar--barricades", 0, 0, 2.8f, 5.3f }, { "lunar-polar--barricades", 0, 1, 4.95f, 5.3f }, { "lunar-polar--barricades", 1, 0, 35.6f, 5.3f }, { "lunar-polar--barricades", 1, 1, 33.45f, 5.3f },
            { "lunar-polar--twin-bulwarks", 0, 0, 3.34f, 5.38219f }, { "lunar-polar--twin-bulwarks", 0, 1, 5.445f, 5.43438f }, { "lunar-polar--twin-bulwarks", 1, 0, 36.74f, 5.38219f }, { "lunar-polar--twin-bulwarks", 1, 1, 34.635f, 5.38219f },
            { "lunar-glass--ridge", 0, 0, 3.2f, 5.3f }, { "lunar-glass--ridge", 0, 1, 6.4f, 5.3f }, { "lunar-glass--ridge", 1, 0, 35.2f, 5.25f }, { "lunar-glass--ridge", 1, 1, 32f, 5.3f },
            { "lunar-glass--barricades", 0, 0, 5f, 5.25f }, { "lunar-glass--barricades", 0, 1, 7.15f, 5.25f }, { "lunar-glass--barricades", 1, 0, 33.4f, 5.2f }, { "lunar-glass--barricades", 1, 1, 31.25f, 5.2f },
        };

        /// <summary>
        /// Yields approved ids as "world--layout": first the 6 × 5 = 30 world/layout pairs, then
        /// one cell per paired kind in the world MM2TerrainSelection pairs it with.
        /// </summary>
        public static IEnumerable<string> ApprovedCells()
        {
            foreach (string w in Worlds)
                foreach (string l in Layouts)
                    yield return w + "--" + l;
            foreach (MM2TerrainKind paired in MM2TerrainSelection.PairedKinds)
                yield return CellId(MM2TerrainSelection.PairedWorld(paired), paired);
        }
        public static bool ApprovedCell(string cellId)
        {
            // The first "--" splits the id, and world names here use single hyphens only, so
            // "lunar-bauhaus-v2--ridge" splits into "lunar-bauhaus-v2" and "ridge"; null gives -1,
            // and split must exceed 0 so an empty world part fails too.
            int split = cellId == null ? -1 : cellId.IndexOf("--", StringComparison.Ordinal);
            MM2TerrainKind kind;
            return split > 0 && TryKind(cellId.Substring(split + 2), out kind) && Approved(cellId.Substring(0, split), kind);
        }
        /// <summary>
        /// Each key here must match the reverse mapping in TryKind, or Key and ApprovedCell would
        /// disagree about the same cell id.
        /// </summary>
        public static bool TryKey(MM2TerrainKind kind, out string key)
        {
            switch (kind)
            {
                case MM2TerrainKind.Standard: key = "standard"; return true;
                case MM2TerrainKind.CentralRidge: key = "ridge"; return true;
                case MM2TerrainKind.Barricades: key = "barricades"; return true;
                case MM2TerrainKind.TwinBulwarks: key = "twin-bulwarks"; return true;
                case MM2TerrainKind.TwoLevels: key = "matched-two-levels"; return true;
                case MM2TerrainKind.Bowl: key = "bowl"; return true;
                case MM2TerrainKind.TwinPeaks: key = "twin-peaks"; return true;
                case MM2TerrainKind.StaggeredTerraces: key = "staggered-terraces"; return true;
                case MM2TerrainKind.RollingHills: key = "rolling-hills"; return true;
                case MM2TerrainKind.Quarry: key = "quarry"; return true;
                case MM2TerrainKind.BrokenCauseway: key = "broken-causeway"; return true;
                case MM2TerrainKind.OpenCourtyard: key = "open-courtyard"; return true;
            }
            // Any other kind has no suite key; Key turns this into an ArgumentOutOfRangeException.
            key = null; return false;
        }
        public static string Key(MM2TerrainKind kind)
        {
            string value; if (!TryKey(kind, out value)) throw new ArgumentOutOfRangeException("kind", "Not an approved suite layout: " + kind); return value;
        }
        public static bool TryKind(string key, out MM2TerrainKind kind)
        {
            // Maps a suite key to an enum member name; unknown keys, including null, give null.
            string name = key == "standard" ? "Standard" : key == "ridge" ? "CentralRidge" : key == "barricades" ? "Barricades" : key == "twin-bulwarks" ? "TwinBulwarks" : key == "matched-two-levels" ? "TwoLevels" : key == "bowl" ? "Bowl" : key == "twin-peaks" ? "TwinPeaks" : key == "staggered-terraces" ? "StaggeredTerraces" : key == "rolling-hills" ? "RollingHills" : key == "quarry" ? "Quarry" : key == "broken-causeway" ? "BrokenCauseway" : key == "open-courtyard" ? "OpenCourtyard" : null;
            // kind must be assigned before any return; Standard is only a placeholder that goes
            // with a false result.
            kind = MM2TerrainKind.Standard;
            if (name == null) return false;
            // Enum.Parse throws ArgumentException for a name that is not a member, which is
            // reported as false.
            try { kind = (MM2TerrainKind)Enum.Parse(typeof(MM2TerrainKind), name); return true; }
            catch (ArgumentException) { return false; }
        }
        public static bool ApprovedWorld(string arenaId) { return Array.IndexOf(Worlds, arenaId) >= 0; }
        public static bool Approved(string arenaId, MM2TerrainKind kind)
        {
            // Needs all three: a listed world, a kind with a suite key and the pairing rule in
            // MM2TerrainSelection.
            string key; return ApprovedWorld(arenaId) && TryKey(kind, out key) && MM2TerrainSelection.PairAllowed(arenaId, kind);
        }
        public static string CellId(string arenaId, MM2TerrainKind kind) { return arenaId + "--" + Key(kind); }
        public static string PathFor(string cellId, string asset) { return Resource + cellId + "/" + asset; }
        /// <summary>
        /// Only confirms that the registration asset exists, without parsing it or loading any
        /// image.
        /// </summary>
        public static bool Applies(string arenaId, MM2TerrainKind kind)
        {
            if (!Approved(arenaId, kind)) return false;
            return Resources.Load<TextAsset>(PathFor(CellId(arenaId, kind), "registration")) != null;
        }

        /// <summary>
        /// Checks in the order a match loads: registration (parsed, validated and compacted),
        /// foreground, mask and background, then image sizes. Any exception's message becomes
        /// reason, which stays empty on success.
        /// </summary>
        public static bool Available(string arenaId, MM2TerrainKind kind, out string reason)
        {
            reason = "";
            if (!Approved(arenaId, kind)) { reason = "Not an approved suite cell: " + arenaId + "/" + kind; return false; }
            string cellId = CellId(arenaId, kind);
            try
            {
                // Load runs Compact, so an active layout-test move or spacing cut that does not
                // fit also makes the cell unavailable.
                Registration d = Load(cellId);
                Texture2D fg = Resources.Load<Texture2D>(PathFor(cellId, "foreground"));
                Texture2D mask = Resources.Load<Texture2D>(PathFor(cellId, "mask"));
                Texture2D bg = LoadBackground(cellId, arenaId);
                ValidateImages(d, fg, mask, bg);
                return true;
            }
            catch (Exception e) { reason = e.Message; return false; }
        }

        /// <summary>World-height of the visible image given its pixel aspect.</summary>
        public static float ViewHeight(int width, int height) { return ImageSpan * height / width; }

        /// <summary>Image pixel row (fraction 0..1) to the world-y where its feet physically stand.</summary>
        public static float PixelFootY(float normalizedY, float viewHeight)
        {
            // Normalized row 0 is the top edge, giving CenterY + 0.5·viewHeight/UpY, and row 1 is
            // the bottom; dividing by UpY turns a screen height into a lane height, and UV maps
            // back with v = 1 − normalizedY.
            return CenterY + (0.5f - normalizedY) * viewHeight / UpY;
        }

        /// <summary>Projection as rendered: recede in z, camera tilt lifts covers. Exact inverse of
        /// gameplay screen = (x, feetY + z * UpY / UpZ).</summary>
        public static Vector3 Project(float x, float y, float z)
        {
            // Lowers y by z·UpZ/UpY, i.e. 10/46 ≈ 0.217 per unit of z, keeping x and z.
            return new Vector3(x, y - z * UpZ / UpY, z);
        }

        /// <summary>Normalized image UV for a projected quad corner.</summary>
        public static Vector2 UV(float x, float y, float viewHeight)
        {
            // u spans 0..ImageSpan; v is 0.5 at CenterY and grows upward, e.g. one unit above
            // CenterY with viewHeight 20 gives 0.5 + 0.977/20 ≈ 0.549.
            return new Vector2(x / ImageSpan, 0.5f + (y - CenterY) * UpY / viewHeight);
        }

        /// <summary>
        /// Like Load, but compacts without fitted spawn positions, so spawns keep their scaled
        /// registration coordinates; the cell's spacing scale is still used.
        /// </summary>
        public static Registration LoadUnfitted(string cellId)
        {
            TextAsset raw = Resources.Load<TextAsset>(PathFor(cellId, "registration"));
            if (raw == null) throw new InvalidOperationException("Missing suite registration: Resources/" + PathFor(cellId, "registration") + ".json");
            Registration d = JsonUtility.FromJson<Registration>(raw.text);
            Validate(d, cellId); Compact(d, false); return d;
        }
        /// <summary>
        /// Same with an explicit play scale k, which Compact requires in (0.5, 1].
        /// </summary>
        public static Registration LoadUnfitted(string cellId, float k)
        {
            TextAsset raw = Resources.Load<TextAsset>(PathFor(cellId, "registration"));
            Registration d = JsonUtility.FromJson<Registration>(raw.text);
            Validate(d, cellId); Compact(d, false, k); return d;
        }
        /// <summary>Parse, validate and compact the serialized JSON for cellId.</summary>
        public static Registration Parse(string json, string expectedCellId)
        {
            Registration d;
            // JSON errors are rethrown with the cell id, so callers see one exception type.
            try { d = JsonUtility.FromJson<Registration>(json); }
            catch (Exception e) { throw new InvalidOperationException("Invalid suite registration JSON " + expectedCellId + ": " + e.Message); }
            // Validate must come before Compact: it rejects any object whose playScale is already
            // set, and it checks the raw contract grid that Compact then overwrites.
            Validate(d, expectedCellId);
            Compact(d);
            return d;
        }
        /// <summary>Apply the cell's play scale, then the spacing's per-spawn fits, teammate spacing, terrain expansion
        /// and any layout-test move or platform cut. Idempotent via the playScale sentinel.</summary>
        public static void Compact(Registration d) { Compact(d, true); }
        public static void Compact(Registration d, bool applySpawnFits)
        {
            if (d == null) return;
            // Null registrations are ignored; otherwise the scale comes from the active spacing
            // for the cell id.
            Compact(d, applySpawnFits, PlayScaleFor(d.cellId));
        }
        public static void Compact(Registration d, bool applySpawnFits, float k)
        {
            // playScale is NonSerialized, so freshly parsed data has 0 and gets compacted, while
            // any later call returns at once. A throw after playScale is set leaves d partly
            // transformed but still marked as compacted.
            if (d == null || d.playScale != 0f) return;
            // The negated form also rejects NaN, since every comparison with NaN is false.
            if (!(k > 0.5f && k <= 1f)) throw new ArgumentOutOfRangeException("k", "play scale " + k);
            // Grid values are rebuilt from the contract constants rather than multiplied, e.g. k
            // 0.7 gives cellSize 0.04375 and bottomY 7 + (-15 × 0.7) = -3.5.
            d.cellSize = ContractCellSize * k; d.bottomY = PlayY(ContractBottomY, k);
            // viewHeight is scaled in place; Validate has already checked that it equals 48 ×
            // height / width.
            d.imageSpan = ContractImageSpan * k; d.viewHeight *= k;
            foreach (Spawn s in d.spawns)
            {
                s.x = PlayX(s.x, k); s.y = PlayY(s.y, k);
                float fitX, fitY;
                // A fitted position from the active spacing, looked up by side and slot, replaces
                // the scaled one outright.
                if (applySpawnFits && MM2Spacing.TryFit(d.cellId, MM2Spacing.Active, s.side, s.slot, out fitX, out fitY)) { s.x = fitX; s.y = fitY; }
            }
            foreach (Target t in d.targets) { t.x = PlayX(t.x, k); t.y = PlayY(t.y, k); }
            // Set before the passes below, since ApplyLabMove and ApplyPlatformCut both test
            // playScale.
            d.playScale = k;
            MM2TeammateSpacing66.Apply(d);
            MM2TerrainExpansion67.Apply(d);
            // A positive layout-test reduction takes precedence: it returns early, so the spacing
            // cut below is not applied.
            float reduction = MM2LayoutLab.AppliedReductionFor(d.cellId);
            if (reduction > 0f)
            {
                string moveFailure = ApplyLabMove(d, reduction);
                // The percentage is rounded, e.g. reduction 0.25 reads "25% closer".
                if (moveFailure != null) throw new InvalidOperationException("Layout Test " + Mathf.RoundToInt(reduction * 100) + "% closer does not fit " + d.cellId + ": " + moveFailure);
                return;
            }
            // Zero or a negative fraction leaves the frame uncut.
            float fraction = MM2Spacing.CutFractionFor(d.cellId, MM2Spacing.Active);
            if (fraction > 0f)
            {
                string cutFailure = ApplyPlatformCut(d, fraction);
                if (cutFailure != null) throw new InvalidOperationException("Platform move " + Mathf.RoundToInt(fraction * 100) + "% does not fit " + d.cellId + ": " + cutFailure);
            }
        }

        /// <summary>
        /// Cells removed by the last LabClearVisualEnvelopes call, mirrors included; static state
        /// that each call overwrites.
        /// </summary>
        public static int LabClearedCoverCells { get; private set; }
        /// <summary>
        /// Removes cells that VisualObstacles reports around each spawn, together with their mirror
        /// images, from both the cells and visualCells lists.
        /// </summary>
        static void LabClearVisualEnvelopes(Registration d)
        {
            // The probe is built from the current cells, so it sees any levelling done just
            // before.
            MM2LayeredTerrain probe = new MM2LayeredTerrain(d.columns, d.rows, d.cellSize, d.bottomY);
            probe.LoadRegisteredCells(d.columns, d.rows, d.cells);
            bool[] visual = MM2ArenaSuiteSpawns.VisualOccupancy(d.columns, d.rows, d.cells, d.visualCells);
            HashSet<int> trim = new HashSet<int>();
            foreach (Spawn spawn in d.spawns)
                foreach (float band in new float[] { 1.1f, 1.2f, 1.3f })
                {
                    List<int> hits = new List<int>();
                    // Probed three times per spawn with different band values; 2.45 and 1.65 are
                    // passed through unchanged.
                    MM2ArenaSuiteSpawns.VisualObstacles(probe, visual, spawn.x, spawn.y, spawn.side, 2.45f, 1.65f, hits, band);
                    // Each hit is also removed in its mirror column columns − 1 − u on the same
                    // row, e.g. column 10 of 768 pairs with 757, keeping the trim left-right
                    // symmetric.
                    foreach (int cell in hits) { trim.Add(cell); trim.Add(cell / d.columns * d.columns + d.columns - 1 - cell % d.columns); }
                }
            LabClearedCoverCells = trim.Count;
            if (trim.Count == 0) return;
            // Filtering keeps the remaining ids in their original order.
            d.cells = Array.FindAll(d.cells, delegate(int id) { return !trim.Contains(id); });
            d.visualCells = Array.FindAll(d.visualCells ?? new int[0], delegate(int id) { return !trim.Contains(id); });
        }
        /// <summary>
        /// Cells added plus cells removed by the last LabLevelFootprints call; 0 when nothing
        /// changed.
        /// </summary>
        public static int LabLevelledCells { get; private set; }
        /// <summary>
        /// Levels the ground under each spawn's feet to a single row. It edits one solid set in
        /// spawn order, so later spawns see earlier edits.
        /// </summary>
        static void LabLevelFootprints(Registration d)
        {
            LabLevelledCells = 0;
            HashSet<int> solid = new HashSet<int>(d.cells);
            List<int> added = new List<int>();
            HashSet<int> trim = new HashSet<int>();
            // Reach on each side of the spawn x: 1.17 m plus one cell.
            float halfWidth = 1.17f + d.cellSize;
            foreach (Spawn spawn in d.spawns)
            {
                // Rows count upward from bottomY, so feet at bottomY + (v + 1)·cellSize stand on
                // row v, e.g. y = -3.5 + 10 × 0.04375 gives 10 − 1 = 9.
                int v = Mathf.RoundToInt((spawn.y - d.bottomY) / d.cellSize) - 1;
                // Row 0 has no row beneath it to test, and rows at or past the top lie outside the
                // grid.
                if (v < 1 || v >= d.rows) continue;
                int lo = Mathf.Max(0, Mathf.FloorToInt((spawn.x - halfWidth) / d.cellSize));
                int hi = Mathf.Min(d.columns - 1, Mathf.FloorToInt((spawn.x + halfWidth) / d.cellSize));
                for (int u = lo; u <= hi; u++)
                {
                    int floor = v * d.columns + u;
                    int above = (v - 1) * d.columns + u;
                    int crest = (v + 1) * d.columns + u;
                    // A one-cell step at row v + 1 on a solid floor is removed only when every
                    // higher row in the column is empty.
                    if (solid.Contains(floor) && solid.Contains(crest))
                    {
                        bool walled = true;
                        for (int w = v + 2; w < d.rows && walled; w++) walled = !solid.Contains(w * d.columns + u);
                        if (walled) { solid.Remove(crest); trim.Add(crest); }
                    }
                    // An empty floor cell is filled when row v − 1 is solid and the column is open
                    // from v + 1 upward, raising a one-cell dip to foot level.
                    if (!solid.Contains(floor) && solid.Contains(above))
                    {
                        bool open = true;
                        for (int w = v + 1; w < d.rows && open; w++) open = !solid.Contains(w * d.columns + u);
                        if (open) { solid.Add(floor); added.Add(floor); }
                    }
                }
            }
            if (added.Count == 0 && trim.Count == 0) return;
            // The rewritten list is sorted ascending, unlike the order-preserving filters
            // elsewhere.
            int[] levelled = new int[solid.Count];
            solid.CopyTo(levelled); Array.Sort(levelled);
            d.cells = levelled;
            LabLevelledCells = added.Count + trim.Count;
            // visualCells only loses removed steps; filled floor cells are not added to it.
            if (trim.Count > 0 && d.visualCells != null) d.visualCells = Array.FindAll(d.visualCells, delegate(int id) { return !trim.Contains(id); });
        }

        /// <summary>Removes a centred column band (or compresses the ridge band) to bring the two sides closer.
        /// Returns null on success, else the reason the cut does not fit.</summary>
        public static string ApplyPlatformCut(Registration d, float fraction)
        {
            return ApplyPlatformCut(d, fraction, PlatformCutStep, PlatformInnerMargin);
        }
        /// <summary>
        /// Layout-test move: shrinks the gap between the two sides' mean spawn x by the reduction,
        /// cutting a centred band at one-cell resolution.
        /// </summary>
        public static string ApplyLabMove(Registration d, float reduction)
        {
            // Only the 0.7 play scale on a full, uncut grid is accepted.
            if (Mathf.Abs(d.playScale - 0.7f) > 0.00001f || d.columns != Columns || d.cutWidth > 0f) return "needs the fitted build61 Uniform30 frame";
            float wSum = 0f, eSum = 0f; int wn = 0, en = 0;
            float west = float.MinValue, east = float.MaxValue;      // innermost spawn x on each side
            foreach (Spawn spawn in d.spawns)
            {
                if (spawn.side == 0) { wSum += spawn.x; wn++; west = Mathf.Max(west, spawn.x); }
                else { eSum += spawn.x; en++; east = Mathf.Min(east, spawn.x); }
            }
            // Side 0 is west, and any other validated side value counts as east.
            if (wn == 0 || en == 0) return "needs spawns on both sides";
            // innerGap is the distance between the side means, wallGap the distance between the
            // innermost spawns, e.g. means 5 and 35 with innermost 6 and 33 give 30 and 27.
            float innerGap = eSum / en - wSum / wn, wallGap = east - west;
            if (!(wallGap > 0f)) return "no inner gap";
            // Levelling runs first so the visual probe sees the levelled ground; both edit cells
            // before the cut remaps them.
            LabLevelFootprints(d);
            LabClearVisualEnvelopes(d);
            // The fraction is rescaled so the cut width becomes reduction × innerGap; with the
            // gaps above, 0.2 gives 0.222 × 27 ≈ 6 m, i.e. round(6 / 0.04375) = 137 one-cell
            // columns.
            return ApplyPlatformCut(d, reduction * innerGap / wallGap, ContractCellSize * d.playScale, 1.5f);
        }

        /// <summary>
        /// Returns a reason instead of throwing; every check runs before the first change, so d is
        /// modified only when null is returned.
        /// </summary>
        public static string ApplyPlatformCut(Registration d, float fraction, float cutStep, float ridgeInnerMargin)
        {
            // && binds tighter than ||, so it proceeds only with all 768 columns and no earlier
            // cut, and then only when playScale is 1 or the layout test is trialling this very
            // cell at 0.7.
            if (!(MM2LayoutLab.ActiveForMatch && MM2LayoutLab.IsTrial(MM2LayoutLab.AppliedOption) && d.cellId == MM2LayoutLab.AppliedCell && Mathf.Abs(d.playScale - 0.7f) < 0.00001f) && Mathf.Abs(d.playScale - 1f) > 0.00001f || d.columns != Columns || d.cutWidth > 0f) return "needs the uncut source frame";
            float westCarrier = float.MinValue, eastCarrier = float.MaxValue, sumY = 0f;
            foreach (Spawn spawn in d.spawns)
            {
                if (spawn.side == 0) westCarrier = Mathf.Max(westCarrier, spawn.x); else eastCarrier = Mathf.Min(eastCarrier, spawn.x);
                sumY += spawn.y;
            }
            // Validate guarantees at least two spawns, so the count is never zero.
            sumY /= d.spawns.Length;                                       // mean spawn feet height
            float carrierFace = 0f; int carriers = 0;                      // mean feet height of the two innermost spawns
            foreach (Spawn spawn in d.spawns)
                if (Mathf.Abs(spawn.x - westCarrier) < 0.01f || Mathf.Abs(spawn.x - eastCarrier) < 0.01f) { carrierFace += spawn.y; carriers++; }
            // Max(1, …) keeps the division defined when nothing matched.
            carrierFace /= Mathf.Max(1, carriers);
            float wallGap = eastCarrier - westCarrier;
            // e.g. a 0.5 m step at cellSize 0.0625 gives 8 columns; a one-cell step gives 1.
            int colsPerCut = Mathf.Max(1, Mathf.RoundToInt(cutStep / d.cellSize));     // columns per cut step
            // Ridge layouts are compressed rather than deleted, skipping the step rounding and the
            // cover check below.
            if (d.layout == "ridge")
                return CompressRidgeBand(d, fraction, westCarrier, eastCarrier, sumY, ridgeInnerMargin);
            // Rounded to whole steps: fraction 0.1 of a 30 m gap is 3 m, i.e. 6 steps of 8
            // columns, so cut is 48.
            int cut = Mathf.RoundToInt(fraction * wallGap / (colsPerCut * d.cellSize)) * colsPerCut;
            if (cut <= 0) return "cut rounds to zero";

            float[] capTop = new float[d.columns];
            // MinValue marks empty columns, which never exceed the cover limit.
            for (int i = 0; i < capTop.Length; i++) capTop[i] = float.MinValue;
            foreach (int id in d.cells)
            {
                int u = id % d.columns, v = id / d.columns;
                // Row v's top is bottomY + (v + 1)·cellSize because rows count up from bottomY.
                capTop[u] = Mathf.Max(capTop[u], d.bottomY + (v + 1) * d.cellSize);   // top of highest cell in the column
            }
            // Centred on the middle column: with 768 columns and cut 48 it removes columns 360
            // through 407.
            int cutStart = d.columns / 2 - cut / 2;
            int cutEnd = cutStart + cut;                 // exclusive
            for (int c = cutStart; c < cutEnd; c++)
            {
                float centerX = (c + 0.5f) * d.cellSize;   // cell centre
                // This check uses the PlatformInnerMargin constant; the ridgeInnerMargin parameter
                // only reaches the ridge branch.
                if (centerX <= westCarrier + PlatformInnerMargin || centerX >= eastCarrier - PlatformInnerMargin)
                    return "a " + (cut * d.cellSize).ToString("0.0") + " m centred cut reaches within " + PlatformInnerMargin + " m of an inner carrier (inner gap " + wallGap.ToString("0.00") + " m)";
                // Ground may rise up to PlatformCoverRise above the carriers' feet; anything
                // higher counts as cover that the cut would slice.
                if (capTop[c] > carrierFace + PlatformCoverRise)
                    return "a " + (cut * d.cellSize).ToString("0.0") + " m centred cut would slice cover at x " + centerX.ToString("0.00") + " m (solid " + (capTop[c] - carrierFace).ToString("0.00") + " m above the walk plane)";
            }
            int keptCols = d.columns - cut;

            // Rebuilds row-major ids for the narrower grid and drops cut columns. It reads
            // d.columns when called, so the old width must stay until both remaps are done.
            System.Func<int[], int[]> Remap = delegate(int[] ids)
            {
                List<int> kept = new List<int>(ids.Length);
                foreach (int id in ids)
                {
                    int u = id % d.columns, v = id / d.columns;
                    if (u < cutStart) kept.Add(v * keptCols + u);
                    else if (u >= cutEnd) kept.Add(v * keptCols + u - cut);
                    // else inside the cut: deleted
                }
                return kept.ToArray();
            };
            float cutX = cutStart * d.cellSize;
            float cutW = cut * d.cellSize;
            // No spawn may lie inside the removed world x range.
            foreach (Spawn spawn in d.spawns)
                if (spawn.x >= cutX && spawn.x < cutX + cutW)
                    return "spawn inside the cut";
            // Both remaps run before d.columns changes; reversing that order would index rows with
            // the new width.
            d.cells = Remap(d.cells);
            d.visualCells = Remap(d.visualCells ?? new int[0]);
            d.columns = keptCols;
            // imageSpan becomes the play width; ArtSpan adds cutWidth back so UVs still span the
            // whole image.
            d.imageSpan = keptCols * d.cellSize;
            // Spawns east of the cut shift west by its width; those west of it keep their x.
            foreach (Spawn spawn in d.spawns) if (spawn.x >= cutX + cutW) spawn.x -= cutW;
            List<Target> keptTargets = new List<Target>();
            foreach (Target t in d.targets)
            {
                // Targets inside the removed range are dropped; the rest shift like spawns.
                if (t.x < cutX) keptTargets.Add(t);
                else if (t.x >= cutX + cutW) { t.x -= cutW; keptTargets.Add(t); }
            }
            d.targets = keptTargets.ToArray();
            d.cutWidth = cutW;
            d.cutSeamX = cutX;
            // Pre-cut mean feet height above the image bottom, converted to view units with upY.
            d.cutFeetAboveView = (sumY - d.ImageBottomY) * d.upY;
            d.cutFraction = fraction;
            return null;
        }

        public static string CompressRidgeBand(Registration d, float fraction, float westCarrier, float eastCarrier, float feet)
        {
            return CompressRidgeBand(d, fraction, westCarrier, eastCarrier, feet, PlatformInnerMargin);
        }
        /// <summary>Compresses a centred band of ridge columns instead of deleting it, keeping the ridge's shape.</summary>
        public static string CompressRidgeBand(Registration d, float fraction, float westCarrier, float eastCarrier, float feet, float innerMargin)
        {
            float wall = eastCarrier - westCarrier;
            int axisCol = d.columns / 2;
            // Columns the band may extend on each side of the middle column while keeping
            // innerMargin from both carriers, with the nearer carrier deciding. At cellSize 0.0625
            // with carriers at 6 and 42 m and margin 3.5, min(24 − 9.5, 38.5 − 24) / 0.0625 = 232.
            int bandEach = Mathf.FloorToInt(Mathf.Min(axisCol * d.cellSize - (westCarrier + innerMargin), eastCarrier - innerMargin - axisCol * d.cellSize) / d.cellSize);
            int bandIn = axisCol - bandEach;
            int band = 2 * bandEach;
            // Rounded to single columns, not cut steps: fraction 0.2 of 36 m is 7.2 m, i.e. 115
            // columns, leaving 464 − 115 = 349.
            int cut = Mathf.RoundToInt(fraction * wall / d.cellSize);
            int keptBand = band - cut;
            if (bandEach <= 0 || cut <= 0) return "ridge band or removal is empty";
            // With a 464-column band the kept part must be at least 208.8 columns.
            if (keptBand < band * RidgeMinBandRatio) return "ridge would be squashed below 45% width (" + (band * d.cellSize).ToString("0.0") + " m band, " + (cut * d.cellSize).ToString("0.0") + " m removal)";
            foreach (Spawn spawn in d.spawns)
                if (spawn.x > bandIn * d.cellSize && spawn.x < (bandIn + band) * d.cellSize) return "spawn inside the ridge band";
            int[] dest = MM2RidgeBand.Partition(band, keptBand);
            int keptCols = d.columns - cut;
            System.Func<int[], int[]> Remap = delegate(int[] ids)
            {
                // Merge duplicates: dest need not be injective.
                HashSet<int> set = new HashSet<int>();
                foreach (int id in ids)
                {
                    int u = id % d.columns, v = id / d.columns;
                    // Columns west of the band keep u, columns east of it shift by cut, and band
                    // columns go to bandIn + dest.
                    int w = u < bandIn ? u : u >= bandIn + band ? u - cut : bandIn + dest[u - bandIn];
                    set.Add(v * keptCols + w);
                }
                int[] merged = new int[set.Count];
                set.CopyTo(merged);
                // The output is sorted with duplicates merged, unlike the deletion cut's
                // order-preserving remap.
                System.Array.Sort(merged);
                return merged;
            };
            float axisX = bandIn * d.cellSize, cutW = cut * d.cellSize, keptW = keptBand * d.cellSize;
            d.cells = Remap(d.cells);
            d.visualCells = Remap(d.visualCells ?? new int[0]);
            d.columns = keptCols;
            d.imageSpan = keptCols * d.cellSize;
            d.cutWidth = cutW;
            d.cutSeamX = axisX;
            // Seam, width and kept band must be set before PlayXFromArt below, which reads them to
            // map art x into the compressed frame.
            d.cutBand = keptW;
            // Unlike the deletion cut, every spawn and target is kept and remapped through the
            // band.
            foreach (Spawn spawn in d.spawns) spawn.x = d.PlayXFromArt(spawn.x);
            foreach (Target t in d.targets) t.x = d.PlayXFromArt(t.x);
            d.cutFeetAboveView = (feet - d.ImageBottomY) * d.upY;
            d.cutFraction = fraction;
            return null;
        }

        /// <summary>
        /// Throws if the asset is missing; otherwise parses, validates and compacts with spawn
        /// fits.
        /// </summary>
        public static Registration Load(string cellId)
        {
            TextAsset raw = Resources.Load<TextAsset>(PathFor(cellId, "registration"));
            if (raw == null) throw new InvalidOperationException("Missing suite registration: Resources/" + PathFor(cellId, "registration") + ".json");
            return Parse(raw.text, cellId);
        }

        /// <summary>
        /// Throws, so Validate stops at the first failing check.
        /// </summary>
        static void Fail(string cellId, string why) { throw new InvalidOperationException("Invalid suite registration " + cellId + ": " + why); }

        public static void Validate(Registration d, string cellId)
        {
            if (d == null) Fail(cellId, "empty");
            if (d.schema < 1) Fail(cellId, "schema " + d.schema);
            if (d.cellId != cellId) Fail(cellId, "cellId " + d.cellId);
            int split = cellId.IndexOf("--", StringComparison.Ordinal);
            if (split <= 0 || d.arenaId != cellId.Substring(0, split) || d.layout != cellId.Substring(split + 2)) Fail(cellId, "arena/layout " + d.arenaId + "/" + d.layout);
            if (!ApprovedCell(cellId)) Fail(cellId, "not in approved roster");
            if (d.width <= 0 || d.height <= 0) Fail(cellId, "image size");
            // Data that went through Compact has playScale set, so Validate rejects it.
            if (d.playScale != 0f) Fail(cellId, "already compacted");
            // Raw data must use the contract grid; only Compact rescales it.
            if (d.columns != Columns || d.rows != Rows || d.cellSize != ContractCellSize || d.bottomY != ContractBottomY)
                Fail(cellId, "grid " + d.columns + "x" + d.rows + " cell " + d.cellSize + " bottom " + d.bottomY + " (suite requires 768x416 .0625 -8)");
            // Both the stored span and columns × cellSize must equal 48 m.
            if (Mathf.Abs(d.imageSpan - ContractImageSpan) > 0.0001f || Mathf.Abs(d.columns * d.cellSize - ContractImageSpan) > 0.0001f) Fail(cellId, "imageSpan " + d.imageSpan);
            if (Mathf.Abs(d.upY - UpY) > 0.00001f || Mathf.Abs(d.upZ - UpZ) > 0.00001f) Fail(cellId, "camera axis");
            // e.g. a 4000 × 2000 pixel image needs viewHeight 24.
            if (Mathf.Abs(d.viewHeight - ContractImageSpan * d.height / d.width) > 0.001f) Fail(cellId, "viewHeight " + d.viewHeight);
            if (d.cells == null || d.cells.Length == 0) Fail(cellId, "no occupied cells");
            int total = d.columns * d.rows;
            foreach (int id in d.cells) if (id < 0 || id >= total) Fail(cellId, "cell out of range " + id);
            // A null list becomes empty so later code can iterate without null checks.
            if (d.visualCells == null) d.visualCells = new int[0];
            foreach (int id in d.visualCells) if (id < 0 || id >= total) Fail(cellId, "visual cell out of range " + id);
            // Only the count is checked here; each spawn below must have side and slot 0 or 1 and
            // lie at least 1 m inside the 48 m width.
            if (d.spawns == null || d.spawns.Length < 2) Fail(cellId, "needs at least one spawn per side");
            foreach (Spawn s in d.spawns)
                if (s == null || s.side < 0 || s.side > 1 || s.slot < 0 || s.slot > 1 || !MM2Ballistics.Finite(s.x) || !MM2Ballistics.Finite(s.y) || s.x < 1f || s.x > d.WorldWidth - 1f)
                    Fail(cellId, "spawn " + (s == null ? "null" : s.unit + " side " + s.side + " slot " + s.slot + " x " + s.x));
            // Null targets become empty too.
            if (d.targets == null) d.targets = new Target[0];
        }

        /// <summary>Generated art first, then the world background fallback. Never another world's.</summary>
        public static Texture2D LoadBackground(string cellId, string arenaId)
        {
            string source; return LoadBackground(cellId, arenaId, out source);
        }
        public static Texture2D LoadBackground(string cellId, string arenaId, out string source)
        {
            Texture2D cell = Resources.Load<Texture2D>(PathFor(cellId, "background"));
            if (cell != null) { source = "cell:" + PathFor(cellId, "background"); return cell; }
            // Fallbacks are tried only for this world: a texture named after it, then a background
            // asset in a folder of that name.
            foreach (string candidate in new[] { "ArenaSuite/Backgrounds/" + arenaId, "ArenaSuite/Backgrounds/" + arenaId + "/background" })
            {
                Texture2D fallback = Resources.Load<Texture2D>(candidate);
                if (fallback != null) { source = "world-fallback:" + candidate; return fallback; }
            }
            // Returns null with source "missing"; Available then fails inside ValidateImages.
            source = "missing"; return null;
        }

        public static void ValidateImages(Registration d, Texture2D foreground, Texture2D mask, Texture2D background)
        {
            // Lists every missing image before throwing, so one message names all of them.
            string missing = (foreground == null ? " foreground.png" : "") + (mask == null ? " mask.png" : "") + (background == null ? " background.png" : "");
            if (missing.Length > 0) throw new InvalidOperationException("Suite images unavailable for " + d.cellId + ":" + missing + MM2Terrain77Content.MissingImagesHint(d.cellId));
            // Foreground and mask must match the registration pixel size exactly.
            if (foreground.width != d.width || foreground.height != d.height) throw new InvalidOperationException("Suite foreground " + d.cellId + " imported " + foreground.width + "x" + foreground.height + ", registration " + d.width + "x" + d.height + " (set importer max size >= 8192, no NPOT scale)");
            if (mask.width != d.width || mask.height != d.height) throw new InvalidOperationException("Suite mask " + d.cellId + " imported " + mask.width + "x" + mask.height + ", registration " + d.width + "x" + d.height);
            // The background only needs the same aspect within 1%: for 4000 × 2000 (aspect 2) the
            // tolerance is 0.02, so 1000 × 505 (≈ 1.980) passes.
            if (Mathf.Abs((float)background.width / background.height - (float)d.width / d.height) > 0.01f * d.width / d.height)
                throw new InvalidOperationException("Suite background " + d.cellId + " aspect differs from registration");
        }

        public struct Theme
        {
            public Color Light, Dark, Dust, Accent;
            public bool Sparks;
        }

        /// <summary>Per-world colour theme.</summary>
        public static Theme ThemeFor(string arenaId)
        {
            switch (arenaId)
            {
                case "lunar-bauhaus-v2": return T(.82f, .75f, .62f, .30f, .25f, .21f, .88f, .82f, .72f, 1f, .78f, .25f, true);
                case "lunar-brutalist-v2": return T(.63f, .62f, .60f, .17f, .17f, .18f, .72f, .71f, .69f, 1f, .56f, .26f, true);
                case "lunar-turquoise": return T(.70f, .62f, .54f, .26f, .22f, .19f, .78f, .72f, .66f, .60f, 1f, .92f, false);
                case "lunar-purple": return T(.62f, .56f, .62f, .23f, .19f, .24f, .74f, .69f, .76f, .96f, .58f, 1f, true);
                case "lunar-polar": return T(.74f, .76f, .78f, .24f, .26f, .30f, .86f, .88f, .90f, .62f, .86f, 1f, false);
                case "lunar-glass": return T(.70f, .72f, .70f, .22f, .24f, .24f, .82f, .85f, .84f, .78f, 1f, 1f, true);
            }
            // Unknown arena ids get a neutral grey theme without sparks.
            return T(.6f, .6f, .6f, .2f, .2f, .2f, .7f, .7f, .7f, 1f, .8f, .5f, false);
        }
        /// <summary>
        /// Packs twelve components into the Light, Dark, Dust and Accent RGB colours in that order,
        /// then sets the sparks flag; each colour takes Color's default alpha of 1.
        /// </summary>
        static Theme T(float lr, float lg, float lb, float dr, float dg, float db, float ur, float ug, float ub, float ar, float ag, float ab, bool sparks)
        {
            return new Theme { Light = new Color(lr, lg, lb), Dark = new Color(dr, dg, db), Dust = new Color(ur, ug, ub), Accent = new Color(ar, ag, ab), Sparks = sparks };
        }

        [Serializable]
        public sealed class Spawn { public int unit, side, slot; public float x, y; }
        [Serializable]
        public sealed class Target { public float x, y; }
        [Serializable]
        public sealed class Registration : ISerializationCallbackReceiver
        {
            /// <summary>
            /// 768 × 416 = 319488 cells, the bound for decoded run ids.
            /// </summary>
            const int MapCellsMax = Columns * Rows;

            public int schema;
            public string cellId, arenaId, layout, targetSha256;
            public int width, height, columns, rows;
            public float cellSize, bottomY;
            public float imageSpan, viewHeight, upY, upZ;
            /// <summary>
            /// Row-major cell ids; these or the run-encoded arrays below may be given, but not
            /// both.
            /// </summary>
            public int[] cells, visualCells;
            public int[] cellsRle85, visualCellsRle85;
            public Spawn[] spawns;
            public Target[] targets;
            /// <summary>
            /// NonSerialized, so it is 0 right after parsing; Compact uses it as its done marker.
            /// </summary>
            [NonSerialized] public float playScale;
            [NonSerialized] public float cutWidth;          // width removed by a cut
            [NonSerialized] public float cutSeamX;          // left edge of the removed band
            [NonSerialized] public float cutFeetAboveView;  // pre-cut feet height above the image bottom, in view units
            [NonSerialized] public float cutFraction;       // fraction the cut was requested with
            [NonSerialized] public float cutBand;           // kept width of a compressed ridge band

            public void OnBeforeSerialize() { }
            /// <summary>
            /// Runs after JsonUtility fills the fields: each run-encoded array replaces its plain
            /// list and is then cleared, and having both filled throws.
            /// </summary>
            public void OnAfterDeserialize()
            {
                if (cellsRle85 != null && cellsRle85.Length > 0)
                {
                    if (cells != null && cells.Length > 0) throw new InvalidOperationException("Ambiguous cells encoding");
                    cells = DecodeRuns85(cellsRle85);
                    cellsRle85 = null;
                }
                if (visualCellsRle85 != null && visualCellsRle85.Length > 0)
                {
                    if (visualCells != null && visualCells.Length > 0) throw new InvalidOperationException("Ambiguous visual cells encoding");
                    visualCells = DecodeRuns85(visualCellsRle85);
                    visualCellsRle85 = null;
                }
            }
            /// <summary>
            /// Expands (start, length) pairs into consecutive ids, e.g. [10, 3, 50, 2] gives 10,
            /// 11, 12, 50, 51; order follows the pairs, and overlapping runs yield duplicate ids.
            /// </summary>
            public static int[] DecodeRuns85(int[] runs)
            {
                // An odd count, or more pairs than the map has cells, is rejected before anything
                // is allocated.
                if (runs == null || (runs.Length & 1) != 0 || runs.Length > 2 * MapCellsMax) throw new InvalidOperationException("Invalid registration run pairs");
                int total = 0;
                for (int p = 0; p < runs.Length; p += 2)
                {
                    int s = runs[p], l = runs[p + 1];
                    // Bounds are compared by subtraction so they cannot overflow int: each run
                    // must end inside the map, and the running total may not exceed the map size.
                    if (s < 0 || s >= MapCellsMax || l <= 0 || l > MapCellsMax - s || l > MapCellsMax - total)
                        throw new InvalidOperationException("Registration run out of bounds");
                    total += l;
                }
                int[] cs = new int[total];
                int q = 0;
                for (int p = 0; p < runs.Length; p += 2)
                    for (int i = 0; i < runs[p + 1]; i++) cs[q++] = runs[p] + i;
                return cs;
            }
            /// <summary>
            /// Full art width: a cut narrows the play span, but the image still holds the removed
            /// part.
            /// </summary>
            public float ArtSpan { get { return imageSpan + cutWidth; } }
            /// <summary>
            /// Uncut data has cutWidth 0, and MM2RidgeBand maps through the recorded seam, width
            /// and band.
            /// </summary>
            public float ArtX(float x) { return MM2RidgeBand.ArtX(x, cutSeamX, cutWidth, cutBand); }
            public float PlayXFromArt(float artX) { return MM2RidgeBand.PlayX(artX, cutSeamX, cutWidth, cutBand); }
            /// <summary>Image UV for x mapped into art space on the side of the reference x.</summary>
            public Vector2 UVSide(float x, float laneY, float refX)
            {
                // The art side is chosen by refX, which decides points at the seam; v uses the
                // same lane-to-image mapping as UV.
                return new Vector2(MM2RidgeBand.ArtXRegion(x, refX, cutSeamX, cutWidth, cutBand) / ArtSpan, 0.5f + (laneY - CenterY) * upY / viewHeight);
            }
            public Vector2 BackdropUV(float x, float laneY)
            {
                // Shifting by half the removed width makes u run from (cutW/2)/ArtSpan to 1 −
                // (cutW/2)/ArtSpan, so the backdrop loses equal widths at both outer edges rather
                // than a band at the seam.
                return new Vector2((x + cutWidth * 0.5f) / ArtSpan, 0.5f + (laneY - CenterY) * upY / viewHeight);
            }
            // Bottom edge of the visible image in its own lane frame (front feet line).
            public float ImageBottomY { get { return CenterY - 0.5f * viewHeight / upY; } }
            /// <summary>
            /// Together with ImageBottomY, the image spans viewHeight / upY lane units centred on
            /// CenterY.
            /// </summary>
            public float ImageTopY { get { return CenterY + 0.5f * viewHeight / upY; } }
            /// <summary>Registered-image pixel to world (lane0 frame).</summary>
            public Vector2 PixelToWorld(float px, float py) { return new Vector2(px / width * ArtSpan, CenterY + (0.5f - py / height) * viewHeight / upY); }
            /// <summary>
            /// x is mapped into art space first so a cut frame samples the uncut image.
            /// </summary>
            public Vector2 UV(float x, float laneY)
            {
                return new Vector2(ArtX(x) / ArtSpan, 0.5f + (laneY - CenterY) * upY / viewHeight);
            }
            public Vector3 Project(float x, float laneY, float z)
            {
                // Same projection as the static Project, but with this registration's own axis.
                return new Vector3(x, laneY - z * upZ / upY, z);
            }
            /// <summary>
            /// 48 m in the contract frame; columns × cellSize after compaction or a cut.
            /// </summary>
            public float WorldWidth { get { return columns * cellSize; } }
        }

        // Per-spawn fit lookup: arena--layout -> side/slot -> spawn.
        public sealed class SpawnFitTable : IEnumerable
        {
            /// <summary>
            /// Called by the collection initializer; duplicates are kept, and TryGet returns the
            /// first one added.
            /// </summary>
            public void Add(string cell, int side, int slot, float x, float y)
            {
                List<Spawn> list;
                if (!byCell.TryGetValue(cell, out list)) byCell[cell] = list = new List<Spawn>();
                list.Add(new Spawn { side = side, slot = slot, x = x, y = y });
            }
            /// <summary>
            /// Linear search within a cell's list; an unknown cell or side/slot pair gives false
            /// with fit null.
            /// </summary>
            public bool TryGet(string cell, int side, int slot, out Spawn fit)
            {
                fit = null;
                List<Spawn> list;
                if (!byCell.TryGetValue(cell, out list)) return false;
                foreach (Spawn s in list) if (s.side == side && s.slot == slot) { fit = s; return true; }
                return false;
            }
            public int Count { get { int n = 0; foreach (List<Spawn> list in byCell.Values) n += list.Count; return n; } }
            public IEnumerable<string> Cells { get { return byCell.Keys; } }
            /// <summary>
            /// Implementing IEnumerable lets the table use collection-initializer syntax with the
            /// five-argument Add; enumeration yields the cell-to-list pairs.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator() { return byCell.GetEnumerator(); }

            /// <summary>
            /// One list of fitted spawns per cell id.
            /// </summary>
            readonly Dictionary<string, List<Spawn>> byCell = new Dictionary<string, List<Spawn>>();
        }
    }
}
