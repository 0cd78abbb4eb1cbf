/*
 * Plugin entry point. On load it sets the static instance and logger, asks Project Auga to skip
 * restyling this mod when Auga is present, initializes the config, survival and temperature
 * systems, then applies this assembly's Harmony patches. When Jotunn is loaded, it also hooks
 * server config sync so thermal modifiers are reapplied. OnDestroy removes the patches.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;

namespace VikingClimate
{
    [BepInPlugin(VikingClimatePlugin.ModGuid, VikingClimatePlugin.ModName, VikingClimatePlugin.ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.vallerex.vikinglib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.auga", BepInDependency.DependencyFlags.SoftDependency)]
    public class VikingClimatePlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.vallerex.vikingclimate";
        public const string ModName = "VikingClimate";
        public const string ModVersion = "0.3.0";

        public static VikingClimatePlugin Instance { get; private set; }
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            // Set before any logging, because other classes such as ClimateAssetLoader write
            // through this static logger.
            Log = Logger;

            Log.LogInfo($"VikingClimate v{ModVersion} initializing...");

            // Register VikingClimate with Project Auga's AutoRestyle exclusion list.
            ExcludeFromAugaRestyle();

            // Initialize Settings
            ModConfig.Init(Config);

            // Initialize Core Systems
            SurvivalManager.Init();
            TemperatureSystem.Init();

            // Apply Harmony Patches
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            Log.LogInfo($"VikingClimate v{ModVersion} loaded successfully. Thermal simulation active.");

            // Jotunn is only a soft dependency, so its sync event is touched only after confirming
            // the plugin is loaded.
            if (Chainloader.PluginInfos.ContainsKey(Jotunn.Main.ModGuid))
            {
                HookJotunnSync();
            }
        }

        private static void ExcludeFromAugaRestyle()
        {
            try
            {
                if (!Chainloader.PluginInfos.ContainsKey("randyknapp.mods.auga")) return;
                // Reflection avoids a compile-time reference to Auga; a missing type simply ends
                // the registration quietly.
                var augaType = Type.GetType("Auga.API, Auga");
                if (augaType == null) return;
                var method = augaType.GetMethod("AutoRestyle_Exclude", BindingFlags.Public | BindingFlags.Static);
                method?.Invoke(null, new object[] { ModGuid });
                Log.LogInfo("[VikingClimate] Successfully registered AutoRestyle exclusion with Project Auga.");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[VikingClimate] Could not register Auga AutoRestyle exclusion: {ex.Message}");
            }
        }

        /// <summary>
        /// NoInlining keeps the Jotunn types in their own method, so they are only resolved when
        /// this method runs, which happens only when Jotunn is loaded.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                Log.LogInfo("Server configuration synchronized successfully.");
                // Server-synced values can replace local config, so modifiers built from the old
                // values are rebuilt here.
                ThermalStatusEffects.ReapplyConfigModifiers();
            };
        }

        private void OnDestroy()
        {
            // Null-conditional covers an Awake that threw before the Harmony instance existed.
            _harmony?.UnpatchSelf();
        }
    }
}
