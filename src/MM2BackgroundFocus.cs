/*
 * Blurs the texture of one background plate on the GPU at a strength chosen on the command line,
 * swapping the plate's shared material for a copy that samples the blurred render texture and
 * swapping back to the baseline material on Off, failure, disable or destroy. Initialize records
 * the renderer, source texture and baseline material, parses the flag with TryParse and passes the
 * result to SetStrength. SetStrength asks the static Plan for a working resolution, halving count,
 * pass count and kernel, downsamples the source by blits, runs horizontal and vertical kernel
 * passes and installs the result; its failures, and failures in Initialize's setup, go through
 * FailClear and RestoreBaseline. Two static counters track live render targets and focused
 * materials across all instances. MM2BackgroundFocusChecks exercises the parser, kernel builder
 * and planner without building any render targets, and a second command-line flag can trigger it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Result of Plan and the record of the active blur that Describe reads back. An Off plan
    /// leaves every size, count and weight at zero apart from the source size; weights and offsets
    /// always have MaxPairs slots so BuildKernel accepts them.
    /// </summary>
    [Serializable]
    public sealed class MM2FocusPlan
    {
        /// <summary>
        /// True for Gentle and Soft, which use the fixed two-pair kernel instead of BuildKernel and
        /// never halve the source.
        /// </summary>
        public bool legacy;
        public float referenceSigma;
        public float legacyStep;
        /// <summary>
        /// Blur width in working-resolution texels; perPassSigma is this divided by the square root
        /// of passes, except in legacy plans where both are equal.
        /// </summary>
        public float sigmaTexels;
        public float perPassSigma;
        public int sourceWidth;
        public int sourceHeight;
        public int width;
        public int height;
        /// <summary>
        /// Number of 2x integer downsamples of the source before the final blit to width x height;
        /// legacy plans keep it at 0.
        /// </summary>
        public int halvings;
        public int passes;
        /// <summary>
        /// Count of leading nonzero entries in weights; center is the weight of the middle tap.
        /// </summary>
        public int pairs;
        public float center;
        public string strength = MM2BackgroundStrength.Off.ToString();
        public float[] weights = new float[MM2BackgroundFocus.MaxPairs];
        public float[] offsets = new float[MM2BackgroundFocus.MaxPairs];
    }

    /// <summary>
    /// One owned blur state for the single background plate. Off restores the
    /// shared baseline material; Gentle and Soft use the legacy fixed-stride
    /// kernel, Medium and Strong a power-of-two prefilter followed by
    /// separable Gaussian passes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2BackgroundFocus : MonoBehaviour
    {
        /// <summary>
        /// Read by TryParse either followed by a separate value argument or joined to it with '='.
        /// </summary>
        public const string Flag = "--mm2-background-focus";
        public const MM2BackgroundStrength NormalDefault = MM2BackgroundStrength.Off;
        public const int MaxPairs = 8;
        /// <summary>
        /// Cap on the longer working side, applied even when the reference width would allow more.
        /// </summary>
        public const int MaxSide = 2048;
        /// <summary>
        /// Preset sigmas are expressed for an image 1920 texels wide and scaled to the working
        /// width.
        /// </summary>
        public const float ReferenceWidth = 1920f;
        public const float WorkingSigma = 3f;
        /// <summary>
        /// Plan adds passes until the per-pass sigma fits under this, which keeps BuildKernel at
        /// ceil(3 x 3.5) = 11 taps or fewer, within the 16 taps that MaxPairs pairs can hold.
        /// </summary>
        public const float MaxPassSigma = 3.5f;

        /// <summary>
        /// Sigma of the legacy kernel in units of its stride, about 1.637; ReferenceSigma uses it
        /// for Gentle and Soft and Plan multiplies it by the working stride.
        /// </summary>
        public static readonly float LegacySigmaPerStride = Mathf.Sqrt(2.679418f);
        /// <summary>
        /// Fixed legacy kernel: a center tap plus two bilinear pairs with offsets in stride units;
        /// the center plus twice both pair weights sums to 1.
        /// </summary>
        const float LegacyCenter = 0.22702703f;
        const float LegacyNear = 0.31621623f;
        const float LegacyFar = 0.07027027f;
        const float LegacyNearOffset = 1.3846154f;
        const float LegacyFarOffset = 3.2307692f;

        /// <summary>
        /// plate, source and baseline are set once by Initialize, and baseline is owned and
        /// destroyed in OnDestroy. focused and blurred exist only while a non-Off strength is
        /// applied; kernel is created on the first blur and reused.
        /// </summary>
        Renderer plate;
        Texture2D source;
        Material baseline;
        Material focused;
        Material kernel;
        RenderTexture blurred;

        /// <summary>
        /// Process-wide counts of render textures made by MakeTarget and not yet released, and of
        /// focused materials not yet destroyed, shared by all instances and reported by Describe.
        /// </summary>
        public static int LiveTargets { get; private set; }
        public static int LiveFocusedMaterials { get; private set; }
        public MM2BackgroundStrength Strength { get; private set; } = MM2BackgroundStrength.Off;

        /// <summary>
        /// Only checks that Initialize received a plate and baseline; it does not mean setup
        /// succeeded or that a blur is active.
        /// </summary>
        public bool Ready => plate != null && baseline != null;
        public Renderer Plate => plate;
        public Texture2D SourceTexture => source;
        public Material BaselineMaterial => baseline;
        public Material FocusedMaterial => focused;
        public RenderTexture FocusedTexture => blurred;
        public string Origin { get; private set; } = "uninitialized";
        public string Failure { get; private set; } = "";
        public MM2FocusPlan Active { get; private set; } = new MM2FocusPlan();

        /// <summary>
        /// Preset blur in reference-width texels: Gentle and Soft come from 1.5 and 3 legacy
        /// strides (about 2.46 and 4.91), while Medium and Strong are fixed; unknown enum values
        /// throw.
        /// </summary>
        public static float ReferenceSigma(MM2BackgroundStrength strength)
            => strength == MM2BackgroundStrength.Off ? 0f
             : strength == MM2BackgroundStrength.Gentle ? 1.5f * LegacySigmaPerStride
             : strength == MM2BackgroundStrength.Soft ? 3f * LegacySigmaPerStride
             : strength == MM2BackgroundStrength.Medium ? 8f
             : strength == MM2BackgroundStrength.Strong ? 14f
             : throw new ArgumentOutOfRangeException(nameof(strength));

        /// <summary>
        /// Same values as LegacyStep for the five known presets, but throws on any other value
        /// where LegacyStep returns 0.
        /// </summary>
        public static float Step(MM2BackgroundStrength strength)
            => strength == MM2BackgroundStrength.Off ? 0f
             : strength == MM2BackgroundStrength.Gentle ? 1.5f
             : strength == MM2BackgroundStrength.Soft ? 3f
             : strength == MM2BackgroundStrength.Medium || strength == MM2BackgroundStrength.Strong ? 0f
             : throw new ArgumentOutOfRangeException(nameof(strength));

        /// <summary>
        /// Stride of the legacy kernel in reference texels; a result of 0 marks a preset that does
        /// not use it, and that is how Plan sets legacy.
        /// </summary>
        public static float LegacyStep(MM2BackgroundStrength strength)
            => strength == MM2BackgroundStrength.Soft ? 3f
             : strength == MM2BackgroundStrength.Gentle ? 1.5f
             : 0f;

        /* Grammar is ordinary: off|gentle|soft|medium|strong,
         * also --mm2-background-focus=<enum>. Absent means Off. Malformed or
         * conflicting values are explicit invalidity, not an enabled nearby effect.
         */
        public static bool TryParse(string[] args, out MM2BackgroundStrength value,
                                    out string origin, out string error)
        {
            // These defaults describe the no-flag case and are overwritten only if the flag is
            // found.
            value = MM2BackgroundStrength.Off;
            origin = "normal-default";
            error = "";
            int index = -1;
            int arg = 0;
            // A null array counts as empty and null entries as empty strings. A second match stops
            // the scan with an error, so a repeated flag fails even when both values are valid and
            // equal.
            while (arg < (args == null ? 0 : args.Length))
            {
                string item = args[arg] ?? "";
                if (item == Flag || item.StartsWith(Flag + "=",
                    StringComparison.Ordinal))
                {
                    if (index >= 0)
                    {
                        error = "Background focus flag given more than once";
                        break;
                    }
                    index = arg;
                }
                arg++;
            }
            if (error.Length == 0 && index >= 0)
            {
                // Being longer than Flag means the '=' form, so the value starts after '='; a bare
                // trailing '=' gives an empty value and fails. Otherwise the next argument is the
                // value whatever it holds, so a following flag is reported as the invalid value,
                // and a flag at the end gives an empty value.
                string text = args[index].Length > Flag.Length
                    ? args[index].Substring(Flag.Length + 1)
                    : index + 1 < args.Length ? args[index + 1] : "";
                origin = "flag";
                // Matching ignores case, so 'SOFT' parses as Soft.
                switch (text.ToLowerInvariant())
                {
                    case "off":
                        value = MM2BackgroundStrength.Off;
                        break;
                    case "gentle":
                        value = MM2BackgroundStrength.Gentle;
                        break;
                    case "soft":
                        value = MM2BackgroundStrength.Soft;
                        break;
                    case "medium":
                        value = MM2BackgroundStrength.Medium;
                        break;
                    case "strong":
                        value = MM2BackgroundStrength.Strong;
                        break;
                    default:
                        error = "Background focus requires off, gentle, soft, medium or strong; got '" + text + "'";
                        break;
                }
            }
            // Any error forces Off with origin invalid-flag, so callers never receive a partly
            // parsed value.
            if (error.Length > 0)
            {
                value = MM2BackgroundStrength.Off;
                origin = "invalid-flag";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Normalized Gaussian as center + linearly-interpolated pairs.
        /// Returns the center weight.
        /// </summary>
        public static float BuildKernel(float sigma, float[] weights, float[] offsets)
        {
            // Writing the test as !(sigma > 0) also rejects NaN.
            if (!(sigma > 0f) || weights.Length != MaxPairs || offsets.Length != MaxPairs)
            {
                throw new ArgumentException("Kernel needs positive sigma and " + MaxPairs + " pair slots");
            }
            // Taps reach out to 3 sigma, capped at 16 so they fit into 8 pairs of two taps each.
            int taps = Mathf.Min(16, Mathf.CeilToInt(3 * sigma));
            // total starts at 1 for the center tap, and each side tap counts twice for its mirror.
            float total = 1f;
            for (int tap = 1; tap <= taps; tap++)
            {
                total += 2 * Mathf.Exp(-(tap * tap) / (2 * sigma * sigma));
            }
            Array.Clear(weights, 0, MaxPairs);
            Array.Clear(offsets, 0, MaxPairs);
            // Pair p merges taps 2p+1 and 2p+2 into one sample placed at their weight-averaged
            // position, so a bilinear read between the two texels returns both weights in one
            // fetch. For sigma 1: 3 taps, total about 2.506, center 0.399, pair 0 weight 0.296 at
            // offset 1.18, pair 1 weight 0.0044 at exactly 3 because tap 4 lies past the cut, then
            // pair 2 breaks.
            for (int pair = 0; pair < MaxPairs; pair++)
            {
                int nearer = 2 * pair + 1;
                int farther = nearer + 1;
                float near = nearer <= taps
                    ? Mathf.Exp(-(nearer * nearer) / (2 * sigma * sigma)) : 0f;
                float far = farther <= taps
                    ? Mathf.Exp(-(farther * farther) / (2 * sigma * sigma)) : 0f;
                // Both taps lie past the cut, so every later pair would be empty too; those slots
                // stay cleared to 0, which Plan relies on to count pairs.
                if (near + far <= 0f)
                {
                    break;
                }
                weights[pair] = (near + far) / total;
                offsets[pair] = (nearer * near + farther * far) / (near + far);
            }
            return 1f / total;
        }

        /// <summary>
        /// Gentle and Soft keep the fixed legacy stride. Higher presets halve
        /// the source by powers of two, then split the working sigma into equal
        /// passes of at most MaxPassSigma each.
        /// </summary>
        public static MM2FocusPlan Plan(MM2BackgroundStrength strength,
                                        int sourceWidth, int sourceHeight)
        {
            if (sourceWidth < 1 || sourceHeight < 1)
            {
                throw new ArgumentException("Background source has no pixels");
            }
            var plan = new MM2FocusPlan
            {
                strength = strength.ToString(),
                referenceSigma = ReferenceSigma(strength),
                legacyStep = LegacyStep(strength),
                sourceWidth = sourceWidth, sourceHeight = sourceHeight
            };
            // Off stops with zero width and passes, so SetStrength allocates nothing for it.
            if (strength == MM2BackgroundStrength.Off)
            {
                return plan;
            }
            int sourceLongest = Mathf.Max(sourceWidth, sourceHeight);
            plan.legacy = plan.legacyStep > 0f;
            /* Never upscale; the longest working side is capped at 2048. */
            float referenceTexels = plan.legacy
                ? ReferenceWidth / plan.legacyStep : 5760f / plan.referenceSigma;
            // referenceTexels is the target working width: 1280 for Gentle and 640 for Soft (one
            // stride becomes one texel), 720 for Medium and about 411 for Strong (5760 / sigma
            // puts the blur at 3 working texels). Scale follows the width alone, limited by 1 and
            // by MaxSide over the longer side. For 3840x2160 Medium, min(1, 0.1875, 0.533) gives
            // 720x405.
            float scale = Mathf.Min(1f, Mathf.Min(referenceTexels / sourceWidth, (float)MaxSide / sourceLongest));
            // Rounding can reach 0 on very thin sources (1x16384 scales its width to 0.125), so
            // each side is kept at 1 or more.
            plan.width = Mathf.Max(1, Mathf.RoundToInt(sourceWidth * scale));
            plan.height = Mathf.Max(1, Mathf.RoundToInt(sourceHeight * scale));
            if (plan.legacy)
            {
                // Stride in working texels: 1 whenever the reference width set the scale (Gentle
                // at 3840 gives 1.5 x 1280 / 1920), smaller when the source was narrower or
                // capped.
                float workingStride = plan.legacyStep * plan.width / ReferenceWidth;
                plan.passes = 1;
                plan.pairs = 2;
                plan.center = LegacyCenter;
                plan.weights[0] = LegacyNear;
                plan.weights[1] = LegacyFar;
                plan.offsets[0] = LegacyNearOffset * workingStride;
                plan.offsets[1] = LegacyFarOffset * workingStride;
                plan.sigmaTexels = plan.perPassSigma = LegacySigmaPerStride * workingStride;
                return plan;
            }
            // Halves both sides together while both halves still cover the working size, so the
            // final blit to width x height shrinks by less than 2x on at least one axis. For
            // 3840x2160 Medium: 1920x1080, 960x540, then 480 < 720 stops at 2 halvings.
            int halvedWidth = sourceWidth;
            int halvedHeight = sourceHeight;
            while (halvedWidth / 2 >= plan.width && halvedHeight / 2 >= plan.height)
            {
                halvedWidth /= 2;
                halvedHeight /= 2;
                plan.halvings++;
            }
            // Equals 3 when the reference width set the scale, and less when the source was
            // smaller or MaxSide capped it.
            plan.sigmaTexels = plan.referenceSigma * plan.width / ReferenceWidth;
            // Stacked Gaussian passes add their variances, so passes = ceil(sigma^2 / 3.5^2) and
            // each pass gets sigma / sqrt(passes); a sigma of 3 fits in one pass because 9 / 12.25
            // rounds up to 1.
            plan.passes = Mathf.Max(1, Mathf.CeilToInt(plan.sigmaTexels * plan.sigmaTexels / (MaxPassSigma * MaxPassSigma)));
            plan.perPassSigma = plan.sigmaTexels / Mathf.Sqrt(plan.passes);
            plan.center = BuildKernel(plan.perPassSigma, plan.weights, plan.offsets);
            // BuildKernel fills slots contiguously from 0, so counting leading nonzero weights
            // gives the pair count.
            while (plan.pairs < MaxPairs && plan.weights[plan.pairs] > 0f)
            {
                plan.pairs++;
            }
            return plan;
        }

        /// <summary>
        /// One-line diagnostic of the active plan and counters; only a FAILURE marker is appended,
        /// while the failure text stays in Failure.
        /// </summary>
        public string Describe()
        {
            MM2FocusPlan plan = Active;
            return "strength=" + Strength + " origin=" + Origin + " plate="
                + (plate ? plate.name : "none")
                + " source=" + plan.sourceWidth + "x" + plan.sourceHeight
                + " working=" + plan.width + "x" + plan.height
                + " legacy=" + plan.legacy
                + " referenceSigma=" + plan.referenceSigma.ToString("0.###")
                + " sigmaTexels=" + plan.sigmaTexels.ToString("0.###")
                + " halvings=" + plan.halvings
                + " passes=" + plan.passes
                + " pairs=" + plan.pairs
                + " liveTargets=" + LiveTargets
                + " liveFocusedMaterials=" + LiveFocusedMaterials
                + (Failure.Length > 0 ? " FAILURE" : "");
        }

        public void Initialize(Renderer renderer, Texture2D texture, Material ownedBaseline)
        {
            // A repeated call throws outside the try, so it is neither logged nor turned into a
            // baseline restore.
            if (Ready)
            {
                throw new InvalidOperationException("Background focus already initialized");
            }
            // Fields are assigned before validation so FailClear and RestoreBaseline can act on
            // whatever was supplied.
            plate = renderer;
            source = texture;
            baseline = ownedBaseline;
            Strength = MM2BackgroundStrength.Off;
            try
            {
                // The plate must currently show the baseline, because RestoreBaseline and
                // OnDestroy put that material back and OnDestroy destroys it.
                if (!plate || !source || !baseline || plate.sharedMaterial != baseline)
                {
                    throw new InvalidOperationException("Background focus requires the original plate material");
                }
                string[] args = Environment.GetCommandLineArgs();
                // A separate flag writes the self-check results to the log before parsing.
                if (Array.IndexOf(args, "--mm2-background-checks") >= 0)
                {
                    MM2BackgroundFocusChecks.LogAll();
                }
                MM2BackgroundStrength value;
                string origin, error;
                bool valid = TryParse(args, out value, out origin, out error);
                // Origin is recorded even for an invalid flag, so Describe shows invalid-flag.
                Origin = origin;
                if (!valid)
                {
                    throw new ArgumentException(error);
                }
                // SetStrength handles its own failures by falling back to Off, so its result is
                // not checked here.
                SetStrength(value);
            }
            catch (Exception error)
            {
                FailClear(error);
            }
            // Logged on success and failure alike.
            Debug.Log("MM2_BACKGROUND_FOCUS " + Describe(), this);
        }

        /// <summary>
        /// One complete replacement/cleanup path. Off restores the shared
        /// baseline and destroys focused resources; a rejected change keeps it.
        /// </summary>
        public bool SetStrength(MM2BackgroundStrength requested)
        {
            try
            {
                if (!Ready)
                {
                    throw new InvalidOperationException("Background focus not initialized");
                }
                // Plan throws on an unknown enum or an empty source, and the catch then restores
                // the baseline like any other failure.
                MM2FocusPlan plan = Plan(requested, source.width, source.height);
                // The current focused material and texture are discarded before the new ones are
                // built, so a failure later in this method leaves the plate on the baseline rather
                // than on the previous strength.
                RestoreBaseline();
                if (requested == MM2BackgroundStrength.Off)
                {
                    Active = plan;
                    Failure = "";
                    return true;
                }
                // Loaded on every non-Off call; only the kernel material built from it is kept.
                Shader shader = Resources.Load<Shader>("MM2BackgroundBlur");
                if (!shader || !shader.isSupported)
                {
                    throw new InvalidOperationException("MM2BackgroundBlur shader missing or unsupported; baseline retained");
                }
                if (!kernel)
                {
                    kernel = new Material(shader) { name = "Background-only Gaussian kernel" };
                }
                // Blits change the active render texture, and the finally puts the caller's target
                // back.
                RenderTexture previous = RenderTexture.active;
                RenderTexture horizontal = null;
                RenderTexture output = null;
                // horizontal, output and lastDownsample are the only temporaries, and whichever is
                // still non-null when the try exits is released by the finally.
                RenderTexture lastDownsample = null;
                try
                {
                    horizontal = MakeTarget(plan.width, plan.height, "Background horizontal");
                    output = MakeTarget(plan.width, plan.height, "Background focused");
                    Texture reduced = source;
                    int reducedWidth = source.width;
                    int reducedHeight = source.height;
                    // Each step blits into a target half the previous size by integer division and
                    // releases the step before it, so at most one downsample is alive at a time;
                    // the source texture itself is never released.
                    for (int half = 0; half < plan.halvings; half++)
                    {
                        reducedWidth /= 2;
                        reducedHeight /= 2;
                        RenderTexture down = MakeTarget(reducedWidth, reducedHeight, "Background downsample");
                        Graphics.Blit(reduced, down);
                        Release(lastDownsample);
                        lastDownsample = down;
                        reduced = down;
                    }
                    // Final resize to the working size; in legacy plans halvings is 0 and this one
                    // blit scales the source directly.
                    Graphics.Blit(reduced, output);
                    Release(lastDownsample);
                    lastDownsample = null;
                    // Kernel values are set once here; only _Direction changes between the two
                    // halves of each pass.
                    kernel.SetFloat("_Center", plan.center);
                    kernel.SetFloatArray("_Weights", plan.weights);
                    kernel.SetFloatArray("_Offsets", plan.offsets);
                    int iteration = 0;
                    // Each pass filters output into horizontal along x, then back into output
                    // along y, so the result always ends in output. _Direction holds one texel
                    // step along the current axis.
                    while (iteration < plan.passes)
                    {
                        kernel.SetVector("_Direction",
                            new Vector4(1f / plan.width, 0f, 0f, 0f));
                        Graphics.Blit(output, horizontal, kernel);
                        kernel.SetVector("_Direction",
                            new Vector4(0f, 1f / plan.height, 0f, 0f));
                        Graphics.Blit(horizontal, output, kernel);
                        iteration++;
                    }
                    // A copy of the baseline, so the shared baseline is never modified; only
                    // _BaseMap is changed on it.
                    focused = new Material(baseline) { name = "Spaceport focused material" };
                    LiveFocusedMaterials++;
                    focused.SetTexture(Shader.PropertyToID("_BaseMap"), output);
                    blurred = output;
                    // Ownership moves to blurred, and clearing output stops the finally from
                    // releasing the texture now on screen.
                    output = null;
                    plate.sharedMaterial = focused;
                    Strength = requested;
                    Active = plan;
                    Failure = "";
                    return true;
                }
                finally
                {
                    RenderTexture.active = previous;
                    Release(lastDownsample);
                    Release(horizontal);
                    Release(output);
                }
            }
            catch (Exception error)
            {
                // Any failure, including one from Plan or MakeTarget, ends with the baseline shown
                // and Strength at Off.
                FailClear(error);
                return false;
            }
        }

        static RenderTexture MakeTarget(int width, int height, string label)
        {
            // ARGB32 with no depth buffer; sides below 1 are raised to 1.
            var target = new RenderTexture(Mathf.Max(1, width), Mathf.Max(1, height),
                0, RenderTextureFormat.ARGB32)
            {
                name = label
            };
            target.filterMode = FilterMode.Bilinear;
            // Clamp stops the blur from reading texels from the opposite edge of the image.
            target.wrapMode = TextureWrapMode.Clamp;
            target.useMipMap = false;
            target.autoGenerateMips = false;
            // A target that fails Create is destroyed and never counted in LiveTargets.
            if (!target.Create())
            {
                UnityEngine.Object.Destroy(target);
                throw new InvalidOperationException("Background blur render texture allocation failed");
            }
            LiveTargets++;
            return target;
        }

        /// <summary>
        /// Null or already destroyed targets are ignored, so LiveTargets drops only for a live
        /// target, matching the increment in MakeTarget.
        /// </summary>
        static void Release(RenderTexture target)
        {
            if (!target)
            {
                return;
            }
            target.Release();
            UnityEngine.Object.Destroy(target);
            LiveTargets--;
        }

        /// <summary>
        /// Failure keeps the full exception text, stack trace included, for Describe and the error
        /// log.
        /// </summary>
        void FailClear(Exception error)
        {
            RestoreBaseline();
            Failure = error.ToString();
            Debug.LogError("MM2_BACKGROUND_FOCUS baseline retained: " + Failure, this);
        }

        /// <summary>
        /// Teardown shared by every path: it puts the baseline back, resets Strength and Active to
        /// an Off plan that keeps only the source size, destroys the focused material and releases
        /// the blurred texture. Calling it again with nothing built only reassigns Off values.
        /// </summary>
        void RestoreBaseline()
        {
            if (plate && baseline)
            {
                plate.sharedMaterial = baseline;
            }
            Strength = MM2BackgroundStrength.Off;
            Active = new MM2FocusPlan
            {
                sourceWidth = source ? source.width : 0,
                sourceHeight = source ? source.height : 0
            };
            // The counter drops only when a focused material actually existed.
            if (focused)
            {
                UnityEngine.Object.Destroy(focused);
                LiveFocusedMaterials--;
            }
            focused = null;
            Release(blurred);
            blurred = null;
        }

        /// <summary>
        /// Disabling drops the blur and its GPU memory; nothing in this class reapplies it on
        /// enable.
        /// </summary>
        void OnDisable() => RestoreBaseline();

        void OnDestroy()
        {
            RestoreBaseline();
            // The baseline is detached from the plate before it is destroyed, so the renderer is
            // not left pointing at a destroyed material.
            if (plate && plate.sharedMaterial == baseline)
            {
                plate.sharedMaterial = null;
            }
            if (baseline)
            {
                UnityEngine.Object.Destroy(baseline);
            }
            // kernel is created lazily in SetStrength and lives until here.
            if (kernel)
            {
                UnityEngine.Object.Destroy(kernel);
            }
            baseline = null;
            kernel = null;
        }
    }

    /// <summary>
    /// Pure checks of flag parsing, kernels and working-resolution plans.
    /// </summary>
    public static class MM2BackgroundFocusChecks
    {
        /// <summary>
        /// Returns one message per failed expectation, and an empty list means every check passed.
        /// </summary>
        public static List<string> Run()
        {
            var fail = new List<string>();
            void Expect(bool ok, string what)
            {
                if (!ok)
                {
                    fail.Add(what);
                }
            }

            // Checks the return value, parsed value and origin, and that an error string appears
            // exactly when parsing fails.
            void Parse(string[] args, bool ok, MM2BackgroundStrength value, string origin)
            {
                MM2BackgroundStrength parsed;
                string parsedOrigin, parsedError;
                bool result = MM2BackgroundFocus.TryParse(args, out parsed, out parsedOrigin, out parsedError);
                Expect(result == ok && parsed == value && parsedOrigin == origin && (ok ? parsedError.Length == 0 : parsedError.Length > 0),
                    "parse [" + string.Join(" ", args ?? new string[0]) + "] -> " + result + "/" + parsed + "/" + parsedOrigin);
            }

            Parse(new string[0], true, MM2BackgroundStrength.Off, "normal-default");
            Parse(null, true, MM2BackgroundStrength.Off, "normal-default");
            Parse(new[] { "Moonmail2" }, true, MM2BackgroundStrength.Off, "normal-default");
            Parse(new[] { "x", MM2BackgroundFocus.Flag, "gentle" }, true, MM2BackgroundStrength.Gentle, "flag");
            Parse(new[] { "x", MM2BackgroundFocus.Flag, "SOFT" }, true, MM2BackgroundStrength.Soft, "flag");
            Parse(new[] { "x", MM2BackgroundFocus.Flag, "medium" }, true, MM2BackgroundStrength.Medium, "flag");
            Parse(new[] { "x", MM2BackgroundFocus.Flag + "=strong" }, true, MM2BackgroundStrength.Strong, "flag");
            Parse(new[] { "x", MM2BackgroundFocus.Flag, "off" }, true, MM2BackgroundStrength.Off, "flag");
            // A flag with no value, an unknown word, a value that is itself a flag and a repeated
            // flag must all fail and fall back to Off.
            Parse(new[] { "x", MM2BackgroundFocus.Flag }, false, MM2BackgroundStrength.Off, "invalid-flag");
            Parse(new[] { "x", MM2BackgroundFocus.Flag, "max" }, false, MM2BackgroundStrength.Off, "invalid-flag");
            Parse(new[] { "x", MM2BackgroundFocus.Flag, "--mm2-background-proof" }, false, MM2BackgroundStrength.Off, "invalid-flag");
            Parse(new[] { "x", MM2BackgroundFocus.Flag, "soft", MM2BackgroundFocus.Flag, "strong" }, false, MM2BackgroundStrength.Off, "invalid-flag");

            Expect(MM2BackgroundFocus.NormalDefault == MM2BackgroundStrength.Off, "normal no-flag default must be Off (no added blur)");
            MM2FocusPlan normal = MM2BackgroundFocus.Plan(
                MM2BackgroundFocus.NormalDefault, 3840, 2160);
            // Off must leave width and passes at 0.
            Expect(normal.width == 0 && normal.passes == 0 && normal.referenceSigma == 0f,
                "normal default allocates/blurs nothing");

            float presetGentle = MM2BackgroundFocus.ReferenceSigma(MM2BackgroundStrength.Gentle);
            float presetSoft = MM2BackgroundFocus.ReferenceSigma(MM2BackgroundStrength.Soft);
            float presetMedium = MM2BackgroundFocus.ReferenceSigma(MM2BackgroundStrength.Medium);
            float presetStrong = MM2BackgroundFocus.ReferenceSigma(MM2BackgroundStrength.Strong);
            Expect(MM2BackgroundFocus.ReferenceSigma(MM2BackgroundStrength.Off) == 0f, "off sigma");
            Expect(0f < presetGentle && presetGentle < presetSoft && presetSoft < presetMedium && presetMedium < presetStrong, "preset ordering");
            Expect(presetMedium >= 3f * presetGentle, "medium must be at least 3x legacy gentle");
            // Pins the legacy sigma per stride near 1.637.
            Expect(Mathf.Abs(MM2BackgroundFocus.LegacySigmaPerStride - 1.637f) < 0.01f, "legacy sigma/stride");
            try
            {
                MM2BackgroundFocus.ReferenceSigma((MM2BackgroundStrength)99);
                fail.Add("unknown enum accepted");
            }
            catch (ArgumentOutOfRangeException)
            {
            }

            // Step and LegacyStep must agree on Off and the legacy presets; Medium and Strong are
            // checked separately below.
            foreach (MM2BackgroundStrength value in new[] {
                MM2BackgroundStrength.Off, MM2BackgroundStrength.Gentle,
                MM2BackgroundStrength.Soft, MM2BackgroundStrength.Off })
            {
                float step = MM2BackgroundFocus.Step(value);
                Expect(step == (value == MM2BackgroundStrength.Off ? 0f
                    : value == MM2BackgroundStrength.Gentle ? 1.5f : 3f),
                    "classic Step(" + value + ")=" + step);
                Expect(step == MM2BackgroundFocus.LegacyStep(value), "Step/LegacyStep agree " + value);
            }
            Expect(MM2BackgroundFocus.Step(MM2BackgroundStrength.Medium) == 0f
                && MM2BackgroundFocus.Step(MM2BackgroundStrength.Strong) == 0f, "new presets have no legacy step");
            try
            {
                MM2BackgroundFocus.Step((MM2BackgroundStrength)99);
                fail.Add("Step accepted unknown enum");
            }
            catch (ArgumentOutOfRangeException)
            {
            }

            foreach (float sigma in new float[] { .6f, 1f, 2f, 3f, 3.5f, 5f })
            {
                float[] weights = new float[MM2BackgroundFocus.MaxPairs];
                float[] offsets = new float[MM2BackgroundFocus.MaxPairs];
                // total starts from the returned center weight and then gains both mirrored copies
                // of each pair weight.
                float total = MM2BackgroundFocus.BuildKernel(sigma, weights, offsets);
                // Variance is rebuilt by splitting each pair back into its two taps by the
                // fractional part of its offset, and the resulting sigma must match the request
                // within 5% plus 0.05.
                float variance = 0f;
                float previous = 0f;
                for (int i = 0; i < weights.Length; i++)
                {
                    total += 2f * weights[i];
                    if (weights[i] <= 0f)
                    {
                        continue;
                    }
                    Expect(offsets[i] > previous, "kernel offsets increase sigma=" + sigma);
                    previous = offsets[i];
                    int nearer = 2 * i + 1;
                    float frac = offsets[i] - nearer;
                    variance += 2f * weights[i] * ((1f - frac) * nearer * nearer
                        + frac * (nearer + 1) * (nearer + 1));
                }
                Expect(Mathf.Abs(total - 1f) < .0001f, "kernel normalized sigma=" + sigma + " sum=" + total);
                Expect(Mathf.Abs(Mathf.Sqrt(variance) - sigma) < .05f * sigma + .05f,
                    "kernel sigma=" + sigma + " got " + Mathf.Sqrt(variance));
            }
            try
            {
                MM2BackgroundFocus.BuildKernel(0f, new float[MM2BackgroundFocus.MaxPairs],
                    new float[MM2BackgroundFocus.MaxPairs]);
                fail.Add("zero sigma accepted");
            }
            catch (ArgumentException)
            {
            }

            // Tiny, very large and extreme-aspect sources; every preset is planned for each one.
            var sizes = new[] {
                new Vector2Int(1, 1), new Vector2Int(1, 16384),
                new Vector2Int(4096, 1), new Vector2Int(512, 288),
                new Vector2Int(1920, 1080), new Vector2Int(2560, 1440),
                new Vector2Int(3840, 2160), new Vector2Int(8192, 4608),
                new Vector2Int(4000, 8000)
            };
            foreach (Vector2Int size in sizes)
            {
                foreach (MM2BackgroundStrength value in Enum.GetValues(typeof(MM2BackgroundStrength)))
                {
                    MM2FocusPlan plan = MM2BackgroundFocus.Plan(value, size.x, size.y);
                    string where = value + " " + size.x + "x" + size.y;
                    if (value == MM2BackgroundStrength.Off)
                    {
                        Expect(plan.width == 0 && plan.passes == 0, "off allocates nothing " + where);
                        continue;
                    }
                    Expect(plan.width >= 1 && plan.height >= 1
                        && plan.width <= size.x && plan.height <= size.y,
                        "never upscale " + where);
                    Expect(Mathf.Max(plan.width, plan.height) <= MM2BackgroundFocus.MaxSide,
                        "2048 cap " + where);
                    Expect(plan.passes >= 1 && plan.passes <= 16
                        && plan.pairs >= 0 && plan.pairs <= MM2BackgroundFocus.MaxPairs,
                        "bounded work " + where);
                    Expect(plan.legacy == (value == MM2BackgroundStrength.Gentle
                        || value == MM2BackgroundStrength.Soft), "legacy flag " + where);
                    float total = plan.center;
                    for (int i = 0; i < MM2BackgroundFocus.MaxPairs; i++)
                    {
                        total += 2f * plan.weights[i];
                    }
                    Expect(Mathf.Abs(total - 1f) < .0001f, "plan kernel normalized " + where);
                    Expect(plan.legacy || plan.perPassSigma <= MM2BackgroundFocus.MaxPassSigma + .0001f,
                        "per-pass sigma bound " + where);
                    // sigmaTexels must follow the working width, and this also holds for legacy
                    // plans, whose reference sigma is stride times the legacy sigma per stride.
                    Expect(Mathf.Abs(plan.sigmaTexels
                        - plan.referenceSigma * plan.width
                        / MM2BackgroundFocus.ReferenceWidth)
                        < .001f, "sigma scales with grid " + where);
                    int checkWidth = size.x;
                    int checkHeight = size.y;
                    for (int i = 0; i < plan.halvings; i++)
                    {
                        checkWidth /= 2;
                        checkHeight /= 2;
                    }
                    // Repeats Plan's halving and requires that it stopped at the first size where
                    // another halving would drop below the working size on either axis.
                    Expect(checkWidth >= plan.width && checkHeight >= plan.height
                        && (plan.halvings == 0 || checkWidth / 2 < plan.width
                            || checkHeight / 2 < plan.height),
                        "halving chain " + where);
                }
            }
            MM2FocusPlan medium = MM2BackgroundFocus.Plan(MM2BackgroundStrength.Medium, 3840, 2160);
            MM2FocusPlan strong = MM2BackgroundFocus.Plan(MM2BackgroundStrength.Strong, 3840, 2160);
            MM2FocusPlan gentle = MM2BackgroundFocus.Plan(MM2BackgroundStrength.Gentle, 3840, 2160);
            // Worked 4K results: Medium 720x405 after 2 halvings, Strong 411x231 after 3 (5760 /
            // 14 is about 411.4), both in one pass, and Gentle 1280 wide with a one-texel stride
            // so its near offset stays at the legacy value.
            Expect(medium.width == 720 && medium.height == 405 && medium.halvings == 2
                && medium.passes == 1, "medium 4K plan "
                + medium.width + "x" + medium.height);
            Expect(strong.width == 411 && strong.height == 231 && strong.halvings == 3
                && strong.passes == 1, "strong 4K plan " + strong.width + "x" + strong.height);
            Expect(gentle.width == 1280 && gentle.halvings == 0 && Mathf.Abs(
                gentle.offsets[0] - 1.3846154f) < .0001f, "gentle legacy unchanged");
            return fail;
        }

        /// <summary>
        /// Logs PASS, or every failure message together as one error.
        /// </summary>
        public static void LogAll()
        {
            var fail = Run();
            if (fail.Count == 0)
            {
                Debug.Log("MM2_BACKGROUND_CHECKS PASS");
            }
            else
            {
                Debug.LogError("MM2_BACKGROUND_CHECKS FAIL " + fail.Count + ":\n" + string.Join("\n", fail));
            }
        }

        /// <summary>
        /// LogAll performs its own run, so the checks run twice, and the exception lists the
        /// failures from the first run.
        /// </summary>
        public static void RunOrThrow()
        {
            var fail = Run();
            LogAll();
            if (fail.Count > 0)
            {
                throw new Exception("MM2_BACKGROUND_CHECKS failed: "
                    + string.Join("; ", fail));
            }
        }
    }
}
