/*
 * Hooks Storage's config write and read so a per-instance capacity held by StoragePPManager is
 * stored in, and restored from, the entity config data. TryApply must run with a Harmony instance
 * before either postfix takes effect. Both postfixes look up the capacity by the storage's entity
 * id and do nothing when the manager is absent.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Buildings.Storages;

namespace StoragePP
{
    /// <summary>
    /// Carries per-instance capacity in a storage's entity config data.
    ///
    /// Postfixes on Storage.AddToConfigInternal / ApplyConfigInternal write the instance's
    /// current capacity into the config dict and read it back when the config is applied.
    /// </summary>
    public static class StorageUpgradePersistencePatch
    {
        /// <summary>
        /// Both postfixes must use this same key, or a value written by one would not be found by
        /// the other.
        /// </summary>
        private const string CONFIG_KEY = "SPP_InstanceCap";

        public static void TryApply(Harmony harmony)
        {
            // Any reflection or patching failure is swallowed, leaving Storage unpatched rather
            // than propagating to the caller.
            try
            {
                var storageType = typeof(Storage);
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

                var addMethod = storageType.GetMethod("AddToConfigInternal", flags);
                var applyMethod = storageType.GetMethod("ApplyConfigInternal", flags);

                // Neither method is patched unless both are found, so a capacity is never written
                // without a matching reader.
                if (addMethod == null || applyMethod == null) return;

                harmony.Patch(addMethod,
                    postfix: new HarmonyMethod(typeof(StorageUpgradePersistencePatch), nameof(AddToConfig_Postfix)));

                harmony.Patch(applyMethod,
                    postfix: new HarmonyMethod(typeof(StorageUpgradePersistencePatch), nameof(ApplyConfig_Postfix)));
            }
            catch (Exception) { }
        }

        public static void AddToConfig_Postfix(Storage __instance, EntityConfigData data)
        {
            try
            {
                var mgr = StoragePPManager.Instance;
                if (mgr == null) return;

                int entityId = __instance.Id.Value;
                var cap = mgr.GetInstanceCapacity(entityId);
                // Storages with no recorded capacity add no key, so their config stays as the base
                // method left it.
                if (cap.HasValue)
                    data.SetInt(CONFIG_KEY, cap.Value);
            }
            catch (Exception) { }
        }

        public static void ApplyConfig_Postfix(Storage __instance, EntityConfigData data)
        {
            try
            {
                var cap = data.GetInt(CONFIG_KEY);
                // A missing key or a value of zero or less, such as 0, leaves the manager's
                // capacity for this entity untouched.
                if (!cap.HasValue || cap.Value <= 0) return;

                var mgr = StoragePPManager.Instance;
                if (mgr == null) return;

                int entityId = __instance.Id.Value;
                mgr.ApplyInstanceCapacity(entityId, cap.Value);
            }
            catch (Exception) { }
        }
    }
}
