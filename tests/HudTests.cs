/*
 * Drives the mod menu's HUD recorder and layout editor end to end. A helper raises the mission HUD
 * and registers two mod elements whose getters and setters write into Spot records, then lets the
 * engine run until the recording file appears. Tests open the editor from Options or directly,
 * find its preview and per-element holders by name, and steer them with simulated mouse drags,
 * wheel notches and gamepad taps, checking the Spot values and on-screen corners. Other tests read
 * the binary file and its text outline, or write an older-format file by hand. Dispose undoes the
 * shared HUD, editor and screen size so each test starts alike.
 */
using System;
using System.IO;
using System.Linq;
using BrigadeModMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>The HUD recording and the HUD layout editor, through the stand-in
/// mission HUD with two mods' objects on it, the Options screen, mouse, keyboard and gamepad.</summary>
public sealed class HudTests : IDisposable
{
    /// <summary>
    /// The recording file in the host's config folder; its text outline sits beside it under the
    /// same name with a .txt extension, as the recording test reads it.
    /// </summary>
    private static string Bin => Path.Combine(Host.ConfigPath, "BrigadeModMenu_hud.bin");
    /// <summary>
    /// The null-forgiving operator assumes a mouse device exists once the host has booted; drags
    /// and wheel notches all go through it.
    /// </summary>
    private static Mouse Mouse => Mouse.current!;
    /// <summary>
    /// Set by Mission and destroyed in Dispose; the version 7 test destroys the HUD early and
    /// clears this itself.
    /// </summary>
    private Canvas? _hud;

    /// <summary>A mod's element: its live root and the values the editor's setters gave it.</summary>
    private sealed class Spot
    {
        /// <summary>
        /// Whatever this holds is what the element's Live callback returns, so the editor measures
        /// and previews this transform.
        /// </summary>
        public RectTransform Live = null!;
        /// <summary>
        /// Dims starts at 300×200, the same value Reset restores and Mission copies into the
        /// panel's sizeDelta, so the live panel and the stored value agree before any edit.
        /// </summary>
        public Vector2 Offset, Dims = new(300, 200);
        /// <summary>
        /// Size and Offset only change through the editor's setters, so a test reads exactly what
        /// the editor wrote.
        /// </summary>
        public float Size = 1;
        /// <summary>
        /// Counts calls to the element's Place callback; the first test expects exactly one more
        /// after a wheel notch.
        /// </summary>
        public int Places;
    }

    // Other tests must not see a mission HUD or the editor.
    public void Dispose()
    {
        // Closed unconditionally, so a test that failed midway still leaves no editor for the next
        // one.
        HudEditor.Close();
        if (_hud != null) Object.Destroy(_hud.gameObject);
        // Object.Destroy only takes effect at the end of a frame, so one frame runs before the
        // next test looks for canvases; the screen then goes back to the 3840×2160 the first test
        // changes.
        Engine.Frame();
        (Screen.width, Screen.height) = (3840, 2160);
    }

    /// <summary>The mission HUD up, with the timer the builder puts in its health panel (an element
    /// with a size) and a panel at the centre of the screen (an element with width and height).</summary>
    private (Spot timer, Spot panel) Mission(params string[] hide)
    {
        // Each call builds a new mission HUD and keeps it in _hud for Dispose.
        _hud = GameBuilders.MissionHud();
        // The timer comes from the built HUD, inside its health panel, so it is asked for a size
        // rather than for width and height.
        var timer = new Spot { Live = (RectTransform)_hud.transform.Find("HealthDisplay_Panel/ModTimer")! };
        // A new RectTransform has centred anchors, and parenting with worldPositionStays false
        // keeps its local layout, so the panel sits at the canvas centre.
        var panel = new Spot { Live = new GameObject("ModPanel").AddComponent<RectTransform>() };
        panel.Live.SetParent(_hud.transform, false);
        panel.Live.sizeDelta = panel.Dims;
        // Both elements get the same hide list, so names given to Recorded hide those parts of the
        // preview whichever element is edited.
        HudEditor.Register(Element("Tests.Timer", timer, false, hide));
        HudEditor.Register(Element("Tests.Panel", panel, true, hide));
        return (timer, panel);
    }

    /// <summary>
    /// The dims flag picks which pair of callbacks exists: false gives a scalar size from 0.5 to
    /// 1.5 in 0.25 steps and leaves the dimension pair null; true gives width and height from
    /// 100×80 to 600×400 and leaves the size pair null. Build draws a child named Drawn under the
    /// editor's holder, which the first test finds; Place only counts calls.
    /// </summary>
    private static HudElement Element(string name, Spot s, bool dims, string[] hide) => new()
    {
        Name = name, Live = () => s.Live, HideFromPreview = hide,
        Build = h => { var r = new GameObject("Drawn").AddComponent<RectTransform>(); r.SetParent(h, false); return r; },
        Place = _ => s.Places++,
        GetOffset = () => s.Offset, SetOffset = v => s.Offset = v,
        GetSize = dims ? null : () => s.Size, SetSize = dims ? null : v => s.Size = v,
        MinSize = 0.5f, MaxSize = 1.5f, SizeStep = 0.25f,
        GetDimensions = dims ? () => s.Dims : null, SetDimensions = dims ? v => s.Dims = v : null,
        MinDimensions = new Vector2(100, 80), MaxDimensions = new Vector2(600, 400),
        Reset = () => { s.Offset = Vector2.zero; s.Size = 1; s.Dims = new Vector2(300, 200); },
    };

    /// <summary>The mission HUD up and recorded afresh by the editor's first look.</summary>
    private (Spot timer, Spot panel) Recorded(params string[] hide)
    {
        // Deleting the file before the HUD exists makes the editor's first look record from
        // scratch instead of reusing an older recording.
        Host.Boot();
        File.Delete(Bin);
        var spots = Mission(hide);
        // A tenth of a second is enough for that first look, and the file check makes a test fail
        // here if nothing was recorded.
        Engine.Run(0.1f);
        Assert.True(File.Exists(Bin));
        return spots;
    }

    /// <summary>
    /// Found by name among all RectTransforms, so it returns null once the editor is closed, which
    /// the tests assert.
    /// </summary>
    private static Transform? Editor() => Object.FindObjectsOfType<RectTransform>().FirstOrDefault(c => c.name == "BrigadeModMenu_HudEditor");

    /// <summary>
    /// Each registered element gets a holder named Element_ plus its element name directly under
    /// the editor root.
    /// </summary>
    private static RectTransform Holder(string name) => (RectTransform)Editor()!.Find("Element_" + name)!;
    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order, so
    /// indices 0 and 2 span the rect and 3 is the bottom-right resize corner; it writes into an
    /// IL2CPP array, hence the Il2CppStructArray.
    /// </summary>
    private static Vector2 Corner(RectTransform r, int i)
    {
        var c = new Il2CppStructArray<Vector3>(4);
        r.GetWorldCorners(c);
        return c[i];
    }

    /// <summary>
    /// Midpoint of the bottom-left and top-right corners, used directly as a mouse position for
    /// drags.
    /// </summary>
    private static Vector2 Centre(RectTransform r) => (Corner(r, 0) + Corner(r, 2)) / 2;
    /// <summary>
    /// Two rects compare equal only when both their bottom-left and top-right corners match, that
    /// is when they cover the same area.
    /// </summary>
    private static (Vector2, Vector2) OnScreen(Transform r) => (Corner((RectTransform)r, 0), Corner((RectTransform)r, 2));

    /// <summary>
    /// The pointer is placed before the press so the button goes down over the start point, and it
    /// moves to the end point only while held.
    /// </summary>
    private static void Drag(Vector2 from, Vector2 to)
    {
        Mouse.position.Set(from);
        Tap(Mouse.leftButton, () => Mouse.position.Set(to));
    }

    /// <summary>
    /// A positive notch grows the picked element's size by one step and a negative one shrinks it,
    /// as the size tests show.
    /// </summary>
    private static void Wheel(float notch)
    {
        Mouse.scroll.Set(new Vector2(0, notch));
        Engine.Frame();
    }

    /// <summary>
    /// Press, an optional move while held, and release each get their own frame, so a press and its
    /// release are seen in separate updates.
    /// </summary>
    private static void Tap(ButtonControl b, Action? held = null)
    {
        b.Press();
        Engine.Frame();
        if (held != null) { held(); Engine.Frame(); }
        b.Release();
        Engine.Frame();
    }

    private static void ClickReset() => Host.Click(Editor()!.Find("Toolbar/Reset")!.GetComponent<Button>()!);
    private static TMP_Text Text(Transform t, string path) => t.Find(path)!.GetComponent<TMP_Text>()!;

    /// <summary>On a 1920×1080 screen, where the game's canvases are scaled by a half.</summary>
    [Fact]
    public void TheEditorOpensFromTheModsTabMovesResizesAndResetsTheElementsAndClosesBackToIt()
    {
        Host.Boot();
        // The file is removed so the Options page starts without a recording and shows the note
        // asking for a mission.
        File.Delete(Bin);
        (Screen.width, Screen.height) = (1920, 1080);
        var (timer, panel) = Mission();
        _hud!.gameObject.SetActive(false); // between missions
        var options = Host.OpenOptions();
        try
        {
            var page = Host.OpenPage(options, "HUD layout");
            const string note = "Play a mission once, so the HUD can be recorded for the editor.";
            Host.Row(page, note);
            _hud.gameObject.SetActive(true); // a mission: the editor's next look records its HUD
            // 3.1 seconds leaves time for one of the editor's periodic looks to find the active
            // HUD and record it.
            Engine.Run(3.1f);
            Assert.True(File.Exists(Bin));
            Engine.Run(0.3f); // the page's next refresh
            // Host.Row throws when no row has that text, so this asserts that the note is gone
            // after the refresh.
            Assert.ThrowsAny<Exception>(() => Host.Row(page, note));

            Host.Click(Host.Row(page, "Edit the HUD layout").GetComponentInChildren<Button>()!);
            Engine.Frame();
            // Opening the editor hides the whole Options screen.
            Assert.False(options.gameObject.activeInHierarchy);
            var health = Editor()!.Find("Preview/HUD_Canvas/HealthDisplay_Panel")!;
            Assert.NotNull(health.Find("HealthText"));
            // The preview's copy of the health panel covers the same screen rect as the live one.
            Assert.Equal(OnScreen(_hud.transform.Find("HealthDisplay_Panel")!), OnScreen(health));
            var holder = Holder("Tests.Timer");
            Assert.NotNull(holder.Find("Drawn"));
            Assert.Equal(OnScreen(timer.Live), OnScreen(holder));
            Assert.Equal(OnScreen(panel.Live), OnScreen(Holder("Tests.Panel")));
            var at = Centre(holder);

            // At 1920×1080 the canvas scale is a half, so a drag of 100,50 screen pixels is
            // 200,100 canvas units, which is the offset stored; the holder's centre follows the
            // pointer exactly.
            Drag(at, at + new Vector2(100, 50));
            Assert.Equal(new Vector2(200, 100), timer.Offset);
            Assert.Equal(at + new Vector2(100, 50), Centre(holder));
            var placed = timer.Places;
            // The picked timer grows one 0.25 step, from 1 to 1.25, and the element is placed once
            // more.
            Wheel(1);
            Assert.Equal(1.25f, timer.Size, 3);
            Assert.Equal(placed + 1, timer.Places);
            ClickReset();
            Assert.Equal((Vector2.zero, 1f), (timer.Offset, timer.Size));

            holder = Holder("Tests.Panel");
            Drag(Centre(holder), Centre(holder)); // a click picks it, and shows its corner
            // Index 3 is the bottom-right corner, the handle that resizes.
            var corner = Corner(holder, 3);
            // 25,-15 screen pixels are 50,-30 canvas units at half scale; pulling the bottom-right
            // corner right and down adds 50 to the width and 30 to the height, giving 350×230 from
            // 300×200, while the offset stays zero.
            Drag(corner, corner + new Vector2(25, -15));
            Assert.Equal(new Vector2(350, 230), panel.Dims);
            // The holder's sizeDelta takes the new size too, so the preview shows it at once.
            Assert.Equal(new Vector2(350, 230), holder.sizeDelta);
            Assert.Equal(Vector2.zero, panel.Offset);
            ClickReset();
            Assert.Equal(new Vector2(300, 200), panel.Dims);

            // Done closes the editor and returns to the Mods panel of the still-open Options
            // screen.
            Host.Click(Editor()!.Find("Toolbar/Done")!.GetComponent<Button>()!);
            Engine.Frame();
            Assert.Null(Editor());
            Assert.True(Host.ModsPanel(options).gameObject.activeInHierarchy);
        }
        finally { Host.CloseOptions(options); }
    }

    [Fact]
    public void TheRecordingKeepsTheGamesPanelsAsARunStartsAndIsBuiltAgainInTheCurrentLanguage()
    {
        // Only the timer is kept, to check its parent after recording.
        var (timer, _) = Recorded();
        var outline = File.ReadAllText(Path.ChangeExtension(Bin, ".txt"));
        // Lines are trimmed so leading whitespace does not defeat the StartsWith checks.
        var lines = outline.Split('\n').Select(l => l.Trim()).ToArray();
        foreach (var kept in new[] { "SpellSlotsDisplay_Panel", "HealthDisplay_Panel", "PartyInfo_Panel", "Artifacts_Panel", "LevelDisplay_Panel", "RunProgress_Panel" })
            Assert.Contains(lines, l => l.StartsWith(kept + " "));
        // Mid-run panels, the mods' objects, the other layouts and frames, a run's state.
        foreach (var dropped in new[] { "Tutorial_Panel", "Dead_Panel", "ObjectiveDetails_Panel", "ModTimer", "ModPanel", "Layout_3Slots", "Frame_Upgraded", "StoreHighlight", "Triggered", "Stack", "Spell_Fireball", "ArtifactSlot_3" })
            Assert.DoesNotContain(dropped, outline);
        // Four slots laid out side by side, the orb at level 1 in each and in the teammates' rows.
        Assert.Equal(4, lines.Where(l => l.StartsWith("SpellSlot_")).Select(l => l.Split(' ')[3]).Distinct().Count());
        // Sixteen orbs at level 1: four in the player's slots plus four in each of the three
        // teammates' rows.
        Assert.Equal(16, lines.Count(l => l.Contains("img[Spell_Orb ")));
        Assert.Equal(16, lines.Count(l => l.Contains("text[\"1\"]")));
        // Health is recorded full, 118/118, while the live HUD keeps the 90/118 checked below.
        Assert.Contains("text[\"118/118\"]", outline);
        // A Fill stretched over its whole parent, anchors 0,0 to 1,1.
        Assert.Contains(lines, l => l.StartsWith("Fill a(0,0)-(1,1)"));
        // Three scrolls, one of each in type order, where the live row's layout puts a third slot.
        Assert.Equal(new[] { "Scroll_Ember", "Scroll_Ward", "Scroll_Haste" },
            lines.Where(l => l.Contains("img[Scroll_")).Select(l => l.Split("img[")[1].Split(' ')[0]));
        // ArtifactSlot_2 is inactive in the live HUD yet recorded with its anchors, pivot and
        // position.
        Assert.Contains("ArtifactSlot_2 a(0,1)-(0,1) p(0.5,0.5) pos(428,-60)", outline);
        for (var i = 1; i <= 3; i++) Assert.Contains($"text[\"Teammate {i}\"]", outline);
        Assert.Contains("SpellSlot a(0,1)-(0,1) p(0,1) pos(122,-1)", outline);
        // The live HUD is as it was.
        Assert.Equal("90/118", Text(_hud!.transform, "HealthDisplay_Panel/HealthText").text);
        // The live HUD keeps the three-slot layout that the recording replaced with four slots.
        Assert.True(_hud.transform.Find("SpellSlotsDisplay_Panel/Layout_3Slots")!.gameObject.activeSelf);
        Assert.False(_hud.transform.Find("Artifacts_Panel/ArtifactSlot_2")!.gameObject.activeSelf);
        // Still one party row live, against three teammates in the recording.
        Assert.Equal(1, _hud.transform.Find("PartyInfo_Panel/Content")!.childCount);
        // The timer is still under the HUD's health panel, so recording left the mod's object
        // where it was.
        Assert.Same(_hud.transform, timer.Live.parent!.parent);

        // The mod's picture is kept by name, a copy with its pixels.
        var icon = HudEditor.Picture("ModTimer_Icon")!;
        // The stored picture is a different sprite object from the live one, yet has the same
        // first pixel.
        Assert.NotEqual(timer.Live.GetComponentInChildren<Image>()!.sprite, icon);
        Assert.Equal(new Color32(250, 220, 60, 255), icon.texture.GetPixels32()[0]);
        // A collected picture is read again from the file.
        Object.DestroyImmediate(icon);
        // After the copy is destroyed, Picture still returns a sprite with the same pixels, read
        // again from the recording file.
        Assert.Equal(new Color32(250, 220, 60, 255), HudEditor.Picture("ModTimer_Icon")!.texture.GetPixels32()[0]);

        // A German table entry and an entry in the menu's own strings let the rebuilt preview be
        // checked in another language.
        LocalizationSettings.StringDatabase.AddTable("HUD", "de").AddEntry("level_label", 0, "Stufe");
        Lang.Add("de", "Teammate", "Mitspieler");
        var english = LocalizationSettings.SelectedLocale;
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("de");
        try
        {
            // 0.6 seconds lets the locale change take effect before the editor builds its preview.
            Engine.Run(0.6f);
            HudEditor.Open();
            var preview = Editor()!.Find("Preview/HUD_Canvas")!;
            Assert.Equal("Stufe", Text(preview, "LevelDisplay_Panel/Level_Label").text);
            var name = Text(preview, "PartyInfo_Panel/Content/PlayerOverview/PlayerName_Text");
            Assert.Equal("Mitspieler 1", name.text);
            Assert.Same(GameBuilders.Font, name.font);
            var frame = preview.Find("SpellSlotsDisplay_Panel/Layout_4Slots/SpellSlot_3/Frame_Default")!;
            // The slot icon's picture is rebuilt from the file, checked by its first pixel, and
            // its cooldown fill is zero.
            Assert.Equal(new Color32(90, 160, 255, 255), frame.Find("Icon")!.GetComponent<Image>()!.sprite!.texture.GetPixels32()[0]);
            Assert.Equal(0f, frame.Find("Cooldown")!.GetComponent<Image>()!.fillAmount);
        }
        finally
        {
            // The locale is restored and time run again so later tests see English.
            LocalizationSettings.SelectedLocale = english;
            Engine.Run(0.6f);
        }
    }

    [Fact]
    public void TheFileStartsWithItsTagTheGameVersionAndThePicturesTheModsUse()
    {
        Recorded();
        using var r = new BinaryReader(File.OpenRead(Bin));
        // BinaryReader.ReadString reads a length-prefixed string, matching the
        // BinaryWriter.Write(string) used for the hand-written version 7 file below.
        Assert.Equal("BMMHUD8", r.ReadString());
        Assert.Equal(Application.version, r.ReadString());
        Assert.Equal(5, r.ReadInt32()); // the mod's picture first, then the orb and three scrolls
        Assert.Equal("ModTimer_Icon", r.ReadString());
        // The picture is 4 by 4 pixels.
        Assert.Equal((4, 4), (r.ReadInt32(), r.ReadInt32()));
        Assert.Equal((0.5f, 0.5f, 100f), (r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        Assert.Equal((1f, 1f, 1f, 1f), (r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        // Pixel bytes come with an Int32 length prefix; 4×4 pixels at four bytes each is 64, and
        // the first four bytes are one RGBA pixel.
        var px = r.ReadBytes(r.ReadInt32());
        Assert.Equal(64, px.Length);
        Assert.Equal(new byte[] { 250, 220, 60, 255 }, px[..4]);
    }

    [Fact]
    public void TheHudIsRecordedAgainOnlyWhenAWantedPictureIsMissingOrTheGameVersionChanges()
    {
        var (timer, _) = Recorded();
        // Splitting the log written during the run on the phrase gives one more piece than there
        // are recordings.
        int Recordings(float seconds)
        {
            var mark = Host.LogMark;
            Engine.Run(seconds);
            return Host.LogSince(mark).Split("recorded the mission HUD").Length - 1;
        }
        // Nothing changed, so several seconds of looking record nothing.
        Assert.Equal(0, Recordings(3.1f));
        // A new sprite on the live timer is a picture the recording lacks, which triggers one
        // recording that adds it.
        timer.Live.GetComponentInChildren<Image>()!.sprite = GameBuilders.GameSprite("Tests_NewIcon", new Color32(1, 2, 3, 255));
        Assert.Equal(1, Recordings(3.1f));
        Assert.NotNull(HudEditor.Picture("Tests_NewIcon"));
        var version = Application.version;
        // The stored game version now differs from Application.version.
        Application.version = "9.9.9-tests";
        try
        {
            Assert.Equal(0, Recordings(1f)); // looked at every few seconds only
            // Within 2.5 seconds more, the next look sees the version change and records once.
            Assert.Equal(1, Recordings(2.5f));
        }
        finally { Application.version = version; }
    }

    [Fact]
    public void SizesStepOnTheirGridAndStayWithinTheirLimits()
    {
        var (timer, panel) = Recorded();
        // 1.1 is off the 0.25 grid; the first notch snaps up to 1.25 rather than adding a step to
        // give 1.35.
        timer.Size = 1.1f;
        HudEditor.Open();
        var holder = Holder("Tests.Timer");
        // A click in place picks the timer without moving it.
        Drag(Centre(holder), Centre(holder));
        Wheel(1);
        Assert.Equal(1.25f, timer.Size, 3);
        Wheel(1);
        // 1.25 goes to 1.5, then stays at MaxSize 1.5.
        Wheel(1);
        Assert.Equal(1.5f, timer.Size, 3);
        // Five notches down go 1.25, 1.0, 0.75, 0.5 and then hold at MinSize 0.5.
        for (var i = 0; i < 5; i++) Wheel(-1);
        Assert.Equal(0.5f, timer.Size, 3);

        holder = Holder("Tests.Panel");
        Drag(Centre(holder), Centre(holder));
        var corner = Corner(holder, 3);
        // A drag far past the limits clamps the panel to MaxDimensions 600×400.
        Drag(corner, corner + new Vector2(1000, -1000));
        Assert.Equal(new Vector2(600, 400), panel.Dims);
        // The corner is read again because the holder has grown.
        corner = Corner(holder, 3);
        // Dragging far the other way clamps to MinDimensions 100×80.
        Drag(corner, corner + new Vector2(-2000, 2000));
        Assert.Equal(new Vector2(100, 80), panel.Dims);
    }

    [Fact]
    public void ThePreviewHidesThePartsTheElementsNameAndTheBackButtonReturnsToOptionsMods()
    {
        // Each element's HideFromPreview gets both names; one is a whole panel, the other a child
        // inside the health panel.
        Recorded("PartyInfo_Panel", "HealthText");
        var options = Host.OpenOptions(); // on its first tab; a mod opens the editor from there
        try
        {
            HudEditor.Open();
            Assert.False(options.gameObject.activeInHierarchy);
            var preview = Editor()!.Find("Preview/HUD_Canvas")!;
            Assert.False(preview.Find("PartyInfo_Panel")!.gameObject.activeSelf);
            Assert.False(preview.Find("HealthDisplay_Panel/HealthText")!.gameObject.activeSelf);
            // Only the named child is hidden; its sibling Bar stays visible.
            Assert.True(preview.Find("HealthDisplay_Panel/Bar")!.gameObject.activeSelf);
            // The gamepad's east button acts as Back and closes the editor.
            Tap(Gamepad.current!.buttonEast);
            Assert.Null(Editor());
            Assert.True(Host.ModsPanel(options).gameObject.activeInHierarchy);
            // Back returns to the Mods panel rather than to the first tab Options was opened on.
            Assert.False(options.subPanels[0].Panel!.gameObject.activeSelf);
        }
        finally { Host.CloseOptions(options); }
    }

    [Fact]
    public void AVersion7RecordingStillReads()
    {
        Recorded(); // its save drops the recording read before
        // The mission HUD is destroyed, and a frame runs so it is gone, before the old-format file
        // is written.
        Object.Destroy(_hud!.gameObject);
        _hud = null;
        Engine.Frame();
        // Written by hand in the older format: tag, game version, picture count, then the pictures
        // and a node tree.
        using (var w = new BinaryWriter(File.Create(Bin)))
        {
            w.Write("BMMHUD7");
            w.Write("1.0.0");
            w.Write(1); // one picture: name, size, pivot, pixels per unit, border, pixels
            w.Write("Old_Icon");
            // Width 1, height 1, pivot 0.5,0.5, 100 pixels per unit, four zero border values, then
            // a pixel byte count of 4 for the single RGBA pixel that follows.
            foreach (var v in new object[] { 1, 1, 0.5f, 0.5f, 100f, 0f, 0f, 0f, 0f, 4 }) Write(w, v);
            w.Write(new byte[] { 10, 20, 30, 255 });
            // Nodes go depth first, each ending with its child count: Old_HUD has two children,
            // Old_Label with text and Old_Bar using picture 0, Old_Icon.
            Node(w, "Old_HUD", -1, null, 2);
            Node(w, "Old_Label", -1, "Hello", 0);
            Node(w, "Old_Bar", 0, null, 0);
        }
        HudEditor.Open();
        // The old file's root node becomes the preview's root under the name it was written with.
        var root = Editor()!.Find("Preview/Old_HUD")!;
        Assert.Equal("Hello", Text(root, "Old_Label").text);
        // Old_Bar's image takes picture index 0, so its first pixel is the one written above.
        Assert.Equal(new Color32(10, 20, 30, 255), root.Find("Old_Bar")!.GetComponent<Image>()!.sprite!.texture.GetPixels32()[0]);
    }

    private static void Write(BinaryWriter w, object v)
    {
        // Each boxed value goes through the BinaryWriter overload for its runtime type, so a mixed
        // array lays out ints, floats, bools and strings in order; any other type is cast to
        // string.
        if (v is int i) w.Write(i);
        else if (v is float f) w.Write(f);
        else if (v is bool b) w.Write(b);
        else w.Write((string)v);
    }

    /// <summary>A v7 node: rect, scale and rotation, an image, a text without table and key, alpha, masks, children.</summary>
    private static void Node(BinaryWriter w, string name, int sprite, string? text, int kids)
    {
        // The name comes first, then the fixed run of rect, scale and rotation values.
        w.Write(name);
        foreach (var v in new object[] { true, 0f, 0f, 1f, 1f, 0.5f, 0.5f, 0f, 0f, 0f, 0f, 1f, 1f, 0f }) Write(w, v);
        // A bool flag says whether image fields follow; sprite -1 writes false and nothing more.
        w.Write(sprite >= 0);
        if (sprite >= 0)
            foreach (var v in new object[] { sprite, 0, 1f, 1f, 1f, 1f, 0, 1f, 0, true, false, 1f, true }) Write(w, v);
        // Likewise a text flag; a text node writes its text first, then a fixed run of font and
        // layout values.
        w.Write(text != null);
        if (text != null)
            foreach (var v in new object[] { text, "GameFont", "", 36f, false, 18f, 72f, 1f, 1f, 1f, 1f, 514, 0, 0, 0, 0f, 0f, true }) Write(w, v);
        // Alpha, two mask flags and the child count close the node; the caller writes its children
        // right after it.
        foreach (var v in new object[] { 1f, false, false, kids }) Write(w, v);
    }
}
