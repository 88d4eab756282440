using System;
using HarmonyLib;
using UnityEngine;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace StationShip
{
    // One move with the stick goes to the ship or to the walk, not to both. For two
    // frames after Hold, a held hand's stick is zeroed in the controller's cached input
    // (a postfix on OpenController.CacheInputs), and the ship reads the raw value through Read.
    internal static class ThumbGate
    {
        /// <summary>
        /// Starts far in the past so nothing is held before the first Hold.
        /// </summary>
        static int _frame = -10;
        static bool _ready, _left, _right;
        static Vector2 _rawLeft, _rawRight;

        public static void Install(Harmony harmony)
        {
            try
            {
                harmony.Patch(
                    AccessTools.Method(typeof(OpenController), "CacheInputs"),
                    postfix: new HarmonyMethod(typeof(ThumbGate), "Postfix"));
                // Read and Postfix pass the stick through untouched unless the patch went in.
                _ready = true;
                MelonLogger.Msg("[StationShip] thumbstick gate ready");
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] thumbstick gate is off: " + e.Message); }
        }

        // Called on each frame the ship wants a hand's stick to itself.
        public static void Hold(bool left, bool right) { _left = left; _right = right; _frame = Time.frameCount; }

        // The raw stick for a held hand, the controller's own value otherwise.
        public static Vector2 Read(BaseController c, bool left)
        {
            // Holds for frames _frame to _frame+2, so one missed Hold frame does not leak the
            // stick to walking.
            if (_ready && Time.frameCount - _frame <= 2 && (left ? _left : _right)) return left ? _rawLeft : _rawRight;
            return c.GetThumbStickAxis();
        }

        public static void Postfix(OpenController __instance)
        {
            // Only for two frames after Hold, and only for a held hand
            if (Time.frameCount - _frame > 2 || (!_left && !_right)) return;
            try
            {
                BaseController left = BoneLib.Player.LeftController;
                // Controllers are matched by native pointer; anything not the left controller is
                // taken as the right.
                bool isLeft = left != null && __instance.Pointer == left.Pointer;
                if (!(isLeft ? _left : _right)) return;
                // The raw value is saved before zeroing, so Read still sees the real stick.
                if (isLeft) _rawLeft = __instance._thumbstickAxis; else _rawRight = __instance._thumbstickAxis;
                __instance._thumbstickAxis = Vector2.zero;
            }
            catch { }
        }
    }
}
