using System.Text;

namespace DallaTia.Catalog;

/// <summary>
/// Builds text for SQLite FTS5 indexing and matching, cleaned the same way on both sides.
/// </summary>
public static class CatalogSearchText
{
    /// <summary>Creates normalized words for artist, song, disc, and filename context.</summary>
    public static string For(string filePath, CatalogFileNameParser.Result parsed)
    {
        var name = Path.GetFileNameWithoutExtension(filePath);
        return Clean($"{parsed.ArtistName} {parsed.SongName} {parsed.DiscName} {name}");
    }

    /// <summary>Returns an SQLite FTS5 MATCH expression of prefix terms, or null when the text has no words.</summary>
    public static string MatchQuery(string text)
    {
        var words = Clean(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Quoting keeps each word from being read as an FTS5 operator, and the trailing asterisk
        // makes it a prefix term; "don't st" gives "dont"* "st"*.
        return words.Length == 0 ? null : string.Join(' ', words.Select(w => "\"" + w + "\"*"));
    }

    /// <summary>Drops apostrophes and collapses other non-alphanumeric runs to single spaces.</summary>
    internal static string Clean(string text)
    {
        var chars = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Apostrophes are dropped rather than spaced so "don't" matches "dont" in both index
            // and query.
            if (ch is '\'' or '\u2019') continue;
            if (char.IsLetterOrDigit(ch)) chars.Append(ch);
            else if (chars.Length > 0 && chars[^1] != ' ') chars.Append(' ');
        }
        // Leading separators are never appended, so only a trailing space can remain.
        return chars.ToString().TrimEnd();
    }
}
