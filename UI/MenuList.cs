using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZaltaRel.UI
{
    /// <summary>
    /// A menu list with no tap limit: it shows the rows it can, and when the
    /// list is longer it scrolls instead of shrinking. The focused row is
    /// kept in view as the menu moves.
    ///
    /// Focused rows know what they do: <c>Validate</c> acts, <c>Step</c>
    /// adjusts a value such as a volume. Disabled rows are skipped when moving.
    /// </summary>
    public sealed class MenuList
    {
        public static readonly Color Idle = UiFactory.PanelDark;
        public static readonly Color Focused = new(1f, 0.32f, 0.62f, 0.8f);
        static readonly Color Locked = new(0.06f, 0.05f, 0.12f, 0.6f);

        readonly RectTransform _root;
        readonly RectTransform _content;
        readonly ScrollRect _scroll;
        Canvas _canvas;          // to know the pixel size of a row
        readonly List<Row> _rows = new();
        readonly bool _touch;
        float _fontSize;
        float _rowHeight;
        float _span = 1f;        // content height, in fractions of the list
        int _shownFocus = -1;

        /// <summary>Whether the focused row is highlighted and the mouse moving over the list sets the focus.</summary>
        public bool ShowFocus { get; set; } = true;

        /// <summary>Row height relative to the list.</summary>
        public float RowHeight { get => _rowHeight; set => _rowHeight = value; }

        sealed class Row
        {
            public Image Panel, Icon;
            public TextMeshProUGUI Label, Value;
            public GameObject Previous, Next;
            public string Title;
            public Func<string> ValueOf;
            public Action<int> Step;
            public Action Validate;
            public Func<bool> Enabled;
            public Func<bool> Visible;
            public float Height;
            public float Top;     // position and height in content fractions
            public float Span;
            public bool IsVisible => Visible == null || Visible();
            public bool IsEnabled => IsVisible && (Enabled == null || Enabled());
        }

        public MenuList(Transform parent, Vector2 anchorMin, Vector2 anchorMax, bool touch, float fontSize = 34f, float rowHeight = 0.16f)
        {
            // _root is the visible window: the mask must cover the whole area.
            _root = UiFactory.Rect("Liste", parent, anchorMin, anchorMax);
            _root.gameObject.AddComponent<RectMask2D>();

            _content = UiFactory.Rect("Lignes", _root, Vector2.zero, Vector2.one);
            _scroll = _root.gameObject.AddComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.viewport = _root;
            _scroll.horizontal = false;
            _scroll.vertical = false;  // turned on only when the rows do not fit
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 40f;

            _touch = touch;
            _fontSize = fontSize;
            _rowHeight = rowHeight;
        }

        /// <summary>The list is a plain panel that others can anchor on.</summary>
        public GameObject GameObject => _root.gameObject;
        public RectTransform Root => _root;

        public int Count => _rows.Count;

        /// <summary>The row with a given title, or -1.</summary>
        public int IndexOf(string title) => _rows.FindIndex(r => r.Title == title);

        public void Add(
            string title,
            Func<string> value = null,
            Action<int> step = null,
            Action validate = null,
            Func<bool> enabled = null,
            Color? color = default,
            UiIcon icon = UiIcon.None,
            Func<bool> visible = null,
            Sprite sprite = null)
        {
            var index = _rows.Count;

            // The first layout assumes fixed steps of the row height; Refresh replaces it with the
            // floored heights once it runs.
            var top = 1f - index * _rowHeight;
            var bottom = top - _rowHeight * 0.86f;
            var anchorMin = new Vector2(0f, bottom);
            var anchorMax = new Vector2(1f, top);

            var row = new Row
            {
                Title = title,
                ValueOf = value,
                Step = step,
                Validate = validate,
                Enabled = enabled,
                Visible = visible,
                Height = _rowHeight
            };

            // Touch controls have no mouse to hover or click elsewhere, so a
            // row that does something is a button of its own and tapping it is
            // enough no matter where the finger lands in it. A row with a value
            // to change keeps its areas so the arrows can be told apart.
            if (_touch && (validate != null || step == null))
            {
                var button = TouchButton.Create(_content, "", anchorMin, anchorMax, color ?? Idle, _fontSize);
                button.PressOnRelease = true;  // a tap, not a grab that slides into a scroll
                button.Pressed += () =>
                {
                    if (!row.IsEnabled) return;
                    // The captured index stays right because rows are only appended, and Clear
                    // destroys the buttons holding old indexes.
                    Focus = index;
                    row.Validate?.Invoke();
                };
                row.Panel = button.GetComponent<Image>();
            }
            else
            {
                row.Panel = UiFactory.Round(UiFactory.Panel(title, _content, anchorMin, anchorMax, color ?? Idle), 22f);
            }

            var hasValue = value != null;
            var labelLeft = 0.04f;

            // A given sprite forces an icon slot, and that sprite is used instead of the set's
            // icon.
            if (sprite != null) icon = UiIcon.Workshop;
            if (icon != UiIcon.None)
            {
                row.Icon = UiFactory.Panel("Icône", row.Panel.transform,
                    new Vector2(0.015f, 0.12f), new Vector2(0.105f, 0.88f), Color.white);
                row.Icon.sprite = sprite != null ? sprite : UiIcons.For(icon);
                row.Icon.preserveAspect = true;
                labelLeft = 0.12f;
            }

            row.Label = UiFactory.Text(
                "Libellé", row.Panel.transform, title, _fontSize,
                TextAlignmentOptions.Left,
                new Vector2(labelLeft, 0f), new Vector2(hasValue ? 0.45f : 0.96f, 1f));

            if (hasValue)
            {
                row.Value = UiFactory.Text(
                    "Valeur", row.Panel.transform, "", _fontSize,
                    TextAlignmentOptions.Center,
                    new Vector2(0.45f, 0f), new Vector2(0.96f, 1f),
                    UiFactory.Secondary);
            }

            Shrink(row.Label);
            if (row.Value != null) Shrink(row.Value);

            if (_touch && step != null)
            {
                var dim = new Color(1f, 1f, 1f, 0.15f);
                var less = TouchButton.Create(row.Panel.transform, "◄", new Vector2(0.45f, 0.08f), new Vector2(0.56f, 0.92f), dim, _fontSize);
                less.PressOnRelease = true;
                less.Pressed += () => { if (row.IsEnabled) { Focus = index; row.Step(-1); } };

                var more = TouchButton.Create(row.Panel.transform, "►", new Vector2(0.85f, 0.08f), new Vector2(0.96f, 0.92f), dim, _fontSize);
                more.PressOnRelease = true;
                more.Pressed += () => { if (row.IsEnabled) { Focus = index; row.Step(1); } };

                row.Previous = less.gameObject;
                row.Next = more.gameObject;
                // The value narrows to fit between the two arrows at 0.45-0.56 and 0.85-0.96.
                if (row.Value != null)
                {
                    row.Value.rectTransform.anchorMin = new Vector2(0.56f, 0f);
                    row.Value.rectTransform.anchorMax = new Vector2(0.85f, 1f);
                }
            }

            // A target with no frame to rest on, so the mouse works anywhere
            // over the panel. The panel is a button on touch controls, and a
            // button does not also want to be a pointer target.
            var pointer = _touch ? null : PointerTarget.Attach(row.Panel);
            if (pointer != null)
            {
                pointer.Hovered += () =>
                {
                    if (!ShowFocus || !row.IsEnabled || Focus == index) return;
                    Focus = index;
                    // FocusChanged is raised only for mouse hover; moves from the keyboard or from
                    // Move do not raise it.
                    FocusChanged?.Invoke();
                };
                pointer.Clicked += position =>
                {
                    if (!row.IsEnabled) return;
                    Focus = index;

                    // A click on the value of a row with choices moves it;
                    // anywhere else it acts like Enter.
                    var side = row.Step != null && row.Value != null
                        ? PointerTarget.Side(row.Value.rectTransform, position)
                        : 0;
                    // Side returns 0 outside the left or right part of the value, and then the
                    // click falls through to Validate.
                    if (side != 0) row.Step(side);
                    else Validate();
                };
            }

            _rows.Add(row);

            // The focus does not rest on a disabled row when the list opens.
            if (index == Focus && !row.IsEnabled) Move(1);
        }

        /// <summary>Removes every row, leaving an empty list.</summary>
        public void Clear()
        {
            foreach (var row in _rows)
                if (row.Panel != null) UnityEngine.Object.Destroy(row.Panel.gameObject);
            _rows.Clear();
            // Focus and the shown focus are reset together, otherwise the next list would keep a
            // stale scroll target.
            Focus = 0;
            _shownFocus = -1;
            _content.anchoredPosition = Vector2.zero;
        }

        void Shrink(TextMeshProUGUI text)
        {
            text.enableAutoSizing = true;
            text.fontSizeMax = _fontSize;
            // Auto sizing may shrink text down to 45% of the font size before it gets cut off,
            // since wrapping is off.
            text.fontSizeMin = _fontSize * 0.45f;
            text.textWrappingMode = TextWrappingModes.NoWrap;
        }

        /// <summary>Moves the list's window, in the same anchored terms as creation.</summary>
        public void SetArea(Vector2 anchorMin, Vector2 anchorMax)
        {
            _root.anchorMin = anchorMin;
            _root.anchorMax = anchorMax;
        }

        /// <summary>The text size, refitted in place. Used when the window
        /// changes shape after the rows exist.</summary>
        public void SetFontSize(float size)
        {
            // Approximately avoids redoing every row's text setup because of float noise in a size
            // recomputed from the window.
            if (Mathf.Approximately(size, _fontSize)) return;
            _fontSize = size;
            foreach (var row in _rows)
            {
                Shrink(row.Label);
                if (row.Value != null) Shrink(row.Value);
            }
        }

        public int Focus { get; private set; }

        /// <summary>Fires when the mouse moves the focus, so the game can play a sound.</summary>
        public event Action FocusChanged;

        /// <summary>Moves the focus, skipping rows that are disabled.</summary>
        public void Move(int step)
        {
            if (_rows.Count == 0) return;

            // At most one full lap, so a list where every row is disabled ends its search instead
            // of looping forever; the focus then rests on whatever row the lap stopped at.
            for (var tried = 0; tried < _rows.Count; tried++)
            {
                // Double modulo so a negative step wraps to the end: with 5 rows, focus 0 and step
                // -1 gives (-1 % 5 + 5) % 5 = 4.
                Focus = ((Focus + step) % _rows.Count + _rows.Count) % _rows.Count;
                if (_rows[Focus].IsEnabled) break;
            }
        }

        /// <summary>Selects a row by index, ignoring invalid ones.</summary>
        public void SetFocus(int index)
        {
            if (index >= 0 && index < _rows.Count) Focus = index;
        }

        /// <summary>Adjusts the focused row's value (volume, choice...).</summary>
        public bool StepValue(int step)
        {
            // Focus can be past the end when no rows exist, since Clear sets it to 0.
            if (Focus >= _rows.Count || !_rows[Focus].IsEnabled || _rows[Focus].Step == null)
                return false;

            _rows[Focus].Step(step);
            return true;
        }

        /// <summary>Runs the focused row's validation.</summary>
        public bool Validate()
        {
            if (Focus >= _rows.Count || !_rows[Focus].IsEnabled) return false;

            var row = _rows[Focus];
            if (row.Validate != null) row.Validate();
            else if (row.Step != null) row.Step(1);
            else return false;

            return true;
        }

        /// <summary>
        /// Updates the values of the content and takes stock of what exists.
        /// Cheap enough to call on every update: it only writes where
        /// something changed.
        ///
        /// No row is shorter than a floor, and when the visible rows take
        /// more than the list can hold, the content becomes taller than the
        /// list and scrolls. The floor exists because a row with no pixels to
        /// show for itself is a row nobody can work out.
        /// </summary>
        public void Refresh()
        {
            // Rows can become disabled or hidden between frames through their callbacks, so the
            // focus is pushed off them before drawing.
            if (_rows.Count > 0 && !_rows[Focus].IsEnabled) Move(1);

            // Each visible row takes its own height, but never less than the floor.
            var floor = MinRowFraction();
            var height = 0f;
            foreach (var row in _rows)
                if (row.IsVisible) height += Mathf.Max(row.Height, floor);
            // At least 1, so a short list fills the window instead of shrinking the content below
            // it.
            _span = Mathf.Max(1f, height);

            // Scrolling only when it is needed: an idle ScrollRect can still
            // latch onto a drag.
            _scroll.vertical = height > 1.001f;

            // The content's own anchors are fractions of the list: it is the
            // same size as the list until it needs to scroll.
            var anchorMin = new Vector2(0f, 1f - _span);
            if (_content.anchorMin != anchorMin)
            {
                _content.anchorMin = anchorMin;
                _content.anchorMax = Vector2.one;
                // Once scrolling is off, an old drag offset would leave the rows shifted with no
                // way to drag them back.
                if (!_scroll.vertical) _content.anchoredPosition = Vector2.zero;
            }

            var position = 0f;
            for (var index = 0; index < _rows.Count; index++)
            {
                var row = _rows[index];
                var visible = row.IsVisible;
                if (row.Panel.gameObject.activeSelf != visible) row.Panel.gameObject.SetActive(visible);

                // A hidden row gets no height either, so the ones around it
                // spread over the space instead of leaving gaps.
                if (visible)
                {
                    // Row.Top and Row.Span are kept in content fractions for KeepFocusInView, and
                    // only for visible rows.
                    var space = Mathf.Max(row.Height, floor);
                    row.Top = position;
                    row.Span = space;

                    var top = 1f - position / _span;
                    // Only 86% of the space is painted, leaving a gap below each row; fractions
                    // are divided by the span because the content is that many list heights tall.
                    var bottom = 1f - (position + space * 0.86f) / _span;
                    var rect = row.Panel.rectTransform;
                    var min = new Vector2(0f, bottom);
                    // Compared first so an unchanged layout writes nothing and does not dirty the
                    // canvas each frame.
                    if (rect.anchorMin != min)
                    {
                        rect.anchorMin = min;
                        rect.anchorMax = new Vector2(1f, top);
                    }
                    position += space;
                }
                var enabled = row.IsEnabled;
                // The value text is rebuilt from its source every frame before the arrows are
                // wrapped around it, so the arrows never pile up.
                if (row.Value != null) row.Value.text = row.ValueOf?.Invoke() ?? "";

                // Touch lists never show a highlighted row, because there is no hover to follow.
                var highlighted = ShowFocus && !_touch && index == Focus;
                row.Panel.color = !enabled ? Locked : highlighted ? Focused : Idle;
                row.Label.color = enabled ? Color.white : UiFactory.Dim;
                if (row.Icon != null) row.Icon.color = enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f);
                if (row.Previous != null) row.Previous.SetActive(enabled);
                if (row.Next != null) row.Next.SetActive(enabled);

                // The mouse has only the value to point at, so it moves it
                // in both directions. The touch controls keep their buttons.
                if (row.Value != null && !_touch && row.Step != null)
                    row.Value.text = highlighted
                        ? $"<color=#FFFFFF88>◄</color>  {row.Value.text}  <color=#FFFFFF88>►</color>"
                        : row.Value.text;
            }

            KeepFocusInView();
        }

        /// <summary>
        /// The least row height as a fraction of the list, so no row is
        /// narrower than <see cref="UiScale.MinRowPixels"/> and the content
        /// scrolls once there are too many of them.
        /// </summary>
        float MinRowFraction()
        {
            var minimum = UiScale.MinRowPixels;
            // A zero or negative minimum turns the floor off.
            if (minimum <= 0f) return 0f;

            if (_canvas == null) _canvas = _root.GetComponentInParent<Canvas>();
            // The rect height is in canvas units; the scale factor turns it into screen pixels to
            // compare with MinRowPixels.
            var height = _root.rect.height * (_canvas != null ? _canvas.scaleFactor : 1f);
            // At one pixel or less the list has no layout yet, and dividing by its height would
            // give a huge floor.
            return height > 1f ? minimum / height : 0f;
        }

        /// <summary>
        /// Scrolls only when the focus has moved, to the nearest edge of the
        /// view. Doing it on every frame would undo the dragging and pin the
        /// scroll on the first row.
        /// </summary>
        void KeepFocusInView()
        {
            // Comparing with the last focus shown keeps this from running every frame; Clear
            // resets it to -1 so the first focus after a rebuild is always brought into view.
            if (Focus == _shownFocus || Focus >= _rows.Count) return;
            _shownFocus = Focus;

            // The focus is recorded as shown even when no scroll happens, so a later drag is not
            // undone when scrolling turns on.
            if (!_scroll.vertical || !_rows[Focus].IsVisible) return;

            var row = _rows[Focus];
            // Content taller than the list by this many list heights; with a span of 1.5, room is
            // 0.5 and a normalized position of 0 means an offset of 0.5.
            var room = _span - 1f;
            var offset = (1f - _scroll.verticalNormalizedPosition) * room;
            // The offset stays between the position that shows the row's bottom edge and the one
            // that shows its top, so the scroll moves only as far as the nearest edge.
            var keep = Mathf.Clamp(offset, row.Top + row.Span - 1f, row.Top);
            if (!Mathf.Approximately(keep, offset))
                _scroll.verticalNormalizedPosition = 1f - keep / room;
        }

        /// <summary>Whether the rows overflow and the list can be scrolled.</summary>
        public bool Scrolls => _scroll.vertical;

        /// <summary>The pixel height of a row, for telling a label to fit it.</summary>
        public float RowPixels(int index)
        {
            if (index < 0 || index >= _rows.Count) return 0f;
            if (_canvas == null) _canvas = _root.GetComponentInParent<Canvas>();
            return _rows[index].Panel.rectTransform.rect.height * (_canvas != null ? _canvas.scaleFactor : 1f);
        }

        /// <summary>Replaces a row's title, for lists whose titles are filled in at run time.</summary>
        public void SetTitle(int index, string title)
        {
            if (index >= 0 && index < _rows.Count) _rows[index].Label.text = title;
        }
    }
}
