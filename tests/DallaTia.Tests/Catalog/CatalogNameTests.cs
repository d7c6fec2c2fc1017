/*
 * Checks how song file names split into title, artist and disc for each name layout, how search
 * text and match queries are cleaned, and how a catalog's title list is deduplicated, sorted and
 * reduced to a version string that follows its content.
 */
using DallaTia.Catalog;

namespace DallaTia.Tests.Catalog;

public class CatalogNameTests
{
    /// <summary>
    /// Each row gives a layout, a name and the expected title, artist and disc: folder and
    /// extension drop away, a spaced disc and track join as SC8125-07, Disc 5 becomes DISC5, a dash
    /// beyond the layout's fields stays in the title, and WholeName keeps the whole stem with an
    /// empty artist.
    /// </summary>
    [Theory]
    [InlineData(CatalogFileNameFormat.DiscArtistTitle, "SC8125-07 - Queen - Bohemian Rhapsody.mp3", "Bohemian Rhapsody", "Queen", "SC8125-07")]
    [InlineData(CatalogFileNameFormat.DiscArtistTitle, "SC8125 - 07 - Queen - Bohemian Rhapsody.mp3", "Bohemian Rhapsody", "Queen", "SC8125-07")]
    [InlineData(CatalogFileNameFormat.DiscTitleArtist, "SC8125-07 - Bohemian Rhapsody - Queen.mp3", "Bohemian Rhapsody", "Queen", "SC8125-07")]
    [InlineData(CatalogFileNameFormat.ArtistTitleDisc, "Queen - Bohemian Rhapsody - SC8125-07.zip", "Bohemian Rhapsody", "Queen", "SC8125-07")]
    [InlineData(CatalogFileNameFormat.TitleArtistDisc, "Bohemian Rhapsody - Queen - Disc 5.cdg", "Bohemian Rhapsody", "Queen", "DISC5")]
    [InlineData(CatalogFileNameFormat.ArtistTitle, "Queen - Bohemian Rhapsody.mp3", "Bohemian Rhapsody", "Queen", null)]
    [InlineData(CatalogFileNameFormat.TitleArtist, "Bohemian Rhapsody - Queen.mp3", "Bohemian Rhapsody", "Queen", null)]
    [InlineData(CatalogFileNameFormat.ArtistTitle, "UB40 - Red Red Wine - Live.mp3", "Red Red Wine - Live", "UB40", null)]
    [InlineData(CatalogFileNameFormat.WholeName, "SC8125-07 - Queen - Bohemian Rhapsody.mp3", "SC8125-07 - Queen - Bohemian Rhapsody", "", null)]
    public void Each_format_parses_its_own_shape(CatalogFileNameFormat format, string name, string song, string artist, string? disc) =>
        Assert.Equal(new CatalogFileNameParser.Result(song, artist, disc!), CatalogFileNameParser.Parse("/songs/" + name, format));

    [Fact]
    public void Names_without_spaced_dashes_split_only_after_a_disc_and_track()
    {
        // With no layout given, a lone unspaced hyphen splits nothing, so the whole stem is the
        // title; a leading disc and track lets the same hyphens split artist from title.
        Assert.Equal(new CatalogFileNameParser.Result("Jay-Z", "", null!), CatalogFileNameParser.Parse("Jay-Z.mp3"));
        Assert.Equal(new CatalogFileNameParser.Result("Song", "Artist", "SC8125-07"),
            CatalogFileNameParser.Parse("SC8125-07-Artist-Song.mp3"));
        // Underscores are spaces, and a lone pair is artist and title, not a disc.
        Assert.Equal(new CatalogFileNameParser.Result("My Way", "Frank Sinatra", null!),
            CatalogFileNameParser.Parse("Frank__Sinatra - My_Way.mp3", CatalogFileNameFormat.ArtistTitle));
    }

    [Fact]
    public void Search_text_is_cleaned_the_same_on_both_sides()
    {
        var parsed = CatalogFileNameParser.Parse("SC1-01 - Guns N' Roses - Don't Cry.mp3");
        // After the Replace, the expected text reads as the parsed artist, title and disc, then
        // the whole file stem, with apostrophes dropped and every dash a space.
        Assert.Equal("Guns N Roses Dont Cry SC1-01 SC1 01 Guns N Roses Dont Cry".Replace("-", " "),
            CatalogSearchText.For("SC1-01 - Guns N' Roses - Don't Cry.mp3", parsed));
        // Each word loses its apostrophes, is lowercased, quoted and given a trailing star;
        // punctuation alone yields null.
        Assert.Equal("\"dont\"* \"st\"*", CatalogSearchText.MatchQuery("don't, st!"));
        Assert.Null(CatalogSearchText.MatchQuery(" - ' "));
        Assert.Equal("dont cry guns n roses sc1 01", SongWordSplitter.SongWords("Don't Cry", "Guns N' Roses", "SC1-01"));
    }

    [Fact]
    public void Titles_are_made_unique_and_sorted_and_their_version_follows_the_content()
    {
        var a = new CatalogTitle("B", "Artist", "D1");
        var b = new CatalogTitle("A", "Artist", "D1");
        // The repeated title is dropped and the rest sorted by song name, so the one named A comes
        // first.
        var unique = CatalogTitle.Unique([a, b, a]);
        Assert.Equal([b, a], unique);

        var version = CatalogUpload.VersionFor(unique);
        Assert.Equal(64, version.Length);
        // The same titles give the same 64-character version, and one changed title gives another.
        Assert.Equal(version, CatalogUpload.VersionFor(CatalogTitle.Unique([a, b])));
        Assert.NotEqual(version, CatalogUpload.VersionFor([b, a with { SongName = "C" }]));
        // Text moved across a field boundary is another catalog.
        Assert.NotEqual(CatalogUpload.VersionFor([new("AB", "C", "")]), CatalogUpload.VersionFor([new("A", "BC", "")]));
        Assert.Equal(version, CatalogUpload.For(unique).Version);
    }
}
