// Stand-in for the game's API (Mafi.Core.Mods, Mafi.Core.Game, Mafi.Core.SaveGame,
// Mafi.Core.Simulation): the mod interface, manifest and JSON config, the dependency resolver
// that builds registered classes from their constructors, the save manager's game name and the
// simulation's tick rate. Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Mafi.Collections;
using Mafi.Core.Game;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Mods
{
    public interface IConfig
    {
    }

    /// <summary>
    /// A mod. The game calls, in order: RegisterPrototypes, RegisterDependencies, EarlyInit,
    /// Initialize; Dispose (when the mod is IDisposable) on unload.
    /// </summary>
    public interface IMod
    {
        string Name { get; }
        int Version { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; set; }
        ModManifest Manifest { get; }
        ModJsonConfig JsonConfig { get; }

        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues);
    }

    public sealed class ModManifest
    {
        /// <param name="rootDirectoryPath">The mod's folder (config.json and translations live there).</param>
        public ModManifest(string rootDirectoryPath)
        {
            RootDirectoryPath = rootDirectoryPath ?? throw new ArgumentNullException(nameof(rootDirectoryPath));
        }

        public string RootDirectoryPath { get; }
    }

    /// <summary>
    /// The mod's settings from config.json in its root folder: an object of entries, each an
    /// object with a "default" value (read as int when "is_integer" is true). A missing file gives
    /// no entries.
    /// </summary>
    public sealed class ModJsonConfig
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public ModJsonConfig(IMod mod)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            FilePath = Path.Combine(mod.Manifest.RootDirectoryPath, "config.json");
            if (!File.Exists(FilePath)) return;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FilePath));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            foreach (JsonProperty entry in doc.RootElement.EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.Object || !entry.Value.TryGetProperty("default", out JsonElement def))
                    continue;
                bool isInteger = entry.Value.TryGetProperty("is_integer", out JsonElement isInt) && isInt.ValueKind == JsonValueKind.True;
                m_values[entry.Name] = ToValue(def, isInteger);
            }
        }

        public string FilePath { get; }

        /// <summary>Each entry's value: int, double, bool or string.</summary>
        public IReadOnlyDictionary<string, object> Values => m_values;

        private static object ToValue(JsonElement e, bool isInteger)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Number:
                    if (isInteger && e.TryGetInt32(out int i)) return i;
                    return e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.String:
                    return e.GetString();
                default:
                    return e.GetRawText();
            }
        }
    }
}

namespace Mafi.Core.Game
{
    /// <summary>
    /// Collects what the resolver can give: host instances (RegisterInstance) and classes the
    /// resolver builds on first use (RegisterDependency&lt;T&gt;().AsSelf()).
    /// </summary>
    public sealed class DependencyResolverBuilder
    {
        internal readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();
        internal readonly Dictionary<Type, Type> Implementations = new Dictionary<Type, Type>();

        public DependencyRegistration<T> RegisterDependency<T>() where T : class
        {
            if (typeof(T).IsAbstract || typeof(T).IsInterface)
                throw new ArgumentException(typeof(T) + " cannot be built: it is abstract.");
            return new DependencyRegistration<T>(this);
        }

        /// <summary>Host-facing: the resolver gives this instance for T.</summary>
        public void RegisterInstance<T>(T instance) where T : class
        {
            Instances[typeof(T)] = instance ?? throw new ArgumentNullException(nameof(instance));
        }

        public DependencyResolver BuildResolver()
        {
            return new DependencyResolver(new Dictionary<Type, object>(Instances), new Dictionary<Type, Type>(Implementations));
        }
    }

    public sealed class DependencyRegistration<T> where T : class
    {
        private readonly DependencyResolverBuilder m_builder;

        internal DependencyRegistration(DependencyResolverBuilder builder)
        {
            m_builder = builder;
        }

        /// <summary>T resolves to a T built by the resolver.</summary>
        public void AsSelf()
        {
            m_builder.Implementations[typeof(T)] = typeof(T);
        }
    }

    /// <summary>
    /// Gives registered instances; builds a registered class once, from its public constructor
    /// with the most parameters, resolving each parameter, and keeps it (a singleton).
    /// </summary>
    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances;
        private readonly Dictionary<Type, Type> m_implementations;
        private readonly HashSet<Type> m_building = new HashSet<Type>();

        internal DependencyResolver(Dictionary<Type, object> instances, Dictionary<Type, Type> implementations)
        {
            m_instances = instances;
            m_implementations = implementations;
            m_instances[typeof(DependencyResolver)] = this;
        }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (m_instances.TryGetValue(type, out object instance)) return instance;
            if (!m_implementations.TryGetValue(type, out Type impl))
                throw new InvalidOperationException("No dependency registered for " + type.FullName + ".");
            if (!m_building.Add(type))
                throw new InvalidOperationException("Dependency cycle while building " + type.FullName + ".");
            try
            {
                ConstructorInfo ctor = impl.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                    .OrderByDescending(c => c.GetParameters().Length)
                    .FirstOrDefault();
                if (ctor == null) throw new InvalidOperationException(impl.FullName + " has no public constructor.");
                object[] args = ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
                object built;
                try
                {
                    built = ctor.Invoke(args);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
                m_instances[type] = built;
                return built;
            }
            finally
            {
                m_building.Remove(type);
            }
        }
    }
}

namespace Mafi.Core.SaveGame
{
    public interface ISaveManager
    {
        /// <summary>Name of the game (save) being played.</summary>
        string GameName { get; }
    }

    /// <summary>Host-facing ISaveManager: the name of the save the host "loaded".</summary>
    public sealed class SaveManager : ISaveManager
    {
        public SaveManager(string gameName)
        {
            GameName = gameName;
        }

        public string GameName { get; set; }
    }
}

namespace Mafi.Core.Simulation
{
    public static class SimulationConstants
    {
        /// <summary>The simulation runs 10 ticks per second: 600 ticks are 60 s.</summary>
        public const int TICKS_PER_SECOND = 10;
    }
}
