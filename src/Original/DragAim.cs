/*
 * Turns a drag into launch controls: the static solver measures a pull against radii scaled from
 * the body size in pixels, mapping its direction to a whole-degree angle in 10..80 and its length
 * past a deadzone to a whole power in 20..100. DragAimGesture holds one press at a time, calls the
 * solver on each Track with the pull measured from the press point, and on Release fires only if
 * the latest Track armed it; otherwise the start controls come back.
 */
using UnityEngine;

namespace Moonmail2.Original
{
    /// <summary>Drag-to-aim solution. A pull away from the anchor maps to a launch angle and a power,
    /// both rounded to whole units; the pull radii scale with the body size in pixels.</summary>
    public static class DragAim
    {
        /// <summary>Divides the pull span beyond the deadzone; higher values shorten the full pull.</summary>
        public const float PullSensitivity = 1.75f;
        public const float DeadzoneBodies = 0.3f;
        public const float MinDeadzonePixels = 12f;
        public const float GrabBodies = 1.1f;
        public const float MinGrabPixels = 32f;
        public const float FullPullBodies = 4f;
        public const float MinPullSpanPixels = 48f;
        /// <summary>
        /// Public and writable; GrabRadius never returns less than this, so a larger value raises
        /// the grab floor above MinGrabPixels.
        /// </summary>
        public static float TouchFloorPixels;
        public const float BroadGrabWidthFraction = 0.25f;
        /// <summary>
        /// Widens only AcquireRadius, not GrabRadius; a non-finite value is ignored there.
        /// </summary>
        public static float BroadGrabPixels;
        public const float MinAngle = 10f;
        public const float MaxAngle = 80f;
        public const float MinPower = 20f;
        public const float MaxPower = 100f;

        static bool Finite(float v) { return !(float.IsNaN(v) || float.IsInfinity(v)); }
        static bool Finite(Vector2 v) { return Finite(v.x) && Finite(v.y); }

        /// <summary>
        /// A non-finite size falls back to the 12-pixel minimum; a 100-pixel body gives max(12, 30)
        /// = 30.
        /// </summary>
        public static float Deadzone(float bodyPixels)
        {
            return Mathf.Max(MinDeadzonePixels, Finite(bodyPixels) ? bodyPixels * DeadzoneBodies : 0f);
        }

        /// <summary>
        /// A 100-pixel body gives max(32, TouchFloorPixels, 110), so 110 unless the touch floor is
        /// larger.
        /// </summary>
        public static float GrabRadius(float bodyPixels)
        {
            return Mathf.Max(Mathf.Max(MinGrabPixels, TouchFloorPixels), Finite(bodyPixels) ? bodyPixels * GrabBodies : 0f);
        }

        public static float FullPull(float bodyPixels)
        {
            // Pull distance at which the power reaches its maximum; the span beyond the deadzone
            // is shortened by the pull sensitivity.
            float deadzone = Deadzone(bodyPixels);
            // For a 100-pixel body: deadzone 30, reach max(78, 400) = 400, full pull 30 + 370 /
            // 1.75 ≈ 241.4. A non-finite size gives 12 + 48 / 1.75 ≈ 39.4, so the span past the
            // deadzone is always positive and the power fraction below never divides by zero.
            float reach = Mathf.Max(deadzone + MinPullSpanPixels, Finite(bodyPixels) ? bodyPixels * FullPullBodies : 0f);
            return deadzone + (reach - deadzone) / PullSensitivity;
        }

        public static float AcquireRadius(float bodyPixels)
        {
            return Mathf.Max(GrabRadius(bodyPixels), Finite(BroadGrabPixels) ? BroadGrabPixels : 0f);
        }

        public static bool CanGrab(Vector2 anchor, Vector2 pointer, float bodyPixels)
        {
            // The test is inclusive: a press exactly on the acquire radius still grabs.
            return Finite(anchor) && Finite(pointer) && (pointer - anchor).magnitude <= AcquireRadius(bodyPixels);
        }

        public static bool Solve(Vector2 anchor, Vector2 pointer, int facing, float bodyPixels,
            out float angle, out float power, out Vector2 bandEnd)
        {
            if (!Finite(anchor) || !Finite(pointer))
            {
                angle = MinAngle; power = MinPower; bandEnd = anchor;
                return false;
            }
            return SolvePull(anchor, pointer - anchor, facing, bodyPixels, out angle, out power, out bandEnd);
        }

        public static bool SolvePull(Vector2 anchor, Vector2 pull, int facing, float bodyPixels,
            out float angle, out float power, out Vector2 bandEnd)
        {
            // Outputs are preset so every early return leaves the minimum angle and power.
            angle = MinAngle; power = MinPower; bandEnd = anchor;
            if (!Finite(anchor) || !Finite(pull)) return false;
            float distance = pull.magnitude;
            float deadzone = Deadzone(bodyPixels);
            float fullPull = FullPull(bodyPixels);
            // The band end follows the pull 1:1 up to the full-pull radius and is clamped there beyond it.
            bandEnd = anchor + (distance > fullPull ? pull / distance * fullPull : pull);
            // The band end is already set here, so a pull still inside the deadzone draws the band
            // but returns false with minimum controls.
            if (distance < deadzone) return false;
            // Any facing that is not negative, including zero, counts as +1.
            int direction = facing < 0 ? -1 : 1;
            // Mirror the horizontal pull for the facing direction.
            float horizontal = -pull.x * direction;
            float vertical = -pull.y;
            // Only a pull whose mirrored horizontal part is positive uses Atan2; otherwise the
            // angle snaps to 80 when the flipped vertical part is zero or positive, else to 10.
            // Example: facing 1, pull (-100, -100) gives horizontal 100, vertical 100, so 45
            // degrees.
            float degrees = horizontal > 0f
                ? Mathf.Atan2(vertical, horizontal) * Mathf.Rad2Deg
                : (vertical >= 0f ? MaxAngle : MinAngle);
            angle = Mathf.Clamp(Mathf.Round(degrees), MinAngle, MaxAngle);
            // Continuing with a 100-pixel body, that pull has length ≈ 141.4, so t = (141.4 - 30)
            // / 211.4 ≈ 0.527 and power = round(20 + 80 × 0.527) = 62.
            float t = Mathf.Clamp01((distance - deadzone) / (fullPull - deadzone));
            power = Mathf.Clamp(Mathf.Round(MinPower + (MaxPower - MinPower) * t), MinPower, MaxPower);
            return true;
        }
    }

    /// <summary>One held drag gesture. It records the start controls and context at begin, restores them
    /// while the pull is not armed or when it is cancelled, and measures the pull from the press point.</summary>
    public sealed class DragAimGesture
    {
        public bool Held { get; private set; }
        public bool Armed { get; private set; }
        public float Angle { get; private set; }
        public float Power { get; private set; }
        public float StartAngle { get; private set; }
        public float StartPower { get; private set; }
        public long Context { get; private set; }
        public Vector2 Anchor { get; private set; }
        public Vector2 BandEnd { get; private set; }
        public Vector2 Press { get; private set; }
        public bool Pulled { get; private set; }
        public string LastCancel { get; private set; }
        public int Fires { get; private set; }
        public int Cancels { get; private set; }

        /// <summary>
        /// Refuses a second begin while held. Fires and Cancels are not reset here, so they count
        /// across every gesture.
        /// </summary>
        public bool TryBegin(bool allowsPlay, bool onActiveCarrier, long context,
            float angle, float power)
        {
            if (Held || !allowsPlay || !onActiveCarrier) return false;
            Held = true; Pulled = pressed = Armed = false; Context = context;
            StartAngle = Angle = angle; StartPower = Power = power; LastCancel = null;
            return true;
        }

        /// <summary>
        /// Cleared by TryBegin so the first Track afterwards records the press point; pulls are
        /// then measured from there, not from the anchor.
        /// </summary>
        bool pressed;

        public void Track(Vector2 anchor, Vector2 pointer, int facing, float bodyPixels)
        {
            if (!Held) return;
            Anchor = anchor;
            if (!pressed) { Press = pointer; pressed = true; }
            // Pulled latches once the pointer has travelled a deadzone from the press and stays
            // set even if it comes back.
            if (!Pulled && (pointer - Press).magnitude >= DragAim.Deadzone(bodyPixels)) Pulled = true;
            // Armed needs both the latch and a current pull past the deadzone, so moving back
            // inside the deadzone disarms and the start angle and power return.
            Armed = DragAim.SolvePull(anchor, pointer - Press, facing, bodyPixels, out float angle, out float power, out Vector2 bandEnd) && Pulled;
            BandEnd = bandEnd;
            if (Armed) { Angle = angle; Power = power; }
            else { Angle = StartAngle; Power = StartPower; }
        }

        public DragAimOutcome Release()
        {
            if (!Held) return DragAimOutcome.None;
            Held = false;
            // An unarmed release is recorded as a deadzone cancel and leaves Angle, Power and
            // BandEnd as the last Track set them.
            if (Armed) { Armed = false; Fires++; return DragAimOutcome.Fire; }
            LastCancel = "deadzone"; Cancels++; return DragAimOutcome.Cancel;
        }

        public DragAimOutcome Cancel(string reason)
        {
            if (!Held) return DragAimOutcome.None;
            // Unlike Release, an explicit cancel puts the band end back on the anchor and restores
            // the start controls; a null reason is recorded as "cancel".
            Held = Armed = false; Angle = StartAngle; Power = StartPower; BandEnd = Anchor;
            LastCancel = reason ?? "cancel"; Cancels++; return DragAimOutcome.Cancel;
        }
    }
}
