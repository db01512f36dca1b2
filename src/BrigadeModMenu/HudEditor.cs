using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrigadeModMenu.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using InputMouse = UnityEngine.InputSystem.Mouse;

namespace BrigadeModMenu;

/// <summary>The HUD layout editor. Mods register their HUD elements; while a mission HUD is up it
/// is recorded, and from the Mods tab the player opens the recording with every element drawn
/// over it, to move, resize and reset them.</summary>
public static class HudEditor {
    private static readonly List<HudElement> Elements = new List<HudElement>();
    /// <summary>Where each element sits with no offset, measured off its live root, by name.</summary>
    private static readonly Dictionary<string, Vector2> Bases = new Dictionary<string, Vector2>();
    private const string PageId = "BrigadeModMenu.hud";
    private static readonly Color Gold = new Color(0.96f, 0.76f, 0.3f, 1f);
    private static float _nextLook;

    private sealed class Shown {
        public HudElement Element = null!;
        public RectTransform Holder = null!;
        public RectTransform? Content;
        public Image Frame = null!;
        public RectTransform? Corner;
    }

    private static GameObject? _layer;
    private static RectTransform? _root;
    private static TMP_Text? _picked;
    private static readonly List<Shown> Drawn = new List<Shown>();
    private static readonly List<GameObject> HiddenOptions = new List<GameObject>();
    private static Shown? _selected;
    private static bool _resizing;
    private static Vector2 _dragFrom, _startOffset, _startDimensions;
    private static bool _dragging;

    /// <summary>Hands an element to the editor; one registered again under the same name replaces it.</summary>
    public static void Register(HudElement element) {
        if (element == null || string.IsNullOrEmpty(element.Name)) throw new ArgumentException("A HUD element needs a name");
        Elements.RemoveAll(e => e.Name == element.Name);
        Elements.Add(element);
        if (!Menu.Pages.Any(p => p.Id == PageId))
            Menu.Register(PageId, "HUD layout")
                .Button("Edit the HUD layout", Open)
                .Note(() => File.Exists(HudRecording.Path) ? "" : "Play a mission once, so the HUD can be recorded for the editor.");
        _nextLook = 0;
    }

    /// <summary>A picture kept with the recording, by name (those under the elements' live roots
    /// are kept), so an element's Build can draw it outside a mission; null when there is none.</summary>
    public static Sprite? Picture(string name) => HudRecording.Named(name);

    internal static void Tick() {
        if (_layer != null) {
            if (_layer.WasCollected) Forget();
            else Drive();
        }
        if (Elements.Count == 0 || Time.unscaledTime < _nextLook) return;
        _nextLook = Time.unscaledTime + 3f;
        if (UnityEngine.Object.FindObjectsOfType<SpellSlotsDisplay>().Length == 0) return;

        // The elements' live roots are the mods' own objects on the HUD: they are left out of the
        // recording, and the pictures they use are kept with it.
        var prefixes = new List<string>();
        var sprites = new HashSet<string>();
        foreach (var e in Elements) {
            var live = Live(e);
            if (live == null) continue;
            prefixes.Add(live.name);
            Measure(e, live);
            foreach (var img in live.GetComponentsInChildren<Image>(true))
                if (img.sprite != null) sprites.Add(img.sprite.name);
        }
        if (!HudRecording.IsCurrent() || HudRecording.MissesLoaded(sprites))
            HudRecorder.Record(prefixes, sprites);
    }

    private static RectTransform? Live(HudElement e) {
        try {
            var live = e.Live?.Invoke();
            return live != null && live.gameObject.activeInHierarchy ? live : null;
        } catch { return null; }
    }

    /// <summary>The live root's centre in its canvas's units from the canvas's centre, less the
    /// element's offset. The game's canvases share one scaler, so these are the editor's units too.</summary>
    private static void Measure(HudElement e, RectTransform live) {
        try {
            var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            live.GetWorldCorners(corners);
            var canvas = live.GetComponentInParent<Canvas>()!.rootCanvas.transform;
            Vector2 centre = canvas.InverseTransformPoint((corners[0] + corners[2]) * 0.5f);
            Bases[e.Name] = centre - (e.GetOffset?.Invoke() ?? Vector2.zero);
        } catch (Exception ex) { ModMenuMod.Log.Warning("HUD element " + e.Name + ": " + ex.Message); }
    }

    // ------------------------------------------------------------ the editor

    /// <summary>Opens the editor over the recorded HUD, in the options screen's canvas (its scale,
    /// raycaster and order are the game's own) with the canvas's other children hidden.</summary>
    public static void Open() {
        if (_layer != null) return;
        HiddenOptions.Clear();
        Transform? host = null;
        foreach (var s in UnityEngine.Object.FindObjectsOfType<SettingsPanel>()) {
            var canvas = s.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null) continue;
            host ??= canvas.transform;
            for (var i = 0; i < canvas.transform.childCount; i++) {
                var child = canvas.transform.GetChild(i).gameObject;
                if (child.activeSelf) { child.SetActive(false); HiddenOptions.Add(child); }
            }
        }

        if (host != null) {
            _root = Widgets.Fill("BrigadeModMenu_HudEditor", host);
            _layer = _root.gameObject;
        } else {
            // No options screen: a canvas of its own.
            _layer = new GameObject("BrigadeModMenu_HudEditor");
            _root = _layer.AddComponent<RectTransform>();
            _layer.AddComponent<Canvas>();
        }
        Widgets.Box("Backdrop", _root, new Color(0.08f, 0.08f, 0.1f, 1f));
        var preview = HudRecording.Build(Widgets.Fill("Preview", _root));
        if (preview != null)
            foreach (var e in Elements)
                foreach (var name in e.HideFromPreview ?? Array.Empty<string>())
                    foreach (var t in preview.GetComponentsInChildren<Transform>(true))
                        if (t.name == name) t.gameObject.SetActive(false);

        foreach (var e in Elements) {
            try { Drawn.Add(Draw(e)); }
            catch (Exception ex) { ModMenuMod.Log.Warning("HUD element " + e.Name + ": " + ex.Message); }
        }

        var bar = Widgets.Node("Toolbar", _root);
        bar.anchorMin = new Vector2(0, 1); bar.anchorMax = Vector2.one; bar.pivot = new Vector2(0.5f, 1);
        bar.sizeDelta = new Vector2(0, 110);
        bar.anchoredPosition = Vector2.zero;
        Widgets.Box("Background", bar, new Color(0, 0, 0, 0.7f));
        var title = Widgets.Text("Title", bar, Lang.T("HUD layout"), 52);
        title.rectTransform.offsetMin = new Vector2(40, 0);
        title.color = Gold;
        _picked = Widgets.Text("Picked", bar, Lang.T("Click an element to pick it. Drag to move, wheel to resize, Esc to close."), 38);
        _picked.rectTransform.offsetMin = new Vector2(480, 0);
        Place(Widgets.TextButton("Reset", bar, Lang.T("Reset"), 44, () => { if (_selected != null) Reset(_selected); }), -480);
        Place(Widgets.TextButton("Done", bar, Lang.T("Done"), 44, Close), -180);
        Lang.FitFonts(_root);
    }

    private static void Place(Button b, float x) {
        var r = (RectTransform)b.transform;
        r.anchorMin = r.anchorMax = new Vector2(1, 0.5f);
        r.sizeDelta = new Vector2(260, 90);
        r.anchoredPosition = new Vector2(x, 0);
    }

    /// <summary>An element's holder, placed by its offset and size, with the element drawn into it.</summary>
    private static Shown Draw(HudElement e) {
        var holder = Widgets.Node("Element_" + e.Name, _root!);
        var shown = new Shown { Element = e, Holder = holder };
        var live = Live(e);
        if (live != null) Measure(e, live);
        var size = e.GetDimensions?.Invoke() ?? (live != null ? live.rect.size : new Vector2(400, 200));
        holder.sizeDelta = size;
        shown.Content = e.Build?.Invoke(holder);
        shown.Frame = Widgets.Box("Frame", holder, new Color(Gold.r, Gold.g, Gold.b, 0.25f));
        shown.Frame.enabled = false;
        if (e.GetDimensions != null) {
            shown.Corner = Widgets.Box("Corner", holder, Gold).rectTransform;
            shown.Corner.anchorMin = shown.Corner.anchorMax = new Vector2(1, 0);
            shown.Corner.sizeDelta = new Vector2(40, 40);
            shown.Corner.gameObject.SetActive(false);
        }
        Refresh(shown);
        return shown;
    }

    /// <summary>The holder follows the element's offset and size, and the element its content.</summary>
    private static void Refresh(Shown s) {
        var e = s.Element;
        s.Holder.anchoredPosition = (Bases.TryGetValue(e.Name, out var b) ? b : Vector2.zero) + (e.GetOffset?.Invoke() ?? Vector2.zero);
        var size = e.GetSize?.Invoke() ?? 1f;
        s.Holder.localScale = new Vector3(size, size, 1);
        if (e.GetDimensions != null) s.Holder.sizeDelta = e.GetDimensions();
        if (s.Content != null) {
            try { e.Place?.Invoke(s.Content); }
            catch (Exception ex) { ModMenuMod.Log.Warning("HUD element " + e.Name + ": " + ex.Message); }
        }
    }

    private static void Pick(Shown? s) {
        _selected = s;
        foreach (var d in Drawn) {
            d.Frame.enabled = d == s;
            d.Corner?.gameObject.SetActive(d == s);
        }
        if (_picked != null && s != null) _picked.text = s.Element.Name;
    }

    private static void Reset(Shown s) {
        try { s.Element.Reset?.Invoke(); }
        catch (Exception ex) { ModMenuMod.Log.Warning("HUD element " + s.Element.Name + ": " + ex.Message); }
        Refresh(s);
    }

    // Pick with a click, drag to move or, on the corner, to set the dimensions; the wheel resizes.
    private static void Drive() {
        if (Keybinds.WasPressed("<Keyboard>/escape") || Keybinds.WasPressed("<Gamepad>/buttonEast")) { Close(); return; }
        var mouse = InputMouse.current;
        if (mouse == null) return;
        var point = mouse.position.ReadValue();
        var scale = Mathf.Max(0.0001f, _root!.lossyScale.x);

        if (mouse.leftButton.wasPressedThisFrame) {
            Shown? hit = null;
            _resizing = false;
            // The last drawn is on top.
            for (var i = Drawn.Count - 1; i >= 0 && hit == null; i--) {
                var d = Drawn[i];
                if (d == _selected && d.Corner != null && RectTransformUtility.RectangleContainsScreenPoint(d.Corner, point)) { hit = d; _resizing = true; }
                else if (RectTransformUtility.RectangleContainsScreenPoint(d.Holder, point)) hit = d;
            }
            if (hit != null) {
                Pick(hit);
                _dragging = true;
                _dragFrom = point;
                _startOffset = hit.Element.GetOffset?.Invoke() ?? Vector2.zero;
                _startDimensions = hit.Element.GetDimensions?.Invoke() ?? Vector2.zero;
            }
        } else if (_dragging && mouse.leftButton.isPressed && _selected != null) {
            var delta = (point - _dragFrom) / scale;
            var e = _selected.Element;
            if (_resizing && e.SetDimensions != null) {
                // The corner is the bottom right: right widens, down heightens.
                var size = e.GetSize?.Invoke() ?? 1f;
                var want = _startDimensions + new Vector2(delta.x, -delta.y) / size;
                e.SetDimensions(new Vector2(Mathf.Clamp(want.x, e.MinDimensions.x, e.MaxDimensions.x),
                                            Mathf.Clamp(want.y, e.MinDimensions.y, e.MaxDimensions.y)));
            } else {
                e.SetOffset?.Invoke(_startOffset + delta);
            }
            Refresh(_selected);
        } else _dragging = false;

        var wheel = mouse.scroll.ReadValue().y;
        if (_selected != null && Mathf.Abs(wheel) >= 0.01f && _selected.Element.SetSize != null) {
            var e = _selected.Element;
            var now = e.GetSize?.Invoke() ?? 1f;
            // One step a notch, on the step grid, within the limits.
            var step = e.SizeStep > 0 ? e.SizeStep : 0.05f;
            var next = (float)Math.Round((now + Mathf.Sign(wheel) * step) / step) * step;
            e.SetSize(Mathf.Clamp(next, e.MinSize, e.MaxSize));
            Refresh(_selected);
        }
    }

    /// <summary>Closes the editor and returns to Options → Mods.</summary>
    public static void Close() {
        if (_layer != null) UnityEngine.Object.Destroy(_layer);
        Forget();
        foreach (var go in HiddenOptions) if (go != null) go.SetActive(true);
        HiddenOptions.Clear();
        MenuView.OpenTab("BrigadeModMenu");
    }

    private static void Forget() {
        _layer = null;
        _root = null;
        _picked = null;
        _selected = null;
        _dragging = false;
        Drawn.Clear();
    }
}
