/*
 * Draws a full-screen pale blue vignette over the HUD that grows more opaque as body warmth falls
 * below a configured start temperature. AttachToHud creates a single instance under the HUD root,
 * or reactivates the one that already exists. Init stretches it over its parent and assigns a
 * generated sprite. Each frame, Update computes a target alpha, eases toward it and hides the
 * image when the alpha is nearly zero. The sprite is built once and held in a static cache.
 */
using VikingClimate.Configuration;
using VikingClimate.Core;
using UnityEngine;
using UnityEngine.UI;

namespace VikingClimate.UI;

public class ScreenFrostOverlay : MonoBehaviour
{
    /// <summary>
    /// Lets AttachToHud be called repeatedly without creating duplicates.
    /// </summary>
    private static ScreenFrostOverlay _instance;
    private static Sprite _vignetteSprite;

    private Image _overlayImage;
    /// <summary>
    /// The eased alpha, carried from frame to frame.
    /// </summary>
    private float _currentAlpha = 0f;

    public static void AttachToHud(Hud hud)
    {
        if (hud == null)
        {
            return;
        }

        if (_instance != null && _instance.gameObject != null)
        {
            if (!_instance.gameObject.activeSelf)
            {
                _instance.gameObject.SetActive(true);
            }
            return;
        }

        // The HUD's m_rootObject is preferred when it exists; otherwise the Hud's own transform is
        // used.
        Transform target = hud.m_rootObject != null ? hud.m_rootObject.transform : hud.transform;
        if (target == null)
        {
            return;
        }

        GameObject go = new GameObject("VikingClimate_ScreenFrostOverlay", typeof(RectTransform));
        go.transform.SetParent(target, false);

        go.layer = hud.m_rootObject != null ? hud.m_rootObject.layer : LayerMask.NameToLayer("UI");

        _instance = go.AddComponent<ScreenFrostOverlay>();
        _instance.Init();
        VikingClimatePlugin.Log.LogInfo($"[ScreenFrostOverlay] Attached atmospheric frost vignette to '{target.name}'.");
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
        // Anchors spanning 0..1 with zero offsets make the overlay fill its parent at any
        // resolution.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        rt.SetAsFirstSibling(); // Renders at absolute back of UI overlay elements

        _overlayImage = gameObject.AddComponent<Image>();
        _overlayImage.sprite = GetFrostVignetteSprite();
        _overlayImage.type = Image.Type.Simple;
        _overlayImage.color = new Color(0.88f, 0.94f, 1f, 0f);
        // Disabling raycastTarget keeps the overlay from swallowing clicks on the HUD.
        _overlayImage.raycastTarget = false;
        _overlayImage.enabled = false; // startup hidden
    }

    private void Update()
    {
        // Hides the image without touching _currentAlpha, so the fade resumes from its last value
        // when the overlay is re-enabled.
        if (!ModConfig.ModEnabled.Value || !ModConfig.EnableScreenVignettes.Value || _overlayImage == null)
        {
            if (_overlayImage != null && _overlayImage.enabled)
            {
                _overlayImage.enabled = false;
            }
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || Hud.IsUserHidden())
        {
            if (_overlayImage.enabled)
            {
                _overlayImage.enabled = false;
            }
            return;
        }

        float warmth = SurvivalManager.CurrentState.BodyWarmth;
        float startTemp = ModConfig.FrostVignetteStartTemp.Value;
        float maxAlpha = ModConfig.FrostVignetteMaxAlpha.Value;

        float targetAlpha = 0f;

        if (warmth < startTemp && maxAlpha > 0f)
        {
            // Map deeper hypothermia range directly up to max alpha
            float minTemp = -20f;
            // Example: a start of 10 gives a divisor of 30, so warmth -5 yields t 0.5 and an alpha
            // halfway between 0.02 and maxAlpha. Warmth at or below -20 clamps t to 1, and
            // Max(0.1) keeps the divisor positive for starts at or below -20.
            float t = Mathf.Clamp01((startTemp - warmth) / Mathf.Max(0.1f, startTemp - minTemp));
            
            // Start at a tiny base cyanotic chill offset even at slightly lower temps
            targetAlpha = Mathf.Lerp(0.02f, maxAlpha, t);

            // High severity flicker/shiver noise
            if (warmth < -12f)
            {
                // Swings by up to 15% of maxAlpha with a period of about 2.86 s.
                float flicker = Mathf.Sin(Time.time * 2.2f) * (maxAlpha * 0.15f);
                targetAlpha += flicker;
            }
        }

        // Smooth interpolation springing
        _currentAlpha = Mathf.MoveTowards(_currentAlpha, targetAlpha, Time.deltaTime * 0.35f);

        // The alpha moves at most 0.35 per second, so fading from 0.7 takes 2 s; below 0.003 the
        // image is disabled rather than drawn almost transparent.
        if (_currentAlpha > 0.003f)
        {
            _overlayImage.enabled = true;
            _overlayImage.color = new Color(0.88f, 0.94f, 1f, _currentAlpha);
        }
        else
        {
            _overlayImage.enabled = false;
        }
    }

    private static Sprite GetFrostVignetteSprite()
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

        // dx and dy run from -1 to 1, so r is 1 at the edge midpoints and about 1.41 at the
        // corners.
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
                // Inside r 0.82 the sprite is clear. At an edge midpoint, r 1 gives normEdge 0.4
                // and alpha 0.16, and alpha reaches 1 from r 1.27 outward, which covers the
                // corners.
                if (r > 0.82f)
                {
                    // Smoothly transition from clear center into vignette edge
                    // Concentrated right at the screen edge corners
                    float normEdge = Mathf.Clamp01((r - 0.82f) / 0.45f);
                    alpha = normEdge * normEdge; // Quadratic easing
                }

                // White pixels let the Image color set the tint.
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        tex.SetPixels(pixels);
        // Uploads the texture without mipmaps and drops its CPU-side copy, which leaves it
        // non-readable.
        tex.Apply(false, true);

        _vignetteSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        return _vignetteSprite;
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the static reference.
        if (_instance == this)
        {
            _instance = null;
        }
    }
}
