/*
 * Tests for the menu's translations: the embedded table, following the game's locale, mapping
 * locale codes, font fitting, tables and strings that mods add, and the Tr facade with and without
 * the menu's assembly loaded. Each test switches the game's locale through SetLocale, which boots
 * the host and runs the engine long enough for the menu to notice. Every test switches back to
 * English in a finally block, because Lang's locale, added strings and fonts are shared by all
 * tests in the process. Fonts made with Font stand in for fonts the game has loaded, so they are
 * destroyed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BrigadeModMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Tests;

public class LangTests
{
    /// <summary>The fixed English strings the menu shows the player.</summary>
    private static readonly string[] MenuStrings =
    {
        "Mods", "No mods with settings.", "On", "Off", "Nothing here yet.", "No hotkeys.", "None",
        "Install the Rebind Controls mod to change these in Options → Controls.",
        "Change these in Options → Controls.", "Teammate", "HUD layout", "Edit the HUD layout",
        "Play a mission once, so the HUD can be recorded for the editor.",
        "Click an element to pick it. Drag to move, wheel to resize, Esc to close.", "Reset", "Done",
    };

    /// <summary>The game switches its language; the menu's Tick looks twice a second.</summary>
    private static void SetLocale(string code)
    {
        Host.Boot();
        LocalizationSettings.SelectedLocale = Locale.CreateLocale(code);
        // 0.6 s is longer than the half-second check, so at least one Tick sees the new locale
        // before the caller asserts.
        Engine.Run(0.6f);
    }

    /// <summary>A font the game loads for another script, drawing just these characters.</summary>
    private static TMP_FontAsset Font(string characters) => new() { name = "LangTests font", characters = characters };

    private static string Table()
    {
        var me = typeof(Lang).Assembly;
        // Single throws unless exactly one embedded resource name ends in ".lang".
        using var reader = new StreamReader(me.GetManifestResourceStream(me.GetManifestResourceNames().Single(n => n.EndsWith(".lang")))!);
        return reader.ReadToEnd();
    }

    [Fact]
    public void TheEmbeddedTableTranslatesEveryMenuStringIntoEveryLanguage()
    {
        // Splits the table into rows of '|' cells, dropping blank lines and any '\r' left by CRLF
        // endings; row 0 holds the language codes.
        var rows = Table().Split('\n').Where(l => l.Trim().Length > 0).Select(l => l.TrimEnd('\r').Split('|')).ToArray();
        var header = rows[0];
        Assert.Equal(MenuStrings.OrderBy(s => s), rows.Skip(1).Select(r => r[0]).OrderBy(s => s));
        // A font that draws every character in the table, so no translation falls back to English
        // for want of glyphs.
        var all = Font(Table());
        try
        {
            foreach (var code in Lang.Codes.Skip(1))
            {
                SetLocale(code);
                // Its own column, or the shared one (pt, es, zh) standing for it.
                var column = Array.IndexOf(header, code) is >= 0 and var c ? c : Array.IndexOf(header, code.Split('-')[0]);
                foreach (var row in rows.Skip(1))
                {
                    // No language may leave a menu string untranslated.
                    Assert.True(row[column].Length > 0, code + ": " + row[0]);
                    Assert.Equal(row[column], Lang.T(row[0]));
                }
            }
        }
        finally { SetLocale("en"); UnityEngine.Object.DestroyImmediate(all); }
    }

    [Fact]
    public void SwitchingTheGamesLanguageRebuildsTheMenuInItAndBackInEnglish()
    {
        var options = Host.OpenOptions();
        Menu.Register("LangTests.Follow", "Lang follow").Toggle("Lang follow toggle", () => true, _ => { })
            .List(() => new List<ListEntry>());
        var page = Host.OpenPage(options, "Lang follow");
        var tab = options.transform.Find("Tabs/BrigadeModMenu_Button")!.GetComponentInChildren<TMP_Text>()!;
        // Draws exactly the characters of the translated texts below, so the tab and rows can move
        // to this font.
        var hant = Font("模組開這裡還沒有內容。");
        var changed = 0;
        Action count = () => changed++;
        Lang.Changed += count;
        try
        {
            SetLocale("zh-TW");
            // Changed fires once for each language switch.
            Assert.Equal(("zh-hant", 1), (Lang.Code, changed));
            Assert.Equal(("模組", hant), (tab.text, tab.font));
            Assert.Equal("開", Host.Row(page, "Lang follow toggle").GetComponentInChildren<Selector>()!.selectedOption);
            // Row fails the test when no row shows this text, so this checks that the empty-list
            // placeholder was rebuilt in the new language.
            Host.Row(page, "這裡還沒有內容。");

            SetLocale("en");
            Assert.Equal(("en", 2), (Lang.Code, changed));
            // Back in English, the tab returns to the game's Latin font.
            Assert.Equal(("Mods", GameBuilders.LatinFont()), (tab.text, tab.font));
            Assert.Equal("On", Host.Row(page, "Lang follow toggle").GetComponentInChildren<Selector>()!.selectedOption);
            Host.Row(page, "Nothing here yet.");
        }
        finally
        {
            Lang.Changed -= count;
            SetLocale("en");
            UnityEngine.Object.DestroyImmediate(hant);
            Host.CloseOptions(options);
        }
    }

    [Fact]
    public void ATranslationNoFontDrawsStaysEnglishAndFitFontsMovesTextToAFontThatDrawsItAndBack()
    {
        // Loaded before the switch: the fonts are listed again when the language changes.
        var korean = Font("자동저장");
        var root = new GameObject("LangTests.Fit");
        var text = root.AddComponent<TextMeshProUGUI>();
        text.font = GameBuilders.LatinFont();
        text.text = "자동 저장";
        try
        {
            SetLocale("ko");
            // "켬" is in the table, but no loaded font draws it.
            Assert.Equal("On", Lang.T("On"));
            // FitFonts walks the texts under root and picks a font for each according to its
            // current text.
            Lang.FitFonts(root.transform);
            Assert.Same(korean, text.font);
            text.text = "Autosave";
            Lang.FitFonts(root.transform);
            // Once the text is Latin again, FitFonts moves it back to the Latin font.
            Assert.Same(GameBuilders.LatinFont(), text.font);
        }
        finally
        {
            SetLocale("en");
            UnityEngine.Object.DestroyImmediate(root);
            UnityEngine.Object.DestroyImmediate(korean);
        }
    }

    [Theory]
    [InlineData("de-AT", "de")]
    [InlineData("EN-us", "en")]
    [InlineData("pt", "pt-br")]
    [InlineData("pt-PT", "pt-pt")]
    [InlineData("es", "es-es")]
    [InlineData("es-419", "es-mx")]
    [InlineData("zh-TW", "zh-hant")]
    [InlineData("zh-HK", "zh-hant")]
    [InlineData("zh-Hans", "zh-cn")]
    [InlineData("ja-JP", "ja")]
    public void TheGamesLocaleCodeIsMappedToTheMenusLanguage(string locale, string code)
    {
        try
        {
            SetLocale(locale);
            Assert.Equal(code, Lang.Code);
        }
        finally { SetLocale("en"); }
    }

    [Fact]
    public void AModTranslatesItsOwnTextsWithAddAddTableAndF()
    {
        // A mod's table uses the same format as the embedded one: a header of codes, then rows
        // keyed by the English text.
        Lang.AddTable("en|de\nLangTests speed|Tempo\n");
        // The code is accepted in upper case.
        Lang.Add("DE", "{0} LangTests laps", "{0} LangTests Runden");
        try
        {
            SetLocale("de");
            Assert.Equal("Tempo", Lang.T("LangTests speed"));
            // F translates the pattern first, then fills in the arguments.
            Assert.Equal("3 LangTests Runden", Lang.F("{0} LangTests laps", 3));
            // Added after a lookup was kept: the new translation shows.
            Assert.Equal("LangTests late", Lang.T("LangTests late"));
            Lang.Add("de", "LangTests late", "Spät");
            Assert.Equal("Spät", Lang.T("LangTests late"));
        }
        finally { SetLocale("en"); }
    }

    [Fact]
    public void TableRowsSharedColumnsWhitespaceAndBadPatterns()
    {
        // '#' and blank lines before the header are skipped; a cell past the header is ignored.
        Lang.AddTable("# a mod's table\r\n\r\nen| PT |de\r\n  LangTests row one | Linha um |Zeile\\neins|extra\r\nLangTests row two||Zeile zwei\r\n# LangTests row three|Drei|Drei\r\n");
        Lang.Add("de", "{0} of {1} LangTests", "{0} von {2} LangTests");
        try
        {
            SetLocale("pt-PT");
            Assert.Equal("Linha um", Lang.T("LangTests row one"));
            // An empty cell leaves that language in English.
            Assert.Equal("LangTests row two", Lang.T("LangTests row two"));
            SetLocale("pt-BR");
            Assert.Equal("Linha um", Lang.T("LangTests row one"));
            SetLocale("de");
            Assert.Equal("Zeile\neins", Lang.T("LangTests row one"));
            // A row starting with '#' after the header is not taken as a translation either.
            Assert.Equal("# LangTests row three", Lang.T("# LangTests row three"));
            // The whitespace around a text stays around its translation.
            Assert.Equal("  Zeile zwei \n", Lang.T("  LangTests row two \n"));
            // {2} can't be filled from two arguments: the English pattern is used.
            Assert.Equal("1 of 2 LangTests", Lang.F("{0} of {1} LangTests", 1, 2));
        }
        finally { SetLocale("en"); }
    }

    [Fact]
    public void TrTranslatesThroughTheMenusLangWhileItIsLoaded()
    {
        Lang.Add("de", "LangTests via Tr", "LangTests über Tr");
        Lang.Add("de", "{0} LangTests Tr lives", "{0} LangTests Tr-Leben");
        // Taken before the switch so the assertion below can check that the switch raised it by
        // exactly one.
        var before = Tr.Version;
        try
        {
            SetLocale("de");
            Assert.Equal("LangTests über Tr", Tr.T("LangTests via Tr"));
            Assert.Equal("2 LangTests Tr-Leben", Tr.F("{0} LangTests Tr lives", 2));
            // Tr.Version advanced by one with the switch and equals Lang.Version.
            Assert.Equal((before + 1, Lang.Version), (Tr.Version, Tr.Version));
        }
        finally { SetLocale("en"); }
    }

    [Fact]
    public void TrGivesTheEnglishBackWhenTheMenusAssemblyIsNotLoaded()
    {
        // This process has the menu loaded; a process of its own runs Tr (TrAlone below) without it.
        var run = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        run.ArgumentList.Add(typeof(TrAlone).Assembly.Location);
        run.ArgumentList.Add("tr");
        using var p = Process.Start(run)!;
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        // Without the menu, Tr returns the English text, formats the English pattern, and reports
        // version 0.
        Assert.Equal("no menu|Mods|1 of 2|0", output);
    }
}

/// <summary>The test assembly run as a program ("dotnet Tests.dll tr"): what Tr gives where no
/// assembly named BrigadeModMenu is loaded.</summary>
internal static class TrAlone
{
    private static int Main(string[] args)
    {
        // Any other start of the program does nothing.
        if (args.FirstOrDefault() != "tr") return 0;
        var menu = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "BrigadeModMenu");
        Console.WriteLine(string.Join("|", menu ? "menu loaded" : "no menu", Tr.T("Mods"), Tr.F("{0} of {1}", 1, 2), Tr.Version));
        return 0;
    }
}
