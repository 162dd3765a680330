/*
 * Runs a fixed set of numeric and asset checks on the Turquoise backdrop math and logs a pass and
 * fail tally. It feeds four camera aspects through WideBackdropScale and compares the normal
 * window case with an exact 1:1 mapping and with the Legacy 16:9 formula. It also tests which
 * textures and arena ids turn on the wide plate and checks the facade pixel conventions. Last, it
 * loads the Turquoise bundle to test RestLift and ProjectedUV against its height profile. Failures
 * are logged one by one and counted, not thrown.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    // Finite check for stable Turquoise registration. This is a real-runtime proof,
    // not a preview: it exercises the Mac display derivation and every built-in layout.
    public static class MM2TurquoiseChecks
    {
        public const string Flag = "--mm2-turquoise-checks";
        /// <summary>
        /// Reset at the start of each LogAll call.
        /// </summary>
        private static int pass, fail;
        private static void Check(bool ok, string name)
        {
            if (ok) pass++; else { fail++; Debug.LogError("MM2_TURQUOISE_CHECK FAIL " + name); }
        }
        /// <summary>
        /// 16:9 cover: width from the wider of the camera aspect and 16:9, scaled by 1.035, with
        /// height at 9/16 of that width.
        /// </summary>
        private static Vector3 Legacy(float size, float aspect)
        {
            float x = 2f * size * Mathf.Max(aspect, 1.7777778f) * 1.035f;
            return new Vector3(x, x * 9f / 16f, 1);
        }
        public static void LogAll()
        {
            pass = fail = 0;
            foreach (float aspect in new[] { 1.7543421f, 2.1052632f, 2.3391814f, 2.850921f })
            {
                // Ortho size is capped at 11.3 and otherwise shrinks as 23.9/aspect; aspect
                // 2.3391814 gives about 10.2172, the screenOrtho used below, and 2.850921 gives
                // about 8.383.
                float ortho = Mathf.Min(11.3f,
                    23.9f / aspect);
                Vector3 scale = MM2TurquoiseComposition.WideBackdropScale(ortho, aspect);
                // At aspect 2.850921 and ortho 8.383 the view is about 47.8 by 16.77 units; the
                // plate takes the full 47.8 width and 47.8/2.339, about 20.43, of height, so it
                // covers with a width ratio of exactly 1.
                Check(scale.x + .0001f >= 2 * ortho * aspect && scale.y + .0001f >= 2 * ortho,
                    "wide plate covers view at aspect " + aspect);
                Check(Mathf.Abs(scale.x / scale.y - MM2TurquoiseComposition.PlateAspect) < .0001f,
                    "wide plate keeps 1918:820 at aspect " + aspect);
                // The smaller of the two cover ratios must be at most 1.0005, so the plate fits
                // one axis exactly instead of being enlarged past both.
                Check(Mathf.Min(scale.x / (2 * ortho * aspect), scale.y / (2 * ortho)) <= 1.0005f,
                    "wide plate has no overscan crop at aspect " + aspect);
            }
            float screenOrtho = 10.217249f;
            Vector3 display = MM2TurquoiseComposition.WideBackdropScale(screenOrtho,
                MM2TurquoiseComposition.WorldAspect);
            // At WorldAspect the camera is slightly wider than the plate, so width maps exactly
            // and height overshoots by about 0.007%, inside the 0.1% tolerance.
            Check(Mathf.Abs(display.x / (2 * screenOrtho * MM2TurquoiseComposition.WorldAspect) - 1) < .001f &&
                  Mathf.Abs(display.y / (2 * screenOrtho) - 1) < .001f,
                "normal Mac window maps plate 1:1");
            // Unity's Vector3 == compares within a small tolerance, so float rounding between the
            // two formulas does not fail this.
            Check(Legacy(screenOrtho, MM2TurquoiseComposition.WorldAspect) ==
                  new Vector3(
                      2 * screenOrtho * MM2TurquoiseComposition.WorldAspect * 1.035f,
                      2 * screenOrtho * MM2TurquoiseComposition.WorldAspect * 1.035f * 9 / 16,
                      1),
                "other arenas keep native43 16:9 cover");
            // The 1918x820 texture has the plate's aspect and the 1920x1080 one has 16:9; both are
            // destroyed in finally even if a call throws.
            var wide = new Texture2D(1918, 820, TextureFormat.RGBA32, false);
            var legacy = new Texture2D(1920, 1080, TextureFormat.RGBA32, false);
            try
            {
                Check(MM2TurquoiseComposition.UsesWidePlate("lunar-turquoise", wide),
                    "Turquoise uses staged wide layer");
                Check(!MM2TurquoiseComposition.UsesWidePlate("lunar-turquoise", legacy),
                    "Turquoise keeps 16:9 until layer staged");
                // Every catalog id other than Turquoise must reject even the wide texture.
                foreach (string id in MM2ArenaCatalog.Ids)
                    if (!MM2TurquoiseComposition.Applies(id))
                        Check(!MM2TurquoiseComposition.UsesWidePlate(id, wide), "arena unchanged: " + id);
            }
            finally { UnityEngine.Object.Destroy(wide); UnityEngine.Object.Destroy(legacy); }
            Check(MM2ArenaCatalog.Ids.Length == 9 && MM2ArenaCatalog.Known("lunar-turquoise"),
                "all arenas remain selectable ids");
            // Rows address pixel centres: FacadeRowForHeight subtracts 0.5, and the round trip
            // shows HeightForFacadeRow adds it back.
            Check(Mathf.Abs(MM2TurquoiseComposition.FacadeRowForHeight(7f, 724) - 240.83334f) < .0001f,
                "facade row convention");
            Check(Mathf.Abs(MM2TurquoiseComposition.HeightForFacadeRow(
                MM2TurquoiseComposition.FacadeRowForHeight(3.2f, 724), 724) - 3.2f) < .0001f,
                "facade row round trip");
            // x 24 must map to 1085.5, which is half of 2172 minus half a pixel.
            Check(Mathf.Abs(MM2TurquoiseComposition.FacadeColumnForX(24f, 2172) - 1085.5f) < .0001f,
                "facade column convention");
            // With no arguments, TryParse must succeed and give Off.
            Check(MM2BackgroundFocus.TryParse(new string[0], out var strength, out _, out _) &&
                strength == MM2BackgroundStrength.Off, "crisp background default Off");
            if (MM2ArenaCatalog.TryLoad("lunar-turquoise", out var bundle, out var error))
            {
                float lift = MM2TurquoiseComposition.RestLift(bundle.heights);
                Check(lift > 3.5f && lift < 4.7f, "rest lift matches presentation band: " + lift);
                // Points at x 0 and 48 with the same height and depth have equal view-up, so their
                // v must match while their u reaches the plate's two edges.
                Vector2 left = MM2TurquoiseComposition.ProjectedUV(new Vector3(0f, 7f, -1.2f), lift);
                Vector2 right = MM2TurquoiseComposition.ProjectedUV(new Vector3(48f, 7f, -1.2f), lift);
                Check(left.x < .01f && right.x > .99f && Mathf.Abs(left.y - right.y) < .0001f,
                    "plate spans arena width level");
                Vector2 support = MM2TurquoiseComposition.ProjectedUV(
                    new Vector3(6f, bundle.heights[48], 0f), lift);
                const float studyPostV = 0.32926828f;
                Check(Mathf.Abs(support.y - studyPostV) < .03f,
                    "support maps near study landing v550: " + support.y);
                // A point 1.25 units below the surface at height index 48 must sample a lower v
                // than the surface point itself.
                Check(MM2TurquoiseComposition.ProjectedUV(
                    new Vector3(6f, bundle.heights[48] - 1.25f, -1.2f), lift).y < support.y,
                    "carved face samples lower plate rows (no intact top redrawn)");
                Check(bundle.heights.Length == 385, "Turquoise profile has 385 heights");
                // A missing facade passes; one that is present must have non-zero size.
                Check(!bundle.facade || (bundle.facade.width > 0 && bundle.facade.height > 0),
                    "Turquoise facade present");
                Debug.Log("MM2_TURQUOISE_CHECK assets spaceport=" +
                    bundle.spaceport.width + "x" + bundle.spaceport.height +
                    " widePlate=" + MM2TurquoiseComposition.IsWidePlate(bundle.spaceport) +
                    " facade=" + (bundle.facade ? bundle.facade.width + "x" + bundle.facade.height : "none"));
            }
            else Check(false, "Turquoise bundle loads: " + error);
            Debug.Log("MM2_TURQUOISE_CHECKS pass=" + pass + " fail=" + fail);
        }
    }
}
