// The start: does the host's part and no more. As BepInEx's loader it makes the config folder,
// gives each plugin its config and log and loads it; as the game it opens the Options screen and
// runs frames; as the player it clicks the Mods tab and a mod in the list. It prints the log as it
// goes and an outline of what is on screen.
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
Directory.CreateDirectory(Paths.ConfigPath);
Application.version = "1.4.2";

// The game starts: its UI systems, its language, its font.
GameBuilders.UISystems();
GameBuilders.LatinFont();
LocalizationSettings.HasSettings = true;
LocalizationSettings.SelectedLocale = Locale.CreateLocale(args.Length > 0 ? args[0] : "en");
UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();

// BepInEx loads the plugins.
var loader = IL2CPPChainloader.Instance;
loader.LoadPlugin(new BrigadeModMenu.BepInExPlugin.Plugin());
loader.LoadPlugin(new Example.ExampleMod());
loader.LoadPlugin(new Example.WeatherPlugin());
Engine.Frames(2);

// The player opens Options, the game sets up its tabs, and the mod's postfix adds the Mods tab.
var settings = GameBuilders.OptionsScreen();
settings.Open();
Engine.Frames(2);

Console.WriteLine();
Console.WriteLine("== Options tabs ==");
foreach (var sub in settings.subPanels)
    Console.WriteLine("  " + sub.Button!.GetComponentInChildren<TMP_Text>(true)!.text);

// The player clicks the Mods tab, then the first mod in the list.
var tab = settings.transform.Find("Tabs/BrigadeModMenu_Button")!;
tab.GetComponent<SelectableButton>()!.OnPointerClick(new PointerEventData());
Engine.Run(0.5f);
var panel = (RectTransform)settings.transform.Find("Panels/BrigadeModMenu_Panel")!;
var list = panel.Find("List/Viewport/Content")!;
list.GetChild(0).GetComponent<Button>()!.OnPointerClick(new PointerEventData());
Engine.Run(0.5f);

Console.WriteLine();
Console.WriteLine("== On screen: Options → Mods ==");
Console.WriteLine("Mods:");
for (var i = 0; i < list.childCount; i++) Console.WriteLine("  " + Line(list.GetChild(i)));
Console.WriteLine("Pages:");
PrintPage(panel);
list.GetChild(1).GetComponent<Button>()!.OnPointerClick(new PointerEventData());
Engine.Run(0.5f);
PrintPage(panel);

// The page shown on the right, a line per row; a list shows a line per entry.
static void PrintPage(Transform panel)
{
    var page = panel.Find("Page/Viewport/Content")!;
    for (var i = 0; i < page.childCount; i++)
    {
        var row = page.GetChild(i);
        if (!row.gameObject.activeSelf) continue;
        if (row.name is "List" or "OrderList")
            for (var l = 0; l < row.childCount; l++) Console.WriteLine("    " + Line(row.GetChild(l)));
        else Console.WriteLine("  " + Line(row));
    }
}

// One line of what a row shows: its texts, a selector's value between arrows, buttons in brackets.
static string Line(Transform row)
{
    var sb = new StringBuilder();
    void Walk(Transform t)
    {
        if (!t.gameObject.activeSelf) return;
        if (t.GetComponent<Selector>() is { } selector) { sb.Append($"< {selector.selectedOption} >  "); return; }
        if (t.name == "Reset" && t.GetComponent<Button>() != null) { sb.Append("(reset)  "); return; }
        var text = t.GetComponent<TMP_Text>();
        if (text != null && text.text.Length > 0)
            sb.Append(t.GetComponent<Button>() != null || t.parent?.GetComponent<Button>() != null
                ? $"[ {text.text} ]  " : text.text + "  ");
        for (var i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
    }
    Walk(row);
    return sb.ToString().TrimEnd();
}
