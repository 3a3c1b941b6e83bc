// Stand-in for the game's API (Mafi.Core.Prototypes, Mafi.Core.Products, Mafi.Core): protos,
// the proto database, products, product types and product quantities.
// Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Products;
using Mafi.Localization;

namespace Mafi.Core.Prototypes
{
    public interface IProto
    {
        Proto.ID Id { get; }
        Proto.Str Strings { get; }
    }

    /// <summary>A proto that the UI can show with an icon (every proto Storage++ lists).</summary>
    public interface IProtoWithIcon : IProto
    {
    }

    /// <summary>
    /// Game data shared by every instance of a kind (a storage type, a product...). Protos are
    /// compared by reference.
    /// </summary>
    public abstract class Proto : IProto
    {
        public readonly struct ID : IEquatable<ID>
        {
            public readonly string Value;

            public ID(string value)
            {
                Value = value;
            }

            public static bool operator ==(ID a, ID b) => string.Equals(a.Value, b.Value, StringComparison.Ordinal);
            public static bool operator !=(ID a, ID b) => !(a == b);

            public bool Equals(ID other) => this == other;
            public override bool Equals(object obj) => obj is ID id && this == id;
            public override int GetHashCode() => Value == null ? 0 : StringComparer.Ordinal.GetHashCode(Value);
            public override string ToString() => Value;
        }

        public readonly struct Str
        {
            public readonly LocStr Name;

            public Str(LocStr name)
            {
                Name = name;
            }
        }

        /// <param name="id">Unique id, e.g. "StorageLoose".</param>
        /// <param name="name">Display name, already in the player's language.</param>
        protected Proto(string id, string name)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("A proto needs an id.", nameof(id));
            Id = new ID(id);
            Strings = new Str(LocalizationManager.CreateAlreadyLocalizedStr(id + "__name", name ?? id));
        }

        public ID Id { get; }
        public Str Strings { get; }

        public override string ToString() => Id.Value;
    }

    /// <summary>Every registered proto, in the order they were added.</summary>
    public sealed class ProtosDb
    {
        private readonly List<Proto> m_protos = new List<Proto>();
        private readonly Dictionary<Proto.ID, Proto> m_byId = new Dictionary<Proto.ID, Proto>();

        /// <summary>Host-facing: registers a proto; ids must be unique.</summary>
        public T Add<T>(T proto) where T : Proto
        {
            if (proto == null) throw new ArgumentNullException(nameof(proto));
            if (m_byId.ContainsKey(proto.Id)) throw new InvalidOperationException("Proto '" + proto.Id + "' is already registered.");
            m_byId.Add(proto.Id, proto);
            m_protos.Add(proto);
            return proto;
        }

        public IEnumerable<T> All<T>() where T : class => m_protos.OfType<T>().ToList();

        public IEnumerable<Proto> All(Type type) => m_protos.Where(p => type != null && type.IsInstanceOfType(p)).ToList();

        public bool TryGetProto<T>(Proto.ID id, out T proto) where T : Proto
        {
            proto = m_byId.TryGetValue(id, out Proto p) ? p as T : null;
            return proto != null;
        }
    }

    /// <summary>Handed to IMod.RegisterPrototypes; gives access to the proto database.</summary>
    public sealed class ProtoRegistrator
    {
        public ProtoRegistrator(ProtosDb protosDb)
        {
            PrototypesDb = protosDb ?? throw new ArgumentNullException(nameof(protosDb));
        }

        public ProtosDb PrototypesDb { get; }
    }
}

namespace Mafi.Core.Products
{
    using Mafi.Core.Prototypes;

    /// <summary>The form of a product (e.g. "Unit", "Loose", "Fluid"); ToString gives the form name.</summary>
    public readonly struct ProductType : IEquatable<ProductType>
    {
        public readonly string Id;

        public ProductType(string id)
        {
            Id = id;
        }

        public static bool operator ==(ProductType a, ProductType b) => string.Equals(a.Id, b.Id, StringComparison.Ordinal);
        public static bool operator !=(ProductType a, ProductType b) => !(a == b);

        public bool Equals(ProductType other) => this == other;
        public override bool Equals(object obj) => obj is ProductType t && this == t;
        public override int GetHashCode() => Id == null ? 0 : StringComparer.Ordinal.GetHashCode(Id);
        public override string ToString() => Id;
    }

    public class ProductProto : Proto, IProtoWithIcon
    {
        /// <summary>The placeholder product of the game; never a real product.</summary>
        public static readonly ProductProto Phantom = new ProductProto("__PHANTOM__", "Phantom", new ProductType("Phantom"), isExcludedFromStats: true, isStorable: false);

        public readonly ProductType Type;
        public readonly bool IsExcludedFromStats;
        /// <summary>Storages take only storable products (a storage proto refuses the others).</summary>
        public readonly bool IsStorable;

        public ProductProto(string id, string name, ProductType type, bool isExcludedFromStats = false, bool isStorable = true)
            : base(id, name)
        {
            Type = type;
            IsExcludedFromStats = isExcludedFromStats;
            IsStorable = isStorable;
        }
    }
}

namespace Mafi.Core
{
    using Mafi.Core.Products;

    public readonly struct ProductQuantity
    {
        public readonly ProductProto Product;
        public readonly Quantity Quantity;

        public ProductQuantity(ProductProto product, Quantity quantity)
        {
            Product = product;
            Quantity = quantity;
        }

        public override string ToString() => Quantity + " " + Product?.Id.Value;
    }
}
