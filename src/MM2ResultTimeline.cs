using UnityEngine;

namespace Moonmail2 {

// The presentation timing of the match-end scoreboard, kept pure so the scrim
// and panel curves and the settled point are checked as data instead of read
// off a screen.
//
// A celebratory finish keeps the scrim light at first so the victory scene
// reads, and the full dimming settles in after SettleStart seconds.
public static class MM2ResultTimeline {
    public const float Enter = 0.32f;        // panel ease-in
    public const float ScrimLight = 0.20f;   // celebratory scrim through the panel's rise
    public const float ScrimSettled = 0.55f; // the shared dimming level
    public const float SettleLength = 0.5f;  // light scrim into the settled scrim
    public static float SettleStart { get { return 1.8999999f; } }

    // The scrim over `t` seconds since the scoreboard began to appear. A
    // celebratory finish eases to the light level, then smoothly on to the
    // settled level from SettleStart; every other result eases straight to the
    // settled level.
    public static float Scrim (float t, bool celebration) {
        // Any time at or before the start, including negative, is fully clear.
        if (t <= 0f) return 0f;
        float eased = Mathf.Clamp01(t / Enter);
        if (!celebration) return Mathf.Lerp(0f, ScrimSettled, eased);
        float close = Mathf.Clamp01((t - SettleStart) / SettleLength);
        // Smoothstep has zero slope at both ends, so the scrim has no jump at SettleStart. A
        // celebration holds 0.20 after the entrance and reaches 0.55 by SettleStart + 0.5.
        close = close * close * (3f - 2f * close);
        return Mathf.Lerp(0f, ScrimLight, eased) + (ScrimSettled - ScrimLight) * close;
    }

    // The scoreboard's own eased scale-and-fade entrance (scale 0.9 -> 1.0
    // over the Enter seconds, ease-out).
    public static float Alpha (float t) { return Mathf.Clamp01(t / Enter); }
    public static float Scale (float t) {
        float eased = Mathf.Clamp01(t / Enter);
        // Cubic ease-out: halfway through Enter (0.16 s) eased is 0.875, so the scale is 0.9875.
        eased = 1f - (1f - eased) * (1f - eased) * (1f - eased);
        return 0.9f + 0.1f * eased;
    }

    // The scoreboard has settled once the celebratory scrim has finished
    // closing, or, for other results, once the entrance is over.
    public static bool Settled (float t, bool celebration) {
        // A celebration settles only when the closing ramp ends, SettleLength after SettleStart.
        return t >= (celebration ? SettleStart + SettleLength : Enter);
    }
}
}
