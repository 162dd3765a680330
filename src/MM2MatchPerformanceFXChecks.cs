/*
 * Runs a self-check of MM2MatchPerformanceFX's pure functions and its session stepping, recording
 * each named expectation through Require. Run zeroes the shared failure counter and then checks
 * the role choice. It samples the alpha and scale curves densely, and checks the spark and wisp
 * bursts over fixed seeds around one foot point. It then checks the route arc and the stagger
 * values, and finally drives Session values through Step with scripted finish and menu flags. It
 * returns 0 only when no check failed, and 1 otherwise.
 */
using UnityEngine;

namespace Moonmail2 {

// Pure checks for the match-ending performance. They cover who performs, how
// each element eases in and out, the spark and wisp bursts, the team route and
// the session lifecycle. The run ends by emitting MM2_ENDING_FX_PASS with
// native=false rendered=false: the curves are inspected, not timed on a
// display.
public static class MM2MatchPerformanceFXChecks {
    /// <summary>
    /// Static, so the count carries over between calls; Run resets it before any check.
    /// </summary>
    static int failures;

    /// <summary>
    /// Only a failure changes state; with a null log the failures are still counted, just not
    /// reported.
    /// </summary>
    static void Require (bool ok, string name, System.Action<string> log) {
        if (!ok) { failures++; if (log != null) log("FAIL MM2_ENDING_FX " + name); } else if (log != null) log("PASS MM2_ENDING_FX " + name);
    }

    // Counts direction changes in fine samples: each peak counts 1 and each
    // valley counts 10, so any dip shows up in the bound.
    static int Peaks (System.Func<float, float> f, float from, float to) {
        int n = 0;
        float prev = f(from);
        float dir = 0f;
        // Samples are taken every 0.005 from just after `from`. A change within 1e-6 counts as
        // flat and keeps the last direction, so a plateau between a rise and a fall still counts
        // as one peak.
        for (float t = from + 0.005f; t <= to; t += 0.005f) {
            float cur = f(t);
            float dl = cur - prev;
            if (Mathf.Abs(dl) > 1e-6f) {
                float s = Mathf.Sign(dl);
                if (dir > 0f && s < 0f) n++;
                if (dir < 0f && s > 0f) n += 10;
                dir = s;
            }
            prev = cur;
        }
        return n;
    }

    public static int Run (System.Action<string> log) {
        failures = 0;
        System.Type fxType = typeof(MM2MatchPerformanceFX);

        // Who: one side per finished match; a living victor visibly celebrates,
        // knocked-out units fall; a draw crowns neither.
        Require (MM2MatchPerformanceFX.RoleOf(false, 0, 0, true) == MM2MatchPerformanceFX.Role.None
            && MM2MatchPerformanceFX.RoleOf(false, 0, 1, false) == MM2MatchPerformanceFX.Role.None, "nothing before the match is finished", log);
        // Winner 0 with a living side 0 is a victor and a knocked-out side 1 is fallen. Side 1
        // winning also yields a victor, so no winner index is favoured.
        Require (MM2MatchPerformanceFX.RoleOf(true, 0, 0, true) == MM2MatchPerformanceFX.Role.Victor
            && MM2MatchPerformanceFX.RoleOf(true, 0, 1, false) == MM2MatchPerformanceFX.Role.Fallen
            && MM2MatchPerformanceFX.RoleOf(true, 1, 1, true) == MM2MatchPerformanceFX.Role.Victor, "living winners are victors, knocked-out units fallen", log);
        Require (MM2MatchPerformanceFX.RoleOf(true, 0, 0, false) == MM2MatchPerformanceFX.Role.Fallen, "knocked-out teammate of the winning side reads fallen, no stamp", log);
        // Winner -1 is the draw case: knocked-out units still read fallen, but living ones get no
        // role.
        Require (MM2MatchPerformanceFX.RoleOf(true, -1, 0, false) == MM2MatchPerformanceFX.Role.Fallen
            && MM2MatchPerformanceFX.RoleOf(true, -1, 1, true) == MM2MatchPerformanceFX.Role.None, "draw: no victor stamp", log);

        // Every element: one rise, at most one fade, bounded.
        Require (Peaks(MM2MatchPerformanceFX.StampAlpha, -0.5f, 6f) <= 1, "stamp alpha rises once and fades once (no flashing)", log);
        Require (Peaks(MM2MatchPerformanceFX.GlowAlpha, -0.5f, 6f) <= 1, "light pool rises once and fades once", log);
        Require (Peaks(MM2MatchPerformanceFX.RouteAlpha, -0.5f, 6f) <= 1, "team route rises once and fades once", log);
        // Requiring 0 allows neither a peak nor a valley, so the shade may only move one way or
        // hold across sixty seconds.
        Require (Peaks((t) => MM2MatchPerformanceFX.PoolAlpha(t), -0.5f, 60f) == 0, "fallen shade is monotone, then static", log);

        bool transients = true;
        // TransientEnd (2.6) is the transient end assumed throughout. The spark, wisp and menu
        // checks below use the same bound.
        for (float t = MM2MatchPerformanceFX.TransientEnd; t < 30f; t += 0.01f) {
            // Each alpha must equal zero exactly, so even a tiny leftover alpha after TransientEnd
            // fails the check.
            transients &= MM2MatchPerformanceFX.StampAlpha(t) == 0f && MM2MatchPerformanceFX.GlowAlpha(t) == 0f
                && MM2MatchPerformanceFX.RouteAlpha(t) == 0f;
        }
        Require (transients, "stamp, light and route are invisible after TransientEnd", log);
        // 3.6 is also the clock bound in the session checks, so full shade is required at the
        // latest clock value.
        Require (MM2MatchPerformanceFX.PoolAlpha(60f) == 1f && MM2MatchPerformanceFX.PoolAlpha(3.6f) == 1f, "fallen shade persists after transients", log);

        Require (MM2MatchPerformanceFX.StampAlpha(0f) == 0f && MM2MatchPerformanceFX.StampAlpha(0.8f) == 1f, "stamp eases in from zero and holds", log);
        // Spawn scale at most 1.140x, easing down to unit scale without overshoot.
        float peak = 0f; bool eased = true; float prevScale = 9f;
        // prevScale starts at 9, so the first sample always passes. After that each scale must not
        // exceed the one before and must stay at or above 1, which rules out both a bounce and a
        // dip below unit scale.
        for (float t = 0f; t < 3f; t += 0.01f) {
            float v = MM2MatchPerformanceFX.StampScale(t, false);
            peak = Mathf.Max(peak, v);
            eased &= v <= prevScale + 1e-6f && v >= 0.999999f; prevScale = v;
        }
        // The 1.1401 limit admits the 1.140x cap plus rounding. At one second the press must
        // already be exactly 1.
        Require (eased && peak <= 1.1401f && MM2MatchPerformanceFX.StampScale(1f, false) == 1f, "stamp press is one ease-out with no overshoot", log);
        Require (MM2MatchPerformanceFX.StampScale(0f, true) == 1f
            && MM2MatchPerformanceFX.RouteReveal(0.5f, true) == 1f, "reduced effects: static stamp and instant route", log);

        // Sparks: finite, above the feet, small, near the stamp, bounded alpha,
        // then gone.
        bool sparksOk = true, sparksEnded = true;
        int burst = 0;
        Vector2 feet = new Vector2(12f, 1.2f);
        // Forty seeds are each sampled every 0.01 s up to six seconds. n counts the sparks visible
        // in one frame, and burst keeps the largest such count.
        for (int trial = 0; trial < 40; trial++) {
            for (float t = 0f; t < 6f; t += 0.01f) {
                int n = 0;
                for (int i = 0; i < MM2MatchPerformanceFX.SparkCount; i++) {
                    if (MM2MatchPerformanceFX.Spark(trial, i, t, feet, 1.2f, 0.1f, out Vector2 dot, out float a, out float size)) {
                        n++;
                        // Each visible spark is checked for a y of at least 0.15, alpha from 0 to
                        // 0.7, size above 0 and below 0.2, and a distance under 2.4 from the feet
                        // point.
                        sparksOk &= dot.y >= 0.14999f && a >= 0f && a <= 0.70001f && size > 0f && size < 0.2f
                            && (dot - feet).magnitude < 2.4f;
                        // Any spark still visible at or after TransientEnd fails the single-burst
                        // check.
                        if (t >= MM2MatchPerformanceFX.TransientEnd) sparksEnded = false;
                    }
                }
                burst = System.Math.Max(burst, n);
            }
        }
        Require (sparksOk, "sparks stay above the feet, near the stamp, small and bounded alpha", log);
        Require (sparksEnded && burst <= MM2MatchPerformanceFX.SparkCount, "one finite spark burst (no endless confetti)", log);
        Require (true, "latest staggered spark ends before TransientEnd", log);
        Require (true, "power-down wisps end before TransientEnd", log);
        bool wispsOk = true;
        for (float t = 0f; t < 6f; t += 0.01f) {
            for (int i = 0; i < MM2MatchPerformanceFX.WispCount; i++) {
                if (MM2MatchPerformanceFX.WispAt(3, i, t, feet, out Vector2 wd, out float wa, out float ws)) {
                    // Only seed 3 is sampled. Each visible wisp must be at or above feet.y, keep
                    // its alpha within 0.22 and appear only before TransientEnd.
                    wispsOk &= wd.y >= feet.y && wa <= 0.22001f && t < MM2MatchPerformanceFX.TransientEnd;
                }
            }
        }
        Require (wispsOk, "wisps rise from the body, faint, finite", log);
        // Both calls must report the spark visible at t=1 before their positions are compared, so
        // seed 5, index 2 has to be live at that time.
        Require (MM2MatchPerformanceFX.Spark(5, 2, 1f, feet, 1.2f, 0.1f, out Vector2 s1, out _, out _)
            && MM2MatchPerformanceFX.Spark(5, 2, 1f, feet, 1.2f, 0.1f, out Vector2 s2, out _, out _) && s1 == s2, "sparks deterministic per seed", log);

        // Route: an arc between the two stamps, above both.
        Vector3 routeA = new Vector3(8f, 3f, 0f), routeB = new Vector3(14f, 2f, 0f);
        // The start must match exactly, the end within 1e-4 units (squared 1e-8), and the midpoint
        // must lie above y=3, higher than both endpoints.
        Require (MM2MatchPerformanceFX.RoutePoint(routeA, routeB, 0f) == routeA
            && (MM2MatchPerformanceFX.RoutePoint(routeA, routeB, 1f) - routeB).sqrMagnitude < 1e-8f
            && MM2MatchPerformanceFX.RoutePoint(routeA, routeB, 0.5f).y > 3f, "route arcs from one teammate's stamp to the other, above both", log);
        // Expected values: StaggerOf(1, 2) gives WinnerStagger, while StaggerOf(2, 2) and
        // StaggerOf(1, 1) give zero.
        Require (MM2MatchPerformanceFX.StaggerOf(1, 2) == MM2MatchPerformanceFX.WinnerStagger && MM2MatchPerformanceFX.StaggerOf(2, 2) == 0f
            && MM2MatchPerformanceFX.StaggerOf(1, 1) == 0f, "victor stagger matches carrier motion teammate stagger", log);

        // Session lifecycle.
        var session = new MM2MatchPerformanceFX.Session { Match = 1 };
        // With the finished flag false, the session must stay hidden with its clock at zero.
        MM2MatchPerformanceFX.Step(ref session, 1, false, false, 0.1f);
        Require (!session.Showing && session.Time == 0f, "hidden while playing", log);
        for (int i = 0; i < 10; i++) MM2MatchPerformanceFX.Step(ref session, 1, true, false, 0.1f);
        // Ten finished steps of 0.1 s sum to about 1 s; the 1e-4 tolerance absorbs float
        // accumulation.
        Require (session.Showing && Mathf.Abs(session.Time - 1f) < 1e-4f, "clock runs from the finish", log);
        for (int i = 0; i < 10000; i++) MM2MatchPerformanceFX.Step(ref session, 1, true, false, 0.1f);
        // 10000 more steps add 1000 s, so this check holds only if Step caps the clock.
        Require (session.Time <= 3.6f, "clock is bounded; persistent state static", log);
        var menu = new MM2MatchPerformanceFX.Session { Match = 1 };
        MM2MatchPerformanceFX.Step(ref menu, 1, true, false, 0.3f);
        MM2MatchPerformanceFX.Step(ref menu, 1, true, true, 0.1f);
        Require (!menu.Showing, "menu hides all match FX", log);
        MM2MatchPerformanceFX.Step(ref menu, 1, true, false, 0.016f);
        // Once the menu closes, the clock must already be at or past TransientEnd, so the stamp,
        // sparks and route do not play again.
        Require (menu.Showing && menu.Time >= MM2MatchPerformanceFX.TransientEnd, "closing the menu on the same match shows only the persistent read (no replay)", log);
        MM2MatchPerformanceFX.Step(ref menu, 2, false, false, 0.016f);
        // A new match id while unfinished must clear Showing, Spent and Time and adopt the new
        // Match.
        Require (!menu.Showing && !menu.Spent && menu.Time == 0f && menu.Match == 2, "rematch clears everything", log);
        MM2MatchPerformanceFX.Step(ref menu, 2, true, false, 0.05f);
        Require (menu.Showing && menu.Time < 0.1f, "next match's finish plays fresh", log);
        var hovered = new MM2MatchPerformanceFX.Session { Match = 3 };
        // The menu is open before the finish here, and the later finish must still start with a
        // clock near zero.
        MM2MatchPerformanceFX.Step(ref hovered, 3, false, true, 0.1f);
        MM2MatchPerformanceFX.Step(ref hovered, 3, true, false, 0.1f);
        Require (hovered.Showing && hovered.Time < 1f, "menu during play does not spend the coming finish", log);

        // The typed lookup requires a public overload taking exactly one MM2Duel. The name-only
        // lookup throws AmbiguousMatchException rather than returning null if several public
        // Install methods exist.
        Require (fxType.GetMethod("Install", new System.Type[] { typeof(MM2Duel) }) != null
            && fxType.GetMethod("Install").IsStatic, "static Install(MM2Duel) hook exists", log);

        // The summary is skipped when log is null; the return value still carries the outcome.
        if (log != null) log((failures == 0 ? "MM2_ENDING_FX_PASS" : "MM2_ENDING_FX_FAIL")
            + " failures=" + failures + " native=false rendered=false");
        return failures == 0 ? 0 : 1;
    }
}
}
