// Stand-in for UltEvents' LifeCycleEvents: a component that marks a prefab part as an event
// holder (the mod only looks for it, to leave such parts out of a snapshot).
using UnityEngine;

namespace Il2CppUltEvents
{
    public class LifeCycleEvents : MonoBehaviour
    {
    }
}
