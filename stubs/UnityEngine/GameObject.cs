// Stand-in for Unity's GameObject: a named node of the scene graph with active flags and a list of
// components (its Transform first); components found by type on itself, its children or its parents.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData scene;
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            scene = SceneManager.Active;
            scene.roots.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }    // 0..31, for the physics queries' layer masks
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        // As in the engine, a source set to play on awake starts when its object comes on.
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _active = value;
            if (was || !activeInHierarchy) return;
            foreach (AudioSource a in GetComponentsInChildren<AudioSource>())
                if (a.playOnAwake && a.enabled && a.gameObject.activeInHierarchy) a.Play();
        }

        void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            c.Attached();
        }

        // Made with its parameterless constructor (public or not).
        public T AddComponent<T>() where T : Component
        {
            if (typeof(T) == typeof(Transform)) throw new InvalidOperationException("A GameObject has one Transform.");
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (!c.destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        // Depth first, itself first; objects that are not active in the hierarchy are skipped unless asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, false);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        static void Collect<T>(GameObject g, bool inactive, List<T> list, bool first)
        {
            if (!inactive && !g.activeInHierarchy) return;
            foreach (Component c in g.components)
            {
                if (c.destroyed || !(c is T t)) continue;
                list.Add(t);
                if (first) return;
            }
            foreach (Transform ch in g.transform.children)
            {
                Collect(ch.gameObject, inactive, list, first);
                if (first && list.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // The whole tree is destroyed: its components, its children, and its place under the parent.
        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Transform ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            transform.Unhook();
            foreach (Component c in components.ToArray()) c.DestroyNow();
        }

        // A copy of this tree, not yet in any parent; map collects original -> copy for every object.
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var g = new GameObject(name) { _active = _active, layer = layer };
            map[this] = g;
            map[transform] = g.transform;
            g.transform.localPosition = transform.localPosition;
            g.transform.localRotation = transform.localRotation;
            g.transform.localScale = transform.localScale;
            foreach (Component c in components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)c.CloneShallow();
                map[c] = copy;
                g.Attach(copy);
            }
            foreach (Transform ch in transform.children)
            {
                GameObject k = ch.gameObject.CloneTree(map);
                k.transform.SetParent(g.transform, false);
            }
            return g;
        }
    }
}
