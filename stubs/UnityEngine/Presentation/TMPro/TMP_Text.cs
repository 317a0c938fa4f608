// Stand-in for TextMesh Pro's text components (TMPro.TMP_Text, TextMeshPro) and their alignment
// enum: the text, font, font materials, sizes, auto-sizing, rich-text flag, alignment and colour a
// label holds. fontMaterial gives the label its own copy of the font's material, as TMP does. No
// glyphs are laid out or drawn.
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

    public abstract class TMP_Text : Graphic
    {
        string _text = "";
        TMP_FontAsset _font;
        Material _sharedMaterial;
        Material _instanceMaterial;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }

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
        }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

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
}
