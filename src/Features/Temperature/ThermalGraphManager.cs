/*
 * Keeps a per-piece temperature network for the structures around the player and turns it into
 * warmth, shelter and debug readouts. Update drives it: rescans pieces after the player moves,
 * refreshes heat sources every 2 s, runs at most one relaxation step per second while the cycle is
 * awake, and writes temperatures to ZDOs every 10 s. RegisterPiece restores a node's starting
 * temperature from its ZDO and links it to neighbours; UnregisterPiece saves it back and unlinks
 * it. WakeCycle only extends the step budget, and the solving itself is handed to
 * ThermalRelaxationSolver, HeatRaycaster, ConvectiveHeatPropagator and DwellingAnalyzer over the
 * shared m_nodes map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingClimate.Common;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Features.Temperature.Services;

namespace VikingClimate.Features.Temperature
{
    /// <summary>
    /// Discrete heat conductance & equilibrium heat-propagation system.
    /// Core iterative thermal network solver running inside a discrete active cycle.
    ///
    /// WHY DISCRETE STEPPED MATHEMATICS?
    /// Running spatial diffusion math every frame causes performance issues and wall "precession" jitter.
    /// This controller caches structure neighbor maps (Edges) and executes stepped relaxation iterations
    /// at 1Δt intervals (1 second).
    /// </summary>
    public class ThermalGraphManager
    {
        // ─── Singleton Instance ────────────────────────────────────────────────────
        private static ThermalGraphManager s_instance;
        /// <summary>
        /// Lazily created on first access; the constructor's config subscriptions are attached to
        /// whichever instance is created here.
        /// </summary>
        public static ThermalGraphManager Instance
        {
            // Null-coalescing assignment creates the instance only when s_instance is still null,
            // so later reads return the same object.
            get { return s_instance ?? (s_instance = new ThermalGraphManager()); }
        }

        // ─── ZDO persistence keys ──────────────────────────────────────────────────
        public static readonly int s_zdoKeyTemp = "VikingClimate_PieceTemp".GetStableHashCode();
        /// <summary>
        /// Temperature and timestamp ZDO keys; the timestamp stores the game-time double as its raw
        /// 64-bit pattern (see BitConverter use below).
        /// </summary>
        public static readonly int s_zdoKeyTime = "VikingClimate_PieceTime".GetStableHashCode();
        /// <summary>
        /// Legacy keys are only read as fallbacks in RegisterPiece; all writes go to the current
        /// keys.
        /// </summary>
        public static readonly int s_legacyZdoKeyTemp = "VikingSurvival_PieceTemp".GetStableHashCode();
        public static readonly int s_legacyZdoKeyTime = "VikingSurvival_PieceTime".GetStableHashCode();

        // ─── State ─────────────────────────────────────────────────────────────────
        private readonly Dictionary<int, PieceThermalNode> m_nodes = new Dictionary<int, PieceThermalNode>();
        /// <summary>
        /// Heat sources seen by UpdateActiveFires or added on crosshair hover;
        /// HasActiveFireNearPosition and the heat passes read this list.
        /// </summary>
        private readonly List<ActiveHeatSource> m_trackedHeatSources = new List<ActiveHeatSource>();
        /// <summary>
        /// Reused buffer for Piece.GetAllPiecesInRadius so scans do not allocate a new list each
        /// time.
        /// </summary>
        private readonly List<Piece> m_tempPieces = new List<Piece>();
        /// <summary>
        /// Keys of nodes whose piece is gone, collected first because removing from m_nodes inside
        /// its own foreach would throw.
        /// </summary>
        private readonly List<int> m_deadKeys = new List<int>(32);

        // ─── Equilibrium Dwelling Cached Readouts ────────────────────────────────────
        public bool IsPlayerSheltered { get { return m_cachedIsSheltered; } }
        public float EnclosureRatio { get { return m_cachedEnclosureRatio; } }
        // ─── Dwelling Cache State ────────────────────────────────────────────────────
        private float m_samplingTimer = 999.0f;
        /// <summary>
        /// Infinity marks "never sampled", which forces the first GetPlayerWarmth call to run a
        /// full scan.
        /// </summary>
        private Vector3 m_lastSamplePos = Vector3.positiveInfinity;
        private float m_cachedDirectFlame;
        private float m_cachedStructuralWarmth;
        private ThermalGraphTelemetry m_cachedTelemetry;
        private bool m_cachedIsSheltered;
        private bool m_cachedHasDirectRoof;
        private bool m_lastNativeShelter;
        private float m_cachedEnclosureRatio;
        /// <summary>
        /// Set on each full sample and reset by Clear, but GetPlayerWarmth computes its return
        /// value directly rather than reading this field.
        /// </summary>
        private float m_cachedPerceivedTemp = 20.0f;

        /// <summary>
        /// Static helper bridging external patches to the manager instance.
        /// </summary>
        public static bool IsInsideCompound(Player player)
        {
            // The player is only checked for null; the answer is the manager-wide cached flag from
            // the last GetPlayerWarmth sample.
            if (player == null) return false;
            return Instance.m_cachedIsSheltered;
        }

        // ─── Cycle & Stepping State ──────────────────────────────────────────────
        private bool m_isCycleActive = true;
        /// <summary>
        /// Step budget of the relaxation cycle; WakeCycle raises it and the solver is given it by
        /// ref to count it down and clear m_isCycleActive.
        /// </summary>
        private int m_cycleStepsRemaining = 25;
        private float m_stepTimer = 0f;
        /// <summary>
        /// Passed by ref to the solver and read by DwellingAnalyzer as telemetry.
        /// </summary>
        private float m_lastMaxDeltaT = 0f;
        private float m_fireScanTimer = 0f;
        private float m_zdoSyncTimer = 0f;
        /// <summary>
        /// Infinity makes the first Update distance test exceed 16 m, so a scan runs immediately.
        /// </summary>
        private Vector3 m_lastScanPosition = Vector3.positiveInfinity;
        /// <summary>
        /// Latest ambient seen by Update, reused by the equilibrium config hook and
        /// CalculateDwellingComfort.
        /// </summary>
        private float m_lastAmbientTemp = 10f;
        /// <summary>The ambient of the last relaxation step; a settled graph wakes when it moves away.</summary>
        private float m_cycleAmbientTemp = 10f;

        // ─── LayerMasks ─────────────────────────────────────────────────────────
        private int m_pieceLayerMask;
        /// <summary>
        /// Pieces plus terrain, used by heat rays so the ground can block or absorb them.
        /// </summary>
        private int m_raycastLayerMask;
        private int m_terrainLayer;

        // Surface Info Cache
        public DwellingComfortInfo LastComfortInfo { get; } = new DwellingComfortInfo();

        // ─── Provenance & Debugging Accessors ──────────────────────────────────────
        /// <summary>All structure thermal nodes currently tracked in memory.</summary>
        public IReadOnlyDictionary<int, PieceThermalNode> Nodes { get { return m_nodes; } }

        /// <summary>Active fireplaces and furnaces tracked in memory.</summary>
        public IReadOnlyList<ActiveHeatSource> TrackedHeatSources { get { return m_trackedHeatSources; } }

        /// <summary>Current active cycle status.</summary>
        public bool IsCycleActive { get { return m_isCycleActive; } }

        /// <summary>Total count of registered active structure thermal nodes.</summary>
        public int NodeCount { get { return m_nodes.Count; } }

        /// <summary>Attempts to look up a structure node by its Unity instance ID.</summary>
        public bool TryGetNode(int instanceId, out PieceThermalNode node)
        {
            // Keyed by the piece GameObject's instance ID, the same key RegisterPiece uses.
            return m_nodes.TryGetValue(instanceId, out node);
        }

        // ─── Constructor ─────────────────────────────────────────────────────────
        public ThermalGraphManager()
        {
            // GetMask yields 0 when none of the named layers exist; the fallbacks below then build
            // masks from single layer indices.
            m_pieceLayerMask = LayerMask.GetMask("piece", "Default", "static_solid");
            if (m_pieceLayerMask == 0)
            {
                m_pieceLayerMask = 1 << LayerMask.NameToLayer("piece");
            }
            m_terrainLayer = LayerMask.NameToLayer("terrain");
            m_raycastLayerMask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
            if (m_raycastLayerMask == 0)
            {
                // Terrain is OR-ed onto the piece mask so ray casts still see the ground when the
                // combined lookup fails.
                m_raycastLayerMask = m_pieceLayerMask | (1 << m_terrainLayer);
            }

            // Safety & Live Config Hooks: Rebuild graph & wake cycle when critical settings change
            if (ModConfig.DebugFreezeStructureTemps != null)
            {
                // Turning freeze on pins every node to the forced value (15 when that setting is
                // missing); turning it off gives the graph 30 steps to resettle.
                ModConfig.DebugFreezeStructureTemps.SettingChanged += (sender, args) =>
                {
                    if (ModConfig.DebugFreezeStructureTemps.Value)
                    {
                        ForceAllStructureTemperatures(ModConfig.DebugForcedStructureTemp != null ? ModConfig.DebugForcedStructureTemp.Value : 15.0f);
                    }
                    else
                    {
                        WakeCycle(30);
                    }
                };
            }

            if (ModConfig.DebugForcedStructureTemp != null)
            {
                // Changing the forced value only matters while freeze is on, so it is re-applied
                // only in that case.
                ModConfig.DebugForcedStructureTemp.SettingChanged += (sender, args) =>
                {
                    if (ModConfig.DebugFreezeStructureTemps != null && ModConfig.DebugFreezeStructureTemps.Value)
                    {
                        ForceAllStructureTemperatures(ModConfig.DebugForcedStructureTemp.Value);
                    }
                };
            }

            if (ModConfig.DebugInstantConduction != null)
            {
                // Enabling instant conduction first equalises connected groups, then either way
                // wakes 30 steps so the change propagates.
                ModConfig.DebugInstantConduction.SettingChanged += (sender, args) =>
                {
                    if (ModConfig.DebugInstantConduction.Value)
                    {
                        EqualizeConnectedComponents();
                    }
                    WakeCycle(30);
                };
            }

            if (ModConfig.ThermalMassSimulationMode != null)
            {
                ModConfig.ThermalMassSimulationMode.SettingChanged += (sender, args) =>
                {
                    // Any mode other than StructuralGraph drops all nodes; Update also returns
                    // early in those modes, so nothing is rebuilt until the mode returns.
                    if (ModConfig.ThermalMassSimulationMode.Value != ThermalMassMode.StructuralGraph)
                    {
                        Clear();
                    }
                };
            }

            if (ModConfig.EnableHeatRaycasting != null)
            {
                ModConfig.EnableHeatRaycasting.SettingChanged += (sender, args) =>
                {
                    // Switching raycasting or convection rebuilds direct heat from scratch so
                    // nodes keep no heat from the previous model.
                    RecalculateAllDirectHeat();
                    WakeCycle();
                };
            }

            if (ModConfig.EnableHeatConvection != null)
            {
                ModConfig.EnableHeatConvection.SettingChanged += (sender, args) =>
                {
                    RecalculateAllDirectHeat();
                    WakeCycle();
                };
            }

            if (ModConfig.InstantGraphEquilibrium != null)
            {
                ModConfig.InstantGraphEquilibrium.SettingChanged += (sender, args) =>
                {
                    // Only the switch to on triggers a solve, using the ambient from the last
                    // Update.
                    if (ModConfig.InstantGraphEquilibrium.Value)
                    {
                        SolveSteadyStateEquilibrium(m_lastAmbientTemp);
                        WakeCycle();
                    }
                };
            }
        }

        // ─── Clear all nodes ─────────────────────────────────────────────────────
        public void Clear()
        {
            // Leaves the cycle asleep with no budget; the next Update sees an empty map and an
            // infinite scan position, rescans, and ScanNearbyPieces wakes 20 steps.
            m_nodes.Clear();
            m_trackedHeatSources.Clear();
            m_tempPieces.Clear();
            m_cachedIsSheltered = false;
            m_cachedHasDirectRoof = false;
            m_lastNativeShelter = false;
            m_cachedEnclosureRatio = 0.0f;
            m_cachedPerceivedTemp = 20f;
            m_cachedDirectFlame = 0f;
            m_cachedStructuralWarmth = 0f;
            m_lastScanPosition = Vector3.positiveInfinity;
            m_lastSamplePos = Vector3.positiveInfinity;
            // 999 together with the infinite sample position makes the next GetPlayerWarmth
            // resample at once.
            m_samplingTimer = 999.0f;
            m_fireScanTimer = 0f;
            m_stepTimer = 0f;
            m_isCycleActive = false;
            m_cycleStepsRemaining = 0;
            LastComfortInfo.ContributingItems.Clear();
            // Comfort info falls back to a total of 1 with no contributing items, and the
            // analyzer's own cache is invalidated so it does not return stale comfort.
            LastComfortInfo.TotalComfort = 1;
            LastComfortInfo.RedundantCount = 0;
            DwellingAnalyzer.InvalidateComfortCache();
        }

        /// <summary>
        /// Instantly locks the temperature of all structure nodes to the specified target.
        /// Kills stored thermal energy, resets stepping delta accumulators, and prevents evolution.
        /// </summary>
        public void ForceAllStructureTemperatures(float targetTemp)
        {
            // Sets all three temperature buffers and zeroes every flux accumulator, so no node
            // keeps values from before the force.
            foreach (var kvp in m_nodes)
            {
                var node = kvp.Value;
                node.CurrentTemperature = targetTemp;
                node.NextTemperature = targetTemp;
                node.TempAtStepStart = targetTemp;
                node.DeltaEnergy = 0f;
                node.DesiredOutSum = 0f;
                node.DesiredInSum = 0f;
                node.ActualConductiveInflux = 0f;
                node.ActualConductiveOutflux = 0f;
            }
        }

        /// <summary>
        /// Activates the discrete active conduction cycle.
        /// </summary>
        public void WakeCycle(int durationSeconds = 25)
        {
            // Max means a wake can only lengthen the cycle: with 10 steps left WakeCycle(25) gives
            // 25, but with 30 left WakeCycle(20) keeps 30.
            m_isCycleActive = true;
            m_cycleStepsRemaining = Mathf.Max(m_cycleStepsRemaining, durationSeconds);
        }

        // ─── Main update ──────────────────────────────────────────────────────────
        public void Update(float dt, Player player, float ambientTemp)
        {
            // Does nothing without a player, with the mod disabled, or outside the StructuralGraph
            // mode.
            if (player == null || !ModConfig.ModEnabled.Value || ModConfig.ThermalMassSimulationMode.Value != ThermalMassMode.StructuralGraph) return;

            m_lastAmbientTemp = ambientTemp;
            Vector3 center = player.transform.position;

            // 1. Periodic re-scan nearby structures (every 16m moved or on load)
            if (Vector3.Distance(center, m_lastScanPosition) > 16.0f || m_nodes.Count == 0)
            {
                // An empty node map also forces this branch, so with no structural pieces nearby a
                // scan runs on each Update call.
                ScanNearbyPieces(center, ambientTemp);
                m_lastScanPosition = center;
            }

            // 2. Scan for active fires (every 2s)
            m_fireScanTimer += dt;
            // The timer is reset to 0 rather than reduced by 2, so any overshoot is dropped.
            if (m_fireScanTimer >= 2.0f)
            {
                m_fireScanTimer = 0f;
                UpdateActiveFires(center);
            }

            // 3. Perform discrete 1-second relaxation stepping steps while cycle is active
            m_stepTimer += dt;
            // At most one step per call; with dt 0.3 the timer reads 0.3, 0.6, 0.9, 1.2, steps,
            // and the extra 0.2 is discarded.
            if (m_stepTimer >= 1.0f)
            {
                m_stepTimer = 0f;
                if (ModConfig.DebugFreezeStructureTemps != null && ModConfig.DebugFreezeStructureTemps.Value)
                {
                    float forced = ModConfig.DebugForcedStructureTemp != null ? ModConfig.DebugForcedStructureTemp.Value : 15.0f;
                    ForceAllStructureTemperatures(forced);
                    // Freeze mode re-pins temperatures every second and keeps the cycle awake with
                    // 30 steps left instead of solving.
                    m_cycleStepsRemaining = 30; // extend cycle to keep visual parity
                    m_isCycleActive = true;
                }
                else if (m_isCycleActive)
                {
                    StepRelaxationIteration(ambientTemp);
                    // Recorded only after a real step, so this is the ambient the graph last
                    // settled against.
                    m_cycleAmbientTemp = ambientTemp;
                }
                else if (Mathf.Abs(ambientTemp - m_cycleAmbientTemp) > 0.5f)
                {
                    // A sleeping graph wakes once ambient drifts more than 0.5 from that value,
                    // e.g. settled at 10 and ambient now 10.6.
                    WakeCycle();
                }
            }

            // 4. Save structure temperatures to ZDO periodically (every 10s)
            m_zdoSyncTimer += dt;
            // Same reset-to-zero timer as the others, giving roughly one write pass per 10 s.
            if (m_zdoSyncTimer >= 10.0f)
            {
                m_zdoSyncTimer = 0f;
                SyncAllNodesToZdo();
            }
        }

        // ─── Public ZDO Syncing ─────────────────────────────────────────────────
        /// <summary>Syncs all nodes with changed temperature to their ZDOs.</summary>
        public void SyncAllNodesToZdo()
        {
            if (ZNet.instance == null) return;
            // One timestamp for the whole pass, stored as the double's bit pattern so
            // RegisterPiece can rebuild the exact value.
            long nowTime = BitConverter.DoubleToInt64Bits(ZNet.instance.GetTimeSeconds());

            foreach (var kvp in m_nodes)
            {
                var node = kvp.Value;
                // Skips nodes within 0.25 of their last write: last 20.0, now 20.2 is skipped, now
                // 20.3 is written.
                if (Mathf.Abs(node.CurrentTemperature - node.LastSyncedTemperature) < 0.25f) continue;

                // Prefers the live ZNetView's ZDO, then falls back to ZDOMan by stored id for
                // nodes whose GameObject is gone.
                ZDO zdo = null;
                if (node.PieceRef != null && node.PieceRef.gameObject != null)
                {
                    var nv = node.PieceRef.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        zdo = nv.GetZDO();
                    }
                }
                if (zdo == null && node.Zdoid != ZDOID.None && ZDOMan.instance != null)
                {
                    zdo = ZDOMan.instance.GetZDO(node.Zdoid);
                }

                // LastSyncedTemperature moves only after a successful write, so a node with no
                // reachable ZDO is retried on the next pass.
                if (zdo != null)
                {
                    zdo.Set(s_zdoKeyTemp, node.CurrentTemperature);
                    zdo.Set(s_zdoKeyTime, nowTime);
                    node.LastSyncedTemperature = node.CurrentTemperature;
                }
            }
        }

        /// <summary>Checks if there is any active fireplace or furnace near a specific position within a distance.</summary>
        public bool HasActiveFireNearPosition(Vector3 position, float radius)
        {
            // Compares squared distances to avoid a square root; the edge is inclusive, so radius
            // 30 accepts a squared distance of exactly 900.
            float rSqr = radius * radius;
            for (int i = 0; i < m_trackedHeatSources.Count; i++)
            {
                var source = m_trackedHeatSources[i];
                // Null entries, inactive sources and sources whose GameObject is destroyed are
                // ignored.
                if (source == null || !source.IsActive || source.GameObject == null) continue;
                if ((source.Position - position).sqrMagnitude <= rSqr)
                {
                    return true;
                }
            }
            return false;
        }

        // ─── Piece Node Cover & Roof Updates ─────────────────────────────────────────
        public static void UpdateNodeCoverAndRoof(PieceThermalNode node)
        {
            // Sets UnderRoof and CoverPercentage on the node from Valheim's Cover sampling plus an
            // upward sphere cast.
            if (node == null || node.PieceRef == null || node.PieceRef.gameObject == null) return;

            // Roof pieces always count as under roof, with cover sampled 0.4 below the node centre
            // and floored at 0.6: a sampled 0.3 becomes 0.6, 0.8 stays 0.8.
            bool isRoof = ThermalMaterialDatabase.IsRoofPiece(node.PieceRef);
            if (isRoof)
            {
                node.UnderRoof = true;
                Cover.GetCoverForPoint(node.Position - Vector3.up * 0.4f, out float coverBelow, out bool underRoofBelow, 0.5f);
                node.CoverPercentage = Mathf.Max(coverBelow, 0.6f);
                return;
            }

            // Non-roof pieces take the game's cover and roof result at the node centre first.
            Cover.GetCoverForPoint(node.Position, out float cover, out bool underRoof, 0.5f);

            // Only when the game reports no roof does the extra cast run, so this can turn the
            // flag on but never off.
            if (!underRoof)
            {
                // Built on each call, unlike the instance mask, because this method is static.
                int pieceMask = LayerMask.GetMask("piece", "Default", "static_solid");
                // A 0.35-radius sphere cast up to 35 m; whatever piece it hits first decides the
                // result.
                if (Physics.SphereCast(node.Position, 0.35f, Vector3.up, out RaycastHit hit, 35.0f, pieceMask))
                {
                    Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
                    if (hitPiece != null)
                    {
                        // A hit piece counts as a roof when its GameObject name contains "roof" or
                        // "floor", case-insensitively.
                        string name = hitPiece.gameObject.name.ToLowerInvariant();
                        if (name.Contains("roof") || name.Contains("floor"))
                        {
                            underRoof = true;
                        }
                    }
                }
            }

            node.CoverPercentage = cover;
            node.UnderRoof = underRoof;
        }

        // ─── Nearby Piece Scanning & Node Registration ───────────────────────────
        /// <summary>
        /// Scans nearby structures in a 64m radius, registering any new pieces.
        /// Wakes the relaxation cycle to propagate thermal models.
        /// </summary>
        public void ScanNearbyPieces(Vector3 center, float ambientTemp)
        {
            // Remove nodes for pieces that no longer exist
            m_deadKeys.Clear();
            // Prunes nodes whose piece is null or destroyed before new registrations, so stale
            // entries are not linked as neighbours.
            foreach (var kvp in m_nodes)
            {
                if (kvp.Value.PieceRef == null || kvp.Value.PieceRef.gameObject == null)
                {
                    m_deadKeys.Add(kvp.Key);
                }
            }
            for (int i = 0; i < m_deadKeys.Count; i++)
            {
                m_nodes.Remove(m_deadKeys[i]);
            }

            // Heat sources are refreshed before pieces are registered because RegisterPiece's
            // DecayWhenUnlit check reads this list.
            UpdateActiveFires(center);

            m_tempPieces.Clear();
            // 64 m radius, four times the 16 m movement that triggers a rescan, so pieces near the
            // player stay registered across scans.
            Piece.GetAllPiecesInRadius(center, 64.0f, m_tempPieces);

            for (int i = 0; i < m_tempPieces.Count; i++)
            {
                var piece = m_tempPieces[i];
                if (piece == null || piece.gameObject == null) continue;

                // Passing false skips the per-piece direct-heat recompute, which would be a full
                // pass over all sources for every piece.
                var node = RegisterPiece(piece, ambientTemp, false);
                // Retries cover for nodes that came back with zero cover and no roof; nodes with
                // some cover are left as they are.
                if (node != null && node.CoverPercentage <= 0.001f && !node.UnderRoof)
                {
                    UpdateNodeCoverAndRoof(node);
                }
            }

            // One wake of at least 20 steps covers the whole batch.
            WakeCycle(20);
        }

        public PieceThermalNode RegisterPiece(Piece piece, float ambientTemp, bool wakeCycle = true)
        {
            // Returns the node for a piece, creating it on first sight; null for missing or
            // non-structural pieces.
            if (piece == null || piece.gameObject == null) return null;
            int instanceId = piece.gameObject.GetInstanceID();
            PieceThermalNode existing;
            // An already-registered piece returns its existing node without re-reading saved state
            // or waking the cycle.
            if (m_nodes.TryGetValue(instanceId, out existing)) return existing;

            if (!IsStructuralPiece(piece)) return null;

            // Material values, bounds and ZDO id are fixed at creation and used for both the node
            // and the offline decay below.
            Bounds bounds = CalculatePieceBounds(piece);
            string name = piece.m_name ?? piece.gameObject.name;

            string matType;
            float heatCap, airLoss, conductivity, absorption;
            ClassifyMaterial(piece, out matType, out heatCap, out airLoss, out conductivity, out absorption);

            var nv = piece.GetComponent<ZNetView>();
            // ZDOID.None when there is no valid network view; later lookups by id are then
            // skipped.
            ZDOID zdoid = (nv != null && nv.IsValid()) ? nv.GetZDO().m_uid : ZDOID.None;

            // Always restore from persistent ZDO state (connected fires update it continuously).
            // Uses the game-time offline duration and an exponential cooling curve.
            float startTemp = ambientTemp;
            // Start temperature, in priority order: debug forced value, then saved ZDO value with
            // offline handling, else the current ambient.
            if (ModConfig.DebugFreezeStructureTemps != null && ModConfig.DebugFreezeStructureTemps.Value)
            {
                startTemp = (ModConfig.DebugForcedStructureTemp != null) ? ModConfig.DebugForcedStructureTemp.Value : 15.0f;
            }
            else
            {
                ZDO zdo = null;
                if (nv != null && nv.IsValid())
                {
                    zdo = nv.GetZDO();
                }
                else if (zdoid != ZDOID.None && ZDOMan.instance != null)
                {
                    zdo = ZDOMan.instance.GetZDO(zdoid);
                }

                if (zdo != null)
                {
                    // NaN is the "missing" marker, so a piece with neither key starts at ambient.
                    float savedTemp = zdo.GetFloat(s_zdoKeyTemp, float.NaN);
                    if (float.IsNaN(savedTemp))
                    {
                        // Fallback to legacy migration key if not found
                        savedTemp = zdo.GetFloat(s_legacyZdoKeyTemp, float.NaN);
                    }

                    if (!float.IsNaN(savedTemp))
                    {
                        // Freeze is assumed when the offline setting is missing.
                        OfflineThermalMode mode = (ModConfig.OfflineThermalBehavior != null)
                            ? ModConfig.OfflineThermalBehavior.Value
                            : OfflineThermalMode.Freeze;

                        if (mode == OfflineThermalMode.Freeze)
                        {
                            startTemp = savedTemp;
                        }
                        else
                        {
                            // A timestamp of 0 is treated as absent, which sends the code to the
                            // legacy timestamp key.
                            long savedTimeLong = zdo.GetLong(s_zdoKeyTime, 0L);
                            if (savedTimeLong == 0)
                            {
                                // Fallback to legacy migration timestamp if not found
                                savedTimeLong = zdo.GetLong(s_legacyZdoKeyTime, 0L);
                            }

                            // Without a usable timestamp the saved value is kept unchanged.
                            if (savedTimeLong != 0 && ZNet.instance != null)
                            {
                                double timeSaved = BitConverter.Int64BitsToDouble(savedTimeLong);
                                double timeNow = ZNet.instance.GetTimeSeconds();
                                // Clamped at 0 so a timestamp ahead of the current game time
                                // counts as no time offline.
                                double offlineSeconds = Math.Max(0.0, timeNow - timeSaved);

                                // Under 120 s offline the saved value is kept whatever the mode.
                                if (offlineSeconds < 120.0)
                                {
                                    // Short logout (<2min): retains living warmth preserving residual comfort
                                    startTemp = savedTemp;
                                }
                                else
                                {
                                    if (mode == OfflineThermalMode.DecayWhenUnlit)
                                    {
                                        // Tests the bounds centre against sources already tracked;
                                        // any active one within 30 m keeps the saved value.
                                        if (HasActiveFireNearPosition(bounds.center, 30.0f))
                                        {
                                            // Near an active fire: retain saved temperature
                                            startTemp = savedTemp;
                                        }
                                        else
                                        {
                                            // Exponential decay toward ambient (rate = airLoss / heatCapacity)
                                            float factor = Mathf.Exp(-(airLoss / Mathf.Max(0.1f, heatCap)) * (float)offlineSeconds);
                                            // Decays toward ambient at airLoss/heatCap per second;
                                            // airLoss 0.01, heatCap 10, 600 s gives
                                            // exp(-0.6)≈0.55, so 40 saved at ambient 0 starts near
                                            // 22.
                                            startTemp = ambientTemp + ((savedTemp - ambientTemp) * factor);
                                        }
                                    }
                                    else
                                    {
                                        // Long logout (>2min): apply exponential cooling decay
                                        float factor = Mathf.Exp(-(airLoss / Mathf.Max(0.1f, heatCap)) * (float)offlineSeconds);
                                        // Same decay without the fire check; heat capacity below
                                        // 0.1 is treated as 0.1 so the rate cannot divide by zero.
                                        startTemp = ambientTemp + ((savedTemp - ambientTemp) * factor);
                                    }
                                }
                            }
                            else
                            {
                                startTemp = savedTemp;
                            }
                        }

                        // Applied only to restored values; at ambient 0 the range is -15 to 95, so
                        // a saved 120 starts at 95.
                        startTemp = Mathf.Clamp(startTemp, ambientTemp - 15.0f, ambientTemp + 95.0f);
                    }
                }
            }

            // The node's position is the bounds centre, the same point used for the fire-distance
            // test above.
            var node = new PieceThermalNode(
                instanceId, zdoid, piece, bounds.center, bounds, name,
                matType, startTemp, heatCap, airLoss, conductivity, absorption);

            // The node enters m_nodes before cover and neighbour discovery, and those later steps
            // receive that same map.
            m_nodes[instanceId] = node;

            // Calculate structural roof and weather cover geometry
            UpdateNodeCoverAndRoof(node);

            // Discover connections to existing neighbors
            ConnectNodeToNeighbors(node);

            // Direct heat and the wake happen only for single registrations; batch callers pass
            // false and wake once themselves.
            if (wakeCycle)
            {
                // Compute active fire contributions
                UpdateDirectHeatForNode(node);

                // Wake the relaxation cycle to settle this piece
                WakeCycle();
            }

            return node;
        }

        public void UnregisterPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return;
            int instanceId = piece.gameObject.GetInstanceID();

            PieceThermalNode node;
            if (!m_nodes.TryGetValue(instanceId, out node)) return;

            // Saves temperature and time before removal so a later RegisterPiece of the same ZDO
            // restores from this state.
            ZDO zdo = null;
            if (node.PieceRef != null && node.PieceRef.gameObject != null)
            {
                var nv = node.PieceRef.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    zdo = nv.GetZDO();
                }
            }
            if (zdo == null && node.Zdoid != ZDOID.None && ZDOMan.instance != null)
            {
                zdo = ZDOMan.instance.GetZDO(node.Zdoid);
            }

            // Without a reachable ZDO the node is removed and its temperature is not stored.
            if (zdo != null)
            {
                zdo.Set(s_zdoKeyTemp, node.CurrentTemperature);
                if (ZNet.instance != null)
                {
                    zdo.Set(s_zdoKeyTime, BitConverter.DoubleToInt64Bits(ZNet.instance.GetTimeSeconds()));
                }
            }

            // Removes the reverse edge from every neighbour so none keeps a link to a node that is
            // no longer in the map.
            for (int i = 0; i < node.Edges.Count; i++)
            {
                node.Edges[i].Target.RemoveEdge(instanceId);
            }

            // The cycle wakes so the neighbours resettle without this node.
            m_nodes.Remove(instanceId);
            WakeCycle(20);
        }

        // ─── Graph Connections ───────────────────────────────────────────────────
        private void ConnectNodeToNeighbors(PieceThermalNode node)
        {
            // Uses the piece mask, not the raycast mask, so terrain is not passed in as a layer
            // for neighbour discovery.
            ThermalRelaxationSolver.ConnectNodeToNeighbors(node, m_nodes, m_pieceLayerMask);
        }

        private void RebuildAllConnections()
        {
            ThermalRelaxationSolver.RebuildAllConnections(m_nodes, m_pieceLayerMask);
        }

        // ─── Fireplace & Heat Stoves (Direct Raycasting) ────────────────────────
        public void UpdateActiveFires(Vector3 center)
        {
            // Passes the tracked list and node map for HeatRaycaster to update, plus a callback so
            // it can wake this cycle.
            HeatRaycaster.UpdateActiveFires(
                center,
                m_trackedHeatSources,
                m_nodes,
                m_pieceLayerMask,
                m_raycastLayerMask,
                m_terrainLayer,
                (cycleDuration) => WakeCycle(cycleDuration)
            );
        }

        public void RecalculateAllDirectHeat()
        {
            // Reset all node direct heat BEFORE active source check so stale heat never persists
            foreach (var kvp in m_nodes)
            {
                // Zeroed first so a node that no source reaches, or any node when no source is
                // active, ends with no direct heat.
                kvp.Value.DirectHeatFlux = 0f;
            }

            // Clear archived absorption buckets and reset impactedNodeIds caches
            for (int s = 0; s < m_trackedHeatSources.Count; s++)
            {
                // Per-source bookkeeping is cleared as well, so the passes below start from empty
                // totals.
                var source = m_trackedHeatSources[s];
                source.ImpactedNodeIds.Clear();
                source.ImpactedEnergyPerNode.Clear();
                source.AbsorbedStructureEnergy = 0f;
                source.AbsorbedGroundEnergy = 0f;
                source.EscapedAirEnergy = 0f;
            }

            // With no active source that still has a GameObject, the method returns with
            // everything zeroed and does not wake the cycle.
            bool hasActive = false;
            for (int s = 0; s < m_trackedHeatSources.Count; s++)
            {
                if (m_trackedHeatSources[s].IsActive && m_trackedHeatSources[s].GameObject != null)
                {
                    hasActive = true;
                    break;
                }
            }

            if (!hasActive)
            {
                return;
            }

            // Raycasting counts as off when its setting is missing, while convection counts as on;
            // the two defaults are opposite.
            var cfg = ModConfig.EnableHeatRaycasting;
            bool enableRaycast = cfg != null && cfg.Value;

            var cfgConv = ModConfig.EnableHeatConvection;
            bool enableConvection = cfgConv == null || cfgConv.Value; // enabled by default for backwards compatibility

            if (enableRaycast)
            {
                // Directional visibility ray projections with shadow occlusion
                for (int s = 0; s < m_trackedHeatSources.Count; s++)
                {
                    // Only active sources whose GameObject still exists cast rays; the rest keep
                    // the empty totals set above.
                    var source = m_trackedHeatSources[s];
                    if (source.IsActive && source.GameObject != null)
                    {
                        HeatRaycaster.CastHeatSourceRays(source, m_nodes, m_raycastLayerMask, m_terrainLayer, false, null);
                    }
                }
            }

            if (enableConvection)
            {
                // Convection receives the whole source list and node map.
                ConvectiveHeatPropagator.ExecuteConvection(m_trackedHeatSources, m_nodes, m_pieceLayerMask);
            }

            // A 15-step wake follows only if at least one model ran.
            if (enableRaycast || enableConvection)
            {
                WakeCycle(15);
            }
        }

        public void CastHeatSourceRays(ActiveHeatSource source, bool recordOnly = false, List<PieceThermalNode> impactedOut = null)
        {
            // recordOnly and impactedOut are forwarded to HeatRaycaster unchanged.
            HeatRaycaster.CastHeatSourceRays(source, m_nodes, m_raycastLayerMask, m_terrainLayer, recordOnly, impactedOut);
        }

        public void UpdateDirectHeatForNode(PieceThermalNode node)
        {
            // The node argument is not used; the call rebuilds direct heat for every node and
            // source.
            RecalculateAllDirectHeat();
        }

        // ─── Equilibrium Helpers ─────────────────────────────────────────────────
        public void EqualizeConnectedComponents()
        {
            // Forwards the whole node map in one call.
            ThermalRelaxationSolver.EqualizeConnectedComponents(m_nodes);
        }

        public void SolveSteadyStateEquilibrium(float ambientTemp)
        {
            // Used by the InstantGraphEquilibrium hook with the last ambient from Update.
            ThermalRelaxationSolver.SolveSteadyStateEquilibrium(m_nodes, ambientTemp);
        }

        // ─── Simple 2-Buffer Relaxation Iterator ─────────────────────────────────
        /// <summary>
        /// Simple 2-buffer heat relaxation solver calculates dT * k energy inflow/outflow.
        /// </summary>
        private void StepRelaxationIteration(float ambientTemp)
        {
            // Budget and active flag go by ref so the solver can count down and put the cycle to
            // sleep.
            ThermalRelaxationSolver.StepRelaxationIteration(
                m_nodes,
                ambientTemp,
                ref m_lastMaxDeltaT,
                ref m_cycleStepsRemaining,
                ref m_isCycleActive
            );
        }

        // ─── Player Warmth Bridge ────────────────────────────────────────────────
        public float GetPlayerWarmth(Player player, Vector3 pos, float outdoorAmbient, float groundTemp, float dt, out float directFlameWarmth, out float structuralWarmth, out ThermalGraphTelemetry telemetry)
        {
            // Outputs are set first so the null-player return still leaves them defined.
            directFlameWarmth = 0f;
            structuralWarmth = 0f;
            telemetry = default(ThermalGraphTelemetry);

            // Returns outdoor ambient plus cached structural warmth and direct flame, rescanning
            // only when needed.
            if (player == null) return outdoorAmbient;

            // Casts from 1 m above the given position, straight up for 20 m against the piece
            // mask.
            Vector3 playerCenter = pos + Vector3.up * 1.0f;
            bool nativeShelter = player.InShelter();
            bool roofCast = Physics.Raycast(playerCenter, Vector3.up, 20.0f, m_pieceLayerMask);

            // Quick shortcut updates checking native Valheim shelter/roof flags live
            if (!roofCast && !nativeShelter)
            {
                // With neither a roof above nor native shelter, shelter, structural warmth and
                // enclosure drop at once, while direct flame keeps its cached value.
                m_cachedIsSheltered = false;
                m_cachedStructuralWarmth = 0f;
                m_cachedEnclosureRatio = 0f;
            }

            // Sampling tick timer
            m_samplingTimer += dt;
            // A missing interval setting means 4 s.
            float interval = ModConfig.ThermalSamplingInterval != null ? ModConfig.ThermalSamplingInterval.Value : 4.0f;
            float dist = Vector3.Distance(pos, m_lastSamplePos);
            // A change in native shelter or in the roof ray since the last call counts as a state
            // change; both are stored right after the comparison.
            bool stateChanged = (nativeShelter != m_lastNativeShelter) || (roofCast != m_cachedHasDirectRoof);
            m_lastNativeShelter = nativeShelter;
            m_cachedHasDirectRoof = roofCast;

            // Resamples when the interval passes, the player moves more than 3 m, the shelter
            // state changes, or no sample has been taken yet.
            if ((m_samplingTimer >= interval || dist > 3.0f || stateChanged || float.IsPositiveInfinity(m_lastSamplePos.x)))
            {
                m_samplingTimer = 0f;
                m_lastSamplePos = pos;

                // The full scan writes straight into the cached fields through out parameters, and
                // the cycle state is passed in as telemetry input.
                DwellingAnalyzer.PerformFullThermalScan(
                    player,
                    pos,
                    outdoorAmbient,
                    groundTemp,
                    m_nodes,
                    m_trackedHeatSources,
                    m_pieceLayerMask,
                    m_raycastLayerMask,
                    m_terrainLayer,
                    m_isCycleActive,
                    m_cycleStepsRemaining,
                    m_lastMaxDeltaT,
                    out m_cachedDirectFlame,
                    out m_cachedStructuralWarmth,
                    out m_cachedEnclosureRatio,
                    out m_cachedIsSheltered,
                    out m_cachedTelemetry
                );

                // Stored here, but the return below is computed separately from the same parts.
                m_cachedPerceivedTemp = outdoorAmbient + m_cachedStructuralWarmth + m_cachedDirectFlame;
            }

            directFlameWarmth = m_cachedDirectFlame;
            structuralWarmth = m_cachedStructuralWarmth;
            telemetry = m_cachedTelemetry;

            // Between samples the cached offsets are added to the current outdoor ambient: ambient
            // -5, structural 12, flame 3 gives 10.
            return outdoorAmbient + m_cachedStructuralWarmth + m_cachedDirectFlame;
        }

        // ─── Hover Debug Queries ────────────────────────────────────────────────
        public bool GetCrosshairPieceInfo(Player player, 
            out PieceThermalNode hoveredNode,
            out List<PieceThermalNode> connectedNeighbors,
            out ActiveHeatSource hoveredHeatSource,
            out List<PieceThermalNode> fireImpactedPieces)
        {
            // Both lists are always non-null, even when false is returned.
            hoveredNode = null;
            connectedNeighbors = new List<PieceThermalNode>();
            hoveredHeatSource = null;
            fireImpactedPieces = new List<PieceThermalNode>();

            // Casts 20 m along the camera's forward axis against the piece mask.
            if (player == null || GameCamera.instance == null) return false;

            Transform camera = GameCamera.instance.transform;
            Vector3 origin = camera.position;
            Vector3 forward = camera.forward;

            if (Physics.Raycast(origin, forward, out RaycastHit hoverHit, 20.0f, m_pieceLayerMask))
            {
                // The first match wins in the order fireplace, smelter, plain piece, checked on
                // the hit collider's parents.
                var fp = hoverHit.collider.GetComponentInParent<Fireplace>();
                if (fp != null && fp.gameObject != null)
                {
                    // An untracked source is added to the tracked list and its rays are cast
                    // immediately, so hovering over it starts tracking it.
                    hoveredHeatSource = GetTrackedHeatSource(fp.gameObject.GetInstanceID());
                    if (hoveredHeatSource == null)
                    {
                        hoveredHeatSource = new ActiveHeatSource(fp);
                        m_trackedHeatSources.Add(hoveredHeatSource);
                        CastHeatSourceRays(hoveredHeatSource, false, null);
                    }
                    fireImpactedPieces = GetHeatSourceImpactedPieces(hoveredHeatSource);
                    return true;
                }
                
                var sm = hoverHit.collider.GetComponentInParent<Smelter>();
                // Smelters with a windmill are not treated as heat sources and fall through to the
                // piece check.
                if (sm != null && sm.gameObject != null && sm.m_windmill == null)
                {
                    hoveredHeatSource = GetTrackedHeatSource(sm.gameObject.GetInstanceID());
                    if (hoveredHeatSource == null)
                    {
                        hoveredHeatSource = new ActiveHeatSource(sm);
                        m_trackedHeatSources.Add(hoveredHeatSource);
                        CastHeatSourceRays(hoveredHeatSource, false, null);
                    }
                    fireImpactedPieces = GetHeatSourceImpactedPieces(hoveredHeatSource);
                    return true;
                }

                // A structural piece that is not yet a node is registered without waking the
                // cycle.
                Piece piece = hoverHit.collider.GetComponentInParent<Piece>();
                if (piece != null && piece.gameObject != null)
                {
                    int hoverId = piece.gameObject.GetInstanceID();
                    if (!m_nodes.TryGetValue(hoverId, out hoveredNode))
                    {
                        if (IsStructuralPiece(piece))
                        {
                            // Uses the survival state's outdoor ambient and falls back to overall
                            // ambient when it reads exactly 0.
                            float liveAmb = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
                            if (liveAmb == 0f) liveAmb = SurvivalManager.CurrentState.AmbientTemperature;
                            hoveredNode = RegisterPiece(piece, liveAmb, false);
                        }
                    }

                    if (hoveredNode != null)
                    {
                        // Lists only neighbours whose piece still exists.
                        for (int i = 0; i < hoveredNode.Edges.Count; i++)
                        {
                            var edge = hoveredNode.Edges[i];
                            var neighbor = edge.Target;
                            if (neighbor.PieceRef != null && neighbor.PieceRef.gameObject != null)
                            {
                                connectedNeighbors.Add(neighbor);
                            }
                        }
                        return true;
                    }
                }
            }
            // Also reached when the ray misses, or hits a piece that is neither a heat source nor
            // structural.
            return false;
        }

        /// <summary>Legacy wrapper returning the hovered fireplace.</summary>
        public bool GetCrosshairPieceInfo(Player player, 
            out PieceThermalNode hoveredNode,
            out List<PieceThermalNode> connectedNeighbors,
            out Fireplace hoveredFireplace,
            out List<PieceThermalNode> fireImpactedPieces)
        {
            // Forwards to the heat-source overload and keeps its return value.
            bool res = GetCrosshairPieceInfo(player, out hoveredNode, out connectedNeighbors, out ActiveHeatSource src, out fireImpactedPieces);
            // The fireplace is null when nothing was hovered or the hovered source is a smelter.
            hoveredFireplace = src?.FireplaceRef;
            return res;
        }

        // ─── Dwelling Profiling ──────────────────────────────────────────────────
        public DwellingThermalProfile GetDwellingProfile(PieceThermalNode startNode, float outdoorWeather)
        {
            // Forwards the start node, outdoor temperature and node map.
            return DwellingAnalyzer.GetDwellingProfile(startNode, outdoorWeather, m_nodes);
        }

        public float GetAverageTemperatureAroundPoint(Vector3 point, float radius = 8f)
        {
            // Allocates a new list on each call instead of the shared buffer.
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(point, radius, pieces);

            // Fallback: if nothing found, expand to 16m
            if (pieces.Count == 0 && radius < 16f)
            {
                // Widens to 16 m only if the first search found no pieces and the radius was under
                // 16.
                Piece.GetAllPiecesInRadius(point, 16f, pieces);
            }

            // Heat-capacity-weighted mean of tracked nodes; pieces with no node are ignored.
            float sumWeightedTemp = 0f;
            float sumWeight = 0f;
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                if (p == null || p.gameObject == null) continue;
                int instanceId = p.gameObject.GetInstanceID();
                if (m_nodes.TryGetValue(instanceId, out var node))
                {
                    // Weights are floored at 1: a 20° node of capacity 0.5 and a 30° node of
                    // capacity 3 give (20+90)/4 = 27.5.
                    float weight = Mathf.Max(1f, node.HeatCapacity);
                    sumWeightedTemp += node.CurrentTemperature * weight;
                    sumWeight += weight;
                }
            }

            if (sumWeight > 0f)
            {
                return sumWeightedTemp / sumWeight;
            }
            // NaN means pieces were found but none are tracked, or none were found at all.
            return float.NaN; // indicates no tracked pieces nearby
        }

        private ActiveHeatSource GetTrackedHeatSource(int instanceId)
        {
            // Linear scan by GameObject instance ID, skipping sources whose GameObject is
            // destroyed.
            for (int i = 0; i < m_trackedHeatSources.Count; i++)
            {
                if (m_trackedHeatSources[i].GameObject != null && m_trackedHeatSources[i].GameObject.GetInstanceID() == instanceId)
                {
                    return m_trackedHeatSources[i];
                }
            }
            return null;
        }

        private int CountTotalEdges()
        {
            // Counts over the whole node map.
            return ThermalRelaxationSolver.CountTotalEdges(m_nodes);
        }

        /// <summary>Identifies which structural nodes are currently registered and within the heat source projection vector/radius.</summary>
        public List<PieceThermalNode> GetHeatSourceImpactedPieces(ActiveHeatSource source)
        {
            // Raycasting defaults off and convection on when their settings are missing, matching
            // RecalculateAllDirectHeat.
            var cfgRay = ModConfig.EnableHeatRaycasting;
            var cfgConv = ModConfig.EnableHeatConvection;
            bool enableRaycast = cfgRay != null && cfgRay.Value;
            bool enableConvection = cfgConv == null || cfgConv.Value;

            // One enabled model returns its own list; both merge; neither returns an empty list.
            if (enableConvection && !enableRaycast)
            {
                return ConvectiveHeatPropagator.GetHeatSourceImpactedPieces(source, m_nodes, m_pieceLayerMask);
            }
            else if (enableRaycast && !enableConvection)
            {
                return HeatRaycaster.GetHeatSourceImpactedPieces(source, m_nodes, m_raycastLayerMask, m_terrainLayer);
            }
            else if (enableRaycast && enableConvection)
            {
                // Union both simulation results
                var convSet = new HashSet<PieceThermalNode>(ConvectiveHeatPropagator.GetHeatSourceImpactedPieces(source, m_nodes, m_pieceLayerMask));
                // Raycast hits are added to the convection set, so a piece reached by both appears
                // once; the result's order is not kept.
                var rayList = HeatRaycaster.GetHeatSourceImpactedPieces(source, m_nodes, m_raycastLayerMask, m_terrainLayer);
                for (int i = 0; i < rayList.Count; i++) convSet.Add(rayList[i]);
                return new List<PieceThermalNode>(convSet);
            }
            // Reached only when both models are disabled.
            return new List<PieceThermalNode>();
        }

        /// <summary>Legacy wrapper for GetFireplaceImpactedPieces compatibility.</summary>
        public List<PieceThermalNode> GetFireplaceImpactedPieces(Fireplace fp)
        {
            // Builds a new ActiveHeatSource for the fireplace instead of using a tracked one, so
            // tracked sources are not changed.
            return GetHeatSourceImpactedPieces(new ActiveHeatSource(fp));
        }

        // ─── Advanced Dwelling & Comfort Calculations ─────────────────────────────
        public HashSet<PieceThermalNode> ExpandConnectedDwelling(PieceThermalNode startNode, float ambientTemp, float maxDistance = 100.0f)
        {
            // Passes RegisterPiece as a callback so the analyzer can create nodes for pieces it
            // reaches that are not yet registered.
            return DwellingAnalyzer.ExpandConnectedDwelling(startNode, ambientTemp, m_nodes, m_pieceLayerMask, (p, amb, wake) => RegisterPiece(p, amb, wake), maxDistance);
        }

        public int CalculateDwellingComfort(Player player, bool inShelter, Vector3 position)
        {
            // Uses the cached shelter flag from the last warmth sample and the ambient from the
            // last Update, and writes into LastComfortInfo.
            return DwellingAnalyzer.CalculateDwellingComfort(player, inShelter, position, m_cachedIsSheltered, m_nodes, m_pieceLayerMask, m_lastAmbientTemp, LastComfortInfo, (p, amb, wake) => RegisterPiece(p, amb, wake));
        }

        private PieceThermalNode FindStructuralNodeNearPlayer(Vector3 position)
        {
            // Uses the cached shelter flag from the last warmth sample.
            return DwellingAnalyzer.FindStructuralNodeNearPlayer(position, m_nodes, m_pieceLayerMask, m_cachedIsSheltered);
        }

        // ─── Piece Structural Classification & Units (deprecated static helpers) ──
        public static bool IsStructuralPiece(Piece piece)
        {
            // This and the static helpers below forward directly to ThermalMaterialDatabase.
            return ThermalMaterialDatabase.IsStructuralPiece(piece);
        }

        public static Bounds CalculatePieceBounds(Piece piece)
        {
            return ThermalMaterialDatabase.CalculatePieceBounds(piece);
        }

        public static float GetMaterialHeatCapacity(string matType)
        {
            return ThermalMaterialDatabase.GetMaterialHeatCapacity(matType);
        }

        public static float GetMaterialAirLoss(string matType)
        {
            return ThermalMaterialDatabase.GetMaterialAirLoss(matType);
        }

        public static float GetMaterialConductivity(string matType)
        {
            return ThermalMaterialDatabase.GetMaterialConductivity(matType);
        }

        public static float GetMaterialAbsorption(string matType)
        {
            return ThermalMaterialDatabase.GetMaterialAbsorption(matType);
        }

        public static void ClassifyMaterial(
            Piece piece,
            out string matType,
            out float heatCap,
            out float airLoss,
            out float conductivity,
            out float absorption)
        {
            // Returns all four material values from one classification, which RegisterPiece uses
            // for both the node and the offline decay rate.
            ThermalMaterialDatabase.ClassifyMaterial(piece, out matType, out heatCap, out airLoss, out conductivity, out absorption);
        }

        public static float GetFireplacePower(Fireplace fp)
        {
            return ThermalMaterialDatabase.GetFireplacePower(fp);
        }

        public static float GetSmelterPower(Smelter sm)
        {
            return ThermalMaterialDatabase.GetSmelterPower(sm);
        }
    }
}
