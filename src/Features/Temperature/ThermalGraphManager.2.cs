/*
 * Models building pieces as nodes of a heat-contact graph. Each PieceThermalNode keeps its
 * temperature, exposure and per-step bookkeeping. It reads its material properties from
 * ThermalGraphManager by MaterialType on every access, so a changed material table takes effect
 * without rebuilding nodes. Each node owns a list of directed ThermalContactEdge objects, and an
 * edge computes its conductivity live from the materials at both ends.
 */
using System.Collections.Generic;
using Jotunn.Extensions;
using UnityEngine;
using VikingClimate.Core;

namespace VikingClimate.Features.Temperature
{
    /// <summary>
    /// Represents a directed contact connection between two structural pieces.
    /// Calculates the interface conductivity used for thermal transport.
    /// </summary>
    public class ThermalContactEdge
    {
        public PieceThermalNode Source { get; }
        public PieceThermalNode Target { get; }

        /// <summary>
        /// Harmonic mean of the two materials, which leans toward the poorer conductor: with k1 =
        /// 40 and k2 = 10 it gives 800 / 50 = 16. The 0.001 floor keeps two zero conductivities at
        /// 0 instead of dividing by zero.
        /// </summary>
        public float InterfaceConductivity
        {
            get
            {
                if (Source != null && Target != null)
                {
                    // Harmonic average of both materials' conductivities
                    float k1 = Source.MaterialConductivity;
                    float k2 = Target.MaterialConductivity;
                    return (2f * k1 * k2) / Mathf.Max(0.001f, k1 + k2);
                }
                // Reached only when an endpoint is null.
                return m_fallbackK;
            }
        }

        private readonly float m_fallbackK;

        public ThermalContactEdge(PieceThermalNode source, PieceThermalNode target)
        {
            Source = source;
            Target = target;
            m_fallbackK = 40f;
        }

        /// <summary>
        /// Both ends are the given node, so while it is non-null the getter returns the harmonic
        /// mean of its conductivity with itself, which equals that conductivity; the passed value
        /// is used only if the node is null.
        /// </summary>
        public ThermalContactEdge(PieceThermalNode target, float interfaceConductivity)
        {
            Source = target;
            Target = target;
            m_fallbackK = interfaceConductivity;
        }
    }

    /// <summary>
    /// Represents a structural building piece within the thermal contact graph.
    /// Exposes material heat capacity, air loss, conductivity and absorption, and the piece's exposure state.
    /// </summary>
    public class PieceThermalNode
    {
        public int InstanceId { get; }
        public ZDOID Zdoid { get; }
        public Piece PieceRef { get; }
        public Vector3 Position { get; set; }
        public Bounds WorldBounds { get; set; }
        public string PieceName { get; }
        public string MaterialType { get; }

        public float CurrentTemperature { get; set; }
        /// <summary>
        /// AddOrUpdateEdge and RemoveEdge change only this list, never the neighbor's.
        /// </summary>
        public List<ThermalContactEdge> Edges { get; } = new List<ThermalContactEdge>(6);
        public float HeatCapacity => ThermalGraphManager.GetMaterialHeatCapacity(MaterialType);
        public float AirLossRate => ThermalGraphManager.GetMaterialAirLoss(MaterialType);
        public float MaterialConductivity => ThermalGraphManager.GetMaterialConductivity(MaterialType);
        public float DirectAbsorption => ThermalGraphManager.GetMaterialAbsorption(MaterialType);

        // Exposure & Roofed Coverage (0.0 = fully exposed, 1.0 = fully protected/roofed)
        public float CoverPercentage { get; set; } = 0f;
        public bool UnderRoof { get; set; } = false;
        /// <summary>
        /// Cover scaled by roofing: a roofed piece keeps its full CoverPercentage, and an unroofed
        /// one keeps the configured fraction, or 0.4 when the setting is absent. For example, cover
        /// 0.5 unroofed at 0.4 gives 0.2.
        /// </summary>
        public float InsulationFactor => CoverPercentage * (UnderRoof ? 1.0f : (VikingClimate.Configuration.ModConfig.InsulationUnroofedFactor?.Value ?? 0.4f));
        /// <summary>
        /// Air loss reduced by insulation and clamped at zero: an InsulationFactor of 0.2 leaves
        /// 80% of AirLossRate.
        /// </summary>
        public float EffectiveAirLossRate => AirLossRate * Mathf.Max(0f, 1f - InsulationFactor);

        public float NextTemperature { get; set; }
        public float TempAtStepStart { get; set; }

        public float DeltaEnergy { get; set; }
        public float DirectHeatFlux { get; set; }

        public float DesiredOutSum { get; set; }
        public float DesiredInSum { get; set; }
        public float ScaleOut { get; set; } = 1.0f;
        public float ScaleIn { get; set; } = 1.0f;

        public float MinColdNeighborTemp { get; set; }
        public float MaxHotNeighborTemp { get; set; }
        public float ActualConductiveInflux { get; set; }
        public float ActualConductiveOutflux { get; set; }

        public PieceThermalNode(int instanceId, ZDOID zdoid, Piece pieceRef, Vector3 position, Bounds bounds,
            string pieceName, string materialType, float initialTemperature, float heatCapacity = 0f,
            float airLossRate = 0f, float materialConductivity = 0f, float directAbsorption = 0f)
        {
            InstanceId = instanceId;
            Zdoid = zdoid;
            PieceRef = pieceRef;
            Position = position;
            WorldBounds = bounds;
            PieceName = pieceName;
            MaterialType = materialType;
            CurrentTemperature = initialTemperature;
            NextTemperature = initialTemperature;
        }

        /// <summary>
        /// Neighbors are matched by InstanceId, so repeated calls for the same neighbor replace its
        /// edge with a fresh one instead of adding another.
        /// </summary>
        public void AddOrUpdateEdge(PieceThermalNode neighbor, float conductivity = 0f)
        {
            for (int i = 0; i < Edges.Count; i++)
            {
                if (Edges[i].Target.InstanceId == neighbor.InstanceId)
                {
                    // If already connected, replace the edge; conductivity is recalculated from live materials.
                    Edges[i] = new ThermalContactEdge(this, neighbor);
                    return;
                }
            }

            // Directed edge from this node to the neighbor
            Edges.Add(new ThermalContactEdge(this, neighbor));
        }

        public void RemoveEdge(int neighborInstanceId)
        {
            // Walks backward so that RemoveAt does not shift entries not yet visited, and removes
            // every edge to that neighbor, not just the first.
            for (int i = Edges.Count - 1; i >= 0; i--)
            {
                if (Edges[i].Target.InstanceId == neighborInstanceId)
                {
                    Edges.RemoveAt(i);
                }
            }
        }
    }
}
