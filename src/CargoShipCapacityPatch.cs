/*
 * Applies per-ship-tier capacity overrides to cargo ship modules. Overrides are keyed by the ship
 * prototype's id string. EnsureReflection resolves the game's ship and module types and members by
 * name once, and every later step checks for null before it uses them. TryApply postfixes the
 * module Capacity getter so it reports the override. It also postfixes assignProduct and initSelf
 * so the module's buffer is resized to the override. SetOverride, ClearOverride and LoadOverrides
 * change only the dictionary. ApplyToExistingShips pushes a value into modules that already exist.
 * Default capacities come from the first module prototype, scaled by the ship's multiplier, and
 * are cached per ship id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using HarmonyLib;
using UnityEngine;

namespace StoragePP
{
    /// <summary>
    /// Per-tier-of-cargo-ship custom module capacity.
    ///
    /// We postfix the CargoShipModule Capacity getter to return the user's override for whichever
    /// tier this module belongs to (looked up via the ship's prototype id), and force the module's
    /// buffer to that capacity after assignProduct / initSelf.
    /// </summary>
    public static class CargoShipCapacityPatch
    {
        /// <summary>
        /// The label passed to the StorageReflection lookup helpers when a type or member is
        /// missing.
        /// </summary>
        private const string FEATURE = "Storage++ cargo ship module capacity";

        /// <summary>
        /// This is set before any lookup, so a failure partway through is never retried; members
        /// found before an exception stay set and the rest stay null.
        /// </summary>
        private static bool _resolved;

        private static Type _shipProtoType;
        private static Type _shipModuleProtoType;
        private static Type _shipEntityType;
        private static Type _shipModuleType;
        private static FieldInfo _moduleProtoCapacityField;    // CargoShipModuleProto.Capacity
        private static FieldInfo _shipMaxModulesField;         // CargoShipProto.MaximumModulesCount
        private static FieldInfo _shipCapacityMultiplierField; // CargoShipProto.CapacityMultiplier
        private static FieldInfo _moduleBufferField;           // CargoShipModule.m_buffer
        private static FieldInfo _moduleShipField;             // CargoShipModule.CargoShip
        private static PropertyInfo _optionValueOrNullProp;    // Option<T>.ValueOrNull
        private static MethodInfo _quantityScaledByMethod;     // Quantity.ScaledBy(...)

        /// <summary>
        /// Ship prototype id mapped to the module capacity it should use. _defaults caches computed
        /// defaults, including a 0 from a failed lookup, and nothing in this class clears it.
        /// </summary>
        private static readonly Dictionary<string, int> _overrides = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> _defaults = new Dictionary<string, int>();

        /// <summary>
        /// Resolving on first access lets callers use the type before TryApply has run.
        /// </summary>
        public static Type ShipProtoType
        {
            get { EnsureReflection(); return _shipProtoType; }
        }

        public static void EnsureReflection()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                _shipProtoType = StorageReflection.GetTypeOrWarn(
                        "Mafi.Core.Buildings.Cargo.Ships.CargoShipProto", FEATURE);
                _shipModuleProtoType = StorageReflection.GetTypeOrWarn(
                        "Mafi.Core.Buildings.Cargo.Ships.Modules.CargoShipModuleProto", FEATURE);
                _shipEntityType = StorageReflection.GetTypeOrWarn(
                        "Mafi.Core.Buildings.Cargo.Ships.CargoShipV2", FEATURE);
                _shipModuleType = StorageReflection.GetTypeOrWarn(
                        "Mafi.Core.Buildings.Cargo.Ships.Modules.CargoShipModule", FEATURE);

                // Each member lookup runs only if its owning type was found, so one missing type
                // nulls out only the members that depend on it.
                if (_shipModuleProtoType != null)
                    _moduleProtoCapacityField = StorageReflection.GetFieldOrWarn(
                            _shipModuleProtoType, "Capacity",
                            BindingFlags.Public | BindingFlags.Instance, FEATURE);

                if (_shipProtoType != null)
                {
                    _shipMaxModulesField = StorageReflection.GetFieldOrWarn(
                            _shipProtoType, "MaximumModulesCount",
                            BindingFlags.Public | BindingFlags.Instance, FEATURE);
                    _shipCapacityMultiplierField = StorageReflection.GetFieldOrWarn(
                            _shipProtoType, "CapacityMultiplier",
                            BindingFlags.Public | BindingFlags.Instance, FEATURE);
                }

                if (_shipModuleType != null)
                {
                    _moduleBufferField = StorageReflection.GetFieldOrWarn(
                            _shipModuleType, "m_buffer",
                            BindingFlags.NonPublic | BindingFlags.Instance, FEATURE);
                    _moduleShipField = StorageReflection.GetFieldOrWarn(
                            _shipModuleType, "CargoShip",
                            BindingFlags.Public | BindingFlags.Instance, FEATURE);
                }

                // m_buffer holds an option wrapper; ValueOrNull is taken from the field's declared
                // type so ForceModuleBuffer can unwrap it to the ProductBuffer.
                if (_moduleBufferField != null)
                    _optionValueOrNullProp = StorageReflection.GetPropertyOrWarn(
                            _moduleBufferField.FieldType, "ValueOrNull",
                            BindingFlags.Public | BindingFlags.Instance, FEATURE);

                if (_shipCapacityMultiplierField != null)
                {
                    // Quantity.ScaledBy(...) resolved by the multiplier field's type.
                    _quantityScaledByMethod = typeof(Mafi.Quantity).GetMethod(
                            "ScaledBy", BindingFlags.Public | BindingFlags.Instance,
                            null, new Type[] { _shipCapacityMultiplierField.FieldType }, null);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void TryApply(Harmony harmony)
        {
            EnsureReflection();

            // Only the module type is required here; the other members are checked where they are
            // used, so the getter patch still runs if, say, m_buffer is missing.
            if (_shipModuleType == null)
            {
                Debug.LogWarning("[ST++] Cargo ship capacity: CargoShipModule type not found, feature disabled.");
                return;
            }

            try
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic
                                   | BindingFlags.Instance;

                // --- Patch the Capacity getter ---
                MethodInfo getter = _shipModuleType
                        .GetProperty("Capacity", flags)
                        ?.GetGetMethod(nonPublic: true);
                // GetGetMethod(nonPublic: true) also returns a non-public getter.
                if (getter != null)
                {
                    harmony.Patch(getter,
                        postfix: new HarmonyMethod(typeof(CargoShipCapacityPatch),
                                nameof(CapacityGetterPostfix)));
                }
                else
                {
                    Debug.LogWarning("[ST++] Cargo ship capacity: Capacity getter not found.");
                }

                // --- Re-apply the override to the module buffer after init/assign. ---
                HarmonyMethod bufferPost = new HarmonyMethod(
                        typeof(CargoShipCapacityPatch), nameof(ModuleBufferPostfix));

                // Both methods share one postfix. If a name is overloaded, GetMethod throws, the
                // catch below logs it, and the later steps are skipped.
                MethodInfo assignMethod = _shipModuleType.GetMethod("assignProduct", flags);
                if (assignMethod != null)
                    harmony.Patch(assignMethod, postfix: bufferPost);

                MethodInfo initMethod = _shipModuleType.GetMethod("initSelf", flags);
                if (initMethod != null)
                    harmony.Patch(initMethod, postfix: bufferPost);

                Debug.Log("[ST++] Cargo ship capacity patches applied: getter="
                        + (getter != null) + " assignProduct=" + (assignMethod != null)
                        + " initSelf=" + (initMethod != null));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ST++] Cargo ship capacity patch EXCEPTION: " + ex.Message);
            }
        }

        // ---- Harmony postfixes ----

        public static void CapacityGetterPostfix(object __instance, ref Quantity __result)
        {
            // An empty dictionary returns before any reflection, so the getter costs almost
            // nothing when no overrides exist.
            try
            {
                if (_overrides.Count == 0) return;
                string tierId = GetTierIdOfModule(__instance);
                if (tierId == null) return;
                // Whatever the base value, a stored 900 for the ship's prototype id makes the
                // getter return a Quantity of 900; ids with no entry keep the game's result.
                if (_overrides.TryGetValue(tierId, out int cap))
                    __result = new Quantity(cap);
            }
            catch (Exception) { /* never break base game */ }
        }

        /// <summary>
        /// Runs after the module picks a product or initializes, so a freshly created buffer is
        /// resized to the override for its ship's tier.
        /// </summary>
        public static void ModuleBufferPostfix(object __instance)
        {
            try
            {
                if (_overrides.Count == 0) return;
                string tierId = GetTierIdOfModule(__instance);
                if (tierId == null) return;
                if (!_overrides.TryGetValue(tierId, out int cap)) return;
                ForceModuleBuffer(__instance, cap);
            }
            catch (Exception) { /* never break base game */ }
        }

        /// <summary>
        /// The chain runs from the module to its CargoShip field, then the entity's Prototype, then
        /// the id string; a null at any step yields null and the postfixes do nothing.
        /// </summary>
        private static string GetTierIdOfModule(object module)
        {
            object ship = _moduleShipField?.GetValue(module);
            if (ship == null) return null;
            EntityProto proto = (ship as IEntity)?.Prototype;
            return proto?.Id.Value;
        }

        /// <summary>
        /// Does nothing if either reflected member or the buffer is missing, and skips the resize
        /// when the capacity already matches.
        /// </summary>
        private static void ForceModuleBuffer(object module, int cap)
        {
            if (_moduleBufferField == null || _optionValueOrNullProp == null) return;

            object optProductBuffer = _moduleBufferField.GetValue(module);
            if (optProductBuffer == null) return;
            ProductBuffer buffer = _optionValueOrNullProp.GetValue(optProductBuffer) as ProductBuffer;
            if (buffer == null || buffer.Capacity.Value == cap) return;

            buffer.ForceNewCapacityTo(new Quantity(cap));
        }

        // ---- Public API ----

        /// <summary>
        /// Returns the base game default capacity for a given ship tier proto, including the
        /// ship's CapacityMultiplier.
        /// </summary>
        public static int GetDefaultCapacity(object shipProtoObj, ProtosDb protosDb)
        {
            // shipProtoObj must be a Proto; the cast sits outside the try, so any other object
            // throws here.
            EnsureReflection();
            string id = ((Proto)shipProtoObj).Id.Value;
            if (_defaults.TryGetValue(id, out int cached)) return cached;

            int result = 0;
            try
            {
                if (_shipModuleProtoType != null && _moduleProtoCapacityField != null)
                {
                    // Only the first module prototype that ProtosDb returns is used. If its
                    // Capacity is 180, the result is 180 scaled by this ship's CapacityMultiplier,
                    // and that result is cached under the ship id.
                    foreach (Proto proto in protosDb.All(_shipModuleProtoType))
                    {
                        Quantity baseCap = (Quantity)_moduleProtoCapacityField.GetValue(proto);
                        result = ScaleForShip(baseCap, shipProtoObj).Value;
                        break;
                    }
                }
            }
            catch (Exception) { /* fall through to 0 */ }
            _defaults[id] = result;
            return result;
        }

        /// <summary>
        /// The base capacity comes back unscaled when the multiplier field, a matching ScaledBy
        /// overload, or the multiplier value is missing.
        /// </summary>
        private static Quantity ScaleForShip(Quantity baseCap, object shipProtoObj)
        {
            if (_shipCapacityMultiplierField == null || _quantityScaledByMethod == null)
                return baseCap;
            object multiplier = _shipCapacityMultiplierField.GetValue(shipProtoObj);
            if (multiplier == null) return baseCap;
            return (Quantity)_quantityScaledByMethod.Invoke(baseCap, new object[] { multiplier });
        }

        /// <summary>
        /// Returns 0 when the field is missing or its value is not an int.
        /// </summary>
        public static int GetModuleCount(object shipProtoObj)
        {
            EnsureReflection();
            if (_shipMaxModulesField == null) return 0;
            try
            {
                return (int)_shipMaxModulesField.GetValue(shipProtoObj);
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// A stored override takes precedence; otherwise the cached or computed default is
        /// returned.
        /// </summary>
        public static int GetCurrentCapacity(object shipProtoObj, ProtosDb protosDb)
        {
            string id = ((Proto)shipProtoObj).Id.Value;
            if (_overrides.TryGetValue(id, out int cap)) return cap;
            return GetDefaultCapacity(shipProtoObj, protosDb);
        }

        public static bool HasOverride(string shipProtoId)
        {
            return _overrides.ContainsKey(shipProtoId);
        }

        /// <summary>
        /// The live dictionary is exposed, so readers see later changes.
        /// </summary>
        public static IReadOnlyDictionary<string, int> Overrides => _overrides;

        /// <summary>
        /// Walks every existing CargoShipV2 entity of the given tier and forces the buffer of all
        /// its modules to the new capacity. Returns the number of modules updated. Safe to call
        /// when no ships of the given tier exist.
        /// </summary>
        public static int ApplyToExistingShips(IEntitiesManager entitiesManager, string shipProtoId, int cap)
        {
            // Every entity is walked and filtered by the runtime ship type and exact prototype id.
            // Each module enumerated is counted even if its buffer already matched or could not be
            // reached. An exception ends the walk and returns the count so far.
            EnsureReflection();
            if (_shipEntityType == null || _shipModuleType == null) return 0;

            int updated = 0;
            try
            {
                foreach (IEntity entity in entitiesManager.GetAllEntitiesOfType<IEntity>())
                {
                    if (!_shipEntityType.IsInstanceOfType(entity)) continue;
                    Proto shipProto = entity.Prototype;
                    if (shipProto == null) continue;
                    if (shipProto.Id.Value != shipProtoId) continue;

                    foreach (object module in EnumerateModules(entity))
                    {
                        ForceModuleBuffer(module, cap);
                        updated++;
                    }
                }
            }
            catch (Exception) { /* swallow — at worst, partial update */ }
            return updated;
        }

        /// <summary>
        /// Each element of Modules is an option wrapper unwrapped by its own ValueOrNull, and empty
        /// slots are skipped. Because the method is a lazy iterator, this runs only as the caller
        /// enumerates.
        /// </summary>
        private static IEnumerable<object> EnumerateModules(object shipEntity)
        {
            PropertyInfo modulesProp = _shipEntityType?.GetProperty("Modules",
                    BindingFlags.Public | BindingFlags.Instance);
            object modules = modulesProp?.GetValue(shipEntity);
            if (!(modules is IEnumerable e)) yield break;

            foreach (object optModule in e)
            {
                if (optModule == null) continue;
                PropertyInfo vp = optModule.GetType().GetProperty("ValueOrNull",
                        BindingFlags.Public | BindingFlags.Instance);
                object module = vp?.GetValue(optModule);
                if (module != null) yield return module;
            }
        }

        /// <summary>
        /// Only the dictionary changes here; existing buffers keep their size until
        /// ApplyToExistingShips or the next assignProduct or initSelf, and no range check is made.
        /// </summary>
        public static void SetOverride(string shipProtoId, int cap)
        {
            _overrides[shipProtoId] = cap;
        }

        public static void ClearOverride(string shipProtoId)
        {
            _overrides.Remove(shipProtoId);
        }

        public static void ClearAllOverrides()
        {
            _overrides.Clear();
        }

        /// <summary>
        /// The current overrides are replaced by a copy of the loaded entries, so later changes to
        /// the caller's dictionary have no effect here.
        /// </summary>
        public static void LoadOverrides(Dictionary<string, int> loaded)
        {
            _overrides.Clear();
            foreach (var kvp in loaded) _overrides[kvp.Key] = kvp.Value;
        }
    }
}
