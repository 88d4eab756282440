// Stand-in for the game's VR controllers (BaseController, OpenController) and hands (Hand).
// A controller holds what its device reports: the host sets DeviceThumbstick and BButton, and
// CacheInputs (a real method that the mod Harmony-patches; the host calls it each frame)
// copies the stick into _thumbstickAxis, which GetThumbStickAxis returns. Haptics are recorded.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class BaseController : MonoBehaviour
    {
        public Vector2 _thumbstickAxis;
        public bool BButton;
        public int HapticCount;
        public float HapticAmplitude;

        public Vector2 GetThumbStickAxis()
        {
            return _thumbstickAxis;
        }

        public bool GetBButton()
        {
            return BButton;
        }

        public void HapticAction(float delay, float duration, float frequency, float amplitude)
        {
            HapticCount++;
            HapticAmplitude = amplitude;
        }
    }

    public class OpenController : BaseController
    {
        public Vector2 DeviceThumbstick;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CacheInputs()
        {
            _thumbstickAxis = DeviceThumbstick;
        }
    }

    public class Hand : MonoBehaviour
    {
    }
}
