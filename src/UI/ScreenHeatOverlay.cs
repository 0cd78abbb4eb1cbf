using VikingClimate.Configuration;
using VikingClimate.Core;
using UnityEngine;
using UnityEngine.UI;

namespace VikingClimate.UI;

/// <summary>
/// A warm vignette plus camera heat distortion, faded in as body warmth rises above the configured
/// start temperature.
/// </summary>
public class ScreenHeatOverlay : MonoBehaviour
{
    private static ScreenHeatOverlay _instance;
    private static Sprite _vignetteSprite;

    private Image _overlayImage;
    private float _currentAlpha = 0f;
    private float _currentCameraDistort = 0f;
    /// <summary>Whether this overlay turned the camera effect on; only then does it turn it off.</summary>
    private bool _drivesCameraDistort;

    public static void AttachToHud(Hud hud)
    {
        if (hud == null)
        {
            return;
        }

        // Only one overlay exists. Repeated calls reactivate it instead of adding another.
        if (_instance != null && _instance.gameObject != null)
        {
            if (!_instance.gameObject.activeSelf)
            {
                _instance.gameObject.SetActive(true);
            }
            return;
        }

        Transform target = hud.m_rootObject != null ? hud.m_rootObject.transform : hud.transform;
        if (target == null)
        {
            return;
        }

        GameObject go = new GameObject("VikingClimate_ScreenHeatOverlay", typeof(RectTransform));
        go.transform.SetParent(target, false);

        go.layer = hud.m_rootObject != null ? hud.m_rootObject.layer : LayerMask.NameToLayer("UI");

        _instance = go.AddComponent<ScreenHeatOverlay>();
        _instance.Init();
        VikingClimatePlugin.Log.LogInfo($"[ScreenHeatOverlay] Attached atmospheric heat haze and distortion to '{target.name}'.");
    }

    private void Init()
    {
        RectTransform rt = GetComponent<RectTransform>();
        if (rt == null)
        {
            return;
        }

        rt.localScale = Vector3.one;
        rt.localRotation = Quaternion.identity;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        rt.SetAsFirstSibling(); // Renders at absolute back of UI overlay elements

        _overlayImage = gameObject.AddComponent<Image>();
        _overlayImage.sprite = GetHeatVignetteSprite();
        _overlayImage.type = Image.Type.Simple;
        _overlayImage.color = new Color(1f, 0.85f, 0.65f, 0f);
        _overlayImage.raycastTarget = false;
        _overlayImage.enabled = false; // startup hidden
    }

    private void Update()
    {
        bool isDisabled = !ModConfig.ModEnabled.Value || !ModConfig.EnableScreenVignettes.Value || _overlayImage == null;

        Player player = Player.m_localPlayer;
        // ResetEffects zeroes the fade state at once, so the tint and distortion vanish without
        // fading out, and the camera effect this overlay drove is turned off.
        if (isDisabled || player == null || player.IsDead() || Hud.IsUserHidden())
        {
            ResetEffects();
            return;
        }

        float warmth = SurvivalManager.CurrentState.BodyWarmth;
        float startTemp = ModConfig.HeatVignetteStartTemp.Value;
        float maxAlpha = ModConfig.HeatVignetteMaxAlpha.Value;

        float targetAlpha = 0f;
        float targetCameraDistort = 0f;

        if (warmth > startTemp && maxAlpha > 0f)
        {
            // Map up to warm temp limit
            float maxTemp = 55f;
            // Example: start 40 gives t = (warmth - 40) / 15. At warmth 47.5, t is 0.5, alpha is
            // halfway between 0.015 and maxAlpha, and distortion is 0.175, before the flicker
            // below. Max(0.1, …) keeps the divisor positive for a start of 55 or above.
            float t = Mathf.Clamp01((warmth - startTemp) / Mathf.Max(0.1f, maxTemp - startTemp));
            
            // Gentle ambient non-obstructive warmth tint
            targetAlpha = Mathf.Lerp(0.015f, maxAlpha, t);

            // Camera distortion shimmer, from 0.05 to 0.30 across the range
            targetCameraDistort = Mathf.Lerp(0.05f, 0.30f, t);

            // Flicker when extreme overheating
            if (warmth > 44f)
            {
                // The flicker is ±15% of maxAlpha with a period of about 3.1 s, and distortion
                // gets half of it.
                float flicker = Mathf.Sin(Time.time * 2.0f) * (maxAlpha * 0.15f);
                targetAlpha += flicker;
                targetCameraDistort += flicker * 0.5f;
            }
        }

        // Smooth interpolation springing
        _currentAlpha = Mathf.MoveTowards(_currentAlpha, targetAlpha, Time.deltaTime * 0.35f);
        // Distortion moves at most 0.4 per second, so 0 to 0.3 takes 0.75 s.
        _currentCameraDistort = Mathf.MoveTowards(_currentCameraDistort, targetCameraDistort, Time.deltaTime * 0.4f);

        if (_overlayImage != null)
        {
            if (_currentAlpha > 0.003f)
            {
                _overlayImage.enabled = true;
                _overlayImage.color = new Color(1f, 0.85f, 0.65f, _currentAlpha);
            }
            else
            {
                _overlayImage.enabled = false;
            }
        }

        // This runs every frame, even with the tint hidden, so the camera effect follows the faded
        // value down to zero.
        UpdateCameraDistortion(_currentCameraDistort);
    }

    /// <summary>
    /// Writes the effect held by GameCamera every frame. Above 0.005 it is enabled with intensity
    /// clamped to 0..1; at or below that, once, its intensity is zeroed and it is disabled, after
    /// which the game's own use of the effect is left alone.
    /// </summary>
    private void UpdateCameraDistortion(float intensity)
    {
        GameCamera cam = GameCamera.instance;
        if (cam == null || cam.m_heatDistortImageEffect == null)
        {
            return;
        }

        HeatDistortImageEffect effect = cam.m_heatDistortImageEffect;

        if (intensity > 0.005f)
        {
            if (!effect.enabled)
            {
                effect.enabled = true;
            }
            effect.m_intensity = Mathf.Clamp01(intensity);
            _drivesCameraDistort = true;
        }
        else if (_drivesCameraDistort)
        {
            effect.m_intensity = 0f;
            if (effect.enabled)
            {
                effect.enabled = false;
            }
            _drivesCameraDistort = false;
        }
    }

    private void ResetEffects()
    {
        _currentAlpha = 0f;
        _currentCameraDistort = 0f;

        if (_overlayImage != null && _overlayImage.enabled)
        {
            _overlayImage.enabled = false;
        }

        UpdateCameraDistortion(0f);
    }

    /// <summary>
    /// The same white radial falloff as the frost sprite, cached in this class's own static field
    /// and tinted by Image.color.
    /// </summary>
    private static Sprite GetHeatVignetteSprite()
    {
        if (_vignetteSprite != null)
        {
            return _vignetteSprite;
        }

        int size = 256;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        float center = (size - 1) / 2f;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            float dy = (y - center) / center;
            for (int x = 0; x < size; x++)
            {
                float dx = (x - center) / center;
                float r = Mathf.Sqrt(dx * dx + dy * dy);

                float alpha = 0f;
                if (r > 0.82f)
                {
                    // Smoothly transition from clear center into vignette edge
                    // Concentrated right at the screen edge corners
                    float normEdge = Mathf.Clamp01((r - 0.82f) / 0.45f);
                    alpha = normEdge * normEdge; // Quadratic easing
                }

                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        tex.SetPixels(pixels);
        tex.Apply(false, true);

        _vignetteSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        return _vignetteSprite;
    }

    private void OnDestroy()
    {
        // Resetting here keeps the camera effect from being left enabled at its last intensity.
        ResetEffects();
        if (_instance == this)
        {
            _instance = null;
        }
    }
}
