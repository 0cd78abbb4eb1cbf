using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace VikingClimate.UI
{
    /// <summary>
    /// Runtime asset loader for VikingClimate's PNG-based UI overrides.
    ///
    /// Resolution order (first match wins):
    ///   1. Next to the plugin DLL:    assets/&lt;relativePath&gt;.png
    ///   2. BepInEx plugin dir:        BepInEx/plugins/VikingClimate/assets/&lt;relativePath&gt;.png
    ///                                 then BepInEx/plugins/assets/&lt;relativePath&gt;.png
    ///   3. Current directory:         assets/&lt;relativePath&gt;.png, then VikingClimate/assets/&lt;relativePath&gt;.png
    ///   4. Embedded manifest resource: VikingClimate.assets.&lt;relativePath&gt;.png
    ///
    /// Relative paths use '/' separators on ALL platforms (relative to assets/) and MUST include the
    /// subfolder (e.g. "ui/weather_bg_panel", "icons/food_lerns"). The file extension is added
    /// automatically if missing. Both sprites and raw textures are cached; subsequent calls return
    /// the cached instance without re-reading the disk.
    /// </summary>
    public static class ClimateAssetLoader
    {
        /// <summary>
        /// Keys are the path exactly as the caller passed it, compared without case. "UI/Foo" and
        /// "ui/foo" share an entry, but "ui/foo" and "ui/foo.png" are cached separately even though
        /// both resolve to the same file.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_spriteCache = new Dictionary<string, Sprite>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Texture2D> s_textureCache = new Dictionary<string, Texture2D>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary> Gets a cached icon sprite from the 'icons/' subfolder (e.g. "food_lerns.png"). </summary>
        public static Sprite GetIcon(string iconName)
        {
            return LoadSprite("icons/" + iconName);
        }

        /// <summary> Gets a cached UI panel sprite from the 'ui/' subfolder (e.g. "weather_bg_panel.png"). </summary>
        public static Sprite GetUISprite(string spriteName)
        {
            return LoadSprite("ui/" + spriteName);
        }

        /// <summary>
        /// Loads and caches a Sprite from a relative path under assets/ (e.g. "ui/weather_bg_panel" or
        /// "icons/food_lerns"). Returns null if the asset cannot be located on disk or in the embedded
        /// manifest.
        /// </summary>
        public static Sprite LoadSprite(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;

            // The null test uses Unity's overloaded equality, so a destroyed sprite counts as
            // missing and is rebuilt rather than returned.
            if (s_spriteCache.TryGetValue(relativePath, out var cached) && cached != null)
            {
                return cached;
            }

            // A sprite rebuilt after the old one was destroyed reuses the cached texture, if that
            // texture still exists.
            var tex = LoadTexture(relativePath);
            if (tex == null) return null;

            // The pivot is the centre at 100 pixels per unit, so a 256x128 image is 2.56 by 1.28
            // world units.
            Sprite sprite = Sprite.Create(
                tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = Path.GetFileNameWithoutExtension(relativePath);

            s_spriteCache[relativePath] = sprite;
            return sprite;
        }

        /// <summary>
        /// Loads and caches a Texture2D from a relative path under assets/. Subsequent calls return the cached
        /// texture for the same path.
        /// </summary>
        public static Texture2D LoadTexture(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return null;

            if (s_textureCache.TryGetValue(relativePath, out var cached) && cached != null)
            {
                return cached;
            }

            byte[] bytes = null;
            string source = "none";

            // Both separators become the platform separator. For example, "ui/weather_bg_panel"
            // becomes "ui\weather_bg_panel.png" on Windows.
            string normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            if (!normalized.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase))
                normalized += ".png";

            // An exception here skips the remaining disk locations and falls through to the
            // embedded resource.
            try
            {
                // 1. Plugin DLL directory: assets/<relativePath>.png
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                if (!string.IsNullOrEmpty(pluginDir))
                {
                    string p1 = Path.Combine(pluginDir, "assets", normalized);
                    if (File.Exists(p1))
                    {
                        bytes = File.ReadAllBytes(p1);
                        source = $"plugin dir: {p1}";
                    }
                }

                // 2. BepInEx plugin directory: BepInEx/plugins/VikingClimate/assets/<relativePath>.png
                //    and BepInEx/plugins/assets/<relativePath>.png
                if (bytes == null && !string.IsNullOrEmpty(BepInEx.Paths.PluginPath))
                {
                    // A file in the VikingClimate subfolder wins over one in the shared
                    // plugins/assets folder.
                    string p2a = Path.Combine(BepInEx.Paths.PluginPath, "VikingClimate", "assets", normalized);
                    if (File.Exists(p2a))
                    {
                        bytes = File.ReadAllBytes(p2a);
                        source = $"bepinex plugin dir: {p2a}";
                    }
                    else
                    {
                        string p2b = Path.Combine(BepInEx.Paths.PluginPath, "assets", normalized);
                        if (File.Exists(p2b))
                        {
                            bytes = File.ReadAllBytes(p2b);
                            source = $"bepinex root assets: {p2b}";
                        }
                    }
                }

                // 3. Dev fallback path: assets/<relativePath>.png or VikingClimate/assets/<relativePath>.png
                if (bytes == null)
                {
                    // The current directory is whatever the game process was started in, not the
                    // plugin location.
                    string currentDir = Directory.GetCurrentDirectory();
                    string p3 = Path.Combine(currentDir, "assets", normalized);
                    if (File.Exists(p3))
                    {
                        bytes = File.ReadAllBytes(p3);
                        source = $"dev path: {p3}";
                    }
                    else
                    {
                        string p3b = Path.Combine(currentDir, "VikingClimate", "assets", normalized);
                        if (File.Exists(p3b))
                        {
                            bytes = File.ReadAllBytes(p3b);
                            source = $"climate dev path: {p3b}";
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                VikingClimatePlugin.Log.LogWarning($"[ClimateAssetLoader] Error reading disk asset '{normalized}': {ex.Message}");
            }

            // 4. Embedded resource fallback: VikingClimate.assets.<dot.separated.path>.png
            if (bytes == null)
            {
                try
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    // The resource name is built from the original path, with each separator
                    // turned into a dot. For example, "icons/food_lerns" becomes
                    // "VikingClimate.assets.icons.food_lerns.png". Manifest names match case
                    // exactly, unlike the cache keys.
                    string resourcePath = relativePath.Replace('/', '.').Replace('\\', '.');
                    if (!resourcePath.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase))
                        resourcePath += ".png";
                    string resourceName = $"VikingClimate.assets.{resourcePath}";
                    using (Stream stream = asm.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                bytes = ms.ToArray();
                                source = $"embedded resource: {resourceName}";
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    VikingClimatePlugin.Log.LogWarning($"[ClimateAssetLoader] Error reading embedded resource '{relativePath}': {ex.Message}");
                }
            }

            // A zero-length file found on disk is treated as not found. Because bytes is already
            // non-null, it also stops the embedded fallback from being tried.
            if (bytes == null || bytes.Length == 0)
            {
                VikingClimatePlugin.Log.LogWarning($"[ClimateAssetLoader] Failed to locate texture data for '{relativePath}'.");
                return null;
            }

            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image. No mipmaps are created.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (ImageConversion.LoadImage(tex, bytes))
            {
                tex.name = Path.GetFileNameWithoutExtension(relativePath);
                tex.filterMode = FilterMode.Bilinear;
                // Clamp keeps bilinear sampling from blending in pixels from the opposite edge.
                tex.wrapMode = TextureWrapMode.Clamp;

                // Only successful loads are cached, so a missing or undecodable asset is searched
                // for again and logged on every call.
                s_textureCache[relativePath] = tex;
                VikingClimatePlugin.Log.LogInfo($"[ClimateAssetLoader] Loaded asset '{relativePath}' from {source} ({tex.width}x{tex.height}).");
                return tex;
            }
            else
            {
                VikingClimatePlugin.Log.LogWarning($"[ClimateAssetLoader] ImageConversion.LoadImage failed for '{relativePath}' ({bytes.Length} bytes from {source}).");
                Object.Destroy(tex);
                return null;
            }
        }
    }
}
