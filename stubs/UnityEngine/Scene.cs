// Stand-in for Unity's scenes: the active scene holds the root GameObjects; loading a scene by name
// (the host does this to start a level) destroys what the old one held and starts an empty one.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal string name;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal SceneData data;
        public string name => data?.name;
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
    }

    public static class SceneManager
    {
        internal static SceneData Active = new SceneData { name = "Empty" };

        public static Scene GetActiveScene() => new Scene { data = Active };

        // Called by the host to start a level: a new, empty active scene; the old one's objects are gone.
        public static void LoadScene(string sceneName)
        {
            SceneData old = Active;
            Active = new SceneData { name = sceneName };
            foreach (GameObject g in old.roots.ToArray()) g.DestroyNow();
        }

        // Every live GameObject or component of the given type in the active scene, on active objects.
        internal static List<Object> AllLive(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject g in Active.roots.ToArray()) Walk(g, type, found);
            return found;
        }

        static void Walk(GameObject g, Type type, List<Object> found)
        {
            if (g.destroyed || !g.activeSelf) return;
            if (type.IsInstanceOfType(g)) found.Add(g);
            foreach (Component c in g.components) if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
            foreach (Transform ch in g.transform.children) Walk(ch.gameObject, type, found);
        }
    }
}
