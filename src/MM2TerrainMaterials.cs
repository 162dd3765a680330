/*
 * Builds the six terrain materials for an arena on whichever lit shader is available. Crust and
 * soil get image textures and the other slots get flat colors. A separate class reads an optional
 * JSON profile that marks some cells' art as diagnostic-only. Every material, textured or not, is
 * made by Make, which fixes color, smoothness and a flat non-metallic finish; Textured then adds
 * the image or a fallback color on top. The profile is read lazily once and cached, even when it
 * is absent.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    /// <summary>Deliberately small smooth-art material palette.  It uses the
    ///  project's ordinary render pipeline; the cell supplies no shader.</summary>
    public static class MM2TerrainMaterials
    {
        /// <summary>
        /// Prefers the URP Lit shader and falls back to the built-in Standard shader when URP Lit
        /// cannot be found.
        /// </summary>
        public static Shader LitShader()
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            return shader != null ? shader : Shader.Find("Standard");
        }

        /// <summary>
        /// Slot order is fixed: crust, soil, cardboard, post ink, crust again (the same instance as
        /// slot 0), then tape-and-print. A bundle, when given, supplies the crust and soil images
        /// and decides the turquoise tint.
        /// </summary>
        public static Material[] Create(int seed, MM2ArenaCatalog.Bundle arena = null)
        {
            // Two image materials are the only survivors of the old carving
            // render.  They are ordinary, readable art textures: no noise,
            // stripes, scratches or shader field.
            Material crust = Textured("MM2Crust", "Crust", new Color(0.72f, 1.08f,
                1.18f), 0.12f, arena == null ? null : arena.crust);
            // Runs after Textured, so for turquoise arenas this tint replaces both the default
            // multiplier and any fallback color.
            if (arena != null && MM2TurquoiseComposition.Applies(arena.id))
            {
                crust.SetColor("_BaseColor", new Color(0.48f, 1.30f, 1.27f));
            }
            Material soil = Textured("MM2Soil", "Soil", new Color(1.05f, 1.05f,
                1.05f), 0.04f, arena == null ? null : arena.soil);
            return new[]
            {
                crust,
                soil,
                Make("MM2Cardboard", new Color(0.65f, 0.47f, 0.27f), 0.08f, seed,
                    0, 0, 0),
                Make("MM2PostInk", new Color(0.65f, 0.20f, 0.075f), 0.12f, seed,
                    0, 0, 0),
                crust,
                Make("MM2TapeAndPrint", new Color(0.26f, 0.18f, 0.105f), 0.04f,
                    seed, 0, 0, 0)
            };
        }

        /// <summary>
        /// The multiplier becomes the base color that tints the map, so components above 1, such as
        /// 1.18, brighten the image. A supplied texture takes precedence over the Resources one.
        /// </summary>
        static Material Textured(string name, string resource, Color multiplier,
            float smooth, Texture2D supplied = null)
        {
            Material material = Make(name, multiplier, smooth, 0, 0, 0, 0);
            Texture2D texture = supplied != null ? supplied :
                Resources.Load<Texture2D>(resource);
            if (texture == null)
            {
                Debug.LogWarning("Moonmail terrain: missing Resources/" + resource +
                    "; using muted flat fallback.");
                // Without any texture the tint is replaced by a flat color: one for the Crust
                // resource, another for every other resource.
                Color fallback = resource == "Crust" ? new Color(0.24f, 0.48f, 0.49f)
                    : new Color(0.34f, 0.23f, 0.14f);
                SetColor(material, fallback);
            }
            else
            {
                // Both the URP and the Standard texture property are tried, so whichever shader
                // LitShader returned receives the image.
                if (material.HasProperty("_BaseMap"))
                {
                    material.SetTexture("_BaseMap", texture);
                }
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", texture);
                }
            }
            return material;
        }

        /// <summary>
        /// Writes only the property names the material has; a material with neither name keeps its
        /// color.
        /// </summary>
        static void SetColor(Material material, Color color)
        {
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        }

        /// <summary>
        /// Every material comes out non-metallic, with normal mapping off and any bump map cleared,
        /// so color and smoothness are the only per-material differences.
        /// </summary>
        public static Material Make(string name, Color baseColor, float smooth,
            int seed, float grain, float freq, float bump)
        {
            // Seed remains part of the call signature for MM2Duel compatibility,
            // but no hash is consumed here.
            Material material = new Material(LitShader()) { name = name };
            SetColor(material, baseColor);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smooth);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smooth);
            material.SetFloat("_Metallic", 0f);
            material.DisableKeyword("_NORMALMAP");
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
            if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0f);
            return material;
        }
    }
    /// <summary>Optional higher-detail assets for the opt-in 77-cell QA build.
    /// The 63-cell Pages contract never reads this public file.</summary>
    public static class MM2Terrain77Content
    {
        [System.Serializable] sealed class Profile
        {
            public string profile;
            public string[] qaOnly;
        }

        static Profile profile;
        static bool read;

        /// <summary>
        /// The read flag is set even when the asset is missing, so a null profile is cached and
        /// Resources is not queried again.
        /// </summary>
        static Profile Current
        {
            get
            {
                if (!read)
                {
                    TextAsset asset =
                        Resources.Load<TextAsset>("MM2Terrain77Public");
                    if (asset) profile = JsonUtility.FromJson<Profile>(asset.text);
                    read = true;
                }
                return profile;
            }
        }

        /// <summary>
        /// True exactly when no profile was loaded, so the absence of the profile asset selects
        /// full content.
        /// </summary>
        public static bool FullContent => Current == null;

        /// <summary>
        /// Returns the diagnostic suffix only when the profile lists this exact cell id in qaOnly.
        /// With no profile, no list or no match, it returns an empty string.
        /// </summary>
        public static string MissingImagesHint(string cell)
        {
            Profile p = Current;
            return p != null && p.qaOnly != null &&
                System.Array.IndexOf(p.qaOnly, cell) >= 0 ?
                " (diagnostic-only art; use an explicit MM2_TERRAIN_PROFILE=full QA build)" : "";
        }
    }
}
