// Stand-in for Unity's Component, Behaviour and MonoBehaviour: parts attached to a GameObject.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        internal virtual void Attached() { }     // just added to its GameObject
        internal virtual void Detached() { }     // about to be destroyed

        internal override void DestroyNow()
        {
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform and logs an error instead.
            if (this is Transform && go != null && !go.destroyed) { go.DestroyNow(); return; }
            Detached();
            go?.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
