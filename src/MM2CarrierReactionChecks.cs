/*
 * Runs a fixed suite of scripted scenarios against MM2CarrierTerrainState and
 * MM2CarrierReactionTimeline, and throws on the first failed expectation. A private Rig walks a
 * point carrier along a ledge that drops from height Upper to 0 at x = Edge and integrates gravity
 * itself. Each step it turns its state into a Frame, samples it through the terrain state and a
 * Ledge probe, steps the timeline and builds poses for the four core carrier kinds. The motion
 * scenarios repeat at 30, 60 and 120 Hz, while Footing and Allocation run once and feed hand-built
 * snapshots straight into a timeline. Each scenario adds its number of assertions to a shared
 * counter that is reported on success.
 */
using UnityEngine;

namespace Moonmail2
{
    public static class MM2CarrierReactionChecks
    {
        /// <summary>
        /// Running assertion count, reset by Run and raised by each scenario once its Require calls
        /// pass; a full pass reaches 92, which is 29 per rate times three, plus 4 and 1.
        /// </summary>
        private static int checks;

        /// <summary>
        /// Throws rather than returning, so Run stops at the first failed check, and the tagged
        /// label names the rate and the scenario.
        /// </summary>
        private static void Require(bool value, string label)
        {
            if (!value) throw new System.InvalidOperationException("MM2_CARRIER_REACTION_FAIL " + label);
        }

        /// <summary>
        /// World used by every scenario: support is Upper high for x below Edge and 0 from Edge on,
        /// the rig walks at WalkSpeed units per second and falls with gravity G.
        /// </summary>
        private const float Edge = 10f;
        private const float Upper = 4f;
        private const float WalkSpeed = 1.5f;
        private const float G = 9.8f;

        /// <summary>
        /// log may be null; the pass line is written only after every scenario has returned without
        /// throwing.
        /// </summary>
        public static void Run(System.Action<string> log)
        {
            checks = 0;
            // Each rate sets Rig.Dt to 1/hz, so the same simulated seconds are covered with 30, 60
            // or 120 steps per second.
            float[] rates = { 30f, 60f, 120f };
            foreach (float hz in rates)
            {
                Walk(hz);
                Flicker(hz);
                FallAndLand(hz);
                KnockoutMidAir(hz);
                RematchMidAir(hz);
                TeleportMidAir(hz);
                HitAndEnding(hz);
                LongGroundedIdle(hz);
                StairCreep(hz);
            }
            Footing();
            Allocation();
            if (log != null) log("MM2_CARRIER_REACTION_PASS checks=" + checks + " core4 Post/Relay/Cargo/Zip @30/60/120Hz — source timeline only, native motion review pending");
        }

        /// <summary>
        /// Starts at x = 2 and walks 2 s at 1.5 units/s, ending near x = 5, well short of the drop
        /// at 10, so support is never lost and the reaction layer must stay silent.
        /// </summary>
        private static void Walk(float hz)
        {
            var r = new Rig(hz, Edge - 8f, Upper);
            r.Run(2f, true);
            Require(r.Timeline.ReactionCount == 0 && r.Timeline.LandingCount == 0, hz + "Hz walk: no reactions");
            Require(r.Timeline.Phase == "none" && r.Timeline.GaitAllowed, hz + "Hz walk: gait owns the pose");
            Require(r.MaxGroundedBodyY <= 1e-6f && r.PoseAtRest(), hz + "Hz walk: reaction layer silent (Post waddle untouched)");
            checks += 3;
        }

        /// <summary>
        /// Walks from x = 3 to about 3.75, injects one frame reporting not grounded while still
        /// over the upper ledge, then keeps walking; a lone ungrounded sample must not count as a
        /// footing loss.
        /// </summary>
        private static void Flicker(float hz)
        {
            var r = new Rig(hz, Edge - 7f, Upper);
            r.Run(0.5f, true);
            // Built by hand rather than through Rig.Step, so the rig's own Grounded flag, physics
            // and bookkeeping are untouched for the next Run.
            var frame = new MM2CarrierTerrainState.Frame { Present = true, Grounded = false, X = r.X, Y = r.Y, Identity = r.Identity };
            r.Timeline.Step(r.State.SampleFrame(frame, r.Probe, r.Dt), r.Dt, false);
            r.Run(0.5f, true);
            Require(r.Timeline.ReactionCount == 0 && r.Timeline.LandingCount == 0, hz + "Hz single-sample unground is not a footing loss");
            checks += 1;
        }

        private static void FallAndLand(float hz)
        {
            // Starts 0.6 before the edge, so at 1.5 units/s it reaches x = 10 after 0.4 s and
            // falls the full 4 units within the 3 s run.
            var r = new Rig(hz, Edge - 0.6f, Upper);
            r.Run(3f, true);
            Require(r.Timeline.ReactionCount == 1, hz + "Hz exactly one footing-loss reaction (" + r.Timeline.ReactionCount + ")");
            Require(r.Timeline.LandingCount == 1, hz + "Hz exactly one landing reaction (" + r.Timeline.LandingCount + ")");
            // Free-fall speed after dropping Upper is sqrt(2 × 9.8 × 4) ≈ 8.85, giving an accepted
            // window of about 7.08 to 10.18.
            float expected = Mathf.Sqrt(2f * G * Upper);
            Require(r.Timeline.LastLandingSpeed > expected * 0.8f && r.Timeline.LastLandingSpeed < expected * 1.15f, hz + "Hz landing speed measured " + r.Timeline.LastLandingSpeed);
            string phases = string.Join(">", r.Phases);
            // Phases records only changes, so this string is the ordered list of distinct phases
            // the timeline passed through.
            Require(phases == "none>startle>falling>landing>recover>none", hz + "Hz phase order " + phases);
            Require(r.GaitBlockedInAir, hz + "Hz no walking on air");
            Require(r.MaxGroundedBodyY <= 1e-6f && r.MaxAirBodyY <= 1e-6f, hz + "Hz body never rises above rest (no hop/float)");
            Require(r.PoseAtRest(), hz + "Hz reaction fully settles");
            // Two more seconds of walking on the lower level, with Y at 0, must add no second
            // landing or reaction.
            r.Run(2f, true);
            Require(r.Timeline.LandingCount == 1 && r.Timeline.ReactionCount == 1, hz + "Hz landing is one-shot");
            checks += 8;
        }

        private static void KnockoutMidAir(float hz)
        {
            // Starts 0.3 before the edge: after 0.6 s it has fallen for 0.4 s, about 0.78 units,
            // so it is still high above the ground when presence drops.
            var r = new Rig(hz, Edge - 0.3f, Upper);
            r.Run(0.6f, true);
            Require(r.Timeline.Airborne && r.Timeline.Confirmed, hz + "Hz KO setup airborne");
            r.Present = false;
            // Rig.Step keeps integrating gravity while Present is false, so the carrier touches
            // down later in physics; the timeline must not report that touchdown as a landing.
            r.Run(0.2f, false);
            r.Present = true;
            r.Run(2f, false);
            Require(r.Timeline.ReactionCount == 1 && r.Timeline.LandingCount == 0, hz + "Hz KO drops the interval with no phantom landing");
            checks += 2;
        }

        private static void RematchMidAir(float hz)
        {
            var r = new Rig(hz, Edge - 0.3f, Upper);
            r.Run(0.6f, true);
            // Changing Identity while airborne is treated as a discontinuity; the later touchdown
            // must not become a landing and the pose must return to rest.
            r.Identity = 99L;
            r.Run(2f, false);
            Require(r.Timeline.LandingCount == 0, hz + "Hz rematch discontinuity: no phantom landing");
            Require(r.Timeline.ReactionCount == 1 && r.PoseAtRest(), hz + "Hz rematch: re-baselined and quiet");
            checks += 2;
        }

        private static void TeleportMidAir(float hz)
        {
            var r = new Rig(hz, Edge - 0.3f, Upper);
            r.Run(0.6f, true);
            // A 5-unit jump in x within one step is a position discontinuity, and the fall that
            // follows must not produce a landing.
            r.X = r.X + 5f;
            r.Run(2f, false);
            Require(r.Timeline.LandingCount == 0, hz + "Hz teleport discontinuity: no phantom landing");
            checks += 1;
        }

        private static void HitAndEnding(float hz)
        {
            // Stands at x = 2 without walking, so terrain never triggers a reaction and Mask
            // reflects only the hit and the ending flag.
            var r = new Rig(hz, Edge - 8f, Upper);
            r.Run(0.2f, false);
            r.Timeline.NotifyHit();
            r.Step(false);
            Require(r.Timeline.Mask < 0.5f, hz + "Hz hit outranks terrain reaction");
            // After 0.6 s the mask must be back above 0.99, which bounds how long hit priority
            // holds at every rate.
            r.Run(0.6f, false);
            Require(r.Timeline.Mask > 0.99f, hz + "Hz hit priority releases");
            // The second argument passes ending = true into Timeline.Step for this one frame only.
            r.Step(false, true);
            Require(r.Timeline.Mask == 0f && r.Timeline.Phase == "none" && r.PoseAtRest(), hz + "Hz ending outranks everything");
            checks += 3;
        }

        private static void LongGroundedIdle(float hz)
        {
            // Idles 3, 0.3 and 0.05 units before the drop, so standing close to the edge must not
            // be read as losing support over time.
            float[] startXs = { Edge - 7f, Edge - 0.3f, Edge - 0.05f };
            foreach (float x in startXs)
            {
                var r = new Rig(hz, x, Upper);
                // 120 s of idle steps, of which only the last second is measured; at 60 Hz that is
                // 7200 steps with 60 measured.
                int steps = Mathf.CeilToInt(120f / r.Dt);
                int measuredSteps = Mathf.CeilToInt(1f / r.Dt);
                float drift = 0f;
                // Holds the previous frame's six positions in slots 0–5 and six rotations in slots
                // 6–11, so drift becomes the largest per-step change of any slot.
                var previous = new Vector3[12];
                for (int i = 0; i < steps; i++)
                {
                    r.Step(false);
                    Require(r.Grounded && r.Timeline.Phase == "none", hz + "Hz grounded idle x=" + x + " stays quiet");
                    r.Timeline.BuildPose(CarrierKind.Zip, 1.2f, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, 1f, true, r.Pos, r.Rot, out _);
                    // Measuring only the tail skips the initial settle and checks that nothing has
                    // crept in by the end of the idle.
                    if (i >= steps - measuredSteps)
                    {
                        for (int slot = 0; slot < 6; slot++)
                        {
                            drift = Mathf.Max(drift, (r.Pos[slot] - previous[slot]).magnitude, (r.Rot[slot] - previous[slot + 6]).magnitude);
                        }
                    }
                    for (int slot = 0; slot < 6; slot++)
                    {
                        previous[slot] = r.Pos[slot];
                        previous[slot + 6] = r.Rot[slot];
                    }
                }
                Require(r.Timeline.ReactionCount == 0 && r.Timeline.LandingCount == 0, hz + "Hz 120 s grounded idle x=" + x + ": no reactions");
                Require(drift < 0.00001f, hz + "Hz 120 s grounded idle x=" + x + ": reaction pose constant (drift " + drift + ")");
                checks += 2;
            }
        }

        /// <summary>
        /// Simulates a stair descent by hand, bypassing Rig.Step: for each of 80 treads the rig is
        /// held ungrounded for 0.1 s while creeping away from the edge, then drops under gravity
        /// onto a tread 0.0625 lower. The timeline must keep one reaction, no landing and gait
        /// blocked on every tread; only the final grounded stretch may land.
        /// </summary>
        private static void StairCreep(float hz)
        {
            var r = new Rig(hz, Edge - 7f, Upper);
            r.Run(0.3f, false);
            int treads = 80;
            for (int t = 0; t < treads; t++)
            {
                // Tread t sits (t + 1) × 0.0625 below Upper, for example 3.9375 for t = 0 and
                // 3.875 for t = 1.
                float tread = Upper - (t + 1) * 0.0625f;
                float spent = 0f;
                r.Grounded = false;
                while (spent < 0.1f)
                {
                    r.X -= WalkSpeed * 0.2f * r.Dt;
                    Feed(r);
                    spent += r.Dt;
                }
                // Each drop starts from rest, and the clamp to tread stops Y exactly on it, which
                // is what ends the inner loop.
                r.Vy = 0f;
                while (r.Y > tread)
                {
                    r.Vy -= G * r.Dt;
                    r.Y = Mathf.Max(tread, r.Y + r.Vy * r.Dt);
                    r.X -= WalkSpeed * 0.2f * r.Dt;
                    Feed(r);
                }
                Require(r.Timeline.ReactionCount == 1 && r.Timeline.LandingCount == 0, hz + "Hz creep tread " + t + ": one reaction, no repeated landing");
                Require(r.Timeline.Airborne && !r.Timeline.GaitAllowed, hz + "Hz creep tread " + t + ": no walking while physics is airborne");
            }
            // Only here is the frame reported grounded again; 2 s of grounded frames must yield
            // the single landing and a settled pose.
            r.Grounded = true;
            for (int i = 0; i < Mathf.CeilToInt(2f / r.Dt); i++) Feed(r);
            Require(r.Timeline.ReactionCount == 1 && r.Timeline.LandingCount == 1 && r.PoseAtRest(), hz + "Hz creep ends with exactly one landing and settles");
            checks += 3;
        }

        /// <summary>
        /// Steps the timeline from the rig's current fields without moving it and without updating
        /// Phases, the gait flag or the body-height maxima.
        /// </summary>
        private static void Feed(Rig r)
        {
            var frame = new MM2CarrierTerrainState.Frame { Present = true, Grounded = r.Grounded, X = r.X, Y = r.Y, Identity = r.Identity };
            r.Timeline.Step(r.State.SampleFrame(frame, r.Probe, r.Dt), r.Dt, false);
        }

        /// <summary>
        /// Drives a fresh timeline with hand-built snapshots and no terrain sampling. Two seconds
        /// on a 15° slope with roughness 0.5 must settle Slope at 0.5 (15 / 30) and Balance at 0.5.
        /// </summary>
        private static void Footing()
        {
            var timeline = new MM2CarrierReactionTimeline();
            var snapshot = new MM2CarrierTerrainState.Snapshot { Valid = true, Grounded = true, Slope = 15f, Roughness = 0.5f };
            for (int i = 0; i < 120; i++) timeline.Step(snapshot, 1f / 60f, false);
            Require(Mathf.Abs(timeline.Slope - 0.5f) < 0.001f, "slope consumed as signed degrees (15/30)");
            Require(Mathf.Abs(timeline.Balance - 0.5f) < 0.001f, "roughness consumed as 0..1");
            // Next come 0.5 s ungrounded with a fall speed but LostSupport never set, then a
            // landed snapshot; without a tracked LostSupport, nothing may be counted.
            snapshot.Grounded = false;
            snapshot.Slope = 0f;
            snapshot.Roughness = 0f;
            snapshot.FallSpeed = 3f;
            for (int i = 0; i < 30; i++) timeline.Step(snapshot, 1f / 60f, false);
            snapshot.Grounded = true;
            snapshot.Landed = true;
            snapshot.LandingSpeed = 6f;
            timeline.Step(snapshot, 1f / 60f, false);
            Require(timeline.ReactionCount == 0 && timeline.LandingCount == 0, "no interval without a tracked LostSupport");
            // Repeats the landed snapshot with a zero and a NaN time step, and neither may
            // register a landing.
            timeline.Step(snapshot, 0f, false);
            timeline.Step(snapshot, float.NaN, false);
            Require(timeline.LandingCount == 0, "untimed steps ignored");
            checks += 4;
        }

        /// <summary>
        /// Counts bytes allocated on this thread across 600 Step and 2400 BuildPose calls; one Step
        /// and BuildPose run before the baseline so one-time setup is excluded.
        /// </summary>
        private static void Allocation()
        {
            var r = new Rig(60f, Edge - 0.6f, Upper);
            var timeline = r.Timeline;
            var airborne = new MM2CarrierTerrainState.Snapshot { Valid = true, Grounded = false, LostSupport = true, FallSpeed = 3f };
            var landing = new MM2CarrierTerrainState.Snapshot { Valid = true, Grounded = true, Landed = true, LandingSpeed = 5f };
            timeline.Step(airborne, 0.016f, false);
            timeline.BuildPose(CarrierKind.Post, 1f, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, 1f, true, r.Pos, r.Rot, out _);
            long before = System.GC.GetAllocatedBytesForCurrentThread();
            for (int i = 0; i < 600; i++)
            {
                // Alternates 30 airborne and 30 landing snapshots, and the pose flag flips every
                // iteration, so both branches are exercised.
                timeline.Step(i % 60 < 30 ? airborne : landing, 0.016f, false);
                for (int c = 0; c < Core.Length; c++)
                {
                    timeline.BuildPose(Core[c], 1f, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, 1f, i % 2 == 0, r.Pos, r.Rot, out _);
                }
            }
            Require(System.GC.GetAllocatedBytesForCurrentThread() == before, "no per-frame allocation in Step/BuildPose");
            checks += 1;
        }

        /// <summary>
        /// The four carrier kinds posed by Rig.Step, PoseAtRest and Allocation.
        /// </summary>
        private static readonly CarrierKind[] Core = { CarrierKind.Post, CarrierKind.Relay, CarrierKind.Cargo, CarrierKind.Zip };

        /// <summary>
        /// Support probe for the test ledge. At x = 9.9 with topY = 3.99, support is 4 and 3.9901
        /// &lt; 4, so the result is Blocked; from x = 10 support is 0.
        /// </summary>
        private sealed class Ledge : MM2CarrierTerrainState.ISupportProbe
        {
            public MM2CarrierTerrainState.Probe Query(float x, float topY, out float supportY)
            {
                supportY = x < Edge ? Upper : 0f;
                // The 0.0001 tolerance lets a top sitting exactly at the support height count as
                // Supported.
                return topY + 0.0001f < supportY ? MM2CarrierTerrainState.Probe.Blocked : MM2CarrierTerrainState.Probe.Supported;
            }
        }

        /// <summary>
        /// Minimal carrier simulation owning one terrain state, one timeline and the pose buffers;
        /// Pos and Rot are overwritten by every BuildPose call, including those in PoseAtRest.
        /// </summary>
        private sealed class Rig
        {
            /// <summary>
            /// Y is height above the lower level; in this file Vy is only decreased by gravity or
            /// set to 0, so the body never moves upward.
            /// </summary>
            public float X, Y, Vy;
            public float Dt;
            public bool Grounded = true, Present = true;
            public long Identity = 7L;
            public readonly MM2CarrierTerrainState State = new MM2CarrierTerrainState();
            public readonly MM2CarrierReactionTimeline Timeline = new MM2CarrierReactionTimeline();
            public readonly Ledge Probe = new Ledge();
            public readonly Vector3[] Pos = new Vector3[6];
            public readonly Vector3[] Rot = new Vector3[6];
            public readonly System.Collections.Generic.List<string> Phases = new System.Collections.Generic.List<string>();
            public bool GaitBlockedInAir;
            /// <summary>
            /// Starts at negative infinity so that the first sample always replaces it.
            /// </summary>
            public float MaxGroundedBodyY = float.NegativeInfinity;
            public float MaxAirBodyY = float.NegativeInfinity;

            public Rig(float hz, float x, float y)
            {
                Dt = 1f / hz;
                X = x;
                Y = y;
            }

            /// <summary>
            /// One fixed step: optional walk, loss of support past the edge, gravity with a snap to
            /// Y = 0, then sampling, the timeline step, phase and gait bookkeeping, and pose
            /// builds.
            /// </summary>
            public void Step(bool walk, bool ending = false)
            {
                if (walk) X += WalkSpeed * Dt;
                // The Y > 0 test keeps a carrier already on the lower level from being ungrounded
                // again as it walks on.
                if (Grounded && X >= Edge && Y > 0f) Grounded = false;
                if (!Grounded)
                {
                    Vy -= G * Dt;
                    Y += Vy * Dt;
                    // Overshoot below 0 is clamped, so the touchdown frame reports Y = 0 and zero
                    // vertical speed.
                    if (Y <= 0f) { Y = 0f; Vy = 0f; Grounded = true; }
                }
                var frame = new MM2CarrierTerrainState.Frame { Present = Present, Grounded = Grounded, X = X, Y = Y, Identity = Identity };
                MM2CarrierTerrainState.Snapshot snapshot = State.SampleFrame(frame, Probe, Dt);
                Timeline.Step(snapshot, Dt, ending);
                // Appends only on a phase change, so a run of frames in one phase collapses to a
                // single entry.
                if (Phases.Count == 0 || Phases[Phases.Count - 1] != Timeline.Phase) Phases.Add(Timeline.Phase);
                if (Timeline.Airborne && Timeline.Confirmed && !Timeline.GaitAllowed) GaitBlockedInAir = true;
                foreach (CarrierKind kind in Core)
                {
                    Timeline.BuildPose(kind, 1.2f, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, 1f, true, Pos, Rot, out float weight);
                    MM2CarrierReactionChecks.Require(weight >= 0f && !float.IsNaN(Pos[0].y), "finite pose " + kind);
                    // Pos[0].y serves as the body height, and invalid snapshots are grouped with
                    // grounded ones.
                    if (snapshot.Grounded || !snapshot.Valid) MaxGroundedBodyY = Mathf.Max(MaxGroundedBodyY, Pos[0].y);
                    else MaxAirBodyY = Mathf.Max(MaxAirBodyY, Pos[0].y);
                }
            }

            /// <summary>
            /// Rounds up, so the requested time is always covered even when it is not a whole
            /// number of steps.
            /// </summary>
            public void Run(float seconds, bool walk)
            {
                int steps = Mathf.CeilToInt(seconds / Dt);
                for (int i = 0; i < steps; i++) Step(walk);
            }

            /// <summary>
            /// Rebuilds each core pose and accepts only near-zero output: every position within
            /// 1e-3, every rotation within 0.05, and a weight of at most 1e-3.
            /// </summary>
            public bool PoseAtRest()
            {
                foreach (CarrierKind kind in Core)
                {
                    Timeline.BuildPose(kind, 1.2f, Vector3.forward, Vector3.right, Vector3.right, Vector3.right, 1f, true, Pos, Rot, out float weight);
                    for (int i = 0; i < Pos.Length; i++)
                    {
                        if (Pos[i].magnitude > 1e-3f || Rot[i].magnitude > 0.05f) return false;
                    }
                    if (weight > 1e-3f) return false;
                }
                return true;
            }
        }
    }
}
