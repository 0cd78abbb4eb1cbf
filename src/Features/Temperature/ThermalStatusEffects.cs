/*
 * Builds and registers eight thermal status effects through VikingLib's status-effect builder,
 * four cold tiers and four heat tiers, then fills each one's stat-modifier blueprints from
 * ModConfig values. Init must run first: it sets the guard flag that ReapplyConfigModifiers
 * checks, and until then the effect properties are null. ReapplyConfigModifiers rewrites every
 * definition's blueprint list, then rebuilds the live modifiers of any matching effect already
 * active on the local player, so config changes apply without removing effects. Icons come from
 * the climate asset loader, with a generated circular sprite used when no asset is found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.StatusEffects;
using VikingLib.Stats;
using VikingClimate.Configuration;

namespace VikingClimate.Features.Temperature
{
    /// <summary>
    /// Status effect definitions and logic for thermal extremes.
    /// Built via VikingLib's StatusEffects API. Dynamically configured based on BepInEx definitions.
    /// </summary>
    public static class ThermalStatusEffects
    {
        /// <summary>
        /// These ids are passed to the builder at registration and are the names
        /// IsThermalStatusEffect matches against when recognising active effects.
        /// </summary>
        public const string ChillyId = "SE_Chilly";
        public const string BitterColdId = "SE_BitterCold";
        public const string NumbingFrostId = "SE_NumbingFrost";
        public const string HypothermiaId = "SE_Hypothermia";
        public const string WarmId = "SE_Warm";
        public const string HeatExhaustionId = "SE_HeatExhaustion";
        public const string SevereHyperthermiaId = "SE_SevereHyperthermia";
        public const string CatastrophicScorchingId = "SE_CatastrophicScorching";

        /// <summary>
        /// These stay null until Init assigns them, so reading any of them (for example
        /// Chilly.Definition) before Init throws a NullReferenceException.
        /// </summary>
        public static VikingStatusEffect Chilly { get; private set; } = null!;
        public static VikingStatusEffect BitterCold { get; private set; } = null!;
        public static VikingStatusEffect NumbingFrost { get; private set; } = null!;
        public static VikingStatusEffect Hypothermia { get; private set; } = null!;
        public static VikingStatusEffect Warm { get; private set; } = null!;
        public static VikingStatusEffect HeatExhaustion { get; private set; } = null!;
        public static VikingStatusEffect SevereHyperthermia { get; private set; } = null!;
        public static VikingStatusEffect CatastrophicScorching { get; private set; } = null!;

        /// <summary>
        /// Holds all eight ids, cold tiers first, then heat tiers. Only membership is used, so
        /// adding a new effect means adding its id here or it will not be refreshed on the player.
        /// </summary>
        public static readonly string[] AllThermalIds = new[]
        {
            ChillyId, BitterColdId, NumbingFrostId, HypothermiaId,
            WarmId, HeatExhaustionId, SevereHyperthermiaId, CatastrophicScorchingId
        };

        /// <summary>
        /// Gates both Init, so that only the first call registers the effects, and
        /// ReapplyConfigModifiers, which needs the properties assigned.
        /// </summary>
        private static bool _initialized;

        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;

            // Each effect is built with zero duration and max stacks. Its icon key, fallback tint
            // and fallback label go to ResolveIcon. The tints run from pale to deep blue across
            // the cold tiers and from yellow to red across the heat tiers.
            Chilly = StatusEffectBuilder.Create(ChillyId)
                .WithName("Chilly")
                .WithTooltip("Goosebumps and shivering chill. Stamina regeneration slightly reduced.")
                .WithIcon(ResolveIcon("se_chilly", new Color(0.6f, 0.85f, 1f), "C"))
                .WithDuration(0f)
                .WithMaxStacks()
                .BuildAndRegister();

            BitterCold = StatusEffectBuilder.Create(BitterColdId)
                .WithName("Bitter Cold")
                .WithTooltip("Shivering intensely. Striking power and stamina recovery significantly hindered.")
                .WithIcon(ResolveIcon("se_bitter_cold", new Color(0.3f, 0.65f, 1f), "C+"))
                .WithDuration(0f)
                .WithMaxStacks()
                .BuildAndRegister();

            NumbingFrost = StatusEffectBuilder.Create(NumbingFrostId)
                .WithName("Numbing Frost")
                .WithTooltip("Extremities stiff and numb. Weapon strikes weakened and stamina regeneration severely penalized.")
                .WithIcon(ResolveIcon("se_numbing_frost", new Color(0.1f, 0.45f, 0.95f), "F"))
                .WithDuration(0f)
                .WithMaxStacks()
                .BuildAndRegister();

            Hypothermia = StatusEffectBuilder.Create(HypothermiaId)
                .WithName("Hypothermia")
                .WithTooltip("Catastrophic thermal collapse! Shivering uncontrollably and taking continuous frost damage. Seek fire immediately!")
                .WithIcon(ResolveIcon("se_hypothermia", new Color(0.05f, 0.25f, 0.8f), "!!"))
                .WithDuration(0f)
                .WithMaxStacks()
                .BuildAndRegister();

            Warm = StatusEffectBuilder.Create(WarmId)
                .WithName("Warm")
                .WithTooltip("Sweating in the heat. Movement and attack velocity slightly hindered.")
                .WithIcon(ResolveIcon("se_warm", new Color(1f, 0.85f, 0.3f), "W"))
                .WithDuration(0f)
                .WithMaxStacks()
                .BuildAndRegister();

            HeatExhaustion = StatusEffectBuilder.Create(HeatExhaustionId)
                .WithName("Heat Exhaustion")
                .WithTooltip("Heavy limbs and intense sweating. Locomotion and attacks are sluggish.")
                .WithIcon(ResolveIcon("se_heat_exhaustion", new Color(1f, 0.6f, 0.1f), "H"))
                .WithDuration(0f)
                .WithMaxStacks()
                .BuildAndRegister();

            SevereHyperthermia = StatusEffectBuilder.Create(SevereHyperthermiaId)
                .WithName("Severe Hyperthermia")
                .WithTooltip("Dizziness and sweltering exhaustion. Mobility and combat effectiveness heavily reduced.")
                .WithIcon(ResolveIcon("se_severe_hyperthermia", new Color(0.95f, 0.35f, 0.05f), "H+"))
                .WithDuration(0f)
                .WithMaxStacks()
                .BuildAndRegister();

            CatastrophicScorching = StatusEffectBuilder.Create(CatastrophicScorchingId)
                .WithName("Catastrophic Scorching")
                .WithTooltip("Skin blistering in scorching inferno! Taking continuous burn damage. Flee the heat immediately!")
                .WithIcon(ResolveIcon("se_catastrophic_scorching", new Color(0.9f, 0.1f, 0.05f), "!!"))
                .WithDuration(0f)
                .WithMaxStacks()
                .BuildAndRegister();

            // This runs only after all eight properties are assigned, because
            // ReapplyConfigModifiers reads every one of them.
            ReapplyConfigModifiers();

            VikingClimatePlugin.Log.LogInfo("Thermal status effects successfully registered via VikingLib with dynamic configuration.");
        }

        /// <summary>
        /// Reapplies current BepInEx configuration values into each status effect's blueprint list.
        /// Safe to call after ModConfig Bind(), when a setting changes, or after a server config sync.
        /// </summary>
        public static void ReapplyConfigModifiers()
        {
            // Before Init the properties are still null, so a config-change callback that fires
            // early returns here instead of throwing.
            if (!_initialized) return;

            // 1. Chilly
            ConfigureDefinitionModifiers(
                Chilly.Definition,
                staminaRegen: ModConfig.ChillyStaminaRegenModifier.Value,
                damageMult: ModConfig.ChillyDamageMultiplier.Value,
                speedMult: 1.0f,
                attackSpeedMult: 1.0f,
                healthRegen: 0f,
                eitrRegen: 0f,
                heatStaminaRegen: 0f,
                label: "Chilly");

            // 2. Bitter Cold
            ConfigureDefinitionModifiers(
                BitterCold.Definition,
                staminaRegen: ModConfig.BitterColdStaminaRegenModifier.Value,
                damageMult: ModConfig.BitterColdDamageMultiplier.Value,
                speedMult: 1.0f,
                attackSpeedMult: 1.0f,
                healthRegen: 0f,
                eitrRegen: 0f,
                heatStaminaRegen: 0f,
                label: "Bitter Cold");

            // 3. Numbing Frost
            ConfigureDefinitionModifiers(
                NumbingFrost.Definition,
                staminaRegen: ModConfig.NumbingFrostStaminaRegenModifier.Value,
                damageMult: ModConfig.NumbingFrostDamageMultiplier.Value,
                speedMult: 1.0f,
                attackSpeedMult: ModConfig.NumbingFrostAttackSpeedMultiplier.Value,
                healthRegen: 0f,
                eitrRegen: 0f,
                heatStaminaRegen: 0f,
                label: "Numbing Frost");

            // 4. Hypothermia
            ConfigureDefinitionModifiers(
                Hypothermia.Definition,
                staminaRegen: ModConfig.HypothermiaStaminaRegenModifier.Value,
                damageMult: ModConfig.HypothermiaDamageMultiplier.Value,
                speedMult: 1.0f,
                attackSpeedMult: ModConfig.HypothermiaAttackSpeedMultiplier.Value,
                healthRegen: ModConfig.HypothermiaHealthRegenModifier.Value,
                eitrRegen: ModConfig.HypothermiaEitrRegenModifier.Value,
                heatStaminaRegen: 0f,
                label: "Hypothermia");

            // 5. Warm
            ConfigureDefinitionModifiers(
                Warm.Definition,
                staminaRegen: 0f,
                damageMult: 1.0f,
                speedMult: ModConfig.WarmSpeedMultiplier.Value,
                attackSpeedMult: ModConfig.WarmAttackSpeedMultiplier.Value,
                healthRegen: 0f,
                eitrRegen: 0f,
                heatStaminaRegen: 0f,
                label: "Warm");

            // 6. Heat Exhaustion
            ConfigureDefinitionModifiers(
                HeatExhaustion.Definition,
                staminaRegen: 0f,
                damageMult: 1.0f,
                speedMult: ModConfig.HeatExhaustionSpeedMultiplier.Value,
                attackSpeedMult: ModConfig.HeatExhaustionAttackSpeedMultiplier.Value,
                healthRegen: 0f,
                eitrRegen: 0f,
                heatStaminaRegen: 0f,
                label: "Heat Exhaustion");

            // 7. Severe Hyperthermia
            ConfigureDefinitionModifiers(
                SevereHyperthermia.Definition,
                staminaRegen: 0f,
                damageMult: 1.0f,
                speedMult: ModConfig.SevereHyperthermiaSpeedMultiplier.Value,
                attackSpeedMult: ModConfig.SevereHyperthermiaAttackSpeedMultiplier.Value,
                healthRegen: 0f,
                eitrRegen: 0f,
                heatStaminaRegen: 0f,
                label: "Severe Hyperthermia");

            // 8. Catastrophic Scorching
            ConfigureDefinitionModifiers(
                CatastrophicScorching.Definition,
                staminaRegen: 0f,
                damageMult: 1.0f,
                speedMult: ModConfig.CatastrophicScorchingSpeedMultiplier.Value,
                attackSpeedMult: ModConfig.CatastrophicScorchingAttackSpeedMultiplier.Value,
                healthRegen: 0f,
                eitrRegen: 0f,
                heatStaminaRegen: ModConfig.CatastrophicScorchingStaminaRegenModifier.Value,
                label: "Catastrophic Scorching");

            // Replace active instances on local player if present
            if (Player.m_localPlayer != null)
            {
                // Only the local player's active effects are refreshed here; the new blueprints
                // reach other effect instances only through whatever later reads
                // Definition.Modifiers.
                var seman = Player.m_localPlayer.GetSEMan();
                if (seman != null)
                {
                    var effects = seman.GetStatusEffects();
                    for (int i = 0; i < effects.Count; i++)
                    {
                        // Only VikingStatusEffect instances carry a Definition, so the pattern
                        // match skips every other status effect on the player.
                        if (effects[i] is VikingStatusEffect ve && ve.Definition != null)
                        {
                            // Check if this is one of our own status effects
                            if (IsThermalStatusEffect(ve.Definition.Name))
                            {
                                // Rebuilds concrete modifiers from the blueprints just configured.
                                // Blueprints without a StatType are dropped, a missing Source
                                // falls back to the effect's Unity object name, and owner is set
                                // to the effect so the replace call below can find them.
                                var newMods = new List<StatModifier>();
                                foreach (var bp in ve.Definition.Modifiers)
                                {
                                    if (bp.StatType.HasValue)
                                    {
                                        newMods.Add(new StatModifier(
                                            bp.StatType.Value,
                                            bp.Tier,
                                            bp.ValuePerStack,
                                            bp.Source ?? ve.name,
                                            bp.Condition,
                                            owner: ve
                                        ));
                                    }
                                }
                                // Swaps only the modifiers owned by this effect instance, so
                                // values from the old config are replaced in place while the
                                // effect itself stays active.
                                CharacterStatManager.ReplaceModifiersByOwner(Player.m_localPlayer, ve, newMods);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the definition's blueprints and adds only those that differ from neutral by more
        /// than 0.0001. Example: damageMult 0.9, speedMult 1.0 and staminaRegen -0.2 give two
        /// damage multipliers of 0.9 and one additive stamina blueprint of -0.2, with no speed
        /// entries.
        /// </summary>
        private static void ConfigureDefinitionModifiers(
            VikingStatusEffectDefinition def,
            float staminaRegen,
            float damageMult,
            float speedMult,
            float attackSpeedMult,
            float healthRegen,
            float eitrRegen,
            float heatStaminaRegen,
            string label)
        {
            def.Modifiers.Clear();

            // Both stamina inputs share one additive blueprint. For example, -0.3 and 0.1 give a
            // single -0.2; if they cancel to zero, no stamina blueprint is added at all.
            float totalStamina = staminaRegen + heatStaminaRegen;
            if (Mathf.Abs(totalStamina) > 0.0001f)
            {
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.StaminaRegen.Type,
                    ModifierTier.Additive,
                    totalStamina,
                    label));
            }

            // One damage multiplier is applied to both physical and elemental damage, so the two
            // always scale together.
            if (Mathf.Abs(damageMult - 1.0f) > 0.0001f)
            {
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.DamagePhysical.Type,
                    ModifierTier.Multiplier,
                    damageMult,
                    label));
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.DamageElemental.Type,
                    ModifierTier.Multiplier,
                    damageMult,
                    label));
            }

            // One speed multiplier is applied to walk, jog and run speed alike.
            if (Mathf.Abs(speedMult - 1.0f) > 0.0001f)
            {
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.WalkSpeed.Type,
                    ModifierTier.Multiplier,
                    speedMult,
                    label));
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.JogSpeed.Type,
                    ModifierTier.Multiplier,
                    speedMult,
                    label));
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.RunSpeed.Type,
                    ModifierTier.Multiplier,
                    speedMult,
                    label));
            }

            if (Mathf.Abs(attackSpeedMult - 1.0f) > 0.0001f)
            {
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.AttackSpeed.Type,
                    ModifierTier.Multiplier,
                    attackSpeedMult,
                    label));
            }

            // Health and eitr regen are additive, like stamina, so zero is their neutral value
            // rather than 1.0.
            if (Mathf.Abs(healthRegen) > 0.0001f)
            {
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.HealthRegen.Type,
                    ModifierTier.Additive,
                    healthRegen,
                    label));
            }

            if (Mathf.Abs(eitrRegen) > 0.0001f)
            {
                def.Modifiers.Add(new StatModifierBlueprint(
                    CharacterStats.EitrRegen.Type,
                    ModifierTier.Additive,
                    eitrRegen,
                    label));
            }
        }

        /// <summary>
        /// Null or empty names return false. Otherwise this does a linear, case-insensitive ordinal
        /// scan of the eight ids.
        /// </summary>
        public static bool IsThermalStatusEffect(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < AllThermalIds.Length; i++)
            {
                if (string.Equals(AllThermalIds[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A sprite from the asset loader takes precedence; a generated icon is built only when the
        /// loader returns null.
        /// </summary>
        private static Sprite ResolveIcon(string iconName, Color fallbackColor, string fallbackLabel)
        {
            var icon = UI.ClimateAssetLoader.GetIcon(iconName);
            if (icon != null) return icon;
            return CreateThermalIcon(fallbackColor, fallbackLabel);
        }

        /// <summary>
        /// Draws a 64x64 RGBA texture without mipmaps, showing a filled disc with a lighter rim on
        /// a transparent background.
        /// </summary>
        private static Sprite CreateThermalIcon(Color baseColor, string label)
        {
            int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color[size * size];

            float center = size / 2f;
            // With size 64, center is 32 and radius is 30. Pixels between distance 27 and 30 form
            // the rim, and pixels beyond 30 stay transparent.
            float radius = size / 2f - 2f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    if (dist <= radius)
                    {
                        // For example, pixel (32, 5) lies 27 from the center, so it gets the rim
                        // colour, which is the base tint blended 60% toward white.
                        if (dist >= radius - 3f)
                        {
                            // Outline border
                            pixels[y * size + x] = Color.Lerp(baseColor, Color.white, 0.6f);
                        }
                        else
                        {
                            // Fill with gradient
                            float t = dist / radius;
                            // Color times a float scales alpha too, so the fill fades from the
                            // full base colour at the center toward 70% of every channel, alpha
                            // included, near the rim.
                            pixels[y * size + x] = Color.Lerp(baseColor, baseColor * 0.7f, t);
                        }
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }

            // SetPixels only fills the CPU-side copy; Apply must follow to upload it before the
            // sprite can show it.
            tex.SetPixels(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
