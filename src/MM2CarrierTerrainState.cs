/*
 * Tracks one carrier's vertical motion from frame to frame and reduces it to a Snapshot of
 * support, lift-off, fall speed, landing speed, air time, drop and footing. Sample turns a duel
 * unit into a Frame, binds the nested probe to that duel's terrain and passes both to SampleFrame.
 * SampleFrame compares each frame with the previous one stored in the instance fields, so calls
 * must come in frame order for a single carrier. When the identity changes or the motion is
 * physically implausible, it rebases instead. On grounded frames Footing probes several points
 * across the foot and fits a line to estimate slope, support height and roughness.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    public sealed class MM2CarrierTerrainState
    {
        public const float Gravity = 9.8f;
        public enum Probe : byte { Air = 0, Supported = 1, Blocked = 2 }
        public interface ISupportProbe
        {
            Probe Query(float x, float topY, out float supportY);
        }
        public struct Frame
        {
            public bool Present;
            public bool Grounded;
            public float X, Y;
            public long Identity;
        }
        public struct Snapshot
        {
            public bool Valid;
            public bool Grounded;
            public bool LostSupport;
            public bool Landed;
            public float FallSpeed;
            public float LandingSpeed;
            public float AirTime;
            public float Slope;
            public float Roughness;
            public bool Discontinuity;
            public float Drop;
            public float SupportY;
        }

        /// <summary>
        /// The foot spans plus or minus this distance around the carrier's X, matching the body's
        /// half width.
        /// </summary>
        public static float FootHalfWidth => MM2LayeredBody.HalfWidth;

        public const int ProbeCount = 7;
        /// <summary>
        /// Probes start StepBand above the carrier; support found higher than that counts as
        /// Blocked, and support more than DropBand below the carrier counts as Air.
        /// </summary>
        public const float StepBand = 0.5f;
        public const float DropBand = 0.5f;
        /// <summary>
        /// A horizontal jump over 1.5 or a rise over 1 in a single timed frame is treated as a
        /// teleport, not motion.
        /// </summary>
        public const float TeleportHorizontal = 1.5f;
        public const float TeleportRise = 1f;
        public const float MaxPhysicalSpeed = 100f;
        public const float SpeedSlack = 0.5f;
        public const float MaxSlope = 60f;
        public const float RoughnessFloor = 0.02f;
        public const float RoughnessScale = 0.15f;

        Snapshot current;
        public Snapshot Current => current;

        bool hasBaseline, prevGrounded, airborne;
        long identity;
        /// <summary>
        /// apexY is the highest Y since leaving the ground, entrySpeed is the downward speed
        /// carried over from the last grounded frame, and maxDescent is the fastest plausible
        /// descent seen during the current airborne spell.
        /// </summary>
        float prevX, prevY, groundedDescent, airTime, apexY, entrySpeed, maxDescent;
        readonly float[] sx = new float[ProbeCount], sy = new float[ProbeCount];

        /// <summary>
        /// Clearing hasBaseline makes the next present frame a discontinuity, which rebuilds the
        /// fall state from that frame.
        /// </summary>
        public void Reset()
        {
            current = default(Snapshot);
            hasBaseline = airborne = prevGrounded = false;
            identity = 0;
            groundedDescent = airTime = maxDescent = 0f;
        }

        public Snapshot SampleFrame(Frame f, ISupportProbe probe, float dt)
        {
            // A missing carrier or a non-finite position returns a default snapshot whose Valid is
            // false.
            if (!f.Present || !Finite(f.X) || !Finite(f.Y)) { Reset(); return current; }
            bool validClock = Finite(dt) && dt > 0f;
            bool discontinuity = !hasBaseline || f.Identity != identity;
            if (!discontinuity && validClock)
            {
                float hdx = f.X - prevX, rise = f.Y - prevY;
                // With dt = 1/60, a drop greater than 100/60 + 0.5, about 2.17, in one frame is
                // also treated as a jump.
                discontinuity = Math.Abs(hdx) > TeleportHorizontal
                    || rise > TeleportRise
                    || -rise > MaxPhysicalSpeed * dt + SpeedSlack;
            }
            var snap = new Snapshot { Valid = true, Grounded = f.Grounded, SupportY = f.Y };
            // The baseline is rebased to this frame: airborne follows the grounded flag, the
            // timers and speeds are zeroed and the apex is the current Y, so no landing or fall is
            // reported across the jump.
            if (discontinuity)
            {
                identity = f.Identity;
                hasBaseline = true;
                snap.Discontinuity = true;
                airborne = !f.Grounded;
                airTime = 0f;
                maxDescent = groundedDescent = 0f;
                apexY = f.Y;
                entrySpeed = 0f;
            }
            else if (!validClock)
            {
                // Without a usable dt, the previous fall values are repeated and no timer
                // advances. The early return skips the prevX/prevY update, so the next timed frame
                // is measured from the last timed position.
                if (airborne && !f.Grounded)
                {
                    snap.FallSpeed = current.FallSpeed;
                    snap.AirTime = airTime;
                    snap.LandingSpeed = maxDescent;
                    snap.Drop = Math.Max(0f, apexY - f.Y);
                }
                if (f.Grounded) Footing(f.X, f.Y, probe, ref snap);
                current = snap;
                return snap;
            }
            else
            {
                // Positive when the carrier moved down since the previous frame.
                float down = (prevY - f.Y) / dt;
                // On lift-off, the fall is seeded from the previous frame's grounded descent speed
                // and from the higher of the two heights.
                if (prevGrounded && !f.Grounded)
                {
                    snap.LostSupport = true;
                    airborne = true;
                    airTime = 0f;
                    maxDescent = 0f;
                    apexY = Math.Max(prevY, f.Y);
                    entrySpeed = groundedDescent;
                }
                if (airborne)
                {
                    apexY = Math.Max(apexY, f.Y);
                    // arrival is the fastest descent reachable from the apex under gravity, plus
                    // slack. For example, entry speed 0 and 5 below the apex gives sqrt(2·9.8·5) ≈
                    // 9.90 + 0.5 = 10.4, so a measured spike of 30 is clamped to 10.4.
                    float arrival = (float)Math.Sqrt((double)(entrySpeed*entrySpeed
                        + 2f*Gravity*Math.Max(0f, apexY - f.Y))) + SpeedSlack;
                    float clean = Clamp(down, 0f, Math.Min(arrival, MaxPhysicalSpeed));
                    maxDescent = Math.Max(maxDescent, clean);
                    snap.LandingSpeed = maxDescent;
                    snap.Drop = Math.Max(0f, apexY - f.Y);
                    // The landing frame reports the accumulated air time without adding this dt,
                    // and it ends the airborne state.
                    if (f.Grounded) { snap.Landed = true; snap.AirTime = airTime; airborne = false; }
                    else { airTime += dt; snap.AirTime = airTime; snap.FallSpeed = clean; }
                }
                // Kept only for grounded frames so that a later lift-off starts with the speed the
                // carrier was already sinking at.
                groundedDescent = f.Grounded ? Clamp(down, 0f, MaxPhysicalSpeed) : 0f;
            }
            if (f.Grounded) Footing(f.X, f.Y, probe, ref snap);
            prevX = f.X; prevY = f.Y; prevGrounded = f.Grounded;
            current = snap;
            return snap;
        }

        /// <summary>
        /// Fills Slope, SupportY and Roughness on the snapshot; a null probe leaves them as
        /// SampleFrame set them.
        /// </summary>
        void Footing(float x, float y, ISupportProbe probe, ref Snapshot s)
        {
            if (probe == null) return;
            int used = 0, walls = 0, airProbes = 0;
            for (int i=0;i<ProbeCount;i++)
            {
                // Offsets run evenly from -FootHalfWidth to +FootHalfWidth in steps of
                // FootHalfWidth/3, so sx stays in ascending order.
                float dx = -FootHalfWidth + (2f * FootHalfWidth) * i / (ProbeCount - 1);
                float support;
                Probe result = probe.Query(x+dx,y+StepBand,out support);
                // Supported results are reclassified: a non-finite height becomes Air, a height
                // above the start of the query becomes Blocked, and a height too far below becomes
                // Air.
                if (result == Probe.Supported && !Finite(support)) result = Probe.Air;
                if (result == Probe.Supported && support > y + StepBand + 0.0001f) result = Probe.Blocked;
                if (result == Probe.Supported && support < y - DropBand) result = Probe.Air;
                if (result == Probe.Blocked) { walls++; continue; }
                if (result == Probe.Air) { airProbes++; continue; }
                // Heights are stored relative to the carrier, so the fit's intercept is an offset
                // from y.
                sx[used] = dx; sy[used] = support - y; used++;
            }
            // Walls are left out of the denominator, so toe is the share of non-wall probes that
            // found air; if every probe is a wall, toe stays 0.
            int denominator = ProbeCount - walls;
            float toe = denominator == 0 ? 0f : (float)airProbes / denominator;
            // A fit needs at least two supported samples that span at least half the half-width,
            // which also keeps sxx above zero.
            if (used>=2 && sx[used-1]-sx[0]>=FootHalfWidth*.5f)
            {
                float mx=0,my=0,sxx=0,sxy=0;
                for(int i=0;i<used;i++){mx+=sx[i];my+=sy[i];}
                mx/=used; my/=used;
                for(int i=0;i<used;i++)
                {
                    float td=sx[i]-mx,td2=sy[i]-my;
                    sxx+=td*td; sxy+=td*td2;
                }
                // Least-squares line through the samples; intercept is the fitted height at the
                // foot centre.
                float slope=sxy/sxx,intercept=my-slope*mx,sumSquares=0;
                for(int i=0;i<used;i++){float q=sy[i]-(intercept+slope*sx[i]);sumSquares+=q*q;}
                float rms=(float)Math.Sqrt(sumSquares/used);
                // The gradient is converted to degrees and clamped to ±60, so even a near-vertical
                // fit reports at most 60.
                s.Slope=Clamp((float)(Math.Atan(slope)*180.0/Math.PI),-MaxSlope,MaxSlope);
                s.SupportY=y+intercept;
                // Residual RMS adds roughness above a 0.02 floor: RMS 0.02 gives 0 and RMS 0.17
                // gives 1.
                toe=Math.Max(toe,(rms-RoughnessFloor)/RoughnessScale);
            }
            else if (used==1) s.SupportY=y+sy[0];
            else if (denominator > 0) toe=1f;
            // With one sample, SupportY comes from that sample and toe is kept. With no usable fit
            // but some non-wall probes, toe becomes 1. The result is clamped to [0, 1].
            s.Roughness=Clamp(toe,0f,1f);
        }

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        static float Clamp(float v,float lo,float hi) { return v<lo?lo:(v>hi?hi:v); }
        readonly DuelProbe duelProbe = new DuelProbe();

        public Snapshot Sample(MM2Duel duel, int unit, float dt)
        {
            var frame = new Frame();
            if (duel != null && unit >= 0 && unit < duel.UnitCount)
            {
                var shown = duel.CarrierObject(unit);
                if (shown != null && shown.activeInHierarchy && duel.Living(unit) && duel.Health(unit) > 0f)
                {
                    Vector3 p = duel.CarrierPosition(unit);
                    frame.Present = true;
                    frame.X = p.x;
                    frame.Y = p.y;
                    frame.Grounded = duel.UnitGrounded(unit);
                    // The duel's instance, its match, the shown object and the unit index are
                    // folded together, so a change in any of them starts a new baseline.
                    frame.Identity = Mix(Mix(Mix(duel.GetInstanceID(),duel.MatchId),shown.GetInstanceID()),unit);
                }
            }
            // When the carrier is absent, the probe is bound to nothing, which drops its terrain
            // references.
            duelProbe.Bind(frame.Present ? duel : null);
            return SampleFrame(frame,duelProbe,dt);
        }

        /// <summary>
        /// Folds one int into a running 64-bit value by xor, multiply and add; the result depends
        /// on the order of the calls.
        /// </summary>
        static long Mix(long h,int v) { return (h ^ (uint)v) * 1099511628211L + unchecked((long)0x9e3779b97f4a7c15UL); }

        /// <summary>
        /// Answers support queries from the duel's layered model when it has one, otherwise from
        /// the scene terrain's height function.
        /// </summary>
        sealed class DuelProbe : ISupportProbe
        {
            MM2LayeredTerrain model;
            MM2Terrain terrain;
            public void Bind(MM2Duel duel)
            {
                // Switching to a different model clears the cache before the new model is stored.
                if (model != (duel == null ? null : duel.LayeredModel)) { cachedModel = null; cachedCount = cachedNext = 0; }
                model = duel == null ? null : duel.LayeredModel;
                var scene = duel == null || model != null ? null : duel.GetComponent<MM2Scene>();
                terrain = scene == null ? null : scene.Terrain;
            }
            /// <summary>
            /// A ring of recent answers keyed by exact x and topY. A carrier that has not moved
            /// asks the same seven points again and gets them from here until the model's Revision
            /// changes.
            /// </summary>
            readonly CachedSupport[] cached = new CachedSupport[ProbeCount];
            MM2LayeredTerrain cachedModel;
            int cachedRevision, cachedCount, cachedNext;

            public Probe Query(float x, float topY, out float supportY)
            {
                if (model == null) return QueryLive(x,topY,out supportY);
                if (cachedModel != model || cachedRevision != model.Revision) { cachedModel=model; cachedRevision=model.Revision; cachedCount=cachedNext=0; }
                for (int i=0;i<cachedCount;i++)
                {
                    var c=cached[i];
                    if (c.X==x && c.TopY==topY) { supportY=c.SupportY; return c.Result; }
                }
                Probe r=QueryLive(x,topY,out supportY);
                cached[cachedNext]=new CachedSupport { X=x,TopY=topY,SupportY=supportY,Result=r };
                // When the ring is full, the oldest entry is overwritten.
                cachedNext=(cachedNext+1)%cached.Length; if (cachedCount<cached.Length) cachedCount++;
                return r;
            }
            Probe QueryLive(float x, float topY, out float supportY)
            {
                supportY = float.NaN;
                if (model != null)
                {
                    // Outside the model's width is Air, a query point inside solid is Blocked, and
                    // otherwise the first surface found below is the support.
                    if (x < 0f || x > model.WorldWidth) return Probe.Air;
                    if (model.Contains(x, topY)) return Probe.Blocked;
                    MM2LayeredTerrain.Support below;
                    if (!model.SupportBelow(x, topY, 0.02f, 0f, out below)) return Probe.Air;
                    supportY = below.Y;
                    return Probe.Supported;
                }
                if (terrain == null) return Probe.Air;
                float y = terrain.HeightAt(x);
                if (float.IsNaN(y) || float.IsInfinity(y)) return Probe.Air;
                // The height-field path only sees one surface per x, so ground above the query
                // point counts as a wall.
                if (y > topY) return Probe.Blocked;
                supportY = y;
                return Probe.Supported;
            }
            struct CachedSupport { public float X,TopY,SupportY; public Probe Result; }
        }
    }
}
