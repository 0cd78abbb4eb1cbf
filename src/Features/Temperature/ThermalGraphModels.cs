using System.Collections.Generic;

namespace VikingClimate.Features.Temperature
{
    /// <summary>
    /// Fluid-dynamic dwelling thermal profile representing a roofed compound, house, or mine shaft
    /// as a mathematically collapsed single node state.
    /// </summary>
    public struct DwellingThermalProfile
    {
        /// <summary>
        /// All pieces in the dwelling are collapsed into one node, so this single value stands for
        /// the whole interior.
        /// </summary>
        public float UniformTemperature;             // μ - Volume-weighted uniform internal air temperature (°C)
        public float TotalHeatCapacity;              // H_total - Summation of sensible heat capacities of all pieces
        public float TotalFireInflux;                // F_total - Summation of all internal flame barrel heat inputs (°C/s)
        public float TotalAirLossCoeff;              // ΣA - Summation of all outer wall draft loss coefficients
        public float TotalAirGain;                   // ΣA * (Tout - μ) when outdoors is warmer, else 0 - outer wall draft gain
        public float TotalAirLoss;                   // ΣA * (μ - Tout) when indoors is warmer, else 0 - outer wall draft loss
        /// <summary>
        /// Example: influx 2, gain 0, loss 2.5 (ΣA 0.5 times μ 15 minus Tout 10) gives a net flux
        /// of -0.5.
        /// </summary>
        public float NetFlux;                        // Net thermal heat flux F_net = TotalFireInflux + TotalAirGain - TotalAirLoss
        /// <summary>
        /// Continuing the example, with a heat capacity of 100 the rate is 0.005 °C/s; the sign of
        /// NetFlux gives the direction, and a zero capacity gives 0.
        /// </summary>
        public float ExpectedRateOfChange;           // Expected rate of change |dμ/dt| = |F_net| / TotalHeatCapacity (°C/s)
        /// <summary>
        /// Continuing the example, 10 + 2 / 0.5 gives 14 °C, where the net flux reaches zero; a ΣA
        /// of zero gives Tout.
        /// </summary>
        public float ExpectedEquilibriumTemp;        // Expected stable equilibrium air temp μ_eq = Tout + F_total / ΣA (°C)

        // Detailed composition inventory counters
        public int PieceCount;
        /// <summary>
        /// The counters below split PieceCount by material.
        /// </summary>
        public int WoodCount;
        public int StoneCount;
        public int CoreWoodCount;
        public int OtherCount;
        public int RoofedCount;
        public float AverageCoverPct;

        // Captured members
        public HashSet<PieceThermalNode> AllPieces;
    }

    /// <summary>
    /// Telemetry packet capturing runtime properties of the thermal network.
    /// </summary>
    public struct ThermalGraphTelemetry
    {
        public bool IsActive;
        public int TotalNodes;
        public int TotalEdges;
        public bool IsCycleActive;
        /// <summary>
        /// Read together with IsCycleActive, counting the steps left in the current cycle.
        /// </summary>
        public int CycleStepsRemaining;
        public float MaxDeltaT;

        // Heat sources
        public int ActiveFiresCount;
        /// <summary>
        /// Hit counts are reported separately for rays striking pieces, ground and open air.
        /// </summary>
        public int PieceRaysHit;
        public int GroundRaysHit;
        public int AirRaysHit;

        // Average temperatures
        public float AveragePieceSurfaceTemp;
        public float GroundTemp;

        // Player-facing outputs
        public float OutdoorAirTemp;
        public float DirectFlameWarmth;
        public float StructuralWarmth;
        public float EnclosureRatio;
        public bool IsSheltered;
    }
}
