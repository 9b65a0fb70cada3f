// Stand-in for Unity's UI layout (uGUI): RectTransform, Canvas, CanvasScaler, GraphicRaycaster and
// RectTransformUtility. The layout is real, because the game reads it back and the player program
// clicks on elements by their place on the screen: a RectTransform's rect comes from its parent's
// rect and its anchors, offsets and pivot, and its local position is laid out from them. A root
// canvas in ScreenSpaceOverlay covers Screen.width x Screen.height pixels (origin at the bottom
// left), scaled by its CanvasScaler, so world positions under it are screen pixels. Draw order is
// the canvas's sortingOrder, then the hierarchy order; UiProbe lists what is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        float _scaleFactor = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>On a root canvas, what its CanvasScaler gives for the current screen size.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                if (root != this) return root.scaleFactor;
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Scale() : _scaleFactor;
            }
            set => _scaleFactor = value;
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>Rebuilds the meshes of the graphics whose vertices changed (OnPopulateMesh).</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (UiProbe.Element element in UiProbe.Walk(false)) element.graphic.Rebuild();
        }
    }

    public partial class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition;
        Vector2 _sizeDelta = new Vector2(100f, 100f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);
        // The local position last laid out: a different one was set from outside (position,
        // localPosition, SetParent keeping the world position) and moves the anchored position.
        Vector3 _laidOut;
        // Set by a layout component that drives this rect's size (AspectRatioFitter).
        internal Action driver;

        public Vector2 anchorMin { get { Sync(); return _anchorMin; } set { Sync(); _anchorMin = value; Sync(); } }
        public Vector2 anchorMax { get { Sync(); return _anchorMax; } set { Sync(); _anchorMax = value; Sync(); } }
        public Vector2 anchoredPosition { get { Sync(); return _anchoredPosition; } set { Sync(); _anchoredPosition = value; Sync(); } }
        public Vector2 sizeDelta { get { Sync(); return _sizeDelta; } set { Sync(); _sizeDelta = value; Sync(); } }
        public Vector2 pivot { get { Sync(); return _pivot; } set { Sync(); _pivot = value; Sync(); } }

        public Vector2 offsetMin
        {
            get { Sync(); return _anchoredPosition - Mul(_sizeDelta, _pivot); }
            set
            {
                Sync();
                Vector2 shift = value - (_anchoredPosition - Mul(_sizeDelta, _pivot));
                _sizeDelta -= shift;
                _anchoredPosition += Mul(shift, new Vector2(1f - _pivot.x, 1f - _pivot.y));
                Sync();
            }
        }

        public Vector2 offsetMax
        {
            get { Sync(); return _anchoredPosition + Mul(_sizeDelta, new Vector2(1f - _pivot.x, 1f - _pivot.y)); }
            set
            {
                Sync();
                Vector2 shift = value - (_anchoredPosition + Mul(_sizeDelta, new Vector2(1f - _pivot.x, 1f - _pivot.y)));
                _sizeDelta += shift;
                _anchoredPosition += Mul(shift, _pivot);
                Sync();
            }
        }

        /// <summary>The rectangle in local space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Sync();
                return LocalRect();
            }
        }

        /// <summary>Bottom left, top left, top right, bottom right, in world space (screen pixels
        /// under an overlay canvas).</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Sync();
            Rect r = LocalRect();
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        /// <summary>The axis-aligned box the rect covers on the screen, in pixels.</summary>
        internal Rect ScreenRect()
        {
            var corners = new Vector3[4];
            GetWorldCorners(corners);
            float xMin = corners[0].x, xMax = corners[0].x, yMin = corners[0].y, yMax = corners[0].y;
            for (int i = 1; i < 4; i++)
            {
                xMin = Math.Min(xMin, corners[i].x); xMax = Math.Max(xMax, corners[i].x);
                yMin = Math.Min(yMin, corners[i].y); yMax = Math.Max(yMax, corners[i].y);
            }
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        Canvas OverlayRoot()
        {
            Canvas canvas = GetComponent<Canvas>();
            return canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.isRootCanvas ? canvas : null;
        }

        // The rect without laying out: from the parent's rect, the anchors, the size and the pivot.
        Rect LocalRect()
        {
            Canvas root = OverlayRoot();
            Vector2 size;
            if (root != null)
            {
                float scale = root.scaleFactor;
                size = new Vector2(Screen.width / scale, Screen.height / scale);
                return new Rect(-size.x * 0.5f, -size.y * 0.5f, size.x, size.y);
            }
            driver?.Invoke();
            Rect parentRect = parent is RectTransform p ? p.LocalRect() : default;
            size = Mul(parentRect.size, _anchorMax - _anchorMin) + _sizeDelta;
            return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
        }

        /// <summary>Lays out this rect and its parents: an overlay root canvas takes the screen, any
        /// other rect is placed from its anchors in the parent's rect.</summary>
        internal void Sync()
        {
            if (parent is RectTransform p) p.Sync();
            Canvas root = OverlayRoot();
            if (root != null)
            {
                float scale = root.scaleFactor;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                var wantScale = new Vector3(scale / parentScale.x, scale / parentScale.y, scale / parentScale.z);
                var centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                if (localScale != wantScale) localScale = wantScale;
                if (rotation != Quaternion.identity) rotation = Quaternion.identity;
                if (position != centre) position = centre;
                _laidOut = localPosition;
                return;
            }
            Vector3 local = localPosition;
            if (local.x != _laidOut.x || local.y != _laidOut.y)
                _anchoredPosition += new Vector2(local.x - _laidOut.x, local.y - _laidOut.y);
            driver?.Invoke();
            Rect parentRect = parent is RectTransform pr ? pr.LocalRect() : default;
            Vector2 low = parentRect.min + Mul(parentRect.size, _anchorMin);
            Vector2 high = parentRect.min + Mul(parentRect.size, _anchorMax);
            Vector2 reference = low + Mul(high - low, _pivot);
            var laid = new Vector3(reference.x + _anchoredPosition.x, reference.y + _anchoredPosition.y, local.z);
            if (laid != local) localPosition = laid;
            _laidOut = laid;
        }

        // Set by a driver, without laying out again.
        internal void Drive(Vector2 anchorMin, Vector2 anchorMax, Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            _anchorMin = anchorMin;
            _anchorMax = anchorMax;
            _anchoredPosition = anchoredPosition;
            _sizeDelta = sizeDelta;
        }

        internal Vector2 ParentSize => parent is RectTransform p ? p.LocalRect().size : Vector2.zero;

        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public static partial class RectTransformUtility
    {
        /// <summary>The screen point in the rect's local space. The canvases here are overlays, whose
        /// world space is the screen, so the camera is not needed.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.Sync();
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 local);
            return rect.rect.Contains(local);
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>With ScaleWithScreenSize, the width's and height's ratios to the reference
        /// resolution, blended in log space by matchWidthOrHeight.</summary>
        internal float Scale()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float width = MathF.Log2(Screen.width / referenceResolution.x);
            float height = MathF.Log2(Screen.height / referenceResolution.y);
            return MathF.Pow(2f, width + (height - width) * matchWidthOrHeight);
        }
    }

    /// <summary>Lets the pointer reach the canvas's graphics (see EventSystem.RaycastAll).</summary>
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : Behaviour { }

    /// <summary>
    /// What the UI draws (the renderer's stand-in, not part of Unity): the graphics of the active,
    /// enabled root overlay canvases, back to front, each with its box on the screen. A graphic is
    /// drawn when its object is active, it is enabled, its colour is not transparent and it is not
    /// clipped away by a Mask or RectMask2D above it.
    /// </summary>
    public static partial class UiProbe
    {
        public readonly struct Element
        {
            public readonly Graphic graphic;
            public readonly Canvas canvas;
            public readonly Rect screenRect;
            // The part of the screen the masks above leave visible.
            public readonly Rect clip;
            public readonly int depth;

            internal Element(Graphic graphic, Canvas canvas, Rect screenRect, Rect clip, int depth)
            {
                this.graphic = graphic;
                this.canvas = canvas;
                this.screenRect = screenRect;
                this.clip = clip;
                this.depth = depth;
            }

            public bool Contains(Vector2 screen) => screenRect.Contains(screen) && clip.Contains(screen);
        }

        /// <summary>The graphics drawn on screen, back to front.</summary>
        public static List<Element> Drawn()
        {
            var drawn = new List<Element>();
            foreach (Element element in Walk(false))
            {
                Graphic g = element.graphic;
                Mask mask = g.GetComponent<Mask>();
                if (g.color.a <= 0f || (mask != null && mask.enabled && !mask.showMaskGraphic)) continue;
                if (!Overlaps(element.screenRect, element.clip)) continue;
                if (g is TMPro.TMP_Text text && string.IsNullOrEmpty(text.text)) continue;
                drawn.Add(element);
            }
            return drawn;
        }

        /// <summary>The box a rect covers on the screen, in pixels.</summary>
        public static Rect ScreenRect(RectTransform rect) => rect.ScreenRect();

        /// <summary>The enabled graphics of the active root overlay canvases, back to front;
        /// <paramref name="raycasters"/> keeps only canvases with an enabled GraphicRaycaster.</summary>
        internal static List<Element> Walk(bool raycasters)
        {
            var canvases = new List<Canvas>();
            foreach (Canvas canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
                if (canvas != null && canvas.isActiveAndEnabled && canvas.isRootCanvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    if (raycasters)
                    {
                        GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
                        if (raycaster == null || !raycaster.enabled) continue;
                    }
                    canvases.Add(canvas);
                }
            // Stable: equal orders keep their creation order.
            var ordered = new List<Canvas>(canvases);
            ordered.Sort((a, b) => a.sortingOrder != b.sortingOrder
                ? a.sortingOrder.CompareTo(b.sortingOrder) : canvases.IndexOf(a).CompareTo(canvases.IndexOf(b)));
            var list = new List<Element>();
            int depth = 0;
            var everywhere = new Rect(float.MinValue / 4f, float.MinValue / 4f, float.MaxValue / 2f, float.MaxValue / 2f);
            foreach (Canvas canvas in ordered) Collect(canvas.transform, canvas, everywhere, list, ref depth);
            return list;
        }

        static void Collect(Transform t, Canvas canvas, Rect clip, List<Element> list, ref int depth)
        {
            if (!t.gameObject.activeSelf) return;
            Canvas nested = t.GetComponent<Canvas>();
            if (nested != null && !nested.enabled) return;
            var rect = t as RectTransform;
            if (rect != null)
            {
                foreach (Graphic g in t.GetComponents<Graphic>())
                    if (g.enabled) list.Add(new Element(g, canvas, rect.ScreenRect(), clip, depth++));
                if (Clips(t)) clip = Intersect(clip, rect.ScreenRect());
            }
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), canvas, clip, list, ref depth);
        }

        static bool Clips(Transform t)
        {
            RectMask2D rectMask = t.GetComponent<RectMask2D>();
            Mask mask = t.GetComponent<Mask>();
            return (rectMask != null && rectMask.enabled) || (mask != null && mask.enabled);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float xMin = Math.Max(a.xMin, b.xMin), yMin = Math.Max(a.yMin, b.yMin);
            float xMax = Math.Min(a.xMax, b.xMax), yMax = Math.Min(a.yMax, b.yMax);
            return new Rect(xMin, yMin, Math.Max(0f, xMax - xMin), Math.Max(0f, yMax - yMin));
        }

        static bool Overlaps(Rect a, Rect b)
            => a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax;
    }
}
