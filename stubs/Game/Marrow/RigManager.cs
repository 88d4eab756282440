// Stand-in for the game's RigManager: the player's rig, a component on the rig's root
// GameObject. The builder fills the fields with the rig's parts (real GameObjects under the
// root). FixedUpdate and OnDestroy are real methods that the mod Harmony-patches: the host
// calls FixedUpdate on each physics step, and OnDestroy when the rig goes away.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        // Every rig that follows the physics rig (controller rig, remap rig, ...).
        public Rig[] remapRigs = new Rig[0];
        public Health health;
        // The avatar worn now.
        public Il2CppSLZ.VRMK.Avatar avatar;
        // The seat holding the rig, set by Seat.IngressRig and cleared by Seat.EgressRig.
        public Seat activeSeat;

        // Moves the whole rig so its feet stand at position.
        public void Teleport(Vector3 position, bool zeroVelocity)
        {
            Vector3 from = physicsRig != null && physicsRig.rbFeet != null ? physicsRig.rbFeet.position : transform.position;
            transform.position += position - from;
            if (zeroVelocity) Rig.StopBodies(transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
        }
    }
}
