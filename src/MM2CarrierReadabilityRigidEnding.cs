/*
 * Poses carriers that lack MM2CarrierMotion at match end. BeginRigidEnding reparents the visual
 * under a new pivot transform. Each frame StepRigidEnding advances a clock, turns it into
 * performance time net of a stagger delay and time spent falling, evaluates Performance for the
 * carrier's kind, and ApplyRigidPose writes rotation, squash and offset onto the pivot.
 * EndRigidEnding puts the visual back and resets state. The phase goes from "none" to
 * "celebrating" or "knockout", then to "victorious" or "defeated", and the rigidDrop it advances
 * is what CosmeticDrop reports.
 */
using UnityEngine;

namespace Moonmail2
{
    // Rigid-fallback ending: per-kind winner and loser poses built from eased
    // phase curves, applied through a pivot parented above the visual.
    public sealed partial class MM2CarrierReadability
    {
        /// <summary>
        /// At tempo 2.2, the winner's 3.6 performance seconds take about 1.64 s, inside a 2.3 s
        /// hold. The loser's 1 s performance plays at tempo 1 inside a 4.8 s hold.
        /// </summary>
        public const float RigidWinnerMain = 3.6f;
        public const float RigidLoserMain = 1f;
        public const float RigidStagger = .15f;
        public const float RigidWinnerTempo = 2.2f;
        public const float RigidWinnerHold = 2.3f;
        public const float RigidLoserHold = 4.8f;

        /// <summary>
        /// rigidAirHeld counts seconds the performance clock paused while falling. rigidDelay is
        /// the stagger offset.
        /// </summary>
        private float rigidAirHeld;
        private float rigidDelay;
        private bool rigidAir;
        private CarrierKind rigidKind;

        /// <summary>
        /// Pitch, roll and yaw are in degrees. lift is in height-scaled units. squash is the
        /// fractional change in height. beat is the label reported as RigidBeat.
        /// </summary>
        public struct RigidPose
        {
            public float pitch;
            public float roll;
            public float yaw;
            public float lift;
            public float squash;
            public string beat;
        }

        public string RigidPhase { get; private set; } = "none";
        public string RigidBeat { get; private set; } = "none";
        public float RigidElapsed { get; private set; }
        public float RigidPerformanceTime { get; private set; }
        public bool RigidWinner { get; private set; }
        public bool RigidComplete => RigidPhase == "victorious" || RigidPhase == "defeated";
        /// <summary>
        /// True once the performance has reached its full length and the body is not falling; .0001
        /// absorbs float error.
        /// </summary>
        public bool RigidHeld => RigidPhase != "none"
            && RigidPerformanceTime >= (RigidWinner ? RigidWinnerMain : RigidLoserMain) - .0001f
            && !rigidAir;
        public Vector3 RigidPivotPosition => pivotT != null ? pivotT.localPosition : Vector3.zero;
        public Quaternion RigidPivotRotation => pivotT != null ? pivotT.localRotation : Quaternion.identity;
        public Vector3 RigidPivotScale => pivotT != null ? pivotT.localScale : Vector3.one;

        // Smoothstep of x between a and b.
        private static float Sm(float a, float b, float x)
        {
            // Example: Sm(.05, .6, .325) gives u .5 and returns .5.
            var u = Mathf.Clamp01((x - a) / (b - a));
            return u * u * (3f - 2f * u);
        }

        // Parabolic bump that is zero outside (a, b) and one at its middle.
        private static float Arc(float t, float a, float b)
        {
            // Example: over (.4, .75), t .575 returns 1 and t .4875 (u .25) returns .75.
            if (t <= a || t >= b) return 0f;
            var u = (t - a) / (b - a);
            return 4f * u * (1f - u);
        }

        // Eases in over [a, b] and back out over [c, d].
        private static float Hold(float t, float a, float b, float c, float d) => Sm(a, b, t) * (1f - Sm(c, d, t));

        // Evaluates the pose of one carrier kind at performance time p. Losers play a
        // one-second bow; winners play their kind's routine over RigidWinnerMain.
        public static RigidPose Performance(CarrierKind kind, bool winner, float p)
        {
            RigidPose pose = default;
            if (!winner)
            {
                // The loser's weight eases in over .05–.6. The colour curve eases in over
                // .3–1. The beat turns to "powered-down" only at the very end.
                p = Mathf.Clamp(p, 0f, 1f);
                var weight = Sm(.05f, .60f, p);
                var stateColor = Sm(.3f, 1f, p);
                const string beat = "power-down";
                switch (kind)
                {
                    case CarrierKind.Tuck:
                        pose.squash = -.10f * weight;
                        pose.pitch = 4f * stateColor;
                        break;
                    case CarrierKind.Dot:
                        pose.pitch = 5f * Sm(.15f, .85f, p);
                        pose.roll = 3f * stateColor;
                        pose.squash = -.04f * weight;
                        break;
                    case CarrierKind.Coil:
                        pose.squash = -.13f * weight;
                        pose.pitch = 3f * stateColor;
                        break;
                    case CarrierKind.Comet:
                        pose.roll = 4f * Sm(.15f, .85f, p);
                        pose.pitch = 4f * stateColor;
                        pose.squash = -.03f * weight;
                        break;
                    case CarrierKind.Fold:
                        pose.squash = -.08f * Sm(.15f, .85f, p);
                        pose.pitch = 5f * weight;
                        break;
                    case CarrierKind.Stilt:
                        pose.squash = -.09f * weight;
                        pose.pitch = 5f * stateColor;
                        break;
                    case CarrierKind.Caddy:
                        pose.pitch = 4f * Sm(.15f, .85f, p);
                        pose.squash = -.05f * weight;
                        break;
                    case CarrierKind.Stamp:
                        pose.pitch = 5f * weight;
                        pose.squash = -.07f * stateColor;
                        break;
                    default:
                        pose.pitch = KoBowDegrees * stateColor;
                        pose.squash = -.05f * weight;
                        break;
                }
                // "powered-down" appears once the clamped p reaches 1, which is when
                // RigidPerformanceTime hits RigidLoserMain.
                pose.beat = p < .9999f ? beat : "powered-down";
                return pose;
            }

            p = Mathf.Clamp(p, 0f, RigidWinnerMain);
            // Each winner kind adds a -2° backward pitch that settles in by p .3.
            var colorSettle = Sm(.05f, .3f, p);
            switch (kind)
            {
                case CarrierKind.Tuck:
                {
                    var tuck = Hold(p, .30f, .60f, .85f, 1.05f);
                    var popOut = Arc(p, .95f, 1.40f);
                    var nod = Arc(p, 1.50f, 1.90f) + Arc(p, 1.95f, 2.35f);
                    var settle = Sm(2.50f, 3.30f, p);
                    // At p .6 the tuck is fully held, so with colorSettle at 1 the squash is .02 −
                    // .12 = −.10.
                    pose.squash = .02f * colorSettle - .12f * tuck + .07f * popOut + .03f * settle;
                    pose.lift = .05f * popOut;
                    pose.pitch = -2f * colorSettle + 8f * nod - 5f * settle;
                    pose.beat = p < .30f ? "attention" : p < .95f ? "shell-tuck" : p < 1.45f ? "pop-out" : p < 2.45f ? "nod" : "proud-hold";
                    break;
                }
                case CarrierKind.Dot:
                {
                    var hop = Arc(p, .40f, .75f) + Arc(p, .95f, 1.30f);
                    var land = Arc(p, .72f, .90f) + Arc(p, 1.27f, 1.45f);
                    var cap = Hold(p, 1.60f, 1.90f, 2.40f, 2.75f);
                    var settle = Sm(2.80f, 3.40f, p);
                    pose.lift = .07f * hop;
                    pose.squash = .05f * hop - .08f * land;
                    pose.pitch = -2f * colorSettle + 13f * cap - 6f * settle;
                    pose.roll = 2f * cap;
                    pose.beat = p < .35f ? "attention" : p < 1.50f ? "hop-hop" : p < 2.75f ? "cap-tip" : "proud-hold";
                    break;
                }
                case CarrierKind.Coil:
                {
                    var windup = Hold(p, .25f, .75f, .80f, 1.05f);
                    var since = p - .92f;
                    // A damped spring: decay e^(−2.6s) at 10 rad/s, starting at p .92 and faded
                    // out over 1.8–2.3.
                    var boing = since > 0f ? Mathf.Exp(-since * 2.6f) * Mathf.Sin(since * 10f) * (1f - Sm(1.80f, 2.30f, p)) : 0f;
                    var settle = Sm(2.30f, 3f, p);
                    pose.squash = -.14f * windup + .12f * boing + .05f * settle;
                    pose.lift = .10f * Arc(p, .92f, 1.42f);
                    pose.pitch = -2f * colorSettle + 3f * windup - 4f * settle;
                    pose.beat = p < .25f ? "attention" : p < .85f ? "wind-up" : p < 2.30f ? "boing" : "proud-hold";
                    break;
                }
                case CarrierKind.Comet:
                {
                    var raise = Hold(p, .30f, .80f, 2.25f, 2.75f);
                    var spin = Sm(.85f, 2.25f, p);
                    var touchdown = Arc(p, 2.65f, 2.95f);
                    var settle = Sm(2.90f, 3.45f, p);
                    pose.lift = .09f * raise;
                    // The yaw makes one full turn over .85–2.25; the sin(spin·π) pitch term peaks
                    // halfway through the turn.
                    pose.yaw = 360f * spin;
                    pose.pitch = -2f * colorSettle - 5f * raise * Mathf.Sin(spin * Mathf.PI) - 4f * settle;
                    pose.squash = -.05f * touchdown;
                    pose.beat = p < .30f ? "attention" : p < .85f ? "lift-off" : p < 2.30f ? "twirl"
                        : p < 2.95f ? "touchdown" : "proud-hold";
                    break;
                }
                case CarrierKind.Fold:
                {
                    var lean1 = Hold(p, .30f, .60f, .70f, 1f);
                    var lean2 = Hold(p, .95f, 1.25f, 1.35f, 1.65f);
                    var squash = Arc(p, 1.60f, 1.90f);
                    var stamp = Sm(2.10f, 2.90f, p);
                    pose.pitch = 10f * lean1 - 10f * lean2 - 2f * colorSettle;
                    pose.squash = -.07f * squash + .04f * stamp;
                    pose.yaw = 14f * stamp;
                    pose.beat = p < .30f ? "attention" : p < .95f ? "tip-forward"
                        : p < 1.60f ? "tip-back" : p < 2.10f ? "thump" : "proud-hold";
                    break;
                }
                case CarrierKind.Stilt:
                {
                    var heighten = Hold(p, .30f, .80f, 2.40f, 2.90f);
                    var rockWeight = Hold(p, .95f, 1.10f, 2.15f, 2.35f);
                    // One full sine cycle of yaw from p 1 to 2.25, weighted in and out by
                    // rockWeight.
                    var rock = Mathf.Sin(Mathf.Clamp01((p - 1f) / 1.25f) * Mathf.PI * 2f) * rockWeight;
                    var settle = Sm(2.50f, 3.20f, p);
                    pose.squash = .08f * heighten + .04f * settle;
                    pose.yaw = 22f * rock;
                    pose.pitch = -2f * colorSettle - 2f * heighten - 5f * settle;
                    pose.beat = p < .30f ? "attention" : p < .95f ? "stretch-tall"
                        : p < 2.40f ? "survey" : "proud-hold";
                    break;
                }
                case CarrierKind.Caddy:
                {
                    var rev = Hold(p, .25f, .40f, .85f, 1f);
                    var wheelie = Hold(p, 1f, 1.35f, 1.60f, 1.95f);
                    var honk = Arc(p, 2f, 2.25f) + Arc(p, 2.30f, 2.55f);
                    var settle = Sm(2.70f, 3.30f, p);
                    // The 48 rad/s sine gives an engine jitter; negative halves are clamped to 0,
                    // so the body only rises.
                    pose.lift = .006f * rev * Mathf.Sin(p * 48f);
                    pose.lift = Mathf.Max(0f, pose.lift);
                    pose.pitch = -1.5f * rev - 9f * wheelie + 3f * honk - 2f * colorSettle;
                    pose.squash = -.05f * honk;
                    pose.yaw = 12f * settle;
                    pose.beat = p < .25f ? "attention" : p < 1f ? "rev" : p < 1.95f ? "wheelie"
                        : p < 2.60f ? "honk-bounce" : "proud-hold";
                    break;
                }
                case CarrierKind.Stamp:
                {
                    // Two wind-up and bounce pairs overlap in time so the stamp lands twice.
                    var windup = Hold(p, .30f, .70f, .76f, .94f) + Hold(p, 1.20f, 1.42f, 1.48f, 1.66f);
                    var bounce = Arc(p, .88f, 1.22f) + Arc(p, 1.60f, 1.94f);
                    var present = Sm(2.20f, 2.90f, p);
                    pose.squash = .09f * windup - .12f * bounce;
                    pose.pitch = -5f * windup + 6f * bounce - 2f * colorSettle - 3f * present;
                    pose.yaw = 18f * present;
                    pose.beat = p < .30f ? "attention" : p < .85f ? "wind-up" : p < 1.95f ? "stamp"
                        : p < 2.90f ? "present" : "proud-hold";
                    break;
                }
                default:
                {
                    const float nod1Start = .50f, nod1End = 1.0f, nod2Start = 1.1f, nod2End = 1.6f;
                    const float leanStart = 2f, leanEnd = 3f;
                    var nod = Arc(p, nod1Start, nod1End) + Arc(p, nod2Start, nod2End);
                    var lean = Sm(leanStart, leanEnd, p);
                    pose.pitch = 8f * nod - 2f * colorSettle - 5f * lean;
                    pose.squash = .03f * lean;
                    pose.beat = p < nod1Start ? "attention" : p < 1.8f ? "nod" : p < 2.8f ? "lean-back" : "proud-hold";
                    break;
                }
            }
            return pose;
        }

        // Starts the winner routine or the loser bow. Odd team members start a
        // little later so side-by-side carriers do not move in lockstep.
        private void BeginRigidEnding(bool winner)
        {
            if (visualT == null) return;
            RigidWinner = winner;
            RigidPhase = winner ? "celebrating" : "knockout";
            RigidElapsed = 0f;
            RigidPerformanceTime = 0f;
            rigidAirHeld = 0f;
            rigidAir = false;
            // A missing duel falls back to the default kind, so Performance takes its default
            // case.
            rigidKind = duel != null && unit >= 0 ? duel.KindOf(unit) : default;
            // The position within a team is unit modulo TeamSize, and odd positions wait
            // RigidStagger. For example, TeamSize 3 and unit 4 give position 1 and a .15 s delay.
            var team = duel != null && duel.TeamSize > 1 && unit >= 0 ? unit % duel.TeamSize : 0;
            rigidDelay = (team & 1) * RigidStagger;
            RigidBeat = winner ? "attention" : "power-down";
            // Only the loser clears the drop state; the winner's performance never applies the
            // drop.
            if (!winner) { rigidDrop = rigidDropV = 0f; }
            // Reset the visual to its rest pose, then parent it under a fresh pivot.
            visualT.localPosition = restPos;
            visualT.localRotation = restRot;
            visualT.localScale = restScale;
            // An existing pivot is reused. A new one has an identity local transform under this
            // object, so the visual's rest pose is unchanged until a pose is applied.
            if (pivotT == null)
            {
                pivotT = new GameObject("MM2 rigid ending pivot").transform;
                pivotT.SetParent(transform, false);
                visualT.SetParent(pivotT, false);
                visualT.localPosition = restPos;
                visualT.localRotation = restRot;
                visualT.localScale = restScale;
            }
        }

        private void EndRigidEnding()
        {
            // Nothing to undo when no ending is running and no pivot exists.
            if (RigidPhase == "none" && pivotT == null) return;
            if (visualT != null)
            {
                // A visual that had no parent is returned under this component's transform.
                if (pivotT != null) visualT.SetParent(restParent != null ? restParent : transform, false);
                visualT.localPosition = restPos;
                visualT.localRotation = restRot;
                visualT.localScale = restScale;
            }
            if (pivotT != null)
            {
                // Destroy is deferred in play mode; outside play mode the pivot is destroyed
                // immediately.
                if (Application.isPlaying) Destroy(pivotT.gameObject);
                else DestroyImmediate(pivotT.gameObject);
            }
            pivotT = null;
            RigidPhase = "none";
            RigidBeat = "none";
            RigidPerformanceTime = 0f;
            RigidElapsed = 0f;
            rigidAirHeld = 0f;
            rigidAir = false;
            rigidDrop = rigidDropV = 0f;
        }

        private void StepRigidEnding(float dt)
        {
            if (pivotT == null || visualT == null) return;
            var performanceSeconds = RigidWinner ? RigidWinnerMain : RigidLoserMain;
            var durationSeconds = RigidWinner ? RigidWinnerHold : RigidLoserHold;
            // Elapsed time stops at the hold length, which is the condition for the completed
            // phase below.
            RigidElapsed = Mathf.Min(RigidElapsed + dt, durationSeconds);
            rigidAir = false;
            if (!RigidWinner && MM2CarrierMotion.SupportGap(duel, terrain, transform.position, rigidDrop, out var target, out _, out _))
            {
                MM2CarrierMotion.StepCosmeticDrop(ref rigidDrop, ref rigidDropV, target, dt);
                // Counts as airborne while the drop target from SupportGap is more than .05 below
                // the current drop.
                rigidAir = target - rigidDrop > .05f;
            }
            var speed = RigidWinner ? RigidWinnerTempo : 1f;
            // Caps the airborne pause so the performance can still finish before the hold ends.
            // Loser with no delay: 4.8 − 1 − 0 − .05 = 3.75. Winner with a delay: 2.3 − 3.6/2.2 −
            // .15 − .05 ≈ .46.
            var airCeiling = Mathf.Max(0f, durationSeconds - performanceSeconds / speed - rigidDelay - .05f);
            if (rigidAir) rigidAirHeld = Mathf.Min(airCeiling, rigidAirHeld + dt);
            if (RigidElapsed >= durationSeconds) RigidPhase = RigidWinner ? "victorious" : "defeated";
            // Example: a winner at elapsed 1 s with a .15 delay and no airtime reaches (1 − .15) ×
            // 2.2 = 1.87. A completed phase snaps to the end of the performance.
            RigidPerformanceTime = RigidComplete ? performanceSeconds : Mathf.Clamp((RigidElapsed - rigidDelay - rigidAirHeld) * speed, 0f, performanceSeconds);
            var pose = Performance(rigidKind, RigidWinner, RigidPerformanceTime);
            RigidBeat = rigidAir ? "falling" : pose.beat;
            ApplyRigidPose(pose);
        }

        private void ApplyRigidPose(RigidPose pose)
        {
            // Lift scales with the measured height relative to 2.5 units.
            var scale = visualHeight / 2.5f;
            // Volume-preserving squash, never below half the original height.
            var y = Mathf.Max(.5f, 1f + pose.squash);
            // Setting xz to 1/√y keeps x·y·z at 1. For example, squash −.1 gives y .9 and xz ≈
            // 1.054.
            var xz = 1f / Mathf.Sqrt(y);
            var scale3 = new Vector3(xz, y, xz);
            // The joint sits on the foot edge the body tips toward, chosen by the signs of pitch
            // and roll. It is scaled by xz to match the squashed footprint.
            var joint = new Vector3((pose.pitch >= 0 ? footHalf : -footHalf) * xz, 0f,
                                    (pose.roll >= 0 ? footDepth : -footDepth) * xz);
            var q = Quaternion.AngleAxis(-pose.pitch, Vector3.forward) * Quaternion.AngleAxis(pose.roll, Vector3.right);
            var yaw = Quaternion.AngleAxis(pose.yaw, Vector3.up);
            var drop = transform.InverseTransformVector(Vector3.down * rigidDrop);
            // joint − q·joint keeps the foot edge fixed under the rotation, and yaw then turns
            // that offset. The world-space drop is converted into local space and applied only to
            // a loser with a finite drop.
            pivotT.localPosition = yaw * (joint - q * joint) + Vector3.up * (Mathf.Max(0f, pose.lift) * scale)
                + (!RigidWinner && MM2Ballistics.Finite(rigidDrop) ? drop : Vector3.zero);
            pivotT.localRotation = yaw * q;
            pivotT.localScale = scale3;
        }

        private void OnDestroy()
        {
            // Hand the visual back to its original parent if it outlives this
            // component, then free every material this component created.
            if (pivotT != null && visualT != null && visualT.parent == pivotT && gameObject.activeInHierarchy)
                visualT.SetParent(restParent != null ? restParent : transform, true);
            foreach (var material in owned)
                if (material != null)
                {
                    if (Application.isPlaying) Destroy(material);
                    else DestroyImmediate(material);
                }
        }
    }
}
