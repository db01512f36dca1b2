using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace BrigadeModMenu
{
    /// <summary>
    /// A rebindable shortcut. The owning mod supplies a name and a display label for the
    /// menu's rebind UI. Each shortcut stores one keyboard key and one gamepad button.
    /// </summary>
    public sealed class Keybind
    {
        /// <summary>
        /// When set, the keyboard value is read from and written to storage outside the menu.
        /// </summary>
        internal System.Func<string> ReadExternal;

        /// <summary>
        /// When set, the keyboard setter hands every value here, changed or not, raises Changed,
        /// and skips Keybinds.Save.
        /// </summary>
        internal System.Action<string> WriteExternal;

        public string ModId { get; }
        public string ModName { get; internal set; }
        public string Id { get; }
        public System.Func<string> Label { get; internal set; }
        public string DefaultKeyboard { get; internal set; }
        public string DefaultGamepad { get; internal set; }
        public bool KeyboardOnly { get; internal set; }
        private string _keyboard = "";
        private string _gamepad = "";

        internal Keybind(string modId, string modName, string id, System.Func<string> label, string keyboard, string gamepad)
        {
            ModId = modId;
            ModName = modName;
            Id = id;
            Label = label;
            DefaultKeyboard = keyboard ?? "";
            DefaultGamepad = gamepad ?? "";
            _keyboard = DefaultKeyboard;
            _gamepad = DefaultGamepad;
        }

        public string Keyboard
        {
            get => ReadExternal != null ? ReadExternal() : _keyboard;
            set
            {
                // Null is stored as empty.
                value ??= "";
                if (WriteExternal != null)
                {
                    WriteExternal(value);
                    Keybinds.Changed();
                    return;
                }

                // No save or change notice when the value is the same.
                if (_keyboard == value) return;
                _keyboard = value;
                Keybinds.Save();
                Keybinds.Changed();
            }
        }

        public string Gamepad
        {
            // A keyboard-only shortcut reports no gamepad button but keeps the stored one. The
            // setter ignores writes.
            get => KeyboardOnly ? "" : _gamepad;
            set
            {
                value ??= "";
                if (KeyboardOnly) return;
                if (_gamepad == value) return;
                _gamepad = value;
                Keybinds.Save();
                Keybinds.Changed();
            }
        }

        /// <summary>Apply persisted values without treating them as a new edit.</summary>
        internal void Load(string keyboard, string gamepad)
        {
            // Null leaves a value as it is. The keyboard value is ignored while ReadExternal
            // supplies it. Neither Save nor Changed is called.
            if (ReadExternal == null && keyboard != null) _keyboard = keyboard;

            if (gamepad != null) _gamepad = gamepad;
        }

        /// <summary>
        /// Either device counts. While suspended, nothing reads as pressed.
        /// </summary>
        public bool IsPressed => !Keybinds.Suspended && (Keybinds.IsPressed(Keyboard) || Keybinds.IsPressed(Gamepad));

        public bool WasPressed => !Keybinds.Suspended && (Keybinds.WasPressed(Keyboard) || Keybinds.WasPressed(Gamepad));

        /// <summary>
        /// True the frame the key comes up, even while shortcuts are suspended.
        /// </summary>
        public bool WasReleased => Keybinds.WasReleased(Keyboard) || Keybinds.WasReleased(Gamepad);

        /// <summary>"Key / Button", or "None", for display next to the rebind.</summary>
        public string Describe()
        {
            // An empty display name counts as unbound.
            string k = Keybinds.DisplayName(Keyboard);
            string g = Keybinds.DisplayName(Gamepad);
            if (k.Length > 0 && g.Length > 0) return k + " / " + g;

            return k.Length > 0 ? k : (g.Length > 0 ? g : "None");
        }
    }
}
