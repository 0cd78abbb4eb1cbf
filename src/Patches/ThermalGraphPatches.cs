/*
 * Keeps the thermal graph in step with world changes, acting only when the mod is enabled and the
 * simulation mode is StructuralGraph. Door swings, building, destruction and fire changes wake the
 * graph for a fixed number of ticks. Placed pieces are registered with the survival state's
 * current ambient as their starting temperature, and destroyed ones are unregistered. Building and
 * destruction also invalidate DwellingAnalyzer's comfort cache, and a successful local teleport
 * writes all nodes to ZDOs before clearing the graph.
 */
using HarmonyLib;
using UnityEngine;
using VikingClimate.Features.Temperature;
using VikingClimate.Configuration;

namespace VikingClimate.Patches
{
    /// <summary>
    /// Harmony patches on base game structures to track building and construction events
    /// via an area-based topographical thermal network.
    /// </summary>
    [HarmonyPatch]
    public static class ThermalGraphPatches
    {
        // Wake the thermal graph on discrete structural changes such as a door swing.
        private const int StructuralWakeTicks = 15;
        /// <summary>
        /// Building wakes the graph longer than a door swing (25 versus 15 ticks); destruction
        /// without a Piece and fire changes use a literal 20 between the two.
        /// </summary>
        private const int BuildWakeTicks = 25;

        [HarmonyPatch(typeof(Door), nameof(Door.SetState))]
        [HarmonyPostfix]
        private static void OnDoorStateChanged()
        {
            if (ModConfig.ModEnabled.Value && ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.StructuralGraph)
            {
                VikingClimate.Features.Temperature.ThermalGraphManager.Instance.WakeCycle(StructuralWakeTicks);
            }
        }

        /// <summary>
        /// New construction registers the piece via <see cref="ThermalGraphManager.RegisterPiece"/>
        /// and invalidates the comfort cache.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.OnPlaced))]
        [HarmonyPostfix]
        private static void OnPiecePlaced(Piece __instance)
        {
            if (ModConfig.ModEnabled.Value && ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.StructuralGraph)
            {
                if (__instance == null)
                {
                    return;
                }

                // The comfort cache is invalidated before RegisterPiece so that later comfort
                // reads include the new structure instead of stale results.
                VikingClimate.Features.Temperature.Services.DwellingAnalyzer.InvalidateComfortCache();

                // Get current baseline ambient space temperature to use as starting temperature for this node
                float spaceTemp = VikingClimate.Core.SurvivalManager.CurrentState.AmbientTemperature;
                VikingClimate.Features.Temperature.ThermalGraphManager.Instance.RegisterPiece(__instance, spaceTemp, wakeCycle: true);
            }
        }

        /// <summary>
        /// The local player placed a piece: invalidate the comfort cache and wake the thermal graph.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyPostfix]
        private static void OnPlayerPlacePiece(Player __instance)
        {
            // Registration happens in the Piece.OnPlaced patch; this one adds only the longer
            // build wake, and only for the local player's placements.
            if (!ModConfig.ModEnabled.Value || ModConfig.ThermalMassSimulationMode.Value != ThermalMassMode.StructuralGraph)
            {
                return;
            }

            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            VikingClimate.Features.Temperature.Services.DwellingAnalyzer.InvalidateComfortCache();
            VikingClimate.Features.Temperature.ThermalGraphManager.Instance.WakeCycle(BuildWakeTicks);
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
        [HarmonyPostfix]
        private static void OnWearNTearDestroyed(WearNTear __instance)
        {
            if (ModConfig.ModEnabled.Value && ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.StructuralGraph)
            {
                if (__instance == null)
                {
                    return;
                }

                VikingClimate.Features.Temperature.Services.DwellingAnalyzer.InvalidateComfortCache();
                // A destroyed WearNTear without a Piece has no node to unregister, so the graph is
                // only woken for 20 ticks.
                Piece piece = __instance.GetComponent<Piece>();
                if (piece != null)
                {
                    VikingClimate.Features.Temperature.ThermalGraphManager.Instance.UnregisterPiece(piece);
                }
                else
                {
                    VikingClimate.Features.Temperature.ThermalGraphManager.Instance.WakeCycle(20);
                }
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateState))]
        [HarmonyPostfix]
        private static void OnFireplaceStateChanged(Fireplace __instance)
        {
            if (ModConfig.ModEnabled.Value && ModConfig.ThermalMassSimulationMode.Value == ThermalMassMode.StructuralGraph)
            {
                if (__instance == null)
                {
                    return;
                }

                // Active fires are updated around the local player, falling back to the fire's own
                // position when there is no local player.
                Vector3 playerPos = Player.m_localPlayer != null
                    ? Player.m_localPlayer.transform.position
                    : __instance.transform.position;

                VikingClimate.Features.Temperature.ThermalGraphManager.Instance.UpdateActiveFires(playerPos);
                VikingClimate.Features.Temperature.ThermalGraphManager.Instance.WakeCycle(20);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        [HarmonyPostfix]
        private static void OnPlayerTeleported(Player __instance, bool __result)
        {
            if (!ModConfig.ModEnabled.Value || ModConfig.ThermalMassSimulationMode.Value != ThermalMassMode.StructuralGraph)
            {
                return;
            }

            if (__instance != Player.m_localPlayer || !__result)
            {
                return;
            }

            // Nodes are written to ZDOs before Clear drops them, so the order matters. A failed
            // teleport (__result false) leaves the graph as it is.
            ThermalGraphManager.Instance.SyncAllNodesToZdo();
            ThermalGraphManager.Instance.Clear();
        }
    }
}
