using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrigadeModMenu;

/// <summary>A mod's own tab page. Add text, toggles, choices or buttons: the menu handles the UI.</summary>
public sealed class Page {
    public string Id { get; }
    internal readonly Func<string> Title;
    internal readonly List<Item> Items = new List<Item>();

    /// <summary>
    /// The title is wrapped for translation once, here, like every item label.
    /// </summary>
    internal Page(string id, Func<string> title) { Id = id; Title = Lang.Of(title); }

    /// <summary>A label that recomputes every frame - use for live stats.</summary>
    public Page Header(Func<string> text) => Add(new HeaderItem { Label = text });
    public Page Header(string text) => Header(() => text);

    /// <summary>Small grey wrapped text, for explanations.</summary>
    public Page Note(Func<string> text) => Add(new NoteItem { Label = text });
    public Page Note(string text) => Note(() => text);

    /// <summary>
    /// An On/Off setting. <paramref name="defaultValue"/> (true = On) gives it a Reset.
    /// </summary>
    public Page Toggle(Func<string> label, Func<bool> get, Action<bool> set, bool? defaultValue = null)
        => Add(new OptionItem {
            Label = label, Options = () => OnOff,
            Get = () => get() ? 0 : 1, Set = i => set(i == 0),
            IsDefault = defaultValue == null ? null : () => get() == defaultValue.Value,
            Reset = defaultValue == null ? null : () => set(defaultValue.Value)
        });
    public Page Toggle(string label, Func<bool> get, Action<bool> set, bool? defaultValue = null)
        => Toggle(() => label, get, set, defaultValue);

    /// <summary>A labelled cycle through fixed options. <paramref name="defaultValue"/> gives it a Reset row.</summary>
    public Page Choice(Func<string> label, Func<IList<string>> options, Func<int> get, Action<int> set, int? defaultValue = null)
        => Add(new OptionItem {
            Label = label, Options = options, Get = get, Set = set,
            IsDefault = defaultValue == null ? null : () => get() == defaultValue.Value,
            Reset = defaultValue == null ? null : () => set(defaultValue.Value)
        });
    public Page Choice(string label, IList<string> options, Func<int> get, Action<int> set, int? defaultValue = null)
        => Choice(() => label, () => options, get, set, defaultValue);

    /// <summary>
    /// A numeric setting. It cycles through stepped values rather than opening a keyboard.
    ///
    /// If the current value is not one of the steps it is added to the list in order, so a value set in the
    /// config shows as it is. <paramref name="defaultValue"/> gives the row a Reset.
    /// </summary>
    public Page Number(Func<string> label, float min, float max, float step,
        Func<float> get, Action<float> set, Func<float, string> format = null, float? defaultValue = null)
        => Add(Numbers.Item(label, Numbers.Steps(min, max, step), get, set, format, defaultValue));
    public Page Number(string label, float min, float max, float step,
        Func<float> get, Action<float> set, Func<float, string> format = null, float? defaultValue = null)
        => Number(() => label, min, max, step, get, set, format, defaultValue);

    /// <summary>A single action button.</summary>
    public Page Button(Func<string> text, Action onClick, bool danger = false)
        => Buttons(new MenuButton(text, onClick, danger));
    public Page Button(string text, Action onClick, bool danger = false) => Button(() => text, onClick, danger);

    /// <summary>Several buttons across one row.</summary>
    public Page Buttons(params MenuButton[] buttons) {
        // An empty set of buttons adds no row and leaves Menu.Version unchanged.
        if (buttons == null || buttons.Length == 0) return this;
        return Add(new ButtonItem { Buttons = new List<MenuButton>(buttons) });
    }

    /// <summary>
    /// Draws your own widget in a row of <paramref name="height"/> pixels. <paramref name="build"/> returns
    /// the control that takes focus.
    /// </summary>
    public Page Custom(float height, Func<RectTransform, Selectable> build)
        => Add(new CustomItem { Height = height, Build = build });

    /// <summary>A scrolling list of rows.</summary>
    public Page List(Func<IList<ListEntry>> entries, Func<string> whenEmpty = null)
        => Add(new ListItem { Entries = entries, Empty = whenEmpty ?? (() => "Nothing here yet.") });

    /// <summary>Editable priority list with an on/off switch per row.</summary>
    public Page OrderList(Func<IList<OrderEntry>> entries, Action<int, int> move, Action<int, bool> setOn)
        => Add(new OrderItem { Entries = entries, Move = move, SetOn = setOn });

    /// <summary>
    /// One row per hotkey this mod registered.
    /// </summary>
    public Page Keybinds(string modId, Func<string> whenEmpty = null) => Keybinds(modId, whenEmpty, true);

    // announce:false adds the rows and their note without marking the menu changed.
    internal Page Keybinds(string modId, Func<string> whenEmpty, bool announce) {
        ListItem list = new ListItem {
            Empty = whenEmpty ?? (() => "No hotkeys."),
            Entries = () => {
                List<ListEntry> rows = new List<ListEntry>();
                foreach (var k in BrigadeModMenu.Keybinds.Of(modId)) {
                    string name;
                    // A label that throws or returns null falls back to the hotkey's id.
                    try { name = k.Label?.Invoke() ?? k.Id; } catch { name = k.Id; }
                    // The click does nothing while Keybinds.OpenEditor is null.
                    rows.Add(new ListEntry(name, (string)null, new MenuButton(k.Describe(),
                        () => BrigadeModMenu.Keybinds.OpenEditor?.Invoke(modId))));
                }
                return rows;
            }
        };
        Item note = new NoteItem {
            Label = () => !BrigadeModMenu.Keybinds.CanEdit
                ? "Install the Rebind Controls mod to change these in Options → Controls."
                : "Change these in Options → Controls.",
        };
        // Items are still translated on this path. Only the Menu.Version bump is skipped.
        if (!announce) { Translate(list); Translate(note); Items.Add(list); Items.Add(note); return this; }
        // Each Add bumps Menu.Version, so this path bumps it twice.
        Add(list); return Add(note);
    }

    /// <summary>
    /// A free-text setting.
    /// </summary>
    public Page TextField(Func<string> label, Func<string> get, Action<string> set, int maxLength = 40)
        => Add(new TextItem { Label = label, Get = get, Set = set, MaxLength = maxLength });
    public Page TextField(string label, Func<string> get, Action<string> set, int maxLength = 40)
        => TextField(() => label, get, set, maxLength);

    /// <summary>
    /// Empties the page without leaving it, so a page body can be rebuilt instead of appended to.
    /// </summary>
    public Page Clear() { Items.Clear(); Menu.Version++; return this; }

    /// <summary>
    /// Shows one of your own <see cref="ConfigEntryBase"/> rows, drawn by the menu.
    ///
    /// The entry's own section is hidden from the menu's generic listing in the same call, so it is not drawn twice.
    /// </summary>
    public Page Entry(ConfigEntryBase entry, Func<string> label = null) {
        if (entry == null) return this;
        // The section is hidden before the row is built, so it stays hidden even when ItemFor
        // returns null.
        Menu.HideCategory(entry.Definition.Section);
        var item = Settings.ItemFor(Settings.From(entry), label);
        return item != null ? Add(item) : this;
    }

    /// <summary>Adds an item without marking the menu changed.</summary>
    internal void AddQuiet(Item item) { Translate(item); Items.Add(item); }

    /// <summary>Adds an item and marks the menu changed.</summary>
    internal Page Add(Item item) {
        Translate(item);
        Items.Add(item);
        Menu.Version++;
        return this;
    }

    /// <summary>Route every user-facing string a page contains through the active language. Applied once,
    /// when the item is added, so the render path never pays for it.</summary>
    private static void Translate(Item item) {
        // The flag stops a second wrap when the same item reaches both Add and AddQuiet, or is
        // added twice.
        if (item == null || item.Translated) return;   // never wrap one twice
        item.Translated = true;
        item.Label = Lang.Of(item.Label);
        switch (item) {
            // Options are translated each time they are read, so a change of language shows at
            // once. When the language is English, or the list is null, the list is returned
            // without copying.
            case OptionItem o: if (o.Options != null) { var inner = o.Options; o.Options = () => { var l = inner(); if (l == null || Lang.Code == "en") return l; var s = new string[l.Count]; for (int i = 0; i < l.Count; i++) s[i] = Lang.T(l[i]); return s; }; } break;
            case ListItem l: l.Empty = Lang.Of(l.Empty); break;
        }
    }

    /// <summary>
    /// The order matters: Toggle maps "On" to index 0 and true.
    /// </summary>
    private static readonly IList<string> OnOff = new[] { "On", "Off" };
}

internal abstract class Item { public Func<string> Label; internal bool Translated; }
internal sealed class HeaderItem : Item { }
internal sealed class NoteItem : Item { }
internal sealed class OptionItem : Item {
    public Func<IList<string>> Options; public Func<int> Get; public Action<int> Set;
    /// <summary>Is the stored value at its default?</summary>
    public Func<bool> IsDefault;
    /// <summary>Restore the stored value to its default.</summary>
    public Action Reset;
}
internal sealed class ButtonItem : Item { public List<MenuButton> Buttons; }

/// <summary>One action button on a page.</summary>
public sealed class MenuButton {
    internal readonly Func<string> Text;
    internal readonly Action OnClick;
    internal readonly bool Danger;
    public MenuButton(Func<string> text, Action onClick, bool danger = false) {
        Text = BrigadeModMenu.Lang.Of(text); OnClick = onClick; Danger = danger;
    }
    public MenuButton(string text, Action onClick, bool danger = false) : this(() => text, onClick, danger) { }
}

internal sealed class ListItem : Item { public Func<IList<ListEntry>> Entries; public Func<string> Empty; }

/// <summary>One row in a list.</summary>
public sealed class ListEntry {
    public readonly string Text, Note;
    public readonly MenuButton[] Buttons;
    public ListEntry(string text, string note = null, params MenuButton[] buttons) {
        // Text is translated once, when the entry is built. Null text becomes an empty string, and
        // a null button array becomes empty.
        Text = BrigadeModMenu.Lang.T(text ?? ""); Note = BrigadeModMenu.Lang.T(note); Buttons = buttons ?? Array.Empty<MenuButton>();
    }
    public ListEntry(string text, params MenuButton[] buttons) : this(text, null, buttons) { }

    // Enough to tell whether two frames describe the same rows: text, note and every button's label.
    internal string Key() {
        string k = Text + "\u0001" + Note;
        foreach (MenuButton b in Buttons) k += "\u0001" + b.Text?.Invoke();
        return k;
    }
}
internal sealed class TextItem : Item { public Func<string> Get; public Action<string> Set; public int MaxLength; }
internal sealed class OrderItem : Item {
    public Func<IList<OrderEntry>> Entries; public Action<int, int> Move; public Action<int, bool> SetOn;
}

/// <summary>
/// One row of an <see cref="Page.OrderList"/>. <see cref="On"/> is the row's switch.
/// </summary>
public sealed class OrderEntry {
    public readonly string Text;
    public readonly bool On;
    public OrderEntry(string text, bool on) { Text = BrigadeModMenu.Lang.T(text ?? ""); On = on; }
}
internal sealed class CustomItem : Item { public float Height; public Func<RectTransform, Selectable> Build; }

// How a number setting is stepped through.
internal static class Numbers {
    // A range that would have too many values is stepped in "nice"
    // increments: the first one that gives no more than 60 values.
    private static readonly float[] NiceSteps = {
        0.01f, 0.02f, 0.05f, 0.1f, 0.2f, 0.25f, 0.5f, 1f, 2f, 5f, 10f, 25f, 50f, 100f, 250f, 500f, 1000f
    };

    /// <summary>A range's steps, for <see cref="Page.Number"/>. <paramref name="step"/> is used as given unless it would produce more than 200 values, at which point it gives way to a nicer one.</summary>
    public static List<float> Steps(float min, float max, float step) {
        // A reversed range is swapped, so min may be passed above max.
        if (max < min) { float swap = max; max = min; min = swap; }
        // A step of zero or less, or one giving more than 200 values, is replaced by the first
        // nice step that gives no more than 60. If none does, the step is 1000. For example, 0 to
        // 1000 by 1 becomes steps of 25, which gives 41 values.
        if (step <= 0 || (max - min) / step > 200) {
            step = NiceSteps[NiceSteps.Length - 1];
            foreach (float candidate in NiceSteps) if ((max - min) / candidate <= 60) { step = candidate; break; }
        }
        var values = new List<float>();
        // The 0.0001 absorbs float error in the division. For 0 to 1 by 0.1 the quotient can come
        // out just under 10, and flooring that would drop the value 1.
        for (int i = 0, n = (int)Math.Floor((max - min) / step + 0.0001f); i <= n; i++)
            values.Add((float)Math.Round(min + i * step, 4));
        // The top is added when it is off the grid, so 0 to 10 by 3 gives 0, 3, 6, 9 and 10.
        if (values[values.Count - 1] < max - 0.0001f) values.Add(max);   // the range's top, even off-grid
        return values;
    }

    // An unbounded setting is cycled through a fixed set of common values; with whole set, only the
    // whole numbers among them.
    private static readonly float[] Common = {
        0f, 0.1f, 0.25f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f, 5f, 10f, 15f, 20f, 25f, 50f, 75f, 100f, 200f, 500f, 1000f
    };

    public static List<float> Unbounded(bool whole) {
        var found = new List<float>();
        // With whole set, only 0, 1, 2, 3, 4, 5, 10 and the larger values remain.
        foreach (float v in Common) if (!whole || Math.Abs(v - Math.Round(v)) < 0.0001) found.Add(v);
        return found;
    }

    /// <summary>The item a number row needs, over whatever steps those are - from <see cref="Steps"/> or <see cref="Unbounded"/>.</summary>
    public static OptionItem Item(Func<string> label, List<float> values,
        Func<float> get, Action<float> set, Func<float, string> format, float? defaultValue) {
        // The default format uses the invariant culture with up to two decimals: 0.25 shows as
        // "0.25" and 2 shows as "2".
        format = format ?? (v => v.ToString("0.##", CultureInfo.InvariantCulture));
        // Options, Get and Set all share this list. Get and Set use indexes into the list as the
        // last Options call built it, so Options must run before an index means anything. Until
        // then, Get returns -1 for any value outside the steps.
        var shown = new List<float>(values);

        return new OptionItem {
            Label = label, Options = () => {
                float now = get();
                shown.Clear();
                shown.AddRange(values);
                // An off-step value is shown in its sorted place. With steps 0, 0.5 and 1 and a
                // stored 0.3, the row cycles through 0, 0.3, 0.5 and 1.
                if (shown.FindIndex(v => Math.Abs(v - now) < 0.0001f) < 0) { shown.Add(now); shown.Sort(); }
                return shown.ConvertAll(v => format(v));
            },
            Get = () => { float now = get(); return shown.FindIndex(v => Math.Abs(v - now) < 0.0001f); },
            Set = i => { if (i >= 0 && i < shown.Count) set(shown[i]); },
            IsDefault = defaultValue == null ? null : () => Math.Abs(get() - defaultValue.Value) < 0.0001f,
            Reset = defaultValue == null ? null : () => set(defaultValue.Value),
        };
    }
}

/// <summary>
/// A screen element that can be moved and resized.
/// </summary>
public sealed class HudElement {
    public string Name;
    /// <summary>Draw the element once, as a child of the holder the menu gives it.</summary>
    public Func<RectTransform, RectTransform> Build;
    /// <summary>Refresh an element's content, if it has any.</summary>
    public Action<RectTransform> Place;
    /// <summary>The element's current root, so it can be measured.</summary>
    public Func<RectTransform> Live;
    public Func<Vector2> GetOffset;
    public Action<Vector2> SetOffset;
    public Func<float> GetSize;
    public Action<float> SetSize;
    public Func<Vector2> GetDimensions;         // (w,h) in pixels at 100%, both axes
    public Action<Vector2> SetDimensions;
    public float MinSize = 0.5f, MaxSize = 2f, SizeStep = 0.05f;
    public Vector2 MinDimensions = new Vector2(50, 50), MaxDimensions = new Vector2(4000, 4000);
    public Action Reset;
    public string[] HideFromPreview;
}
