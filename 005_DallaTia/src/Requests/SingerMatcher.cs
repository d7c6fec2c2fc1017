using System.Globalization;
using System.Text;
using DallaTia.Singers;

namespace DallaTia.Requests;

/// The display name a guest types when asking for a song, set against
/// the singer records a venue has ever named. The match is deliberately
/// loose: case and accents fold away, whitespace, hyphens and underscores
/// become single spaces, other punctuation drops out, and a typo one or two
/// characters long still lands, because guests type names on tiny screens
/// with shaky thumbs.
public static class SingerMatcher
{
    // Exact matches win outright; otherwise the nearest names within the
    // forgiveness come back, closest first. Ties go to singers at tonight's
    // venue, then to whoever has sung the most.
    public static SingerMatch Find(string typedName, IReadOnlyList<SingerService.SingerSummary> singers)
    {
        var typed = Normalize(typedName);
        // A name made only of punctuation folds to empty here, so it is treated as a new singer
        // without searching.
        if (typed.Length == 0)
        {
            return new SingerMatch(SingerMatchKind.New, Array.Empty<SingerService.SingerSummary>());
        }

        var exact = singers
            .Where(s => Normalize(s.Name) == typed)
            .OrderByDescending(s => s.AtTonightsVenue)
            .ThenByDescending(s => s.SongsSung)
            .ToList();
        if (exact.Count > 0)
        {
            return new SingerMatch(SingerMatchKind.Exact, exact);
        }

        var close = singers
            .Select(s => (Singer: s, Edits: Distance(typed, Normalize(s.Name))))
            .Where(c => c.Edits.HasValue)
            .OrderBy(c => c.Edits)
            .ThenByDescending(c => c.Singer.AtTonightsVenue)
            .ThenByDescending(c => c.Singer.SongsSung)
            .Select(c => c.Singer)
            .ToList();

        return new SingerMatch(close.Count > 0 ? SingerMatchKind.Close : SingerMatchKind.New, close);
    }

    // Fold the typed or saved name down to lowercase letters, digits, and
    // single spaces, so differently spaced or cased spellings compare equal.
    public static string Normalize(string name)
    {
        var folded = new StringBuilder();
        var pendingSpace = false;

        // FormD splits an accented letter into its base letter plus a combining mark, so skipping
        // the marks turns "é" into "e".
        foreach (var ch in name.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                // A space is written only before a letter or digit that follows one already kept.
                // Leading and trailing separators therefore vanish, and runs collapse, so "
                // Anne--Marie_ " becomes "anne marie".
                if (pendingSpace && folded.Length > 0)
                {
                    folded.Append(' ');
                }
                pendingSpace = false;
                folded.Append(char.ToLowerInvariant(ch));
            }
            else if (char.IsWhiteSpace(ch) || ch is '-' or '_')
            {
                pendingSpace = true;
            }
        }

        return folded.ToString();
    }

    // How many edits the typed name may be off by before the saved one
    // stops counting: long names forgive more slips, short ones none — a
    // one-letter forgiveness on a three-letter name would hand out singers
    // by accident.
    //
    // None for a saved name with no letters to match, which would
    // otherwise "match" a symbols-only search by forgiving the entire
    // typed length.
    //
    // The forgiveness is set by the shorter name's size, and not the typed
    // one's. When the leading name parts agree word for word, the pair
    // counts as a perfect fit, so a first name alone still finds the
    // singer saved with a surname or suffix after it.
    private static int? Distance(string typed, string saved)
    {
        if (saved.Length == 0)
        {
            return null;
        }

        var typedParts = typed.Split(' ');
        var savedParts = saved.Split(' ');
        var shared = Math.Min(typedParts.Length, savedParts.Length);
        // Typed "anne" against saved "anne marie" compares one word each way and scores 0, as does
        // typed "anne marie" against saved "anne".
        if (typedParts.Take(shared).SequenceEqual(savedParts.Take(shared)))
        {
            return 0;
        }

        var shorter = Math.Min(typed.Length, saved.Length);
        // Shorter length 3 or less gives 0, 4 to 7 gives 1, and 8 or more gives 2. For example,
        // "jon" against "john" uses length 3, so it never counts as close.
        var forgiveness = shorter < 4 ? 0 : shorter < 8 ? 1 : 2;
        if (forgiveness == 0)
        {
            return null;
        }

        var edits = EditDistance(typed, saved);
        return edits <= forgiveness ? edits : null;
    }

    private static int EditDistance(string a, string b)
    {
        // Only two rows are kept, sized to b, so memory stays at the second name's length.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
            (previous, current) = (current, previous);
        }

        // After the final swap the finished row sits in previous. An empty a skips the loop and
        // yields b.Length.
        return previous[b.Length];
    }
}
