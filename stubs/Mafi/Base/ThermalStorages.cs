// Stand-in for the game's API (Mafi.Base.Prototypes.Buildings.ThermalStorages): thermal storages,
// whose heat capacity follows the product assigned to them. Written from the mod's callers; not
// the real API.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Base.Prototypes.Buildings.ThermalStorages
{
    public class ThermalStorageProto : StaticEntityProto, IProtoWithIcon
    {
        public class ProductData
        {
            /// <summary>Heat needed for one unit of the product.</summary>
            public int HeatConsumedPerOneOutput;

            public ProductData(int heatConsumedPerOneOutput)
            {
                HeatConsumedPerOneOutput = heatConsumedPerOneOutput;
            }
        }

        /// <summary>Capacity in units of product; the heat capacity is this times the product's heat per unit.</summary>
        public Quantity Capacity;
        public IReadOnlyDictionary<ProductProto, ProductData> SupportedProducts;

        public ThermalStorageProto(string id, string name, Quantity capacity, IDictionary<ProductProto, ProductData> supportedProducts)
            : base(id, name)
        {
            Capacity = capacity;
            SupportedProducts = new Dictionary<ProductProto, ProductData>(supportedProducts ?? new Dictionary<ProductProto, ProductData>());
        }
    }

    /// <summary>Stores heat for one assigned product; no heat capacity until a product is assigned.</summary>
    public class ThermalStorage : StaticEntityBase
    {
        public ThermalStorage(ThermalStorageProto prototype) : base(prototype)
        {
        }

        public ThermalStorageProto Prototype => (ThermalStorageProto)PrototypeBase;

        public Quantity HeatCapacity { get; private set; }
        public Quantity HeatStored { get; private set; }
        public Option<ProductProto> AssignedProduct { get; private set; }

        /// <summary>Host-facing: assigns a product of SupportedProducts (false for any other).</summary>
        public bool AssignProduct(ProductProto product)
        {
            if (product == null || !Prototype.SupportedProducts.ContainsKey(product)) return false;
            assignProductInternal(product);
            return true;
        }

        /// <summary>Host-facing: stores what fits of the heat and returns the stored amount.</summary>
        public Quantity AddHeat(Quantity heat)
        {
            int added = Math.Max(0, Math.Min(heat.Value, HeatCapacity.Value - HeatStored.Value));
            HeatStored = new Quantity(HeatStored.Value + added);
            return new Quantity(added);
        }

        /// <summary>HeatCapacity = proto Capacity × the product's HeatConsumedPerOneOutput; HeatStored is kept within it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void assignProductInternal(ProductProto product)
        {
            ThermalStorageProto.ProductData data = Prototype.SupportedProducts[product];
            AssignedProduct = product;
            HeatCapacity = new Quantity(Prototype.Capacity.Value * data.HeatConsumedPerOneOutput);
            if (HeatStored > HeatCapacity)
                HeatStored = HeatCapacity;
        }
    }
}
