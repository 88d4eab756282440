// Stand-in for the game's avatar component (Il2CppSLZ.VRMK.Avatar): on the root of the worn
// avatar's body, next to the Animator whose bones the mod reads.
using UnityEngine;

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
    }
}
