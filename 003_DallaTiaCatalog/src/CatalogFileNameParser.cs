using System.Text.RegularExpressions;

namespace DallaTia.Catalog;

/// <summary>
/// Splits karaoke disc audio file names into song, artist, and disc name fields.
/// </summary>
public static partial class CatalogFileNameParser
{
    /// <summary>File name structures accepted by the parser.</summary>
    /// <remarks>
    /// Artist-title and title-artist name the two fields without a disc code or track number.
    /// WholeName catalogs entire file names without parsing disc, track, song, or artist structure.
    /// </remarks>
    public static readonly IReadOnlyList<(CatalogFileNameFormat value, string description)> Formats =
    [
        (CatalogFileNameFormat.DiscArtistTitle, "Disc-Track - Artist - Title"),
        (CatalogFileNameFormat.DiscTitleArtist, "Disc-Track - Title - Artist"),
        (CatalogFileNameFormat.ArtistTitleDisc, "Artist - Title - Disc-Track"),
        (CatalogFileNameFormat.TitleArtistDisc, "Title - Artist - Disc-Track"),
        (CatalogFileNameFormat.ArtistTitle, "Artist - Title"),
        (CatalogFileNameFormat.TitleArtist, "Title - Artist"),
        (CatalogFileNameFormat.WholeName, "All in One (whole file name)")
    ];

    /// <summary>Parsed file-name fields after removing common disc indicators.</summary>
    public record Result(string SongName, string ArtistName, string DiscName);

    /// <summary>Parses a file path, recognizing disc codes and disc-track numbers.</summary>
    public static Result Parse(string filePath, CatalogFileNameFormat format = CatalogFileNameFormat.DiscArtistTitle)
    {
        // Underscores become spaces before runs are collapsed, so "A__B" ends as "A B"; edge
        // dashes are trimmed so a leading or trailing dash never forms an empty field.
        var baseName = RepeatedSpaces().Replace(
            Path.GetFileNameWithoutExtension(filePath).Replace('_', ' '), " ")
            .Trim(' ', '-');
        if (format == CatalogFileNameFormat.WholeName)
        {
            return new Result(baseName, "", null);
        }
        // Only the two trailing layouts look for the disc at the end; every other layout looks for
        // it first.
        var trailingDisc = format is CatalogFileNameFormat.TitleArtistDisc or CatalogFileNameFormat.ArtistTitleDisc;

        List<string> parts;
        string disc;
        string separator;
        // A dash with whitespace on either side marks fields, so hyphenated words such as "Jay-Z"
        // stay whole.
        if (SpacedSeparator().IsMatch(baseName))
        {
            parts = Parts(SpacedSeparator().Split(baseName));
            // Artist-title and title-artist names carry no disc, so none is taken from them.
            disc = format is CatalogFileNameFormat.ArtistTitle or CatalogFileNameFormat.TitleArtist ? null
                : trailingDisc ? TakeTrailingDisc(parts) : TakeDisc(parts);
            separator = " - ";
        }
        else
        {
            parts = Parts(baseName.Split('-'));
            // Without spaced separators, a bare-dash name is split only when it starts with a disc
            // code and track, since dashes inside titles would otherwise cut them apart.
            disc = trailingDisc ? null : TakeDiscAndTrack(parts);
            if (disc is null) return new Result(baseName, "", null);
            separator = "-";
        }

        // With one field left it is the song; title-first layouts take the last field as artist
        // and rejoin the rest as the song, others take the first as artist.
        return (format, parts.Count) switch
        {
            (_, <= 0) => new Result(baseName, "", disc),
            (_, 1) => new Result(parts[0], "", disc),
            (CatalogFileNameFormat.DiscTitleArtist or
             CatalogFileNameFormat.TitleArtist or
             CatalogFileNameFormat.TitleArtistDisc, _) =>
                new Result(string.Join(separator, parts[0..^1]), parts[^1], disc),
            _ => new Result(string.Join(separator, parts[1..]), parts[0], disc)
        };
    }

    /// <summary>Trims spaces and dashes from segment edges and drops empty segments.</summary>
    private static List<string> Parts(IEnumerable<string> parts) =>
        parts.Select(p => p.Trim(' ', '-')).Where(p => p.Length > 0).ToList();

    /// <summary>Takes a leading disc code, with a following track number, as disc, leaving the other fields in order.</summary>
    private static string TakeDisc(List<string> parts)
    {
        // With three or more fields a lone disc code leads; with only two, the first must also
        // carry its track, as in "SC8125-07", or "Artist - Title" would be read as a disc.
        var hasDisc = parts.Count >= 3 ? DiscCode().IsMatch(parts[0]) :
            parts.Count == 2 && DiscAndTrack().IsMatch(parts[0]);
        if (!hasDisc) return null;
        // Four fields are needed to take a separate track, so two fields still remain for artist
        // and title.
        var count = parts.Count >= 4 && TrackOnly().IsMatch(parts[1]) ? 2 : 1;
        var disc = string.Join("-", parts.Take(count));
        parts.RemoveRange(0, count);
        return DiscName(disc);
    }

    /// <summary>Takes a trailing disc code, with a following track number, as disc, leaving the other fields in order.</summary>
    private static string TakeTrailingDisc(List<string> parts)
    {
        // A trailing track is taken with the disc before it only when four fields exist, leaving
        // artist and title.
        var count = parts.Count >= 4 && TrackOnly().IsMatch(parts[^1]) &&
            DiscCode().IsMatch(parts[^2]) ? 2 : 1;
        var hasDisc = count == 2 || (parts.Count >= 3 ? DiscCode().IsMatch(parts[^1]) :
            parts.Count == 2 && DiscAndTrack().IsMatch(parts[^1]));
        if (!hasDisc) return null;
        var disc = string.Join("-", parts.TakeLast(count));
        parts.RemoveRange(parts.Count - count, count);
        return DiscName(disc);
    }

    /// <summary>Takes a disc code followed by one or more track numbers as the disc code.</summary>
    private static string TakeDiscAndTrack(List<string> parts)
    {
        // Needs a disc code, a track and at least one more field; extra numeric fields join the
        // disc but the last field is always left for the song.
        if (parts.Count < 3 || !DiscCode().IsMatch(parts[0]) ||
            !TrackOnly().IsMatch(parts[1])) return null;
        var count = 2;
        while (count + 1 < parts.Count && TrackOnly().IsMatch(parts[count])) count++;
        var disc = string.Join("-", parts.Take(count));
        parts.RemoveRange(0, count);
        return DiscName(disc);
    }

    /// <summary>Removes spaces between letters and digits, joins other words with dashes, and upper-cases the code.</summary>
    private static string DiscName(string code) =>
        SpaceBeforeDiscNumber().Replace(code, "").Replace(' ', '-').ToUpperInvariant();

    /// <summary>Matches disc codes such as SC8125, Disc 5, or CB-12.</summary>
    [GeneratedRegex(@"^(?=\S*\d|[A-Za-z]+ \d)[A-Za-z0-9]+(?:[- ][A-Za-z]*\d[A-Za-z0-9]*){0,4}$")]
    private static partial Regex DiscCode();
    /// <summary>Matches a disc code and track number such as SC8125-07 or CB12A 3.</summary>
    [GeneratedRegex(@"^[A-Za-z]+\d+[A-Za-z]?[- ]\d{1,3}$")]
    private static partial Regex DiscAndTrack();
    [GeneratedRegex(@"^\d{1,3}$")] private static partial Regex TrackOnly();
    [GeneratedRegex(@"\s+-\s*|\s*-\s+")] private static partial Regex SpacedSeparator();
    [GeneratedRegex(@"\s{2,}")] private static partial Regex RepeatedSpaces();
    [GeneratedRegex(@"(?<=[A-Za-z]) (?=\d)")] private static partial Regex SpaceBeforeDiscNumber();
}
