/*
 * Hosts the single open pool sign menu. Open builds a SignMenuView under the UI root, records it
 * as the one open menu and holds an input lock; Close undoes all three and restores the sign's
 * stored look. Tick runs each frame and closes the menu on Escape, when the sign is removed, when
 * there is no local player, or at more than 6 m from the sign. The view calls back through the
 * host's members for text, fonts, live preview, preferred style and save, and Save writes the sign
 * before closing.
 */
using System.Collections.Generic;
using DrainTarPit;
using DrainTarPit.Ui;
using UnityEngine;
using UnityEngine.UIElements;
using WaterAndTarPools.Logging;
using WaterAndTarPools.Ui;

namespace WaterAndTarPools.Signs
{
    /// <summary>the open pool sign menu's host: view plus lifetime</summary>
    internal sealed class PoolSignMenu : ISignMenuHost
    {
        private const string LockName = "PoolSignMenu";
        private const float MaxDistance = 6f;    // walking away closes the open window
        /// <summary>
        /// At most one menu is open at a time, because Open closes the previous one first.
        /// </summary>
        private static PoolSignMenu _open;

        private readonly PoolSign _sign;
        private SignMenuView _view;

        private PoolSignMenu(PoolSign sign) { _sign = sign; }

        internal static bool IsOpen { get { return _open != null; } }

        /// <summary>
        /// Returns 1 if a menu was closed and 0 if none was open.
        /// </summary>
        internal static int Shut(string why)
        {
            if (_open == null) return 0;
            _open.Close(why);
            return 1;
        }

        /// <summary>the menu UI on the one root (no-op without UI Toolkit, logs why)</summary>
        internal static int Open(PoolSign sign)
        {
            if (sign == null) return 0;
            // Closing first ends the previous sign's preview and releases its lock before the new
            // host takes over.
            if (_open != null) _open.Close("another sign opened");
            var parent = DrainTarPit.Ui.UiKit.Root;
            // Returns 0 before anything is created, so no lock is held when there is no UI root.
            if (parent == null) { ModLog.Warn("PoolSignMenu: UI Toolkit is not available, the sign menu cannot open"); return 0; }
            var host = new PoolSignMenu(sign);
            host._view = new SignMenuView(host, sign.SignName, sign.Style);
            parent.Add(host._view.Window);
            _open = host;
            UiInputLock.Hold(LockName);
            ModLog.Verbose("PoolSignMenu: opened for '" + sign.SignName + "' (pool " + sign.PoolLabel() + ")");
            return 1;
        }

        /// <summary>each frame: Escape, walking away, a sign removed under the menu</summary>
        internal static void Tick()
        {
            var m = _open;
            if (m == null) return;
            // Unity's equality treats a destroyed sign as null, so removing it in the world closes
            // the menu.
            if (m._sign == null) { m.Close("the sign was removed"); return; }
            if (ZInput.GetKeyDown(KeyCode.Escape, true)) { m.Close("Escape"); return; }
            Player p = Player.m_localPlayer;
            if (p == null || Vector3.Distance(p.transform.position, m._sign.transform.position) > MaxDistance) { m.Close("walked away / no player"); return; }
        }

        public string T(string key, params string[] args) { return DrainTarPit.TextLocal.Loc.T(key, args); }
        public IList<string> Fonts { get { return SignFonts.All(); } }
        public int MaxLetters { get { return PoolSign.MaxName; } }

        public void Preview(string name, SignStyle style)
        {
            if (_sign != null) _sign.Preview(name, style);
        }

        public int SavePreferred(SignStyle style) { return SignPrefs.Save(style); }
        public SignStyle LoadPreferred() { return SignPrefs.Load(); }

        public void Save(string name, SignStyle style)
        {
            if (_sign == null) { Close("sign gone before save"); return; }
            string what = _sign.Save(name, style);
            ModLog.Verbose("PoolSignMenu: saved as '" + what + "'");
            Close("saved");
        }

        public void Close(string why)
        {
            // EndPreview does nothing without a preview. After Save the preview is already
            // cleared, so the sign is not redrawn again here.
            if (_sign != null) _sign.EndPreview();   // unsaved draws are thrown back to the world values
            if (_view != null) _view.Window.RemoveFromHierarchy();
            _view = null;
            // Clears _open only when this host is still the open one, so a stale host cannot drop
            // a newer menu.
            if (ReferenceEquals(_open, this)) _open = null;
            // Releases the same lock name that Open held.
            UiInputLock.Release(LockName);
            ModLog.Verbose("PoolSignMenu: closed (" + why + ")");
        }
    }
}
