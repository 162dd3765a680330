using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// One-tap walking controls for the selected labeled carrier. Each release creates
    /// a finite burst, repeat queues bounded bursts, and only one burst streams within
    /// the frame-rate-independent move budget. Presentation and hit geometry are
    /// deliberately separate from movement rules so both can be tested headlessly.
    /// </summary>
    public sealed class MM2CarrierMoveButtons
    {
        public const float Width = 22f;
        public const float Height = 26f;
        public const float Gap = 7f;

        /// <summary>Pointer hit area around a button, larger on touch devices.</summary>
        public static Rect Hit(Rect button) { return Grow(button, MM2TouchProfile.Active ? 12f : 4f); }

        public enum State { Idle, Held, Finishing }
        // Outward offsets and downward drops tried in turn during placement.
        static readonly float[] Lanes = { 0f, 6f, 14f, 24f };
        static readonly float[] Drops = { 0f, 3f, 6f };

        public const float Lip = 3f;
        public const float PressDepth = 2f;
        public const float Radius = 5f;
        public const float Clearance = 2f;
        public const float HitPad = 4f;
        public const float CaptureSlack = 4f;
        public const float WalkSpeed = 2.5f;
        public const float TapStep = 0.75f;
        public const float TapSeconds = 0.3f;
        const float Epsilon = 0.00001f;
        public const float MaxDelta = 0.1f;
        public const int MaxBursts = 4;
        public const float MinBurst = 0.01f;
        public const float ObstructionTolerance = 0.0005f;

        public const string StopReleased = "released";
        public const string StopTap = "tap";
        public const string StopLeft = "left-button";
        public const string StopOutside = "released-outside";
        public const string StopContext = "turn-change";
        public const string StopFull = "queue-full";
        public const string StopAllowance = "no-allowance";
        public const string StopBlocked = "blocked";

        bool held, burst, reportPending, chunkEnded;
        int pressDirection, burstDirection, chunkDirection;
        int head, queued, match = -1, turn = -1, unit = -1;
        float remaining, chunk;
        readonly int[] dirs = new int[MaxBursts];
        readonly float[] dists = new float[MaxBursts];

        /// <summary>
        /// Held while the pointer is down, Finishing while bursts still walk after
        /// release, otherwise Idle.
        /// </summary>
        public State Phase { get { return held ? State.Held : Walking ? State.Finishing : State.Idle; } }
        public bool Active { get { return held || Walking; } }
        public bool Held { get { return held; } }
        public bool Walking { get { return burst || queued > 0; } }
        public int Direction { get { return held ? pressDirection : MotionDirection; } }
        public int MotionDirection { get { return burst ? burstDirection : queued > 0 ? dirs[head] : 0; } }
        public bool Inside { get; private set; }
        /// <summary>Pointer-owned area. Stored at press so release cannot drift.</summary>
        public Rect Captured { get; private set; }
        public float Walked { get; private set; }
        public float Remaining { get { return burst ? remaining : 0f; } }
        /// <summary>Number of accepted bursts that have not started yet.</summary>
        public int Queued { get { return queued; } }
        /// <summary>The running burst plus the queued ones; bounded at MaxBursts.</summary>
        public int Outstanding { get { return (burst ? 1 : 0) + queued; } }
        /// <summary>Distance still to walk in the running burst and all queued bursts.</summary>
        public float ReservedDistance
        {
            get
            {
                float total = burst ? remaining : 0f;
                for (int i = 0; i < queued; i++) total += dists[(head + i) % MaxBursts];
                return total;
            }
        }
        public int Presses { get; private set; }
        public int Clicks { get; private set; }
        public int Completed { get; private set; }
        public int Blocked { get; private set; }
        public int Rejected { get; private set; }
        public int Cancels { get; private set; }
        public float Delivered { get; private set; }
        public string LastStop { get; private set; }

        /// <summary>Rejects a zero direction, or a second press while one is held.</summary>
        public bool Press(int direction, Rect captured, int matchId, int turnNumber, int activeUnit)
        {
            if (direction == 0 || held) return false;
            // The pointer that released may still start the next burst; other-context
            // motion does not apply to the selected carrier.
            if (Walking && (matchId != match || turnNumber != turn || activeUnit != unit))
                CancelAll(StopContext);
            pressDirection = direction > 0 ? 1 : -1;
            Captured = captured;
            Inside = true;
            held = true;
            match = matchId;
            turn = turnNumber;
            unit = activeUnit;
            Presses++;
            LastStop = null;
            return true;
        }

        /// <summary>Whether a point lies in the captured area grown by CaptureSlack.</summary>
        public bool InCapture(Vector2 logical)
        {
            Rect r = Captured;
            return logical.x >= r.xMin - CaptureSlack && logical.x <= r.xMax + CaptureSlack
                && logical.y >= r.yMin - CaptureSlack && logical.y <= r.yMax + CaptureSlack;
        }

        /// <summary>
        /// Direction a press at this point starts. While walking, a press inside the
        /// captured area but outside the footprint repeats the last direction.
        /// </summary>
        public int PressDirection(Vector2 logical, Rect leftHit, Rect rightHit, Rect footprint,
            out Rect capture)
        {
            capture = default(Rect);
            if (held) return 0;
            // Left is tested first, so where the two hit areas overlap, the press goes left.
            if (leftHit.Contains(logical)) { capture = leftHit; return -1; }
            if (rightHit.Contains(logical)) { capture = rightHit; return 1; }
            if (Walking && InCapture(logical) && !footprint.Contains(logical))
            {
                capture = Captured;
                // pressDirection survives release, so this repeats the most recent press.
                return pressDirection;
            }
            return 0;
        }

        public bool OwnsPress(Vector2 logical, Rect leftHit, Rect rightHit,
            Rect footprint, bool shown)
        {
            // While held, ownership follows the captured area, not the buttons, so small drags
            // stay with this control.
            if (held) return InCapture(logical);
            if (!shown) return false;
            Rect capture;
            return PressDirection(logical, leftHit, rightHit, footprint, out capture) != 0;
        }

        /// <summary>Pointer movement owns the hover state only while the button is down.</summary>
        public void Track(bool inside)
        {
            if (!held) return;
            Inside = inside;
            // Leaving the capture drops the press immediately; a later release then does nothing.
            if (!inside) DropPress(StopLeft);
        }

        /// <summary>Inside release schedules a bounded chunk; outside release only drops it.</summary>
        public void Release(bool inside, float availableDistance = float.PositiveInfinity)
        {
            if (!held) return;
            // An outside release never queues a burst.
            if (!inside) { DropPress(StopOutside); return; }
            held = false;
            Inside = false;
            // Counted as a rejection, not a cancel; bursts already accepted keep going.
            if (Outstanding >= MaxBursts)
            {
                Rejected++;
                LastStop = StopFull;
                return;
            }
            // Reservation is deliberately about the admitted amount, not its progress.
            float admitted = float.IsNaN(availableDistance) ? 0f : Mathf.Max(0f, availableDistance);
            // The new burst takes what is left of the allowance after every outstanding burst,
            // capped at TapStep. With 2.0 allowed and two bursts of 0.75 reserved, it gets
            // min(0.75, 2.0 - 1.5) = 0.5. If under MinBurst, the release is rejected.
            float chunk = Mathf.Min(TapStep, admitted - ReservedDistance);
            if (chunk < MinBurst)
            {
                Rejected++;
                LastStop = StopAllowance;
                return;
            }
            // Ring buffer. The Outstanding check above keeps queued below MaxBursts, so this slot
            // never overwrites an unstarted burst.
            int slot = (head + queued) % MaxBursts;
            dirs[slot] = pressDirection;
            dists[slot] = chunk;
            queued++;
            Clicks++;
            LastStop = StopReleased;
        }

        /// <summary>
        /// Reconciles queued and interrupted travel with the current remaining-move total.
        /// Queued bursts shrink LIFO before the already-committed burst does.
        /// </summary>
        public void Limit(float availableDistance)
        {
            // NaN and negative allowances count as zero, so everything reserved becomes excess.
            float excess = ReservedDistance - (float.IsNaN(availableDistance) ? 0f : Mathf.Max(0f, availableDistance));
            while (excess > Epsilon && queued > 0)
            {
                // Cuts the newest queued burst first. With bursts of 0.75 and 0.75 and 1.0
                // allowed, the excess of 0.5 leaves the newer one at 0.25.
                int last = (head + queued - 1) % MaxBursts;
                float cut = Mathf.Min(excess, dists[last]);
                dists[last] -= cut;
                excess -= cut;
                // A burst cut below MinBurst is dropped whole. Its leftover also counts against
                // the excess, which may then go negative and end the loop.
                if (dists[last] < MinBurst)
                {
                    excess -= dists[last];
                    queued--;
                }
            }
            // The running burst is trimmed only after every queued burst is gone.
            if (excess > Epsilon && burst)
            {
                remaining = Mathf.Max(0f, remaining - excess);
                if (remaining <= Epsilon) { burst = false; remaining = 0f; }
            }
        }

        public void Cancel(string reason) { if (Active) CancelAll(reason); }

        /// <summary>
        /// Streams at most WalkSpeed x elapsed seconds through the committed burst.
        /// A throttled frame cannot jump multiple tiles.
        /// </summary>
        public float Tick(float deltaTime, string blocker, int matchId, int turnNumber,
            int activeUnit, bool keyboardWalking)
        {
            if (!Active) return 0f;
            // Blocker and context checks run before the frame-time guard, so a zero or paused
            // frame still cancels stale motion.
            if (blocker != null) { CancelAll(blocker); return 0f; }
            if (matchId != match || turnNumber != turn || activeUnit != unit)
            { CancelAll(StopContext); return 0f; }
            // A chunk that was never reported is forgotten here and cannot be reconciled later.
            reportPending = false;
            // NaN or infinite frame time moves nothing. Otherwise it is clamped to MaxDelta, so
            // one frame moves at most 2.5 x 0.1 = 0.25, and a 0.75 tap needs at least three frames
            // (TapSeconds).
            float dt = float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)
                ? 0f
                : Mathf.Clamp(deltaTime, 0f, MaxDelta);
            // Keyboard walking pauses bursts without cancelling them; they resume once it stops.
            if (keyboardWalking || dt <= 0f) return 0f;
            if (!burst)
            {
                if (queued == 0) return 0f;
                // A queued burst starts only on a frame that can actually move, and Walked
                // restarts for each burst.
                burstDirection = dirs[head];
                remaining = dists[head];
                head = (head + 1) % MaxBursts;
                queued--;
                burst = true;
                Walked = 0f;
            }
            float amount = Mathf.Min(WalkSpeed * dt, remaining);
            remaining -= amount;
            Walked += amount;
            // The chunk is reconciled by ReportMovement; a shortfall rolls the
            // counters back so they match actual carrier motion.
            chunk = amount;
            chunkDirection = burstDirection;
            reportPending = true;
            chunkEnded = false;
            float signed = burstDirection * amount;
            // Completion is counted before delivery is known. ReportMovement undoes it if this
            // final chunk falls short.
            if (remaining <= Epsilon) { burst = false; remaining = 0f; chunkEnded = true; Completed++; LastStop = StopTap; }
            return signed;
        }

        /// <summary>
        /// Reconciles the last nonzero chunk with delivered motion. A blocked chunk ends
        /// the burst and drops queued bursts in the same direction.
        /// </summary>
        public void ReportMovement(float requestedDistance, float deliveredDistance)
        {
            if (!reportPending) return;
            reportPending = false;
            // An unusable requested value falls back to the chunk handed out by Tick. Delivered
            // can never exceed requested.
            float requested = float.IsNaN(requestedDistance) || float.IsInfinity(requestedDistance) ? chunk : Mathf.Abs(requestedDistance);
            float delivered = float.IsNaN(deliveredDistance) || float.IsInfinity(deliveredDistance) ? 0f : Mathf.Clamp(Mathf.Abs(deliveredDistance), 0f, requested);
            Delivered += delivered;
            float missing = requested - delivered;
            // The shortfall tolerance scales with the chunk. For a 0.25 request, up to max(0.0005,
            // 0.0025) = 0.0025 may go missing without counting as blocked.
            if (missing <= Mathf.Max(ObstructionTolerance, requested * MinBurst)) return;
            Walked = Mathf.Max(0f, Walked - missing);
            // If the chunk had already finished its burst, only the completion count is rolled
            // back. Otherwise the running burst stops here.
            if (chunkEnded) Completed--;
            else { burst = false; remaining = 0f; }
            Blocked++;
            LastStop = StopBlocked;
            // Only queued bursts at the head in the blocked direction are dropped, each counted as
            // blocked. The first opposite-direction burst stops the drop.
            while (queued > 0 && dirs[head] == chunkDirection) { head = (head + 1) % MaxBursts; queued--; Blocked++; }
        }

        /// <summary>
        /// Only the press is dropped. Queued and running bursts keep walking.
        /// </summary>
        void DropPress(string reason)
        {
            held = false;
            Inside = false;
            LastStop = reason;
            Cancels++;
        }

        /// <summary>
        /// Resetting head with queued keeps the ring starting at slot zero. This also discards any
        /// unreported chunk.
        /// </summary>
        void CancelAll(string reason)
        {
            held = false;
            Inside = false;
            burst = false;
            remaining = 0f;
            queued = 0;
            head = 0;
            reportPending = false;
            LastStop = reason;
            Cancels++;
        }

        // -- placement and geometry, UnityEngine + Mathf only ----------------------

        public static bool Place(Rect body, in MM2CarrierOverlay.Layout l,
            Rect[] tags, bool[] used, int count, Rect badge, bool badgeShown,
            Rect marker, bool markerShown, out Rect left, out Rect right)
        {
            return Place(body, body, in l, tags, used, count, badge, badgeShown,
                marker, markerShown, out left, out right);
        }

        /// <summary>
        /// Places both buttons beside the union of body and footprint; returns
        /// whether both found a clear spot.
        /// </summary>
        public static bool Place(Rect body, Rect footprint, in MM2CarrierOverlay.Layout l,
            Rect[] tags, bool[] used, int count, Rect badge, bool badgeShown,
            Rect marker, bool markerShown, out Rect left, out Rect right)
        {
            Rect keep = Union(body, footprint);
            // Both buttons stand on the body's ground; the right one must also clear the left.
            bool leftFits = PlaceSide(-1, body.yMax, keep, in l, tags, used, count,
                badge, badgeShown, marker, markerShown, new Rect(), false, out left);
            bool rightFits = PlaceSide(1, body.yMax, keep, in l, tags, used, count,
                badge, badgeShown, marker, markerShown, left, true, out right);
            return leftFits && rightFits;
        }

        /// <summary>Top of a button standing on the body's ground.</summary>
        public static float GroundY(Rect body) { return body.yMax - Height; }

        /// <summary>
        /// Tries each drop and lane beside the body, then a spot above it. If none is
        /// clear, leaves a clamped default position and returns false.
        /// </summary>
        static bool PlaceSide(int side, float ground, Rect keep, in MM2CarrierOverlay.Layout l,
            Rect[] tags, bool[] used, int count, Rect badge, bool badgeShown,
            Rect marker, bool markerShown, Rect other, bool otherUsed, out Rect r)
        {
            // The button's bottom edge sits on ground, the body's yMax.
            float buttonY = ground - Height;
            float baseX = side < 0 ? keep.xMin - Gap - Width : keep.xMax + Gap;
            r = new Rect(baseX, buttonY, Width, Height);
            // Every lane is tried at one drop before the next drop, so staying level with the body
            // wins over staying close.
            for (int dI = 0; dI < Drops.Length; dI++)
            {
                for (int lI = 0; lI < Lanes.Length; lI++)
                {
                    // Lanes push outward: left of the body for side -1, right of it for side 1.
                    r.x = baseX + side * Lanes[lI];
                    r.y = buttonY + Drops[dI];
                    if (Clear(r, keep, in l, tags, used, count, badge, badgeShown,
                        marker, markerShown, other, otherUsed)) return true;
                }
            }
            // Then the spot above the body, else the clamped default.
            r.x = side < 0 ? keep.center.x - Width - 1f : keep.center.x + 1f;
            r.y = keep.yMax + 7f;
            if (Clear(r, keep, in l, tags, used, count, badge, badgeShown,
                marker, markerShown, other, otherUsed)) return true;
            Rect w = l.World;
            // The Max keeps the clamp's upper bound from falling below its lower bound when the
            // world is narrower than the margins plus a button.
            r.x = Mathf.Clamp(baseX, w.xMin + 8f, Mathf.Max(w.xMin + 8f, w.xMax - 8f - Width));
            // The extra 2 matches the bottom margin that Clear requires.
            r.y = Mathf.Clamp(buttonY, w.yMin + 8f, Mathf.Max(w.yMin + 8f, w.yMax - 8f - Height - 2f));
            return false;
        }

        static Rect Union(Rect a, Rect b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        /// <summary>Candidate fits the world and keeps clear of the console, body,
        /// tags, badge, marker and the sibling button.</summary>
        public static bool Clear(Rect r, Rect body, in MM2CarrierOverlay.Layout l,
            Rect[] tags, bool[] used, int count, Rect badge, bool badgeShown,
            Rect marker, bool markerShown, Rect other, bool otherUsed)
        {
            Rect w = l.World;
            Rect hit = Hit(r);
            const float edge = 8f;
            if (r.xMin < w.xMin + edge || r.xMax > w.xMax - edge ||
                r.yMin < w.yMin + edge || r.yMax + 2f > w.yMax - edge) return false;
            // On touch, Hit grows by 12, more than the 8-unit edge, so the enlarged hit area must
            // also stay within the world.
            if (!w.Contains(hit.min) || !w.Contains(hit.max)) return false;
            // Neighbours are compared against the hit area, not the visual, with a further 2-unit
            // gap from Near.
            if (l.OverlapsConsole(Grow(hit, 2f)) || Near(hit, body)) return false;
            if (tags != null)
                for (int i = 0; i < count && i < tags.Length; i++)
                    if (used[i] && Near(hit, tags[i])) return false;
            if (badgeShown && Near(hit, badge)) return false;
            if (markerShown && Near(hit, marker)) return false;
            return !otherUsed || !Near(hit, Hit(other));
        }

        public static Rect Grow(Rect r, float by)
        {
            return new Rect(r.x - by, r.y - by, r.width + 2f * by, r.height + 2f * by);
        }

        static bool Near(Rect a, Rect b) { return a.Overlaps(Grow(b, 2.0f)); }

        public const float MaxGroundDrop = 6f;

        // -- presentation ----------------------------------------------------------

        public const int HeadColumns = 9;
        public const float HeadHalf = 7f;
        public const float ShaftLength = 5f;
        public const float ShaftHalf = 2f;

        /// <summary>Visual shortened by Lip and shifted down by PressDepth while pressed.</summary>
        public static Rect Face(Rect button, bool pressed)
        {
            // These offsets are PressDepth (2) and Lip (3).
            return new Rect(button.x, button.y + (pressed ? PressDepth : 0f), button.width, button.height - Lip);
        }

        public static Rect HeadColumn(Rect face, int direction, int column)
        {
            const float span = 14f;
            float left = face.center.x - span * 0.5f;
            float centreY = face.center.y;
            // Columns grow toward the base of the arrowhead. Column 0 is max(1, 7/9) = 1 high, and
            // column 8 is 7 high (HeadHalf), spread both ways from the centre.
            float height = Mathf.Max(1f, HeadHalf * (column + 1f) / HeadColumns);
            // For left the tip column sits at the left edge of the 14-wide span; for right it sits
            // at the right edge.
            return new Rect(direction < 0 ? left + column : left + span - column - 1f,
                centreY - height, 1f, height * 2f);
        }

        public static Rect Shaft(Rect face, int direction)
        {
            const float span = 14f;
            float left = face.center.x - span * 0.5f;
            // The shaft sits at the edge opposite the tip. The extra 0.5 overlaps the head so no
            // gap shows.
            return new Rect(direction < 0 ? left + span - ShaftLength - 0.5f : left,
                face.center.y - ShaftHalf, ShaftLength + 0.5f, ShaftHalf * 2f);
        }
    }
}
