/*
 * Edits a sign's text and style and shows each change through the host's preview. Every control
 * writes into _name or _style and then calls Changed, which clamps the style and sends it to the
 * host's Preview; Save hands the same two values to the host. The letter boxes are rebuilt from
 * SignStyle.SplitLetters(_name), and _selected holds positions in that split, so those positions
 * are the keys of the per-letter colour map. When the text or the whole style is replaced, Build
 * clears the content and recreates every control so each one shows the new values.
 */
using System;
using System.Collections.Generic;
using DrainTarPit.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using WaterAndTarPools.Logging;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Ui
{
    /// <summary>
    /// The sign text menu, drawn with the host's UI Toolkit kit. The host supplies the fonts,
    /// the translations and the save, preview and preferred-style actions; the menu edits a copy
    /// of the sign's text and style and previews every change through the host.
    ///
    /// The letter controls work on the selected letters: a click on a letter box toggles its
    /// selection, the letter colour picker and Paint colour them, Rainbow spreads a rainbow over
    /// them and Gradient runs from the text colour to the letter colour.
    /// </summary>
    public sealed class SignMenuView
    {
        /// <summary>Emoji offered as quick inserts into the text.</summary>
        static readonly string[] Emoji = { "🐟", "💧", "🌊", "🔥", "⚓", "⭐", "❤", "☠", "🍺", "🌿", "❄", "⚔" };
        private readonly ISignMenuHost _host;
        private readonly VisualElement _content;
        /// <summary>
        /// Positions of selected letters in SplitLetters(_name); RebuildLetters drops any that are
        /// past the end when the text gets shorter.
        /// </summary>
        private readonly HashSet<int> _selected = new HashSet<int>();

        /// <summary>
        /// Applied to the selection as soon as it is picked, and used later by Paint and as the end
        /// colour of Gradient; Build reads it back, so it survives a rebuild.
        /// </summary>
        private string _letterColour = "#FF0000";
        /// <summary>
        /// Null until Build creates it; RebuildLetters does nothing while it is null.
        /// </summary>
        private VisualElement _letters;
        private Label _status;
        private string _name;
        private SignStyle _style;

        /// <summary>The window to place.</summary>
        public readonly VisualElement Window;

        /// <summary>
        /// Opens the menu on a sign's text and style.
        /// </summary>
        public SignMenuView(ISignMenuHost host, string name, SignStyle style)
        {
            _host = host;
            // A null text becomes empty, so splitting, length checks and concatenation all work on
            // "".
            _name = name ?? "";
            // With no style given, the menu starts from a new SignStyle.
            _style = style != null ? style.Clone() : new SignStyle();
            // The X button closes through the host with the reason "X"; the out parameter gives
            // the scroll area whose content Build fills.
            Window = UiKit.Window(
                _host.T("dtp_ui_sign_title"),
                _host.T("dtp_ui_esc_close"),
                () => _host.Close("X"),
                out UiScroll body);
            _content = body.Content;
            // Build needs _content, so it runs only after the window exists.
            Build();
            UiLog.Verbose("SignMenuView: built for '" + _name + "' (" + _host.Fonts.Count + " font(s), style " + _style + ")");
        }

        /// <summary>The text as it is now.</summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>The style as it is now.</summary>
        public SignStyle Style
        {
            get { return _style; }
        }

        /// <summary>
        /// Every edit ends here. Clamp runs before Preview so the host only sees values inside
        /// SignStyle's limits.
        /// </summary>
        private void Changed(string what)
        {
            _style.Clamp();
            _host.Preview(_name, _style);
            UiLog.Verbose("SignMenuView: " + what + " -> '" + _name + "' " + _style);
        }

        private void Status(string text)
        {
            // The note does not exist until Build has created it, so the text is then only logged.
            if (_status != null) _status.text = text;
            UiLog.Verbose("SignMenuView: " + text);
        }

        // ---- building -----------------------------------------------------------------------

        private void Build()
        {
            // Clearing first lets Build run again after an emoji insert, a preferred style or a
            // reset, without leaving duplicate controls.
            _content.Clear();

            _content.Add(UiControls.Heading(_host.T("dtp_ui_name")));
            // The field is capped at twice MaxLetters characters, while the letter limit itself is
            // counted in SplitLetters units. The letter boxes are rebuilt before Changed so they
            // match the new text.
            _content.Add(UiControls.TextField(_name, _host.MaxLetters * 2, v =>
            {
                _name = v;
                RebuildLetters();
                Changed("name");
            }));

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.Wrap;
            row.style.flexShrink = 0;
            foreach (string em in Emoji)
            {
                // Each button gets its own local copy, so each click inserts that button's emoji.
                string emoji = em;
                row.Add(UiControls.Button(emoji, () => AddEmoji(emoji)));
            }
            _content.Add(UiControls.Row(_host.T("dtp_ui_emoji"), row));
            _content.Add(UiControls.Note(_host.T("dtp_ui_emoji_note")));

            _content.Add(UiControls.Heading(_host.T("dtp_ui_text")));

            // The empty entry comes first and stands for the default font; its label comes from
            // dtp_ui_font_default.
            var fonts = new List<string> { "" };
            fonts.AddRange(_host.Fonts);
            _content.Add(UiControls.Row(_host.T("dtp_ui_font"), UiControls.Dropdown(
                fonts,
                _style.Font,
                f => f.Length == 0 ? _host.T("dtp_ui_font_default") : f,
                f =>
                {
                    _style.Font = f;
                    Changed("font");
                })));

            _content.Add(UiControls.Row(_host.T("dtp_ui_size"), UiControls.Line(
                UiControls.Toggle(_host.T("dtp_ui_auto"), _style.Size <= 0f, on =>
                {
                    // A size of 0 means auto. Turning auto off starts from 4, and while auto is on
                    // the slider also shows 4.
                    _style.Size = on ? 0f : 4f;
                    Changed("auto size " + on);
                }),
                Grow(UiControls.Slider(0.5f, 12f, _style.Size <= 0f ? 4f : _style.Size, "0.0", v =>
                {
                    // Moving the slider sets a fixed size, which takes the style off auto.
                    _style.Size = v;
                    Changed("size");
                })))));

            _content.Add(UiControls.Row(_host.T("dtp_ui_style"), UiControls.Line(
                UiControls.Toggle(_host.T("dtp_ui_bold"), _style.Bold, on => { _style.Bold = on; Changed("bold"); }),
                UiControls.Toggle(_host.T("dtp_ui_italic"), _style.Italic, on => { _style.Italic = on; Changed("italic"); }),
                UiControls.Toggle(_host.T("dtp_ui_underline"), _style.Underline, on => { _style.Underline = on; Changed("underline"); }),
                UiControls.Toggle(_host.T("dtp_ui_strike"), _style.Strike, on => { _style.Strike = on; Changed("strike"); }),
                UiControls.Toggle(_host.T("dtp_ui_upper"), _style.Upper, on => { _style.Upper = on; Changed("upper case"); }))));

            var alignments = new List<string> { "l", "c", "r" };
            _content.Add(UiControls.Row(_host.T("dtp_ui_align"), UiControls.Dropdown(
                alignments,
                _style.Align.ToString(),
                AlignName,
                a =>
                {
                    // Align stores one character: l, c or r. AlignName shows any code other than l
                    // or r as centre.
                    _style.Align = a[0];
                    Changed("align");
                })));
            _content.Add(UiControls.Row(_host.T("dtp_ui_spacing"), UiControls.Slider(
                -20f,
                50f,
                _style.Spacing,
                "0",
                v =>
                {
                    _style.Spacing = v;
                    Changed("spacing");
                })));

            // The base colour. When every letter carries its own colour, picking it clears
            // them all so the new text colour visibly takes.
            _content.Add(UiControls.Heading(_host.T("dtp_ui_colour")));
            _content.Add(UiControls.ColorPicker(_style.Color, h =>
            {
                _style.Color = h;
                // Example: text "ABC" with colours on letters 0, 1 and 2 gives count 3 and
                // coloured 3, so the map is cleared. If only 0 and 1 are coloured, the map is
                // kept. Keys past the end of the text are not counted.
                int count = SignStyle.SplitLetters(_name).Count;
                int coloured = 0;
                for (int li = 0; li < count; li++)
                    if (_style.Letters.ContainsKey(li)) coloured++;
                // count > 0 stops an empty text from clearing the map.
                if (count > 0 && coloured == count)
                {
                    _style.Letters.Clear();
                    Status(_host.T("dtp_ui_letters_reset"));
                    UiLog.Verbose("SignMenuView: all " + count + " letters had their own colour, cleared for the text colour " + h);
                }
                RebuildLetters();
                Changed("colour " + h);
            }, out _));

            _content.Add(UiControls.Heading(_host.T("dtp_ui_letters")));
            _content.Add(UiControls.Note(_host.T("dtp_ui_letters_note")));
            _letters = new VisualElement();
            _letters.style.flexDirection = FlexDirection.Row;
            _letters.style.flexWrap = Wrap.Wrap;
            _letters.style.flexShrink = 0;
            _content.Add(_letters);
            // _letters must exist before this first fill.
            RebuildLetters();

            _content.Add(UiControls.Line(
                UiControls.Button(_host.T("dtp_ui_all"), SelectAll),
                UiControls.Button(_host.T("dtp_ui_none"), () => { _selected.Clear(); RebuildLetters(); }),
                UiControls.Button(_host.T("dtp_ui_paint"), Paint),
                UiControls.Button(_host.T("dtp_ui_rainbow"), Rainbow),
                UiControls.Button(_host.T("dtp_ui_gradient"), Gradient),
                UiControls.Button(_host.T("dtp_ui_clear"), ClearLetters)));

            _content.Add(UiControls.ColorPicker(_letterColour, h =>
            {
                _letterColour = h;
                List<int> sel = Sel();
                // With nothing selected, the colour is only stored for Paint and Gradient.
                if (sel.Count == 0)
                {
                    UiLog.Verbose("SignMenuView: letter colour " + h + " picked, no letter selected (Paint / Gradient use it)");
                    return;
                }
                foreach (int i in sel) _style.Letters[i] = h;
                RebuildLetters();
                Changed("letter colour " + h + " on " + sel.Count + " selected letter(s)");
            }, out _));

            _content.Add(UiControls.Heading(_host.T("dtp_ui_pref")));
            _content.Add(UiControls.Line(
                UiControls.Button(_host.T("dtp_ui_pref_save"), () =>
                {
                    int count = _host.SavePreferred(_style);
                    // SavePreferred returns a count, and anything above 0 counts as saved.
                    Status(_host.T(count > 0 ? "dtp_ui_pref_saved" : "dtp_ui_pref_failed"));
                }),
                UiControls.Button(_host.T("dtp_ui_pref_use"), UsePreferred),
                UiControls.Button(_host.T("dtp_ui_reset"), ResetStyle)));

            // Created near the end, so status messages from all the controls above land in this
            // note.
            _status = UiControls.Note("");
            _content.Add(_status);

            var foot = UiControls.Line(
                UiControls.Button(_host.T("dtp_ui_save"), () => _host.Save(_name, _style), highlight: true),
                UiControls.Button(_host.T("dtp_ui_cancel"), () => _host.Close("Cancel")));
            foot.style.justifyContent = Justify.FlexEnd;
            foot.style.marginTop = 12;
            _content.Add(foot);
        }

        private static VisualElement Grow(VisualElement e)
        {
            // Lets the size slider fill what is left of the row next to the auto toggle.
            e.style.flexGrow = 1;
            e.style.minWidth = 200;
            return e;
        }

        private string AlignName(string a)
        {
            return _host.T(a == "l" ? "dtp_ui_left" : (a == "r" ? "dtp_ui_right" : "dtp_ui_center"));
        }

        private void RebuildLetters()
        {
            if (_letters == null) return;
            _letters.Clear();
            List<string> letters = SignStyle.SplitLetters(_name);
            // Prunes the selection first, so no box or colour call uses a position that no longer
            // exists.
            _selected.RemoveWhere(i => i >= letters.Count);
            for (int i = 0; i < letters.Count; i++)
            {
                // A for loop variable is shared by all the closures, so each box captures its own
                // index.
                int idx = i;
                string hex;
                // A letter without its own colour shows the base text colour.
                if (!_style.Letters.TryGetValue(i, out hex)) hex = _style.Color;
                Color colour;
                ColorUtility.TryParseHtmlString(hex, out colour);

                // It shows its letter in its colour, and a click on it toggles its selection.
                var cell = new Label(letters[i]);
                cell.style.minWidth = 36;
                cell.style.height = 40;
                cell.style.unityTextAlign = TextAnchor.MiddleCenter;
                cell.style.fontSize = 24;
                cell.style.color = colour;
                cell.style.marginRight = 4;
                cell.style.marginTop = 4;
                cell.style.flexShrink = 0;
                bool selected = _selected.Contains(i);
                cell.style.backgroundColor = UiKit.Track;
                UiKit.Radius(cell, 4f);
                UiKit.Borders(cell, selected ? 2 : 1, selected ? UiKit.Gold : UiKit.Border);
                cell.RegisterCallback<PointerDownEvent>(e =>
                {
                    // Remove returns false when the index was not selected, and then it is added
                    // instead; this makes one click a toggle.
                    if (!_selected.Remove(idx)) _selected.Add(idx);
                    UiLog.Verbose("SignMenuView: letter " + idx + " " + (_selected.Contains(idx) ? "selected" : "unselected"));
                    // All boxes are redrawn so the border of the clicked one changes.
                    RebuildLetters();
                });
                _letters.Add(cell);
            }
        }

        private void SelectAll()
        {
            _selected.Clear();
            int count = SignStyle.SplitLetters(_name).Count;
            for (int i = 0; i < count; i++) _selected.Add(i);
            RebuildLetters();
        }

        private List<int> Sel()
        {
            var list = new List<int>(_selected);
            // Sorted in ascending order, so Rainbow runs left to right and Gradient can take the
            // first and last positions as its ends.
            list.Sort();
            return list;
        }

        private void Paint()
        {
            List<int> sel = Sel();
            if (sel.Count == 0) { Status(_host.T("dtp_ui_select_first")); return; }
            foreach (int i in sel) _style.Letters[i] = _letterColour;
            RebuildLetters();
            Changed("painted " + sel.Count + " letter(s) " + _letterColour);
        }

        private void Rainbow()
        {
            List<int> sel = Sel();
            if (sel.Count == 0) { Status(_host.T("dtp_ui_select_first")); return; }
            for (int i = 0; i < sel.Count; i++)
            {
                // Hues run from 0 up to just below 1. With 4 letters they are 0, 0.25, 0.5 and
                // 0.75, so the last letter does not wrap back to the first letter's red.
                float hue = sel.Count == 1 ? 0f : (float)i / sel.Count;
                _style.Letters[sel[i]] = "#" + ColorUtility.ToHtmlStringRGB(Color.HSVToRGB(hue, 0.85f, 1f));
            }
            RebuildLetters();
            Changed("rainbow over " + sel.Count + " letter(s)");
        }

        private void Gradient()
        {
            List<int> sel = Sel();
            if (sel.Count == 0) { Status(_host.T("dtp_ui_select_first")); return; }
            // Only the ends of the selection are passed, for example 1 and 4 for the selection {1,
            // 4}. made is the count that SignStyle.Gradient returns.
            int made = _style.Gradient(sel[0], sel[sel.Count - 1], _style.Color, _letterColour);
            RebuildLetters();
            Changed("gradient over " + made + " letter(s) " + _style.Color + " -> " + _letterColour);
        }

        private void ClearLetters()
        {
            List<int> sel = Sel();
            // With nothing selected, Clear removes every letter colour instead of doing nothing.
            if (sel.Count == 0) { int n = _style.Letters.Count; _style.Letters.Clear(); RebuildLetters(); Changed("cleared all " + n + " letter colour(s)"); return; }
            foreach (int i in sel) _style.Letters.Remove(i);
            RebuildLetters();
            Changed("cleared " + sel.Count + " letter colour(s)");
        }

        private void AddEmoji(string em)
        {
            // The limit is counted in letters, not characters, so a full text refuses further
            // emoji.
            if (SignStyle.SplitLetters(_name).Count >= _host.MaxLetters)
            {
                Status(_host.T("dtp_ui_name_full"));
                return;
            }
            _name += em;
            // A full Build, not just RebuildLetters, so the text field also shows the added emoji.
            Build();
            Changed("emoji added");
        }

        private void UsePreferred()
        {
            SignStyle pref = _host.LoadPreferred();
            // A null result means no preferred style is stored; the current style is left as it
            // is.
            if (pref == null) { Status(_host.T("dtp_ui_pref_none")); return; }
            // The loaded style becomes the one being edited, and Build redraws every control from
            // it.
            _style = pref;
            Build();
            Changed("preferred style used");
            Status(_host.T("dtp_ui_pref_used"));
        }

        private void ResetStyle()
        {
            // A new SignStyle gives the defaults; the text is kept.
            _style = new SignStyle();
            Build();
            Changed("reset to the default style");
            Status(_host.T("dtp_ui_reset_done"));
        }
    }
}
