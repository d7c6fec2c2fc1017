namespace DallaTia.Catalog;

/// <summary>How a karaoke file's name lays out its disc, artist and title; the parser's layouts.</summary>
public enum CatalogFileNameFormat
{
    DiscArtistTitle,
    DiscTitleArtist,
    ArtistTitleDisc,
    TitleArtistDisc,
    ArtistTitle,
    TitleArtist,
    WholeName
}
