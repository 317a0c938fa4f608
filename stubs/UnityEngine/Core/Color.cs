// Stand-in for Unity's UnityEngine.Color, Color32 and ColorUtility: float and byte colours, HSV,
// and HTML colour strings ("#RRGGBB[AA]", "#RGB[A]" and Unity's named colours).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>, IFormattable
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        /// <summary>
        /// Only white and black are defined in this stub. Unity's Color also has red, green, blue,
        /// clear, grey and other named colours.
        /// </summary>
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }

        public float maxColorComponent { get { return Math.Max(Math.Max(r, g), b); } }

        public static Color HSVToRGB(float H, float S, float V) { return HSVToRGB(H, S, V, true); }

        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            Color c = white;
            if (S == 0f)
            {
                c.r = V;
                c.g = V;
                c.b = V;
            }
            else if (V == 0f)
            {
                c.r = 0f;
                c.g = 0f;
                c.b = 0f;
            }
            else
            {
                float h = H * 6f;
                int sector = (int)Math.Floor(h);
                float f = h - sector;
                float p = V * (1f - S);
                float q = V * (1f - S * f);
                float t = V * (1f - S * (1f - f));
                switch (((sector % 6) + 6) % 6)
                {
                    case 0: c.r = V; c.g = t; c.b = p; break;
                    case 1: c.r = q; c.g = V; c.b = p; break;
                    case 2: c.r = p; c.g = V; c.b = t; break;
                    case 3: c.r = p; c.g = q; c.b = V; break;
                    case 4: c.r = t; c.g = p; c.b = V; break;
                    default: c.r = V; c.g = p; c.b = q; break;
                }
                if (!hdr)
                {
                    c.r = Mathf.Clamp01(c.r);
                    c.g = Mathf.Clamp01(c.g);
                    c.b = Mathf.Clamp01(c.b);
                }
            }
            return c;
        }

        /// <summary>
        /// Only addition and multiplication by a float on the right are defined here. Unity's Color
        /// also has subtraction, component-wise Color * Color, float * Color and division by a
        /// float.
        /// </summary>
        public static Color operator +(Color a, Color b) { return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a); }
        public static Color operator *(Color a, float b) { return new Color(a.r * b, a.g * b, a.b * b, a.a * b); }

        public static bool operator ==(Color a, Color b)
        {
            float dr = a.r - b.r, dg = a.g - b.g, db = a.b - b.b, da = a.a - b.a;
            return dr * dr + dg * dg + db * db + da * da < 9.99999944E-11f;
        }

        public static bool operator !=(Color a, Color b) { return !(a == b); }

        public static implicit operator Vector4(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }

        public bool Equals(Color other) { return r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a); }
        public override bool Equals(object other) { return other is Color c && Equals(c); }
        public override int GetHashCode() { return ((Vector4)this).GetHashCode(); }

        public override string ToString() { return ToString(null, null); }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return StandInFormat.Join("RGBA(", ", ", ")", format, "F3", formatProvider, r, g, b, a);
        }
    }

    public struct Color32 : IEquatable<Color32>
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        static byte ToByte(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }

        public static implicit operator Color32(Color c) { return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a)); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }

        public bool Equals(Color32 other) { return r == other.r && g == other.g && b == other.b && a == other.a; }
        public override bool Equals(object other) { return other is Color32 c && Equals(c); }
        public override int GetHashCode() { return (r << 24) | (g << 16) | (b << 8) | a; }
        public override string ToString() { return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")"; }
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1f, 1f, 1f, 1f);
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            string s = htmlString.Trim();
            if (s[0] != '#')
            {
                return TryNamed(s.ToLowerInvariant(), out color);
            }
            s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                // Short form: each digit doubled.
                var wide = new System.Text.StringBuilder();
                foreach (char ch in s)
                {
                    wide.Append(ch).Append(ch);
                }
                s = wide.ToString();
            }
            if (s.Length != 6 && s.Length != 8)
            {
                return false;
            }
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }
            if (s.Length == 6)
            {
                v = (v << 8) | 0xFF;
            }
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        static bool TryNamed(string name, out Color color)
        {
            string hex;
            switch (name)
            {
                case "red": hex = "#FF0000FF"; break;
                case "cyan": hex = "#00FFFFFF"; break;
                case "blue": hex = "#0000FFFF"; break;
                case "darkblue": hex = "#0000A0FF"; break;
                case "lightblue": hex = "#ADD8E6FF"; break;
                case "purple": hex = "#800080FF"; break;
                case "yellow": hex = "#FFFF00FF"; break;
                case "lime": hex = "#00FF00FF"; break;
                case "fuchsia": hex = "#FF00FFFF"; break;
                case "white": hex = "#FFFFFFFF"; break;
                case "silver": hex = "#C0C0C0FF"; break;
                case "grey": hex = "#808080FF"; break;
                case "gray": hex = "#808080FF"; break;
                case "black": hex = "#000000FF"; break;
                case "orange": hex = "#FFA500FF"; break;
                case "brown": hex = "#A52A2AFF"; break;
                case "maroon": hex = "#800000FF"; break;
                case "green": hex = "#008000FF"; break;
                case "olive": hex = "#808000FF"; break;
                case "navy": hex = "#000080FF"; break;
                case "teal": hex = "#008080FF"; break;
                case "aqua": hex = "#00FFFFFF"; break;
                case "magenta": hex = "#FF00FFFF"; break;
                default:
                    color = new Color(1f, 1f, 1f, 1f);
                    return false;
            }
            return TryParseHtmlString(hex, out color);
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }
}
