/*
 * Lists what the pool style menu reads from and asks of its host: translated text, admin rights,
 * world and per-pool styles, the pool list and a waiting flag, plus actions to set styles, refresh
 * and close.
 */
using System.Collections.Generic;

namespace WaterAndTarPools.Ui
{
    /// <summary>
    /// What the pool menu needs from the plugin.
    /// </summary>
    public interface IPoolMenuHost
    {
        string T(string key, params string[] args);
        string MenuKey { get; }
        bool IsAdmin { get; }
        string WorldStyle { get; }
        string DefaultStyle { get; }
        IList<string> Styles { get; }
        IList<PoolMenuEntry> Pools { get; }
        bool Waiting { get; }
        void SetWorldStyle(string style);
        void SetPoolStyle(string id, string style);
        void Refresh();
        void Close(string why);
    }
}
