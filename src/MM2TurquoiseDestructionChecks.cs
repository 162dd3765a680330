/*
 * Runs a self-check of the Turquoise destruction feature, counting passes and failures and logging
 * each failure by name plus a final tally. LogAll first tests the pure helpers of
 * MM2TurquoiseDestruction (chunk geometry, chunk count, slab depth and arena gating) and the
 * realtime capture validator. It then builds a throwaway terrain from the lunar-turquoise bundle
 * and attaches the debris effect. It carves the terrain twice, simulates settling and resets it.
 * The rig is destroyed and the previously active terrain is reactivated in a finally block.
 */
using UnityEngine;

namespace Moonmail2
{
    public static class MM2TurquoiseDestructionChecks
    {
        public const string Flag = "--mm2-turquoise-destruction-checks";
        /// <summary>
        /// These are shared by Check and Report and reset only at the start of LogAll, so the
        /// totals cover one run.
        /// </summary>
        private static int pass, fail;

        /// <summary>
        /// A passing check is only counted, while a failure is also logged with its name.
        /// </summary>
        private static void Check(bool ok, string name)
        {
            if (ok) { pass++; return; }
            fail++;
            Debug.LogError("MM2_TURQUOISE_DESTRUCTION_CHECK FAIL " + name);
        }

        public static void LogAll()
        {
            pass = fail = 0;
            // Displaced chunk keeps its own thickness.
            var jit = MM2TurquoiseDestruction.Corners(new Vector3(0.30f, MM2TurquoiseDestruction.HalfHeightFor(0.24f), 0.2f), 17, 0.2f);
            Check(MM2TurquoiseDestruction.VerticalSpan(jit) >= 0.2399f, "jittered chunk keeps requested thickness");
            Vector3[] v; int[] crust, sides;
            MM2TurquoiseDestruction.Shell(jit, out v, out crust, out sides);
            var centroid = Vector3.zero;
            foreach (var p in jit) centroid += p;
            centroid /= 8f;
            bool outward = true;
            // Each triangle's normal, the cross product of two edges, must point away from the
            // centroid, and a single inward triangle clears outward. Index counts of 6 and 30 mean
            // 2 crust triangles and 10 side triangles.
            foreach (int[] tri in new[] { crust, sides })
                for (int i = 0; i < tri.Length; i += 3)
                {
                    var a = v[tri[i]]; var b = v[tri[i + 1]]; var c = v[tri[i + 2]];
                    if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - centroid) < 0f) outward = false;
                }
            Check(outward && crust.Length == 6 && sides.Length == 30, "closed outward shell, crust top submesh");
            // Bounded chunk count, slab-seated debris start.
            Check(MM2TurquoiseDestruction.ChunkCountFor(0f) == 3 && MM2TurquoiseDestruction.ChunkCountFor(100f) == 8,
                "chunk count bounded by removed area");
            Check(MM2TurquoiseDestruction.SlabZ(-9f) > -1.2f && MM2TurquoiseDestruction.SlabZ(9f) < 0.8f,
                "debris starts on the slab");
            // No behavioural selection drift outside Turquoise.
            Check(MM2TurquoiseDestruction.Applies("lunar-turquoise") && !MM2TurquoiseDestruction.Applies("classic"), "Turquoise only");
            // Every other catalog arena must be rejected, so the effect cannot spread to them.
            foreach (var id in MM2ArenaCatalog.Ids)
                if (id != "lunar-turquoise")
                    Check(!MM2TurquoiseDestruction.Applies(id), "other arena unchanged: " + id);
            // For Turquoise, attaching must be the exact opposite of ControlOriginal, and for
            // classic it must be false either way.
            Check(MM2TurquoiseDestruction.AttachFor("lunar-turquoise") == !MM2TurquoiseDestruction.ControlOriginal
                && !MM2TurquoiseDestruction.AttachFor("classic"),
                "control gate: new debris only without --mm2-turquoise-destruction-control");
            Debug.Log("MM2_TURQUOISE_DESTRUCTION_CHECK mode=" +
                (MM2TurquoiseDestruction.ControlOriginal ? "original-effects-control" : "new-debris"));

            // Realtime proof validation and current clock settings.
            Check(MM2TurquoiseDestructionProof.ValidateRealtime(3840, 2160, 0, out string _), "realtime accepts actual 4K with captureFramerate 0");
            // A rejection must also name the offending resolution or setting in its reason text,
            // which the next checks test.
            bool rejected = !MM2TurquoiseDestructionProof.ValidateRealtime(1920, 1080, 0, out string reason);
            Check(rejected && reason.Contains("1920x1080"), "realtime rejects non-4K framebuffer precisely");
            bool rejectsFixedRate = !MM2TurquoiseDestructionProof.ValidateRealtime(3840, 2160, 60, out string reason2);
            Check(rejectsFixedRate && reason2.Contains("captureFramerate"), "realtime rejects fixed captureFramerate");
            Debug.Log("MM2_TURQUOISE_DESTRUCTION_CHECK clocks screen=" + Screen.width + "x" + Screen.height
                + " captureFramerate=" + Time.captureFramerate + " timeScale=" + Time.timeScale
                + " vSync=" + QualitySettings.vSyncCount + " targetFrameRate=" + Application.targetFrameRate);

            // Full contract on a real generated heightfield.
            if (!MM2ArenaCatalog.TryLoad("lunar-turquoise", out var bundle, out string err)) { Check(false, "bundle: " + err); Report(); return; }
            // This is kept so the finally block can hand activity back to whatever terrain was
            // active before.
            var oldActive = MM2Terrain.Active;
            var rig = new GameObject("Destruction check arena");
            try
            {
                var terrain = new GameObject("Check heightfield").AddComponent<MM2Terrain>();
                terrain.transform.SetParent(rig.transform, false);
                terrain.Initialize(bundle, 20261101);
                var fx = MM2TurquoiseDestruction.Attach(terrain);
                // Intact span: visible lane surface equals the collision profile.
                float x = 12f;
                float baseY = terrain.HeightAt(x);
                Check(Mathf.Abs(terrain.HeightAt(x) - bundle.heights[3 * 32]) < 1e-4f,
                    "initial collision is the unchanged profile");
                Check(Mathf.Abs(terrain.VisibleSurfaceY(x, 0f) - terrain.HeightAt(x)) < 1e-4f, "visible lane surface equals collision (intact)");
                // A depth of -1.7 lies in front of the facade, where no surface exists and NaN is
                // expected.
                Check(float.IsNaN(terrain.VisibleSurfaceY(x, -1.7f)), "no support in front of the facade");
                var cut = terrain.CarveMeasured(new Vector3(x, baseY, 0f), 2.5f, 1.25f);
                // The deepest removal must be positive and no more than the requested 1.25, within
                // 1e-4.
                Check(cut.maxRemoval > 0f && cut.maxRemoval <= 1.25f + 1e-4f && cut.removedArea > 0f && cut.chunksRebuilt >= 1,
                    "cut measured, no extra removal");
                // The drop in collision height at x must match the reported removal within 0.02.
                Check(Mathf.Abs(baseY - terrain.HeightAt(x) - cut.maxRemoval) < 0.02f, "collision lowered by the measured removal");
                Check(Mathf.Abs(terrain.VisibleSurfaceY(x, 0f) - terrain.HeightAt(x)) < 1e-4f, "visible lane surface equals collision (damaged)");
                // The returned count must equal chunks plus grains, with at least 3 chunks.
                int expected = fx.OnImpact(cut, 4242);
                Check(expected == fx.LastChunks + fx.LastGrains && fx.LastChunks >= 3, "ordinary impact emits bounded debris");
                Check(fx.PoolObjects == 64, "finite pool");
                // Fixed-step simulation to settle.
                const float step = 1f / 60f;
                // The loop runs at least 31 steps (i from 0 to 30) regardless of settling. After
                // that it stops once everything has settled, capped at 480 steps (8 seconds at 60
                // Hz).
                for (int i = 0; i < 480 && (!fx.AllSettled || i <= 30); i++) fx.Simulate(step);
                Check(fx.ActiveChunks > 0 && fx.AllSettled, "chunks settle on the visible floor");
                Check(fx.MaxSettledContactError <= 0.02f, "settled contact error " + fx.MaxSettledContactError);
                Check(fx.MinActiveChunkThickness >= 0.239f, "solid chunk thickness");
                // This is captured before the second cut, so the final log reports travel from the
                // first settle.
                float maxTravel = fx.MaxTravel;
                // A later cut re-supports the pieces and they settle again.
                terrain.CarveMeasured(new Vector3(x, terrain.HeightAt(x), 0f), 2.5f, 1.25f);
                // Disturb must report affected pieces and leave the set unsettled, otherwise the
                // re-settle check below would pass trivially.
                Check(fx.Disturb(new Vector3(x, terrain.HeightAt(x), 0f), 2.5f) > 0 && !fx.AllSettled, "later cut re-supports settled debris");
                // Unlike the first loop, this one always runs all 480 steps.
                for (int i = 0; i < 480; i++) fx.Simulate(step);
                Check(fx.MaxSettledContactError <= 0.02f, "re-settled on lowered floor");
                // Deterministic reset restores original collision and clears debris.
                terrain.ResetTerrain();
                // Resets must be exactly 1 after this single reset.
                Check(fx.Count == 0 && fx.Resets == 1, "terrain reset clears every piece");
                Check(Mathf.Abs(terrain.HeightAt(x) - baseY) < 1e-4f, "reset restores the unchanged profile");
                Debug.Log("MM2_TURQUOISE_DESTRUCTION_CHECK cut maxRemoval=" + cut.maxRemoval + " area=" + cut.removedArea
                    + " chunksRebuilt=" + cut.chunksRebuilt + " travel=" + maxTravel);
            }
            finally
            {
                // Unity destroys the object at the end of the frame rather than immediately.
                Object.Destroy(rig);
                // Reactivation happens only when a terrain had been active before the check.
                if (oldActive != null) oldActive.MakeActive();
            }
            Report();
        }

        private static void Report() { Debug.Log("MM2_TURQUOISE_DESTRUCTION_CHECKS pass=" + pass + " fail=" + fail); }
    }
}
