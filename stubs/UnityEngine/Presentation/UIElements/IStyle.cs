// Stand-in for Unity's UnityEngine.UIElements.IStyle: the inline style of a VisualElement,
// one settable value per style property. InlineStyle stores what was set (an unset property
// reads as the default value with keyword Undefined). No layout is computed from it.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's IStyle has many more properties, among them marginLeft, display and position; only
    /// those listed here exist on this stub.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleColor color { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>
    /// Setting a property here only stores the value, whereas Unity also marks the element for a
    /// new layout and repaint.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<Align> alignItems { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength height { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength width { get; set; }
    }
}
