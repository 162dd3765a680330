/*
 * Draws a flying envelope projectile and its fading trail: a box-built envelope mesh plus a
 * per-frame batched mesh of ribbon streaks, vapour puffs and a burner glow. The owner calls
 * Initialize (SetPose also calls it if needed), feeds positions through SetPose, and calls Finish
 * when flight ends. Update advances a private clock, ages out points and puffs, and redraws. It
 * destroys the object once the longest lifetime has passed after Finish, and the clock halts while
 * the owning duel pauses offline presentation. MM2BoxBuilder combines boxes into one multi-submesh
 * Mesh.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Moonmail2
{
    public class MM2ShotVisual : MonoBehaviour
    {
        /// <summary>
        /// Seconds each ribbon point lives; streak width and alpha also age against it.
        /// </summary>
        const float RibbonLife = 1.1f;
        /// <summary>
        /// Seconds each puff lives; as the longer lifetime, it sets how long the object outlives
        /// Finish.
        /// </summary>
        const float VapourLife = 1.8f;
        /// <summary>
        /// Distance travelled between emitted puffs.
        /// </summary>
        const float VapourSpacing = 0.32f;
        /// <summary>
        /// When exceeded, the oldest ribbon point is dropped.
        /// </summary>
        const int MaxPoints = 200;

        public MM2Duel PresentationOwner { get; set; }
        /// <summary>
        /// True while enabled and either unfinished or within 1.8 clock seconds of Finish. It uses
        /// the private clock, so paused time does not count.
        /// </summary>
        public bool PresentationActive
        {
            get { return isActiveAndEnabled && (finishTime < 0f || clock - finishTime <= Mathf.Max(RibbonLife, VapourLife)); }
        }

        /// <summary>
        /// Shared by all instances and created by the first Initialize; OnDestroy leaves them
        /// alone, unlike the per-instance accentMat.
        /// </summary>
        static Material cream, stampMat, ink;
        Material accentMat;
        GameObject envelope, fxGo;
        MM2FxBatch fx;
        Mesh envMesh;
        Vector3 pos, vel;
        /// <summary>
        /// clock is advanced only in AdvancePresentation, and every point, puff and finish
        /// timestamp is measured against it.
        /// </summary>
        float distSincePuff, roll, clock;
        bool hasPose, initialized;
        readonly List<TrailPoint> points = new List<TrailPoint>();
        readonly List<Puff> puffs = new List<Puff>();
        struct Puff { public Vector3 p, drift; public float t, size, ang; }
        struct TrailPoint { public Vector3 p; public float t; }
        /// <summary>
        /// -1 while in flight; otherwise the clock reading when Finish ran.
        /// </summary>
        float finishTime = -1f;
        int puffSeed;
        Color accent = new Color(0.2f, 0.65f, 0.7f);

        /// <summary>
        /// Runs once; later calls return at once, so the first accent colour sticks.
        /// </summary>
        public void Initialize(Color accent)
        {
            if (initialized) return;
            initialized = true;
            this.accent = accent;
            if (cream == null)
            {
                cream = MM2TerrainMaterials.Make("MM2EnvelopePaper", new Color(0.97f, 0.91f, 0.78f), 0.35f, 501, 0.08f, 36f, 0.4f);
                stampMat = MM2TerrainMaterials.Make("MM2Stamp", new Color(0.95f, 0.42f, 0.14f), 0.4f, 502, 0.1f, 24f, 0.3f);
                ink = MM2TerrainMaterials.Make("MM2Ink", new Color(0.16f, 0.12f, 0.12f), 0.2f, 503, 0.05f, 24f, 0.1f);
            }
            accentMat = new Material(MM2TerrainMaterials.LitShader()) { name = "MM2ShotAccent" };
            // Setting both _BaseColor and _Color lets either common shader property name pick up
            // the accent.
            accentMat.SetColor("_BaseColor", accent);
            accentMat.SetColor("_Color", accent);
            accentMat.SetFloat("_Smoothness", 0.5f);
            envelope = new GameObject("MM2Envelope");
            envelope.transform.SetParent(transform, false);
            envMesh = BuildEnvelope();
            envelope.AddComponent<MeshFilter>().sharedMesh = envMesh;
            envelope.AddComponent<MeshRenderer>().sharedMaterials = new[] { cream, stampMat, ink, accentMat };
            // The trail object is not parented to this transform, so moving the envelope leaves
            // the world-space trail in place; OnDestroy removes it.
            fxGo = new GameObject("MM2ShotTrail");
            fx = new MM2FxBatch();
            fxGo.AddComponent<MeshFilter>().sharedMesh = fx.Mesh;
            MeshRenderer r = fxGo.AddComponent<MeshRenderer>();
            r.sharedMaterials = MM2FxBatch.Materials;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The instance ID seeds the puff hash so separate shots vary differently.
            puffSeed = GetInstanceID();
        }

        /// <summary>
        /// Ignored after Finish. Travel is accumulated and a puff is emitted per 0.32 units, set
        /// back along the path by the leftover. For example, 0.1 left over plus a 0.7 move gives
        /// 0.8, emitting puffs 0.48 and then 0.16 behind.
        /// </summary>
        public void SetPose(Vector3 position, Vector3 velocity)
        {
            if (!initialized) Initialize(accent);
            if (finishTime >= 0f) return;
            if (hasPose)
            {
                distSincePuff += Vector3.Distance(pos, position);
                while (distSincePuff >= VapourSpacing)
                {
                    distSincePuff -= VapourSpacing;
                    // The hash of the puff count and seed gives one value that sets size, rotation
                    // and drift together.
                    float a = MM2TerrNoise.Hash(puffs.Count, puffSeed, 9);
                    Vector3 d = (position - pos).normalized;
                    puffs.Add(new Puff { p = position - d * distSincePuff, t = clock, size = 0.22f + a * 0.12f, ang = a * 6.28f, drift = new Vector3((a - 0.5f) * 0.3f, 0.25f + a * 0.15f, 0f) });
                }
            }
            pos = position;
            vel = velocity;
            hasPose = true;
            transform.position = position;
            // A ribbon point is added only after moving more than 0.1 units (squared distance
            // 0.01) from the last one.
            if (points.Count == 0 || (points[points.Count - 1].p - position).sqrMagnitude > 0.01f) { points.Add(new TrailPoint { p = position, t = clock }); if (points.Count > MaxPoints) points.RemoveAt(0); }
        }

        /// <summary>
        /// Idempotent; stamps finishTime and hides the envelope, leaving the trail and puffs to
        /// fade.
        /// </summary>
        public void Finish()
        {
            if (finishTime >= 0f) return;
            finishTime = clock;
            if (envelope != null) envelope.SetActive(false);
        }

        void Update()
        {
            // AdvancePresentation returns false only after the post-Finish fade expires; without
            // Finish the object stays.
            if (!AdvancePresentation(Time.deltaTime)) Destroy(gameObject);
        }

        bool AdvancePresentation(float dt)
        {
            // While the owner pauses, the clock and drawing freeze, which also keeps
            // PresentationActive true.
            if (PresentationOwner != null && PresentationOwner.OfflinePresentationPaused) return true;
            clock += dt;
            if (finishTime >= 0f && clock - finishTime > Mathf.Max(RibbonLife, VapourLife)) return false;
            // Faces the velocity with a sine roll of up to ±22° about that axis; skipped at
            // near-zero velocity, where LookRotation has no direction.
            if (envelope != null && envelope.activeSelf && vel.sqrMagnitude > 0.0001f)
            {
                roll += dt * 140f;   // a lazy tumble — legible as an envelope, not a stone
                envelope.transform.rotation = Quaternion.LookRotation(vel, Vector3.up) * Quaternion.Euler(0f, 0f, Mathf.Sin(roll * Mathf.Deg2Rad) * 22f);
            }
            while (points.Count > 0 && clock - points[0].t > RibbonLife) points.RemoveAt(0);
            while (puffs.Count > 0 && clock - puffs[0].t > VapourLife) puffs.RemoveAt(0);
            Draw();
            return true;
        }

        void Draw()
        {
            if (fx == null) return;
            fx.Begin();
            Color ribbonColor = Color.Lerp(new Color(1f, 0.72f, 0.38f), accent, 0.25f);
            foreach (Puff p in puffs)
            {
                float k = (clock - p.t) / VapourLife;
                // Fades in over the first eighth of life, then falls off quadratically from a peak
                // of 0.32. Example: k = 0.125 gives 0.875² × 0.32 ≈ 0.245, and k = 0.5
                // gives 0.08.
                float a = (1f - k) * (1f - k) * 0.32f * Mathf.Clamp01(k * 8f);
                Color c = Color.Lerp(new Color(1f, 0.95f, 0.88f), ribbonColor, 0.2f);
                c.a = a;
                fx.Sprite(p.p + p.drift * (clock - p.t), p.size * (1f + k * 2.4f), p.ang + k, c, false);
            }
            for (int i = 1; i < points.Count; i++)
            {
                // Each segment fades and thins by the age of its ends: width runs from 0.041 when
                // new to 0.006 at RibbonLife. At half age that is 0.035 × 0.5 + 0.006 = 0.0235,
                // with alpha 0.25 × 0.85 ≈ 0.21.
                float k1 = Mathf.Clamp01((clock - points[i - 1].t) / RibbonLife), k2 = Mathf.Clamp01((clock - points[i].t) / RibbonLife);
                Color c1 = ribbonColor, c2 = ribbonColor;
                c1.a = (1f - k1) * (1f - k1) * 0.85f;
                c2.a = (1f - k2) * (1f - k2) * 0.85f;
                fx.Streak(points[i - 1].p, points[i].p, 0.035f * (1f - k1) + 0.006f, 0.035f * (1f - k2) + 0.006f, c1, c2, true);
            }
            if (finishTime < 0f && hasPose)    // the burner sparkles while the shot is live, not as the flight ends
            {
                float flicker = 0.9f + 0.1f * Mathf.Sin(clock * 30f);
                fx.Sprite(pos, 0.75f * flicker, 0f, new Color(1f, 0.62f, 0.25f, 0.55f), true);
                fx.Sprite(pos, 0.32f, 0f, new Color(1f, 0.95f, 0.8f, 0.8f), true);
            }
            else if (finishTime >= 0f)
            {
                // After Finish the glow grows from 0.9 to 1.9 while its alpha falls from 0.5 to 0
                // over 0.5 s.
                float p = Mathf.Clamp01((clock - finishTime) / 0.5f);
                fx.Sprite(pos, 0.9f + p * 1f, 0f, new Color(1f, 0.6f, 0.25f, 0.5f * (1f - p)), true);
            }
            fx.End();
        }

        // A stamped envelope: cream body, stamp-coloured panels, twin wings with little V feather cuts.
        static Mesh BuildEnvelope()
        {
            // Submesh indices 0 to 3 match the cream, stamp, ink and accent materials set in
            // Initialize.
            MM2BoxBuilder m = new MM2BoxBuilder(4);
            m.Box(Vector3.zero, new Vector3(0.08f, 0.36f, 0.56f), Quaternion.identity, 0);
            const float x = 0.046f;
            foreach (float side in new[] { 1f, -1f })
            {
                // √0.1108 is the hypotenuse of 0.28 by 0.18 (0.0784 + 0.0324), so with the
                // atan2(0.18, 0.28) tilt each strip spans that diagonal.
                m.Box(new Vector3(x * side, 0.09f, -0.14f), new Vector3(0.008f, 0.012f, Mathf.Sqrt(0.1108f)), Quaternion.Euler(Mathf.Atan2(0.18f, 0.28f) * Mathf.Rad2Deg, 0f, 0f), 2);
                m.Box(new Vector3(x * side, 0.09f, 0.14f), new Vector3(0.008f, 0.012f, Mathf.Sqrt(0.1108f)), Quaternion.Euler(-Mathf.Atan2(0.18f, 0.28f) * Mathf.Rad2Deg, 0f, 0f), 2);
                m.Box(new Vector3(x * side, 0.0972f, 0.1848f), new Vector3(0.01f, 0.11f, 0.09f), Quaternion.identity, 1);
                m.Box(new Vector3(x * side * 1.08f, 0.0972f, 0.1848f), new Vector3(0.01f, 0.06f, 0.05f), Quaternion.identity, 0);
                for (int i = 0; i < 3; i++) m.Box(new Vector3(x * side * 1.1f, 0.1152f - i * 0.028f, 0.0896f), new Vector3(0.006f, 0.008f, 0.11f), Quaternion.Euler(i % 2 == 0 ? 6f : -6f, 0f, 0f), 2);
                for (int j = 0; j < 7; j++)          // tiny V feather cuts (flat stand-ins) along both wing edges
                {
                    // Seven cuts spaced 0.56 × 0.143 ≈ 0.08 apart from -0.2408; even ones use the
                    // accent submesh, odd ones the stamp submesh.
                    float z = -0.2408f + j * 0.56f * 0.143f;
                    int sub = j % 2 == 0 ? 3 : 1;
                    m.Box(new Vector3(x * side, -0.1584f, z), new Vector3(0.01f, 0.03f, 0.05f), Quaternion.Euler(30f, 0f, 0f), sub);
                    m.Box(new Vector3(x * side, 0.1584f, z), new Vector3(0.01f, 0.03f, 0.05f), Quaternion.Euler(-30f, 0f, 0f), sub);
                }
            }
            return m.ToMesh("MM2Envelope");
        }

        /// <summary>
        /// Frees only per-instance objects; the shared static materials remain for other shots.
        /// </summary>
        void OnDestroy()
        {
            if (fxGo != null) Destroy(fxGo);
            if (fx != null) Destroy(fx.Mesh);
            if (envMesh != null) Destroy(envMesh);
            if (accentMat != null) Destroy(accentMat);
        }
    }

    /// <summary>
    /// Collects box faces into shared vertex and UV lists plus one triangle list per submesh, so
    /// many Box calls feed a single ToMesh.
    /// </summary>
    public class MM2BoxBuilder
    {
        /// <summary>
        /// Box emits one quad for each of these six face normals.
        /// </summary>
        static readonly Vector3[] N = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int>[] tris;

        public MM2BoxBuilder(int submeshes) { tris = new List<int>[submeshes]; for (int i = 0; i < submeshes; i++) tris[i] = new List<int>(); }

        public void Box(Vector3 c, Vector3 size, Quaternion rot, int sub)
        {
            Vector3 h = size * 0.5f;
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = N[f];
                // The first in-plane axis must not be parallel to the normal: right for up/down
                // faces, up otherwise; the cross product gives the second.
                Vector3 a = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 b = Vector3.Cross(n, a);
                int start = v.Count;
                for (int k = 0; k < 4; k++)
                {
                    // k = 0..3 gives (s,t) = (-1,-1), (1,-1), (1,1), (-1,1), walking the corners
                    // in order so the two triangles below cover the quad.
                    float s = (k == 1 || k == 2) ? 1f : -1f, t = k >= 2 ? 1f : -1f;
                    // Each corner is the centre plus the rotated (normal + offsets) scaled by
                    // half-size, which puts each face on the box surface with its own unshared
                    // vertices.
                    v.Add(c + rot * Vector3.Scale(n + a * s + b * t, h));
                    uv.Add(new Vector2(s * 0.5f + 0.5f, t * 0.5f + 0.5f));
                }
                List<int> T = tris[sub];
                T.Add(start); T.Add(start + 1); T.Add(start + 2);
                T.Add(start); T.Add(start + 2); T.Add(start + 3);
            }
        }

        public Mesh ToMesh(string name)
        {
            Mesh m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.subMeshCount = tris.Length;
            // Triangles are set without per-call bounds. Normals, tangents and bounds are then
            // computed once from the finished geometry, since Box stores no normals.
            for (int i = 0; i < tris.Length; i++) m.SetTriangles(tris[i], i, false);
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }
    }
}
