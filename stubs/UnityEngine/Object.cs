// Stand-in for Unity's Object: names, ids, Destroy (at the end of the frame, or after a delay), Instantiate
// (deep copy of a GameObject hierarchy), FindObjectsOfType over the active scene, and the ==/!=/bool
// that treat a destroyed object as null. Pointer and TryCast stand in for the IL2CPP object handle.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public class Object
    {
        static int _nextId;
        static readonly List<(Object Obj, float Due)> _pending = new List<(Object, float)>();

        int _id = ++_nextId;
        string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public IntPtr Pointer => (IntPtr)_id;     // the IL2CPP handle: unique per live object
        public T TryCast<T>() where T : class => this as T;

        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().Name})";

        static bool IsGone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsGone(a) ? IsGone(b) : !IsGone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsGone(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => _id;

        // Destroyed at the end of the frame (when the host next advances Time), or t seconds later.
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (!IsGone(o)) _pending.Add((o, Time.time + MathF.Max(0f, t)));
        }

        // Called from Time.Advance: destroys what is due.
        internal static void FlushDestroyed()
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                var (o, due) = _pending[i];
                if (due > Time.time) continue;
                _pending.RemoveAt(i--);
                if (!o.destroyed) o.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => destroyed = true;

        // A copy with its own state; classes holding collections override to copy them too.
        internal virtual Object CloneShallow()
        {
            var c = (Object)MemberwiseClone();
            c._id = ++_nextId;
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsGone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject go = srcGo.CloneTree(map);
            go.name = srcGo.name + "(Clone)";
            // Links between objects inside the copied tree point at the copies, as a prefab's do.
            foreach (Object made in map.Values) Remap(made, map);
            go.transform.SetParent(parent, false);
            return (T)map[original];
        }

        static void Remap(Object o, Dictionary<Object, Object> map)
        {
            for (Type t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    if (f.GetValue(o) is Object v && map.TryGetValue(v, out Object to)) f.SetValue(o, to);
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in SceneManagement.SceneManager.AllLive(typeof(T))) found.Add((T)o);
            return found.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type) => SceneManagement.SceneManager.AllLive(type).ToArray();
    }
}
