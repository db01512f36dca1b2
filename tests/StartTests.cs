/*
 * Boots the plugin through the test host, checks the log line, Harmony patches and runner it
 * installs, then opens the options screen and reads its tab labels in order.
 */
using System.Linq;
using BepInEx.Unity.IL2CPP;
using BrigadeModMenu;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void LoadingThePluginPatchesTheOptionsAndAddsTheModsTabBeforeTheLast()
    {
        // Must run first, because the log line, patches and runner checked below all come from
        // booting.
        Host.Boot();
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.EndsWith("ready — Options → Mods"));
        // The postfix on SetupSubPanels and the five navigator prefixes are in place.
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(SettingsPanel), "SetupSubPanels"))?.Postfixes.SingleOrDefault());
        // Assert.Single fails on zero or duplicate prefixes, so each method must be patched
        // exactly once.
        foreach (var m in new[] { "SetNavigationMode", "EnsureSelection", "StartNavigation", "SetSelected", "RefreshMouseSelection" })
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(UINavigator), m))!.Prefixes);
        Assert.NotNull(Object.FindObjectOfType<BrigadeModMenu.BepInExPlugin.Runner>());

        var options = Host.OpenOptions();
        var tabs = options.subPanels.Select(s => s.Button!.GetComponentInChildren<TMP_Text>()!.text).ToArray();
        // Order matters: Mods must sit second to last, directly before Controls.
        Assert.Equal(new[] { "Gameplay", "Video", "Audio", "Mods", "Controls" }, tabs);
        Host.CloseOptions(options);
    }
}
