/*
 * Declares the mod's settings as BepInEx ConfigEntry objects, binds them all in one Init call, and
 * carries stored values forward from older section and key names. Init routes each setting through
 * Bind. Bind first looks for a stored value under up to two legacy definitions, takes any value it
 * finds as the new default and deletes the old definition, then binds the current definition and
 * records it in s_boundDefinitions. After the last bind, Init subscribes the cold and heat stage
 * entries so that an edit re-runs ThermalStatusEffects.ReapplyConfigModifiers. Then
 * PurgeHistoricalKeys deletes every definition on the file that Bind did not record, and saves.
 * Until Init has run, every property holds null, so Init must come before any code reads a
 * setting.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using VikingClimate.Common;
using VikingClimate.Features.Temperature;

namespace VikingClimate.Configuration;

/// <summary>
/// Centralized configuration manager handling all BepInEx settings.
/// </summary>
public static class ModConfig
{
    // General
    public static ConfigEntry<bool> ModEnabled { get; private set; } = null!;
    /// <summary>
    /// The setters are private, so only Init can replace an entry. Other code can only read the
    /// entry objects exposed here and the values they hold.
    /// </summary>
    public static ConfigEntry<bool> EnableLogging { get; private set; } = null!;

    // Player Comfort & Resting
    public static ConfigEntry<float> ComfortMinTemp { get; private set; } = null!;
    /// <summary>
    /// ComfortMinTemp and ComfortMaxTemp are each clamped to -50..100 on their own. Nothing in this
    /// class keeps the minimum at or below the maximum.
    /// </summary>
    public static ConfigEntry<float> ComfortMaxTemp { get; private set; } = null!;
    public static ConfigEntry<bool> EnableStructureComfort { get; private set; } = null!;
    public static ConfigEntry<bool> EnableThermalResting { get; private set; } = null!;
    public static ConfigEntry<bool> RequireWarmthToSleep { get; private set; } = null!;
    public static ConfigEntry<float> RestingMinTemp { get; private set; } = null!;
    /// <summary>
    /// RestingMinTemp and RestingMaxTemp are also bound separately, so the file can hold a minimum
    /// above the maximum without either value being changed.
    /// </summary>
    public static ConfigEntry<float> RestingMaxTemp { get; private set; } = null!;
    /// <summary>
    /// Both delays are in seconds and accept zero as their lower bound. RestingActivationDelay
    /// stops at 60 and RestedDelaySeconds stops at 120.
    /// </summary>
    public static ConfigEntry<float> RestingActivationDelay { get; private set; } = null!;
    public static ConfigEntry<float> RestedDelaySeconds { get; private set; } = null!;

    // Body Thermodynamics
    public static ConfigEntry<float> BaseCoolingRate { get; private set; } = null!;
    /// <summary>
    /// The range for this exponent begins at 0.1, so the stored value is always positive, even when
    /// the file holds 0 or a negative number.
    /// </summary>
    public static ConfigEntry<float> ThermalGradientElasticity { get; private set; } = null!;
    public static ConfigEntry<float> ReversionSpeedMultiplier { get; private set; } = null!;
    /// <summary>
    /// Both cooling multipliers share the range 1..20, so a stored value never drops below 1.
    /// </summary>
    public static ConfigEntry<float> WetCoolingMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> SwimCoolingMultiplier { get; private set; } = null!;

    // Cold Debuffs
    public static ConfigEntry<float> ChillyStaminaRegenModifier { get; private set; } = null!;
    /// <summary>
    /// In the four cold stages, each StaminaRegenModifier is an additive offset limited to -1..1.
    /// Each Damage and AttackSpeed multiplier is a factor limited to 0..2. Every entry in this
    /// group is subscribed in HookStatusEffectConfigEvents.
    /// </summary>
    public static ConfigEntry<float> ChillyDamageMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> BitterColdStaminaRegenModifier { get; private set; } = null!;
    public static ConfigEntry<float> BitterColdDamageMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> NumbingFrostStaminaRegenModifier { get; private set; } = null!;
    public static ConfigEntry<float> NumbingFrostDamageMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> NumbingFrostAttackSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> HypothermiaStaminaRegenModifier { get; private set; } = null!;
    public static ConfigEntry<float> HypothermiaDamageMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> HypothermiaAttackSpeedMultiplier { get; private set; } = null!;
    /// <summary>
    /// The health and Eitr offsets default to 0, the neutral value for an additive modifier. They
    /// are bound with a legacy section but no legacy key, so Bind looks for their current key under
    /// the old section.
    /// </summary>
    public static ConfigEntry<float> HypothermiaHealthRegenModifier { get; private set; } = null!;
    public static ConfigEntry<float> HypothermiaEitrRegenModifier { get; private set; } = null!;

    // Heat Debuffs
    public static ConfigEntry<float> WarmSpeedMultiplier { get; private set; } = null!;
    /// <summary>
    /// Each heat stage pairs a locomotion factor with an attack speed factor, both limited to 0..2.
    /// Only the last stage adds a stamina offset, which defaults to 0. All nine entries are hooked
    /// for live reapplication.
    /// </summary>
    public static ConfigEntry<float> WarmAttackSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> HeatExhaustionSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> HeatExhaustionAttackSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> SevereHyperthermiaSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> SevereHyperthermiaAttackSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> CatastrophicScorchingSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> CatastrophicScorchingAttackSpeedMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> CatastrophicScorchingStaminaRegenModifier { get; private set; } = null!;

    // Damage Rates
    public static ConfigEntry<float> HypothermiaDamageRate { get; private set; } = null!;
    /// <summary>
    /// Both damage rates share the range 0..100. A value of 0 is therefore a valid stored setting
    /// and is not clamped away.
    /// </summary>
    public static ConfigEntry<float> HyperthermiaDamageRate { get; private set; } = null!;

    // Environmental & Shelter Scanning
    public static ConfigEntry<float> ThermalSamplingInterval { get; private set; } = null!;
    /// <summary>
    /// EnclosureShelterThreshold and InsulationUnroofedFactor are fractions clamped to 0..1.
    /// </summary>
    public static ConfigEntry<float> EnclosureShelterThreshold { get; private set; } = null!;
    public static ConfigEntry<float> InsulationUnroofedFactor { get; private set; } = null!;
    /// <summary>
    /// Enum-typed entries are bound without an AcceptableValue object. The members of the enum type
    /// are the only values they can hold.
    /// </summary>
    public static ConfigEntry<ThermalMassMode> ThermalMassSimulationMode { get; private set; } = null!;
    public static ConfigEntry<float> DirectFlameWarmthCoeff { get; private set; } = null!;
    /// <summary>
    /// DirectFlameWarmthCoeff is limited to 0..0.5 and DirectFlameWarmthMax to 0..100. Setting
    /// either one to 0 is within range.
    /// </summary>
    public static ConfigEntry<float> DirectFlameWarmthMax { get; private set; } = null!;
    public static ConfigEntry<float> ShelterAirLossBeta { get; private set; } = null!;
    /// <summary>
    /// OfflineThermalBehavior is bound with Freeze as its default and, like the mode above, relies
    /// on its enum type instead of a range.
    /// </summary>
    public static ConfigEntry<OfflineThermalMode> OfflineThermalBehavior { get; private set; } = null!;
    /// <summary>
    /// The relaxation rate is floored at 0.01, so the stored multiplier can never be zero.
    /// </summary>
    public static ConfigEntry<float> StructuralRelaxationRate { get; private set; } = null!;

    // Heat Raycasting
    public static ConfigEntry<bool> EnableHeatRaycasting { get; private set; } = null!;
    /// <summary>
    /// FireRayRange is clamped to 1..64, so a stored value of 0 comes back as 1.
    /// </summary>
    public static ConfigEntry<float> FireRayRange { get; private set; } = null!;
    public static ConfigEntry<float> RaycastPowerCampfire { get; private set; } = null!;
    public static ConfigEntry<float> RaycastPowerHearth { get; private set; } = null!;
    public static ConfigEntry<float> RaycastPowerStandingBrazier { get; private set; } = null!;
    public static ConfigEntry<float> RaycastPowerHangingBrazier { get; private set; } = null!;
    /// <summary>
    /// Each raycast power entry is written to the file under a key of the form
    /// RaycastPower_&lt;source&gt;. The kiln uses RaycastPower_CharcoalKiln, which differs from its
    /// property name.
    /// </summary>
    public static ConfigEntry<float> RaycastPowerBonfire { get; private set; } = null!;
    public static ConfigEntry<float> RaycastPowerTorch { get; private set; } = null!;
    public static ConfigEntry<float> RaycastPowerSmelter { get; private set; } = null!;
    public static ConfigEntry<float> RaycastPowerKiln { get; private set; } = null!;
    public static ConfigEntry<float> RaycastPowerBlastFurnace { get; private set; } = null!;

    // Fire output aliases of the raycast power settings
    public static ConfigEntry<float> FireOutputCampfire => RaycastPowerCampfire;
    /// <summary>
    /// These aliases return the same ConfigEntry objects as the RaycastPower properties. Reading,
    /// setting or subscribing through either name affects one stored setting, and the aliases add
    /// no key to the file.
    /// </summary>
    public static ConfigEntry<float> FireOutputHearth => RaycastPowerHearth;
    /// <summary>
    /// FireOutputBrazier resolves to the standing brazier entry only. RaycastPowerHangingBrazier
    /// has no alias.
    /// </summary>
    public static ConfigEntry<float> FireOutputBrazier => RaycastPowerStandingBrazier;
    public static ConfigEntry<float> FireOutputBonfire => RaycastPowerBonfire;
    public static ConfigEntry<float> FireOutputTorch => RaycastPowerTorch;
    public static ConfigEntry<float> FireOutputSmelter => RaycastPowerSmelter;
    public static ConfigEntry<float> FireOutputKiln => RaycastPowerKiln;
    public static ConfigEntry<float> FireOutputBlastFurnace => RaycastPowerBlastFurnace;

    // Heat Convection
    public static ConfigEntry<bool> EnableHeatConvection { get; private set; } = null!;
    /// <summary>
    /// Each convective source has three entries: a total budget, a per-piece cap and a radius. A
    /// budget may be 0 (range 0..100000), but a cap is floored at 1 (range 1..500), so it is never
    /// zero.
    /// </summary>
    public static ConfigEntry<float> ConvectiveCampfireTotalWatts { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveCampfireMaxWattsPerPiece { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveCampfireRadius { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveHearthTotalWatts { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveHearthMaxWattsPerPiece { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveHearthRadius { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveStandingBrazierTotalWatts { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveStandingBrazierMaxWattsPerPiece { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveStandingBrazierRadius { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveHangingBrazierTotalWatts { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveHangingBrazierMaxWattsPerPiece { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveHangingBrazierRadius { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveBonfireTotalWatts { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveBonfireMaxWattsPerPiece { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveBonfireRadius { get; private set; } = null!;
    /// <summary>
    /// One Industrial triple covers smelters, kilns and blast furnaces together. The raycast
    /// settings split these into three separate power entries.
    /// </summary>
    public static ConfigEntry<float> ConvectiveIndustrialTotalWatts { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveIndustrialMaxWattsPerPiece { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveIndustrialRadius { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveTorchTotalWatts { get; private set; } = null!;
    public static ConfigEntry<float> ConvectiveTorchMaxWattsPerPiece { get; private set; } = null!;
    /// <summary>
    /// The torch radius range starts at 0.5 m, lower than the 1 m floor of every other convective
    /// radius.
    /// </summary>
    public static ConfigEntry<float> ConvectiveTorchRadius { get; private set; } = null!;

    // Material Physical Properties
    public static ConfigEntry<float> MatStoneHeatCapacity { get; private set; } = null!;
    /// <summary>
    /// Each material has the same four entries. Heat capacity is floored at 1 and so is never zero.
    /// Air loss and conductivity may be 0, and absorption is a fraction in 0..1.
    /// </summary>
    public static ConfigEntry<float> MatStoneAirLoss { get; private set; } = null!;
    public static ConfigEntry<float> MatStoneConductivity { get; private set; } = null!;
    public static ConfigEntry<float> MatStoneAbsorption { get; private set; } = null!;

    public static ConfigEntry<float> MatWoodHeatCapacity { get; private set; } = null!;
    public static ConfigEntry<float> MatWoodAirLoss { get; private set; } = null!;
    public static ConfigEntry<float> MatWoodConductivity { get; private set; } = null!;
    public static ConfigEntry<float> MatWoodAbsorption { get; private set; } = null!;

    /// <summary>
    /// Core wood sits between plain wood and stone in its defaults. Like stone and wood, it
    /// migrates from the two legacy material sections under its current keys.
    /// </summary>
    public static ConfigEntry<float> MatCoreWoodHeatCapacity { get; private set; } = null!;
    public static ConfigEntry<float> MatCoreWoodAirLoss { get; private set; } = null!;
    public static ConfigEntry<float> MatCoreWoodConductivity { get; private set; } = null!;
    public static ConfigEntry<float> MatCoreWoodAbsorption { get; private set; } = null!;

    /// <summary>
    /// The metal entries follow the same pattern as stone. Only their defaults and their Order tags
    /// differ.
    /// </summary>
    public static ConfigEntry<float> MatMetalHeatCapacity { get; private set; } = null!;
    public static ConfigEntry<float> MatMetalAirLoss { get; private set; } = null!;
    public static ConfigEntry<float> MatMetalConductivity { get; private set; } = null!;
    public static ConfigEntry<float> MatMetalAbsorption { get; private set; } = null!;

    /// <summary>
    /// The crystal entries are bound without any legacy section. They read only their own
    /// definition or fall back to the default.
    /// </summary>
    public static ConfigEntry<float> MatCrystalHeatCapacity { get; private set; } = null!;
    public static ConfigEntry<float> MatCrystalAirLoss { get; private set; } = null!;
    public static ConfigEntry<float> MatCrystalConductivity { get; private set; } = null!;
    public static ConfigEntry<float> MatCrystalAbsorption { get; private set; } = null!;

    // UI & Thermometer HUD
    public static ConfigEntry<bool> ShowThermometerHUD { get; private set; } = null!;
    /// <summary>
    /// The HUD placement and vignette entries are bound with isAdminOnly false, unlike most
    /// gameplay settings in this class.
    /// </summary>
    public static ConfigEntry<bool> UseCustomPosition { get; private set; } = null!;
    public static ConfigEntry<float> ThermometerPositionX { get; private set; } = null!;
    public static ConfigEntry<float> ThermometerPositionY { get; private set; } = null!;
    public static ConfigEntry<float> ThermometerScale { get; private set; } = null!;
    public static ConfigEntry<bool> EnableScreenVignettes { get; private set; } = null!;
    /// <summary>
    /// The frost start range is -25..15 and the heat start range is 26..60. Because the ranges do
    /// not overlap, the heat threshold always lies above the frost threshold.
    /// </summary>
    public static ConfigEntry<float> FrostVignetteStartTemp { get; private set; } = null!;
    /// <summary>
    /// Both vignette alpha values are opacities clamped to 0..1.
    /// </summary>
    public static ConfigEntry<float> FrostVignetteMaxAlpha { get; private set; } = null!;
    public static ConfigEntry<float> HeatVignetteStartTemp { get; private set; } = null!;
    public static ConfigEntry<float> HeatVignetteMaxAlpha { get; private set; } = null!;

    // Compatibility
    public static ConfigEntry<bool> EnableSeasonIntegration { get; private set; } = null!;

    // Inspection & Debugging
    public static ConfigEntry<bool> HighlightPieceInsulation { get; private set; } = null!;
    /// <summary>
    /// InstantGraphEquilibrium has no legacy location. It reads its own definition or falls back to
    /// false.
    /// </summary>
    public static ConfigEntry<bool> InstantGraphEquilibrium { get; private set; } = null!;
    public static ConfigEntry<bool> DebugFreezeAmbientTemp { get; private set; } = null!;
    /// <summary>
    /// The forced ambient temperature is clamped to -60..100. The forced structure temperature
    /// below uses a different range, -50..120.
    /// </summary>
    public static ConfigEntry<float> DebugForcedAmbientTemp { get; private set; } = null!;
    public static ConfigEntry<bool> DebugFreezeStructureTemps { get; private set; } = null!;
    public static ConfigEntry<float> DebugForcedStructureTemp { get; private set; } = null!;
    /// <summary>
    /// DebugInstantConduction is a plain bool with no range. It migrates from the two older
    /// inspection sections like the other debug switches.
    /// </summary>
    public static ConfigEntry<bool> DebugInstantConduction { get; private set; } = null!;

    // Inspection & Debugging (hover inspector)
    public static ConfigEntry<bool> ShowPieceHoverDebug { get; private set; } = null!;
    public static ConfigEntry<bool> HighlightConnectedPieces { get; private set; } = null!;
    public static ConfigEntry<bool> InspectAggregatedGraph { get; private set; } = null!;
    /// <summary>
    /// The KeyCode entries hold members of Unity's KeyCode enum and are bound without a range
    /// object.
    /// </summary>
    public static ConfigEntry<UnityEngine.KeyCode> TogglePieceHoverHotkey { get; private set; } = null!;
    public static ConfigEntry<UnityEngine.KeyCode> ToggleInspectionModeHotkey { get; private set; } = null!;
    public static ConfigEntry<UnityEngine.KeyCode> LockHeatSourceHotkey { get; private set; } = null!;
    /// <summary>
    /// Both panel offsets are clamped to -3000..3000 pixels.
    /// </summary>
    public static ConfigEntry<float> PieceHoverOffsetX { get; private set; } = null!;
    public static ConfigEntry<float> PieceHoverOffsetY { get; private set; } = null!;

    /// <summary>
    /// Holds every definition bound through Bind in this run. PurgeHistoricalKeys deletes any
    /// definition on the file that is not in this set, so a setting must be bound through Bind, not
    /// directly through config.Bind, to survive Init.
    /// </summary>
    private static readonly HashSet<ConfigDefinition> s_boundDefinitions = new();

    /// <summary>
    /// Binds everything in the order written, and that order matters. A legacy definition can
    /// supply a value to only the first Bind that names it. The event hooks need every entry
    /// assigned first. The purge must follow the last Bind. Each call to Init adds another set of
    /// SettingChanged handlers.
    /// </summary>
    public static void Init(ConfigFile config)
    {
        // isAdminOnly is passed by name here because no AcceptableValueRange comes before it. In
        // calls that pass a range, isAdminOnly is the positional argument right after the range.
        ModEnabled = Bind(config, "01 - General", "Enabled", true,
            "Master switch to enable or disable all features of VikingClimate.", 100,
            isAdminOnly: true, legacySection: "1 - General", legacyKey: "Enabled");

        EnableLogging = Bind(config, "01 - General", "EnableLogging", false,
            "Enable verbose diagnostic logging for temperature calculations.", 90,
            isAdminOnly: false, legacySection: "1 - General", legacyKey: "EnableLogging");

        // The arguments after the range map by position to isAdminOnly, legacySection and
        // legacyKey. A value stored as ComfortMinTemp under "2 - Player Comfort & Thresholds"
        // becomes this entry's default.
        ComfortMinTemp = Bind(config, "02 - Comfort & Resting", "ComfortMinTemp", 18f,
            "Lower bound in Celsius for the player's thermal comfort equilibrium.", 90,
            new AcceptableValueRange<float>(-50f, 100f), true, "2 - Player Comfort & Thresholds", "ComfortMinTemp");

        ComfortMaxTemp = Bind(config, "02 - Comfort & Resting", "ComfortMaxTemp", 26f,
            "Upper bound in Celsius for the player's thermal comfort equilibrium.", 89,
            new AcceptableValueRange<float>(-50f, 100f), true, "2 - Player Comfort & Thresholds", "ComfortMaxTemp");

        // This and the next two bools pass no range, so they name isAdminOnly and both legacy
        // arguments explicitly.
        EnableStructureComfort = Bind(config, "02 - Comfort & Resting", "EnableStructureComfort", true,
            "When enabled, comfort items (beds, chairs, rugs, banners, hearths) propagate across the entire connected building structure instead of a 10m sphere.", 80,
            isAdminOnly: true, legacySection: "2 - Player Comfort & Thresholds", legacyKey: "EnableStructureComfort");

        EnableThermalResting = Bind(config, "02 - Comfort & Resting", "EnableThermalResting", true,
            "When enabled, entering and maintaining the Resting state requires a comfortable dwelling temperature [RestingMinTemp, RestingMaxTemp] instead of vanilla's binary campfire proximity.", 79,
            isAdminOnly: true, legacySection: "2 - Player Comfort & Thresholds", legacyKey: "EnableThermalResting");

        // RequireWarmthToSleep defaults to false. An existing value under the old comfort section
        // still overrides that default on migration.
        RequireWarmthToSleep = Bind(config, "02 - Comfort & Resting", "RequireWarmthToSleep", false,
            "When enabled, sleeping in a bed is blocked if the player is cold (body temperature below ComfortMinTemp). Disabled by default.", 78,
            isAdminOnly: true, legacySection: "2 - Player Comfort & Thresholds", legacyKey: "RequireWarmthToSleep");

        // This call uses the same positional pattern as ComfortMinTemp: range, then isAdminOnly,
        // then the old section and key.
        RestingMinTemp = Bind(config, "02 - Comfort & Resting", "RestingMinTemp", 18f,
            "Minimum ambient temperature in Celsius required to enter and maintain the Resting state inside dwellings without a direct campfire.", 70,
            new AcceptableValueRange<float>(-50f, 100f), true, "2 - Player Comfort & Thresholds", "RestingMinTemp");

        RestingMaxTemp = Bind(config, "02 - Comfort & Resting", "RestingMaxTemp", 28f,
            "Maximum ambient temperature in Celsius before excessive heat disrupts the Resting state.", 69,
            new AcceptableValueRange<float>(-50f, 100f), true, "2 - Player Comfort & Thresholds", "RestingMaxTemp");

        // The range is passed positionally, followed by named arguments for isAdminOnly and the
        // legacy location. Any of these forms reaches the same Bind parameters.
        RestingActivationDelay = Bind(config, "02 - Comfort & Resting", "RestingActivationDelay", 2.5f,
            "Delay in seconds of continuously staying in comfortable dwelling temperature before the Resting state begins. Prevents Resting from flickering when running through doorways.", 60,
            new AcceptableValueRange<float>(0f, 60f), isAdminOnly: true, legacySection: "2 - Player Comfort & Thresholds", legacyKey: "RestingActivationDelay");

        RestedDelaySeconds = Bind(config, "02 - Comfort & Resting", "RestedDelaySeconds", 10f,
            "Duration in seconds the player must remain in the Resting state before the Rested status effect is granted or refreshed.", 59,
            new AcceptableValueRange<float>(0f, 120f), isAdminOnly: true, legacySection: "2 - Player Comfort & Thresholds", legacyKey: "RestedDelaySeconds");

        // BaseCoolingRate is clamped to 0..1, so a value of 0 is accepted.
        BaseCoolingRate = Bind(config, "03 - Body Thermodynamics", "BaseCoolingRate", 0.005f,
            "Base rate per second at which player body warmth conducts towards ambient temperature.", 80,
            new AcceptableValueRange<float>(0f, 1f), true, "3 - Player Body Thermodynamics", "BaseCoolingRate");

        ThermalGradientElasticity = Bind(config, "03 - Body Thermodynamics", "ThermalGradientElasticity", 1.0f,
            "Exponent (POW) in the conduction equation: dT/dt = Rate * |T_amb - T|^POW. Default 1.0 represents standard linear Newton conduction.", 78,
            new AcceptableValueRange<float>(0.1f, 5f), true, "3 - Player Body Thermodynamics", "ThermalGradientElasticity");

        // The multiplier is floored at 0.1, so it cannot be stored as zero.
        ReversionSpeedMultiplier = Bind(config, "03 - Body Thermodynamics", "ReversionSpeedMultiplier", 25f,
            "Multiplier accelerating heat conduction when body temperature is reverting towards comfort equilibrium (22°C) while resting or sleeping.", 76,
            new AcceptableValueRange<float>(0.1f, 100f), true, "3 - Player Body Thermodynamics", "ReversionSpeedMultiplier");

        // Wet cooling migrates from the old body thermodynamics section under its current key
        // name.
        WetCoolingMultiplier = Bind(config, "03 - Body Thermodynamics", "WetCoolingMultiplier", 2.0f,
            "Conductivity multiplier applied to cooling when player is wet from rain or splash.", 65,
            new AcceptableValueRange<float>(1f, 20f), true, "3 - Player Body Thermodynamics", "WetCoolingMultiplier");

        SwimCoolingMultiplier = Bind(config, "03 - Body Thermodynamics", "SwimCoolingMultiplier", 3.0f,
            "Conductivity multiplier applied to cooling when player is submerged and swimming.", 60,
            new AcceptableValueRange<float>(1f, 20f), true, "3 - Player Body Thermodynamics", "SwimCoolingMultiplier");

        // The legacy section is "Cold Debuffs" with the same key. A value stored there becomes
        // this entry's default once, and then the old definition is deleted.
        ChillyStaminaRegenModifier = Bind(config, "04 - Cold Stages & Debuffs", "ChillyStaminaRegenModifier", -0.10f,
            "Additive stamina regeneration modifier while Chilly (-0.15 = -15%).", 50,
            new AcceptableValueRange<float>(-1f, 1f), true, legacySection: "Cold Debuffs", legacyKey: "ChillyStaminaRegenModifier");

        // Damage multipliers in this group use 0..2, so a stored value above 2 is clamped back to
        // 2.
        ChillyDamageMultiplier = Bind(config, "04 - Cold Stages & Debuffs", "ChillyDamageMultiplier", 0.90f,
            "Physical and elemental damage multiplier while Chilly (0.90 = 90% normal damage).", 49,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Cold Debuffs", legacyKey: "ChillyDamageMultiplier");

        BitterColdStaminaRegenModifier = Bind(config, "04 - Cold Stages & Debuffs", "BitterColdStaminaRegenModifier", -0.30f,
            "Additive stamina regeneration modifier while experiencing Bitter Cold (-0.30 = -30%).", 40,
            new AcceptableValueRange<float>(-1f, 1f), true, legacySection: "Cold Debuffs", legacyKey: "BitterColdStaminaRegenModifier");

        BitterColdDamageMultiplier = Bind(config, "04 - Cold Stages & Debuffs", "BitterColdDamageMultiplier", 0.80f,
            "Physical and elemental damage multiplier while experiencing Bitter Cold (0.80 = 80% normal damage).", 39,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Cold Debuffs", legacyKey: "BitterColdDamageMultiplier");

        NumbingFrostStaminaRegenModifier = Bind(config, "04 - Cold Stages & Debuffs", "NumbingFrostStaminaRegenModifier", -0.45f,
            "Additive stamina regeneration modifier while suffering from Numbing Frost (-0.45 = -45%).", 30,
            new AcceptableValueRange<float>(-1f, 1f), true, legacySection: "Cold Debuffs", legacyKey: "NumbingFrostStaminaRegenModifier");

        NumbingFrostDamageMultiplier = Bind(config, "04 - Cold Stages & Debuffs", "NumbingFrostDamageMultiplier", 0.65f,
            "Physical and elemental damage multiplier while suffering from Numbing Frost (0.65 = 65% normal damage).", 29,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Cold Debuffs", legacyKey: "NumbingFrostDamageMultiplier");

        // Only Numbing Frost and Hypothermia have an attack speed entry among the cold stages.
        NumbingFrostAttackSpeedMultiplier = Bind(config, "04 - Cold Stages & Debuffs", "NumbingFrostAttackSpeedMultiplier", 0.85f,
            "Attack and weapon swing speed multiplier while suffering from Numbing Frost (0.85 = 85% normal speed).", 28,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Cold Debuffs", legacyKey: "NumbingFrostAttackSpeedMultiplier");

        HypothermiaStaminaRegenModifier = Bind(config, "04 - Cold Stages & Debuffs", "HypothermiaStaminaRegenModifier", -0.70f,
            "Additive stamina regeneration modifier while in catastrophic Hypothermia (-0.70 = -70%).", 20,
            new AcceptableValueRange<float>(-1f, 1f), true, legacySection: "Cold Debuffs", legacyKey: "HypothermiaStaminaRegenModifier");

        HypothermiaDamageMultiplier = Bind(config, "04 - Cold Stages & Debuffs", "HypothermiaDamageMultiplier", 0.40f,
            "Physical and elemental damage multiplier while in catastrophic Hypothermia (0.40 = 40% normal damage).", 19,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Cold Debuffs", legacyKey: "HypothermiaDamageMultiplier");

        HypothermiaAttackSpeedMultiplier = Bind(config, "04 - Cold Stages & Debuffs", "HypothermiaAttackSpeedMultiplier", 0.70f,
            "Attack and weapon swing speed multiplier while in catastrophic Hypothermia (0.70 = 70% normal speed).", 18,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Cold Debuffs", legacyKey: "HypothermiaAttackSpeedMultiplier");

        // Here "Cold Debuffs" is the positional legacySection and legacyKey stays null, so Bind
        // looks up HypothermiaHealthRegenModifier under that section.
        HypothermiaHealthRegenModifier = Bind(config, "04 - Cold Stages & Debuffs", "HypothermiaHealthRegenModifier", 0f,
            "Additive health regeneration modifier while in catastrophic Hypothermia (0.0 = vanilla baseline / unmodified, -1.0 = stops natural health regeneration).", 17,
            new AcceptableValueRange<float>(-1f, 1f), true, "Cold Debuffs");

        HypothermiaEitrRegenModifier = Bind(config, "04 - Cold Stages & Debuffs", "HypothermiaEitrRegenModifier", 0f,
            "Additive Eitr regeneration modifier while in catastrophic Hypothermia (0.0 = vanilla baseline / unmodified, -0.5 = -50%).", 16,
            new AcceptableValueRange<float>(-1f, 1f), true, "Cold Debuffs");

        // The heat stages migrate from "Heat Debuffs" with unchanged keys.
        WarmSpeedMultiplier = Bind(config, "05 - Heat Stages & Debuffs", "WarmSpeedMultiplier", 0.95f,
            "Locomotion movement speed multiplier (walk, jog, run) while Warm (0.95 = 95% normal speed).", 40,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Heat Debuffs", legacyKey: "WarmSpeedMultiplier");

        WarmAttackSpeedMultiplier = Bind(config, "05 - Heat Stages & Debuffs", "WarmAttackSpeedMultiplier", 0.95f,
            "Attack and tool swing speed multiplier while Warm (0.95 = 95% normal speed).", 39,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Heat Debuffs", legacyKey: "WarmAttackSpeedMultiplier");

        HeatExhaustionSpeedMultiplier = Bind(config, "05 - Heat Stages & Debuffs", "HeatExhaustionSpeedMultiplier", 0.80f,
            "Locomotion movement speed multiplier (walk, jog, run) while experiencing Heat Exhaustion (0.80 = 80% normal speed).", 30,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Heat Debuffs", legacyKey: "HeatExhaustionSpeedMultiplier");

        HeatExhaustionAttackSpeedMultiplier = Bind(config, "05 - Heat Stages & Debuffs", "HeatExhaustionAttackSpeedMultiplier", 0.80f,
            "Attack and tool swing speed multiplier while experiencing Heat Exhaustion (0.80 = 80% normal speed).", 29,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Heat Debuffs", legacyKey: "HeatExhaustionAttackSpeedMultiplier");

        SevereHyperthermiaSpeedMultiplier = Bind(config, "05 - Heat Stages & Debuffs", "SevereHyperthermiaSpeedMultiplier", 0.65f,
            "Locomotion movement speed multiplier (walk, jog, run) while suffering from Severe Hyperthermia (0.65 = 65% normal speed).", 20,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Heat Debuffs", legacyKey: "SevereHyperthermiaSpeedMultiplier");

        SevereHyperthermiaAttackSpeedMultiplier = Bind(config, "05 - Heat Stages & Debuffs", "SevereHyperthermiaAttackSpeedMultiplier", 0.65f,
            "Attack and tool swing speed multiplier while suffering from Severe Hyperthermia (0.65 = 65% normal speed).", 19,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Heat Debuffs", legacyKey: "SevereHyperthermiaAttackSpeedMultiplier");

        CatastrophicScorchingSpeedMultiplier = Bind(config, "05 - Heat Stages & Debuffs", "CatastrophicScorchingSpeedMultiplier", 0.50f,
            "Locomotion movement speed multiplier (walk, jog, run) while in Catastrophic Scorching (0.50 = 50% normal speed).", 10,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Heat Debuffs", legacyKey: "CatastrophicScorchingSpeedMultiplier");

        CatastrophicScorchingAttackSpeedMultiplier = Bind(config, "05 - Heat Stages & Debuffs", "CatastrophicScorchingAttackSpeedMultiplier", 0.50f,
            "Attack and tool swing speed multiplier while in Catastrophic Scorching (0.50 = 50% normal speed).", 9,
            new AcceptableValueRange<float>(0f, 2f), true, legacySection: "Heat Debuffs", legacyKey: "CatastrophicScorchingAttackSpeedMultiplier");

        // The stamina offset defaults to 0, so this stage leaves stamina regeneration unchanged
        // until a value is set.
        CatastrophicScorchingStaminaRegenModifier = Bind(config, "05 - Heat Stages & Debuffs", "CatastrophicScorchingStaminaRegenModifier", 0f,
            "Additive stamina regeneration modifier during Catastrophic Scorching (0.0 = unmodified, -0.50 = -50%).", 8,
            new AcceptableValueRange<float>(-1f, 1f), true, legacySection: "Heat Debuffs", legacyKey: "CatastrophicScorchingStaminaRegenModifier");

        // Both damage rates migrate from "8 - Consequence & Damage" with their keys unchanged.
        HypothermiaDamageRate = Bind(config, "06 - Consequences & Damage", "HypothermiaDamageRate", 1.5f,
            "Frost damage per second dealt during catastrophic hypothermia (< -12°C).", 20,
            new AcceptableValueRange<float>(0f, 100f), true, legacySection: "8 - Consequence & Damage", legacyKey: "HypothermiaDamageRate");

        HyperthermiaDamageRate = Bind(config, "06 - Consequences & Damage", "HyperthermiaDamageRate", 2.0f,
            "Fire damage per second dealt during catastrophic scorching (> 55°C).", 18,
            new AcceptableValueRange<float>(0f, 100f), true, legacySection: "8 - Consequence & Damage", legacyKey: "HyperthermiaDamageRate");

        // The range floors this interval at 0.1 seconds, so a stored value of 0 is clamped to 0.1.
        ThermalSamplingInterval = Bind(config, "07 - Environmental & Shelter", "ThermalSamplingInterval", 4.0f,
            "Interval in seconds between full 64-ray environmental, shelter, and thermal mass scans around the player. Continuous interpolation keeps ambient and body temperatures smooth between scans.", 30,
            new AcceptableValueRange<float>(0.1f, 60f), true, "4 - Environmental Scanning & Shelter", "ThermalSamplingInterval");

        // The threshold is a fraction clamped to 0..1.
        EnclosureShelterThreshold = Bind(config, "07 - Environmental & Shelter", "EnclosureShelterThreshold", 0.8f,
            "Fraction of the 64-ray surrounding sphere that must be shielded/enclosed by structural pieces or roof for the player to be considered inside an enclosed compound/dwelling.", 20,
            new AcceptableValueRange<float>(0f, 1f), true, legacySection: "4 - Environmental Scanning & Shelter", legacyKey: "EnclosureShelterThreshold");

        InsulationUnroofedFactor = Bind(config, "07 - Environmental & Shelter", "InsulationUnroofedFactor", 0.4f,
            "Insulation factor multiplier applied to pieces that have walls around them but lack a direct roof overhead.", 10,
            new AcceptableValueRange<float>(0f, 1f), true, legacySection: "4 - Environmental Scanning & Shelter", legacyKey: "InsulationUnroofedFactor");

        // Two legacy locations are tried in turn. "09 - Structural Thermal Graph" comes first, and
        // "6 - Structural Thermal Graph" is checked only if the first holds nothing. If the file
        // has both, only the first is migrated and the other is left for PurgeHistoricalKeys.
        ThermalMassSimulationMode = Bind(config, "08 - Structural Thermal Graph", "ThermalMassSimulationMode", ThermalMassMode.StructuralGraph,
            "Dwelling heat simulation engine. StructuralGraph uses forward thermal propagation and structural graph conduction across snapped pieces.", 100,
            isAdminOnly: true, legacySection: "09 - Structural Thermal Graph", legacyKey: "ThermalMassSimulationMode", legacySection2: "6 - Structural Thermal Graph", legacyKey2: "ThermalMassSimulationMode");

        DirectFlameWarmthCoeff = Bind(config, "08 - Structural Thermal Graph", "DirectFlameWarmthCoeff", 0.008f,
            "Scaling factor determining how much direct infrared skin warmth the player feels per Watt from visible burning flames at distance.", 80,
            new AcceptableValueRange<float>(0f, 0.5f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "DirectFlameWarmthCoeff", legacySection2: "6 - Structural Thermal Graph", legacyKey2: "DirectFlameWarmthCoeff");

        DirectFlameWarmthMax = Bind(config, "08 - Structural Thermal Graph", "DirectFlameWarmthMax", 18f,
            "Maximum perceived warmth bonus in Celsius granted by direct line-of-sight flame exposure.", 75,
            new AcceptableValueRange<float>(0f, 100f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "DirectFlameWarmthMax", legacySection2: "6 - Structural Thermal Graph", legacyKey2: "DirectFlameWarmthMax");

        // The beta range is 0.1..2, so the stored coefficient is never zero.
        ShelterAirLossBeta = Bind(config, "08 - Structural Thermal Graph", "ShelterAirLossBeta", 1.0f,
            "Scale coefficient (beta) for the shelter air loss reduction: loss = max(0, 1 - shelter / beta). Default 1.0 represents standard linear scaling from 100% loss down to 0% at full shelter.", 70,
            new AcceptableValueRange<float>(0.1f, 2f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "ShelterAirLossBeta", legacySection2: "6 - Structural Thermal Graph", legacyKey2: "ShelterAirLossBeta");

        // Enum entries pass no range, so isAdminOnly and the legacy arguments are named.
        OfflineThermalBehavior = Bind(config, "08 - Structural Thermal Graph", "OfflineThermalBehavior", OfflineThermalMode.Freeze,
            "Determines how building temperatures evolve when no player is nearby (Freeze preserves temperatures; DecayWhenUnlit cools unheated buildings; AlwaysDecay constantly decays).", 65,
            isAdminOnly: true, legacySection: "09 - Structural Thermal Graph", legacyKey: "OfflineThermalBehavior", legacySection2: "6 - Structural Thermal Graph", legacyKey2: "OfflineThermalBehavior");

        // The multiplier is limited to 0.01..10.
        StructuralRelaxationRate = Bind(config, "08 - Structural Thermal Graph", "StructuralRelaxationRate", 1.0f,
            "Simulation time step (dt) multiplier in seconds for structural relaxation iterations. Higher values accelerate heat diffusion.", 60,
            new AcceptableValueRange<float>(0.01f, 10f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "StructuralRelaxationRate", legacySection2: "6 - Structural Thermal Graph", legacyKey2: "StructuralRelaxationRate");

        // There are no legacy arguments, so this switch reads only its own definition or defaults
        // to false.
        EnableHeatRaycasting = Bind(config, "09 - Heat Raycasting", "EnableHeatRaycasting", false,
            "Master switch to enable or disable the legacy 64-direction Fibonacci heat raycasting engine. Can run independently or simultaneously with heat convection.", 100,
            isAdminOnly: true);

        // FireRayRange is bound under the raycasting section but migrates from the two older
        // structural graph sections.
        FireRayRange = Bind(config, "09 - Heat Raycasting", "FireRayRange", 16f,
            "Maximum radiant sightline range in meters across which heat rays propagate from active fire sources to building pieces.", 95,
            new AcceptableValueRange<float>(1f, 64f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "FireRayRange", legacySection2: "6 - Structural Thermal Graph", legacyKey2: "FireRayRange");

        // legacyKey2 is omitted, so the second lookup reuses legacyKey: FireOutput_Campfire under
        // "5 - Heat Sources (Watts)" is tried after the same key under "08 - Heat Sources
        // (Watts)".
        RaycastPowerCampfire = Bind(config, "09 - Heat Raycasting", "RaycastPower_Campfire", 800f,
            "Radiant thermal energy output (Watts) emitted by standard campfires under the raycasting engine.", 80,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Campfire", legacySection2: "5 - Heat Sources (Watts)");

        RaycastPowerHearth = Bind(config, "09 - Heat Raycasting", "RaycastPower_Hearth", 3200f,
            "Radiant thermal energy output (Watts) emitted by stone hearths under the raycasting engine.", 75,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Hearth", legacySection2: "5 - Heat Sources (Watts)");

        RaycastPowerStandingBrazier = Bind(config, "09 - Heat Raycasting", "RaycastPower_StandingBrazier", 400f,
            "Radiant thermal energy output (Watts) emitted by standing floor braziers under the raycasting engine.", 70,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Brazier", legacySection2: "5 - Heat Sources (Watts)");

        RaycastPowerHangingBrazier = Bind(config, "09 - Heat Raycasting", "RaycastPower_HangingBrazier", 400f,
            "Radiant thermal energy output (Watts) emitted by ceiling-hanging braziers under the raycasting engine.", 65,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Brazier", legacySection2: "5 - Heat Sources (Watts)");

        RaycastPowerBonfire = Bind(config, "09 - Heat Raycasting", "RaycastPower_Bonfire", 1600f,
            "Radiant thermal energy output (Watts) emitted by large outdoor bonfires under the raycasting engine.", 60,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Bonfire", legacySection2: "5 - Heat Sources (Watts)");

        RaycastPowerTorch = Bind(config, "09 - Heat Raycasting", "RaycastPower_Torch", 50f,
            "Radiant thermal energy output (Watts) emitted by standing wood/iron torches and wall sconces under the raycasting engine.", 55,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Torch", legacySection2: "5 - Heat Sources (Watts)");

        RaycastPowerSmelter = Bind(config, "09 - Heat Raycasting", "RaycastPower_Smelter", 2400f,
            "Radiant thermal energy output (Watts) emitted by metallurgical smelters while actively smelting ore under the raycasting engine.", 50,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Smelter", legacySection2: "5 - Heat Sources (Watts)");

        // The file key is RaycastPower_CharcoalKiln and the legacy key is FireOutput_CharcoalKiln.
        // Neither matches the property name RaycastPowerKiln.
        RaycastPowerKiln = Bind(config, "09 - Heat Raycasting", "RaycastPower_CharcoalKiln", 2400f,
            "Radiant thermal energy output (Watts) emitted by charcoal kilns while burning wood under the raycasting engine.", 45,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_CharcoalKiln", legacySection2: "5 - Heat Sources (Watts)");

        RaycastPowerBlastFurnace = Bind(config, "09 - Heat Raycasting", "RaycastPower_BlastFurnace", 4000f,
            "Radiant thermal energy output (Watts) emitted by high-temperature blast furnaces under the raycasting engine.", 40,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_BlastFurnace", legacySection2: "5 - Heat Sources (Watts)");

        // The convection switch defaults to true and has no legacy location.
        EnableHeatConvection = Bind(config, "10 - Heat Convection", "EnableHeatConvection", true,
            "Master switch to enable or disable the proximity-based convective heat propagation engine. Distributes heat evenly to nearby unoccluded building pieces with per-piece absorption limits.", 100,
            isAdminOnly: true);

        ConvectiveCampfireTotalWatts = Bind(config, "10 - Heat Convection", "Campfire_TotalWatts", 800f,
            "Total convective thermal output (Watts) budget of standard campfires.", 90,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Campfire", legacySection2: "5 - Heat Sources (Watts)");

        // This entry migrates from the single older key ConvectiveMaxWattsPerPiece in the
        // structural graph section, and only from that one section.
        ConvectiveCampfireMaxWattsPerPiece = Bind(config, "10 - Heat Convection", "Campfire_MaxWattsPerPiece", 25f,
            "Maximum thermal energy (Watts) any single piece can absorb from a standard campfire, preventing small huts from instantly boiling.", 89,
            new AcceptableValueRange<float>(1f, 500f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "ConvectiveMaxWattsPerPiece");

        ConvectiveCampfireRadius = Bind(config, "10 - Heat Convection", "Campfire_Radius", 9f,
            "Convective heat reach radius in meters for standard campfires.", 88,
            new AcceptableValueRange<float>(1f, 30f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "ConvectiveRadiusCampfire");

        ConvectiveHearthTotalWatts = Bind(config, "10 - Heat Convection", "Hearth_TotalWatts", 3200f,
            "Total convective thermal output (Watts) budget of large stone hearths.", 80,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Hearth", legacySection2: "5 - Heat Sources (Watts)");

        ConvectiveHearthMaxWattsPerPiece = Bind(config, "10 - Heat Convection", "Hearth_MaxWattsPerPiece", 50f,
            "Maximum thermal energy (Watts) any single piece can absorb from a stone hearth.", 79,
            new AcceptableValueRange<float>(1f, 500f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "ConvectiveHearthMaxWattsPerPiece");

        // The hearth and bonfire radii allow up to 50 m. Campfire and brazier radii stop at 30 m.
        ConvectiveHearthRadius = Bind(config, "10 - Heat Convection", "Hearth_Radius", 15f,
            "Convective heat reach radius in meters for stone hearths.", 78,
            new AcceptableValueRange<float>(1f, 50f), true, legacySection: "09 - Structural Thermal Graph", legacyKey: "ConvectiveRadiusHearth");

        ConvectiveStandingBrazierTotalWatts = Bind(config, "10 - Heat Convection", "StandingBrazier_TotalWatts", 600f,
            "Total convective thermal output (Watts) budget of standing floor braziers.", 70,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Brazier");

        // This entry has no legacy location, so it reads its own definition or falls back to 30.
        ConvectiveStandingBrazierMaxWattsPerPiece = Bind(config, "10 - Heat Convection", "StandingBrazier_MaxWattsPerPiece", 30f,
            "Maximum thermal energy (Watts) any single piece can absorb from a standing brazier.", 69,
            new AcceptableValueRange<float>(1f, 500f), true);

        ConvectiveStandingBrazierRadius = Bind(config, "10 - Heat Convection", "StandingBrazier_Radius", 7f,
            "Convective heat reach radius in meters for standing braziers.", 68,
            new AcceptableValueRange<float>(1f, 30f), true);

        ConvectiveHangingBrazierTotalWatts = Bind(config, "10 - Heat Convection", "HangingBrazier_TotalWatts", 600f,
            "Total convective thermal output (Watts) budget of ceiling-hanging braziers.", 60,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Brazier");

        ConvectiveHangingBrazierMaxWattsPerPiece = Bind(config, "10 - Heat Convection", "HangingBrazier_MaxWattsPerPiece", 30f,
            "Maximum thermal energy (Watts) any single piece can absorb from a hanging brazier.", 59,
            new AcceptableValueRange<float>(1f, 500f), true);

        ConvectiveHangingBrazierRadius = Bind(config, "10 - Heat Convection", "HangingBrazier_Radius", 7f,
            "Convective heat reach radius in meters for hanging braziers.", 58,
            new AcceptableValueRange<float>(1f, 30f), true);

        ConvectiveBonfireTotalWatts = Bind(config, "10 - Heat Convection", "Bonfire_TotalWatts", 2000f,
            "Total convective thermal output (Watts) budget of large outdoor bonfires.", 50,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Bonfire");

        ConvectiveBonfireMaxWattsPerPiece = Bind(config, "10 - Heat Convection", "Bonfire_MaxWattsPerPiece", 60f,
            "Maximum thermal energy (Watts) any single piece can absorb from a bonfire.", 49,
            new AcceptableValueRange<float>(1f, 500f), true);

        ConvectiveBonfireRadius = Bind(config, "10 - Heat Convection", "Bonfire_Radius", 14f,
            "Convective heat reach radius in meters for outdoor bonfires.", 48,
            new AcceptableValueRange<float>(1f, 50f), true);

        // The industrial budget migrates only from FireOutput_Smelter. The kiln and blast furnace
        // keys are not consulted for this entry.
        ConvectiveIndustrialTotalWatts = Bind(config, "10 - Heat Convection", "Industrial_TotalWatts", 3000f,
            "Total convective thermal output (Watts) budget of active smelters, kilns, and blast furnaces.", 40,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Smelter");

        ConvectiveIndustrialMaxWattsPerPiece = Bind(config, "10 - Heat Convection", "Industrial_MaxWattsPerPiece", 60f,
            "Maximum thermal energy (Watts) any single piece can absorb from industrial furnaces.", 39,
            new AcceptableValueRange<float>(1f, 500f), true);

        ConvectiveIndustrialRadius = Bind(config, "10 - Heat Convection", "Industrial_Radius", 12f,
            "Convective heat reach radius in meters for industrial smelters, kilns, and blast furnaces.", 38,
            new AcceptableValueRange<float>(1f, 50f), true);

        // The torch budget migrates from FireOutput_Torch in the "08" heat section only.
        ConvectiveTorchTotalWatts = Bind(config, "10 - Heat Convection", "Torch_TotalWatts", 50f,
            "Total convective thermal output (Watts) budget of standing torches and wall sconces.", 30,
            new AcceptableValueRange<float>(0f, 100000f), true, legacySection: "08 - Heat Sources (Watts)", legacyKey: "FireOutput_Torch");

        ConvectiveTorchMaxWattsPerPiece = Bind(config, "10 - Heat Convection", "Torch_MaxWattsPerPiece", 10f,
            "Maximum thermal energy (Watts) any single piece can absorb from a torch or sconce.", 29,
            new AcceptableValueRange<float>(1f, 500f), true);

        ConvectiveTorchRadius = Bind(config, "10 - Heat Convection", "Torch_Radius", 3f,
            "Convective heat reach radius in meters for torches and sconces.", 28,
            new AcceptableValueRange<float>(0.5f, 20f), true);

        // Material entries give legacy sections but no legacy keys. Bind therefore looks for
        // Stone_HeatCapacity under "10 - Material Physical Properties", then under "7 - Material
        // Physical Defaults".
        MatStoneHeatCapacity = Bind(config, "11 - Material Physical Properties", "Stone_HeatCapacity", 800f,
            "Thermal mass capacity (Joules/°C) for stone masonry, rock, grausten, and marble. Higher values retain heat longer.", 80,
            new AcceptableValueRange<float>(1f, 50000f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatStoneAirLoss = Bind(config, "11 - Material Physical Properties", "Stone_AirLoss", 1f,
            "Base convective heat dissipation rate (Watts/°C) to open atmosphere for stone pieces when exposed.", 79,
            new AcceptableValueRange<float>(0f, 100f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatStoneConductivity = Bind(config, "11 - Material Physical Properties", "Stone_Conductivity", 75f,
            "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped stone pieces.", 78,
            new AcceptableValueRange<float>(0f, 1000f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatStoneAbsorption = Bind(config, "11 - Material Physical Properties", "Stone_Absorption", 1f,
            "Fraction (0.0 to 1.0) of direct radiant flame energy captured by stone surfaces.", 77,
            new AcceptableValueRange<float>(0f, 1f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatWoodHeatCapacity = Bind(config, "11 - Material Physical Properties", "Wood_HeatCapacity", 200f,
            "Thermal mass capacity (Joules/°C) for standard wooden planks, thatch roofs, beams, and poles.", 60,
            new AcceptableValueRange<float>(1f, 50000f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatWoodAirLoss = Bind(config, "11 - Material Physical Properties", "Wood_AirLoss", 2f,
            "Base convective heat dissipation rate (Watts/°C) to open atmosphere for wood pieces when exposed.", 59,
            new AcceptableValueRange<float>(0f, 100f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatWoodConductivity = Bind(config, "11 - Material Physical Properties", "Wood_Conductivity", 40f,
            "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped wood pieces.", 58,
            new AcceptableValueRange<float>(0f, 1000f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatWoodAbsorption = Bind(config, "11 - Material Physical Properties", "Wood_Absorption", 1f,
            "Fraction (0.0 to 1.0) of direct radiant flame energy captured by wood surfaces.", 57,
            new AcceptableValueRange<float>(0f, 1f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatCoreWoodHeatCapacity = Bind(config, "11 - Material Physical Properties", "CoreWood_HeatCapacity", 400f,
            "Thermal mass capacity (Joules/°C) for heavy timber, corewood log poles, and roundlog beams.", 40,
            new AcceptableValueRange<float>(1f, 50000f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatCoreWoodAirLoss = Bind(config, "11 - Material Physical Properties", "CoreWood_AirLoss", 2f,
            "Base convective heat dissipation rate (Watts/°C) to open atmosphere for corewood pieces when exposed.", 39,
            new AcceptableValueRange<float>(0f, 100f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatCoreWoodConductivity = Bind(config, "11 - Material Physical Properties", "CoreWood_Conductivity", 55f,
            "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped corewood pieces.", 38,
            new AcceptableValueRange<float>(0f, 1000f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatCoreWoodAbsorption = Bind(config, "11 - Material Physical Properties", "CoreWood_Absorption", 1f,
            "Fraction (0.0 to 1.0) of direct radiant flame energy captured by corewood surfaces.", 37,
            new AcceptableValueRange<float>(0f, 1f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatMetalHeatCapacity = Bind(config, "11 - Material Physical Properties", "Metal_HeatCapacity", 500f,
            "Thermal mass capacity (Joules/°C) for iron grates, iron cage beams, and darkmetal structures.", 20,
            new AcceptableValueRange<float>(1f, 50000f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatMetalAirLoss = Bind(config, "11 - Material Physical Properties", "Metal_AirLoss", 1f,
            "Base convective heat dissipation rate (Watts/°C) to open atmosphere for metal pieces when exposed.", 19,
            new AcceptableValueRange<float>(0f, 100f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatMetalConductivity = Bind(config, "11 - Material Physical Properties", "Metal_Conductivity", 120f,
            "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped metal pieces.", 18,
            new AcceptableValueRange<float>(0f, 1000f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        MatMetalAbsorption = Bind(config, "11 - Material Physical Properties", "Metal_Absorption", 1f,
            "Fraction (0.0 to 1.0) of direct radiant flame energy captured by metal surfaces.", 17,
            new AcceptableValueRange<float>(0f, 1f), true, legacySection: "10 - Material Physical Properties", legacySection2: "7 - Material Physical Defaults");

        // The crystal defaults are bound with only a range and isAdminOnly, with no legacy lookup.
        MatCrystalHeatCapacity = Bind(config, "11 - Material Physical Properties", "Crystal_HeatCapacity", 60f,
            "Thermal mass capacity (Joules/°C) for crystal and glass wall pieces.", 16,
            new AcceptableValueRange<float>(1f, 50000f), true);

        MatCrystalAirLoss = Bind(config, "11 - Material Physical Properties", "Crystal_AirLoss", 3.5f,
            "Base convective heat dissipation rate (Watts/°C) to open atmosphere for crystal/glass panes when exposed.", 15,
            new AcceptableValueRange<float>(0f, 100f), true);

        MatCrystalConductivity = Bind(config, "11 - Material Physical Properties", "Crystal_Conductivity", 50f,
            "Inter-piece contact joint conductivity (Watts/°C) between adjacent snapped crystal pieces.", 14,
            new AcceptableValueRange<float>(0f, 1000f), true);

        MatCrystalAbsorption = Bind(config, "11 - Material Physical Properties", "Crystal_Absorption", 0.85f,
            "Fraction (0.0 to 1.0) of direct radiant flame energy captured by crystal surfaces.", 13,
            new AcceptableValueRange<float>(0f, 1f), true);

        // With no range and no isAdminOnly argument, this entry takes the parameter default
        // isAdminOnly false.
        ShowThermometerHUD = Bind(config, "12 - UI & Thermometer HUD", "ShowThermometerHUD", true,
            "Display the ambient and body warmth thermometer widget on the HUD.", 50,
            legacySection: "11 - UI & Thermometer HUD", legacyKey: "ShowThermometerHUD", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "ShowThermometerHUD");

        UseCustomPosition = Bind(config, "12 - UI & Thermometer HUD", "UseCustomPosition", false,
            "When disabled (false), automatically positions the thermometer HUD adjacent to the minimap (pinned to the left edge of the minimap frame in both Auga and vanilla layouts, safely clear of status effect lists). When enabled (true), uses the manual ThermometerPositionX and ThermometerPositionY coordinates below.", 40,
            isAdminOnly: false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "UseCustomPosition", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "UseCustomPosition");

        // The default comes from UI.HUDThermometer.VanillaDefaultPosX, so this setting's default
        // follows that constant. The trailing false is isAdminOnly.
        ThermometerPositionX = Bind(config, "12 - UI & Thermometer HUD", "ThermometerPositionX", UI.HUDThermometer.VanillaDefaultPosX,
            "Manual horizontal pixel position (X) of the thermometer. Anchored to top-right corner (negative values move leftwards from the right screen edge). Only active when UseCustomPosition is true.", 39,
            new AcceptableValueRange<float>(-3000f, 3000f), false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "ThermometerPositionX", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "ThermometerPositionX");

        ThermometerPositionY = Bind(config, "12 - UI & Thermometer HUD", "ThermometerPositionY", UI.HUDThermometer.VanillaDefaultPosY,
            "Manual vertical pixel position (Y) of the thermometer. Anchored to top-right corner (negative values move downwards from the top screen edge). Only active when UseCustomPosition is true.", 38,
            new AcceptableValueRange<float>(-3000f, 3000f), false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "ThermometerPositionY", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "ThermometerPositionY");

        // The scale is clamped to 0.5..2, so a stored value of 0 is clamped to 0.5.
        ThermometerScale = Bind(config, "12 - UI & Thermometer HUD", "ThermometerScale", 1f,
            "Uniform scale multiplier for the thermometer HUD widget (0.5 to 2.0).", 37,
            new AcceptableValueRange<float>(0.5f, 2f), false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "ThermometerScale", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "ThermometerScale");

        EnableScreenVignettes = Bind(config, "12 - UI & Thermometer HUD", "EnableScreenVignettes", true,
            "Enable atmospheric screen-edge vignettes for extreme cold (frost clouding) and heat (mirage blur/distortion).", 20,
            isAdminOnly: false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "EnableScreenVignettes", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "EnableScreenVignettes");

        // The frost vignette start is clamped to -25..15.
        FrostVignetteStartTemp = Bind(config, "12 - UI & Thermometer HUD", "FrostVignetteStartTemp", 0f,
            "Player body warmth in Celsius below which the screen-edge frost vignette begins to appear.", 19,
            new AcceptableValueRange<float>(-25f, 15f), false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "FrostVignetteStartTemp", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "FrostVignetteStartTemp");

        FrostVignetteMaxAlpha = Bind(config, "12 - UI & Thermometer HUD", "FrostVignetteMaxAlpha", 0.10f,
            "Maximum opacity of the screen-edge frost vignette during severe hypothermia.", 18,
            new AcceptableValueRange<float>(0f, 1f), false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "FrostVignetteMaxAlpha", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "FrostVignetteMaxAlpha");

        // The heat vignette start is clamped to 26..60.
        HeatVignetteStartTemp = Bind(config, "12 - UI & Thermometer HUD", "HeatVignetteStartTemp", 38f,
            "Player body warmth in Celsius above which screen-edge heat blur and camera shimmer distortion begin to appear.", 17,
            new AcceptableValueRange<float>(26f, 60f), false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "HeatVignetteStartTemp", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "HeatVignetteStartTemp");

        HeatVignetteMaxAlpha = Bind(config, "12 - UI & Thermometer HUD", "HeatVignetteMaxAlpha", 0.10f,
            "Maximum opacity of the screen-edge heat blur vignette during extreme heat.", 16,
            new AcceptableValueRange<float>(0f, 1f), false, legacySection: "11 - UI & Thermometer HUD", legacyKey: "HeatVignetteMaxAlpha", legacySection2: "9 - UI & Thermometer HUD", legacyKey2: "HeatVignetteMaxAlpha");

        // legacySection2 "Compatibility" comes with no legacyKey2, so the lookup falls back to
        // legacyKey, which equals the current key.
        EnableSeasonIntegration = Bind(config, "13 - Compatibility", "EnableSeasonIntegration", false,
            "Integrate with third-party season mods (such as Seasonality by FjordCrafter or Seasons by tovelin) to apply biome-scaled seasonal temperature shifts. When disabled, seasonal shifts are completely ignored, preserving native climate calculations.", 10,
            isAdminOnly: true, legacySection: "12 - Compatibility", legacyKey: "EnableSeasonIntegration", legacySection2: "Compatibility");

        HighlightPieceInsulation = Bind(config, "14 - Inspection & Debugging", "HighlightPieceInsulation", false,
            "Highlight nearby building pieces with color-coded shaders based on their thermal insulation / shelter percentage (Green = fully insulated / zero heat leak, Yellow = partial, Red = uninsulated / high heat leak). Live toggled.", 90,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "HighlightPieceInsulation", legacySection2: "10 - Inspection & Debugging", legacyKey2: "HighlightPieceInsulation");

        InstantGraphEquilibrium = Bind(config, "14 - Inspection & Debugging", "InstantGraphEquilibrium", false,
            "When enabled, immediately equalizes all structural pieces within each connected dwelling cluster to the cluster average temperature, allowing instant macro equilibrium testing without joint conduction lag.", 85,
            isAdminOnly: false);

        // The debug switches default to false and, when no value is stored yet, take any value
        // found in the older inspection sections.
        DebugFreezeAmbientTemp = Bind(config, "14 - Inspection & Debugging", "DebugFreezeAmbientTemp", false,
            "Freeze the ambient outdoor temperature everywhere in the world to DebugForcedAmbientTemp for testing and calibration.", 40,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "DebugFreezeAmbientTemp", legacySection2: "10 - Inspection & Debugging", legacyKey2: "DebugFreezeAmbientTemp");

        // The range is positional and isAdminOnly is named after it. The range is -60..100.
        DebugForcedAmbientTemp = Bind(config, "14 - Inspection & Debugging", "DebugForcedAmbientTemp", 15f,
            "Target outdoor ambient temperature in Celsius when DebugFreezeAmbientTemp is enabled.", 38,
            new AcceptableValueRange<float>(-60f, 100f), isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "DebugForcedAmbientTemp", legacySection2: "10 - Inspection & Debugging", legacyKey2: "DebugForcedAmbientTemp");

        DebugFreezeStructureTemps = Bind(config, "14 - Inspection & Debugging", "DebugFreezeStructureTemps", false,
            "Force all structural building pieces to DebugForcedStructureTemp. When toggled off, building temperatures start evolving naturally.", 36,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "DebugFreezeStructureTemps", legacySection2: "10 - Inspection & Debugging", legacyKey2: "DebugFreezeStructureTemps");

        // The forced structure temperature is clamped to -50..120.
        DebugForcedStructureTemp = Bind(config, "14 - Inspection & Debugging", "DebugForcedStructureTemp", 15f,
            "Target temperature in Celsius for all structural building pieces when DebugFreezeStructureTemps is enabled.", 34,
            new AcceptableValueRange<float>(-50f, 120f), isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "DebugForcedStructureTemp", legacySection2: "10 - Inspection & Debugging", legacyKey2: "DebugForcedStructureTemp");

        DebugInstantConduction = Bind(config, "14 - Inspection & Debugging", "DebugInstantConduction", false,
            "When enabled, instantaneously equalizes temperature across all physically connected building pieces (infinite joint conductivity). Perfect for isolating and tuning environmental air loss and radiant fire power without internal conduction lag.", 31,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "DebugInstantConduction", legacySection2: "10 - Inspection & Debugging", legacyKey2: "DebugInstantConduction");

        // The hover inspector defaults to on, unlike the other inspection switches in this group.
        ShowPieceHoverDebug = Bind(config, "14 - Inspection & Debugging", "ShowPieceHoverDebug", true,
            "Show detailed thermodynamic information in HUD when looking at a building piece with the crosshair.", 30,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "ShowPieceHoverDebug", legacySection2: "10 - Inspection & Debugging", legacyKey2: "ShowPieceHoverDebug");

        HighlightConnectedPieces = Bind(config, "14 - Inspection & Debugging", "HighlightConnectedPieces", true,
            "Highlight structurally connected neighbor pieces in the world when inspecting a piece in the crosshair.", 28,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "HighlightConnectedPieces", legacySection2: "10 - Inspection & Debugging", legacyKey2: "HighlightConnectedPieces");

        // F7 is the default. Migration can replace it with a key stored under either older
        // inspection section.
        TogglePieceHoverHotkey = Bind(config, "14 - Inspection & Debugging", "TogglePieceHoverHotkey", UnityEngine.KeyCode.F7,
            "Hotkey to toggle crosshair piece thermal inspection display and connected highlights on or off.", 26,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "TogglePieceHoverHotkey", legacySection2: "10 - Inspection & Debugging", legacyKey2: "TogglePieceHoverHotkey");

        LockHeatSourceHotkey = Bind(config, "14 - Inspection & Debugging", "LockHeatSourceHotkey", UnityEngine.KeyCode.L,
            "Hotkey to lock heat source highlights and inspection display so you can walk around without aiming at the fire.", 25,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "LockHeatSourceHotkey", legacySection2: "10 - Inspection & Debugging", legacyKey2: "LockHeatSourceHotkey");

        // These entries are bound out of declaration order. The Order tag, not the order of
        // binding, decides display rank within the section.
        ToggleInspectionModeHotkey = Bind(config, "14 - Inspection & Debugging", "ToggleInspectionModeHotkey", UnityEngine.KeyCode.F8,
            "Hotkey to toggle between single piece thermal inspection and full connected dwelling graph inspection.", 24,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "ToggleInspectionModeHotkey", legacySection2: "10 - Inspection & Debugging", legacyKey2: "ToggleInspectionModeHotkey");

        // InspectAggregatedGraph is declared with the hover settings but bound last among them.
        InspectAggregatedGraph = Bind(config, "14 - Inspection & Debugging", "InspectAggregatedGraph", false,
            "When enabled, thermal inspection shows the aggregated stats and highlights for the entire connected graph instead of a single piece.", 23,
            isAdminOnly: false, legacySection: "13 - Inspection & Debugging", legacyKey: "InspectAggregatedGraph", legacySection2: "10 - Inspection & Debugging", legacyKey2: "InspectAggregatedGraph");

        // Both offsets default to 0 and are clamped to -3000..3000.
        PieceHoverOffsetX = Bind(config, "14 - Inspection & Debugging", "PieceHoverOffsetX", 0f,
            "Horizontal pixel offset of the piece inspection panel relative to the lower-right corner of the screen.", 22,
            new AcceptableValueRange<float>(-3000f, 3000f), false, legacySection: "13 - Inspection & Debugging", legacyKey: "PieceHoverOffsetX", legacySection2: "10 - Inspection & Debugging", legacyKey2: "PieceHoverOffsetX");

        PieceHoverOffsetY = Bind(config, "14 - Inspection & Debugging", "PieceHoverOffsetY", 0f,
            "Vertical pixel offset of the piece inspection panel relative to the lower-right corner of the screen.", 21,
            new AcceptableValueRange<float>(-3000f, 3000f), false, legacySection: "13 - Inspection & Debugging", legacyKey: "PieceHoverOffsetY", legacySection2: "10 - Inspection & Debugging", legacyKey2: "PieceHoverOffsetY");

        // Hook settings changed events for instant status effect recalibration
        HookStatusEffectConfigEvents();

        // Purge outdated/orphaned config keys from the BepInEx file on disk
        PurgeHistoricalKeys(config);
    }

    /// <summary>
    /// Binds one setting and returns its entry. Migration runs before the new definition is bound.
    /// Missing legacy names fall back in a chain: legacyKey defaults to key, and legacyKey2 to
    /// legacyKey and then key. legacySection2 is checked only when legacySection is set and yields
    /// nothing.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(
        ConfigFile config,
        string section,
        string key,
        T defaultValue,
        string description,
        int order = 0,
        AcceptableValueBase? acceptableValues = null,
        bool isAdminOnly = false,
        string? legacySection = null,
        string? legacyKey = null,
        string? legacySection2 = null,
        string? legacyKey2 = null)
    {
        // Historical migration: check for orphaned keys in historical sections and migrate their user values
        if (!string.IsNullOrEmpty(legacySection))
        {
            // With legacyKey null, the old key is taken to be the current key. The cold stage
            // settings rely on this.
            ConfigDefinition oldDef1 = new(legacySection, legacyKey ?? key);
            // oldDef1 is tried first, and oldDef2 only when oldDef1 yields nothing. With both
            // present in a file, only oldDef1 is migrated and the other is left for
            // PurgeHistoricalKeys.
            if (TryGetLegacyEntry(config, oldDef1, defaultValue, out ConfigEntry<T>? oldEntry1))
            {
                // The old value becomes the default of the new entry. It shows up only when the
                // current definition has no stored value yet, and it also becomes that entry's
                // DefaultValue.
                defaultValue = oldEntry1.Value;
                // Removing the old definition means only the first Bind that names a given legacy
                // definition can take its value. A later Bind naming the same one finds nothing
                // and keeps its own default.
                config.Remove(oldDef1);
            }
            else if (!string.IsNullOrEmpty(legacySection2))
            {
                // Key chain: legacyKey2, else legacyKey, else key. For example,
                // RaycastPower_Campfire looks for FireOutput_Campfire in both old sections.
                ConfigDefinition oldDef2 = new(legacySection2, legacyKey2 ?? legacyKey ?? key);
                if (TryGetLegacyEntry(config, oldDef2, defaultValue, out ConfigEntry<T>? oldEntry2))
                {
                    defaultValue = oldEntry2.Value;
                    config.Remove(oldDef2);
                }
            }
        }

        // The Order, Category and IsAdminOnly tags travel with the entry's description for any
        // code that reads them. Order only ranks settings within the same Category.
        ConfigurationManagerAttributes tags = new()
        {
            Order = order,
            Category = section,
            IsAdminOnly = isAdminOnly
        };

        // acceptableValues may be null, which leaves the entry without a range. This is the case
        // for the bool, enum and KeyCode settings.
        ConfigDescription configDescription = new(description, acceptableValues, tags);
        // The entry is bound after migration so the migrated default is in place. If the file
        // already has a value under this definition, that stored value wins over the default.
        ConfigEntry<T> entry = config.Bind(section, key, defaultValue, configDescription);
        // Recording the definition is what keeps it from being deleted by PurgeHistoricalKeys.
        s_boundDefinitions.Add(entry.Definition);
        return entry;
    }

    /// <summary>
    /// BepInEx keeps values read from the file under definitions not bound yet in its non-public
    /// OrphanedEntries, which TryGetEntry, Keys and Remove do not see.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo s_orphanedEntries = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");

    /// <summary>
    /// Returns the dictionary the property getter yields, not a snapshot. PurgeHistoricalKeys
    /// removes entries from it directly.
    /// </summary>
    private static Dictionary<ConfigDefinition, string> OrphanedEntries(ConfigFile config) =>
        (Dictionary<ConfigDefinition, string>)s_orphanedEntries.GetValue(config);

    /// <summary>
    /// Binding an old definition that only the file holds takes its stored value over, so
    /// TryGetEntry then finds it.
    /// </summary>
    private static bool TryGetLegacyEntry<T>(ConfigFile config, ConfigDefinition definition, T defaultValue, out ConfigEntry<T>? entry)
    {
        // Only a definition still among the orphaned values is bound here. If it is neither
        // orphaned nor already bound, TryGetEntry below returns false and Bind keeps its default.
        if (OrphanedEntries(config).ContainsKey(definition))
        {
            // The entry this call creates is discarded. TryGetEntry fetches it back typed as
            // ConfigEntry<T>.
            config.Bind(definition, defaultValue);
        }
        // This also returns true for a definition already bound on this ConfigFile. A legacy
        // definition equal to a current one would therefore be read and then removed by Bind, so
        // the two must differ.
        return config.TryGetEntry(definition, out entry);
    }

    /// <summary>
    /// Removes every definition in config.Keys that Bind has not recorded, and every value the
    /// file holds under a definition nothing bound. This covers old locations that were read
    /// during migration and any other entry on this ConfigFile. Call it only after the last Bind;
    /// any setting bound before this point by other means is deleted.
    /// </summary>
    private static void PurgeHistoricalKeys(ConfigFile config)
    {
        // Definitions are gathered first and removed afterwards, so neither the file's entries nor
        // the orphan dictionary changes while it is being enumerated.
        List<ConfigDefinition> toRemove = new();
        // config.Keys lists bound entries, including any bound on this ConfigFile by means other
        // than Bind. Every one not in s_boundDefinitions is marked for removal.
        foreach (ConfigDefinition def in config.Keys)
        {
            if (!s_boundDefinitions.Contains(def))
            {
                toRemove.Add(def);
            }
        }

        // Orphans are values read from the file under definitions nothing bound, such as legacy
        // locations no setting claimed or a second legacy copy left behind. All of them are
        // marked.
        Dictionary<ConfigDefinition, string> orphans = OrphanedEntries(config);
        toRemove.AddRange(orphans.Keys);

        // Each definition is removed from both places. Where a collection does not hold it, the
        // removal simply does nothing.
        foreach (ConfigDefinition def in toRemove)
        {
            config.Remove(def);
            orphans.Remove(def);
        }

        // The file is rewritten and a log line written only when something was removed, so a file
        // with nothing stale is not saved by this method.
        if (toRemove.Count > 0)
        {
            config.Save();
            // The count is the number of definitions collected from entries and orphans together.
            VikingClimate.VikingClimatePlugin.Log.LogInfo($"[ModConfig] Cleaned {toRemove.Count} historical/orphaned config keys from configuration file.");
        }
    }

    /// <summary>
    /// Subscribes all twenty-one cold and heat stage modifier entries to one shared handler, so an
    /// edit to any of them at runtime calls ThermalStatusEffects.ReapplyConfigModifiers. Settings
    /// outside these two groups, such as the damage rates, are not hooked here.
    /// </summary>
    private static void HookStatusEffectConfigEvents()
    {
        // One delegate shared by every subscription keeps the reaction to a change in a single
        // place.
        System.Action onSettingChanged = () =>
        {
            // Every change triggers a full reapply. Which entry changed is not passed on.
            ThermalStatusEffects.ReapplyConfigModifiers();
        };

        // The sender and event arguments are discarded. A new cold stage setting must be added to
        // this list to be reapplied when it changes.
        ChillyStaminaRegenModifier.SettingChanged += (_, _) => onSettingChanged();
        ChillyDamageMultiplier.SettingChanged += (_, _) => onSettingChanged();
        BitterColdStaminaRegenModifier.SettingChanged += (_, _) => onSettingChanged();
        BitterColdDamageMultiplier.SettingChanged += (_, _) => onSettingChanged();
        NumbingFrostStaminaRegenModifier.SettingChanged += (_, _) => onSettingChanged();
        NumbingFrostDamageMultiplier.SettingChanged += (_, _) => onSettingChanged();
        NumbingFrostAttackSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        HypothermiaStaminaRegenModifier.SettingChanged += (_, _) => onSettingChanged();
        HypothermiaDamageMultiplier.SettingChanged += (_, _) => onSettingChanged();
        HypothermiaAttackSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        HypothermiaHealthRegenModifier.SettingChanged += (_, _) => onSettingChanged();
        HypothermiaEitrRegenModifier.SettingChanged += (_, _) => onSettingChanged();

        // These are the nine heat stage entries, hooked in the same way as the twelve cold ones
        // above.
        WarmSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        WarmAttackSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        HeatExhaustionSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        HeatExhaustionAttackSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        SevereHyperthermiaSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        SevereHyperthermiaAttackSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        CatastrophicScorchingSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        CatastrophicScorchingAttackSpeedMultiplier.SettingChanged += (_, _) => onSettingChanged();
        CatastrophicScorchingStaminaRegenModifier.SettingChanged += (_, _) => onSettingChanged();
    }
}
