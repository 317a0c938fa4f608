using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DrainTarPit;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;

namespace WaterAndTarPools.Signs;

/// <summary>KydlCore menu page: lists every named pool the server knows, with its nearest portal.
/// An admin can pick a water style for the whole world, and each player a style for each pool.
/// This file only builds the page.</summary>
internal static class PoolMenu
{
    internal const string TabId = "pools";
    private static int _shownVersion = -1;

    /// <summary>Registers the tab and wires the request to the moment it appears.</summary>
    internal static void Register()
    {
        // The 2-second auto refresh is what draws a list that arrives after the tab opened,
        // because OnList only stores it and never redraws.
        KyHub.AddPage(Plugin.MyGUID, TabId, Loc.T("wtp_ui_pools_title"), Build, autoRefreshSeconds: 2);
        KyHub.TabShown += OnTabShown;
    }

    internal static void Unregister() { KyHub.TabShown -= OnTabShown; }

    /// <summary>Asks the server for the list as soon as the player opens the tab.</summary>
    private static void OnTabShown(string modGuid, string id)
    {
        // TabShown fires for every mod's tabs, so only this mod's pools tab may send a request.
        if (modGuid != Plugin.MyGUID || id != TabId) return;
        int sent = PoolRegistry.Request();
        ModLog.Verbose("PoolMenu: tab shown, list request sent: " + sent + " (world style '" + WorldStyle + "', admin " + IsAdmin + ")");
    }

    /// <summary>Admins ask the server, so they are checked on the other side too. Asking here
    /// only decides whether to draw the control.</summary>
    private static bool IsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

    /// <summary>
    /// A null world style becomes "", which StyleName shows as not set and which matches the empty
    /// dropdown choice.
    /// </summary>
    private static string WorldStyle => PoolStyles.World()?.ToString() ?? "";
    private static string DefaultStyle => PoolStyles.Default.ToString();
    private static string[] Styles => Enum.GetNames(typeof(WaterStyleOption));
    /// <summary>True until the first list arrives, so the player sees loading and not an empty list.</summary>
    private static bool Waiting => PoolRegistry.Version == 0 && Time.unscaledTime - PoolRegistry.RequestedAt < 10f;

    /// <summary>
    /// An empty value has its own label; any other value is lower-cased to form its text key.
    /// </summary>
    private static string StyleName(string s) { return s.Length > 0 ? Loc.T("wtp_ui_style_" + s.ToLowerInvariant()) : Loc.T("wtp_ui_style_notset"); }

    /// <summary>Choices for a style dropdown; empty means "not set" where that is a choice.
    /// Built on each draw so the labels follow the game's language.</summary>
    private static IList<KyChoice> Choices(bool withEmpty, string emptyText)
    {
        var list = new List<KyChoice>();
        // The empty value goes first, so "not set" or "default" heads the dropdown.
        if (withEmpty) list.Add(new KyChoice("", emptyText));
        foreach (string s in Styles) list.Add(new KyChoice(s, StyleName(s)));
        return list;
    }

    private static KyPage Build()
    {
        var page = new KyPage();
        var entries = PoolRegistry.Received;

        // The key covers what every line shows.
        var key = new StringBuilder();
        key.Append(PoolRegistry.Version).Append('|').Append(WorldStyle).Append('|').Append(IsAdmin).Append('|').Append(Waiting).Append('|').Append(entries.Count);
        // This player's own style is part of the key because SetPoolStyle never bumps Version, so
        // without it a personal change would leave the key unchanged.
        foreach (var e in entries) key.Append('|').Append(e.Id).Append(':').Append(e.Name).Append(':').Append(e.Style).Append(':').Append(PoolStyles.MineFor(e.Id)?.ToString() ?? "");
        page.State = key.ToString();
        _shownVersion = PoolRegistry.Version;

        var world = page.Section(Loc.T("wtp_ui_world_style"));
        if (IsAdmin)
        {
            world.Choice(Loc.T("wtp_ui_world_style_all"), Choices(true, StyleName("")), WorldStyle, SetWorldStyle);
            world.Note(Loc.T("wtp_ui_world_style_note"));
        }
        else
        {
            world.Value(Loc.T("wtp_ui_world_style_all"), StyleName(WorldStyle));
            world.Note(Loc.T("wtp_ui_world_style_admin_only"));
        }

        var list = page.Section(Loc.T("wtp_ui_pools"));
        list.Value(Loc.T("wtp_ui_pools_count", entries.Count.ToString()));
        list.Button(Loc.T("wtp_ui_refresh"), Refresh);
        list.Note(Loc.T("wtp_ui_pools_note"));

        // Loading shows only while nothing has arrived yet. For example, with a request at t=50 it
        // shows until t=60 unless a list comes first.
        if (Waiting && entries.Count == 0)
        {
            list.Note(Loc.T("wtp_ui_pools_loading"));
            return page;
        }
        // Reached once a reply held no pools, or no reply came within 10 seconds of the request.
        if (entries.Count == 0)
        {
            list.Note(Loc.T("wtp_ui_pools_none"));
            return page;
        }

        var rows = new List<IList<KyCell>>();
        // The default label is the same for every row, so it is built once outside the loop.
        string defaultText = Loc.T("wtp_ui_style_default", StyleName(DefaultStyle));
        foreach (var e in entries)
        {
            // The dropdown callback captures this local, so each row sets the style of its own
            // pool.
            string id = e.Id;
            string mine = PoolStyles.MineFor(id)?.ToString() ?? "";
            var cells = new List<KyCell>();
            cells.Add(KyCell.Rich(SignStyle.Parse(e.Style).RenderForUi(e.Name)));
            // Ground coordinates come first and height last, each rounded to whole metres. For
            // example, Pos (120.4, 31.7, -88.2) shows 120, -88, 32.
            cells.Add(KyCell.Label(Loc.T("wtp_ui_pool_pos", e.Pos.x.ToString("0"), e.Pos.z.ToString("0"), e.Pos.y.ToString("0"))));
            // A negative distance means the world has no portal, and an empty portal tag gets the
            // unnamed label.
            cells.Add(KyCell.Label(e.PortalDistance < 0
                ? Loc.T("wtp_ui_pool_noportal")
                : Loc.T("wtp_ui_pool_portal", e.Portal.Length > 0 ? e.Portal : Loc.T("wtp_ui_pool_portal_unnamed"), e.PortalDistance.ToString("0"))));
            // Tar pools have no style to pick.
            if (e.Liquid == "tar") cells.Add(KyCell.Label(Loc.T("wtp_ui_tar_pool")));
            else cells.Add(KyCell.Drop(Choices(true, defaultText), mine, s => SetPoolStyle(id, s)));
            rows.Add(cells);
        }
        list.Table(new[] { Loc.T("wtp_ui_name"), Loc.T("wtp_ui_col_position"), Loc.T("wtp_ui_col_portal"), Loc.T("wtp_ui_my_style") }, rows);

        ModLog.Verbose("PoolMenu: page built (" + entries.Count + " pool(s), admin " + IsAdmin + ", world style '" + WorldStyle + "', waiting " + Waiting + ")");
        return page;
    }

    /// <summary>Builds the page and reports what was on it, for tests.</summary>
    internal static string DescribeForTest()
    {
        var page = Build();
        return "pools: " + PoolRegistry.Received.Count + " pool(s), " + page.Sections.Count + " section(s), admin " + IsAdmin;
    }

    /// <summary>Sends the world style; the server checks the sender is an admin. Redraws once,
    /// because the hub page stays until it changes or is redrawn.</summary>
    private static void SetWorldStyle(string style)
    {
        // The redraw below is scheduled even when sent is 0.
        int sent = PoolRegistry.SetWorldStyle(style);
        ModLog.Verbose("PoolMenu: world style '" + style + "' asked for (sent " + sent + ")");
        // The server stores it as a global key, which the game syncs to every client.
        Plugin.Instance.RunCoroutine(RefreshSoon());
    }

    /// <summary>Waits a moment for the new value, then rebuilds the tab so the menu draws it
    /// straight away instead of showing the old one until the player re-opens it.</summary>
    private static IEnumerator RefreshSoon()
    {
        // Real time, so a paused or slowed game clock does not hold the redraw back.
        yield return new WaitForSecondsRealtime(0.6f);
        var tab = KyHub.AddPage(Plugin.MyGUID, TabId, Loc.T("wtp_ui_pools_title"), Build, autoRefreshSeconds: 2);
        tab?.Refresh();
        ModLog.Verbose("PoolMenu: redrawn after the world style change (now '" + WorldStyle + "')");
    }

    /// <summary>Remembers this player's style for one pool in this world.</summary>
    private static void SetPoolStyle(string id, string style)
    {
        WaterStyleOption value;
        // The name is parsed ignoring case. An empty or unknown name becomes null, which clears
        // this player's choice for the pool.
        WaterStyleOption? mine = style.Length > 0 && Enum.TryParse(style, true, out value) ? (WaterStyleOption?)value : null;
        int sent = PoolStyles.SetMine(id, mine);
        ModLog.Verbose("PoolMenu: my style for pool " + id + " -> '" + style + "' (" + sent + " personal choice(s) in this world)");
    }

    /// <summary>Asks for the list again; the answer replaces what is shown.</summary>
    private static void Refresh()
    {
        int sent = PoolRegistry.Request();
        ModLog.Verbose("PoolMenu: refresh asked (" + sent + ")");
    }
}
