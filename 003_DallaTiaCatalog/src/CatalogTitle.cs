namespace DallaTia.Catalog;

/// <summary>One catalog entry bundled with the app.</summary>
public record CatalogTitle(string SongName, string ArtistName, string DiscName)
{
    /// <summary>Sorts titles by title, artist, then disc and removes identical rows.</summary>
    public static List<CatalogTitle> Unique(IEnumerable<CatalogTitle> titles) =>
        titles.Distinct().OrderBy(s => s.SongName, StringComparer.Ordinal)
            .ThenBy(s => s.ArtistName, StringComparer.Ordinal)
            .ThenBy(s => s.DiscName, StringComparer.Ordinal).ToList();
}
