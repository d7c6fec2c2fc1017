/*
 * Exercises SingerService, VenueService, SingerBackup, ShowPresenterImporter and SingerMatcher
 * against a ScratchDatabase owned by the test instance and disposed after it. Because xUnit builds
 * a new instance for each test, no test sees another's singers, venues or songs. Catalog songs
 * come from RotationTests.Song in this database's folder. Most tests save through one service and
 * then read back through another, or through a second database, and compare the results as plain
 * tuples or strings.
 */
using DallaTia.Catalog;
using DallaTia.Models;
using DallaTia.Requests;
using DallaTia.Rotation;
using DallaTia.Singers;
using static DallaTia.Singers.SingerService;

namespace DallaTia.Tests.Core;

/// <summary>Singers, set lists, venues, backups and imports, on a scratch database.</summary>
public sealed class SingersTests : IDisposable
{
    /// <summary>
    /// A fresh scratch database for each test, since xUnit constructs this class once per test;
    /// Dispose releases it.
    /// </summary>
    private readonly ScratchDatabase _db = new();
    private readonly SingerService _singers;

    public SingersTests() => _singers = new(_db);

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Delegates to RotationTests.Song with this test's scratch folder, so each test's song files
    /// stay under its own database folder.
    /// </summary>
    private CatalogSong Song(string title) => RotationTests.Song(_db.Folder, title);

    /// <summary>
    /// Flattens a history into "title key" strings in the service's order, so "Two 2" is song Two
    /// saved with a key change of 2.
    /// </summary>
    private async Task<string[]> HistoryOf(int singerId) =>
        (await _singers.GetHistoryAsync(singerId)).Select(h => $"{h.SongName} {h.KeyChange}").ToArray();

    [Fact]
    public async Task A_singers_history_holds_each_file_once_in_the_order_asked()
    {
        var ann = await _singers.AddAsync("Ann");
        var one = Song("One");
        await _singers.SaveSongAsync(ann, one, 0);
        // The same file under an upper-cased path. The null result and the unchanged "One 0" below
        // show the path is matched without regard to case, and the first save's key change of 0 is
        // kept rather than the new 1.
        var upper = new CatalogSong { SongName = "One", ArtistName = "Artist", FilePath = one.FilePath.ToUpperInvariant() };

        Assert.Null(await _singers.SaveSongAsync(ann, upper, 1));
        // index: 0 puts Two ahead of One instead of after it.
        await _singers.SaveSongAsync(ann, Song("Two"), 2, index: 0);
        Assert.Equal(new[] { "Two 2", "One 0" }, await HistoryOf(ann));
        // Moving entry 0 to position 1 swaps the two entries back.
        await _singers.MoveSongAsync(ann, 0, 1);
        Assert.Equal(new[] { "One 0", "Two 2" }, await HistoryOf(ann));
    }

    [Fact]
    public async Task The_queue_is_saved_as_a_set_list_replacing_its_songs_but_never_a_singers()
    {
        // Builds the list to save from a real queue: three entries with One twice, all for Ann.
        var rotation = new RotationService(_db, new CatalogService(_db));
        var queue = await rotation.GetQueueAsync();
        foreach (var song in new[] { Song("One"), Song("Two"), Song("One") })
            await rotation.AddSongAsync(queue.Id, song, singer: new("Ann", null));
        // The second queued entry gets a 30000 ms filler break, which the set list must carry
        // over.
        var next = (await rotation.GetQueueAsync()).Songs[1].Id;
        await rotation.SetBreakAsync(next, Break.Filler, 30000);
        var songs = (await rotation.GetQueueAsync()).Songs.Select(s =>
            new SongToQueue(s.SongName, s.ArtistName, s.DiscName ?? "", s.FilePath, s.KeyChange, s.BreakBefore, s.BreakBeforeMs)).ToList();

        // Three songs go in but the count is 2, because the repeated One is kept once.
        var (id, count) = await _singers.SaveSetListAsync("Friday", songs);
        Assert.Equal(2, count);
        // " friday " trims and ignores case, so it resolves to the same set list and replaces its
        // songs with Two alone, break included.
        Assert.Equal((id, 1), await _singers.SaveSetListAsync(" friday ", songs.Skip(1).Take(1)));
        var only = Assert.Single(await _singers.GetHistoryAsync(id));
        Assert.Equal(("Two", Break.Filler, 30000), (only.SongName, only.BreakBefore, only.BreakBeforeMs));

        await _singers.AddAsync("Ann");
        // A set list may not take the name of an existing singer, again ignoring case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _singers.SaveSetListAsync("ann", songs));
        // Ann is not a plays-through entry and has no songs; Friday is one and has the single song
        // left after the replacement.
        Assert.Equal(new[] { ("Ann", false, 0), ("Friday", true, 1) },
            (await _singers.GetSingersAsync()).Select(s => (s.Name, s.PlaysThrough, s.SongCount)));
    }

    [Fact]
    public async Task Singers_join_tonights_venue_when_saved_or_when_they_sing()
    {
        var rotation = new RotationService(_db, new CatalogService(_db));
        var venues = new VenueService(_db);
        var ann = await rotation.AddPerformerAsync("Ann", false);
        var one = (await rotation.AddSongAsync(ann.Id, Song("One"))).SongId!.Value;
        var pub = await venues.AddAsync("The Pub");
        // Venue names also trim and ignore case, so adding " the pub " returns the Pub's id
        // instead of making a second venue.
        Assert.Equal(pub, await venues.AddAsync(" the pub "));
        // Tonight is set to the Club and then back to the Pub, so a later check can show the Club
        // gained no singers from having been tonight.
        await venues.SetTonightAsync(await venues.AddAsync("The Club"));
        await venues.SetTonightAsync(pub);

        var bob = await rotation.AddPerformerAsync("Bob", false);
        // Tonight's singers are offered first.
        Assert.Equal(["Bob", "Ann"], (await rotation.GetSingersAsync()).Select(s => s.Name));
        // Ann joins the Pub only here, by singing; Bob joined it when he was added while the Pub
        // was tonight.
        await rotation.MarkSungAsync(ann.Id, one, null);

        // The Club ends with 0 singers. The Pub has 2: Bob from being saved, Ann from singing.
        Assert.Equal(new[] { ("The Club", false, 0), ("The Pub", true, 2) },
            (await venues.GetVenuesAsync()).Select(v => (v.Name, v.Tonight, v.SingerCount)));
        Assert.Equal([pub], await venues.GetSingerVenueIdsAsync(bob.SingerId!.Value));
    }

    [Fact]
    public async Task A_backup_read_into_an_empty_database_finds_moved_songs_in_its_catalog()
    {
        var ann = await _singers.AddAsync("Ann");
        var venues = new VenueService(_db);
        await venues.SetSingerVenuesAsync(ann, [await venues.AddAsync("The Pub")]);
        var kept = Song("Kept");
        await _singers.SaveSongAsync(ann, kept, 0);
        // A song whose file sits in a "gone" folder that is not in the new catalog. Only its
        // title, artist and disc SC01 can locate it after import.
        await _singers.SaveSongAsync(ann, new() { SongName = "Hello", ArtistName = "Adele", DiscName = "SC01", FilePath = Path.Combine(_db.Folder, "gone", "Hello.mp3") }, 2);
        await _singers.SaveSetListAsync("Friday", [new("Kept", "Artist", "", kept.FilePath)]);
        var file = Path.Combine(_db.Folder, "singers.json");
        // The export reports 2, matching the two saved entries: Ann and the Friday set list.
        Assert.Equal(2, await new SingerBackup(_db).ExportAsync(file, "DallaTia"));

        using var there = new ScratchDatabase();
        // The song is in the new catalog twice; the copy on its own disc is the one taken.
        await new CatalogService(there).ImportSongsAsync([
            new("/other/Hello.mp3", "Hello", "Adele", "SC99", false),
            new("/disc/Hello.mp3", "hello", "ADELE", "SC01", false)]);
        var backup = await SingerBackup.ReadAsync(file);
        var import = new SingerBackup(there);

        // The first import into the empty database gives (2, 0, 3, 1, 0). Reading the same backup
        // again gives (0, 2, 0, 0, 0), so a repeat import does not repeat the first result.
        Assert.Equal(new SingerBackup.ImportResult(2, 0, 3, 1, 0), await import.ImportAsync(backup));
        Assert.Equal(new SingerBackup.ImportResult(0, 2, 0, 0, 0), await import.ImportAsync(backup));
        var singers = new SingerService(there);
        var summaries = await singers.GetSingersAsync();
        // Ann keeps her one venue; the set list has none.
        Assert.Equal(new[] { ("Ann", false, 1), ("Friday", true, 0) }, summaries.Select(s => (s.Name, s.PlaysThrough, s.VenueIds.Count)));
        // Kept keeps its original path. Hello now points at the catalog copy on disc SC01 and
        // still has key change 2.
        Assert.Equal(new[] { (kept.FilePath, 0), ("/disc/Hello.mp3", 2) },
            (await singers.GetHistoryAsync(summaries[0].Id)).Select(h => (h.FilePath, h.KeyChange)));
    }

    [Fact]
    public async Task A_file_that_is_not_a_backup_or_is_from_a_newer_version_is_refused()
    {
        var file = Path.Combine(_db.Folder, "singers.json");
        foreach (var (text, says) in new[] {
            ("not json", "isn't a singers backup"),
            ("{}", "isn't a singers backup"),
            ("""{"Version":2,"Program":"DallaTia","Singers":[]}""", "newer version of DallaTia") })
        {
            File.WriteAllText(file, text);
            // Every refusal is an ImportException thrown by ReadAsync itself, before any database
            // is touched, and its message names the reason.
            Assert.Contains(says, (await Assert.ThrowsAsync<SingerBackup.ImportException>(() => SingerBackup.ReadAsync(file))).Message);
        }
    }

    [Fact]
    public async Task A_show_presenter_csv_history_is_imported_with_moved_songs_found_in_the_catalog()
    {
        var kept = Song("Kept");
        // Catalog songs for the CSV to match: Hello, Goodbye with no disc, and One and Two on disc
        // SF001.
        await new CatalogService(_db).ImportSongsAsync([new("/songs/Hello.mp3", "Hello, Goodbye", "Beatles", null, false),
            new("/songs/One.mp3", "One", "ABBA", "SF001", false), new("/songs/Two.mp3", "Two", "ABBA", "SF001", false)]);
        var csv = Path.Combine(_db.Folder, "history.csv");
        // Bob's disc is in the catalog, but none of its songs is his.
        File.WriteAllText(csv, $"""
            Singer,Track Path,Artist,Title,Key,Disc
            Ann,{kept.FilePath},Artist,Kept,2
            ann,"{Path.Combine(_db.Folder, "old", "Hello.mp3")}",Beatles,"Hello, Goodbye",-1
            Bob,/old/Lost.mp3,Nobody,Lost,,SF001
            ,/x.mp3,No,Singer,0
            """);
        var importer = new ShowPresenterImporter(_db);

        // The first run gives (2, 3, 0, 1, 1). The second run over the same file gives (0, 0, 3,
        // 1, 1), moving the 3 to the third field.
        Assert.Equal(new ShowPresenterImporter.ImportResult(2, 3, 0, 1, 1), await importer.ImportCsvAsync(csv));
        Assert.Equal(new ShowPresenterImporter.ImportResult(0, 0, 3, 1, 1), await importer.ImportCsvAsync(csv));
        // Bob is the second singer listed. His song keeps its own path because nothing on disc
        // SF001 matches Lost by Nobody.
        Assert.Equal("/old/Lost.mp3", (await _singers.GetHistoryAsync((await _singers.GetSingersAsync())[1].Id))[0].FilePath);
        var ann = (await _singers.GetSingersAsync())[0];
        // The "ann" row is merged into Ann, and each row keeps its key change from the CSV, 2 and
        // -1.
        Assert.Equal(new[] { "Kept 2", "Hello, Goodbye -1" }, await HistoryOf(ann.Id));
        // Hello, Goodbye is found in the catalog by title and artist, because its old path no
        // longer exists.
        Assert.Equal("/songs/Hello.mp3", (await _singers.GetHistoryAsync(ann.Id))[1].FilePath);

        // A CSV without the expected columns is refused with InvalidDataException.
        File.WriteAllText(csv, "Name,Date\nAnn,today\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => importer.ImportCsvAsync(csv));
    }

    [Fact]
    public void A_typed_name_matches_a_saved_singer_exactly_closely_or_not_at_all()
    {
        // Builds a summary where only the id, the name and the tonight flag matter to the matcher.
        static SingerSummary Saved(int id, string name, bool tonight = false) =>
            new(id, name, 0, null, 0, false, null, false, [], tonight);
        SingerSummary[] singers = [Saved(1, "Anne Marie"), Saved(2, "Anne-Marie", tonight: true), Saved(3, "Jonathan"), Saved(4, "John"), Saved(5, "Zoë Smith")];
        string Found(string typed)
        {
            var match = SingerMatcher.Find(typed, singers);
            return $"{match.Kind} {string.Join(",", match.Candidates.Select(c => c.Id))}";
        }

        // Case, spaces and an underscore don't matter, so both Anne Marie entries match exactly;
        // id 2, the one there tonight, is listed first.
        Assert.Equal("Exact 2,1", Found("  ANNE_marie "));
        // One slip in a long name, or the first name alone, is close.
        Assert.Equal("Close 3", Found("Jonathon"));
        Assert.Equal("Close 5", Found("zoe"));
        // A short name forgives nothing; punctuation alone is nobody.
        Assert.Equal("New ", Found("Jon"));
        Assert.Equal("New ", Found("?!"));
    }
}
