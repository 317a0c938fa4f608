using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WaterAndTarPools.Logging;

namespace WaterAndTarPools.Signs
{
    /// <summary>Fonts for the pool signs: every TextMeshPro font the game has loaded, and the
    /// game's SDF emoji font when it is there. The list is refreshed when it is empty or a chosen
    /// font is not found.</summary>
    internal static class SignFonts
    {
        private static readonly Dictionary<string, TMP_FontAsset> ByName = new Dictionary<string, TMP_FontAsset>();
        /// <summary>Font names, sorted.</summary>
        private static readonly List<string> Names = new List<string>();
        private static int _reported;

        /// <summary>Every font the game has loaded by now, by name.</summary>
        internal static IList<string> All()
        {
            // The list is built lazily the first time it is needed. An empty result triggers a
            // rescan on each later call.
            if (Names.Count == 0) Refresh();
            return Names;
        }

        /// <summary>Rebuilds the list from what the game has loaded right now.</summary>
        internal static int Refresh()
        {
            ByName.Clear(); Names.Clear();
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                // Where several loaded fonts share a name, the first one found wins, and nameless
                // assets are ignored.
                if (f == null || string.IsNullOrEmpty(f.name) || ByName.ContainsKey(f.name)) continue;
                ByName[f.name] = f; Names.Add(f.name);
            }
            Names.Sort(StringComparer.OrdinalIgnoreCase);
            ModLog.Verbose("SignFonts: " + Names.Count + " TextMeshPro font(s) loaded: " + string.Join(", ", Names));
            // The sprite asset report is logged on the first refresh only.
            if (_reported++ == 0) ReportEmoji();
            return Names.Count;
        }

        private static string _emoji;
        private static bool _emojiChecked;

        /// <summary>The game's SDF emoji font for the pool signs, the regular weight where both are
        /// loaded; null when none is. Looked up once.</summary>
        internal static string EmojiFont
        {
            get
            {
                if (_emojiChecked) return _emoji;
                _emojiChecked = true;
                // The emoji lookup is done once. A font loaded after this first check is never
                // picked up.
                if (Names.Count == 0) Refresh();
                // Regular is tried before Light, so Regular wins when both are loaded.
                foreach (string name in new[] { "NotoEmoji-Regular SDF", "NotoEmoji-Light SDF" })
                    if (ByName.TryGetValue(name, out TMP_FontAsset f) && f != null)
                    {
                        // Registered with MaterialReferenceManager so text can use it.
                        MaterialReferenceManager.AddFontAsset(f);
                        _emoji = name;
                        break;
                    }
                ModLog.Verbose("SignFonts: emoji font for signs: " + (_emoji ?? "none found (emoji use the name's font)"));
                return _emoji;
            }
        }

        /// <summary>Logs the default sprite asset and the number of emoji fallback sprite assets.</summary>
        private static void ReportEmoji()
        {
            TMP_SpriteAsset a = TMP_Settings.defaultSpriteAsset;
            ModLog.Verbose("SignFonts: default sprite asset " + (a != null ? "'" + a.name + "' with " + (a.spriteCharacterTable != null ? a.spriteCharacterTable.Count : 0) + " sprite(s)" : "none") +
                           ", emoji fallback sprite assets " + (TMP_Settings.emojiFallbackTextAssets != null ? TMP_Settings.emojiFallbackTextAssets.Count : 0));
        }

        /// <summary>Applies a sign's chosen style to its TextMeshPro object: the chosen font (the
        /// default font when it is not loaded), a fixed size or auto sizing, and a neutral face.
        /// Returns a description of what was applied.</summary>
        internal static string Apply(TMP_Text text, SignStyle style, TMP_FontAsset defFont, float defMin, float defMax)
        {
            if (text == null) return "no text object";
            TMP_FontAsset f = null;
            if (!string.IsNullOrEmpty(style.Font))
            {
                // An unknown font name triggers a rescan, because the font may have loaded since
                // the list was built. If it is still missing, the default font is used.
                if (!ByName.TryGetValue(style.Font, out f) || f == null) { Refresh(); ByName.TryGetValue(style.Font, out f); }
            }
            text.font = f != null ? f : defFont;
            // A size of zero or less means auto sizing between the default minimum and maximum.
            if (style.Size <= 0f) { text.enableAutoSizing = true; text.fontSizeMin = defMin; text.fontSizeMax = defMax; }
            else { text.enableAutoSizing = false; text.fontSize = style.Size; }
            string face = NeutralFace(text);
            return "font " + (f != null ? f.name : "default" + (string.IsNullOrEmpty(style.Font) ? "" : " ('" + style.Font + "' not loaded)")) +
                   ", size " + (style.Size <= 0f ? "auto" : style.Size.ToString("0.0")) + ", " + face;
        }

        /// <summary>Sets the material's face colour to grey at the configured text brightness (1 when
        /// unset) and the text's base colour to white. Returns a description of the change.</summary>
        private static string NeutralFace(TMP_Text text)
        {
            // fontMaterial gives this text its own material instance, so the colour change does
            // not reach other texts that share the font.
            Material mat = text.fontMaterial;
            string face = "?";
            if (mat != null && mat.HasProperty(ShaderUtilities.ID_FaceColor))
            {
                face = "#" + ColorUtility.ToHtmlStringRGBA(mat.GetColor(ShaderUtilities.ID_FaceColor));
                float b = PoolSettings.SignTextBrightness != null ? PoolSettings.SignTextBrightness.Value : 1f;
                mat.SetColor(ShaderUtilities.ID_FaceColor, new Color(b, b, b, 1f));
                face += " -> x" + b.ToString("0.00");
            }
            string was = "#" + ColorUtility.ToHtmlStringRGBA(text.color);
            // The base colour is set to white so that it does not tint the brightness set on the
            // face.
            text.color = Color.white;
            return "face colour " + face + ", base colour " + was + " -> white (material '" + (mat != null ? mat.name : "none") +
                   "', shader '" + (mat != null && mat.shader != null ? mat.shader.name : "?") + "')";
        }
    }
}
