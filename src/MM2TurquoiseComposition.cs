/*
 * Holds the constants and formulas that place the 1918x820 Turquoise plate behind the arena. They
 * decide which textures and arena ids turn the plate on and how large the backdrop quad is for a
 * camera. They also map a world point to plate UV through a fixed camera position and up vector,
 * and relate facade rows and columns to world height and x. PlatePixel maps the other way, from a
 * live camera to plate pixels.
 */
using UnityEngine;

namespace Moonmail2
{
    // Turquoise-only stable registration of the wide backdrop plate against the arena.
    public static class MM2TurquoiseComposition
    {
        public const string Id = "lunar-turquoise";
        public const int PlateWidth = 1918, PlateHeight = 820;
        /// <summary>
        /// About 2.339, computed in floating point from the two integer sizes.
        /// </summary>
        public const float PlateAspect = PlateWidth / (float)PlateHeight;
        public const float AspectTolerance = .02f;
        public const float WideOverscan = 1f;
        public const string CleanPlateSha256 =
            "7efb6d6bf79106c674a21c1461d750fa27de6f9206409adfcb8581b12f70600f";
        public const string StudySha256 =
            "a12af59a4f39095046290d70aa06eb3071b443ccfe2a8d24d40f2d1bed8ff6a0";
        public const string RegistrationLog = "MM2_TURQUOISE_REGISTRATION";
        private const float FacadeSpan = 18f;
        public static readonly Vector3 CameraPosition =
            new Vector3(24, 17, -46);
        /// <summary>
        /// Normalized so ViewUp returns a distance in world units along the camera's up direction.
        /// </summary>
        public static readonly Vector3 CameraUp = new Vector3(0, 46, 10).normalized;
        // Aspect of the normal Mac window for the 1918x820 plate.
        public const float WorldAspect = 2.3391814f;
        public const float RestSize = 10.217249f;
        public static float PixelsPerUnit { get { return 40.167366f; } } // From the live 2172x928 Mac camera.
        public const float StudyLandingShiftPx = 20f;
        public static bool Applies(string arenaId) { return arenaId == Id; }
        // Legacy reconstructions are 1920x1080; the finished intact plate is 1918x820.
        // Aspect alone is the activation boundary: a bundle still uses the exact legacy
        // presentation until this exact layer is the one staged into Spaceport Panorama.
        public static bool IsWidePlate(Texture texture) {
            // The aspect may differ from the plate's by up to about 0.047: 1918x820 at 2.339
            // passes, 1920x1080 at 1.778 is far outside, and a null or zero-height texture gives
            // false.
            return texture && texture.height > 0 &&
                Mathf.Abs(texture.width / (float)texture.height - PlateAspect) <= 0.046780486f;
        }
        public static bool UsesWidePlate(string arenaId, Texture texture) {
            return Applies(arenaId) && IsWidePlate(texture);
        }
        // Covers the camera view with the plate at its own aspect.
        public static Vector3 WideBackdropScale(float orthoSize, float cameraAspect) {
            // A camera wider than the plate gets a width matching the view with extra height; a
            // narrower one gets width 2*ortho*PlateAspect, so height equals the view and the sides
            // extend past it.
            float width = 2 * orthoSize * Mathf.Max(cameraAspect, PlateAspect) * WideOverscan;
            return new Vector3(width, width / PlateAspect, 1);
        }
        private static float ViewUp(Vector3 world) { return Vector3.Dot(world - CameraPosition, CameraUp); }
        /// <summary>
        /// a and b are the view-up heights of the supports at x 6 and x 39, read from height
        /// indices 48 and 312. Their midpoint plus an offset is clamped between the higher support
        /// plus 3.47 and the lower plus 4.50, raised to the first bound when smaller, and the
        /// result is never negative.
        /// </summary>
        public static float RestLift(float[] heights) {
            float a = ViewUp(new Vector3(6f, heights[48], 0));
            float b = ViewUp(new Vector3(39f, heights[312], 0));
            float high = Mathf.Max(a, b) + 3.4738643f;
            float low = Mathf.Max(high, Mathf.Min(a, b) + 4.4955897f);
            return Mathf.Max(0, Mathf.Clamp(.5f * (a + b) + 3.984727f, high, low));
        }
        public static Vector2 ProjectedUV(Vector3 world, float lift) {
            // 20.434498 is twice RestSize; the width term is about 47.8, so x 0 gives u of about
            // -0.002 and x 48 about 1.002.
            float u = .5f + (world.x - CameraPosition.x) / (20.434498f * Mathf.Max(WorldAspect, PlateAspect));
            // The 20-pixel shift becomes world units through PixelsPerUnit, about 0.498.
            float v = .5f + (ViewUp(world) - lift + StudyLandingShiftPx / PixelsPerUnit) / 20.434498f;
            return new Vector2(u, v);
        }
        /// <summary>
        /// The -0.5 and +0.5 terms address pixel centres, which is why HeightForFacadeRow inverts
        /// FacadeRowForHeight.
        /// </summary>
        public static float FacadeColumnForX(float x, int columns) { return x / MM2Terrain.Width * columns - .5f; }
        public static float FacadeRowForHeight(float y, int rows) { return (MM2Terrain.TextureTopY - y) / FacadeSpan * rows - .5f; }
        public static float HeightForFacadeRow(float row, int rows) { return MM2Terrain.TextureTopY - (row + .5f) * FacadeSpan / rows; }
        public static Vector2 PlatePixel(Camera camera, Vector3 backdropScale, Vector3 world) {
            Vector3 view = camera.WorldToViewportPoint(world);
            // upp is screen pixels per world unit; the viewport offset from centre over the
            // backdrop size in pixels gives the plate fraction, and y is flipped so plate row 0 is
            // the top.
            float upp = camera.pixelHeight / (2 * camera.orthographicSize);
            float x = ((view.x - .5f) * camera.pixelWidth / (backdropScale.x * upp) + .5f) * PlateWidth;
            float y = ((.5f - view.y) * camera.pixelHeight / (backdropScale.y * upp) + .5f) * PlateHeight;
            return new Vector2(x, y);
        }
    }
}
