// Replacement for KydlCore's hub (the K menu): mods add pages (tabs) with a builder; Show opens a
// tab, tells the TabShown listeners, builds the page and renders it with UiControls into the tab's
// View, a VisualElement tree in which a host clicks buttons and picks dropdown options. After such
// an action the page is rebuilt; while shown, a tab with autoRefreshSeconds is rebuilt that often
// and redrawn when its State changed. KydlCore has no RemovePage: a mod drops its pages by taking
// its TabShown handler off, and when no handler of that mod's assembly is left, the pages whose
// builders live in that assembly go too (see PoolMenu.Unregister).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KydlCore.Common;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    public class KyTab
    {
        public readonly string ModGuid;
        public readonly string Id;
        public string Title { get; internal set; }
        public float AutoRefreshSeconds { get; internal set; }
        internal Func<KyPage> Builder;

        // The last page built, and the tree it is rendered into (kept, refilled on each redraw).
        public KyPage Page { get; private set; }
        public VisualElement View { get; } = new VisualElement { name = "ky-page" };
        public bool IsShown => KyHub.Shown == this;
        internal float LastBuilt;

        internal KyTab(string modGuid, string id)
        {
            ModGuid = modGuid;
            Id = id;
        }

        internal Assembly Owner => Builder?.Method.DeclaringType?.Assembly;

        // Rebuilds and redraws the page while it is shown; a hidden tab is built when next shown.
        public void Refresh()
        {
            if (IsShown) Rebuild(true);
        }

        // Redraws when forced or when the new page's State differs (a null State always differs).
        internal bool Rebuild(bool force)
        {
            LastBuilt = Time.unscaledTime;
            KyPage page;
            try
            {
                page = Builder != null ? Builder() : new KyPage();
            }
            catch (Exception e)
            {
                ModLog.Error("KyHub: building page '" + Id + "' of " + ModGuid + " failed: " + e);
                page = new KyPage();
                page.Section("").Note("This page could not be built: " + e.Message);
            }
            if (page == null) page = new KyPage();
            if (!force && Page != null && page.State != null && page.State == Page.State) return false;
            Page = page;
            Render();
            return true;
        }

        private void Render()
        {
            View.Clear();
            View.Add(UiControls.Heading(Title));
            foreach (var section in Page.Sections)
            {
                if (section.Title.Length > 0) View.Add(UiControls.Heading(section.Title));
                foreach (var item in section.Items) View.Add(RenderItem(item));
            }
        }

        private VisualElement RenderItem(KyItem item)
        {
            switch (item.Kind)
            {
                case KyItemKind.Value:
                {
                    var row = UiControls.Row(item.Label, UiKit.Label(item.Text, 17f, UiKit.Gold, false));
                    if (item.Hint.Length > 0) row.Add(UiControls.Note(item.Hint));
                    return row;
                }
                case KyItemKind.Button:
                    return UiControls.Button(item.Label, AfterAction(item.OnClick));
                case KyItemKind.Choice:
                    return UiControls.Row(item.Label, Drop(item.Choices, item.Text, item.OnPick));
                case KyItemKind.Table:
                    return Table(item.Headers, item.Rows);
                default:
                    return UiControls.Note(item.Text);
            }
        }

        private VisualElement Table(string[] headers, IList<IList<KyCell>> rows)
        {
            var table = new VisualElement { name = "ky-table" };
            var head = UiControls.Line();
            foreach (var h in headers) head.Add(Cell(UiKit.Label(h, 16f, UiKit.Gold, true)));
            table.Add(head);
            foreach (var row in rows)
            {
                var line = UiControls.Line();
                foreach (var cell in row ?? new List<KyCell>())
                {
                    if (cell == null) { line.Add(Cell(new Label(""))); continue; }
                    if (cell.Kind == KyCellKind.Drop) line.Add(Cell(Drop(cell.Choices, cell.Text, cell.OnPick)));
                    else
                    {
                        var label = UiKit.Label(cell.Text, 16f, UiKit.Text, false);
                        label.enableRichText = cell.Kind == KyCellKind.Rich;
                        line.Add(Cell(label));
                    }
                }
                table.Add(line);
            }
            return table;
        }

        private static VisualElement Cell(VisualElement e)
        {
            e.style.minWidth = 140;
            return e;
        }

        private Button Drop(IList<KyChoice> choices, string value, Action<string> onPick)
        {
            var values = choices.Select(c => c.Value).ToList();
            Func<string, string> label = v => choices.FirstOrDefault(c => c.Value == v)?.Label ?? v;
            return UiControls.Dropdown(values, value, label, v => AfterAction(() => onPick?.Invoke(v))());
        }

        // The mod's callback, then the page rebuilt so it shows the result.
        private Action AfterAction(Action a)
        {
            return () =>
            {
                try { a?.Invoke(); }
                finally { Refresh(); }
            };
        }

        public override string ToString() => ModGuid + "/" + Id + " '" + Title + "'";
    }

    public static class KyHub
    {
        private static readonly List<KyTab> TabList = new List<KyTab>();
        private static Action<string, string> _tabShown;
        private static GameObject _driver;

        public static KyTab Shown { get; private set; }

        public static event Action<string, string> TabShown
        {
            add { _tabShown += value; }
            remove
            {
                _tabShown -= value;
                if (value != null) DropPagesOf(value.Method.DeclaringType?.Assembly);
            }
        }

        // Adding a tab that exists (same mod and id) updates it and returns it.
        public static KyTab AddPage(string modGuid, string id, string title, Func<KyPage> build, int order = 0, float autoRefreshSeconds = 0)
        {
            var tab = Find(modGuid, id);
            if (tab == null)
            {
                tab = new KyTab(modGuid, id);
                TabList.Add(tab);
            }
            tab.Title = title ?? id;
            tab.Builder = build;
            tab.AutoRefreshSeconds = autoRefreshSeconds;
            return tab;
        }

        public static KyTab Find(string modGuid, string id) => TabList.FirstOrDefault(t => t.ModGuid == modGuid && t.Id == id);
        // By id, else as the hub shows it: its title (or id) in any letter case.
        public static KyTab Find(string id) => TabList.FirstOrDefault(t => t.Id == id)
            ?? TabList.FirstOrDefault(t => string.Equals(t.Title, id, StringComparison.OrdinalIgnoreCase) || string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

        public static bool Show(string id) => Show(Find(id));

        // The listeners hear first (a mod asks for fresh data there), then the page is built.
        private static bool Show(KyTab tab)
        {
            if (tab == null) return false;
            Shown = tab;
            var handlers = _tabShown;
            if (handlers != null)
            {
                foreach (Action<string, string> h in handlers.GetInvocationList())
                {
                    try { h(tab.ModGuid, tab.Id); }
                    catch (Exception e) { ModLog.Error("KyHub: a TabShown handler failed for " + tab + ": " + e); }
                }
            }
            if (Shown == tab) tab.Rebuild(true);
            if (_driver == null)
            {
                _driver = new GameObject("KydlCore_Hub");
                UnityEngine.Object.DontDestroyOnLoad(_driver);
                _driver.AddComponent<KyHubDriver>();
            }
            return true;
        }

        // Every frame: the shown tab's auto refresh.
        public static void Tick()
        {
            var tab = Shown;
            if (tab == null || tab.AutoRefreshSeconds <= 0f) return;
            float now = Time.unscaledTime;
            if (now - tab.LastBuilt >= tab.AutoRefreshSeconds || now < tab.LastBuilt) tab.Rebuild(false);
        }

        // Forgets every tab and handler (between test games).
        public static void Reset()
        {
            TabList.Clear();
            _tabShown = null;
            Shown = null;
            if (_driver != null) UnityEngine.Object.DestroyImmediate(_driver);
            _driver = null;
        }

        private static void DropPagesOf(Assembly owner)
        {
            if (owner == null) return;
            if (_tabShown != null && _tabShown.GetInvocationList().Any(d => d.Method.DeclaringType?.Assembly == owner)) return;
            foreach (var tab in TabList.Where(t => t.Owner == owner).ToList())
            {
                TabList.Remove(tab);
                if (Shown == tab) Shown = null;
                ModLog.Verbose("KyHub: page " + tab + " removed (its mod took its TabShown handler off)");
            }
        }
    }

    // Ticks the hub each frame; lives on a DontDestroyOnLoad object made by the first Show.
    internal class KyHubDriver : MonoBehaviour
    {
        private void Update()
        {
            KyHub.Tick();
        }
    }
}
