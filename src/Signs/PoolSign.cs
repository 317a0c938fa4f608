/*
 * Names a pool with a shared sign. Each board looks within 5 m for a liquid volume, and the
 * board's owner writes that pool's key and liquid type into the sign's ZDO so every player gets
 * them. Once a second, Refresh reads the name and style back from the ZDO when its data revision
 * has changed, then draws them on the TextMeshPro text unless the editing menu is showing a
 * preview. PoolSignMenu keeps at most one window open: it forwards typed text to PoolSign.Preview,
 * calls PoolSign.Save on Save, and calls EndPreview when the window closes. All signs share Loaded
 * and Generation, and every load, unload, rename or pool find bumps Generation and asks PoolWater
 * for a refresh.
 */
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using WaterAndTarPools.Core;
using WaterAndTarPools.Ui;
using WaterAndTarPools.Visuals;

namespace WaterAndTarPools.Signs {
    /// <summary>
    /// A name board for one pool. The name and the look live in the sign's ZDO, so
    /// every player sees the same sign; each sign looks for the nearest liquid volume
    /// and carries that pool's key and liquid type on itself.
    /// E on the board opens the editing menu: while it is shown the board previews
    /// what is typed, and Save puts what is on screen on the board, for everybody.
    /// </summary>
    public class PoolSign : MonoBehaviour, Hoverable, Interactable {
        // name board, for anyone in the world to read (ZDO strings)
        internal const string KeyName = "DTP_signName"; // the written words, plain text
        internal const string KeyStyle = "DTP_signStyle"; // how it looks (serialized style)

        // what this board belongs to, written on the board itself: the pool key
        // and the liquid type of the pool it found (written by the owner in Stamp)
        internal const string KeyId = "DTP_signKey";
        internal const string KeyLiquid = "DTP_signLiquid";
        internal const int MaxName = 40; // letters kept on a board
        private const float PoolReach = PoolFinder.Reach; // how far from the board the pool is looked for

        // bumped when signs or pools change
        internal static int Generation;
        /// <summary>
        /// Holds every sign that had a ZDO at Awake, in load order, until its OnDestroy; SignOn and
        /// BrightnessChanged walk it and skip entries that compare equal to null.
        /// </summary>
        internal static readonly List<PoolSign> Loaded = new List<PoolSign>();
        private LiquidVolume _pool; // the liquid volume this sign names
        /// <summary>
        /// Stays -1 until the first search; PoolFinder.Find fills it, and PoolLabel treats any
        /// value not above 0 as a pool under the sign.
        /// </summary>
        private float _poolDist = -1f;
        /// <summary>
        /// Time.time before which LookForPool will not search again; starting at 0 lets the first
        /// call search at once.
        /// </summary>
        private float _nextPoolLook;
        private ZNetView _nview;
        private TMP_Text _text;
        /// <summary>
        /// Fallback autosize bounds; Awake replaces them with the text object's own values so Draw
        /// can hand the prefab's sizes to SignFonts.Apply.
        /// </summary>
        private float _defMin = 1f, _defMax = 8f;
        private TMP_FontAsset _defFont;
        /// <summary>
        /// A revision that is taken to be never seen, so the first Refresh always reads the ZDO.
        /// </summary>
        private uint _lastRev = uint.MaxValue;
        private readonly List<BoardMat> _board = new List<BoardMat>();
        /// <summary>
        /// A non-null _previewStyle is the flag that a preview is showing; Refresh and EndPreview
        /// test the style, not the name.
        /// </summary>
        private string _previewName; // the board while the menu has unsaved changes
        private SignStyle _previewStyle;
        private const int ItemsAccepted = 0;

        internal string SignName { get; private set; } = "";
        internal SignStyle Style { get; private set; } = new SignStyle();

        /// <summary>
        /// Every change to the set of signs or their links goes through here, so the counter and
        /// the pool refresh request never fall out of step.
        /// </summary>
        static void Changed(string why) {
            Generation++;
            PoolWater.RequestRefresh();
            ModLog.Verbose("PoolSign: " + why + " -> pools look for their sign again");
        }


        // this board's pool key ("" without a network object)
        internal string Id {
            get {
                // Goes through KeyOf, so before the owner has stamped a key this still yields the
                // position-based key that Stamp will later write.
                return _nview != null && _nview.GetZDO() != null ? KeyOf(_nview.GetZDO()) : "";
            }
        }


        // the pool key of a sign's ZDO: the stored key, or the position it will have
        // (written by the owner in Stamp)
        internal static string KeyOf(ZDO z) {
            if (RuleLog.IsOn()) ModLog.Every("PoolSign.KeyOf", 2, string.Format("PoolSign.KeyOf(z={0})", z));
            if (z == null) {
                if (RuleLog.IsOn()) ModLog.Every("PoolSign.KeyOf:41", 2, string.Format("PoolSign.KeyOf: returns \"\" (line 41) - inputs (z={0})", z));
                return "";
            }
            // A stored key always wins, so the board keeps its key once written; only an unstamped
            // board falls back to its position.
            string s = z.GetString(KeyId, "");
            // Same format that Stamp writes, so every player computes the same key for an
            // unstamped board at the same position.
            string r = s.Length > 0 ? s : PosKey(z.GetPosition());
            if (RuleLog.IsOn()) ModLog.Every("PoolSign.KeyOf:43", 2, "PoolSign.KeyOf: returns " + r + " (line 43)");
            return r;
        }


        static string PosKey(Vector3 p) {
            if (RuleLog.IsOn()) ModLog.Every("PoolSign.PosKey", 2, string.Format("PoolSign.PosKey(p={0})", p));
            CultureInfo c = CultureInfo.InvariantCulture;
            // Invariant culture keeps the dot separator on every machine; for example (12.34, 5,
            // -3.96) gives "p12.3_5.0_-4.0", one decimal each, rounded.
            string r = "p" + p.x.ToString("0.0", c) + "_" + p.y.ToString("0.0", c) + "_" + p.z.ToString("0.0", c);
            if (RuleLog.IsOn()) ModLog.Every("PoolSign.PosKey:50", 2, "PoolSign.PosKey: returns " + r + " (line 50)");
            return r;
        }


        // writes this board's pool key (from its position, once) and the liquid type
        // of the pool it found into its ZDO - owner only, the writes sync to every
        // player. Returns how many values were written.
        int Stamp() {
            // Only the owner may write the ZDO; other players get the values when they sync, and
            // here the result is 0.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) {
                if (RuleLog.IsOn()) ModLog.Every("PoolSign.Stamp:56", 2, string.Format("PoolSign.Stamp: returns 0 (line 56) - when _nview == null || !_nview.IsValid() || !_nview.IsOwner(): _nview={0}", _nview));
                return 0;
            }
            ZDO z = _nview.GetZDO();
            int r = 0;
            // An empty KeyId means the board was never stamped, so the key is fixed from the
            // current position and never recomputed after that.
            if (z.GetString(KeyId, "").Length == 0) { // the key, once per board
                z.Set(KeyId, PosKey(z.GetPosition()));
                r++;
                ModLog.Verbose("PoolSign: key " + z.GetString(KeyId, "") + " written for '" + SignName + "'");
            }
            string l = PoolFinder.LiquidName(_pool);
            // Writes only when a pool is linked and the stored liquid differs, so repeated calls
            // from Refresh and Save do not rewrite the same value.
            if (_pool != null && z.GetString(KeyLiquid, "") != l) {
                z.Set(KeyLiquid, l);
                r++;
                ModLog.Verbose("PoolSign: '" + SignName + "' names a " + l + " pool (written to the sign)");
            }
            return r;
        }


        // the liquid volume this sign belongs to, looked for near the board: checked every 2 s while there is none
        int LookForPool() {
            // A found pool is cached for good, but a destroyed Unity object compares equal to
            // null, which makes the search resume.
            if (_pool != null || Time.time < _nextPoolLook) {
                if (RuleLog.IsOn()) ModLog.Every("PoolSign.LookForPool:72", 2, string.Format("PoolSign.LookForPool: returns 0 (line 72) - when _pool != null || Time.time < _nextPoolLook: _pool={0}, Time.time={1}, _nextPoolLook={2}", _pool, Time.time, _nextPoolLook));
                return 0;
            }
            // The next allowed time is set before searching, so a failed search also waits 2 s
            // before trying again.
            _nextPoolLook = Time.time + 2f;
            LiquidVolume v = PoolFinder.Find(transform.position, PoolReach, out _poolDist);
            if (v == null) {
                if (RuleLog.IsOn()) ModLog.Every("PoolSign.LookForPool:75", 2, string.Format("PoolSign.LookForPool: returns 0 (line 75) - when v == null: v={0}", v));
                return 0;
            }
            _pool = v;
            ModLog.Verbose("PoolSign: '" + SignName + "' names " + PoolLabel());
            // Runs right after linking so the liquid type reaches the ZDO at once instead of
            // waiting for the next revision change.
            Stamp(); // carry this pool's key and liquid type on the board (owner; syncs to the other players)
            Changed("sign '" + SignName + "' found its pool");
            if (RuleLog.IsOn()) ModLog.Every("PoolSign.LookForPool:80", 2, "PoolSign.LookForPool: returns 1 (line 80), sign '" + SignName + "'");
            return 1;
        }

        void Awake() {
            _nview = GetComponent<ZNetView>();
            _text = GetComponentInChildren<TMP_Text>(true);
            if (_text != null) {
                // Captured before any style is applied, so a later style without its own font or
                // sizes can fall back to the prefab's.
                _defFont = _text.font;
                _defMin = _text.fontSizeMin;
                _defMax = _text.fontSizeMax;
                _text.richText = true; // the rendered name carries rich text tags
            }
            // A sign without a network object is not registered, not refreshed and does not
            // collect its board materials.
            if (_nview == null || _nview.GetZDO() == null) { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("PoolSign.Awake: returns (line 99) - when _nview == null || _nview.GetZDO() == null: _nview={0}", _nview)); return; }
            Loaded.Add(this);
            GrabBoard();
            Refresh();
            Changed("sign loaded");
            // Also drives the pool search, because Refresh calls LookForPool before its revision
            // check.
            InvokeRepeating("Refresh", 1f, 1f); // cheap: one revision compare per board per second
            ModLog.Verbose("PoolSign: loaded at " + transform.position.ToString("0.0") + ", name '" + SignName + "', text object " + (_text != null ? "found" : "MISSING"));
        }

        void OnDestroy() {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolSign.OnDestroy: sign '" + SignName + "' unloading");
            foreach (BoardMat b in _board) {
                // the material instances made by GrabBoard (Renderer.materials) belong to this sign
                if (b.Mat != null) Destroy(b.Mat);
            }
            // Remove succeeds only for signs that Awake registered, so unregistered signs never
            // report an unload.
            if (Loaded.Remove(this)) Changed("sign unloaded");
        }

        // the material instances behind the board with their original colours, so the
        // brightness setting is always applied from the original (never compounded)
        struct BoardMat { public Material Mat; public Color Orig; }


        // collects the board's materials; the post is skipped by name ('post')
        void GrabBoard() {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolSign.GrabBoard: sign '" + SignName + "'");
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true)) {
                // Skips renderers whose parent name or own name starts with "post", leaving only
                // the board parts.
                if (r.transform.parent != null && r.transform.parent.name.StartsWith("post")) continue;
                if (r.name.StartsWith("post")) continue;
                foreach (Material m in r.materials) {
                    // Materials without a _Color property cannot be tinted and are left out.
                    if (m == null || !m.HasProperty("_Color")) continue;
                    _board.Add(new BoardMat { Mat = m, Orig = m.color });
                }
            }
            // Runs once here, and GrabBoard itself is called only from Awake; collecting again
            // would add every material a second time.
            Brighten();
        }


        // tints the board materials by the board brightness setting, starting from
        // their original colours (brightness 1.0 when the setting is missing)
        void Brighten() {
            // Example: an original colour of (0.5, 0.4, 0.3, 1) with f = 1.2 becomes (0.6, 0.48,
            // 0.36, 1), and alpha is never scaled.
            float f = ModSettings.SignBoardBrightness != null ? ModSettings.SignBoardBrightness.Value : 1f;
            foreach (BoardMat b in _board) {
                // Mat is a reference, so setting its colour through the read-only loop variable
                // still reaches the real material.
                b.Mat.color = new Color(b.Orig.r * f, b.Orig.g * f, b.Orig.b * f, b.Orig.a);
            }
            ModLog.Verbose("PoolSign: board x" + f.ToString("0.00") + " (" + _board.Count + " material(s)), text x" + (ModSettings.SignTextBrightness != null ? ModSettings.SignTextBrightness.Value.ToString("0.00") : "1"));
        }


        // re-applies the board brightness and redraws the text of every loaded sign
        internal static int BrightnessChanged() {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolSign.BrightnessChanged: loaded signs=" + Loaded.Count);
            foreach (PoolSign s in Loaded) {
                if (s == null) continue;
                s.Brighten();
                // Redraws the preview when the menu has one, otherwise the stored sign, so a
                // brightness change does not throw away unsaved edits.
                s.Draw(s._previewName ?? s.SignName, s._previewStyle ?? s.Style);
            }
            if (RuleLog.IsOn()) ModLog.Verbose("BoardMat.BrightnessChanged: returns " + Loaded.Count + " (line 145)");
            // The count includes entries skipped as null.
            return Loaded.Count;
        }


        // picks up the name and the look from the sign's ZDO when its revision changed
        // (every copy of this board sees the same saved sign)
        void Refresh() {
            if (_nview == null || !_nview.IsValid()) { if (RuleLog.IsOn()) ModLog.Every("BoardMat.Refresh:151", 2, string.Format("BoardMat.Refresh: returns (line 151) - when _nview == null || !_nview.IsValid(): _nview={0}", _nview)); return; }
            // The search runs on every tick before the revision check, so an unlinked sign keeps
            // trying even when its ZDO never changes.
            LookForPool();
            ZDO z = _nview.GetZDO();
            // An unchanged revision means no name or style write has reached this copy, so nothing
            // is read or redrawn.
            if (z.DataRevision == _lastRev) { if (RuleLog.IsOn()) ModLog.Every("BoardMat.Refresh:154", 2, string.Format("BoardMat.Refresh: returns (line 154) - when zdo.DataRevision == _lastRev: zdo.DataRevision={0}, _lastRev={1}", z.DataRevision, _lastRev)); return; }
            _lastRev = z.DataRevision;
            string old = SignName;
            SignName = z.GetString(KeyName, "");
            // Only a real rename bumps Generation; a style-only change leaves it alone.
            if (old != SignName) Changed("sign renamed '" + old + "' -> '" + SignName + "'");
            var problems = new List<string>();
            // Parse collects its problems in the list instead of failing, and those problems are
            // logged only while RuleLog is on.
            Style = SignStyle.Parse(z.GetString(KeyStyle, ""), problems);
            if (problems.Count > 0 && RuleLog.IsOn()) ModLog.Warn("PoolSign '" + SignName + "': style read with problems: " + string.Join("; ", problems));
            if (_previewStyle == null) Draw(SignName, Style); // an open menu keeps its own preview untouched
            // Lets the owner add a missing key or liquid type whenever a revision change arrives.
            Stamp();
            ModLog.Verbose("PoolSign: '" + SignName + "' updated from the world (revision " + _lastRev + ", style " + Style + ")");
        }


        void Draw(string name, SignStyle style) {
            if (_text == null) { if (RuleLog.IsOn()) ModLog.Every("BoardMat.Draw:169", 2, string.Format("BoardMat.Draw: returns (line 169) - inputs (name={0}, style={1})", name, style)); return; }
            // SignFonts.Apply sets the font and autosize bounds from the style, falls back to the
            // captured defaults, and returns a label used only for logging.
            string font = SignFonts.Apply(_text, style, _defFont, _defMin, _defMax);
            _text.text = style.Render(name, SignFonts.EmojiFont);
            ModLog.Verbose("PoolSign: drawn '" + name + "' (" + font + ")");
        }


        // the menu shows the board as the player has it so far, without saving
        internal void Preview(string name, SignStyle style) {
            _previewName = name;
            // Cloned so later changes the caller makes to its own style object do not alter the
            // shown preview behind the menu's back.
            _previewStyle = style.Clone();
            Draw(_previewName, _previewStyle);
        }


        // the menu closed - the board shows what is stored
        internal void EndPreview() {
            // With no preview showing there is nothing to restore, so the board is not redrawn.
            if (_previewStyle == null) { if (RuleLog.IsOn()) ModLog.Every("BoardMat.EndPreview:180", 2, string.Format("BoardMat.EndPreview: returns (line 180) - when _previewStyle == null: _previewStyle={0}", _previewStyle)); return; }
            _previewName = null;
            _previewStyle = null;
            Draw(SignName, Style);
            ModLog.Verbose("PoolSign: preview ended, '" + SignName + "' shown as stored");
        }


        // saves a name and a look into the sign's ZDO; what is on screen is what is put
        // in the world (it travels and saves with the world)
        internal string Save(string name, SignStyle style) {
            // Cleaned first, so the ZDO only ever holds the trimmed text of at most 40 letters
            // that Clean returns.
            name = Clean(name);
            if (_nview == null || !_nview.IsValid()) {
                ModLog.Warn("PoolSign.Save: save of '" + name + "' refused, the sign has no network object (view present=" + (_nview != null) + "), it keeps '" + SignName + "'");
                return SignName; // nothing saved; the board keeps its old name and look
            }
            _nview.ClaimOwnership(); // only the owner writes the ZDO
            ZDO z = _nview.GetZDO();
            z.Set(KeyName, name);
            z.Set(KeyStyle, style.Serialize());
            // Ownership was just claimed, so Stamp's owner check passes and any missing key or
            // liquid type is written along with the name.
            Stamp();
            // The preview is cleared before Refresh because Refresh draws only when no preview
            // style is set.
            _previewName = null;
            _previewStyle = null;
            _lastRev = uint.MaxValue; // force the re-read
            Refresh();
            ModLog.Info("PoolSign: saved '" + name + "' at " + transform.position.ToString("0.0") + " (pool " + PoolLabel() + ")");
            // Returns the name as Refresh read it back, which is the cleaned name rather than the
            // raw input.
            return SignName;
        }


        // what is kept on a board: the words (emoji allowed), without control characters, space around them, at most 40 letters
        internal static string Clean(string name) {
            if (RuleLog.IsOn()) ModLog.Every("BoardMat.Clean", 2, "BoardMat.Clean(name=" + name + ")");
            // Null and empty input both become "", which Save stores as an unnamed board.
            if (string.IsNullOrEmpty(name)) { if (RuleLog.IsOn()) ModLog.Every("BoardMat.Clean:207", 2, "BoardMat.Clean: returns \"\" (line 207) - inputs (name=" + name + ")"); return ""; }
            StringBuilder kept = new StringBuilder();
            for (int i = 0; i < name.Length; i++) {
                char c = name[i];
                // Control characters such as tabs and line breaks are dropped before trimming, so
                // "\tAb c \n" ends up as "Ab c".
                if (!char.IsControl(c)) kept.Append(c);
            }
            // Counts in the units SignStyle.SplitLetters returns, so the cut at MaxName falls
            // between whole units rather than between chars.
            List<string> letters = SignStyle.SplitLetters(kept.ToString().Trim());
            // For 45 units, RemoveRange(40, 5) keeps the first 40.
            if (letters.Count > MaxName) letters.RemoveRange(MaxName, letters.Count - MaxName);
            string r = string.Concat(letters);
            if (RuleLog.IsOn()) ModLog.Every("BoardMat.Clean:212", 2, "BoardMat.Clean: returns " + r + " (line 212)");
            return r;
        }


        // the board of a liquid volume, or null when that pool has no sign (yet)
        internal static PoolSign SignOn(LiquidVolume v) {
            if (RuleLog.IsOn()) ModLog.Verbose("BoardMat.SignOn(v=" + v + ")");
            if (v == null) { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("BoardMat.SignOn: returns null (line 219) - inputs (v={0})", v)); return null; }
            // A linear scan that returns the first loaded sign linked to v; because Pool() is
            // called on each sign, the scan can start pool searches.
            foreach (PoolSign s in Loaded) if (s != null && s.Pool() == v) { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("BoardMat.SignOn: returns {0} (line 220)", s)); return s; }
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("BoardMat.SignOn: returns null (line 221) - inputs (v={0})", v));
            return null;
        }


        internal LiquidVolume Pool() {
            // Lets callers start a throttled search; the result is null until a pool within 5 m
            // has been found.
            LookForPool();
            return _pool;
        }


        // describes the linked pool and where it is
        internal string PoolLabel() {
            if (RuleLog.IsOn()) ModLog.Every("BoardMat.PoolLabel", 2, string.Format("PoolSign.PoolLabel: pool known={0}", _pool != null));
            LiquidVolume v = _pool;
            // Reads _pool without searching, so it shows "none" until a search has linked a pool.
            string r = v == null
                ? "none within " + PoolReach.ToString() + " m"
                : v.name + " (" + PoolFinder.LiquidName(v) + ") at " + v.transform.position.ToString("0.0") + (_poolDist > 0 ? ", " + _poolDist.ToString("0.0") + " m away" : ", under the sign");
            if (RuleLog.IsOn()) ModLog.Every("BoardMat.PoolLabel:231", 2, "BoardMat.PoolLabel: returns " + r + " (line 231)");
            return r;
        }


        // Hoverable / Interactable
        public string GetHoverName() {
            return Loc.T("wtp_piece_sign");
        }
        public float GetHoverOffset() { return 0f; }


        public string GetHoverText() {
            if (RuleLog.IsOn()) ModLog.Verbose("PoolSign.GetHoverText: sign '" + SignName + "'");
            string n = string.IsNullOrEmpty(SignName) ? Loc.T("wtp_sign_unnamed") : "\"" + SignName + "\"";
            // Goes through Pool(), so hovering also gives an unlinked sign a chance to search.
            string p = Pool() != null ? Loc.T("wtp_sign_pool_ok") : Loc.T("wtp_sign_pool_none");
            string t = n + "\n" + p + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("wtp_sign_edit");
            // Localize replaces $KEY_Use with the bound key; without a Localization instance the
            // raw text is shown.
            string h = Localization.instance != null ? Localization.instance.Localize(t) : t;
            if (RuleLog.IsOn()) ModLog.Verbose("BoardMat.GetHoverText: returns " + h + " (line 244)");
            return h;
        }


        public bool Interact(Humanoid user, bool hold, bool alt) {
            int opened = 0;
            // With the mod disabled the press is ignored and reported as not handled.
            if (!ModSettings.PoolsOn) { // [General] Enable Mod off: signs cannot be edited
                ModLog.Verbose("PoolSign.Interact: E ignored, [General] Enable Mod is off, returns " + (opened == 1));
                return opened == 1;
            }
            // Only a press opens the menu; holding the key does nothing, and the result is true
            // only when Open returned 1.
            if (!hold) {
                ModLog.Verbose("PoolSign: E on '" + SignName + "' by " + (user != null ? user.GetHoverName() : "?") + ", pool " + PoolLabel());
                opened = PoolSignMenu.Open(this);
            }
            bool r = opened == 1;
            if (RuleLog.IsOn()) ModLog.Verbose("BoardMat.Interact: returns " + r + " (line 257)");
            return r;
        }


        public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
            // Because ItemsAccepted is 0, this returns false for every item, null or not.
            return item != null && ItemsAccepted != 0;
        }
    }


    /// <summary>
    /// The in-game menu for a pool sign, shown in a hub window: the name, the look,
    /// Save and the preferred style. While it is open the board shows what is being
    /// typed (preview); it closes when the sign is gone or the player walks away.
    /// </summary>
    internal sealed class PoolSignMenu : ISignMenuHost {
        private const string WindowId = "poolsign";
        /// <summary>
        /// The menu closes when the local player is more than 6 m from the sign, measured in Tick.
        /// </summary>
        private const float MaxDistance = 6f;
        /// <summary>
        /// The one open menu shared by all signs; Open replaces it and Closed clears it.
        /// </summary>
        private static PoolSignMenu _open;
        private readonly PoolSign _sign;
        private SignMenuView _view;
        private KyWindow _window;

        internal static bool IsOpen {
            get { return _open != null; }
        }


        // closes the open menu, if any
        internal static int Shut(string why) {
            if (RuleLog.IsOn()) ModLog.Every("PoolSignMenu.Shut", 2, "PoolSignMenu.Shut(why=" + why + ")");
            // With no open menu, nothing is closed and the result is 0.
            if (_open == null) { if (RuleLog.IsOn()) ModLog.Every("PoolSignMenu.Shut:37", 2, "PoolSignMenu.Shut: returns 0 (line 37) - inputs (why=" + why + ")"); return 0; }
            _open.Close(why);
            if (RuleLog.IsOn()) ModLog.Every("PoolSignMenu.Shut:39", 2, "PoolSignMenu.Shut: returns 1 (line 39) - inputs (why=" + why + ")");
            return 1;
        }


        internal static int Open(PoolSign sign) {
            if (sign == null) { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("PoolSignMenu.Open: returns 0 (line 45) - inputs (sign={0})", sign)); return 0; }
            // The previous menu is closed first, so two signs never show previews at the same
            // time.
            if (_open != null) _open.Close("another sign opened");
            var m = new PoolSignMenu(sign);
            m._view = new SignMenuView(m, sign.SignName, sign.Style);
            // The close callback captures m, so the window's own close still ends that menu's
            // preview and clears _open.
            m._window = KyUi.Open("com.velvemex.WaterAndTarPools", WindowId, m._view.Window, delegate { m.Closed(); });
            // When no window opens, _open is not set and the sign never got a preview, so nothing
            // needs undoing.
            if (m._window == null) {
                ModLog.Warn("PoolSignMenu.Open: the window for '" + sign.SignName + "' could not be opened (UI not available), returns 0");
                return 0;
            }
            _open = m;
            ModLog.Verbose("PoolSignMenu: opened for '" + sign.SignName + "' (pool " + sign.PoolLabel() + ")");
            return 1;
        }


        // called every frame: close when the open sign is gone or the player walked away
        internal static void Tick() {
            if (RuleLog.IsOn()) ModLog.Every("PoolSignMenu.Tick", 2, string.Format("PoolSignMenu.Tick: menu open={0}", _open != null));
            PoolSignMenu m = _open;
            if (m == null) { if (RuleLog.IsOn()) ModLog.Every("PoolSignMenu.Tick:61", 2, string.Format("PoolSignMenu.Tick: returns (line 61) - when m == null: m={0}", m)); return; }
            // A destroyed sign compares equal to null under Unity, which closes the menu.
            if (m._sign == null) {
                m.Close("the sign was removed");
                if (RuleLog.IsOn()) ModLog.Every("PoolSignMenu.Tick:62", 2, string.Format("PoolSignMenu.Tick: returns (line 62) - when m._sign == null: m._sign={0}", m._sign));
                return;
            }
            Player p = Player.m_localPlayer;
            // A missing local player also closes the menu, for example while no player is spawned.
            if (p == null || Vector3.Distance(p.transform.position, m._sign.transform.position) > MaxDistance) m.Close("walked away / no player");
        }


        private PoolSignMenu(PoolSign sign) { _sign = sign; }
        // --- ISignMenuHost: the words and the rules SignMenuView holds the state for ---
        public string T(string key, params string[] args) { return Loc.T(key, args); }
        public IList<string> Fonts { get { return SignFonts.All(); } }
        public int MaxLetters { get { return PoolSign.MaxName; } }

        public void Preview(string name, SignStyle style) {
            if (_sign != null) _sign.Preview(name, style);
        }
        public int SavePreferred(SignStyle style) { return SignPrefs.Save(style); }
        public SignStyle LoadPreferred() { return SignPrefs.Load(); }
        public void Save(string name, SignStyle style) {
            // If the sign is gone, nothing is saved and the menu just closes.
            if (_sign == null) { Close("sign gone before save"); if (RuleLog.IsOn()) ModLog.Every("PoolSignMenu.Save:77", 2, string.Format("PoolSignMenu.Save: returns (line 77) - inputs (name={0}, style={1})", name, style)); return; }
            string saved = _sign.Save(name, style);
            ModLog.Verbose("PoolSignMenu: saved as '" + saved + "'");
            // Save has already cleared the sign's preview, so the EndPreview that Closed calls
            // returns without redrawing.
            Close("saved");
        }


        // closes the window (which then calls Closed), or cleans up directly without one
        public void Close(string why) {
            // With a window, cleanup happens in the close callback; without one, Closed is called
            // directly so the preview still ends.
            if (_window != null) _window.Close();
            else Closed();
            ModLog.Verbose("PoolSignMenu: closed (" + why + ")");
        }


        // called by the window when it closes
        private void Closed() {
            if (RuleLog.IsOn()) ModLog.Every("PoolSignMenu.Closed", 2, string.Format("PoolSignMenu.Closed: sign present={0}", _sign != null));
            // Puts the stored name and look back on the board, dropping unsaved edits.
            if (_sign != null) _sign.EndPreview();
            _view = null;
            _window = null;
            // Clears _open only when it still points to this menu, so a late close of an older
            // menu cannot clear a newer one.
            if (_open == this) _open = null;
        }
    }
}
