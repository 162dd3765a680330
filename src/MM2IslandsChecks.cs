/*
 * Runs self-checks for a two-player island artillery duel, logging each named check as a pass or
 * an error and counting the failures. RunAll tests a scene and duel without firing: island layout,
 * launch velocity, sphere sweeps, terrain traces, line of sight and damage rules. ExerciseMatch is
 * a coroutine that drives the duel itself. It resets the duel and runs RunAll, then tests movement
 * and camera focus, fires a deliberate miss and then a match of aimed shots chosen by
 * FindDelivery, comparing each real impact with its prediction. Last, it checks that reset
 * restores terrain, health, carriers and turn, and cancels a shot in flight.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    public static class MM2IslandsChecks
    {
	/// <summary>
	/// Logs a pass, or logs an error and increments the shared failure counter; every check in this
	/// class reports through here, so all failures add up in one count.
	/// </summary>
	static void Require(bool condition, string name, ref int failed)
	{
	    if (condition)
	    {
		Debug.Log("ISLANDS PASS: " + name);
	    }
	    else
	    {
		failed++;
		Debug.LogError("ISLANDS FAIL: " + name);
	    }
	}

	/// <summary>
	/// Returns the number of failed checks and never calls Fire. The two early returns stop before
	/// lines that would dereference a null argument or index a missing third island, so in those
	/// cases the count covers only the checks reached.
	/// </summary>
	public static int RunAll(MM2IslandsScene scene, MM2IslandsDuel duel)
	{
	    int failed = 0;
	    Require(scene != null && duel != null, "scene and duel supplied", ref failed);
	    if (scene == null || duel == null) return failed;
	    Require(scene.Islands != null && scene.Islands.Length == 3, "three islands", ref failed);
	    Require(scene.CarrierObjects != null && scene.CarrierObjects.Length == 2, "exactly two Carriers", ref failed);
	    // More than three islands fails the count check above but still continues, since only
	    // indices 0 to 2 are used below.
	    if (scene.Islands == null || scene.Islands.Length < 3) return failed;
	    Require(Mathf.Abs(scene.Islands[0].Center.z - scene.Islands[1].Center.z) > 1f &&
		Mathf.Abs(scene.Islands[1].Center.z - scene.Islands[2].Center.z) > 1f &&
		Mathf.Abs(scene.Islands[0].Center.z - scene.Islands[2].Center.z) > 1f,
		"three distinct depth planes", ref failed);

	    // Only the first argument differs between the two calls. Changing it by 25 degrees must
	    // move velocity into z while leaving the vertical component and the speed unchanged.
	    Vector3 forward = duel.LaunchVelocityFor(0f, 45f, 55f);
	    Vector3 yawed = duel.LaunchVelocityFor(25f, 45f, 55f);
	    Require(Mathf.Abs(yawed.z - forward.z) > 0.1f, "yaw changes world Z velocity", ref failed);
	    Require(Mathf.Abs(yawed.y - forward.y) < 0.0001f && Mathf.Abs(yawed.magnitude - forward.magnitude) < 0.0001f,
		"yaw preserves elevation and power", ref failed);

	    float front;
	    float rear;
	    // The same 6-unit path along x through a 1.1-radius sphere at the origin, swept in both
	    // directions, must report equal values in its out argument.
	    Require(MM2IslandsDuel.SweepSphere(new Vector3(-3f, 0f, 0f), new Vector3(3f, 0f, 0f), Vector3.zero, 1.1f, out front) &&
		MM2IslandsDuel.SweepSphere(new Vector3(3f, 0f, 0f), new Vector3(-3f, 0f, 0f), Vector3.zero, 1.1f, out rear) &&
		Mathf.Abs(front - rear) < 0.0001f, "equal bidirectional spherical hit areas", ref failed);
	    // Shifted 2 units in z, the path passes outside the 1.1 radius, so it must miss even
	    // though its x and y match the first sweep.
	    Require(!MM2IslandsDuel.SweepSphere(new Vector3(-3f, 0f, 2f), new Vector3(3f, 0f, 2f), Vector3.zero, 1.1f, out front),
		"behind-sphere shot misses in three dimensions", ref failed);

	    MM2IslandsContact contact;
	    // A 60-unit drop a thousand units out in x and z must hit nothing.
	    Vector3 void0 = new Vector3(1000f, 10f, 1000f);
	    Require(!duel.TraceSegment(void0, void0 + Vector3.down * 60f, out contact, true), "no imaginary terrain in far void", ref failed);

	    bool exposedGap = false;
	    // Tests the midpoints of island pairs 0–1 and 1–2 and stops at the first one that no
	    // island covers; if both are covered, the check after the loop fails.
	    for (int index = 0; index < 2 && !exposedGap; index++)
	    {
		Vector3 middle = Vector3.Lerp(scene.Islands[index].Center, scene.Islands[index + 1].Center, 0.5f);
		bool covered = false;
		foreach (MM2Island island in scene.Islands) covered |= island.Contains(middle.x, middle.z);
		if (!covered)
		{
		    exposedGap = true;
		    Require(!duel.TraceSegment(new Vector3(middle.x, 30f, middle.z), new Vector3(middle.x, -30f, middle.z), out contact, false),
			"vertical trace through actual inter-island gap is clear", ref failed);
		}
	    }
	    Require(exposedGap, "separated islands leave an observable gap", ref failed);

	    // For each island, a vertical trace from 12 above to 3 below its centre surface must
	    // report that island and a point within 0.06 of the height SurfaceY gives.
	    for (int index = 0; index < scene.Islands.Length; index++)
	    {
		Vector3 center = scene.Islands[index].Center;
		float top = scene.Islands[index].SurfaceY(center.x, center.z);
		Require(duel.TraceSegment(new Vector3(center.x, top + 12f, center.z), new Vector3(center.x, top - 3f, center.z), out contact, false) &&
		    contact.Island == index && Mathf.Abs(contact.Point.y - top) < 0.06f,
		    "top collision matches island " + index + " visible surface", ref failed);
	    }

	    // The aim point is the opposing carrier raised by HitHeight; a trace dropping onto it from
	    // 4 above must report that player rather than the ground beneath.
	    Vector3 target = duel.CarrierPosition(1 - duel.ActivePlayer) + Vector3.up * MM2IslandsDuel.HitHeight;
	    Require(duel.TraceSegment(target + Vector3.up * 4f, target, out contact, true) &&
		contact.Player == 1 - duel.ActivePlayer, "target sphere precedes its terrain", ref failed);

	    // Builds a horizontal ray that starts outside island 0 on the side away from island 2 and
	    // runs toward island 2 at 0.45 below island 0's centre surface. The back-off is 1.5 times
	    // the larger radius plus 2, so radii of (4, 3) give 8 units. The full trace must stop at
	    // island 0, at the same point the island's own SegmentHit finds.
	    MM2Island source = scene.Islands[0];
	    Vector3 crossing = scene.Islands[2].Center - source.Center;
	    crossing.y = 0f;
	    crossing.Normalize();
	    Vector3 lateral = source.Center;
	    lateral.y = source.SurfaceY(lateral.x, lateral.z) - 0.45f;
	    Vector3 start = lateral - crossing * (Mathf.Max(source.Radii.x, source.Radii.y) * 1.5f + 2f);
	    Vector3 far = new Vector3(scene.Islands[2].Center.x, lateral.y, scene.Islands[2].Center.z);
	    Vector3 visible;
	    Require(source.SegmentHit(start, far, out visible) && duel.TraceSegment(start, far, out contact, false) &&
		contact.Island == 0 && Vector3.Distance(contact.Point, visible) < 0.01f,
		"near-island solid occludes the continuing ray at its earliest contact", ref failed);
	    MM2IslandsDuel occluded = duel;
	    Vector3 occludedOrigin = start;
	    Vector3 occludedTarget = far;
	    int ignored = -1;
	    // The same buried ray, with no island ignored, must have no blast line of sight.
	    Require(!occluded.HasBlastLineOfSight(occludedOrigin, occludedTarget, ignored, default(Vector3)),
		"solid island occludes blast line of sight", ref failed);
	    Require(CheckCloseCover(source, duel), "nearby target behind a real island edge receives zero splash", ref failed);
	    // The last island whose footprint contains the opposing carrier is kept; the index stays
	    // -1 if none does.
	    int farPlayer = 1 - duel.ActivePlayer;
	    Vector3 farCarrier = duel.CarrierPosition(farPlayer);
	    int carrierIsland = -1;
	    for (int index = 0; index < scene.Islands.Length; index++)
		if (scene.Islands[index].Contains(farCarrier.x, farCarrier.z)) carrierIsland = index;
	    // A surface hit at the carrier with Player -1 counts as splash. It needs line of sight to
	    // the raised aim point, ignoring the carrier's own island, and more than 25 damage.
	    MM2IslandsContact surfaceContact = new MM2IslandsContact { Point = farCarrier, Island = carrierIsland, Player = -1 };
	    bool exposedSurfaceSplash = carrierIsland >= 0 &&
		duel.HasBlastLineOfSight(farCarrier, target, carrierIsland, default(Vector3)) &&
		duel.DamageForContact(surfaceContact, farPlayer, default(Vector3)) > 25f;
	    Require(exposedSurfaceSplash, "surface contact does not falsely block nearby exposed splash", ref failed);
	    // The same point with Player set to the target must give exactly 40, matching DamageAt(0,
	    // true) checked next.
	    MM2IslandsContact directContact = new MM2IslandsContact { Point = farCarrier, Island = carrierIsland, Player = farPlayer };
	    Require(duel.DamageForContact(directContact, farPlayer, default(Vector3)) == 40f, "confirmed direct hit preserves full damage", ref failed);
	    Require(MM2IslandsDuel.DamageAt(0f, true) == 40f && MM2IslandsDuel.DamageAt(10f, false) == 0f, "bounded direct and splash damage", ref failed);
	    return failed;
	}

	/// <summary>
	/// Looks for one chord just inside the island's edge, with both ends outside the footprint,
	/// that the island's body blocks, and requires zero splash across it. Returns false if none of
	/// the 16 directions yields a usable case.
	/// </summary>
	static bool CheckCloseCover(MM2Island island, MM2IslandsDuel duel)
	{
	    for (int sample = 0; sample < 16; sample++)
	    {
		// Sixteen directions 22.5 degrees apart; sample 4 gives outward (0, 0, 1) and lateral (-1,
		// 0, 0).
		float angle = sample * Mathf.PI / 8f;
		Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
		Vector3 lateral = new Vector3(-outward.z, 0f, outward.x);
		float inside = 0f;
		float outside = Mathf.Max(island.Radii.x, island.Radii.y) * 2f;
		// Bisects along the ray for the footprint edge, treating the centre as inside. Eighteen
		// halvings narrow the starting bracket of twice the larger radius R down to 2R/262144.
		for (int iteration = 0; iteration < 18; iteration++)
		{
		    float midpoint = (inside + outside) * .5f;
		    Vector3 point = island.Center + outward * midpoint;
		    if (island.Contains(point.x, point.z)) inside = midpoint; else outside = midpoint;
		}
		// Steps 0.025 back inside the edge and 0.3 below the surface there, so the chord's middle
		// lies within solid ground while both 1.7-unit ends, checked next, must be outside the
		// footprint.
		Vector3 local = island.Center + outward * Mathf.Max(0f, inside - .025f);
		float top = island.SurfaceY(local.x, local.z);
		if (!MM2IslandsDuel.Finite(top)) continue;
		local.y = top - .3f;
		Vector3 startOne = local - lateral * 1.7f;
		Vector3 end = local + lateral * 1.7f;
		if (island.Contains(startOne.x, startOne.z) || island.Contains(end.x, end.z)) continue;
		MM2IslandsContact sideContact;
		// Directions where the chord hits no island, or where splash at the hit-to-end distance
		// would already be zero, are skipped, so a zero result comes from the cover.
		if (!duel.TraceSegment(startOne, end, out sideContact, false) || sideContact.Island < 0) continue;
		float metres = Vector3.Distance(sideContact.Point, end);
		if (MM2IslandsDuel.DamageAt(metres, false) <= 0f) continue;
		return duel.SplashDamageAt(sideContact.Point, end, sideContact.Island, end - startOne) == 0f;
	    }
	    return false;
	}

	/// <summary>
	/// Samples a 7 by 7 grid of surface heights per island, spaced a quarter radius apart on each
	/// axis so it spans 0.75 radius either side of the centre; three islands give 147 values.
	/// </summary>
	static List<float> Profile(MM2IslandsScene scene)
	{
	    List<float> result = new List<float>();
	    foreach (MM2Island island in scene.Islands)
		for (int z = -3; z <= 3; z++)
		    for (int x = -3; x <= 3; x++)
			result.Add(island.SurfaceY(island.Center.x + x * island.Radii.x / 4f, island.Center.z + z * island.Radii.y / 4f));
	    return result;
	}

	/// <summary>
	/// Two negative infinities at the same index count as equal; any other non-finite value, or a
	/// gap over 0.0001, makes the profiles differ.
	/// </summary>
	static bool SameProfile(List<float> a, List<float> b)
	{
	    if (a.Count != b.Count) return false;
	    for (int index = 0; index < a.Count; index++)
	    {
		if (float.IsNegativeInfinity(a[index]) && float.IsNegativeInfinity(b[index])) continue;
		if (!MM2IslandsDuel.Finite(a[index]) || !MM2IslandsDuel.Finite(b[index]) || Mathf.Abs(a[index] - b[index]) > 0.0001f) return false;
	    }
	    return true;
	}

	/// <summary>
	/// Searches a fixed set of aims for one that damages the opponent, packing yaw, elevation and
	/// power into aim's x, y and z. Returns true on the first predicted direct hit on the opponent;
	/// otherwise returns true only if the best predicted damage reaches 15.
	/// </summary>
	static bool FindDelivery(MM2IslandsDuel duel, out Vector3 aim)
	{
	    aim = Vector3.zero;
	    int opponent = 1 - duel.ActivePlayer;
	    float bestDamage = 0f;
	    Vector3 currentCarrier = duel.CarrierPosition(duel.ActivePlayer);
	    Vector3 opponentCarrier = duel.CarrierPosition(opponent) - currentCarrier;
	    float horizontalDistance = new Vector2(opponentCarrier.x, opponentCarrier.z).magnitude;
	    float[] yaws = { 0f, -1.5f, 1.5f };
	    float[] powerOffsets = { 0f, -.75f, .75f, -1.5f, 1.5f };
	    int[] profiles = { 45, 60, 30, 72, 52, 38 };
	    foreach (int elevation in profiles)
	    {
		float angle = elevation * Mathf.Deg2Rad;
		// Moves the start point 1.65 along the elevation direction, then solves the drag-free
		// range equation v² = g·reach² / (2cos²θ(reach·tanθ − height)). At 45 degrees with reach
		// 20 and height 0, the denominator is 20 and v = √(20g). A non-positive denominator means
		// the target lies on or above the line of fire, so that elevation is skipped.
		float reach = horizontalDistance - 1.65f * Mathf.Cos(angle);
		float height = opponentCarrier.y - 1.65f * Mathf.Sin(angle);
		float denominator = 2f * Mathf.Cos(angle) * Mathf.Cos(angle) * (reach * Mathf.Tan(angle) - height);
		if (denominator <= 0f) continue;
		// Treats launch speed as 8 + 0.24 × power and solves that for power.
		float basePower = (Mathf.Sqrt(MM2IslandsDuel.Gravity * reach * reach / denominator) - 8f) / .24f;
		// At most 6 elevations × 3 yaws × 5 power offsets, so 90 predictions, with each power
		// clamped to the range 10–100.
		foreach (float yaw in yaws) for (int offset = 0; offset < powerOffsets.Length; offset++)
		{
		    float power = Mathf.Clamp(basePower + powerOffsets[offset], 10f, 100f);
		    MM2IslandsContact contact; float time;
		    if (!duel.PredictHit(yaw, elevation, power, out contact, out time)) continue;
		    // Damage uses the velocity at impact: launch velocity plus gravity times flight time.
		    float damage = duel.DamageForContact(contact, opponent,
			duel.LaunchVelocityFor(yaw, elevation, power) + Vector3.down * MM2IslandsDuel.Gravity * time);
		    // Shots predicted to hit the shooter are never chosen.
		    if (contact.Player == duel.ActivePlayer) continue;
		    if (damage > bestDamage) { bestDamage = damage; aim = new Vector3(yaw, elevation, power); }
		    if (contact.Player == opponent) return true;
		}
	    }
	    return bestDamage >= 15f;
	}

	/// <summary>
	/// Coroutine that plays the duel under script control and then calls done with the failure and
	/// shot counts, or with (1, 0) when the duel or scene is missing. Keyboard input is turned off
	/// for the run and restored in finally.
	/// </summary>
	public static IEnumerator ExerciseMatch(MM2IslandsDuel duel, System.Action<int, int> done)
	{
	    int failed = 0, fired = 0;
	    if (duel == null || duel.Scene == null)
	    {
		if (done != null) done(1, 0);
		yield break;
	    }
	    bool input = duel.KeyboardEnabled;
	    duel.KeyboardEnabled = false;
	    try
	    {
		duel.ResetDuel();
		List<float> original = Profile(duel.Scene);
		Vector3 initialPlayerCarrier = duel.CarrierPosition(0);
		Vector3 initialOpponentCarrier = duel.CarrierPosition(1);
		// RunAll runs on the freshly reset duel, so its checks see the starting layout.
		failed += RunAll(duel.Scene, duel);
		// Asks for far more than the budget; player 0 must end exactly WalkBudget further along x
		// with no moves left.
		duel.MoveActive(100f);
		Require(duel.MovesRemaining <= .001f && Mathf.Abs(duel.CarrierPosition(0).x - initialPlayerCarrier.x - MM2IslandsDuel.WalkBudget) < .05f,
		    "movement consumes at most the three-metre budget", ref failed);
		duel.ResetDuel();
		duel.SetAim(23f, 47f, 61f);
		Vector3 fixedMuzzle = duel.GetMuzzle();
		Vector3 fixedVelocity = duel.GetLaunchVelocity();
		Vector3 fixedPrediction = duel.PredictPosition(.75f);
		int originalFocus = duel.FocusMode;
		// Each focus mode gets two frames to apply before aim, muzzle, launch velocity and the
		// 0.75-second prediction must match the values taken before switching.
		for (int focus = 0; focus < 3; focus++)
		{
		    duel.SetFocus(focus);
		    yield return null;
		    yield return null;
		    Require(duel.YawDegrees == 23f && duel.ElevationDegrees == 47f && duel.Power == 61f &&
			Vector3.Distance(fixedMuzzle, duel.GetMuzzle()) < .00001f &&
			Vector3.Distance(fixedVelocity, duel.GetLaunchVelocity()) < .00001f &&
			Vector3.Distance(fixedPrediction, duel.PredictPosition(.75f)) < .00001f,
			"camera focus " + focus + " preserves aim, muzzle, velocity and prediction", ref failed);
		}
		duel.SetFocus(originalFocus);
		duel.ResetDuel();
		Vector3 aim;
		bool foundDelivery = FindDelivery(duel, out aim);
		Require(foundDelivery, "bounded sampling finds the comparison delivery", ref failed);
		if (foundDelivery)
		{
		    int target = 1 - duel.ActivePlayer;
		    float untouchedHealth = duel.Health(target);
		    // Turns the found aim 45 degrees, clamped to ±75, so the shot should miss; whatever it
		    // does hit must still match the prediction made with the same aim.
		    duel.SetAim(Mathf.Clamp(aim.x + 45f, -75f, 75f), aim.y, aim.z);
		    MM2IslandsContact predictedMiss;
		    bool missContact = duel.PredictHit(duel.YawDegrees, duel.ElevationDegrees, duel.Power, out predictedMiss, out _);
		    Vector3 commandedMuzzle = duel.GetMuzzle();
		    Vector3 commandedVelocity = duel.GetLaunchVelocity();
		    Require(duel.Fire(), "actual yawed comparison shot launches", ref failed);
		    fired++;
		    // ShotPosition is read before any frame passes, so it must still equal the muzzle.
		    Require(Vector3.Distance(commandedMuzzle, duel.ShotOrigin) < .00001f &&
			Vector3.Distance(commandedVelocity, duel.ShotLaunchVelocity) < .00001f &&
			Vector3.Distance(duel.ShotPosition, commandedMuzzle) < .00001f,
			"actual yawed launch uses predicted muzzle and velocity", ref failed);
		    // Real time is used, so the 18-second deadline does not depend on Time.timeScale.
		    float missDeadline = Time.realtimeSinceStartup + 18f;
		    while (!duel.CanAct && !duel.IsFinished && Time.realtimeSinceStartup < missDeadline) yield return null;
		    Require((duel.CanAct || duel.IsFinished) && duel.LastHitPlayer != target && duel.Health(target) == untouchedHealth,
			"actual yawed shot misses the opponent in depth", ref failed);
		    Require(missContact ? duel.LastHitIsland == predictedMiss.Island && duel.LastHitPlayer == predictedMiss.Player &&
			Vector3.Distance(duel.LastImpact, predictedMiss.Point) < .025f : duel.LastHitIsland == -1 && duel.LastHitPlayer == -1,
			"yawed actual contact agrees with prediction", ref failed);
		    duel.ResetDuel();
		}

		// Plays at most 14 aimed shots; a turn with no usable aim, a refused launch or a timeout
		// ends the loop early.
		int matchShots = 0;
		while (!duel.IsFinished && matchShots < 14)
		{
		    Vector3 chosen;
		    if (!FindDelivery(duel, out chosen)) { Require(false, "bounded aim sampling found damaging delivery", ref failed); break; }
		    int turnBefore = duel.TurnNumber;
		    int target = 1 - duel.ActivePlayer;
		    float before = duel.Health(target);
		    duel.SetAim(chosen.x, chosen.y, chosen.z);
		    MM2IslandsContact predictedContact;
		    bool predictedActualContact = duel.PredictHit(chosen.x, chosen.y, chosen.z, out predictedContact, out _);
		    Vector3 commandedMuzzle = duel.GetMuzzle();
		    Vector3 commandedVelocity = duel.GetLaunchVelocity();
		    bool launched = duel.Fire();
		    // A second Fire in the same turn must be refused.
		    Require(launched && !duel.Fire(), "one projectile per turn", ref failed);
		    if (!launched) break;
		    fired++;
		    matchShots++;
		    Require(Vector3.Distance(commandedMuzzle, duel.ShotOrigin) < .00001f &&
			Vector3.Distance(commandedVelocity, duel.ShotLaunchVelocity) < .00001f,
			"actual directed launch uses predicted muzzle and velocity", ref failed);
		    float deadline = Time.realtimeSinceStartup + 18f;
		    while (!duel.CanAct && !duel.IsFinished && Time.realtimeSinceStartup < deadline) yield return null;
		    Require(duel.CanAct || duel.IsFinished, "flight and settling resolve within deadline", ref failed);
		    if (!duel.CanAct && !duel.IsFinished) break;
		    Require(duel.Health(target) < before, "actual projectile damages predicted opponent", ref failed);
		    Require(predictedActualContact && duel.LastHitIsland == predictedContact.Island && duel.LastHitPlayer == predictedContact.Player &&
			Vector3.Distance(duel.LastImpact, predictedContact.Point) < .025f,
			"actual directed contact agrees with fixed-step prediction", ref failed);
		    // Only the first shot must be a direct hit; later shots may damage the target by
		    // splash.
		    if (matchShots == 1)
			Require(duel.LastHitPlayer == target, "target-directed comparison hits the actual opponent sphere", ref failed);
		    Require(duel.IsFinished || duel.TurnNumber == turnBefore + 1, "shot hands off exactly one turn", ref failed);
		}
		Require(duel.IsFinished && duel.Winner >= 0, "actual projectiles produce a winner", ref failed);
		// Profiles taken before and after the match must differ, and after reset they must match
		// again.
		Require(!SameProfile(original, Profile(duel.Scene)), "match leaves real crater damage", ref failed);
		if (duel.IsFinished && duel.Winner >= 0)
		{
		    yield return null;
		}
		duel.ResetDuel();
		Require(SameProfile(original, Profile(duel.Scene)), "reset restores identical terrain profile", ref failed);
		Require(duel.CanAct && duel.ActivePlayer == 0 && duel.TurnNumber == 1 && duel.ShotsFired == 0 &&
		    duel.Health(0) == 100f && duel.Health(1) == 100f &&
		    Vector3.Distance(initialPlayerCarrier, duel.CarrierPosition(0)) < .001f &&
		    Vector3.Distance(initialOpponentCarrier, duel.CarrierPosition(1)) < .001f,
		    "reset restores health, actors and turn", ref failed);
		// Fires and resets at once, then waits a quarter second of real time; the cancelled shot
		// must not land, count or advance the turn.
		duel.Fire();
		duel.ResetDuel();
		int resetTurn = duel.TurnNumber;
		float until = Time.realtimeSinceStartup + .25f;
		while (Time.realtimeSinceStartup < until) yield return null;
		Require(duel.CanAct && duel.ShotsFired == 0 && duel.TurnNumber == resetTurn && duel.Health(0) == 100f && duel.Health(1) == 100f,
		    "reset cancels pending projectile", ref failed);
	    }
	    finally { duel.KeyboardEnabled = input; }
	    if (done != null) done(failed, fired);
	}
    }
}
