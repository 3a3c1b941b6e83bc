using System;
using System.Collections;
using System.Collections.Generic;
using Mafi;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace CyleRio.Overlord
{
    // The shared "Overlord" window that each mod of the family registers a tab in.
    //
    // Every mod carries this file as source, so what all copies must agree on (the keybind
    // claim, the registered tabs, the one HUD button and the open window) lives in AppDomain
    // data rather than in static fields.
    public static class OverlordHub
    {
        private const string KeybindOwnerKey = "CyleRio_Overlord_KeybindOwner";
        private const string TabsKey = "CyleRio_Overlord_Tabs";
        private const string ProfilesKey = "CyleRio_Overlord_Profiles";
        private const string ButtonKey = "CyleRio_Overlord_Button";
        private const string WindowKey = "CyleRio_Overlord_Window";

        // Shown on the UI root; Esc closes it through the root escape manager.
        private static UiRoot s_root;
        private static IRootEscapeManager s_escape;

        // A registered tab: its sort order, content factory, size and show callback.
        internal sealed class TabInfo
        {
            public int Order;
            public Func<UiComponent> Content;
            public int Width;
            public int Height;
            public Action OnShow;
        }

        internal static Dictionary<string, TabInfo> Tabs => Shared<Dictionary<string, TabInfo>>(TabsKey);
        internal static Dictionary<string, Action[]> Profiles => Shared<Dictionary<string, Action[]>>(ProfilesKey);

        private static T Shared<T>(string key) where T : class, new()
        {
            if (AppDomain.CurrentDomain.GetData(key) is not T value)
            {
                value = new T();
                AppDomain.CurrentDomain.SetData(key, value);
            }
            return value;
        }

        private static OverlordWindow Window => AppDomain.CurrentDomain.GetData(WindowKey) as OverlordWindow;

        public static void RegisterTab(string modId, int order, Func<UiComponent> content, HudController hud,
                                       int width, int height, Action onShow)
        {
            if (modId == null || content == null) return;
            // A later registration for the same mod replaces the earlier one (a new save builds a
            // new window).
            Tabs[modId] = new TabInfo { Order = order, Content = content, Width = width, Height = height, OnShow = onShow };
            Window?.ForgetContent(modId);
        }

        public static void RegisterProfileProvider(string modId, Action save, Action load)
        {
            if (modId == null) return;
            Profiles[modId] = new[] { save, load };
        }

        // The first mod in the process to claim the bind owns it; the claim stays for good.
        public static bool ClaimKeybindOwner(string modId)
        {
            if (AppDomain.CurrentDomain.GetData(KeybindOwnerKey) is not string owner)
            {
                owner = modId;
                AppDomain.CurrentDomain.SetData(KeybindOwnerKey, owner);
            }
            return owner == modId;
        }

        public static string Tr(string text) => StoragePP.ModTranslation.Get(text);

        // Waits until the HUD is up, then adds the one Overlord button (however many mods ask).
        public static IEnumerator EnsureButtonDeferred(HudController hud, UiRoot root, IRootEscapeManager escape)
        {
            s_root = root;
            s_escape = escape;
            while (hud == null || hud.Toolbar == null)
                yield return null;
            // One button per HUD, whichever copy of this code added it.
            if (AppDomain.CurrentDomain.GetData(ButtonKey) is UiComponent existing
                && existing.RootElement.parent == hud.Toolbar.RootElement)
                yield break;
            var button = new ButtonText(Button.General, Tr("Overlord").AsLoc(), () => Toggle(null, hud));
            button.Tooltip(Tr("Open or close the Bradelin++ Overlord window.").AsLoc());
            hud.Toolbar.Add(button);
            AppDomain.CurrentDomain.SetData(ButtonKey, button);
        }

        // With null: opens on the tab last shown, or closes. With a mod id: shows that tab, or
        // closes when it is already in view.
        public static void Toggle(string modId, HudController hud)
        {
            OverlordWindow window = Window;
            bool open = window != null && window.IsOpen;
            if (open && (modId == null || window.ActiveModId == modId))
            {
                Close();
                return;
            }
            if (s_root == null) return;
            if (window == null)
            {
                window = new OverlordWindow();
                AppDomain.CurrentDomain.SetData(WindowKey, window);
            }
            if (!window.ShowTab(modId ?? window.ActiveModId)) return;
            if (open) return;
            window.IsOpen = true;
            s_root.AddComponent(window);
            s_escape?.AddEscHandler(window, Close);
        }

        public static bool IsShowing(string modId, HudController hud)
        {
            OverlordWindow window = Window;
            return window != null && window.IsOpen && window.ActiveModId == modId;
        }

        private static void Close()
        {
            OverlordWindow window = Window;
            if (window == null || !window.IsOpen) return;
            window.IsOpen = false;
            s_root?.RemoveComponent(window);
            s_escape?.ClearEscHandler(window);
        }
    }
}
