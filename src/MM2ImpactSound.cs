using System;
using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// Synthesizes the boulder impact one-shot. There is no recording behind it; every sample is
    /// computed here from a seed, so the same seed always gives the same sound.
    ///
    /// Layers:
    ///   thud     a short low sine right at the start
    ///   body     lowpassed noise that rises quickly and decays
    ///   roar     lowpassed noise that swells as each thrown fragment lands, with a rubble band on it
    ///   whang    a band of noise for the boulder's metallic ring
    ///   twinkle  a short bright burst in the first 40 ms
    ///   grains   ticks right after the strike and chunks of dust where the fragments land
    ///
    /// The mix is soft clipped, DC blocked, faded out over the last 40 ms and scaled so that it stays
    /// under the peak limit and under the RMS target over its first 150 ms.
    /// </summary>
    public static class MM2ImpactSound
    {
        public const int Rate = 44100;

        public const float Seconds = 1.05f;

        public const float PeakLimit = 0.6f;
        public const string Label = "Lunar boulder boom";

        public const float BodyRms = 0.15f;

        /// <summary>
        /// Seed of Synthesize's default sound and of variant 0.
        /// </summary>
        public const int DefaultSeed = 0x4D4D3202;

        /// <summary>
        /// A couple of variants so one hole does not repeat a boom exactly.
        /// </summary>
        public const int VariantCount = 4;

        /// <summary>
        /// Capacity of the grain schedule; grains beyond it are dropped.
        /// </summary>
        public const int MaxGrains = 64;

        private const byte Tick = 0;
        private const byte Chunk = 1;

        /// <summary>
        /// The seed for a clip variant: the default seed stepped by 1241921, so successive variants stay
        /// apart while the same index always yields the same sound.
        /// </summary>
        public static int VariantSeed(int index)
        {
            // Index 0 gives DefaultSeed.
            return DefaultSeed + index * 1241921;
        }

        /// <summary>
        /// The whole sound as float samples: the given seed at exactly this length and rate.
        /// </summary>
        public static float[] Synthesize(int seed = DefaultSeed)
        {
            int scheduled;
            int rendered;
            float[] unused;
            return Synthesize(seed, out scheduled, out rendered, out unused);
        }

        /// <summary>
        /// Same sound, with how many grains were scheduled and how many actually sounded.
        /// </summary>
        public static float[] Synthesize(int seed, out int scheduled, out int rendered)
        {
            float[] unused;
            return Synthesize(seed, out scheduled, out rendered, out unused);
        }

        /// <summary>
        /// Same sound, also giving the onsets of the thrown fragments in seconds, ascending.
        /// </summary>
        public static float[] Synthesize(
            int seed,
            out int scheduled,
            out int rendered,
            out float[] fragmentOnsets)
        {
            // 1.05 s at 44.1 kHz gives 46305 samples.
            int total = (int)Math.Ceiling(Seconds * Rate);
            float[] samples = new float[total];
            // unchecked maps negative seeds to uint by wrapping.
            var rng = new Rng(unchecked((uint)seed));
            var grains = new Schedule();

            // Thud: a short low sine with a fast decay, starting just after the first sample.
            float thudHz = 50f + rng.Next() * 15f;
            float thudDecay = 0.010f + rng.Next() * 0.005f;
            float thudOnset = 0.0008f + rng.Next() * 0.0015f;
            float thudGain = 1.0f + rng.Next() * 0.2f;

            // Body: lowpassed noise with a short rise and a decay over a fraction of a second.
            float bodyHz = 85f + rng.Next() * 35f;
            float bodyRise = 0.003f + rng.Next() * 0.003f;
            float bodyTau = 0.13f + rng.Next() * 0.06f;
            float bodyGain = 0.6f + rng.Next() * 0.15f;
            // PeakLimit sets the span here, so driveK lies in [2, 2.6) and changing PeakLimit also
            // changes the drive.
            float driveK = 2f + rng.Next() * PeakLimit;

            // The boulder's metallic whang and the short bright twinkle.
            float whangLow = 140f + rng.Next() * 40f;
            float whangHigh = 420f + rng.Next() * 160f;
            float whangTau = 0.055f + rng.Next() * 0.03f;
            float whangGain = 0.5f + rng.Next() * 0.1f;
            float twinkleLow = 1000f + rng.Next() * 700f;
            float twinkleTau = 0.003f + rng.Next() * 0.002f;
            float twinkleGain = 0.3f + rng.Next() * 0.1f;

            // Roar: lowpassed noise that swells with each landing fragment, and a rubble band on top.
            float roarHz = 65f + rng.Next() * 35f;
            float roarTau = 0.22f + rng.Next() * 0.1f;
            float roarGain = 0.3f + rng.Next() * 0.08f;
            float rubbleHz = 300f + rng.Next() * 120f;

            // Grains (seconds). Fragments: each thrown fragment slams down and lifts dust as it lands
            // (a short chunk of noise through a band, decaying with its own time constant).
            int fragments = 2 + (int)(rng.Next() * 3f);                   // 2-4
            fragmentOnsets = new float[fragments];
            var fragOffsets = new float[fragments];
            var fragLevels = new float[fragments];
            var fragThrows = new float[fragments];
            var fragRings = new float[fragments];
            float fragBase = 0.14f + rng.Next() * 0.08f;
            float gap = 0f;
            for (int f = 0; f < fragments; f++)
            {
                fragOffsets[f] = fragBase;
                fragmentOnsets[f] = fragBase;
                // Levels fall by 0.10 per fragment. With at most four fragments the base stays at
                // 0.2 or above, so Add never drops a chunk for zero amplitude.
                fragLevels[f] = (0.5f - 0.10f * f) * (0.8f + rng.Next() * 0.4f);
                fragThrows[f] = 0.025f + rng.Next() * 0.030f;
                fragRings[f] = 0.070f + rng.Next() * 0.060f;
                float dustTau = 0.008f + rng.Next() * 0.008f;
                float landLow = 220f + rng.Next() * 120f;
                float landHigh = 650f + rng.Next() * 350f;
                // A chunk lasts six of its release time constants, by which point its exponential
                // is down to about 0.25%.
                grains.Add(Chunk, fragBase + fragThrows[f] * 0.4f, 6f * dustTau,
                    0.05f * fragLevels[f], Pole(landLow), Pole(landHigh), tau: dustTau);
                // Each gap is at least 5% longer than the one before, so onsets ascend. The latest
                // onset is at most about 0.88 s, and its chunk ends by about 1.0 s, before the
                // final fade.
                gap = Math.Max(gap * 1.05f, 0.090f + rng.Next() * 0.120f);
                fragBase += gap;
            }

            // Clacks: a dense cluster of ticks right after the strike, quieter and further apart as
            // they go, none after 260 ms.
            int clackCount = 5 + (int)(rng.Next() * 7f);
            float clackFirst = 0.004f + rng.Next() * 0.006f;
            float clackPeak = 0.045f + rng.Next() * 0.025f;
            float clackOffset = clackFirst;
            // At most 11 clacks and 4 chunks are scheduled, 15 in all. That is well under
            // MaxGrains, so neither cap drops a grain here.
            for (int k = 0; k < clackCount && clackOffset < 0.26f; k++)
            {
                float level = clackPeak * (float)Math.Exp(-clackOffset / 0.070f) * (0.5f + rng.Next() * 0.5f);
                grains.Add(Tick, clackOffset, 0.0012f + rng.Next() * 0.0028f, level,
                    Pole(600f + rng.Next() * 300f), Pole(1600f + rng.Next() * 800f));
                // The spacing grows by 35% of the base step with each tick.
                clackOffset += (0.007f + rng.Next() * 0.020f) * (1f + 0.35f * k);
            }

            var g = grains.G;
            int n = grains.Count;

            // Render order: stable on equal onsets.
            Array.Sort(g, 0, n, GrainOrder.Instance);
            scheduled = n;
            rendered = 0;

            // fired makes rendered count each grain once, on the first sample it sounds.
            var fired = new bool[n];
            var smLo = new float[n];
            var smHi = new float[n];
            var active = new int[MaxGrains];
            int activeCount = 0;

            // One noise stream per layer, each seeded off the clip seed.
            var rBody = new Rng((uint)seed ^ 0x9E3779B9u);
            var rBand = new Rng((uint)seed ^ 0x7F4A7C15u);
            var rRoar = new Rng((uint)seed ^ 0x2545F491u);
            var rTwinkle = new Rng((uint)seed ^ 0x61C88647u);

            var bodyLp = new Lp(bodyHz, 4);
            var roarShape = new Lp(roarHz, 3);
            var hiBand = new Band(whangLow, whangHigh);
            var rubbleBand = new Band(150f, rubbleHz);
            var twinkleLp = new Lp(twinkleLow, 2);

            // Each gain must use the same corners and stage counts as the filter it scales.
            float gLo = NoiseGain(bodyHz, 4, 0f);
            float gRo = NoiseGain(roarHz, 3, 0f);
            float gHi = NoiseGain(whangHigh, 2, whangLow);
            float gRb = NoiseGain(rubbleHz, 2, 150f);
            float gTw = NoiseGain(twinkleLow, 2, 0f);

            float prevOut = 0f, prevIn = 0f;
            int cursor = 0;
            float peak = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)Rate;

                // Thud: a sine with a 1.5 ms rise and an exponential decay, cut after 120 ms.
                float thud = 0f;
                float td = t - thudOnset;
                if (td > 0f && td < 0.12f)
                {
                    float w = td < 0.0015f ? Clamp01(td / 0.0015f) : 1f;
                    thud = thudGain * (float)Math.Sin(2f * (float)Math.PI * thudHz * td) * Exp(-td / thudDecay) * w;
                }
                float body = Clamp01(t / bodyRise) * Exp(-t / bodyTau);
                float colour = bodyLp.Step(rBody.Bip()) * gLo * bodyGain * body;
                // Before 40 ms the clamp is zero, which also cancels the exponential that exceeds
                // 1 there. The base ramp completes at 120 ms.
                float roarEnv = Clamp01((t - 0.04f) / 0.08f) * Exp(-(t - 0.04f) / roarTau) * 0.35f;
                for (int k = 0; k < fragments; k++)
                {
                    float local = t - fragOffsets[k];
                    if (local > 0f)
                    {
                        // The raised cosine climbs from 0 to 1 over the throw and the exponential
                        // starts at 1, so each swell is continuous where the two meet.
                        roarEnv += fragLevels[k] * Exp(-(t - 0.04f) / roarTau)
                            * (local < fragThrows[k]
                                ? 0.5f - 0.5f * (float)Math.Cos((float)Math.PI * local / fragThrows[k])
                                : Exp(-(local - fragThrows[k]) / fragRings[k]));
                    }
                }
                // This fades the roar linearly from 0.75 s to zero at 1 s. It also fades the
                // rubble band, which reuses roarEnv.
                roarEnv *= Clamp01((1f - t) / 0.25f);
                float roar = roarShape.Step(rRoar.Bip()) * gRo * roarGain * roarEnv;
                float tailSum = thud + colour + roar;

                // Drive: fixed stage so the clip is the same across every render.
                float shaped = Tanh(driveK * tailSum) / driveK;

                // Whang: bright at the front, decaying after; the rubble band follows the roar.
                float rattle = hiBand.Step(rBand.Bip()) * gHi * whangGain * Clamp01(t / 0.002f) * Exp(-t / whangTau)
                    + rubbleBand.Step(rBand.Bip()) * gRb * 0.28f * roarEnv;

                // Twinkle: only in the first 40 ms.
                float twinkle = 0f;
                // twinkleTau is at most 5 ms, so by 40 ms the envelope is under e^-8. The filter
                // and its stream stop advancing once the twinkle is cut.
                if (t < 0.04f)
                {
                    twinkle = twinkleLp.Step(rTwinkle.Bip()) * gTw * twinkleGain * Clamp01(t / 0.0004f) * Exp(-t / twinkleTau);
                }

                // Mix the grains. An active grain is one at or before t that has not run its own
                // length; an expired grain is dropped from the list.
                for (; cursor < n && g[cursor].At <= t; cursor++)
                {
                    if (activeCount < active.Length)
                    {
                        active[activeCount++] = cursor;
                    }
                }
                float grainSum = 0f;
                // Walking backwards lets an expired grain be replaced by the last entry, which has
                // already been visited on this sample.
                for (int a = activeCount - 1; a >= 0; a--)
                {
                    int gi = active[a];
                    float local = t - g[gi].At;
                    float len = g[gi].Len;
                    if (local >= len)
                    {
                        active[a] = active[--activeCount];
                        continue;
                    }

                    if (!fired[gi])
                    {
                        fired[gi] = true;
                        rendered++;
                    }
                    // Grain noise continues the parameter stream rng with one draw per active
                    // grain per sample, in list order. Adding or moving any rng.Next call above,
                    // or changing the grain order, therefore also changes the grain noise.
                    float shard = rng.Bip();
                    smLo[gi] += g[gi].Lo * (shard - smLo[gi]);
                    smHi[gi] += g[gi].Hi * (shard - smHi[gi]);
                    // The difference of two one-pole lowpasses passes the band between the Lo and
                    // Hi corners.
                    float grainHp = smHi[gi] - smLo[gi];
                    float grainAdsr;
                    if (g[gi].Kind == Chunk)
                    {
                        // A chunk: a 2 ms rise, its own exponential release, and a 4 ms fade before
                        // its end.
                        grainAdsr = Clamp01(local / 0.002f)
                            * Exp(-local / g[gi].Tau)
                            * Clamp01((len - local) / 0.004f);
                    }
                    else
                    {
                        // A tick: a linear rise over the first 15% of its length, then a quadratic
                        // fall that meets it at the peak.
                        float phase = local / len;
                        // 1.384083 is 1 / 0.85², so the fall equals 1 at phase 0.15 and reaches 0
                        // at the grain's end.
                        grainAdsr = phase < 0.15f ? phase / 0.15f : (1f - phase) * (1f - phase) * 1.384083f;
                    }
                    grainSum += grainHp * grainAdsr * g[gi].Amp * 3.2f;
                }

                float soft = SoftClip(shaped + rattle + twinkle + grainSum);
                // This is a DC blocker, y = x - previous x + 0.9972 * previous y. It acts as a
                // high pass near 20 Hz: (1 - 0.9972) * 44100 / 2pi is about 19.7.
                float dcOut = soft - prevIn + 0.9972f * prevOut;
                prevIn = soft;
                prevOut = dcOut;
                // The factor is 1 up to 1.01 s and falls linearly to near zero at 1.05 s.
                float rend = dcOut * Clamp01((Seconds - t) / 0.040f);   // 40 ms fade to dead zero

                samples[i] = rend;
                float mag = rend < 0f ? -rend : rend;
                if (mag > peak) peak = mag;
            }

            // The head's RMS over its first 150 ms.
            double head = 0;
            // 6615 is fixed to 44.1 kHz and does not follow Rate.
            int headEnd = Math.Min(total, 6615);   // 150 ms at 44.1 kHz
            for (int i = 0; i < headEnd; i++)
            {
                head += samples[i] * samples[i];
            }

            // The 1e-20 terms avoid a division by zero on a silent render. Both gains are capped
            // at 1, so the clip is only ever turned down.
            float peakGain = Math.Min(1f, PeakLimit / (peak + 1e-20f));
            float rmsGain = Math.Min(1f, BodyRms / (float)Math.Sqrt(head / headEnd + 1e-20));

            for (int i = 0; i < total; i++)
            {
                // Applying the smaller gain keeps the clip under both the peak limit and the RMS
                // ceiling.
                samples[i] *= Math.Min(peakGain, rmsGain);
            }

            // This pins both ends to exact zero after scaling. At the last sample the fade factor
            // is small but not zero.
            samples[0] = samples[total - 1] = 0f;
            return samples;
        }

        /// <summary>
        /// Scale that brings uniform white noise in [-1, 1) to unit RMS through the given lowpass
        /// cascade (optionally after a one-pole high pass at lo), from the energy of its impulse
        /// response over half a second.
        /// </summary>
        private static float NoiseGain(float hi, int stages, float lo)
        {
            var shape = new Lp(hi, stages);
            // When lo is zero or below there is no high pass, and this 1 Hz filter is never
            // stepped.
            var low = new Lp(lo > 0f ? lo : 1f, 1);
            double sum = 0.0;
            const int settle = Rate / 2;
            for (int i = 0; i < settle; i++)
            {
                float impulse = i == 0 ? 1f : 0f;
                float band = shape.Step(lo > 0f ? impulse - low.Step(impulse) : impulse);
                sum += band * band;
            }

            // Uniform noise in [-1, 1) has an RMS of 1/sqrt(3). 1.7320508 is sqrt(3), so the
            // result scales the filtered noise to unit RMS.
            return (float)(1.7320508 / Math.Sqrt(sum + 1e-30));
        }

        /// <summary>
        /// Integer avalanche (the MurmurHash3 32-bit finalizer).
        /// </summary>
        private static uint Mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x85ebca6bu;
            h ^= h >> 13;
            h *= 0xc2b2ae35u;
            h ^= h >> 16;
            return h;
        }

        private static float Exp(float x)
        {
            return (float)Math.Exp(x);
        }

        private static float Tanh(float x)
        {
            return (float)Math.Tanh(x);
        }

        /// <summary>
        /// Coefficient of a one-pole lowpass with its corner at the given frequency.
        /// </summary>
        private static float Pole(float hz)
        {
            // For example, 100 Hz gives about 0.0141.
            return 1f - Exp(-2f * (float)Math.PI * hz / Rate);
        }

        /// <summary>
        /// Symmetric saturation: identity up to 0.5, then a soft knee approaching 1.
        /// </summary>
        private static float SoftClip(float x)
        {
            float a = Math.Abs(x);
            if (a <= 0.5f)
            {
                return x;
            }

            // The curve is continuous with unit slope at 0.5 and tends to 1. For example, 1 maps
            // to 0.75 and 2 maps to 0.875.
            float soft = 0.5f + (a - 0.5f) / (1f + 2f * (a - 0.5f));
            return x < 0f ? -soft : soft;
        }

        private static float Clamp01(float x)
        {
            return x < 0f ? 0f : (x > 1f ? 1f : x);
        }

        private struct Rng
        {
            private uint s;

            public Rng(uint seed)
            {
                // OR-ing in 1 keeps the state nonzero, because xorshift stays at zero forever once
                // its state is zero.
                s = Mix(seed) | 1u;
            }

            /// <summary>
            /// Next sample in [0, 1), a multiple of 2^-24.
            /// </summary>
            public float Next()
            {
                s ^= s << 13;
                s ^= s >> 17;
                s ^= s << 5;
                // 24 bits fit a float mantissa exactly, so the result never rounds up to 1.
                return (s & 0x00ffffffu) * (1f / 0x01000000u);
            }

            /// <summary>
            /// Next sample in [-1, 1).
            /// </summary>
            public float Bip() => Next() * 2f - 1f;
        }

        /// <summary>
        /// Cascade of up to four one-pole lowpass stages sharing one corner frequency.
        /// </summary>
        private struct Lp
        {
            private float a;
            private float s1, s2, s3, s4;
            private int stages;

            public Lp(float hz, int stages)
            {
                a = Pole(hz);
                s1 = s2 = s3 = s4 = 0f;
                this.stages = stages;
            }

            public float Step(float x)
            {
                s1 += a * (x - s1);
                // A stage count below 2 acts as one stage, and one above 4 acts as four.
                if (stages < 2) return s1;
                s2 += a * (s1 - s2);
                if (stages < 3) return s2;
                s3 += a * (s2 - s3);
                if (stages < 4) return s3;
                s4 += a * (s3 - s4);
                return s4;
            }
        }

        /// <summary>
        /// Band pass: a one-pole high pass at lo into a two-stage lowpass at hi.
        /// </summary>
        private struct Band
        {
            private Lp hp;
            private Lp lp;

            public Band(float lo, float hi)
            {
                hp = new Lp(lo, 1);
                lp = new Lp(hi, 2);
            }

            public float Step(float x) => lp.Step(x - hp.Step(x));
        }

        /// <summary>
        /// One scheduled grain: a burst of band-filtered noise under its own envelope.
        /// </summary>
        private struct Grain
        {
            public float At;
            public float Len;
            public float Amp;
            public float Lo;       // one-pole lowpass coefficient
            public float Hi;       // one-pole lowpass coefficient
            public float Tau;      // a chunk's release time constant in seconds
            public byte Kind;      // Tick or Chunk
            public int Id;         // scheduling order, breaks ties in the sort
        }

        /// <summary>
        /// Bounded grain list; grains past its capacity are dropped.
        /// </summary>
        private sealed class Schedule
        {
            public readonly Grain[] G = new Grain[MaxGrains];
            public int Count;

            public void Add(byte kind, float at, float len, float amp, float lo, float hi, float tau = 0f)
            {
                // Add returns silently when the list is full or the length or amplitude is not
                // positive. Id records insertion order.
                if (Count >= G.Length || len <= 0f || amp <= 0f) return;
                G[Count] = new Grain { Kind = kind, At = at, Len = len, Amp = amp, Lo = lo, Hi = hi, Tau = tau, Id = Count };
                Count++;
            }
        }

        private sealed class GrainOrder : IComparer<Grain>
        {
            public static readonly GrainOrder Instance = new GrainOrder();

            public int Compare(Grain x, Grain y)
            {
                if (x.At == y.At) return x.Id.CompareTo(y.Id);
                return x.At.CompareTo(y.At);
            }
        }
    }
}
