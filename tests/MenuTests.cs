/*
 * Exercises Options → Mods and mods' own pages the way a player would: clicking, stepping
 * selectors, scrolling, dragging and moving with a controller. Each test registers a page under
 * its own id and title through Menu.Register, opens the options through Host, finds rows by their
 * visible text, and drives time with Engine.Frame or Engine.Run so that the menu's per-frame and
 * timed refreshes happen. Mouse and gamepad input go through the game's UINavigator and the Input
 * System's Mouse. Tests close the options when done, and Pad restores mouse mode even when an
 * assertion fails, so that later tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BrigadeModMenu;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Corners = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>;

namespace Tests;

/// <summary>Options → Mods and a mod's own page, row kind by row kind, used as a player uses them.</summary>
public class MenuTests
{
    private static Selector Sel(Transform row) => row.GetComponentInChildren<Selector>()!;
    private static GameObject? Selected => EventSystem.current!.currentSelectedGameObject;
    /// <summary>
    /// One frame after the move lets the navigator and the menu apply it before the caller checks
    /// the selection.
    /// </summary>
    private static void Move(MoveDirection d) { UINavigator.Instance!.Move(d); Engine.Frame(); }
    /// <summary>
    /// Takes the first text that matches exactly and returns the Button above it, so a duplicate
    /// label anywhere under the given transform resolves to the earliest one.
    /// </summary>
    private static Button ButtonOf(Transform under, string text)
        => under.GetComponentsInChildren<TMP_Text>().First(t => t.text == text).GetComponentInParent<Button>()!;
    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so k[0] and k[2] are
    /// opposite corners and k[1].y is the top edge.
    /// </summary>
    private static Corners Corners(Component c) { var k = new Corners(4); ((RectTransform)c.transform).GetWorldCorners(k); return k; }
    private static Vector2 Centre(Component c) { var k = Corners(c); return new Vector2((k[0].x + k[2].x) / 2, (k[0].y + k[2].y) / 2); }
    /// <summary>
    /// Expects the action to fail an xunit assertion, which is how the Host row lookups fail when
    /// nothing matches.
    /// </summary>
    private static void Throws(Action a) => Assert.Throws<Xunit.Sdk.XunitException>(a);

    // With the controller in charge; then the mouse again and the options closed.
    private static void Pad(SettingsPanel s, Action a)
    {
        // The finally block restores mouse mode and closes the options even when an assertion
        // inside fails.
        UINavigator.Instance!.SetNavigationMode(NavigationMode.Gamepad);
        try { a(); }
        finally { UINavigator.Instance!.SetNavigationMode(NavigationMode.Mouse); Host.CloseOptions(s); }
    }

    [Fact]
    public void TheTabIsLinkedBeforeTheLastAndListsThePagesByTitle()
    {
        Menu.Register("MenuTests.TabB", "Menu Tab B").Toggle("Tab B toggle", () => true, _ => { });
        // The titles differ only in case, so the sort check below sees a case-insensitive order.
        Menu.Register("MenuTests.TabA", "menu Tab A").Header("Tab A header").Toggle("Tab A toggle", () => true, _ => { });
        var s = Host.OpenOptions();
        var n = s.subPanels.Count;
        Button Tab(int i) => s.subPanels[i].Button!.GetComponent<Button>()!;
        // The menu's tab is inserted as the second-to-last tab, both in the sub-panel list and
        // among its siblings.
        Assert.Equal(("BrigadeModMenu_Button", n - 2), (Tab(n - 2).name, Tab(n - 2).transform.GetSiblingIndex()));
        // Up and down navigation is relinked in both directions with the tabs on either side.
        Assert.True(Tab(n - 2).navigation.selectOnUp == Tab(n - 3) && Tab(n - 3).navigation.selectOnDown == Tab(n - 2)
            && Tab(n - 2).navigation.selectOnDown == Tab(n - 1) && Tab(n - 1).navigation.selectOnUp == Tab(n - 2));

        Host.Click(s.subPanels[n - 2].Button!);
        Engine.Frame();
        var panel = s.subPanels[n - 2].Panel!;
        // Opening the Mods tab shows its panel and hides the first one.
        Assert.True(panel.gameObject.activeSelf && !s.subPanels[0].Panel!.gameObject.activeSelf);
        var titles = Host.ModsPanel(s).Find("List")!.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<TMP_Text>()!.text).ToList();
        // The culture-aware, case-insensitive sort puts "menu Tab A" before "Menu Tab B", although
        // a plain ordinal sort would not.
        Assert.Equal(titles.OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase), titles); // "menu Tab A", "Menu Tab B"

        Pad(s, () =>
        {
            var page = Host.OpenPage(s, "menu Tab A");
            Assert.Equal("menu Tab A", page.GetComponentInChildren<TMP_Text>()!.text);
            // A page opened with a controller selects its first selector.
            Assert.True(Selected == Sel(Host.Row(page, "Tab A toggle")).gameObject);
            // Closed with the focus on the page, the panel is shown again; with the focus on the list, not.
            panel.Close();
            Engine.Frame();
            Assert.True(panel.gameObject.activeSelf);
            // Left moves the focus from the page back to the mods list.
            Move(MoveDirection.Left);
            Assert.False(Selected!.transform.IsChildOf(page));
            panel.Close();
            Engine.Frame();
            Assert.False(panel.gameObject.activeSelf);
        });
    }

    // A game with the menu as its only mod: a fresh host in a load context of its own (its Harmony
    // copy can't patch beside the first one, so the tab comes from the 2 s scan).
    [Fact]
    public void WithNoModsTheListSaysSo()
    {
        // Loads this test assembly a second time into FreshGame and invokes that copy's ModsList
        // by reflection, so it runs against fresh static state where no pages have been
        // registered.
        var fresh = new FreshGame().LoadFromAssemblyPath(typeof(MenuTests).Assembly.Location).GetType(typeof(MenuTests).FullName!)!;
        Assert.Equal("No mods with settings.", fresh.GetMethod(nameof(ModsList))!.Invoke(null, null));
    }

    private sealed class FreshGame() : AssemblyLoadContext("fresh game")
    {
        /// <summary>
        /// Only these three are loaded again from the output folder; for any other name, returning
        /// null lets the default context supply the copy already loaded.
        /// </summary>
        protected override System.Reflection.Assembly? Load(System.Reflection.AssemblyName name) => name.Name is "Stubs" or "BrigadeModMenu" or "0Harmony"
            ? LoadFromAssemblyPath(System.IO.Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    public static string ModsList()
    {
        var s = Host.OpenOptions();
        // 2.1 s lets the 2 s scan add the tab.
        Engine.Run(2.1f);
        Host.OpenPage(s, "");
        // Joins every text in the mods list, so any entry other than the placeholder would show up
        // in the result.
        return string.Join("|", Host.ModsPanel(s).Find("List")!.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    }

    [Fact]
    public void SelectorsCallTheirSettersAndResetRestoresTheDefault()
    {
        // The starting values differ from the defaults given below (true, 0, 0.5), so each reset
        // icon starts visible.
        bool on = false; int pick = 2, plain = 1; float n = 1f;
        Menu.Register("MenuTests.Step", "Menu Step Test")
            .Toggle("Step toggle", () => on, v => on = v, true)
            .Choice("Step choice", new[] { "Low", "Mid", "High" }, () => pick, v => pick = v, 0)
            .Number("Step number", 0f, 1f, 0.25f, () => n, v => n = v, null, 0.5f)
            .Choice("No default", new[] { "A", "B" }, () => plain, v => plain = v);
        var s = Host.OpenOptions();
        var page = Host.OpenPage(s, "Menu Step Test");
        var rows = new[] { "Step toggle", "Step choice", "Step number" }.Select(l => Sel(Host.Row(page, l))).ToArray();
        // The toggle shows Off, choice index 2 shows High, and 1f shows "1".
        Assert.Equal(new[] { "Off", "High", "1" }, rows.Select(r => r.selectedOption));
        // A row registered without a default gets no reset icon.
        Assert.Null(Sel(Host.Row(page, "No default")).transform.Find("Reset"));
        foreach (var row in rows)
        {
            var icon = row.transform.Find("Reset")!.gameObject;
            Assert.True(icon.activeSelf);
            // Clicking resets the value to its default, which hides the icon; Next then moves the
            // value off the default, and the icon shows again.
            Host.Click(icon.GetComponent<Button>()!);
            Assert.False(icon.activeSelf);
            row.Next();
            Assert.True(icon.activeSelf);
        }
        // Trace: the toggle resets to true and Next makes it false; the choice resets to 0 and
        // Next gives 1; the number resets to 0.5 and Next gives 0.75.
        Assert.Equal((false, 1, 0.75f), (on, pick, n));
        rows[1].Previous();
        // Previous on the row with no default moves plain from 1 to 0.
        Sel(Host.Row(page, "No default")).Previous();
        Assert.Equal((0, 0, "Off", "Low"), (pick, plain, rows[0].selectedOption, rows[1].selectedOption));
        // A controller's left and right reach the selector through the input router.
        Pad(s, () =>
        {
            EventSystem.current!.SetSelectedGameObject(rows[2].gameObject);
            Move(MoveDirection.Right);
            // Right from 0.75 reaches the maximum of 1; two Lefts step back through 0.75 to 0.5.
            Assert.Equal((1f, "1"), (n, rows[2].selectedOption));
            Move(MoveDirection.Left);
            Move(MoveDirection.Left);
            Assert.Equal(0.5f, n);
        });
    }

    // What a number row cycles through: the range's steps (Numbers.Steps), a value off them in its
    // sorted place; a whole-number config entry without a range, common values (Numbers.Unbounded).
    [Theory]
    [InlineData(0f, 1f, 0.1f, 0f, "0 0.1 0.2 0.3 0.4 0.5 0.6 0.7 0.8 0.9 1")]
    [InlineData(0f, 10f, 3f, 0f, "0 3 6 9 10")]
    [InlineData(10f, 0f, 5f, 0f, "0 5 10")]
    [InlineData(0f, 0.1f, 0f, 0f, "0 0.01 0.02 0.03 0.04 0.05 0.06 0.07 0.08 0.09 0.1")]
    [InlineData(0f, 1f, 0.5f, 0.3f, "0.3 0.5 1 0")]
    [InlineData(null, null, 0f, 0f, "0 1 2 3 4 5 10 15 20 25 50 75 100 200 500 1000")]
    public void ANumberRowCyclesThroughItsSteps(float? min, float? max, float step, float value, string expected)
    {
        var title = $"Menu Steps {min} {max} {step} {value}";
        var page = Menu.Register("MenuTests." + title, title);
        // With no range, an int config entry with no acceptable-value range is bound instead,
        // which gives the unbounded list.
        if (min != null) page.Number("Steps", min.Value, max!.Value, step, () => value, v => value = v);
        else page.Entry(new ConfigFile(System.IO.Path.Combine(Host.ConfigPath, "MenuTests.cfg"), false).Bind("Unbounded", "Steps", 0, ""));
        var s = Host.OpenOptions();
        var sel = Sel(Host.Row(Host.OpenPage(s, title), "Steps"));
        var seen = new List<string> { sel.selectedOption };
        // Steps until a value repeats (one full cycle), capped at 100 values in case the cycle
        // never closes.
        for (sel.Next(); !seen.Contains(sel.selectedOption) && seen.Count < 100; sel.Next()) seen.Add(sel.selectedOption);
        Assert.Equal(expected, string.Join(" ", seen));
        Host.CloseOptions(s);
    }

    [BepInPlugin("MenuTests.Claim", "Menu Claim Test", "1.0.0")]
    public class ClaimPlugin : BasePlugin
    {
        public ConfigEntry<int> Speed = null!;
        public override void Load()
        {
            // This entry is left unclaimed, so it stays on the plugin's automatic page.
            Config.Bind("Shown", "Visible", true, "");
            Speed = Config.Bind("Mine", "Speed", 5, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
            // Claiming Speed with Entry puts it on this page and takes it off the automatic one.
            Menu.Register("MenuTests.Claim", "Menu Claim Own").Entry(Speed);
        }
    }

    [Fact]
    public void AnEntryWritesItsConfigAndLeavesTheAutomaticPage()
    {
        Host.Boot();
        var plugin = new ClaimPlugin();
        // Loading through the chainloader builds the automatic page, which carries the plugin's
        // name "Menu Claim Test".
        IL2CPPChainloader.Instance.LoadPlugin(plugin);
        var s = Host.OpenOptions();
        var auto = Host.OpenPage(s, "Menu Claim Test");
        Host.Row(auto, "Visible");
        Throws(() => Host.Row(auto, "Speed"));
        var speed = Sel(Host.Row(Host.OpenPage(s, "Menu Claim Own"), "Speed"));
        Assert.Equal("5", speed.selectedOption);
        speed.Next();
        Assert.Equal(6, plugin.Speed.Value);
        // The change reaches the config file on disk as well as the entry's value.
        Assert.Contains("Speed = 6", System.IO.File.ReadAllText(plugin.Config.ConfigFilePath));
        Host.CloseOptions(s);
    }

    [Fact]
    public void ValuesAndLabelsAreReadFourTimesASecond()
    {
        string head = "Live head 1", note = "Live note 1";
        var (on, reads) = (true, 0);
        Menu.Register("MenuTests.Live", "Menu Live Test")
            .Header(() => { reads++; return head; }).Note(() => note).Toggle("Live toggle", () => on, v => on = v);
        var s = Host.OpenOptions();
        var page = Host.OpenPage(s, "Menu Live Test");
        (head, note, on, reads) = ("Live head 2", "Live note 2", false, 0);
        Engine.Run(2f);
        Assert.InRange(reads, 7, 9); // every 0.25 s, at the first frame after
        Host.Row(page, "Live head 2");
        Host.Row(page, "Live note 2");
        Assert.Equal("Off", Sel(Host.Row(page, "Live toggle")).selectedOption);
        Host.CloseOptions(s);
    }

    [Fact]
    public void TheWheelScrollsThePageAndTheControllerSelectionIsKeptInView()
    {
        var s = Host.OpenOptions();
        var p = Menu.Register("MenuTests.Scroll", "Menu Scroll Test");
        for (var i = 0; i < 20; i++) p.Toggle("Scroll " + i, () => true, _ => { });
        var page = (RectTransform)Host.OpenPage(s, "Menu Scroll Test");
        var view = (RectTransform)page.parent!;
        float Wheel(Vector2 at, float y) { Mouse.current!.position.Set(at); Mouse.current.scroll.Set(new Vector2(0, y)); Engine.Frame(); return page.anchoredPosition.y; }
        // Each frame of wheel over the view scrolls one 60-unit step by the sign alone: -120 and
        // -1 each go down 60, +1 comes back 60. With the pointer at (0,0), outside the view,
        // nothing moves.
        Assert.Equal((60f, 120f, 60f, 60f), (Wheel(Centre(view), -120), Wheel(Centre(view), -1), Wheel(Centre(view), 1), Wheel(Vector2.zero, -1)));
        for (var i = 0; i < 40; i++) Wheel(Centre(view), -1);
        // Forty more steps are clamped at the content height minus the view height; a zero scroll
        // only reads the position.
        Assert.Equal(page.rect.height - view.rect.height, Wheel(Vector2.zero, 0), 0.01f);
        Pad(s, () =>
        {
            EventSystem.current!.SetSelectedGameObject(Sel(Host.Row(page, "Scroll 19")).gameObject);
            // Moves from the last row up to the first and then back down, checking after each
            // sweep that the selected row lies within the view's top and bottom.
            foreach (var (d, last) in new[] { (MoveDirection.Up, 0), (MoveDirection.Down, 19) })
            {
                for (var i = 0; i < 19; i++) Move(d);
                Assert.True(Selected == Sel(Host.Row(page, "Scroll " + last)).gameObject);
                var (shown, k) = (Corners(Selected!.transform), Corners(view));
                Assert.True(shown[0].y >= k[0].y && shown[1].y <= k[1].y, $"{shown[0].y}..{shown[1].y} in {k[0].y}..{k[1].y}");
            }
        });
    }

    [Fact]
    public void ButtonsRunTheirActionsAndDangerLooksLikeReset()
    {
        var clicked = "";
        Menu.Register("MenuTests.Buttons", "Menu Buttons Test").Button("Do A", () => clicked += "a")
            .Buttons(new MenuButton("Do B", () => clicked += "b"), new MenuButton("Wipe", () => clicked += "!", danger: true));
        Host.Boot();
        var s = GameBuilders.OptionsScreen();
        var red = new Color(0.8f, 0.2f, 0.1f, 1f);
        // The danger button takes its colour from the options screen's ResetButton, so a red reset
        // makes "Wipe" red while an ordinary button stays white.
        s.transform.Find("ResetButton")!.GetComponent<Image>()!.color = red;
        s.Open();
        var page = Host.OpenPage(s, "Menu Buttons Test");
        foreach (var text in new[] { "Do A", "Do B", "Wipe" }) Host.Click(ButtonOf(page, text));
        Assert.Equal("ab!", clicked);
        Assert.Equal((red, Color.white), (ButtonOf(page, "Wipe").GetComponent<Image>()!.color, ButtonOf(page, "Do B").GetComponent<Image>()!.color));
        Host.CloseOptions(s);
    }

    [Fact]
    public void AListFollowsItsEntriesAndTheirButtonsWork()
    {
        var entries = new List<ListEntry>();
        var used = "";
        Menu.Register("MenuTests.List", "Menu List Test").List(() => entries);
        var s = Host.OpenOptions();
        var page = Host.OpenPage(s, "Menu List Test");
        // An empty list shows a placeholder row.
        Host.Row(page, "Nothing here yet.");
        entries.Add(new ListEntry("Apple", "red", new MenuButton("Eat", () => used += "apple")));
        entries.Add(new ListEntry("Pear", new MenuButton("Eat", () => used += "pear"), new MenuButton("Drop", () => used += "-pear")));
        // Long enough for one quarter-second refresh to pick up the new entries.
        Engine.Run(0.3f);
        // The row found by "Pear" is the list itself; its children are the entries in order, Apple
        // first.
        var list = Host.Row(page, "Pear");
        Throws(() => Host.Row(page, "Nothing here yet."));
        Host.Click(ButtonOf(list.GetChild(0), "Eat"));
        Host.Click(ButtonOf(list.GetChild(1), "Eat"));
        Host.Click(ButtonOf(list.GetChild(1), "Drop"));
        Assert.Equal("applepear-pear", used);
        Host.CloseOptions(s);
    }

    [Fact]
    public void AnOrderListTicksAndMovesByMouseAndController()
    {
        var order = new List<(string Text, bool On)> { ("One", true), ("Two", false), ("Three", true) };
        // The getter copies the list into OrderEntry values; the move callback removes the item at
        // from and inserts it at to; the tick callback replaces the On flag.
        Menu.Register("MenuTests.Order", "Menu Order Test").OrderList(() => order.ConvertAll(o => new OrderEntry(o.Text, o.On)),
            (from, to) => { var e = order[from]; order.RemoveAt(from); order.Insert(to, e); }, (i, on) => order[i] = (order[i].Text, on));
        string Order() => string.Join(" ", order.Select(o => o.Text + (o.On ? "+" : "-")));
        var s = Host.OpenOptions();
        var page = Host.OpenPage(s, "Menu Order Test");
        // Looks up line i fresh on each call, so it sees the rows again after a move rebuilds
        // them.
        Transform Line(int i) => Host.Row(page, "One").GetComponentsInChildren<Image>().Where(g => g.name.StartsWith("Line")).ElementAt(i).transform;
        Button Part(int i, string name) => Line(i).Find(name)!.GetComponent<Button>()!;

        Host.Click(Part(1, "Box"));
        // Ticking Two's box turns it on and shows its check mark.
        Assert.Equal(("One+ Two+ Three+", true), (Order(), Line(1).Find("Box/Check")!.GetComponent<Image>()!.enabled));
        Host.Click(Part(1, "Box"));
        Assert.Equal("One+ Two- Three+", Order());

        var mouse = Mouse.current!;
        mouse.position.Set(Centre(Part(0, "Grab")));
        mouse.leftButton.Press();
        Engine.Frame();
        mouse.position.Set(Centre(Part(2, "Grab")));
        Engine.Frame();
        mouse.leftButton.Release();
        mouse.position.Set(Vector2.zero);
        Engine.Frame();
        // Dragging One's grab handle onto the third line moves it to the end.
        Assert.Equal("Two- Three+ One+", Order());

        // A controller picks an entry up with a press, carries it with the selection and puts it down.
        Pad(s, () =>
        {
            EventSystem.current!.SetSelectedGameObject(Part(0, "Grab").gameObject);
            // Pressing picks up Two, which is first at this point; each Down carries it one place,
            // so it ends last and the selection follows it.
            Host.Click(Part(0, "Grab"));
            Move(MoveDirection.Down);
            Move(MoveDirection.Down);
            Assert.Equal("Three+ One+ Two-", Order());
            Assert.True(Selected == Part(2, "Grab").gameObject);
            Host.Click(Part(2, "Grab")); // put down
            // Once it is put down, moving no longer reorders.
            Move(MoveDirection.Up);
            Assert.Equal("Three+ One+ Two-", Order());
        });
    }

    [Fact]
    public void ATextFieldHandsOverItsTextAndHasTheKeysWhileFocused()
    {
        var name = "Bob";
        Menu.Register("MenuTests.Text", "Menu Text Test").TextField("Name", () => name, v => name = v).Toggle("After text", () => true, _ => { });
        var s = Host.OpenOptions();
        var page = Host.OpenPage(s, "Menu Text Test");
        var field = Host.Row(page, "Name").GetComponentInChildren<TMP_InputField>()!;
        var other = Sel(Host.Row(page, "After text"));
        var nav = UINavigator.Instance!;
        var ui = Resources.FindObjectsOfTypeAll<InputActionAsset>()[0].FindActionMap("UI")!;
        // Names of the UI actions that are currently disabled; an empty string means all of them
        // are enabled.
        string Paused() => string.Join(" ", ui.actions.Where(a => !a.enabled).Select(a => a.name));
        Assert.Equal("Bob", field.text);

        Host.Click(field);
        Engine.Frame();
        // Focusing the field suspends the game's keybinds and disables the navigate, submit and
        // cancel actions.
        Assert.Equal((true, "Navigate Submit Cancel"), (Keybinds.Suspended, Paused()));
        // The navigator's own moves are skipped while the field is focused.
        Mouse.current!.position.Set(Centre(other));
        nav.SetSelected(other.gameObject);
        nav.SetNavigationMode(NavigationMode.Gamepad);
        // Calls the navigator's private mouse refresh with the pointer over the other row; the
        // field stays selected and the mode returns to Mouse.
        typeof(UINavigator).GetMethod("RefreshMouseSelection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(nav, null);
        Mouse.current.position.Set(Vector2.zero);
        Assert.True(Selected == field.gameObject && nav.CurrentNavigationMode == NavigationMode.Mouse);

        // Three backspaces remove "Bob" before "Alice" is typed; the setter is not called while
        // the field keeps focus.
        field.Type("\b\b\bAlice");
        Engine.Frame();
        Assert.Equal("Bob", name);
        Host.Click(other);
        // Two frames let the focus change commit the text and give the keys back.
        Engine.Frames(2);
        Assert.Equal(("Alice", false, ""), (name, Keybinds.Suspended, Paused()));
        nav.SetSelected(field.gameObject);
        // After the field loses focus, the navigator can select it again.
        Assert.True(Selected == field.gameObject);

        // The game leaving the options while the field is focused gives the keys back too.
        Host.Click(field);
        Engine.Frame();
        Host.CloseOptions(s);
        Engine.Frame();
        Assert.Equal((false, ""), (Keybinds.Suspended, Paused()));
    }

    [Fact]
    public void ACustomRowsSelectablesJoinNavigation()
    {
        RectTransform? given = null;
        var made = new List<GameObject>();
        // The builder gets a block of height 140 on the page; the Button it returns is where
        // navigation enters the custom row.
        Menu.Register("MenuTests.Custom", "Menu Custom Test").Toggle("Before custom", () => true, _ => { }).Custom(140, block =>
        {
            given = block;
            foreach (var n in new[] { "First", "Second" }) made.Add(new GameObject(n).AddComponent<Button>().gameObject);
            made.ForEach(m => m.transform.SetParent(block, false));
            return made[0].GetComponent<Button>()!;
        });
        var s = Host.OpenOptions();
        Pad(s, () =>
        {
            var page = Host.OpenPage(s, "Menu Custom Test");
            Assert.True(given!.parent == page && given.rect.height == 140 && given.rect.width > 0);
            var path = new List<GameObject?>();
            // Trace from the toggle selected on opening: Down goes to First, Down to Second, Up to
            // First, and Up back to the toggle.
            foreach (var d in new[] { MoveDirection.Down, MoveDirection.Down, MoveDirection.Up, MoveDirection.Up }) { Move(d); path.Add(Selected); }
            Assert.Equal(new[] { made[0], made[1], made[0], Sel(Host.Row(page, "Before custom")).gameObject }, path);
        });
    }

    [Fact]
    public void ClearEmptiesThePageAndItIsBuiltAgain()
    {
        var p = Menu.Register("MenuTests.Clear", "Menu Clear Test").Header("Old header").Toggle("Old toggle", () => true, _ => { });
        var s = Host.OpenOptions();
        var page = Host.OpenPage(s, "Menu Clear Test");
        Host.Row(page, "Old toggle");
        p.Clear();
        Engine.Frame();
        // Clear takes effect after one frame and removes the page's title as well as its rows.
        Assert.DoesNotContain(page.GetComponentsInChildren<TMP_Text>(), t => t.text.StartsWith("Old") || t.text == "Menu Clear Test");
        p.Header("New header");
        // Rows added after Clear show once the page is opened again, and the old rows are gone.
        page = Host.OpenPage(s, "Menu Clear Test");
        Host.Row(page, "New header");
        Throws(() => Host.Row(page, "Old toggle"));
        Host.CloseOptions(s);
    }
}
