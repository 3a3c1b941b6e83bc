// Stand-in for the game's UI library (Mafi.Unity.UiToolkit.Library): Label and Title (their root is
// a UI Toolkit Label) and Icon (an empty square for a proto; nothing is drawn).
// Written from the mod's callers; not the real API.
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;

namespace Mafi.Unity.UiToolkit.Library
{
    public class Label : UiComponent
    {
        private readonly UnityEngine.UIElements.Label m_label;

        public Label(LocStrFormatted text)
            : this(new UnityEngine.UIElements.Label(text.Value))
        {
        }

        private Label(UnityEngine.UIElements.Label label)
            : base(label)
        {
            m_label = label;
        }

        public Label Value(LocStrFormatted text)
        {
            m_label.text = text.Value;
            return this;
        }

        public LocStrFormatted GetText()
        {
            return new LocStrFormatted(m_label.text);
        }
    }

    /// <summary>A heading: a label in a larger font.</summary>
    public class Title : Label
    {
        public Title(LocStrFormatted text)
            : base(text)
        {
            RootElement.style.fontSize = 18f;
        }
    }

    /// <summary>The proto's icon. The stand-in draws nothing: the element is named after the proto
    /// and its tooltip is the proto's name. The game's two display flags change nothing here.</summary>
    public class Icon : UiComponent
    {
        public Icon(IProtoWithIcon proto, bool flagA, bool flagB)
        {
            RootElement.name = proto.Id.Value;
            RootElement.tooltip = proto.Strings.Name.TranslatedString;
        }
    }
}
