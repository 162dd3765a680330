using System;
using System.Globalization;
using UnityEngine;

namespace Moonmail2
{
    // ARENA-SUITE BLACKSITE PALETTE. Any material that exposes the grade
    // parameters is graded, but only in the arena named by ArenaId.
    //
    // The grade saturates RED-DOMINANT pixels. A smooth red-proportion key
    // and a rust-hue test select them. Everything else is pulled toward the
    // neutral hue basis.
    //
    // A/B and fallbacks: "--mm2-blacksite-grade=0" passthrough;
    //   "--mm2-blacksite-strength=X" (0..1, 0 = no grade) le-scaled.
    public static class MM2ArenaSuiteBlacksitePalette
    {
        /// <summary>
        /// Grading is switched on only when an arena id matches this exactly, using ordinal string
        /// equality.
        /// </summary>
        public const string ArenaId = "lunar-brutalist-v2";

        public static readonly int ParamsId = Shader.PropertyToID("_BlacksiteParams");
        public static readonly int NeutralId = Shader.PropertyToID("_BlacksiteNeutral");
        public static readonly int RedKeyId = Shader.PropertyToID("_BlacksiteRedKey");

        // Palette toggle. Default ON.
        public static bool Enabled = true;

        // Single tunables object so the parameters can be swapped together.
        [Serializable]
        public struct Settings
        {
            public float Strength;          // 0 = no grade
            public float RedSaturation;     // red-key chroma multiply
            public float ShadowGamma;       // <1 lifts the dark shadow mass
            public float RedHuePull;        // rust hue pull b -> min(b,g)
            public Vector3 Neutral;         // neutral hue basis
            public Vector4 RedKey;          // key lo-hi, rust chroma lo-hi
        }

        /// <summary>
        /// Enabled must stay declared above Current. Static initializers run in text order, and
        /// Current's initializer writes Enabled through its out argument, so a later `Enabled =
        /// true` would discard the command-line switch.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return new Settings
                {
                    Strength = 0.95f,
                    RedSaturation = 1.1f,
                    ShadowGamma = 1.0f,
                    RedHuePull = 0.6f,
                    Neutral = Vector3.one,
                    RedKey = new Vector4(0.15f, 0.35f, 0.14f, 0.26f)
                };
            }
        }

        // Optional A-B overrides, read once from the command line. Invalid
        // tokens keep the current value.
        //   --mm2-blacksite-grade=0  1       -> Enabled
        //   --mm2-blacksite-strength=X       -> Strength
        //   --mm2-blacksite-red-saturation=X -> RedSaturation
        //   --mm2-blacksite-shadow-gamma=X   -> ShadowGamma
        //   --mm2-blacksite-red-hue-pull=X   -> RedHuePull
        public static Settings Current =
            FromCommandLine(Default, Environment.GetCommandLineArgs(), out Enabled);

        /// <summary>
        /// These are the same weights as Luminance below. With the default Neutral of (1,1,1) they
        /// sum to 1, so the neutral hue stays (1,1,1).
        /// </summary>
        static readonly Vector3 Luma = new Vector3(0.2126f, 0.7152f, 0.0722f);

        public static bool Applies(string arenaId)
        {
            return arenaId == ArenaId;
        }

        public static void Apply(Material material, string arenaId)
        {
            Apply(material, arenaId, Current, Enabled);
        }

        public static void Apply(Material material, string arenaId,
            Settings s, bool enabled)
        {
            // Materials without _BlacksiteParams are left untouched. The other two vectors are
            // assumed to exist whenever this one does.
            if (material == null || !material.HasProperty(ParamsId))
            {
                return;
            }

            // All parameters are written even when off, so switching off only zeroes the x flag
            // that MaterialEnabled reads.
            bool on = enabled && Applies(arenaId);
            material.SetVector(ParamsId,
                new Vector4(on ? 1.0f : 0.0f, s.Strength, s.RedSaturation,
                    s.ShadowGamma));
            // RedHuePull rides in the w slot of the neutral vector.
            material.SetVector(NeutralId,
                new Vector4(s.Neutral.x, s.Neutral.y, s.Neutral.z, s.RedHuePull));
            material.SetVector(RedKeyId, s.RedKey);
        }

        // Grades every supporting material under a root
        // (idempotent: re-applying overwrites the same params).
        public static int ApplyTo(GameObject root, string arenaId)
        {
            if (root == null)
            {
                return 0;
            }

            int affected = 0;
            // Inactive children are included. Shared materials are edited, so every renderer using
            // one sees the change.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Material[] materials = renderers[r].sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    if (material != null && material.HasProperty(ParamsId))
                    {
                        Apply(material, arenaId);
                        // Each material slot is counted, so a material used in two slots counts
                        // twice.
                        affected += 1;
                    }
                }
            }

            return affected;
        }

        public static bool MaterialSupports(Material material)
        {
            return material != null && material.HasProperty(ParamsId);
        }

        public static bool MaterialEnabled(Material material)
        {
            return MaterialSupports(material)
                && material.GetVector(ParamsId).x > 0.0f;
        }

        public static Settings FromCommandLine(Settings s, string[] args,
            out bool enabled)
        {
            // Enabled restarts at true on every call. When a switch repeats, the last valid
            // occurrence wins.
            enabled = true;
            if (args == null)
            {
                return s;
            }

            for (int i = 0; i < args.Length; i += 1)
            {
                string arg = args[i];
                float v;
                if (TryArg(arg, "--mm2-blacksite-grade=", out v))
                {
                    enabled = v > 0.0f;
                }
                else if (TryArg(arg, "--mm2-blacksite-strength=", out v))
                {
                    s.Strength = Mathf.Clamp01(v);
                }
                else if (TryArg(arg, "--mm2-blacksite-red-saturation=", out v))
                {
                    s.RedSaturation = Mathf.Clamp(v, 0.0f, 3.0f);
                }
                else if (TryArg(arg, "--mm2-blacksite-shadow-gamma=", out v))
                {
                    s.ShadowGamma = Mathf.Clamp(v, 0.5f, 2.0f);
                }
                else if (TryArg(arg, "--mm2-blacksite-red-hue-pull=", out v))
                {
                    s.RedHuePull = Mathf.Clamp01(v);
                }
            }

            return s;
        }

        static bool TryArg(string a, string prefix, out float v)
        {
            v = 0.0f;
            // The prefix match is ordinal and parsing is invariant, so '.' is always the decimal
            // separator whatever the system locale. An unparsable value matches no other prefix
            // and is ignored.
            return a != null
                && a.StartsWith(prefix, StringComparison.Ordinal)
                && float.TryParse(a.Substring(prefix.Length), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v);
        }

        static float Smooth(float a, float b, float x)
        {
            // Smoothstep. For example, Smooth(0.15, 0.35, 0.25) gives t = 0.5, which returns 0.5.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3.0f - 2.0f * t);
        }

        static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        // CPU version of the grade. `grade` is the progress (0 = ungraded ..
        // 1 = full): it scales the colour grade toward the ungraded input;
        // the shadow shaping is applied afterwards at full strength.
        public static Color Grade(Color linear, Settings s, float grade = 1.0f)
        {
            // Grade 0 or below returns the input as is, including negative channels, and also
            // skips the shadow shaping.
            if (grade <= 0.0f)
            {
                return linear;
            }

            Vector3 rgb = new Vector3(Mathf.Max(linear.r, 0.0f),
                Mathf.Max(linear.g, 0.0f), Mathf.Max(linear.b, 0.0f));
            float l = Dot(rgb, Luma);
            // Square roots approximate a perceptual encoding, so the keys respond evenly across
            // dark and bright reds.
            Vector3 gam = new Vector3(Mathf.Sqrt(rgb.x), Mathf.Sqrt(rgb.y),
                Mathf.Sqrt(rgb.z));

            // This is red's lead over the larger of green and blue, relative to red, and the 0.001
            // floor keeps black finite. For example, gam (0.8, 0.4, 0.3) gives 0.5, above the
            // default 0.35, so red = 1.
            float red = Smooth(s.RedKey.x, s.RedKey.y,
                (gam.x - Mathf.Max(gam.y, gam.z))
                    / Mathf.Max(gam.x, 0.001f));
            float hi = Mathf.Max(gam.x, Mathf.Max(gam.y, gam.z));
            float lo = Mathf.Min(gam.x, Mathf.Min(gam.y, gam.z));
            float chroma = hi - lo;

            // Chroma is ramped over RedKey z..w, but only where red leads green or green leads
            // red by less than 0.04; the test fades out as green's lead grows to 0.04.
            float rust = Smooth(s.RedKey.z, s.RedKey.w, chroma)
                * Smooth(0.04f, 0.0f, gam.y - gam.x);

            float redKey = Mathf.Max(red, rust);

            // The neutral is normalised to unit luma, so baseC keeps the pixel's luma l.
            Vector3 neutralHue = s.Neutral / Mathf.Max(Dot(s.Neutral, Luma), 0.0001f);
            Vector3 baseC = l * neutralHue;

            Vector3 gray = new Vector3(l, l, l);
            Vector3 sat = gray + (rgb - gray) * s.RedSaturation;
            sat = new Vector3(Mathf.Max(sat.x, 0.0f), Mathf.Max(sat.y, 0.0f),
                Mathf.Max(sat.z, 0.0f));
            // Blue is pulled toward min(b, g) by RedHuePull, and the result is then rescaled back
            // to luma l.
            sat.z += (Mathf.Min(sat.z, sat.y) - sat.z) * s.RedHuePull;
            sat *= l / Mathf.Max(Dot(sat, Luma), 0.0001f);

            Vector3 graded = rgb + (baseC - rgb) * (s.Strength * (1.0f - redKey));
            graded += (sat - graded) * red;
            // Grade is clamped, so values above 1 act as 1.
            graded = rgb + (graded - rgb) * Mathf.Clamp01(grade);

            Vector3 shaped = graded;
            if (s.ShadowGamma != 1.0f)
            {
                float lm = Dot(shaped, Luma);
                float pivot = 0.18f;
                // Only luma below the 0.18 pivot is remapped, and it stays continuous at the
                // pivot. For example, lm 0.045 with gamma 0.5 becomes 0.18 * sqrt(0.25) = 0.09.
                float ln = lm < pivot
                    ? pivot * Mathf.Pow(Mathf.Max(lm, 1e-5f) / pivot, s.ShadowGamma)
                    : lm;
                shaped *= ln / Mathf.Max(lm, 1e-5f);
            }

            // Alpha passes through unchanged.
            return new Color(shaped.x, shaped.y, shaped.z, linear.a);
        }

        public static float Luminance(Color linear)
        {
            return 0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b;
        }
    }
}
