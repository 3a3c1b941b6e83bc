// Stand-in for the game's UI library (Mafi.Unity.UiToolkit.Library): the input components, each
// around the UI Toolkit control of the same kind — TextField, Slider (with a label showing the
// formatted value), Toggle, and Dropdown<T> (a DropdownField listing the formatted options).
// Written from the mod's callers; not the real API.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Library
{
    public class TextField : UiComponent
    {
        public TextField()
            : base(new UnityEngine.UIElements.TextField())
        {
        }

        private UnityEngine.UIElements.TextField Field => (UnityEngine.UIElements.TextField)RootElement;

        public TextField Placeholder(LocStrFormatted text)
        {
            Field.textEdition.placeholder = text.Value;
            return this;
        }

        /// <summary>Adds a small button inside the field that empties it (the change notifies).</summary>
        public TextField AddClearButton()
        {
            var clear = new UnityEngine.UIElements.Button(() => Field.value = "") { name = "clear", text = "×" };
            Field.Add(clear);
            return this;
        }

        /// <summary>Calls <c>onChange</c> with the new text on every change; with <c>invokeNow</c>
        /// also once right away with the current text.</summary>
        public TextField OnValueChanged(Action<string> onChange, bool invokeNow = false)
        {
            Field.RegisterCallback<ChangeEvent<string>>(evt =>
            {
                if (evt.target == Field)
                {
                    onChange(evt.newValue);
                }
            });
            if (invokeNow)
            {
                onChange(Field.value);
            }
            return this;
        }

        public TextField CharLimit(int maxChars)
        {
            Field.maxLength = maxChars;
            return this;
        }
    }

    /// <summary>
    /// A slider over a range. A label inside it shows the value through the formatter, which gets
    /// the value's position in the range as a percent (low = 0%, high = 100%).
    /// </summary>
    public class Slider : UiComponent
    {
        private readonly UnityEngine.UIElements.Label m_valueLabel = new UnityEngine.UIElements.Label { name = "value" };
        private Func<Percent, LocStrFormatted> m_formatter;

        public Slider()
            : base(new UnityEngine.UIElements.Slider())
        {
            Element.Add(m_valueLabel);
            Element.RegisterCallback<ChangeEvent<float>>(evt => UpdateValueLabel());
            UpdateValueLabel();
        }

        private UnityEngine.UIElements.Slider Element => (UnityEngine.UIElements.Slider)RootElement;

        public Slider Range(float min, float max)
        {
            Element.lowValue = min;
            Element.highValue = max;
            UpdateValueLabel();
            return this;
        }

        public Slider Label(LocStrFormatted text)
        {
            Element.label = text.Value;
            return this;
        }

        /// <summary>The game sizes the caption to this share of the width; the stand-in's caption
        /// is the control's label text, which has no width of its own.</summary>
        public Slider LabelWidth(Percent width)
        {
            return this;
        }

        public Slider ValueFormatter(Func<Percent, LocStrFormatted> formatter)
        {
            m_formatter = formatter;
            UpdateValueLabel();
            return this;
        }

        public Slider Value(float value, bool notify = true)
        {
            if (notify)
            {
                Element.value = value;
            }
            else
            {
                Element.SetValueWithoutNotify(value);
            }
            UpdateValueLabel();
            return this;
        }

        /// <summary>Calls <c>onChange(previous, new)</c> on every change.</summary>
        public Slider OnValueChanged(Action<float, float> onChange)
        {
            Element.RegisterCallback<ChangeEvent<float>>(evt =>
            {
                if (evt.target == Element)
                {
                    onChange(evt.previousValue, evt.newValue);
                }
            });
            return this;
        }

        private void UpdateValueLabel()
        {
            float span = Element.highValue - Element.lowValue;
            float ratio = span == 0f ? 0f : (Element.value - Element.lowValue) / span;
            Percent position = Percent.FromPercentVal(Mathf.RoundToInt(ratio * 100f));
            m_valueLabel.text = m_formatter != null
                ? m_formatter(position).Value
                : Element.value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class Toggle : UiComponent
    {
        public Toggle(bool value = false)
            : base(new UnityEngine.UIElements.Toggle())
        {
            Element.SetValueWithoutNotify(value);
        }

        private UnityEngine.UIElements.Toggle Element => (UnityEngine.UIElements.Toggle)RootElement;

        public Toggle SetLabel(LocStrFormatted text)
        {
            Element.label = text.Value;
            return this;
        }

        /// <summary>Sets the value without notifying (a change by the program, not the player).</summary>
        public Toggle Value(bool value)
        {
            Element.SetValueWithoutNotify(value);
            return this;
        }

        public Toggle OnValueChanged(Action<bool> onChange)
        {
            Element.RegisterCallback<ChangeEvent<bool>>(evt =>
            {
                if (evt.target == Element)
                {
                    onChange(evt.newValue);
                }
            });
            return this;
        }
    }

    /// <summary>A choice among options of T; the DropdownField lists them through the formatter.</summary>
    public class Dropdown<T> : UiComponent
    {
        private readonly Func<T, LocStrFormatted> m_formatter;

        public Dropdown(Func<T, LocStrFormatted> formatter)
            : base(new DropdownField())
        {
            m_formatter = formatter;
        }

        private DropdownField Field => (DropdownField)RootElement;

        /// <summary>Replaces the options. The selection stays if it is still offered, else the
        /// first option is selected (without notifying).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOptions(T[] options)
        {
            string selected = Field.value;
            Field.choices = (options ?? Array.Empty<T>()).Select(o => m_formatter(o).Value).ToList();
            if (!Field.choices.Contains(selected))
            {
                Field.SetValueWithoutNotify(Field.choices.Count > 0 ? Field.choices[0] : null);
            }
        }
    }
}
