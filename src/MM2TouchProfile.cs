using UnityEngine;

namespace Moonmail2 {
// Touch-screen adaptation layer for the native iOS player: safe-area framing
// of the menu and HUD, and the touch layout constants.
public static class MM2TouchProfile {
    public const float MenuHeight = 760f; // menu root box height
    /// <summary>
    /// HudScale divides the point scale by this. At 3 pixels per point the HUD scale is 2.5.
    /// </summary>
    public const float HudUnitsPerPoint = 1.2f; // HUD box unit per native iOS point
    public const float UtilityHeight = 65f;
    public const float ActionHeight = 56f;
    public const float AimWidthFraction = 0.26f;
    public const float TeamMaxWidth = 180f;
    public const float TeamStatusWidth = 88f;
    public const float ArrowHitPad = 12f;
    public const float GrabFloorPoints = 48f;
    public const float IconHitMargin = 18f;
    /// <summary>
    /// The simulation is static and stays in force until EndSimulation.
    /// </summary>
    private static bool simulated;
    private static Rect simulatedSafe;
    private static int simulatedWidth;
    private static int simulatedHeight;
    /// <summary>
    /// Clamped to at least 1 so divisions stay defined and the fallback rectangle is never empty.
    /// </summary>
    private static int ScreenWidth { get { return Mathf.Max(1, simulated ? simulatedWidth : Screen.width); } }
    private static int ScreenHeight { get { return Mathf.Max(1, simulated ? simulatedHeight : Screen.height); } }

    // True when the native iOS player runs or a simulation is active.
    public static bool Active {
        get { return simulated || Application.platform == RuntimePlatform.IPhonePlayer; }
    }

    // Test hook: stamps a caller-defined screen and safe area in pixels so
    // menu and HUD framing can be exercised without a device.
    public static void Simulate(int width, int height, Rect safePixels, float pixelsPerPoint) {
        simulated = true;
        simulatedWidth = width;
        simulatedHeight = height;
        simulatedSafe = safePixels;
        // Scales below 1 are raised to 1.
        simulatedPointScale = Mathf.Max(1f, pixelsPerPoint);
    }

    /// <summary>
    /// Keeps the stored values; the next Simulate overwrites all of them.
    /// </summary>
    public static void EndSimulation() {
        simulated = false;
    }

    public static float PixelsPerPoint {
        get {
            if (simulated) return simulatedPointScale;
            // A dpi of 400 or more is taken as 3 pixels per point and anything else as 2, which
            // includes a dpi of 0 when none is reported.
            return Screen.dpi >= 400f ? 3f : 2f;
        }
    }

    // Unity safeArea in screen pixels (bottom-left, y up), clipped to the
    // screen. Falls back to the whole screen when Unity reports nothing usable.
    public static Rect SafePixels {
        get {
            Rect whole = new Rect(0f, 0f, ScreenWidth, ScreenHeight);
            Rect raw = simulated ? simulatedSafe : Screen.safeArea;
            // A side under 16 pixels counts as nothing reported, either before clipping or after
            // it.
            if (raw.width < 16f || raw.height < 16f) return whole;
            float xMin = Mathf.Max(whole.xMin, raw.xMin);
            float yMin = Mathf.Max(whole.yMin, raw.yMin);
            float xMax = Mathf.Min(whole.xMax, raw.xMax);
            float yMax = Mathf.Min(whole.yMax, raw.yMax);
            if (xMax - xMin < 16f || yMax - yMin < 16f) return whole;
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }
    }

    // Same rectangle in IMGUI pixel space (top-left, y down).
    public static Rect SafeGuiPixels {
        get {
            Rect p = SafePixels;
            // Flips y. With a screen 1170 high and a safe yMax of 1140, the GUI y is 30.
            return new Rect(p.x, ScreenHeight - p.yMax, p.width, p.height);
        }
    }

    public static float HudScale {
        get { return PixelsPerPoint / HudUnitsPerPoint; }
    }

    // The part of the world rectangle (in GUI units at this scale) that lies
    // inside the safe area, or the world rectangle itself when they do not overlap.
    public static Rect SafeWorld(Rect world, float scale) {
        Rect safe = SafeGuiPixels;
        // Converts pixels to GUI units at the caller's scale.
        Rect box = new Rect(safe.x / scale, safe.y / scale, safe.width / scale, safe.height / scale);
        float xMin = Mathf.Max(world.xMin, box.xMin);
        float yMin = Mathf.Max(world.yMin, box.yMin);
        float xMax = Mathf.Min(world.xMax, box.xMax);
        float yMax = Mathf.Min(world.yMax, box.yMax);
        if (xMax > xMin && yMax > yMin) return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        return world;
    }

    // Menu root: the authored 1440 x MenuHeight box fitted into the safe area.
    public static void MenuFrame(out float scale, out Vector2 origin, out float w, out float h, out Rect bleed) {
        Rect safe = SafeGuiPixels;
        // The smaller ratio makes the authored box fit both axes. A safe area of 2400 x 1100 gives
        // min(1.667, 1.447) = 1.447, so w is about 1658 and h is 760. The floor of 0.01 keeps the
        // divisions below finite.
        scale = Mathf.Max(0.01f, Mathf.Min(safe.width / 1440f, safe.height / MenuHeight));
        origin = safe.position;
        w = safe.width / scale;
        h = safe.height / scale;
        // The whole screen in menu units, offset so that its origin sits at the safe-area corner.
        bleed = new Rect(-safe.x / scale, -safe.y / scale, ScreenWidth / scale, ScreenHeight / scale);
    }

    // True while any touch rests on the screen.
    public static bool AnyTouchHeld() {
        for (int i = 0; i < Input.touchCount; i++) {
            TouchPhase p = Input.GetTouch(i).phase;
            // Began, Moved and Stationary all count as held.
            if (p != TouchPhase.Ended && p != TouchPhase.Canceled) return true;
        }
        return false;
    }

    private static float simulatedPointScale = 3f;
}
}
