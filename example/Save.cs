// The example host's small save: products of each form, and protos and a few buildings of each
// kind that Storage++ edits. Built the same way every time, so entity ids are stable.
using System.Collections.Generic;
using Mafi;
using Mafi.Base.Prototypes.Buildings.ThermalStorages;
using Mafi.Base.Prototypes.Trains;
using Mafi.Core;
using Mafi.Core.Buildings.Cargo.Modules;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Buildings.Cargo.Ships.Modules;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace StoragePP.Example
{
    /// <summary>
    /// Fills a prototype database and an entity manager with fixed products, prototypes and
    /// buildings; Game calls Build once, before the mod loads.
    /// </summary>
    public static class Save
    {
        /// <summary>
        /// db.Add returns the proto, which is kept in a local wherever a building or another proto
        /// needs it. Buildings are added in the order written here.
        /// </summary>
        public static void Build(ProtosDb db, EntitiesManager em)
        {
            // Three product forms. Each storage proto below takes one, and an upgrade in Game only
            // moves between storages of the same form.
            var unit = new ProductType("Unit");
            var loose = new ProductType("Loose");
            var fluid = new ProductType("Fluid");
            ProductProto parts = db.Add(new ProductProto("ConstructionParts", "Construction parts", unit));
            ProductProto iron = db.Add(new ProductProto("Iron", "Iron", unit));
            db.Add(new ProductProto("ParkVehicle_Truck", "Parked truck", unit));
            ProductProto coal = db.Add(new ProductProto("Coal", "Coal", loose));
            ProductProto ironOre = db.Add(new ProductProto("IronOre", "Iron ore", loose));
            // Not storable: a plain loose storage refuses it, one with Allow all takes it.
            db.Add(new ProductProto("Slag", "Slag", loose, false, false));
            ProductProto water = db.Add(new ProductProto("Water", "Water", fluid));
            ProductProto diesel = db.Add(new ProductProto("Diesel", "Diesel", fluid));
            ProductProto steam = db.Add(new ProductProto("SteamHi", "High pressure steam", fluid));
            ProductProto exhaust = db.Add(new ProductProto("Exhaust", "Exhaust", fluid));

            // Storages of each form, a bigger tier of each to upgrade to, and the parking HQ.
            StorageProto unitT1 = AddStorage(db, "StorageUnit", "Unit storage", unit, 180);
            // The second tier has double the first's capacity, so it is the upgrade target for the
            // 180 storages.
            StorageProto unitT2 = AddStorage(db, "StorageUnitT2", "Unit storage II", unit, 360);
            StorageProto looseT1 = AddStorage(db, "StorageLoose", "Loose storage", loose, 300);
            AddStorage(db, "StorageLooseT2", "Loose storage II", loose, 600);
            StorageProto fluidT1 = AddStorage(db, "StorageFluid", "Fluid tank", fluid, 400);
            AddStorage(db, "StorageFluidT2", "Fluid tank II", fluid, 800);
            // The parking HQ is unit form at 40, below both unit tiers, so an upgrade takes it to
            // 180, the next bigger unit capacity.
            StorageProto parking = AddStorage(db, "ParkingHQ", "Parking HQ", unit, 40);

            // Two storages share the first unit proto but hold different products; the second-tier
            // storage and the parking HQ get no product.
            Add(em, new Storage(unitT1)).AssignProduct(parts);
            Add(em, new Storage(unitT1)).AssignProduct(iron);
            Add(em, new Storage(unitT2));
            Add(em, new Storage(looseT1)).AssignProduct(coal);
            Add(em, new Storage(fluidT1)).AssignProduct(water);
            Add(em, new Storage(parking));

            // Steam is the only product this proto lists, and the building is assigned steam.
            var thermalProto = db.Add(new ThermalStorageProto("ThermalStorage", "Thermal storage", new Quantity(100),
                new Dictionary<ProductProto, ThermalStorageProto.ProductData> { [steam] = new ThermalStorageProto.ProductData(10) }));
            Add(em, new ThermalStorage(thermalProto)).AssignProduct(steam);

            // Sorts into iron ore and coal.
            var sorterProto = db.Add(new OreSortingPlantProto("OreSortingPlant", "Ore sorting plant", new Quantity(60),
                new Quantity(40), new[] { ironOre, coal }));
            Add(em, new OreSortingPlant(sorterProto));

            // Train station modules: Unit, Loose and Fluid with their electric twins, and the
            // empty slot.
            var trainsMultiplier = new GameProperty<Percent>(Percent.Hundred);
            // One multiplier at 100% is shared by every train module built here. Each form gets a
            // normal proto and an _ELEC twin with the same figures, but only the normal one gets a
            // building, so an upgrade can swap it for the twin.
            foreach (var (form, product, capacity) in new[] { ("Unit", parts, 120), ("Loose", coal, 200), ("Fluid", water, 250) })
            {
                var proto = db.Add(new TrainStationModuleProto("TrainStation" + form, "Train station " + form.ToLowerInvariant() + " module",
                    new Quantity(capacity), new Quantity(2), new Duration(4)));
                db.Add(new TrainStationModuleProto("TrainStation" + form + "_ELEC", "Electric train station " + form.ToLowerInvariant() + " module",
                    new Quantity(capacity), new Quantity(2), new Duration(4)));
                Add(em, new TrainStationModule(proto, trainsMultiplier)).AssignProduct(product);
            }
            // The empty slot has zero quantities and is given no product.
            var empty = db.Add(new TrainStationModuleProto("TrainStationEmpty", "Empty station slot", Quantity.Zero, Quantity.Zero, new Duration(1)));
            Add(em, new TrainStationModule(empty, trainsMultiplier));

            // One fuel definition, with diesel, water and exhaust amounts.
            var fuelProto = db.Add(new TrainStationFuelProto("TrainStationFuel", "Train station fuel module",
                new[] { new TrainStationFuelProto.FuelDefinition(new ProductQuantity(diesel, new Quantity(100)),
                    new ProductQuantity(water, new Quantity(40)), new ProductQuantity(exhaust, new Quantity(20))) }, new Duration(20)));
            Add(em, new TrainStationFuel(fuelProto));

            // The depot module is assigned coal, the same as the loose storage.
            var depotProto = db.Add(new CargoDepotModuleProto("CargoDepotModuleLoose", "Cargo depot loose module", new Quantity(200),
                new Quantity(5), new Duration(3), new Quantity(30), new Duration(20)));
            Add(em, new CargoDepotModule(depotProto)).AssignProduct(coal);

            var module = db.Add(new CargoShipModuleProto("CargoShipModule", "Cargo ship module", new Quantity(50)));
            var tier1 = db.Add(new CargoShipProto("CargoShipT1", "Cargo ship", 2, Percent.Hundred));
            var tier2 = db.Add(new CargoShipProto("CargoShipT2", "Large cargo ship", 4, 150.Percent()));
            foreach (CargoShipProto tier in new[] { tier1, tier2 })
            {
                CargoShipV2 ship = Add(em, new CargoShipV2(tier));
                // Each ship gets as many modules as its proto's maximum, with iron ore in even
                // slots and coal in odd ones. Four slots give iron ore, coal, iron ore, coal.
                for (int i = 0; i < tier.MaximumModulesCount; i++) ship.AddModule(module, i % 2 == 0 ? ironOre : coal);
            }

            Add(em, new Shipyard(db.Add(new ShipyardProto("Shipyard", "Shipyard", new Quantity(1000)))));

            // Takes iron ore and coal and gives iron. Both machines below share this one proto.
            var smelter = db.Add(new MachineProto("Smelter", "Smelter",
                new[] { new ProductQuantity(ironOre, new Quantity(20)), new ProductQuantity(coal, new Quantity(10)) },
                new[] { new ProductQuantity(iron, new Quantity(8)) }));
            Add(em, new Machine(smelter));
            Add(em, new Machine(smelter));
        }

        /// <summary>
        /// Only id, name, form and capacity differ between storage protos; the other two figures
        /// are the same for all.
        /// </summary>
        private static StorageProto AddStorage(ProtosDb db, string id, string name, ProductType form, int capacity)
        {
            return db.Add(new StorageProto(id, name, form, new Quantity(capacity), new Quantity(5), new Duration(3)));
        }

        /// <summary>
        /// Returns the entity as its own type, so a call can go straight on to AssignProduct.
        /// </summary>
        private static T Add<T>(EntitiesManager em, T entity) where T : EntityBase => em.Add(entity);
    }
}
