/*
 * Builds and maintains a procedurally shaped floating island as one closed mesh: an elliptical
 * polar height field on top, twelve rows of tapering wall below it, a single bottom point, and 48
 * faceted boulders set into the wall. Initialize fixes the rim outline and the base heights, then
 * Rebuild turns the current heights into the render mesh, the collider and a private copy of the
 * triangles. Carve only lowers heights in current, and ResetTerrain copies original back; both
 * finish through Rebuild so mesh and collision data stay in step with the heights. Contains,
 * SurfaceY and SegmentHit answer queries against the same data by offsetting world points by the
 * transform position alone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    // One closed volume: a 96 x 32 polar top mesh closed by wall rows and a bottom point.
    public sealed class MM2Island : MonoBehaviour
    {
        /// <summary>
        /// Sectors is the angular resolution of every ring and wall row; Rings is how many
        /// concentric rings of top vertices lie between the centre and the rim.
        /// </summary>
        const int Sectors = 96, Rings = 32;
        const float Tau = 6.28318530718f;
        /// <summary>
        /// Horizontal scale of each wall row relative to the rim, indexed by row 0 to 12, so it
        /// needs exactly 13 entries; the values narrow unevenly toward the bottom point, giving the
        /// underside a stepped taper.
        /// </summary>
        static readonly float[] WallProfile = { 1f, .993f, .962f, .886f, .914f, .775f, .806f, .647f, .574f, .411f, .438f, .254f, .156f };
        readonly List<Vector3> vertices = new List<Vector3>(9000);
        readonly List<Vector2> uvs = new List<Vector2>(9000);
        readonly List<Color> colors = new List<Color>(9000);
        readonly List<int> crustTriangles = new List<int>(22000), soilTriangles = new List<int>(22000);
        /// <summary>
        /// Outline of the island in local XZ, one point per sector; ring k of the top sits at
        /// rim[s] * k / Rings, so every ring is a scaled copy of this outline.
        /// </summary>
        readonly Vector2[] rim = new Vector2[Sectors];
        /// <summary>
        /// Heights of the top vertices laid out by TopIndex: slot 0 is the centre and ring r,
        /// sector s is at 1 + (r - 1) * 96 + s, for 3073 slots. original holds the uncarved shape
        /// and current the carved one; their difference is the damage used for colouring.
        /// </summary>
        readonly float[] original = new float[Rings * Sectors + 1], current = new float[Rings * Sectors + 1];
        Mesh mesh; MeshCollider meshCollider; Material[] materials;
        /// <summary>
        /// Snapshot of the last rebuilt mesh used by SegmentHit and InsideSolid; the two crossing
        /// buffers have one slot per triangle, which is the most crossings one ray can record.
        /// </summary>
        int[] collisionTriangles; Vector3[] collisionVertices; float[] crossingFractions; int[] crossingSigns; Bounds localBounds;
        float thickness; int seed; bool initialized;
        /// <summary>
        /// Radii are the X and Z semi-axes of the outline, each at least 1.
        /// </summary>
        public Vector3 Center => transform.position; public Vector2 Radii { get; private set; }

        public void Initialize(Vector3 center, Vector2 radii, float thickness, int seed)
        {
            // The queries only subtract Center from world points, so the island must stay
            // unrotated and unscaled for those offsets to match mesh coordinates.
            transform.position = center; transform.rotation = Quaternion.identity; transform.localScale = Vector3.one;
            Radii = new Vector2(Mathf.Max(1f, radii.x), Mathf.Max(1f, radii.y));
            this.thickness = Mathf.Max(3f, thickness); this.seed = seed;
            for (int s = 0; s < Sectors; s++)
            {
                // phase depends only on the seed and is recomputed the same way in BaseHeight and
                // WallPoint, so rim dents, rock bowls and wall wobble share one orientation.
                float theta = Tau * s / Sectors, phase = Hash(seed, 73) * Tau;
                // The radius factor is 0.89 plus three low-frequency lobes and a small per-sector
                // jitter, so before the dents it stays between about 0.71 and 1.07 of Radii.
                float r = .89f + .078f * Mathf.Sin(2f * theta + phase) + .064f * Mathf.Sin(3f * theta - phase * 1.7f) +
                          .031f * Mathf.Sin(7f * theta + phase * .7f) + .020f * (Hash(s, seed + 17) - .5f);
                // A clipped cosine raised to a high power makes a narrow dent: with power 24 the
                // term falls to half about 0.24 radians from its centre. The two dents remove up
                // to 0.075 and 0.055 more.
                r -= .075f * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(theta - phase)), 24f);
                r -= .055f * Mathf.Pow(Mathf.Max(0f, Mathf.Cos(theta + phase + 1.8f)), 32f);
                // Both axes use the same theta, so the angle of this point after dividing by Radii
                // is exactly theta; Locate relies on this to pick the sector from an angle.
                rim[s] = new Vector2(Mathf.Cos(theta) * Radii.x * r, Mathf.Sin(theta) * Radii.y * r);
            }
            // Heights are sampled at the positions Rebuild will use, and the rim must be complete
            // first because BaseHeight calls Locate.
            original[0] = BaseHeight(Vector2.zero);
            for (int ring = 1; ring <= Rings; ring++)
                for (int s = 0; s < Sectors; s++) original[TopIndex(ring, s)] = BaseHeight(rim[s] * (ring / (float)Rings));
            System.Array.Copy(original, current, original.Length);

            // The mesh, components and materials are created only on the first call; later calls
            // reuse them and just rebuild geometry.
            if (mesh == null)
            {
                mesh = new Mesh { name = "Moonmail 2 volumetric island", indexFormat = IndexFormat.UInt32 };
                // Carve and ResetTerrain rewrite this mesh repeatedly, which MarkDynamic hints to
                // the engine.
                mesh.MarkDynamic();
                var filter = GetComponent<MeshFilter>(); if (filter == null) filter = gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                var rendering = GetComponent<MeshRenderer>(); if (rendering == null) rendering = gameObject.AddComponent<MeshRenderer>();
                materials = CreateMaterials();
                rendering.sharedMaterials = materials;
                rendering.shadowCastingMode = ShadowCastingMode.On; rendering.receiveShadows = true;
                meshCollider = GetComponent<MeshCollider>(); if (meshCollider == null) meshCollider = gameObject.AddComponent<MeshCollider>();
            }
            // initialized must be set before Rebuild because AddEmbeddedRocks calls SurfaceY,
            // which returns negative infinity while it is false.
            initialized = true; Rebuild();
        }

        /// <summary>
        /// True when the XZ position lies over the top footprint; the height of the point plays no
        /// part.
        /// </summary>
        public bool Contains(float worldX, float worldZ)
        { return initialized && Locate(new Vector2(worldX - Center.x, worldZ - Center.z), out _, out _, out _); }

        public float SurfaceY(float worldX, float worldZ)
        {
            if (!initialized) return float.NegativeInfinity;
            Vector2 p = new Vector2(worldX - Center.x, worldZ - Center.z);
            // Points outside the footprint give negative infinity rather than a clamped edge
            // height.
            if (!Locate(p, out int sector, out float alpha, out float beta)) return float.NegativeInfinity;
            return Center.y + TopHeight(sector, alpha, beta);
        }

        public bool SegmentHit(Vector3 from, Vector3 to, out Vector3 hit)
        {
            hit = default;
            if (!initialized || collisionTriangles == null) return false;
            // delta is the whole segment, so triangle fractions run from 0 at from to 1 at to.
            Vector3 start = from - Center, delta = to - Center - start;
            // Cheap box rejection against the last rebuilt bounds before the brute-force loop over
            // every triangle.
            if (!SegmentBounds(start, delta, localBounds)) return false;
            // A segment that starts inside the volume reports its start point as the hit without
            // searching for surfaces.
            if (InsideSolid(start)) { hit = from; return true; }
            if (delta.sqrMagnitude < 1e-12f) return false;
            float nearest = float.PositiveInfinity;
            // Every triangle is tested and the smallest fraction wins, giving the first surface
            // met from the start; the cost grows with the full triangle count.
            for (int i = 0; i < collisionTriangles.Length; i += 3)
                if (TriangleHit(start, delta, collisionVertices[collisionTriangles[i]], collisionVertices[collisionTriangles[i + 1]], collisionVertices[collisionTriangles[i + 2]], out float fraction) && fraction < nearest) nearest = fraction;
            if (float.IsPositiveInfinity(nearest)) return false;
            hit = Vector3.LerpUnclamped(from, to, nearest); return true;
        }

        public void Carve(Vector3 worldPoint, float radius, float depth)
        {
            if (!initialized || radius <= 0f || depth <= 0f) return;
            Vector2 center = new Vector2(worldPoint.x - Center.x, worldPoint.z - Center.z);
            // Radius is kept between 0.15 and the larger semi-axis and depth at most 0.85 per
            // call; repeated calls can still dig further down to the floor.
            radius = Mathf.Clamp(radius, .15f, Mathf.Max(Radii.x, Radii.y)); depth = Mathf.Min(depth, .85f);
            bool changed = false;
            for (int ring = 0; ring <= Rings; ring++)
            {
                // Ring 0 holds only the centre vertex at slot 0.
                int end = ring == 0 ? 1 : Sectors;
                for (int s = 0; s < end; s++)
                {
                    int i = ring == 0 ? 0 : TopIndex(ring, s);
                    Vector2 p = ring == 0 ? Vector2.zero : rim[s] * (ring / (float)Rings);
                    // Distance is measured in local units, not in the elliptical parameter, so the
                    // crater stays round on a stretched island.
                    float t = (p - center).magnitude / radius; if (t >= 1f) continue;
                    // Falloff is (1 - t²)²: at t = 0.5, bowl is 0.75 and the removed depth is
                    // 0.5625 * depth, about 0.48 for depth 0.85 before the ripple.
                    float bowl = 1f - t * t;
                    // The floor limits total digging: a thickness of 3 gives -0.96, and any
                    // thickness above 7.5 is capped at -2.4.
                    float floor = -Mathf.Min(thickness * .32f, 2.4f);
                    // sharpRock is zero unless the noise passes 0.66 and reaches about 0.99 at
                    // most, so edgeRipple trims at most about 20 percent of the cut, strongest at
                    // mid-radius where sin(t π) peaks.
                    float sharpRock = Mathf.Max(0f, Noise(p.x * 3.3f, p.y * 3.3f, seed + 359) - .66f) * 2.9f;
                    float edgeRipple = .2f * sharpRock * Mathf.Sin(t * Mathf.PI);
                    // A vertex only ever goes down: one already below the floor is left as it is,
                    // and a change under 0.00001 neither writes nor triggers a rebuild.
                    float candidate = Mathf.Max(floor, current[i] - depth * bowl * bowl * (1f - edgeRipple));
                    if (candidate < current[i] - .00001f) { current[i] = candidate; changed = true; }
                }
            }
            if (changed) Rebuild();
        }

        public void ResetTerrain()
        {
            if (!initialized) return; System.Array.Copy(original, current, original.Length); Rebuild();
        }

        /// <summary>
        /// Ring must be at least 1; sector wraps, so sector + 1 at 96 lands back on 0, which the
        /// triangle loops and TopHeight use across the seam.
        /// </summary>
        static int TopIndex(int ring, int sector) => 1 + (ring - 1) * Sectors + ((sector + Sectors) % Sectors);

        /// <summary>
        /// Solves p = alpha * rim[sector] + beta * rim[sector + 1] by Cramer's rule; alpha + beta
        /// is the radial fraction, 0 at the centre and 1 on the straight edge between the two rim
        /// points, so the point is over the fan triangle when both weights are non-negative and
        /// their sum is at most 1, within small tolerances.
        /// </summary>
        bool Locate(Vector2 p, out int sector, out float alpha, out float beta)
        {
            float theta = Mathf.Atan2(p.y / Radii.y, p.x / Radii.x); if (theta < 0f) theta += Tau;
            // Min guards against theta rounding up to Tau.
            sector = Mathf.Min(Sectors - 1, Mathf.FloorToInt(theta * Sectors / Tau));
            Vector2 a = rim[sector], b = rim[(sector + 1) % Sectors];
            float det = a.x * b.y - a.y * b.x;
            alpha = (p.x * b.y - p.y * b.x) / det; beta = (a.x * p.y - a.y * p.x) / det;
            return alpha >= -1e-5f && beta >= -1e-5f && alpha + beta <= 1.000001f;
        }

        /// <summary>
        /// Interpolates current heights over the same triangles Rebuild emits. u = alpha + beta
        /// picks the ring band; band 0 is the centre fan triangle, and every other band is a quad
        /// split along the diagonal from (radial, sector + 1) to (radial + 1, sector).
        /// </summary>
        float TopHeight(int sector, float alpha, float beta)
        {
            // u = 1 on the rim would give band 32, so it is clamped to 31, the outermost band.
            float u = Mathf.Clamp01(alpha + beta); int radial = Mathf.Min(Rings - 1, Mathf.FloorToInt(u * Rings));
            // In the centre triangle the corner weights are 1 - 32u, 32 alpha and 32 beta, which
            // sum to 1 because u equals alpha + beta.
            if (radial == 0) return current[0] * (1f - u * Rings) + current[TopIndex(1, sector)] * alpha * Rings + current[TopIndex(1, sector + 1)] * beta * Rings;
            float r0 = radial / (float)Rings, r1 = (radial + 1) / (float)Rings;
            float local = (u - r0) * Rings, localColumn = r0 * (1f - local);
            // localColumn is where the diagonal lies at this radial position; with r0 = 0.25 and
            // local = 0.5, points with beta up to 0.125 fall in the inner triangle and the rest in
            // the outer one.
            if (beta <= localColumn)
            {
                // In the inner triangle only the vertex at (radial, sector + 1) lies along
                // rim[sector + 1], so its weight is beta / r0, and the outer-ring vertex takes
                // local.
                float outer = beta / r0;
                return current[TopIndex(radial, sector)] * (1f - local - outer) + current[TopIndex(radial, sector + 1)] * outer + current[TopIndex(radial + 1, sector)] * local;
            }
            // In the outer triangle only (radial + 1, sector) lies along rim[sector], giving alpha
            // / r1, and the inner-ring vertex takes (r1 - u) * 32.
            float inner = alpha / r1, right = (r1 - u) * Rings;
            return current[TopIndex(radial + 1, sector)] * inner + current[TopIndex(radial, sector + 1)] * right + current[TopIndex(radial + 1, sector + 1)] * (1f - inner - right);
        }

        float BaseHeight(Vector2 p)
        {
            // The deck is a gentle wave within about ±0.19 of zero.
            float deck = .095f * Mathf.Sin(p.x * .58f + seed * .17f) + .075f * Mathf.Cos(p.y * .67f - seed * .11f) +
                         .045f * (Noise(p.x * 1.9f, p.y * 1.9f, seed) - .5f);
            // edge uses absolute local Z in world units, so points within 0.9 of the centre line
            // get deck only, and full edge relief starts beyond 1.55.
            float edge = SmoothRange(.9f, 1.55f, Mathf.Abs(p.y));
            if (edge <= 0f) return deck;
            float phase = Hash(seed, 73) * Tau;
            // Bowl centres sit at fixed fractions of the semi-axes but their sizes are in world
            // units, so on a larger island they move outward without growing.
            float wrappedBowls = RockBowl(p, new Vector2(-.30f * Radii.x, -.52f * Radii.y), 1.65f, 1.18f, .90f, phase) +
                                 RockBowl(p, new Vector2(.31f * Radii.x, .49f * Radii.y), 1.92f, 1.30f, .69f, phase + 2f) +
                                 RockBowl(p, new Vector2(.61f * Radii.x, -.37f * Radii.y), 1.02f, .81f, .46f, phase - 1f);
            // The boolean from Locate is ignored; only the radial fraction u is used.
            Locate(p, out _, out float alpha, out float beta); float u = alpha + beta, theta = Mathf.Atan2(p.y / Radii.y, p.x / Radii.x);
            // profile lifts a lip over u from 0.72 to 0.93 and gives back up to 40 percent of it
            // over the last 0.06 before the rim.
            float profile = SmoothRange(.72f, .93f, u) * (1f - .4f * SmoothRange(.94f, 1f, u));
            // amount ranges from about 0.06 to 0.65, with five slow lobes around the island.
            float amount = .14f + .42f * (.5f + .5f * Mathf.Sin(5f * theta + phase)) + .17f * (Noise(p.x * 1.3f, p.y * 1.3f, seed + 397) - .5f);
            return deck + edge * (wrappedBowls + profile * amount);
        }

        /// <summary>
        /// Distance is normalised by the two bowl radii and wobbled by angle; the result is -depth
        /// at the centre, fading to 0 by a normalised radius of 0.91, plus a raised ring of up to
        /// 0.46 depth between about 0.64 and 1.39 whose height varies from 24 to 100 percent around
        /// it.
        /// </summary>
        static float RockBowl(Vector2 p, Vector2 center, float rx, float rz, float depth, float phase)
        {
            Vector2 v = p - center; float theta = Mathf.Atan2(v.y, v.x);
            float normalizedRadius = Mathf.Sqrt(v.x * v.x / (rx * rx) + v.y * v.y / (rz * rz));
            normalizedRadius *= 1f + .13f * Mathf.Sin(3f * theta + phase) + .06f * Mathf.Sin(5f * theta - phase);
            float interior = 1f - SmoothRange(.1f, .91f, normalizedRadius);
            float outerRidge = SmoothRange(.64f, .98f, normalizedRadius) * (1f - SmoothRange(.98f, 1.39f, normalizedRadius));
            return -depth * interior + depth * .46f * outerRidge * (.62f + .38f * Mathf.Sin(theta + phase));
        }

        /// <summary>
        /// Row 0 is the rim row and row 12 the bottom; v = row / 12 drives both the inward scale
        /// from WallProfile and the drop thickness * v^1.18, and the noise terms are multiplied by
        /// sin(v π) so they vanish at both ends.
        /// </summary>
        Vector3 WallPoint(int sector, int row)
        {
            float v = row / 12f, theta = Tau * sector / Sectors, phase = Hash(seed, 73) * Tau;
            float seam = Noise(sector * .31f, row * .91f, seed + 101) - .5f;
            // The upper clamp of 0.998 keeps each wall point just inside the rim outline.
            float horizontalScale = Mathf.Clamp(WallProfile[row] + (.075f * Mathf.Sin(3f * theta + phase + v) + seam * .11f) * Mathf.Sin(v * Mathf.PI), .065f, .998f);
            Vector2 planar = rim[sector] * horizontalScale;
            float basal = thickness * Mathf.Pow(v, 1.18f);
            float height = -basal + thickness * (.065f * Mathf.Sin(2f * theta + phase) + seam * .045f) * Mathf.Sin(v * Mathf.PI);
            float capCeiling = current[TopIndex(Rings, sector)];
            // Two ceilings keep the wall under the outer top vertex of this sector, by 0.13 per
            // row and by 42 percent of the basal drop, so it stays below the rim after carving
            // lowers it.
            height = Mathf.Min(height, capCeiling - .13f * row); height = Mathf.Min(height, capCeiling - basal * .42f);
            return new Vector3(planar.x, height, planar.y);
        }

        void Rebuild()
        {
            // All buffers are refilled from scratch on every call; nothing is patched in place.
            vertices.Clear(); uvs.Clear(); colors.Clear(); crustTriangles.Clear(); soilTriangles.Clear();
            // Top vertices are added first in TopIndex order, so each top vertex index equals its
            // height slot and the loops below use TopIndex values directly as mesh indices.
            AddTopVertex(Vector2.zero, 0);
            for (int ring = 1; ring <= Rings; ring++)
                for (int s = 0; s < Sectors; s++) AddTopVertex(rim[s] * (ring / (float)Rings), TopIndex(ring, s));
            // Fan winding (centre, s + 1, s) gives upward face normals, which InsideSolid reads
            // through the Y of the cross product.
            for (int s = 0; s < Sectors; s++) Tri(crustTriangles, 0, TopIndex(1, s + 1), TopIndex(1, s));
            for (int ring = 1; ring < Rings; ring++)
                for (int s = 0; s < Sectors; s++)
                {
                    int i = TopIndex(ring, s), j = TopIndex(ring, s + 1), k = TopIndex(ring + 1, s), l = TopIndex(ring + 1, s + 1);
                    // The split (i, j, k) and (k, j, l) must match the diagonal TopHeight assumes,
                    // or SurfaceY would disagree with the rendered surface.
                    Tri(crustTriangles, i, j, k); Tri(crustTriangles, k, j, l);
                }
            // The outer top ring is contiguous, so previousRowStart + s equals TopIndex(Rings, s) and row
            // 1 stitches directly to the rim.
            int previousRowStart = TopIndex(Rings, 0);
            for (int row = 1; row <= 12; row++)
            {
                // rowStart is read before the row's 96 vertices are added, so rowStart + s
                // addresses sector s of this row.
                int rowStart = vertices.Count;
                for (int s = 0; s < Sectors; s++)
                {
                    Vector3 p = WallPoint(s, row);
                    float rimHeight = current[TopIndex(Rings, s)];
                    // The crust value fades from 1 to 0 as the wall vertex lies 0.38 to 1.28 below
                    // the uncarved rim height, and fades further as the rim is carved, reaching 0
                    // once the rim is 0.28 below its original height.
                    float overhang = 1f - SmoothRange(.38f, 1.28f, original[TopIndex(Rings, s)] - p.y);
                    overhang *= 1f - Mathf.Clamp01((original[TopIndex(Rings, s)] - rimHeight) / .28f);
                    // Rows 3, 5, 8 and 11 get darker occlusion, 0.74 against 0.94.
                    AddVertex(p, overhang, row == 3 || row == 5 || row == 8 || row == 11 ? .74f : .94f);
                }
                for (int s = 0; s < Sectors; s++)
                {
                    int next = (s + 1) % Sectors;
                    // The first two wall rows join the top in submesh 0; the rest go to submesh 1.
                    List<int> panel = row <= 2 ? crustTriangles : soilTriangles;
                    Tri(panel, previousRowStart + s, previousRowStart + next, rowStart + s);
                    Tri(panel, previousRowStart + next, rowStart + next, rowStart + s);
                }
                previousRowStart = rowStart;
            }
            // The bottom point is nudged off the axis, 1.025 times the thickness below the centre,
            // and the fan after it closes the volume.
            int bottom = AddVertex(new Vector3(.11f, -thickness * 1.025f, -.09f), 0f, .75f);
            for (int s = 0; s < Sectors; s++) Tri(soilTriangles, previousRowStart + s, previousRowStart + (s + 1) % Sectors, bottom);
            AddEmbeddedRocks();

            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetColors(colors);
            // Submesh 0 is crust and 1 is soil; passing false skips per-call bounds since
            // RecalculateBounds follows.
            mesh.subMeshCount = 2; mesh.SetTriangles(crustTriangles, 0, false); mesh.SetTriangles(soilTriangles, 1, false);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            collisionVertices = vertices.ToArray();
            collisionTriangles = new int[crustTriangles.Count + soilTriangles.Count];
            crustTriangles.CopyTo(collisionTriangles, 0); soilTriangles.CopyTo(collisionTriangles, crustTriangles.Count);
            crossingFractions = new float[collisionTriangles.Length / 3]; crossingSigns = new int[crossingFractions.Length];
            // Clearing sharedMesh before reassigning it makes the collider take the rebuilt
            // geometry; localBounds feeds the box tests in SegmentHit and InsideSolid.
            localBounds = mesh.bounds; meshCollider.sharedMesh = null; meshCollider.sharedMesh = mesh;
        }

        void AddTopVertex(Vector2 p, int index)
        {
            // Damage is how far carving lowered the vertex; crust stays at 1 until damage passes a
            // noise threshold between 0.055 and 0.115, then fades to 0 over another 0.14.
            float exposedDamage = original[index] - current[index];
            float fracture = .055f + .06f * Noise(p.x * 3.4f, p.y * 3.4f, seed + 41);
            float crust = 1f - SmoothRange(fracture, fracture + .14f, exposedDamage);
            // edge is strong where the original ground sits 0.3 to 0.72 below zero, such as rock
            // bowl floors, away from the Z centre line; there crust drops by up to 78 percent and
            // occlusion to 0.84.
            float edge = SmoothRange(.3f, .72f, -original[index]) * SmoothRange(.9f, 1.55f, Mathf.Abs(p.y));
            crust *= 1f - .78f * edge;
            AddVertex(new Vector3(p.x, current[index], p.y), crust, 1f - .16f * edge);
        }

        /// <summary>
        /// Places 48 boulders on the wall; each is two rings of 5, 6 or 7 points plus a bottom and
        /// a top point, built only from FlatTri faces in the soil submesh.
        /// </summary>
        void AddEmbeddedRocks()
        {
            for (int i = 0; i < 48; i++)
            {
                // Since 37 and 96 share no factor, i * 37 gives 48 different sectors; adding
                // Sectors keeps the result non-negative for a negative seed.
                int sector = (i * 37 + seed % Sectors + Sectors) % Sectors; float v = .08f + Hash(i, seed + 221) * .73f;
                // v maps onto wall rows 1 to 11 and the centre is interpolated between lowerRow
                // and the next row; v of 0.08 gives 0.96, clamped up to row 1.
                float wall = Mathf.Clamp(v * 12f, 1f, 11f); int lowerRow = Mathf.FloorToInt(wall);
                Vector3 center = Vector3.Lerp(WallPoint(sector, lowerRow), WallPoint(sector, lowerRow + 1), wall - lowerRow);
                Vector2 horizontal = new Vector2(center.x, center.z) * .994f;
                float boulderRadius = .2f + Hash(i, seed + 223) * .38f, height = .24f + Hash(i, seed + 227) * .63f;
                float y = center.y; float top = SurfaceY(Center.x + horizontal.x, Center.z + horizontal.y) - Center.y;
                // Keeps the boulder below the top over its centre: the upper ring, 0.46 * height
                // above the centre, ends at least 0.34 * height plus 0.08 under the surface.
                y = Mathf.Min(y, top - height * .8f - .08f);
                Vector3 embeddedCenter = new Vector3(horizontal.x, y, horizontal.y);
                int gridSides = 5 + (i % 3); int begin = vertices.Count;
                for (int ring = 0; ring < 2; ring++)
                    for (int side = 0; side < gridSides; side++)
                    {
                        // All sides share one random rotation per boulder.
                        float angle = Tau * side / gridSides + Hash(i, seed + 229) * Tau;
                        float localRadius = boulderRadius * (.64f + .36f * Hash(i * 19 + side + ring, seed + 233));
                        Vector3 point = embeddedCenter + new Vector3(Mathf.Cos(angle) * localRadius, (ring == 0 ? -.55f : .46f) * height, Mathf.Sin(angle) * localRadius);
                        // A point outside the footprint is scaled in XZ by 0.993 / (a + b); since
                        // a + b is the radial fraction, this puts it just inside the rim edge of
                        // its sector.
                        if (!Locate(new Vector2(point.x, point.z), out _, out float a, out float b)) { float shrink = .993f / Mathf.Max(a + b, .001f); point.x *= shrink; point.z *= shrink; }
                        float pointTop = SurfaceY(Center.x + point.x, Center.z + point.z) - Center.y;
                        point.y = Mathf.Min(point.y, pointTop - .08f);
                        // Only boulders high on the wall get crust colour, and only while the rim
                        // at their sector has been carved less than 0.12.
                        float capReveal = v < .16f && original[TopIndex(Rings, sector)] - current[TopIndex(Rings, sector)] < .12f ? .75f : 0f;
                        AddVertex(point, capReveal, .84f + .12f * Hash(i, seed + 237));
                    }
                int bottom = AddVertex(embeddedCenter - Vector3.up * height * .65f, 0f, .8f);
                int exposed = AddVertex(embeddedCenter + Vector3.up * height * .57f, v < .16f ? .6f : 0f, .94f);
                for (int side = 0; side < gridSides; side++)
                {
                    int n = (side + 1) % gridSides;
                    // FlatTri copies the three corners, so RecalculateNormals sees unshared
                    // vertices and gives each boulder face its own flat normal.
                    FlatTri(soilTriangles, bottom, begin + side, begin + n);
                    FlatTri(soilTriangles, exposed, begin + gridSides + n, begin + gridSides + side);
                    FlatTri(soilTriangles, begin + side, begin + gridSides + side, begin + n);
                    FlatTri(soilTriangles, begin + n, begin + gridSides + side, begin + gridSides + n);
                }
            }
        }

        int AddVertex(Vector3 p, float crust, float occlusion)
        {
            // UVs are the local XZ position in world units, so textures tile by distance instead
            // of stretching with the island.
            int result = vertices.Count; vertices.Add(p); uvs.Add(new Vector2(p.x, p.z));
            // Colour channels: red is the crust amount, green occlusion, blue a noise value, alpha
            // 1.
            colors.Add(new Color(crust, occlusion, Noise(p.x * 2f, p.z * 2f, seed + 307), 1f));
            return result;
        }
        static void Tri(List<int> triangles, int a, int b, int c) { triangles.Add(a); triangles.Add(b); triangles.Add(c); }
        /// <summary>
        /// Copies position, UV and colour of each corner into new vertices; a, b and c must already
        /// exist.
        /// </summary>
        void FlatTri(List<int> triangles, int a, int b, int c)
        { int first = vertices.Count; vertices.Add(vertices[a]); vertices.Add(vertices[b]); vertices.Add(vertices[c]); uvs.Add(uvs[a]); uvs.Add(uvs[b]); uvs.Add(uvs[c]); colors.Add(colors[a]); colors.Add(colors[b]); colors.Add(colors[c]); Tri(triangles, first, first + 1, first + 2); }

        bool InsideSolid(Vector3 p)
        {
            // Points outside the bounds, outside the footprint, or above the interpolated top
            // count as outside without any ray test.
            if (!localBounds.Contains(p)) return false;
            if (!Locate(new Vector2(p.x, p.z), out int sector, out float alpha, out float beta) || p.y > TopHeight(sector, alpha, beta) + 1e-6f) return false;
            // A vertical ray from above down to the point counts coincident crossings once,
            // avoiding false inside results near the exposed underside and embedded boulders.
            Vector3 rayStart = new Vector3(p.x, localBounds.max.y + 1f, p.z), rayDelta = p - rayStart;
            int crossings = 0;
            for (int i = 0; i < collisionTriangles.Length; i += 3)
            {
                Vector3 a = collisionVertices[collisionTriangles[i]], b = collisionVertices[collisionTriangles[i + 1]], c = collisionVertices[collisionTriangles[i + 2]];
                // A hit at fraction 1 is the point itself and is ignored; faces whose winding
                // normal points up count +1 and the rest -1.
                if (TriangleHit(rayStart, rayDelta, a, b, c, out float fraction) && fraction < .999999f)
                { crossingFractions[crossings] = fraction; crossingSigns[crossings++] = Vector3.Cross(b - a, c - a).y > 0f ? 1 : -1; }
            }
            // Sorts fractions and signs as paired arrays, so hits at the same depth become
            // neighbours.
            System.Array.Sort(crossingFractions, crossingSigns, 0, crossings);
            int enclosure = 0;
            for (int i = 0; i < crossings;)
            {
                float fraction = crossingFractions[i]; int net = 0;
                // Hits within 1e-6 of each other, such as one crossing through an edge shared by
                // two triangles, are merged and their net sign counts once as +1, -1 or 0.
                do { net += crossingSigns[i++]; } while (i < crossings && Mathf.Abs(crossingFractions[i] - fraction) < 1e-6f);
                enclosure += net > 0 ? 1 : (net < 0 ? -1 : 0);
            }
            // A positive total means the ray entered more surfaces than it left on the way down to
            // the point.
            return enclosure > 0;
        }

        /// <summary>
        /// Möller–Trumbore ray-triangle test with the direction as the whole segment, so fraction
        /// is a position along it from 0 to 1; both facings are hit, near-parallel segments are
        /// rejected, and small tolerances let a hit on a shared edge register on both triangles.
        /// </summary>
        static bool TriangleHit(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float fraction)
        {
            fraction = 0f; Vector3 ab = b - a, ac = c - a, p = Vector3.Cross(direction, ac); float det = Vector3.Dot(ab, p);
            if (Mathf.Abs(det) < 1e-9f) return false; float invDet = 1f / det; Vector3 t = origin - a;
            float u = Vector3.Dot(t, p) * invDet; if (u < -1e-6f || u > 1.000001f) return false;
            Vector3 q = Vector3.Cross(t, ab); float v = Vector3.Dot(direction, q) * invDet; if (v < -1e-6f || u + v > 1.000001f) return false;
            float distance = Vector3.Dot(ac, q) * invDet; if (distance < -1e-6f || distance > 1.000001f) return false;
            fraction = Mathf.Clamp01(distance); return true;
        }

        /// <summary>
        /// Slab test limited to parameters 0 to 1: each axis narrows the [enter, exit] interval and
        /// an empty interval means a miss; an axis with no movement only checks that the start lies
        /// inside that slab.
        /// </summary>
        static bool SegmentBounds(Vector3 start, Vector3 delta, Bounds bounds)
        {
            float enter = 0f, exit = 1f; Vector3 min = bounds.min, max = bounds.max;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(delta[axis]) < 1e-9f)
                { if (start[axis] < min[axis] || start[axis] > max[axis]) return false; continue; }
                float first = (min[axis] - start[axis]) / delta[axis], second = (max[axis] - start[axis]) / delta[axis];
                if (first > second) (first, second) = (second, first);
                enter = Mathf.Max(enter, first); exit = Mathf.Min(exit, second); if (enter > exit) return false;
            }
            return true;
        }

        /// <summary>
        /// Prefers the custom shader from Resources, then by name; with it one material serves both
        /// submeshes and a missing texture becomes white with a coloured tint. Without it, two URP
        /// Lit materials are made instead.
        /// </summary>
        Material[] CreateMaterials()
        {
            Shader shader = Resources.Load<Shader>("MM2IslandSurface");
            if (shader == null) shader = Shader.Find("Moonmail2/Island Surface");
            Texture2D crust = Resources.Load<Texture2D>("Crust"), soil = Resources.Load<Texture2D>("Soil");
            if (shader != null)
            {
                Material material = new Material(shader) { name = "Moonmail 2 turquoise crust and warm rock" };
                material.SetTexture("_CrustMap", crust != null ? crust : Texture2D.whiteTexture);
                material.SetTexture("_SoilMap", soil != null ? soil : Texture2D.whiteTexture);
                material.SetColor("_CrustTint", crust != null ? new Color(.82f, 1.04f, 1.08f) : new Color(.23f, .62f, .62f));
                material.SetColor("_SoilTint", soil != null ? new Color(1.05f, 1.01f, .96f) : new Color(.36f, .24f, .14f));
                return new[] { material, material };
            }
            Debug.LogWarning("Moonmail 2: Island Surface shader unavailable; using textured URP Lit fallback (no triplanar blending).");
            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            Material top = new Material(lit) { name = "Island crust fallback" }, side = new Material(lit) { name = "Island soil fallback" };
            top.SetTexture("_BaseMap", crust); side.SetTexture("_BaseMap", soil);
            top.SetColor("_BaseColor", crust != null ? Color.white : new Color(.23f, .62f, .62f)); side.SetColor("_BaseColor", soil != null ? Color.white : new Color(.36f, .24f, .14f));
            top.SetFloat("_Smoothness", .12f); side.SetFloat("_Smoothness", .06f);
            return new[] { top, side };
        }

        /// <summary>
        /// Integer hash giving a value in [0, 1] from the low 24 bits; unchecked lets the
        /// multiplications wrap.
        /// </summary>
        static float Hash(int x, int s) { unchecked { int h = x * 374761393 + s * 668265263; h = (h ^ (int)((uint)h >> 13)) * 1274126177; return ((h ^ (int)((uint)h >> 16)) & 16777215) / 16777215f; } }
        /// <summary>
        /// Smoothstep of value between from and to: 0 below from, 1 above to.
        /// </summary>
        static float SmoothRange(float from, float to, float value)
        { float t = Mathf.Clamp01((value - from) / (to - from)); return t * t * (3f - 2f * t); }
        /// <summary>
        /// Value noise: hashes the four lattice corners around (x, y), folding the two coordinates
        /// into one input with yi * 131, and blends them with smoothstep weights for a smooth
        /// result in [0, 1].
        /// </summary>
        static float Noise(float x, float y, int s)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y); float xf = x - xi, yf = y - yi;
            xf = xf * xf * (3f - 2f * xf); yf = yf * yf * (3f - 2f * yf);
            return Mathf.Lerp(Mathf.Lerp(Hash(xi + yi * 131, s), Hash(xi + 1 + yi * 131, s), xf), Mathf.Lerp(Hash(xi + (yi + 1) * 131, s), Hash(xi + 1 + (yi + 1) * 131, s), xf), yf);
        }
        /// <summary>
        /// Detaches the collider, then destroys the mesh and each distinct material once, since the
        /// custom-shader path puts the same material in both slots.
        /// </summary>
        void OnDestroy() { if (meshCollider != null) meshCollider.sharedMesh = null; if (mesh != null) Destroy(mesh); if (materials != null) { var seen = new HashSet<Material>(); foreach (var material in materials) if (material != null && seen.Add(material)) Destroy(material); } }
    }
}
