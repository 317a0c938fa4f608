// Stand-in for Valheim's Localization: turns "$token" words into text from its table ($KEY_Use
// into the key bound to Use, "E"). Mods add words with AddWord; a token nobody knows stays as it is.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    public static Localization instance;

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public Localization()
    {
        AddWord("KEY_Use", "E");
        AddWord("KEY_Jump", "Space");
        AddWord("KEY_AltPlace", "Shift");
        AddWord("KEY_Attack", "Mouse 1");
        AddWord("msg_invalidplacement", "Invalid placement");
        AddWord("msg_missingrequirement", "Missing requirement");
        AddWord("piece_sign", "Sign");
        AddWord("piece_portal", "Portal");
        AddWord("piece_use", "Use");
        AddWord("player", "Player");
    }

    public void AddWord(string key, string text)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (key[0] == '$') key = key.Substring(1);
        m_words[key] = text ?? "";
    }

    // Every $token (letters, digits, '_') with a known word is replaced.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c != '$')
            {
                sb.Append(c);
                i++;
                continue;
            }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string key = text.Substring(i + 1, j - i - 1);
            if (key.Length > 0 && m_words.TryGetValue(key, out string word)) sb.Append(word);
            else sb.Append(text, i, j - i);
            i = j;
        }
        return sb.ToString();
    }
}
