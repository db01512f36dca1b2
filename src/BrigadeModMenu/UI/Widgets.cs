/*
 * Builds uGUI pieces in code, each a named GameObject with a RectTransform under the given parent.
 * Fill builds on Node, Box and Text build on Fill, and TextButton builds on Text. Boxes and texts
 * ignore raycasts, so clicks pass through them; only a text button's label takes clicks.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrigadeModMenu.UI;

/// <summary>The plain pieces the HUD editor draws with: rects, boxes, texts and text buttons.</summary>
internal static class Widgets {
    public static RectTransform Node(string name, Transform parent) {
        var r = new GameObject(name).AddComponent<RectTransform>();
        // False keeps the local position and scale as set, not the world ones, so the new rect is
        // placed relative to its parent.
        r.SetParent(parent, false);
        return r;
    }

    /// <summary>A rect filling its parent.</summary>
    public static RectTransform Fill(string name, Transform parent) {
        var r = Node(name, parent);
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
        return r;
    }

    public static Image Box(string name, Transform parent, Color color) {
        var img = Fill(name, parent).gameObject.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>A text in the language's font: the first loaded font that draws it.</summary>
    public static TMP_Text Text(string name, Transform parent, string text, float size) {
        var t = Fill(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        // When no font is returned, the component keeps its default font and material.
        var font = Lang.FontFor(text);
        if (font != null) { t.font = font; t.fontSharedMaterial = font.material; }
        return t;
    }

    public static Button TextButton(string name, Transform parent, string text, float size, Action onClick) {
        var label = Text(name, parent, text, size);
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = true;
        var button = label.gameObject.AddComponent<Button>();
        // The label is the button's target graphic, so its raycast, turned back on above, is what
        // takes the click.
        button.targetGraphic = label;
        button.onClick.AddListener((UnityAction)onClick);
        return button;
    }
}
