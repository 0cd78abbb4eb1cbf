/*
 * Estimates how warm and how comfortable a player's surroundings are by probing the world with
 * physics raycasts and walking a graph of thermal nodes keyed by piece instance ID.
 * PerformFullThermalScan adds line-of-sight fire heat to a weighted average of the temperatures
 * seen along a fixed set of 64 directions, and it decides shelter from how many upward rays escape
 * to open air. CalculateDwellingComfort finds a node under, above or near the player and floods
 * the pieces connected to it. It then totals comfort from grounded comfort pieces inside the
 * resulting box and caches the result in static fields for 10 seconds and 4 metres.
 * GetDwellingProfile folds a whole connected structure's heat capacity, fire input and air losses
 * into summary figures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using VikingClimate.Configuration;

namespace VikingClimate.Features.Temperature.Services
{
    public static class DwellingAnalyzer
    {
        /// <summary>
        /// Callers receive the shared array itself, not a copy, so writing into it changes every
        /// later scan.
        /// </summary>
        public static ThermalSampleRay[] SampleRays => s_sampleRays;

        /// <summary>
        /// Built once when the type is initialized, with the fixed size of 64 that the layout below
        /// fills.
        /// </summary>
        private static readonly ThermalSampleRay[] s_sampleRays = InitializeSampleRays(64);

        /// <summary>
        /// Lays out 52 atmospheric directions on a golden-angle spiral from straight up to slightly
        /// below the horizon, then one straight-down ray, then 11 spiral rays between y = -0.25 and
        /// -0.85. The loop counts fill indices 0 to 63 exactly, so they rely on sampleCount being
        /// 64. The weights work out to 52 × 0.011057692 ≈ 0.575 and 12 × 0.035416666 ≈ 0.425, which
        /// sum to about 1. That is why the scan can use the weighted sum directly as a mean.
        /// </summary>
        private static ThermalSampleRay[] InitializeSampleRays(int sampleCount = 64)
        {
            ThermalSampleRay[] rays = new ThermalSampleRay[sampleCount];
            // The golden angle π(3 - √5) is about 2.39996 rad (about 137.5°); stepping the azimuth
            // by it keeps successive rays from stacking into columns.
            float goldenAngle = Mathf.PI * (3.0f - Mathf.Sqrt(5.0f));
            
            float upperWeight = 0.011057692f;
            float lowerWeight = 0.035416666f;
            
            for (int i = 0; i < 52; i++)
            {
                // t runs from 0 to 1 across the 52 rays, so i = 0 points straight up (y = 1) and i
                // = 51 ends at y = -0.15.
                float t = i / 51f;
                
                float y = Mathf.Lerp(1.0f, -0.15f, t);
                // Ring radius at height y that puts (x, y, z) on the unit sphere; Max keeps float
                // error from producing a negative square root.
                float r = Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - y * y));
                
                float angle = goldenAngle * i;
                float x = Mathf.Cos(angle) * r;
                float z = Mathf.Sin(angle) * r;
                
                Vector3 dir = new Vector3(x, y, z).normalized;
                rays[i] = new ThermalSampleRay(dir, upperWeight, true);
            }
            
            // Index 52 points straight down; it is non-atmospheric and carries the lower weight.
            rays[52] = new ThermalSampleRay(new Vector3(0, -1, 0), lowerWeight, false);
            
            for (int j = 0; j < 11; j++)
            {
                float t = j / 10f;
                
                float y = Mathf.Lerp(-0.25f, -0.85f, t);
                float r = Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - y * y));
                
                // Offsetting the angle index by 52 continues the spiral where the upper band
                // stopped, so lower rays don't reuse the azimuths of the first upper rays.
                float angle = goldenAngle * (j + 52);
                float x = Mathf.Cos(angle) * r;
                float z = Mathf.Sin(angle) * r;
                
                Vector3 dir = new Vector3(x, y, z).normalized;
                rays[53 + j] = new ThermalSampleRay(dir, lowerWeight, false);
            }
            
            return rays;
        }

        /// <summary>
        /// Works in three stages: it sums direct fire heat, casts all 64 sample rays to build a
        /// weighted surrounding temperature and an enclosure ratio, and then derives shelter and
        /// structural warmth. The cycle arguments pass straight into telemetry. Every out parameter
        /// is assigned on the single path through the method.
        /// </summary>
        public static void PerformFullThermalScan(
            Player player,
            Vector3 pos,
            float outdoorAmbient,
            float groundTemp,
            Dictionary<int, PieceThermalNode> nodes,
            List<ActiveHeatSource> trackedHeatSources,
            int pieceLayerMask,
            int raycastLayerMask,
            int terrainLayer,
            bool isCycleActive,
            int cycleStepsRemaining,
            float lastMaxDeltaT,
            out float outDirectFlame,
            out float outStructuralWarmth,
            out float outEnclosureRatio,
            out bool outIsSheltered,
            out ThermalGraphTelemetry outTelemetry)
        {
            // All fire distances and sample rays below are measured from 1 m above pos, not from
            // pos itself.
            Vector3 observerPos = pos + Vector3.up * 1.0f;

            // 1. Direct Flame Calculations
            int activeFires = 0;
            float totalDirectFlame = 0.0f;
            for (int i = 0; i < trackedHeatSources.Count; i++)
            {
                ActiveHeatSource fire = trackedHeatSources[i];
                // Fires that are inactive, or whose GameObject has been destroyed, are skipped.
                if (!fire.IsActive || fire.GameObject == null) continue;
                
                Vector3 firePos = fire.Position;
                float dist = Vector3.Distance(firePos, observerPos);
                if (dist > 8.0f) continue;
                
                Vector3 rayDir = (observerPos - firePos).normalized;
                // The ray runs from the fire toward the observer on the piece layers, and any
                // building piece in between blocks that fire completely rather than weakening it.
                if (Physics.Raycast(firePos, rayDir, dist, pieceLayerMask))
                {
                    continue;
                }
                
                activeFires++;
                float coeff = ModConfig.DirectFlameWarmthCoeff != null
                    ? ModConfig.DirectFlameWarmthCoeff.Value
                    : 0.008f;
                // Inverse-square falloff with the denominator floored at 1, so standing closer
                // than 1 m gives no extra boost. Example: Power 100 with the default coeff 0.008
                // at 4 m gives 100 × 0.008 / 16 = 0.05.
                float contribution = fire.Power * coeff / Mathf.Max(1.0f, dist * dist);
                totalDirectFlame += contribution;
            }

            // 2. Continuous Multi-Ray Fibonacci Match (Using pre-unpacked cached weights)
            int piecesHit = 0;
            int groundHit = 0;
            int airHit = 0;
            int atmosphericRays = 0;
            int atmosphericRaysHitAir = 0;
            
            float totalInternalWeightedTemp = 0.0f;
            float totalPieceTemp = 0.0f;
            
            ThermalSampleRay[] rays = s_sampleRays;
            for (int i = 0; i < rays.Length; i++)
            {
                ThermalSampleRay sampleRay = rays[i];
                Vector3 rayDir = sampleRay.Direction;
                
                if (sampleRay.IsAtmospheric)
                {
                    atmosphericRays++;
                }
                
                // Each ray lands in exactly one of three bins (piece, ground or air) within 25 m;
                // a miss reads as open air at the outdoor temperature.
                if (Physics.Raycast(observerPos, rayDir, out RaycastHit hit, 25.0f, raycastLayerMask))
                {
                    Piece piece = hit.collider.GetComponentInParent<Piece>();
                    if (piece != null && piece.gameObject != null)
                    {
                        int pieceId = piece.gameObject.GetInstanceID();
                        // A piece registered in nodes contributes its simulated temperature.
                        if (nodes.TryGetValue(pieceId, out PieceThermalNode thermalNode))
                        {
                            piecesHit++;
                            totalPieceTemp += thermalNode.CurrentTemperature;
                            
                            totalInternalWeightedTemp += thermalNode.CurrentTemperature * sampleRay.Weight;
                            continue;
                        }
                        else if (hit.collider.GetComponentInParent<WearNTear>() != null && !piece.m_waterPiece)
                        {
                            piecesHit++;
                            totalPieceTemp += outdoorAmbient;
                            
                            totalInternalWeightedTemp += outdoorAmbient * sampleRay.Weight;
                            continue;
                        }
                    }
                    
                    // Any other hit, such as terrain, a collider with no Piece, a water piece or a
                    // piece without WearNTear, counts as ground and reads groundTemp.
                    groundHit++;
                    totalInternalWeightedTemp += groundTemp * sampleRay.Weight;
                    continue;
                }
                else
                {
                    airHit++;
                    float sampleTemp = outdoorAmbient;
                    
                    if (sampleRay.IsAtmospheric)
                    {
                        // Only upper-band rays feed the enclosure ratio, so lower rays that escape
                        // never lower it.
                        atmosphericRaysHitAir++;
                    }
                    
                    totalInternalWeightedTemp += sampleTemp * sampleRay.Weight;
                }
            }
            
            // Each ray adds exactly one weighted sample and the weights sum to about 1, so the
            // running sum is already a weighted mean and needs no division.
            float weightedMeanTemp = totalInternalWeightedTemp;
            
            // Share of upper rays that hit something. Example: if 10 of 52 escape, 1 - 10/52 ≈
            // 0.81, which meets the default threshold of 0.8.
            float enclosureRatio = atmosphericRays > 0 ? 1.0f - ((float)atmosphericRaysHitAir / atmosphericRays) : 0.0f;
            outEnclosureRatio = enclosureRatio;
            
            float enclosureThreshold = ModConfig.EnclosureShelterThreshold != null
                ? ModConfig.EnclosureShelterThreshold.Value
                : 0.8f;
            // Overhead cover means either a piece within 20 m straight up or the game's own
            // shelter check on the player.
            bool isPlayerCovered = Physics.Raycast(observerPos, Vector3.up, 20.0f, pieceLayerMask) || (player != null && player.InShelter());
            // All three conditions must hold: enclosure at or above the threshold, at least 12
            // rays hitting pieces (registered or not), and overhead cover.
            outIsSheltered = (enclosureRatio >= enclosureThreshold && piecesHit >= 12) && isPlayerCovered;

            // Only a positive surplus counts, so a structure colder than outside yields 0 rather
            // than a negative value.
            float structuralWarmth = outIsSheltered ? Mathf.Max(0.0f, weightedMeanTemp - outdoorAmbient) : 0.0f;
            float maxComfortFlame = ModConfig.DirectFlameWarmthMax != null
                ? ModConfig.DirectFlameWarmthMax.Value
                : 18.0f;
            // The clamp applies after all fires are summed, so the cap (default 18) limits the
            // total and not each fire.
            totalDirectFlame = Mathf.Clamp(totalDirectFlame, 0.0f, maxComfortFlame);

            // Unweighted average over the rays that hit pieces, where unregistered pieces count at
            // outdoor ambient.
            float avgPieceSurfaceTemp = piecesHit > 0 ? totalPieceTemp / piecesHit : outdoorAmbient;

            outDirectFlame = totalDirectFlame;
            outStructuralWarmth = structuralWarmth;

            outTelemetry = new ThermalGraphTelemetry
            {
                IsActive = true,
                TotalNodes = nodes.Count,
                TotalEdges = ThermalRelaxationSolver.CountTotalEdges(nodes),
                IsCycleActive = isCycleActive,
                CycleStepsRemaining = cycleStepsRemaining,
                MaxDeltaT = lastMaxDeltaT,
                ActiveFiresCount = activeFires,
                PieceRaysHit = piecesHit,
                GroundRaysHit = groundHit,
                AirRaysHit = airHit,
                AveragePieceSurfaceTemp = avgPieceSurfaceTemp,
                GroundTemp = groundTemp,
                OutdoorAirTemp = outdoorAmbient,
                DirectFlameWarmth = totalDirectFlame,
                StructuralWarmth = structuralWarmth,
                EnclosureRatio = enclosureRatio,
                IsSheltered = outIsSheltered
            };
        }

        // --- DWELLING COMFORT SCANNER ---

        private static Vector3 s_lastComfortPos = Vector3.positiveInfinity;
        /// <summary>
        /// Cache key for CalculateDwellingComfort. Together with s_lastComfortPos, the sentinels
        /// -999 and positive infinity make the first time and distance check fail, because
        /// Time.time + 999 ≥ 10 and the distance to infinity is infinite.
        /// </summary>
        private static float s_lastComfortTime = -999f;
        private static int s_cachedComfortLevel = 1;
        private static bool s_cachedComfortShelter = false;
        /// <summary>
        /// Owned here and copied into the caller's list on a hit, so later changes to the caller's
        /// list leave the cache intact.
        /// </summary>
        private static readonly List<(string Name, int Value, string Group)> s_cachedContributingItems = new List<(string, int, string)>();
        private static int s_cachedRedundantCount = 0;

        /// <summary>
        /// Reused buffer for OverlapSphereNonAlloc; overlaps beyond 64 colliders are not returned.
        /// </summary>
        private static readonly Collider[] s_tempNeighbors = new Collider[64];

        /// <summary>
        /// Makes the next comfort call recompute, whatever the elapsed time or movement.
        /// </summary>
        public static void InvalidateComfortCache()
        {
            s_lastComfortTime = -999f;
            s_lastComfortPos = Vector3.positiveInfinity;
        }

        /// <summary>
        /// Breadth-first walk over node edges from startNode. A neighbour joins the set when first
        /// reached but is expanded further only if it lies within maxDistance of the start
        /// position. The set can therefore hold a fringe of nodes just beyond that limit.
        /// </summary>
        public static HashSet<PieceThermalNode> ExpandConnectedDwelling(
            PieceThermalNode startNode,
            float ambientTemp,
            Dictionary<int, PieceThermalNode> nodes,
            int pieceLayerMask,
            Func<Piece, float, bool, PieceThermalNode> registerPieceFunc,
            float maxDistance = 100.0f)
        {
            HashSet<PieceThermalNode> connectedSet = new HashSet<PieceThermalNode>();
            if (startNode == null) return connectedSet;

            float maxDistanceSq = maxDistance * maxDistance;
            Vector3 centerPos = startNode.Position;

            Queue<PieceThermalNode> queue = new Queue<PieceThermalNode>();
            queue.Enqueue(startNode);
            connectedSet.Add(startNode);

            while (queue.Count > 0)
            {
                PieceThermalNode current = queue.Dequeue();
                for (int i = 0; i < current.Edges.Count; i++)
                {
                    PieceThermalNode neighbor = current.Edges[i].Target;
                    // Add returns false for nodes already visited, so each node is enqueued at
                    // most once even when edges form cycles.
                    if (connectedSet.Add(neighbor))
                    {
                        if ((neighbor.Position - centerPos).sqrMagnitude <= maxDistanceSq)
                        {
                            queue.Enqueue(neighbor);
                        }
                    }
                }
            }

            return connectedSet;
        }

        /// <summary>
        /// Returns the comfort level and fills comfortInfo through one of three paths: a fallback
        /// when outside any shelter or when no start node is found, a cache hit, or a full flood of
        /// the connected structure. Only the full path updates the cache.
        /// </summary>
        public static int CalculateDwellingComfort(
            Player player,
            bool inShelter,
            Vector3 position,
            bool isInsideCompound,
            Dictionary<int, PieceThermalNode> nodes,
            int pieceLayerMask,
            float lastAmbientTemp,
            DwellingComfortInfo comfortInfo,
            Func<Piece, float, bool, PieceThermalNode> registerPieceFunc)
        {
            // Outside both shelter and compound, the fallback uses the unsheltered base of 1 and
            // leaves the cache untouched.
            if (player == null || (!inShelter && !isInsideCompound))
            {
                int defaultComfort = FallbackComfort(position, false);
                comfortInfo.TotalComfort = defaultComfort;
                comfortInfo.InShelter = false;
                comfortInfo.ContributingItems.Clear();
                comfortInfo.RedundantCount = 0;
                return defaultComfort;
            }

            float now = Time.time;
            if (now - s_lastComfortTime < 10.0f && Vector3.Distance(position, s_lastComfortPos) < 4.0f)
            {
                comfortInfo.TotalComfort = s_cachedComfortLevel;
                comfortInfo.InShelter = s_cachedComfortShelter;
                comfortInfo.ContributingItems.Clear();
                comfortInfo.ContributingItems.AddRange(s_cachedContributingItems);
                comfortInfo.RedundantCount = s_cachedRedundantCount;
                return s_cachedComfortLevel;
            }

            // isInsideCompound is passed as the isSheltered flag, which enables the nearest-node
            // search.
            PieceThermalNode startNode = FindStructuralNodeNearPlayer(position, nodes, pieceLayerMask, isInsideCompound);
            if (startNode == null)
            {
                // No structural node found: the fallback uses base 2 and marks the result
                // sheltered, but it is not cached, so the next call searches again.
                int defaultComfort = FallbackComfort(position, true);
                comfortInfo.TotalComfort = defaultComfort;
                comfortInfo.InShelter = true;
                comfortInfo.ContributingItems.Clear();
                comfortInfo.RedundantCount = 0;
                return defaultComfort;
            }

            HashSet<PieceThermalNode> connectedSet = ExpandConnectedDwelling(startNode, lastAmbientTemp, nodes, pieceLayerMask, registerPieceFunc, 100.0f);

            HashSet<int> connectedIds = new HashSet<int>();
            // Starting from the start node's bounds rather than a default Bounds keeps the world
            // origin out of the box. Expand(3.5) grows the size by 3.5, which is 1.75 m on each
            // side.
            Bounds dwellingBounds = startNode.WorldBounds;
            foreach (PieceThermalNode n in connectedSet)
            {
                connectedIds.Add(n.InstanceId);
                dwellingBounds.Encapsulate(n.WorldBounds);
            }
            dwellingBounds.Expand(3.5f);

            List<Piece> validComfortPieces = new List<Piece>();
            // The half-diagonal of the box plus 4 m gives a sphere that encloses every corner; the
            // Contains check below trims the results back to the box.
            float searchRadius = dwellingBounds.extents.magnitude + 4.0f;
            List<Piece> allPiecesInRadius = new List<Piece>();
            Piece.GetAllComfortPiecesInRadius(dwellingBounds.center, searchRadius, allPiecesInRadius);

            for (int i = 0; i < allPiecesInRadius.Count; i++)
            {
                Piece p = allPiecesInRadius[i];
                if (p == null || p.gameObject == null) continue;

                Vector3 pPos = p.transform.position;
                if (!dwellingBounds.Contains(pPos)) continue;

                int pId = p.gameObject.GetInstanceID();
                bool isGrounded = connectedIds.Contains(pId);

                // A piece counts as grounded by one of three tests, cheapest first. It is grounded
                // if it belongs to the connected set, or if a 3.5 m downward ray from 0.2 m above
                // its origin hits a connected piece, or if a 2.5 m sphere around it touches one.
                if (!isGrounded)
                {
                    if (Physics.Raycast(pPos + Vector3.up * 0.2f, Vector3.down, out RaycastHit downHit, 3.5f, pieceLayerMask))
                    {
                        Piece hitPiece = downHit.collider.GetComponentInParent<Piece>();
                        if (hitPiece != null && connectedIds.Contains(hitPiece.gameObject.GetInstanceID()))
                        {
                            isGrounded = true;
                        }
                    }
                }

                if (!isGrounded)
                {
                    for (int hitCount = Physics.OverlapSphereNonAlloc(pPos, 2.5f, s_tempNeighbors, pieceLayerMask), k = 0; k < hitCount; k++)
                    {
                        Collider cNeighbor = s_tempNeighbors[k];
                        Piece nPiece = cNeighbor.GetComponentInParent<Piece>();
                        if (nPiece != null && connectedIds.Contains(nPiece.gameObject.GetInstanceID()))
                        {
                            isGrounded = true;
                            break;
                        }
                    }
                }

                if (isGrounded)
                {
                    validComfortPieces.Add(p);
                }
            }

            // Sorting puts each comfort group together with its highest comfort first, so the
            // de-duplication below keeps the best piece per group.
            validComfortPieces.Sort(PieceComfortSort);

            // Base 1 plus 1 for shelter, matching the "Base: 1, Shelter: +1" breakdown in the log.
            int totalComfort = 1;
            totalComfort += 1;

            List<(string Name, int Value, string Group)> items = new List<(string, int, string)>();
            int redundant = 0;
            for (int i = 0; i < validComfortPieces.Count; i++)
            {
                Piece p = validComfortPieces[i];
                // Each piece is compared only with the previous sorted entry, even when that entry
                // was skipped. Example: two pieces in one group with comfort 2 and 1 count 2, and
                // the other adds 1 to redundant. Pieces with the same m_name collapse when they
                // sit next to each other.
                if (i > 0)
                {
                    Piece prev = validComfortPieces[i - 1];
                    if (p.m_comfortGroup != Piece.ComfortGroup.None && p.m_comfortGroup == prev.m_comfortGroup)
                    {
                        redundant++;
                        continue;
                    }
                    if (p.m_name == prev.m_name)
                    {
                        redundant++;
                        continue;
                    }
                }

                int val = p.GetComfort();
                totalComfort += val;

                string localizedName = Localization.instance != null
                    ? Localization.instance.Localize(p.m_name)
                    : p.m_name;
                if (string.IsNullOrEmpty(localizedName))
                {
                    // An empty localized name falls back to the GameObject name with "(Clone)"
                    // removed.
                    localizedName = p.gameObject.name.Replace("(Clone)", "").Trim();
                }

                items.Add((localizedName, val, p.m_comfortGroup.ToString()));
            }

            comfortInfo.TotalComfort = totalComfort;
            comfortInfo.InShelter = true;
            comfortInfo.ContributingItems.Clear();
            comfortInfo.ContributingItems.AddRange(items);
            comfortInfo.RedundantCount = redundant;
            // The cache key and value are updated together here, so a hit always returns a
            // matching level, item list and redundant count.
            s_lastComfortTime = now;
            s_lastComfortPos = position;
            s_cachedComfortLevel = totalComfort;
            s_cachedComfortShelter = true;
            s_cachedContributingItems.Clear();
            s_cachedContributingItems.AddRange(items);
            s_cachedRedundantCount = redundant;

            if (ModConfig.EnableLogging.Value)
            {
                StringBuilder sb = new StringBuilder();
                // The items figure is derived as total minus the fixed 2 for base and shelter.
                sb.AppendLine($"[Dwelling Comfort] Comfort Level: {totalComfort} for '{player?.GetPlayerName() ?? "Player"}' " +
                    $"(Base: 1, Shelter: +1, Items: +{(totalComfort - 2)})");
                sb.AppendLine($"  Contributing Comfort Items ({items.Count}):");
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    string groupStr = item.Group != "None" ? $" (Group: {item.Group})" : "";
                    sb.AppendLine($"    • {item.Name}: +{item.Value}{groupStr}");
                }
                if (redundant > 0)
                {
                    sb.AppendLine($"  ({redundant} redundant items omitted by group priority/duplicate rules)");
                }
                VikingClimatePlugin.Log.LogInfo(sb.ToString().TrimEnd());
            }

            return totalComfort;
        }

        /// <summary>
        /// Tries three sources in order and returns the first registered node. First a piece up to
        /// 2.5 m below a point 0.5 m above position, then the first piece within 15 m straight up,
        /// then, if isSheltered, the closest node within 4 m. A hit on an unregistered piece falls
        /// through to the next test.
        /// </summary>
        public static PieceThermalNode FindStructuralNodeNearPlayer(Vector3 position, Dictionary<int, PieceThermalNode> nodes, int pieceLayerMask, bool isSheltered)
        {
            Vector3 origin = position + Vector3.up * 0.5f;
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hitDown, 2.5f, pieceLayerMask))
            {
                Piece piece = hitDown.collider.GetComponentInParent<Piece>();
                if (piece != null)
                {
                    if (nodes.TryGetValue(piece.gameObject.GetInstanceID(), out PieceThermalNode node))
                    {
                        return node;
                    }
                }
            }

            if (Physics.Raycast(origin, Vector3.up, out RaycastHit hitUp, 15.0f, pieceLayerMask))
            {
                Piece piece = hitUp.collider.GetComponentInParent<Piece>();
                if (piece != null)
                {
                    if (nodes.TryGetValue(piece.gameObject.GetInstanceID(), out PieceThermalNode node))
                    {
                        return node;
                    }
                }
            }

            if (isSheltered)
            {
                PieceThermalNode closest = null;
                // 16 is 4 m squared; the comparison is strict, so a node at exactly 4 m is not
                // chosen.
                float closestDistSqr = 16.0f;
                foreach (KeyValuePair<int, PieceThermalNode> pair in nodes)
                {
                    float distSqr = (pair.Value.Position - position).sqrMagnitude;
                    if (distSqr < closestDistSqr)
                    {
                        closestDistSqr = distSqr;
                        closest = pair.Value;
                    }
                }
                return closest;
            }

            return null;
        }

        /// <summary>
        /// Breadth-first walk over every node reachable through edges, with no distance limit. It
        /// accumulates counts and capacity-weighted thermal totals, then derives loss, gain, net
        /// flux and equilibrium figures relative to outdoorWeather. A null start returns an empty
        /// profile whose remaining fields keep their defaults.
        /// </summary>
        public static DwellingThermalProfile GetDwellingProfile(PieceThermalNode startNode, float outdoorWeather, Dictionary<int, PieceThermalNode> nodes)
        {
            DwellingThermalProfile profile = new DwellingThermalProfile
            {
                AllPieces = new HashSet<PieceThermalNode>()
            };

            if (startNode == null) return profile;

            Queue<PieceThermalNode> queue = new Queue<PieceThermalNode>();
            queue.Enqueue(startNode);
            profile.AllPieces.Add(startNode);

            float totalWeightedThermalEnergy = 0.0f;
            float totalHeatCapacity = 0.0f;
            float totalFireInflux = 0.0f;
            float totalAirLossCoeff = 0.0f;
            float totalCover = 0.0f;

            while (queue.Count > 0)
            {
                PieceThermalNode current = queue.Dequeue();

                // Nodes with near-zero cover that are not under a roof get their cover and roof
                // state refreshed before being read.
                if (current.CoverPercentage <= 0.001f && !current.UnderRoof)
                {
                    ThermalGraphManager.UpdateNodeCoverAndRoof(current);
                }

                profile.PieceCount++;
                
                // Exact, case-sensitive string matches; any other material lands in OtherCount.
                if (current.MaterialType == "Wood") profile.WoodCount++;
                else if (current.MaterialType == "Stone") profile.StoneCount++;
                else if (current.MaterialType == "CoreWood") profile.CoreWoodCount++;
                else profile.OtherCount++;

                if (current.UnderRoof) profile.RoofedCount++;

                totalCover += current.CoverPercentage;

                // Heat capacity is floored at 1, so nodes with zero or tiny capacity still weigh 1
                // in the averages and totals.
                float cap = Mathf.Max(1.0f, current.HeatCapacity);
                totalWeightedThermalEnergy += current.CurrentTemperature * cap;
                totalHeatCapacity += cap;
                totalFireInflux += current.DirectHeatFlux;
                totalAirLossCoeff += current.EffectiveAirLossRate;

                for (int i = 0; i < current.Edges.Count; i++)
                {
                    PieceThermalNode neighbor = current.Edges[i].Target;
                    if (profile.AllPieces.Add(neighbor))
                    {
                        queue.Enqueue(neighbor);
                    }
                }
            }

            // Capacity-weighted mean. Example: a node at 20° with capacity 2 and a node at 10°
            // with capacity 0.5 (floored to 1) give (40 + 10) / 3 ≈ 16.7°.
            profile.UniformTemperature = totalHeatCapacity > 0.001f ? totalWeightedThermalEnergy / totalHeatCapacity : outdoorWeather;
            profile.TotalHeatCapacity = totalHeatCapacity;
            profile.TotalFireInflux = totalFireInflux;
            profile.TotalAirLossCoeff = totalAirLossCoeff;
            profile.AverageCoverPct = profile.PieceCount > 0 ? totalCover / profile.PieceCount : 0.0f;

            float deltaT = profile.UniformTemperature - outdoorWeather;
            // Only one of loss and gain is nonzero, depending on whether the structure is warmer
            // or colder than outside.
            profile.TotalAirLoss = deltaT > 0.0f ? totalAirLossCoeff * deltaT : 0.0f;
            profile.TotalAirGain = deltaT < 0.0f ? totalAirLossCoeff * (-deltaT) : 0.0f;
            // A positive net flux means warming; the rate of change below drops the sign and keeps
            // only the magnitude.
            profile.NetFlux = totalFireInflux - (totalAirLossCoeff * deltaT);
            profile.ExpectedRateOfChange = totalHeatCapacity > 0.001f ? Mathf.Abs(profile.NetFlux) / totalHeatCapacity : 0.0f;
            // Equilibrium is reached where fire input equals loss coefficient times ΔT. Example:
            // fire 30 with coefficient 3 settles 10° above outdoor.
            profile.ExpectedEquilibriumTemp = totalAirLossCoeff > 0.001f ? outdoorWeather + (totalFireInflux / totalAirLossCoeff) : outdoorWeather;

            return profile;
        }

        /// <summary>
        /// Orders pieces by comfort group ascending, then by comfort descending, then by name in
        /// descending ordinal order, so equal pieces sit next to each other.
        /// </summary>
        private static int PieceComfortSort(Piece x, Piece y)
        {
            if (x.m_comfortGroup != y.m_comfortGroup)
            {
                return x.m_comfortGroup.CompareTo(y.m_comfortGroup);
            }

            float comfortX = x.GetComfort();
            float comfortY = y.GetComfort();
            if (comfortX != comfortY)
            {
                return comfortY.CompareTo(comfortX);
            }

            return string.Compare(y.m_name, x.m_name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Simpler estimate that counts all comfort pieces within 10 m with no grounding test,
        /// starting from 2 when sheltered or 1 otherwise. It applies the same adjacent group and
        /// name de-duplication but records no items or redundant count.
        /// </summary>
        private static int FallbackComfort(Vector3 position, bool sheltered)
        {
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllComfortPiecesInRadius(position, 10.0f, pieces);
            pieces.Sort(PieceComfortSort);
            int total = sheltered ? 2 : 1;
            for (int i = 0; i < pieces.Count; i++)
            {
                Piece p = pieces[i];
                if (i > 0)
                {
                    Piece prev = pieces[i - 1];
                    if ((p.m_comfortGroup != Piece.ComfortGroup.None && p.m_comfortGroup == prev.m_comfortGroup) ||
                        p.m_name == prev.m_name)
                    {
                        continue;
                    }
                }
                total += p.GetComfort();
            }
            return total;
        }
    }
}
