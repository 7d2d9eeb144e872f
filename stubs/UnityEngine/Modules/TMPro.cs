// Stand-in for TextMesh Pro (TMPro namespace: TMP_Text, TextMeshProUGUI, TextMeshPro,
// TMP_FontAsset, TMP_InputField and their enums), written for this project. Texts hold their
// values; nothing is drawn. Preferred sizes use plain metrics.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_Asset : ScriptableObject
    {
        public int hashCode { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Material material { get; set; }
        public System.Collections.Generic.List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new System.Collections.Generic.List<TMP_FontAsset>();
        /// <summary>
        /// Both checks are always true, while the real asset looks the characters up in its tables
        /// and fallbacks.
        /// </summary>
        public bool HasCharacter(char character) => true;
        public bool HasCharacters(string text) => true;
    }

    public class TMP_SpriteAsset : TMP_Asset { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        /// <summary>
        /// Both values are fixed here. The real settings read them from the project's TMP Settings
        /// asset.
        /// </summary>
        public static float defaultFontSize => 36f;
        public static bool enableWordWrapping => true;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        [SerializeField] TMP_FontAsset m_fontAsset;
        [SerializeField] float m_fontSize = 36f;
        [SerializeField] float m_fontSizeMin = 18f;
        [SerializeField] float m_fontSizeMax = 72f;
        [SerializeField] bool m_enableAutoSizing;
        [SerializeField] FontStyles m_fontStyle;
        [SerializeField] TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] bool m_isRichText = true;
        [SerializeField] TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] TextOverflowModes m_overflowMode;
        [SerializeField] Vector4 m_margin;
        [SerializeField] float m_characterSpacing, m_wordSpacing, m_lineSpacing, m_paragraphSpacing;
        [SerializeField] int m_maxVisibleCharacters = 99999;
        [SerializeField] int m_maxVisibleLines = 99999;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public virtual Material fontSharedMaterial { get; set; }
        public virtual Material fontMaterial { get; set; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value);
        }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public Vector4 margin { get => m_margin; set => m_margin = value; }
        public float characterSpacing { get => m_characterSpacing; set => m_characterSpacing = value; }
        public float wordSpacing { get => m_wordSpacing; set => m_wordSpacing = value; }
        public float lineSpacing { get => m_lineSpacing; set => m_lineSpacing = value; }
        public float paragraphSpacing { get => m_paragraphSpacing; set => m_paragraphSpacing = value; }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => m_maxVisibleCharacters = value; }
        public int maxVisibleLines { get => m_maxVisibleLines; set => m_maxVisibleLines = value; }
        public bool autoSizeTextContainer { get; set; }
        public bool isRightToLeftText { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public Color32 faceColor { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        /// <summary>
        /// These are fixed: overflow is never reported, whatever the text length or overflowMode.
        /// </summary>
        public bool isTextOverflowing => false;
        public int firstOverflowCharacterIndex => -1;

        /// <summary>Width of the longest line at half an em per visible character, plus margins.</summary>
        public float preferredWidth => TextLayout.Width(Visible(), m_fontSize) + m_margin.x + m_margin.z;
        public float preferredHeight => TextLayout.Height(Visible(), m_fontSize) + m_margin.y + m_margin.w;
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0f));
        public Bounds textBounds => bounds;

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        /// <summary>
        /// This uses .NET composite formatting. In TextMesh Pro's own SetText a placeholder such as
        /// {0:2} means two decimal places, so the same format string can print differently here.
        /// </summary>
        public void SetText(string sourceText, float arg0) => text = string.Format(sourceText, arg0);
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => new Vector2(TextLayout.Width(text, m_fontSize), TextLayout.Height(text, m_fontSize));
        /// <summary>
        /// The width and height limits are ignored here, so no wrapping is applied to the result.
        /// The real method lays the text out within the given size.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public string GetParsedText() => Visible();
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public void UpdateMeshPadding() { }

        /// <summary>The text without rich-text tags when rich text is on.</summary>
        internal string Visible() => m_isRichText ? StripTags(m_text) : m_text;

        /// <summary>
        /// Any span from '&lt;' to the next '&gt;' is removed if it holds no other '&lt;' and is
        /// not empty. For example, "a&lt;b&gt;c&lt;&gt;d" becomes "ac&lt;&gt;d". TextMesh Pro
        /// removes only tags it recognises, so an unknown tag such as "&lt;foo&gt;" would stay
        /// visible there but vanishes here.
        /// </summary>
        internal static string StripTags(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf('<') < 0) return value ?? "";
            var result = new System.Text.StringBuilder();
            int i = 0;
            while (i < value.Length)
            {
                int close = value[i] == '<' ? value.IndexOf('>', i + 1) : -1;
                if (close > i + 1 && value.IndexOf('<', i + 1, close - i - 1) < 0) { i = close + 1; continue; }
                result.Append(value[i++]);
            }
            return result.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public Renderer renderer => GetComponent<Renderer>();
    }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        [SerializeField] RectTransform m_TextViewport;
        [SerializeField] TMP_Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] ContentType m_ContentType;
        [SerializeField] LineType m_LineType;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        bool focused;

        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; Show(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; Show(); } }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, false); } }
        /// <summary>
        /// Setting contentType only stores it. The real field also applies that type's line type,
        /// input type and character validation.
        /// </summary>
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public InputType inputType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public bool multiLine => m_LineType != LineType.SingleLine;
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public bool richText { get; set; } = true;
        public bool isFocused => focused && isActiveAndEnabled;
        public int caretPosition { get; set; }
        public int stringPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged ?? (m_OnValueChanged = new OnChangeEvent()); set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit ?? (m_OnEndEdit = new SubmitEvent()); set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit ?? (m_OnSubmit = new SubmitEvent()); set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect ?? (m_OnSelect = new SelectionEvent()); set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect ?? (m_OnDeselect = new SelectionEvent()); set => m_OnDeselect = value; }

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            bool changed = value != m_Text;
            m_Text = value;
            caretPosition = stringPosition = value.Length;
            Show();
            if (changed && notify) onValueChanged.Invoke(value);
        }

        /// <summary>Shows the text in the text component and the placeholder only when empty.</summary>
        void Show()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            if (!focused) { focused = true; onSelect.Invoke(m_Text); }
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(m_Text);
            onDeselect.Invoke(m_Text);
        }

        public override void Select()
        {
            base.Select();
            ActivateInputField();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!focused) return;
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        /// <summary>Host typing: appends or replaces text as a player typing into the focused field.</summary>
        internal bool Type(string value)
        {
            if (!isActiveAndEnabled || !IsInteractable() || m_ReadOnly) return false;
            ActivateInputField();
            SetText(value, true);
            return true;
        }

        void OnDisable()
        {
            if (focused) DeactivateInputField();
        }
    }
}
