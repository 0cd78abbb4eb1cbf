namespace VikingClimate.Common
{
    /// <summary>
    /// Selects how building temperatures evolve while no player is nearby.
    /// </summary>
    public enum OfflineThermalMode
    {
        Freeze,
        DecayWhenUnlit,
        AlwaysDecay
    }
}
