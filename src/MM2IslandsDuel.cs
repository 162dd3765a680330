/*
 * Runs a two-player turn-based artillery duel in which the active carrier aims by bearing,
 * elevation and power, may walk a limited distance across its home island, and fires a parcel
 * whose ballistic path is stepped at a fixed rate against island surfaces and carrier hit spheres.
 * An impact applies direct damage or splash damage that rock can block, carves the island beneath,
 * and re-seats both carriers on their home islands. A carrier left with no ground under it loses
 * all health and falls. State moves from Ready to Flight to Settling and back to Ready, or to
 * Finished once a carrier has no health. Initialize must run before any scene-dependent call, and
 * every spawned effect is recorded so that a reset or destroy removes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Turn-based duel between two Mail Carriers on floating islands.</summary>
    [DisallowMultipleComponent]
    public sealed class MM2IslandsDuel : MonoBehaviour
    {
        /// <summary>
        /// Shared by the closed-form shot path, the falling carriers and the parcel's velocity for
        /// its pose.
        /// </summary>
        public const float Gravity = 9.81f;
        /// <summary>
        /// Carriers are hit-tested as spheres of this radius, centred HitHeight above their
        /// transform position.
        /// </summary>
        public const float HitRadius = 1.1f;
        public const float HitHeight = 1.35f;
        /// <summary>
        /// Meters of sideways walking allowed per turn; refilled at reset and at each turn change.
        /// </summary>
        public const float WalkBudget = 3f;
        /// <summary>
        /// Both live flight and PredictHit advance by this 1/120 s step, so the preview and the
        /// real shot test the same segments.
        /// </summary>
        public const float FixedStep = 1f / 120f;

        private enum State { Uninitialized, Ready, Flight, Settling, Finished }
        /// <summary>
        /// Indexed by the shooter (0 or 1) to tint the parcel.
        /// </summary>
        private static readonly Color[] Accent =
        { new Color(.36f, .84f, .77f), new Color(1, .43f, .20f) };

        private MM2IslandsScene scene;
        private State state;
        private MM2ShotVisual shot;
        /// <summary>
        /// Fixed at Fire; each position in flight is computed from these and flightTime rather than
        /// integrated, so error does not build up.
        /// </summary>
        private Vector3 origin, launchVelocity;
        /// <summary>
        /// accumulator carries leftover frame time between Update calls; settleTime counts seconds
        /// spent in Settling.
        /// </summary>
        private float flightTime, accumulator, settleTime;
        private int shooter;
        /// <summary>
        /// Twelve aim dashes, created lazily in LateUpdate.
        /// </summary>
        private LineRenderer[] guide;
        private Material guideMaterial;

        public int ActivePlayer { get; private set; }
        public int TurnNumber { get; private set; }
        public int ShotsFired { get; private set; }
        /// <summary>
        /// -1 while the duel runs, and also after a draw.
        /// </summary>
        public int Winner { get; private set; } = -1;
        public string Phase => state.ToString();
        public string Status { get; private set; } = "Preparing the islands";
        public bool CanAct => state == State.Ready;
        public bool IsFlying => state == State.Flight;
        public bool IsFinished => state == State.Finished;
        /// <summary>
        /// Per-player aim arrays are read through ActivePlayer, so these values switch sides with
        /// the turn.
        /// </summary>
        public float YawDegrees => yaw[ActivePlayer];
        public float ElevationDegrees => elevation[ActivePlayer];
        public float Power => power[ActivePlayer];
        public float MovesRemaining { get; private set; }
        public int LastHitIsland { get; private set; } = -1;
        public int LastHitPlayer { get; private set; } = -1;
        public Vector3 LastImpact { get; private set; }
        public Vector3 ShotPosition { get; private set; }
        public Vector3 ShotOrigin => origin;
        public Vector3 ShotLaunchVelocity => launchVelocity;
        public float ShotFlightTime => flightTime;
        public MM2IslandsScene Scene => scene;
        public bool KeyboardEnabled { get; set; } = true;
        public int FocusMode { get; private set; }

        /// <summary>
        /// Health per player, starting at 100 and never reduced below 0.
        /// </summary>
        private readonly float[] hp = { 100, 100 };
        private readonly float[] yaw = new float[2];
        private readonly float[] elevation = { 45, 45 };
        private readonly float[] power = { 52, 52 };
        /// <summary>
        /// The island each carrier stood on at reset; walking and regrounding only ever use this
        /// island.
        /// </summary>
        private readonly int[] homeIsland = { -1, -1 };
        /// <summary>
        /// Per-carrier fall state, advanced under gravity during Settling.
        /// </summary>
        private readonly bool[] falling = new bool[2];
        private readonly float[] fallSpeed = new float[2];
        /// <summary>
        /// Parcels and any new scene roots spawned during shots, destroyed by ClearEffects on reset
        /// or destroy.
        /// </summary>
        private readonly List<GameObject> ownedEffects = new List<GameObject>();

        public void Initialize(MM2IslandsScene value)
        {
            // Fewer than three islands, or a null scene, is rejected before any state is touched.
            if (value == null || value.Islands == null || value.Islands.Length < 3)
                throw new ArgumentException("Islands requires three initialized islands.", "value");
            scene = value;
            var hud = GetComponent<MM2IslandsHud>();
            if (hud == null) hud = gameObject.AddComponent<MM2IslandsHud>();
            hud.Initialize(this);
            ResetDuel();
        }

        public void ResetDuel()
        {
            if (scene == null) throw new InvalidOperationException("Initialize the Islands scene first.");
            // Set first so that if a check below throws, Update keeps ignoring frames instead of
            // running a half-reset duel.
            state = State.Uninitialized;
            ClearEffects();
            // Terrain is restored before the actors so that IslandUnder below measures against
            // uncarved surfaces.
            foreach (var island in scene.Islands)
                if (island != null) island.ResetTerrain();
            scene.ResetActors();
            if (scene.CarrierObjects == null || scene.CarrierObjects.Length != 2)
                throw new InvalidOperationException("Islands requires exactly two Carrier roots.");
            for (var i = 0; i < 2; i++)
            {
                if (scene.CarrierObjects[i] == null) throw new InvalidOperationException("Missing Carrier root.");
                hp[i] = 100; yaw[i] = 0; elevation[i] = 45; power[i] = 52;
                falling[i] = false; fallSpeed[i] = 0;
                // The home island is the one whose surface height under the carrier is closest to
                // the carrier's y.
                homeIsland[i] = IslandUnder(CarrierPosition(i));
                if (homeIsland[i] < 0) throw new InvalidOperationException("Carrier must start on an island.");
                Reground(i);
            }
            // Checked only after both carriers have been placed, because the comparison needs both
            // indices.
            if (homeIsland[0] == homeIsland[1]) throw new InvalidOperationException("Carriers need separate islands.");
            ActivePlayer = 0; TurnNumber = 1; ShotsFired = 0; Winner = -1; MovesRemaining = WalkBudget;
            flightTime = accumulator = settleTime = 0; LastImpact = ShotPosition =
                Vector3.zero; LastHitPlayer = LastHitIsland = -1;
            state = State.Ready;
            Status = "Player 1 · Post's delivery";
            SetFocus(0);
            scene.AimLaunchers(GetLaunchVelocity().normalized, ActivePlayer);
        }

        public float Health(int player) { ValidatePlayer(player); return hp[player]; }
        public Vector3 CarrierPosition(int player)
        {
            ValidatePlayer(player);
            // Returns Vector3.zero rather than throwing when the scene or root is missing.
            return scene == null || scene.CarrierObjects == null || scene.CarrierObjects[player] == null
                ? Vector3.zero : scene.CarrierObjects[player].transform.position;
        }
        static void ValidatePlayer(int player)
        { if (player < 0 || player > 1) throw new ArgumentOutOfRangeException("player"); }
        public static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }

        public void SetAim(float bearing, float angle, float strength)
        {
            // Ignored unless Ready or if any input is NaN or infinite; clamps are bearing ±75°,
            // elevation 10–80°, power 10–100.
            if (!CanAct || !Finite(bearing) || !Finite(angle) || !Finite(strength)) return;
            yaw[ActivePlayer] = Mathf.Clamp(bearing, -75, 75);
            elevation[ActivePlayer] = Mathf.Clamp(angle, 10, 80);
            power[ActivePlayer] = Mathf.Clamp(strength, 10, 100);
            scene.AimLaunchers(GetLaunchVelocity().normalized, ActivePlayer);
        }

        /// <summary>Simulate aiming without granting authority over another Carrier.</summary>
        public Vector3 LaunchVelocityFor(float bearing, float angle, float strength)
        {
            // Bearing is measured from the flat direction toward the opponent, so bearing 0 aims
            // straight at them; if the carriers are stacked vertically, world forward is used.
            var toTarget = CarrierPosition(1 - ActivePlayer) - CarrierPosition(ActivePlayer);
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < .0001f) toTarget = Vector3.forward;
            var flat = Quaternion.AngleAxis(bearing, Vector3.up) * toTarget.normalized;
            var radians = angle * Mathf.Deg2Rad;
            // Speed is 8 + 0.24 × strength, so power 52 gives 20.48 m/s, which at 45° is about
            // 14.48 m/s both horizontally and up.
            return (flat * Mathf.Cos(radians) + Vector3.up * Mathf.Sin(radians))
                * (8f + .24f * strength);
        }
        public Vector3 GetLaunchVelocity() => LaunchVelocityFor(YawDegrees, ElevationDegrees, Power);
        public Vector3 MuzzleFor(Vector3 velocity)
        { return CarrierPosition(ActivePlayer) + Vector3.up * HitHeight + velocity.normalized * 1.65f; }
        public Vector3 GetMuzzle() => MuzzleFor(GetLaunchVelocity());
        public static Vector3 BallisticPosition(Vector3 start, Vector3 velocity, float seconds)
        { return start + velocity * seconds + Vector3.down * (.5f * Gravity * seconds * seconds); }
        public Vector3 PredictPosition(float seconds)
        { return BallisticPosition(GetMuzzle(), GetLaunchVelocity(), Mathf.Max(0, seconds)); }

        public void SetFocus(int mode)
        {
            FocusMode = Mathf.Clamp(mode, 0, 2);
            if (scene != null) scene.SetFocus(FocusMode);
        }

        /// <summary>Small, clamped authored walk; always lands on the same island.</summary>
        public void MoveActive(float meters)
        {
            // Does nothing unless Ready, and ignores non-finite or near-zero requests.
            if (!CanAct || !Finite(meters) || Mathf.Abs(meters) < .00001f) return;
            // Limits the request to the remaining budget in either direction.
            var clamped = Mathf.Clamp(meters, -MovesRemaining, MovesRemaining);
            var start = CarrierPosition(ActivePlayer); var target = start;
            // The walk moves only along x; z stays fixed.
            var island = scene.Islands[homeIsland[ActivePlayer]];
            const float maxStep = .06f;
            // Samples at most every 6 cm, so a 0.5 m walk takes ceil(0.5 / 0.06) = 9 samples.
            var samples = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(clamped) / maxStep));
            for (var i = 1; i <= samples; i++)
            {
                var x = start.x + clamped * i / samples;
                // All four footprint probes (±0.38 m in x, ±0.30 m in z) must lie on the island,
                // otherwise the walk stops at the last good sample.
                if (!island.Contains(x - .38f, start.z) || !island.Contains(x + .38f, start.z)
                    || !island.Contains(x, start.z - .30f) || !island.Contains(x, start.z + .30f)) break;
                var ground = island.SurfaceY(x, start.z);
                // A height change of more than 0.32 m from the last accepted sample also stops the
                // walk.
                if (!Finite(ground) || Mathf.Abs(ground - target.y) > .32f) break;
                target = new Vector3(x, ground, start.z);
            }
            // Charges only the distance actually covered, so a blocked walk costs only what was
            // walked.
            MovesRemaining = Mathf.Max(0, MovesRemaining - Mathf.Abs(target.x - start.x));
            scene.CarrierObjects[ActivePlayer].transform.position = target;
            scene.AimLaunchers(GetLaunchVelocity().normalized, ActivePlayer);
        }

        public bool Fire()
        {
            // Returns false unless Ready; otherwise freezes the current aim and muzzle for the
            // flight.
            if (!CanAct) return false;
            shooter = ActivePlayer; origin = GetMuzzle(); launchVelocity = GetLaunchVelocity();
            flightTime = accumulator = 0; ShotPosition = origin;
            LastHitPlayer = LastHitIsland = -1; state = State.Flight; ShotsFired++;
            Status = "Parcel in flight";
            // Roots are listed before the parcel's visual is set up, so that AdoptRoots can claim
            // any new root objects it creates.
            var roots = SnapshotRoots();
            var parcel = new GameObject("Islands parcel");
            ownedEffects.Add(parcel);
            shot = parcel.AddComponent<MM2ShotVisual>();
            shot.Initialize(Accent[shooter]);
            shot.SetPose(origin, launchVelocity);
            AdoptRoots(roots);
            var motion = scene.CarrierObjects[shooter].GetComponentInChildren<MM2CarrierMotion>();
            if (motion != null) motion.NotifyFire();
            scene.NotifyLaunch(origin);
            return true;
        }

        void Update()
        {
            if (state == State.Uninitialized) return;
            if (KeyboardEnabled) ReadKeyboard();
            // Frame time is capped at 0.1 s, so a stall produces at most 12 flight steps in one
            // frame, within the 16-step guard.
            var delta = Mathf.Min(Time.deltaTime, .1f);
            if (state == State.Flight)
            {
                accumulator += delta;
                // The loop also stops as soon as a step leaves Flight, which is how an impact ends
                // the stepping.
                for (var guard = 16; accumulator >= FixedStep && state == State.Flight && guard-- > 0;)
                {
                    accumulator -= FixedStep;
                    SimulateStep();
                }
            }
            else if (state == State.Settling)
            {
                settleTime += delta;
                var anyFalling = false;
                for (var i = 0; i < 2; i++)
                {
                    if (!falling[i]) continue;
                    // Each falling carrier gains speed under gravity; once below y = -30 it stops
                    // moving and no longer holds up the turn.
                    fallSpeed[i] += Gravity * delta;
                    scene.CarrierObjects[i].transform.position += Vector3.down * fallSpeed[i] * delta;
                    if (CarrierPosition(i).y < -30f) falling[i] = false; else anyFalling = true;
                }
                // The turn ends only after at least 1.1 seconds of settling and once no carrier
                // is still falling.
                if (settleTime >= 1.1f && !anyFalling) CompleteTurn();
            }
        }

        private void ReadKeyboard()
        {
            // Returns right after a reset so the rest of this frame does not act on the new duel.
            if (Input.GetKeyDown(KeyCode.R)) { ResetDuel(); return; }
            if (Input.GetKeyDown(KeyCode.Alpha1)) SetFocus(0);
            if (Input.GetKeyDown(KeyCode.Alpha2)) SetFocus(1);
            if (Input.GetKeyDown(KeyCode.Alpha3)) SetFocus(2);
            if (!CanAct) return;
            var delta = Mathf.Min(Time.deltaTime, .1f);
            var yawAxis = (Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0);
            var angleAxis = (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0);
            var powerAxis = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
            SetAim(YawDegrees + yawAxis * 28 * delta, ElevationDegrees + angleAxis * 25 * delta,
                Power + powerAxis * 32 * delta);
            var walk = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0);
            MoveActive(walk * 2.5f * delta);
            // Checked after aiming and walking, so the shot uses this frame's adjustments.
            if (Input.GetKeyDown(KeyCode.Space)) Fire();
        }

        /// <summary>
        /// Solves |local + t·delta|² = r² for the smaller root. For example, from (0,0,-5) to
        /// (0,0,5) with r = 1: a = 100, b = -50, c = 24, disc = 100, t = 0.4, so the hit is at z =
        /// -1.
        /// </summary>
        public static bool SweepSphere(Vector3 from, Vector3 to, Vector3 center, float radius, out float fraction)
        {
            var delta = to - from; var local = from - center;
            var startC = Vector3.Dot(local, local) - radius * radius;
            // A segment that starts inside the sphere counts as a hit at fraction 0.
            fraction = 0f; if (startC <= 0f) return true;
            // A zero-length segment outside the sphere cannot hit.
            var a = Vector3.Dot(delta, delta); if (a < .0000001f) return false;
            var b = Vector3.Dot(local, delta); var disc = b * b - a * startC;
            if (disc < 0f) return false;
            var t = (-b - Mathf.Sqrt(disc)) / a;
            // Roots outside the segment mean it stops short of, or starts past, the sphere.
            if (t < 0f || t > 1f) return false;
            fraction = t; return true;
        }

        /// <summary>Returns the nearest island or Carrier hit along the segment.</summary>
        public bool TraceSegment(Vector3 from, Vector3 to, out MM2IslandsContact contact,
            bool includePlayers = true)
        {
            // A fraction of 2 means nothing hit; any real hit has a fraction from 0 to 1, so the
            // nearest one wins.
            contact = new MM2IslandsContact { Fraction = 2, Island = -1, Player = -1 };
            var d = to - from; var n2 = d.sqrMagnitude;
            for (var i = 0; i < scene.Islands.Length; i++)
            {
                if (scene.Islands[i] == null || !scene.Islands[i].SegmentHit(from, to, out var p)) continue;
                // The island's hit point is projected onto the segment to get a fraction, so
                // island and sphere hits are compared on the same scale.
                var t = n2 > .0000001f ? Mathf.Clamp01(Vector3.Dot(p - from, d) / n2) : 0f;
                if (t < contact.Fraction) contact = new MM2IslandsContact
                { Point = p, Fraction = t, Island = i, Player = -1 };
            }
            if (includePlayers) for (var i = 0; i < 2; i++)
            {
                // Carriers with no health are not hittable.
                if (hp[i] <= 0) continue;
                if (SweepSphere(from, to, CarrierPosition(i) + Vector3.up * HitHeight,
                    HitRadius, out var t) && t < contact.Fraction)
                    contact = new MM2IslandsContact { Point = Vector3.Lerp(from, to, t),
                        Fraction = t, Island = -1, Player = i };
            }
            return contact.Fraction <= 1f;
        }

        public bool PredictHit(float bearing, float angle, float strength, out MM2IslandsContact contact,
            out float seconds)
        {
            // Mirrors SimulateStep from the same muzzle for up to 1440 steps (12 s), so the
            // prediction matches the live shot.
            var initial = LaunchVelocityFor(bearing, angle, strength);
            var muzzle = MuzzleFor(initial);
            var prior = muzzle;
            contact = new MM2IslandsContact { Island = -1, Player = -1, Fraction = 2 };
            for (var i = 1; i <= 1440; i++)
            {
                seconds = i * FixedStep;
                var next = BallisticPosition(muzzle, initial, seconds);
                if (TraceSegment(prior, next, out contact))
                { seconds -= FixedStep * (1f - contact.Fraction); return true; }
                // Falling below y = -30 ends the search, as it ends a live shot; the result is
                // false with 12 seconds.
                if (next.y < -30f) break;
                prior = next;
            }
            seconds = 12f;
            return false;
        }

        private void SimulateStep()
        {
            // Both ends are recomputed from the closed form, so the segment depends only on
            // flightTime.
            var a = BallisticPosition(origin, launchVelocity, flightTime);
            var b = BallisticPosition(origin, launchVelocity, flightTime + FixedStep);
            if (TraceSegment(a, b, out var contact))
            {
                // Time advances only up to the contact, so the incoming velocity used for damage
                // matches the moment of impact.
                flightTime += FixedStep * contact.Fraction;
                ShotPosition = contact.Point;
                if (shot != null) shot.SetPose(ShotPosition, launchVelocity + Vector3.down * Gravity * flightTime);
                ResolveImpact(contact);
                return;
            }
            flightTime += FixedStep; ShotPosition = b;
            if (shot != null) shot.SetPose(b, launchVelocity + Vector3.down * Gravity * flightTime);
            // The flight limit is 12 s; the shot also ends once it drops below y = -30.
            if (b.y < -30f || flightTime >= 12f)
            {
                LastImpact = b; FinishVisual();
                // A miss still enters Settling, so the turn passes through the normal settle
                // delay.
                state = State.Settling; settleTime = 0; Status = "Lost in space · next delivery";
                scene.NotifyImpact(b);
            }
        }

        public static float DamageAt(float distance, bool direct)
        { return direct ? 40f : 34f * Mathf.Clamp01(1f - Mathf.Max(0, distance - HitRadius) / 3.4f); }
        public bool HasBlastLineOfSight(Vector3 point, Vector3 target, int contactIsland = -1,
            Vector3 incomingDirection = default)
        {
            var eye = point;
            // Lift the blast origin slightly off the hit rock so its own surface does not block it.
            if (contactIsland >= 0 && contactIsland < scene.Islands.Length)
            {
                var island = scene.Islands[contactIsland];
                var surface = island.SurfaceY(point.x, point.z);
                // Within 6 cm of the surface, the offset follows an approximate surface normal
                // found by central differences 8 cm either side.
                if (Finite(surface) && Mathf.Abs(point.y - surface) <= .06f)
                {
                    var west = island.SurfaceY(point.x - .08f, point.z);
                    var east = island.SurfaceY(point.x + .08f, point.z);
                    var north = island.SurfaceY(point.x, point.z - .08f);
                    var south = island.SurfaceY(point.x, point.z + .08f);
                    var sx = Finite(west) && Finite(east) ? (east - west) / .16f : 0;
                    var sz = Finite(north) && Finite(south) ? (south - north) / .16f : 0;
                    eye += new Vector3(-sx, 1, -sz).normalized * .035f;
                }
                else if (incomingDirection.sqrMagnitude > .000001f)
                    eye -= incomingDirection.normalized * .035f;
                else
                {
                    // With no direction given, the point is pushed horizontally away from the
                    // island centre, or straight up if it sits on the centre line.
                    var flat = point - island.Center; flat.y = 0;
                    eye += flat.sqrMagnitude > .000001f ? flat.normalized * .035f : Vector3.up * .035f;
                }
            }
            // Carriers are excluded, so only island rock can shadow a blast.
            return !TraceSegment(eye, target, out _, includePlayers: false);
        }

        public float DamageForContact(MM2IslandsContact contact, int player,
            Vector3 incomingDirection = default)
        {
            ValidatePlayer(player);
            // The carrier struck directly takes 40, while the other carrier still takes splash
            // from the same point.
            if (contact.Player == player) return DamageAt(0, true);
            var center = CarrierPosition(player) + Vector3.up * HitHeight;
            return SplashDamageAt(contact.Point, center, contact.Island, incomingDirection);
        }

        public float SplashDamageAt(Vector3 point, Vector3 target, int contactIsland = -1,
            Vector3 incomingDirection = default)
        {
            var full = DamageAt(Vector3.Distance(point, target), false);
            // Skips the line-of-sight trace when the target is out of blast range.
            if (full <= 0) return 0;
            var shadowed = !HasBlastLineOfSight(point, target, contactIsland, incomingDirection);
            return shadowed ? 0 : full;
        }

        private void ResolveImpact(MM2IslandsContact contact)
        {
            state = State.Settling; settleTime = 0; LastImpact = contact.Point;
            LastHitIsland = contact.Island; LastHitPlayer = contact.Player;
            for (var i = 0; i < 2; i++)
            {
                // The velocity at the moment of impact, used to back the blast point out of the
                // rock when it is not on the surface.
                var incoming = launchVelocity + Vector3.down * Gravity * flightTime;
                var d = DamageForContact(contact, i, incoming);
                hp[i] = Mathf.Max(0, hp[i] - d);
                var motion = scene.CarrierObjects[i].GetComponentInChildren<MM2CarrierMotion>();
                if (d > .001f && motion != null) motion.NotifyHit(d);
            }
            // A direct carrier hit has no island, so the island with the nearest surface under the
            // point is carved instead.
            var target = contact.Island >= 0 ? contact.Island : IslandUnder(contact.Point);
            if (target >= 0)
            {
                var island = scene.Islands[target];
                var surface = island.SurfaceY(contact.Point.x, contact.Point.z);
                // Carves at the surface directly below the contact, since a carrier hit can be
                // well above the ground.
                if (Finite(surface)) island.Carve(new Vector3(contact.Point.x, surface, contact.Point.z), 2.5f, .85f);
            }
            // Runs after carving so the carriers follow the new surface; one whose ground was
            // removed is zeroed and starts falling.
            for (var i = 0; i < 2; i++) Reground(i);
            FinishVisual();
            // Brackets the effect spawn so any new root objects it creates are tracked for
            // cleanup.
            var roots = SnapshotRoots();
            MM2Impact.Spawn(contact.Point, 2.5f, 20261101 + ShotsFired * 7919, scene.SurfaceAt, true);
            AdoptRoots(roots); scene.NotifyImpact(contact.Point);
            Status = contact.Player >= 0 ? "Direct delivery!" : "Island impact · next delivery";
        }

        private int IslandUnder(Vector3 p)
        {
            // Picks the island whose surface height at p's x and z is vertically closest to p,
            // above or below; returns -1 if none has a finite surface there.
            var best = -1; var score = float.PositiveInfinity;
            for (var i = 0; i < scene.Islands.Length; i++)
            {
                if (scene.Islands[i] == null) continue;
                var y = scene.Islands[i].SurfaceY(p.x, p.z);
                if (Finite(y) && Mathf.Abs(p.y - y) < score) { score = Mathf.Abs(p.y - y); best = i; }
            }
            return best;
        }

        private void Reground(int player)
        {
            var p = CarrierPosition(player);
            var y = scene.Islands[homeIsland[player]].SurfaceY(p.x, p.z);
            // A non-finite height means there is no home ground here, so the carrier drops to zero
            // health and falls during Settling.
            if (!Finite(y)) { hp[player] = 0; falling[player] = true; fallSpeed[player] = 0; return; }
            p.y = y; scene.CarrierObjects[player].transform.position = p;
        }

        private void CompleteTurn()
        {
            if (hp[0] <= 0 || hp[1] <= 0)
            {
                state = State.Finished;
                // If both carriers are at zero, Winner stays -1 and the duel is a draw.
                Winner = hp[0] <= 0 && hp[1] <= 0 ? -1 : (hp[0] > 0 ? 0 : 1);
                Status = Winner < 0 ? "A shared delivery · draw" : "Player " + (Winner + 1) + " wins the islands";
                return;
            }
            // Hands the turn over and refills the walk budget for the new active player.
            ActivePlayer = 1 - ActivePlayer; TurnNumber++; MovesRemaining = WalkBudget; state = State.Ready;
            Status = "Player " + (ActivePlayer + 1) + " · " + (ActivePlayer == 0 ? "Post" : "Cargo") + "'s delivery";
            scene.AimLaunchers(GetLaunchVelocity().normalized, ActivePlayer);
            scene.SetFocus(FocusMode);
        }

        void LateUpdate()
        {
            if (scene == null) return;
            if (guide == null)
            {
                // Without the URP unlit shader, no guide is built, and the next frame tries again.
                var shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return;
                guideMaterial = new Material(shader) { name = "Islands aim dots" };
                guideMaterial.SetColor("_BaseColor", new Color(.98f, .93f, .82f));
                guide = new LineRenderer[12];
                for (var i = 0; i < guide.Length; i++)
                {
                    var o = new GameObject("Islands aim dash"); o.transform.SetParent(transform, false);
                    var line = o.AddComponent<LineRenderer>(); line.sharedMaterial = guideMaterial;
                    line.useWorldSpace = true; line.positionCount = 2; line.startWidth = line.endWidth = .055f;
                    line.numCapVertices = 3; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    line.receiveShadows = false; guide[i] = line;
                }
            }
            // Dashes are 0.032 s long and start every 0.08 s, covering about the first 0.91 s of
            // flight; all are hidden outside Ready.
            var visible = CanAct;
            var previous = GetMuzzle();
            for (var i = 0; i < guide.Length; i++)
            {
                var t = i * .08f; var p = PredictPosition(t); var pq = PredictPosition(t + .032f);
                // Traces from the previous dash end so gaps are checked too; after the first
                // obstruction, this dash and every later one stay hidden.
                if (visible && TraceSegment(previous, pq, out _)) visible = false;
                guide[i].enabled = visible;
                if (visible) { guide[i].SetPosition(0, p); guide[i].SetPosition(1, pq); }
                previous = pq;
            }
        }

        private HashSet<int> SnapshotRoots()
        {
            var roots = new HashSet<int>();
            // Records the instance IDs of the root objects in this object's scene.
            foreach (var root in gameObject.scene.GetRootGameObjects()) roots.Add(root.GetInstanceID());
            return roots;
        }

        private void AdoptRoots(HashSet<int> before)
        {
            foreach (var root in gameObject.scene.GetRootGameObjects())
                if (!before.Contains(root.GetInstanceID()) && !ownedEffects.Contains(root)) ownedEffects.Add(root);
        }

        private void FinishVisual()
        {
            // Hands the parcel visual its finish; the object stays in ownedEffects until
            // ClearEffects.
            if (shot != null)
                shot.Finish();
            shot = null;
        }
        private void ClearEffects()
        {
            shot = null;
            foreach (var effect in ownedEffects)
                if (effect != null) { effect.SetActive(false); GameObject.Destroy(effect); }
            ownedEffects.Clear();
        }

        void OnDestroy()
        {
            ClearEffects();
            // Also removes the guide dashes and the material created at runtime in LateUpdate.
            if (guide != null) foreach (var line in guide) if (line != null) Destroy(line.gameObject);
            if (guideMaterial != null) Destroy(guideMaterial);
        }
    }
}
