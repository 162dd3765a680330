/*
 * Loads two JSON assets from Unity Resources, checks them against the pinned foreground hash, the
 * camera constants and the image bounds, and caches each one once it passes. The registration
 * supplies 385-sample height and decoration profiles, the spawn positions and the camera up vector
 * that UV uses to project world points onto the 1918x820 foreground image. The fracture helpers
 * compute how far a cut drops and pick texel positions inside donor rectangles of that image. A
 * failed load throws InvalidOperationException and caches nothing, so the next access tries again.
 */
using System;
using UnityEngine;

namespace Moonmail2 {
    public static class MM2ApprovedRidge {
        public const string Resource = "ApprovedRidge/";
        public const string ForegroundSha256 = "db3f0aec3959b16d9519caf680adc859c0b0f3413ad66ecfb4c7172835239f2d";
        [Serializable] public sealed class Registration {
            public float[] heights; public float[] decorationTop; public float[] spawns;
            public float imageLeft, imageSpan, viewHeight, upY, upZ, marginDecorationLeft, marginDecorationRight;
            public string foregroundSha256; public string targetSha256;
        }
        static Registration registration;
        /// <summary>
        /// The result is cached only after every check passes. upY must equal 46/sqrt(2216), about
        /// 0.9772, within 1e-5, and imageSpan must be within 0.01 of 52.58.
        /// </summary>
        public static Registration Data { get {
            if (registration != null) return registration;
            TextAsset asset = Resources.Load<TextAsset>(Resource + "registration");
            if (!asset) throw new InvalidOperationException("Approved Ridge registration missing; no substitute terrain permitted.");
            Registration r = JsonUtility.FromJson<Registration>(asset.text);
            if (r == null || r.heights == null || r.heights.Length != 385 || r.decorationTop == null ||
                r.decorationTop.Length != 385 || r.spawns == null || r.spawns.Length != 4 ||
                r.foregroundSha256 != ForegroundSha256 || Mathf.Abs(r.imageSpan - 52.58f) > 0.01f ||
                Mathf.Abs(r.upY - 46f / Mathf.Sqrt(2216f)) > 0.00001f)
                throw new InvalidOperationException("Approved Ridge registration does not match the pinned camera/art.");
            // Each height must be finite and lie between -4 and TextureTopY. Decoration tops only
            // have to be finite.
            for (int i = 0; i < 385; i++)
                if (!MM2Ballistics.Finite(r.heights[i]) || r.heights[i] < -4f || r.heights[i] > MM2Terrain.TextureTopY || !MM2Ballistics.Finite(r.decorationTop[i]))
                    throw new InvalidOperationException("Approved Ridge has an invalid profile sample.");
            registration = r; return registration;
        } }
        public static bool Applies(string id, MM2LayoutKind layout) { return id == "lunar-turquoise" && layout == MM2LayoutKind.CentralRidge; }
        /// <summary>
        /// Clone hands out a copy, so callers cannot alter the cached profile.
        /// </summary>
        public static float[] Heights() { return (float[])Data.heights.Clone(); }
        /// <summary>
        /// Size 2 returns all four spawns and size 1 returns entries 0 and 2. Any other size
        /// throws.
        /// </summary>
        public static float[] Spawns(int size) {
            if (size == 2) return (float[])Data.spawns.Clone();
            if (size == 1) return new float[] { Data.spawns[0], Data.spawns[2] };
            throw new InvalidOperationException("Approved Ridge is registered for the public 2v2 match.");
        }
        /// <summary>
        /// u is the x offset from imageLeft divided by imageSpan. v starts at 0.5 and adds the
        /// projection of (y - 7, z) onto the up vector, divided by viewHeight.
        /// </summary>
        public static Vector2 UV(Vector3 point) {
            Registration r = Data;
            return new Vector2((point.x - r.imageLeft) / r.imageSpan,
                0.5f + ((point.y - 7f) * r.upY + point.z * r.upZ) / r.viewHeight);
        }
        /// <summary>
        /// x is clamped to [0, Width] and converted to a sample coordinate. The index is capped at
        /// 383 so that i + 1 never passes 384. For example, c = 10.25 returns a value 25% of the
        /// way from values[10] to values[11].
        /// </summary>
        public static float Sample(float[] values, float x) {
            float c = Mathf.Clamp(x, 0f, MM2Terrain.Width) / MM2Terrain.Step;
            int i = Mathf.Min(383, Mathf.FloorToInt(c));
            return Mathf.Lerp(values[i], values[i + 1], c - i);
        }
        /// <summary>
        /// The bevel is a quarter of the removed depth, capped at 0.22, so a removal of 0.4 gives
        /// 0.1. For z below 0, the surface blends from the lane height toward FrontY minus the
        /// bevel as Clamp01(z / FrontZ) rises.
        /// </summary>
        public static float SurfaceY(float height, float original, float z) {
            float bevel = Mathf.Min(0.22f, Mathf.Max(0f, original - height) * 0.25f);
            return z >= 0f ? height : Mathf.Lerp(height, FrontY(height) - bevel, Mathf.Clamp01(z / MM2Terrain.FrontZ));
        } public static float DecorationTop(float x) { Registration r = Data;
            if (x < 0f) return r.marginDecorationLeft;
            if (x > MM2Terrain.Width) return r.marginDecorationRight;
            return Sample(r.decorationTop, x); }
        /// <summary>
        /// Lowering y by FrontZ * upZ / upY cancels the change in v that moving z to FrontZ causes,
        /// so the front edge maps to the same image row as the lane top.
        /// </summary>
        public static float FrontY(float laneHeight) { return laneHeight - MM2Terrain.FrontZ * Data.upZ / Data.upY; }
        public const string FractureShader = "Moonmail2/Approved Ridge Fracture";
        public const int ImageWidth = 1918, ImageHeight = 820;
        public const float MaxFractureExtra = 0.85f, FractureExtraPerRemoval = 0.3f;
        public enum Donor { Stone, Rubble, Crust, Copper }
        [Serializable] public sealed class FractureDonors {
            public float[] stone, rubble, crust, copper, dust;
            public string foregroundSha256, note;
        }
        static FractureDonors donors;
        /// <summary>
        /// This is about 36.5 image pixels per world unit when imageSpan is 52.58.
        /// </summary>
        public static float TexelsPerUnit { get { return ImageWidth / Data.imageSpan; } }
        public static float CutBevel(float removal) { return Mathf.Min(0.22f, Mathf.Max(0f, removal) * 0.25f); }
        /// <summary>
        /// Smooth noise is combined with a 0.16 step wherever the hashed cell exceeds 0.74, and the
        /// sum is clamped to [0.6, 1].
        /// </summary>
        public static float FractureJag(float x) {
            float a = MM2TerrNoise.Value(x * 2.7f, 4.1f, 9127);
            float b = MM2TerrNoise.Hash(Mathf.FloorToInt(x * 2.3f), 5, 9131) > 0.74f ? 0.16f : 0f;
            return Mathf.Clamp(0.62f + 0.26f * a + b, 0.6f, 1f);
        }
        /// <summary>
        /// Example: a removal of 1 gives a bevel of 0.22 plus min(0.85, 0.3) × jag, which is
        /// between 0.40 and 0.52.
        /// </summary>
        public static float FractureProfile(float x, float removal) {
            if (removal <= 0.001f) return 0f;
            return CutBevel(removal) + Mathf.Min(MaxFractureExtra, removal * FractureExtraPerRemoval) * FractureJag(x);
        }
        internal static float StrataSplit(float x, float centre) { return centre + (MM2TerrNoise.Value(x * 3.3f, 6.7f, 9137) - 0.5f) * 0.16f; }
        /// <summary>
        /// Each rectangle is [x, y, width, height] in image pixels. It must be at least 12 by 8 and
        /// lie inside the image, and dust must have exactly three components.
        /// </summary>
        public static FractureDonors Donors { get {
            if (donors != null) return donors;
            TextAsset asset = Resources.Load<TextAsset>(Resource + "fracture");
            if (!asset) throw new InvalidOperationException("Approved Ridge fracture donors missing; no generic interior permitted.");
            FractureDonors d = JsonUtility.FromJson<FractureDonors>(asset.text);
            if (d == null || d.foregroundSha256 != ForegroundSha256 || d.dust == null || d.dust.Length != 3)
                throw new InvalidOperationException("Approved Ridge fracture donors do not match the pinned art.");
            foreach (float[] rect in new[] { d.stone, d.rubble, d.crust, d.copper }) {
                if (rect == null || rect.Length != 4 || rect[0] < 0f || rect[1] < 0f || rect[2] < 12f || rect[3] < 8f ||
                    rect[0] + rect[2] > ImageWidth || rect[1] + rect[3] > ImageHeight)
                    throw new InvalidOperationException("Approved Ridge fracture donor rectangle is outside the pinned image.");
            }
            donors = d; return donors;
        } }
        public static float[] DonorRect(Donor d) {
            FractureDonors s = Donors;
            // Any value other than Stone, Rubble or Crust falls through to the copper rectangle.
            switch (d) { case Donor.Stone: return s.stone; case Donor.Rubble: return s.rubble; case Donor.Crust: return s.crust; default: return s.copper; }
        }
        /// <summary>
        /// Clamping keeps the sample half a texel inside the rectangle. v is flipped because py
        /// counts down from the image top.
        /// </summary>
        public static Vector2 DonorUV(Donor d, float px, float py) {
            float[] rect = DonorRect(d);
            px = Mathf.Clamp(px, 0.5f, rect[2] - 0.5f); py = Mathf.Clamp(py, 0.5f, rect[3] - 0.5f);
            return new Vector2((rect[0] + px) / ImageWidth, 1f - (rect[1] + py) / ImageHeight);
        }
        // Columns wrap only inside an exact richer source span chosen for that column.
        public static float DonorPx(Donor d, float columnLeft, float columnWidth, float x) {
            float[] rect = DonorRect(d);
            // Example: with a 1-unit column and a 100-pixel-wide rectangle, width is 36.5 and
            // usable is 62.5. The start offset wraps below 62.5, so start plus width stays under
            // 100.
            float texels = TexelsPerUnit, width = Mathf.Min(columnWidth * texels, rect[2] - 1f);
            float usable = Mathf.Max(1f, rect[2] - 1f - width);
            return 0.5f + Mathf.Repeat((columnLeft - Data.imageLeft) * texels, usable)
                + Mathf.Clamp01((x - columnLeft) / Mathf.Max(0.00001f, columnWidth)) * width;
        }
        public static Vector2 CutCapUV(float columnLeft, float columnWidth, float x, float z) {
            float[] rubble = DonorRect(Donor.Rubble); float texels = TexelsPerUnit;
            // At z = FrontZ the row sits 11 texels above the bottom of the rubble rectangle. Each
            // unit of z beyond FrontZ moves it up by |upZ| × texels, and DonorUV clamps any
            // overshoot.
            float py = rubble[3] - 11f - (z - MM2Terrain.FrontZ) * Mathf.Abs(Data.upZ) * texels;
            return DonorUV(Donor.Rubble, DonorPx(Donor.Rubble, columnLeft, columnWidth, x), py);
        }
        /// <summary>
        /// Alpha is always 1.
        /// </summary>
        public static Color DustColor { get { var d = Donors; return new Color(d.dust[0], d.dust[1], d.dust[2], 1f); } }
    }
}
