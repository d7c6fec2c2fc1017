namespace DallaTia.Catalog;

/// <summary>The words a singer's search on the phone matches a song by.</summary>
public static class SongWordSplitter
{
    /// <summary>
    /// The distinct lower-case words of a song's title, artist and disc, space-separated; cleaned as
    /// <see cref="CatalogSearchText"/> cleans the catalog's own index, so "Don't" is found as "dont".
    /// </summary>
    public static string SongWords(string? song, string? artist, string? disc) =>
        string.Join(' ', CatalogSearchText.Clean($"{song} {artist} {disc}").ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct());
}
