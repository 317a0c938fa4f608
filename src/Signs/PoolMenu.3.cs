using System.Collections;
using System.Collections.Generic;
using DrainTarPit;
using DrainTarPit.Ui;
using UnityEngine;
using UnityEngine.UIElements;
using WaterAndTarPools.Logging;
using WaterAndTarPools.Ui;

namespace WaterAndTarPools.Signs
{
    /// <summary>
    /// The pool menu (F9 by default), in the host's UI Toolkit kit: the world's pools from the
    /// server's list, each with the player's own style choice, and for an admin the world
    /// default style as well.
    /// </summary>
    internal sealed class PoolMenu : IPoolMenuHost
    {
        private const string LockName = "PoolMenu";
        private static PoolMenu _open;
        private PoolMenuView _view;
        private int _shownVersion = -1;
        private readonly List<PoolMenuEntry> _pools = new List<PoolMenuEntry>();

        /// <summary>Is the menu on screen.</summary>
        internal static bool IsOpen { get { return _open != null; } }

        /// <summary>Shuts the menu if it is open; 1 when it was.</summary>
        internal static int Shut(string why)
        {
            if (_open == null) return 0;
            _open.Close(why);
            return 1;
        }

        /// <summary>The per-frame key handling: open, shut on the key or Escape, or redraw when the pool list has changed.</summary>
        internal static void Tick()
        {
            // With no key configured the menu never opens from here, but an open menu still closes
            // on Escape.
            KeyCode key = PoolSettings.PoolMenuKey != null ? PoolSettings.PoolMenuKey.Value : KeyCode.None;
            if (_open == null)
            {
                if (key == KeyCode.None || !ZInput.GetKeyDown(key) || Player.m_localPlayer == null) return;
                // The key is ignored while the chat, console, game menu or inventory has focus, so
                // typing the key there does not open the menu.
                if (Chat.instance != null && Chat.instance.HasFocus()) return;
                if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()) return;
                Open();
                return;
            }
            if (ZInput.GetKeyDown(key) || ZInput.GetKeyDown(KeyCode.Escape)
                || Player.m_localPlayer == null)
            {
                _open.Close(Player.m_localPlayer == null ? "no player" : "key");
                return;
            }
            // The registry's version goes up when a new list arrives, so the menu redraws only
            // when something has changed.
            if (PoolRegistry.Version != _open._shownVersion) _open.Redraw();
        }

        private static void Open()
        {
            VisualElement root = UiKit.Root;
            if (root == null) { ModLog.Warn("PoolMenu: UI Toolkit is not available, the pool menu cannot open"); return; }
            var menu = new PoolMenu();
            // The list is asked for before the first fill; until an answer arrives the menu shows
            // what the registry already holds.
            int ask = PoolRegistry.Request();
            menu.Fill();
            menu._view = new PoolMenuView(menu);
            root.Add(menu._view.Window);
            _open = menu;
            // Input is held under a fixed name; Close releases that same name.
            UiInputLock.Hold(LockName);
            ModLog.Verbose("PoolMenu: opened (list request sent: " + ask + ", world style '" + menu.WorldStyle + "', admin " + menu.IsAdmin + ")");
        }

        /// <summary>Rebuilds the pool list from the registry, with the player's own style choice for each pool.</summary>
        private void Fill()
        {
            _pools.Clear();
            foreach (PoolRegistry.Entry e in PoolRegistry.Received)
            {
                WaterStyleOption? mine = PoolStyles.MineFor(e.Id);
                _pools.Add(new PoolMenuEntry
                {
                    Id = e.Id,
                    Name = e.Name,
                    Style = e.Style,
                    Pos = e.Pos,
                    Portal = e.Portal,
                    PortalDistance = e.PortalDistance,
                    // Any liquid other than tar reads as water.
                    Tar = e.Liquid == "tar",
                    MyStyle = mine.HasValue ? mine.Value.ToString() : ""
                });
            }
            // Recording the version shown stops Tick from redrawing again until the next change.
            _shownVersion = PoolRegistry.Version;
        }

        /// <summary>Rebuilds the list from a changed registry.</summary>
        private void Redraw()
        {
            Fill();
            if (_view != null) _view.Rebuild();
            ModLog.Verbose("PoolMenu: redrawn with " + _pools.Count + " pool(s)");
        }

        // ---- IPoolMenuHost, the actions the view's controls call --------------------------

        /// <inheritdoc />
        public string T(string key, params string[] args) { return DrainTarPit.TextLocal.Loc.T(key, args); }

        /// <inheritdoc />
        public string MenuKey { get { return PoolSettings.PoolMenuKey != null ? PoolSettings.PoolMenuKey.Value.ToString() : "F9"; } }

        /// <inheritdoc />
        public bool IsAdmin { get { return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); } }

        /// <inheritdoc />
        public string WorldStyle { get { WaterStyleOption? w = PoolStyles.World(); return w.HasValue ? w.Value.ToString() : ""; } }

        /// <inheritdoc />
        public string DefaultStyle { get { return PoolStyles.Default.ToString(); } }

        /// <inheritdoc />
        public IList<string> Styles { get { return System.Enum.GetNames(typeof(WaterStyleOption)); } }

        /// <inheritdoc />
        public IList<PoolMenuEntry> Pools { get { return _pools; } }

        /// <inheritdoc />
        public bool Waiting
        {
            // No list within ten seconds of the request means the server is not answering.
            get { return PoolRegistry.Version == 0 && UnityEngine.Time.unscaledTime - PoolRegistry.RequestedAt < 10f; }
        }

        /// <inheritdoc />
        public void SetWorldStyle(string style)
        {
            int pools = PoolRegistry.SetWorldStyle(style);
            ModLog.Verbose("PoolMenu: world style '" + style + "' asked for (sent " + pools + ")");
            // The world style comes back from the server, so the menu redraws after a short
            // real-time delay and not at once.
            Plugin.Instance.RunCoroutine(RedrawSoon());
        }

        /// <summary>Redraws the open menu a moment after a world style change.</summary>
        private IEnumerator RedrawSoon()
        {
            yield return new UnityEngine.WaitForSecondsRealtime(0.6f);
            // The menu may have closed or been reopened during the wait; only the same menu, still
            // open, redraws.
            if (_open == this && _view != null)
            {
                _view.Rebuild();
                ModLog.Verbose("PoolMenu: redrawn after the world style change (now '" + WorldStyle + "')");
            }
        }

        /// <inheritdoc />
        public void SetPoolStyle(string id, string style)
        {
            WaterStyleOption parsed;
            // An empty or unknown name clears the personal choice (null). Parsing ignores case.
            WaterStyleOption? pick = style.Length > 0 && System.Enum.TryParse(style, true, out parsed) ? (WaterStyleOption?)parsed : (WaterStyleOption?)null;
            int pools = PoolStyles.SetMine(id, pick);
            // Keep the shown entries in step with the choice.
            foreach (PoolMenuEntry e in _pools)
                if (e.Id == id) e.MyStyle = pick.HasValue ? pick.Value.ToString() : "";
            ModLog.Verbose("PoolMenu: my style for pool " + id + " -> '" + style + "' (" + pools + " personal choice(s) in this world)");
        }

        /// <inheritdoc />
        public void Refresh()
        {
            int ask = PoolRegistry.Request();
            ModLog.Verbose("PoolMenu: refresh asked (" + ask + ")");
        }

        /// <inheritdoc />
        public void Close(string why)
        {
            // Close can run more than once; after the first time the view is null and the window
            // is already gone.
            if (_view != null) _view.Window.RemoveFromHierarchy();
            _view = null;
            if (_open == this) _open = null;
            UiInputLock.Release(LockName);
            ModLog.Verbose("PoolMenu: closed (" + why + ")");
        }
    }
}
