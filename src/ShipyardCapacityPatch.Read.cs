using System;
using System.Reflection;

namespace StoragePP
{
    public static partial class ShipyardCapacityPatch
    {
        // The shipyard proto's CargoCapacity, through the member EnsureMembers resolves; null when
        // it cannot be read.
        private static int? ReadCapacity(object proto)
        {
            if (proto == null) return null;
            EnsureMembers(proto);
            try
            {
                object value = _capacityField != null
                    ? _capacityField.GetValue(proto)
                    : _capacityProp?.GetGetMethod(true)?.Invoke(proto, null);
                if (value is Mafi.Quantity quantity) return quantity.Value;
            }
            catch (Exception) { }
            return null;
        }
    }
}
