/*
 * Draws the pull band, grip ring, grab cue and forecast arc as line renderers under one root
 * object that is built lazily. Render is called each frame while the gesture lasts. It projects
 * screen points onto the plane z = -0.5 through ToWorld, draws the band and grip, and re-forecasts
 * the arc only when its inputs change. End freezes the band's endpoints and starts a recede that
 * Advance plays for 0.18 s of unscaled time before clearing everything. Cue draws an ellipse under
 * the anchor independently of the band, and Dispose destroys the root and the shared material.
 */
using UnityEngine;
namespace Moonmail2
{
    /// <summary>The pull-back band, grab cue and arc for the original
    /// drag-to-launch forecast, drawn in world space with line renderers on a
    /// plane in front of the battlefield. The gesture logic and its
    /// consequences are the caller's; this is pictures.</summary>
    internal sealed class MM2OriginalDragFeedback
    {
        /// <summary>World units per width unit used below.</summary>
        const float Scale = 2.5474756f;

        static readonly Color Ivory = new Color(.96f, .94f, .88f);
        static readonly Color Gold = new Color(.9137255f, .7019608f, .43137255f);

        /// <summary>Near-black slate used for the drop shadows.</summary>
        static readonly Color Ink = new Color(.035f, .07f, .125f);

        /// <summary>
        /// Added to every lit point to get its shadow copy, which sits slightly lower and 0.01
        /// further along z.
        /// </summary>
        static readonly Vector3 Drop = new Vector3(0f, -0.012f, 0.01f);
        /// <summary>
        /// 25 points give 24 segments, because the last point repeats the first and closes the
        /// ring.
        /// </summary>
        readonly Vector3[] gripPoints = new Vector3[25];
        /// <summary>
        /// Buffer filled by the duel's forecast, of which only the first arcCount entries are
        /// valid.
        /// </summary>
        readonly Vector3[] arc = new Vector3[27];
        readonly Vector3[] cuePoints = new Vector3[33];
        /// <summary>
        /// None while the band is live or idle; Fired or Cancelled chooses how Advance animates the
        /// band back.
        /// </summary>
        enum Recede { None, Fired, Cancelled }
        Recede recede;
        float recedeStart;
        Vector3 recedeFrom, recedeTo;
        /// <summary>
        /// Copied from the latest Render, so a fired recede can start from the full-pull grip size.
        /// </summary>
        bool recedeCapped;
        readonly MM2Duel duel;                    // the forecast's source
        readonly Transform parent;
        GameObject root;
        Material material;
        LineRenderer bandShadow, band, grip;
        LineRenderer arcShadow, arcLine;
        readonly Gradient arcGradient = new Gradient();
        readonly Gradient arcShadowGradient = new Gradient();
        readonly GradientColorKey[] arcColors = new GradientColorKey[2];
        readonly GradientAlphaKey[] arcAlphas = new GradientAlphaKey[2];
        /// <summary>
        /// Inputs of the last forecast; while they stay equal and the gesture stays armed, the arc
        /// is not recomputed.
        /// </summary>
        Vector2 arcOrigin;
        Vector2 arcVelocity;
        bool arcReady;
        int arcCount;

        public int Points
        {
            get { return arcCount; }
        }

        public int RenderedArcPoints
        {
            get
            {
                // Counts only points that are actually on screen, so a hidden or inactive line
                // reports 0.
                return arcLine != null && arcLine.enabled && arcLine.gameObject.activeInHierarchy
                    ? arcLine.positionCount
                    : 0;
            }
        }

        public bool PullVisible
        {
            // grip is read without a null check because Ensure creates band and grip together.
            get { return band != null && band.positionCount == 2 && grip.positionCount > 0; }
        }

        internal bool TryEndpoints(out Vector3 from, out Vector3 to)
        {
            from = to = Vector3.zero;
            // Fails while nothing is drawn or the band is disabled or inactive, leaving both
            // endpoints at zero.
            if (!PullVisible || !band.enabled || !band.gameObject.activeInHierarchy) return false;
            from = band.GetPosition(0);
            to = band.GetPosition(1);
            return true;
        }

        public MM2OriginalDragFeedback(Transform parent, MM2Duel duel)
        {
            this.parent = parent;
            this.duel = duel;
        }

        public void Render(Moonmail2.Original.DragAimGesture gesture)
        {
            // Without a camera, or when Ensure finds no usable shader, nothing is drawn and the
            // state is left untouched.
            if (duel == null || duel.ArenaCamera == null || !Ensure()) return;
            // A new gesture frame cancels any recede still playing.
            recede = Recede.None;
            Camera cam = duel.ArenaCamera;
            Vector3 from = ToWorld(cam, gesture.Anchor);
            Vector3 to = ToWorld(cam, gesture.BandEnd);
            bool armed = gesture.Armed;
            // InverseLerp clamps, so a power halfway between MinPower and MaxPower gives 0.5, and
            // anything below MinPower gives 0.
            float strength = armed ? Mathf.InverseLerp(Moonmail2.Original.DragAim.MinPower, Moonmail2.Original.DragAim.MaxPower, gesture.Power) : 0f;       // 20 .. full pull
            bool capped = armed && gesture.Power >= Moonmail2.Original.DragAim.MaxPower;                                                                    // full pull
            recedeCapped = capped;
            // bandColor tints the end of the pull band and the grip ring.
            Color bandColor = capped ? Gold : (armed ? Color.Lerp(Ivory, Gold, strength) : Fade(Ivory, 0.5f));
            // At strength 0.5 the band's end width is Lerp(0.022, 0.04, 0.5) = 0.031 before Scale;
            // a slack band is thinner and half transparent.
            DrawPull(from, to,
                armed ? Fade(capped ? Gold : Ivory, 0.9f) : Fade(Ivory, 0.4f), bandColor,
                armed ? 0.014f : 0.012f, armed ? Mathf.Lerp(0.022f, 0.04f, strength) : 0.016f,
                armed ? 0.5f : 0.3f);
            // At full pull the ring shrinks to radius 0.045 but thickens to 0.09, so it reads as a
            // solid dot.
            DrawGrip(to, capped ? 0.045f : (armed ? 0.065f : 0.05f), capped ? 0.09f : (armed ? 0.016f : 0.012f), bandColor);
            // A slack pull has no forecast, and the zero count makes DrawArc hide the arc.
            if (!armed)
            {
                arcCount = 0;
                arcReady = false;
            }
            else if (!arcReady || arcOrigin != (Vector2)duel.MuzzlePosition || arcVelocity != duel.LaunchVelocity)
            {
                // Reached on the first armed frame or after the muzzle or launch velocity moved;
                // the -0.5f passed here is the same value as ToWorld's plane z.
                arcOrigin = duel.MuzzlePosition;
                arcVelocity = duel.LaunchVelocity;
                arcCount = duel.ForecastOriginalDragArc(arc, -0.5f);
                arcReady = true;
            }
            // Runs every frame, so a cached arc is redrawn with the current colour.
            DrawArc(capped ? Gold : Color.Lerp(Ivory, Gold, 0.45f * strength), 1f);
        }

        public void Cue(Moonmail2.Original.DragAimFrame frame, Vector2 pointer, bool show)
        {
            if (!show || !frame.AnchorAvailable || duel == null || duel.ArenaCamera == null)
            {
                // cue and cueShadow are created together, so one check covers both.
                if (cue != null) cue.positionCount = cueShadow.positionCount = 0;
                return;
            }
            if (!Ensure()) return;
            bool grabbed = Moonmail2.Original.DragAim.CanGrab(frame.Anchor, pointer, frame.BodyPixels);
            // Converts the body size in pixels into one pull unit; the 0.01 floor keeps a zero or
            // negative PullPixelScale from dividing by zero.
            float unit = frame.BodyPixels / Mathf.Max(0.01f, MM2CameraFraming.PullPixelScale);
            // The ellipse centre sits half a unit below the anchor in screen pixels.
            Vector2 centre = frame.Anchor - new Vector2(0f, unit * 0.5f);
            float factor = grabbed ? 1.08f : 1f;
            // With unit = 100 the radii are 42 by 10 pixels, or 45.36 by 10.8 while grabbed.
            float rx = unit * 0.42f * factor, ry = unit * 0.10f * factor;
            for (int i = 0; i < cuePoints.Length; i++)
            {
                // theta runs from 0 to 2π inclusive, so the final point lands on the first and
                // closes the loop.
                float theta = i * Mathf.PI * 2f / (cuePoints.Length - 1);
                cuePoints[i] = ToWorld(duel.ArenaCamera, centre + new Vector2(Mathf.Cos(theta) * rx, Mathf.Sin(theta) * ry));
            }
            cue.positionCount = cueShadow.positionCount = cuePoints.Length;
            cue.SetPositions(cuePoints);
            // Shifting the array in place reuses it; the cue has already received the unshifted
            // points.
            for (int i = 0; i < cuePoints.Length; i++) cuePoints[i] += Drop;
            cueShadow.SetPositions(cuePoints);
            cue.startColor = cue.endColor = grabbed ? Fade(Gold, 0.9f) : Fade(Ivory, 0.38f);
            cue.startWidth = cue.endWidth = (grabbed ? 0.022f : 0.012f) * Scale;
            cueShadow.startColor = cueShadow.endColor = Fade(Ink, grabbed ? 0.38f : 0.22f);
            cueShadow.startWidth = cueShadow.endWidth = cue.startWidth + 0.016f * Scale;
        }

        internal static Vector3 ToWorld(Camera cam, Vector2 p)
        {
            Ray ray = cam.ScreenPointToRay(p);
            // The plane faces along z at z = -0.5. If the ray misses it, the ray's origin is
            // returned instead.
            var plane = new Plane(Vector3.forward, new Vector3(0f, 0f, -0.5f));
            float hit;
            return plane.Raycast(ray, out hit) ? ray.GetPoint(hit) : ray.origin;
        }
        LineRenderer cueShadow, cue;
        public void End(bool fired)
        {
            // With no band drawn there is nothing to recede, so it just resets.
            if (band == null || band.positionCount != 2) { Clear(); return; }
            recede = fired ? Recede.Fired : Recede.Cancelled;
            recedeFrom = band.GetPosition(0);
            recedeTo = band.GetPosition(1);
            recedeStart = Time.unscaledTime;
            // A cancelled shot loses its arc at once, while a fired one keeps fading it in
            // Advance.
            if (!fired) HideArc();
        }
        public void Clear()
        {
            recede = Recede.None;
            arcReady = false;
            arcCount = 0;
            if (cue != null) cue.positionCount = cueShadow.positionCount = 0;
            // Setting the counts to zero hides the lines without destroying them, so they can be
            // redrawn next frame.
            if (band != null) { band.positionCount = bandShadow.positionCount = grip.positionCount = 0; }
            HideArc();
        }

        /// <summary>
        /// Ending a recede therefore also hides the cue and drops the cached forecast.
        /// </summary>
        void ClearPull() { Clear(); }

        void HideArc()
        {
            if (arcLine != null) arcLine.positionCount = arcShadow.positionCount = 0;
        }

        static Color Fade(Color c, float alpha) { return new Color(c.r, c.g, c.b, alpha); }

        static void SetLine(LineRenderer line, Vector3 a, Vector3 b, Color start, Color end)
        {
            line.positionCount = 2;
            line.SetPosition(0, a);
            line.SetPosition(1, b);
            line.startColor = start;
            line.endColor = end;
        }

        bool Ensure()
        {
            // Built once. If no shader is found, false is returned, every draw call returns early,
            // and the next call tries again.
            if (root != null) return true;
            // Particles/Unlit, then Sprites/Default, then URP Unlit as fallbacks.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) return false;
            material = new Material(shader) { name = "MM2 original pull feedback" };
            // The HasProperty guards let the same setup work on whichever fallback shader was
            // found: alpha blending, no depth writes and no culling.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_ZTest")) material.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);  // drawn over everything
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            // 4000 is Unity's overlay queue, after all transparent geometry.
            material.renderQueue = 4000;
            root = new GameObject("Original pull feedback");
            root.transform.SetParent(parent, false);
            // Sorting orders 22 to 24 keep the pull above the arc and cue, which both use 20 and
            // 21.
            bandShadow = Line("Pull shadow", 2);
            band = Line("Pull band", 3);
            grip = Line("Pull grip", 4);
            arcShadow = Line("Arc shadow", 0);
            arcLine = Line("Aim arc", 1);
            cueShadow = Line("Cue shadow", 0);
            cue = Line("Grab cue", 1);
            return true;
        }

        LineRenderer Line(string name, int order)
        {
            var node = new GameObject(name);
            node.transform.SetParent(root.transform, false);
            var line = node.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.positionCount = 0;
            line.sortingOrder = 20 + order;     // everything over the scene it overlays
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        public void Dispose()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            if (material != null) UnityEngine.Object.Destroy(material);
        }

        void DrawPull(Vector3 from, Vector3 to, Color start, Color end, float startWidth, float endWidth, float shadowAlpha)
        {
            var dark = Fade(Ink, shadowAlpha);
            SetLine(bandShadow, from + Drop, to + Drop, dark, dark);
            SetLine(band, from, to, start, end);
            band.startWidth = startWidth * Scale;
            band.endWidth = endWidth * Scale;
            // The shadow is 0.018 wider than the band at both ends, so it shows as a rim around
            // it.
            bandShadow.startWidth = (startWidth + 0.018f) * Scale;
            bandShadow.endWidth = (endWidth + 0.018f) * Scale;
        }

        void DrawGrip(Vector3 at, float radius, float width, Color color)
        {
            for (int i = 0; i < gripPoints.Length; i++)
            {
                float theta = i * Mathf.PI * 2f / (gripPoints.Length - 1);
                // The ring lies in the world XY plane around the band's end, scaled like every
                // other width.
                gripPoints[i] = at + new Vector3(Mathf.Cos(theta), Mathf.Sin(theta), 0f) * (radius * Scale);
            }
            grip.positionCount = gripPoints.Length;
            grip.SetPositions(gripPoints);
            grip.startColor = grip.endColor = color;
            grip.startWidth = grip.endWidth = width * Scale;
        }

        void DrawArc(Color color, float opacity)
        {
            // Fewer than two points cannot form a line, which covers an unarmed gesture where
            // arcCount is 0.
            if (arcCount < 2) { HideArc(); return; }
            arcLine.positionCount = arcShadow.positionCount = arcCount;
            for (int i = 0; i < arcCount; i++)
            {
                arcLine.SetPosition(i, arc[i]);
                arcShadow.SetPosition(i, arc[i] + Drop);
            }
            arcColors[0] = new GradientColorKey(color, 0f);
            arcColors[1] = new GradientColorKey(color, 1f);
            arcAlphas[0] = new GradientAlphaKey(0.9f * opacity, 0f);
            // The arc fades to fully transparent at its far end.
            arcAlphas[1] = new GradientAlphaKey(0f, 1f);
            arcGradient.SetKeys(arcColors, arcAlphas);
            arcLine.colorGradient = arcGradient;
            arcColors[0] = new GradientColorKey(Ink, 0f);
            arcColors[1] = new GradientColorKey(Ink, 1f);
            // The shadow's end alpha key is still the 0 set above, so the shadow fades the same
            // way.
            arcAlphas[0] = new GradientAlphaKey(0.35f * opacity, 0f);
            arcShadowGradient.SetKeys(arcColors, arcAlphas);
            arcShadow.colorGradient = arcShadowGradient;
            arcLine.startWidth = 0.028f * Scale;
            arcLine.endWidth = 0.01f * Scale;
            arcShadow.startWidth = 0.046f * Scale;
            arcShadow.endWidth = 0.02f * Scale;
        }
        // Advanced per frame by the caller while a receded decision still shows; once
        // settled it clears itself here, the one place that knows the animation ended.
        public void Advance()
        {
            if (recede == Recede.None) return;
            const float Duration = 0.18f;
            // Unscaled time keeps the recede running even when the time scale is 0.
            float t = (Time.unscaledTime - recedeStart) / Duration;
            if (t >= 1f || band == null) { ClearPull(); return; }
            float linear = 1f - t;
            // At t = 0.5, linear is 0.5, eased is 0.875 and dim is 0.125, so most of the motion
            // happens early.
            float eased = 1f - linear * linear * linear;               // ease-out
            float dim = 1f - eased;
            bool fired = recede == Recede.Fired;
            // The band's free end slides back to the anchor while its colour and shadow fade out
            // through dim.
            Vector3 bandEnd = Vector3.Lerp(recedeTo, recedeFrom, eased);
            Color bandColor = fired ? Gold : Ivory;
            DrawPull(recedeFrom, bandEnd,
                Fade(bandColor, (fired ? 0.9f : 0.4f) * dim), Fade(bandColor, (fired ? 1f : 0.5f) * dim),
                0.014f, Mathf.Lerp(fired ? 0.04f : 0.016f, 0.012f, eased), 0.4f * dim);
            // The grip shrinks toward radius 0.02; only a fired recede thins it from its pulled
            // thickness.
            DrawGrip(bandEnd, Mathf.Lerp(fired && recedeCapped ? 0.045f : 0.055f, 0.02f, eased),
                fired ? Mathf.Lerp(recedeCapped ? 0.09f : 0.016f, 0.012f, eased) : 0.012f,
                Fade(bandColor, (fired ? 1f : 0.5f) * dim));
            // A cancelled arc was already hidden by End, so only a fired one is faded here.
            if (fired) DrawArc(recedeCapped ? Gold : Color.Lerp(Ivory, Gold, 0.45f), dim);
        }
    }
}
