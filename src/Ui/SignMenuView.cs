/*
 * Builds and runs the sign customiser: a window of UI Toolkit controls that edits a sign's name
 * and a SignStyle, handing every change to an ISignMenuHost. Each control's callback writes to
 * _name or _style and then calls Changed, which clamps the style and asks the host for a preview.
 * Per-letter colours live in _style.Letters, keyed by the letter's index in
 * SignStyle.SplitLetters(_name). _selected holds the picked indices, and the paint actions read it
 * through Sel. Build clears and recreates every control from the current state, so it runs again
 * whenever the name or the whole style is replaced, while RebuildLetters redraws only the letter
 * boxes.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Ui;
using System;
using ModLog = KydlCore.Common.ModLog;
using UiLog = KydlCore.Ui.UiLog;
using RuleLog = WaterAndTarPools.Core.RuleLog;
using FlexDirection = UnityEngine.UIElements.FlexDirection;
using Wrap = UnityEngine.UIElements.Wrap;
using Justify = UnityEngine.UIElements.Justify;
using Color = UnityEngine.Color;
using Align = UnityEngine.UIElements.Align;
using UnityEngine;
using UnityEngine.UIElements;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Ui
{
    public sealed class SignMenuView
    {
        // The emoji offered to add to a sign.
        static readonly string[] Emoji =
        {
            "\U0001F41F", "\U0001F4A7", "\U0001F30A", "\U0001F525", "\u2693", "\u2b50", "\u2764", "\u2620", "\U0001F37A", "\U0001F33F", "\u2744", "\u2694"
        };

        /// <summary>
        /// All text comes through _host.T keys. The host also handles the preview, saving, the
        /// preferred style and closing.
        /// </summary>
        private readonly ISignMenuHost _host;
        public readonly VisualElement Window;
        /// <summary>
        /// The scroll area's content, emptied and refilled by each Build.
        /// </summary>
        private readonly VisualElement _content;
        VisualElement _letters;
        /// <summary>
        /// Made near the end of Build and replaced by every Build, so Status checks it for null and
        /// messages must be set after a Build.
        /// </summary>
        Label _status;
        string _name;
        SignStyle _style;
        /// <summary>
        /// Letter indices the customiser has picked; RebuildLetters drops any that lie past the end
        /// of the name.
        /// </summary>
        private readonly HashSet<int> _selected = new HashSet<int>();
        /// <summary>
        /// The letter picker's colour, kept between picks even when no letter is selected.
        /// </summary>
        string _letterColour = "#FF0000";

        public SignMenuView(ISignMenuHost host, string name, SignStyle style)
        {
            _host = host;
            _name = name ?? "";
            // A null style gives a default one; otherwise the menu edits what style.Clone()
            // returns.
            _style = style != null ? style.Clone() : new SignStyle();

            // The window's close button closes with reason "X", while the Cancel button passes
            // "Cancel".
            Window = UiKit.Window(_host.T("wtp_ui_sign_title"), _host.T("wtp_ui_esc_close"),
                () => _host.Close("X"), out UiScroll scroll);
            _content = scroll.Content;
            // Build writes into _content, so it must come after the scroll content is taken.
            Build();
            UiLog.Verbose("SignMenuView: built for '" + _name + "' (" + _host.Fonts.Count
                + " font(s), style " + _style + ")");
            if (RuleLog.IsOn()) RuleLog.Verbose(
                $"SignMenuView..ctor: built for '{_name}' ({_host.Fonts.Count} font(s))");
        }

        public string Name => _name;
        public SignStyle Style => _style;

        // ----- The word ------------------------------------------------------

        // What the customiser said changed. The sign is shown as it now stands.
        void Changed(string what)
        {
            // Clamping first means the host is only ever shown values already brought into range.
            _style.Clamp();
            _host.Preview(_name, _style);
            UiLog.Verbose("SignMenuView: " + what + " -> '" + _name + "' " + _style);
            if (RuleLog.IsOn()) RuleLog.Verbose($"SignMenuView.Changed: {what} -> '{_name}'");
        }

        void Status(string text)
        {
            if (_status != null) _status.text = text;
            UiLog.Verbose("SignMenuView: " + text);
        }

        void Build()
        {
            if (RuleLog.IsOn()) ModLog.Every("SignMenuView.Build", 2d, $"SignMenuView.Build: letter colours={_style.Letters.Count}");
            // Clearing first lets Build run again without doubling the controls.
            _content.Clear();

            _content.Add(UiControls.Heading(_host.T("wtp_ui_name")));
            // The field allows twice MaxLetters chars, leaving room for letters that take two
            // UTF-16 chars. AddEmoji instead limits letters as SplitLetters counts them.
            _content.Add(UiControls.TextField(_name, _host.MaxLetters * 2, v =>
            {
                _name = v;
                // Typing only redraws the letter boxes, because a full Build would replace the
                // text field being typed in.
                RebuildLetters();
                Changed("name");
            }));
            {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.flexWrap = Wrap.Wrap;
                row.style.flexShrink = 0f;
                foreach (string em in Emoji)
                {
                    row.Add(UiControls.Button(em, () => AddEmoji(em)));
                }
                // Emoji as a Row, so the row of them is as tall as what is on it.
                _content.Add(UiControls.Row(_host.T("wtp_ui_emoji"), row));
            }
            _content.Add(UiControls.Note(_host.T("wtp_ui_emoji_note")));

            _content.Add(UiControls.Heading(_host.T("wtp_ui_text")));
            {
                // The empty entry stands for the default font and is shown with its own label.
                var fonts = new List<string> { "" };
                fonts.AddRange(_host.Fonts);
                _content.Add(UiControls.Row(_host.T("wtp_ui_font"),
                    UiControls.Dropdown(fonts, _style.Font,
                        f => f.Length == 0 ? _host.T("wtp_ui_font_default") : f,
                        f => { _style.Font = f; Changed("font"); })));
            }
            // A size of 0 means auto. The toggle sets 0 when on and 4 when off, and the slider
            // shows 4 while the size is auto.
            _content.Add(UiControls.Row(_host.T("wtp_ui_size"), UiControls.Line(
                UiControls.Toggle(_host.T("wtp_ui_auto"), _style.Size <= 0f,
                    on => { _style.Size = on ? 0f : 4f; Changed("auto size " + on); }),
                Grow(UiControls.Slider(SignStyle.MinSize, SignStyle.MaxSize,
                    _style.Size <= 0f ? 4f : _style.Size, "0.0",
                    v => { _style.Size = v; Changed("size"); })))));
            _content.Add(UiControls.Row(_host.T("wtp_ui_style"), UiControls.Line(
                UiControls.Toggle(_host.T("wtp_ui_bold"), _style.Bold,
                    on => { _style.Bold = on; Changed("bold"); }),
                UiControls.Toggle(_host.T("wtp_ui_italic"), _style.Italic,
                    on => { _style.Italic = on; Changed("italic"); }),
                UiControls.Toggle(_host.T("wtp_ui_underline"), _style.Underline,
                    on => { _style.Underline = on; Changed("underline"); }),
                UiControls.Toggle(_host.T("wtp_ui_strike"), _style.Strike,
                    on => { _style.Strike = on; Changed("strike"); }),
                UiControls.Toggle(_host.T("wtp_ui_upper"), _style.Upper,
                    on => { _style.Upper = on; Changed("upper case"); }))));
            {
                // Alignment is stored as its first char, so these codes match
                // _style.Align.ToString(). AlignName shows any code other than l or r as centre.
                var aligns = new List<string> { "l", "c", "r" };
                _content.Add(UiControls.Row(_host.T("wtp_ui_align"),
                    UiControls.Dropdown(aligns, _style.Align.ToString(), AlignName,
                        a => { _style.Align = a[0]; Changed("align"); })));
            }
            _content.Add(UiControls.Row(_host.T("wtp_ui_spacing"),
                UiControls.Slider(-20f, 50f, _style.Spacing, "0",
                    v => { _style.Spacing = v; Changed("spacing"); })));

            _content.Add(UiControls.Heading(_host.T("wtp_ui_colour")));
            _content.Add(UiControls.ColorPicker(_style.Color,
                h => { BaseColour(h); }, out _));

            _content.Add(UiControls.Heading(_host.T("wtp_ui_letters")));
            _content.Add(UiControls.Note(_host.T("wtp_ui_letters_note")));
            _letters = new VisualElement();
            _letters.style.flexDirection = FlexDirection.Row;
            _letters.style.flexWrap = Wrap.Wrap;
            _letters.style.flexShrink = 0f;
            _content.Add(_letters);
            RebuildLetters();
            _content.Add(UiControls.Line(
                UiControls.Button(_host.T("wtp_ui_all"), SelectAll),
                UiControls.Button(_host.T("wtp_ui_none"), () =>
                {
                    _selected.Clear();
                    RebuildLetters();
                }),
                UiControls.Button(_host.T("wtp_ui_paint"), Paint),
                UiControls.Button(_host.T("wtp_ui_rainbow"), Rainbow),
                UiControls.Button(_host.T("wtp_ui_gradient"), Gradient),
                UiControls.Button(_host.T("wtp_ui_clear"), ClearLetters)));
            // This picker is only for letters, and its callback paints the selected letters at
            // once.
            _content.Add(UiControls.ColorPicker(_letterColour, LetterColour,
                out _));

            _content.Add(UiControls.Heading(_host.T("wtp_ui_pref")));
            _content.Add(UiControls.Line(
                UiControls.Button(_host.T("wtp_ui_pref_save"), () =>
                {
                    // The host returns a count, and above 0 counts as saved.
                    int n = _host.SavePreferred(_style);
                    Status(_host.T(n > 0 ? "wtp_ui_pref_saved" : "wtp_ui_pref_failed"));
                }),
                UiControls.Button(_host.T("wtp_ui_pref_use"), UsePreferred),
                UiControls.Button(_host.T("wtp_ui_reset"), ResetStyle)));
            // The status label is made here, after every control whose callback may call Status.
            _status = UiControls.Note("");
            _content.Add(_status);

            // Save and Cancel, at the foot of the menu.
            var foot = UiControls.Line(
                UiControls.Button(_host.T("wtp_ui_save"),
                    () => _host.Save(_name, _style), true),
                UiControls.Button(_host.T("wtp_ui_cancel"),
                    () => _host.Close("Cancel")));
            // FlexEnd pushes Save and Cancel to the right end of their line.
            foot.style.justifyContent = Justify.FlexEnd;
            foot.style.marginTop = 12;
            _content.Add(foot);
        }

        /// <summary>
        /// Lets a control fill the rest of its line, as the size slider does beside the auto
        /// toggle, while staying at least 200 wide.
        /// </summary>
        static VisualElement Grow(VisualElement e)
        {
            e.style.flexGrow = 1f;
            e.style.minWidth = 200;
            return e;
        }

        string AlignName(string a)
        {
            return _host.T(a == "l" ? "wtp_ui_left" : a == "r" ? "wtp_ui_right" : "wtp_ui_center");
        }

        // ----- The letters ----------------------------------------------------

        // One box a letter, in the colour it has, and a click picks or unpicks
        // it. A picked letter has a thicker gold border.
        void RebuildLetters()
        {
            if (_letters == null) { if (RuleLog.IsOn()) ModLog.Every("SignMenuView.RebuildLetters:136", 2d, $"SignMenuView.RebuildLetters: returns (line 136) - when _letters == null: _letters={_letters}"); return; }
            _letters.Clear();
            var letters = SignStyle.SplitLetters(_name);
            // Shortening the name drops picks past its end. For example, with "abc" and index 2
            // picked, typing "ab" leaves nothing picked.
            _selected.RemoveWhere(i => i >= letters.Count);
            for (int i = 0; i < letters.Count; i++)
            {
                int idx = i;
                string c;
                // A letter without its own colour shows the text colour.
                if (!_style.Letters.TryGetValue(i, out c))
                    c = _style.Color;
                Color col;
                ColorUtility.TryParseHtmlString(c, out col);

                var box = new Label(letters[i]);
                box.style.minWidth = 36;
                box.style.height = 40f;
                box.style.unityTextAlign = TextAnchor.MiddleCenter;
                UiKit.ColourChip(box, col);
                box.style.marginRight = 4;
                box.style.marginTop = 4;
                // The boxes keep their size in the row.
                box.style.flexShrink = 0f;
                bool on = _selected.Contains(i);
                box.style.backgroundColor = UiKit.Track;
                UiKit.Radius(box, 4f);
                UiKit.Borders(box, on ? 2 : 1, on ? UiKit.Gold : UiKit.Border);
                // Remove returns false when the index was not picked, so one click toggles it. All
                // boxes are then redrawn to show the new borders.
                box.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (!_selected.Remove(idx))
                        _selected.Add(idx);
                    UiLog.Verbose("SignMenuView: letter " + idx + " "
                        + (_selected.Contains(idx) ? "selected" : "unselected"));
                    RebuildLetters();
                });
                _letters.Add(box);
            }
        }

        void SelectAll()
        {
            // Replaces the old pick with every index from 0 to the letter count less one.
            _selected.Clear();
            int count = SignStyle.SplitLetters(_name).Count;
            for (int i = 0; i < count; i++) _selected.Add(i);
            RebuildLetters();
        }

        List<int> Sel()
        {
            // A sorted copy, since a HashSet has no set order. Rainbow and Gradient rely on
            // lowest-first order, and the copy does not change while the letters are redrawn.
            var l = new List<int>(_selected);
            l.Sort();
            return l;
        }

        // The whole text's colour. Letters the customiser has coloured on their
        // own are kept, except when every letter has its own - they are then
        // cleared so the word takes the new colour.
        void BaseColour(string h)
        {
            if (RuleLog.IsOn()) RuleLog.Verbose("SignMenuView.BaseColour: text colour " + h);
            _style.Color = h;
            // Only indices that exist in the name are counted, so colours stored past its end
            // don't count. For example, "abc" with all three letters coloured is cleared, but with
            // two of three coloured both are kept.
            int total = SignStyle.SplitLetters(_name).Count;
            int own = 0;
            for (int i = 0; i < total; i++)
                if (_style.Letters.ContainsKey(i)) own++;
            // total > 0 keeps an empty name from counting as every letter coloured.
            if (total > 0 && own == total)
            {
                _style.Letters.Clear();
                Status(_host.T("wtp_ui_letters_reset"));
                UiLog.Verbose("SignMenuView: all " + total + " letters had their own colour,"
                    + " cleared for the text colour " + h);
            }
            RebuildLetters();
            Changed("colour " + h);
        }

        // ----- Painting letters ------------------------------------------------

        // The colour for letters - its own picker, because the one above is for
        // the whole text. Paint and Gradient use it.
        void LetterColour(string h)
        {
            _letterColour = h;
            // Picking a colour paints the letters already chosen.
            var picked = Sel();
            if (picked.Count == 0) { KydlCore.Common.ModLog.Verbose("SignMenuView.LetterColour: returns (line 182), letter colour " + h + " picked, no letter selected (Paint / Gradient use it)"); return; }
            // The same colour goes to every picked letter, as Paint does.
            foreach (int i in picked) _style.Letters[i] = h;
            RebuildLetters();
            Changed("letter colour " + h + " on " + picked.Count + " selected letter(s)");
        }

        void Paint()
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("SignMenuView.Paint: letter colour " + _letterColour);
            var sel = Sel();
            if (sel.Count == 0)
            {
                Status(_host.T("wtp_ui_select_first"));
                if (RuleLog.IsOn()) ModLog.Verbose($"SignMenuView.Paint: returns (line 191) - when sel.Count == 0: sel.Count={sel.Count}");
                return;
            }
            foreach (int i in sel) _style.Letters[i] = _letterColour;
            RebuildLetters();
            Changed("painted " + sel.Count + " letter(s) " + _letterColour);
        }

        // Hue spread across the selected letters.
        void Rainbow()
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("SignMenuView.Rainbow: letter colour " + _letterColour);
            var sel = Sel();
            if (sel.Count == 0)
            {
                Status(_host.T("wtp_ui_select_first"));
                if (RuleLog.IsOn()) ModLog.Verbose($"SignMenuView.Rainbow: returns (line 200) - when sel.Count == 0: sel.Count={sel.Count}");
                return;
            }
            // The hue is the letter's place in the sorted pick divided by the count, so gaps
            // between picked indices don't matter. The last hue stays short of 1, which would
            // repeat hue 0; for example, four letters get hues 0, 0.25, 0.5 and 0.75. A # is put
            // before the hex from ToHtmlStringRGB.
            for (int k = 0; k < sel.Count; k++)
                _style.Letters[sel[k]] = "#"
                    + ColorUtility.ToHtmlStringRGB(
                        Color.HSVToRGB(sel.Count == 1 ? 0f : (float)k / sel.Count, 0.85f, 1f));
            RebuildLetters();
            Changed("rainbow over " + sel.Count + " letter(s)");
        }

        void Gradient()
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("SignMenuView.Gradient: letter colour " + _letterColour);
            var sel = Sel();
            if (sel.Count == 0)
            {
                Status(_host.T("wtp_ui_select_first"));
                if (RuleLog.IsOn()) ModLog.Verbose($"SignMenuView.Gradient: returns (line 211) - when sel.Count == 0: sel.Count={sel.Count}");
                return;
            }
            // Only the lowest and highest picked indices go to SignStyle.Gradient, running from
            // the text colour to the letter colour. The count it returns is used only in the log.
            int n = _style.Gradient(sel[0], sel[sel.Count - 1],
                _style.Color, _letterColour);
            RebuildLetters();
            Changed("gradient over " + n + " letter(s) " + _style.Color + " -> " + _letterColour);
        }

        void ClearLetters()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"SignMenuView.ClearLetters: letter colours={_style.Letters.Count}");
            var sel = Sel();
            if (sel.Count == 0)
            {
                // With nothing picked, Clear removes every letter's colour instead of doing
                // nothing.
                int all = _style.Letters.Count;
                _style.Letters.Clear();
                RebuildLetters();
                Changed("cleared all " + all + " letter colour(s)");
                if (RuleLog.IsOn()) ModLog.Verbose($"SignMenuView.ClearLetters: returns (line 220) - when sel.Count == 0: sel.Count={sel.Count}");
                return;
            }
            foreach (int i in sel) _style.Letters.Remove(i);
            RebuildLetters();
            Changed("cleared " + sel.Count + " letter colour(s)");
        }

        void AddEmoji(string em)
        {
            if (RuleLog.IsOn()) ModLog.Every("SignMenuView.AddEmoji", 2d, $"SignMenuView.AddEmoji(em={em})");
            // The limit counts letters as SplitLetters splits them, not chars.
            if (SignStyle.SplitLetters(_name).Count >= _host.MaxLetters)
            {
                Status(_host.T("wtp_ui_name_full"));
                if (RuleLog.IsOn()) ModLog.Every("SignMenuView.AddEmoji:228", 2d, $"SignMenuView.AddEmoji: returns (line 228) - inputs (em={em})");
                return;
            }
            _name += em;
            // A full Build is needed because the text field was made with the old name, and Build
            // also redraws the letters.
            Build();
            Changed("emoji added");
        }

        // ----- Styles ----------------------------------------------------------

        // Takes the saved preferred style.
        void UsePreferred()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("SignMenuView.UsePreferred: current font '" + _style.Font + "'");
            SignStyle p = _host.LoadPreferred();
            if (p == null)
            {
                Status(_host.T("wtp_ui_pref_none"));
                if (RuleLog.IsOn()) ModLog.Verbose($"SignMenuView.UsePreferred: returns (line 239) - when p == null: p={p}");
                return;
            }
            // The loaded style is used as it is, and Build remakes every control so each one shows
            // the new values.
            _style = p;
            Build();
            Changed("preferred style used");
            // Set after Build, since Build replaces the status label.
            Status(_host.T("wtp_ui_pref_used"));
        }

        // Back to the default style.
        void ResetStyle()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"SignMenuView.ResetStyle: old style font '{_style.Font}', size {_style.Size}");
            // Replaces the whole style, per-letter colours included, and then rebuilds the way
            // UsePreferred does.
            _style = new SignStyle();
            Build();
            Changed("reset to the default style");
            Status(_host.T("wtp_ui_reset_done"));
        }
    }
}
