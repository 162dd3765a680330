/*
 * Adds repeatable aiming error to a computer player's planned angle and power. Perturb hashes the
 * seed, the match, the turn and the quantised plan into one state, draws two approximately normal
 * errors from it, scales them by the sigmas and clamps the results to the legal ranges. The same
 * inputs always give the same shot.
 */
using UnityEngine;

namespace Moonmail2
{
    public static class MM2ComputerDifficulty
    {
        public const float AngleSigma = 7f, PowerSigma = 10f;

        public static void Perturb(float planAngle, float planPower, int seed, int match, int turn,
            out float angle, out float power)
        {
            uint state = Hash((uint)seed ^ Hash((uint)(match * unchecked((int)0x9e3779b9)) ^
                Hash((uint)(turn + 0x7f4a7c15))));
            // Plans are quantised to 1/64 before hashing, so plans that round to the same step get
            // identical noise.
            state = Hash(state ^ (uint)Mathf.RoundToInt(planAngle * 64f) ^
                ((uint)Mathf.RoundToInt(planPower * 64f) << 12));
            float angleError = Normal(ref state), powerError = Normal(ref state);
            // Normal is bounded at about ±3.46, so the angle moves at most about ±24 degrees
            // before the clamp to 10–80.
            angle = Mathf.Clamp(planAngle + angleError * AngleSigma, 10f, 80f);
            power = Mathf.Clamp(planPower + powerError * PowerSigma, 10f, 100f);
        }
        static uint Hash(uint x)
        {
            x ^= x>>16; x*=0x7feb352d; x^=x>>15; x*=0x846ca68b; x^=x>>16;
            return x;
        }
        static float Uniform(ref uint state)
        {
            state=Hash(state+0x6d2b79f5u);
            // Keeps the top 24 bits and adds a half step, so the result lies strictly inside (0,
            // 1).
            return ((state>>8)+.5f)/16777216f;
        }
        static float Normal(ref uint state)
        {
            // Unit-variance Irwin-Hall, bounded at +-3.46.
            return (Uniform(ref state)+Uniform(ref state)+Uniform(ref state)+Uniform(ref state)-2f)*1.7320508f;
        }
    }
}
