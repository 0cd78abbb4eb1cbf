/*
 * Harmony patches that swap the game's comfort and bed-resting checks for the mod's own rules
 * whenever the matching config flags are on. The two SE_Rested.CalculateComfortLevel prefixes hand
 * the work to ThermalGraphManager.CalculateDwellingComfort. Each one counts the player as
 * sheltered if either the native shelter test or ThermalGraphManager.IsInsideCompound passes. The
 * Bed.CheckFire prefix replaces the fire test with shelter and body-warmth checks, and the
 * SE_Cozy.Setup postfix resets the cozy delay. A prefix that returns false skips the original, and
 * its __result becomes the game's result; returning true lets native code run.
 */
using HarmonyLib;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;

namespace VikingClimate.Patches
{
    public static class ComfortPatches
    {
        /// <summary>
        /// Patch SE_Rested.CalculateComfortLevel(Player) to inject our dynamic structural comfort
        /// (Player version fetches internally InShelter(), which doesn't know about our structures!).
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), new System.Type[] { typeof(Player) })]
        public static class SE_Rested_CalculateComfortLevel_Player_Patch
        {
            [HarmonyPrefix]
            public static bool Prefix(Player player, ref int __result)
            {
                // If the mod or structure comfort is off, or there is no player, the native
                // comfort calculation runs unchanged.
                if (!ModConfig.ModEnabled.Value || !ModConfig.EnableStructureComfort.Value || player == null)
                {
                    return true; // Run native valheim code
                }

                // Native InShelter only knows vanilla shelter, so the compound check is OR-ed in
                // to count the mod's structures as shelter too.
                bool isInShelter = player.InShelter() || ThermalGraphManager.IsInsideCompound(player);
                __result = ThermalGraphManager.Instance.CalculateDwellingComfort(player, isInShelter, player.transform.position);
                return false; // Skip native
            }
        }

        /// <summary>
        /// Patch SE_Rested.CalculateComfortLevel(bool, Vector3) for bed and resting evaluations.
        /// </summary>
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), new System.Type[] { typeof(bool), typeof(Vector3) })]
        public static class SE_Rested_CalculateComfortLevel_Pos_Patch
        {
            [HarmonyPrefix]
            public static bool Prefix(bool inShelter, Vector3 position, ref int __result)
            {
                if (!ModConfig.ModEnabled.Value || !ModConfig.EnableStructureComfort.Value)
                {
                    return true;
                }

                // The comfort is computed for the local player, so only positions within 3 units
                // of them are intercepted; any farther position keeps the native result.
                if (Player.m_localPlayer != null && Vector3.Distance(position, Player.m_localPlayer.transform.position) < 3f)
                {
                    // The caller's inShelter flag is kept and only widened by the compound check,
                    // never narrowed.
                    bool isInShelter = inShelter || ThermalGraphManager.IsInsideCompound(Player.m_localPlayer);
                    __result = ThermalGraphManager.Instance.CalculateDwellingComfort(Player.m_localPlayer, isInShelter, position);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Patch Bed.CheckFire to block resting when it's too cold or too hot.
        /// </summary>
        [HarmonyPatch(typeof(Bed), "CheckFire")]
        public static class Bed_CheckFire_Patch
        {
            [HarmonyPrefix]
            public static bool Prefix(Bed __instance, Player human, ref bool __result)
            {
                if (!ModConfig.ModEnabled.Value || !ModConfig.EnableThermalResting.Value || human == null)
                {
                    return true;
                }

                // Warmth comes from the shared SurvivalManager state, not from the human argument.
                float bodyTemp = SurvivalManager.CurrentState.BodyWarmth;
                float minT = ModConfig.ComfortMinTemp.Value;
                float maxT = ModConfig.ComfortMaxTemp.Value;

                bool inShelter = ThermalGraphManager.IsInsideCompound(human) || human.InShelter();

                // The checks run in order: shelter, then cold (only when RequireWarmthToSleep is
                // set), then heat (always). Example: with min 15, max 40 and body warmth 12, a
                // sheltered player gets the too-cold message.
                if (!inShelter)
                {
                    human.Message(MessageHud.MessageType.Center, "$msg_bedneedroof");
                    __result = false;
                    return false; // skip original
                }

                if (ModConfig.RequireWarmthToSleep.Value && bodyTemp < minT)
                {
                    human.Message(MessageHud.MessageType.Center, string.Format("You are too cold to sleep ({0:F0}°C / Need {1:F0}°C)", bodyTemp, minT));
                    __result = false;
                    return false;
                }

                if (bodyTemp > maxT)
                {
                    human.Message(MessageHud.MessageType.Center, string.Format("You are too hot to sleep ({0:F0}°C)", bodyTemp));
                    __result = false;
                    return false;
                }

                // Every check passed. The original is skipped, so no fire is required to rest
                // while this patch is active.
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Patch SE_Cozy.Setup to override rested delay duration if configured.
        /// </summary>
        [HarmonyPatch(typeof(SE_Cozy), "Setup")]
        public static class SE_Cozy_Setup_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(SE_Cozy __instance)
            {
                if (ModConfig.ModEnabled.Value && ModConfig.EnableThermalResting.Value)
                {
                    // The delay is floored at 5 seconds: a configured 2 gives 5, and 30 stays 30.
                    __instance.m_delay = Mathf.Max(5f, ModConfig.RestedDelaySeconds.Value);
                }
            }
        }
    }
}
