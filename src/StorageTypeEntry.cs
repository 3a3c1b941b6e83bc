/*
 * Describes one kind of storage: its prototype, flags for the special building family it belongs
 * to, its display name and categories, and its default capacity.
 */
using Mafi.Core.Buildings.Storages;

namespace StoragePP
{
    public struct StorageTypeEntry
    {
        public StorageProto Proto;
        public object ProtoObj;
        public bool IsTrainStation;
        public bool IsTrainFuel;
        public bool IsThermal;
        public bool IsCargoDepot;
        public bool IsCargoShip;
        public bool IsOreSorter;
        public bool IsOreSorterOutput;

        public string Name;
        public string Category;
        public string SubCategory;
        public int DefaultCapacity;
    }
}
