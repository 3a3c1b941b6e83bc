// Stand-in for the game's API (Mafi.Core.Buildings.OreSorting, Mafi.Core.Factory.Machines): the
// ore sorting plant (input capacity and one output buffer per sorted product) and machines with
// their input and output buffers. Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Buildings.OreSorting
{
    public class OreSortingPlantProto : StaticEntityProto, IProtoWithIcon
    {
        /// <summary>Capacity of the unsorted input.</summary>
        public Quantity InputBufferCapacity;
        /// <summary>Capacity of each sorted product's output buffer.</summary>
        public Quantity OutputBuffersCapacity;
        /// <summary>The products the plant sorts the ore into.</summary>
        public readonly IReadOnlyList<ProductProto> SortedProducts;

        public OreSortingPlantProto(string id, string name, Quantity inputBufferCapacity, Quantity outputBuffersCapacity,
            IEnumerable<ProductProto> sortedProducts)
            : base(id, name)
        {
            InputBufferCapacity = inputBufferCapacity;
            OutputBuffersCapacity = outputBuffersCapacity;
            SortedProducts = (sortedProducts ?? Enumerable.Empty<ProductProto>()).ToList();
        }
    }

    public class OreSortingPlant : StaticEntityBase
    {
        public class OreSortingPlantProductData
        {
            public ProductBuffer Buffer;

            public OreSortingPlantProductData(ProductBuffer buffer)
            {
                Buffer = buffer;
            }
        }

        private readonly Dictionary<ProductProto, OreSortingPlantProductData> m_productsData = new Dictionary<ProductProto, OreSortingPlantProductData>();

        /// <summary>Capacity comes from InputBufferCapacity, each output buffer from OutputBuffersCapacity, when built.</summary>
        public OreSortingPlant(OreSortingPlantProto prototype) : base(prototype)
        {
            Capacity = prototype.InputBufferCapacity;
            foreach (ProductProto product in prototype.SortedProducts)
                m_productsData[product] = new OreSortingPlantProductData(new ProductBuffer(prototype.OutputBuffersCapacity, product));
        }

        public OreSortingPlantProto Prototype => (OreSortingPlantProto)PrototypeBase;

        /// <summary>Capacity of the unsorted input.</summary>
        public Quantity Capacity { get; private set; }

        /// <summary>One entry per sorted product, holding its output buffer.</summary>
        public IReadOnlyDictionary<ProductProto, OreSortingPlantProductData> ProductsData => m_productsData;
    }
}

namespace Mafi.Core.Factory.Machines
{
    public class MachineProto : StaticEntityProto, IProtoWithIcon
    {
        /// <summary>Each input product with the base capacity of its buffer.</summary>
        public readonly IReadOnlyList<ProductQuantity> InputBuffers;
        /// <summary>Each output product with the base capacity of its buffer.</summary>
        public readonly IReadOnlyList<ProductQuantity> OutputBuffers;

        public MachineProto(string id, string name, IEnumerable<ProductQuantity> inputBuffers, IEnumerable<ProductQuantity> outputBuffers)
            : base(id, name)
        {
            InputBuffers = (inputBuffers ?? Enumerable.Empty<ProductQuantity>()).ToList();
            OutputBuffers = (outputBuffers ?? Enumerable.Empty<ProductQuantity>()).ToList();
        }
    }

    /// <summary>A machine; its buffers get their capacity from the proto's base figures when built.</summary>
    public class Machine : StaticEntityBase
    {
        public class MachineInputBuffer : ProductBuffer
        {
            public readonly Machine Machine;

            public MachineInputBuffer(Machine machine, ProductProto product) : base(Quantity.Zero, product)
            {
                Machine = machine;
            }

            /// <summary>Sets the capacity to the machine's base figure for this input.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void UpdateCapacity()
            {
                ForceNewCapacityTo(Machine.baseCapacityOf(Machine.Prototype.InputBuffers, Product));
            }
        }

        public class MachineOutputBuffer : ProductBuffer
        {
            public readonly Machine Machine;

            public MachineOutputBuffer(Machine machine, ProductProto product) : base(Quantity.Zero, product)
            {
                Machine = machine;
            }

            /// <summary>Sets the capacity to the machine's base figure for this output.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void UpdateCapacity()
            {
                ForceNewCapacityTo(Machine.baseCapacityOf(Machine.Prototype.OutputBuffers, Product));
            }
        }

        private readonly List<MachineInputBuffer> m_inputBuffers = new List<MachineInputBuffer>();
        private readonly List<MachineOutputBuffer> m_outputBuffers = new List<MachineOutputBuffer>();

        public Machine(MachineProto prototype) : base(prototype)
        {
            foreach (ProductQuantity pq in prototype.InputBuffers)
            {
                var buffer = new MachineInputBuffer(this, pq.Product);
                m_inputBuffers.Add(buffer);
                buffer.UpdateCapacity();
            }
            foreach (ProductQuantity pq in prototype.OutputBuffers)
            {
                var buffer = new MachineOutputBuffer(this, pq.Product);
                m_outputBuffers.Add(buffer);
                buffer.UpdateCapacity();
            }
        }

        public MachineProto Prototype => (MachineProto)PrototypeBase;

        public IReadOnlyList<MachineInputBuffer> InputBuffers => m_inputBuffers;
        public IReadOnlyList<MachineOutputBuffer> OutputBuffers => m_outputBuffers;

        private static Quantity baseCapacityOf(IReadOnlyList<ProductQuantity> buffers, ProductProto product)
        {
            foreach (ProductQuantity pq in buffers)
            {
                if (pq.Product == product) return pq.Quantity;
            }
            return Quantity.Zero;
        }
    }
}
