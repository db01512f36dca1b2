using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using System.IO;

namespace BrigadeModMenu;

/// <summary>
/// Hotkeys registered by other mods, plus KeyCode hotkeys found in the configs of loaded plugins.
/// Each registered hotkey has a keyboard key and a controller button (Input System paths); keys
/// the player changes are saved to a file of their own and restored when the hotkey registers.
/// </summary>
public static class Keybinds {
    /// <summary>Registered by other mods, in any order.</summary>
    private static readonly List<Keybind> Registered = new List<Keybind>();

    /// <summary>Keys other mods already have, discovered from their BepInEx configs.</summary>
    private static readonly List<Keybind> Detected = new List<Keybind>();

    /// <summary>Bumped whenever any binding changes, to force a UI rebuild.</summary>
    public static int Version { get; private set; } = 0;

    /// <summary>Bindings ignored right now, for instance while a remap is being captured.</summary>
    public static bool Suspended { get; set; } = false;
    /// <summary>
    /// Any change to a binding must come through here or bump Version directly, or the menu keeps
    /// showing stale rows.
    /// </summary>
    internal static void Changed() {
        Version++;
    }

    /// <summary>Opens the editor for a hotkey; filled in by the menu.</summary>
    public static Action<string> OpenEditor
    {
        get; set;
    } = null;
    public static bool CanEdit => OpenEditor != null;
    private static int _detectedCount = -1;
    /// <summary>
    /// Convenience overload for a label that never changes; it is wrapped in a constant delegate.
    /// </summary>
    public static Keybind Register(string modId, string modName, string id, string label,
                                   string keyboard, string? gamepad = null) {
        return Register(modId, modName, id, () => label, keyboard, gamepad);
    }
    /// <summary>The label can change with the game language (the menu follows it).</summary>
    public static Keybind Register(string modId, string modName, string id,
                                   Func<string> label, string keyboard, string? gamepad = null) {
        // Both ids form the saved key "modId/id", so empty ones are refused outright.
        if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(id))
            throw new ArgumentException("A hotkey needs a mod id and an id");
        Keybind? existing = Registered.Find(x => x.ModId == modId && x.Id == id);
        // A second Register with the same ids updates the first in place and returns it, so
        // callers holding the old instance see the new defaults.
        if (existing != null) {                 // re-registering (e.g. after a config change)
            existing.ModName       = modName ?? modId;
            existing.Label         = label ?? (() => id);
            existing.DefaultKeyboard = keyboard ?? "";
            existing.DefaultGamepad  = gamepad ?? "";
            Version++;
            return existing;
        }
        // A null mod name falls back to the mod id, and a null label to the hotkey id.
        Keybind binding = new Keybind(modId, modName ?? modId, id, label ?? (() => id),
                                      keyboard, gamepad);
        // A player-chosen key (or nothing) survives restarts and game updates: saved by id.
        if (Saved().TryGetValue(Key(modId, id), out var keys))
            binding.Load(keys.keyboard, keys.gamepad);
        Registered.Add(binding);
        Version++;
        return binding;
    }

    /// <summary>Drop a registration, freeing its id for a fresh Register.</summary>
    public static void Remove(string modId, string id) {
        // Version only moves if something was actually removed; an unknown id is a no-op.
        if (Registered.RemoveAll(x => x.ModId == modId && x.Id == id) > 0)
            Version++;
    }
    /// <summary>Registered bindings first, then the ones detected in other mods' configs.</summary>
    public static List<Keybind> All() {
        Detect();   // cached; refreshed occasionally, no-op otherwise
        List<Keybind> all = new List<Keybind>(Registered);
        all.AddRange(Detected);
        return all;
    }
    public static List<Keybind> Of(string modId) => All().FindAll(k => k.ModId == modId);

    /// <summary>
    /// Scan every loaded plugin's BepInEx config for KeyCode settings, at most every ten seconds.
    /// </summary>
    private static void Detect() {
        // The first call always scans, because _detectedCount starts at -1; later calls wait out
        // the ten seconds.
        if (Time.unscaledTime < _nextDetect && _detectedCount >= 0) return;
        _nextDetect = Time.unscaledTime + 10f;
        List<Keybind> found = new List<Keybind>();
        // A failing scan is logged and leaves found empty, so the detected list then shrinks to
        // nothing.
        try { Scan(found); } catch (Exception e) { ModMenuMod.Log.Warning("hotkey settings: " + e.Message); }
        // Keep the instance of a binding that was already detected before.
        List<Keybind> merged = new List<Keybind>();
        // Reusing the earlier instance keeps objects returned by a previous All() identical to the
        // ones in the list.
        foreach (Keybind k in found)
            merged.Add(Detected.Find(d => d.ModId == k.ModId && d.Id == k.Id) ?? k);
        Detected.Clear();
        Detected.AddRange(merged);
        // Version is bumped only when the number of detected bindings changes, not when one is
        // swapped for another.
        if (merged.Count != _detectedCount) { _detectedCount = merged.Count; Version++; }
    }

    /// <summary>Build a keyboard-only hotkey over a KeyCode config entry, reading and writing the
    /// entry's value live.</summary>
    private static Keybind FromKeyCode(string modId, string modName, string id, string label,
                                       Func<KeyCode> get, Action<KeyCode> set, KeyCode def) {
        // The default and the live value both go through KeyPaths, so a path with no matching
        // KeyCode is written back as KeyCode.None.
        return new Keybind(modId, modName, id, () => label, KeyPaths.FromKeyCode(def), "") {
            KeyboardOnly  = true,
            ReadExternal  = () => KeyPaths.FromKeyCode(get()),
            WriteExternal = path => set(KeyPaths.ToKeyCode(path)),
        };
    }

    private static void Scan(List<Keybind> found) {
        foreach (PluginInfo info in IL2CPPChainloader.Instance.Plugins.Values) {
            BasePlugin? plugin = info?.Instance as BasePlugin;
            if (plugin == null || plugin.Config == null) continue;
            // The "auto:" prefix keeps detected ids apart from ids mods register themselves.
            string modId = "auto:" + (info.Metadata?.GUID ?? "?");
            string modName = info.Metadata?.Name ?? modId;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in plugin.Config) {
                ConfigEntryBase? entry = kv.Value;
                if (entry == null) continue;
                // The id is "Section.Key", unique within one plugin's config.
                string id = kv.Key.Section + "." + kv.Key.Key;
                string label = kv.Key.Key;
                // Only KeyCode entries are picked up; every other setting type is passed over.
                if (entry is ConfigEntry<KeyCode> kc) {
                    found.Add(FromKeyCode(modId, modName, id, label,
                        () => kc.Value, v => kc.Value = v, (KeyCode)kc.DefaultValue));
                    continue;
                }
            }
        }
    }

    // ---- gamepad path helpers ---------------------------------------------------------------
    /// <summary>Friendlier names for the common gamepad buttons (Input System names).</summary>
    private static readonly Dictionary<string, string> PadNames = new Dictionary<string, string> {
        ["buttonSouth"] = "A / Cross", ["buttonEast"] = "B / Circle",
        ["buttonWest"] = "X / Square", ["buttonNorth"] = "Y / Triangle",
        ["leftShoulder"] = "LB / L1", ["rightShoulder"] = "RB / R1",
        ["leftTrigger"] = "LT / L2", ["rightTrigger"] = "RT / R2",
        ["start"] = "Start / Options", ["select"] = "Back / Share",
        ["leftStickPress"] = "Left Stick Press", ["rightStickPress"] = "Right Stick Press",
        ["dpad/up"] = "D-Pad Up", ["dpad/down"] = "D-Pad Down",
        ["dpad/left"] = "D-Pad Left", ["dpad/right"] = "D-Pad Right",
    };
    private static readonly Dictionary<string, string> MouseNames = new Dictionary<string, string> {
        ["leftButton"] = "Left Mouse", ["rightButton"] = "Right Mouse",
        ["middleButton"] = "Middle Mouse", ["backButton"] = "Mouse Back",
        ["forwardButton"] = "Mouse Forward",
    };

    /// <summary>Live controls for an Input System path, cached and re-resolved whenever the number
    /// of devices changes.</summary>
    private static readonly Dictionary<string, List<ButtonControl>> Controls = new Dictionary<string, List<ButtonControl>>();
    /// <summary>
    /// Device count is used as a cheap change signal; -1 forces a resolve on first use.
    /// </summary>
    private static int _devicesSeen = -1;
    private static List<ButtonControl>? Resolve(string? path) {
        if (string.IsNullOrEmpty(path))
            return null;
        int deviceCount = InputSystem.devices.Count;
        // Any device count change drops every cached path, since controls may belong to a device
        // that left.
        if (deviceCount != _devicesSeen) { Controls.Clear(); _devicesSeen = deviceCount; }
        if (Controls.TryGetValue(path, out List<ButtonControl>? cached))
            return cached;
        List<ButtonControl> controls = new List<ButtonControl>();
        int slash = path.IndexOf('/');
        // Only "<Layout>/control" paths resolve; anything else caches an empty list and never
        // reads as pressed.
        if (path.StartsWith("<") && slash > 0) {
            // Strips the angle brackets: "<Keyboard>/space" has slash at 10, giving Substring(1,
            // 8) = "Keyboard" and control "space".
            string layout = path.Substring(1, slash - 2);
            string control = path.Substring(slash + 1);
            foreach (var d in InputSystem.devices) {
                if (d != null && IsLayout(d, layout)) {
                    try {
                        ButtonControl? c = d.TryGetChildControl(control)?.TryCast<ButtonControl>();
                        if (c != null) controls.Add(c);
                    } catch { }
                }
            }
        }
        // Empty results are cached too, so a path with no matching device isn't searched again
        // until devices change.
        Controls[path] = controls;
        return controls;
    }
    /// <summary>
    /// The common layouts match by type, so any derived device (a particular gamepad model) counts;
    /// others need the exact layout name.
    /// </summary>
    private static bool IsLayout(InputDevice device, string layout) => layout switch {
        "Keyboard" => device.TryCast<Keyboard>() != null,
        "Mouse"    => device.TryCast<Mouse>()    != null,
        "Gamepad"  => device.TryCast<Gamepad>()  != null,
        _          => device.layout == layout,
    };
    /// <summary>
    /// A null or empty path is never pressed; with several matching devices, any one of them
    /// counts.
    /// </summary>
    public static bool IsPressed(string? path) {
        List<ButtonControl>? controls = Resolve(path);
        if (controls == null) return false;
        foreach (var c in controls) if (c != null && c.isPressed) return true;
        return false;
    }
    public static bool WasPressed(string? path) {
        List<ButtonControl>? controls = Resolve(path);
        if (controls == null) return false;
        foreach (var c in controls) if (c != null && c.wasPressedThisFrame) return true;
        return false;
    }
    public static bool WasReleased(string? path) {
        List<ButtonControl>? controls = Resolve(path);
        if (controls == null) return false;
        foreach (var c in controls) if (c != null && c.wasReleasedThisFrame) return true;
        return false;
    }
    public static string DisplayName(string? path) {
        if (string.IsNullOrEmpty(path)) return "";
        // A string without a slash is shown as it stands.
        int slash = path!.IndexOf('/');
        if (slash < 0) return path;
        string layout = path.Substring(0, slash);
        string control = path.Substring(slash + 1);
        if (layout == "<Gamepad>") {
            return PadNames.TryGetValue(control, out string? n) ? n : Title(control);
        }
        if (layout == "<Mouse>") {
            return MouseNames.TryGetValue(control, out string? n) ? n! : Title(control);
        }
        if (layout == "<Keyboard>") {
            // displayName is already friendly ("N", "Left Shift", "Space", ...)
            foreach (var c in Resolve(path) ?? new List<ButtonControl>()) {
                if (c != null && !string.IsNullOrEmpty(c.displayName))
                    return c.displayName.Length == 1 ? c.displayName.ToUpperInvariant() : c.displayName;
            }
            return Title(control);
        }
        return Title(control);
    }
    /// <summary>"leftShift" -> "Left Shift", "backquote" -> "Backquote".</summary>
    private static string Title(string name) {
        if (string.IsNullOrEmpty(name)) return name;
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++) {
            char c = name[i];
            // A capital starts a new word: "leftShift" becomes "Left Shift".
            if (i > 0 && char.IsUpper(c)) sb.Append(' ');
            sb.Append(i == 0 || name[i - 1] == '/' ? char.ToUpperInvariant(c) : c);
        }
        // "digit1" becomes "1" and "numpad5" becomes "Num 5".
        return sb.ToString().Replace("/", " ").Replace("  ", " ")
                 .Replace("Digit", "").Replace("Numpad", "Num ");
    }

    // ---- persistence ------------------------------------------------------------------------
    /// <summary>Saved overrides; lives in its own file, independent of any mod's config.</summary>
    private static Dictionary<string, (string keyboard, string gamepad)>? _saved;
    private static float _nextDetect = 0f;
    private static string FilePath => Path.Combine(Paths.ConfigPath, "BrigadeModMenu_keybinds.txt");
    private static string Key(string modId, string id) => modId + "/" + id;
    private static Dictionary<string, (string keyboard, string gamepad)> Saved() {
        if (_saved != null) return _saved;
        _saved = new Dictionary<string, (string, string)>();
        try {
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath)) {
                    int eq = line.IndexOf('=');
                    // Comment lines and lines with no key before '=' are skipped.
                    if (eq <= 0 || line.StartsWith("#")) continue;
                    string[] value = line.Substring(eq + 1).Split('|');
                    // The controller part is optional; "mod/hotkey=<Keyboard>/f5" loads with an
                    // empty gamepad path. A later duplicate key overwrites an earlier one.
                    _saved[line.Substring(0, eq).Trim()] = (value[0].Trim(), value.Length > 1 ? value[1].Trim() : "");
                }
        } catch (Exception e) { ModMenuMod.Log.Warning("hotkeys: " + e.Message); }
        return _saved;
    }
    /// <summary>Called whenever a hotkey is changed or removed, so the choice survives restarts.</summary>
    internal static void Save() {
        // Starts from everything already saved, so overrides for mods not loaded this session are
        // written back unchanged.
        var all = Saved();
        foreach (Keybind k in Registered)
            all[Key(k.ModId, k.Id)] = (k.Keyboard, k.Gamepad);
        try {
            List<string> lines = new List<string> {
                "# Hotkeys changed in Options → Controls: mod/hotkey=keyboard|controller (Input System paths)",
            };
            foreach (var (key, keys) in all)
                lines.Add(key + "=" + keys.keyboard + "|" + keys.gamepad);
            File.WriteAllLines(FilePath, lines);
        } catch (Exception e) { ModMenuMod.Log.Warning("saving hotkeys: " + e.Message); }
    }
}

/// <summary>Converts between UnityEngine key codes and Input System control paths.</summary>
internal static class KeyPaths {
    public static string FromKeyCode(KeyCode k) {
        // KeyCode.None maps to the empty path, which reads as unbound.
        if (k == KeyCode.None) return "";
        if (MouseButtons.TryGetValue(k, out string? mouse)) return "<Mouse>/" + mouse;
        if (Special.TryGetValue(k, out string? special)) return "<Keyboard>/" + special;
        string name = k.ToString();
        // "Alpha7" becomes "<Keyboard>/digit7".
        if (name.StartsWith("Alpha")) return "<Keyboard>/digit" + name.Substring(5);
        // Only "Keypad" plus one digit ("Keypad5" becomes "numpad5"); other keypad keys come from
        // Special.
        if (name.StartsWith("Keypad") && name.Length == 7 && char.IsDigit(name[6]))
            return "<Keyboard>/numpad" + name.Substring(6);
        // Everything else lower-cases the first letter: Space becomes "<Keyboard>/space".
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }
    public static KeyCode ToKeyCode(string? path) {
        if (string.IsNullOrEmpty(path)) return KeyCode.None;
        // Reverse lookup by trying every KeyCode; the first one whose path matches wins, and no
        // match gives None.
        foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            if (FromKeyCode(k) == path) return k;
        return KeyCode.None;
    }

    /// <summary>Key codes whose Input System name isn't just the lower-cased enum name.</summary>
    private static readonly Dictionary<KeyCode, string> Special = new Dictionary<KeyCode, string> {
        [KeyCode.Return] = "enter", [KeyCode.KeypadEnter] = "numpadEnter",
        [KeyCode.LeftControl] = "leftCtrl", [KeyCode.RightControl] = "rightCtrl",
        [KeyCode.LeftCommand] = "leftMeta", [KeyCode.RightCommand] = "rightMeta",
        [KeyCode.BackQuote] = "backquote",
        [KeyCode.KeypadPlus] = "numpadPlus", [KeyCode.KeypadMinus] = "numpadMinus",
        [KeyCode.KeypadMultiply] = "numpadMultiply", [KeyCode.KeypadDivide] = "numpadDivide",
        [KeyCode.KeypadPeriod] = "numpadPeriod",
        [KeyCode.Numlock] = "numLock", [KeyCode.CapsLock] = "capsLock", [KeyCode.ScrollLock] = "scrollLock",
        [KeyCode.PageUp] = "pageUp", [KeyCode.PageDown] = "pageDown",
        [KeyCode.Print] = "printScreen", [KeyCode.Quote] = "quote",
    };
    private static readonly Dictionary<KeyCode, string> MouseButtons = new Dictionary<KeyCode, string> {
        [KeyCode.Mouse0] = "leftButton", [KeyCode.Mouse1] = "rightButton",
        [KeyCode.Mouse2] = "middleButton", [KeyCode.Mouse3] = "backButton",
        [KeyCode.Mouse4] = "forwardButton",
    };
}
