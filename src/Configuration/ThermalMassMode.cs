/*
 * Lists the two thermal mass modes: StructuralGraph and Fallback.
 */
namespace VikingClimate.Configuration
{
    public enum ThermalMassMode
    {
        StructuralGraph,
        Fallback
    }
}
