using HarmonyLib;
using VikingClimate.Features.Temperature;
using VikingClimate.Core;
using VikingClimate.Configuration;
using VikingClimate.UI;

namespace VikingClimate.Patches;

[HarmonyPatch]
public static class ThermalGraphPatches
{
    /// <summary>
    /// Wakes up the compound-graph when a door is toggled.
    /// </summary>
    [HarmonyPatch(typeof(Door), nameof(Door.SetState))]
    [HarmonyPostfix]
    private static void OnDoorStateChanged()
    {
        if (!ModConfig.ModEnabled.Value) return;
        // Doors change how compounds seal, so the graph is woken for a short cycle to recompute.
        ThermalGraphManager.Instance.WakeCycle(15);
    }

    /// <summary>
    /// Registers newly placed building components (walls, roofs, doors) into the active thermal simulation graph.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.OnPlaced))]
    [HarmonyPostfix]
    private static void OnPiecePlaced(Piece __instance)
    {
        if (!ModConfig.ModEnabled.Value || __instance == null) return;
        // New pieces start at the current ambient so they do not inject a sudden hot or cold step
        // into the graph.
        float ambient = SurvivalManager.CurrentState.AmbientTemperature;
        ThermalGraphManager.Instance.RegisterPiece(__instance, ambient, initialized: true);
    }

    /// <summary>
    /// Forces the graph to wake up whenever a player places a new structure.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    [HarmonyPostfix]
    private static void OnPlayerPlacePiece(Player __instance)
    {
        if (!ModConfig.ModEnabled.Value || __instance != Player.m_localPlayer) return;
        // Placement also wakes the graph for a longer cycle than other triggers, giving the new
        // piece's links time to settle.
        ThermalGraphManager.Instance.WakeCycle(25);
    }

    /// <summary>
    /// Disassociates and cleans up destroyed structure components from the thermal network.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
    [HarmonyPostfix]
    private static void OnWearNTearDestroyed(WearNTear __instance)
    {
        if (!ModConfig.ModEnabled.Value || __instance == null) return;
        // Destroyed objects without a Piece are not graph nodes, so only a wake cycle is requested
        // to re-evaluate neighbors.
        var piece = __instance.GetComponent<Piece>();
        if (piece != null)
        {
            ThermalGraphManager.Instance.UnregisterPiece(piece);
        }
        else
        {
            // Wake cycle if any other structure element is destroyed
            ThermalGraphManager.Instance.WakeCycle(20);
        }
    }

    /// <summary>
    /// Wakes up the compound network when a fireplace state is updated.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateState))]
    [HarmonyPostfix]
    private static void OnFireplaceStateChanged(Fireplace __instance)
    {
        // Every fireplace state update wakes the graph, including fuel changes on unchanged fires.
        if (!ModConfig.ModEnabled.Value || __instance == null) return;
        ThermalGraphManager.Instance.WakeCycle(20);
    }
}
