// Stand-in for BoneLib's BoneMenu elements: each holds its label, colour and value and runs its
// callback when the host presses or sets it. Setting Value from code only stores it.
using System;
using System.Globalization;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }

        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        // For the host: a press in the menu (runs a function, flips a toggle; a page link does
        // nothing here: the host opens its LinkedPage).
        public virtual void Press() { }

        // For the host: sets the value from text ("on"/"off"/"true"/"false", a number), clamped as
        // the element was created, and runs the callback. False when the text doesn't fit.
        public virtual bool Set(string text) { return false; }
    }

    public class FunctionElement : Element
    {
        readonly Action _callback;

        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }

        public override void Press() { _callback?.Invoke(); }
    }

    public class PageLinkElement : Element
    {
        public Page LinkedPage { get; }

        public PageLinkElement(string name, Color color, Page page) : base(name, color) { LinkedPage = page; }
    }

    public class BoolElement : Element
    {
        readonly Action<bool> _callback;
        public bool Value { get; set; }

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public override void Press() { Change(!Value); }

        public override bool Set(string text)
        {
            string t = text.Trim().ToLowerInvariant();
            if (t == "true" || t == "on" || t == "1") Change(true);
            else if (t == "false" || t == "off" || t == "0") Change(false);
            else return false;
            return true;
        }

        void Change(bool v)
        {
            Value = v;
            _callback?.Invoke(v);
        }
    }

    public class IntElement : Element
    {
        readonly Action<int> _callback;
        readonly int _min, _max;
        public int Value { get; set; }

        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        {
            Value = value;
            _min = min;
            _max = max;
            _callback = callback;
        }

        public override bool Set(string text)
        {
            int v;
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return false;
            Change(v);
            return true;
        }

        void Change(int v)
        {
            Value = Math.Min(_max, Math.Max(_min, v));
            _callback?.Invoke(Value);
        }
    }

    public class FloatElement : Element
    {
        readonly Action<float> _callback;
        readonly float _min, _max;
        public float Value { get; set; }

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            _min = min;
            _max = max;
            _callback = callback;
        }

        public override bool Set(string text)
        {
            float v;
            if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || float.IsNaN(v)) return false;
            Change(v);
            return true;
        }

        void Change(float v)
        {
            Value = Math.Min(_max, Math.Max(_min, v));
            _callback?.Invoke(Value);
        }
    }
}
