// Unity engine stand-in for BrasaVia: Input System devices and controls. Keyboard and Mouse always exist;
// Gamepad.current is null until a host or test adds one with InputSystem.AddDevice<Gamepad>().
// Stand-in only: ButtonControl.Press()/Release() and Vector2Control.Set(value); a press made between frames
// reads as wasPressedThisFrame during the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private bool _pressed;
        private int _pressFrame = -1, _releaseFrame = -1;

        public bool isPressed => _pressed;
        public bool wasPressedThisFrame => _pressed && _pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => !_pressed && _releaseFrame == Time.frameCount;
        /// <summary>
        /// Returns only 0 or 1, so triggers never hold partial values in this stub. In Unity a
        /// button's value is a float, and analog controls such as triggers can read anywhere
        /// between 0 and 1.
        /// </summary>
        public float ReadValue() => _pressed ? 1f : 0f;

        /// <summary>Stand-in only: presses the control.</summary>
        public void Press()
        {
            if (_pressed) return;
            _pressed = true;
            _pressFrame = Time.frameCount + 1;
            device?.Touch();
            device?.OnButton(this);
            InputSystem.RaiseButtonPress(this);
        }

        /// <summary>Stand-in only: releases the control.</summary>
        public void Release()
        {
            if (!_pressed) return;
            _pressed = false;
            _releaseFrame = Time.frameCount + 1;
            device?.Touch();
            device?.OnButton(this);
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl
    {
        private Vector2 _value;
        public Vector2 ReadValue() => _value;

        /// <summary>Stand-in only: sets the control's value.</summary>
        public void Set(Vector2 value) { _value = value; device?.Touch(); }
    }

    /// <summary>
    /// Has no child controls here. Unity's sticks carry up, down, left, right, x and y children, so
    /// paths such as "&lt;Gamepad&gt;/leftStick/up" match nothing in this stub.
    /// </summary>
    public sealed class StickControl : Vector2Control { }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds only a subset of Unity's Key members; Unity's enum also has keys such as the meta,
    /// numpad and navigation keys. Keys missing here cannot be named, and numeric values should not
    /// be carried over between the two.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, Delete, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        /// <summary>
        /// Is the same as name in this stub. In Unity the display name comes from the control
        /// layout or the current keyboard layout and can differ from name.
        /// </summary>
        public string displayName => name;
        public InputDevice device { get; internal set; }
        public string path => device == null ? "/" + name : $"/{device.name}/{name}";
        public override string ToString() => path;
    }

    public abstract class InputDevice : InputControl
    {
        private readonly List<InputControl> _controls = new List<InputControl>();
        private int _updatedFrame = -1;

        public IReadOnlyList<InputControl> allControls => _controls;
        public bool added { get; internal set; }
        public bool wasUpdatedThisFrame => _updatedFrame == Time.frameCount;
        internal void Touch() => _updatedFrame = Time.frameCount + 1;
        internal virtual void OnButton(ButtonControl control) { }

        protected T Control<T>(string controlName) where T : InputControl, new()
        {
            var c = new T { name = controlName, device = this };
            _controls.Add(c);
            return c;
        }

        public InputControl this[string controlName] => _controls.FirstOrDefault(c => c.name == controlName);
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; internal set; }

        public Keyboard()
        {
            name = "Keyboard";
            anyKey = Control<ButtonControl>("anyKey");
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                var kc = Control<KeyControl>(n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1));
                kc.keyCode = k;
                _keys[k] = kc;
            }
        }

        public ButtonControl anyKey { get; }
        public KeyControl this[Key key] => _keys[key];
        public KeyControl escapeKey => _keys[Key.Escape];
        public KeyControl spaceKey => _keys[Key.Space];
        public KeyControl enterKey => _keys[Key.Enter];
        public KeyControl tabKey => _keys[Key.Tab];
        public KeyControl aKey => _keys[Key.A];
        public KeyControl dKey => _keys[Key.D];
        public KeyControl fKey => _keys[Key.F];
        public KeyControl iKey => _keys[Key.I];
        public KeyControl mKey => _keys[Key.M];
        public KeyControl sKey => _keys[Key.S];
        public KeyControl wKey => _keys[Key.W];
        public KeyControl digit1Key => _keys[Key.Digit1];
        public KeyControl digit2Key => _keys[Key.Digit2];
        public KeyControl digit3Key => _keys[Key.Digit3];
        public KeyControl digit4Key => _keys[Key.Digit4];
        public KeyControl digit5Key => _keys[Key.Digit5];
        public KeyControl digit6Key => _keys[Key.Digit6];
        public KeyControl digit7Key => _keys[Key.Digit7];
        public KeyControl digit8Key => _keys[Key.Digit8];
        public KeyControl digit9Key => _keys[Key.Digit9];

        static Keyboard() => InputSystem.Init();

        internal override void OnButton(ButtonControl control)
        {
            if (control == anyKey) return;
            if (control.isPressed) anyKey.Press();
            else if (!_keys.Values.Any(k => k.isPressed)) anyKey.Release();
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; }
        static Mouse() => InputSystem.Init();

        public Mouse()
        {
            name = "Mouse";
            position = Control<Vector2Control>("position");
            delta = Control<Vector2Control>("delta");
            scroll = Control<Vector2Control>("scroll");
            leftButton = Control<ButtonControl>("leftButton");
            rightButton = Control<ButtonControl>("rightButton");
            middleButton = Control<ButtonControl>("middleButton");
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
        static Gamepad() => InputSystem.Init();
        public static IReadOnlyList<Gamepad> all => InputSystem.devices.OfType<Gamepad>().ToList();

        public Gamepad()
        {
            name = "Gamepad";
            buttonSouth = Control<ButtonControl>("buttonSouth");
            buttonEast = Control<ButtonControl>("buttonEast");
            buttonWest = Control<ButtonControl>("buttonWest");
            buttonNorth = Control<ButtonControl>("buttonNorth");
            startButton = Control<ButtonControl>("start");
            selectButton = Control<ButtonControl>("select");
            leftShoulder = Control<ButtonControl>("leftShoulder");
            rightShoulder = Control<ButtonControl>("rightShoulder");
            leftTrigger = Control<ButtonControl>("leftTrigger");
            rightTrigger = Control<ButtonControl>("rightTrigger");
            leftStick = Control<StickControl>("leftStick");
            rightStick = Control<StickControl>("rightStick");
            // A plain Vector2Control here, with no up, down, left or right child buttons as
            // Unity's DpadControl has.
            dpad = Control<Vector2Control>("dpad");
        }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public Vector2Control dpad { get; }

        /// <summary>Last motor speeds asked for (the stand-in has no motors).</summary>
        public Vector2 motorSpeeds { get; private set; }
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) => motorSpeeds = new Vector2(lowFrequency, highFrequency);
        public void ResetHaptics() => motorSpeeds = Vector2.zero;
        public void PauseHaptics() { }
        public void ResumeHaptics() { }
    }

    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged }

    public static partial class InputSystem
    {
        private static readonly List<InputDevice> _devices = new List<InputDevice>();
        public static IReadOnlyList<InputDevice> devices => _devices;
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        internal static event Action<InputControl> ButtonPressed;
        internal static void RaiseButtonPress(InputControl c) => ButtonPressed?.Invoke(c);

        static InputSystem()
        {
            ResetDevices();
            EngineLoop.ResetHooks += ResetDevices;
        }

        internal static void Init() { }

        private static void ResetDevices()
        {
            _devices.Clear();
            ButtonPressed = null;
            Keyboard.current = AddDevice<Keyboard>();
            Mouse.current = AddDevice<Mouse>();
            Gamepad.current = null;
        }

        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            var d = new T { added = true };
            if (name != null) d.name = name;
            _devices.Add(d);
            if (d is Gamepad g) Gamepad.current = g;
            onDeviceChange?.Invoke(d, InputDeviceChange.Added);
            return d;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (!_devices.Remove(device)) return;
            device.added = false;
            // When the current gamepad is removed, the last remaining gamepad becomes current.
            // Unity instead sets Gamepad.current to null when the current gamepad is removed.
            if (Gamepad.current == device) Gamepad.current = _devices.OfType<Gamepad>().LastOrDefault();
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }
    }
}
