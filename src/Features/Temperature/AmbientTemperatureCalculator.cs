using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Features.Temperature.Services;

namespace VikingClimate.Features.Temperature;

/// <summary>
/// Calculates the ambient environmental temperature for a player based on
/// biome, time-of-day, altitude, weather, and season.
/// Values are calibrated to feel physically plausible rather than maximally accurate.
/// </summary>
public static class AmbientTemperatureCalculator
{
    /// <summary>
    /// These offsets are in the XZ plane, with the Vector2 y used as world z, and they are fixed at
    /// 25 m and 50 m for every sample.
    /// </summary>
    private static readonly Vector2[] s_innerOffsets = new Vector2[8];
    private static readonly Vector2[] s_outerOffsets = new Vector2[8];

    private static bool _checkedSeasonMod = false;
    private static bool _seasonModPresent = false;

    static AmbientTemperatureCalculator()
    {
        float radiusInner = 25f;
        float angleStep = Mathf.PI / 4f; // 45 degrees
        for (int i = 0; i < 8; i++)
        {
            float angle = i * angleStep;
            s_innerOffsets[i] = new Vector2(Mathf.Cos(angle) * radiusInner, Mathf.Sin(angle) * radiusInner);
        }

        float radiusOuter = 50f;
        // The outer ring is rotated half a step, so its points fall between the inner spokes and
        // the two rings cover 16 distinct bearings.
        float angleOffsetOuter = Mathf.PI / 8f; // 22.5 degrees
        for (int i = 0; i < 8; i++)
        {
            float angle = (i * angleStep) + angleOffsetOuter;
            s_outerOffsets[i] = new Vector2(Mathf.Cos(angle) * radiusOuter, Mathf.Sin(angle) * radiusOuter);
        }
    }

    /// <summary>
    /// Returns the total ambient temperature at the player's position in °C.
    /// Also populates the breakdown so the HUD can show source attribution.
    /// </summary>
    public static float Calculate(Player player, out AmbientThermalBreakdown breakdown)
    {
        // The default 0.5 s step is what the thermal graph relaxes by on this overload.
        return Calculate(player, 0.5f, out breakdown);
    }

    /// <summary>
    /// Calculates the raw outdoor ambient temperature at a specific world position,
    /// containing environment and biome baselines but completely disregarding any
    /// nearby fires, camp network warmth, body metabolism, or clothing insulation.
    /// </summary>
    public static float CalculateOutdoorAmbient(Vector3 pos, bool inDungeon = false)
    {
        return CalculateOutdoorAmbient(pos, inDungeon, out _);
    }

    /// <summary>
    /// Calculates the raw outdoor ambient temperature at a specific world position,
    /// containing environment and biome baselines with full source attribution
    /// exposed inside the provided breakdown.
    /// </summary>
    public static float CalculateOutdoorAmbient(Vector3 pos, bool inDungeon, out AmbientThermalBreakdown breakdown)
    {
        breakdown = default;
        // Without an environment manager there is nothing to sample, so a fixed 20 °C is returned
        // with "None" labels.
        if (EnvMan.instance == null)
        {
            breakdown.BiomeName = "None";
            breakdown.WeatherName = "None";
            breakdown.SeasonName = "None";
            return 20.0f;
        }

        breakdown.IsSubterranean = inDungeon;

        // 1. Biome base temperature with seamless edge blending
        Heightmap.Biome foundBiome;
        float biomeBase = SampleBlendedBiomeBaseTemp(pos, out foundBiome);
        breakdown.BiomeName = foundBiome.ToString();
        breakdown.BiomeBaseTemp = biomeBase;

        // 2. Altitude: ~-1 °C per 35 m above 30 m
        float altitude = (inDungeon && WorldGenerator.instance != null) ? WorldGenerator.instance.GetHeight(pos.x, pos.z) : pos.y;
        // Inside a dungeon the height is the terrain surface at x,z, not the player's y, so how
        // deep the interior sits does not matter.
        float altitudeDelta = 0f;
        if (altitude > 30f)
            altitudeDelta = -Mathf.Max(0f, (altitude - 30f) / 35f);
        // For example, 100 m gives −2 °C, halved to −1 °C underground.
        if (inDungeon) altitudeDelta *= 0.5f; // Dungeons are thermally buffered
        breakdown.AltitudeDelta = altitudeDelta;

        // 3. Time of day: ±4 °C swing around the biome base
        float dayFrac = EnvMan.instance.GetDayFraction();
        // At dayFrac 0 this gives −4 °C. At 0.25 and 0.75 it gives 0, and at 0.5 it peaks at +4
        // °C. Interiors get no swing at all.
        float timeDelta = inDungeon ? 0f : 4f * Mathf.Sin((dayFrac - 0.25f) * Mathf.PI * 2f);
        breakdown.TimeOfDayDelta = timeDelta;

        // 4. Current weather override (weather has real physical impact)
        var env = EnvMan.instance.GetCurrentEnvironment();
        // With no environment the name is reported as "Clear" and the weather delta is 0.
        string envName = env != null ? env.m_name : "Clear";
        breakdown.WeatherName = envName;
        float weatherDelta = inDungeon ? 0f : GetWeatherDelta(env);
        breakdown.WeatherDelta = weatherDelta;

        // 5. Season via Season mod (optional soft dependency)
        var season = GetSeasonDelta(foundBiome, out string seasonName);
        if (inDungeon) season *= 0.5f; // Deep underground is tightly buffered from seasonal swings
        breakdown.SeasonName = seasonName;
        breakdown.SeasonDelta = season;

        // 6. Wind chill: compute exposed wind speed
        float windIntensity = inDungeon ? 0f : EnvMan.instance.GetWindIntensity();
        // Stored for display only, scaled ×50 into km/h.
        breakdown.RawWindSpeedKmh = windIntensity * 50f;
        breakdown.WindChillDelta = 0.0f; // Wind chill is not added to the ambient total

        // Subterranean base (at ground level—no fires or body loss counted)
        float groundOffset = inDungeon ? GetGroundBiomeOffset(biomeBase) : 0f;
        breakdown.SubterraneanOffset = groundOffset;

        float total = biomeBase + groundOffset + altitudeDelta + timeDelta + weatherDelta
                      + season;

        // Forced temperature debug override
        if (ModConfig.DebugFreezeAmbientTemp != null && ModConfig.DebugFreezeAmbientTemp.Value)
        {
            float forced = ModConfig.DebugForcedAmbientTemp != null ? ModConfig.DebugForcedAmbientTemp.Value : 15f;
            total = forced;
            breakdown.BiomeBaseTemp = forced;
            breakdown.AltitudeDelta = 0f;
            breakdown.TimeOfDayDelta = 0f;
            breakdown.WeatherDelta = 0f;
            breakdown.SeasonDelta = 0f;
            breakdown.SubterraneanOffset = 0f;
        }

        breakdown.OutdoorAmbient = total;
        return total;
    }

    /// <summary>
    /// Calculates the total perceived player temperature, combining outdoor ambient,
    /// dynamic multi-area dwelling thermal mass (hybrid graph), and fire sources.
    /// </summary>
    public static float Calculate(Player player, float dt, out AmbientThermalBreakdown breakdown)
    {
        // This is the same 20 °C fallback as the outdoor calculation, used when there is no player
        // or environment manager.
        if (player == null || EnvMan.instance == null)
        {
            breakdown = default;
            breakdown.BiomeName = "None";
            breakdown.WeatherName = "None";
            breakdown.SeasonName = "None";
            return 20.0f;
        }

        var pos = player.transform.position;
        bool inDungeon = player.InInterior();
        bool inShelter = player.InShelter();

        float total = CalculateOutdoorAmbient(pos, inDungeon, out breakdown);
        breakdown.IsSheltered = inShelter;

        float biomeBase = breakdown.BiomeBaseTemp;
        float altitudeDelta = breakdown.AltitudeDelta;
        float season = breakdown.SeasonDelta;

        // Hybrid Outdoor Settlement Simulation
        if (!inDungeon && ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.StructuralGraph)
        {
            float groundOffset = GetGroundBiomeOffset(biomeBase);
            // Ground temperature keeps half the altitude and season terms. Time of day and weather
            // do not reach it.
            float subAltitudeDelta = altitudeDelta * 0.5f;
            float subSeasonDelta = season * 0.5f;

            float groundTemp = biomeBase + groundOffset + subAltitudeDelta + subSeasonDelta;
            if (ModConfig.DebugFreezeAmbientTemp != null && ModConfig.DebugFreezeAmbientTemp.Value)
            {
                // Under the debug freeze the ground follows the forced total, so the graph sees
                // one uniform temperature.
                groundTemp = total;
            }
            breakdown.GroundTemperature = groundTemp;

            // 1. Incrementally relax dwellings
            ThermalGraphManager.Instance.Update(dt, player, total);

            // 2. Query surrounding structure warmth and direct fire warmth
            ThermalGraphTelemetry graphTelemetry;
            float directWarmth = 0f;
            float structureWarmth = 0f;
            float perceivedTemp = ThermalGraphManager.Instance.GetPlayerWarmth(player, pos, total, groundTemp, dt, out directWarmth, out structureWarmth, out graphTelemetry);

            // Show unified "Dwelling Heat" source if sheltered under roof or near graph fires
            bool showDwellingHeat = inShelter || ThermalGraphManager.Instance.IsPlayerSheltered;
            breakdown.IsSheltered = showDwellingHeat;
            if (showDwellingHeat)
            {
                // Stored as a difference so OutdoorAmbient + FireWarmthDelta still equals the
                // returned perceived temperature.
                float dwellingWarmth = perceivedTemp - total;
                breakdown.IsDwellingHeatActive = graphTelemetry.IsActive;
                breakdown.FireWarmthDelta = dwellingWarmth;
                breakdown.FireSourceDescription = "Dwelling Thermal Mass";
                breakdown.FireSources = FormatGraphFireSources(perceivedTemp, directWarmth, structureWarmth, graphTelemetry);
                // Returning here skips CalculateFireWarmth, so in this path the graph's result is
                // the only fire warmth. Nearby fires are not added a second time.
                return perceivedTemp; // Return perceived temperature immediately
            }
        }

        // 7. Fire warmth from nearby sources (linear distance ramps, dynamic equipped fire sources)
        float fireWarmth = CalculateFireWarmth(player, pos, inShelter, out string fireDesc, out List<string> fireSources);
        // This resets the flags set above when the graph path ran but did not return; shelter
        // stays as the player's own, which the graph path only reaches when it is false.
        breakdown.IsSheltered = inShelter;
        breakdown.IsDwellingHeatActive = false;
        breakdown.FireWarmthDelta = fireWarmth;
        breakdown.FireSourceDescription = fireDesc;
        breakdown.FireSources = fireSources;

        return total + fireWarmth;
    }

    // ── Biome temperatures ────────────────────────────────────────────────────

    /// <summary>
    /// Samples the ambient biome temperature using a weighted 17-point spatial blending ring.
    /// Eliminates hard biome boundary artifacts by interpolating the temperature across
    /// a 25m–50m radius.
    /// </summary>
    private static float SampleBlendedBiomeBaseTemp(Vector3 pos, out Heightmap.Biome primaryBiome)
    {
        primaryBiome = GetBiomeAt(pos);

        // Center point has high weight (4.0)
        float weightedTempSum = 4.0f * GetBiomeBaseTemp(primaryBiome);
        float totalWeight = 4.0f;

        // 8 radial points at 25m (Inner ring, weight 1.0)
        for (int i = 0; i < 8; i++)
        {
            Vector3 samplePos = new Vector3(pos.x + s_innerOffsets[i].x, pos.y, pos.z + s_innerOffsets[i].y);
            Heightmap.Biome b = GetBiomeAt(samplePos);
            weightedTempSum += 1.0f * GetBiomeBaseTemp(b);
            totalWeight += 1.0f;
        }

        // 8 radial points at 50m (Outer ring, weight 0.5)
        for (int i = 0; i < 8; i++)
        {
            Vector3 samplePos = new Vector3(pos.x + s_outerOffsets[i].x, pos.y, pos.z + s_outerOffsets[i].y);
            Heightmap.Biome b = GetBiomeAt(samplePos);
            weightedTempSum += 0.5f * GetBiomeBaseTemp(b);
            totalWeight += 0.5f;
        }

        // The weights sum to 16 (4 + 8×1.0 + 8×0.5), so an area of one biome returns that biome's
        // base exactly. For example, a Meadows centre (20) with every ring point in Mountain (−10)
        // gives (80 − 80 − 40) / 16 = −2.5 °C.
        return weightedTempSum / totalWeight;
    }

    private static Heightmap.Biome GetBiomeAt(Vector3 point)
    {
        // Falls back to the heightmap lookup when no world generator exists.
        if (WorldGenerator.instance != null)
            return WorldGenerator.instance.GetBiome(point);
        
        return Heightmap.FindBiome(point);
    }

    private static float GetBiomeBaseTemp(Heightmap.Biome biome)
    {
        // Biomes not listed here get 18 °C.
        return biome switch
        {
            Heightmap.Biome.Meadows    => 20f,   // temperate but not hot
            Heightmap.Biome.BlackForest=> 14f,   // cool, always overcast, dense canopy
            Heightmap.Biome.Swamp      => 16f,   // humid
            Heightmap.Biome.Ocean      => 16f,   // open water
            Heightmap.Biome.Plains     => 26f,   // sun-exposed flatlands
            Heightmap.Biome.AshLands   => 48f,   // scorching volcanic ground
            Heightmap.Biome.Mountain   => -10f,  // genuinely cold peaks
            Heightmap.Biome.DeepNorth  => -23f,  // extreme frozen climate
            Heightmap.Biome.Mistlands  => 12f,   // overcast mists
            _                          => 18f    // Default
        };
    }

    // ── Weather effects ───────────────────────────────────────────────────────

    private static float GetWeatherDelta(EnvSetup env)
    {
        if (env == null) return 0f;

        string name = env.m_name.ToLowerInvariant();

        // Only the first match counts and deltas never stack. "blizzard" is tested before "snow"
        // and "thunder" before "rain", so a thunderstorm with rain gets −2.0. The environment tags
        // are consulted only when no name matches.
        if (name.Contains("blizzard")) return -4.0f;
        if (name.Contains("snow"))     return -2.5f;
        if (name.Contains("thunder"))  return -2.0f;
        if (name.Contains("rain"))     return -1.5f;
        if (name.Contains("fog") || name.Contains("mist")) return -0.5f;

        // Fallback to standard environment tags
        if (env.m_isFreezing) return -3.0f;
        if (env.m_isCold)     return -1.5f;
        if (env.m_isWet)      return -1.0f;

        return 0f;
    }

    // ── Season (soft integration with Season mod) ─────────────────────────────

    public static bool IsSeasonModInstalled()
    {
        // This is tested before the cache, so the config switch takes effect at once in either
        // direction.
        if (ModConfig.EnableSeasonIntegration != null && !ModConfig.EnableSeasonIntegration.Value)
            return false;

        // The scan runs once, as soon as PluginInfos is available, and the result is cached for
        // the session. Any plugin whose key contains "season" in any case counts.
        if (!_checkedSeasonMod && Chainloader.PluginInfos != null)
        {
            _checkedSeasonMod = true;
            foreach (var kvp in Chainloader.PluginInfos)
            {
                if (kvp.Key.ToLowerInvariant().Contains("season"))
                {
                    _seasonModPresent = true;
                    break;
                }
            }
        }
        return _seasonModPresent;
    }

    private static float GetSeasonDelta(Heightmap.Biome biome, out string seasonName)
    {
        seasonName = "Default";
        
        if (ModConfig.EnableSeasonIntegration != null && !ModConfig.EnableSeasonIntegration.Value)
        {
            return 0f;
        }

        // Base seasonal temp delta (like a -1.0 to 0.6 raw multiplier)
        float baseDelta = 0f;

        if (IsSeasonModInstalled() && ZoneSystem.instance != null)
        {
            // Check if global keys for seasons are active
            if (ZoneSystem.instance.GetGlobalKey("season_winter"))
            {
                seasonName = "Winter";
                baseDelta = -1.0f;
            }
            else if (ZoneSystem.instance.GetGlobalKey("season_fall") || ZoneSystem.instance.GetGlobalKey("season_autumn"))
            {
                seasonName = "Autumn";
                baseDelta = -0.4f;
            }
            else if (ZoneSystem.instance.GetGlobalKey("season_summer"))
            {
                seasonName = "Summer";
                baseDelta = 0.6f;
            }
            else if (ZoneSystem.instance.GetGlobalKey("season_spring"))
            {
                seasonName = "Spring";
                baseDelta = 0.0f;
            }
        }

        // Spring and "no key set" both end here with 0. Spring still reports its name.
        if (Mathf.Abs(baseDelta) < 0.001f)
        {
            return 0f;
        }

        // Scale multiplier based on biome (Meadows mildest, Swamp/BlackForest moderate, others strongest)
        float multiplier;
        switch (biome)
        {
            case Heightmap.Biome.Meadows:
                multiplier = 3.0f;
                break;
            case Heightmap.Biome.Swamp:
            case Heightmap.Biome.BlackForest:
                multiplier = 5.0f;
                break;
            default:
                multiplier = 8.0f;
                break;
        }

        // For example, winter in Mountain gives −1.0 × 8 = −8 °C, and summer in Meadows gives 0.6
        // × 3 = 1.8 °C.
        return baseDelta * multiplier;
    }

    // ── Fire / shelter warmth ─────────────────────────────────────────────────

    /// <summary>
    /// Calculates warmth from a held torch, nearby fires and heat areas, and tracked smelters:
    /// radiance falls off quadratically within line of sight, convection linearly while sheltered,
    /// sources add with diminishing returns, and the total is capped at +40°C.
    /// </summary>
    private static float CalculateFireWarmth(Player player, Vector3 playerPos, bool inShelter, out string fireDesc, out List<string> fireSources)
    {
        fireSources = new List<string>();
        var discoveredFires = new List<DiscoveredFire>();

        // 1. Check player's equipped torch (extracted into separate dynamic fire source)
        bool holdingLitTorch = IsHoldingLitTorch(player);
        // The torch is added when outdoors, or in Fallback mode even when sheltered.
        bool allowTorchWarmth = !inShelter || ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.Fallback;
        
        if (holdingLitTorch && allowTorchWarmth)
        {
            discoveredFires.Add(new DiscoveredFire
            {
                Name = "Equipped Torch",
                Warmth = 3.0f,
                IsConvection = false
            });
        }

        // 2. Check nearby EffectAreas (campfires, bonfires, smelters, standing torches, etc.)
        var effectAreas = EffectArea.GetAllAreas();
        if (effectAreas != null && effectAreas.Count > 0)
        {
            var playerWarmthPos = playerPos + Vector3.up * 1.5f;
            // Only these layers can block line of sight.
            int losLayer = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

            for (int i = 0; i < effectAreas.Count; i++)
            {
                var area = effectAreas[i];
                if (area == null) continue;

                // Filter for Heat (1) or Fire (2) effect areas
                if (((int)area.m_type & 1) == 0 && ((int)area.m_type & 2) == 0) continue;

                // Exclude player's own status effect area or child areas
                if (area.GetComponentInParent<Player>() != null) continue;
                // This skips areas carried by any player, and areas under this player's own
                // transform.
                if (area.transform.IsChildOf(player.transform)) continue;

                // Resolve Fireplace or Smelter references (which host the effect area on campfires/bonfires/smelters)
                var fireplace = area.GetComponentInParent<Fireplace>();
                if (fireplace != null)
                {
                    if (!ThermalMaterialDatabase.IsFireplaceLit(fireplace)) continue;
                }

                var smelter = area.GetComponentInParent<Smelter>();
                if (smelter != null)
                {
                    // Skip windmill-driven smelters and smelters that are not running
                    bool hasWindmill = smelter.m_windmill != null;
                    // A smelter with a windmill reference never radiates here, whether or not it
                    // is running.
                    if (hasWindmill || !ThermalMaterialDatabase.IsSmelterActive(smelter)) continue;
                }

                // Determine base warmth and radius based on piece/area type
                float baseWarmth = 16f;
                float thermalRadius = 7.0f;
                string customTag = "Campfire";

                string areaObjName = "";
                if (fireplace != null)
                {
                    areaObjName = fireplace.gameObject.name.ToLowerInvariant();
                }
                else if (smelter != null)
                {
                    areaObjName = (smelter.m_name ?? smelter.gameObject.name).ToLowerInvariant();
                }
                else
                {
                    var pieceParent = area.GetComponentInParent<Piece>();
                    areaObjName = pieceParent != null ? pieceParent.gameObject.name : area.gameObject.name;
                    areaObjName = areaObjName.ToLowerInvariant();
                }

                // The first substring match wins. The specific names are tested before the generic
                // "fire"/"camp" check, and a name matching nothing keeps the campfire defaults set
                // above.
                if (areaObjName.Contains("blastfurnace"))
                {
                    baseWarmth = 28f;
                    thermalRadius = 10.0f;
                    customTag = "Blast Furnace";
                }
                else if (areaObjName.Contains("smelter"))
                {
                    baseWarmth = 24f;
                    thermalRadius = 9.0f;
                    customTag = "Smelter";
                }
                else if (areaObjName.Contains("kiln"))
                {
                    baseWarmth = 22f;
                    thermalRadius = 8.5f;
                    customTag = "Charcoal Kiln";
                }
                else if (areaObjName.Contains("hearth"))
                {
                    baseWarmth = 24f;
                    thermalRadius = 9.0f;
                    customTag = "Hearth";
                }
                else if (areaObjName.Contains("bonfire"))
                {
                    baseWarmth = 28f;
                    thermalRadius = 11.0f;
                    customTag = "Bonfire";
                }
                else if (areaObjName.Contains("brazier"))
                {
                    baseWarmth = 6f;
                    thermalRadius = 5.0f;
                    customTag = "Brazier";
                }
                else if (areaObjName.Contains("torch") || areaObjName.Contains("sconce"))
                {
                    baseWarmth = 3f;
                    thermalRadius = 4.0f;
                    customTag = "Standing Torch";
                }
                else if (areaObjName.Contains("fire") || areaObjName.Contains("camp"))
                {
                    baseWarmth = 16f;
                    thermalRadius = 7.0f;
                    customTag = "Campfire";
                }

                // The fire point is lifted 0.35 m and the player point 1.5 m, so the ray runs
                // roughly chest to flame rather than along the ground.
                Vector3 diff = (area.transform.position + Vector3.up * 0.35f) - playerWarmthPos;
                float dist = diff.magnitude;

                // 1. Direct Radiance
                float radianceWarmth = 0f;
                if (dist <= thermalRadius)
                {
                    // A hit blocks warmth only if it is not the same fireplace, not under the same
                    // root object, and more than 0.4 m short of the fire. This stops the fire's
                    // own mesh from shading itself.
                    bool hasLOS = true;
                    if (Physics.Raycast(playerWarmthPos, diff.normalized, out RaycastHit hit, dist, losLayer))
                    {
                        var hitFireplace = hit.collider.GetComponentInParent<Fireplace>();
                        if (!(hitFireplace != null && hitFireplace == fireplace)
                            && area.transform.root != hit.collider.transform.root
                            && hit.distance < dist - 0.4f)
                        {
                            hasLOS = false;
                        }
                    }

                    if (hasLOS)
                    {
                        float f = Mathf.Clamp01(dist / thermalRadius);
                        // The falloff is quadratic, reaching zero at the radius. For example, a
                        // campfire (16, 7 m) at 3.5 m gives 16 × 0.25 = 4 °C.
                        radianceWarmth = baseWarmth * Mathf.Pow(1f - f, 2f);
                    }
                }

                // 2. Enclosed Convection
                float convectionWarmth = 0f;
                if (inShelter && dist <= 16f)
                {
                    float f2 = Mathf.Clamp01(dist / 16f);
                    // The falloff is linear to 16 m at 70% strength. For example, base 16 at 8 m
                    // gives 16 × 0.7 × 0.5 = 5.6 °C.
                    convectionWarmth = baseWarmth * 0.7f * (1f - f2);
                }

                // Pick the higher of the two warmth sources
                float warmth = Mathf.Max(radianceWarmth, convectionWarmth);
                // Contributions this small are dropped so that sources near their edge do not add
                // list entries.
                if (warmth <= 0.01f)
                    continue;

                bool isConvection = convectionWarmth > radianceWarmth;
                discoveredFires.Add(new DiscoveredFire
                {
                    Name = isConvection ? customTag + " Convection" : customTag + " Radiance",
                    Warmth = warmth,
                    IsConvection = isConvection
                });
            }
        }

        // 3. Check custom tracked ThermalGraph vertices (e.g. Blast Furnaces, Smelters)
        var activeHeatSources = ThermalGraphManager.Instance.TrackedHeatSources;
        if (activeHeatSources != null && activeHeatSources.Count > 0)
        {
            var playerWarmthPos = playerPos + Vector3.up * 1.5f;
            int losLayer = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

            for (int i = 0; i < activeHeatSources.Count; i++)
            {
                var src = activeHeatSources[i];
                // Sources without a SmelterRef are skipped, so this pass only adds smelter-type
                // vertices.
                if (src == null || !src.IsActive || src.SmelterRef == null || src.GameObject == null) continue;

                // Skip if it is already added as an EffectArea (prevent double counting)
                bool alreadyAdded = false;
                for (int a = 0; a < discoveredFires.Count; a++)
                {
                    if (discoveredFires[a].Name.Contains(src.DisplayName))
                    {
                        alreadyAdded = true;
                        break;
                    }
                }
                if (alreadyAdded) continue;

                string sourceName = src.DisplayName;

                // Determine base warmth and threshold
                float sourceBaseWarmth = 22f;
                float sourceThermalRadius = 8.5f;
                string smelterTag = sourceName.ToLowerInvariant();
                // "blast" is tested first because blast furnace names may also contain "smelter".
                if (smelterTag.Contains("blast")) { sourceBaseWarmth = 28f; sourceThermalRadius = 10.0f; }
                else if (smelterTag.Contains("smelter")) { sourceBaseWarmth = 24f; sourceThermalRadius = 9.0f; }

                Vector3 diff = src.Position - playerWarmthPos;
                float dist = diff.magnitude;

                // 1. Direct Radiance
                float radianceWarmth = 0f;
                if (dist <= sourceThermalRadius)
                {
                    bool hasLOS = true;
                    if (Physics.Raycast(playerWarmthPos, diff.normalized, out RaycastHit hit, dist, losLayer))
                    {
                        // Any collider under the source's own transform, or within 0.4 m of it,
                        // does not block.
                        if (!hit.collider.transform.IsChildOf(src.Transform) && hit.distance < dist - 0.4f)
                        {
                            hasLOS = false;
                        }
                    }

                    if (hasLOS)
                    {
                        float f = Mathf.Clamp01(dist / sourceThermalRadius);
                        radianceWarmth = sourceBaseWarmth * Mathf.Pow(1f - f, 2f);
                    }
                }

                // 2. Enclosed Convection
                float convectionWarmth = 0f;
                if (inShelter && dist <= 16f)
                {
                    float f2 = Mathf.Clamp01(dist / 16f);
                    convectionWarmth = sourceBaseWarmth * 0.7f * (1f - f2);
                }

                // Pick the higher of the two warmth sources
                float warmth = Mathf.Max(radianceWarmth, convectionWarmth);
                if (warmth <= 0.01f) continue;

                bool isConvection = convectionWarmth > radianceWarmth;
                discoveredFires.Add(new DiscoveredFire
                {
                    Name = isConvection ? sourceName + " Convection" : sourceName + " Radiance",
                    Warmth = warmth,
                    IsConvection = isConvection
                });
            }
        }

        if (discoveredFires.Count == 0)
        {
            fireDesc = "";
            return 0f;
        }

        // Sort fires by warmth descending to prioritize strongest sources
        discoveredFires.Sort((a, b) => b.Warmth.CompareTo(a.Warmth));

        // Apply diminishing returns: 100%, 50%, 25%, 10%, etc.
        float totalWarmth = 0.0f;
        // Every source after the third gets 10%. For example, warmths 12, 8, 4, 2 contribute 12 +
        // 4 + 1 + 0.2 = 17.2 °C.
        for (int i = 0; i < discoveredFires.Count; i++)
        {
            var fire = discoveredFires[i];
            float multiplier;
            switch (i)
            {
                case 0: multiplier = 1.0f; break;
                case 1: multiplier = 0.5f; break;
                case 2: multiplier = 0.25f; break;
                default: multiplier = 0.1f; break;
            }

            float contribution = fire.Warmth * multiplier;
            totalWarmth += contribution;

            string sign = contribution >= 0f ? "+" : "";
            fireSources.Add($"{fire.Name}: {sign}{contribution:F1}°C");
        }

        // Cap total fire warmth at a realistic +40°C max
        float capped = Mathf.Min(40f, totalWarmth);

        if (discoveredFires.Count == 1)
        {
            fireDesc = discoveredFires[0].Name;
            return capped;
        }
        else
        {
            fireDesc = $"{discoveredFires.Count} Fire Sources";
            return capped;
        }
    }

    /// <summary>
    /// Returns true if the player is currently holding a lit torch.
    /// </summary>
    private static bool IsHoldingLitTorch(Player player)
    {
        // Swimming cancels torch warmth even when a torch is held.
        if (player == null || player.IsSwimming()) return false;

        var rightItem = player.RightItem;
        if (rightItem != null)
        {
            // A torch is recognised by item type or by "torch" in its name. Either hand counts,
            // and the right hand is checked first.
            if (rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch || rightItem.m_shared.m_name.ToLowerInvariant().Contains("torch"))
            {
                return true;
            }
        }

        var leftItem = player.LeftItem;
        if (leftItem != null)
        {
            if (leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch || leftItem.m_shared.m_name.ToLowerInvariant().Contains("torch"))
            {
                return true;
            }
        }

        return false;
    }

    private static List<string> FormatGraphFireSources(float perceivedTemp, float directWarmth, float structureWarmth, ThermalGraphTelemetry telemetry)
    {
        var list = new List<string>();

        float totalWarmth = directWarmth + structureWarmth;
        string sign = totalWarmth >= 0f ? "+" : "";
        list.Add($"Perceived Dwelling Warmth: {perceivedTemp:F1}°C ({sign}{totalWarmth:F1}°C)");

        if (directWarmth > 0.05f)
        {
            list.Add($"Direct Radiant Flame: +{directWarmth:F1}°C ({telemetry.ActiveFiresCount} in line of sight)");
        }

        // The three ray counts are shown with 64 as their total.
        list.Add($"Surrounding Field (64 Rays): {telemetry.PieceRaysHit} Pieces, {telemetry.GroundRaysHit} Ground, {telemetry.AirRaysHit} Open Air");

        if (telemetry.PieceRaysHit > 0)
        {
            list.Add($"Visible Building Mass: Avg {telemetry.AveragePieceSurfaceTemp:F1}°C ({telemetry.PieceRaysHit}/64 field of view)");
        }
        if (telemetry.GroundRaysHit > 0)
        {
            list.Add($"Ground / Terrain Footing: {telemetry.GroundTemp:F1}°C ({telemetry.GroundRaysHit}/64 field of view)");
        }
        if (telemetry.AirRaysHit > 0)
        {
            list.Add($"Outdoor Open Air: {telemetry.OutdoorAirTemp:F1}°C ({telemetry.AirRaysHit}/64 field of view)");
        }

        string cycleStatus = telemetry.IsCycleActive
            ? $"Relaxing (step {telemetry.CycleStepsRemaining}, ΔT={telemetry.MaxDeltaT:F2}°C)"
            : "Equilibrium Reached (Sleeping)";
        list.Add($"Building Skeleton: {telemetry.TotalNodes} total pieces in area ({cycleStatus})");

        return list;
    }

    /// <summary>
    /// Warm biomes keep the ground cooler than the surface.
    /// Cold biomes keep the ground warmer than the surface.
    /// </summary>
    private static float GetGroundBiomeOffset(float baseTemp)
    {
        if (baseTemp <= -5f) return 3.5f;
        if (baseTemp >= 10f) return -2.5f;

        // The ramp is linear between −5 and 10 °C, so there is no jump at either end. For example,
        // a base of 2.5 gives blend 0.5 and an offset of 0.5 °C.
        float blend = (baseTemp - -5f) / 15f;
        return Mathf.Lerp(3.5f, -2.5f, blend);
    }

    private struct DiscoveredFire
    {
        public string Name;
        public float Warmth;
        public bool IsConvection;
    }
}
