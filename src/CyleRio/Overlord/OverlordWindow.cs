using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;
using Button = Mafi.Unity.UiToolkit.Library.Button;

namespace CyleRio.Overlord
{
    // The Overlord window: one tab button per registered mod, the content of the tab in view,
    // and the Save / Load profile buttons of that mod.
    public class OverlordWindow : Window
    {
        private readonly Row _tabButtons = new Row(new Px(4));
        private readonly Column _content = new Column(new Px(6));
        // Each mod's content is built once, when its tab is first shown.
        private readonly Dictionary<string, UiComponent> _built = new Dictionary<string, UiComponent>();

        public string ActiveModId { get; private set; }
        public int BaseWidth { get; private set; } = 1030;
        public int BaseHeight { get; private set; } = 1000;
        internal bool IsOpen;

        public OverlordWindow() : base(OverlordHub.Tr("Overlord").AsLoc())
        {
            Body.Add(_tabButtons);
            Body.Add(_content);
            var profileRow = new Row(new Px(6));
            profileRow.Add(new ButtonText(Button.General, OverlordHub.Tr("Save profile").AsLoc(), () => RunProfile(0)));
            profileRow.Add(new ButtonText(Button.General, OverlordHub.Tr("Load profile").AsLoc(), () => RunProfile(1)));
            Body.Add(profileRow);
            StoragePP.WindowHelper.MakeDraggable(this);
            OverlordResize.AttachGrip(this, this);
        }

        // Pixels per UI unit of the element's panel; 1 when it is not shown.
        public static float UiScaleOf(VisualElement element)
        {
            IPanel panel = element?.panel;
            return panel != null && panel.scaledPixelsPerPoint > 0f ? panel.scaledPixelsPerPoint : 1f;
        }

        public void ApplySize()
        {
            RootElement.style.width = BaseWidth + OverlordResize.ExtraWidth;
            RootElement.style.height = BaseHeight + OverlordResize.ExtraHeight;
        }

        internal void ForgetContent(string modId) => _built.Remove(modId);

        // Shows a mod's tab, or the first one by order when the id is unknown. False when no tab
        // is registered.
        internal bool ShowTab(string modId)
        {
            var tabs = OverlordHub.Tabs.OrderBy(kv => kv.Value.Order).ToList();
            if (tabs.Count == 0) return false;
            if (modId == null || !OverlordHub.Tabs.ContainsKey(modId)) modId = tabs[0].Key;
            OverlordHub.TabInfo tab = OverlordHub.Tabs[modId];

            _tabButtons.Clear();
            foreach (var kv in tabs)
            {
                string id = kv.Key;
                _tabButtons.Add(new ButtonText(id == modId ? Button.Primary : Button.General, id.AsLoc(),
                    () => ShowTab(id)));
            }

            if (!_built.TryGetValue(modId, out UiComponent content))
            {
                content = tab.Content();
                _built[modId] = content;
            }
            _content.Clear();
            if (content != null) _content.Add(content);

            ActiveModId = modId;
            BaseWidth = tab.Width;
            BaseHeight = tab.Height;
            ApplySize();
            OverlordResize.UpdateGripVisibility(ActiveModId);
            try { tab.OnShow?.Invoke(); }
            catch (Exception) { }
            return true;
        }

        private void RunProfile(int which)
        {
            if (ActiveModId == null || !OverlordHub.Profiles.TryGetValue(ActiveModId, out Action[] actions)) return;
            try { actions[which]?.Invoke(); }
            catch (Exception) { }
        }
    }
}
