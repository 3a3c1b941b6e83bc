// Stand-in for the game's API (Mafi.Core.Buildings.Storages, Mafi.Core.Buildings.Cargo.Modules):
// storages and cargo depot modules with their protos — capacity, transfer limits, the product a
// storage holds, upgrades in place (TryReplaceSelf) and copy/paste of settings.
// Written from the mod's callers; not the real API.
using System;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.Storages
{
    public abstract class StorageBaseProto : StaticEntityProto, IProtoWithIcon
    {
        public Quantity Capacity;
        /// <summary>At most this much moves in or out per TransferLimitDuration.</summary>
        public Quantity TransferLimit;
        public Duration TransferLimitDuration;

        protected StorageBaseProto(string id, string name, Quantity capacity, Quantity transferLimit, Duration transferLimitDuration)
            : base(id, name)
        {
            Capacity = capacity;
            TransferLimit = transferLimit;
            TransferLimitDuration = transferLimitDuration;
        }

        protected static PartialQuantity PerTick(Quantity quantity, Duration duration)
        {
            return quantity.AsPartial / Math.Max(1, duration.Ticks);
        }
    }

    /// <summary>
    /// A building that holds one product at a time, up to Capacity. It starts at its proto's
    /// Capacity; ForceNewCapacityTo changes it for this building only.
    /// </summary>
    public abstract class StorageBase : StaticEntityBase
    {
        protected StorageBase(StorageBaseProto prototype) : base(prototype)
        {
            Capacity = prototype.Capacity;
        }

        public StorageBaseProto Prototype => (StorageBaseProto)PrototypeBase;

        public Quantity Capacity { get; private set; }
        public Option<ProductProto> StoredProduct { get; private set; }
        public Quantity CurrentQuantity { get; private set; }

        public bool IsEmpty => CurrentQuantity.IsZero;

        /// <summary>Sets this building's capacity; goods above it stay stored.</summary>
        protected void ForceNewCapacityTo(Quantity newCapacity)
        {
            Capacity = new Quantity(Math.Max(0, newCapacity.Value));
        }

        /// <summary>Stores what fits of the stored product and returns the stored amount.</summary>
        public Quantity StoreAsMuchAs(Quantity quantity)
        {
            if (StoredProduct.IsNone) return Quantity.Zero;
            int stored = Math.Max(0, Math.Min(quantity.Value, Capacity.Value - CurrentQuantity.Value));
            CurrentQuantity = new Quantity(CurrentQuantity.Value + stored);
            return new Quantity(stored);
        }

        public Quantity RemoveAsMuchAs(Quantity quantity)
        {
            int removed = Math.Max(0, Math.Min(quantity.Value, CurrentQuantity.Value));
            CurrentQuantity = new Quantity(CurrentQuantity.Value - removed);
            return new Quantity(removed);
        }

        /// <summary>Sets the stored product; a different product drops what was stored.</summary>
        protected void SetStoredProduct(Option<ProductProto> product)
        {
            if (StoredProduct.ValueOrNull != product.ValueOrNull)
                CurrentQuantity = Quantity.Zero;
            StoredProduct = product;
        }
    }

    public class StorageProto : StorageBaseProto
    {
        /// <summary>The form of product it holds (Unit, Loose, Fluid...); None takes no product.</summary>
        public readonly Option<Products.ProductType> ProductType;

        public StorageProto(string id, string name, Option<Products.ProductType> productType, Quantity capacity,
            Quantity transferLimit, Duration transferLimitDuration)
            : base(id, name, capacity, transferLimit, transferLimitDuration)
        {
            ProductType = productType;
            ThroughputPerTick = PerTick(transferLimit, transferLimitDuration);
        }

        /// <summary>TransferLimit / TransferLimitDuration, computed when the proto is made.</summary>
        public PartialQuantity ThroughputPerTick { get; private set; }

        /// <summary>Storable products of the proto's own product type.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsProductSupported(ProductProto product)
        {
            return product != null && ProductType.HasValue && product.Type.Equals(ProductType.Value) && product.IsStorable;
        }
    }

    public class Storage : StorageBase
    {
        private const string CONFIG_PRODUCT = "Product";

        public Storage(StorageProto prototype) : base(prototype)
        {
        }

        public new StorageProto Prototype => (StorageProto)PrototypeBase;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsProductSupported(ProductProto product)
        {
            return Prototype.IsProductSupported(product);
        }

        /// <summary>
        /// Assigns the product this storage holds when IsProductSupported accepts it and the
        /// storage is empty (or already holds it). Null clears an empty storage.
        /// </summary>
        public bool AssignProduct(ProductProto product)
        {
            if (product == StoredProduct.ValueOrNull) return true;
            if (!IsEmpty) return false;
            if (product != null && !IsProductSupported(product)) return false;
            SetStoredProduct(product);
            return true;
        }

        /// <summary>
        /// Upgrades in place to another storage proto: the id stays, the capacity becomes the new
        /// proto's, the stored product stays only when IsProductSupported (now asking the new
        /// proto) accepts it, else it and its goods are dropped. Raises OnUpgradeJustPerformed
        /// with the previous proto. False (and nothing changes) for null or the same proto.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryReplaceSelf(StorageProto newProto)
        {
            if (newProto == null || newProto == Prototype) return false;
            StorageProto previous = Prototype;
            SetPrototype(newProto);
            ForceNewCapacityTo(newProto.Capacity);
            if (StoredProduct.HasValue && !IsProductSupported(StoredProduct.Value))
                SetStoredProduct(Option<ProductProto>.None);
            Manager?.RaiseUpgradeJustPerformed(this, previous);
            return true;
        }

        /// <summary>Host-facing copy tool: the settings of this storage.</summary>
        public EntityConfigData CopyConfig()
        {
            var data = new EntityConfigData();
            AddToConfigInternal(data);
            return data;
        }

        /// <summary>Host-facing paste tool: applies copied settings to this storage.</summary>
        public void PasteConfig(EntityConfigData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            ApplyConfigInternal(data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void AddToConfigInternal(EntityConfigData data)
        {
            data.SetProto(CONFIG_PRODUCT, StoredProduct.ValueOrNull);
        }

        /// <summary>Assigns the copied product when this storage supports it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ApplyConfigInternal(EntityConfigData data)
        {
            Option<ProductProto> product = data.GetProto<ProductProto>(CONFIG_PRODUCT);
            if (product.HasValue)
                AssignProduct(product.Value);
        }
    }
}

namespace Mafi.Core.Buildings.Cargo.Modules
{
    using Mafi.Core.Buildings.Storages;

    public class CargoDepotModuleProto : StorageBaseProto
    {
        /// <summary>A ship exchange moves QuantityPerExchange every DurationPerExchange.</summary>
        public Quantity QuantityPerExchange;
        public Duration DurationPerExchange;

        public CargoDepotModuleProto(string id, string name, Quantity capacity, Quantity transferLimit, Duration transferLimitDuration,
            Quantity quantityPerExchange, Duration durationPerExchange)
            : base(id, name, capacity, transferLimit, transferLimitDuration)
        {
            QuantityPerExchange = quantityPerExchange;
            DurationPerExchange = durationPerExchange;
            ThroughputPerTick = PerTick(quantityPerExchange, durationPerExchange);
        }

        /// <summary>QuantityPerExchange / DurationPerExchange, computed when the proto is made.</summary>
        public PartialQuantity ThroughputPerTick { get; private set; }
    }

    /// <summary>A module of a cargo depot that buffers goods for ships.</summary>
    public class CargoDepotModule : StorageBase
    {
        public CargoDepotModule(CargoDepotModuleProto prototype) : base(prototype)
        {
        }

        public new CargoDepotModuleProto Prototype => (CargoDepotModuleProto)PrototypeBase;

        /// <summary>Sets the product the module buffers; only while it is empty.</summary>
        public bool AssignProduct(ProductProto product)
        {
            if (product == StoredProduct.ValueOrNull) return true;
            if (!IsEmpty) return false;
            SetStoredProduct(product);
            return true;
        }
    }
}
