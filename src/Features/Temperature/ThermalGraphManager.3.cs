/*
 * Keeps a heat-conduction graph of nearby building pieces and uses it to work out how warm a
 * player feels and how much comfort their dwelling gives. Update drives the cycle: it registers
 * pieces, refreshes burning fireplaces and smelters, runs one relaxation step per second, and
 * writes temperatures to each piece's ZDO every ten seconds. Fires heat pieces through ray casts,
 * pieces lose heat to ambient air, and touching pieces exchange heat along edges. GetPlayerWarmth
 * samples surrounding piece temperatures with 64 weighted rays and caches shelter, warmth and
 * telemetry. CalculateDwellingComfort reads that cached shelter flag, so it depends on an earlier
 * warmth scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using VikingClimate;
using VikingClimate.Configuration;
using VikingClimate.Core;

namespace VikingClimate.Features.Temperature
{
    public class ThermalGraphManager
    {
        /// <summary>
        /// One fixed sampling direction for the player warmth scan. Its weight scales the
        /// temperature the ray finds. IsAtmospheric marks the rays that count toward the enclosure
        /// ratio.
        /// </summary>
        private readonly struct ThermalSampleRay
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

        /// <summary>
        /// The keys are stable hashes of fixed strings, so every peer resolves the same key. The
        /// temperature is stored as a float. The time is stored as the bit pattern of a double
        /// inside a long.
        /// </summary>
        public static readonly int s_zdoKeyTemp = "VikingClimate_PieceTemp".GetStableHashCode();
        public static readonly int s_zdoKeyTime = "VikingClimate_PieceTime".GetStableHashCode();
        /// <summary>
        /// The legacy keys are only read, as a fallback when the current keys are missing. Every
        /// write in this class goes to the current keys.
        /// </summary>
        public static readonly int s_legacyZdoKeyTemp = "VikingSurvival_PieceTemp".GetStableHashCode();
        public static readonly int s_legacyZdoKeyTime = "VikingSurvival_PieceTime".GetStableHashCode();

        /// <summary>
        /// There are 52 upper rays at 0.011057692 each (about 0.575 in total) and 12 lower rays at
        /// 0.035416666 each (about 0.425). The weights add up to 1, so the weighted sum in
        /// PerformFullThermalScan is already a weighted average temperature.
        /// </summary>
        private static readonly ThermalSampleRay[] s_sampleRays = InitializeSampleRays(64);
        /// <summary>
        /// Directions for fire-to-piece heat rays. Each ray carries 1/128 of a source's power.
        /// </summary>
        private static readonly Vector3[] s_heatSourceRays = InitializeFibonacciSphere(128);
        
        // Reusable zero-allocation buffer for spatial adjacency resolution
        private static readonly Collider[] s_tempNeighbors = new Collider[64];
        // The dwelling walk's own buffer: RegisterPiece refills s_tempNeighbors while the walk reads its hits.
        private static readonly Collider[] s_dwellingNeighbors = new Collider[64];

        private static ThermalGraphManager s_instance;
        /// <summary>
        /// Created lazily on first read, with no locking. The first read runs the constructor,
        /// which builds the layer masks and subscribes to config change events.
        /// </summary>
        public static ThermalGraphManager Instance => s_instance ?? (s_instance = new ThermalGraphManager());

        // Player-perceived thermal state cache
        public DwellingComfortInfo LastComfortInfo { get; } = new DwellingComfortInfo();
        private float m_cachedDirectFlame;
        private float m_cachedStructuralWarmth;
        private ThermalGraphTelemetry m_cachedTelemetry;
        private bool m_cachedIsSheltered;
        private bool m_cachedHasDirectRoof;
        private float m_cachedEnclosureRatio;
        private float m_samplingTimer = 999f; // Force initial scan on load
        /// <summary>
        /// The infinite sentinel makes the first GetPlayerWarmth call always run a full scan.
        /// </summary>
        private Vector3 m_lastSamplePos = Vector3.positiveInfinity;

        /// <summary>
        /// Reflects the last full scan, or false if GetPlayerWarmth cleared it because it found
        /// neither a roof ray hit nor game shelter.
        /// </summary>
        public bool IsPlayerSheltered => m_cachedIsSheltered;
        public float EnclosureRatio => m_cachedEnclosureRatio;

        /// <summary>
        /// Returns the shelter flag from the last thermal scan. The player is only tested for null,
        /// not used to choose whose state is read.
        /// </summary>
        public static bool IsInsideCompound(Player player)
        {
            if (!player) return false;
            return Instance.m_cachedIsSheltered;
        }
        private float m_cachedPerceivedTemp = 20f;

        // Structural node map and active heat sources
        private readonly Dictionary<int, PieceThermalNode> m_nodes = new Dictionary<int, PieceThermalNode>();
        /// <summary>
        /// Cleared and rebuilt by UpdateActiveFires every two seconds. Each source also keeps the
        /// node IDs its rays last reached.
        /// </summary>
        private readonly List<ActiveHeatSource> m_trackedHeatSources = new List<ActiveHeatSource>();
        /// <summary>
        /// Reused by ScanNearbyPieces so each scan does not allocate a new list.
        /// </summary>
        private readonly List<Piece> m_tempPieces = new List<Piece>();
        public IReadOnlyList<ActiveHeatSource> TrackedHeatSources => m_trackedHeatSources;

        // Conduction solver state
        private float m_stepTimer;
        private float m_fireScanTimer;
        private bool m_isCycleActive = true;
        private int m_cycleStepsRemaining = 25; // Initial active grace window in 1s steps
        /// <summary>
        /// Starts at infinity so the first Update call finds the player more than 12 units away and
        /// scans.
        /// </summary>
        private Vector3 m_lastScanPosition = Vector3.positiveInfinity;
        /// <summary>
        /// Stored by every Update call so CalculateDwellingComfort can register newly found pieces
        /// at the current ambient.
        /// </summary>
        private float m_lastAmbientTemp = 10f;
        /// <summary>The ambient of the last relaxation step; a settled graph wakes when it moves away.</summary>
        private float m_cycleAmbientTemp = 10f;
        private float m_zdoSyncTimer;

        public bool IsCycleActive => m_isCycleActive;
        public int NodeCount => m_nodes.Count;

        /// <summary>
        /// Largest change in any node's temperature during the last step. It goes into telemetry
        /// and decides when the cycle may sleep.
        /// </summary>
        private float m_lastMaxDeltaT;

        // Bounded-graph flood-fill working buffers (reused to prevent garbage collection allocations)
        private readonly HashSet<int> m_componentVisited = new HashSet<int>();
        private readonly List<PieceThermalNode> m_currentCluster = new List<PieceThermalNode>();
        private readonly Queue<PieceThermalNode> m_clusterQueue = new Queue<PieceThermalNode>();

        /// <summary>
        /// Layers for overlap tests and occlusion rays. The raycast mask also includes terrain so
        /// fire rays and sample rays can stop on the ground.
        /// </summary>
        private int m_pieceLayerMask;
        private int m_raycastLayerMask;
        private int m_terrainLayer;

        /// <summary>
        /// Fills exactly the slots 0 to 63 with fixed indices: 52 upper spiral rays, one ray
        /// straight down at 52, and 11 lower cone rays at 53 to 63. The array therefore has to hold
        /// at least 64 entries.
        /// </summary>
        private static ThermalSampleRay[] InitializeSampleRays(int sampleCount = 64)
        {
            ThermalSampleRay[] rays = new ThermalSampleRay[sampleCount];
            // The golden angle, about 2.4 radians. Turning each ray by it around the vertical axis
            // spreads the rays evenly in azimuth without making rings.
            float goldenAngle = Mathf.PI * (3f - Mathf.Sqrt(5f));
            float upperWeight = 0.011057692f;
            float lowerWeight = 0.035416666f;

            // Upper hemisphere (atmospheric) rays
            for (int i = 0; i < 52; i++)
            {
                float t = i / 51f;
                // Heights go from straight up (y = 1) to slightly below the horizon (y = -0.15),
                // so the atmospheric set also catches low wall openings.
                float y = Mathf.Lerp(1f, -0.15f, t);
                float radius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                float theta = goldenAngle * i;
                float x = Mathf.Cos(theta) * radius;
                float z = Mathf.Sin(theta) * radius;
                Vector3 dir = new Vector3(x, y, z).normalized;
                rays[i] = new ThermalSampleRay(dir, upperWeight, true);
            }

            // Straight down
            rays[52] = new ThermalSampleRay(new Vector3(0f, -1f, 0f), lowerWeight, false);

            // Lower cone rays
            for (int j = 0; j < 11; j++)
            {
                float t = j / 10f;
                // The lower cone points between y = -0.25 and y = -0.85. It samples floor and
                // ground below the player, with the heavier weight.
                float y = Mathf.Lerp(-0.25f, -0.85f, t);
                float radius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                // Offsetting by 52 carries on the same golden-angle spiral, so cone azimuths do
                // not repeat the upper rays' azimuths.
                float theta = goldenAngle * (j + 52);
                float x = Mathf.Cos(theta) * radius;
                float z = Mathf.Sin(theta) * radius;
                Vector3 dir = new Vector3(x, y, z).normalized;
                rays[53 + j] = new ThermalSampleRay(dir, lowerWeight, false);
            }

            return rays;
        }

        /// <summary>
        /// A golden-angle spiral over the sphere from straight up down to y = -0.4, which leaves
        /// out the deep lower cap. Count must be at least 2 so that the divisor count - 1 is not
        /// zero.
        /// </summary>
        private static Vector3[] InitializeFibonacciSphere(int count)
        {
            Vector3[] directions = new Vector3[count];
            float goldenAngle = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / (float)(count - 1);
                // Raising t to 0.9 stretches the early steps, so slightly fewer directions sit
                // near the top than a linear spread would place there.
                float y = Mathf.Lerp(1f, -0.4f, Mathf.Pow(t, 0.9f));
                float radius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                float theta = goldenAngle * i;
                float x = Mathf.Cos(theta) * radius;
                float z = Mathf.Sin(theta) * radius;
                directions[i] = new Vector3(x, y, z).normalized;
            }
            return directions;
        }

        /// <summary>
        /// Builds the layer masks and attaches handlers to the debug config entries. A handler runs
        /// whenever its setting changes, not on a schedule.
        /// </summary>
        public ThermalGraphManager()
        {
            // GetMask gives 0 only when none of the named layers exist. The fallback then uses the
            // piece layer alone.
            m_pieceLayerMask = LayerMask.GetMask("piece", "Default", "static_solid");
            if (m_pieceLayerMask == 0)
            {
                m_pieceLayerMask = 1 << LayerMask.NameToLayer("piece");
            }

            m_terrainLayer = LayerMask.NameToLayer("terrain");
            // Used for rays that must stop on terrain: fire heat rays and the player's sample
            // rays. Overlap and roof checks keep to m_pieceLayerMask.
            m_raycastLayerMask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
            if (m_raycastLayerMask == 0)
            {
                m_raycastLayerMask = m_pieceLayerMask | (1 << m_terrainLayer);
            }

            if (ModConfig.DebugFreezeStructureTemps != null)
            {
                // Turning the freeze on pins every node to the forced temperature at once. Turning
                // it off opens a 30-step active window so the graph can relax away from the pinned
                // values.
                ModConfig.DebugFreezeStructureTemps.SettingChanged += (sender, args) =>
                {
                    if (ModConfig.DebugFreezeStructureTemps.Value)
                    {
                        ForceAllStructureTemperatures(ModConfig.DebugForcedStructureTemp != null ? ModConfig.DebugForcedStructureTemp.Value : 15f);
                    }
                    else
                    {
                        WakeCycle(30); // Trigger active grace window on freeze toggle off
                    }
                };
            }

            if (ModConfig.DebugForcedStructureTemp != null)
            {
                // A new forced value is only applied while the freeze is on. Otherwise the change
                // just waits until the freeze is next turned on.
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
                // Switching instant conduction on flattens every connected component straight
                // away. Either change then keeps the solver active for at least 30 steps.
                ModConfig.DebugInstantConduction.SettingChanged += (sender, args) =>
                {
                    if (ModConfig.DebugInstantConduction.Value)
                    {
                        EqualizeConnectedComponents();
                    }
                    WakeCycle(30);
                };
            }
        }

        /// <summary>
        /// Sets all step bookkeeping as well as the temperature. This way no leftover energy or
        /// flux from an earlier step is applied on top of the forced value.
        /// </summary>
        public void ForceAllStructureTemperatures(float targetTemp)
        {
            foreach (var pair in m_nodes)
            {
                PieceThermalNode node = pair.Value;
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
        /// Only lengthens the window. With 10 steps left, WakeCycle(25) gives 25; with 30 left,
        /// WakeCycle(15) leaves it at 30.
        /// </summary>
        public void WakeCycle(int durationSeconds = 25)
        {
            m_isCycleActive = true;
            m_cycleStepsRemaining = Mathf.Max(m_cycleStepsRemaining, durationSeconds);
        }

        // Main update loop
        public void Update(float dt, Player player, float ambientTemp)
        {
            // Without a live player nothing advances: timers, scans and relaxation all stop.
            if (!player) return;

            m_lastAmbientTemp = ambientTemp;
            Vector3 playerPos = player.transform.position;

            // Scan pieces periodically or if player moves locally
            if (Vector3.Distance(playerPos, m_lastScanPosition) > 12f || m_nodes.Count == 0)
            {
                // Runs when the player has moved more than 12 units since the last scan, or when
                // the graph is empty. With an empty graph the scan repeats on every call until a
                // piece registers.
                ScanNearbyPieces(playerPos, ambientTemp);
                m_lastScanPosition = playerPos;

                // Eagerly expand the full connected structure component on scan or movement
                PieceThermalNode startNode = FindStructuralNodeNearPlayer(playerPos);
                // The dwelling walk can register pieces beyond the 64-unit scan radius, as long as
                // they connect by contact within 100 units of the starting node.
                if (startNode != null)
                {
                    ExpandConnectedDwelling(startNode, ambientTemp, 100f);
                }
            }

            m_fireScanTimer += dt;
            // Every two seconds the list of burning sources is rebuilt and direct heat is recast.
            // Fire changes between refreshes are picked up late.
            if (m_fireScanTimer >= 2f)
            {
                m_fireScanTimer = 0f;
                UpdateActiveFires(playerPos);
            }

            // Step heat diffusion relaxation
            m_stepTimer += dt;
            // While frozen, each step forces temperatures again and keeps the cycle active. While
            // active, one relaxation step runs. While asleep, only an ambient shift can wake it.
            if (m_stepTimer >= 1.0f)
            {
                m_stepTimer = 0f;
                
                // Thermal Simulation Freeze toggle (suspends diffusion while temperatures are forced)
                if (ModConfig.DebugFreezeStructureTemps != null && ModConfig.DebugFreezeStructureTemps.Value)
                {
                    // Holding the window at 30 means that once the freeze ends, the solver keeps
                    // running for at least 30 more steps.
                    float forced = ModConfig.DebugForcedStructureTemp != null ? ModConfig.DebugForcedStructureTemp.Value : 15f;
                    ForceAllStructureTemperatures(forced);
                    m_cycleStepsRemaining = 30;
                    m_isCycleActive = true;
                }
                else if (m_isCycleActive)
                {
                    StepRelaxationIteration(ambientTemp);
                    m_cycleAmbientTemp = ambientTemp;
                }
                else if (Mathf.Abs(ambientTemp - m_cycleAmbientTemp) > 0.5f)
                {
                    // The solver sleeps once changes are tiny. An ambient drift of more than 0.5
                    // degrees since the last step would leave the pieces out of balance, so it
                    // wakes the solver for the default 25 steps.
                    WakeCycle();
                }
            }

            // Periodically sync modified temperature values back to ZDOs
            m_zdoSyncTimer += dt;
            // Writes to ZDOs only every ten seconds to limit network writes. UnregisterPiece also
            // writes when a piece goes away.
            if (m_zdoSyncTimer >= 10.0f)
            {
                m_zdoSyncTimer = 0f;
                SyncAllNodesToZdo();
            }
        }

        /// <summary>
        /// Saves every live node's temperature and a timestamp to its piece's ZDO. RegisterPiece
        /// later reads these back and decays them toward ambient for the time that has passed.
        /// </summary>
        public void SyncAllNodesToZdo()
        {
            if (!ZNet.instance) return;
            // The double time is stored as its raw 64-bit pattern because the value is kept with
            // the long setter. RegisterPiece turns it back with Int64BitsToDouble.
            long nowSeconds = BitConverter.DoubleToInt64Bits(ZNet.instance.GetTimeSeconds());

            foreach (var pair in m_nodes)
            {
                PieceThermalNode node = pair.Value;
                // Nodes whose pieces were destroyed stay in the map until unregistered. They are
                // skipped here.
                if (node.PieceRef == null || node.PieceRef.gameObject == null) continue;

                ZNetView netView = node.PieceRef.GetComponent<ZNetView>();
                if (netView != null && netView.IsValid())
                {
                    ZDO zdo = netView.GetZDO();
                    if (zdo != null)
                    {
                        if (!netView.IsOwner())
                        {
                            // Ownership is claimed before writing, so this client takes ownership
                            // of each synced piece's ZDO.
                            netView.ClaimOwnership();
                        }
                        zdo.Set(s_zdoKeyTemp, node.CurrentTemperature);
                        zdo.Set(s_zdoKeyTime, nowSeconds);
                    }
                }
            }
        }

        /// <summary>
        /// Registers every structural piece within 64 units. Contacts and direct heat are redone
        /// after every registration, and the solver is woken for at least 20 steps.
        /// </summary>
        public void ScanNearbyPieces(Vector3 center, float ambientTemp)
        {
            m_tempPieces.Clear();
            Piece.GetAllPiecesInRadius(center, 64f, m_tempPieces);

            for (int i = 0; i < m_tempPieces.Count; i++)
            {
                Piece p = m_tempPieces[i];
                if (p == null || p.gameObject == null) continue;
                RegisterPiece(p, ambientTemp, false);
            }
            // Runs contact detection again for every node, including nodes from earlier scans, so
            // edges and conductivities are refreshed across the whole map.
            RebuildAllConnections();
            RecalculateAllDirectHeat();
            WakeCycle(20);
        }

        /// <summary>
        /// Returns the existing node for a piece it has already seen. It returns null for missing
        /// or non-structural pieces. Otherwise it builds a node with material constants, a starting
        /// temperature, cover data, contact edges and direct heat.
        /// </summary>
        public PieceThermalNode RegisterPiece(Piece piece, float ambientTemp, bool wakeCycle = true)
        {
            if (piece == null || piece.gameObject == null) return null;
            int instanceId = piece.gameObject.GetInstanceID();
            // Looking up the map before the structural test lets repeat calls return quickly for
            // pieces already in the graph.
            if (m_nodes.TryGetValue(instanceId, out PieceThermalNode existing)) return existing;
            if (!IsStructuralPiece(piece)) return null;

            Bounds bounds = CalculatePieceBounds(piece);
            string pieceName = piece.m_name ?? piece.gameObject.name;
            ClassifyMaterial(piece, out string matType, out float matHeatCap, out float matAirLoss, out float matCond, out float matAbsorption);

            ZNetView netView = piece.GetComponent<ZNetView>();
            // Pieces without a valid net view get ZDOID.None and also skip the saved-temperature
            // lookup below.
            ZDOID zdoId = netView != null && netView.IsValid() ? netView.GetZDO().m_uid : ZDOID.None;

            // The forced debug value comes first. Then a saved ZDO temperature is used, decayed by
            // elapsed time. Current ambient is the last resort.
            float initialTemp = ambientTemp;
            if (ModConfig.DebugFreezeStructureTemps != null && ModConfig.DebugFreezeStructureTemps.Value)
            {
                initialTemp = ModConfig.DebugForcedStructureTemp != null ? ModConfig.DebugForcedStructureTemp.Value : 15f;
            }
                else if (netView != null && netView.IsValid())
                {
                    ZDO zdo = netView.GetZDO();
                    // NaN marks a missing value, so the legacy key is only read when the current
                    // key was never written.
                    float savedTemp = zdo.GetFloat(s_zdoKeyTemp, float.NaN);
                    if (float.IsNaN(savedTemp))
                    {
                        savedTemp = zdo.GetFloat(s_legacyZdoKeyTemp, float.NaN);
                    }

                    if (!float.IsNaN(savedTemp))
                    {
                        long savedTimeBits = zdo.GetLong(s_zdoKeyTime, 0L);
                        // A timestamp of zero is read as missing, and then the saved temperature
                        // is used with no decay.
                        if (savedTimeBits == 0L)
                        {
                            savedTimeBits = zdo.GetLong(s_legacyZdoKeyTime, 0L);
                        }
                        if (savedTimeBits != 0L && ZNet.instance)
                        {
                            double savedTimeSeconds = BitConverter.Int64BitsToDouble(savedTimeBits);
                            double nowSeconds = ZNet.instance.GetTimeSeconds();
                            double secondsElapsed = Math.Max(0.0, nowSeconds - savedTimeSeconds);

                            // The saved offset from ambient decays exponentially. For wood with
                            // airLoss 2 and heatCap 200, the rate is 0.01 per second; after 100
                            // seconds a saved 40 against ambient 10 becomes 10 + 30 * e^-1, about
                            // 21.0.
                            float exponent = -(matAirLoss / Mathf.Max(0.1f, matHeatCap)) * (float)secondsElapsed;
                            float decayFactor = Mathf.Exp(exponent);
                            initialTemp = ambientTemp + (savedTemp - ambientTemp) * decayFactor;
                        }
                        else
                        {
                            initialTemp = savedTemp;
                        }
                        // Uses the same band as the relaxation step, from 15 below to 95 above
                        // current ambient. A stale or extreme saved value cannot start outside the
                        // range the solver holds.
                        initialTemp = Mathf.Clamp(initialTemp, ambientTemp - 15f, ambientTemp + 95f);
                    }
                }

            PieceThermalNode node = new PieceThermalNode(
                instanceId, zdoId, piece, bounds.center, bounds, pieceName, matType,
                initialTemp, matHeatCap, matAirLoss, matCond, matAbsorption
            );

            // Cover is sampled at the centre of the piece's bounds and kept only for the dwelling
            // profile's roof and cover statistics.
            Cover.GetCoverForPoint(node.Position, out float coverPct, out bool underRoof, 0.5f);
            node.CoverPercentage = coverPct;
            node.UnderRoof = underRoof;

            m_nodes[instanceId] = node;

            // The node has to be in m_nodes before it connects. Neighbours look each other up
            // there, and the new node is linked both ways.
            ConnectNodeToNeighbors(node);

            // This recasts rays for every tracked source, not just this node. So even with
            // wakeCycle false, the call wakes the cycle for 15 steps whenever a source is active.
            UpdateDirectHeatForNode(node);

            if (wakeCycle)
            {
                WakeCycle(25);
            }

            return node;
        }

        /// <summary>
        /// Saves the current temperature and time, removes this node from each neighbour's edge
        /// list, and removes the node. Neighbours then keep no edges to a node that is gone.
        /// </summary>
        public void UnregisterPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return;
            int instanceId = piece.gameObject.GetInstanceID();
            if (!m_nodes.TryGetValue(instanceId, out PieceThermalNode node)) return;

            if (node.PieceRef != null && node.PieceRef.gameObject != null)
            {
                ZNetView netView = node.PieceRef.GetComponent<ZNetView>();
                if (netView != null && netView.IsValid())
                {
                    ZDO zdo = netView.GetZDO();
                    if (zdo != null)
                    {
                        if (!netView.IsOwner())
                        {
                            netView.ClaimOwnership();
                        }
                        zdo.Set(s_zdoKeyTemp, node.CurrentTemperature);
                        if (ZNet.instance)
                        {
                            zdo.Set(s_zdoKeyTime, BitConverter.DoubleToInt64Bits(ZNet.instance.GetTimeSeconds()));
                        }
                    }
                }
            }

            // Edges are stored on both ends, so each neighbour drops its reverse edge by this
            // node's ID.
            for (int j = 0; j < node.Edges.Count; j++)
            {
                node.Edges[j].Target.RemoveEdge(instanceId);
            }
            m_nodes.Remove(instanceId);
            WakeCycle(20);
        }

        /// <summary>
        /// Finds every registered piece whose bounds touch this node's bounds, expanded by 0.12
        /// units, and links each pair both ways. Unregistered pieces are skipped here;
        /// ExpandConnectedDwelling is the method that registers them.
        /// </summary>
        private void ConnectNodeToNeighbors(PieceThermalNode node)
        {
            Bounds searchBounds = node.WorldBounds;
            // The 0.12-unit margin makes flush pieces count as touching even when their colliders
            // only meet at a face.
            searchBounds.Expand(0.12f);
            int hits = Physics.OverlapBoxNonAlloc(
                searchBounds.center,
                searchBounds.extents,
                s_tempNeighbors,
                Quaternion.identity,
                m_pieceLayerMask);

            for (int h = 0; h < hits; h++)
            {
                Collider col = s_tempNeighbors[h];
                if (col == null) continue;

                Piece otherPiece = col.GetComponentInParent<Piece>();
                if (otherPiece == null || otherPiece.gameObject == null) continue;

                int otherInstanceId = otherPiece.gameObject.GetInstanceID();
                if (otherInstanceId == node.InstanceId) continue;

                if (m_nodes.TryGetValue(otherInstanceId, out PieceThermalNode otherNode))
                {
                    // The overlap used collider shapes, but contact is decided on the stored
                    // axis-aligned bounds, so both tests have to pass.
                    if (searchBounds.Intersects(otherNode.WorldBounds))
                    {
                        // The harmonic mean of the two conductivities, which stays closer to the
                        // weaker material. Wood at 40 against stone at 75 gives 2 * 40 * 75 / 115,
                        // about 52.2.
                        float interfaceCond = (2f * node.MaterialConductivity * otherNode.MaterialConductivity) / (node.MaterialConductivity + otherNode.MaterialConductivity);
                        node.AddOrUpdateEdge(otherNode, interfaceCond);
                        otherNode.AddOrUpdateEdge(node, interfaceCond);
                    }
                }
            }
        }

        private void RebuildAllConnections()
        {
            foreach (var pair in m_nodes)
            {
                ConnectNodeToNeighbors(pair.Value);
            }
        }

        /// <summary>
        /// Rebuilds the list of burning fireplaces and active smelters within 16 units of center,
        /// then recomputes every node's direct heat from the new list.
        /// </summary>
        public void UpdateActiveFires(Vector3 center)
        {
            m_trackedHeatSources.Clear();

            // A single source often has several colliders, so hits are deduplicated by the source
            // GameObject's instance ID.
            Collider[] hitsArr = Physics.OverlapSphere(center, 16f, m_pieceLayerMask);
            HashSet<int> visitedSources = new HashSet<int>();

            for (int h = 0; h < hitsArr.Length; h++)
            {
                Collider col = hitsArr[h];
                Fireplace fp = col.GetComponentInParent<Fireplace>();
                if (fp != null && fp.IsBurning())
                {
                    int id = fp.gameObject.GetInstanceID();
                    if (visitedSources.Add(id))
                    {
                        m_trackedHeatSources.Add(new ActiveHeatSource(fp));
                    }
                    continue;
                }

                Smelter smelter = col.GetComponentInParent<Smelter>();
                // Smelters with a windmill are left out. IsStructuralPiece also keeps them from
                // being dropped as heat sources.
                if (smelter != null && smelter.m_windmill == null && smelter.IsActive())
                {
                    int id = smelter.gameObject.GetInstanceID();
                    if (visitedSources.Add(id))
                    {
                        m_trackedHeatSources.Add(new ActiveHeatSource(smelter));
                    }
                }
            }

            RecalculateAllDirectHeat();
        }

        /// <summary>
        /// Resets every node's direct heat to zero and then adds each active source's share. The
        /// result therefore depends only on the current tracked list.
        /// </summary>
        private void RecalculateAllDirectHeat()
        {
            foreach (var pair in m_nodes)
            {
                pair.Value.DirectHeatFlux = 0f;
            }

            bool anyRaysCast = false;
            for (int s = 0; s < m_trackedHeatSources.Count; s++)
            {
                var src = m_trackedHeatSources[s];
                if (!src.IsActive || src.GameObject == null) continue;

                anyRaysCast = true;
                CastHeatSourceRays(src, false, null);
            }

            if (anyRaysCast)
            {
                WakeCycle(15);
            }
        }

        /// <summary>
        /// Casts 128 rays from the source. Each ray stops at the first registered node or at
        /// terrain, and passes through anything else. Unless recordOnly is set, it adds absorbed
        /// power to that node and records the node's ID and, if a list is given, the node itself.
        /// </summary>
        public void CastHeatSourceRays(ActiveHeatSource source, bool recordOnly = false, List<PieceThermalNode> impactedOut = null)
        {
            if (source == null || source.GameObject == null || !source.IsActive) return;

            source.ImpactedNodeIds.Clear();

            // A source of power 640 gives each of its 128 rays 5 units. Rays that reach nothing
            // waste their share.
            float perRayPower = source.Power / s_heatSourceRays.Length;
            Vector3 sourcePos = source.Position;
            float maxRange = ModConfig.FireRayRange != null ? ModConfig.FireRayRange.Value : 16f;

            for (int i = 0; i < s_heatSourceRays.Length; i++)
            {
                Vector3 rayDir = s_heatSourceRays[i];

                RaycastHit[] hits = Physics.RaycastAll(sourcePos, rayDir, maxRange, m_raycastLayerMask);
                if (hits == null || hits.Length == 0) continue;

                // RaycastAll does not return hits ordered by distance, so they are sorted to find
                // the nearest blocker.
                Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) 
                {
                    return a.distance.CompareTo(b.distance);
                });

                for (int h = 0; h < hits.Length; h++)
                {
                    RaycastHit hit = hits[h];
                    if (hit.collider == null) continue;

                    // Skip hits that belong to the fire source itself (prevents self-radiation and fire collider blocking)
                    if (hit.collider.transform.IsChildOf(source.Transform)) continue;

                    Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
                    if (hitPiece != null)
                    {
                        int pid = hitPiece.gameObject.GetInstanceID();
                        // Pieces that are not in the graph do not block the ray; it goes on to the
                        // next hit.
                        if (!m_nodes.TryGetValue(pid, out PieceThermalNode node)) continue;

                        if (!recordOnly)
                        {
                            // Heat is added for every ray that reaches the node. A node hit by
                            // several rays gets several shares even though its ID is recorded only
                            // once.
                            node.DirectHeatFlux += perRayPower * node.DirectAbsorption;
                        }

                        // A node already recorded stops this ray without being listed again, so
                        // impactedOut holds each node once.
                        if (!source.ImpactedNodeIds.Add(pid)) break;

                        if (impactedOut != null)
                        {
                            impactedOut.Add(node);
                        }
                        break; // Ray terminated by physical structural piece
                    }
                    else
                    {
                        // Other non-piece colliders, such as items or creatures, let the ray
                        // continue.
                        bool isTerrain = hit.collider.gameObject.layer == m_terrainLayer || hit.collider.GetComponentInParent<Heightmap>() != null;
                        if (isTerrain)
                        {
                            break; // Ray terminated by natural terrain
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignores its argument and recomputes direct heat for all nodes.
        /// </summary>
        public void UpdateDirectHeatForNode(PieceThermalNode node)
        {
            RecalculateAllDirectHeat();
        }

        /// <summary>
        /// Finds each connected component by breadth-first search over live edges and sets every
        /// member to the component's heat-capacity-weighted mean temperature, so total stored heat
        /// is kept.
        /// </summary>
        public void EqualizeConnectedComponents()
        {
            m_componentVisited.Clear();

            foreach (var kvp in m_nodes)
            {
                PieceThermalNode startNode = kvp.Value;
                if (startNode.PieceRef == null || startNode.PieceRef.gameObject == null) continue;

                if (m_componentVisited.Contains(startNode.InstanceId)) continue;

                m_currentCluster.Clear();
                m_clusterQueue.Clear();
                m_clusterQueue.Enqueue(startNode);
                m_componentVisited.Add(startNode.InstanceId);

                float weightedSum = 0f;
                float weightTotal = 0f;

                while (m_clusterQueue.Count > 0)
                {
                    PieceThermalNode node = m_clusterQueue.Dequeue();
                    m_currentCluster.Add(node);

                    // Weighting by capacity keeps energy: stone at 800 and 30 degrees with wood at
                    // 200 and 10 degrees averages to (24000 + 2000) / 1000 = 26.
                    float heatMass = Mathf.Max(1f, node.HeatCapacity);
                    weightedSum += heatMass * node.CurrentTemperature;
                    weightTotal += heatMass;

                    for (int j = 0; j < node.Edges.Count; j++)
                    {
                        PieceThermalNode target = node.Edges[j].Target;
                        if (target.PieceRef == null || target.PieceRef.gameObject == null) continue;

                        if (m_componentVisited.Add(target.InstanceId))
                        {
                            m_clusterQueue.Enqueue(target);
                        }
                    }
                }

                // Members get both current and next temperature so nothing later pulls them back
                // toward their old values.
                if (weightTotal > 0.001f)
                {
                    float avgTemp = weightedSum / weightTotal;
                    for (int i = 0; i < m_currentCluster.Count; i++)
                    {
                        PieceThermalNode member = m_currentCluster[i];
                        member.CurrentTemperature = avgTemp;
                        member.NextTemperature = avgTemp;
                        member.ActualConductiveInflux = 0f;
                        member.ActualConductiveOutflux = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Runs one conduction step. Each node first gets direct heat and air exchange. Then edge
        /// flows are summed, scaled so no node moves past its coldest or hottest neighbour, and
        /// applied. The cycle goes to sleep when nothing moves and the grace window has run out.
        /// </summary>
        private void StepRelaxationIteration(float ambientTemp)
        {
            float relaxRate = ModConfig.StructuralRelaxationRate != null ? ModConfig.StructuralRelaxationRate.Value : 1.0f;

            // Instant mode applies each node's own fire and air exchange, then flattens whole
            // components. It leaves out the per-edge limits of the normal path.
            if (ModConfig.DebugInstantConduction != null && ModConfig.DebugInstantConduction.Value)
            {
                foreach (var pair in m_nodes)
                {
                    PieceThermalNode node = pair.Value;
                    if (node.PieceRef == null || node.PieceRef.gameObject == null) continue;

                    node.TempAtStepStart = node.CurrentTemperature;
                    node.DeltaEnergy = 0f;
                    node.ActualConductiveInflux = 0f;
                    node.ActualConductiveOutflux = 0f;

                    if (node.DirectHeatFlux > 0.001f)
                    {
                        node.DeltaEnergy += node.DirectHeatFlux * relaxRate;
                    }

                    float airFlux = node.EffectiveAirLossRate * (ambientTemp - node.CurrentTemperature);
                    node.DeltaEnergy += airFlux * relaxRate;

                    float heatMass = Mathf.Max(1f, node.HeatCapacity);
                    node.CurrentTemperature += node.DeltaEnergy / heatMass;
                }

                // Equalizing after the per-node update spreads fire heat through the whole
                // structure within one step.
                EqualizeConnectedComponents();

                float maxDeltaInstant = 0f;
                foreach (var pair in m_nodes)
                {
                    PieceThermalNode node = pair.Value;
                    if (node.PieceRef == null || node.PieceRef.gameObject == null) continue;
                    float delta = Mathf.Abs(node.CurrentTemperature - node.TempAtStepStart);
                    if (delta > maxDeltaInstant) maxDeltaInstant = delta;
                }

                m_lastMaxDeltaT = maxDeltaInstant;
                if (m_cycleStepsRemaining > 0) m_cycleStepsRemaining--;
                if (maxDeltaInstant < 0.020f && m_cycleStepsRemaining <= 0)
                {
                    m_isCycleActive = false;
                }
                return;
            }

            // First pass: resets the per-step accumulators and adds the terms that do not depend
            // on neighbours. CurrentTemperature is not changed until the last pass, so every pass
            // sees the same starting state.
            foreach (var pair in m_nodes)
            {
                PieceThermalNode node = pair.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null) continue;

                node.TempAtStepStart = node.CurrentTemperature;
                node.DeltaEnergy = 0f;
                node.DesiredOutSum = 0f;
                node.DesiredInSum = 0f;
                node.MinColdNeighborTemp = float.MaxValue;
                node.MaxHotNeighborTemp = float.MinValue;
                node.ScaleOut = 1.0f;
                node.ScaleIn = 1.0f;
                node.ActualConductiveInflux = 0f;
                node.ActualConductiveOutflux = 0f;

                if (node.DirectHeatFlux > 0.001f)
                {
                    node.DeltaEnergy += node.DirectHeatFlux * relaxRate;
                }

                float airFlux = node.EffectiveAirLossRate * (ambientTemp - node.CurrentTemperature);
                node.DeltaEnergy += airFlux * relaxRate;
            }

            // Second pass: totals the flow each node wants to send and receive, and records its
            // coldest colder neighbour and hottest warmer neighbour.
            foreach (var pair in m_nodes)
            {
                PieceThermalNode source = pair.Value;
                if (source.PieceRef == null || source.PieceRef.gameObject == null) continue;

                for (int j = 0; j < source.Edges.Count; j++)
                {
                    ThermalContactEdge edge = source.Edges[j];
                    PieceThermalNode target = edge.Target;
                    if (target.PieceRef == null || target.PieceRef.gameObject == null) continue;

                    // Each pair is stored on both nodes, so only the direction from the lower ID
                    // to the higher ID is processed, once per pair.
                    if (source.InstanceId >= target.InstanceId) continue;

                    float tempDiff = source.CurrentTemperature - target.CurrentTemperature;
                    if (Mathf.Abs(tempDiff) < 0.001f) continue;

                    PieceThermalNode warm = tempDiff > 0 ? source : target;
                    PieceThermalNode cool = tempDiff > 0 ? target : source;
                    float absDiff = Mathf.Abs(tempDiff);
                    // Wanted flow equals conductivity times temperature difference times rate. Two
                    // nodes 10 degrees apart with conductivity 52 want to move 520 units.
                    float energyPotential = edge.InterfaceConductivity * absDiff * relaxRate;

                    // Accumulate thermal potential and physical envelope limits
                    warm.DesiredOutSum += energyPotential;
                    cool.DesiredInSum += energyPotential;

                    if (cool.CurrentTemperature < warm.MinColdNeighborTemp)
                        warm.MinColdNeighborTemp = cool.CurrentTemperature;
                    if (warm.CurrentTemperature > cool.MaxHotNeighborTemp)
                        cool.MaxHotNeighborTemp = warm.CurrentTemperature;
                }
            }

            // Compute system-size-independent thermodynamic safety scaling
            foreach (var pair in m_nodes)
            {
                PieceThermalNode node = pair.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null) continue;

                float heatMass = Mathf.Max(1f, node.HeatCapacity);

                // Outflow bounds (never drop below the coldest neighbor)
                if (node.DesiredOutSum > 0.001f && node.MinColdNeighborTemp < float.MaxValue)
                {
                    // A node may give away at most 45% of the energy that would bring it down to
                    // its coldest neighbour. Capacity 200 at 30 degrees against 20 degrees allows
                    // 900; a wanted total of 1800 gives ScaleOut = 0.5.
                    float maxSafeOut = heatMass * Mathf.Max(0f, node.CurrentTemperature - node.MinColdNeighborTemp) * 0.45f;
                    if (node.DesiredOutSum > maxSafeOut)
                        node.ScaleOut = maxSafeOut / node.DesiredOutSum;
                }

                // Absorption physical bounds (never rise above hotter neighbor limit)
                if (node.DesiredInSum > 0.001f && node.MaxHotNeighborTemp > float.MinValue)
                {
                    // This mirrors the outflow limit: a node absorbs at most 45% of the energy
                    // that would bring it up to its hottest neighbour.
                    float maxSafeIn = heatMass * Mathf.Max(0f, node.MaxHotNeighborTemp - node.CurrentTemperature) * 0.45f;
                    if (node.DesiredInSum > maxSafeIn)
                        node.ScaleIn = maxSafeIn / node.DesiredInSum;
                }
            }

            // Commit scaled flux exchanges
            foreach (var pair in m_nodes)
            {
                PieceThermalNode source = pair.Value;
                if (source.PieceRef == null || source.PieceRef.gameObject == null) continue;

                for (int j = 0; j < source.Edges.Count; j++)
                {
                    ThermalContactEdge edge = source.Edges[j];
                    PieceThermalNode target = edge.Target;
                    if (target.PieceRef == null || target.PieceRef.gameObject == null) continue;
                    if (source.InstanceId >= target.InstanceId) continue;

                    // The difference is the same as in the second pass, because temperatures have
                    // not changed yet, so warm and cool are picked the same way.
                    float tempDiff = source.CurrentTemperature - target.CurrentTemperature;
                    if (Mathf.Abs(tempDiff) < 0.001f) continue;

                    PieceThermalNode warm = tempDiff > 0 ? source : target;
                    PieceThermalNode cool = tempDiff > 0 ? target : source;
                    float absDiff = Mathf.Abs(tempDiff);

                    float fGross = edge.InterfaceConductivity * absDiff * relaxRate;
                    // The tighter of the two limits applies, so neither end of the pair goes over
                    // its bound.
                    float scale = Mathf.Min(warm.ScaleOut, cool.ScaleIn);
                    float fNet = fGross * scale;

                    warm.DeltaEnergy -= fNet;
                    cool.DeltaEnergy += fNet;

                    // Undoes the rate scaling, so telemetry fluxes are in unscaled units. The
                    // 0.001 floor avoids dividing by a zero rate.
                    float fluxRate = fNet / Mathf.Max(0.001f, relaxRate);
                    warm.ActualConductiveOutflux += fluxRate;
                    cool.ActualConductiveInflux += fluxRate;
                }
            }

            float maxDelta = 0f;
            foreach (var pair in m_nodes)
            {
                PieceThermalNode node = pair.Value;
                if (node.PieceRef == null || node.PieceRef.gameObject == null) continue;

                float heatMass = Mathf.Max(1f, node.HeatCapacity);
                float deltaTemp = node.DeltaEnergy / heatMass;
                float targetTemp = node.CurrentTemperature + deltaTemp;

                // Final clamp relative to ambient (-15C..+95C)
                targetTemp = Mathf.Clamp(targetTemp, ambientTemp - 15f, ambientTemp + 95f);
                // A node's temperature only changes here, after all the energy terms for this step
                // are in.
                node.CurrentTemperature = targetTemp;

                float delta = Mathf.Abs(targetTemp - node.TempAtStepStart);
                if (delta > maxDelta) maxDelta = delta;
            }

            m_lastMaxDeltaT = maxDelta;
            if (m_cycleStepsRemaining > 0) m_cycleStepsRemaining--;
            
            // Both conditions must hold: every node moved less than 0.02 degrees, and the grace
            // window has counted down to zero.
            if (maxDelta < 0.020f && m_cycleStepsRemaining <= 0)
            {
                m_isCycleActive = false; // Sleep only after the active grace window elapses
            }
        }

        /// <summary>
        /// Returns outdoor ambient plus cached structural warmth plus cached direct flame warmth. A
        /// full scan runs only when the interval has passed, the player has moved, or shelter has
        /// changed. Between scans the cached values stay the same.
        /// </summary>
        public float GetPlayerWarmth(Player player, Vector3 pos, float outdoorAmbient, float groundTemp, float dt, out float directFlameWarmth, out float structuralWarmth, out ThermalGraphTelemetry telemetry)
        {
            directFlameWarmth = 0f;
            structuralWarmth = 0f;
            telemetry = new ThermalGraphTelemetry();
            if (!player) return outdoorAmbient;

            Vector3 skyCheck = pos + Vector3.up * 1.0f;
            bool isShelteredGame = player.InShelter();
            // A piece anywhere within 20 units above the player counts as a roof for this quick
            // check.
            bool hasRoofAbove = Physics.Raycast(skyCheck, Vector3.up, 20f, m_pieceLayerMask);

            // Without a roof hit and without game shelter, structural warmth and the shelter flag
            // are dropped at once, without waiting for the next scan. Flame warmth stays cached.
            if (!hasRoofAbove && !isShelteredGame)
            {
                m_cachedIsSheltered = false;
                m_cachedStructuralWarmth = 0f;
                m_cachedEnclosureRatio = 0f;
            }

            // Update timers
            m_samplingTimer += dt;
            float samplingInterval = ModConfig.ThermalSamplingInterval != null ? ModConfig.ThermalSamplingInterval.Value : 4.0f;

            // This holds the plain distance moved since the last scan. Moving more than 2.5 units
            // forces a rescan.
            float distSq = Vector3.Distance(pos, m_lastSamplePos);
            bool shelterTransitioned = (isShelteredGame != m_cachedIsSheltered) || (hasRoofAbove != m_cachedHasDirectRoof);
            m_cachedHasDirectRoof = hasRoofAbove;

            // The infinity test covers the first call, when no sample position has been set yet.
            bool needsRescan = (m_samplingTimer >= samplingInterval) || (distSq > 2.5f) || (shelterTransitioned) || Vector3.positiveInfinity.x == m_lastSamplePos.x;

            if (needsRescan)
            {
                m_samplingTimer = 0f;
                m_lastSamplePos = pos;
                PerformFullThermalScan(player, pos, outdoorAmbient, groundTemp);
            }

            directFlameWarmth = m_cachedDirectFlame;
            structuralWarmth = m_cachedStructuralWarmth;
            telemetry = m_cachedTelemetry;
            return outdoorAmbient + m_cachedStructuralWarmth + m_cachedDirectFlame;
        }

        /// <summary>
        /// Measures the player's surroundings at chest height. It adds up unblocked fire warmth,
        /// averages the temperatures found by the 64 weighted rays, and decides shelter from the
        /// enclosure ratio, the piece hit count and a roof. The results are cached for
        /// GetPlayerWarmth and for the comfort code.
        /// </summary>
        private void PerformFullThermalScan(Player player, Vector3 pos, float outdoorAmbient, float groundTemp)
        {
            Vector3 probeCenter = pos + Vector3.up * 1.0f;

            // A. Direct line-of-sight fire and hot smelter heat (spatial)
            int activeFiresCount = 0;
            float fireHeatAccumulated = 0f;

            for (int s = 0; s < m_trackedHeatSources.Count; s++)
            {
                var src = m_trackedHeatSources[s];
                if (!src.IsActive || src.GameObject == null) continue;

                Vector3 fPos = src.Position;
                float dist = Vector3.Distance(fPos, probeCenter);
                // Only sources within 8 units give direct flame warmth, even though their rays
                // heat pieces up to the configured range.
                if (dist > 8f) continue;

                Vector3 dir = (probeCenter - fPos).normalized;
                // Any piece between the source and the probe blocks that source completely.
                if (Physics.Raycast(fPos, dir, dist, m_pieceLayerMask)) continue;

                activeFiresCount++;
                float coeff = ModConfig.DirectFlameWarmthCoeff != null ? ModConfig.DirectFlameWarmthCoeff.Value : 0.008f;
                // Warmth falls off with distance squared, and distance is treated as at least 1. A
                // source of power 500 with coefficient 0.008 at 2 units gives 4 / 4 = 1.0 degree.
                float addition = src.Power * coeff / Mathf.Max(1f, dist * dist);
                fireHeatAccumulated += addition;
            }

            // B. Structural temperature ray aggregation (64 weighted sample rays)
            int pieceHits = 0, groundHits = 0, airHits = 0;
            int sheltered = 0, roofRays = 0;
            float ray360 = 0f;
            float totalTemp = 0f;

            for (int i = 0; i < s_sampleRays.Length; i++)
            {
                var ray = s_sampleRays[i];
                Vector3 dir = ray.Direction;

                if (ray.IsAtmospheric) roofRays++;

                float sampleTemp;
                // A hit on a registered node gives that node's temperature. A hit on any other
                // damageable, non-water piece gives outdoor ambient. Every other hit gives the
                // ground temperature. A miss within 25 units gives outdoor ambient.
                if (Physics.Raycast(probeCenter, dir, out RaycastHit hit, 25f, m_raycastLayerMask))
                {
                    Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
                    if (hitPiece != null && hitPiece.gameObject != null)
                    {
                        int pid = hitPiece.gameObject.GetInstanceID();
                        if (m_nodes.TryGetValue(pid, out PieceThermalNode node))
                        {
                            pieceHits++;
                            ray360 += node.CurrentTemperature;
                            sampleTemp = node.CurrentTemperature;
                        }
                        else
                        {
                            WearNTear wnt = hit.collider.GetComponentInParent<WearNTear>();
                            // Unregistered pieces that can take damage still count toward the 12
                            // hits needed for shelter, at outdoor temperature.
                            if (wnt != null && !hitPiece.m_waterPiece) 
                            {
                                pieceHits++;
                                ray360 += outdoorAmbient;
                                sampleTemp = outdoorAmbient;
                            }
                            else 
                            {
                                // Both branches give the same ground result, so any collider that
                                // is not a piece is treated as ground whatever its layer.
                                if (hit.collider.gameObject.layer == m_terrainLayer || hit.collider.GetComponentInParent<Heightmap>() != null)
                                {
                                    groundHits++;
                                    sampleTemp = groundTemp;
                                }
                                else
                                {
                                    groundHits++;
                                    sampleTemp = groundTemp;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (hit.collider.gameObject.layer == m_terrainLayer || hit.collider.GetComponentInParent<Heightmap>() != null)
                        {
                            groundHits++;
                            sampleTemp = groundTemp;
                        }
                        else
                        {
                            groundHits++;
                            sampleTemp = groundTemp;
                        }
                    }
                }
                else
                {
                    // Only atmospheric rays that miss count toward open sky. Missing lower rays
                    // just sample outdoor air.
                    airHits++;
                    sampleTemp = outdoorAmbient;
                    if (ray.IsAtmospheric)
                    {
                        sheltered++;
                    }
                }

                // The weights add up to 1, so totalTemp becomes a weighted average temperature and
                // needs no further division.
                totalTemp += sampleTemp * ray.Weight;
            }

            float temp64 = totalTemp;
            // With 6 of the 52 atmospheric rays reaching open sky, the ratio is 1 - 6/52, about
            // 0.885, which is above the default threshold of 0.8.
            float enclosureRatio = roofRays > 0 ? 1.0f - ((float)sheltered / roofRays) : 0f;

            m_cachedEnclosureRatio = enclosureRatio;
            float threshold = ModConfig.EnclosureShelterThreshold != null ? ModConfig.EnclosureShelterThreshold.Value : 0.8f;

            // Shelter condition: enclosure above threshold, enough piece hits, and a roof overhead or game shelter
            bool verifiedRoofAbove = Physics.Raycast(probeCenter, Vector3.up, out RaycastHit vertRoofHit, 20f, m_pieceLayerMask) || (player != null && player.InShelter());
            // All three conditions must hold. A small roofed shelter with fewer than 12 piece hits
            // is not sheltered.
            m_cachedIsSheltered = enclosureRatio >= threshold && pieceHits >= 12 && verifiedRoofAbove;

            // Net structural warmth relative to the outdoor baseline
            float structural = m_cachedIsSheltered ? Mathf.Max(0f, temp64 - outdoorAmbient) : 0f;

            // The clamp limits the total flame warmth to the configured cap, 18 degrees if no
            // config entry exists, however many sources are close.
            float flameCap = ModConfig.DirectFlameWarmthMax != null ? ModConfig.DirectFlameWarmthMax.Value : 18f;
            fireHeatAccumulated = Mathf.Clamp(fireHeatAccumulated, 0f, flameCap);

            // A plain mean over piece hits, with no ray weights, used only for telemetry.
            float avgPieceTemp = pieceHits > 0 ? ray360 / pieceHits : outdoorAmbient;

            m_cachedDirectFlame = fireHeatAccumulated;
            m_cachedStructuralWarmth = structural;
            m_cachedPerceivedTemp = outdoorAmbient + structural + fireHeatAccumulated;

            // A fresh telemetry object is built on each scan, so callers keep the one from their
            // own call.
            m_cachedTelemetry = new ThermalGraphTelemetry
            {
                IsActive = true,
                TotalNodes = m_nodes.Count,
                TotalEdges = CountTotalEdges(),
                IsCycleActive = m_isCycleActive,
                CycleStepsRemaining = m_cycleStepsRemaining,
                MaxDeltaT = m_lastMaxDeltaT,
                ActiveFiresCount = activeFiresCount,
                PieceRaysHit = pieceHits,
                GroundRaysHit = groundHits,
                AirRaysHit = airHits,
                AveragePieceSurfaceTemp = avgPieceTemp,
                GroundTemp = groundTemp,
                OutdoorAirTemp = outdoorAmbient,
                DirectFlameWarmth = fireHeatAccumulated,
                StructuralWarmth = structural,
                EnclosureRatio = enclosureRatio,
                IsSheltered = m_cachedIsSheltered
            };
        }

        /// <summary>
        /// Casts a ray from the camera. A fireplace comes first, then a smelter without a windmill,
        /// then a structural piece. A source returns the pieces its rays reach. A piece returns its
        /// live neighbours, and pieces not yet in the graph are registered along the way.
        /// </summary>
        public bool GetCrosshairPieceInfo(Player player, out PieceThermalNode hoveredNode, out List<PieceThermalNode> connectedNeighbors, out ActiveHeatSource hoveredHeatSource, out List<PieceThermalNode> fireImpactedPieces)
        {
            hoveredNode = null;
            connectedNeighbors = new List<PieceThermalNode>();
            hoveredHeatSource = null;
            fireImpactedPieces = new List<PieceThermalNode>();
            if (player == null || GameCamera.instance == null) return false;

            Transform camTf = GameCamera.instance.transform;
            Vector3 rayOrigin = camTf.position;
            Vector3 rayDir = camTf.forward;
            int pieceMask = m_pieceLayerMask;

            if (Physics.Raycast(rayOrigin, rayDir, out RaycastHit hit, 20f, pieceMask))
            {
                Fireplace fp = hit.collider.GetComponentInParent<Fireplace>();
                if (fp != null && fp.gameObject != null)
                {
                    // An untracked source gets a temporary ActiveHeatSource whose impacted pieces
                    // are found by a record-only ray pass. Node heat is not changed.
                    hoveredHeatSource = GetTrackedHeatSource(fp.gameObject.GetInstanceID()) ?? new ActiveHeatSource(fp);
                    fireImpactedPieces = GetHeatSourceImpactedPieces(hoveredHeatSource);
                    return true;
                }

                Smelter smelter = hit.collider.GetComponentInParent<Smelter>();
                if (smelter != null && smelter.gameObject != null && smelter.m_windmill == null)
                {
                    hoveredHeatSource = GetTrackedHeatSource(smelter.gameObject.GetInstanceID()) ?? new ActiveHeatSource(smelter);
                    fireImpactedPieces = GetHeatSourceImpactedPieces(hoveredHeatSource);
                    return true;
                }

                Piece piece = hit.collider.GetComponentInParent<Piece>();
                if (piece != null && piece.gameObject != null)
                {
                    int pid = piece.gameObject.GetInstanceID();
                    if (!m_nodes.TryGetValue(pid, out hoveredNode))
                    {
                        if (IsStructuralPiece(piece))
                        {
                            // A zero outdoor ambient is treated as unset, and the general ambient
                            // temperature is used instead.
                            float ambientTemp = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
                            if (ambientTemp == 0f)
                            {
                                ambientTemp = SurvivalManager.CurrentState.AmbientTemperature;
                            }
                            // Registering here does not ask to wake the cycle, but the direct-heat
                            // recompute inside RegisterPiece still can.
                            hoveredNode = RegisterPiece(piece, ambientTemp, false);
                        }
                    }

                    if (hoveredNode != null)
                    {
                        for (int j = 0; j < hoveredNode.Edges.Count; j++)
                        {
                            PieceThermalNode nb = hoveredNode.Edges[j].Target;
                            if (nb.PieceRef != null && nb.PieceRef.gameObject != null)
                            {
                                connectedNeighbors.Add(nb);
                            }
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// FireplaceRef is null when the crosshair is on a smelter, so callers only see fireplaces
        /// through this overload.
        /// </summary>
        public bool GetCrosshairPieceInfo(Player player, out PieceThermalNode hoveredNode, out List<PieceThermalNode> connectedNeighbors, out Fireplace hoveredFireplace, out List<PieceThermalNode> fireImpactedPieces)
        {
            bool result = GetCrosshairPieceInfo(player, out hoveredNode, out connectedNeighbors, out ActiveHeatSource src, out fireImpactedPieces);
            hoveredFireplace = src?.FireplaceRef;
            return result;
        }

        /// <summary>
        /// Walks the live component around startNode and totals materials, roof coverage, heat
        /// capacity, fire input and air-loss coefficients. It then estimates net flux, rate of
        /// change and equilibrium, treating the component as a single body at its mean temperature.
        /// </summary>
        public DwellingThermalProfile GetDwellingProfile(PieceThermalNode startNode, float outdoorWeather)
        {
            DwellingThermalProfile profile = new DwellingThermalProfile
            {
                AllPieces = new HashSet<PieceThermalNode>()
            };

            if (startNode == null) return profile;

            Queue<PieceThermalNode> q = new Queue<PieceThermalNode>();
            q.Enqueue(startNode);
            profile.AllPieces.Add(startNode);

            float tempSum = 0f;
            float capSum = 0f;
            float influxSum = 0f;
            float airLossSum = 0f;
            float coverSum = 0f;

            while (q.Count > 0)
            {
                PieceThermalNode node = q.Dequeue();
                profile.PieceCount++;

                // Material strings come from ClassifyMaterial. Metal pieces fall into OtherCount.
                if (node.MaterialType == "Wood") profile.WoodCount++;
                else if (node.MaterialType == "Stone") profile.StoneCount++;
                else if (node.MaterialType == "CoreWood") profile.CoreWoodCount++;
                else profile.OtherCount++;

                if (node.UnderRoof) profile.RoofedCount++;
                coverSum += node.CoverPercentage;

                float massScalar = Mathf.Max(1f, node.HeatCapacity);
                capSum += massScalar;
                tempSum += node.CurrentTemperature;
                influxSum += node.DirectHeatFlux;
                airLossSum += node.EffectiveAirLossRate;

                for (int i = 0; i < node.Edges.Count; i++)
                {
                    PieceThermalNode target = node.Edges[i].Target;
                    if (target.PieceRef != null && target.PieceRef.gameObject != null && profile.AllPieces.Add(target))
                    {
                        q.Enqueue(target);
                    }
                }
            }

            // A plain mean, not weighted by heat capacity, unlike EqualizeConnectedComponents.
            profile.UniformTemperature = profile.PieceCount > 0 ? tempSum / profile.PieceCount : startNode.CurrentTemperature;
            profile.TotalHeatCapacity = capSum;
            profile.TotalFireInflux = influxSum;
            profile.TotalAirLossCoeff = airLossSum;

            // Fourier-consistent local conservation fluxes
            float tempDiff = outdoorWeather - profile.UniformTemperature;
            // A positive flux means outdoor air is warmer and warms the structure; the two
            // one-sided totals split that sign.
            float airFlux = airLossSum * tempDiff;
            profile.TotalAirGain = airFlux > 0f ? airFlux : 0f;
            profile.TotalAirLoss = airFlux < 0f ? -airFlux : 0f;

            profile.NetFlux = profile.TotalFireInflux + airFlux;
            // Capacity 1000 with a net flux of 50 gives an expected change of 0.05 degrees per
            // step in either direction.
            profile.ExpectedRateOfChange = Mathf.Abs(profile.NetFlux) / Mathf.Max(1f, profile.TotalHeatCapacity);

            if (profile.TotalAirLossCoeff > 0.001f)
            {
                // At equilibrium, fire input equals air loss. An input of 50 against a summed
                // coefficient of 10 settles 5 degrees above outdoor.
                profile.ExpectedEquilibriumTemp = outdoorWeather + (profile.TotalFireInflux / profile.TotalAirLossCoeff);
            }
            else
            {
                profile.ExpectedEquilibriumTemp = profile.UniformTemperature;
            }

            profile.AverageCoverPct = profile.PieceCount > 0 ? coverSum / profile.PieceCount : 0f;
            return profile;
        }

        /// <summary>
        /// A linear search by source GameObject ID; the tracked list only holds sources within 16
        /// units, so it stays short.
        /// </summary>
        private ActiveHeatSource GetTrackedHeatSource(int instanceId)
        {
            for (int i = 0; i < m_trackedHeatSources.Count; i++)
            {
                if (m_trackedHeatSources[i].GameObject != null && m_trackedHeatSources[i].GameObject.GetInstanceID() == instanceId)
                {
                    return m_trackedHeatSources[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Every edge this class creates is stored on both of its nodes, so half the summed list
        /// lengths is the number of contacts.
        /// </summary>
        private int CountTotalEdges()
        {
            int count = 0;
            foreach (var pair in m_nodes)
            {
                count += pair.Value.Edges.Count;
            }
            return count / 2;
        }

        /// <summary>
        /// The checks run in order, and the first one that matches decides. Active fire and smelter
        /// pieces are rejected. Component and name exclusions follow. Stone fences and structural
        /// name keywords are accepted, then building categories, and finally supporting pieces of
        /// listed materials.
        /// </summary>
        public static bool IsStructuralPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return false;

            // Windmill-driven smelters fail this test and go on to the checks below.
            if (piece.GetComponent<Fireplace>() != null ||
                (piece.GetComponent<Smelter>() != null && piece.GetComponent<Smelter>().m_windmill == null))
            {
                return false;
            }

            string pn = (piece.m_name ?? piece.gameObject.name).ToLowerInvariant();
            // Reads as (stone and fence) or stonefence. This lets stone fences through the fence
            // exclusion below.
            bool isStoneFence = pn.Contains("stone") && pn.Contains("fence") || pn.Contains("stonefence");

            // Component type exclusions
            if (piece.GetComponent<Bed>() != null ||
                piece.GetComponent<Chair>() != null ||
                piece.GetComponent<Container>() != null ||
                piece.GetComponent<Sign>() != null ||
                piece.GetComponent<ItemStand>() != null ||
                piece.GetComponent<Plant>() != null ||
                piece.GetComponent<CookingStation>() != null ||
                piece.GetComponent<Fermenter>() != null ||
                piece.GetComponent<Ship>() != null ||
                piece.GetComponent<TeleportWorld>() != null ||
                piece.m_category == Piece.PieceCategory.Furniture ||
                pn.Contains("portal") ||
                pn.Contains("teleport") ||
                (pn.Contains("fence") && !isStoneFence) ||
                pn.Contains("stakewall") ||
                pn.Contains("palisade") ||
                pn.Contains("sharpstakes") ||
                pn.Contains("hedge") ||
                pn.Contains("rug") ||
                pn.Contains("carpet") ||
                pn.Contains("bed") ||
                pn.Contains("chair") ||
                pn.Contains("stool") ||
                pn.Contains("bench") ||
                pn.Contains("throne") ||
                pn.Contains("table") ||
                pn.Contains("itemstand") ||
                pn.Contains("banner") ||
                pn.Contains("sign") ||
                pn.Contains("target") ||
                pn.Contains("stack") ||
                pn.Contains("pile") ||
                pn.Contains("chest") ||
                pn.Contains("barrel") ||
                pn.Contains("torch") ||
                pn.Contains("sconce") ||
                pn.Contains("candle") ||
                pn.Contains("lantern") ||
                pn.Contains("cart") ||
                pn.Contains("trophy") ||
                pn.Contains("bath") ||
                pn.Contains("beehive") ||
                pn.Contains("trap"))
            {
                // Exclusions come before the keyword list, so a name containing both "table" and
                // "wall" is rejected.
                return false;
            }

            // Name-based white-list overrides (structural tier keywords)
            if (isStoneFence)
            {
                return true;
            }
            // Plain substring matches, so any name containing a keyword, such as "step" or "post",
            // is accepted.
            if (pn.Contains("roof") || pn.Contains("wall") || pn.Contains("floor") ||
                pn.Contains("beam") || pn.Contains("pillar") || pn.Contains("pole") ||
                pn.Contains("post") || pn.Contains("column") || pn.Contains("stair") ||
                pn.Contains("ladder") || pn.Contains("step") || pn.Contains("arch") ||
                pn.Contains("door") || pn.Contains("gate") || pn.Contains("shingle") ||
                pn.Contains("thatch") || pn.Contains("slate") ||
                pn.Contains("scale_") || pn.Contains("stave_") ||
                pn.Contains("stone_") || pn.Contains("grausten_") ||
                pn.Contains("marble_") || pn.Contains("dvergr_"))
            {
                return true;
            }

            // Category checks
            if (piece.m_category == Piece.PieceCategory.BuildingWorkbench || piece.m_category == Piece.PieceCategory.BuildingStonecutter)
            {
                return true;
            }

            // Matches category names by text, so any category whose name contains these fragments
            // is accepted without being listed.
            string cat = piece.m_category.ToString().ToLowerInvariant();
            if (cat.Contains("build") || cat.Contains("floor") || cat.Contains("wall") ||
                cat.Contains("roof") || cat.Contains("arch"))
            {
                return true;
            }

            // Native game support and material check
            WearNTear wnt = piece.GetComponent<WearNTear>();
            // Pieces that give support in the game's structural system and use one of these
            // materials are kept, even when their names match no keyword.
            if (wnt != null && wnt.m_supports)
            {
                if (wnt.m_materialType == WearNTear.MaterialType.Wood ||
                    wnt.m_materialType == WearNTear.MaterialType.Stone ||
                    wnt.m_materialType == WearNTear.MaterialType.Iron ||
                    wnt.m_materialType == WearNTear.MaterialType.HardWood ||
                    wnt.m_materialType == WearNTear.MaterialType.Marble ||
                    wnt.m_materialType == WearNTear.MaterialType.Ashstone ||
                    wnt.m_materialType == WearNTear.MaterialType.ClothHard)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the IDs stored by the last heating pass when there are any. Otherwise it casts a
        /// record-only pass, which still replaces the source's stored IDs. Inactive or destroyed
        /// sources give an empty list.
        /// </summary>
        public List<PieceThermalNode> GetHeatSourceImpactedPieces(ActiveHeatSource source)
        {
            List<PieceThermalNode> impacted = new List<PieceThermalNode>();
            if (source == null || source.GameObject == null || !source.IsActive) return impacted;

            if (source.ImpactedNodeIds.Count > 0)
            {
                foreach (int id in source.ImpactedNodeIds)
                {
                    if (m_nodes.TryGetValue(id, out PieceThermalNode node))
                    {
                        impacted.Add(node);
                    }
                }
                return impacted;
            }

            CastHeatSourceRays(source, true, impacted);
            return impacted;
        }

        /// <summary>
        /// Always builds a new source object, so it never uses the IDs stored on tracked sources
        /// and always casts fresh rays.
        /// </summary>
        public List<PieceThermalNode> GetFireplaceImpactedPieces(Fireplace fp)
        {
            return GetHeatSourceImpactedPieces(new ActiveHeatSource(fp));
        }

        /// <summary>
        /// Combines the collider bounds into one world-space box. The first collider starts the box
        /// whether or not it is a trigger; later triggers are skipped.
        /// </summary>
        private static Bounds CalculatePieceBounds(Piece piece)
        {
            Collider[] colliders = piece.GetComponentsInChildren<Collider>();
            if (colliders.Length == 0)
            {
                // Pieces without colliders get a one-unit cube at their position, so they can
                // still touch their neighbours.
                return new Bounds(piece.transform.position, Vector3.one);
            }

            Bounds bounds = colliders[0].bounds;
            for (int i = 1; i < colliders.Length; i++)
            {
                if (!colliders[i].isTrigger)
                {
                    bounds.Encapsulate(colliders[i].bounds);
                }
            }
            return bounds;
        }

        /// <summary>
        /// The material getters share one pattern: the config value if its entry exists, otherwise
        /// a built-in default. Unknown strings, including "Wood", take the wood branch.
        /// </summary>
        public static float GetMaterialHeatCapacity(string matType)
        {
            switch (matType)
            {
                case "Stone": return ModConfig.MatStoneHeatCapacity != null ? ModConfig.MatStoneHeatCapacity.Value : 800f;
                case "Metal": return ModConfig.MatMetalHeatCapacity != null ? ModConfig.MatMetalHeatCapacity.Value : 500f;
                case "CoreWood": return ModConfig.MatCoreWoodHeatCapacity != null ? ModConfig.MatCoreWoodHeatCapacity.Value : 400f;
                default: return ModConfig.MatWoodHeatCapacity != null ? ModConfig.MatWoodHeatCapacity.Value : 200f;
            }
        }

        public static float GetMaterialAirLoss(string matType)
        {
            switch (matType)
            {
                case "Stone": return ModConfig.MatStoneAirLoss != null ? ModConfig.MatStoneAirLoss.Value : 1.0f;
                case "Metal": return ModConfig.MatMetalAirLoss != null ? ModConfig.MatMetalAirLoss.Value : 1.0f;
                case "CoreWood": return ModConfig.MatCoreWoodAirLoss != null ? ModConfig.MatCoreWoodAirLoss.Value : 2.0f;
                default: return ModConfig.MatWoodAirLoss != null ? ModConfig.MatWoodAirLoss.Value : 2.0f;
            }
        }

        public static float GetMaterialConductivity(string matType)
        {
            switch (matType)
            {
                case "Stone": return ModConfig.MatStoneConductivity != null ? ModConfig.MatStoneConductivity.Value : 75f;
                case "Metal": return ModConfig.MatMetalConductivity != null ? ModConfig.MatMetalConductivity.Value : 120f;
                case "CoreWood": return ModConfig.MatCoreWoodConductivity != null ? ModConfig.MatCoreWoodConductivity.Value : 55f;
                default: return ModConfig.MatWoodConductivity != null ? ModConfig.MatWoodConductivity.Value : 40f;
            }
        }

        public static float GetMaterialAbsorption(string matType)
        {
            switch (matType)
            {
                case "Stone": return ModConfig.MatStoneAbsorption != null ? ModConfig.MatStoneAbsorption.Value : 1.0f;
                case "Metal": return ModConfig.MatMetalAbsorption != null ? ModConfig.MatMetalAbsorption.Value : 1.0f;
                case "CoreWood": return ModConfig.MatCoreWoodAbsorption != null ? ModConfig.MatCoreWoodAbsorption.Value : 1.0f;
                default: return ModConfig.MatWoodAbsorption != null ? ModConfig.MatWoodAbsorption.Value : 1.0f;
            }
        }

        /// <summary>
        /// Picks a material from substrings in the lower-cased piece name and looks up its four
        /// constants. Stone is tested first, so a name with both "stone" and "iron" counts as
        /// stone.
        /// </summary>
        public static void ClassifyMaterial(Piece piece, out string matType, out float heatCap, out float airLoss, out float conductivity, out float absorption)
        {
            string pn = (piece.m_name ?? piece.gameObject.name).ToLowerInvariant();

            if (pn.Contains("stone") || pn.Contains("hearth") || pn.Contains("rock") || pn.Contains("ashland") || pn.Contains("grausten") || pn.Contains("marble") || (pn.Contains("stone") && pn.Contains("fence")))
            {
                matType = "Stone";
            }
            else if (pn.Contains("iron") || pn.Contains("metal") || pn.Contains("cage") || pn.Contains("darkmetal"))
            {
                matType = "Metal";
            }
            else if (pn.Contains("corewood") || pn.Contains("log") || pn.Contains("roundlog"))
            {
                matType = "CoreWood";
            }
            else
            {
                matType = "Wood";
            }

            heatCap = GetMaterialHeatCapacity(matType);
            airLoss = GetMaterialAirLoss(matType);
            conductivity = GetMaterialConductivity(matType);
            absorption = GetMaterialAbsorption(matType);
        }

        /// <summary>
        /// Matches the GameObject name, not the piece display name. "hearth" is tested before
        /// "brazier", "bonfire" and torch names; any other fireplace gets campfire output.
        /// </summary>
        public static float GetFireplacePower(Fireplace fp)
        {
            string pn = fp.gameObject.name.ToLowerInvariant();
            if (pn.Contains("hearth")) return ModConfig.FireOutputHearth.Value;
            if (pn.Contains("brazier")) return ModConfig.FireOutputBrazier.Value;
            if (pn.Contains("bonfire")) return ModConfig.FireOutputBonfire.Value;
            if (pn.Contains("groundtorch") || pn.Contains("sconce") || pn.Contains("torch")) return ModConfig.FireOutputTorch.Value;
            return ModConfig.FireOutputCampfire.Value;
        }

        /// <summary>
        /// A name with neither "kiln" nor "blast" gets plain smelter output.
        /// </summary>
        public static float GetSmelterPower(Smelter sm)
        {
            string pn = (sm.m_name ?? sm.gameObject.name).ToLowerInvariant();
            if (pn.Contains("kiln")) return ModConfig.FireOutputKiln.Value;
            if (pn.Contains("blast")) return ModConfig.FireOutputBlastFurnace.Value;
            return ModConfig.FireOutputSmelter.Value;
        }

        /// <summary>
        /// Breadth-first walk from startNode over edges and fresh bounding-box overlaps, so it also
        /// finds and links pieces that were never registered. Only nodes within maxDistance of the
        /// start node are expanded. A neighbour further out reached by an edge is returned but not
        /// expanded.
        /// </summary>
        public HashSet<PieceThermalNode> ExpandConnectedDwelling(PieceThermalNode startNode, float ambientTemp, float maxDistance = 100.0f)
        {
            HashSet<PieceThermalNode> cluster = new HashSet<PieceThermalNode>();
            if (startNode == null) return cluster;

            float maxDistSq = maxDistance * maxDistance;
            Vector3 scanCenter = startNode.Position;

            Queue<PieceThermalNode> q = new Queue<PieceThermalNode>();
            q.Enqueue(startNode);
            cluster.Add(startNode);

            while (q.Count > 0)
            {
                PieceThermalNode node = q.Dequeue();

                // 1. BFS connectivity traversal
                for (int i = 0; i < node.Edges.Count; i++)
                {
                    PieceThermalNode target = node.Edges[i].Target;
                    if (cluster.Add(target))
                    {
                        // The node is added to the result before the distance test, so it is
                        // returned even when it lies outside the radius.
                        if ((target.Position - scanCenter).sqrMagnitude <= maxDistSq)
                        {
                            q.Enqueue(target);
                        }
                    }
                }

                // 2. Neighbor inflation: check bounding box intersections for orphan pieces
                Bounds searchBounds = node.WorldBounds;
                // Uses the same 0.12-unit contact margin as ConnectNodeToNeighbors, so both
                // methods agree on which pieces touch.
                searchBounds.Expand(0.12f);
                int hits = Physics.OverlapBoxNonAlloc(
                    searchBounds.center,
                    searchBounds.extents,
                    s_dwellingNeighbors,
                    Quaternion.identity,
                    m_pieceLayerMask);

                for (int h = 0; h < hits; h++)
                {
                    Collider col = s_dwellingNeighbors[h];
                    if (col == null) continue;

                    Piece otherPiece = col.GetComponentInParent<Piece>();
                    if (otherPiece == null || otherPiece.gameObject == null) continue;

                    int otherInstanceId = otherPiece.gameObject.GetInstanceID();
                    if (otherInstanceId == node.InstanceId) continue;

                    // This test uses the piece transform position, while edge neighbours are
                    // tested by bounds centre, so the two can differ for large pieces.
                    if ((otherPiece.transform.position - scanCenter).sqrMagnitude > maxDistSq) continue;

                    if (!IsStructuralPiece(otherPiece)) continue;

                    PieceThermalNode otherNode;
                    if (!m_nodes.TryGetValue(otherInstanceId, out otherNode))
                    {
                        // Registered without requesting a wake. RegisterPiece's own connection
                        // pass has already linked the node to any registered neighbours.
                        otherNode = RegisterPiece(otherPiece, ambientTemp, false);
                    }

                    // Links are made both ways even when RegisterPiece already made them;
                    // AddOrUpdateEdge keeps one edge per pair.
                    if (otherNode != null && searchBounds.Intersects(otherNode.WorldBounds))
                    {
                        float interfaceCond = (2f * node.MaterialConductivity * otherNode.MaterialConductivity) / (node.MaterialConductivity + otherNode.MaterialConductivity);
                        node.AddOrUpdateEdge(otherNode, interfaceCond);
                        otherNode.AddOrUpdateEdge(node, interfaceCond);

                        if (cluster.Add(otherNode))
                        {
                            q.Enqueue(otherNode);
                        }
                    }
                }
            }

            return cluster;
        }

        /// <summary>
        /// Unsheltered players, and sheltered players with no structural node nearby, get fallback
        /// comfort from a 10-unit radius. Otherwise the connected dwelling is found and comfort
        /// pieces near it are counted, one per comfort group or name. The breakdown goes into
        /// LastComfortInfo.
        /// </summary>
        public int CalculateDwellingComfort(Player player, bool inShelter, Vector3 position)
        {
            // Either game shelter or the cached thermal shelter flag is enough to go on to the
            // dwelling path.
            if (!player || (!inShelter && !IsInsideCompound(player)))
            {
                int freeComfort = FallbackComfort(position, false);
                LastComfortInfo.TotalComfort = freeComfort;
                LastComfortInfo.InShelter = false;
                LastComfortInfo.ContributingItems.Clear();
                LastComfortInfo.RedundantCount = 0;
                return freeComfort;
            }

            // A shelter with no nearby node gets the sheltered fallback, with base 2 instead of 1.
            PieceThermalNode start = FindStructuralNodeNearPlayer(position);
            if (start == null)
            {
                int fallback = FallbackComfort(position, true);
                LastComfortInfo.TotalComfort = fallback;
                LastComfortInfo.InShelter = true;
                LastComfortInfo.ContributingItems.Clear();
                LastComfortInfo.RedundantCount = 0;
                return fallback;
            }

            // Uses the ambient from the last Update, so newly found pieces start at that
            // temperature.
            HashSet<PieceThermalNode> cluster = ExpandConnectedDwelling(start, m_lastAmbientTemp, 100.0f);

            Bounds dwellingBounds = start.WorldBounds;
            foreach (var node in cluster)
            {
                dwellingBounds.Encapsulate(node.WorldBounds);
            }
            // The 3.5-unit expansion lets items just outside the outer walls still fall inside the
            // box.
            dwellingBounds.Expand(3.5f);

            List<Piece> validComfortItems = new List<Piece>();
            // The extent vector's length is half the box diagonal. Adding 4 makes the query sphere
            // cover every corner of the box.
            float scanRadius = dwellingBounds.extents.magnitude + 4.0f;

            List<Piece> potentialPieces = new List<Piece>();
            Piece.GetAllComfortPiecesInRadius(dwellingBounds.center, scanRadius, potentialPieces);

            for (int i = 0; i < potentialPieces.Count; i++)
            {
                Piece piece = potentialPieces[i];
                if (piece == null || piece.gameObject == null) continue;

                Vector3 piecePos = piece.transform.position;
                if (!dwellingBounds.Contains(piecePos)) continue;

                bool isNearCluster = false;
                foreach (var node in cluster)
                {
                    // The 6.25 is 2.5 squared, so an item within 3 units of a node centre or 2.5
                    // units of a node's bounds counts as near.
                    if (Vector3.Distance(piecePos, node.Position) <= 3.0f || node.WorldBounds.SqrDistance(piecePos) <= 6.25f)
                    {
                        isNearCluster = true;
                        break;
                    }
                }

                if (isNearCluster)
                {
                    validComfortItems.Add(piece);
                }
            }

            // The sort groups items by comfort group with the highest comfort first in each group,
            // so only the best item of each group is counted.
            validComfortItems.Sort(PieceComfortSort);

            int totalComfort = 1; // Freezing baseline
            totalComfort += 1; // Dwelling shelter bonus

            List<(string name, int value, string group)> contributing = new List<(string name, int value, string group)>();
            int redundant = 0;

            for (int i = 0; i < validComfortItems.Count; i++)
            {
                Piece piece = validComfortItems[i];

                // Because of the sort, an item is redundant when it shares a comfort group other
                // than None, or a name, with the item just before it. Two fire items worth 2 and 1
                // only add 2.
                if (i > 0)
                {
                    Piece prev = validComfortItems[i - 1];
                    if (piece.m_comfortGroup != Piece.ComfortGroup.None && piece.m_comfortGroup == prev.m_comfortGroup)
                    {
                        redundant++;
                        continue;
                    }
                    if (piece.m_name == prev.m_name)
                    {
                        redundant++;
                        continue;
                    }
                }

                int val = piece.GetComfort();
                totalComfort += val;

                string name = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                // Without a localized name, the GameObject name is used with the clone suffix
                // removed.
                if (string.IsNullOrEmpty(name)) name = piece.gameObject.name.Replace("(Clone)", "").Trim();

                contributing.Add((name, val, piece.m_comfortGroup.ToString()));
            }

            LastComfortInfo.TotalComfort = totalComfort;
            LastComfortInfo.InShelter = true;
            LastComfortInfo.ContributingItems.Clear();
            LastComfortInfo.ContributingItems.AddRange(contributing);
            LastComfortInfo.RedundantCount = redundant;

            // The log line shows the base 1, the shelter bonus of 1 and the item total, which is
            // everything above 2.
            if (ModConfig.EnableLogging.Value)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"[Dwelling Comfort] Comfort Level: {totalComfort} for '{player?.GetPlayerName() ?? "Player"}' (Base: 1, Shelter: +1, Items: +{totalComfort - 2})");
                sb.AppendLine($"  Contributing Comfort Items ({contributing.Count}):");
                for (int i = 0; i < contributing.Count; i++)
                {
                    var item = contributing[i];
                    string groupStr = item.group != "None" ? $" (Group: {item.group})" : "";
                    sb.AppendLine($"    • {item.name}: +{item.value}{groupStr}");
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
        /// Looks for a registered piece up to 2 units under the feet, then up to 15.5 units above
        /// the feet. If both miss and the player is sheltered, it takes the nearest node within 4
        /// units.
        /// </summary>
        private PieceThermalNode FindStructuralNodeNearPlayer(Vector3 position)
        {
            Vector3 castCenter = position + Vector3.up * 0.5f;

            if (Physics.Raycast(castCenter, Vector3.down, out RaycastHit hitDown, 2.5f, m_pieceLayerMask))
            {
                Piece piece = hitDown.collider.GetComponentInParent<Piece>();
                if (piece != null && m_nodes.TryGetValue(piece.gameObject.GetInstanceID(), out PieceThermalNode node))
                {
                    return node;
                }
            }

            if (Physics.Raycast(castCenter, Vector3.up, out RaycastHit hitUp, 15f, m_pieceLayerMask))
            {
                Piece piece = hitUp.collider.GetComponentInParent<Piece>();
                if (piece != null && m_nodes.TryGetValue(piece.gameObject.GetInstanceID(), out PieceThermalNode node))
                {
                    return node;
                }
            }

            if (m_cachedIsSheltered)
            {
                PieceThermalNode closest = null;
                // The limit is compared with squared distances, so 16 means nodes closer than 4
                // units.
                float closestDist = 16.0f;
                foreach (var pair in m_nodes)
                {
                    float distSq = (pair.Value.Position - position).sqrMagnitude;
                    if (distSq < closestDist)
                    {
                        closestDist = distSq;
                        closest = pair.Value;
                    }
                }
                return closest;
            }

            return null;
        }

        /// <summary>
        /// Orders by comfort group enum value, then by comfort from highest to lowest, then by name
        /// in reverse ordinal order. Items in the same group end up next to each other for the
        /// redundancy check.
        /// </summary>
        private static int PieceComfortSort(Piece x, Piece y)
        {
            if (x.m_comfortGroup != y.m_comfortGroup)
            {
                return x.m_comfortGroup.CompareTo(y.m_comfortGroup);
            }
            float cx = x.GetComfort();
            float cy = y.GetComfort();
            if (cx != cy)
            {
                return cy.CompareTo(cx);
            }
            return string.Compare(y.m_name, x.m_name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds comfort pieces within 10 units on top of a base of 1, or 2 when sheltered. Each
        /// group or name counts once, with the same rule as the dwelling path, and nothing is
        /// recorded in LastComfortInfo.
        /// </summary>
        private static int FallbackComfort(Vector3 position, bool sheltered)
        {
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllComfortPiecesInRadius(position, 10.0f, pieces);
            pieces.Sort(PieceComfortSort);

            int comfort = sheltered ? 2 : 1;
            for (int i = 0; i < pieces.Count; i++)
            {
                Piece current = pieces[i];
                if (i > 0)
                {
                    Piece prev = pieces[i - 1];
                    bool isRedundant = (current.m_comfortGroup != Piece.ComfortGroup.None && current.m_comfortGroup == prev.m_comfortGroup) || current.m_name == prev.m_name;
                    if (isRedundant)
                    {
                        continue;
                    }
                }
                comfort += current.GetComfort();
            }
            return comfort;
        }
    }
}
