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

    // An int or a float: a number from the text, kept between the bounds the element was created with.
    public abstract class NumberElement<T> : Element where T : IComparable<T>
    {
        readonly Action<T> _callback;
        readonly T _min, _max;
        public T Value { get; set; }

        protected NumberElement(string name, Color color, T value, T min, T max, Action<T> callback) : base(name, color)
        {
            Value = value;
            _min = min;
            _max = max;
            _callback = callback;
        }

        // The number the text holds; false when it holds none.
        protected abstract bool Parse(string text, out T v);

        public override bool Set(string text)
        {
            T v;
            if (!Parse(text.Trim(), out v)) return false;
            if (v.CompareTo(_min) < 0) v = _min;
            Value = v.CompareTo(_max) > 0 ? _max : v;
            _callback?.Invoke(Value);
            return true;
        }
    }

    public class IntElement : NumberElement<int>
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            : base(name, color, value, min, max, callback) { }

        protected override bool Parse(string text, out int v) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
    }

    public class FloatElement : NumberElement<float>
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color, value, min, max, callback) { }

        protected override bool Parse(string text, out float v) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v);
    }
}
