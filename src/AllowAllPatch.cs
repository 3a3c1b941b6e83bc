using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Simulation;

namespace StoragePP
{
    // "Allow all" storages accept every product the manager permits.
    //
    //   - Storage.IsProductSupported gets a postfix that asks the manager.
    //   - While TryReplaceSelf runs for an allow-all storage,
    //     StorageProto.IsProductSupported also accepts real products of the
    //     prototype's own product type.
    public static class AllowAllPatch
    {
        // True while TryReplaceSelf runs for an allow-all storage.
        private static bool s_replaceActive;

        public static void TryApply(Harmony harmony)
        {
            try
            {
                MethodInfo cargo = typeof(Storage).GetMethod("IsProductSupported",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(ProductProto) }, null);
                if (cargo != null)
                    harmony.Patch(cargo, postfix: new HarmonyMethod(
                        typeof(AllowAllPatch), nameof(Postfix)));
            }
            catch (Exception) { }

            try
            {
                MethodInfo replace = typeof(Storage).GetMethod("TryReplaceSelf",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (replace != null)
                    harmony.Patch(replace,
                        prefix: new HarmonyMethod(typeof(AllowAllPatch), nameof(ReplacePrefix)),
                        finalizer: new HarmonyMethod(typeof(AllowAllPatch), nameof(ReplaceFinalizer)));
            }
            catch (Exception) { }

            try
            {
                MethodInfo proto = typeof(StorageProto).GetMethod("IsProductSupported",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(ProductProto) }, null);
                if (proto != null)
                    harmony.Patch(proto, postfix: new HarmonyMethod(
                        typeof(AllowAllPatch), nameof(ProtoPostfix)));
            }
            catch (Exception) { }
        }

        // Turns a refusal into acceptance when the manager permits the product
        // for this storage.
        public static void Postfix(Storage __instance, ProductProto product,
            ref bool __result)
        {
            // An existing acceptance is kept; only refusals are reconsidered.
            if (__result) return;
            try
            {
                StoragePPManager manager = StoragePPManager.Instance;
                if (manager != null && manager.AllowAllPermits(__instance, product))
                    __result = true;
            }
            catch (Exception) { }
        }

        // Marks whether the storage being replaced is set to allow all.
        public static void ReplacePrefix(Storage __instance)
        {
            try
            {
                StoragePPManager manager = StoragePPManager.Instance;
                // The flag is set only for the duration of TryReplaceSelf; the finalizer clears it
                // even if the method throws.
                s_replaceActive = manager != null
                    && __instance is IStaticEntity isEntity
                    && manager.IsAllowAll(isEntity.Id.Value);
            }
            catch (Exception)
            {
                s_replaceActive = false;
            }
        }

        /// <summary>
        /// As a finalizer this runs after TryReplaceSelf whether it returned or threw, so the flag
        /// never outlives the replacement.
        /// </summary>
        public static void ReplaceFinalizer()
        {
            s_replaceActive = false;
        }

        // During the replacement of an allow-all storage, a prototype accepts
        // any real product of its own product type.
        public static void ProtoPostfix(StorageProto __instance, ProductProto product,
            ref bool __result)
        {
            // Outside a replacement of an allow-all storage the prototype's answer is left
            // unchanged.
            if (__result || !s_replaceActive) return;
            try
            {
                StoragePPManager manager = StoragePPManager.Instance;
                if (manager == null || __instance == null || product == null) return;
                if (!__instance.ProductType.HasValue) return;
                // Only products of the prototype's own type that the manager calls real are
                // accepted.
                if (product.Type.Equals(__instance.ProductType.Value)
                    && manager.IsRealProduct(product))
                    __result = true;
            }
            catch (Exception) { }
        }
    }
}
