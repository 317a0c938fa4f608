// Stand-in for TextMesh Pro's text components (TMPro.TMP_Text, TextMeshPro, TextMeshProUGUI)
// and their enums: the text, font, font materials, sizes, auto-sizing, rich-text flag, style,
// alignment and colour a label holds. fontMaterial gives the label its own copy of the font's
// material, as TMP does; GetParsedText strips rich-text tags. No glyphs are laid out or drawn.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BottomJustified = 1032
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    public abstract class TMP_Text : Graphic
    {
        static readonly Regex Tag = new Regex("<[^<>]+>", RegexOptions.Compiled);

        string _text = "";
        TMP_FontAsset _font;
        Material _sharedMaterial;
        Material _instanceMaterial;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>The text without rich-text tags (when rich text is on), as it would show.</summary>
        public string GetParsedText() => richText ? Tag.Replace(_text, "") : _text;

        /// <summary>Setting a font makes its material the label's shared material and drops the label's own copy.</summary>
        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                if (ReferenceEquals(_font, value)) { return; }
                _font = value;
                _sharedMaterial = value != null ? value.material : null;
                _instanceMaterial = null;
            }
        }

        public Material fontSharedMaterial
        {
            get => _sharedMaterial != null ? _sharedMaterial : (_font != null ? _font.material : null);
            set
            {
                _sharedMaterial = value;
                _instanceMaterial = null;
            }
        }

        /// <summary>This label's own copy of its font material ("name (Instance)"), made on first use.</summary>
        public Material fontMaterial
        {
            get
            {
                if (_instanceMaterial != null && ReferenceEquals(_instanceMaterial.InstanceOwner, this)) { return _instanceMaterial; }
                Material shared = fontSharedMaterial;
                if (shared == null) { return null; }
                _instanceMaterial = new Material(shared) { name = shared.name + " (Instance)" };
                _instanceMaterial.InstanceOwner = this;
                return _instanceMaterial;
            }
            set
            {
                _instanceMaterial = value;
                if (value != null) { value.InstanceOwner = this; }
            }
        }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        // A new label takes the project's default font, as TMP does.
        protected virtual void Awake()
        {
            if (_font == null) { font = TMP_Settings.defaultFontAsset; }
        }
    }

    /// <summary>A 3D text in the world (signs).</summary>
    public class TextMeshPro : TMP_Text
    {
    }

    /// <summary>A text on a uGUI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
