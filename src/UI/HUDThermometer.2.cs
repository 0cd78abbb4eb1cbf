/*
 * Builds and drives a vertical thermometer on Valheim's HUD. AttachToHud creates one GameObject
 * under the HUD root and adds this component, and Init then builds the child images and texts
 * once, using sprites from ClimateAssetLoader where it returns them and generated or built-in
 * fallbacks where it does not. Each LateUpdate reads SurvivalManager.CurrentState, maps body
 * warmth onto a bottom-up fill and a status icon, and slides a side marker with a colored number
 * to the ambient temperature on the same -12 to 55 scale. Visibility is controlled through a
 * CanvasGroup's alpha, so the component keeps running while hidden. Generated sprites and the
 * single live instance are held in static fields that outlive any one attach.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VikingClimate.Core;
using VikingClimate.Configuration;
using VikingClimate.Features.Temperature;

namespace VikingClimate.UI
{
    /// <summary>
    /// A dual-mode vertical thermometer column for Viking Climate displaying:
    /// 1. Body Warmth (main scale): a vertical fill scaled from -12° to 55°, with the thermal status icon
    ///    centered at Y = -21.8px below the column and the numeric label at the column foot.
    /// 2. Ambient Temperature (sub-scale, right): a side arrow marker with a compact numeric
    ///    badge next to it (e.g. "+23°").
    /// 
    /// Attaches to the standard Valheim HUD tree.
    /// </summary>
    public class HUDThermometer : MonoBehaviour
    {
        /// <summary>
        /// The one live thermometer. AttachToHud checks it so a second column is not built, and
        /// OnDestroy clears it so a later attach builds a new one.
        /// </summary>
        private static HUDThermometer _instance;
        /// <summary>
        /// Generated sprites are cached here on first use and reused by every later Init and
        /// LateUpdate, so each texture is created at most once per process.
        /// </summary>
        private static Sprite _solidWhiteSprite;
        private static Sprite _thermalIconSprite;
        private static Sprite _arrowSprite;

        /// <summary>
        /// Set in Init. LateUpdate rewrites its anchoredPosition every frame from the config
        /// values.
        /// </summary>
        private RectTransform _rootRect;
        /// <summary>
        /// The whole column is hidden by setting alpha to 0 instead of deactivating the object,
        /// because an inactive object stops receiving LateUpdate and could not show itself again.
        /// </summary>
        private CanvasGroup _canvasGroup;
        private Hud _hud;

        // Main UI Elements (Warmth)
        private Image _iconImage;
        /// <summary>
        /// LateUpdate reads back its anchoredPosition.y and sizeDelta.y as the span the ambient
        /// marker travels along, so the two elements stay aligned in either sprite mode.
        /// </summary>
        private RectTransform _bodyFillRect;
        private Image _bodyFillImage;
        private TMP_Text _bodyText;

        // Ambient UI Elements
        private RectTransform _ambientMarkerRect;
        private Image _ambientMarkerImage;
        private TMP_Text _ambientBadgeText;

        // Professional HP-style column dimensions and coordinates
        private const float ColumnWidth = 36f;
        /// <summary>
        /// The cavity constants follow from these: 36 - 2 * 2.5 = 31 wide and 152 - 2 * 2.5 = 147
        /// tall, which is the inset the fallback cavity is stretched to.
        /// </summary>
        private const float ColumnHeight = 152f;
        private const float CavityInset = 2.5f;
        private const float CavityWidth = 31f;
        private const float CavityHeight = 147f;
        /// <summary>
        /// Negative, so the icon's center sits below the column's bottom edge, outside the root
        /// rect.
        /// </summary>
        private const float IconCenterOffset = -21.8f;

        private const float MinTempScale = -12f;
        private const float MaxTempScale = 55f;
        /// <summary>
        /// Equals MaxTempScale - MinTempScale (55 - -12). Every position on the scale is (temp -
        /// MinTempScale) / TempRange, so changing either bound means changing this too.
        /// </summary>
        private const float TempRange = 67f;

        /// <summary>
        /// Safely attaches and anchors the thermometer column cleanly to the Valheim HUD tree.
        /// </summary>
        public static void AttachToHud(Hud hud)
        {
            // A null hud does nothing. An existing instance is only reactivated if it is hidden
            // and is never rebuilt, so repeated calls are harmless.
            if (hud == null) return;

            if (_instance != null && _instance.gameObject != null)
            {
                if (!_instance.gameObject.activeSelf) _instance.gameObject.SetActive(true);
                return;
            }

            // The HUD root object is preferred. Without it the column goes under the parent of
            // m_gpRoot, and with neither it is not created at all.
            Transform parent = hud.m_rootObject != null ? hud.m_rootObject.transform : (hud.m_gpRoot != null ? hud.m_gpRoot.parent : null);
            if (parent == null) return;

            GameObject thermometerGo = new GameObject("VikingClimate_DualThermometer", typeof(RectTransform));
            thermometerGo.transform.SetParent(parent, false);

            // Matches the HUD root's layer so the new object renders with the HUD. The layer named
            // "UI" is used only when there is no root object.
            int uiLayer = hud.m_rootObject != null ? hud.m_rootObject.layer : LayerMask.NameToLayer("UI");
            // The object has no children yet at this point. Init creates them afterwards and
            // reapplies the layer at its end.
            SetLayerRecursively(thermometerGo, uiLayer);

            _instance = thermometerGo.AddComponent<HUDThermometer>();
            _instance.Init(hud);

            VikingClimatePlugin.Log.LogInfo($"[HUDThermometer] Attached 32px HP-style column to '{parent.name}' on layer {uiLayer}.");
        }

        /// <summary>
        /// Builds the visual hierarchy once. Later children are drawn over earlier ones, so
        /// creation order is the layer order: icon, optional cavity with ticks and reference marks,
        /// body fill, optional glass, optional plaque, ambient marker, then body text. The
        /// background Image sits on the root itself and is drawn beneath all of them.
        /// </summary>
        private void Init(Hud hud)
        {
            _hud = hud;
            _rootRect = GetComponent<RectTransform>();
            if (_rootRect == null) return;

            // The column starts fully transparent, so nothing shows until LateUpdate finds a live
            // player and a visible HUD. Raycasts are off so the column never catches clicks meant
            // for the HUD.
            _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            _canvasGroup.alpha = 0f;
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;

            Sprite whiteSprite = GetWhiteSprite();
            
            // Load stock Valheim SE thermal icon
            Sprite seIcon = ClimateAssetLoader.GetIcon("se_warm") ?? GetThermalIconSprite();
            
            // Load custom HP-style sprites via modular loader
            Sprite uiBack = ClimateAssetLoader.GetUISprite("thermometer_back");
            // Any of these sprites may be null. Each use below checks for null and then skips that
            // layer, substitutes a generated sprite or uses the built-in geometry. The status icon
            // falls back to the generated ring-and-bulb glyph.
            Sprite uiGlass = ClimateAssetLoader.GetUISprite("thermometer_glass");
            Sprite uiMercury = ClimateAssetLoader.GetUISprite("thermometer_mercury");
            Sprite uiNeedle = ClimateAssetLoader.GetUISprite("thermometer_needle");
            Sprite uiPlaque = ClimateAssetLoader.GetUISprite("thermometer_plaque");

            // --- Position Root at top-right edge ---
            _rootRect.localScale = Vector3.one;
            _rootRect.localRotation = Quaternion.identity;
            // Anchor and pivot are both at the top-right corner, so the configured X and Y offset
            // the column's top-right corner from the parent's top-right corner.
            _rootRect.anchorMin = new Vector2(1f, 1f);
            _rootRect.anchorMax = new Vector2(1f, 1f);
            _rootRect.pivot = new Vector2(1f, 1f);
            _rootRect.sizeDelta = new Vector2(ColumnWidth, ColumnHeight);
            _rootRect.anchoredPosition = new Vector2(ModConfig.ThermometerPositionX.Value, ModConfig.ThermometerPositionY.Value);

            // Moves the column to the end of its parent's children, so it draws above the HUD
            // elements already there.
            _rootRect.SetAsLastSibling();

            // --- 1. Thermal Icon ---
            GameObject iconGo = new GameObject("ThermalIcon", typeof(RectTransform));
            iconGo.transform.SetParent(transform, false);
            RectTransform iconRect = iconGo.GetComponent<RectTransform>();
            iconRect.localScale = Vector3.one;
            iconRect.localRotation = Quaternion.identity;
            // Anchored at the root's bottom-left corner, so anchoredPosition is measured from
            // there: x = 36 * 0.5 = 18 centers the 38px icon on the column.
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.zero;
            iconRect.pivot = new Vector2(0.5f, 0.5f);

            float iconSize = 38f;
            float iconCenterX = ColumnWidth * 0.5f;
            float iconCenterY = IconCenterOffset; // Align exactly to Icon Center (-21.8px)
            iconRect.sizeDelta = new Vector2(iconSize, iconSize);
            iconRect.anchoredPosition = new Vector2(iconCenterX, iconCenterY);

            _iconImage = iconGo.AddComponent<Image>();
            _iconImage.sprite = seIcon;
            _iconImage.type = Image.Type.Simple;
            _iconImage.color = new Color(0.51f, 0.78f, 0.52f);
            _iconImage.raycastTarget = false;

            // --- 2. Main Background & Structural Layers ---
            bool hasCustomBack = uiBack != null;

            // With a custom back sprite the background is drawn untinted and the built-in cavity,
            // ticks and reference marks are not created. Otherwise the 2x2 white sprite is tinted
            // dark brown.
            Image bgImage = gameObject.AddComponent<Image>();
            bgImage.sprite = uiBack ?? whiteSprite;
            bgImage.type = Image.Type.Simple;
            bgImage.color = hasCustomBack ? Color.white : new Color(0.18f, 0.16f, 0.14f, 0.95f);
            bgImage.raycastTarget = false;

            // Fallback geometry: a dark cavity stretched to the root minus 2.5px on every side,
            // which gives the 31 x 147 area the tick and reference helpers lay out across.
            if (!hasCustomBack)
            {
                // Draw main recessed thermometer cavity
                GameObject cavityGo = new GameObject("Cavity", typeof(RectTransform));
                cavityGo.transform.SetParent(transform, false);
                RectTransform cavityRect = cavityGo.GetComponent<RectTransform>();
                cavityRect.localScale = Vector3.one;
                cavityRect.localRotation = Quaternion.identity;
                cavityRect.anchorMin = Vector2.zero;
                cavityRect.anchorMax = Vector2.one;
                cavityRect.offsetMin = new Vector2(CavityInset, CavityInset);
                cavityRect.offsetMax = new Vector2(-CavityInset, -CavityInset);
                cavityRect.pivot = new Vector2(0.5f, 0.5f);

                Image cavityImage = cavityGo.AddComponent<Image>();
                cavityImage.sprite = whiteSprite;
                cavityImage.type = Image.Type.Simple;
                cavityImage.color = new Color(0.05f, 0.06f, 0.08f, 0.95f);
                cavityImage.raycastTarget = false;

                // Minor tick marks/segment lines
                CreateSegmentLine(cavityGo, "Segment1", whiteSprite, CavityHeight * 0.25f);
                // Ticks at a quarter, a half and three quarters of the cavity height: 36.75, 73.5
                // and 110.25px above the cavity's bottom.
                CreateSegmentLine(cavityGo, "Segment2", whiteSprite, CavityHeight * 0.50f);
                CreateSegmentLine(cavityGo, "Segment3", whiteSprite, CavityHeight * 0.75f);

                // Reference Lines
                float freezingFrac = (0f - MinTempScale) / TempRange;
                // Marks 0° on the -12 to 55 scale: (0 + 12) / 67 ≈ 0.179, so the line is centered
                // about 26.3px above the cavity bottom.
                CreateReferenceLine(cavityGo, "FreezingLine", whiteSprite, freezingFrac * CavityHeight, CavityWidth, 1.5f, new Color(0.39f, 0.71f, 0.96f, 0.5f));

                // The band covers 18° to 26°: (18 + 12) / 67 ≈ 0.448 and (26 + 12) / 67 ≈ 0.567,
                // so it starts about 65.8px up and is about 17.6px tall.
                float comfortMinFrac = (18f - MinTempScale) / TempRange;
                float comfortMaxFrac = (26f - MinTempScale) / TempRange;
                CreateReferenceBand(cavityGo, "ComfortBand", whiteSprite, comfortMinFrac * CavityHeight, (comfortMaxFrac - comfortMinFrac) * CavityHeight, CavityWidth, new Color(0.51f, 0.78f, 0.52f, 0.16f));
            }

            // --- 3. Body Fill Column (Foreground mercury, filling upward from its base) ---
            GameObject fillGo = new GameObject("BodyFill", typeof(RectTransform));
            fillGo.transform.SetParent(transform, false);
            _bodyFillRect = fillGo.GetComponent<RectTransform>();
            _bodyFillRect.localScale = Vector3.one;
            _bodyFillRect.localRotation = Quaternion.identity;
            _bodyFillRect.anchorMin = Vector2.zero;
            _bodyFillRect.anchorMax = Vector2.zero;
            // The pivot is at bottom-center, so anchoredPosition names the midpoint of the fill's
            // base, and a vertical fill with origin 0 grows upward from there.
            _bodyFillRect.pivot = new Vector2(0.5f, 0f);

            // With a custom back sprite, the fill is inset to the glass capillary of that sprite
            float finalMainWidth = hasCustomBack ? 10.384615f : CavityWidth;
            // Without a custom back, x = 18 is the column center, and y = 2.5 with a 31 x 147 size
            // matches the cavity exactly.
            float finalMainX = hasCustomBack ? 17.307692f : 18f; // Keep glass capillary aligned inside cavity anchor
            float finalMainY = hasCustomBack ? 17.963636f : CavityInset;
            float finalMainHeight = hasCustomBack ? 113.30909f : CavityHeight;

            _bodyFillRect.anchoredPosition = new Vector2(finalMainX, finalMainY);
            _bodyFillRect.sizeDelta = new Vector2(finalMainWidth, finalMainHeight);

            _bodyFillImage = fillGo.AddComponent<Image>();
            if (uiMercury != null)
            {
                _bodyFillImage.sprite = uiMercury;
                _bodyFillImage.type = Image.Type.Filled;
                _bodyFillImage.fillMethod = Image.FillMethod.Vertical;
                _bodyFillImage.fillOrigin = 0;
                // LateUpdate replaces this with the real fraction on the first visible frame.
                _bodyFillImage.fillAmount = 0.5f;
            }
            else
            {
                _bodyFillImage.sprite = whiteSprite;
                _bodyFillImage.type = Image.Type.Filled;
                _bodyFillImage.fillMethod = Image.FillMethod.Vertical;
                _bodyFillImage.fillOrigin = 0;
                _bodyFillImage.fillAmount = 0.5f;
            }
            // Overwritten every frame by the temperature color and the pulse alpha.
            _bodyFillImage.color = new Color(0.51f, 0.78f, 0.52f);
            _bodyFillImage.raycastTarget = false;

            // Overlay glass capillary tube around the main fill area
            if (uiGlass != null)
            {
                // Uses the same rect as the fill, so the glass lies exactly over the mercury and,
                // being created later, draws on top of it.
                GameObject glassGo = new GameObject("GlassCapillary", typeof(RectTransform));
                glassGo.transform.SetParent(transform, false);
                RectTransform glRect = glassGo.GetComponent<RectTransform>();
                glRect.localScale = Vector3.one;
                glRect.localRotation = Quaternion.identity;
                glRect.anchorMin = Vector2.zero;
                glRect.anchorMax = Vector2.zero;
                glRect.pivot = new Vector2(0.5f, 0f);
                glRect.anchoredPosition = new Vector2(finalMainX, finalMainY);
                glRect.sizeDelta = new Vector2(finalMainWidth, finalMainHeight);

                Image glImage = glassGo.AddComponent<Image>();
                glImage.sprite = uiGlass;
                glImage.type = Image.Type.Simple;
                glImage.color = Color.white;
                glImage.raycastTarget = false;
            }

            // Overlay thermometer plaque housing
            if (uiPlaque != null)
            {
                // Stretched over the whole root with zero offsets and drawn after the fill and
                // glass, so any opaque part of the plaque covers them.
                GameObject plaqueGo = new GameObject("PlaqueOverlay", typeof(RectTransform));
                plaqueGo.transform.SetParent(transform, false);
                RectTransform plRect = plaqueGo.GetComponent<RectTransform>();
                plRect.localScale = Vector3.one;
                plRect.localRotation = Quaternion.identity;
                plRect.anchorMin = Vector2.zero;
                plRect.anchorMax = Vector2.one;
                plRect.pivot = new Vector2(0.5f, 0.5f);
                plRect.offsetMin = Vector2.zero;
                plRect.offsetMax = Vector2.zero;

                Image plImage = plaqueGo.AddComponent<Image>();
                plImage.sprite = uiPlaque;
                plImage.type = Image.Type.Simple;
                plImage.color = Color.white; // Absolute 1:1 color
                plImage.raycastTarget = false;
            }

            // --- 4. Ambient Temperature Marker & Badge (Compact sleek numeric badge ONLY) ---
            GameObject ambGo = new GameObject("AmbientIndicator", typeof(RectTransform));
            ambGo.transform.SetParent(transform, false);
            _ambientMarkerRect = ambGo.GetComponent<RectTransform>();
            _ambientMarkerRect.localScale = Vector3.one;
            _ambientMarkerRect.localRotation = Quaternion.identity;
            _ambientMarkerRect.anchorMin = Vector2.zero;
            _ambientMarkerRect.anchorMax = Vector2.zero;
            // The container's left-center pivot is placed at x = ColumnWidth, so the marker starts
            // flush against the column's right edge and its y names the marker's midline.
            _ambientMarkerRect.pivot = new Vector2(0f, 0.5f); // Pivot at left-center of indicator container

            _ambientMarkerRect.sizeDelta = new Vector2(50f, 20f); // Clean compact container
            // Starts at the middle of the fill span. LateUpdate moves it to the ambient fraction
            // of that span every frame.
            _ambientMarkerRect.anchoredPosition = new Vector2(ColumnWidth, finalMainY + finalMainHeight * 0.5f);

            GameObject ambGauge = new GameObject("Arrow", typeof(RectTransform));
            ambGauge.transform.SetParent(ambGo.transform, false);
            RectTransform agRect = ambGauge.GetComponent<RectTransform>();
            agRect.localScale = Vector3.one;
            agRect.localRotation = Quaternion.identity;
            agRect.anchorMin = new Vector2(0f, 0.5f);
            agRect.anchorMax = new Vector2(0f, 0.5f);
            agRect.pivot = new Vector2(0f, 0.5f);

            // A loaded needle sprite gets a larger box than the generated arrow.
            agRect.sizeDelta = uiNeedle != null ? new Vector2(20f, 13f) : new Vector2(9f, 11f); // Compressed side arrow

            agRect.anchoredPosition = new Vector2(0f, 0f);

            _ambientMarkerImage = ambGauge.AddComponent<Image>();
            // The generated arrow is empty in its left pixel column and widens to full height at
            // the right, so its point faces the column.
            _ambientMarkerImage.sprite = uiNeedle ?? GetArrowSprite();
            _ambientMarkerImage.type = Image.Type.Simple;
            _ambientMarkerImage.color = Color.white;
            _ambientMarkerImage.raycastTarget = false;

            // Compact numeric badge text INSIDE ambGo container (13px, pure clean numeric only)
            TMP_Text fontToUse = hud.m_healthText ?? hud.m_gpName ?? hud.m_actionName;
            // Borrows a font from an existing HUD text, trying the health text, then m_gpName,
            // then m_actionName, so the numbers match the HUD. The anchor, pivot and position set
            // right after replace CreateTextElement's centering, putting the badge's left-middle
            // 13px inside the container, past the arrow.
            _ambientBadgeText = CreateTextElement(ambGo, "AmbientBadge", fontToUse, new Vector2(13f, 0f), new Vector2(46f, 20f), 13f);
            _ambientBadgeText.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            _ambientBadgeText.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            _ambientBadgeText.rectTransform.pivot = new Vector2(0f, 0.5f);
            _ambientBadgeText.rectTransform.anchoredPosition = new Vector2(13f, 0f);
            _ambientBadgeText.alignment = TextAlignmentOptions.MidlineLeft;
            _ambientBadgeText.margin = Vector4.zero;
            // Overwritten on the first visible LateUpdate.
            _ambientBadgeText.text = "17°";

            // --- 5. Main numeric badge at the bottom center of the column ---
            _bodyText = CreateTextElement(gameObject, "BodyText", fontToUse, new Vector2(18f, 9f), new Vector2(70f, 24f), 17f);
            // Re-anchored to the root's bottom-center, so the label is centered 9px above the
            // column foot, over the low end of the fill.
            _bodyText.rectTransform.anchorMin = new Vector2(0.5f, 0f);
            _bodyText.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _bodyText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _bodyText.rectTransform.anchoredPosition = new Vector2(0f, 9f);
            _bodyText.alignment = TextAlignmentOptions.Center;
            _bodyText.fontStyle = FontStyles.Bold;
            _bodyText.text = "22°";

            // Children created in Init have the default layer. This pushes the root's layer, set
            // in AttachToHud, down to all of them.
            SetLayerRecursively(gameObject, gameObject.layer);
        }

        /// <summary>
        /// Draws a thin tick across the cavity's full width. The left-middle pivot makes yPos the
        /// line's centerline, measured from the cavity bottom.
        /// </summary>
        private static void CreateSegmentLine(GameObject parent, string name, Sprite sprite, float yPos)
        {
            GameObject lineGo = new GameObject(name, typeof(RectTransform));
            lineGo.transform.SetParent(parent.transform, false);
            RectTransform rect = lineGo.GetComponent<RectTransform>();
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, yPos);
            rect.sizeDelta = new Vector2(CavityWidth, 1.5f);

            Image img = lineGo.AddComponent<Image>();
            img.sprite = sprite;
            img.color = new Color(0.12f, 0.11f, 0.10f, 0.65f);
            img.raycastTarget = false;
        }

        /// <summary>
        /// Works like a tick but takes the width, height and color from the caller. yPos is again
        /// the line's vertical center.
        /// </summary>
        private static void CreateReferenceLine(GameObject parent, string name, Sprite sprite, float yPos, float width, float height, Color color)
        {
            GameObject lineGo = new GameObject(name, typeof(RectTransform));
            lineGo.transform.SetParent(parent.transform, false);
            RectTransform rect = lineGo.GetComponent<RectTransform>();
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, yPos);
            rect.sizeDelta = new Vector2(width, height);

            Image img = lineGo.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
        }

        /// <summary>
        /// The arguments run yPos, height, width, unlike CreateReferenceLine. The bottom-left pivot
        /// makes yPos the band's lower edge, so the band spans yPos to yPos + height.
        /// </summary>
        private static void CreateReferenceBand(GameObject parent, string name, Sprite sprite, float yPos, float height, float width, Color color)
        {
            GameObject bandGo = new GameObject(name, typeof(RectTransform));
            bandGo.transform.SetParent(parent.transform, false);
            RectTransform rect = bandGo.GetComponent<RectTransform>();
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 0f);
            rect.anchoredPosition = new Vector2(0f, yPos);
            rect.sizeDelta = new Vector2(width, height);

            Image img = bandGo.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
        }

        /// <summary>
        /// Creates a TextMeshPro label centered at centerPos with the given box, no wrapping, no
        /// auto sizing and overflow allowed, so text wider than the box is still drawn in full.
        /// Font and material are copied only when both the source and its font exist. Callers
        /// adjust anchors and alignment afterwards.
        /// </summary>
        private static TMP_Text CreateTextElement(GameObject parent, string name, TMP_Text fontSource, Vector2 centerPos, Vector2 size, float fontSize)
        {
            GameObject textGo = new GameObject(name, typeof(RectTransform));
            textGo.transform.SetParent(parent.transform, false);
            RectTransform rect = textGo.GetComponent<RectTransform>();
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = centerPos;
            rect.sizeDelta = size;

            TextMeshProUGUI tmp = textGo.AddComponent<TextMeshProUGUI>();
            if (fontSource != null && fontSource.font != null)
            {
                tmp.font = fontSource.font;
                tmp.fontMaterial = fontSource.fontMaterial;
            }
            tmp.fontSize = fontSize;
            tmp.enableAutoSizing = false;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.maskable = false;
            tmp.raycastTarget = false;
            tmp.margin = Vector4.zero;
            tmp.color = Color.white;

            return tmp;
        }

        /// <summary>
        /// Runs each frame after the Update calls. The column is hidden through alpha alone when
        /// the mod or the HUD option is off, or when there is no living local player or visible
        /// HUD. Otherwise it refreshes position, fill, icon, labels and ambient marker from the
        /// current survival state.
        /// </summary>
        private void LateUpdate()
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.ShowThermometerHUD.Value)
            {
                if (_canvasGroup != null) _canvasGroup.alpha = 0f;
                return;
            }

            Player player = Player.m_localPlayer;
            Hud hud = Hud.instance;
            if (player == null || player.IsDead() || hud == null || !hud.IsVisible())
            {
                if (_canvasGroup != null) _canvasGroup.alpha = 0f;
                return;
            }

            // Alpha is only ever set to 0 or 1 here, with no fade.
            if (_canvasGroup != null && _canvasGroup.alpha < 1f)
            {
                _canvasGroup.alpha = 1f;
            }

            if (_rootRect != null)
            {
                // Reapplied every frame, so changes to the position settings move the column
                // without rebuilding it.
                _rootRect.anchoredPosition = new Vector2(ModConfig.ThermometerPositionX.Value, ModConfig.ThermometerPositionY.Value);
            }

            SurvivalState state = SurvivalManager.CurrentState;

            // --- 1. Update Main Body Warmth Column ---
            float bodyTemp = state.BodyWarmth;
            Color bodyColor = GetTemperatureColor(bodyTemp);

            // fillAmount is clamped physically between 0.0f (cold baseline -12C) and 1.0f (hot baseline 55C)
            float fillValue = Mathf.Clamp01((bodyTemp - MinTempScale) / TempRange);

            bool isOutOfRange = bodyTemp < MinTempScale || bodyTemp > MaxTempScale;
            // Outside the scale the fill flashes: alpha = 0.4 + 0.6 * |sin(6t)| runs between 0.4
            // and 1.0 and repeats about every 0.52s. Inside the scale it stays at 1.
            float pulseAlpha = isOutOfRange ? (0.4f + 0.6f * Mathf.Abs(Mathf.Sin(Time.time * 6f))) : 1f;

            if (_bodyFillImage != null)
            {
                // For example, a body warmth of 37° gives (37 + 12) / 67 ≈ 0.731 of the column
                // filled, while -20° clamps to 0 and 60° clamps to 1.
                _bodyFillImage.fillAmount = fillValue; // Vertical fill grows upward from the bottom
                _bodyFillImage.color = new Color(bodyColor.r, bodyColor.g, bodyColor.b, pulseAlpha);
            }

            if (_bodyText != null)
            {
                // F0 rounds to whole degrees, so 36.6 shows "37°".
                _bodyText.text = $"{bodyTemp:F0}°";
                // While out of range, the label takes the temperature color during the dim part of
                // the pulse (alpha < 0.7, which means |sin(6t)| < 0.5) and is white otherwise.
                _bodyText.color = isOutOfRange && pulseAlpha < 0.7f ? bodyColor : Color.white;
            }

            if (_iconImage != null)
            {
                // A non-null tier name selects an icon key, and tier names not listed fall back to
                // the "se_warm" key. A null tier gets the comfort icon instead.
                string status = TemperatureSystem.EvaluateThermalStatusTier(bodyTemp);
                if (status != null)
                {
                    string localizedSeKey;
                    switch (status)
                    {
                        case "SE_Chilly": localizedSeKey = "se_chilly"; break;
                        case "SE_BitterCold": localizedSeKey = "se_bitter_cold"; break;
                        case "SE_NumbingFrost": localizedSeKey = "se_numbing_frost"; break;
                        case "SE_Hypothermia": localizedSeKey = "se_hypothermia"; break;
                        case "SE_Warm": localizedSeKey = "se_warm"; break;
                        case "SE_HeatExhaustion": localizedSeKey = "se_heat_exhaustion"; break;
                        case "SE_SevereHyperthermia": localizedSeKey = "se_severe_hyperthermia"; break;
                        case "SE_CatastrophicScorching": localizedSeKey = "se_catastrophic_scorching"; break;
                        default: localizedSeKey = "se_warm"; break;
                    }

                    Sprite localizedIcon = ClimateAssetLoader.GetIcon(localizedSeKey);
                    // A found icon is shown untinted, pulsing only in alpha when out of range. If
                    // the icon is missing, the previous sprite stays and only its tint changes to
                    // the temperature color.
                    if (localizedIcon != null)
                    {
                        _iconImage.sprite = localizedIcon;
                        _iconImage.color = isOutOfRange ? new Color(1f, 1f, 1f, pulseAlpha) : Color.white;
                    }
                    else
                    {
                        _iconImage.color = isOutOfRange ? new Color(bodyColor.r, bodyColor.g, bodyColor.b, pulseAlpha) : bodyColor;
                    }
                }
                else
                {
                    // The comfort icon is tinted with the temperature color and never pulsed.
                    Sprite comfortIcon = ClimateAssetLoader.GetIcon("se_warm") ?? GetThermalIconSprite();
                    _iconImage.sprite = comfortIcon;
                    _iconImage.color = bodyColor;
                }
            }

            // --- 2. Update Compact Ambient Marker (Clean sleek numeric badge ONLY) ---
            float ambTemp = state.AmbientTemperature;
            Color ambColor = GetTemperatureColor(ambTemp);
            // Uses the same scale as the body fill, so the marker sits at the height the fill
            // would reach at that temperature.
            float ambFill = Mathf.Clamp01((ambTemp - MinTempScale) / TempRange);

            if (_ambientMarkerRect != null)
            {
                // Match the body fill's span from Init, custom or fallback, exactly
                float finalMainYAnchor = _bodyFillRect.anchoredPosition.y;
                float finalMainHeightAnchor = _bodyFillRect.sizeDelta.y;
                // Worked example with a custom back sprite: an ambient of 21.5° gives ambFill =
                // (21.5 + 12) / 67 = 0.5, so arrowY = 17.963636 + 113.30909 * 0.5 ≈ 74.6, the
                // middle of the inset fill area.
                float arrowY = finalMainYAnchor + (finalMainHeightAnchor * ambFill);
                _ambientMarkerRect.anchoredPosition = new Vector2(ColumnWidth, arrowY);
            }

            if (_ambientMarkerImage != null)
            {
                _ambientMarkerImage.color = ambColor;
            }

            if (_ambientBadgeText != null)
            {
                // The badge is wrapped in a TextMeshPro color tag built from the RGB hex of the
                // temperature color, so alpha is ignored and the tag overrides the label's white.
                _ambientBadgeText.text = $"<color=#{ColorUtility.ToHtmlStringRGB(ambColor)}>{FormatTemp(ambTemp)}</color>";
            }
        }

        /// <summary>
        /// Rounds to whole degrees and adds an explicit plus on positive values. Negative values
        /// get their minus from F0 itself, so -3.2 shows "-3°".
        /// </summary>
        private static string FormatTemp(float val)
        {
            // The ±0.5 dead zone keeps values that would round to zero from showing as "+0°" or
            // "-0°". For example, 0.45 shows "0°" and 0.6 shows "+1°".
            if (val > 0.5f) return $"+{val:F0}°";
            if (val < -0.5f) return $"{val:F0}°";
            return "0°";
        }

        /// <summary>
        /// Delegates to TemperatureSystem, so the fill, labels, icon tint and ambient marker share
        /// one color mapping.
        /// </summary>
        private static Color GetTemperatureColor(float temp)
        {
            return TemperatureSystem.GetTemperatureColor(temp);
        }

        #region Embedded HP-Style UI Sprites Generator

        /// <summary>
        /// A 2x2 white texture used for every plain rectangle. Each Image's tint supplies the
        /// actual color.
        /// </summary>
        private static Sprite GetWhiteSprite()
        {
            if (_solidWhiteSprite != null) return _solidWhiteSprite;

            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.SetPixels(new Color[] { Color.white, Color.white, Color.white, Color.white });
            tex.Apply();

            _solidWhiteSprite = Sprite.Create(tex, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
            return _solidWhiteSprite;
        }

        private static Sprite GetArrowSprite()
        {
            if (_arrowSprite != null) return _arrowSprite;

            // Builds an 8x10 wedge: at pixel column x, rows within x / 7 * 4.5 + 0.35 of center
            // row 4.5 are filled. Column 0 stays empty and column 7 is filled top to bottom, so
            // the shape points left. The left-middle pivot matches how the marker is positioned.
            int w = 8, h = 10;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color[] cols = new Color[w * h];

            for (int i = 0; i < cols.Length; i++) cols[i] = Color.clear;

            float centerY = (h - 1) / 2.0f;
            for (int x = 0; x < w; x++)
            {
                float thickness = ((float)x / (w - 1)) * centerY;
                for (int y = 0; y < h; y++)
                {
                    if (Mathf.Abs(y - centerY) <= thickness + 0.35f)
                    {
                        cols[y * w + x] = Color.white;
                    }
                }
            }

            tex.SetPixels(cols);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            _arrowSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0f, 0.5f), 100f);
            return _arrowSprite;
        }


        private static Sprite GetThermalIconSprite()
        {
            if (_thermalIconSprite != null) return _thermalIconSprite;

            // Draws a 32x32 white glyph around (16, 16): a ring between radii 9.3 and 11.5, a disc
            // of radius 3.8 at (16, 10) joined to a 4px-wide bar up to row 20, a cap narrowing
            // above it, and short spokes outside the ring. Texture row 0 is the bottom, so the
            // disc sits low.
            int size = 32;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] cols = new Color[size * size];
            for (int i = 0; i < cols.Length; i++) cols[i] = Color.clear;

            Vector2 center = new Vector2(size * 0.5f, size * 0.5f);
            float outerRadius = 11.5f;
            float innerRadius = outerRadius - 2.2f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);
                    if (dist <= outerRadius && dist >= innerRadius)
                    {
                        cols[y * size + x] = Color.white;
                    }

                    if (Vector2.Distance(new Vector2(x, y), new Vector2(16, 10)) <= 3.8f)
                    {
                        cols[y * size + x] = Color.white;
                    }

                    if (x >= 14 && x <= 17 && y >= 10 && y <= 20)
                    {
                        cols[y * size + x] = Color.white;
                    }

                    if (y >= 20 && y <= 23)
                    {
                        // Row 20 fills x from 13 to 18, and each higher row loses one pixel on
                        // each side, so row 22 fills 15 and 16 and row 23 fills nothing.
                        int taper = 23 - y;
                        if (Mathf.Abs(x - 15.5f) <= taper)
                        {
                            cols[y * size + x] = Color.white;
                        }
                    }

                    // Between half a pixel inside and two pixels outside the ring's outer edge,
                    // only pixels within 1.2 of x = 16 or y = 16 are set, which gives four short
                    // spokes.
                    if (dist >= outerRadius - 0.5f && dist <= outerRadius + 2.0f)
                    {
                        if (Mathf.Abs(x - 16) <= 1.2f || Mathf.Abs(y - 16) <= 1.2f)
                        {
                            cols[y * size + x] = Color.white;
                        }
                    }
                }
            }

            tex.SetPixels(cols);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            _thermalIconSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _thermalIconSprite;
        }

        #endregion

        /// <summary>
        /// Walks the whole subtree depth-first. A null object ends that branch.
        /// </summary>
        private static void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null) return;
            obj.layer = layer;
            for (int i = 0; i < obj.transform.childCount; i++)
            {
                SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer);
            }
        }

        private void OnDestroy()
        {
            // Clears the static reference only if it still points here, so destroying any other
            // copy leaves the live instance registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
