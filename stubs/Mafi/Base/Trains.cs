// Stand-in for the game's API (Mafi.Base.Prototypes.Trains): train station cargo modules (capacity
// scaled by the game-wide trains capacity multiplier) and fuel modules (primary, secondary and
// waste buffers). Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Base.Prototypes.Trains
{
    public class TrainStationModuleProto : StaticEntityProto, IProtoWithIcon
    {
        /// <summary>Capacity of the module's buffer before the trains capacity multiplier.</summary>
        public Quantity Capacity;
        /// <summary>A transfer moves TransferQuantity every TransferPeriod.</summary>
        public Quantity TransferQuantity;
        public Duration TransferPeriod;

        public TrainStationModuleProto(string id, string name, Quantity capacity, Quantity transferQuantity, Duration transferPeriod)
            : base(id, name)
        {
            Capacity = capacity;
            TransferQuantity = transferQuantity;
            TransferPeriod = transferPeriod;
            ThroughputPerTick = transferQuantity.AsPartial / Math.Max(1, transferPeriod.Ticks);
        }

        /// <summary>TransferQuantity / TransferPeriod, computed when the proto is made.</summary>
        public PartialQuantity ThroughputPerTick { get; private set; }
    }

    /// <summary>
    /// A cargo module of a train station. Capacity = proto Capacity scaled by the trains capacity
    /// multiplier, recomputed whenever the multiplier changes; the buffer (once a product is
    /// assigned) follows it.
    /// </summary>
    public class TrainStationModule : StaticEntityBase
    {
        private readonly GameProperty<Percent> m_trainsCapacityMultiplier;
        private Option<ProductBuffer> m_buffer;

        /// <param name="trainsCapacityMultiplier">The game-wide multiplier (share one between modules); null gives a fixed 100%.</param>
        public TrainStationModule(TrainStationModuleProto prototype, GameProperty<Percent> trainsCapacityMultiplier = null)
            : base(prototype)
        {
            m_trainsCapacityMultiplier = trainsCapacityMultiplier ?? new GameProperty<Percent>(Percent.Hundred);
            m_trainsCapacityMultiplier.OnChange += onCapacityMultChanged;
            onCapacityMultChanged(m_trainsCapacityMultiplier.Value);
        }

        public TrainStationModuleProto Prototype => (TrainStationModuleProto)PrototypeBase;

        public Quantity Capacity { get; private set; }

        public Option<ProductBuffer> Buffer => m_buffer;

        /// <summary>Host-facing: the product the module handles; a buffer of Capacity for it.</summary>
        public bool AssignProduct(ProductProto product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            if (m_buffer.HasValue && m_buffer.Value.Product == product) return true;
            if (m_buffer.HasValue && !m_buffer.Value.IsEmpty) return false;
            m_buffer = new ProductBuffer(Capacity, product);
            return true;
        }

        /// <summary>
        /// Host-facing upgrade (e.g. to the electric twin): the id stays, the capacity is
        /// recomputed from the new proto, and OnUpgradeJustPerformed is raised with the previous
        /// proto. False for null or the same proto.
        /// </summary>
        public bool TryReplaceSelf(TrainStationModuleProto newProto)
        {
            if (newProto == null || newProto == Prototype) return false;
            TrainStationModuleProto previous = Prototype;
            SetPrototype(newProto);
            onCapacityMultChanged(m_trainsCapacityMultiplier.Value);
            Manager?.RaiseUpgradeJustPerformed(this, previous);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onCapacityMultChanged(Percent multiplier)
        {
            Capacity = Prototype.Capacity.ScaledBy(multiplier);
            if (m_buffer.HasValue)
                m_buffer.Value.ForceNewCapacityTo(Capacity);
        }
    }

    public class TrainStationFuelProto : StaticEntityProto, IProtoWithIcon
    {
        /// <summary>One fuel a train can take here: its product, plus an optional secondary product and waste.</summary>
        public class FuelDefinition
        {
            public ProductQuantity PrimaryProduct;
            public Option<ProductQuantity> SecondaryProduct;
            public Option<ProductQuantity> WasteProduct;

            public FuelDefinition(ProductQuantity primaryProduct, Option<ProductQuantity> secondaryProduct = default,
                Option<ProductQuantity> wasteProduct = default)
            {
                PrimaryProduct = primaryProduct;
                SecondaryProduct = secondaryProduct;
                WasteProduct = wasteProduct;
            }
        }

        /// <summary>A refuel moves one fuel definition's quantities every TransferPeriod.</summary>
        public Duration TransferPeriod;

        public TrainStationFuelProto(string id, string name, IEnumerable<FuelDefinition> allowedFuels, Duration transferPeriod)
            : base(id, name)
        {
            AllowedFuels = new ImmutableArray<FuelDefinition>(allowedFuels);
            if (AllowedFuels.IsEmpty) throw new ArgumentException("A fuel module needs at least one fuel.", nameof(allowedFuels));
            TransferPeriod = transferPeriod;
        }

        public ImmutableArray<FuelDefinition> AllowedFuels { get; }
    }

    /// <summary>
    /// A fuel module of a train station. It buffers the selected fuel (the first allowed one until
    /// SelectFuel): each buffer holds exactly one fuel definition's quantity of its product
    /// (factor 1), so a new module's primary buffer holds AllowedFuels[0].PrimaryProduct's quantity.
    /// </summary>
    public class TrainStationFuel : StaticEntityBase
    {
        private Option<ProductBuffer> m_primaryBuffer;
        private Option<ProductBuffer> m_secondaryBuffer;
        private Option<ProductBuffer> m_wasteBuffer;

        public TrainStationFuel(TrainStationFuelProto prototype) : base(prototype)
        {
            SelectFuel(0);
        }

        public TrainStationFuelProto Prototype => (TrainStationFuelProto)PrototypeBase;

        public TrainStationFuelProto.FuelDefinition SelectedFuel { get; private set; }

        public Option<ProductBuffer> PrimaryBuffer => m_primaryBuffer;
        public Option<ProductBuffer> SecondaryBuffer => m_secondaryBuffer;
        public Option<ProductBuffer> WasteBuffer => m_wasteBuffer;

        /// <summary>Capacity of the primary fuel buffer (what the inspector shows).</summary>
        public Quantity PrimaryBufferCapacity => m_primaryBuffer.HasValue ? m_primaryBuffer.Value.Capacity : Quantity.Zero;

        /// <summary>Host-facing: switches to AllowedFuels[index]; new buffers, sized from the proto.</summary>
        public void SelectFuel(int index)
        {
            TrainStationFuelProto.FuelDefinition fuel = Prototype.AllowedFuels[index];
            SelectedFuel = fuel;
            m_primaryBuffer = new ProductBuffer(Quantity.Zero, fuel.PrimaryProduct.Product);
            m_secondaryBuffer = fuel.SecondaryProduct.HasValue ? new ProductBuffer(Quantity.Zero, fuel.SecondaryProduct.Value.Product) : Option<ProductBuffer>.None;
            m_wasteBuffer = fuel.WasteProduct.HasValue ? new ProductBuffer(Quantity.Zero, fuel.WasteProduct.Value.Product) : Option<ProductBuffer>.None;
            refreshBufferCapacities();
        }

        /// <summary>Each buffer's capacity = the selected fuel definition's quantity for it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void refreshBufferCapacities()
        {
            TrainStationFuelProto.FuelDefinition fuel = SelectedFuel;
            if (fuel == null) return;
            if (m_primaryBuffer.HasValue)
                m_primaryBuffer.Value.ForceNewCapacityTo(fuel.PrimaryProduct.Quantity);
            if (m_secondaryBuffer.HasValue && fuel.SecondaryProduct.HasValue)
                m_secondaryBuffer.Value.ForceNewCapacityTo(fuel.SecondaryProduct.Value.Quantity);
            if (m_wasteBuffer.HasValue && fuel.WasteProduct.HasValue)
                m_wasteBuffer.Value.ForceNewCapacityTo(fuel.WasteProduct.Value.Quantity);
        }
    }
}
