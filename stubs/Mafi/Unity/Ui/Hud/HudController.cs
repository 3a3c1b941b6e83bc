// Stand-in for the game's UI library (Mafi.Unity.Ui.Hud): HudController, which holds the HUD's
// toolbar row where mods put their buttons. Written from the mod's callers; not the real API.
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Unity.Ui.Hud
{
    public class HudController
    {
        /// <summary>The toolbar row; null until the HUD is built.</summary>
        public Row Toolbar { get; private set; }

        /// <summary>Host-facing: builds the toolbar and shows it on the root (once).</summary>
        public void BuildHud(UiRoot root)
        {
            if (Toolbar != null)
            {
                return;
            }
            Toolbar = new Row();
            Toolbar.RootElement.name = "toolbar";
            root.AddComponent(Toolbar);
        }
    }
}
