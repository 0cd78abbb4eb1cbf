/*
 * Finds the lit fires and active smelters around a point and estimates where their heat lands by
 * casting a fixed fan of rays from each one. UpdateActiveFires rebuilds the caller's source list
 * and then asks the graph manager to recalculate. RecalculateAllDirectHeat zeroes every node's
 * direct flux and re-casts the rays for each active source. CastHeatSourceRays splits a source's
 * power evenly over the rays and credits each ray to the first thermal node it hits, to the
 * terrain, or to the open air. The hit buffer and scratch collections are static and reused, so
 * calls must not overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingClimate.Configuration;

namespace VikingClimate.Features.Temperature.Services
{
    public static class HeatRaycaster
    {
        private static readonly Vector3[] s_heatSourceRays = InitializeFibonacciSphere(64);

        /// <summary>
        /// Builds a golden-angle spiral whose heights run from straight up (y = 1) down to y =
        /// -0.4, covering the upper hemisphere plus a band below the horizon. count must be at
        /// least 2, since i is divided by count - 1.
        /// </summary>
        private static Vector3[] InitializeFibonacciSphere(int count)
        {
            var heatSourceRays = new Vector3[count];
            float goldenAngle = Mathf.PI * (3f - Mathf.Sqrt(5f));
            
            for (int i = 0; i < count; i++)
            {
                float v = (float)i / (count - 1);
                // The 0.9 exponent moves early samples down faster, which leaves the rays slightly
                // denser toward the lower end. Example: at v = 0.5, 0.5^0.9 ≈ 0.536, so yRaw = 1 -
                // 1.4 × 0.536 ≈ 0.25.
                float yRaw = Mathf.Lerp(1f, -0.4f, Mathf.Pow(v, 0.9f));
                float radius = Mathf.Sqrt(Mathf.Max(0f, 1f - yRaw * yRaw));
                float theta = goldenAngle * i;
                
                float xRaw = Mathf.Cos(theta) * radius;
                float zRaw = Mathf.Sin(theta) * radius;
                heatSourceRays[i] = new Vector3(xRaw, yRaw, zRaw).normalized;
            }
            return heatSourceRays;
        }

        public static Vector3[] HeatSourceRays => s_heatSourceRays;

        /// <summary>
        /// A ray records at most 32 hits; RaycastNonAlloc drops any beyond that.
        /// </summary>
        private static readonly RaycastHit[] s_rayHits = new RaycastHit[32];
        private static readonly Comparison<RaycastHit> s_hitComparison = (a, b) => a.distance.CompareTo(b.distance);
        private static readonly List<Piece> s_candidatePieces = new List<Piece>();
        private static readonly HashSet<int> s_seenFires = new HashSet<int>();

        /// <summary>
        /// Rebuilds trackedHeatSources from scratch around center. Sources come from pieces within
        /// 64 m and from heat EffectAreas within 64 m whose parent holds a lit Fireplace.
        /// s_seenFires keys on the fire's GameObject instance ID, so a fire found by both scans is
        /// listed once.
        /// </summary>
        public static void UpdateActiveFires(
            Vector3 center,
            List<ActiveHeatSource> trackedHeatSources,
            Dictionary<int, PieceThermalNode> nodes,
            int pieceLayerMask,
            int raycastLayerMask,
            int terrainLayer,
            Action<int> wakeCycle)
        {
            trackedHeatSources.Clear();
            s_seenFires.Clear();

            // 1. Scan all building pieces within a sphere of 64m to locate active Fireplaces and Smelters
            s_candidatePieces.Clear();
            Piece.GetAllPiecesInRadius(center, 64f, s_candidatePieces);
            for (int p = 0; p < s_candidatePieces.Count; p++)
            {
                var piece = s_candidatePieces[p];
                if (piece == null || piece.gameObject == null) continue;

                var fp = piece.GetComponent<Fireplace>();
                // A piece whose Fireplace is unlit still falls through to the Smelter check.
                if (fp != null && (ThermalMaterialDatabase.IsFireplaceLit(fp)))
                {
                    int instanceId = fp.gameObject.GetInstanceID();
                    if (s_seenFires.Add(instanceId))
                    {
                        trackedHeatSources.Add(new ActiveHeatSource(fp));
                    }
                }
                else
                {
                    var sm = piece.GetComponent<Smelter>();
                    if (sm != null && (ThermalMaterialDatabase.IsSmelterActive(sm)))
                    {
                        int instanceId = sm.gameObject.GetInstanceID();
                        if (s_seenFires.Add(instanceId))
                        {
                            trackedHeatSources.Add(new ActiveHeatSource(sm));
                        }
                    }
                }
            }

            // 2. Scan global EffectArea registry
            var areas = EffectArea.GetAllAreas();
            if (areas != null)
            {
                for (int a = 0; a < areas.Count; a++)
                {
                    var area = areas[a];
                    if (area == null || (area.m_type & EffectArea.Type.Heat) == 0) continue;

                    float dist = Vector3.Distance(area.transform.position, center);
                    if (dist > 64f) continue;

                    // Effect areas only add Fireplaces, found on the area or its parents; smelters
                    // are not picked up here.
                    var fp = area.GetComponentInParent<Fireplace>();
                    if (fp != null && (ThermalMaterialDatabase.IsFireplaceLit(fp)))
                    {
                        int instanceId = fp.gameObject.GetInstanceID();
                        if (s_seenFires.Add(instanceId))
                        {
                            trackedHeatSources.Add(new ActiveHeatSource(fp));
                        }
                    }
                }
            }

            // 3. Recalculate all direct heat rays
            ThermalGraphManager.Instance.RecalculateAllDirectHeat();
        }

        /// <summary>
        /// Zeroing comes before any casting because CastHeatSourceRays adds to DirectHeatFlux;
        /// without it each recalculation would stack on the last. Sources that are inactive or
        /// whose GameObject is gone are skipped, and wakeCycle runs only if at least one source
        /// cast rays.
        /// </summary>
        public static void RecalculateAllDirectHeat(
            List<ActiveHeatSource> trackedHeatSources,
            Dictionary<int, PieceThermalNode> nodes,
            int raycastLayerMask,
            int terrainLayer,
            Action<int> wakeCycle)
        {
            // Clear ALL node DirectHeatFlux FIRST, so shared nodes aren't cleared twice
            foreach (var kvp in nodes)
            {
                kvp.Value.DirectHeatFlux = 0f;
            }

            bool anyActive = false;
            for (int s = 0; s < trackedHeatSources.Count; s++)
            {
                ActiveHeatSource source = trackedHeatSources[s];
                if (!source.IsActive || source.GameObject == null) continue;

                anyActive = true;
                CastHeatSourceRays(source, nodes, raycastLayerMask, terrainLayer);
            }

            if (anyActive)
            {
                wakeCycle(15); // Wake thermal cycle quickly to animate new sources
            }
        }

        /// <summary>
        /// Clears and refills the source's impact records and energy split. Each ray carries Power
        /// / 64 and goes to the first piece hit that has a thermal node, scaled by that node's
        /// DirectAbsorption, or to the ground if terrain comes first. recordOnly still writes the
        /// records and totals but leaves DirectHeatFlux alone. Example: Power 640 gives 10 per ray;
        /// 20 rays on absorption-1.0 pieces and 10 on terrain give 200 structure, 100 ground and
        /// 340 escaped.
        /// </summary>
        public static void CastHeatSourceRays(ActiveHeatSource source, Dictionary<int, PieceThermalNode> nodes, int raycastLayerMask, int terrainLayer, bool recordOnly = false, List<PieceThermalNode> impactedOut = null)
        {
            if (source == null || source.GameObject == null || !source.IsActive) return;

            // Execute targeted 64-ray sphere raycast
            source.ImpactedNodeIds.Clear();
            source.ImpactedEnergyPerNode.Clear();

            float powerPerRay = source.Power / s_heatSourceRays.Length;
            Vector3 origin = source.Position;

            float range = ModConfig.FireRayRange?.Value ?? 16.0f;
            
            float absorbedOnStructures = 0f;
            float absorbedOnGround = 0f;

            for (int r = 0; r < s_heatSourceRays.Length; r++)
            {
                Vector3 dir = s_heatSourceRays[r];
                
                // Use temp buffer for heat propagation
                int count = Physics.RaycastNonAlloc(origin, dir, s_rayHits, range, raycastLayerMask);
                if (count == 0) continue;
                Array.Sort(s_rayHits, 0, count, Comparer<RaycastHit>.Create(s_hitComparison));

                for (int hi = 0; hi < count; hi++)
                {
                    var hit = s_rayHits[hi];
                    // Colliders under the source's own transform are skipped so a ray is not
                    // absorbed at its origin.
                    if (hit.collider == null || hit.collider.transform.IsChildOf(source.Transform)) continue;

                    // A piece with no entry in nodes, or a collider that is neither a piece nor
                    // terrain, does not stop the ray; the loop moves on to the next farther hit.
                    var piece = hit.collider.GetComponentInParent<Piece>();
                    if (piece != null)
                    {
                        int id = piece.gameObject.GetInstanceID();
                        if (nodes.TryGetValue(id, out PieceThermalNode node))
                        {
                            // The unabsorbed part of the ray, e.g. 1.5 of 10 at absorption 0.85,
                            // ends up in EscapedAirEnergy through the subtraction at the end.
                            float addedEnergy = powerPerRay * node.DirectAbsorption;
                            if (!recordOnly)
                            {
                                node.DirectHeatFlux += addedEnergy;
                            }
                            absorbedOnStructures += addedEnergy;
                            
                            float existing = source.ImpactedEnergyPerNode.TryGetValue(id, out float eVal) ? eVal : 0f;
                            source.ImpactedEnergyPerNode[id] = existing + addedEnergy;

                            // Add is true only for a new id, so impactedOut gets each node once
                            // however many rays reach it.
                            if (source.ImpactedNodeIds.Add(id) && impactedOut != null)
                            {
                                impactedOut.Add(node);
                            }
                            break; // Blocked by first object hit
                        }
                    }
                    else if (hit.collider.gameObject.layer == terrainLayer || hit.collider.GetComponentInParent<Heightmap>() != null)
                    {
                        // Ray grounded on terrain! Add to ground energy total
                        absorbedOnGround += powerPerRay;
                        break;
                    }
                }
            }
            
            source.AbsorbedStructureEnergy = absorbedOnStructures;
            source.AbsorbedGroundEnergy = absorbedOnGround;
            source.EscapedAirEnergy = Mathf.Max(0f, source.Power - absorbedOnStructures - absorbedOnGround);
        }

        /// <summary>
        /// Reuses ImpactedNodeIds from the last cast when it is non-empty, dropping ids no longer
        /// in nodes. Otherwise it casts in recordOnly mode, so node fluxes are untouched. A source
        /// that hits nothing therefore re-casts on every call.
        /// </summary>
        public static List<PieceThermalNode> GetHeatSourceImpactedPieces(ActiveHeatSource source, Dictionary<int, PieceThermalNode> nodes, int raycastLayerMask, int terrainLayer)
        {
            var impacted = new List<PieceThermalNode>();
            if (source == null || source.GameObject == null || !source.IsActive) return impacted;

            if (source.ImpactedNodeIds.Count > 0)
            {
                foreach (var id in source.ImpactedNodeIds)
                {
                    if (nodes.TryGetValue(id, out PieceThermalNode node))
                    {
                        impacted.Add(node);
                    }
                }
                return impacted;
            }

            CastHeatSourceRays(source, nodes, raycastLayerMask, terrainLayer, true, impacted);
            return impacted;
        }

        /// <summary>
        /// Wraps the fireplace in a new ActiveHeatSource, so any records the cast writes land on
        /// that object and not on a tracked source.
        /// </summary>
        public static List<PieceThermalNode> GetFireplaceImpactedPieces(Fireplace fp, Dictionary<int, PieceThermalNode> nodes, int raycastLayerMask, int terrainLayer)
        {
            return GetHeatSourceImpactedPieces(new ActiveHeatSource(fp), nodes, raycastLayerMask, terrainLayer);
        }
    }
}
