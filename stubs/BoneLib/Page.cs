// Stand-in for BoneLib's BoneMenu pages: a tree of pages, each holding its elements in order; a
// sub-page is reached through a PageLinkElement on its parent page.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public static Page Root { get; } = new Page();

        readonly List<Element> _elements = new List<Element>();

        Page() { }

        // For the host: this page's elements, in the order they were created.
        public IReadOnlyList<Element> Elements { get { return _elements; } }

        // maxElements is how many a screen shows at once in the game (0: no limit); it changes
        // nothing here. createLink puts a link to the new page on this one.
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page();
            if (createLink) _elements.Add(new PageLinkElement(name, color, page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, color, startValue, callback));
        }

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
        {
            return Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        }

        public void RemoveAll() { _elements.Clear(); }

        T Add<T>(T element) where T : Element
        {
            _elements.Add(element);
            return element;
        }
    }
}
