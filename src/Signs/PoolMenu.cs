/*
 * Builds the "Pools" page of the K menu from the pool list that PoolRegistry last received, and
 * sends PoolRegistry requests when the tab is shown or refreshed. Build reads
 * PoolRegistry.Received, PoolRegistry.Version and RequestedAt plus the style settings in
 * PoolStyles, then lays out a world style section and a table of pools. Admin choices go to the
 * server through PoolRegistry.SetWorldStyle and trigger a delayed redraw. Per-pool choices are
 * stored locally through PoolStyles.SetMine. Register must run before the tab can be shown, and
 * Unregister detaches only the TabShown handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DrainTarPit;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Signs
{
    /// <summary>
    /// "Pools" tab on the K menu. Everyone sees the list of named pools and where they are (position plus distance from the
    /// nearest teleport portal). Admins can also set the world water style. Each player picks a water style per pool for this
    /// client. The menu shows the pool list last received from the server and requests a new one when the tab is shown.
    /// </summary>
    internal static class PoolMenu
    {
        /// <summary>
        /// The same id is used to add the page and to recognise it in TabShown, so both must stay
        /// equal.
        /// </summary>
        internal const string TabId = "pools";

        /// <summary>
        /// Adds the page with Build as its builder and subscribes to TabShown, so each show of this
        /// tab sends a fresh list request.
        /// </summary>
        internal static void Register()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("PoolMenu.Register: tab " + TabId + " of com.velvemex.WaterAndTarPools"); }
            KyHub.AddPage("com.velvemex.WaterAndTarPools", TabId, Loc.T("wtp_ui_pools_title"), Build, 0, 2);
            KyHub.TabShown += OnTabShown;
        }

        internal static void Unregister()
        {
            KyHub.TabShown -= OnTabShown;
        }

        /// <summary>
        /// TabShown fires for every mod's tabs, so anything other than this mod's guid and this tab
        /// id is ignored.
        /// </summary>
        private static void OnTabShown(string modGuid, string id)
        {
            if (modGuid != "com.velvemex.WaterAndTarPools" || id != TabId)
            {
                if (RuleLog.IsOn()) { ModLog.Verbose("PoolMenu.OnTabShown: returns (line 36) - inputs (modGuid=" + modGuid + ", id=" + id + ")"); }
                return;
            }

            // The answer arrives later through PoolRegistry's list RPC, and the page picks it up
            // on its next build; sent is 0 while the RPCs are not registered yet.
            int sent = PoolRegistry.Request();
            ModLog.Verbose("PoolMenu: tab shown, list request sent: " + sent + " (world style '" + WorldStyle + "', admin " + IsAdmin + ")");
        }

        /// <summary>
        /// False when there is no network instance, so the admin controls stay hidden outside a
        /// session.
        /// </summary>
        private static bool IsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        /// <summary>
        /// An empty string stands for "no world style", which StyleName shows as not set and the
        /// admin dropdown maps to its empty entry.
        /// </summary>
        private static string WorldStyle => PoolStyles.World()?.ToString() ?? "";

        private static string DefaultStyle => PoolStyles.Default.ToString();

        /// <summary>
        /// The enum names, in declaration order, are both the stored dropdown values and the
        /// suffixes of the localization keys built in StyleName.
        /// </summary>
        private static string[] Styles => Enum.GetNames(typeof(WaterStyleOption));

        /// <summary>
        /// True only before the first list arrives and within 10 s of the last request: asked at
        /// 100.0 s with Version 0, it is true at 105 s and false at 111 s. Since RequestedAt starts
        /// at -100, it is false if nothing was ever requested.
        /// </summary>
        private static bool Waiting => PoolRegistry.Version == 0 && Time.unscaledTime - PoolRegistry.RequestedAt < 10f;

        private static string StyleName(string s)
        {
            // An empty name gives the "not set" text; any other name is lowercased into a key, so
            // "Foo" reads "wtp_ui_style_foo".
            return s.Length == 0 ? Loc.T("wtp_ui_style_notset") : Loc.T("wtp_ui_style_" + s.ToLowerInvariant());
        }

        /// <summary>
        /// Dropdown entries: the optional empty entry first, then the water styles by their enum names (the value stored is the
        /// name itself; <see cref="SetPoolStyle"/> parses it).
        /// </summary>
        private static IList<KyChoice> Choices(bool withEmpty, string emptyText)
        {
            if (RuleLog.IsOn()) { ModLog.Every("PoolMenu.Choices", 2, "PoolMenu.Choices(withEmpty=" + withEmpty + ", emptyText=" + emptyText + ")"); }
            var list = new List<KyChoice>();
            if (withEmpty) { list.Add(new KyChoice("", emptyText)); }
            foreach (string s in Styles) { list.Add(new KyChoice(s, StyleName(s))); }
            if (RuleLog.IsOn()) { ModLog.Every("PoolMenu.Choices:55", 2, "PoolMenu.Choices: returns " + list + " (line 55)"); }
            return list;
        }

        /// <summary>
        /// Builds a new page on every call: a world style section, then a pools section whose table
        /// has one row per received pool.
        /// </summary>
        private static KyPage Build()
        {
            var page = new KyPage();
            List<PoolRegistry.Entry> pools = PoolRegistry.Received;

            var sb = new StringBuilder();
            // State collects every value the page depends on (version, world style, admin flag,
            // waiting flag, and each pool's id, name, style and personal choice), so two builds
            // from the same data yield the same string.
            sb.Append(PoolRegistry.Version).Append('|').Append(WorldStyle).Append('|').Append(IsAdmin).Append('|')
                .Append(Waiting).Append('|').Append(pools.Count);
            foreach (PoolRegistry.Entry p in pools)
            {
                WaterStyleOption? mine = PoolStyles.MineFor(p.Id);
                sb.Append('|').Append(p.Id).Append(':').Append(p.Name).Append(':').Append(p.Style).Append(':').Append(mine.HasValue ? mine.Value.ToString() : "");
            }
            page.State = sb.ToString();
            _shownVersion = PoolRegistry.Version;

            KySection styleSection = page.Section(Loc.T("wtp_ui_world_style"));
            // Admins get an editable dropdown whose empty entry clears the world style; everyone
            // else sees the current value read-only.
            if (IsAdmin)
            {
                styleSection.Choice(Loc.T("wtp_ui_world_style_all"), Choices(true, StyleName("")), WorldStyle, SetWorldStyle);
                styleSection.Note(Loc.T("wtp_ui_world_style_note"));
            }
            else
            {
                styleSection.Value(Loc.T("wtp_ui_world_style_all"), StyleName(WorldStyle), "");
                styleSection.Note(Loc.T("wtp_ui_world_style_admin_only"));
            }

            KySection section = page.Section(Loc.T("wtp_ui_pools"));
            section.Value(Loc.T("wtp_ui_pools_count", pools.Count.ToString()), "", "");
            section.Button(Loc.T("wtp_ui_refresh"), Refresh);
            section.Note(Loc.T("wtp_ui_pools_note"));

            // Waiting is checked first, so an empty list shows "loading" until a reply arrives or
            // 10 s pass, and only then "no pools".
            if (Waiting && pools.Count == 0)
            {
                section.Note(Loc.T("wtp_ui_pools_loading"));
                if (RuleLog.IsOn()) { ModLog.Every("PoolMenu.Build:85", 2, "PoolMenu.Build: returns " + page + " (line 85)"); }
                return page;
            }
            if (pools.Count == 0)
            {
                section.Note(Loc.T("wtp_ui_pools_none"));
                if (RuleLog.IsOn()) { ModLog.Every("PoolMenu.Build:86", 2, "PoolMenu.Build: returns " + page + " (line 86)"); }
                return page;
            }

            var rows = new List<IList<KyCell>>();
            // The empty entry of each pool dropdown names the default style, because choosing it
            // removes the personal choice.
            string useDefault = Loc.T("wtp_ui_style_default", StyleName(DefaultStyle));
            foreach (PoolRegistry.Entry p in pools)
            {
                // Held in a local so each row's dropdown callback captures its own pool id.
                string id = p.Id;
                WaterStyleOption? mine = PoolStyles.MineFor(id);
                string mineName = mine.HasValue ? mine.Value.ToString() : "";
                var row = new List<KyCell>
                {
                    KyCell.Rich(SignStyle.Parse(p.Style, null).RenderForUi(p.Name)),
                    KyCell.Label(Loc.T("wtp_ui_pool_pos", p.Pos.x.ToString("0"), p.Pos.z.ToString("0"), p.Pos.y.ToString("0"))),
                    KyCell.Label(p.PortalDistance < 0 ? Loc.T("wtp_ui_pool_noportal")
                        : Loc.T("wtp_ui_pool_portal", p.Portal.Length > 0 ? p.Portal : Loc.T("wtp_ui_pool_portal_unnamed"), p.PortalDistance.ToString("0"))),
                };
                // Tar pools get a fixed label instead of a style dropdown, so no personal style
                // can be picked for them.
                if (p.Liquid == "tar") { row.Add(KyCell.Label(Loc.T("wtp_ui_tar_pool"))); }
                else { row.Add(KyCell.Drop(Choices(true, useDefault), mineName, s => SetPoolStyle(id, s))); }
                rows.Add(row);
            }

            section.Table(new[] { Loc.T("wtp_ui_name"), Loc.T("wtp_ui_col_position"), Loc.T("wtp_ui_col_portal"), Loc.T("wtp_ui_my_style") }, rows);

            ModLog.Verbose("PoolMenu: page built (" + pools.Count + " pool(s), admin " + IsAdmin + ", world style '" + WorldStyle + "', waiting " + Waiting + ")");
            return page;
        }

        /// <summary>Builds the page and says what is in it, for the in-game checker and for tests.</summary>
        internal static string DescribeForTest()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"PoolMenu.DescribeForTest: pools received={PoolRegistry.Received.Count}"); }
            // Runs the full Build, with the same side effects as a real draw, and reports only
            // counts.
            KyPage page = Build();
            string result = "pools: " + PoolRegistry.Received.Count + " pool(s), " + page.Sections.Count + " section(s), admin " + IsAdmin;
            if (RuleLog.IsOn()) { ModLog.Verbose("PoolMenu.DescribeForTest: returns " + result + " (line 116)"); }
            return result;
        }

        /// <summary>
        /// Sends the choice to the server, which checks admin rights itself, then schedules a
        /// redraw whatever the send returned.
        /// </summary>
        private static void SetWorldStyle(string style)
        {
            int sent = PoolRegistry.SetWorldStyle(style);
            ModLog.Verbose("PoolMenu: world style '" + style + "' asked for (sent " + sent + ")");
            Plugin.Instance.RunCoroutine(RefreshSoon());
        }

        private static IEnumerator RefreshSoon()
        {
            // Real-time wait, unaffected by the game's time scale, so the server's change has a
            // moment to arrive before WorldStyle is read again.
            yield return new WaitForSecondsRealtime(0.6f);
            // Adds the page again with the same arguments as Register and refreshes the returned
            // tab, if any.
            KyHub.AddPage("com.velvemex.WaterAndTarPools", TabId, Loc.T("wtp_ui_pools_title"), Build, 0, 2)?.Refresh();
            ModLog.Verbose("PoolMenu: redrawn after the world style change (now '" + WorldStyle + "')");
        }

        private static void SetPoolStyle(string id, string style)
        {
            // An empty value or a name that does not parse (case-insensitive) becomes null, which
            // PoolStyles.SetMine receives as "no personal choice for this pool".
            WaterStyleOption? value = style.Length > 0 && Enum.TryParse(style, true, out WaterStyleOption parsed) ? (WaterStyleOption?)parsed : null;
            int n = PoolStyles.SetMine(id, value);
            ModLog.Verbose("PoolMenu: my style for pool " + id + " -> '" + style + "' (" + n + " personal choice(s) in this world)");
        }

        private static void Refresh()
        {
            // Same request as showing the tab; the table updates on a later build once the reply
            // has raised Version.
            int sent = PoolRegistry.Request();
            ModLog.Verbose("PoolMenu: refresh asked (" + sent + ")");
        }

        private static int _shownVersion = -1;
    }
}
