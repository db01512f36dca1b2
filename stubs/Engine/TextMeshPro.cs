// Stand-in for TextMeshPro (TMPro): texts, font assets that know which characters they draw, and
// the input field that takes focus and typed text and raises onEndEdit, written for this
// project's callers. Text size is measured with a plain rule: half the font size per character,
// 1.2 times the font size per line.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>The characters this font's atlas draws; the host's part fills it.</summary>
        public string characters { get; set; } = "";
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new();
        public Material material { get; set; } = null!;
        public Texture2D atlasTexture { get; set; } = null!;

        /// <summary>
        /// tryAddCharacter is ignored, so only the fixed characters string counts. TextMeshPro can
        /// add a missing character to a dynamic font's atlas.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (characters.IndexOf(character) >= 0) return true;
            if (searchFallbacks)
                foreach (var f in fallbackFontAssetTable)
                    if (f != null && f.HasCharacter(character, true)) return true;
            return false;
        }
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private static readonly Regex Tags = new("<[^>]*>");
        private string _text = "";

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset? font { get; set; }
        public Material? fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public bool richText { get; set; } = true;

        public Vector2 GetPreferredValues(string text)
        {
            var lines = (richText ? Tags.Replace(text ?? "", "") : text ?? "").Split('\n');
            var widest = 0;
            foreach (var l in lines) widest = Math.Max(widest, l.Length);
            return new Vector2(widest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }

        public float preferredWidth => GetPreferredValues(text).x;
        public float preferredHeight
        {
            get
            {
                var size = GetPreferredValues(text);
                var width = rectTransform.rect.width;
                // Wrapped text takes as many lines as its width needs.
                if (textWrappingMode == TextWrappingModes.Normal && width > 0 && size.x > width)
                    return MathF.Ceiling(size.x / width) * size.y;
                return size.y;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";
        private string _original = "";

        public string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                if (textComponent != null) textComponent.text = _text;
            }
        }
        public RectTransform? textViewport { get; set; }
        public TMP_Text? textComponent { get; set; }
        public TMP_FontAsset? fontAsset { get; set; }
        public float pointSize { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; }
        public float caretBlinkRate { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new();

        public bool isFocused { get; private set; }

        /// <summary>A click on the field focuses it.</summary>
        public override void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable()) ActivateInputField();
        }

        public void ActivateInputField()
        {
            Select();
            _original = _text;
            isFocused = true;
        }

        /// <summary>Ends editing: onEndEdit gets the text (the original one after Escape).</summary>
        public void DeactivateInputField(bool escaped = false)
        {
            // The escaped flag belongs to this stub; TextMeshPro's DeactivateInputField takes a
            // flag that clears the selection instead.
            if (!isFocused) return;
            isFocused = false;
            if (escaped && restoreOriginalTextOnEscape) text = _original;
            onEndEdit.Invoke(_text);
        }

        /// <summary>Keys typed into the focused field; '\n' on a single line ends editing.</summary>
        public void Type(string typed)
        {
            if (!isFocused) return;
            foreach (var c in typed)
            {
                if (c == '\n' && lineType == LineType.SingleLine) { DeactivateInputField(); return; }
                if (c == '\b') { if (_text.Length > 0) text = _text[..^1]; continue; }
                if (characterLimit <= 0 || _text.Length < characterLimit) text = _text + c;
            }
        }

        // Focus is lost when the selection moves elsewhere.
        private void Update()
        {
            if (isFocused && EventSystem.current?.currentSelectedGameObject != gameObject) DeactivateInputField();
        }
    }
}
