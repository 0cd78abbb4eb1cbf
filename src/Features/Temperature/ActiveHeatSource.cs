/*
 * Snapshots a Fireplace or a Smelter as a heat source. Each constructor reads a position, a
 * localized display name, whether the source is running, its power and two status strings once,
 * and exposes them through getter-only properties. Only the reference that matches the constructor
 * used is set; the other stays null. The node set and the per-node energy map start empty, and the
 * three energy totals start at zero. Callers fill them through the collections and setters, and
 * TotalDepositedEnergy sums the map each time it is read.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingClimate.Features.Temperature.Services;

namespace VikingClimate.Features.Temperature
{
    public class ActiveHeatSource
    {
        public GameObject GameObject { get; }
        public Transform Transform { get; }
        public Vector3 Position { get; }
        public string DisplayName { get; }
        public bool IsActive { get; }
        public float Power { get; }
        public string ActiveStatusText { get; }
        public string InactiveStatusText { get; }
        
        public Fireplace FireplaceRef { get; }
        public Smelter SmelterRef { get; }

        /// <summary>
        /// Both collections are created empty with each instance and never replaced, so callers
        /// fill them in place.
        /// </summary>
        public HashSet<int> ImpactedNodeIds { get; } = new HashSet<int>();
        public Dictionary<int, float> ImpactedEnergyPerNode { get; } = new Dictionary<int, float>();

        public float AbsorbedStructureEnergy { get; set; }
        public float AbsorbedGroundEnergy { get; set; }
        public float EscapedAirEnergy { get; set; }

        /// <summary>
        /// Recomputed on every read by summing every value in ImpactedEnergyPerNode; an empty map
        /// gives 0.
        /// </summary>
        public float TotalDepositedEnergy
        {
            get
            {
                float total = 0f;
                foreach (var kvp in ImpactedEnergyPerNode) total += kvp.Value;
                return total;
            }
        }

        public ActiveHeatSource(Fireplace fp)
        {
            FireplaceRef = fp;
            GameObject = fp.gameObject;
            Transform = fp.transform;
            // Sampled 0.35 units above the fireplace transform, compared with 1.2 units for a
            // smelter.
            Position = fp.transform.position + Vector3.up * 0.35f;
            
            // The name falls back from m_name to the Piece's m_name, then to the object name with
            // "(Clone)" removed and trimmed, so "x(Clone) " becomes "x". Localization is skipped
            // when Localization.instance is null.
            string rawName = fp.m_name;
            if (string.IsNullOrEmpty(rawName))
            {
                Piece p = fp.GetComponent<Piece>();
                rawName = p != null && !string.IsNullOrEmpty(p.m_name) ? p.m_name : fp.gameObject.name.Replace("(Clone)", "").Trim();
            }
            DisplayName = Localization.instance != null ? Localization.instance.Localize(rawName) : rawName;
            
            IsActive = ThermalMaterialDatabase.IsFireplaceLit(fp);
            Power = ThermalMaterialDatabase.GetFireplacePower(fp);
            ActiveStatusText = "Burning (Active)";
            InactiveStatusText = "Unlit / Extinguished";
        }

        public ActiveHeatSource(Smelter sm)
        {
            SmelterRef = sm;
            GameObject = sm.gameObject;
            Transform = sm.transform;
            Position = sm.transform.position + Vector3.up * 1.2f;

            string rawName = sm.m_name;
            if (string.IsNullOrEmpty(rawName))
            {
                Piece p = sm.GetComponent<Piece>();
                rawName = p != null && !string.IsNullOrEmpty(p.m_name) ? p.m_name : sm.gameObject.name.Replace("(Clone)", "").Trim();
            }
            DisplayName = Localization.instance != null ? Localization.instance.Localize(rawName) : rawName;

            IsActive = ThermalMaterialDatabase.IsSmelterActive(sm);
            Power = ThermalMaterialDatabase.GetSmelterPower(sm);
            // The test runs on the raw, unlocalized name, so a name containing "kiln" in any
            // letter case reads as burning rather than smelting.
            ActiveStatusText = rawName.ToLowerInvariant().Contains("kiln") ? "Burning (Active)" : "Smelting (Active)";
            InactiveStatusText = "Idle / No Fuel or Ore";
        }
    }
}
