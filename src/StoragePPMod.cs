/*
 * Entry point of the mod. The first time prototypes are registered, it applies a set of Harmony
 * patches under one id and registers StoragePPManager for dependency injection. At initialization
 * it passes the save's game name to the manager and then resolves it. A static flag stops the
 * patches from being applied twice, even across instances; Dispose removes the patches and clears
 * the flag, so a later registration applies them again.
 */
using System;
using System.IO;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Mods;
using Mafi.Core.Game;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.Products;
using HarmonyLib;

namespace StoragePP;

public sealed class StoragePPMod : IMod, IDisposable
{
    public string Name => "Storage++";
    public int Version => 1;
    public bool IsUiOnly => false;
    public Option<IConfig> ModConfig { get; set; }
    public ModManifest Manifest { get; }
    public ModJsonConfig JsonConfig { get; }

    private static Harmony m_harmony;
    private static bool s_patchesApplied;

    public StoragePPMod(ModManifest manifest)
    {
        Manifest = manifest;
        string configPath = Path.Combine(manifest.RootDirectoryPath, "config.json");
        // Runs on every construction, before JsonConfig is created, and replaces any existing
        // config.json. The file declares one integer entry whose min and max are both 0.
        File.WriteAllText(configPath, """{"message": { "default": 0, "is_integer": true, "description": "You can't store more items in this file. It's full of nothing.", "min": 0, "max": 0 }}""");
        JsonConfig = new ModJsonConfig((IMod)this);
    }

    public void RegisterPrototypes(ProtoRegistrator registrator)
    {
        // The flag is static, so a second mod instance or a repeated call skips patching.
        if (s_patchesApplied) return;
        s_patchesApplied = true;

        ModTranslation.Initialize(Manifest.RootDirectoryPath);
        m_harmony = new Harmony("com.storage-plus-plus.mod");
        EscapeHandlerGuard.Apply(m_harmony);

        StorageInstancePatch.TryApply(m_harmony);
        AllowAllPatch.TryApply(m_harmony);
        ThermalStorageInstancePatch.TryApply(m_harmony);
        CargoModuleInstancePatch.TryApply(m_harmony);
        TrainModuleDefensePatch.TryApply(m_harmony);
        TrainModuleInstancePatch.TryApply(m_harmony);
        BufferCapacityPatch.TryApply(m_harmony);
        CargoShipCapacityPatch.TryApply(m_harmony);
        StorageConfigTransferPatch.TryApply(m_harmony);
        StorageAlertThresholdPatch.TryApply(m_harmony);
    }

    public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
    {
        depBuilder.RegisterDependency<StoragePPManager>().AsSelf();
    }

    public void EarlyInit(DependencyResolver resolver) { }
    public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) { }

    public void Dispose()
    {
        m_harmony?.UnpatchAll("com.storage-plus-plus.mod");
        m_harmony = null;
        s_patchesApplied = false;
    }

    public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
    {
        // The static value is set before the manager is resolved, so it is already there when the
        // manager is built; a null name becomes "".
        StoragePPManager.PendingGameName = resolver.Resolve<ISaveManager>().GameName ?? "";
        resolver.Resolve<StoragePPManager>();
    }
}
