// Stand-in for UltEvents' TriggerEvents3D: a trigger collider's events. OnTriggerEnter is a
// real method (the mod's Harmony prefix gates it, and the mod calls it to replay a press);
// it runs TriggerEnterEvent with the entering collider.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppUltEvents
{
    public class TriggerEvents3D : MonoBehaviour
    {
        public UltEvent<Collider> TriggerEnterEvent = new UltEvent<Collider>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            TriggerEnterEvent?.Invoke(other);
        }
    }
}
