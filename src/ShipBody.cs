using UnityEngine;

namespace StationShip;

internal static class ShipBody
{
    public const float Mass = 200000f;
    public const float Inertia = 1e9f;
    public const float FreeAbove = 0.5f;            // above this height the body is driven dynamically

    // A kinematic body with no gravity and no drag.
    public static void Prepare(Rigidbody rb)
    {
        rb.isKinematic = true;
        rb.useGravity = false;
        rb.mass = Mass;
        rb.drag = 0f;
        rb.angularDrag = 0f;
        rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
    }

    // Set when the ride starts. On the game-ground method the body gets a centred mass, a huge
    // inertia and frozen rotation; any other method keeps it kinematic with no constraints.
    public static void Fly(Rigidbody rb, RideMethod m, RigidbodyInterpolation rigDrawn)
    {
        rb.interpolation = rigDrawn;
        if (m != RideMethod.A_GameGround)
        {
            rb.constraints = RigidbodyConstraints.None;
            rb.isKinematic = true;
            return;
        }
        // Huge inertia and frozen rotation keep the dynamic body level. A zero sleep threshold
        // stops it from sleeping while it is driven by velocity.
        rb.centerOfMass = Vector3.zero;
        rb.inertiaTensorRotation = Quaternion.identity;
        rb.inertiaTensor = Vector3.one * Inertia;
        rb.constraints = RigidbodyConstraints.FreezeRotation;
        rb.sleepThreshold = 0f;
    }

    // How a moving ship's body is driven under each ride method.
    public static void Move(Rigidbody rb, RideMethod m, Vector3 pos, float height, float dt)
    {
        switch (m)
        {
            case RideMethod.A_GameGround:
                // Off the pad the body is dynamic and driven by velocity; on the pad it is kinematic.
                bool free = height > ShipBody.FreeAbove;
                // The flag is written only when it changes; the body is free above 0.5 m.
                if (rb.isKinematic == free) rb.isKinematic = !free;
                // The velocity that reaches pos in one step: 0.1 m at dt 0.02 is 5 m/s. dt must
                // not be zero.
                if (free) rb.velocity = (pos - rb.position) / dt;
                else rb.MovePosition(pos);
                break;
            // Writes the position straight away instead of moving the body through the step.
            case RideMethod.B_SameStepShift: rb.position = pos; break;   // an absolute write
            default: rb.MovePosition(pos); break;
        }
    }

    public static void Park(Rigidbody rb, Vector3 pos)
    {
        // Only a dynamic body has velocities to clear; it is then pinned kinematic at pos.
        if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        rb.isKinematic = true;
        rb.position = pos;
    }
}
