// Stand-in for the game's UI library (Mafi.Unity.UiToolkit.Library): Button (its root is a UI
// Toolkit Button; Button.Primary / Button.General pick the look) and ButtonText (a button with a
// caption and a click action). Written from the mod's callers; not the real API.
using System;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;

namespace Mafi.Unity.UiToolkit.Library
{
    public enum ButtonStyle
    {
        General,
        Primary,
    }

    /// <summary>A clickable component: a click on its element runs the action set by OnClick.</summary>
    public class Button : UiComponent
    {
        public static readonly ButtonStyle General = ButtonStyle.General;
        public static readonly ButtonStyle Primary = ButtonStyle.Primary;

        private Action m_onClick;

        protected Button(ButtonStyle style, Action onClick)
            : base(new UnityEngine.UIElements.Button())
        {
            Style = style;
            m_onClick = onClick;
            ButtonElement.clicked += () => m_onClick?.Invoke();
        }

        public ButtonStyle Style { get; }

        protected UnityEngine.UIElements.Button ButtonElement => (UnityEngine.UIElements.Button)RootElement;

        /// <summary>Sets the click action; with <c>replace</c> false it runs after the current one.</summary>
        public Button OnClick(Action onClick, bool replace = true)
        {
            m_onClick = replace ? onClick : m_onClick + onClick;
            return this;
        }
    }

    public class ButtonText : Button
    {
        public ButtonText(ButtonStyle style, LocStrFormatted text, Action onClick = null)
            : base(style, onClick)
        {
            ButtonElement.text = text.Value;
        }

        public ButtonText(LocStrFormatted text, Action onClick = null)
            : this(ButtonStyle.General, text, onClick)
        {
        }
    }
}
