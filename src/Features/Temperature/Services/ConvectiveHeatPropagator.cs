using System;
using System.Collections.Generic;
using UnityEngine;
using VikingClimate.Configuration;

namespace VikingClimate.Features.Temperature.Services
{
    /// <summary>
    /// Convective heat propagation from open fires and other convective heat sources.
    /// Handles air occlusion checks, directional wall blocking, and cluster-aware
    /// thermal isolation using ThermalMaterialDatabase properties.
    /// </summary>
    public static class ConvectiveHeatPropagator
    {
        // Pre-allocated hit buffer — sized for piece-density wall chains.
        private static readonly RaycastHit[] s_occlusionHits = new RaycastHit[32];
        /// <summary>
        /// Sorts hits by ascending distance.
        /// </summary>
        private static readonly Comparison<RaycastHit> s_hitComparison = (a, b) => a.distance.CompareTo(b.distance);

        // Reusable buffers for heat source propagation — avoids per-source list allocations.
        // Sized to cover a large base with many pieces without repeated array growth.
        private static readonly List<PieceThermalNode> s_candidates = new List<PieceThermalNode>(128);
        private static readonly List<float> s_demands = new List<float>(128);

        /// <summary>
        /// Gets convective heat parameters (total output in watts, max watts per piece, radius in meters)
        /// for a given thermal heat source based on its type.
        /// </summary>
        public static void GetConvectiveParameters(ActiveHeatSource source, out float totalWatts, out float maxWattsPerPiece, out float radius)
        {
            // A null DisplayName is treated as empty.
            string name = (source.DisplayName ?? "").ToLowerInvariant();
            if (source.GameObject != null)
            {
                name += " " + source.GameObject.name.ToLowerInvariant();
            }

            // The first match wins, so the order of these checks matters. "hanging"/"ceiling" must
            // come before "brazier", or hanging braziers would get standing values. The keyword
            // may come from either the display name or the object name.
            if (name.Contains("hearth"))
            {
                // Each setting falls back to the literal default while its config entry is null.
                totalWatts = ModConfig.ConvectiveHearthTotalWatts != null ? ModConfig.ConvectiveHearthTotalWatts.Value : 3200.0f;
                maxWattsPerPiece = ModConfig.ConvectiveHearthMaxWattsPerPiece != null ? ModConfig.ConvectiveHearthMaxWattsPerPiece.Value : 50.0f;
                radius = ModConfig.ConvectiveHearthRadius != null ? ModConfig.ConvectiveHearthRadius.Value : 12.0f;
            }
            else if (name.Contains("hanging") || name.Contains("ceiling"))
            {
                totalWatts = ModConfig.ConvectiveHangingBrazierTotalWatts != null ? ModConfig.ConvectiveHangingBrazierTotalWatts.Value : 600.0f;
                maxWattsPerPiece = ModConfig.ConvectiveHangingBrazierMaxWattsPerPiece != null ? ModConfig.ConvectiveHangingBrazierMaxWattsPerPiece.Value : 30.0f;
                radius = ModConfig.ConvectiveHangingBrazierRadius != null ? ModConfig.ConvectiveHangingBrazierRadius.Value : 7.0f;
            }
            else if (name.Contains("brazier"))
            {
                totalWatts = ModConfig.ConvectiveStandingBrazierTotalWatts != null ? ModConfig.ConvectiveStandingBrazierTotalWatts.Value : 600.0f;
                maxWattsPerPiece = ModConfig.ConvectiveStandingBrazierMaxWattsPerPiece != null ? ModConfig.ConvectiveStandingBrazierMaxWattsPerPiece.Value : 30.0f;
                radius = ModConfig.ConvectiveStandingBrazierRadius != null ? ModConfig.ConvectiveStandingBrazierRadius.Value : 7.0f;
            }
            else if (name.Contains("bonfire"))
            {
                totalWatts = ModConfig.ConvectiveBonfireTotalWatts != null ? ModConfig.ConvectiveBonfireTotalWatts.Value : 2000.0f;
                maxWattsPerPiece = ModConfig.ConvectiveBonfireMaxWattsPerPiece != null ? ModConfig.ConvectiveBonfireMaxWattsPerPiece.Value : 60.0f;
                radius = ModConfig.ConvectiveBonfireRadius != null ? ModConfig.ConvectiveBonfireRadius.Value : 14.0f;
            }
            else if (name.Contains("smelter") || name.Contains("blast") || name.Contains("kiln"))
            {
                totalWatts = ModConfig.ConvectiveIndustrialTotalWatts != null ? ModConfig.ConvectiveIndustrialTotalWatts.Value : 3000.0f;
                maxWattsPerPiece = ModConfig.ConvectiveIndustrialMaxWattsPerPiece != null ? ModConfig.ConvectiveIndustrialMaxWattsPerPiece.Value : 60.0f;
                radius = ModConfig.ConvectiveIndustrialRadius != null ? ModConfig.ConvectiveIndustrialRadius.Value : 12.0f;
            }
            else if (name.Contains("torch") || name.Contains("sconce"))
            {
                totalWatts = ModConfig.ConvectiveTorchTotalWatts != null ? ModConfig.ConvectiveTorchTotalWatts.Value : 50.0f;
                maxWattsPerPiece = ModConfig.ConvectiveTorchMaxWattsPerPiece != null ? ModConfig.ConvectiveTorchMaxWattsPerPiece.Value : 10.0f;
                radius = ModConfig.ConvectiveTorchRadius != null ? ModConfig.ConvectiveTorchRadius.Value : 3.0f;
            }
            else // campfire and generic
            {
                totalWatts = ModConfig.ConvectiveCampfireTotalWatts != null ? ModConfig.ConvectiveCampfireTotalWatts.Value : 800.0f;
                maxWattsPerPiece = ModConfig.ConvectiveCampfireMaxWattsPerPiece != null ? ModConfig.ConvectiveCampfireMaxWattsPerPiece.Value : 25.0f;
                radius = ModConfig.ConvectiveCampfireRadius != null ? ModConfig.ConvectiveCampfireRadius.Value : 6.0f;
            }
        }

        /// <summary>
        /// Executes a single convection pass for all active convective heat sources in the zone.
        /// </summary>
        public static void ExecuteConvection(List<ActiveHeatSource> trackedHeatSources, Dictionary<int, PieceThermalNode> nodes, int pieceLayerMask)
        {
            // Cluster ids must be current before any source runs, because the occlusion test
            // compares them.
            ThermalRelaxationSolver.UpdateClusterIds(nodes);
            for (int i = 0; i < trackedHeatSources.Count; i++)
            {
                var source = trackedHeatSources[i];
                if (source.IsActive && source.GameObject != null)
                {
                    PropagateConvectiveHeat(source, nodes, pieceLayerMask);
                }
            }
        }

        /// <summary>
        /// Clears direct heat impacts on all node structures and recalculates impacts from active convective heat sources.
        /// </summary>
        public static void RecalculateAllDirectHeat(List<ActiveHeatSource> trackedHeatSources, Dictionary<int, PieceThermalNode> nodes,
            int pieceLayerMask, Action<int> wakeCycle)
        {
            // Propagation adds to DirectHeatFlux with +=, so flux is zeroed first. Without this,
            // each recalculation would stack on the last.
            foreach (var kvp in nodes)
            {
                kvp.Value.DirectHeatFlux = 0f;
            }

            bool hasActiveSource = false;
            for (int i = 0; i < trackedHeatSources.Count; i++)
            {
                if (trackedHeatSources[i].IsActive && trackedHeatSources[i].GameObject != null)
                {
                    hasActiveSource = true;
                    break;
                }
            }

            if (hasActiveSource)
            {
                ExecuteConvection(trackedHeatSources, nodes, pieceLayerMask);
                // Runs only when at least one source is active, so bases whose fires are all out
                // are not woken here.
                wakeCycle(15);
            }
        }

        /// <summary>
        /// Propagates convective heat outward from an open source along straight-line raycasts,
        /// gated by air occlusion and atomic wall blocking. Optionally performs a query-only (recordOnly = true)
        /// pass for potential impact reporting.
        /// </summary>
        public static void PropagateConvectiveHeat(ActiveHeatSource source, Dictionary<int, PieceThermalNode> nodes, int pieceLayerMask, bool recordOnly = false, List<PieceThermalNode> impactedOut = null)
        {
            if (source == null || source.GameObject == null || !source.IsActive) return;

            GetConvectiveParameters(source, out float totalWatts, out float maxWattsPerPiece, out float radius);

            Vector3 firePos = source.Position + Vector3.up * 0.2f; // Emit from the flame position
            Transform sourceTransform = source.Transform;

            // Phase 1 — gather candidates and compute raw demand.
            // Buffers are reused across calls to avoid per-source heap allocations.
            s_candidates.Clear();
            // These are shared static buffers, so calls must not overlap. s_candidates and
            // s_demands stay index-aligned.
            s_demands.Clear();

            foreach (var kvp in nodes)
            {
                var node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null) continue;

                Vector3 toNode = node.Position - firePos;
                float dist = toNode.magnitude;

                // The lower bound avoids dividing by a near-zero distance when computing dir.
                if (dist > radius || dist < 0.01f) continue;

                Vector3 dir = toNode / dist;

                // Check if direct line-of-sight is occluded by solid walls
                if (IsOccludedByWall(firePos, dist, dir, node, sourceTransform, pieceLayerMask, nodes))
                    continue;

                // Distance linear falloff
                float falloff = Mathf.Max(0f, 1.0f - (dist / radius));
                // For example, a hearth with 50 W max and a 12 m radius, acting on a piece 6 m
                // away with absorption 0.8, gives falloff 0.5 and 20 W of raw demand.
                float rawHeat = maxWattsPerPiece * falloff * node.DirectAbsorption;

                // Pieces with negligible demand are dropped, so they neither count toward the
                // total nor get recorded as impacted.
                if (rawHeat <= 0.001f) continue;

                s_candidates.Add(node);
                s_demands.Add(rawHeat);
            }

            // Phase 2 — normalise demands so total extracted power never exceeds source wattage.
            float totalRawDemand = 0f;
            for (int i = 0; i < s_demands.Count; i++)
                totalRawDemand += s_demands[i];

            // Scales every demand by one shared factor so this source never hands out more than
            // totalWatts. For example, 40 pieces each asking 25 W is 1000 W against a campfire's
            // 800 W, giving a factor of 0.8 and 20 W per piece. When total demand is at or below
            // totalWatts, the factor is 1 and each piece keeps its raw demand.
            float normalizationFactor = totalRawDemand > totalWatts ? totalWatts / totalRawDemand : 1.0f;

            // Phase 3 — apply or record the (normalised) heat.
            float absorbedStructureThisSource = 0f;
            for (int i = 0; i < s_candidates.Count; i++)
            {
                var node = s_candidates[i];
                float heatAdded = s_demands[i] * normalizationFactor;

                // recordOnly skips only the node flux. Impact ids, per-node energy and
                // AbsorbedStructureEnergy are still updated.
                if (!recordOnly)
                    node.DirectHeatFlux += heatAdded;

                absorbedStructureThisSource += heatAdded;
                source.ImpactedNodeIds.Add(node.InstanceId);
                // A missing entry reads as 0, so energy accumulates across passes.
                source.ImpactedEnergyPerNode.TryGetValue(node.InstanceId, out float currentEnergy);
                source.ImpactedEnergyPerNode[node.InstanceId] = currentEnergy + heatAdded;

                if (impactedOut != null)
                    impactedOut.Add(node);
            }

            source.AbsorbedStructureEnergy += absorbedStructureThisSource;
            // Clamped at zero. For example, power 800, structure 500 and ground 100 leaves 200 W
            // escaping to air.
            source.EscapedAirEnergy = Mathf.Max(0f, source.Power - source.AbsorbedStructureEnergy - source.AbsorbedGroundEnergy);
        }


        private static bool IsOccludedByWall(Vector3 firePos, float dist, Vector3 dir, PieceThermalNode targetNode, Transform sourceTransform, int pieceLayerMask, Dictionary<int, PieceThermalNode> nodes)
        {
            // Only the first 32 hits fit in the buffer, and any beyond that are not considered.
            int hitCount = Physics.RaycastNonAlloc(firePos, dir, s_occlusionHits, dist, pieceLayerMask);
            if (hitCount == 0) return false;

            // RaycastNonAlloc returns hits in no set order, so they are sorted nearest-first to
            // let the closest collider decide occlusion.
            Array.Sort(s_occlusionHits, 0, hitCount, Comparer<RaycastHit>.Create(s_hitComparison));

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = s_occlusionHits[i];
                if (hit.collider == null) continue;

                // Skip colliders parented under this source.
                if (hit.collider.transform.IsChildOf(sourceTransform)) continue;

                Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
                if (hitPiece != null)
                {
                    int hitId = hitPiece.gameObject.GetInstanceID();
                    if (hitId == targetNode.InstanceId)
                    {
                        // We hit the target itself before any structural block, meaning direct line of sight!
                        return false;
                    }

                    // Determine occlusion using both the thermal node registry and database blocking materials
                    nodes.TryGetValue(hitId, out PieceThermalNode blockerNode);
                    // A piece that is neither a registered node nor structural in the database
                    // does not block, and the walk moves on to the next hit.
                    bool isStructural = blockerNode != null || ThermalMaterialDatabase.IsStructuralPiece(hitPiece);

                    // Hits within 0.2 m of the target's node position are ignored, so surfaces at
                    // the target itself do not block it. For example, at dist 5 only hits closer
                    // than 4.8 m count.
                    if (hit.distance < dist - 0.2f && isStructural)
                    {
                        // Only occlude if the blocker and target are in DIFFERENT
                        // thermal islands — pieces of the same bulk structure
                        // (clusterId > 0 and equal) shouldn't block each other.
                        if (blockerNode == null || blockerNode.ClusterId == 0 ||
                            blockerNode.ClusterId != targetNode.ClusterId)
                            return true;
                    }
                }
                else
                {
                    // Terrain or other solid construction
                    if (hit.distance < dist - 0.2f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// List all of the thermal pieces that a specific heat source has direct/convective
        /// influence over.
        /// </summary>
        public static List<PieceThermalNode> GetHeatSourceImpactedPieces(ActiveHeatSource source, Dictionary<int, PieceThermalNode> nodes, int pieceLayerMask)
        {
            var impacted = new List<PieceThermalNode>();
            // Returns an empty list rather than null for an absent or inactive source.
            if (source == null || source.GameObject == null || !source.IsActive) return impacted;

            // Once impacts are recorded, they are returned without new raycasts. Ids no longer
            // present in nodes are skipped.
            if (source.ImpactedNodeIds.Count > 0)
            {
                foreach (int id in source.ImpactedNodeIds)
                {
                    if (nodes.TryGetValue(id, out var node))
                    {
                        impacted.Add(node);
                    }
                }
                return impacted;
            }

            // With nothing recorded yet, a record-only pass runs: it adds no heat to the nodes, and
            // fills ImpactedNodeIds for later calls.
            PropagateConvectiveHeat(source, nodes, pieceLayerMask, recordOnly: true, impactedOut: impacted);
            return impacted;
        }
    }

    /// <summary>
    /// Describes a single thermal-sample ray in hit space: a normalised direction, its solid-angle weight,
    /// and whether a "miss" on the ray contributes atmospheric temperature rather than being discarded.
    /// </summary>
    public readonly struct ThermalSampleRay
    {
        public readonly Vector3 Direction;
        public readonly float Weight;
        public readonly bool IsAtmospheric;

        public ThermalSampleRay(Vector3 direction, float weight, bool isAtmospheric)
        {
            Direction = direction;
            Weight = weight;
            IsAtmospheric = isAtmospheric;
        }
    }
}
