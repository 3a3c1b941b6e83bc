using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Localization;

namespace StoragePP
{
    /// <summary>
    /// Reflection wrapper around TabContainer.AddTab. The method is resolved at
    /// runtime and any parameters beyond title and content are filled with their
    /// defaults, so the same DLL works against game builds whose AddTab signatures
    /// differ in their trailing optional parameters.
    /// </summary>
    public static class TabCompat
    {
        private static MethodInfo s_addTab;
        private static int s_switchToIndex = -1;
        private static int s_scrollIndex = -1;

        private static void Init()
        {
            // Resolution runs once. After a match is cached, later calls skip the scan of
            // TabContainer's methods.
            if (s_addTab != null) return;
            foreach (var m in typeof(TabContainer).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "AddTab") continue;
                var pars = m.GetParameters();
                if (pars.Length < 2) continue;
                // Match against (LocStrFormatted, UiComponent, ...); variants may
                // differ in trailing optional bools (switchTo, scroll).
                if (pars[0].ParameterType != typeof(LocStrFormatted) ||
                    pars[1].ParameterType != typeof(UiComponent))
                    continue;
                s_addTab = m;
                for (int i = 0; i < pars.Length; i++)
                {
                    // Trailing bools are found by parameter name, not position. A build that
                    // reorders or lacks switchTo/scroll still gets the caller's values where those
                    // parameters exist.
                    if (pars[i].Name == "switchTo") s_switchToIndex = i;
                    else if (pars[i].Name == "scroll")  s_scrollIndex = i;
                }
                break;
            }
        }

        public static void AddTab(TabContainer container, LocStrFormatted title, UiComponent content,
                                  bool switchTo = false, bool scroll = true)
        {
            Init();
            var pars = s_addTab.GetParameters();
            var args = new object[pars.Length];
            for (int i = 0; i < pars.Length; i++)
            {
                // Every slot is pre-filled so Invoke gets exactly pars.Length arguments. A
                // declared default wins, otherwise value types get their zero value (false for
                // bool) and references get null.
                if (pars[i].HasDefaultValue) args[i] = pars[i].DefaultValue;
                else if (pars[i].ParameterType.IsValueType) args[i] = Activator.CreateInstance(pars[i].ParameterType);
                else args[i] = null;
            }
            // Init guaranteed slots 0 and 1 are LocStrFormatted and UiComponent.
            args[0] = title;
            args[1] = content;
            if (s_switchToIndex >= 0) args[s_switchToIndex] = switchTo;
            if (s_scrollIndex >= 0)  args[s_scrollIndex]  = scroll;
            s_addTab.Invoke(container, args);
        }
    }
}
