// Stand-in for the game's attacks: Attack (what a hit carries), AttackType, the
// ImpactProperties that receive an attack on a collider's object, and the player damage
// receiver's body parts. ReceiveAttack is a real method that the mod Harmony-patches; it keeps
// the last attack that reached it.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSLZ.Marrow.Data;

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType
    {
        Gunshot,
        Impact_Blunt
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin;
        public Vector3 direction;
        public Vector3 normal;
        public bool backFacing;
        public Collider collider;
        public TriggerRefProxy proxy;
    }
}

namespace Il2CppSLZ.Marrow
{
    public class TriggerRefProxy : MonoBehaviour
    {
    }

    public class ImpactProperties : MonoBehaviour
    {
        public Combat.Attack lastAttack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Combat.Attack attack)
        {
            lastAttack = attack;
        }
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart
        {
            Torso
        }
    }
}
