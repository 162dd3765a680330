/*
 * Holds the camera framing math as static helpers. Constants set a 48-unit battlefield and resting
 * view sizes. FitOccupied either fits a size and lift around occupied heights or, while a suite
 * frame is active, delegates to FitSuite. FitSuite sizes the view to a registered art image and
 * caps the shot lift. The suite frame is static state set by SetSuiteFrame and read by
 * FitOccupied, SuiteCameraShift and PullPixelScale. Shot lift is a fraction of the view:
 * ShotLiftGoal turns a normalized shot height into a target, and StepShotLift springs toward it
 * each frame.
 */
using UnityEngine;

namespace Moonmail2
{
    public static class MM2CameraFraming
    {
        /// <summary>
        /// Battlefield width; CoverageLimitedSize and PullPixelScale divide by it, and HomeCentreX
        /// is its half.
        /// </summary>
        public const float WorldWidth = 48f;
        public const float RestHeightSize = 11.3f;
        public const float RestWidthSpan = 23.9f;
        public const float HeaderFraction = 0f;
        public const float FooterFraction = 0f;
        public const float ReferenceSize = 10.217249f;
        public const float HomeCentreX = 24f;
        public const float CarrierFrameScale = 0.9f;
        public const float ApparentCarrierScale = 0.81818175f;
        public const float EdgeContinuation = 6f;
        public static readonly Rect ViewportRect = new Rect(0, 0, 1, 1);
        /// <summary>
        /// Fixed eye position and normalized up direction (0,46,10); BottomCoverageSize and
        /// BottomFaceY project onto this axis.
        /// </summary>
        private static readonly Vector3 Eye = new Vector3(24f, 17f, -46f);
        private static readonly Vector3 Up = new Vector3(0f, 46f, 10f).normalized;
        /// <summary>
        /// Shared suite state: written only by SetSuiteFrame and ClearSuiteFrame.
        /// </summary>
        private static SuiteFrame activeSuite;
        private static bool suiteActive;
        /// <summary>
        /// Size is the orthographic half height and Lift the offset along up. In the suite path,
        /// Lift is Rest plus ShotLift. ShotLiftFraction returns 0 when Size is not positive.
        /// </summary>
        public struct Fit { public float Size, Lift, Rest, ShotLift, ShotLiftCap; public float VisibleHeight => 2f * Size; public float ShotLiftFraction => Size > 0 ? ShotLift / (2f * Size) : 0f; }

        /// <summary>
        /// ImageSpan is the world width the art covers, and ViewHeight is the matching world height
        /// from the pixel aspect. The Lab fields override the centre and feet placement only when
        /// positive.
        /// </summary>
        public struct SuiteFrame
        {
            public float ImageSpan, ViewHeight, ArtAbove, ArtBelow, MaxShotLift; public bool WidthFit;
            public float FullSpan, CutFeetAbove, RaiseFraction, LabCentreX, LabFeetUp, LabFeetVp;
            public float CentreX => LabCentreX > 0f ? LabCentreX : ImageSpan * 0.5f;
            public static SuiteFrame For(int width, int height, float artAbove = 0f, float artBelow = 0f) => For(width, height, artAbove, artBelow, 38.4f);
            public static SuiteFrame For(MM2ArenaSuiteData.Registration d, float artAbove = 0f, float artBelow = 0f)
            {
                // With no cut width the frame uses imageSpan directly. Otherwise ViewHeight
                // follows the full ArtSpan, ImageSpan is then narrowed to imageSpan, and the frame
                // fits width only.
                if (d.cutWidth <= 0f) return For(d.width, d.height, artAbove, artBelow, d.imageSpan);
                var frame = For(d.width, d.height, artAbove, artBelow, d.ArtSpan);
                frame.ImageSpan = d.imageSpan; frame.WidthFit = true; frame.FullSpan = d.ArtSpan; frame.CutFeetAbove = d.cutFeetAboveView;
                return frame;
            }
            /// <summary>
            /// Width and height are floored at 1 against division by zero. For the approved
            /// 6336x2688 image with span 38.4, ViewHeight = 38.4·2688/6336 ≈ 16.29.
            /// </summary>
            public static SuiteFrame For(int width, int height, float artAbove, float artBelow, float span) =>
                new SuiteFrame { ImageSpan = span, ViewHeight = span * Mathf.Max(1, height) / Mathf.Max(1, width), ArtAbove = Mathf.Max(0f, artAbove), ArtBelow = Mathf.Max(0f, artBelow), MaxShotLift = SuiteMaxShotLift };
            public static SuiteFrame Approved => For(SuiteImageWidth, SuiteImageHeight, 0f, 0f);
        }

        public static readonly Vector2 SuiteCentre = new Vector2(19.2f, 0.5f * 14f);

        public const int SuiteImageWidth = 6336;
        public const int SuiteImageHeight = 2688;

        public const float SuiteMaxShotLift = 1.6f;

        /// <summary>
        /// Fallback aspect for non-finite input, equal to 6336/2688.
        /// </summary>
        public const float SuiteAspectValue = 2.357143f;
        /// <summary>
        /// Lift starts once normalized height passes 0.72 and approaches the 0.2 hard cap with
        /// scale 0.305. Return (4.5) is faster than rise (3.0).
        /// </summary>
        public const float ShotLiftStart = 0.72f;
        public const float ShotLiftScale = 0.305f;
        public const float ShotLiftHardCap = 0.2f;
        public const float ShotLiftRiseRate = 3.0f;
        public const float ShotLiftReturnRate = 4.5f;
        public const float ShotLiftRestEpsilon = 0.0004f;
        public const float ViewZoom = 1.10f;

        public static SuiteFrame LabTrialFrame(MM2ArenaSuiteData.Registration d, float artAbove, float artBelow)
        {
            var frame = SuiteFrame.For(d.width, d.height, artAbove, artBelow, d.ArtSpan);
            frame.LabCentreX = d.WorldWidth * 0.5f;
            MM2LayoutLab.RecordCamera(d.ArtSpan, d.ArtSpan, 0f, 0f);
            return frame;
        }
        public static Vector3 SuiteCameraShift => suiteActive ? new Vector3(activeSuite.CentreX - HomeCentreX, 0f, 0f) : Vector3.zero;
        public static float PullPixelScale => suiteActive ? activeSuite.ImageSpan / WorldWidth : 1f;
        public static bool SuiteFrameActive => suiteActive;
        public static SuiteFrame ActiveSuiteFrame => activeSuite;
        /// <summary>
        /// A frame counts as active only with positive ViewHeight and ImageSpan, so a default
        /// struct leaves it inactive.
        /// </summary>
        public static void SetSuiteFrame(SuiteFrame frame) { activeSuite = frame; suiteActive = frame.ViewHeight > 0f && frame.ImageSpan > 0f; }
        public static void ClearSuiteFrame() { suiteActive = false; activeSuite = default; }

        /// <summary>
        /// Width fit makes 2·size·aspect equal ImageSpan; otherwise the larger of that and half
        /// ViewHeight covers both. For example, span 38.4 at aspect 1.6 gives 12, which beats 8.15.
        /// </summary>
        public static float SuiteSize(SuiteFrame frame, float aspect)
        {
            float safeAspect = MM2Ballistics.Finite(aspect) ? Mathf.Max(0.1f, aspect) : SuiteAspectValue;
            if (frame.WidthFit) return frame.ImageSpan * 0.5f / safeAspect;
            return Mathf.Max(frame.ViewHeight * 0.5f, frame.ImageSpan * 0.5f / safeAspect);
        }
        /// <summary>
        /// Lab feet place LabFeetUp at viewport height LabFeetVp. Otherwise the view's bottom edge
        /// sits at −ViewHeight/2, and width fit adds CutFeetAbove scaled by how far size falls
        /// below the full-span size, which is zero at or above it.
        /// </summary>
        public static float SuiteRestLift(SuiteFrame frame, float size)
        {
            if (frame.LabFeetVp > 0f) return frame.LabFeetUp - (frame.LabFeetVp - 0.5f) * 2f * size;
            if (!frame.WidthFit) return Mathf.Max(0f, size - frame.ViewHeight * 0.5f);
            float viewAspect = frame.ImageSpan / Mathf.Max(0.0001f, 2f * size);
            float fullSize = Mathf.Max(frame.ViewHeight * 0.5f, frame.FullSpan * 0.5f / Mathf.Max(0.1f, viewAspect));
            return size - frame.ViewHeight * 0.5f + Mathf.Max(0f, frame.CutFeetAbove * (1f - size / fullSize));
        }
        public static float SuiteBottomRaise(SuiteFrame frame, float size) => MM2IPadFraming.Raise(size, frame.RaiseFraction, frame.ArtBelow);
        public static float SuiteRestPose(SuiteFrame frame, float size) => SuiteRestLift(frame, size) - SuiteBottomRaise(frame, size);
        public static float SuiteHalfWidth(SuiteFrame frame, float aspect) => SuiteSize(frame, aspect) * Mathf.Max(0.1f, aspect);
        /// <summary>
        /// Starts at 0.4·size and, for finite feetLow, keeps the lowest feet above the bottom edge
        /// plus bottomSafe of the visible height. For example, size 10, rest 0, feetLow −6 and
        /// bottomSafe 0.1 give −6+10−2 = 2. The cap is never negative.
        /// </summary>
        public static float SuiteShotLiftCap(SuiteFrame frame, float size, float feetLow, float bottomSafe)
        {
            float cap = 0.4f * size;
            if (MM2Ballistics.Finite(feetLow))
            {
                float bottomEdge = SuiteRestPose(frame, size) - size;
                cap = Mathf.Min(cap, feetLow - bottomEdge - 2f * size * Mathf.Clamp01(bottomSafe));
            }
            return Mathf.Max(0f, cap);
        }
        public static Fit FitSuite(SuiteFrame frame, float aspect, float shotLift, float feetLow = float.NaN, float bottomSafe = 0f)
        {
            float size = SuiteSize(frame, aspect);
            float rest = SuiteRestPose(frame, size);
            float cap = SuiteShotLiftCap(frame, size, feetLow, bottomSafe);
            // A non-finite shot lift becomes 0, and a finite one is clamped to [0, cap].
            float lift = MM2Ballistics.Finite(shotLift) ? Mathf.Clamp(shotLift, 0f, cap) : 0f;
            return new Fit { Size = size, Lift = rest + lift, Rest = rest, ShotLift = lift, ShotLiftCap = cap };
        }
        /// <summary>
        /// Height 1.0 gives over = 0.28, then 0.2·(1−e^−0.918) ≈ 0.120.
        /// </summary>
        public static float ShotLiftGoal(float normalizedHeight)
        {
            if (!MM2Ballistics.Finite(normalizedHeight)) return 0f;
            float over = normalizedHeight - ShotLiftStart;
            return over <= 0f ? 0f : ShotLiftHardCap * (1f - Mathf.Exp(-over / ShotLiftScale));
        }
        /// <summary>
        /// Closed-form critically damped step: the offset decays by e^(−rate·dt) exactly, whatever
        /// the dt. The !(x&gt;0) form also rejects NaN dt or rate, leaving the state unchanged.
        /// </summary>
        public static void SpringStep(ref float value, ref float velocity, float target, float rate, float dt)
        {
            if (!(dt > 0f) || !(rate > 0f)) return;
            float offset = value - target;
            float drive = velocity + rate * offset;
            float decay = Mathf.Exp(-rate * dt);
            value = target + (offset + drive * dt) * decay;
            velocity = (velocity - rate * drive * dt) * decay;
        }
        /// <summary>
        /// Non-finite state resets to zero, and frozen holds the fraction with zero velocity.
        /// Results stay within [0, 0.2], snapping to exactly 0 once nearly at rest with a zero
        /// target.
        /// </summary>
        public static void StepShotLift(ref float fraction, ref float velocity, float targetFraction, bool frozen, float dt)
        {
            if (!MM2Ballistics.Finite(fraction) || !MM2Ballistics.Finite(velocity)) fraction = velocity = 0f;
            if (frozen) { velocity = 0f; return; }
            float target = MM2Ballistics.Finite(targetFraction) ? Mathf.Clamp(targetFraction, 0f, ShotLiftHardCap) : 0f;
            SpringStep(ref fraction, ref velocity, target, target > fraction ? ShotLiftRiseRate : ShotLiftReturnRate, dt);
            fraction = Mathf.Clamp(fraction, 0f, ShotLiftHardCap);
            if (target == 0f && fraction < ShotLiftRestEpsilon && Mathf.Abs(velocity) < 0.0018f) { fraction = 0f; velocity = 0f; }
        }
        /// <summary>
        /// Without a suite, size is at least 11.238974 and wide enough for a half width of 26.29
        /// (aspect 2 gives 13.145). It also grows so high−low fits between the bottom and top
        /// fractions. Registered frames add bounds at ±11.238974.
        /// </summary>
        public static Fit FitOccupied(float aspect, float referenceLift, float low, float high, float bottom, float top, bool registeredFrame = false)
        {
            if (suiteActive) return FitSuite(activeSuite, aspect, referenceLift, low, bottom);
            float size = Mathf.Max(11.238974f, 26.289999f / Mathf.Max(0.1f, aspect));
            size = Mathf.Max(size, (high - low) / (2f * Mathf.Max(0.1f, 1f - bottom - top)));
            float registeredHalf = 11.238974f;
            if (registeredFrame)
            {
                size = Mathf.Max(size, (registeredHalf - low) / (2f * (1f - bottom)));
                size = Mathf.Max(size, (high + registeredHalf) / (2f * (1f - top)));
            }
            // Keeps high below the top margin and low above the bottom margin. If the range is
            // empty, the clamp falls back to minLift.
            float minLift = high - (1f - 2f * top) * size;
            float maxLift = low + (1f - 2f * bottom) * size;
            if (registeredFrame)
            {
                minLift = Mathf.Max(minLift, registeredHalf - size);
                maxLift = Mathf.Min(maxLift, size - registeredHalf);
            }
            return new Fit { Size = size, Lift = Mathf.Clamp(referenceLift, minLift, Mathf.Max(minLift, maxLift)) };
        }
        public static float BottomCoverageSize(float lift)
        {
            // Projects the fixed point (0,−4.75,−1.2) relative to Eye onto Up, giving the size at
            // which the bottom edge reaches it.
            float bottomOffset = Vector3.Dot(new Vector3(0f, -4.75f, -1.2f) - Eye, Up);
            return lift - bottomOffset;
        }
        /// <summary>
        /// Zooms out up to 10% beyond rest when needed to reach that bottom point.
        /// </summary>
        public static float ViewSize(float restSize, float lift) => Mathf.Max(restSize, Mathf.Min(restSize * ViewZoom, BottomCoverageSize(lift)));
        public static float ViewSizeFor(float viewportAspect, float lift = 0f) => ViewSize(RestSize(viewportAspect), lift);
        public static float BottomFaceY(float size, float lift)
        {
            float offset = lift - size;
            // Inverts the projection: finds the world y on plane z = −1.2 where the bottom edge
            // (lift−size) falls.
            return Eye.y + (offset - (-1.2f - Eye.z) * Up.z) / Up.y;
        }
        public static float CarrierHeightScale => MM2CarrierReadability.VisualScale * CarrierFrameScale * MM2LayoutLab.BodyScale;
        /// <summary>
        /// Aspect 1.78 gives 23.9/1.78 ≈ 13.4, so 11.3 applies; aspect 2.5 gives 9.56.
        /// </summary>
        public static float RestSize(float viewportAspect) => Mathf.Min(RestHeightSize, RestWidthSpan / Mathf.Max(0.1f, viewportAspect));
        public static float VisibleWidth(float viewportAspect) => 2f * ViewSizeFor(viewportAspect, 0f) * viewportAspect;
        public static float RestVisibleWidth(float viewportAspect) => 2f * RestSize(viewportAspect) * viewportAspect;
        public static float CoverageLimitedSize(float viewportAspect) => WorldWidth / (2f * Mathf.Max(0.1f, viewportAspect));
        public static bool SidesCovered(float viewportAspect, float centreX = HomeCentreX)
        {
            float halfWidth = ViewSizeFor(viewportAspect, 0f) * viewportAspect;
            // Allows a 5.5-unit margin beyond each end of the 48-unit field.
            return centreX - halfWidth >= -5.5f && centreX + halfWidth <= 53.5f;
        }
        public static bool HudOutsideViewport(float logicalHeight, Rect hudRect)
        {
            // Both fractions are 0, so this tests whether the rect lies fully above or below the
            // screen, within 0.5.
            float top = logicalHeight * HeaderFraction;
            float bottom = logicalHeight * (1f - FooterFraction);
            return hudRect.yMax <= top + 0.5f || hudRect.yMin >= bottom - 0.5f;
        }
    }
}
