/*
 * Turns a world position into controller buzzing and, for Big, a short fading jitter of the VR rig
 * root. Big stores a strength and a timer, and LateUpdate spends that timer each frame by adding
 * an offset to the rig root. Update must run first in the next frame so that the previous offset
 * is removed before a new one is added, which keeps the rig from drifting.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;


namespace StationShip
{
    // A nearby impact: the controllers buzz and, for a big one, the view shakes for a moment, fading with distance.
    internal static class ImpactShake
    {
        private const float Length = 1.4f;
        private const float Size = 0.009f;
        private const float Reach = 160f;
        private static float _left;
        private static float _gain;
        private static Transform _moved;
        private static Vector3 _applied;

        private static float Near(Vector3 at)
        {
            if (!StationMod.PrefLaserShake.Value || BoneLib.Player.Head == null) return 0f;
            // Strength is 1 up to 24 m away and falls to 0 at 184 m. For example, at 80 m it is
            // 1.15 - 0.5 = 0.65.
            return Mathf.Clamp01(1.15f - Vector3.Distance(BoneLib.Player.Head.position, at) / Reach);
        }

        public static void Big(Vector3 at)
        {
            float near = Near(at);
            if (near <= 0f) return;
            _gain = near;
            _left = Length;
            Buzz(0.9f, 0.6f * near);
        }

        public static void Pulse(Vector3 at)
        {
            float near = Near(at);
            if (near > 0f) Buzz(0.2f, 0.2f * near);
        }

        private static void Buzz(float seconds, float amount)
        {
            try
            {
                BoneLib.Player.LeftController?.HapticAction(0f, seconds, 70f, amount);
                BoneLib.Player.RightController?.HapticAction(0f, seconds, 70f, amount);
            }
            catch { }
        }

        // takes back last frame's offset before anything else reads the rig
        public static void Update()
        {
            if (_moved != null) _moved.position -= _applied;
            _moved = null;
            _applied = Vector3.zero;
        }

        public static void LateUpdate()
        {
            if (_left <= 0f) return;
            _left -= Time.deltaTime;
            OpenControllerRig rig = BoneLib.Player.ControllerRig;
            if (rig == null || rig.vrRoot == null) return;
            // The shake fades linearly to zero over Length. For example, 0.7 s left with gain 0.5
            // gives 0.25, so each axis moves at most about 2 mm.
            float amount = Mathf.Clamp01(_left / Length) * _gain;
            float t = Time.time * 31f;
            _applied = new Vector3(Mathf.Sin(t * 1.1f), Mathf.Sin(t * 1.37f + 1f), Mathf.Sin(t * 0.93f + 2f)) * (Size * amount);
            _moved = rig.vrRoot;
            _moved.position += _applied;
        }
    }
}
