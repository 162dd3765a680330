/*
 * Animates a short-lived impact at one point: template rocks, sparks, soil chips and dust
 * billboards, plus a flash point light. Spawn keeps at most MaxLive instances by destroying the
 * oldest, then Setup draws every particle from a System.Random in a fixed order, so the same seed
 * and inputs give the same starting layout. Update steps the physics in slices of at most 1/60 s,
 * and Rebuild then rewrites the rubble mesh and the FX batch from the current state. Once age
 * reaches lifetime, the instance leaves the shared list and destroys itself. A paused
 * PresentationOwner freezes all of it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// Deterministic, non-destructive rubble and FX for one impact point.
    public class MM2Impact : MonoBehaviour
    {
        const float Gravity = 9.8f;
        /// <summary>
        /// Setup replaces this with RubbleSeconds when rubble is enabled.
        /// </summary>
        float lifetime = FxSeconds;
        public const float FxSeconds = 1.15f;
        public const float RubbleSeconds = 3.2f;
        const int MaxLive = 5;
        /// <summary>
        /// Shared by all instances in spawn order, so index 0 is the oldest and is evicted first.
        /// </summary>
        static readonly List<MM2Impact> live = new List<MM2Impact>();

        Vector3 origin;
        float radius, age;
        /// <summary>
        /// av is in degrees per second because Step applies it through Quaternion.Euler. Once
        /// settled is set, the rock is never updated again.
        /// </summary>
        struct Rock { public Vector3 p, vel, av; public Quaternion q; public float s; public int tpl; public bool settled; }
        struct Mote { public Vector3 p, vel; public float age, life, size, spin, ang; public Color c; public bool landed; }
        Rock[] rocks;
        Mote[] sparks;
        Mote[] dust;
        Mote[] chips;
        Light flashLight;
        Mesh rockMesh;
        MM2FxBatch fx;

        // Cached so per-frame rebuilds do not reallocate.
        readonly List<Vector3> rv = new List<Vector3>(), rn = new List<Vector3>();
        readonly List<Vector2> ruv = new List<Vector2>();
        readonly List<int> rt0 = new List<int>(), rt1 = new List<int>();
        /// <summary>
        /// Takes world x and z and returns the ground height.
        /// </summary>
        Func<float, float, float> groundQuery;
        bool withRubble = true;
        // Source-material identity for the rubble chips (defaults are the procedural palette).
        Color soilTint = MM2Terrain.SoilColor, crustTint = MM2Terrain.CrustColor, dustTint = new Color(.72f, .58f, .44f);

        public static int LiveCount => live.Count;
        public int RockCount => rocks == null ? 0 : rocks.Length;   // broken rubble chunks
        public int ChipCount => chips == null ? 0 : chips.Length;   // adaptive fragments being thrown
        public float Lifetime => lifetime;   // seconds from spawn to retirement

        // Ownership link: the duel whose round spawned this impact. AdvancePresentation polls
        // PresentationOwner.OfflinePresentationPaused, so a pause freezes the debris; null keeps
        // the self-advancing lifetime.
        public MM2Duel PresentationOwner { get; set; }
        public bool PresentationActive => isActiveAndEnabled && age < lifetime;

        /// Tinted soil and exposed-crust parts so adjacent knocked-out chunks read as different material.
        /// Null colors keep the procedural palette; ground is optional.
        public static MM2Impact Spawn(Vector3 point, float radius, int seed,
                                      Func<float, float, float> ground = null, bool rubble = true,
                                      Color? soil = null, Color? crust = null, Color? dustColor = null)
        {
            // Evicts the oldest instances until there is room. Entries that Unity already treats
            // as destroyed compare equal to null and are only dropped from the list.
            while (live.Count >= MaxLive)
            {
                var old = live[0];
                live.RemoveAt(0);
                if (old != null) Destroy(old.gameObject);
            }
            var go = new GameObject("MM2Impact");
            // Rock and FX vertices are built in world coordinates, and the child objects keep a
            // zero local offset, so the root must stay at the origin with no rotation or scale.
            go.transform.position = Vector3.zero;
            var impact = go.AddComponent<MM2Impact>();
            impact.groundQuery = ground;
            impact.withRubble = rubble;
            if (soil.HasValue) impact.soilTint = soil.Value;
            if (crust.HasValue) impact.crustTint = crust.Value;
            if (dustColor.HasValue) impact.dustTint = dustColor.Value;
            // Radius is clamped to at least 0.3, which keeps the rock count, light range and
            // sprite sizes positive.
            impact.Setup(point, Mathf.Max(0.3f, radius), seed);
            live.Add(impact);
            return impact;
        }

        public static void ClearAll()
        {
            foreach (var i in live) if (i != null) Destroy(i.gameObject);
            live.Clear();
        }

        void Setup(Vector3 point, float r, int seed)
        {
            origin = point;
            radius = r;
            lifetime = withRubble ? RubbleSeconds : FxSeconds;
            // Every draw comes from this generator in sequence, so reordering or adding draws
            // changes the layout for a given seed.
            var rng = new System.Random(seed);
            float R() => (float)rng.NextDouble();

            // A radius of 2.5 gives power 1. Sparks and chips scale their speed by the square root
            // of power; dust speed and chip size scale linearly.
            float power = r / 2.5f;
            // For example, r = 2 gives 14 + 6 = 20 rocks. With rubble off the count is 0, so rock
            // stepping and meshing do nothing.
            int count = withRubble ? 14 + (int)(r * 3f) : 0;   // rubble is a crate-impact lingerer, not a strike footprint
            rocks = new Rock[count];
            for (int i = 0; i < count; i++)
            {
                // An angle between 20 and 160 degrees keeps the sine positive, so every rock
                // starts moving upward.
                float ang = Mathf.Lerp(20f, 160f, R()) * Mathf.Deg2Rad;   // up-and-outward arc
                float up = 3f + R() * 6.5f;
                // The first five rocks get scale 0.28 to 0.50; the rest get 0.09 to 0.23.
                bool big = i < 5;
                rocks[i] = new Rock
                {
                    p = point + new Vector3((R() - 0.5f) * r * 0.8f, R() * 0.3f, -0.6f + (R() - 0.5f) * 1.6f),
                    vel = new Vector3(Mathf.Cos(ang) * up * 0.8f, Mathf.Sin(ang) * up, (R() - 0.65f) * 3.5f),
                    av = new Vector3(R() - 0.5f, R() - 0.5f, R() - 0.5f) * 900f,
                    q = Quaternion.Euler(R() * 360f, R() * 360f, R() * 360f),
                    s = big ? 0.28f + R() * 0.22f : 0.09f + R() * 0.14f,
                    tpl = rng.Next(MM2RockShapes.Count),
                };
            }
            int sparkCount = 22;
            sparks = new Mote[sparkCount];
            for (int i = 0; i < sparkCount; i++)
            {
                // y is drawn from 0 to 1.1 and z is kept narrow, so sparks spray upward and
                // sideways before being normalized.
                var d = new Vector3(R() * 2f - 1f, R() * 1.1f, (R() - 0.5f) * 0.6f).normalized;
                sparks[i] = new Mote {
                    p = point, vel = d * (5f + R() * 8f) * Mathf.Sqrt(power),
                    life = 0.12f + R() * 0.28f,
                    c = Color.Lerp(new Color(1f, .85f, .45f), new Color(1f, .45f, .12f), R()),
                };
            }
            // Source-material identity: chips derive from the soil and exposed crust tints,
            // keeping layered terrain perceptible after it fractures.
            var soil = soilTint;
            var crust = crustTint;
            // Pure-FX impacts throw 18 chips instead of 10 to make up for having no rocks.
            int chipCount = withRubble ? 10 : 18;
            chips = new Mote[chipCount];
            for (int i = 0; i < chipCount; i++)
            {
                float ang = Mathf.Lerp(25f, 155f, R()) * Mathf.Deg2Rad;
                float sp = (2.5f + R() * 4f) * Mathf.Sqrt(power);
                // Blends from darkened soil toward crust (with a 30% draw) or full soil, by up to
                // 0.7. Alpha is reset because scaling a Color also scales its alpha.
                var col = Color.Lerp(soil * 0.55f, R() < 0.3f ? crust * 0.8f : soil, R() * 0.7f);
                col.a = 1f;
                chips[i] = new Mote
                {
                    p = point + new Vector3((R() - 0.5f) * r * 0.35f, 0.05f, -0.75f),
                    vel = new Vector3(Mathf.Cos(ang) * sp, Mathf.Sin(ang) * sp, -0.2f * R()),
                    life = 0.7f + R() * 0.35f,
                    size = (0.045f + R() * 0.07f) * power,
                    spin = (R() - 0.5f) * 30f, ang = R() * 6.28f, c = col,
                };
            }
            int dustN = 14;
            dust = new Mote[dustN];
            for (int i = 0; i < dustN; i++)
            {
                float ang = Mathf.Lerp(10f, 170f, R()) * Mathf.Deg2Rad;
                // Dust speed scales linearly with power; Step then brakes it hard.
                float sp = (2.6f + R() * 2.8f) * power;
                dust[i] = new Mote
                {
                    p = point + new Vector3((R() - 0.5f) * r * 0.6f, 0.1f, -0.9f),
                    vel = new Vector3(Mathf.Cos(ang) * sp * 1.2f, Mathf.Sin(ang) * sp * 0.8f + 0.4f, -0.3f),
                    life = 0.75f + R() * 0.35f,
                    size = 0.6f + R() * 0.55f,
                    spin = (R() - 0.5f) * 1.5f, ang = R() * 6.28f,
                    c = Color.Lerp(soil, dustTint, 0.35f + R() * 0.4f),
                };
            }

            var ls = new GameObject("MM2ImpactLight");
            ls.transform.SetParent(transform, false);
            // Placed above the point and offset toward negative z.
            ls.transform.position = point + new Vector3(0, 0.6f, -1.4f);
            flashLight = ls.AddComponent<Light>();
            flashLight.type = LightType.Point;
            flashLight.color = new Color(1f, 0.66f, 0.3f);
            flashLight.range = r * 4f;
            // Starts dark; Rebuild sets the intensity from age.
            flashLight.intensity = 0f;
            flashLight.shadows = LightShadows.None;

            rockMesh = new Mesh { name = "MM2ImpactRubble" };
            rockMesh.MarkDynamic();
            var rgo = new GameObject("MM2Rubble");
            rgo.transform.SetParent(transform, false);
            rgo.AddComponent<MeshFilter>().sharedMesh = rockMesh;
            var rmr = rgo.AddComponent<MeshRenderer>();
            // Broken chunks wear the soil/crust materials of the active terrain, else the fallback palette.
            var chipMats = MM2Terrain.Active != null ? MM2Terrain.Active.Materials : null;
            // Submesh 0 holds crust-flagged triangles and submesh 1 the rest, so material slot 0
            // must be the crust material.
            rmr.sharedMaterials = chipMats != null ? new[] { chipMats[0], chipMats[1] } : MM2RockShapes.FallbackMaterials;

            fx = new MM2FxBatch();
            var fgo = new GameObject("MM2ImpactFx");
            fgo.transform.SetParent(transform, false);
            fgo.AddComponent<MeshFilter>().sharedMesh = fx.Mesh;
            var fr = fgo.AddComponent<MeshRenderer>();
            fr.sharedMaterials = MM2FxBatch.Materials;
            fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Builds the meshes at age 0 so the first rendered frame already has geometry.
            Rebuild();
        }

        // Height under a point: the caller's query if given, else the live terrain.
        float Ground(float x, float z)
        {
            // When a caller query is set, it fully replaces the rules below.
            if (groundQuery != null) return groundQuery(x, z);
            if (z < -1.3000001f) return -25f;   // cliff floor: well past the bin pallet
            var t = MM2Terrain.Active;
            // Terrain height depends on x only. With no terrain, the floor sits one radius below
            // the impact.
            return t != null ? t.HeightAt(x) : origin.y - radius;
        }
        // Chips land on the terrain under their own x, queried at the impact's z.
        float ChipGround(float x) => Ground(x, origin.z);

        void Update()
        {
            // Capping dt at 0.1 s limits a long frame to 6 slices. A false return means lifetime
            // has run out.
            if (!AdvancePresentation(Mathf.Min(Time.deltaTime, 0.1f))) Destroy(gameObject);
        }

        // One frame's worth of motion, stepped in <=60Hz slices. While the owning duel holds this
        // presentation paused, hold still and keep the debris alive.
        bool AdvancePresentation(float dt)
        {
            if (PresentationOwner != null && PresentationOwner.OfflinePresentationPaused) return true;
            // For example, dt = 0.05 gives 3 slices of about 0.0167 s. dt = 0 gives no slices and
            // no ageing.
            int steps = Mathf.CeilToInt(dt / (1f / 60f));
            float sd = steps > 0 ? dt / steps : 0f;
            for (int s = 0; s < steps; s++) Step(sd);
            // Removed from the shared list here; Update then destroys the object, and Rebuild is
            // skipped.
            if (age >= lifetime) { live.Remove(this); return false; }
            Rebuild();
            return true;
        }

        void Step(float dt)
        {
            age += dt;
            for (int i = 0; i < rocks.Length; i++)
            {
                ref var k = ref rocks[i];
                if (k.settled) continue;
                k.vel.y -= Gravity * dt;
                k.p += k.vel * dt;
                k.q = Quaternion.Euler(k.av * dt) * k.q;
                // Lifts the floor by 0.55 of the rock's scale so the rock rests on its surface
                // rather than its centre.
                float floor = Ground(k.p.x, k.p.z) + k.s * 0.55f;
                if (k.p.y < floor)
                {
                    k.p.y = floor;
                    // Falling faster than 1.2 bounces the rock back at 32% with damped horizontal
                    // and spin speeds. Anything slower settles it for good, even if the ground
                    // later changes.
                    if (k.vel.y < -1.2f) { k.vel.y *= -0.32f; k.vel.x *= 0.6f; k.vel.z *= 0.6f; k.av *= 0.55f; }
                    else { k.vel = Vector3.zero; k.av = Vector3.zero; k.settled = true; }
                }
            }
            for (int i = 0; i < sparks.Length; i++)
            {
                ref var m = ref sparks[i];
                m.age += dt;
                m.vel.y -= Gravity * dt;
                // Linear drag; at a 1/60 s slice each step keeps about 96% of the velocity.
                m.vel *= 1f - 2.2f * dt;
                m.p += m.vel * dt;
            }
            // debris settles on the terrain it was thrown from; dust stays airborne
            for (int i = 0; i < chips.Length; i++)
            {
                ref var m = ref chips[i];
                m.age += dt;
                if (m.landed) continue;
                // Chips fall at 1.4 times Gravity so they land quickly.
                m.vel.y -= 13.72f * dt;
                m.vel *= 1f - 0.4f * dt;
                m.p += m.vel * dt;
                m.ang += m.spin * dt;
                float floor = ChipGround(m.p.x) + m.size * 0.4f;
                // Only a descending chip older than 0.05 s can land, so chips spawned at floor
                // height are not caught during their first slices.
                if (m.vel.y < 0f && m.p.y < floor && m.age > 0.05f)
                {
                    m.p.y = floor;
                    // A landed chip keeps at most 0.18 s of remaining life, so it fades out soon
                    // after coming to rest.
                    if (m.vel.y < -2.5f) { m.vel.y *= -0.22f; m.vel.x *= 0.45f; m.spin *= 0.5f; }
                    else { m.vel = Vector3.zero; m.landed = true; m.life = Mathf.Min(m.life, m.age + 0.18f); }
                }
            }
            for (int i = 0; i < dust.Length; i++)
            {
                ref var m = ref dust[i];
                m.age += dt;
                // Heavy drag and light gravity keep the dust hanging in the air.
                m.vel *= 1f - 4.5f * dt;
                m.vel.y -= 0.9f * dt;
                m.p += m.vel * dt;
                m.ang += m.spin * dt;
            }
        }

        void Rebuild()
        {
            // The flash ramps up linearly over 15 ms, then decays with rate 12. At age 0.2 the
            // value is about 0.11 (intensity about 0.87), and the light switches off at about age
            // 0.4.
            float flash = age < 0.015f ? age / 0.015f : Mathf.Exp(-(age - 0.015f) * 12f);
            flashLight.intensity = 8f * flash;
            flashLight.enabled = flash > 0.01f;

            rv.Clear(); rn.Clear(); ruv.Clear(); rt0.Clear(); rt1.Clear();
            // Stays at 1 until the last 0.9 s, then falls linearly. With lifetime 3.2 and age
            // 2.75, the scale is 0.5.
            float fadeScale = Mathf.Clamp01((lifetime - age) / 0.9f);   // settled rubble fades with the rest
            for (int ri = 0; ri < rocks.Length; ri++)
            {
                var rock = rocks[ri];
                var sh = MM2RockShapes.Get(rock.tpl);
                float s = rock.s * fadeScale;      // settled rubble fades with the rest at the end of the window
                // Shrunken rocks are skipped so they add no vertices.
                if (s < 0.005f) continue;
                int b = rv.Count;
                for (int i = 0; i < sh.verts.Length; i++)
                {
                    // rock.p is in world space, which relies on the root staying at the origin.
                    rv.Add(rock.p + rock.q * (sh.verts[i] * s));
                    rn.Add(rock.q * sh.normals[i]);
                    ruv.Add(sh.uvs[i]);
                }
                // Template vertices are unshared, three per triangle, so t / 3 indexes the
                // per-triangle crust flag.
                for (int t = 0; t < sh.verts.Length; t += 3)
                {
                    var dst = sh.crust[t / 3] ? rt0 : rt1;
                    dst.Add(b + t); dst.Add(b + t + 1); dst.Add(b + t + 2);
                }
            }
            rockMesh.Clear();
            rockMesh.SetVertices(rv);
            rockMesh.SetNormals(rn);
            rockMesh.SetUVs(0, ruv);
            rockMesh.subMeshCount = 2;
            rockMesh.SetTriangles(rt0, 0, false);
            rockMesh.SetTriangles(rt1, 1, false);
            rockMesh.RecalculateBounds();

            // Dust and chips go to the alpha submesh; the flash sprites and sparks go to the
            // additive one. Within each submesh, quads draw in the order they are pushed.
            fx.Begin();
            float fade;
            for (int i = 0; i < dust.Length; i++)
            {
                var m = dust[i]; float t = m.age / m.life;
                if (t >= 1f) continue;
                // Fades in over 50 ms, then falls off quadratically from a peak of 0.62.
                fade = Mathf.Clamp01(m.age / 0.05f) * (1f - t) * (1f - t) * 0.62f;
                var c = m.c; c.a = fade;
                // Grows with the square root of t, from 0.55 to 2.25 times the base size, scaled
                // by radius / 2.5.
                fx.Sprite(m.p, m.size * (0.55f + Mathf.Sqrt(t) * 1.7f) * radius / 2.5f, m.ang, c, false);
            }
            for (int i = 0; i < chips.Length; i++)
            {
                var m = chips[i]; float t = m.age / m.life;
                if (t >= 1f) continue;
                var c = m.c;
                // Fully opaque until t = 0.75, then fades linearly to zero.
                c.a = Mathf.Clamp01((1f - t) * 4f);
                // Length grows with speed up to 0.09; a speed of 5 gives 0.06. Below 0.004 (a
                // speed under about 0.33, which includes landed chips with zero velocity), the
                // chip is drawn as a sprite instead.
                float streak = Mathf.Min(m.vel.magnitude * 0.012f, 0.09f);
                float wide = m.size * (0.75f + 0.35f * Mathf.Abs(Mathf.Sin(m.ang)));   // roll flashes the read
                if (streak > 0.004f)
                {
                    var tail = c; tail.a *= 0.35f;
                    fx.Streak(m.p - m.vel.normalized * streak, m.p, wide * 0.45f, wide, tail, c, false);
                }
                else fx.Sprite(m.p, wide * 1.6f, m.ang, c, false);   // settled chips read as soft grit
            }
            // For the first 0.12 s, an additive core grows from 0.8 to 1.8 times the radius while
            // fading quadratically.
            if (age < 0.12f)
            {
                float g = age / 0.12f;
                fx.Sprite(origin + new Vector3(0, 0.2f, -0.8f), radius * (0.8f + g * 1.0f), 0f,
                          new Color(1f, 0.93f, 0.7f, (1f - g) * (1f - g)), true);
            }
            if (age < 0.7f)
            {
                float g = age / 0.7f;
                // Rotates by age in radians while fading over 0.7 s.
                fx.Sprite(origin + new Vector3(0, 0.05f, -0.7f), radius * 0.8f, age,
                          new Color(1f, 0.5f, 0.15f, 0.45f * (1f - g) * (1f - g)), true);
            }
            for (int i = 0; i < sparks.Length; i++)
            {
                var m = sparks[i]; float t = m.age / m.life;
                if (t >= 1f) continue;
                // The tail trails by 0.03 s of velocity and is fully transparent, so the streak
                // tapers from nothing to the spark's head.
                var tail = m.p - m.vel * 0.03f;
                var c = m.c; c.a = 1f - t;
                var c0 = c; c0.a = 0f;
                fx.Streak(tail, m.p, 0.005f, 0.03f, c0, c, true);
            }
            fx.End();
        }

        void OnDestroy()
        {
            // Also runs after eviction or ClearAll; Remove does nothing if the entry is already
            // gone. The meshes created in Setup are destroyed explicitly here.
            live.Remove(this);
            if (rockMesh != null) Destroy(rockMesh);
            if (fx != null) Destroy(fx.Mesh);
        }
    }
}
