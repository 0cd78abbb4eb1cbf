/*
 * Models heat flow through building pieces as a graph, with nodes keyed by GameObject instance id
 * and edges between pieces whose bounds touch. ConnectNodeToNeighbors and RebuildAllConnections
 * build symmetric edges from physics overlap queries. The component methods walk each connected
 * cluster breadth-first and relabel it, average it, or set its steady-state temperature.
 * StepRelaxationIteration advances one step in one of three config-selected modes and counts down
 * the caller's cycle state. Every method shares the same static scratch buffers, so calls must not
 * overlap or nest inside one another's traversal.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingClimate.Configuration;

namespace VikingClimate.Features.Temperature.Services
{
    public static class ThermalRelaxationSolver
    {
        /// <summary>
        /// OverlapBoxNonAlloc fills at most this many slots, so any colliders past the 64th around
        /// one piece are never seen.
        /// </summary>
        private static readonly Collider[] s_tempNeighbors = new Collider[64];

        /// <summary>
        /// Shared by every breadth-first walk below. Each walk clears these first, so results from
        /// one walk never carry into the next.
        /// </summary>
        private static readonly HashSet<int> s_componentVisited = new HashSet<int>();
        private static readonly List<PieceThermalNode> s_currentCluster = new List<PieceThermalNode>();
        private static readonly Queue<PieceThermalNode> s_clusterQueue = new Queue<PieceThermalNode>();

        /// <summary>
        /// Queries colliders around node's bounds and links node to every registered piece found,
        /// writing the same conductivity onto both ends of each contact.
        /// </summary>
        public static void ConnectNodeToNeighbors(PieceThermalNode node, Dictionary<int, PieceThermalNode> nodes, int pieceLayerMask)
        {
            // Bounds is a struct, so expanding this copy leaves node.WorldBounds unchanged. Expand
            // grows the total size by 0.12, which pushes each face out by 0.06 and lets pieces
            // that only touch or nearly touch count as contacts.
            Bounds b = node.WorldBounds;
            b.Expand(0.12f);

            // The query box is axis-aligned (identity rotation) and only hits colliders on
            // pieceLayerMask.
            int count = Physics.OverlapBoxNonAlloc(
                b.center,
                b.extents,
                s_tempNeighbors,
                Quaternion.identity,
                pieceLayerMask
            );

            for (int i = 0; i < count; i++)
            {
                Collider col = s_tempNeighbors[i];
                if (col == null) continue;

                // A hit collider may sit on a child object, so the search walks up to the owning
                // Piece.
                Piece otherPiece = col.GetComponentInParent<Piece>();
                if (otherPiece == null || otherPiece.gameObject == null) continue;

                int otherId = otherPiece.gameObject.GetInstanceID();
                if (otherId == node.InstanceId) continue;

                // Pieces not yet in nodes are skipped. They get linked later, when their own node
                // is connected and finds this one.
                if (!nodes.TryGetValue(otherId, out PieceThermalNode otherNode)) continue;

                // Second test against the other node's stored bounds, so the edge depends on both
                // nodes' bounds and not only on where the collider was hit.
                if (!b.Intersects(otherNode.WorldBounds)) continue;

                // The harmonic mean is pulled toward the weaker material, e.g. 1.0 and 0.25 give
                // 0.5/1.25 = 0.4. At least one conductivity must be nonzero, since their sum is
                // the divisor.
                float interfaceConductivity = (2f * node.MaterialConductivity * otherNode.MaterialConductivity) /
                                              (node.MaterialConductivity + otherNode.MaterialConductivity);

                // Edges are stored on both ends. CountTotalEdges halving its sum and the
                // relaxation passes visiting each pair only from its lower-id end both rely on
                // this.
                node.AddOrUpdateEdge(otherNode, interfaceConductivity);
                otherNode.AddOrUpdateEdge(node, interfaceConductivity);
            }
        }

        /// <summary>
        /// Connects every node in turn. Each contact is found from both sides, but both visits
        /// write the same conductivity onto the same pair. This method removes no edges.
        /// </summary>
        public static void RebuildAllConnections(Dictionary<int, PieceThermalNode> nodes, int pieceLayerMask)
        {
            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                ConnectNodeToNeighbors(kvp.Value, nodes, pieceLayerMask);
            }
        }

        /// <summary>
        /// Each contact appears in two edge lists, so the sum is halved. E.g. two nodes with one
        /// edge each give 2 / 2 = 1.
        /// </summary>
        public static int CountTotalEdges(Dictionary<int, PieceThermalNode> nodes)
        {
            int total = 0;
            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                total += kvp.Value.Edges.Count;
            }
            return total / 2;
        }

        /// <summary>
        /// Gives every live connected component a ClusterId starting at 1, in dictionary
        /// enumeration order. Ids are only stable within one call. Nodes whose piece is gone are
        /// skipped and keep their old ClusterId.
        /// </summary>
        public static void UpdateClusterIds(Dictionary<int, PieceThermalNode> nodes)
        {
            s_componentVisited.Clear();
            // Reset per call, so ids are dense: 1, 2, 3 and so on, one per component found.
            int nextClusterId = 1;

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode seedNode = kvp.Value;
                if (seedNode.PieceRef == null || seedNode.PieceRef.gameObject == null) continue;
                // A seed already reached from an earlier seed belongs to a labelled cluster.
                if (s_componentVisited.Contains(seedNode.InstanceId)) continue;

                s_clusterQueue.Clear();
                s_clusterQueue.Enqueue(seedNode);
                s_componentVisited.Add(seedNode.InstanceId);
                seedNode.ClusterId = nextClusterId;

                while (s_clusterQueue.Count > 0)
                {
                    PieceThermalNode current = s_clusterQueue.Dequeue();

                    for (int i = 0; i < current.Edges.Count; i++)
                    {
                        PieceThermalNode neighbor = current.Edges[i].Target;
                        // Destroyed pieces are not crossed, so a removed piece can split a cluster
                        // into two ids.
                        if (neighbor.PieceRef != null && neighbor.PieceRef.gameObject != null)
                        {
                            // HashSet.Add returns false for ids already seen, so each node is
                            // enqueued and labelled once.
                            if (s_componentVisited.Add(neighbor.InstanceId))
                            {
                                neighbor.ClusterId = nextClusterId;
                                s_clusterQueue.Enqueue(neighbor);
                            }
                        }
                    }
                }
                nextClusterId++;
            }
        }

        /// <summary>
        /// Sets every node of each live cluster to the capacity-weighted mean temperature, which
        /// keeps the cluster's total heat. E.g. capacity 10 at 20 and capacity 30 at 40 give (200 +
        /// 1200) / 40 = 35.
        /// </summary>
        public static void EqualizeConnectedComponents(Dictionary<int, PieceThermalNode> nodes)
        {
            s_componentVisited.Clear();

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode seedNode = kvp.Value;
                if (seedNode.PieceRef == null || seedNode.PieceRef.gameObject == null) continue;
                if (s_componentVisited.Contains(seedNode.InstanceId)) continue;

                s_currentCluster.Clear();
                s_clusterQueue.Clear();

                s_clusterQueue.Enqueue(seedNode);
                s_componentVisited.Add(seedNode.InstanceId);

                float totalHeat = 0f;
                float totalHeatCapacity = 0f;

                while (s_clusterQueue.Count > 0)
                {
                    PieceThermalNode current = s_clusterQueue.Dequeue();
                    s_currentCluster.Add(current);

                    // Capacity is floored at 1, so a node with zero or negative capacity still
                    // counts with weight 1.
                    float cap = Mathf.Max(1f, current.HeatCapacity);
                    totalHeat += cap * current.CurrentTemperature;
                    totalHeatCapacity += cap;

                    for (int i = 0; i < current.Edges.Count; i++)
                    {
                        PieceThermalNode neighbor = current.Edges[i].Target;
                        if (neighbor.PieceRef != null && neighbor.PieceRef.gameObject != null)
                        {
                            if (s_componentVisited.Add(neighbor.InstanceId))
                            {
                                s_clusterQueue.Enqueue(neighbor);
                            }
                        }
                    }
                }

                if (totalHeatCapacity > 0.001f)
                {
                    float meanTemp = totalHeat / totalHeatCapacity;
                    for (int i = 0; i < s_currentCluster.Count; i++)
                    {
                        PieceThermalNode node = s_currentCluster[i];
                        node.CurrentTemperature = meanTemp;
                        // NextTemperature is set too, so it matches the averaged value rather than
                        // a stale one.
                        node.NextTemperature = meanTemp;
                        // Conductive flux readouts are zeroed because no per-edge flow is computed
                        // when a cluster is averaged.
                        node.ActualConductiveInflux = 0f;
                        node.ActualConductiveOutflux = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Jumps each cluster to the temperature at which heat input equals heat lost to air, then
        /// runs up to five relaxation steps so differences can form inside each cluster.
        /// </summary>
        public static void SolveSteadyStateEquilibrium(Dictionary<int, PieceThermalNode> nodes, float ambientTemp)
        {
            s_componentVisited.Clear();

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode seedNode = kvp.Value;
                if (seedNode.PieceRef == null || seedNode.PieceRef.gameObject == null) continue;
                if (s_componentVisited.Contains(seedNode.InstanceId)) continue;

                s_currentCluster.Clear();
                s_clusterQueue.Clear();

                s_clusterQueue.Enqueue(seedNode);
                s_componentVisited.Add(seedNode.InstanceId);

                float clusterHeatInput = 0f;
                float clusterAirLoss = 0f;

                while (s_clusterQueue.Count > 0)
                {
                    PieceThermalNode current = s_clusterQueue.Dequeue();
                    s_currentCluster.Add(current);

                    // Heat input and air loss are summed over the whole cluster, treating it as
                    // one lump.
                    clusterHeatInput += current.DirectHeatFlux;
                    clusterAirLoss += current.EffectiveAirLossRate;

                    for (int i = 0; i < current.Edges.Count; i++)
                    {
                        PieceThermalNode neighbor = current.Edges[i].Target;
                        if (neighbor.PieceRef != null && neighbor.PieceRef.gameObject != null)
                        {
                            if (s_componentVisited.Add(neighbor.InstanceId))
                            {
                                s_clusterQueue.Enqueue(neighbor);
                            }
                        }
                    }
                }

                float meanTemp = ambientTemp;
                // Balancing input = airLoss × (T − ambient) gives T = ambient + input / airLoss.
                // E.g. ambient 10, input 50, air loss 5 gives 20. With air loss at or below 0.001
                // the cluster stays at ambient.
                if (clusterAirLoss > 0.001f)
                {
                    meanTemp = ambientTemp + (clusterHeatInput / clusterAirLoss);
                }

                // Same band that StepStandardRelaxation applies: 15 below to 95 above ambient.
                meanTemp = Mathf.Clamp(meanTemp, ambientTemp - 15f, ambientTemp + 95f);

                for (int i = 0; i < s_currentCluster.Count; i++)
                {
                    PieceThermalNode node = s_currentCluster[i];
                    node.CurrentTemperature = meanTemp;
                    node.NextTemperature = meanTemp;
                    // TempAtStepStart is set too, so the first step's change is measured from the
                    // equilibrium value.
                    node.TempAtStepStart = meanTemp;
                    node.ActualConductiveInflux = 0f;
                    node.ActualConductiveOutflux = 0f;
                }
            }

            float lastMaxDeltaT = 0f;
            // At most five steps, each with multiplier 2. The loop stops early once no node moves
            // by 0.02 or more in a step.
            for (int i = 0; i < 5; i++)
            {
                StepStandardRelaxation(nodes, ambientTemp, ref lastMaxDeltaT, 2f);
                if (lastMaxDeltaT < 0.02f)
                    break;
            }
        }

        /// <summary>
        /// One explicit conduction step in five passes: reset and add source and air exchange, sum
        /// the flux each node wants to send and receive, compute limits, apply the limited edge
        /// fluxes, then integrate and clamp. CurrentTemperature is only written in the last pass,
        /// so every earlier pass reads step-start temperatures. The passes must stay in this order.
        /// </summary>
        private static void StepStandardRelaxation(Dictionary<int, PieceThermalNode> nodes, float ambientTemp, ref float lastMaxDeltaT, float dtMultiplier = 1f)
        {
            // Falls back to a rate of 1 when the config entry is absent. dtMultiplier scales every
            // energy term in the step.
            float relaxationRate = (ModConfig.StructuralRelaxationRate != null ? ModConfig.StructuralRelaxationRate.Value : 1f) * dtMultiplier;

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                node.TempAtStepStart = node.CurrentTemperature;
                node.DeltaEnergy = 0f;
                node.DesiredOutSum = 0f;
                node.DesiredInSum = 0f;
                // Sentinels mean no neighbour recorded yet. Pass three tests against them before
                // applying limits.
                node.MinColdNeighborTemp = float.MaxValue;
                node.MaxHotNeighborTemp = float.MinValue;
                node.ScaleOut = 1f;
                node.ScaleIn = 1f;
                node.ActualConductiveInflux = 0f;
                node.ActualConductiveOutflux = 0f;

                // Only positive source flux is added, so a negative DirectHeatFlux has no effect
                // here.
                if (node.DirectHeatFlux > 0.001f)
                {
                    node.DeltaEnergy += node.DirectHeatFlux * relaxationRate;
                }

                // This term is positive when the air is warmer than the node. E.g. air loss 2,
                // ambient 0, temperature 10 gives −20 before scaling by the rate.
                float heatTransferFromAir = node.EffectiveAirLossRate * (ambientTemp - node.CurrentTemperature);
                node.DeltaEnergy += heatTransferFromAir * relaxationRate;
            }

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                for (int i = 0; i < node.Edges.Count; i++)
                {
                    ThermalContactEdge edge = node.Edges[i];
                    PieceThermalNode neighbor = edge.Target;

                    if (neighbor.PieceRef == null || neighbor.PieceRef.gameObject == null)
                        continue;

                    // Each contact is handled once, from its lower-id end, so no pair's flux is
                    // counted twice.
                    if (node.InstanceId >= neighbor.InstanceId)
                        continue;

                    float diff = node.CurrentTemperature - neighbor.CurrentTemperature;

                    // Near-equal pairs are skipped. This also keeps hot and cold well defined.
                    if (Mathf.Abs(diff) < 0.001f)
                        continue;

                    PieceThermalNode hotNode = diff > 0 ? node : neighbor;
                    PieceThermalNode coldNode = diff > 0 ? neighbor : node;
                    float absDiff = Mathf.Abs(diff);

                    // Desired transfer is conductance × temperature gap × rate, before any
                    // limiting.
                    float desiredFlux = edge.InterfaceConductivity * absDiff * relaxationRate;

                    hotNode.DesiredOutSum += desiredFlux;
                    coldNode.DesiredInSum += desiredFlux;

                    // The hot node records its coldest partner and the cold node its hottest.
                    // These set how far each node may move before passing them.
                    if (coldNode.CurrentTemperature < hotNode.MinColdNeighborTemp)
                    {
                        hotNode.MinColdNeighborTemp = coldNode.CurrentTemperature;
                    }

                    if (hotNode.CurrentTemperature > coldNode.MaxHotNeighborTemp)
                    {
                        coldNode.MaxHotNeighborTemp = hotNode.CurrentTemperature;
                    }
                }
            }

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                float capacity = Mathf.Max(1f, node.HeatCapacity);

                // Limits apply only when the node has a colder neighbour and a meaningful desired
                // outflow.
                if (node.DesiredOutSum > 0.001f && node.MinColdNeighborTemp < float.MaxValue)
                {
                    // Outflow is capped at 45% of the energy that would bring the node down to its
                    // coldest neighbour's temperature, which keeps the explicit step from
                    // overshooting. E.g. capacity 10, temperature 50, coldest 30 gives a cap of
                    // 90. A desired outflow of 180 then yields ScaleOut 0.5.
                    float maxTransferLimitOut = capacity * Mathf.Max(0f, node.CurrentTemperature - node.MinColdNeighborTemp) * 0.45f;
                    if (node.DesiredOutSum > maxTransferLimitOut)
                    {
                        node.ScaleOut = maxTransferLimitOut / node.DesiredOutSum;
                    }
                }

                if (node.DesiredInSum > 0.001f && node.MaxHotNeighborTemp > float.MinValue)
                {
                    // Mirror of the outflow cap: inflow is limited to 45% of the gap up to the
                    // hottest neighbour.
                    float maxTransferLimitIn = capacity * Mathf.Max(0f, node.MaxHotNeighborTemp - node.CurrentTemperature) * 0.45f;
                    if (node.DesiredInSum > maxTransferLimitIn)
                    {
                        node.ScaleIn = maxTransferLimitIn / node.DesiredInSum;
                    }
                }
            }

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                for (int i = 0; i < node.Edges.Count; i++)
                {
                    ThermalContactEdge edge = node.Edges[i];
                    PieceThermalNode neighbor = edge.Target;

                    if (neighbor.PieceRef == null || neighbor.PieceRef.gameObject == null)
                        continue;

                    if (node.InstanceId >= neighbor.InstanceId)
                        continue;

                    float diff = node.CurrentTemperature - neighbor.CurrentTemperature;

                    if (Mathf.Abs(diff) < 0.001f)
                        continue;

                    PieceThermalNode hotNode = diff > 0 ? node : neighbor;
                    PieceThermalNode coldNode = diff > 0 ? neighbor : node;
                    float absDiff = Mathf.Abs(diff);

                    float desiredFlux = edge.InterfaceConductivity * absDiff * relaxationRate;
                    // The stricter of the two nodes' limits is used, so the energy taken from the
                    // hot node equals the energy given to the cold one.
                    float limitScale = Mathf.Min(hotNode.ScaleOut, coldNode.ScaleIn);
                    float actualFlux = desiredFlux * limitScale;

                    hotNode.DeltaEnergy -= actualFlux;
                    coldNode.DeltaEnergy += actualFlux;

                    // Dividing out the rate turns step energy back into a per-unit flow,
                    // conductance × gap × scale, whatever the multiplier. The floor keeps a zero
                    // rate from dividing by zero.
                    float actualFluxAsPower = actualFlux / Mathf.Max(0.001f, relaxationRate);
                    hotNode.ActualConductiveOutflux += actualFluxAsPower;
                    coldNode.ActualConductiveInflux += actualFluxAsPower;
                }
            }

            float maxDeltaT = 0f;
            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                float capacity = Mathf.Max(1f, node.HeatCapacity);
                // Temperature change is accumulated energy over capacity, with capacity floored at
                // 1 as in pass three.
                float dT = node.DeltaEnergy / capacity;
                float nextTemp = node.CurrentTemperature + dT;

                // Every node is held within 15 below to 95 above ambient after each step.
                nextTemp = Mathf.Clamp(nextTemp, ambientTemp - 15f, ambientTemp + 95f);
                node.CurrentTemperature = nextTemp;

                // Largest per-node change this step. Callers compare it against 0.02 to decide
                // whether the step has settled.
                float actualDeltaT = Mathf.Abs(nextTemp - node.TempAtStepStart);
                if (actualDeltaT > maxDeltaT)
                {
                    maxDeltaT = actualDeltaT;
                }
            }

            lastMaxDeltaT = maxDeltaT;
        }

        /// <summary>
        /// Advances the whole graph by one step. InstantGraphEquilibrium takes precedence over
        /// DebugInstantConduction, and otherwise the standard step runs at multiplier 1. In every
        /// mode cycleStepsRemaining counts down to zero, and isCycleActive is cleared only once
        /// that count is zero and the last step's largest change is under 0.02.
        /// </summary>
        public static void StepRelaxationIteration(Dictionary<int, PieceThermalNode> nodes, float ambientTemp, ref float lastMaxDeltaT, 
            ref int cycleStepsRemaining, ref bool isCycleActive)
        {
            // Used by the debug and default branches. The first branch reads the rate inside
            // StepStandardRelaxation instead.
            float relaxationRate = ModConfig.StructuralRelaxationRate != null ? ModConfig.StructuralRelaxationRate.Value : 1f;

            if (ModConfig.InstantGraphEquilibrium != null && ModConfig.InstantGraphEquilibrium.Value)
            {
                // A standard step at triple rate. lastMaxDeltaT reflects only this step, not the
                // cluster nudge that follows.
                StepStandardRelaxation(nodes, ambientTemp, ref lastMaxDeltaT, 3f);
                
                s_componentVisited.Clear();
                foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
                {
                    PieceThermalNode node = kvp.Value;
                    if (node.PieceRef == null || node.PieceRef.gameObject == null) continue;
                    if (s_componentVisited.Contains(node.InstanceId)) continue;

                    s_currentCluster.Clear();
                    s_clusterQueue.Clear();
                    s_clusterQueue.Enqueue(node);
                    s_componentVisited.Add(node.InstanceId);

                    float clusterHeatInput = 0f;
                    float clusterAirLoss = 0f;

                    while (s_clusterQueue.Count > 0)
                    {
                        PieceThermalNode current = s_clusterQueue.Dequeue();
                        s_currentCluster.Add(current);

                        clusterHeatInput += current.DirectHeatFlux;
                        clusterAirLoss += current.EffectiveAirLossRate;

                        for (int i = 0; i < current.Edges.Count; i++)
                        {
                            PieceThermalNode neighbor = current.Edges[i].Target;
                            if (neighbor.PieceRef != null && neighbor.PieceRef.gameObject != null)
                            {
                                if (s_componentVisited.Add(neighbor.InstanceId))
                                {
                                    s_clusterQueue.Enqueue(neighbor);
                                }
                            }
                        }
                    }

                    // Clusters with negligible air loss are not nudged.
                    if (clusterAirLoss > 0.001f)
                    {
                        float expectedMeanTemp = ambientTemp + (clusterHeatInput / clusterAirLoss);
                        expectedMeanTemp = Mathf.Clamp(expectedMeanTemp, ambientTemp - 15f, ambientTemp + 95f);

                        for (int i = 0; i < s_currentCluster.Count; i++)
                        {
                            PieceThermalNode n = s_currentCluster[i];
                            // Moves each node 15% of the way toward its cluster's steady-state
                            // target. E.g. temperature 20 and target 40 give 23. Differences
                            // within the cluster shrink less quickly than the shared offset.
                            n.CurrentTemperature = Mathf.Lerp(n.CurrentTemperature, expectedMeanTemp, 0.15f);
                        }
                    }
                }

                if (cycleStepsRemaining > 0)
                    cycleStepsRemaining--;

                if (lastMaxDeltaT < 0.02f && cycleStepsRemaining <= 0)
                {
                    isCycleActive = false;
                }
                return;
            }

            // Each node integrates its source and air exchange alone, without neighbours or
            // clamping. EqualizeConnectedComponents then spreads the result evenly over each
            // cluster.
            if (ModConfig.DebugInstantConduction != null && ModConfig.DebugInstantConduction.Value)
            {
                foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
                {
                    PieceThermalNode node = kvp.Value;
                    if (node.PieceRef == null || node.PieceRef.gameObject == null)
                        continue;

                    // Recorded before integration, so the measured change covers both the node's
                    // own update and the averaging.
                    node.TempAtStepStart = node.CurrentTemperature;
                    node.DeltaEnergy = 0f;
                    node.ActualConductiveInflux = 0f;
                    node.ActualConductiveOutflux = 0f;

                    if (node.DirectHeatFlux > 0.001f)
                    {
                        node.DeltaEnergy += node.DirectHeatFlux * relaxationRate;
                    }

                    float heatTransferFromAir = node.EffectiveAirLossRate * (ambientTemp - node.CurrentTemperature);
                    node.DeltaEnergy += heatTransferFromAir * relaxationRate;

                    float capacity = Mathf.Max(1f, node.HeatCapacity);
                    node.CurrentTemperature += node.DeltaEnergy / capacity;
                }

                // Called after the loop, so clearing the shared buffers cannot disturb a traversal
                // still in progress.
                EqualizeConnectedComponents(nodes);

                float maxDeltaT = 0f;
                foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
                {
                    PieceThermalNode node = kvp.Value;
                    if (node.PieceRef == null || node.PieceRef.gameObject == null)
                        continue;

                    float actualDeltaT = Mathf.Abs(node.CurrentTemperature - node.TempAtStepStart);
                    if (actualDeltaT > maxDeltaT)
                    {
                        maxDeltaT = actualDeltaT;
                    }
                }

                lastMaxDeltaT = maxDeltaT;
                if (cycleStepsRemaining > 0)
                    cycleStepsRemaining--;

                if (maxDeltaT < 0.02f && cycleStepsRemaining <= 0)
                {
                    isCycleActive = false;
                }
                return;
            }

            // The default mode runs the same five passes as StepStandardRelaxation at multiplier
            // 1. A change to either copy should be matched in the other.
            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                node.TempAtStepStart = node.CurrentTemperature;
                node.DeltaEnergy = 0f;
                node.DesiredOutSum = 0f;
                node.DesiredInSum = 0f;
                node.MinColdNeighborTemp = float.MaxValue;
                node.MaxHotNeighborTemp = float.MinValue;
                node.ScaleOut = 1f;
                node.ScaleIn = 1f;
                node.ActualConductiveInflux = 0f;
                node.ActualConductiveOutflux = 0f;

                if (node.DirectHeatFlux > 0.001f)
                {
                    node.DeltaEnergy += node.DirectHeatFlux * relaxationRate;
                }

                float heatTransferFromAir = node.EffectiveAirLossRate * (ambientTemp - node.CurrentTemperature);
                node.DeltaEnergy += heatTransferFromAir * relaxationRate;
            }

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                for (int i = 0; i < node.Edges.Count; i++)
                {
                    ThermalContactEdge edge = node.Edges[i];
                    PieceThermalNode neighbor = edge.Target;

                    if (neighbor.PieceRef == null || neighbor.PieceRef.gameObject == null)
                        continue;

                    if (node.InstanceId >= neighbor.InstanceId)
                        continue;

                    float diff = node.CurrentTemperature - neighbor.CurrentTemperature;

                    if (Mathf.Abs(diff) < 0.001f)
                        continue;

                    PieceThermalNode hotNode = diff > 0 ? node : neighbor;
                    PieceThermalNode coldNode = diff > 0 ? neighbor : node;
                    float absDiff = Mathf.Abs(diff);

                    float desiredFlux = edge.InterfaceConductivity * absDiff * relaxationRate;

                    hotNode.DesiredOutSum += desiredFlux;
                    coldNode.DesiredInSum += desiredFlux;

                    if (coldNode.CurrentTemperature < hotNode.MinColdNeighborTemp)
                    {
                        hotNode.MinColdNeighborTemp = coldNode.CurrentTemperature;
                    }

                    if (hotNode.CurrentTemperature > coldNode.MaxHotNeighborTemp)
                    {
                        coldNode.MaxHotNeighborTemp = hotNode.CurrentTemperature;
                    }
                }
            }

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                float capacity = Mathf.Max(1f, node.HeatCapacity);

                // Same 45% cap toward the coldest neighbour as in StepStandardRelaxation.
                if (node.DesiredOutSum > 0.001f && node.MinColdNeighborTemp < float.MaxValue)
                {
                    float maxTransferLimitOut = capacity * Mathf.Max(0f, node.CurrentTemperature - node.MinColdNeighborTemp) * 0.45f;
                    if (node.DesiredOutSum > maxTransferLimitOut)
                    {
                        node.ScaleOut = maxTransferLimitOut / node.DesiredOutSum;
                    }
                }

                if (node.DesiredInSum > 0.001f && node.MaxHotNeighborTemp > float.MinValue)
                {
                    float maxTransferLimitIn = capacity * Mathf.Max(0f, node.MaxHotNeighborTemp - node.CurrentTemperature) * 0.45f;
                    if (node.DesiredInSum > maxTransferLimitIn)
                    {
                        node.ScaleIn = maxTransferLimitIn / node.DesiredInSum;
                    }
                }
            }

            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                for (int i = 0; i < node.Edges.Count; i++)
                {
                    ThermalContactEdge edge = node.Edges[i];
                    PieceThermalNode neighbor = edge.Target;

                    if (neighbor.PieceRef == null || neighbor.PieceRef.gameObject == null)
                        continue;

                    if (node.InstanceId >= neighbor.InstanceId)
                        continue;

                    float diff = node.CurrentTemperature - neighbor.CurrentTemperature;

                    if (Mathf.Abs(diff) < 0.001f)
                        continue;

                    PieceThermalNode hotNode = diff > 0 ? node : neighbor;
                    PieceThermalNode coldNode = diff > 0 ? neighbor : node;
                    float absDiff = Mathf.Abs(diff);

                    float desiredFlux = edge.InterfaceConductivity * absDiff * relaxationRate;
                    // Stricter of the two limits, so the energy taken from the hot node equals the
                    // energy given to the cold one.
                    float limitScale = Mathf.Min(hotNode.ScaleOut, coldNode.ScaleIn);
                    float actualFlux = desiredFlux * limitScale;

                    hotNode.DeltaEnergy -= actualFlux;
                    coldNode.DeltaEnergy += actualFlux;

                    float actualFluxAsPower = actualFlux / Mathf.Max(0.001f, relaxationRate);
                    hotNode.ActualConductiveOutflux += actualFluxAsPower;
                    coldNode.ActualConductiveInflux += actualFluxAsPower;
                }
            }

            float finalMaxDeltaT = 0f;
            foreach (KeyValuePair<int, PieceThermalNode> kvp in nodes)
            {
                PieceThermalNode node = kvp.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null)
                    continue;

                float capacity = Mathf.Max(1f, node.HeatCapacity);
                float dT = node.DeltaEnergy / capacity;
                float nextTemp = node.CurrentTemperature + dT;

                // Same ambient −15 to +95 band as the other modes.
                nextTemp = Mathf.Clamp(nextTemp, ambientTemp - 15f, ambientTemp + 95f);
                node.CurrentTemperature = nextTemp;

                float actualDeltaT = Mathf.Abs(nextTemp - node.TempAtStepStart);
                if (actualDeltaT > finalMaxDeltaT)
                {
                    finalMaxDeltaT = actualDeltaT;
                }
            }

            lastMaxDeltaT = finalMaxDeltaT;

            if (cycleStepsRemaining > 0)
                cycleStepsRemaining--;

            // Ends the cycle only when both the step budget has run out and the graph has settled.
            if (finalMaxDeltaT < 0.02f && cycleStepsRemaining <= 0)
            {
                isCycleActive = false;
            }
        }
    }
}
