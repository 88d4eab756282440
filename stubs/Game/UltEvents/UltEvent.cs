// Stand-in for UltEvents' UltEvent: a list of calls, run in order by Invoke. The prefab's
// wiring (what a button does) is added to Calls by whoever builds the object.
using System;

namespace Il2CppUltEvents
{
    public class UltEvent
    {
        public event Action Calls;

        public void Invoke()
        {
            Calls?.Invoke();
        }
    }

    public class UltEvent<T>
    {
        public event Action<T> Calls;

        public void Invoke(T arg)
        {
            Calls?.Invoke(arg);
        }
    }
}
