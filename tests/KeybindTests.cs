/*
 * Exercises the menu's hotkey registry: mods register bindings by mod id and hotkey id with
 * keyboard and gamepad input paths, and the registry reports held, newly pressed and released
 * state, friendly names, and a saved file. Small BepInEx plugins with KeyCode config entries are
 * loaded through the chainloader so the registry's periodic scan turns them into keyboard-only
 * auto: hotkeys that read and write their config. A collectible load context gives a second copy
 * of the assembly with empty static state, standing for a restart that reads the same saved file.
 * The last tests check the Options pages that list hotkeys.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BrigadeModMenu;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

namespace Tests;

// Plugins with a KeyCode setting in their config, each loaded once by the test that uses it.
[BepInPlugin("Tests.KeysDetect", "Keys Detect", "1.0")]
public class KeysDetectPlugin : BasePlugin
{
    /// <summary>
    /// The int entry shows that only KeyCode settings become hotkeys; the KeyCode one is detected
    /// with section and key as its id.
    /// </summary>
    public override void Load() { Config.Bind("General", "Volume", 3, "not a key"); Config.Bind("Keys", "Toggle fog", KeyCode.F7, "fog"); }
}
/// <summary>
/// Loaded only after a scan has run, to time the next scan.
/// </summary>
[BepInPlugin("Tests.KeysLate", "Keys Late", "1.0")]
public class KeysLatePlugin : BasePlugin { public override void Load() => Config.Bind("Keys", "Open", KeyCode.Return, ""); }
/// <summary>
/// Its one entry is set to each KeyCode in turn by the conversion theory.
/// </summary>
[BepInPlugin("Tests.KeysPaths", "Keys Paths", "1.0")]
public class KeysPathsPlugin : BasePlugin { public override void Load() => Config.Bind("Keys", "Any", KeyCode.Space, ""); }
/// <summary>
/// Its plugin name becomes an automatic Options page.
/// </summary>
[BepInPlugin("Tests.KeysAutoPage", "Keys Auto Page", "1.0")]
public class KeysAutoPagePlugin : BasePlugin { public override void Load() => Config.Bind("Keys", "Toggle map", KeyCode.M, ""); }

public class KeybindTests
{
    /// <summary>
    /// One line per changed hotkey: mod id and hotkey id, then the keyboard and gamepad paths split
    /// by |.
    /// </summary>
    private static readonly string SavedFile = Path.Combine(Host.ConfigPath, "BrigadeModMenu_keybinds.txt");

    /// <summary>The host loads the plugin (once) and, ten seconds on, the menu's scan has seen it.</summary>
    private static ConfigEntry<KeyCode> LoadKeyPlugin<T>(string section, string key) where T : BasePlugin, new()
    {
        Host.Boot();
        // The GUID is read from the plugin's own attribute, so the loaded check needs no second
        // copy of it.
        var guid = typeof(T).GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().Single().GUID;
        // Plugins stay loaded across tests in the shared host, so each is loaded once; 10.1
        // seconds covers one full ten-second scan interval.
        if (!IL2CPPChainloader.Instance.Plugins.ContainsKey(guid))
        {
            IL2CPPChainloader.Instance.LoadPlugin(new T());
            Engine.Run(10.1f);
        }
        var config = ((BasePlugin)IL2CPPChainloader.Instance.Plugins[guid].Instance!).Config;
        // Exactly one entry must match the section and key, and its value is cast to a KeyCode
        // entry, which fails for any other setting type.
        return (ConfigEntry<KeyCode>)config.Single(kv => kv.Key.Section == section && kv.Key.Key == key).Value;
    }

    /// <summary>The button control a "&lt;Layout&gt;/control" path names on the first device of that layout.</summary>
    private static ButtonControl Control(string path)
    {
        // For "<Gamepad>/dpad/up" the layout is Gamepad and the control path dpad/up: the text
        // between < and >, then everything after the first slash.
        var layout = path.Substring(1, path.IndexOf('>') - 1);
        // The first device whose layout name matches exactly is indexed by that path; a control
        // that is not a button fails the cast.
        return (ButtonControl)InputSystem.devices.First(d => d.layout == layout)[path.Substring(path.IndexOf('/') + 1)];
    }

    /// <summary>A restart: the menu's assembly loaded afresh (its own static state) in the same host,
    /// reading the same config folder; returns its Register(modId, modName, id, label, keyboard, gamepad).</summary>
    private static Func<string, string, string, dynamic> Restart(out AssemblyLoadContext context)
    {
        // Collectible so the caller can Unload it, which both callers do in finally.
        context = new AssemblyLoadContext("restart", isCollectible: true);
        // Loading the same assembly file into a new context gives types with their own static
        // fields, so no registered hotkey carries over while the config folder does.
        var keybinds = context.LoadFromAssemblyPath(typeof(Keybinds).Assembly.Location).GetType("BrigadeModMenu.Keybinds")!;
        // The overload taking six strings is chosen, not the one with a label function.
        var register = keybinds.GetMethod("Register", Enumerable.Repeat(typeof(string), 6).ToArray())!;
        // The result is dynamic because its type belongs to the other context. The mod id doubles
        // as the mod name and the id as the label; keys must hold a | or the second Split index
        // throws.
        return (modId, id, keys) => register.Invoke(null, new object[] { modId, modId, id, id, keys.Split('|')[0], keys.Split('|')[1] })!;
    }

    [Fact]
    public void RegisterRemoveAllAndOf()
    {
        // A detected plugin is loaded so All has auto hotkeys to order against.
        LoadKeyPlugin<KeysDetectPlugin>("Keys", "Toggle fog");
        var a = Keybinds.Register("Tests.Reg", "Reg", "a", "Fixed", "<Keyboard>/f1");
        var label = "First";
        // The label is a function read on each call, so changing the variable afterwards changes
        // what Label returns.
        var b = Keybinds.Register("Tests.Reg", "Reg", "b", () => label, "<Keyboard>/f2", "<Gamepad>/start");
        label = "Second";
        Assert.Equal(new[] { "Fixed", "Second" }, Keybinds.Of("Tests.Reg").Select(k => k.Label()));
        // Registered without a gamepad path, its gamepad path is empty.
        Assert.Equal("", a.Gamepad);

        // Same ids again: the first instance, with the new name, label and defaults.
        Assert.Same(b, Keybinds.Register("Tests.Reg", "Reg 2", "b", "Third", "<Keyboard>/f3", "<Gamepad>/select"));
        // Registering again overwrites mod name, label and defaults on the first instance and
        // keeps the count at two.
        Assert.Equal(("Reg 2", "Third", "<Keyboard>/f3", "<Gamepad>/select"), (b.ModName, b.Label(), b.DefaultKeyboard, b.DefaultGamepad));
        Assert.Equal(2, Keybinds.Of("Tests.Reg").Count);

        // Registered first, then detected.
        var all = Keybinds.All();
        Assert.Contains(all, k => k.ModId == "auto:Tests.KeysDetect");
        // All lists every registered hotkey before every detected one.
        Assert.True(all.FindLastIndex(k => !k.ModId.StartsWith("auto:")) < all.FindIndex(k => k.ModId.StartsWith("auto:")));

        Keybinds.Remove("Tests.Reg", "a");
        Assert.Equal(new[] { "b" }, Keybinds.Of("Tests.Reg").Select(k => k.Id));
        // After Remove, the same ids create a new instance.
        Assert.NotSame(a, Keybinds.Register("Tests.Reg", "Reg", "a", "Fixed", "<Keyboard>/f1"));
        // An empty hotkey id or an empty mod id is rejected.
        Assert.Throws<ArgumentException>(() => Keybinds.Register("Tests.Reg", "Reg", "", "x", "<Keyboard>/f1"));
        Assert.Throws<ArgumentException>(() => Keybinds.Register("", "Reg", "c", "x", "<Keyboard>/f1"));
    }

    [Theory]
    [InlineData("<Keyboard>/f5", "")]
    [InlineData("<Mouse>/rightButton", "")]
    [InlineData("", "<Gamepad>/buttonSouth")]
    [InlineData("<Keyboard>/f6", "<Gamepad>/dpad/up")]
    public void ReadsKeysMouseAndPadButtonsAndNothingIsPressedWhileSuspended(string keyboard, string gamepad)
    {
        Host.Boot();
        // The id joins both paths so each case registers its own hotkey.
        var k = Keybinds.Register("Tests.Input", "Input", keyboard + gamepad, "Input", keyboard, gamepad);
        // When a gamepad path is given the pad button is pressed, otherwise the keyboard or mouse
        // control.
        var c = Control(gamepad.Length > 0 ? gamepad : keyboard);
        Assert.False(k.IsPressed);
        c.Press();
        Engine.Frame();
        // On the frame of the press it reads held and newly pressed, not released; a frame later
        // only held remains.
        Assert.Equal((true, true, false), (k.IsPressed, k.WasPressed, k.WasReleased));
        Engine.Frame();
        Assert.Equal((true, false, false), (k.IsPressed, k.WasPressed, k.WasReleased));
        // While suspended, IsPressed reads false even though the control is still down.
        Keybinds.Suspended = true;
        try
        {
            Assert.False(k.IsPressed);
            c.Release();
            Engine.Frame();
            // A release is still reported while suspended.
            Assert.True(k.WasReleased);
            c.Press();
            Engine.Frame();
            // A new press while suspended shows neither as held nor as newly pressed.
            Assert.Equal((false, false), (k.IsPressed, k.WasPressed));
        }
        finally { Keybinds.Suspended = false; }
        // Once the suspension is lifted, the still-held control reads pressed again.
        Assert.True(k.IsPressed);
        c.Release();
        Engine.Frame();
        Assert.Equal((false, true), (k.IsPressed, k.WasReleased));
    }

    [Fact]
    public void PadButtonsAreFoundAgainWhenGamepadsComeAndGo()
    {
        Host.Boot();
        var k = Keybinds.Register("Tests.Devices", "Devices", "east", "East", "", "<Gamepad>/buttonEast");
        // The host's pad at the start of the test, removed and later added back.
        var first = Gamepad.current!;
        Assert.False(k.IsPressed);
        // With no pad at all the binding reads not pressed.
        InputSystem.RemoveDevice(first);
        Engine.Frame();
        Assert.False(k.IsPressed);
        // A pad added later is found without registering again.
        var second = InputSystem.AddDevice<Gamepad>();
        second.buttonEast.Press();
        Engine.Frame();
        Assert.True(k.IsPressed);
        // Two pads: either one counts.
        InputSystem.AddDevice(first);
        second.buttonEast.Release();
        first.buttonEast.Press();
        Engine.Frame();
        // With two pads, a press on either counts.
        Assert.True(k.IsPressed);
        first.buttonEast.Release();
        InputSystem.RemoveDevice(second);
        Engine.Frame();
        // Removing the second pad while the first is released leaves nothing pressed.
        Assert.False(k.IsPressed);
    }

    [Theory]
    [InlineData("<Keyboard>/f5", "<Gamepad>/buttonSouth", "F5 / A / Cross")]
    [InlineData("", "", "None")]
    [InlineData("<Mouse>/rightButton", "<Gamepad>/dpad/up", "Right Mouse / D-Pad Up")]
    [InlineData("<Keyboard>/leftShift", "<Gamepad>/rightStick/left", "Left Shift / Right Stick Left")]
    [InlineData("<Keyboard>/digit7", "<Mouse>/forwardButton", "7 / Mouse Forward")]
    [InlineData("<Keyboard>/numpad5", "<XInputController>/buttonSouth", "Num 5 / Button South")]
    [InlineData("", "<Gamepad>/select", "Back / Share")]
    public void DescribeShowsFriendlyNames(string keyboard, string gamepad, string shown)
    {
        Host.Boot();
        // Id and label are the expected text so each case is its own hotkey; the two names are
        // joined by " / ", an empty pair reads None, and an XInputController path gets the plain
        // control name rather than the pad's button labels.
        Assert.Equal(shown, Keybinds.Register("Tests.Describe", "Describe", shown, shown, keyboard, gamepad).Describe());
        // Removed so later cases and other tests do not see these hotkeys.
        Keybinds.Remove("Tests.Describe", shown);
    }

    [Fact]
    public void ChangedKeysAreSavedAndRestoredAfterARestart()
    {
        Host.Boot();
        var a = Keybinds.Register("Tests.SaveA", "Save A", "jump", "Jump", "<Keyboard>/f5", "<Gamepad>/buttonSouth");
        var b = Keybinds.Register("Tests.SaveB", "Save B", "dash", "Dash", "<Keyboard>/g", "<Gamepad>/buttonWest");
        // Setting a path writes the file at once, with one line holding both current paths.
        a.Keyboard = "<Keyboard>/f6";
        Assert.Contains("Tests.SaveA/jump=<Keyboard>/f6|<Gamepad>/buttonSouth", File.ReadAllLines(SavedFile));
        b.Gamepad = "<Gamepad>/buttonNorth";
        Assert.Contains("Tests.SaveB/dash=<Keyboard>/g|<Gamepad>/buttonNorth", File.ReadAllLines(SavedFile));

        // Next start: only mod A is loaded; it registers with its defaults and gets its saved keys.
        var register = Restart(out var context);
        try
        {
            // The second copy registers A with its defaults and is given the saved keyboard path
            // instead.
            var again = register("Tests.SaveA", "jump", "<Keyboard>/f5|<Gamepad>/buttonSouth");
            Assert.Equal(("<Keyboard>/f6", "<Gamepad>/buttonSouth"), ((string)again.Keyboard, (string)again.Gamepad));
            // Saving from the second copy keeps B's line although B was never registered there.
            again.Gamepad = "<Gamepad>/start";
            var lines = File.ReadAllLines(SavedFile);
            Assert.Contains("Tests.SaveA/jump=<Keyboard>/f6|<Gamepad>/start", lines);
            Assert.Contains("Tests.SaveB/dash=<Keyboard>/g|<Gamepad>/buttonNorth", lines);
        }
        finally { context.Unload(); }
    }

    [Fact]
    public void TheSavedFileIsReadLineByLine()
    {
        Host.Boot();
        // Appended lines: a # comment, a line with no mod and id, one without a gamepad part, one
        // with spaces around every field, a hotkey given twice, and one with both paths empty.
        File.AppendAllLines(SavedFile, new[] {
            "# Tests.Fmt/comment=<Keyboard>/x|<Gamepad>/start",
            "=<Keyboard>/z|",
            "Tests.Fmt/nopad=<Keyboard>/f9",
            "  Tests.Fmt/spaced = <Keyboard>/h | <Gamepad>/start ",
            "Tests.Fmt/twice=<Keyboard>/j|",
            "Tests.Fmt/twice=<Keyboard>/k|<Gamepad>/leftShoulder",
            "Tests.Fmt/unbound=|",
        });
        var register = Restart(out var context);
        try
        {
            string Keys(string id) { var k = register("Tests.Fmt", id, "<Keyboard>/f1|<Gamepad>/buttonWest"); return k.Keyboard + "|" + k.Gamepad; }
            // The commented line is ignored, so the defaults stay.
            Assert.Equal("<Keyboard>/f1|<Gamepad>/buttonWest", Keys("comment"));
            // Without a |, the line gives a keyboard path and an empty gamepad.
            Assert.Equal("<Keyboard>/f9|", Keys("nopad"));
            // Spaces around the key and both paths are trimmed.
            Assert.Equal("<Keyboard>/h|<Gamepad>/start", Keys("spaced"));
            // Of the two lines for twice, the later one wins.
            Assert.Equal("<Keyboard>/k|<Gamepad>/leftShoulder", Keys("twice"));
            // Both paths empty read as unbound.
            Assert.Equal("None", register("Tests.Fmt", "unbound", "<Keyboard>/f1|<Gamepad>/buttonWest").Describe());
        }
        finally { context.Unload(); }
    }

    [Fact]
    public void AKeyCodeSettingIsAKeyboardOnlyHotkeyReadAndWrittenThroughItsConfig()
    {
        var entry = LoadKeyPlugin<KeysDetectPlugin>("Keys", "Toggle fog");
        // The detected hotkey's mod id is auto: plus the plugin GUID; its id joins section and key
        // with a dot, its label is the key and its mod name the plugin's name.
        var k = Assert.Single(Keybinds.Of("auto:Tests.KeysDetect"));
        Assert.Equal(("Keys.Toggle fog", "Toggle fog", "Keys Detect", true), (k.Id, k.Label(), k.ModName, k.KeyboardOnly));
        Assert.Equal(("<Keyboard>/f7", "", "F7"), (k.Keyboard, k.Gamepad, k.Describe()));
        // A gamepad path is dropped on a keyboard-only hotkey.
        k.Gamepad = "<Gamepad>/buttonSouth";
        Assert.Equal("", k.Gamepad);

        // Setting a keyboard path writes the matching KeyCode into the entry and the config file.
        k.Keyboard = "<Keyboard>/digit7";
        Assert.Equal(KeyCode.Alpha7, entry.Value);
        Assert.Contains("Toggle fog = Alpha7", File.ReadAllText(entry.ConfigFile.ConfigFilePath));
        entry.Value = KeyCode.F8;
        // A change made to the entry itself shows up in the keyboard path.
        Assert.Equal("<Keyboard>/f8", k.Keyboard);
        // A path no key code has clears the setting.
        k.Keyboard = "<Gamepad>/buttonSouth";
        Assert.Equal(KeyCode.None, entry.Value);
        // Put back to F7 because later tests read the same once-loaded plugin.
        entry.Value = KeyCode.F7;
    }

    [Theory]
    [InlineData(KeyCode.Alpha7, "<Keyboard>/digit7")]
    [InlineData(KeyCode.Keypad5, "<Keyboard>/numpad5")]
    [InlineData(KeyCode.Return, "<Keyboard>/enter")]
    [InlineData(KeyCode.KeypadEnter, "<Keyboard>/numpadEnter")]
    [InlineData(KeyCode.LeftControl, "<Keyboard>/leftCtrl")]
    [InlineData(KeyCode.BackQuote, "<Keyboard>/backquote")]
    [InlineData(KeyCode.PageUp, "<Keyboard>/pageUp")]
    [InlineData(KeyCode.F5, "<Keyboard>/f5")]
    [InlineData(KeyCode.Mouse1, "<Mouse>/rightButton")]
    [InlineData(KeyCode.None, "")]
    public void KeyCodesAndPathsConvertBothWays(KeyCode code, string path)
    {
        var entry = LoadKeyPlugin<KeysPathsPlugin>("Keys", "Any");
        var k = Keybinds.Of("auto:Tests.KeysPaths").Single();
        // Setting the KeyCode through the config yields the path.
        entry.Value = code;
        Assert.Equal(path, k.Keyboard);
        // The entry is set to Space first, so assigning the path must change it for the check to
        // pass.
        entry.Value = KeyCode.Space;
        k.Keyboard = path;
        Assert.Equal(code, entry.Value);
        // None has no control to press.
        if (code == KeyCode.None) return;
        // The path names the control the key is.
        Control(path).Press();
        Engine.Frame();
        // Pressing the control the path names registers as a new press, so the path names the real
        // key.
        Assert.True(k.WasPressed);
        Control(path).Release();
        // Released so the control is not left down for later cases.
        Engine.Frame();
    }

    [Fact]
    public void KeyCodeSettingsAreLookedForAtMostEveryTenSeconds()
    {
        var entry = LoadKeyPlugin<KeysDetectPlugin>("Keys", "Toggle fog");
        // Running 10.1 seconds more puts a scan just behind, so the next one is about ten seconds
        // away.
        Engine.Run(10.1f);
        var detected = Keybinds.Of("auto:Tests.KeysDetect").Single();
        IL2CPPChainloader.Instance.LoadPlugin(new KeysLatePlugin());
        Engine.Run(9f);
        // Nine seconds after loading, the late plugin has not been found.
        Assert.Empty(Keybinds.Of("auto:Tests.KeysLate"));
        Engine.Run(1.1f);
        // 1.1 seconds more passes the ten-second mark, and Return maps to <Keyboard>/enter.
        Assert.Equal("<Keyboard>/enter", Keybinds.Of("auto:Tests.KeysLate").Single().Keyboard);
        // A hotkey found again is the same instance.
        Assert.Same(detected, Keybinds.Of("auto:Tests.KeysDetect").Single());
    }

    [Fact]
    public void APageListsTheModsHotkeysWithTheirKeys()
    {
        Host.Boot();
        var k = Keybinds.Register("Tests.KeysPage", "Keys Page", "jump", "Jump", "<Keyboard>/f5", "<Gamepad>/buttonSouth");
        // The page lists hotkeys of two mod ids; Tests.NoKeys has none and gives the No hotkeys
        // row.
        Menu.Register("Tests.KeysPage", "Keys page").Keybinds("Tests.KeysPage").Keybinds("Tests.NoKeys");
        var s = Host.OpenOptions();
        try
        {
            var page = Host.OpenPage(s, "Keys page");
            string Shown() => Host.Row(page, "Jump").Find("Line0/Button")!.GetComponent<TMP_Text>()!.text;
            // Friendly names of both paths, as Describe gives them.
            Assert.Equal("F5 / A / Cross", Shown());
            Host.Row(page, "No hotkeys.");
            // With no OpenEditor handler set, the page points to installing the rebind mod.
            Host.Row(page, "Install the Rebind Controls mod to change these in Options → Controls.");
            k.Keyboard = "<Keyboard>/g";
            // A path change shows after the page's next refresh, 0.3 seconds on.
            Engine.Run(0.3f);
            Assert.Equal("G / A / Cross", Shown());

            string? opened = null;
            // With a handler set, clicking the key button calls it with the page's mod id, and the
            // note changes.
            Keybinds.OpenEditor = id => opened = id;
            Host.Click(Host.Row(page, "Jump").Find("Line0/Button")!.GetComponent<UnityEngine.UI.Button>()!);
            Engine.Run(0.3f);
            Assert.Equal("Tests.KeysPage", opened);
            Host.Row(page, "Change these in Options → Controls.");
        }
        finally { Keybinds.OpenEditor = null; Host.CloseOptions(s); }
    }

    [Fact]
    public void AnAutomaticPageListsThePluginsKeyCodeHotkeyAndStaysBuilt()
    {
        LoadKeyPlugin<KeysAutoPagePlugin>("Keys", "Toggle map");
        var s = Host.OpenOptions();
        try
        {
            var page = Host.OpenPage(s, "Keys Auto Page");
            var row = Host.Row(page, "Toggle map");
            // The KeyCode M shows as M.
            Assert.Equal("M", row.Find("Line0/Button")!.GetComponent<TMP_Text>()!.text);
            var version = Menu.Version;
            Engine.Frames(3);
            // An unchanged Menu.Version over three frames, and the same row object, mean the page
            // was not rebuilt.
            Assert.Equal(version, Menu.Version);
            Assert.Same(row, Host.Row(page, "Toggle map"));
        }
        finally { Host.CloseOptions(s); }
    }
}
