/*
 * Drives the thermal status system through the test World and checks what the player sees. One
 * test confirms that a given body warmth leaves exactly one tier effect active, with its stat
 * modifiers and damage. Others cover how warmth and the death flag persist in custom data across
 * save, reload, death and sleep, and that the game's own Cold and Freezing reach only non-local
 * players. Most tests pin ambient and body to one value with Hold, advance time with World.Run,
 * then read effects, stats and hit counters. Settings are changed live through ModConfig and take
 * effect without a restart.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Example;
using VikingClimate.Features.Temperature;
using VikingLib.StatusEffects;
using VikingLib.Stats;
using VikingLib.UI;
using Xunit;
using TS = VikingClimate.Features.Temperature.ThermalStatusEffects;

namespace VikingClimate.Tests
{
    public class StatusTests
    {
        /// <summary>
        /// Custom-data keys the plugin writes; the tests read them directly to check what a save
        /// would contain.
        /// </summary>
        private const string WarmthKey = "VikingClimate_BodyWarmth";
        private const string DeathKey = "VikingClimate_DeathReset";

        /// <summary>
        /// Freezes ambient at temp and puts the body at the same value, so the temperature tick
        /// leaves warmth where it is and the tier stays fixed.
        /// </summary>
        private static void Hold(float temp)
        {
            ModConfig.DebugFreezeAmbientTemp.Value = true;
            ModConfig.DebugForcedAmbientTemp.Value = temp;
            SurvivalManager.CurrentState.BodyWarmth = temp;
        }

        /// <summary>
        /// Returns the names of all active tier effects, so comparing the whole array also proves
        /// no second tier is active.
        /// </summary>
        private static string[] Tiers(Player p) =>
            p.GetSEMan().GetStatusEffects().OfType<VikingStatusEffect>().Select(e => e.Definition.Name).ToArray();

        /// <summary>
        /// Passes 1 as the base value, so an unmodified stat reads 1 and 0.90 means a 10 percent
        /// cut.
        /// </summary>
        private static float Stat(Player p, StatType stat) => CharacterStatManager.GetValue(p, stat, 1f);

        private static bool Has(Character c, int hash) => c.GetSEMan().HaveStatusEffect(hash);

        // Saves the player, drops it, and spawns a new local player loaded from the save, as a game restart does.
        private static Player Reload(Player old, System.Action<Player> edit = null)
        {
            var pkg = new ZPackage();
            old.Save(pkg);
            Object.DestroyImmediate(old.gameObject);
            // Resets warmth to 22 before loading, so any restored value must come from the save
            // and not from state left by the old player.
            SurvivalManager.CurrentState.BodyWarmth = 22f;
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            go.transform.position = World.Origin;
            Player p = go.AddComponent<Player>();
            p.Load(new ZPackage(pkg.GetArray()));
            // edit runs between Load and OnSpawned, so a test can change custom data as if the
            // save had held it when the spawn logic reads it.
            edit?.Invoke(p);
            p.OnSpawned();
            return p;
        }

        [Fact]
        public void J6_EachWarmthBandAppliesItsTierWithModifiersAndExtremesHurt()
        {
            Player p = World.Start();
            // Each row gives a warmth inside one tier, one stat that tier changes with its
            // expected multiplier, and its damage per hit; only Hypothermia and Catastrophic
            // Scorching hurt.
            var cases = new (float t, string id, StatType stat, float value, float dps)[]
            {
                (15f, TS.ChillyId, StatType.StaminaRegen, 0.90f, 0f),
                (5f, TS.BitterColdId, StatType.DamagePhysical, 0.80f, 0f),
                (-5f, TS.NumbingFrostId, StatType.AttackSpeed, 0.85f, 0f),
                (-20f, TS.HypothermiaId, StatType.StaminaRegen, 0.30f, 1.5f),
                (30f, TS.WarmId, StatType.RunSpeed, 0.95f, 0f),
                (40f, TS.HeatExhaustionId, StatType.WalkSpeed, 0.80f, 0f),
                (50f, TS.SevereHyperthermiaId, StatType.AttackSpeed, 0.65f, 0f),
                (60f, TS.CatastrophicScorchingId, StatType.JogSpeed, 0.50f, 2.0f),
            };
            foreach (var c in cases)
            {
                // Health is refilled so the one-health floor can't suppress damage, and the
                // counters are sampled so only this row's hits count.
                p.m_health = 100f;
                int hits = p.m_hitCount;
                float taken = p.m_totalDamageTaken;
                Hold(c.t);
                World.Run(2f, 0.5f);
                Assert.Equal(new[] { c.id }, Tiers(p));
                Assert.Equal(c.value, Stat(p, c.stat), 3);
                // Every hit in this row must deal exactly the tier's rate, e.g. 1.5 per hit for
                // Hypothermia; for a zero rate both sides are 0.
                Assert.Equal(c.dps * (p.m_hitCount - hits), p.m_totalDamageTaken - taken, 3);
                Assert.Equal(c.dps > 0f, p.m_hitCount > hits);
            }
        }

        [Fact]
        public void J7_DebuffSettingChangeAndServerSyncRebuildActiveModifiers()
        {
            Player p = World.Start();
            Hold(15f);
            World.Run(1f, 0.5f);
            Assert.Equal(0.90f, Stat(p, StatType.StaminaRegen), 3);

            // With no tick in between, the new settings must already show on the live effect: a
            // -0.5 regen modifier reads 0.50, and the 0.5 multiplier also covers elemental damage.
            ModConfig.ChillyStaminaRegenModifier.Value = -0.5f;
            ModConfig.ChillyDamageMultiplier.Value = 0.5f;
            Assert.Equal(0.50f, Stat(p, StatType.StaminaRegen), 3);
            Assert.Equal(0.50f, Stat(p, StatType.DamageElemental), 3);

            // Stale modifiers on the live effect are rebuilt by the sync hook alone.
            CharacterStatManager.RemoveModifiersByOwner(p, StatusEffectRegistry.GetActive(p, TS.ChillyId));
            Assert.Equal(1f, Stat(p, StatType.StaminaRegen), 3);
            SynchronizationManager.RaiseConfigurationSynchronized(true);
            Assert.Equal(0.50f, Stat(p, StatType.StaminaRegen), 3);
            // The rebuilt set also includes physical damage at the new multiplier, and the tier
            // effect itself was neither replaced nor doubled.
            Assert.Equal(0.50f, Stat(p, StatType.DamagePhysical), 3);
            Assert.Equal(new[] { TS.ChillyId }, Tiers(p));
        }

        [Fact]
        public void J8_WarmthIsSavedAndRestoredAndDeathRespawnStartsAtLocalAmbient()
        {
            Player p = World.Start();
            SurvivalManager.CurrentState.BodyWarmth = 12.34f;
            p = Reload(p);
            // Warmth is stored as text with two decimals, so 12.34 round-trips exactly through the
            // reload.
            Assert.Equal("12.34", p.m_customData[WarmthKey]);
            Assert.Equal(12.34f, SurvivalManager.CurrentState.BodyWarmth, 3);

            // Death only sets the "1" flag; warmth is changed at the next spawn.
            p.OnDeath();
            Assert.Equal("1", p.m_customData[DeathKey]);
            // Ambient is computed at the same origin the player stands on, which is the value the
            // respawn must adopt.
            float ambient = AmbientTemperatureCalculator.CalculateOutdoorAmbient(World.Origin);
            p.OnSpawned();
            Assert.Equal(ambient, SurvivalManager.CurrentState.BodyWarmth, 3);
            // Guards that ambient differs from the pre-death warmth; otherwise the respawn check
            // could pass without any reset.
            Assert.NotEqual(12.34f, ambient, 1);
            Assert.False(p.m_customData.ContainsKey(DeathKey));
            // After the flag is consumed, the new warmth is saved with invariant culture and two
            // decimals.
            Assert.Equal(ambient.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), p.m_customData[WarmthKey]);
        }

        [Fact]
        public void J9_NativeColdAndFreezingNeverReachLocalPlayerButRemoteGetsThem()
        {
            // A cold biome and environment in which the game applies Cold; the remote player 30
            // units away shows that it does.
            Player p = World.Start(Heightmap.Biome.Mountain, "Snow");
            Player remote = Host.SpawnPlayer(World.Origin + new Vector3(30f, 0f, 0f));
            World.Run(1f, 0.5f);
            Assert.False(Has(p, SEMan.s_statusEffectCold));
            Assert.True(Has(remote, SEMan.s_statusEffectCold));

            // SnowStorm brings the native Freezing, which must also be withheld from the local
            // player only.
            EnvMan.instance.SetEnvironment("SnowStorm");
            World.Run(1f, 0.5f);
            Assert.False(Has(p, SEMan.s_statusEffectFreezing));
            Assert.True(Has(remote, SEMan.s_statusEffectFreezing));
        }

        [Fact]
        public void J14_LyingDownAndWakingSnapBodyToAmbientAndSave()
        {
            Player p = World.Start();
            Hold(10f);
            // The body is set apart from the held ambient of 10 so the snap on lying down is
            // visible.
            SurvivalManager.CurrentState.BodyWarmth = 30f;
            p.SetSleeping(true);
            Assert.Equal(10f, SurvivalManager.CurrentState.BodyWarmth, 3);
            Assert.Equal("10.00", p.m_customData[WarmthKey]);

            // Ambient changes while asleep, and waking snaps the body again to the new 3 and saves
            // "3.00".
            ModConfig.DebugForcedAmbientTemp.Value = 3f;
            p.SetSleeping(false);
            Assert.Equal(3f, SurvivalManager.CurrentState.BodyWarmth, 3);
            Assert.Equal("3.00", p.m_customData[WarmthKey]);
        }

        [Fact]
        public void J21_GlossaryPanelGetsSurvivalSectionWithDwellingComfort()
        {
            Player p = World.Start();
            // Lights the hut's fire and runs long enough for the dwelling to be evaluated; the
            // panel then reports comfort level 3 with the fire pit counted in the Fire group.
            World.Hut(p).SetOn(true);
            World.Run(3f, 0.5f);
            string text = CharacterStatsGlossaryPanel.BuildText(p);
            Assert.Contains("[ SURVIVAL & ENVIRONMENT ]", text);
            Assert.Contains($"Body Warmth</b>: <color=#81C784>+{SurvivalManager.CurrentState.BodyWarmth:F1}°C", text);
            Assert.Contains("Heat Transfer Rate", text);
            Assert.Contains("Moisture / Wetness", text);
            Assert.Contains("Gear Cold Insulation", text);
            Assert.Contains("Ambient Feels-Like", text);
            Assert.Contains("Biome Base (Meadows)", text);
            Assert.Contains("Dwelling Comfort</b>: <color=yellow>Level 3", text);
            Assert.Contains("fire_pit: +1 (Group: Fire)", text);
            // A player other than the local one gets empty panel text.
            Assert.Equal("", CharacterStatsGlossaryPanel.BuildText(Host.SpawnPlayer(World.Origin)));
        }

        [Fact]
        public void J22_WetSlowsJogAndRunOnly()
        {
            Player p = World.Start();
            World.Run(0.5f, 0.5f);
            Assert.Equal(1f, Stat(p, StatType.JogSpeed), 3);
            // Rain applies the game's Wet effect, which slows jog and run to 0.95 and leaves
            // walking at 1.
            EnvMan.instance.SetEnvironment("Rain");
            World.Run(0.5f, 0.5f);
            Assert.True(Has(p, SEMan.s_statusEffectWet));
            Assert.Equal(0.95f, Stat(p, StatType.JogSpeed), 3);
            Assert.Equal(0.95f, Stat(p, StatType.RunSpeed), 3);
            Assert.Equal(1f, Stat(p, StatType.WalkSpeed), 3);
        }

        [Fact]
        public void TierEdgesAreStrictAndFollowCustomComfortBand()
        {
            World.Start();
            // Tier edges are exclusive: with the default band, 18 and 26 are neutral while 17.9
            // and 26.1 already enter Chilly and Warm; the deeper edges at 8, 0, -12, 35, 45 and 55
            // keep the value on the edge in the milder tier.
            string T(float w) => TemperatureSystem.EvaluateThermalStatusTier(w);
            Assert.Null(T(18f));
            Assert.Equal(TS.ChillyId, T(17.9f));
            Assert.Equal(TS.ChillyId, T(8f));
            Assert.Equal(TS.BitterColdId, T(7.9f));
            Assert.Equal(TS.BitterColdId, T(0f));
            Assert.Equal(TS.NumbingFrostId, T(-0.1f));
            Assert.Equal(TS.NumbingFrostId, T(-12f));
            Assert.Equal(TS.HypothermiaId, T(-12.1f));
            Assert.Null(T(26f));
            Assert.Equal(TS.WarmId, T(26.1f));
            Assert.Equal(TS.WarmId, T(35f));
            Assert.Equal(TS.HeatExhaustionId, T(35.1f));
            Assert.Equal(TS.HeatExhaustionId, T(45f));
            Assert.Equal(TS.SevereHyperthermiaId, T(45.1f));
            Assert.Equal(TS.SevereHyperthermiaId, T(55f));
            Assert.Equal(TS.CatastrophicScorchingId, T(55.1f));

            // Widening the band to 5..40 doesn't move the other edges: 4.9 skips Chilly and lands
            // in Bitter Cold because it is below 8, and 40.1 lands in Heat Exhaustion because it
            // is above 35.
            ModConfig.ComfortMinTemp.Value = 5f;
            ModConfig.ComfortMaxTemp.Value = 40f;
            Assert.Null(T(5f));
            Assert.Null(T(40f));
            Assert.Equal(TS.BitterColdId, T(4.9f));
            Assert.Equal(TS.HeatExhaustionId, T(40.1f));
            // Raising the minimum to 20 makes 19.9 Chilly, though it was neutral under the default
            // band.
            ModConfig.ComfortMinTemp.Value = 20f;
            Assert.Equal(TS.ChillyId, T(19.9f));
        }

        [Fact]
        public void OneTierAtATime_OldTierAndItsModifiersLeaveBeforeTheNext()
        {
            Player p = World.Start();
            Hold(15f);
            World.Run(1f, 0.5f);
            // Moving from Chilly to Bitter Cold replaces the effect; stamina regen of 0.70 rather
            // than 0.63 (0.90 x 0.70) shows Chilly's modifier was removed first.
            Hold(5f);
            World.Run(1f, 0.5f);
            Assert.Equal(new[] { TS.BitterColdId }, Tiers(p));
            Assert.Equal(0.70f, Stat(p, StatType.StaminaRegen), 3);
            Assert.Equal(0.80f, Stat(p, StatType.DamagePhysical), 3);

            // Back inside the comfort band, no tier remains and no modifier owned by a tier effect
            // is left.
            Hold(22f);
            World.Run(1f, 0.5f);
            Assert.Empty(Tiers(p));
            Assert.DoesNotContain(CharacterStatManager.GetModifiers(p), m => m.Owner is VikingStatusEffect);
        }

        [Fact]
        public void ExtremeTierDamage_NoneAtOneHealthOrZeroRate_EachTierUsesItsOwnRate()
        {
            Player p = World.Start();
            Hold(-20f);
            // At one health the hypothermia tick deals no damage and registers no hit, though the
            // tier stays active.
            p.m_health = 1f;
            World.Run(2f, 0.5f);
            Assert.Equal(0, p.m_hitCount);
            Assert.Equal(TS.HypothermiaId, Tiers(p).Single());

            p.m_health = 100f;
            // A zero rate also suppresses hits while the tier stays on.
            ModConfig.HypothermiaDamageRate.Value = 0f;
            World.Run(2f, 0.5f);
            Assert.Equal(0, p.m_hitCount);

            // Scorching uses its own rate of 2 per hit, unaffected by the zeroed hypothermia rate.
            Hold(60f);
            World.Run(2f, 0.5f);
            Assert.True(p.m_hitCount > 0);
            Assert.Equal(2f * p.m_hitCount, p.m_totalDamageTaken, 3);

            int hits = p.m_hitCount;
            // Swapping the rates while scorching: restoring hypothermia's rate adds nothing, and
            // the zero hyperthermia rate stops further hits.
            ModConfig.HypothermiaDamageRate.Value = 1.5f;
            ModConfig.HyperthermiaDamageRate.Value = 0f;
            World.Run(2f, 0.5f);
            Assert.Equal(hits, p.m_hitCount);

            Hold(-20f);
            // From 1.2 health a 1.5 hit would go below 1, yet health ends at exactly 1.
            p.m_health = 1.2f;
            World.Run(2f, 0.5f);
            Assert.Equal(1f, p.m_health, 3);
        }

        [Fact]
        public void SavedWarmth_LegacyKeyFallback_AndOnlyExactOneFlagsDeath()
        {
            Player p = World.Start();
            // Without the current key, the legacy "VikingSurvival_BodyWarmth" value is loaded.
            p = Reload(p, q => { q.m_customData.Remove(WarmthKey); q.m_customData["VikingSurvival_BodyWarmth"] = "7.5"; });
            Assert.Equal(7.5f, SurvivalManager.CurrentState.BodyWarmth, 3);

            // The reloaded player saved the current key, which takes precedence over a conflicting
            // legacy value.
            p = Reload(p, q => q.m_customData["VikingSurvival_BodyWarmth"] = "1");
            Assert.Equal(7.5f, SurvivalManager.CurrentState.BodyWarmth, 3);

            // Only the exact string "1" counts as a death flag; "true" is ignored and the saved
            // warmth is kept.
            p = Reload(p, q => q.m_customData[DeathKey] = "true");
            Assert.Equal(7.5f, SurvivalManager.CurrentState.BodyWarmth, 3);

            float ambient = AmbientTemperatureCalculator.CalculateOutdoorAmbient(World.Origin);
            // With the flag at "1", the spawn sets warmth to the origin's outdoor ambient and
            // removes the flag.
            p = Reload(p, q => q.m_customData[DeathKey] = "1");
            Assert.Equal(ambient, SurvivalManager.CurrentState.BodyWarmth, 3);
            Assert.False(p.m_customData.ContainsKey(DeathKey));
        }

        [Fact]
        public void DeathFlagSurvivesSaveAndReload_AndIsConsumedOnce()
        {
            Player p = World.Start();
            SurvivalManager.CurrentState.BodyWarmth = -8f;
            p.OnDeath();
            // Clears the in-memory pending flag so only the flag persisted in custom data can
            // trigger the reset after reload.
            SurvivalManager.PendingDeathRespawn = false;
            p = Reload(p);
            float ambient = AmbientTemperatureCalculator.CalculateOutdoorAmbient(World.Origin);
            Assert.Equal(ambient, SurvivalManager.CurrentState.BodyWarmth, 3);

            // The previous spawn consumed the flag, so this reload restores the saved 11.
            SurvivalManager.CurrentState.BodyWarmth = 11f;
            p = Reload(p);
            Assert.Equal(11f, SurvivalManager.CurrentState.BodyWarmth, 3);
        }

        [Fact]
        public void BedRespawn_StructureTemperatureInGraphModeOutdoorAmbientOtherwise()
        {
            Player p = World.Start();
            Hold(10f);
            // Structure temperatures are frozen at 30, apart from the ambient 10, so the two
            // respawn sources give different readings.
            ModConfig.DebugFreezeStructureTemps.Value = true;
            ModConfig.DebugForcedStructureTemp.Value = 30f;
            World.Hut(p);
            // Builds a bed inside the hut and gives it the player as owner.
            Piece bed = Host.BuildPiece("bed", World.Origin + new Vector3(-1.5f, 0.3f, 0f), new Vector3(1f, 0.5f, 2f), WearNTear.MaterialType.Wood, p);
            bed.gameObject.AddComponent<Bed>().SetOwner(p);

            p.OnDeath();
            p.OnSpawned();
            Assert.Equal(30f, SurvivalManager.CurrentState.BodyWarmth, 1);

            // In Fallback mode the structure temperature is not used, and respawn takes the
            // outdoor ambient of 10.
            ModConfig.ThermalMassSimulationMode.Value = ThermalMassMode.Fallback;
            p.OnDeath();
            p.OnSpawned();
            Assert.Equal(10f, SurvivalManager.CurrentState.BodyWarmth, 3);
        }

        [Fact]
        public void NativeColdBlockedOnBothAddPaths_ExistingOneClearedByPostfix_RemoteAndDisabledUntouched()
        {
            Player p = World.Start();
            Player remote = Host.SpawnPlayer(World.Origin + new Vector3(30f, 0f, 0f));
            StatusEffect freezing = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFreezing);
            // Both add paths, by hash and by effect object, return null for Cold and Freezing on
            // the local player, while Wet and the remote player are unaffected.
            Assert.Null(p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectCold));
            Assert.Null(p.GetSEMan().AddStatusEffect(freezing));
            Assert.NotNull(p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet));
            Assert.NotNull(remote.GetSEMan().AddStatusEffect(freezing));

            EnvMan.instance.SetEnvironment("SnowStorm");
            // With the mod disabled the native effects are added normally, which leaves both on
            // the player for the postfix check below.
            ModConfig.ModEnabled.Value = false;
            Assert.NotNull(p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectCold));
            Assert.NotNull(p.GetSEMan().AddStatusEffect(freezing));
            ModConfig.ModEnabled.Value = true;
            // In a snowstorm the game keeps an existing Freezing; only the postfix takes it off.
            p.UpdateEnvStatusEffects(0.1f);
            Assert.False(Has(p, SEMan.s_statusEffectCold));
            Assert.False(Has(p, SEMan.s_statusEffectFreezing));
        }
    }
}
