/*
 * Exercises the survival tick, the ambient temperature calculator, fire warmth, gear insulation
 * and the body-warmth rate inside a simulated world. Each test starts a fresh world with
 * World.Start, drives frames with World.Run or the one-second Tick helper, and reads results from
 * SurvivalManager.CurrentState and its Breakdown. AssertRate pins the body model: one tick moves
 * warmth by rate × (ambient − body). Each multiplier (wind, wet, swimming, insulation, resting,
 * frost mead) is therefore checked as a factor on the base 0.005. Settings are changed directly on
 * ModConfig entries mid-test, and their effect shows on the next tick.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Example;
using VikingClimate.Features.Temperature;
using VikingClimate.UI;
using VikingLib.StatusEffects;
using Xunit;

namespace VikingClimate.Tests
{
    public class ClimateTests
    {
        /// <summary>
        /// Goes through the property on every read, so tests always see the state object the
        /// manager currently holds.
        /// </summary>
        private static SurvivalState S => SurvivalManager.CurrentState;

        // One 1 s frame; after the first one the survival tick fires on every call with dt exactly 1.
        private static void Tick() => World.Run(1f, 1f);

        /// <summary>
        /// Forces body warmth, runs one tick and returns the new value. The result is one step from
        /// the given start, whatever happened earlier.
        /// </summary>
        private static float Step(float body)
        {
            S.BodyWarmth = body;
            Tick();
            return S.BodyWarmth;
        }

        /// <summary>
        /// With dt fixed at 1, the new warmth must equal body + rate × (ambient − body) to three
        /// places. Example: body 22, ambient −6 and rate 0.005 give 22 + 0.005 × (−28) = 21.86.
        /// Ambient is read after the step, from the same tick.
        /// </summary>
        private static void AssertRate(float body, float rate)
        {
            float after = Step(body);
            Assert.Equal(body + rate * (S.AmbientTemperature - body), after, 3);
        }

        /// <summary>
        /// Builds a small stone piece 0.25 m above the given offset and attaches a Fireplace whose
        /// fuel never runs out.
        /// </summary>
        private static Fireplace Fire(string name, Vector3 offset)
        {
            Piece piece = Host.BuildPiece(name, World.Origin + offset + new Vector3(0f, 0.25f, 0f), new Vector3(0.3f, 0.3f, 0.3f), WearNTear.MaterialType.Stone);
            Fireplace fire = piece.gameObject.AddComponent<Fireplace>();
            fire.m_infiniteFuel = true;
            return fire;
        }

        /// <summary>
        /// The distance the tests expect warmth to use: from 0.35 m above the fire to 1.5 m above
        /// the player's standing point.
        /// </summary>
        private static float Dist(Fireplace fire) =>
            (fire.transform.position + Vector3.up * 0.35f - (World.Origin + Vector3.up * 1.5f)).magnitude;

        /// <summary>
        /// Expected radiant warmth is base × (1 − d/r)², and zero beyond r. Take a pit 3 m out at
        /// height 0.25: the offset is (3, −0.9, 0) and d ≈ 3.13. With base 16 and radius 7 the
        /// warmth is 16 × 0.553² ≈ 4.89.
        /// </summary>
        private static float Radiance(Fireplace fire, float baseWarmth, float radius)
        {
            float dist = Dist(fire);
            return dist > radius ? 0f : baseWarmth * Mathf.Pow(1f - dist / radius, 2f);
        }

        /// <summary>
        /// Makes a bare item with a display token and slot type. When a prefab name is given, it is
        /// attached as a "(Clone)" drop prefab, so lookups by prefab name can match it.
        /// </summary>
        private static ItemDrop.ItemData Item(string token, ItemDrop.ItemData.ItemType type, string prefab = null)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = token;
            item.m_shared.m_itemType = type;
            if (prefab != null)
            {
                item.m_dropPrefab = new GameObject(prefab + "(Clone)");
            }
            return item;
        }

        private static float Outdoor(Vector3 pos, bool dungeon, out AmbientThermalBreakdown b) =>
            AmbientTemperatureCalculator.CalculateOutdoorAmbient(pos, dungeon, out b);

        [Fact]
        public void J2_TickFeelsBiomeNightAndSnowInTheOpen()
        {
            // Mountain, snow, day fraction 0: the expected outdoor value sums biome −10, time of
            // day −4 and snow −2.5, the same terms the other ambient tests isolate.
            World.Start(Heightmap.Biome.Mountain, "Snow", 0f);
            Tick();
            Assert.Equal("Mountain", S.Breakdown.BiomeName);
            Assert.Equal(-10f - 4f - 2.5f, S.Breakdown.OutdoorAmbient, 3);
            Assert.Equal(S.Breakdown.OutdoorAmbient, S.AmbientTemperature, 3);
        }

        [Fact]
        public void J3_LitFireInSightWarmsThePlayerUntilPutOut()
        {
            World.Start(Heightmap.Biome.Mountain, "Clear", 0.5f);
            Fireplace fire = Fire("fire_pit", new Vector3(3f, 0f, 0f));
            // Two ticks, because the survival tick does not fire on the first frame.
            Tick();
            Tick();
            float expected = Radiance(fire, 16f, 7f);
            Assert.True(expected > 3f);
            Assert.Equal(expected, S.FireWarmth, 3);
            // Fire warmth is added straight onto the outdoor ambient to give the felt temperature.
            Assert.Equal(S.Breakdown.OutdoorAmbient + expected, S.AmbientTemperature, 3);
            Assert.True(S.IsNearFire);

            // Once the fire is out, the next tick drops fire warmth to exactly 0 rather than a
            // fading remainder.
            fire.SetOn(false);
            Tick();
            Assert.Equal(0f, S.FireWarmth);
            Assert.Equal(S.Breakdown.OutdoorAmbient, S.AmbientTemperature, 3);
        }

        [Fact]
        public void J4_BodyDriftsTowardFeltTemperatureAndEqualsItAsleep()
        {
            Player p = World.Start(Heightmap.Biome.Mountain, "Clear", 0.5f);
            Tick();
            float ambient = S.AmbientTemperature;
            Assert.Equal(-6f, ambient, 3);
            // Wind factor on the rate is 1 + intensity × 1.2, so intensity 0.5 gives the 1.6 used
            // in the body-rate test.
            float wind = 1f + EnvMan.instance.GetWindIntensity() * 1.2f;
            AssertRate(22f, 0.005f * wind);
            Assert.True(S.BodyWarmth < 22f && S.BodyWarmth > ambient);
            // Body warmth is kept in the player's custom data under a single key, and nothing else
            // is written there.
            Assert.Equal("VikingClimate_BodyWarmth", Assert.Single(p.m_customData).Key);

            // Asleep, the body takes the felt temperature in one tick and the velocity is zeroed.
            p.m_sleeping = true;
            Assert.Equal(ambient, Step(22f), 3);
            Assert.Equal(0f, S.TemperatureVelocity);
        }

        [Fact]
        public void J5_EquippedGearInsulatesAndFrostMeadIsSeenOnTheTick()
        {
            Player p = World.Start(Heightmap.Biome.Mountain, "Clear", 0.5f);
            // Wind is zeroed so the rate check isolates insulation.
            EnvMan.instance.SetWindIntensity(0f);
            p.EquipItem(Item("$item_chest_wolf", ItemDrop.ItemData.ItemType.Chest, "ArmorWolfChest"));
            p.EquipItem(Item("$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet));
            Tick();
            // Wolf chest plus leather helmet total 0.35, so the rate factor is 1 − 0.35 = 0.65.
            Assert.Equal(0.35f, S.InsulationRating, 3);
            Assert.False(S.HasFrostMead);
            AssertRate(22f, 0.005f * 0.65f);

            // The mead is added between ticks. AssertRate's own tick must see it, cutting the
            // factor from 0.65 to 0.05.
            p.GetSEMan().AddStatusEffect(ObjectDB.Make<StatusEffect>("MeadFrostResist"));
            AssertRate(22f, 0.005f * 0.05f);
            Assert.True(S.HasFrostMead);
        }

        [Fact]
        public void J28_MasterSwitchOffLeavesBodyVanillaColdAndHudAlone()
        {
            Player p = World.Start(Heightmap.Biome.Mountain, "SnowStorm", 0f);
            Tick();
            Tick();
            // With the mod on, the game's freezing effect is kept off and the thermometer HUD is
            // fully visible.
            Assert.False(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing));
            CanvasGroup hud = Object.FindObjectOfType<HUDThermometer>().GetComponent<CanvasGroup>();
            Assert.Equal(1f, hud.alpha);

            ModConfig.ModEnabled.Value = false;
            // Custom data is cleared so the empty check below proves nothing is written while
            // disabled. Warmth at −20 must stay untouched through 3 s of half-second frames.
            p.m_customData.Clear();
            S.BodyWarmth = -20f;
            World.Run(3f, 0.5f);
            Assert.Equal(-20f, S.BodyWarmth);
            Assert.Empty(p.m_customData);
            Assert.Null(StatusEffectRegistry.GetActive(p, "SE_Hypothermia"));
            Assert.True(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing));
            Assert.Equal(0f, hud.alpha);

            // Re-enabling must bring back the hypothermia effect and remove the game's freezing
            // effect within 2 s.
            ModConfig.ModEnabled.Value = true;
            World.Run(2f, 0.5f);
            Assert.NotNull(StatusEffectRegistry.GetActive(p, "SE_Hypothermia"));
            Assert.False(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing));
        }

        [Fact]
        public void Ambient_BlendAltitudeTimeDungeonDampingAndFreezeOverride()
        {
            World.Start(Heightmap.Biome.Mountain, "Rain", 0f);
            // A Meadows region of radius 10 centred on the player, blended with the surrounding
            // Mountain, changes the reported biome while the base is a weighted mix.
            WorldGenerator.instance.AddBiomeRegion(World.Origin, 10f, Heightmap.Biome.Meadows, 100f);

            float open = Outdoor(World.Origin, false, out AmbientThermalBreakdown b);
            Assert.Equal("Meadows", b.BiomeName);
            Assert.Equal(-2.5f, b.BiomeBaseTemp, 3); // Meadows centre weighted 4, Mountain rings 12
            Assert.Equal(0f, b.AltitudeDelta);
            // At day fraction 0 the time term is −4. Later in this test, 0.5 gives a total of 0
            // (so +4) and 0.75 gives −4 (so 0), with rain at −1.5 throughout.
            Assert.Equal(-4f, b.TimeOfDayDelta, 3);
            Assert.Equal(-1.5f, b.WeatherDelta);
            Assert.Equal(-8f, open, 3);

            Outdoor(World.Origin + Vector3.up * 70f, false, out b);
            Assert.Equal(-2f, b.AltitudeDelta, 3);

            // terrain height 100 at x,z, halved; no time or weather; ground offset +2.5 for a -2.5 base
            float dungeon = Outdoor(World.Origin + Vector3.down * 20f, true, out b);
            Assert.True(b.IsSubterranean);
            Assert.Equal(-1f, b.AltitudeDelta, 3);
            Assert.Equal(0f, b.TimeOfDayDelta);
            Assert.Equal(0f, b.WeatherDelta);
            Assert.Equal(2.5f, b.SubterraneanOffset, 3);
            // Underground total: base −2.5 + altitude −1 + ground offset +2.5 = −1. Time and
            // weather are dropped.
            Assert.Equal(-1f, dungeon, 3);

            EnvMan.instance.SetDayFraction(0.5f);
            Assert.Equal(0f, Outdoor(World.Origin, false, out b), 3);
            EnvMan.instance.SetDayFraction(0.75f);
            Assert.Equal(-4f, Outdoor(World.Origin, false, out b), 3);

            // The debug freeze returns the forced value unchanged both in the open and
            // underground, and zeroes the component terms.
            ModConfig.DebugFreezeAmbientTemp.Value = true;
            ModConfig.DebugForcedAmbientTemp.Value = -30f;
            Assert.Equal(-30f, Outdoor(World.Origin, false, out b));
            Assert.Equal(0f, b.TimeOfDayDelta);
            Assert.Equal(-30f, Outdoor(World.Origin, true, out b));
            Assert.Equal(0f, b.SubterraneanOffset);
        }

        [Fact]
        public void Ambient_SeasonKeysNeedSeasonModAndSetting_DampedUnderground()
        {
            World.Start(Heightmap.Biome.Mountain, "Clear", 0.25f);
            // The calculator caches whether a season mod is present in two private statics.
            // Resetting both forces a fresh check, and the finally block resets them again so the
            // registered test plugin does not affect other tests.
            FieldInfo checkedMod = typeof(AmbientTemperatureCalculator).GetField("_checkedSeasonMod", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo present = typeof(AmbientTemperatureCalculator).GetField("_seasonModPresent", BindingFlags.NonPublic | BindingFlags.Static);
            ZoneSystem.instance.SetGlobalKey("season_winter");
            try
            {
                checkedMod.SetValue(null, false);
                present.SetValue(null, false);
                // With the global key set but no season mod known, Mountain stays at −10 and the
                // season reads Default. Turning the setting on by itself changes nothing.
                Assert.Equal(-10f, Outdoor(World.Origin, false, out AmbientThermalBreakdown b), 3);
                Assert.Equal("Default", b.SeasonName);

                ModConfig.EnableSeasonIntegration.Value = true;
                Assert.Equal(-10f, Outdoor(World.Origin, false, out b), 3);

                checkedMod.SetValue(null, false);
                Chainloader.RegisterPlugin("test.seasons", "Seasons");
                // Winter applies only with the mod registered and the setting on: −10 − 8 = −18.
                // Underground the winter term is halved to −4, and the arithmetic backs out the
                // other underground terms to isolate it.
                Assert.Equal(-18f, Outdoor(World.Origin, false, out b), 3);
                Assert.Equal("Winter", b.SeasonName);
                Assert.Equal(-4f, Outdoor(World.Origin, true, out b) - 3.5f + 10f, 3); // half of -8 under ground

                ZoneSystem.instance.RemoveGlobalKey("season_winter");
                ZoneSystem.instance.SetGlobalKey("season_fall");
                // Fall adds −3.2 on Mountain but only −1.2 once the spot is Meadows (base 20, as
                // the season-off check shows), so the season term depends on the biome.
                Assert.Equal(-3.2f, Outdoor(World.Origin, false, out b) + 10f, 3);
                WorldGenerator.instance.AddBiomeRegion(World.Origin, 100f, Heightmap.Biome.Meadows);
                Assert.Equal(-1.2f, Outdoor(World.Origin, false, out b) - 20f, 3);

                ModConfig.EnableSeasonIntegration.Value = false;
                Assert.Equal(20f, Outdoor(World.Origin, false, out b), 3);
            }
            finally
            {
                Chainloader.PluginInfos.Remove("test.seasons");
                checkedMod.SetValue(null, false);
                present.SetValue(null, false);
            }
        }

        [Fact]
        public void Fire_LineOfSightReachTorchDiminishingReturnsAndCap()
        {
            Player p = World.Start(Heightmap.Biome.Mountain, "Clear", 0.5f);
            // Fire a is hidden behind a wall, and the fire 7.5 m out is about 7.55 m from the
            // chest point, beyond the 7 m reach.
            Fireplace a = Fire("fire_pit", new Vector3(3f, 0f, 0f));
            Host.BuildPiece("wood_wall", World.Origin + new Vector3(1.5f, 1.5f, 0f), new Vector3(0.2f, 3f, 3f), WearNTear.MaterialType.Wood);
            Fire("fire_pit", new Vector3(0f, 0f, 7.5f));
            Tick();
            Tick();
            Assert.Equal(0f, S.FireWarmth); // one behind a wall, one out of reach

            Fireplace b = Fire("fire_pit", new Vector3(-3f, 0f, 0f));
            Fireplace c = Fire("fire_pit", new Vector3(0f, 0f, -3f));
            p.EquipItem(Item("$item_torch", ItemDrop.ItemData.ItemType.Torch));
            Tick();
            float w = Radiance(b, 16f, 7f);
            Assert.True(w > 3f);
            // The strongest source counts fully, the second half and the third a quarter. Fires b
            // and c are the same distance away, so both give w, and the torch's 3 ranks third
            // because w exceeds 3.
            Assert.Equal(w + 0.5f * w + 0.25f * 3f, S.FireWarmth, 3);
            Assert.Equal(3, S.Breakdown.FireSources.Count);

            p.m_swimming = true;
            Tick();
            // Swimming removes only the torch term, leaving the two fires at w + 0.5w.
            Assert.Equal(1.5f * w, S.FireWarmth, 3); // no torch warmth while swimming
            p.m_swimming = false;

            // Six bonfires on a 1 m circle round the player push the sum past the limit, and the
            // warmth is held at 40.
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI / 3f;
                Fire("bonfire", new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            }
            Tick();
            Assert.Equal(40f, S.FireWarmth);
            Assert.Equal(S.Breakdown.OutdoorAmbient + 40f, S.AmbientTemperature, 3);
        }

        [Fact]
        public void Fire_GraphModeTakesShelteredWarmth_FallbackModeAggregatesFiresWithConvectionInShelter()
        {
            Player p = World.Start(Heightmap.Biome.Mountain, "Clear", 0.5f);
            EnvMan.instance.SetWindIntensity(0.5f);
            Fireplace fire = World.Hut(p);
            Tick();
            Tick();
            Assert.True(S.IsInShelter);
            Assert.Equal("Dwelling Thermal Mass", S.Breakdown.FireSourceDescription);

            ModConfig.ThermalMassSimulationMode.Value = ThermalMassMode.Fallback;
            Tick();
            // Expected fallback convection in shelter is 16 × 0.7 × a linear falloff over 16 m.
            // The test requires it to beat radiance at the same distance.
            float convection = 16f * 0.7f * (1f - Dist(fire) / 16f);
            Assert.True(convection > Radiance(fire, 16f, 7f));
            Assert.Equal("Campfire Convection", S.Breakdown.FireSourceDescription);
            Assert.Equal(convection, S.FireWarmth, 3);
            Assert.Equal(S.Breakdown.OutdoorAmbient + S.FireWarmth, S.AmbientTemperature, 3);
            Assert.True(S.IsInShelter);
            // Shelter removes the wind factor even with intensity 0.5 set.
            Assert.Equal(1f, S.WindMultiplier);
        }

        [Fact]
        public void Insulation_OnlyEquippedGearCountsOnceCappedAndFrostMeadByName()
        {
            Player p = World.Start();
            // The token says leather helmet but the drop prefab is the wolf chest, and the 0.30
            // result shows the prefab name decides. The same item added to the inventory, an
            // unequipped lox cape and an equipped sword add nothing.
            var wolf = Item("$item_helmet_leather", ItemDrop.ItemData.ItemType.Chest, "ArmorWolfChest");
            p.EquipItem(wolf);
            p.GetInventory().AddItem(wolf);
            p.GetInventory().AddItem(Item("$item_cape_lox", ItemDrop.ItemData.ItemType.Shoulder));
            p.EquipItem(Item("$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, "SwordIron"));
            Assert.Equal(0.30f, GearInsulationRegistry.CalculatePlayerInsulation(p, out bool mead), 3); // prefab name wins over token
            Assert.False(mead);

            p.EquipItem(Item("$item_legs_wolf", ItemDrop.ItemData.ItemType.Legs));
            p.EquipItem(Item("$item_cape_ash", ItemDrop.ItemData.ItemType.Shoulder));
            p.EquipItem(Item("$item_helmet_drake", ItemDrop.ItemData.ItemType.Helmet));
            // Legs, cape and helmet push the sum to 0.90, where the total is held.
            Assert.Equal(0.90f, GearInsulationRegistry.CalculatePlayerInsulation(p, out _), 3);

            SEMan se = p.GetSEMan();
            // Each of these status effect names marks frost mead on its own. Each is removed again
            // by name hash before the next one is tried.
            foreach (string name in new[] { "Potion_frostresist", "FrostResist", "MeadFrostResist" })
            {
                se.AddStatusEffect(ObjectDB.Make<StatusEffect>(name));
                GearInsulationRegistry.CalculatePlayerInsulation(p, out mead);
                Assert.True(mead, name);
                se.RemoveStatusEffect(name.GetStableHashCode());
            }

            // An SE_Stats effect counts only when its frost modifier is Resistant; a Normal frost
            // modifier does not.
            var weak = ObjectDB.Make<SE_Stats>("Warmth");
            weak.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Normal });
            se.AddStatusEffect(weak);
            GearInsulationRegistry.CalculatePlayerInsulation(p, out mead);
            Assert.False(mead);
            var resist = ObjectDB.Make<SE_Stats>("CustomFrostPotion");
            resist.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
            se.AddStatusEffect(resist);
            GearInsulationRegistry.CalculatePlayerInsulation(p, out mead);
            Assert.True(mead);
        }

        [Fact]
        public void BodyRate_SwimOverWet_WindOnlyInOpen_InsulationOnlyCooling()
        {
            Player p = World.Start(Heightmap.Biome.Mountain, "Clear", 0.5f);
            EnvMan.instance.SetWindIntensity(0.5f);
            Tick();
            // Wind 0.5 gives factor 1.6 in the open.
            AssertRate(22f, 0.005f * 1.6f);

            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
            AssertRate(22f, 0.005f * 1.6f * 2f);
            p.m_swimming = true;
            // Swimming replaces the wet ×2 with ×3 instead of stacking on it.
            AssertRate(22f, 0.005f * 1.6f * 3f);
            Assert.Equal(3f, S.WetMultiplier);
            p.m_swimming = false;
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet);

            p.EquipItem(Item("$item_chest_wolf", ItemDrop.ItemData.ItemType.Chest));
            AssertRate(22f, 0.005f * 1.6f * 0.7f);
            // Insulation (0.3 here, factor 0.7) only slows cooling. A body below ambient warms at
            // the uninsulated rate, and the multiplier reads 1.
            AssertRate(-30f, 0.005f * 1.6f);
            Assert.Equal(1f, S.InsulationMultiplier);

            p.m_inInterior = true;
            // Indoors the wind factor falls to 1, leaving base × insulation.
            AssertRate(22f, 0.005f * 0.7f);
            Assert.Equal(1f, S.WindMultiplier);
        }

        [Fact]
        public void BodyRate_SnapsWithinTolerance_NeverOvershoots()
        {
            World.Start(Heightmap.Biome.Mountain, "Clear", 0.5f);
            Tick();
            float ambient = S.AmbientTemperature;
            // A 0.04 gap snaps to ambient in one tick and zeroes the velocity, while 0.06 is
            // outside the tolerance.
            Assert.Equal(ambient, Step(ambient + 0.04f));
            Assert.Equal(0f, S.TemperatureVelocity);
            Assert.NotEqual(ambient, Step(ambient + 0.06f));

            // Rate 1 with elasticity 2 would carry the body past ambient in one step. The result
            // stops at ambient whether it starts above or below.
            ModConfig.BaseCoolingRate.Value = 1f;
            ModConfig.ThermalGradientElasticity.Value = 2f;
            Assert.Equal(ambient, Step(22f));
            Assert.True(S.TemperatureVelocity < -100f);
            Assert.Equal(ambient, Step(ambient - 20f));
        }

        [Fact]
        public void BodyRate_RestingSpeedsReversionOnlyTowardComfort()
        {
            Player p = World.Start(Heightmap.Biome.Meadows, "Clear", 0.5f);
            World.Hut(p);
            World.Run(4f, 1f);
            Assert.True(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting));
            Assert.True(S.AmbientTemperature > 10f);
            // While resting, with ambient above 10 and the body at 5, the rate is multiplied by 25
            // because the body is reverting toward comfort.
            AssertRate(5f, 0.005f * 25f);
            Assert.True(S.IsReverting);

            ModConfig.DebugFreezeAmbientTemp.Value = true;
            // Forcing ambient to 60 makes warming from 30 a move away from comfort. The rate
            // returns to base even though resting still holds.
            ModConfig.DebugForcedAmbientTemp.Value = 60f;
            Tick();
            Assert.True(S.AmbientTemperature > 30f);
            AssertRate(30f, 0.005f);
            Assert.True(S.IsResting);
            Assert.False(S.IsReverting);
        }
    }
}
