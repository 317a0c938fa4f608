using System;
using System.Collections.Generic;
using System.Text;

namespace WaterAndTarPools.Signs
{
    /// <summary>
    /// Everything a placed sign has beyond the plain text: its font, size, the
    /// emphasis flags, its alignment, its colour, the spacing between letters
    /// and the colour of each of those letters.
    ///
    /// The stored form is one ordinary string. A failed parse yields the default
    /// style with the problem recorded, never an exception.
    /// </summary>
    public sealed class SignStyle
    {
        /// <summary>Format version written by <see cref="Serialize"/>.</summary>
        public const int Version = 1;

        /// <summary>Minimum/maximum letter size.</summary>
        public const float MinSize = 0.5f;
        /// <summary>
        /// Clamp only applies this range when Size is nonzero, so 0 survives a round trip and keeps
        /// meaning "inherit".
        /// </summary>
        public const float MaxSize = 12f;

        /// <summary>The font this sign is styled with. Empty means the default font.</summary>
        public string Font = "";

        /// <summary>Letter size. 0 means "inherit the default size".</summary>
        public float Size = 0f;

        /// <summary>
        /// Uppercase, Bold, Italic, Underline and Strike are written as "1"/"0" and read back as
        /// true only for exactly "1".
        /// </summary>
        public bool Bold, Italic, Underline, Strike, Upper;

        /// <summary>'l', 'c' or 'r'. Alignment.</summary>
        public char Align = 'c';

        /// <summary>The colour every letter uses unless <see cref="Letters"/> says otherwise.</summary>
        public string Color = "#FFFFFF";

        /// <summary>
        /// Letter index -> colour. Sorted on key so the stored string is stable and
        /// two equal styles really are the same string.
        /// </summary>
        public readonly SortedDictionary<int, string> Letters = new SortedDictionary<int, string>();

        /// <summary>Extra space between letters, in percent of the letter's width.</summary>
        public float Spacing = 0f;

        /// <summary>
        /// Letters is copied entry by entry so the copy's dictionary can be changed without
        /// affecting this style.
        /// </summary>
        public SignStyle Clone()
        {
            var copy = new SignStyle
            {
                Font = this.Font,
                Size = this.Size,
                Bold = this.Bold,
                Italic = this.Italic,
                Underline = this.Underline,
                Strike = this.Strike,
                Upper = this.Upper,
                Align = this.Align,
                Color = this.Color,
                Spacing = this.Spacing
            };
            foreach (var kv in Letters) copy.Letters[kv.Key] = kv.Value;
            return copy;
        }

        // ------------------------------------------------------------------
        // The stored form
        // ------------------------------------------------------------------

        public string Serialize()
        {
            // The first part is always "v" plus the version; Parse rejects a string whose first
            // part lacks the leading "v".
            var sb = new StringBuilder("v" + Version);
            Add(sb, "font", Font);
            // Invariant culture keeps the decimal point a dot, so 1.5 is stored as "1.5" on every
            // locale; "0.###" keeps at most three decimals.
            Add(sb, "size", Size.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            Add(sb, "b", Bold ? "1" : "0");
            Add(sb, "i", Italic ? "1" : "0");
            Add(sb, "u", Underline ? "1" : "0");
            Add(sb, "s", Strike ? "1" : "0");
            Add(sb, "up", Upper ? "1" : "0");
            Add(sb, "al", Align.ToString());
            Add(sb, "col", Color);
            Add(sb, "sp", Spacing.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            // Letter colours become "index:colour" pairs joined by commas, e.g.
            // "0:#FF0000,3:#00FF00", in ascending index order.
            var lc = new StringBuilder();
            foreach (var kv in Letters)
            {
                if (lc.Length > 0) lc.Append(',');
                lc.Append(kv.Key).Append(':').Append(kv.Value);
            }
            Add(sb, "lc", lc.ToString());
            return sb.ToString();
        }

        static void Add(StringBuilder sb, string key, string value)
        {
            // Escaping each value keeps a '|' or '=' inside a font name from splitting the part;
            // commas and colons are escaped too, so the "lc" list stays one value.
            sb.Append('|').Append(key).Append('=').Append(Uri.EscapeDataString(value ?? ""));
        }

        /// <summary>
        /// Reads a string back. Never throws: a string without a version tag yields
        /// the DEFAULT style plus the reason recorded in <paramref name="problems"/>.
        /// </summary>
        public static SignStyle Parse(string text, List<string> problems = null)
        {
            var style = new SignStyle();
            // Null or empty text is treated as "no style" and returns the default silently, with
            // no problem recorded.
            if (string.IsNullOrEmpty(text)) return style;

            string[] parts = text.Split('|');
            // Only the "v" prefix is checked; the number after it is not compared with Version.
            if (!parts[0].StartsWith("v"))
            {
                problems?.Add("no version tag");
                return style;
            }
            // Keys may come in any order and a later duplicate overwrites an earlier one; unknown
            // keys are reported and skipped.
            for (int f = 1; f < parts.Length; f++)
            {
                int eq = parts[f].IndexOf('=');
                // eq of 0 means an empty key and -1 means no '='; both are reported and the part
                // is skipped.
                if (eq <= 0) { problems?.Add("bad part '" + parts[f] + "'"); continue; }
                string key = parts[f].Substring(0, eq);
                string val;
                try { val = Uri.UnescapeDataString(parts[f].Substring(eq + 1)); }
                catch (UriFormatException) { problems?.Add("bad escape in '" + key + "'"); continue; }

                switch (key)
                {
                    case "font": style.Font = val; break;
                    case "size": style.Size = Num(val, 0f, problems, key); break;
                    case "b": style.Bold = val == "1"; break;
                    case "i": style.Italic = val == "1"; break;
                    case "u": style.Underline = val == "1"; break;
                    case "s": style.Strike = val == "1"; break;
                    case "up": style.Upper = val == "1"; break;
                    // Any value other than "l" or "r" becomes centre, so an empty or multi-letter
                    // value cannot reach val[0].
                    case "al": style.Align = (val == "l" || val == "r") ? val[0] : 'c'; break;
                    case "col":
                        {
                            string normalized = Hex(val);
                            // A bad colour leaves the default white in place instead of blanking
                            // the colour.
                            if (normalized != null) style.Color = normalized;
                            else problems?.Add("bad colour '" + val + "'");
                            break;
                        }
                    case "sp": style.Spacing = Num(val, 0f, problems, key); break;
                    case "lc": ReadLetters(style, val, problems); break;
                    default: problems?.Add("unknown key '" + key + "'"); break;
                }
            }
            // Clamping after all keys are read pulls size and spacing into range whatever order
            // they appeared in.
            style.Clamp();
            return style;
        }

        static void ReadLetters(SignStyle s, string val, List<string> problems)
        {
            if (val.Length == 0) return;
            foreach (string pair in val.Split(','))
            {
                int colon = pair.IndexOf(':');
                int index;
                // Hex runs only when a colon exists; the failure test below then rejects a missing
                // colon, a non-integer or negative index, or a bad colour.
                string normalized = colon > 0 ? Hex(pair.Substring(colon + 1)) : null;
                if (colon <= 0 || !int.TryParse(pair.Substring(0, colon),
                                                System.Globalization.NumberStyles.Integer,
                                                System.Globalization.CultureInfo.InvariantCulture,
                                                out index) || index < 0 || normalized == null)
                { problems?.Add("bad letter colour '" + pair + "'"); continue; }
                // A repeated index keeps the last colour given for it.
                s.Letters[index] = normalized;
            }
        }

        static float Num(string v, float fallback, List<string> problems, string key)
        {
            float result;
            // A comma is turned into a dot, so "1,5" from a comma-decimal locale still reads as
            // 1.5.
            if (float.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out result))
                return result;
            problems?.Add("bad number for '" + key + "': '" + v + "'");
            return fallback;
        }

        /// <summary>#RGB or #RRGGBB -> "#RRGGBB"; anything else -> null.</summary>
        public static string Hex(string v)
        {
            if (v == null) return null;
            v = v.Trim().TrimStart('#');
            // Three-digit shorthand doubles each digit: "f80" becomes "ff8800", then "#FF8800".
            if (v.Length == 3) v = "" + v[0] + v[0] + v[1] + v[1] + v[2] + v[2];
            if (v.Length != 6) return null;
            foreach (char c in v)
                if (!Uri.IsHexDigit(c)) return null;
            // Upper case keeps equal colours equal as strings, which Render relies on when
            // comparing a letter's colour with Color.
            return "#" + v.ToUpperInvariant();
        }

        /// <summary>Keeps every field inside the range the renderer and the panel will accept.</summary>
        public void Clamp()
        {
            if (Size != 0f) Size = Math.Max(MinSize, Math.Min(MaxSize, Size));
            // Spacing is held between -20 and 50 percent of a letter's width.
            Spacing = Math.Max(-20f, Math.Min(50f, Spacing));
            if (Align != 'l' && Align != 'r') Align = 'c';
            // Color must be a valid hex colour; anything else falls back to white.
            Color = Hex(Color) ?? "#FFFFFF";
            if (Font == null) Font = "";
        }

        // ------------------------------------------------------------------
        // Letters
        // ------------------------------------------------------------------

        /// <summary>
        /// Splits a caption into text elements (grapheme clusters), so a surrogate
        /// pair or a combining sequence counts as one letter.
        /// </summary>
        public static List<string> SplitLetters(string name)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(name)) return list;
            // Text elements keep a surrogate pair or base plus combining mark as one entry, so
            // letter indexes match what is displayed.
            var e = System.Globalization.StringInfo.GetTextElementEnumerator(name);
            while (e.MoveNext()) list.Add((string)e.Current);
            return list;
        }

        /// <summary>
        /// Colours a run of letters from one colour to another, evenly.
        /// Returns how many letters were set.
        /// </summary>
        public int Gradient(int first, int last, string from, string to)
        {
            string a = Hex(from), b = Hex(to);
            // An invalid colour, a negative start or an empty or reversed range sets nothing and
            // returns 0.
            if (a == null || b == null || first < 0 || last < first) return 0;
            for (int i = first; i <= last; i++)
            {
                // t runs from 0 at first to 1 at last; a single letter takes the start colour. For
                // 0..4, letter 2 gets t = 0.5.
                float t = (last == first) ? 0f : (float)(i - first) / (last - first);
                Letters[i] = Mix(a, b, t);
            }
            // Colours are set past the end of the caption if the range is longer than the text;
            // the count still includes them.
            return last - first + 1;
        }

        static int Channel(string hex, int k)
            => Convert.ToInt32(hex.Substring(1 + k * 2, 2), 16);

        static string Mix(string a, string b, float t)
        {
            var sb = new StringBuilder("#");
            for (int k = 0; k < 3; k++)
            {
                // Each channel is interpolated and rounded: from 00 to FF at t = 0.5 gives 127.5,
                // which Math.Round turns into 128 (80).
                int v = (int)Math.Round(Channel(a, k) + (Channel(b, k) - Channel(a, k)) * t);
                sb.Append(v.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when a letter looks like an emoji: a code point from U+1F000 on, a
        /// letter carrying the emoji variation selector U+FE0F, or a symbol from
        /// U+2190 on.
        /// </summary>
        public static bool IsEmoji(string letter)
        {
            // A surrogate pair is combined into its full code point so emoji above U+FFFF are
            // caught by the first test.
            int cp = string.IsNullOrEmpty(letter) ? 0
                   : char.IsSurrogatePair(letter, 0) ? char.ConvertToUtf32(letter, 0) : letter[0];
            return cp > 0 && (cp >= 0x1F000 || (letter.IndexOf('\uFE0F') >= 0) ||
                   (cp >= 0x2190 && System.Globalization.CharUnicodeInfo.GetUnicodeCategory(letter, 0) ==
                    System.Globalization.UnicodeCategory.OtherSymbol));
        }

        // ------------------------------------------------------------------
        // Rendering
        // ------------------------------------------------------------------

        /// <summary>
        /// The rich-text this style describes. A letter whose colour is the same as
        /// the sign's colour gets no tag of its own.
        /// </summary>
        public string Render(string name) => Render(name, null);

        /// <summary>
        /// Like <see cref="Render(string)"/>, but a letter that is an emoji is wrapped
        /// in its own font tag.
        /// </summary>
        public string Render(string name, string emojiFont)
        {
            var sb = new StringBuilder();
            // Anything other than 'l' or 'r' renders as centre, the same as Clamp enforces.
            sb.Append("<align=").Append(Align == 'l' ? "left" : Align == 'r' ? "right" : "center").Append('>');
            if (Spacing != 0f)
                sb.Append("<cspace=").Append((Spacing / 100f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append("em>");
            if (Bold) sb.Append("<b>");
            if (Italic) sb.Append("<i>");
            if (Underline) sb.Append("<u>");
            if (Strike) sb.Append("<s>");
            if (Upper) sb.Append("<uppercase>");
            // Only color is closed at the end; the opening align, cspace and emphasis tags are
            // left open.
            sb.Append("<color=").Append(Color).Append('>');
            var list = SplitLetters(name);
            for (int i = 0; i < list.Count; i++)
            {
                // Emoji detection uses the raw letter, since Safe only changes lone angle
                // brackets.
                string letter = Safe(list[i]);
                if (!string.IsNullOrEmpty(emojiFont) && IsEmoji(list[i]))
                {
                    letter = "<font=\"" + emojiFont + "\">" + letter + "</font>";
                }
                // Letter indexes count text elements of the caption, the same indexes SplitLetters
                // gives.
                if (Letters.TryGetValue(i, out string c) && c != Color)
                    sb.Append("<color=").Append(c).Append('>').Append(letter).Append("</color>");
                else
                    sb.Append(letter);
            }
            sb.Append("</color>");
            return sb.ToString();
        }

        /// <summary>
        /// The rich-text for a UI preview: emphasis and colours only, with the
        /// uppercase flag applied to the text itself.
        /// </summary>
        public string RenderForUi(string name)
        {
            var sb = new StringBuilder();
            if (Bold) sb.Append("<b>");
            if (Italic) sb.Append("<i>");
            if (Underline) sb.Append("<u>");
            if (Strike) sb.Append("<s>");
            sb.Append("<color=").Append(Color).Append('>');
            // Upper-casing before splitting makes letter indexes refer to the upper-cased text, as
            // displayed.
            var list = SplitLetters(Upper ? (name ?? "").ToUpperInvariant() : name);
            for (int i = 0; i < list.Count; i++)
            {
                // '<' and '>' are shown as angle quotation marks so they are not read as tags.
                string letter = list[i] == "<" ? "‹" : list[i] == ">" ? "›" : list[i];
                if (Letters.TryGetValue(i, out string c) && c != Color)
                    sb.Append("<color=").Append(c).Append('>').Append(letter).Append("</color>");
                else
                    sb.Append(letter);
            }
            sb.Append("</color>");
            // Closing tags come in reverse order of opening so they nest correctly.
            if (Strike) sb.Append("</s>");
            if (Underline) sb.Append("</u>");
            if (Italic) sb.Append("</i>");
            if (Bold) sb.Append("</b>");
            return sb.ToString();
        }

        static string Safe(string letter)
        {
            // Keep a lone angle bracket from being read as the start or end of a tag.
            if (letter == "<") return "<noparse><</noparse>";
            if (letter == ">") return "<noparse>></noparse>";
            return letter;
        }

        public override string ToString() => Serialize();
    }
}
