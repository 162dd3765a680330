/*
 * Turns a per-tick terrain snapshot into a small air and landing state machine, reaction counters
 * and smoothed weights, then maps those weights onto six bone offsets for each carrier kind. Step
 * is called once per frame with a positive dt. It advances the timers, updates Airborne and
 * Confirmed, derives envelopes from the time since support loss, since landing and since a hit,
 * and then picks Phase. BuildPose reads only the state Step left behind plus its own arguments,
 * and writes into arrays the caller owns, so it belongs after Step in the same frame. Reset clears
 * the state and can keep the counters; Step calls it itself on a snapshot discontinuity.
 */
using UnityEngine;

namespace Moonmail2
{
// The carrier's own perception: a small time-resolved state machine that turns the terrain
// snapshot into reactions, counts them and keeps the deterministic pose weights the view bakes
// into accessories.
//
// RULES:
//   startle : grounded -> airborne (after the tolerances confirm real air time)
//   falling : sustained confirmed air time or a fast fall
//   landing : airborne -> grounded, landed evidence, NOT ending (queued ending parks the machine)
public sealed class MM2CarrierReactionTimeline
{
    public const int MaxBones = 6;
    /// <summary>
    /// These are the only values Step ever assigns to Phase.
    /// </summary>
    public const string None = "none", Startle = "startle", Falling = "falling", Landing = "landing", Recover = "recover";
    public const float ConfirmAir = 0.06f;    // seconds of continuous air before a startle counts
    /// <summary>
    /// A fall at least this fast confirms air time at once, without waiting for ConfirmAir.
    /// </summary>
    public const float ConfirmFallSpeed = 0.8f;
    public const float FallPoseAir = 0.16f;   // sustained air that enters the falling pose
    public const float FallPoseSpeed = 2.2f;
    /// <summary>
    /// This landing speed maps to amplitude 1. For example, 3.5 gives 0.5, and anything below about
    /// 1.54 is clamped up to 0.22.
    /// </summary>
    public const float FullLandingSpeed = 7f;
    /// <summary>
    /// Thresholds on sinceLand that end the Landing phase and then the Recover phase.
    /// </summary>
    public const float LandingEnd = 0.42f;
    public const float RecoverEnd = 1f;
    /// <summary>
    /// Slope in degrees maps to -1..1 against this value, so 15 degrees gives 0.5.
    /// </summary>
    public const float SlopeFullDegrees = 30f;

    public int ReactionCount { get; private set; }
    public int LandingCount { get; private set; }
    public float LastLandingSpeed { get; private set; }
    public float LandingAmplitude { get; private set; }
    public string Phase { get; private set; } = None;
    public bool Airborne { get; private set; }
    public bool Confirmed { get; private set; }
    public float AirTime { get; private set; }
    public float PeakFall { get; private set; }
    public float FallWeight { get; private set; }
    public float GroundWeight { get; private set; } = 1f;
    public float StartleEnvelope { get; private set; }
    public float Compress { get; private set; }
    public float Lag { get; private set; }
    public float Wobble { get; private set; }
    public float RecoverEnvelope { get; private set; }
    public float Balance { get; private set; }
    public float Slope { get; private set; }
    public float Mask { get; private set; } = 1f;

    // False while airborne-confirmed (gait/terrain ownership pauses in the view).
    public bool GaitAllowed => !Airborne || !Confirmed;

    /// <summary>
    /// Seconds since the last confirmed landing.
    /// </summary>
    public float SinceLanding => sinceLand;

    float time;
    /// <summary>
    /// The timers start at 10 s, far past every envelope window (the latest ends at 1 s). A fresh
    /// state therefore shows no startle, no landing and a full Mask.
    /// </summary>
    float sinceLoss = 10f, sinceLand = 10f, sinceHit = 10f;
    bool ending;

    // Every carrier selection and route restart starts air- and
    // reaction-free. counts=true (selection / restart) also clears the counters.
    public void Reset(bool counts)
    {
        // With counts=false, ReactionCount, LandingCount and LastLandingSpeed survive; this is how
        // Step handles a discontinuity.
        if (counts) { ReactionCount = LandingCount = 0; LastLandingSpeed = 0f; }
        Phase = None;
        Airborne = Confirmed = ending = false;
        AirTime = PeakFall = FallWeight = LandingAmplitude = 0f;
        Mask = GroundWeight = 1f;
        sinceHit = sinceLoss = sinceLand = 10f;
        StartleEnvelope = Compress = Lag = Wobble = RecoverEnvelope = Balance = Slope = 0f;
        // Resetting time also restarts the phase of every time-driven oscillation in BuildPose.
        time = 0f;
    }

    // A received hit suppresses the reaction read briefly.
    public void NotifyHit() => sinceHit = 0f;

    // One deterministic tick from the carrier-owned terrain snapshot.
    public void Step(MM2CarrierTerrainState.Snapshot s, float dt, bool endingActive)
    {
        // A zero or negative dt leaves everything untouched, including the discontinuity reset.
        if (dt <= 0f) return;
        // Limits how far one tick can advance the timers, the air time and the weights after a
        // frame hitch.
        dt = Mathf.Min(dt, 0.1f);
        if (s.Valid && s.Discontinuity) Reset(false);   // adoption/snap/warp: fresh reaction state
        time += dt; sinceLoss += dt; sinceLand += dt; sinceHit += dt;
        ending = endingActive;

        // An invalid snapshot counts as grounded and clears any air state, so no reaction can
        // start from it.
        bool grounded = !s.Valid || s.Grounded;          // no sampler: pass-through
        float fall = s.Valid ? Mathf.Max(0f, s.FallSpeed) : 0f;
        if (!s.Valid) Airborne = Confirmed = false;
        else if (!grounded)
        {
            // Only LostSupport opens an air interval. Being ungrounded without it, or on a
            // discontinuity frame, leaves Airborne false, so nothing accrues.
            if (!Airborne && s.LostSupport && !s.Discontinuity) { Airborne = true; Confirmed = false; AirTime = PeakFall = 0f; }
            if (Airborne)
            {
                AirTime += dt; PeakFall = Mathf.Max(PeakFall, fall);
                // At 60 fps (dt about 0.0167), AirTime reaches 0.06 on the fourth airborne tick,
                // unless a fall of 0.8 or more confirms it sooner. Confirmed stops a second count
                // within the same interval.
                if (!Confirmed && (AirTime >= ConfirmAir || fall >= ConfirmFallSpeed))
                {
                    // Setting sinceLoss to 0 starts the startle envelope.
                    Confirmed = true; ReactionCount++; sinceLoss = 0f;
                }
            }
        }
        else if (Airborne)
        {
            // Landing impulse = strongest continuous fall inside this air interval.
            if (Confirmed && s.Landed)
            {
                // Uses the larger of the reported landing speed and the peak fall. For example,
                // LandingSpeed 2 and PeakFall 5 give 5, so the amplitude is 5/7, about 0.71.
                LastLandingSpeed = Mathf.Max(Mathf.Max(0f, s.LandingSpeed), PeakFall);
                LandingAmplitude = Mathf.Clamp(LastLandingSpeed / FullLandingSpeed, 0.22f, 1f);
                LandingCount++;
                sinceLand = 0f;
            }
            // An unconfirmed short hop ends here silently, with no landing counted and no envelope
            // started.
            Airborne = Confirmed = false;
        }

        bool wantFall = Airborne && Confirmed && (AirTime >= FallPoseAir || fall >= FallPoseSpeed);
        // FallWeight rises at 7 per second (about 0.14 s to full) and drops faster, at 12 per
        // second (about 0.083 s).
        FallWeight = Mathf.MoveTowards(FallWeight, wantFall ? 1f : 0f, dt * (wantFall ? 7f : 12f));
        bool aerial = Airborne && Confirmed;
        // GroundWeight reaches 0 in 0.125 s once air is confirmed and returns to 1 in about 0.06
        // s.
        GroundWeight = Mathf.MoveTowards(GroundWeight, aerial ? 0f : 1f, dt * (aerial ? 8f : 16f));

        // When the landing is more recent than the support loss, the startle fades out over the
        // 0.08 s after touchdown.
        float landingGate = sinceLand < sinceLoss ? 1f - S(0f, 0.08f, sinceLand) : 1f;
        // Startle rises over the first 0.05 s after support loss, fades between 0.10 and 0.26 s,
        // and is zero after that.
        StartleEnvelope = S(0f, 0.05f, sinceLoss) * (1f - S(0.10f, 0.26f, sinceLoss)) * landingGate;

        float la = LandingAmplitude;
        // Compress peaks between about 0.045 and 0.07 s after landing and is gone by 0.40 s. Lag
        // peaks between 0.10 and 0.12 s and is gone by 0.50 s. Both scale with the landing
        // amplitude.
        Compress = la * S(0f, 0.045f, sinceLand) * (1f - S(0.07f, 0.40f, sinceLand));
        Lag = la * S(0.04f, 0.10f, sinceLand) * (1f - S(0.12f, 0.50f, sinceLand));
        // A damped sine that starts 0.08 s after landing, with a period of about 0.37 s and an
        // e^-5.5t decay, faded fully to zero between 0.7 and 1 s.
        Wobble = sinceLand > 0.08f
            ? la * Mathf.Sin((sinceLand - 0.08f) * 17f) * Mathf.Exp(-(sinceLand - 0.08f) * 5.5f) * (1f - S(0.7f, 1f, sinceLand))
            : 0f;
        // Active only after a first landing, between 0.30 and 0.98 s. Its scale is 0.35 plus the
        // amplitude, capped at 1, so the minimum amplitude of 0.22 gives 0.57.
        RecoverEnvelope = LandingCount > 0 ? S(0.30f, 0.48f, sinceLand) * (1f - S(0.62f, 0.98f, sinceLand)) * Mathf.Clamp01(0.35f + la) : 0f;

        bool balanceOk = grounded && !Airborne;
        // Balance and Slope follow the terrain only while grounded outside an air interval with a
        // valid snapshot. Otherwise they decay to 0 at 3 and 2 per second.
        Balance = Mathf.MoveTowards(Balance, balanceOk && s.Valid ? Mathf.Clamp01(s.Roughness) : 0f, dt * 3f);
        Slope = Mathf.MoveTowards(Slope, balanceOk && s.Valid ? Mathf.Clamp(s.Slope / SlopeFullDegrees, -1f, 1f) : 0f, dt * 2f);
        // While ending, Mask is 0, so BuildPose emits an all-zero pose.
        Mask = ending ? 0f : Mathf.Lerp(0.35f, 1f, S(0.05f, 0.45f, sinceHit));

        // Precedence runs ending, then air, then Landing (under 0.42 s), then Recover (under 1 s),
        // then none. Landings are still counted while ending.
        if (ending) { Phase = None; return; }
        // Reports Startle until FallWeight passes 0.5.
        if (Airborne && Confirmed) { Phase = FallWeight > 0.5f ? Falling : Startle; return; }
        if (LandingCount > 0 && sinceLand < LandingEnd) { Phase = Landing; return; }
        if (LandingCount > 0 && sinceLand < RecoverEnd) { Phase = Recover; return; }
        Phase = None;
    }

    // Position/rotation keys for the six reaction bones, relative to the carrier pose so the accessory
    // keeps its authored hierarchy.
    // Deterministic: a function of these fields only. wheelSpinRate is nonzero only for the cargo carrier.
    public void BuildPose(CarrierKind kind, float hs, Vector3 axisF, Vector3 axisL, Vector3 opp,
        Vector3 dirRig, float cargoSide, bool faceRight, Vector3[] pos, Vector3[] rot, out float wheelSpinRate)
    {
        // Clearing first means every early return leaves a neutral, all-zero pose.
        System.Array.Clear(pos, 0, pos.Length);
        System.Array.Clear(rot, 0, rot.Length);
        wheelSpinRate = 0f;
        float k = Mask;
        // Both arrays need at least MaxBones entries, and a zero Mask while ending skips the pose.
        if (k <= 0f || pos.Length < MaxBones || rot.Length < MaxBones) return;

        // Every weight is scaled by Mask, so a fresh hit damps the whole pose to 35%.
        float su = StartleEnvelope * k, fa = FallWeight * k, co = Compress * k, lg = Lag * k;
        float wo = Wobble * k, re = RecoverEnvelope * k, ra = Balance * k;
        // The slope sign flips with facing so uphill reads the same way in either direction.
        float pitch = Slope * (faceRight ? 1f : -1f) * k;    // uphill: back end dips, front rises
        float since = sinceLand;

        // A horizontal axis perpendicular to opp. It falls back to axisL when opp is vertical or
        // zero and the cross product vanishes.
        Vector3 pitchAxis = Vector3.Cross(Vector3.up, opp);
        pitchAxis = pitchAxis.sqrMagnitude > 1e-6f ? pitchAxis.normalized : axisL;
        Vector3 rollAxis = Vector3.Cross(Vector3.up, dirRig);
        rollAxis = rollAxis.sqrMagnitude > 1e-6f ? rollAxis.normalized : pitchAxis;

        // A shared fast oscillation whose phase restarts with time on Reset.
        float kickWave = Mathf.Sin(time * 22f);

        switch (kind)
        {
            case CarrierKind.Post: // [0] body drop+tilt, [1..2] lift, [3..4] forks splay
                pos[0].y = (-0.05f * su - 0.10f * co - 0.012f * Mathf.Abs(wo)) * hs;
                rot[0] = pitchAxis * (-7f * su - 4f * fa + 5f * lg - 4f * re) + axisF * (3.5f * wo + 2.5f * fa * kickWave);
                for (int s = 0; s < 2; s++)
                {
                    float dir = s == 0 ? 1f : -1f;
                    // The two forks run half a cycle apart, so they alternate.
                    float kick = Mathf.Sin(time * 24f + s * Mathf.PI);
                    rot[3 + s] = axisF * dir * (26f * su + fa * (30f + 12f * kick) - 16f * co + 8f * ra + 6f * wo * dir)
                        + pitchAxis * (-10f * su);
                    // Only the first fork carries the recover oscillation.
                    if (s == 0) rot[3] += axisF * (12f * re * Mathf.Sin(since * 14f));
                    float lift = 0.5f + 0.5f * Mathf.Sin(time * 21f + s * Mathf.PI);
                    pos[1 + s].y = 0.05f * hs * fa * lift;
                    rot[1 + s] = axisL * (14f * fa * Mathf.Sin(time * 21f + s * Mathf.PI));
                }
                // Two post-landing bumps in sequence, 0.36 to 0.56 s and then 0.56 to 0.76 s.
                pos[1].y += 0.035f * hs * Arc(since, 0.36f, 0.56f) * k;
                pos[2].y += 0.030f * hs * Arc(since, 0.56f, 0.76f) * k;
                break;
            case CarrierKind.Zip: // [0] body squash/stretch, [1..2] roll lift, [3..4] spindle wobble, [5] lean spring
                pos[0].y = (-0.045f * su - 0.075f * co - 0.008f * Mathf.Abs(wo)) * hs;
                rot[0] = pitchAxis * (-6f * su + 6f * fa + 4f * lg - 5f * re) + axisF * (2f * wo);
                for (int s = 0; s < 2; s++)
                {
                    float dir = s == 0 ? 1f : -1f;
                    float ph = s * Mathf.PI;
                    rot[3 + s] = axisF * dir * (18f * su + 10f * fa - 12f * co + 14f * lg + 6f * ra)
                        + pitchAxis * (14f * su + 20f * fa * Mathf.Sin(time * 17f + ph) + 16f * re * Mathf.Sin(since * 20f + ph));
                    // Keeping only the positive half of the sine means the roll only ever lifts.
                    float roll = Mathf.Max(0f, Mathf.Sin(time * 16f + ph));
                    pos[1 + s].y = 0.045f * hs * fa * roll;
                    rot[1 + s] = axisL * (-16f * fa * roll);
                }
                rot[5] = pitchAxis * (-12f * su + 14f * fa + 10f * lg + 6f * wo - 6f * re);
                {
                    // Sequential post-landing arcs, 0.32 to 0.50 s and then 0.50 to 0.68 s.
                    float a1 = Arc(since, 0.32f, 0.50f) * k, a2 = Arc(since, 0.50f, 0.68f) * k;
                    pos[1].y += 0.030f * hs * a1; rot[1] += axisL * (-12f * a1);
                    pos[2].y += 0.030f * hs * a2; rot[2] += axisL * (-12f * a2);
                }
                break;
            case CarrierKind.Cargo:
            {
                // [0] body squash/sway into the reaction lean, [3] runner cue,
                // [4] crate track, [1..2] wheel drop, spin rate from the fall weight
                pos[0].y = (-0.035f * su - 0.085f * co - 0.01f * Mathf.Abs(wo)) * hs;
                rot[0] = rollAxis * (5f * su + 3f * fa) + axisF * (3f * wo) + pitchAxis * (2.5f * pitch);
                // The sign of cargoSide picks the side, and the recover term swings between 0 and
                // 14 times re.
                rot[3] = axisF * cargoSide * (28f * su + 34f * fa + 18f * lg + 14f * re * (0.5f + 0.5f * Mathf.Sin(since * 18f)));
                pos[4] = (Vector3.down * (0.02f * (su + fa) + 0.03f * lg) - axisL * (cargoSide * 0.015f * (su + fa))) * hs;
                // The crate cancels 95% of the body rotation, plus a lag-scaled shake that starts
                // 0.1 s after landing.
                rot[4] = -rot[0] * 0.95f + axisF * (4f * Mathf.Sin(Mathf.Max(0f, since - 0.1f) * 15f) * lg);
                pos[1].y = pos[2].y = -0.025f * hs * fa;
                // 540 at full fall weight. Only this case sets a nonzero rate.
                wheelSpinRate = 540f * fa;
                break;
            }
            default: // shared baseline: roll / bank with the body
            {
                pos[0].y = (-0.03f * su - 0.075f * co - 0.008f * Mathf.Abs(wo)) * hs;
                rot[0] = rollAxis * (7f * su + 4f * fa);
                Vector3 swayAxis = Vector3.Cross(Vector3.up, axisF).normalized;
                for (int s = 0; s < 2; s++)
                {
                    pos[1 + s].y = -0.03f * hs * fa;
                    rot[1 + s] = rollAxis * (5f * su) + swayAxis * (6f * fa * Mathf.Sin(time * 30f + s * 1.7f) + 3f * wo);
                }
                rot[3] = pitchAxis * (10f * su - 8f * fa + 6f * co + 5f * pitch);
                rot[4] = pitchAxis * (-16f * su - 6f * fa + 12f * lg + 6f * wo) + Vector3.up * (10f * re);
                rot[5] = pitchAxis * (12f * su - 10f * fa + 16f * lg + 10f * wo) + Vector3.up * (22f * re + 5f * fa * Mathf.Sin(time * 3f));
                break;
            }
        }
    }

    /// <summary>
    /// Smoothstep: 0 for x at or below a, 1 at or above b. For example, S(0, 0.05, 0.025) is 0.5.
    /// </summary>
    static float S(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t); }
    /// <summary>
    /// A parabolic bump that is 0 outside the window and 1 at its midpoint. For example, Arc(0.46,
    /// 0.36, 0.56) has u = 0.5 and returns 1.
    /// </summary>
    static float Arc(float t, float start, float end)
    {
        if (t <= start || t >= end) return 0f;
        float u = (t - start) / (end - start);
        return 4f * u * (1f - u);
    }
}
}
