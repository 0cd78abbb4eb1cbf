/*
 * Shows a warm-tinted edge vignette and drives the game camera's heat distortion effect as the
 * local player's body warmth rises above a configured threshold. AttachToHud and Init build one
 * shared overlay as ScreenFrostOverlay does: an Image that ignores input, stretched over its
 * parent and placed first under the HUD, with a cached radial sprite. Each frame, Update derives
 * targets for alpha and distortion from warmth, eases both toward them at separate rates, and
 * passes the distortion to UpdateCameraDistortion. ResetEffects zeroes both whenever the effect
 * must not show, and OnDestroy calls it so the camera effect is released.
 */
using HarmonyLib;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using UnityEngine.UI;

namespace VikingClimate.UI
{
    /// <summary>
    /// ScreenHeatOverlay provides an atmospheric heat haze vignette under the HUD,
    /// along with the camera's heat wave distortion (triggered when
    /// body warmth exceeds the threshold).
    /// </summary>
    public class ScreenHeatOverlay : MonoBehaviour
    {
        /// <summary>
        /// The single live overlay, cleared in OnDestroy only while it still refers to this
        /// component.
        /// </summary>
        private static ScreenHeatOverlay _instance;
        /// <summary>
        /// Built on first use and shared by later instances of this class; it is separate from the
        /// frost overlay's sprite.
        /// </summary>
        private static Sprite _vignetteSprite;
        private Image _overlayImage;
        private float _currentAlpha;
        /// <summary>
        /// Distortion intensity actually applied, eased toward the target at up to 0.4 per second.
        /// </summary>
        private float _currentCameraDistort;
        // Whether this overlay turned the camera effect on; only then does it turn it off.
        private bool _drivesCameraDistort;

        public static void AttachToHud(Hud hud)
        {
            if (hud == null) return;

            // A live instance is reactivated instead of building a second overlay.
            if (_instance != null && _instance.gameObject != null)
            {
                if (!_instance.gameObject.activeSelf)
                {
                    _instance.gameObject.SetActive(true);
                }
                return;
            }

            // The parent is the HUD root object when present, otherwise the Hud's own transform,
            // and the layer below follows the same choice.
            Transform attachParent = hud.m_rootObject != null ? hud.m_rootObject.transform : hud.transform;
            if (attachParent == null) return;

            GameObject overlayGO = new GameObject("VikingClimate_ScreenHeatOverlay", typeof(RectTransform));
            overlayGO.transform.SetParent(attachParent, false);

            int uiLayer = hud.m_rootObject != null ? hud.m_rootObject.layer : LayerMask.NameToLayer("UI");
            overlayGO.layer = uiLayer;

            _instance = overlayGO.AddComponent<ScreenHeatOverlay>();
            _instance.Init();

            VikingClimatePlugin.Log.LogInfo($"[ScreenHeatOverlay] Attached atmospheric heat haze and distortion to '{attachParent.name}'.");
        }

        private void Init()
        {
            RectTransform rect = GetComponent<RectTransform>();
            if (rect == null) return;

            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // Drawn as the first sibling, the haze sits beneath the HUD's other children.
            rect.SetAsFirstSibling();

            _overlayImage = gameObject.AddComponent<Image>();
            _overlayImage.sprite = GetHeatVignetteSprite();
            _overlayImage.type = Image.Type.Simple;
            // Warm tint at zero alpha; Update rewrites the colour with the eased alpha each frame.
            _overlayImage.color = new Color(1f, 0.85f, 0.65f, 0f);
            _overlayImage.raycastTarget = false;
            _overlayImage.enabled = false;
        }

        private void Update()
        {
            // Any reason to hide the effect goes through ResetEffects, which zeroes both eased
            // values and releases the camera effect.
            bool isEnabled = ModConfig.ModEnabled.Value && ModConfig.EnableScreenVignettes.Value && _overlayImage != null;
            Player player = Player.m_localPlayer;
            
            if (!isEnabled || player == null || player.IsDead() || Hud.IsUserHidden())
            {
                ResetEffects();
                return;
            }

            // Read Body Warmth
            float warmth = SurvivalManager.CurrentState.BodyWarmth;
            float startThreshold = ModConfig.HeatVignetteStartTemp.Value;
            float maxAlpha = ModConfig.HeatVignetteMaxAlpha.Value;
            
            float targetAlpha = 0f;
            float targetCameraDistort = 0f;

            // 1. Calculate Target Atmospheric Haze Vignette alpha
            if (warmth > startThreshold && maxAlpha > 0f)
            {
                float maxWarmth = 55f;
                // Severity is linear between the threshold and 55. Example: threshold 40 and
                // warmth 47.5 give 7.5 / 15 = 0.5, so target alpha lies halfway from 0.015 to max
                // alpha, and distortion is 0.05 + 0.25 × 0.5 = 0.175. A threshold of about 55 or
                // above leaves the divisor at its 0.1 floor, so severity jumps to 1 almost
                // immediately.
                float severity = Mathf.Clamp01((warmth - startThreshold) / Mathf.Max(0.1f, maxWarmth - startThreshold));
                
                targetAlpha = Mathf.Lerp(0.015f, maxAlpha, severity);

                // Camera shader distortion interpolation (max intensity 0.3 for fine wavy shimmer)
                targetCameraDistort = Mathf.Lerp(0.05f, 0.3f, severity);
                
                // Heartbeat: add a gentle warm steady pulse when extremely hot (body warmth > 44°C)
                if (warmth > 44f)
                {
                    // Amplitude is 15% of max alpha with a period of about 3.1 seconds. Half of
                    // the same pulse is added to the distortion, so shimmer and haze rise and fall
                    // together.
                    float pulse = Mathf.Sin(Time.time * 2.0f) * (maxAlpha * 0.15f);
                    targetAlpha += pulse;
                    targetCameraDistort += pulse * 0.5f;
                }
            }

            // Smoothly interpolate toward target values
            _currentAlpha = Mathf.MoveTowards(_currentAlpha, targetAlpha, Time.deltaTime * 0.35f);
            // Distortion eases at 0.4 per second against 0.35 for alpha, so a 0.175 target is
            // reached from zero in about 0.44 seconds.
            _currentCameraDistort = Mathf.MoveTowards(_currentCameraDistort, targetCameraDistort, Time.deltaTime * 0.4f);

            // Update vignette UI overlay
            if (_overlayImage != null)
            {
                // Below 0.003, the image is disabled instead of being drawn nearly transparent.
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

            // Update the GameCamera's native heat distortion effect
            UpdateCameraDistortion(_currentCameraDistort);
        }

        /// <summary>
        /// Drives the camera's own heat effect. Intensity at or below 0.005 disables the component
        /// entirely instead of leaving it running at near zero, once, if this overlay enabled it.
        /// </summary>
        private void UpdateCameraDistortion(float intensity)
        {
            // Without a camera or its heat effect nothing changes, including _drivesCameraDistort.
            GameCamera camera = GameCamera.instance;
            if (camera == null || camera.m_heatDistortImageEffect == null) return;

            HeatDistortImageEffect hde = camera.m_heatDistortImageEffect;
            if (intensity > 0.005f)
            {
                if (!hde.enabled)
                {
                    hde.enabled = true;
                }
                // The intensity is clamped to 0..1, and setting the flag keeps the shutdown branch
                // armed for when intensity later falls to the cutoff.
                hde.m_intensity = Mathf.Clamp01(intensity);
                _drivesCameraDistort = true;
            }
            else if (_drivesCameraDistort)
            {
                // The intensity is zeroed as well as disabling the component, so no leftover
                // strength stays on it.
                hde.m_intensity = 0f;
                if (hde.enabled)
                {
                    hde.enabled = false;
                }
                _drivesCameraDistort = false;
            }
        }

        private void ResetEffects()
        {
            // With both eased values cleared, haze and distortion fade in from zero the next time
            // conditions allow, instead of jumping back.
            _currentAlpha = 0f;
            _currentCameraDistort = 0f;

            if (_overlayImage != null && _overlayImage.enabled)
            {
                _overlayImage.enabled = false;
            }

            // Passing zero turns the camera effect off only if this overlay had turned it on.
            UpdateCameraDistortion(0f);
        }

        private static Sprite GetHeatVignetteSprite()
        {
            // Later calls return the cached sprite without rebuilding the texture.
            if (_vignetteSprite != null) return _vignetteSprite;

            int size = 256;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            float center = (size - 1) / 2f; // 127.5
            Color[] pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                float dy = (y - center) / center;
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    float alpha = 0f;
                    if (dist > 0.82f)
                    {
                        // Alpha is transparent inside radius 0.82 and rises quadratically to full
                        // at 1.27. The edge midpoints (distance 1) get t 0.4 and alpha 0.16, while
                        // the corners clamp to full alpha.
                        float t = (dist - 0.82f) / (1.27f - 0.82f);
                        t = Mathf.Clamp01(t);
                        alpha = t * t; // Quadratic ease-in edge fade
                    }

                    // White pixels let the Image color set the warm tint and scale this falloff by
                    // the eased alpha.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            texture.SetPixels(pixels);
            // No mipmaps are built, and the CPU copy is dropped once the pixels are uploaded.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            var rect = new Rect(0f, 0f, size, size);
            var pivot = new Vector2(0.5f, 0.5f);
            _vignetteSprite = Sprite.Create(texture, rect, pivot);

            return _vignetteSprite;
        }

        private void OnDestroy()
        {
            // Resetting first releases the camera distortion, so it does not keep running after
            // the overlay is gone.
            ResetEffects();
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
