/*
 * Plain data carriers with public fields and no behaviour: one carve measurement, a contact point
 * tagged with an island and a player, a layered spawn placement, and one frame of remote button
 * states.
 */
using UnityEngine;

namespace Moonmail2
{
    public struct MM2CarveResult
    {
        public Vector3 point;
        public float radius;
        public float requestedDepth;
        public float maxRemoval;
        public float removedArea;
        public int changedSamples;
        public int chunksRebuilt;
    }

    public struct MM2IslandsContact
    {
        public Vector3 Point;
        public float Fraction;
        public int Island;
        public int Player;
    }

    public struct MM2LayeredSpawn
    {
        public int UnitId;
        public int Side;
        public int Slot;
        public int FloorId;
        public float X;
        public float Y;
    }

    /// <summary>
    /// A default frame reads as not connected, with every button released.
    /// </summary>
    public struct MM2RemoteFrame
    {
        public bool Connected;
        public bool Up;
        public bool Down;
        public bool Left;
        public bool Right;
        public bool Select;
        public bool PlayPause;
        public bool Back;
    }
}
