// Stand-in for the game's Localization: turns $words in a text into the player's language.
using System.Collections.Generic;

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // Each word without its $, and what it becomes.
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string> { ["KEY_Use"] = "E" };

    public string Localize(string text)
    {
        foreach (var word in m_translations) text = text.Replace("$" + word.Key, word.Value);
        return text;
    }
}
