/*
 * Places and draws a small down-arrow marker in GUI space above a carrier body. Place starts
 * directly above the body and climbs past any shown tag or power rectangle it comes near. If that
 * spot fails Clear, it scans upward through three columns and otherwise falls back to the spot
 * above the body. Draw paints a supersampled texture that is built on first use from HalfWidth,
 * and ChevronRow gives the same shape one pixel row at a time.
 */
using System;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Moonmail2
{
    /// Screen-space down arrow above the active carrier. It is interface
    /// state, never authoritative game state.
    public static class MM2ActiveTurnMarker
    {
        /// <summary>
        /// Marker size and the clearance kept around other rectangles, in GUI pixels; y grows
        /// downward, so subtracting moves the marker up.
        /// </summary>
        public const float Width = 32f;
        public const float Height = 36f;
        public const float Gap = 5f;
        /// <summary>
        /// Built on the first Draw and reused afterwards.
        /// </summary>
        private static Texture2D arrow;
        // Choose empty interface space around the carrier, stepping upward
        // through ordered fallback columns and never overlapping the console.
        public static Rect Place(Rect body, Rect[] tags, bool[] used, int count,
            Rect power, bool powerShown, in MM2CarrierOverlay.Layout layout)
        {
            // Centre the marker over the body, but keep the same 8-pixel margin inside the world
            // rectangle that Clear enforces.
            float baseX = Mathf.Clamp(body.center.x - Width * 0.5f,
                layout.World.xMin + 8f, layout.World.xMax - Width - 8f);
            Rect best = new Rect(baseX, body.yMin - Height - Gap, Width, Height);
            // Bounded gravity settles into an otherwise empty channel without
            // relying on oscillatory neighbour jitter.
            for (int pass = 0; pass < 10; pass++)
            {
                float before = best.y;
                for (int i = 0; i < count; i++)
                {
                    // Each hit lifts the marker to sit Gap above the blocking tag, and a later tag
                    // can lift it further; passes repeat until one leaves y unchanged or ten have
                    // run.
                    if (used[i] && Near(best, tags[i])) best.y = tags[i].yMin - Height - Gap;
                }
                if (powerShown && Near(best, power)) best.y = power.yMin - Height - Gap;
                if (best.y == before) break;
            }
            if (Clear(best, tags, used, count, power, powerShown, in layout))
                return best;
            // Columns are tried in order: centred, then one marker width plus 5 to the left, then
            // the same distance to the right, each clamped to the margin.
            float[] shifts = { 0f, -Width - 5f, Width + 5f };
            for (int attempt = 0; attempt < 3; attempt++)
            {
                best.x = Mathf.Clamp(baseX + shifts[attempt],
                    layout.World.xMin + 8f, layout.World.xMax - Width - 8f);
                for (int step = 0; step < 64; step++)
                {
                    // Step 0 is the spot just above the body, and each step climbs one height plus
                    // Gap; step 2 puts the marker's top 3 × 41 = 123 pixels above the body.
                    best.y = body.yMin - Height - Gap - step * (Height + Gap);
                    // A column is abandoned once the marker would cross the top margin.
                    if (best.y < layout.World.yMin + 8f) break;
                    if (Clear(best, tags, used, count, power, powerShown, in layout))
                        return best;
                }
            }
            // With no clear spot, return the unadjusted spot above the body, pushed down if needed
            // to stay inside the top margin.
            best.x = baseX;
            best.y = Mathf.Max(layout.World.yMin + 8f, body.yMin - Height - Gap);
            return best;
        }

        public static bool Clear(Rect r, Rect[] tags, bool[] used, int count,
            Rect power, bool powerShown, in MM2CarrierOverlay.Layout layout)
        {
            // Anything outside the 8-pixel inset or over the console is rejected before the tags
            // are checked.
            if (r.xMin < layout.World.xMin + 8f || r.xMax > layout.World.xMax - 8f ||
                r.yMin < layout.World.yMin + 8f || r.yMax > layout.World.yMax - 8f ||
                layout.OverlapsConsole(r)) return false;
            for (int i = 0; i < count; i++)
                if (used[i] && Near(r, tags[i])) return false;
            // A power rectangle that is not shown never blocks.
            return !powerShown || !Near(r, power);
        }

        private static bool Near(Rect a, Rect b)
        {
            // Expand the exclusion field instead of the indicator.
            b.xMin -= Gap;
            // b is a copy, so growing it leaves the caller's rectangle unchanged; a tag spanning x
            // 100–140 blocks anything overlapping 95–145.
            b.xMax += Gap;
            b.yMin -= Gap;
            b.yMax += Gap;
            return a.Overlaps(b);
        }

        public static void Draw(Rect r)
        {
            // Only repaint events draw, so layout and input passes do nothing here.
            if (Event.current.type != EventType.Repaint) return;
            if (arrow == null) arrow = MakeArrow();
            Color old = GUI.color;
            // GUI.color tints the texture, so it is forced to white and restored in finally even
            // if drawing throws.
            try { GUI.color = Color.white; GUI.DrawTexture(r, arrow); }
            finally { GUI.color = old; }
        }

        // Horizontal half-widths of the down arrow: a shaft, then a head
        // tapering to its vertex.
        private static float HalfWidth(float y, bool outline)
        {
            // y is measured in marker pixels from the top, 0 to 36, and the fill sits 2 inside the
            // outline (outline y 2–34, fill 4–32). Above y 17 the shaft is 7 or 5 wide per side,
            // then the head narrows by 0.9 per unit; at y 30 the outline half-width is 3.6 and the
            // fill 1.6.
            float inset = outline ? 0f : 2f;
            if (y < 2f + inset || y > 34f - inset) return 0f;
            if (y < 17f) return outline ? 7f : 5f;
            return Mathf.Max(0f, (34f - y) * 0.9f - inset);
        }

        private static Texture2D MakeArrow()
        {
            // Six texels per marker pixel, giving 192 by 216, keeps bilinear filtering smooth when
            // drawn at 32 by 36.
            const int width = (int)Width * 6, height = (int)Height * 6;
            Texture2D t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.name = "Active carrier down arrow"; t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            Color32[] p = new Color32[width * height];
            for (int py = 0; py < height; py++) for (int px = 0; px < width; px++)
            {
                // Each texel centre is sampled in marker units; x is the distance from the centre
                // line at 16.
                float y = (py + .5f) / 6f, x = Mathf.Abs((px + .5f) / 6f - 16f);
                float outline = HalfWidth(y, true), fill = HalfWidth(y, false);
                // The dark outline is laid down first and the fill painted over it, shaded from
                // pale at the top to orange toward the tip.
                Color c = outline > 0f && x < outline ? new Color(.025f, .1f, .12f, 1f) : Color.clear;
                if (fill > 0f && x < fill)
                    c = Color.Lerp(new Color(1, .97f, .87f), new Color(1, .66f, .35f), y / Height);
                // Texture rows start at the bottom, so row py counted from the top is written
                // flipped.
                p[(height - py - 1) * width + px] = c;
            }
            // Uploads without mipmaps and drops the CPU-side copy, since the pixels are never read
            // back.
            t.SetPixels32(p); t.Apply(false, true); return t;
        }

        // One-pixel horizontal scan of an arrow row, produced by the same
        // half-width function as the rendered texture.
        public static void ChevronRow(Rect r, int row, bool keyline,
            out Rect left, out Rect right)
        {
            left = right = new Rect();
            // Rows outside 0–35 leave both rectangles empty.
            if (row < 0 || row >= Height) return;
            float w = HalfWidth(row + .5f, keyline);
            // Rows are one unscaled marker pixel each. Row 20 without keyline gives half-width (34
            // − 20.5) × 0.9 − 2 = 10.15, a 20.3-wide strip centred on r; zero-width rows leave
            // left empty.
            if (w > 0f) left = new Rect(r.center.x - w, r.yMin + row, w * 2f, 1f);
        }
    }
}
