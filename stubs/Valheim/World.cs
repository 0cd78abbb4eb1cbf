// Stand-in for the game's world state (EnvMan, EnvSetup, WorldGenerator, Heightmap, ZoneSystem):
// time of day, the current weather and wind, biomes per region, terrain chunks and global keys,
// all set by the host; the day fraction advances with frame time.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A weather setup.</summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isCold;
    /// <summary>Wind range of this weather (0..1); the wind is set to its middle when the weather is picked.</summary>
    public float m_windMin;
    public float m_windMax = 0.5f;

    public EnvSetup()
    {
    }

    public EnvSetup(string name, bool isWet = false, bool isCold = false, bool isFreezing = false, float windMin = 0f, float windMax = 0.5f)
    {
        m_name = name;
        m_isWet = isWet;
        m_isCold = isCold;
        m_isFreezing = isFreezing;
        m_windMin = windMin;
        m_windMax = windMax;
    }
}

/// <summary>
/// Time of day, weather and wind. Starts at noon in "Clear" weather; a day lasts m_dayLengthSec
/// seconds of frame time (0 stops the clock).
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_dayLengthSec = 1200f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    private float m_dayFraction = 0.5f;
    private EnvSetup m_currentEnv;
    private float m_windIntensity;

    protected virtual void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            m_environments.Add(new EnvSetup("Clear", windMin: 0.1f, windMax: 0.4f));
            m_environments.Add(new EnvSetup("Rain", isWet: true, windMin: 0.3f, windMax: 0.6f));
            m_environments.Add(new EnvSetup("ThunderStorm", isWet: true, windMin: 0.6f, windMax: 1f));
            m_environments.Add(new EnvSetup("Snow", isCold: true, windMin: 0.2f, windMax: 0.5f));
            m_environments.Add(new EnvSetup("SnowStorm", isWet: true, isFreezing: true, windMin: 0.7f, windMax: 1f));
            m_environments.Add(new EnvSetup("Mist", windMin: 0f, windMax: 0.2f));
        }
        SetEnvironment(m_environments[0]);
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    protected virtual void Update()
    {
        if (m_dayLengthSec > 0f)
        {
            m_dayFraction = (m_dayFraction + Time.deltaTime / m_dayLengthSec) % 1f;
        }
    }

    /// <summary>0 = midnight, 0.25 = morning, 0.5 = noon, 0.75 = evening.</summary>
    public float GetDayFraction()
    {
        return m_dayFraction;
    }

    /// <summary>Host API: sets the time of day (wrapped into 0..1).</summary>
    public void SetDayFraction(float fraction)
    {
        m_dayFraction = ((fraction % 1f) + 1f) % 1f;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public EnvSetup GetEnv(string name)
    {
        return m_environments.Find(e => string.Equals(e.m_name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Host API: makes the named weather current; false if it is unknown.</summary>
    public bool SetEnvironment(string name)
    {
        EnvSetup env = GetEnv(name);
        if (env == null)
        {
            return false;
        }
        SetEnvironment(env);
        return true;
    }

    /// <summary>Host API: makes the weather current (adding it to the list if new).</summary>
    public void SetEnvironment(EnvSetup env)
    {
        if (env == null)
        {
            return;
        }
        if (!m_environments.Contains(env))
        {
            m_environments.Add(env);
        }
        m_currentEnv = env;
        m_windIntensity = Mathf.Clamp01((env.m_windMin + env.m_windMax) * 0.5f);
    }

    /// <summary>0 (calm) .. 1 (storm).</summary>
    public float GetWindIntensity()
    {
        return m_windIntensity;
    }

    /// <summary>Host API: overrides the wind (0..1) until the weather changes.</summary>
    public void SetWindIntensity(float intensity)
    {
        m_windIntensity = Mathf.Clamp01(intensity);
    }
}

/// <summary>
/// Biomes and terrain height: a default biome and height, plus circular regions (by x/z distance)
/// that override them; the last added region that holds a point wins.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Meadows;
    public float m_defaultHeight = 30f;
    private readonly List<Region> m_regions = new List<Region>();

    private struct Region
    {
        public Vector3 m_center;
        public float m_radius;
        public Heightmap.Biome m_biome;
        public float m_height;
    }

    /// <summary>Host API: makes a new generator the current one.</summary>
    public static WorldGenerator Initialize(Heightmap.Biome defaultBiome = Heightmap.Biome.Meadows, float defaultHeight = 30f)
    {
        instance = new WorldGenerator { m_defaultBiome = defaultBiome, m_defaultHeight = defaultHeight };
        return instance;
    }

    /// <summary>Host API: a circular region of another biome (terrain height defaults to the world's).</summary>
    public void AddBiomeRegion(Vector3 center, float radius, Heightmap.Biome biome, float height = float.NaN)
    {
        m_regions.Add(new Region { m_center = center, m_radius = radius, m_biome = biome, m_height = height });
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetBiome(point.x, point.z);
    }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        for (int i = m_regions.Count - 1; i >= 0; i--)
        {
            if (Inside(m_regions[i], wx, wy))
            {
                return m_regions[i].m_biome;
            }
        }
        return m_defaultBiome;
    }

    public float GetHeight(float wx, float wy)
    {
        for (int i = m_regions.Count - 1; i >= 0; i--)
        {
            if (Inside(m_regions[i], wx, wy) && !float.IsNaN(m_regions[i].m_height))
            {
                return m_regions[i].m_height;
            }
        }
        return m_defaultHeight;
    }

    private static bool Inside(Region region, float wx, float wy)
    {
        float dx = wx - region.m_center.x;
        float dz = wy - region.m_center.z;
        return dx * dx + dz * dz <= region.m_radius * region.m_radius;
    }
}

/// <summary>
/// A square terrain chunk m_width wide around its position, of one biome. FindBiome asks the chunk
/// under a point, then the world generator.
/// </summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public Biome m_biome = Biome.Meadows;
    public float m_width = 64f;

    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    protected virtual void Awake()
    {
        s_heightmaps.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public Biome GetBiome(Vector3 point)
    {
        return m_biome;
    }

    public bool IsPointInside(Vector3 point)
    {
        Vector3 center = transform.position;
        float half = m_width * 0.5f;
        return Mathf.Abs(point.x - center.x) <= half && Mathf.Abs(point.z - center.z) <= half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap != null && heightmap.IsPointInside(point))
            {
                return heightmap;
            }
        }
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        if (heightmap != null)
        {
            return heightmap.GetBiome(point);
        }
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }
}

/// <summary>The world's global keys (case-insensitive).</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    public bool GetGlobalKey(string name)
    {
        return name != null && m_globalKeys.Contains(name);
    }

    public void SetGlobalKey(string name)
    {
        if (!string.IsNullOrEmpty(name))
        {
            m_globalKeys.Add(name);
        }
    }

    public void RemoveGlobalKey(string name)
    {
        if (name != null)
        {
            m_globalKeys.Remove(name);
        }
    }
}
