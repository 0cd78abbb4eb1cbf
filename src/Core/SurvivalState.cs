using System.Globalization;

namespace VikingClimate.Core
{
    /// <summary>
    /// Mutable state holding the player's current survival parameters.
    /// </summary>
    public class SurvivalState
    {
        /// <summary>
        /// Prefix for persisting survival state into player.m_customData.
        /// </summary>
        public const string KeyPrefix = "VikingClimate_";
        /// <summary>
        /// This key starts with KeyPrefix. The death flag uses the same prefix.
        /// </summary>
        public const string KeyBodyWarmth = "VikingClimate_BodyWarmth";
        /// <summary>
        /// The legacy key is only read, never written or removed, so it stays in custom data
        /// alongside the new key.
        /// </summary>
        public const string LegacyKeyBodyWarmth = "VikingSurvival_BodyWarmth";

        /// <summary>
        /// Custom-data key set by SurvivalManager.OnPlayerDeath when the local player dies.
        /// The next spawn (regardless of source: respawn button, saved death screen, reloaded
        /// world) consumes the flag and resets temperature to the outdoor ambient lookup at
        /// the new spawn position. This catches the case where the volatile
        /// PendingDeathRespawn flag is set but the player never sees the death screen before the
        /// next save/load round-trip.
        /// </summary>
        public const string KeyDeathReset = "VikingClimate_DeathReset";

        /// <summary>
        /// Breakdown of contributions to the current BodyWarmth target.
        /// </summary>
        public AmbientThermalBreakdown Breakdown = default;

        /// <summary>
        /// Current insulation rating from equipped gear.
        /// </summary>
        public float InsulationRating { get; set; } = 0f;

        /// <summary>
        /// Current wind chill value.
        /// </summary>
        public float WindChill { get; set; } = 0f;

        /// <summary>
        /// Current body warmth value in degrees Celsius.
        /// </summary>
        public float BodyWarmth { get; set; } = 22f;

        /// <summary>
        /// Current warmth from nearby fires.
        /// </summary>
        public float FireWarmth { get; set; } = 0f;

        /// <summary>
        /// Whether the player is currently sheltered (roof overhead, close interior).
        /// </summary>
        public bool IsInShelter { get; set; } = false;

        /// <summary>
        /// Whether the player is visibly near a lit fire (close or not).
        /// </summary>
        public bool IsNearFire { get; set; } = false;

        /// <summary>
        /// Current ambient temperature estimate at the player's location.
        /// </summary>
        public float AmbientTemperature { get; set; } = 20f;

        /// <summary>
        /// Temperature velocity — telemetry of <c>BodyWarmth</c> change in °C/s.
        /// Positive = warming, negative = cooling.
        /// </summary>
        public float TemperatureVelocity { get; set; } = 0f;

        /// <summary>
        /// Conduction rate from walls/fire (0–1).
        /// </summary>
        public float ConductionRate { get; set; } = 0f;

        /// <summary>
        /// Multiplier on the conduction rate while the player is wet or swimming.
        /// </summary>
        public float WetMultiplier { get; set; } = 1f;

        /// <summary>
        /// Multiplier on the conduction rate from wind exposure.
        /// </summary>
        public float WindMultiplier { get; set; } = 1f;

        /// <summary>
        /// Multiplier on the conduction rate from insulation (only while cooling).
        /// </summary>
        public float InsulationMultiplier { get; set; } = 1f;

        /// <summary>
        /// Whether the player is currently resting.
        /// </summary>
        public bool IsResting { get; set; } = false;

        /// <summary>
        /// Whether the player is reverting.
        /// </summary>
        public bool IsReverting { get; set; } = false;

        /// <summary>
        /// Whether the player has the FrostMead status effect.
        /// </summary>
        public bool HasFrostMead { get; set; } = false;

        /// <summary>
        /// Load persistent survival state from the player's custom data.
        /// </summary>
        public void LoadFromPlayer(Player player)
        {
            // A null player or missing custom data leaves the state unchanged.
            if (player?.m_customData == null)
                return;

            // Try the new VikingClimate keys first, then fall back to legacy VikingSurvival keys
            if (player.m_customData.TryGetValue(KeyBodyWarmth, out var rawWarmth) ||
                player.m_customData.TryGetValue(LegacyKeyBodyWarmth, out rawWarmth))
            {
                // Invariant culture matches the format SaveToPlayer writes, so a save made under
                // one locale loads under another. Because the new key short-circuits the lookup,
                // an unparseable new value does not fall back to the legacy key.
                if (float.TryParse(rawWarmth, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedWarmth))
                    BodyWarmth = parsedWarmth;
            }
        }

        /// <summary>
        /// Persist survival state into the player's custom data.
        /// </summary>
        public void SaveToPlayer(Player player)
        {
            // Same null rule as LoadFromPlayer: without custom data nothing is written.
            if (player?.m_customData == null)
                return;

            // Only BodyWarmth is persisted. F2 rounds to two decimals, so 36.456 is stored as
            // "36.46" and a save-load round trip loses anything finer than 0.01 °C.
            player.m_customData[KeyBodyWarmth] = BodyWarmth.ToString("F2", CultureInfo.InvariantCulture);
        }
    }
}
