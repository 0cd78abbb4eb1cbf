using System.Globalization;

namespace VikingClimate.Core
{
    /// <summary>
    /// Exposes the detailed breakdown of ambient temperature factors for tooltips.
    /// </summary>
    public class AmbientThermalBreakdown
    {
        public float BaseTemperature { get; set; }
        public float SeasonalOffset { get; set; }
        public float AltitudeOffset { get; set; }
        public float FinalAmbient { get; set; }
    }

    /// <summary>
    /// Holds the current survival state driven by the temperature-adaptation model.
    /// </summary>
    public class SurvivalState
    {
        public const string KeyPrefix = "VikingClimate_";
        public const string KeyBodyWarmth = KeyPrefix + "BodyWarmth";
        /// <summary>
        /// Read only as a fallback; saves always use the new key, so the old value is superseded
        /// after the first save.
        /// </summary>
        public const string LegacyKeyBodyWarmth = "VikingSurvival_BodyWarmth";

        /// <summary>Core physiological body temperature (°C).</summary>
        public float BodyWarmth { get; set; } = 22.0f;

        /// <summary>Environmental ambient temperature target computed this tick (°C).</summary>
        public float AmbientTemperature { get; set; } = 20.0f;

        /// <summary>Total environmental insulation rating currently defending the body.</summary>
        public float InsulationRating { get; set; } = 0f;

        /// <summary>Cumulative wind chill penalty defeating insulation.</summary>
        public float WindChill { get; set; } = 0f;

        /// <summary>Cumulative external heat gain from nearby fires.</summary>
        public float FireWarmth { get; set; } = 0f;

        /// <summary>Soaking wet survival multiplier applied this frame.</summary>
        public float WetMultiplier { get; set; } = 1.0f;

        /// <summary>Active wind ventilation multiplier applied this frame.</summary>
        public float WindMultiplier { get; set; } = 1.0f;

        /// <summary>Active material insulation r-value multiplier.</summary>
        public float InsulationMultiplier { get; set; } = 1.0f;

        /// <summary>Breakdown of the ambient temperature factors.</summary>
        public AmbientThermalBreakdown? Breakdown;

        /// <summary>Whether the player is currently inside a closed shelter.</summary>
        public bool IsInShelter { get; set; } = false;

        /// <summary>Whether there is an active firepit/fire providing external heat warming.</summary>
        public bool IsNearFire { get; set; } = false;

        /// <summary>Real-time physiological rate of change for thermodynamic reporting.</summary>
        public float TemperatureVelocity { get; set; } = 0f;

        /// <summary>Raw Newtonian thermal conduction loss rate before active exertion thermoregulation.</summary>
        public float ConductionRate { get; set; } = 0f;
        public bool IsResting { get; set; } = false;
        public bool IsReverting { get; set; } = false;
        public bool HasFrostMead { get; set; } = false;

        /// <summary>
        /// Loads survival state from player custom data.
        /// </summary>
        public void LoadFromPlayer(Player player)
        {
            if (player?.m_customData == null) return;

            // The new key takes priority; the legacy key is tried only when the new one is absent.
            if (player.m_customData.TryGetValue(KeyBodyWarmth, out string val) ||
                player.m_customData.TryGetValue(LegacyKeyBodyWarmth, out val))
            {
                // Invariant culture keeps a decimal comma locale from misreading the value; an
                // unparsable string keeps the default 22.
                if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float bw))
                    BodyWarmth = bw;
            }
        }

        /// <summary>
        /// Saves survival state to player custom data.
        /// </summary>
        public void SaveToPlayer(Player player)
        {
            if (player?.m_customData == null) return;

            // Two decimals in invariant culture: 36.4567 is stored as "36.46", matching what the
            // load path parses.
            player.m_customData[KeyBodyWarmth] =
                BodyWarmth.ToString("F2", CultureInfo.InvariantCulture);
        }
    }
}
