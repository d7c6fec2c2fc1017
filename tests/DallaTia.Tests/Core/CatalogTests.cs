/*
 * Lays out folders of tiny placeholder files in a scratch database and drives CatalogService
 * through scanning, word and kind search, sorted paging, rescans, name repairs and per-folder
 * counting and removal, plus the standalone checks for audio-only files and surname-first artist
 * names. Scanned builds one shared folder mixing a karaoke pair, a karaoke zip, an audio-only mp3,
 * an empty mp3 and a non-song file, and Songs reads the resulting rows keyed by artist.
 */
using System.IO.Compression;
using DallaTia.Catalog;
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Tests.Core;

public class CatalogTests
{
    // The catalog reads names, sizes and zip entries only, so a few bytes make a song.
    internal static string Put(string folder, string name, int bytes = 3)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    internal static string Zip(string folder, string name, params string[] entries)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
            using (var stream = zip.CreateEntry(entry).Open()) stream.Write([1, 2, 3]);
        return path;
    }

    /// <summary>A karaoke pair (its .cdg in upper case), a karaoke zip, an audio-only mp3 and an empty one, scanned.</summary>
    private static async Task<(CatalogService Catalog, string Folder, CatalogService.ScanResult Scan)> Scanned(ScratchDatabase scratch)
    {
        var folder = Path.Combine(scratch.Folder, "songs");
        Put(folder, "SC1001-01 - Queen - Bohemian Rhapsody.mp3");
        Put(folder, "SC1001-01 - Queen - Bohemian Rhapsody.CDG");
        Zip(folder, "SC1001-02 - Abba - Waterloo.zip", "Waterloo.mp3", "Waterloo.cdg");
        Put(folder, "SC1002-03 - Elvis Presley - Suspicious Minds.mp3");
        Put(folder, "SC1002-04 - Cher - Believe.mp3", bytes: 0);
        Put(folder, "SC1002-04 - Cher - Believe.cdg");
        Put(folder, "notes.txt");
        var catalog = new CatalogService(scratch);
        return (catalog, folder, await catalog.ScanAsync(folder, CatalogFileNameFormat.DiscArtistTitle));
    }

    private static Dictionary<string, CatalogSong> Songs(ScratchDatabase scratch)
    {
        // ToDictionary throws on a repeated artist, so this helper suits only tests whose artists
        // differ.
        using var db = scratch.CreateDbContext();
        return db.CatalogSongs.AsNoTracking().ToDictionary(s => s.ArtistName);
    }

    [Fact]
    public async Task A_scan_fills_the_catalog_and_search_finds_songs_by_their_words_and_kind()
    {
        using var scratch = new ScratchDatabase();
        var (catalog, _, scan) = await Scanned(scratch);

        // The first value is the songs found, four since the .txt and lyric files are not among
        // them; after one deletion a rescan gives 3, 0, 0, 1.
        Assert.Equal(new CatalogService.ScanResult(4, 4, 0, 0), scan);
        var songs = Songs(scratch);
        Assert.Equal(("Bohemian Rhapsody", "SC1001-01"), (songs["Queen"].SongName, songs["Queen"].DiscName));
        // Only the SC1002-03 mp3 has no lyrics; the upper-case .CDG still pairs with its mp3 and
        // the zip counts as karaoke from its entries.
        Assert.Equal([false, false, true, false], new[] { "Queen", "Abba", "Elvis Presley", "Cher" }.Select(a => songs[a].AudioOnly));
        // The zero-byte mp3 is flagged unreadable yet still catalogued.
        Assert.Equal(["Cher"], songs.Values.Where(s => s.Unreadable).Select(s => s.ArtistName));

        // Query words match word prefixes, all must hit one song, a disc prefix reaches both
        // SC1001 songs and an empty query counts everything.
        Assert.Equal(1, await catalog.CountAsync("queen"));
        Assert.Equal(1, await catalog.CountAsync("boh rhap"));
        Assert.Equal(2, await catalog.CountAsync("sc1001"));
        Assert.Equal(0, await catalog.CountAsync("queen waterloo"));
        Assert.Equal(4, await catalog.CountAsync(""));
        // The unreadable song is among the three karaoke ones; a page size of 0 still returns the
        // single audio-only song.
        Assert.Equal(3, await catalog.CountAsync("", kind: SongKind.Karaoke));
        Assert.Equal("Elvis Presley", Assert.Single(await catalog.SearchAsync("", null, 0, kind: SongKind.AudioOnly)).ArtistName);
        Assert.Equal("Waterloo", Assert.Single(await catalog.SearchAsync("abba", null, 10)).SongName);
    }

    /// <summary>
    /// Worked orders: by title ascending Believe, Bohemian Rhapsody, Suspicious Minds, Waterloo; by
    /// disc descending SC1002-04, SC1002-03, SC1001-02, SC1001-01.
    /// </summary>
    [Theory]
    [InlineData(CatalogSortColumn.Artist, false, "Abba,Cher,Elvis Presley,Queen")]
    [InlineData(CatalogSortColumn.Song, false, "Cher,Queen,Elvis Presley,Abba")]
    [InlineData(CatalogSortColumn.Disc, true, "Cher,Elvis Presley,Abba,Queen")]
    public async Task Search_sorts_by_a_column_either_way_and_a_page_starts_after_the_last_song(CatalogSortColumn column, bool descending, string artists)
    {
        using var scratch = new ScratchDatabase();
        var (catalog, _, _) = await Scanned(scratch);
        var sort = new CatalogSort(column, descending);

        // The first page's last song is the cursor, so two pages of two must join into the full
        // order with nothing repeated or skipped.
        var first = await catalog.SearchAsync("", null, 2, sort: sort);
        var next = await catalog.SearchAsync("", first[^1], 2, sort: sort);
        Assert.Equal(artists.Split(','), first.Concat(next).Select(s => s.ArtistName));
    }

    [Fact]
    public async Task A_rescan_drops_deleted_files_and_updates_their_flags()
    {
        using var scratch = new ScratchDatabase();
        var (catalog, folder, _) = await Scanned(scratch);
        // One pair loses its mp3, the audio-only song gains a .cdg and the empty mp3 is
        // overwritten with three bytes.
        File.Delete(Path.Combine(folder, "SC1001-01 - Queen - Bohemian Rhapsody.mp3"));
        Put(folder, "SC1002-03 - Elvis Presley - Suspicious Minds.cdg");
        Put(folder, "SC1002-04 - Cher - Believe.mp3");

        // Three songs remain and one is reported gone; the flags below are recomputed, not kept.
        Assert.Equal(new CatalogService.ScanResult(3, 0, 0, 1), await catalog.ScanAsync(folder, CatalogFileNameFormat.DiscArtistTitle));
        var songs = Songs(scratch);
        Assert.DoesNotContain("Queen", songs.Keys);
        Assert.Equal(0, await catalog.CountAsync("queen"));
        Assert.False(songs["Elvis Presley"].AudioOnly);
        Assert.False(songs["Cher"].Unreadable);
    }

    [Fact]
    public async Task Swapped_and_comma_fixed_names_reach_the_singers_songs_and_survive_a_rescan()
    {
        using var scratch = new ScratchDatabase();
        var folder = Path.Combine(scratch.Folder, "songs");
        // Both names are wrong for this layout: one has title and artist reversed, the other files
        // the artist surname first.
        var swapFile = Put(folder, "SC1-01 - Bohemian Rhapsody - Queen.mp3");
        var commaFile = Put(folder, "SC1-02 - Sinatra, Frank - My Way.mp3");
        var catalog = new CatalogService(scratch);
        await catalog.ScanAsync(folder, CatalogFileNameFormat.DiscArtistTitle);
        using (var db = scratch.CreateDbContext())
        {
            var singer = new Singer { Name = "Ann" };
            // History and queue rows copy the wrong names, keyed by file path, so the asserts
            // below can see the repairs reach them.
            foreach (var (file, song, artist) in new[] { (swapFile, "Queen", "Bohemian Rhapsody"), (commaFile, "My Way", "Sinatra, Frank") })
                singer.History.Add(new SingerHistory { FilePath = file, SongName = song, ArtistName = artist });
            db.Performers.Add(new Performer { SingerName = "Ann", Singer = singer, Songs = [new() { FilePath = swapFile, SongName = "Queen", ArtistName = "Bohemian Rhapsody" }] });
            db.SaveChanges();
        }
        var ids = Songs(scratch).Values.ToDictionary(s => s.FilePath, s => s.Id);

        Assert.True(await catalog.SwapNamesAsync(ids[swapFile]));
        Assert.True(await catalog.FixArtistCommaAsync(ids[commaFile]));
        // An unknown song id reports false.
        Assert.False(await catalog.SwapNamesAsync(-1));
        // The rescan reports no change and does not put back the names parsed from the files.
        Assert.Equal(new CatalogService.ScanResult(2, 0, 0, 0), await catalog.ScanAsync(folder, CatalogFileNameFormat.DiscArtistTitle));

        var songs = Songs(scratch);
        Assert.Equal("Bohemian Rhapsody", songs["Queen"].SongName);
        Assert.Equal("My Way", songs["Frank Sinatra"].SongName);
        Assert.Equal(1, await catalog.CountAsync("queen bohemian"));
        using var check = scratch.CreateDbContext();
        Assert.Equal(("Bohemian Rhapsody", "Queen"), check.PerformerSongs.Select(s => ValueTuple.Create(s.SongName, s.ArtistName)).Single());
        Assert.Equal(["Frank Sinatra", "Queen"], check.SingerHistory.Select(h => h.ArtistName).OrderBy(a => a));
    }

    [Fact]
    public async Task Each_library_folder_keeps_its_own_format_and_its_songs_are_counted_and_removed_apart()
    {
        using var scratch = new ScratchDatabase();
        // The second folder's name starts with the first one's.
        string country = Path.Combine(scratch.Folder, "Country"), western = Path.Combine(scratch.Folder, "Country-Western");
        Put(country, "CB1-01 - Dolly Parton - Jolene.mp3");
        Put(country, "CB1-02 - Patsy Cline - Crazy.mp3");
        Put(western, "Jolene - Dolly Parton.mp3");
        var catalog = new CatalogService(scratch);
        await catalog.ScanAsync(country, CatalogFileNameFormat.DiscArtistTitle);
        await catalog.ScanAsync(western, CatalogFileNameFormat.TitleArtist);
        // Rescanning the first folder keeps its two songs and drops nothing, though the other
        // folder's paths share its prefix.
        Assert.Equal(new CatalogService.ScanResult(2, 0, 0, 0), await catalog.ScanAsync(country, CatalogFileNameFormat.DiscArtistTitle));

        using (var db = scratch.CreateDbContext())
            Assert.Equal(["Dolly Parton", "Dolly Parton", "Patsy Cline"], db.CatalogSongs.Select(s => s.ArtistName).OrderBy(a => a));
        Assert.Equal(new[] { 2, 1 }, await catalog.CountInFoldersAsync([country, western]));
        // A trailing separator is accepted and removes only that folder's two songs.
        Assert.Equal(2, await catalog.RemoveFolderAsync(country + Path.DirectorySeparatorChar));
        // Keeping only the second folder removes nothing more, as the first is already empty;
        // keeping only the first then removes the second's one song.
        Assert.Equal(0, await catalog.RemoveOutsideAsync([western]));
        Assert.Equal(new[] { 0, 1 }, await catalog.CountInFoldersAsync([country, western]));
        Assert.Equal(1, await catalog.CountAsync("jolene"));
        Assert.Equal(1, await catalog.RemoveOutsideAsync([country]));
        Assert.Equal(0, await catalog.CountAsync(""));
    }

    [Theory]
    [InlineData(CatalogSortColumn.Disc)]
    [InlineData(CatalogSortColumn.Artist)]
    public async Task Paging_loses_no_song_to_a_missing_disc_or_a_title_on_two_discs(CatalogSortColumn column)
    {
        using var scratch = new ScratchDatabase();
        var folder = Path.Combine(scratch.Folder, "songs");
        // One name has no disc for this layout and one title and artist sits on two discs, the
        // ties a cursor could skip.
        Put(folder, "Adele - Hello.mp3");
        Put(folder, "SC1-01 - Queen - Bohemian Rhapsody.mp3");
        Put(folder, "SC2-07 - Queen - Bohemian Rhapsody.mp3");
        var catalog = new CatalogService(scratch);
        await catalog.ScanAsync(folder, CatalogFileNameFormat.DiscArtistTitle);

        var shown = new List<CatalogSong>();
        // Pages of one, each starting after the last song shown, until an empty page; all three
        // must appear.
        for (List<CatalogSong> page; (page = await catalog.SearchAsync("", shown.LastOrDefault(), 1, sort: new(column))).Count > 0;)
            shown.AddRange(page);
        Assert.Equal(3, shown.Count);
    }

    /// <summary>
    /// Lyrics must share the song's name, a zip needs a .cdg entry in any letter case, and an .mp4
    /// alone is not audio-only.
    /// </summary>
    [Theory]
    [InlineData("Song.mp3", "Song.CDG", false)]
    [InlineData("Song.flac", "Other.cdg", true)]
    [InlineData("Song.zip", "zip:Song.mp3", true)]
    [InlineData("Song.zip", "zip:Song.mp3,Song.CDG", false)]
    [InlineData("Song.zip", "Song.zip", false)] // not a zip inside: left as karaoke
    [InlineData("Song.mp4", "", false)]
    public void A_song_is_audio_only_without_lyrics_beside_it_or_in_its_zip(string song, string beside, bool audioOnly)
    {
        // Only files are needed, so the scratch database is not migrated.
        using var scratch = new ScratchDatabase(migrate: false);
        if (beside.StartsWith("zip:")) Zip(scratch.Folder, song, beside[4..].Split(','));
        else if (beside.Length > 0) Put(scratch.Folder, beside);
        // A zip built above is itself the song; otherwise the song file is put now.
        var path = File.Exists(Path.Combine(scratch.Folder, song)) ? Path.Combine(scratch.Folder, song) : Put(scratch.Folder, song);
        Assert.Equal(audioOnly, SongFiles.IsAudioOnly(path));
    }

    /// <summary>
    /// One comma with text on both sides swaps the parts and trims spaces; a second comma or
    /// nothing after it leaves the name alone, and HasComma is true only when the name changes.
    /// </summary>
    [Theory]
    [InlineData("Beatles, The", "The Beatles")]
    [InlineData("Sinatra ,Frank", "Frank Sinatra")]
    [InlineData("Crosby, Stills, Nash", "Crosby, Stills, Nash")]
    [InlineData("Prince, ", "Prince, ")]
    [InlineData("Queen", "Queen")]
    public void A_name_filed_surname_first_loses_its_one_comma(string artist, string fixedName) =>
        Assert.Equal((fixedName != artist, fixedName), (ArtistNames.HasComma(artist), ArtistNames.WithoutComma(artist)));
}
