// MM2 walk arrows: self-checks for the small on-board walk buttons.
//
// The state machine is driven against a simulated world with a 3 m allowance.
// A click walks one .75 m burst at 2.5 m/s. A hold walks nothing until release.
// Clicks queue up to four. The allowance, walls, gates, context changes and the
// keyboard all stop or pause the walk as expected.
//
// Placement is checked on the real computed HUD layout at many desktop
// resolutions. The arrows stay on screen, beside the carrier and clear of
// consoles, health tags, the power badge and the turn marker. Pressing an arrow
// never acquires an aiming pull.

using System;
using UnityEngine;

namespace Moonmail2
{
    public static class MM2CarrierMoveButtonsChecks
    {
        /// <summary>
        /// Count of Require calls since the last Run. Run zeroes it first, so the logged total
        /// covers one pass only.
        /// </summary>
        private static int checks;
        /// <summary>
        /// Summary of the ground-line placement counts. Placement writes it as its last step and
        /// Run appends it to the pass log, so it stays empty until Placement has finished.
        /// </summary>
        private static string groundStats = "";

        /// <summary>
        /// Every assertion passes through here. It counts the check and throws
        /// InvalidOperationException with a fixed prefix plus the label when the value is false, so
        /// the first failing requirement ends the whole run.
        /// </summary>
        private static void Require(bool value, string label)
        {
            checks++;
            if (!value) throw new System.InvalidOperationException("MM2_MOVE_ARROWS_FAIL " + label);
        }

        /// <summary>
        /// Absolute tolerance compare. The default 1e-4 suits single step values, and callers pass
        /// 1e-3 where many frame steps add up float error. Any NaN operand makes the comparison
        /// false, so a NaN result always fails.
        /// </summary>
        private static bool Near(float a, float b, float eps = 1e-4f)
        {
            return Mathf.Abs(a - b) <= eps;
        }

        /// <summary>
        /// Containment with 1e-3 of slack on every edge, so rects built from the same arithmetic
        /// but rounded differently still count as inside. Shared edges pass.
        /// </summary>
        private static bool Inside(Rect r, Rect outer)
        {
            return r.xMin >= outer.xMin - 1e-3f && r.xMax <= outer.xMax + 1e-3f &&
                   r.yMin >= outer.yMin - 1e-3f && r.yMax <= outer.yMax + 1e-3f;
        }

        /// <summary>
        /// Minimal one-axis world: a carrier position, a shared walking allowance that starts at 3
        /// m, optional walls and a count of movement requests.
        /// </summary>
        private sealed class World
        {
            public float X;
            /// <summary>
            /// Number of Move calls. Several checks use it to prove that a stopped burst issues no
            /// further steps.
            /// </summary>
            public int Requests;
            public float Budget = 3f;

            /// <summary>
            /// Infinite walls mean no obstruction. Scenarios set a finite value to stop the carrier
            /// at a fixed x.
            /// </summary>
            public float WallLeft = float.NegativeInfinity;
            public float WallRight = float.PositiveInfinity;

            // Budget trimmed, walls stop the carrier in place; only the
            // distance actually walked is charged.
            public float Move(float signed)
            {
                Requests++;
                // The request is first cut to the allowance left, so one step never spends more
                // than remains. For example, with Budget 0.3 a signed -0.5 becomes -0.3.
                float wanted = Mathf.Clamp(signed, -Budget, Budget);
                // The wall then clamps the landing point. With X 0.45, WallRight 0.48 and a 0.0417
                // step, the destination is 0.48.
                float destination = Mathf.Clamp(X + wanted, WallLeft, WallRight);
                // The charge is the distance really covered. In the example above it is 0.03
                // rather than the full step, which is what lets scenario 11 expect 2.52 m left
                // after stopping at a 0.48 m wall.
                float actual = Mathf.Abs(destination - X);
                X = destination;
                // Max keeps float drift from pushing the allowance just under zero.
                Budget = Mathf.Max(0f, Budget - actual);
                return actual;
            }
        }

        /// <summary>
        /// Runs the state machine scenarios and then the layout sweep. Both throw on a failed
        /// requirement, so the pass line is logged only when every check held. It reports the
        /// assertion count, placements tried, edge fallbacks and the ground statistics.
        /// </summary>
        public static void Run(System.Action<string> log)
        {
            checks = 0;
            StateMachine();
            int placements = 0, fallbacks = 0;
            Placement(ref placements, ref fallbacks);
            log("MM2_MOVE_ARROWS_CHECKS_PASS assertions=" + checks +
                " placements=" + placements + " edgeFallbacks=" + fallbacks + " " +
                groundStats + " rendered=false physicalInputTested=false");
        }

        // One frame of session input as the HUD drives it; held keys say
        // which side owns the walk.
        private static float Frame(MM2CarrierMoveButtons b, World w, float dt, bool keys = false,
                                   string blocker = null, bool report = true)
        {
            // An explicit gate name wins. Otherwise an allowance of at most 1e-3 m is reported as
            // the "empty" blocker, the same way a spent allowance would stop the walk in play.
            string blocking = blocker ?? (w.Budget > 1e-3f ? null : "empty");
            // The context arguments 1, 1, 0 are the fixed turn context used by the helpers. The
            // return value is the signed distance the machine wants to move this frame.
            float moved = b.Tick(dt, blocking, 1, 1, 0, keys);
            if (moved != 0f)
            {
                // Only nonzero requests reach the world, so World.Requests counts real steps and
                // never idle frames.
                float actual = w.Move(moved);
                // Reports the requested magnitude and the distance actually covered. A caller
                // passing report:false leaves the machine without a receipt for that step.
                if (report) b.ReportMovement(Mathf.Abs(moved), actual);
            }
            // Invariants after every simulated frame: the distance reserved by running and queued
            // bursts must fit in the live allowance, and at most four bursts may be outstanding.
            Require(b.ReservedDistance <= w.Budget + 1e-4f, "reservation never exceeds the live allowance");
            Require(b.Outstanding <= 4, "outstanding bursts bounded");
            return moved;
        }

        /// <summary>
        /// A complete click: press on the padded hit rect, then release inside while offering the
        /// world's current allowance, which the machine can refuse or clamp the burst against.
        /// </summary>
        private static void Click(MM2CarrierMoveButtons b, World w, int dir, Rect hit)
        {
            Require(b.Press(dir, hit, 1, 1, 0), "click press accepted");
            b.Release(true, w.Budget);
        }

        /// <summary>
        /// Ticks until the machine goes idle or the frame limit runs out, counting frames that
        /// produced motion, and returns the net signed displacement. The trailing requirement turns
        /// a burst that never ends into a failure instead of a silent pass.
        /// </summary>
        private static float Drain(MM2CarrierMoveButtons b, World w, float dt, out int moving, int limit = 2000)
        {
            float start = w.X;
            moving = 0;
            for (int i = 0; i < limit && b.Active; i++)
            {
                if (Frame(b, w, dt) != 0f) moving++;
            }
            Require(!b.Active, "drain settles");
            return w.X - start;
        }

        /// <summary>
        /// Each scenario builds a fresh machine and world, so counters such as Clicks, Completed,
        /// Cancels and Blocked start from zero where they are checked.
        /// </summary>
        private static void StateMachine()
        {
            // Compact 22 by 26 face shared by all state machine scenarios.
            Rect face = new Rect(100f, 100f, 22f, 26f);
            Rect hit = MM2CarrierMoveButtons.Hit(face);
            // The padded hit rect must be at least 30 by 34, which is 8 more than the face in each
            // axis, and must still contain the face.
            Require(hit.width >= 30f && hit.height >= 34f && Inside(face, hit), "padded hit area exceeds compact face");

            // Pins the step, speed and duration constants. A 0.75 m step at 2.5 m/s lasts 0.75 /
            // 2.5 = 0.3 s, matching TapSeconds.
            Require(Near(MM2CarrierMoveButtons.TapStep, 0.75f) && Near(MM2CarrierMoveButtons.WalkSpeed, 2.5f) && Near(MM2CarrierMoveButtons.TapSeconds, 0.3f),
                "spec constants");
            // Four bursts times 0.75 m is exactly the 3 m the World starts with, so the queue cap
            // and the allowance run out together.
            Require(Near(MM2CarrierMoveButtons.MaxBursts * MM2CarrierMoveButtons.TapStep, 3f),
                "four clicks spend the existing 3 m allowance");

            // 1) Holds of every duration walk zero, queue nothing, reserve
            // nothing, never touch the budget; the release contributes exactly
            // one step.
            float[] holdDts = new[] { 1f / 144f, 1f / 60f, 1f / 30f, 0.25f };
            // Frame rates from 144 Hz down to four frames per second. A hold must stay inert at
            // each of them.
            for (int h = 0; h < holdDts.Length; h++)
            {
                float dt = holdDts[h];
                MM2CarrierMoveButtons b = new MM2CarrierMoveButtons();
                World w = new World();
                // The press must be accepted and report the button as held, the pointer inside and
                // the direction as right.
                Require(b.Press(1, hit, 1, 1, 0) && b.Held && b.Inside && b.Direction == 1, "press captures");
                // About one second of frames: 144, 60, 30 and 4 frames respectively.
                int frames = Mathf.RoundToInt(1f / dt);
                float walked = 0f;
                for (int i = 0; i < frames; i++) walked += Mathf.Abs(Frame(b, w, dt, report: true));
                // Exact zeros rather than Near: not a single request may reach the world during
                // the hold.
                Require(walked == 0f && w.X == 0f && w.Requests == 0 && Near(w.Budget, 3f),
                    "1 s hold walks zero (dt=" + dt + ")");
                Require(b.Held && !b.Walking && b.Outstanding == 0 && b.MotionDirection == 0 && b.Clicks == 0,
                    "hold queues nothing");
                b.Release(true, w.Budget);
                // Releasing inside turns the whole hold into one queued burst in the Finishing
                // phase, no matter how long the button was down.
                Require(!b.Held && b.Walking && b.Outstanding == 1 && b.Phase == MM2CarrierMoveButtons.State.Finishing,
                    "release after hold is one click");
                int m;
                // Draining at the same frame rate must then deliver exactly one 0.75 m step.
                Require(Near(Drain(b, w, dt, out m), 0.75f),
                    "held-then-released click walks exactly one step");
            }

            // 2) One click = one ~.3 s burst of exactly .75 m, costing exactly
            // .75 of the remaining allowance, at every dt.
            foreach (int dir in new[] { -1, 1 })
            {
                // The last two entries exceed the 0.1 s frame cap the expectations assume, so they
                // exercise the clamped path.
                float[] downTimes = new[] { 1f / 240f, 1f / 144f, 1f / 120f, 1f / 60f, 1f / 30f, 0.07f, 0.1f, 0.25f, 1f };
                for (int d = 0; d < downTimes.Length; d++)
                {
                    float dt = downTimes[d];
                    MM2CarrierMoveButtons b = new MM2CarrierMoveButtons();
                    World w = new World();
                    Click(b, w, dir, hit);
                    // A single click reserves one step and already reports its walking direction
                    // before any frame runs.
                    Require(b.Clicks == 1 && Near(b.ReservedDistance, 0.75f) &&
                            b.MotionDirection == dir, "click reserves one step");
                    int moving;
                    float got = Drain(b, w, dt, out moving);
                    Require(Near(got, dir * 0.75f) &&
                            Near(w.Budget, 2.25f), "exact .75 dir=" + dir + " dt=" + dt + " got=" + got);
                    Require(b.Completed == 1 && b.Cancels == 0 && b.Blocked == 0 && b.LastStop == "tap", "burst completes once");
                    // Expected distance per frame is speed times dt capped at 0.1 s. For example,
                    // dt 1/60 gives 0.0417 m, while dt 0.25 and dt 1 both give 0.25 m.
                    float perFrame = 2.5f * Mathf.Min(dt, 0.1f);
                    // Frames in one burst are ceil(0.75 / perFrame). The -1e-3 keeps exact
                    // divisions from rounding up: dt 1/60 gives 18, dt 1/30 gives 9, dt 0.07 gives
                    // ceil(4.29) = 5 and dt 0.1 gives 3.
                    Require(moving == Mathf.CeilToInt(0.75f / perFrame - 1e-3f),
                        "burst length in frames (dt=" + dt + ")");
                    // The duration check only applies when dt is not capped, and allows one frame
                    // of error. For dt 0.07 that is 5 × 0.07 = 0.35 s, within 0.07 of 0.3.
                    if (dt <= 0.1f)
                        Require(Mathf.Abs(moving * dt - 0.3f) <= dt + 1e-4f,
                            "burst lasts ~.3 s (dt=" + dt + ")");
                    // After completion a plain tick must request nothing.
                    Require(b.Tick(dt, null, 1, 1, 0, false) == 0f, "idle after burst");
                }
            }

            // 3) Walk pace never exceeds the walk speed, whatever the hitch.
            MM2CarrierMoveButtons hitch = new MM2CarrierMoveButtons();
            World hw = new World();
            // The mix contains a zero and a NaN, which must move nothing, and 0.25 and 0.5, which
            // are held to the 0.1 s cap. The loop cycles through them until the burst ends.
            float[] dts = new[] { 1f / 60f, 0.25f, 1f / 144f, 0.5f, 0f, 0.033f, float.NaN, 1f / 90f };
            Click(hitch, hw, 1, hit);
            for (int i = 0; i < 400 && hitch.Active; i++)
            {
                float dtt = dts[i % dts.Length];
                float moved = Frame(hitch, hw, dtt);
                // Upper bound for this frame: zero for NaN, otherwise speed times dt capped at 0.1
                // s. Negative moves are also rejected because the click walks right.
                float slice = float.IsNaN(dtt) ? 0f : 2.5f * Mathf.Min(dtt, 0.1f);
                Require(moved >= 0f && moved <= slice + 1e-5f, "never faster than the walk speed");
            }
            Require(Near(hw.X, 0.75f) && !hitch.Active,
                "hitch sequence delivers .75");

            // 4) Rapid R,R,L,L clicks all queue and walk in press order: 3 m
            // walked in total, net zero, and a fifth click finds no allowance.
            // Checked at fast, slow and hitched dts.
            foreach (float dt in new[] { 1f / 120f, 1f / 60f, 1f / 30f })
            {
                MM2CarrierMoveButtons s = new MM2CarrierMoveButtons();
                World sw = new World();
                foreach (int dir in new[] { 1, 1, -1, -1 })
                {
                    Click(s, sw, dir, hit);
                    // One frame after each click lets the first burst start while the later ones
                    // queue behind it.
                    Frame(s, sw, dt);
                }
                // All four clicks are accepted and none has finished yet, which needs the first
                // 0.75 m burst to outlast four frames even at dt 1/30 (4 × 0.083 = 0.33 m).
                Require(s.Clicks == 4 && s.Rejected == 0 && s.Outstanding == 4 && s.Completed == 0,
                    "four rapid clicks all outstanding (dt=" + dt + ")");
                Require(s.MotionDirection == 1, "first burst still walking right");
                float walkedRight = 0f;
                float xRight = 0f;
                int changes = 0;
                int last = 1;
                // The frames run while clicking all belonged to the first rightward burst, so the
                // tallies start from that displacement.
                walkedRight += Mathf.Abs(sw.X);
                xRight = sw.X;
                // Counts sign changes of the requested motion. Exactly one change proves both
                // right bursts ran before both left ones.
                for (int i = 0; i < 2000 && s.Active; i++)
                {
                    float before = sw.X;
                    float moved = Frame(s, sw, dt);
                    if (moved != 0f)
                    {
                        int now = moved > 0f ? 1 : -1;
                        if (now != last)
                        {
                            changes++;
                            last = now;
                        }
                        // xRight gathers only rightward displacement and should reach 2 × 0.75 =
                        // 1.5 m. walkedRight gathers the unsigned total of 3 m.
                        if (now > 0) xRight += sw.X - before;
                        walkedRight += Mathf.Abs(sw.X - before);
                    }
                }
                Require(!s.Active && s.Completed == 4 && changes == 1, "R,R then L,L in order");
                Require(Near(xRight, 1.5f, 1e-3f) && Near(walkedRight, 3f, 1e-3f) && Near(sw.X, 0f, 1e-3f),
                    "3 m total, net 0 (dt=" + dt + ") x=" + sw.X);
                // Four 0.75 m bursts spend the whole 3 m, so the fifth click below has nothing to
                // reserve.
                Require(sw.Budget <= 1e-3f, "allowance spent by four clicks");

                // The fifth click is refused for lack of allowance, not for a full queue, since
                // the four bursts have all completed by now.
                Click(s, sw, 1, hit);
                Require(s.Rejected == 1 && !s.Walking && s.LastStop == "no-allowance",
                    "fifth click finds no allowance");
            }
            // Infinite allowance, so only the four-burst cap can refuse. The fifth press must be
            // rejected as "queue-full".
            MM2CarrierMoveButtons q = new MM2CarrierMoveButtons();
            for (int i = 0; i < 5; i++)
            {
                q.Press(1, hit, 1, 1, 0);
                q.Release(true, float.PositiveInfinity);
            }
            Require(q.Clicks == 4 && q.Rejected == 1 &&
                    q.Outstanding == 4 && q.LastStop == "queue-full",
                "four outstanding max");
            float started = q.ReservedDistance;
            Require(Near(started, 3f), "legacy Release(inside) still queues");
            float qReserved = 0f;
            // Ticks without ever reporting movement. The summed requests must still total 3 m with
            // four completions, so missing receipts count as full delivery.
            for (int i = 0; i < 200 && q.Active; i++)
                qReserved += q.Tick(1f / 60f, null, 1, 1, 0, false);
            Require(Near(qReserved, 3f, 1e-3f) && q.Completed == 4,
                "unreported steps are taken as delivered");

            // 5) The shared allowance is clamped into the bursts a press may
            // reserve: 3 clicks fit in 2.1 m, the fourth is refused, and the
            // 2.1 m comes out exactly.
            MM2CarrierMoveButtons cap = new MM2CarrierMoveButtons();
            World cw = new World();
            // 2.1 m is 2.8 steps. The reservations should run 0.75, 1.5 and then 2.1, with the
            // third click clamped to 0.6, and the fourth finds nothing left.
            cw.Budget = 2.1f;
            for (int i = 0; i < 4; i++) Click(cap, cw, 1, hit);
            Require(cap.Clicks == 3 && cap.Rejected == 1 && Near(cap.ReservedDistance, 2.1f) &&
                    cap.LastStop == "no-allowance", "2.1 m reserves 3 bursts");
            int capM;
            // Draining must spend the 2.1 m exactly: three completions and no allowance left over.
            Require(Near(Drain(cap, cw, 1f / 60f, out capM), 2.1f, 1e-3f) && cw.Budget <= 1e-3f && cap.Completed == 3,
                "2.1 m fully delivered, never more");

            // 6) An allowance too small for a step, or NaN, is refused.
            MM2CarrierMoveButtons blockedPress = new MM2CarrierMoveButtons();
            World bw = new World();
            // Far less than a step. Click still requires the press itself to be accepted, so the
            // refusal has to come at release.
            bw.Budget = 0.005f;
            Click(blockedPress, bw, -1, hit);
            Require(!blockedPress.Walking && blockedPress.Rejected == 1, "sliver refused");
            blockedPress.Press(1, hit, 1, 1, 0);
            // A NaN allowance offered at release is refused too, bringing Rejected to 2.
            blockedPress.Release(true, float.NaN);
            Require(!blockedPress.Walking && blockedPress.Rejected == 2, "NaN allowance refuses");

            // 7) Second press: every way it can end (either release, drop,
            // drag out and return) keeps the FIRST walk.
            foreach (int mode in new[] { 0, 1, 2 })
            {
                MM2CarrierMoveButtons pair = new MM2CarrierMoveButtons();
                World pw = new World();
                Click(pair, pw, 1, hit);
                // Six frames at 1/60 walk 0.25 m of the first burst, leaving 0.5 m.
                for (int i = 0; i < 6; i++) Frame(pair, pw, 1f / 60f);
                float firstRemaining = pair.Remaining;
                // The held button switches to left while the walk keeps its rightward direction.
                Require(pair.Press(-1, hit, 1, 1, 0) &&
                        pair.Held && pair.Direction == -1 &&
                        pair.MotionDirection == 1, "second press shows its button, walk keeps its direction");
                Require(Near(pair.Remaining, firstRemaining) &&
                        Near(pair.ReservedDistance, firstRemaining),
                    "second press never resets the remaining distance");
                // The first burst keeps moving while the opposite button is still held.
                Require(Frame(pair, pw, 1f / 60f) > 0f, "walk continues right while the left button is held");
                if (mode == 0) pair.Track(false);
                if (mode == 1) pair.Release(false, pw.Budget);
                if (mode == 2) { pair.Track(true); for (int i = 0; i < 3; i++) Frame(pair, pw, 1f / 60f); pair.Track(false); pair.Track(true); pair.Release(true, pw.Budget); }
                // Each mode ends with one click and one cancel. In mode 2 the drag off already
                // cancelled the press, so returning and releasing inside adds no second click.
                Require(!pair.Held && pair.Walking && pair.Clicks == 1 && pair.Cancels == 1,
                    "dropped second press, first walk alive (mode " + mode + ")");
                int m;
                Drain(pair, pw, 1f / 60f, out m);
                Require(Near(pw.X, 0.75f) && pair.Completed == 1,
                    "first walk delivers its whole step (mode " + mode + ")");
            }

            // 8) Hit area, release outside, drag arbitration.
            MM2CarrierMoveButtons drag = new MM2CarrierMoveButtons();
            World dw = new World();
            // Release outside: walks nothing.
            drag.Press(1, hit, 1, 1, 0);
            drag.Release(false, dw.Budget);
            Require(!drag.Active && drag.LastStop == "released-outside" && Frame(drag, dw, 0.1f) == 0f,
                "release outside walks nothing");
            // Slack: jitter just beyond the rect still captures; far away does not.
            Require(drag.InCapture(hit.center) &&
                    drag.InCapture(new Vector2(hit.xMax + 4f - 0.5f, hit.center.y)),
                "slack keeps jitter");
            // 3.5 px beyond the hit rect's right edge was accepted above and 4.5 px must be
            // refused, which pins the capture slack between those distances.
            Require(!drag.InCapture(new Vector2(hit.xMax + 4f + 0.5f, hit.center.y)),
                "outside capture");
            // Drag off drops the press; a later return or release never walks.
            drag.Press(-1, hit, 1, 1, 0);
            // One frame while held. A hold alone requests no motion.
            Frame(drag, dw, 1f / 60f);
            // Leaving the capture area drops the press with "left-button". Together with the
            // outside release above, Cancels becomes 2.
            drag.Track(false);
            Require(!drag.Active && drag.LastStop == "left-button", "drag off drops the press");
            drag.Track(true);
            drag.Release(true, dw.Budget);
            Require(!drag.Active && Frame(drag, dw, 0.1f) == 0f && drag.Clicks == 0 && drag.Cancels == 2,
                "return/release after leaving never walks");
            // A release with nothing pressed must change nothing.
            drag.Release(true, dw.Budget);
            Require(!drag.Active && drag.Clicks == 0 && dw.X == 0f, "release with no press is inert");
            Require(!drag.Press(0, hit, 1, 1, 0), "zero direction rejected");
            drag.Press(1, hit, 1, 1, 0);
            // The accepted press records the padded rect as Captured, and a second press while
            // held is refused without changing the direction.
            Require(drag.Captured == hit && !drag.Press(-1, hit, 1, 1, 0) &&
                    drag.Direction == 1, "held press is never replaced");

            // 9) Every gate cancels a running walk, its queue and a held
            // press; nothing moves afterwards and the stale release cannot
            // revive it.
            string[] gateContexts = new[] { "focus", "menu", "aim", "pull", "fire", "computer", "not-ready", "ko", "ending", "empty", "disabled", "not-owner" };
            // Every blocker name the HUD may pass. Each must cancel everything on its first frame.
            for (int c = 0; c < gateContexts.Length; c++)
            {
                string ctx = gateContexts[c];
                // Setup 0 is a held press only, setup 1 is three queued clicks already walking,
                // and setup 2 is both.
                foreach (int setup in new[] { 0, 1, 2 })
                {
                    MM2CarrierMoveButtons h = new MM2CarrierMoveButtons();
                    World hw2 = new World();
                    if (setup >= 1)
                    {
                        Click(h, hw2, 1, hit);
                        Click(h, hw2, -1, hit);
                        Click(h, hw2, 1, hit);
                        Frame(h, hw2, 1f / 60f);
                    }
                    if (setup != 1) h.Press(-1, hit, 1, 1, 0);
                    float before = hw2.X;
                    Require(Frame(h, hw2, 1f / 60f, false, ctx) == 0f, "gate never moves " + ctx);
                    // Everything is cleared and the gate name becomes LastStop. Even setup 2,
                    // which clears a walk, a queue and a press, counts as a single cancel.
                    Require(!h.Active && !h.Held && h.Outstanding == 0 && h.ReservedDistance == 0f &&
                            h.LastStop == ctx && h.Cancels == 1, "gate cancels all " + ctx + " setup=" + setup);
                    // The release belonging to the cancelled press must not queue a burst. Thirty
                    // frames later the carrier is where it stopped and Clicks is unchanged.
                    h.Release(true, hw2.Budget);
                    for (int i = 0; i < 30; i++) Frame(h, hw2, 1f / 60f);
                    Require(hw2.X == before && h.Clicks == (setup >= 1 ? 3 : 0), "no motion from an old release " + ctx);
                }
            }

            // An explicit cancel clears the queue; cancel when nothing is
            // queued is silent.
            MM2CarrierMoveButtons c1 = new MM2CarrierMoveButtons();
            World cc = new World();
            Click(c1, cc, 1, hit);
            Click(c1, cc, 1, hit);
            Frame(c1, cc, 1f / 60f);
            // A direct Cancel behaves like a gate: the queue of two goes and later frames move
            // nothing.
            c1.Cancel("menu");
            Require(!c1.Active && c1.Outstanding == 0 && c1.Cancels == 1 &&
                    Frame(c1, cc, 0.1f) == 0f, "explicit cancel clears queue");
            // A repeated cancel on an idle machine does not add to Cancels.
            c1.Cancel("menu");
            Require(c1.Cancels == 1, "cancel when idle is not counted");

            // 10) A change of turn context cancels all pending work; the old
            // release adds nothing, and a press in a new context drops stale
            // bursts.
            for (int changedField = 0; changedField < 3; changedField++)
            {
                // Uses context 4, 7, 2. Each pass then changes exactly one of the three numbers by
                // one.
                MM2CarrierMoveButtons cm = new MM2CarrierMoveButtons();
                cm.Press(1, hit, 4, 7, 2);
                cm.Release(true, float.PositiveInfinity);
                cm.Press(1, hit, 4, 7, 2);
                cm.Release(true, float.PositiveInfinity);
                // Two clicks queued in the matching context walk normally.
                Require(cm.Tick(1f / 60f, null, 4, 7, 2, false) > 0f, "walks in its own context");
                cm.Press(-1, hit, 4, 7, 2);
                // A tick in a context that differs in any one number stops everything as
                // "turn-change", even with a left press held.
                Require(cm.Tick(1f / 60f, null, changedField == 0 ? 5 : 4, changedField == 1 ? 8 : 7, changedField == 2 ? 3 : 2, false) == 0f &&
                        !cm.Active && cm.Outstanding == 0 && cm.LastStop == "turn-change",
                    "context change " + changedField);
                // The release of the press made in the old context must add no click.
                cm.Release(true, float.PositiveInfinity);
                Require(cm.Tick(1f / 60f, null, 4, 7, 2, false) == 0f && cm.Clicks == 2,
                    "old release after context change adds nothing " + changedField);
                // One burst queued in the first context, then a press in a changed context.
                MM2CarrierMoveButtons fresh = new MM2CarrierMoveButtons();
                fresh.Press(1, hit, 4, 7, 2);
                fresh.Release(true, float.PositiveInfinity);
                fresh.Press(-1, hit, changedField == 0 ? 5 : 4, changedField == 1 ? 8 : 7, changedField == 2 ? 3 : 2);
                // The new press is accepted and held, the stale burst is dropped as one cancel,
                // and LastStop stays null.
                Require(fresh.Held && !fresh.Walking && fresh.LastStop == null && fresh.Cancels == 1,
                    "new-context press drops stale bursts " + changedField);
            }

            // Keyboard wins: held keys pause the walk, consume no distance,
            // and the exact remainder of the step resumes afterwards.
            MM2CarrierMoveButtons kw = new MM2CarrierMoveButtons();
            World kwworld = new World();
            Click(kw, kwworld, 1, hit);
            // Five frames at 1/60 walk 0.2083 m, leaving 0.5417 m of the step.
            for (int i = 0; i < 5; i++) Frame(kw, kwworld, 1f / 60f);
            float keyRemaining = kw.Remaining;
            float keyX = kwworld.X;
            // Sixty keyboard frames. Each must request nothing while the world is moved 0.5 m left
            // in total, as a held key would do.
            for (int i = 0; i < 60; i++)
            {
                Require(Frame(kw, kwworld, 1f / 60f, keys: true) == 0f, "keyboard owns the walk");
                kwworld.Move(-0.5f / 60f); // the held key, applied elsewhere
            }
            // The remaining distance is untouched by the pause and the burst is still walking.
            Require(Near(kw.Remaining, keyRemaining) && kw.Walking,
                "burst paused, not consumed, while keys held");
            Require(Near(keyX - kwworld.X, 0.5f, 1e-3f), "only the keyboard moved during the pause");
            float resumeFrom = kwworld.X;
            {
                int m;
                // Braces scope the throwaway frame count so later blocks can reuse the name.
                Drain(kw, kwworld, 1f / 60f, out m);
            }
            // After the keys are released the burst covers exactly the stored remainder and
            // completes once.
            Require(Near(kwworld.X - resumeFrom, keyRemaining) && kw.Completed == 1,
                "resumes for exactly the remainder");

            // Non-finite dt is inert.
            Require(kw.Tick(float.NaN, null, 1, 1, 0, false) == 0f && kw.Tick(float.PositiveInfinity, null, 1, 1, 0, false) == 0f &&
                    kw.Tick(-1f, null, 1, 1, 0, false) == 0f, "non-finite/negative dt inert");

            // Limit: trims queued bursts to the ones a new allowance can back
            // (never spends them), trims the current burst, never below zero
            // or around a non-finite bound.
            MM2CarrierMoveButtons lim = new MM2CarrierMoveButtons();
            World lw = new World();
            // Queues R, R, L, L, reserving 3 m.
            for (int i = 0; i < 4; i++) Click(lim, lw, i < 2 ? 1 : -1, hit);
            Frame(lim, lw, 1f / 60f);
            // Spends 1.6 m outside the machine. With 0.0417 m already walked, the allowance drops
            // to about 1.358 m while about 2.958 m stays reserved.
            lw.Move(-1.6f);
            Require(lim.ReservedDistance > lw.Budget, "keyboard spend outruns the reservation");
            // The trimmed work must fit in the new allowance with two bursts left, the running one
            // and one queued. The newest bursts are removed rather than spent.
            lim.Limit(lw.Budget);
            Require(lim.ReservedDistance <= lw.Budget + 1e-5f && lim.Outstanding == 2 && lim.Queued == 1,
                "limit trims newest bursts");
            float beforeA = lw.X;
            float spend = lw.Budget;
            {
                int m;
                Drain(lim, lw, 1f / 60f, out m);
            }
            // The remaining rightward work covers exactly what was left and empties the allowance,
            // with two completions.
            Require(Near(lw.X - beforeA, spend, 1e-3f) && lw.Budget <= 1e-3f && lim.Completed == 2,
                "trimmed queue (R, R) spends exactly what is left");
            // A negative and a NaN bound must not restart anything on the now idle machine.
            lim.Limit(-5f);
            lim.Limit(float.NaN);
            Require(!lim.Active, "limit never adds work");

            MM2CarrierMoveButtons lim2 = new MM2CarrierMoveButtons();
            lim2.Press(1, hit, 1, 1, 0);
            lim2.Release(true, float.PositiveInfinity);
            // One 0.1 s tick walks 0.25 m, leaving 0.5 m in the burst.
            lim2.Tick(0.1f, null, 1, 1, 0, false);
            // Limiting to 0.2 m shortens the running burst instead of dropping it.
            lim2.Limit(0.2f);
            Require(Near(lim2.Remaining, 0.2f) && lim2.Outstanding == 1, "limit shortens the current burst");
            lim2.Limit(0f);
            // A zero bound ends the walk.
            Require(!lim2.Walking, "limit to zero ends the walk");

            // 11) The world stops the carrier: the burst runs into a wall,
            // the allowance is charged for exactly the distance walked, and
            // the burst receipt says blocked.
            MM2CarrierMoveButtons wall = new MM2CarrierMoveButtons();
            World ww = new World();
            // The wall sits 0.48 m to the right, short of the 0.75 m burst.
            ww.WallRight = 0.48f;
            Click(wall, ww, 1, hit);
            for (int i = 0; i < 200 && wall.Active; i++) Frame(wall, ww, 1f / 60f);
            // Both the world and the burst's own Delivered and Walked tallies show only the 0.48 m
            // covered, and the allowance is 3 − 0.48 = 2.52.
            Require(Near(ww.X, 0.48f) && Near(ww.Budget, 2.52f) && Near(wall.Delivered, 0.48f) &&
                    Near(wall.Walked, 0.48f), "partial burst stops at the wall, charged .48");
            Require(wall.Blocked == 1 && wall.Completed == 0 && wall.LastStop == "blocked", "blocked receipt");
            // At 0.0417 m per frame, eleven full steps reach 0.4583 and the twelfth covers only
            // 0.0217. The count must be ceil(11.52) = 12, with no request after the short step.
            Require(ww.Requests == Mathf.CeilToInt(0.48f / (2.5f / 60f)) &&
                    Frame(wall, ww, 1f / 60f) == 0f,
                "ends on the first short step, never re-pushes");

            // Pressing into a wall right at the carrier: the pushing bursts
            // are dropped, the opposite one walks away and the later one
            // walks back without pushing.
            MM2CarrierMoveButtons bounce = new MM2CarrierMoveButtons();
            World bw2 = new World();
            // The wall stands at the carrier's start, and the clicks are R, R, L, R.
            bw2.WallRight = 0f;
            Click(bounce, bw2, 1, hit);
            Click(bounce, bw2, 1, hit);
            Click(bounce, bw2, -1, hit);
            Click(bounce, bw2, 1, hit);
            // The first rightward step moves nothing, so exactly one request is made and nothing
            // is charged.
            Frame(bounce, bw2, 1f / 60f);
            Require(bw2.Requests == 1 && bw2.X == 0f && Near(bw2.Budget, 3f),
                "blocked step charged nothing");
            // Both leading right bursts are dropped as blocked. The left burst now walks and the
            // trailing right one stays queued, leaving two outstanding.
            Require(bounce.Blocked == 2 && bounce.Outstanding == 2 && bounce.MotionDirection == -1,
                "wall drops the pushing follower only");
            // Only the left and trailing right steps stay reserved: 2 × 0.75 = 1.5.
            Require(Near(bounce.ReservedDistance, 1.5f), "unused distance released from the reservation");
            int extraRequests = 0;
            for (int i = 0; i < 400 && bounce.Active; i++)
            {
                float xBefore = bw2.X;
                // Counts frames that asked to move right but did not move at all, which would mean
                // pushing into the wall.
                if (Frame(bounce, bw2, 1f / 60f) > 0f && bw2.X == xBefore) extraRequests++;
            }
            // The left burst walks to -0.75 and the later right burst walks back to 0 without
            // pushing.
            Require(Near(bw2.X, 0f, 1e-3f) && bounce.Completed == 2 && bounce.Blocked == 2 && extraRequests == 0,
                "L walks away, the later R walks back to the wall without pushing");
            Require(Near(3f - bw2.Budget, 1.5f, 1e-3f), "charged only the two delivered bursts");

            // Other direction works the same way, and a following opposite
            // step still walks when the wall only blocks the first ones.
            MM2CarrierMoveButtons east = new MM2CarrierMoveButtons();
            World ew = new World();
            // The wall is 0.3 m to the left, the clicks are L, L, R, and frames are 1/30 s.
            ew.WallLeft = -0.3f;
            Click(east, ew, -1, hit);
            Click(east, ew, -1, hit);
            Click(east, ew, 1, hit);
            int farM;
            Drain(east, ew, 1f / 30f, out farM);
            // The first left burst stops at -0.3 and is charged 0.3. The second is blocked at once
            // and charged nothing. The right burst walks 0.75 to 0.45, so 1.05 m is charged in
            // total.
            Require(Near(ew.X, 0.45f, 1e-3f) &&
                    east.Blocked == 2 && east.Completed == 1,
                "following opposite direction still walks");
            Require(Near(3f - ew.Budget, 1.05f, 1e-3f) && Near(east.Delivered, 1.05f, 1e-3f),
                "only delivered distance charged");

            // A burst whose last step is the obstruction still counts as
            // blocked, not completed; a later report with no pending step is
            // ignored.
            MM2CarrierMoveButtons edge = new MM2CarrierMoveButtons();
            World ge = new World();
            // With 0.1 s frames the steps are 0.25 m: 0.25, then 0.5, then a third step cut from
            // 0.75 to 0.7 by the wall.
            ge.WallRight = 0.7f;
            Click(edge, ge, 1, hit);
            Drain(edge, ge, 0.1f, out farM);
            Require(Near(ge.X, 0.7f) && edge.Completed == 0 && edge.Blocked == 1,
                "final-step obstruction counted as blocked");
            // A receipt that arrives with no step pending must not add another block.
            edge.ReportMovement(1f, 0f);
            Require(edge.Blocked == 1 && !edge.Active, "report with no pending step ignored");

            // Report sanity: a NaN request uses the issued step, only one
            // report per step counts, and a NaN delivery ends the burst as
            // blocked.
            MM2CarrierMoveButtons nan = new MM2CarrierMoveButtons();
            nan.Press(1, hit, 1, 1, 0);
            nan.Release(true, float.PositiveInfinity);
            // A 0.04 s tick issues a 0.1 m step.
            float first = nan.Tick(1f / 25f, null, 1, 1, 0, false);
            // A NaN request is replaced by the issued step, and the later zero-delivery report for
            // the same step is ignored, so the step counts as fully delivered.
            nan.ReportMovement(float.NaN, first);
            nan.ReportMovement(first, 0f);
            Require(nan.Walking && nan.Blocked == 0 && Near(nan.Delivered, first), "NaN request uses the issued step; one report per step");
            nan.Tick(1f / 25f, null, 1, 1, 0, false);
            // A NaN delivered distance ends the burst as blocked.
            nan.ReportMovement(0.1f, float.NaN);
            Require(!nan.Walking && nan.Blocked == 1, "NaN delivery treated as blocked");
            // A step that loses a sliver of float distance is still fully
            // delivered (tolerance).
            nan.Press(1, hit, 1, 1, 0);
            nan.Release(true, float.PositiveInfinity);
            first = nan.Tick(0.04f, null, 1, 1, 0, false);
            // Delivering 99.9% of the step stays within the tolerance, so the new burst keeps
            // walking and Blocked stays at 1 from the earlier NaN case.
            nan.ReportMovement(first, first * 0.999f);
            Require(nan.Walking && nan.Blocked == 1, "rounding-level shortfall is not an obstruction");

            // 12) Visual model: the face, every head column and the shaft stay
            // inside the button, and the tip points the walk direction.
            foreach (bool damaged in new[] { false, true })
            {
                // Checked for both walk directions, with and without the damaged look.
                foreach (int dir in new[] { -1, 1 })
                {
                    // The drawn face may be inset inside the button rect, but must stay within it.
                    Rect drawn = MM2CarrierMoveButtons.Face(face, damaged);
                    Require(Inside(drawn, face), "face inside button");
                    // Every head column and the shaft must sit inside the drawn face.
                    for (int headColumn = 0; headColumn < MM2CarrierMoveButtons.HeadColumns; headColumn++)
                        Require(Inside(MM2CarrierMoveButtons.HeadColumn(drawn, dir, headColumn), drawn),
                            "head column inside face");
                    Require(Inside(MM2CarrierMoveButtons.Shaft(drawn, dir), drawn), "shaft inside face");
                    Rect head = MM2CarrierMoveButtons.HeadColumn(drawn, dir, 0);
                    Rect stem = MM2CarrierMoveButtons.Shaft(drawn, dir);
                    // The first head column lies on the walking side of the shaft: left of it for
                    // -1 and right of it for +1.
                    Require(dir < 0 ? head.x < stem.x : head.x > stem.x,
                        "tip points the walk direction");
                }
            }
        }

        // The real layout machinery: ten desktop resolutions, roster sizes
        // 2/4/8, every active position, two body heights, with and without a
        // power badge, plain and widened footprints.  The arrows must be on
        // screen, beside the carrier, and clear of consoles, health tags,
        // the badge and the turn marker.
        private static void Placement(ref int checksRun, ref int edgeFallbacks)
        {
            // Tallies of the three accepted vertical placements: on the ground line, slightly
            // below it, and tucked under the feet.
            int grounded = 0;
            int dropped = 0;
            int tucked = 0;
            // Ten desktop resolutions. Each goes through the window and overlay scaling before any
            // placement.
            int[,] resolutions = new[,] { { 1280, 720 }, { 1440, 900 }, { 1512, 982 }, { 1920, 1080 }, { 2560, 1600 },
                                          { 2880, 1800 }, { 3024, 1964 }, { 3456, 2234 }, { 5120, 2880 }, { 6016, 3384 } };
            // Body height as a fraction of the playable height.
            float[] fractions = new[] { 0.085f, 0.11f };
            for (int r = 0; r < resolutions.GetLength(0); r++)
            {
                int dw = resolutions[r, 0];
                int dh = resolutions[r, 1];
                // The playable pixel rect is converted to logical HUD units at this scale, and the
                // overlay layout is computed from it.
                float scale = MM2CarrierOverlay.Scale(dw, dh);
                Rect full = MM2CarrierOverlay.ToLogical(MM2WindowLayout.PlayablePixels(dw, dh), dh, scale);
                MM2CarrierOverlay.Layout layout = MM2CarrierOverlay.Compute(full);
                // The button's own bounds at the real HUD size, never below the
                // minimum finger target.
                Rect bareSize = new Rect(0f, 0f, 22f, 26f);
                Rect bareHit = MM2CarrierMoveButtons.Hit(bareSize);
                // A hit rect of at least 30 by 34 logical units stays at least 22.5 by 25.5 pixels
                // once scaled, for any scale of 0.75 or more.
                Require(bareHit.width * scale >= 22.49f &&
                        bareHit.height * scale >= 25.49f,
                    dw + " hit area follows the HUD scale (never below .75)");
                // There are 14 active positions over the three rosters, each tried with 2
                // fractions, with and without the badge, and in plain and wide footprints: 112
                // placements per resolution, 1120 in all.
                foreach (int count in new[] { 2, 4, 8 })
                foreach (float fraction in fractions)
                for (int active = 0; active < count; active++)
                for (int damaged = 0; damaged < 2; damaged++)
                foreach (bool wide in new[] { false, true })
                {
                    // Sized for the largest roster of 8. Only the first count entries are used.
                    Rect[] boxes = new Rect[8];
                    Rect[] bodies = new Rect[8];
                    bool[] alive = new bool[8];
                    float bodyHeight = full.height * fraction;
                    // The body is 0.64 times as wide as it is tall.
                    float bodyWidth = bodyHeight * 0.64f;
                    for (int u = 0; u < count; u++)
                    {
                        // Screen positions: a wide spread, plus a closer pair
                        // for the two-unit roster.
                        float position = count == 2
                            ? (u == 0 ? 0.06f : 0.94f)
                            : 0.05f + 0.9f * u / (count - 1);
                        // For the two-unit roster, when the second unit is active and damaged, the
                        // units move close together at 0.30 and 0.58. The nearest-slot check
                        // further down relies on this setup.
                        if (count == 2 && active == 1 && damaged == 1)
                            position = u == 0 ? 0.30f : 0.58f;
                        // (u × 7) mod 3 cycles through 0, 1 and 2, so the units stand at 50%, 56%
                        // and 62% of the height in turn.
                        float y = 0.50f + 0.12f * ((u * 7) % 3) / 2f;
                        // Subtracting 0.32 × height, half the body width, centres each body on its
                        // position.
                        bodies[u] = new Rect(full.x + full.width * position - bodyHeight * 0.32f, full.y + full.height * y,
                            bodyWidth, bodyHeight);
                        boxes[u] = MM2CarrierOverlay.HealthTag(bodies[u], MM2CarrierOverlay.TagWidth(count), layout, out _);
                        alive[u] = true;
                    }
                    // Health tags are separated before anything is placed against them.
                    MM2CarrierOverlay.Separate(boxes, alive, count, layout);
                    // Owners in the first half of the roster pass +1 to the power badge and the
                    // rest pass -1.
                    bool ownerHigh = active < count / 2;
                    // A badge exists only in damaged runs. Otherwise it is the default empty rect.
                    Rect badge = damaged == 0 ? default : MM2CarrierOverlay.PowerBadge(boxes[active], layout, ownerHigh ? 1 : -1);
                    Rect marker = MM2ActiveTurnMarker.Place(bodies[active], boxes, alive, count, badge, damaged == 1, layout);
                    Rect body = bodies[active];
                    // The wide footprint adds 15% of the body width on each side.
                    Rect footprint = wide ? new Rect(body.x - body.width * 0.15f, body.y, body.width * 1.3f, body.height) : body;

                    Rect leftArrow, rightArrow;
                    // The wide case uses the overload that takes a separate footprint. The other
                    // uses the body alone.
                    bool placed = wide ? MM2CarrierMoveButtons.Place(body, footprint, layout, boxes, alive, count, badge, damaged == 1, marker,
                        true, out leftArrow, out rightArrow) : MM2CarrierMoveButtons.Place(body, layout, boxes, alive, count,
                        badge, damaged == 1, marker, true, out leftArrow, out rightArrow);
                    checksRun++;
                    string at = dw + "x" + dh + " units=" + count + " active=" + active + " h=" + fraction + " wide=" + wide;
                    foreach (Rect arrow in new[] { leftArrow, rightArrow })
                    {
                        // Neither arrow's centre may be above three quarters of the way down the
                        // body, unless the arrow bottom is within about 10 px of the playable
                        // bottom.
                        Require(arrow.center.y >= body.yMin + body.height * 0.75f ||
                            arrow.yMax >= full.yMax - 8f - 2.01f, at + " never at mid-body");
                    }
                    foreach (Rect arrow in new[] { leftArrow, rightArrow })
                    {
                        Rect hit = MM2CarrierMoveButtons.Hit(arrow);
                        // Arrows keep the compact 22 by 26 size and stay fully on screen, even in
                        // an edge fallback.
                        Require(Inside(arrow, full) && arrow.width == 22f &&
                            arrow.height == 26f, at + " arrow on-screen");
                        Require(!hit.Contains(body.center) && !hit.Overlaps(body), at + " hit never covers the active body");
                        if (placed)
                        {
                            Require(!hit.Overlaps(footprint), at + " hit clear of the visual footprint");
                            // Sink is how far the arrow bottom sits below the body bottom. Zero
                            // means on the ground line, up to MaxGroundDrop means slightly under
                            // the feet, and an arrow top 7 units below the body bottom means
                            // tucked.
                            float sink = arrow.yMax - body.yMax;
                            bool onLine = Mathf.Abs(sink) <= 1e-3f;
                            bool underFeet = sink > 1e-3f && sink <= MM2CarrierMoveButtons.MaxGroundDrop + 1e-3f;
                            bool tuckedBelow = Mathf.Abs(arrow.y - (body.yMax + 7f)) <= 1e-3f;
                            Require(onLine || underFeet || tuckedBelow,
                                at + " stands on the ground line, slightly below it, or tucked under the feet: sink=" + sink);
                            if (onLine) grounded++;
                            else if (underFeet) dropped++;
                            else tucked++;
                            // Arrows on the ground line must match the y that GroundY reports.
                            if (onLine) Require(Near(arrow.y, MM2CarrierMoveButtons.GroundY(body), 1e-3f), at + " GroundY matches");
                            // The hit area must stay on screen, off every console, and must not
                            // have its centre on a point the layout claims for itself.
                            Require(Inside(hit, full) && !layout.OverlapsConsole(hit) && !layout.Owns(hit.center),
                                at + " clear of consoles and wind");
                            for (int u = 0; u < count; u++)
                                Require(!hit.Overlaps(boxes[u]), at + " clear of HP tags");
                            Require(damaged == 0 || !hit.Overlaps(badge), at + " clear of power badge");
                            Require(!hit.Overlaps(marker), at + " clear of turn marker");
                        }
                    }
                    // Placements that fail are counted as edge fallbacks. They still passed the
                    // on-screen and body-clearance checks above.
                    if (!placed)
                    {
                        edgeFallbacks++;
                    }
                    else
                    {
                        Rect leftHit = MM2CarrierMoveButtons.Hit(leftArrow);
                        Require(!leftHit.Overlaps(MM2CarrierMoveButtons.Hit(rightArrow)), at + " arrows distinct");
                        Require(leftArrow.center.x < body.center.x && rightArrow.center.x > body.center.x,
                            at + " left/right of the carrier");
                        // Only an arrow at foot level must sit fully outside the footprint
                        // horizontally. Tucked arrows may lie under it.
                        if (leftArrow.yMax <= body.yMax + MM2CarrierMoveButtons.MaxGroundDrop + 1e-3f)
                            Require(leftArrow.xMax <= footprint.xMin, at + " left beside the feet");
                        if (rightArrow.yMax <= body.yMax + MM2CarrierMoveButtons.MaxGroundDrop + 1e-3f)
                            Require(rightArrow.xMin >= footprint.xMax, at + " right beside the feet");
                        // The close-pair setup from above leaves room on both sides.
                        if (count == 2 && active == 1 && damaged == 1)
                        {
                            // With room on both sides, both arrows take the
                            // nearest slot on the ground line.
                            Require(Near(leftArrow.yMax, body.yMax, 1e-3f) && Near(rightArrow.yMax, body.yMax, 1e-3f), at + " both on the ground line");
                            Require(Near(leftArrow.xMax, footprint.xMin - MM2CarrierMoveButtons.Gap, 1e-3f) && Near(rightArrow.xMin, footprint.xMax + MM2CarrierMoveButtons.Gap, 1e-3f),
                                at + " nearest ground slot");
                        }
                        // Runs the pointer-ownership checks for this placement.
                        Ownership(layout, body, leftArrow, rightArrow, at);
                    }
                }
            }
            // Fewer than a quarter of the placements may fall back, and the next check needs at
            // least 90% of the placed arrows on the ground line.
            Require(edgeFallbacks * 4 < checksRun, "edge fallbacks are rare: " + edgeFallbacks + "/" + checksRun);
            // When there is room the arrow is on the ground line.
            Require(grounded * 10 >= (grounded + dropped + tucked) * 9,
                "ground line is the norm: grounded=" + grounded + " dropped=" + dropped + " tucked=" + tucked);
            groundStats = "grounded=" + grounded + " belowFeet=" + dropped + " tucked=" + tucked;
        }

        // Pressing an arrow never starts an aiming pull, dragging off it
        // never arms or fires, and the wide-area pullback on the body still
        // works.
        private static void Ownership(MM2CarrierOverlay.Layout l, Rect body, Rect left, Rect right, string at)
        {
            // Each arrow's padded hit rect is the area the aim gesture must give up.
            Rect hl = MM2CarrierMoveButtons.Hit(left);
            Rect hr = MM2CarrierMoveButtons.Hit(right);
            Rect world = l.World;
            // Points the layout owns plus both hit rects count as not aimable.
            Func<Vector2, bool> owns = p => l.Owns(p) || hl.Contains(p) || hr.Contains(p);
            // Aim frame anchored at the body centre, sized by the body height and bounded by the
            // layout's world rect.
            Moonmail2.Original.DragAimFrame frame = new Moonmail2.Original.DragAimFrame
            {
                AnchorAvailable = true, Anchor = body.center, BodyPixels = body.height, Facing = 1,
                Context = 1, StartAngle = 45f, StartPower = 80f, Window = world,
            };
            foreach (Rect r in new[] { hl, hr })
            {
                MM2PullGesture g = new MM2PullGesture();
                // Sends one pointer edge to a fresh gesture. The fourth argument tells it whether
                // the point is free to start aiming, false on either arrow.
                Func<Moonmail2.Original.DragPointerEdge, Vector2, Moonmail2.Original.DragAimStep> act = (kind, p) => g.Apply(
                    -1,
                    new Moonmail2.Original.DragPointerEvent { Edge = kind, Position = p },
                    frame,
                    world.Contains(p) && !owns(p),
                    1, 1, 1, 1440, 900);
                // A press on an arrow must be rejected and leave nothing held.
                Require(act(Moonmail2.Original.DragPointerEdge.LeftDown, r.center) == Moonmail2.Original.DragAimStep.Rejected && !g.Held,
                    at + " arrow press never acquires a pull");
                // Dragging off the button and further out: never captured.
                Vector2 away = new Vector2(body.center.x - body.height * 3f, body.center.y + body.height);
                // The drag target is three body heights left of the body and one below it. Moving
                // there after the refused press must neither begin, hold nor arm a pull.
                Require(act(Moonmail2.Original.DragPointerEdge.Move, away) != Moonmail2.Original.DragAimStep.Began && !g.Held && !g.Armed,
                    at + " dragging off an arrow never arms");
                // Releasing out there produces no step and no shot.
                Require(act(Moonmail2.Original.DragPointerEdge.LeftUp, away) == Moonmail2.Original.DragAimStep.None && g.Fires == 0,
                    at + " release after arrow drag never fires");
                // The wide-area pullback over the body still works.
                Require(act(Moonmail2.Original.DragPointerEdge.LeftDown, body.center) == Moonmail2.Original.DragAimStep.Began && g.Held,
                    at + " wide-area pullback on the body preserved");
                // The same gesture then pressed on the body, which must still begin a pull. It is
                // cancelled before the loop moves to the next arrow.
                g.Cancel("check");
            }
        }
    }
}
