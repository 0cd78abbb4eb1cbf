/*
 * Awake sets the shared instance and logger, then initializes configuration, then the survival and
 * temperature systems, and applies Harmony patches only after those steps. It subscribes to
 * Jotunn's configuration sync event only when the Jotunn plugin is loaded. OnDestroy removes the
 * patches made under this plugin's id.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;

namespace VikingClimate
{
    /// <summary>
    /// VikingClimate - Survival thermodynamics for Valheim.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.vallerex.vikinglib", BepInDependency.DependencyFlags.HardDependency)]
    public class VikingClimatePlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.vikingclimate";
        public const string ModName = "VikingClimate";
        public const string ModVersion = "0.2.1";

        public static VikingClimatePlugin? Instance { get; private set; }

        internal static global::BepInEx.Logging.ManualLogSource Log = null!;

        private Harmony? _harmony;

        private void Awake()
        {
            Instance = this;
            // Log is assigned before any other setup, so the init calls below and other classes,
            // such as the asset loader, can write through it.
            Log = Logger;
            Log.LogInfo($"{ModName} v{ModVersion} initializing...");

            // 1. Initialize Configuration System
            ModConfig.Init(Config);

            // 2. Initialize Core Systems
            SurvivalManager.Init();
            TemperatureSystem.Init();

            // 3. Apply Harmony Patches
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} loaded successfully. Thermal simulation active.");

            // 4. Hook Jotunn server synchronization events
            if (Chainloader.PluginInfos.ContainsKey(Jotunn.Main.ModGuid))
            {
                HookJotunnSync();
            }
        }

        /// <summary>
        /// Without inlining, Jotunn's types are resolved only when this method runs, so Awake still
        /// works when the optional Jotunn dependency is absent.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            SynchronizationManager.OnConfigurationSynchronized += (object? sender, ConfigurationSynchronizationEventArgs args) =>
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
