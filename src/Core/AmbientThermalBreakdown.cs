using System.Collections.Generic;

namespace VikingClimate.Core
{
    /// <summary>
    /// Structure to hold detailed ambient breakdown calculations for diagnostic tooltips.
    /// </summary>
    public struct AmbientThermalBreakdown
    {
        public string BiomeName;
        public float BiomeBaseTemp;
        public float AltitudeDelta;
        public float TimeOfDayDelta;
        public string WeatherName;
        public float WeatherDelta;
        public string SeasonName;
        public float SeasonDelta;
        public float WindChillDelta;
        public float OutdoorAmbient;
        /// <summary>
        /// Biome base plus the ground offset, with half the altitude and season terms; set in
        /// StructuralGraph mode above ground.
        /// </summary>
        public float GroundTemperature;
        public float FireWarmthDelta;
        public string FireSourceDescription; // Detailed description of primary or combined fires
        /// <summary>
        /// Lists every contributing fire, while FireSourceDescription holds a single summary
        /// string.
        /// </summary>
        public List<string> FireSources; // Detailed description of all contributing fires
        public bool IsSheltered;
        public bool IsSubterranean;
        public float SubterraneanOffset;
        public float RawWindSpeedKmh;
        public bool IsDwellingHeatActive;
        /// <summary>
        /// Null when the position is not inside a dwelling.
        /// </summary>
        public Features.Temperature.DwellingThermalProfile? DwellingProfile;
    }
}
