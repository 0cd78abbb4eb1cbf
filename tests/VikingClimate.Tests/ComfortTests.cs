/*
 * Checks the patched resting, comfort and bed rules around a small hut built by World.Hut. Most
 * tests start from ColdFireHut, whose fire is out, so any resting comes from shelter and
 * temperature alone. World.Run advances frames, and status effects are read from the player's
 * SEMan. Resting appears between 2 and 3 s of unbroken good conditions, and several tests check
 * that a single bad frame restarts that timer. ModConfig switches are flipped mid-test to compare
 * the mod's rules with the game's own.
 */
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Example;
using VikingClimate.Features.Temperature;
using VikingClimate.Patches;
using Xunit;

namespace VikingClimate.Tests
{
    public class ComfortTests
    {
        private static bool Has(Player p, int hash) => p.GetSEMan().HaveStatusEffect(hash);

        private static bool Resting(Player p) => Has(p, SEMan.s_statusEffectResting);

        // A second outdoors first resets the shared resting timer and the ambient new pieces start from.
        private static Player ColdFireHut(out Fireplace fire)
        {
            Player p = World.Start();
            World.Run(1.1f);
            fire = World.Hut(p);
            fire.SetOn(false);
            return p;
        }

        private static Piece Comfort(Player p, string name, Vector3 offset, int comfort, Piece.ComfortGroup group)
        {
            // Places a furniture piece built by the player, with the given comfort value and
            // group.
            Piece piece = Host.BuildPiece(name, World.Origin + offset, new Vector3(0.8f, 0.5f, 0.8f), WearNTear.MaterialType.Wood, p);
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_comfort = comfort;
            piece.m_comfortGroup = group;
            return piece;
        }

        /// <summary>
        /// A bare Bed placed inside the hut, 1.5 m from the centre and just above the floor.
        /// </summary>
        private static Bed Bed()
        {
            var go = new GameObject("bed");
            go.transform.position = World.Origin + new Vector3(-1.5f, 0.2f, 0f);
            return go.AddComponent<Bed>();
        }

        [Fact]
        public void J10_WarmClosedShelterWithoutFireGivesRestingAfterTheDelay()
        {
            Player p = ColdFireHut(out _);
            // Inspects the patched IL of UpdateEnvStatusEffects: it must call
            // EvaluateRestingCondition and contain no And opcode.
            var evaluate = AccessTools.Method(typeof(PlayerPatches.Player_UpdateEnvStatusEffects_Patch), "EvaluateRestingCondition");
            var il = PatchProcessor.GetCurrentInstructions(AccessTools.Method(typeof(Player), nameof(Player.UpdateEnvStatusEffects)));
            Assert.Contains(il, ci => ci.opcode == OpCodes.Call && Equals(ci.operand, evaluate));
            Assert.DoesNotContain(il, ci => ci.opcode == OpCodes.And);

            // Resting is not granted at 2 s but is by 3 s, and the unlit fire gives no campfire
            // effect.
            World.Run(2f);
            Assert.False(Resting(p));
            World.Run(1f);
            Assert.True(Resting(p));
            Assert.False(Has(p, SEMan.s_statusEffectCampFire));
        }

        [Fact]
        public void J11_ComfortCountsTheWholeConnectedBuildingInBothOverloads()
        {
            Player p = ColdFireHut(out _);
            Host.BuildPiece("wood_floor_annex", World.Origin + new Vector3(9f, -0.1f, 0f), new Vector3(12f, 0.2f, 6f), WearNTear.MaterialType.Wood, p);
            Comfort(p, "bed", new Vector3(13f, 0.25f, 0f), 2, Piece.ComfortGroup.Bed);
            Comfort(p, "banner", new Vector3(0f, 0.5f, 8f), 1, Piece.ComfortGroup.Banner);
            // One more second lets the new pieces be found before comfort is counted.
            World.Run(1f);

            // base 1 + shelter 1 + fire pit 1 + the bed 13 m away on the annex; the banner outside is not counted
            Assert.Equal(5, SE_Rested.CalculateComfortLevel(p));
            // The position overload must give the same 5 as the player overload.
            Assert.Equal(5, SE_Rested.CalculateComfortLevel(true, p.transform.position));
        }

        [Fact]
        public void J12_BedInAClosedHutNeedsNoFire()
        {
            Player p = ColdFireHut(out _);
            World.Run(1f);
            // Interact succeeds and the player sleeps without the no-fire message, although the
            // fire is out.
            Assert.True(Bed().Interact(p));
            Assert.True(p.IsSleeping());
            Assert.DoesNotContain("$msg_bednofire", p.m_messages);
        }

        [Fact]
        public void J13_RestingSetsTheRestedDelayFromTheSetting()
        {
            Player p = ColdFireHut(out _);
            ModConfig.RestedDelaySeconds.Value = 7f;
            World.Run(3f);
            // The resting effect's delay comes from the setting when the effect is created, and
            // rested arrives between 6 and 7.5 s later.
            var cozy = (SE_Cozy)p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectResting);
            Assert.Equal(7f, cozy.m_delay);
            World.Run(6f, 0.25f);
            Assert.False(Has(p, SEMan.s_statusEffectRested));
            World.Run(1.5f, 0.25f);
            Assert.True(Has(p, SEMan.s_statusEffectRested));

            // After the setting drops to 2 the effect is recreated, and the test pins its delay at
            // 5 rather than 2.
            ModConfig.RestedDelaySeconds.Value = 2f;
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectResting);
            World.Run(0.1f);
            Assert.Equal(5f, ((SE_Cozy)p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectResting)).m_delay);
        }

        [Fact]
        public void RestingTimerResetsOnSensedBurningAndWetOutsideAHeatArea()
        {
            Player p = ColdFireHut(out Fireplace fire);
            SEMan se = p.GetSEMan();
            // Builds up 2 s of resting time and breaks it for one 0.1 s frame. It then checks that
            // 2 s more is not enough and 3 s is, which shows the timer restarted.
            void FailOneFrame(System.Action set, System.Action clear)
            {
                World.Run(2f);
                set();
                World.Run(0.1f);
                Assert.False(Resting(p));
                clear();
                World.Run(2f);
                Assert.False(Resting(p));
                World.Run(1f);
                Assert.True(Resting(p));
            }

            FailOneFrame(() => p.m_sensed = true, () => p.m_sensed = false);
            FailOneFrame(() => se.AddStatusEffect(SEMan.s_statusEffectBurning), () => se.RemoveStatusEffect(SEMan.s_statusEffectBurning));
            FailOneFrame(() => se.AddStatusEffect(SEMan.s_statusEffectWet), () => se.RemoveStatusEffect(SEMan.s_statusEffectWet));

            // With the fire lit, being wet no longer blocks resting, and the wet effect stays on.
            fire.SetOn(true);
            se.AddStatusEffect(SEMan.s_statusEffectWet);
            World.Run(3f);
            Assert.True(Has(p, SEMan.s_statusEffectWet));
            Assert.True(Resting(p));
        }

        [Fact]
        public void ShelterRestingUsesTheWidestOfRestingAndComfortBounds()
        {
            Player p = ColdFireHut(out _);
            World.Run(1.5f);
            float a = SurvivalManager.CurrentState.AmbientTemperature;
            // Both ranges sit 2 to 6 above ambient, so ambient is outside them and there is no
            // resting.
            ModConfig.RestingMinTemp.Value = a + 2f;
            ModConfig.RestingMaxTemp.Value = a + 6f;
            ModConfig.ComfortMinTemp.Value = a + 2f;
            ModConfig.ComfortMaxTemp.Value = a + 6f;
            World.Run(3.5f);
            Assert.False(Resting(p));

            // neither range holds the ambient, but the span from the lower minimum to the higher maximum does
            ModConfig.ComfortMinTemp.Value = a - 6f;
            ModConfig.ComfortMaxTemp.Value = a - 2f;
            World.Run(3f);
            Assert.True(Resting(p));
        }

        [Fact]
        public void OutdoorsAFireCountsOnlyWhileSitting()
        {
            Player p = World.Start();
            // An outdoor fire pit with no shelter gives the campfire effect, but resting only once
            // the player sits.
            Piece pit = Host.BuildPiece("fire_pit", World.Origin + new Vector3(1.5f, 0.25f, 0f), new Vector3(1f, 0.5f, 1f), WearNTear.MaterialType.Stone, p);
            pit.gameObject.AddComponent<Fireplace>().m_infiniteFuel = true;
            World.Run(4f);
            Assert.True(Has(p, SEMan.s_statusEffectCampFire));
            Assert.False(Resting(p));

            p.m_sitting = true;
            World.Run(3f);
            Assert.True(Resting(p));
        }

        [Fact]
        public void RestingSwitchedOffFollowsTheGameRule()
        {
            Player p = ColdFireHut(out Fireplace fire);
            // With the mod's resting off, the game rule applies. A lit fire in the shelter gives
            // resting at once, while sitting by a fire in the open gives the campfire effect
            // without resting.
            ModConfig.EnableThermalResting.Value = false;
            World.Run(4f);
            Assert.False(Resting(p));

            fire.SetOn(true);
            World.Run(0.1f);
            Assert.True(Resting(p));

            p.transform.position = World.Origin + new Vector3(1.5f, 0f, 12f);
            fire.transform.position = World.Origin + new Vector3(0f, 0.25f, 12f);
            p.m_sitting = true;
            World.Run(3f);
            Assert.True(Has(p, SEMan.s_statusEffectCampFire));
            Assert.False(Resting(p));
        }

        [Fact]
        public void ComfortKeepsTheBestPieceOfEachGroupAndCountsDuplicatesOnce()
        {
            Player p = ColdFireHut(out _);
            Comfort(p, "hearth", new Vector3(-1.5f, 0.25f, 1.5f), 2, Piece.ComfortGroup.Fire);
            Comfort(p, "chair", new Vector3(-1.5f, 0.25f, -1.5f), 1, Piece.ComfortGroup.Chair);
            Comfort(p, "throne", new Vector3(0f, 0.25f, -2f), 3, Piece.ComfortGroup.Chair);
            Comfort(p, "rug", new Vector3(0f, 0.25f, 2f), 1, Piece.ComfortGroup.None);
            Comfort(p, "rug", new Vector3(1.5f, 0.25f, 2f), 1, Piece.ComfortGroup.None);
            Comfort(p, "lamp", new Vector3(1.5f, 0.25f, -2f), 1, Piece.ComfortGroup.None);
            World.Run(1f);

            // 2 + hearth 2 (over the pit's 1) + throne 3 (over the chair's 1) + one rug + lamp
            Assert.Equal(9, SE_Rested.CalculateComfortLevel(p));
            var info = ThermalGraphManager.Instance.LastComfortInfo;
            // Three pieces are redundant: the fire pit under the hearth, the chair under the
            // throne and the second rug.
            Assert.Equal(3, info.RedundantCount);
            Assert.Equal(new[] { "hearth", "lamp", "rug", "throne" }, info.ContributingItems.Select(i => i.Name).OrderBy(n => n));
        }

        [Fact]
        public void BedNeedsShelterAndAComfortableBody()
        {
            Player p = ColdFireHut(out _);
            Bed bed = Bed();
            bool Try(float body)
            {
                SurvivalManager.CurrentState.BodyWarmth = body;
                bool ok = bed.Interact(p);
                bed.WakeUp(p);
                return ok;
            }

            // 20 m away there is no roof, so the bed refuses with the roof message before any
            // temperature check.
            p.transform.position = World.Origin + new Vector3(20f, 0f, 0f);
            World.Run(1f);
            Assert.False(Try(40f));
            Assert.Equal("$msg_bedneedroof", p.GetLastMessage());

            p.transform.position = World.Origin;
            World.Run(1f);
            // In shelter, a body 3 above the comfort maximum is too hot, while a cool body at 5 is
            // accepted until warmth is required.
            Assert.False(Try(ModConfig.ComfortMaxTemp.Value + 3f));
            Assert.Contains("too hot", p.GetLastMessage());
            Assert.True(Try(5f));

            ModConfig.RequireWarmthToSleep.Value = true;
            Assert.False(Try(5f));
            Assert.Contains("too cold", p.GetLastMessage());
            Assert.True(Try(ModConfig.ComfortMinTemp.Value + 1f));

            // With resting off, the game's fire requirement returns, and the unlit hut fails with
            // the no-fire message.
            ModConfig.EnableThermalResting.Value = false;
            Assert.False(Try(22f));
            Assert.Equal("$msg_bednofire", p.GetLastMessage());
        }
    }
}
