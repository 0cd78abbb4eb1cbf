/*
 * Builds and registers eight thermal status effects through VikingLib's StatusEffectBuilder, four
 * cold tiers and four heat tiers, and keeps both their string IDs and the built effects in static
 * members. Init must run before the effect properties are read, and a repeat call does nothing.
 * Each effect's icon comes from ClimateAssetLoader when an icon with the given name loads;
 * otherwise a round icon is drawn in code from a tint colour.
 */
using VikingLib.StatusEffects;
using VikingLib.Stats;
using VikingClimate.UI;
using UnityEngine;

namespace VikingClimate.Features.Temperature
{
    /// <summary>
    /// Defines physiological thermal survival status effects (Chilly, Bitter Cold, Warm, Heat Exhaustion)
    /// and registers them with Valheim dynamically. Coexists without overlapping base game status names.
    /// </summary>
    public static class ThermalStatusEffects
    {
        /// <summary>
        /// These constants feed both the builders and AllThermalIds, so renaming one changes both
        /// in step.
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
        /// Assigned only in Init; before that they hold null despite the non-nullable type, because
        /// null! only suppresses the nullable check.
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
        /// All registered thermal effect IDs for synchronized management.
        /// </summary>
        public static readonly string[] AllThermalIds = new[]
        {
            ChillyId,
            BitterColdId,
            NumbingFrostId,
            HypothermiaId,
            WarmId,
            HeatExhaustionId,
            SevereHyperthermiaId,
            CatastrophicScorchingId
        };

        /// <summary>
        /// Lets Init build and register the effects at most once.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Cold tiers worsen in order: stamina regeneration gets increased-modifiers of -0.15,
        /// -0.30, -0.45 and -0.7, physical and elemental damage are multiplied by 0.9, 0.8, 0.65
        /// and 0.4, and the two harshest also multiply attack speed by 0.85 and 0.7. Heat tiers
        /// multiply walk, jog, run and attack speed by 0.95, 0.8, 0.65 and 0.5. Every effect uses
        /// duration 0 and a single stack.
        /// </summary>
        public static void Init()
        {
            if (_initialized) return;
            // Set before any builder runs, so a nested or repeated call returns at once instead of
            // registering duplicates.
            _initialized = true;

            // Subtle, slow stamina recoveries and weapon effectiveness modifications
            Chilly = StatusEffectBuilder.Create(ChillyId)
                .WithName("Chilly")
                .WithTooltip("Goosebumps and shivering chill. Stamina regeneration slightly reduced.")
                .WithIcon(ResolveIcon("se_chilly", new Color(0.6f, 0.85f, 1.0f), "C"))
                .WithDuration(0)
                .WithMaxStacks(1)
                .WithIncreasedModifier(CharacterStats.StaminaRegen, -0.15f, "Chilly")
                .WithMultiplierModifier(CharacterStats.DamagePhysical, 0.9f, "Chilly")
                .WithMultiplierModifier(CharacterStats.DamageElemental, 0.9f, "Chilly")
                .BuildAndRegister();

            // Intense shivering, reduced power and stamina regeneration
            BitterCold = StatusEffectBuilder.Create(BitterColdId)
                .WithName("Bitter Cold")
                .WithTooltip("Shivering intensely. Striking power and stamina recovery significantly hindered.")
                .WithIcon(ResolveIcon("se_bitter_cold", new Color(0.3f, 0.65f, 1.0f), "C+"))
                .WithDuration(0)
                .WithMaxStacks(1)
                .WithIncreasedModifier(CharacterStats.StaminaRegen, -0.30f, "Bitter Cold")
                .WithMultiplierModifier(CharacterStats.DamagePhysical, 0.8f, "Bitter Cold")
                .WithMultiplierModifier(CharacterStats.DamageElemental, 0.8f, "Bitter Cold")
                .BuildAndRegister();

            // Extreme cold, stiff joints, heavy penalties on attack damage, speed and stamina recover
            NumbingFrost = StatusEffectBuilder.Create(NumbingFrostId)
                .WithName("Numbing Frost")
                .WithTooltip("Extremities stiff and numb. Weapon strikes weakened and stamina regeneration severely penalized.")
                .WithIcon(ResolveIcon("se_numbing_frost", new Color(0.1f, 0.45f, 0.95f), "F"))
                .WithDuration(0)
                .WithMaxStacks(1)
                .WithIncreasedModifier(CharacterStats.StaminaRegen, -0.45f, "Numbing Frost")
                .WithMultiplierModifier(CharacterStats.DamagePhysical, 0.65f, "Numbing Frost")
                .WithMultiplierModifier(CharacterStats.DamageElemental, 0.65f, "Numbing Frost")
                .WithMultiplierModifier(CharacterStats.AttackSpeed, 0.85f, "Numbing Frost")
                .BuildAndRegister();

            // Severe incapacitating status (catastrophic survival failure state)
            Hypothermia = StatusEffectBuilder.Create(HypothermiaId)
                .WithName("Hypothermia")
                .WithTooltip("Catastrophic thermal collapse! Shivering uncontrollably and taking continuous frost damage. Seek fire immediately!")
                .WithIcon(ResolveIcon("se_hypothermia", new Color(0.05f, 0.25f, 0.8f), "!!"))
                .WithDuration(0)
                .WithMaxStacks(1)
                .WithIncreasedModifier(CharacterStats.StaminaRegen, -0.7f, "Hypothermia")
                .WithMultiplierModifier(CharacterStats.DamagePhysical, 0.4f, "Hypothermia")
                .WithMultiplierModifier(CharacterStats.DamageElemental, 0.4f, "Hypothermia")
                .WithMultiplierModifier(CharacterStats.AttackSpeed, 0.7f, "Hypothermia")
                .BuildAndRegister();

            // Mild warm sweat status (slight hindrance)
            Warm = StatusEffectBuilder.Create(WarmId)
                .WithName("Warm")
                .WithTooltip("Sweating in the heat. Movement and attack velocity slightly hindered.")
                .WithIcon(ResolveIcon("se_warm", new Color(1.0f, 0.85f, 0.3f), "W"))
                .WithDuration(0)
                .WithMaxStacks(1)
                .WithMultiplierModifier(CharacterStats.WalkSpeed, 0.95f, "Warm")
                .WithMultiplierModifier(CharacterStats.JogSpeed, 0.95f, "Warm")
                .WithMultiplierModifier(CharacterStats.RunSpeed, 0.95f, "Warm")
                .WithMultiplierModifier(CharacterStats.AttackSpeed, 0.95f, "Warm")
                .BuildAndRegister();

            // General physiological heat exhaustion
            HeatExhaustion = StatusEffectBuilder.Create(HeatExhaustionId)
                .WithName("Heat Exhaustion")
                .WithTooltip("Heavy limbs and intense sweating. Locomotion and attacks are sluggish.")
                .WithIcon(ResolveIcon("se_heat_exhaustion", new Color(1.0f, 0.6f, 0.1f), "H"))
                .WithDuration(0)
                .WithMaxStacks(1)
                .WithMultiplierModifier(CharacterStats.WalkSpeed, 0.8f, "Heat Exhaustion")
                .WithMultiplierModifier(CharacterStats.JogSpeed, 0.8f, "Heat Exhaustion")
                .WithMultiplierModifier(CharacterStats.RunSpeed, 0.8f, "Heat Exhaustion")
                .WithMultiplierModifier(CharacterStats.AttackSpeed, 0.8f, "Heat Exhaustion")
                .BuildAndRegister();

            // Severe incapacitating status (catastrophic heat failure state)
            SevereHyperthermia = StatusEffectBuilder.Create(SevereHyperthermiaId)
                .WithName("Severe Hyperthermia")
                .WithTooltip("Dizziness and sweltering exhaustion. Mobility and combat effectiveness heavily reduced.")
                .WithIcon(ResolveIcon("se_severe_hyperthermia", new Color(0.95f, 0.35f, 0.05f), "H+"))
                .WithDuration(0)
                .WithMaxStacks(1)
                .WithMultiplierModifier(CharacterStats.WalkSpeed, 0.65f, "Severe Hyperthermia")
                .WithMultiplierModifier(CharacterStats.JogSpeed, 0.65f, "Severe Hyperthermia")
                .WithMultiplierModifier(CharacterStats.RunSpeed, 0.65f, "Severe Hyperthermia")
                .WithMultiplierModifier(CharacterStats.AttackSpeed, 0.65f, "Severe Hyperthermia")
                .BuildAndRegister();

            // Catastrophic heat status
            CatastrophicScorching = StatusEffectBuilder.Create(CatastrophicScorchingId)
                .WithName("Catastrophic Scorching")
                .WithTooltip("Skin blistering in scorching inferno! Taking continuous burn damage. Flee the heat immediately!")
                .WithIcon(ResolveIcon("se_catastrophic_scorching", new Color(0.9f, 0.1f, 0.05f), "!!"))
                .WithDuration(0)
                .WithMaxStacks(1)
                .WithMultiplierModifier(CharacterStats.WalkSpeed, 0.5f, "Catastrophic Scorching")
                .WithMultiplierModifier(CharacterStats.JogSpeed, 0.5f, "Catastrophic Scorching")
                .WithMultiplierModifier(CharacterStats.RunSpeed, 0.5f, "Catastrophic Scorching")
                .WithMultiplierModifier(CharacterStats.AttackSpeed, 0.5f, "Catastrophic Scorching")
                .BuildAndRegister();

            // Logged only after all eight builders have returned.
            VikingClimatePlugin.Log.LogInfo("Thermal status effects successfully registered via VikingLib.");
        }

        /// <summary>
        /// Prefers the named asset icon; when none is found, the colour and label go to
        /// CreateThermalIcon instead.
        /// </summary>
        private static Sprite ResolveIcon(string iconName, Color fallbackColor, string fallbackLabel)
        {
            // A null result here is the only case that falls through to drawing an icon.
            Sprite? sprite = ClimateAssetLoader.GetIcon(iconName);
            if (sprite != null) return sprite;

            return CreateThermalIcon(fallbackColor, fallbackLabel);
        }

        /// <summary>
        /// Draws a 64 x 64 disc with a pale rim about 3 pixels wide, an interior shaded from
        /// baseColor at the centre toward 70% of it near the rim, and transparent corners. Each
        /// call allocates a new texture.
        /// </summary>
        private static Sprite CreateThermalIcon(Color baseColor, string label)
        {
            int size = 64;
            // ARGB32 without mipmaps.
            Texture2D texture = new Texture2D(size, size, TextureFormat.ARGB32, false);
            Color[] colors = new Color[size * size];

            float center = size / 2f;
            // Centre 32 and radius 30, which leaves a 2-pixel transparent margin at the edges.
            float radius = (size / 2f) - 2f;

            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    // x selects the row and y the column, matching the x * size + y index; the
                    // disc is symmetric, so swapping them would draw the same shape.
                    float dist = Vector2.Distance(new Vector2(y, x), new Vector2(center, center));
                    if (dist <= radius)
                    {
                        // The rim band lies 27 to 30 pixels from the centre and is blended 60%
                        // toward white.
                        if (dist >= radius - 3f)
                        {
                            colors[x * size + y] = Color.Lerp(baseColor, Color.white, 0.6f);
                        }
                        else
                        {
                            // t runs from 0 at the centre to just under 0.9 at the rim band.
                            // Multiplying a Color by 0.7 also scales alpha, so for an opaque
                            // baseColor the inner edge is about 1 - 0.3 * 0.9 = 0.73 opaque.
                            float t = dist / radius;
                            colors[x * size + y] = Color.Lerp(baseColor, baseColor * 0.7f, t);
                        }
                    }
                    else
                    {
                        // Outside the disc the pixel is fully transparent.
                        colors[x * size + y] = Color.clear;
                    }
                }
            }

            // SetPixels expects exactly size * size colours, and the two loops fill every entry.
            texture.SetPixels(colors);
            // Apply uploads the pixel changes to the GPU; SetPixels alone only changes the
            // CPU-side copy.
            texture.Apply();
            // Clamp keeps the bilinear filter from sampling the opposite edge at the border.
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            // Pivot at the centre and 100 pixels per world unit, covering the whole texture.
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
