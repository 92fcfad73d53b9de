// Stand-in for the engine's text package (TMPro): text labels and input fields that hold their
// text and settings, with no glyph layout or drawing. Preferred sizes are a plain estimate from
// the character count, font size, spacing and a greedy word wrap. An input field fires
// onValueChanged when its text changes.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025,
        MidlineLeft = 4097, MidlineRight = 4100,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        private TMP_FontAsset m_fontAsset;
        private Material m_sharedMaterial;

        public virtual string text
        {
            get => m_text;
            set { value ??= ""; if (m_text != value) { m_text = value; SetVerticesDirty(); } }
        }

        // Assigning a font also brings in that font's default material.
        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set { if (m_fontAsset == value) return; m_fontAsset = value; if (value) m_sharedMaterial = value.material; }
        }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public virtual Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        // Preferred height for the current text, wrapped to the rect.
        public float preferredHeight
        {
            get
            {
                RectTransform rt = rectTransform;
                float width = rt ? rt.rect.width : 0f;
                return GetPreferredValues(m_text, width > 0f ? width : float.PositiveInfinity, float.PositiveInfinity).y;
            }
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // Estimate: a glyph is about 0.55 em wide plus the character spacing (in em/100);
            // a line is about 1.2 em tall plus the line spacing (in em/100).
            string plain = richText ? StripTags(text ?? "") : text ?? "";
            float em = fontSize;
            float glyph = em * (0.55f + characterSpacing * 0.01f);
            if ((fontStyle & FontStyles.Bold) != 0) glyph *= 1.07f;
            float lineHeight = em * (1.2f + lineSpacing * 0.01f);
            float available = width - margin.x - margin.z;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && available > 0f && !float.IsInfinity(available);

            float widest = 0f;
            int lines = 0;
            foreach (string line in plain.Split('\n'))
            {
                if (!wrap)
                {
                    widest = Mathf.Max(widest, line.Length * glyph);
                    lines++;
                    continue;
                }
                // Greedy word wrap: words go onto the current line while they fit.
                int count = 0;
                foreach (string word in line.Split(' '))
                {
                    int need = count == 0 ? word.Length : count + 1 + word.Length;
                    if (count > 0 && need * glyph > available)
                    {
                        widest = Mathf.Max(widest, count * glyph);
                        lines++;
                        count = word.Length;
                    }
                    else count = need;
                    // A single word longer than the line breaks across lines.
                    while (count * glyph > available && count > 1)
                    {
                        int fit = Mathf.Max(1, (int)(available / glyph));
                        widest = Mathf.Max(widest, fit * glyph);
                        lines++;
                        count -= fit;
                    }
                }
                widest = Mathf.Max(widest, count * glyph);
                lines++;
            }
            if (plain.Length == 0) lines = 0;
            return new Vector2(widest + margin.x + margin.z, lines * lineHeight + margin.y + margin.w);
        }

        private static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int close;
                if (s[i] == '<' && (close = s.IndexOf('>', i + 1)) > i + 1) { i = close; continue; }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineNewline = 2 }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string m_Text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; } = LineType.SingleLine;
        public bool richText { get; set; } = true;
        // Nothing selects a field here, so none has the focus.
        public bool isFocused => false;

        // A clone gets its own events, starting with the original's listeners.
        internal override void ResetEngineState()
        {
            base.ResetEngineState();
            onValueChanged = Copy(new OnChangeEvent(), onValueChanged);
            onEndEdit = Copy(new SubmitEvent(), onEndEdit);
            onSubmit = Copy(new SubmitEvent(), onSubmit);
            onSelect = Copy(new SelectionEvent(), onSelect);
            onDeselect = Copy(new SelectionEvent(), onDeselect);
        }

        private static T Copy<T>(T fresh, UnityEvent<string> from) where T : UnityEvent<string>
        {
            fresh.CopyListenersFrom(from);
            return fresh;
        }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        // Applies the character limit and line type, shows the text on the label, hides the
        // placeholder while there is text, and reports a change to onValueChanged.
        protected virtual void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent) textComponent.text = value;
            if (placeholder) placeholder.enabled = value.Length == 0;
            if (sendCallback) onValueChanged.Invoke(value);
        }
    }
}
