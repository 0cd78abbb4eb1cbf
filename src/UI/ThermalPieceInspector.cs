/*
 * While a debug setting is on, this component shows what the thermal simulation knows about the
 * building piece or heat source under the local player's crosshair. Each frame, Update polls the
 * hotkeys and asks ThermalGraphManager for the crosshair target. It stores the result in the
 * active-selection fields and picks one highlight builder to tint the matching objects' emission
 * through MaterialMan. OnGUI only reads those stored fields, so the panel it draws describes
 * whatever the last Update kept. Every highlight builder collects this frame's objects into a
 * fresh set and passes it to SyncHighlightedObjects, which resets objects that dropped out and
 * records the rest. A locked heat source is a snapshot that outlives hovering, and it takes over
 * the highlights until it is unlocked or the overlay is turned off.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;

namespace VikingClimate.UI
{
    /// <summary>
    /// Selection and highlight state live only in instance fields and are rebuilt every frame by
    /// Update. The two GUI textures are static, so all instances share them.
    /// </summary>
    public class ThermalPieceInspector : MonoBehaviour
    {
        // --- SINGLETON INSTANCE ---
        private static ThermalPieceInspector s_instance;
        /// <summary>
        /// Returns whichever instance ran Awake most recently.
        /// </summary>
        public static ThermalPieceInspector Instance => s_instance;

        // --- ACTIVE SELECTION TRACKING (Piece, Heat Source, or Locked Source) ---
        private PieceThermalNode m_activeHovered;
        /// <summary>
        /// Filled with AddRange, so it holds its own copy of the neighbour entries rather than the
        /// list ThermalGraphManager returned.
        /// </summary>
        private readonly List<PieceThermalNode> m_activeNeighbors = new List<PieceThermalNode>();
        /// <summary>
        /// Copy of the crosshair query's impacted list for the hovered heat source; the lock hotkey
        /// snapshots it from here.
        /// </summary>
        private readonly List<PieceThermalNode> m_activeFireImpacted = new List<PieceThermalNode>();
        private ActiveHeatSource m_activeHeatSource;
        /// <summary>
        /// Recomputed only while a piece is hovered. Hovering a heat source leaves the previous
        /// value in place, and ResetSelection clears it only when nothing is locked.
        /// </summary>
        private DwellingThermalProfile? m_activeDwellingProfile;

        // --- LOCKED SELECTION TRACKING ---
        private ActiveHeatSource m_lockedHeatSource;
        /// <summary>
        /// Copied from m_activeFireImpacted at the moment of locking, so the set of pieces in the
        /// locked gradient does not follow later hovering.
        /// </summary>
        private readonly List<PieceThermalNode> m_lockedFireImpacted = new List<PieceThermalNode>();

        // --- SHADER PROPERTY CACHING ---
        private int m_emissionPropId;
        private int m_colorPropId;
        /// <summary>
        /// Every GameObject this component has tinted and not yet reset. SyncHighlightedObjects and
        /// ClearHighlights are the only places that keep it current.
        /// </summary>
        private readonly HashSet<GameObject> m_highlightedObjects = new HashSet<GameObject>();

        // --- GUI STYLING CACHE ---
        private GUIStyle m_boxStyle;
        private GUIStyle m_headerStyle;
        private GUIStyle m_bodyStyle;
        /// <summary>
        /// One-pixel textures that GUI.DrawTexture stretches over any panel rectangle;
        /// EnsureTextures recreates them if they are null or destroyed.
        /// </summary>
        private static Texture2D s_darkBgTex;
        private static Texture2D s_borderTex;

        private void Awake()
        {
            // Overwrites any previously registered instance, so the newest component wins.
            s_instance = this;
            m_emissionPropId = Shader.PropertyToID("_EmissionColor");
            m_colorPropId = Shader.PropertyToID("_Color");
        }

        private void OnDestroy()
        {
            // Resets emission on everything still tracked, so pieces do not stay tinted after this
            // component is gone.
            ClearHighlights();
        }

        /// <summary>
        /// True while chat has focus or a text input or the console is visible. Update then skips
        /// all hotkey handling, so typing the bound keys into a text field does not toggle the
        /// inspector.
        /// </summary>
        private static bool IsTyping()
        {
            if ((Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible() || Console.IsVisible())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters here. Hotkeys are read before the enabled gate so the toggle key can
        /// switch the overlay back on from the off state. The gate then wipes state before any
        /// crosshair query, and the query result decides which highlight builder runs.
        /// </summary>
        private void Update()
        {
            if (IsTyping())
            {
                return;
            }

            if (UnityEngine.Input.GetKeyDown(ModConfig.TogglePieceHoverHotkey.Value))
            {
                // Turning the overlay off drops the lock, the highlights and the hover state in
                // the same frame.
                ModConfig.ShowPieceHoverDebug.Value = !ModConfig.ShowPieceHoverDebug.Value;

                if (!ModConfig.ShowPieceHoverDebug.Value)
                {
                    m_lockedHeatSource = null;
                    m_lockedFireImpacted.Clear();
                    ClearHighlights();
                    m_activeHovered = null;
                    m_activeNeighbors.Clear();
                    m_activeHeatSource = null;
                    m_activeFireImpacted.Clear();
                }
            }

            // Lock/Unlock the currently hovered heat source for inspection
            if (UnityEngine.Input.GetKeyDown(ModConfig.LockHeatSourceHotkey.Value))
            {
                // The lock key is a toggle. While locked it always unlocks, whatever is hovered.
                // When unlocked it locks only if a heat source is currently hovered, and otherwise
                // it does nothing.
                if (m_lockedHeatSource != null)
                {
                    m_lockedHeatSource = null;
                    m_lockedFireImpacted.Clear();
                    ClearHighlights();
                }
                else if (m_activeHeatSource != null)
                {
                    // Snapshots the hovered source and its impacted pieces, then redraws at once
                    // so the lock gradient replaces any hover highlights through
                    // SyncHighlightedObjects.
                    m_lockedHeatSource = m_activeHeatSource;
                    m_lockedFireImpacted.Clear();
                    m_lockedFireImpacted.AddRange(m_activeFireImpacted);
                    ApplyHeatSourceHighlights(m_lockedHeatSource, m_lockedFireImpacted);
                }
            }

            // Toggle between Single-Piece Peek and Connected-Dwelling-Profile Simulation mode
            if (UnityEngine.Input.GetKeyDown(ModConfig.ToggleInspectionModeHotkey.Value))
            {
                // Flips the mode before this frame's crosshair query, so the dwelling-profile
                // branch below already sees the new value.
                ModConfig.InspectAggregatedGraph.Value = !ModConfig.InspectAggregatedGraph.Value;
            }

            // Check if devs have disabled the thermal hover overlay
            if (!ModConfig.ShowPieceHoverDebug.Value ||
                Player.m_localPlayer == null ||
                Player.m_localPlayer.IsDead())
            {
                // Highlights are reset only when something is tracked, while the selection fields
                // are cleared every frame the overlay is off or the player is missing or dead.
                if (m_highlightedObjects.Count > 0)
                {
                    ClearHighlights();
                }
                m_lockedHeatSource = null;
                m_lockedFireImpacted.Clear();
                m_activeHovered = null;
                m_activeNeighbors.Clear();
                m_activeHeatSource = null;
                m_activeFireImpacted.Clear();
                return;
            }

            // Turning the highlight setting off removes the highlights on screen, except a lock's.
            if (!ModConfig.HighlightConnectedPieces.Value && m_lockedHeatSource == null && m_highlightedObjects.Count > 0)
            {
                ClearHighlights();
            }

            // Retrieve new selection from ThermalGraphManager
            if (ThermalGraphManager.Instance.GetCrosshairPieceInfo(
                Player.m_localPlayer,
                out PieceThermalNode hoveredPiece,
                out List<PieceThermalNode> neighbors,
                out ActiveHeatSource heatSource,
                out List<PieceThermalNode> fireImpacted))
            {
                // A heat source takes precedence over a piece when the query reports both.
                if (heatSource != null)
                {
                    // Hovering over a heat source (Campfire, Torch, etc.)
                    m_activeHovered = null;
                    m_activeNeighbors.Clear();
                    m_activeHeatSource = heatSource;
                    m_activeFireImpacted.Clear();
                    // This copy is what a later lock press snapshots into m_lockedFireImpacted.
                    m_activeFireImpacted.AddRange(fireImpacted);

                    // When this is off, no new highlights are drawn; only a lock's stay on screen.
                    if (ModConfig.HighlightConnectedPieces.Value)
                    {
                        ApplyHeatSourceHighlights(heatSource, fireImpacted);
                    }
                    // Returns before the lock-aware branch, so while locked and hovering a heat
                    // source with highlighting on, the hovered source's gradient replaces the
                    // locked one until the crosshair moves off.
                    return;
                }
                else if (hoveredPiece != null)
                {
                    // Hovering over a regular structural piece or dwelling enclosure
                    if (hoveredPiece.PieceRef == null || hoveredPiece.PieceRef.gameObject == null)
                    {
                        // A node whose Unity object is gone is handled as if nothing were under
                        // the crosshair.
                        ResetSelection();
                        return;
                    }

                    m_activeHovered = hoveredPiece;
                    m_activeNeighbors.Clear();
                    m_activeNeighbors.AddRange(neighbors);
                    m_activeHeatSource = null;
                    m_activeFireImpacted.Clear();

                    // If the dev is inspecting the connected cluster, gather its aggregated stats
                    if (ModConfig.InspectAggregatedGraph.Value)
                    {
                        float outdoorWeather = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
                        // Exactly 0 is treated as "no reading" and falls back to
                        // AmbientTemperature less FireWarmth, as in OnGUI, so a real 0 °C outdoor
                        // value also takes the fallback.
                        if (outdoorWeather == 0f)
                        {
                            outdoorWeather = SurvivalManager.CurrentState.AmbientTemperature - SurvivalManager.CurrentState.FireWarmth;
                        }

                        // Runs on every frame the piece stays hovered in graph mode, and the
                        // stored profile is what OnGUI later draws.
                        m_activeDwellingProfile = ThermalGraphManager.Instance.GetDwellingProfile(hoveredPiece, outdoorWeather);
                    }
                    else
                    {
                        m_activeDwellingProfile = null;
                    }

                    // If actively locked, highlight both the locked impacts and the hovered piece simultaneously
                    if (m_lockedHeatSource != null)
                    {
                        ApplyLockedAndHoverHighlights(m_lockedHeatSource, m_lockedFireImpacted, hoveredPiece);
                    }
                    else if (ModConfig.InspectAggregatedGraph.Value)
                    {
                        // If the profile has no value or no AllPieces, no builder runs this frame
                        // and m_highlightedObjects keeps whatever it held before.
                        if (ModConfig.HighlightConnectedPieces.Value && m_activeDwellingProfile.HasValue && m_activeDwellingProfile.Value.AllPieces != null)
                        {
                            ApplyDwellingHighlights(hoveredPiece, m_activeDwellingProfile.Value.AllPieces);
                        }
                    }
                    else if (ModConfig.HighlightConnectedPieces.Value)
                    {
                        ApplyPieceHighlights(hoveredPiece, neighbors);
                    }
                    return;
                }
            }

            // No valid piece or heat source under crosshair
            ResetSelection();
        }

        /// <summary>
        /// Used whenever the crosshair shows nothing usable. With a lock it redraws only the lock
        /// gradient, which also drops the yellow hover tint; without a lock it removes every
        /// highlight.
        /// </summary>
        private void ResetSelection()
        {
            m_activeHovered = null;
            m_activeNeighbors.Clear();
            m_activeHeatSource = null;
            m_activeFireImpacted.Clear();

            if (m_lockedHeatSource != null)
            {
                // Revert to solely the locked heat source highlights while locked
                ApplyHeatSourceHighlights(m_lockedHeatSource, m_lockedFireImpacted);
            }
            else
            {
                if (m_highlightedObjects.Count > 0)
                {
                    ClearHighlights();
                }
                // The rest of the selection state was cleared above.
                m_activeDwellingProfile = null;
            }
        }

        /// <summary>
        /// Highlights the entire connected dwelling cluster (dwellingPieces).
        /// </summary>
        private void ApplyDwellingHighlights(PieceThermalNode target, HashSet<PieceThermalNode> dwellingPieces)
        {
            // A fresh set per call lets SyncHighlightedObjects tell which previously tinted
            // objects are no longer part of the selection.
            HashSet<GameObject> currentSet = new HashSet<GameObject>();

            // Highlight hovered target piece (bright orange)
            if (target.PieceRef != null && target.PieceRef.gameObject != null)
            {
                GameObject targetGo = target.PieceRef.gameObject;
                currentSet.Add(targetGo);
                // Unity's Color times float scales all four channels, so this is (0.85, 0.5525,
                // 0.1275, 0.85), alpha included.
                SetPieceHighlight(targetGo, new Color(1f, 0.65f, 0.15f) * 0.85f);
            }

            // Highlight all other pieces in the cluster (bright cyan)
            foreach (var piece in dwellingPieces)
            {
                // Skips the entry equal to target so it keeps its orange tint instead of being
                // repainted cyan. The target is tinted even if it is not in dwellingPieces.
                if (piece == target) continue;

                if (piece.PieceRef != null && piece.PieceRef.gameObject != null)
                {
                    GameObject go = piece.PieceRef.gameObject;
                    currentSet.Add(go);
                    SetPieceHighlight(go, new Color(0.2f, 0.8f, 0.9f) * 0.4f);
                }
            }

            // Clean up highlights for nodes that are no longer in the active selection
            SyncHighlightedObjects(currentSet);
        }

        /// <summary>
        /// Highlights the hovered target piece and its directly connected neighbors.
        /// </summary>
        private void ApplyPieceHighlights(PieceThermalNode target, List<PieceThermalNode> neighbors)
        {
            // Same build-then-sync pattern as the dwelling variant, but limited to the neighbour
            // list from the crosshair query.
            HashSet<GameObject> currentSet = new HashSet<GameObject>();

            // Highlight hovered target piece (orange glow)
            if (target.PieceRef != null && target.PieceRef.gameObject != null)
            {
                GameObject targetGo = target.PieceRef.gameObject;
                currentSet.Add(targetGo);
                SetPieceHighlight(targetGo, new Color(1f, 0.6f, 0.15f) * 0.75f);
            }

            // Highlight neighbors (teal glow)
            for (int i = 0; i < neighbors.Count; i++)
            {
                PieceThermalNode neighbor = neighbors[i];
                if (neighbor.PieceRef != null && neighbor.PieceRef.gameObject != null)
                {
                    GameObject neighborGo = neighbor.PieceRef.gameObject;
                    currentSet.Add(neighborGo);
                    // Neighbours get a dimmer factor (0.45) than the target (0.75) so the hovered
                    // piece stands out.
                    SetPieceHighlight(neighborGo, new Color(0.2f, 0.85f, 0.65f) * 0.45f);
                }
            }

            // Clean up highlights for nodes that are no longer neighbors
            SyncHighlightedObjects(currentSet);
        }

        /// <summary>
        /// Highlights the active heat source core and gradients the impacted pieces based on the specific heat source's contribution.
        /// </summary>
        private void ApplyHeatSourceHighlights(ActiveHeatSource heatSource, List<PieceThermalNode> impactedPieces)
        {
            // The source object is tinted first, then each impacted piece is tinted by its share
            // of the strongest influence among the listed pieces.
            HashSet<GameObject> currentSet = new HashSet<GameObject>();

            // Highlight the heat source game object (intense fire red/orange glow)
            if (heatSource != null && heatSource.GameObject != null)
            {
                GameObject fireGo = heatSource.GameObject;
                currentSet.Add(fireGo);
                SetPieceHighlight(fireGo, new Color(1f, 0.35f, 0.05f) * 0.9f);
            }

            // Find the maximum energy flux for this heat source in this cluster to normalize the gradient
            float maxInfluence = 0.001f;
            if (heatSource != null)
            {
                for (int i = 0; i < impactedPieces.Count; i++)
                {
                    int pieceId = impactedPieces[i].InstanceId;
                    // Pieces missing from ImpactedEnergyPerNode do not affect the maximum.
                    if (heatSource.ImpactedEnergyPerNode.TryGetValue(pieceId, out float influence))
                    {
                        if (influence > maxInfluence)
                        {
                            maxInfluence = influence;
                        }
                    }
                }
            }

            // Highlight all pieces within this heat source's radius with a gradient
            for (int i = 0; i < impactedPieces.Count; i++)
            {
                PieceThermalNode impactedNode = impactedPieces[i];
                if (impactedNode.PieceRef != null && impactedNode.PieceRef.gameObject != null)
                {
                    GameObject impactedGo = impactedNode.PieceRef.gameObject;
                    currentSet.Add(impactedGo);

                    // Calculate normalized influence weight (0.0 to 1.0)
                    float rawInfluence = (heatSource != null && heatSource.ImpactedEnergyPerNode.TryGetValue(impactedNode.InstanceId, out float val)) ? val : 0f;
                    // Pieces with no entry get 0 and the dimmest colour, and negative influences
                    // clamp to 0. Example: with a maximum of 4, a piece at 1 gives 0.25.
                    float normalized = Mathf.Clamp01(rawInfluence / maxInfluence);

                    // Smooth gradient color mapping: Cool pale yellow (dim) to Red-Orange (max)
                    Color highlightColor;
                    // Two linear segments meet at 0.5. Example: 0.25 gives t = 0.5, halfway
                    // between pale yellow × 0.35 (0.322, 0.308, 0.21, 0.35) and amber × 0.65
                    // (0.65, 0.4875, 0.0975, 0.65), which is about (0.486, 0.398, 0.154, 0.5). At
                    // exactly 0.5 the else branch yields amber × 0.65 with t = 0, so the two
                    // segments join without a jump.
                    if (normalized < 0.5f)
                    {
                        float t = normalized / 0.5f;
                        highlightColor = Color.Lerp(
                            new Color(0.92f, 0.88f, 0.6f) * 0.35f,
                            new Color(1f, 0.75f, 0.15f) * 0.65f,
                            t);
                    }
                    else
                    {
                        float t = (normalized - 0.5f) / 0.5f;
                        highlightColor = Color.Lerp(
                            new Color(1f, 0.75f, 0.15f) * 0.65f,
                            new Color(1f, 0.2f, 0.02f) * 0.95f,
                            t);
                    }

                    SetPieceHighlight(impactedGo, highlightColor);
                }
            }

            // Clean up highlights for pieces that are no longer inside the radius
            SyncHighlightedObjects(currentSet);
        }

        /// <summary>
        /// Merges locked heat source highlight rendering with hovered piece (in and outside of heat bubble) highlighting and fire-proximity emphasis.
        /// </summary>
        private void ApplyLockedAndHoverHighlights(ActiveHeatSource heatSource, List<PieceThermalNode> impactedPieces, PieceThermalNode hoveredPiece)
        {
            // Repeats ApplyHeatSourceHighlights' source tint and gradient for the locked source,
            // then adds the hovered piece, all in one set so a single sync covers both.
            HashSet<GameObject> currentSet = new HashSet<GameObject>();

            // Highlight the locked heat source game object (intense fire red-orange glow)
            if (heatSource != null && heatSource.GameObject != null)
            {
                GameObject fireGo = heatSource.GameObject;
                currentSet.Add(fireGo);
                SetPieceHighlight(fireGo, new Color(1f, 0.35f, 0.05f) * 0.9f);
            }

            // Find the maximum energy flux for this locked source in this cluster to normalize the gradient
            float maxInfluence = 0.001f;
            if (heatSource != null)
            {
                for (int i = 0; i < impactedPieces.Count; i++)
                {
                    int pieceId = impactedPieces[i].InstanceId;
                    if (heatSource.ImpactedEnergyPerNode.TryGetValue(pieceId, out float influence))
                    {
                        if (influence > maxInfluence)
                        {
                            maxInfluence = influence;
                        }
                    }
                }
            }

            // Highlight all pieces within this heat source's radius with a gradient
            for (int i = 0; i < impactedPieces.Count; i++)
            {
                PieceThermalNode impactedNode = impactedPieces[i];
                if (impactedNode.PieceRef != null && impactedNode.PieceRef.gameObject != null)
                {
                    GameObject impactedGo = impactedNode.PieceRef.gameObject;
                    currentSet.Add(impactedGo);

                    // Calculate normalized influence weight (0.0 to 1.0) from the locked source
                    float rawInfluence = (heatSource != null && heatSource.ImpactedEnergyPerNode.TryGetValue(impactedNode.InstanceId, out float val)) ? val : 0f;
                    float normalized = Mathf.Clamp01(rawInfluence / maxInfluence);

                    // Smooth color gradient mapping: Cool pale yellow (dim) to Red-Orange (max)
                    Color highlightColor;
                    if (normalized < 0.5f)
                    {
                        float t = normalized / 0.5f;
                        highlightColor = Color.Lerp(
                            new Color(0.92f, 0.88f, 0.6f) * 0.35f,
                            new Color(1f, 0.75f, 0.15f) * 0.65f,
                            t);
                    }
                    else
                    {
                        float t = (normalized - 0.5f) / 0.5f;
                        highlightColor = Color.Lerp(
                            new Color(1f, 0.75f, 0.15f) * 0.65f,
                            new Color(1f, 0.2f, 0.02f) * 0.95f,
                            t);
                    }

                    SetPieceHighlight(impactedGo, highlightColor);
                }
            }

            // Highlight the currently hovered piece with bright Yellow (to contrast with the fire and be easily surveyed)
            if (hoveredPiece != null && hoveredPiece.PieceRef != null && hoveredPiece.PieceRef.gameObject != null)
            {
                GameObject hoveredGo = hoveredPiece.PieceRef.gameObject;
                currentSet.Add(hoveredGo);
                SetPieceHighlight(hoveredGo, new Color(1f, 0.95f, 0.35f) * 0.9f);
            }

            // Clean up highlights for pieces that are no longer inside the radius or hovered
            SyncHighlightedObjects(currentSet);
        }

        /// <summary>
        /// Cleans up highlight states on objects that are no longer in the current active selection lists.
        /// </summary>
        private void SyncHighlightedObjects(HashSet<GameObject> currentSet)
        {
            // Removal is collected first and applied afterwards because a HashSet cannot be
            // modified while it is being enumerated.
            var toRemove = new List<GameObject>();
            foreach (var go in m_highlightedObjects)
            {
                // Destroyed objects are not in the new set either, so they leave the tracking set
                // here; ResetPieceHighlight skips them through its null check.
                if (!currentSet.Contains(go))
                {
                    ResetPieceHighlight(go);
                    toRemove.Add(go);
                }
            }
            foreach (var go in toRemove)
            {
                m_highlightedObjects.Remove(go);
            }

            // Update tracking of the current highlights
            foreach (var go in currentSet)
            {
                m_highlightedObjects.Add(go);
            }
        }

        /// <summary>
        /// Safely sets material emission highlight for the object using the game's MaterialMan singleton.
        /// </summary>
        private void SetPieceHighlight(GameObject go, Color color)
        {
            // Unity's overloaded null check also catches destroyed objects. A missing MaterialMan
            // makes the call a no-op, and the object is still recorded by the caller's set.
            if (go == null || MaterialMan.instance == null)
            {
                return;
            }

            // Apply emission color highlight to the object's materials
            // (_Color tint is intentionally omitted to keep the mesh's natural colors and textures visible)
            try
            {
                // Only the emission property is passed; the final true argument is handed to
                // MaterialMan as given.
                MaterialMan.instance.SetValue(go, m_emissionPropId, color, true);
            }
            catch
            {
                // Silently catch and avoid spam if MaterialMan cannot bind to the specific shader
            }
        }

        /// <summary>
        /// Reverts the emission highlight on the object back to its natural material colors.
        /// </summary>
        private void ResetPieceHighlight(GameObject go)
        {
            if (go == null || MaterialMan.instance == null)
            {
                return;
            }

            try
            {
                // Reset emission color
                MaterialMan.instance.ResetValue(go, m_emissionPropId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears all currently tracked highlights from scene objects.
        /// </summary>
        private void ClearHighlights()
        {
            // Without MaterialMan the tracked objects are forgotten but not reset, since there is
            // nothing to call.
            if (MaterialMan.instance == null)
            {
                m_highlightedObjects.Clear();
                return;
            }

            foreach (var go in m_highlightedObjects)
            {
                if (go != null)
                {
                    ResetPieceHighlight(go);
                }
            }
            // Cleared after the loop rather than per item, because the set is still being
            // enumerated above.
            m_highlightedObjects.Clear();
        }

        private static void EnsureTextures()
        {
            if (s_darkBgTex == null)
            {
                // Apply uploads the single pixel so DrawTexture shows the colour; alpha 0.9 leaves
                // the scene faintly visible behind panels.
                s_darkBgTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                s_darkBgTex.SetPixel(0, 0, new Color(0.059f, 0.09f, 0.165f, 0.9f));
                s_darkBgTex.Apply();
            }
            if (s_borderTex == null)
            {
                s_borderTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                s_borderTex.SetPixel(0, 0, new Color(0.2f, 0.255f, 0.333f, 0.85f));
                s_borderTex.Apply();
            }
        }

        /// <summary>
        /// The border is the full rect drawn in the border colour, with the background drawn over
        /// an inset rect. Example: 550×26 with width 1 fills an inner 548×24 at (x+1, y+1), leaving
        /// a one-pixel ring.
        /// </summary>
        private static void DrawDarkPanel(Rect rect, float borderWidth = 1f)
        {
            EnsureTextures();
            if (borderWidth > 0f)
            {
                GUI.DrawTexture(rect, s_borderTex);
                GUI.DrawTexture(new Rect(rect.x + borderWidth, rect.y + borderWidth, rect.width - borderWidth * 2, rect.height - borderWidth * 2), s_darkBgTex);
            }
            else
            {
                GUI.DrawTexture(rect, s_darkBgTex);
            }
        }

        /// <summary>
        /// OnGUI can run several times per frame for layout and repaint, and every value below is
        /// recomputed on each call from the fields Update last stored.
        /// </summary>
        private void OnGUI()
        {
            // Screen overlay hard-gates to the dedicated developer debug toggle
            if (!ModConfig.ShowPieceHoverDebug.Value || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                return;

            InitStyles();

            // Render mode banner indicator at bottom-left to keep devs oriented while using the thermal inspector
            string modeStr = ModConfig.InspectAggregatedGraph.Value ? "Connected Graph" : "Single Piece";
            string hotkeyName = ModConfig.ToggleInspectionModeHotkey.Value.ToString();
            string lockedSuffix = m_lockedHeatSource != null ? " <color=#81C784>[Locked to " + m_lockedHeatSource.DisplayName + "]</color>" : "";
            string modeBanner = $"<color=#80CBC4>[{ModConfig.TogglePieceHoverHotkey.Value}: Thermal Inspection ON ({modeStr} | [{hotkeyName}]: Toggle Mode)]</color>" + lockedSuffix;

            // Widened while locked to fit the extra "[Locked to …]" suffix. The banner sits 16 px
            // from the left and 38 px above the bottom edge.
            float bannerWidth = m_lockedHeatSource != null ? 680f : 550f;
            Rect bannerRect = new Rect(16f, Screen.height - 38f, bannerWidth, 26f);
            DrawDarkPanel(bannerRect, 1f);
            GUI.Label(new Rect(bannerRect.x + 8f, bannerRect.y + 3f, bannerRect.width - 16f, 20f), modeBanner, m_bodyStyle);

            // Check for active heat source first (has higher priority when hovering directly over fires/windows)
            if (m_activeHeatSource != null && m_activeHeatSource.GameObject != null)
            {
                RenderHeatSourceHUD();
                return;
            }

            // Returns after the banner when nothing is hovered, so only the mode banner shows.
            if (m_activeHovered == null || m_activeHovered.PieceRef == null)
                return;

            PieceThermalNode targetNode = m_activeHovered;
            float outdoorWeather = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
            // This fallback subtracts FireWarmth from the ambient value, as the one in Update does.
            if (outdoorWeather == 0f) outdoorWeather = SurvivalManager.CurrentState.AmbientTemperature - SurvivalManager.CurrentState.FireWarmth;

            // Connected Dwelling Profile inspection mode active!
            if (m_activeDwellingProfile.HasValue && ModConfig.InspectAggregatedGraph.Value)
            {
                RenderInstantDwellingHUD(m_activeDwellingProfile.Value, targetNode, outdoorWeather);
                return;
            }


            // --- REAL-TIME CALCULATIONS ---
            float deltaTemp = targetNode.CurrentTemperature - outdoorWeather;
            // Negative values already format with their own minus, so only a plus is added.
            string deltaSign = deltaTemp >= 0f ? "+" : "";

            // Three bands: 25 °C and above orange, 16 to below 25 green, below 16 blue. Example:
            // 18.0 °C shows green.
            string colorHex = targetNode.CurrentTemperature >= 25f ? "#FFA726" :
                              targetNode.CurrentTemperature >= 16f ? "#81C784" : "#90CAF9";

            // Resolve localized piece name
            string nameKey = targetNode.PieceName;
            // The piece's m_name is preferred over the node's PieceName whenever it is non-empty,
            // and the key is shown raw if Localization is absent.
            if (targetNode.PieceRef != null && !string.IsNullOrEmpty(targetNode.PieceRef.m_name))
            {
                nameKey = targetNode.PieceRef.m_name;
            }
            string localizedName = Localization.instance != null ? Localization.instance.Localize(nameKey) : nameKey;

            float radiant = targetNode.DirectHeatFlux;
            float influx = targetNode.ActualConductiveInflux;
            float outflux = targetNode.ActualConductiveOutflux;

            float neighborTempSum = 0f;
            int neighborCount = 0;
            // Edges whose target lost its Unity object are left out of both the count and the sum.
            for (int i = 0; i < targetNode.Edges.Count; i++)
            {
                var edge = targetNode.Edges[i];
                if (edge.Target.PieceRef == null || edge.Target.PieceRef.gameObject == null)
                    continue;
                neighborCount++;
                neighborTempSum += edge.Target.CurrentTemperature;
            }

            // Fallback to recompute exact local physics interaction if actual flux is zero (e.g. during render frames before update ticks step)
            if (influx == 0f && outflux == 0f)
            {
                for (int i = 0; i < targetNode.Edges.Count; i++)
                {
                    var edge = targetNode.Edges[i];
                    if (edge.Target.PieceRef == null || edge.Target.PieceRef.gameObject == null)
                        continue;
                    float deltaDiff = edge.Target.CurrentTemperature - targetNode.CurrentTemperature;
                    // Positive transfer means heat flowing in. Example: conductivity 0.5,
                    // neighbour at 20 °C, piece at 10 °C gives +5 W of influx.
                    var energyTransfer = edge.InterfaceConductivity * deltaDiff;
                    if (energyTransfer > 0) influx += energyTransfer;
                    else outflux += -energyTransfer;
                }
            }

            // With no live neighbours the average shows the piece's own temperature instead of
            // dividing by zero.
            float neighborMean = neighborCount > 0 ? neighborTempSum / neighborCount : targetNode.CurrentTemperature;
            float airLossActive = targetNode.EffectiveAirLossRate;
            // Positive when the outdoors is warmer than the piece. Example: rate 0.2, outdoor −5
            // °C, piece 15 °C gives 0.2 × (−20) = −4 W.
            float airLossEnergy = airLossActive * (outdoorWeather - targetNode.CurrentTemperature);
            float netConductive = influx - outflux;
            // Net power is the sum of the fire flux, the net joint conduction and the air
            // exchange; its sign decides the trend label below.
            float netEnergy = radiant + netConductive + airLossEnergy;

            // Calculate rate of change dT/dt (Celsius per second)
            float absRateOfChange = Mathf.Abs(netEnergy) / Mathf.Max(1f, targetNode.HeatCapacity);

            string trendStatus;
            // Anything within ±0.25 W is labelled equilibrium, whatever the computed rate.
            if (Mathf.Abs(netEnergy) < 0.25f)
            {
                trendStatus = "<color=#81C784>Balanced (Equilibrium)</color>";
            }
            else if (netEnergy > 0f)
            {
                trendStatus = $"<color=#FFB74D>Warming (+{absRateOfChange:F2}°C/s)</color>";
            }
            else
            {
                trendStatus = $"<color=#90CAF9>Cooling (-{absRateOfChange:F2}°C/s)</color>";
            }

            // Ensure shelter states are up-to-date for display
            ThermalGraphManager.UpdateNodeCoverAndRoof(targetNode);
            // Any MaterialType outside the four listed strings, including "Wood" itself, is
            // described as "Wood".
            string materialDescription = targetNode.MaterialType == "Stone" ? "Dense Heat Sink" :
                                         targetNode.MaterialType == "Metal" ? "Conductive Metal" :
                                         targetNode.MaterialType == "Crystal" ? "Fragile Crystal" :
                                         targetNode.MaterialType == "CoreWood" ? "Heavy Timber" : "Wood";

            int insPct = Mathf.RoundToInt(targetNode.InsulationFactor * 100f);
            string shelterState = targetNode.UnderRoof ? "Roofed" : "Open Sky";
            // Bands on the rounded percentage: 70 and up Enclosed, 35 to 69 Partial, below 35
            // Exposed. Example: InsulationFactor 0.5 gives 50, Partial.
            string enclosureLabel = insPct >= 70 ? "<color=#81C784>Enclosed</color>" :
                                  insPct >= 35 ? "<color=#FFB74D>Partial</color>" : "<color=#EF5350>Exposed</color>";

            // --- LAYOUT CONTAINER ---
            int hudW = 560;
            int hudH = 186;
            // Anchored to the bottom-right corner. OffsetX is added, which moves the panel right,
            // and OffsetY is subtracted, which moves it up. Example: a 1920-wide screen gives 1920
            // − 560 − 25 = 1335 before the offset.
            int anchorX = Screen.width - hudW - 25 + (int)ModConfig.PieceHoverOffsetX.Value;
            int anchorY = Screen.height - hudH - 35 - (int)ModConfig.PieceHoverOffsetY.Value;

            DrawDarkPanel(new Rect(anchorX, anchorY, hudW, hudH), 1f);
            // The layout area is inset 14 px horizontally and 12 px vertically inside the panel
            // and must be closed by the EndArea at the end of the method.
            GUILayout.BeginArea(new Rect(anchorX + 14, anchorY + 12, hudW - 28, hudH - 24));

            string fireStr = $"+{radiant:F1}W";
            // Each value gets exactly one explicit sign by printing the absolute value after a
            // manual minus.
            string jointsStr = netConductive >= 0 ? $"+{netConductive:F1}W" : $"-{Mathf.Abs(netConductive):F1}W";
            string airStr = airLossEnergy >= 0 ? $"+{airLossEnergy:F1}W" : $"-{Mathf.Abs(airLossEnergy):F1}W";
            string netStr = netEnergy >= 0 ? $"+{netEnergy:F1}W" : $"-{Mathf.Abs(netEnergy):F1}W";

            GUILayout.Label($"<b><color=orange>[ THERMAL INSPECTION ]</color></b> <color=yellow><b>{localizedName}</b></color> ({targetNode.MaterialType}) <color=#B0BEC5>([{hotkeyName}]: Graph Mode)</color>", m_headerStyle);
            GUILayout.Label($"• Temperature: <color={colorHex}><b>{targetNode.CurrentTemperature:F1}°C</b></color> (Outdoor Weather: {outdoorWeather:F1}°C | {deltaSign}{deltaTemp:F1}°C)", m_bodyStyle);
            GUILayout.Label($"• Material: Mass Capacity <b>{targetNode.HeatCapacity:F0}</b> ({materialDescription}) | Conduction <b>{targetNode.MaterialConductivity:F1}</b> | Air Coeff <b>{airLossActive:F3}</b> (Base {targetNode.AirLossRate:F2})", m_bodyStyle);
            GUILayout.Label($"• Shelter/Insulation: <b>{insPct}%</b> ({shelterState} | {enclosureLabel} | Cover {targetNode.CoverPercentage * 100f:F0}%)", m_bodyStyle);
            GUILayout.Label($"• Energy: Fire <b>{fireStr}</b> | Joints <b>{jointsStr}</b> | Air <b>{airStr}</b> (Net <b>{netStr}</b>)", m_bodyStyle);
            GUILayout.Label($"• Dynamics: {trendStatus} | Neighbors: <b>{neighborCount} Connected Pieces</b> (Avg {neighborMean:F1}°C)", m_bodyStyle);

            GUILayout.EndArea();
        }

        /// <summary>
        /// Renders instant HUD for the hovered dwelling cluster.
        /// </summary>
        private void RenderInstantDwellingHUD(DwellingThermalProfile profile, PieceThermalNode targetNode, float outdoorWeather)
        {
            // Uses the profile's single UniformTemperature in place of a per-piece value; the
            // colour bands match the single-piece panel.
            float deltaTemp = profile.UniformTemperature - outdoorWeather;
            string deltaSign = deltaTemp >= 0f ? "+" : "";

            string colorHex = profile.UniformTemperature >= 25f ? "#FFA726" :
                              profile.UniformTemperature >= 16f ? "#81C784" : "#90CAF9";

            // Localized target piece name
            string nameKey = targetNode.PieceName;
            if (targetNode.PieceRef != null && !string.IsNullOrEmpty(targetNode.PieceRef.m_name))
            {
                nameKey = targetNode.PieceRef.m_name;
            }
            string localizedName = Localization.instance != null ? Localization.instance.Localize(nameKey) : nameKey;

            // Dominant building material summary
            List<string> materialParts = new List<string>();
            // Only non-zero counts are listed, so "Mixed" appears only when all four counts are
            // zero or below.
            if (profile.WoodCount > 0) materialParts.Add($"{profile.WoodCount} Wood");
            if (profile.StoneCount > 0) materialParts.Add($"{profile.StoneCount} Stone");
            if (profile.CoreWoodCount > 0) materialParts.Add($"{profile.CoreWoodCount} CoreWood");
            if (profile.OtherCount > 0) materialParts.Add($"{profile.OtherCount} Other");
            string dominantMaterials = materialParts.Count > 0 ? string.Join(", ", materialParts) : "Mixed";

            string netFluxSign = profile.NetFlux >= 0f ? "+" : "";
            // The sign prefix is taken from NetFlux, and ExpectedRateOfChange is printed after it
            // as given.
            string fluxSign = profile.NetFlux >= 0f ? "+" : "-";
            string fluxTrend;
            if (Mathf.Abs(profile.NetFlux) < 0.25f)
            {
                fluxTrend = "<color=#81C784>Equilibrium</color>";
            }
            else if (profile.NetFlux > 0f)
            {
                fluxTrend = $"<color=#FFB74D>Warming ({fluxSign}{profile.ExpectedRateOfChange:F3}°C/s)</color>";
            }
            else
            {
                fluxTrend = $"<color=#90CAF9>Cooling ({fluxSign}{profile.ExpectedRateOfChange:F3}°C/s)</color>";
            }

            // --- LAYOUT CONTAINER ---
            int hudW = 640;
            int hudH = 216;
            // Same bottom-right anchoring and offsets as the single-piece panel, with a larger
            // 640×216 box for the extra rows.
            int anchorX = Screen.width - hudW - 25 + (int)ModConfig.PieceHoverOffsetX.Value;
            int anchorY = Screen.height - hudH - 35 - (int)ModConfig.PieceHoverOffsetY.Value;

            DrawDarkPanel(new Rect(anchorX, anchorY, hudW, hudH), 1f);
            GUILayout.BeginArea(new Rect(anchorX + 14, anchorY + 12, hudW - 28, hudH - 24));

            string hotkeyName = ModConfig.ToggleInspectionModeHotkey.Value.ToString();
            // The null check lets the panel draw even when that config entry was never bound.
            string debugModeSuffix = ModConfig.DebugInstantConduction != null && ModConfig.DebugInstantConduction.Value ? " <color=#FFB74D>[Instant Conduction]</color>" : "";
            GUILayout.Label($"<b><color=#00E5FF>[ CONNECTED GRAPH PROFILE ]</color></b> <color=yellow><b>{localizedName}</b></color>{debugModeSuffix} <color=#B0BEC5>([{hotkeyName}]: Single Piece)</color>", m_headerStyle);
            GUILayout.Label($"• Uniform Temperature: <color={colorHex}><b>{profile.UniformTemperature:F1}°C</b></color> (Outdoor Weather: {outdoorWeather:F1}°C | {deltaSign}{deltaTemp:F1}°C)", m_bodyStyle);
            GUILayout.Label($"• Structure: <b>{profile.PieceCount} Connected Pieces</b> ({dominantMaterials}) | Thermal Mass: <b>{profile.TotalHeatCapacity:F0} J/°C</b>", m_bodyStyle);
            GUILayout.Label($"• Envelope & Cover: <b>{profile.RoofedCount}/{profile.PieceCount} Roofed</b> (Avg Cover {profile.AverageCoverPct * 100f:F0}%) | Total Air Loss Coeff: <b>{profile.TotalAirLossCoeff:F2} W/°C</b>", m_bodyStyle);
            // Shows the gain figure whenever TotalAirGain is positive; otherwise it shows
            // TotalAirLoss.
            string airSummary = profile.TotalAirGain > 0f ? $"Gain <b>+{profile.TotalAirGain:F1}W</b> (Air)" : $"Loss <b>-{profile.TotalAirLoss:F1}W</b> (Air)";
            GUILayout.Label($"• Energy Exchange: Influx <b>+{profile.TotalFireInflux:F1}W</b> (Fires) | {airSummary} | Net <b>{netFluxSign}{profile.NetFlux:F1}W</b> ({fluxTrend})", m_bodyStyle);
            GUILayout.Label($"• Projected Equilibrium: <color=yellow><b>{profile.ExpectedEquilibriumTemp:F1}°C</b></color> (Steady-state target where Influx == Air Loss)", m_bodyStyle);
            GUILayout.Label($"• Calibration: <color=#B0BEC5>Adjust Wood/Stone Air Loss in config to shift equilibrium target up or down</color>", m_bodyStyle);

            GUILayout.EndArea();
        }

        /// <summary>
        /// Renders a dedicated HUD panel detailing the active heat source's core output, absorbed energy rates, and lock status.
        /// </summary>
        private void RenderHeatSourceHUD()
        {
            // Re-checks the source object because OnGUI can run after the object is destroyed but
            // before Update clears the field.
            if (m_activeHeatSource == null || m_activeHeatSource.GameObject == null)
            {
                return;
            }

            string sourceName = m_activeHeatSource.DisplayName;
            bool isActive = m_activeHeatSource.IsActive;
            // An inactive source shows 0 W output and zero absorption no matter what values it
            // stores.
            float outputPower = isActive ? m_activeHeatSource.Power : 0f;
            string statusColor = isActive ? "#81C784" : "#EF5350";
            string statusLabel = isActive ? m_activeHeatSource.ActiveStatusText : m_activeHeatSource.InactiveStatusText;

            // Energy absorbed rates from this heat source (active rates only, zero when idle)
            float structureRate = isActive ? m_activeHeatSource.AbsorbedStructureEnergy : 0f;
            float groundRate = isActive ? m_activeHeatSource.AbsorbedGroundEnergy : 0f;
            float airRate = isActive ? m_activeHeatSource.EscapedAirEnergy : 0f;

            // Matching hotkey hint string for the lock state
            string hotkeyName = ModConfig.LockHeatSourceHotkey.Value.ToString();
            // The locked and active sources are matched by GameObject, so "Locked" appears only
            // while hovering the same source that is locked.
            string lockLabel = (m_lockedHeatSource != null && m_lockedHeatSource.GameObject == m_activeHeatSource.GameObject)
                ? $"<color=#81C784>Locked</color> ([{hotkeyName}] to unlock)"
                : $"[{hotkeyName}] to lock";

            // --- LAYOUT CONTAINER ---
            int hudW = 480;
            int hudH = 115;
            int anchorX = Screen.width - hudW - 25 + (int)ModConfig.PieceHoverOffsetX.Value;
            int anchorY = Screen.height - hudH - 35 - (int)ModConfig.PieceHoverOffsetY.Value;

            DrawDarkPanel(new Rect(anchorX, anchorY, hudW, hudH), 1f);
            GUILayout.BeginArea(new Rect(anchorX + 14, anchorY + 12, hudW - 28, hudH - 24));

            GUILayout.Label($"<b><color=#FF7043>[ HEAT SOURCE INSPECTION ]</color></b> <color=yellow><b>{sourceName}</b></color>", m_headerStyle);
            GUILayout.Label($"• State: <color={statusColor}><b>{statusLabel}</b></color> | Output: <color=#FFA726><b>{outputPower:F0}W</b></color>", m_bodyStyle);
            GUILayout.Label($"• Absorption: <color=#FFD54F><b>{structureRate:F0}W Pieces</b></color> | <color=#90CAF9><b>{airRate:F0}W Air</b></color> | <color=#BCAAA4><b>{groundRate:F0}W Ground</b></color>", m_bodyStyle);
            GUILayout.Label($"• Display: " + lockLabel, m_bodyStyle);

            GUILayout.EndArea();
        }

        /// <summary>
        /// m_headerStyle doubles as the "already built" flag for all three styles, so they are
        /// created once, on the first OnGUI call, where GUI.skin is readable.
        /// </summary>
        private void InitStyles()
        {
            if (m_headerStyle == null)
            {
                EnsureTextures();
                m_boxStyle = new GUIStyle(GUI.skin.box)
                {
                    border = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0),
                    padding = new RectOffset(0, 0, 0, 0)
                };
                m_boxStyle.normal.background = s_darkBgTex;

                m_headerStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };
                m_headerStyle.normal.textColor = Color.white;

                // Rich text is enabled on both text styles because every label uses <b> and
                // <color> tags.
                m_bodyStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    richText = true
                };
                m_bodyStyle.normal.textColor = new Color(0.92f, 0.94f, 0.96f);
            }
        }
    }
}
