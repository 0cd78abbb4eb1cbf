// Stand-in for Unity's rendering types (shaders, materials, renderers, textures, sprites, PNG
// header reading, UI canvases): property holders with no GPU behind them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        Normal = 8,
        Tangent = 16
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }

        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool blocksRaycasts { get; set; } = true;

        public bool interactable { get; set; } = true;
    }

    public sealed class Shader : Object
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();

        private Shader()
        {
        }

        // Stable per name for the life of the process; ids start at 1.
        public static int PropertyToID(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            lock (s_lock)
            {
                if (!s_propertyIds.TryGetValue(name, out int id))
                {
                    id = s_propertyIds.Count + 1;
                    s_propertyIds[name] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<int, Color> pair in source.m_colors)
            {
                m_colors[pair.Key] = pair.Value;
            }
        }

        public Shader shader { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class Texture : Object
    {
        protected int m_width;
        protected int m_height;

        public virtual int width => m_width;

        public virtual int height => m_height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;

        /// <summary>
        /// mipChain is ignored and the texture keeps a single level, whereas Unity builds a mip
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException($"Texture2D size must be positive, got {width}x{height}.");
            }
            m_width = width;
            m_height = height;
            format = textureFormat;
            isReadable = true;
        }

        public TextureFormat format { get; private set; }

        // False after Apply(_, makeNoLongerReadable: true); pixel access then throws, as in the engine.
        public bool isReadable { get; private set; }

        // The pixel buffer is made on first use, so a large size read from a PNG header costs
        // nothing until someone touches the pixels. Row-major, row 0 at the bottom.
        private Color[] Pixels
        {
            get
            {
                if (!isReadable)
                {
                    throw new InvalidOperationException($"Texture '{name}' is not readable.");
                }
                if (m_pixels == null)
                {
                    m_pixels = new Color[m_width * m_height];
                }
                return m_pixels;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            Color[] pixels = Pixels;
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            {
                return;
            }
            pixels[y * m_width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null)
            {
                throw new ArgumentNullException(nameof(colors));
            }
            Color[] pixels = Pixels;
            if (colors.Length < pixels.Length)
            {
                throw new ArgumentException($"SetPixels needs at least {pixels.Length} colors for {m_width}x{m_height}, got {colors.Length}.");
            }
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void Apply()
        {
            Apply(true, false);
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored, whereas Unity copies the pixels to the
        /// GPU here. Only makeNoLongerReadable has an effect.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!isReadable)
            {
                throw new InvalidOperationException($"Texture '{name}' is not readable.");
            }
            if (makeNoLongerReadable)
            {
                isReadable = false;
                m_pixels = null;
            }
        }

        // Used by ImageConversion.LoadImage: new size, cleared pixels, readable again.
        internal void ResizeForLoad(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_pixels = null;
            format = TextureFormat.RGBA32;
            isReadable = true;
        }
    }

    public static class ImageConversion
    {
        private const int MaxTextureSize = 16384;

        private static readonly byte[] s_pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads only the PNG header: on a PNG signature followed by an IHDR chunk the texture is
        // resized to the stored width and height (pixels left clear) and true is returned.
        // Anything else returns false and leaves the texture as it was.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            // Only PNG is recognised. JPEG data, which Unity decodes, returns false here, and a
            // PNG's pixel data is never decoded.
            if (data == null || data.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < s_pngSignature.Length; i++)
            {
                if (data[i] != s_pngSignature[i])
                {
                    return false;
                }
            }
            int chunkLength = ReadBigEndianInt(data, 8);
            if (chunkLength != 13 || data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R')
            {
                return false;
            }
            int width = ReadBigEndianInt(data, 16);
            int height = ReadBigEndianInt(data, 20);
            if (width <= 0 || height <= 0 || width > MaxTextureSize || height > MaxTextureSize)
            {
                return false;
            }
            tex.ResizeForLoad(width, height);
            return true;
        }

        private static int ReadBigEndianInt(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        // In pixels from the rect's bottom-left corner, as the engine reports it
        // (Create takes it normalised 0..1).
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null)
            {
                throw new ArgumentNullException(nameof(texture));
            }
            Sprite sprite = new Sprite();
            sprite.texture = texture;
            sprite.rect = rect;
            sprite.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            sprite.pixelsPerUnit = pixelsPerUnit;
            return sprite;
        }
    }
}
