using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;

namespace StoragePP
{
    public partial class StoragePPManager
    {
        // One entry per editable proto, in the order the window lists them: by form
        // (CategoryRank), then the Trains tab order (TrainRank), then name. Entries of one
        // category sit together, because the window starts a new heading whenever it changes.
        // DefaultCapacity is read here, before any saved value is applied.
        private void BuildStorageTypeList()
        {
            EnsureThermalReflection();
            EnsureOreSorterReflection();
            var entries = new List<StorageTypeEntry>();
            foreach (Proto proto in _protosDb.All<Proto>())
            {
                Type t = proto.GetType();
                StorageTypeEntry e;
                if (_thermalProtoType != null && _thermalProtoType.IsAssignableFrom(t))
                {
                    e = NewEntry(proto, "Thermal", ThermalHeatFor(proto, null) ?? 0);
                    e.IsThermal = true;
                }
                else if (_oreSorterProtoType != null && _oreSorterProtoType.IsAssignableFrom(t))
                {
                    // Two rows share the proto: the unsorted input, then the sorted outputs.
                    e = NewEntry(proto, "Ore Sorting", QuantityOf(_oreSorterInputCapField, proto));
                    e.IsOreSorter = true;
                    entries.Add(e);
                    e = NewEntry(proto, "Ore Sorting", QuantityOf(_oreSorterOutputCapField, proto));
                    e.IsOreSorter = true;
                    e.IsOreSorterOutput = true;
                }
                else if (_trainStationModuleProtoType != null && _trainStationModuleProtoType.IsAssignableFrom(t))
                {
                    e = NewEntry(proto, "Train Station", QuantityOf(_trainStationCapacityProtoField, proto));
                    e.IsTrainStation = true;
                }
                else if (_trainStationFuelProtoType != null && _trainStationFuelProtoType.IsAssignableFrom(t))
                {
                    e = NewEntry(proto, "Train Station", GetFuelDefaultPrimaryQty(proto));
                    e.IsTrainFuel = true;
                }
                else if (_cargoDepotModuleProtoType != null && _cargoDepotModuleProtoType.IsAssignableFrom(t))
                {
                    e = NewEntry(proto, "Cargo Depot", QuantityOf(_capacityProtoField, proto));
                    e.IsCargoDepot = true;
                }
                else if (CargoShipCapacityPatch.ShipProtoType != null && CargoShipCapacityPatch.ShipProtoType.IsAssignableFrom(t))
                {
                    e = NewEntry(proto, "Cargo Ship", CargoShipCapacityPatch.GetDefaultCapacity(proto, _protosDb));
                    e.IsCargoShip = true;
                }
                else if (proto is StorageProto storage)
                {
                    // A storage's category is the form of product it holds: Unit, Loose, Fluid...
                    e = NewEntry(proto, storage.ProductType.HasValue ? storage.ProductType.Value.ToString() : "Solid",
                        QuantityOf(_capacityProtoField, proto));
                    e.Proto = storage;
                }
                else continue;
                entries.Add(e);
            }
            _allStorageTypes.Clear();
            _allStorageTypes.AddRange(entries
                .OrderBy(e => CategoryRank(e.Category))
                .ThenBy(e => e.Category, StringComparer.Ordinal)
                .ThenBy(TrainRank)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase));
        }

        private static StorageTypeEntry NewEntry(Proto proto, string category, int defaultCapacity)
        {
            return new StorageTypeEntry
            {
                ProtoObj = proto,
                Name = proto.Strings.Name.TranslatedString ?? proto.Id.Value,
                Category = category,
                SubCategory = category,
                DefaultCapacity = defaultCapacity,
            };
        }

        private static int QuantityOf(FieldInfo field, object proto)
        {
            try { return field?.GetValue(proto) is Quantity q ? q.Value : 0; }
            catch (Exception) { return 0; }
        }

        // Applies each saved type-wide value to its entry through the window's apply paths. The
        // ore sorter's game value is recorded first, so its row's Reset can put it back.
        private void ApplyAllSavedCapacities()
        {
            foreach (StorageTypeEntry entry in _allStorageTypes)
            {
                if (entry.IsThermal || entry.IsCargoShip) continue;
                string key = ((Proto)entry.ProtoObj).Id.ToString();
                if (entry.IsOreSorter) key += entry.IsOreSorterOutput ? "|sorted" : "|unsorted";
                if (!_savedCapacities.TryGetValue(key, out int capacity)) continue;
                try
                {
                    if (entry.IsOreSorter)
                    {
                        if (!_oreSorterDefaults.ContainsKey(key)) _oreSorterDefaults[key] = entry.DefaultCapacity;
                        ReconcileOreSorterCapacity(entry.ProtoObj, entry.IsOreSorterOutput, capacity);
                    }
                    else
                        ApplyCapacityInternal(entry.ProtoObj, entry.IsTrainStation, capacity);
                }
                catch (Exception) { }
            }
        }

        // A value sets the heat capacity; null gives back the game's figure for the assigned
        // product (none assigned leaves it as it is). Heat stored never exceeds the capacity.
        public void ApplyThermalOverrideToEntity(object entity, int? heat)
        {
            EnsureThermalReflection();
            if (entity == null || _thermalHeatCapField == null) return;
            try
            {
                int? capacity = heat ?? ThermalHeatFor((entity as IStaticEntity)?.Prototype, AssignedThermalProduct(entity));
                if (!capacity.HasValue) return;
                _thermalHeatCapField.SetValue(entity, new Quantity(capacity.Value));
                if (_thermalHeatStoredField?.GetValue(entity) is Quantity stored && stored.Value > capacity.Value)
                    _thermalHeatStoredField.SetValue(entity, new Quantity(capacity.Value));
            }
            catch (Exception) { }
        }

        private object AssignedThermalProduct(object entity)
        {
            object option = _thermalAssignedProductProp?.GetValue(entity);
            if (option == null || _thermalOptionHasValueProp == null || _thermalOptionValueProp == null) return null;
            return (bool)_thermalOptionHasValueProp.GetValue(option) ? _thermalOptionValueProp.GetValue(option) : null;
        }

        // The game's heat capacity: the proto's capacity times the product's heat per unit. With
        // no product given, the first supported product's; null when unknown.
        private static int? ThermalHeatFor(object proto, object product)
        {
            if (proto == null || _thermalProtoCapacityField == null || _thermalSupportedProductsField == null
                || _thermalProductDataHeatField == null)
                return null;
            if (!(_thermalSupportedProductsField.GetValue(proto) is IEnumerable supported)) return null;
            foreach (object pair in supported)
            {
                Type pairType = pair.GetType();
                if (product != null && !Equals(pairType.GetProperty("Key")?.GetValue(pair), product)) continue;
                object data = pairType.GetProperty("Value")?.GetValue(pair);
                if (data == null) return null;
                int perUnit = Convert.ToInt32(_thermalProductDataHeatField.GetValue(data));
                return QuantityOf(_thermalProtoCapacityField, proto) * perUnit;
            }
            return null;
        }

        // The window's Apply All for an ore sorter row: the game's value is kept for Reset, the
        // proto and live plants take the new one, and it is saved under "|unsorted" / "|sorted".
        public void ApplyOreSorterCapacity(object protoObj, bool isOutput, int capacity)
        {
            EnsureOreSorterReflection();
            if (protoObj == null || capacity <= 0) return;
            string key = ((Proto)protoObj).Id.ToString() + (isOutput ? "|sorted" : "|unsorted");
            if (!_oreSorterDefaults.ContainsKey(key))
                _oreSorterDefaults[key] = QuantityOf(isOutput ? _oreSorterOutputCapField : _oreSorterInputCapField, protoObj);
            int count;
            try { count = ReconcileOreSorterCapacity(protoObj, isOutput, capacity); }
            catch (Exception ex) { _lastStatus = "Error: " + ex.Message; return; }
            if (count < 0)
            {
                _lastStatus = "Ore sorting plant capacity feature unavailable.";
                return;
            }
            _savedCapacities[key] = capacity;
            SaveCapacities();
            Mafi.Localization.LocStr name = ((Proto)protoObj).Strings.Name;
            _lastStatus = count > 0
                ? ModTranslation.GetFmt("{0} capacity set to {1} ({2} updated)", name, capacity, count)
                : ModTranslation.GetFmt("{0} capacity set to {1}", name, capacity);
        }
    }
}
