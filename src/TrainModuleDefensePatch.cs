/*
 * Hooks two private game methods that recompute capacities,
 * TrainStationModule.onCapacityMultChanged and TrainStationFuel.refreshBufferCapacities, with one
 * postfix that asks StoragePPManager to re-apply the train override. Types and methods are looked
 * up through StorageReflection, with FEATURE as the label, and a null result skips only that one
 * patch. Exceptions thrown while patching or re-applying are caught, so the game keeps running.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace StoragePP
{
    /// <summary>
    /// Re-applies train module capacity overrides after the game recomputes
    /// station module and fuel buffer capacities.
    /// </summary>
    public static class TrainModuleDefensePatch
    {
        private const string FEATURE = "Storage++ train module capacity override";

        public static void TryApply(Harmony harmony)
        {
            try
            {
                var moduleType = StorageReflection.GetTypeOrWarn(
                    "Mafi.Base.Prototypes.Trains.TrainStationModule", FEATURE);

                if (moduleType != null)
                {
                    var m = StorageReflection.GetMethodOrWarn(moduleType, "onCapacityMultChanged",
                        BindingFlags.Instance | BindingFlags.NonPublic, FEATURE);
                    if (m != null)
                        harmony.Patch(m, postfix: new HarmonyMethod(typeof(TrainModuleDefensePatch), nameof(Postfix)));
                }

                var fuelType = StorageReflection.GetTypeOrWarn(
                    "Mafi.Base.Prototypes.Trains.TrainStationFuel", FEATURE);

                if (fuelType != null)
                {
                    var m2 = StorageReflection.GetMethodOrWarn(fuelType, "refreshBufferCapacities",
                        BindingFlags.Instance | BindingFlags.NonPublic, FEATURE);
                    if (m2 != null)
                        harmony.Patch(m2, postfix: new HarmonyMethod(typeof(TrainModuleDefensePatch), nameof(Postfix)));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both patches share this method, so __instance is either a station module or a fuel
        /// station object, passed on untyped; with no manager instance nothing happens.
        /// </summary>
        public static void Postfix(object __instance)
        {
            try { StoragePPManager.Instance?.ReapplyTrainOverride(__instance); }
            catch (Exception) {
            }
        }
    }
}
