/*
 * Models a sign's look and converts it between three forms: a compact string for storage, TMP rich
 * text for the sign, and a preview string for the editor. Parse reads the string leniently and
 * ends with Clamp, so every loaded style holds a legal size, spacing, alignment and colour. Letter
 * colours are keyed by the position of each entry in SplitLetters, and Render, RenderForUi and
 * Gradient all index the name that same way. Hex normalises every colour to upper-case #RRGGBB,
 * which lets Render compare letter colours with the base colour as plain strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Signs
{
    // How an open pool's sign is written: a font, a size and a look for the whole name,
    // per-letter colours, the alignment, capitalisation and extra letter spacing.
    //
    // Serialized as "v1" followed by '|'-separated key=value parts, each value
    // percent-encoded (so it cannot contain the part separator):
    //   font     name of the TMP font asset ("" asks for the sign's own font)
    //   size     point size of the name (0 keeps the label's automatic fit)
    //   b i u s  bold, italic, underline, strikethrough
    //   up       uppercase
    //   al       l, c or r
    //   col      the base letter colour
    //   sp       extra letter spacing, in percent of an em
    //   lc       comma-separated letter colours: 0-based letter position + ':' + #RRGGBB
    public sealed class SignStyle
    {
        /// <summary>
        /// Written as the "v1" prefix; Parse only checks that the first part starts with 'v' and
        /// never reads the number.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// These are the bounds Clamp applies to any nonzero Size.
        /// </summary>
        public const float MinSize = 0.5f, MaxSize = 12f;

        // '' asks for the sign's own font; a name names one of TMP's loaded fonts.
        public string Font = "";
        // Font size (0 keeps the label's automatic fit).
        public float Size;
        public bool Bold, Italic, Underline, Strike;
        public bool Upper;
        // Extra letter spacing, in percent of an em.
        public float Spacing;
        /// <summary>
        /// Holds one of 'l', 'c' or 'r'; Parse and Clamp turn anything else into 'c'.
        /// </summary>
        public char Align = 'c';
        // The base letter colour; the per-letter colours draw over it.
        public string Color = "#FFFFFF";
        /// <summary>
        /// Maps position to #RRGGBB; the sorted keys make Serialize write entries in ascending
        /// position. Keys past the end of the name are kept but never drawn, because the renderers
        /// only visit existing letters.
        /// </summary>
        public readonly SortedDictionary<int, string> Letters = new SortedDictionary<int, string>();

        public SignStyle Clone()
        {
            if (RuleLog.IsOn()) RuleLog.Verbose($"SignStyle.Clone: letter colours={Letters.Count}");
            // The readonly dictionary cannot be assigned in the initializer, so its entries are
            // copied one by one below, which gives the clone a dictionary of its own.
            var c = new SignStyle { Font = Font, Size = Size, Bold = Bold, Italic = Italic, Underline = Underline,
                Strike = Strike, Upper = Upper, Align = Align, Color = Color, Spacing = Spacing };
            foreach (var p in Letters) c.Letters[p.Key] = p.Value;
            if (RuleLog.IsOn()) RuleLog.Verbose($"SignStyle.Clone: returns {c} (line 33)");
            return c;
        }

        public string Serialize()
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Serialize", 2.0, $"SignStyle.Serialize: font '{Font}', size {Size}");
            // For example, a default style serializes as
            // v1|font=|size=0|b=0|i=0|u=0|s=0|up=0|al=c|col=%23FFFFFF|sp=0|lc=, with the escaping
            // turning '#' into %23.
            var sb = new StringBuilder("v" + Version);
            Add(sb, "font", Font);
            // The invariant culture with at most three decimals keeps a '.' as the decimal point,
            // so 1.25 stays "1.25" whatever the system culture and reads back anywhere.
            Add(sb, "size", Size.ToString("0.###", CultureInfo.InvariantCulture));
            Add(sb, "b", Bold ? "1" : "0");
            Add(sb, "i", Italic ? "1" : "0");
            Add(sb, "u", Underline ? "1" : "0");
            Add(sb, "s", Strike ? "1" : "0");
            Add(sb, "up", Upper ? "1" : "0");
            Add(sb, "al", Align.ToString());
            Add(sb, "col", Color);
            Add(sb, "sp", Spacing.ToString("0.###", CultureInfo.InvariantCulture));
            var lc = new StringBuilder();
            // The list is joined before escaping, so its ':' and ',' are escaped with the rest;
            // {0:#FF0000, 2:#00FF00} becomes 0%3A%23FF0000%2C2%3A%2300FF00.
            foreach (var p in Letters)
            {
                if (lc.Length > 0) lc.Append(',');
                lc.Append(p.Key).Append(':').Append(p.Value);
            }
            Add(sb, "lc", lc.ToString());
            string z = sb.ToString();
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Serialize:52", 2.0, $"SignStyle.Serialize: returns {z} (line 52)");
            return z;
        }

        private static void Add(StringBuilder sb, string key, string value)
        {
            // EscapeDataString also escapes '|' and '=', so a font name containing them cannot
            // split a part; a null value is written as empty.
            sb.Append('|').Append(key).Append('=').Append(Uri.EscapeDataString(value ?? ""));
        }

        // Lenient: a missing or damaged part keeps that part's default, so a saved style
        // survives a later version adding a key.
        public static SignStyle Parse(string text, List<string> problems = null)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Parse", 2.0, $"SignStyle.Parse(text={text}, problems={problems})");
            var s = new SignStyle();
            // Empty input returns the defaults directly, and they already satisfy Clamp.
            if (string.IsNullOrEmpty(text)) { var z = s; if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Parse:62", 2.0, $"SignStyle.Parse: returns {z} (line 62)"); return z; }
            string[] parts = text.Split('|');
            // Without a leading 'v' the whole text is rejected and the defaults are returned, even
            // if later parts look valid.
            if (parts[0].StartsWith("v")) { } else { problems?.Add("no version tag"); var z = s; if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Parse:64", 2.0, $"SignStyle.Parse: returns {z} (line 64)"); return z; }
            for (int i = 1; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                // eq is -1 when there is no '=' and 0 when the key is empty; both cases are
                // recorded and skipped. A repeated key overwrites the earlier value, except lc,
                // whose entries add up.
                if (eq <= 0) problems?.Add("bad part '" + parts[i] + "'");
                else
                {
                    string key = parts[i].Substring(0, eq);
                    string val;
                    try { val = Uri.UnescapeDataString(parts[i].Substring(eq + 1)); }
                    catch (UriFormatException e) { problems?.Add("bad escape in '" + key + "'"); if (RuleLog.IsOn()) RuleLog.Verbose("SignStyle.Parse: bad escape in '" + key + "': " + e.Message + ", the entry is skipped"); continue; }
                    switch (key)
                    {
                        case "font": s.Font = val; break;
                        case "size": s.Size = Num(val, 0f, problems, key); break;
                        // Only the exact value "1" sets a flag, so "true" or "yes" reads as false.
                        case "b": s.Bold = val == "1"; break;
                        case "i": s.Italic = val == "1"; break;
                        case "u": s.Underline = val == "1"; break;
                        case "s": s.Strike = val == "1"; break;
                        case "up": s.Upper = val == "1"; break;
                        // Matching is case-sensitive: al=R is neither l nor r and becomes centred.
                        case "al": s.Align = val == "l" || val == "r" ? val[0] : 'c'; break;
                        case "col":
                            string hex = Hex(val);
                            // An unreadable colour keeps the white default.
                            if (hex != null) s.Color = hex;
                            else if (problems != null) problems.Add("bad colour '" + val + "'");
                            break;
                        case "sp":
                            s.Spacing = Num(val, 0f, problems, key);
                            break;
                        case "lc": ReadLetters(s, val, problems); break;
                        default: problems?.Add("unknown key '" + key + "'"); break;
                    }
                }
            }
            // Clamping after every part has been read pulls values from the file into bounds; for
            // example, size=30 becomes 12 and sp=-40 becomes -20.
            s.Clamp();
            SignStyle z3 = s;
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Parse:92", 2.0, $"SignStyle.Parse: returns {z3} (line 92)");
            return z3;
        }

        // lc=position:#RRGGBB,... The position is the letter's 0-based index among the
        // name's letters as SplitLetters cuts them.
        private static void ReadLetters(SignStyle s, string val, List<string> problems)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.ReadLetters", 2.0, $"SignStyle.ReadLetters(s={s}, val={val}, problems={problems})");
            if (val.Length == 0) { if (RuleLog.IsOn()) RuleLog.Every("SignStyle.ReadLetters:98", 2.0, $"SignStyle.ReadLetters: returns (line 98) - inputs (s={s}, val={val}, problems={problems})"); return; }
            foreach (string item in val.Split(','))
            {
                int colon = item.IndexOf(':');
                int at; string c = colon > 0 ? Hex(item.Substring(colon + 1)) : null;
                // Each malformed item is dropped on its own: from "1:#F00,x:#000,-2:#111,3:blue"
                // only position 1 survives, as #FF0000. A later item for the same position
                // overwrites an earlier one.
                if (colon <= 0 || !int.TryParse(item.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out at) || at < 0 || c == null)
                    problems?.Add("bad letter colour '" + item + "'");
                else s.Letters[at] = c;
            }
        }

        private static float Num(string v, float fallback, List<string> problems, string key)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Num", 2.0, $"SignStyle.Num(v={v}, fallback={fallback}, problems={problems}, key={key})");
            float f;
            // Commas are turned into points first, so "1,5" parses as 1.5 and a value typed with a
            // comma decimal still loads.
            if (float.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { float z = f; if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Num:114", 2.0, $"SignStyle.Num: returns {z} (line 114)"); return z; }
            problems?.Add("bad number for '" + key + "': '" + v + "'");
            float z2 = fallback; if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Num:116", 2.0, $"SignStyle.Num: returns {z2} (line 116)"); return z2;
        }

        // '#RRGGBB' (or '#RGB'), upper case; null if it is not a colour.
        public static string Hex(string v)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Hex", 2.0, "SignStyle.Hex(v=" + v + ")");
            if (v == null) { if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Hex:123", 2.0, "SignStyle.Hex: returns null (line 123) - inputs (v=" + v + ")"); return null; }
            // TrimStart removes every leading '#', so "##fff" is accepted, and " #f80 " expands
            // below to "#FF8800".
            v = v.Trim().TrimStart('#');
            if (v.Length == 3) v = new string(new[] { v[0], v[0], v[1], v[1], v[2], v[2] });
            if (v.Length != 6) { if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Hex:126", 2.0, "SignStyle.Hex: returns null (line 126) - inputs (v=" + v + ")"); return null; }
            // Uri.IsHexDigit accepts both cases; the result is upper-cased so that equal colours
            // compare equal as strings.
            foreach (char c in v) if (!Uri.IsHexDigit(c)) { if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Hex:127", 2.0, "SignStyle.Hex: returns null (line 127) - inputs (v=" + v + ")"); return null; }
            string z = "#" + v.ToUpperInvariant(); if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Hex:128", 2.0, "SignStyle.Hex: returns " + z + " (line 128)"); return z;
        }

        public void Clamp()
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Clamp", 2.0, $"SignStyle.Clamp: size {Size}, spacing {Spacing}, align {Align}");
            // Zero is left alone because it means automatic size; any other value, negatives
            // included, ends up in 0.5..12, so -3 becomes 0.5.
            if (Size != 0f) Size = Math.Max(MinSize, Math.Min(MaxSize, Size));
            Spacing = Math.Max(-20f, Math.Min(50f, Spacing));
            if (Align != 'l' && Align != 'r') Align = 'c';
            // This also normalises case and the short form, so later string comparisons of colours
            // hold.
            Color = Hex(Color) ?? "#FFFFFF";
            if (Font == null) Font = "";
        }

        // The name's visible characters, one entry per unicode letter or emoji, with the
        // surrogate pairs kept whole.
        public static List<string> SplitLetters(string name)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.SplitLetters", 2.0, "SignStyle.SplitLetters(name=" + name + ")");
            var letters = new List<string>();
            if (string.IsNullOrEmpty(name)) { var z = letters; if (RuleLog.IsOn()) RuleLog.Every("SignStyle.SplitLetters:148", 2.0, $"SignStyle.SplitLetters: returns {z} (line 148)"); return z; }
            // Each .NET Framework text element is either a surrogate pair or a base character with
            // its following combining marks, so an "e" followed by a combining accent takes a
            // single position.
            var e = StringInfo.GetTextElementEnumerator(name);
            while (e.MoveNext()) letters.Add((string)e.Current);
            var z2 = letters; if (RuleLog.IsOn()) RuleLog.Every("SignStyle.SplitLetters:151", 2.0, $"SignStyle.SplitLetters: returns {z2} (line 151)"); return z2;
        }

        // Colours the letters first..last from one colour to another. Returns how many
        // letters were coloured.
        public int Gradient(int first, int last, string from, string to)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose($"SignStyle.Gradient(first={first}, last={last}, from={from}, to={to})");
            string a = Hex(from), b = Hex(to);
            // Rejected when either colour is unreadable or the range is empty or negative; last is
            // not checked against any name length.
            if (a == null || b == null || first < 0 || last < first) { if (RuleLog.IsOn()) RuleLog.Verbose($"SignStyle.Gradient: returns 0 (line 159) - inputs (first={first}, last={last}, from={from}, to={to})"); return 0; }
            for (int i = first; i <= last; i++)
            {
                // For example, first=0 and last=2 from #000000 to #FF0000 give t of 0, 0.5 and 1,
                // and red values of 0, 128 and 255, which yields #000000, #800000 and #FF0000. A
                // single letter (first == last) takes the from colour.
                float t = last == first ? 0f : (float)(i - first) / (last - first);
                Letters[i] = Mix(a, b, t);
            }
            int z = last - first + 1; if (RuleLog.IsOn()) RuleLog.Verbose($"SignStyle.Gradient: returns {z} (line 165)"); return z;
        }

        private static int Channel(string hex, int k)
        {
            // k of 0, 1 and 2 reads red, green and blue from offsets 1, 3 and 5, which depends on
            // the #RRGGBB form that Hex guarantees.
            return Convert.ToInt32(hex.Substring(1 + k * 2, 2), 16);
        }

        private static string Mix(string a, string b, float t)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose($"SignStyle.Mix(a={a}, b={b}, t={t})");
            var sb = new StringBuilder("#");
            // Each channel is interpolated linearly, rounded to the nearest integer and written as
            // two upper-case hex digits.
            for (int k = 0; k < 3; k++) sb.Append(((int)Math.Round(Channel(a, k) + (Channel(b, k) - Channel(a, k)) * t)).ToString("X2"));
            string z = sb.ToString(); if (RuleLog.IsOn()) RuleLog.Verbose("SignStyle.Mix: returns " + z + " (line 175)"); return z;
        }

        // Emoji are the supplementary-plane code points, letters with a variation
        // selector, and the other symbols from the arrows block on.
        public static bool IsEmoji(string letter)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.IsEmoji", 2.0, "SignStyle.IsEmoji(letter=" + letter + ")");
            // A surrogate pair is decoded to its full code point; otherwise the first UTF-16 unit
            // is used, and an empty string gives 0, which is not an emoji.
            int cp = string.IsNullOrEmpty(letter) ? 0
                : char.IsSurrogatePair(letter, 0) ? char.ConvertToUtf32(letter, 0) : letter[0];
            if (cp <= 0) return false;
            // Examples: U+1F600 qualifies by its plane, a heart followed by U+FE0F by the
            // selector, and U+2600 as an OtherSymbol. The arrow U+2192 is a MathSymbol and does
            // not qualify, and plain letters lie below U+2190.
            return cp >= 0x1F000 || letter.IndexOf('\ufe0f') >= 0
                || (cp >= 0x2190 && CharUnicodeInfo.GetUnicodeCategory(letter, 0) == UnicodeCategory.OtherSymbol);
        }

        // The name as TMP rich text for the sign: alignment, spacing and style tags, the
        // base colour, and each letter in its own colour where it has one. A non-empty
        // emojiFont wraps every emoji in that font.
        public string Render(string name) { return Render(name, null); }
        public string Render(string name, string emojiFont)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Render", 2.0, "SignStyle.Render(name=" + name + ", emojiFont=" + emojiFont + ")");
            var sb = new StringBuilder();
            // All style tags come before the letters, so alignment, spacing and style cover the
            // whole name.
            sb.Append("<align=").Append(Align == 'l' ? "left" : Align == 'r' ? "right" : "center").Append('>');
            if (Spacing != 0f)
                sb.Append("<cspace=").Append((Spacing / 100f).ToString("0.###", CultureInfo.InvariantCulture)).Append("em>");
            if (Bold) sb.Append("<b>");
            if (Italic) sb.Append("<i>");
            if (Underline) sb.Append("<u>");
            if (Strike) sb.Append("<s>");
            // Uppercasing is left to TMP's tag, so letter positions still refer to the name as
            // typed.
            if (Upper) sb.Append("<uppercase>");
            sb.Append("<color=").Append(Color).Append('>');
            List<string> letters = SplitLetters(name);
            for (int i = 0; i < letters.Count; i++)
            {
                // Safe runs on every letter before any wrapping, so a literal '<' in a name cannot
                // open a tag.
                string l = Safe(letters[i]);
                // IsEmoji tests the raw letter, not the escaped one.
                if (!string.IsNullOrEmpty(emojiFont) && IsEmoji(letters[i]))
                    l = "<font=\"" + emojiFont + "\">" + l + "</font>";
                string c;
                // A letter whose colour equals the base gets no extra tag. For example, "a<b" with
                // position 1 red renders, after the align tag, as
                // <color=#FFFFFF>a<color=#FF0000><noparse><</noparse></color>b</color>.
                if (Letters.TryGetValue(i, out c) && c != Color)
                    sb.Append("<color=").Append(c).Append('>').Append(l).Append("</color>");
                else
                    sb.Append(l);
            }
            sb.Append("</color>");
            string z = sb.ToString();
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Render:214", 2.0, "SignStyle.Render: returns " + z + " (line 214)");
            return z;
        }

        // The name for the editor's preview: style tags closed again, uppercase applied to
        // the text itself, and angle brackets replaced by look-alike quotes.
        public string RenderForUi(string name)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.RenderForUi", 2.0, "SignStyle.RenderForUi(name=" + name + ")");
            var sb = new StringBuilder();
            if (Bold) sb.Append("<b>");
            if (Italic) sb.Append("<i>");
            if (Underline) sb.Append("<u>");
            if (Strike) sb.Append("<s>");
            sb.Append("<color=").Append(Color).Append('>');
            // Uppercasing is applied to the string itself because the preview has no uppercase
            // tag; the ?? "" guards ToUpperInvariant against a null name.
            List<string> letters = SplitLetters(Upper ? (name ?? "").ToUpperInvariant() : name);
            for (int i = 0; i < letters.Count; i++)
            {
                // Look-alike quotes keep a typed bracket from forming a tag in the editor's text;
                // the preview also leaves out alignment, spacing and emoji fonts.
                string l = letters[i] == "<" ? "‹" : letters[i] == ">" ? "›" : letters[i];
                string c;
                if (Letters.TryGetValue(i, out c) && c != Color)
                    sb.Append("<color=").Append(c).Append('>').Append(l).Append("</color>");
                else
                    sb.Append(l);
            }
            sb.Append("</color>");
            // The tags close in reverse order of opening so that they nest properly.
            if (Strike) sb.Append("</s>");
            if (Underline) sb.Append("</u>");
            if (Italic) sb.Append("</i>");
            if (Bold) sb.Append("</b>");
            string r = sb.ToString();
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.RenderForUi:240", 2.0, "SignStyle.RenderForUi: returns " + r + " (line 240)");
            return r;
        }

        private static string Safe(string letter)
        {
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Safe", 2.0, "SignStyle.Safe(letter=" + letter + ")");
            // noparse makes TMP show the bracket as text instead of reading it as tag syntax.
            if (letter == "<") { if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Safe:246", 2.0, "SignStyle.Safe: returns \"<noparse><</noparse>\" (line 246) - inputs (letter=" + letter + ")"); return "<noparse><</noparse>"; }
            if (letter == ">") { if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Safe:247", 2.0, "SignStyle.Safe: returns \"<noparse>></noparse>\" (line 247) - inputs (letter=" + letter + ")"); return "<noparse>></noparse>"; }
            string z = letter;
            if (RuleLog.IsOn()) RuleLog.Every("SignStyle.Safe:248", 2.0, "SignStyle.Safe: returns " + z + " (line 248)"); return z;
        }

        /// <summary>
        /// The serialized form is what log lines print when they include a style.
        /// </summary>
        public override string ToString() => Serialize();
    }
}
