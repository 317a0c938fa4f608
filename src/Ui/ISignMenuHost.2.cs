/*
 * Lists what the sign editor needs from its host: translated text, available fonts and a letter
 * limit, previewing and saving a named sign style, storing and loading a preferred style, and
 * closing.
 */
using System.Collections.Generic;
using WaterAndTarPools.Signs;

namespace WaterAndTarPools.Ui
{
    /// <summary>
    /// What the sign editor needs from the plugin.
    /// </summary>
    public interface ISignMenuHost
    {
        string T(string key, params string[] args);
        IList<string> Fonts { get; }
        int MaxLetters { get; }
        void Preview(string name, SignStyle style);
        void Save(string name, SignStyle style);
        void Close(string why);
        int SavePreferred(SignStyle style);
        SignStyle LoadPreferred();
    }
}
