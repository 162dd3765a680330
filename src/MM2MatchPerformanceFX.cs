/*
 * Draws a timed end-of-match flourish over a duel's units and rebuilds it every frame into one
 * batched mesh. Each frame, LateUpdate advances a small Session clock with Step, and Draw then
 * walks the duel's units and classifies each as victor, fallen or neither. Every mark's shape and
 * alpha come from pure static functions of the session time, so the same time always draws the
 * same picture. Per-unit renderer bounds are measured once and cached until the unit's object
 * changes or a new match starts. Victors' stamp tops are collected during the unit pass so that
 * Route can join them afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2 {
  /// <summary>
  /// End-of-match flourish: a stamp, sparks and a ground glow over each
  /// winning unit, a dark pool and rising wisps under each fallen one, and a
  /// dotted route arcing between the winners.
  ///
  /// Every mark is one quad in a single MM2FxBatch mesh. No particle system.
  /// </summary>
  [DisallowMultipleComponent]
  public sealed class MM2MatchPerformanceFX : MonoBehaviour {
    /// <summary>
    /// Timeline in seconds from the moment the match is seen finished: stamp fades in by 0.16 and
    /// out between 1.75 and 2.5, sparks begin at 0.2, the route begins at 0.45, and pools reach
    /// full strength at 0.6.
    /// </summary>
    public const float StampIn = 0.16f;
    public const float PressSeconds = 0.28f;
    public const float StampHoldEnd = 1.75f;
    public const float StampOut = 2.5f;
    public const float SparkStart = 0.2f;
    public const float SparkStagger = 0.035f;
    public const float SparkMaxLife = 1.35f;
    public const int SparkCount = 7;
    public const int WispCount = 3;
    public const float WispStart = 0.15f;
    public const float WispStep = 0.3f;
    public const float WispLife = 1.6f;
    public const float RouteStart = 0.45f;
    public const float RouteTravel = 0.6f;
    public const float PoolIn = 0.6f;
    public const float TransientEnd = 2.6f;
    public const float WinnerStagger = 0.15f;
    public const float StampMaxAlpha = 0.55f;
    public const float PoolMaxAlpha = 0.28f;
    public const float GlowMaxAlpha = 0.3f;
    public const float SparkMaxAlpha = 0.7f;
    public const float WispMaxAlpha = 0.22f;

    /// <summary>
    /// Victor and Fallen get marks; None draws nothing.
    /// </summary>
    public enum Role { None, Victor, Fallen }
    /// <summary>
    /// Match is the id the clock belongs to; Spent means the menu was opened over a finished match,
    /// so the flourish resumes at its settled end state instead of replaying.
    /// </summary>
    public struct Session { public int Match; public bool Showing; public bool Spent; public float Time; }

    /// <summary>
    /// Read once at type load, so the switches below reflect the launch command line only.
    /// </summary>
    static readonly string[] Args = Environment.GetCommandLineArgs();
    public static readonly bool Disabled = HasArg("--mm2-ending-fx=off");
    /// <summary>
    /// Not readonly, unlike Disabled, so it can be changed while running; Draw samples it once per
    /// frame.
    /// </summary>
    public static bool ReducedEffects = HasArg("--mm2-reduced-effects") || HasArg("--mm2-ending-fx=reduced");

    public static readonly Color Ivory = new Color(0.98f, 0.93f, 0.82f);
    public static readonly Color Gold = new Color(0.9137255f, 0.7019608f, 0.43137255f);
    public static readonly Color[] TeamInk = { new Color(0.4f, 0.85f, 0.81f), new Color(1f, 0.46f, 0.24f) };
    public static readonly Color Shade = new Color(0.02f, 0.05f, 0.06f);
    public static readonly Color Wisp = new Color(0.62f, 0.66f, 0.66f);

    /// <summary>
    /// Capacity of every per-unit cache below; units past this index are never drawn.
    /// </summary>
    const int MaxUnits = 8;

    MM2Duel duel;
    Session session;
    MeshRenderer meshRenderer;
    MM2FxBatch batch;
    GameObject holder;

    readonly GameObject[] unitObject = new GameObject[MaxUnits];
    readonly Renderer[][] unitRenderers = new Renderer[MaxUnits][];
    readonly MM2CarrierMotion[] unitMotion = new MM2CarrierMotion[MaxUnits];
    readonly MM2CarrierReadability[] unitRead = new MM2CarrierReadability[MaxUnits];
    readonly float[] unitHeight = new float[MaxUnits];
    readonly float[] unitDx = new float[MaxUnits];
    readonly float[] unitWidth = new float[MaxUnits];
    readonly bool[] unitMeasured = new bool[MaxUnits];
    /// <summary>
    /// The three victor arrays are filled in Draw in victor order, not unit order, and Route sorts
    /// them by x.
    /// </summary>
    readonly Vector3[] victorTop = new Vector3[MaxUnits];
    readonly float[] victorX = new float[MaxUnits];
    readonly int[] victorOrder = new int[MaxUnits];
    /// <summary>
    /// Match id whose measurements are cached; a different id clears unitMeasured.
    /// </summary>
    int measuredMatch = int.MinValue;

    /// <summary>
    /// Returns null when the ending effects are switched off. Otherwise it reuses a component
    /// already on the duel, so calling Install twice does not stack effects.
    /// </summary>
    public static MM2MatchPerformanceFX Install(MM2Duel duel) {
      if (duel == null || Disabled) return null;
      MM2MatchPerformanceFX fx = duel.GetComponent<MM2MatchPerformanceFX>();
      if (fx == null) fx = duel.gameObject.AddComponent<MM2MatchPerformanceFX>();
      fx.duel = duel;
      return fx;
    }

    static bool HasArg(string arg) {
      return Array.IndexOf(Args, arg) >= 0;
    }

    /// <summary>
    /// A fallen unit counts as Fallen whichever side won, while a living unit is a Victor only when
    /// a winner exists and it is on that side.
    /// </summary>
    public static Role RoleOf(bool finished, int winner, int side, bool living) {
      if (!finished) return Role.None;
      if (!living) return Role.Fallen;
      if (winner < 0 || side != winner) return Role.None;
      return Role.Victor;
    }

    /// <summary>
    /// Cubic smoothstep from a to b. When b is not after a, it becomes a hard step at b, so there
    /// is no division by zero.
    /// </summary>
    public static float Smooth(float a, float b, float t) {
      if (b <= a) return t >= b ? 1f : 0f;
      float x = Mathf.Clamp01((t - a) / (b - a));
      return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Rises over a..b and falls over c..d. For example, with StampAlpha at t = 2.125 the fall is
    /// halfway, giving 1 × 0.5 = 0.5.
    /// </summary>
    public static float Envelope(float t, float a, float b, float c, float d) {
      return Smooth(a, b, t) * (1f - Smooth(c, d, t));
    }

    public static float StampAlpha(float t) {
      return Envelope(t, 0f, StampIn, StampHoldEnd, StampOut);
    }

    /// <summary>
    /// Ease-out cubic "press" from 1.14 down to 1 over PressSeconds. For example, at t = 0.14, k =
    /// 0.5 and becomes 0.875, so the scale is 1 + 0.14 × 0.125 = 1.0175.
    /// </summary>
    public static float StampScale(float t, bool reduced) {
      if (reduced) return 1f;
      float k = Mathf.Clamp01(t / PressSeconds);
      k = 1f - (1f - k) * (1f - k) * (1f - k);
      return 1f + 0.14f * (1f - k);
    }

    public static float GlowAlpha(float t) {
      return Envelope(t, 0.1f, 0.4f, 1.4f, StampOut);
    }

    public static float PoolAlpha(float t) {
      return Smooth(0f, PoolIn, t);
    }

    /// <summary>
    /// With reduced effects the route appears all at once at RouteStart instead of drawing along.
    /// </summary>
    public static float RouteReveal(float t, bool reduced) {
      if (reduced) return t >= RouteStart ? 1f : 0f;
      return Smooth(RouteStart, RouteStart + RouteTravel, t);
    }

    public static float RouteAlpha(float t) {
      return Envelope(t, RouteStart, 0.65f, StampHoldEnd, StampOut);
    }

    /// <summary>
    /// Delays units whose index within their team is odd by WinnerStagger. With team size 2, units
    /// 1 and 3 start 0.15 s late while units 0 and 2 start on time.
    /// </summary>
    public static float StaggerOf(int unit, int teamSize) {
      if (teamSize <= 1 || unit < 0 || ((unit % teamSize) & 1) != 1) return 0f;
      return WinnerStagger;
    }

    /// <summary>
    /// Integer bit mixer; multiplications wrap modulo 2^32.
    /// </summary>
    static uint Hash(uint x) {
      x ^= x >> 16;
      x *= 2146121005u;
      x ^= x >> 15;
      x *= 2221713035u;
      x ^= x >> 16;
      return x;
    }

    /// <summary>
    /// Deterministic value in [0, 1) from the low 24 bits of the hash. The channel k keeps each
    /// property of one particle independent, and the int products wrap in unchecked arithmetic.
    /// </summary>
    public static float Rand(int seed, int i, int k) {
      uint h = Hash((uint)(seed * 73856093 ^ i * 19349663 ^ k * 83492791));
      return (h & 0xFFFFFFu) / 16777216f;
    }

    /// <summary>
    /// Returns false outside the spark's lifetime. Spark i starts at 0.2 + 0.035i and lives 1 to
    /// 1.35 s.
    /// </summary>
    public static bool Spark(int seed, int i, float t, Vector2 centre, float radius, float feet,
      out Vector2 p, out float alpha, out float size) {
      p = centre;
      alpha = 0f;
      size = 0f;
      float start = SparkStart + i * SparkStagger;
      float life = Mathf.Lerp(1f, SparkMaxLife, Rand(seed, i, 0));
      float u = (t - start) / life;
      if (u <= 0f || u >= 1f) return false;
      // Spreads the sparks by index across a 35° to 145° fan, so they lean upward and mostly do
      // not overlap.
      float angle = Mathf.Lerp(35f, 145f, (i + 0.2f + 0.6f * Rand(seed, i, 1)) / SparkCount) * Mathf.Deg2Rad;
      Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
      float speed = Mathf.Lerp(0.55f, 1f, Rand(seed, i, 2));
      float age = t - start;
      // Outward distance eases toward speed / 2.2 and never exceeds it. The extra upward bias and
      // a quadratic drop give the arc, and the clamp below keeps sparks above the floor.
      float travel = speed * (1f - Mathf.Exp(-2.2f * age)) / 2.2f;
      p = centre + dir * radius + (dir + Vector2.up * 0.3f) * travel + Vector2.down * (0.3f * age * age);
      p.y = Mathf.Max(p.y, feet + 0.05f);
      alpha = SparkMaxAlpha * Mathf.Sin(Mathf.PI * u);
      // Shrinks to 65 % of its starting size by the end of life, while alpha follows a half sine
      // that peaks at mid-life.
      size = Mathf.Lerp(0.07f, 0.12f, Rand(seed, i, 3)) * (1f - 0.35f * u);
      return true;
    }

    /// <summary>
    /// Wisp i starts at 0.15 + 0.3i and lives 1.6 s, so with three wisps the last one ends at 2.35.
    /// It rises at 0.32 per second with a fixed sideways drift of up to ±0.25 plus a sine sway, and
    /// it grows from 0.16 to 0.34.
    /// </summary>
    public static bool WispAt(int seed, int i, float t, Vector2 origin,
      out Vector2 p, out float alpha, out float size) {
      p = origin;
      alpha = size = 0f;
      float start = WispStart + i * WispStep;
      float u = (t - start) / WispLife;
      if (u <= 0f || u >= 1f) return false;
      float age = t - start;
      float drift = Rand(seed, i, 5) * 2f - 1f;
      p = origin + new Vector2(drift * 0.25f + 0.12f * Mathf.Sin(age * 2.1f + i), 0.32f * age);
      alpha = WispMaxAlpha * Mathf.Sin(Mathf.PI * u);
      size = Mathf.Lerp(0.16f, 0.34f, u);
      return true;
    }

    /// <summary>
    /// Quadratic Bézier whose control point sits midway and above the higher end. The lift grows
    /// with horizontal gap: a gap of 10 gives 0.6 + 0.8 = 1.4, capped to the range 0.6 to 2.2.
    /// </summary>
    public static Vector3 RoutePoint(Vector3 a, Vector3 b, float u) {
      float lift = Mathf.Clamp(0.6f + 0.08f * Mathf.Abs(b.x - a.x), 0.6f, 2.2f);
      Vector3 control = new Vector3((a.x + b.x) * 0.5f, Mathf.Max(a.y, b.y) + lift, (a.z + b.z) * 0.5f);
      float v = 1f - u;
      return v * v * a + 2f * v * u * control + u * u * b;
    }

    /// <summary>
    /// A new match id resets the clock. Opening the menu hides the effect, and over a finished
    /// match it also marks the session Spent, so after closing the clock jumps to the 3.6 s end,
    /// where only the fallen pools remain. An unfinished match rewinds to zero, and negative dt
    /// never moves time backward.
    /// </summary>
    public static void Step(ref Session s, int match, bool finished, bool menuOpen, float dt) {
      if (match != s.Match) s = new Session { Match = match };
      if (menuOpen) {
        if (finished) s.Spent = true;
        s.Showing = false;
        return;
      }
      if (!finished) {
        s.Showing = false;
        s.Time = 0f;
        s.Spent = false;
        return;
      }
      s.Showing = true;
      const float end = 3.6f;
      s.Time = s.Spent ? end : Mathf.Min(end, s.Time + Mathf.Max(0f, dt));
    }

    public bool Showing                                            { get { return session.Showing; } }
    public float SessionTime                                       { get { return session.Time; } }
    /// <summary>
    /// Quads in the last built mesh; zero whenever hidden.
    /// </summary>
    public int DrawnQuads                                          { get; private set; }

    /// <summary>
    /// AddComponent in Install runs Awake before duel is assigned, so this lookup covers that path
    /// and any component placed by hand.
    /// </summary>
    void Awake() {
      if (duel == null) duel = GetComponent<MM2Duel>();
    }

    /// <summary>
    /// Built lazily on first show. The holder sits at the world origin with no rotation, so the
    /// batch's positions land where they are written.
    /// </summary>
    void EnsureRenderer() {
      if (holder != null) return;
      holder = new GameObject("MM2 match performance FX");
      holder.transform.SetParent(transform, false);
      holder.transform.position = Vector3.zero;
      holder.transform.rotation = Quaternion.identity;
      batch = new MM2FxBatch();
      holder.AddComponent<MeshFilter>().sharedMesh = batch.Mesh;
      meshRenderer = holder.AddComponent<MeshRenderer>();
      meshRenderer.sharedMaterials = MM2FxBatch.Materials;
      meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
      meshRenderer.receiveShadows = false;
      meshRenderer.enabled = false;
    }

    void Hide() {
      if (meshRenderer != null) meshRenderer.enabled = false;
      DrawnQuads = 0;
    }

    /// <summary>
    /// Nothing shows before the first turn; TurnNumber above zero is required before the clock is
    /// stepped.
    /// </summary>
    void LateUpdate() {
      if (duel == null || duel.TurnNumber <= 0) {
        Hide();
        return;
      }
      Step(ref session, duel.MatchId, duel.IsFinished, duel.MenuOpen, Time.deltaTime);
      if (!session.Showing) {
        Hide();
        return;
      }
      EnsureRenderer();
      if (measuredMatch != duel.MatchId) {
        Array.Clear(unitMeasured, 0, MaxUnits);
        measuredMatch = duel.MatchId;
      }
      Draw();
    }

    /// <summary>
    /// Runs before the null check in Draw, so a unit whose object vanished or changed drops its
    /// cached components and measurements.
    /// </summary>
    void Bind(int i, GameObject go) {
      if (unitObject[i] == go) return;
      unitObject[i] = go;
      unitMeasured[i] = false;
      unitRenderers[i] = go != null ? go.GetComponentsInChildren<Renderer>() : null;
      unitMotion[i] = go != null ? go.GetComponent<MM2CarrierMotion>() : null;
      unitRead[i] = go != null ? go.GetComponent<MM2CarrierReadability>() : null;
    }

    /// <summary>
    /// Union of enabled, non-particle renderer bounds, measured once per binding. Defaults (scaled
    /// 2.2 height, 1.2 width, no offset) stay unless the union is finite and taller than 0.2;
    /// height is measured from the visual feet and clamped.
    /// </summary>
    void Measure(int i, Vector3 root, float feet) {
      if (unitMeasured[i]) return;
      unitMeasured[i] = true;
      float height = 2.2f * MM2CameraFraming.CarrierHeightScale;
      float width = 1.2f;
      float dx = 0f;
      Renderer[] renderers = unitRenderers[i];
      if (renderers != null) {
        bool any = false;
        Bounds bounds = default(Bounds);
        foreach (Renderer r in renderers) {
          if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
          if (!any) {
            bounds = r.bounds;
            any = true;
          } else {
            bounds.Encapsulate(r.bounds);
          }
        }
        if (any && MM2Ballistics.Finite(bounds.size.y) && bounds.size.y > 0.2f) {
          height = Mathf.Clamp(bounds.max.y - feet, 0.8f, 4f);
          width = Mathf.Clamp(bounds.size.x, 0.6f, 3f);
          dx = Mathf.Clamp(bounds.center.x - root.x, -0.6f, 0.6f);
        }
      }
      unitHeight[i] = height;
      unitWidth[i] = width;
      unitDx[i] = dx;
    }

    /// <summary>
    /// Prefers the ending motion's feet and fall-out state, and otherwise the readability drop in
    /// rigid fallback. Non-finite feet hide the unit. It returns false only when the root position
    /// itself is non-finite.
    /// </summary>
    bool VisualFeet(int i, Vector3 root, out float feet, out bool hidden, out bool airborne) {
      hidden = airborne = false;
      feet = root.y;
      MM2CarrierMotion motion = unitMotion[i];
      if (motion != null && motion.EndingPhase != "none") {
        feet = motion.EndingVisualFeetY;
        hidden = motion.EndingFellOut;
        airborne = motion.EndingAirborne > 0.5f;
      } else if (unitRead[i] != null && unitRead[i].RigidFallback) {
        feet = root.y - unitRead[i].CosmeticDrop;
      }
      if (!MM2Ballistics.Finite(feet)) {
        feet = root.y;
        hidden = true;
      }
      return MM2Ballistics.Finite(root.x) && MM2Ballistics.Finite(root.y);
    }

    void Draw() {
      Camera cam = duel.ArenaCamera;
      Vector3 toCamera = cam != null ? -cam.transform.forward : Vector3.back;
      bool reduced = ReducedEffects;
      // Seeds mix the duel seed with the match id, so sparks and wisps vary between matches but
      // stay stable within one.
      int units = Mathf.Min(duel.UnitCount, MaxUnits);
      int victors = 0;
      int matchSeed = duel.Seed ^ duel.MatchId * 7919;
      batch.Begin();
      for (int unit = 0; unit < units; unit++) {
        GameObject go = duel.CarrierObject(unit);
        Bind(unit, go);
        if (go == null || !go.activeInHierarchy) continue;
        int side = duel.SideOf(unit);
        // Passes finished as true because Step has already required a finished match for Showing.
        Role role = RoleOf(true, duel.Winner, side, duel.Living(unit));
        if (role == Role.None) continue;
        Vector3 root = go.transform.position;
        float feet;
        bool hidden, airborne;
        if (!VisualFeet(unit, root, out feet, out hidden, out airborne)) continue;
        Measure(unit, root, feet);
        // Only victors are staggered; fallen marks run on the plain session time.
        float t = session.Time - (role == Role.Victor ? StaggerOf(unit, duel.TeamSize) : 0f);
        float x = root.x + unitDx[unit];
        float height = unitHeight[unit];
        Color ink = Color.Lerp(TeamInk[side & 1], Ivory, 0.45f);
        int seed = matchSeed + unit * 131;
        // Hidden units are still measured above, so cached sizes are ready if they reappear.
        if (hidden) continue;
        if (role == Role.Victor) {
          // Stamp radius follows unit height. A 2.2 tall unit gives 1.364 before the press scale,
          // clamped to 0.9 to 1.8.
          float radius = Mathf.Clamp(height * 0.62f, 0.9f, 1.8f) * StampScale(t, reduced);
          Vector3 centre = new Vector3(x, feet + height * 0.5f, root.z);
          // Stamp sits slightly behind the unit and sparks in front, along the camera direction,
          // so the unit stays readable between them.
          Vector3 back = centre - toCamera * 0.25f;
          Vector3 front = centre + toCamera * 0.3f;
          float stampAlpha = StampAlpha(t) * StampMaxAlpha;
          float away = AwayFromOpponents(unit, root.x);
          if (stampAlpha > 0.002f) Stamp(back, radius, feet + 0.04f, ink, stampAlpha, away);
          float glowAlpha = GlowAlpha(t) * GlowMaxAlpha;
          // No ground glow or pool under airborne units, since they are not on the floor.
          if (glowAlpha > 0.002f && !airborne) {
            Color glow = Color.Lerp(Gold, TeamInk[side & 1], 0.35f);
            glow.a = glowAlpha;
            Vector3 ground = new Vector3(x, feet + 0.05f, root.z) + toCamera * 0.3f;
            batch.Streak(ground - Vector3.right * unitWidth[unit] * 0.8f, ground + Vector3.right * unitWidth[unit] * 0.8f,
              0.14f, 0.14f, glow, glow, true);
          }
          if (!reduced) {
            for (int i = 0; i < SparkCount; i++) {
              Vector2 p;
              float alpha, size;
              if (!Spark(seed, i, t, new Vector2(centre.x, centre.y), radius, feet, out p, out alpha, out size)) continue;
              Color spark = Color.Lerp(Gold, Ivory, Rand(seed, i, 4) * 0.6f);
              spark.a = alpha;
              batch.Sprite(new Vector3(p.x, p.y, front.z), size, 0f, spark, true);
            }
          }
          if (victors < MaxUnits) {
            // Route anchor is just above the top of the stamp ring.
            victorTop[victors] = back + Vector3.up * radius * 1.02f;
            victorX[victors] = centre.x;
            victorOrder[victors] = victors;
            victors++;
          }
        } else {
          if (!airborne) {
            float poolAlpha = PoolAlpha(session.Time) * PoolMaxAlpha;
            if (poolAlpha > 0.002f) {
              Color pool = Shade;
              pool.a = poolAlpha;
              Vector3 ground = new Vector3(x, feet + 0.03f, root.z) + toCamera * 0.05f;
              float half = Mathf.Clamp(unitWidth[unit] * 0.55f, 0.5f, 1.1f);
              batch.Streak(ground - Vector3.right * half, ground + Vector3.right * half, 0.09f, 0.09f, pool, pool, false);
            }
          }
          if (!reduced) {
            for (int i = 0; i < WispCount; i++) {
              Vector2 p;
              float alpha, size;
              if (!WispAt(seed, i, session.Time, new Vector2(x, feet + height * 0.55f), out p, out alpha, out size)) continue;
              Color wisp = Wisp;
              wisp.a = alpha;
              batch.Sprite(new Vector3(p.x, p.y, root.z) + toCamera * 0.3f, size, 0f, wisp, false);
            }
          }
        }
      }
      if (victors >= 2) Route(victors, reduced);
      batch.End();
      // Counts four vertices per quad; the renderer is switched off for an empty batch.
      DrawnQuads = batch.Mesh.vertexCount / 4;
      meshRenderer.enabled = DrawnQuads > 0;
    }

    /// <summary>
    /// Sign that sends the stamp's trailing lines away from the nearest opponent. With no opponent,
    /// the side's facing from MM2Handedness decides instead.
    /// </summary>
    float AwayFromOpponents(int unit, float x) {
      int opponent = duel.NearestOpponent(unit);
      if (opponent < 0) {
        return MM2Handedness.SideFacesRight(duel.SideOf(unit), duel.HumanOnRight) ? -1f : 1f;
      }
      return duel.CarrierPosition(opponent).x >= x ? -1f : 1f;
    }

    /// <summary>
    /// Three layers: a dotted outer ring, a solid inner ring, and three rows of wavy trailing
    /// lines. Any piece too close to the floor is skipped, so the stamp looks cut off by the
    /// ground.
    /// </summary>
    void Stamp(Vector3 c, float r, float floorY, Color ink, float alpha, float away) {
      Color line = ink;
      line.a = alpha * 0.8f;
      Color dot = ink;
      dot.a = alpha;
      for (int i = 0; i < 30; i++) {
        float angle = (i + 0.5f) / 30f * Mathf.PI * 2f;
        Vector3 p = c + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * r;
        if (p.y > floorY + 0.04f) batch.Sprite(p, 0.085f * r, 0f, dot, false);
      }
      float inner = r * 0.86f;
      for (int i = 0; i < 40; i++) {
        float a0 = i / 40f * Mathf.PI * 2f;
        // Each segment spans 1.6 steps, so neighbours overlap and the inner ring reads as
        // unbroken.
        float a1 = (i + 1.6f) / 40f * Mathf.PI * 2f;
        Vector3 p0 = c + new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f) * inner;
        Vector3 p1 = c + new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f) * inner;
        if (p0.y > floorY && p1.y > floorY) batch.Streak(p0, p1, 0.022f, 0.022f, line, line, false);
      }
      for (int row = 0; row < 3; row++) {
        // Rows sit 0.18, 0.38 and 0.58 radii above centre. Each starts at the ring edge on the
        // away side, runs outward 0.75 radii in 8 pieces with one sine wobble, and fades to 45 %
        // alpha.
        float y = c.y + r * (0.18f + 0.2f * row);
        if (y <= floorY + 0.05f) continue;
        float x0 = c.x + away * Mathf.Sqrt(Mathf.Max(0f, r * r - (y - c.y) * (y - c.y))) * 0.92f;
        Vector3 prev = new Vector3(x0, y, c.z);
        for (int s = 1; s <= 8; s++) {
          float u = s / 8f;
          Vector3 next = new Vector3(x0 + away * u * 0.75f * r, y + Mathf.Sin(u * Mathf.PI * 2f) * 0.05f * r, c.z);
          Color fade = line;
          fade.a *= 1f - 0.55f * u;
          batch.Streak(prev, next, 0.02f, 0.02f, fade, fade, false);
          prev = next;
        }
      }
    }

    void Route(int count, bool reduced) {
      // Sorts the positions and carries the victor indices along, so the route chains victors from
      // left to right.
      Array.Sort(victorX, victorOrder, 0, count);
      float t = session.Time;
      float reveal = RouteReveal(t, reduced);
      float alpha = RouteAlpha(t) * StampMaxAlpha * 0.9f;
      if (alpha <= 0.002f || reveal <= 0f) return;
      Color ink = Color.Lerp(TeamInk[duel.Winner & 1], Ivory, 0.55f);
      for (int i = 0; i + 1 < count; i++) {
        Vector3 from = victorTop[victorOrder[i]];
        Vector3 to = victorTop[victorOrder[i + 1]];
        // Dot count follows the gap at about one per 0.32 units, clamped to 8 to 60. Every link
        // reveals from its left end at the same rate.
        int steps = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(to.x - from.x) / 0.32f), 8, 60);
        for (int s = 0; s <= steps; s++) {
          float u = (float)s / steps;
          if (u > reveal) break;
          bool end = s == 0 || s == steps;
          Color dot = ink;
          dot.a = alpha * (end ? 1f : 0.8f);
          batch.Sprite(RoutePoint(from, to, u), end ? 0.12f : 0.07f, 0f, dot, false);
        }
      }
    }

    void OnDisable() {
      Hide();
    }

    /// <summary>
    /// The mesh is created in code, so it is destroyed here along with its holder.
    /// </summary>
    void OnDestroy() {
      if (batch != null && batch.Mesh != null) Destroy(batch.Mesh);
      if (holder != null) Destroy(holder);
    }
  }
}
