// Stand-in for the game's API (Mafi.Core.Buildings.Cargo.Ships, Mafi.Core.Buildings.Shipyard):
// cargo ships with their modules (module capacity scaled by the ship's multiplier) and the
// shipyard with its cargo capacity. Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Buildings.Cargo.Ships.Modules;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.Cargo.Ships
{
    /// <summary>A cargo ship tier.</summary>
    public class CargoShipProto : EntityProto, IProtoWithIcon
    {
        public int MaximumModulesCount;
        /// <summary>Each module of this ship holds its proto Capacity scaled by this.</summary>
        public Percent CapacityMultiplier;

        public CargoShipProto(string id, string name, int maximumModulesCount, Percent capacityMultiplier)
            : base(id, name)
        {
            MaximumModulesCount = maximumModulesCount;
            CapacityMultiplier = capacityMultiplier;
        }
    }

    /// <summary>A cargo ship: MaximumModulesCount slots, empty until AddModule fills them.</summary>
    public class CargoShipV2 : EntityBase
    {
        private readonly Option<CargoShipModule>[] m_modules;

        public CargoShipV2(CargoShipProto prototype) : base(prototype)
        {
            m_modules = new Option<CargoShipModule>[Math.Max(0, prototype.MaximumModulesCount)];
        }

        public CargoShipProto Prototype => (CargoShipProto)PrototypeBase;

        /// <summary>One entry per slot; empty slots are None.</summary>
        public IReadOnlyList<Option<CargoShipModule>> Modules => m_modules;

        /// <summary>
        /// Puts a new module in the first free slot. With a product the module gets a buffer for
        /// it, sized by the module's initialization.
        /// </summary>
        public CargoShipModule AddModule(CargoShipModuleProto moduleProto, ProductProto product = null)
        {
            int slot = Array.FindIndex(m_modules, m => m.IsNone);
            if (slot < 0) throw new InvalidOperationException("All " + m_modules.Length + " module slots of " + this + " are taken.");
            var module = new CargoShipModule(this, moduleProto, product);
            m_modules[slot] = module;
            return module;
        }
    }
}

namespace Mafi.Core.Buildings.Cargo.Ships.Modules
{
    public class CargoShipModuleProto : Proto, IProtoWithIcon
    {
        /// <summary>Capacity before the ship's CapacityMultiplier.</summary>
        public Quantity Capacity;

        public CargoShipModuleProto(string id, string name, Quantity capacity) : base(id, name)
        {
            Capacity = capacity;
        }
    }

    /// <summary>A module of a cargo ship; its buffer holds one product up to Capacity.</summary>
    public class CargoShipModule
    {
        public readonly CargoShipV2 CargoShip;
        public readonly CargoShipModuleProto Prototype;
        private Option<ProductBuffer> m_buffer;

        public CargoShipModule(CargoShipV2 cargoShip, CargoShipModuleProto prototype, ProductProto product = null)
        {
            CargoShip = cargoShip ?? throw new ArgumentNullException(nameof(cargoShip));
            Prototype = prototype ?? throw new ArgumentNullException(nameof(prototype));
            if (product != null)
                m_buffer = new ProductBuffer(Quantity.Zero, product);
            initSelf();
        }

        /// <summary>The module proto's Capacity scaled by the ship proto's CapacityMultiplier.</summary>
        public Quantity Capacity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Prototype.Capacity.ScaledBy(CargoShip.Prototype.CapacityMultiplier); }
        }

        public Option<ProductBuffer> Buffer => m_buffer;

        /// <summary>Host-facing: the player picks the module's product.</summary>
        public bool AssignProduct(ProductProto product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            if (m_buffer.HasValue && m_buffer.Value.Product != product && !m_buffer.Value.IsEmpty) return false;
            assignProduct(product);
            return true;
        }

        /// <summary>A fresh buffer of Capacity for the product (the same product keeps its goods).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void assignProduct(ProductProto product)
        {
            if (m_buffer.HasValue && m_buffer.Value.Product == product)
                m_buffer.Value.ForceNewCapacityTo(Capacity);
            else
                m_buffer = new ProductBuffer(Capacity, product);
        }

        /// <summary>Sizes the buffer, if any, to Capacity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void initSelf()
        {
            if (m_buffer.HasValue)
                m_buffer.Value.ForceNewCapacityTo(Capacity);
        }
    }
}

namespace Mafi.Core.Buildings.Shipyard
{
    public class ShipyardProto : StaticEntityProto, IProtoWithIcon
    {
        /// <summary>How much cargo the shipyard holds; shared by every shipyard.</summary>
        public Quantity CargoCapacity;

        public ShipyardProto(string id, string name, Quantity cargoCapacity) : base(id, name)
        {
            CargoCapacity = cargoCapacity;
        }
    }

    public class Shipyard : StaticEntityBase
    {
        public Shipyard(ShipyardProto prototype) : base(prototype)
        {
        }

        public ShipyardProto Prototype => (ShipyardProto)PrototypeBase;

        /// <summary>Read from the proto each time, so a proto change shows at once.</summary>
        public Quantity CargoCapacity => Prototype.CargoCapacity;
    }
}
