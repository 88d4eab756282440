using System;
using System.Collections.Generic;

namespace StationShip
{
    // The ships (or the towers) of the level. Sweep drops the ones whose root has left it,
    // despawned or destroyed; one that is only asleep stays on the list.
    internal sealed class ShipRegistry<T> where T : class
    {
        public readonly List<T> Items = new List<T>();

        public void Add(T item) { Items.Add(item); }

        public bool Has(T item) { return Items.Contains(item); }

        // life tells where each one is; gone is called after it is taken off the list; a throw in
        // either goes to failed, and the sweep carries on with the next.
        public void Sweep(Func<T, ShipLife> life, Action<T> gone, Action<T, Exception> failed)
        {
            foreach (T item in Items.ToArray())
            {
                try
                {
                    ShipLife l = life(item);
                    if (l != ShipLife.Despawned && l != ShipLife.Destroyed) continue;
                    Items.Remove(item);
                    gone(item);
                }
                catch (Exception e) { failed(item, e); }
            }
        }
    }
}
