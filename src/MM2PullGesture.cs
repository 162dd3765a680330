/*
 * Wraps a DragAimSession so that one touch pointer at a time drives a drag-to-aim gesture, and
 * ties that gesture to the match, turn, version and viewport size it began in. Apply is fed each
 * pointer edge; on a began step it records the pointer id and context, and Validate then cancels
 * the gesture as soon as any of those values changes. While held, a caller may latch an anchor
 * unit and offset, which is dropped whenever the gesture ends. NoteSample and NoteApplied count
 * how many samples are folded into each applied frame, and these counts reset only when a new
 * gesture begins.
 */
using System;
using UnityEngine;
using Moonmail2.Original;

namespace Moonmail2
{
    public sealed class MM2PullGesture
    {
        public readonly DragAimSession Session = new DragAimSession();

        int match, turn, version, width, height;
        int fold;

        public DragAimGesture Original => Session.Gesture;
        public bool Held => Original.Held;
        public bool Armed => Original.Armed;
        public float Angle => Original.Angle;
        public float Power => Original.Power;
        public int Fires => Original.Fires;
        public int Cancels => Original.Cancels;
        public string LastCancel => Original.LastCancel;

        public string LastReject { get; private set; }
        public int Pointer { get; private set; }

        public const float MaxPower = 100f;

        /// <summary>
        /// Cached press predicates, so that Apply hands the session an existing delegate instead of
        /// allocating one per call.
        /// </summary>
        static readonly Func<Vector2, bool> AllowPress = p => true;
        static readonly Func<Vector2, bool> DenyPress = p => false;

        public static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
        public static float GrabRadius(float body) => DragAim.GrabRadius(body);
        public static float Deadzone(float body) => DragAim.Deadzone(body);
        public static float FullPull(float body) => DragAim.FullPull(body);

        public bool Validate(bool allowed, int m, int t, int v, int w, int h)
        {
            // When no gesture is held, this returns false without cancelling anything; a cancel
            // only happens for a held gesture whose context has changed.
            if (!Held) return false;
            if (!allowed || match != m || turn != t || version != v || width != w || height != h)
            { Cancel("context"); return false; }
            return true;
        }

        public DragAimStep Apply(int id, DragPointerEvent edge, DragAimFrame frame,
            bool inArena, int m, int t, int v, int w, int h)
        {
            // While a gesture is held, edges from any other pointer id are ignored, so a second
            // finger cannot steer or end the first one's drag.
            if (Held && id != Pointer) return DragAimStep.None;

            bool wasHeld = Held;
            // Outside the arena the session gets a predicate that refuses every press, so the drag
            // cannot begin there.
            var step = Session.Apply(edge, frame, inArena ? AllowPress : DenyPress);

            // The context captured here is what Validate compares against later, and resetting the
            // counters here keeps them scoped to one gesture.
            if (step == DragAimStep.Began)
            {
                Pointer = id;
                match = m; turn = t; version = v; width = w; height = h;
                LastReject = null;
                ClearAnchor();
                ResetAggregate();
            }
            else if (!wasHeld && step == DragAimStep.Rejected)
            {
                // The reason records whether the press came from outside the arena or was refused
                // by the session despite being inside it.
                LastReject = inArena ? "original-acquisition-gate" : "outside-viewport";
            }
            // Any change from held to not held (release, fire or cancel) drops the anchor, so it
            // never outlives its gesture.
            if (wasHeld && !Held) ClearAnchor();
            return step;
        }

        public void Cancel(string reason)
        {
            Original.Cancel(reason);
            ClearAnchor();
        }

        public bool AnchorLatched { get; private set; }
        public int AnchorUnit { get; private set; } = -1;
        public Vector3 AnchorOffset { get; private set; }

        public void LatchAnchor(int unit, Vector3 rootOffset)
        {
            // A non-negative unit and a finite offset are required; with any invalid input the
            // anchor is cleared instead of left stale.
            if (!Held || unit < 0 || !Finite(rootOffset.x) || !Finite(rootOffset.y) ||
                !Finite(rootOffset.z)) { ClearAnchor(); return; }
            AnchorLatched = true;
            AnchorUnit = unit;
            AnchorOffset = rootOffset;
            // Unlike AnchorLatched, this flag survives the end of the gesture and is only reset
            // when the next gesture begins.
            GestureLatched = true;
        }

        public void ClearAnchor()
        {
            AnchorLatched = false;
            AnchorUnit = -1;
            AnchorOffset = Vector3.zero;
        }

        public bool UsesLatch(int activeUnit) => Held && AnchorLatched && AnchorUnit == activeUnit;

        public int GestureSamples { get; private set; }
        public int GestureAppliedFrames { get; private set; }
        public int GestureMaxFold { get; private set; }

        /// <summary>
        /// fold counts samples since the last applied frame; for example three samples followed by
        /// NoteApplied give GestureMaxFold 3.
        /// </summary>
        public void NoteSample() { if (Held) { GestureSamples++; fold++; } }

        public void NoteApplied()
        {
            GestureAppliedFrames++;
            if (fold > GestureMaxFold) GestureMaxFold = fold;
            fold = 0;
        }

        public bool GestureLatched { get; private set; }

        void ResetAggregate()
        {
            GestureSamples = GestureAppliedFrames = GestureMaxFold = fold = 0;
            GestureLatched = false;
        }
    }
}
