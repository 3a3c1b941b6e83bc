using System;
using HarmonyLib;
using Mafi.Core.Entities;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace StoragePP
{
    /// <summary>
    /// Bridge to CheatPP mod — checks if CheatPP is loaded.
    /// Uses reflection to avoid hard dependency.
    /// </summary>
    public static class CheatPPBridge
    {
        /// <summary>
        /// Once this type is found the result is kept for good; a miss is only re-checked after the
        /// frame gap below.
        /// </summary>
        private const string ManagerTypeName = "CheatPP.CheatPPManager";

        private static bool s_resolved;
        private static bool s_isLoaded;

        /// <summary>Check if CheatPP is loaded by looking for its manager type.</summary>
        public static bool IsLoaded()
        {
            try
            {
                if (s_resolved) return s_isLoaded;
                // Re-scan at most every 120 frames; CheatPP may load after us.
                if (Time.frameCount - s_lastResolveFrame < 120) return s_isLoaded;
                s_lastResolveFrame = Time.frameCount;
                Type t = ResolveCheatPPManagerType();
                if (t != null)
                {
                    s_isLoaded = true;
                    s_resolved = true;
                }
                return s_isLoaded;
            }
            catch (Exception)
            {
                // Any failure reports not loaded without marking resolution, so a later call tries
                // again.
                return false;
            }
        }

        /// <summary>
        /// Starts far in the past so the first call scans at once.
        /// </summary>
        private static int s_lastResolveFrame = -10000;

        private static Type ResolveCheatPPManagerType()
        {
            try
            {
                // Search all loaded assemblies
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = asm.GetType(ManagerTypeName);
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }
    }
}
