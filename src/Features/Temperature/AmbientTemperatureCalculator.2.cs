/*
 * Works out the temperature a player feels. It adds a blended biome base temperature to offsets
 * for altitude, time of day, weather, season and caves, then adds heat from nearby fires.
 * Calculate is the entry point and records each part in an AmbientThermalBreakdown for display. In
 * Graph thermal-mass mode, when not in a cave, it first calls ThermalGraphManager's Update and
 * then GetPlayerWarmth, and returns the graph's perceived temperature if the player counts as
 * sheltered. Otherwise it uses CalculateFireWarmth, which merges effect-area fires and
 * graph-tracked smelters with diminishing returns. The shared static state is the precomputed
 * sampling rings and a cached season-mod check.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using VikingClimate.Core;
using VikingClimate.Configuration;

namespace VikingClimate.Features.Temperature;

public static class AmbientTemperatureCalculator {
    /// <summary>
    /// Eight points on a 25 m circle, 45° apart, filled by the static constructor; each Vector2's y
    /// is added to world z when sampling.
    /// </summary>
    private static readonly Vector2[] s_innerOffsets = new Vector2[8];
    /// <summary>
    /// Eight points on a 50 m circle, rotated half a step so each falls between two inner points.
    /// </summary>
    private static readonly Vector2[] s_outerOffsets = new Vector2[8];
    /// <summary>
    /// Set once a scan of a non-null PluginInfos has run; its result stays in _seasonModPresent for
    /// later calls.
    /// </summary>
    private static bool _checkedSeasonMod = false;
    private static bool _seasonModPresent = false;

    static AmbientTemperatureCalculator() {
        float innerRadius = 25f;
        for (int i = 0; i < 8; i++) {
            // Angle i·π/4, so i = 2 gives π/2 and an offset of (0, 25).
            float angle = i * (Mathf.PI / 4f);
            s_innerOffsets[i] = new Vector2(Mathf.Cos(angle) * innerRadius, Mathf.Sin(angle) * innerRadius);
        }
        
        float outerRadius = 50f;
        // A π/8 (22.5°) shift, so outer point 0 sits at angle π/8 rather than 0.
        float outerAngleOffset = Mathf.PI / 8f;
        for (int i = 0; i < 8; i++) {
            float angle = i * (Mathf.PI / 4f) + outerAngleOffset;
            s_outerOffsets[i] = new Vector2(Mathf.Cos(angle) * outerRadius, Mathf.Sin(angle) * outerRadius);
        }
    }

    public static float Calculate(Player player, out AmbientThermalBreakdown breakdown) {
        // Uses a default step of 0.5 for dt, which is passed on to the thermal graph.
        return Calculate(player, 0.5f, out breakdown);
    }

    /// <summary>
    /// Returns °C and always assigns a new breakdown. dt is only used by the graph path.
    /// </summary>
    public static float Calculate(Player player, float dt, out AmbientThermalBreakdown breakdown) {
        breakdown = new AmbientThermalBreakdown();
        if (player == null || EnvMan.instance == null) {
            breakdown.BiomeName = "None";
            breakdown.WeatherName = "None";
            breakdown.SeasonName = "None";
            // With no player or environment manager, returns a fixed 20 and every numeric
            // breakdown field stays at its default.
            return 20f;
        }

        Vector3 pos = player.transform.position;
        bool inCave = player.InInterior();
        bool inShelter = player.InShelter();
        breakdown.IsSheltered = inShelter;
        breakdown.IsSubterranean = inCave;

        // 1. Weighted Blended Biome Base Temperature (Smooth Transitions!)
        float baseTemp = SampleBlendedBiomeBaseTemp(pos, out Heightmap.Biome biome);
        breakdown.BiomeName = biome.ToString();
        breakdown.BiomeBaseTemp = baseTemp;

        // 2. Altitude Gradient: drops 1°C per 35m above 30m
        // Below surface (caving), the surface height is used and the gradient is halved
        float sampleY = inCave && WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(pos.x, pos.z) : pos.y;
        float tAlt = 0f;
        if (sampleY > 30f) {
            // Example: a sampleY of 100 gives −(70/35) = −2 °C. In a cave this is then halved to
            // −1.
            tAlt = -Mathf.Max(0f, (sampleY - 30f) / 35f);
        }
        if (inCave) tAlt *= 0.5f;
        breakdown.AltitudeDelta = tAlt;

        // 3. Time of Day Variation (±4°C)
        // Below surface (caving), surface diurnal cycle is completely ignored (0%)
        float dayFraction = EnvMan.instance.GetDayFraction();
        // Sine phased so a dayFraction of 0.5 gives +4, 0 gives −4, and 0.25 or 0.75 give 0.
        float tTime = inCave ? 0f : 4f * Mathf.Sin((dayFraction - 0.25f) * Mathf.PI * 2f);
        breakdown.TimeOfDayDelta = tTime;

        // 4. Base Weather State Delta (-4°C to 0°C)
        // Below surface (caving), surface weather effect is completely ignored (0%)
        var env = EnvMan.instance.GetCurrentEnvironment();
        // Only the name shown to the player; the delta below still receives the null env.
        breakdown.WeatherName = env != null ? env.m_name : "Clear";
        float tWeather = inCave ? 0f : GetWeatherDelta(env);
        breakdown.WeatherDelta = tWeather;

        // 5. Seasonal Delta (optional integration with an installed season mod)
        float tSeason = GetSeasonDelta(biome, out string seasonName);
        // Caves get half of the season offset as well as half of the altitude offset.
        if (inCave) tSeason *= 0.5f; // caverns resist seasonal changes
        breakdown.SeasonName = seasonName;
        breakdown.SeasonDelta = tSeason;

        // 6. Raw wind speed (no wind chill applied)
        // Below surface (caving), wind is completely ignored (0%)
        float rawWindIntensity = inCave ? 0f : (EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f);
        breakdown.RawWindSpeedKmh = rawWindIntensity * 50f;
        breakdown.WindChillDelta = 0f;
        
        // Cave offset comes from the same curve as ground temperature: cold biomes are raised and
        // warm biomes are lowered.
        float subterraneanOffset = inCave ? GetGroundBiomeOffset(baseTemp) : 0f;
        breakdown.SubterraneanOffset = subterraneanOffset;

        float outdoorAmbient = baseTemp + subterraneanOffset + tAlt + tTime + tWeather + tSeason;

        // Debug freeze swaps the sum for the forced value (15 if that entry is null) and zeroes
        // every part. Later code, including the ground temperature, therefore sees only the forced
        // value.
        if (ModConfig.DebugFreezeAmbientTemp != null && ModConfig.DebugFreezeAmbientTemp.Value) {
            float forced = ModConfig.DebugForcedAmbientTemp?.Value ?? 15f;
            outdoorAmbient = forced;
            baseTemp = forced;
            tAlt = 0f;
            tTime = 0f;
            tWeather = 0f;
            tSeason = 0f;
            subterraneanOffset = 0f;

            breakdown.BiomeBaseTemp = forced;
            breakdown.AltitudeDelta = 0f;
            breakdown.TimeOfDayDelta = 0f;
            breakdown.WeatherDelta = 0f;
            breakdown.SeasonDelta = 0f;
            breakdown.SubterraneanOffset = 0f;
        }

        breakdown.OutdoorAmbient = outdoorAmbient;
        // The graph path runs only above ground and only in Graph mode; caves and other modes go
        // straight to CalculateFireWarmth.
        if (!inCave && ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.Graph) {
            float groundOffset = GetGroundBiomeOffset(baseTemp);
            // Ground gets half of the altitude and season effects and none of the time or weather
            // effects. Example: base 20, tAlt −2, season 0 gives 20 − 2.5 − 1 = 16.5.
            float altGround = tAlt * 0.5f;
            float seasonGround = tSeason * 0.5f;
            // When frozen, ground is set to the forced outdoor value instead of being derived.
            float groundTemp = (ModConfig.DebugFreezeAmbientTemp != null && ModConfig.DebugFreezeAmbientTemp.Value)
                ? outdoorAmbient
                : baseTemp + groundOffset + altGround + seasonGround;
            
            breakdown.GroundTemperature = groundTemp;
            
            // Update the thermal graph
            ThermalGraphManager.Instance.Update(dt, player, outdoorAmbient);

            // Calculate dwelling thermal mass perceived warmth
            float perceivedTemp = ThermalGraphManager.Instance.GetPlayerWarmth(player, pos, outdoorAmbient, groundTemp, dt, out float directWarmth, out float structureWarmth, out ThermalGraphTelemetry telemetry);

            // If inside an enclosed shelter/bonfire dwelling, early exit to show the thermal mass calculation
            bool playerSheltered = inShelter || ThermalGraphManager.Instance.IsPlayerSheltered;
            breakdown.IsSheltered = playerSheltered;
            if (playerSheltered) {
                // The graph's whole gain over outdoor air is reported as the fire warmth delta.
                float structureDelta = perceivedTemp - outdoorAmbient;
                breakdown.IsDwellingHeatActive = telemetry.IsActive;
                breakdown.FireWarmthDelta = structureDelta;
                breakdown.FireSourceDescription = "Dwelling Thermal Mass";
                breakdown.FireSources = FormatGraphFireSources(perceivedTemp, directWarmth, structureWarmth, telemetry);
                // Returns early, so CalculateFireWarmth never runs for a sheltered player in Graph
                // mode.
                return perceivedTemp;
            }
        }

        // Heat Source Calculation
        float fireWarmth = CalculateFireWarmth(player, pos, inShelter, out string fireDesc, out List<string> heatSources);
        // Reached outdoors, in caves, or in non-Graph modes, so dwelling heat is reported as off;
        // shelter stays as the player's own.
        breakdown.IsSheltered = inShelter;
        breakdown.IsDwellingHeatActive = false;
        breakdown.FireWarmthDelta = fireWarmth;
        breakdown.FireSourceDescription = fireDesc;
        breakdown.FireSources = heatSources;
        
        // Outdoor ambient plus fire heat, which CalculateFireWarmth caps at 40.
        return outdoorAmbient + fireWarmth;
    }

    /// <summary>
    /// Weighted mean over 17 samples: the centre at weight 4, the inner ring at 1 each and the
    /// outer ring at 0.5 each, for a total weight of 16. Example: the centre and inner ring are
    /// Meadows (20) and the outer ring is half Mountain (−10). That gives (80 + 160 + 0.5·(80 −
    /// 40)) / 16 = 16.25.
    /// </summary>
    private static float SampleBlendedBiomeBaseTemp(Vector3 pos, out Heightmap.Biome primaryBiome) {
        primaryBiome = GetBiomeAt(pos);
        
        // Sample center (4x weight)
        float totalWeight = 4f;
        float totalTemp = 4f * GetBiomeBaseTemp(primaryBiome);

        // Inner ring (8 points, 1x weight)
        for (int i = 0; i < 8; i++) {
            var p = new Vector3(pos.x + s_innerOffsets[i].x, pos.y, pos.z + s_innerOffsets[i].y);
            var b = GetBiomeAt(p);
            totalTemp += 1.0f * GetBiomeBaseTemp(b);
            totalWeight += 1.0f;
        }

        // Outer ring (8 points, 0.5x weight)
        for (int i = 0; i < 8; i++) {
            var p = new Vector3(pos.x + s_outerOffsets[i].x, pos.y, pos.z + s_outerOffsets[i].y);
            var b = GetBiomeAt(p);
            totalTemp += 0.5f * GetBiomeBaseTemp(b);
            totalWeight += 0.5f;
        }

        return totalTemp / totalWeight;
    }

    /// <summary>
    /// Prefers the world generator's biome lookup and falls back to Heightmap.FindBiome when there
    /// is no generator instance.
    /// </summary>
    private static Heightmap.Biome GetBiomeAt(Vector3 point) {
        if (WorldGenerator.instance != null) {
            return WorldGenerator.instance.GetBiome(point);
        }
        return Heightmap.FindBiome(point);
    }

    private static float GetBiomeBaseTemp(Heightmap.Biome biome) {
        switch (biome) {
            case Heightmap.Biome.Meadows: return 20f;         // Warm valleys
            case Heightmap.Biome.BlackForest: return 14f;     // Cool forests
            case Heightmap.Biome.Swamp: return 16f;           // Warm damp swamp
            case Heightmap.Biome.Plains: return 26f;          // Dry plains are warm
            case Heightmap.Biome.Ocean: return 16f;           // Coastline is cooler
            case Heightmap.Biome.Mistlands: return 12f;       // Chilly Mistlands
            case Heightmap.Biome.Mountain: return -10f;       // Mountains are frozen
            case Heightmap.Biome.DeepNorth: return -23f;      // DeepNorth is brutal
            case Heightmap.Biome.AshLands: return 48f;        // Hot magma Ashlands
            // Any other value, including None or a combined flag value, gets 18.
            default: return 18f;
        }
    }

    /// <summary>
    /// Keyword checks on the lowercased name come first, in order, and the first match wins. A name
    /// with both "snow" and "thunder" gives −2.5. The freezing, cold and wet flags are checked only
    /// when no keyword matches.
    /// </summary>
    private static float GetWeatherDelta(EnvSetup env) {
        if (env == null) return 0f;
        string name = env.m_name.ToLowerInvariant();
        
        // Harsh vs Mild precipitation
        if (name.Contains("blizzard")) return -4.0f;
        if (name.Contains("snow")) return -2.5f;
        if (name.Contains("thunder")) return -2.0f;
        if (name.Contains("rain")) return -1.5f;
        if (name.Contains("fog") || name.Contains("mist")) return -0.5f;
        
        // Properties fallback
        if (env.m_isFreezing) return -3.0f;
        if (env.m_isCold) return -1.5f;
        if (env.m_isWet) return -1.0f;

        return 0f;
    }

    /// <summary>
    /// Treats any loaded plugin whose key contains "season", in any case, as a season mod. If
    /// PluginInfos is still null, nothing is cached and the next call scans again.
    /// </summary>
    public static bool IsSeasonModInstalled() {
        if (!_checkedSeasonMod && Chainloader.PluginInfos != null) {
            _checkedSeasonMod = true;
            foreach (var kvp in Chainloader.PluginInfos) {
                if (kvp.Key.ToLowerInvariant().Contains("season")) {
                    _seasonModPresent = true;
                    break;
                }
            }
        }
        return _seasonModPresent;
    }

    /// <summary>
    /// Global keys are checked in the order winter, fall/autumn, summer, spring, and the first one
    /// set wins. With no mod or no key set, the name stays "Default".
    /// </summary>
    private static float GetSeasonDelta(Heightmap.Biome biome, out string seasonName) {
        seasonName = "Default";
        float seasonOffset = 0f;
        if (IsSeasonModInstalled() && ZoneSystem.instance != null) {
            if (ZoneSystem.instance.GetGlobalKey("season_winter")) {
                seasonName = "Winter";
                seasonOffset = -1.0f;
            }
            else if (ZoneSystem.instance.GetGlobalKey("season_fall") || ZoneSystem.instance.GetGlobalKey("season_autumn")) {
                seasonName = "Autumn";
                seasonOffset = -0.4f;
            }
            else if (ZoneSystem.instance.GetGlobalKey("season_summer")) {
                seasonName = "Summer";
                seasonOffset = 0.6f;
            }
            else if (ZoneSystem.instance.GetGlobalKey("season_spring")) {
                seasonName = "Spring";
                seasonOffset = 0.0f;
            }
        }

        // No mod, or Spring (offset 0), returns 0 straight away, but the season name is kept.
        if (Mathf.Abs(seasonOffset) < 0.001f) return 0f;

        float multiplier;
        // Scale by biome. Example: Winter in Mountain is −1 × 8 = −8, and Summer in Meadows is 0.6
        // × 3 = +1.8.
        switch (biome) {
            case Heightmap.Biome.Meadows: multiplier = 3f; break;
            case Heightmap.Biome.BlackForest:
            case Heightmap.Biome.Swamp: multiplier = 5f; break;
            default: multiplier = 8f; break;
        }
        return seasonOffset * multiplier;
    }

    /// <summary>
    /// Collects candidate heat sources (held torch, effect areas, graph-tracked smelters), each
    /// given one warmth value. It then sorts them, sums them with diminishing weights and caps the
    /// total at 40. fireSources receives one display line per source.
    /// </summary>
    private static float CalculateFireWarmth(Player player, Vector3 playerPos, bool inShelter, out string fireDesc, out List<string> fireSources) {
        fireSources = new List<string>();
        var discoveredFires = new List<DiscoveredFire>();

        bool holdingTorch = IsHoldingLitTorch(player);
        // A held torch counts outdoors. Under shelter it counts only in Fallback mode.
        bool allowRadiantTorch = !inShelter || ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.Fallback;
        
        if (holdingTorch && allowRadiantTorch) {
            // A fixed 3 °C, entered before the area scan, so it joins the same sorting and
            // weighting.
            discoveredFires.Add(new DiscoveredFire { Name = "Equipped Torch", Warmth = 3.0f, IsConvection = false });
        }

        var areas = EffectArea.GetAllAreas();
        if (areas != null && areas.Count > 0) {
            // Line-of-sight rays start 1.5 m above the player's feet.
            Vector3 headPos = playerPos + Vector3.up * 1.5f;
            int losMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

            for (int i = 0; i < areas.Count; i++) {
                var area = areas[i];
                if (area == null) continue;
                // Only areas flagged Heat or Fire are considered.
                if ((area.m_type & EffectArea.Type.Heat) == 0 && (area.m_type & EffectArea.Type.Fire) == 0) continue;
                // Skips effect areas carried by any player, which includes the player's own torch.
                if (area.GetComponentInParent<Player>() != null || area.transform.IsChildOf(player.transform)) continue;

                var fireplace = area.GetComponentInParent<Fireplace>();
                // Fireplaces that are not burning are skipped; smelters with a windmill, or
                // inactive smelters, are skipped below.
                if (fireplace != null && !fireplace.IsBurning()) continue;

                var smelter = area.GetComponentInParent<Smelter>();
                if (smelter != null && smelter.m_windmill != null) continue; // Exclude windmills
                if (smelter != null && !smelter.IsActive()) continue;

                // Determine custom radius & max temp based on structure
                float maxRadiusM = 7f;
                float maxTempC = 16.0f;
                string structName = "Campfire";
                
                // Picks the name to match on: the fireplace object, then the smelter's m_name or
                // object name, then the parent Piece or the area's own object. The name is
                // lowercased for the keyword tests.
                string pieceName = "";
                if (fireplace != null) {
                    pieceName = fireplace.gameObject.name.ToLowerInvariant();
                } else if (smelter != null) {
                    pieceName = (smelter.m_name ?? smelter.gameObject.name).ToLowerInvariant();
                } else {
                    var piece = area.GetComponentInParent<Piece>();
                    pieceName = (piece != null ? piece.gameObject.name : area.gameObject.name).ToLowerInvariant();
                }

                // The first keyword match wins, so "hearth" is tested before the broad
                // "fire"/"camp" branch. A name that matches nothing keeps the campfire defaults of
                // 7 m and 16 °C.
                if (pieceName.Contains("blastfurnace")) {
                    maxRadiusM = 10.0f; maxTempC = 28.0f; structName = "Blast Furnace";
                } else if (pieceName.Contains("smelter")) {
                    maxRadiusM = 9.0f; maxTempC = 24.0f; structName = "Smelter";
                } else if (pieceName.Contains("kiln")) {
                    maxRadiusM = 8.5f; maxTempC = 22.0f; structName = "Charcoal Kiln";
                } else if (pieceName.Contains("hearth")) {
                    maxRadiusM = 9.0f; maxTempC = 24.0f; structName = "Hearth";
                } else if (pieceName.Contains("bonfire")) {
                    maxRadiusM = 11.0f; maxTempC = 28.0f; structName = "Bonfire";
                } else if (pieceName.Contains("brazier")) {
                    maxRadiusM = 5.0f; maxTempC = 6.0f; structName = "Brazier";
                } else if (pieceName.Contains("torch") || pieceName.Contains("sconce")) {
                    maxRadiusM = 4.0f; maxTempC = 3.0f; structName = "Standing Torch";
                } else if (pieceName.Contains("fire") || pieceName.Contains("camp")) {
                    maxRadiusM = 7.0f; maxTempC = 16.0f; structName = "Campfire";
                }

                // 1. Exterior Instantaneous Radiance
                Vector3 deltaFire = (area.transform.position + Vector3.up * 0.35f) - headPos;
                float distFire = deltaFire.magnitude;
                float radianceWarmth = 0f;
                if (distFire <= maxRadiusM) {
                    bool losClear = true;
                    // A hit blocks sight only when it is a different fireplace, under a different
                    // root object, and more than 0.4 m short of the target.
                    if (Physics.Raycast(headPos, deltaFire.normalized, out RaycastHit hitLos, distFire, losMask)) {
                        var hitFire = hitLos.collider.GetComponentInParent<Fireplace>();
                        bool isSelf = (hitFire != null && hitFire == fireplace) || (area.transform.root == hitLos.collider.transform.root) || hitLos.distance >= distFire - 0.4f;
                        if (!isSelf) losClear = false;
                    }
                    if (losClear) {
                        float tDist = Mathf.Clamp01(distFire / maxRadiusM);
                        // Quadratic falloff. Example: max 16 °C, radius 7, distance 3.5 gives 16 ×
                        // 0.5² = 4.
                        radianceWarmth = maxTempC * Mathf.Pow(1f - tDist, 2f);
                    }
                }

                // 2. Interior Confined Convection/Dwelling Heat Force
                float convectionWarmth = 0f;
                // Convection under shelter reaches 16 m, ignores line of sight and falls off
                // linearly. Example: max 16 at 8 m gives 16 × 0.7 × 0.5 = 5.6.
                if (inShelter && distFire <= 16.0f) {
                    float tConv = Mathf.Clamp01(distFire / 16.0f);
                    convectionWarmth = maxTempC * 0.7f * (1f - tConv);
                }

                // Dominant force selection
                float finalWarmth = Mathf.Max(radianceWarmth, convectionWarmth);
                // Sources at or below 0.01 °C are dropped and not listed.
                if (finalWarmth <= 0.01f) continue;

                bool isConvection = convectionWarmth > radianceWarmth;
                discoveredFires.Add(new DiscoveredFire {
                    Name = isConvection ? structName + " Convection" : structName + " Radiance",
                    Warmth = finalWarmth,
                    IsConvection = isConvection
                });
            }
        }

        // Thermal graph tracked heat sources
        var trackedSources = ThermalGraphManager.Instance.TrackedHeatSources;
        if (trackedSources != null && trackedSources.Count > 0) {
            Vector3 headPos = playerPos + Vector3.up * 1.5f;
            int losMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

            for (int i = 0; i < trackedSources.Count; i++) {
                var src = trackedSources[i];
                // Only active entries with a smelter reference and a live GameObject are used.
                if (src == null || !src.IsActive || src.SmelterRef == null || src.GameObject == null) continue;

                // Avoid duplicate discovery if already discovered via EffectAreas
                bool alreadyDiscovered = false;
                // Deduplicates by substring: for example "Smelter Radiance" contains "Smelter", so
                // a tracked "Smelter" already found through its effect area is skipped.
                for (int d = 0; d < discoveredFires.Count; d++) {
                    if (discoveredFires[d].Name.Contains(src.DisplayName)) {
                        alreadyDiscovered = true;
                        break;
                    }
                }
                if (alreadyDiscovered) continue;

                string structName = src.DisplayName;
                float maxRadiusM = 8.5f;
                float maxTempC = 22.0f;

                // Defaults are 8.5 m and 22 °C. "blast" gives 10 m and 28 °C; "smelter" gives 9 m
                // and 24 °C.
                string pName = structName.ToLowerInvariant();
                if (pName.Contains("blast")) { maxRadiusM = 10.0f; maxTempC = 28.0f; }
                else if (pName.Contains("smelter")) { maxRadiusM = 9.0f; maxTempC = 24.0f; }

                Vector3 deltaFire = src.Position - headPos;
                float distFire = deltaFire.magnitude;
                float radianceWarmth = 0f;

                if (distFire <= maxRadiusM) {
                    bool losClear = true;
                    if (Physics.Raycast(headPos, deltaFire.normalized, out RaycastHit hitLos, distFire, losMask)) {
                        // Blocked unless the hit collider is under the source's transform or lies
                        // within 0.4 m of the source.
                        if (!hitLos.collider.transform.IsChildOf(src.Transform) && hitLos.distance < distFire - 0.4f) {
                            losClear = false;
                        }
                    }
                    if (losClear) {
                        float tDist = Mathf.Clamp01(distFire / maxRadiusM);
                        radianceWarmth = maxTempC * Mathf.Pow(1f - tDist, 2f);
                    }
                }

                float convectionWarmth = 0f;
                if (inShelter && distFire <= 16.0f) {
                    float tConv = Mathf.Clamp01(distFire / 16.0f);
                    convectionWarmth = maxTempC * 0.7f * (1f - tConv);
                }

                float finalWarmth = Mathf.Max(radianceWarmth, convectionWarmth);
                if (finalWarmth <= 0.01f) continue;

                bool isConvection = convectionWarmth > radianceWarmth;
                discoveredFires.Add(new DiscoveredFire {
                    Name = isConvection ? structName + " Convection" : structName + " Radiance",
                    Warmth = finalWarmth,
                    IsConvection = isConvection
                });
            }
        }


        // No sources gives an empty description, an empty list and 0.
        if (discoveredFires.Count == 0) {
            fireDesc = "";
            return 0f;
        }

        // Sort desc
        discoveredFires.Sort((a, b) => b.Warmth.CompareTo(a.Warmth));

        float totalDelta = 0f;

        for (int i = 0; i < discoveredFires.Count; i++) {
            var f = discoveredFires[i];

            // Diminishing returns logic: primary source 100%, secondary 50%, tertiary 25%, 4th+ 10%
            float scalingFactor = i switch {
                0 => 1.00f, // 100% for the strongest fire
                1 => 0.50f, // 50% for the second fire
                2 => 0.25f, // 25% for the third
                _ => 0.10f  // 10% for 4th and beyond
            };

            // Example: sources of 16, 6, 3 and 3 give 16 + 3 + 0.75 + 0.3 = 20.05.
            float effectiveWarmth = f.Warmth * scalingFactor;
            totalDelta += effectiveWarmth;

            string sign = effectiveWarmth >= 0f ? "+" : "";
            // Each line shows the weighted amount to one decimal place, for example "Bonfire
            // Radiance: +12.3°C".
            fireSources.Add($"{f.Name}: {sign}{effectiveWarmth:F1}°C");
        }

        // Cap cumulative total thermal gain at max +40°C
        float finalCappedTotal = Mathf.Min(40.0f, totalDelta);

        // One source is named directly; more are reported as a count.
        if (discoveredFires.Count == 1) {
            fireDesc = discoveredFires[0].Name;
        } else {
            fireDesc = $"{discoveredFires.Count} Fire Sources";
        }
        return finalCappedTotal;
    }

    /// <summary>
    /// Counts either hand if the item's type is Torch or its shared name contains "torch". Returns
    /// false while swimming.
    /// </summary>
    private static bool IsHoldingLitTorch(Player player) {
        if (player == null || player.IsSwimming()) return false;
        var right = player.RightItem;
        if (right != null && (right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ||
            right.m_shared.m_name.ToLowerInvariant().Contains("torch"))) {
            return true;
        }
        var left = player.LeftItem;
        if (left != null && (left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ||
            left.m_shared.m_name.ToLowerInvariant().Contains("torch"))) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds display lines from the graph telemetry. The leading delta is direct plus structure
    /// warmth, not perceived minus outdoor.
    /// </summary>
    private static List<string> FormatGraphFireSources(float perceivedTemp, float directWarmth, float structureWarmth, ThermalGraphTelemetry telemetry) {
        var list = new List<string>();
        float totalDelta = directWarmth + structureWarmth;
        string sign = totalDelta >= 0f ? "+" : "";
        
        list.Add($"Perceived Dwelling Warmth: {perceivedTemp:F1}°C ({sign}{totalDelta:F1}°C)");
        
        // The direct-flame line appears only above 0.05 °C.
        if (directWarmth > 0.05f) {
            list.Add($"Direct Radiant Flame: +{directWarmth:F1}°C ({telemetry.ActiveFiresCount} in line of sight)");
        }

        list.Add($"Surrounding Field (64 Rays): {telemetry.PieceRaysHit} Pieces, {telemetry.GroundRaysHit} Ground, {telemetry.AirRaysHit} Open Air");
        
        if (telemetry.PieceRaysHit > 0) {
            list.Add($"Visible Building Mass: Avg {telemetry.AveragePieceSurfaceTemp:F1}°C ({telemetry.PieceRaysHit}/64 field of view)");
        }
        if (telemetry.GroundRaysHit > 0) {
            list.Add($"Ground / Terrain Footing: {telemetry.GroundTemp:F1}°C ({telemetry.GroundRaysHit}/64 field of view)");
        }
        if (telemetry.AirRaysHit > 0) {
            list.Add($"Outdoor Open Air: {telemetry.OutdoorAirTemp:F1}°C ({telemetry.AirRaysHit}/64 field of view)");
        }
        
        // While relaxing, shows the remaining steps and the largest ΔT; otherwise reports
        // equilibrium.
        string cycleText = telemetry.IsCycleActive 
            ? $"Relaxing (step {telemetry.CycleStepsRemaining}, ΔT={telemetry.MaxDeltaT:F2}°C)" 
            : "Equilibrium Reached (Sleeping)";
        list.Add($"Building Skeleton: {telemetry.TotalNodes} total pieces in area ({cycleText})");

        return list;
    }

    /// <summary>
    /// Piecewise linear: 3.5 at −5 °C or below, −2.5 at 10 °C or above. Example: a base of 2.5
    /// gives t = 0.5 and an offset of 0.5.
    /// </summary>
    private static float GetGroundBiomeOffset(float baseTemp) {
        if (baseTemp <= -5f) return 3.5f;
        if (baseTemp >= 10f) return -2.5f;
        float t = (baseTemp - (-5f)) / (10f - (-5f));
        return Mathf.Lerp(3.5f, -2.5f, t);
    }

    /// <summary>
    /// One candidate heat source. Its Name is also what the tracked-source pass searches when
    /// deduplicating.
    /// </summary>
    private struct DiscoveredFire {
        public string Name;
        public float Warmth;
        public bool IsConvection;
    }
}
