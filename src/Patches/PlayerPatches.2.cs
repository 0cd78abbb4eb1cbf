/*
 * Replaces the game's native cold handling for the local player with a custom temperature
 * simulation through Harmony hooks. Spawning attaches per-player components and HUD overlays,
 * saving writes survival state and thermal graph nodes, and each update advances the body
 * temperature model. Sleeping snaps the shared survival state to a fresh ambient reading. Native
 * Cold and Freezing effects are blocked on both AddStatusEffect overloads and removed again after
 * environment effects update. A transpiler sends the vanilla resting test through a method that
 * applies shelter, fire and comfort rules with an activation delay.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;

namespace VikingClimate.Patches;

[HarmonyPatch]
public static class PlayerPatches
{
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    [HarmonyPostfix]
    private static void OnPlayerSpawned(Player __instance)
    {
        // OnSpawned also runs for remote player instances, so this check keeps survival state and
        // the attached components bound to the local character.
        if (__instance != Player.m_localPlayer) return;

        // Initialize survival state when the local player spawns
        SurvivalManager.OnPlayerSpawn(__instance);

        // Attach the breath particle emitter to the player
        if (__instance.GetComponent<ColdBreathEmitter>() == null)
        {
            // The GetComponent check stops a second emitter from being added if this postfix runs
            // again for the same object.
            __instance.gameObject.AddComponent<ColdBreathEmitter>();
        }

        // Attach the thermal piece inspector hover UI
        if (__instance.GetComponent<UI.ThermalPieceInspector>() == null)
        {
            __instance.gameObject.AddComponent<UI.ThermalPieceInspector>();
        }

        // Attach the HUD thermometer
        if (Hud.instance != null)
        {
            // Hud may not exist yet at spawn. OnHudAwake attaches the same three overlays once the
            // Hud wakes, so either order of events is covered.
            UI.HUDThermometer.AttachToHud(Hud.instance);
            UI.ScreenFrostOverlay.AttachToHud(Hud.instance);
            UI.ScreenHeatOverlay.AttachToHud(Hud.instance);
        }
    }

    /// <summary>
    /// Running as a prefix makes the survival state and the node sync happen before the vanilla
    /// Save body writes the player into the ZPackage.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Save), new Type[] { typeof(ZPackage) })]
    [HarmonyPrefix]
    private static void OnPlayerSave(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        SurvivalManager.OnPlayerSave(__instance);
        ThermalGraphManager.Instance.SyncAllNodesToZdo();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    [HarmonyPostfix]
    private static void OnPlayerUpdate(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        // Advance the body temperature simulation
        SurvivalManager.Update(__instance, Time.deltaTime);
    }
    
    /// <summary>
    /// This hooks the overload keyed by name hash. Setting __result to null and returning false
    /// skips the original, so callers see that no effect was added. When the mod is disabled or the
    /// character is not the local player, vanilla runs normally.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    [HarmonyPrefix]
    private static bool SuppressNativeColdAdd(SEMan __instance, Character ___m_character, int nameHash, ref StatusEffect __result)
    {
        if (!Configuration.ModConfig.ModEnabled.Value) return true;
        if (___m_character != Player.m_localPlayer) return true;

        if (nameHash == SEMan.s_statusEffectCold || nameHash == SEMan.s_statusEffectFreezing)
        {
            __result = null;
            return false; // Skip vanilla execution
        }
        return true;
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    [HarmonyPrefix]
    private static bool SuppressNativeColdAddObj(SEMan __instance, Character ___m_character, StatusEffect statusEffect, ref StatusEffect __result)
    {
        // This hooks the overload that takes an object. A null statusEffect goes to vanilla
        // untouched. Otherwise its NameHash is tested against the same two statics, so both entry
        // points block Cold and Freezing.
        if (!Configuration.ModConfig.ModEnabled.Value || statusEffect == null) return true;
        if (___m_character != Player.m_localPlayer) return true;

        int hash = statusEffect.NameHash();
        if (hash == SEMan.s_statusEffectCold || hash == SEMan.s_statusEffectFreezing)
        {
            __result = null;
            return false; // Skip vanilla execution
        }
        return true;
    }

    [HarmonyPatch(typeof(Hud), "Awake")]
    [HarmonyPostfix]
    private static void OnHudAwake(Hud __instance)
    {
        UI.HUDThermometer.AttachToHud(__instance);
        UI.ScreenFrostOverlay.AttachToHud(__instance);
        UI.ScreenHeatOverlay.AttachToHud(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
    [HarmonyPostfix]
    private static void OnPlayerSetSleeping(Player __instance, bool sleep)
    {
        if (!Configuration.ModConfig.ModEnabled.Value || __instance != Player.m_localPlayer) return;

        // Run a positional query immediately so the very next Update() frame's 
        // thermal calculation uses the correct sleeping spot.
        float freshAmbient = Features.Temperature.AmbientTemperatureCalculator.Calculate(__instance, out var breakdown);

        // The shared current state is overwritten in place and then written to the player straight
        // away.
        SurvivalState state = SurvivalManager.CurrentState;
        state.AmbientTemperature = freshAmbient;
        state.Breakdown = breakdown;
        // Setting warmth equal to ambient and zeroing velocity and conduction removes any leftover
        // drift. For example, a body warmth of 5 with a fresh ambient of 18 becomes 18 at once.
        state.BodyWarmth = freshAmbient; // Snap body warmth directly to resting conditions immediately
        state.TemperatureVelocity = 0f;
        state.ConductionRate = 0f;
        state.IsResting = true;

        // Safe immediate save
        state.SaveToPlayer(__instance);
    }
    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    public static class Player_UpdateEnvStatusEffects_Patch
    {
        /// <summary>
        /// This static timer gathers Time.deltaTime across calls while resting conditions hold. Any
        /// failing check in the mod path resets it to 0. The fallback path leaves it untouched.
        /// </summary>
        private static float s_comfortZoneTimer = 0f;

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The transpiler finds the first load of s_statusEffectResting and searches back to
            // the nearest And. It replaces the single instruction that pushed And's right operand
            // with ldarg.0 (the Player), then turns And into a call. The left operand stays on the
            // stack and becomes vanillaBaseCondition.
            var matcher = new CodeMatcher(instructions);

            // Match: s_statusEffectResting
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Ldsfld, AccessTools.Field(typeof(SEMan), "s_statusEffectResting"))
            );

            // If either match fails, an error is logged and the instruction stream is returned
            // without the rewrite, so vanilla resting logic stays in effect.
            if (!matcher.IsValid)
            {
                VikingClimatePlugin.Log.LogError("Failed to locate s_statusEffectResting in Player.UpdateEnvStatusEffects transpiler!");
                return matcher.InstructionEnumeration();
            }

            // Look backwards for And
            matcher.MatchBack(false,
                new CodeMatch(OpCodes.And)
            );

            if (!matcher.IsValid)
            {
                VikingClimatePlugin.Log.LogError("Failed to locate OpCodes.And in Player.UpdateEnvStatusEffects transpiler!");
                return matcher.InstructionEnumeration();
            }

            // Step back to the instruction that pushes the second operand of And
            matcher.Advance(-1);
            
            // Replace that operand with the player instance (Ldarg_0)
            matcher.SetAndAdvance(OpCodes.Ldarg_0, null);
            
            // Replace And with a call to our custom static method(bool, Player) that pushes its result on the stack
            matcher.Set(OpCodes.Call, AccessTools.Method(typeof(Player_UpdateEnvStatusEffects_Patch), nameof(EvaluateRestingCondition)));

            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// The replaced right operand of And is never evaluated. In the fallback path, the
        /// campfire-or-heat-area test recreates it, combined with the base condition.
        /// </summary>
        public static bool EvaluateRestingCondition(bool vanillaBaseCondition, Player player)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.EnableThermalResting.Value || player != Player.m_localPlayer)
            {
                if (!vanillaBaseCondition) return false;
                var baseSeMan = player.GetSEMan();
                return (baseSeMan != null && baseSeMan.HaveStatusEffect(SEMan.s_statusEffectCampFire)) ||
                       EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.Heat, 1f) != null;
            }

            var seMan = player.GetSEMan();
            // Without a status effect manager, resting is denied.
            if (seMan == null) return false;

            // Disable resting while sensed by enemies or burning
            if (player.IsSensed() || seMan.HaveStatusEffect(SEMan.s_statusEffectBurning))
            {
                s_comfortZoneTimer = 0f;
                return false;
            }

            // If wet but outside a heat zone, disable resting
            if (seMan.HaveStatusEffect(SEMan.s_statusEffectWet) && 
                !EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.Heat, 1f))
            {
                s_comfortZoneTimer = 0f;
                return false;
            }

            // Shelter counts if the thermal graph places the player inside a compound or if
            // vanilla InShelter reports cover.
            bool inShelter = Features.Temperature.ThermalGraphManager.IsInsideCompound(player) || player.InShelter();
            bool atFire = seMan.HaveStatusEffect(SEMan.s_statusEffectCampFire) || 
                          EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.Heat, 1f);

            float ambient = SurvivalManager.CurrentState.AmbientTemperature;
            // The band spans the lower minimum to the higher maximum. For example, resting limits
            // of 10 to 25 and comfort limits of 15 to 30 give a band of 10 to 30.
            float comfortMin = Mathf.Min(Configuration.ModConfig.RestingMinTemp.Value, Configuration.ModConfig.ComfortMinTemp.Value);
            float comfortMax = Mathf.Max(Configuration.ModConfig.RestingMaxTemp.Value, Configuration.ModConfig.ComfortMaxTemp.Value);
            // Ambient temperature only grants comfort when the player is sheltered.
            bool inComfortTemp = inShelter && ambient >= comfortMin && ambient <= comfortMax;

            bool comfortOk = atFire || inComfortTemp;

            // Require shelter, or sitting at a fire, plus comfort
            bool isStable = (inShelter || (atFire && player.IsSitting())) && comfortOk;

            // Sitting at a fire outdoors is stable, because atFire satisfies comfortOk. Standing
            // at the same fire is not stable, and neither is being sheltered outside the band with
            // no fire.
            if (isStable)
            {
                s_comfortZoneTimer += Time.deltaTime;
                // The timer keeps growing while conditions stay stable. For example, with a delay
                // of 5 and 60 frames per second, resting turns on after about 300 consecutive
                // stable frames.
                return s_comfortZoneTimer >= Configuration.ModConfig.RestingActivationDelay.Value;
            }
            else
            {
                s_comfortZoneTimer = 0f;
                return false;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, float dt)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || __instance != Player.m_localPlayer) return;
            
            var seMan = __instance.GetSEMan();
            if (seMan != null)
            {
                // Working alongside the AddStatusEffect prefixes, this removes any Cold or
                // Freezing still on the local player once the environment update finishes.
                if (seMan.HaveStatusEffect(SEMan.s_statusEffectCold))
                {
                    seMan.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                }
                if (seMan.HaveStatusEffect(SEMan.s_statusEffectFreezing))
                {
                    seMan.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
                }
            }
        }
    }
}
