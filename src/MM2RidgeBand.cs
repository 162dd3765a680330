using System;

namespace Moonmail2 {
    // The band past the seam is widened progressively by cut; beyond the band everything
    // shifts by cut. The seam itself stays fixed.
    public static class MM2RidgeBand {
        /// <summary>
        /// With seam 10, band 4 and cut 2, x = 12 maps to 13 and x = 14 to 16. That matches the
        /// shift past the band, so the mapping stays continuous. With no band, everything from the
        /// seam on shifts by cut.
        /// </summary>
        public static float ArtX(float x, float seam, float cut, float band) {
            if (cut <= 0f || x < seam) return x;
            if (band > 0f && x < seam + band) return seam + (x - seam) * (band + cut) / band;
            return x + cut;
        }
        // Same mapping, but the band test uses a reference x so a whole region is warped
        // with one ratio.
        public static float ArtXRegion(float x, float refX, float seam, float cut, float band) {
            if (cut <= 0f || refX < seam) return x;
            if (band > 0f && refX < seam + band) return seam + (x - seam) * (band + cut) / band;
            return x + cut;
        }
        // Inverse of ArtX; art inside the cut with no band clamps at the seam.
        public static float PlayX(float art, float seam, float cut, float band) {
            if (cut <= 0f || art < seam) return art;
            if (band > 0f && art < seam + band + cut) return seam + (art - seam) * band / (band + cut);
            return art < seam + cut ? seam : art - cut;
        }
        // Splits an even band symmetrically into nb contiguous parts and returns the part
        // index of each column.
        public static int[] Partition(int band, int nb) {
            // band must be positive and even, and nb between 1 and band. Columns mirror, so band 4
            // with nb 3 gives 0,1,1,2.
            if (band <= 0 || (band & 1) != 0 || nb <= 0 || nb > band) throw new ArgumentOutOfRangeException("nb", "band " + band + " nb " + nb);
            int[] f = new int[band];
            for (int u = 0; u < band / 2; u++) {
                int half = (int)Math.Floor((u + 0.5) * (double)nb / band);
                // Caps the left half at the middle part, so an odd nb shares its middle part
                // between both halves.
                if (half > (nb - 1) / 2) half = (nb - 1) / 2;
                f[u] = half;
                f[band - 1 - u] = nb - 1 - half;
            }
            return f;
        }
    }
}
