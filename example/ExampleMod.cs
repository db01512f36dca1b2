using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BrigadeModMenu;
using UnityEngine;

namespace Example;

/// <summary>A mod using the menu's public API: its own page, filled with a toggle, a number, a
/// button and its hotkeys, with its texts translated through Tr.</summary>
[BepInPlugin("Example.Speedrun", "Speedrun Timer", "1.0.0")]
public class ExampleMod : BasePlugin
{
    public static bool ShowTimer = true;
    public static float Opacity = 0.8f;
    public static int Resets;

    public override void Load()
    {
        Keybinds.Register("Example.Speedrun", "Speedrun Timer", "toggle", () => Tr.T("Show or hide the timer"), "<Keyboard>/f5", "<Gamepad>/dpad/up");
        Menu.Register("Example.Speedrun", () => Tr.T("Speedrun Timer"))
            .Header(() => Tr.T("Timer"))
            .Toggle(() => Tr.T("Show the timer"), () => ShowTimer, v => ShowTimer = v, true)
            .Number(() => Tr.T("Opacity"), 0f, 1f, 0.1f, () => Opacity, v => Opacity = v, v => $"{v * 100:0}%", 0.8f)
            .Button(() => Tr.T("Reset the best time"), () => Resets++, danger: true)
            .Keybinds("Example.Speedrun");
        Log.LogInfo(Tr.F("{0} is ready", Tr.T("Speedrun Timer")));
    }
}

public enum Weather { Clear, Rain, Storm }

/// <summary>A plugin with a small config and no page of its own: the menu makes its page.</summary>
[BepInPlugin("Example.Weather", "Weather Tweaks", "1.0.0")]
public class WeatherPlugin : BasePlugin
{
    public override void Load()
    {
        Config.Bind("General", "Enabled", true, "Whether the tweaks apply");
        Config.Bind("General", "Fog density", 40, new ConfigDescription("Percent", new AcceptableValueRange<int>(0, 100)));
        Config.Bind("General", "Forecast", Weather.Rain, "The weather to start with");
        Config.Bind("Keys", "Toggle fog", KeyCode.F7, "Turns the fog on and off");
    }
}
