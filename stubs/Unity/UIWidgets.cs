// Stand-in for Unity's UI widgets (uGUI) the game uses: ScrollRect, moved by pointer drags and the
// mouse wheel and read back through verticalNormalizedPosition, and AspectRatioFitter, which
// sizes its rect inside the parent's rect. Both work on the real layout of UI.cs.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        bool _dragging;
        Vector2 _pointerStart, _contentStart;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>0 shows the content's bottom, 1 its top; content no taller than the view gives 0 or 1.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                Bounds(out Rect view, out Rect box);
                float hidden = box.height - view.height;
                if (hidden <= 0f) return view.yMin > box.yMin ? 1f : 0f;
                return (view.yMin - box.yMin) / hidden;
            }
            set
            {
                if (content == null) return;
                Bounds(out Rect view, out Rect box);
                float wanted = view.yMin - value * (box.height - view.height);
                if (Math.Abs(wanted - box.yMin) > 0.01f)
                    content.anchoredPosition += new Vector2(0f, wanted - box.yMin);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || content == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, eventData.pressEventCamera, out _pointerStart);
            _contentStart = content.anchoredPosition;
            _dragging = true;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || eventData.button != PointerEventData.InputButton.Left) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, eventData.pressEventCamera, out Vector2 pointer);
            MoveTo(_contentStart + (pointer - _pointerStart));
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) _dragging = false;
        }

        /// <summary>The wheel moves the content by scrollSensitivity per notch; upwards shows the top.</summary>
        public void OnScroll(PointerEventData data)
        {
            if (content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Math.Abs(delta.x) > Math.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Math.Abs(delta.y) > Math.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            MoveTo(content.anchoredPosition + delta * scrollSensitivity);
        }

        // Moves the content along the enabled axes, kept over the whole view when Clamped.
        void MoveTo(Vector2 position)
        {
            Vector2 current = content.anchoredPosition;
            if (!horizontal) position.x = current.x;
            if (!vertical) position.y = current.y;
            if (movementType != MovementType.Unrestricted)
            {
                Bounds(out Rect view, out Rect box);
                Vector2 shift = position - current;
                if (horizontal) position.x += Offset(view.xMin, view.xMax, box.xMin + shift.x, box.xMax + shift.x);
                if (vertical) position.y += Offset(view.yMin, view.yMax, box.yMin + shift.y, box.yMax + shift.y);
            }
            if (position != current) content.anchoredPosition = position;
        }

        static float Offset(float viewMin, float viewMax, float min, float max)
        {
            float toMin = viewMin - min, toMax = viewMax - max;
            if (toMin < -0.001f) return toMin;
            if (toMax > 0.001f) return toMax;
            return 0f;
        }

        // The view's rect and the content's box in the view's space; content smaller than the view
        // counts as the view's size, placed by its pivot.
        void Bounds(out Rect view, out Rect box)
        {
            RectTransform viewRect = View;
            view = viewRect.rect;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector3 a = viewRect.InverseTransformPoint(corners[0]);
            Vector3 b = viewRect.InverseTransformPoint(corners[2]);
            float xMin = Math.Min(a.x, b.x), yMin = Math.Min(a.y, b.y);
            float width = Math.Abs(b.x - a.x), height = Math.Abs(b.y - a.y);
            Vector2 pivot = content.pivot;
            if (width < view.width) { xMin -= (view.width - width) * pivot.x; width = view.width; }
            if (height < view.height) { yMin -= (view.height - height) * pivot.y; height = view.height; }
            box = new Rect(xMin, yMin, width, height);
        }
    }

    /// <summary>Sizes its rect to an aspect ratio inside (FitInParent) or around (EnvelopeParent)
    /// the parent's rect, centred, as Unity does on every layout.</summary>
    public partial class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        AspectMode _mode;
        float _ratio = 1f;

        public AspectMode aspectMode { get => _mode; set { _mode = value; Hook(); } }
        public float aspectRatio { get => _ratio; set { _ratio = value; Hook(); } }

        void OnEnable() => Hook();

        void OnDisable()
        {
            if (transform is RectTransform rect) rect.driver = null;
        }

        void Hook()
        {
            if (transform is RectTransform rect)
                rect.driver = isActiveAndEnabled && (_mode == AspectMode.FitInParent || _mode == AspectMode.EnvelopeParent) ? Apply : null;
        }

        void Apply()
        {
            var rect = (RectTransform)transform;
            if (this == null) { rect.driver = null; return; }
            Vector2 parent = rect.ParentSize;
            var size = Vector2.zero;
            // Fitting inside: the parent's height times the ratio is narrower than the parent, so
            // the height is kept and the width shrinks; enveloping is the other way round.
            if ((parent.y * _ratio < parent.x) ^ (_mode == AspectMode.FitInParent))
                size.y = parent.x / _ratio - parent.y;
            else
                size.x = parent.y * _ratio - parent.x;
            rect.Drive(Vector2.zero, Vector2.one, Vector2.zero, size);
        }
    }
}
