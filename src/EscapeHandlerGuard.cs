/*
 * Suppresses one engine error log by patching Mafi.Log.Error(string) with a Harmony prefix, whose
 * return value decides whether the original logging runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;

namespace StoragePP
{
    static class EscapeHandlerGuard
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo target = typeof(Mafi.Log).GetMethod("Error", BindingFlags.Public | BindingFlags.Static,
                                                               null, new[] { typeof(string) }, null);
                if (target != null)
                    harmony.Patch(target, prefix: new HarmonyMethod(typeof(EscapeHandlerGuard), "ErrorPrefix"));
            }
            catch (Exception) { }
        }

        static bool ErrorPrefix(string message)
        {
            // Returning false skips only the matching message; null or any other message still
            // logs.
            return message == null || message.IndexOf("Clearing esc handlers out of order", StringComparison.Ordinal) < 0;
        }
    }
}
