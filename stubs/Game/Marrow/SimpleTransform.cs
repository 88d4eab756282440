// Stand-in for the game's SimpleTransform: a position and a rotation (used as an offset by
// Rig.Teleport).
using UnityEngine;

namespace Il2CppSLZ.Marrow.Utilities
{
    public struct SimpleTransform
    {
        public Vector3 position;
        public Quaternion rotation;

        public static SimpleTransform Create(Vector3 position, Quaternion rotation)
        {
            return new SimpleTransform { position = position, rotation = rotation };
        }
    }
}
