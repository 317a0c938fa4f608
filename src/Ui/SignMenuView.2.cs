/*
 * Builds the sign editor's controls and keeps the sign's name, a working style, and a set of
 * selected letter indices. Each change to the name or the style ends in Changed, so the host's
 * preview always follows the controls. The letter strip is redrawn by RebuildLetters whenever the
 * name, the selection or a letter colour changes. When the name or the whole style is replaced (an
 * emoji added, the preferred style loaded, a reset), Build clears and recreates every control so
 * they show the new values. Save and Cancel only hand the current name and style, or a close
 * reason, to the host.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using WaterAndTarPools.Signs;
using FensaroCore.Ui;

namespace WaterAndTarPools.Ui
{
    // The sign menu, built from UI Toolkit elements. The host supplies the translations, the
    // fonts, the preview and the saving; this class builds the controls inside the window's
    // scroll content.
    //
    // Fonts are not imported: the Dropdown lists what the host prepared and keeps the chosen
    // font's name in the style.
    public sealed class SignMenuView
    {
        private readonly ISignMenuHost _host;
        public readonly VisualElement Window;
        private readonly VisualElement _content;
        private VisualElement _letters;    // the letter strip
        private Label _status;
        private string _name;
        private SignStyle _style;
        /// <summary>
        /// Indices into the letters SplitLetters returns for the current name; RebuildLetters drops
        /// any that no longer exist.
        /// </summary>
        private readonly HashSet<int> _selected = new HashSet<int>();
        /// <summary>
        /// Used by Paint and as the end colour of Gradient; it is remembered even when no letter is
        /// selected.
        /// </summary>
        private string _letterColour = "#FF0000";
        /// <summary>
        /// Each entry gets a button in Build that appends it to the name as one letter.
        /// </summary>
        private static readonly string[] Emoji = new string[] {
            "🐟","💧","🌊","🔥","⚓","⭐","❤","☠","🍺","🌿","❄","⚔" };

        public SignMenuView(ISignMenuHost host, string name, SignStyle style)
        {
            _host = host;
            _name = name ?? "";
            // A null style gives a fresh default style, so _style is never null.
            _style = style != null ? style.Clone() : new SignStyle();
            UiScroll scroll;
            // The window's close button reports "X" to the host; the out scroll supplies the
            // content element every control is added to.
            Window = UiKit.Window(_host.T("wtp_ui_sign_title"), _host.T("wtp_ui_esc_close"),
                delegate { _host.Close("X"); }, out scroll);
            _content = scroll.Content;
            // Build needs _content, so it must run after the scroll content is stored.
            Build();
            UiLog.Verbose("SignMenuView: built for '" + _name + "' (" + _host.Fonts.Count
                + " font(s), style " + _style + ")");
        }

        public string Name { get { return _name; } }
        public SignStyle Style { get { return _style; } }

        // Every change clamps, renders the preview at once and logs what changed and the result.
        private void Changed(string what)
        {
            _style.Clamp();
            _host.Preview(_name, _style);
            UiLog.Verbose("SignMenuView: " + what + " -> '" + _name + "' " + _style);
        }
        private void Status(string text)
        {
            if (_status != null) _status.text = text;
            UiLog.Verbose("SignMenuView: " + text);
        }

        private void Build()
        {
            // Clearing first lets Build run again without duplicating controls; it also replaces
            // _letters and _status with new elements.
            _content.Clear();
            _content.Add(UiControls.Heading(_host.T("wtp_ui_name")));
            // The field allows twice MaxLetters characters, while AddEmoji checks the letter count
            // against MaxLetters itself. On each edit the strip is rebuilt before Changed, so it
            // matches the new name.
            _content.Add(UiControls.TextField(_name, _host.MaxLetters * 2,
                delegate(string v) { _name = v; RebuildLetters(); Changed("name"); }));

            VisualElement emojis = new VisualElement();
            emojis.style.flexDirection = FlexDirection.Row;
            emojis.style.flexWrap = Wrap.Wrap;
            emojis.style.flexShrink = 0f;
            foreach (string em in Emoji)
            {
                // A local copy gives each button's delegate its own emoji string.
                string e = em;
                emojis.Add(UiControls.Button(e, delegate { AddEmoji(e); }, false));
            }
            _content.Add(UiControls.Row(_host.T("wtp_ui_emoji"), emojis));
            _content.Add(UiControls.Note(_host.T("wtp_ui_emoji_note")));

            _content.Add(UiControls.Heading(_host.T("wtp_ui_text")));
            // Empty means the host default, listed first.
            List<string> fonts = new List<string>{""};
            fonts.AddRange(_host.Fonts);
            _content.Add(UiControls.Row(_host.T("wtp_ui_font"),
                UiControls.Dropdown(fonts, _style.Font,
                    delegate(string f) { return f.Length == 0 ? _host.T("wtp_ui_font_default") : f; },
                    delegate(string f) { _style.Font = f; Changed("font"); })));

            _content.Add(UiControls.Row(_host.T("wtp_ui_size"), UiControls.Line(
                UiControls.Toggle(_host.T("wtp_ui_auto"), _style.Size <= 0,
                    delegate(bool on) { _style.Size = on ? 0f : 4f; Changed("auto size " + on); }),
                Grow(UiControls.Slider(0.5f, 12f, _style.Size <= 0 ? 4f : _style.Size, "0.0",
                    delegate(float v) { _style.Size = v; Changed("size"); })))));

            _content.Add(UiControls.Row(_host.T("wtp_ui_style"), UiControls.Line(
                UiControls.Toggle(_host.T("wtp_ui_bold"), _style.Bold,
                    delegate(bool on) { _style.Bold = on; Changed("bold"); }),
                UiControls.Toggle(_host.T("wtp_ui_italic"), _style.Italic,
                    delegate(bool on) { _style.Italic = on; Changed("italic"); }),
                UiControls.Toggle(_host.T("wtp_ui_underline"), _style.Underline,
                    delegate(bool on) { _style.Underline = on; Changed("underline"); }),
                UiControls.Toggle(_host.T("wtp_ui_strike"), _style.Strike,
                    delegate(bool on) { _style.Strike = on; Changed("strike"); }),
                UiControls.Toggle(_host.T("wtp_ui_upper"), _style.Upper,
                    delegate(bool on) { _style.Upper = on; Changed("upper case"); }))));

            // The style stores only the first character of the code. AlignName shows "l" as left,
            // "r" as right and anything else as center.
            List<string> aligns = new List<string>{"l","c","r"};
            _content.Add(UiControls.Row(_host.T("wtp_ui_align"),
                UiControls.Dropdown(aligns, _style.Align.ToString(), AlignName,
                    delegate(string a) { _style.Align = a[0]; Changed("align"); })));

            _content.Add(UiControls.Row(_host.T("wtp_ui_spacing"),
                UiControls.Slider(-20f, 50f, _style.Spacing, "0",
                    delegate(float v) { _style.Spacing = v; Changed("spacing"); })));

            _content.Add(UiControls.Heading(_host.T("wtp_ui_colour")));
            Action<string> updateBase;
            _content.Add(UiControls.ColorPicker(_style.Color,
                delegate(string h) { BaseColour(h); }, out updateBase));

            _content.Add(UiControls.Heading(_host.T("wtp_ui_letters")));
            _content.Add(UiControls.Note(_host.T("wtp_ui_letters_note")));
            _letters = new VisualElement();
            _letters.style.flexDirection = FlexDirection.Row;
            _letters.style.flexWrap = Wrap.Wrap;
            _letters.style.flexShrink = 0f;
            _content.Add(_letters);
            // The strip exists only from here on; the null check in RebuildLetters covers earlier
            // calls.
            RebuildLetters();
            _content.Add(UiControls.Line(
                UiControls.Button(_host.T("wtp_ui_all"), delegate { SelectAll(); }, false),
                UiControls.Button(_host.T("wtp_ui_none"), delegate { _selected.Clear(); RebuildLetters(); }, false),
                UiControls.Button(_host.T("wtp_ui_paint"), delegate { Paint(); }, false),
                UiControls.Button(_host.T("wtp_ui_rainbow"), delegate { Rainbow(); }, false),
                UiControls.Button(_host.T("wtp_ui_gradient"), delegate { Gradient(); }, false),
                UiControls.Button(_host.T("wtp_ui_clear"), delegate { ClearLetters(); }, false)));
            Action<string> updateLetter;
            _content.Add(UiControls.ColorPicker(_letterColour,
                delegate(string h) { LetterColour(h); }, out updateLetter));

            _content.Add(UiControls.Heading(_host.T("wtp_ui_pref")));
            _content.Add(UiControls.Line(
                UiControls.Button(_host.T("wtp_ui_pref_save"), delegate {
                    // SavePreferred returns a count of files written; any count above zero is
                    // reported as saved.
                    int files = _host.SavePreferred(_style);
                    Status(_host.T(files > 0 ? "wtp_ui_pref_saved" : "wtp_ui_pref_failed")); }, false),
                UiControls.Button(_host.T("wtp_ui_pref_use"), delegate { UsePreferred(); }, false),
                UiControls.Button(_host.T("wtp_ui_reset"), delegate { ResetStyle(); }, false)));

            _status = UiControls.Note("");
            _content.Add(_status);
            VisualElement actions = UiControls.Line(
                UiControls.Button(_host.T("wtp_ui_save"), delegate { _host.Save(_name, _style); }, true),
                UiControls.Button(_host.T("wtp_ui_cancel"), delegate { _host.Close("Cancel"); }, false));
            actions.style.justifyContent = Justify.FlexEnd;
            actions.style.marginTop = 12f;
            _content.Add(actions);
        }

        private static VisualElement Grow(VisualElement e)
        {
            e.style.flexGrow = 1f; e.style.minWidth = 200f;
            return e;
        }
        private string AlignName(string a)
        {
            return _host.T(a == "l" ? "wtp_ui_left" : a == "r" ? "wtp_ui_right" : "wtp_ui_center");
        }

        // The letter strip: every letter in its own colour, a gold border while selected;
        // a click toggles the selection.
        private void RebuildLetters()
        {
            // RebuildLetters can be called before Build has created the strip.
            if (_letters == null) return;
            _letters.Clear();
            List<string> letters = SignStyle.SplitLetters(_name);
            // For example, shortening a five-letter name to three letters removes indices 3 and 4
            // from the selection.
            _selected.RemoveWhere(delegate(int i) { return i >= letters.Count; });
            for (int i = 0; i < letters.Count; i++)
            {
                int idx = i;
                string col;
                // A letter without its own colour is drawn in the base colour.
                if (!_style.Letters.TryGetValue(i, out col)) col = _style.Color;
                Color parsed;
                ColorUtility.TryParseHtmlString(col, out parsed);
                Label letter = new Label(letters[i]);
                letter.style.minWidth = 36f;
                letter.style.height = 40f;
                letter.style.unityTextAlign = TextAnchor.MiddleCenter;
                UiKit.ColourChip(letter, parsed);
                letter.style.marginRight = 4f;
                letter.style.marginTop = 4f;
                letter.style.flexShrink = 0f;
                bool sel = _selected.Contains(i);
                letter.style.backgroundColor = new StyleColor(UiKit.Track);
                UiKit.Radius(letter, 4f);
                // A selected letter gets a 2-pixel gold border, an unselected one a 1-pixel
                // border.
                UiKit.Borders(letter, sel ? 2 : 1, sel ? UiKit.Gold : UiKit.Border);
                letter.RegisterCallback<PointerDownEvent>(delegate {
                    // Remove returns false when the index was not selected, so one click adds it
                    // and the next click removes it.
                    if (!_selected.Remove(idx)) _selected.Add(idx);
                    UiLog.Verbose("SignMenuView: letter " + idx + " " + (_selected.Contains(idx) ? "selected" : "unselected"));
                    // The whole strip is rebuilt so the borders show the new selection.
                    RebuildLetters(); });
                _letters.Add(letter);
            }
        }

        private void SelectAll()
        {
            _selected.Clear();
            int count = SignStyle.SplitLetters(_name).Count;
            for (int i = 0; i < count; i++) _selected.Add(i);
            RebuildLetters();
        }
        /// <summary>
        /// Returns a sorted copy, because a HashSet has no defined order; Rainbow and Gradient rely
        /// on letter order.
        /// </summary>
        private List<int> Sel()
        {
            List<int> l = new List<int>(_selected);
            l.Sort();
            return l;
        }

        // Choosing the base colour clears the per-letter colours when every letter has one,
        // else the new base colour would not show on any letter.
        private void BaseColour(string h)
        {
            _style.Color = h;
            int total = SignStyle.SplitLetters(_name).Count, stale = 0;
            // Only colours for letters that exist in the current name are counted, so entries
            // beyond its end do not matter.
            for (int i = 0; i < total; i++) if (_style.Letters.ContainsKey(i)) stale++;
            // With four letters all coloured, the letter colours are cleared; with three of four,
            // they are kept. An empty name never clears them.
            if (total > 0 && stale == total)
            {
                _style.Letters.Clear();
                Status(_host.T("wtp_ui_letters_reset"));
                UiLog.Verbose("SignMenuView: all " + total + " letters had their own colour, cleared for the text colour " + h);
            }
            RebuildLetters();
            Changed("colour " + h);
        }

        private void LetterColour(string h)
        {
            _letterColour = h;
            List<int> sel = Sel();
            // With nothing selected, the colour is only remembered for later Paint or Gradient.
            if (sel.Count == 0)
            { UiLog.Verbose("SignMenuView: letter colour " + h + " picked, no letter selected (Paint / Gradient use it)"); return; }
            foreach (int i in sel) _style.Letters[i] = h;
            RebuildLetters();
            Changed("letter colour " + h + " on " + sel.Count + " selected letter(s)");
        }
        private void Paint()
        {
            List<int> sel = Sel();
            if (sel.Count == 0) { Status(_host.T("wtp_ui_select_first")); return; }
            foreach (int i in sel) _style.Letters[i] = _letterColour;
            RebuildLetters();
            Changed("painted " + sel.Count + " letter(s) " + _letterColour);
        }
        private void Rainbow()
        {
            List<int> sel = Sel();
            if (sel.Count == 0) { Status(_host.T("wtp_ui_select_first")); return; }
            for (int n = 0; n < sel.Count; n++)
            {
                // Hues are spread over the selection by position, not by index. Four selected
                // letters get hues 0, 0.25, 0.5 and 0.75, and a single letter gets hue 0.
                Color c = Color.HSVToRGB(sel.Count == 1 ? 0f : (float)n / sel.Count, 0.85f, 1f);
                // Stored as "#RRGGBB", the same form the colour pickers hand in.
                _style.Letters[sel[n]] = "#" + ColorUtility.ToHtmlStringRGB(c);
            }
            RebuildLetters();
            Changed("rainbow over " + sel.Count + " letter(s)");
        }
        private void Gradient()
        {
            List<int> sel = Sel();
            if (sel.Count == 0) { Status(_host.T("wtp_ui_select_first")); return; }
            // Only the first and last selected indices are passed, running from the base colour to
            // the letter colour; the count it returns is only logged.
            int steps = _style.Gradient(sel[0], sel[sel.Count - 1], _style.Color, _letterColour);
            RebuildLetters();
            Changed("gradient over " + steps + " letter(s) " + _style.Color + " -> " + _letterColour);
        }
        private void ClearLetters()
        {
            List<int> sel = Sel();
            // With no selection, clearing removes every letter colour rather than none.
            if (sel.Count == 0)
            {
                int n = _style.Letters.Count;
                _style.Letters.Clear(); RebuildLetters();
                Changed("cleared all " + n + " letter colour(s)");
            }
            else
            {
                foreach (int i in sel) _style.Letters.Remove(i);
                RebuildLetters();
                Changed("cleared " + sel.Count + " letter colour(s)");
            }
        }

        private void AddEmoji(string em)
        {
            // The limit counts letters as SplitLetters splits them, not characters.
            if (SignStyle.SplitLetters(_name).Count >= _host.MaxLetters)
            { Status(_host.T("wtp_ui_name_full")); return; }
            _name += em;
            // Build rather than RebuildLetters, so the text field also shows the new name.
            Build();
            Changed("emoji added");
        }

        // Loads the preferred style and rebuilds the view with it.
        private void UsePreferred()
        {
            SignStyle p = _host.LoadPreferred();
            if (p == null) { Status(_host.T("wtp_ui_pref_none")); return; }
            // The loaded object replaces the working style, and Build then sets every control from
            // it.
            _style = p;
            Build();
            Changed("preferred style used");
            Status(_host.T("wtp_ui_pref_used"));
        }
        private void ResetStyle()
        {
            // Build follows so the controls show the default values.
            _style = new SignStyle();
            Build();
            Changed("reset to the default style");
            Status(_host.T("wtp_ui_reset_done"));
        }
    }
}
