using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrigadeModMenu.UI;

namespace BrigadeModMenu;

internal static class HudRecorder
{
    private const int SampleScrollCount = 3;

    /// <summary>The game's own HUD holds demo content in some places: its spell slots show random
    /// spells, and the scroll row shows a fixed sample. What is drawn for real, though, is the code
    /// that fills those things in. This records a copy of the HUD and redoes that part with what it
    /// knows in the menu - the orb spell where there are spell slots, one of each scroll where there
    /// is a scroll row - then keeps the result as an image the menu can show. It also pulls
    /// everything this mod puts on the HUD out of the copy, so the image is of the game and nothing
    /// it has bolted on. The live HUD does not change.</summary>
    public static void Record(List<string> modPrefixes, IEnumerable<string> modSprites)
    {
        var hud = Object.FindObjectsOfType<SpellSlotsDisplay>()
            .Select(s => s.GetComponentInParent<Canvas>()?.rootCanvas).FirstOrDefault(c => c != null);
        if (hud == null) return;
        // The copy is parented under an inactive object, so it is never drawn and its scripts do
        // not wake while it is edited.
        var parking = new GameObject("BrigadeModMenu_HudRecording");
        parking.SetActive(false);
        try
        {
            var root = Object.Instantiate(hud.gameObject, parking.transform, false).transform;
            // This runs backwards because DestroyImmediate removes the child at once and shifts
            // the later indices down.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                var child = root.GetChild(i);
                if (!GameParts.Contains(child.name)) Object.DestroyImmediate(child.gameObject);
            }
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                // The list was taken before any destroying, so it can still hold descendants of
                // objects removed earlier in this loop. Those are skipped.
                if (t == null || t.WasCollected || t == root) continue;
                // Names match the leave-out set exactly, and mod prefixes are compared ordinally,
                // case included.
                if (LeaveOut.Contains(t.name) || modPrefixes.Exists(p => t.name.StartsWith(p, System.StringComparison.Ordinal)))
                    Object.DestroyImmediate(t.gameObject);
            }
            BlankSpellSlots(root);
            FullHealth(root);
            // If the scrolls fail, only that is logged, and the recording goes on without sample
            // scrolls.
            try { SampleScrolls(hud.transform, root); }
            catch (System.Exception e) { ModMenuMod.Log.Warning("HUD recording, scrolls: " + e.Message); }
            AddTeammates(hud.transform, root);
            HudRecording.Save(root, modSprites);
            try { HudRecording.Dump(root); }
            catch (System.Exception e) { ModMenuMod.Log.Warning("HUD dump: " + e.Message); }
        }
        catch (System.Exception e) { ModMenuMod.Log.Warning($"HUD recording: {e}"); }
        finally { Object.Destroy(parking); }
    }

    /// <summary>The game's own panels under the root canvas that are kept in the copy; every other
    /// child of the root is dropped.</summary>
    internal static readonly HashSet<string> GameParts = new()
    {
        "SpellSlotsDisplay_Panel", "HealthDisplay_Panel", "PartyInfo_Panel", "Artifacts_Panel",
        "LevelDisplay_Panel", "ReviveManagerDisplay", "RunProgress_Panel", "RunInfoVisualizers",
    };
    /// <summary>Panels that only appear mid-run, when still there - and these are empty when there.</summary>
    internal static readonly HashSet<string> LeaveOut = new()
    {
        "ObjectiveResult_Panel", "BossResult_Panel", "FakeBossHealthBar", "CinematicCrop_Panel",
        "ObjectiveDetails_Panel", "Dead_Panel",
    };

    /// <summary>Shows the base orb in every spell slot, at full cooldown and level 1 - which is
    /// what a player with nothing learned is carrying.</summary>
    private static void BlankSpellSlots(Transform copy)
    {
        var panel = copy.Find("SpellSlotsDisplay_Panel");
        if (panel == null) return;
        // of the slot layouts, only the four-slot one is shown
        for (int i = 0; i < panel.childCount; i++)
        {
            var layout = panel.GetChild(i);
            if (layout.name.StartsWith("Layout_", System.StringComparison.Ordinal))
                layout.gameObject.SetActive(layout.name == "Layout_4Slots");
        }
        foreach (var slot in panel.GetComponentsInChildren<SpellSlot>(true)) Blank(slot);
    }

    private static void Blank(SpellSlot slot)
    {
        if (slot.affectedByHighlightedStoreCardIndicator != null)
            slot.affectedByHighlightedStoreCardIndicator.SetActive(false);
        // only the slot's default frame is shown; the other frames are hidden
        var frame = slot.frameVisualizer != null ? slot.frameVisualizer.defaultFrame : null;
        foreach (var f in slot.GetComponentsInChildren<SpellFrame>(true))
            f.gameObject.SetActive(frame != null && f.Pointer == frame.Pointer);
        if (frame == null) return;
        var orb = OrbIcon();
        if (frame.spellIcon != null) { frame.spellIcon.gameObject.SetActive(orb != null); frame.spellIcon.sprite = orb; frame.spellIcon.enabled = orb != null; }
        if (frame.spellLevel != null) { frame.spellLevel.gameObject.SetActive(true); frame.spellLevel.text = "1"; }
        // A fill of 0 draws none of the cooldown overlay.
        if (frame.cooldownFiller != null) frame.cooldownFiller.fillAmount = 0;
    }

    /// <summary>Puts three scrolls in the same slots the game puts them in, one of each. The
    /// artifacts row is made by the game - these are the same objects, deactivated.</summary>
    private static void SampleScrolls(Transform hud, Transform copy)
    {
        // Slot indices come from the live row and are then used on the copy. This only holds while
        // the copy's Artifacts_Panel keeps the same children in the same order.
        var row = hud.Find("Artifacts_Panel");
        var sample = copy.Find("Artifacts_Panel");
        var panel = row != null ? row.GetComponent<ArtifactsPanel>() : null;
        if (row == null || sample == null || panel == null) return;
        // every scroll that has an icon, one of each, in type order
        var all = new List<ArtifactData>();
        foreach (var a in Resources.FindObjectsOfTypeAll<ArtifactData>()) if (a != null && a.Icon != null) all.Add(a);
        // Sorting by type makes the same scrolls get picked every time.
        all.Sort((a, b) => a.ArtifactType.CompareTo(b.ArtifactType));
        if (all.Count == 0) return;
        var slots = new List<int>();
        for (int i = 0; i < row.childCount; i++)
            if (row.GetChild(i).GetComponent<ArtifactVisual>() != null) slots.Add(i);
        // With 6 slots and 10 scrolls, the count is 3. With 2 slots, it is 2.
        int count = System.Math.Min(SampleScrollCount, System.Math.Min(slots.Count, all.Count));
        if (count == 0) { ModMenuMod.Log.Warning($"HUD recording: no scroll slots found ({slots.Count} slots, {all.Count} scrolls)"); return; }
        // The copy is not laid out where it sits, so the slot positions are taken from a laid-out
        // copy of the live row.
        var spots = LayOutScrolls(hud, row, slots, count);
        for (int i = 0; i < count; i++)
        {
            var slot = sample.GetChild(slots[i]);
            slot.gameObject.SetActive(true);
            var r = slot.GetComponent<RectTransform>();
            var s = spots[i];
            // Only the placement is copied over. Sprites and state are set below.
            r.anchorMin = s.anchorMin; r.anchorMax = s.anchorMax; r.pivot = s.pivot; r.anchoredPosition = s.anchoredPosition; r.sizeDelta = s.sizeDelta;
            var visual = slot.GetComponent<ArtifactVisual>();
            if (visual.artifactImage != null)
            {
                visual.artifactImage.sprite = all[i].Icon;
                visual.artifactImage.enabled = true;
                visual.artifactImage.gameObject.SetActive(true);
            }
            // "used" flashes and a half-charged cooldown are the state of a run being played
            if (visual.artifactTriggeredImage != null) visual.artifactTriggeredImage.gameObject.SetActive(false);
            if (visual.cooldownFillImage != null) visual.cooldownFillImage.fillAmount = 0;
            if (visual.stackValueText != null) visual.stackValueText.gameObject.SetActive(false);
        }
        // the remaining slots are hidden
        for (int i = count; i < slots.Count; i++) sample.GetChild(slots[i]).gameObject.SetActive(false);
    }

    private static List<Placed> LayOutScrolls(Transform hud, Transform live, List<int> slots, int count)
    {
        var result = new List<Placed>();
        var parking = new GameObject("BrigadeModMenu_ScrollLayout"); parking.SetActive(false);
        try
        {
            // The frame takes the canvas size, so stretched anchors in the copy resolve against
            // real dimensions. If the HUD has no RectTransform, 3840x2160 is used.
            var frame = parking.AddComponent<RectTransform>();
            var canvas = hud.GetComponent<RectTransform>();
            frame.sizeDelta = canvas != null ? canvas.rect.size : new Vector2(3840, 2160);
            var copy = Object.Instantiate(live.gameObject, parking.transform, false).transform;
            // only layout and drawing components are kept, so none of the game's own scripts run
            // on the copy
            foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Null entries are skipped. Anything that is not a layout or drawing component is
                // removed at once, while the parent is still inactive.
                if (b == null || b.TryCast<LayoutGroup>() != null || b.TryCast<LayoutElement>() != null
                    || b.TryCast<ContentSizeFitter>() != null || b.TryCast<AspectRatioFitter>() != null
                    || b.TryCast<UnityEngine.UI.Graphic>() != null) continue;
                Object.DestroyImmediate(b);
            }
            for (int i = 0; i < copy.childCount; i++)
            {
                // Only slot children are toggled. The first count slots are shown and the rest
                // hidden, so the layout spaces just those. Other children are left as they are.
                int k = slots.IndexOf(i);
                if (k >= 0) copy.GetChild(i).gameObject.SetActive(k < count);
            }
            // Activation comes only after stripping. An immediate layout rebuild is done on active
            // objects.
            parking.SetActive(true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(copy.GetComponent<RectTransform>());
            for (int i = 0; i < count; i++)
            {
                var r = copy.GetChild(slots[i]).GetComponent<RectTransform>();
                result.Add(new Placed { anchorMin = r.anchorMin, anchorMax = r.anchorMax, pivot = r.pivot, anchoredPosition = r.anchoredPosition, sizeDelta = r.sizeDelta });
            }
        }
        finally { Object.DestroyImmediate(parking); }
        return result;
    }

    private struct Placed { public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta; }

    /// <summary>Full health: sliders at their maximum, the fill bar whole, and the numbers.</summary>
    private static void FullHealth(Transform copy)
    {
        var panel = copy.Find("HealthDisplay_Panel");
        if (panel == null) return;
        // This does not notify, so no onValueChanged listeners run on the copy.
        foreach (var s in panel.GetComponentsInChildren<Slider>(true)) s.SetValueWithoutNotify(s.maxValue);
        var fill = panel.Find("Bar/Fill Area/Fill")?.GetComponent<RectTransform>();
        // The fill is stretched to the right edge whatever the slider did.
        if (fill != null) fill.anchorMax = new Vector2(1, fill.anchorMax.y);
        foreach (var text in panel.GetComponentsInChildren<TMPro.TMP_Text>(true))
        {
            // Only text with exactly one '/' is changed, so "90/118" becomes "118/118". Null text
            // is treated as empty and left alone.
            var parts = (text.text ?? "").Split('/');
            if (parts.Length == 2)
                // "90/118" becomes the maximum over itself, which is what full is drawn as
                text.text = parts[1].Trim() + "/" + parts[1].Trim();
        }
    }

    /// <summary>Three other players, as the pause page draws them: name, health, a row of spell
    /// slots. Put in the game's own teammate column, in place of what it held.</summary>
    private static void AddTeammates(Transform hud, Transform copy)
    {
        // the prefab is taken from the live party overview component
        var stock = hud.GetComponentInChildren<GameplayPartyOverviewUI>(true);
        var player = stock != null ? stock.playerOverviewPrefab : null;
        var content = copy.Find("PartyInfo_Panel/Content");
        if (player == null || content == null) return;
        // clear whatever the column held
        for (int i = content.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(content.GetChild(i).gameObject);
        // Spacing and padding are read from the live column's layout group. Without one, the
        // defaults are a step of 10 and no padding.
        var columnLayout = stock.content != null ? stock.content.GetComponent<VerticalLayoutGroup>() : null;
        float step = columnLayout != null ? columnLayout.spacing : 10, top = columnLayout != null ? -columnLayout.padding.top : 0, left = columnLayout != null ? columnLayout.padding.left : 0;
        for (int i = 0; i < 3; i++)
        {
            var square = Object.Instantiate(player, content, false);
            var r = square.GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0, 1); r.pivot = new Vector2(0, 1);
            // With height 80, spacing 10 and top padding 5, the squares sit at -5, -95 and -185.
            r.anchoredPosition = new Vector2(left, top); top -= r.rect.height + step;
            var overview = square.GetComponent<GameplayPlayerOverviewUI>();
            if (overview == null) continue;
            var name = overview.playerName != null ? overview.playerName.GetComponent<TMPro.TMP_Text>() : null;
            if (name != null) name.text = $"Teammate {i + 1}";
            if (overview.playerDeadOverlay != null) overview.playerDeadOverlay.SetActive(false);
            if (overview.healthSlider != null) overview.healthSlider.value = overview.healthSlider.maxValue;
            var slots = overview.spellSlotHolder;
            if (slots == null) continue;
            // base orbs at level 1, in four slots
            var filler = slots.childCount > 0 ? slots.GetChild(0).gameObject : null;
            while (filler != null && slots.childCount < 4) Object.Instantiate(filler, slots, false);
            var icon = OrbIcon();
            foreach (var slot in slots.GetComponentsInChildren<GameplaySpellOverviewUI>(true))
                if (slot.iconImage != null) { slot.iconImage.sprite = icon; slot.iconImage.enabled = icon != null; }
            foreach (var text in slots.GetComponentsInChildren<TMPro.TMP_Text>(true))
                if (text.name == "Level_Text") text.text = "1";
            // rebuilt, so they sit in a row rather than overlapping at the corner
            var l = slots.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (l != null) LayOut(slots, l);
        }
    }

    private static Sprite OrbIcon()
    {
        // Any failure looking up the orb gives null, and callers then hide the icon instead of
        // drawing an empty sprite.
        try { return SpellConfigurationRepository.Get(SpellType.Orb)?.IconContainer?.DefaultIcon; }
        catch { return null; }
    }

    /// <summary>Puts the active children where their layout group would, from the top left, by
    /// hand.</summary>
    private static void LayOut(Transform holder, HorizontalOrVerticalLayoutGroup layout)
    {
        var horizontal = layout.TryCast<HorizontalLayoutGroup>() != null;
        // Positions are measured from the top-left corner, so the vertical offset starts at minus
        // the top padding and grows more negative.
        float at = horizontal ? layout.padding.left : -layout.padding.top;
        for (int i = 0; i < holder.childCount; i++)
        {
            var child = holder.GetChild(i).GetComponent<RectTransform>();
            // Inactive children are skipped and take no space.
            if (child == null || !child.gameObject.activeSelf) continue;
            child.anchorMax = child.anchorMin = new Vector2(0, 1); child.pivot = new Vector2(0, 1);
            if (horizontal)
            { child.anchoredPosition = new Vector2(at, -layout.padding.top); at += child.rect.width + layout.spacing; }
            else
            { child.anchoredPosition = new Vector2(layout.padding.left, at); at -= child.rect.height + layout.spacing; }
        }
    }
}
