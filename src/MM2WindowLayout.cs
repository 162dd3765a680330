using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Keeps the scene camera's viewport on the full client area and its aspect matched to the
    /// window. It never moves cameras. Headless size overrides can be detected from the command line,
    /// and StartupSize picks a startup client that fits the work area at the default aspect.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-1000)]
    public sealed class MM2WindowLayout : MonoBehaviour
    {
        /// <summary>
        /// Values are explicit aspect ratios; DefaultAspect alone drives StartupSize.
        /// </summary>
        public const float SceneAspect = 2.3391814f;
        public const float SuiteAspect = 2.357143f;
        public const float DefaultAspect = 2.1666667f;
        public const float BottomRail = 0f;
        public const float TopRail = 0f;
        Camera sceneCamera;

        public static Rect PlayablePixels(int width, int height)
        {
            float w = Mathf.Max(1, width);
            float h = Mathf.Max(1, height);
            // Original World/UI pictures already extend across the full client surface.
            return new Rect(0f, 0f, w, h);
        }

        /// <summary>
        /// Always the full viewport whatever the size, so the camera rect never letterboxes.
        /// </summary>
        public static Rect NormalizedViewport(int width, int height)
        {
            return new Rect(0f, 0f, 1f, 1f);
        }

        public static bool HasSizeOverride(string[] args)
        {
            // Accepts both the separate-value form and the "=value" form. A null array throws
            // here.
            foreach (string arg in args)
                if (arg.Equals("-screen-width", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-screen-height", StringComparison.OrdinalIgnoreCase) ||
                    arg.StartsWith("-screen-width=", StringComparison.OrdinalIgnoreCase) ||
                    arg.StartsWith("-screen-height=", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public static Vector2Int StartupSize(int workWidth, int workHeight)
        {
            // Fit the default aspect inside the work area, leaving a margin around the window.
            int width = Mathf.Max(1, workWidth - 64);
            int height = Mathf.Max(1, workHeight - 96);
            // Worked example for a 1920x1080 work area: 1856x984 usable, width stays 1856 because
            // 984 × 2.1666667 ≈ 2132, and the height rounds to 857.
            int startWidth = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(width, height * DefaultAspect)));
            // The height is capped again so rounding can never exceed the usable height.
            int startHeight = Mathf.Min(height, Mathf.Max(1, Mathf.RoundToInt(startWidth / DefaultAspect)));
            return new Vector2Int(startWidth, startHeight);
        }

        public void Initialize(Camera camera)
        {
            // Without a camera, RefreshViewport would silently do nothing every frame.
            if (camera == null) throw new ArgumentNullException("camera");
            sceneCamera = camera;
            RefreshViewport();
        }

        void Update()
        {
            RefreshViewport();
        }

        public void RefreshViewport()
        {
            // Cameras rendering to a texture take their size from the texture, so they are left
            // alone.
            if (sceneCamera == null || sceneCamera.targetTexture != null) return;
            // A minimized window can report zero, and the clamp keeps the aspect division finite.
            int width = Mathf.Max(1, Screen.width);
            int height = Mathf.Max(1, Screen.height);
            Rect target = NormalizedViewport(width, height);
            // Properties are only written when they differ, because this runs every frame.
            if (sceneCamera.rect != target) sceneCamera.rect = target;
            float aspect = (float)width / height;
            if (sceneCamera.aspect != aspect) sceneCamera.aspect = aspect;
        }
    }
}
