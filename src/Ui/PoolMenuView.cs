using System;
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace WaterAndTarPools.Ui
{
    /// <summary>
    /// One pool card's data (PoolMenuEntry).
    /// </summary>
    public sealed class PoolMenuEntry
    {
        /// <summary>Its id, passed back when its style is set.</summary>
        public string Id = "";
        /// <summary>
        /// Its world position.
        /// </summary>
        public Vector3 Pos;
        /// <summary>
        /// Its sign text.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// Its stored style key ("" = no style set).
        /// </summary>
        public string Style = "";
        /// <summary>True for a tar pool (its style cannot be chosen).</summary>
        public bool Tar;

        /// <summary>
        /// The portal name ("" when the portal has none).
        /// </summary>
        public string Portal = "";
        /// <summary>
        /// The portal distance, -1 when the pool has no portal.
        /// </summary>
        public float PortalDistance = -1f;
        /// <summary>
        /// The viewer's own style for this pool ("" = none set).
        /// </summary>
        public string MyStyle = "";
    }

    /// <summary>The pools window: the world style and one card per pool,
    /// built from the data and commands of an IPoolMenuHost.</summary>
    public sealed class PoolMenuView
    {
        private readonly IPoolMenuHost _host;

        /// <summary>The root element for the caller to add to its screen.</summary>
        public readonly VisualElement Window;

        private readonly VisualElement _content;

        /// <summary>
        /// Builds the window and fills it from the host's data.
        /// </summary>
        /// <param name="host">Its data source and command surface.</param>
        public PoolMenuView(IPoolMenuHost host)
        {
            _host = host;
            // The close label takes the menu key so the window shows how to close it.
            Window = UiKit.Window(_host.T("dtp_ui_pools_title"), _host.T("dtp_ui_pools_close", _host.MenuKey),
                delegate { _host.Close("X"); }, out var scroll);
            // Cards and headings go into the scroll view's content, not the window itself, so they
            // scroll.
            _content = scroll.Content;
            Rebuild();
        }

        /// <summary>Re-fills the content from the host's CURRENT data.</summary>
        public void Rebuild()
        {
            // Clearing first lets Rebuild be called again without doubling cards.
            _content.Clear();
            BuildWorld();
            BuildList();
            UiLog.Verbose("PoolMenuView: built (" + _host.Pools.Count + " pool(s), admin " + _host.IsAdmin + ", world style '" + _host.WorldStyle + "', waiting " + _host.Waiting + ")");
        }

        private string StyleName(string s)
        {
            if (s.Length != 0)
            {
                // Style keys are lower-cased to build the text key, so a key must match in any
                // case.
                return _host.T("dtp_ui_style_" + s.ToLowerInvariant());
            }
            return _host.T("dtp_ui_style_notset");
        }

        private void BuildWorld()
        {
            _content.Add(UiControls.Heading(_host.T("dtp_ui_world_style")));
            if (_host.IsAdmin)
            {
                // The leading "" lets the admin choose no world style, shown as the not-set text.
                List<string> options = new List<string> { "" };
                options.AddRange(_host.Styles);
                _content.Add(UiControls.Row(_host.T("dtp_ui_world_style_all"), UiControls.Dropdown(options, _host.WorldStyle, StyleName, delegate(string s)
                {
                    _host.SetWorldStyle(s);
                })));
                _content.Add(UiControls.Note(_host.T("dtp_ui_world_style_note")));
            }
            else
            {
                // Non-admins see only a label, so no SetWorldStyle call is offered to them.
                _content.Add(UiControls.Row(_host.T("dtp_ui_world_style_all"), UiKit.Label(StyleName(_host.WorldStyle), 22f, UiKit.Gold, false)));
                _content.Add(UiControls.Note(_host.T("dtp_ui_world_style_admin_only")));
            }
        }

        private void BuildList()
        {
            _content.Add(UiControls.Heading(_host.T("dtp_ui_pools")));
            VisualElement countLine = UiControls.Line(
                UiKit.Label(_host.T("dtp_ui_pools_count", _host.Pools.Count.ToString()), 22f, UiKit.Text, false),
                UiControls.Button(_host.T("dtp_ui_refresh"), _host.Refresh, false));
            countLine.style.justifyContent = Justify.SpaceBetween;
            _content.Add(countLine);
            _content.Add(UiControls.Note(_host.T("dtp_ui_pools_note")));
            // While waiting, an empty list shows loading text instead of the empty-list note.
            if (_host.Waiting && _host.Pools.Count == 0)
            {
                _content.Add(UiControls.Note(_host.T("dtp_ui_pools_loading")));
                return;
            }
            if (_host.Pools.Count == 0)
            {
                _content.Add(UiControls.Note(_host.T("dtp_ui_pools_none")));
                return;
            }
            foreach (PoolMenuEntry pool in _host.Pools)
            {
                _content.Add(Card(pool));
            }
        }

        private VisualElement Card(PoolMenuEntry p)
        {
            VisualElement card = new VisualElement();
            card.style.flexShrink = 0f;
            card.style.backgroundColor = UiKit.PanelLight;
            UiKit.Borders(card, 1f, UiKit.Border);
            UiKit.Radius(card, 6f);
            UiKit.Pad(card, 10f, 14f);
            card.style.marginTop = 8f;
            // The card title uses the pool's stored style, not the viewer's own one.
            Label title = new Label(Signs.SignStyle.Parse(p.Style, null).RenderForUi(p.Name));
            title.enableRichText = true;
            title.style.fontSize = 28f;
            title.style.flexShrink = 0f;
            title.style.whiteSpace = WhiteSpace.Normal;
            card.Add(title);
            // The position is shown as x, z, then y, so the height comes last.
            card.Add(Info(_host.T("dtp_ui_pool_pos", p.Pos.x.ToString("0"), p.Pos.z.ToString("0"), p.Pos.y.ToString("0"))));
            // A negative distance means no portal; a portal with an empty name shows the unnamed
            // text.
            card.Add(Info(p.PortalDistance < 0f ? _host.T("dtp_ui_pool_noportal") : _host.T("dtp_ui_pool_portal", (p.Portal.Length > 0) ? p.Portal : _host.T("dtp_ui_pool_portal_unnamed"), p.PortalDistance.ToString("0"))));
            List<string> options = new List<string> { "" };
            options.AddRange(_host.Styles);
            string overrideLabel = _host.T("dtp_ui_style_default", StyleName(_host.DefaultStyle));
            // The id is copied to a local so the drop-down callback sends this card's id.
            string id = p.Id;
            // For a tar pool every option shows the tar text, and "" shows the default style's
            // name.
            Button button = UiControls.Dropdown(options, p.MyStyle, (string s) => p.Tar ? _host.T("dtp_ui_tar_pool") : (s.Length == 0) ? overrideLabel : StyleName(s), delegate(string s)
            {
                _host.SetPoolStyle(id, s);
            });
            if (p.Tar)
            {
                // Disabled rather than hidden so tar pools keep the same card layout as water
                // pools.
                button.SetEnabled(false);
                button.style.opacity = 0.5f;
            }
            card.Add(UiControls.Row(_host.T("dtp_ui_my_style"), button));
            UiLog.Verbose("PoolMenuView: card '" + p.Name + "' (" + (p.Tar ? "tar, style drop-down disabled" : "water, my style '" + p.MyStyle + "'") + ")");
            return card;
        }

        private static Label Info(string text)
        {
            Label label = UiKit.Label(text, 18f, UiKit.TextDim, false);
            label.style.flexShrink = 0f;
            label.style.marginTop = 2f;
            return label;
        }
    }
}
