/*
 * Runs one turn-based artillery duel between two sides of carriers, on either a classic
 * height-field terrain or a layered terrain model, and can keep two networked peers in step.
 * Update passes frame time either to AdvanceSimulation or, online, to NetworkAdvance, which feeds
 * it fixed Step slices and applies queued peer commands between them. Each simulation pass settles
 * carrier support first, then flies the shot, then waits in Settling until CompleteTurn hands the
 * turn to the next unit. StartDuel may only run after Initialize; it reloads the arena and
 * rebuilds carriers, layered bodies, teams and per-match counters. Per-unit arrays indexed by unit
 * number are shared by movement, impact, snapshot and presentation code, and ActionVersion
 * increases on state changes so that delayed actions can detect they are stale.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace Moonmail2 {
    [DisallowMultipleComponent]
    public sealed class MM2Duel : MonoBehaviour {
        /// <summary>
        /// Uninitialized lasts until StartDuel completes. Ready accepts aim, walk and fire. Flight
        /// steps the shot. Settling waits for falling carriers, rock and presentation. Finished
        /// holds the result. AdvanceSimulation does nothing in Uninitialized or Finished.
        /// </summary>
        private enum State { Uninitialized, Ready, Flight, Settling, Finished }
        /// <summary>
        /// Indexed by the shooter's side, 0 or 1, to colour the shot trail in Fire.
        /// </summary>
        private static readonly Color[] Accents = {
            new Color(.40f, .85f, .81f), new Color(1.00f, .46f, .24f)
        };
        /// <summary>
        /// Fixed slice used by shot flight, layered support, network stepping and arc forecasting.
        /// At 60 frames per second a frame of 1/60 s owes two steps.
        /// </summary>
        private const float Step = 1f / 120f;

        // Layered ground
        private MM2LayeredBody[] layeredBodies;
        /// <summary>
        /// Holds leftover time shorter than one Step between calls, so layered support advances in
        /// whole steps only.
        /// </summary>
        private float layeredAccumulator;
        /// <summary>
        /// Marks a Settling phase that did not come from a shot (a walk over a gap, support lost
        /// while Ready, or a diagnostic cut), so FinishSupportTurn gives control back to the same
        /// mover instead of ending the turn.
        /// </summary>
        private bool settlingAfterWalk;
        /// <summary>
        /// The first model found in the order Suite, ApprovedLayouts, Boulder, Layered is used, and
        /// it is looked up again on every access. Null means the height-field path through
        /// heightAt.
        /// </summary>
        public MM2LayeredTerrain LayeredModel {
            get {
                return scene == null ? null :
                    scene.Suite != null ? scene.Suite.Model :
                    scene.ApprovedLayouts != null ? scene.ApprovedLayouts.Model :
                    scene.Boulder != null ? scene.Boulder.Model :
                    scene.Layered == null ? null : scene.Layered.Model;
            }
        }
        /// <summary>
        /// Pushes carved cells into the visible mesh using the same priority order as LayeredModel;
        /// with no layered source it does nothing.
        /// </summary>
        private void SyncSolidMesh() {
            if (scene.Suite != null) scene.Suite.SyncMesh();
            else if (scene.ApprovedLayouts != null) scene.ApprovedLayouts.SyncMesh();
            else if (scene.Boulder != null) scene.Boulder.SyncMesh();
            else if (scene.Layered != null) scene.Layered.SyncMesh();
        }
        /// <summary>
        /// Returns -1 on height-field scenes, where no floor ids exist.
        /// </summary>
        public int FloorOf(int unit) { ValidatePlayer(unit); return layeredBodies == null ? -1 : layeredBodies[unit].FloorId; }
        public float HealthOf(int unit) { ValidatePlayer(unit); return hp[unit]; }
        /// <summary>
        /// On height-field ground a unit counts as grounded only with zero fall velocity and feet
        /// within .001 of the surface height at its x.
        /// </summary>
        public bool UnitGrounded(int unit) {
            ValidatePlayer(unit);
            return layeredBodies != null
                ? layeredBodies[unit].Grounded
                : supportVelocity[unit] == 0f &&
                  Mathf.Abs(CarrierPosition(unit).y - heightAt(CarrierPosition(unit).x)) < .001f;
        }
        /// <summary>
        /// Always false on height-field ground.
        /// </summary>
        public bool UnitBraced(int unit) {
            ValidatePlayer(unit);
            return layeredBodies != null && layeredBodies[unit].Braced;
        }
        // Shot gates use this same sweep on both layered and legacy scenes.
        public bool SweepGround(Vector2 from, Vector2 to, out float fraction) {
            // On height-field ground the sweep runs against heightAt. On layered ground it uses
            // the projectile radius, and fraction is copied from the hit whether or not the sweep
            // reported contact, so callers must check the return value first.
            if (LayeredModel == null) return MM2Ballistics.SweepTerrain(from, to, heightAt, out fraction);
            MM2LayeredTerrain.Hit hit;
            bool did = LayeredModel.Sweep(from.x, from.y, to.x, to.y,
                MM2Ballistics.ProjectileRadius, out hit);
            fraction = hit.Fraction;
            return did;
        }
        /// <summary>
        /// Only a Suite model supplies a real bottom; every other scene uses -8. StepLayeredSupport
        /// eliminates bodies that fall 2 below this value.
        /// </summary>
        private float LayeredBottom {
            get { return scene == null || scene.Suite == null || scene.Suite.Model == null ? -8f : scene.Suite.Model.BottomY; }
        }
        /// <summary>
        /// Gives impact debris a ground query that searches down from half a unit above the impact.
        /// A column with no support returns 20 below the model bottom, so debris there drops out of
        /// view. The start height is fixed when the query is built. On non-suite scenes the method
        /// returns null.
        /// </summary>
        private Func<float, float, float> SuiteDebrisGround(Vector2 point) {
            MM2LayeredTerrain model = scene == null || scene.Suite == null ? null : scene.Suite.Model;
            if (model == null) return null;
            float bottom = model.BottomY;
            float start = point.y + .5f;
            return (x,z) => { MM2LayeredTerrain.Support support; return model.SupportBelow(x, start, .01f, 0f, out support) ? support.Y : bottom - 20f; };
        }
        /// <summary>
        /// Clears layered state for a new match and returns null on height-field scenes, which
        /// sends StartDuel to its classic spawn path. Spawn sources follow the same priority as
        /// LayeredModel.
        /// </summary>
        private MM2LayeredSpawn[] InitializeLayeredBodies() {
            layeredBodies = null;
            layeredAccumulator = 0f;
            settlingAfterWalk = false;
            if (LayeredModel == null) return null;
            MM2LayeredSpawn[] spawns = scene.Suite != null ? scene.Suite.Spawns(TeamSize) :
                scene.ApprovedLayouts != null ? scene.ApprovedLayouts.Spawns(TeamSize) :
                scene.Boulder != null ? MM2BoulderGeometry.Spawns(LayeredModel, TeamSize) :
                MM2LayeredPresets.Spawns(LayeredModel, TeamSize);
            // Suite spawns are checked before any side swap, so team order is verified in the
            // suite's own orientation.
            if (scene.Suite != null) ValidateSuiteRoster(spawns);
            // When the human plays from the right, spawns are mirrored to the other side before
            // bodies are built from them.
            if (HumanOnRight) spawns = MM2Handedness.SwapSides(spawns, TeamSize);
            layeredBodies = new MM2LayeredBody[spawns.Length];
            for (int unit = 0; unit < spawns.Length; unit++) layeredBodies[unit] = new MM2LayeredBody(spawns[unit]);
            return spawns;
        }
        /// <summary>
        /// Throws InvalidOperationException naming the cell on the first rule broken. The spawn
        /// count must equal UnitCount; each spawn's UnitId must equal its index and its Side must
        /// match SideOf and be 0 or 1; X must be finite and within [0, WorldWidth], Y finite; Y
        /// must lie within .001 of a floor the model reports at X; and each side must hold exactly
        /// TeamSize spawns. With TeamSize 2 this means two spawns per side.
        /// </summary>
        private void ValidateSuiteRoster(MM2LayeredSpawn[] spawns) {
            string cell = scene.Suite.CellId;
            if (spawns == null || spawns.Length != UnitCount)
                throw new InvalidOperationException("Suite " + cell + " returned " +
                    (spawns == null ? 0 : spawns.Length) + " spawns for " + UnitCount + " units");
            int[] sideCounts = new int[2];
            for (int unit = 0; unit < spawns.Length; unit++) {
                MM2LayeredSpawn spawn = spawns[unit];
                if (spawn.UnitId != unit || spawn.Side != SideOf(unit) || spawn.Side < 0 || spawn.Side > 1)
                    throw new InvalidOperationException("Suite " + cell + " spawn " + unit + " is not in team order");
                if (!MM2Ballistics.Finite(spawn.X) || !MM2Ballistics.Finite(spawn.Y) ||
                    spawn.X < 0f || spawn.X > LayeredModel.WorldWidth)
                    throw new InvalidOperationException("Suite " + cell + " spawn " + unit + " is outside the arena");
                bool hasFloor = false;
                // Floors are measured for a body's half-width and clearance, so a spawn must stand
                // where a whole body fits.
                float[] floors = LayeredModel.Floors(spawn.X, MM2LayeredBody.HalfWidth, MM2LayeredBody.Clearance).ToArray();
                for (int floor = 0; floor < floors.Length; floor++) hasFloor |= Mathf.Abs(floors[floor] - spawn.Y) <= .001f;
                if (!hasFloor) throw new InvalidOperationException("Suite " + cell + " spawn " + unit + " has no supporting floor");
                sideCounts[spawn.Side]++;
            }
            if (sideCounts[0] != TeamSize || sideCounts[1] != TeamSize)
                throw new InvalidOperationException("Suite " + cell + " teams are unequal");
        }
        /// <summary>
        /// Sweeps from the body centre (feet raised by CenterY) to the nominal muzzle. When rock
        /// lies between them the muzzle moves to the contact point and keeps the nominal z, so a
        /// shot cannot start inside rock. Height-field ground returns the nominal point unchanged.
        /// </summary>
        public Vector3 ClampLayeredMuzzle(Vector3 feet, Vector3 nominal) {
            if (LayeredModel == null) return nominal;
            Vector3 muzzle = feet + Vector3.up * MM2BodyGeometry.CenterY;
            MM2LayeredTerrain.Hit hit;
            return LayeredModel.Sweep(muzzle.x, muzzle.y, nominal.x, nominal.y,
                MM2Ballistics.ProjectileRadius, out hit) ? new Vector3(hit.X, hit.Y, nominal.z) : nominal;
        }
        // Teammates are not rock.
        public bool LayeredCoverBlocks(Vector2 from, Vector2 to) {
            // Uses a zero-radius sweep, and a hit counts as cover only below fraction .9999, so
            // rock that merely touches the end point does not shield it. On height-field ground
            // nothing blocks. ResolveImpact relies on this to spare units hidden from a splash.
            if (LayeredModel == null) return false;
            MM2LayeredTerrain.Hit hit;
            return LayeredModel.Sweep(from.x, from.y, to.x, to.y, 0f, out hit) && hit.Fraction < .9999f;
        }
        /// <summary>
        /// The walk is first clamped to the remaining budget, then shortened for each living unit
        /// that blocks the mover and stands within Clearance of its height. Only units ahead in the
        /// walk direction count, and the mover stops one body width short. With Scale 1, a gap of 3
        /// and a walk of 2, the walk becomes min(2, 3 - 2.1) = 0.9. The budget is charged with the
        /// distance actually walked.
        /// </summary>
        private void MoveLayered(float distance) {
            MM2LayeredBody subject = layeredBodies[ActivePlayer];
            float walk = Mathf.Clamp(distance, -MovesRemaining, MovesRemaining);
            for (int unit = 0; unit < UnitCount; unit++)
                if (Living(unit) && MM2TeamInteraction.BlocksMovement(ActivePlayer, unit, TeamSize) &&
                    Mathf.Abs(CarrierPosition(unit).y - subject.Y) < MM2LayeredBody.Clearance) {
                    float gap = CarrierPosition(unit).x - subject.X;
                    float body = 2.1f * MM2BodyGeometry.Scale; // bodies do not overlap
                    if (walk > 0f && gap >= 0f) walk = Mathf.Min(walk, Mathf.Max(0f, gap - body));
                    if (walk < 0f && gap <= 0f) walk = Mathf.Max(walk, Mathf.Min(0f, gap + body));
                }
            float walked = WalkLayeredBody(subject, LayeredModel, walk);
            MovesRemaining = Mathf.Max(0f,
                MovesRemaining - Mathf.Abs(walked));
            // The carrier transform follows the body record, which is the one the layered
            // simulation moves.
            carriers[ActivePlayer].transform.position = new Vector3(subject.X, subject.Y, 0f);
            // A walk that crossed a gap must visibly find the next floor instead of
            // hanging over the pit until the turn boundary.
            if (!subject.Grounded) {
                // Entering Settling here stops further walk input until the body lands;
                // settlingAfterWalk then returns the turn to this mover.
                state = State.Settling;
                settlingAfterWalk = true;
                settleTime = 0f;
                layeredAccumulator = 0f;
                Status = "Finding the next floor";
                ++ActionVersion;
            }
            // Facing depends on where opponents stand, so it is recomputed after every position
            // change.
            FaceEachOther();
        }
        /// <summary>
        /// Amounts below 0.00001 return 0 without touching the body, so a walk clamped to nothing
        /// by a blocker never calls Move.
        /// </summary>
        internal static float WalkLayeredBody(MM2LayeredBody body, MM2LayeredTerrain model, float amount) {
            return Mathf.Abs(amount) < 0.00001f ? 0f : body.Move(model, amount);
        }
        /// <summary>
        /// Any pending walk settle is cancelled because a shot's settling must end the turn. A
        /// terrain hit is re-swept with the projectile radius over the last step so the carve uses
        /// the real contact point and normal. A direct carrier hit, or a re-sweep that misses,
        /// carves a floor hit at the support under the carrier or impact point, raised by the
        /// radius and facing up. With no support below, nothing is carved.
        /// </summary>
        private void CarveLayeredImpact(Vector2 point, int directPlayer) {
            settlingAfterWalk = false;
            // Resetting the accumulator makes the next support step begin from a whole Step after
            // the carve.
            layeredAccumulator = 0f; // a removed body must not step grounding this frame
            MM2LayeredTerrain.Hit hit;
            // Re-sweep the last flight step so a wall hit carves the wall, not the floor.
            Vector2 before = MM2Ballistics.Position(shotOrigin, shotVelocity,
                Mathf.Max(0f, flightTime - Step), ShotWind);
            // SimulateShot has already advanced flightTime past the hit, so before and after
            // bracket exactly the step that struck.
            Vector2 after = MM2Ballistics.Position(shotOrigin, shotVelocity, flightTime, ShotWind);
            if (directPlayer < 0 && LayeredModel.Sweep(before.x, before.y, after.x, after.y,
                MM2Ballistics.ProjectileRadius, out hit)) LayeredModel.Carve(hit);
            else {
                MM2LayeredTerrain.Support support;
                // A direct hit carves under the struck carrier's feet rather than under the point
                // where the shot met its body.
                float carrierHeight = directPlayer >= 0 ? CarrierPosition(directPlayer).y : point.y;
                if (LayeredModel.SupportBelow(point.x, carrierHeight, .01f, 0f, out support))
                    LayeredModel.Carve(new MM2LayeredTerrain.Hit {
                        X = point.x, Y = support.Y + MM2Ballistics.ProjectileRadius, NormalY = 1f });
            }
            // The mesh is synced even when no carve happened.
            SyncSolidMesh();
        }
        /// <summary>
        /// Runs whole Steps only. Each step snapshots who is alive, steps every body and falling
        /// rock, charges rock damage, moves carrier transforms to their bodies, and eliminates
        /// crushed bodies and those more than 2 below the bottom.
        /// </summary>
        private void StepLayeredSupport(float dt) {
            layeredAccumulator += dt;
            // At most 16 steps per call, 16/120 ≈ 0.133 s; Update clamps frames to 0.1 s, so the
            // cap only matters after stalls, and the excess stays in the accumulator.
            int budget = 16;
            while (layeredAccumulator >= Step && budget-- > 0) {
                layeredAccumulator -= Step;
                // The world step reads this snapshot so units knocked out earlier in the same step
                // are already excluded.
                for (int unit = 0; unit < UnitCount; unit++) layeredAlive[unit] = Living(unit);
                MM2LayeredWorld.Step(LayeredModel, layeredBodies, layeredAlive, Step, TeamSize);
                // Each shot's rock contact is charged once per unit.
                if (rockShot != ShotsFired) {
                    // rockCharged belongs to the shot numbered rockShot. When a new shot has been
                    // fired the flags reset, so each unit takes RockContactDamage at most once per
                    // shot, however many steps its body reports rock contact.
                    rockShot = ShotsFired;
                    Array.Clear(rockCharged, 0, rockCharged.Length);
                }
                for (int unit = 0; unit < UnitCount; unit++) {
                    if (!Living(unit)) continue;
                    MM2LayeredBody body = layeredBodies[unit];
                    // Whether rock can hurt a unit uses the same team rule as the last shot's
                    // shooter, so rock falling during a walk settle follows that shooter's rule
                    // too.
                    if (body.RockStruck > 0 && !rockCharged[unit] && CanShotAffect(shooter, unit)) {
                        rockCharged[unit] = true;
                        hp[unit] = Mathf.Max(0f,
                            hp[unit] - RockContactDamage);
                        // An eliminated unit skips its transform update and the checks below, so
                        // it is not eliminated a second time.
                        if (hp[unit] <= 0f) {
                            EliminateUnsupported(unit, "lost under falling rock");
                            continue;
                        }
                    }
                    // An invalid or out-of-arena body is not shown; the loss
                    // condition below handles it.
                    if (!body.Invalid && MM2Ballistics.Finite(body.X) && MM2Ballistics.Finite(body.Y) &&
                        body.X >= 0f && body.X <= LayeredModel.WorldWidth) {
                        // A body in an invalid or out-of-range state keeps its last shown
                        // position.
                        carriers[unit].transform.position = new Vector3(body.X, body.Y, 0f);
                    }
                    // The reason follows a fixed precedence: invalid state first, then crushed,
                    // otherwise a fall below the bottom.
                    if (body.Crushed || body.Y < LayeredBottom - 2f)
                        EliminateUnsupported(unit, body.Invalid ? "lost the route (invalid body state)" :
                            body.Crushed ? "lost under falling terrain" : "fell out of the route");
                }
            }
        }
        /// <summary>
        /// Only layered settling comes here; unlike the height-field path there is no 0.65 s
        /// minimum, and the turn ends as soon as everything rests.
        /// </summary>
        private void FinishSupportSettling(float dt) {
            settleTime += dt;
            if (SupportSettled()) FinishSupportTurn();
        }
        /// <summary>
        /// Online the turn ends without waiting for presentation, so neither peer's pace depends on
        /// effects. A walk settle returns to Ready for the same mover when no winner exists and the
        /// mover still lives; every other case completes the turn.
        /// </summary>
        private void FinishSupportTurn() {
            // Offline, the turn waits for the shot's presentation to finish.
            if (!IsNetworkMatch && ShotPresentationPending) return;
            // A walk settle keeps the current turn number, so no end-of-turn snapshot is sent for
            // it.
            if (settlingAfterWalk && teams.Winner == -1 && Living(ActivePlayer)) {
                settlingAfterWalk = false; state = State.Ready; ++ActionVersion;
                Status = WithSupportNotice(PlayerLabel(ActivePlayer) + ", your parcel is ready");
            } else {
                settlingAfterWalk = false;
                CompleteTurn();
            }
        }
        /// <summary>
        /// On layered ground the search starts half a unit above the feet and the surface found is
        /// accepted only within .55 of them; otherwise the feet height is returned. Feet at 3 with
        /// support at 2.6 give 2.6, while support at 1.0 gives 3.
        /// </summary>
        public float SurfaceNear(float x, float feet) {
            if (LayeredModel == null) return heightAt(x);
            MM2LayeredTerrain.Support support;
            // Only a surface within a short step belongs to the carrier being moved.
            return LayeredModel.SupportBelow(x, feet + .5f, .01f, 0f, out support) &&
                Mathf.Abs(support.Y - feet) <= .55f ? support.Y : feet;
        }
        // Diagnostic only: runs the shot carve branch along a given segment
        // without a ballistic trace.
        internal bool LayeredDiagnosticCut(float ax, float ay, float bx, float by) {
            // Works only when the proof capture is requested, the ground is layered and the duel
            // is Ready. It returns false when the sweep misses or when Carve reports nothing
            // removed.
            if (!MM2LayeredProof.Requested || LayeredModel == null || state != State.Ready) return false;
            MM2LayeredTerrain.Hit hit;
            if (!LayeredModel.Sweep(ax, ay, bx, by, MM2Ballistics.ProjectileRadius, out hit)) return false;
            if (LayeredModel.Carve(hit) == 0) return false;
            // Settling is entered like a walk settle, so the mover keeps its turn once the rock
            // has fallen.
            state = State.Settling; settlingAfterWalk = true; settleTime = layeredAccumulator = 0f;
            ++ActionVersion; Status = "Support excavation / diagnostic capture"; SyncSolidMesh(); return true;
        }
        /// <summary>
        /// Empty after success; otherwise a short code ("online", "cell", "scene") or the message
        /// of the exception StartDuel threw.
        /// </summary>
        public string LastLayoutTestError { get; private set; } = "";
        // Layout test entry. Restarts the ordinary match initialization with an
        // exact suite cell selected, restoring the previous selection on failure.
        public bool RestartLayoutTest(MM2LabOption option, string cell) {
            // Online matches are refused outright. The cell must be a lab cell and split into
            // arena, suite cell and terrain before anything changes.
            LastLayoutTestError = "";
            if (IsNetworkMatch || network != null) { LastLayoutTestError = "online"; return false; }
            if (!MM2LayoutLab.IsLabCell(cell)) { LastLayoutTestError = "cell"; return false; }
            string arena, suiteCell; MM2TerrainKind terrain;
            if (!MM2ArenaSuiteProof.TrySplit(cell, out arena, out suiteCell, out terrain)) { LastLayoutTestError = "cell"; return false; }
            if (scene == null) { LastLayoutTestError = "scene"; return false; }
            // The previous lab selection and scene selection are captured so a failed restart can
            // put both back.
            MM2LabOption previousOption = MM2LayoutLab.Option;
            string previousCell = MM2LayoutLab.Cell;
            bool previousEnabled = MM2LayoutLab.Enabled;
            string previousArena = scene.SelectedArenaId; MM2TerrainKind previousTerrain = scene.SelectedTerrain;
            MM2LayoutLab.Enter(option, cell); scene.SelectedArenaId = arena; scene.SelectedTerrain = terrain;
            // A held or armed drag from the old match must not carry over into the new one.
            PointerAimArmed = PointerAimHeld = false;
            try { StartDuel(LeftKind, RightKind); }
            catch (Exception error) {
                // On failure the lab returns to the previous cell if it was enabled, and is
                // otherwise exited.
                LastLayoutTestError = error.Message;
                if (previousEnabled) MM2LayoutLab.Enter(previousOption, previousCell); else MM2LayoutLab.Exit();
                scene.SelectedArenaId = previousArena; scene.SelectedTerrain = previousTerrain;
                Debug.LogWarning("MM2_LAYOUT_TEST switch failed: " + error.Message);
                return false;
            }
            Debug.Log("MM2_LAYOUT_TEST switched " + MM2LayoutLab.Describe() + " seed=" + Seed + " wind=" + WindLevel + " match=" + MatchId);
            // Success requires the lab to report that the requested option and cell were applied,
            // because StartDuel can substitute a different cell.
            return MM2LayoutLab.ActiveForMatch && MM2LayoutLab.AppliedOption == option && MM2LayoutLab.AppliedCell == cell;
        }
        // ==================================================== online (1v1)
        // One networked match. Both peers run the same simulation: each replays
        // the other's commands, and both must reach the same state.
        //
        // TIMING. While a network match is running, NetworkAdvance (driven from
        // Update) advances the simulation in fixed steps of Step, and only when a
        // whole step is owed, so frame timing cannot desynchronise the match.
        private MM2OnlineSession network;
        /// <summary>
        /// networkReplay is set while peer commands are applied, so MoveActive and Fire do not send
        /// them back and CanAct skips the ownership check. networkStarting lets StartDuel pass the
        /// restart gate during a start. networkFrozen stops all network work after a loss or
        /// desync. networkBlockedInput records that the freeze set InputBlocked, so detaching
        /// clears only a block it set itself.
        /// </summary>
        private bool networkReplay, networkStarting, networkFrozen, networkBlockedInput;
        /// <summary>
        /// True whenever a session is attached, which includes a frozen match.
        /// </summary>
        public bool IsNetworkMatch {
            get { return network != null; }
        }
        // Which side of the board we drive in this match, for orientation only.
        public int NetworkLocalSide { get { return network == null ? -1 : network.LocalSide; } }
        /// <summary>
        /// Counts positions, health or knockouts overwritten from the peer's numbers.
        /// </summary>
        public int NetworkCorrections { get; private set; }
        /// <summary>
        /// Counts commands that applied successfully; commands that waited or failed are not
        /// counted.
        /// </summary>
        public int NetworkCommandsApplied { get; private set; }
        public string NetworkEndReason { get; private set; } = "";
        // Commands received from the peer, applied in order; our own moves
        // batched until they are sent.
        private readonly Queue<MM2OnlineWire> netInbox = new Queue<MM2OnlineWire>();
        /// <summary>
        /// netInbox is first in, first out, and NetworkPump removes a command only once it has been
        /// applied or rejected. netMoves holds walk directions in call order until FlushMoves sends
        /// them with a position check.
        /// </summary>
        private readonly List<float> netMoves = new List<float>();
        /// <summary>
        /// NaN never equals any value, so the first aim comparison after a reset always sends.
        /// </summary>
        private float netSentAngle = float.NaN, netSentPower = float.NaN, netSentSpeed = float.NaN;
        // Gates entirely on who holds the turn.
        private bool NetworkInputAllowed {
            // Offline every input is allowed. Online the match must be live and not frozen, the
            // local seat must own the active unit, and the current turn must be verified; that
            // happens at once for the turn's sender and only after the peer's snapshot for the
            // receiver.
            get {
                return network == null || !networkFrozen && network.MatchLive &&
                    network.OwnerOfUnit(ActivePlayer) == network.LocalSeat && netVerifiedTurn == TurnNumber;
            }
        }
        /// <summary>
        /// True only online, when the local seat may act now.
        /// </summary>
        public bool NetworkLocalTurn {
            get { return network != null && NetworkInputAllowed; }
        }
        /// <summary>
        /// True online while the match runs and the other seat holds the turn, or this turn is not
        /// yet verified.
        /// </summary>
        public bool NetworkWaiting {
            get { return network != null && !networkFrozen && !IsFinished && !NetworkInputAllowed; }
        }
        /// <summary>
        /// Every check on the session runs before the scene is touched; each failure returns false
        /// with a message.
        /// </summary>
        public bool StartNetworkMatch(MM2OnlineSession session, out string error) {
            error = "";
            if (session == null || !session.MatchReady || !session.MatchLive) {
                error = "The online match is not ready."; return false;
            }
            if (scene == null) { error = "Call Initialize(scene) first."; return false; }
            if (!MM2OnlineSession.ValidCrew(session.CrewA) || !MM2OnlineSession.ValidCrew(session.CrewB)) {
                error = "Invalid online crews."; return false;
            }
            // Validate the local side before touching the duel.
            if (session.LocalSide < 0 || session.LocalSide > 1) {
                // A side other than 0 or 1 would make orientation and mirroring meaningless.
                error = "The online team is not assigned."; return false;
            }
            // The match uses the shared room's map; the local selection is
            // restored if the start fails.
            string previousArena = scene.SelectedArenaId;
            MM2TerrainKind previousTerrain = scene.SelectedTerrain;
            try {
                scene.SelectedArenaId = session.ArenaId;
                scene.SelectedTerrain = session.Terrain;
                // Install the session's crews before allocating any unit or body;
                // StartDuel validates and consumes exactly these choices.
                SetSelectedCrews(session.CrewA, session.CrewB);
                // Team size and humans take effect inside StartDuel below.
                ConfigureTeams(2, session.Players);
                SetSolo(false);
                // Both peers take the shared seed, so the per-turn wind levels and impact effect
                // seeds match on both sides.
                Seed = session.Seed;
                // The session is attached before StartDuel so spawns, first unit and view
                // orientation use the network path.
                network = session;
                // Without this flag NetworkBlocksRestart would refuse StartDuel, since network is
                // already set.
                networkStarting = true;
                StartDuel(session.CrewA[0], session.CrewB[0]);
            } catch (Exception exception) {
                // A failed start leaves no mirrored view and no attached session behind.
                ResetOnlineView();
                network = null;
                scene.SelectedArenaId = previousArena;
                scene.SelectedTerrain = previousTerrain;
                error = "The online arena could not start: " + exception.Message;
                return false;
            } finally { networkStarting = false; }
            // These resets run only after StartDuel succeeded, so a failed start leaves the
            // earlier counters as they were.
            networkFrozen = false; NetworkEndReason = ""; NetworkCorrections = NetworkCommandsApplied = 0;
            netInbox.Clear(); netMoves.Clear(); netAccumulator = netAimClock = netMoveClock = 0f;
            netSentAngle = netSentPower = netSentSpeed = float.NaN;
            // Turn 1 is verified immediately, and whichever seat owns the first unit may act at
            // once.
            BeginVerifiedTurn();
            session.AttachDuel(this);
            return true;
        }
        // The session decides which unit opens an online match.
        private int NetworkFirstUnit { get { return network == null ? 0 : network.FirstUnit; } }
        // "Keeps the opponent", from the match end overlay.
        internal bool NetworkRematchStart(out string error) {
            // The session object is kept while the duel detaches from it, then the whole start
            // runs again with the same session values.
            MM2OnlineSession session = network;
            if (session == null) { error = "No online match."; return false; }
            NetworkDetach();
            return StartNetworkMatch(session, out error);
        }
        /// <summary>
        /// The session is told to drop this duel, queued commands and moves are discarded, and the
        /// freeze is lifted.
        /// </summary>
        internal void NetworkDetach() {
            ResetOnlineView();
            if (network != null) network.DetachDuel(this);
            network = null; networkFrozen = false; netInbox.Clear(); netMoves.Clear();
            // An input block set by anything other than the freeze is left in place.
            if (networkBlockedInput) { networkBlockedInput = false; InputBlocked = false; }
        }
        // Called by the session — enqueue only.
        internal void NetworkReceive(MM2OnlineWire w) {
            // Commands are only queued here; NetworkPump applies them between simulation steps,
            // never in the middle of one.
            if (network != null && !networkFrozen && w != null) netInbox.Enqueue(w);
        }
        internal void NetworkConnectionLost(string message) {
            // Only the first reason is kept, because later calls return early. A finished match
            // keeps its result in Status instead of the loss message.
            if (network == null || networkFrozen) return;
            networkFrozen = true; NetworkEndReason = message;
            PointerAimHeld = PointerAimArmed = false;
            if (!InputBlocked) { networkBlockedInput = true; InputBlocked = true; }
            if (!IsFinished) Status = message;
        }
        /// <summary>
        /// The peer is told first, then this side freezes with an explanation. The turn sent is
        /// never below 1.
        /// </summary>
        private void NetworkDesync(string what) {
            if (network == null || networkFrozen) return;
            network.SendAct("desync", Math.Max(1, TurnNumber), null,
                new[] { TurnNumber }, 0, 0, -1, -1);
            NetworkConnectionLost(
                "Match stopped: the two games disagreed (" + what + "). No result was recorded.");
        }
        /// <summary>
        /// Records the turn, side, unit and owner of the turn now starting. NetworkTurnCompleted
        /// uses the owner to decide who sends the snapshot, and ApplyEnd uses all four to check it.
        /// </summary>
        private void BeginVerifiedTurn() {
            netVerifiedTurn = TurnNumber; netTurnSide = ActiveSide;
            netTurnUnit = ActivePlayer; netTurnOwner = network.OwnerOfUnit(ActivePlayer);
            if (network != null && !networkFrozen && !IsFinished)
                Status = network.OwnerOfUnit(ActivePlayer) == network.LocalSeat
                    ? PlayerLabel(ActivePlayer) + ", your parcel is ready"
                    : "Waiting for the other player's delivery";
        }
        // Called once per frame instead of stepping the simulation.
        private bool NetworkAdvance(float dt) {
            // Returns false offline so Update steps the simulation itself. A frozen match consumes
            // the frame with no stepping, and a session that is no longer live freezes with its
            // own error or a default message.
            if (network == null) return false;
            if (networkFrozen) return true;
            if (!network.MatchLive) {
                NetworkConnectionLost(string.IsNullOrEmpty(network.Error)
                    ? "Connection lost. The match can't continue." : network.Error);
                return true;
            }
            // Commands that arrived since the last frame are applied before any time passes.
            NetworkPump();
            netAccumulator += dt;
            // With commands waiting the cap is 36 steps (0.3 s) to catch up; otherwise 14 steps
            // (about 0.117 s), just over the 0.1 s frame clamp.
            int budget = netInbox.Count > 0 ? 36 : 14;
            while (netAccumulator >= Step && budget-- > 0 && !networkFrozen) {
                netAccumulator -= Step;
                AdvanceSimulation(Step);
                // Commands that arrived are applied between steps, in order.
                NetworkPump();
            }
            // Leftover time is capped at 0.5 / 7.5 ≈ 0.067 s, eight steps, so a hitch that used
            // the whole budget does not pile up into later frames.
            if (netAccumulator > 0.5f / 7.5f) netAccumulator = 0.5f / 7.5f;   // drop big hitches
            // Local aim and moves are sent after stepping, so they describe the state the frame
            // ended in.
            NetworkSendLocal(dt);
            return true;
        }
        // A local restart would orphan a live network game; every restart path
        // goes through this gate.
        private bool NetworkBlocksRestart() {
            // Offline play, and StartDuel runs made during a network start, may restart. Otherwise
            // Status explains why not: the freeze reason, a finished match, or a match in
            // progress.
            if (network == null || networkStarting) return false;
            Status = networkFrozen ? NetworkEndReason : IsFinished
                ? "Online match over. Leave the room to return to the menu."
                : "Online match in progress. Leave the room to quit.";
            return true;
        }
        // One MoveActive batch is applied by the peer as repeated MoveActive calls.
        private void NetworkRecordMove(float direction) {
            // Only the local owner's own moves are recorded; replayed moves and moves after a
            // freeze are ignored.
            if (network == null || networkReplay || networkFrozen ||
                network.OwnerOfUnit(ActivePlayer) != network.LocalSeat) return;
            // Moves left over from an earlier turn are sent under their own turn before the new
            // turn's moves begin.
            if (netMoves.Count > 0 && netMoveTurn != TurnNumber) FlushMoves();
            netMoveTurn = TurnNumber;
            netMoves.Add(direction);
            // The batch is sent when it reaches 40 moves or when the walk left Ready (a fall into
            // Settling), so the peer replays up to that point before anything else.
            if (netMoves.Count >= NetworkMaxBatchedMoves || state != State.Ready) FlushMoves();
        }
        /// <summary>
        /// Sends "fire" after ShotsFired has been incremented. The float payload holds angle,
        /// power, drag speed, shot origin x and y, velocity x and y and shot wind, eight values,
        /// followed by x, y and health for every unit. The int payload holds shooter, wind level,
        /// shot count and alive mask; ApplyFire checks exactly these lengths.
        /// </summary>
        private void NetworkFired() {
            if (network == null || networkReplay || networkFrozen) return;
            // Moves still batched go out first, so the peer walks before it fires.
            FlushMoves();                       // the peer must move before it fires
            var f = new List<int>(8 + UnitCount * 3);
            f.Add(MM2OnlineBits.Of(angles[shooter])); f.Add(MM2OnlineBits.Of(powers[shooter]));
            f.Add(MM2OnlineBits.Of(dragSpeeds[shooter]));
            f.Add(MM2OnlineBits.Of(shotOrigin.x)); f.Add(MM2OnlineBits.Of(shotOrigin.y));
            f.Add(MM2OnlineBits.Of(shotVelocity.x)); f.Add(MM2OnlineBits.Of(shotVelocity.y));
            f.Add(MM2OnlineBits.Of(ShotWind));
            AppendUnits(f);
            network.SendAct("fire", TurnNumber, f.ToArray(), new[] {
                shooter, WindLevel, ShotsFired, AliveMask() }, 0, 0, -1, -1);
        }
        // Only the owner of the finished turn sends its end-of-turn snapshot,
        // then a new verified turn begins.
        private void NetworkTurnCompleted() {
            // Only the seat that owned the finished turn sends a snapshot; the other seat checks
            // it in ApplyEnd.
            if (network == null || networkReplay || networkFrozen) return;
            if (netTurnOwner != network.LocalSeat) return;   // receiver emits nothing
            FlushMoves();
            // CompleteTurn has already advanced TurnNumber unless the match ended, so the finished
            // turn is TurnNumber - 1 during play and TurnNumber at the end.
            int turn = IsFinished ? TurnNumber : TurnNumber - 1;
            var f = new List<int>(UnitCount * 3);
            AppendUnits(f);
            // The ints are next active unit, wind level, winner or -2 while no winner exists,
            // alive mask, terrain hash and shot count; the trailing fields give the next turn, its
            // side, the over flag and the unit of the finished turn.
            network.SendAct("end", turn, f.ToArray(), new[] {
                ActivePlayer, WindLevel, IsFinished && Winner >= 0 ? Winner : -2,
                AliveMask(), NetworkTerrainHash(), ShotsFired }, TurnNumber, ActiveSide,
                IsFinished ? 1 : 0, netTurnUnit);
            // The sender verifies the new turn at once; the receiver does so only after its
            // snapshot checks pass.
            BeginVerifiedTurn();
            if (IsFinished && network != null) network.ReportDone();
        }
        // Sent sparsely and verified by value (tolerance), never by exact frame.
        private void NetworkSendLocal(float dt) {
            // Runs only during the local seat's verified turn while Ready. Moves are flushed every
            // 0.1 s, while aim is checked every 0.125 s and sent only when it changed.
            if (networkFrozen || !NetworkInputAllowed || state != State.Ready) return;
            netMoveClock += dt; netAimClock += dt;
            if (netMoves.Count > 0 && netMoveClock >= NetworkMoveInterval) FlushMoves();
            if (netAimClock < NetworkAimInterval) return;
            netAimClock = 0f;
            int a = ActivePlayer;
            // Exact comparison against the values last sent; any change sends all three.
            if (angles[a] == netSentAngle && powers[a] == netSentPower && dragSpeeds[a] == netSentSpeed) return;
            netSentAngle = angles[a]; netSentPower = powers[a]; netSentSpeed = dragSpeeds[a];
            network.SendAct("aim", TurnNumber, new[] { MM2OnlineBits.Of(netSentAngle),
                MM2OnlineBits.Of(netSentPower), MM2OnlineBits.Of(netSentSpeed) },
                new[] { a }, 0, 0, -1, -1);
        }
        /// <summary>
        /// The clock restarts even with nothing to send. The payload is each direction, then the
        /// carrier's x, y and remaining walk; the ints are the active unit and the move count. The
        /// turn sent is netMoveTurn, the turn the moves were recorded in.
        /// </summary>
        private void FlushMoves() {
            netMoveClock = 0f;
            if (netMoves.Count == 0 || network == null) return;
            int[] f = new int[netMoves.Count + 3];
            for (int i = 0; i < netMoves.Count; i++) f[i] = MM2OnlineBits.Of(netMoves[i]);
            Vector3 at = CarrierPosition(ActivePlayer);
            f[netMoves.Count] = MM2OnlineBits.Of(at.x);
            f[netMoves.Count + 1] = MM2OnlineBits.Of(at.y);
            f[netMoves.Count + 2] = MM2OnlineBits.Of(MovesRemaining);
            network.SendAct("move", netMoveTurn, f, new[] { ActivePlayer, netMoves.Count }, 0, 0, -1, -1);
            netMoves.Clear();
        }
        // Applies what has arrived, in order; anything that does not belong to
        // the pending turn yet waits.
        private void NetworkPump() {
            // A result of 0 leaves the command at the head of the queue for a later call. A
            // failure is removed but not counted, and the loop ends because the failure froze the
            // match.
            while (netInbox.Count > 0 && !networkFrozen) {
                int result = NetworkApply(netInbox.Peek());
                if (result == 0) return;
                netInbox.Dequeue();
                if (result > 0) ++NetworkCommandsApplied;
            }
        }
        // 0 = stop and wait; 1 = done; -1 = the two games have disagreed.
        private int NetworkApply(MM2OnlineWire w) {
            // Server turn messages are checked before the seat test, since they come from no
            // player seat.
            if (w.t == "turn") {
                // A cursor for a turn not yet reached or not yet verified waits in the queue.
                if (w.turn > TurnNumber || netVerifiedTurn < w.turn) return 0;
                if (w.turn != TurnNumber || w.unit != ActivePlayer || w.side != ActiveSide ||
                    w.owner != network.OwnerOfUnit(ActivePlayer) || w.aliveMask != AliveMask() ||
                    w.phase != (IsFinished ? "over" : "match")) {
                    NetworkDesync("server turn cursor");
                    return -1;
                }
                return 1;
            }
            // A desync carries the unit active in the sender's game (SendAct fills it in), which another
            // seat may own, so it is read before the seat check below.
            if (w.k == "desync") {
                NetworkConnectionLost("Match stopped: the other player's game disagreed with this one. No result was recorded.");
                return -1;
            }
            // Every other command must come from the seat that owns the unit it names and never
            // from the local seat.
            if (w.from != network.OwnerOfUnit(w.unit) || w.from == network.LocalSeat) {
                NetworkDesync("command from the wrong seat"); return -1;
            }
            // Missing arrays count as empty, so the length checks reject them instead of
            // dereferencing null.
            int[] f = w.f ?? new int[0], i = w.i ?? new int[0];
            if (w.k == "end") return ApplyEnd(w, f, i);
            // Commands for an earlier turn, or any command after the match ended, mean the two
            // games have split.
            if (w.turn < TurnNumber || IsFinished) { NetworkDesync("stale " + w.k + " for turn " + w.turn); return -1; }
            // A command for a later turn, or one that arrives during Flight or Settling or before
            // the turn is verified, waits.
            if (w.turn > TurnNumber || state != State.Ready || netVerifiedTurn != TurnNumber) return 0;
            // The wire unit and the first int must both name the active unit.
            if (w.unit != ActivePlayer || i.Length < 1 || i[0] != ActivePlayer) {
                NetworkDesync(w.k + " for the wrong carrier"); return -1;
            }
            switch (w.k) {
                case "aim":
                    // An aim needs exactly three values, applied to the active unit without
                    // clamping.
                    if (f.Length != 3) { NetworkDesync("bad aim"); return -1; }
                    angles[ActivePlayer] = MM2OnlineBits.To(f[0]);
                    powers[ActivePlayer] = MM2OnlineBits.To(f[1]);
                    dragSpeeds[ActivePlayer] = MM2OnlineBits.To(f[2]);
                    return 1;
                // The peer replays the batch by moving, then corrects to the
                // sender's final position if they differ.
                case "move":  return ApplyMove(f, i);
                case "fire":  return ApplyFire(f, i);
                default:      NetworkDesync("unknown command " + w.k); return -1;
            }
        }
        /// <summary>
        /// The count comes from the second int and the payload must be count + 3 long. Each
        /// direction is replayed through MoveActive while the duel stays Ready, so a replay that
        /// falls into a gap stops there. The sender's final position then overrides the local one
        /// if either axis differs by more than NetworkPositionTolerance.
        /// </summary>
        private int ApplyMove(int[] f, int[] i) {
            int count = i.Length > 1 ? i[1] : -1;
            if (count < 1 || f.Length != count + 3) { NetworkDesync("bad move"); return -1; }
            // Cleared in finally, so an exception from a replayed move cannot leave replay mode
            // switched on.
            networkReplay = true; // a replayed move must not echo straight back
            try {
                for (int s = 0; s < count && state == State.Ready; s++) MoveActive(MM2OnlineBits.To(f[s]));
            } finally { networkReplay = false; }
            Vector3 at = CarrierPosition(ActivePlayer);
            float wantX = MM2OnlineBits.To(f[count]), wantY = MM2OnlineBits.To(f[count + 1]);
            if (Mathf.Abs(at.x - wantX) > NetworkPositionTolerance || Mathf.Abs(at.y - wantY) > NetworkPositionTolerance) {
                PlaceUnit(ActivePlayer, wantX, wantY); ++NetworkCorrections;
            }
            // Remaining walk is always taken from the sender, corrected or not.
            MovesRemaining = MM2OnlineBits.To(f[count + 2]);
            return 1;
        }
        // The shot itself is taken from the sender's numbers, not recomputed.
        private int ApplyFire(int[] f, int[] i) {
            // The shot's wind level and acceleration must equal the local rules for this turn, and
            // unit positions are synchronised before the shot starts.
            if (f.Length != 8 + UnitCount * 3 || i.Length != 4) { NetworkDesync("bad fire"); return -1; }
            if (i[1] != WindLevel || MM2OnlineBits.To(f[7]) != Wind) {
                NetworkDesync("shot wind differs from match rules"); return -1;
            }
            // Unit positions are synchronised first, since the launch point is
            // computed from the shooter's position.
            if (!ApplyUnits(f, 8, i[3], "pre-shot")) return -1;
            int who = ActivePlayer;
            angles[who] = MM2OnlineBits.To(f[0]);
            powers[who] = MM2OnlineBits.To(f[1]);
            dragSpeeds[who] = MM2OnlineBits.To(f[2]);
            // Sets the owning seat as input owner so Fire commits the shot under that seat.
            InputOwner = ActiveOwner;
            networkReplay = true;
            bool fired;
            // Replay mode keeps Fire from sending a "fire" of its own.
            try { fired = Fire(); } finally { networkReplay = false; }
            if (!fired) { NetworkDesync("shot refused"); return -1; }
            // Launch origin, velocity and wind are overwritten with the sender's exact bits, so
            // the local flight cannot drift from rounding in the muzzle calculation.
            shotOrigin = new Vector2(MM2OnlineBits.To(f[3]), MM2OnlineBits.To(f[4]));
            LastLaunchVelocity = shotVelocity = new Vector2(MM2OnlineBits.To(f[5]), MM2OnlineBits.To(f[6]));
            ShotWind = MM2OnlineBits.To(f[7]);
            if (shot != null) shot.SetPose(new Vector3(shotOrigin.x, shotOrigin.y, 0), new Vector3(shotVelocity.x, shotVelocity.y, 0));
            // Fire has already counted the shot, so the counts must agree afterwards.
            if (ShotsFired != i[2]) { NetworkDesync("shot count"); return -1; }
            return 1;
        }
        private int ApplyEnd(MM2OnlineWire w, int[] f, int[] i) {
            // Payload lengths are fixed: three floats per unit and six ints.
            if (f.Length != UnitCount * 3 || i.Length != 6) { NetworkDesync("bad snapshot"); return -1; }
            // The receiver of the finished turn handles the snapshot, which must name the unit,
            // sender and turn recorded when that turn began.
            if (netTurnOwner == network.LocalSeat || w.unit != netTurnUnit ||
                w.from != netTurnOwner || w.turn != netVerifiedTurn) {
                NetworkDesync("snapshot for the wrong turn owner"); return -1;
            }
            // For a final snapshot, a local game still playing waits, unless it is already Ready
            // on a later turn and so went on without the match ending.
            bool over = w.over == 1;
            if (over) {
                if (!IsFinished) {
                    if (state == State.Ready && TurnNumber > w.turn) {
                        NetworkDesync("match end"); return -1;
                    }
                    return 0;
                }
            } else {
                // For a running snapshot the local game must reach Ready on the same next turn;
                // before that it waits, and past it the games have split.
                if (IsFinished) { NetworkDesync("we finished, they did not"); return -1; }
                if (state != State.Ready || TurnNumber < w.next) return 0;
                if (TurnNumber > w.next) { NetworkDesync("turn order"); return -1; }
            }
            // After units are reconciled, the next unit, wind, result, shot count and terrain hash
            // must all match exactly.
            if (!ApplyUnits(f, 0, i[3], "end of turn")) return -1;
            if (ActivePlayer != i[0]) { NetworkDesync("next carrier"); return -1; }
            if (WindLevel != i[1]) { NetworkDesync("wind"); return -1; }
            if ((IsFinished && Winner >= 0 ? Winner : -2) != i[2]) { NetworkDesync("result"); return -1; }
            if (ShotsFired != i[5]) { NetworkDesync("shot count"); return -1; }
            if (NetworkTerrainHash() != i[4]) { NetworkDesync("terrain"); return -1; }
            // Only a snapshot that passes every check verifies the next turn and releases local
            // input.
            BeginVerifiedTurn();
            if (over) network.ReportDone();
            return 1;
        }
        private void AppendUnits(List<int> f) {
            // Three floats per unit in unit order, dead units included, so offsets stay fixed for
            // ApplyUnits.
            for (int a = 0; a < UnitCount; a++) {
                Vector3 p = CarrierPosition(a);
                f.Add(MM2OnlineBits.Of(p.x)); f.Add(MM2OnlineBits.Of(p.y)); f.Add(MM2OnlineBits.Of(hp[a]));
            }
        }
        /// <summary>
        /// Bit u is set when unit u is alive; with units 0 and 2 alive the mask is 5.
        /// </summary>
        private int AliveMask() {
            int m = 0;
            for (int a = 0; a < UnitCount; a++) if (Living(a)) m |= 1 << a;
            return m;
        }
        // Knockouts from the peer are authoritative; position and health
        // differences beyond tolerance are repaired from the snapshot.
        private bool ApplyUnits(int[] f, int offset, int aliveMask, string when) {
            // A unit alive for the peer but dead here cannot be revived, so that is a desync. A
            // unit dead for the peer is knocked out here. Living units get their position
            // corrected beyond NetworkPositionTolerance and their health corrected beyond 0.0001;
            // dead units are skipped.
            for (int a = 0; a < UnitCount; a++) {
                bool alive = (aliveMask & (1 << a)) != 0;
                if (alive && !Living(a)) { NetworkDesync(when + " knockout"); return false; }
                if (!alive && Living(a)) { hp[a] = 0f; teams.KnockOut(a); ++ActionVersion; ++NetworkCorrections; }
                if (!Living(a)) continue;
                float nx = MM2OnlineBits.To(f[offset + a * 3]), ny = MM2OnlineBits.To(f[offset + a * 3 + 1]), nh = MM2OnlineBits.To(f[offset + a * 3 + 2]);
                // Non-finite values are rejected before they can reach a transform or body.
                if (!MM2Ballistics.Finite(nx) || !MM2Ballistics.Finite(ny) || !MM2Ballistics.Finite(nh)) { NetworkDesync(when + " values"); return false; }
                Vector3 at = CarrierPosition(a);
                if (Mathf.Abs(at.x - nx) > NetworkPositionTolerance || Mathf.Abs(at.y - ny) > NetworkPositionTolerance) {
                    PlaceUnit(a, nx, ny); ++NetworkCorrections;
                }
                if (Mathf.Abs(hp[a] - nh) > 0.0001f) { hp[a] = nh; ++NetworkCorrections; }
            }
            return true;
        }
        // Repairs both the carrier transform and, on layered ground, the body record.
        private void PlaceUnit(int u, float x, float y) {
            // The transform and, on layered ground, the body record are both overwritten, so the
            // next support step starts from the new position.
            if (carriers[u] != null) carriers[u].transform.position = new Vector3(x, y, 0f);
            if (layeredBodies != null && u < layeredBodies.Length) {
                layeredBodies[u].X = x; layeredBodies[u].Y = y;
                // Exact position owns the frame: no stale fall speed may undo it.
                layeredBodies[u].Velocity = 0f;
            }
            // Height-field fall speed is cleared as well, and facing is recomputed for the new
            // layout.
            supportVelocity[u] = 0f;
            FaceEachOther();
        }
        // FNV hash of the ground state for the end-of-turn snapshot: occupied
        // cells on layered ground, sampled heights otherwise. Not tamper-proof.
        private int NetworkTerrainHash() {
            // Uses the 32-bit FNV-1a offset basis and prime. Layered ground mixes in the row-major
            // index of every occupied cell, then the falling count. Height-field ground mixes in
            // the bits of 385 samples spaced MM2Terrain.Step apart. With neither, the basis itself
            // is returned, cast to int for the wire.
            uint h = 2166136261u;
            MM2LayeredTerrain model = LayeredModel;
            if (model != null) {
                int columns = model.Columns;
                for (int rows = model.Rows, j = 0; j < rows; j++)
                    for (int i = 0; i < columns; i++)
                        if (model.Occupied(i, j)) h = (h ^ (uint)(j * columns + i)) * 16777619u;
                h = (h ^ (uint)model.FallingCount) * 16777619u;
            } else if (heightAt != null) for (int i = 0; i <= 384; i++) h = (h ^ (uint)MM2OnlineBits.Of(heightAt(i * MM2Terrain.Step))) * 16777619u;
            return (int)h;
        }
        // Distances beyond the tolerance are repaired from the snapshot.
        public const int NetworkMaxBatchedMoves = 40;
        /// <summary>
        /// Aim is checked for changes eight times a second at most.
        /// </summary>
        public const float NetworkAimInterval = 0.125f;
        public const float NetworkMoveInterval = 0.1f;
        /// <summary>
        /// A move or snapshot differing by more than this in x or y replaces the local position.
        /// </summary>
        public const float NetworkPositionTolerance = 0.0005f;
        /// <summary>
        /// These stay -1 until the first BeginVerifiedTurn, so no turn counts as verified before a
        /// start.
        /// </summary>
        private int netVerifiedTurn = -1, netTurnSide = -1, netTurnUnit = -1, netTurnOwner = -1;
        private float netAccumulator, netAimClock, netMoveClock;
        /// <summary>
        /// The turn a pending move batch belongs to.
        /// </summary>
        private int netMoveTurn = -1;
        // Crews chosen for the next StartDuel, held as value copies. Null until
        // crews are explicitly chosen.
        private CarrierKind[][] selectedCrews;
        /// <summary>
        /// Null crews mean ResolveRoster builds default pairs from the leaders given to StartDuel.
        /// </summary>
        public bool HasSelectedCrews { get { return selectedCrews != null; } }
        /// <summary>
        /// A copy is returned, so callers cannot change the stored crew.
        /// </summary>
        public CarrierKind[] SelectedCrew(int side) {
            if (side < 0 || side > 1) throw new ArgumentOutOfRangeException("side");
            return selectedCrews == null ? null : (CarrierKind[])selectedCrews[side].Clone();
        }
        // Validate as the whole crew, before replacing a previously valid crew.
        public void SetSelectedCrews(CarrierKind[] teamA, CarrierKind[] teamB) {
            // Both crews are validated before either is stored, so a bad crew leaves the previous
            // choice in place. Clones are stored, so later changes to the caller's arrays have no
            // effect.
            ValidateCrew(teamA, "teamA");
            ValidateCrew(teamB, "teamB");
            selectedCrews = new[] { (CarrierKind[])teamA.Clone(), (CarrierKind[])teamB.Clone() };
        }
        public void ClearSelectedCrews() { selectedCrews = null; }
        /// <summary>
        /// A crew needs exactly MM2CrewSelection.Size entries, each available in the roster, and no
        /// kind may appear twice; each entry is compared with every earlier one.
        /// </summary>
        private static void ValidateCrew(CarrierKind[] crew, string name) {
            if (crew == null || crew.Length != MM2CrewSelection.Size)
                throw new ArgumentException("A crew is exactly " + 2 + " carriers.", name);
            for (int i = 0; i < crew.Length; i++) {
                // Each entry must be available in MM2Roster.
                if (!MM2Roster.Available(crew[i]))
                    throw new ArgumentOutOfRangeException(name, "Carrier is not in the available approved cast.");
                for (int j = 0; j < i; j++) if (crew[j] == crew[i])
                    throw new ArgumentException("A crew cannot repeat a carrier.", name);
            }
        }
        // Four carriers in unit order (left A, B, then right A, B): the selected
        // crews, or default companions for the given leaders when none were chosen.
        private CarrierKind[] ResolveRoster(CarrierKind left, CarrierKind right) {
            // The leaders must be available even when chosen crews replace them. Without chosen
            // crews, a left leader Post gives {Post, Tuck} and a right leader Zip gives {Zip,
            // Relay}. Both crews are validated again and flattened into four kinds in unit order.
            if (!MM2Roster.Available(left) || !MM2Roster.Available(right))
                throw new ArgumentOutOfRangeException("Unavailable carrier leader.");
            // Default pairs: the left leader with Tuck, or Cargo when the leader is Tuck; the
            // right leader with Zip, or Relay when the leader is Zip.
            CarrierKind[] crewA = selectedCrews == null
                ? new[] { left, left == CarrierKind.Tuck ? CarrierKind.Cargo : CarrierKind.Tuck } : selectedCrews[0];
            // Chosen crews ignore the leader arguments apart from the availability check.
            CarrierKind[] crewB = selectedCrews == null
                ? new[] { right, right == CarrierKind.Zip ? CarrierKind.Relay : CarrierKind.Zip } : selectedCrews[1];
            ValidateCrew(crewA, "teamA"); ValidateCrew(crewB, "teamB");
            return new[] { crewA[0], crewA[1], crewB[0], crewB[1] };
        }
        // Effective kind of a unit: its role within its side picks the crew slot.
        private CarrierKind RosterKind(int unit, CarrierKind legacy) {
            // The role is the number of lower-numbered units on the same side; if units 2 and 3
            // share a side, unit 3 takes crew slot 1. A role past the crew's length falls back to
            // the legacy kind.
            if (selectedCrews == null) return legacy;
            int side = SideOf(unit), role = 0;
            for (int u = 0; u < unit; u++) if (SideOf(u) == side) role++;
            CarrierKind[] crew = selectedCrews[side];
            return role < crew.Length ? crew[role] : legacy;
        }
        // An open menu pauses offline play only.
        public bool OfflinePresentationPaused { get { return !IsNetworkMatch && MenuOpen; } }
        /// <summary>
        /// True from Fire until CompleteTurn or CancelEffects; the camera and turn-end checks read
        /// it.
        /// </summary>
        private bool presentationShot;
        private MM2Impact presentationImpact;
        private MM2ShotVisual presentationTrail;
        // The unit the camera should follow.
        public int PresentationUnit {
            // An offline shot in flight or settling makes the camera follow the shooter; otherwise
            // it follows a carrier settling after a walk, or else the actionable unit, or -1.
            get {
                return !IsNetworkMatch && presentationShot &&
                    !MenuOpen && (state == State.Flight || state == State.Settling)
                    ? shooter : WalkSettlingUnit >= 0 ? WalkSettlingUnit : ActionableUnit;
            }
        }
        // The mover while it is still settling after a walk.
        internal int WalkSettlingUnit {
            // Returns -1 unless the duel is active, no menu or shot presentation is running, a
            // walk settle is under way, no winner exists and the mover is alive with an active
            // carrier.
            get {
                int unit = ActivePlayer;
                if (!isActiveAndEnabled || MenuOpen || presentationShot ||
                    !settlingAfterWalk || state != State.Settling || teams == null ||
                    teams.Winner != -1 || TurnNumber <= 0 || unit < 0 || unit >= UnitCount ||
                    !Living(unit) || Health(unit) <= 0f) return -1;
                GameObject carrier = carriers[unit];
                return carrier == null || !carrier.activeInHierarchy ? -1 : unit;
            }
        }
        /// <summary>
        /// Only Suite scenes track debris; every other scene reports 0.
        /// </summary>
        public int PresentationDebrisCount {
            get { return scene == null || scene.Suite == null ? 0 : scene.Suite.ActiveDebris; }
        }
        public bool ImpactPresentationActive {
            get { return presentationImpact != null && presentationImpact.PresentationActive; }
        }
        /// <summary>
        /// While any of these effects runs, an offline turn cannot end, so the next player does not
        /// act over a running impact, trail, debris, destruction or damage animation.
        /// </summary>
        public bool ShotPresentationPending {
            get {
                return presentationShot && (state == State.Flight || ImpactPresentationActive ||
                    (presentationTrail != null && presentationTrail.PresentationActive) ||
                    PresentationDebrisCount > 0 ||
                    (scene != null && scene.Destruction != null && scene.Destruction.PresentationActive) ||
                    DamagePresentationPending());
            }
        }
        /// <summary>
        /// Carriers that are missing, inactive, or whose top sits below the bottom of the camera's
        /// pixel rect are skipped. Otherwise a damage animation counts as pending, as does a dead
        /// carrier whose ending or power-down has not finished.
        /// </summary>
        private bool DamagePresentationPending() {
            for (int i = 0; i < UnitCount; i++) {
                GameObject go = carriers[i];
                if (go == null || !go.activeInHierarchy) continue;
                // When both components are present, the motion component supplies the cosmetic
                // drop and the glyph component is checked separately below.
                var motionComponent = go.GetComponent<MM2CarrierMotion>();
                var glyphComponent = go.GetComponent<MM2CarrierReadability>();
                // A carrier whose top is below the camera view does not hold
                // the presentation.
                float cosmeticDrop = motionComponent != null ? motionComponent.EndingCosmeticDrop :
                    (glyphComponent != null ? glyphComponent.CosmeticDrop : 0f);
                // The top of the carrier is its roster height scaled for framing, less any
                // cosmetic drop.
                Vector3 screen = go.transform.position +
                    Vector3.up * (MM2Roster.Height(kinds[i]) * MM2CameraFraming.CarrierHeightScale - cosmeticDrop);
                if (ArenaCamera != null && ArenaCamera.WorldToScreenPoint(screen).y < ArenaCamera.pixelRect.yMin) continue;
                if (motionComponent != null && motionComponent.isActiveAndEnabled &&
                    (motionComponent.DamagePresentationActive ||
                    (hp[i] <= 0f && !motionComponent.EndingHeld))) return true;
                if (glyphComponent != null && glyphComponent.isActiveAndEnabled &&
                    (glyphComponent.DamagePresentationActive ||
                    (hp[i] <= 0f && (!glyphComponent.PoweredDown ||
                    glyphComponent.PowerDownWeight < 1f ||
                    (glyphComponent.RigidFallback && !glyphComponent.RigidHeld))))) return true;
            }
            return false;
        }
        /// <summary>
        /// Clears fall velocities, the notice and rock charges; rockShot -1 matches no shot count,
        /// so the flags reset at the first rock contact.
        /// </summary>
        private void ResetSupport() { Array.Clear(supportVelocity, 0, supportVelocity.Length); supportNotice = ""; Array.Clear(rockCharged, 0, rockCharged.Length); rockShot = -1; }
        /// <summary>
        /// Appends the last elimination reason after a " · " separator while one is recorded.
        /// </summary>
        private string WithSupportNotice(string message) { return supportNotice.Length == 0 ? message : message + " · " + supportNotice; }
        /// <summary>
        /// Returns early on a dead unit so its first reason is kept. The notice lasts until the
        /// next StartDuel.
        /// </summary>
        private void EliminateUnsupported(int unit, string reason) {
            if (!Living(unit)) return;
            hp[unit] = 0f; teams.KnockOut(unit); ++ActionVersion;
            supportNotice = kinds[unit] + " / " + SideLabel(SideOf(unit)) + " " + reason;
            Status = WithSupportNotice("Route lost");
        }
        /// <summary>
        /// Layered ground settles only when no rock is falling and every living body is grounded.
        /// Height-field ground settles when every living unit has zero fall speed and stands within
        /// .001 of the surface.
        /// </summary>
        private bool SupportSettled() {
            if (LayeredModel != null) {
                if (LayeredModel.FallingCount != 0) return false;
                for (int unit = 0; unit < UnitCount; unit++) if (Living(unit) && !layeredBodies[unit].Grounded) return false;
            } else for (int unit = 0; unit < UnitCount; unit++) if (Living(unit)) {
                if (supportVelocity[unit] != 0f || Mathf.Abs(CarrierPosition(unit).y - heightAt(CarrierPosition(unit).x)) > .001f) return false;
            }
            return true;
        }
        // Carriers fall under gravity until they rest on the surface below, or
        // are eliminated with the reason the HUD reports.
        private void UpdateSupport(float dt) {
            // Layered ground runs its fixed-step body simulation. Height-field ground applies
            // constant gravity to each living unit with a numeric integration per frame.
            if (LayeredModel != null) {
                StepLayeredSupport(dt);
            } else for (int unit = 0; unit < UnitCount; unit++) {
                if (!Living(unit)) continue;
                // Positions that are not finite, outside the terrain width or above 32 are
                // eliminated as invalid before any height lookup.
                Vector3 p = CarrierPosition(unit);
                // A numeric corruption is eliminated as an invalid state.
                if (!MM2Ballistics.Finite(p.x) || !MM2Ballistics.Finite(p.y) ||
                    p.x < 0f || p.x > MM2Terrain.Width || p.y > 32f) {
                    EliminateUnsupported(unit, "lost the route (invalid position)"); continue;
                }
                // A non-finite height under the unit is also eliminated as invalid.
                float support = heightAt(p.x);
                if (!MM2Ballistics.Finite(support)) {
                    EliminateUnsupported(unit, "lost the route (invalid support)"); continue;
                }
                // Units below -10 are counted as fallen.
                if (p.y < -10f) { EliminateUnsupported(unit, "fell out of the route"); continue; }
                // Ground more than .3 above the feet means the carrier is buried, for example by
                // terrain that moved over it.
                if (support > p.y + .3f) {
                    EliminateUnsupported(unit, "caught in terrain");
                    continue;
                }
                // Within .001 either way counts as standing, and any fall speed is cleared.
                if (p.y <= support + .001f && support <= p.y + .001f) {
                    supportVelocity[unit] = 0f;
                    continue;
                }
                float previous = p.y;
                // Standard constant-acceleration step with g = 9.8: y += v·dt − 4.9·dt², then v −=
                // 9.8·dt. From rest with dt = 1/60 the drop is about 0.00136 and v becomes about
                // −0.163.
                float nextY = previous + supportVelocity[unit] * dt - 4.9f * dt * dt;
                supportVelocity[unit] -= 9.8f * dt;
                // A unit that starts at or above the surface and would pass through it lands
                // exactly on it with zero speed.
                if (previous >= support - .001f && nextY <= support) {
                    nextY = support; supportVelocity[unit] = 0f;
                }
                carriers[unit].transform.position = new Vector3(p.x, nextY, p.z);
            }
            // Runs every pass, so carved cells are always pushed to the mesh before the shot step.
            SyncSolidMesh();
            // Only a Ready turn can be pre-empted by support changes.
            if (state != State.Ready) return;
            // Unsettled support, a dead mover or a decided match force a walk-style settle.
            // FinishSupportTurn then returns the turn to the mover if it survived with no winner,
            // and otherwise completes the turn.
            if (!SupportSettled() || !Living(ActivePlayer) || teams.Winner != -1) {
                state = State.Settling; settlingAfterWalk = true; settleTime = 0f;
                PointerAimHeld = PointerAimArmed = false;
                ++ActionVersion;
                Status = WithSupportNotice("Finding the next floor");
            }
        }
        public int ActivePlayer { get; private set; }
        /// <summary>
        /// A turn is ready only with the menu closed, input unblocked and the duel in Ready.
        /// </summary>
        internal bool TurnReady { get { return !MenuOpen && !InputBlocked && state == State.Ready; } }
        // The active unit while it can take its turn, or -1.
        public int ActionableUnit {
            // Returns -1 unless the duel is enabled, the turn is ready and numbered, and the
            // active unit is valid, alive, has health and has an active carrier.
            get {
                int unit = ActivePlayer;
                if (!isActiveAndEnabled || !TurnReady || TurnNumber <= 0 ||
                    unit < 0 || unit >= UnitCount || !Living(unit) || Health(unit) <= 0f) return -1;
                GameObject carrier = carriers[unit];
                return carrier == null || !carrier.activeInHierarchy ? -1 : unit;
            }
        }
        public bool CanAct {
            get {
                // Replayed peer commands only need the menu closed and the duel Ready, ignoring
                // InputBlocked and ownership.
                if (!(networkReplay ? !MenuOpen && state == State.Ready : TurnReady) || !Living(ActivePlayer)) return false;
                if (networkReplay) return true;
                // A computer turn acts only inside ComputerAction; a human turn requires the
                // selected input owner to own the active unit and, online, the local seat's
                // verified turn.
                return IsComputerTurn ? computerInput : InputOwner == ActiveOwner && NetworkInputAllowed;
            }
        }
        public int TurnNumber { get; private set; }
        public bool IsFlying { get { return state == State.Flight; } }
        public bool IsFinished { get { return state == State.Finished; } }
        public float AimDegrees { get { return angles[ActivePlayer]; } }
        public float Power { get { return powers[ActivePlayer]; } }
        public int ShotsFired { get; private set; }
        public int ImpactsResolved { get; private set; }
        public Vector2 LastImpact { get; private set; }
        public string Phase { get { return state.ToString(); } }
        public float MovesRemaining { get; private set; }
        public int WindLevel { get; private set; }
        /// <summary>
        /// Wind acceleration is derived from WindLevel each time it is read.
        /// </summary>
        public float Wind { get { return MM2SolarWind.Acceleration(WindLevel); } }
        /// <summary>
        /// Fixed when a shot launches and used for its whole flight, even if the wind level changes
        /// afterwards.
        /// </summary>
        public float ShotWind { get; private set; }
        public int ShotWindTurn { get; private set; }
        /// <summary>
        /// Works only while Ready and within ±MaxLevel; ActionVersion increases only when the level
        /// actually changes. CompleteTurn sets the level from the seed again for each new turn.
        /// </summary>
        public bool SetWindLevel(int level) {
            if (state != State.Ready || level < -MM2SolarWind.MaxLevel || level > MM2SolarWind.MaxLevel) return false;
            if (WindLevel != level) { WindLevel = level; ++ActionVersion; }
            return true;
        }
        public Vector2 LastLaunchVelocity { get; private set; }
        /// <summary>
        /// A drag speed of 0 or more gives the aim direction times that speed; the -1 sentinel set
        /// by SetAim uses the angle and power launch model instead.
        /// </summary>
        public Vector2 LaunchVelocity {
            get {
                float speed = dragSpeeds[ActivePlayer];
                return speed >= 0f
                    ? MM2Ballistics.Direction(AimDegrees, Facing(ActivePlayer)) * speed
                    : MM2Ballistics.Launch(AimDegrees, Power, Facing(ActivePlayer));
            }
        }
        public Vector2 GuideVelocity { get { return guideVelocity; } }
        public bool PointerAimHeld { get; internal set; }
        internal bool RemoteOwnsInput { get; set; }
        public bool PointerAimArmed { get; internal set; }
        public int MatchId { get; private set; }
        public int ActionVersion { get; private set; }
        public bool Solo { get; private set; }
        public bool PreferHumanOnRight { get; set; }
        public bool HumanOnRight { get; private set; }
        /// <summary>
        /// Units without an owner seat (owner below 0) are computer controlled.
        /// </summary>
        public bool IsComputerTurn { get { return teams.Owner(ActivePlayer) < 0; } }
        public int TeamSize { get { return teams.Size; } }
        public int UnitCount { get { return teams.Count; } }
        public int HumanCount { get { return teams.Humans; } }
        public int ActiveSide { get { return teams.Side(ActivePlayer); } }
        public int ActiveOwner { get { return teams.Owner(ActivePlayer); } }
        public int InputOwner { get; private set; }
        public int SideOf(int unit) { return teams.Side(unit); }
        public int OwnerOf(int unit) { return teams.Owner(unit); }
        public bool Living(int unit) { return teams.Alive(unit); }
        public bool CanShotAffect(int firingUnit, int targetUnit) {
            // A dead target is never affected; otherwise MM2TeamInteraction decides the
            // friendly-fire rule.
            return Living(targetUnit) && MM2TeamInteraction.ShotAffects(firingUnit, targetUnit, TeamSize);
        }
        public int LivingOnSide(int side) { return teams.Living(side); }
        public void ConfigureTeams(int size, int humans) {
            // Stored values take effect at the next StartDuel, which builds MM2Teams from them.
            configuredSize = 2; configuredHumans = MM2PublicMatch.Humans(humans);
        }
        /// <summary>
        /// Teams larger than one unit are labelled Team A and Team B; one-on-one play with two
        /// humans uses Player 1 and 2, and solo play uses You and Computer.
        /// </summary>
        public string SideLabel(int side) {
            if (TeamSize != 1) return "Team " + (side == 0 ? "A" : "B");
            if (!Solo) return "Player " + (side + 1);
            return side == 0 ? "You" : "Computer";
        }
        public CarrierKind KindOf(int unit) {
            ValidatePlayer(unit);
            return kinds[unit];
        }
        /// <summary>
        /// Compares squared distances, so no square root is taken. Returns -1 when no opponent
        /// lives, and on a tie the lower unit number wins because the comparison is strict.
        /// </summary>
        public int NearestOpponent(int unit) {
            ValidatePlayer(unit);
            int nearest = -1;
            float best = float.PositiveInfinity;
            for (int other = 0; other < UnitCount; other++) {
                if (SideOf(other) == SideOf(unit) || !Living(other)) continue;
                float distance = (CarrierPosition(other) - CarrierPosition(unit)).sqrMagnitude;
                if (distance < best) { nearest = other; best = distance; }
            }
            return nearest;
        }
        public string PlayerLabel(int player) {
            ValidatePlayer(player);
            if (TeamSize == 1) return SideLabel(SideOf(player));
            // With TeamSize 2, a human-owned unit 3 gets its side label, its owner seat as P and
            // index 3 % 2 + 1 = 2 after the dot.
            return SideLabel(SideOf(player)) + (OwnerOf(player) < 0 ? " / CPU" : " / P" + (OwnerOf(player) + 1)) + " · " + (player % TeamSize + 1);
        }
        public bool SelectInputOwner(int owner) {
            // Only an existing human seat may be selected, and only while Ready with no held drag.
            if (owner < 0 || owner >= HumanCount || PointerAimHeld || state != State.Ready) return false;
            InputOwner = owner; ++ActionVersion; return true;
        }
        /// <summary>
        /// Changing solo also sets the human count for the next StartDuel.
        /// </summary>
        public void SetSolo(bool value) {
            if (Solo == value) return;
            Solo = value;
            configuredHumans = value ? 1 : 2;
            ++ActionVersion;
        }
        /// <summary>
        /// The match id, turn number and ActionVersion must match what the caller captured, so a
        /// computer action scheduled earlier is dropped if anything changed since.
        /// </summary>
        internal bool ComputerAction(int match, int turn, int version, Action action) {
            if (!isActiveAndEnabled || !IsComputerTurn || !TurnReady || MatchId != match ||
                TurnNumber != turn || ActionVersion != version) return false;
            computerInput = true;
            // The computer flag is set only while the action runs, and finally clears it even if
            // the action throws.
            try { action(); return true; }
            finally { computerInput = false; }
        }
        public MM2LayoutKind Layout {
            get { return scene == null || scene.Terrain == null ? MM2LayoutKind.Default : scene.Terrain.Layout; }
        }
        public CarrierKind LeftKind { get; private set; }
        public CarrierKind RightKind { get; private set; } = CarrierKind.Cargo;
        public Camera ArenaCamera { get { return scene == null ? null : scene.SceneCamera; } }
        public string Status { get; private set; } = "Preparing the route";
        public static float HitRadius { get { return MM2BodyGeometry.Radius; } }
        public const float RockContactDamage = 10f;
        /// <summary>
        /// Returns -1 when the aim came from SetAim; otherwise the drag speed as a fraction of
        /// MaxLaunchSpeed, so 11.5 gives 0.5.
        /// </summary>
        public float DragStrength {
            get {
                float speed = dragSpeeds[ActivePlayer];
                return speed < 0f ? -1f : speed / MaxLaunchSpeed;
            }
        }
        // Walk allowance per turn and the full-power launch speed.
        public const float WalkBudget = 3f;
        public const float MaxLaunchSpeed = 23f;
        public int Winner { get; private set; } = -1;
        /// <summary>
        /// Feeds the per-turn wind levels and the seeds of impact effects.
        /// </summary>
        public int Seed { get; private set; } = 20261101;
        /// <summary>
        /// One x per unit, filled by StartDuel.
        /// </summary>
        public float[] SpawnXs { get; private set; } = new float[0];
        private MM2Scene scene;
        private MM2DragLaunch dragInput;
        /// <summary>
        /// Surface height along x on height-field ground; set by Initialize and again by each
        /// StartDuel after the reload.
        /// </summary>
        private Func<float, float> heightAt;
        private State state = State.Uninitialized;
        /// <summary>
        /// Replaced by StartDuel; many properties read it before and during a match.
        /// </summary>
        private MM2Teams teams = new MM2Teams(2, 2);
        private int configuredSize = 2, configuredHumans = 2;
        /// <summary>
        /// Per-unit arrays are sized for eight units, so UnitCount must not exceed eight.
        /// </summary>
        private readonly float[] hp = new float[8];
        private readonly float[] angles = new float[8];
        private readonly float[] powers = new float[8];
        private readonly CarrierKind[] kinds = new CarrierKind[8];
        private readonly float[] dragSpeeds = new float[8];
        private readonly float[] supportVelocity = new float[8];
        /// <summary>
        /// layeredAlive is a scratch snapshot for each layered step; rockCharged marks units
        /// already charged for rock under the current shot.
        /// </summary>
        private readonly bool[] layeredAlive = new bool[8], rockCharged = new bool[8];
        private int rockShot = -1;
        private string supportNotice = "";
        private readonly GameObject[] carriers = new GameObject[8];
        private GameObject effectRoot;
        private MM2ShotVisual shot;
        private Vector2 shotOrigin, shotVelocity;
        /// <summary>
        /// flightTime is the elapsed flight of the current shot, accumulator holds unstepped flight
        /// time, and settleTime times the Settling phase.
        /// </summary>
        private float flightTime, accumulator, settleTime;
        /// <summary>
        /// The unit that fired the current shot, captured so later turn changes cannot alter its
        /// effects.
        /// </summary>
        private int shooter;
        /// <summary>
        /// True while Initialize has changed the shared camera's rect, so RestoreCamera knows it
        /// must restore previousCameraRect.
        /// </summary>
        private bool ownsCameraRect;
        private Rect previousCameraRect;
        private LineRenderer[] aimGuide;
        private Material aimMaterial;
        private Vector2 guideOrigin, guideVelocity;
        private float guideWind;
        public int GuideTraces { get; private set; }
        /// <summary>
        /// guideMatch and guideImpacts, with the other guide fields, form the key that lets
        /// RefreshAimGuide skip unchanged frames.
        /// </summary>
        private int guideMatch = -1, guideImpacts = -1;
        private bool guideReady;
        private Func<float, float> guideHeight;
        public int GuideFrame { get; private set; } = -1;
        public int GuideVisibleDashes { get; private set; }
        private MM2ControlTelemetry telemetry;
        // One per screen, reused across duels — see MM2OnlineView.
        private MM2OnlineView onlineView;
        // True while this client shows the pass-and-play spatial flip.
        private bool passAndPlayView;
        /// <summary>
        /// Handedness captured when the view is bound, reused for each pass-and-play flip.
        /// </summary>
        private bool viewRightHanded;
        private readonly List<Renderer> anchorRenderers = new List<Renderer>(8);
        /// <summary>
        /// Aim values of the active unit, for undoing a preview.
        /// </summary>
        internal struct AimSnapshot { public float angle, power, speed; }
        internal AimSnapshot CaptureAim() { return new AimSnapshot { angle = angles[ActivePlayer], power = powers[ActivePlayer], speed = dragSpeeds[ActivePlayer] }; }
        /// <summary>
        /// A restore is ignored unless the active unit could act, so it cannot change a unit
        /// outside its turn.
        /// </summary>
        internal void RestoreAim(AimSnapshot aim) {
            if (!CanAct) return;
            angles[ActivePlayer] = aim.angle; powers[ActivePlayer] = aim.power; dragSpeeds[ActivePlayer] = aim.speed;
        }
        private bool menuOpen, inputBlocked;
        /// <summary>
        /// A change increments ActionVersion and re-evaluates mirroring, since an open menu is
        /// never mirrored.
        /// </summary>
        public bool MenuOpen {
            get { return menuOpen; }
            set { if (menuOpen != value) { menuOpen = value; ++ActionVersion; RefreshHandedViewVisibility(); } }
        }
        /// <summary>
        /// A change increments ActionVersion, so pending computer actions see it.
        /// </summary>
        public bool InputBlocked { get { return inputBlocked; } set { if (inputBlocked != value) { inputBlocked = value; ++ActionVersion; } } }
        private bool computerInput;
        public bool ViewMirrored { get { return onlineView != null && onlineView.Mirrored; } }
        // Screen directions pass through here when the view is mirrored.
        public bool OnlineViewMirrored { get { return onlineView != null && onlineView.Mirrored; } }
        /// <summary>
        /// Flips a direction sign while the view is mirrored, so screen-left input maps to world
        /// movement the right way.
        /// </summary>
        public int ViewDirection(int canonicalDirection) { return OnlineViewMirrored ? -canonicalDirection : canonicalDirection; }
        public float ViewDirection(float canonicalDirection) { return OnlineViewMirrored ? -canonicalDirection : canonicalDirection; }
        /// <summary>
        /// Screen-relative walk input is converted before reaching MoveActive.
        /// </summary>
        public void MoveScreen(float distance) { MoveActive(ViewDirection(distance)); }
        /// <summary>
        /// The side the view orients to is the local side online, the active side in pass-and-play,
        /// and -1 in solo.
        /// </summary>
        private void BeginHandedView() {
            onlineView = MM2OnlineView.Bind(ArenaCamera);
            viewRightHanded = MM2Handedness.RightHanded;
            passAndPlayView = network == null && !Solo;
            int viewSide = network != null ? network.LocalSide : passAndPlayView ? teams.Side(teams.ActiveUnit) : -1;
            matchViewMirrored = MM2OnlineView.ShouldMirror(viewSide, viewRightHanded);
            RefreshHandedViewVisibility();
        }
        /// <summary>
        /// The mirroring the match wants; the menu can override it temporarily.
        /// </summary>
        private bool matchViewMirrored;
        /// <summary>
        /// Only pass-and-play follows the active side; online and solo views stay fixed for the
        /// match.
        /// </summary>
        private void UpdatePassAndPlayView() {
            if (!passAndPlayView || network != null || Solo || onlineView == null) return;
            matchViewMirrored = MM2OnlineView.ShouldMirror(ActiveSide, viewRightHanded);
            RefreshHandedViewVisibility();
        }
        // An open menu is always shown unmirrored.
        private void RefreshHandedViewVisibility() {
            // The actual mirroring is what the match wants unless a menu is open.
            if (onlineView != null) onlineView.SetMirrored(!MenuOpen && matchViewMirrored);
        }
        /// <summary>
        /// Clears pass-and-play mode and unmirrors the camera view.
        /// </summary>
        private void ResetOnlineView() {
            passAndPlayView = false; matchViewMirrored = false;
            if (onlineView != null) onlineView.SetMirrored(false);
        }
        public float Health(int player) {
            ValidatePlayer(player);
            return hp[player];
        }
        public GameObject CarrierObject(int player) { ValidatePlayer(player); return carriers[player]; }
        /// <summary>
        /// A missing carrier reads as the origin instead of throwing.
        /// </summary>
        public Vector3 CarrierPosition(int player) {
            ValidatePlayer(player);
            return carriers[player] == null ? Vector3.zero : carriers[player].transform.position;
        }
        /// <summary>
        /// The nominal muzzle is offset from the carrier for its facing and aim, then pulled back
        /// if layered rock lies between the body and that point.
        /// </summary>
        public Vector3 MuzzlePosition {
            get {
                Vector2 dir = MM2Ballistics.Direction(AimDegrees, Facing(ActivePlayer));
                Vector3 nominal = CarrierPosition(ActivePlayer) +
                    (Vector3)MM2BodyGeometry.MuzzleOffset(Facing(ActivePlayer), dir);
                return ClampLayeredMuzzle(CarrierPosition(ActivePlayer), nominal);
            }
        }
        /// <summary>
        /// Every per-unit accessor calls this, so an index outside the current team count throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void ValidatePlayer(int player) {
            if (player < 0 || player >= UnitCount) throw new ArgumentOutOfRangeException("player");
        }
        public void Initialize(MM2Scene suppliedScene, bool startMatch = true) {
            // A failed reload must not leave a fallback duel looking authored.
            if (suppliedScene == null || startMatch && suppliedScene.Terrain == null)
                throw new ArgumentException("Moonmail 2 needs a scene with initialized terrain.", "suppliedScene");
            // A repeated Initialize first gives back any camera rect taken earlier, so the
            // original rect is the one captured below.
            RestoreCamera();
            scene = suppliedScene;
            heightAt = scene.Terrain != null ? scene.Terrain.HeightAt : null;
            // The camera's rect is replaced by the window layout viewport and the old rect is kept
            // for RestoreCamera.
            if (scene.SceneCamera != null) {
                previousCameraRect = scene.SceneCamera.rect;
                ownsCameraRect = true;
                scene.SceneCamera.rect = MM2WindowLayout.NormalizedViewport(Screen.width, Screen.height);
            }
            // The HUD and drag input are added only when missing, so repeated calls reuse them.
            var hud = GetComponent<MM2Hud>();
            if (hud == null) hud = gameObject.AddComponent<MM2Hud>();
            hud.Initialize(this);
            // The drag-launch input lives on the same object.
            if (GetComponent<MM2DragLaunch>() == null) gameObject.AddComponent<MM2DragLaunch>();
            dragInput = GetComponent<MM2DragLaunch>();
            // Without a match the menu opens and input is blocked, leaving the state Uninitialized
            // so Update does nothing.
            if (!startMatch) { MenuOpen = true; InputBlocked = true; return; }
            StartDuel();
        }
        /// <summary>
        /// Order matters: the restart gate and argument validation run before the scene reloads,
        /// and carriers are destroyed only after a successful reload. Carriers and bodies are then
        /// rebuilt, counters reset, and the state becomes Ready last.
        /// </summary>
        public void StartDuel(CarrierKind left = CarrierKind.Post, CarrierKind right = CarrierKind.Cargo) {
            // An online match refuses local restarts; the call returns with Status explaining why.
            if (NetworkBlocksRestart()) return;
            configuredSize = 2; configuredHumans = MM2PublicMatch.Humans(configuredHumans);
            if (scene == null) throw new InvalidOperationException("Call Initialize(scene) first.");
            // Validate BEFORE touching the scene: an invalid restart must surface
            // without destroying or reloading any carrier.
            if (!Enum.IsDefined(typeof(CarrierKind), left) || !Enum.IsDefined(typeof(CarrierKind), right))
                throw new ArgumentOutOfRangeException("Unknown carrier kind.");
            // An invalid roster throws here, before any carrier or terrain is touched.
            CarrierKind[] roster = ResolveRoster(left, right);

            // The selected suite cell, when one is available for the selection.
            string forcedCell = null;
            // A failing suite lookup is ignored and leaves no forced cell.
            try { if (MM2TerrainSelection.SuiteAvailable(scene.SelectedArenaId, scene.SelectedTerrain))
                forcedCell = MM2TerrainSelection.CellId(scene.SelectedArenaId, scene.SelectedTerrain);
            } catch (Exception) { }
            // Online matches keep the shared room's map.
            string substituted; string cell, arena; MM2TerrainKind terrain;
            // Only offline play may substitute a different cell; the scene selection then follows
            // the substitute.
            if (network == null && MM2Spacing.SubstituteForSelected(forcedCell, out substituted) &&
                MM2ArenaSuiteProof.TrySplit(substituted, out arena, out cell, out terrain)) {
                scene.SelectedArenaId = arena; scene.SelectedTerrain = terrain; forcedCell = substituted;
            }
            // The arena load is started and is reverted if the reload fails, before the error is
            // thrown.
            MM2Spacing.BeginArenaLoad(network != null, forcedCell);
            string error;
            // Restart is a real reload of the selected arena.
            if (!scene.ReloadArena(out error)) {
                MM2Spacing.RevertArenaLoad();
                // A failed reload throws with the old carriers still in place.
                throw new InvalidOperationException(error);
            }
            // The reload may produce a new terrain, so the height function is fetched again.
            heightAt = scene.Terrain.HeightAt;

            // Update, the guide and presentation ignore an Uninitialized duel while it is rebuilt.
            state = State.Uninitialized;
            // A new MatchId invalidates computer actions and the aim guide cache from the previous
            // match.
            ++MatchId; ++ActionVersion;
            // Effects and presentations from the old match are destroyed so they cannot hold the
            // new match's first turn.
            CancelEffects();
            if (scene.Suite != null) scene.Suite.PresentationOwner = this;
            if (scene.Destruction != null) scene.Destruction.PresentationOwner = this;
            // A restart replaces the carrier bodies; their state is discarded with them.
            for (int i = 0; i < carriers.Length; ++i) {
                // Unity's Destroy takes effect after the current frame, so the carrier is
                // deactivated first to hide it and stop its behaviours at once.
                if (carriers[i] != null) { carriers[i].SetActive(false); Destroy(carriers[i]); }
                carriers[i] = null;
            }
            // Terrain is reset through the same source priority as LayeredModel, with the height
            // field last.
            if (scene.Suite != null) scene.Suite.ResetTerrain();
            else if (scene.ApprovedLayouts != null) scene.ApprovedLayouts.ResetTerrain();
            else if (scene.Boulder != null) scene.Boulder.ResetTerrain();
            else if (scene.Layered == null) scene.Terrain.ResetTerrain(); else scene.Layered.ResetTerrain();
            LeftKind = left; RightKind = right;
            effectRoot = new GameObject("MM2 duel effects");
            effectRoot.transform.SetParent(transform, false);
            // Teams are rebuilt from the configured values, which decide solo play and which side
            // the human uses.
            teams = new MM2Teams(configuredSize, configuredHumans);
            Solo = configuredHumans == 1;
            HumanOnRight = MM2Handedness.HumanStartsRight(Solo, network != null, PreferHumanOnRight);
            BeginHandedView();
            ResetSupport();
            // Layered terrain replaces the classic flat-span spawning entirely:
            // units stand on the actual surface under their column.
            MM2LayeredSpawn[] layered = InitializeLayeredBodies();
            // Height-field spawn x values come from the approved ridge, from a non-default
            // layout's spawn support, from fixed points 6 and 39 in one-on-one play, or are built
            // from the height function.
            float[] spawns = layered != null ? null :
                scene.Terrain.ApprovedRidge ? MM2ApprovedRidge.Spawns(TeamSize) :
                scene.Terrain.Layout != MM2LayoutKind.Default ? MM2TeamSpawns.Build(TeamSize, scene.Terrain.SpawnSupportAt) :
                TeamSize == 1 ? new[] { 6f, 39f } : MM2TeamSpawns.Build(TeamSize, heightAt);
            SpawnXs = new float[UnitCount];
            // SpawnSource maps each unit slot to a spawn, swapping sides when the human plays from
            // the right; layered spawns are already swapped.
            for (int slot = 0; slot < UnitCount; ++slot)
                SpawnXs[slot] = layered == null ? spawns[MM2Handedness.SpawnSource(slot, TeamSize, HumanOnRight)] : layered[slot].X;
            for (int i = 0; i < UnitCount; ++i) {
                // Units take roster kinds in unit order, two per side as ResolveRoster laid them
                // out.
                kinds[i] = roster[i]; // effective role kind for roster order
                // Height-field carriers stand on the surface at their x; layered carriers stand at
                // their validated spawn point.
                Vector3 at = layered == null ? GroundPosition(SpawnXs[i]) : new Vector3(layered[i].X, layered[i].Y, 0f);
                carriers[i] = scene.CreateCarrier(kinds[i], at, MM2Handedness.SideFacesRight(SideOf(i), HumanOnRight));
                // Fail loudly on a missing carrier instead of faulting later.
                if (carriers[i] == null)
                    throw new InvalidOperationException("CreateCarrier must return a carrier root.");
                // Every unit starts at full health, 45 degrees and power 80, with drag speed -1 so
                // the launch uses angle and power.
                hp[i] = 100f; angles[i] = 45f; powers[i] = 80f; dragSpeeds[i] = -1f;
                carriers[i].name = PlayerLabel(i) + " / " + kinds[i];
            }
            PointerAimHeld = PointerAimArmed = false;
            // Online the session chooses the first unit; offline NetworkFirstUnit is 0.
            teams.StartAt(NetworkFirstUnit);
            ActivePlayer = teams.ActiveUnit;
            InputOwner = teams.Owner(ActivePlayer);
            // Turn 1's wind is taken from the seed like every later turn, and no shot wind is in
            // force yet.
            TurnNumber = 1; WindLevel = MM2SolarWind.LevelForTurn(Seed, TurnNumber); ShotWind = 0f; ShotWindTurn = 0; Winner = -1;
            ShotsFired = 0;
            ImpactsResolved = 0; LastImpact = Vector2.zero;
            MovesRemaining = WalkBudget;
            flightTime = accumulator = settleTime = 0f;
            FaceEachOther();
            state = State.Ready;
            scene.ResetArenaPresentation();
            // Dashes from the previous match are hidden until the guide refreshes.
            if (aimGuide != null) for (int i = 0; i < aimGuide.Length; i++) if (aimGuide[i] != null) aimGuide[i].enabled = false;
            // The opening status always names unit 0, whichever unit starts.
            Status = PlayerLabel(0) + ", make a delivery";
            if (Layout != MM2LayoutKind.Default && LayeredModel == null) Status += " · " + MM2Layout.Label(Layout);
        }

        /// <summary>
        /// Angle is clamped to 10–80 degrees and power to 10–100; drag speed returns to -1 so
        /// LaunchVelocity uses the power model.
        /// </summary>
        public void SetAim(float degrees, float power) {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(power)) return;
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = Mathf.Clamp(power, 10f, 100f);
            dragSpeeds[ActivePlayer] = -1f;
        }
        /// <summary>
        /// Strength is clamped to 0–1 and scaled to at most 23; a strength of 0.5 gives speed 11.5.
        /// The equivalent power is stored for display while the launch uses the speed.
        /// </summary>
        public void SetDragAim(float degrees, float strength) {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(strength)) return;
            float speed = MaxLaunchSpeed * Mathf.Clamp01(strength);
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = MM2Ballistics.EquivalentPower(speed);
            dragSpeeds[ActivePlayer] = speed;
        }
        /// <summary>
        /// Power is clamped to 20–100 and converted linearly to speed; power 60 gives 23 × 0.6 =
        /// 13.8.
        /// </summary>
        public void SetOriginalDragAim(float degrees, float power) {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(power)) return;
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = Mathf.Clamp(power, 20, 100);
            dragSpeeds[ActivePlayer] = MaxLaunchSpeed * powers[ActivePlayer] / 100f;
        }
        // The drag anchor is the centre of the active carrier's rendered body on
        // screen; bodyPixels is its projected height scaled for the pull.
        public bool TryDragAnchor(out Vector2 anchor, out float bodyPixels, out int facing) {
            // The anchor is the centre of the screen box around every visible mesh renderer of the
            // active carrier in the camera's culling mask. It fails when the turn is not ready,
            // nothing is visible, or any corner lies behind the camera.
            anchor = Vector2.zero; bodyPixels = 0f;
            facing = ViewDirection(Facing(ActivePlayer));
            Camera cam = ArenaCamera;
            GameObject go = carriers[ActivePlayer];
            if (!TurnReady || cam == null || go == null) return false;
            // Aggregate all eight corners of each visible renderer's bounds in
            // screen pixels.
            Vector2 lo = Vector2.zero, hi = Vector2.zero;
            // Each renderer's bounds contribute their eight corners; bits 0, 1 and 2 of c choose
            // the sign of the x, y and z extents.
            bool any = false;
            anchorRenderers.Clear();
            go.GetComponentsInChildren(anchorRenderers);
            foreach (Renderer r in anchorRenderers) {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer) || !r.enabled || r.forceRenderingOff ||
                    !r.gameObject.activeInHierarchy || (cam.cullingMask & (1 << r.gameObject.layer)) == 0) continue;
                Bounds b = r.bounds;
                for (int c = 0; c < 8; c++) {
                    Vector3 s = cam.WorldToScreenPoint(b.center +
                        Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
                    if (s.z <= 0f) return false;
                    Vector2 xy = s;
                    if (!any) { lo = hi = xy; any = true; }
                    else { lo = Vector2.Min(lo, xy); hi = Vector2.Max(hi, xy); }
                }
            }
            if (!any) return false;
            Vector3 p = go.transform.position;
            // The body's pixel size is the screen height of 2.2 world units above the root, scaled
            // for pulling.
            bodyPixels = Mathf.Abs(cam.WorldToScreenPoint(p + Vector3.up * 2.2f).y -
                cam.WorldToScreenPoint(p).y) * MM2CameraFraming.PullPixelScale;
            anchor = (lo + hi) * .5f;
            return bodyPixels > 0f && MM2Ballistics.Finite(anchor.x) && MM2Ballistics.Finite(anchor.y);
        }

        // Latches a screen anchor as an offset from the carrier root on the
        // carrier's plane.
        internal bool TryLatchDragAnchor(Vector2 anchor, out int unit, out Vector3 rootOffset) {
            // Casts the screen point onto the plane facing +z through the carrier root, so the
            // offset stays on the carrier's depth.
            unit = ActivePlayer; rootOffset = Vector3.zero;
            Camera cam = ArenaCamera; GameObject go = carriers[ActivePlayer];
            if (cam == null || go == null || !MM2Ballistics.Finite(anchor.x) || !MM2Ballistics.Finite(anchor.y)) return false;
            Vector3 p = go.transform.position;
            Ray ray = cam.ScreenPointToRay(new Vector3(anchor.x, anchor.y, 0f));
            Plane plane = new Plane(Vector3.forward, p);
            float entry;
            if (!plane.Raycast(ray, out entry)) return false;
            rootOffset = ray.GetPoint(entry) - p;
            return MM2Ballistics.Finite(rootOffset.x) && MM2Ballistics.Finite(rootOffset.y) &&
                MM2Ballistics.Finite(rootOffset.z);
        }

        // An established pull re-projects the anchor every frame, so the
        // release model tracks the body while the player drags.
        internal bool TryHeldDragAnchor(int unit, Vector3 rootOffset, out Vector2 anchor,
            out float bodyPixels, out int facing) {
            // Re-projects the latched offset each frame; it fails if the turn changed hands, the
            // carrier is gone, or the point is behind the camera.
            anchor = Vector2.zero; bodyPixels = 0f;
            // An out-of-range unit faces +1 before view mirroring.
            facing = ViewDirection(unit >= 0 && unit < UnitCount ? Facing(unit) : 1);
            Camera cam = ArenaCamera;
            if (!TurnReady || cam == null || unit != ActivePlayer || carriers[unit] == null) return false;
            Vector3 p = carriers[unit].transform.position;
            Vector3 s = cam.WorldToScreenPoint(p + rootOffset);
            if (s.z <= 0f) return false;
            anchor = s;
            bodyPixels = Mathf.Abs(cam.WorldToScreenPoint(p + Vector3.up * 2.2f).y -
                cam.WorldToScreenPoint(p).y) * MM2CameraFraming.PullPixelScale;
            return bodyPixels > 0f && MM2Ballistics.Finite(anchor.x) && MM2Ballistics.Finite(anchor.y);
        }

        // Fills points along the current arc until it meets ground or an
        // affected carrier; returns how many were written.
        internal int ForecastOriginalDragArc(Vector3[] points, float z) {
            // Writes one point each 1/60 s of flight. Between points the arc is swept in sub-steps
            // no longer than Step, so two per point, and it stops before writing the first point
            // whose sub-steps meet ground or an affected carrier. With room for 10 points and a
            // hit on the way to the fourth, it returns 3.
            if (!CanAct || !PointerAimArmed || points == null) return 0;
            Vector2 origin = MuzzlePosition, velocity = LaunchVelocity;
            float wind = Wind;
            int count = 0;
            float elapsed = 0f;
            for (int i = 1; i <= points.Length; i++) {
                float target = i * (1f / 60f);
                while (elapsed < target - 0.000001f) {
                    float next = Mathf.Min(target, elapsed + Step);
                    Vector2 q = MM2Ballistics.Position(origin, velocity, elapsed, wind),
                        r = MM2Ballistics.Position(origin, velocity, next, wind);
                    float f;
                    if (SweepGround(q, r, out f)) return count;
                    // The shooter's own body is swept with a flag so the shot can leave it.
                    for (int u = 0; u < UnitCount; u++) if (CanShotAffect(ActivePlayer, u) &&
                        MM2BodyGeometry.SweepShot(q, r, CarrierPosition(u), u == ActivePlayer, out f)) return count;
                    elapsed = next;
                }
                Vector2 point = MM2Ballistics.Position(origin, velocity, target, wind);
                points[count++] = new Vector3(point.x, point.y, z);
            }
            return count;
        }
        /// <summary>
        /// Ignores calls that cannot act, non-finite directions and steps below 0.00001. Layered
        /// ground takes its own path and is then recorded for the peer.
        /// </summary>
        public void MoveActive(float direction) {
            if (!CanAct || !MM2Ballistics.Finite(direction) || Mathf.Abs(direction) < 0.00001f) return;
            if (LayeredModel != null) {
                MoveLayered(direction);
                NetworkRecordMove(direction);
                return;
            }
            Vector3 position = CarrierPosition(ActivePlayer);
            // On height-field ground the walk is clamped to the remaining budget.
            float walk = Mathf.Clamp(direction, -MovesRemaining, MovesRemaining);
            // The carrier stays within x 1–47, and each blocking living unit keeps it 2.1 away;
            // blockers to the left raise the minimum, and all others lower the maximum.
            float minimum = 1f, maximum = 47f;
            for (int unit = 0; unit < UnitCount; unit++) if (Living(unit) && MM2TeamInteraction.BlocksMovement(ActivePlayer, unit, TeamSize)) {
                float other = CarrierPosition(unit).x;
                const float body = 2.1f;
                if (other < position.x) minimum = Mathf.Max(minimum, other + body);
                else maximum = Mathf.Min(maximum, other - body);
            }
            float next = Mathf.Clamp(position.x + walk, minimum, maximum);
            float reached = position.x;
            // Stop at the first sample where the ground steps by more than a
            // walkable height.
            int samples = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(next - position.x) / .08f));
            for (int sample = 1; sample <= samples; sample++) {
                float sampleX = Mathf.Lerp(position.x, next, (float)sample / samples);
                // Each sample is compared with the last accepted one, so gentle slopes pass while
                // a rise or drop of more than .3 stops the walk.
                if (Mathf.Abs(heightAt(sampleX) - heightAt(reached)) > .3f) break;
                reached = sampleX;
            }
            // Only the distance reached is charged against the budget.
            MovesRemaining = Mathf.Max(0f, MovesRemaining - Mathf.Abs(reached - position.x));
            carriers[ActivePlayer].transform.position = GroundPosition(reached);
            FaceEachOther();
            // The requested direction is recorded, not the reached distance; the peer replays the
            // request and corrects to the reported position.
            NetworkRecordMove(direction);
        }

        /// <summary>
        /// Refuses while the player cannot act or still holds a drag, when the launch velocity is
        /// zero, or when the team rules reject the shot (owner -1 for the computer). The shooter,
        /// origin, velocity and wind are captured before the state becomes Flight.
        /// </summary>
        public bool Fire() {
            if (!CanAct || PointerAimHeld) return false;
            Vector2 velocity = LaunchVelocity;
            if (velocity.sqrMagnitude <= 0f) return false;
            if (!teams.CommitShot(IsComputerTurn ? -1 : InputOwner)) return false;
            // Snapshot the shooter so later turn advancement cannot change the
            // shot's kinematics, impact authorities, or visual team colour.
            shooter = ActivePlayer; presentationShot = true;
            shotOrigin = MuzzlePosition;
            shotVelocity = LastLaunchVelocity = velocity;
            // A shot keeps the wind it launched under.
            ShotWind = Wind; ShotWindTurn = TurnNumber;
            flightTime = accumulator = 0f;
            state = State.Flight;
            ++ShotsFired; Status = "Special delivery in flight";
            GameObject trajectory = new GameObject("Moonmail parcel");
            trajectory.transform.SetParent(effectRoot.transform, false);
            shot = trajectory.AddComponent<MM2ShotVisual>();
            presentationTrail = shot; shot.PresentationOwner = this;
            // Trail colour follows the shooter's side.
            shot.Initialize(Accents[SideOf(shooter)]);
            shot.SetPose(new Vector3(shotOrigin.x, shotOrigin.y, 0), new Vector3(shotVelocity.x, shotVelocity.y, 0));
            NetworkFired();
            return true;
        }
        private void Update() {
            // An open menu pauses everything, including simulation and keyboard.
            if (state == State.Uninitialized || MenuOpen) return;
            // Online matches advance on their own fixed clock; see NetworkAdvance.
            if (!NetworkAdvance(Mathf.Min(Time.deltaTime, 0.1f))) AdvanceSimulation(Mathf.Min(Time.deltaTime, 0.1f));
            // Keyboard input is read after stepping, so it acts on this frame's state.
            ReadKeyboard();
        }
        // Body support first (it reads terrain the blasts carved last frame),
        // then the shot is swept against where the units are now.
        private void AdvanceSimulation(float dt) {
            // Support updates before the shot is stepped; on layered ground a Settling phase ends
            // the pass after its settle check.
            if (state == State.Uninitialized || state == State.Finished || MenuOpen || dt <= 0f) return;
            UpdateSupport(dt);
            if (LayeredModel != null && state == State.Settling) { FinishSupportSettling(dt); return; }
            if (state == State.Flight) {
                accumulator += dt;
                int budget = 16;
                // At most 16 flight steps per pass; a step that ends the flight stops the loop at
                // once.
                while (accumulator >= Step && state == State.Flight && budget-- > 0) {
                    accumulator -= Step;
                    SimulateShot(Step);
                }
            } else if (state == State.Settling) {
                settleTime += dt;
                // Height-field settling waits at least 0.65 s, and only then for all support to
                // rest.
                if (settleTime >= 0.65f && SupportSettled()) FinishSupportTurn();
            }
        }
        /// <summary>
        /// While drag input is active it refreshes the guide itself, so this call does not draw it
        /// twice.
        /// </summary>
        private void LateUpdate() {
            // The drag input refreshes the guide itself while it is active.
            if (dragInput == null || !dragInput.isActiveAndEnabled) RefreshAimGuide();
        }
        internal void RefreshAimGuide() {
            if (state == State.Uninitialized) return;
            if (aimGuide == null) {
                // The guide needs the Universal Render Pipeline unlit shader; without it the guide
                // is not built, and construction is retried on a later frame.
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
                // Without the pipeline shader there is no guide yet; retry later.
                if (shader == null) return;
                aimMaterial = new Material(shader) { name = "MM2 ivory aim guide" };
                aimMaterial.SetColor("_BaseColor", new Color(.98f, .93f, .82f));
                // Twelve dashes, each a two-point line, parented to the duel and kept for its
                // lifetime.
                aimGuide = new LineRenderer[12];
                for (int i = 0; i < aimGuide.Length; i++) {
                    var guide = new GameObject("Aim dash");
                    guide.transform.SetParent(transform, false);
                    var renderer = guide.AddComponent<LineRenderer>();
                    renderer.sharedMaterial = aimMaterial;
                    renderer.positionCount = 2; renderer.useWorldSpace = true;
                    renderer.startWidth = renderer.endWidth = .045f;
                    renderer.numCapVertices = 3;
                    renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                    aimGuide[i] = renderer;
                }
            }
            if (telemetry == null) telemetry = GetComponent<MM2ControlTelemetry>();
            Vector2 origin = MuzzlePosition, velocity = LaunchVelocity;
            float wind = Wind;
            // The guide shows only on a ready turn with nonzero launch velocity and no held drag.
            bool ready = TurnReady && velocity.sqrMagnitude > 0f && !PointerAimHeld;
            // Unchanged inputs redraw nothing.
            if (origin == guideOrigin && velocity == guideVelocity && wind == guideWind &&
                ready == guideReady && MatchId == guideMatch && ImpactsResolved == guideImpacts &&
                heightAt == guideHeight) {
                // Unchanged inputs are reported to telemetry as a skipped trace with zero cost.
                if (telemetry != null) telemetry.GuideLate(false, 0L, GuideVisibleDashes, velocity);
                return;
            }
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            // The cache key includes the terrain function and impact count, so reloads and carves
            // force a redraw.
            guideOrigin = origin; guideVelocity = velocity; guideWind = wind; guideReady = ready;
            guideMatch = MatchId; guideImpacts = ImpactsResolved; guideHeight = heightAt;
            ++GuideTraces; GuideFrame = Time.frameCount; GuideVisibleDashes = 0;
            // Dashes are shown until the first one whose segment meets the ground.
            bool visible = ready;
            // Dash i spans t = i × .065 to t + .027, but the sweep starts .038 earlier so the gap
            // before each dash is checked too. Dash 3 spans 0.195–0.222 and is swept from 0.157.
            // Once one sweep hits ground, this dash and every later one are hidden.
            for (int i = 0; i < aimGuide.Length; ++i) {
                float t = i * .065f;
                Vector2 startPoint = MM2Ballistics.Position(origin, velocity, t, wind),
                    endPoint = MM2Ballistics.Position(origin, velocity, t + .027f, wind),
                    sweepStart = MM2Ballistics.Position(origin, velocity, Mathf.Max(0f, t - .038f), wind);
                float hit;
                if (visible && SweepGround(sweepStart, endPoint, out hit)) visible = false;
                aimGuide[i].enabled = visible;
                if (visible) {
                    ++GuideVisibleDashes;
                    aimGuide[i].SetPosition(0, new Vector3(startPoint.x, startPoint.y, 0f));
                    aimGuide[i].SetPosition(1, new Vector3(endPoint.x, endPoint.y, 0f));
                }
            }
            if (telemetry != null) telemetry.GuideLate(true, System.Diagnostics.Stopwatch.GetTimestamp() - start, GuideVisibleDashes, velocity);
        }
        private void ReadKeyboard() {
            if (MenuOpen || InputBlocked || PointerAimHeld || RemoteOwnsInput) return;
            // R works on human turns or after the match ends; the menu's rematch is tried first,
            // and only if it does not handle the key does the duel restart with the same leaders.
            if (!IsComputerTurn || IsFinished)
                // R restarts, through the menu's rematch when it handles it.
                if (Input.GetKeyDown(KeyCode.R)) {
                    var menu = GetComponent<MM2Menu>();
                    if (menu == null || !menu.RematchNewArena()) {
                    StartDuel(LeftKind, RightKind);
                    }
                    return;
                }
            // Aim, power, walk and fire keys need an actionable turn.
            if (!CanAct) return;
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float aim = (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) -
                (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
            float power = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            // Arrows turn the aim at 30 degrees per second and W and S change power by 35 per
            // second, both clamped by SetAim.
            if (aim != 0f || power != 0f) SetAim(AimDegrees + aim * 30f * dt, Power + power * 35f * dt);
            float step = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            // A and D walk 2.5 units per second, in screen direction.
            MoveScreen(step * 2.5f * dt);
            if (Input.GetKeyDown(KeyCode.Space)) Fire();
        }
        /// <summary>
        /// Sweeps one flight step against terrain and then against affected carriers; a carrier hit
        /// earlier along the step than the terrain replaces it.
        /// </summary>
        private void SimulateShot(float dt) {
            Vector2 from = MM2Ballistics.Position(shotOrigin, shotVelocity, flightTime, ShotWind),
                to = MM2Ballistics.Position(shotOrigin, shotVelocity, flightTime + dt, ShotWind);
            // 2 is a sentinel beyond any real fraction, so values above 1 mean nothing was hit.
            float terrainFraction = 2f; float fraction;
            int direct = -1;
            if (SweepGround(from, to, out fraction)) terrainFraction = fraction;
            // Keep the affected carrier with the nearest sweep fraction.
            for (int unit = 0; unit < UnitCount; unit++) if (CanShotAffect(shooter, unit)) {
                // Only carriers the shooter's shot can affect are tested, and only hits earlier
                // than the current nearest count.
                if (!MM2BodyGeometry.SweepShot(from, to, CarrierPosition(unit), unit == shooter, out fraction) || fraction >= terrainFraction) continue;
                terrainFraction = fraction; direct = unit;
            }
            flightTime += dt;
            // Without wind the velocity is launch velocity plus gravity times time; with wind it
            // comes from the ballistic model. It is used only to orient the visual.
            Vector2 trajectoryVelocity = ShotWind == 0f ?
                shotVelocity + Vector2.down * (MM2Ballistics.Gravity * flightTime) : MM2Ballistics.Velocity(shotVelocity, flightTime, ShotWind);
            // An impact is placed by interpolating along the step at the hit fraction.
            if (terrainFraction <= 1f) {
                Vector2 point = Vector2.Lerp(from, to, terrainFraction);
                if (shot != null) shot.SetPose(new Vector3(point.x, point.y, 0), trajectoryVelocity);
                ResolveImpact(point, direct);
            } else {
                if (shot != null) shot.SetPose(new Vector3(to.x, to.y, 0), trajectoryVelocity);
                // A shot that leaves the play area ends with no damage or carve, and the turn
                // passes once settling finishes.
                if (MM2Ballistics.Missed(to, flightTime)) {
                    FinishShotVisual(); state = State.Settling; settleTime = 0f;
                    Status = "Missed the route. Passing the parcel";
                }
            }
        }
        /// <summary>
        /// The Flight guard lets each shot resolve once. Splash damage reaches every affected
        /// carrier, except carriers other than the direct target that layered rock hides from the
        /// impact. Terrain is carved and effects spawn with a seed derived from the match seed and
        /// shot count, so both peers see the same effect.
        /// </summary>
        private void ResolveImpact(Vector2 point, int directPlayer) {
            if (state != State.Flight) return;
            ++ImpactsResolved; LastImpact = point; state = State.Settling; settleTime = 0f;
            // Distance is measured to the body centre, not to the feet.
            for (int unit = 0; unit < UnitCount; unit++) if (CanShotAffect(shooter, unit)) {
                float distance = Vector2.Distance(point, MM2BodyGeometry.Center(CarrierPosition(unit)));
                if (directPlayer != unit && LayeredCoverBlocks(point, MM2BodyGeometry.Center(CarrierPosition(unit)))) continue;
                hp[unit] = Mathf.Max(0, hp[unit] - MM2Ballistics.SplashDamage(distance, directPlayer == unit));
                if (hp[unit] <= 0) teams.KnockOut(unit);
            }
            FinishShotVisual();
            Vector3 at = new Vector3(point.x, point.y, 0);
            MM2TurquoiseDestruction destruction = scene.Destruction;
            if (LayeredModel != null) CarveLayeredImpact(point, directPlayer);
            else {
                // The carve is centred on the surface under the impact.
                MM2CarveResult result = scene.Terrain.CarveMeasured(new Vector3(Mathf.Clamp(point.x, 0, MM2Terrain.Width),
                    heightAt(Mathf.Clamp(point.x, 0, MM2Terrain.Width)), 0), 2.5f, 1.25f);
                // Height-field carves are centred on the surface under the clamped impact x and
                // passed to destruction effects with the shared seed.
                if (destruction != null) destruction.OnImpact(result, Seed + ShotsFired * 7919);
            }
            // Snapshot before the detonation so any root object the impact
            // creates can be adopted under effectRoot.
            var before = SnapshotRoots();
            // Roots are snapshotted before effects spawn, so any new scene root they create is
            // adopted below.
            if (scene.Suite != null) {
                // Suite arenas use their theme colours and project the impact
                // into the suite's space.
                var theme = scene.Suite.Theme;
                // Suite impacts are projected into the suite's space, and the debris ground is
                // raised by the same offset so debris lands on the projected floor.
                Vector3 suitePoint = scene.Suite.Data.Project(point.x, point.y, -2f);
                Func<float, float, float> floorQuery = SuiteDebrisGround(point);
                float floorOffset = suitePoint.y - point.y;
                // Debris from a suite impact uses the theme colours and follows the projected
                // floor query.
                presentationImpact = MM2Impact.Spawn(suitePoint, 2.5f, Seed + ShotsFired * 7919,
                    (x, z) => floorQuery(x, z) + floorOffset, false,
                    theme.Dark, theme.Light, theme.Dust);
            } else presentationImpact = MM2Impact.Spawn(at, 2.5f, Seed + ShotsFired * 7919, SuiteDebrisGround(point),
                destruction == null && LayeredModel == null, null, null, null);
            presentationImpact.PresentationOwner = this;
            AdoptNewRoots(before);
            Status = directPlayer >= 0 ? "Signed, sealed. Direct delivery!" : "A little off the beaten path";
        }
        private void CompleteTurn() {
            presentationShot = false;
            FaceEachOther();
            if (teams.Winner != -1) {
                state = State.Finished;
                Winner = teams.Winner == -2 ? -1 : teams.Winner;
                // A team result of -2 becomes Winner -1, a draw; only a solo human win on side 0
                // uses the plural wording.
                Status = Winner < 0 ? "A shared delivery. It's a draw" :
                    SideLabel(Winner) + (Solo && TeamSize == 1 && Winner == 0 ? " win the route" : " wins the route");
                // The final snapshot is sent after the result is fixed, so the peer can check the
                // winner.
                Status = WithSupportNotice(Status); NetworkTurnCompleted();
                return;
            }
            for (int unit = 0; unit < UnitCount; ++unit)
                if (dragSpeeds[unit] == 0f) dragSpeeds[unit] = -1f;
            // The team cursor decides the next unit and turn number; input ownership follows the
            // new unit.
            teams.Advance(); ActivePlayer = teams.ActiveUnit; TurnNumber = teams.Turn;
            InputOwner = ActiveOwner;
            PointerAimHeld = PointerAimArmed = false;
            ++ActionVersion;
            WindLevel = MM2SolarWind.LevelForTurn(Seed, TurnNumber);
            // Each new turn gets a full walk budget and a seeded wind level.
            MovesRemaining = WalkBudget; state = State.Ready;
            Status = WithSupportNotice(PlayerLabel(ActivePlayer) + ", your parcel is ready");
            NetworkTurnCompleted();
            // The pass-and-play view flips only once the next mover is committed.
            UpdatePassAndPlayView();
        }
        /// <summary>
        /// Each unit faces its nearest living opponent; with none left it faces the default
        /// direction for its side.
        /// </summary>
        private int Facing(int player) {
            int opponent = NearestOpponent(player);
            return opponent >= 0
                ? (CarrierPosition(opponent).x >= CarrierPosition(player).x ? 1 : -1)
                : MM2Handedness.SideFacesRight(SideOf(player), HumanOnRight) ? 1 : -1;
        }
        private Vector3 GroundPosition(float x) {
            return new Vector3(x, heightAt(x), 0f);
        }
        /// <summary>
        /// Facing is a yaw of 0 or 180 degrees about the vertical axis.
        /// </summary>
        private void FaceEachOther() {
            for (int i = 0; i < UnitCount; i++)
                if (carriers[i] != null) carriers[i].transform.rotation =
                    Quaternion.Euler(0f, Facing(i) > 0 ? 0f : 180f, 0f);
        }
        /// <summary>
        /// Instance ids of current scene roots, so AdoptNewRoots can tell which objects are new.
        /// </summary>
        private HashSet<int> SnapshotRoots() {
            var roots = new HashSet<int>();
            foreach (var root in gameObject.scene.GetRootGameObjects()) roots.Add(root.GetInstanceID());
            return roots;
        }
        /// <summary>
        /// New roots are reparented under effectRoot, keeping their world transform, so
        /// CancelEffects destroys them with the match's other effects.
        /// </summary>
        private void AdoptNewRoots(HashSet<int> before) {
            foreach (var root in gameObject.scene.GetRootGameObjects())
                if (!before.Contains(root.GetInstanceID()) && root != effectRoot && effectRoot != null)
                    root.transform.SetParent(effectRoot.transform, true);
        }
        /// <summary>
        /// Finishing the shot visual may create new roots, which are adopted like impact effects.
        /// </summary>
        private void FinishShotVisual() {
            if (shot == null) return;
            var before = SnapshotRoots();
            shot.Finish(); shot = null;
            AdoptNewRoots(before);
        }
        // Clearing the presentations with the effects keeps an aborted shot
        // from holding a later match's turn.
        private void CancelEffects() {
            // Presentation references are cleared as well as the effect objects, so
            // ShotPresentationPending cannot stay true after a restart.
            presentationShot = false;
            presentationImpact = null; presentationTrail = null;
            shot = null;
            if (effectRoot != null) { effectRoot.SetActive(false); Destroy(effectRoot); effectRoot = null; }
        }
        // Initialize changed the shared camera's rect; the original rect is
        // restored when the duel is torn down or re-initialized.
        private void RestoreCamera() {
            // The camera rect is restored only if Initialize changed it, and only once.
            ResetOnlineView();
            if (ownsCameraRect && scene != null && scene.SceneCamera != null) scene.SceneCamera.rect = previousCameraRect;
            ownsCameraRect = false;
        }
        /// <summary>
        /// Effects, the camera rect, guide dashes, their material and all carriers are released
        /// with the component.
        /// </summary>
        private void OnDestroy() {
            CancelEffects();
            RestoreCamera();
            if (aimGuide != null) foreach (LineRenderer guide in aimGuide) if (guide != null) Destroy(guide.gameObject);
            if (aimMaterial != null) Destroy(aimMaterial);
            foreach (GameObject carrier in carriers) if (carrier != null) Destroy(carrier);
        }
    }
}
