/*
 * Drives the procedural presentation of one carrier. At initialization it merges the visual's
 * enabled mesh renderers into a single skinned mesh, assigns each vertex to at most two bones from
 * its normalized height and across-track position, and hides the source renderers, restoring them
 * if rigging fails. Each LateUpdate, or each explicit probe step, it reads the duel for its own
 * unit, shots and health drops, eases spring states toward body, limb and brace targets, and
 * writes bone poses as offsets from rest. Once its health reaches zero or its side celebrates, a
 * timed ending takes over for good: kind-specific curves built from smoothstep windows, a cosmetic
 * terrain drop and landing pulses. Without a rig, the same motion is applied to a neutral rig root
 * that holds the visual.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Order 150 makes Unity run this LateUpdate after behaviours with a lower order value,
    /// including default-order ones, so positions those scripts set in the same frame are read
    /// after they change.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class MM2CarrierMotion : MonoBehaviour
    {
        /// <summary>
        /// Serializable snapshot of one bone, filled by CaptureJointPoses from the bone's name and
        /// its current local position and rotation.
        /// </summary>
        [System.Serializable]
        public sealed class JointPose
        {
            public string name;
            public Vector3 position;
            public Quaternion rotation;
        }

        /// <summary>
        /// One source mesh read from a MeshFilter: positions, normals, tangents, UVs, per-submesh
        /// index arrays and materials, plus m, the matrix from that mesh's space into rig-root
        /// space. BuildRig bakes every Src through m into one merged vertex list.
        /// </summary>
        struct Src
        {
            public Vector3[] p;
            public Vector3[] n;
            public Vector4[] t;
            public Vector2[] uv;
            public int[][] sub;
            public Material[] mats;
            public Matrix4x4 m;
        }

        /// <summary>
        /// Label of the current ending sub-motion. It stays "none" until BeginEnding, then the win
        /// and defeat curves and the overlays rewrite it each ending frame.
        /// </summary>
        public string EndingBeat { get; private set; } = "none";
        public bool Skinned { get; private set; }
        public int StepsTaken { get; private set; }
        public int RecoilCount { get; private set; }
        public int HitCount { get; private set; }
        public float DistanceTravelled { get; private set; }
        public float WheelRotationDegrees { get; private set; }
        public int RiggedVertexCount { get; private set; }
        public int BoneCount => bones != null ? bones.Length : 0;
        /// <summary>
        /// Real seconds the ending phase lasts: 2.3 for a winner and 4.8 for a loser. EndingElapsed
        /// is clamped to it, and reaching it switches EndingPhase to its final value.
        /// </summary>
        public float EndingDuration => endingWinner ? WinnerHold : LoserHold;
        public float EndingPerformanceTime => endingP;
        public float EndingCosmeticDrop => endingDrop;
        public float EndingAirborne => endingAir;
        public bool EndingFellOut { get; private set; }
        public bool EndingHasSupport { get; private set; }
        /// <summary>
        /// Height of the presented feet: the root's world y minus the cosmetic drop, so it sits
        /// below the root while the visual falls toward lower ground.
        /// </summary>
        public float EndingVisualFeetY => transform.position.y - endingDrop;
        public float EndingSupportY { get; private set; } = float.NaN;
        public float EndingStagger => endingDelay;
        /// <summary>
        /// True once the performance clock has reached the full main length, within 1e-4, and the
        /// carrier is fully grounded (endingAir at zero).
        /// </summary>
        public bool EndingHeld => EndingPhase != "none" && endingP >= (endingWinner ? WinnerMain : LoserMain) - 1e-4f && endingAir <= 0f;
        public float EndingElapsed { get; private set; }
        public bool EndingComplete => EndingPhase == "defeated" || EndingPhase == "victorious";
        /// <summary>
        /// Display yaws for facing +x and facing -x. Only the difference from the yaw chosen at
        /// initialization is applied, so a carrier set up facing right that later faces left turns
        /// by 28 - 152 = -124 degrees.
        /// </summary>
        public float RightYaw = 152f;
        public float LeftYaw = 28f;
        public string RigSummary { get; private set; } = "not initialized";
        public string EndingPhase { get; private set; } = "none";
        public bool ProbeDriven { get; private set; }
        public float PresentationClock => clock;
        /// <summary>
        /// First bone (body or hull) when the skinned rig exists, otherwise null.
        /// </summary>
        public Transform AttachmentBody => Skinned && bones != null && bones.Length > 0 ? bones[0] : null;

        /// <summary>
        /// Mesh renderers disabled when the skinned mesh replaces them. RestoreOriginal and
        /// OnDestroy enable them again.
        /// </summary>
        readonly List<Renderer> hidden = new();
        CarrierKind kind;
        GameObject visual;
        Transform rigRoot;
        /// <summary>
        /// Driven bones. Index 0 is the body, 1 and 2 are the two ground contacts (feet, wheels or
        /// tracks), and 3 and up are the kind's upper parts.
        /// </summary>
        Transform[] bones;
        string[] boneNames;
        /// <summary>
        /// After BuildRig, each bone's rest local position relative to its parent, so Pose can
        /// write rest plus offset directly.
        /// </summary>
        Vector3[] restPos;
        /// <summary>
        /// Per bone, the number of vertices carrying more than 0.01 of its weight. Used in
        /// RigSummary and VerticesOnBone.
        /// </summary>
        int[] boneVerts;
        SkinnedMeshRenderer smr;
        Mesh skinMesh;
        bool initialFaceRight;
        /// <summary>
        /// axisL is the horizontal rig-space axis that separates the two contact groups; axisF is
        /// the horizontal axis perpendicular to it.
        /// </summary>
        Vector3 axisL = Vector3.right, axisF = Vector3.forward;
        float height = 2.5f;
        /// <summary>
        /// Per-side wheel radius, measured only for Cargo and used to decide wheel membership and
        /// hub height.
        /// </summary>
        float[] wheelRadius = new float[2];
        float cargoParcelSide = 1f;
        bool initialized;
        Vector3 lastRootPos;
        MM2Duel duel;
        MM2Terrain terrain;
        /// <summary>
        /// me is the duel unit index nearest this transform, -1 until ObserveDuel first runs;
        /// lastShots is the last ShotsFired value seen; shooter is the active player when the last
        /// new shot was counted.
        /// </summary>
        int me = -1, lastShots = -1, shooter = -1;
        /// <summary>
        /// manualNotifyTime holds the clock of the last NotifyFire or NotifyHit. For 0.3 s after
        /// it, ObserveDuel does not start its own recoil or hit, so one event is not played twice.
        /// The start value of -10 keeps that window closed at startup.
        /// </summary>
        float lastHealth = -1f, manualNotifyTime = -10f;
        MM2DragLaunch drag;
        /// <summary>
        /// gaitPhase counts stride cycles; lastStepPhase keeps the previous frame's phase so each
        /// half-cycle crossing adds one step.
        /// </summary>
        float gaitPhase, gaitWeight, lastStepPhase, speed;
        Vector3 travelDir = Vector3.right;
        float turn, turnVel;
        float clock;
        bool endingWinner;
        Vector3[] endingStartPositions;
        Quaternion[] endingStartRotations;
        Quaternion endingWheelA, endingWheelB;
        /// <summary>
        /// Cosmetic ending state: endingDrop is how far the visual sits below the root, endingDropV
        /// its fall speed, endingAir a 0..1 airborne blend, endingAirHeld the seconds of
        /// performance deferred while airborne, endingLandHit the last landing's 0.25..1 strength
        /// and endingRootFall the strongest recent root descent speed.
        /// </summary>
        float endingDrop, endingDropV, endingAir, endingAirHeld, endingLandHit, endingRootFall = 0f;
        /// <summary>
        /// endingDelay is the stagger (0 or 0.15 s), endingP the performance clock in main-curve
        /// units, and endingHop the vertical hop added to the rig root.
        /// </summary>
        float endingLastClock, endingLastRootY, endingDelay, endingP, endingHop;
        /// <summary>
        /// Seconds since the last presented landing. The starting 99 is far past every overlay
        /// window, so no landing plays until one happens.
        /// </summary>
        float endingLandAge = 99f;
        /// <summary>
        /// Set for odd team slots so they perform with the opposite arm or foot.
        /// </summary>
        bool endingMirror;
        /// <summary>
        /// Scratch per-bone position offsets, rebuilt every ending frame. Six entries cover the
        /// largest bone table (Zip and Relay have six bones).
        /// </summary>
        readonly Vector3[] endOff = new Vector3[6];
        /// <summary>
        /// Scratch per-bone rotation vectors for Rot: direction is the axis, length is the angle in
        /// degrees.
        /// </summary>
        readonly Vector3[] endRot = new Vector3[6];
        /// <summary>
        /// Scratch wheel spin angles in degrees; entries 1 and 2 match the wheel bones.
        /// </summary>
        readonly float[] endSpin = new float[3];
        /// <summary>
        /// Spring value and velocity pairs for body offset, body rotation, limb kick and head lag.
        /// Recoil pushes their velocities and Spring pulls them back toward their targets.
        /// </summary>
        Vector3 bodyOff, bodyOffV, bodyRot, bodyRotV, limbKick, limbKickV, headLag, headLagV;
        float brace;   // 0..1 eased brace while the carrier is the incoming target
        bool refined;
        /// <summary>
        /// Seconds since the last presented hit; 99 means no flinch is running.
        /// </summary>
        float flinchAge = 99f;
        /// <summary>
        /// Flinch strength from 0.5 to 1, set by Hit from the damage taken.
        /// </summary>
        float flinchK;
        /// <summary>
        /// The flinch lasts 0.2 s, tilts the body up to 2.5 degrees and shifts it by 0.006 times
        /// the height scale.
        /// </summary>
        public const float FlinchSeconds = 0.20f;
        public const float FlinchDegrees = 2.5f;
        public const float FlinchShift = 0.006f;
        /// <summary>
        /// 0..1 lean toward the aim reference, eased at 3 per second while this carrier is the
        /// active player, able to act and aiming.
        /// </summary>
        float attention;
        /// <summary>
        /// Countdown set to 0.65 s whenever aim or power changes, so aiming still counts briefly
        /// after the input stops.
        /// </summary>
        float aimActivity;
        float previousAim, previousPower;

        /// <summary>
        /// Terrain sampler and reaction timeline owned by this carrier; ResetTerrainReaction clears
        /// both.
        /// </summary>
        readonly MM2CarrierTerrainState terrainState = new();
        MM2CarrierTerrainState.Snapshot terrainSnapshot;
        readonly MM2CarrierReactionTimeline reaction = new();
        /// <summary>
        /// Additive per-bone position offsets and rotation vectors that ApplyTerrainReactionPose
        /// lays over the pose built each live frame.
        /// </summary>
        readonly Vector3[] reactionPos = new Vector3[6];
        readonly Vector3[] reactionRot = new Vector3[6];
        float reactionWheelSpin;
        /// <summary>
        /// Ending lengths in performance units and hold times in real seconds, for winner and
        /// loser.
        /// </summary>
        public const float WinnerMain = 3.85f;
        public const float LoserMain = 1.0f;
        public const float WinnerHold = 2.3f;
        public const float LoserHold = 4.8f;
        /// <summary>
        /// The winner's performance clock runs 2.2 times faster than real time.
        /// </summary>
        public const float WinnerTempo = 2.2f;
        /// <summary>
        /// 3.85 / 2.2 = 1.75 real seconds of winner animation.
        /// </summary>
        public const float WinnerRealMain = WinnerMain / WinnerTempo;
        /// <summary>
        /// 1.75 + 0.15 = 1.9 s, long enough for a staggered odd-slot unit to finish as well.
        /// </summary>
        public const float WinnerCelebrationSeconds = WinnerRealMain + StaggerStep;
        /// <summary>
        /// Both the delay for odd team slots and the time EndingPose takes to blend from the
        /// captured start pose.
        /// </summary>
        const float StaggerStep = 0.15f;
        /// <summary>
        /// Gravity for the cosmetic drop in m/s², with fall speed capped at TerminalFall.
        /// </summary>
        const float CosmeticGravity = 9.8f;
        public const float TerminalFall = 60f;

        /// <summary>
        /// Starts the ending and clears every ending field so a new ending never inherits old drop,
        /// air or landing state. The team slot is me modulo TeamSize, or 0 for solo sides; with
        /// TeamSize 2 and me 3 the slot is 1, so this unit waits 0.15 s and mirrors its gestures.
        /// Current bone poses are captured so the ending blends from wherever the live motion left
        /// them.
        /// </summary>
        void BeginEnding(bool winner)
        {
            endingWinner = winner;
            EndingPhase = winner ? "celebrating" : "knockout";
            EndingElapsed = 0f;
            gaitWeight = speed = brace = 0f;
            // Gait, speed and brace are zeroed so no live motion carries over into the ending.
            int unitInTeam = duel != null && duel.TeamSize > 1 && me >= 0 ? me % duel.TeamSize : 0;
            endingDelay = (unitInTeam & 1) * StaggerStep;
            endingMirror = (unitInTeam & 1) == 1;
            endingDrop = endingDropV = endingAir = endingAirHeld = endingLandHit = endingRootFall = endingP = endingHop = 0f; endingLandAge = 99f;
            endingLastClock = clock; endingLastRootY = transform.position.y; EndingFellOut = EndingHasSupport = false; EndingSupportY = float.NaN;
            EndingBeat = winner ? "attention" : "power-down"; flinchAge = 99f;
            // Without a rig there is nothing to capture; the non-skinned branch of AnimateEnding
            // never reads the start arrays.
            if (bones == null) return;
            endingStartPositions = new Vector3[bones.Length]; endingStartRotations = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++) { endingStartPositions[i] = bones[i].localPosition; endingStartRotations[i] = bones[i].localRotation; }
            // The starting wheel rotations are kept so the Cargo ending can apply its spin on top
            // of the pose the wheels had when the ending began. Every bone table has at least
            // three entries, so indices 1 and 2 exist.
            endingWheelA = bones[1].localRotation; endingWheelB = bones[2].localRotation;
        }

        /// <summary>
        /// Parabolic bump: 0 at start and end and 1 at the midpoint. Arc(0.865, 0.75, 0.98) gives u
        /// = 0.5, so 4·0.5·0.5 = 1.
        /// </summary>
        static float Arc(float t, float start, float end) { if (t <= start || t >= end) return 0f; float u = (t - start) / (end - start); return 4f * u * (1f - u); }
        /// <summary>
        /// Smooth rise from start to hold, then a smooth fall from hold to end.
        /// </summary>
        static float Gesture(float t, float start, float hold, float end) { return S(start, hold, t) * (1f - S(hold, end, t)); }
        /// <summary>
        /// Window with a plateau: rises from a to b, stays at 1, falls from c to d. For example
        /// Hold(1.0, 0.35, 0.70, 1.50, 1.80) is 1.
        /// </summary>
        static float Hold(float t, float a, float b, float c, float d) { return S(a, b, t) * (1f - S(c, d, t)); }

        /// <summary>
        /// Writes one bone's ending target as rest plus offset. mix eases from 0 to 1 over the
        /// first 0.15 s of EndingElapsed, so the bone glides from the captured start pose instead
        /// of snapping, and after that the target is used as is.
        /// </summary>
        void EndingPose(int i, Vector3 offset, Quaternion rotation)
        {
            if (bones == null || i >= bones.Length) return;
            float mix = S(0f, StaggerStep, EndingElapsed);
            bones[i].localPosition = Vector3.Lerp(endingStartPositions[i], restPos[i] + offset, mix);
            bones[i].localRotation = Quaternion.Slerp(endingStartRotations[i], rotation, mix);
        }
        // Across-track commander axis (outward on the right carrier, mirrored on the left).
        Vector3 Out(int i) { return bones != null && restPos != null && i < restPos.Length ? (Vector3.Dot(restPos[i], axisL) <= 0f ? axisF : -axisF) : i == 4 ? -axisF : axisF; }

        /// <summary>
        /// Returns how far the root is above the floor, clamped at zero. A non-finite root returns
        /// 0 with no fall. A missing or non-finite floor returns infinity and sets fellOut, so the
        /// visual keeps falling. Root 5.2 over floor 4.9 gives 0.3.
        /// </summary>
        public static float CosmeticGap(float rootY, bool hasFloor, float floorY, out bool fellOut)
        {
            fellOut = false;
            if (!MM2Ballistics.Finite(rootY)) return 0f;
            if (!hasFloor || !MM2Ballistics.Finite(floorY))
            {
                fellOut = true;
                return float.PositiveInfinity;
            }
            return Mathf.Max(0f, rootY - floorY);
        }

        /// <summary>
        /// Advances the presented drop toward the gap and returns the impact speed on the frame it
        /// lands, otherwise 0. From rest with a gap of 1 and dt 0.05, velocity becomes 0.49 and
        /// drop 0.0245, so no landing yet. An infinite gap falls without end at no more than 60
        /// m/s.
        /// </summary>
        public static float StepCosmeticDrop(ref float drop, ref float velocity, float gap, float dt)
        {
            // The gap has shrunk below the current drop (the root moved down or the floor rose),
            // so the visual snaps onto the support without a landing.
            if (drop > gap)
            {
                drop = gap;
                velocity = 0f;
                return 0f;
            }
            // A resting visual less than 3 cm above its support creeps down at 0.5 m/s without
            // reporting a landing, so small ledges never trigger the impact pulse.
            if (velocity == 0f && gap - drop < 0.03f)
            {
                drop = Mathf.MoveTowards(drop, gap, dt * 0.5f);
                return 0f;
            }
            // A zero step changes nothing beyond the two snap cases above.
            if (dt <= 0f) return 0f;
            velocity = Mathf.Min(velocity + CosmeticGravity * dt, TerminalFall);
            drop += velocity * dt;
            if (drop < gap) return 0f;
            // The fall has reached the support: the drop is pinned to the gap and the speed at
            // contact is returned as the landing strength.
            float landing = velocity;
            drop = gap;
            velocity = 0f;
            return landing;
        }

        /// <summary>
        /// Wraps SupportGap for this carrier and publishes the fall-out flag and support height.
        /// When the support cannot be evaluated it returns 0 and leaves the previous flags as they
        /// were.
        /// </summary>
        float CosmeticSupportGap()
        {
            if (!SupportGap(duel, terrain, transform.position, endingDrop,
                            out float gap, out bool fellOut, out float floor))
                return 0f;
            EndingFellOut = fellOut;
            EndingHasSupport = !fellOut;
            EndingSupportY = fellOut ? float.NaN : floor;
            return gap;
        }

        /// <summary>
        /// Finds the support under p and the gap above it. The duel's layered model is used when
        /// present, else the terrain height at p.x. It returns false if p is non-finite or no
        /// terrain source exists, and the out values then stay at 0, false and NaN.
        /// </summary>
        public static bool SupportGap(MM2Duel duel, MM2Terrain terrain, Vector3 p,
            float drop, out float gap, out bool fellOut, out float floor)
        {
            gap = 0f; fellOut = false; floor = float.NaN;
            if (!MM2Ballistics.Finite(p.x) || !MM2Ballistics.Finite(p.y)) return false;
            var model = duel != null ? duel.LayeredModel : null;
            bool hasFloor;
            if (model != null)
            {
                // Support is searched just above the carried feet, across the body's half-width.
                float carriedY = MM2Ballistics.Finite(drop) ? p.y - drop : p.y;
                // The search starts 2 cm above the feet as currently presented (root minus drop),
                // so the surface the visual already stands on is found again rather than the next
                // one below it.
                hasFloor = MM2EndingSupport.Find(model, p.x, carriedY + 0.02f,
                    MM2LayeredBody.HalfWidth, out MM2LayeredTerrain.Support support);
                // support.Y is taken even when no support was found; CosmeticGap then ignores it
                // because hasFloor is false.
                floor = support.Y;
            }
            else if (terrain != null)
            {
                floor = terrain.HeightAt(p.x);
                hasFloor = MM2Ballistics.Finite(floor);
            }
            else return false;
            gap = CosmeticGap(p.y, hasFloor, floor, out fellOut);
            return true;
        }

        /// <summary>
        /// Rig rotation matching the live frame: the smoothed gait turn on top of the display yaw
        /// difference for the side the carrier now faces.
        /// </summary>
        Quaternion EndingRigBase()
        {
            float displayedYaw = (transform.right.x >= 0f ? RightYaw : LeftYaw)
                                 - (initialFaceRight ? RightYaw : LeftYaw);
            return Quaternion.Euler(0, turn, 0) * Quaternion.Euler(0, displayedYaw, 0);
        }

        /// <summary>
        /// Per ending frame, advances the cosmetic drop, detects root descents and eases the
        /// airborne blend. The root's vertical speed comes from its y change over dt.
        /// </summary>
        void UpdateEndingSupport(float dt)
        {
            float y = transform.position.y;
            float rootVelocity = dt > 0f
                ? (y - endingLastRootY) / dt : 0f;
            endingLastRootY = y;

            float gap = CosmeticSupportGap();
            float landing = StepCosmeticDrop(ref endingDrop, ref endingDropV, gap, dt);
            EndingLand(landing);

            // An active root descent is immediate evidence that the old support has
            // been lost. Keep the strongest recent descent until the carrier comes
            // to rest, then present it as a landing.
            bool descending = rootVelocity < -0.6f;
            // A root falling faster than 0.6 m/s keeps its fastest speed. When the descent stops,
            // that speed plays as a landing: a 3 m/s drop gives endingLandHit = 3 / 7 ≈ 0.43.
            if (descending) endingRootFall = Mathf.Max(endingRootFall, -rootVelocity);
            else if (endingRootFall > 0f)
            {
                EndingLand(endingRootFall);
                endingRootFall = 0f;
            }

            // Airborne while the selected gap is clearly open or the root is descending.
            bool air = gap - endingDrop > 0.05f || descending;
            float target = air ? 1f : 0f;
            // endingAir rises at 10 per second and falls at 6, so it reaches full air in 0.1 s and
            // clears in about 0.17 s.
            endingAir = Mathf.MoveTowards(endingAir, target, dt * (target > endingAir ? 10f : 6f));
            endingLandAge += dt;
        }

        /// <summary>
        /// Ignores impacts below 0.8 m/s. Otherwise it maps speed onto a 0.25 to 1 strength (0.8
        /// gives 0.114, raised to 0.25; 7 or more gives 1) and restarts the landing age.
        /// </summary>
        void EndingLand(float velocity)
        {
            if (velocity < 0.8f) return;
            endingLandHit = Mathf.Clamp(velocity / 7f, 0.25f, 1f);
            endingLandAge = 0f;
        }

        /// <summary>
        /// Builds one ending frame: update the support and drop, derive the performance clock,
        /// clear the scratch channels, run the kind's curves, add the overlays, then write them to
        /// the rig root and bones.
        /// </summary>
        void AnimateEnding(Vector3 opponent)
        {
            // The presented terrain drop is cosmetic only. It never changes hit geometry
            // or authoritative health. Landing impact is a short-lived velocity pulse.
            float dropDt = Mathf.Clamp(clock - endingLastClock, 0f, 0.05f);
            endingLastClock = clock;
            UpdateEndingSupport(dropDt);

            // Time spent airborne must not consume the fixed endgame cues.
            // The aerial hold is bounded so the final pose is still reached
            // before the ending ends.
            float main = endingWinner ? WinnerMain : LoserMain;
            float tempo = endingWinner ? WinnerTempo : 1f;
            // Upper bound on time spent airborne. For a winner with no stagger: 2.3 - 1.75 - 0 -
            // 0.05 = 0.5 s, or 0.35 s with the 0.15 stagger. A loser gets 4.8 - 1 - 0.05 = 3.75 s,
            // or 3.6 s with the stagger. This leaves room for the curves to reach their final
            // pose.
            float maxDelay = Mathf.Max(0f, EndingDuration - main / tempo - endingDelay - 0.05f);
            if (endingAir > 0f)
                endingAirHeld = Mathf.Min(maxDelay, endingAirHeld + dropDt * endingAir);
            // After the ending completes, the clock is pinned at main. Before that it is real time
            // minus stagger and airborne hold, times the tempo: a winner at 1.0 s with delay 0.15
            // and 0.1 s held gives (1.0 - 0.15 - 0.1) · 2.2 = 1.65.
            endingP = EndingComplete
                      ? main
                      : Mathf.Clamp((EndingElapsed - endingDelay - endingAirHeld) * tempo, 0f, main);
            float performance = endingP;
            // Scale relative to a 2.5 m reference height, so offsets grow with the model; a 2.5 m
            // carrier uses the authored metres unchanged.
            float hs = height / 2.5f;
            // Horizontal axis perpendicular to the reference direction. Rotating about it tips
            // bones toward or away from that direction, which the curves use for bows.
            Vector3 axis = Vector3.Cross(Vector3.up, opponent).normalized;
            // Channels are cleared each frame so the curves can set with = and then stack with +=.
            for (int k = 0; k < endOff.Length; k++) endRot[k] = endOff[k] = Vector3.zero;
            endSpin[1] = endSpin[2] = 0f; endingHop = 0f;
            if (!endingWinner) Defeat(performance, hs, axis, opponent);
            else switch (kind)
            {
                case CarrierKind.Post:  PostWin(performance, hs, axis); break;
                case CarrierKind.Zip:   ZipWin(performance, hs, axis); break;
                case CarrierKind.Cargo: CargoWin(performance, hs, axis); break;
                default:                RelayWin(performance, hs, axis); break;
            }
            Overlays(hs, axis);
            // The drop is a world-down distance converted into the root's local space so it stays
            // vertical under rotation or scale; the hop is added on top.
            rigRoot.localPosition = transform.InverseTransformVector(Vector3.down * endingDrop)
                                    + Vector3.up * endingHop;

            // Without a rig, only the body channel applies: the visual is reparented under the rig
            // root, keeping its world pose, and the root takes the body offset and rotation.
            if (!Skinned)
            {
                if (visual != null && visual.transform.parent != rigRoot)
                    visual.transform.SetParent(rigRoot, true);
                rigRoot.localPosition += endOff[0];
                rigRoot.localRotation = EndingRigBase() * Rot(endRot[0]);
                return;
            }

            EndingPose(0, endOff[0], Rot(endRot[0]));
            // Per-contact ground following and track pitch fade out as the carrier leaves the
            // ground.
            float blend = 1f - endingAir;
            Vector3 axle = Vector3.Cross(Vector3.up, axisF).normalized;
            // Support follows each contact's own terrain height, within a clamp.
            for (int i = 1; i <= 2; i++)
            {
                Vector3 ground = Vector3.up * (EndingGround(i) * blend);
                Quaternion pose;
                // Cargo wheels rotate about the axle on top of their captured start rotations.
                // Relay tracks pitch with the slope beneath them, and other contacts take their
                // curve rotation directly.
                if (kind == CarrierKind.Cargo)
                {
                    pose = Quaternion.AngleAxis(endSpin[i], axle)
                           * (i == 1 ? endingWheelA : endingWheelB);
                }
                else if (kind == CarrierKind.Relay)
                {
                    pose = Rot(axle * (TrackPitch(i) * blend) + endRot[i]);
                }
                else pose = Rot(endRot[i]);
                EndingPose(i, ground + endOff[i], pose);
            }
            if (kind == CarrierKind.Cargo)
            {
                // The Cargo parcel turns back against 85% of the body's rotation, so it stays
                // close to level while the body tips.
                endRot[4] += -endRot[0] * 0.85f;
            }
            // The remaining upper bones, capped by the six scratch slots.
            for (int i = 3; i < bones.Length && i < endOff.Length; i++)
                EndingPose(i, endOff[i], Rot(endRot[i]));
        }

        /// <summary>
        /// Vertical offset, clamped to ±0.3 m, that moves a contact onto the ground under its own
        /// rest point, measured from the presented feet height (root minus drop). Ground 0.5 m
        /// above the feet gives 0.3.
        /// </summary>
        float EndingGround(int bone)
        {
            if (terrain == null || bones == null || bone >= bones.Length) return 0f;
            Vector3 world = rigRoot.TransformPoint(RestWorldInRig(bone));
            float root = transform.position.y - endingDrop;
            float relative = duel != null && duel.LayeredModel != null
                ? duel.SurfaceNear(world.x, root) - root
                : terrain.HeightAt(world.x) - root;
            return MM2Ballistics.Finite(relative) ? Mathf.Clamp(relative, -0.30f, 0.30f) : 0f;
        }

        /// <summary>
        /// Adds the non-curve layers. A loser only gets a short compression after a landing. A
        /// winner has its whole performance scaled down while airborne, with a dip and a fast wave
        /// added, and gets a damped bounce after landing.
        /// </summary>
        void Overlays(float hs, Vector3 bowAxis)
        {
            float blend = 1f - endingAir;
            if (!endingWinner)
            {
                // Aerial impact: brief downward compression.
                if (endingLandHit > 0f && endingLandAge < 1f)
                    endOff[0].y -= 0.025f * hs * endingLandHit * S(0f, 0.05f, endingLandAge)
                                   * Mathf.Exp(-endingLandAge * 9f);
                if (endingAir > 0.5f) EndingBeat = "falling";
                return;
            }
            if (blend < 1f)
            {
                // Scaling by (1 - air) hands the pose over to the airborne overlay; at full air
                // only the overlay remains.
                for (int i = 0; i < endOff.Length; i++) { endOff[i] *= blend; endRot[i] *= blend; }
                endSpin[1] *= blend; endSpin[2] *= blend; endingHop *= blend;
                // Airborne: a dip with a frantic wave about the up axis.
                float air = endingAir;
                // sin(clock·19) swings about three times per second with ±5 degrees at full air.
                float wave = Mathf.Sin(clock * 19f) * 5f * air;
                endRot[0] += bowAxis * (-9f * air);
                endOff[1] += Vector3.up * (0.03f * hs * air);
                endOff[2] += Vector3.up * (0.045f * hs * air);
                if (kind == CarrierKind.Post || kind == CarrierKind.Zip)
                {
                    endRot[3] += Out(3) * (26f * air + wave);
                    endRot[4] += Out(4) * (26f * air - wave);
                    if (kind == CarrierKind.Zip) endRot[5] += bowAxis * (-10f * air);
                }
                else if (kind == CarrierKind.Cargo) endRot[3] += Out(3) * (22f * air + wave);
                else { endRot[3] += bowAxis * (-4f * air); endRot[5] += bowAxis * (-10f * air) + Vector3.up * wave; }
            }
            // Landing titter on top of the victory pose (unmistakably "victorious").
            if (endingLandHit > 0f && endingLandAge < 2.5f)
            {
                // Damped cosine of about 2.4 Hz with decay rate 5. At age 0 the body dips by
                // 0.09·hs·strength, and by 2.5 s the envelope has shrunk to e^-12.5.
                float decay = Mathf.Exp(-endingLandAge * 5f);
                float wave = Mathf.Cos(endingLandAge * 15f);
                float env = endingLandHit * decay * wave;
                endOff[0].y -= 0.09f * hs * env;
                endRot[0] += bowAxis * (6f * env);
                if (kind == CarrierKind.Post || kind == CarrierKind.Zip)
                { endRot[3] += Out(3) * (12f * env); endRot[4] += Out(4) * (12f * env); }
                else if (kind == CarrierKind.Cargo) endRot[4] += bowAxis * (8f * env);
                if (bones != null && bones.Length > 5) endRot[5] += bowAxis * (10f * env);
            }
            // "falling" wins over "landing", and "landing" only shows in the first 0.35 s;
            // otherwise the label from the curves stays.
            if (endingAir > 0.5f) EndingBeat = "falling";
            else if (endingLandHit > 0f && endingLandAge < 0.35f) EndingBeat = "landing";
        }

        /// <summary>
        /// Post victory, in performance units: stand to attention up to 0.35, puff the chest with
        /// two facing arcs until about 1.8, salute with one arm up to 2.85 with a fine sin(40p)
        /// shiver, pat the bag with the other arm in three beats up to 3.75, then a small snap into
        /// the final hold.
        /// </summary>
        void PostWin(float p, float hs, Vector3 b)
        {
            // Visible tempo scale k=2.2: celebration ends in 1.75 s of real animation.
            int arm = endingMirror ? 4 : 3, other = 7 - arm;
            float windup = S(0.05f, 0.40f, p);
            float snapR = S(3.50f, WinnerMain, p);
            float chest = Hold(p, 0.35f, 0.70f, 1.50f, 1.80f);
            float faces = Arc(p, 0.75f, 0.98f) + Arc(p, 1.02f, 1.25f);
            endOff[0] = Vector3.up * (0.028f * hs * chest + 0.010f * hs * windup);
            endRot[0] = b * (-6f * windup - 6f * chest + 2f * snapR) - Out(arm) * (2f * chest);
            endRot[3] = Out(3) * (20f * chest + 9f * faces) + b * (-4f * chest);
            endRot[4] = Out(4) * (20f * chest + 9f * faces) + b * (-4f * chest);
            float sal = Hold(p, 1.80f, 1.98f, 2.60f, 2.85f), sw = Mathf.Sin(p * 40f) * 0.8f * Hold(p, 1.98f, 2.05f, 2.5f, 2.6f);
            endRot[arm] += Out(arm) * (36f * sal + sw) + b * (-16f * sal); endRot[other] += Out(other) * (4f * sal);
            endRot[0] += b * (-5f * sal); endOff[0].y += 0.025f * hs * sal;
            float pat = Hold(p, 2.75f, 2.95f, 3.50f, 3.75f), beat = Arc(p, 2.95f, 3.12f) + Arc(p, 3.17f, 3.34f) + Arc(p, 3.39f, 3.56f);
            endRot[other] += Out(other) * (10f * pat - 12f * beat) + b * (-6f * pat);
            endRot[0] += -Out(other) * (4f * pat) + Vector3.up * (5f * pat); endOff[0].y -= 0.012f * hs * beat;
            endRot[3] += Out(3) * (5f * snapR); endRot[4] += Out(4) * (5f * snapR);
            // Beat labels follow the same thresholds as the windows above.
            EndingBeat = p < 0.35f ? "attention" : p < 1.8f ? "chest-puff" : p < 2.8f ? "salute" : p < 3.65f ? "bag-pat" : "proud-hold";
        }

        /// <summary>
        /// Relay victory: the neck lifts and looks (glance), which lerps toward a lasting 0.3 over
        /// 2.5–3.5. A telescope sweep turns the head through one full sine cycle between p 0.9 and
        /// 2.15. A bow from 2.55 to 3.65 tips the hull, tracks and neck forward.
        /// </summary>
        void RelayWin(float p, float hs, Vector3 b)
        {
            float windup = S(0.05f, 0.40f, p), glance = Mathf.Lerp(Hold(p, 0.20f, 0.75f, 2.30f, 2.75f) + 0.15f*Arc(p, 0.55f, 0.90f), 0.30f, S(2.50f, 3.50f, p));
            endOff[4] = Vector3.up * (0.070f * hs * glance); endOff[5] = Vector3.up * (0.060f * hs * glance);
            float sweep = Hold(p, 0.75f, 0.95f, 2.10f, 2.35f), telescope = Mathf.Sin(Mathf.Clamp01((p - 0.9f) / 1.25f) * Mathf.PI * 2f) * sweep;
            endRot[3] = b * (-4f * sweep); endRot[4] = Vector3.up * (9f * telescope); endRot[5] = b * (-12f * sweep) + Vector3.up * (22f * telescope);
            float gesture = Hold(p, 2.55f, 2.95f, 3.25f, 3.65f); endRot[0] = b * (10f * gesture - 3f * windup); endOff[0] = Vector3.up * (-0.025f * hs * gesture);
            endRot[1] = endRot[2] = b * (5f * gesture); endRot[3] += b * (8f * gesture); endRot[4] += b * (10f * gesture);
            endRot[5] += b * (12f * gesture - 6f * S(3.45f, WinnerMain, p));
            EndingBeat = p < 0.20f ? "attention" : p < 0.8f ? "telescope" : p < 2.4f ? "proud-look" : p < 3.65f ? "track-bow" : "proud-hold";
        }

        /// <summary>
        /// Cargo victory: pat and bounce the parcel (bone 4) while the claw (bone 3) hugs the chest
        /// until about 1.6, thump once, then raise and shake the claw from 1.55 to 3.45 with two
        /// cheer bumps, and finally lift the claw slightly for the hold.
        /// </summary>
        void CargoWin(float p, float hs, Vector3 b)
        {
            float windup = S(0.05f, 0.40f, p); float chest = Hold(p, 0.25f, 0.50f, 1.35f, 1.60f), thump = Arc(p, 0.92f, 1.20f);
            float pat = Mathf.Sin((p - 0.30f) * 22f) * Hold(p, 0.30f, 0.40f, 0.80f, 0.95f);
            endOff[4] = Vector3.up * (0.050f * hs * Arc(p, 0.30f, 0.75f) - 0.030f * hs * thump - 0.008f * hs * S(1.0f, 1.6f, p));
            endRot[4] = Vector3.up * (10f * pat) + axisF * (4f * pat); endRot[3] = b * (-22f * chest - 8f * Arc(p, 0.9f, 1.1f)) + Out(3) * (-6f*chest);
            endOff[0] = Vector3.up * (-0.030f * hs * thump);
            float lift = Hold(p, 1.55f, 1.85f, 3.05f, 3.45f), shake = Mathf.Sin((p - 1.85f) * 11f) * Hold(p, 1.85f, 2.00f, 2.90f, 3.10f), cheer = Arc(p, 2.20f, 2.62f);
            float cheer2 = Arc(p, 2.56f, 2.86f); endRot[3] += Out(3) * (34f * lift + 7f * shake) + b * (-10f * lift);
            endOff[4] += Vector3.up * (0.060f * hs * cheer); endRot[4] += axisF * (-6f * cheer);
            endRot[0] = b * (-4f * lift - 3f * windup + 3f * cheer2); endOff[0].y += 0.030f * hs * lift - 0.028f * hs * cheer2;
            endRot[3] += Out(3) * (8f * S(3.2f, 3.8f, p));
            EndingBeat = p < 0.25f ? "attention" : p < 1.55f ? "secure-parcel" : p < 3.4f ? "flourish" : "proud-hold";
        }

        /// <summary>
        /// Zip victory: coil one foot up and stamp it down (to 0.72), a salute with the whip arm
        /// while the guard arm tucks, a double chop with two hops from endingHop between 2.15 and
        /// 2.9, then the arms drop into the hold.
        /// </summary>
        void ZipWin(float p, float hs, Vector3 b)
        {
            // Mirrored units swap the arms (3 and 4) and lift foot 2 instead of foot 1; 3 - other
            // is the opposite foot.
            int whip = endingMirror ? 4 : 3, guard = 7 - whip, other = endingMirror ? 2 : 1;
            float windup = S(0.05f, 0.30f, p); float coil = Hold(p, 0.15f, 0.34f, 0.38f, 0.50f), release = Arc(p, 0.48f, 0.72f);
            endOff[other] = Vector3.up * (0.120f * hs * coil); endRot[other] = b * (-14f * coil);
            endOff[0] = Vector3.up * (-0.045f * hs * release); endRot[3] = Out(3) * (-8f * release); endRot[4] = Out(4) * (-8f * release); endRot[5] = b * (10f * release);
            float face = Hold(p, 0.75f, 0.90f, 1.55f, 1.75f), swing = Arc(p, 0.78f, 0.95f);
            endOff[3 - other] = Vector3.up * (0.050f * hs * swing);
            endRot[whip] += Out(whip) * (34f * face) + b * (-20f * face); endRot[guard] += Out(guard) * (-4f * face); endRot[5] += b * (-8f * face);
            endRot[0] = b * (-5f * face - 3f * windup);
            // twice oscillates with a period of 0.42 performance units, giving two chops inside
            // its window.
            float chop = Hold(p, 1.85f, 2.05f, 3.00f, 3.35f), twice = Mathf.Sin((p - 2.05f) * Mathf.PI * 2f / 0.42f) * Hold(p, 2.05f, 2.15f, 2.90f, 3.0f);
            endRot[3] += Out(3) * (30f * chop + 8f * twice) + b * (-8f * chop); endRot[4] += Out(4) * (30f * chop + 8f * twice) + b * (-8f * chop);
            endRot[5] += Vector3.up * (12f * Mathf.Sin((p - 1.9f) * 9f) * chop) + b * (-6f * chop);
            endingHop = 0.070f * hs * (Arc(p, 2.15f, 2.45f) + Arc(p, 2.60f, 2.90f));
            endOff[0].y -= 0.030f * hs * (Arc(p, 2.0f, 2.2f) + Arc(p, 2.45f, 2.62f) + Arc(p, 2.87f, 3.05f));
            float drop = S(3.10f, 3.70f, p); endRot[3] += Out(3) * (7f * drop); endRot[4] += Out(4) * (7f * drop); endRot[5] += b * (-5f * windup);
            EndingBeat = p < 0.15f ? "attention" : p < 0.75f ? "stamp" : p < 1.8f ? "salute" : p < 3.3f ? "cheer" : "proud-hold";
        }

        /// <summary>
        /// Defeat over one performance unit: recoil (0.05–0.6), flinch (0.2–0.82) and a settling
        /// slump (0.35–1). The body tips forward by 6 degrees for Relay, 7 for Cargo, 9 for Zip and
        /// 10 for Post, with kind-specific drooping of arms, claw, parcel or neck.
        /// </summary>
        void Defeat(float p, float hs, Vector3 b, Vector3 opponent)
        {
            float recoil = S(0.05f, 0.6f, p), flinch = S(0.20f, 0.82f, p), settle = S(0.35f, 1f, p);
            float amount = kind == CarrierKind.Relay ? 6f : kind == CarrierKind.Cargo ? 7f : kind == CarrierKind.Zip ? 9f : 10f;
            endOff[0] = Vector3.up * (-0.018f * hs * settle); endRot[0] = b * (amount * settle);
            switch (kind)
            {
                case CarrierKind.Post:
                    int rifle = endingMirror ? 4 : 3;
                    for (int i = 3; i <= 4; i++) endRot[i] = Out(i) * (-10f * recoil) + b * (16f * flinch);
                    endRot[0] += -Out(rifle) * (2.5f * settle);
                    break;
                case CarrierKind.Zip:
                    endRot[5] = b * (30f * recoil);
                    for (int i = 3; i <= 4; i++) endRot[i] = Out(i) * (-10f * flinch) + b * (18f * flinch);
                    break;
                case CarrierKind.Cargo:
                    endRot[3] = b * (28f * recoil) + Out(3) * (-10f * recoil);
                    endOff[4] = Vector3.up * (-0.012f * hs * flinch);
                    endRot[4] = axisF * (5f * flinch);
                    break;
                default:
                    endRot[5] = b * (24f * recoil);
                    endRot[4] = b * (16f * flinch);
                    endRot[3] = b * (10f * settle);
                    break;
            }
            // "powered-down" appears once p reaches main (1.0), which Defeat sees as p ≥ 0.9999.
            EndingBeat = p < 0.9999f ? "power-down" : "powered-down";
        }

        public string TerrainReactionPhase => reaction.Phase;
        public int TerrainReactionCount => reaction.ReactionCount;
        public int LandingReactionCount => reaction.LandingCount;
        public float LastLandingSpeed => reaction.LastLandingSpeed;
        public MM2CarrierTerrainState.Snapshot TerrainSnapshot => terrainSnapshot;

        /// <summary>
        /// Clears the terrain sampler, its snapshot, the per-bone reaction offsets and the wheel
        /// spin, passing counts through to the timeline's own reset.
        /// </summary>
        void ResetTerrainReaction(bool counts)
        {
            terrainState.Reset();
            terrainSnapshot = default;
            reaction.Reset(counts);
            System.Array.Clear(reactionPos, 0, reactionPos.Length);
            System.Array.Clear(reactionRot, 0, reactionRot.Length);
            reactionWheelSpin = 0f;
        }

        /// <summary>
        /// Samples terrain only while me is a valid unit index; otherwise an empty snapshot is
        /// stored.
        /// </summary>
        void SampleTerrainReaction(float dt)
        {
            terrainSnapshot = duel != null && me >= 0 && me < duel.UnitCount
                ? terrainState.Sample(duel, me, dt) : default;
            reaction.Reset(false);
        }

        /// <summary>
        /// Sets the per-bone reaction offsets and wheel spin to zero before the live pose of this
        /// frame is built.
        /// </summary>
        void BuildTerrainReactionPose(float hs, Vector3 opp, Vector3 dirRig, float dt)
        {
            // Clear any previous reaction pose.
            System.Array.Clear(reactionPos, 0, reactionPos.Length);
            System.Array.Clear(reactionRot, 0, reactionRot.Length);
            reactionWheelSpin = 0f;
        }

        /// <summary>
        /// Lays the reaction offsets over the pose Pose just wrote: positions are added and
        /// rotations applied in front of the current local rotation, for at most six bones.
        /// Rotations shorter than 1e-4 degrees are skipped.
        /// </summary>
        void ApplyTerrainReactionPose()
        {
            if (bones == null) return;
            int count = Mathf.Min(bones.Length, 6);
            for (int i = 0; i < count; i++)
            {
                bones[i].localPosition += reactionPos[i];
                // Cargo wheel hubs remain owned by the wheel-spin pass.
                if (kind != CarrierKind.Cargo || (i != 1 && i != 2))
                    if (reactionRot[i].sqrMagnitude > 1e-8f)
                        bones[i].localRotation = Rot(reactionRot[i]) * bones[i].localRotation;
            }
        }

        /// <summary>
        /// One-time setup; later calls return at once. Missing duel or terrain references are
        /// looked up in the scene. Aim and power default to 45 and 80 when no duel exists, so the
        /// first frame does not read as an aim change.
        /// </summary>
        public void Initialize(CarrierKind kind, GameObject visual,
                               MM2Duel contextDuel = null, MM2Terrain contextTerrain = null)
        {
            if (initialized) return;
            initialized = true;
            this.kind = kind;
            this.visual = visual;
            refined = MM2CarrierReadability.Refined;
            duel = contextDuel != null ? contextDuel : FindAnyObjectByType<MM2Duel>();
            terrain = contextTerrain != null ? contextTerrain : FindAnyObjectByType<MM2Terrain>();
            drag = duel != null ? duel.GetComponent<MM2DragLaunch>() : null;
            previousAim = duel != null ? duel.AimDegrees : 45f;
            previousPower = duel != null ? duel.Power : 80f;
            // Store every visual beneath a neutral rig: body effects can move or breathe
            // without also tilting gun barrels or antennae through a non-uniform hierarchy.
            initialFaceRight = transform.right.x >= 0f;
            lastRootPos = transform.position;
            // The neutral rig root sits under this transform with identity local pose; all
            // rig-space maths in BuildRig and the motion is relative to it.
            rigRoot = new GameObject("MM2 Carrier rig").transform;
            rigRoot.SetParent(transform, false);
            // Any exception while building the rig leaves the carrier with body-only motion
            // instead of failing initialization.
            try { Skinned = BuildRig(); }
            catch (System.Exception exception)
            { Debug.LogWarning($"MM2CarrierMotion: rig build failed ({exception.Message}); using body-only motion.", this); Skinned = false; }
            // On failure the hidden renderers come back and any partial rig is destroyed.
            if (!Skinned) RestoreOriginal();
            Debug.Log($"MM2_MOTION {kind} skinned={Skinned} verts={RiggedVertexCount} bones={BoneCount} {RigSummary}");
        }

        /// <summary>
        /// Marks a manual event, so for 0.3 s ObserveDuel does not start a second recoil or hit for
        /// the same shot.
        /// </summary>
        public void NotifyFire() { manualNotifyTime = clock; Recoil(); }
        public void NotifyHit(float damage = MM2Ballistics.DirectDamage) { manualNotifyTime = clock; Hit(damage); }

        // Model-space distance of a named part from its rest position (the deformation probe).
        public float PartDisplacement(string boneName)
        {
            // Linear search by bone name. With no rig or an unknown name it returns 0. Otherwise
            // it compares the bone's current position, mapped into rig space, with its accumulated
            // rest position.
            if (bones == null) return 0f;
            for (int i = 0; i < bones.Length; i++)
                if (boneNames[i] == boneName)
                    return Vector3.Distance(rigRoot.InverseTransformPoint(bones[i].position), RestWorldInRig(i));
            return 0f;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the internal name table.
        /// </summary>
        public string[] BoneNames => boneNames != null ? (string[])boneNames.Clone() : new string[0];
        public int VerticesOnBone(int i) => boneVerts != null && i >= 0 && i < boneVerts.Length ? boneVerts[i] : 0;

        // Rest position of a driven bone in rig space, accumulating parent rest offsets
        // (bones are parented for readable hierarchy; the motion maths is rig-root-relative).
        Vector3 RestWorldInRig(int i)
        {
            // Sums local rest offsets up the parent chain, which matches the rig-space rest when
            // every parent rotation is identity, as after BuildRig. For the Relay head this is
            // head + neck2 + neck1 + hull rest offsets.
            Vector3 p = restPos[i];
            // Parents are bones too, but rigRoot is not; accumulate by mapping back.
            Transform t = bones[i].parent;
            while (t != null && t != rigRoot)
            {
                int j = System.Array.IndexOf(bones, t);
                if (j >= 0) p += restPos[j];
                t = t.parent;
            }
            return p;
        }

        /// <summary>
        /// Builds the skinned rig and returns whether it succeeded. It merges the meshes into rig
        /// space, finds the height and split axes, weights each vertex to one or two bones by kind,
        /// separates Cargo wheel faces, places the bone pivots, then creates the
        /// SkinnedMeshRenderer and hides the source renderers.
        /// </summary>
        bool BuildRig()
        {
            // Gather the visual's meshes, baked through their current transforms
            // into rig space; the originals stay, hidden, as the fallback body.
            var parts = new List<Src>();
            foreach (var filter in visual.GetComponentsInChildren<MeshFilter>())
            {
                var mr = filter.GetComponent<MeshRenderer>();
                // Only enabled MeshRenderers with a mesh are merged; an unreadable mesh abandons
                // the whole rig.
                if (mr == null || !mr.enabled || filter.sharedMesh == null) continue;
                if (!MM2MeshReader.TryRead(filter.sharedMesh, out var vp, out var vn, out var tan, out var uv, out var sub)) return false;
                parts.Add(new Src { p = vp, n = vn, t = tan, uv = uv, sub = sub, mats = mr.sharedMaterials,
                    m = rigRoot.worldToLocalMatrix * filter.transform.localToWorldMatrix });
                hidden.Add(mr);
            }
            if (parts.Count == 0) return false;

            int total = 0; foreach (var q in parts) total += q.p.Length;
            // Capacity is the next power of two of the vertex total, at least 4: 3000 vertices
            // reserve 4096.
            int cap = Mathf.NextPowerOfTwo(Mathf.Max(4, total));
            var P = new List<Vector3>(cap); var N = new List<Vector3>(cap); var Tan = new List<Vector4>();
            var UV = new List<Vector2>(cap);
            var subMeshes = new List<int[]>(); var M = new List<Material>();
            // Tangents are kept only if every part supplies a full set; otherwise the merged mesh
            // recalculates them after assembly.
            bool tangents = parts.TrueForAll(s => s.t != null && s.t.Length == s.p.Length);
            if (tangents) Tan.Capacity = cap;

            foreach (var s in parts)
            {
                int off = P.Count;
                // Normals transform by the inverse transpose (a shear would otherwise
                // tilt shading off-axis on parts tucked under the visual's root).
                var it = s.m.inverse.transpose;
                // A negative determinant mirrors the part, so the triangle winding is swapped and
                // the tangent handedness flipped to keep faces pointing outward.
                bool flip = s.m.determinant < 0f;
                for (int i = 0; i < s.p.Length; i++)
                {
                    P.Add(s.m.MultiplyPoint3x4(s.p[i]));
                    // Missing normals or UVs become up and zero, so every vertex list stays the
                    // same length as positions.
                    N.Add(s.n != null && i < s.n.Length ? it.MultiplyVector(s.n[i]).normalized : Vector3.up);
                    UV.Add(s.uv != null && i < s.uv.Length ? s.uv[i] : Vector2.zero);
                    if (tangents)
                    {
                        var tv = s.m.MultiplyVector((Vector3)s.t[i]).normalized;
                        Tan.Add(new Vector4(tv.x, tv.y, tv.z, s.t[i].w * (flip ? -1f : 1f)));
                    }
                }
                for (int sm = 0; sm < s.sub.Length; sm++)
                {
                    var src = s.sub[sm]; var idx = new int[src.Length];
                    for (int i = 0; i + 2 < src.Length; i += 3)
                    { idx[i] = src[i] + off; idx[i+1] = src[flip ? i+2 : i+1] + off; idx[i+2] = src[flip ? i+1 : i+2] + off; }
                    // A submesh without a matching material reuses the part's last material.
                    subMeshes.Add(idx); M.Add(sm < s.mats.Length ? s.mats[sm] : s.mats[s.mats.Length - 1]);
                }
            }
            int n = P.Count;
            var verts = P.ToArray();
            // Height frame from the world-up span.
            float minY = float.MaxValue, maxY = float.MinValue;
            // minY and maxY are the lowest and highest vertex y. The height is kept at 0.01 or more.
            foreach (var v in verts) { minY = Mathf.Min(minY, v.y); maxY = Mathf.Max(maxY, v.y); }
            // The height floor of 0.01 keeps the normalized-height divisions finite for flat
            // meshes.
            height = Mathf.Max(0.01f, maxY - minY);

            // Split axis from the low, wheel-rich slice.
            var low = new List<Vector3>();
            // The bottom 12% of the height, where the two contact groups sit, feeds the split-axis
            // search.
            foreach (var v in verts) if ((v.y - minY) / height < 0.12f) low.Add(v);
            axisL = FindSplitAxis(low);
            axisF = Vector3.Cross(Vector3.up, axisL).normalized;
            Extent(verts, axisL, out float minL, out float maxL); Extent(verts, axisF, out float minF, out float maxF);
            float midL = (minL + maxL) * 0.5f, halfL = Mathf.Max(0.0001f, (maxL - minL) * 0.5f);
            float midF = (minF + maxF) * 0.5f, halfF = Mathf.Max(0.0001f, (maxF - minF) * 0.5f);
            var vL = new float[n]; var vF = new float[n]; var vT = new float[n];
            // Each vertex gets normalized coordinates: vL and vF run from -1 to 1 across the
            // extents and vT from 0 at the lowest vertex to 1 at the highest.
            for (int i = 0; i < n; i++) { vL[i] = (Vector3.Dot(verts[i], axisL) - midL) / halfL; vF[i] = (Vector3.Dot(verts[i], axisF) - midF) / halfF; vT[i] = (verts[i].y - minY) / height; }
            float lowL = float.MaxValue, highL = float.MinValue;
            for (int i = 0; i < n; i++) if (vT[i] < 0.07f) { lowL = Mathf.Min(lowL, vL[i]); highL = Mathf.Max(highL, vL[i]); }
            // The split is the midpoint of the across-track range of the bottom 7% of vertices, so
            // vertices with vL below it belong to contact side 0.
            float split = (lowL + highL) * 0.5f;

            var weights = new BoneWeight[n];
            // Bone tables, parents appended first (forward kinematics passes).
            string[] wantNames; int[] wantParents; float[] anchorLevel;
            switch (kind)
            {
                case CarrierKind.Post:
                    wantNames = new[] { "body", "footA", "footB", "sideA", "sideB" };
                    wantParents = new[] { -1, -1, -1, 0, 0 };
                    anchorLevel = new[] { 0.25f, 0.14f, 0.14f, 0.62f, 0.62f }; break;
                case CarrierKind.Zip:
                    wantNames = new[] { "body", "footA", "footB", "armA", "armB", "head" };
                    wantParents = new[] { -1, -1, -1, 0, 0, 0 };
                    anchorLevel = new[] { 0.22f, 0.17f, 0.17f, 0.52f, 0.52f, 0.58f }; break;
                case CarrierKind.Cargo:
                    // wheelA/B are hub pivots for the spin pass.
                    wantNames = new[] { "body", "wheelA", "wheelB", "claw", "parcel" };
                    wantParents = new[] { -1, -1, -1, 0, 0 };
                    anchorLevel = new[] { 0.25f, 0f, 0f, 0.45f, 0.50f }; break;
                default: // relay
                    wantNames = new[] { "hull", "trackA", "trackB", "neck1", "neck2", "head" };
                    // Relay bones form a chain: neck1 under the hull, neck2 under neck1 and the
                    // head under neck2. Every other kind hangs its upper bones from the body.
                    wantParents = new[] { -1, -1, -1, 0, 3, 4 };
                    anchorLevel = new[] { 0.25f, 0.10f, 0.10f, 0.40f, 0.54f, 0.68f }; break;
            }
            // Cargo: parcel side from the top slice, then per-side wheel extents,
            // radius and centre.
            float parcelSign = 1f;
            float[] wheelLo = new float[2], wheelHi = new float[2];
            var wheelCenter = new Vector2[2];
            if (kind == CarrierKind.Cargo)
            {
                double sumL = 0; int nP = 0;
                // The parcel side is the sign of the summed vL above 85% height; a negative sum
                // puts the parcel on the negative side.
                for (int i = 0; i < n; i++) if (vT[i] > 0.85f) { sumL += vL[i]; nP++; }
                parcelSign = nP > 0 && sumL < 0 ? -1f : 1f;
                this.cargoParcelSide = parcelSign;
                // For each wheel side: the across-track extent in the bottom 7%, then a radius
                // equal to half the forward span of low vertices inside the contact band, clamped
                // to 4–14% of height. For a 2 m carrier that is 0.08 to 0.28 m. The hub sits at
                // the span's midpoint and at one radius above the base.
                for (int s = 0; s < 2; s++)
                {
                    float lo = float.MaxValue, hi2 = float.MinValue;
                    wheelLo[s] = float.MaxValue; wheelHi[s] = float.MinValue;
                    for (int i = 0; i < n; i++)
                        if (vT[i] < 0.07f && (vL[i] < split) == (s == 0))
                            { wheelLo[s] = Mathf.Min(wheelLo[s], vL[i]); wheelHi[s] = Mathf.Max(wheelHi[s], vL[i]); }
                    for (int i = 0; i < n; i++)
                        if (vT[i] < 0.20f && vL[i] >= lowL - 0.05f && vL[i] <= highL + 0.05f && (vL[i] < split) == (s == 0))
                        { float f = Vector3.Dot(verts[i], axisF); lo = Mathf.Min(lo, f); hi2 = Mathf.Max(hi2, f); }
                    float r = hi2 > lo ? (hi2 - lo) * 0.5f : 0.1f * height;
                    r = Mathf.Clamp(r, 0.04f * height, 0.14f * height);
                    wheelRadius[s] = r;
                    wheelCenter[s] = new Vector2(hi2 > lo ? (lo + hi2) * 0.5f : midF, minY + r);
                }
            }
            for (int i = 0; i < n; i++)
            {
                float l = vL[i]; float t = vT[i];
                // u is the distance from the split, a the distance from the centre line. The first
                // matching region sets b0, and f is the share of b1 (the body by default).
                float u = Mathf.Abs(l - split), a = Mathf.Abs(l);
                int side = l < split ? 0 : 1;
                int b0 = 0, b1 = 0; float f = 0f;     // weight split b1 fraction at f
                switch (kind)
                {
                    case CarrierKind.Post:
                        // Post feet take vertices below 13–19% height that lie within 0.74–0.80 of
                        // the split. At t = 0.16, close to the split, the foot weight is 0.5 and
                        // the body gets the other half.
                        float lost = (1f - S(0.13f, 0.19f, t)) * (1f - S(0.74f, 0.80f, u));
                        // The Post side parts take vertices far out across the track (a from 0.66
                        // to 0.76) between about 12% and 86% height.
                        float bipod = S(0.66f, 0.76f, a) * S(0.12f, 0.17f, t) * (1f - S(0.80f, 0.86f, t));
                        if (lost > 0f) { b0 = 1 + side; f = 1f - lost; break; }
                        if (bipod > 0f) { b0 = l < 0 ? 3 : 4; f = 1f - bipod; break; }
                        break;
                    case CarrierKind.Zip:
                        float legs = (1f - S(0.15f, 0.21f, t)) * (1f - S(0.76f, 0.82f, u));
                        float arms = S(0.7f, 0.80f, a) * S(0.16f, 0.20f, t) * (1f - S(0.56f, 0.60f, t));
                        float head = S(0.56f, 0.62f, t);
                        if (legs > 0f) { b0 = 1 + side; f = 1f - legs; break; }
                        if (arms > 0f) { b0 = l < 0 ? 3 : 4; f = 1f - arms; break; }
                        if (head > 0f) { b0 = 5; f = 1f - head; break; }
                        break;
                    case CarrierKind.Cargo:
                        // Tight wheel cluster: a body that merely dips into a wheel's
                        // plane must not become part of a wheel bone.
                        {
                            float r = Vector2.Distance(new Vector2(Vector3.Dot(verts[i], axisF), verts[i].y),
                                wheelCenter[side]) / wheelRadius[side];
                            // Wheel membership is all or nothing: below 24% height, within the
                            // side's across-track extent plus 0.018, and within 1.06 radii of the
                            // hub in the forward/height plane.
                            float wheel = t < 0.24f && l >= wheelLo[side] - 0.018f && l <= wheelHi[side] + 0.018f && r < 1.06f ? 1f : 0f;
                            // sl flips across-track so the parcel side is positive. The claw takes
                            // low-to-mid vertices far out on the opposite side; the mast takes
                            // mid-height vertices on the parcel side, or the top slice from the
                            // centre toward the parcel side.
                            float sl = l * parcelSign;
                            float claw = S(0.58f, 0.68f, -sl) * S(0.05f, 0.10f, t) * (1f - S(0.50f, 0.56f, t));
                            float mast = Mathf.Max(S(0.30f, 0.42f, sl) * S(0.46f, 0.52f, t),
                                                   S(0.8f, 0.85f, t) * S(-0.05f, 0.05f, sl));
                            if (wheel > 0f) { b0 = 1 + side; f = 1f - wheel; break; }
                            if (claw > 0f) { b0 = 3; f = 1f - claw; break; }
                            if (mast > 0f) { b0 = 4; f = 1f - mast; break; }
                            break;
                        }
                    default: // relay
                        // Relay weights by height: tracks below 17–23%, head above 68%, blends of
                        // neck2 and head from 54% to 68%, neck1 and neck2 from 44% to 54%, hull
                        // and neck1 from 38% to 44%. At t = 0.61, f = 0.07 / 0.14 = 0.5 gives half
                        // neck2 and half head.
                        float legW = 1f - S(0.17f, 0.23f, t);
                        // The neck band is the central column: |vL| < 0.4 and |vF| < 0.55. Below
                        // 47% height only that column joins the neck.
                        bool neckBand = a < 0.4f && Mathf.Abs(vF[i]) < 0.55f;
                        if (legW > 0f) { b0 = 1 + side; f = 1f - legW; break; }
                        if (t >= 0.68f) { b0 = 5; break; }
                        if (t >= 0.54f) { b0 = 4; b1 = 5; f = (t - 0.54f) / 0.14f; break; }
                        if (t >= 0.44f && (neckBand || t >= 0.47f)) { b0 = 3; b1 = 4; f = (t - 0.44f) / 0.10f; break; }
                        if (t >= 0.38f && neckBand) { b0 = 0; b1 = 3; f = (t - 0.38f) / 0.06f; break; }
                        break;
                }
                f = Mathf.Clamp01(f);
                // A single bone when both indices match or f is 0, b1 alone when f is 1, otherwise
                // a two-way blend. Bone2 skinning later reads exactly these two weights.
                weights[i] = b0 == b1 || f <= 0f
                    ? new BoneWeight { boneIndex0 = b0, weight0 = 1f }
                    : f >= 1f ? new BoneWeight { boneIndex0 = b1, weight0 = 1f }
                    : new BoneWeight { boneIndex0 = b0, weight0 = 1f - f, boneIndex1 = b1, weight1 = f };
            }

            // Any triangle that mixes wheel-owned and other vertices has its wheel-owned corners
            // replaced by new body-weighted copies at the same place. A triangle (wheelA, body,
            // body) gets a body copy of its wheel vertex, and split2 ensures each vertex is copied
            // only once.
            if (kind == CarrierKind.Cargo)
            {
                // Split wheel-owned faces out of body-weighted triangles so a wheel's
                // lateral spin cannot drag the chassis (shared-vertex weighting trap).
                var verts2 = new List<BoneWeight>(weights);
                var split2 = new Dictionary<int, int>();
                foreach (var idx in subMeshes)
                for (int C = 0; C < idx.Length; C += 3)
                {
                    int wA = WheelBone(weights[idx[C]]), wB = WheelBone(weights[idx[C + 1]]), wC = WheelBone(weights[idx[C + 2]]);
                    // Triangles whose corners are all on the same wheel, or all off the wheels,
                    // stay as they are.
                    if (wA == wB && wB == wC) continue;
                    if (wA == 0 && wB == 0 && wC == 0) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int ii = idx[C + k];
                        if (WheelBone(weights[ii]) == 0) continue;
                        if (!split2.TryGetValue(ii, out var nv)) { nv = P.Count; split2.Add(ii, nv); P.Add(P[ii]); N.Add(N[ii]); UV.Add(UV[ii]); if (tangents) Tan.Add(Tan[ii]); verts2.Add(new BoneWeight { boneIndex0 = 0, weight0 = 1f }); }
                        idx[C + k] = nv;
                    }
                }
                // The arrays are rebuilt so the counts and pivots below include the duplicated
                // vertices.
                weights = verts2.ToArray(); verts = P.ToArray(); n = verts.Length;
            }

            int bCount = wantNames.Length;
            var sum = new Vector3[bCount]; var cnt = new int[bCount];
            boneVerts = new int[bCount];
            for (int i = 0; i < n; i++)
            {
                var w = weights[i];
                if (w.weight0 > 0.01f) boneVerts[w.boneIndex0]++;
                if (w.weight1 > 0.01f) boneVerts[w.boneIndex1]++;
                // Only vertices at least 90% on one bone feed that bone's centroid, so blended
                // fringes do not pull the pivots.
                if (w.weight0 >= 0.9f) { sum[w.boneIndex0] += verts[i]; cnt[w.boneIndex0]++; }
            }
            // Pivots from anchor regions. Cargo wheels sit on their own hub centres.
            restPos = new Vector3[bCount];
            // The body centre is the mean of the two contact centroids, or (0, minY, 0) when
            // neither contact has vertices.
            var bodyC = Vector3.zero; int nb = 0;
            for (int s = 1; s <= 2; s++) if (cnt[s] > 0) { bodyC += sum[s] / cnt[s]; nb++; }
            bodyC = nb > 0 ? bodyC / nb : new Vector3(0f, minY, 0f);
            for (int i = 0; i < bCount; i++)
            {
                var c = cnt[i] > 0 ? sum[i] / cnt[i] : bodyC;
                if (i == 0) c = bodyC;   // body anchors between the two contact groups
                // All Relay neck and head bones share the centroid of the 45–66% band and differ
                // only in height, so their parent-relative offsets are purely vertical.
                if (kind == CarrierKind.Relay && i >= 3) c = NeckCentre(verts, vT, 0.45f, 0.66f, bodyC);
                if (kind == CarrierKind.Cargo && (i == 3 || i == 4))
                    c += Vector3.Project(bodyC - c, axisL) * 0.5f;
                c.y = minY + anchorLevel[i] * height;
                if (kind == CarrierKind.Cargo && (i == 1 || i == 2))
                {
                    float along = Vector3.Dot(c, axisL);
                    // Cargo wheel pivots keep their across-track position and take the forward
                    // position and height of the measured hub.
                    c = axisL * along + axisF * wheelCenter[i - 1].x + Vector3.up * wheelCenter[i - 1].y;
                }
                restPos[i] = c;
            }

            // Parent each bone in the hierarchy; localPosition in parent space
            // reproduces the rig-space rest, and driving localPosition is then
            // exactly the displacement from rest.
            bones = new Transform[bCount]; boneNames = wantNames;
            for (int i = 0; i < bCount; i++)
            {
                bones[i] = new GameObject("MM2 bone " + wantNames[i]).transform;
                bones[i].SetParent(wantParents[i] < 0 ? rigRoot : bones[wantParents[i]], false);
            }
            // With identity rotations, local position equals rest minus parent rest, so the bones
            // reproduce the rig-space rest pose exactly.
            for (int i = 0; i < bCount; i++)
            {
                var parentRest = wantParents[i] < 0 ? Vector3.zero : restPos[wantParents[i]];
                bones[i].localPosition = restPos[i] - parentRest;
                bones[i].localRotation = Quaternion.identity;
            }
            // restPos now holds parent-relative rest offsets, which Pose, EndingPose and
            // RestWorldInRig all expect.
            for (int i = 0; i < bCount; i++) restPos[i] = bones[i].localPosition;   // as-captured

            // The skinned visual replaces the rigid meshes (hidden above, not destroyed).
            var rigged = new GameObject("MM2 rigged visual");
            rigged.transform.SetParent(rigRoot, false);
            // 32-bit indices are used above 65000 vertices, which 16-bit indices cannot address.
            skinMesh = new Mesh { name = "MM2 " + kind + " skinned", indexFormat = n > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            skinMesh.SetVertices(P); skinMesh.SetNormals(N); skinMesh.SetUVs(0, UV);
            if (tangents) skinMesh.SetTangents(Tan);
            skinMesh.subMeshCount = subMeshes.Count;
            for (int i = 0; i < subMeshes.Count; i++) skinMesh.SetTriangles(subMeshes[i], i, false);
            skinMesh.boneWeights = weights;
            var bindposes = new Matrix4x4[bCount];
            // Each bind pose maps the rigged mesh's space into the bone's rest space, so bones at
            // rest leave the mesh exactly where it was baked.
            for (int i = 0; i < bCount; i++) bindposes[i] = bones[i].worldToLocalMatrix * rigged.transform.localToWorldMatrix;
            skinMesh.bindposes = bindposes;
            skinMesh.RecalculateBounds();
            if (!tangents) skinMesh.RecalculateTangents();
            smr = rigged.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = skinMesh; smr.bones = bones; smr.rootBone = rigRoot;
            smr.sharedMaterials = M.ToArray();
            // Two weights per vertex matches the at-most-two-bone weights assigned above.
            smr.quality = SkinQuality.Bone2;
            smr.updateWhenOffscreen = false;     // offscreen carrier: skip the skinning pass
            var size = Vector3.one * height * 1.6f;
            // Fixed local bounds, a cube 1.6 times the height centred at mid-height, so culling
            // works without recomputing bounds from the skinned pose.
            smr.localBounds = new Bounds(new Vector3(0f, minY + height * 0.5f, 0f), size);
            var firstHidden = hidden[0];
            // Shadow settings come from the first hidden renderer.
            smr.shadowCastingMode = firstHidden.shadowCastingMode;
            smr.receiveShadows = firstHidden.receiveShadows;
            foreach (var h in hidden) h.enabled = false;

            RiggedVertexCount = n;
            var rig = new System.Text.StringBuilder();
            // Summary in the form "body=1200 footA=310 ..." listing each bone's vertex count.
            for (int i = 0; i < bCount; i++) rig.Append(wantNames[i]).Append('=').Append(boneVerts[i]).Append(' ');
            RigSummary = rig.ToString().Trim();
            return true;
        }

        /// <summary>
        /// Mean of the points whose band value lies strictly between v0 and v1, or the fallback
        /// when none do.
        /// </summary>
        static Vector3 NeckCentre(Vector3[] P, float[] V, float v0, float v1, Vector3 fallback)
        { var s = Vector3.zero; int c = 0; for (int i = 0; i < P.Length; i++) if (V[i] > v0 && V[i] < v1) { s += P[i]; c++; } return c > 0 ? s / c : fallback; }
        /// <summary>
        /// Lowest and highest projection of the points onto the axis.
        /// </summary>
        static void Extent(Vector3[] P, Vector3 axis, out float lo, out float hi)
        { lo = float.MaxValue; hi = float.MinValue; foreach (var v in P) { float d = Vector3.Dot(v, axis); if (d < lo) lo = d; if (d > hi) hi = d; } }
        /// <summary>
        /// Tries 60 horizontal directions, 0 to 177 degrees in 3-degree steps, and keeps the one
        /// with the fewest low points within 8% of the span around the middle, minus 0.02 per metre
        /// of span, so wider spreads win ties. Fewer than 16 points fall back to +x, and large sets
        /// are sampled down to about 6000 points.
        /// </summary>
        static Vector3 FindSplitAxis(List<Vector3> low)
        {
            Vector3 best = Vector3.right; float bestScore = float.MaxValue;
            if (low.Count < 16) return best;
            int stride = Mathf.Max(1, low.Count / 6000);
            for (int a = 0; a < 180; a += 3)
            {
                float r = a * Mathf.Deg2Rad; var dir = new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r));
                float lo = float.MaxValue, hi = float.MinValue;
                for (int i = 0; i < low.Count; i += stride) { float d = Vector3.Dot(low[i], dir); lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d); }
                float mid = (lo + hi) * 0.5f, band = (hi - lo) * 0.08f;
                // score: the fewest points near the middle (a gap between the wheel groups) wins.
                float nearMiddle = 0; int sampled = 0;
                for (int i = 0; i < low.Count; i += stride)
                { sampled++; if (Mathf.Abs(Vector3.Dot(low[i], dir) - mid) < band) nearMiddle++; }
                float score = nearMiddle / Mathf.Max(1, sampled) - 0.02f * (hi - lo);
                if (score < bestScore) { bestScore = score; best = dir; }
            }
            return best;
        }

        /// <summary>
        /// Smoothstep of x between a and b, clamped to 0..1: S(0, 1, 0.25) = 0.15625.
        /// </summary>
        static float S(float a, float b, float x) { float u = Mathf.Clamp01((x - a) / (b - a)); return u * u * (3f - 2f * u); }
        /// <summary>
        /// Returns 1 or 2 for a vertex fully owned by a wheel bone, else 0.
        /// </summary>
        static int WheelBone(BoneWeight weight)
        { return weight.weight0 > 0.999f && (weight.boneIndex0 == 1 || weight.boneIndex0 == 2) ? weight.boneIndex0 : 0; }

        /// <summary>
        /// The step is capped at 0.05 s, so slow frames move the presentation slower than real time
        /// rather than jumping.
        /// </summary>
        void LateUpdate() { if (!ProbeDriven) StepPresentation(Mathf.Min(Time.deltaTime, 0.05f)); }

        void StepPresentation(float dt)
        {
            // A pass the player pauses for review freezes every carrier's presentation together.
            if (duel != null && duel.OfflinePresentationPaused) return;
            // Nothing advances before Initialize, after the rig root is gone or on a zero step.
            if (!initialized || rigRoot == null || dt <= 0f) return;
            clock += dt; flinchAge += dt;
            ObserveDuel();
            // Only horizontal root motion counts toward travel.
            var delta = transform.position - lastRootPos; lastRootPos = transform.position;
            delta.y = 0f;
            // A respawn (or any teleport) is not motion: drop it.
            if (delta.magnitude > 1.5f)
            { delta = Vector3.zero; gaitPhase = 0f; ResetTerrainReaction(false); }
            SampleTerrainReaction(dt);
            Vector3 localDelta = transform.InverseTransformDirection(delta);
            float m = localDelta.magnitude;
            DistanceTravelled += m;
            if (m > 1e-5f) travelDir = localDelta / m;
            speed = gaitWeight = gaitPhase = lastStepPhase = turn = turnVel = 0f;

            var rightOfCamera = transform.right;
            // Yaw difference between the facing side now and at initialization, the same value
            // EndingRigBase uses.
            float displayedYaw = (rightOfCamera.x >= 0f ? RightYaw : LeftYaw) - (initialFaceRight ? RightYaw : LeftYaw);
            var chosenRigYaw = Quaternion.Euler(0f, displayedYaw, 0f);
            float gaitYaw = 0f;
            if (gaitWeight > 0f)
            {
                float aheadOffset = Vector3.SignedAngle(chosenRigYaw * axisF, travelDir, Vector3.up);
                // A travel direction 150 degrees off the rig's forward folds to -30, so either end
                // can lead.
                if (aheadOffset > 90f) aheadOffset -= 180f;     // a walk may face either end ahead
                else if (aheadOffset < -90f) aheadOffset += 180f;
                float strength = kind == CarrierKind.Cargo || kind == CarrierKind.Relay ? 0.7f : 0.3f;
                gaitYaw = aheadOffset * strength * gaitWeight;
            }
            // The gait turn eases with a 0.18 s smoothing time and at most 400 degrees per second.
            turn = Mathf.SmoothDamp(turn, gaitYaw, ref turnVel, 0.18f, 400f, dt);
            rigRoot.localRotation = Quaternion.Euler(0f, turn, 0f) * chosenRigYaw;
            // Platform basis in model space: forward along the gait, across = world-right-ish.
            var back = Quaternion.Inverse(rigRoot.localRotation);
            var dirRig = back * travelDir;
            Vector3 oppLocal = back * Vector3.right;

            // Start the endgame once this carrier is knocked out or its side celebrates.
            if (EndingPhase == "none" && duel != null && me >= 0)
            {
                if (duel.Health(me) <= 0f)
                    BeginEnding(false);
                else if (MM2MatchResult.CarrierCelebrates(duel.IsFinished, duel.Winner, duel.SideOf(me),
                                                         duel.Living(me), duel.Health(me)))
                    BeginEnding(true);
            }
            if (EndingPhase != "none")
            {
                // The ending keeps animating after it completes, holding its final pose.
                EndingElapsed = Mathf.Min(EndingElapsed + dt, EndingDuration);
                if (EndingElapsed >= EndingDuration) EndingPhase = endingWinner ? "victorious" : "defeated";
                AnimateEnding(oppLocal);
                return;
            }
            bool lost = false;
            float crouch = 0f;

            float aimNow = duel != null ? duel.AimDegrees : previousAim;
            float powerNow = duel != null ? duel.Power : previousPower;
            // Aim or power must change by more than 0.05 to count; aimActivity then keeps aiming
            // true for 0.65 s.
            bool adjusting = Mathf.Abs(aimNow - previousAim) > 0.05f || Mathf.Abs(powerNow - previousPower) > 0.05f;
            aimActivity = adjusting ? 0.65f : Mathf.Max(0f, aimActivity - dt);
            previousAim = aimNow;
            previousPower = powerNow;
            bool aiming = aimActivity > 0f || (drag != null && drag.Gesture.Held);
            float attentionTarget = refined && aiming && duel != null && me == duel.ActivePlayer && duel.CanAct ? 1f : 0f;
            attention = Mathf.MoveTowards(attention, attentionTarget, dt * 3f);
            // Maps aim 10–80 degrees onto 0–1; 45 degrees gives 0.5.
            float aimFraction = Mathf.InverseLerp(10f, 80f, aimNow);
            // The root is reset each live frame because the fallback path adds the body offset to
            // it.
            rigRoot.localPosition = Vector3.zero;
            BuildTerrainReactionPose(height / 2.5f, oppLocal, dirRig, dt);
            if (!Skinned) { AnimateFallback(dt, oppLocal, lost, crouch); return; }

            // The carrier braces while a projectile from another unit is in flight, easing in or
            // out over a third of a second.
            bool isTarget = duel != null && duel.IsFlying && shooter >= 0 && shooter != me;
            brace = Mathf.MoveTowards(brace, isTarget ? 1f : 0f, dt * 3f);   // ease in, hold, ease out

            float hs = height / 2.5f;
            float stride = (kind == CarrierKind.Zip ? 0.62f : 0.5f) * hs;     // gait cycle per world metre
            // Phase grows with distance moved over stride length, so feet cannot slide against the
            // ground.
            if (m > 0f && gaitWeight > 0f && reaction.GaitAllowed) gaitPhase += m / stride;   // phase integrates motion: stance never slides
            // A step is counted each time the phase crosses a half-cycle boundary.
            if (Mathf.Floor(gaitPhase * 2f) != Mathf.Floor(lastStepPhase * 2f)) StepsTaken++;
            lastStepPhase = gaitPhase;
            float ph = gaitPhase * Mathf.PI * 2f;

            // --- body groups ---
            var bodyOffTarget = Vector3.zero;
            var bodyRotTarget = Vector3.zero;
            var lateral = Vector3.Cross(Vector3.up, dirRig);
            bool legged = kind == CarrierKind.Post || kind == CarrierKind.Zip;
            if (legged)
            {
                bodyOffTarget.y -= gaitWeight * 0.035f * hs * (0.5f + 0.5f * Mathf.Cos(ph * 2f));
                bodyRotTarget += axisF * (gaitWeight * 3.5f * Mathf.Sin(ph));
                bodyRotTarget += lateral * (gaitWeight * 4f);
            }
            else
            {
                bodyRotTarget += lateral * (gaitWeight * 2.5f);
                bodyOffTarget.y += gaitWeight * 0.006f * hs * Mathf.Sin(gaitPhase * 37f);
            }
            if (refined)
                bodyRotTarget += Vector3.Cross(Vector3.up, oppLocal) * (attention * (1f + aimFraction * 0.8f) * (1f - gaitWeight));

            bodyOffTarget.y -= (brace * 0.05f + crouch + (lost ? 0.09f : 0f)) * hs;   // brace also dips slightly
            bodyOffTarget -= oppLocal * (brace * 0.03f * hs);
            bodyRotTarget += Vector3.Cross(oppLocal, Vector3.up) * (brace * 4f)
                             + Vector3.Cross(Vector3.up, oppLocal) * (lost ? 9f : 0f); // crouch to brace

            // --- intentional gait offsets (alternating stride, mirrored between sides) ---
            float gaitSquat = 0f;
            Vector3 footAOffset = Vector3.zero, footARot = Vector3.zero, footBOffset = Vector3.zero, footBRot = Vector3.zero;
            if (legged)
            {
                FootPose(1, ph, dirRig, stride, hs, out footAOffset, out footARot);
                FootPose(2, ph + Mathf.PI, dirRig, stride, hs, out footBOffset, out footBRot);
            }
            // Feet follow the ground only while the platform is grounded.
            float groundedFeet = terrainSnapshot.Valid && terrainSnapshot.Grounded ? 1f : 0f;
            footAOffset.y += GroundDelta(1, footAOffset) * groundedFeet;
            footBOffset.y += GroundDelta(2, footBOffset) * groundedFeet;
            // The body sinks by 60% of the lower foot's downward offset, never rises.
            gaitSquat = Mathf.Min(0f, Mathf.Min(footAOffset.y, footBOffset.y));
            bodyOffTarget.y += gaitSquat * 0.6f;

            // --- deterministic spring integration ---
            Spring(ref bodyOff, ref bodyOffV, bodyOffTarget, 5.5f, 0.55f, dt);
            Spring(ref bodyRot, ref bodyRotV, bodyRotTarget, 4.5f, 0.5f, dt);
            Spring(ref limbKick, ref limbKickV, Vector3.zero, 3.2f, 0.35f, dt);   // recoil rebound
            // The head spring chases a small fraction of the body's rotation speed in reverse, so
            // the head trails turns and recoils.
            Spring(ref headLag, ref headLagV, -bodyRotV * 0.06f, 3.0f, 0.4f, dt); // head lag

            float flinch = FlinchWeight;
            // The flinch tips the body up to 2.5 degrees about an axis perpendicular to the
            // reference and pushes it back by up to 0.006·hs.
            var reactionRotBody = Vector3.Cross(oppLocal, Vector3.up) * (FlinchDegrees * flinch);
            Pose(0, bodyOff - oppLocal * (FlinchShift * hs * flinch), Rot(bodyRot + reactionRotBody));

            // Falls back to the split axis when there is no horizontal travel direction.
            var aim = lateral.sqrMagnitude > 1e-4f ? lateral.normalized : axisL;

            switch (kind)
            {
                case CarrierKind.Post:
                case CarrierKind.Zip:
                    Pose(1, footAOffset, Rot(footARot)); Pose(2, footBOffset, Rot(footBRot));
                    // Arms swing 16 degrees for Zip and 7 for Post at full gait; bracing adds a
                    // 10-degree lean.
                    float sw = gaitWeight * (kind == CarrierKind.Zip ? 16f : 7f) * Mathf.Sin(ph), munion = 0f, bl = brace * 10f;
                    for (int i = 0; i < 2; i++)
                    {
                        // The two arms swing in opposite directions.
                        float csign = i == 0 ? 1f : -1f;
                        var rv = aim * (sw * csign + munion) + Vector3.Cross(Vector3.up, oppLocal) * (-bl) + limbKick;
                        rv += axisF * ((i == 0 ? 1f : -1f) * (lost ? -8f : 0f));
                        Pose(3 + i, Vector3.zero, Rot(rv));
                    }
                    if (kind == CarrierKind.Zip)
                        Pose(5, Vector3.zero, Rot(headLag * 1.6f + Vector3.Cross(Vector3.up, oppLocal) * (attention * -3f * aimFraction) + Vector3.Cross(Vector3.up, oppLocal) * (lost ? 14f : 0f) - bodyRot * 0.4f));
                    break;

                case CarrierKind.Cargo:
                    // wheels: rotation about the local lateral axis
                    for (int i = 0; i < 2; i++)
                    {
                        float spin = 0f;
                        if (i == 0) WheelRotationDegrees += Mathf.Abs(spin);
                        var wt = bones[1 + i];
                        // The wheel rotation is applied on top of its current local rotation, and
                        // its height follows the contact's ground offset.
                        wt.localRotation = Quaternion.AngleAxis(spin, Vector3.Cross(Vector3.up, axisF)) * wt.localRotation;
                        wt.localPosition = restPos[1 + i] + Vector3.up * (i == 0 ? footAOffset.y : footBOffset.y);
                    }
                    Pose(3, Vector3.zero, Rot(limbKick * 1.3f + Vector3.Cross(Vector3.up, oppLocal) * (brace * -12f)));
                    // The parcel turns back against 85% of the body rotation, adds head lag and
                    // reacts slightly against the limb kick.
                    Pose(4, Vector3.zero, Rot(-bodyRot * 0.85f + headLag * 0.8f - limbKick * 0.3f));
                    break;

                default: // relay: trackA/trackB, neck1, neck2, head
                    for (int i = 0; i < 2; i++)
                    {
                        var footOffset = i == 0 ? footAOffset : footBOffset;
                        // Each track pitches to the slope beneath it and bobs slightly out of
                        // phase with the other.
                        float pitch = TrackPitch(1 + i);
                        float bob = gaitWeight * 0.008f * hs * Mathf.Sin(gaitPhase * 31f + i * 1.7f);
                        Pose(1 + i, new Vector3(0f, footOffset.y + bob, 0f), Rot(Vector3.Cross(Vector3.up, axisF).normalized * pitch));
                    }
                    var radar = Vector3.Cross(Vector3.up, oppLocal) * (attention * -4f * aimFraction);   // neck1 radar turn
                    var glance = headLag * 1.2f - bodyRot * 0.35f + Vector3.Cross(Vector3.up, oppLocal) * (lost ? 10f : -brace * 6f);
                    // The neck chain magnifies the glance upward (0.6, 0.9, 1.1), and the radar
                    // turn grows toward the head.
                    Pose(3, Vector3.zero, Rot(glance * 0.6f));
                    Pose(4, Vector3.zero, Rot(glance * 0.9f + radar * 0.3f));
                    Pose(5, Vector3.zero, Rot(glance * 1.1f + radar * 0.7f + limbKick * 0.6f));
                    break;
            }
            // The terrain reaction goes on last, on top of the pose just written.
            ApplyTerrainReactionPose();
        }

        // One foot: linear stance glide, then a smoothstep swing with a sine lift arc.
        void FootPose(int bone, float ph, Vector3 dir, float stride, float hs, out Vector3 off, out Vector3 rot)
        {
            // u is the 0..1 position in the cycle. Stance (first half) glides the foot from
            // +stride/4 to -stride/4 in root space. Swing returns it with smoothstep easing,
            // lifting up to 0.09·hs and banking up to 18 degrees at mid-swing. Everything scales
            // with gaitWeight.
            float u = Mathf.Repeat(ph / (Mathf.PI * 2f), 1f);
            float sl = stride * 0.5f;
            float along, lift, bank;
            if (u < 0.5f)   // stance: foot flat on the ground, gliding rearward in root space
            {
                float w = u / 0.5f; along = sl * (0.5f - w); lift = 0f; bank = 0f;
            }
            else            // swing: lift, travel forward, touch down
            {
                float w = (u - 0.5f) / 0.5f; float e = w * w * (3f - 2f * w);
                along = sl * (-0.5f + e);
                lift = Mathf.Sin(w * Mathf.PI) * 0.09f * hs;
                bank = -Mathf.Sin(w * Mathf.PI) * 18f;
            }
            float g = gaitWeight;
            off = dir * (along * g) + Vector3.up * (lift * g);
            rot = Vector3.Cross(Vector3.up, dir) * (bank * g);
        }

        // Vertical amount this bone should rise/sink to follow local terrain,
        // clamped to ±0.3 m.
        float GroundDelta(int bone, Vector3 offset)
        {
            // With the layered model it measures the surface near the foot against the root
            // height; otherwise it takes the terrain height difference between the foot's x and
            // the root's x.
            if (terrain == null || bones == null || bone >= bones.Length) return 0f;
            Vector3 world = rigRoot.TransformPoint(RestWorldInRig(bone) + offset);
            float d = duel != null && duel.LayeredModel != null
                ? duel.SurfaceNear(world.x, transform.position.y) - transform.position.y
                : terrain.HeightAt(world.x) - terrain.HeightAt(transform.position.x);
            return Mathf.Clamp(d, -0.3f, 0.3f);
        }

        // Pitch angle (degrees) matching the track bones to the slope under them.
        float TrackPitch(int bone)
        {
            // Samples the surface 0.35 ahead and behind the bone. run is their horizontal x
            // distance plus 0.2, never below 0.05. A 0.1 rise over 0.7 in x gives -atan(0.1 /
            // 0.9), about -6.3 degrees, clamped to ±14.
            if (terrain == null) return 0f;
            Vector3 rest = RestWorldInRig(bone);
            Vector3 fwd = rigRoot.TransformPoint(rest + axisF * 0.35f);
            Vector3 aft = rigRoot.TransformPoint(rest - axisF * 0.35f);
            float run = Mathf.Max(0.05f, Mathf.Abs(fwd.x - aft.x) + 0.2f);
            float rise = duel != null && duel.LayeredModel != null
                ? duel.SurfaceNear(fwd.x, transform.position.y) - duel.SurfaceNear(aft.x, transform.position.y)
                : terrain.HeightAt(fwd.x) - terrain.HeightAt(aft.x);
            return Mathf.Clamp(-Mathf.Atan2(rise, run) * Mathf.Rad2Deg, -14f, 14f);
        }

        void Pose(int i, Vector3 offset, Quaternion rot)
        {
            // Writes an absolute pose from rest. Indices past the table are ignored, so Pose(5)
            // does nothing for the five-bone kinds.
            if (i >= bones.Length) return;
            bones[i].localPosition = restPos[i] + offset;
            bones[i].localRotation = rot;
        }

        static Quaternion Rot(Vector3 rv)
        {
            // The vector's direction is the axis and its length the angle in degrees, capped at
            // 40: (0, 30, 0) turns 30 degrees about up, and (0, 50, 0) only 40.
            float a = rv.magnitude;
            return a < 1e-4f ? Quaternion.identity : Quaternion.AngleAxis(Mathf.Clamp(a, -40f, 40f), rv / a);
        }

        // Fixed-substep spring: framerate-independent, critically damped at zeta 1.
        static void Spring(ref Vector3 x, ref Vector3 v, Vector3 target, float freq, float zeta, float dt)
        {
            // dt is split into equal substeps of at most 8 ms, with velocity updated before
            // position. For frequency 5.5 (ω ≈ 34.6) and dt 0.02, three substeps of 6.7 ms run. A
            // zero dt runs no substeps and leaves the state unchanged.
            const float maxStep = 0.008f;
            float w = 2f * Mathf.PI * freq;
            int steps = Mathf.CeilToInt(dt / maxStep);
            float h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                v += (w * w * (target - x) - 2f * zeta * w * v) * h;
                x += v * h;
            }
        }

        // Body-only motion when the rig could not be built (unexpected mesh format).
        void AnimateFallback(float dt, Vector3 opp, bool lost, float crouch)
        {
            // Body-only motion on the rig root: crouch offset, spring-smoothed rotation, flinch
            // and reaction.
            float hs = height / 2.5f;
            var offTarget = Vector3.up * (-(crouch) - (lost ? 0.05f : 0f)) * hs;
            Spring(ref bodyOff, ref bodyOffV, offTarget, 5.5f, 0.55f, dt);
            Spring(ref bodyRot, ref bodyRotV, Vector3.zero, 4.5f, 0.5f, dt);
            // Adds to the root position reset earlier in the same frame.
            rigRoot.localPosition = rigRoot.localPosition + bodyOff + reactionPos[0];
            if (visual != null && visual.transform.parent != rigRoot) visual.transform.SetParent(rigRoot, true);
            float flinch = FlinchDegrees * FlinchWeight;
            rigRoot.localRotation = rigRoot.localRotation * Rot(bodyRot + reactionRot[0] + Vector3.Cross(opp, Vector3.up) * flinch);
        }

        void ObserveDuel()
        {
            if (duel == null) return;
            // This carrier's unit is whichever duel unit lies nearest, by squared distance.
            int nearest = 0; float best = float.PositiveInfinity;
            for (int i = 0; i < duel.UnitCount; i++)
            {
                float d = (duel.CarrierPosition(i) - transform.position).sqrMagnitude;
                if (d < best) { best = d; nearest = i; }
            }
            // On an identity change, health and shot count resync so the switch is not taken as a
            // hit or a shot.
            if (nearest != me) { me = nearest; lastHealth = duel.Health(me); lastShots = duel.ShotsFired; ResetTerrainReaction(false); }
            bool manual = clock - manualNotifyTime < 0.3f;
            if (duel.ShotsFired != lastShots)
            {
                // Only a rising shot count records the shooter; a falling count just resyncs.
                if (duel.ShotsFired > lastShots) { shooter = duel.ActivePlayer; if (shooter == me && !manual) Recoil(); }
                lastShots = duel.ShotsFired;
            }
            float h = duel.Health(me);
            // A health drop of more than 0.01 plays a hit with the drop as damage.
            if (h < lastHealth - 0.01f && !manual) Hit(lastHealth - h);
            lastHealth = h;
        }

        void Recoil()
        {
            RecoilCount++;
            // Kicks the spring velocities away from world +x in rig space; the springs then bring
            // everything back to rest. For hs 1 the body gets 1.3 m/s backward and 0.3 m/s down.
            var backRig = rigRoot != null ? Quaternion.Inverse(rigRoot.localRotation) * Vector3.right : Vector3.right;
            float hs = height / 2.5f;
            bodyOffV += -backRig * 1.3f * hs + Vector3.down * 0.3f * hs;
            bodyRotV += Vector3.Cross(backRig, Vector3.up) * 110f;
            limbKickV += Vector3.Cross(backRig, Vector3.up) * 260f;
            headLagV += Vector3.Cross(backRig, Vector3.up) * 120f;
        }

        /// <summary>
        /// Current flinch strength: the time envelope times the hit's intensity.
        /// </summary>
        public float FlinchWeight => FlinchEnvelope(flinchAge) * flinchK;

        public bool DamagePresentationActive =>
            initialized && (flinchAge < FlinchSeconds
                            || (duel != null && me >= 0 && duel.Health(me) < lastHealth - 0.01f));

        // Quick pulse: smooth attack, decay to zero by 0.20 s.
        public static float FlinchEnvelope(float age)
        {
            // Reaches full strength by 0.035 s, starts fading at 0.06 s and is zero at 0.2 s. At
            // age 0.13 the decay term is 0.5, giving 0.5. A negative or NaN age gives 0.
            return !(age >= 0f) || age >= FlinchSeconds
                ? 0f
                : S(0f, 0.035f, age) * (1f - S(0.06f, FlinchSeconds, age));
        }
        void Hit(float damage)
        {
            // The negated comparison also rejects NaN damage.
            if (!(damage > 0.001f)) return;
            HitCount++;
            reaction.NotifyHit();
            flinchAge = 0f;   // restart the reaction at every presented hit
            // Intensity saturates at 34 damage, with a floor of half strength.
            flinchK = Mathf.Clamp(damage / MM2Ballistics.DirectDamage, 0.5f, 1f);
        }

        void RestoreOriginal()
        {
            // Puts the source renderers back and destroys the skinned renderer, mesh and bones,
            // leaving the rig root for body-only motion.
            foreach (var h in hidden) if (h != null) h.enabled = true;
            hidden.Clear();
            if (smr != null) Destroy(smr.gameObject);
            if (skinMesh != null) { Destroy(skinMesh); skinMesh = null; }
            if (bones != null) foreach (var b in bones) if (b != null) Destroy(b.gameObject);
            bones = null;
        }

        public JointPose[] CaptureJointPoses()
        {
            // Empty when no rig exists; otherwise one entry per bone in table order.
            if (bones == null) return new JointPose[0];
            var captured = new JointPose[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                captured[i] = new JointPose { name = boneNames[i], position = bones[i].localPosition,
                                              rotation = bones[i].localRotation };
            return captured;
        }

        void OnDestroy()
        {
            // The skinned mesh was created in code, so it is destroyed here together with this
            // behaviour.
            if (skinMesh != null) Destroy(skinMesh);
            skinMesh = null;
            // The visual GameObject may outlive this behaviour in edit-mode reloads;
            // restore its renderers and parentage so the fallback still works.
            if (rigRoot != null && gameObject.activeInHierarchy)
            {
                foreach (var h in hidden) if (h != null) h.enabled = true;
                if (visual != null && visual.transform.parent == rigRoot)
                    visual.transform.SetParent(transform, true);
                Destroy(rigRoot.gameObject);
            }
        }

        // ---------------- headless probe ----------------
        // Drives this carrier's presentation by explicit steps instead of LateUpdate.
        public void BeginPresentationProbe()
        {
            // Probe stepping needs the probe flag. Starting it resets all live motion state, puts
            // the rig root back at identity and every bone at rest, so each probe run starts from
            // the same state.
            if (!MM2CarrierPresentationProbe.Requested)
                throw new System.InvalidOperationException("Carrier probe flag required");
            ProbeDriven = true;
            clock = attention = aimActivity = gaitPhase = gaitWeight = lastStepPhase = speed = turn = turnVel = 0f;
            previousAim = duel != null ? duel.AimDegrees : 45f;
            previousPower = duel != null ? duel.Power : 80f;
            bodyOff = bodyOffV = bodyRot = bodyRotV = limbKick = limbKickV = headLag = headLagV = Vector3.zero;
            brace = 0f; flinchAge = 99f; flinchK = 0f;
            lastRootPos = transform.position;
            ResetTerrainReaction(true);
            rigRoot.localPosition = Vector3.zero;
            rigRoot.localRotation = Quaternion.identity;
            if (bones != null)
                for (int i = 0; i < bones.Length; i++) Pose(i, Vector3.zero, Quaternion.identity);
        }

        public void EndPresentationProbe()
        {
            // Returns the presentation to LateUpdate stepping.
            ProbeDriven = false;
        }

        public void AdvancePresentationProbe()
        {
            if (!ProbeDriven || !MM2CarrierPresentationProbe.Requested)
                throw new System.InvalidOperationException("Probe not initialized");
            // Each probe step advances exactly one 60 Hz frame.
            StepPresentation(1f / 60f);
        }
    }
}
