/*
 * Simulates one unit as a box 2*HalfWidth wide and Clearance tall, standing with its feet at (X,
 * Y) in a layered terrain. Step applies gravity, then either sets the feet on the support found
 * below or lets the body fall freely, and marks the body Crushed when its inset box overlaps
 * terrain. Move walks a grounded body sideways in small slices and can step up low ledges.
 * LandOnBody lets another body carry this one. Step throws on a tick longer than 1/30 s, while a
 * non-finite or out-of-world state only marks the body Invalid.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    public sealed class MM2LayeredBody
    {
        public readonly int UnitId;
        public float X;
        public float Y;
        public float Velocity;

        public int FloorId { get; private set; }
        public bool Grounded { get; private set; }
        public bool Braced => false;
        public bool Crushed { get; private set; }
        public bool Invalid { get; private set; }
        public int RockStruck { get; internal set; }
        /// <summary>
        /// These are the unscaled sizes. The live HalfWidth and Clearance multiply them by
        /// MM2LayoutLab.BodyScale.
        /// </summary>
        public const float BaseHalfWidth = .9f;
        public const float BaseClearance = 2.2f;
        public static float HalfWidth =>
            BaseHalfWidth * MM2LayoutLab.BodyScale;
        public static float Clearance =>
            BaseClearance * MM2LayoutLab.BodyScale;
        public const float MaxStep = .5f;
        public const float BalanceDrop = .0625f;
        /// <summary>
        /// Skin shrinks the crush box and the second support probe, and it also caps how far each
        /// slice of Move advances.
        /// </summary>
        const float Skin = .05f;

        public MM2LayeredBody(MM2LayeredSpawn spawn)
        {
            UnitId = spawn.UnitId;
            X = spawn.X;
            Y = spawn.Y;
            FloorId = spawn.FloorId;
            Grounded = true;
        }

        public void Step(MM2LayeredTerrain terrain, float dt)
        {
            Step(terrain, dt, null, null);
        }

        internal void Step(MM2LayeredTerrain terrain, float dt,
                           MM2LayeredBody[] bodies, bool[] alive)
        {
            Step(terrain, dt, bodies, alive, null);
        }

        internal void Step(MM2LayeredTerrain terrain, float dt,
                           MM2LayeredBody[] bodies, bool[] alive,
                           bool[] pushed)
        {
            // Only ticks in (0, 1/30] are accepted: 1/120 passes and 1/20 throws.
            if (dt <= 0f || dt > 1f / 30f)
            {
                throw new ArgumentOutOfRangeException("dt");
            }
            // A non-finite or out-of-world state is not simulated. The body keeps its position but
            // is flagged Invalid and Crushed and loses its floor.
            if (float.IsNaN(X) || float.IsInfinity(X) ||
                float.IsNaN(Y) || float.IsInfinity(Y) ||
                float.IsNaN(Velocity) || float.IsInfinity(Velocity) ||
                X < 0f || X > terrain.WorldWidth ||
                Y > 32f || Math.Abs(Velocity) > 100f)
            {
                Invalid = true;
                Crushed = true;
                Grounded = false;
                FloorId = -1;
                return;
            }
            // This is the exact displacement under constant gravity for one tick. From rest with
            // dt = 1/120 the feet drop .5 * 9.8 / 14400 ≈ .00034 m.
            float endY = Y + Velocity * dt - .5f * 9.8f * dt * dt;
            Velocity -= 9.8f * dt;
            // Support is sampled at the current feet, and the body lands only if this tick's end
            // reaches or passes it. The feet then sit exactly on the support and take its
            // velocity, so a body on falling debris moves with the debris.
            if (FallContact(terrain, X, Y, out MM2LayeredTerrain.Support s) &&
                endY <= s.Y)
            {
                Y = s.Y;
                Velocity = s.Velocity;
                FloorId = s.FloorId;
                // Standing on moving debris never counts as grounded, and FootContacts must also
                // confirm the footprint.
                Grounded = !s.Moving &&
                    terrain.FootContacts(X, Y, HalfWidth, out float left,
                                         out float right);
            }
            else
            {
                Y = endY;
                FloorId = -1;
                Grounded = false;
            }
            // The box is shrunk by Skin on every side, so plain face contact with a floor or wall
            // does not crush.
            Crushed = terrain.Overlaps(X - HalfWidth + Skin, Y + Skin,
                                       X + HalfWidth - Skin,
                                       Y + Clearance - Skin);
        }

        /// <summary>
        /// Returns the higher of two supports: one probed with the full footprint and one with a
        /// footprint narrowed by Skin. If the full probe finds 0 and the inset probe finds .25, the
        /// inset support is used. If the inset probe finds nothing, the full result stands.
        /// </summary>
        static bool FallContact(MM2LayeredTerrain terrain,
                                float x, float feet,
                                out MM2LayeredTerrain.Support support)
        {
            bool actual = terrain.SupportBelow(
                x, feet, HalfWidth, Clearance, out support);
            if (!terrain.SupportBelow(x, feet,
                    HalfWidth - Skin, Clearance - Skin,
                    out MM2LayeredTerrain.Support inset) ||
                (actual && inset.Y <= support.Y))
            {
                return actual;
            }
            support = inset;
            return true;
        }

        /// <summary>
        /// Returns how far X actually changed. Airborne bodies and zero, tiny or non-finite
        /// distances return 0.
        /// </summary>
        public float Move(MM2LayeredTerrain terrain, float distance)
        {
            if (!Grounded || float.IsNaN(distance) ||
                float.IsInfinity(distance) || Math.Abs(distance) < .00001f)
            {
                return 0f;
            }
            float start = X;
            // Each slice is at most Skin long, so a distance of 2 gives ceil(2 / .05) = 40 slices
            // of .05.
            int parts = Math.Max(1,
                (int)Math.Ceiling(Math.Abs(distance) / Skin));
            for (int i = 0; i < parts; i++)
            {
                float next = X + distance / parts;
                // Keeps the body at least 1 m inside both world edges.
                if (next < 1f || next > terrain.WorldWidth - 1f) break;
                float top = Y;
                // Probing from .5 m above the feet lets the body climb a ledge up to that height.
                // A higher ledge is not found as support and blocks like a wall.
                if (terrain.SupportBelow(next, Y + .5f, HalfWidth,
                    Clearance, out MM2LayeredTerrain.Support step) &&
                    step.Y > Y)
                {
                    top = step.Y;
                }
                // The box starts .001 above the new feet, so the floor being stood on does not
                // count as blocking.
                if (terrain.Overlaps(next - HalfWidth, top + .001f,
                                     next + HalfWidth, top + Clearance))
                {
                    break;
                }
                X = next;
                Y = top;
                // After each slice the feet must still rest on support within .001. Otherwise the
                // walk ends airborne and Step takes over with gravity.
                if (!terrain.SupportBelow(X, Y, HalfWidth, Clearance,
                    out MM2LayeredTerrain.Support s) ||
                    Math.Abs(Y - s.Y) > .001f)
                {
                    Grounded = false;
                    FloorId = -1;
                    break;
                }
                Grounded = !s.Moving;
            }
            return X - start;
        }

        /// <summary>
        /// Sets this body's feet on top of the carrier's box and records the carrier in FloorId as
        /// -1000 minus its UnitId, so unit 0 gives -1000.
        /// </summary>
        internal void LandOnBody(MM2LayeredBody support,
                                  MM2LayeredTerrain terrain)
        {
            Y = support.Y + Clearance;
            Velocity = support.Velocity;
            FloorId = -1000 - support.UnitId;
            Grounded = support.Grounded;
            Crushed = terrain.Overlaps(X - HalfWidth + Skin, Y + Skin,
                X + HalfWidth - Skin, Y + Clearance - Skin);
        }
    }
}
