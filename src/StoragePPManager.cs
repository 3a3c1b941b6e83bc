/*
 * Lets the player change storage capacities, transfer rates and machine buffers while the game
 * runs. It reaches game members that are not public through cached reflection handles, and it
 * writes the player's settings to plain text files. The constructor first picks the settings file
 * paths and resolves the reflection handles. It then loads each settings file and applies it to
 * entities already on the map, registers a UI tab and a profile provider, and starts the ticker
 * coroutines. Overrides exist per prototype (keyed by the proto Id string) and per entity (keyed
 * by the entity id). When a prototype value is pushed to live buildings, an entity's own override
 * is kept. Throughput is stored as a quantity per 600 ticks, and each prototype's first value is
 * snapshotted so that reset can put it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Cargo.Modules;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using UnityEngine;

namespace StoragePP
{
    public partial class StoragePPManager
    {
        /// <summary>
        /// Points at the most recently constructed manager; the constructor assigns it before any
        /// loading runs.
        /// </summary>
        public static StoragePPManager Instance { get; private set; }

        // Set by the launcher splash just before a save loads; used as the per-save folder/display name.
        public static string PendingGameName = "";

        /// <summary>
        /// Injected game services; the entities manager is scanned by nearly every apply, clear and
        /// reload method below.
        /// </summary>
        private readonly IEntitiesManager _entitiesManager;
        private readonly ProtosDb _protosDb;
        /// <summary>
        /// Filled by BuildStorageTypeList in the constructor; ApplyAllSavedThroughputs,
        /// ResetTabToDefault and GetThroughputPer60 callers walk this list, so it must be built
        /// before saved throughputs are applied.
        /// </summary>
        private readonly List<StorageTypeEntry> _allStorageTypes = new List<StorageTypeEntry>();
        private readonly HudController _hudController;
        private readonly UiRoot _uiRoot;
        private readonly IRootEscapeManager _escapeManager;
        /// <summary>
        /// Created only after every settings file has been applied, so ToggleWindow and
        /// ToggleOverlord do nothing while it is still null.
        /// </summary>
        private StoragePPWindow _window;
        /// <summary>
        /// Overwritten by most apply, reset and profile methods with a human-readable result,
        /// including "Error: ..." texts from caught exceptions; LastStatus exposes it to the
        /// window.
        /// </summary>
        private string _lastStatus = "";
        /// <summary>
        /// Type-wide capacity overrides keyed by proto Id string, plus ore sorter entries keyed as
        /// Id + "|unsorted" or Id + "|sorted"; persisted whole to global_capacities.txt, and only
        /// positive values survive a reload.
        /// </summary>
        private readonly Dictionary<string, int> _savedCapacities = new Dictionary<string, int>();
        /// <summary>
        /// Per-building storage capacities keyed by entity id, persisted per save;
        /// ApplyStorageCapacityInternal uses these instead of the type-wide value for matching
        /// buildings.
        /// </summary>
        private readonly Dictionary<int, int> _instanceCapacities = new Dictionary<int, int>();
        /// <summary>
        /// Entity ids of storages flagged by SetAllowAll; AllowAllPermits checks membership here
        /// before testing the product form.
        /// </summary>
        private readonly HashSet<int> _allowAllInstances = new HashSet<int>();
        /// <summary>
        /// Per-building heat capacities for thermal storages; these win over
        /// _thermalProtoHeatOverride wherever both apply.
        /// </summary>
        private readonly Dictionary<int, int> _thermalInstanceCapacities = new Dictionary<int, int>();
        /// <summary>
        /// Per-building capacities for cargo depot modules; ApplyCargoCapacityInternal skips these
        /// buildings when a type-wide value is pushed.
        /// </summary>
        private readonly Dictionary<int, int> _cargoInstanceCapacities = new Dictionary<int, int>();
        /// <summary>
        /// Per-building capacities for train station modules and fuel modules alike;
        /// ApplyFuelCapacityInternal skips fuel modules that have an entry here.
        /// </summary>
        private readonly Dictionary<int, int> _trainInstanceCapacities = new Dictionary<int, int>();
        /// <summary>
        /// Values to restore for ore sorter keys (same key shape as _savedCapacities);
        /// ResetOreSorterCapacity does nothing for a key with no entry here.
        /// </summary>
        private readonly Dictionary<string, int> _oreSorterDefaults = new Dictionary<string, int>();
        /// <summary>
        /// Type-wide thermal heat capacity; 0 or less means no override is active, which every
        /// reader checks with "&gt; 0".
        /// </summary>
        private int _thermalProtoHeatOverride = 0;
        /// <summary>
        /// Set once the saved shipyard capacity has been applied; the RestoreShipyardCapacity
        /// coroutine stops as soon as it sees true.
        /// </summary>
        private bool _shipyardCapRestored;

        // Legacy PlayerPrefs keys, read once for migration to the settings files.
        private const string K_SAVED_CAPS = "SPP_Capacities";
        private const string K_INSTANCE_CAPS = "SPP_InstanceCaps";
        private const string K_THERMAL_CAPS = "SPP_ThermalInstanceCaps";
        private const string K_THERMAL_PROTO_HEAT = "SPP_ThermalProtoHeat";
        /// <summary>
        /// Each legacy key is read only when the matching settings file does not exist yet; the
        /// loaded values are then written to that file.
        /// </summary>
        private const string K_SAVED_THROUGHPUTS = "SPP_Throughputs";

        /// <summary>
        /// Feature labels passed to the StorageReflection lookup helpers together with each member
        /// name.
        /// </summary>
        private const string FEATURE_CAP = "Storage++ runtime capacity adjust";
        private const string FEATURE_PROTO = "Storage++ proto capacity overlay";
        private const string FEATURE_TRAIN_STATION = "Storage++ train station capacity";
        private const string FEATURE_CARGO_DEPOT = "Storage++ cargo ship module capacity";
        private const string FEATURE_THERMAL = "Storage++ thermal storage capacity";
        private const string FEATURE_ORESORTER = "Storage++ ore sorting plant capacity";

        // ---------- reflection (resolved once) ----------
        private static bool _reflectionResolved;
        /// <summary>
        /// Reflection handles for storages, cargo depot modules, train station modules and fuel
        /// modules; any handle left null makes the methods that need it return -1 or skip silently.
        /// </summary>
        private static MethodInfo _forceCapacityMethod;
        private static FieldInfo _capacityProtoField;
        private static Type _cargoDepotModuleProtoType;
        private static Type _cargoDepotModuleEntityType;
        private static Type _trainStationModuleProtoType;
        private static FieldInfo _trainStationCapacityProtoField;
        private static Type _trainStationModuleEntityType;
        private static MethodInfo _trainStationOnCapacityMultChangedMethod;
        private static FieldInfo _trainStationMultiplierField;
        private static PropertyInfo _trainStationMultiplierValueProp;
        private static Type _trainStationFuelEntityType;
        private static Type _trainStationFuelProtoType;
        private static MethodInfo _trainStationFuelRefreshBuffersMethod;
        private static FieldInfo _moduleBufferField;
        private static FieldInfo _moduleCapacityBackingField;
        private static FieldInfo _fuelPrimaryBufferField;
        private static FieldInfo _fuelSecondaryBufferField;
        private static FieldInfo _fuelWasteBufferField;
        private static PropertyInfo _optionBufferValueOrNullProp;
        private static MethodInfo _bufferForceCapacityMethod;
        private static PropertyInfo _fuelAllowedFuelsProp;
        private static FieldInfo _fuelDefPrimaryProductField;
        private static FieldInfo _fuelTransferPeriodField;

        /// <summary>
        /// Guard and handles for the throughput tab's transfer fields, resolved separately by
        /// EnsureThroughputReflection.
        /// </summary>
        private static bool _tpReflectionResolved;
        private static FieldInfo _tpTransferLimitField;
        private static FieldInfo _tpTransferLimitDurationField;
        private static FieldInfo _tpThroughputPerTickField;
        private static FieldInfo _cdmQuantityPerExchangeField;
        private static FieldInfo _cdmDurationPerExchangeField;
        private static FieldInfo _cdmThroughputPerTickField;
        private static FieldInfo _tsTransferQuantityField;
        private static FieldInfo _tsTransferPeriodField;
        private static FieldInfo _tsThroughputPerTickField;

        /// <summary>
        /// Guard and handles for machine input/output buffer lists and their UpdateCapacity
        /// methods.
        /// </summary>
        private static bool _machineBufferReflectionResolved;
        private static FieldInfo _machineOutBuffersField;
        private static FieldInfo _machineInBuffersField;
        private static MethodInfo _outUpdateCapacityMethod;
        private static MethodInfo _inUpdateCapacityMethod;

        /// <summary>
        /// Guard and handles for thermal storages, resolved lazily the first time thermal storages
        /// are enumerated.
        /// </summary>
        private static bool _thermalReflectionResolved;
        private static Type _thermalType;
        private static Type _thermalProtoType;
        private static FieldInfo _thermalSupportedProductsField;
        private static FieldInfo _thermalHeatCapField;
        private static FieldInfo _thermalHeatStoredField;
        private static PropertyInfo _thermalAssignedProductProp;
        private static FieldInfo _thermalProtoCapacityField;
        private static FieldInfo _thermalProductDataHeatField;
        private static PropertyInfo _thermalOptionHasValueProp;
        private static PropertyInfo _thermalOptionValueProp;

        /// <summary>
        /// Guard and handles for ore sorting plants; resolved before saved capacities are applied
        /// and again on demand by reset and profile code.
        /// </summary>
        private static bool _oreSorterReflectionResolved;
        private static Type _oreSorterProtoType;
        private static Type _oreSorterEntityType;
        private static Type _oreSorterProductDataType;
        private static FieldInfo _oreSorterInputCapField;
        private static FieldInfo _oreSorterOutputCapField;
        private static FieldInfo _oreSorterCapacityBackingField;
        private static PropertyInfo _oreSorterProductsDataProp;
        private static FieldInfo _oreSorterProductDataBufferField;

        // Per-save data directory.
        private string _perSaveDir = "";
        /// <summary>
        /// Per-save file paths, all filled by SetupPerSavePaths; each stays empty until that runs,
        /// and the writers return early on an empty path.
        /// </summary>
        private string _instanceCapsFile = "";
        private string _allowAllFile = "";
        private string _thermalCapsFile = "";
        private string _cargoCapsFile = "";
        private string _cargoShipCapsFile = "";
        private string _trainCapsFile = "";
        private string _shipyardCapFile = "";
        private string _throughputFile = "";
        /// <summary>
        /// Root settings folder under the roaming application data directory; global files sit
        /// directly in it and per-save folders sit beneath it.
        /// </summary>
        private static readonly string MachineStorageSettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Captain of Industry", "Bradelin++ Saved settings", "Storage++ Saved settings");
        /// <summary>
        /// Older global machine storage file; LoadMachineStorage reads it only when the per-save
        /// copy is absent, and never writes it.
        /// </summary>
        private static readonly string MachineStorageFile = Path.Combine(MachineStorageSettingsDir, "machine_storage.txt");
        /// <summary>
        /// Single profile file shared by all saves; SaveProfile overwrites it and LoadProfile
        /// merges it into the current save.
        /// </summary>
        private static readonly string StorageProfileFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Captain of Industry", "Bradelin++ Saved settings", "Profiles", "Storage++", "default.txt");
        private string _machineStorageFile = "";
        private string _globalCapsFile = "";
        private string _globalThermalFile = "";

        // Throughput tab state. Throughput is stored per 60s and written to the prototypes'
        // transfer fields.
        private enum TpKind { Storage, Station, CargoDepot, Fuel }
        /// <summary>
        /// Original prototype values captured before the first throughput write. For Storage and
        /// Station, A and B are the quantity and the duration. For CargoDepot, A is the quantity
        /// per exchange. For Fuel, A is only the transfer period. PerTick holds the cached per-tick
        /// rate where one exists.
        /// </summary>
        private struct TpSnapshot { public object A, B, PerTick; public TpKind Kind; }
        /// <summary>
        /// Saved throughputs per 60 seconds keyed by proto Id string, persisted per save in
        /// throughput.txt.
        /// </summary>
        private readonly Dictionary<string, int> _savedThroughputs = new Dictionary<string, int>();
        /// <summary>
        /// The per-60 rate read from each prototype before the first override was written, used by
        /// the UI as the default.
        /// </summary>
        private readonly Dictionary<string, int> _throughputDefaults = new Dictionary<string, int>();
        /// <summary>
        /// Type-wide fuel module capacities set by ApplyFuelCapacityInternal; ReapplyTrainOverride
        /// falls back to these after an upgrade.
        /// </summary>
        private readonly Dictionary<string, int> _fuelProtoOverrides = new Dictionary<string, int>();
        /// <summary>
        /// Snapshot per proto Id; only the first write stores one, so later writes never replace
        /// the pre-override values that the Restore methods put back.
        /// </summary>
        private readonly Dictionary<string, TpSnapshot> _throughputOriginals = new Dictionary<string, TpSnapshot>();

        /// <summary>
        /// Exposes resolved reflection handles to other classes; each is null until
        /// EnsureReflection has run and found the member.
        /// </summary>
        public static FieldInfo TrainStationCapacityProtoField => _trainStationCapacityProtoField;
        public static FieldInfo CargoCapacityProtoField => _capacityProtoField;

        public IReadOnlyList<StorageTypeEntry> AllStorageTypes => _allStorageTypes;
        public string LastStatus => _lastStatus;
        /// <summary>
        /// Asks OverlordHub whether the "Storage++" tab is currently showing for this HUD.
        /// </summary>
        public bool IsWindowOpen => CyleRio.Overlord.OverlordHub.IsShowing("Storage++", _hudController);

        /// <summary>
        /// The order matters. Paths must exist before any load reads them, and BuildStorageTypeList
        /// must run before saved throughputs are applied. Type-wide capacities are applied before
        /// per-building ones, so a building with its own value ends up with it. Thermal
        /// per-building heat loads before the type-wide heat, because that load skips ids already
        /// present in _thermalInstanceCapacities.
        /// </summary>
        public StoragePPManager(IEntitiesManager entitiesManager, ProtosDb protosDb, HudController hudController, UiRoot uiRoot, IRootEscapeManager escapeManager)
        {
            Instance = this;
            _entitiesManager = entitiesManager;
            _protosDb = protosDb;
            _hudController = hudController;
            _uiRoot = uiRoot;
            _escapeManager = escapeManager;
            // PendingGameName must already hold the save's name here; an empty name puts the
            // per-save files directly in the root settings folder.
            SetupPerSavePaths(PendingGameName);
            // Reflection is resolved before any apply call, because those calls test these handles
            // for null to decide whether they can act.
            EnsureReflection();
            // Lets OnEntityReplaced put per-building overrides back onto the entity produced by an
            // upgrade.
            _entitiesManager.OnUpgradeJustPerformed.AddNonSaveable<StoragePPManager>(this, OnEntityReplaced);

            BuildStorageTypeList();
            // At this point _instanceCapacities is still empty, so every storage receives the
            // type-wide value; the next call then overwrites buildings that have their own value.
            LoadAndApplySavedCapacities();
            LoadAndApplyInstanceCapacities();
            LoadAllowAll();
            LoadAndApplyThermalInstanceCapacities();
            // Runs after the type-wide cargo capacities, so per-building cargo values overwrite
            // them on the buildings concerned.
            LoadAndApplyCargoInstanceCapacities();
            LoadAndApplyCargoShipCapacities();
            LoadAndApplyTrainInstanceCapacities();
            // Must follow LoadAndApplyThermalInstanceCapacities, because it skips entities already
            // listed in _thermalInstanceCapacities.
            LoadAndApplyThermalProtoHeat();
            LoadAndApplySavedThroughputs();
            // The bonus is loaded into the static MachineStorageBonusPct before
            // ApplyMachineStorageToAll tells every machine buffer to recompute.
            LoadMachineStorage();
            ApplyMachineStorageToAll();
            _window = new StoragePPWindow(this);
            // Deferred: CyleRio's Overlord may not have built yet — see EnsureButtonDeferred.
            CyleRio.Overlord.OverlordHub.RegisterTab("Storage++", 30, () => _window, _hudController, 1350, 1090, () => _window?.RefreshDisplay());
            // Hands OverlordHub the save and load callbacks for the shared default.txt profile.
            CyleRio.Overlord.OverlordHub.RegisterProfileProvider("Storage++", SaveProfile, LoadProfile);

            // A separate GameObject hosts the coroutines; DontDestroyOnLoad keeps it alive across
            // scene loads.
            var go = new GameObject("Storage++_Ticker");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var ticker = go.AddComponent<StoragePPTicker>();
            ticker.Manager = this;
            // Keeps trying to add the OverlordHub button until the hub exists.
            ticker.StartCoroutine(CyleRio.Overlord.OverlordHub.EnsureButtonDeferred(_hudController, _uiRoot, _escapeManager));
            // Starts the delayed retry loop that restores the saved shipyard capacity.
            ticker.StartCoroutine(RestoreShipyardCapacity());
        }

        /// <summary>
        /// Runs once per process: the flag is set before the try, so a lookup that throws is never
        /// retried. Any handle not reached stays null, and the features that need it then report
        /// failure or skip.
        /// </summary>
        private static void EnsureReflection()
        {
            if (_reflectionResolved) return;
            _reflectionResolved = true;
            try
            {
                // ForceNewCapacityTo is resolved on StorageBase and invoked on plain storages and
                // on cargo depot module entities alike.
                _forceCapacityMethod = StorageReflection.GetMethodOrWarn(typeof(Mafi.Core.Buildings.Storages.StorageBase), "ForceNewCapacityTo", BindingFlags.Instance | BindingFlags.NonPublic, FEATURE_CAP, null);
                // The same Capacity field is written for storage protos and cargo depot module
                // protos.
                _capacityProtoField = StorageReflection.GetFieldOrWarn(typeof(Mafi.Core.Buildings.Storages.StorageBaseProto), "Capacity", BindingFlags.Instance | BindingFlags.Public, FEATURE_PROTO);

                _trainStationModuleProtoType = StorageReflection.GetTypeOrWarn("Mafi.Base.Prototypes.Trains.TrainStationModuleProto", FEATURE_TRAIN_STATION);
                // Each dependent lookup runs only when its owner type was found, so one missing
                // type does not throw here.
                if (_trainStationModuleProtoType != null)
                    _trainStationCapacityProtoField = StorageReflection.GetFieldOrWarn(_trainStationModuleProtoType, "Capacity", BindingFlags.Instance | BindingFlags.Public, FEATURE_TRAIN_STATION);

                _trainStationModuleEntityType = StorageReflection.GetTypeOrWarn("Mafi.Base.Prototypes.Trains.TrainStationModule", FEATURE_TRAIN_STATION);
                if (_trainStationModuleEntityType != null)
                {
                    // onCapacityMultChanged takes the current multiplier value; invoking it makes
                    // a module recompute its capacity, which is how proto edits reach live
                    // stations.
                    _trainStationOnCapacityMultChangedMethod = StorageReflection.GetMethodOrWarn(_trainStationModuleEntityType, "onCapacityMultChanged", BindingFlags.Instance | BindingFlags.NonPublic, FEATURE_TRAIN_STATION, null);
                    _trainStationMultiplierField = StorageReflection.GetFieldOrWarn(_trainStationModuleEntityType, "m_trainsCapacityMultiplier", BindingFlags.Instance | BindingFlags.NonPublic, FEATURE_TRAIN_STATION);
                }
                // Value is looked up on whatever type the multiplier field declares, and it is
                // read to feed onCapacityMultChanged.
                if (_trainStationMultiplierField != null)
                    _trainStationMultiplierValueProp = StorageReflection.GetPropertyOrWarn(_trainStationMultiplierField.FieldType, "Value", BindingFlags.Instance | BindingFlags.Public, FEATURE_TRAIN_STATION);

                _cargoDepotModuleProtoType = StorageReflection.GetTypeOrWarn("Mafi.Core.Buildings.Cargo.Modules.CargoDepotModuleProto", FEATURE_CARGO_DEPOT);
                _cargoDepotModuleEntityType = StorageReflection.GetTypeOrWarn("Mafi.Core.Buildings.Cargo.Modules.CargoDepotModule", FEATURE_CARGO_DEPOT);

                _trainStationFuelEntityType = StorageReflection.GetTypeOrWarn("Mafi.Base.Prototypes.Trains.TrainStationFuel", FEATURE_TRAIN_STATION);
                if (_trainStationFuelEntityType != null)
                    _trainStationFuelRefreshBuffersMethod = StorageReflection.GetMethodOrWarn(_trainStationFuelEntityType, "refreshBufferCapacities", BindingFlags.Instance | BindingFlags.NonPublic, FEATURE_TRAIN_STATION, null);

                _trainStationFuelProtoType = StorageReflection.GetTypeOrWarn("Mafi.Base.Prototypes.Trains.TrainStationFuelProto", FEATURE_TRAIN_STATION);
                if (_trainStationFuelProtoType != null)
                {
                    // These fuel members are looked up without the warning helper, so a miss
                    // leaves them null with no message.
                    _fuelAllowedFuelsProp = _trainStationFuelProtoType.GetProperty("AllowedFuels", BindingFlags.Instance | BindingFlags.Public);
                    _fuelTransferPeriodField = _trainStationFuelProtoType.GetField("TransferPeriod", BindingFlags.Instance | BindingFlags.Public);
                    Type fuelDefType = _trainStationFuelProtoType.GetNestedType("FuelDefinition", BindingFlags.NonPublic | BindingFlags.Public);
                    if (fuelDefType != null)
                        _fuelDefPrimaryProductField = fuelDefType.GetField("PrimaryProduct", BindingFlags.Instance | BindingFlags.Public);
                }

                if (_trainStationModuleEntityType != null)
                {
                    _moduleBufferField = StorageReflection.GetFieldOrWarn(_trainStationModuleEntityType, "m_buffer", BindingFlags.Instance | BindingFlags.NonPublic, FEATURE_TRAIN_STATION);
                    // Writes the field behind the module's Capacity property directly, because
                    // ApplyTrainCapacityToBuffer changes the module's reported capacity as well as
                    // its buffer.
                    _moduleCapacityBackingField = _trainStationModuleEntityType.GetField("<Capacity>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (_trainStationFuelEntityType != null)
                {
                    _fuelPrimaryBufferField = StorageReflection.GetFieldOrWarn(_trainStationFuelEntityType, "m_primaryBuffer", BindingFlags.Instance | BindingFlags.NonPublic, FEATURE_TRAIN_STATION);
                    _fuelSecondaryBufferField = _trainStationFuelEntityType.GetField("m_secondaryBuffer", BindingFlags.Instance | BindingFlags.NonPublic);
                    _fuelWasteBufferField = _trainStationFuelEntityType.GetField("m_wasteBuffer", BindingFlags.Instance | BindingFlags.NonPublic);
                }

                // Both buffer fields share the same optional-buffer wrapper type.
                Type optionBufferType = _moduleBufferField?.FieldType ?? _fuelPrimaryBufferField?.FieldType;
                // ValueOrNull unwraps the optional buffer, and ForceNewCapacityTo is then looked
                // up on the unwrapped buffer type; SetBufferCap needs both handles.
                if (optionBufferType != null)
                {
                    _optionBufferValueOrNullProp = optionBufferType.GetProperty("ValueOrNull", BindingFlags.Instance | BindingFlags.Public);
                    if (_optionBufferValueOrNullProp != null)
                        _bufferForceCapacityMethod = _optionBufferValueOrNullProp.PropertyType.GetMethod("ForceNewCapacityTo", BindingFlags.Instance | BindingFlags.Public);
                }
            }
            catch { }
        }

        /// <summary>
        /// The early return for a missing ThermalStorage type leaves every thermal handle null, and
        /// the flag is already set, so thermal features stay off for the whole process.
        /// </summary>
        private static void EnsureThermalReflection()
        {
            if (_thermalReflectionResolved) return;
            _thermalReflectionResolved = true;
            try
            {
                _thermalType = StorageReflection.GetTypeOrWarn("Mafi.Base.Prototypes.Buildings.ThermalStorages.ThermalStorage", FEATURE_THERMAL);
                if (_thermalType == null) return;
                // The fields behind HeatCapacity and HeatStored, which are written directly
                // instead of going through the properties.
                _thermalHeatCapField = _thermalType.GetField("<HeatCapacity>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                _thermalHeatStoredField = _thermalType.GetField("<HeatStored>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                _thermalAssignedProductProp = _thermalType.GetProperty("AssignedProduct", BindingFlags.Instance | BindingFlags.Public);

                _thermalProtoType = StorageReflection.GetTypeOrWarn("Mafi.Base.Prototypes.Buildings.ThermalStorages.ThermalStorageProto", FEATURE_THERMAL);
                if (_thermalProtoType != null)
                {
                    _thermalProtoCapacityField = _thermalProtoType.GetField("Capacity", BindingFlags.Instance | BindingFlags.Public);
                    _thermalSupportedProductsField = _thermalProtoType.GetField("SupportedProducts", BindingFlags.Instance | BindingFlags.Public);
                    // ProductData is a nested type of the proto; its HeatConsumedPerOneOutput
                    // field gives the heat per output.
                    Type productDataType = _thermalProtoType.GetNestedType("ProductData", BindingFlags.Public);
                    if (productDataType != null)
                        _thermalProductDataHeatField = productDataType.GetField("HeatConsumedPerOneOutput", BindingFlags.Instance | BindingFlags.Public);
                }

                // AssignedProduct returns an option type; HasValue and Value are resolved on that
                // type so that its contents can be read by reflection.
                if (_thermalAssignedProductProp != null)
                {
                    Type optionType = _thermalAssignedProductProp.PropertyType;
                    _thermalOptionHasValueProp = optionType.GetProperty("HasValue", BindingFlags.Instance | BindingFlags.Public);
                    _thermalOptionValueProp = optionType.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves both the proto fields for input/output buffer capacity and the entity members
        /// needed to reach live buffers; each half is skipped when its type is missing.
        /// </summary>
        private static void EnsureOreSorterReflection()
        {
            if (_oreSorterReflectionResolved) return;
            _oreSorterReflectionResolved = true;
            try
            {
                _oreSorterProtoType = StorageReflection.GetTypeOrWarn("Mafi.Core.Buildings.OreSorting.OreSortingPlantProto", FEATURE_ORESORTER);
                _oreSorterEntityType = StorageReflection.GetTypeOrWarn("Mafi.Core.Buildings.OreSorting.OreSortingPlant", FEATURE_ORESORTER);
                if (_oreSorterProtoType != null)
                {
                    _oreSorterInputCapField = StorageReflection.GetFieldOrWarn(_oreSorterProtoType, "InputBufferCapacity", BindingFlags.Instance | BindingFlags.Public, FEATURE_ORESORTER);
                    _oreSorterOutputCapField = StorageReflection.GetFieldOrWarn(_oreSorterProtoType, "OutputBuffersCapacity", BindingFlags.Instance | BindingFlags.Public, FEATURE_ORESORTER);
                }
                if (_oreSorterEntityType != null)
                {
                    // Writing the field behind the plant's Capacity property is how
                    // ReconcileOreSorterCapacity changes the input capacity of existing plants.
                    _oreSorterCapacityBackingField = _oreSorterEntityType.GetField("<Capacity>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                    _oreSorterProductsDataProp = StorageReflection.GetPropertyOrWarn(_oreSorterEntityType, "ProductsData", BindingFlags.Instance | BindingFlags.Public, FEATURE_ORESORTER);
                    _oreSorterProductDataType = _oreSorterEntityType.GetNestedType("OreSortingPlantProductData", BindingFlags.Public);
                    if (_oreSorterProductDataType != null)
                        _oreSorterProductDataBufferField = _oreSorterProductDataType.GetField("Buffer", BindingFlags.Instance | BindingFlags.Public);
                }
            }
            catch { }
        }

        // Trains tab ordering: Unit station, Solid station, Fluid station, Fuel,
        // then the Electric ("-E") variants in the same relative order.
        private static int TrainRank(StorageTypeEntry e)
        {
            // Entries that are neither stations nor fuel modules all rank 0, so they keep the
            // relative order the caller gives them.
            if (!e.IsTrainStation && !e.IsTrainFuel) return 0;
            string id = ((Mafi.Core.Prototypes.Proto)e.ProtoObj).Id.Value;
            bool electric = id.EndsWith("_ELEC", StringComparison.Ordinal);
            string baseId = electric ? id.Substring(0, id.Length - "_ELEC".Length) : id;
            int rank;
            // The checks run in order, so an id containing both "Unit" and "Fluid" ranks as Unit.
            // For example, "StationFluid_ELEC" has its suffix removed, matches "Fluid" for rank 2,
            // and returns 102. A station with none of the words ranks 3, and a fuel entry ranks 4.
            if (baseId.IndexOf("Unit", StringComparison.Ordinal) >= 0) rank = 0;
            else if (baseId.IndexOf("Loose", StringComparison.Ordinal) >= 0) rank = 1;
            else if (baseId.IndexOf("Fluid", StringComparison.Ordinal) >= 0) rank = 2;
            else rank = e.IsTrainStation ? 3 : 4; // 3 = fuel (after the three station slots)
            return (electric ? 100 : 0) + rank;
        }

        // Sort rank keeps the form order (Solid/Fluid/Loose) regardless of whether the tab is
        // sorted by capacity or alphabetically; Cargo Ship is last.
        private static int CategoryRank(string category)
        {
            // Gives the fixed order Unit 0, Fluid 1, Loose 2, anything else 3, Cargo Ship 4, so an
            // unrecognised category sorts together with Solid.
            if (category == "Unit") return 0;
            if (category == "Fluid") return 1;
            if (category == "Loose") return 2;
            if (category == "Cargo Ship") return 4;
            return 3; // Solid
        }

        /// <summary>
        /// Does nothing until the constructor has created the window.
        /// </summary>
        public void ToggleWindow() { if (_window == null) return; CyleRio.Overlord.OverlordHub.Toggle("Storage++", _hudController); }

        // Opens the Overlord on whatever tab was last selected.
        public void ToggleOverlord() { if (_window == null) return; CyleRio.Overlord.OverlordHub.Toggle(null, _hudController); }

        /// <summary>
        /// Forwards the frame time to the window so it can time its status display.
        /// </summary>
        public void TickWindowStatus(float deltaTime)
        {
            _window?.TickStatus(deltaTime);
        }

        public void RefreshWindow() { _window?.RefreshDisplay(); }

        /// <summary>
        /// Convenience overload for plain storage protos; it always passes isTrainStation false.
        /// </summary>
        public int ApplyCapacity(global::Mafi.Core.Buildings.Storages.StorageProto proto, int newCapacity) { return ApplyCapacity((object)proto, false, newCapacity); }
        /// <summary>
        /// The value is recorded in _savedCapacities and written to disk only when the internal
        /// apply returns 0 or more. A type with no buildings is still saved, while a rejected value
        /// (-1) leaves the map and the file unchanged.
        /// </summary>
        public int ApplyCapacity(object protoObj, bool isTrainStation, int newCapacity)
        {
            int count = ApplyCapacityInternal(protoObj, isTrainStation, newCapacity);
            if (count >= 0)
            {
                _savedCapacities[((Mafi.Core.Prototypes.Proto)protoObj).Id.ToString()] = newCapacity;
                SaveCapacities();
            }
            return count;
        }

        /// <summary>
        /// The order of the type tests matters. Cargo depot and fuel protos are recognised by type
        /// before the isTrainStation flag is consulted. Anything left must be a StorageProto, and
        /// the final cast throws otherwise.
        /// </summary>
        private int ApplyCapacityInternal(object protoObj, bool isTrainStation, int newCapacity)
        {
            if (_cargoDepotModuleProtoType != null && _cargoDepotModuleProtoType.IsInstanceOfType(protoObj))
                return ApplyCargoCapacityInternal(protoObj, newCapacity);
            if (_trainStationFuelProtoType != null && _trainStationFuelProtoType.IsInstanceOfType(protoObj))
                return ApplyFuelCapacityInternal(protoObj, newCapacity);
            if (isTrainStation)
                return ApplyTrainStationCapacityInternal(protoObj, newCapacity);
            return ApplyStorageCapacityInternal((Mafi.Core.Buildings.Storages.StorageProto)protoObj, newCapacity);
        }

        /// <summary>
        /// Needs a positive capacity and all three handles, otherwise -1. Live modules are updated
        /// first, and the proto Capacity is written afterwards so that modules built later start
        /// with the new value.
        /// </summary>
        private int ApplyCargoCapacityInternal(object protoObj, int newCapacity)
        {
            if (newCapacity <= 0 || _forceCapacityMethod == null || _capacityProtoField == null || _cargoDepotModuleEntityType == null)
                return -1;
            int count = 0;
            try
            {
                foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
                {
                    if (!_cargoDepotModuleEntityType.IsInstanceOfType(e)) continue;
                    if (e.Prototype != protoObj) continue;
                    // A module with its own value in _cargoInstanceCapacities keeps it and is not
                    // counted as updated.
                    if (_cargoInstanceCapacities.ContainsKey(e.Id.Value)) continue;
                    _forceCapacityMethod.Invoke(e, new object[] { new Quantity(newCapacity) });
                    count++;
                }
                // Writing the proto field is what makes the value apply to future buildings of
                // this type.
                _capacityProtoField.SetValue(protoObj, new Quantity(newCapacity));
                LocStr? lCargoName = (protoObj as Mafi.Core.Prototypes.Proto)?.Strings.Name;
                _lastStatus = count > 0
                    ? ModTranslation.GetFmt("{0} capacity set to {1} ({2} updated)", lCargoName, newCapacity, count)
                    : ModTranslation.GetFmt("{0} capacity set to {1}", lCargoName, newCapacity);
            }
            catch (Exception ex) { _lastStatus = "Error: " + ex.Message; return -1; }
            return count;
        }

        /// <summary>
        /// Each storage of this proto is forced to a capacity, and the proto field is then updated.
        /// For example, setting 2000 while entity 17 holds a per-building 500 forces entity 17 to
        /// 500 and the rest to 2000, and entity 17 is still counted.
        /// </summary>
        private int ApplyStorageCapacityInternal(global::Mafi.Core.Buildings.Storages.StorageProto proto, int newCapacity)
        {
            if (newCapacity <= 0 || _forceCapacityMethod == null)
                return -1;
            int count = 0;
            try
            {
                foreach (Mafi.Core.Buildings.Storages.Storage s in _entitiesManager.GetAllEntitiesOfType<Mafi.Core.Buildings.Storages.Storage>())
                {
                    if (s.Prototype != proto)
                        continue;
                    // A null entry gives -1, which never matches a stored per-building id.
                    int entityId = s?.Id.Value ?? -1;
                    int cap = (entityId != -1 && _instanceCapacities.TryGetValue(entityId, out int instCap)) ? instCap : newCapacity;
                    _forceCapacityMethod.Invoke(s, new object[] { new Quantity(cap) });
                    count++;
                }

                // When the proto field is missing, live buildings still change, but new buildings
                // get the game's value.
                if (_capacityProtoField != null)
                    _capacityProtoField.SetValue(proto, new Quantity(newCapacity));

                _lastStatus = count > 0
                    ? ModTranslation.GetFmt("{0} capacity set to {1} ({2} updated)", ((Mafi.Core.Prototypes.Proto)proto).Strings.Name, newCapacity, count)
                    : ModTranslation.GetFmt("{0} capacity set to {1}", ((Mafi.Core.Prototypes.Proto)proto).Strings.Name, newCapacity);
            }
            catch (Exception ex)
            {
                _lastStatus = "Error: " + ex.Message;
                return -1;
            }
            return count;
        }

        /// <summary>
        /// Rejects non-positive values, then requires all six train handles; a missing one sets the
        /// "unavailable" status rather than failing silently.
        /// </summary>
        private int ApplyTrainStationCapacityInternal(object protoObj, int newCapacity)
        {
            if (newCapacity <= 0)
                return -1;

            if (_trainStationModuleProtoType == null || _trainStationModuleEntityType == null ||
                _trainStationCapacityProtoField == null || _trainStationOnCapacityMultChangedMethod == null ||
                _trainStationMultiplierField == null || _trainStationMultiplierValueProp == null)
            {
                _lastStatus = "Train station capacity feature unavailable.";
                return -1;
            }

            int count = 0;
            try
            {
                Mafi.Core.Prototypes.Proto moduleProto = protoObj as Mafi.Core.Prototypes.Proto;
                // The returned count is the number of live modules of this proto that were
                // refreshed.
                count += ApplyTrainCapToProto(moduleProto, newCapacity);
                _lastStatus = count > 0
                    ? ModTranslation.GetFmt("{0} capacity set to {1} ({2} updated)", moduleProto?.Strings.Name, newCapacity, count)
                    : ModTranslation.GetFmt("{0} capacity set to {1}", moduleProto?.Strings.Name, newCapacity);
            }
            catch (Exception ex)
            {
                _lastStatus = "Error: " + ex.Message;
                return -1;
            }
            return count;
        }

        // Sets a train proto's capacity and refreshes its live instances so it applies instantly.
        private int ApplyTrainCapToProto(Mafi.Core.Prototypes.Proto targetProto, int newCapacity)
        {
            // The proto Capacity is written first, so the onCapacityMultChanged call below
            // recomputes each module from the new value. Per-building train overrides are not
            // consulted here. Every matching module is counted, even one whose multiplier field is
            // null.
            _trainStationCapacityProtoField.SetValue(targetProto, new Quantity(newCapacity));
            int count = 0;
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                if (_trainStationModuleEntityType.IsInstanceOfType(e) && e.Prototype == (object)targetProto)
                {
                    object m = _trainStationMultiplierField.GetValue(e);
                    if (m != null)
                    {
                        object mv = _trainStationMultiplierValueProp.GetValue(m);
                        _trainStationOnCapacityMultChangedMethod.Invoke(e, new object[] { mv });
                    }
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The value is stored and saved before the scan, so it is kept even if no storage with
        /// this id exists now. Only the first matching storage is forced, and the type-wide value
        /// is untouched.
        /// </summary>
        public void ApplyInstanceCapacity(int entityId, int capacity)
        {
            if (capacity <= 0 || _forceCapacityMethod == null)
                return;
            _instanceCapacities[entityId] = capacity;
            SaveInstanceCapacities();
            foreach (Mafi.Core.Buildings.Storages.Storage s in _entitiesManager.GetAllEntitiesOfType<Mafi.Core.Buildings.Storages.Storage>())
            {
                if ((s?.Id.Value ?? -1) == entityId)
                {
                    _forceCapacityMethod.Invoke(s, new object[] { new Quantity(capacity) });
                    break;
                }
            }
        }

        // Applies an instance capacity to an entity already resolved and cast by the patch —
        // avoids a second entity scan per transparent storage building.
        public void ApplyInstanceCapacityToEntity(object entity, int capacity)
        {
            // Silently ignores non-positive values, non-storage entities and entities without an
            // id. Each call rewrites the per-building file.
            if (capacity <= 0 || _forceCapacityMethod == null || !(entity is Mafi.Core.Buildings.Storages.Storage))
                return;
            int entityId = (entity as IStaticEntity)?.Id.Value ?? -1;
            if (entityId == -1)
                return;
            _instanceCapacities[entityId] = capacity;
            SaveInstanceCapacities();
            _forceCapacityMethod.Invoke(entity, new object[] { new Quantity(capacity) });
        }

        /// <summary>
        /// The storage returns to the proto's current Capacity field, which may itself hold a
        /// Storage++ type-wide value rather than the game's figure. If the proto field handle is
        /// missing, the entry is still removed and saved, but the building keeps its forced
        /// capacity.
        /// </summary>
        public void ClearInstanceCapacity(int entityId)
        {
            if (!_instanceCapacities.ContainsKey(entityId))
                return;
            _instanceCapacities.Remove(entityId);
            SaveInstanceCapacities();
            foreach (Mafi.Core.Buildings.Storages.Storage s in _entitiesManager.GetAllEntitiesOfType<Mafi.Core.Buildings.Storages.Storage>())
            {
                if ((s?.Id.Value ?? -1) == entityId)
                {
                    if (_capacityProtoField == null) return;
                    Quantity defaultCap = (Quantity)_capacityProtoField.GetValue(s.Prototype);
                    _forceCapacityMethod.Invoke(s, new object[] { defaultCap });
                    break;
                }
            }
        }

        /// <summary>
        /// Null means no per-building value, so callers fall back to the type-wide value.
        /// </summary>
        public int? GetInstanceCapacity(int entityId)
        {
            if (_instanceCapacities.TryGetValue(entityId, out int cap))
                return cap;
            return null;
        }

        /// <summary>
        /// Called after an upgrade replaces a building; all lookups use the new entity's Id. Each
        /// override kind is checked independently, and an exception anywhere is swallowed and stops
        /// the remaining reapplies for this entity.
        /// </summary>
        private void OnEntityReplaced(IEntity entity, IEntityProto previousProto)
        {
            try
            {
                if (entity == null) return;
                if (!(entity is IStaticEntity staticEntity)) return;
                int entityId = staticEntity.Id.Value;
                if (entityId == -1) return;

                // Only per-building storage values are reapplied here, never the type-wide
                // _savedCapacities.
                if (entity is Mafi.Core.Buildings.Storages.Storage && _forceCapacityMethod != null)
                {
                    if (_instanceCapacities.TryGetValue(entityId, out int instCap) && instCap > 0)
                        _forceCapacityMethod.Invoke(entity, new object[] { new Quantity(instCap) });
                }

                // Cargo ship module (CargoDepot subclass). Same treatment.
                if (_cargoDepotModuleEntityType != null && _cargoDepotModuleEntityType.IsInstanceOfType(entity)
                    && _forceCapacityMethod != null
                    && _cargoInstanceCapacities.TryGetValue(entityId, out int cCap) && cCap > 0)
                {
                    // Cargo depot modules get the same treatment, using _cargoInstanceCapacities.
                    _forceCapacityMethod.Invoke(entity, new object[] { new Quantity(cCap) });
                }

                // ApplyTrainCapacityToBuffer ignores entities that are neither station modules nor
                // fuel modules, so calling this for every replaced entity does no harm to other
                // types.
                ReapplyTrainOverride(entity);
                ReapplyThermalOverride(entity);
            }
            catch { }
        }

        // ---------- Thermal storage heat capacity ----------

        private IEnumerable<object> EnumerateThermalStorages()
        {
            // This is an iterator, so thermal reflection is resolved when enumeration starts, not
            // when the method is called; if the type is missing it yields nothing.
            EnsureThermalReflection();
            if (_thermalType == null)
                yield break;
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                if (_thermalType.IsInstanceOfType(e))
                    yield return e;
            }
        }

        // Instance override wins; otherwise the type-wide heat override, if any.
        public void ReapplyThermalOverride(object entity)
        {
            // Non-static entities and entities without an id are skipped. For example, an entity
            // with a per-building 8000 gets 8000 even when the type-wide heat is 5000; with no
            // per-building entry it gets 5000, and with neither it is left alone.
            int entityId = (entity as IStaticEntity)?.Id.Value ?? -1;
            if (entityId == -1) return;
            if (_thermalInstanceCapacities.TryGetValue(entityId, out int inst))
            {
                ApplyThermalOverrideToEntity(entity, inst);
                return;
            }
            if (_thermalProtoHeatOverride > 0)
                ApplyThermalOverrideToEntity(entity, _thermalProtoHeatOverride);
        }

        /// <summary>
        /// 0 means no type-wide heat override is active.
        /// </summary>
        public int GetThermalProtoHeatOverride() => _thermalProtoHeatOverride;

        /// <summary>
        /// Rejects values of 0 or less with -1. Otherwise the value is saved to global_thermal.txt
        /// before being pushed. Entities with their own value are skipped and not counted. No proto
        /// field is written, so the value reaches buildings only through this loop and
        /// ReapplyThermalOverride.
        /// </summary>
        public int ApplyThermalProtoHeat(int heat)
        {
            if (heat <= 0) return -1;
            _thermalProtoHeatOverride = heat;
            SaveThermalProtoHeat();
            int count = 0;
            foreach (object entity in EnumerateThermalStorages())
            {
                int entityId = (entity as IStaticEntity)?.Id.Value ?? -1;
                if (entityId == -1 || !_thermalInstanceCapacities.ContainsKey(entityId))
                {
                    ApplyThermalOverrideToEntity(entity, heat);
                    count++;
                }
            }
            _lastStatus = count > 0
                ? ModTranslation.GetFmt("Thermal storage heat capacity set to {0} ({1} updated)", heat, count)
                : ModTranslation.GetFmt("Thermal storage heat capacity set to {0}", heat);
            return count;
        }

        /// <summary>
        /// An existing file is authoritative, and an unparsable file yields 0, meaning no override.
        /// Without the file, the legacy PlayerPrefs value is read, and the file is written only
        /// when that value is positive, so a zero legacy value is read again on each load. Entities
        /// with a per-building value are skipped.
        /// </summary>
        private void LoadAndApplyThermalProtoHeat()
        {
            int heat = 0;
            if (File.Exists(_globalThermalFile))
                int.TryParse(File.ReadAllText(_globalThermalFile).Trim(), out heat);
            else
            {
                // One-time migration from the old PlayerPrefs save.
                heat = PlayerPrefs.GetInt(K_THERMAL_PROTO_HEAT, 0);
                if (heat > 0)
                {
                    _thermalProtoHeatOverride = heat;
                    SaveThermalProtoHeat();
                }
            }
            if (heat <= 0) return;
            _thermalProtoHeatOverride = heat;
            foreach (object entity in EnumerateThermalStorages())
            {
                int entityId = (entity as IStaticEntity)?.Id.Value ?? -1;
                if (entityId == -1 || !_thermalInstanceCapacities.ContainsKey(entityId))
                    ApplyThermalOverrideToEntity(entity, heat);
            }
        }

        /// <summary>
        /// global_thermal.txt sits directly in the root settings folder, so that folder is the one
        /// created.
        /// </summary>
        private void SaveThermalProtoHeat()
        {
            try
            {
                if (string.IsNullOrEmpty(_globalThermalFile)) return;
                Directory.CreateDirectory(MachineStorageSettingsDir);
                File.WriteAllText(_globalThermalFile, _thermalProtoHeatOverride.ToString());
            }
            catch { }
        }

        /// <summary>
        /// The value is stored and saved before the scan, then applied to the first thermal storage
        /// with this id.
        /// </summary>
        public void ApplyThermalInstanceCapacity(int entityId, int capacity)
        {
            if (capacity <= 0) return;
            _thermalInstanceCapacities[entityId] = capacity;
            SaveThermalInstanceCapacities();
            foreach (object entity in EnumerateThermalStorages())
            {
                if ((entity as IStaticEntity)?.Id.Value == entityId)
                {
                    ApplyThermalOverrideToEntity(entity, capacity);
                    return;
                }
            }
        }

        /// <summary>
        /// Does nothing if the id has no per-building entry; otherwise the removal is saved before
        /// the entity is reset.
        /// </summary>
        public void ClearThermalInstanceCapacity(int entityId)
        {
            if (!_thermalInstanceCapacities.ContainsKey(entityId)) return;
            _thermalInstanceCapacities.Remove(entityId);
            SaveThermalInstanceCapacities();
            foreach (object entity in EnumerateThermalStorages())
            {
                if ((entity as IStaticEntity)?.Id.Value == entityId)
                {
                    // Back to the type-wide heat override where one is set, else the game's figure.
                    ApplyThermalOverrideToEntity(entity, _thermalProtoHeatOverride > 0 ? _thermalProtoHeatOverride : (int?)null);
                    return;
                }
            }
        }

        /// <summary>
        /// Null means no per-building heat value for this id.
        /// </summary>
        public int? GetThermalInstanceCapacity(int entityId)
        {
            if (_thermalInstanceCapacities.TryGetValue(entityId, out int cap)) return cap;
            return null;
        }

        /// <summary>
        /// An existing per-save file is authoritative; otherwise the legacy PlayerPrefs data is
        /// migrated. Afterwards only thermal storages with a stored value are touched.
        /// </summary>
        private void LoadAndApplyThermalInstanceCapacities()
        {
            if (File.Exists(_thermalCapsFile))
                ReadCapsFile(_thermalCapsFile, _thermalInstanceCapacities);
            else
                MigrateThermalCapsFromPlayerPrefs();
            if (_thermalInstanceCapacities.Count == 0) return;
            foreach (object entity in EnumerateThermalStorages())
            {
                int entityId = (entity as IStaticEntity)?.Id.Value ?? -1;
                if (entityId != -1 && _thermalInstanceCapacities.TryGetValue(entityId, out int cap))
                    ApplyThermalOverrideToEntity(entity, cap);
            }
        }

        /// <summary>
        /// Only legacy entries whose ids match thermal storages present now are kept. The file is
        /// written even when empty, so the next load finds it and this migration runs at most once
        /// per save folder.
        /// </summary>
        private void MigrateThermalCapsFromPlayerPrefs()
        {
            var prefs = ParseCapsString(PlayerPrefs.GetString(K_THERMAL_CAPS, ""));
            if (prefs.Count > 0)
            {
                foreach (object entity in EnumerateThermalStorages())
                {
                    int entityId = (entity as IStaticEntity)?.Id.Value ?? -1;
                    if (entityId != -1 && prefs.TryGetValue(entityId, out int cap))
                        _thermalInstanceCapacities[entityId] = cap;
                }
            }
            SaveThermalInstanceCapacities();
        }

        /// <summary>
        /// Rewrites the whole per-save thermal file from the dictionary.
        /// </summary>
        private void SaveThermalInstanceCapacities()
        {
            WriteCapsFile(_thermalCapsFile, _thermalInstanceCapacities);
        }

        /// <summary>
        /// True only for ids added through SetAllowAll or loaded from instance_allow_all.txt.
        /// </summary>
        public bool IsAllowAll(int entityId) => _allowAllInstances.Contains(entityId);

        /// <summary>
        /// HashSet.Add returns false for an id already present, so a duplicate call does not
        /// rewrite the file.
        /// </summary>
        public void SetAllowAll(int entityId)
        {
            if (_allowAllInstances.Add(entityId))
                SaveAllowAll();
        }

        /// <summary>
        /// Saves only when the id was actually present.
        /// </summary>
        public void ClearAllowAll(int entityId)
        {
            if (_allowAllInstances.Remove(entityId))
                SaveAllowAll();
        }

        /// <summary>
        /// Without the file, the set stays as it is.
        /// </summary>
        private void LoadAllowAll()
        {
            if (!File.Exists(_allowAllFile)) return;
            // Reuse the capacity parser: keys are entity ids, values are ignored (always 1).
            var tmp = new Dictionary<int, int>();
            // SaveAllowAll writes each id with value 1, and ReadCapsFile keeps only positive
            // values, so every saved id survives the round trip.
            ReadCapsFile(_allowAllFile, tmp);
            foreach (var id in tmp.Keys)
                _allowAllInstances.Add(id);
        }

        /// <summary>
        /// The set is written through the same "id=value" writer as capacities, with every value
        /// fixed at 1.
        /// </summary>
        private void SaveAllowAll()
        {
            var dict = new Dictionary<int, int>();
            foreach (var id in _allowAllInstances)
                dict[id] = 1;
            WriteCapsFile(_allowAllFile, dict);
        }

        /// <summary>
        /// Rejects null, products excluded from stats, the Phantom product, and ids starting with
        /// "ParkVehicle_"; everything else counts as real.
        /// </summary>
        public bool IsRealProduct(Mafi.Core.Products.ProductProto p)
        {
            if (p == null) return false;
            if (p.IsExcludedFromStats) return false;
            if (p == Mafi.Core.Products.ProductProto.Phantom) return false;
            if (p.Id.Value.StartsWith("ParkVehicle_", StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Returns the real products of the same form as the storage proto's ProductType. A
        /// non-storage entity or a proto without a product type gives an empty sequence. The result
        /// is lazy and filters _protosDb each time it is enumerated.
        /// </summary>
        public IEnumerable<Mafi.Core.Products.ProductProto> AllProductsOfForm(IStaticEntity entity)
        {
            var proto = entity?.Prototype as Mafi.Core.Buildings.Storages.StorageProto;
            if (proto == null || !proto.ProductType.HasValue)
                return System.Linq.Enumerable.Empty<Mafi.Core.Products.ProductProto>();

            var form = proto.ProductType.Value;
            return System.Linq.Enumerable.Where(_protosDb.All<Mafi.Core.Products.ProductProto>(),
                p => p.Type.Equals(form) && IsRealProduct(p));
        }

        /// <summary>
        /// True only when the entity is flagged, its proto is a storage with a product type, and
        /// the product has that same type and is real.
        /// </summary>
        public bool AllowAllPermits(IStaticEntity entity, Mafi.Core.Products.ProductProto product)
        {
            if (entity == null || product == null)
                return false;
            if (!_allowAllInstances.Contains(entity.Id.Value))
                return false;
            if (!(entity.Prototype is Mafi.Core.Buildings.Storages.StorageProto proto))
                return false;
            if (!proto.ProductType.HasValue)
                return false;
            return product.Type.Equals(proto.ProductType.Value) && IsRealProduct(product);
        }

        // Apply every item in a changes dict. Called by the global 'Apply all changes' button.
        public void ApplyAll(Dictionary<object, int> changes)
        {
            // Each key is dispatched by its type. Thermal protos treat the value as heat, cargo
            // ship protos go to the ship path, and everything else goes through ApplyCapacity,
            // with the station flag derived from the proto type.
            int totalUpdated = 0;
            int typesApplied = 0;
            foreach (var kvp in changes)
            {
                int count;
                // The thermal handle is resolved lazily, so this test is false until thermal
                // storages have been enumerated at least once.
                if (_thermalProtoType != null && _thermalProtoType.IsInstanceOfType(kvp.Key))
                    count = ApplyThermalProtoHeat(kvp.Value);
                else if (CargoShipCapacityPatch.ShipProtoType != null && CargoShipCapacityPatch.ShipProtoType.IsInstanceOfType(kvp.Key))
                    count = ApplyCargoShipCapacity(kvp.Key, kvp.Value);
                else
                {
                    bool ts = _trainStationModuleProtoType != null && _trainStationModuleProtoType.IsInstanceOfType(kvp.Key);
                    count = ApplyCapacity(kvp.Key, ts, kvp.Value);
                }
                // Only accepted values count. For example, three changes where one is rejected and
                // the others update 4 and 0 buildings give typesApplied 2 and totalUpdated 4.
                if (count >= 0) { totalUpdated += count; typesApplied++; }
            }
            // This summary replaces the status each individual apply call set inside the loop.
            _lastStatus = typesApplied == 0
                ? "Nothing to apply — enter a value first."
                : totalUpdated > 0
                    ? ModTranslation.GetFmt("Capacity set for {0} storage type(s) — {1} building(s) updated!", typesApplied, totalUpdated)
                    : ModTranslation.GetFmt("Capacity set for {0} storage type(s)!", typesApplied);
        }

        /// <summary>
        /// Ore sorter reflection is resolved before the saved map is applied, since the shared map
        /// can hold "|unsorted"/"|sorted" ore sorter keys.
        /// </summary>
        private void LoadAndApplySavedCapacities()
        {
            EnsureOreSorterReflection();
            if (File.Exists(_globalCapsFile))
                ReadStringMap(_globalCapsFile, _savedCapacities);
            else
            {
                // One-time migration from the old PlayerPrefs save; the file then becomes the source.
                MergeStringMapFromPrefs(PlayerPrefs.GetString(K_SAVED_CAPS, ""), _savedCapacities);
                // The file is written even when the migrated map is empty, so the PlayerPrefs
                // fallback runs only once.
                WriteStringMap(_globalCapsFile, _savedCapacities);
            }
            ApplyAllSavedCapacities();
        }

        /// <summary>
        /// Rewrites the whole global capacities file from the in-memory map.
        /// </summary>
        private void SaveCapacities()
        {
            WriteStringMap(_globalCapsFile, _savedCapacities);
        }

        // ---------- Ore Sorting Plant buffer capacity ----------

        // Keyed by proto Id + "|unsorted" / "|sorted" in the shared capacity map. Applies to all
        // existing plants of the same type; returns how many were updated.
        private int ReconcileOreSorterCapacity(object protoObj, bool isOutput, int newCapacity)
        {
            // Returns -1 when the plant type or either proto field is missing, and touches neither
            // _savedCapacities nor the file; callers do that.
            if (protoObj == null || _oreSorterInputCapField == null || _oreSorterOutputCapField == null)
                return -1;
            // The proto field is written first so that plants built later start with the new
            // value.
            Quantity newQty = new Quantity(newCapacity);
            if (isOutput) _oreSorterOutputCapField.SetValue(protoObj, newQty);
            else _oreSorterInputCapField.SetValue(protoObj, newQty);
            int count = 0;
            if (_oreSorterEntityType != null)
            {
                foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
                {
                    // Input capacity is changed through the field behind the plant's Capacity
                    // property, and output capacity by forcing each per-product buffer. Every
                    // matching plant is counted, even if the backing field is missing.
                    if (!_oreSorterEntityType.IsInstanceOfType(e) || e.Prototype != protoObj) continue;
                    // Input = direct capacity backing write, output = every per-product buffer's ForceNewCapacityTo.
                    if (isOutput) ForEachOreSorterOutputBuffer(e, delegate(ProductBuffer buf) {
                        buf.ForceNewCapacityTo(newQty);
                    });
                    else _oreSorterCapacityBackingField?.SetValue(e, newQty);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The key pairs the proto Id with the buffer side. Reconcile failures are swallowed, but
        /// both map entries are removed and the file is saved anyway, so the override is forgotten
        /// even if the live plants were not reset.
        /// </summary>
        public void ResetOreSorterCapacity(object protoObj, bool isOutput)
        {
            EnsureOreSorterReflection();
            if (protoObj == null) return;
            string key = ((Mafi.Core.Prototypes.Proto)protoObj).Id.ToString() + (isOutput ? "|sorted" : "|unsorted");
            // Without a recorded default there is no value to return to, so the saved entry is
            // left as it is.
            if (!_oreSorterDefaults.TryGetValue(key, out int defaultCap))
                return;  // no override to reset
            try { ReconcileOreSorterCapacity(protoObj, isOutput, defaultCap); }
            catch { }
            _savedCapacities.Remove(key);
            _oreSorterDefaults.Remove(key);
            SaveCapacities();
        }

        /// <summary>
        /// True when either buffer side of this proto has a saved value.
        /// </summary>
        public bool HasOreSorterCapacityOverride(string protoId)
        {
            if (string.IsNullOrEmpty(protoId)) return false;
            return _savedCapacities.ContainsKey(protoId + "|unsorted")
                || _savedCapacities.ContainsKey(protoId + "|sorted");
        }

        // Visits every per-product output buffer of a plant instance.
        private void ForEachOreSorterOutputBuffer(object entity, Action<ProductBuffer> action)
        {
            // Does nothing if the ProductsData property or the buffer field is missing, or if
            // ProductsData returns null.
            if (_oreSorterProductsDataProp == null || _oreSorterProductDataBufferField == null) return;
            System.Collections.IEnumerable data = _oreSorterProductsDataProp.GetValue(entity) as System.Collections.IEnumerable;
            if (data == null) return;
            PropertyInfo valueProp = null;
            foreach (object entry in data)
            {
                // Value is looked up from the first entry's runtime type and reused, so all
                // entries are read as if they share that type; entries whose buffer is not a
                // ProductBuffer are skipped.
                if (valueProp == null) valueProp = entry.GetType().GetProperty("Value");
                object productData = valueProp?.GetValue(entry);
                if (productData == null) continue;
                if (_oreSorterProductDataBufferField.GetValue(productData) is ProductBuffer buf)
                    action(buf);
            }
        }

        /// <summary>
        /// Loads from the file or migrates from PlayerPrefs, then forces each storage that has a
        /// stored value. Runs after the type-wide capacities have been applied, so these values
        /// win.
        /// </summary>
        private void LoadAndApplyInstanceCapacities()
        {
            if (File.Exists(_instanceCapsFile))
                ReadCapsFile(_instanceCapsFile, _instanceCapacities);
            else
                MigrateInstanceCapsFromPlayerPrefs();

            if (_instanceCapacities.Count == 0 || _forceCapacityMethod == null)
                return;

            foreach (Mafi.Core.Buildings.Storages.Storage s in _entitiesManager.GetAllEntitiesOfType<Mafi.Core.Buildings.Storages.Storage>())
            {
                int entityId = s?.Id.Value ?? -1;
                if (entityId != -1 && _instanceCapacities.TryGetValue(entityId, out int cap))
                    _forceCapacityMethod.Invoke(s, new object[] { new Quantity(cap) });
            }
        }

        // One-time migration of instance caps from the old PlayerPrefs store (per-save already).
        private void MigrateInstanceCapsFromPlayerPrefs()
        {
            // Only legacy ids matching storages present now are kept. The file is always written
            // afterwards, so migration does not repeat for this save folder.
            var prefs = ParseCapsString(PlayerPrefs.GetString(K_INSTANCE_CAPS, ""));
            if (prefs.Count > 0)
            {
                foreach (Mafi.Core.Buildings.Storages.Storage s in _entitiesManager.GetAllEntitiesOfType<Mafi.Core.Buildings.Storages.Storage>())
                {
                    int entityId = s?.Id.Value ?? -1;
                    if (entityId != -1 && prefs.TryGetValue(entityId, out int cap))
                        _instanceCapacities[entityId] = cap;
                }
            }
            SaveInstanceCapacities();
        }

        /// <summary>
        /// Rewrites the whole per-building storage file.
        /// </summary>
        private void SaveInstanceCapacities()
        {
            WriteCapsFile(_instanceCapsFile, _instanceCapacities);
        }

        /// <summary>
        /// Stores and saves first, then forces the first cargo depot module with this id. Nothing
        /// is stored when the capacity is non-positive or a handle is missing.
        /// </summary>
        public void ApplyCargoInstanceCapacity(int entityId, int capacity)
        {
            if (capacity <= 0 || _forceCapacityMethod == null || _cargoDepotModuleEntityType == null)
                return;
            _cargoInstanceCapacities[entityId] = capacity;
            SaveCargoInstanceCapacities();
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                if (!_cargoDepotModuleEntityType.IsInstanceOfType(e)) continue;
                if (e.Id.Value == entityId)
                {
                    _forceCapacityMethod.Invoke(e, new object[] { new Quantity(capacity) });
                    return;
                }
            }
        }

        /// <summary>
        /// The module returns to its proto's current Capacity, which may be a type-wide Storage++
        /// value. With missing handles, the entry is removed and saved but the module is not reset.
        /// </summary>
        public void ClearCargoInstanceCapacity(int entityId)
        {
            if (!_cargoInstanceCapacities.ContainsKey(entityId)) return;
            _cargoInstanceCapacities.Remove(entityId);
            SaveCargoInstanceCapacities();
            if (_forceCapacityMethod == null || _capacityProtoField == null || _cargoDepotModuleEntityType == null) return;
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                if (!_cargoDepotModuleEntityType.IsInstanceOfType(e)) continue;
                if (e.Id.Value == entityId)
                {
                    Quantity defaultCap = (Quantity)_capacityProtoField.GetValue(e.Prototype);
                    _forceCapacityMethod.Invoke(e, new object[] { defaultCap });
                    return;
                }
            }
        }

        /// <summary>
        /// Null means no per-building cargo value for this id.
        /// </summary>
        public int? GetCargoInstanceCapacity(int entityId)
        {
            if (_cargoInstanceCapacities.TryGetValue(entityId, out int cap)) return cap;
            return null;
        }

        /// <summary>
        /// This one has no PlayerPrefs migration; with no file the dictionary stays empty and
        /// nothing is applied.
        /// </summary>
        private void LoadAndApplyCargoInstanceCapacities()
        {
            if (File.Exists(_cargoCapsFile))
                ReadCapsFile(_cargoCapsFile, _cargoInstanceCapacities);
            if (_cargoInstanceCapacities.Count == 0 || _forceCapacityMethod == null || _cargoDepotModuleEntityType == null)
                return;
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                if (!_cargoDepotModuleEntityType.IsInstanceOfType(e)) continue;
                if (_cargoInstanceCapacities.TryGetValue(e.Id.Value, out int cap))
                    _forceCapacityMethod.Invoke(e, new object[] { new Quantity(cap) });
            }
        }

        /// <summary>
        /// Rewrites the whole per-building cargo file.
        /// </summary>
        private void SaveCargoInstanceCapacities()
        {
            WriteCapsFile(_cargoCapsFile, _cargoInstanceCapacities);
        }

        /// <summary>
        /// Ship overrides are kept in CargoShipCapacityPatch and saved to their own per-save file,
        /// not in _savedCapacities. The proto must be a Proto, or the cast throws. The return value
        /// is the number of existing ships that CargoShipCapacityPatch reports as updated.
        /// </summary>
        public int ApplyCargoShipCapacity(object protoObj, int newCapacity)
        {
            if (newCapacity <= 0)
            {
                _lastStatus = ModTranslation.Get("Invalid capacity value. Must be a positive number.");
                return -1;
            }
            string protoId = ((Mafi.Core.Prototypes.Proto)protoObj).Id.Value;
            // The override is registered before existing ships are updated.
            CargoShipCapacityPatch.SetOverride(protoId, newCapacity);
            int updated = CargoShipCapacityPatch.ApplyToExistingShips(_entitiesManager, protoId, newCapacity);
            SaveCargoShipCapacities();
            LocStr? lProtoName = (protoObj as Mafi.Core.Prototypes.Proto)?.Strings.Name;
            _lastStatus = updated > 0
                ? ModTranslation.GetFmt("{0} capacity set to {1} ({2} updated)", lProtoName, newCapacity, updated)
                : ModTranslation.GetFmt("{0} capacity set to {1}", lProtoName, newCapacity);
            return updated;
        }

        /// <summary>
        /// Removes the override, then pushes the default from CargoShipCapacityPatch to existing
        /// ships only when that default is positive. The status shows the default in either case.
        /// </summary>
        public void ResetCargoShipCapacity(object protoObj)
        {
            string protoId = ((Mafi.Core.Prototypes.Proto)protoObj).Id.Value;
            CargoShipCapacityPatch.ClearOverride(protoId);
            int defaultCap = CargoShipCapacityPatch.GetDefaultCapacity(protoObj, _protosDb);
            if (defaultCap > 0)
                CargoShipCapacityPatch.ApplyToExistingShips(_entitiesManager, protoId, defaultCap);
            SaveCargoShipCapacities();
            LocStr? lProtoName = (protoObj as Mafi.Core.Prototypes.Proto)?.Strings.Name;
            _lastStatus = ModTranslation.GetFmt("{0} capacity reset to {1}", lProtoName, defaultCap);
        }

        /// <summary>
        /// Delegates to CargoShipCapacityPatch, which receives the protos database.
        /// </summary>
        public int GetCargoShipCurrentCapacity(object protoObj)
        {
            return CargoShipCapacityPatch.GetCurrentCapacity(protoObj, _protosDb);
        }

        /// <summary>
        /// Every saved ship override is handed to CargoShipCapacityPatch first, then each is pushed
        /// to existing ships; a missing file leaves an empty set of overrides.
        /// </summary>
        private void LoadAndApplyCargoShipCapacities()
        {
            var saved = new Dictionary<string, int>();
            if (File.Exists(_cargoShipCapsFile))
                ReadStringMap(_cargoShipCapsFile, saved);
            // LoadOverrides receives the freshly read map, including when it is empty.
            CargoShipCapacityPatch.LoadOverrides(saved);
            foreach (var kvp in saved)
                CargoShipCapacityPatch.ApplyToExistingShips(_entitiesManager, kvp.Key, kvp.Value);
        }

        /// <summary>
        /// Saves from CargoShipCapacityPatch.Overrides, not from a local map, so the file mirrors
        /// whatever the patch currently holds.
        /// </summary>
        private void SaveCargoShipCapacities()
        {
            var dict = new Dictionary<string, int>();
            foreach (var kvp in CargoShipCapacityPatch.Overrides)
                dict[kvp.Key] = kvp.Value;
            WriteStringMap(_cargoShipCapsFile, dict);
        }

        // Filter for an entity that should respond to a train capacity override.
        private bool IsTrainOverridableEntity(object entity)
        {
            // Both station modules and fuel modules qualify; either check is false when its type
            // was not resolved.
            return (_trainStationModuleEntityType != null && _trainStationModuleEntityType.IsInstanceOfType(entity))
                || (_trainStationFuelEntityType != null && _trainStationFuelEntityType.IsInstanceOfType(entity));
        }

        /// <summary>
        /// Unwraps the optional buffer in the given field and forces its capacity. Does nothing
        /// when a handle is missing, the field holds null, or the option is empty.
        /// </summary>
        private void SetBufferCap(FieldInfo field, object entity, int cap)
        {
            if (field == null || _optionBufferValueOrNullProp == null || _bufferForceCapacityMethod == null)
                return;
            object optBuffer = field.GetValue(entity);
            if (optBuffer == null) return;
            object buffer = _optionBufferValueOrNullProp.GetValue(optBuffer);
            if (buffer == null) return;
            _bufferForceCapacityMethod.Invoke(buffer, new object[] { new Quantity(cap) });
        }

        /// <summary>
        /// Non-positive caps and other entity types are ignored.
        /// </summary>
        private void ApplyTrainCapacityToBuffer(object entity, int cap)
        {
            if (cap <= 0) return;
            if (_trainStationModuleEntityType != null && _trainStationModuleEntityType.IsInstanceOfType(entity))
            {
                // Module buffer is resized via m_buffer and the module's own Capacity is written
                // in place.
                SetBufferCap(_moduleBufferField, entity, cap);
                // The module's Capacity field is written only when its handle exists; the buffer
                // is resized either way.
                _moduleCapacityBackingField?.SetValue(entity, new Quantity(cap));
            }
            else if (_trainStationFuelEntityType != null && _trainStationFuelEntityType.IsInstanceOfType(entity))
            {
                // A fuel module gets the same value on all three buffers: for example, a cap of
                // 400 sets primary, secondary and waste each to 400.
                SetBufferCap(_fuelPrimaryBufferField, entity, cap);
                SetBufferCap(_fuelSecondaryBufferField, entity, cap);
                SetBufferCap(_fuelWasteBufferField, entity, cap);
            }
        }

        /// <summary>
        /// Instead of storing old values, the entity's own recompute routine runs, so it falls back
        /// to whatever its proto now holds. Failures are swallowed.
        /// </summary>
        private void RestoreTrainDefault(object entity)
        {
            try
            {
                // A module recomputes through onCapacityMultChanged, fed with the current
                // multiplier value, the same call used after proto edits.
                if (_trainStationModuleEntityType != null && _trainStationModuleEntityType.IsInstanceOfType(entity))
                {
                    if (_trainStationOnCapacityMultChangedMethod != null
                        && _trainStationMultiplierField != null
                        && _trainStationMultiplierValueProp != null)
                    {
                        object mult = _trainStationMultiplierField.GetValue(entity);
                        if (mult != null)
                        {
                            object multValue = _trainStationMultiplierValueProp.GetValue(mult);
                            _trainStationOnCapacityMultChangedMethod.Invoke(entity, new object[] { multValue });
                        }
                    }
                }
                else if (_trainStationFuelEntityType != null && _trainStationFuelEntityType.IsInstanceOfType(entity))
                {
                    // A fuel module rebuilds its buffer capacities through
                    // refreshBufferCapacities.
                    _trainStationFuelRefreshBuffersMethod?.Invoke(entity, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores and saves first, then applies to the first station or fuel module with this id.
        /// </summary>
        public void ApplyTrainInstanceCapacity(int entityId, int capacity)
        {
            if (capacity <= 0) return;
            _trainInstanceCapacities[entityId] = capacity;
            SaveTrainInstanceCapacities();
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                if (!IsTrainOverridableEntity(e)) continue;
                if (e.Id.Value == entityId)
                {
                    ApplyTrainCapacityToBuffer(e, capacity);
                    return;
                }
            }
        }

        /// <summary>
        /// After the entry is removed and saved, the matching entity recomputes its own default.
        /// </summary>
        public void ClearTrainInstanceCapacity(int entityId)
        {
            if (!_trainInstanceCapacities.ContainsKey(entityId)) return;
            _trainInstanceCapacities.Remove(entityId);
            SaveTrainInstanceCapacities();
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                if (!IsTrainOverridableEntity(e)) continue;
                if (e.Id.Value == entityId)
                {
                    RestoreTrainDefault(e);
                    return;
                }
            }
        }

        /// <summary>
        /// Null means no per-building train value for this id.
        /// </summary>
        public int? GetTrainInstanceCapacity(int entityId)
        {
            if (_trainInstanceCapacities.TryGetValue(entityId, out int cap)) return cap;
            return null;
        }

        // Re-applies a module or fuel instance override after an upgrade replaced the entity
        // (vanilla -> electric swap creates a fresh entity with default capacity).
        public void ReapplyTrainOverride(object entity)
        {
            // Non-static entities and entities without an id are skipped.
            int entityId = (entity as Mafi.Core.Entities.Static.IStaticEntity)?.Id.Value ?? -1;
            if (entityId == -1) return;

            // A per-building value wins and ends the method.
            if (_trainInstanceCapacities.TryGetValue(entityId, out int inst) && inst > 0)
            {
                ApplyTrainCapacityToBuffer(entity, inst);
                return;
            }

            // No instance override — fall back to the prototype-scoped default if one is set.
            Mafi.Core.Entities.Static.StaticEntityProto proto = (entity as Mafi.Core.Entities.Static.IStaticEntity)?.Prototype;
            // _fuelProtoOverrides is filled by ApplyFuelCapacityInternal and keyed by proto Id
            // string, so the new entity's proto must match that key for the fallback to apply.
            string protoId = proto?.Id.ToString();
            if (protoId != null && _fuelProtoOverrides.TryGetValue(protoId, out int protoCap) && protoCap > 0)
                ApplyTrainCapacityToBuffer(entity, protoCap);
        }

        // Default capacity = the AllowedFuels[0].PrimaryProduct quantity.
        private int GetFuelDefaultPrimaryQty(object fuelProto)
        {
            // Any exception or missing handle gives 0.
            try
            {
                if (_fuelAllowedFuelsProp == null || _fuelDefPrimaryProductField == null)
                    return 0;
                var arr = _fuelAllowedFuelsProp.GetValue(fuelProto) as System.Collections.IEnumerable;
                if (arr == null) return 0;
                // Only the first non-null fuel definition is read. If its PrimaryProduct is not a
                // ProductQuantity, the loop stops and the method returns 0.
                foreach (object fuelDef in arr)
                {
                    if (fuelDef == null) continue;
                    var prodQtyObj = _fuelDefPrimaryProductField.GetValue(fuelDef);
                    if (prodQtyObj is Mafi.Core.ProductQuantity pq)
                        return pq.Quantity.Value;
                    break;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Records the value in memory, then resizes the buffers of every fuel module of this proto
        /// that lacks a per-building value. No proto field is written. Persistence comes from
        /// ApplyCapacity recording the value in _savedCapacities.
        /// </summary>
        private int ApplyFuelCapacityInternal(object fuelProto, int newCapacity)
        {
            if (newCapacity <= 0 || _trainStationFuelEntityType == null)
                return -1;
            try
            {
                string protoId = ((Mafi.Core.Prototypes.Proto)fuelProto).Id.ToString();
                // The value is recorded before the scan, so ReapplyTrainOverride can use it for
                // upgraded modules even when none exist yet.
                _fuelProtoOverrides[protoId] = newCapacity;

                int count = 0;
                foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
                {
                    if (!_trainStationFuelEntityType.IsInstanceOfType(e)) continue;
                    if (e.Prototype != fuelProto) continue;
                    int entityId = e.Id.Value;
                    if (_trainInstanceCapacities.ContainsKey(entityId)) continue; // instance override wins
                    ApplyTrainCapacityToBuffer(e, newCapacity);
                    count++;
                }
                // The status always uses the "updated" wording, even when the count is 0.
                _lastStatus = ModTranslation.GetFmt("{0} capacity set to {1} ({2} updated)", ((Mafi.Core.Prototypes.Proto)fuelProto).Strings.Name, newCapacity, count);
                return count;
            }
            catch (Exception ex) { _lastStatus = "Error: " + ex.Message; return -1; }
        }

        // Effective capacity for the UI: override OR computed default.
        public int GetFuelCurrentCapacity(object fuelProto, int defaultCap)
        {
            // The cast inside the try means a non-Proto argument is swallowed and simply yields
            // defaultCap.
            try
            {
                string protoId = ((Mafi.Core.Prototypes.Proto)fuelProto).Id.ToString();
                if (_fuelProtoOverrides.TryGetValue(protoId, out int cap) && cap > 0)
                    return cap;
            }
            catch { }
            return defaultCap;
        }

        // Fuel modules are driven by their transfer period: primary quantity per period, scaled to 60 s.
        private int GetFuelPer60(object fuelProto)
        {
            // Returns 0 when the proto or period handle is missing.
            if (fuelProto == null || _fuelTransferPeriodField == null)
                return 0;
            try
            {
                int qty = GetFuelDefaultPrimaryQty(fuelProto);
                Duration d = (Duration)_fuelTransferPeriodField.GetValue(fuelProto);
                // The period is clamped to at least 1 tick to avoid dividing by zero. For example,
                // a primary quantity of 20 every 100 ticks gives 20 × 600 / 100 = 120 per 60 s.
                return (int)System.Math.Round(qty * (600.0 / System.Math.Max(1, d.Ticks)));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Only the transfer period changes; the primary quantity is fixed. A per60 of 0 or less is
        /// rejected with the "unavailable" status. Success returns 0 rather than a building count.
        /// </summary>
        private int ApplyFuelThroughput(object fuelProto, int per60)
        {
            if (fuelProto == null || _fuelTransferPeriodField == null || per60 <= 0)
            { _lastStatus = "Fuel module throughput feature unavailable."; return -1; }
            try
            {
                string id = ((Mafi.Core.Prototypes.Proto)fuelProto).Id.ToString();
                // The first write snapshots the original period so RestoreFuel can put it back
                // after any number of edits.
                if (!_throughputOriginals.ContainsKey(id))
                    _throughputOriginals[id] = new TpSnapshot
                    {
                        A = _fuelTransferPeriodField.GetValue(fuelProto),
                        Kind = TpKind.Fuel
                    };
                // Quantity is clamped to at least 1. For example, with quantity 20, a per60 of 120
                // gives 100 ticks and a per60 of 7 gives round(1714.29) = 1714 ticks.
                int qty = System.Math.Max(1, GetFuelDefaultPrimaryQty(fuelProto));
                int ticks = System.Math.Max(1, (int)System.Math.Round(qty * 600.0 / per60));
                _fuelTransferPeriodField.SetValue(fuelProto, new Duration(ticks));
                _lastStatus = ModTranslation.GetFmt("Set {0} throughput to {1}/60s", ((Mafi.Core.Prototypes.Proto)fuelProto).Strings.Name, per60);
                return 0;
            }
            catch (Exception ex) { _lastStatus = "Error: " + ex.Message; return -1; }
        }

        /// <summary>
        /// Puts back the snapshotted period when a Fuel snapshot exists; the snapshot itself is
        /// kept.
        /// </summary>
        private void RestoreFuel(object fuelProto)
        {
            if (fuelProto == null || _fuelTransferPeriodField == null) return;
            try
            {
                string id = ((Mafi.Core.Prototypes.Proto)fuelProto).Id.ToString();
                if (_throughputOriginals.TryGetValue(id, out TpSnapshot s) && s.Kind == TpKind.Fuel && s.A != null)
                    _fuelTransferPeriodField.SetValue(fuelProto, s.A);
            }
            catch { }
        }

        /// <summary>
        /// There is no PlayerPrefs migration here; without the file, no per-building train values
        /// exist.
        /// </summary>
        private void LoadAndApplyTrainInstanceCapacities()
        {
            if (File.Exists(_trainCapsFile))
                ReadCapsFile(_trainCapsFile, _trainInstanceCapacities);
            if (_trainInstanceCapacities.Count == 0) return;
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                if (IsTrainOverridableEntity(e) && _trainInstanceCapacities.TryGetValue(e.Id.Value, out int cap))
                    ApplyTrainCapacityToBuffer(e, cap);
            }
        }

        /// <summary>
        /// Rewrites the whole per-building train file.
        /// </summary>
        private void SaveTrainInstanceCapacities()
        {
            WriteCapsFile(_trainCapsFile, _trainInstanceCapacities);
        }

        // ---------- per-save paths and settings files ----------

        private void SetupPerSavePaths(string gameName)
        {
            // A null name becomes an empty string. An empty folder name makes Path.Combine return
            // the root folder itself, so the per-save files then sit beside the global ones.
            string folder = SanitizeFolderName(gameName ?? "");
            _perSaveDir = Path.Combine(MachineStorageSettingsDir, folder);
            _instanceCapsFile = Path.Combine(_perSaveDir, "instance_capacities.txt");
            _allowAllFile = Path.Combine(_perSaveDir, "instance_allow_all.txt");
            _thermalCapsFile = Path.Combine(_perSaveDir, "thermal_capacities.txt");
            _cargoCapsFile = Path.Combine(_perSaveDir, "cargo_module_capacities.txt");
            _cargoShipCapsFile = Path.Combine(_perSaveDir, "cargo_ship_capacities.txt");
            _trainCapsFile = Path.Combine(_perSaveDir, "train_module_capacities.txt");
            _shipyardCapFile = Path.Combine(_perSaveDir, "shipyard_capacity.txt");
            _throughputFile = Path.Combine(_perSaveDir, "throughput.txt");
            _machineStorageFile = Path.Combine(_perSaveDir, "machine_storage.txt");
            // These two files are shared by all saves, unlike the per-save files above.
            _globalCapsFile = Path.Combine(MachineStorageSettingsDir, "global_capacities.txt");
            _globalThermalFile = Path.Combine(MachineStorageSettingsDir, "global_thermal.txt");
            // Clears the shipyard patch's cached state, since the per-save shipyard file may now
            // be a different one.
            ShipyardCapacityPatch.ResetCache();
        }

        /// <summary>
        /// Each invalid file-name character becomes '_', and then the ends are trimmed: for example
        /// "My:Save " becomes "My_Save".
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }

        // "id=cap|id=cap" (legacy PlayerPrefs format).
        private static Dictionary<int, int> ParseCapsString(string saved)
        {
            // An empty input gives an empty map.
            var result = new Dictionary<int, int>();
            if (string.IsNullOrEmpty(saved)) return result;
            // Malformed pairs and non-positive caps are dropped, and a repeated id keeps its last
            // value: "12=500|x=3|14=0" gives {12: 500}.
            foreach (string pair in saved.Split('|'))
            {
                string[] parts = pair.Split('=');
                if (parts.Length == 2 && int.TryParse(parts[0], out int id) && int.TryParse(parts[1], out int cap) && cap > 0)
                    result[id] = cap;
            }
            return result;
        }

        /// <summary>
        /// Reads one "id=cap" per line and merges into the given dictionary without clearing it.
        /// Bad lines and non-positive values are skipped. A read error is swallowed, leaving
        /// whatever was merged before it.
        /// </summary>
        private static void ReadCapsFile(string path, Dictionary<int, int> caps)
        {
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split('=');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int id) && int.TryParse(parts[1], out int cap) && cap > 0)
                        caps[id] = cap;
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the folder if needed and replaces the whole file with one "id=cap" line per
        /// entry; an empty path or a write error leaves the file as it was.
        /// </summary>
        private static void WriteCapsFile(string path, Dictionary<int, int> caps)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var lines = new List<string>();
                foreach (var kv in caps)
                    lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(path, lines);
            }
            catch { }
        }

        /// <summary>
        /// Splits each line at the first '=', so keys may contain '|' (as ore sorter keys do):
        /// "Foo|sorted=300" stores 300 under "Foo|sorted". An empty key or a non-positive value is
        /// skipped.
        /// </summary>
        private static void ReadStringMap(string path, Dictionary<string, int> map)
        {
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && int.TryParse(line.Substring(eq + 1), out int v) && v > 0)
                        map[line.Substring(0, eq)] = v;
                }
            }
            catch { }
        }

        /// <summary>
        /// Same folder creation and whole-file replacement as WriteCapsFile, but with string keys.
        /// </summary>
        private static void WriteStringMap(string path, Dictionary<string, int> map)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var lines = new List<string>();
                foreach (var kv in map)
                    lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(path, lines);
            }
            catch { }
        }

        /// <summary>
        /// Splits the legacy string on '|' first, then each piece at its first '='; pieces with an
        /// empty key or a non-positive value are dropped.
        /// </summary>
        private static void MergeStringMapFromPrefs(string saved, Dictionary<string, int> map)
        {
            if (string.IsNullOrEmpty(saved)) return;
            foreach (string pair in saved.Split('|'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && int.TryParse(pair.Substring(eq + 1), out int v) && v > 0)
                    map[pair.Substring(0, eq)] = v;
            }
        }

        // ---------- Shipyard capacity ----------

        public int GetShipyardCapacity()
        {
            // Delegates to ShipyardCapacityPatch, which reads the value from the entities manager.
            return ShipyardCapacityPatch.GetCapacity(_entitiesManager);
        }

        // When Cheat++ is loaded it owns the shipyard capacity.
        public bool ShipyardCapacityOwnedByCheatPP => CheatPPBridge.IsLoaded();

        /// <summary>
        /// Values below 1 set an error status. When CheatPPBridge reports loaded, the method
        /// returns with no change and no status. The capacity is saved only when
        /// ShipyardCapacityPatch reports success; otherwise the status reports no shipyard.
        /// </summary>
        public void SetShipyardCapacity(int newCapacity)
        {
            if (newCapacity < 1)
            {
                _lastStatus = ModTranslation.Get("Invalid capacity value. Must be a positive number.");
                return;
            }
            if (CheatPPBridge.IsLoaded()) return;
            if (ShipyardCapacityPatch.ApplyCapacity(_entitiesManager, newCapacity))
            {
                SaveShipyardCapacity(newCapacity);
                _lastStatus = ModTranslation.GetFmt("Shipyard capacity set to {0}", newCapacity);
                return;
            }
            _lastStatus = ModTranslation.Get("No shipyard found");
        }

        /// <summary>
        /// The per-save folder is created here because this may be the first file written for the
        /// save.
        /// </summary>
        private void SaveShipyardCapacity(int capacity)
        {
            try
            {
                if (string.IsNullOrEmpty(_shipyardCapFile)) return;
                Directory.CreateDirectory(_perSaveDir);
                File.WriteAllText(_shipyardCapFile, capacity.ToString());
            }
            catch { }
        }

        // Retries for a while after load until the shipyard exists and the saved capacity sticks.
        private System.Collections.IEnumerator RestoreShipyardCapacity()
        {
            // Waits 5 s, then makes up to 90 attempts one second apart, about 95 s in all. Each
            // attempt re-reads the file, and the loop ends once the value applies or CheatPPBridge
            // reports loaded.
            yield return new WaitForSeconds(5f);
            for (int attempt = 0; attempt < 90; attempt++)
            {
                if (_shipyardCapRestored) yield break;
                if (CheatPPBridge.IsLoaded()) yield break;
                try
                {
                    if (File.Exists(_shipyardCapFile)
                        && int.TryParse(File.ReadAllText(_shipyardCapFile).Trim(), out int cap) && cap > 0
                        && ShipyardCapacityPatch.ApplyCapacity(_entitiesManager, cap))
                        _shipyardCapRestored = true;
                }
                catch { }
                yield return new WaitForSeconds(1f);
            }
        }

        // ============================================================
        // THROUGHPUT (transfer speed).
        // Throughput is stored/edited per 60 seconds (600 ticks). Storages use
        // TransferLimit/TransferLimitDuration, cargo ship modules QuantityPerExchange/
        // DurationPerExchange, train stations TransferQuantity/TransferPeriod and fuel
        // modules their transfer period.
        // ============================================================

        private int GetStoragePer60(Mafi.Core.Buildings.Storages.StorageProto proto)
        {
            // Returns 0 when the proto or either transfer field handle is missing, or when reading
            // throws.
            if ((Mafi.Core.Prototypes.Proto)proto == (Mafi.Core.Prototypes.Proto)null
                || _tpTransferLimitField == null || _tpTransferLimitDurationField == null)
                return 0;
            try
            {
                Quantity q = (Quantity)_tpTransferLimitField.GetValue(proto);
                Duration d = (Duration)_tpTransferLimitDurationField.GetValue(proto);
                // For example, a TransferLimit of 50 per 10 ticks gives 50 × 600 / 10 = 3000 per
                // 60 s.
                return (int)System.Math.Round(q.Value * (600.0 / System.Math.Max(1, d.Ticks)));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Both transfer field handles must be non-null; the callers check this before calling.
        /// </summary>
        private void WriteStorage(Mafi.Core.Buildings.Storages.StorageProto proto, int per60)
        {
            string id = proto.Id.ToString();
            // Only the first write snapshots, so RestoreStorage returns to the pre-override values
            // however many times this runs.
            if (!_throughputOriginals.ContainsKey(id))
                _throughputOriginals[id] = new TpSnapshot
                {
                    A = _tpTransferLimitField.GetValue(proto),
                    B = _tpTransferLimitDurationField.GetValue(proto),
                    PerTick = _tpThroughputPerTickField?.GetValue(proto),
                    Kind = TpKind.Storage
                };
            // For example, a per60 of 3000 becomes 5 per 1 tick; the per-tick field is then set to
            // 5 / 1 as a partial quantity, to stay consistent with the pair.
            ComputeTransfer(per60, out int q, out int dt);
            Quantity qty = new Quantity(q);
            _tpTransferLimitField.SetValue(proto, qty);
            _tpTransferLimitDurationField.SetValue(proto, new Duration(dt));
            // Also write the cached per-tick field.
            if (_tpThroughputPerTickField != null)
                _tpThroughputPerTickField.SetValue(proto, qty.AsPartial / dt);
        }

        /// <summary>
        /// Success returns 0 rather than a building count; callers treat only negative values as
        /// failure.
        /// </summary>
        private int ApplyStorageThroughput(global::Mafi.Core.Buildings.Storages.StorageProto proto, int per60)
        {
            if ((Mafi.Core.Prototypes.Proto)proto == (Mafi.Core.Prototypes.Proto)null
                || _tpTransferLimitField == null || _tpTransferLimitDurationField == null)
            { _lastStatus = "Throughput feature unavailable."; return -1; }
            try
            {
                WriteStorage(proto, per60);
                _lastStatus = ModTranslation.GetFmt("Set {0} throughput to {1}/60s", ((Mafi.Core.Prototypes.Proto)proto).Strings.Name, per60);
                return 0;
            }
            catch (Exception ex) { _lastStatus = "Error: " + ex.Message; return -1; }
        }

        /// <summary>
        /// Writes back each snapshotted value that is present; without a Storage snapshot it does
        /// nothing. The snapshot itself is kept.
        /// </summary>
        private void RestoreStorage(global::Mafi.Core.Buildings.Storages.StorageProto proto)
        {
            if ((Mafi.Core.Prototypes.Proto)proto == (Mafi.Core.Prototypes.Proto)null) return;
            try
            {
                string id = proto.Id.ToString();
                if (_throughputOriginals.TryGetValue(id, out TpSnapshot s) && s.Kind == TpKind.Storage
                    && _tpTransferLimitField != null && _tpTransferLimitDurationField != null)
                {
                    if (s.A != null) _tpTransferLimitField.SetValue(proto, s.A);
                    if (s.B != null) _tpTransferLimitDurationField.SetValue(proto, s.B);
                    if (s.PerTick != null && _tpThroughputPerTickField != null) _tpThroughputPerTickField.SetValue(proto, s.PerTick);
                }
            }
            catch { }
        }

        // ---- cargo ship module (CargoDepot subclass): QuantityPerExchange/Duration ----

        private int GetCargoDepotPer60(object protoObj)
        {
            // Same per-60 formula as storages, applied to QuantityPerExchange and
            // DurationPerExchange.
            if (protoObj == null || _cdmQuantityPerExchangeField == null || _cdmDurationPerExchangeField == null)
                return 0;
            try
            {
                Quantity q = (Quantity)_cdmQuantityPerExchangeField.GetValue(protoObj);
                Duration d = (Duration)_cdmDurationPerExchangeField.GetValue(protoObj);
                return (int)System.Math.Round(q.Value * (600.0 / System.Math.Max(1, d.Ticks)));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Callers must ensure both cargo exchange field handles exist; only the per-tick handle is
        /// optional here.
        /// </summary>
        private void WriteCargoDepot(object protoObj, int per60)
        {
            string id = ((Mafi.Core.Prototypes.Proto)protoObj).Id.ToString();
            if (!_throughputOriginals.ContainsKey(id))
                _throughputOriginals[id] = new TpSnapshot
                {
                    A = _cdmQuantityPerExchangeField.GetValue(protoObj),
                    B = _cdmDurationPerExchangeField.GetValue(protoObj),
                    PerTick = _cdmThroughputPerTickField?.GetValue(protoObj),
                    Kind = TpKind.CargoDepot
                };
            // Keeps the proto's own duration; only the quantity changes.
            Duration d = (Duration)_cdmDurationPerExchangeField.GetValue(protoObj);
            // For example, a duration of 200 ticks and a per60 of 90 give round(90 × 200 / 600) =
            // 30 per exchange, with a minimum of 1.
            int ticks = System.Math.Max(1, d.Ticks);
            int qty = System.Math.Max(1, (int)System.Math.Round(
                per60 * ticks / 600.0));
            Quantity q = new Quantity(qty);
            _cdmQuantityPerExchangeField.SetValue(protoObj, q);
            if (_cdmThroughputPerTickField != null)
                _cdmThroughputPerTickField.SetValue(protoObj, q.AsPartial / ticks);
        }

        /// <summary>
        /// Success returns 0; missing handles set the "unavailable" status and return -1.
        /// </summary>
        private int ApplyCargoDepotThroughput(object protoObj, int per60)
        {
            if (protoObj == null || _cdmQuantityPerExchangeField == null || _cdmDurationPerExchangeField == null)
            { _lastStatus = "Cargo ship module throughput feature unavailable."; return -1; }
            try
            {
                WriteCargoDepot(protoObj, per60);
                _lastStatus = ModTranslation.GetFmt("Set {0} throughput to {1}/60s", ((Mafi.Core.Prototypes.Proto)protoObj).Strings.Name, per60);
                return 0;
            }
            catch (Exception ex) { _lastStatus = "Error: " + ex.Message; return -1; }
        }

        /// <summary>
        /// Restores the quantity and per-tick rate only. The duration is never changed by
        /// WriteCargoDepot, so B is not needed.
        /// </summary>
        private void RestoreCargoDepot(object protoObj)
        {
            if (protoObj == null) return;
            try
            {
                string id = ((Mafi.Core.Prototypes.Proto)protoObj).Id.ToString();
                if (_throughputOriginals.TryGetValue(id, out TpSnapshot s) && s.Kind == TpKind.CargoDepot
                    && _cdmQuantityPerExchangeField != null)
                {
                    if (s.A != null) _cdmQuantityPerExchangeField.SetValue(protoObj, s.A);
                    if (s.PerTick != null && _cdmThroughputPerTickField != null) _cdmThroughputPerTickField.SetValue(protoObj, s.PerTick);
                }
            }
            catch { }
        }

        // ---- train station (servo loader): TransferQuantity/TransferPeriod ----

        private int GetStationPer60(object protoObj)
        {
            // Same per-60 formula, applied to TransferQuantity and TransferPeriod.
            if (protoObj == null || _tsTransferQuantityField == null || _tsTransferPeriodField == null)
                return 0;
            try
            {
                Quantity q = (Quantity)_tsTransferQuantityField.GetValue(protoObj);
                Duration d = (Duration)_tsTransferPeriodField.GetValue(protoObj);
                return (int)System.Math.Round(q.Value * (600.0 / System.Math.Max(1, d.Ticks)));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Same snapshot and ComputeTransfer steps as WriteStorage, followed by a refresh so live
        /// modules of this proto pick up the new values.
        /// </summary>
        private void WriteStation(Mafi.Core.Prototypes.Proto proto, int per60)
        {
            string id = proto.Id.ToString();
            if (!_throughputOriginals.ContainsKey(id))
                _throughputOriginals[id] = new TpSnapshot
                {
                    A = _tsTransferQuantityField.GetValue(proto),
                    B = _tsTransferPeriodField.GetValue(proto),
                    PerTick = _tsThroughputPerTickField?.GetValue(proto),
                    Kind = TpKind.Station
                };
            ComputeTransfer(per60, out int q, out int dt);
            Quantity qty = new Quantity(q);
            _tsTransferQuantityField.SetValue(proto, qty);
            _tsTransferPeriodField.SetValue(proto, new Duration(dt));
            if (_tsThroughputPerTickField != null)
                _tsThroughputPerTickField.SetValue(proto, qty.AsPartial / dt);
            RefreshStationInstances(proto);
        }

        // Restores the station and its electric (-E) twin.
        private void RestoreStation(Mafi.Core.Prototypes.Proto proto)
        {
            // The electric twin is found by appending "_ELEC" to the base Id, and only the first
            // match is restored.
            if (proto == (Mafi.Core.Prototypes.Proto)null) return;
            RestoreStationProto(proto);
            string electricId = proto.Id.Value + "_ELEC";
            foreach (Mafi.Core.Prototypes.Proto elec in _protosDb.All(_trainStationModuleProtoType))
            {
                if (elec.Id.Value == electricId) { RestoreStationProto(elec); return; }
            }
        }

        /// <summary>
        /// Instances are refreshed only when a Station snapshot was actually put back; failures are
        /// swallowed.
        /// </summary>
        private void RestoreStationProto(Mafi.Core.Prototypes.Proto proto)
        {
            try
            {
                string id = proto.Id.ToString();
                if (_throughputOriginals.TryGetValue(id, out TpSnapshot s) && s.Kind == TpKind.Station
                    && _tsTransferQuantityField != null && _tsTransferPeriodField != null)
                {
                    if (s.A != null) _tsTransferQuantityField.SetValue(proto, s.A);
                    if (s.B != null) _tsTransferPeriodField.SetValue(proto, s.B);
                    if (s.PerTick != null && _tsThroughputPerTickField != null) _tsThroughputPerTickField.SetValue(proto, s.PerTick);
                    RefreshStationInstances(proto);
                }
            }
            catch { }
        }

        // Refreshes the live instances from the proto so a proto edit takes effect.
        private void RefreshStationInstances(Mafi.Core.Prototypes.Proto proto)
        {
            // Uses the same onCapacityMultChanged call as ApplyTrainCapToProto; any missing handle
            // makes this a no-op.
            if (_trainStationModuleEntityType == null || _trainStationOnCapacityMultChangedMethod == null
                || _trainStationMultiplierField == null || _trainStationMultiplierValueProp == null)
                return;
            foreach (IStaticEntity e in _entitiesManager.GetAllEntitiesOfType<IStaticEntity>())
            {
                // The comparison is by reference, so only modules built from this exact proto
                // object are refreshed.
                if (!_trainStationModuleEntityType.IsInstanceOfType(e) || (object)e.Prototype != (object)proto) continue;
                object mult = _trainStationMultiplierField.GetValue(e);
                if (mult != null)
                {
                    object mv = _trainStationMultiplierValueProp.GetValue(mult);
                    _trainStationOnCapacityMultChangedMethod.Invoke(e, new object[] { mv });
                }
            }
        }

        /// <summary>
        /// Writes the base proto, then its "_ELEC" twin if one exists. The twin gets its own
        /// snapshot on its first write. The status names only the base proto.
        /// </summary>
        private int ApplyStationThroughput(Mafi.Core.Prototypes.Proto proto, int per60)
        {
            if (proto == (Mafi.Core.Prototypes.Proto)null || _tsTransferQuantityField == null || _tsTransferPeriodField == null
                || _trainStationModuleProtoType == null)
            { _lastStatus = "Train station throughput feature unavailable."; return -1; }
            try
            {
                WriteStation(proto, per60);
                // Electric (-E) twin shares the capacity rule; mirror there too.
                string electricId = proto.Id.Value + "_ELEC";
                // Only the first proto whose Id equals the twin Id is written.
                foreach (Mafi.Core.Prototypes.Proto elec in _protosDb.All(_trainStationModuleProtoType))
                {
                    if (elec.Id.Value == electricId) { WriteStation(elec, per60); break; }
                }
                _lastStatus = ModTranslation.GetFmt("Set {0} throughput to {1}/60s", proto.Strings.Name, per60);
                return 0;
            }
            catch (Exception ex) { _lastStatus = "Error: " + ex.Message; return -1; }
        }

        /// <summary>
        /// Mirrors LoadAndApplySavedCapacities: the file wins, otherwise PlayerPrefs is migrated
        /// once and written to the file.
        /// </summary>
        private void LoadAndApplySavedThroughputs()
        {
            if (File.Exists(_throughputFile))
                ReadStringMap(_throughputFile, _savedThroughputs);
            else
            {
                MergeStringMapFromPrefs(PlayerPrefs.GetString(K_SAVED_THROUGHPUTS, ""), _savedThroughputs);
                WriteStringMap(_throughputFile, _savedThroughputs);
            }
            ApplyAllSavedThroughputs();
        }

        /// <summary>
        /// Only saved ids that match an entry in _allStorageTypes are applied; others stay in the
        /// map untouched.
        /// </summary>
        private void ApplyAllSavedThroughputs()
        {
            if (_savedThroughputs.Count == 0) return;
            EnsureThroughputReflection();
            bool removedCargo = false;
            foreach (StorageTypeEntry entry in _allStorageTypes)
            {
                string id = ((Mafi.Core.Prototypes.Proto)entry.ProtoObj).Id.ToString();
                // Each entry's default is cached before its override is written, so
                // GetDefaultThroughputPer60 reports the pre-override rate.
                if (!_savedThroughputs.TryGetValue(id, out int per60)) continue;
                // Cargo ship modules/ships are disabled for throughput.
                if (entry.Category == "Cargo Ship") { _savedThroughputs.Remove(id); removedCargo = true; continue; }
                // The default is read here, before the write below, while the proto still holds
                // its original rate.
                if (!_throughputDefaults.ContainsKey(id))
                    _throughputDefaults[id] = GetThroughputPer60(entry);
                // Dispatches on the entry's flags in the same order as ApplyThroughputForEntry.
                // The storage branch calls WriteStorage directly, so it does not change the
                // status.
                if (entry.IsTrainStation)
                    ApplyStationThroughput(entry.ProtoObj as Mafi.Core.Prototypes.Proto, per60);
                else if (entry.IsTrainFuel)
                    ApplyFuelThroughput(entry.ProtoObj, per60);
                else if (entry.IsCargoDepot)
                    ApplyCargoDepotThroughput(entry.ProtoObj, per60);
                else if ((Mafi.Core.Prototypes.Proto)entry.Proto != (Mafi.Core.Prototypes.Proto)null && _tpTransferLimitField != null)
                    WriteStorage(entry.Proto, per60);
            }
            // The file is rewritten only when Cargo Ship entries were dropped from the map.
            if (removedCargo) SaveThroughputs();
        }

        private void SaveThroughputs()
        {
            WriteStringMap(_throughputFile, _savedThroughputs);
        }

        /// <summary>
        /// Does nothing when no override is active. Otherwise 0 is saved, and every thermal storage
        /// without its own value is passed null.
        /// </summary>
        public void ResetThermalProtoHeat()
        {
            if (_thermalProtoHeatOverride <= 0) return;
            _thermalProtoHeatOverride = 0;
            SaveThermalProtoHeat();
            foreach (object entity in EnumerateThermalStorages())
            {
                int entityId = (entity as Mafi.Core.Entities.Static.IStaticEntity)?.Id.Value ?? -1;
                // Instance-overridden entities keep their override; everyone else back to unlimited.
                if (entityId == -1 || !_thermalInstanceCapacities.ContainsKey(entityId))
                    ApplyThermalOverrideToEntity(entity, null);
            }
        }

        // Applies one capacity entry; true if something was reset. Shared by the single-entry
        // button and the tab-wide bulk reset.
        private bool ResetCapacityEntry(StorageTypeEntry entry)
        {
            // Returns false when nothing is stored for the entry, so callers can count real
            // resets.
            string protoId = ((Mafi.Core.Prototypes.Proto)entry.ProtoObj).Id.ToString();
            if (entry.IsOreSorter)
            {
                string key = protoId + (entry.IsOreSorterOutput ? "|sorted" : "|unsorted");
                if (!_savedCapacities.ContainsKey(key)) return false;
                ResetOreSorterCapacity(entry.ProtoObj, entry.IsOreSorterOutput);
            }
            else if (entry.IsThermal)
            {
                if (_thermalProtoHeatOverride <= 0) return false;
                ResetThermalProtoHeat();
            }
            else if (entry.IsCargoShip)
            {
                string shipId = ((Mafi.Core.Prototypes.Proto)entry.ProtoObj).Id.Value;
                if (!CargoShipCapacityPatch.HasOverride(shipId)) return false;
                ResetCargoShipCapacity(entry.ProtoObj);
            }
            else
            {
                if (!_savedCapacities.ContainsKey(protoId)) return false;
                // ApplyCapacityInternal is used instead of ApplyCapacity, so the default is not
                // recorded as a new override; the key is then removed and the map saved.
                ApplyCapacityInternal(entry.ProtoObj, entry.IsTrainStation, entry.DefaultCapacity);
                _savedCapacities.Remove(protoId);
                SaveCapacities();
            }
            return true;
        }

        /// <summary>
        /// Sets "reset" status for every kind except cargo ships, and "already at default" when
        /// there was nothing to reset.
        /// </summary>
        public void ResetSingleCapacity(StorageTypeEntry entry)
        {
            LocStr? lName = (entry.ProtoObj as Mafi.Core.Prototypes.Proto)?.Strings.Name;
            if (ResetCapacityEntry(entry))
            {
                if (!entry.IsCargoShip)
                    _lastStatus = ModTranslation.GetFmt("{0} capacity reset to {1}", lName, entry.DefaultCapacity);
                // Cargo ship status is set by ResetCargoShipCapacity itself.
            }
            else
                _lastStatus = ModTranslation.GetFmt("{0} is already at its default.", lName);
        }

        // Resets every overridden setting on the given tab to Storage++'s built-in defaults
        // (0 = vanilla for the thermal heat gate and machine storage). Tabs: 0 Storages,
        // 1 Trains, 2 Cargo, 3 Throughput, 4 Machine Storage.
        public void ResetTabToDefault(int tabIndex)
        {
            // Tab 4 sets the bonus to 0, saves it per save, and has every machine buffer
            // recompute.
            if (tabIndex == 4)
            {
                MachineStorageBonusPct = 0;
                SaveMachineStorage();
                ApplyMachineStorageToAll();
                _lastStatus = "Machine storage bonus reset to default.";
                return;
            }

            if (tabIndex == 3)
            {
                // Throughput has no capacity map — use its own reset path.
                int tcount = 0;
                // Only entries with a saved throughput are reset and counted.
                foreach (StorageTypeEntry e in _allStorageTypes)
                {
                    string tid = ((Mafi.Core.Prototypes.Proto)e.ProtoObj).Id.ToString();
                    if (_savedThroughputs.ContainsKey(tid)) { ResetThroughputForEntry(e); tcount++; }
                }
                _lastStatus = tcount > 0 ? ModTranslation.GetFmt("Reset throughput for {0} type(s) to default.", tcount)
                                         : "No throughput overrides to reset on this tab.";
                return;
            }

            // Indexes 1 and 2 select trains and cargo. Any other index, including 0 or an
            // unexpected value, selects the remaining entries.
            Func<StorageTypeEntry, bool> tabFilter;
            if (tabIndex == 1) tabFilter = e => e.IsTrainStation || e.IsTrainFuel;
            else if (tabIndex == 2) tabFilter = e => e.IsCargoDepot || e.IsCargoShip;
            else tabFilter = e => !e.IsTrainStation && !e.IsTrainFuel && !e.IsCargoDepot && !e.IsCargoShip;

            // Resetting a thermal entry clears the single type-wide heat override, so later
            // thermal entries on the same tab find nothing left to reset.
            int count = 0;
            foreach (StorageTypeEntry entry in _allStorageTypes)
            {
                if (tabFilter(entry) && ResetCapacityEntry(entry)) count++;
            }
            _lastStatus = count > 0 ? ModTranslation.GetFmt("Reset {0} storage type(s) on this tab to default.", count)
                                    : "Nothing to reset on this tab.";
        }

        // Restores the original throughput and returns the now-current value.
        public int ResetThroughputForEntry(StorageTypeEntry entry)
        {
            // Restores the snapshot for the entry's kind, removes the saved value and rewrites the
            // file even when no snapshot existed. It then reads the rate fresh from the proto.
            EnsureThroughputReflection();
            string id = ((Mafi.Core.Prototypes.Proto)entry.ProtoObj).Id.ToString();
            if (entry.IsTrainStation) RestoreStation(entry.ProtoObj as Mafi.Core.Prototypes.Proto);
            else if (entry.IsTrainFuel) RestoreFuel(entry.ProtoObj);
            else if (entry.IsCargoDepot) RestoreCargoDepot(entry.ProtoObj);
            else RestoreStorage(entry.Proto);
            _savedThroughputs.Remove(id);
            SaveThroughputs();
            return GetThroughputPer60(entry);
        }

        // Public: saves the current configuration to the shared default.txt profile.
        public void SaveProfile()
        {
            // Writes four sections: [capacities] and [throughputs] as key=value lines, then
            // [thermal] and [machine] as one number each. Per-building values and cargo ship
            // overrides are not part of the profile.
            try
            {
                string dir = Path.GetDirectoryName(StorageProfileFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Lines are built in memory and written in one call, so an exception before the
                // write leaves the previous profile as it was.
                var lines = new List<string>();
                lines.Add("[capacities]");
                foreach (var kv in _savedCapacities)
                    lines.Add(kv.Key + "=" + kv.Value);
                lines.Add("[throughputs]");
                foreach (var kv in _savedThroughputs)
                    lines.Add(kv.Key + "=" + kv.Value);
                lines.Add("[thermal]");
                lines.Add(_thermalProtoHeatOverride.ToString());
                lines.Add("[machine]");
                lines.Add(MachineStorageBonusPct.ToString());
                File.WriteAllLines(StorageProfileFile, lines);
                _lastStatus = "Storage++ profile saved.";
            }
            catch (Exception e) { _lastStatus = "Error saving profile: " + e.Message; }
            _window?.RefreshDisplay();
        }

        // Public: loads default.txt and applies it (saved files follow).
        public void LoadProfile()
        {
            // A missing file only sets a status, and in every case the window is refreshed
            // afterwards.
            try
            {
                if (!File.Exists(StorageProfileFile))
                {
                    _lastStatus = "No saved Storage++ profile found.";
                    _window?.RefreshDisplay();
                    return;
                }
                var caps = new Dictionary<string, int>();
                var tps = new Dictionary<string, int>();
                int thermal = 0;
                // Machine starts at -1 so an absent [machine] section can be told apart from a
                // saved 0; thermal starts at 0, which means no change.
                int machine = -1;
                string section = "";
                foreach (string raw in File.ReadAllLines(StorageProfileFile))
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    // A line bracketed at both ends switches the section; lines before any
                    // section, and lines in unknown sections, are ignored.
                    if (line[0] == '[' && line[line.Length - 1] == ']')
                    {
                        section = line;
                        continue;
                    }
                    // Single-number sections take each numeric line in turn, so the last one wins.
                    if (section == "[thermal]") { int.TryParse(line, out thermal); continue; }
                    if (section == "[machine]") { int.TryParse(line, out machine); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq);
                    // Entries with no key, a non-numeric value, or a value of 0 or less are
                    // skipped.
                    if (!int.TryParse(line.Substring(eq + 1), out int v) || v <= 0) continue;
                    if (section == "[capacities]") caps[key] = v;
                    else if (section == "[throughputs]") tps[key] = v;
                }
                ApplyLoadedProfile(caps, tps, thermal, machine);
                _lastStatus = "Storage++ profile loaded.";
            }
            catch (Exception e) { _lastStatus = "Error loading profile: " + e.Message; }
            _window?.RefreshDisplay();
        }

        /// <summary>
        /// All reflection is resolved first, because the apply paths below check these handles.
        /// Profile entries are merged into the current maps, overwriting keys they share and
        /// keeping every other key.
        /// </summary>
        private void ApplyLoadedProfile(Dictionary<string, int> caps, Dictionary<string, int> tps, int thermal, int machine)
        {
            EnsureReflection();
            EnsureThroughputReflection();
            EnsureOreSorterReflection();
            EnsureThermalReflection();
            // Capacities: apply through the normal apply path, then persist.
            foreach (var kv in caps)
                _savedCapacities[kv.Key] = kv.Value;
            // Reapplies the whole merged map, not only the profile's keys, and then saves it.
            ApplyAllSavedCapacities();
            SaveCapacities();
            // Throughputs: merge and re-apply.
            foreach (var kv in tps)
                _savedThroughputs[kv.Key] = kv.Value;
            // Same merge-then-reapply pattern for throughputs.
            ApplyAllSavedThroughputs();
            SaveThroughputs();
            // Thermal + machine storage.
            if (thermal > 0)
                ApplyThermalProtoHeat(thermal);
            // A thermal value of 0 or less leaves the current heat override in place.
            if (machine >= 0)
            {
                // The bonus is clamped to 0..300, so 450 becomes 300 and -5 becomes 0.
                MachineStorageBonusPct = System.Math.Max(0, System.Math.Min(300, machine));
                SaveMachineStorage();
                ApplyMachineStorageToAll();
            }
        }

        // ==============================
        // Machine storage — flat bonus percentage (0..300), stored per save.
        // ==============================

        public static int MachineStorageBonusPct = 0;

        /// <summary>
        /// Writes the static bonus into the per-save file, creating the per-save folder first.
        /// </summary>
        public void SaveMachineStorage()
        {
            try
            {
                if (string.IsNullOrEmpty(_machineStorageFile)) return;
                Directory.CreateDirectory(_perSaveDir);
                File.WriteAllText(_machineStorageFile, MachineStorageBonusPct.ToString());
            }
            catch { }
        }

        // Reads the persisted bonus at startup (per-save copy if present, else legacy global).
        // A read failure keeps the in-memory value and never touches the file on disk.
        private void LoadMachineStorage()
        {
            // The per-save file wins over the older global file. If neither parses, the static
            // value is kept, which can be one left over from a previous save loaded in the same
            // process.
            try
            {
                string src = File.Exists(_machineStorageFile) ? _machineStorageFile
                             : (File.Exists(MachineStorageFile) ? MachineStorageFile : null);
                // Out-of-range values are clamped, so 450 is stored as 300.
                if (src != null && int.TryParse(File.ReadAllText(src).Trim(), out int v))
                {
                    if (v < 0) v = 0;
                    if (v > 300) v = 300;
                    MachineStorageBonusPct = v;
                }
                // Legacy global file is left untouched.
                if (!File.Exists(_machineStorageFile))
                    SaveMachineStorage();
            }
            catch
            {
            }
        }

        // ---------- machine storage reflection (resolved once) ----------
        private static void EnsureMachineBufferReflection()
        {
            // The UpdateCapacity methods are looked up as public or non-public, since nothing here
            // depends on their visibility.
            if (_machineBufferReflectionResolved) return;
            _machineBufferReflectionResolved = true;
            try
            {
                Type machineType = typeof(Mafi.Core.Factory.Machines.Machine);
                _machineOutBuffersField = machineType.GetField("m_outputBuffers", BindingFlags.Instance | BindingFlags.NonPublic);
                _machineInBuffersField = machineType.GetField("m_inputBuffers", BindingFlags.Instance | BindingFlags.NonPublic);
                Type outBufferType = machineType.GetNestedType("MachineOutputBuffer", BindingFlags.NonPublic | BindingFlags.Public);
                Type inBufferType = machineType.GetNestedType("MachineInputBuffer", BindingFlags.NonPublic | BindingFlags.Public);
                _outUpdateCapacityMethod = outBufferType?.GetMethod("UpdateCapacity", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _inUpdateCapacityMethod = inBufferType?.GetMethod("UpdateCapacity", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing when neither UpdateCapacity method was found. Otherwise, every buffer of
        /// every machine is told to recompute. MachineStorageBonusPct is not passed in;
        /// UpdateCapacity takes no arguments.
        /// </summary>
        public void ApplyMachineStorageToAll()
        {
            EnsureMachineBufferReflection();
            if (_outUpdateCapacityMethod == null && _inUpdateCapacityMethod == null) return;
            try
            {
                // An exception stops the remaining machines and is reported through the status.
                foreach (Mafi.Core.Factory.Machines.Machine m in _entitiesManager.GetAllEntitiesOfType<Mafi.Core.Factory.Machines.Machine>())
                {
                    ReapplyMachineBuffers(m, _machineOutBuffersField, _outUpdateCapacityMethod);
                    ReapplyMachineBuffers(m, _machineInBuffersField, _inUpdateCapacityMethod);
                }
            }
            catch (Exception ex)
            {
                _lastStatus = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads the buffer list through its Count property and "Item" indexer by reflection, so
        /// any list type with those members works; null buffers are skipped.
        /// </summary>
        private static void ReapplyMachineBuffers(object machine, FieldInfo listField, MethodInfo updateCapacity)
        {
            if (listField == null || updateCapacity == null) return;
            object list = listField.GetValue(machine);
            if (list == null) return;
            Type listType = list.GetType();
            PropertyInfo countProp = listType.GetProperty("Count");
            PropertyInfo itemProp = listType.GetProperty("Item");
            if (countProp == null || itemProp == null) return;
            int count = (int)countProp.GetValue(list);
            // The index array is reused for every call to the indexer rather than allocated per
            // item.
            object[] idx = new object[1];
            for (int i = 0; i < count; i++)
            {
                idx[0] = i;
                object buffer = itemProp.GetValue(list, idx);
                if (buffer != null) updateCapacity.Invoke(buffer, null);
            }
        }

        // ============================================================
        // THROUGHPUT — reflection resolved once, then per-entry.
        // ============================================================

        private static void EnsureThroughputReflection()
        {
            // EnsureReflection runs first, because the station and cargo proto types it resolves
            // are needed here; missing owner types leave their throughput handles null.
            if (_tpReflectionResolved) return;
            _tpReflectionResolved = true;
            EnsureReflection();
            try
            {
                _tpTransferLimitField = typeof(Mafi.Core.Buildings.Storages.StorageBaseProto).GetField("TransferLimit", BindingFlags.Instance | BindingFlags.Public);
                _tpTransferLimitDurationField = typeof(Mafi.Core.Buildings.Storages.StorageBaseProto).GetField("TransferLimitDuration", BindingFlags.Instance | BindingFlags.Public);
                // The per-tick field is looked up on StorageProto, so WriteStorage updates the
                // cached rate alongside the limit pair.
                _tpThroughputPerTickField = typeof(Mafi.Core.Buildings.Storages.StorageProto).GetField("<ThroughputPerTick>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (_trainStationModuleProtoType != null)
                {
                    _tsTransferQuantityField = _trainStationModuleProtoType.GetField("TransferQuantity", BindingFlags.Instance | BindingFlags.Public);
                    _tsTransferPeriodField = _trainStationModuleProtoType.GetField("TransferPeriod", BindingFlags.Instance | BindingFlags.Public);
                    _tsThroughputPerTickField = _trainStationModuleProtoType.GetField("<ThroughputPerTick>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (_cargoDepotModuleProtoType != null)
                {
                    _cdmQuantityPerExchangeField = _cargoDepotModuleProtoType.GetField("QuantityPerExchange", BindingFlags.Instance | BindingFlags.Public);
                    _cdmDurationPerExchangeField = _cargoDepotModuleProtoType.GetField("DurationPerExchange", BindingFlags.Instance | BindingFlags.Public);
                    _cdmThroughputPerTickField = _cargoDepotModuleProtoType.GetField("<ThroughputPerTick>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                }

            }
            catch { }
        }

        // Picks the smallest duration (max 60 ticks) whose integer-rounded quantity best
        // reproduces per60.
        private static void ComputeTransfer(int per60, out int quantity, out int durationTicks)
        {
            // The target is clamped to 1..100000 per 60 s, and durations from 1 to 60 ticks are
            // tried in order. For example, for 100 per 60 s, durations 1 to 5 all round to
            // quantity 1 with errors of 500, 200, 100, 50 and 20. At 6 ticks the error is 0,
            // giving 1 per 6 ticks.
            int target = System.Math.Max(1, System.Math.Min(100000, per60));
            int bestQty = 1; int bestDur = 1; double bestErr = double.MaxValue;
            for (int dt = 1; dt <= 60; dt++)
            {
                int qty = System.Math.Max(1, (int)System.Math.Round(target * (double)dt / 600.0));
                double err = System.Math.Abs(qty * 600.0 / dt - target);
                // A duration wins only by strictly lowering the error, so ties keep the shorter
                // duration, and an exact match ends the search early.
                if (err < bestErr - 1e-9)
                {
                    bestErr = err; bestQty = qty; bestDur = dt;
                    if (err < 1e-9) break;
                }
            }
            quantity = bestQty; durationTicks = bestDur;
        }

        /// <summary>
        /// Dispatches on the entry's flags in the same order as the apply and reset paths; the
        /// storage path returns 0 when entry.Proto is null.
        /// </summary>
        public int GetThroughputPer60(StorageTypeEntry entry)
        {
            EnsureThroughputReflection();
            if (entry.IsTrainStation) return GetStationPer60(entry.ProtoObj);
            if (entry.IsTrainFuel) return GetFuelPer60(entry.ProtoObj);
            if (entry.IsCargoDepot) return GetCargoDepotPer60(entry.ProtoObj);
            return GetStoragePer60(entry.Proto);
        }

        // Default = the current game/mod-chain value; snapshotted once (then our saved override
        // is what the entry reads back, so the default must be cached).
        public int GetDefaultThroughputPer60(StorageTypeEntry entry)
        {
            // The current rate is cached only when no saved override exists. With an override, the
            // current value is the override itself, so it is returned without being cached.
            string id = ((Mafi.Core.Prototypes.Proto)entry.ProtoObj).Id.ToString();
            if (_throughputDefaults.TryGetValue(id, out int d)) return d;
            int cur = GetThroughputPer60(entry);
            if (!_savedThroughputs.ContainsKey(id))
                _throughputDefaults[id] = cur;
            return cur;
        }

        /// <summary>
        /// Caches the default before the first write, so the UI can still show the original rate.
        /// </summary>
        public int ApplyThroughputForEntry(StorageTypeEntry entry, int per60)
        {
            EnsureThroughputReflection();
            string id = ((Mafi.Core.Prototypes.Proto)entry.ProtoObj).Id.ToString();
            if (!_throughputDefaults.ContainsKey(id))
                _throughputDefaults[id] = GetThroughputPer60(entry);
            int count;
            if (entry.IsTrainStation) count = ApplyStationThroughput(entry.ProtoObj as Mafi.Core.Prototypes.Proto, per60);
            else if (entry.IsTrainFuel) count = ApplyFuelThroughput(entry.ProtoObj, per60);
            else if (entry.IsCargoDepot) count = ApplyCargoDepotThroughput(entry.ProtoObj, per60);
            else count = ApplyStorageThroughput(entry.Proto, per60);
            // The value is recorded and saved only on success; the returned value is 0 or -1,
            // never a building count.
            if (count >= 0)
            {
                _savedThroughputs[((Mafi.Core.Prototypes.Proto)entry.ProtoObj).Id.ToString()] = per60;
                SaveThroughputs();
            }
            return count;
        }

    }
}
