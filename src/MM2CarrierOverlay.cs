/*
 * Computes HUD rectangles for the battle overlay in logical coordinates with a top-left origin,
 * where y grows downward. Compute builds a Layout from the world rect and places only the wind
 * strip and the gear; the team, aim, action and utility panels stay zero-sized unless the caller
 * fills them. HealthTag, ShotReadout and PowerBadge then place each unit's elements against that
 * Layout, move them off the panels and clamp them inside the world by SafeInset, and Separate
 * resolves overlaps between tags. The remaining helpers turn raw health and power values into
 * displayed numbers and convert bottom-origin pixel input into the same logical space, scaled by
 * Scale.
 */
using UnityEngine;

namespace Moonmail2
{
    // Pure HUD geometry for the battle overlay. The compact wind strip sits at
    // the top centre and the gear button in the top right corner; health tags,
    // power badges and shot readouts keep away from the panels and are clamped
    // into the world with a safe inset.
    public static class MM2CarrierOverlay
    {
        public const float TagHeight = 22f;
        public const float TagBarHeight = 3.5f;
        public const float TagLift = 6f;
        public const float PointerDepth = 3.5f;
        public const float SafeInset = 8f;
        public const float StackGap = 1.5f;
        public const float PowerWidth = 36f;
        public const float PowerGap = 3f;
        public const float TagTextWidth = 34f;
        public const float ReadoutWidth = 184f;
        public const float ReadoutHeight = 54f;
        public const float ReadoutGap = 6f;
        public const float WindCompactWidth = 256f;
        public const float WindCompactHeight = 44f;
        public const float GearSize = 56f;
        public const float GearHitPad = 10f;
        public const float WindWidth = 540f;
        public const float WindHeight = 62f;
        public const float Inset = 7f;
        public const float TeamHeight = 31f;
        public const float TeamMaxWidth = 150f;
        public const float TeamMinWidth = 95f;
        public const float BottomHeight = 52f;
        public const float AimMaxWidth = 210f;
        public const float ActionMaxWidth = 156f;
        public const float AimWidth = 284f;
        public const float AimHeight = 96f;
        public const float AimAlpha = 1f;
        public const float AimOcclusionThreshold = 0.2f;
        public const float AimFontSize = 14f;
        public const float SliderHitHeight = 28f;
        public const float UtilityHeight = 31f;
        public const float UtilityMaxWidth = 235f;
        public const float TouchUtilityMaxWidth = 300f;
        public const float ConsoleAlpha = 0.38f;
        public const float TagAlpha = 0.48f;
        public const string KoText = "KO";
        public const float HpSlotWidth = 19f;
        public const float KoSlotWidth = 24f;

        public static float TagWidth(int unitCount)
        {
            return 83f;
        }

        public static Rect BatteryRect(Rect tag)
        {
            // A 26 by 13 rect, 6 units in from the tag's left edge and centred on its middle row.
            return new Rect(tag.x + 6f, tag.center.y - 6.5f, 26f, 13f);
        }

        // Above the anchor when there is room; otherwise beside it, on the
        // side it faces when that fits.
        public static Rect ShotReadout(Rect anchor, in Layout l, int facing)
        {
            var world = l.World;
            var minX = world.xMin + SafeInset;
            // Max keeps the clamp range from inverting when the world is narrower than the readout
            // plus both insets; in that case every readout pins to the left inset.
            var maxX = Mathf.Max(minX, world.xMax - SafeInset - ReadoutWidth);
            // Centred over the anchor with ReadoutGap above it: for an anchor centred at x 640
            // with its top at y 100, the readout starts at x 548, y 40.
            var readout = new Rect(anchor.center.x - ReadoutWidth * 0.5f,
                anchor.yMin - ReadoutGap - ReadoutHeight, ReadoutWidth, ReadoutHeight);
            readout.x = Mathf.Clamp(readout.x, minX, maxX);
            // Falls back to a side position when the readout would poke above the top inset or sit
            // on the wind strip or the gear.
            if (readout.yMin < world.yMin + SafeInset || readout.Overlaps(l.Wind) || readout.Overlaps(l.Gear))
            {
                var right = anchor.xMax + ReadoutGap;
                var left = anchor.xMin - ReadoutGap - ReadoutWidth;
                var rightFits = right + ReadoutWidth <= world.xMax - SafeInset;
                var leftFits = left >= world.xMin + SafeInset;
                // Facing right or zero prefers the right side and facing left prefers the left;
                // each takes the other side when its own doesn't fit, without checking that the
                // other side fits, and the clamp below pulls it back inside.
                if (facing >= 0)
                    readout.x = rightFits ? right : left;
                else
                    readout.x = leftFits ? left : right;
                readout.x = Mathf.Clamp(readout.x, minX, maxX);
                var minY = world.yMin + SafeInset;
                // Beside the anchor, the readout is vertically centred on it, kept below the top
                // inset and, where there is room, above the bottom inset.
                readout.y = Mathf.Clamp(anchor.center.y - ReadoutHeight * 0.5f, minY,
                    Mathf.Max(minY, world.yMax - SafeInset - ReadoutHeight));
            }
            return readout;
        }

        public static float CoveredFraction(Rect console, Rect body)
        {
            var area = body.width * body.height;
            // The negated comparison makes a NaN area return 0 as well.
            if (!(area > 0f)) return 0f;
            // The overlaps are the widths of the intersections: for a 10 by 20 body with 5 by 20
            // of it under the console, this gives 100 / 200 = 0.5.
            var overlapX = Mathf.Min(body.xMax, console.xMax) - Mathf.Max(body.xMin, console.xMin);
            var overlapY = Mathf.Min(body.yMax, console.yMax) - Mathf.Max(body.yMin, console.yMin);
            // Touching edges, disjoint rects and NaN extents all return 0 here.
            if (!(overlapX > 0f) || !(overlapY > 0f)) return 0f;
            return overlapX * overlapY / area;
        }

        public static float AimPanelAlpha(Rect aim, Rect[] bodies, bool[] living, int count)
        {
            for (var i = 0; i < count && i < bodies.Length; i++)
            {
                // The first living body that has more than 20 percent of its area covered dims the
                // panel to ConsoleAlpha; otherwise the panel stays fully opaque.
                if (living[i] && CoveredFraction(aim, bodies[i]) > AimOcclusionThreshold)
                    return ConsoleAlpha;
            }
            return AimAlpha;
        }

        public static Layout Compute(Rect world)
        {
            // With the touch profile active, the world shrinks to the profile's safe area before
            // anything is placed.
            if (MM2TouchProfile.Active)
                world = MM2TouchProfile.SafeWorld(world, MM2TouchProfile.HudScale);
            var layout = new Layout { World = world };
            // Leaves 168 units for the gear and margins: a world 1280 wide keeps the full 256,
            // while a world 300 wide gets a 132-wide strip.
            var windWidth = Mathf.Min(WindCompactWidth, world.width - 168f);
            // Centred horizontally at the top inset; the gear is a 56 square set in by Inset from
            // the top-right corner.
            layout.Wind = new Rect(world.center.x - windWidth * 0.5f, world.yMin + Inset,
                windWidth, WindCompactHeight);
            layout.Gear = new Rect(world.xMax - Inset - GearSize, world.yMin + Inset,
                GearSize, GearSize);
            return layout;
        }

        public static Rect SliderHit(Rect aim, int row)
        {
            // Rows sit 44 apart, starting 22 below the panel top, each 28 high with 12 units of
            // side margin; row 1 starts at aim.y + 66.
            return new Rect(aim.x + 12f, aim.y + 22f + row * 44f, aim.width - 24f, SliderHitHeight);
        }

        // Above the body by default; pushed below the top panels and flipped
        // under the body when it would cover too much of it.
        public static Rect HealthTag(Rect body, float width, in Layout l, out bool flipped)
        {
            var world = l.World;
            // Centred on the body and kept within the side insets; as with readouts, Max stops the
            // range from inverting in a narrow world.
            var x = Mathf.Clamp(body.center.x - width * 0.5f, world.xMin + SafeInset,
                Mathf.Max(world.xMin + SafeInset, world.xMax - SafeInset - width));
            // The tag's bottom sits TagLift plus PointerDepth above the body: a body top at 200
            // puts the tag at y 168.5.
            var y = body.yMin - TagLift - PointerDepth - TagHeight;
            flipped = false;
            var tag = new Rect(x, y, width, TagHeight);
            var top = world.yMin + SafeInset;
            if (Overlaps(tag, l.TeamA) || Overlaps(tag, l.TeamB) || Overlaps(tag, l.Wind) || tag.yMin < top)
            {
                // The floor is the lowest bottom edge, plus StackGap, among the panels the tag
                // spans horizontally, and it never rises above the top inset.
                var floor = top;
                if (SpansX(tag, l.TeamA)) floor = Mathf.Max(floor, l.TeamA.yMax + StackGap);
                if (SpansX(tag, l.TeamB)) floor = Mathf.Max(floor, l.TeamB.yMax + StackGap);
                if (SpansX(tag, l.Wind)) floor = Mathf.Max(floor, l.Wind.yMax + StackGap);
                if (tag.yMin < floor)
                {
                    tag.y = floor;
                    // Flips under the body only when the pushed-down tag would cover more than the
                    // top 35 percent of the body and the whole tag fits below the body before the
                    // bottom limit.
                    if (tag.yMax > body.yMin + body.height * 0.35f
                        && body.yMax + TagLift + TagHeight <= BottomLimit(tag, l))
                    {
                        tag.y = Mathf.Max(floor, body.yMax + TagLift);
                        flipped = true;
                    }
                }
            }
            // Applied after any flip, so a tag pushed into a bottom panel moves back up, though
            // never above the top inset.
            var bottom = BottomLimit(tag, l);
            if (tag.yMax > bottom)
                tag.y = Mathf.Max(top, bottom - TagHeight);
            // This final clamp into the world overrides every earlier rule.
            tag.y = Mathf.Clamp(tag.y, top, Mathf.Max(top, world.yMax - SafeInset - TagHeight));
            return tag;
        }

        static float BottomLimit(Rect tag, in Layout l)
        {
            // The lowest allowed tag bottom: the world's bottom inset, raised by StackGap above
            // any bottom panel the tag spans horizontally.
            var limit = l.World.yMax - SafeInset;
            if (SpansX(tag, l.Aim)) limit = Mathf.Min(limit, l.Aim.yMin - StackGap);
            if (SpansX(tag, l.Action)) limit = Mathf.Min(limit, l.Action.yMin - StackGap);
            if (SpansX(tag, l.Utility)) limit = Mathf.Min(limit, l.Utility.yMin - StackGap);
            return limit;
        }

        static bool SpansX(Rect a, Rect b)
        {
            // Strict comparisons, so rects that only touch at an edge don't span each other; a
            // zero-sized default panel at the origin counts only when the tag straddles x 0.
            return a.xMin < b.xMax && a.xMax > b.xMin;
        }

        static bool Overlaps(Rect a, Rect b)
        {
            return a.Overlaps(b);
        }

        // Beside the tag on the facing side when it fits, then the other
        // side, else below the tag.
        public static Rect PowerBadge(Rect tag, in Layout l, int facing)
        {
            var world = l.World;
            var right = tag.xMax + PowerGap;
            var left = tag.xMin - PowerGap - PowerWidth;
            var rightFits = right + PowerWidth <= world.xMax - SafeInset;
            var leftFits = left >= world.xMin + SafeInset;
            // Facing left uses the right side only when the left doesn't fit and the right does;
            // facing right or zero takes the right whenever it fits, and otherwise tries the left.
            var useRight = facing >= 0 ? rightFits : !leftFits & rightFits;
            if (useRight) return new Rect(right, tag.y, PowerWidth, tag.height);
            if (leftFits) return new Rect(left, tag.y, PowerWidth, tag.height);
            // When neither side fits, the badge goes under the tag, centred on it and clamped into
            // the side insets.
            return new Rect(Mathf.Clamp(tag.center.x - PowerWidth * 0.5f, world.xMin + SafeInset,
                world.xMax - SafeInset - PowerWidth), tag.yMax + StackGap, PowerWidth, tag.height);
        }

        // Moves the upper of two overlapping tags above the lower one, or
        // below it when there is no room above; up to eight passes.
        public static void Separate(Rect[] tags, bool[] used, int count, in Layout l)
        {
            // Tags are compared pairwise in index order; the pass loop stops early once a pass
            // moves nothing, so overlaps created by a late move can remain after eight passes.
            var top = l.World.yMin + SafeInset;
            for (var pass = 0; pass < 8; pass++)
            {
                var moved = false;
                for (var i = 0; i < count; i++)
                {
                    if (!used[i]) continue;
                    for (var j = i + 1; j < count; j++)
                    {
                        if (!used[j] || !tags[i].Overlaps(tags[j])) continue;
                        // The tag with the larger y, lower on screen, stays put; on a tie the tag
                        // with the lower index stays.
                        var keep = tags[i].y >= tags[j].y ? i : j;
                        var move = keep == i ? j : i;
                        var rect = tags[move];
                        var above = tags[keep].yMin - StackGap - rect.height;
                        // The moved tag goes just above the kept one when that keeps it below the
                        // top inset, and otherwise just below it.
                        rect.y = above >= top ? above : tags[keep].yMax + StackGap;
                        tags[move] = rect;
                        moved = true;
                    }
                }
                if (!moved) break;
            }
        }

        public static float HealthFraction(float hp)
        {
            // Health runs on a 0 to 100 scale; NaN reads as empty.
            return float.IsNaN(hp) ? 0f : Mathf.Clamp01(hp / 100f);
        }

        public static int HealthNumber(float hp)
        {
            // Rounds up, so any positive sliver shows as 1: 0.2 hp reads 1 and 99.1 reads 100.
            return float.IsNaN(hp) ? 0 : Mathf.Clamp(Mathf.CeilToInt(hp), 0, 100);
        }

        public static bool KnockedOut(bool living, float hp)
        {
            // A unit that is not living, or has NaN or non-positive health, counts as knocked out.
            return !living || float.IsNaN(hp) || hp <= 0f;
        }

        public static float StatusSlotWidth(bool knockedOut)
        {
            return knockedOut ? KoSlotWidth : HpSlotWidth;
        }

        public static int PowerPercent(float fill)
        {
            // Rounds to the nearest percent: a fill of 0.456 shows 46.
            return float.IsNaN(fill) ? 0 : Mathf.Clamp(Mathf.RoundToInt(fill * 100f), 0, 100);
        }

        public static Vector2 ToLogical(Vector2 pixel, float screenHeight, float scale)
        {
            // Flips bottom-origin pixel y into a top-origin y and divides by the HUD scale: at
            // height 900 and scale 1, pixel (100, 900) maps to (100, 0).
            return new Vector2(pixel.x / scale, (screenHeight - pixel.y) / scale);
        }

        public static Rect ToLogical(Rect pixels, float screenHeight, float scale)
        {
            // The rect's top edge in pixel space is yMax, so that edge becomes the logical y.
            return new Rect(pixels.x / scale, (screenHeight - pixels.yMax) / scale,
                pixels.width / scale, pixels.height / scale);
        }

        public static float Scale(int screenWidth, int screenHeight)
        {
            if (MM2TouchProfile.Active) return MM2TouchProfile.HudScale;
            // Fits a 1440x900 reference and never goes below 0.75: 1920x1080 gives 1.2, 1280x720
            // gives 0.8 and 800x600 gives 0.75.
            return Mathf.Max(0.75f, Mathf.Min(screenWidth / 1440f, screenHeight / 900f));
        }

        public struct Layout
        {
            public Rect World, Wind, TeamA, TeamB, Aim, Action, Utility, Gear;

            // The owned cell grows GearHitPad past the gear on every side.
            public Rect GearHit
            {
                get
                {
                    // A 56 gear with a pad of 10 gives a 76 square hit area.
                    return new Rect(Gear.x - GearHitPad, Gear.y - GearHitPad,
                        Gear.width + GearHitPad * 2f, Gear.height + GearHitPad * 2f);
                }
            }

            // A hidden gear owns nothing.
            public bool Owns(Vector2 p)
            {
                return Gear.width > 0f && GearHit.Contains(p);
            }

            public bool OverlapsConsole(Rect r)
            {
                // True when r overlaps either top panel, the wind strip or the gear.
                return r.Overlaps(Wind) || r.Overlaps(Gear);
            }
        }
    }
}
