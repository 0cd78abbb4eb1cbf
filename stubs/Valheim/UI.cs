// Stand-in for the game's screen-side singletons (Hud, Minimap, GameCamera, HeatDistortImageEffect,
// MaterialMan, Chat, TextInput, Console, MessageHud, Localization): each registers itself in Awake;
// the Hud builds its "hudroot" child, MaterialMan records the property values set per object so a
// host can read highlights, and the input-focus flags are plain host-settable state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_gpRoot;
    public TMP_Text m_healthText;
    public TMP_Text m_gpName;
    public TMP_Text m_actionName;

    /// <summary>Host-settable: the player hid the HUD.</summary>
    public bool m_userHidden;

    /// <summary>Registers the Hud and builds its root object, "hudroot".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot", typeof(RectTransform));
            m_rootObject.transform.SetParent(transform, false);
            m_rootObject.layer = gameObject.layer;
        }
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    public static bool IsUserHidden()
    {
        return instance != null && instance.m_userHidden;
    }

    public bool IsVisible()
    {
        return m_rootObject != null && m_rootObject.activeInHierarchy && !m_userHidden;
    }
}

/// <summary>The minimap; m_smallRoot is the small corner map (200 x 200, top-right anchored).</summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public GameObject m_smallRoot;

    protected virtual void Awake()
    {
        instance = this;
        if (m_smallRoot == null)
        {
            m_smallRoot = new GameObject("small", typeof(RectTransform));
            m_smallRoot.transform.SetParent(transform, false);
            RectTransform rect = m_smallRoot.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.sizeDelta = new Vector2(200f, 200f);
            rect.anchoredPosition = new Vector2(-10f, -10f);
        }
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }
}

/// <summary>The game camera; its heat-shimmer effect is added (disabled) in Awake.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public HeatDistortImageEffect m_heatDistortImageEffect;

    protected virtual void Awake()
    {
        instance = this;
        if (m_heatDistortImageEffect == null)
        {
            m_heatDistortImageEffect = gameObject.AddComponent<HeatDistortImageEffect>();
            m_heatDistortImageEffect.enabled = false;
        }
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }
}

/// <summary>A screen heat shimmer of strength m_intensity (0..1) while enabled.</summary>
public class HeatDistortImageEffect : MonoBehaviour
{
    public float m_intensity;
}

/// <summary>
/// Per-object shader property overrides: SetValue records a value for (object, property id) and
/// ResetValue removes it; the host reads them back with TryGetValue / GetValues.
/// </summary>
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    private readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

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

    public void SetValue(GameObject go, int nameId, Color value, bool propagate = true)
    {
        if (go == null)
        {
            return;
        }
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> props))
        {
            props = new Dictionary<int, Color>();
            m_values[go] = props;
        }
        props[nameId] = value;
    }

    public void ResetValue(GameObject go, int nameId)
    {
        if (go != null && m_values.TryGetValue(go, out Dictionary<int, Color> props))
        {
            props.Remove(nameId);
            if (props.Count == 0)
            {
                m_values.Remove(go);
            }
        }
    }

    /// <summary>Host API: the value set for (object, property id), if any.</summary>
    public bool TryGetValue(GameObject go, int nameId, out Color value)
    {
        value = default;
        return go != null && m_values.TryGetValue(go, out Dictionary<int, Color> props) && props.TryGetValue(nameId, out value);
    }

    /// <summary>Host API: every object that currently has the property set.</summary>
    public List<GameObject> GetObjectsWithValue(int nameId)
    {
        var result = new List<GameObject>();
        foreach (KeyValuePair<GameObject, Dictionary<int, Color>> pair in m_values)
        {
            if (pair.Key != null && pair.Value.ContainsKey(nameId))
            {
                result.Add(pair.Key);
            }
        }
        return result;
    }
}

/// <summary>The chat window; m_hasFocus is host-set.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_hasFocus;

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

    public bool HasFocus()
    {
        return m_hasFocus;
    }
}

/// <summary>The text-entry popup; s_visible is host-set.</summary>
public class TextInput : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible()
    {
        return s_visible;
    }
}

/// <summary>The in-game console; s_visible is host-set. Global namespace, like the game's.</summary>
public class Console : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible()
    {
        return s_visible;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}

/// <summary>
/// Replaces "$token" words by their registered translation; unregistered tokens are left as they
/// are.
/// </summary>
public class Localization
{
    public static Localization instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        var result = new System.Text.StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                {
                    end++;
                }
                string word = text.Substring(i + 1, end - i - 1);
                if (word.Length > 0 && m_translations.TryGetValue(word, out string translated))
                {
                    result.Append(translated);
                }
                else
                {
                    result.Append(text, i, end - i);
                }
                i = end;
            }
            else
            {
                result.Append(text[i]);
                i++;
            }
        }
        return result.ToString();
    }
}
