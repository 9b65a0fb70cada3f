/*
 * Builds Unity UI pieces in code (overlay canvases, anchored rectangles, panels, wrapped
 * TextMeshPro labels, fill gauges, rounded images) plus small string formatters for stars, times
 * and ranks. Rect is the base that Panel, Text and Bar all go through: it stretches a new object
 * between two anchor corners with zero offsets, so anchors alone set the size. The two font
 * materials, the white sprite, the rounded sprite and the symbol fallback are kept in static
 * fields and created on first use. Text and OnBackground change materials only for labels that use
 * the default TMP font.
 */
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace ZaltaRel.UI
{
    /// <summary>
    /// Constructeurs d'éléments d'interface partagés par tous les panneaux.
    /// </summary>
    public static class UiFactory
    {
        public const string OutlineMaterialName = "LiberationSans SDF - Contour";
        public const string ShadowMaterialName = "LiberationSans SDF - Ombre";
        public const float OutlineWidth = 0.3f;

        public static readonly Color Accent = new(1.0f, 0.32f, 0.62f);
        public static readonly Color Secondary = new(0.25f, 0.85f, 1.0f);
        public static readonly Color Dim = new(1f, 1f, 1f, 0.6f);
        public static readonly Color PanelDark = new(0.06f, 0.05f, 0.12f, 0.88f);
        public static readonly Color OutlineColor = new(0.05f, 0.03f, 0.08f, 0.9f);

        private static Material _outlined;
        /// <summary>
        /// Each loaded flag records that a load was tried, so a material missing from Resources
        /// stays null and is not looked up again on every call.
        /// </summary>
        private static bool _outlinedLoaded;
        private static Material _shadowed;
        private static bool _shadowedLoaded;
        private static Sprite _rounded;
        private static bool _symbols;

        public static Canvas Canvas(string name, int sortingOrder, Transform parent = null, bool raycast = false)
        {
            GameObject go = new(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // A smaller reference resolution makes the scaler draw everything larger: if
            // TextFactor were 1.25, 1920x1080 becomes 1536x864 and the UI is drawn 1.25 times
            // bigger on phones.
            scaler.referenceResolution = new Vector2(1920f, 1080f) / (UiScale.Phone ? UiScale.TextFactor : 1f);
            // 0.5 weighs width and height equally when the screen aspect differs from the
            // reference.
            scaler.matchWidthOrHeight = 0.5f;
            // Without a GraphicRaycaster the canvas's elements receive no pointer events, so one
            // is added when the caller asks or when PointerTarget.Enabled is set.
            if (raycast || PointerTarget.Enabled)
            {
                go.AddComponent<GraphicRaycaster>();
            }
            return canvas;
        }

        /// <summary>Rectangle ancré dans un calque, avec un coin de départ et un coin d'arrivée.</summary>
        public static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject go = new(name, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            // Zero offsets make the rectangle fill exactly the area between the anchors, e.g.
            // anchors (0,0) to (1,0.1) give the bottom tenth of the parent.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>Pavé coloré, qui ne capte pas les clics.</summary>
        public static Image Panel(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Color color)
        {
            RectTransform rect = Rect(name, parent, anchorMin, anchorMax);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            // Decorative panels must not absorb clicks meant for elements behind them.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>Texte avec retour à la ligne, bordé d'un contour quand la police par défaut est utilisée.</summary>
        public static TextMeshProUGUI Text(string name, Transform parent, string text, float size, TextAlignmentOptions alignment,
            Vector2 anchorMin, Vector2 anchorMax, Color? color = null)
        {
            RectTransform rect = Rect(name, parent, anchorMin, anchorMax);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = color ?? Color.white;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            // Falls back to the project's default TMP font when the new component has none.
            if (label.font == null)
            {
                label.font = TMP_Settings.defaultFontAsset;
            }
            // The outline material is built for the default font's atlas, so it is applied only to
            // that font; otherwise a label with no material gets its font's own.
            if (Outlined != null && label.font == TMP_Settings.defaultFontAsset)
            {
                label.fontSharedMaterial = Outlined;
            }
            else if (label.fontSharedMaterial == null && label.font != null)
            {
                label.fontSharedMaterial = label.font.material;
            }
            return label;
        }

        /// <summary>Remplace le contour par une ombre portée, pour un texte posé sur un fond.</summary>
        public static TextMeshProUGUI OnBackground(TextMeshProUGUI label)
        {
            // Called after Text, this swaps the outline for the shadow material under the same
            // default-font condition, and leaves the label unchanged if the material is missing.
            if (Shadowed != null && label.font == TMP_Settings.defaultFontAsset)
            {
                label.fontSharedMaterial = Shadowed;
            }
            return label;
        }

        private static Material Outlined
        {
            get
            {
                if (_outlinedLoaded)
                {
                    return _outlined;
                }
                _outlinedLoaded = true;
                // The path is relative to a Resources folder, so the material must sit under
                // Resources/Fonts with exactly this name.
                return _outlined = Resources.Load<Material>("Fonts/" + OutlineMaterialName);
            }
        }

        private static Material Shadowed
        {
            get
            {
                if (_shadowedLoaded)
                {
                    return _shadowed;
                }
                _shadowedLoaded = true;
                return _shadowed = Resources.Load<Material>("Fonts/" + ShadowMaterialName);
            }
        }

        /// <summary>
        /// Jauge : un fond sombre par-dessus lequel un pavé se remplit de gauche à droite, selon le taux voulu.
        /// </summary>
        public static Image Bar(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Color fill)
        {
            // The dark backing is created first so the fill, a later sibling on the same anchors,
            // is drawn over it.
            Panel(name + " fond", parent, anchorMin, anchorMax, new Color(0f, 0f, 0f, 0.5f));
            Image image = Panel(name, parent, anchorMin, anchorMax, fill);
            image.sprite = WhiteSprite;
            // A Filled image needs a sprite to fill; callers move fillAmount between 0 (empty) and
            // 1 (full, the starting value).
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Horizontal;
            image.fillAmount = 1f;
            return image;
        }

        private static Sprite _whiteSprite;
        private static Sprite WhiteSprite
        {
            get
            {
                if (_whiteSprite == null)
                {
                    // A 4x4 sprite cut from Unity's built-in white texture, tinted by the Image
                    // color.
                    _whiteSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                }
                return _whiteSprite;
            }
        }

        /// <summary>Sprite blanc aux coins arrondis, découpé en neuf pour s'étirer sans déformer les coins.</summary>
        public static Sprite RoundedSprite
        {
            get
            {
                if (_rounded != null)
                {
                    return _rounded;
                }
                IconPainter painter = new(64, false);
                painter.Box(0.5f, 0.5f, 0.5f, 0.5f, 0.25f, Color.white);
                // The 16-pixel border on each side marks the corners that slicing keeps
                // unstretched, while the middle stretches to any size.
                _rounded = painter.ToSprite("Coins arrondis", new Vector4(16f, 16f, 16f, 16f));
                return _rounded;
            }
        }

        /// <summary>Arrondit les coins d'une image selon le rayon voulu.</summary>
        public static Image Round(this Image image, float radius = 22f)
        {
            image.sprite = RoundedSprite;
            image.type = Image.Type.Sliced;
            // A lower multiplier draws the corners larger: radius 22 gives 25/22 ≈ 1.14, radius 50
            // gives 0.5, and any radius under 1 is treated as 1, giving 25.
            image.pixelsPerUnitMultiplier = 25f / Mathf.Max(radius, 1f);
            return image;
        }

        /// <summary>Ajoute une police de symboles en secours de la police par défaut (une seule fois).</summary>
        public static void EnsureSymbols()
        {
            if (_symbols)
            {
                return;
            }
            // The flag is set before loading so a missing font or a failed asset creation is not
            // retried.
            _symbols = true;
            Font font = Resources.Load<Font>("Fonts/DejaVuSans");
            if (font == null)
            {
                return;
            }
            // A dynamic 512x512 atlas sampled at 64 with padding 6 adds glyphs only as text first
            // needs them.
            TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(font, 64, 6, GlyphRenderMode.SDFAA, 512, 512, AtlasPopulationMode.Dynamic, true);
            if (asset == null)
            {
                return;
            }
            asset.name = "DejaVuSans (symboles)";
            // The asset is added only when the global fallback list exists and does not already
            // hold it.
            if (TMP_Settings.fallbackFontAssets != null && !TMP_Settings.fallbackFontAssets.Contains(asset))
            {
                TMP_Settings.fallbackFontAssets.Add(asset);
            }
        }

        public static string Stars(int stars, int max = 3)
        {
            // Both counts are clamped to 0..max: stars 2 of 3 gives two gold and one faded; stars
            // 5 gives three gold and none faded; stars -1 gives no gold and three faded.
            return "<color=#FFD040>" + new string('★', Mathf.Clamp(stars, 0, max)) + "</color><color=#FFFFFF44>"
                + new string('☆', Mathf.Clamp(max - stars, 0, max)) + "</color>";
        }

        public static string FormatTime(float seconds)
        {
            // 125.5 seconds gives 2 minutes and 5.5 left over, formatted "2:05.50"; the decimal
            // separator follows the current culture.
            int minutes = (int)(seconds / 60f);
            return string.Format("{0}:{1:00.00}", minutes, seconds - minutes * 60f);
        }

        public static string Ordinal(int rank)
        {
            // Only rank 1 takes the "er" suffix; every other value, including 0 or negatives, gets
            // "e", e.g. 2 gives "2e".
            if (rank != 1)
            {
                return string.Format("{0}e", rank);
            }
            return "1er";
        }
    }
}
