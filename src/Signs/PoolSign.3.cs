using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using WaterAndTarPools.Logging;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Signs
{
    /// <summary>
    /// The pool sign prefab's behaviour: reads its name and style from the ZDO (every peer redraws it
    /// on a ZDO change), names its pool (nearest LiquidVolume within PoolReach) and stamps a stable key
    /// DTP_signKey so teleport points can link it.
    /// </summary>
    public class PoolSign : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO keys shared with PoolRegistry; renaming one orphans the values already stored on
        /// existing signs.
        /// </summary>
        internal const string KeyName = "DTP_signName";
        internal const string KeyStyle = "DTP_signStyle";
        internal const string KeyId = "DTP_signKey";
        internal const string KeyLiquid = "DTP_signLiquid";
        internal const int MaxName = 40;
        private const float PoolReach = 5f;
        /// <summary>
        /// Only ever incremented; consumers compare it with the value they saw last to notice any
        /// change.
        /// </summary>
        internal static int Generation;       // changes whenever any sign goes up/down/renamed - teleport points drop their cached links

        private LiquidVolume _pool;
        /// <summary>
        /// Set by PoolFinder.Find; PoolLabel treats 0 or less as "under the sign".
        /// </summary>
        private float _poolDist = -1f;        // distance to the named pool (0 or less: under the sign)
        private float _nextPoolLook;
        private ZNetView _nview;
        private TMPro.TMP_Text _text;
        private TMPro.TMP_FontAsset _defFont;
        private float _defMin = 1f, _defMax = 8f;
        /// <summary>
        /// Starts at uint.MaxValue so the first Refresh always reads the ZDO; Save also resets it
        /// to force a redraw.
        /// </summary>
        private uint _lastRev = uint.MaxValue;
        /// <summary>
        /// While the menu is open these are non-null; Refresh then skips drawing so remote updates
        /// do not overwrite the preview.
        /// </summary>
        private string _previewName;          // menu open: the draws above show this; save/close clears it
        private SignStyle _previewStyle;
        internal static readonly List<PoolSign> Loaded = new List<PoolSign>();
        /// <summary>the board's own material copies with their original colour, destroyed with the sign</summary>
        private readonly List<BoardMat> _board = new List<BoardMat>();
        private struct BoardMat { public Material Mat; public Color Orig; }

        internal string SignName { get; private set; } = "";
        internal SignStyle Style { get; private set; } = new SignStyle();

        private const int ItemsAccepted = 0;

        /// <summary>a sign went up, down or changed: bump the Generation and ask the pool water to refresh</summary>
        private static void Changed(string why)
        {
            Generation++;
            PoolWater.RequestRefresh();
            ModLog.Verbose("PoolSign: " + why + " -> pools look for their sign again");
        }

        /// <summary>the sign's stable key, or "" without a ZDO</summary>
        internal string Id
        {
            // Re-read on each access, so it follows a key written later by Stamp.
            get { return _nview != null && _nview.GetZDO() != null ? KeyOf(_nview.GetZDO()) : ""; }
        }

        /// <summary>stored key, or a position key computed on the fly - never written from a static context</summary>
        internal static string KeyOf(ZDO z)
        {
            if (z == null) return "";
            string k = z.GetString(KeyId, "");
            // Before the owner stamps a key, any peer derives the same key from the position, so
            // links made before and after stamping agree.
            return k.Length > 0 ? k : PosKey(z.GetPosition());
        }

        /// <summary>position-derived key (same on every peer)</summary>
        private static string PosKey(Vector3 p)
        {
            var ic = CultureInfo.InvariantCulture;
            // One decimal with the invariant culture, so the text is identical on every peer
            // whatever its locale, e.g. (12.34, 30, -5.06) gives "p12.3_30.0_-5.1".
            return "p" + p.x.ToString("0.0", ic) + "_" + p.y.ToString("0.0", ic) + "_" + p.z.ToString("0.0", ic);
        }

        /// <summary>the owner writes the key and the pool's liquid type once its pool is known - other peers read the ZDO</summary>
        private int Stamp()
        {
            // Only the owner writes to the ZDO; other peers read the values it stamps.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return 0;
            var z = _nview.GetZDO();
            int n = 0;
            // The key is written once and never changed afterwards, even if the sign is moved.
            if (z.GetString(KeyId, "").Length == 0)
            {
                z.Set(KeyId, PosKey(z.GetPosition()));
                n++;
                ModLog.Verbose("PoolSign: key " + z.GetString(KeyId, "") + " written for '" + SignName + "'");
            }
            string liquid = PoolFinder.LiquidName(_pool);
            // The liquid is only written once a pool is known, and only when it differs, so
            // repeated calls do not change the ZDO.
            if (_pool != null && z.GetString(KeyLiquid, "") != liquid)
            {
                z.Set(KeyLiquid, liquid);
                n++;
                ModLog.Verbose("PoolSign: '" + SignName + "' names a " + liquid + " pool (written to the sign)");
            }
            return n;
        }

        private int LookForPool()
        {
            // Once found, the pool is kept for the sign's whole lifetime; before that a search
            // runs at most every 2 s.
            if (_pool != null || Time.time < _nextPoolLook) return 0;
            _nextPoolLook = Time.time + 2f;
            LiquidVolume v = PoolFinder.Find(transform.position, PoolReach, out _poolDist);
            if (v == null) return 0;
            _pool = v;
            ModLog.Verbose("PoolSign: '" + SignName + "' names " + PoolLabel());
            Stamp();
            Changed("sign '" + SignName + "' found its pool");
            return 1;
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _text = GetComponentInChildren<TMPro.TMP_Text>(true);
            if (_text != null)
            {
                _defFont = _text.font;            // the prefab's letters stay the default
                _defMin = _text.fontSizeMin;      // bounds as SignFonts expects them to be restored when a style clears its own
                _defMax = _text.fontSizeMax;
                _text.richText = true;            // <color>, <b> and emoji sprite assets
            }
            // Objects without a ZDO, such as the placement preview, still get their font defaults
            // captured but are never registered or polled.
            if (_nview == null || _nview.GetZDO() == null) return;   // placement ghost
            Loaded.Add(this);
            GrabBoard();
            Refresh();
            Changed("sign loaded");
            InvokeRepeating(nameof(Refresh), 1f, 1f);                // own and remote changes alike
            ModLog.Verbose("PoolSign: loaded at " + transform.position.ToString("0.0") + ", name '" + SignName + "', text object " + (_text != null ? "found" : "MISSING"));
        }

        private void OnDestroy()
        {
            // The materials were instanced through mr.materials, so the copies are destroyed
            // together with the sign.
            foreach (var b in _board) if (b.Mat != null) Destroy(b.Mat);
            // Changed fires only for signs that were actually registered, which excludes placement
            // ghosts.
            if (Loaded.Remove(this)) Changed("sign unloaded");
        }

        /// <summary>collects the board's materials (post parts left out) and applies the board brightness</summary>
        private void GrabBoard()
        {
            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Renderers named "post", or under a parent named "post", are skipped so only the
                // board is tinted.
                if (mr.transform.parent != null && mr.transform.parent.name.StartsWith("post")) continue;
                if (mr.name.StartsWith("post")) continue;
                foreach (var m in mr.materials)
                {
                    if (m != null && m.HasProperty("_Color")) _board.Add(new BoardMat { Mat = m, Orig = m.color });
                }
            }
            Brighten();
        }

        private void Brighten()
        {
            float b = PoolSettings.SignBoardBrightness != null ? PoolSettings.SignBoardBrightness.Value : 1f;
            foreach (var bm in _board)
            {
                var o = bm.Orig;
                // The factor always scales the original colour, so calling this repeatedly never
                // compounds, e.g. 0.8 at brightness 0.5 gives 0.4 every time.
                bm.Mat.color = new Color(o.r * b, o.g * b, o.b * b, o.a);    // r, g, b only: alpha is never multiplied
            }
            ModLog.Verbose("PoolSign: board x" + b.ToString("0.00") + " (" + _board.Count + " material(s)), text x" + (PoolSettings.SignTextBrightness != null ? PoolSettings.SignTextBrightness.Value.ToString("0.00") : "1"));
        }

        /// <summary>settings push: every loaded sign redraws its letters at the new text brightness, the board takes the new fill</summary>
        internal static int BrightnessChanged()
        {
            foreach (var s in Loaded)
            {
                if (s == null) continue;
                s.Brighten();
                // A sign showing a preview is redrawn with the preview rather than the stored
                // values.
                s.Draw(s._previewName ?? s.SignName, s._previewStyle ?? s.Style);
            }
            return Loaded.Count;
        }

        /// <summary>poll (1 s): idle while the ZDO revision is unchanged; a change redraws and bumps the Generation on a rename</summary>
        private void Refresh()
        {
            if (_nview == null || !_nview.IsValid()) return;
            LookForPool();
            var z = _nview.GetZDO();
            // Remote and local ZDO writes both bump DataRevision; an unchanged revision leaves the
            // sign alone apart from the pool search above.
            if (z.DataRevision == _lastRev) return;
            _lastRev = z.DataRevision;
            string oldName = SignName;
            SignName = z.GetString(KeyName, "");
            if (oldName != SignName) Changed("sign renamed '" + oldName + "' -> '" + SignName + "'");
            var errors = new System.Collections.Generic.List<string>();
            Style = SignStyle.Parse(z.GetString(KeyStyle, ""), errors);
            if (errors.Count > 0) ModLog.VerboseWarn("PoolSign '" + SignName + "': style read with problems: " + string.Join("; ", errors.ToArray()));
            if (_previewStyle == null) Draw(SignName, Style);   // an open menu keeps its preview over remote changes
            // Called on every revision change so an owner that has just taken over still writes
            // any missing key or liquid.
            Stamp();
            ModLog.Verbose("PoolSign: '" + SignName + "' updated from the world (revision " + _lastRev + ", style " + Style + ")");
        }

        /// <summary>applies the style's font to the sign's text and renders the name onto it</summary>
        private void Draw(string name, SignStyle style)
        {
            if (_text == null) return;
            string what = SignFonts.Apply(_text, style, _defFont, _defMin, _defMax);
            _text.text = style.Render(name, SignFonts.EmojiFont);
            ModLog.Verbose("PoolSign: drawn '" + name + "' (" + what + ")");
        }

        /// <summary>the menu's live preview: draws the given name and style on this very sign, the world value stays untouched</summary>
        internal void Preview(string name, SignStyle style)
        {
            _previewName = name;
            // A clone, so later edits in the menu do not change the stored preview without another
            // Preview call.
            _previewStyle = style.Clone();
            Draw(_previewName, _previewStyle);
        }

        /// <summary>the menu is leaving unsaved: back to the stored name and style (a no-op without one)</summary>
        internal void EndPreview()
        {
            if (_previewStyle == null) return;
            _previewName = null;
            _previewStyle = null;
            Draw(SignName, Style);
            ModLog.Verbose("PoolSign: preview ended, '" + SignName + "' shown as stored");
        }

        /// <summary>the menu's save: claims the sign, writes name and style onto the ZDO, redraw on all peers</summary>
        internal string Save(string name, SignStyle style)
        {
            name = Clean(name);
            if (_nview == null || !_nview.IsValid())
            {
                ModLog.Warn("PoolSign: save refused, the sign has no network object");
                return SignName;
            }
            // Ownership is taken before writing so that this peer's ZDO values are the ones kept
            // and sent out.
            _nview.ClaimOwnership();
            var z = _nview.GetZDO();
            z.Set(KeyName, name);
            z.Set(KeyStyle, style.Serialize());
            Stamp();
            _previewName = null;            // the menu is leaving: the stored name and style take over
            _previewStyle = null;
            // Preview is cleared before forcing Refresh, otherwise Refresh would skip the redraw.
            _lastRev = uint.MaxValue;        // force the redraw on the next poll
            Refresh();
            ModLog.Info("PoolSign: saved '" + name + "' at " + transform.position.ToString("0.0") + " (pool " + PoolLabel() + ")");
            return SignName;
        }

        /// <summary>control characters out, whitespace trimmed, MaxName letters kept</summary>
        internal static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder();
            foreach (char c in name) if (!char.IsControl(c)) sb.Append(c);
            // Trimming happens before the cut, and the limit counts SignStyle letters rather than
            // chars, so a multi-char emoji counts once.
            var letters = SignStyle.SplitLetters(sb.ToString().Trim());
            if (letters.Count > MaxName) letters.RemoveRange(MaxName, letters.Count - MaxName);
            return string.Concat(letters.ToArray());
        }

        /// <summary>the loaded sign naming this pool, or null</summary>
        internal static PoolSign SignOn(LiquidVolume v)
        {
            if (v == null) return null;
            foreach (var s in Loaded)
            {
                if (s != null && s.Pool() == v) return s;
            }
            return null;
        }

        /// <summary>the nearest pool within PoolReach, or null if there is none</summary>
        internal LiquidVolume Pool()
        {
            // Can trigger a throttled pool search, which is why hover text and SignOn may raise
            // Generation.
            LookForPool();
            return _pool;
        }

        internal string PoolLabel()
        {
            var v = _pool;
            return v != null
                ? v.name + " (" + PoolFinder.LiquidName(v) + ") at " + v.transform.position.ToString("0.0") + (_poolDist > 0f ? ", " + _poolDist.ToString("0.0") + " m away" : ", under the sign")
                : "none within " + PoolReach.ToString() + " m";
        }

        public string GetHoverName()
        {
            return DrainTarPit.TextLocal.Loc.T("dtp_piece_sign");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>name, pool state and the use key that opens the sign's menu</summary>
        public string GetHoverText()
        {
            string id = string.IsNullOrEmpty(SignName) ? DrainTarPit.TextLocal.Loc.T("dtp_sign_unnamed") : "\"" + SignName + "\"";
            string pool = Pool() != null ? DrainTarPit.TextLocal.Loc.T("dtp_sign_pool_ok") : DrainTarPit.TextLocal.Loc.T("dtp_sign_pool_none");
            var s = id + "\n" + pool + "\n[<color=yellow><b>$KEY_Use</b></color>] " + DrainTarPit.TextLocal.Loc.T("dtp_sign_edit");
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!PoolSettings.On)
            {
                ModLog.Verbose("PoolSign: E ignored, [General] EnableAll is off");
                return false;
            }
            if (hold) return false;
            ModLog.Verbose("PoolSign: E on '" + SignName + "' by " + (user != null ? user.GetHoverName() : "?") + ", pool " + PoolLabel());
            return PoolSignMenu.Open(this) == 1;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
