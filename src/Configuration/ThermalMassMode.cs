using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;

namespace VikingClimate.Configuration
{
    /// <summary>
    /// Selects how thermal mass is evaluated: from the structural piece graph, or a fallback.
    /// </summary>
    public enum ThermalMassMode
    {
        StructuralGraph,
        Fallback
    }
}
