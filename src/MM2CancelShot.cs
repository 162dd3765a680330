using UnityEngine;
namespace Moonmail2
{
    /// <summary>The geometry of the strip that lets a player take back a shot
    /// that is already lined up: where it sits over the carrier overlay and
    /// the band clicks on it are tested against.</summary>
    public static class MM2CancelShot
    {
        public const string Label = "Cancel shot";

        public const float Width = 168f;

        public const float Height = 52f;

        /// <summary>Grown by this to get its forgiveness band outside the
        /// visible frame, so that a press which drifts past the edge by the
        /// width of a thumb still counts.</summary>
        public const float HitPad = 14f;

        public const float Gap = 26f;

        /// <summary>The corner the strip sits over, and on which side of the
        /// carrier's feet. Read on screen X so the decision is in one place
        /// and testable without a camera.</summary>
        public static int SideFor(float anchorPixelX, float screenWidth)
        {
            // A non-finite anchor, or one at or left of the screen's middle, gives 1, which puts
            // the strip at the frame's right edge. Only an anchor past the middle gives -1, which
            // puts it at the left edge.
            return MM2Ballistics.Finite(anchorPixelX) && anchorPixelX > screenWidth * .5f ? -1 : 1;
        }

        /// <summary>Below the gear readout when it is showing, else level with
        /// the top of the frame; it steps down below the wind readout when it
        /// would overlap it, and never drops past the bottom of the frame.</summary>
        public static Rect Place(in MM2CarrierOverlay.Layout l, int side)
        {
            Rect w = l.World;
            float y = l.Gear.height > 0f ? l.Gear.yMax + Gap : w.yMin + 7f;
            float x = side < 0 ? w.xMin + 7f : w.xMax - 7f - Width;
            var r = new Rect(x, y, Width, Height);
            if (r.Overlaps(l.Wind)) r.y = l.Wind.yMax + Gap;
            // This clamp comes after the wind step so that stepping down cannot push the strip
            // past the bottom. When the frame is shorter than Height plus 7, the Max pins the
            // strip to the top edge instead.
            r.y = Mathf.Min(r.y, Mathf.Max(w.yMin, w.yMax - Height - 7f));
            return r;
        }

        /// <summary>The forgiveness band clicks are tested against.</summary>
        public static Rect Hit(Rect r)
        {
            // Example: a 168 by 52 strip gives a 196 by 80 band centred on it.
            return new Rect(r.x - HitPad, r.y - HitPad, r.width + HitPad * 2f, r.height + HitPad * 2f);
        }
    }
}
