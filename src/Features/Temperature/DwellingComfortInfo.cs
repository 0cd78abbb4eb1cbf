/*
 * Holds one dwelling-comfort result: level (default 1), shelter flag, counted items with value and
 * group, and redundant count.
 */
using System.Collections.Generic;

namespace VikingClimate.Features.Temperature
{
    public class DwellingComfortInfo
    {
        public int TotalComfort { get; set; } = 1;
        public bool InShelter { get; set; }
        public List<(string Name, int Value, string Group)> ContributingItems { get; } = new List<(string, int, string)>();
        public int RedundantCount { get; set; }
    }
}
