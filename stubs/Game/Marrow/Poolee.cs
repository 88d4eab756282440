// Stand-in for the game's Poolee: the component on the root of a pooled spawn. OnSpawnEvent
// is a real method that the mod Harmony-patches: the host calls it when it spawns the object,
// as the game's pool does. Despawn puts the object back in its pool (switched off).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public bool IsInPool { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnEvent()
        {
            IsInPool = false;
        }

        public void Despawn()
        {
            IsInPool = true;
            gameObject.SetActive(false);
        }
    }
}
