// Stand-in-only addition to KydlCore's UI kit (no game counterpart): walks a window or page tree
// to find and press elements by their text and to describe what is shown, since nothing is drawn.
using System.Collections.Generic;
using System.Text;
using UnityEngine.UIElements;

namespace KydlCore.Ui
{
    public static class UiTree
    {
        public static IEnumerable<VisualElement> All(VisualElement root)
        {
            if (root == null) yield break;
            var stack = new Stack<VisualElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                yield return e;
                var children = new List<VisualElement>(e.Children());
                for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
            }
        }

        // The first Button whose text is exactly the given text (trimmed, case ignored), else the
        // first whose text contains it.
        public static Button FindButton(VisualElement root, string text)
        {
            Button partial = null;
            string want = (text ?? "").Trim();
            foreach (var e in All(root))
            {
                if (!(e is Button b)) continue;
                string t = (b.text ?? "").Replace(" \u25BE", "").Trim();
                if (string.Equals(t, want, System.StringComparison.OrdinalIgnoreCase)) return b;
                if (partial == null && want.Length > 0 && t.IndexOf(want, System.StringComparison.OrdinalIgnoreCase) >= 0) partial = b;
            }
            return partial;
        }

        // Presses the Button as a pointer would, else flips the Toggle of that label (a click on a
        // toggle does); false when there is neither.
        public static bool Click(VisualElement root, string text)
        {
            var b = FindButton(root, text);
            if (b != null)
            {
                b.Click();
                return true;
            }
            foreach (var e in All(root))
            {
                if (!(e is Toggle t) || !t.enabledInHierarchy) continue;
                if (!string.Equals((t.label ?? "").Trim(), (text ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)) continue;
                t.value = !t.value;
                return true;
            }
            return false;
        }

        // One line per element that shows something, indented by depth; the parts of a row-wise
        // line (a label and its control) are joined with " | " on one line.
        public static string Describe(VisualElement root)
        {
            var sb = new StringBuilder();
            Describe(root, 0, sb);
            return sb.ToString();
        }

        private static void Describe(VisualElement e, int depth, StringBuilder sb)
        {
            if (e == null) return;
            string own = Text(e);
            if (own != null)
            {
                sb.Append(' ', depth * 2).AppendLine(own);
                if (IsLeaf(e)) return;
                depth++;
            }
            else if (e.style.flexDirection.value == FlexDirection.Row && e.childCount > 0)
            {
                var parts = new List<string>();
                foreach (var c in e.Children()) Flatten(c, parts);
                if (parts.Count > 0) sb.Append(' ', depth * 2).AppendLine(string.Join(" | ", parts));
                return;
            }
            foreach (var c in e.Children()) Describe(c, depth, sb);
        }

        private static void Flatten(VisualElement e, List<string> parts)
        {
            string own = Text(e);
            if (own != null) parts.Add(own);
            if (IsLeaf(e)) return;
            foreach (var c in e.Children()) Flatten(c, parts);
        }

        // Controls whose own text says it all (their inner label is not listed again).
        private static bool IsLeaf(VisualElement e) => e is Button || e is Toggle || e is Slider || e is TextField;

        private static string Text(VisualElement e)
        {
            if (e is Button b) return "[" + b.text + "]";
            if (e is Toggle t) return "(" + (t.value ? "x" : " ") + ") " + t.label;
            if (e is Slider s) return "slider " + s.value + " (" + s.lowValue + ".." + s.highValue + ")";
            if (e is TextField f) return "field \"" + f.value + "\"";
            if (e is TextElement te && !string.IsNullOrEmpty(te.text)) return te.text;
            return null;
        }
    }
}
