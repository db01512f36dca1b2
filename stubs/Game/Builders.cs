// Stand-in builders for the game's scenes, written for the start program and the tests: the UI
// singletons, the Options screen (tabs; setting rows of a label and a Selector under one parent;
// Apply and Reset buttons) and the mission HUD, laid out as the game's prefabs are.
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

public static class GameBuilders
{
    public static TMP_FontAsset? Font;

    /// <summary>The game's Latin font.</summary>
    public static TMP_FontAsset LatinFont()
    {
        if (Font != null) return Font;
        var atlas = new Texture2D(4, 4) { name = "GameFont Atlas", isReadable = false };
        var chars = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~–—’…→≡";
        for (var c = (char)0xA0; c <= 0x24F; c++) chars += c;
        return Font = new TMP_FontAsset
        {
            name = "GameFont", characters = chars, atlasTexture = atlas,
            material = new Material { name = "GameFont Material", mainTexture = atlas },
        };
    }

    /// <summary>The event system, the navigator, the input router and the UI input actions, kept across scenes.</summary>
    public static GameObject UISystems()
    {
        var go = new GameObject("UI Systems");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<UnityEngine.EventSystems.EventSystem>();
        go.AddComponent<UINavigator>();
        go.AddComponent<UIInputRouter>();
        var actions = new UnityEngine.InputSystem.InputActionAsset { name = "GameControls" };
        var ui = actions.AddActionMap("UI");
        foreach (var a in new[] { "Navigate", "Submit", "Cancel", "Point", "Click", "RightClick", "MiddleClick", "ScrollWheel", "TrackedDevicePosition", "TrackedDeviceOrientation" })
            ui.AddAction(a);
        ui.Enable();
        return go;
    }

    private static RectTransform Node(string name, Transform? parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
    {
        var r = new GameObject(name).AddComponent<RectTransform>();
        r.SetParent(parent, false);
        r.anchorMin = anchorMin;
        r.anchorMax = anchorMax;
        r.anchoredPosition = pos;
        r.sizeDelta = size;
        return r;
    }

    private static RectTransform Stretch(string name, Transform parent) => Node(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

    private static TMP_Text Label(Transform parent, string name, string text, float size = 40, string? table = null, string? key = null)
    {
        var t = Stretch(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.font = LatinFont();
        t.fontSharedMaterial = LatinFont().material;
        // The attached component only holds the table and key. Unity's LocalizeStringEvent also
        // raises an update-string event when the locale changes. This one has no such event, so
        // the label keeps the text it was given here.
        if (key != null)
            t.gameObject.AddComponent<LocalizeStringEvent>().StringReference = new UnityEngine.Localization.LocalizedString(table!, key);
        return t;
    }

    private static Image Picture(Transform parent, string name, Sprite? sprite, Vector2 size)
    {
        var img = Node(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size).gameObject.AddComponent<Image>();
        img.sprite = sprite;
        return img;
    }

    /// <summary>A root canvas, scaled as the game's canvas scaler scales it: the screen's width against 3840.</summary>
    private static Canvas Canvas(string name)
    {
        var root = new GameObject(name).AddComponent<RectTransform>();
        var canvas = root.gameObject.AddComponent<Canvas>();
        // In Unity a screen-space root canvas drives its own RectTransform, so a scale set by hand
        // would not hold there. This builder writes the scale straight onto the root instead, so a
        // 1920-pixel-wide screen gives 1920 / 3840 = 0.5 on x and y.
        root.localScale = new Vector3(Screen.width / 3840f, Screen.width / 3840f, 1);
        return canvas;
    }

    /// <summary>A sprite whose texture only the GPU holds, like the game's.</summary>
    public static Sprite GameSprite(string name, Color32 colour, int width = 8, int height = 8)
    {
        var tex = new Texture2D(width, height) { name = name };
        var px = new Color32[width * height];
        for (var i = 0; i < px.Length; i++) px[i] = colour;
        tex.SetPixels32(px);
        tex.Apply(false, true);
        var s = Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(1, 1, 1, 1));
        s.name = name;
        return s;
    }

    // ------------------------------------------------------------ options

    /// <summary>The Options screen, closed: tabs down the left, one panel per tab, Apply and Reset.</summary>
    public static SettingsPanel OptionsScreen(params string[] tabs)
    {
        if (tabs.Length == 0) tabs = new[] { "Gameplay", "Video", "Audio", "Controls" };
        var canvas = Canvas("OptionsCanvas");
        var menu = Stretch("OptionsMenu", canvas.transform);
        menu.gameObject.AddComponent<UIPanel>();
        var root = Stretch("Settings", menu);
        var settings = root.gameObject.AddComponent<SettingsPanel>();

        var tabColumn = Node("Tabs", root, new Vector2(0, 1), new Vector2(0, 1), new Vector2(300, -400), new Vector2(500, 800));
        var column = tabColumn.gameObject.AddComponent<VerticalLayoutGroup>();
        column.spacing = 20;
        column.childForceExpandHeight = false;
        var panels = Stretch("Panels", root);

        foreach (var tab in tabs)
        {
            var button = Node("Tab_" + tab, tabColumn, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(500, 100));
            button.gameObject.AddComponent<LayoutElement>().preferredHeight = 100;
            button.gameObject.AddComponent<Image>();
            var nav = button.gameObject.AddComponent<Button>();
            nav.navigation = new Navigation { mode = Navigation.Mode.Explicit };
            var hook = button.gameObject.AddComponent<SelectableButton>();
            Label(button, "Label", tab, 44, "Options", "tab_" + tab.ToLowerInvariant());

            var panel = Node(tab + "Panel", panels, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(300, 0), new Vector2(2200, 1500));
            var np = panel.gameObject.AddComponent<NavigateablePanel>();
            Stretch("Background", panel).gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.6f);
            var content = Stretch("Content", panel);
            var list = content.gameObject.AddComponent<VerticalLayoutGroup>();
            list.spacing = 30;
            list.childForceExpandHeight = false;
            list.padding = new RectOffset { left = 70, right = 70, top = 70, bottom = 70 };
            content.gameObject.AddComponent<Image>().color = Color.clear;
            foreach (var (label, options) in new[] { ("Difficulty", new[] { "Easy", "Normal", "Hard" }), ("Screen shake", new[] { "On", "Off" }) })
            {
                var row = SettingRow(content, tab + " " + label, options);
                np.firstSelected ??= row.gameObject;
            }
            settings.subPanels.Add(new SettingsPanel.SubPanel { Button = hook, Panel = np });
        }
        // Explicit navigation down the tab column, as the game links it.
        for (var i = 0; i < settings.subPanels.Count; i++)
        {
            var b = settings.subPanels[i].Button!.GetComponent<Button>()!;
            var n = b.navigation;
            n.selectOnUp = i > 0 ? settings.subPanels[i - 1].Button!.GetComponent<Button>() : null;
            n.selectOnDown = i < settings.subPanels.Count - 1 ? settings.subPanels[i + 1].Button!.GetComponent<Button>() : null;
            b.navigation = n;
        }

        GameButton(root, "ApplyButton", "Apply", new Vector2(-700, 100));
        GameButton(root, "ResetButton", "Reset to defaults", new Vector2(-100, 100));
        canvas.gameObject.SetActive(true);
        root.gameObject.SetActive(false);
        return settings;
    }

    /// <summary>A setting row: a label and a selector with its arrows, the only two children of the row.</summary>
    private static Selector SettingRow(Transform parent, string label, string[] options)
    {
        var row = Node("Row_" + label.Replace(' ', '_'), parent, new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 90));
        row.gameObject.AddComponent<LayoutElement>().preferredHeight = 90;
        var text = Label(row, "Label", label, 46, "Options", label.ToLowerInvariant().Replace(' ', '_'));
        text.alignment = TextAlignmentOptions.MidlineLeft;
        var sr = Node("Selector", row, new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(-400, 0), new Vector2(600, 90));
        sr.gameObject.AddComponent<Image>().color = Color.clear;
        var selector = sr.gameObject.AddComponent<Selector>();
        var left = Node("LeftArrow", sr, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(-30, 0), new Vector2(60, 60));
        left.gameObject.AddComponent<Image>();
        left.gameObject.AddComponent<Button>();
        selector.valueText = Label(sr, "Value", options[0], 46);
        selector.valueText.alignment = TextAlignmentOptions.Center;
        var right = Node("RightArrow", sr, new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(30, 0), new Vector2(60, 60));
        right.gameObject.AddComponent<Image>();
        right.gameObject.AddComponent<Button>();
        var list = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var o in options) list.Add(o);
        selector.SetOptions(list);
        selector.SetSelectedOption(options[0]);
        return selector;
    }

    private static ClickableButton GameButton(Transform parent, string name, string text, Vector2 pos)
    {
        var r = Node(name, parent, new Vector2(1, 0), new Vector2(1, 0), pos, new Vector2(500, 110));
        r.gameObject.AddComponent<Image>();
        r.gameObject.AddComponent<Button>().onClick.AddListener(new System.Action(() => Debug.Log(name + " pressed")));
        Label(r, "Label", text, 44).alignment = TextAlignmentOptions.Center;
        return r.gameObject.AddComponent<ClickableButton>();
    }

    // ------------------------------------------------------------ mission HUD

    /// <summary>The mission HUD as the game shows it mid-run, with an object a mod put on it
    /// ("HealthDisplay_Panel/ModTimer") and the spell and scroll data it draws from. Returns the
    /// HUD's root canvas.</summary>
    public static Canvas MissionHud()
    {
        // The game loads its spell and scroll data once.
        if (_fire == null)
        {
            var orb = GameSprite("Spell_Orb", new Color32(90, 160, 255, 255));
            SpellConfigurationRepository.Add(new SpellConfiguration { name = "Orb", SpellType = SpellType.Orb, IconContainer = new SpellIconContainer { DefaultIcon = orb } });
            _fire = GameSprite("Spell_Fireball", new Color32(255, 120, 40, 255));
            var types = new[] { ArtifactType.Echo, ArtifactType.Ember, ArtifactType.Ward, ArtifactType.Haste };
            foreach (var t in types)
                new ArtifactData { name = "Scroll_" + t, ArtifactType = t, Icon = GameSprite("Scroll_" + t, new Color32((byte)(60 * (int)t), 200, 120, 255)) };
            new ArtifactData { name = "Scroll_Unfinished", ArtifactType = (ArtifactType)9 };
        }
        var fire = _fire;

        var canvas = Canvas("HUD_Canvas");
        var root = canvas.transform;

        // Spell slots: a layout per slot count, the game shows the one that fits.
        var spells = Node("SpellSlotsDisplay_Panel", root, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 160), new Vector2(1200, 220));
        spells.gameObject.AddComponent<SpellSlotsDisplay>();
        foreach (var count in new[] { 3, 4 })
        {
            var layout = Stretch($"Layout_{count}Slots", spells);
            layout.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 20;
            for (var i = 0; i < count; i++) SpellSlotNode(layout, i, fire);
            // The prefab is saved laid out, the layouts the game doesn't show included.
            LayoutRebuilder.ForceRebuildLayoutImmediate(layout);
            layout.gameObject.SetActive(count == 3);
        }

        var health = Node("HealthDisplay_Panel", root, new Vector2(0, 0), new Vector2(0, 0), new Vector2(400, 120), new Vector2(700, 120));
        var bar = Node("Bar", health, new Vector2(0, 0.5f), new Vector2(1, 0.5f), Vector2.zero, new Vector2(0, 50));
        var slider = bar.gameObject.AddComponent<Slider>();
        slider.maxValue = 118;
        slider.value = 90;
        var fill = Stretch("Fill", Stretch("Fill Area", bar));
        fill.gameObject.AddComponent<Image>().color = new Color(0.8f, 0.1f, 0.1f);
        fill.anchorMax = new Vector2(90f / 118f, 1);
        Label(health, "HealthText", "90/118", 40);
        var dead = Stretch("Dead_Panel", health);
        dead.gameObject.AddComponent<Image>();
        // An object a mod put into one of the game's panels.
        var timer = Node("ModTimer", health, new Vector2(0, 1), new Vector2(0, 1), new Vector2(120, 60), new Vector2(200, 80));
        Picture(timer, "Icon", GameSprite("ModTimer_Icon", new Color32(250, 220, 60, 255), 4, 4), new Vector2(60, 60));

        // The party column and the teammate card it is filled from.
        var party = Node("PartyInfo_Panel", root, new Vector2(0, 1), new Vector2(0, 1), new Vector2(250, -500), new Vector2(420, 600));
        var overview = party.gameObject.AddComponent<GameplayPartyOverviewUI>();
        var content = Stretch("Content", party);
        var column = content.gameObject.AddComponent<VerticalLayoutGroup>();
        column.spacing = 10;
        column.padding = new RectOffset { top = 5, left = 8 };
        column.childForceExpandHeight = false;
        overview.content = content;
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);
        overview.playerOverviewPrefab = PlayerCard(prefabs.transform);
        Object.Instantiate(overview.playerOverviewPrefab, content, false);

        // The scroll row: slots the game fills in, and a label that isn't a slot.
        var artifacts = Node("Artifacts_Panel", root, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-500, 120), new Vector2(800, 120));
        artifacts.gameObject.AddComponent<ArtifactsPanel>();
        var row = artifacts.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = 16;
        row.padding = new RectOffset { left = 10 };
        row.childForceExpandWidth = false;
        Label(artifacts, "Scrolls_Label", "Scrolls", 30).gameObject.AddComponent<LayoutElement>().preferredWidth = 120;
        for (var i = 0; i < 6; i++)
        {
            var slot = Node($"ArtifactSlot_{i}", artifacts, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(100, 100));
            var le = slot.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = le.preferredHeight = 100;
            var visual = slot.gameObject.AddComponent<ArtifactVisual>();
            visual.artifactImage = Picture(slot, "Icon", null, new Vector2(90, 90));
            visual.artifactImage.enabled = false;
            visual.artifactTriggeredImage = Picture(slot, "Triggered", null, new Vector2(100, 100));
            visual.cooldownFillImage = Picture(slot, "Cooldown", null, new Vector2(100, 100));
            visual.cooldownFillImage.fillAmount = 0.5f;
            visual.stackValueText = Label(slot, "Stack", "2", 28);
            slot.gameObject.SetActive(i < 2);
        }

        var level = Node("LevelDisplay_Panel", root, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -80), new Vector2(400, 100));
        Label(level, "Level_Label", "Level", 40, "HUD", "level_label");
        var progress = Node("RunProgress_Panel", root, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-300, -100), new Vector2(500, 150));
        Label(progress, "Progress_Text", "Wave 3", 40);
        Stretch("ObjectiveDetails_Panel", progress).gameObject.AddComponent<Image>();
        // A panel only a run shows, outside the parts the recording keeps.
        Stretch("Tutorial_Panel", root).gameObject.AddComponent<Image>();
        return canvas;
    }

    private static Sprite? _fire;

    private static void SpellSlotNode(Transform layout, int index, Sprite spell)
    {
        var slot = Node($"SpellSlot_{index}", layout, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(200, 200));
        slot.gameObject.AddComponent<LayoutElement>().preferredWidth = 200;
        var s = slot.gameObject.AddComponent<SpellSlot>();
        s.affectedByHighlightedStoreCardIndicator = Picture(slot, "StoreHighlight", null, new Vector2(220, 220)).gameObject;
        s.frameVisualizer = slot.gameObject.AddComponent<SpellFrameVisualizer>();
        foreach (var kind in new[] { "Default", "Upgraded" })
        {
            var f = Stretch("Frame_" + kind, slot).gameObject.AddComponent<SpellFrame>();
            f.spellIcon = Picture(f.transform, "Icon", spell, new Vector2(160, 160));
            f.spellLevel = Label(f.transform, "Level_Text", "3", 36);
            f.cooldownFiller = Picture(f.transform, "Cooldown", null, new Vector2(160, 160));
            f.cooldownFiller.type = Image.Type.Filled;
            f.cooldownFiller.fillAmount = 0.4f;
            f.gameObject.SetActive(kind == "Upgraded");
            if (kind == "Default") s.frameVisualizer.defaultFrame = f;
        }
    }

    private static GameObject PlayerCard(Transform holder)
    {
        var card = Node("PlayerOverview", holder, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(400, 80));
        card.gameObject.AddComponent<LayoutElement>().preferredHeight = 80;
        var ui = card.gameObject.AddComponent<GameplayPlayerOverviewUI>();
        ui.playerName = Label(card, "PlayerName_Text", "Player", 32).gameObject;
        ui.playerDeadOverlay = Stretch("DeadOverlay", card).gameObject;
        ui.healthSlider = Stretch("HealthBar", card).gameObject.AddComponent<Slider>();
        ui.healthSlider.maxValue = 100;
        ui.healthSlider.value = 40;
        var slots = Node("SpellSlots", card, new Vector2(0, 0), new Vector2(0, 0), new Vector2(100, 20), new Vector2(300, 40));
        var l = slots.gameObject.AddComponent<HorizontalLayoutGroup>();
        l.spacing = 4;
        l.padding = new RectOffset { left = 2, top = 1 };
        ui.spellSlotHolder = slots;
        var slot = Node("SpellSlot", slots, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(36, 36));
        slot.gameObject.AddComponent<GameplaySpellOverviewUI>().iconImage = slot.gameObject.AddComponent<Image>();
        Label(slot, "Level_Text", "2", 20);
        return card.gameObject;
    }
}
