// Stand-in for the game's entities: MarrowEntity (on the root of a physical object) and
// MarrowBody (on each of its bodies, pointing at the entity), plus the CrateSpawner component
// (a placement point on a prefab; the mod only turns it).
using UnityEngine;

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour
    {
        // Set by PreventDisableOnCull: the game then keeps the entity enabled when culled.
        public bool preventDisableOnCull;

        public void PreventDisableOnCull(bool prevent)
        {
            preventDisableOnCull = prevent;
        }
    }

    public class MarrowBody : MonoBehaviour
    {
        public MarrowEntity Entity;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class CrateSpawner : MonoBehaviour
    {
    }
}
