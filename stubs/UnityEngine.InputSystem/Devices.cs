// Stand-in for Unity's Input System (UnityEngine.InputSystem): controls, Keyboard and Gamepad with per-frame button state.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device == this ? "/" + name : device.path + "/" + name;
        public override string ToString() => path;
    }

    public abstract class InputDevice : InputControl
    {
        readonly List<ButtonControl> controls = new List<ButtonControl>();

        protected InputDevice(string name) { this.name = displayName = name; device = this; InputSystem.Hook(); }

        internal T Add<T>(T control, string name, string displayName) where T : ButtonControl
        {
            control.name = name; control.displayName = displayName; control.device = this;
            controls.Add(control);
            return control;
        }

        internal ButtonControl Find(string name) => controls.Find(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
    }

    // Stand-in only: Press/Release/Tap queue a change applied at the next EngineLoop.FrameStarting (Tap releases a frame later).
    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys = new KeyControl[(int)Key.IMESelected + 1];
        /// <summary>
        /// Unlike Unity, where current stays null until a keyboard device has been added, a
        /// Keyboard is built here when the class is first used.
        /// </summary>
        public static Keyboard current { get; private set; } = new Keyboard();

        public Keyboard() : base("Keyboard")
        {
            for (Key k = Key.Space; k <= Key.IMESelected; k++)
            {
                string s = k.ToString(), name = s.StartsWith("Digit") ? s.Substring(5) : s.StartsWith("OEM") ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
                keys[(int)k] = Add(new KeyControl { keyCode = k }, name, s.Length == 1 || s.StartsWith("Digit") ? name.ToUpperInvariant() : Regex.Replace(s, "(?<=[a-z])(?=[A-Z0-9])", " "));
            }
        }

        public KeyControl this[Key key] => key > Key.None && key <= Key.IMESelected ? keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));
        public KeyControl eKey => this[Key.E];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        public void MakeCurrent() => current = this;
        public void Press(Key key) => this[key].Press();
        public void Release(Key key) => this[key].Release();
        public void Tap(Key key) => this[key].Tap();
    }

    // Gamepad.current is null until the host makes one current: new Gamepad().MakeCurrent().
    public class Gamepad : InputDevice
    {
        static readonly string[] names = { "dpad/up", "dpad/down", "dpad/left", "dpad/right", "buttonNorth", "buttonEast", "buttonSouth", "buttonWest",
            "leftStickPress", "rightStickPress", "leftShoulder", "rightShoulder", "start", "select", "leftTrigger", "rightTrigger" };
        readonly Dictionary<GamepadButton, ButtonControl> buttons = new Dictionary<GamepadButton, ButtonControl>();
        public static Gamepad current { get; internal set; }

        public Gamepad() : base("Gamepad")
        {
            for (int i = 0; i < names.Length; i++)
            {
                var b = (GamepadButton)(i < 14 ? i : i + 18);
                buttons[b] = Add(new ButtonControl(), names[i], System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Regex.Replace(names[i], "(?<=[a-z])(?=[A-Z])|/", " ")));
            }
        }

        public ButtonControl this[GamepadButton button] => buttons[button];
        public void MakeCurrent() => current = this;
        public void Tap(GamepadButton button) => this[button].Tap();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool down;
        internal int pressFrame = -1;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressFrame == InputSystem.frame;

        // Stand-in only (see Keyboard).
        public void Press() => InputSystem.Queue(this, true, 0);
        public void Release() => InputSystem.Queue(this, false, 0);
        public void Tap() { Press(); InputSystem.Queue(this, false, 1); }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }
}
