// Stand-in for TextMesh Pro's TMPro.TMP_Settings, MaterialReferenceManager and ShaderUtilities:
// the project-wide defaults (TMP's "LiberationSans SDF" as default font, made on first use; the
// default sprite asset and emoji fallbacks; all settable, as a game's settings asset would set
// them), the registry of font assets that rich-text <font> tags can name, and the shader
// property ids of the TextMeshPro shaders.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_Settings
    {
        TMP_Settings() { }

        static TMP_FontAsset _defaultFont;

        /// <summary>The font new labels get: TMP's own "LiberationSans SDF" unless set otherwise.</summary>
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
            set => _defaultFont = value;
        }

        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
        public static List<TMP_Asset> emojiFallbackTextAssets { get; set; } = new List<TMP_Asset>();
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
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

        public static bool TryGetFontAsset(int hashCode, out TMP_FontAsset fontAsset)
        {
            if (Fonts.TryGetValue(hashCode, out fontAsset) && fontAsset != null) { return true; }
            fontAsset = null;
            return false;
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static int ID_FaceColor = Shader.PropertyToID("_FaceColor");
        public static int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static int ID_OutlineSoftness = Shader.PropertyToID("_OutlineSoftness");
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_GradientScale = Shader.PropertyToID("_GradientScale");
        public static int ID_WeightNormal = Shader.PropertyToID("_WeightNormal");
        public static int ID_WeightBold = Shader.PropertyToID("_WeightBold");
    }
}
