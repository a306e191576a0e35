// Stand-in for Unity's Input System devices and controls: the keyboard, mouse and gamepads, whose controls the host presses and moves.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Users;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal Vector2 state;
        public string name { get; }
        public string displayName { get; }
        public InputDevice device { get; internal set; }
        public string path => device == this ? "/" + name : device.path + "/" + name;

        internal InputControl(string name, string displayName)
        {
            this.name = name;
            this.displayName = displayName ?? name;
        }

        internal virtual object Value => state;
        internal float Magnitude => Value is float f ? Math.Abs(f) : state.magnitude;

        // "<Layout>/control" matches any device of that layout, "/DeviceName/control" one device; case does not matter.
        internal bool Matches(string bindingPath)
        {
            // Paths are read as exactly one device part and one control name. The usages,
            // wildcards and nested parts such as a stick's x axis that Unity's control paths
            // accept never match here.
            int slash = bindingPath.IndexOf('/', 1);
            if (slash < 0) return false;
            string devicePart = bindingPath.Substring(0, slash);
            bool deviceMatches = devicePart.StartsWith("<")
                ? string.Equals(devicePart.Trim('<', '>'), device.layout, StringComparison.OrdinalIgnoreCase)
                : string.Equals(devicePart.TrimStart('/'), device.name, StringComparison.OrdinalIgnoreCase);
            return deviceMatches && string.Equals(bindingPath.Substring(slash + 1), name, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class InputDevice : InputControl
    {
        internal readonly string layout;
        internal readonly List<InputControl> controls = new List<InputControl>();

        internal InputDevice(string name, string layout) : base(name, layout)
        {
            this.layout = layout;
            device = this;
        }

        internal ButtonControl Button(string name, string displayName = null) => Add(new ButtonControl(name, displayName));
        internal Vector2Control Vector(string name) => Add(new Vector2Control(name));

        private T Add<T>(T control) where T : InputControl
        {
            control.device = this;
            controls.Add(control);
            return control;
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputState.keyboard;
        /// <summary>
        /// Only these twelve keys exist. Unity's Keyboard has a control for every key, so a binding
        /// to any other key resolves to no control here.
        /// </summary>
        public readonly ButtonControl wKey, aKey, sKey, dKey, eKey, rKey, qKey, fKey, spaceKey, leftShiftKey, altKey, escapeKey;

        internal Keyboard() : base("Keyboard", "Keyboard")
        {
            wKey = Button("w", "W");
            aKey = Button("a", "A");
            sKey = Button("s", "S");
            dKey = Button("d", "D");
            eKey = Button("e", "E");
            rKey = Button("r", "R");
            qKey = Button("q", "Q");
            fKey = Button("f", "F");
            spaceKey = Button("space", "Space");
            leftShiftKey = Button("leftShift", "Left Shift");
            altKey = Button("alt", "Alt");
            escapeKey = Button("escape", "Esc");
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current => InputState.mouse;
        public readonly ButtonControl leftButton, rightButton, middleButton, forwardButton, backButton;
        public readonly Vector2Control delta, scroll, position;

        internal Mouse() : base("Mouse", "Mouse")
        {
            leftButton = Button("leftButton", "Left Button");
            rightButton = Button("rightButton", "Right Button");
            middleButton = Button("middleButton", "Middle Button");
            forwardButton = Button("forwardButton", "Forward");
            backButton = Button("backButton", "Back");
            delta = Vector("delta");
            scroll = Vector("scroll");
            position = Vector("position");
        }
    }

    public class Gamepad : InputDevice
    {
        /// <summary>
        /// Gives the gamepad added last, not, as in Unity, the one last used. It is null until one
        /// is added and again after a reset.
        /// </summary>
        public static Gamepad current => InputState.gamepad;
        public readonly ButtonControl buttonSouth, buttonEast, buttonWest, buttonNorth, leftShoulder, rightShoulder, leftTrigger, rightTrigger, leftStickButton, rightStickButton, start;
        public readonly Vector2Control leftStick, rightStick;

        internal Gamepad(string name) : base(name, "Gamepad")
        {
            buttonSouth = Button("buttonSouth", "Button South");
            buttonEast = Button("buttonEast", "Button East");
            buttonWest = Button("buttonWest", "Button West");
            buttonNorth = Button("buttonNorth", "Button North");
            leftShoulder = Button("leftShoulder", "Left Shoulder");
            rightShoulder = Button("rightShoulder", "Right Shoulder");
            leftTrigger = Button("leftTrigger", "Left Trigger");
            rightTrigger = Button("rightTrigger", "Right Trigger");
            leftStickButton = Button("leftStickPress", "Left Stick Press");
            rightStickButton = Button("rightStickPress", "Right Stick Press");
            start = Button("start", "Options");
            leftStick = Vector("leftStick");
            rightStick = Vector("rightStick");
        }
    }

    // The devices, the enabled actions and the pending rebinds; a control's change reaches them at once.
    internal static class InputState
    {
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> rebinds = new List<InputActionRebindingExtensions.RebindingOperation>();
        internal static Keyboard keyboard;
        internal static Mouse mouse;
        internal static Gamepad gamepad;

        static InputState()
        {
            Host.OnReset += Reset;
            Reset();
        }

        private static void Reset()
        {
            devices.Clear();
            enabledActions.Clear();
            rebinds.Clear();
            InputUser.Reset();
            devices.Add(keyboard = new Keyboard());
            devices.Add(mouse = new Mouse());
            gamepad = null;
        }

        internal static Gamepad AddGamepad()
        {
            int count = devices.Count(d => d is Gamepad);
            devices.Add(gamepad = new Gamepad(count == 0 ? "Gamepad" : "Gamepad" + count));
            return gamepad;
        }

        internal static void Change(InputControl control, Vector2 value, bool press)
        {
            control.state = value;
            foreach (InputAction action in enabledActions.ToArray())
            {
                if (action.enabled && action.Controls.Contains(control)) action.OnControlChanged(control);
            }
            if (press)
            {
                foreach (var operation in rebinds.ToArray()) operation.OnPress(control);
            }
            if (control.Magnitude > 0f) InputUser.OnControlActuated(control);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal int pressFrame = -1;

        internal ButtonControl(string name, string displayName) : base(name, displayName) { }

        public bool isPressed => state.x >= 0.5f;
        /// <summary>
        /// True only in the frame stored in pressFrame, which Change never sets, whereas Unity
        /// derives this from the button's state change within the frame.
        /// </summary>
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        internal override object Value => state.x;
    }

    public class Vector2Control : InputControl
    {
        internal Vector2Control(string name) : base(name, char.ToUpper(name[0]) + name.Substring(1)) { }

        public Vector2 ReadValue() => state;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>
    /// An empty struct here, whereas Unity's wraps the raw input event. The users stub hands out
    /// only its default.
    /// </summary>
    public struct InputEventPtr
    {
    }
}

namespace UnityEngine.InputSystem.Interactions
{
    // The airship parts import this namespace without naming a type in it.
    internal class PressInteraction
    {
    }
}
