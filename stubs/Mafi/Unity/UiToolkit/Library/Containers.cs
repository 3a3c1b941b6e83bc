// Stand-in for the game's UI library (Mafi.Unity.UiToolkit.Library): TabContainer (a row of UI
// Toolkit Buttons, one per tab, above the tab contents; only the active content is displayed) and
// PanelWithHeader (a header Button that collapses or expands the body).
// Written from the mod's callers; not the real API.
using System.Collections.Generic;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Library
{
    public class TabContainer : Column
    {
        private readonly VisualElement m_header = new VisualElement { name = "tab-header" };
        private readonly List<UiComponent> m_contents = new List<UiComponent>();

        public TabContainer()
        {
            m_header.style.flexDirection = FlexDirection.Row;
            RootElement.Add(m_header);
        }

        /// <summary>The tab in view; null while there are no tabs.</summary>
        public int? ActiveTabIndex { get; private set; }

        /// <summary>
        /// Adds a tab whose header button shows <c>title</c>. The first tab, or one added with
        /// <c>switchTo</c>, comes into view. The game puts the content in a scroll view when
        /// <c>scroll</c> is set; the stand-in does not scroll, so the flag changes nothing.
        /// </summary>
        public void AddTab(LocStrFormatted title, UiComponent content, bool switchTo = false, bool scroll = true)
        {
            int index = m_contents.Count;
            m_header.Add(new UnityEngine.UIElements.Button(() => SwitchTo(index)) { text = title.Value });
            m_contents.Add(content);
            Add(content);
            if (switchTo || !ActiveTabIndex.HasValue)
            {
                SwitchTo(index);
            }
            else
            {
                content.RootElement.style.display = DisplayStyle.None;
            }
        }

        private void SwitchTo(int index)
        {
            ActiveTabIndex = index;
            for (int i = 0; i < m_contents.Count; i++)
            {
                m_contents[i].RootElement.style.display = i == index ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }

    /// <summary>A header button above a body; clicking the header collapses or expands the body.</summary>
    public class PanelWithHeader : Column
    {
        private readonly UnityEngine.UIElements.Button m_header;
        private readonly Column m_body = new Column();
        private bool m_collapsed;

        public PanelWithHeader(params UiComponent[] components)
        {
            m_header = new UnityEngine.UIElements.Button(() => Collapsed(!m_collapsed)) { name = "panel-header" };
            RootElement.Add(m_header);
            Add(m_body);
            m_body.Add(components);
        }

        public PanelWithHeader Title(LocStrFormatted title)
        {
            m_header.text = title.Value;
            return this;
        }

        public PanelWithHeader Collapsed(bool collapsed)
        {
            m_collapsed = collapsed;
            m_body.RootElement.style.display = collapsed ? DisplayStyle.None : DisplayStyle.Flex;
            return this;
        }
    }
}
