// Stand-in for Unity's UI package (UnityEngine.UI): graphics, selectables, buttons, scroll rects,
// masks and the layout system, written for this project's callers. Vertical and horizontal layout
// groups, LayoutElement sizes and ContentSizeFitter are applied by
// LayoutRebuilder.ForceRebuildLayoutImmediate and once a frame by the engine's loop.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite? sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        /// <summary>
        /// fillAmount is stored as given here. Unity clamps it to the range 0 to 1.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool fillCenter { get; set; } = true;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable? selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerClickHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public bool interactable { get; set; } = true;
        public Graphic? targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = new()
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white,
            selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1, fadeDuration = 0.1f,
        };

        public bool IsInteractable() => interactable && isActiveAndEnabled;

        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);

        /// <summary>A click selects the control.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable()) Select();
        }

        /// <summary>Moves the selection as the directional input would, along the navigation.</summary>
        public Selectable? FindSelectable(MoveDirection direction) => direction switch
        {
            MoveDirection.Up => navigation.selectOnUp,
            MoveDirection.Down => navigation.selectOnDown,
            MoveDirection.Left => navigation.selectOnLeft,
            _ => navigation.selectOnRight,
        };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        public override void OnPointerClick(PointerEventData eventData)
        {
            if (!IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        private float _value;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        /// <summary>
        /// This clamps like Unity but never raises onValueChanged and never rounds to whole
        /// numbers, so value and SetValueWithoutNotify behave the same here.
        /// </summary>
        public float value { get => _value; set => _value = Math.Clamp(value, minValue, maxValue); }
        public void SetValueWithoutNotify(float input) => value = input;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public RectTransform viewport { get; set; } = null!;
        public RectTransform content { get; set; } = null!;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
    }

    /// <summary>
    /// This clips nothing here, unlike Unity's RectMask2D.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    /// <summary>
    /// This clips nothing here, unlike Unity's Mask, and showMaskGraphic is only stored.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
        internal abstract void Arrange(RectTransform self);
        internal abstract float Preferred(RectTransform self, int axis);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        protected abstract int MainAxis { get; }

        private static List<RectTransform> Children(RectTransform self)
        {
            var list = new List<RectTransform>();
            for (var i = 0; i < self.childCount; i++)
                if (self.GetChild(i) is RectTransform c && c.gameObject.activeSelf
                    && c.GetComponent<LayoutElement>() is not { ignoreLayout: true }) list.Add(c);
            return list;
        }

        internal override float Preferred(RectTransform self, int axis)
        {
            var kids = Children(self);
            var pad = axis == 0 ? padding.horizontal : padding.vertical;
            if (axis == MainAxis)
                return pad + kids.Sum(k => LayoutRebuilder.Preferred(k, axis)) + spacing * Math.Max(0, kids.Count - 1);
            return pad + (kids.Count == 0 ? 0 : kids.Max(k => LayoutRebuilder.Preferred(k, axis)));
        }

        internal override void Arrange(RectTransform self)
        {
            var kids = Children(self);
            var size = self.rect.size;
            var room = new Vector2(size.x - padding.horizontal, size.y - padding.vertical);
            int main = MainAxis, cross = 1 - main;
            bool controlMain = main == 0 ? childControlWidth : childControlHeight;
            bool controlCross = cross == 0 ? childControlWidth : childControlHeight;
            bool expandMain = main == 0 ? childForceExpandWidth : childForceExpandHeight;
            bool expandCross = cross == 0 ? childForceExpandWidth : childForceExpandHeight;

            var lengths = kids.Select(k => controlMain ? LayoutRebuilder.Preferred(k, main) : k.rect.size[main]).ToList();
            var free = Get(room, main) - lengths.Sum() - spacing * Math.Max(0, kids.Count - 1);
            if (expandMain && controlMain && free > 0 && kids.Count > 0)
                for (var i = 0; i < lengths.Count; i++) lengths[i] += free / kids.Count;

            float at = main == 0 ? padding.left : padding.top;
            for (var i = 0; i < kids.Count; i++)
            {
                var k = kids[i];
                var across = controlCross
                    ? (expandCross ? Get(room, cross) : Math.Min(LayoutRebuilder.Preferred(k, cross), Get(room, cross)))
                    : k.rect.size[cross];
                float x = main == 0 ? at : padding.left, y = main == 0 ? padding.top : at;
                float w = main == 0 ? lengths[i] : across, h = main == 0 ? across : lengths[i];
                LayoutRebuilder.PlaceFromTopLeft(k, x, y, w, h);
                at += lengths[i] + spacing;
            }
        }

        private static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 1;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 0;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    /// <summary>
    /// This resizes nothing here, unlike Unity, which fits the rect to an aspect ratio.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour { }

    /// <summary>Something that reports a preferred size to the layout (texts do).</summary>
    public interface ILayoutElement
    {
        float preferredWidth { get; }
        float preferredHeight { get; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Rebuild(layoutRoot);

        /// <summary>The engine's once-a-frame layout pass over every active root.</summary>
        internal static void RebuildAll()
        {
            foreach (var go in Object.Alive.OfType<GameObject>().ToArray())
                if (!go.WasCollected && go.transform.parent == null && go.activeSelf && go.transform is RectTransform r)
                    Rebuild(r);
        }

        private static void Rebuild(RectTransform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t.GetComponent<ContentSizeFitter>() is { } fitter)
            {
                var parentSize = t.parent is RectTransform p ? p.rect.size : Vector2.zero;
                var stretch = t.anchorMax - t.anchorMin;
                var size = t.sizeDelta;
                // Here MinSize leaves the size as set, just as Unconstrained does. In Unity,
                // MinSize sizes the rect to its minimum size.
                if (fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize) size.x = Preferred(t, 0) - parentSize.x * stretch.x;
                if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize) size.y = Preferred(t, 1) - parentSize.y * stretch.y;
                t.sizeDelta = size;
            }
            t.GetComponent<LayoutGroup>()?.Arrange(t);
            for (var i = 0; i < t.childCount; i++)
                if (t.GetChild(i) is RectTransform c) Rebuild(c);
        }

        /// <summary>A LayoutElement's size where set, else the layout group's, else the text's, else none.</summary>
        internal static float Preferred(RectTransform t, int axis)
        {
            if (t.GetComponent<LayoutElement>() is { } e)
            {
                var set = axis == 0 ? e.preferredWidth : e.preferredHeight;
                if (set >= 0) return set;
            }
            if (t.GetComponent<LayoutGroup>() is { } g) return g.Preferred(t, axis);
            foreach (var c in t.gameObject.Components)
                if (c is ILayoutElement le && !c.WasCollected) return axis == 0 ? le.preferredWidth : le.preferredHeight;
            return 0;
        }

        internal static void PlaceFromTopLeft(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.sizeDelta = new Vector2(w, h);
            r.anchoredPosition = new Vector2(x + w * r.pivot.x, -(y + h * (1 - r.pivot.y)));
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public class PointerEventData { }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
