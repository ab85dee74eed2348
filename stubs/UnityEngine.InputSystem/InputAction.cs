// Stand-in for Unity's Input System (UnityEngine.InputSystem): InputAction with <Keyboard>/<Gamepad> bindings, InputActionAsset, InputSystem.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed }

    public class InputAction : IDisposable
    {
        readonly List<(string layout, string control)> bindings = new List<(string, string)>();
        object fed;
        ButtonControl driver;

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name; this.type = type;
            if (binding != null) AddBinding(binding);
        }

        // Paths like "<Keyboard>/upArrow" or "<Gamepad>/buttonSouth" (Unity's control names).
        public void AddBinding(string path)
        {
            int slash = path.IndexOf('/', 1);
            bindings.Add((path.Substring(0, slash).Trim('<', '>', '/'), path.Substring(slash + 1)));
        }

        public void Enable() { if (!enabled) { enabled = true; InputSystem.enabledActions.Add(this); } }
        public void Disable() { enabled = false; driver = null; InputSystem.enabledActions.Remove(this); }
        public void Dispose() { Disable(); performed = null; }

        // Key bindings read 1 while any bound control is held; a value fed by the host (Feed) wins when it has the asked type.
        public TValue ReadValue<TValue>() where TValue : struct =>
            !enabled ? default : fed is TValue v ? v : (object)(Held() ? 1f : 0f) is TValue f ? f : default;
        public bool IsPressed() => enabled && (Held() || Magnitude(fed) >= .5f);

        // Stand-in only: sets the action's value (e.g. a Vector2 for Move/Look) at once; raises performed for a non-zero value.
        public void Feed<TValue>(TValue value) where TValue : struct
        {
            fed = value;
            if (enabled && Magnitude(fed) > 0) performed?.Invoke(new CallbackContext(this, null, InputActionPhase.Performed, fed));
        }

        static float Magnitude(object v) => v is float f ? Math.Abs(f) : v is Vector2 v2 ? v2.magnitude : v is bool b && b ? 1 : 0;
        bool Held() => Controls().Exists(c => c.isPressed);

        internal List<ButtonControl> Controls()
        {
            var list = new List<ButtonControl>();
            foreach (var b in bindings)
            {
                InputDevice d = string.Equals(b.layout, "Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current
                    : string.Equals(b.layout, "Gamepad", StringComparison.OrdinalIgnoreCase) ? Gamepad.current : null;
                var c = d?.Find(b.control);
                if (c != null) list.Add(c);
            }
            return list;
        }

        // A bound control changed (main thread, during FrameStarting). PassThrough performs on press and release;
        // Button/Value perform on press, and again only after the control that performed is released.
        internal void Changed(ButtonControl c)
        {
            if (!enabled || !Controls().Contains(c)) return;
            if (type == InputActionType.PassThrough) Raise(performed, InputActionPhase.Performed, c, c.down ? 1f : 0f);
            else if (c.down && driver == null) { driver = c; Raise(performed, InputActionPhase.Performed, c, 1f); }
            else if (!c.down && driver == c) driver = null;
        }

        void Raise(Action<CallbackContext> handler, InputActionPhase phase, InputControl c, float value) => handler?.Invoke(new CallbackContext(this, c, phase, value));

        internal string DisplayString() => string.Join(" | ", Controls().ConvertAll(c => c.displayName));

        public struct CallbackContext
        {
            readonly object value;
            public InputAction action { get; }
            public InputControl control { get; }
            public InputActionPhase phase { get; }
            public bool performed => phase == InputActionPhase.Performed;

            // Public here so a host or test can call a game's *_performed(context) method directly.
            public CallbackContext(InputAction action, InputControl control, InputActionPhase phase, object value)
            { this.action = action; this.control = control; this.phase = phase; this.value = value; }

            public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
        }
    }

    public class InputActionAsset
    {
        readonly List<InputAction> actions = new List<InputAction>();

        // "Map/Action" or "Action", case-insensitive.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            string name = actionNameOrId.Substring(actionNameOrId.LastIndexOf('/') + 1);
            return actions.Find(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase))
                ?? (throwIfNotFound ? throw new ArgumentException("No action " + actionNameOrId) : null);
        }

        // Stand-in only: adds an action and enables it, as Unity enables project-wide actions.
        public InputAction AddAction(string name, InputActionType type = InputActionType.Button, string binding = null)
        {
            var a = new InputAction(name, type, binding);
            actions.Add(a); a.Enable();
            return a;
        }
    }

    public static class InputActionRebindingExtensions
    {
        // Display names of the bound controls joined by " | ", e.g. "G" for <Keyboard>/g.
        public static string GetBindingDisplayString(this InputAction action) => action.DisplayString();
    }

    public static class InputSystem
    {
        static readonly List<(ButtonControl control, bool down, int delay)> queue = new List<(ButtonControl, bool, int)>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        internal static int frame;

        // The game's project-wide actions ("Jump", "Discard", ...): the host adds them with actions.AddAction.
        public static InputActionAsset actions { get; set; } = new InputActionAsset();

        static InputSystem()
        {
            EngineLoop.FrameStarting += Update;
            EngineLoop.Resetting += () => { queue.Clear(); enabledActions.Clear(); actions = new InputActionAsset(); new Keyboard().MakeCurrent(); Gamepad.current = null; };
        }

        internal static void Hook() { }
        internal static void Queue(ButtonControl control, bool down, int delay) => queue.Add((control, down, delay));

        // Applies the queued changes due this frame, in order, and tells the enabled actions.
        static void Update()
        {
            frame++;
            var due = queue.FindAll(e => e.delay <= 0);
            queue.RemoveAll(e => e.delay <= 0);
            for (int i = 0; i < queue.Count; i++) queue[i] = (queue[i].control, queue[i].down, queue[i].delay - 1);
            foreach (var (c, down, _) in due)
            {
                if (c.down == down) continue;
                c.down = down;
                if (down) c.pressFrame = frame;
                foreach (var a in enabledActions.ToArray()) a.Changed(c);
            }
        }
    }
}
