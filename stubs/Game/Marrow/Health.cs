// Stand-in for the game's player health (Health, Player_Health): a component holding the
// rig's health; TAKEDAMAGE takes damage off it, down to zero.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Health : MonoBehaviour
    {
        public float max_Health = 100f;
        public float curr_Health = 100f;

        public void TAKEDAMAGE(float damage)
        {
            curr_Health = Mathf.Max(0f, curr_Health - damage);
        }
    }

    public class Player_Health : Health
    {
    }
}
