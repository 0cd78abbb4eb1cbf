using System;
using System.Collections.Generic;
using VikingClimate.Configuration;

namespace VikingClimate.Core
{
    /// <summary>
    /// Coordinates the survival state per-player, manages the tick timer,
    /// handles death, persistence, and respawn.
    /// </summary>
    public static class SurvivalManager
    {
        /// <summary>
        /// The survival state for the local player.
        /// </summary>
        public static SurvivalState CurrentState { get; } = new();

        /// <summary>
        /// Whether the survival manager has been initialized.
        /// </summary>
        public static bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// True when the player has died and is awaiting respawn.
        /// </summary>
        public static bool PendingDeathRespawn { get; set; } = false;

        /// <summary>
        /// Accumulates frame time until it reaches TickInterval. It is only touched by Update, so
        /// it stays frozen while the mod is disabled, the player is dead or the player is
        /// teleporting.
        /// </summary>
        private static float _tickTimer = 0f;
        private const float TickInterval = 1f;

        /// <summary>
        /// Event fired each survival tick. Subscribe for environmental / warmth updates.
        /// </summary>
        public static event Action<Player, SurvivalState, float> OnSurvivalTick;

        /// <summary>
        /// Initialize the survival manager. Bootstrap systems subscribe lazily via
        /// static events and tick loops — nothing to register here.
        /// </summary>
        public static void Init()
        {
            // Init is idempotent: a second call returns before logging again.
            if (IsInitialized)
                return;

            IsInitialized = true;
            VikingClimatePlugin.Log.LogInfo("SurvivalManager initialized.");
        }

        /// <summary>
        /// Flags the player for a full temperature reset on respawn.
        /// Called when Character.OnDeath fires before the player re-spawns.
        /// </summary>
        public static void OnPlayerDeath(Player player)
        {
            // Only the local player's death is tracked, since CurrentState holds a single player's
            // state.
            if (player == null || player != Player.m_localPlayer)
                return;

            // This in-memory flag is lost on reload. The custom-data key below is what survives a
            // save and load.
            PendingDeathRespawn = true;

            // Persist the flag as a backup so the reset still fires if the player
            // loads the save between death and actual respawn (e.g. saved-and-quit
            // through the death screen). Cleared in OnPlayerSpawn once consumed.
            if (player.m_customData != null)
                player.m_customData[SurvivalState.KeyDeathReset] = "1";

            VikingClimatePlugin.Log.LogInfo($"Player '{player.GetPlayerName()}' died. Flagged for temperature reset on respawn.");
        }

        /// <summary>
        /// Resets temperature to the outdoor ambient at the player's new respawn
        /// position (bed, sacrificial stones, or world spawn).
        /// Called instead of loading the saved state when PendingDeathRespawn is set.
        /// </summary>
        public static void ResetTemperatureOnRespawn(Player player)
        {
            // Expects a non-null player. OnPlayerSpawn checks for null before calling this, but
            // other callers must check too.
            var spawnPos = player.transform.position;
            bool indoors = player.InInterior();

            float defaultStart = Features.Temperature.AmbientTemperatureCalculator.CalculateOutdoorAmbient(spawnPos, indoors);

            // Attempt to resolve surrounding structure temperature from our thermal heat graph if player spawned near a claimed bed
            var nearby = new List<Piece>();
            // The search takes the first piece in the 8 m radius whose Bed reports IsCurrent. That
            // bed is not necessarily the closest one.
            Piece.GetAllPiecesInRadius(spawnPos, 8f, nearby);
            Bed currentBed = null;
            for (int i = 0; i < nearby.Count; i++)
            {
                var p = nearby[i];
                if (p == null) continue;
                var bed = p.GetComponent<Bed>();
                if (bed != null && bed.IsCurrent())
                {
                    currentBed = bed;
                    break;
                }
            }

            float resetTemp;
            if (currentBed != null)
            {
                var bedPos = currentBed.transform.position;
                // The structure temperature is only used in StructuralGraph mode. In any other mode a
                // bed spawn gets the same outdoor ambient as a stone spawn.
                if (Configuration.ModConfig.ThermalMassSimulationMode.Value == Configuration.ThermalMassMode.StructuralGraph)
                {
                    // The scan runs before the average query, seeded with the outdoor ambient, and
                    // both use the bed position. A NaN average falls back to defaultStart.
                    Features.Temperature.ThermalGraphManager.Instance.ScanNearbyPieces(bedPos, defaultStart);
                    var averageTemp = Features.Temperature.ThermalGraphManager.Instance.GetAverageTemperatureAroundPoint(bedPos, 8f);
                    resetTemp = !float.IsNaN(averageTemp) ? averageTemp : defaultStart;
                }
                else
                {
                    resetTemp = defaultStart;
                }
                VikingClimatePlugin.Log.LogInfo($"Player spawned at claimed bed. Resolved surrounding structure temperature: {resetTemp:F1}°C");
            }
            else
            {
                // Sacrificial stones / world spawn: pure environmental temperature
                resetTemp = defaultStart;
                VikingClimatePlugin.Log.LogInfo($"Player spawned at sacrificial stones / world spawn. Resolved outdoor ambient: {resetTemp:F1}°C");
            }

            Features.Temperature.TemperatureSystem.OnPlayerRespawnReset(player, resetTemp);
        }

        /// <summary>
        /// Load the saved survival state from the player's custom data on spawn,
        /// or reset to outdoor ambient if the player is respawning after death.
        /// </summary>
        public static void OnPlayerSpawn(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
                return;

            // PendingDeathRespawn is volatile — it gets cleared once ResetTemperatureOnRespawn
            // has been consumed. As a fallback, the death flag is also persisted into the
            // player's custom data so the reset still fires if the player spawns after a
            // saved death screen (e.g. died → saved-and-quit → reloaded world).
            bool wasDeathRespawn = PendingDeathRespawn;
            // The persisted flag is only consulted when the volatile flag is not already set. Only
            // the exact value "1" counts as a death.
            if (!wasDeathRespawn &&
                player.m_customData != null &&
                player.m_customData.TryGetValue(SurvivalState.KeyDeathReset, out var deathFlag) &&
                deathFlag == "1")
            {
                wasDeathRespawn = true;
            }

            if (wasDeathRespawn)
            {
                // Both flags are cleared before the reset, so the next spawn loads the saved
                // warmth instead of resetting again.
                PendingDeathRespawn = false;
                if (player.m_customData != null)
                    player.m_customData.Remove(SurvivalState.KeyDeathReset);

                ResetTemperatureOnRespawn(player);
            }
            else
            {
                // If no warmth key is stored or it fails to parse, BodyWarmth starts at a fresh
                // state's value, 22, not at the previous character's.
                CurrentState.BodyWarmth = new SurvivalState().BodyWarmth;
                CurrentState.LoadFromPlayer(player);
                VikingClimatePlugin.Log.LogInfo($"Loaded survival state for '{player.GetPlayerName()}': BodyWarmth={CurrentState.BodyWarmth:F1}°C");
            }

            // Runs on every spawn path, both load and death reset.
            RegisterWaterloggedModifiers(player);
        }

        // Aggregate-owner token shared across all Waterlogged movespeed mods so the
        // combined registration count collapses cleanly on logout.
        private static readonly object WaterloggedOwnerKey = new object();

        private static void RegisterWaterloggedModifiers(Player player)
        {
            // An increase of -0.05 slows jogging and running by 5% while the Wet status effect is
            // active. A missing SEMan counts as not wet.
            VikingLib.Stats.CharacterStatManager.AddIncreased(
                player, VikingLib.Stats.CharacterStats.JogSpeed, -0.05f,
                "Waterlogged",
                c => c.GetSEMan()?.HaveStatusEffect(SEMan.s_statusEffectWet) == true,
                WaterloggedOwnerKey);

            VikingLib.Stats.CharacterStatManager.AddIncreased(
                player, VikingLib.Stats.CharacterStats.RunSpeed, -0.05f,
                "Waterlogged",
                c => c.GetSEMan()?.HaveStatusEffect(SEMan.s_statusEffectWet) == true,
                WaterloggedOwnerKey);
        }

        /// <summary>
        /// Save the survival state into the player's custom data.
        /// </summary>
        public static void OnPlayerSave(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
                return;

            CurrentState.SaveToPlayer(player);
        }

        /// <summary>
        /// Update the survival system. Fires survival tick events at a fixed interval.
        /// </summary>
        public static void Update(Player player, float dt)
        {
            // Non-local players and a disabled mod return before the timer advances.
            if (!ModConfig.ModEnabled.Value || player == null || player != Player.m_localPlayer)
                return;

            if (player.IsDead() || player.IsTeleporting())
                return;

            _tickTimer += dt;
            if (_tickTimer >= TickInterval)
            {
                // The tick receives the real elapsed time, not TickInterval. For example, frames
                // of 0.4, 0.4 and 0.3 s fire one tick with dt 1.1. The timer is then reset to 0,
                // so any overshoot is dropped. A 3.5 s hitch yields a single tick with dt 3.5, not
                // three ticks.
                float tickDt = _tickTimer;
                _tickTimer = 0f;
                Tick(player, tickDt);
            }
        }

        /// <summary>
        /// Execute a survival tick. Broadcasts the tick event for bootstrap
        /// systems to update ambient, conduction, warmth etc.
        /// </summary>
        private static void Tick(Player player, float dt)
        {
            try
            {
                // A multicast invoke stops at the first handler that throws, so later subscribers
                // miss that tick. The catch makes sure the save below still runs.
                OnSurvivalTick?.Invoke(player, CurrentState, dt);
            }
            catch (Exception ex)
            {
                VikingClimatePlugin.Log.LogError($"Error in survival tick handler: {ex}");
            }

            // Writes warmth into custom data every tick, so a save picks up a value at most one
            // tick old.
            OnPlayerSave(player);
        }
    }
}
