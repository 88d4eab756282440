// Stand-in for Unity's Transform: parent and children, child lookup by name or "a/b" path, and the
// local pose (position, rotation, scale) with the world pose worked out through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _lp;
        Quaternion _lr = Quaternion.identity;
        Vector3 _ls = Vector3.one;

        internal Transform() { }

        /// <summary>
        /// Read-only in this stub, unlike Unity, where assigning parent reparents the transform and
        /// keeps its world pose; here only SetParent with its flag does that.
        /// </summary>
        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (Transform a = p; a != null; a = a._parent)
                if (a == this) throw new System.InvalidOperationException("A transform can't be its own ancestor.");
            Vector3 wp = position, wsc = lossyScale;
            Quaternion wr = rotation;
            Unhook();
            _parent = p;
            if (p != null)
            {
                p.children.Add(this);
                go.scene = p.go.scene;
            }
            else
            {
                go.scene = SceneManagement.SceneManager.Active;
                go.scene.roots.Add(go);
            }
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _ls = new Vector3(Div(wsc.x, ps.x), Div(wsc.y, ps.y), Div(wsc.z, ps.z));
            }
        }

        // Out of its parent's children, or out of its scene's roots.
        internal void Unhook()
        {
            if (_parent != null) _parent.children.Remove(this);
            else go?.scene?.roots.Remove(go);
            _parent = null;
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        // A direct child by name, or a path of names split by '/'.
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in at.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Read-only in this stub, unlike Unity, where setting eulerAngles sets the world rotation.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        /// <summary>
        /// forward and up are read-only in this stub, unlike Unity, where setting either turns the
        /// transform so that axis points along the given vector.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = _lp + (_lr * Vector3.Scale(_ls, p));
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_lr) * (inParent - _lp);
            return new Vector3(Div(v.x, _ls.x), Div(v.y, _ls.y), Div(v.z, _ls.z));
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 inParent = _lr * Vector3.Scale(_ls, v);
            return _parent == null ? inParent : _parent.TransformVector(inParent);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }
}
