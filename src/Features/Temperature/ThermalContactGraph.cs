using System.Collections.Generic;
using UnityEngine;

namespace VikingClimate.Features.Temperature
{
    /// <summary>
    /// Represents a thermal wall/face contact interface between a source node and a target node.
    /// </summary>
    public class ThermalContactEdge
    {
        public PieceThermalNode Source { get; }
        public PieceThermalNode Target { get; }

        private readonly float m_fallbackK;

        /// <summary>
        /// Harmonic mean of the two material conductivities, so the less conductive side dominates.
        /// For example, k1 = 40 and k2 = 10 give 2*40*10/50 = 16. The 0.001 floor on the sum
        /// prevents division by zero when both are zero, in which case the result is 0.
        /// </summary>
        public float InterfaceConductivity
        {
            get
            {
                if (Source != null && Target != null)
                {
                    float k1 = Source.MaterialConductivity;
                    float k2 = Target.MaterialConductivity;
                    // Thermal interface resistivity averaging: 2*k1*k2 / (k1 + k2)
                    return 2.0f * k1 * k2 / Mathf.Max(0.001f, k1 + k2);
                }
                // The stored fallback is used only when either endpoint is null.
                return m_fallbackK;
            }
        }

        public ThermalContactEdge(PieceThermalNode source, PieceThermalNode target)
        {
            Source = source;
            Target = target;
            m_fallbackK = 40f; // Standard fallback for wood-to-wood contact
        }

        /// <summary>
        /// Both ends are set to the same node. While that node is non-null, the harmonic mean of k
        /// with itself is k, so the node's own material conductivity wins over the value passed
        /// here.
        /// </summary>
        public ThermalContactEdge(PieceThermalNode target, float interfaceConductivity)
        {
            Source = target;
            Target = target;
            m_fallbackK = interfaceConductivity;
        }
    }

    /// <summary>
    /// Represents a single piece (node) inside the thermal graph, storing its thermal parameters,
    /// temperature, and direct thermal contact edges to neighbors.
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

        /// <summary>
        /// Topological Cluster/Zone ID assigned by graph traversal. Used to enforce structural thermal
        /// isolation so disconnected structures do not exchange heat through air.
        /// </summary>
        public int ClusterId { get; set; } = 0;

        /// <summary>
        /// Most recently advanced, stable solid temperature. Read by player queries.
        /// </summary>
        public float CurrentTemperature { get; set; }

        /// <summary>
        /// Set alongside CurrentTemperature when a node is forced or snapped to its cluster's
        /// equilibrium; the solver itself sums contact contributions in DeltaEnergy.
        /// </summary>
        public float NextTemperature { get; set; }

        /// <summary>
        /// Auxiliary tick solver fields used in cooldown and pairwise simultaneous flux linear solver.
        /// </summary>
        public float TempAtStepStart { get; set; }
        public float DeltaEnergy { get; set; }
        public float DirectHeatFlux { get; set; } // Direct environmental/sun radiation absorption flux
        public float DesiredOutSum { get; set; }
        public float DesiredInSum { get; set; }
        public float MinColdNeighborTemp { get; set; }
        public float MaxHotNeighborTemp { get; set; }
        
        public float ActualConductiveInflux { get; set; }
        public float ActualConductiveOutflux { get; set; }

        /// <summary>
        /// Last temperature synchronized to ZDO, to prevent spamming network updates.
        /// </summary>
        public float LastSyncedTemperature { get; set; } = -999f;

        /// <summary>
        /// Thermal properties fetched from material dictionaries.
        /// </summary>
        public float HeatCapacity => ThermalGraphManager.GetMaterialHeatCapacity(MaterialType);
        public float AirLossRate => ThermalGraphManager.GetMaterialAirLoss(MaterialType);
        public float MaterialConductivity => ThermalGraphManager.GetMaterialConductivity(MaterialType);
        public float DirectAbsorption => ThermalGraphManager.GetMaterialAbsorption(MaterialType);

        /// <summary>
        /// Percentage (0.0 to 1.0) of weather protection overhead / walls.
        /// </summary>
        public float CoverPercentage { get; set; }

        /// <summary>
        /// Whether the piece is under a roof.
        /// </summary>
        public bool UnderRoof { get; set; }

        /// <summary>
        /// Pre-scaled transfer coefficients applied to fit total conductance within physical limits.
        /// </summary>
        public float ScaleOut { get; set; } = 1.0f;
        public float ScaleIn { get; set; } = 1.0f;

        /// <summary>
        /// Roof-less cover counts only partially. For example, 50% cover without a roof and an
        /// unroofed factor of 0.4 give 0.5 * 0.4 = 0.2.
        /// </summary>
        public float RawShelterFactor => CoverPercentage * (UnderRoof ? 1.0f : (VikingClimate.Configuration.ModConfig.InsulationUnroofedFactor?.Value ?? 0.4f));

        public float InsulationFactor
        {
            get
            {
                float raw = Mathf.Clamp01(RawShelterFactor);
                float beta = VikingClimate.Configuration.ModConfig.ShelterAirLossBeta?.Value ?? 1.0f;
                // A beta at or near zero turns shelter into a step: any cover above 0.001 counts
                // as full insulation.
                if (beta <= 0.001f) return raw > 0.001f ? 1.0f : 0.0f;
                // Dividing by beta rescales how quickly cover reaches full insulation. With raw
                // 0.2, beta 0.5 gives 0.4, and beta 1 leaves raw unchanged. The result is capped
                // at 1, so effective air loss never goes negative.
                return Mathf.Clamp01(raw / beta);
            }
        }

        /// <summary>
        /// Air loss scaled by the effective shelter insulation factor (which equals raw factor
        /// unless ShelterAirLossBeta is enabled and scales it differently).
        /// </summary>
        public float EffectiveAirLossRate => AirLossRate * Mathf.Max(0f, 1.0f - InsulationFactor);

        /// <summary>
        /// Cache of edges attached to this piece node.
        /// </summary>
        public List<ThermalContactEdge> Edges { get; } = new List<ThermalContactEdge>(6);

        public PieceThermalNode(
            int instanceId,
            ZDOID zdoid,
            Piece pieceRef,
            Vector3 position,
            Bounds bounds,
            string pieceName,
            string materialType,
            float initialTemperature,
            float heatCapacity = 0f,
            float airLossRate = 0f,
            float materialConductivity = 0f,
            float directAbsorption = 0f)
        {
            InstanceId = instanceId;
            Zdoid = zdoid;
            PieceRef = pieceRef;
            Position = position;
            WorldBounds = bounds;
            PieceName = pieceName;
            MaterialType = materialType;
            // Next and last-synced temperatures are seeded with the same value, so a new node
            // starts stable and does not look changed since its last sync.
            CurrentTemperature = initialTemperature;
            NextTemperature = initialTemperature;
            LastSyncedTemperature = initialTemperature;
        }

        /// <summary>
        /// Registers or updates a thermal contact edge face to a target neighbor.
        /// </summary>
        public void AddOrUpdateEdge(PieceThermalNode neighbor, float conductivity = 0f)
        {
            // Neighbours are matched by InstanceId, so a node keeps at most one edge per
            // neighbour. A null neighbour throws here.
            for (int i = 0; i < Edges.Count; i++)
            {
                if (Edges[i].Target.InstanceId == neighbor.InstanceId)
                {
                    // The existing edge is replaced in place rather than added again, which keeps
                    // the edge order stable.
                    Edges[i] = new ThermalContactEdge(this, neighbor);
                    return;
                }
            }

            Edges.Add(new ThermalContactEdge(this, neighbor));
        }

        /// <summary>
        /// Removes an edge to a specific neighbor.
        /// </summary>
        public void RemoveEdge(int neighborInstanceId)
        {
            // Iterating backwards lets RemoveAt run without skipping the element that shifts into
            // the freed slot. Every edge to that neighbour is removed.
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
