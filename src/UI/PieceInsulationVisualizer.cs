/*
 * Tints the structural building pieces near the local player with an emission color that runs from
 * red through yellow to green according to each piece's insulation factor in the thermal graph.
 * Update limits refreshes to every half second, or sooner when the player moves more than 2 m.
 * UpdateVisualizer gathers pieces within 25 m, registers missing nodes as it finds them, colors
 * the pieces, and then resets the emission on objects that dropped out of range.
 * m_highlightedObjects carries the tinted set from one refresh to the next, so ClearHighlights can
 * undo every tint when the setting turns off, the player is missing or dead, or the component is
 * disabled or destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingClimate.Features.Temperature;
using VikingClimate.Configuration;
using VikingClimate.Core;

namespace VikingClimate.UI;

public class PieceInsulationVisualizer : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and nulled in OnDestroy only while it still points at this component, so
    /// destroying an older instance leaves a newer one registered.
    /// </summary>
    private static PieceInsulationVisualizer s_instance;
    public static PieceInsulationVisualizer Instance => s_instance;

    /// <summary>
    /// Infinity makes the first distance check infinite, so the first enabled frame refreshes at
    /// once; ClearHighlights restores it for the same effect.
    /// </summary>
    private Vector3 m_lastPlayerPos = Vector3.positiveInfinity;

    /// <summary>
    /// Objects that currently carry a tint from this component.
    /// </summary>
    private readonly HashSet<GameObject> m_highlightedObjects = [];
    private readonly HashSet<GameObject> m_currentSet = [];
    /// <summary>
    /// Staging list, because a HashSet cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<GameObject> m_toRemove = [];
    /// <summary>
    /// Presized to 256 and reused on every query.
    /// </summary>
    private readonly List<Piece> m_candidatePieces = new List<Piece>(256);

    private const float QueryRadius = 25f;
    private const float UpdateInterval = 0.5f;

    // Refined matte color constants
    private static readonly Color ColorRed = new Color(0.9373f, 0.2667f, 0.2667f);    // #ef4444 (Red-500, dramatically mismatched/leaking)
    private static readonly Color ColorYellow = new Color(0.9608f, 0.6196f, 0.0431f); // #f59e0b (Amber-500, insufficiently insulated)
    private static readonly Color ColorGreen = new Color(0.1333f, 0.7725f, 0.3686f);  // #22c55e (Green-500, maximum insulation)

    private int m_emissionPropId;
    /// <summary>
    /// Seconds since the last refresh.
    /// </summary>
    private float m_updateTimer;

    private void Awake()
    {
        s_instance = this;
        m_emissionPropId = Shader.PropertyToID("_EmissionColor");

        if (ModConfig.HighlightPieceInsulation != null)
        {
            // Unsubscribed in OnDestroy.
            ModConfig.HighlightPieceInsulation.SettingChanged += OnSettingChanged;
        }
    }

    private void OnDestroy()
    {
        if (ModConfig.HighlightPieceInsulation != null)
        {
            ModConfig.HighlightPieceInsulation.SettingChanged -= OnSettingChanged;
        }
        ClearHighlights();
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private void OnDisable()
    {
        // Resets tints so that pieces do not stay lit while the component is inactive.
        ClearHighlights();
    }

    private void OnSettingChanged(object sender, System.EventArgs args)
    {
        if (!ModConfig.HighlightPieceInsulation.Value)
        {
            ClearHighlights();
        }
        else
        {
            // 999 exceeds UpdateInterval, so the next Update refreshes whether or not the player
            // has moved.
            m_updateTimer = 999f; // Force an update next frame
        }
    }

    private void Update()
    {
        if (ModConfig.HighlightPieceInsulation == null || !ModConfig.HighlightPieceInsulation.Value)
        {
            if (m_highlightedObjects.Count > 0)
            {
                ClearHighlights();
            }
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            if (m_highlightedObjects.Count > 0)
            {
                ClearHighlights();
            }
            return;
        }

        Vector3 currentPos = player.transform.position;

        // Increment update timer
        m_updateTimer += Time.deltaTime;
        // Example: moving 3 m within 0.1 s refreshes early, while standing still refreshes every
        // 0.5 s.
        float distMoved = Vector3.Distance(currentPos, m_lastPlayerPos);

        if (m_updateTimer >= UpdateInterval || distMoved > 2.0f)
        {
            m_updateTimer = 0f;
            m_lastPlayerPos = currentPos;
            UpdateVisualizer(currentPos);
        }
    }

    private void UpdateVisualizer(Vector3 center)
    {
        m_currentSet.Clear();
        m_candidatePieces.Clear();
        
        // Query pieces in a 25m radius. Absolutely 0 allocations.
        Piece.GetAllPiecesInRadius(center, QueryRadius, m_candidatePieces);

        float globalAmbient = SurvivalManager.CurrentState.Breakdown.OutdoorAmbient;
        // An OutdoorAmbient of exactly 0 falls back to AmbientTemperature.
        if (globalAmbient == 0f)
        {
            globalAmbient = SurvivalManager.CurrentState.AmbientTemperature;
        }

        for (int i = 0; i < m_candidatePieces.Count; i++)
        {
            Piece piece = m_candidatePieces[i];
            if (piece == null || piece.gameObject == null) continue;

            // Only highlight actual structural walls, floors, and roofs (exclude tapestries, beds, etc.)
            if (!ThermalGraphManager.IsStructuralPiece(piece)) continue;

            int instId = piece.gameObject.GetInstanceID();
            // Missing or null nodes are registered here; if registration still returns null, the
            // piece is skipped below.
            if (!ThermalGraphManager.Instance.TryGetNode(instId, out var node) || node == null)
            {
                // Lazy registration if missing
                node = ThermalGraphManager.Instance.RegisterPiece(piece, globalAmbient, false);
            }

            if (node != null)
            {
                // Synchronous lazy evaluation for accurate color rendering
                if (node.CoverPercentage <= 0.001f && !node.UnderRoof)
                {
                    ThermalGraphManager.UpdateNodeCoverAndRoof(node);
                }

                Color targetColor = GetInsulationColor(node.InsulationFactor);
                GameObject go = piece.gameObject;

                SetPieceHighlight(go, targetColor);
                // Recorded here so that the cleanup below keeps this object's tint.
                m_currentSet.Add(go);
            }
        }

        // Clean up highlights that are no longer relevant or out of query radius
        m_toRemove.Clear();
        // Objects tinted on the previous refresh but not on this one get their emission reset.
        foreach (var go in m_highlightedObjects)
        {
            if (go != null && !m_currentSet.Contains(go))
            {
                ResetPieceHighlight(go);
                m_toRemove.Add(go);
            }
        }

        for (int i = 0; i < m_toRemove.Count; i++)
        {
            m_highlightedObjects.Remove(m_toRemove[i]);
        }

        // Clear any newly destroyed GameObjects from the tracked set
        m_highlightedObjects.RemoveWhere(go => go == null);

        // Update tracked highlighted objects
        foreach (var go in m_currentSet)
        {
            m_highlightedObjects.Add(go);
        }
    }

    /// <summary>
    /// Example: t 0.25 gives frac 0.5, halfway between red and yellow; t 0.75 lands halfway between
    /// yellow and green. Inputs outside 0..1 are clamped, and the 0.85 multiply scales all four
    /// channels, alpha included.
    /// </summary>
    public static Color GetInsulationColor(float t)
    {
        t = Mathf.Clamp01(t);
        Color baseColor;
        if (t < 0.5f)
        {
            // 0.0 to 0.5: Red to Yellow (dramatically mismatched to insufficiently insulated)
            float frac = t / 0.5f;
            baseColor = Color.Lerp(ColorRed, ColorYellow, frac);
        }
        else
        {
            // 0.5 to 1.0: Yellow to Green (insufficiently insulated to maximum insulation)
            float frac = (t - 0.5f) / 0.5f;
            baseColor = Color.Lerp(ColorYellow, ColorGreen, frac);
        }

        // Multiply by 0.85 intensity for neat, non-garish, non-glowing matting
        return baseColor * 0.85f;
    }

    private void SetPieceHighlight(GameObject go, Color color)
    {
        if (go == null || MaterialMan.instance == null) return;

        try
        {
            // Any exception is swallowed, so one failing piece does not stop the loop in
            // UpdateVisualizer.
            MaterialMan.instance.SetValue(go, m_emissionPropId, color, true);
        }
        catch
        {
            // Failsafe if material properties are temporarily unavailable
        }
    }

    private void ResetPieceHighlight(GameObject go)
    {
        if (go == null || MaterialMan.instance == null) return;

        try
        {
            MaterialMan.instance.ResetValue(go, m_emissionPropId);
        }
        catch
        {
            // Failsafe if material properties are temporarily unavailable
        }
    }

    /// <summary>
    /// Resets emission only while MaterialMan exists, but empties every collection regardless, and
    /// restores infinity so that the next enabled frame rebuilds.
    /// </summary>
    public void ClearHighlights()
    {
        if (MaterialMan.instance != null)
        {
            foreach (var go in m_highlightedObjects)
            {
                if (go != null)
                {
                    ResetPieceHighlight(go);
                }
            }
        }
        
        m_highlightedObjects.Clear();
        m_currentSet.Clear();
        m_toRemove.Clear();
        m_candidatePieces.Clear();
        m_lastPlayerPos = Vector3.positiveInfinity;
    }
}
