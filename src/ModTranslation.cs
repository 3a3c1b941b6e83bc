using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace StoragePP
{
    /// <summary>
    /// The mod's strings. English is the source text and the key: a translation file for the
    /// game's language, Translations/&lt;language&gt;.txt in the mod folder with one
    /// "English text&lt;TAB&gt;translation" per line, replaces it; without one the text stays.
    /// </summary>
    public static class ModTranslation
    {
        private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

        public static void Initialize(string modRootDirectory)
        {
            s_strings.Clear();
            try
            {
                string path = Path.Combine(modRootDirectory ?? "", "Translations",
                    CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".txt");
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) s_strings[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            }
            catch (Exception) { }
        }

        public static string Get(string text)
        {
            if (text == null) return "";
            return s_strings.TryGetValue(text, out string translated) ? translated : text;
        }

        /// <summary>
        /// Arguments format as their text, so a LocStr proto name shows its name and a null one
        /// shows nothing.
        /// </summary>
        public static string GetFmt(string format, params object[] args)
        {
            try { return string.Format(CultureInfo.InvariantCulture, Get(format), args ?? new object[0]); }
            catch (FormatException) { return Get(format); }
        }
    }
}
