using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using ZaltaRel.Input;

namespace ZaltaRel.UI
{
    /// <summary>
    /// Desktop mouse support for the menus: a graphic carrying this component reports when the mouse
    /// moves over it and when it is left-clicked with the mouse.
    /// </summary>
    public sealed class PointerTarget : MonoBehaviour, IPointerMoveHandler, IPointerClickHandler
    {
        /// <summary>Raised when the mouse moves over the graphic.</summary>
        public event Action Hovered;
        /// <summary>
        /// Raised on a left mouse click on this graphic, with the click's screen position, after
        /// AnyClick.
        /// </summary>
        public event Action<Vector2> Clicked;
        /// <summary>Raised on every left mouse click on any pointer target.</summary>
        public static event Action AnyClick;

        /// <summary>
        /// False with no mouse or in touch mode, so Attach then returns null and callers must
        /// handle that.
        /// </summary>
        public static bool Enabled => Mouse.current != null && !TouchMode.Enabled;

        public static PointerTarget Attach(Graphic graphic)
        {
            // Raycast target is forced on, since a graphic that ignores raycasts would get no
            // pointer events.
            if (!Enabled || graphic == null) return null;
            graphic.raycastTarget = true;
            // Reuses a component already on the object, so calling Attach twice never stacks
            // handlers.
            var existing = graphic.gameObject.GetComponent<PointerTarget>();
            return existing != null ? existing : graphic.gameObject.AddComponent<PointerTarget>();
        }

        /// <summary>
        /// Events without extended pointer data are taken as mouse; touch and tracked pointers are
        /// filtered out.
        /// </summary>
        private static bool IsMouse(PointerEventData data) =>
            !(data is ExtendedPointerEventData extended) || extended.pointerType == UIPointerType.MouseOrPen;

        public void OnPointerMove(PointerEventData eventData)
        {
            // A real displacement, not per-frame noise.
            if (IsMouse(eventData) && eventData.delta.sqrMagnitude > 0f) Hovered?.Invoke();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Right and middle clicks, and taps, raise nothing.
            if (eventData.button != PointerEventData.InputButton.Left || !IsMouse(eventData)) return;
            AnyClick?.Invoke();
            Clicked?.Invoke(eventData.position);
        }

        /// <summary>-1 over the left half of the rect, 1 over the right half, 0 off the rect.</summary>
        public static int Side(RectTransform rect, Vector2 screen)
        {
            // A null camera suits a screen-space overlay canvas; a point that cannot be mapped
            // counts as off the rect.
            if (rect == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, null, out var local)) return 0;
            var box = rect.rect;
            if (!box.Contains(local)) return 0;
            // A point exactly on the centre line counts as the right half.
            return local.x < box.center.x ? -1 : 1;
        }
    }
}
