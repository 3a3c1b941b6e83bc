// Stand-in for the game's API (Mafi): Option<T>, Log, VersionSlim, events, game-wide properties,
// Dict and ImmutableArray. Written from the mod's callers; not the real API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Mafi
{
    /// <summary>
    /// An optional value. Works for classes and structs alike; default(Option&lt;T&gt;) is None,
    /// and a null reference converts to None.
    /// </summary>
    public readonly struct Option<T>
    {
        public static readonly Option<T> None = default;

        private readonly T m_value;
        private readonly bool m_hasValue;

        private Option(T value)
        {
            m_value = value;
            m_hasValue = value != null;
        }

        public bool HasValue => m_hasValue;
        public bool IsNone => !m_hasValue;

        public T Value
        {
            get
            {
                if (!m_hasValue) throw new InvalidOperationException("Option<" + typeof(T).Name + "> has no value.");
                return m_value;
            }
        }

        /// <summary>The value, or default (null for classes) when there is none.</summary>
        public T ValueOrNull => m_hasValue ? m_value : default;

        public static implicit operator Option<T>(T value) => new Option<T>(value);

        public override string ToString() => m_hasValue ? "Some(" + m_value + ")" : "None";
    }

    public static class Log
    {
        /// <summary>Writes "[Error] message" to the console's error stream.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message)
        {
            Console.Error.WriteLine("[Error] " + message);
        }

        public static void Warning(string message)
        {
            Console.Error.WriteLine("[Warning] " + message);
        }
    }

    public readonly struct VersionSlim
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly int Patch;

        public VersionSlim(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public override string ToString() => Major + "." + Minor + "." + Patch;
    }

    public interface IEvent<T1, T2>
    {
        /// <summary>Registers a handler that is not written to saves; the owner identifies it for removal.</summary>
        void AddNonSaveable<TOwner>(TOwner owner, Action<T1, T2> handler) where TOwner : class;
        void RemoveNonSaveable<TOwner>(TOwner owner, Action<T1, T2> handler) where TOwner : class;
    }

    /// <summary>An event that calls its handlers in the order they were added.</summary>
    public sealed class Event<T1, T2> : IEvent<T1, T2>
    {
        private readonly List<KeyValuePair<object, Action<T1, T2>>> m_handlers = new List<KeyValuePair<object, Action<T1, T2>>>();

        public void AddNonSaveable<TOwner>(TOwner owner, Action<T1, T2> handler) where TOwner : class
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            m_handlers.Add(new KeyValuePair<object, Action<T1, T2>>(owner, handler));
        }

        public void RemoveNonSaveable<TOwner>(TOwner owner, Action<T1, T2> handler) where TOwner : class
        {
            m_handlers.RemoveAll(h => ReferenceEquals(h.Key, owner) && h.Value == handler);
        }

        public void Invoke(T1 arg1, T2 arg2)
        {
            foreach (var h in m_handlers.ToArray())
                h.Value(arg1, arg2);
        }
    }
}

namespace Mafi.Core
{
    /// <summary>
    /// A game-wide value that entities follow (a research bonus, say): each SetValue calls the
    /// OnChange handlers with the new value.
    /// </summary>
    public sealed class GameProperty<T>
    {
        public GameProperty(T initialValue)
        {
            Value = initialValue;
        }

        public T Value { get; private set; }

        public event Action<T> OnChange;

        public void SetValue(T value)
        {
            Value = value;
            OnChange?.Invoke(value);
        }
    }
}

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public Dict()
        {
        }

        public Dict(IDictionary<TKey, TValue> source) : base(source)
        {
        }
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    /// <summary>A read-only array; the items are copied in at construction.</summary>
    public sealed class ImmutableArray<T> : IReadOnlyList<T>
    {
        private readonly T[] m_items;

        public ImmutableArray(IEnumerable<T> items)
        {
            m_items = items == null ? Array.Empty<T>() : new List<T>(items).ToArray();
        }

        public int Length => m_items.Length;
        public int Count => m_items.Length;
        public bool IsEmpty => m_items.Length == 0;
        public T this[int index] => m_items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();
    }
}
