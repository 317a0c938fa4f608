using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using WaterAndTarPools.Ui;

namespace WaterAndTarPools.Signs
{
    // Window controller for the pool sign editor. One at a time, on KyUi. E on a sign
    // opens it; saving writes the sign ZDO (which syncs); closing, walking off the
    // sign or the sign being removed discards and puts the sign back how it was stored.
    internal sealed class PoolSignMenu : ISignMenuHost
    {
        const string WindowId = "poolsign";
        const float MaxDistance = 6f;

        private static PoolSignMenu _open;
        private readonly PoolSign _sign;
        private SignMenuView _view;
        private KyWindow _window;

        PoolSignMenu(PoolSign sign)
        {
            _sign = sign;
        }

        internal static bool IsOpen => _open != null;

        internal static int Shut(string why)
        {
            if (_open == null) return 0;
            _open.Close(why);
            return 1;
        }

        internal static int Open(PoolSign sign)
        {
            if (sign == null) return 0;
            // Only one editor is open at a time. Closing the old one first ends its sign's
            // preview.
            if (_open != null) _open.Close("another sign opened");
            var m = new PoolSignMenu(sign);
            m._view = new SignMenuView(m, sign.SignName, sign.Style);
            // KyUi calls Closed whenever this window closes, whether the player or this code
            // closed it.
            m._window = KyUi.Open("com.velvemex.WaterAndTarPools", WindowId, m._view.Window, () => m.Closed());
            if (m._window == null)
            {
                ModLog.Warn("PoolSignMenu: the window could not be opened (UI not available)");
                return 0;
            }
            // Set only after the window exists, so a failed open leaves no menu registered.
            _open = m;
            ModLog.Verbose("PoolSignMenu: opened for '" + sign.SignName + "' (pool " + sign.PoolLabel() + ")");
            return 1;
        }

        // The sign going away, the player going away or walking off discards.
        internal static void Tick()
        {
            var m = _open;
            if (m == null) return;
            // PoolSign is a Unity object, so a destroyed sign compares equal to null here.
            if (m._sign == null) { m.Close("the sign was removed"); return; }
            var pl = Player.m_localPlayer;
            if (pl == null || Vector3.Distance(pl.transform.position, m._sign.transform.position) > MaxDistance) m.Close("walked away / no player");
        }

        // --- ISignMenuHost ---
        public string T(string key, params string[] args) { return Loc.T(key, args); }
        public IList<string> Fonts { get { return SignFonts.All(); } }
        public int MaxLetters { get { return PoolSign.MaxName; } }
        public void Preview(string name, SignStyle style) { if (_sign != null) _sign.Preview(name, style); }
        public int SavePreferred(SignStyle style) { return SignPrefs.Save(style); }
        public SignStyle LoadPreferred() { return SignPrefs.Load(); }
        public void Save(string name, SignStyle style)
        {
            if (_sign == null) { Close("sign gone before save"); return; }
            var stored = _sign.Save(name, style);
            ModLog.Verbose("PoolSignMenu: saved as '" + stored + "'");
            Close("saved");
        }

        public void Close(string why)
        {
            // Without a window, the cleanup is run directly, so the sign's preview is always
            // ended.
            if (_window != null) _window.Close(); else Closed();
            ModLog.Verbose("PoolSignMenu: closed (" + why + ")");
        }

        private void Closed()
        {
            if (_sign != null) _sign.EndPreview();   // discard / manual close: the sign goes back to how it is stored
            _view = null;
            _window = null;
            // A stale menu closing late never clears a newer one.
            if (_open == this) _open = null;
        }
    }
}
