// Replacement for KydlCore's window host: KyUi.Open shows a mod's VisualElement as a window (one
// per mod and id: opening it again closes the old one) and KyWindow.Close closes it and calls the
// mod's onClosed once. Open windows are listed in KyUi.Windows; a window keeps its Content, in
// which the host clicks and types.
using System;
using System.Collections.Generic;
using System.Linq;
using KydlCore.Common;
using KydlCore.Ui;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    public class KyWindow
    {
        public readonly string ModGuid;
        public readonly string Id;
        public readonly VisualElement Content;
        private readonly Action _onClosed;

        public bool IsOpen { get; private set; } = true;

        internal KyWindow(string modGuid, string id, VisualElement content, Action onClosed)
        {
            ModGuid = modGuid;
            Id = id;
            Content = content;
            _onClosed = onClosed;
        }

        // The text of the window's title label (UiKit.Window), else its id.
        public string Title
        {
            get
            {
                var t = UiTree.All(Content).FirstOrDefault(e => e.name == UiKit.TitleName) as TextElement;
                return t != null ? t.text : Id;
            }
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            KyUi.Forget(this);
            try { _onClosed?.Invoke(); }
            catch (Exception e) { ModLog.Error("KyUi: the close callback of window '" + Id + "' failed: " + e); }
        }

        public override string ToString() => ModGuid + "/" + Id + " '" + Title + "'";
    }

    public static class KyUi
    {
        private static readonly List<KyWindow> OpenList = new List<KyWindow>();

        public static IReadOnlyList<KyWindow> Windows => OpenList.ToList();

        // Null when there is nothing to show.
        public static KyWindow Open(string modGuid, string id, VisualElement content, Action onClosed)
        {
            if (content == null) return null;
            foreach (var old in OpenList.Where(w => w.ModGuid == modGuid && w.Id == id).ToList()) old.Close();
            var window = new KyWindow(modGuid, id, content, onClosed);
            OpenList.Add(window);
            return window;
        }

        public static void CloseAll()
        {
            foreach (var w in OpenList.ToList()) w.Close();
        }

        internal static void Forget(KyWindow w)
        {
            OpenList.Remove(w);
        }
    }
}
