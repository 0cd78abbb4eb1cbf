/*
 * Builds and drives a HUD thermometer that shows body warmth as a vertical mercury fill and
 * ambient temperature as a colored arrow and badge beside it. AttachToHud creates one GameObject
 * under the HUD root, gives it its own sorting canvas, adds this component and calls Init, which
 * builds every child image and text once; the static _instance stops repeat calls from building a
 * second copy. Each LateUpdate reads SurvivalManager.CurrentState, maps both temperatures onto the
 * fixed −12 to 55 scale, and hides the widget through its CanvasGroup alpha while the mod, the HUD
 * or the player is not showing. Position and scale come from config or from the minimap and are
 * reapplied every frame and on config changes. Procedural sprites are built lazily and cached in
 * static fields that all instances share.
 */
using System;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using VikingClimate.Core;
using VikingClimate.Configuration;
using VikingClimate.Features.Temperature;

namespace VikingClimate.UI
{
    public class HUDThermometer : MonoBehaviour
    {
        /// <summary>
        /// Set by AttachToHud. OnDestroy clears it only while it still points at the object being
        /// destroyed, so a newer instance is not lost.
        /// </summary>
        private static HUDThermometer _instance;
        /// <summary>
        /// These cached sprites are shared by every instance and are created on first request by
        /// their getters.
        /// </summary>
        private static Sprite _solidWhiteSprite;
        private static Sprite _thermalIconSprite;
        private static Sprite _arrowSprite;
        private static Sprite _circleSprite;

        private RectTransform _rootRect;
        /// <summary>
        /// Hides or shows the whole widget through its alpha, so the GameObject stays active and
        /// LateUpdate keeps running while it is hidden.
        /// </summary>
        private CanvasGroup _canvasGroup;
        private Hud _hud;

        private Image _iconImage;
        /// <summary>
        /// LateUpdate reads this rect's anchored y and height as the span for the ambient marker.
        /// Init sets it before the marker, so the marker never exists without it.
        /// </summary>
        private RectTransform _bodyFillRect;
        private Image _bodyFillImage;
        /// <summary>
        /// Built only with the procedural backing. It stays null when a custom backing sprite
        /// exists, and LateUpdate then skips it.
        /// </summary>
        private Image _proceduralBulbImage;
        private TMP_Text _bodyText;

        private RectTransform _ambientMarkerRect;
        private Image _ambientMarkerImage;
        private TMP_Text _ambientBadgeText;

        /// <summary>
        /// ColumnWidth is also the marker's x, so the arrow starts at the column's right edge.
        /// </summary>
        private const float ColumnWidth = 36f;
        private const float ColumnHeight = 152f;

        /// <summary>
        /// Children of the cavity subtract this from root-space y values to convert them to
        /// cavity-local y.
        /// </summary>
        private const float CavityInset = 2.5f;
        /// <summary>
        /// Matches the cavity built in Init: 36 − 2 × 2.5 = 31 wide and 152 − 2 × 2.5 = 147 high.
        /// </summary>
        private const float CavityWidth = 31f;
        private const float CavityHeight = 147f;

        /// <summary>
        /// Negative because the icon is anchored at the column's bottom-left. Its centre sits 21.8
        /// below the bottom edge, so a 38-tall icon reaches up to −2.8.
        /// </summary>
        private const float IconCenterOffset = -21.8f;

        public const string AugaPluginId = "randyknapp.mods.auga";
        /// <summary>
        /// These are the fixed fallbacks when no usable minimap is found. The vanilla pair also
        /// fills in a missing custom X or Y entry.
        /// </summary>
        public const float VanillaDefaultPosX = -265f;
        public const float VanillaDefaultPosY = -30f;
        public const float AugaDefaultPosX = -345f;
        public const float AugaDefaultPosY = -45f;

        /// <summary>
        /// TempRange must stay equal to MaxTempScale − MinTempScale (55 − (−12) = 67), since every
        /// normalization divides by it directly.
        /// </summary>
        private const float MinTempScale = -12f;
        private const float MaxTempScale = 55f;
        private const float TempRange = 67f;

        /// <summary>
        /// Queries the BepInEx chainloader's plugin table on every read; nothing is cached.
        /// </summary>
        public static bool IsAugaDetected => Chainloader.PluginInfos.TryGetValue(AugaPluginId, out _);

        /// <summary>
        /// Prefers a spot derived from the minimap's small root. It falls back to a fixed pair
        /// chosen by whether the plugin in AugaPluginId is loaded.
        /// </summary>
        public static Vector2 GetDefaultPosition()
        {
            // 1. Check native vanilla components to avoid cross-mod discovery dependency
            if (Minimap.instance != null && Minimap.instance.m_smallRoot != null)
            {
                RectTransform smallRect = Minimap.instance.m_smallRoot.GetComponent<RectTransform>();
                // An inactive map, or one 20 units wide or less, falls through to the fixed
                // coordinates.
                if (smallRect != null && smallRect.gameObject.activeInHierarchy && smallRect.rect.width > 20f)
                {
                    // This is the minimap's left edge: anchored x minus the part
                    // of the width left of the pivot. With x −10, width 200 and pivot 1 it is
                    // −210, so targetX is −262. Given this thermometer's top-right pivot, that
                    // puts its right edge 52 units left of the map.
                    float minimapLeftEdge = smallRect.anchoredPosition.x - (smallRect.rect.width * smallRect.pivot.x);
                    // Top edge is the anchored y plus the part of the height above the pivot. With
                    // y −10, height 200 and pivot 1 this is −10, so targetY becomes −14.
                    float minimapTopEdge = smallRect.anchoredPosition.y + (smallRect.rect.height * (1f - smallRect.pivot.y));

                    float targetX = minimapLeftEdge - 52f;
                    float targetY = minimapTopEdge - 4f;

                    return new Vector2(targetX, targetY);
                }
            }

            // 2. Fallback to known static coordinates
            if (!IsAugaDetected)
            {
                return new Vector2(VanillaDefaultPosX, VanillaDefaultPosY);
            }
            return new Vector2(AugaDefaultPosX, AugaDefaultPosY);
        }

        /// <summary>
        /// Custom coordinates apply only when the toggle entry exists and is true. Each missing
        /// axis entry falls back to the vanilla constant, not to the minimap.
        /// </summary>
        public static Vector2 GetCurrentThermometerPosition()
        {
            if (ModConfig.UseCustomPosition != null && ModConfig.UseCustomPosition.Value)
            {
                float x = ModConfig.ThermometerPositionX != null ? ModConfig.ThermometerPositionX.Value : VanillaDefaultPosX;
                float y = ModConfig.ThermometerPositionY != null ? ModConfig.ThermometerPositionY.Value : VanillaDefaultPosY;
                return new Vector2(x, y);
            }
            return GetDefaultPosition();
        }

        /// <summary>
        /// Clamped to 0.5–2, so a configured 3 gives 2 and 0.1 gives 0.5. A missing entry means 1.
        /// </summary>
        public static float GetCurrentThermometerScale()
        {
            if (ModConfig.ThermometerScale == null)
            {
                return 1f;
            }
            return Mathf.Clamp(ModConfig.ThermometerScale.Value, 0.5f, 2f);
        }

        /// <summary>
        /// Calling this again while the widget's GameObject still exists only reactivates it and
        /// builds nothing. A destroyed instance is dropped and rebuilt.
        /// </summary>
        public static void AttachToHud(Hud hud)
        {
            if (hud == null) return;
            if (_instance != null)
            {
                if (_instance.gameObject != null)
                {
                    if (!_instance.gameObject.activeSelf)
                        _instance.gameObject.SetActive(true);
                    return;
                }
                else
                {
                    _instance = null;
                }
            }

            // Parent choice in order: the HUD's m_rootObject, then a child named "hudroot", then
            // m_gpRoot's parent, then the HUD transform itself.
            Transform parent = null;
            if (hud.m_rootObject != null)
            {
                parent = hud.m_rootObject.transform;
            }
            else
            {
                parent = hud.transform.Find("hudroot") ?? 
                         (hud.m_gpRoot != null ? hud.m_gpRoot.parent : hud.transform);
            }

            if (parent == null) return;

            GameObject thermGo = new GameObject("VikingClimate_DualThermometer", typeof(RectTransform));
            // Passing false keeps local values rather than world position, so the new rect starts
            // at its parent's local origin.
            thermGo.transform.SetParent(parent, false);

            int layer = parent.gameObject.layer;
            // New GameObjects start on the default layer, so this puts the root on its parent's
            // layer. Init repeats it for the children it creates later.
            SetLayerRecursively(thermGo, layer);

            Canvas thermCanvas = thermGo.AddComponent<Canvas>();
            // Lets this nested canvas use its own sortingOrder instead of inheriting the parent's.
            thermCanvas.overrideSorting = true;

            int maxOrder = 0;
            // Passing true includes inactive canvases, so one that is switched on later is still
            // sorted below this one.
            Canvas[] siblings = hud.GetComponentsInChildren<Canvas>(true);
            for (int i = 0; i < siblings.Length; i++)
            {
                if (siblings[i] != null && siblings[i] != thermCanvas && siblings[i].sortingOrder > maxOrder)
                {
                    maxOrder = siblings[i].sortingOrder;
                }
            }
            // Sorts above every canvas under the HUD, including inactive ones, with a floor of 50.
            // A highest order of 60 gives 70; a highest order of 40 or less gives 50.
            thermCanvas.sortingOrder = Mathf.Max(maxOrder + 10, 50);
            // Enables the extra vertex channels that TextMeshPro UI shaders read, which this
            // override canvas must pass through for its text.
            thermCanvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;

            if (IsAugaDetected)
            {
                // Type.GetType returns null when that assembly is not loaded, so the restyle
                // component is added only when found and never twice.
                Type autoRestyledType = Type.GetType("AugaUnity.AutoRestyled, Auga");
                if (autoRestyledType != null && thermGo.GetComponent(autoRestyledType) == null)
                {
                    thermGo.AddComponent(autoRestyledType);
                }
            }

            // _instance is set before Init runs, and Init's config subscriptions belong to this
            // component.
            _instance = thermGo.AddComponent<HUDThermometer>();
            _instance.Init(hud);

            VikingClimatePlugin.Log.LogInfo(
                $"[HUDThermometer] Attached 32px HP-style column to '{parent.name}' on layer {layer} (Canvas sortingOrder: {thermCanvas.sortingOrder}). " +
                $"Auga detected: {IsAugaDetected}, UseCustomPosition: {ModConfig.UseCustomPosition?.Value ?? false}, " +
                $"Position: {GetCurrentThermometerPosition()}, Scale: {GetCurrentThermometerScale():F2}.");
        }

        /// <summary>
        /// Builds children in draw order, since later siblings draw over earlier ones: icon,
        /// backing, optional cavity with bulb, ticks and band, fill, glass, optional plaque,
        /// marker, then body text. With no RectTransform it returns before building anything, and
        /// every field stays null for LateUpdate's checks.
        /// </summary>
        private void Init(Hud hud)
        {
            _hud = hud;
            _rootRect = GetComponent<RectTransform>();
            if (_rootRect == null) return;

            // CanvasGroup to hide seamlessly
            _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            // Starts invisible. LateUpdate raises alpha only in the same frame where it also
            // writes real values over the placeholder texts.
            _canvasGroup.alpha = 0f;
            // Never intercepts clicks meant for UI underneath. Every child image and text also
            // turns off raycastTarget.
            _canvasGroup.blocksRaycasts = false;
            _canvasGroup.interactable = false;

            Sprite whiteSprite = GetWhiteSprite();
            // Uses the procedural icon when the asset loader has no "se_warm" sprite.
            Sprite iconSpriteToUse = ClimateAssetLoader.GetIcon("se_warm") ?? GetThermalIconSprite();

            // Load custom asset sprites
            Sprite backSprite = ClimateAssetLoader.GetUISprite("thermometer_back");
            // Each of these may be null. The build below checks the backing, mercury, glass,
            // needle and plaque sprites separately, each with its own fallback.
            Sprite glassSprite = ClimateAssetLoader.GetUISprite("thermometer_glass");
            Sprite mercurySprite = ClimateAssetLoader.GetUISprite("thermometer_mercury");
            Sprite needleSprite = ClimateAssetLoader.GetUISprite("thermometer_needle");
            Sprite plaqueSprite = ClimateAssetLoader.GetUISprite("thermometer_plaque");

            // --- Root View Setup (Top-Right anchor/pivot) ---
            _rootRect.localRotation = Quaternion.identity;
            // With a top-right anchor and pivot, anchoredPosition measures the widget's top-right
            // corner from the parent's top-right corner, so negative X moves it left and negative
            // Y moves it down.
            _rootRect.anchorMin = new Vector2(1f, 1f);
            _rootRect.anchorMax = new Vector2(1f, 1f);
            _rootRect.pivot = new Vector2(1f, 1f);
            _rootRect.sizeDelta = new Vector2(ColumnWidth, ColumnHeight);
            _rootRect.localPosition = new Vector3(_rootRect.localPosition.x, _rootRect.localPosition.y, 0f);
            // Applies the configured or minimap-derived position and scale at once, before the
            // first LateUpdate.
            ApplyLayout();
            // Move to top of Canvas depth sorting sibling render order so nothing overlaps it!
            _rootRect.SetAsLastSibling();

            // Subscribe to dynamic config changes
            SubscribeConfigEvents();

            // --- Thermal Icon ---
            GameObject iconGo = new GameObject("ThermalIcon", typeof(RectTransform));
            iconGo.transform.SetParent(this.transform, false);
            RectTransform iconRect = iconGo.GetComponent<RectTransform>();
            iconRect.localScale = Vector3.one;
            iconRect.localRotation = Quaternion.identity;
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.zero;
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(38f, 38f);
            // x 18 centres the icon on the 36-wide column. The y offset puts it below the column.
            iconRect.anchoredPosition = new Vector2(18f, IconCenterOffset);

            _iconImage = iconGo.AddComponent<Image>();
            _iconImage.sprite = iconSpriteToUse;
            _iconImage.type = Image.Type.Simple;
            // Placeholder tint only; LateUpdate sets sprite and color every visible frame.
            _iconImage.color = new Color(0.51f, 0.78f, 0.52f);
            _iconImage.raycastTarget = false;

            // --- Backing Plate (Handles vanilla frame) ---
            bool hasCustomBack = backSprite != null;
            GameObject backGo = new GameObject("BackingPlate", typeof(RectTransform));
            backGo.transform.SetParent(this.transform, false);
            RectTransform backRect = backGo.GetComponent<RectTransform>();
            backRect.localScale = Vector3.one;
            backRect.localRotation = Quaternion.identity;
            backRect.anchorMin = Vector2.zero;
            backRect.anchorMax = Vector2.one;
            backRect.offsetMin = Vector2.zero;
            // Zero offsets with full-stretch anchors make the plate exactly the column's size.
            backRect.offsetMax = Vector2.zero;
            backRect.pivot = new Vector2(0.5f, 0.5f);

            Image backImg = backGo.AddComponent<Image>();
            backImg.sprite = backSprite ?? whiteSprite;
            backImg.type = Image.Type.Simple;
            // A custom sprite is drawn untinted. The white fallback is tinted to a dark, nearly
            // opaque plate.
            backImg.color = hasCustomBack ? Color.white : new Color(0.18f, 0.16f, 0.14f, 0.95f);
            backImg.raycastTarget = false;

            if (!hasCustomBack)
            {
                // --- Thermometer Cavity Background (Darker background behind inner glass fluid) ---
                GameObject cavityGo = new GameObject("Cavity", typeof(RectTransform));
                cavityGo.transform.SetParent(this.transform, false);
                RectTransform cavityRect = cavityGo.GetComponent<RectTransform>();
                cavityRect.localScale = Vector3.one;
                cavityRect.localRotation = Quaternion.identity;
                cavityRect.anchorMin = Vector2.zero;
                cavityRect.anchorMax = Vector2.one;
                cavityRect.offsetMin = new Vector2(CavityInset, CavityInset);
                // Insets 2.5 on each side, giving a 31 × 147 cavity that equals CavityWidth and
                // CavityHeight.
                cavityRect.offsetMax = new Vector2(-CavityInset, -CavityInset);
                cavityRect.pivot = new Vector2(0.5f, 0.5f);

                Image cavityImg = cavityGo.AddComponent<Image>();
                cavityImg.sprite = whiteSprite;
                cavityImg.type = Image.Type.Simple;
                cavityImg.color = new Color(0.06f, 0.05f, 0.05f, 0.98f);
                cavityImg.raycastTarget = false;

                // --- Procedural Bulb Base (Fallback if backing sprite missing) ---
                GameObject proceduralBulbBaseGo = new GameObject("ProceduralBulbBase", typeof(RectTransform));
                proceduralBulbBaseGo.transform.SetParent(this.transform, false);
                RectTransform proceduralBulbBaseRect = proceduralBulbBaseGo.GetComponent<RectTransform>();
                proceduralBulbBaseRect.localScale = Vector3.one;
                proceduralBulbBaseRect.localRotation = Quaternion.identity;
                proceduralBulbBaseRect.anchorMin = Vector2.zero;
                proceduralBulbBaseRect.anchorMax = Vector2.zero;
                proceduralBulbBaseRect.pivot = new Vector2(0.5f, 0.5f);
                proceduralBulbBaseRect.sizeDelta = new Vector2(22f, 22f);
                // A 22-wide circle centred at y 22 spans y 11 to 33, so it overlaps the fill's
                // bottom at y 28.
                proceduralBulbBaseRect.anchoredPosition = new Vector2(18f, 22f);

                Image proceduralBulbBaseImg = proceduralBulbBaseGo.AddComponent<Image>();
                proceduralBulbBaseImg.sprite = GetCircleSprite();
                proceduralBulbBaseImg.type = Image.Type.Simple;
                proceduralBulbBaseImg.color = new Color(0.2f, 0.22f, 0.25f, 0.9f);
                proceduralBulbBaseImg.raycastTarget = false;

                // --- Procedural Bulb Fill (Fallback if backing sprite missing) ---
                GameObject proceduralBulbFillGo = new GameObject("ProceduralBulbFill", typeof(RectTransform));
                proceduralBulbFillGo.transform.SetParent(this.transform, false);
                RectTransform proceduralBulbFillRect = proceduralBulbFillGo.GetComponent<RectTransform>();
                proceduralBulbFillRect.localScale = Vector3.one;
                proceduralBulbFillRect.localRotation = Quaternion.identity;
                proceduralBulbFillRect.anchorMin = Vector2.zero;
                proceduralBulbFillRect.anchorMax = Vector2.zero;
                proceduralBulbFillRect.pivot = new Vector2(0.5f, 0.5f);
                proceduralBulbFillRect.sizeDelta = new Vector2(17f, 17f);
                // Same centre but 17 wide, so a 2.5-unit ring of the darker base shows around the
                // colored fill.
                proceduralBulbFillRect.anchoredPosition = new Vector2(18f, 22f);

                _proceduralBulbImage = proceduralBulbFillGo.AddComponent<Image>();
                _proceduralBulbImage.sprite = GetCircleSprite();
                _proceduralBulbImage.type = Image.Type.Simple;
                _proceduralBulbImage.color = new Color(0.51f, 0.78f, 0.52f);
                _proceduralBulbImage.raycastTarget = false;

                // --- Tick Marks & Indicators ---
                float tickMinY = 28f;
                // These equal the procedural fill span (y 28, height 104), so each tick lines up
                // with the mercury level for its temperature.
                float tickRange = 104f;

                // Thirteen ticks from −10 to 50 in steps of 5. Steps of 5 are exact in float, so
                // 50 is reached.
                for (float t = -10f; t <= 50f; t += 5f)
                {
                    // Example: t = 0 gives 12 / 67 ≈ 0.179 and y ≈ 28 + 18.6 = 46.6. t = 50 gives
                    // 62 / 67 ≈ 0.925 and y ≈ 124.2.
                    float tNormalized = Mathf.Clamp01((t - MinTempScale) / TempRange);
                    float yPos = tickMinY + (tNormalized * tickRange);

                    // Major ticks fall at 0, 20 and 40. Minor ones fall at −10, 10, 30 and 50. The
                    // rest, such as −5 and 15, get the shortest width.
                    bool isMajor = Mathf.Approximately((t % 20f), 0f) || Mathf.Approximately(t, 0f);
                    bool isMinor = !isMajor && Mathf.Approximately((t % 10f), 0f);

                    float width = isMajor ? 8f : isMinor ? 5.5f : 3.5f;
                    // Zero gets its own blue. Majors get a pale color, and minor and short ticks
                    // share a dim one.
                    Color tickColor = Mathf.Approximately(t, 0f)
                        ? new Color(0.39f, 0.71f, 0.96f, 0.85f)
                        : isMajor ? new Color(0.85f, 0.8f, 0.7f, 0.75f)
                                  : new Color(0.6f, 0.55f, 0.5f, 0.45f);

                    // Subtracting the inset converts root y into cavity-local y, since the tick is
                    // parented to the cavity.
                    CreateTickMark(cavityGo, $"Tick_{t}", whiteSprite, yPos - CavityInset, width, tickColor);
                }

                // --- Comfort Band ---
                float comfortBandMinNormalized = (18f - MinTempScale) / TempRange;
                float comfortBandMaxNormalized = (26f - MinTempScale) / TempRange;
                float comfortBandY = tickMinY + comfortBandMinNormalized * tickRange;
                float comfortBandH = (comfortBandMaxNormalized - comfortBandMinNormalized) * tickRange;
                // The band pivots at its bottom-left, so this y is its lower edge in cavity space.
                CreateReferenceBand(cavityGo, "ComfortBand", whiteSprite, comfortBandY - CavityInset, comfortBandH, CavityWidth, new Color(0.51f, 0.78f, 0.52f, 0.15f));
            }

            // --- Body Mercury Fill ---

            GameObject fillGo = new GameObject("BodyFill", typeof(RectTransform));
            fillGo.transform.SetParent(this.transform, false);
            _bodyFillRect = fillGo.GetComponent<RectTransform>();
            _bodyFillRect.localScale = Vector3.one;
            _bodyFillRect.localRotation = Quaternion.identity;
            _bodyFillRect.anchorMin = Vector2.zero;
            _bodyFillRect.anchorMax = Vector2.zero;
            // Pivot at bottom-centre makes anchoredPosition the fill's base point, matching the
            // upward vertical fill below.
            _bodyFillRect.pivot = new Vector2(0.5f, 0f);

            // LateUpdate places the ambient marker over this same span.
            float fillX = hasCustomBack ? 17.307692f : 18f;
            // The procedural values match the tick span above; x 18 centres a 9-wide fill in the
            // 36-wide column.
            float fillY = hasCustomBack ? 17.963636f : 28f;
            float fillHeight = hasCustomBack ? 113.30909f : 104f;
            float fillWidth = hasCustomBack ? 10.384615f : 9f;

            _bodyFillRect.anchoredPosition = new Vector2(fillX, fillY);
            _bodyFillRect.sizeDelta = new Vector2(fillWidth, fillHeight);

            _bodyFillImage = fillGo.AddComponent<Image>();
            _bodyFillImage.sprite = mercurySprite ?? whiteSprite;
            // A Filled image with a bottom origin shows only the lowest fillAmount share of its
            // height; 0.5 is a placeholder until LateUpdate.
            _bodyFillImage.type = Image.Type.Filled;
            _bodyFillImage.fillMethod = Image.FillMethod.Vertical;
            _bodyFillImage.fillOrigin = (int)Image.OriginVertical.Bottom;
            _bodyFillImage.fillAmount = 0.5f;
            _bodyFillImage.color = new Color(0.51f, 0.78f, 0.52f);
            _bodyFillImage.raycastTarget = false;

            // --- Glass Tube Overlay Sheath ---
            GameObject glassGo = new GameObject("GlassCapillary", typeof(RectTransform));
            glassGo.transform.SetParent(this.transform, false);
            RectTransform glassRect = glassGo.GetComponent<RectTransform>();
            glassRect.localScale = Vector3.one;
            glassRect.localRotation = Quaternion.identity;
            glassRect.anchorMin = Vector2.zero;
            glassRect.anchorMax = Vector2.zero;
            glassRect.pivot = new Vector2(0.5f, 0f);
            glassRect.anchoredPosition = new Vector2(fillX, fillY);
            glassRect.sizeDelta = new Vector2(fillWidth, fillHeight);

            Image glassImg = glassGo.AddComponent<Image>();
            glassImg.sprite = glassSprite ?? whiteSprite;
            glassImg.type = Image.Type.Simple;
            // Without a glass sprite, a faint tint at alpha 0.18 lets the mercury show through.
            glassImg.color = (glassSprite != null) ? Color.white : new Color(0.6f, 0.8f, 1f, 0.18f);
            glassImg.raycastTarget = false;

            // --- Plaque Ruler Overlay ---
            if (plaqueSprite != null)
            {
                GameObject plaqueGo = new GameObject("PlaqueOverlay", typeof(RectTransform));
                plaqueGo.transform.SetParent(this.transform, false);
                RectTransform plaqueRect = plaqueGo.GetComponent<RectTransform>();
                plaqueRect.localScale = Vector3.one;
                plaqueRect.localRotation = Quaternion.identity;
                plaqueRect.anchorMin = Vector2.zero;
                plaqueRect.anchorMax = Vector2.one;
                plaqueRect.pivot = new Vector2(0.5f, 0.5f);
                plaqueRect.offsetMin = Vector2.zero;
                plaqueRect.offsetMax = Vector2.zero;

                Image plaqueImg = plaqueGo.AddComponent<Image>();
                plaqueImg.sprite = plaqueSprite;
                plaqueImg.type = Image.Type.Simple;
                plaqueImg.color = Color.white;
                plaqueImg.raycastTarget = false;
            }

            // --- Ambient Marker Anchor ---
            GameObject markerGo = new GameObject("AmbientIndicator", typeof(RectTransform));
            markerGo.transform.SetParent(this.transform, false);
            _ambientMarkerRect = markerGo.GetComponent<RectTransform>();
            _ambientMarkerRect.localScale = Vector3.one;
            _ambientMarkerRect.localRotation = Quaternion.identity;
            _ambientMarkerRect.anchorMin = Vector2.zero;
            _ambientMarkerRect.anchorMax = Vector2.zero;
            // Left-centre pivot makes the marker's anchored x its left edge and its y the
            // temperature line. It starts mid-span until LateUpdate moves it.
            _ambientMarkerRect.pivot = new Vector2(0f, 0.5f);
            _ambientMarkerRect.sizeDelta = new Vector2(50f, 20f);
            _ambientMarkerRect.anchoredPosition = new Vector2(ColumnWidth, fillY + (fillHeight * 0.5f));

            // Arrow indicator pointing toward the scale
            GameObject arrowGo = new GameObject("Arrow", typeof(RectTransform));
            arrowGo.transform.SetParent(markerGo.transform, false);
            RectTransform arrowRect = arrowGo.GetComponent<RectTransform>();
            arrowRect.localScale = Vector3.one;
            arrowRect.localRotation = Quaternion.identity;
            arrowRect.anchorMin = new Vector2(0f, 0.5f);
            arrowRect.anchorMax = new Vector2(0f, 0.5f);
            arrowRect.pivot = new Vector2(0f, 0.5f);
            // The needle sprite gets a larger box than the procedural arrow.
            arrowRect.sizeDelta = needleSprite != null ? new Vector2(20f, 13f) : new Vector2(9f, 11f);
            arrowRect.anchoredPosition = new Vector2(0f, 0f);

            _ambientMarkerImage = arrowGo.AddComponent<Image>();
            // The procedural arrow is narrowest at its left edge, and its left-centre pivot sits
            // on the column edge, so the point faces the scale.
            _ambientMarkerImage.sprite = needleSprite ?? GetArrowSprite();
            _ambientMarkerImage.type = Image.Type.Simple;
            _ambientMarkerImage.color = Color.white;
            _ambientMarkerImage.raycastTarget = false;

            // Get font from HUD text
            TMP_Text hudTextSource = hud.m_healthText ?? hud.m_gpName ?? hud.m_actionName;
            TMP_FontAsset fontAsset = hudTextSource != null ? hudTextSource.font : null;
            if (fontAsset == null)
            {
                TMP_FontAsset[] allFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (allFonts != null && allFonts.Length > 0)
                {
                    for (int i = 0; i < allFonts.Length; i++)
                    {
                        // Takes the first loaded font asset whose name contains the checked
                        // string, ignoring case. If none matches, it uses whatever asset the
                        // search returned first.
                        if (allFonts[i] != null && allFonts[i].name.IndexOf("Valheim", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            fontAsset = allFonts[i];
                            break;
                        }
                    }
                    if (fontAsset == null)
                    {
                        fontAsset = allFonts[0];
                    }
                }
            }

            // Ambient Badge Text on right of scale
            _ambientBadgeText = CreateTextElement(markerGo, "AmbientBadge", fontAsset, hudTextSource, new Vector2(13f, 0f), new Vector2(46f, 20f), 13f);
            _ambientBadgeText.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            _ambientBadgeText.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            _ambientBadgeText.rectTransform.pivot = new Vector2(0f, 0.5f);
            _ambientBadgeText.rectTransform.anchoredPosition = new Vector2(13f, 0f);
            _ambientBadgeText.alignment = TextAlignmentOptions.MidlineLeft;
            _ambientBadgeText.margin = Vector4.zero;
            // Placeholder text; the first visible LateUpdate replaces it with a colored value.
            _ambientBadgeText.text = "17°";

            // --- Numeric Body Temperature Display at bottom center of bulb cavity ---
            _bodyText = CreateTextElement(gameObject, "BodyText", fontAsset, hudTextSource, new Vector2(18f, 9f), new Vector2(70f, 24f), 17f);
            _bodyText.rectTransform.anchorMin = new Vector2(0.5f, 0f);
            _bodyText.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _bodyText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _bodyText.rectTransform.anchoredPosition = new Vector2(0f, 9f);
            _bodyText.alignment = TextAlignmentOptions.Center;
            _bodyText.fontStyle = FontStyles.Bold;
            _bodyText.text = "22°";

            // Every child created above started on the default layer, so this puts the whole tree
            // on the root's layer.
            SetLayerRecursively(gameObject, gameObject.layer);
        }

        /// <summary>
        /// A left pivot makes x 3 the tick's left edge, so wider ticks grow to the right. Each tick
        /// is 1.5 tall and centred on yPos.
        /// </summary>
        private static void CreateTickMark(GameObject parent, string name, Sprite sprite, float yPos, float width, Color color)
        {
            GameObject tickGo = new GameObject(name, typeof(RectTransform));
            tickGo.transform.SetParent(parent.transform, false);
            RectTransform tickRect = tickGo.GetComponent<RectTransform>();
            tickRect.localScale = Vector3.one;
            tickRect.localRotation = Quaternion.identity;
            tickRect.anchorMin = Vector2.zero;
            tickRect.anchorMax = Vector2.zero;
            tickRect.pivot = new Vector2(0f, 0.5f);
            tickRect.anchoredPosition = new Vector2(3f, yPos);
            tickRect.sizeDelta = new Vector2(width, 1.5f);

            Image tickImg = tickGo.AddComponent<Image>();
            tickImg.sprite = sprite;
            tickImg.color = color;
            tickImg.raycastTarget = false;
        }

        private static void CreateSegmentLine(GameObject parent, string name, Sprite sprite, float yPos)
        {
            GameObject lineGo = new GameObject(name, typeof(RectTransform));
            lineGo.transform.SetParent(parent.transform, false);
            RectTransform lineRect = lineGo.GetComponent<RectTransform>();
            lineRect.localScale = Vector3.one;
            lineRect.localRotation = Quaternion.identity;
            lineRect.anchorMin = Vector2.zero;
            lineRect.anchorMax = Vector2.zero;
            lineRect.pivot = new Vector2(0f, 0.5f);
            lineRect.anchoredPosition = new Vector2(0f, yPos);
            lineRect.sizeDelta = new Vector2(CavityWidth, 1.5f);

            Image lineImg = lineGo.AddComponent<Image>();
            lineImg.sprite = sprite;
            lineImg.color = new Color(0.12f, 0.11f, 0.1f, 0.65f);
            lineImg.raycastTarget = false;
        }

        private static void CreateReferenceLine(GameObject parent, string name, Sprite sprite, float yPos, float width, float height, Color color)
        {
            GameObject refGo = new GameObject(name, typeof(RectTransform));
            refGo.transform.SetParent(parent.transform, false);
            RectTransform refRect = refGo.GetComponent<RectTransform>();
            refRect.localScale = Vector3.one;
            refRect.localRotation = Quaternion.identity;
            refRect.anchorMin = Vector2.zero;
            refRect.anchorMax = Vector2.zero;
            refRect.pivot = new Vector2(0f, 0.5f);
            refRect.anchoredPosition = new Vector2(0f, yPos);
            refRect.sizeDelta = new Vector2(width, height);

            Image refImg = refGo.AddComponent<Image>();
            refImg.sprite = sprite;
            refImg.color = color;
            refImg.raycastTarget = false;
        }

        /// <summary>
        /// Takes height before width. Its bottom-left pivot makes yPos the band's lower edge.
        /// </summary>
        private static void CreateReferenceBand(GameObject parent, string name, Sprite sprite, float yPos, float height, float width, Color color)
        {
            GameObject bandGo = new GameObject(name, typeof(RectTransform));
            bandGo.transform.SetParent(parent.transform, false);
            RectTransform bandRect = bandGo.GetComponent<RectTransform>();
            bandRect.localScale = Vector3.one;
            bandRect.localRotation = Quaternion.identity;
            bandRect.anchorMin = Vector2.zero;
            bandRect.anchorMax = Vector2.zero;
            bandRect.pivot = new Vector2(0f, 0f);
            bandRect.anchoredPosition = new Vector2(0f, yPos);
            bandRect.sizeDelta = new Vector2(width, height);

            Image bandImg = bandGo.AddComponent<Image>();
            bandImg.sprite = sprite;
            bandImg.color = color;
            bandImg.raycastTarget = false;
        }

        /// <summary>
        /// An explicit fontAsset wins. Only when it is null are the source text's font and material
        /// copied, and with neither the component keeps the font it starts with.
        /// </summary>
        private static TMP_Text CreateTextElement(GameObject parent, string name, TMP_FontAsset fontAsset, TMP_Text fontSource, Vector2 centerPos, Vector2 size, float fontSize)
        {
            GameObject textGo = new GameObject(name, typeof(RectTransform));
            textGo.transform.SetParent(parent.transform, false);
            RectTransform textRect = textGo.GetComponent<RectTransform>();
            textRect.localScale = Vector3.one;
            textRect.localRotation = Quaternion.identity;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.zero;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = centerPos;
            textRect.sizeDelta = size;

            TextMeshProUGUI tmpText = textGo.AddComponent<TextMeshProUGUI>();
            if (fontAsset != null)
            {
                tmpText.font = fontAsset;
            }
            else if (fontSource != null && fontSource.font != null)
            {
                tmpText.font = fontSource.font;
                tmpText.fontMaterial = fontSource.fontMaterial;
            }
            tmpText.fontSize = fontSize;
            tmpText.enableAutoSizing = false;
            tmpText.alignment = TextAlignmentOptions.Center;
            // No wrapping plus Overflow lets text run past the rect instead of wrapping or being
            // cut off. maskable false keeps parent masks from clipping it.
            tmpText.textWrappingMode = TextWrappingModes.NoWrap;
            tmpText.overflowMode = TextOverflowModes.Overflow;
            tmpText.maskable = false;
            tmpText.raycastTarget = false;

            tmpText.margin = Vector4.zero;
            tmpText.color = Color.white;
            return tmpText;
        }

        /// <summary>
        /// Runs each frame in order: visibility gating, layout upkeep, body fill and text, status
        /// icon, then the ambient marker. Hiding uses alpha only, so this method keeps running
        /// while the widget is hidden.
        /// </summary>
        private void LateUpdate()
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.ShowThermometerHUD.Value)
            {
                if (_canvasGroup != null)
                {
                    _canvasGroup.alpha = 0f;
                }
                return;
            }

            Player player = Player.m_localPlayer;
            Hud hud = Hud.instance;
            // A missing or dead local player, or a missing or hidden HUD, hides the widget for
            // that frame.
            if (player == null || player.IsDead() || hud == null || !hud.IsVisible())
            {
                if (_canvasGroup != null)
                {
                    _canvasGroup.alpha = 0f;
                }
                return;
            }

            // Toggle CanvasGroup alpha to show seamlessly
            if (_canvasGroup != null && _canvasGroup.alpha < 1f)
            {
                _canvasGroup.alpha = 1f;
            }

            // Maintain transform integrity
            if (_rootRect != null)
            {
                // Resets any z drift every frame, matching what ApplyLayout enforces.
                if (_rootRect.localPosition.z != 0f)
                {
                    _rootRect.localPosition = new Vector3(_rootRect.localPosition.x, _rootRect.localPosition.y, 0f);
                }

                // Moves back to last sibling only when something was added after it, so it keeps
                // drawing above later HUD siblings.
                if (_rootRect.parent != null && _rootRect.GetSiblingIndex() < _rootRect.parent.childCount - 1)
                {
                    _rootRect.SetAsLastSibling();
                }

                // The default position is recomputed from the minimap each frame, so this follows
                // map changes as well as config edits. Comparing first avoids touching the rect
                // when nothing changed.
                Vector2 activePosition = GetCurrentThermometerPosition();
                if (_rootRect.anchoredPosition != activePosition)
                {
                    _rootRect.anchoredPosition = activePosition;
                }

                float activeScale = GetCurrentThermometerScale();
                if (_rootRect.localScale.x != activeScale || _rootRect.localScale.y != activeScale)
                {
                    _rootRect.localScale = new Vector3(activeScale, activeScale, 1f);
                }
            }

            SurvivalState state = SurvivalManager.CurrentState;

            // 1. Update Body Temperature
            float bodyTemp = state.BodyWarmth;
            Color bodyColor = GetTemperatureColor(bodyTemp);

            // Example: body 37 gives (37 + 12) / 67 ≈ 0.731 of the fill. Anything under −12 shows
            // empty, and anything over 55 shows full.
            float bodyNormalized = Mathf.Clamp01((bodyTemp - MinTempScale) / TempRange);

            bool isExtreme = bodyTemp < MinTempScale || bodyTemp > MaxTempScale;
            // Outside the scale, alpha swings between 0.4 and 1 by |sin(6t)|, repeating about
            // every 0.52 seconds; inside the scale it stays 1.
            float pulseAlpha = isExtreme ? (0.4f + 0.6f * Mathf.Abs(Mathf.Sin(Time.time * 6f))) : 1f;

            if (_bodyFillImage != null)
            {
                _bodyFillImage.fillAmount = bodyNormalized;
                _bodyFillImage.color = new Color(bodyColor.r, bodyColor.g, bodyColor.b, pulseAlpha);
            }

            if (_proceduralBulbImage != null)
            {
                _proceduralBulbImage.color = new Color(bodyColor.r, bodyColor.g, bodyColor.b, pulseAlpha);
            }

            if (_bodyText != null)
            {
                _bodyText.text = $"{bodyTemp:F0}°";
                // While pulsing, the text turns body-colored only in the dim part of the cycle
                // (alpha under 0.7) and is white otherwise.
                _bodyText.color = (isExtreme && pulseAlpha < 0.7f) ? bodyColor : Color.white;
            }

            // 2. Update Thermal Icon
            if (_iconImage != null)
            {
                // Maps the tier name to a lowercase icon key, and any unknown tier uses "se_warm".
                // When the icon exists it is drawn white so the art keeps its colors. When it is
                // missing, the previous sprite stays and is tinted with the body color. A null
                // tier resets to the warm or procedural icon.
                string thermalTier = TemperatureSystem.EvaluateThermalStatusTier(bodyTemp);
                if (thermalTier != null)
                {
                    string iconToLookup = thermalTier switch
                    {
                        "SE_Chilly" => "se_chilly",
                        "SE_BitterCold" => "se_bitter_cold",
                        "SE_NumbingFrost" => "se_numbing_frost",
                        "SE_Hypothermia" => "se_hypothermia",
                        "SE_Warm" => "se_warm",
                        "SE_HeatExhaustion" => "se_heat_exhaustion",
                        "SE_SevereHyperthermia" => "se_severe_hyperthermia",
                        "SE_CatastrophicScorching" => "se_catastrophic_scorching",
                        _ => "se_warm"
                    };
                    Sprite matchedIcon = ClimateAssetLoader.GetIcon(iconToLookup);
                    if (matchedIcon != null)
                    {
                        _iconImage.sprite = matchedIcon;
                        _iconImage.color = isExtreme ? new Color(1f, 1f, 1f, pulseAlpha) : Color.white;
                    }
                    else
                    {
                        _iconImage.color = isExtreme ? new Color(bodyColor.r, bodyColor.g, bodyColor.b, pulseAlpha) : bodyColor;
                    }
                }
                else
                {
                    Sprite fallbackIcon = ClimateAssetLoader.GetIcon("se_warm") ?? GetThermalIconSprite();
                    _iconImage.sprite = fallbackIcon;
                    _iconImage.color = bodyColor;
                }
            }

            // 3. Update Ambient Temperature Marker
            float ambientTemp = state.AmbientTemperature;
            // The same color mapping tints both the arrow and the badge text.
            Color ambientColor = GetTemperatureColor(ambientTemp);
            float ambientNormalized = Mathf.Clamp01((ambientTemp - MinTempScale) / TempRange);

            if (_ambientMarkerRect != null)
            {
                // The marker travels the body fill's span from Init, so it matches the scale of
                // whichever backing was built. Example with the custom backing: ambient 17° gives
                // (17 + 12) / 67 = 0.433, so the marker sits at 17.96 + 0.433 × 113.31 ≈ 67.0.
                float fillY = _bodyFillRect.anchoredPosition.y;
                float fillHeight = _bodyFillRect.sizeDelta.y;
                float markerY = fillY + (fillHeight * ambientNormalized);
                _ambientMarkerRect.anchoredPosition = new Vector2(ColumnWidth, markerY);
            }

            if (_ambientMarkerImage != null)
            {
                _ambientMarkerImage.color = ambientColor;
            }

            if (_ambientBadgeText != null)
            {
                // The color rich-text tag, built from RGB hex only, overrides the badge's white
                // base color; the tag carries no alpha.
                _ambientBadgeText.text = $"<color=#{ColorUtility.ToHtmlStringRGB(ambientColor)}>{FormatTemp(ambientTemp)}</color>";
            }
        }

        private static string FormatTemp(float val)
        {
            // Positives get an explicit plus sign, and values from −0.5 to 0.5, which round to
            // zero, read "0°". Examples: 3.6 gives "+4°" and −7.2 gives "-7°".
            if (val > 0.5f) return $"+{val:F0}°";
            if (val < -0.5f) return $"{val:F0}°";
            return "0°";
        }

        private static Color GetTemperatureColor(float temp)
        {
            return TemperatureSystem.GetTemperatureColor(temp);
        }

        /// <summary>
        /// A 2 × 2 white texture built once. Images tint it, so the white base lets each Image
        /// color set the final color.
        /// </summary>
        private static Sprite GetWhiteSprite()
        {
            if (_solidWhiteSprite != null) return _solidWhiteSprite;
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.SetPixels(new Color[] { Color.white, Color.white, Color.white, Color.white });
            tex.Apply();
            _solidWhiteSprite = Sprite.Create(tex, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
            return _solidWhiteSprite;
        }

        /// <summary>
        /// Builds an 8 × 10 triangle whose half-height grows from 0 at x 0 to 4.5 at x 7. Example:
        /// at x 1 the limit is 4.5 / 7 + 0.35 ≈ 0.99, which fills rows 4 and 5. At x 0 the limit is
        /// 0.35, below the 0.5 distance of the nearest rows, so that column stays clear.
        /// </summary>
        private static Sprite GetArrowSprite()
        {
            if (_arrowSprite != null) return _arrowSprite;

            int width = 8;
            int height = 10;
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[width * height];

            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.clear;

            float centerY = (height - 1) / 2f;
            for (int x = 0; x < width; x++)
            {
                float halfHeightAtX = (x / (float)(width - 1)) * centerY;
                for (int y = 0; y < height; y++)
                {
                    float distY = Mathf.Abs(y - centerY);
                    if (distY <= halfHeightAtX + 0.35f)
                    {
                        pixels[y * width + x] = Color.white;
                    }
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // The left-centre pivot matches the marker's pivot, so the sprite's edge sits on the
            // column.
            _arrowSprite = Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0f, 0.5f), 100f);
            return _arrowSprite;
        }

        /// <summary>
        /// Builds a 64 × 64 disc centred at 31.5 with radius 31. Alpha is radius − dist + 0.5
        /// clamped, so it is fully opaque up to 30.5 and ramps to 0.5 at the rim. Pixels beyond 31
        /// stay clear.
        /// </summary>
        private static Sprite GetCircleSprite()
        {
            if (_circleSprite != null) return _circleSprite;

            int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];

            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.clear;

            Vector2 center = new Vector2((size - 1) / 2f, (size - 1) / 2f);
            float radius = (size - 2) / 2f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);
                    if (dist <= radius)
                    {
                        // Anti-alias edges slightly
                        float alpha = Mathf.Clamp01(radius - dist + 0.5f);
                        pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                    }
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            _circleSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _circleSprite;
        }

        /// <summary>
        /// Draws a 32 × 32 icon from a ring, a dot, a column, a taper and four ray stubs. Pixels
        /// are only ever set to white, so the overlapping shapes combine in any order.
        /// </summary>
        private static Sprite GetThermalIconSprite()
        {
            if (_thermalIconSprite != null) return _thermalIconSprite;
            
            int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];

            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.clear;

            Vector2 center = new Vector2(size * 0.5f, size * 0.5f);
            float outerRadius = 11.5f;
            // The ring covers distances 9.3 to 11.5 from (16, 16).
            float innerRadius = outerRadius - 2.2f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);

                    // Base Circle (Donut ring)
                    if (dist <= outerRadius && dist >= innerRadius)
                    {
                        pixels[y * size + x] = Color.white;
                    }

                    // Radiator dot
                    if (Vector2.Distance(new Vector2(x, y), new Vector2(16f, 10f)) <= 3.8f)
                    {
                        pixels[y * size + x] = Color.white;
                    }

                    // Thermometer Column
                    if (x >= 14 && x <= 17 && y >= 10 && y <= 20)
                    {
                        pixels[y * size + x] = Color.white;
                    }

                    // Thermometer taper
                    if (y >= 20 && y <= 23)
                    {
                        // Half-width shrinks from 3 at y 20 (x 13 to 18) to 1 at y 22 (x 15 and
                        // 16). At y 23 no integer x lies within 0 of 15.5.
                        int halfWidth = 23 - y;
                        if (Mathf.Abs(x - 15.5f) <= halfWidth)
                        {
                            pixels[y * size + x] = Color.white;
                        }
                    }

                    // Crosshair sun rays around the ring
                    if (dist >= (outerRadius - 0.5f) && dist <= (outerRadius + 2f))
                    {
                        // Within the band from 11 to 13.5, only pixels within 1.2 of row 16 or
                        // column 16 qualify, which leaves four short stubs at the cardinal points.
                        if (Mathf.Abs(x - 16f) <= 1.2f || Mathf.Abs(y - 16f) <= 1.2f)
                        {
                            pixels[y * size + x] = Color.white;
                        }
                    }
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            _thermalIconSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _thermalIconSprite;
        }

        /// <summary>
        /// Walks the hierarchy depth-first and sets every descendant to the same layer.
        /// </summary>
        private static void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null) return;
            obj.layer = layer;
            for (int i = 0; i < obj.transform.childCount; i++)
                SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer);
        }

        /// <summary>
        /// Each present entry gets the same handler. Any entry that is null is skipped here and in
        /// UnsubscribeConfigEvents alike.
        /// </summary>
        private void SubscribeConfigEvents()
        {
            if (ModConfig.UseCustomPosition != null)
            {
                ModConfig.UseCustomPosition.SettingChanged += OnLayoutConfigChanged;
            }
            if (ModConfig.ThermometerPositionX != null)
            {
                ModConfig.ThermometerPositionX.SettingChanged += OnLayoutConfigChanged;
            }
            if (ModConfig.ThermometerPositionY != null)
            {
                ModConfig.ThermometerPositionY.SettingChanged += OnLayoutConfigChanged;
            }
            if (ModConfig.ThermometerScale != null)
            {
                ModConfig.ThermometerScale.SettingChanged += OnLayoutConfigChanged;
            }
        }

        private void UnsubscribeConfigEvents()
        {
            if (ModConfig.UseCustomPosition != null)
            {
                ModConfig.UseCustomPosition.SettingChanged -= OnLayoutConfigChanged;
            }
            if (ModConfig.ThermometerPositionX != null)
            {
                ModConfig.ThermometerPositionX.SettingChanged -= OnLayoutConfigChanged;
            }
            if (ModConfig.ThermometerPositionY != null)
            {
                ModConfig.ThermometerPositionY.SettingChanged -= OnLayoutConfigChanged;
            }
            if (ModConfig.ThermometerScale != null)
            {
                ModConfig.ThermometerScale.SettingChanged -= OnLayoutConfigChanged;
            }
        }

        /// <summary>
        /// Reapplies layout at once, even while the widget is hidden. LateUpdate would otherwise
        /// pick up the change only once visible again.
        /// </summary>
        private void OnLayoutConfigChanged(object sender, EventArgs e)
        {
            ApplyLayout();
            VikingClimatePlugin.Log.LogInfo($"[HUDThermometer] Layout updated via config change. Position: {GetCurrentThermometerPosition()}, Scale: {GetCurrentThermometerScale():F2}");
        }

        /// <summary>
        /// Called from Init and from the config handler. A rect missing because Init returned early
        /// makes this do nothing.
        /// </summary>
        public void ApplyLayout()
        {
            if (_rootRect == null) return;
            _rootRect.anchoredPosition = GetCurrentThermometerPosition();
            float activeScale = GetCurrentThermometerScale();
            _rootRect.localScale = new Vector3(activeScale, activeScale, 1f);
            if (_rootRect.localPosition.z != 0f)
            {
                _rootRect.localPosition = new Vector3(_rootRect.localPosition.x, _rootRect.localPosition.y, 0f);
            }
        }

        /// <summary>
        /// Clears the static reference only if it is this component, so a replacement attached
        /// since then is kept.
        /// </summary>
        private void OnDestroy()
        {
            UnsubscribeConfigEvents();
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
