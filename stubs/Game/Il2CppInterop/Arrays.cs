// Stand-in for Il2CppInterop's native arrays (Il2CppArrayBase, Il2CppStructArray,
// Il2CppReferenceArray): each wraps a managed array. They convert to and from T[] implicitly,
// and the conversion to T[] hands out the wrapped array itself, so an engine call that fills
// it (Physics.RaycastNonAlloc, AudioSource.GetSpectrumData, ...) fills this array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items)
        {
            _items = items ?? throw new ArgumentNullException(nameof(items));
        }

        public int Length => _items.Length;

        public T this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            return array?._items;
        }

        public static implicit operator Il2CppArrayBase<T>(T[] items)
        {
            return items == null ? null : new Il2CppArrayBase<T>(items);
        }
    }

    // Size constructors take a long only (no IntPtr one), so new Il2CppStructArray<float>(512)
    // makes 512 elements.
    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size])
        {
        }

        // A copy of the managed array, as the real one copies it into native memory.
        public Il2CppStructArray(T[] items) : base((T[])items.Clone())
        {
        }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size])
        {
        }

        private Il2CppReferenceArray(T[] items) : base(items)
        {
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] items)
        {
            return items == null ? null : new Il2CppReferenceArray<T>(items);
        }
    }
}
