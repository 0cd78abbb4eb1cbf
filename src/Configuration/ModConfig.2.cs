/*
 * Turns every tunable of the mod into a BepInEx ConfigEntry held in a static property, then strips
 * from the config file any key this class did not bind. Init drives the whole flow: each setting
 * goes through the private Bind helper, which attaches display order, category and admin flag and
 * records the entry's definition in a shared set. After all bindings, PurgeHistoricalKeys checks
 * both the live entries and the raw values read from the file against that set, removes each
 * unmatched one, and saves only if something was removed. Init has to run before any property is
 * read, and the purge must stay its final step.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace VikingClimate.Configuration
{
    /// <summary>
    /// All state is static, so there is one set of entries per process, shared by every reader of
    /// these properties.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Whitelist of section/key pairs filled by Bind and read by PurgeHistoricalKeys, which
        /// keeps only definitions found here. Nothing clears it, so repeated Init calls only add to
        /// it, and the HashSet ignores a pair that is already present.
        /// </summary>
        private static readonly HashSet<ConfigDefinition> s_boundDefinitions = new HashSet<ConfigDefinition>();

        /// <summary>
        /// Each property is declared non-null but holds null until Init assigns it, so reading
        /// .Value before Init throws a NullReferenceException. The private setters leave Init as
        /// the only writer.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled { get; private set; } = null!;
        public static ConfigEntry<bool> EnableLogging { get; private set; } = null!;

        /// <summary>
        /// Both comfort bounds are clamped to -50 to 100 °C, each on its own; the order of the pair
        /// is left to whatever the file holds.
        /// </summary>
        public static ConfigEntry<float> ComfortMinTemp { get; private set; } = null!;
        public static ConfigEntry<float> ComfortMaxTemp { get; private set; } = null!;
        public static ConfigEntry<bool> EnableStructureComfort { get; private set; } = null!;
        public static ConfigEntry<bool> EnableThermalResting { get; private set; } = null!;
        public static ConfigEntry<bool> RequireWarmthToSleep { get; private set; } = null!;
        /// <summary>
        /// Like the comfort pair, the resting bounds share the -50 to 100 range and are clamped
        /// independently of each other.
        /// </summary>
        public static ConfigEntry<float> RestingMinTemp { get; private set; } = null!;
        public static ConfigEntry<float> RestingMaxTemp { get; private set; } = null!;
        /// <summary>
        /// Both delays accept zero (0 to 60 s and 0 to 120 s), so a file may remove either wait
        /// entirely.
        /// </summary>
        public static ConfigEntry<float> RestingActivationDelay { get; private set; } = null!;
        public static ConfigEntry<float> RestedDelaySeconds { get; private set; } = null!;

        /// <summary>
        /// Clamped to 0 to 1, so a rate of zero is accepted as a valid setting.
        /// </summary>
        public static ConfigEntry<float> BaseCoolingRate { get; private set; } = null!;
        public static ConfigEntry<float> ThermalGradientElasticity { get; private set; } = null!;
        public static ConfigEntry<float> ReversionSpeedMultiplier { get; private set; } = null!;
        /// <summary>
        /// The wet and swim multipliers have a floor of 1: a file value of 0.5 reads back as 1.
        /// </summary>
        public static ConfigEntry<float> WetCoolingMultiplier { get; private set; } = null!;
        public static ConfigEntry<float> SwimCoolingMultiplier { get; private set; } = null!;

        /// <summary>
        /// The 0.1 s floor means a file value of 0 reads back as 0.1.
        /// </summary>
        public static ConfigEntry<float> ThermalSamplingInterval { get; private set; } = null!;
        public static ConfigEntry<float> EnclosureShelterThreshold { get; private set; } = null!;
        public static ConfigEntry<float> InsulationUnroofedFactor { get; private set; } = null!;

        /// <summary>
        /// Every fire output shares the range 0 to 100000, so any single source can be set to zero
        /// output.
        /// </summary>
        public static ConfigEntry<float> FireOutputCampfire { get; private set; } = null!;
        public static ConfigEntry<float> FireOutputHearth { get; private set; } = null!;
        public static ConfigEntry<float> FireOutputBrazier { get; private set; } = null!;
        public static ConfigEntry<float> FireOutputBonfire { get; private set; } = null!;
        public static ConfigEntry<float> FireOutputTorch { get; private set; } = null!;
        public static ConfigEntry<float> FireOutputSmelter { get; private set; } = null!;
        public static ConfigEntry<float> FireOutputKiln { get; private set; } = null!;
        public static ConfigEntry<float> FireOutputBlastFurnace { get; private set; } = null!;

        /// <summary>
        /// Enum-typed entry bound with no acceptable-value list; StructuralGraph is the only member
        /// this class names, as the default.
        /// </summary>
        public static ConfigEntry<ThermalMassMode> ThermalMassSimulationMode { get; private set; } = null!;

        /// <summary>
        /// Clamped to 1 to 64, so the range can never be zero.
        /// </summary>
        public static ConfigEntry<float> FireRayRange { get; private set; } = null!;
        public static ConfigEntry<float> DirectFlameWarmthCoeff { get; private set; } = null!;
        public static ConfigEntry<float> DirectFlameWarmthMax { get; private set; } = null!;
        public static ConfigEntry<float> StructuralRelaxationRate { get; private set; } = null!;

        /// <summary>
        /// Each of the four materials gets the same four settings with the same limits: heat
        /// capacity 1 to 50000 (never zero), air loss 0 to 100, conductivity 0 to 1000 and
        /// absorption 0 to 1.
        /// </summary>
        public static ConfigEntry<float> MatStoneHeatCapacity { get; private set; } = null!;
        public static ConfigEntry<float> MatStoneAirLoss { get; private set; } = null!;
        public static ConfigEntry<float> MatStoneConductivity { get; private set; } = null!;
        public static ConfigEntry<float> MatStoneAbsorption { get; private set; } = null!;

        public static ConfigEntry<float> MatWoodHeatCapacity { get; private set; } = null!;
        public static ConfigEntry<float> MatWoodAirLoss { get; private set; } = null!;
        public static ConfigEntry<float> MatWoodConductivity { get; private set; } = null!;
        public static ConfigEntry<float> MatWoodAbsorption { get; private set; } = null!;

        public static ConfigEntry<float> MatCoreWoodHeatCapacity { get; private set; } = null!;
        public static ConfigEntry<float> MatCoreWoodAirLoss { get; private set; } = null!;
        public static ConfigEntry<float> MatCoreWoodConductivity { get; private set; } = null!;
        public static ConfigEntry<float> MatCoreWoodAbsorption { get; private set; } = null!;

        public static ConfigEntry<float> MatMetalHeatCapacity { get; private set; } = null!;
        public static ConfigEntry<float> MatMetalAirLoss { get; private set; } = null!;
        public static ConfigEntry<float> MatMetalConductivity { get; private set; } = null!;
        public static ConfigEntry<float> MatMetalAbsorption { get; private set; } = null!;

        /// <summary>
        /// Both damage rates accept 0 to 100, with zero allowed.
        /// </summary>
        public static ConfigEntry<float> HypothermiaDamageRate { get; private set; } = null!;
        public static ConfigEntry<float> HyperthermiaDamageRate { get; private set; } = null!;

        /// <summary>
        /// The HUD and vignette entries are bound without the admin flag, unlike the gameplay
        /// sections above.
        /// </summary>
        public static ConfigEntry<bool> ShowThermometerHUD { get; private set; } = null!;
        public static ConfigEntry<float> ThermometerPositionX { get; private set; } = null!;
        public static ConfigEntry<float> ThermometerPositionY { get; private set; } = null!;

        public static ConfigEntry<bool> EnableScreenVignettes { get; private set; } = null!;
        public static ConfigEntry<float> FrostVignetteStartTemp { get; private set; } = null!;
        public static ConfigEntry<float> FrostVignetteMaxAlpha { get; private set; } = null!;
        public static ConfigEntry<float> HeatVignetteStartTemp { get; private set; } = null!;
        public static ConfigEntry<float> HeatVignetteMaxAlpha { get; private set; } = null!;

        /// <summary>
        /// The debug entries are also bound without the admin flag, including the ones that force
        /// ambient and structure temperatures.
        /// </summary>
        public static ConfigEntry<bool> DebugFreezeAmbientTemp { get; private set; } = null!;
        public static ConfigEntry<float> DebugForcedAmbientTemp { get; private set; } = null!;
        public static ConfigEntry<bool> DebugFreezeStructureTemps { get; private set; } = null!;
        public static ConfigEntry<float> DebugForcedStructureTemp { get; private set; } = null!;
        public static ConfigEntry<bool> DebugInstantConduction { get; private set; } = null!;

        public static ConfigEntry<bool> ShowPieceHoverDebug { get; private set; } = null!;
        public static ConfigEntry<bool> HighlightConnectedPieces { get; private set; } = null!;
        /// <summary>
        /// A KeyCode-typed entry; its default is F7 and it has no range.
        /// </summary>
        public static ConfigEntry<KeyCode> TogglePieceHoverHotkey { get; private set; } = null!;
        public static ConfigEntry<float> PieceHoverOffsetX { get; private set; } = null!;
        public static ConfigEntry<float> PieceHoverOffsetY { get; private set; } = null!;

        /// <summary>
        /// Every Bind call both creates an entry and records its definition, so any setting added
        /// here survives the purge. A setting bound into the same ConfigFile by code other than
        /// Bind is not recorded and is deleted by the final step.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // 1 - General
            ModEnabled = Bind(config, "1 - General", "Enabled", true, "Master switch to enable or disable all features of VikingClimate.", 100, null, isAdminOnly: true);
            // EnableLogging skips the admin flag that ModEnabled carries. Order numbers never rise
            // from one call to the next within a section (100 then 95 here), so each section's
            // display order matches its binding order.
            EnableLogging = Bind(config, "1 - General", "EnableLogging", false, "Enable verbose diagnostic logging for temperature calculations.", 95);

            // 2 - Player Comfort & Thresholds
            ComfortMinTemp = Bind(config, "2 - Player Comfort & Thresholds", "ComfortMinTemp", 18.0f, "Lower bound in Celsius for the player's thermal comfort equilibrium.", 90, new AcceptableValueRange<float>(-50f, 100f), isAdminOnly: true);
            // Clamping comes from the AcceptableValueRange: a file value of 150 for ComfortMaxTemp
            // reads back as 100.
            ComfortMaxTemp = Bind(config, "2 - Player Comfort & Thresholds", "ComfortMaxTemp", 26.0f, "Upper bound in Celsius for the player's thermal comfort equilibrium.", 85, new AcceptableValueRange<float>(-50f, 100f), isAdminOnly: true);
            EnableStructureComfort = Bind(config, "2 - Player Comfort & Thresholds", "EnableStructureComfort", true, "When enabled, comfort items (beds, chairs, rugs, banners, hearths) propagate across the entire connected building structure instead of a 10m sphere.", 84, isAdminOnly: true);
            EnableThermalResting = Bind(config, "2 - Player Comfort & Thresholds", "EnableThermalResting", true, "When enabled, entering and maintaining the Resting state requires a comfortable dwelling temperature [RestingMinTemp, RestingMaxTemp] instead of vanilla's binary campfire proximity.", 83, isAdminOnly: true);
            RequireWarmthToSleep = Bind(config, "2 - Player Comfort & Thresholds", "RequireWarmthToSleep", false, "When enabled, sleeping in a bed is blocked if the player is cold (body temperature below ComfortMinTemp). Disabled by default.", 82, isAdminOnly: true);
            RestingMinTemp = Bind(config, "2 - Player Comfort & Thresholds", "RestingMinTemp", 18.0f, "Minimum ambient temperature in Celsius required to enter and maintain the Resting state inside dwellings without a direct campfire.", 81, new AcceptableValueRange<float>(-50f, 100f), isAdminOnly: true);
            RestingMaxTemp = Bind(config, "2 - Player Comfort & Thresholds", "RestingMaxTemp", 28.0f, "Maximum ambient temperature in Celsius before excessive heat disrupts the Resting state.", 80, new AcceptableValueRange<float>(-50f, 100f), isAdminOnly: true);
            // RestingMaxTemp and this entry both use order 80, so their relative position in the
            // list is left to the settings manager.
            RestingActivationDelay = Bind(config, "2 - Player Comfort & Thresholds", "RestingActivationDelay", 2.5f, "Delay in seconds of continuously staying in comfortable dwelling temperature before the Resting state begins. Prevents Resting from flickering when running through doorways.", 80, new AcceptableValueRange<float>(0f, 60f), isAdminOnly: true);
            RestedDelaySeconds = Bind(config, "2 - Player Comfort & Thresholds", "RestedDelaySeconds", 10.0f, "Duration in seconds the player must remain in the Resting state before the Rested status effect is granted or refreshed.", 79, new AcceptableValueRange<float>(0f, 120f), isAdminOnly: true);

            // 3 - Player Body Thermodynamics
            BaseCoolingRate = Bind(config, "3 - Player Body Thermodynamics", "BaseCoolingRate", 0.005f, "Base rate per second at which player body warmth conducts towards ambient temperature.", 80, new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);
            // Clamped to 0.1 to 5, so the exponent can never be zero or negative.
            ThermalGradientElasticity = Bind(config, "3 - Player Body Thermodynamics", "ThermalGradientElasticity", 1.0f, "Exponent (POW) in the conduction equation: dT/dt = Rate * |T_amb - T|^POW. Default 1.0 represents standard linear Newton conduction.", 78, new AcceptableValueRange<float>(0.1f, 5.0f), isAdminOnly: true);
            ReversionSpeedMultiplier = Bind(config, "3 - Player Body Thermodynamics", "ReversionSpeedMultiplier", 10.0f, "Multiplier accelerating heat conduction when body temperature is reverting towards comfort equilibrium (22°C) while resting or sleeping.", 76, new AcceptableValueRange<float>(0.1f, 100f), isAdminOnly: true);
            WetCoolingMultiplier = Bind(config, "3 - Player Body Thermodynamics", "WetCoolingMultiplier", 2.0f, "Conductivity multiplier applied to cooling when player is wet from rain or splash.", 65, new AcceptableValueRange<float>(1f, 20f), isAdminOnly: true);
            SwimCoolingMultiplier = Bind(config, "3 - Player Body Thermodynamics", "SwimCoolingMultiplier", 3.0f, "Conductivity multiplier applied to cooling when player is submerged and swimming.", 60, new AcceptableValueRange<float>(1f, 20f), isAdminOnly: true);

            // 4 - Environmental Scanning & Shelter
            ThermalSamplingInterval = Bind(config, "4 - Environmental Scanning & Shelter", "ThermalSamplingInterval", 4.0f, "Interval in seconds between full 64-ray environmental, shelter, and thermal mass scans around the player. Continuous interpolation keeps ambient and body temperatures smooth between scans.", 84, new AcceptableValueRange<float>(0.1f, 60f), isAdminOnly: true);
            // A fraction clamped to 0 to 1; at 0 any amount of shelter meets the threshold.
            EnclosureShelterThreshold = Bind(config, "4 - Environmental Scanning & Shelter", "EnclosureShelterThreshold", 0.8f, "Fraction of the 64-ray surrounding sphere that must be shielded/enclosed by structural pieces or roof for the player to be considered inside an enclosed compound/dwelling.", 83, new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);
            // Also a 0 to 1 fraction, so it can only scale insulation down or leave it unchanged.
            InsulationUnroofedFactor = Bind(config, "4 - Environmental Scanning & Shelter", "InsulationUnroofedFactor", 0.4f, "Insulation factor multiplier applied to pieces that have walls around them but lack a direct roof overhead.", 82, new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            // 5 - Heat Sources (Watts)
            FireOutputCampfire = Bind(config, "5 - Heat Sources (Watts)", "FireOutput_Campfire", 800f, "Thermal energy output (Watts) of standard campfires. Radiates direct heat to line-of-sight pieces and nearby players.", 58, new AcceptableValueRange<float>(0f, 100000f), isAdminOnly: true);
            FireOutputHearth = Bind(config, "5 - Heat Sources (Watts)", "FireOutput_Hearth", 3200f, "Thermal energy output (Watts) of stone hearths. High thermal capacity hearths effectively heat surrounding stones and dwellings.", 57, new AcceptableValueRange<float>(0f, 100000f), isAdminOnly: true);
            FireOutputBrazier = Bind(config, "5 - Heat Sources (Watts)", "FireOutput_Brazier", 400f, "Thermal energy output (Watts) of standing and hanging braziers.", 56, new AcceptableValueRange<float>(0f, 100000f), isAdminOnly: true);
            FireOutputBonfire = Bind(config, "5 - Heat Sources (Watts)", "FireOutput_Bonfire", 1600f, "Thermal energy output (Watts) of large outdoor bonfires.", 55, new AcceptableValueRange<float>(0f, 100000f), isAdminOnly: true);
            FireOutputTorch = Bind(config, "5 - Heat Sources (Watts)", "FireOutput_Torch", 50.0f, "Thermal energy output (Watts) of standing wood/iron torches and wall sconces.", 54, new AcceptableValueRange<float>(0f, 100000f), isAdminOnly: true);
            FireOutputSmelter = Bind(config, "5 - Heat Sources (Watts)", "FireOutput_Smelter", 2400f, "Thermal energy output (Watts) of metallurgical smelters while actively smelting ore.", 53, new AcceptableValueRange<float>(0f, 100000f), isAdminOnly: true);
            FireOutputKiln = Bind(config, "5 - Heat Sources (Watts)", "FireOutput_CharcoalKiln", 2400f, "Thermal energy output (Watts) of charcoal kilns while actively burning wood into coal.", 52, new AcceptableValueRange<float>(0f, 100000f), isAdminOnly: true);
            FireOutputBlastFurnace = Bind(config, "5 - Heat Sources (Watts)", "FireOutput_BlastFurnace", 4000f, "Thermal energy output (Watts) of high-temperature blast furnaces.", 51, new AcceptableValueRange<float>(0f, 100000f), isAdminOnly: true);

            // 6 - Structural Thermal Graph
            ThermalMassSimulationMode = Bind(config, "6 - Structural Thermal Graph", "ThermalMassSimulationMode", ThermalMassMode.StructuralGraph, "Dwelling heat simulation engine. StructuralGraph uses forward 128-ray emission + structural graph conduction across snapped pieces.", 70, isAdminOnly: true);
            FireRayRange = Bind(config, "6 - Structural Thermal Graph", "FireRayRange", 16.0f, "Maximum radiant sightline range in meters across which heat rays propagate from active fire sources to building pieces.", 68, new AcceptableValueRange<float>(1f, 64f), isAdminOnly: true);
            // Clamped to 0 to 0.5, and 0 is allowed.
            DirectFlameWarmthCoeff = Bind(config, "6 - Structural Thermal Graph", "DirectFlameWarmthCoeff", 0.008f, "Scaling factor determining how much direct infrared skin warmth the player feels per Watt from visible burning flames at distance.", 66, new AcceptableValueRange<float>(0f, 0.5f), isAdminOnly: true);
            DirectFlameWarmthMax = Bind(config, "6 - Structural Thermal Graph", "DirectFlameWarmthMax", 18.0f, "Maximum perceived warmth bonus in Celsius granted by direct line-of-sight flame exposure.", 64, new AcceptableValueRange<float>(0f, 100f), isAdminOnly: true);
            // Clamped to 0.01 to 10; the floor keeps the multiplier above zero.
            StructuralRelaxationRate = Bind(config, "6 - Structural Thermal Graph", "StructuralRelaxationRate", 1.0f, "Simulation time step (dt) multiplier in seconds for structural relaxation iterations. Higher values accelerate heat diffusion.", 62, new AcceptableValueRange<float>(0.01f, 10f), isAdminOnly: true);

            // 7 - Material Physical Defaults
            MatStoneHeatCapacity = Bind(config, "7 - Material Physical Defaults", "Stone_HeatCapacity", 800f, "Thermal mass capacity (Joules/°C) for stone masonry, rock, grausten, and marble. Higher values retain heat longer.", 50, new AcceptableValueRange<float>(1f, 50000f), isAdminOnly: true);
            MatStoneAirLoss = Bind(config, "7 - Material Physical Defaults", "Stone_AirLoss", 1.0f, "Base convective heat dissipation rate (Watts/°C) to open atmosphere for stone pieces when exposed.", 49, new AcceptableValueRange<float>(0f, 100f), isAdminOnly: true);
            MatStoneConductivity = Bind(config, "7 - Material Physical Defaults", "Stone_Conductivity", 75f, "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped stone pieces.", 48, new AcceptableValueRange<float>(0f, 1000f), isAdminOnly: true);
            MatStoneAbsorption = Bind(config, "7 - Material Physical Defaults", "Stone_Absorption", 1.0f, "Fraction (0.0 to 1.0) of direct radiant flame energy captured by stone surfaces.", 47, new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            MatWoodHeatCapacity = Bind(config, "7 - Material Physical Defaults", "Wood_HeatCapacity", 200f, "Thermal mass capacity (Joules/°C) for standard wooden planks, thatch roofs, beams, and poles.", 45, new AcceptableValueRange<float>(1f, 50000f), isAdminOnly: true);
            MatWoodAirLoss = Bind(config, "7 - Material Physical Defaults", "Wood_AirLoss", 2.0f, "Base convective heat dissipation rate (Watts/°C) to open atmosphere for wood pieces when exposed.", 44, new AcceptableValueRange<float>(0f, 100f), isAdminOnly: true);
            MatWoodConductivity = Bind(config, "7 - Material Physical Defaults", "Wood_Conductivity", 40f, "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped wood pieces.", 43, new AcceptableValueRange<float>(0f, 1000f), isAdminOnly: true);
            MatWoodAbsorption = Bind(config, "7 - Material Physical Defaults", "Wood_Absorption", 1.0f, "Fraction (0.0 to 1.0) of direct radiant flame energy captured by wood surfaces.", 42, new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            MatCoreWoodHeatCapacity = Bind(config, "7 - Material Physical Defaults", "CoreWood_HeatCapacity", 400f, "Thermal mass capacity (Joules/°C) for heavy timber, corewood log poles, and roundlog beams.", 40, new AcceptableValueRange<float>(1f, 50000f), isAdminOnly: true);
            MatCoreWoodAirLoss = Bind(config, "7 - Material Physical Defaults", "CoreWood_AirLoss", 2.0f, "Base convective heat dissipation rate (Watts/°C) to open atmosphere for corewood pieces when exposed.", 39, new AcceptableValueRange<float>(0f, 100f), isAdminOnly: true);
            MatCoreWoodConductivity = Bind(config, "7 - Material Physical Defaults", "CoreWood_Conductivity", 55f, "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped corewood pieces.", 38, new AcceptableValueRange<float>(0f, 1000f), isAdminOnly: true);
            MatCoreWoodAbsorption = Bind(config, "7 - Material Physical Defaults", "CoreWood_Absorption", 1.0f, "Fraction (0.0 to 1.0) of direct radiant flame energy captured by corewood surfaces.", 37, new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            MatMetalHeatCapacity = Bind(config, "7 - Material Physical Defaults", "Metal_HeatCapacity", 500f, "Thermal mass capacity (Joules/°C) for iron grates, iron cage beams, and darkmetal structures.", 35, new AcceptableValueRange<float>(1f, 50000f), isAdminOnly: true);
            MatMetalAirLoss = Bind(config, "7 - Material Physical Defaults", "Metal_AirLoss", 1.0f, "Base convective heat dissipation rate (Watts/°C) to open atmosphere for metal pieces when exposed.", 34, new AcceptableValueRange<float>(0f, 100f), isAdminOnly: true);
            MatMetalConductivity = Bind(config, "7 - Material Physical Defaults", "Metal_Conductivity", 120f, "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped metal pieces.", 33, new AcceptableValueRange<float>(0f, 1000f), isAdminOnly: true);
            MatMetalAbsorption = Bind(config, "7 - Material Physical Defaults", "Metal_Absorption", 1.0f, "Fraction (0.0 to 1.0) of direct radiant flame energy captured by metal surfaces.", 32, new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            // 8 - Consequence & Damage
            HypothermiaDamageRate = Bind(config, "8 - Consequence & Damage", "HypothermiaDamageRate", 1.5f, "Frost damage per second dealt during catastrophic hypothermia (< -12°C).", 30, new AcceptableValueRange<float>(0f, 100f), isAdminOnly: true);
            HyperthermiaDamageRate = Bind(config, "8 - Consequence & Damage", "HyperthermiaDamageRate", 2.0f, "Fire damage per second dealt during catastrophic scorching (> 55°C).", 25, new AcceptableValueRange<float>(0f, 100f), isAdminOnly: true);

            // 9 - UI & Thermometer HUD
            ShowThermometerHUD = Bind(config, "9 - UI & Thermometer HUD", "ShowThermometerHUD", true, "Display the ambient and body warmth thermometer widget on the HUD.", 30);
            // The HUD position entries allow ±3000 pixels and carry no admin flag, so each player
            // sets their own.
            ThermometerPositionX = Bind(config, "9 - UI & Thermometer HUD", "ThermometerPositionX", -65.0f, "Horizontal pixel position (X) of the thermometer. Anchored to top-right corner (negative values move leftwards from the right screen edge, defaulting directly below the minimap).", 25, new AcceptableValueRange<float>(-3000f, 3000f));
            ThermometerPositionY = Bind(config, "9 - UI & Thermometer HUD", "ThermometerPositionY", -230.0f, "Vertical pixel position (Y) of the thermometer. Anchored to top-right corner (negative values move downwards from the top screen edge, defaulting directly below the minimap).", 20, new AcceptableValueRange<float>(-3000f, 3000f));

            EnableScreenVignettes = Bind(config, "9 - UI & Thermometer HUD", "EnableScreenVignettes", true, "Enable atmospheric screen-edge vignettes for extreme cold (frost clouding) and heat (mirage blur/distortion).", 14);
            // The frost start range tops out at 15 °C while the heat start range begins at 26 °C,
            // so however both are set, the frost threshold stays below the heat threshold.
            FrostVignetteStartTemp = Bind(config, "9 - UI & Thermometer HUD", "FrostVignetteStartTemp", 0.0f, "Player body warmth in Celsius below which the screen-edge frost vignette begins to appear.", 13, new AcceptableValueRange<float>(-25f, 15f));
            // Both vignette opacities are clamped to 0 to 1, and 0 is allowed.
            FrostVignetteMaxAlpha = Bind(config, "9 - UI & Thermometer HUD", "FrostVignetteMaxAlpha", 0.10f, "Maximum opacity of the screen-edge frost vignette during severe hypothermia.", 12, new AcceptableValueRange<float>(0f, 1f));
            HeatVignetteStartTemp = Bind(config, "9 - UI & Thermometer HUD", "HeatVignetteStartTemp", 38.0f, "Player body warmth in Celsius above which screen-edge heat blur and camera shimmer distortion begin to appear.", 11, new AcceptableValueRange<float>(26f, 60f));
            HeatVignetteMaxAlpha = Bind(config, "9 - UI & Thermometer HUD", "HeatVignetteMaxAlpha", 0.10f, "Maximum opacity of the screen-edge heat blur vignette during extreme heat.", 10, new AcceptableValueRange<float>(0f, 1f));

            // 10 - Inspection & Debugging
            DebugFreezeAmbientTemp = Bind(config, "10 - Inspection & Debugging", "DebugFreezeAmbientTemp", false, "Freeze the ambient outdoor temperature everywhere in the world to DebugForcedAmbientTemp for testing and calibration.", 40);
            DebugForcedAmbientTemp = Bind(config, "10 - Inspection & Debugging", "DebugForcedAmbientTemp", 15.0f, "Target outdoor ambient temperature in Celsius when DebugFreezeAmbientTemp is enabled.", 38, new AcceptableValueRange<float>(-60f, 100f));
            DebugFreezeStructureTemps = Bind(config, "10 - Inspection & Debugging", "DebugFreezeStructureTemps", false, "Force all structural building pieces to DebugForcedStructureTemp. When toggled off, building temperatures start evolving naturally.", 36);
            // The forced structure temperature accepts -50 to 120 °C, a wider span than the -60 to
            // 100 allowed for the forced ambient value.
            DebugForcedStructureTemp = Bind(config, "10 - Inspection & Debugging", "DebugForcedStructureTemp", 15.0f, "Target temperature in Celsius for all structural building pieces when DebugFreezeStructureTemps is enabled.", 34, new AcceptableValueRange<float>(-50f, 120f));
            DebugInstantConduction = Bind(config, "10 - Inspection & Debugging", "DebugInstantConduction", false, "When enabled, instantaneously equalizes temperature across all physically connected building pieces (infinite joint conductivity). Perfect for isolating and tuning environmental air loss and radiant fire power without internal conduction lag.", 31);

            ShowPieceHoverDebug = Bind(config, "10 - Inspection & Debugging", "ShowPieceHoverDebug", false, "Show detailed thermodynamic information in HUD when looking at a building piece with the crosshair.", 30);
            HighlightConnectedPieces = Bind(config, "10 - Inspection & Debugging", "HighlightConnectedPieces", false, "Highlight structurally connected neighbor pieces in the world when inspecting a piece in the crosshair.", 28);
            // Stored under the KeyCode member name; the default is F7.
            TogglePieceHoverHotkey = Bind(config, "10 - Inspection & Debugging", "TogglePieceHoverHotkey", KeyCode.F7, "Hotkey to toggle crosshair piece thermal inspection display and connected highlights on or off.", 26);
            // The inspection panel offsets allow ±3000 pixels and start at 0.
            PieceHoverOffsetX = Bind(config, "10 - Inspection & Debugging", "PieceHoverOffsetX", 0f, "Horizontal pixel offset of the piece inspection panel relative to the lower-right corner of the screen.", 24, new AcceptableValueRange<float>(-3000f, 3000f));
            PieceHoverOffsetY = Bind(config, "10 - Inspection & Debugging", "PieceHoverOffsetY", 0f, "Vertical pixel offset of the piece inspection panel relative to the lower-right corner of the screen.", 22, new AcceptableValueRange<float>(-3000f, 3000f));

            // This call must come last. A setting bound after it would still be missing from the
            // whitelist, so its saved value, held only as raw file text at that point, would be
            // deleted and the file rewritten.
            PurgeHistoricalKeys(config);
        }

        /// <summary>
        /// The single path every setting takes. When omitted, order is 0, acceptableValues is null
        /// (no limit) and isAdminOnly is false.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description, int order = 0, AcceptableValueBase? acceptableValues = null, bool isAdminOnly = false)
        {
            // Carried as the description's tag. Category is set to the section name, so the
            // settings manager groups entries under the same section names the file uses.
            var attributes = new ConfigurationManagerAttributes
            {
                Order = order,
                Category = section,
                IsAdminOnly = isAdminOnly
            };
            var desc = new ConfigDescription(description, acceptableValues, attributes);
            // Returns an entry holding the value already saved for this section and key, clamped
            // by acceptableValues, or the default when the file has none.
            var entry = config.Bind(section, key, defaultValue, desc);
            // Recording happens only after the entry exists. ConfigDefinition compares by section
            // and key, so the purge matches the same pair even through a different instance.
            s_boundDefinitions.Add(entry.Definition);
            return entry;
        }

        /// <summary>
        /// Removes from the file every key this class did not bind, then saves once if anything was
        /// removed.
        /// </summary>
        private static void PurgeHistoricalKeys(ConfigFile config)
        {
            // Definitions are collected into a separate list first, because removing them while
            // enumerating config.Keys or fileOnly.Keys would break that enumeration.
            var orphanedDefinitions = new List<ConfigDefinition>();
            // config.Keys yields only definitions that have a live bound entry.
            foreach (var definition in config.Keys)
            {
                // Any entry of any type that reached this ConfigFile without going through Bind
                // fails this test.
                if (!s_boundDefinitions.Contains(definition))
                {
                    orphanedDefinitions.Add(definition);
                }
            }
            // Values the file holds under definitions nothing bound sit in BepInEx's non-public
            // OrphanedEntries, which config.Keys does not list.
            var fileOnly = (Dictionary<ConfigDefinition, string>)HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(config);
            // Every file-only value is added unconditionally: nothing bound it, so none of them
            // can be in the whitelist.
            orphanedDefinitions.AddRange(fileOnly.Keys);

            // Each definition is removed from both collections, because a definition may sit in
            // either one; Dictionary.Remove returns false when the key is absent.
            foreach (var def in orphanedDefinitions)
            {
                config.Remove(def);
                // Dropping the raw text matters because BepInEx's Save writes orphaned values back
                // alongside live entries, so without this they would return on the next save.
                fileOnly.Remove(def);
            }

            // When nothing was removed, the file is not rewritten. With two stale live entries and
            // one unmatched file value, the count is 3, Save runs once and the log reports 3 keys.
            if (orphanedDefinitions.Count > 0)
            {
                config.Save();
                VikingClimatePlugin.Log.LogInfo($"[ModConfig] Cleaned {orphanedDefinitions.Count} historical/orphaned config keys from configuration file.");
            }
        }
    }
}
