// Stand-in for Unity's Input System package: devices (keyboard, mouse, gamepad) made of named
// controls, button state per frame, and input action assets with their maps and actions, written
// for this project's callers. The host's part adds and removes devices, presses and releases
// buttons (queued, applied at the start of the next frame), sets the mouse position and scroll, and
// builds action maps.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>A named control of a device, with its child controls.</summary>
    public class InputControl : Il2CppObjectBase
    {
        private readonly List<InputControl> _children = new();

        public InputControl(string name, string? displayName = null)
        {
            this.name = name;
            this.displayName = displayName ?? name;
        }

        public string name { get; internal set; }
        public string displayName { get; }
        public InputControl? parent { get; private set; }
        /// <summary>The device the control belongs to (the device itself for a device).</summary>
        public InputDevice device => this as InputDevice ?? parent?.device!;
        /// <summary>"/Keyboard/f5", "/Gamepad/dpad/up".</summary>
        public string path => (parent?.path ?? "") + "/" + name;

        protected T Add<T>(T child) where T : InputControl
        {
            child.parent = this;
            _children.Add(child);
            return child;
        }

        /// <summary>The control at a "a/b" path below this one (names match case-insensitively), or null.</summary>
        public InputControl? TryGetChildControl(string path)
        {
            InputControl? at = this;
            foreach (var part in (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                at = at._children.FirstOrDefault(c => string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase));
                if (at == null) return null;
            }
            return ReferenceEquals(at, this) ? null : at;
        }

        public TControl GetChildControl<TControl>(string path) where TControl : InputControl
            => TryGetChildControl(path) as TControl
               ?? throw new ArgumentException($"no {typeof(TControl).Name} '{path}' under '{this.path}'", nameof(path));

        public InputControl this[string path]
            => TryGetChildControl(path) ?? throw new KeyNotFoundException($"no control '{path}' under '{this.path}'");
    }

    /// <summary>A device: the root of its controls. The layout is the class name.</summary>
    public class InputDevice : InputControl
    {
        public InputDevice() : base("") => name = layout = GetType().Name;

        public string layout { get; }

        protected ButtonControl Button(string name, string displayName) => Add(new ButtonControl(name, displayName));

        /// <summary>Makes this the device its kind's static <c>current</c> points at.</summary>
        public virtual void MakeCurrent() { }
        internal virtual void ClearCurrent() { }
    }

    public class Keyboard : InputDevice
    {
        private static readonly string[] Named =
        {
            "space=Space", "enter=Enter", "tab=Tab", "escape=Esc", "backspace=Backspace",
            "leftShift=Left Shift", "rightShift=Right Shift", "leftCtrl=Left Ctrl", "rightCtrl=Right Ctrl",
            "leftAlt=Left Alt", "rightAlt=Right Alt", "leftMeta=Left Windows", "rightMeta=Right Windows",
            "upArrow=Up Arrow", "downArrow=Down Arrow", "leftArrow=Left Arrow", "rightArrow=Right Arrow",
            "home=Home", "end=End", "pageUp=Page Up", "pageDown=Page Down", "insert=Insert", "delete=Delete",
            "backquote=`", "quote='", "semicolon=;", "comma=,", "period=.", "slash=/", "backslash=\\",
            "leftBracket=[", "rightBracket=]", "minus=-", "equals==",
            "capsLock=Caps Lock", "numLock=Num Lock", "scrollLock=Scroll Lock", "printScreen=Print Screen", "pause=Pause",
            "numpadEnter=Num Enter", "numpadPlus=Num +", "numpadMinus=Num -", "numpadMultiply=Num *",
            "numpadDivide=Num /", "numpadPeriod=Num .",
        };

        public static Keyboard? current { get; private set; }

        public Keyboard()
        {
            for (var c = 'a'; c <= 'z'; c++) Button(c.ToString(), char.ToUpperInvariant(c).ToString());
            for (var i = 0; i <= 9; i++) Button("digit" + i, i.ToString());
            for (var i = 1; i <= 12; i++) Button("f" + i, "F" + i);
            for (var i = 0; i <= 9; i++) Button("numpad" + i, "Num " + i);
            foreach (var entry in Named)
            {
                var eq = entry.IndexOf('=');
                Button(entry.Substring(0, eq), entry.Substring(eq + 1));
            }
        }

        public override void MakeCurrent() => current = this;
        internal override void ClearCurrent() { if (current == this) current = null; }
    }

    public class Mouse : InputDevice
    {
        public static Mouse? current { get; private set; }

        public Mouse()
        {
            position = Add(new Vector2Control("position", "Position"));
            scroll = Add(new Vector2Control("scroll", "Scroll"));
            leftButton = Button("leftButton", "Left Button");
            Button("rightButton", "Right Button");
            Button("middleButton", "Middle Button");
            Button("backButton", "Back");
            Button("forwardButton", "Forward");
        }

        /// <summary>Screen position in pixels; stays where the host puts it.</summary>
        public Vector2Control position { get; }
        /// <summary>Wheel movement; the host's value lasts one frame.</summary>
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }

        public override void MakeCurrent() => current = this;
        internal override void ClearCurrent() { if (current == this) current = null; }
    }

    /// <summary>A gamepad: face, shoulder, trigger, menu and stick buttons and a d-pad, found by name.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad? current { get; private set; }

        public Gamepad()
        {
            Button("buttonSouth", "Button South");
            buttonEast = Button("buttonEast", "Button East");
            Button("buttonWest", "Button West");
            Button("buttonNorth", "Button North");
            Button("leftShoulder", "Left Shoulder");
            Button("rightShoulder", "Right Shoulder");
            Button("leftTrigger", "Left Trigger");
            Button("rightTrigger", "Right Trigger");
            Button("start", "Start");
            Button("select", "Select");
            Button("leftStickPress", "Left Stick Press");
            Button("rightStickPress", "Right Stick Press");
            Add(new DpadControl("dpad", "D-Pad"));
        }

        public ButtonControl buttonEast { get; }

        public override void MakeCurrent() => current = this;
        internal override void ClearCurrent() { if (current == this) current = null; }
    }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> Devices = new();
        private static readonly ReadOnlyCollection<InputDevice> DeviceView = Devices.AsReadOnly();

        /// <summary>The added devices, in the order they were added.</summary>
        public static ReadOnlyCollection<InputDevice> devices => DeviceView;

        /// <summary>Adds a new device of the type and makes it its kind's <c>current</c>.</summary>
        public static T AddDevice<T>() where T : InputDevice, new() => AddDevice(new T());

        /// <summary>Adds a device (again); a second device of a layout is named "Gamepad1" and so on.</summary>
        public static T AddDevice<T>(T device) where T : InputDevice
        {
            if (!Devices.Contains(device))
            {
                var name = device.layout;
                for (var n = 1; Devices.Any(d => d.name == name); n++) name = device.layout + n;
                device.name = name;
                Devices.Add(device);
            }
            device.MakeCurrent();
            return device;
        }

        /// <summary>Removes the device, its queued changes, and its kind's <c>current</c> if it was it.</summary>
        public static void RemoveDevice(InputDevice device)
        {
            if (!Devices.Remove(device)) return;
            InputStateQueue.Drop(device);
            device.ClearCurrent();
        }

        /// <summary>Start of a frame: the queued button changes take effect.</summary>
        internal static void BeginFrame() => InputStateQueue.Apply();

        /// <summary>End of a frame: mouse scroll goes back to zero.</summary>
        internal static void EndFrame()
        {
            foreach (var d in Devices) if (d is Mouse m) m.scroll.Set(Vector2.zero);
        }
    }

    /// <summary>A set of action maps. <see cref="ScriptableObject"/>, so Resources.FindObjectsOfTypeAll finds it.</summary>
    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new();

        /// <summary>The map with that name (case-insensitive; ids aren't looked up); null, or an exception when asked for.</summary>
        public InputActionMap? FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var found = _maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"no action map '{nameOrId}' in '{name}'", nameof(nameOrId));
            return found;
        }

        /// <summary>Host side: adds a map with the named actions, all disabled.</summary>
        public InputActionMap AddActionMap(string mapName, params string[] actionNames)
        {
            if (FindActionMap(mapName) != null) throw new InvalidOperationException($"action map '{mapName}' already exists");
            var map = new InputActionMap(mapName);
            foreach (var a in actionNames) map.AddAction(a);
            _maps.Add(map);
            return map;
        }
    }

    /// <summary>
    /// A named group of actions. <c>enabled</c> is derived, never stored: a map is enabled while any
    /// of its actions is; Enable() switches all of its actions on.
    /// </summary>
    public class InputActionMap : Il2CppObjectBase
    {
        private readonly List<InputAction> _actions = new();

        public InputActionMap(string name) => this.name = name;

        public string name { get; }
        public ReadOnlyCollection<InputAction> actions => _actions.AsReadOnly();
        public bool enabled => _actions.Any(a => a.enabled);

        /// <summary>Host side: adds a disabled action; the name must be new to the map (case-insensitive).</summary>
        public InputAction AddAction(string actionName)
        {
            if (_actions.Any(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"action '{actionName}' already exists in '{name}'");
            var action = new InputAction(actionName);
            _actions.Add(action);
            return action;
        }

        public void Enable() { foreach (var a in _actions) a.Enable(); }
    }

    public class InputAction : Il2CppObjectBase
    {
        public InputAction(string name) => this.name = name;

        public string name { get; }
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A button. isPressed holds from the frame a press takes effect until a release does;
    /// wasPressedThisFrame / wasReleasedThisFrame are true while Time.frameCount is the frame the
    /// change took effect in (during that frame and after it, until the next one starts).
    /// </summary>
    public class ButtonControl : InputControl
    {
        private int _pressedFrame = -1, _releasedFrame = -1;

        public ButtonControl(string name, string? displayName = null) : base(name, displayName) { }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _releasedFrame == Time.frameCount;

        /// <summary>Host side: the button goes down at the start of the next frame.</summary>
        public void Press() => InputStateQueue.Enqueue(this, true);
        /// <summary>Host side: the button comes up at the start of the next frame.</summary>
        public void Release() => InputStateQueue.Enqueue(this, false);

        /// <summary>Applies a change now; a change to the state it already has does nothing.</summary>
        internal void Apply(bool pressed)
        {
            if (isPressed == pressed) return;
            isPressed = pressed;
            if (pressed) _pressedFrame = Time.frameCount; else _releasedFrame = Time.frameCount;
            (parent as DpadControl)?.Refresh();
        }
    }

    /// <summary>A two-axis value: mouse position or scroll.</summary>
    public class Vector2Control : InputControl
    {
        private Vector2 _value;

        public Vector2Control(string name, string? displayName = null) : base(name, displayName) { }

        public Vector2 ReadValue() => _value;

        /// <summary>Host side: sets the value at once (a mouse's scroll is zeroed again at the end of the frame).</summary>
        public void Set(Vector2 value) => _value = value;
    }

    /// <summary>A d-pad: a button that is down while any of its four direction buttons is.</summary>
    public class DpadControl : ButtonControl
    {
        public DpadControl(string name, string? displayName = null) : base(name, displayName)
        {
            up = Add(new ButtonControl("up", "Up"));
            down = Add(new ButtonControl("down", "Down"));
            left = Add(new ButtonControl("left", "Left"));
            right = Add(new ButtonControl("right", "Right"));
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        internal void Refresh() => Apply(up.isPressed || down.isPressed || left.isPressed || right.isPressed);
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>A button going down or up, as the host's part asked for it.</summary>
    public readonly struct ButtonStateChange
    {
        public ButtonStateChange(ButtonControl control, bool pressed)
        {
            this.control = control;
            this.pressed = pressed;
        }

        public ButtonControl control { get; }
        public bool pressed { get; }
    }

    /// <summary>
    /// The button changes the host's part has made and that wait for the next frame. At its start
    /// they are applied in order, so a press and a release queued together both show in that frame
    /// (wasPressedThisFrame and wasReleasedThisFrame true, isPressed false).
    /// </summary>
    public static class InputStateQueue
    {
        private static readonly List<ButtonStateChange> Pending = new();

        public static void Enqueue(ButtonControl control, bool pressed) => Pending.Add(new ButtonStateChange(control, pressed));

        internal static void Apply()
        {
            var changes = Pending.ToArray();
            Pending.Clear();
            foreach (var c in changes) c.control.Apply(c.pressed);
        }

        internal static void Drop(InputDevice device) => Pending.RemoveAll(c => c.control.device == device);
    }
}
