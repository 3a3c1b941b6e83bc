// Stand-in for the game's UI library (Mafi.Unity.UiToolkit): UiRoot, the top of the game's UI. It
// owns a UI Toolkit Panel, so components added to it are attached (their elements have a panel and
// their scheduled items run). Written from the mod's callers; not the real API.
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit
{
    public class UiRoot
    {
        private readonly Panel m_panel = new Panel();

        /// <summary>The panel's visual tree; the host walks it to find what is on screen.</summary>
        public VisualElement RootElement => m_panel.visualTree;

        public void AddComponent(UiComponent component)
        {
            RootElement.Add(component.RootElement);
        }

        public void RemoveComponent(UiComponent component)
        {
            if (component.RootElement.parent == RootElement)
            {
                RootElement.Remove(component.RootElement);
            }
        }
    }
}
