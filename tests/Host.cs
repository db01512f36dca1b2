using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

// The code keeps static state (the loaded mod, its views, pages and hotkeys): one collection, in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The host's part, as the start program plays it: BepInEx's loader around the menu
/// plugin (loaded once per test run), and the game's Options screen.</summary>
public static class Host
{
    public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "BrigadeModMenuTests-" + Environment.ProcessId);
    private static bool _booted;

    public static void Boot()
    {
        if (_booted) return;
        _booted = true;
        Paths.ConfigPath = ConfigPath;
        // A fresh config folder, as on a first start.
        if (Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath, true);
        Directory.CreateDirectory(ConfigPath);
        GameBuilders.UISystems();
        GameBuilders.LatinFont();
        LocalizationSettings.HasSettings = true;
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
        UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
        UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
        UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>();
        IL2CPPChainloader.Instance.LoadPlugin(new BrigadeModMenu.BepInExPlugin.Plugin());
        Engine.Frame();
    }

    /// <summary>Lines logged since the index given.</summary>
    public static string LogSince(int from)
    {
        lock (ManualLogSource.Lines) return string.Join("\n", ManualLogSource.Lines.GetRange(from, ManualLogSource.Lines.Count - from));
    }

    public static int LogMark { get { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Count; } }

    /// <summary>The Options screen, opened as the game opens it.</summary>
    public static SettingsPanel OpenOptions()
    {
        Boot();
        var s = GameBuilders.OptionsScreen();
        s.Open();
        Engine.Frame();
        return s;
    }

    /// <summary>The options screen goes away with its canvas, as when the game leaves the menu.</summary>
    public static void CloseOptions(SettingsPanel s)
    {
        UnityEngine.Object.Destroy(s.GetComponentInParent<Canvas>()!.rootCanvas.gameObject);
        Engine.Frame();
    }

    public static void Click(Component c) => ((IPointerClickHandler)c).OnPointerClick(new PointerEventData());

    public static RectTransform ModsPanel(SettingsPanel s) => (RectTransform)s.transform.Find("Panels/BrigadeModMenu_Panel")!;

    /// <summary>Options → Mods, then the mod whose list entry reads the title.</summary>
    public static Transform OpenPage(SettingsPanel s, string title)
    {
        Click(s.transform.Find("Tabs/BrigadeModMenu_Button")!.GetComponent<SelectableButton>()!);
        Engine.Frame();
        var list = ModsPanel(s).Find("List/Viewport/Content")!;
        for (var i = 0; i < list.childCount; i++)
            if (list.GetChild(i).GetComponentInChildren<TMP_Text>()?.text == title)
                Click(list.GetChild(i).GetComponent<UnityEngine.UI.Button>()!);
        Engine.Frame();
        return ModsPanel(s).Find("Page/Viewport/Content")!;
    }

    /// <summary>The page row whose label reads the text.</summary>
    public static Transform Row(Transform page, string label)
    {
        for (var i = 0; i < page.childCount; i++)
        {
            var row = page.GetChild(i);
            if (!row.gameObject.activeSelf) continue;
            foreach (var t in row.GetComponentsInChildren<TMP_Text>())
                if (t.text == label) return row;
        }
        throw new Xunit.Sdk.XunitException("no row " + label);
    }
}
