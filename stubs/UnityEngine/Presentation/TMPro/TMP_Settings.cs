// Stand-in for TextMesh Pro's TMPro.TMP_Settings, MaterialReferenceManager and ShaderUtilities:
// the project-wide defaults (TMP's "LiberationSans SDF" as default font, made on first use; the
// default sprite asset and emoji fallbacks, settable as a game's settings asset would set them),
// the registry of font assets that rich-text <font> tags can name, and the shader property id of
// the TextMeshPro face colour.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_Settings
    {
        TMP_Settings() { }

        static TMP_FontAsset _defaultFont;

        /// <summary>The font new labels get: TMP's own "LiberationSans SDF".</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                // A destroyed default is made again, as the settings asset would load it again.
                if (_defaultFont == null)
                {
                    _defaultFont = new TMP_FontAsset { name = "LiberationSans SDF" };
                    Object.KeepAcrossShutdown(_defaultFont);
                }
                return _defaultFont;
            }
        }

        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
        public static List<TMP_Asset> emojiFallbackTextAssets { get; set; } = new List<TMP_Asset>();
    }

    public class MaterialReferenceManager
    {
        static readonly Dictionary<int, TMP_FontAsset> Fonts = new Dictionary<int, TMP_FontAsset>();

        MaterialReferenceManager() { }

        /// <summary>Files a font under its name's hash; a font already filed under it stays.</summary>
        public static void AddFontAsset(TMP_FontAsset fontAsset)
        {
            if (fontAsset == null) { return; }
            int key = fontAsset.hashCode;
            // A destroyed asset left from an earlier game gives way.
            if (!Fonts.TryGetValue(key, out TMP_FontAsset have) || have == null) { Fonts[key] = fontAsset; }
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_FaceColor = Shader.PropertyToID("_FaceColor");
    }
}
