/*
 * The form of a FrameLab key: four groups of five Latin letters or digits joined by '-', in upper
 * case ("ABCDE-12345-FGHIJ-67890"). NormalizeKey turns pasted or typed text into that form,
 * dropping spaces, line breaks and dashes and raising the case, and gives null when what is left
 * is not twenty letters and digits. ShortKey keeps the first and the last group for the log and the
 * help box, so the whole key is never written out.
 */
using System.Text;

namespace FrameLab.UI.Licensing;

/// <summary>Правила записи ключа FrameLab.</summary>
public static class LicenseCore
{
    private const int Groups = 4, GroupLength = 5;

    /// <summary>
    /// Текст к обычному виду ключа; null, когда это не может быть ключом. For example
    /// " abcde fghij-klmno\npqrst " gives "ABCDE-FGHIJ-KLMNO-PQRST"; "ABCDE-FGHIJ" and "ABCDE-FGHIJ-KLMNO-PQRS!" give null.
    /// </summary>
    public static string? NormalizeKey(string text)
    {
        var chars = new StringBuilder();
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c) || c == '-')
                continue;
            if (!char.IsAsciiLetterOrDigit(c))
                return null;
            chars.Append(char.ToUpperInvariant(c));
        }
        if (chars.Length != Groups * GroupLength)
            return null;
        for (var i = Groups - 1; i > 0; i--)
            chars.Insert(i * GroupLength, '-');
        return chars.ToString();
    }

    /// <summary>Ключ в сокращении: первая и последняя группы, "ABCDE-…-PQRST".</summary>
    public static string ShortKey(string key)
    {
        var parts = key.Split('-');
        return parts.Length > 2 ? parts[0] + "-…-" + parts[^1] : key;
    }
}
