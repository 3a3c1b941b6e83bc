/*
 * Machine input and output buffers get a capacity bonus through a Harmony postfix on each buffer's
 * UpdateCapacity. The nested buffer types and their methods are found by reflection, and any that
 * are not found are skipped. Any exception during patching is swallowed, so the bonus may simply
 * not apply.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;

namespace StoragePP
{
    // Machine input and output buffers get the configured storage bonus: after
    // each capacity update, the capacity is scaled up by the bonus percentage.
    public static class BufferCapacityPatch
    {
        public static void TryApply(Harmony harmony)
        {
            try
            {
                Type machineType = typeof(Mafi.Core.Factory.Machines.Machine);
                Type outBufferType = machineType.GetNestedType("MachineOutputBuffer",
                    BindingFlags.NonPublic | BindingFlags.Public);
                Type inBufferType = machineType.GetNestedType("MachineInputBuffer",
                    BindingFlags.NonPublic | BindingFlags.Public);
                // Both patches share this one postfix, so it takes its instance as object.
                HarmonyMethod post = new HarmonyMethod(
                    typeof(BufferCapacityPatch), nameof(CapacityPostfix));

                // The ?. yields null when a nested type is not found, and that patch is skipped.
                MethodInfo update = outBufferType?.GetMethod("UpdateCapacity",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (update != null)
                    harmony.Patch(update, postfix: post);

                MethodInfo ins = inBufferType?.GetMethod("UpdateCapacity",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (ins != null)
                    harmony.Patch(ins, postfix: post);
            }
            catch (Exception) { }
        }

        // Runs after UpdateCapacity and scales the new capacity by the bonus.
        public static void CapacityPostfix(object __instance)
        {
            int pct = StoragePPManager.MachineStorageBonusPct;
            // A zero or negative bonus leaves the capacity as UpdateCapacity set it.
            if (pct <= 0) return;

            ProductBuffer buffer = __instance as ProductBuffer;
            // Anything that is not a ProductBuffer, or whose capacity is zero, is left alone.
            if (buffer == null || buffer.Capacity.IsZero) return;
            // With pct 25, a capacity of 40 is scaled by 125% to 50.
            buffer.ForceNewCapacityTo(
                buffer.Capacity.ScaledBy((100 + pct).Percent()));
        }
    }
}
