/*
 * Adds a "Mods" tab to each options screen and draws a page of settings for each registered mod in
 * it. A static pass in `TickAll` attaches a `MenuView` to every options screen it finds. `Inject`
 * clones the game's tab button, panel and setting row and registers the clone as a sub-panel, so
 * the game shows and hides it. While the tab is open, `Update` runs every frame. It rebuilds the
 * mod list and page when `Menu.Version` changes, re-reads values about four times a second, and
 * handles selection, highlights, typing and order-list moves. Page building goes `ShowPage` →
 * `BuildPage` → `BuildRow` per item, then `LinkNavigation`. All of these share `_rows`, `_items`
 * and `_lines`, so navigation must be relinked whenever rows are rebuilt.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using InputMouse = UnityEngine.InputSystem.Mouse;

namespace BrigadeModMenu;

// The Options screen's "Mods" tab.
//
// The tab button and its panel are clones of the options' first tab, and
// setting rows are clones of its first setting row. `Clean` strips every
// behaviour not listed in `Keep` from the clones, so they run none of the
// game's own code; the menu drives what is left itself. The panel is a
// `NavigateablePanel` registered as one more sub-panel of the options, so
// the game shows and hides it like any other tab.

internal sealed class MenuView {
    /// <summary>
    /// The highlight colour, used for the tab entry's bar, focused bars, the text caret, ticks and
    /// the moving order entry's label.
    /// </summary>
    private static readonly Color Gold = new(0.96f, 0.76f, 0.3f, 1f);
    /// <summary>
    /// White at 60% alpha, used for unticked order entries, the grip glyph, the idle box and reset
    /// tint, and the empty-list text.
    /// </summary>
    private static readonly Color Dim = new(1f, 1f, 1f, 0.6f);
    /// <summary>
    /// Frame layout in the panel's local units. The panel is sized Width × Height, and the list
    /// column starts at Margin. The page column starts at Margin + ListWidth + Gap = 730.
    /// </summary>
    private const float Width = 2200f, Height = 1500f, Margin = 70f, ListWidth = 560f, Gap = 100f;
    /// <summary>
    /// RowHeight is the preferred height of most page rows and the height of each list line.
    /// RowSpacing is the page column's vertical spacing.
    /// </summary>
    private const float RowHeight = 90f, RowSpacing = 30f;
    /// <summary>
    /// ItemHeight sizes mod-list entries. ButtonRow puts button i at i × (ButtonWidth + ButtonGap),
    /// for example 0, 600, 1200. ResetRoom is how far each selector is pushed left to leave space
    /// for its reset icon.
    /// </summary>
    private const float ItemHeight = 96f, ButtonWidth = 560f, ButtonGap = 40f, ResetRoom = 70f;

    // Components that cloned objects keep.
    private static readonly HashSet<string> Keep = new()
    {
        "Selector", "Button", "Image", "RawImage", "TextMeshProUGUI", "Animator",
        "ClickableButton", "SelectableButton", "ButtonInteractionHookSoundPlayer",
        "NoiseUnscaledTimeTicker", "LayoutElement", "RectMask2D", "CanvasGroup",
        "NavigateablePanel", "ContentSizeFitter", "HorizontalLayoutGroup",
        "VerticalLayoutGroup", "Mask",
    };

    /// <summary>
    /// One view per options screen seen. A view whose injection failed stays in the list with
    /// `_failed` set, so the scan's `Attach` finds it and does not retry that screen every two
    /// seconds.
    /// </summary>
    private static readonly List<MenuView> Views = new();
    /// <summary>
    /// Static, so one scan timer serves all views. It uses unscaled time, so a paused game or a
    /// changed time scale does not delay the scan.
    /// </summary>
    private static float _nextScan;

    /// <summary>
    /// One built page row. The fields that are set decide its kind: RefreshValues tests ListHolder,
    /// then Input, then OrderHolder, then Option, and LinkNavigation has its own order.
    /// </summary>
    private sealed class Row {
        public OptionItem? Option;
        public Item? Item;
        public MenuButton? Button;
        public RectTransform? Custom;
        public RectTransform? ListHolder;
        /// <summary>
        /// The entries' joined keys as of the last FillList; RefreshValues rebuilds the lines when
        /// the live key differs.
        /// </summary>
        public string? ListKey;
        public List<ListLine> ListLines = new();
        public TMP_InputField? Input;
        public RectTransform? OrderHolder;
        /// <summary>
        /// The order list's text-and-state key as of the last FillOrder, compared by RefreshValues
        /// to spot changes made elsewhere.
        /// </summary>
        public string? OrderKey;
        public List<OrderLine> OrderLines = new();
        public TMP_Text? Label;
        public Selector? Selector;
        public RectTransform? SelectorRect;
        public GameObject? Reset;
        /// <summary>
        /// The control that LinkNavigation puts on this row's navigation line; rows without one get
        /// no line of their own.
        /// </summary>
        public Selectable? Focus;
        /// <summary>
        /// The option strings last handed to the selector. Chose maps a picked string back to its
        /// index through this list.
        /// </summary>
        public List<string> Shown = new();
    }

    /// <summary>
    /// One drawn line of a list row. Even picks the resting alpha, and Buttons, in left-to-right
    /// order, becomes one navigation line.
    /// </summary>
    private sealed class ListLine {
        public Image? Background;
        public bool Even;
        public List<Selectable> Buttons = new();
    }

    /// <summary>
    /// One drawn entry of an order list. Box toggles the entry, Grab picks it up, and Check and
    /// Label show its on or off state.
    /// </summary>
    private sealed class OrderLine {
        public Image? Background;
        public Image? Bar;
        public Image? Check;
        public Button? Box;
        public Button? Grab;
        public TMP_Text? Label;
        public bool Even;
    }

    /// <summary>
    /// The options screen this view belongs to. Views are matched to screens by native pointer.
    /// </summary>
    private readonly SettingsPanel _settings;
    /// <summary>
    /// _holder is an inactive child of the panel that holds the templates, so the clones kept there
    /// never draw or take input.
    /// </summary>
    private RectTransform? _root, _holder, _listContent, _pageContent;
    private ScrollRect? _listScroll, _pageScroll;
    /// <summary>
    /// _rowTemplate is required; TakeTemplates throws without it. The two button templates may be
    /// null when the options have neither an Apply nor a Reset button, and ButtonRow then falls
    /// back to plain text buttons.
    /// </summary>
    private GameObject? _rowTemplate, _buttonTemplate, _dangerTemplate;
    /// <summary>
    /// Cloned by every call to Text, so it must be set before any row or list entry is built.
    /// </summary>
    private TMP_Text? _labelTemplate;
    private NavigateablePanel? _panel;
    private UIPanel? _uiPanel;
    /// <summary>
    /// Whether the panel was open last frame, used to detect the frame it opens.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// Unscaled time at which RefreshValues next runs on its own.
    /// </summary>
    private float _nextValues;
    /// <summary>
    /// Set after the first failed value read, so only that first failure is logged for the view's
    /// lifetime.
    /// </summary>
    private bool _refreshFailed;
    /// <summary>
    /// Set when Inject threw. TickAll never updates such a view, and drops it only once its options
    /// screen is gone.
    /// </summary>
    private bool _failed;

    private MenuView(SettingsPanel settings) => _settings = settings;

    /// <summary>
    /// The cloned tab button, kept so Undo can destroy it.
    /// </summary>
    private GameObject? _tabGo;

    /// <summary>
    /// Rolls back a failed Inject. Each destroy is in its own try, so a failure on the button still
    /// lets the panel go.
    /// </summary>
    private void Undo() {
        try {
            if (_tabGo != null) UnityEngine.Object.Destroy(_tabGo);
        } catch { }
        try {
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        } catch { }
        _root = null;
    }

    // ------------------------------------------------------------ attaching

    public static void Attach(SettingsPanel settings) {
        // Matched by native pointer, since two wrapper objects can stand for the same screen. A
        // view whose screen was collected does not count, so a new screen always gets a view.
        if (settings == null || Views.Exists(v => v._settings != null
            && !v._settings.WasCollected && v._settings.Pointer == settings.Pointer)) return;
        // The view is added only after Inject, and is added either way, so TickAll's scan sees it.
        var view = new MenuView(settings);
        try {
            view.Inject();
            Views.Add(view);
        } catch (Exception e) {
            ModMenuMod.Log.Error($"couldn't add the Mods tab: {e}");
            view.Undo();
            view._failed = true;
            Views.Add(view);
        }
    }

    // Called every frame. Every two seconds, drops views whose options are gone
    // and attaches to any new options screen.
    public static void TickAll() {
        // A view whose panel went away while one of its fields was typed into lifts the pause it
        // set, before the scan can drop it.
        foreach (var view in Views)
            if (view._typing && (view._root == null || view._root.WasCollected)) view.Typing();
        // Every two seconds, dead views are pruned and new options screens looked for.
        if (Time.unscaledTime >= _nextScan) {
            _nextScan = Time.unscaledTime + 2f;
            Views.RemoveAll(v => {
                // A failed view has no root, so it is kept until its settings object itself is
                // gone. A working view is also dropped when its panel has been destroyed.
                var gone = v._settings == null || v._settings.WasCollected
                    || (!v._failed && (v._root == null || v._root.WasCollected));
                // A dropped view's selectors leave the panel and the persistent input router.
                if (gone) v.UnregisterInputs();
                return gone;
            });
            // Unity's FindObjectsOfType returns only active objects, so a screen is picked up once
            // it is shown. Attach ignores screens that already have a view.
            foreach (var settings in UnityEngine.Object.FindObjectsOfType<SettingsPanel>())
                Attach(settings);
        }

        // Runs every frame even while the tab is closed, because Update is what notices the panel
        // opening.
        foreach (var view in Views) {
            if (view._failed || view._root == null) continue;
            // One view's exception is logged and does not stop the others.
            try { view.Update(); } catch (Exception e) { ModMenuMod.Log.Warning("menu: " + e.Message); }
        }
    }

    // ------------------------------------------------------------ injection

    private void Inject() {
        // The game's live sub-panel list. The insert below adds the tab to it, so the game treats
        // it like the others.
        var tabs = _settings.subPanels;
        if (tabs == null || tabs.Count == 0) throw new InvalidOperationException("Options has no tabs");
        // The first tab supplies both the button to clone and the panel whose setting row becomes
        // the row template.
        var first = tabs[0]!;
        // Our tab goes in front of the last one.
        var last = tabs[tabs.Count - 1]!;
        // The tab button is cloned into this same parent, so whatever lays out the game's tab
        // buttons lays out this one too.
        var tabSource = first.Button!.transform.parent;

        // Our tab button, cloned from the first one.
        var buttonGo = UnityEngine.Object.Instantiate(first.Button!.gameObject, tabSource, false);
        // Cleaning happens before relabelling, so only the behaviours in Keep remain when the text
        // is set.
        buttonGo.name = "BrigadeModMenu_Button";
        _tabGo = buttonGo;
        // Taking the last button's sibling index puts the clone just before it and moves the last
        // one down by one.
        buttonGo.transform.SetSiblingIndex(last.Button!.transform.GetSiblingIndex());
        Clean(buttonGo);
        var label = buttonGo.GetComponentInChildren<TMP_Text>(true);
        if (label != null) label.text = Lang.T("Mods");
        // SelectableButton is in Keep, so Clean leaves it on the clone.
        var tab = buttonGo.GetComponent<SelectableButton>()!;

        // Our panel: a clone of the first tab's panel, stripped of its rows.
        var mainPanel = first.Panel!.transform;
        // The clone is a sibling of the first tab's panel, and stays inactive until the options
        // show it.
        var panelGo = UnityEngine.Object.Instantiate(mainPanel.gameObject, mainPanel.parent, false);
        panelGo.name = "BrigadeModMenu_Panel";
        panelGo.SetActive(false);
        // Walks backwards because DestroyImmediate removes the child at once and shifts the higher
        // indices down.
        for (var i = panelGo.transform.childCount - 1; i >= 0; i--) {
            var child = panelGo.transform.GetChild(i);
            // Keep the backdrop; drop everything that draws rows.
            if (child.GetComponent<Image>() != null && child.GetComponent<LayoutGroup>() == null) continue;
            // A child that has an Image and no LayoutGroup is treated as the backdrop and kept;
            // everything else goes.
            UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        Clean(panelGo);

        // Must be a Panel so the options can show and close it like their other tabs.
        _panel = panelGo.GetComponent<NavigateablePanel>() ?? panelGo.AddComponent<NavigateablePanel>();
        // May be null; RegisterInput then reaches only the persistent input router.
        _uiPanel = _settings.GetComponentInParent<UIPanel>();
        _root = panelGo.GetComponent<RectTransform>();
        // Sets the panel to the frame size that BuildFrame lays out against.
        _root.sizeDelta = new Vector2(Width, Height);

        // Templates come from the untouched original panel, because the clone's rows were just
        // destroyed.
        TakeTemplates(mainPanel);
        BuildFrame();

        var sub = new SettingsPanel.SubPanel { Button = tab, Panel = _panel! };
        // Insert before the last tab.
        tabs.Insert(tabs.Count - 1, sub);
        // Kept so Update can show this tab again after the panel closed while its page had the
        // focus.
        _sub = sub;
        // Runs after the insert, because LinkTab locates the tab by its position in the list.
        LinkTab(tab, tabs);

        // A click on the tab asks the options to show this sub-panel, as the game's own tabs do.
        tab.OnClicked = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(
            () => _settings.ShowSubPanel(sub)));

        var settings = _settings; // never read off a dying menu
        // When the panel closes, the options screen is told, as it is for its own sub-panels.
        _panel.OnPanelClosed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(
            () => settings.HandleSubPanelClosed()));

        // Logs which canvas got the tab and whether controller input goes through a UIPanel or
        // only through the router.
        ModMenuMod.Log.Msg($"Mods tab added to {_settings.GetComponentInParent<UnityEngine.Canvas>()?.name ?? _settings.name} (controller input via {(_uiPanel != null ? _uiPanel.name : "the input router only")})");
    }

    /// <summary>
    /// The sub-panel entry inserted into the options' tabs.
    /// </summary>
    private SettingsPanel.SubPanel? _sub;
    /// <summary>
    /// True while one of this view's text fields has focus and the UI actions it paused are still
    /// off.
    /// </summary>
    private bool _typing;
    /// <summary>
    /// Vertical pitch of list and order lines. Each line is RowHeight (90) tall, so 6 units
    /// separate neighbours.
    /// </summary>
    private const float ListRowHeight = 96f;
    /// <summary>
    /// ListPad is the inset at a line's edges. ListButtonGap is the space between a list line's
    /// buttons.
    /// </summary>
    private const float ListPad = 30f, ListButtonGap = 36f;
    /// <summary>
    /// Side of an order entry's tick box.
    /// </summary>
    private const float BoxSize = 54f;

    // Order lists: picked up with a click, moved with the stick.
    private (Row, int)? _drag, _held;

    /// <summary>
    /// Generated once per process and shared by all views, until Unity collects them.
    /// </summary>
    private static Sprite? _box, _check;
    /// <summary>
    /// Pages, titles and item counts as of the last list build; Rebuild rebuilds the mod list only
    /// when this changes.
    /// </summary>
    private string? _listKey;

    // ---------------------------------------------- opening from the other menu

    // Shows the tab whose panel name contains `panelName`.
    internal static bool OpenTab(string panelName) {
        // Only views whose options screen is active are searched. The first panel whose name
        // contains `panelName`, ignoring case, wins.
        foreach (var view in Views) {
            if (view._failed || view._settings == null || view._settings.WasCollected
                || !view._settings.gameObject.activeInHierarchy) continue;
            var subs = view._settings.subPanels;
            for (var i = 0; subs != null && i < subs.Count; i++) {
                var sub = subs[i];
                if (sub?.Panel == null
                    || sub.Panel.name.IndexOf(panelName, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // Clears the page-focus flag on every view. Otherwise a Mods tab that closes
                // because another tab is shown would be reopened by its own Update.
                foreach (var other in Views) other._focusInPage = false;
                view._settings.ShowSubPanel(sub);
                return true;
            }
        }
        return false;
    }

    // Links the new tab into its neighbours' explicit navigation.
    private static void LinkTab(SelectableButton tab, Il2CppSystem.Collections.Generic.List<SettingsPanel.SubPanel> subs) {
        // Sets the new tab to explicit up and down navigation between its list neighbours.
        // Neighbours are changed only if they already use explicit mode, since Unity reads
        // selectOnUp and selectOnDown only in that mode.
        try {
            var button = tab.GetComponent<Button>();
            var index = -1;
            for (var i = 0; i < subs.Count; i++)
                if (subs[i].Button != null && subs[i].Button.Pointer == tab.Pointer) index = i;
            if (button == null || index < 0) return;

            Button? above = index > 0 ? subs[index - 1].Button?.GetComponent<Button>() : null;
            Button? below = index < subs.Count - 1 ? subs[index + 1].Button?.GetComponent<Button>() : null;

            var nav = button.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = above;
            nav.selectOnDown = below;
            button.navigation = nav;
            if (above != null) {
                var a = above.navigation;
                if (a.mode == Navigation.Mode.Explicit) { a.selectOnDown = button; above.navigation = a; }
            }
            if (below != null) {
                var b = below.navigation;
                if (b.mode == Navigation.Mode.Explicit) { b.selectOnUp = button; below.navigation = b; }
            }
        } catch (Exception e) {
            ModMenuMod.Log.Warning("tab navigation: " + e.Message);
        }
    }

    // ---------------------------------------------- templates

    private void TakeTemplates(Transform source) {
        // A fresh inactive holder under the panel root receives every template.
        _holder = new GameObject("Templates").AddComponent<RectTransform>();
        _holder.SetParent(_root, false);
        _holder.gameObject.SetActive(false);

        // A setting row: label on the left, then a selector. It is the object
        // whose *parent* holds exactly two children.
        foreach (var selector in source.GetComponentsInChildren<Selector>(true)) {
            // A setting row is recognised by shape: the first selector whose parent has exactly
            // two children, label and selector. That parent is cloned.
            var parent = selector.transform.parent;
            if (parent == null || parent.childCount != 2) continue;
            _rowTemplate = UnityEngine.Object.Instantiate(parent.gameObject, _holder, false);
            break;
        }
        if (_rowTemplate == null) throw new InvalidOperationException("no setting row to copy");
        _rowTemplate.name = "Row";
        Clean(_rowTemplate);

        // The first text in a setting row that is not the selector's.
        _labelTemplate = null;
        // Same rule as FirstLabel: the first text not inside a selector. If the row has no such
        // text, the template stays null.
        foreach (var text in _rowTemplate.GetComponentsInChildren<TMP_Text>(true)) {
            if (text.GetComponentInParent<Selector>() != null) continue;
            _labelTemplate = text;
            break;
        }

        // Button templates from the options' own Apply and Reset buttons;
        // either stands in for the other where one is missing.
        ClickableButton? apply = null, reset = null;
        // Names are compared in lower case, and the first button of each kind is kept. A name
        // containing both "reset" and "apply" counts as reset.
        foreach (var b in _settings.GetComponentsInChildren<ClickableButton>(true)) {
            var name = b.name.ToLowerInvariant();
            if (reset == null && name.Contains("reset")) reset = b;
            else if (apply == null && name.Contains("apply")) apply = b;
        }
        // Each template falls back to the other source. With only a Reset button, both ordinary
        // and danger buttons are clones of it.
        _buttonTemplate = ButtonTemplate(apply ?? reset, "Button");
        _dangerTemplate = ButtonTemplate(reset ?? apply, "DangerButton");
    }

    /// <summary>
    /// Clones a game button into the holder and strips it. Replacing onClick with a new empty event
    /// drops the game's own listeners, so a cloned button runs only what ButtonRow adds.
    /// </summary>
    private GameObject? ButtonTemplate(ClickableButton? source, string name) {
        if (source == null) return null;
        var go = UnityEngine.Object.Instantiate(source.gameObject, _holder, false);
        go.name = name;
        Clean(go);
        var button = go.GetComponent<Button>();
        if (button != null) button.onClick = new Button.ButtonClickedEvent();
        return go;
    }

    // Removes every behaviour whose type is not listed in `Keep`. Behaviours
    // beneath a selector are left alone, the selector itself is not.
    private static void Clean(GameObject go) {
        // Includes inactive children. Types are matched by short Il2Cpp type name against Keep.
        // DestroyImmediate removes them at once, and each destroy is guarded so one failure does
        // not stop the rest.
        foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true)) {
            if (behaviour == null) continue;
            // Behaviours under a selector are skipped, but the selector object itself is still
            // checked against Keep.
            if (behaviour.TryCast<Selector>() == null && InsideSelector(behaviour.transform)) continue;
            var name = behaviour.GetIl2CppType().Name;
            if (Keep.Contains(name)) continue;
            try { UnityEngine.Object.DestroyImmediate(behaviour); } catch { }
        }
    }

    // Whether `t` or one of its parents holds a Selector.
    private static bool InsideSelector(Transform t) {
        // Walks up from `t` itself to the root.
        for (var cur = t; cur != null; cur = cur.parent)
            if (cur.GetComponent<Selector>() != null) return true;
        return false;
    }

    // ---------------------------------------------- frame

    private void BuildFrame() {
        // The list of mods on the left, with its own scroll.
        _listScroll = Scroller("List", new Vector2(Margin, -Margin), new Vector2(ListWidth, Height - 2 * Margin), 8f, 0, 10, out _listContent!);

        // A hairline between the two, full height.
        var divider = new GameObject("Divider").AddComponent<Image>();
        // The hairline sits between the list and the page columns.
        divider.rectTransform.SetParent(_root, false);
        // x = Margin + ListWidth + 50 = 680, inset 90 from top and bottom of the 1500-high frame.
        Place(divider.rectTransform, new Vector2(Margin + ListWidth + 50f, -90f), new Vector2(3f, Height - 180f));
        divider.color = new Color(1f, 1f, 1f, 0.15f);
        divider.raycastTarget = false;

        // The selected mod's page.
        var left = Margin + ListWidth + Gap;
        // The page frame starts 40 units left of its column, at 690, and pads its content 50 on
        // the left, so rows begin at 740. Its width is 2200 − 730 − 70 + 40 = 1440, with 130
        // padding on the right.
        _pageScroll = Scroller("Page", new Vector2(left - 40f, -Margin), new Vector2(Width - left - Margin + 40f, Height - 2 * Margin), RowSpacing, 50, 130, out _pageContent!);
    }

    // A masked viewport with a vertically laid-out content.
    private ScrollRect Scroller(string name, Vector2 pos, Vector2 size, float spacing, int padLeft, int padRight, out RectTransform content) {
        // Builds frame → viewport → content, and returns the content through `out` so callers can
        // parent rows to it.
        var frame = new GameObject(name).AddComponent<RectTransform>();
        frame.SetParent(_root, false);
        Place(frame, pos, size);

        // Vertical only, clamped and without inertia, so the content stops exactly at its ends.
        var scroll = frame.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        var viewport = new GameObject("Viewport").AddComponent<RectTransform>();
        viewport.SetParent(frame, false);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = viewport.offsetMax = Vector2.zero;
        // RectMask2D clips the content to the viewport. The fully transparent Image gives the
        // viewport a raycast target over empty space too.
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);

        content = new GameObject("Content").AddComponent<RectTransform>();
        content.SetParent(viewport, false);
        // The content hangs from the viewport's top and spans its width. Its height comes from the
        // ContentSizeFitter below.
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = new Vector2(1, 1);
        content.pivot = new Vector2(0.5f, 1);
        content.sizeDelta = Vector2.zero;
        // The layout controls width and height, and stretches only width, so each row's height
        // comes from its LayoutElement or preferred size.
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.padding = new RectOffset { left = padLeft, right = padRight, top = 10, bottom = 40 };
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.viewport = viewport;
        scroll.content = content;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        // For the page this is overridden to 0 every frame by MouseWheel; the mod list keeps it.
        scroll.scrollSensitivity = 60f;
        scroll.inertia = false;
        return scroll;
    }

    private static void Place(RectTransform r, Vector2 topLeft, Vector2 size) {
        // Anchors and pivot at top-left, so `topLeft` is measured down from the parent's top-left
        // corner with negative y.
        r.anchorMin = r.anchorMax = new Vector2(0, 1);
        r.pivot = new Vector2(0, 1);
        r.anchoredPosition = topLeft;
        r.sizeDelta = size;
    }

    // ---------------------------------------------- every frame

    private void Update() {
        // Whether the panel is shown in the hierarchy decides everything else this frame.
        var open = _root!.gameObject.activeInHierarchy;
        // The tab's own label follows the language.
        if (_langVersion != Lang.Version) {
            // `_langVersion` starts at -1, so the first Update always sets the tab label.
            _langVersion = Lang.Version;
            var tabLabel = _tabGo != null ? _tabGo.GetComponentInChildren<TMP_Text>(true) : null;
            if (tabLabel != null) { tabLabel.text = Lang.T("Mods"); Lang.FitFont(tabLabel); }
        }
        // While open, fonts are refitted to their boxes every half second.
        if (open && Time.unscaledTime >= _nextFit) { _nextFit = Time.unscaledTime + 0.5f; Lang.FitFonts(_root!); }

        // The menu closed while its page had the focus and the options are still
        // shown: bring our tab back.
        if (!open && _wasOpen && _focusInPage && _settings.gameObject.activeInHierarchy
            && _sub != null) {
            // The panel closed although the options screen is still up and the page had focus last
            // frame, so this view shows its own tab again.
            _settings.ShowSubPanel(_sub);
            // Read again because ShowSubPanel decides whether the panel is active. When it is,
            // `_wasOpen` is set so this frame does not count as a fresh opening.
            open = _root!.gameObject.activeInHierarchy;
            if (open) { _wasOpen = true; SelectCurrentListItem(); }
        }

        // True only on the first open frame.
        var justOpened = open && !_wasOpen;

        // A rebuild on opening or on a new `Menu.Version`. Rebuild itself decides whether the
        // list, the page or only values change.
        if (open && (justOpened || _builtVersion != Menu.Version)) Rebuild();

        if (justOpened) SelectCurrentListItem();
        _wasOpen = open;
        // While closed, the focus flag is cleared and any typing pause is lifted.
        if (!open) {
            _focusInPage = false;
            if (_typing) Typing();
            return;
        }

        if (Time.unscaledTime >= _nextValues) {
            // Rescheduled before the call, so a throwing refresh still waits another quarter
            // second.
            _nextValues = Time.unscaledTime + 0.25f;
            RefreshValues(); // ~4 Hz; values can change elsewhere
        }
        // Scrolling runs before the highlights, so these draw against this frame's content
        // position.
        MouseWheel();
        KeepSelectionVisible();
        HighlightList();
        HighlightSelection();
        HighlightLists();
        Typing();
        // An order-list failure is logged and cancels both drag and hold, so a broken move does
        // not repeat every frame.
        try { OrderInput(); } catch (Exception e) { ModMenuMod.Log.Warning("order list: " + e.Message); _drag = _held = null; }

        // Remember whether the selection is on the page.
        var curSel = EventSystem.current?.currentSelectedGameObject;
        // Recorded after this frame's input; the next frame's closed-panel check reads it.
        _focusInPage = curSel != null && curSel.transform.IsChildOf(_pageContent);
    }

    /// <summary>
    /// The selection frame, made on first need under the page viewport.
    /// </summary>
    private RectTransform? _frame;
    private bool _focusInPage;

    // A bar and a frost over the page control that has the controller's focus,
    // unless it is a selector, a cloned button or part of a list.
    private void HighlightSelection() {
        // Shown only in controller mode, for a page control that is not a selector, a cloned
        // button or inside a list or order list; those have their own highlight.
        var selected = EventSystem.current?.currentSelectedGameObject;
        var shown = !MouseMode() && selected != null && selected.transform.IsChildOf(_pageContent)
            && selected.GetComponent<Selector>() == null
            && selected.GetComponent<ClickableButton>() == null
            && !InList(selected.transform);
        // Created only when first needed, and created again if Unity destroyed it.
        if (_frame == null || _frame.WasCollected) {
            if (!shown) return;
            _frame = new GameObject("SelectionFrame").AddComponent<RectTransform>();
            // Placed under the viewport rather than the content, so the layout group ignores it.
            // As the first sibling it draws behind the content.
            _frame.SetParent(_pageScroll!.viewport, false);
            _frame.SetAsFirstSibling();
            var bg = _frame.gameObject.AddComponent<Image>();
            bg.color = new Color(1, 1, 1, 0.1f);
            bg.raycastTarget = false;
            var bar = new GameObject("Bar").AddComponent<Image>();
            bar.rectTransform.SetParent(_frame, false);
            bar.rectTransform.anchorMin = Vector2.zero;
            bar.rectTransform.anchorMax = new Vector2(0, 1);
            bar.rectTransform.pivot = new Vector2(0, 0.5f);
            bar.rectTransform.sizeDelta = new Vector2(8, 0);
            bar.color = Gold;
            bar.raycastTarget = false;
        }
        if (_frame!.gameObject.activeSelf != shown) _frame.gameObject.SetActive(shown);
        if (!shown) return;

        // The selected control's corners in the viewport's space.
        var rect = selected!.GetComponent<RectTransform>();
        // Unity's GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, in that
        // order.
        var corners = new Il2CppStructArray<Vector3>(4);
        rect.GetWorldCorners(corners);
        var viewport = _pageScroll!.viewport;
        var bottomLeft = viewport.InverseTransformPoint(corners[0]);
        var topLeft = viewport.InverseTransformPoint(corners[1]);
        var topRight = viewport.InverseTransformPoint(corners[2]);

        const float pad = 30f; // horizontal, width
        const float pady = 6f; // vertical, height
        // With centre anchors, anchoredPosition is an offset from the viewport's centre, so the
        // rect's centre is subtracted from the midpoint.
        _frame.anchorMin = _frame.anchorMax = _frame.pivot = new Vector2(0.5f, 0.5f);
        // The frame extends 30 to the left and 20 to the right of the control and 6 above and
        // below. A control spanning x 100–600 and y 20–110 gives a frame 550 wide and 102 tall.
        var left = bottomLeft.x - pad;
        var right = topRight.x + 20f;
        _frame.anchoredPosition = new Vector2((left + right) / 2f - viewport.rect.center.x, (topLeft.y + bottomLeft.y) / 2f - viewport.rect.center.y);
        _frame.sizeDelta = new Vector2(right - left, (topLeft.y - bottomLeft.y) + 2 * pady);
    }

    // Frosts the mod list entry under the mouse, or the selected one.
    private void HighlightList() {
        // In mouse mode the entry under the pointer is frosted, otherwise the selected one.
        var selected = EventSystem.current?.currentSelectedGameObject;
        var mouse = InputMouse.current;
        var overMouse = MouseMode();
        // Without a mouse the point is (-1, -1), off screen, so no entry counts as hovered.
        var point = mouse != null ? mouse.position.ReadValue() : new Vector2(-1, -1);
        foreach (var (_, button, _, background) in _items) {
            if (button == null) continue;
            var on = overMouse
                ? RectTransformUtility.RectangleContainsScreenPoint(button.GetComponent<RectTransform>(), point)
                : selected != null && selected.Pointer == button.gameObject.Pointer;
            var g = button.targetGraphic;
            // Alpha 0.08 when on, else 0. It is written only when it differs by more than 0.001,
            // so unchanged graphics are not touched every frame.
            var want = on ? 0.08f : 0f;
            if (g != null && Mathf.Abs(g.color.a - want) > 0.001f)
                g.color = new Color(1, 1, 1, want);
        }
    }

    // Which input device is in charge — the game's own notion.
    // Until the navigator exists, assume the mouse is.
    private static bool MouseMode() {
        // No navigator yet, or any exception from it, counts as mouse mode.
        try {
            return SingletonPersistent<UINavigator>.Instance == null
                || SingletonPersistent<UINavigator>.Instance!.CurrentNavigationMode == NavigationMode.Mouse;
        } catch { return true; }
    }

    /// <summary>
    /// True when `t` lies under any row's list or order-list block.
    /// </summary>
    private bool InList(Transform t) {
        foreach (var r in _rows) {
            if (r.ListHolder != null && t.IsChildOf(r.ListHolder)) return true;
            if (r.OrderHolder != null && t.IsChildOf(r.OrderHolder)) return true;
        }
        return false;
    }

    // ------------------------------------------------------------ list items

    private Row ListRow(ListItem item) {
        // Creates the block at one line's height; FillList resizes it to its entry count.
        var block = new GameObject("List").AddComponent<RectTransform>();
        block.SetParent(_pageContent, false);
        block.gameObject.AddComponent<LayoutElement>().preferredHeight = ListRowHeight;
        var row = new Row { Item = item, ListHolder = block };
        FillList(row);
        return row;
    }

    // Rebuilds a list's lines; the entries' keys tell the refresh when to
    // do it again.
    private void FillList(Row row) {
        // Clears and redraws every line of a list row from its item's current entries.
        var item = (ListItem)row.Item!;
        IList<ListEntry>? entries = null;
        // A throwing Entries callback is logged and drawn as an empty list.
        try { entries = item.Entries?.Invoke(); } catch (Exception e) { ModMenuMod.Log.Warning("list: " + e.Message); }

        // Each entry's Key() and a separator, built the same way RefreshValues builds it, so the
        // two compare equal while nothing changed.
        var key = new System.Text.StringBuilder();
        if (entries != null)
            foreach (var entry in entries)
                key.Append((entry as ListEntry)?.Key()).Append('\u0002');
        row.ListKey = key.ToString();
        // Children are deactivated before Destroy, which Unity defers to the end of the frame.
        // Otherwise the old lines would still draw and take input this frame.
        for (var i = row.ListHolder!.childCount - 1; i >= 0; i--) {
            var child = row.ListHolder.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
        row.ListLines.Clear();

        var count = entries != null ? entries.Count : 0;
        // At least one line of height, so an empty list still has room for its hint. Three entries
        // give 3 × 96 = 288.
        var rows = Math.Max(1, count);
        row.ListHolder.GetComponent<LayoutElement>().preferredHeight = rows * ListRowHeight;

        if (count == 0) {
            var line = Line(row.ListHolder, 0, out _);
            var hint = Text(line, "Empty", 42f);
            // A null Empty callback, or one returning null, shows no hint.
            hint.text = item.Empty?.Invoke() ?? "";
            hint.color = new Color(1, 1, 1, 0.45f);
            Inset(hint.rectTransform, 30f, 30f);
            return;
        }

        for (var i = 0; i < count; i++) {
            // An element that is not a ListEntry is drawn as a blank entry with no buttons.
            var entry = (entries![i] as ListEntry) ?? new ListEntry("", Array.Empty<MenuButton>());
            var line = Line(row.ListHolder, i, out var bg);
            var lineRow = new ListLine { Background = bg, Even = i % 2 == 0 };

            // Buttons sit to the right, the text fills what is left. Built
            // right to left, then put back in their own order.
            var edge = ListPad;
            // Buttons are placed from the right edge inward, each as wide as its text plus 24.
            // With texts 100 and 150 wide, the right one sits at −30 and is 174 wide, the left one
            // at −240 and 124 wide, and `edge` ends at 400.
            var labelled = new List<(TMP_Text, Button)>();
            for (var b = entry.Buttons.Length - 1; b >= 0; b--) {
                var spec = entry.Buttons[b];
                var label = Text(line, "Button", 42f);
                label.text = spec.Text?.Invoke() ?? "";
                label.alignment = TextAlignmentOptions.Center;
                float width = label.GetPreferredValues(label.text).x + 24f;
                label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                label.rectTransform.pivot = new Vector2(1f, 0.5f);
                label.rectTransform.sizeDelta = new Vector2(width, 80f);
                label.rectTransform.anchoredPosition = new Vector2(-edge, 0);
                edge += width + ListButtonGap;
                // Insert at 0 turns the right-to-left build back into left-to-right order, which
                // navigation follows. Danger buttons are tinted red instead of gold.
                labelled.Insert(0, (label, TextButton(label, spec.Danger ? new Color(1f, 0.45f, 0.4f, 1) : Gold, () => Click(spec))));
            }
            foreach (var (_, button) in labelled) lineRow.Buttons.Add(button);

            var text = Text(line, "Text", 44f);
            // A note is added after the text, dimmed and at 75% size, using TextMeshPro rich-text
            // tags.
            text.text = string.IsNullOrEmpty(entry.Note) ? entry.Text : $"{entry.Text}   <alpha=#80><size=75%>({entry.Note})</size>";
            text.richText = true;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // The text fills the line from the left pad up to the left of the leftmost button.
            Inset(text.rectTransform, ListPad, edge);

            row.ListLines.Add(lineRow);
        }
    }

    /// <summary>
    /// Lines are stacked by hand at −index × 96 and are 90 tall. The alternating 0.05 and 0.02
    /// alpha matches the resting values in HighlightLists.
    /// </summary>
    private static RectTransform Line(RectTransform holder, int index, out Image background) {
        var r = new GameObject("Line" + index).AddComponent<RectTransform>();
        r.SetParent(holder, false);
        r.anchorMin = new Vector2(0f, 1); r.anchorMax = new Vector2(1f, 1); r.pivot = new Vector2(0.5f, 1);
        r.sizeDelta = new Vector2(0, RowHeight);
        r.anchoredPosition = new Vector2(0, -index * ListRowHeight);
        background = r.gameObject.AddComponent<Image>();
        background.color = new Color(1, 1, 1, index % 2 == 0 ? 0.05f : 0.02f);
        background.raycastTarget = false;
        return r;
    }

    /// <summary>
    /// Stretches `r` over its parent, keeping `left` and `right` units clear on each side.
    /// </summary>
    private static void Inset(RectTransform r, float left, float right) {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.pivot = new Vector2(0f, 0.5f);
        r.offsetMin = new Vector2(left, 0);
        r.offsetMax = new Vector2(-right, 0);
    }

    /// <summary>
    /// Makes the text its own button. Its base colour is white because Unity's ColorTint multiplies
    /// the graphic's colour: idle it shows `color`, highlighted or selected white, pressed light
    /// grey.
    /// </summary>
    private static Button TextButton(TMP_Text text, Color color, Action onClick) {
        text.color = Color.white;
        text.raycastTarget = true;
        var button = text.gameObject.AddComponent<Button>();
        button.targetGraphic = text;
        button.transition = Selectable.Transition.ColorTint;
        var tint = button.colors;
        tint.normalColor = color;
        tint.highlightedColor = tint.selectedColor = Color.white;
        tint.pressedColor = new Color(0.8f, 0.8f, 0.8f);
        tint.colorMultiplier = 1f;
        tint.fadeDuration = 0.05f;
        button.colors = tint;
        button.onClick.AddListener((UnityAction)onClick);
        return button;
    }

    // Frosts and marks the focused line of order lists and lists.
    private void HighlightLists() {
        // Resting, focused and grabbed lines get alpha 0.05 or 0.02, then 0.14, then 0.22. Focus
        // is only shown outside mouse mode, except for a held entry.
        var selected = EventSystem.current?.currentSelectedGameObject;
        var mouse = MouseMode();
        foreach (var row in _rows) {
            // Entry's background, with a bar at its left edge.
            for (var i = 0; row.OrderHolder != null && i < row.OrderLines.Count; i++) {
                var line = row.OrderLines[i];
                // The held entry, from PickUp, counts as focused even when the selection is
                // elsewhere.
                var grabbing = _held.HasValue && _held.Value.Item1 == row && _held.Value.Item2 == i;
                var focused = grabbing || (!mouse && selected != null
                    && (line.Box!.gameObject.Pointer == selected.Pointer || line.Grab!.gameObject.Pointer == selected.Pointer));
                var alpha = grabbing ? 0.22f : focused ? 0.14f : line.Even ? 0.05f : 0.02f;
                if (Mathf.Abs(line.Background!.color.a - alpha) > 0.001f) line.Background.color = new Color(1, 1, 1, alpha);

                // Order lines keep their bar in a field. List lines below look theirs up by the
                // name "Bar" under the background.
                if (focused && line.Bar == null) {
                    line.Bar = new GameObject("Bar").AddComponent<Image>();
                    line.Bar.rectTransform.SetParent(line.Background.transform, false);
                    line.Bar.rectTransform.anchorMin = Vector2.zero;
                    line.Bar.rectTransform.anchorMax = new Vector2(0f, 1f);
                    line.Bar.rectTransform.pivot = new Vector2(0f, 0.5f);
                    line.Bar.rectTransform.sizeDelta = new Vector2(8f, 0);
                    line.Bar.color = Gold;
                    line.Bar.raycastTarget = false;
                } else if (line.Bar != null && line.Bar.gameObject.activeSelf != focused) {
                    line.Bar.gameObject.SetActive(focused);
                }
            }

            // List lines, with the same bar.
            foreach (var line in row.ListLines) {
                var focused = !mouse && selected != null && line.Buttons.Exists(
                    b => b != null && b.gameObject.Pointer == selected.Pointer);
                var alpha = focused ? 0.14f : line.Even ? 0.05f : 0.02f;
                if (line.Background != null && Mathf.Abs(line.Background.color.a - alpha) > 0.001f)
                    line.Background.color = new Color(1, 1, 1, alpha);
                var bar = line.Background != null ? line.Background.transform.Find("Bar") : null;
                if (focused && bar == null) {
                    var newBar = new GameObject("Bar").AddComponent<Image>();
                    newBar.rectTransform.SetParent(line.Background!.transform, false);
                    newBar.rectTransform.anchorMin = Vector2.zero;
                    newBar.rectTransform.anchorMax = new Vector2(0f, 1f);
                    newBar.rectTransform.pivot = new Vector2(0f, 0.5f);
                    newBar.rectTransform.sizeDelta = new Vector2(8f, 0);
                    newBar.color = Gold;
                    newBar.raycastTarget = false;
                } else if (bar != null && bar.gameObject.activeSelf != focused) {
                    bar.gameObject.SetActive(focused);
                }
            }
        }
    }

    // Selects the current page's entry in the mod list.
    private void SelectCurrentListItem() {
        // Selects through the game's navigator so it tracks the change, and falls back to the
        // EventSystem if that throws.
        var index = _items.FindIndex(i => i.Page == _current);
        var button = index >= 0 ? _items[index].Button : null;
        if (button == null) return;
        try {
            SingletonPersistent<UINavigator>.Instance?.SetSelected(button.gameObject);
        } catch { EventSystem.current?.SetSelectedGameObject(button.gameObject); }
    }

    // ------------------------------------------------------ text entry

    private Row TextRow(TextItem item) {
        // A label on the left 45% and an input box from 48% to the right edge.
        var block = new GameObject("TextField").AddComponent<RectTransform>();
        block.SetParent(_pageContent, false);
        block.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
        var row = new Row { Item = item };

        var label = Text(block, "Label", 46f);
        label.rectTransform.anchorMin = new Vector2(0f, 0f);
        label.rectTransform.anchorMax = new Vector2(0.45f, 1f); // the left 45%
        label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
        row.Label = label;

        // The box on the right, clipping what is longer than it.
        var box = new GameObject("Box").AddComponent<Image>();
        box.rectTransform.SetParent(block, false);
        box.rectTransform.anchorMin = new Vector2(0.48f, 0.05f);
        box.rectTransform.anchorMax = new Vector2(1f, 0.95f);
        box.rectTransform.offsetMin = box.rectTransform.offsetMax = Vector2.zero;
        box.color = new Color(0f, 0f, 0f, 0.35f);

        // The field's underline sits on the box, not on the row.
        var line = new GameObject("Line").AddComponent<Image>();
        line.rectTransform.SetParent(box.rectTransform, false);
        line.rectTransform.anchorMin = Vector2.zero;
        line.rectTransform.anchorMax = new Vector2(1, 0);
        line.rectTransform.pivot = new Vector2(0.5f, 0f);
        line.rectTransform.sizeDelta = new Vector2(0, 3);
        line.color = new Color(1f, 1f, 1f, 0.2f);
        line.raycastTarget = false;

        // The text area is inset 24 by 4 inside the box, and its RectMask2D clips text longer than
        // the box.
        var area = new GameObject("Text Area").AddComponent<RectTransform>();
        area.SetParent(box.rectTransform, false);
        area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one;
        area.offsetMin = new Vector2(24f, 4f); area.offsetMax = new Vector2(-24f, -4f);
        area.gameObject.AddComponent<RectMask2D>();

        var value = Text(area, "Text", 44f);
        Inset(value.rectTransform, 0, 0);

        // The input field is added after all its parts exist, and they are assigned to it below.
        var input = box.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = area;
        input.textComponent = value;
        input.fontAsset = value.font;
        input.pointSize = value.fontSize;
        input.lineType = TMP_InputField.LineType.SingleLine;
        var nav = input.navigation;
        // Navigation None keeps arrow keys inside the field instead of moving the UI selection.
        nav.mode = Navigation.Mode.None;
        input.navigation = nav;
        // A MaxLength below 1 becomes a limit of 1 character.
        input.characterLimit = Math.Max(1, item.MaxLength);
        input.richText = false;
        input.restoreOriginalTextOnEscape = true;
        input.caretColor = Gold;
        input.customCaretColor = true;
        input.caretWidth = 3;
        input.selectionColor = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
        input.targetGraphic = box;
        input.text = item.Get?.Invoke() ?? "";

        // The value reaches the item only when editing ends; a throwing setter is logged.
        input.onEndEdit.AddListener((UnityAction<string>)new Action<string>(entered => {
            try { item.Set?.Invoke(entered); }
            catch (Exception e) { ModMenuMod.Log.Warning("text: " + e.Message); }
        }));
        input.caretBlinkRate = 0.85f;
        // Disabling and re-enabling runs the field's OnDisable and OnEnable again, now that its
        // viewport and text component are set.
        input.enabled = false;
        input.enabled = true;

        row.Input = input;
        return row;
    }

    /// <summary>
    /// UI actions left enabled while typing, so the pointer keeps working.
    /// </summary>
    private static readonly string[] PointerActions = { "Point", "Click", "RightClick", "MiddleClick", "ScrollWheel", "TrackedDevicePosition", "TrackedDeviceOrientation" };
    /// <summary>
    /// Exactly the actions this view disabled, so only those are enabled again.
    /// </summary>
    private readonly List<InputAction> _pausedActions = new();

    // A typing field owns the keyboard: while one is focused the UI actions
    // are disabled — except the pointer's — and the game's key bindings are
    // suspended, so nothing reacts to the keys being typed.
    private void Typing() {
        // Also colours each field's underline gold while it has focus. With no live fields
        // `typing` is false, which is how TickAll lifts the pause for a vanished panel.
        var typing = false;
        foreach (var row in _rows) {
            if (row.Input == null || row.Input.WasCollected) continue;
            var focused = !row.Input.WasCollected && row.Input.isFocused;
            typing |= focused;
            if (row.Input.transform.Find("Line")?.GetComponent<Image>() is { } line) {
                line.color = focused ? Gold : new Color(1f, 1f, 1f, 0.2f);
            }
        }
        // Acts only when the focus state flips, so actions are disabled once and restored once.
        if (typing == _typing) return;
        _typing = typing;
        Keybinds.Suspended = typing; // in-game actions off while typing
        if (typing) {
            // Every loaded InputActionAsset whose "UI" map is enabled. Passing false makes
            // FindActionMap return null instead of throwing when the map is missing.
            foreach (var asset in Resources.FindObjectsOfTypeAll<InputActionAsset>()) {
                var map = asset?.FindActionMap("UI", false);
                if (map == null || !map.enabled) continue;
                var actions = map.actions;
                for (var i = 0; i < actions.Count; i++) {
                    var action = actions[i];
                    if (action == null || !action.enabled) continue;
                    if (Array.IndexOf(PointerActions, action.name) >= 0) continue;
                    action.Disable();
                    _pausedActions.Add(action);
                }
            }
        } else {
            foreach (var action in _pausedActions) { try { action?.Enable(); } catch { } }
            _pausedActions.Clear();
        }
    }

    // ------------------------------------------------------ order list

    // Every entry's text and state, in order: rebuild on any change.
    private static string OrderKeyOf(OrderItem item) {
        // A throwing Entries callback yields an empty key. Each entry adds its text, then + for on
        // or - for off, then a separator.
        IList<OrderEntry>? rows = null;
        try { rows = item.Entries?.Invoke(); } catch { }
        var key = new System.Text.StringBuilder();
        if (rows != null)
            foreach (var entry in rows) key.Append(entry?.Text).Append(entry != null && entry.On ? '+' : '-').Append('\u0002');
        return key.ToString();
    }

    private Row OrderRow(OrderItem item) {
        // Starts at one line's height; FillOrder resizes it.
        var block = new GameObject("OrderList").AddComponent<RectTransform>();
        block.SetParent(_pageContent, false);
        block.gameObject.AddComponent<LayoutElement>().preferredHeight = ListRowHeight;
        var row = new Row { Item = item, OrderHolder = block };
        FillOrder(row);
        return row;
    }

    /// <summary>
    /// Rebuilds an order list's lines with a tick box, a label, a grab area and a grip glyph per
    /// entry.
    /// </summary>
    private void FillOrder(Row row) {
        var item = (OrderItem)row.Item!;
        IList<OrderEntry>? entries = null;
        try { entries = item.Entries?.Invoke(); } catch (Exception e) { ModMenuMod.Log.Warning("order list: " + e.Message); }

        // The key the refresh compares against.
        row.OrderKey = OrderKeyOf(item);
        // Old lines are deactivated before the deferred Destroy, as in FillList.
        for (var i = row.OrderHolder!.childCount - 1; i >= 0; i--) {
            var child = row.OrderHolder.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
        row.OrderLines.Clear();

        var count = entries != null ? entries.Count : 0;
        var rows = Math.Max(1, count);
        row.OrderHolder.GetComponent<LayoutElement>().preferredHeight = rows * ListRowHeight;

        for (var i = 0; i < count; i++) {
            // A non-OrderEntry element is drawn as an unticked blank entry.
            var entry = entries![i] as OrderEntry ?? new OrderEntry("", false);
            // Copied per iteration so each click handler keeps its own line index.
            var index = i;
            var line = Line(row.OrderHolder, i, out var bg);
            var lineRow = new OrderLine { Background = bg, Even = i % 2 == 0 };

            // The box and its tick, at the line's left.
            var box = new GameObject("Box").AddComponent<Image>();
            box.rectTransform.SetParent(line, false);
            box.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            box.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            box.rectTransform.pivot = new Vector2(0f, 0.5f);
            box.rectTransform.sizeDelta = new Vector2(BoxSize, BoxSize);
            box.rectTransform.anchoredPosition = new Vector2(ListPad, 0);
            box.sprite = BoxSprite();
            lineRow.Box = box.gameObject.AddComponent<Button>();
            lineRow.Box.targetGraphic = box;
            var tint = lineRow.Box.colors;
            tint.normalColor = Dim;
            tint.highlightedColor = tint.selectedColor = Gold;
            tint.pressedColor = Color.white;
            tint.colorMultiplier = 1f;
            tint.fadeDuration = 0.05f;
            lineRow.Box.colors = tint;
            // Clicking the box toggles that entry through Tick.
            lineRow.Box.onClick.AddListener((UnityAction)new Action(() => Tick(row, index)));

            var check = new GameObject("Check").AddComponent<Image>();
            check.rectTransform.SetParent(box.rectTransform, false);
            check.rectTransform.anchorMin = Vector2.zero;
            check.rectTransform.anchorMax = Vector2.one;
            check.rectTransform.offsetMin = new Vector2(8f, 8f);
            check.rectTransform.offsetMax = new Vector2(-8f, -8f);
            check.sprite = CheckSprite();
            check.color = Gold;
            check.raycastTarget = false;
            check.enabled = entry.On;
            lineRow.Check = check;

            var text = Text(line, "Text", 44f);
            text.text = entry.Text;
            text.color = entry.On ? Color.white : Dim;
            text.overflowMode = TextOverflowModes.Ellipsis;
            // The label starts right of the box, at 30 + 54 + 30 = 114, and keeps 100 clear on the
            // right for the grip.
            Inset(text.rectTransform, ListPad + BoxSize + 30f, 100f);
            lineRow.Label = text;

            // Grab area: the line right of the box.
            var grab = new GameObject("Grab").AddComponent<Image>();
            grab.rectTransform.SetParent(line, false);
            // The transparent grab image spans from 104 to the line's right edge, so it still
            // catches clicks and drags. It has no transition; HighlightLists draws its highlight.
            Inset(grab.rectTransform, ListPad + BoxSize + 20f, 0);
            grab.color = new Color(1, 1, 1, 0f);
            lineRow.Grab = grab.gameObject.AddComponent<Button>();
            lineRow.Grab.targetGraphic = grab;
            lineRow.Grab.transition = Selectable.Transition.None;
            // Clicking the grab picks the entry up or drops it in controller mode; in mouse mode
            // PickUp does nothing.
            lineRow.Grab.onClick.AddListener((UnityAction)new Action(() => PickUp(row, index)));
            var gripText = Text(line, "Grip", 50f);
            gripText.text = "\u2261"; // ≡
            gripText.color = Dim;
            gripText.alignment = TextAlignmentOptions.MidlineRight;
            Inset(gripText.rectTransform, 0, ListPad);

            row.OrderLines.Add(lineRow);
        }
    }

    /// <summary>
    /// Re-reads the entries so `index` is checked against the current list, then sets the opposite
    /// of its current state. The list is rebuilt and the box on the same line, or the last line,
    /// selected again.
    /// </summary>
    private void Tick(Row row, int index) {
        var item = (OrderItem)row.Item!;
        try {
            var entries = item.Entries?.Invoke();
            if (entries == null || index >= entries.Count) return;
            item.SetOn?.Invoke(index, !entries[index]!.On);
        } catch (Exception e) { ModMenuMod.Log.Warning("order list: " + e.Message); }
        // Rebuild the list and keep the selection on the same line.
        Refill(row, row.OrderLines[Math.Min(index, row.OrderLines.Count - 1)].Box!);
    }

    // Grabbed entries follow the controller's selection until dropped.
    private void PickUp(Row row, int index) {
        // Clicking the held entry's grab again drops it. Clicking another entry's grab holds that
        // one instead.
        if (MouseMode()) return; // a mouse moves them by dragging
        _held = _held.HasValue && _held.Value.Item1 == row && _held.Value.Item2 == index
            ? null : (row, index);
    }

    // Moves an entry from one position to another.
    private void Move(Row row, int from, int to) {
        // Equal positions do nothing; an exception from the item's Move callback is logged.
        if (from == to) return;
        try { ((OrderItem)row.Item!).Move?.Invoke(from, to); }
        catch (Exception e) { ModMenuMod.Log.Warning("order list: " + e.Message); }
    }

    // Rebuilds an order list, then selects the same line's box, or its grab.
    private void Refill(Row row, Selectable select, int? lineIndex = null, bool grab = false) {
        // Without an explicit index, the line is found among the old lines before FillOrder
        // destroys them. Navigation is relinked because every control is new, and nothing is
        // selected in mouse mode.
        var index = lineIndex ?? row.OrderLines.FindIndex(l => l.Box == select || l.Grab == select);
        FillOrder(row);
        LinkNavigation();
        if (index < 0 || index >= row.OrderLines.Count || MouseMode()) return;
        var next = grab ? row.OrderLines[index].Grab! : row.OrderLines[index].Box!;
        try {
            SingletonPersistent<UINavigator>.Instance?.SetSelected(next.gameObject);
        } catch { EventSystem.current?.SetSelectedGameObject(next.gameObject); }
    }

    /// <summary>
    /// Handles both ways of reordering, then colours every order label. Only one entry moves per
    /// frame.
    /// </summary>
    private void OrderInput() {
        // Mouse: press on an entry's grab area and drag it.
        var mouse = InputMouse.current;
        if (mouse != null && MouseMode()) {
            var point = mouse.position.ReadValue();
            // On the press frame the grab under the pointer starts a drag; if several contain the
            // point, the last one wins.
            if (!_drag.HasValue && mouse.leftButton.wasPressedThisFrame) {
                foreach (var row in _rows) {
                    for (var i = 0; row.OrderHolder != null && i < row.OrderLines.Count; i++) {
                        if (RectTransformUtility.RectangleContainsScreenPoint(
                            row.OrderLines[i].Grab!.GetComponent<RectTransform>(), point))
                            _drag = (row, i);
                    }
                }
            } else if (_drag.HasValue && mouse.leftButton.isPressed) {
                var (row, from) = _drag.Value;
                for (var i = 0; i < row.OrderLines.Count; i++) {
                    if (i == from) continue;
                    var corners = new Il2CppStructArray<Vector3>(4);
                    row.OrderLines[i].Background!.rectTransform.GetWorldCorners(corners);
                    if (point.y > corners[0].y && point.y < corners[1].y) {
                        Move(row, from, i);
                        _drag = (row, i);
                        // No control is passed; the explicit index tells Refill which line to use.
                        Refill(row, null!, i);
                        break;
                    }
                }
            } else if (_drag.HasValue) _drag = null;
        } else _drag = null;

        // Keyboard and controllers: a held entry moves to the grab the
        // selection went to.
        if (_held.HasValue) {
            // A held entry follows the selection. When the selection reaches another grab, the
            // entry moves there and that grab is selected. Leaving the grabs, switching to the
            // mouse or hiding the list drops it.
            var (row, index) = _held.Value;
            var selected = EventSystem.current?.currentSelectedGameObject;
            var now = selected == null ? -1 : row.OrderLines.FindIndex(l => l.Grab != null && l.Grab.gameObject.Pointer == selected.Pointer);
            if (MouseMode() || now < 0 || !row.OrderHolder!.gameObject.activeInHierarchy) _held = null;
            else if (now != index) {
                Move(row, index, now);
                _held = (row, now);
                Refill(row, null!, now, grab: true);
            }
        }

        // The moving entry's own label takes the highlight colour; the others keep their ticked
        // or unticked colour.
        foreach (var row in _rows)
            for (var i = 0; row.OrderHolder != null && i < row.OrderLines.Count; i++) {
                // The entry being dragged or held shows gold; the rest are white when ticked and
                // dim when not.
                var moving = (_drag.HasValue && _drag.Value.Item1 == row && _drag.Value.Item2 == i)
                          || (_held.HasValue && _held.Value.Item1 == row && _held.Value.Item2 == i);
                var label = row.OrderLines[i].Label;
                if (label != null) label.color = moving ? Gold : row.OrderLines[i].Check?.enabled == true ? Color.white : Dim;
            }
    }

    // ------------------------------------------------------ generated sprites

    // Each sprite is made once and shared.
    private static Sprite BoxSprite() {
        // A 64×64 outline of a rounded square, traced by signed distance: q is negative inside the
        // shape and positive outside.
        if (_box != null && !_box.WasCollected) return _box;
        var px = new Color32[64 * 64];
        // A rounded square outline: centre, half size, corner radius, thickness.
        float c = 31.5f, half = 30f, r = 10f, t = 4f;
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++) {
                var dx = Mathf.Abs(x - c) - (half - r);
                var dy = Mathf.Abs(y - c) - (half - r);
                var q = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                // Opaque within `t` inside the edge.
                var a = Mathf.Clamp01(0.5f - q) * Mathf.Clamp01(q + t + 0.5f);
                // Pixels 0–4 inside the edge are opaque, and both edges fade over about a pixel.
                // At the edge itself, q = 0 gives 0.5 × 1 = 0.5, while at the centre q ≈ −30 gives
                // 0.
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        _box = MakeSprite(px, 64);
        return _box;
    }

    /// <summary>
    /// Draws a tick as two joined segments. Each pixel's distance to the nearer segment, minus 4.5,
    /// gives its alpha: a pixel on the line gets 1, and one 5 units away gets 0.
    /// </summary>
    private static Sprite CheckSprite() {
        if (_check != null && !_check.WasCollected) return _check;
        var px = new Color32[64 * 64];
        var a = new Vector2(10, 32); var b = new Vector2(26, 14); var c = new Vector2(54, 50);
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++) {
                var p = new Vector2(x, y);
                var d = Mathf.Min(Segment(p, a, b), Segment(p, b, c)) - 4.5f; // ≈9px thick, round
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - d) * 255));
            }
        _check = MakeSprite(px, 64);
        return _check;
    }

    /// <summary>
    /// Distance from p to segment a–b. The projection factor is clamped to 0–1 so points past the
    /// ends measure to the endpoints.
    /// </summary>
    private static float Segment(Vector2 p, Vector2 a, Vector2 b) {
        var ab = b - a;
        var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return (p - (a + ab * t)).magnitude;
    }

    private static Sprite MakeSprite(Color32[] px, int n) {
        // HideAndDontSave keeps the texture out of the hierarchy and out of unused-asset
        // unloading; the sprite below is flagged the same way.
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.SetPixels32(px);
        tex.Apply();
        // Pivot in the centre, 100 pixels per unit.
        var sprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // ------------------------------------------------------------ pages

    private List<Page> _pages = new();
    /// <summary>
    /// One entry per listed page, in the same order as `_pages`. The bar and label mark the page
    /// shown, and the button selects it.
    /// </summary>
    private readonly List<(Page Page, Button Button, TMP_Text Label, Image Bar)> _items = new();
    private readonly List<Row> _rows = new();
    private readonly List<IUIInputReceiver> _receivers = new(); // keep the proxies alive
    private Page? _current;
    /// <summary>
    /// -1 forces the first Rebuild to build the page.
    /// </summary>
    private int _builtVersion = -1;
    private int _langVersion = -1;
    /// <summary>
    /// Static, so the last chosen page is shown again by any view and after a rebuild.
    /// </summary>
    private static string? _selectedId;
    /// <summary>
    /// Unscaled time of the next font refit.
    /// </summary>
    private float _nextFit;

    /// <summary>
    /// Collects the pages, rebuilds the mod list when its key changed, and shows the chosen page.
    /// When only values could have changed, it just refreshes them.
    /// </summary>
    private void Rebuild() {
        var changed = _builtVersion != Menu.Version;
        _builtVersion = Menu.Version;

        var pages = new List<Page>();
        foreach (var page in Menu.Pages) {
            // Registered pages without items are left out; automatic pages are added as they come.
            if (page.Items.Count > 0) pages.Add(page);
        }
        try { pages.AddRange(Settings.AutoPages()); }
        catch (Exception e) { ModMenuMod.Log.Warning("automatic pages: " + e.Message); }
        // Sorted by title, case-insensitively, in the current culture.
        pages.Sort((a, b) => String.Compare(Title(a), Title(b), StringComparison.CurrentCultureIgnoreCase));

        // The list is rebuilt only when its pages or their titles change.
        var key = new System.Text.StringBuilder();
        // Each page adds id=title:count|, so a renamed page or one whose item count changes
        // rebuilds the list.
        foreach (var page in pages) key.Append(page.Id).Append('=').Append(Title(page)).Append(':').Append(page.Items.Count).Append('|');
        var listChanged = key.ToString() != _listKey;
        if (listChanged) {
            _listKey = key.ToString();
            _pages = pages;
            for (var i = _listContent!.childCount - 1; i >= 0; i--) {
                var child = _listContent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
            _items.Clear();
            foreach (var page in _pages) _items.Add(ListItem(page));
            if (_pages.Count == 0) {
                var none = Text(_listContent, "None", 44f);
                none.text = Lang.T("No mods with settings.");
                none.color = Dim;
            }
        }

        // The page last chosen in any view if it is still listed, else the first page, else none.
        var selected = _pages.Find(p => p.Id == _selectedId) ?? (_pages.Count > 0 ? _pages[0] : null);
        // The page is rebuilt when the list changed, the menu version moved, the chosen page
        // differs or nothing is built yet.
        if (listChanged || changed || selected != _current || _rows.Count == 0) {
            ShowPage(selected);
            return;
        }
        // Everything still in place: only re-read current values.
        RefreshValues();
    }

    /// <summary>
    /// A null or throwing Title callback falls back to the page's id.
    /// </summary>
    private static string Title(Page p) { try { return p.Title() ?? p.Id; } catch { return p.Id; } }

    // A row of the list; its bar marks the page shown.
    private (Page, Button, TMP_Text, Image) ListItem(Page page) {
        // Each entry is a transparent button with a gold bar and a label.
        var block = new GameObject("Mod").AddComponent<RectTransform>();
        block.SetParent(_listContent, false);
        block.gameObject.AddComponent<LayoutElement>().preferredHeight = ItemHeight;
        var bg = block.gameObject.AddComponent<Image>();
        bg.color = new Color(1, 1, 1, 0);
        var button = block.gameObject.AddComponent<Button>();
        button.targetGraphic = bg;
        button.transition = Selectable.Transition.None; // HighlightList shows hover and focus
        // Shows the page and moves the selection to its first control, unless the mouse is in use.
        button.onClick.AddListener((UnityAction)new Action(() => { ShowPage(page); SelectFirstSetting(); }));

        var bar = new GameObject("Bar").AddComponent<Image>();
        bar.rectTransform.SetParent(block, false);
        bar.rectTransform.anchorMin = new Vector2(0, 0.15f);
        bar.rectTransform.anchorMax = new Vector2(0, 0.85f);
        bar.rectTransform.pivot = new Vector2(0, 0.5f);
        bar.rectTransform.sizeDelta = new Vector2(8, 0);
        bar.color = Gold;
        bar.raycastTarget = false;

        var label = Text(block, "Label", 46f);
        label.text = Title(page);
        label.overflowMode = TextOverflowModes.Ellipsis;
        var r = label.rectTransform;
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(34, 0);
        r.offsetMax = new Vector2(-10, 0);
        return (page, button, label, bar);
    }

    private void ShowPage(Page? page) {
        // `_selectedId` is static and changes only for a real page, so showing nothing keeps the
        // last choice.
        _current = page;
        if (page != null) _selectedId = page.Id;
        foreach (var (itemPage, _, label, bar) in _items) {
            var on = itemPage == page;
            label.color = on ? Gold : Color.white;
            bar.enabled = on;
        }
        BuildPage();
        // Each new page starts scrolled to the top.
        _pageContent!.anchoredPosition = Vector2.zero;
        LinkNavigation();
        var selected = _items.Find(i => i.Page == page);
        // The panel's first selection becomes this page's list entry. When no entry matches, Find
        // returns an empty tuple and it is cleared.
        if (_panel != null) _panel.firstSelected = selected.Button != null ? selected.Button.gameObject : null;
    }

    private void BuildPage() {
        // Tears down the old page, then builds a title and one row per item.
        for (var i = _pageContent!.childCount - 1; i >= 0; i--) {
            var child = _pageContent.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
        // The old selectors' input proxies go with their rows.
        UnregisterInputs();
        _rows.Clear();
        if (_current == null) return;

        var header = Text(_pageContent, "Title", 70f);
        header.text = Title(_current);
        header.gameObject.AddComponent<LayoutElement>().preferredHeight = 110;

        foreach (var item in _current.Items) {
            // One failing item is logged and skipped; the rest of the page still builds.
            try { BuildRow(item); }
            catch (Exception e) { ModMenuMod.Log.Warning($"{_current.Id}: a row failed: {e.Message}"); }
        }
        RefreshValues();
        // The layout is forced first so FitResets measures final positions.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_pageContent);
        FitResets();
    }

    // Moves any selector whose reset button sticks out past the page's mask
    // back to the left.
    private void FitResets() {
        // The clip is the nearest masked ancestor of the content, which is normally the viewport
        // with its RectMask2D.
        Transform limit = _pageContent!.parent;
        for (var t = _pageContent.parent; t != null; t = t.parent) {
            if (t.GetComponent<RectMask2D>() != null || t.GetComponent<Mask>() != null) { limit = t; break; }
        }
        var frame = limit != null ? limit.TryCast<RectTransform>() : null;
        if (frame == null) return;
        var corners = new Il2CppStructArray<Vector3>(4);
        frame.GetWorldCorners(corners);
        var right = corners[2].x; // world space, so nesting under scalers does not matter
        foreach (var row in _rows) {
            if (row.Reset == null || row.SelectorRect == null) continue;
            row.Reset.GetComponent<RectTransform>().GetWorldCorners(corners);
            var parentScale = Mathf.Max(0.0001f, row.SelectorRect.parent.lossyScale.x);
            // World overflow divided by the parent's scale gives local units, plus a 16-unit
            // margin. An icon ending at world x 1010 against a mask edge at 1000, at scale 0.5,
            // moves the selector left by 10 / 0.5 + 16 = 36.
            var over = (corners[2].x - right) / parentScale + 16f;
            if (over > 0f) row.SelectorRect.anchoredPosition -= new Vector2(over, 0);
        }
    }

    // ---------------------------------------------- rows

    private void BuildRow(Item item) {
        // Each item type becomes its own kind of row. ButtonRow adds one row per button itself,
        // and header and note rows only carry a label.
        switch (item) {
            case HeaderItem header: {
                var text = Text(_pageContent!, "Header", 46f);
                text.fontStyle |= FontStyles.Bold;
                text.color = Gold;
                text.characterSpacing = 4f;
                text.alignment = TextAlignmentOptions.BottomLeft;
                // The header's text sits at the bottom of its row.
                text.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
                _rows.Add(new Row { Item = item, Label = text });
                break;
            }
            case NoteItem: {
                var note = Text(_pageContent!, "Note", 38f);
                note.color = Dim;
                // Notes wrap and have no LayoutElement, so their height follows the text's
                // preferred height.
                note.textWrappingMode = TextWrappingModes.Normal;
                note.alignment = TextAlignmentOptions.TopLeft;
                _rows.Add(new Row { Item = item, Label = note });
                break;
            }
            case OptionItem option: _rows.Add(OptionRow(option)); break;
            case ButtonItem buttons: ButtonRow(buttons); break;
            case ListItem list: _rows.Add(ListRow(list)); break;
            case OrderItem order: _rows.Add(OrderRow(order)); break;
            case TextItem text: _rows.Add(TextRow(text)); break;
            case CustomItem custom: {
                var block = new GameObject("Custom").AddComponent<RectTransform>();
                block.SetParent(_pageContent, false);
                block.gameObject.AddComponent<LayoutElement>().preferredHeight = custom.Height;
                // The layout is forced so the block already has its width when Build runs. Build
                // may return the control to select first.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_pageContent); // give it its width
                Selectable? first = null;
                try { first = custom.Build?.Invoke(block); }
                catch (Exception e) { ModMenuMod.Log.Warning("custom row: " + e.Message); }
                _rows.Add(new Row { Item = item, Focus = first, Custom = block });
                break;
            }
        }
    }

    /// <summary>
    /// A clone of the game's setting row whose selector is driven by the option's callbacks.
    /// </summary>
    private Row OptionRow(OptionItem option) {
        var go = UnityEngine.Object.Instantiate(_rowTemplate!, _pageContent, false);
        go.name = "Setting";
        go.SetActive(true);
        go.AddComponent<LayoutElement>().preferredHeight = RowHeight;
        var row = new Row { Item = option, Option = option, Label = FirstLabel(go) };
        if (row.Label != null) {
            row.Label.text = "";
            // A sizeDelta x of −750 leaves the label 750 units narrower than its anchors, so it
            // stops before the selector.
            row.Label.rectTransform.sizeDelta = new Vector2(-750f, row.Label.rectTransform.sizeDelta.y);
            row.Label.overflowMode = TextOverflowModes.Ellipsis;
        }
        row.Selector = go.GetComponentInChildren<Selector>(true);
        // The row template was found through a selector, so the clone always has one.
        row.SelectorRect = row.Selector.GetComponent<RectTransform>();
        row.SelectorRect.anchoredPosition += new Vector2(-ResetRoom, 0);
        // The option strings are shown as given, without lookup.
        row.Selector.localizationMode = Selector.LocalizationMode.None; // already localized

        row.Focus = row.Selector;
        // Lets controller input reach the selector through the panel and the router.
        RegisterInput(row.Selector);

        // A chosen option is handed to the setting.
        row.Selector.OnOptionSelected += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
            new Action<string>(value => Chose(row, value)));

        // A reset button beside the selector, for settings that have one.
        if (option.Reset != null && option.IsDefault != null) {
            // A reset icon appears only when both Reset and IsDefault are given. RefreshValues
            // hides it while the value is the default.
            var icon = new GameObject("Reset").AddComponent<Image>();
            icon.sprite = ResetIcon();
            icon.preserveAspect = true;
            icon.color = Color.white;

            // Parented to the selector, just right of everything it draws.
            var r = icon.rectTransform;
            var parent = row.SelectorRect!;
            // Measured before the icon is parented, so the icon does not count towards the edge.
            var end = SelectorRight(parent); // right edge of the selector's imagery
            r.SetParent(parent, false);
            // Anchoring at the parent's pivot makes localPosition plain selector-local
            // coordinates: 18 units right of the drawn edge, vertically centred.
            r.anchorMin = r.anchorMax = parent.pivot;
            r.pivot = new Vector2(0f, 0.5f);
            r.sizeDelta = new Vector2(58f, 58f);
            r.localPosition = new Vector3(end + 18, parent.rect.center.y, 0);

            var button = icon.gameObject.AddComponent<Button>();
            button.targetGraphic = icon;
            button.transition = Selectable.Transition.ColorTint;
            var tint = button.colors;
            tint.normalColor = Dim;
            tint.highlightedColor = Gold;
            // Navigation None keeps the controller off this button, so only the pointer reaches
            // it.
            tint.selectedColor = Dim;
            tint.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            tint.colorMultiplier = 1f;
            button.colors = tint;
            var nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            button.onClick.AddListener((UnityAction)new Action(() => {
                // A throwing Reset is logged, and values are re-read either way.
                try { option.Reset(); } catch (Exception e) { ModMenuMod.Log.Warning("reset: " + e.Message); }
                RefreshValues();
            }));
            row.Reset = icon.gameObject;
        }

        return row;
    }

    // Right edge of everything the selector draws, arrows included — the part
    // that sticks out past its own rect.
    private static float SelectorRight(RectTransform sel) {
        // Starts from the rect's own right edge. It then takes the furthest corner of every active
        // child graphic, converted into the selector's local space.
        float right = sel.rect.xMax;
        var corners = new Il2CppStructArray<Vector3>(4);
        foreach (var g in sel.GetComponentsInChildren<Graphic>(true)) {
            if (g == null || !g.gameObject.activeSelf) continue;
            g.rectTransform.GetWorldCorners(corners);
            for (var c = 0; c < 4; c++) right = Mathf.Max(right, sel.InverseTransformPoint(corners[c]).x);
        }
        return right;
    }

    // A reset symbol, white so the button tints it.
    private static Sprite? _resetIcon;
    /// <summary>
    /// A 96×96 ring with a gap and an arrowhead at one end of the gap, white so the button's tint
    /// colours it.
    /// </summary>
    private static Sprite ResetIcon() {
        if (_resetIcon != null && !_resetIcon.WasCollected) return _resetIcon;

        // A ring with a gap, and an arrowhead at one end of the gap.
        const int n = 96;
        // Outer radius 38.4, inner 27.84, middle 33.12, band width about 12.1 with the arrowhead.
        var px = new Color32[n * n];
        const float cx = (n - 1) / 2f;               // 47.5
        float ro = n * 0.4f, ri = ro * 0.725f;       // radii
        float mid = (ri + ro) / 2f;                  // where the arrow sits
        float thick = (ro - ri) * 1.15f;             // band width incl. arrowhead
        float from = 75f, to = 20f;                  // degrees
        // The arrowhead: a triangle across the ring at the gap's end.
        float a = from * Mathf.Deg2Rad;
        // `head` is the arrow's point, 0.55 radians inside the gap along the middle radius. tipO
        // and tipI are the ends of its base, across the ring at the gap's 75° edge.
        Vector2 head = new(cx + Mathf.Cos(a - 0.55f) * mid, cx + Mathf.Sin(a - 0.55f) * mid);
        Vector2 tipS = new(cx + Mathf.Cos(a) * mid, cx + Mathf.Sin(a) * mid);
        Vector2 dir = new(Mathf.Cos(a), Mathf.Sin(a));
        Vector2 tipO = tipS + dir * thick, tipI = tipS - dir * thick;

        for (var y = 0; y < n; y++) for (var x = 0; x < n; x++) {
            float dx = x - cx, dy = y - cx;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            float deg = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg; if (deg < 0) deg += 360f;
            // The ring, left open between `to` and `from`.
            float ring = Mathf.Clamp01(Mathf.Min(d - ri, ro - d) + 0.5f);
            // Angles are counter-clockwise from +x, with texture y growing upwards. The ring is
            // cut between 20° and 75°.
            if (deg > to && deg < from) ring = 0f;
            float arrow = InTriangle(new Vector2(x, y), head, tipO, tipI) ? 1f : 0f;
            float shade = Mathf.Max(ring, arrow);
            px[y * n + x] = new Color32(255, 255, 255, (byte)(shade * 255));
        }

        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.SetPixels32(px);
        tex.Apply();
        _resetIcon = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        _resetIcon.hideFlags = HideFlags.HideAndDontSave;
        return _resetIcon;
    }

    /// <summary>
    /// Point-in-triangle by the signs of three cross products. A point is inside when the signs do
    /// not mix; a point on an edge, where a cross product is 0, counts as inside.
    /// </summary>
    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c) {
        float Side(Vector2 p1, Vector2 p2, Vector2 p3) =>
            (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
        float d1 = Side(p, a, b), d2 = Side(p, b, c), d3 = Side(p, c, a);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(neg && pos);
    }

    /// <summary>
    /// A 150-high row with buttons placed left to right. Each button becomes its own Row with the
    /// same Item, so LinkNavigation puts them on one navigation line.
    /// </summary>
    private void ButtonRow(ButtonItem item) {
        var block = new GameObject("ButtonRow").AddComponent<RectTransform>();
        block.SetParent(_pageContent, false);
        block.gameObject.AddComponent<LayoutElement>().preferredHeight = 150;

        for (var i = 0; i < item.Buttons.Count; i++) {
            var spec = item.Buttons[i];
            var template = spec.Danger ? _dangerTemplate : _buttonTemplate;
            TMP_Text label;
            Selectable button;
            if (template != null) {
                var go = UnityEngine.Object.Instantiate(template, block, false);
                go.SetActive(true);
                var r = go.GetComponent<RectTransform>();
                r.anchorMin = r.anchorMax = new Vector2(0, 0.5f);
                r.pivot = new Vector2(0f, 0.5f);
                r.anchoredPosition = new Vector2(i * (ButtonWidth + ButtonGap), 0);
                r.sizeDelta = new Vector2(ButtonWidth, r.sizeDelta.y);
                label = go.GetComponentInChildren<TMP_Text>(true);
                var clickable = go.GetComponent<Button>();
                clickable.onClick.AddListener((UnityAction)new Action(() => Click(spec)));
                button = clickable;
            } else {
                // Without a template, the button is a gold label with a Button on it. Setting
                // anchorMax to anchorMin pins it to a point at the block's left middle.
                label = Text(block, "Button", 46f);
                label.color = Gold;
                label.raycastTarget = true;
                label.rectTransform.anchoredPosition = new Vector2(i * (ButtonWidth + ButtonGap), 0);
                label.rectTransform.anchorMax = label.rectTransform.anchorMin;
                label.rectTransform.sizeDelta = new Vector2(ButtonWidth, 100f);
                var clickable = label.gameObject.AddComponent<Button>();
                clickable.onClick.AddListener((UnityAction)new Action(() => Click(spec)));
                button = clickable;
            }
            _rows.Add(new Row { Item = item, Button = spec, Label = label, Focus = button });
        }
    }

    /// <summary>
    /// Runs a button's callback, logging failures, then re-reads values, since the callback may
    /// have changed settings.
    /// </summary>
    private void Click(MenuButton button) {
        try { button.OnClick?.Invoke(); }
        catch (Exception e) { ModMenuMod.Log.Warning("button: " + e.Message); }
        RefreshValues();
    }

    /// <summary>
    /// The picked string is mapped to its position in Shown. A string listed twice maps to its
    /// first place, and a string not in Shown is ignored.
    /// </summary>
    private void Chose(Row row, string value) {
        try {
            var position = row.Shown.IndexOf(value);
            if (position >= 0) row.Option!.Set!(position);
        } catch (Exception e) { ModMenuMod.Log.Warning("setting: " + e.Message); }
        RefreshValues();
    }

    // Re-reads every row's label and value from its item.
    private void RefreshValues() {
        // Each row is refreshed in its own try, so one failing row does not stop the others.
        foreach (var row in _rows) {
            try {
                // Labels follow their text.
                if (row.Label != null) {
                    // Button rows take their text from the MenuButton, other rows from their
                    // item's Label. A null text leaves the label as it is.
                    var t = row.Button != null ? row.Button.Text?.Invoke() : row.Item!.Label?.Invoke();
                    if (t != null && row.Label.text != t) row.Label.text = t;
                }
                // Lists: rebuild when the entries change, keeping the selection
                // on the same line and button.
                if (row.ListHolder != null) {
                    // Rebuilt with the same key format as FillList.
                    IList<ListEntry>? entries = ((ListItem)row.Item!).Entries?.Invoke();
                    var key = new System.Text.StringBuilder();
                    if (entries != null)
                        foreach (var e in entries) key.Append((e as ListEntry)?.Key()).Append('\u0002');
                    if (key.ToString() != row.ListKey) {
                        int keptLine = -1, keptIndex = -1;
                        var sel = EventSystem.current?.currentSelectedGameObject;
                        for (var l = 0; sel != null && keptLine < 0 && l < row.ListLines.Count; l++)
                            for (var k = 0; k < row.ListLines[l].Buttons.Count; k++)
                                if (row.ListLines[l].Buttons[k] != null && row.ListLines[l].Buttons[k].gameObject.Pointer == sel!.Pointer) {
                                    keptLine = l; keptIndex = k; break;
                                }
                        FillList(row);
                        LinkNavigation();
                        if (keptLine >= 0 && row.ListLines.Count > 0) {
                            var line = row.ListLines[Math.Min(keptLine, row.ListLines.Count - 1)];
                            if (line.Buttons.Count > 0) {
                                var next = line.Buttons[Math.Min(keptIndex, line.Buttons.Count - 1)].gameObject;
                                try {
                                    SingletonPersistent<UINavigator>.Instance?.SetSelected(next);
                                }
                                catch { EventSystem.current?.SetSelectedGameObject(next); }
                            }
                        }
                    }
                    continue;
                }
                if (row.Input != null) {
                    // Never rewrite what somebody is typing into.
                    if (!row.Input.isFocused) {
                        // A field with focus is left alone, so a refresh never overwrites text
                        // being typed.
                        var text = ((TextItem)row.Item!).Get?.Invoke() ?? "";
                        if (row.Input.text != text) row.Input.text = text;
                    }
                    if (row.Label != null && row.Item!.Label != null)
                        row.Label.text = row.Item.Label();
                    continue;
                }
                if (row.OrderHolder != null) {
                    // Skipped during a mouse drag, which rebuilds the list itself on every move.
                    if (!_drag.HasValue && OrderKeyOf((OrderItem)row.Item!) != row.OrderKey) {
                        // A mod changed it: rebuild.
                        FillOrder(row);
                        LinkNavigation();
                    }
                    continue;
                }
                if (row.Option == null) continue;

                // The selector's options are replaced only when the live strings differ from
                // Shown, compared in order.
                var live = row.Option.Options?.Invoke();
                var unchanged = live != null && live.Count == row.Shown.Count;
                for (var i = 0; unchanged && i < live!.Count; i++) unchanged = live[i] == row.Shown[i];
                if (!unchanged) {
                    row.Shown = live == null ? new() : new List<string>(live);
                    Il2CppSystem.Collections.Generic.List<string> list = new();
                    foreach (var s in row.Shown) list.Add(s);
                    row.Selector!.SetOptions(list);
                }

                var index = row.Option.Get!();
                // An index outside the options shows a dash.
                var wanted = index >= 0 && index < row.Shown.Count ? row.Shown[index] : "–";
                if (row.Selector!.selectedOption != wanted)
                    row.Selector.SetSelectedOption(wanted);

                if (row.Reset != null)
                    row.Reset.SetActive(!row.Option.IsDefault!());
            } catch (Exception e) {
                if (!_refreshFailed) ModMenuMod.Log.Warning("value: " + e.Message);
                _refreshFailed = true;
            }
        }
    }

    // ---------------------------------------------- input

    // Lets controller input reach a selector, through the panel and the
    // game's input router.
    private void RegisterInput(Selector selector) {
        // Wraps the selector's native object as an input receiver. The managed wrapper is kept in
        // `_receivers` so it stays referenced until UnregisterInputs.
        try {
            var receiver = new IUIInputReceiver(selector.Pointer);
            _receivers.Add(receiver);
            _uiPanel?.inputReceivers?.Add(receiver);
            SingletonPersistent<UIInputRouter>.Instance?.Register(receiver);
        } catch (Exception e) {
            ModMenuMod.Log.Warning("controller input: " + e.Message);
        }
    }

    private void UnregisterInputs() {
        // Called when a page is rebuilt and when TickAll drops the view. Failures are ignored per
        // receiver.
        var router = SingletonPersistent<UIInputRouter>.Instance;
        foreach (var receiver in _receivers) {
            try {
                _uiPanel?.inputReceivers?.Remove(receiver);
                router?.Unregister(receiver);
            } catch { }
        }
        _receivers.Clear();
    }

    // Explicit navigation for the list and the page, one line per vertical step.
    private readonly List<List<Selectable>> _lines = new(); // one per vertical step

    /// <summary>
    /// Groups the page's controls into lines, then wires explicit navigation over the mod list and
    /// those lines. A selector, two buttons of one ButtonItem and a two-entry order list give the
    /// lines [selector], [button, button], [box, grab], [box, grab].
    /// </summary>
    private void LinkNavigation() {
        _lines.Clear();
        // A run of buttons on the same item shares one line of their own.
        ButtonItem? run = null;
        // Rows are visited in page order, so the lines follow the page from top to bottom.
        foreach (var row in _rows) {
            if (row.OrderHolder != null) {
                // Each entry's box and grab share a line.
                foreach (var line in row.OrderLines)
                    _lines.Add(new() { line.Box!, line.Grab! });
                run = null;
                continue;
            }
            if (row.ListHolder != null) {
                foreach (var line in row.ListLines)
                    if (line.Buttons.Count > 0) _lines.Add(new(line.Buttons));
                run = null;
                continue;
            }
            if (row.Custom != null) {
                // A Custom block lays out whatever it wants: walk its actual
                // selectables instead of naming one focus.
                foreach (var s in row.Custom.GetComponentsInChildren<Selectable>(false)) {
                    if (s != null && s.interactable && s.navigation.mode != Navigation.Mode.None)
                        _lines.Add(new() { s });
                }
                if (row.Focus != null && row.Focus.navigation.mode != Navigation.Mode.None
                    && !_lines.Exists(l => l.Contains(row.Focus))) _lines.Add(new() { row.Focus });
                run = null;
                continue;
            }
            if (row.Focus == null) continue;
            // Consecutive buttons from the same ButtonItem join one line. List, order and custom
            // rows end a run.
            if (row.Item is ButtonItem b && b == run) _lines[_lines.Count - 1].Add(row.Focus);
            else _lines.Add(new() { row.Focus });
            run = row.Item as ButtonItem;
        }

        // Up off the first line, and left off a line's first control, go back
        // to the page's entry in the list.
        var pageTab = _items.Find(i => i.Page == _current).Button;
        // Every list entry's right goes to the page's first control; it is null when the page has
        // no lines.
        Selectable? rightOfList = _lines.Count > 0 ? _lines[0][0] : null;
        for (var i = 0; i < _items.Count; i++) {
            var nav = new Navigation { mode = Navigation.Mode.Explicit };
            nav.selectOnUp = i > 0 ? _items[i - 1].Button : null;
            nav.selectOnDown = i < _items.Count - 1 ? _items[i + 1].Button : null;
            // Right off an entry goes straight into the page, at its top row.
            nav.selectOnRight = rightOfList;
            // The mod list gets plain up and down between neighbours; the first and last have
            // nothing beyond them.
            _items[i].Button!.navigation = nav;
        }
        for (var l = 0; l < _lines.Count; l++) {
            var line = _lines[l];
            for (var i = 0; i < line.Count; i++) {
                var nav = new Navigation { mode = Navigation.Mode.Explicit };
                // Up and down keep the column where they can. From the second of two buttons, down
                // into a one-control line lands on that control through At. Up from the first line
                // returns to the page's list entry.
                nav.selectOnUp = l > 0 ? At(_lines[l - 1], i) : pageTab;
                nav.selectOnDown = l < _lines.Count - 1 ? At(_lines[l + 1], i) : null;
                // A selector's arrows do the changing, like any other selector.
                if (line[i].TryCast<Selector>() == null) {
                    nav.selectOnLeft = i > 0 ? line[i - 1] : pageTab;
                    nav.selectOnRight = i < line.Count - 1 ? line[i + 1] : null;
                }
                line[i].navigation = nav;
            }
        }
    }

    /// <summary>
    /// The control in column i, or the line's last one when the line is shorter.
    /// </summary>
    private static Selectable At(List<Selectable> line, int i) => line[Math.Min(i, line.Count - 1)];

    // Selects the page's first control, unless the mouse is in use.
    private void SelectFirstSetting() {
        // Reads the navigator's mode by name; an exception falls through to selecting.
        try {
            if (SingletonPersistent<UINavigator>.Instance != null
                && SingletonPersistent<UINavigator>.Instance!.CurrentNavigationMode.ToString().Contains("Mouse"))
                return;
        } catch { }
        if (_lines.Count > 0) EventSystem.current?.SetSelectedGameObject(_lines[0][0].gameObject);
    }

    /// <summary>
    /// The native pointer of the selection last handled; IntPtr.Zero stands for no selection.
    /// </summary>
    private nint _keptVisible;

    // Scroll just enough to bring the selection into the viewport, once per
    // change of selection. Not in mouse mode.
    private void KeepSelectionVisible() {
        // Acts only on the frame the selection changes, and only for page controls in controller
        // mode.
        var selected = EventSystem.current?.currentSelectedGameObject;
        var id = selected != null ? selected.Pointer : IntPtr.Zero;
        if (id == _keptVisible) return; // handle only when the selection moves
        _keptVisible = id;
        if (MouseMode()) return;
        if (selected == null || !selected.transform.IsChildOf(_pageContent!)) return;

        var rect = selected.GetComponent<RectTransform>();
        var viewport = _pageScroll!.viewport;
        var corners = new Il2CppStructArray<Vector3>(4);
        rect.GetWorldCorners(corners);
        var top = viewport.InverseTransformPoint(corners[1]).y;
        var bottom = viewport.InverseTransformPoint(corners[0]).y;
        var topEdge = viewport.rect.yMax;
        var bottomEdge = viewport.rect.yMin;
        var move = 0f;
        // Scrolls so the control ends 20 units inside the edge. A control whose top is 50 above
        // the viewport lowers the content position by 70, within 0 to the content's height minus
        // the viewport's height.
        if (top > topEdge) move = top - topEdge + 20f;
        else if (bottom < bottomEdge) move = bottom - bottomEdge - 20f;
        if (Mathf.Abs(move) <= 0.5f) return;

        var p = _pageContent!.anchoredPosition;
        var max = Mathf.Max(0, _pageContent.rect.height - viewport.rect.height);
        _pageContent.anchoredPosition = new Vector2(p.x, Mathf.Clamp(p.y - move, 0, max));
    }

    // Scrolls the page by a fixed step per wheel notch while the mouse is over it.
    private void MouseWheel() {
        // Replaces the ScrollRect's own wheel handling: its sensitivity is zeroed, and each frame
        // with wheel input moves the page 60 units whatever the wheel's size.
        var mouse = InputMouse.current;
        if (mouse == null) return;

        _pageScroll!.scrollSensitivity = 0;
        var wheel = mouse.scroll.ReadValue().y;
        if (Mathf.Abs(wheel) < 0.01f) return;

        var canvas = _root!.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the hit test; other canvas modes use their world
        // camera.
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var viewport = _pageScroll.viewport;
        if (!RectTransformUtility.RectangleContainsScreenPoint(viewport, mouse.position.ReadValue(), camera)) return;

        var p = _pageContent!.anchoredPosition;
        var max = Mathf.Max(0, _pageContent.rect.height - viewport.rect.height);
        _pageContent.anchoredPosition = new Vector2(p.x, Mathf.Clamp(p.y - Mathf.Sign(wheel) * 60f, 0, max));
    }

    // ---------------------------------------------- small pieces

    private TMP_Text Text(Transform parent, string name, float size) {
        // Clones the label template and resets what the game's style would carry over. The case
        // styles are cleared so text shows as given, and the height is 1.6 × size, for example 44
        // → 70.4.
        var go = UnityEngine.Object.Instantiate(_labelTemplate!.gameObject, parent, false);
        go.name = name;
        go.SetActive(true);
        var text = go.GetComponent<TMP_Text>();
        text.text = "";
        text.enableAutoSizing = false;
        text.fontSize = size;
        text.fontStyle &= ~(FontStyles.LowerCase | FontStyles.UpperCase | FontStyles.SmallCaps);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.raycastTarget = false;
        text.color = Color.white;

        var r = text.rectTransform;
        r.anchorMin = new Vector2(0, 0.5f);
        r.anchorMax = new Vector2(1, 0.5f);
        r.pivot = new Vector2(0f, 0.5f);
        r.anchoredPosition = Vector2.zero;
        r.sizeDelta = new Vector2(0, size * 1.6f);
        return text;
    }

    /// <summary>
    /// The row's first text that is not inside its selector, or null when there is none.
    /// </summary>
    private static TMP_Text? FirstLabel(GameObject row) {
        foreach (var text in row.GetComponentsInChildren<TMP_Text>(true)) {
            if (text.GetComponentInParent<Selector>() != null) continue;
            return text;
        }
        return null;
    }
}
