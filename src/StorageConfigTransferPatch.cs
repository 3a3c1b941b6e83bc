/*
 * Postfixes Storage's config write and config apply methods so an instance capacity override held
 * by StoragePPManager rides along under one integer key. AddPostfix copies the override out of the
 * source storage, and ApplyPostfix hands it to the manager for the receiving entity.
 */
using System;
using System.Reflection;
using Mafi.Core.Entities;
using HarmonyLib;

namespace StoragePP
{
    /// <summary>
    /// Carries a storage's per-instance capacity override through the generic entity
    /// config used by copy, blueprint and prefab storage.
    /// </summary>
    public static class StorageConfigTransferPatch
    {
        private const string KEY = "SPP_InstCap";

        public static void TryApply(Harmony harmony)
        {
            try
            {
                Type storageType = typeof(Mafi.Core.Buildings.Storages.Storage);
                MethodInfo add = storageType.GetMethod("AddToConfigInternal",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo apply = storageType.GetMethod("ApplyConfigInternal",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // Each patch is applied on its own, so if one method is not found the other can
                // still be patched.
                if (add != null)
                    harmony.Patch(add, postfix: new HarmonyMethod(typeof(StorageConfigTransferPatch), "AddPostfix"));
                if (apply != null)
                    harmony.Patch(apply, postfix: new HarmonyMethod(typeof(StorageConfigTransferPatch), "ApplyPostfix"));
            }
            catch (Exception) { }
        }

        public static void AddPostfix(object __instance, EntityConfigData data)
        {
            try
            {
                // An instance that is not an IStaticEntity yields -1 and writes nothing.
                int id = (__instance as Mafi.Core.Entities.Static.IStaticEntity)?.Id.Value ?? -1;
                if (id == -1) return;
                int? capacity = StoragePPManager.Instance?.GetInstanceCapacity(id);
                // Missing, zero or negative overrides are not written, so copying a storage
                // without one carries no key.
                if (capacity.HasValue && capacity.Value > 0)
                    data.SetInt(KEY, capacity.Value);
            }
            catch (Exception) { }
        }

        public static void ApplyPostfix(object __instance, EntityConfigData data)
        {
            try
            {
                int? stored = data.GetInt(KEY);
                // Only positive stored values are applied, and exceptions are swallowed so they do
                // not reach the caller.
                if (stored.HasValue && stored.Value > 0)
                    StoragePPManager.Instance?.ApplyInstanceCapacityToEntity(__instance, stored.Value);
            }
            catch (Exception) { }
        }
    }
}
