// Stand-in for the game's status effects (StatusEffect, SE_Stats, SE_Rested, SE_Cozy, SEMan, ObjectDB)
// and its stable string hash: effects are kept per character by name hash, their time is ticked by
// SEMan.Update, and effects added by hash are copied from a host-fillable registry that already
// knows the game's own environment effects (Wet, Cold, Freezing, Resting, Rested, CampFire, Burning).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A deterministic string hash (32-bit FNV-1a over the UTF-16 code units), independent of any game
/// state, so it can run in static field initialisers.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            if (str != null)
            {
                for (int i = 0; i < str.Length; i++)
                {
                    hash ^= str[i];
                    hash *= 16777619u;
                }
            }
            return (int)hash;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    /// <summary>Display name (a localisation token or plain text).</summary>
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    /// <summary>Seconds the effect lasts; 0 or less means until removed.</summary>
    public float m_ttl;
    /// <summary>Seconds since the effect was added or last reset.</summary>
    public float m_time;
    protected Character m_character;

    /// <summary>The hash of the object's name ("Wet", "Cold", ...), or of m_name when the object has none.</summary>
    public int NameHash()
    {
        string key = !string.IsNullOrEmpty(name) ? name : m_name;
        return key.GetStableHashCode();
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    public virtual void Stop()
    {
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    /// <summary>
    /// A fresh instance of the same type with every field declared below UnityEngine.Object copied,
    /// and the same object name. The manager puts copies on characters, never the template itself.
    /// </summary>
    public StatusEffect Clone()
    {
        Type type = GetType();
        var copy = (StatusEffect)Activator.CreateInstance(type, true);
        for (Type t = type; t != null && t != typeof(ScriptableObject) && t != typeof(UnityEngine.Object); t = t.BaseType)
        {
            foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(copy, field.GetValue(this));
            }
        }
        copy.name = name;
        copy.m_time = 0f;
        copy.m_character = null;
        return copy;
    }
}

public class SE_Stats : StatusEffect
{
    /// <summary>Damage modifiers the effect grants while active.</summary>
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

/// <summary>
/// Rested: lasts a base time plus a bonus for each comfort level above 1 at the moment it is added.
/// </summary>
public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;
    /// <summary>How far around a position comfort pieces are counted.</summary>
    public static float s_comfortRadius = 10f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        int comfort = character is Player player ? CalculateComfortLevel(player) : 1;
        m_ttl = m_baseTTL + m_TTLPerComfortLevel * Mathf.Max(0, comfort - 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(Player player)
    {
        if (player == null)
        {
            return 1;
        }
        return CalculateComfortLevel(player.InShelter(), player.transform.position);
    }

    /// <summary>
    /// 1, plus 1 for shelter, plus the comfort of nearby comfort pieces when sheltered: in each
    /// comfort group only the best piece counts, and ungrouped pieces count once per name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (!inShelter)
        {
            return comfort;
        }
        comfort += 1;

        var pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, s_comfortRadius, pieces);
        var bestPerGroup = new Dictionary<Piece.ComfortGroup, int>();
        var seenNames = new HashSet<string>();
        foreach (Piece piece in pieces)
        {
            int value = piece.GetComfort();
            if (piece.m_comfortGroup != Piece.ComfortGroup.None)
            {
                if (!bestPerGroup.TryGetValue(piece.m_comfortGroup, out int best) || value > best)
                {
                    bestPerGroup[piece.m_comfortGroup] = value;
                }
            }
            else if (seenNames.Add(piece.m_name ?? ""))
            {
                comfort += value;
            }
        }
        foreach (int value in bestPerGroup.Values)
        {
            comfort += value;
        }
        return comfort;
    }
}

/// <summary>
/// Resting: once it has lasted m_delay seconds it puts Rested on its character.
/// </summary>
public class SE_Cozy : SE_Stats
{
    public float m_delay = 20f;
    public string m_statusEffect = "Rested";
    private bool m_gaveRested;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
        m_gaveRested = false;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_gaveRested && m_time >= m_delay && m_character != null)
        {
            m_gaveRested = true;
            m_character.GetSEMan()?.AddStatusEffect(m_statusEffect.GetStableHashCode(), true);
        }
    }
}

/// <summary>
/// The status effects known by name hash. Starts with the game's environment effects; the host can
/// register more (e.g. a frost-resistance mead) with Register.
/// </summary>
public class ObjectDB
{
    private static ObjectDB s_instance;
    private readonly Dictionary<int, StatusEffect> m_statusEffects = new Dictionary<int, StatusEffect>();

    public static ObjectDB instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new ObjectDB();
            }
            return s_instance;
        }
    }

    public ObjectDB()
    {
        Register(Make<StatusEffect>("Wet", "$se_wet_name", 60f));
        Register(Make<SE_Stats>("Cold", "$se_cold_name", 0f));
        Register(Make<SE_Stats>("Freezing", "$se_freezing_name", 0f));
        Register(Make<SE_Cozy>("Resting", "$se_resting_name", 0f));
        Register(Make<SE_Rested>("Rested", "$se_rested_name", 0f));
        Register(Make<StatusEffect>("CampFire", "$se_campfire_name", 0f));
        Register(Make<StatusEffect>("Burning", "$se_burning_name", 5f));
    }

    /// <summary>Host API: a plain effect of type T named <paramref name="effectName"/>.</summary>
    public static T Make<T>(string effectName, string displayName = null, float ttl = 0f) where T : StatusEffect, new()
    {
        var effect = new T();
        effect.name = effectName;
        effect.m_name = displayName ?? effectName;
        effect.m_ttl = ttl;
        return effect;
    }

    /// <summary>Host API: makes the effect known by its NameHash (replacing one of the same name).</summary>
    public StatusEffect Register(StatusEffect effect)
    {
        if (effect != null)
        {
            m_statusEffects[effect.NameHash()] = effect;
        }
        return effect;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.TryGetValue(nameHash, out StatusEffect effect) ? effect : null;
    }
}

/// <summary>
/// One character's status effects.
/// </summary>
public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();

    private Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>Adds the registered effect with this name hash (a copy), or refreshes the one already there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short customDuration = 0)
    {
        if (nameHash == 0)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect template = ObjectDB.instance.GetStatusEffect(nameHash);
        if (template == null)
        {
            return null;
        }
        return AddStatusEffect(template, resetTime, itemLevel, skillLevel, customDuration);
    }

    /// <summary>Adds a copy of the effect, or refreshes the one of the same name already there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short customDuration = 0)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect instance = statusEffect.Clone();
        if (customDuration > 0)
        {
            instance.m_ttl = customDuration;
        }
        m_statusEffects.Add(instance);
        instance.Setup(m_character);
        return instance;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i].NameHash() == nameHash)
            {
                return m_statusEffects[i];
            }
        }
        return null;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return RemoveStatusEffect(GetStatusEffect(nameHash), quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se))
        {
            return false;
        }
        se.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            RemoveStatusEffect(se, quiet);
        }
    }

    /// <summary>Ticks every effect's time and drops the ones whose time has run out.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (!m_statusEffects.Contains(se))
            {
                continue;
            }
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                RemoveStatusEffect(se, false);
            }
        }
    }
}
