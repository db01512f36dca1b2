using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Object = UnityEngine.Object;
using Action = System.Action;

namespace BrigadeModMenu;

/// <summary>The menu's own strings, translated from the .lang tables embedded in the assembly.
/// The active language follows the game's selected locale; text without a translation, or whose
/// translation no loaded font can draw, stays in English. Texts can also be moved to a font that
/// draws them.</summary>
public static class Lang {
    public static readonly string[] Codes = {
        "en", "de", "fr", "it", "nl", "pl", "pt-br", "pt-pt",
        "ru", "uk", "es-es", "es-mx", "ja", "ko", "zh-cn", "zh-hant", "th"
    };

    /// <summary>Locales that share one translation table.</summary>
    private static readonly Dictionary<string, string[]> Shared = new Dictionary<string, string[]> {
        ["pt"] = new[] { "pt-br", "pt-pt" },
        ["es"] = new[] { "es-es", "es-mx" },
        ["zh"] = new[] { "zh-cn" },
    };

    /// <summary>The active language code; follows the game's own language setting.</summary>
    public static string Code { get; private set; } = "en";

    /// <summary>code -> English text -> translation.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables =
        new Dictionary<string, Dictionary<string, string>>();

    /// <summary>English text as given (maybe with whitespace) -> text to set right now.</summary>
    private static readonly Dictionary<string, string> Fitted = new Dictionary<string, string>();

    /// <summary>Fired after the active language changes; mods with live controls refresh here.</summary>
    public static event Action? Changed;
    public static int Version { get; private set; } = 0;

    public static string T(string english) {
        // English skips loading tables entirely and returns the text unchanged.
        if (string.IsNullOrEmpty(english) || Code == "en")
            return english;
        Load();
        // Cached by the exact string passed in, whitespace included; Add and a language change
        // clear it.
        if (Fitted.TryGetValue(english, out string? cached))
            return cached;
        string text = english;
        string t = english.Trim();
        // Leading and trailing whitespace are kept around the translation: "  Save " with lead 2
        // looks up "Save" and is rebuilt as "  " + translation + " ".
        int lead = english.Length - english.TrimStart().Length;
        // A translation no loaded font can draw is dropped, and the English stays.
        if (Tables.TryGetValue(Code, out var table) && table.TryGetValue(t, out string? hit)
            && !string.IsNullOrEmpty(hit) && Drawable(hit))
            text = english.Substring(0, lead) + hit + english.Substring(lead + t.Length);
        Fitted[english] = text;
        return text;
    }

    /// <summary>String.Format with the translation of the pattern; falls back to the English
    /// pattern if the translated one cannot hold the arguments.</summary>
    public static string F(string englishPattern, params object[] args) {
        // A translated pattern with a bad or out-of-range placeholder throws FormatException; the
        // English pattern is used instead.
        try { return string.Format(T(englishPattern), args); } catch (FormatException) { return string.Format(englishPattern, args); }
    }

    /// <summary>Translate lazily, at display time; for the mods' own delegates and values.</summary>
    public static Func<string>? Of(Func<string>? english) =>
        english == null ? null : () => T(english());

    /// <summary>One translation of an English text into a language code.</summary>
    public static void Add(string code, string english, string text) {
        // Header codes are matched in lower case, so "DE" and "de" fill the same table.
        code = code.ToLowerInvariant();
        // A shared code (pt, es, zh) fills every locale that uses it.
        string[] speaks = Shared.TryGetValue(code, out var share) ? share : new[] { code };
        foreach (string c in speaks) {
            if (!Tables.TryGetValue(c, out var table))
                Tables[c] = table = new Dictionary<string, string>();
            table[english] = text;
        }
        Fitted.Clear();
    }

    /// <summary>One .lang table.</summary>
    public static void AddTable(string table) {
        string[]? header = null;
        foreach (var raw in table.Split('\n')) {
            string line = raw.TrimEnd('\r');
            // Blank lines and '#' lines are skipped before the header is taken, so the header is
            // the first real line.
            if (line.Trim().Length == 0 || line.StartsWith("#"))
                continue;
            string[] cells = line.Split('|');
            if (header == null) {
                // Column 0 is the English key; the other header cells are language codes.
                header = cells;
                continue;
            }
            // Newlines end a row in the table format ("\n" in a cell is a real line break).
            string english = cells[0].Trim().Replace("\\n", "\n");
            // Cells past the header's width are ignored, and empty cells leave that language in
            // English.
            for (int c = 1; c < cells.Length && c < header.Length; c++) {
                string text = cells[c].Trim();
                if (text.Length > 0)
                    Add(header[c].Trim(), english, text.Replace("\\n", "\n"));
            }
        }
    }

    private static bool _loaded;
    private static void Load() {
        if (_loaded) return;
        // Set before loading so a failing resource isn't retried on every T call.
        _loaded = true;
        try {
            Assembly me = typeof(Lang).Assembly;
            foreach (string name in me.GetManifestResourceNames()) {
                if (!name.EndsWith(".lang")) continue;
                using (Stream? stream = me.GetManifestResourceStream(name))
                using (StreamReader reader = new StreamReader(stream!))
                    AddTable(reader.ReadToEnd());
            }
        } catch (Exception e) { ModMenuMod.Log.Warning("translations: " + e.Message); }
    }

    // ---- language tracking --------------------------------------------------------------
    /// <summary>Checks the game's selected locale twice a second.</summary>
    private static float _nextCheck = 0f;
    internal static void Tick() {
        // Runs at most every half second of unscaled time, so it keeps going while the game is
        // paused.
        if (Time.unscaledTime < _nextCheck)
            return;
        _nextCheck = Time.unscaledTime + 0.5f;
        string? code;
        try {
            var locale = LocalizationSettings.HasSettings ? LocalizationSettings.SelectedLocale : null;
            if (locale == null)
                return;
            code = locale.Identifier.Code?.ToLowerInvariant();
        } catch { return; }
        if (string.IsNullOrEmpty(code))
            return;
        code = Normalize(code);
        if (code == Code)
            return;
        Code = code;
        Fitted.Clear();
        _fonts = null;       // re-list: a different script's atlas may have spawned since
        Version++;
        Menu.Refresh();
        ModMenuMod.Log.Msg("language: " + code);
        // A throwing subscriber is logged, and subscribers after it are not called.
        try { Changed?.Invoke(); } catch (Exception e) { ModMenuMod.Log.Warning("language change: " + e.Message); }
    }

    private static string Normalize(string code) {
        if (Array.IndexOf(Codes, code) >= 0) return code;
        // "zh-tw" and "zh-hk" map to zh-hant; any other Chinese to zh-cn.
        if (code.StartsWith("zh"))
            return code.Contains("hant") || code.Contains("tw") || code.Contains("hk") ? "zh-hant" : "zh-cn";
        if (code.StartsWith("pt"))
            return code.Contains("pt-pt") ? "pt-pt" : "pt-br";
        if (code.StartsWith("es"))
            return code.Contains("mx") || code.Contains("419") ? "es-mx" : "es-es";
        int dash = code.IndexOf('-');
        // Otherwise the region is dropped: "de-at" becomes "de", "en-us" becomes "en".
        return dash > 0 ? code.Substring(0, dash) : code;
    }

    // ---- fitting text to fonts ----------------------------------------------------------
    /// <summary>Whether the text is plain or some loaded font can draw it.</summary>
    private static bool Drawable(string text) {
        if (Plain(text)) return true;
        foreach (TMP_FontAsset f in Fonts())
            if (Covers(f, text)) return true;
        return false;
    }
    /// <summary>True for text using only characters up to U+024F (Latin and its extensions),
    /// which is assumed drawable by any font; everything above is checked against a font.</summary>
    private static bool Plain(string text) {
        foreach (char c in text)
            if (c > 0x024F) return false;
        return true;
    }

    private static List<TMP_FontAsset>? _fonts;
    private static List<TMP_FontAsset> Fonts() {
        if (_fonts != null)
            return _fonts;
        _fonts = new List<TMP_FontAsset>();
        try {
            // Lists font assets already loaded when first asked; the list is kept until the
            // language changes.
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null) _fonts.Add(f);
        } catch { }
        return _fonts;
    }

    private static bool Covers(TMP_FontAsset? font, string text) {
        if (font == null) return false;
        try {
            bool rich = false;
            foreach (char c in text) {
                // Rich-text tags are skipped, '<' through '>' inclusive, so "<b>" needs no glyphs.
                if (c == '<') rich = true; else if (c == '>') { rich = false; continue; }
                // HasCharacter also searches fallback fonts and may add the glyph to a dynamic
                // atlas.
                if (!rich && !char.IsWhiteSpace(c) && !char.IsControl(c) && !font.HasCharacter(c, true, true))
                    return false;
            }
            return true;
        } catch { return false; }
    }

    /// <summary>The font a text had before FitFont swapped it, so it is put back once that font
    /// draws the text again.</summary>
    private static readonly Dictionary<nint, TMP_FontAsset> OwnFont = new Dictionary<nint, TMP_FontAsset>();
    public static void FitFont(TMP_Text? t) {
        if (t == null) return;
        string own = t.text;
        if (string.IsNullOrEmpty(own)) return;
        // Restoring comes first, so once the text is drawable again by the original font it goes
        // back, even though the current font also draws it.
        if (OwnFont.TryGetValue(t.Pointer, out TMP_FontAsset? original) && original != null && !original.WasCollected
            && t.font != original && (Plain(own) || Covers(original, own))) {
            t.font = original;
            OwnFont.Remove(t.Pointer);
            return;
        }
        if (Plain(own) || Covers(t.font, own)) return;
        foreach (TMP_FontAsset f in Fonts()) {
            if (Covers(f, own)) {
                // Only the first original is remembered, so after several swaps the restore still
                // returns the font the text started with.
                if (!OwnFont.ContainsKey(t.Pointer) && t.font != null)
                    OwnFont[t.Pointer] = t.font;
                t.font = f;
                return;
            }
        }
    }

    /// <summary>Whether this font draws the text: its characters (whitespace and control
    /// characters left out) present, tags not counted.</summary>
    public static bool CanDraw(TMP_FontAsset? font, string text) =>
        font != null && (string.IsNullOrEmpty(text) || Covers(font, text));

    /// <summary>Some loaded font that draws the text, or null.</summary>
    public static TMP_FontAsset? FontFor(string text) {
        foreach (TMP_FontAsset f in Fonts())
            if (Covers(f, text)) return f;
        return null;
    }

    /// <summary>Fit every active text under a root.</summary>
    public static void FitFonts(Transform? root) {
        // Nothing to fit in English unless some text still has to get its original font back;
        // inactive children are not visited.
        if (root == null || (Code == "en" && OwnFont.Count == 0)) return;
        foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(false))
            FitFont(t);
    }
}
