// Replacement for KydlCore's hub page model: a KyPage of KySections, each an ordered list of
// items (notes, values, buttons, choices, tables of KyCells). A mod's builder returns one; KyHub
// renders it. State, when set, says what the page shows: equal State means nothing to redraw.
using System;
using System.Collections.Generic;

namespace KydlCore.Features.Hub.Contracts
{
    public class KyChoice
    {
        public readonly string Value;
        public readonly string Label;

        public KyChoice(string value, string label)
        {
            Value = value ?? "";
            Label = label ?? Value;
        }

        public override string ToString() => Value + "=" + Label;
    }

    public enum KyCellKind
    {
        Label,
        Rich,
        Drop
    }

    public class KyCell
    {
        public KyCellKind Kind;
        public string Text = "";
        public IList<KyChoice> Choices;
        public Action<string> OnPick;

        public static KyCell Label(string t) => new KyCell { Kind = KyCellKind.Label, Text = t ?? "" };
        public static KyCell Rich(string t) => new KyCell { Kind = KyCellKind.Rich, Text = t ?? "" };

        // Text holds the chosen value.
        public static KyCell Drop(IList<KyChoice> choices, string value, Action<string> onPick)
            => new KyCell { Kind = KyCellKind.Drop, Text = value ?? "", Choices = choices ?? new List<KyChoice>(), OnPick = onPick };

        public override string ToString() => Kind + " " + Text;
    }

    public enum KyItemKind
    {
        Note,
        Value,
        Button,
        Choice,
        Table
    }

    public class KyItem
    {
        public KyItemKind Kind;
        public string Label = "";
        public string Text = "";
        public string Hint = "";
        public IList<KyChoice> Choices;
        public Action<string> OnPick;
        public Action OnClick;
        public string[] Headers;
        public IList<IList<KyCell>> Rows;
    }

    public class KySection
    {
        public readonly string Title;
        public readonly List<KyItem> Items = new List<KyItem>();

        public KySection(string title)
        {
            Title = title ?? "";
        }

        public void Note(string t) => Items.Add(new KyItem { Kind = KyItemKind.Note, Text = t ?? "" });

        public void Value(string label, string value, string hint)
            => Items.Add(new KyItem { Kind = KyItemKind.Value, Label = label ?? "", Text = value ?? "", Hint = hint ?? "" });

        public void Button(string label, Action onClick)
            => Items.Add(new KyItem { Kind = KyItemKind.Button, Label = label ?? "", OnClick = onClick });

        // Text holds the chosen value.
        public void Choice(string label, IList<KyChoice> choices, string value, Action<string> onPick)
            => Items.Add(new KyItem { Kind = KyItemKind.Choice, Label = label ?? "", Text = value ?? "", Choices = choices ?? new List<KyChoice>(), OnPick = onPick });

        public void Table(string[] headers, IList<IList<KyCell>> rows)
            => Items.Add(new KyItem { Kind = KyItemKind.Table, Headers = headers ?? new string[0], Rows = rows ?? new List<IList<KyCell>>() });
    }

    public class KyPage
    {
        public List<KySection> Sections = new List<KySection>();
        public string State;

        public KyPage()
        {
        }

        public KySection Section(string title)
        {
            var s = new KySection(title);
            Sections.Add(s);
            return s;
        }

        public override string ToString() => "KyPage(" + Sections.Count + " section(s))";
    }
}
