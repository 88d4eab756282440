// Stand-in for Il2CppInterop's Il2CppType: the runtime type of T, for the engine's
// type-taking lookups (Object.FindObjectsOfType(Type)).
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>()
        {
            return typeof(T);
        }
    }
}
