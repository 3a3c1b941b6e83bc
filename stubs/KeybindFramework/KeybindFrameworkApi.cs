// Stand-in for the KeybindFramework mod's public API, written from Storage++'s calls. It keeps
// the binds that mods register and the combos the player rebinds. The example host loads this
// assembly when run with --with KeybindFramework.
using System;
using System.Collections.Generic;

namespace KeybindFramework
{
    public static class KeybindFrameworkApi
    {
        private const string Sep = "~|~";

        // "modId/bindId" to { primary, secondary }.
        private static readonly Dictionary<string, string[]> s_combos = new Dictionary<string, string[]>();

        /// <summary>
        /// Each bind is "id~|~name~|~kind~|~primary~|~secondary~|~...~|~description".
        /// </summary>
        public static void RegisterRaw(string modId, string displayName, string[] binds)
        {
            foreach (string bind in binds ?? new string[0])
            {
                string[] parts = bind.Split(new[] { Sep }, StringSplitOptions.None);
                if (parts.Length < 5) continue;
                s_combos[modId + "/" + parts[0]] = new[] { parts[3], parts[4] };
            }
        }

        public static string GetCombo(string modId, string bindId) => Get(modId, bindId, 0);

        public static string GetComboSecondary(string modId, string bindId) => Get(modId, bindId, 1);

        /// <summary>The player's rebinding, as the framework's settings screen does it.</summary>
        public static void Rebind(string modId, string bindId, string combo)
        {
            if (s_combos.TryGetValue(modId + "/" + bindId, out string[] combos)) combos[0] = combo;
        }

        public static bool IsRegistered(string modId, string bindId) => s_combos.ContainsKey(modId + "/" + bindId);

        private static string Get(string modId, string bindId, int index)
        {
            return s_combos.TryGetValue(modId + "/" + bindId, out string[] combos) ? combos[index] : null;
        }
    }
}
