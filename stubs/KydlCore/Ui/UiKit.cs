// Replacement for KydlCore's UiKit and UiScroll: the look shared by KydlCore's windows (colours,
// text labels, borders, padding) and Window, which builds a titled window with a close button and
// a scroll area whose Content the caller fills. No drawing: the styles only describe the look.
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Ui
{
    public class UiScroll
    {
        public readonly VisualElement Content;

        public UiScroll(ScrollView view)
        {
            Content = view.contentContainer;
        }
    }

    public static class UiKit
    {
        public static Color Panel = new Color(0.10f, 0.09f, 0.08f, 0.96f);
        public static Color PanelLight = new Color(0.18f, 0.16f, 0.13f, 0.96f);
        public static Color Track = new Color(0.07f, 0.06f, 0.05f, 1f);
        public static Color Border = new Color(0.45f, 0.38f, 0.28f, 1f);
        public static Color Gold = new Color(1f, 0.78f, 0.30f, 1f);
        public static Color Text = new Color(0.93f, 0.90f, 0.84f, 1f);
        public static Color TextDim = new Color(0.66f, 0.62f, 0.55f, 1f);

        // The window's title label carries this name, so KyWindow can read the title back.
        public const string TitleName = "ky-window-title";
        public const string CloseName = "ky-window-close";

        public static VisualElement Window(string title, string closeHint, Action onClose, out UiScroll scroll)
        {
            var window = new VisualElement { name = "ky-window" };
            window.style.backgroundColor = Panel;
            window.style.minWidth = 520;
            Borders(window, 2f, Border);
            Radius(window, 8f);
            Pad(window, 12f, 16f);

            var header = UiControls.Line();
            var titleLabel = Label(title, 26f, Gold, true);
            titleLabel.name = TitleName;
            titleLabel.style.flexGrow = 1f;
            header.Add(titleLabel);
            if (!string.IsNullOrEmpty(closeHint)) header.Add(Label(closeHint, 15f, TextDim, false));
            var close = UiControls.Button("X", onClose);
            close.name = CloseName;
            header.Add(close);
            window.Add(header);

            var view = new ScrollView();
            view.style.flexGrow = 1f;
            window.Add(view);
            scroll = new UiScroll(view);
            return window;
        }

        public static Label Label(string text, float size, Color colour, bool bold)
        {
            var label = new Label(text ?? "");
            label.style.fontSize = size;
            label.style.color = colour;
            label.style.unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal;
            return label;
        }

        public static void Borders(VisualElement e, float width, Color colour)
        {
            e.style.borderTopWidth = width;
            e.style.borderBottomWidth = width;
            e.style.borderLeftWidth = width;
            e.style.borderRightWidth = width;
            e.style.borderTopColor = colour;
            e.style.borderBottomColor = colour;
            e.style.borderLeftColor = colour;
            e.style.borderRightColor = colour;
        }

        public static void Radius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        public static void Pad(VisualElement e, float v, float h)
        {
            e.style.paddingTop = v;
            e.style.paddingBottom = v;
            e.style.paddingLeft = h;
            e.style.paddingRight = h;
        }

        // The element shows the colour: its text is drawn in it.
        public static void ColourChip(VisualElement e, Color c)
        {
            e.style.color = c;
        }
    }
}
