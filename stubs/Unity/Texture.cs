// Stand-in for UnityEngine.Texture and Texture2D: a texture keeps real pixels (set and read back,
// RGBA floats) and its sampling settings; nothing is uploaded or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps row-major Color pixels that SetPixel, SetPixels and the Color32 converters
    /// write and read, with GetPixel wrapping or clamping coordinates by wrapMode.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int mipmapCount { get; internal set; } = 1;
        public virtual bool isReadable { get; internal set; } = true;
    }

    public partial class Texture2D : Texture
    {
        Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            name = "";
            base.width = width;
            base.height = height;
            mipmapCount = mipChain ? 1 + (int)MathF.Floor(MathF.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
            m_Pixels = new Color[width * height];
        }

        static Texture2D s_White;
        /// <summary>A shared 4 x 4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White) return s_White;
                s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(s_White.m_Pixels, Color.white);
                return s_White;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color;
        }
        /// <summary>The pixel at (x, y), coordinates wrapped or clamped by wrapMode.</summary>
        public Color GetPixel(int x, int y)
        {
            if (m_Pixels.Length == 0) return Color.clear;
            return m_Pixels[Wrap(y, height) * width + Wrap(x, width)];
        }
        int Wrap(int v, int size) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, size - 1) : ((v % size) + size) % size;

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of the texture.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        public void SetPixels32(Color32[] colors) => SetPixels(Array.ConvertAll(colors, c => (Color)c));
        public Color32[] GetPixels32() => Array.ConvertAll(m_Pixels, c => (Color32)c);

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Only clears isReadable when asked: unlike Unity, which copies pixel changes to the GPU,
        /// nothing is uploaded and no mipmaps are built.
        /// </summary>
        public void Apply(bool generateMipMaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }
}
