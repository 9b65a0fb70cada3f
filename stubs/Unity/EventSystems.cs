// Stand-in for Unity's event system (UnityEngine.EventSystems) and the Input System's UI pointer
// data (UnityEngine.InputSystem.UI): the pointer handler interfaces, PointerEventData, and an
// EventSystem that raycasts the UI and calls the handlers as Unity's UI input module does. Each
// frame the current EventSystem reads the mouse and the touchscreen (fed by InputFeed) and sends
// moves, enters and exits, downs, ups, clicks, drags and wheel scrolls to the topmost graphic
// under the pointer. A test can send the same at once with EventSystem.SendPointer and Click.
// As in Unity, nothing is sent while no EventSystem is enabled, and only canvases with a
// GraphicRaycaster are hit.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    /// <summary>A graphic under a screen point.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject;
        public int sortingOrder;
        public int depth;
        public Vector2 screenPosition;
        public bool isValid => gameObject != null;
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) => this.eventSystem = eventSystem;
        internal EventSystem eventSystem { get; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerClick { get; set; }
        public GameObject pointerDrag { get; set; }
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered { get; } = new List<GameObject>();
        // The canvases here are screen overlays: no camera takes part.
        public Camera pressEventCamera => null;
        public Camera enterEventCamera => null;

        // Between a down and its up.
        internal bool held;
    }

    public partial class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        static readonly Dictionary<int, ExtendedPointerEventData> s_Pointers = new Dictionary<int, ExtendedPointerEventData>();
        const int MouseId = -1;

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
            set
            {
                if (value == null || !s_Systems.Remove(value)) return;
                s_Systems.Insert(0, value);
            }
        }

        public int pixelDragThreshold { get; set; } = 10;

        void OnEnable() { if (!s_Systems.Contains(this)) s_Systems.Add(this); }
        void OnDisable() => s_Systems.Remove(this);

        // The UI input module's work: the mouse, then each finger.
        void Update()
        {
            if (current != this) return;
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                ExtendedPointerEventData data = Pointer(MouseId, UIPointerType.MouseOrPen, mouse);
                Vector2 at = mouse.position.ReadValue();
                // Raycast every frame: the screen under a still mouse may have changed.
                Move(data, at);
                for (int b = 0; b < 3; b++)
                {
                    var control = mouse.Button(b);
                    if (control.wasPressedThisFrame) Down(data, (PointerEventData.InputButton)b);
                    if (control.wasReleasedThisFrame) Up(data, (PointerEventData.InputButton)b);
                }
                Vector2 scroll = mouse.scroll.ReadValue();
                if (scroll != Vector2.zero) Scroll(data, scroll);
            }
            Touchscreen screen = Touchscreen.current;
            if (screen == null) return;
            foreach (var touch in screen.touches)
            {
                var press = touch.press;
                if (!press.isPressed && !press.wasPressedThisFrame && !press.wasReleasedThisFrame) continue;
                ExtendedPointerEventData data = Pointer(touch.touchId.ReadValue(), UIPointerType.Touch, screen);
                Vector2 at = touch.position.ReadValue();
                if (press.wasPressedThisFrame)
                {
                    data.position = at;
                    Move(data, at);
                    Down(data, PointerEventData.InputButton.Left);
                }
                else if (at != data.position) Move(data, at);
                if (press.wasReleasedThisFrame)
                {
                    Up(data, PointerEventData.InputButton.Left);
                    Enter(data, null);
                }
            }
        }

        /// <summary>
        /// Sends a pointer event at once (for tests; the player program feeds the devices through
        /// InputFeed instead): the pointer moves to <paramref name="screen"/>, then presses
        /// (down: true) or lets go (down: false). Pointer -1 is the mouse; others are touches,
        /// which leave the UI when let go. False when no EventSystem is enabled.
        /// </summary>
        public static bool SendPointer(Vector2 screen, bool? down = null, int pointerId = MouseId,
            PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (current == null) return false;
            bool touch = pointerId != MouseId;
            ExtendedPointerEventData data = Pointer(pointerId, touch ? UIPointerType.Touch : UIPointerType.MouseOrPen, null);
            Move(data, screen);
            if (down == true) Down(data, button);
            if (down == false)
            {
                Up(data, button);
                if (touch) Enter(data, null);
            }
            return true;
        }

        /// <summary>A click at once: down then up at the same screen point.</summary>
        public static bool Click(Vector2 screen, int pointerId = MouseId)
            => SendPointer(screen, true, pointerId) && SendPointer(screen, false, pointerId);

        /// <summary>The mouse wheel at once, in notches.</summary>
        public static bool Scroll(Vector2 screen, float notches)
        {
            if (current == null) return false;
            ExtendedPointerEventData data = Pointer(MouseId, UIPointerType.MouseOrPen, null);
            Move(data, screen);
            Scroll(data, new Vector2(0f, notches));
            return true;
        }

        /// <summary>The graphics under the pointer, topmost first: raycast targets of enabled
        /// canvases with a GraphicRaycaster, inside any masks above them.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            raycastResults.AddRange(Raycast(eventData.position));
        }

        static List<RaycastResult> Raycast(Vector2 screen)
        {
            var hits = new List<RaycastResult>();
            List<UiProbe.Element> elements = UiProbe.Walk(true);
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                UiProbe.Element e = elements[i];
                if (!e.graphic.raycastTarget || !e.Contains(screen)) continue;
                hits.Add(new RaycastResult
                {
                    gameObject = e.graphic.gameObject,
                    sortingOrder = e.canvas.sortingOrder,
                    depth = e.depth,
                    screenPosition = screen,
                });
            }
            return hits;
        }

        static ExtendedPointerEventData Pointer(int id, UIPointerType type, InputDevice device)
        {
            if (!s_Pointers.TryGetValue(id, out ExtendedPointerEventData data) || data.eventSystem != current)
                s_Pointers[id] = data = new ExtendedPointerEventData(current) { pointerId = id, pointerType = type };
            data.device = device;
            data.scrollDelta = Vector2.zero;
            return data;
        }

        static void Move(PointerEventData data, Vector2 screen)
        {
            data.delta = screen - data.position;
            data.position = screen;
            List<RaycastResult> hits = Raycast(screen);
            data.pointerCurrentRaycast = hits.Count > 0 ? hits[0] : default;
            Enter(data, data.pointerCurrentRaycast.gameObject);
            if (data.delta != Vector2.zero)
                foreach (GameObject go in data.hovered.ToArray())
                    Execute<IPointerMoveHandler>(go, h => h.OnPointerMove(data));
            if (!data.held || data.pointerDrag == null) return;
            if (!data.dragging)
            {
                float threshold = current != null ? current.pixelDragThreshold : 10f;
                if ((screen - data.pressPosition).sqrMagnitude < threshold * threshold) return;
                Execute<IBeginDragHandler>(data.pointerDrag, h => h.OnBeginDrag(data));
                data.dragging = true;
                // A drag taken by another object than the pressed one ends the press.
                if (data.pointerPress != data.pointerDrag)
                {
                    Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                    data.rawPointerPress = null;
                    data.pointerClick = null;
                }
            }
            Execute<IDragHandler>(data.pointerDrag, h => h.OnDrag(data));
        }

        static void Down(PointerEventData data, PointerEventData.InputButton button)
        {
            data.button = button;
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            GameObject target = data.pointerCurrentRaycast.gameObject;
            GameObject press = Handler<IPointerDownHandler>(target);
            Execute<IPointerDownHandler>(press, h => h.OnPointerDown(data));
            GameObject click = Handler<IPointerClickHandler>(target);
            data.pointerPress = press ?? click;
            data.rawPointerPress = target;
            data.pointerClick = click;
            data.pointerDrag = Handler<IDragHandler>(target);
            data.held = true;
        }

        static void Up(PointerEventData data, PointerEventData.InputButton button)
        {
            data.button = button;
            Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            GameObject click = Handler<IPointerClickHandler>(data.pointerCurrentRaycast.gameObject);
            if (data.pointerClick != null && data.pointerClick == click && data.eligibleForClick)
                Execute<IPointerClickHandler>(click, h => h.OnPointerClick(data));
            if (data.pointerDrag != null && data.dragging)
                Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerClick = null;
            data.pointerDrag = null;
            data.dragging = false;
            data.held = false;
        }

        static void Scroll(PointerEventData data, Vector2 notches)
        {
            data.scrollDelta = notches;
            GameObject target = Handler<IScrollHandler>(data.pointerCurrentRaycast.gameObject);
            Execute<IScrollHandler>(target, h => h.OnScroll(data));
        }

        // Exits from the objects left, from the old target up to the parent shared with the new
        // one, then enters the new target and its parents up to that shared parent.
        static void Enter(PointerEventData data, GameObject target)
        {
            if (target == null || data.pointerEnter == null)
            {
                foreach (GameObject go in data.hovered.ToArray())
                    Execute<IPointerExitHandler>(go, h => h.OnPointerExit(data));
                data.hovered.Clear();
                data.pointerEnter = null;
                if (target == null) return;
            }
            if (data.pointerEnter == target) return;
            GameObject shared = null;
            if (data.pointerEnter != null)
            {
                for (Transform t = target.transform; t != null && shared == null; t = t.parent)
                    for (Transform o = data.pointerEnter.transform; o != null; o = o.parent)
                        if (o == t) { shared = t.gameObject; break; }
                for (Transform t = data.pointerEnter.transform; t != null && t.gameObject != shared; t = t.parent)
                {
                    Execute<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(data));
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = target;
            for (Transform t = target.transform; t != null && t.gameObject != shared; t = t.parent)
            {
                Execute<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(data));
                data.hovered.Add(t.gameObject);
            }
        }

        // The first object from go upwards with an active, enabled handler of T.
        static GameObject Handler<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                foreach (Component c in t.GetComponents<Component>())
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        // Calls every active, enabled handler of T on go; an exception is logged, as Unity does.
        static void Execute<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            if (go == null) return;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (!(c is T handler) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                try { call(handler); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerType { None, MouseOrPen, Touch, Tracked }

    /// <summary>Pointer data with the kind of pointer and the device it came from.</summary>
    public partial class ExtendedPointerEventData : UnityEngine.EventSystems.PointerEventData
    {
        public ExtendedPointerEventData(UnityEngine.EventSystems.EventSystem eventSystem) : base(eventSystem) { }

        public UIPointerType pointerType { get; set; }
        public InputDevice device { get; set; }
        public int touchId => pointerType == UIPointerType.Touch ? pointerId : 0;
    }
}
