/*
 * Each frame, Update asks ThermalGraphManager what the local player's crosshair is on and stores
 * one of three selections: a heat source with the pieces it reaches, a hovered piece with its
 * neighbors, or a hovered piece with its whole dwelling profile when instant conduction is on.
 * Update then tints those objects through MaterialMan's emission property. m_highlightedObjects
 * records every tinted object, so later frames can untint what dropped out of the selection. OnGUI
 * draws a panel from the selection Update stored, choosing the heat-source panel, the dwelling
 * panel or the single-piece panel in that order. A hotkey toggles the whole feature, and turning
 * it off clears both the selection and the tints.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Features.Temperature;

namespace VikingClimate.UI
{
    public class ThermalPieceInspector : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened inspector is the one Instance returns.
        /// </summary>
        private static ThermalPieceInspector s_instance;
        public static ThermalPieceInspector Instance => s_instance;

        /// <summary>
        /// Selection fields written by Update and read by OnGUI. When a heat source is hit, the
        /// hovered-piece fields are emptied, so OnGUI can tell which panel to draw.
        /// </summary>
        private PieceThermalNode m_activeHovered;
        /// <summary>
        /// Nullable, because a profile exists only while instant conduction is on and a piece is
        /// hovered. OnGUI draws the dwelling panel only when this has a value.
        /// </summary>
        private DwellingThermalProfile? m_activeDwellingProfile;
        private readonly List<PieceThermalNode> m_activeNeighbors = new List<PieceThermalNode>();
        private ActiveHeatSource m_activeHeatSource;
        private readonly List<PieceThermalNode> m_activeFireImpacted = new List<PieceThermalNode>();

        private int m_emissionPropId;
        private int m_colorPropId;

        private GUIStyle m_boxStyle;
        private GUIStyle m_headerStyle;
        private GUIStyle m_bodyStyle;
        /// <summary>
        /// Objects whose emission is currently overridden. The set lets later frames reset exactly
        /// those objects and leave the rest alone.
        /// </summary>
        private readonly HashSet<GameObject> m_highlightedObjects = new HashSet<GameObject>();

        private void Awake()
        {
            s_instance = this;
            // Caches the shader property id once, so each highlight call passes an int rather than
            // hashing the property name again.
            m_emissionPropId = Shader.PropertyToID("_EmissionColor");
            m_colorPropId = Shader.PropertyToID("_Color");
        }

        private void OnDestroy()
        {
            // Resets the tints when the component is destroyed, so no piece keeps a glow from the
            // inspector.
            ClearHighlights();
        }

        private void Update()
        {
            // The hotkey flips the config value itself, so the toggle also shows up in the mod
            // configuration.
            if (Input.GetKeyDown(ModConfig.TogglePieceHoverHotkey.Value))
            {
                ModConfig.ShowPieceHoverDebug.Value = !ModConfig.ShowPieceHoverDebug.Value;
                if (!ModConfig.ShowPieceHoverDebug.Value)
                {
                    ClearHighlights();
                    m_activeHovered = null;
                    m_activeNeighbors.Clear();
                    m_activeHeatSource = null;
                    m_activeFireImpacted.Clear();
                }
            }

            // A missing local player is handled like the feature being off, so the tints and the
            // selection do not outlive the player.
            if (!ModConfig.ShowPieceHoverDebug.Value || Player.m_localPlayer == null)
            {
                if (m_highlightedObjects.Count > 0)
                {
                    ClearHighlights();
                }
                m_activeHovered = null;
                m_activeNeighbors.Clear();
                m_activeHeatSource = null;
                m_activeFireImpacted.Clear();
                return;
            }

            // Turning the highlight setting off removes the highlights already on screen.
            if (!ModConfig.HighlightConnectedPieces.Value && m_highlightedObjects.Count > 0)
            {
                ClearHighlights();
            }

            // A hit heat source takes priority over a hovered piece. firePieces holds the pieces
            // that source reaches, and neighbors holds the pieces next to the hovered one.
            if (ThermalGraphManager.Instance.GetCrosshairPieceInfo(Player.m_localPlayer, out var hovered, out var neighbors, out var hitSource, out var firePieces))
            {
                if (hitSource != null)
                {
                    m_activeHovered = null;
                    m_activeNeighbors.Clear();
                    m_activeHeatSource = hitSource;
                    m_activeFireImpacted.Clear();
                    // The list is copied rather than kept by reference, so OnGUI's count does not
                    // depend on the manager's list after this call.
                    m_activeFireImpacted.AddRange(firePieces);

                    if (ModConfig.HighlightConnectedPieces.Value)
                    {
                        ApplyHeatSourceHighlights(hitSource, firePieces);
                    }
                }
                else if (hovered != null && hovered.PieceRef != null && hovered.PieceRef.gameObject != null)
                {
                    m_activeHovered = hovered;
                    m_activeNeighbors.Clear();
                    m_activeNeighbors.AddRange(neighbors);
                    m_activeHeatSource = null;
                    m_activeFireImpacted.Clear();

                    // The config entry itself is null-checked, because this option may not be
                    // bound.
                    if (ModConfig.DebugInstantConduction != null && ModConfig.DebugInstantConduction.Value)
                    {
                        float outdoor = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
                        // A zero outdoor value is treated as "not set" and replaced with ambient
                        // less fire warmth, as in OnGUI. A real 0 °C outdoor reading is therefore
                        // also replaced.
                        if (outdoor == 0f) outdoor = SurvivalManager.CurrentState.AmbientTemperature - SurvivalManager.CurrentState.FireWarmth;
                        
                        // The profile is rebuilt every frame while a piece is hovered in this
                        // mode, so the panel follows the live outdoor value.
                        DwellingThermalProfile profile = ThermalGraphManager.Instance.GetDwellingProfile(hovered, outdoor);
                        m_activeDwellingProfile = profile;
                        
                        // A dwelling can contain many pieces; all of them are tinted, and the
                        // hovered one gets the brighter colour.
                        if (ModConfig.HighlightConnectedPieces.Value && profile.AllPieces != null)
                        {
                            ApplyDwellingHighlights(hovered, profile.AllPieces);
                        }
                    }
                    else
                    {
                        // Cleared here so that OnGUI falls back to the single-piece panel instead
                        // of showing a dwelling profile from an earlier frame.
                        m_activeDwellingProfile = null;
                        if (ModConfig.HighlightConnectedPieces.Value)
                        {
                            ApplyPieceHighlights(hovered, neighbors);
                        }
                    }
                }
                else
                {
                    // The crosshair hit something without a live piece object, so the result is
                    // treated as hitting nothing.
                    ResetSelection();
                }
            }
            else
            {
                ResetSelection();
            }
        }

        /// <summary>
        /// Drops every selection and untints everything. Update uses this when the crosshair finds
        /// nothing that can be inspected.
        /// </summary>
        private void ResetSelection()
        {
            if (m_highlightedObjects.Count > 0)
            {
                ClearHighlights();
            }
            m_activeHovered = null;
            m_activeDwellingProfile = null;
            m_activeNeighbors.Clear();
            m_activeHeatSource = null;
            m_activeFireImpacted.Clear();
        }

        /// <summary>
        /// The hovered piece is tinted amber (1.0, 0.65, 0.15 scaled by 0.85) and every other piece
        /// of the dwelling a dim cyan. Only objects tinted in this call stay in the record.
        /// </summary>
        private void ApplyDwellingHighlights(PieceThermalNode target, HashSet<PieceThermalNode> dwellingPieces)
        {
            HashSet<GameObject> currentHighlights = new HashSet<GameObject>();

            if (target.PieceRef != null && target.PieceRef.gameObject != null)
            {
                GameObject targetGo = target.PieceRef.gameObject;
                currentHighlights.Add(targetGo);
                SetPieceHighlight(targetGo, new Color(1.0f, 0.65f, 0.15f) * 0.85f);
            }

            foreach (PieceThermalNode n in dwellingPieces)
            {
                // The target is skipped here because the dwelling set includes it, and tinting it
                // cyan would overwrite its amber tint.
                if (n != target && n.PieceRef != null && n.PieceRef.gameObject != null)
                {
                    GameObject go = n.PieceRef.gameObject;
                    currentHighlights.Add(go);
                    SetPieceHighlight(go, new Color(0.2f, 0.8f, 0.9f) * 0.40f);
                }
            }
            SyncHighlightedObjects(currentHighlights);
        }

        /// <summary>
        /// Same shape as the dwelling variant, but only direct neighbors are tinted, in teal. The
        /// target's amber is scaled by 0.75 and its green by 0.6, so it looks slightly different
        /// from the dwelling mode.
        /// </summary>
        private void ApplyPieceHighlights(PieceThermalNode target, List<PieceThermalNode> neighbors)
        {
            HashSet<GameObject> currentHighlights = new HashSet<GameObject>();

            if (target.PieceRef != null && target.PieceRef.gameObject != null)
            {
                GameObject targetGo = target.PieceRef.gameObject;
                currentHighlights.Add(targetGo);
                SetPieceHighlight(targetGo, new Color(1.0f, 0.6f, 0.15f) * 0.75f);
            }

            // Unlike the dwelling loop, this loop does not exclude the target. If the manager
            // listed the hovered piece among its own neighbors, that piece would end up teal.
            for (int i = 0; i < neighbors.Count; i++)
            {
                PieceThermalNode n = neighbors[i];
                if (n.PieceRef != null && n.PieceRef.gameObject != null)
                {
                    GameObject go = n.PieceRef.gameObject;
                    currentHighlights.Add(go);
                    SetPieceHighlight(go, new Color(0.2f, 0.85f, 0.65f) * 0.45f);
                }
            }
            SyncHighlightedObjects(currentHighlights);
        }

        /// <summary>
        /// The source object gets the strongest tint and every reached piece a yellow one. With no
        /// reached pieces, only the source stays lit.
        /// </summary>
        private void ApplyHeatSourceHighlights(ActiveHeatSource heatSource, List<PieceThermalNode> impactedPieces)
        {
            HashSet<GameObject> currentHighlights = new HashSet<GameObject>();

            if (heatSource != null && heatSource.GameObject != null)
            {
                GameObject srcGo = heatSource.GameObject;
                currentHighlights.Add(srcGo);
                SetPieceHighlight(srcGo, new Color(1.0f, 0.35f, 0.05f) * 0.90f); // Rich Brilliant Orange-Red
            }

            for (int i = 0; i < impactedPieces.Count; i++)
            {
                PieceThermalNode n = impactedPieces[i];
                if (n.PieceRef != null && n.PieceRef.gameObject != null)
                {
                    GameObject go = n.PieceRef.gameObject;
                    currentHighlights.Add(go);
                    SetPieceHighlight(go, new Color(1.0f, 0.85f, 0.2f) * 0.6f); // Sunlight Orange-Yellow
                }
            }
            SyncHighlightedObjects(currentHighlights);
        }

        /// <summary>
        /// Makes the record equal currentSet: objects in the record but not in currentSet are reset
        /// and removed, and every object in currentSet is added. Example: record {A,B} with current
        /// {B,C} resets A and leaves the record {B,C}.
        /// </summary>
        private void SyncHighlightedObjects(HashSet<GameObject> currentSet)
        {
            // Removals are gathered first because removing from a HashSet while iterating over it
            // throws InvalidOperationException.
            List<GameObject> toRemove = new List<GameObject>();
            foreach (GameObject go in m_highlightedObjects)
            {
                if (!currentSet.Contains(go))
                {
                    ResetPieceHighlight(go);
                    toRemove.Add(go);
                }
            }
            for (int i = 0; i < toRemove.Count; i++)
            {
                m_highlightedObjects.Remove(toRemove[i]);
            }
            foreach (GameObject go in currentSet)
            {
                m_highlightedObjects.Add(go);
            }
        }

        private void SetPieceHighlight(GameObject go, Color color)
        {
            // Without MaterialMan no tint is applied, but callers have already recorded the
            // object. Later resets then do nothing, for the same reason.
            if (go == null || MaterialMan.instance == null) return;
            try
            {
                // The object's emission is set to the colour through MaterialMan rather than by
                // writing to the renderer's materials directly.
                MaterialMan.instance.SetValue(go, m_emissionPropId, color, true);
            }
            catch { /* Suppress transient colliders/MaterialMan exceptions */ }
        }

        private void ResetPieceHighlight(GameObject go)
        {
            // A null check also catches a destroyed GameObject, because Unity overloads == for
            // destroyed objects.
            if (go == null || MaterialMan.instance == null) return;
            try
            {
                MaterialMan.instance.ResetValue(go, m_emissionPropId);
            }
            catch { /* Suppress transient colliders/MaterialMan exceptions */ }
        }

        /// <summary>
        /// When MaterialMan is gone, the record is simply forgotten, because there is nothing to
        /// reset the values through.
        /// </summary>
        private void ClearHighlights()
        {
            if (MaterialMan.instance == null)
            {
                m_highlightedObjects.Clear();
                return;
            }
            
            foreach (GameObject go in m_highlightedObjects)
            {
                // Destroyed pieces can still be in the set; they compare equal to null and are
                // skipped.
                if (go != null)
                {
                    ResetPieceHighlight(go);
                }
            }
            m_highlightedObjects.Clear();
        }

        private void OnGUI()
        {
            // Both checks mirror Update's. OnGUI can run several times per frame, so it only reads
            // state and never queries the manager.
            if (!ModConfig.ShowPieceHoverDebug.Value || Player.m_localPlayer == null) return;

            // Styles are built lazily here because GUI.skin can only be used inside OnGUI.
            InitStyles();

            // The status line is drawn whenever inspection is on, even with nothing under the
            // crosshair, and it names the current hotkey.
            GUI.Label(new Rect(20, Screen.height - 35, 360, 25), $"<color=#80CBC4>[{ModConfig.TogglePieceHoverHotkey.Value}: Piece Thermal Inspection ON]</color>", m_bodyStyle);

            // The heat-source panel wins and ends the frame's drawing, so at most one panel is
            // ever shown.
            if (m_activeHeatSource != null && m_activeHeatSource.GameObject != null)
            {
                RenderHeatSourceHUD();
                return;
            }

            // With no hovered piece only the status line stays on screen.
            if (m_activeHovered == null || m_activeHovered.PieceRef == null) return;

            PieceThermalNode node = m_activeHovered;
            float outdoorWeather = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
            if (outdoorWeather == 0f)
            {
                // This fallback subtracts fire warmth, as Update's fallback for the dwelling
                // profile does, so both use the same outdoor value.
                outdoorWeather = SurvivalManager.CurrentState.AmbientTemperature - SurvivalManager.CurrentState.FireWarmth;
            }

            // The dwelling panel also needs the setting to be still on, so toggling it off hides
            // the panel immediately, even before Update clears the profile.
            if (m_activeDwellingProfile != null && ModConfig.DebugInstantConduction != null && ModConfig.DebugInstantConduction.Value)
            {
                RenderInstantDwellingHUD(m_activeDwellingProfile.Value, node, outdoorWeather);
                return;
            }

            // Calculate temperature delta
            float tempDelta = node.CurrentTemperature - outdoorWeather;
            string tempDeltaSign = tempDelta >= 0 ? "+" : "";
            // Orange at 25 °C or above, green from 16 up to 25, blue below 16. For example, 18.0
            // is green and 15.9 is blue.
            string tempColor = node.CurrentTemperature >= 25f ? "#FFA726" : (node.CurrentTemperature >= 16f ? "#81C784" : "#90CAF9");

            // Localize piece name
            string rawPieceName = node.PieceName;
            // The piece's own name field is preferred over the node's stored name when it is not
            // empty. It is then passed through Localization when that instance exists.
            if (node.PieceRef != null && !string.IsNullOrEmpty(node.PieceRef.m_name))
            {
                rawPieceName = node.PieceRef.m_name;
            }
            string localizedName = Localization.instance != null ? Localization.instance.Localize(rawPieceName) : rawPieceName;

            // The node's stored flux values are used as given. The edge-based estimate below
            // replaces the joint terms only when both are exactly zero.
            float firePowerW = node.DirectHeatFlux;
            float influxJoints = node.ActualConductiveInflux;
            float effluxJoints = node.ActualConductiveOutflux;

            // Calculate physical neighbor average from connected geometric edges
            float neighborSum = 0f;
            int connectedNeighborsCount = 0;
            // Only edges whose target still has a live game object count as connected, so
            // destroyed neighbors drop out of both the count and the average.
            for (int i = 0; i < node.Edges.Count; i++)
            {
                ThermalContactEdge edge = node.Edges[i];
                if (edge.Target.PieceRef != null && edge.Target.PieceRef.gameObject != null)
                {
                    connectedNeighborsCount++;
                    neighborSum += edge.Target.CurrentTemperature;
                }
            }

            // Estimates joint flows from the temperature differences across edges. Example:
            // conductivity 2, neighbor at 20 °C and node at 15 °C give +10 W into influx; a
            // neighbor at 10 °C gives 10 W of efflux.
            if (influxJoints == 0f && effluxJoints == 0f)
            {
                for (int i = 0; i < node.Edges.Count; i++)
                {
                    ThermalContactEdge edge = node.Edges[i];
                    if (edge.Target.PieceRef != null && edge.Target.PieceRef.gameObject != null)
                    {
                        float deltaT = edge.Target.CurrentTemperature - node.CurrentTemperature;
                        float flux = edge.InterfaceConductivity * deltaT;
                        if (flux > 0f)
                        {
                            influxJoints += flux;
                        }
                        else
                        {
                            effluxJoints += -flux;
                        }
                    }
                }
            }

            // With no live neighbors the average shows the node's own temperature, which avoids
            // dividing by zero.
            float neighborAvg = connectedNeighborsCount > 0 ? (neighborSum / connectedNeighborsCount) : node.CurrentTemperature;

            // Air Exposure / Envelope Terms
            float airLossCoeff = node.EffectiveAirLossRate;
            // Positive when it is warmer outside than the piece. Example: coefficient 0.5, outdoor
            // −5 °C and piece 15 °C give −10 W, shown as 10 W of air loss.
            float driverDiff = outdoorWeather - node.CurrentTemperature;
            float signedAirFlux = airLossCoeff * driverDiff;
            float influxAir = signedAirFlux > 0f ? signedAirFlux : 0f;
            float effluxAir = signedAirFlux < 0f ? -signedAirFlux : 0f;

            // Fire power always counts as influx. Air and joint flows are already split into
            // non-negative in and out parts.
            float totalInflux = firePowerW + influxJoints + influxAir;
            float totalEfflux = effluxAir + effluxJoints;
            float netFlux = totalInflux - totalEfflux;

            // The divisor is at least 1, so a heat capacity below 1 cannot blow up the rate.
            // Example: 10 W net over a capacity of 500 gives 0.02 °C/s.
            float expectedRateOfChange = Mathf.Abs(netFlux) / Mathf.Max(1f, node.HeatCapacity);

            string dynamicsLabel;
            // A net flow under 0.25 W in either direction is shown as balanced, so tiny residual
            // flows do not flicker between warming and cooling.
            if (Mathf.Abs(netFlux) < 0.25f)
            {
                dynamicsLabel = "<color=#81C784>Balanced (Equilibrium)</color>";
            }
            else if (netFlux > 0f)
            {
                dynamicsLabel = $"<color=#FFB74D>Warming (+{netFlux:F1}W | +{expectedRateOfChange:F2}°C/s)</color>";
            }
            else
            {
                dynamicsLabel = $"<color=#90CAF9>Cooling (-{Mathf.Abs(netFlux):F1}W | -{expectedRateOfChange:F2}°C/s)</color>";
            }

            // Material ratings
            string materialClass = node.MaterialType == "Stone" ? "Dense Heat Sink" : (node.MaterialType == "CoreWood" ? "Heavy Timber" : "Wood");
            // The insulation factor is shown as a rounded percent. For example, 0.70 becomes 70
            // and shows Enclosed; 0.345 becomes 34 and shows Exposed.
            int insPct = Mathf.RoundToInt(node.InsulationFactor * 100f);
            string shelterLabel = node.UnderRoof ? "Roofed" : "Open Sky";
            string envelopeQuality = insPct >= 70 ? "<color=#81C784>Enclosed</color>" : (insPct >= 35 ? "<color=#FFB74D>Partial</color>" : "<color=#EF5350>Exposed</color>");

            // Panel Dimensions & Placement
            int boxWidth = 560;
            int boxHeight = 180;
            // Anchored to the bottom-right corner. With a 1920×1080 screen and zero offsets, the
            // panel starts at x 1335 and y 865; a positive Y offset moves it up.
            int x = Screen.width - boxWidth - 25 + (int)ModConfig.PieceHoverOffsetX.Value;
            int y = Screen.height - boxHeight - 35 - (int)ModConfig.PieceHoverOffsetY.Value;

            GUI.Box(new Rect(x, y, boxWidth, boxHeight), GUIContent.none, m_boxStyle);
            // The layout area is inset 14 px sideways and 12 px vertically, so the labels sit
            // inside the box's border.
            GUILayout.BeginArea(new Rect(x + 14f, y + 12f, boxWidth - 28f, boxHeight - 24f));
            
            // Build explicit breakdown strings
            string influxDetails = influxAir > 0f
                ? $"(Air: +{influxAir:F1}W | Fire: +{firePowerW:F1}W | Joints: +{influxJoints:F1}W)"
                : $"(Fire: +{firePowerW:F1}W | Joints: +{influxJoints:F1}W)";
            
            string effluxDetails = effluxAir > 0f
                ? $"(Air: -{effluxAir:F1}W | Joints: -{effluxJoints:F1}W)"
                : $"(Joints: -{effluxJoints:F1}W)";

            GUILayout.Label($"<b><color=orange>[ THERMAL INSPECTION ]</color></b> <color=yellow><b>{localizedName}</b></color> ({node.MaterialType})", m_headerStyle);
            GUILayout.Label($"• Temperature: <color={tempColor}><b>{node.CurrentTemperature:F1}°C</b></color> (Outdoor Weather: {outdoorWeather:F1}°C | {tempDeltaSign}{tempDelta:F1}°C)", m_bodyStyle);
            GUILayout.Label($"• Material: Mass Capacity <b>{node.HeatCapacity:F0}</b> ({materialClass}) | Conduction <b>{node.MaterialConductivity:F1}</b> | Air Coeff <b>{airLossCoeff:F3}</b> (Base {node.AirLossRate:F2})", m_bodyStyle);
            GUILayout.Label($"• Shelter/Insulation: <b>{insPct}%</b> ({shelterLabel} | {envelopeQuality} | Cover {node.CoverPercentage * 100f:F0}%)", m_bodyStyle);
            GUILayout.Label($"• Energy: Influx <b>+{totalInflux:F1}W</b> {influxDetails} | Loss <b>-{totalEfflux:F1}W</b> {effluxDetails}", m_bodyStyle);
            GUILayout.Label($"• Dynamics: {dynamicsLabel} | Neighbors: <b>{connectedNeighborsCount} Connected Pieces</b> (Avg {neighborAvg:F1}°C)", m_bodyStyle);

            GUILayout.EndArea();
        }

        /// <summary>
        /// Shows the dwelling as one body at a uniform temperature. Every figure except the name
        /// comes from the profile, which Update computed with the same outdoor value passed in
        /// here.
        /// </summary>
        private void RenderInstantDwellingHUD(DwellingThermalProfile profile, PieceThermalNode targetNode, float outdoorWeather)
        {
            float tempDelta = profile.UniformTemperature - outdoorWeather;
            string tempDeltaSign = tempDelta >= 0 ? "+" : "";
            string tempColor = profile.UniformTemperature >= 25f ? "#FFA726" : (profile.UniformTemperature >= 16f ? "#81C784" : "#90CAF9");

            // Localize piece name
            string rawPieceName = targetNode.PieceName;
            if (targetNode.PieceRef != null && !string.IsNullOrEmpty(targetNode.PieceRef.m_name))
            {
                rawPieceName = targetNode.PieceRef.m_name;
            }
            string localizedName = Localization.instance != null ? Localization.instance.Localize(rawPieceName) : rawPieceName;

            // Material Breakdown description
            List<string> materialParts = new List<string>();
            if (profile.WoodCount > 0) materialParts.Add($"{profile.WoodCount} Wood");
            if (profile.StoneCount > 0) materialParts.Add($"{profile.StoneCount} Stone");
            if (profile.CoreWoodCount > 0) materialParts.Add($"{profile.CoreWoodCount} CoreWood");
            if (profile.OtherCount > 0) materialParts.Add($"{profile.OtherCount} Other");
            // "Mixed" is shown only when all four material counts are zero.
            string materialFootprint = materialParts.Count > 0 ? string.Join(", ", materialParts) : "Mixed";

            // Dynamics
            string netSign = profile.NetFlux >= 0f ? "+" : "";
            // The sign comes from NetFlux, while the rate is printed as the profile gives it. A
            // net flow under 0.25 W shows Equilibrium and no rate.
            string circleSign = profile.NetFlux >= 0f ? "+" : "-";
            string dynamicsLabel;
            if (Mathf.Abs(profile.NetFlux) < 0.25f)
            {
                dynamicsLabel = "<color=#81C784>Equilibrium</color>";
            }
            else if (profile.NetFlux > 0f)
            {
                dynamicsLabel = $"<color=#FFB74D>Warming ({circleSign}{profile.ExpectedRateOfChange:F3}°C/s)</color>";
            }
            else
            {
                dynamicsLabel = $"<color=#90CAF9>Cooling ({circleSign}{profile.ExpectedRateOfChange:F3}°C/s)</color>";
            }

            int boxWidth = 640;
            int boxHeight = 210;
            // Uses the same corner anchoring and offsets as the single-piece panel, but this box
            // is wider and taller to fit seven lines.
            int x = Screen.width - boxWidth - 25 + (int)ModConfig.PieceHoverOffsetX.Value;
            int y = Screen.height - boxHeight - 35 - (int)ModConfig.PieceHoverOffsetY.Value;

            GUI.Box(new Rect(x, y, boxWidth, boxHeight), GUIContent.none, m_boxStyle);
            GUILayout.BeginArea(new Rect(x + 14f, y + 12f, boxWidth - 28f, boxHeight - 24f));

            GUILayout.Label($"<b><color=#00E5FF>[ DWELLING THERMAL PROFILE ]</color></b> <color=yellow><b>{localizedName}</b></color> (Instant Conduction Active)", m_headerStyle);
            GUILayout.Label($"• Uniform Temperature: <color={tempColor}><b>{profile.UniformTemperature:F1}°C</b></color> (Outdoor Weather: {outdoorWeather:F1}°C | {tempDeltaSign}{tempDelta:F1}°C)", m_bodyStyle);
            GUILayout.Label($"• Structure: <b>{profile.PieceCount} Connected Pieces</b> ({materialFootprint}) | Thermal Mass: <b>{profile.TotalHeatCapacity:F0} J/°C</b>", m_bodyStyle);
            GUILayout.Label($"• Envelope & Cover: <b>{profile.RoofedCount}/{profile.PieceCount} Roofed</b> (Avg Cover {profile.AverageCoverPct * 100f:F0}%) | Total Air Loss Coeff: <b>{profile.TotalAirLossCoeff:F2} W/°C</b>", m_bodyStyle);
            GUILayout.Label($"• Energy Exchange: Influx <b>+{profile.TotalFireInflux:F1}W</b> (Fires) | Loss <b>-{profile.TotalAirLoss:F1}W</b> (Air) | Net <b>{netSign}{profile.NetFlux:F1}W</b> ({dynamicsLabel})", m_bodyStyle);
            // The profile supplies the equilibrium temperature; this panel only formats it.
            GUILayout.Label($"• Projected Equilibrium: <color=yellow><b>{profile.ExpectedEquilibriumTemp:F1}°C</b></color> (Steady-state target where Influx == Air Loss)", m_bodyStyle);
            GUILayout.Label($"• Calibration: <color=#B0BEC5>Adjust Wood/Stone Air Loss in config to shift equilibrium target up or down</color>", m_bodyStyle);

            GUILayout.EndArea();
        }

        /// <summary>
        /// Checks the source again because it can be destroyed between Update and this call.
        /// </summary>
        private void RenderHeatSourceHUD()
        {
            if (m_activeHeatSource == null || m_activeHeatSource.GameObject == null) return;

            string sourceName = m_activeHeatSource.DisplayName;
            bool isActive = m_activeHeatSource.IsActive;
            float sourcePower = m_activeHeatSource.Power;
            // An inactive source reports zero output, but its configured power is still shown next
            // to that for comparison.
            float activePower = isActive ? sourcePower : 0f;
            
            string stateColor = isActive ? "#81C784" : "#EF5350";
            string stateText = isActive ? m_activeHeatSource.ActiveStatusText : m_activeHeatSource.InactiveStatusText;
            // Taken from the copy made in Update, so it matches the yellow tints applied that
            // frame.
            int impactedCount = m_activeFireImpacted.Count;

            int boxWidth = 530;
            int boxHeight = 150;
            int x = Screen.width - boxWidth - 25 + (int)ModConfig.PieceHoverOffsetX.Value;
            int y = Screen.height - boxHeight - 35 - (int)ModConfig.PieceHoverOffsetY.Value;

            GUI.Box(new Rect(x, y, boxWidth, boxHeight), GUIContent.none, m_boxStyle);
            GUILayout.BeginArea(new Rect(x + 14f, y + 12f, boxWidth - 28f, boxHeight - 24f));

            GUILayout.Label($"<b><color=#FF7043>[ HEAT SOURCE INSPECTION ]</color></b> <color=yellow><b>{sourceName}</b></color>", m_headerStyle);
            GUILayout.Label($"• State: <color={stateColor}><b>{stateText}</b></color> | Output: <color=#FFA726><b>{activePower:F0}W</b></color> (Configured: {sourcePower:F0}W)", m_bodyStyle);
            // This line is fixed text; none of its figures are read from the source or the
            // manager.
            GUILayout.Label($"• Thermal Reach: <b>16.0m range</b> (128 discrete radiant energy rays across 4π sr)", m_bodyStyle);
            GUILayout.Label($"• Impacted Structure: <b>{impactedCount} Connected Pieces</b> receiving radiant flux", m_bodyStyle);
            if (impactedCount > 0)
            {
                GUILayout.Label($"• Visual Telemetry: <color=#FFEE58>Yellow highlight on {impactedCount} exposed pieces</color>", m_bodyStyle);
            }
            else
            {
                GUILayout.Label($"• Visual Telemetry: <color=#90CAF9>No structural building pieces within line of sight</color>", m_bodyStyle);
            }

            GUILayout.EndArea();
        }

        private void InitStyles()
        {
            // Only the box style is checked, because all three styles are always created together.
            // The 1×1 texture gives the box a semi-transparent dark fill.
            if (m_boxStyle == null)
            {
                Texture2D bgTex = new Texture2D(1, 1);
                bgTex.SetPixel(0, 0, new Color(0.08f, 0.08f, 0.11f, 0.88f));
                bgTex.Apply();

                m_boxStyle = new GUIStyle(GUI.skin.box);
                m_boxStyle.normal.background = bgTex;

                m_headerStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold
                };
                m_headerStyle.normal.textColor = Color.white;

                // Rich text is enabled so that the color and bold tags in the body strings are
                // rendered rather than printed.
                m_bodyStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    richText = true
                };
                m_bodyStyle.normal.textColor = new Color(0.88f, 0.88f, 0.88f);
            }
        }
    }
}
