// Stand-in for the game's NPCs: AIBrain (on the NPC's root) points at its behaviour
// (BehaviourBaseNav, which holds its health, SubBehaviourHealth) and its PuppetMaster (the
// ragdoll, with its muscles). The builder fills the fields. An NPC reads dead once its
// PuppetMaster is not alive or its hit points are gone.
using UnityEngine;
using Il2CppSLZ.Marrow.PuppetMasta;

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public BehaviourBaseNav behaviour;
        public PuppetMaster puppetMaster;

        public bool isDead =>
            (puppetMaster != null && !puppetMaster.isAlive)
            || (behaviour != null && behaviour.health != null && behaviour.health.cur_hp <= 0f);

        public void DealDamage(float damage)
        {
            SubBehaviourHealth hp = behaviour != null ? behaviour.health : null;
            if (hp != null) hp.cur_hp = Mathf.Max(0f, hp.cur_hp - damage);
        }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class BehaviourBaseNav : MonoBehaviour
    {
        public SubBehaviourHealth health;
        public PuppetMaster puppetMaster;

        public void PuppetMasterKill()
        {
            if (puppetMaster != null) puppetMaster.Kill();
        }
    }

    public class SubBehaviourHealth : MonoBehaviour
    {
        public float maxHitPoints = 100f;
        public float cur_hp = 100f;

        public void Kill()
        {
            cur_hp = 0f;
        }
    }

    public class PuppetMaster : MonoBehaviour
    {
        public bool isAlive = true;
        public bool isKilling;
        public float muscleWeight = 1f;
        public Muscle[] muscles = new Muscle[0];

        public void Kill()
        {
            isAlive = false;
            isKilling = false;
        }
    }

    public class Muscle
    {
        public Transform transform;
    }
}
