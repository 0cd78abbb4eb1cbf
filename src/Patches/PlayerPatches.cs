/*
 * Hooks the local player's lifecycle so SurvivalManager can track climate state: spawn, death,
 * save and every Update are forwarded to it, and spawn also attaches the per-player climate
 * components and HUD overlays. The game's own Cold and Freezing effects are kept off the local
 * player in two ways: prefixes on both AddStatusEffect overloads refuse them, and a postfix on
 * UpdateEnvStatusEffects strips any that are present. Entering or leaving sleep snaps the stored
 * SurvivalState to the ambient reading. A transpiler swaps one boolean step in the game's resting
 * test for EvaluateRestingCondition, which weighs shelter, fire and temperature behind a delay
 * timer.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;
using VikingClimate.Configuration;
using VikingClimate.UI;

namespace VikingClimate.Patches
{
    /// <summary>
    /// Harmony patches on Player for survival lifecycle events.
    /// </summary>
    [HarmonyPatch]
    public static class PlayerPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void OnPlayerSpawned(Player __instance)
        {
            // Player methods run for every Player instance, so remote players are skipped and only
            // the local one feeds SurvivalManager.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            SurvivalManager.OnPlayerSpawn(__instance);

            // Add the ColdBreathEmitter component on spawn to get real-time cold breath particles
            if (__instance.GetComponent<VikingClimate.Features.Temperature.ColdBreathEmitter>() == null)
            {
                __instance.gameObject.AddComponent<VikingClimate.Features.Temperature.ColdBreathEmitter>();
            }

            if (__instance.GetComponent<VikingClimate.UI.ThermalPieceInspector>() == null)
            {
                __instance.gameObject.AddComponent<VikingClimate.UI.ThermalPieceInspector>();
            }

            if (__instance.GetComponent<VikingClimate.UI.PieceInsulationVisualizer>() == null)
            {
                __instance.gameObject.AddComponent<VikingClimate.UI.PieceInsulationVisualizer>();
            }

            // Attaching here as well as in OnHudAwake means the overlays reach the Hud whichever
            // of the two is created first; the check skips this when no Hud exists yet.
            if (Hud.instance != null)
            {
                HUDThermometer.AttachToHud(Hud.instance);
                ScreenFrostOverlay.AttachToHud(Hud.instance);
                ScreenHeatOverlay.AttachToHud(Hud.instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPostfix]
        private static void OnPlayerDeath(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            SurvivalManager.OnPlayerDeath(__instance);
        }

        /// <summary>
        /// As a prefix this runs before the original Save body, so the survival state and, in
        /// StructuralGraph mode, the graph nodes' ZDO data are written before the game packs the
        /// player.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Save), new System.Type[] { typeof(ZPackage) })]
        [HarmonyPrefix]
        private static void OnPlayerSave(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            SurvivalManager.OnPlayerSave(__instance);

            // The graph nodes are only synced to ZDOs in StructuralGraph mode.
            if (ModConfig.ModEnabled.Value && ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.StructuralGraph)
            {
                VikingClimate.Features.Temperature.ThermalGraphManager.Instance.SyncAllNodesToZdo();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPostfix]
        private static void OnPlayerUpdate(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            // Time.deltaTime is passed as the step, so SurvivalManager advances once per
            // local-player frame.
            SurvivalManager.Update(__instance, Time.deltaTime);
        }

        /// <summary>
        /// The ___m_character parameter is Harmony's injection of SEMan's private m_character
        /// field. Returning false skips the original AddStatusEffect, and the null set in __result
        /// is what the caller receives, so a Cold or Freezing request by hash never lands on the
        /// local player while the mod is on.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        [HarmonyPrefix]
        private static bool SuppressNativeColdAdd(SEMan __instance, Character ___m_character, int nameHash, ref StatusEffect __result)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return true;
            }

            if (___m_character != Player.m_localPlayer)
            {
                return true;
            }

            if (nameHash == SEMan.s_statusEffectCold || nameHash == SEMan.s_statusEffectFreezing)
            {
                __result = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Covers the overload that takes a StatusEffect object, comparing its NameHash against the
        /// same two hashes; a null effect is passed on to the original untouched.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new System.Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        [HarmonyPrefix]
        private static bool SuppressNativeColdAddObj(SEMan __instance, Character ___m_character, StatusEffect statusEffect, ref StatusEffect __result)
        {
            if (!ModConfig.ModEnabled.Value || statusEffect == null)
            {
                return true;
            }

            if (___m_character != Player.m_localPlayer)
            {
                return true;
            }

            int hash = statusEffect.NameHash();
            if (hash == SEMan.s_statusEffectCold || hash == SEMan.s_statusEffectFreezing)
            {
                __result = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pairs with the attach in OnPlayerSpawned so the thermometer and screen overlays also
        /// reach a Hud created after the player spawned.
        /// </summary>
        [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
        [HarmonyPostfix]
        private static void OnHudAwake(Hud __instance)
        {
            HUDThermometer.AttachToHud(__instance);
            ScreenFrostOverlay.AttachToHud(__instance);
            ScreenHeatOverlay.AttachToHud(__instance);
        }

        /// <summary>
        /// The sleep argument is never read, so falling asleep and waking both reset the state and
        /// set IsResting to true.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        [HarmonyPostfix]
        private static void OnPlayerSetSleeping(Player __instance, bool sleep)
        {
            if (!ModConfig.ModEnabled.Value || __instance != Player.m_localPlayer)
            {
                return;
            }

            // 1) Compute ambient using the same calculator as runtime so resting is
            //    consistent with the HUD.
            float spaceTemp = VikingClimate.Features.Temperature.AmbientTemperatureCalculator.Calculate(
                __instance, out AmbientThermalBreakdown breakdown);

            // 2) Snap ambient + body temperature to it on the way in AND out — the whole
            //    point of sleeping is a clean, consistent resting state.
            SurvivalState st = SurvivalManager.CurrentState;
            st.AmbientTemperature = spaceTemp;
            st.Breakdown = breakdown;
            st.BodyWarmth = spaceTemp;
            st.TemperatureVelocity = 0f; // wake up at a flat line, no drift artifacts
            st.ConductionRate = 0f;
            st.IsResting = true;
            // Writes the snapped values back onto the player object, so the next update starts
            // from this resting state.
            st.SaveToPlayer(__instance);
        }

        /// <summary>
        /// Patches UpdateEnvStatusEffects twice: a transpiler reroutes its resting test, and a
        /// postfix removes native cold effects after the method has run.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
        public static class Player_UpdateEnvStatusEffects_Patch
        {
            /// <summary>
            /// Static, so one timer is shared by every call. It counts up while the checks hold;
            /// most frames that fail them reset it to zero.
            /// </summary>
            private static float s_comfortZoneTimer = 0f;

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // The search anchors on the load of s_statusEffectResting and then walks back to
                // the nearest And before it, which is taken as the step combining the conditions
                // that decide resting.
                var matcher = new CodeMatcher(instructions);
                matcher.MatchForward(false,
                    new CodeMatch(OpCodes.Ldsfld, AccessTools.Field(typeof(SEMan), nameof(SEMan.s_statusEffectResting))));

                // If either match fails, the IL is returned unchanged with only an error logged,
                // so code that no longer matches keeps the game's own resting test.
                if (!matcher.IsValid)
                {
                    VikingClimatePlugin.Log.LogError("Failed to locate s_statusEffectResting in Player.UpdateEnvStatusEffects transpiler!");
                    return matcher.InstructionEnumeration();
                }

                matcher.MatchBack(false,
                    new CodeMatch(OpCodes.And));

                if (!matcher.IsValid)
                {
                    VikingClimatePlugin.Log.LogError("Failed to locate OpCodes.And in Player.UpdateEnvStatusEffects transpiler!");
                    return matcher.InstructionEnumeration();
                }

                // Steps back onto the instruction that pushed And's right-hand operand and
                // replaces it with ldarg.0 (the Player), then turns the And itself into a call.
                // The stack then holds (left operand, player), matching
                // EvaluateRestingCondition(bool, Player). This relies on the right-hand operand
                // being a single instruction.
                matcher.Advance(-1);
                matcher.SetAndAdvance(OpCodes.Ldarg_0, null);
                matcher.Set(OpCodes.Call,
                    AccessTools.Method(typeof(Player_UpdateEnvStatusEffects_Patch), nameof(EvaluateRestingCondition)));

                return matcher.InstructionEnumeration();
            }

            /// <summary>
            /// Receives the left-hand result of the original test from the patched IL. When the
            /// mod, thermal resting or the local-player check fails, it combines that bool with
            /// campfire status or a heat area at the player's position, and leaves the timer
            /// untouched.
            /// </summary>
            public static bool EvaluateRestingCondition(bool vanillaBaseCondition, Player player)
            {
                if (!ModConfig.ModEnabled.Value || !ModConfig.EnableThermalResting.Value || player != Player.m_localPlayer)
                {
                    return vanillaBaseCondition && (player.GetSEMan()?.HaveStatusEffect(SEMan.s_statusEffectCampFire) == true ||
                                                    EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.Heat, 1f) != null);
                }

                SEMan seMan = player.GetSEMan();
                if (seMan == null)
                {
                    return false;
                }

                // Being sensed or burning blocks resting outright and restarts the delay.
                if (player.IsSensed() || seMan.HaveStatusEffect(SEMan.s_statusEffectBurning))
                {
                    s_comfortZoneTimer = 0f;
                    return false;
                }

                // Wet only blocks resting when no heat area covers the player, so a wet player
                // standing in fire heat can still rest.
                if (seMan.HaveStatusEffect(SEMan.s_statusEffectWet) &&
                    EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.Heat, 1f) == null)
                {
                    s_comfortZoneTimer = 0f;
                    return false;
                }

                bool isInShelter = ThermalGraphManager.IsInsideCompound(player) || player.InShelter();
                bool isNearCampfire = seMan.HaveStatusEffect(SEMan.s_statusEffectCampFire) ||
                                      EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.Heat, 1f) != null;

                float ambientTemp = SurvivalManager.CurrentState.AmbientTemperature;
                // The protected band takes the wider of the resting and comfort ranges. For
                // example, resting 10–25 and comfort 12–28 give 10–28, so a sheltered ambient of
                // 27 still counts as a comfort zone.
                float protectedMinTemp = Mathf.Min(ModConfig.RestingMinTemp.Value, ModConfig.ComfortMinTemp.Value);
                float protectedMaxTemp = Mathf.Max(ModConfig.RestingMaxTemp.Value, ModConfig.ComfortMaxTemp.Value);

                bool isProtectedComfortZone = isInShelter &&
                                             (ambientTemp >= protectedMinTemp && ambientTemp <= protectedMaxTemp);

                // Activation needs either shelter with a campfire or an in-band ambient, or
                // sitting near a campfire; standing by a campfire outside shelter does not
                // activate.
                bool isInHeatSource = isNearCampfire || isProtectedComfortZone;
                bool isActivating = (isInShelter || (isNearCampfire && player.IsSitting())) && isInHeatSource;
                if (isActivating)
                {
                    // The timer adds frame time across consecutive activating frames. For example,
                    // with a delay of 3 and 0.02 s frames, it returns true from about the 150th
                    // frame, and any non-activating frame restarts the count.
                    s_comfortZoneTimer += Time.deltaTime;
                    return s_comfortZoneTimer >= ModConfig.RestingActivationDelay.Value;
                }
                else
                {
                    s_comfortZoneTimer = 0f;
                    return false;
                }
            }

            /// <summary>
            /// Runs after the game's environment update and strips Cold and Freezing from the local
            /// player if present, backing up the AddStatusEffect prefixes.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Player __instance, float dt)
            {
                if (!ModConfig.ModEnabled.Value || __instance != Player.m_localPlayer)
                {
                    return;
                }

                SEMan seMan = __instance.GetSEMan();
                if (seMan != null)
                {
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
}
