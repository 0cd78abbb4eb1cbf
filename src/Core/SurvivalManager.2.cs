using System;
using VikingClimate.Configuration;
using VikingClimate.Features.Temperature;
using VikingClimate.UI;
using VikingLib.Stats;
using UnityEngine;

namespace VikingClimate.Core
{
    /// <summary>
    /// Handles player spawn, save, and periodic survival ticks.
    /// Updated for the new temperature-adaptation model.
    /// </summary>
    public static class SurvivalManager
    {
        /// <summary>
        /// Shared owner key for both Waterlogged modifiers, so they can be identified together as
        /// this manager's.
        /// </summary>
        private static readonly object WaterloggedOwnerKey = new object();

        /// <summary>
        /// Current active survival state for the local player.
        /// </summary>
        public static SurvivalState CurrentState { get; } = new SurvivalState();

        /// <summary>
        /// Whether the manager has been initialized.
        /// </summary>
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Tick interval in seconds.
        /// </summary>
        private const float TickInterval = 1.0f;

        /// <summary>
        /// Time since last tick.
        /// </summary>
        private static float _tickTimer = 0f;

        /// <summary>
        /// Initializes the survival system.
        /// </summary>
        public static void Init()
        {
            if (IsInitialized) return;
            IsInitialized = true;
            VikingClimatePlugin.Log.LogInfo("SurvivalManager initialized.");
        }

        /// <summary>
        /// Called when a player spawns. Loads saved survival state and registers the waterlogged modifiers.
        /// </summary>
        public static void OnPlayerSpawn(Player player)
        {
            // Only the local player's state is tracked; remote players spawning must not overwrite
            // it.
            if (player == null || player != Player.m_localPlayer) return;

            CurrentState.LoadFromPlayer(player);

            VikingClimatePlugin.Log.LogInfo(
                $"Loaded survival state for '{player.GetPlayerName()}': " +
                $"BodyWarmth={CurrentState.BodyWarmth:F1}°C");

            // Registered on every spawn; each registration adds modifiers again through the stat
            // manager.
            RegisterWaterloggedModifiers(player);
        }

        private static void RegisterWaterloggedModifiers(Player player)
        {
            const string WaterloggedName = "Waterlogged";

            // The modifier stays registered and its condition is checked against the Wet effect,
            // so speed drops 5 percent only while wet.
            CharacterStatManager.AddIncreased(
                player, CharacterStats.JogSpeed, -0.05f, WaterloggedName,
                c => c.GetSEMan()?.HaveStatusEffect(SEMan.s_statusEffectWet) ?? false,
                WaterloggedOwnerKey
            );

            CharacterStatManager.AddIncreased(
                player, CharacterStats.RunSpeed, -0.05f, WaterloggedName,
                c => c.GetSEMan()?.HaveStatusEffect(SEMan.s_statusEffectWet) ?? false,
                WaterloggedOwnerKey
            );
        }

        /// <summary>
        /// Called when a player saves. Persists survival state to player custom data.
        /// </summary>
        public static void OnPlayerSave(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            CurrentState.SaveToPlayer(player);
        }

        /// <summary>
        /// Called every frame while the game runs. Ticks at a fixed interval.
        /// </summary>
        public static void Update(Player player, float dt)
        {
            if (!ModConfig.ModEnabled.Value) return;
            if (player == null || player != Player.m_localPlayer) return;
            // The timer pauses while dead or teleporting, so that time is not counted toward the
            // next tick.
            if (player.IsDead() || player.IsTeleporting()) return;

            _tickTimer += dt;
            if (_tickTimer >= TickInterval)
            {
                // Passes the real elapsed time, not the 1-second interval: a 1.3-second frame gap
                // gives a 1.3-second tick.
                float tickDt = _tickTimer;
                _tickTimer = 0f;
                Tick(player, tickDt);
            }
        }

        /// <summary>
        /// Invoked on each survival tick to dispatch temperature calculations and UI updates.
        /// </summary>
        public static event Action<Player, SurvivalState, float>? OnSurvivalTick;

        /// <summary>
        /// Executes the survival tick and save.
        /// </summary>
        private static void Tick(Player player, float dt)
        {
            // A failing handler is logged and must not stop the save below, or body warmth would
            // go unsaved.
            try
            {
                OnSurvivalTick?.Invoke(player, CurrentState, dt);
            }
            catch (Exception ex)
            {
                VikingClimatePlugin.Log.LogError(
                    $"Error in survival tick handler: {ex}");
            }

            // Saves into custom data every tick so the latest warmth is in memory when the game
            // writes the character.
            OnPlayerSave(player);
        }
    }
}
