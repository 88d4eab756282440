// Stand-in for UltEvents' UltEventHolder: a component holding one event that Invoke runs.
// Invoke is a real method: the mod's Harmony prefix gates it.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppUltEvents
{
    public class UltEventHolder : MonoBehaviour
    {
        public UltEvent Event = new UltEvent();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke()
        {
            Event?.Invoke();
        }
    }
}
