using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace VikingClimate.UI
{
    /// <summary>
    /// Utility for loading embedded and disk-based PNG resources as Unity Sprites and Textures.
    /// </summary>
    public static class ClimateAssetLoader
    {
        private static readonly Dictionary<string, Sprite> s_spriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Texture2D> s_textureCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Helper method to get a climate icon Sprite by its filename (e.g., "header")
        /// </summary>
        public static Sprite? GetIcon(string iconName)
        {
            return LoadSprite("icons/" + iconName);
        }

        /// <summary>
        /// Helper method to get a generic UI backdrop Sprite by its filename (e.g., "temperature_bg")
        /// </summary>
        public static Sprite? GetUISprite(string spriteName)
        {
            return LoadSprite("ui/" + spriteName);
        }

        /// <summary>
        /// Loads a Sprite from assets/{relativePath}.png or from embedded resources.
        /// Caches results for fast performance.
        /// </summary>
        public static Sprite? LoadSprite(string relativePath)
        {
            // Null or empty paths yield null rather than a lookup for a bare ".png" file.
            if (string.IsNullOrEmpty(relativePath))
                return null;

            // A cached entry whose Unity object has been destroyed compares equal to null, so it
            // is rebuilt instead of returned.
            if (s_spriteCache.TryGetValue(relativePath, out Sprite cachedSprite) && cachedSprite != null)
                return cachedSprite;

            Texture2D? texture = LoadTexture(relativePath);
            if (texture == null)
                return null;

            // Centered pivot, PixelsPerUnit = 100.0f
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100.0f);

            sprite.name = Path.GetFileNameWithoutExtension(relativePath);
            s_spriteCache[relativePath] = sprite;
            return sprite;
        }

        /// <summary>
        /// Loads a standard Texture2D from disk or embedded resources.
        /// </summary>
        public static Texture2D? LoadTexture(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return null;

            // Same rule as the sprite cache: destroyed textures fall through and are loaded again.
            if (s_textureCache.TryGetValue(relativePath, out Texture2D cachedTexture) && cachedTexture != null)
                return cachedTexture;

            byte[]? fileBytes = null;
            // Both slash styles are normalized so callers can write "icons/header" on any
            // platform.
            string cleanPath = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            // The extension is optional for callers; "ui/temperature_bg" and
            // "ui/temperature_bg.png" reach the same file on disk.
            if (!cleanPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                cleanPath += ".png";
            }

            // 1. Attempt local disk path lookup relative to Assembly, then relative to the working directory
            try
            {
                // An empty Location gives a null folder, which is turned into "" so Path.Combine
                // falls back to a path relative to the working directory.
                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string candidateAssemblyPath = Path.Combine(assemblyFolder, "assets", cleanPath);
                
                if (File.Exists(candidateAssemblyPath))
                {
                    fileBytes = File.ReadAllBytes(candidateAssemblyPath);
                }
                else
                {
                    // Try process root and the mod's own folder beneath it
                    string processDir = Directory.GetCurrentDirectory();
                    string candidateCwdPath = Path.Combine(processDir, "assets", cleanPath);
                    
                    if (File.Exists(candidateCwdPath))
                    {
                        fileBytes = File.ReadAllBytes(candidateCwdPath);
                    }
                    else
                    {
                        string candidateModFolderPath = Path.Combine(processDir, "VikingClimate", "assets", cleanPath);
                        if (File.Exists(candidateModFolderPath))
                        {
                            fileBytes = File.ReadAllBytes(candidateModFolderPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A disk read error is logged but not fatal; the embedded resource is still tried
                // below.
                VikingClimatePlugin.Log.LogWarning($"[ClimateAssetLoader] Error reading disk asset '{cleanPath}': {ex.Message}");
            }

            // 2. Fallback to embedded assembly resources
            if (fileBytes == null)
            {
                try
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    // Built from the raw relativePath with ".png" appended unless it already ends
                    // in ".png". For example, "icons/header" becomes
                    // "VikingClimate.assets.icons.header.png".
                    string resourceName = "VikingClimate.assets." + relativePath.Replace('/', '.').Replace('\\', '.') + (relativePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "" : ".png");
                    
                    using Stream? stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        using MemoryStream ms = new MemoryStream();
                        stream.CopyTo(ms);
                        fileBytes = ms.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    VikingClimatePlugin.Log.LogWarning($"[ClimateAssetLoader] Error reading embedded resource '{relativePath}': {ex.Message}");
                }
            }

            // An empty file is treated as missing, since no image can be decoded from zero bytes.
            if (fileBytes == null || fileBytes.Length == 0)
                return null;

            // Create Texture2D with RGBA32 format, mipChain=false to save VRAM/memory
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage replaces the 2x2 placeholder size and format with those of the decoded
            // image; if decoding fails, nothing is cached, so the next call tries again.
            if (ImageConversion.LoadImage(texture, fileBytes))
            {
                // Names and cache keys use the path as the caller gave it, not the normalized
                // path, so "ui/x" and "ui\x" get separate entries.
                texture.name = Path.GetFileNameWithoutExtension(relativePath);
                s_textureCache[relativePath] = texture;
                return texture;
            }

            UnityEngine.Object.Destroy(texture);
            return null;
        }
    }
}
