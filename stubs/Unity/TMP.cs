// Stand-in for the TextMeshPro package (TMPro): TMP_Text with its UI (TextMeshProUGUI) and world
// (TextMeshPro) forms, font assets, settings and enums. Text is kept as given, rich-text tags
// included (GetParsedText strips them); nothing is shaped or drawn. Sizes that the game asks for
// (GetPreferredValues) are estimated from the font size: a character is about half an em wide and
// a line 1.2 em high, with word wrapping inside the width when wrapping is on.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Overflow = 0 }

    public enum AtlasPopulationMode { Static, Dynamic }

    /// <summary>Four corner colours of a gradient over the text.</summary>
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;

        public VertexGradient(Color color)
        {
            topLeft = topRight = bottomLeft = bottomRight = color;
        }

        public VertexGradient(Color color0, Color color1, Color color2, Color color3)
        {
            topLeft = color0;
            topRight = color1;
            bottomLeft = color2;
            bottomRight = color3;
        }
    }

    /// <summary>A font made ready for TextMeshPro; here only its source font and material.</summary>
    public partial class TMP_FontAsset : UnityEngine.Object
    {
        public Material material;
        public Font sourceFontFile { get; private set; }

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic,
            bool enableMultiAtlasSupport = true)
        {
            if (font == null) return null;
            return Named(font.name + " SDF", font);
        }

        internal static TMP_FontAsset Named(string name, Font source)
        {
            var asset = new TMP_FontAsset { sourceFontFile = source, name = name };
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
            return asset;
        }
    }

    /// <summary>The project's TextMeshPro settings: the default font (LiberationSans SDF) and the
    /// global fallback fonts.</summary>
    public static partial class TMP_Settings
    {
        static TMP_FontAsset s_Default;

        public static TMP_FontAsset defaultFontAsset => s_Default ??= TMP_FontAsset.Named("LiberationSans SDF", new Font("LiberationSans"));
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        string _text = "";
        TMP_FontAsset _font = TMP_Settings.defaultFontAsset;
        Material _sharedMaterial;

        public virtual string text
        {
            get => _text;
            set { if (_text != (value ?? "")) { _text = value ?? ""; SetVerticesDirty(); } }
        }

        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TMP_FontAsset font { get => _font; set { _font = value; _sharedMaterial = null; } }
        public Material fontSharedMaterial { get => _sharedMaterial ?? _font?.material; set => _sharedMaterial = value; }
        public FontStyles fontStyle { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>Extra space between characters, in hundredths of an em.</summary>
        public float characterSpacing { get; set; }
        /// <summary>Extra space between lines, in hundredths of an em.</summary>
        public float lineSpacing { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public TextOverflowModes overflowMode { get; set; }
        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;

        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        /// <summary>The text as shown: rich-text tags removed (those inside &lt;noparse&gt; kept).</summary>
        public string GetParsedText() => richText ? Parse(_text) : _text;

        /// <summary>The size the text needs, wrapped in <paramref name="width"/> (0: no limit).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float em = fontSize;
            float charWidth = em * (0.5f + characterSpacing / 100f);
            float lineHeight = em * (1.2f + lineSpacing / 100f);
            float room = width > 0f && enableWordWrapping ? width - margin.x - margin.z : float.PositiveInfinity;
            int lines = 0;
            float widest = 0f;
            foreach (string paragraph in (richText ? Parse(text ?? "") : text ?? "").Split('\n'))
            {
                float line = 0f;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    float wordWidth = word.Length * charWidth;
                    float withSpace = line > 0f ? line + charWidth + wordWidth : wordWidth;
                    if (withSpace > room && line > 0f)
                    {
                        widest = Math.Max(widest, line);
                        lines++;
                        line = wordWidth;
                    }
                    else line = withSpace;
                }
                widest = Math.Max(widest, line);
            }
            return new Vector2(widest + margin.x + margin.z, lines * lineHeight + margin.y + margin.w);
        }

        static string Parse(string text)
        {
            var shown = new StringBuilder(text.Length);
            bool noParse = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i)
                    {
                        string tag = text.Substring(i + 1, end - i - 1);
                        string lower = tag.ToLowerInvariant();
                        if (lower == "noparse") { noParse = true; i = end; continue; }
                        if (lower == "/noparse") { noParse = false; i = end; continue; }
                        if (!noParse && tag.Length > 0 && tag.IndexOf(' ') < 0) { i = end; continue; }
                    }
                }
                shown.Append(text[i]);
            }
            return shown.ToString();
        }
    }

    /// <summary>Text in a UI canvas.</summary>
    public partial class TextMeshProUGUI : TMP_Text { }

    /// <summary>Text in the world, with a RectTransform of its own.</summary>
    public partial class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDF, SDFAA }
}
