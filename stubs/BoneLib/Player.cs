// Stand-in for BoneLib's Player: quick references to the local player's rig, set by the host when
// it makes the rig.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
        public static OpenControllerRig ControllerRig { get; set; }

        static GameObject _leftHeld, _rightHeld;

        // The object the hand holds, or null.
        public static GameObject GetObjectInHand(Hand hand)
        {
            if (hand is null) return null;
            if (ReferenceEquals(hand, LeftHand)) return _leftHeld;
            if (ReferenceEquals(hand, RightHand)) return _rightHeld;
            return null;
        }

        // For the host: what LeftHand or RightHand holds now (null: empty).
        public static void SetHeld(Hand hand, GameObject held)
        {
            if (ReferenceEquals(hand, LeftHand)) _leftHeld = held;
            else if (ReferenceEquals(hand, RightHand)) _rightHeld = held;
        }
    }
}
