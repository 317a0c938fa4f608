// Stand-in for Unity's UnityEngine.UIElements.VisualElement: the element tree (children kept
// in order, a parent, a content container that Add/Clear/Children work on, as ScrollView's
// is its content), name, inline style, class list, enabled state (an element is enabled in
// the hierarchy only if it and all its parents are), user data, tooltip and event callbacks.
// UQueryExtensions.Q finds elements by type, name and class. No layout, no drawing.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement : Focusable
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<string> _classes = new List<string>();
        readonly InlineStyle _style = new InlineStyle();
        VisualElement _parent;
        bool _enabledSelf = true;

        public VisualElement()
        {
            name = "";
        }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; } = "";

        /// <summary>The element's inline style, as set by code.</summary>
        public IStyle style => _style;

        // ------------------------------------------------------------ enabled

        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

        public void SetEnabled(bool value) { _enabledSelf = value; }

        internal override bool AcceptsPointer => enabledInHierarchy;

        // ------------------------------------------------------------ tree

        /// <summary>The element children are physically under (its hierarchy parent).</summary>
        public VisualElement parent => _parent;

        internal override CallbackEventHandler ParentHandler => _parent;

        /// <summary>Where Add, Insert, Clear, childCount, IndexOf and Children act: this element unless it has a content area.</summary>
        public virtual VisualElement contentContainer => this;

        public Hierarchy hierarchy => new Hierarchy(this);

        /// <summary>The physical children, whatever the content container is.</summary>
        public struct Hierarchy
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }

            public int childCount => _owner._children.Count;
            public VisualElement this[int key] => _owner._children[key];
            public void Add(VisualElement child) => Insert(_owner._children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) { throw new ArgumentNullException(nameof(child)); }
                for (VisualElement a = _owner; a != null; a = a._parent)
                {
                    if (ReferenceEquals(a, child)) { throw new InvalidOperationException("Cannot add an element to itself or to one of its children."); }
                }
                if (index < 0 || index > _owner._children.Count) { throw new ArgumentOutOfRangeException(nameof(index)); }
                // Moving an element takes it out of its old place first, as UI Toolkit does.
                if (child._parent != null)
                {
                    if (ReferenceEquals(child._parent, _owner) && _owner._children.IndexOf(child) < index) { index--; }
                    child._parent._children.Remove(child);
                }
                child._parent = _owner;
                _owner._children.Insert(index, child);
            }

            public void Remove(VisualElement child)
            {
                if (child == null) { throw new ArgumentNullException(nameof(child)); }
                if (!ReferenceEquals(child._parent, _owner)) { throw new ArgumentException("This VisualElement is not my child"); }
                _owner._children.Remove(child);
                child._parent = null;
            }

            public void Clear()
            {
                foreach (VisualElement c in _owner._children) { c._parent = null; }
                _owner._children.Clear();
            }
        }

        public void Add(VisualElement child) => contentContainer.hierarchy.Add(child);
        public void Insert(int index, VisualElement element) => contentContainer.hierarchy.Insert(index, element);
        public void Clear() => contentContainer.hierarchy.Clear();
        public int childCount => contentContainer._children.Count;
        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer._children.ToArray();

        public void RemoveFromHierarchy()
        {
            if (_parent != null) { _parent.hierarchy.Remove(this); }
        }

        // ------------------------------------------------------------ classes

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) { _classes.Add(className); }
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public override string ToString() => GetType().Name + " " + name;
    }

    public static class UQueryExtensions
    {
        /// <summary>The first element of type T, the root included, depth first, with that name (null: any) and all those classes.</summary>
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            if (e == null) { throw new ArgumentNullException(nameof(e)); }
            if (e is T t && Matches(e, name, classes)) { return t; }
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                T found = e.hierarchy[i].Q<T>(name, classes);
                if (found != null) { return found; }
            }
            return null;
        }

        static bool Matches(VisualElement e, string name, string[] classes)
        {
            if (name != null && e.name != name) { return false; }
            if (classes != null)
            {
                foreach (string c in classes)
                {
                    if (!e.ClassListContains(c)) { return false; }
                }
            }
            return true;
        }
    }
}
