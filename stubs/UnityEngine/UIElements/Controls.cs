// Stand-in for the game's engine (UnityEngine.UIElements): the controls the host drives — Label,
// Button, TextField, Toggle, Slider, DropdownField. Values notify through ChangeEvent<T>; a
// disabled control ignores clicks and typing. Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }

        public Label(string text)
        {
            this.text = text;
        }
    }

    /// <summary>Runs clicked on a ClickEvent sent to it while enabled.</summary>
    public class Button : TextElement
    {
        public event Action clicked;

        public Button() { }

        public Button(Action clickEvent)
        {
            clicked += clickEvent;
        }

        internal override void ExecuteDefaultAction(EventBase e)
        {
            if (e is ClickEvent && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public abstract class BaseField<TValueType> : VisualElement
    {
        private TValueType _value;

        protected BaseField(string label)
        {
            this.label = label;
        }

        public string label { get; set; }

        /// <summary>Setting a different value sends a ChangeEvent to the field (it bubbles).</summary>
        public virtual TValueType value
        {
            get => _value;
            set
            {
                TValueType previous = _value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, _value)) return;
                SendEvent(new ChangeEvent<TValueType> { previousValue = previous, newValue = _value });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = Coerce(newValue);

        // Keeps a value within the field's limits (length, range).
        private protected virtual TValueType Coerce(TValueType v) => v;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        int maxLength { get; set; }
    }

    /// <summary>
    /// Text input. The player types by KeyDownEvents sent to it: a printable character is
    /// appended, Backspace removes the last one (each change notifies).
    /// </summary>
    public class TextField : BaseField<string>, ITextEdition
    {
        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            SetValueWithoutNotify("");
        }

        /// <summary>Most characters the field holds; -1 for no limit.</summary>
        public int maxLength { get; set; } = -1;
        public ITextEdition textEdition => this;

        private string _placeholder;
        /// <summary>Hint shown while the field is empty.</summary>
        string ITextEdition.placeholder { get => _placeholder; set => _placeholder = value; }

        private protected override string Coerce(string v)
        {
            v ??= "";
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }

        internal override void ExecuteDefaultAction(EventBase e)
        {
            if (e is not KeyDownEvent key || !enabledInHierarchy) return;
            if (key.keyCode == KeyCode.Backspace || key.character == '\b')
            {
                if (value.Length > 0) value = value.Substring(0, value.Length - 1);
            }
            else if (key.character != '\0' && !char.IsControl(key.character))
            {
                if (maxLength < 0 || value.Length < maxLength) value = value + key.character;
            }
        }
    }

    /// <summary>A checkbox: a ClickEvent sent to it while enabled flips the value.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }

        internal override void ExecuteDefaultAction(EventBase e)
        {
            if (e is ClickEvent && enabledInHierarchy) value = !value;
        }
    }

    /// <summary>The value is kept within lowValue..highValue.</summary>
    public class Slider : BaseField<float>
    {
        private float _low;
        private float _high = 10f;

        public Slider() : this(null) { }
        public Slider(float start, float end) : this(null, start, end) { }

        public Slider(string label, float start = 0f, float end = 10f) : base(label)
        {
            _low = start;
            _high = end;
            SetValueWithoutNotify(start);
        }

        public float lowValue
        {
            get => _low;
            set { _low = value; SetValueWithoutNotify(this.value); }
        }

        public float highValue
        {
            get => _high;
            set { _high = value; SetValueWithoutNotify(this.value); }
        }

        private protected override float Coerce(float v) =>
            _low <= _high ? Mathf.Clamp(v, _low, _high) : Mathf.Clamp(v, _high, _low);
    }

    /// <summary>A choice among strings; index is the value's position in choices (-1 if none).</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField() : this((string)null) { }
        public DropdownField(string label) : base(label) { }

        public DropdownField(List<string> choices, int defaultIndex) : base(null)
        {
            this.choices = choices ?? new List<string>();
            index = defaultIndex;
        }

        public List<string> choices { get; set; } = new List<string>();

        public int index
        {
            get => choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }
}
