// Replacement for KydlCore's UiControls: the controls KydlCore's windows are built from, as real
// UI Toolkit elements whose callbacks run when a host clicks a Button, sets a field's value or
// picks a dropdown option. A Dropdown is a Button that, clicked, opens a popup of option Buttons
// right after it; clicking an option closes the popup, shows the option and calls onPick.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Ui
{
    public static class UiControls
    {
        public const string PopupName = "ky-dropdown-popup";

        // Colours offered by a ColorPicker besides its hex field.
        private static readonly string[] Swatches =
        {
            "#FFFFFF", "#000000", "#FF0000", "#FF8000", "#FFD700", "#00C000",
            "#00C0FF", "#0040FF", "#8000FF", "#FF40C0", "#8B4513", "#808080"
        };

        public static VisualElement Heading(string text)
        {
            var label = UiKit.Label(text, 22f, UiKit.Gold, true);
            label.style.marginTop = 10;
            label.style.marginBottom = 4;
            return label;
        }

        public static Label Note(string text)
        {
            var label = UiKit.Label(text, 15f, UiKit.TextDim, false);
            label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        // A line whose first child is a Label with the text, then the control.
        public static VisualElement Row(string label, VisualElement control)
        {
            var row = Line();
            var l = UiKit.Label(label, 17f, UiKit.Text, false);
            l.style.minWidth = 160;
            row.Add(l);
            if (control != null) row.Add(control);
            return row;
        }

        public static VisualElement Line(params VisualElement[] children)
        {
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.Center;
            line.style.flexShrink = 0f;
            if (children != null)
                foreach (var c in children)
                    if (c != null) line.Add(c);
            return line;
        }

        // A callback that throws is logged as Unity's event system would, and the UI goes on.
        public static Button Button(string text, Action onClick, bool highlight = false)
        {
            var button = new Button(() => Safe("button '" + text + "'", onClick)) { text = text ?? "" };
            button.style.color = highlight ? UiKit.Gold : UiKit.Text;
            button.style.backgroundColor = UiKit.PanelLight;
            UiKit.Borders(button, highlight ? 2f : 1f, highlight ? UiKit.Gold : UiKit.Border);
            UiKit.Radius(button, 4f);
            button.style.marginRight = 4;
            return button;
        }

        public static Button Dropdown(List<string> options, string value, Func<string, string> label, Action<string> onPick)
        {
            options = options != null ? new List<string>(options) : new List<string>();
            Func<string, string> show = s => label != null ? label(s ?? "") : (s ?? "");
            Button drop = null;
            VisualElement popup = null;
            drop = Button(show(value) + " \u25BE", () =>
            {
                if (popup != null && popup.parent != null)
                {
                    popup.RemoveFromHierarchy();
                    return;
                }
                popup = new VisualElement { name = PopupName };
                popup.style.backgroundColor = UiKit.Panel;
                UiKit.Borders(popup, 1f, UiKit.Gold);
                foreach (var option in options)
                {
                    string o = option;
                    var item = Button(show(o), () =>
                    {
                        popup.RemoveFromHierarchy();
                        drop.text = show(o) + " \u25BE";
                        drop.userData = o;
                        onPick?.Invoke(o);
                    });
                    item.userData = o;
                    popup.Add(item);
                }
                var parent = drop.parent;
                if (parent == null) drop.Add(popup);
                else parent.Insert(parent.IndexOf(drop) + 1, popup);
            });
            drop.userData = value ?? "";
            drop.AddToClassList("ky-dropdown");
            return drop;
        }

        public static VisualElement Toggle(string label, bool value, Action<bool> onChange)
        {
            var toggle = new UnityEngine.UIElements.Toggle { label = label ?? "" };
            toggle.value = value;
            toggle.RegisterValueChangedCallback(e => Safe("toggle '" + label + "'", () => onChange?.Invoke(e.newValue)));
            toggle.style.marginRight = 8;
            return toggle;
        }

        // The slider and a label showing its value in the given format.
        public static VisualElement Slider(float min, float max, float value, string format, Action<float> onChange)
        {
            var line = Line();
            var slider = new UnityEngine.UIElements.Slider { lowValue = min, highValue = max };
            slider.value = Mathf.Clamp(value, min, max);
            slider.style.flexGrow = 1f;
            var shown = UiKit.Label(Format(slider.value, format), 16f, UiKit.Text, false);
            shown.style.minWidth = 48;
            slider.RegisterValueChangedCallback(e =>
            {
                shown.text = Format(e.newValue, format);
                Safe("slider", () => onChange?.Invoke(e.newValue));
            });
            line.Add(slider);
            line.Add(shown);
            return line;
        }

        public static VisualElement TextField(string value, int maxLength, Action<string> onChange)
        {
            var field = new UnityEngine.UIElements.TextField { maxLength = maxLength };
            field.value = value ?? "";
            field.RegisterValueChangedCallback(e => Safe("text field", () => onChange?.Invoke(e.newValue)));
            return field;
        }

        // A chip showing the colour, a hex field and a line of swatch Buttons (each labelled with
        // its hex). A swatch or a valid hex typed in the field calls onPick with "#RRGGBB";
        // setHex shows another colour without calling onPick.
        public static VisualElement ColorPicker(string hex, Action<string> onPick, out Action<string> setHex)
        {
            var picker = new VisualElement();
            var top = Line();
            var chip = new VisualElement();
            chip.style.width = 28;
            chip.style.height = 28;
            UiKit.Borders(chip, 1f, UiKit.Border);
            var field = new UnityEngine.UIElements.TextField { maxLength = 9, isDelayed = true };
            field.style.minWidth = 110;
            top.Add(chip);
            top.Add(field);
            picker.Add(top);

            Action<string> show = h =>
            {
                field.SetValueWithoutNotify(h ?? "");
                if (ColorUtility.TryParseHtmlString(h ?? "", out var c)) chip.style.backgroundColor = c;
            };
            Action<string> pick = h =>
            {
                if (!ColorUtility.TryParseHtmlString((h ?? "").Trim(), out var c)) return;
                string norm = "#" + ColorUtility.ToHtmlStringRGB(c);
                show(norm);
                Safe("colour picker", () => onPick?.Invoke(norm));
            };
            field.RegisterValueChangedCallback(e => pick(e.newValue));

            var swatches = Line();
            swatches.style.flexWrap = Wrap.Wrap;
            foreach (var s in Swatches)
            {
                string h = s;
                var b = Button(h, () => pick(h));
                if (ColorUtility.TryParseHtmlString(h, out var c)) b.style.backgroundColor = c;
                b.tooltip = h;
                swatches.Add(b);
            }
            picker.Add(swatches);
            show(hex);
            setHex = show;
            return picker;
        }

        private static string Format(float v, string format)
        {
            return v.ToString(string.IsNullOrEmpty(format) ? "0.##" : format, CultureInfo.InvariantCulture);
        }

        private static void Safe(string what, Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Debug.LogError("KydlCore UI: " + what + " failed: " + e); }
        }
    }
}
