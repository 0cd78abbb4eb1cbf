// Stand-in for the game's building pieces (Piece, WearNTear, Fireplace, Smelter, Door, Bed and the
// plain piece kinds), its effect areas (EffectArea) and its ray-based cover test (Cover): pieces
// and areas keep static lists of the live ones, fires burn fuel kept in their ZDO and switch their
// heat area with it, and cover counts how many of a fixed set of rays around a point are blocked.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_waterPiece;

    private long m_creator;
    private bool m_placed;

    public enum ComfortGroup
    {
        None = 0,
        Fire = 1,
        Bed = 2,
        Banner = 3,
        Chair = 4,
        Table = 5,
        Carpet = 6,
    }

    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
    }

    protected virtual void Awake()
    {
        s_allPieces.Add(this);
        if (GetComponent<ZNetView>() == null)
        {
            gameObject.AddComponent<ZNetView>();
        }
    }

    protected virtual void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>Adds every live piece within the radius of the point (the list is not cleared).</summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    /// <summary>As GetAllPiecesInRadius, only pieces that give comfort.</summary>
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.m_comfort > 0 && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public int GetComfort()
    {
        return m_comfort;
    }

    /// <summary>The piece has just been built in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced()
    {
        m_placed = true;
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
    }
}

public class WearNTear : MonoBehaviour
{
    public MaterialType m_materialType;
    public bool m_supports = true;
    public ZNetView m_nview;

    public enum MaterialType
    {
        Wood = 0,
        Stone = 1,
        Iron = 2,
        HardWood = 3,
        Marble = 4,
        Ashstone = 5,
        ElderWood = 7,
    }

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null)
        {
            m_nview = gameObject.AddComponent<ZNetView>();
        }
    }

    /// <summary>The engine's destroy message for the piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        m_nview = null;
    }
}

/// <summary>
/// A fire. Its fuel and on/off state live in the ZDO (ZDOVars.s_fuel, ZDOVars.s_state); it burns
/// one fuel per m_secPerFuel seconds, and its "_enabled" child (holding a heat EffectArea made in
/// Awake) is active only while it burns.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 300f;
    public bool m_infiniteFuel;
    public float m_heatRadius = 3f;
    public GameObject m_enabledObject;
    public ZNetView m_nview;

    private bool m_wasBurning;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null)
        {
            m_nview = gameObject.AddComponent<ZNetView>();
        }
        if (m_nview.IsValid() && !m_nview.GetZDO().HasFloat(ZDOVars.s_fuel))
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
        if (m_enabledObject == null)
        {
            m_enabledObject = new GameObject("_enabled");
            m_enabledObject.transform.SetParent(transform, false);
            EffectArea heat = m_enabledObject.AddComponent<EffectArea>();
            heat.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
            heat.m_radius = m_heatRadius;
        }
        UpdateState();
    }

    protected virtual void Update()
    {
        if (!m_nview.IsValid())
        {
            return;
        }
        if (IsBurning() && !m_infiniteFuel)
        {
            float fuel = GetFuel();
            SetFuel(Mathf.Max(0f, fuel - Time.deltaTime / Mathf.Max(0.001f, m_secPerFuel)));
        }
        if (IsBurning() != m_wasBurning)
        {
            UpdateState();
        }
    }

    public bool IsBurning()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        bool on = zdo.GetInt(ZDOVars.s_state, 1) == 1;
        return on && (m_infiniteFuel || zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f);
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    /// <summary>Host API: sets the fuel (0..m_maxFuel) and refreshes the burning state.</summary>
    public void SetFuel(float fuel)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
        if (IsBurning() != m_wasBurning)
        {
            UpdateState();
        }
    }

    /// <summary>Host API: switches the fire on or off (state 1/0 in the ZDO).</summary>
    public void SetOn(bool on)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_state, on ? 1 : 0);
        UpdateState();
    }

    /// <summary>Shows the burning parts (and their heat area) only while the fire burns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState()
    {
        bool burning = IsBurning();
        m_wasBurning = burning;
        if (m_enabledObject != null)
        {
            m_enabledObject.SetActive(burning);
        }
    }
}

public class Windmill : MonoBehaviour
{
}

/// <summary>A smelter: active while it has fuel and ore (or needs none), read from its ZDO.</summary>
public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
    public Windmill m_windmill;
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null)
        {
            m_nview = gameObject.AddComponent<ZNetView>();
        }
    }

    public bool IsActive()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        bool fuelMet = m_maxFuel == 0 || zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f;
        bool oreMet = m_maxOre == 0 || zdo.GetInt(ZDOVars.s_queued, 0) > 0;
        return fuelMet && oreMet;
    }
}

/// <summary>
/// A door: state 0 is closed, 1/-1 open (kept in the ZDO). m_doorObject (the panel with its
/// collider) is active only while closed.
/// </summary>
public class Door : MonoBehaviour
{
    public GameObject m_doorObject;
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null)
        {
            m_nview = gameObject.AddComponent<ZNetView>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(int state)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_state, state);
        }
        if (m_doorObject != null)
        {
            m_doorObject.SetActive(state == 0);
        }
    }
}

/// <summary>
/// A bed: the player sleeps in it if it is under a roof and a burning fire is near; using it makes
/// it the player's current (spawn) bed.
/// </summary>
public class Bed : MonoBehaviour
{
    public float m_fireRadius = 8f;
    private Player m_owner;

    public bool IsCurrent()
    {
        return m_owner != null && m_owner == Player.m_localPlayer;
    }

    /// <summary>Host API: makes the bed the player's current bed.</summary>
    public void SetOwner(Player player)
    {
        m_owner = player;
    }

    /// <summary>Lying down: needs a roof and a fire; on success the player sleeps here.</summary>
    public bool Interact(Player human)
    {
        if (human == null)
        {
            return false;
        }
        Cover.GetCoverForPoint(transform.position + Vector3.up * 0.5f, out float _, out bool underRoof);
        if (!underRoof)
        {
            human.Message(MessageHud.MessageType.Center, "$msg_bedneedroof");
            return false;
        }
        if (!CheckFire(human))
        {
            return false;
        }
        SetOwner(human);
        human.m_inBed = true;
        human.SetSleeping(true);
        return true;
    }

    /// <summary>Host API: the player gets up.</summary>
    public void WakeUp(Player human)
    {
        if (human == null)
        {
            return;
        }
        human.m_inBed = false;
        human.SetSleeping(false);
    }

    /// <summary>True when a burning fireplace is within m_fireRadius; otherwise tells the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckFire(Player human)
    {
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(transform.position, m_fireRadius, pieces);
        foreach (Piece piece in pieces)
        {
            Fireplace fire = piece.GetComponent<Fireplace>();
            if (fire != null && fire.IsBurning())
            {
                return true;
            }
        }
        human.Message(MessageHud.MessageType.Center, "$msg_bednofire");
        return false;
    }
}

public class Chair : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
}

public class StationExtension : MonoBehaviour
{
}

public class Sign : MonoBehaviour
{
}

public class ItemStand : MonoBehaviour
{
}

public class Plant : MonoBehaviour
{
}

public class CookingStation : MonoBehaviour
{
}

public class Fermenter : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour
{
}

/// <summary>
/// An area with effects (heat, fire, ...) around its position, m_radius wide. Only areas whose
/// object is active count for IsPointInsideArea.
/// </summary>
public class EffectArea : MonoBehaviour
{
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 3f;

    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
    }

    protected virtual void Awake()
    {
        s_allAreas.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static List<EffectArea> GetAllAreas()
    {
        return s_allAreas;
    }

    /// <summary>The first active area of the type whose sphere (grown by radius) holds the point, or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.enabled || !area.gameObject.activeInHierarchy || (area.m_type & type) == 0)
            {
                continue;
            }
            if (Vector3.Distance(p, area.transform.position) <= area.m_radius + radius)
            {
                return area;
            }
        }
        return null;
    }
}

/// <summary>
/// Cover around a point: rays go out from the point (raised by offset) straight up, in 8
/// horizontal and 8 upward-slanted directions; the cover is the share of rays blocked within
/// s_rayLength, and underRoof is whether the upward ray is blocked.
/// </summary>
public static class Cover
{
    public static float s_rayLength = 8f;
    private static Vector3[] s_rays;

    private static Vector3[] Rays
    {
        get
        {
            if (s_rays == null)
            {
                var rays = new List<Vector3> { Vector3.up };
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI * 2f / 8f;
                    var flat = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    rays.Add(flat);
                    rays.Add((flat + Vector3.up).normalized);
                }
                s_rays = rays.ToArray();
            }
            return s_rays;
        }
    }

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        Vector3 origin = startPos + Vector3.up * offset;
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        Vector3[] rays = Rays;
        int blocked = 0;
        underRoof = false;
        for (int i = 0; i < rays.Length; i++)
        {
            if (Physics.Raycast(origin, rays[i], s_rayLength, mask, QueryTriggerInteraction.Ignore))
            {
                blocked++;
                if (i == 0)
                {
                    underRoof = true;
                }
            }
        }
        coverPercentage = (float)blocked / rays.Length;
    }
}
