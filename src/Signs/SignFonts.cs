/*
 * Keeps a name-indexed cache of every TextMeshPro font asset Unity has loaded, and uses it to
 * dress a sign label. Refresh rebuilds the shared dictionary and the sorted name list in one pass.
 * All and EmojiFont fill the cache on first use, and Apply runs Refresh again when a requested
 * font is absent, so fonts loaded after the first scan can still be found. Apply sets the font and
 * size, then hands the label to NeutralFace so the style's own colours are not tinted by the font
 * material or the label colour.
 */
using System.Collections.Generic;
using KydlCore.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Signs
{
    internal static class SignFonts
    {
        /// <summary>
        /// Maps name to asset; when several loaded assets share a name, the first one
        /// FindObjectsOfTypeAll yields is kept and later ones are ignored.
        /// </summary>
        private static readonly Dictionary<string, TMP_FontAsset> ByName
            = new Dictionary<string, TMP_FontAsset>();
        /// <summary>
        /// Holds the same names as ByName's keys, sorted case-insensitively; All hands out this
        /// list itself, so a later Refresh changes what callers already hold.
        /// </summary>
        private static readonly List<string> Names = new List<string>();
        /// <summary>
        /// Counts Refresh calls so that ReportEmoji logs only once.
        /// </summary>
        private static int _reported;

        internal static IList<string> All()
        {
            if (RuleLog.IsOn())
                ModLog.Every("SignFonts.All", 2.0, $"SignFonts.All: cached names={Names.Count}");
            // An empty list starts a scan, so while no TMP font is loaded every call scans again.
            if (Names.Count == 0) Refresh();
            List<string> z = Names;
            if (RuleLog.IsOn()) ModLog.Every("SignFonts.All:29", 2.0, $"SignFonts.All: returns {z} (line 29)");
            return z;
        }

        internal static int Refresh()
        {
            // Both collections are cleared together so the list and the dictionary always agree;
            // any asset unloaded since the last scan drops out here.
            ByName.Clear();
            Names.Clear();
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null || string.IsNullOrEmpty(f.name)) continue;
                if (!ByName.ContainsKey(f.name))
                {
                    ByName[f.name] = f;
                    Names.Add(f.name);
                }
            }
            Names.Sort(System.StringComparer.OrdinalIgnoreCase);
            ModLog.Verbose("SignFonts: " + Names.Count + " TextMeshPro font(s) loaded: "
                + string.Join(", ", Names));
            // The increment happens after the comparison, so the test sees 0 only on the very
            // first Refresh.
            if (_reported++ == 0) ReportEmoji();
            int z = Names.Count;
            if (RuleLog.IsOn()) ModLog.Every("SignFonts.Refresh:43", 2.0, $"SignFonts.Refresh: returns {z} (line 43)");
            return z;
        }

        // The emoji font the signs wrap emoji in: the first Noto Emoji SDF font that is
        // loaded, registered with TMP's material reference manager so a <font> tag can
        // reach it. Checked once; safe to call before every Apply.
        private static string _emoji;
        private static bool _emojiChecked;
        internal static string EmojiFont
        {
            get
            {
                if (_emojiChecked) return _emoji;
                _emojiChecked = true;
                // The checked flag is set before the search, so a miss is remembered too and later
                // reads return null without searching again; Regular is tried before Light.
                if (Names.Count == 0) Refresh();
                foreach (string n in new[] { "NotoEmoji-Regular SDF", "NotoEmoji-Light SDF" })
                {
                    TMP_FontAsset f;
                    if (!ByName.TryGetValue(n, out f) || f == null) continue;
                    // Registration lets a <font="..."> tag produced by SignStyle.Render resolve
                    // this asset by name.
                    MaterialReferenceManager.AddFontAsset(f);
                    _emoji = n;
                    break;
                }
                ModLog.Verbose("SignFonts: emoji font for signs: " + (_emoji ?? "none found (emoji use the name's font)"));
                return _emoji;
            }
        }

        private static void ReportEmoji()
        {
            // Only logs the default sprite asset and the emoji fallback count; it changes no
            // settings.
            TMP_SpriteAsset sprites = TMP_Settings.defaultSpriteAsset;
            ModLog.Verbose("SignFonts: default sprite asset "
                + (sprites != null ? "'" + sprites.name + "' with "
                    + (sprites.spriteCharacterTable != null ? sprites.spriteCharacterTable.Count : 0) + " sprite(s)"
                    : "none")
                + ", emoji fallback sprite assets "
                + (TMP_Settings.emojiFallbackTextAssets != null ? TMP_Settings.emojiFallbackTextAssets.Count : 0));
        }

        // Applies the style's font and size to a TMP text label; returns a description
        // for the log, and strips the skin colour so the letter colours show. An empty,
        // unknown or unloaded font name falls back to the label's own.
        internal static string Apply(TMP_Text text, SignStyle style, TMP_FontAsset defFont, float defMin, float defMax)
        {
            if (RuleLog.IsOn())
                ModLog.Every("SignFonts.Apply", 2.0, $"SignFonts.Apply(text={text}, style={style}, defFont={defFont}, defMin={defMin}, defMax={defMax})");
            if (text == null) { if (RuleLog.IsOn()) ModLog.Every("SignFonts.Apply:82", 2.0, $"SignFonts.Apply: returns \"no text object\" (line 82) - inputs (text={text}, style={style}, defFont={defFont}, defMin={defMin}, defMax={defMax})"); return "no text object"; }
            TMP_FontAsset f = null;
            // Only a named font that is missing from the cache, or whose cached asset has been
            // destroyed, costs a rescan; an empty name goes straight to the default.
            if (!string.IsNullOrEmpty(style.Font) && (!ByName.TryGetValue(style.Font, out f) || f == null))
            {
                Refresh();
                ByName.TryGetValue(style.Font, out f);
            }
            // Unity's overloaded null test also sends a destroyed asset to defFont.
            text.font = f != null ? f : defFont;
            // A size of 0 or below turns TMP auto sizing back on within the caller's bounds; for
            // example, Size 3 turns auto sizing off and sets exactly 3.
            if (style.Size <= 0f)
            {
                text.enableAutoSizing = true;
                text.fontSizeMin = defMin;
                text.fontSizeMax = defMax;
            }
            else
            {
                text.enableAutoSizing = false;
                text.fontSize = style.Size;
            }
            // Runs after the font is assigned, so the material it reads and recolours belongs to
            // the chosen font.
            string face = NeutralFace(text);
            return "font " + (f != null ? f.name : ("default" + (string.IsNullOrEmpty(style.Font)
                ? "" : " ('" + style.Font + "' not loaded)")))
                + ", size " + (style.Size <= 0f ? "auto" : style.Size.ToString("0.0"))
                + ", " + face;
        }

        // The font material's face colour and the label's own colour multiply the letter
        // colours, so both are neutralised: the face colour becomes a grey of the configured
        // brightness and the label colour white.
        private static string NeutralFace(TMP_Text text)
        {
            if (RuleLog.IsOn()) ModLog.Every("SignFonts.NeutralFace", 2.0, $"SignFonts.NeutralFace(text={text})");
            // fontMaterial gives this label its own material instance, so the face colour change
            // does not reach other text that shares the font.
            Material m = text.fontMaterial;
            string face = "?";
            if (m != null && m.HasProperty(ShaderUtilities.ID_FaceColor))
            {
                face = "#" + ColorUtility.ToHtmlStringRGBA(m.GetColor(ShaderUtilities.ID_FaceColor));
                // Without the setting the face becomes pure white, which means no dimming; a
                // brightness of 0.8 gives a face of (0.8, 0.8, 0.8, 1), darkening every letter
                // colour by the same factor.
                float v = ModSettings.SignTextBrightness != null ? ModSettings.SignTextBrightness.Value : 1.0f;
                m.SetColor(ShaderUtilities.ID_FaceColor, new Color(v, v, v, 1f));
                face += " -> x" + v.ToString("0.00");
            }
            string was = "#" + ColorUtility.ToHtmlStringRGBA(text.color);
            // The old colours have already been recorded for the returned log text before they are
            // overwritten here.
            text.color = Color.white;
            string z2 = "face colour " + face + ", base colour " + was + " -> white (material '"
                + (m != null ? m.name : "none") + "', shader '"
                + (m != null && m.shader != null ? m.shader.name : "?") + "')";
            if (RuleLog.IsOn()) ModLog.Every("SignFonts.NeutralFace:114", 2.0, $"SignFonts.NeutralFace: returns {z2} (line 114)");
            return z2;
        }
    }
}
