/*
 * Sweeps simulated pointer positions over the move-arrow controller for three screen sizes, both
 * facings and carrier shifts of 0 to 40 units, and throws on the first broken expectation. Each
 * case places arrows around a tank body and clicks the arrow matching the facing. It releases to
 * queue a walk, places the arrows again around the slid body, and tests every point of a probe
 * grid against OwnsPress and PressDirection. Two Legacy helpers replay simpler ownership and
 * direction rules over the same points, so the run can count where those rules claim a press
 * without acting. The counters and the assertion total end up in the closing log line.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    // Realistic pointer sweeps over the real controller, its real pure press
    // predicates, and the settled overlay layout: a click on a visible arrow
    // must walk the way it points and repeat on every click, with carrier
    // footprints sliding underneath the arrows. A visible arrow is never
    // swallowed by walking.
    public static class MM2CarrierMoveButtonsInputChecks
    {
        /// <summary>
        /// Assertion total for the log line; it is static and shared across calls, and Run resets
        /// it.
        /// </summary>
        static int checks;

        static void Require(bool value, string label)
        {
            // The count goes up before the test, so the total includes a failing check; the thrown
            // message carries the fixed prefix plus the label, so the failed rule can be found in
            // logs.
            checks++;
            if (!value) throw new InvalidOperationException("MM2_MOVE_ARROWS_INPUT_FAIL " + label);
        }

        static bool LegacyOwns(MM2CarrierMoveButtons b, Vector2 p, Rect hl, Rect hr)
        {
            // Claims a point when the controller is active and the point lies in its capture, or
            // when either arrow contains it.
            return (b.Active && b.InCapture(p)) || hl.Contains(p) || hr.Contains(p);
        }

        static int LegacyDirection(MM2CarrierMoveButtons b, Vector2 p, Rect hl, Rect hr)
        {
            // Gives a direction only while nothing is held and only for arrow hits, so a point
            // that LegacyOwns claims through the capture alone resolves to 0; the sweep counts
            // those as dead presses.
            if (!b.Held)
            {
                if (hl.Contains(p)) return -1;
                if (hr.Contains(p)) return 1;
            }
            return 0;
        }

        static Rect Footprint(Rect body)
        {
            // Widens the body sideways by 18 percent of its height on each side and leaves the
            // vertical extent alone: a body 60 high and 36 wide becomes 57.6 wide.
            var pad = body.height * 0.18f;
            body.xMin -= pad;
            body.xMax += pad;
            return body;
        }

        public static void Run(Action<string> log)
        {
            // The counters are local, but the assertion total is static, so it is cleared here
            // before any case runs.
            checks = 0;
            var deadLegacy = 0;
            var swallowed = 0;
            var staleRepeat = 0;
            foreach (var resolution in new[]
            {
                new Vector2(1280f, 720f), new Vector2(1440f, 900f),
                new Vector2(1920f, 1080f) })
            {
                // The world rect leaves out the bottom 120 pixels; at 1280x720, without the touch
                // profile, it is 1280 by 600.
                var layout = MM2CarrierOverlay.Compute(
                    new Rect(0f, 0f, resolution.x, resolution.y - 120f));

                // Small tank in the middle of the world.
                var height = layout.World.height * 0.1f;
                // At 1280x720 without the touch profile, the tank is 60 high and 36 wide and spans
                // x 622 to 658, with its top edge at the world's vertical centre, y 300.
                var body = new Rect(layout.World.center.x - height * 0.3f,
                    layout.World.center.y, height * 0.6f, height);

                foreach (var facing in new[] { -1, 1 })
                {
                    // Shift steps by whole units, so each value up to 40 is exact in float and the
                    // slid body lands on every integer offset.
                    for (var shift = 0f; shift <= 40f; shift += 1f)
                    {
                        var footprint = Footprint(body);

                        MM2CarrierMoveButtons.Place(body, footprint, layout, null,
                            null, 0, default, false, default, false,
                            out var handleLeft, out var handleRight);
                        var leftArrow = MM2CarrierMoveButtons.Hit(handleLeft);
                        var rightArrow = MM2CarrierMoveButtons.Hit(handleRight);

                        // A fresh controller for each shift keeps every case independent of
                        // earlier presses.
                        var b = new MM2CarrierMoveButtons();
                        var firstArrow = facing < 0 ? leftArrow : rightArrow;

                        // 1) The first click on the visible arrow walks that way.
                        Require(b.PressDirection(firstArrow.center, leftArrow,
                            rightArrow, footprint, out var captured) == facing,
                            "first press resolves its arrow");
                        // After the press, ownership of a far off-screen point must match
                        // InCapture at that point.
                        Require(b.Press(facing, captured, 1, 1, 0), "first press");
                        Require(b.OwnsPress(new Vector2(-999f, -999f), leftArrow,
                            rightArrow, footprint, true)
                            == b.InCapture(new Vector2(-999f, -999f)),
                            "held owns only its capture");
                        // A release called with true and 3 must leave the controller walking and
                        // no longer held.
                        b.Release(true, 3f);
                        Require(b.Walking && !b.Held, "click queued a walk");

                        // 2..n) Repeat clicks after the footprint slid under
                        //       every stationary arrow position.
                        var slid = body;
                        // Slides in the facing direction, so the body moves toward and under the
                        // arrow that was just clicked.
                        slid.x += facing * shift;
                        var slidFootprint = Footprint(slid);
                        MM2CarrierMoveButtons.Place(slid, slidFootprint, layout, null,
                            null, 0, default, false, default, false,
                            out var newLeft, out var newRight);
                        var liveLeft = MM2CarrierMoveButtons.Hit(newLeft);
                        var liveRight = MM2CarrierMoveButtons.Hit(newRight);
                        // The probe covers the slid footprint and the captured rect with 10 units
                        // of margin, then widens horizontally to reach both live arrows; it is
                        // scanned every unit across and every 2 units down.
                        var probe = Rect.MinMaxRect(
                        Mathf.Min(slidFootprint.xMin, b.Captured.xMin) - 10f,
                        Mathf.Min(slidFootprint.yMin, b.Captured.yMin) - 10f,
                        Mathf.Max(slidFootprint.xMax, b.Captured.xMax) + 10f,
                        Mathf.Max(slidFootprint.yMax, b.Captured.yMax) + 10f);
                        probe = Rect.MinMaxRect(Mathf.Min(probe.xMin, liveLeft.xMin), probe.yMin,
                            Mathf.Max(probe.xMax, liveRight.xMax), probe.yMax);
                        for (var px = probe.xMin; px <= probe.xMax; px += 1f)
                        for (var py = probe.yMin; py <= probe.yMax; py += 2f)
                        {
                            var point = new Vector2(px, py);
                            var legacyOwn = LegacyOwns(b, point, liveLeft, liveRight);
                            var legacyDir = LegacyDirection(b, point, liveLeft, liveRight);
                            // A dead press is a point the simple rules claim but give no direction
                            // for; a swallowed press is a footprint point the simple rules claim.
                            if (legacyOwn && legacyDir == 0) deadLegacy++;
                            if (slidFootprint.Contains(point) && legacyOwn) swallowed++;

                            var owns = b.OwnsPress(point, liveLeft, liveRight,
                                slidFootprint, true);
                            var direction = b.PressDirection(point, liveLeft, liveRight,
                                slidFootprint, out var press);
                            // The real controller must act on every point it owns and must own
                            // every point it acts on.
                            Require(owns == (direction != 0),
                                "owned press always acts (no dead click) at " + point
                                + " shift=" + shift);
                            if (slidFootprint.Contains(point))
                                Require(!owns, "walking never claims the live carrier footprint at " + point
                                    + " shift=" + shift);
                            // A visible arrow always wins over a stale capture.
                            if (liveLeft.Contains(point))
                                Require(direction == -1 && press == liveLeft,
                                    "live left arrow wins");
                            else if (liveRight.Contains(point))
                                Require(direction == 1 && press == liveRight,
                                    "live right arrow wins");
                            else if (direction != 0)
                            {
                                // Outside both live arrows, any press that still resolves must
                                // come from the rect captured at the first click and must repeat
                                // the facing.
                                Require(direction == facing && press == b.Captured,
                                    "stale capture repeats the last direction with its frozen rect");
                                staleRepeat++;
                            }
                            // With the last argument false, no point in the probe may be owned.
                            Require(!b.OwnsPress(point, liveLeft, liveRight,
                                slidFootprint, false),
                                "hidden arrows never own a released press");
                        }

                        // The next click fires exactly like the first.
                        var repeat = firstArrow.center;
                        // Skipped when the slid footprint covers the old arrow centre, because
                        // walking must not claim that point.
                        if (!slidFootprint.Contains(repeat))
                        {
                            int repeatDirection = b.PressDirection(repeat, liveLeft, liveRight,
                                slidFootprint, out var repeatHandle);
                            Require(repeatDirection == facing, "repeat click at the same spot walks the same way"
                                + " shift=" + shift);
                            Require(b.Press(repeatDirection, repeatHandle, 1, 1, 0) && b.Held,
                                "repeat press captured");
                            // While this press is held, the same spot must resolve to no
                            // direction.
                            Require(b.PressDirection(repeat, liveLeft, liveRight,
                                slidFootprint, out _) == 0, "no second press while held");
                            b.Release(b.InCapture(repeat), 3f);
                            // Either two walk requests are outstanding or the last stop reason is
                            // something other than "released".
                            Require(b.Outstanding == 2 || b.LastStop != "released",
                                "repeat click queued");
                        }
                    }
                }
            }
            // The simple rules must show at least one dead press somewhere in the sweep, which
            // confirms the grid actually reaches the zone covered only by the capture.
            Require(deadLegacy > 0, "regression detects the pre-fix dead-click zone");
            // physicalInputTested=false records that only simulated points were used.
            log("MM2_MOVE_ARROWS_INPUT_CHECKS_PASS assertions=" + checks
                + " legacyDeadPresses=" + deadLegacy
                + " legacyFootprintSwallowed=" + swallowed
                + " staleRepeatPresses=" + staleRepeat
                + " physicalInputTested=false");
        }
    }
}
