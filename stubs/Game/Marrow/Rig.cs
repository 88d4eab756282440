// Stand-in for the game's rigs (Rig, PhysicsRig with its torso, OpenControllerRig): components
// on GameObjects under the RigManager's root, holding the parts the builder puts in.
using UnityEngine;
using Il2CppSLZ.Marrow.Utilities;

namespace Il2CppSLZ.Marrow
{
    public class Rig : MonoBehaviour
    {
        // Moves this rig by the offset: translated by its position, turned by its rotation.
        public void Teleport(SimpleTransform offset, bool zeroVelocity)
        {
            transform.position += offset.position;
            transform.rotation = offset.rotation * transform.rotation;
            if (zeroVelocity) StopBodies(transform);
        }

        internal static void StopBodies(Transform root)
        {
            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }
    }

    public class PhysicsRig : Rig
    {
        public Rigidbody rbFeet;
        public PhysTorso torso;
        public float footballRadius;
        // Set by RagdollRig, cleared by UnRagdollRig.
        public bool ragdolled;

        public void RagdollRig()
        {
            ragdolled = true;
        }

        public void UnRagdollRig()
        {
            ragdolled = false;
        }
    }

    public class PhysTorso : MonoBehaviour
    {
        public Rigidbody rbPelvis;
    }

    public class OpenControllerRig : Rig
    {
        public Transform vrRoot;
    }
}
