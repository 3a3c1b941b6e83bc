/*
 * Reads and changes the shipyard cargo capacity through the first shipyard found, caching the last
 * known value. Both GetCapacity and ApplyCapacity go through a shipyard's prototype, and the
 * CargoCapacity member is located once by EnsureMembers and reused for every later write.
 * ResetCache drops the cached value so the next GetCapacity reads it again.
 */
using System;
using System.Reflection;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities;

namespace StoragePP
{
    /// <summary>
    /// Reads and writes the shipyard prototype's CargoCapacity through reflection.
    /// The prototype is shared, so a write applies to every shipyard.
    /// </summary>
    public static partial class ShipyardCapacityPatch
    {
        /// <summary>
        /// -1 means not known yet; any value of 0 or more is returned without touching entities.
        /// </summary>
        static int _cachedCapacity = -1;

        public static int GetCapacity(IEntitiesManager entitiesManager)
        {
            if (_cachedCapacity >= 0) return _cachedCapacity;

            foreach (Shipyard shipyard in entitiesManager.GetAllEntitiesOfType<Shipyard>())
            {
                int? writable = ReadCapacity(shipyard.Prototype);
                // A failed read leaves the cache at -1 so the next call tries again; with no
                // shipyards the method also returns 0 without caching.
                if (!writable.HasValue) break;
                _cachedCapacity = writable.Value;
                break;
            }

            return _cachedCapacity >= 0 ? _cachedCapacity : 0;
        }

        public static bool ApplyCapacity(IEntitiesManager entitiesManager, int capacity)
        {
            foreach (Shipyard shipyard in entitiesManager.GetAllEntitiesOfType<Shipyard>())
            {
                // Only the first shipyard is written; false comes back when there is none or the
                // write fails, leaving the cache unchanged.
                if (!WriteCapacity(shipyard.Prototype, capacity)) break;
                _cachedCapacity = capacity;
                return true;
            }
            return false;
        }

        public static void ResetCache() { _cachedCapacity = -1; }

        private static bool WriteCapacity(object proto, int capacity)
        {
            EnsureMembers(proto);
            try
            {
                if (_capacityField != null)
                {
                    // The int is wrapped in Mafi.Quantity before being stored.
                    _capacityField.SetValue(proto, new Mafi.Quantity(capacity));
                    return true;
                }
                if (_capacityProp != null)
                {
                    // A non-public setter is accepted too.
                    MethodInfo setter = _capacityProp.GetSetMethod(true);
                    if (setter != null)
                    {
                        setter.Invoke(proto, new object[] { new Mafi.Quantity(capacity) });
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        private static FieldInfo _capacityField;
        private static PropertyInfo _capacityProp;
        private static bool _memberResolved;

        private static void EnsureMembers(object proto)
        {
            if (_memberResolved) return;
            // Set before lookup, so members come from the first prototype's type only; a field is
            // preferred and the property is looked up only when no field exists.
            _memberResolved = true;
            Type t = proto.GetType();
            _capacityField = t.GetField("CargoCapacity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (_capacityField == null)
                _capacityProp = t.GetProperty("CargoCapacity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }
}
