// Stand-in for Unity's UI graphics (uGUI): Graphic, MaskableGraphic, Image, RawImage, Mask,
// RectMask2D and VertexHelper, with the Sprite and Font assets they show. Nothing is drawn: a
// graphic keeps its colour, sprite or texture and settings, which UiProbe and the raycasts read;
// its mesh (OnPopulateMesh) is built again when Canvas.ForceUpdateCanvases runs after a change.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>A part of a texture, with its pivot (in pixels) and nine-slice border.</summary>
    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }
    }

    /// <summary>A font file; only held, text is not shaped here.</summary>
    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) => this.name = name;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : MonoBehaviour
    {
        Color _color = Color.white;
        bool _dirty = true;

        public virtual Color color
        {
            get => _color;
            set { if (_color != value) { _color = value; SetVerticesDirty(); } }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The canvas this graphic is drawn in: the nearest one above it.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) return c;
                }
                return null;
            }
        }

        /// <summary>The mesh last built, as OnPopulateMesh filled it.</summary>
        internal VertexHelper mesh { get; private set; }

        public virtual void SetVerticesDirty() => _dirty = true;
        public virtual void SetAllDirty() => SetVerticesDirty();

        /// <summary>Fills the mesh: by default one quad over the rect, in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : default;
            vh.Clear();
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void Rebuild()
        {
            if (!_dirty && mesh != null) return;
            _dirty = false;
            var vh = mesh ?? new VertexHelper();
            OnPopulateMesh(vh);
            mesh = vh;
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        Sprite _sprite;
        float _fillAmount = 1f;

        public Sprite sprite { get => _sprite; set { _sprite = value; SetVerticesDirty(); } }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => _fillAmount; set { _fillAmount = Math.Clamp(value, 0f, 1f); SetVerticesDirty(); } }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public partial class RawImage : MaskableGraphic
    {
        Texture _texture;

        public Texture texture { get => _texture; set { _texture = value; SetVerticesDirty(); } }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>Clips its children to its graphic's rect (raycasts and UiProbe).</summary>
    public partial class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    /// <summary>Clips its children to its rect (raycasts and UiProbe).</summary>
    public partial class RectMask2D : Behaviour { }

    /// <summary>The vertices and triangles a graphic's OnPopulateMesh adds.</summary>
    public partial class VertexHelper
    {
        readonly List<Vector3> _positions = new List<Vector3>();
        readonly List<Color32> _colors = new List<Color32>();
        readonly List<Vector4> _uvs = new List<Vector4>();
        readonly List<int> _indices = new List<int>();

        public int currentVertCount => _positions.Count;
        public int currentIndexCount => _indices.Count;

        public void Clear()
        {
            _positions.Clear();
            _colors.Clear();
            _uvs.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            _positions.Add(position);
            _colors.Add(color);
            _uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }
    }
}
