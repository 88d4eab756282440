// Stand-in for the game's InteractableHost: the grabbable part of an object; it holds the
// hands that hold it.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class InteractableHost : MonoBehaviour
    {
        public readonly List<Hand> Hands = new List<Hand>();

        public int HandCount()
        {
            return Hands.Count;
        }
    }
}
