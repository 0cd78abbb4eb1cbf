/*
 * Wraps either a Fireplace or a Smelter in one uniform heat-source record. The constructor reads
 * everything once: a position raised above the object, a localized display name, whether it is
 * running, its heat power from ThermalGraphManager, and the status text for each state. The
 * snapshot does not follow later changes, so a new instance is needed to see them. Only one of
 * FireplaceRef and SmelterRef is set, depending on which constructor ran.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.StatusEffects;

namespace VikingClimate.Features.Temperature
{
    /// <summary>
    /// Describes a campfire, hearth, or smelter heat source with its position, display name, activity and power.
    /// </summary>
    public class ActiveHeatSource
    {
        public GameObject GameObject { get; }
        public Transform Transform { get; }
        public Vector3 Position { get; }
        public string DisplayName { get; }
        public bool IsActive { get; }
        public float Power { get; }
        /// <summary>
        /// Starts empty; the property is get-only, but the set itself can still be added to by
        /// callers.
        /// </summary>
        public HashSet<int> ImpactedNodeIds { get; } = new HashSet<int>();
        public string ActiveStatusText { get; }
        public string InactiveStatusText { get; }
        public Fireplace FireplaceRef { get; }
        public Smelter SmelterRef { get; }

        public ActiveHeatSource(Fireplace fp)
        {
            FireplaceRef = fp;
            GameObject = fp.gameObject;
            Transform = fp.transform;
            // Fireplaces are sampled 0.35 units above their pivot, smelters 1.2 units above
            // theirs.
            Position = fp.transform.position + Vector3.up * 0.35f;

            string name = fp.m_name;
            if (string.IsNullOrEmpty(name))
            {
                Piece p = fp.GetComponent<Piece>();
                // The name falls back from m_name to the Piece's m_name, then to the GameObject
                // name with "(Clone)" removed, so "fire_pit(Clone)" becomes "fire_pit".
                name = p != null && !string.IsNullOrEmpty(p.m_name) ? p.m_name : fp.gameObject.name.Replace("(Clone)", "").Trim();
            }
            // Without a Localization instance the raw, unlocalized name is shown.
            DisplayName = Localization.instance != null ? Localization.instance.Localize(name) : name;

            IsActive = fp.IsBurning();
            Power = ThermalGraphManager.GetFireplacePower(fp);
            ActiveStatusText = "Burning (Active)";
            InactiveStatusText = "Unlit / Extinguished";
        }

        public ActiveHeatSource(Smelter sm)
        {
            SmelterRef = sm;
            GameObject = sm.gameObject;
            Transform = sm.transform;
            Position = sm.transform.position + Vector3.up * 1.2f;

            string name = sm.m_name;
            if (string.IsNullOrEmpty(name))
            {
                Piece p = sm.GetComponent<Piece>();
                name = p != null && !string.IsNullOrEmpty(p.m_name) ? p.m_name : sm.gameObject.name.Replace("(Clone)", "").Trim();
            }
            DisplayName = Localization.instance != null ? Localization.instance.Localize(name) : name;

            IsActive = sm.IsActive();
            Power = ThermalGraphManager.GetSmelterPower(sm);
            // The kiln check uses the name before localization, lowercased, so a name containing
            // "Kiln" in any case gets "Burning" instead of "Smelting".
            ActiveStatusText = name.ToLowerInvariant().Contains("kiln") ? "Burning (Active)" : "Smelting (Active)";
            InactiveStatusText = "Idle / No Fuel or Ore";
        }
    }
}
