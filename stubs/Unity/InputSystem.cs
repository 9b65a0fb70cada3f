// Stand-in for the Unity Input System package (UnityEngine.InputSystem): the keyboard, mouse,
// touchscreen and gamepads, whose controls a host program or a test feeds through InputFeed.
// Fed changes wait for the next InputSystem.Update, which runs once a frame, before the first
// read of any device in that frame (Time.frameCount tells a new frame), so wasPressedThisFrame and
// wasReleasedThisFrame hold for one frame as in Unity. A keyboard and a mouse are present from the start (a desktop player); gamepads and a
// touchscreen appear when added (InputSystem.AddDevice or InputFeed.Pad/Touch...). Haptics are inert.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled }

    public static partial class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        // Changes fed for the coming updates: [0] is applied by the next Update, [1] by the one after.
        static readonly List<List<Action>> s_Pending = new List<List<Action>>();
        static bool s_Ready;
        static int s_NextId = 1;
        static int s_Frame;

        /// <summary>Number of updates run so far; a control pressed during update N reports
        /// wasPressedThisFrame until update N + 1.</summary>
        internal static int updateCount { get; private set; }

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static IReadOnlyList<InputDevice> devices { get { Ready(); return s_Devices; } }

        /// <summary>Makes the first devices, and runs the update once a frame begins.</summary>
        internal static void Ready()
        {
            if (!s_Ready)
            {
                s_Ready = true;
                s_Frame = Time.frameCount;
                AddDevice<Keyboard>();
                AddDevice<Mouse>();
            }
            if (s_Frame != Time.frameCount) Update();
        }

        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            Ready();
            var device = new T();
            device.deviceId = s_NextId++;
            device.name = name ?? typeof(T).Name;
            device.added = true;
            s_Devices.Add(device);
            device.OnAdded();
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            // A null device, or one that is not in the list, is silently ignored in this stub;
            // Unity throws ArgumentNullException for a null device.
            if (device == null || !s_Devices.Remove(device)) return;
            device.added = false;
            device.OnRemoved();
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>Applies what was fed since the last update; the frame loop calls it first thing
        /// in each frame.</summary>
        public static void Update()
        {
            s_Frame = Time.frameCount;
            Ready();
            updateCount++;
            foreach (var device in s_Devices) device.BeginUpdate();
            if (s_Pending.Count == 0) return;
            var batch = s_Pending[0];
            s_Pending.RemoveAt(0);
            foreach (var change in batch) change();
        }

        /// <summary>Queues a change for the update <paramref name="ahead"/> updates after the next one.</summary>
        internal static T Last<T>() where T : InputDevice
        {
            T last = null;
            foreach (var device in s_Devices) if (device is T t) last = t;
            return last;
        }

        internal static void Enqueue(int ahead, Action change)
        {
            Ready();
            while (s_Pending.Count <= ahead) s_Pending.Add(new List<Action>());
            s_Pending[ahead].Add(change);
        }
    }

    public abstract partial class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        /// <summary>
        /// This stub gives the control's name, such as "leftButton" or "A", where Unity gives the
        /// display name from the control's layout.
        /// </summary>
        public string displayName => name;
        // Makes the control's own parts (axes, directions).
        internal virtual void Build() { }
        public override string ToString() => device != null ? $"{device.name}/{name}" : name;
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract partial class InputDevice : InputControl
    {
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        /// <summary>
        /// This follows added in this stub, so an added device is always enabled; Unity can disable
        /// a device that stays added, through InputSystem.DisableDevice.
        /// </summary>
        public bool enabled => added;

        /// <summary>Makes this device the current one of its kind (Keyboard.current, Gamepad.current...),
        /// as Unity does for the device last used.</summary>
        public virtual void MakeCurrent() { }
        internal virtual void OnAdded() { }
        internal virtual void OnRemoved() { }
        // Deltas (mouse movement, scroll) only hold for the update they were fed in.
        internal virtual void BeginUpdate() { }

        internal T Control<T>(string controlName) where T : InputControl, new()
        {
            var control = new T { name = controlName, device = this };
            control.Build();
            return control;
        }
    }

    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q,
        R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8,
        Digit9, Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta,
        RightMeta, ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock,
        Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod,
        NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7,
        Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public partial class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        readonly KeyControl[] _keys;

        public static Keyboard current { get { InputSystem.Ready(); return s_Current; } }

        /// <summary>Characters typed, delivered during the update as in Unity.</summary>
        public event Action<char> onTextInput;

        public Keyboard()
        {
            var all = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Length];
            foreach (var key in all)
                if (key != Key.None)
                {
                    var control = Control<KeyControl>(key.ToString());
                    control.keyCode = key;
                    _keys[(int)key] = control;
                }
            anyKey = new AnyKeyControl(Array.FindAll(_keys, k => k != null)) { name = "anyKey", device = this };
            shiftKey = new AnyKeyControl(this[Key.LeftShift], this[Key.RightShift]) { name = "shift", device = this };
            ctrlKey = new AnyKeyControl(this[Key.LeftCtrl], this[Key.RightCtrl]) { name = "ctrl", device = this };
            altKey = new AnyKeyControl(this[Key.LeftAlt], this[Key.RightAlt]) { name = "alt", device = this };
        }

        /// <summary>
        /// Key.None gives null here, because slot 0 of _keys is never filled, unlike Unity, which
        /// throws ArgumentOutOfRangeException for it.
        /// </summary>
        public KeyControl this[Key key] => _keys[(int)key];
        public IReadOnlyList<KeyControl> allKeys => Array.FindAll(_keys, k => k != null);
        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        public KeyControl spaceKey => this[Key.Space]; public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab]; public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl quoteKey => this[Key.Quote]; public KeyControl semicolonKey => this[Key.Semicolon];
        public KeyControl commaKey => this[Key.Comma]; public KeyControl periodKey => this[Key.Period];
        public KeyControl slashKey => this[Key.Slash]; public KeyControl backslashKey => this[Key.Backslash];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus]; public KeyControl equalsKey => this[Key.Equals];
        public KeyControl aKey => this[Key.A]; public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C]; public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E]; public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G]; public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I]; public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K]; public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M]; public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O]; public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q]; public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S]; public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U]; public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W]; public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y]; public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1]; public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3]; public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5]; public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7]; public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9]; public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown]; public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl homeKey => this[Key.Home]; public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert]; public KeyControl deleteKey => this[Key.Delete];
        public KeyControl capsLockKey => this[Key.CapsLock];
        public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl printScreenKey => this[Key.PrintScreen];
        public KeyControl scrollLockKey => this[Key.ScrollLock];
        public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl numpadPeriodKey => this[Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => this[Key.NumpadEquals];
        public KeyControl numpad0Key => this[Key.Numpad0]; public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2]; public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4]; public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6]; public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8]; public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f1Key => this[Key.F1]; public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3]; public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5]; public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7]; public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9]; public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11]; public KeyControl f12Key => this[Key.F12];


        public override void MakeCurrent() => s_Current = this;
        /// <summary>
        /// When the current keyboard is removed, this stub falls back to the last keyboard still in
        /// the device list, or null if there is none; Unity sets Keyboard.current to null.
        /// </summary>
        internal override void OnRemoved() { if (s_Current == this) s_Current = InputSystem.Last<Keyboard>(); }
        internal void Type(char c) => onTextInput?.Invoke(c);
    }

    /// <summary>A mouse or a touchscreen: a position, its movement and a press.</summary>
    public abstract partial class Pointer : InputDevice
    {
        static Pointer s_Current;

        public static Pointer current { get { InputSystem.Ready(); return s_Current; } }

        public Vector2Control position { get; protected set; }
        public Vector2Control delta { get; protected set; }
        public ButtonControl press { get; protected set; }

        public override void MakeCurrent() => s_Current = this;
        /// <summary>
        /// Like Keyboard, this stub falls back to the last remaining pointer, where Unity clears
        /// the current pointer to null.
        /// </summary>
        internal override void OnRemoved() { if (s_Current == this) s_Current = InputSystem.Last<Pointer>(); }
        internal override void BeginUpdate() => delta.Write(Vector2.zero);

        /// <summary>Moves the pointer, adding the movement to this update's delta.</summary>
        internal void MoveTo(Vector2 screen)
        {
            delta.Write(delta.ReadValue() + (screen - position.ReadValue()));
            position.Write(screen);
        }
    }

    public partial class Mouse : Pointer
    {
        static Mouse s_Current;

        public static new Mouse current { get { InputSystem.Ready(); return s_Current; } }

        public Mouse()
        {
            position = Control<Vector2Control>("position");
            delta = Control<Vector2Control>("delta");
            scroll = Control<Vector2Control>("scroll");
            leftButton = press = Control<ButtonControl>("leftButton");
            rightButton = Control<ButtonControl>("rightButton");
            middleButton = Control<ButtonControl>("middleButton");
        }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public override void MakeCurrent() { base.MakeCurrent(); s_Current = this; }
        internal override void OnRemoved() { base.OnRemoved(); if (s_Current == this) s_Current = InputSystem.Last<Mouse>(); }
        internal override void BeginUpdate() { base.BeginUpdate(); scroll.Write(Vector2.zero); }

        internal ButtonControl Button(int button) => button == 1 ? rightButton : button == 2 ? middleButton : leftButton;
    }

    /// <summary>A touchscreen of ten fingers; finger 0 is the primary touch, which also serves as
    /// the pointer's press and position.</summary>
    public partial class Touchscreen : Pointer
    {
        static Touchscreen s_Current;

        public static new Touchscreen current { get { InputSystem.Ready(); return s_Current; } }

        public Touchscreen()
        {
            var list = new TouchControl[10];
            for (int i = 0; i < list.Length; i++) list[i] = Control<TouchControl>("touch" + i);
            touches = list;
            press = primaryTouch.press;
            position = primaryTouch.position;
            delta = primaryTouch.delta;
        }

        public IReadOnlyList<TouchControl> touches { get; }
        /// <summary>
        /// This stub makes the primary touch simply touches[0], so only finger 0 drives press and
        /// position. In Unity, primaryTouch is a control of its own that follows whichever touch
        /// began while no other touch was in progress.
        /// </summary>
        public TouchControl primaryTouch => touches[0];

        public override void MakeCurrent() { base.MakeCurrent(); s_Current = this; }
        internal override void OnRemoved() { base.OnRemoved(); if (s_Current == this) s_Current = InputSystem.Last<Touchscreen>(); }
        internal override void BeginUpdate() { foreach (var touch in touches) touch.delta.Write(Vector2.zero); }
    }

    public enum GamepadButton
    {
        DpadUp, DpadDown, DpadLeft, DpadRight, North, East, South, West,
        LeftStick, RightStick, LeftShoulder, RightShoulder, Start, Select, LeftTrigger, RightTrigger,
        X = West, Y = North, A = South, B = East,
        Cross = South, Square = West, Triangle = North, Circle = East
    }

    public partial class Gamepad : InputDevice
    {
        static Gamepad s_Current;
        static readonly List<Gamepad> s_All = new List<Gamepad>();

        public static Gamepad current { get { InputSystem.Ready(); return s_Current; } }
        public static IReadOnlyList<Gamepad> all { get { InputSystem.Ready(); return s_All; } }

        public Gamepad()
        {
            buttonNorth = Control<ButtonControl>("buttonNorth");
            buttonEast = Control<ButtonControl>("buttonEast");
            buttonSouth = Control<ButtonControl>("buttonSouth");
            buttonWest = Control<ButtonControl>("buttonWest");
            startButton = Control<ButtonControl>("start");
            selectButton = Control<ButtonControl>("select");
            leftShoulder = Control<ButtonControl>("leftShoulder");
            rightShoulder = Control<ButtonControl>("rightShoulder");
            leftTrigger = Control<ButtonControl>("leftTrigger");
            rightTrigger = Control<ButtonControl>("rightTrigger");
            leftStickButton = Control<ButtonControl>("leftStickPress");
            rightStickButton = Control<ButtonControl>("rightStickPress");
            leftStick = Control<StickControl>("leftStick");
            rightStick = Control<StickControl>("rightStick");
            dpad = Control<DpadControl>("dpad");
        }

        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl xButton => buttonWest;
        public ButtonControl yButton => buttonNorth;
        public ButtonControl crossButton => buttonSouth;
        public ButtonControl circleButton => buttonEast;
        public ButtonControl squareButton => buttonWest;
        public ButtonControl triangleButton => buttonNorth;
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        /// <summary>
        /// Any value not matched above, including a value cast from outside the enum, gives the
        /// right trigger here; Unity throws for a button it does not know.
        /// </summary>
        public ButtonControl this[GamepadButton button] => button switch
        {
            GamepadButton.DpadUp => dpad.up,
            GamepadButton.DpadDown => dpad.down,
            GamepadButton.DpadLeft => dpad.left,
            GamepadButton.DpadRight => dpad.right,
            GamepadButton.North => buttonNorth,
            GamepadButton.East => buttonEast,
            GamepadButton.South => buttonSouth,
            GamepadButton.West => buttonWest,
            GamepadButton.LeftStick => leftStickButton,
            GamepadButton.RightStick => rightStickButton,
            GamepadButton.LeftShoulder => leftShoulder,
            GamepadButton.RightShoulder => rightShoulder,
            GamepadButton.Start => startButton,
            GamepadButton.Select => selectButton,
            GamepadButton.LeftTrigger => leftTrigger,
            _ => rightTrigger,
        };

        // Rumble: no output here, the motors' speeds are only kept.
        public float lowFrequencyMotorSpeed { get; private set; }
        public float highFrequencyMotorSpeed { get; private set; }
        public void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            lowFrequencyMotorSpeed = lowFrequency;
            highFrequencyMotorSpeed = highFrequency;
        }
        public void ResetHaptics() => SetMotorSpeeds(0f, 0f);
        /// <summary>
        /// Both haptics methods do nothing in this stub and keep the stored speeds. In Unity,
        /// PauseHaptics stops the motors while remembering their speeds, and ResumeHaptics restores
        /// those speeds.
        /// </summary>
        public void PauseHaptics() { }
        public void ResumeHaptics() { }

        public override void MakeCurrent() => s_Current = this;
        internal override void OnAdded() => s_All.Add(this);
        internal override void OnRemoved()
        {
            s_All.Remove(this);
            // This stub falls back to the last pad still in Gamepad.all, or null when none is
            // left; Unity sets Gamepad.current to null when the current pad is removed.
            if (s_Current == this) s_Current = s_All.Count > 0 ? s_All[s_All.Count - 1] : null;
        }
    }
    /// <summary>
    /// The host program's and the tests' hands on the devices (not part of Unity). Each call queues
    /// a change that the next InputSystem.Update applies; Tap and Click let go one update later,
    /// as a real press lasts at least one frame. A device that is used becomes the current one of
    /// its kind. Positions are screen pixels, origin at the bottom left.
    /// </summary>
    public static partial class InputFeed
    {
        static Keyboard Keys => Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
        static Mouse MouseDevice => Mouse.current ?? InputSystem.AddDevice<Mouse>();

        /// <summary>The touchscreen, added on first use (which makes the game see a touch device).</summary>
        public static Touchscreen Touch => Touchscreen.current ?? InputSystem.AddDevice<Touchscreen>();

        /// <summary>Gamepad number <paramref name="index"/>, adding pads until there are enough.</summary>
        public static Gamepad Pad(int index)
        {
            while (Gamepad.all.Count <= index) InputSystem.AddDevice<Gamepad>();
            return Gamepad.all[index];
        }

        public static void Press(Key key) => Press(Keys[key]);
        public static void Release(Key key) => Release(Keys[key]);
        public static void Tap(Key key) => Tap(Keys[key]);

        /// <summary>Text typed, given to Keyboard.onTextInput character by character.</summary>
        public static void Type(string text)
        {
            var keyboard = Keys;
            InputSystem.Enqueue(0, () => { foreach (char c in text) keyboard.Type(c); keyboard.MakeCurrent(); });
        }

        /// <summary>Any button: a key, a gamepad button (Pad(0).buttonSouth, Pad(0)[GamepadButton.Start]),
        /// a trigger, a mouse button.</summary>
        public static void Press(ButtonControl button) => Set(button, 1f, 0);
        public static void Release(ButtonControl button) => Set(button, 0f, 0);
        public static void Tap(ButtonControl button) { Set(button, 1f, 0); Set(button, 0f, 1); }

        /// <summary>An axis or a trigger, 0 to 1.</summary>
        public static void Set(AxisControl axis, float value) => Set(axis, value, 0);

        /// <summary>A stick (Pad(0).leftStick), each axis -1 to 1, or the dpad.</summary>
        public static void Set(Vector2Control control, Vector2 value)
            => InputSystem.Enqueue(0, () => { control.Write(value); control.device.MakeCurrent(); });

        static void Set(AxisControl axis, float value, int ahead)
            => InputSystem.Enqueue(ahead, () => { axis.Write(value); axis.device.MakeCurrent(); });

        public static void PointerMove(Vector2 screen)
        {
            var mouse = MouseDevice;
            InputSystem.Enqueue(0, () => { mouse.MoveTo(screen); mouse.MakeCurrent(); });
        }

        /// <summary>Mouse button 0 (left), 1 (right) or 2 (middle) pressed at a screen point.</summary>
        public static void PointerDown(Vector2 screen, int button = 0)
        {
            PointerMove(screen);
            Set(MouseDevice.Button(button), 1f, 0);
        }

        public static void PointerUp(Vector2 screen, int button = 0)
        {
            PointerMove(screen);
            Set(MouseDevice.Button(button), 0f, 0);
        }

        /// <summary>A mouse click: down at the next update, up at the one after.</summary>
        public static void Click(Vector2 screen, int button = 0)
        {
            PointerDown(screen, button);
            Set(MouseDevice.Button(button), 0f, 1);
        }

        /// <summary>The mouse wheel, in notches (positive: away from the user).</summary>
        public static void Scroll(float notches)
        {
            var mouse = MouseDevice;
            InputSystem.Enqueue(0, () => { mouse.scroll.Write(mouse.scroll.ReadValue() + new Vector2(0f, notches)); mouse.MakeCurrent(); });
        }

        /// <summary>Finger 0 to 9 put down at a screen point; finger 0 is the primary touch.</summary>
        public static void TouchDown(int finger, Vector2 screen) => TouchAt(finger, screen, true, 0);

        public static void TouchMove(int finger, Vector2 screen)
        {
            var touch = Touch.touches[finger];
            InputSystem.Enqueue(0, () =>
            {
                touch.delta.Write(touch.delta.ReadValue() + (screen - touch.position.ReadValue()));
                touch.position.Write(screen);
                touch.device.MakeCurrent();
            });
        }

        public static void TouchUp(int finger) => TouchAt(finger, null, false, 0);

        /// <summary>A tap of finger 0: down at the next update, up at the one after.</summary>
        public static void Tap(Vector2 screen)
        {
            TouchAt(0, screen, true, 0);
            TouchAt(0, null, false, 1);
        }

        static void TouchAt(int finger, Vector2? screen, bool down, int ahead)
        {
            var touch = Touch.touches[finger];
            InputSystem.Enqueue(ahead, () =>
            {
                if (screen != null) touch.position.Write(screen.Value);
                if (down) touch.touchId.Write(finger + 1);
                touch.press.Write(down ? 1f : 0f);
                touch.device.MakeCurrent();
            });
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class AxisControl : InputControl<float>
    {
        float _value;
        public override float ReadValue() { InputSystem.Ready(); return _value; }
        internal virtual void Write(float value) => _value = value;
        internal float value => _value;
    }

    public partial class ButtonControl : AxisControl
    {
        // The updates in which the button last went down and up (0: never).
        int _down, _up;

        /// <summary>
        /// In this stub the property reads 0.5 unless it is set. Unity stores -1 by default, and
        /// then uses the default press point from the input settings.
        /// </summary>
        public float pressPoint { get; set; } = 0.5f;
        public virtual bool isPressed => ReadValue() >= pressPoint;
        public virtual bool wasPressedThisFrame { get { InputSystem.Ready(); return _down != 0 && _down == InputSystem.updateCount; } }
        public virtual bool wasReleasedThisFrame { get { InputSystem.Ready(); return _up != 0 && _up == InputSystem.updateCount; } }

        internal override void Write(float value)
        {
            bool was = this.value >= pressPoint;
            base.Write(value);
            bool now = value >= pressPoint;
            if (!was && now) _down = InputSystem.updateCount;
            else if (was && !now) _up = InputSystem.updateCount;
        }
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Pressed while any of its keys is (Keyboard.anyKey, shiftKey, ctrlKey, altKey).</summary>
    internal sealed class AnyKeyControl : ButtonControl
    {
        readonly KeyControl[] _keys;
        public AnyKeyControl(params KeyControl[] keys) => _keys = keys;
        public override float ReadValue() => isPressed ? 1f : 0f;
        public override bool isPressed => Array.Exists(_keys, k => k.isPressed);
        public override bool wasPressedThisFrame => Array.Exists(_keys, k => k.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => Array.Exists(_keys, k => k.wasReleasedThisFrame);
    }

    public partial class IntegerControl : InputControl<int>
    {
        int _value;
        public override int ReadValue() { InputSystem.Ready(); return _value; }
        internal void Write(int value) => _value = value;
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }
        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        internal virtual void Write(Vector2 value) { x.Write(value.x); y.Write(value.y); }

        internal override void Build()
        {
            x = device.Control<AxisControl>(name + "/x");
            y = device.Control<AxisControl>(name + "/y");
        }
    }

    /// <summary>A thumbstick: the two axes, and the four directions as buttons.</summary>
    public partial class StickControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Build()
        {
            base.Build();
            up = device.Control<ButtonControl>(name + "/up");
            down = device.Control<ButtonControl>(name + "/down");
            left = device.Control<ButtonControl>(name + "/left");
            right = device.Control<ButtonControl>(name + "/right");
        }

        internal override void Write(Vector2 value)
        {
            base.Write(value);
            up.Write(Mathf.Max(0f, value.y));
            down.Write(Mathf.Max(0f, -value.y));
            left.Write(Mathf.Max(0f, -value.x));
            right.Write(Mathf.Max(0f, value.x));
        }
    }

    /// <summary>A directional pad: four buttons, read together as a vector.</summary>
    public partial class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        public override Vector2 ReadValue()
            => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());

        internal override void Build()
        {
            base.Build();
            up = device.Control<ButtonControl>(name + "/up");
            down = device.Control<ButtonControl>(name + "/down");
            left = device.Control<ButtonControl>(name + "/left");
            right = device.Control<ButtonControl>(name + "/right");
        }

        internal override void Write(Vector2 value)
        {
            base.Write(value);
            up.Write(value.y > 0f ? 1f : 0f);
            down.Write(value.y < 0f ? 1f : 0f);
            left.Write(value.x < 0f ? 1f : 0f);
            right.Write(value.x > 0f ? 1f : 0f);
        }
    }

    /// <summary>One finger on a touchscreen.</summary>
    public partial class TouchControl : InputControl
    {
        public ButtonControl press { get; private set; }
        public Vector2Control position { get; private set; }
        public Vector2Control delta { get; private set; }
        /// <summary>1 + the finger's index while it touches or was last lifted; 0 before.</summary>
        public IntegerControl touchId { get; private set; }
        public bool isInProgress => press.isPressed;

        internal override void Build()
        {
            press = device.Control<ButtonControl>(name + "/press");
            position = device.Control<Vector2Control>(name + "/position");
            delta = device.Control<Vector2Control>(name + "/delta");
            touchId = device.Control<IntegerControl>(name + "/touchId");
        }
    }
}
