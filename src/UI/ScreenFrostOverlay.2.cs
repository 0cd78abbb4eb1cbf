/*
 * Draws a full-screen edge vignette with a pale blue tint that fades in as the local player's body
 * warmth drops below a configured threshold. AttachToHud creates one overlay object under the HUD
 * and keeps it in a static singleton, reactivating it on later calls instead of building a second
 * one. Init stretches the overlay over its parent and gives it a radial sprite that is generated
 * once and cached statically. Each frame, Update maps warmth to a target alpha, eases the shown
 * alpha toward it, and disables the Image whenever that alpha is negligible or the effect should
 * not show.
 */
using HarmonyLib;
using UnityEngine;
using VikingClimate.Configuration;
using VikingClimate.Core;
using UnityEngine.UI;

namespace VikingClimate.UI
{
    /// <summary>
    /// ScreenFrostOverlay provides a non-intrusive "Atmospheric Frost" vignette effect.
    /// It renders a soft radial vignette with a frosty icy-blue tint under the HUD,
    /// driven by the player's body warmth, with a slow pulse when critically cold.
    /// </summary>
    public class ScreenFrostOverlay : MonoBehaviour
    {
        /// <summary>
        /// The single live overlay; OnDestroy clears it only when the destroyed component is this
        /// one, so a stale instance cannot wipe a newer reference.
        /// </summary>
        private static ScreenFrostOverlay _instance;
        /// <summary>
        /// Built by GetFrostVignetteSprite on first use and reused by every later Init.
        /// </summary>
        private static Sprite _vignetteSprite;
        private Image _overlayImage;
        /// <summary>
        /// Alpha actually shown, lagging behind the per-frame target; it is not reset while the
        /// effect is hidden, so a re-shown overlay resumes fading from its previous value.
        /// </summary>
        private float _currentAlpha;

        public static void AttachToHud(Hud hud)
        {
            if (hud == null) return;

            // Reactivate the existing instance instead of creating a second one
            if (_instance != null && _instance.gameObject != null)
            {
                if (!_instance.gameObject.activeSelf)
                {
                    _instance.gameObject.SetActive(true);
                }
                return;
            }

            // Prefers the HUD root object as parent and falls back to the Hud component's own
            // transform.
            Transform attachParent = hud.m_rootObject != null ? hud.m_rootObject.transform : hud.transform;
            if (attachParent == null) return;

            GameObject overlayGO = new GameObject("VikingClimate_ScreenFrostOverlay", typeof(RectTransform));
            overlayGO.transform.SetParent(attachParent, false);
            
            // Uses the same source for the layer as for the parent, falling back to the layer
            // named UI when there is no root object.
            int uiLayer = hud.m_rootObject != null ? hud.m_rootObject.layer : LayerMask.NameToLayer("UI");
            overlayGO.layer = uiLayer;

            _instance = overlayGO.AddComponent<ScreenFrostOverlay>();
            _instance.Init();

            VikingClimatePlugin.Log.LogInfo($"[ScreenFrostOverlay] Attached atmospheric frost vignette to '{attachParent.name}'.");
        }

        private void Init()
        {
            RectTransform rect = GetComponent<RectTransform>();
            if (rect == null) return;

            // Anchors at both corners with zero offsets make the rect exactly fill its parent at
            // any resolution.
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // As the first sibling it is drawn before, and therefore beneath, the HUD's other
            // children.
            rect.SetAsFirstSibling();

            _overlayImage = gameObject.AddComponent<Image>();
            _overlayImage.sprite = GetFrostVignetteSprite();
            _overlayImage.type = Image.Type.Simple;
            _overlayImage.color = new Color(0.88f, 0.94f, 1f, 0f);
            // The full-screen image must not catch pointer input meant for the HUD.
            _overlayImage.raycastTarget = false;
            // Starts hidden with zero alpha; Update enables it once the eased alpha passes the
            // visibility cutoff.
            _overlayImage.enabled = false;
        }

        private void Update()
        {
            // Turning the mod or vignettes off only hides the image; _currentAlpha keeps its last
            // value.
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

            // Read Body Warmth
            float warmth = SurvivalManager.CurrentState.BodyWarmth;
            float startThreshold = ModConfig.FrostVignetteStartTemp.Value;
            float maxAlpha = ModConfig.FrostVignetteMaxAlpha.Value;
            
            float targetAlpha = 0f;

            // Active only when body warmth falls below the threshold
            if (warmth < startThreshold && maxAlpha > 0f)
            {
                float minWarmth = -20f;
                // Severity maps warmth linearly onto 0..1, from the threshold down to -20.
                // Example: threshold 10 and warmth 0 give 10 / 30 ≈ 0.33, so with max alpha 0.5
                // the target is 0.02 + 0.48 × 0.33 ≈ 0.18. A threshold at about -20 or lower
                // leaves the divisor at its 0.1 floor, so severity saturates almost at once.
                float severity = Mathf.Clamp01((startThreshold - warmth) / Mathf.Max(0.1f, startThreshold - minWarmth));
                
                // Start at a tiny 0.02 alpha just below the threshold
                targetAlpha = Mathf.Lerp(0.02f, maxAlpha, severity);
                
                // Heartbeat: add a gentle cold sine pulse when critically cold (body warmth < -12°C)
                if (warmth < -12f)
                {
                    // Amplitude is 15% of max alpha with a period of about 2.9 seconds (2π / 2.2),
                    // so the target can rise slightly above max alpha.
                    float pulse = Mathf.Sin(Time.time * 2.2f) * (maxAlpha * 0.15f);
                    targetAlpha += pulse;
                }
            }

            // Smoothly interpolate current alpha toward target
            _currentAlpha = Mathf.MoveTowards(_currentAlpha, targetAlpha, Time.deltaTime * 0.35f);

            // The alpha moves at most 0.35 per second, so reaching 0.18 from zero takes about half
            // a second and the pulse is smoothed by this limit. Below 0.003, the image is disabled
            // instead of being drawn nearly invisible.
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
            // Later calls return the cached sprite without rebuilding the texture.
            if (_vignetteSprite != null) return _vignetteSprite;

            int size = 256;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            // After the next divisions, the texture edges sit at distance 1 from the centre and
            // the corners at about 1.41.
            float center = (size - 1) / 2f; // 127.5
            Color[] pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                float dy = (y - center) / center;
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    // Center (r ≤ 0.82) is completely transparent
                    float alpha = 0f;
                    if (dist > 0.82f)
                    {
                        // Alpha ramps quadratically from 0 at radius 0.82 to 1 at 1.27. At the
                        // edge midpoints (distance 1), t is 0.4 and alpha is 0.16, while the
                        // corners lie past 1.27 and are fully opaque.
                        float t = (dist - 0.82f) / (1.27f - 0.82f);
                        t = Mathf.Clamp01(t);
                        alpha = t * t; // Quadratic ease-in edge fade
                    }

                    // White pixels let the Image color supply the tint, with its alpha multiplied
                    // by this per-pixel falloff.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            texture.SetPixels(pixels);
            // Marking the texture non-readable releases its CPU-side pixel copy after upload, so
            // the pixels cannot be read back later.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            var rect = new Rect(0f, 0f, size, size);
            var pivot = new Vector2(0.5f, 0.5f);
            _vignetteSprite = Sprite.Create(texture, rect, pivot);

            return _vignetteSprite;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
