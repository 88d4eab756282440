// Stand-in for Il2CppInterop's Il2CppObjectBase: the managed wrapper of a native game object.
// Here there is no native side; a Unity object is cast to it to read its Pointer, which is
// the same number as the object's own Pointer, so two casts of one object compare equal.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public IntPtr Pointer { get; }

        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        public static explicit operator Il2CppObjectBase(UnityEngine.Object obj)
        {
            return ReferenceEquals(obj, null) ? null : new Il2CppObjectBase(obj.Pointer);
        }
    }
}
