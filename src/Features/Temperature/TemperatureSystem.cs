/*
 * Runs the player's body-temperature model on each survival tick once Init has subscribed it. For
 * the local player only, it gets a feels-like ambient temperature and its breakdown. It then moves
 * BodyWarmth toward that target at a rate built from base cooling, wetness, wind, cold-only
 * insulation and a resting reversion boost. It maps the result to a status tier. Two static fields
 * are shared by the tick, the death reset and the respawn reset: the tier currently applied and a
 * damage timer. These let the code swap status effects only when the tier changes, and deal
 * periodic damage in the two extreme tiers. The glossary formatter reads
 * SurvivalManager.CurrentState, which the tick fills, to print a breakdown of every factor.
 */
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingLib.StatusEffects;

namespace VikingClimate.Features.Temperature
{
    public static class TemperatureSystem
    {
        /// <summary>
        /// Id of the tier effect last applied, or null when none is. Comparing it with the newly
        /// evaluated tier keeps effects from being removed and reapplied on every tick.
        /// </summary>
        private static string _currentActiveStatusId = null;
        /// <summary>
        /// Accumulates dt only while a damaging tier is active and damage is allowed. It returns to
        /// 0 after each tick, so any time past the interval is dropped.
        /// </summary>
        private static float _damageTickTimer = 0f;
        private const float DamageTickInterval = 1.0f;

        /// <summary>
        /// Wires the tick handler and the glossary formatter to their events and initializes the
        /// thermal status effects. Nothing in this class runs until this is called.
        /// </summary>
        public static void Init()
        {
            SurvivalManager.OnSurvivalTick += HandleSurvivalTick;
            ThermalStatusEffects.Init();
            VikingLib.UI.CharacterStatsGlossaryPanel.OnFormatCustomSections += FormatGlossarySection;
        }

        private static void HandleSurvivalTick(Player player, SurvivalState state, float dt)
        {
            // States of other players are never touched here; only Player.m_localPlayer is
            // simulated.
            if (!ModConfig.ModEnabled.Value || player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // 1. Calculate ambient temperature
            float ambient = AmbientTemperatureCalculator.Calculate(player, dt, out AmbientThermalBreakdown breakdown);
            // The breakdown is copied into the state so the glossary can show its parts; a fire
            // counts as near only when it adds more than 0.01.
            state.AmbientTemperature = ambient;
            state.Breakdown = breakdown;
            state.WindChill = breakdown.WindChillDelta;
            state.FireWarmth = breakdown.FireWarmthDelta;
            state.IsInShelter = breakdown.IsSheltered;
            state.IsNearFire = breakdown.FireWarmthDelta > 0.01f;

            // 2. Sleeping Nullification & Instant Wake-Up Comfort Equalization
            if (player.IsSleeping())
            {
                // While asleep, the body jumps straight to ambient with no conduction. The tier is
                // still evaluated on ambient, so sleeping somewhere below -12 keeps Hypothermia
                // and its damage ticks. The early return leaves the insulation and multiplier
                // fields with their previous values.
                state.BodyWarmth = ambient;
                state.TemperatureVelocity = 0f;
                state.ConductionRate = 0f;
                state.IsResting = true;
                state.IsReverting = false;
                UpdateThermalStatusTier(player, ambient, dt);
                return;
            }

            // 3. Insulation & Frost Mead Insulation
            float insulation = GearInsulationRegistry.CalculatePlayerInsulation(player, out bool hasFrostMead);
            state.InsulationRating = insulation;

            // The body always heads toward the feels-like ambient, not toward the comfort range.
            float targetTemp = state.AmbientTemperature; // Feels-Like Temp
            float currentBody = state.BodyWarmth;

            // Wetness is detected only by the status effect whose stable hash matches "Wet".
            bool isWet = player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect("Wet".GetStableHashCode());
            bool isSwimming = player.IsSwimming();

            float neutralMin = ModConfig.ComfortMinTemp.Value;
            float neutralMax = ModConfig.ComfortMaxTemp.Value;
            float neutralMid = (neutralMin + neutralMax) * 0.5f;

            float baseRate = ModConfig.BaseCoolingRate.Value;
            float wetMult = 1.0f;
            // Swimming takes precedence over being wet, so the two multipliers never stack.
            if (isSwimming) wetMult = ModConfig.SwimCoolingMultiplier.Value;
            else if (isWet) wetMult = ModConfig.WetCoolingMultiplier.Value;

            float windMult = 1.0f;
            // Wind counts only when the player is neither sheltered nor underground. For example,
            // an intensity of 0.5 gives 1.0 + 0.5 × 1.2 = 1.6.
            if (!state.IsInShelter && !state.Breakdown.IsSubterranean && EnvMan.instance != null)
            {
                float wind = EnvMan.instance.GetWindIntensity(); // 0.0 to 1.0
                windMult = 1.0f + (wind * 1.2f); // 1.0 (calm) to 2.2 (windswept)
            }

            // Insulation ONLY protects against cold. When exposed to heat, gear offers zero heat insulation (conducts heat freely).
            float insulationMult = 1.0f;
            // Insulation slows only cooling. For example, insulation 0.3 gives a multiplier of
            // 0.7. With Frost Mead, 0.3 + 0.8 = 1.1 is capped at 0.95, giving 0.05. The 0.05 floor
            // keeps cooling from ever stopping.
            if (targetTemp < currentBody)
            {
                float totalIns = insulation;
                if (hasFrostMead)
                {
                    totalIns = Mathf.Min(0.95f, totalIns + 0.80f); // major 80% boost under Frost Mead + clamp to prevent zero cooling rate
                }
                insulationMult = Mathf.Max(0.05f, 1.0f - totalIns);
            }

            float delta = targetTemp - currentBody;

            // DETECT HEALING/RECOVERY MODE (cured/resting state or sleeping)
            bool isResting = (player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect("Resting".GetStableHashCode())) || player.IsSleeping();
            bool isMovingTowardsNeutral;

            // Decides whether the target moves the body toward comfort; only then does resting
            // speed it up.
            if (currentBody < neutralMin)
            {
                // Below comfortable limit (cold): heating pulls from cold to warm (positive delta)
                isMovingTowardsNeutral = (delta > 0f);
            }
            else if (currentBody > neutralMax)
            {
                // Above comfortable limit (hot): cooling pulls from hot to cold (negative delta)
                isMovingTowardsNeutral = (delta < 0f);
            }
            else
            {
                // Within comfortable limit (equilibrium state): resting promotes recovery and pulls towards center target.
                // Exposed out in the wild retains standard symmetrical conduction.
                isMovingTowardsNeutral = ((targetTemp >= neutralMin && targetTemp <= neutralMax) || (Mathf.Abs(currentBody + delta - neutralMid) < Mathf.Abs(currentBody - neutralMid)));
            }

            // The reversion multiplier applies only when the player is resting and the body is
            // heading toward comfort. Resting while drifting away from comfort keeps 1.0.
            bool isReverting = isResting && isMovingTowardsNeutral;
            float revertSpeedMult = isReverting ? ModConfig.ReversionSpeedMultiplier.Value : 1.0f;

            // The product is clamped to 0–1. For example, base 0.01 × wet 2 × wind 1.6 ×
            // insulation 0.7 = 0.0224.
            float conductionRate = Mathf.Clamp01(baseRate * wetMult * windMult * insulationMult * revertSpeedMult);

            float absDelta = Mathf.Abs(delta);
            float tempVelocity = 0f;

            // Differences under 0.05 snap to the target, so the body never creeps toward ambient
            // forever.
            if (absDelta < 0.05f)
            {
                currentBody = targetTemp;
                tempVelocity = 0f;
            }
            else
            {
                // Exponent on |delta|: 1.0 = linear (Newton), below 1 flattens, above 1 steepens
                float elasticity = ModConfig.ThermalGradientElasticity.Value;

                // Non-linear velocity curve: amplitude = rate * (|delta|^elasticity) * sign(delta)
                float effectiveStep = Mathf.Approximately(elasticity, 1.0f) ? absDelta : Mathf.Pow(absDelta, elasticity);
                tempVelocity = conductionRate * effectiveStep * Mathf.Sign(delta);

                // The Min/Max clamps stop a large step from overshooting the target. For example,
                // with body 10, target 20, rate 0.02 and elasticity 1, the velocity is 0.2. With
                // dt 0.5 the body reaches 10.1, but a rate large enough to pass 20 stops at 20.
                float step = tempVelocity * dt;
                if (delta > 0f)
                {
                    currentBody = Mathf.Min(targetTemp, currentBody + step);
                }
                else
                {
                    currentBody = Mathf.Max(targetTemp, currentBody + step);
                }
            }

            // These fields are written for the glossary panel and for later ticks, since
            // BodyWarmth is the next tick's starting point.
            state.BodyWarmth = currentBody;
            state.ConductionRate = conductionRate;
            state.TemperatureVelocity = tempVelocity;
            state.IsResting = isResting;
            state.IsReverting = isReverting;
            state.WetMultiplier = wetMult;
            state.WindMultiplier = windMult;
            state.InsulationMultiplier = insulationMult;
            state.HasFrostMead = hasFrostMead;

            // 4. Update progressive status tier and damage ticks
            UpdateThermalStatusTier(player, currentBody, dt);
        }

        /// <summary>
        /// Returns the tier id for a warmth value, or null inside the comfort range. The inner
        /// thresholds are fixed; only the range edges come from config. For example, with
        /// ComfortMin set to 5, warmth 6 is neutral and warmth 4 jumps straight to Bitter Cold,
        /// skipping Chilly.
        /// </summary>
        public static string EvaluateThermalStatusTier(float warmth)
        {
            float comfortMin = ModConfig.ComfortMinTemp.Value;
            float comfortMax = ModConfig.ComfortMaxTemp.Value;

            // Cold Progression: Chilly (< 18), Bitter Cold (< 8), Numbing Frost (< 0), Hypothermia (< -12)
            if (warmth < comfortMin)
            {
                if (warmth < -12.0f) return ThermalStatusEffects.HypothermiaId;
                if (warmth < 0.0f) return ThermalStatusEffects.NumbingFrostId;
                if (warmth < 8.0f) return ThermalStatusEffects.BitterColdId;
                return ThermalStatusEffects.ChillyId; // Between 8 and comfortMin (can be 18 or custom min)
            }

            // Heat Progression: Warm (> 26), Heat Exhaustion (> 35), Severe Hyperthermia (> 45), Catastrophic Scorching (> 55)
            if (warmth > comfortMax)
            {
                if (warmth > 55.0f) return ThermalStatusEffects.CatastrophicScorchingId;
                if (warmth > 45.0f) return ThermalStatusEffects.SevereHyperthermiaId;
                if (warmth > 35.0f) return ThermalStatusEffects.HeatExhaustionId;
                return ThermalStatusEffects.WarmId; // Between comfortMax and 35 (can be 26 or custom max)
            }

            // Neutral range
            return null;
        }

        /// <summary>
        /// Evaluates the tier, deals damage in the two extreme tiers, and swaps the status effect
        /// when the tier has changed.
        /// </summary>
        private static void UpdateThermalStatusTier(Player player, float warmth, float dt)
        {
            string newTier = EvaluateThermalStatusTier(warmth);

            // Damage ticks for Hypothermia and Catastrophic Scorching status effects
            if (newTier == ThermalStatusEffects.HypothermiaId)
            {
                // No damage tick starts once health is 1 or below, or while the configured rate is
                // 0, and a tick takes health down to 1 at most.
                if (ModConfig.HypothermiaDamageRate.Value > 0f && player.GetHealth() > 1f)
                {
                    // While health is 1 or below, the timer is neither advanced nor reset, so it
                    // keeps its value.
                    _damageTickTimer += dt;
                    if (_damageTickTimer >= DamageTickInterval)
                    {
                        _damageTickTimer = 0f;
                        // Damage is capped so health stops at 1. For example, rate 2 at health 10
                        // deals 2, and at health 1.5 deals 0.5.
                        float damageVal = Mathf.Min(ModConfig.HypothermiaDamageRate.Value * DamageTickInterval, player.GetHealth() - 1f);
                        HitData hit = new HitData();
                        hit.m_damage.m_damage = damageVal;
                        hit.m_point = player.transform.position;
                        hit.m_dir = Vector3.down;
                        hit.m_hitType = HitData.HitType.PlayerHit;
                        // The hit points straight down at the player's own position with effects
                        // off, so it acts as plain ambient damage.
                        player.ApplyDamage(hit, showDamageText: true, triggerEffects: false, HitData.DamageModifier.Normal);
                    }
                }
            }
            else if (newTier == ThermalStatusEffects.CatastrophicScorchingId)
            {
                if (ModConfig.HyperthermiaDamageRate.Value > 0f && player.GetHealth() > 1f)
                {
                    _damageTickTimer += dt;
                    if (_damageTickTimer >= DamageTickInterval)
                    {
                        _damageTickTimer = 0f;
                        // Same cap as the cold branch: the configured rate per one-second
                        // interval, but never below 1 health.
                        float damageVal = Mathf.Min(ModConfig.HyperthermiaDamageRate.Value * DamageTickInterval, player.GetHealth() - 1f);
                        HitData hit = new HitData();
                        hit.m_damage.m_damage = damageVal;
                        hit.m_point = player.transform.position;
                        hit.m_dir = Vector3.down;
                        hit.m_hitType = HitData.HitType.PlayerHit;
                        player.ApplyDamage(hit, showDamageText: true, triggerEffects: false, HitData.DamageModifier.Normal);
                    }
                }
            }
            else
            {
                // Leaving both damaging tiers clears the timer, so re-entering one waits a full
                // interval before the first hit.
                _damageTickTimer = 0f;
            }

            // Update status effects using the VikingLib.StatusEffectRegistry wrapper
            if (_currentActiveStatusId != newTier)
            {
                // The old tier's effect is removed before the new one is applied, so at most one
                // thermal tier effect is held at a time.
                if (!string.IsNullOrEmpty(_currentActiveStatusId))
                {
                    StatusEffectRegistry.Remove(player, _currentActiveStatusId);
                }

                if (!string.IsNullOrEmpty(newTier))
                {
                    StatusEffectRegistry.Apply(player, newTier, 1, -1.0f);
                }
                // Stored even when null, so returning to comfort clears the record and a later
                // tier is applied fresh.
                _currentActiveStatusId = newTier;
            }
        }

        /// <summary>
        /// Removes the active thermal status effect tier (called on player death).
        /// </summary>
        public static void ResetStatusOnDeath(Player player)
        {
            // Clearing the stored id makes the next tick's tier differ from null, so it is applied
            // again even if it matches the tier held before death.
            _damageTickTimer = 0f;
            if (!string.IsNullOrEmpty(_currentActiveStatusId))
            {
                StatusEffectRegistry.Remove(player, _currentActiveStatusId);
                _currentActiveStatusId = null;
            }
        }

        /// <summary>
        /// Restores the player's thermal status and body warmth to a safe comfort default (called on respawn).
        /// </summary>
        public static void OnPlayerRespawnReset(Player player, float targetWarmth)
        {
            // Status removal runs first so no tier effect survives into the respawned state.
            ResetStatusOnDeath(player);
            
            SurvivalState state = SurvivalManager.CurrentState;
            state.BodyWarmth = targetWarmth;
            // Ambient is also set so the panel shows no gap before the next tick recalculates it.
            state.AmbientTemperature = targetWarmth;
            state.SaveToPlayer(player);
            
            VikingClimatePlugin.Log.LogInfo($"[TemperatureSystem] Reset player '{player.GetPlayerName()}' temperature to {targetWarmth:F1}°C upon respawn.");
        }

        private static void FormatGlossarySection(Player player, System.Text.StringBuilder sb)
        {
            // Only the local player's section is written, matching the only player the tick
            // simulates.
            if (player == null || player != Player.m_localPlayer) return;

            SurvivalState state = SurvivalManager.CurrentState;
            AmbientThermalBreakdown breakdown = state.Breakdown;

            sb.AppendLine("<color=orange><b>[ SURVIVAL & ENVIRONMENT ]</b></color>");
            
            // Body Warmth
            string warmColor = GetTemperatureColorHex(state.BodyWarmth);
            string warmStr = GetWarmthConditionDescriptor(state.BodyWarmth);
            sb.AppendLine($"• <b>Body Warmth</b>: <color={warmColor}>{FormatTemp(state.BodyWarmth)}</color> <i>({warmStr})</i>");

            // Heat Transfer Rate (Temperature Velocity)
            float velocityPerMin = state.TemperatureVelocity * 60.0f;
            string velocityStr;
            string velocityColor;
            // Near-zero velocity or a near-zero gap to ambient both read as stable, which also
            // covers the 0.05 snap.
            if (Mathf.Abs(velocityPerMin) < 0.05f || Mathf.Abs(state.AmbientTemperature - state.BodyWarmth) < 0.05f)
            {
                velocityColor = "#81C784"; // Green
                velocityStr = "Stable at Target (0.0°C/min)";
            }
            else if (velocityPerMin > 0f)
            {
                velocityColor = "#FFB74D"; // Orange
                velocityStr = $"Warming (+{velocityPerMin:F1}°C/min)";
            }
            else
            {
                velocityColor = "#64B5F6"; // Blue
                velocityStr = $"Cooling ({velocityPerMin:F1}°C/min)";
            }
            sb.AppendLine($"• <b>Heat Transfer Rate</b>: <color={velocityColor}>{velocityStr}</color>");

            // Metabolic State
            string metabolicState;
            if (state.IsResting)
            {
                metabolicState = state.IsReverting
                    ? $"<color=#81C784>{ModConfig.ReversionSpeedMultiplier.Value:F1}x (Resting - Fast Reversion)</color>"
                    : $"<color=#A0A0A0>1.0x (Resting - Diverging)</color>";
            }
            else
            {
                metabolicState = "<color=#A0A0A0>1.0x (Active / In the Wild)</color>";
            }
            sb.AppendLine("    <color=#A0A0A0>├─ Metabolic State: " + metabolicState + "</color>");

            // Moisture / Wetness Multiplier
            string wetMultStr;
            if (player.IsSwimming())
            {
                wetMultStr = $"<color=#64B5F6>{state.WetMultiplier:F1}x (Submerged)</color>";
            }
            else if (state.WetMultiplier > 1.05f)
            {
                wetMultStr = $"<color=#64B5F6>{state.WetMultiplier:F1}x (Wet)</color>";
            }
            else
            {
                wetMultStr = "<color=#A0A0A0>1.0x (Dry)</color>";
            }
            sb.AppendLine("    <color=#A0A0A0>├─ Moisture / Wetness: " + wetMultStr + "</color>");

            // Wind Exposure
            string windStr;
            // The checks follow the tick's wind rule: underground or sheltered means a multiplier
            // of 1.0.
            if (breakdown.IsSubterranean)
            {
                windStr = "<color=#81C784>1.0x (Blocked by Subterranean Cover)</color>";
            }
            else if (state.IsInShelter)
            {
                windStr = "<color=#81C784>1.0x (Blocked by Shelter)</color>";
            }
            else if (state.WindMultiplier > 1.05f)
            {
                windStr = $"<color=#FFB74D>{state.WindMultiplier:F1}x (Exposed, {breakdown.RawWindSpeedKmh:F0} km/h wind)</color>";
            }
            else
            {
                windStr = "<color=#A0A0A0>1.0x (Calm, Unshielded)</color>";
            }
            sb.AppendLine("    <color=#A0A0A0>├─ Wind Exposure: " + windStr + "</color>");

            // Gear Insulation
            string gearIns;
            // Mirrors the tick's condition, since insulation applies only when ambient is below
            // the body. For example, a multiplier of 0.7 shows "-30% Rate".
            if (state.AmbientTemperature < state.BodyWarmth)
            {
                float cutPct = (1.0f - state.InsulationMultiplier) * 100f;
                if (cutPct > 0.5f)
                {
                    gearIns = $"<color=#81C784>-{cutPct:F0}% Rate ({state.InsulationRating * 100f:F0}% Insulation)</color>";
                }
                else
                {
                    gearIns = "<color=#A0A0A0>1.0x (Unprotected)</color>";
                }
            }
            else
            {
                // When heating up towards warm, insulation has no effect
                gearIns = "<color=#A0A0A0>1.0x (Heating Up, Cold Insulation Inactive)</color>";
            }
            sb.AppendLine("    <color=#A0A0A0>└─ Gear Insulation: " + gearIns + "</color>");

            // Gear Cold Insulation + Frost Mead badge
            float insRating = GearInsulationRegistry.CalculatePlayerInsulation(player, out bool hasFrostMead);
            state.InsulationRating = insRating;
            state.HasFrostMead = hasFrostMead;

            float insPct = insRating * 100f;
            string meadBadge = hasFrostMead ? " <color=#81D4FA>(+80% Frost Mead)</color>" : (insPct > 0.5f ? "" : " <i>(Unprotected)</i>");
            sb.AppendLine($"• <b>Gear Cold Insulation</b>: <color=yellow>{insPct:F0}%</color>{meadBadge}");

            // Ambient Temperature (Feels-Like)
            string ambColor = GetTemperatureColorHex(state.AmbientTemperature);
            sb.AppendLine($"• <b>Ambient Feels-Like</b>: <color={ambColor}>{FormatTemp(state.AmbientTemperature)}</color>");
            sb.AppendLine($"    <color=#A0A0A0>├─ Biome Base ({breakdown.BiomeName}): {FormatTemp(breakdown.BiomeBaseTemp)}</color>");
            
            if (breakdown.IsSubterranean)
            {
                sb.AppendLine($"    <color=#A0A0A0>├─ Subterranean Ground Offset: {FormatTemp(breakdown.SubterraneanOffset)}</color>");
                sb.AppendLine($"    <color=#A0A0A0>├─ Surface Altitude (50% Dampened): {FormatTemp(breakdown.AltitudeDelta)}</color>");
                sb.AppendLine($"    <color=#A0A0A0>├─ Time of Day (Subterranean): +0.0°C</color>");
                sb.AppendLine($"    <color=#A0A0A0>├─ Weather ({breakdown.WeatherName}, Subterranean): +0.0°C</color>");
                // The season line is hidden when the season name is "None" or "Default".
                if (breakdown.SeasonName != "None" && breakdown.SeasonName != "Default")
                {
                    sb.AppendLine($"    <color=#A0A0A0>├─ Season ({breakdown.SeasonName}, 50% Dampened): {FormatTemp(breakdown.SeasonDelta)}</color>");
                }
            }
            else
            {
                sb.AppendLine($"    <color=#A0A0A0>├─ Altitude: {FormatTemp(breakdown.AltitudeDelta)}</color>");
                // The label comes from the delta alone: above +0.5 is Day, below -0.5 is Night,
                // and anything between is Twilight.
                string todState = breakdown.TimeOfDayDelta > 0.5f ? "Day" : (breakdown.TimeOfDayDelta < -0.5f ? "Night" : "Twilight");
                sb.AppendLine($"    <color=#A0A0A0>├─ Time of Day ({todState}): {FormatTemp(breakdown.TimeOfDayDelta)}</color>");
                sb.AppendLine($"    <color=#A0A0A0>├─ Weather ({breakdown.WeatherName}): {FormatTemp(breakdown.WeatherDelta)}</color>");
                if (breakdown.SeasonName != "None" && breakdown.SeasonName != "Default")
                {
                    sb.AppendLine($"    <color=#A0A0A0>├─ Season ({breakdown.SeasonName}): {FormatTemp(breakdown.SeasonDelta)}</color>");
                }
            }
            
            if (breakdown.FireSources != null && breakdown.FireSources.Count > 0)
            {
                if (breakdown.FireSources.Count == 1)
                {
                    // With a single source, only the text before the first ':' is shown, so "A:B"
                    // prints "A"; with several, each full entry gets its own line.
                    string nameOnly = breakdown.FireSources[0].Split(':')[0];
                    sb.AppendLine($"    <color=#A0A0A0>└─ Radiance & Fire: {FormatTemp(breakdown.FireWarmthDelta)} ({nameOnly})</color>");
                }
                else
                {
                    sb.AppendLine($"    <color=#A0A0A0>└─ Radiance & Fire: {FormatTemp(breakdown.FireWarmthDelta)}</color>");
                    for (int i = 0; i < breakdown.FireSources.Count; i++)
                    {
                        string prefix = (i == breakdown.FireSources.Count - 1) ? "└─ " : "├─ ";
                        sb.AppendLine($"        <color=#80CBC4>{prefix}{breakdown.FireSources[i]}</color>");
                    }
                }
            }
            else
            {
                sb.AppendLine($"    <color=#A0A0A0>└─ Radiance & Fire: 0.0°C</color>");
            }

            // Dwelling Comfort Level
            if (ModConfig.EnableStructureComfort.Value)
            {
                // Comfort is shown only outside interiors and inside a shelter or compound.
                bool isClosedAndSheltered = player != null && !player.InInterior() && (player.InShelter() || ThermalGraphManager.IsInsideCompound(player));
                if (player != null && isClosedAndSheltered)
                {
                    // If comfort info is empty, recalculate on-demand
                    DwellingComfortInfo info = ThermalGraphManager.Instance.LastComfortInfo;
                    // Comfort is recalculated on demand only when the cached item list is empty.
                    if (info.ContributingItems.Count == 0)
                    {
                        ThermalGraphManager.Instance.CalculateDwellingComfort(player, true, player.transform.position);
                    }

                    if (info != null && info.InShelter)
                    {
                        sb.AppendLine($"• <b>Dwelling Comfort</b>: <color=yellow>Level {info.TotalComfort}</color>");
                        
                        float enclosurePercent = ThermalGraphManager.Instance.EnclosureRatio * 100f;
                        sb.AppendLine($"    <color=#A0A0A0>├─ Base Comfort: +1</color>");
                        sb.AppendLine($"    <color=#A0A0A0>├─ Enclosed Shelter: +1 ({enclosurePercent:F0}% Enclosure)</color>");

                        var items = info.ContributingItems;
                        for (int i = 0; i < items.Count; i++)
                        {
                            var item = items[i];
                            // The last item gets the closing branch only when no redundant-items
                            // line follows it.
                            string tree = (i == items.Count - 1 && info.RedundantCount == 0) ? "└─ " : "├─ ";
                            string groupStr = (!string.IsNullOrEmpty(item.Group) && item.Group != "None") ? $" (Group: {item.Group})" : "";
                            sb.AppendLine($"    <color=#80CBC4>{tree}{item.Name}: +{item.Value}{groupStr}</color>");
                        }

                        if (info.RedundantCount > 0)
                        {
                            sb.AppendLine($"    <color=#78909C>└─ <i>({info.RedundantCount} redundant items omitted by group priority)</i></color>");
                        }
                    }
                    else
                    {
                        // Sheltered but no comfort items or placed piece gives comfort
                        float enclosurePercent = ThermalGraphManager.Instance.EnclosureRatio * 100f;
                        // Falls back to level 2 when there is no info or its total is 0 or less.
                        int fallbackComfort = (info != null && info.TotalComfort > 0) ? info.TotalComfort : 2;
                        sb.AppendLine($"• <b>Dwelling Comfort</b>: <color=#A0A0A0>Level {fallbackComfort} (Sheltered, {enclosurePercent:F0}% Enclosure, No Comfort Pieces)</color>");
                    }
                }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Zero and positive values get an explicit '+', so 0 prints "+0.0°C".
        /// </summary>
        private static string FormatTemp(float val)
        {
            return val >= 0 ? $"+{val:F1}°C" : $"{val:F1}°C";
        }

        /// <summary>
        /// Uses the same bands as EvaluateThermalStatusTier, from indigo at the coldest to red at
        /// the hottest, with green for comfort.
        /// </summary>
        public static Color GetTemperatureColor(float warmth)
        {
            float comfortMin = ModConfig.ComfortMinTemp.Value;
            float comfortMax = ModConfig.ComfortMaxTemp.Value;

            if (warmth < comfortMin)
            {
                // Progressive cold coloring
                if (warmth < -12.0f) return new Color(0.25f, 0.32f, 0.71f); // indigo
                if (warmth < 0.0f) return new Color(0.26f, 0.65f, 0.96f); // blue
                if (warmth < 8.0f) return new Color(0.30f, 0.82f, 0.88f); // cyan
                return new Color(0.50f, 0.87f, 0.92f); // light cyan (Chilly)
            }
            else if (warmth > comfortMax)
            {
                // Progressive warm coloring
                if (warmth > 55.0f) return new Color(0.94f, 0.33f, 0.31f); // red
                if (warmth > 45.0f) return new Color(1.0f, 0.44f, 0.26f); // deep orange
                if (warmth > 35.0f) return new Color(1.0f, 0.65f, 0.15f); // orange
                return new Color(1.0f, 0.93f, 0.35f); // yellow (Warm)
            }

            // Neutral range
            return new Color(0.51f, 0.78f, 0.52f); // green
        }

        /// <summary>
        /// Uses the same bands as GetTemperatureColor, and each hex code equals that method's Color
        /// to two decimals, for use in rich-text markup.
        /// </summary>
        public static string GetTemperatureColorHex(float warmth)
        {
            float comfortMin = ModConfig.ComfortMinTemp.Value;
            float comfortMax = ModConfig.ComfortMaxTemp.Value;

            if (warmth < comfortMin)
            {
                if (warmth < -12.0f) return "#3F51B5";
                if (warmth < 0.0f) return "#42A5F5";
                if (warmth < 8.0f) return "#4DD0E1";
                return "#80DEEA";
            }
            else if (warmth > comfortMax)
            {
                if (warmth > 55.0f) return "#EF5350";
                if (warmth > 45.0f) return "#FF7043";
                if (warmth > 35.0f) return "#FFA726";
                return "#FFEE58";
            }
            return "#81C784";
        }

        /// <summary>
        /// The fixed cold thresholds are checked before the comfort range, and the hot bounds are
        /// inclusive. For example, 35 reads "Warm" and 35.1 reads "Heat Exhaustion", matching the
        /// tier's strict &gt; 35.
        /// </summary>
        private static string GetWarmthConditionDescriptor(float warmth)
        {
            float comfortMin = ModConfig.ComfortMinTemp.Value;
            float comfortMax = ModConfig.ComfortMaxTemp.Value;

            if (warmth < -12.0f) return "Catastrophic Hypothermia";
            if (warmth < 0.0f) return "Numbing Frost";
            if (warmth < 8.0f) return "Bitter Cold";
            if (warmth < comfortMin) return "Chilly Discomfort";
            if (warmth <= comfortMax) return "Comfort Equilibrium";
            if (warmth <= 35.0f) return "Warm";
            if (warmth <= 45.0f) return "Heat Exhaustion";
            if (warmth <= 55.0f) return "Severe Hyperthermia";
            return "Catastrophic Scorching";
        }
    }
}
