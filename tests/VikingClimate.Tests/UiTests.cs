/*
 * Checks the plugin's visual side through the test World. It covers the HUD thermometer's
 * readouts, placement and visibility, the frost and heat vignettes with the game's heat shimmer,
 * the cold-breath particles and the insulation tint. It also covers the piece and fire inspector
 * with its highlights and hotkeys, and how ClimateAssetLoader finds, caches and rebuilds PNG
 * sprites. Tests pin air and body with Pin, run frames, then read UI components, emission values
 * held by MaterialMan, and GUI text drawn in the current frame. TempAssets redirects BepInEx's
 * plugin folder to a temporary one and undoes every file, folder and loader cache it touched, so
 * loader tests don't affect each other.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingClimate.Configuration;
using VikingClimate.Core;
using VikingClimate.Example;
using VikingClimate.Features.Temperature;
using VikingClimate.UI;
using Xunit;

namespace VikingClimate.Tests
{
    public class UiTests
    {
        /// <summary>
        /// Shader property id of the emission colour; highlights are read back as this property's
        /// value per object.
        /// </summary>
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        // Holds air and body at one temperature so the tick keeps the body there.
        private static void Pin(float air, float body)
        {
            ModConfig.DebugFreezeAmbientTemp.Value = true;
            ModConfig.DebugForcedAmbientTemp.Value = air;
            SurvivalManager.CurrentState.BodyWarmth = body;
        }

        /// <summary>
        /// Searches inactive children too, and throws when no child has the name.
        /// </summary>
        private static T Child<T>(Component root, string name) where T : Component =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name).GetComponent<T>();

        /// <summary>
        /// Places the game camera at from, looking along dir, to choose what the inspector looks
        /// at.
        /// </summary>
        private static void Aim(Vector3 from, Vector3 dir)
        {
            GameCamera.instance.transform.position = from;
            GameCamera.instance.transform.rotation = Quaternion.LookRotation(dir);
        }

        /// <summary>
        /// Fails with the object's name when it holds no emission value; otherwise returns the
        /// colour.
        /// </summary>
        private static Color Highlight(GameObject go)
        {
            Assert.True(MaterialMan.instance.TryGetValue(go, Emission, out Color c), go.name + " not highlighted");
            return c;
        }

        /// <summary>
        /// Compares red, green and blue to three decimals; alpha is not checked.
        /// </summary>
        private static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        /// <summary>
        /// Returns the drawn text only when it was drawn this frame, so text left from an earlier
        /// frame reads as empty.
        /// </summary>
        private static string DrawnThisFrame() => GUI.DrawnTextFrame == Time.frameCount ? string.Join("\n", GUI.DrawnText) : "";

        [Fact]
        public void J18_ThermometerShowsBodyAmbientAndTierAndFollowsSettingsLive()
        {
            World.Start();
            Pin(-5f, -3f);
            World.Run(1.1f);
            HUDThermometer hud = Object.FindObjectOfType<HUDThermometer>();
            Assert.Same(Hud.instance.m_rootObject.transform, hud.transform.parent);
            // A sorting order of at least 50 keeps the thermometer canvas above canvases with
            // lower orders.
            Assert.True(hud.GetComponent<Canvas>().sortingOrder >= 50);
            Assert.Equal(1f, hud.GetComponent<CanvasGroup>().alpha);

            SurvivalState s = SurvivalManager.CurrentState;
            Assert.Equal($"{s.BodyWarmth:F0}°", Child<TMP_Text>(hud, "BodyText").text);
            // The fill maps body warmth linearly from -12 to 55: at -3 it is (-3 + 12) / 67, about
            // 0.134.
            Assert.Equal((s.BodyWarmth + 12f) / 67f, Child<Image>(hud, "BodyFill").fillAmount, 3);
            // The ambient marker uses the same scale over 104 units above a 28-unit base; at -5
            // air it sits at 28 + 104 x 7/67, about 38.87.
            Assert.Equal(28f + 104f * (s.AmbientTemperature + 12f) / 67f, Child<RectTransform>(hud, "AmbientIndicator").anchoredPosition.y, 2);
            AssertColor(TemperatureSystem.GetTemperatureColor(s.BodyWarmth), Child<Image>(hud, "ThermalIcon").color);

            RectTransform rect = hud.GetComponent<RectTransform>();
            // Default anchored position before any custom placement.
            Assert.Equal(new Vector2(-265f, -30f), rect.anchoredPosition);
            ModConfig.UseCustomPosition.Value = true;
            ModConfig.ThermometerPositionX.Value = -400f;
            ModConfig.ThermometerPositionY.Value = -80f;
            ModConfig.ThermometerScale.Value = 1.5f;
            // One short tick is enough for the new position and scale to apply.
            World.Run(0.1f);
            Assert.Equal(new Vector2(-400f, -80f), rect.anchoredPosition);
            Assert.Equal(1.5f, rect.localScale.x);

            // Hiding sets the canvas group's alpha to 0 rather than removing the HUD.
            ModConfig.ShowThermometerHUD.Value = false;
            World.Run(0.1f);
            Assert.Equal(0f, hud.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void J19_FrostAndHeatVignettesFollowBodyWarmthAndHeatDrivesShimmer()
        {
            World.Start();
            Image frost = Object.FindObjectOfType<ScreenFrostOverlay>().GetComponent<Image>();
            Image heat = Object.FindObjectOfType<ScreenHeatOverlay>().GetComponent<Image>();
            HeatDistortImageEffect shimmer = GameCamera.instance.m_heatDistortImageEffect;

            Pin(-5f, -5f);
            World.Run(1f);
            Assert.True(frost.enabled);
            // Frost alpha is interpolated between 0.02 and 0.1; at -5 the expected fraction is
            // 5/20.
            Assert.Equal(Mathf.Lerp(0.02f, 0.1f, 5f / 20f), frost.color.a, 3);
            Assert.False(heat.enabled);
            Assert.False(shimmer.enabled);
            // the game's own heat shimmer is left alone while the body is not hot
            shimmer.enabled = true;
            shimmer.m_intensity = 0.6f;
            World.Run(0.5f);
            Assert.True(shimmer.enabled);
            Assert.Equal(0.6f, shimmer.m_intensity);

            Pin(42f, 42f);
            World.Run(1f);
            // At 42 the expected fraction is 4/17, used both for heat alpha between 0.015 and 0.1
            // and for shimmer intensity between 0.05 and 0.3.
            float t = 4f / 17f;
            Assert.False(frost.enabled);
            Assert.True(heat.enabled);
            Assert.Equal(Mathf.Lerp(0.015f, 0.1f, t), heat.color.a, 3);
            Assert.True(shimmer.enabled);
            Assert.Equal(Mathf.Lerp(0.05f, 0.3f, t), shimmer.m_intensity, 3);
        }

        [Fact]
        public void J20_BreathPuffsOnlyWhenBodyOrAirIsCold()
        {
            Player player = World.Start();
            Assert.NotNull(player.GetComponent<ColdBreathEmitter>());
            // Breath comes from the player's child ParticleSystem; EmitCalls counts bursts and
            // TotalEmitted counts particles, both cumulative.
            ParticleSystem breath = player.GetComponentInChildren<ParticleSystem>();
            Pin(20f, 20f);
            World.Run(5f, 0.5f);
            // A warm body in warm air makes no puff in five seconds.
            Assert.Equal(0, breath.EmitCalls);

            Pin(-5f, -5f);
            World.Run(4.5f, 0.5f);
            // At -5 for 4.5 seconds there is exactly one burst, of 4 or 5 particles.
            Assert.Equal(1, breath.EmitCalls);
            Assert.InRange(breath.TotalEmitted, 4, 5);

            // A cold body alone is enough to puff even when the air is warm.
            Pin(10f, 5f);
            World.Run(4.5f, 0.5f);
            Assert.True(breath.EmitCalls > 1, "cold body in warm air");

            // Counts are cumulative, so this phase compares against the count taken before it.
            int before = breath.EmitCalls;
            Pin(-2f, 20f);
            World.Run(6f, 0.5f);
            Assert.True(breath.EmitCalls > before, "warm body in freezing air");
        }

        [Fact]
        public void J23_InspectorReadsPiecesAndFiresHighlightsLocksAndShowsGraph()
        {
            Player player = World.Start();
            Fireplace fire = World.Hut();
            World.Run(1.1f);
            // The hut's north wall and roof pieces, found by name.
            GameObject wallN = Object.FindObjectsOfType<Piece>().First(p => p.name == "wood_wall_n").gameObject;
            GameObject roof = Object.FindObjectsOfType<Piece>().First(p => p.name == "wood_roof").gameObject;
            Assert.NotNull(player.GetComponent<ThermalPieceInspector>());

            // From 1.5 above the origin looking forward, the view meets the north wall: the wall
            // gets the orange hover highlight and the roof a dimmer teal.
            Aim(World.Origin + Vector3.up * 1.5f, Vector3.forward);
            World.Run(0.3f);
            Assert.Contains("[ THERMAL INSPECTION ]</color></b> <color=yellow><b>wood_wall_n", DrawnThisFrame());
            AssertColor(new Color(1f, 0.6f, 0.15f) * 0.75f, Highlight(wallN));
            AssertColor(new Color(0.2f, 0.85f, 0.65f) * 0.45f, Highlight(roof));

            // A low view looking along +x meets the fire, which gets the heat-source highlight.
            Aim(World.Origin + new Vector3(-0.5f, 0.25f, 0f), Vector3.right);
            World.Run(0.2f);
            Assert.Contains("[ HEAT SOURCE INSPECTION ]</color></b> <color=yellow><b>Fire", DrawnThisFrame());
            AssertColor(new Color(1f, 0.35f, 0.05f) * 0.9f, Highlight(fire.gameObject));

            // L locks the inspector to the fire; looking back at the wall keeps the fire panel,
            // marks it locked and tints the wall yellow.
            Input.Press(KeyCode.L);
            World.Run(0.1f);
            Aim(World.Origin + Vector3.up * 1.5f, Vector3.forward);
            World.Run(0.2f);
            Assert.Contains("[Locked to Fire]", DrawnThisFrame());
            AssertColor(new Color(1f, 0.35f, 0.05f) * 0.9f, Highlight(fire.gameObject));
            AssertColor(new Color(1f, 0.95f, 0.35f) * 0.9f, Highlight(wallN));

            // The second L releases the lock and F8 turns on the aggregated graph view, which
            // highlights wall and roof in graph colours.
            Input.Press(KeyCode.L);
            Input.Press(KeyCode.F8);
            World.Run(0.2f);
            Assert.True(ModConfig.InspectAggregatedGraph.Value);
            Assert.DoesNotContain("[Locked to", DrawnThisFrame());
            Assert.Contains("[ CONNECTED GRAPH PROFILE ]", DrawnThisFrame());
            AssertColor(new Color(1f, 0.65f, 0.15f) * 0.85f, Highlight(wallN));
            AssertColor(new Color(0.2f, 0.8f, 0.9f) * 0.4f, Highlight(roof));

            // F7 turns hover inspection off, which clears the drawn text and every emission
            // highlight.
            Input.Press(KeyCode.F7);
            World.Run(0.2f);
            Assert.False(ModConfig.ShowPieceHoverDebug.Value);
            Assert.Equal("", DrawnThisFrame());
            Assert.Empty(MaterialMan.instance.GetObjectsWithValue(Emission));
        }

        [Fact]
        public void J24_NearbyPiecesTintedByInsulationWhileOnAndUntintedWhenOff()
        {
            Player player = World.Start();
            World.Hut(player);
            // A wall 40 units away is outside the tint range and must stay untinted.
            GameObject far = Host.BuildPiece("wood_wall_far", World.Origin + new Vector3(40f, 1.5f, 0f), new Vector3(0.2f, 3f, 6f), WearNTear.MaterialType.Wood, player).gameObject;
            ModConfig.ShowPieceHoverDebug.Value = false;
            ModConfig.HighlightPieceInsulation.Value = true;
            World.Run(1f);

            List<Piece> hut = Object.FindObjectsOfType<Piece>().Where(p => p.name.StartsWith("wood_") && p.gameObject != far).ToList();
            // The hut has six wood pieces, each tinted with the colour for its graph node's
            // insulation factor.
            Assert.Equal(6, hut.Count);
            foreach (Piece piece in hut)
            {
                Assert.True(ThermalGraphManager.Instance.TryGetNode(piece.gameObject.GetInstanceID(), out PieceThermalNode node));
                AssertColor(PieceInsulationVisualizer.GetInsulationColor(node.InsulationFactor), Highlight(piece.gameObject));
            }
            Assert.False(MaterialMan.instance.TryGetValue(far, Emission, out _));

            // Turning the setting off removes every tint on the next tick.
            ModConfig.HighlightPieceInsulation.Value = false;
            World.Run(0.1f);
            Assert.Empty(MaterialMan.instance.GetObjectsWithValue(Emission));
        }

        [Fact]
        public void J27_PngOverridesReplaceDrawnFallbacksOfTheThermometer()
        {
            World.Start();
            World.Run(0.2f);
            HUDThermometer hud = Object.FindObjectOfType<HUDThermometer>();
            // Without PNGs the thermometer uses drawn fallbacks: a 32-pixel icon and a Cavity
            // child.
            Assert.Equal(32, Child<Image>(hud, "ThermalIcon").sprite.texture.width);
            Assert.NotNull(Child<Transform>(hud, "Cavity"));

            using var assets = new TempAssets();
            assets.Png(Path.Combine(assets.Plugins, "VikingClimate", "assets", "icons", "se_warm.png"), 64, 48);
            assets.Png(Path.Combine(assets.Plugins, "VikingClimate", "assets", "ui", "thermometer_back.png"), 40, 160);
            assets.Png(Path.Combine(assets.Plugins, "VikingClimate", "assets", "icons", "se_numbing_frost.png"), 24, 24);
            // Starts the world again so the HUD is rebuilt with the overrides present.
            World.Start();
            World.Run(0.2f);
            hud = Object.FindObjectOfType<HUDThermometer>();
            Sprite icon = Child<Image>(hud, "ThermalIcon").sprite;
            Assert.Equal(64, icon.texture.width);
            // The HUD uses the loader's cached sprite instance, and the PNG backing plate replaces
            // the drawn cavity.
            Assert.Same(icon, ClimateAssetLoader.GetIcon("se_warm"));
            Assert.Equal(160, Child<Image>(hud, "BackingPlate").sprite.texture.height);
            Assert.DoesNotContain(hud.GetComponentsInChildren<Transform>(true), t => t.name == "Cavity");

            // At -3 the tier is Numbing Frost, so the icon switches to its 24-pixel override.
            Pin(-5f, -3f);
            World.Run(1.1f);
            Assert.Equal(24, Child<Image>(hud, "ThermalIcon").sprite.texture.width);
        }

        [Fact]
        public void AssetLoader_SearchOrder_SubfolderOverShared_PluginDirOverBepInEx_ThenWorkingFolder()
        {
            World.Start();
            using var assets = new TempAssets();
            // Folder beside the plugin assembly; files written here are tracked by TempAssets and
            // deleted on dispose.
            string dllAssets = Path.Combine(Path.GetDirectoryName(typeof(ClimateAssetLoader).Assembly.Location), "assets", "icons");
            string own = Path.Combine(assets.Plugins, "VikingClimate", "assets", "icons");
            string shared = Path.Combine(assets.Plugins, "assets", "icons");
            string work = Path.Combine(Directory.GetCurrentDirectory(), "VikingClimate", "assets", "icons");

            // Each case uses its own name, a to d, so an earlier cached lookup can't answer a
            // later one.
            assets.Png(Path.Combine(shared, assets.Name + "a.png"), 8, 8);
            assets.Png(Path.Combine(own, assets.Name + "a.png"), 16, 16);
            // The plugin's own subfolder beats the shared assets folder.
            Assert.Equal(16, ClimateAssetLoader.GetIcon(assets.Name + "a").texture.width);

            assets.Png(Path.Combine(own, assets.Name + "b.png"), 16, 16);
            assets.Png(Path.Combine(dllAssets, assets.Name + "b.png"), 4, 4);
            // The folder beside the assembly beats the BepInEx plugin folder.
            Assert.Equal(4, ClimateAssetLoader.GetIcon(assets.Name + "b").texture.width);

            assets.Png(Path.Combine(work, assets.Name + "c.png"), 12, 12);
            // The working folder is used when no other folder has the file, but it loses to the
            // shared folder.
            Assert.Equal(12, ClimateAssetLoader.GetIcon(assets.Name + "c").texture.width);
            assets.Png(Path.Combine(shared, assets.Name + "d.png"), 8, 8);
            assets.Png(Path.Combine(work, assets.Name + "d.png"), 12, 12);
            Assert.Equal(8, ClimateAssetLoader.GetIcon(assets.Name + "d").texture.width);
        }

        [Fact]
        public void AssetLoader_Cache_IgnoresCase_RebuildsDestroyedSprite_DoesNotCacheFailures()
        {
            World.Start();
            using var assets = new TempAssets();
            string dir = Path.Combine(assets.Plugins, "VikingClimate", "assets", "icons");
            string file = Path.Combine(dir, assets.Name + ".png");

            // Missing, empty and non-PNG files all return null, and none is cached, so the valid
            // file written later still loads.
            Assert.Null(ClimateAssetLoader.GetIcon(assets.Name));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, new byte[0]);
            Assert.Null(ClimateAssetLoader.GetIcon(assets.Name));
            File.WriteAllText(file, "not a png at all, just some text");
            Assert.Null(ClimateAssetLoader.GetIcon(assets.Name));
            assets.Png(file, 10, 20);
            Sprite sprite = ClimateAssetLoader.GetIcon(assets.Name);
            Assert.Equal(20, sprite.texture.height);

            File.Delete(file);
            // With the file gone, an upper-case name still returns the same sprite, so lookups
            // ignore case and are served from the cache.
            Assert.Same(sprite, ClimateAssetLoader.GetIcon(assets.Name.ToUpperInvariant()));
            Object.DestroyImmediate(sprite);
            // A destroyed sprite is rebuilt as a new sprite over the cached texture, without the
            // file.
            Sprite rebuilt = ClimateAssetLoader.GetIcon(assets.Name);
            Assert.NotNull(rebuilt);
            Assert.NotSame(sprite, rebuilt);
            Assert.Same(sprite.texture, rebuilt.texture);
        }

        [Fact]
        public void Vignettes_StartStrictlyPastTheirStartTemperatures_AndStandAsideWhenOff()
        {
            World.Start();
            Image frost = Object.FindObjectOfType<ScreenFrostOverlay>().GetComponent<Image>();
            Image heat = Object.FindObjectOfType<ScreenHeatOverlay>().GetComponent<Image>();
            HeatDistortImageEffect shimmer = GameCamera.instance.m_heatDistortImageEffect;
            // Raised start temperatures let both sides of each edge be tested at easy values.
            ModConfig.FrostVignetteStartTemp.Value = 10f;
            ModConfig.HeatVignetteStartTemp.Value = 30f;

            // A body equal to the start shows no frost, and one degree past it does.
            Pin(10f, 10f);
            World.Run(1f);
            Assert.False(frost.enabled);
            Pin(9f, 9f);
            World.Run(1f);
            Assert.True(frost.enabled);
            // One degree past 10 gives 1/30; this and the 5/20 at -5 in J19 both fit a ramp that
            // reaches full strength at -20.
            Assert.Equal(Mathf.Lerp(0.02f, 0.1f, 1f / 30f), frost.color.a, 3);

            Pin(30f, 30f);
            World.Run(1f);
            Assert.False(frost.enabled);
            Assert.False(heat.enabled);
            Assert.False(shimmer.enabled);
            Pin(31f, 31f);
            World.Run(1f);
            // 1/25 likewise fits a heat ramp ending at 55, as does 4/17 at 42 in J19.
            Assert.Equal(Mathf.Lerp(0.015f, 0.1f, 1f / 25f), heat.color.a, 3);
            Assert.True(shimmer.enabled);

            // With vignettes off, the shimmer is forced off at intensity 0, unlike the not-hot
            // case in J19 where the game's shimmer is left alone.
            ModConfig.EnableScreenVignettes.Value = false;
            World.Run(0.1f);
            Assert.False(heat.enabled);
            Assert.False(shimmer.enabled);
            Assert.Equal(0f, shimmer.m_intensity);

            ModConfig.EnableScreenVignettes.Value = true;
            // A maximum alpha of 0 keeps the frost image disabled even when cold.
            ModConfig.FrostVignetteMaxAlpha.Value = 0f;
            Pin(-5f, -5f);
            World.Run(1f);
            Assert.False(frost.enabled);
        }

        [Fact]
        public void Inspector_HotkeysIgnoredWhileChatConsoleOrTextInputHasFocus()
        {
            World.Start();
            Chat chat = new GameObject("Chat").AddComponent<Chat>();
            try
            {
                // Each focus source is tried alone, with the others reset first, and must block
                // both hotkeys: hover debug stays on and the graph view stays off.
                foreach (System.Action focus in new System.Action[]
                {
                    () => chat.m_hasFocus = true,
                    () => TextInput.s_visible = true,
                    () => global::Console.s_visible = true,
                })
                {
                    chat.m_hasFocus = false;
                    TextInput.s_visible = global::Console.s_visible = false;
                    focus();
                    Input.Press(KeyCode.F7);
                    Input.Press(KeyCode.F8);
                    World.Run(0.1f);
                    Assert.True(ModConfig.ShowPieceHoverDebug.Value);
                    Assert.False(ModConfig.InspectAggregatedGraph.Value);
                }

                // With nothing focused F7 works again, showing the block came from focus.
                TextInput.s_visible = global::Console.s_visible = chat.m_hasFocus = false;
                Input.Press(KeyCode.F7);
                World.Run(0.1f);
                Assert.False(ModConfig.ShowPieceHoverDebug.Value);
            }
            finally
            {
                // The focus flags are static and would carry into later tests if left set.
                TextInput.s_visible = global::Console.s_visible = false;
            }
        }

        /// <summary>
        /// Points BepInEx's plugin folder at a temp folder, writes header-only PNGs, and on dispose
        /// removes every file it wrote, restores the folder and empties the loader's caches.
        /// </summary>
        private sealed class TempAssets : System.IDisposable
        {
            /// <summary>
            /// Captured at construction so Dispose can restore BepInEx's real plugin folder.
            /// </summary>
            private readonly string m_oldPlugins = Paths.PluginPath;
            private readonly List<string> m_created = new List<string>();
            /// <summary>
            /// A unique temp folder and asset name per instance, so tests don't collide on files or
            /// cache entries.
            /// </summary>
            public readonly string Plugins = Path.Combine(Path.GetTempPath(), "vc-t5-" + System.Guid.NewGuid().ToString("N"));
            public readonly string Name = "vct5" + System.Guid.NewGuid().ToString("N").Substring(0, 8);

            public TempAssets()
            {
                Paths.PluginPath = Plugins;
            }

            public void Png(string path, int width, int height)
            {
                string dir = Path.GetDirectoryName(path);
                // Records each missing folder from the target up to the first existing ancestor,
                // so Dispose removes exactly the folders this instance created.
                for (string d = dir; !Directory.Exists(d); d = Path.GetDirectoryName(d))
                {
                    m_created.Add(d);
                }
                Directory.CreateDirectory(dir);
                var bytes = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' };
                // Width and height are written as four bytes each, most significant first.
                bytes.AddRange(new[] { (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width });
                bytes.AddRange(new[] { (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height });
                bytes.AddRange(new byte[] { 8, 6, 0, 0, 0, 0, 0, 0, 0 });
                File.WriteAllBytes(path, bytes.ToArray());
                // Files go to the front of the list so they are deleted before the folders that
                // hold them.
                m_created.Insert(0, path);
            }

            public void Dispose()
            {
                Paths.PluginPath = m_oldPlugins;
                foreach (string p in m_created)
                {
                    if (File.Exists(p)) File.Delete(p);
                    else if (Directory.Exists(p)) Directory.Delete(p, true);
                }
                if (Directory.Exists(Plugins)) Directory.Delete(Plugins, true);
                // Empties the loader's private static sprite and texture caches through
                // reflection, so sprites from removed files can't answer later lookups.
                foreach (string field in new[] { "s_spriteCache", "s_textureCache" })
                {
                    object cache = typeof(ClimateAssetLoader).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    cache.GetType().GetMethod("Clear").Invoke(cache, null);
                }
            }
        }
    }
}
