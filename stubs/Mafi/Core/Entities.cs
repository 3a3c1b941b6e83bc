// Stand-in for the game's API (Mafi.Core.Entities, Mafi.Core.Entities.Static): entity ids, entity
// and static-entity bases, the entities manager with its upgrade event, the entity config used by
// copy/paste, and ProductBuffer. Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Entities
{
    /// <summary>An entity's id; 0 means not yet added to an EntitiesManager.</summary>
    public readonly struct EntityId : IEquatable<EntityId>
    {
        public readonly int Value;

        public EntityId(int value)
        {
            Value = value;
        }

        public bool IsValid => Value > 0;

        public static bool operator ==(EntityId a, EntityId b) => a.Value == b.Value;
        public static bool operator !=(EntityId a, EntityId b) => a.Value != b.Value;

        public bool Equals(EntityId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is EntityId id && id.Value == Value;
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public interface IEntityProto : IProto
    {
    }

    public abstract class EntityProto : Proto, IEntityProto
    {
        protected EntityProto(string id, string name) : base(id, name)
        {
        }
    }

    public interface IEntity
    {
        EntityId Id { get; }
        EntityProto Prototype { get; }
    }

    /// <summary>
    /// Base of every entity in this stand-in. The id is given by EntitiesManager.Add; the concrete
    /// classes expose their proto through a typed Prototype property.
    /// </summary>
    public abstract class EntityBase : IEntity
    {
        private EntityProto m_prototype;

        protected EntityBase(EntityProto prototype)
        {
            m_prototype = prototype ?? throw new ArgumentNullException(nameof(prototype));
        }

        public EntityId Id { get; private set; }

        EntityProto IEntity.Prototype => m_prototype;

        /// <summary>The manager this entity was added to, if any.</summary>
        internal EntitiesManager Manager { get; set; }

        protected EntityProto PrototypeBase => m_prototype;

        /// <summary>Swaps the proto (an upgrade); the id stays.</summary>
        protected void SetPrototype(EntityProto prototype)
        {
            m_prototype = prototype ?? throw new ArgumentNullException(nameof(prototype));
        }

        internal void AssignId(EntityId id)
        {
            Id = id;
        }

        public override string ToString() => GetType().Name + "#" + Id.Value + " (" + m_prototype.Id.Value + ")";
    }

    public interface IEntitiesManager
    {
        /// <summary>Every added entity that is a T, in the order they were added (a snapshot).</summary>
        IEnumerable<T> GetAllEntitiesOfType<T>();

        /// <summary>Raised after an entity replaced its proto in place: (entity, previous proto).</summary>
        IEvent<IEntity, IEntityProto> OnUpgradeJustPerformed { get; }
    }

    /// <summary>Host-facing: holds the entities of the running game and gives them their ids.</summary>
    public sealed class EntitiesManager : IEntitiesManager
    {
        private readonly List<EntityBase> m_entities = new List<EntityBase>();
        private readonly Event<IEntity, IEntityProto> m_onUpgradeJustPerformed = new Event<IEntity, IEntityProto>();
        private int m_nextId = 1;

        public IEvent<IEntity, IEntityProto> OnUpgradeJustPerformed => m_onUpgradeJustPerformed;

        public int Count => m_entities.Count;

        /// <summary>
        /// Adds the entity. Without an id it gets the next free one (1, 2, 3... in the order of
        /// adding, so rebuilding a save the same way gives the same ids); a given id must be free.
        /// </summary>
        public T Add<T>(T entity, EntityId id = default) where T : EntityBase
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (entity.Manager != null) throw new InvalidOperationException(entity + " was already added.");
            if (id.Value <= 0)
                id = new EntityId(m_nextId);
            else if (m_entities.Any(e => e.Id == id))
                throw new InvalidOperationException("Entity id " + id + " is already used.");
            m_nextId = Math.Max(m_nextId, id.Value + 1);
            entity.AssignId(id);
            entity.Manager = this;
            m_entities.Add(entity);
            return entity;
        }

        public bool Remove(EntityBase entity)
        {
            if (entity == null || !m_entities.Remove(entity)) return false;
            entity.Manager = null;
            return true;
        }

        public bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity
        {
            entity = m_entities.FirstOrDefault(e => e.Id == id) as T;
            return entity != null;
        }

        public IEnumerable<T> GetAllEntitiesOfType<T>() => m_entities.OfType<T>().ToList();

        internal void RaiseUpgradeJustPerformed(IEntity entity, IEntityProto previousProto)
        {
            m_onUpgradeJustPerformed.Invoke(entity, previousProto);
        }
    }

    /// <summary>
    /// Settings of one entity, as copied by the copy tool, blueprints and prefabs, and pasted onto
    /// another entity.
    /// </summary>
    public sealed class EntityConfigData
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public void SetInt(string key, int value)
        {
            m_values[key] = value;
        }

        public int? GetInt(string key)
        {
            return m_values.TryGetValue(key, out object v) && v is int i ? i : (int?)null;
        }

        public void SetProto(string key, Proto proto)
        {
            if (proto == null) m_values.Remove(key);
            else m_values[key] = proto;
        }

        public Option<T> GetProto<T>(string key) where T : Proto
        {
            return m_values.TryGetValue(key, out object v) ? v as T : null;
        }

        public IEnumerable<string> Keys => m_values.Keys;
    }
}

namespace Mafi.Core.Entities.Static
{
    using Mafi.Core.Products;

    public abstract class StaticEntityProto : EntityProto
    {
        protected StaticEntityProto(string id, string name) : base(id, name)
        {
        }
    }

    /// <summary>An entity placed on the map (a building).</summary>
    public interface IStaticEntity : IEntity
    {
        new StaticEntityProto Prototype { get; }
    }

    public abstract class StaticEntityBase : EntityBase, IStaticEntity
    {
        protected StaticEntityBase(StaticEntityProto prototype) : base(prototype)
        {
        }

        StaticEntityProto IStaticEntity.Prototype => (StaticEntityProto)PrototypeBase;
    }

    /// <summary>
    /// Holds up to Capacity of one product. A capacity below the stored quantity keeps the stored
    /// goods; the buffer then takes nothing more until it is below capacity again.
    /// </summary>
    public class ProductBuffer
    {
        public ProductBuffer(Quantity capacity, ProductProto product)
        {
            Capacity = capacity;
            Product = product ?? throw new ArgumentNullException(nameof(product));
        }

        public ProductProto Product { get; }
        public Quantity Capacity { get; private set; }
        public Quantity Quantity { get; private set; }

        public Quantity FreeCapacity => new Quantity(Math.Max(0, Capacity.Value - Quantity.Value));
        public bool IsEmpty => Quantity.IsZero;
        public bool IsFull => Quantity >= Capacity;

        public void ForceNewCapacityTo(Quantity newCapacity)
        {
            Capacity = new Quantity(Math.Max(0, newCapacity.Value));
        }

        /// <summary>Stores what fits and returns the stored amount.</summary>
        public Quantity StoreAsMuchAs(Quantity quantity)
        {
            int stored = Math.Max(0, Math.Min(quantity.Value, FreeCapacity.Value));
            Quantity = new Quantity(Quantity.Value + stored);
            return new Quantity(stored);
        }

        /// <summary>Removes up to the given amount and returns the removed amount.</summary>
        public Quantity RemoveAsMuchAs(Quantity quantity)
        {
            int removed = Math.Max(0, Math.Min(quantity.Value, Quantity.Value));
            Quantity = new Quantity(Quantity.Value - removed);
            return new Quantity(removed);
        }

        public override string ToString() => Product.Id.Value + " " + Quantity + "/" + Capacity;
    }
}
