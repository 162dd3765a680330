/*
 * Presents one carrier's readability, hit flinch and knockout on top of its gameplay object. Two
 * command-line options are read once into the static Refined and VisualScale. Initialize records
 * the visual's rest transform and footprint and, in refined mode, swaps in brightened material
 * copies. Each LateUpdate, StepPresentation finds the duel and this carrier's unit, then runs one
 * of three paths: a rigid hit flinch, the rigid ending from the partial class, or a knockout ramp
 * that mutes tint and fades emission on captured material copies. Until Initialize runs,
 * LateUpdate does nothing, and every material this component creates is destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    // Carrier presentation trial. Command-line options choose the original or refined
    // look and the visual scale; Initialize clones and brightens shared materials.
    [DisallowMultipleComponent]
    public sealed partial class MM2CarrierReadability : MonoBehaviour
    {
        /// <summary>
        /// KoSeconds is the length of the mute ramp, KoSaturation the share of chroma kept, KoValue
        /// the brightness multiplier, and KoBowDegrees the default loser's pitch in Performance.
        /// </summary>
        public const float KoSeconds = .45f;
        public const float KoSaturation = .3f;
        public const float KoValue = .55f;
        public const float KoBowDegrees = 3.5f;

        private bool initialized;
        private MM2Duel duel;
        private MM2Terrain terrain;
        private MM2CarrierMotion motion;
        private bool searched;
        /// <summary>
        /// -1 means no duel unit matched yet; StepPresentation checks the match again every frame.
        /// </summary>
        private int unit = -1;
        private float koAge;
        private float rigidDrop;
        private float rigidDropV;
        private float lastHp;
        private float flinchK;
        /// <summary>
        /// 99 keeps any flinch from playing until a hit sets it to 0; once it passes 1.2,
        /// RigidFlinch stops moving the visual.
        /// </summary>
        private float flinchAge = 99f;
        private Transform visualT;
        private Vector3 restPos;
        private Quaternion restRot = Quaternion.identity;
        private Vector3 restScale = Vector3.one;
        private Transform restParent;
        private Transform pivotT;
        /// <summary>
        /// These defaults hold when the visual has no renderers; CaptureRigidRest otherwise derives
        /// them from its bounds.
        /// </summary>
        private float footHalf = .5f;
        private float footDepth = .3f;
        private float visualHeight = 2.5f;
        /// <summary>
        /// Holds materials this component created and must destroy; BeginPowerDown also uses it to
        /// recognise readability clones it may mute in place.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();
        /// <summary>
        /// koMaterials, koTint, koEmission and koTintName are parallel lists, so entry i of each
        /// describes the same material.
        /// </summary>
        private readonly List<Material> koMaterials = new List<Material>();
        private readonly List<Color> koTint = new List<Color>();
        private readonly List<Color> koEmission = new List<Color>();
        private readonly List<string> koTintName = new List<string>();

        private static readonly string[] Args = Environment.GetCommandLineArgs();
        /// <summary>
        /// Returns the text after "key=" in the first argument that starts with it, using ordinal
        /// comparison; for example "--mm2-carrier-scale=0.9" yields "0.9". With no such argument it
        /// returns the fallback.
        /// </summary>
        public static string Option(string key, string fallback)
        {
            var prefix = key + "=";
            foreach (var arg in Args)
                if (arg.StartsWith(prefix, StringComparison.Ordinal)) return arg.Substring(prefix.Length);
            return fallback;
        }
        /// <summary>
        /// Only the exact strings are accepted. Because a static property initializer calls this, a
        /// bad value throws during the class's type initialization.
        /// </summary>
        public static bool ResolvePresentation(string value) => value == "original" ? false : value == "refined" ? true : throw new ArgumentException("--mm2-carrier-presentation must be original or refined");
        /// <summary>
        /// An empty value picks the default, 0.9 when refined and 1 otherwise. Only the literal
        /// "0.9" and "1" are accepted, so "1.0" throws.
        /// </summary>
        public static float ResolveScale(string value, bool refined) => string.IsNullOrEmpty(value) ? (refined ? .9f : 1f) : value == "0.9" ? .9f : value == "1" ? 1f : throw new ArgumentException("--mm2-carrier-scale must be 1 or 0.9");

        /// <summary>
        /// Static initializers run in textual order, so Refined must stay above VisualScale.
        /// VisualScale reads Refined, which would still be false if the order were swapped.
        /// </summary>
        public static bool Refined { get; } = ResolvePresentation(Option("--mm2-carrier-presentation", "refined"));
        public static float VisualScale { get; } = ResolveScale(Option("--mm2-carrier-scale", ""), Refined);

        /// <summary>
        /// Runs once per component. The rest pose is captured even in original mode so the flinch
        /// and ending still work. The dictionary gives each distinct source material one clone, so
        /// renderers that share a material also share its clone.
        /// </summary>
        public void Initialize(GameObject visual)
        {
            if (initialized) return;
            initialized = true;
            CaptureRigidRest(visual);
            if (!Refined || visual == null) return;
            var replacements = new Dictionary<Material, Material>();
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>())
            {
                var shared = renderer.sharedMaterials;
                for (var i = 0; i < shared.Length; i++)
                {
                    var old = shared[i];
                    if (old == null) continue;
                    if (!replacements.TryGetValue(old, out var clone))
                    {
                        clone = new Material(old) { name = old.name + " (carrier readability trial)" };
                        // RGB is scaled by 1.1 and alpha kept; (0.5, 0.4, 0.2) becomes (0.55,
                        // 0.44, 0.22). A material with neither tint property is still cloned,
                        // swapped in and owned.
                        const float gain = 1.1f;
                        var tintName = clone.HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
                        if (clone.HasProperty(tintName))
                        {
                            var color = clone.GetColor(tintName);
                            clone.SetColor(tintName, new Color(color.r * gain, color.g * gain, color.b * gain, color.a));
                        }
                        replacements.Add(old, clone);
                        owned.Add(clone);
                    }
                    shared[i] = clone;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = shared;
            }
        }

        public bool PoweredDown { get; private set; }
        public float CosmeticDrop => rigidDrop;
        public float PowerDownWeight => PoweredDown ? KoBlend(koAge) : 0f;
        /// <summary>
        /// True only while knocked out and presented without an MM2CarrierMotion component.
        /// </summary>
        public bool RigidFallback => PoweredDown && motion == null && visualT != null;

        // True while the rigid flinch owns the visual's transform: a flinch is still
        // running, or a hit has landed that has not been stepped yet.
        public bool DamagePresentationActive => initialized && !PoweredDown && motion == null && visualT != null
            && (flinchAge < .2f
                || (duel != null && unit >= 0 && duel.Health(unit) < lastHp - .01f));

        // Cubic slow-in/slow-out over the KO ramp.
        public static float KoBlend(float age)
        {
            // Worked values: age .225 gives u .5 and a blend of .5; any age of .45 or more gives
            // 1.
            var u = Mathf.Clamp01(age / KoSeconds);
            return u * u * (3f - 2f * u);
        }

        public static Color Mute(Color c, float weight)
        {
            // Rec. 601 luma weights. For pure red, luminance is .299; keeping 30% chroma gives
            // (.509, .209, .209), and times .55 gives about (.280, .115, .115). The final lerp by
            // weight blends from the original colour to this muted one.
            var luminance = c.r * .299f + c.g * .587f + c.b * .114f;
            var muted = Color.Lerp(new Color(luminance, luminance, luminance, c.a), c, KoSaturation) * KoValue;
            muted.a = c.a;
            return Color.Lerp(c, muted, Mathf.Clamp01(weight));
        }

        // Captures the rest pose and footprint before any material work in Initialize.
        private void CaptureRigidRest(GameObject visual)
        {
            if (visual == null) return;
            visualT = visual.transform;
            restPos = visualT.localPosition;
            restRot = visualT.localRotation;
            restScale = visualT.localScale;
            restParent = visualT.parent;
            // Seeding from the first renderer's world bounds keeps the origin from being
            // encapsulated.
            var renderers = visual.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            // Footprint half-sizes are 60% of the combined extents. Width is clamped to at least
            // .2 and depth to at least .1, both capped at MM2LayeredBody.HalfWidth. Height is at
            // least .5.
            footHalf = Mathf.Clamp(bounds.extents.x * .6f, .2f, MM2LayeredBody.HalfWidth);
            footDepth = Mathf.Clamp(bounds.extents.z * .6f, .1f, MM2LayeredBody.HalfWidth);
            visualHeight = Mathf.Max(.5f, bounds.size.y);
        }

        /// <summary>
        /// dt is capped at .05 s so a frame hitch cannot jump a pose or a drop forward.
        /// </summary>
        private void LateUpdate() => StepPresentation(Mathf.Clamp(Time.deltaTime, 0f, .05f));

        private void StepPresentation(float dt)
        {
            // Nothing is stepped while the offline presentation is paused.
            if (duel != null && duel.OfflinePresentationPaused) return;
            if (!initialized) return;
            // The scene is searched only once; searched stops repeated lookups when no duel
            // exists.
            if (duel == null)
            {
                if (searched) return;
                searched = true;
                duel = FindAnyObjectByType<MM2Duel>();
                terrain = FindAnyObjectByType<MM2Terrain>();
                if (duel == null) return;
            }
            // Find this carrier's unit again by identity when the index no longer matches.
            if (unit < 0 || unit >= duel.UnitCount || duel.CarrierObject(unit) != gameObject)
            {
                unit = -1;
                for (var q = 0; q < duel.UnitCount; q++)
                    if (duel.CarrierObject(q) == gameObject) { unit = q; break; }
                if (unit < 0) return;
                // After a rematch, health is resampled so damage taken before the match does not
                // trigger a flinch.
                motion = GetComponent<MM2CarrierMotion>();
                lastHp = duel.Health(unit);
                flinchAge = 99f;
            }

            var hp = duel.Health(unit);
            var living = duel.Living(unit);
            var knockedOut = MM2CarrierOverlay.KnockedOut(living, hp);
            // Entering a knockout first dismantles any rigid ending, such as a celebration, before
            // the power-down captures materials.
            if (knockedOut && !PoweredDown)
            {
                EndRigidEnding();
                BeginPowerDown();
            }
            else if (!knockedOut && PoweredDown)
            {
                EndPowerDown();
            }

            // A victory only starts the winner routine from phase "none". A rigid ending that is
            // no longer a victory and not a knockout is cancelled.
            var rigidFallback = motion == null && visualT != null;
            var victory = !knockedOut && MM2MatchResult.CarrierCelebrates(
                duel.IsFinished,
                duel.Winner,
                duel.SideOf(unit),
                living,
                duel.Health(unit));
            if (rigidFallback && victory && RigidPhase == "none")
            {
                BeginRigidEnding(true);
            }
            else if (rigidFallback && !victory && !PoweredDown && RigidPhase != "none")
            {
                EndRigidEnding();
            }

            // A running rigid ending takes precedence over the flinch, and the return skips the
            // knockout ramp.
            if (!PoweredDown)
            {
                if (RigidPhase != "none") StepRigidEnding(dt);
                else RigidFlinch(hp, dt);
                return;
            }
            // muting is sampled before koAge advances, so the frame that crosses KoSeconds still
            // applies the final mute at weight 1. Later frames leave the colours as they are.
            var muting = koAge < KoSeconds;
            koAge += dt;
            var w = KoBlend(koAge);
            if (muting) ApplyMute(w);
            // With rigid fallback, a knockout starts the loser ending once and then steps it every
            // frame.
            if (RigidFallback)
            {
                if (RigidPhase == "none") BeginRigidEnding(false);
                StepRigidEnding(dt);
            }
        }
        private void RigidFlinch(float hp, float dt)
        {
            // While MM2CarrierMotion handles motion, health is still tracked so an old hit does
            // not flinch later.
            if (motion != null || visualT == null) { lastHp = hp; return; }
            if (hp < lastHp - .01f)
            {
                flinchAge = 0f;
                // Flinch strength is the damage as a fraction of MM2Ballistics.DirectDamage,
                // clamped to .5–1. Half of a direct hit gives .5, and smaller hits also get .5.
                flinchK = Mathf.Clamp((lastHp - hp) / MM2Ballistics.DirectDamage, .5f, 1f);
            }
            lastHp = hp;
            if (flinchAge > 1.2f) return;
            flinchAge += dt;
            // The lean is up to 2.5° times flinchK, shaped by MM2CarrierMotion.FlinchEnvelope,
            // about the local forward axis.
            var q = Quaternion.AngleAxis(2.5f * flinchK * MM2CarrierMotion.FlinchEnvelope(flinchAge), Vector3.forward);
            // A flinch leans about the feet.
            var footJoint = new Vector3(-footHalf, 0f, 0f);
            // Rotates the rest position about the joint j using p' = j + q(p − j), so the foot
            // edge stays in place.
            visualT.localPosition = footJoint + q * (restPos - footJoint);
            visualT.localRotation = q * restRot;
        }

        // Captures tint and emission of every carrier material for the KO ramp,
        // working on private copies of materials this component does not own yet.
        private void BeginPowerDown()
        {
            PoweredDown = true;
            koAge = 0f;
            rigidDrop = rigidDropV = 0f;
            flinchAge = 99f;
            koMaterials.Clear(); koTint.Clear(); koEmission.Clear(); koTintName.Clear();
            // Each distinct material is captured once, which keeps the parallel KO lists one entry
            // per material.
            var clones = new Dictionary<Material, Material>();
            // Inactive children are included, so hidden parts are muted too.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < shared.Length; i++)
                {
                    var original = shared[i];
                    if (original == null) continue;
                    if (!clones.TryGetValue(original, out var clone))
                    {
                        // Shared materials get a private copy; a material already owned
                        // here (the readability clone) is muted in place.
                        clone = owned.Contains(original) ? original : new Material(original) { name = original.name + " (KO)" };
                        if (!ReferenceEquals(clone, original)) owned.Add(clone);
                        clones.Add(original, clone);
                        var tintName = clone.HasProperty("_BaseColor") ? "_BaseColor"
                            : clone.HasProperty("_Color") ? "_Color" : null;
                        koMaterials.Add(clone);
                        koTintName.Add(tintName);
                        // The white and clear fallbacks keep all four lists the same length.
                        koTint.Add(tintName != null ? clone.GetColor(tintName) : Color.white);
                        koEmission.Add(clone.HasProperty("_EmissionColor") ? clone.GetColor("_EmissionColor") : Color.clear);
                    }
                    // The renderer array is only reassigned when a new copy replaced an entry.
                    if (!ReferenceEquals(clone, original)) { shared[i] = clone; changed = true; }
                }
                if (changed) renderer.sharedMaterials = shared;
            }
        }

        /// <summary>
        /// At w = 0, Mute returns the captured tint and the lerp returns the captured emission,
        /// which is how EndPowerDown restores colours.
        /// </summary>
        private void ApplyMute(float w)
        {
            for (var i = 0; i < koMaterials.Count; i++)
            {
                var m = koMaterials[i];
                if (m == null) continue;
                // The material tint is muted live.
                if (koTintName[i] != null) m.SetColor(koTintName[i], Mute(koTint[i], w));
                // The self-emission ramps to black.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.Lerp(koEmission[i], Color.black, w));
            }
        }

        /// <summary>
        /// Colours are restored first, then any rigid pivot is dismantled, then a flinch-moved
        /// rigid visual is reset to rest.
        /// </summary>
        private void EndPowerDown()
        {
            // Restore every touched material from its captured colors.
            ApplyMute(0f);
            EndRigidEnding();
            if (motion == null && visualT != null) { visualT.localPosition = restPos; visualT.localRotation = restRot; }
            PoweredDown = false;
            koAge = rigidDrop = rigidDropV = 0f;
        }
    }

    // Name tag anchoring for carriers whose body has cosmetically dropped.
    public static class MM2CarrierTagAnchor
    {
        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        /// <summary>
        /// True only for an active ending with a finite, positive drop; NaN, infinity and zero
        /// leave the tag at the root.
        /// </summary>
        public static bool Dropped(bool endingActive, float cosmeticDrop) => endingActive && Finite(cosmeticDrop) && cosmeticDrop > 0f;

        // A tag follows the gameplay root; once the carrier has dropped, one additive
        // world-unit translation is the whole anchor offset.
        public static Vector3 Feet(Vector3 root, bool endingActive, float cosmeticDrop)
        {
            // For example, a root at y 3 with a drop of .4 anchors the tag at y 2.6.
            if (!Dropped(endingActive, cosmeticDrop)) return root;
            root.y -= cosmeticDrop;
            return root;
        }

        // True once a dropped body's screen top lies below the viewport bottom.
        public static bool FallenOut(bool endingActive, float cosmeticDrop, float bodyScreenTop, float viewportBottom)
        {
            // Any non-finite screen value returns false instead of reporting the body as fallen
            // out.
            if (!Dropped(endingActive, cosmeticDrop) || !Finite(bodyScreenTop) || !Finite(viewportBottom)) return false;
            return bodyScreenTop < viewportBottom;
        }
    }
}
