// Stand-in for the KeybindFramework mod's public API, written from Storage++'s calls. It keeps
// the binds that mods register, and saves them, as its settings screen does, in
// KeybindFramework/keybinds.txt under the user's config folder: one "modId/bindId=primary|secondary"
// a line. A player rebinds by editing the primary combo there; it is read at the next start. The
// example host loads this assembly when run with --with KeybindFramework.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KeybindFramework
{
    public static class KeybindFrameworkApi
    {
        private const string Sep = "~|~";

        // "modId/bindId" to { primary, secondary }.
        private static readonly Dictionary<string, string[]> s_combos = new Dictionary<string, string[]>();

        private static string BindsFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "KeybindFramework", "keybinds.txt");

        /// <summary>
        /// Each bind is "id~|~name~|~kind~|~primary~|~secondary~|~...~|~description"; a combo the
        /// player saved wins over the mod's default.
        /// </summary>
        public static void RegisterRaw(string modId, string displayName, string[] binds)
        {
            var saved = new Dictionary<string, string[]>();
            if (File.Exists(BindsFile))
            {
                foreach (string line in File.ReadAllLines(BindsFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) saved[line.Substring(0, eq)] = line.Substring(eq + 1).Split('|');
                }
            }
            foreach (string bind in binds ?? new string[0])
            {
                string[] parts = bind.Split(new[] { Sep }, StringSplitOptions.None);
                if (parts.Length < 5) continue;
                string key = modId + "/" + parts[0];
                s_combos[key] = saved.TryGetValue(key, out string[] combos) && combos.Length == 2 ? combos : new[] { parts[3], parts[4] };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(BindsFile));
            File.WriteAllLines(BindsFile, s_combos.Select(kv => kv.Key + "=" + kv.Value[0] + "|" + kv.Value[1]));
        }

        public static string GetCombo(string modId, string bindId) => Get(modId, bindId, 0);

        public static string GetComboSecondary(string modId, string bindId) => Get(modId, bindId, 1);

        private static string Get(string modId, string bindId, int index)
        {
            return s_combos.TryGetValue(modId + "/" + bindId, out string[] combos) ? combos[index] : null;
        }
    }
}
