using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2.Original
{
    public enum DragPointerEdge { Move = 0, LeftDown = 1, LeftUp = 2, RightDown = 3 }

    public enum DragAimOutcome { None = 0, Fire = 1, Cancel = 2 }

    /// <summary>A single pointer transition at a position.</summary>
    public struct DragPointerEvent
    {
        public DragPointerEdge Edge;
        public Vector2 Position;
        public bool Reconciled;
        public override string ToString() { return Edge + "@" + Position + (Reconciled ? "(reconciled)" : ""); }
    }

    /// <summary>Ordered app-entry transitions, not mutable hardware snapshots.</summary>
    public sealed class DragPointerTimeline
    {
        public const int Capacity = 256;
        readonly List<DragPointerEvent> pending = new List<DragPointerEvent>();
        bool synced;
        bool left;
        bool right;
        Vector2 position;

        public bool Overflowed { get; private set; }
        public int Count { get { return pending.Count; } }
        public bool Left { get { return left; } }
        public bool Right { get { return right; } }
        public Vector2 Position { get { return position; } }

        public void Sync(Vector2 at, bool leftDown, bool rightDown)
        {
            // A non-finite position keeps the previous one, but the button states still update.
            position = Finite(at) ? at : position; left = leftDown; right = rightDown; synced = true;
        }

        public void Clear()
        {
            pending.Clear();
            Overflowed = false;
        }

        public void Observe(Vector2 at, bool leftDown, bool rightDown, bool reconciled = false)
        {
            if (!Finite(at)) at = position;
            // Syncing with buttons up makes a button already held at first sight emit a down edge.
            if (!synced) Sync(at, false, false);
            // Order matters: the move is queued first so a release is handled at its own position,
            // and a right press precedes a left edge from the same observation. Right releases are
            // never queued.
            if (at != position) Add(DragPointerEdge.Move, at, reconciled);
            position = at;
            if (rightDown && !right) Add(DragPointerEdge.RightDown, at, reconciled);
            right = rightDown;
            if (leftDown != left) Add(leftDown ? DragPointerEdge.LeftDown : DragPointerEdge.LeftUp, at, reconciled);
            left = leftDown;
        }

        public bool TryTake(out DragPointerEvent next)
        {
            if (pending.Count == 0) { next = default(DragPointerEvent); return false; }
            // RemoveAt(0) shifts the list. Capacity keeps that bounded.
            next = pending[0]; pending.RemoveAt(0); return true;
        }

        void Add(DragPointerEdge edge, Vector2 at, bool reconciled)
        {
            var e = new DragPointerEvent { Edge = edge, Position = at, Reconciled = reconciled };
            // Once the queue has overflowed, further transitions are dropped until Clear.
            if (Overflowed) return;
            // A full queue is emptied rather than replayed partially, and it stays overflowed
            // until Clear.
            if (pending.Count >= Capacity) { pending.Clear(); Overflowed = true; return; }
            pending.Add(e);
        }

        static bool Finite(Vector2 v) { return !(float.IsNaN(v.x) || float.IsInfinity(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.y)); }
    }

    public struct DragAimFrame
    {
        public bool AnchorAvailable;
        public Vector2 Anchor;
        public float BodyPixels;
        public int Facing;
        public long Context;
        public float StartAngle, StartPower;
        public Rect Window;
        public string HoldCancel;
    }

    public enum DragAimStep { None, Began, Rejected, Tracked, Fired, Cancelled }

    public sealed class DragAimSession
    {
        public readonly DragAimGesture Gesture = new DragAimGesture();

        /// <summary>Cancels a held pull when the frame carries a hold-cancel reason or the anchor is lost.</summary>
        public bool CancelIfInvalid(DragAimFrame frame)
        {
            if (!Gesture.Held) return false;
            // An explicit hold-cancel reason takes precedence over the anchor reason.
            string reason = frame.HoldCancel ?? (frame.AnchorAvailable ? null : "anchor");
            return reason != null && Gesture.Cancel(reason) == DragAimOutcome.Cancel;
        }

        public DragAimStep Apply(DragPointerEvent e, DragAimFrame frame, Func<Vector2, bool> allowsPressAt)
        {
            if (!Gesture.Held)
            {
                // Only a left press can start a gesture. Other edges while idle are ignored.
                if (e.Edge != DragPointerEdge.LeftDown) return DragAimStep.None;
                // Presses outside the window, on blocked targets or away from the anchor are rejected.
                if (frame.HoldCancel != null || !frame.Window.Contains(e.Position) ||
                    (allowsPressAt != null && !allowsPressAt(e.Position)) ||
                    !frame.AnchorAvailable || !DragAim.CanGrab(frame.Anchor, e.Position, frame.BodyPixels))
                    return DragAimStep.Rejected;
                // Both flags are passed true because the frame checks above already covered them.
                if (!Gesture.TryBegin(true, true, frame.Context, frame.StartAngle, frame.StartPower))
                    return DragAimStep.Rejected;
                // The first Track records the press position, so the pull starts at zero.
                Gesture.Track(frame.Anchor, e.Position, frame.Facing, frame.BodyPixels);
                return DragAimStep.Began;
            }
            // Cancellation checks run before any edge is handled, so a release in the same frame
            // cannot fire.
            if (frame.HoldCancel != null) { Gesture.Cancel(frame.HoldCancel); return DragAimStep.Cancelled; }
            if (e.Edge == DragPointerEdge.RightDown) { Gesture.Cancel("right-click"); return DragAimStep.Cancelled; }
            // The owning carrier can invalidate between messages without releasing. Otherwise the pull
            // keeps tracking a body that no longer exists and release could fire from a detached frame.
            if (!frame.AnchorAvailable) { Gesture.Cancel("anchor"); return DragAimStep.Cancelled; }
            // A repeated left press while held is ignored.
            if (e.Edge == DragPointerEdge.LeftDown) return DragAimStep.None;
            // Track moves and the release position before deciding the outcome.
            Gesture.Track(frame.Anchor, e.Position, frame.Facing, frame.BodyPixels);
            if (e.Edge == DragPointerEdge.Move) return DragAimStep.Tracked;
            // A pointer that left the window can report release after we can no longer observe it.
            // Do not quietly fire from the last inside boundary.
            if (e.Reconciled) { Gesture.Cancel("release-lost"); return DragAimStep.Cancelled; }
            // An unarmed release reports Cancelled with reason "deadzone".
            return Gesture.Release() == DragAimOutcome.Fire ? DragAimStep.Fired : DragAimStep.Cancelled;
        }
    }
}
