// Stand-in for Valheim's filter of user-generated text (CensorShittyWords, UGCType): words on the
// censored list are starred out, and text by a blocked author is hidden entirely. Also the
// ToFastString helper the game uses to print numbers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

public enum UGCType { Text, CharacterName, WorldName, ServerName }

public static class CensorShittyWords
{
    /// <summary>Words to star out (lower case), as the player's settings load them.</summary>
    public static readonly HashSet<string> m_censoredWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Players whose text this player has blocked.</summary>
    public static readonly HashSet<long> m_blockedAuthors = new HashSet<long>();
    private static readonly Regex s_words = new Regex(@"\w+");

    public static string FilterUGC(string text, UGCType type, long authorId = 0L)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        if (authorId != 0L && m_blockedAuthors.Contains(authorId)) return new string('*', text.Length);
        if (m_censoredWords.Count == 0) return text;
        return s_words.Replace(text, m => m_censoredWords.Contains(m.Value) ? new string('*', m.Length) : m.Value);
    }
}

public static class NumberExtensionMethods
{
    public static string ToFastString(this int value) => value.ToString(CultureInfo.InvariantCulture);
}
