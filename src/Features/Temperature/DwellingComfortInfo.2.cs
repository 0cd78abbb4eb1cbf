/*
 * Holds one dwelling-comfort result: the total comfort level (1 until set), whether the player
 * counts as sheltered, each contributing piece with its name, amount and group, and a count of
 * redundant pieces.
 */
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using VikingClimate;
using VikingClimate.Configuration;

namespace VikingClimate.Features.Temperature
{
    /// <summary>
    /// Encapsulates comfort status and the itemized breakdown of contributing comfort pieces.
    /// </summary>
    public class DwellingComfortInfo
    {
        public int TotalComfort { get; set; } = 1;
        public List<(string name, int contribution, string group)> ContributingItems { get; } = new List<(string, int, string)>();
        public bool InShelter { get; set; }
        public int RedundantCount { get; set; }
    }
}
