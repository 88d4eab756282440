// Stand-in for the game's Seat: a component on a seat's GameObject (under its named parent).
// It holds the rig sitting in it: IngressRig seats the rig, EgressRig lets it out, and
// TeleportRigToSeat puts the rig's feet on the seat's butt target (the seat's own position).
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Seat : MonoBehaviour
    {
        public RigManager rigManager;
        public bool blockUnseatAction;

        public Vector3 buttTargetInWorld => transform.position;

        public bool TeleportRigToSeat(RigManager rig)
        {
            if (rig == null) return false;
            rig.Teleport(buttTargetInWorld, true);
            return true;
        }

        public void IngressRig(RigManager rig)
        {
            if (rig == null) return;
            if (rig.activeSeat != null && rig.activeSeat != this) rig.activeSeat.EgressRig(false);
            rigManager = rig;
            rig.activeSeat = this;
        }

        public void EgressRig(bool temporary)
        {
            if (rigManager != null && rigManager.activeSeat == this) rigManager.activeSeat = null;
            rigManager = null;
        }
    }
}
