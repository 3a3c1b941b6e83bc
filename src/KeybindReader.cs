/*
 * Registers this mod's keybinds with an optional keybind framework found by reflection, and
 * answers each frame whether a bound combo was pressed. Refresh runs once, lazily from
 * IsOverlordOwner or IsComboDown, and caches the framework's GetCombo and GetComboSecondary
 * methods; if the framework is absent they stay null and callers' defaults are used. IsComboDown
 * resolves the primary combo, then the secondary, and parses each into a modifier set plus one
 * main key. A match needs the main key pressed this frame and the held modifiers to equal the
 * combo's, with the AltGr chord of some layouts treated specially.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StoragePP
{
    internal static class KeybindReader
    {
        private const string MOD_ID = "storage-plus-plus";
        private const string DISPLAY = "Storage++";
        private const string SEP = "~|~";

        private static readonly string[][] Descriptors = new string[0][];

        private static MethodInfo s_getCombo;
        private static MethodInfo s_getComboSecondary;
        private static bool s_initialized;
        private static bool s_isOverlordOwner;

        public static bool IsOverlordOwner { get { if (!s_initialized) Refresh(); return s_isOverlordOwner; } }

        public static void Refresh()
        {
            if (s_initialized) return;
            // Marked initialized before any lookup, so a missing framework or a thrown exception
            // is not retried on later calls.
            s_initialized = true;
            s_isOverlordOwner = CyleRio.Overlord.OverlordHub.ClaimKeybindOwner(MOD_ID);
            try
            {
                Type apiType = null;
                // The first loaded assembly defining the API type wins; with none, nothing is
                // registered and ComboFor keeps returning defaults.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    apiType = asm.GetType("KeybindFramework.KeybindFrameworkApi");
                    if (apiType != null) break;
                }
                if (apiType == null) return;

                s_getCombo = apiType.GetMethod("GetCombo", new[] { typeof(string), typeof(string) });
                s_getComboSecondary = apiType.GetMethod("GetComboSecondary", new[] { typeof(string), typeof(string) });
                MethodInfo register = apiType.GetMethod("RegisterRaw",
                    new[] { typeof(string), typeof(string), typeof(string[]) });
                if (register == null) return;

                var flat = new List<string>();
                foreach (var d in Descriptors)
                {
                    // Each entry is one SEP-joined string of eight fields at fixed positions, so
                    // keep the count and order when editing.
                    flat.Add(string.Join(SEP, new[]
                    {
                        d[0],
                        ModTranslation.Get(d[1]),
                        d[2], d[3], d[4],
                        "", "",
                        ModTranslation.Get(d[5])
                    }));
                }
                // The Overlord toggle bind is added only when this mod claimed Overlord keybind
                // ownership.
                if (s_isOverlordOwner)
                {
                    flat.Add(string.Join(SEP, new[]
                    {
                        "Overlord_ToggleWindow",
                        ModTranslation.Get("Toggle the Overlord window"), "Discrete", "LeftAlt + W", "", "",
                        "",
                        ModTranslation.Get("Open or close the Bradelin++ Overlord window.")
                    }));
                }

                // With nothing to register the framework is not called, but the combo getters
                // cached above still work.
                if (flat.Count == 0)
                    return;
                register.Invoke(null,
                    new object[] { MOD_ID, DISPLAY, flat.ToArray() });
            }
            catch
            {
                // Framework absent or its API changed.
            }
        }

        private static string ComboFor(string id, string def)
        {
            try
            {
                if (s_getCombo != null)
                {
                    // A null, non-string or empty answer falls back to def.
                    string combo = s_getCombo.Invoke(null, new object[] { MOD_ID, id }) as string;
                    if (!string.IsNullOrEmpty(combo))
                        return combo;
                }
            }
            catch
            {
            }
            return def;
        }

        // Modifier keys: RightShift through AltGr.
        private static bool IsMod(KeyCode k)
        {
            // Relies on Unity's KeyCode ordering, where modifier keys form one contiguous block;
            // the range also takes in keys such as Command and Windows.
            return k >= KeyCode.RightShift && k <= KeyCode.AltGr;
        }

        private static bool AltGrDown()
        {
            try { return Input.GetKey(KeyCode.AltGr); }
            catch { return false; }
        }

        // European Windows layouts synthesize the AltGr chord Ctrl+RightAlt.
        // A held Ctrl excuses a non-Ctrl requirement only under that synthesis;
        // a physical RightAlt is never a Ctrl requirement, and a required Ctrl
        // still needs a real LeftControl.
        private static bool RightAltDown()
        {
            if (Input.GetKey(KeyCode.RightAlt)) return true;
            // AltGr reported without LeftAlt counts as RightAlt; with LeftAlt held it does not.
            return AltGrDown() && !Input.GetKey(KeyCode.LeftAlt);
        }

        private static bool LeftCtrlMatches(bool required)
        {
            bool heldCtrl = Input.GetKey(KeyCode.LeftControl);
            // Example: pressing AltGr for "RightAlt + E" on a synthesizing layout also reports
            // LeftControl; lc is false, but held Ctrl plus RightAltDown passes, so the bind still
            // fires.
            if (heldCtrl && RightAltDown()) return true;
            return required == heldCtrl;
        }

        // AltGr and RightAlt both count as held whenever RightAltDown does.
        private static bool HeldKey(KeyCode k)
        {
            if (k == KeyCode.AltGr || k == KeyCode.RightAlt) return RightAltDown();
            return Input.GetKey(k);
        }

        // Discrete bind: the combo's modifier set must be EXACTLY the held set -
        // none missing, none extra. Ctrl+Alt+E therefore can't run a plain E bind.
        private static bool ModifiersExact(List<KeyCode> mods)
        {
            bool lc = false, rc = false, ls = false, rs = false, la = false, ra = false;
            for (int i = 0; i < mods.Count; i++)
            {
                switch (mods[i])
                {
                    // AltGr and RightAlt share one flag because RightAltDown reports either.
                    case KeyCode.AltGr: ra = true; break;
                    case KeyCode.LeftControl: lc = true; break;
                    case KeyCode.RightControl: rc = true; break;
                    case KeyCode.LeftShift: ls = true; break;
                    case KeyCode.RightShift: rs = true; break;
                    case KeyCode.LeftAlt: la = true; break;
                    case KeyCode.RightAlt: ra = true; break;
                    default:
                        // Other keys in the IsMod range only need to be held; they are not checked
                        // for being extra.
                        if (!HeldKey(mods[i])) return false;
                        break;
                }
            }
            return LeftCtrlMatches(lc)
                && rc == Input.GetKey(KeyCode.RightControl)
                && ls == Input.GetKey(KeyCode.LeftShift)
                && rs == Input.GetKey(KeyCode.RightShift)
                && la == Input.GetKey(KeyCode.LeftAlt)
                && ra == RightAltDown();
        }

        // Secondary combo from the framework; "None" when unbound or the framework is absent.
        private static string SecondaryFor(string id)
        {
            try
            {
                if (s_getComboSecondary != null)
                {
                    string combo = s_getComboSecondary.Invoke(null, new object[] { MOD_ID, id }) as string;
                    if (!string.IsNullOrEmpty(combo))
                        return combo;
                }
            }
            catch
            {
            }
            return "None";
        }

        // True on the frame the combo's main key goes down while exactly the
        // combo's modifier set is held; unknown tokens are ignored.
        private static bool ComboDown(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo) || combo.Trim() == "None")
                return false;

            KeyCode keyCode = (KeyCode)0;
            List<KeyCode> mods = new List<KeyCode>();
            string[] parts = combo.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i].Trim();
                if (token.Length == 0 || token == "None")
                    continue;
                if (!Enum.TryParse(token, out KeyCode kc))
                    continue; // unknown text matches nothing
                if (IsMod(kc))
                    mods.Add(kc);
                else
                    keyCode = kc;
            }
            // No main key parsed (KeyCode.None, value 0), so a modifiers-only combo never fires.
            if (keyCode == 0)
                return false;
            if (!ModifiersExact(mods))
                return false;
            // GetKeyDown is true only on the press frame, so holding the keys fires once.
            return Input.GetKeyDown(keyCode);
        }

        public static bool IsComboDown(string id, string defaultCombo)
        {
            // Skip while a keybind capture is running (it stamps the frame it was active).
            object capturedFrame = AppDomain.CurrentDomain.GetData("CyleRio_KeybindCapturingFrame");
            // Non-int data is ignored; a stamp of 500 blocks frames 500 and 501, and binds are
            // read again from 502.
            if (capturedFrame is int && Time.frameCount - (int)capturedFrame <= 1)
                return false;
            if (!s_initialized)
                Refresh();
            if (ComboDown(ComboFor(id, defaultCombo)))
                return true;
            // The secondary is checked only when the primary did not fire; "None" for unbound
            // makes ComboDown return false.
            return ComboDown(SecondaryFor(id));
        }
    }
}
