/*
 * Tests that the menu builds pages from loaded plugins' BepInEx configs and from MelonLoader
 * preferences, and that stepping a row's selector writes the value to the config file. Test
 * plugins bind entries of each kind, and Load boots the host and loads them once per process,
 * since their state stays static across tests. Each test opens the Options screen, opens a page by
 * its list title, reads rows through Lines or steps a selector, then closes the screen so the next
 * test builds a fresh one. The MelonLoader lifecycle test runs in a second load of the assemblies,
 * which holds its own static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BrigadeModMenu;
using MelonLoader;
using MelonLoader.Preferences;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

/// <summary>
/// Its names are the Mood row's choices in declaration order (Calm Grim Wild), and Grim is the
/// bound default.
/// </summary>
public enum Mood { Calm, Grim, Wild }

/// <summary>A plugin's own copy of the ConfigurationManager tag, as plugins carry it.</summary>
public sealed class CmTag { public bool? Browsable; public int? Order; }

[BepInPlugin("Tests.Settings.Auto", "Settings Auto", "1.0.0")]
public class AutoPlugin : BasePlugin
{
    /// <summary>
    /// Kept so that Load can hand this same entry to Menu.Register; the Auto page is then expected
    /// to leave out its Shared section.
    /// </summary>
    public static ConfigEntry<bool> Drawn = null!;
    public override void Load()
    {
        Config.Bind("Main", "Enabled", true, "");
        Config.Bind("Main", "Mood", Mood.Grim, "");
        Config.Bind("Main", "Quality", "High", new ConfigDescription("", new AcceptableValueList<string>("Low", "High", "Ultra")));
        Config.Bind("Main", "Volume", 2, new ConfigDescription("", new AcceptableValueRange<int>(0, 4)));
        // Browsable false in the plugin's own tag hides this row from the page.
        Config.Bind("Main", "Secret", 1f, new ConfigDescription("", null, new CmTag { Browsable = false }));
        Config.Bind("Main", "Toggle key", KeyCode.F7, "");
        // Order 5 puts this row ahead of the section's file order, so "First <Off>" is expected as
        // the first row under Main.
        Config.Bind("Main", "First", false, new ConfigDescription("", null, new CmTag { Order = 5 }));
        // With no acceptable values, the theory expects this row to step a fixed list from 0 to
        // 1000, which holds 1.5.
        Config.Bind("Other", "Scale", 1.5f, "");
        Drawn = Config.Bind("Shared", "Drawn", true, "");
    }
}

/// <summary>Doesn't save on set, and has a section named like the one AutoPlugin's page claims.</summary>
[BepInPlugin("Tests.Settings.Quiet", "Settings Quiet", "1.0.0")]
public class QuietPlugin : BasePlugin
{
    public override void Load()
    {
        // Stepping Speed from 1.5 to 2 is still expected to reach the file, so the menu's row
        // saves the file itself.
        Config.SaveOnConfigSet = false;
        Config.Bind("Pace", "Speed", 1.5f, "");
    }
}

/// <summary>A MelonLoader-style mod that notes each callback; its scene-loaded handler throws.</summary>
public sealed class LifecycleMod : MelonMod
{
    /// <summary>
    /// Static, so Run can read back every callback in call order after the frames and scene
    /// changes.
    /// </summary>
    public static readonly List<string> Calls = new();
    public override void OnInitializeMelon() => Calls.Add("init");
    public override void OnLateInitializeMelon() => Calls.Add("late");
    public override void OnUpdate() => Calls.Add("update");
    /// <summary>
    /// The test still expects "initialized Arena" next, and an error line naming the mod and the
    /// exception in the log.
    /// </summary>
    public override void OnSceneWasLoaded(int index, string name) { Calls.Add("loaded " + name); throw new InvalidOperationException("boom"); }
    public override void OnSceneWasInitialized(int index, string name) => Calls.Add("initialized " + name);
    public override void OnSceneWasUnloaded(int index, string name) => Calls.Add("unloaded " + name);
}

[BepInPlugin("Tests.Settings.Lifecycle", "Lifecycle Mod", "1.0.0")]
public class LifecyclePlugin : BasePlugin
{
    public override void Load() => MelonCompat.Start<LifecycleMod, BrigadeModMenu.BepInExPlugin.Runner>(this, "Tests.Settings.Lifecycle");

    /// <summary>The host's part for this plugin alone: loads it, runs frames, loads and unloads a scene.</summary>
    public static string[] Run()
    {
        // Run doesn't boot Host, so it sets the config folder itself; Host.ConfigPath depends only
        // on the process id, so it names the same folder.
        Paths.ConfigPath = Host.ConfigPath;
        IL2CPPChainloader.Instance.LoadPlugin(new LifecyclePlugin());
        // Three frames give the three "update" entries the test expects.
        Engine.Frames(3);
        SceneManager.LoadScene("Arena", LoadSceneMode.Additive);
        SceneManager.UnloadSceneAsync("Arena");
        // The test expects "lifecycle MOD" to find the plugin named "Lifecycle Mod", and "Nobody"
        // to find nothing.
        LifecycleMod.Calls.Add($"found {MelonBase.FindMelon("lifecycle MOD", "") != null} {MelonBase.FindMelon("Nobody", "") != null}");
        // The log goes last, so the caller splits it off with calls[^1] from the callbacks in
        // calls[..^1].
        return LifecycleMod.Calls.Append(Host.LogSince(0)).ToArray();
    }
}

/// <summary>A second load of the menu, its stand-ins and these tests, with their own static state.</summary>
sealed class SecondLoad : AssemblyLoadContext
{
    /// <summary>
    /// Only these three assemblies are loaded again from the output folder; returning null lets the
    /// default context resolve every other assembly, which both loads then share.
    /// </summary>
    protected override System.Reflection.Assembly? Load(System.Reflection.AssemblyName name)
        => name.Name is "Stubs" or "BrigadeModMenu" or "Tests"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
}

public class SettingsTests
{
    /// <summary>
    /// Host.Boot guards itself, but the plugins and the own page must be added only once per
    /// process.
    /// </summary>
    private static bool _loaded;

    private static void Load()
    {
        Host.Boot();
        if (_loaded) return;
        _loaded = true;
        // Paths.ConfigPath exists after Boot, and File.Delete does nothing for a missing file, so
        // the files start from the bound defaults.
        foreach (var guid in new[] { "Tests.Settings.Auto", "Tests.Settings.Quiet" })   // a folder left by a run with this process id
            System.IO.File.Delete(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        IL2CPPChainloader.Instance.LoadPlugin(new AutoPlugin());
        IL2CPPChainloader.Instance.LoadPlugin(new QuietPlugin());
        // This own page draws AutoPlugin.Drawn, so "Settings Own" shows it and the Auto page
        // leaves its section out.
        Menu.Register("Tests.Settings.Own", "Settings Own").Entry(AutoPlugin.Drawn);
        Engine.Frame(10f);   // hotkeys in configs are looked for again after ten seconds
    }

    /// <summary>
    /// Tests look for "Key = value" lines in the whole text.
    /// </summary>
    private static string File(string guid) => System.IO.File.ReadAllText(Path.Combine(Paths.ConfigPath, guid + ".cfg"));

    /// <summary>The page's rows as the player reads them: texts, and a selector's value in brackets.</summary>
    private static List<string> Lines(Transform page)
    {
        var lines = new List<string>();
        for (var i = 0; i < page.childCount; i++)
        {
            // The page title is a row too, so each Lines result starts with it; rows named "Note"
            // and inactive rows are left out.
            if (!page.GetChild(i).gameObject.activeSelf || page.GetChild(i).name == "Note") continue;
            var sb = new StringBuilder();
            void Walk(Transform t)
            {
                if (!t.gameObject.activeSelf) return;
                // A selector's own texts aren't walked, so its value shows once, e.g. "Quality
                // <High>"; a hotkey row with no selector reads its texts in order, as "F7 Toggle
                // key".
                if (t.GetComponent<Selector>() is { } sel) { sb.Append($"<{sel.selectedOption}> "); return; }
                if (t.GetComponent<TMP_Text>() is { text.Length: > 0 } text) sb.Append(text.text).Append(' ');
                for (var c = 0; c < t.childCount; c++) Walk(t.GetChild(c));
            }
            Walk(page.GetChild(i));
            lines.Add(sb.ToString().TrimEnd());
        }
        return lines;
    }

    /// <summary>
    /// The first selector under the row whose label matches.
    /// </summary>
    private static Selector Selector(Transform page, string label) => Host.Row(page, label).GetComponentInChildren<Selector>()!;

    [Fact]
    public void ALoadedPluginsConfigGetsAPageWhoseRowsWriteTheFile()
    {
        Load();
        var s = Host.OpenOptions();
        var page = Host.OpenPage(s, "Settings Auto");
        // Order 5 first, then file order; Secret hidden; the KeyCode only among the hotkeys; the
        // section drawn by Settings Own left out; a header per section.
        Assert.Equal(new[] { "Settings Auto", "Main", "First <Off>", "Enabled <On>", "Mood <Grim>", "Quality <High>",
                             "Volume <2>", "Other", "Scale <1.5>", "F7 Toggle key" }, Lines(page));
        // A hotkey's id is its section and key joined by a dot, listed under "auto:" and the
        // plugin's guid.
        Assert.Equal("Main.Toggle key", Keybinds.Of("auto:Tests.Settings.Auto").Single().Id);

        var quality = Selector(page, "Quality");
        Engine.Frames(2);   // the open page stays as built, not made again each frame
        // The selector found before the frames is still alive, so stepping it reaches the page
        // that is shown.
        Assert.False(quality.WasCollected);
        // High steps to Ultra, and Previous brings back High; each step is expected in the file at
        // once.
        quality.Next();
        Assert.Contains("Quality = Ultra", File("Tests.Settings.Auto"));
        quality.Previous();
        Assert.Contains("Quality = High", File("Tests.Settings.Auto"));
        Host.CloseOptions(s);
    }

    [Theory]
    [InlineData("Enabled", "On Off")]
    [InlineData("Mood", "Calm Grim Wild")]
    [InlineData("Quality", "Low High Ultra")]
    [InlineData("Volume", "0 1 2 3 4")]
    [InlineData("Scale", "0 0.1 0.25 0.5 0.75 1 1.5 2 3 4 5 10 15 20 25 50 75 100 200 500 1000")]
    public void AnAutomaticRowStepsThroughItsChoicesOrRange(string label, string options)
    {
        Load();
        var s = Host.OpenOptions();
        var selector = Selector(Host.OpenPage(s, "Settings Auto"), label);
        var seen = new List<string> { selector.selectedOption };
        // Steps until the options wrap back to the first value seen; 50 steps stop a row that
        // never comes back.
        for (selector.Next(); selector.selectedOption != seen[0] && seen.Count < 50; selector.Next())
            seen.Add(selector.selectedOption);
        // The list starts at the current value, so it is rotated to begin at the expected first
        // option: Volume gives 2 3 4 0 1, with 0 at index 3, which makes 0 1 2 3 4.
        var first = seen.IndexOf(options.Split(' ')[0]);
        Assert.Equal(options, string.Join(" ", seen.Skip(first).Concat(seen.Take(first))));
        Host.CloseOptions(s);
    }

    [Fact]
    public void AnEntryRowDrawsOnItsOwnPageAndAFileThatDoesntSaveOnSetIsSaved()
    {
        Load();
        var s = Host.OpenOptions();
        // Index 1 because the title row comes first; a single section gets no header, so the row
        // follows it directly.
        Assert.Equal("Drawn <On>", Lines(Host.OpenPage(s, "Settings Own"))[1]);
        // One section: no header.
        var quiet = Host.OpenPage(s, "Settings Quiet");
        Assert.Equal(new[] { "Settings Quiet", "Speed <1.5>" }, Lines(quiet));
        // 1.5 steps to 2 on the same fixed list the Scale row uses.
        Selector(quiet, "Speed").Next();
        Assert.Contains("Speed = 2", File("Tests.Settings.Quiet"));
        Host.CloseOptions(s);
    }

    [Fact]
    public void MelonPreferencesBindIntoTheMenusConfigAndShowOnItsPage()
    {
        Host.Boot();
        var cat = MelonPreferences.CreateCategory("Tests.Settings.Prefs", "Test prefs");
        var loud = cat.CreateEntry("tsLoud", 1, "Loudness", "How loud", validator: new ValueRange<int>(1, 5));
        cat.CreateEntry("tsSecret", true, "Hidden thing", is_hidden: true);
        var fast = cat.CreateEntry("tsFast", false, "Go fast");
        loud.ResetToDefault(); fast.ResetToDefault();   // the menu's file may be one left by a run with this process id
        MelonPreferences.CreateCategory("Tests.Settings.More", "More prefs").CreateEntry("tsMore", 2f, "More");
        var changes = new List<string>();
        // Three subscribers: typed, untyped and typed-once; the expected order puts both typed
        // ones before the untyped one, and the once handler is gone after its first call.
        loud.OnEntryValueChanged.Subscribe((a, b) => changes.Add($"{a}>{b}"));
        loud.OnEntryValueChangedUntyped.Subscribe((a, b) => changes.Add($"untyped {a}>{b}"));
        loud.OnEntryValueChanged.Subscribe((a, b) => changes.Add($"once {a}>{b}"), unsubscribeOnFirstInvocation: true);

        var s = Host.OpenOptions();
        var page = Host.OpenPage(s, "Mod Menu");
        var lines = Lines(page);
        // Under its category's display name, in declaration order, the hidden entry left out.
        var at = lines.IndexOf("Test prefs");
        Assert.Equal(new[] { "Test prefs", "Loudness <1>", "Go fast <Off>" }, lines.Skip(at).Take(3));
        Assert.Contains("More prefs", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("Hidden thing"));
        Assert.Contains("## How loud", File("BrigadeModMenu"));

        // Back from the range's bottom comes its top.
        Selector(page, "Loudness").Previous();
        Assert.Contains("tsLoud = 5", File("BrigadeModMenu"));
        // The selector's step and this assignment together bring only one round of 1>5
        // notifications.
        loud.Value = 5;
        // Resetting gives 5>1, which the once handler no longer sees.
        loud.ResetToDefault();
        Assert.Equal(new[] { "1>5", "once 1>5", "untyped 1>5", "5>1", "untyped 5>1" }, changes);

        loud.Value = 4;
        MelonPreferences.Save();
        // Loading the saved value 4 again is expected to leave it at 4 and notify nothing, as
        // changes shows.
        cat.LoadFromFile();
        Assert.Equal(4, loud.Value);
        var path = Path.Combine(Paths.ConfigPath, "BrigadeModMenu.cfg");
        // The file is changed on disk, so the next load reads 3 and notifies 4>3.
        System.IO.File.WriteAllText(path, File("BrigadeModMenu").Replace("tsLoud = 4", "tsLoud = 3"));
        cat.LoadFromFile();
        Assert.Equal(3, loud.Value);
        // Skips the five notifications checked above.
        Assert.Equal(new[] { "1>4", "untyped 1>4", "4>3", "untyped 4>3" }, changes.Skip(5));
        // After 0.3 seconds of frames the open page is expected to show the value loaded from the
        // file.
        Engine.Run(0.3f);
        Assert.Contains("Loudness <3>", Lines(page));
        Host.CloseOptions(s);
    }

    // The menu's own mod holds MelonCompat's one static mod slot for the whole run, so this mod
    // is started in a second load of the assemblies, with its own host.
    [Fact]
    public void AMelonModStartedFromItsPluginGetsItsLifecycleAndFindsPlugins()
    {
        Host.Boot();
        var second = new SecondLoad().LoadFromAssemblyName(typeof(LifecyclePlugin).Assembly.GetName());
        // Run in the second load returns the callbacks and, last, the log text.
        var calls = (string[])second.GetType(typeof(LifecyclePlugin).FullName!)!.GetMethod("Run")!.Invoke(null, null)!;
        Assert.Equal(new[] { "init", "late", "update", "update", "update", "loaded Arena", "initialized Arena",
                             "unloaded Arena", "found True False" }, calls[..^1]);
        Assert.Contains("[Error:Lifecycle Mod] System.InvalidOperationException: boom", calls[^1]);
        // The menu's own mod in the default load is still found after the second load ran.
        Assert.NotNull(MelonBase.FindMelon("Mod Menu", ""));
    }
}
