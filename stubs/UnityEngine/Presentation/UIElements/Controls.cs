// Stand-in for Unity's UI Toolkit controls (UnityEngine.UIElements): TextElement, Label, Button,
// BaseField<T> with TextField, Toggle and Slider, and ScrollView. They hold the state
// a user would change (text, value, range) and raise the same callbacks: setting a field's value
// to something new sends ChangeEvent<T>. Button.Click() is stand-in only: it does what a pointer
// click does (nothing on a disabled button, else the clicked callbacks, then a ClickEvent).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        string _text = "";

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }

        public Label(string text)
        {
            AddToClassList("unity-label");
            this.text = text;
        }
    }

    /// <summary>The click handler of a button.</summary>
    public class Clickable
    {
        public Clickable(Action handler)
        {
            if (handler != null) { clicked += handler; }
        }

        public event Action clicked;

        internal void Raise() => clicked?.Invoke();
    }

    public class Button : TextElement
    {
        Clickable _clickable;

        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            _clickable = new Clickable(clickEvent);
        }

        /// <summary>Stand-in only: a pointer click on the button.</summary>
        public void Click()
        {
            if (!enabledInHierarchy) { return; }
            _clickable.Raise();
            using (ClickEvent e = ClickEvent.GetPooled()) { SendEvent(e); }
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        readonly Label _labelElement;
        TValueType _value;

        protected BaseField(string label)
        {
            _labelElement = new Label(label ?? "");
            _labelElement.AddToClassList("unity-base-field__label");
            AddToClassList("unity-base-field");
            hierarchy.Add(_labelElement);
        }

        public string label
        {
            get => _labelElement.text;
            set => _labelElement.text = value;
        }

        /// <summary>A new value sends a ChangeEvent with the old and new values; the same value sends nothing.</summary>
        public virtual TValueType value
        {
            get => _value;
            set
            {
                TValueType v = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(_value, v)) { return; }
                TValueType previous = _value;
                SetValueWithoutNotify(v);
                using (ChangeEvent<TValueType> e = ChangeEvent<TValueType>.GetPooled(previous, _value)) { SendEvent(e); }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) { _value = Coerce(newValue); }

        /// <summary>Brings a value into what the field accepts (range, length).</summary>
        internal virtual TValueType Coerce(TValueType v) => v;
    }

    public class TextField : BaseField<string>
    {
        int _maxLength = -1;

        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label)
        {
            AddToClassList("unity-text-field");
            _maxLength = maxLength;
            SetValueWithoutNotify("");
        }

        /// <summary>The most characters the field holds; -1 for no limit. A shorter limit cuts the text.</summary>
        public int maxLength
        {
            get => _maxLength;
            set
            {
                _maxLength = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public bool isDelayed { get; set; }

        internal override string Coerce(string v)
        {
            v = v ?? "";
            return _maxLength >= 0 && v.Length > _maxLength ? v.Substring(0, _maxLength) : v;
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }

        public Toggle(string label) : base(label)
        {
            AddToClassList("unity-toggle");
        }
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType _low;
        TValueType _high;

        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label)
        {
            AddToClassList("unity-base-slider");
            _low = start;
            _high = end;
            SetValueWithoutNotify(start);
        }

        /// <summary>Changing the range keeps the value inside it.</summary>
        public TValueType lowValue
        {
            get => _low;
            set
            {
                _low = value;
                SetValueWithoutNotify(this.value);
            }
        }

        public TValueType highValue
        {
            get => _high;
            set
            {
                _high = value;
                SetValueWithoutNotify(this.value);
            }
        }

        internal override TValueType Coerce(TValueType v)
        {
            TValueType min = _low.CompareTo(_high) <= 0 ? _low : _high;
            TValueType max = _low.CompareTo(_high) <= 0 ? _high : _low;
            if (v.CompareTo(min) < 0) { return min; }
            if (v.CompareTo(max) > 0) { return max; }
            return v;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize)
        {
            AddToClassList("unity-slider");
        }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement _viewport;
        readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            _viewport = new VisualElement { name = "unity-content-viewport" };
            _content = new VisualElement { name = "unity-content-container" };
            _viewport.hierarchy.Add(_content);
            hierarchy.Add(_viewport);
        }

        public override VisualElement contentContainer => _content;
    }
}
