/*
 * Widens two known alert-threshold lists by swapping the options array in a Harmony prefix on
 * Dropdown<Percent>.SetOptions, before the original runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Unity.UiToolkit.Library;

namespace StoragePP
{
    /// <summary>
    /// Adds finer points to the storage-alert threshold dropdown options
    /// without changing its callbacks or rendering code.
    /// </summary>
    public static class StorageAlertThresholdPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo target = typeof(Dropdown<Percent>).GetMethod("SetOptions",
                    BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(Percent[]) }, null);
                if (target == null) return;
                // The prefix returns nothing, so the original always runs, with the possibly
                // replaced array.
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(StorageAlertThresholdPatch), "Prefix"));
            }
            catch (Exception) { }
        }

        public static void Prefix(ref Percent[] options)
        {
            // Only four-entry arrays matching one of two exact sequences are replaced; any other
            // list passes through unchanged.
            if (options == null || options.Length != 4) return;

            if (options[0] == Percent.Zero && options[1] == 25.Percent()
                && options[2] == 50.Percent() && options[3] == 75.Percent())
            {
                // Example: 0, 25, 50, 75 becomes nine ascending options, adding 5, 10, 15, 80 and
                // 90 percent.
                options = new[]
                {
                    Percent.Zero, 5.Percent(), 10.Percent(), 15.Percent(), 25.Percent(),
                    50.Percent(), 75.Percent(), Percent.Eighty, Percent.Ninety
                };
                return;
            }

            if (options[0] == 25.Percent() && options[1] == 50.Percent()
                && options[2] == 75.Percent() && options[3] == Percent.Hundred)
            {
                // 25, 50, 75, 100 gains 80 and 90, giving six ascending options.
                options = new[]
                {
                    25.Percent(), 50.Percent(), 75.Percent(), Percent.Eighty,
                    Percent.Ninety, Percent.Hundred
                };
            }
        }
    }
}
