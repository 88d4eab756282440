// Stands in for the mod loader and the game: the game's prefabs (art this project doesn't have). A
// blank placeholder is built from a plain list in host/*.txt, one part a line with the components
// the mod reads from it, and the prefab's wiring: what each button's trigger or holder does, and
// the animator's layers and moves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Il2CppUltEvents;
using UnityEngine;

namespace StationShipHost
{
    public static class Placeholder
    {
        // Where the lists are: next to the host (the build copies them there).
        public static string Folder = AppContext.BaseDirectory;
        const float ButtonStep = 0.15f;     // a button without "at" sits this far right of the last one

        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        // Each list's name line: the root's name, then the short words that spawn it too.
        public static List<string[]> Names()
        {
            var all = new List<string[]>();
            foreach (var (_, w) in NameLines()) all.Add(w[1..]);
            return all;
        }

        // Each list's file and its name line.
        static IEnumerable<(string File, string[] Words)> NameLines()
        {
            foreach (string file in Directory.GetFiles(Folder, "*.txt"))
                foreach (string[] w in Lines(file))
                    if (w[0] == "name") { yield return (file, w); break; }
        }

        // The root's name of the list of this name or short word.
        public static string RootName(string name)
        {
            ListOf(name, out string root);
            return root;
        }

        static string ListOf(string name, out string root)
        {
            foreach (var (file, w) in NameLines())
                for (int i = 1; i < w.Length; i++)
                    if (string.Equals(w[i], name, StringComparison.OrdinalIgnoreCase)) { root = w[1]; return file; }
            throw new ArgumentException("no placeholder list for " + name);
        }

        // Words of each line, comments ("#" to the end) left out.
        static IEnumerable<string[]> Lines(string file)
        {
            foreach (string raw in File.ReadAllLines(file))
            {
                int c = raw.IndexOf('#');
                string line = (c >= 0 ? raw.Substring(0, c) : raw).Trim();
                if (line.Length > 0) yield return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        // "a{0..2}b{x,y}" gives a0bx, a0by, a1bx, ...
        static List<string> Expand(string s)
        {
            var r = new List<string>();
            int o = s.IndexOf('{'), e = s.IndexOf('}');
            if (o < 0 || e < o) { r.Add(s); return r; }
            foreach (string item in s.Substring(o + 1, e - o - 1).Split(','))
            {
                var each = new List<string>();
                int dots = item.IndexOf("..", StringComparison.Ordinal);
                if (dots > 0) { for (int i = int.Parse(item.Substring(0, dots)); i <= int.Parse(item.Substring(dots + 2)); i++) each.Add(i.ToString()); }
                else each.Add(item);
                foreach (string x in each) r.AddRange(Expand(s.Substring(0, o) + x + s.Substring(e + 1)));
            }
            return r;
        }

        static Vector3 V(string s)
        {
            string[] p = s.Split(',');
            float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
            return p.Length == 1 ? Vector3.one * F(0) : new Vector3(F(0), F(1), F(2));
        }

        static Type TypeOf(string name)
        {
            if (Types.Count == 0)
                foreach (Assembly a in new[] { typeof(GameObject).Assembly, typeof(TriggerEvents3D).Assembly, typeof(LabFusion.Marrow.Integration.RPCEvent).Assembly })
                    foreach (Type t in a.GetExportedTypes())
                        if (typeof(Component).IsAssignableFrom(t) && !t.IsAbstract) Types[t.Name] = t;
            if (!Types.TryGetValue(name, out Type found)) throw new ArgumentException("no component type " + name);
            return found;
        }

        // The engine's generic GameObject methods, for a type known only by its name.
        static object Generic(string method, Type t, GameObject go, params object[] args)
        {
            foreach (MethodInfo m in typeof(GameObject).GetMethods())
                if (m.Name == method && m.IsGenericMethodDefinition && m.GetParameters().Length == args.Length)
                    return m.MakeGenericMethod(t).Invoke(go, args);
            throw new MissingMethodException(method);
        }

        static Transform Child(Transform root, string path)
        {
            if (path == ".") return root;
            Transform at = root;
            foreach (string raw in path.Replace("\\/", "\u0001").Split('/'))
            {
                string n = raw.Replace('\u0001', '/');
                Transform next = null;
                foreach (Transform c in at) if (c.name == n) { next = c; break; }
                if (next == null) { next = new GameObject(n).transform; next.SetParent(at, false); }
                at = next;
            }
            return at;
        }

        public static Transform Deep(Transform root, string name) => StationShip.World.Deep(root, name);

        static readonly Dictionary<string, int> Made = new Dictionary<string, int>();

        // Builds the placeholder that the list of this name (or short word) describes; the nth
        // of a kind gets " [n]" after its name, as pooled copies do.
        public static GameObject Build(string name)
        {
            string file = ListOf(name, out string rootName);
            Made.TryGetValue(rootName, out int n);
            Made[rootName] = ++n;
            var root = new GameObject(n > 1 ? rootName + " [" + n + "]" : rootName).transform;
            var laid = new Dictionary<Transform, int>();
            var wires = new List<string[]>();
            var ctl = new RuntimeAnimatorController();
            var afters = new List<After>();
            foreach (string[] w in Lines(file))
                try { Line(w, root, ctl, afters, wires, laid); }
                catch (Exception e) { throw Bad(file, w, e); }
            // The prefab's references: an empty component field takes the first such component in the tree.
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
                foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (typeof(Component).IsAssignableFrom(f.FieldType) && f.GetValue(c) == null)
                    {
                        var found = (Component)Generic("GetComponentInChildren", f.FieldType, root.gameObject, true);
                        if (found != null && found != c) f.SetValue(c, found);
                    }
            // A skinned renderer's bones are the parts under it.
            foreach (SkinnedMeshRenderer sk in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var bones = new List<Transform>(sk.GetComponentsInChildren<Transform>(true));
                bones.Remove(sk.transform);
                sk.bones = bones.ToArray();
            }
            Animator anim = root.GetComponent<Animator>();
            if (anim != null && ctl.Layers.Count > 0) anim.runtimeAnimatorController = ctl;
            foreach (After x in afters) { x.A = anim; Afters.Add(x); }
            foreach (string[] w in wires)
            {
                if (w[0] != "wire") { try { Rules.Add(RuleOf(root, anim, w)); } catch (Exception x) { throw Bad(file, w, x); } continue; }
                // "%" in the actions is the part's {...} item: wire Send_{A,B} call RPC_%
                int o = w[1].IndexOf('{'), e = w[1].IndexOf('}');
                string acts = string.Join(" ", w, 2, w.Length - 2);
                try
                {
                    if (o < 0) Wire(root, anim, w[1], acts);
                    else foreach (string item in Expand(w[1].Substring(o, e - o + 1)))
                        Wire(root, anim, w[1].Substring(0, o) + item + w[1].Substring(e + 1), acts.Replace("%", item));
                }
                catch (Exception x) { throw Bad(file, w, x); }
            }
            return root.gameObject;
        }

        static Exception Bad(string file, string[] w, Exception e) =>
            new FormatException(Path.GetFileName(file) + ", line \"" + string.Join(" ", w) + "\": " + e.Message);

        // One line of a list: a part, a wire (kept for after the parts), a layer or a move.
        static void Line(string[] w, Transform root, RuntimeAnimatorController ctl, List<After> afters, List<string[]> wires, Dictionary<Transform, int> laid)
        {
            if (w[0] == "name") return;
            if (w[0] == "mixer") { foreach (string p in w[2].Split(',')) Group(w[1]).audioMixer.Exposed[p] = 0f; return; }
            if (w[0] == "wire" || w[0] == "follow" || w[0] == "while") { wires.Add(w); return; }
            if (w[0] == "layer")
            {
                var l = ctl.AddLayer(w[1], w[2]);
                for (int i = 3; i < w.Length; i++)
                {
                    string[] kv = w[i].Split('=');
                    l.Lengths[kv[0]] = float.Parse(kv[1], CultureInfo.InvariantCulture);
                }
                return;
            }
            if (w[0] == "move" && w[3] == "after")
            {
                var x = new After { Layer = ctl.Layers.FindIndex(l => l.Name == w[1]), From = w[2], To = w[4] };
                If(w, 6, out x.If, out x.Value);
                afters.Add(x);
                return;
            }
            if (w[0] == "move")
            {
                var l = ctl.Layers.Find(x => x.Name == w[1]);
                bool not = w[3].StartsWith("!");
                l.Moves.Add(new RuntimeAnimatorController.Move { From = w[2] == "*" ? null : w[2], When = w[3].TrimStart('!'), Value = !not, To = w[4] });
                return;
            }
            foreach (string path in Expand(w[0])) MakePart(Child(root, path), w, laid);
        }

        // "PATH at X,Y,Z turn X,Y,Z size X,Y,Z off button Component Component! Component=arg"
        static void MakePart(Transform t, string[] w, Dictionary<Transform, int> laid)
        {
            Vector3 size = Vector3.one;
            float seconds = 1f;
            bool placed = false, button = false, trigger = false;
            for (int i = 1; i < w.Length; i++)
            {
                string word = w[i];
                if (word == "at") { t.localPosition = V(w[++i]); placed = true; }
                else if (word == "turn") t.localRotation = Quaternion.Euler(V(w[++i]));
                else if (word == "size") size = V(w[++i]);
                else if (word == "seconds") seconds = V(w[++i]).x;
                else if (word == "off") t.gameObject.SetActive(false);
                else if (word == "button" || word == "cap") { button = true; trigger = word == "button"; }
                else Add(t, word, size, seconds);
            }
            if (!button) return;
            if (!placed)
            {
                laid.TryGetValue(t.parent, out int k);
                laid[t.parent] = k + 1;
                t.localPosition = new Vector3(k * ButtonStep, 0f, 0f);
            }
            // The pressed cap and the trigger a fingertip enters.
            Transform cap = Child(t, "Cap");
            if (cap.GetComponent<BoxCollider>() == null) Add(cap, "BoxCollider", Vector3.one * 0.06f);
            if (!trigger) return;
            Transform contact = Child(t, "Contact");
            Add(contact, "BoxCollider!", Vector3.one * 0.08f);
            Add(contact, "TriggerEvents3D", size);
        }

        static void Add(Transform t, string word, Vector3 size, float seconds = 1f)
        {
            string arg = null;
            int eq = word.IndexOf('=');
            if (eq > 0) { arg = word.Substring(eq + 1); word = word.Substring(0, eq); }
            bool bang = word.EndsWith("!");
            var c = (Component)Generic("AddComponent", TypeOf(word.TrimEnd('!')), t.gameObject);
            switch (c)
            {
                case BoxCollider b: b.size = size; b.isTrigger = bang; break;
                case SphereCollider s: s.radius = size.x * 0.5f; s.isTrigger = bang; break;
                case Collider col: col.isTrigger = bang; break;
                case Rigidbody r: r.isKinematic = bang; break;
                case Renderer rd: rd.sharedMaterial = Blank(arg ?? "placeholder"); break;
                case AudioSource a:
                    a.clip = AudioClip.Create(t.name, (int)(seconds * 4000f), 1, 4000, false);
                    if (arg != null) a.outputAudioMixerGroup = Group(arg);
                    break;
            }
        }

        // An audio source's "=NAME": the output group of the mixer of that name, one a run.
        static readonly Dictionary<string, UnityEngine.Audio.AudioMixerGroup> Groups = new Dictionary<string, UnityEngine.Audio.AudioMixerGroup>();

        static UnityEngine.Audio.AudioMixerGroup Group(string name)
        {
            if (!Groups.TryGetValue(name, out var g))
                Groups[name] = g = new UnityEngine.Audio.AudioMixerGroup { name = name, audioMixer = new UnityEngine.Audio.AudioMixer { name = name } };
            return g;
        }

        static Material Blank(string name)
        {
            var m = new Material(Shader.Find("Lit")) { name = name };
            m.SetColor("_BaseColor", Color.white);
            return m;
        }

        // "wire PART ACTION, ACTION...": what PART's trigger (on it or its Contact) or its holder
        // does; an action is call HOLDER | trigger P | flip P | set P VALUE | toggle/show/hide PART2.
        // Every part of that name is wired.
        static void Wire(Transform root, Animator anim, string name, string actions)
        {
            Action all = null;
            foreach (string one in actions.Split(','))
                all += Act(root, anim, one.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            Deep(root, name);
            foreach (Transform part in root.GetComponentsInChildren<Transform>(true))
            {
                if (part.name != name) continue;
                Transform contact = part.Find("Contact");
                TriggerEvents3D te = (contact != null ? contact : part).GetComponent<TriggerEvents3D>();
                UltEventHolder holder = part.GetComponent<UltEventHolder>();
                if (te != null) te.TriggerEnterEvent.Calls += _ => all();
                else if (holder != null) holder.Event.Calls += all;
                else throw new ArgumentException("wire: " + name + " has no trigger or holder");
            }
        }

        static Action Act(Transform root, Animator anim, string[] w)
        {
            string verb = w[0], p = w.Length > 1 ? w[1] : null;
            Action act;
            switch (verb)
            {
                case "call": { UltEventHolder h = Deep(root, p).GetComponent<UltEventHolder>(); act = () => h.Invoke(); break; }
                case "trigger": act = () => anim.SetTrigger(p); break;
                case "flip": act = () => anim.SetBool(p, !anim.GetBool(p)); break;
                case "set":
                    {
                        string v = w[2];
                        if (bool.TryParse(v, out bool b)) act = () => anim.SetBool(p, b);
                        else { int k = int.Parse(v, CultureInfo.InvariantCulture); act = () => anim.SetInteger(p, k); }
                        break;
                    }
                case "toggle": { GameObject g = Deep(root, p).gameObject; act = () => g.SetActive(!g.activeSelf); break; }
                case "show": { GameObject g = Deep(root, p).gameObject; act = () => g.SetActive(true); break; }
                case "hide": { GameObject g = Deep(root, p).gameObject; act = () => g.SetActive(false); break; }
                default: throw new ArgumentException("wire: no verb " + verb);
            }
            return act;
        }

        // ------------------------------------------------------------ timed moves

        // A move the animator takes once its state has run its length ("move L FROM after TO [if P=V]");
        // the host takes these after each animator update, as a clip's end would.
        sealed class After
        {
            public Animator A;
            public int Layer;
            public string From, To, If;
            public int Value;
        }

        static readonly List<After> Afters = new List<After>();

        // The "P=N" of a line's "if P=N", at w[at]: P and N; a line without one gives a null P.
        static void If(string[] w, int at, out string p, out int n)
        {
            string[] cond = w.Length > at ? w[at].Split('=') : null;
            p = cond?[0];
            n = cond != null ? int.Parse(cond[1], CultureInfo.InvariantCulture) : 0;
        }

        // "follow PART TARGET AXIS [if P=N]": PART slides along its local x or z to TARGET's each frame (while int P is N);
        // "while LAYER STATE[,STATE...] show PART": PART is on while the layer is in one of those states.
        sealed class Rule
        {
            public Animator A;
            public int Layer;
            public string[] States;
            public Transform Part, Target;
            public string If, Axis;
            public int Value;
        }

        static readonly List<Rule> Rules = new List<Rule>();

        static Rule RuleOf(Transform root, Animator anim, string[] w)
        {
            if (w[0] == "follow")
            {
                var r = new Rule { A = anim, Part = Deep(root, w[1]), Target = Deep(root, w[2]), Axis = w[3] };
                If(w, 5, out r.If, out r.Value);
                return r;
            }
            return new Rule { A = anim, Layer = anim.GetLayerIndex(w[1]), States = w[2].Split(','), Part = Deep(root, w[4]) };
        }

        public static void Step()
        {
            Rules.RemoveAll(r => r.A == null || r.Part == null);
            foreach (Rule r in Rules)
            {
                if (r.Target != null)
                {
                    if (r.If != null && r.A.GetInteger(r.If) != r.Value) continue;
                    Vector3 p = r.Part.localPosition, t = r.Part.parent.InverseTransformPoint(r.Target.position);
                    if (r.Axis == "x") p.x = t.x; else p.z = t.z;
                    r.Part.localPosition = p;
                    continue;
                }
                AnimatorStateInfo st = r.A.GetCurrentAnimatorStateInfo(r.Layer);
                bool on = Array.Exists(r.States, st.IsName);
                if (r.Part.gameObject.activeSelf != on) r.Part.gameObject.SetActive(on);
            }
            Afters.RemoveAll(x => x.A == null);
            foreach (After x in Afters)
            {
                AnimatorStateInfo st = x.A.GetCurrentAnimatorStateInfo(x.Layer);
                if (!st.IsName(x.From) || st.normalizedTime < 1f) continue;
                if (x.If != null && x.A.GetInteger(x.If) != x.Value) continue;
                x.A.Play(x.To, x.Layer, 0f);
            }
        }
    }
}
