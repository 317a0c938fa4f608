using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using KydlCore.Common;
using TMPro;
using UnityEngine;

namespace WaterAndTarPools.Signs
{
    // The pool sign's controller (added to the DTP_PoolSign piece, a copy of the game's
    // sign): E opens the name/style editor, the board shows the styled text, and the name
    // and style are saved on the ZDO so they survive restarts and sync. The sign also
    // stores its key (DTP_signKey) and the liquid of the pool it names.
    public class PoolSign : MonoBehaviour, Hoverable, Interactable
    {
        public PoolSign() { }
        internal const string KeyName = "DTP_signName";
        internal const string KeyStyle = "DTP_signStyle";
        internal const string KeyId = "DTP_signKey";     // empty reads as missing: the position key is used then
        internal const string KeyLiquid = "DTP_signLiquid";
        internal const int MaxName = 40;     // letters, not bytes
        private const float PoolReach = 5f;  // how far a sign looks for the pool it names
        /// <summary>
        /// With this at 0, UseItem always returns false, so the sign never takes an item.
        /// </summary>
        private const int ItemsAccepted = 0;

        // Bumped whenever the sign / pool link changes: pools look for their sign again.
        internal static int Generation = 0;
        /// <summary>
        /// Only signs with a ZDO are listed here, from Awake to OnDestroy. SignOn scans this list
        /// to find a pool's sign, so build ghosts never count.
        /// </summary>
        internal static readonly List<PoolSign> Loaded = new List<PoolSign>();
        private LiquidVolume _pool;
        /// <summary>
        /// -1 until a pool is found. 0 means the pool is under the sign, and PoolLabel only reports
        /// a distance when it is above 0.
        /// </summary>
        private float _poolDist = -1f;
        private float _nextPoolLook;
        internal string SignName { get; private set; } = "";
        internal SignStyle Style { get; private set; } = new SignStyle();

        private ZNetView _nview;
        private TMP_Text _text;
        private TMP_FontAsset _defFont;
        private float _defMin = 1f, _defMax = 8f;
        /// <summary>
        /// Starts at uint.MaxValue so the first Refresh reads the ZDO. Save resets it to this value
        /// to force a re-read.
        /// </summary>
        private uint _lastRev = uint.MaxValue;
        private string _previewName;
        private SignStyle _previewStyle;

        private struct BoardMat { public Material Mat; public Color Orig; }
        private readonly List<BoardMat> _board = new List<BoardMat>();

        private static void Changed(string why)
        {
            Generation++;
            Visuals.PoolWater.RequestRefresh();
            ModLog.Verbose("PoolSign: " + why + " -> pools look for their sign again");
        }

        internal string Id => (_nview != null && _nview.GetZDO() != null) ? KeyOf(_nview.GetZDO()) : "";

        internal static string KeyOf(ZDO z)
        {
            if (z == null) return "";
            var key = z.GetString(KeyId, "");
            // With no stored key, the position stands in. For example, (12.34, 5, -7.06) gives
            // "p12.3_5.0_-7.1".
            return key.Length > 0 ? key : PosKey(z.GetPosition());
        }

        private static string PosKey(Vector3 p)
        {
            // Uses the invariant culture so every machine builds the same key, whatever its
            // locale's decimal separator.
            var ic = CultureInfo.InvariantCulture;
            return "p" + p.x.ToString("0.0", ic) + "_" + p.y.ToString("0.0", ic) + "_" + p.z.ToString("0.0", ic);
        }

        // Stamp the sign's identity (an unset key gets the sign's own position) and
        // the liquid of the pool it names, onto the ZDO. Owner-only, so a shared world syncs.
        // Returns how many values it wrote.
        private int Stamp()
        {
            // Only the owner writes, so peers don't overwrite each other. Everyone else gets 0.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return 0;
            var z = _nview.GetZDO();
            var wrote = 0;
            if (z.GetString(KeyId, "").Length == 0)
            {
                z.Set(KeyId, PosKey(z.GetPosition()));
                wrote++;
                ModLog.Verbose("PoolSign: key " + z.GetString(KeyId, "") + " written for '" + SignName + "'");
            }
            var q = PoolFinder.LiquidName(_pool);
            // The liquid is written only once a pool is known and only when it differs. Stamp runs
            // every second from Refresh.
            if (_pool != null && z.GetString(KeyLiquid, "") != q)
            {
                z.Set(KeyLiquid, q);
                wrote++;
                ModLog.Verbose("PoolSign: '" + SignName + "' names a " + q + " pool (written to the sign)");
            }
            return wrote;
        }

        // Who is this sign for? Until a pool is found, looked up every couple of seconds;
        // once found it is kept. Returns 1 when a pool was just found.
        private int LookForPool()
        {
            // Lookups happen at most every 2 s and stop once a pool is held. The pool is never
            // searched for again after that.
            if (_pool != null || Time.time < _nextPoolLook)
                return 0;
            _nextPoolLook = Time.time + 2f;
            // _poolDist is also set on a miss, and PoolLabel shows it.
            var p = PoolFinder.Find(transform.position, PoolReach, out _poolDist);
            if (p == null) return 0;
            _pool = p;
            ModLog.Verbose("PoolSign: '" + SignName + "' names " + PoolLabel());
            Stamp();
            Changed("sign '" + SignName + "' found its pool");
            return 1;
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _text = GetComponentInChildren<TMP_Text>(true);
            if (_text != null)
            {
                _defFont = _text.font;     // the parent sign's default TMP asset - pixel fonts swap in and out, this one swaps back
                _defMin = _text.fontSizeMin;
                _defMax = _text.fontSizeMax;
                _text.richText = true;      // styles are rich text
            }
            // Without a ZDO, the sign is not listed, not refreshed and doesn't bump Generation.
            if (_nview == null || _nview.GetZDO() == null) return;   // no ZDO (e.g. the build ghost)
            Loaded.Add(this);
            GrabBoard();
            Refresh();
            Changed("sign loaded");
            // The method is found by its name string, so renaming Refresh silently stops the
            // updates.
            InvokeRepeating("Refresh", 1f, 1f);
            ModLog.Verbose("PoolSign: loaded at " + transform.position.ToString("0.0") + ", name '" + SignName + "', text object " + (_text != null ? "found" : "MISSING"));
        }

        private void OnDestroy()
        {
            // The board materials came from renderer.materials, which gives per-renderer copies.
            // This sign owns them and must destroy them.
            foreach (var b in _board)
                if (b.Mat != null) Destroy(b.Mat);
            // Changed only fires for signs that were actually in Loaded.
            if (Loaded.Remove(this)) Changed("sign unloaded");
        }

        // The board's renderers, for the brightness settings.
        private void GrabBoard()
        {
            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                // skip the support post ("post" / "post_mesh")
                if (mr.transform.parent != null && mr.transform.parent.name.StartsWith("post")) continue;
                if (mr.name.StartsWith("post")) continue;
                foreach (var m in mr.materials)
                    if (m != null && m.HasProperty("_Color"))
                        _board.Add(new BoardMat { Mat = m, Orig = m.color });
            }
            Brighten();
        }

        private void Brighten()
        {
            var k = ModSettings.SignBoardBrightness != null ? ModSettings.SignBoardBrightness.Value : 1f;
            foreach (var b in _board)
                b.Mat.color = new Color(b.Orig.r * k, b.Orig.g * k, b.Orig.b * k, b.Orig.a);
            ModLog.Verbose("PoolSign: board x" + k.ToString("0.00") + " (" + _board.Count + " material(s)), text x" + (ModSettings.SignTextBrightness != null ? ModSettings.SignTextBrightness.Value.ToString("0.00") : "1"));
        }

        // The brightness settings changed: redraw every sign - its editor preview if
        // one is open - with the new brightness.
        internal static int BrightnessChanged()
        {
            foreach (var s in Loaded)
            {
                if (s == null) continue;
                s.Brighten();                                     // board colour
                // An open preview is redrawn in place of the stored text, so unsaved edits survive
                // a brightness change.
                s.Draw(s._previewName ?? s.SignName, s._previewStyle ?? s.Style); // text
            }
            return Loaded.Count;
        }

        // Pull the synced ZDO values and redraw when they changed (every second, and
        // on load - on clients that is also 'the world sent the style').
        private void Refresh()
        {
            if (_nview == null || !_nview.IsValid()) return;
            LookForPool();
            var z = _nview.GetZDO();
            // Nothing was written to the ZDO since the last read, so there is nothing to redraw.
            if (z.DataRevision == _lastRev) return;
            _lastRev = z.DataRevision;
            var oldName = SignName;
            SignName = z.GetString(KeyName, "");
            if (oldName != SignName) Changed("sign renamed '" + oldName + "' -> '" + SignName + "'");
            var warnings = new List<string>();
            Style = SignStyle.Parse(z.GetString(KeyStyle, ""), warnings);
            if (warnings.Count > 0) ModLog.VerboseWarn("PoolSign '" + SignName + "': style read with problems: " + string.Join("; ", warnings.ToArray()));
            // While a preview is open, the stored values are updated but the board keeps showing
            // the preview.
            if (_previewStyle == null) Draw(SignName, Style);
            // Runs after the read, so the owner adds a missing key or liquid on its first refresh.
            Stamp();
            ModLog.Verbose("PoolSign: '" + SignName + "' updated from the world (revision " + _lastRev + ", style " + Style + ")");
        }

        private void Draw(string name, SignStyle style)
        {
            if (_text == null) return;
            var font = SignFonts.Apply(_text, style, _defFont, _defMin, _defMax);
            _text.text = style.Render(name, SignFonts.EmojiFont);
            ModLog.Verbose("PoolSign: drawn '" + name + "' (" + font + ")");
        }

        // editor preview (local only, until it is ended or saved)
        internal void Preview(string name, SignStyle style)
        {
            _previewName = name;
            // The preview holds its own copy, so later changes to the editor's object don't alter
            // the board without another Preview call.
            _previewStyle = style.Clone();
            Draw(_previewName, _previewStyle);
        }

        internal void EndPreview()
        {
            if (_previewStyle == null) return;
            _previewName = null;
            _previewStyle = null;
            Draw(SignName, Style);
            ModLog.Verbose("PoolSign: preview ended, '" + SignName + "' shown as stored");
        }

        // Save from the editor: claim ownership (needed to write the ZDO), stamp, sync right away.
        internal string Save(string name, SignStyle style)
        {
            name = Clean(name);
            if (_nview == null || !_nview.IsValid())
            {
                ModLog.Warn("PoolSign: save refused, the sign has no network object");
                return SignName;
            }
            // Ownership is needed for the Sets below and for Stamp, which writes nothing on a
            // non-owner.
            _nview.ClaimOwnership();
            var z = _nview.GetZDO();
            z.Set(KeyName, name);
            z.Set(KeyStyle, style.Serialize());
            Stamp();
            // The preview must be cleared before Refresh. Refresh only draws when no preview is
            // set.
            _previewName = null;
            _previewStyle = null;
            // Without this, Refresh could return early on an unchanged revision and skip the
            // redraw.
            _lastRev = uint.MaxValue;   // force the redraw
            Refresh();
            ModLog.Info("PoolSign: saved '" + name + "' at " + transform.position.ToString("0.0") + " (pool " + PoolLabel() + ")");
            return SignName;
        }

        // the name as it is stored: no control characters, trimmed, MaxName letters
        internal static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder();
            // Control characters such as newlines and tabs are dropped, so the name stays one
            // line.
            foreach (var ch in name) if (!char.IsControl(ch)) sb.Append(ch);
            // Trimmed before counting, so surrounding spaces don't use up the limit. MaxName
            // counts SplitLetters' entries, not chars.
            var n = SignStyle.SplitLetters(sb.ToString().Trim());
            if (n.Count > MaxName) n.RemoveRange(MaxName, n.Count - MaxName);
            return string.Concat(n.ToArray());
        }

        // The loaded sign that names this pool, if any - the check a new sign runs at placement.
        internal static PoolSign SignOn(LiquidVolume v)
        {
            if (v == null) return null;
            foreach (var s in Loaded)
                if (s != null && s.Pool() == v) return s;
            return null;
        }

        // The pool this sign labels, re-checked (a sign can go up first, or the size
        // setting create the pool later).
        internal LiquidVolume Pool()
        {
            LookForPool();
            return _pool;
        }

        internal string PoolLabel()
        {
            var v = _pool;
            return v != null ? v.name + " (" + PoolFinder.LiquidName(v) + ") at " + v.transform.position.ToString("0.0") + (_poolDist > 0f ? ", " + _poolDist.ToString("0.0") + " m away" : ", under the sign") : "none within " + PoolReach + " m";
        }

        public string GetHoverName()
        {
            return Loc.T("wtp_piece_sign");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            var line1 = string.IsNullOrEmpty(SignName) ? Loc.T("wtp_sign_unnamed") : "\"" + SignName + "\"";
            var line2 = Pool() != null ? Loc.T("wtp_sign_pool_ok") : Loc.T("wtp_sign_pool_none");
            var text = line1 + "\n" + line2 + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("wtp_sign_edit");
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        // E: the editor - unless the mod is switched off or the key is held.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var used = 0;
            if (!ModSettings.PoolsOn)
                ModLog.Verbose("PoolSign: E ignored, [General] Enable Mod is off");
            else if (!hold)
            {
                ModLog.Verbose("PoolSign: E on '" + SignName + "' by " + (user != null ? user.GetHoverName() : "?") + ", pool " + PoolLabel());
                used = PoolSignMenu.Open(this);
            }
            // Held E, a switched-off mod or a window that failed to open all report not used.
            return used == 1;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return item != null && ItemsAccepted > 0;
        }
    }
}
