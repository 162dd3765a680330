/*
 * Holds a serialized position, rotation and size, allowing one such component per GameObject.
 */
using UnityEngine;

namespace Moonmail2
{
    [DisallowMultipleComponent]
    internal sealed class MM2CameraHome : MonoBehaviour
    {
        public Vector3 position;
        public Quaternion rotation;
        public float size;
    }
}
