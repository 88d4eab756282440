// Stand-in for Unity's Animator: keeps its parameters and each layer's current state, and moves between
// states only as its controller says. The host builds the controller (RuntimeAnimatorController: per
// layer a starting state and moves "from X when P is true go to Y"), hands it to the animator, and calls
// Update(dt) once a frame; a move taken on a trigger uses the trigger up, as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public sealed class Move
        {
            public string From;          // a state name, or null for any state
            public string When;          // a trigger or bool parameter
            public bool Value = true;    // the bool value that takes the move (a trigger moves when set)
            public string To;
        }

        public sealed class Layer
        {
            public string Name;
            public string Start;
            public readonly List<Move> Moves = new List<Move>();
            public readonly Dictionary<string, float> Lengths = new Dictionary<string, float>();   // seconds; 1 if not given
        }

        public readonly List<Layer> Layers = new List<Layer>();

        // For the host: a layer and its starting state; its moves go in Moves.
        public Layer AddLayer(string name, string start)
        {
            var l = new Layer { Name = name, Start = start };
            Layers.Add(l);
            return l;
        }
    }

    public enum HumanBodyBones { LeftIndexIntermediate = 28, LeftIndexDistal = 29, RightIndexIntermediate = 43, RightIndexDistal = 44 }

    public struct AnimatorStateInfo
    {
        internal string state;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool IsName(string name) => state == name;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        readonly HashSet<string> _triggers = new HashSet<string>();
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        string[] _state = new string[0];
        float[] _time = new float[0];       // seconds in the current state
        RuntimeAnimatorController _ctl;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _ctl;
            set { _ctl = value; Rebind(); }
        }

        public void SetTrigger(string name) => _triggers.Add(name);
        public void ResetTrigger(string name) => _triggers.Remove(name);
        public void SetBool(string name, bool v) => _bools[name] = v;
        public bool GetBool(string name) => _triggers.Contains(name) || (_bools.TryGetValue(name, out bool v) && v);
        public void SetFloat(string name, float v) => _floats[name] = v;
        public float GetFloat(string name) => _floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetInteger(string name, int v) => _ints[name] = v;
        public int GetInteger(string name) => _ints.TryGetValue(name, out int v) ? v : 0;

        // A humanoid bone is the transform under the animator named as the bone is (e.g. "LeftIndexDistal").
        public Transform GetBoneTransform(HumanBodyBones bone) => Deep(transform, bone.ToString());

        static Transform Deep(Transform t, string name)
        {
            foreach (Transform c in t)
            {
                if (c.name == name) return c;
                Transform f = Deep(c, name);
                if (f != null) return f;
            }
            return null;
        }

        public int GetLayerIndex(string layerName)
        {
            if (_ctl != null) for (int i = 0; i < _ctl.Layers.Count; i++) if (_ctl.Layers[i].Name == layerName) return i;
            return -1;
        }

        // Back to the start: parameters cleared, every layer in its starting state.
        public void Rebind()
        {
            _bools.Clear(); _triggers.Clear(); _floats.Clear(); _ints.Clear();
            int n = _ctl != null ? _ctl.Layers.Count : 0;
            _state = new string[n];
            _time = new float[n];
            for (int i = 0; i < n; i++) _state[i] = _ctl.Layers[i].Start;
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
            if (layer < 0 || layer >= _state.Length) return;
            _state[layer] = stateName;
            _time[layer] = normalizedTime * Length(layer);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            if (layer < 0 || layer >= _state.Length) return default;
            float len = Length(layer);
            return new AnimatorStateInfo { state = _state[layer], length = len, normalizedTime = len > 0f ? _time[layer] / len : 0f };
        }

        float Length(int layer) =>
            _state[layer] != null && _ctl.Layers[layer].Lengths.TryGetValue(_state[layer], out float s) ? s : 1f;

        // Called by the host once a frame (the mod also calls Update(0)): each layer takes at most one move,
        // the first whose state and condition match, then its clock runs on by dt.
        public void Update(float deltaTime)
        {
            for (int i = 0; i < _state.Length; i++)
            {
                foreach (RuntimeAnimatorController.Move m in _ctl.Layers[i].Moves)
                {
                    if (m.From != null && m.From != _state[i]) continue;
                    bool trig = _triggers.Contains(m.When);
                    bool on = trig || (_bools.TryGetValue(m.When, out bool b) && b);
                    if (on != m.Value) continue;
                    if (trig && m.Value) _triggers.Remove(m.When);
                    _state[i] = m.To;
                    _time[i] = 0f;
                    break;
                }
                _time[i] += deltaTime;
            }
        }
    }
}
