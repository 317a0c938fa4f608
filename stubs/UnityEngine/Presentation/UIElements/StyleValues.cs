// Stand-in for Unity's UI Toolkit style values and enums (UnityEngine.UIElements): StyleColor,
// StyleFloat, StyleLength, StyleEnum<T>, Length and StyleKeyword with their implicit
// conversions, and the layout enums. They only carry what a style was set to; no layout is done.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3, Initial = 4 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
    public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
    public enum Justify { FlexStart = 0, Center = 1, FlexEnd = 2, SpaceBetween = 3, SpaceAround = 4, SpaceEvenly = 5 }
    public enum Wrap { NoWrap = 0, Wrap = 1, WrapReverse = 2 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1 }
    public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }
    public enum SliderDirection { Horizontal = 0, Vertical = 1 }

    /// <summary>
    /// Unity's Length also converts implicitly from a float and offers Length.Percent; here a
    /// percentage needs the two-argument constructor.
    /// </summary>
    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;

        public Length(float value) : this(value, LengthUnit.Pixel) { }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    /// <summary>
    /// Unity's style structs also convert implicitly from a StyleKeyword, and StyleColor has == and
    /// != operators; this stub has neither, so a keyword is set through the keyword field.
    /// </summary>
    public struct StyleColor : IEquatable<StyleColor>
    {
        public Color value;
        public StyleKeyword keyword;

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);

        public bool Equals(StyleColor other) => keyword == other.keyword && value.r == other.value.r && value.g == other.value.g && value.b == other.value.b && value.a == other.value.a;
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value.r, value.g, value.b, value.a, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value;
        public StyleKeyword keyword;

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);

        public bool Equals(StyleFloat other) => value == other.value && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        public Length value;
        public StyleKeyword keyword;

        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }

        /// <summary>
        /// Unity's StyleLength also converts implicitly from a Length; here only a float converts,
        /// read as pixels, and a Length goes through the constructor.
        /// </summary>
        public static implicit operator StyleLength(float v) => new StyleLength(v);

        public bool Equals(StyleLength other) => value == other.value && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value;
        public StyleKeyword keyword;

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);

        public bool Equals(StyleEnum<T> other) => EqualityComparer<T>.Default.Equals(value, other.value) && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }
}
