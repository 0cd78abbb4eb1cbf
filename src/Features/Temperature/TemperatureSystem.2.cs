/*
 * Runs the local player's body-temperature model on every survival tick and prints its breakdown
 * in the stats glossary. Init hooks HandleSurvivalTick to SurvivalManager and
 * FormatGlossarySection to the glossary panel, so neither does anything until Init has run. Each
 * tick works out the feels-like ambient temperature and moves body warmth toward it. The speed
 * comes from config, wetness, wind, gear insulation and resting, and every intermediate is written
 * into the shared SurvivalState. The resulting warmth is then mapped to one thermal status-effect
 * tier, with periodic damage in the two extreme tiers. The glossary reads
 * SurvivalManager.CurrentState back, so it shows what the last tick wrote. The -12, 0, 8, 35, 45
 * and 55 degree thresholds are repeated in the tier, color, hex and descriptor methods and must be
 * changed together.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingLib.StatusEffects;
using VikingLib.UI;

namespace VikingClimate.Features.Temperature
{
    public static class TemperatureSystem
    {
        /// <summary>
        /// Subscribes both handlers and sets up the thermal status effects; each call adds another
        /// subscription.
        /// </summary>
        public static void Init()
        {
            SurvivalManager.OnSurvivalTick += HandleSurvivalTick;
            ThermalStatusEffects.Init();
            CharacterStatsGlossaryPanel.OnFormatCustomSections += FormatGlossarySection;
        }

        private static void HandleSurvivalTick(Player player, SurvivalState state, float dt)
        {
            // Ticks for other players, or with the mod disabled, leave the state untouched.
            if (!ModConfig.ModEnabled.Value || player == null || player != Player.m_localPlayer) return;

            // 1. Calculate comprehensive ambient feels-like temperature with breakdown
            float ambientTemp = AmbientTemperatureCalculator.Calculate(player, dt, out AmbientThermalBreakdown breakdown);
            state.AmbientTemperature = ambientTemp;
            state.Breakdown = breakdown;
            state.WindChill = breakdown.WindChillDelta;
            state.FireWarmth = breakdown.FireWarmthDelta;
            state.IsInShelter = breakdown.IsSheltered;
            // The 0.01 threshold keeps a negligible fire delta from marking the player as near a
            // fire.
            state.IsNearFire = breakdown.FireWarmthDelta > 0.01f;

            // If player is sleeping, body instantly aligns with ambient temperature
            if (player.IsSleeping())
            {
                state.AmbientTemperature = ambientTemp;
                state.BodyWarmth = ambientTemp;
                state.TemperatureVelocity = 0f;
                state.ConductionRate = 0f;
                state.IsResting = true;
                state.IsReverting = false;
                UpdateThermalStatusTier(player, ambientTemp, dt);
                return;
            }

            // 2. Check equipped gear constructive insulation and player Frost Mead buff
            float insulation = Features.Temperature.GearInsulationRegistry.CalculatePlayerInsulation(player, out bool hasFrostMead);
            state.InsulationRating = insulation;

            // 3. Mechanical Level 1 Conduction Rate modifiers
            float targetAmbient = state.AmbientTemperature;
            float bodyWarmth = state.BodyWarmth;

            // Wetness is detected by the hashed "Wet" status-effect name; a missing SEMan counts
            // as dry.
            bool isWet = player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode());
            bool isSwimming = player.IsSwimming();

            // The midpoint of the comfort range, e.g. 15 and 25 give 20; only used for the
            // in-range overshoot test below.
            float bodyCenterTarget = (ModConfig.ComfortMinTemp.Value + ModConfig.ComfortMaxTemp.Value) * 0.5f;
            float baseCoolingRate = ModConfig.BaseCoolingRate.Value;

            float wetMultiplier = 1.0f;
            // Swimming takes precedence over being wet, so the two multipliers never stack.
            if (isSwimming) wetMultiplier = ModConfig.SwimCoolingMultiplier.Value;
            else if (isWet) wetMultiplier = ModConfig.WetCoolingMultiplier.Value;

            float windMultiplier = 1.0f;
            // Wind only speeds transfer when the player is outside both shelter and subterranean
            // cover, e.g. wind intensity 0.5 gives 1.0 + 1.2 × 0.5 = 1.6.
            if (!state.IsInShelter && !state.Breakdown.IsSubterranean && EnvMan.instance != null)
            {
                // Exposure to wind (+120% rate at 100% wind intensity)
                float wind = EnvMan.instance.GetWindIntensity();
                windMultiplier = 1.0f + (1.2f * wind);
            }

            float insulationMultiplier = 1.0f;
            // Insulation only slows heat loss (ambient below body); warming toward a hotter
            // ambient is never slowed.
            if (targetAmbient < bodyWarmth)
            {
                float resistance = insulation;
                if (hasFrostMead) resistance = Mathf.Min(0.95f, resistance + 0.8f);
                // Frost Mead adds 0.8 resistance capped at 0.95, and the multiplier never drops
                // below 0.05. E.g. insulation 0.3 gives 0.7 without mead, and min(0.95, 1.1) =
                // 0.95 gives 0.05 with it.
                insulationMultiplier = Mathf.Max(0.05f, 1.0f - resistance);
            }

            // Resting / Campfire structure metabolic protection if the body has diverged from ambient.
            float gap = targetAmbient - bodyWarmth;

            // && binds tighter than ||, so this reads as (SEMan present and Resting active) or
            // sleeping.
            bool isResting = player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect("Resting".GetStableHashCode()) || player.IsSleeping();
            bool isMovingTowardComfort;
            if (bodyWarmth < ModConfig.ComfortMinTemp.Value)
            {
                // Cold side: Revert is valid ONLY when gap is warming (positive).
                isMovingTowardComfort = gap > 0.0f;
            }
            else if (bodyWarmth > ModConfig.ComfortMaxTemp.Value)
            {
                // Hot side: Revert is valid ONLY when gap is cooling (negative).
                isMovingTowardComfort = gap < 0.0f;
            }
            else
            {
                // Inside Green Zone (Safety Buffer): Moving towards Temperate AND no overshoot.
                isMovingTowardComfort = (targetAmbient >= ModConfig.ComfortMinTemp.Value && targetAmbient <= ModConfig.ComfortMaxTemp.Value) ||
                                        (Mathf.Abs((bodyWarmth + gap) - bodyCenterTarget) < Mathf.Abs(bodyWarmth - bodyCenterTarget));
            }
            // Resting only speeds things up while the body heads toward comfort; resting while
            // drifting away keeps the normal rate.
            bool isReverting = isResting && isMovingTowardComfort;

            // Apply tunable reversion speed multiplier
            float restingMultiplier = isReverting ? ModConfig.ReversionSpeedMultiplier.Value : 1.0f;

            // Calculate combined cooling/heating rate
            float conductionRate = Mathf.Clamp01(
                baseCoolingRate *
                wetMultiplier *
                windMultiplier *
                insulationMultiplier *
                restingMultiplier
            );

            float gapAbs = Mathf.Abs(gap);
            float velocity = 0f;

            // Mathematical deadzone to eliminate fractional oscillations near equilibrium target
            if (gapAbs < 0.05f)
            {
                bodyWarmth = targetAmbient;
                velocity = 0f;
            }
            else
            {
                float elasticity = ModConfig.ThermalGradientElasticity.Value;
                // An elasticity below 1 flattens large gaps and above 1 steepens them. E.g. gap 10
                // with elasticity 0.5 gives about 3.16, so velocity = rate × 3.16 in the gap's
                // direction; at exactly 1 the Pow call is skipped.
                float elasticGrad = Mathf.Approximately(elasticity, 1.0f) ? gapAbs : Mathf.Pow(gapAbs, elasticity);
                velocity = conductionRate * elasticGrad * Mathf.Sign(gap);

                float change = velocity * dt;
                // Clamping to the target means a long dt or high rate can reach ambient but never
                // pass it.
                if (gap > 0f)
                {
                    bodyWarmth = Mathf.Min(targetAmbient, bodyWarmth + change);
                }
                else
                {
                    bodyWarmth = Mathf.Max(targetAmbient, bodyWarmth + change);
                }
            }

            // These stored values are what FormatGlossarySection later prints, so each one shown
            // there must be written here.
            state.BodyWarmth = bodyWarmth;
            state.ConductionRate = conductionRate;
            state.TemperatureVelocity = velocity;
            state.IsResting = isResting;
            state.IsReverting = isReverting;
            state.WetMultiplier = wetMultiplier;
            state.WindMultiplier = windMultiplier;
            state.InsulationMultiplier = insulationMultiplier;
            state.HasFrostMead = hasFrostMead;

            // 4. Evaluate thermal tiers & manage dynamic thermal SE
            UpdateThermalStatusTier(player, bodyWarmth, dt);
        }

        /// <summary>
        /// Determines the appropriate permanent thermal status effect name based on body warmth threshold.
        /// </summary>
        public static string EvaluateThermalStatusTier(float warmth)
        {
            float comfortMin = ModConfig.ComfortMinTemp.Value;
            float comfortMax = ModConfig.ComfortMaxTemp.Value;

            if (warmth < comfortMin)
            {
                // Cold spectrum
                if (warmth < -12.0f) return "SE_Hypothermia";
                if (warmth < 0.0f) return "SE_NumbingFrost";
                if (warmth < 8.0f) return "SE_BitterCold";
                return "SE_Chilly";
            }
            else if (warmth > comfortMax)
            {
                // Heat spectrum
                if (warmth > 55.0f) return "SE_CatastrophicScorching";
                if (warmth > 45.0f) return "SE_SevereHyperthermia";
                if (warmth > 35.0f) return "SE_HeatExhaustion";
                return "SE_Warm";
            }

            return null; // Within comfortable range
        }

        /// <summary>
        /// Static state shared across ticks: the status-effect id this class last applied, and one
        /// damage timer used by both extreme tiers.
        /// </summary>
        private static string _currentActiveStatusId = null;
        private static float _damageTickTimer = 0f;
        private const float DamageTickInterval = 1f;

        /// <summary>
        /// Evaluates current body warmth and updates the single permanent dynamic thermal status effect.
        /// Handles 1 Hz custom survival damage for extreme tiers (Hypothermia and Catastrophic Scorching) with lethality threshold.
        /// </summary>
        private static void UpdateThermalStatusTier(Player player, float warmth, float dt)
        {
            string targetThermalSE = EvaluateThermalStatusTier(warmth);

            // Update damage timer for Hypothermia and Catastrophic Scorching
            if (targetThermalSE == "SE_Hypothermia")
            {
                // Damage only runs while health is above 1, and each hit asks for at most health
                // minus 1, so this hit alone never brings health below 1. E.g. rate 5 at health 3
                // requests 2, after which ticks stop.
                if (ModConfig.HypothermiaDamageRate.Value > 0f && player.GetHealth() > 1.0f)
                {
                    _damageTickTimer += dt;
                    // The timer resets to 0 rather than subtracting the interval, so leftover time
                    // is dropped. With 0.4-second ticks a hit lands every 1.2 seconds.
                    if (_damageTickTimer >= DamageTickInterval)
                    {
                        _damageTickTimer = 0f;
                        // Damage per hit equals the per-second rate times the 1-second interval,
                        // cut to what is left above 1 health; for example a rate of 2 deals 2 per
                        // hit at 10 health.
                        float damage = Mathf.Min(ModConfig.HypothermiaDamageRate.Value * DamageTickInterval, player.GetHealth() - 1.0f);
                        HitData hit = new HitData();
                        hit.m_damage.m_damage = damage;
                        hit.m_point = player.transform.position;
                        hit.m_dir = Vector3.down;
                        hit.m_hitType = HitData.HitType.PlayerHit;
                        player.ApplyDamage(hit, showDamageText: true, triggerEffects: false, HitData.DamageModifier.Normal);
                    }
                }
            }
            else if (targetThermalSE == "SE_CatastrophicScorching")
            {
                // The same rules as hypothermia, driven by the hyperthermia rate setting.
                if (ModConfig.HyperthermiaDamageRate.Value > 0f && player.GetHealth() > 1.0f)
                {
                    _damageTickTimer += dt;
                    if (_damageTickTimer >= DamageTickInterval)
                    {
                        _damageTickTimer = 0f;
                        float damage = Mathf.Min(ModConfig.HyperthermiaDamageRate.Value * DamageTickInterval, player.GetHealth() - 1.0f);
                        HitData hit = new HitData();
                        hit.m_damage.m_damage = damage;
                        hit.m_point = player.transform.position;
                        hit.m_dir = Vector3.down;
                        hit.m_hitType = HitData.HitType.PlayerHit;
                        player.ApplyDamage(hit, showDamageText: true, triggerEffects: false, HitData.DamageModifier.Normal);
                    }
                }
            }
            else
            {
                // Leaving the extreme tiers clears the timer, so re-entering waits a full interval
                // before the first hit.
                _damageTickTimer = 0f;
            }

            // Apply/Remove/Swap on tier transitions
            if (_currentActiveStatusId != targetThermalSE)
            {
                // Remove old status effect if it was active
                if (!string.IsNullOrEmpty(_currentActiveStatusId))
                {
                    VikingLib.StatusEffects.StatusEffectRegistry.Remove(player, _currentActiveStatusId);
                }

                // Apply new status effect if warmth breaches threshold
                if (!string.IsNullOrEmpty(targetThermalSE))
                {
                    VikingLib.StatusEffects.StatusEffectRegistry.Apply(player, targetThermalSE, 1, -1f);
                }

                // Null is recorded too, so returning to comfort clears the effect and a later tier
                // applies fresh.
                _currentActiveStatusId = targetThermalSE;
            }
        }

        /// <summary>
        /// Reads the state stored by the last tick rather than recomputing it, and prints only for
        /// the local player.
        /// </summary>
        private static void FormatGlossarySection(Player player, StringBuilder sb)
        {
            if (player == null || player != Player.m_localPlayer) return;

            SurvivalState state = SurvivalManager.CurrentState;
            AmbientThermalBreakdown b = state.Breakdown;

            // Header
            sb.AppendLine("<color=orange><b>[ SURVIVAL & ENVIRONMENT ]</b></color>");

            // 1. Body Warmth
            string warmthHex = GetTemperatureColorHex(state.BodyWarmth);
            string warmthDescriptor = GetWarmthConditionDescriptor(state.BodyWarmth);
            sb.AppendLine(string.Format("• <b>Body Warmth</b>: <color={0}>{1}</color> <i>({2})</i>", warmthHex, FormatTemp(state.BodyWarmth), warmthDescriptor));

            // 2. Transfer Rate
            float velocityPerMin = state.TemperatureVelocity * 60f;
            string rateHex;
            string rateDesc;
            // The 0.05 gap check matches the tick's deadzone, so a snapped body always reads as
            // stable.
            if (Mathf.Abs(velocityPerMin) < 0.05f || Mathf.Abs(state.AmbientTemperature - state.BodyWarmth) < 0.05f)
            {
                rateHex = "#81C784";
                rateDesc = "Stable at Target (0.0°C/min)";
            }
            else if (velocityPerMin > 0f)
            {
                rateHex = "#FFB74D";
                // Positive rates get an explicit "+"; negative ones already carry their own minus
                // sign.
                rateDesc = string.Format("Warming (+{0:F1}°C/min)", velocityPerMin);
            }
            else
            {
                rateHex = "#64B5F6";
                rateDesc = string.Format("Cooling ({0:F1}°C/min)", velocityPerMin);
            }
            sb.AppendLine(string.Format("• <b>Heat Transfer Rate</b>: <color={0}>{1}</color>", rateHex, rateDesc));

            // Sub-layer 1: Metabolic State
            string metabolicDesc;
            // Mirrors the tick's resting multiplier: the configured speed-up shows only while
            // reverting.
            if (state.IsResting)
            {
                if (state.IsReverting)
                {
                    float speedMult = ModConfig.ReversionSpeedMultiplier.Value;
                    metabolicDesc = string.Format("<color=#81C784>{0:F1}x (Resting - Fast Reversion)</color>", speedMult);
                }
                else
                {
                    metabolicDesc = "<color=#A0A0A0>1.0x (Resting - Diverging)</color>";
                }
            }
            else
            {
                metabolicDesc = "<color=#A0A0A0>1.0x (Active / In the Wild)</color>";
            }
            sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Metabolic State: {0}</color>", metabolicDesc));

            // Sub-layer 2: Moisture / Wetness
            string moistureDesc;
            // Swimming is read live from the player, while wetness relies on the stored
            // multiplier. A wet multiplier configured at or below 1.05 therefore shows as Dry.
            if (player.IsSwimming())
            {
                moistureDesc = string.Format("<color=#64B5F6>{0:F1}x (Submerged)</color>", state.WetMultiplier);
            }
            else if (state.WetMultiplier > 1.05f)
            {
                moistureDesc = string.Format("<color=#64B5F6>{0:F1}x (Wet)</color>", state.WetMultiplier);
            }
            else
            {
                moistureDesc = "<color=#A0A0A0>1.0x (Dry)</color>";
            }
            sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Moisture / Wetness: {0}</color>", moistureDesc));

            // Sub-layer 3: Wind Exposure
            string windDesc;
            // Checked in the same order as the tick's wind conditions, so covered players always
            // show 1.0x.
            if (b.IsSubterranean)
            {
                windDesc = "<color=#81C784>1.0x (Blocked by Subterranean Cover)</color>";
            }
            else if (state.IsInShelter)
            {
                windDesc = "<color=#81C784>1.0x (Blocked by Shelter)</color>";
            }
            else if (state.WindMultiplier > 1.05f)
            {
                windDesc = string.Format("<color=#FFB74D>{0:F1}x (Exposed, {1:F0} km/h wind)</color>", state.WindMultiplier, b.RawWindSpeedKmh);
            }
            else
            {
                windDesc = "<color=#A0A0A0>1.0x (Calm, Unshielded)</color>";
            }
            sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Wind Exposure: {0}</color>", windDesc));

            // Sub-layer 4: Gear Insulation
            string insulationDesc;
            // Uses the same condition as the tick, so insulation is reported only while losing
            // heat. E.g. multiplier 0.3 shows -70% rate.
            if (state.AmbientTemperature < state.BodyWarmth)
            {
                float percent = (1f - state.InsulationMultiplier) * 100f;
                if (percent > 0.5f)
                {
                    insulationDesc = string.Format("<color=#81C784>-{0:F0}% Rate ({1:F0}% Insulation)</color>", percent, state.InsulationRating * 100f);
                }
                else insulationDesc = "<color=#A0A0A0>1.0x (Unprotected)</color>";
            }
            else insulationDesc = "<color=#A0A0A0>1.0x (Heating Up, Cold Insulation Inactive)</color>";
            sb.AppendLine(string.Format("    <color=#A0A0A0>└─ Gear Insulation: {0}</color>", insulationDesc));

            // Sub-layer 5: Constructive Gear Insulation
            float insPercent = state.InsulationRating * 100f;
            // The percentage is gear rating only; the Frost Mead bonus appears as separate text
            // and replaces "(Unprotected)".
            string frostText = state.HasFrostMead ? " <color=#81D4FA>(+80% Frost Mead)</color>" : (insPercent > 0.5f ? "" : " <i>(Unprotected)</i>");
            sb.AppendLine(string.Format("• <b>Gear Cold Insulation</b>: <color=yellow>{0:F0}%</color>{1}", insPercent, frostText));

            // 4. Ambient Feels-Like
            string ambHex = GetTemperatureColorHex(state.AmbientTemperature);
            sb.AppendLine(string.Format("• <b>Ambient Feels-Like</b>: <color={0}>{1}</color>", ambHex, FormatTemp(state.AmbientTemperature)));

            // Child nodes: system factor contributions
            sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Biome Base ({0}): {1}</color>", b.BiomeName, FormatTemp(b.BiomeBaseTemp)));

            // Underground, time of day and weather are printed as fixed +0.0 instead of their
            // stored deltas.
            if (b.IsSubterranean)
            {
                sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Subterranean Ground Offset: {0}</color>", FormatTemp(b.SubterraneanOffset)));
                sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Surface Altitude (50% Dampened): {0}</color>", FormatTemp(b.AltitudeDelta)));
                sb.AppendLine("    <color=#A0A0A0>├─ Time of Day (Subterranean): +0.0°C</color>");
                sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Weather ({0}, Subterranean): +0.0°C</color>", b.WeatherName));
                // Season lines are hidden when the season name is "None" or "Default".
                if (b.SeasonName != "None" && b.SeasonName != "Default")
                {
                    sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Season ({0}, 50% Dampened): {1}</color>", b.SeasonName, FormatTemp(b.SeasonDelta)));
                }
            }
            else
            {
                sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Altitude: {0}</color>", FormatTemp(b.AltitudeDelta)));
                // Deltas above +0.5 are labelled Day, below -0.5 Night, and anything between
                // Twilight.
                string todName = b.TimeOfDayDelta > 0.5f ? "Day" : (b.TimeOfDayDelta < -0.5f ? "Night" : "Twilight");
                sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Time of Day ({0}): {1}</color>", todName, FormatTemp(b.TimeOfDayDelta)));
                sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Weather ({0}): {1}</color>", b.WeatherName, FormatTemp(b.WeatherDelta)));
                if (b.SeasonName != "None" && b.SeasonName != "Default")
                {
                    sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Season ({0}): {1}</color>", b.SeasonName, FormatTemp(b.SeasonDelta)));
                }
            }

            // Presence & Fire Warmth structural breakdown
            if (b.FireSources != null && b.FireSources.Count > 0)
            {
                // A single source shows only the text before its first ':'; several sources list
                // their full strings. The last one gets the closing branch.
                if (b.FireSources.Count == 1)
                {
                    string name = b.FireSources[0].Split(':')[0];
                    sb.AppendLine(string.Format("    <color=#A0A0A0>└─ Radiance & Fire: {0} ({1})</color>", FormatTemp(b.FireWarmthDelta), name));
                }
                else
                {
                    sb.AppendLine(string.Format("    <color=#A0A0A0>└─ Radiance & Fire: {0}</color>", FormatTemp(b.FireWarmthDelta)));
                    for (int i = 0; i < b.FireSources.Count; i++)
                    {
                        string prefix = (i == b.FireSources.Count - 1) ? "└─ " : "├─ ";
                        sb.AppendLine(string.Format("        <color=#80CBC4>{0}{1}</color>", prefix, b.FireSources[i]));
                    }
                }
            }
            else
            {
                sb.AppendLine("    <color=#A0A0A0>└─ Radiance & Fire: 0.0°C</color>");
            }

            if (ModConfig.EnableStructureComfort.Value)
            {
                // Counts as inside when not in an interior and either under shelter or inside a
                // compound per ThermalGraphManager.
                bool insideRealTime = player != null && !player.InInterior() && (player.InShelter() || ThermalGraphManager.IsInsideCompound(player));
                if (player != null && insideRealTime)
                {
                    DwellingComfortInfo dInfo = ThermalGraphManager.Instance.LastComfortInfo;
                    // Asks ThermalGraphManager to recalculate when there is no stored info or it
                    // lists no items.
                    if (dInfo == null || dInfo.ContributingItems.Count == 0)
                    {
                        ThermalGraphManager.Instance.CalculateDwellingComfort(player, true, player.transform.position);
                    }

                    if (dInfo != null && dInfo.InShelter)
                    {
                        int totalComfort = dInfo.TotalComfort;
                        sb.AppendLine(string.Format("• <b>Dwelling Comfort</b>: <color=yellow>Level {0}</color>", totalComfort));
                        float enclosurePercent = ThermalGraphManager.Instance.EnclosureRatio * 100f;
                        sb.AppendLine("    <color=#A0A0A0>├─ Base Comfort: +1</color>");
                        sb.AppendLine(string.Format("    <color=#A0A0A0>├─ Enclosed Shelter: +1 ({0:F0}% Enclosure)</color>", enclosurePercent));
                        var items = dInfo.ContributingItems;
                        for (int k = 0; k < items.Count; k++)
                        {
                            var item = items[k];
                            // The last item only closes the tree when no redundant-items line
                            // follows it.
                            string prefix = (k == items.Count - 1 && dInfo.RedundantCount == 0) ? "└─ " : "├─ ";
                            // Group labels are left off for empty or "None" groups.
                            string groupLabel = (!string.IsNullOrEmpty(item.group) && item.group != "None") ? $" (Group: {item.group})" : "";
                            sb.AppendLine(string.Format("    <color=#80CBC4>{0}{1}: +{2}{3}</color>", prefix, item.name, item.contribution, groupLabel));
                        }

                        if (dInfo.RedundantCount > 0)
                        {
                            sb.AppendLine(string.Format("    <color=#78909C>└─ <i>({0} redundant items omitted by group priority)</i></color>", dInfo.RedundantCount));
                        }
                    }
                    else
                    {
                        float enclosurePercent = ThermalGraphManager.Instance.EnclosureRatio * 100f;
                        // Falls back to level 2 when there is no info or its total is not
                        // positive.
                        int baseComfort = (dInfo != null && dInfo.TotalComfort > 0) ? dInfo.TotalComfort : 2;
                        sb.AppendLine(string.Format("• <b>Dwelling Comfort</b>: <color=#A0A0A0>Level {0} (Sheltered, {1:F0}% Enclosure, No Comfort Pieces)</color>", baseComfort, enclosurePercent));
                    }
                }
            }

            sb.AppendLine();
        }

        private static string FormatTemp(float val)
        {
            // Zero and positive values get an explicit "+", e.g. 0 gives "+0.0°C" and -3.5 gives
            // "-3.5°C".
            return val >= 0 ? $"+{val:F1}°C" : $"{val:F1}°C";
        }

        /// <summary>
        /// Uses the same bands and boundaries as EvaluateThermalStatusTier, so a color always
        /// matches the active tier.
        /// </summary>
        public static Color GetTemperatureColor(float warmth)
        {
            float comfMin = ModConfig.ComfortMinTemp.Value;
            float comfMax = ModConfig.ComfortMaxTemp.Value;

            if (warmth < comfMin)
            {
                if (warmth < -12.0f) return new Color(0.25f, 0.32f, 0.71f); // Indigo
                if (warmth < 0.0f) return new Color(0.26f, 0.65f, 0.96f); // Blue
                if (warmth < 8.0f) return new Color(0.30f, 0.82f, 0.88f); // Cyan
                return new Color(0.50f, 0.87f, 0.92f); // Lighter Cyan (Chilly)
            }
            else if (warmth > comfMax)
            {
                if (warmth > 55.0f) return new Color(0.94f, 0.33f, 0.31f); // Red
                if (warmth > 45.0f) return new Color(1.0f, 0.44f, 0.26f); // Deep Orange
                if (warmth > 35.0f) return new Color(1.0f, 0.65f, 0.15f); // Amber
                return new Color(1.0f, 0.93f, 0.35f); // Lighter Yellow (Warm)
            }

            return new Color(0.51f, 0.78f, 0.52f); // Green (Comfortable)
        }

        /// <summary>
        /// The hex twin of GetTemperatureColor for rich-text labels; each band must stay in step
        /// with the Color version.
        /// </summary>
        public static string GetTemperatureColorHex(float warmth)
        {
            float comfMin = ModConfig.ComfortMinTemp.Value;
            float comfMax = ModConfig.ComfortMaxTemp.Value;

            if (warmth < comfMin)
            {
                if (warmth < -12.0f) return "#3F51B5"; // Indigo
                if (warmth < 0.0f) return "#42A5F5"; // Blue
                if (warmth < 8.0f) return "#4DD0E1"; // Cyan
                return "#80DEEA"; // Lighter Cyan (Chilly)
            }
            else if (warmth > comfMax)
            {
                if (warmth > 55.0f) return "#EF5350"; // Red
                if (warmth > 45.0f) return "#FF7043"; // Deep Orange
                if (warmth > 35.0f) return "#FFA726"; // Amber
                return "#FFEE58"; // Lighter Yellow (Warm)
            }

            return "#81C784"; // Green (Comfortable)
        }

        /// <summary>
        /// Returns a plain English descriptor matching current body warmth level.
        /// </summary>
        private static string GetWarmthConditionDescriptor(float warmth)
        {
            float comfMin = ModConfig.ComfortMinTemp.Value;
            float comfMax = ModConfig.ComfortMaxTemp.Value;

            if (warmth < -12.0f) return "Catastrophic Hypothermia";
            if (warmth < 0.0f) return "Numbing Frost";
            if (warmth < 8.0f) return "Bitter Cold";
            if (warmth < comfMin) return "Chilly Discomfort";
            if (warmth <= comfMax) return "Comfort Equilibrium";
            if (warmth <= 35.0f) return "Warm";
            if (warmth <= 45.0f) return "Heat Exhaustion";
            if (warmth <= 55.0f) return "Severe Hyperthermia";
            return "Catastrophic Scorching";
        }
    }
}
