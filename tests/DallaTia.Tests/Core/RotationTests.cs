using DallaTia.Catalog;
using DallaTia.Models;
using DallaTia.Rotation;
using DallaTia.Singers;
using Microsoft.EntityFrameworkCore;
using static DallaTia.Rotation.RotationService;

namespace DallaTia.Tests.Core;

/// <summary>The rotation as RotationScreen drives it: real services on a scratch database.</summary>
public sealed class RotationTests : IDisposable
{
    private readonly ScratchDatabase _db = new();
    private readonly CatalogService _catalog;
    private readonly RotationService _rotation;

    public RotationTests()
    {
        _catalog = new(_db);
        _rotation = new(_db, _catalog);
    }

    public void Dispose() => _db.Dispose();

    /// <summary>A song file made in the folder, as the catalog hands songs on.</summary>
    internal static CatalogSong Song(string folder, string title, string artist = "Artist")
    {
        var path = Path.Combine(folder, $"{artist} - {title}.mp3");
        File.WriteAllBytes(path, [0xFF, 0xFB, 0x90, 0x00]);
        return new() { SongName = title, ArtistName = artist, FilePath = path };
    }

    private CatalogSong Song(string title) => Song(_db.Folder, title);

    private async Task<int> AddAsync(Performer performer, string title) =>
        (await _rotation.AddSongAsync(performer.Id, Song(title))).SongId!.Value;

    /// <summary>The rotation as "Name" + position, in order.</summary>
    private async Task<string[]> Names() =>
        (await _rotation.ListQueueAsync()).Select(p => p.SingerName + p.Position).ToArray();

    private async Task<string[]> Songs(int index = 0) =>
        (await _rotation.ListQueueAsync())[index].Songs.Select(s => s.SongName + s.Position).ToArray();

    private async Task<List<SingerHistory>> History(string singer)
    {
        await using var db = _db.CreateDbContext();
        return await db.SingerHistory.Where(h => h.Singer!.Name == singer).OrderBy(h => h.Position).ToListAsync();
    }

    [Fact]
    public async Task Singers_join_last_and_are_saved_unless_one_off()
    {
        await _rotation.GetQueueAsync();
        var ann = await _rotation.AddPerformerAsync(" Ann ", oneOff: false);
        var bob = await _rotation.AddPerformerAsync("Bob", oneOff: true);

        Assert.Equal(new[] { "Ann1", "Bob2" }, await Names());
        Assert.Null(bob.SingerId);
        Assert.Equal([new SavedSinger(ann.SingerId!.Value, "Ann")], await _rotation.GetSingersAsync());
    }

    [Fact]
    public async Task A_song_goes_on_the_list_where_asked_once_and_into_the_singers_history()
    {
        var ann = await _rotation.AddPerformerAsync("Ann", false);
        var first = await _rotation.AddSongAsync(ann.Id, Song("One"));
        var again = await _rotation.AddSongAsync(ann.Id, Song("One"));
        await _rotation.AddSongAsync(ann.Id, Song("Two"), insertIndex: 0);

        Assert.True(first.SavedToSinger);
        Assert.Equal((first.SongId, true), (again.SongId, again.AlreadyOnList));
        Assert.Equal(new[] { "Two1", "One2" }, await Songs());
        Assert.Equal(new[] { "One", "Two" }, (await History("Ann")).Select(h => h.SongName));
    }

    [Fact]
    public async Task A_file_that_cannot_be_opened_is_refused_and_the_catalog_told_either_way()
    {
        var gone = new CatalogSong { SongName = "Gone", ArtistName = "A", FilePath = Path.Combine(_db.Folder, "no folder", "Gone.mp3") };
        var back = Song("Back");
        back.Unreadable = true;
        await _catalog.ImportSongsAsync([new(gone.FilePath, "Gone", "A", null, false), new(back.FilePath, "Back", "Artist", null, false, Unreadable: true)]);
        var ann = await _rotation.AddPerformerAsync("Ann", false);

        var refused = await _rotation.AddSongAsync(ann.Id, gone);
        var added = await _rotation.AddSongAsync(ann.Id, back);

        Assert.Equal((null, "Gone can't be added: the file is missing"), (refused.SongId, refused.Problem));
        Assert.Null(added.Problem);
        Assert.True((await _catalog.FindByFileAsync(gone.FilePath))!.Unreadable);
        Assert.False((await _catalog.FindByFileAsync(back.FilePath))!.Unreadable);
        Assert.Equal(new[] { "Back1" }, await Songs());
    }

    [Fact]
    public async Task Moving_a_singer_or_a_song_shifts_the_ones_between()
    {
        var ann = await _rotation.AddPerformerAsync("Ann", true);
        await _rotation.AddPerformerAsync("Bob", true);
        var cat = await _rotation.AddPerformerAsync("Cat", true);
        foreach (var title in new[] { "One", "Two", "Three" }) await AddAsync(ann, title);

        await _rotation.MovePerformerAsync(cat.Id, 0);
        Assert.Equal(new[] { "Cat1", "Ann2", "Bob3" }, await Names());
        await _rotation.MovePerformerAsync(cat.Id, 2);
        Assert.Equal(new[] { "Ann1", "Bob2", "Cat3" }, await Names());

        var songs = (await _rotation.ListQueueAsync())[0].Songs;
        await _rotation.MoveSongInQueueAsync(songs[2].Id, 0);
        Assert.Equal(new[] { "Three1", "One2", "Two3" }, await Songs());
        await _rotation.MoveSongInQueueAsync(songs[2].Id, 2);
        Assert.Equal(new[] { "One1", "Two2", "Three3" }, await Songs());
    }

    [Fact]
    public async Task Removing_a_singer_or_a_song_closes_the_gap_and_an_unknown_id_changes_nothing()
    {
        var ann = await _rotation.AddPerformerAsync("Ann", true);
        var bob = await _rotation.AddPerformerAsync("Bob", true);
        await _rotation.AddPerformerAsync("Cat", true);
        var one = await AddAsync(ann, "One");
        await AddAsync(ann, "Two");

        // An unknown id once read as position 0 and moved everyone.
        await _rotation.MovePerformerAsync(999, 0);
        await _rotation.RemovePerformerAsync(999);
        Assert.Equal(new[] { "Ann1", "Bob2", "Cat3" }, await Names());

        await _rotation.RemovePerformerAsync(bob.Id);
        await _rotation.RemoveSongAsync(one);
        Assert.Equal(new[] { "Ann1", "Cat2" }, await Names());
        Assert.Equal(new[] { "Two1" }, await Songs());
    }

    [Fact]
    public async Task A_rename_is_refused_for_a_name_in_the_rotation_or_saved_and_else_reaches_every_copy()
    {
        var queue = await _rotation.GetQueueAsync();
        var ann = await _rotation.AddPerformerAsync("Ann", false);
        await _rotation.AddPerformerAsync("Bob", true);
        await new SingerService(_db).AddAsync("Cat");
        await _rotation.AddSongAsync(queue.Id, Song("One"), singer: new("Ann", ann.SingerId));

        Assert.Equal(RenameResult.NameInRotation, await _rotation.RenamePerformerAsync(ann.Id, "bob"));
        Assert.Equal(RenameResult.NameSaved, await _rotation.RenamePerformerAsync(ann.Id, "Cat"));
        Assert.Equal(RenameResult.Renamed, await _rotation.RenamePerformerAsync(ann.Id, " Anna "));

        Assert.Equal(new[] { "Anna1", "Bob2" }, await Names());
        Assert.Equal("Anna", (await _rotation.GetQueueAsync()).Songs.Single().SingerName);
        Assert.Equal(["Anna", "Cat"], (await _rotation.GetSingersAsync()).Select(s => s.Name));
    }

    [Fact]
    public async Task Next_up_is_one_singer_and_turns_wrap_round_past_singers_with_no_songs()
    {
        var ann = await _rotation.AddPerformerAsync("Ann", true);
        await _rotation.AddPerformerAsync("Bob", true);
        var cat = await _rotation.AddPerformerAsync("Cat", true);
        await AddAsync(ann, "One");
        await AddAsync(cat, "Two");

        await _rotation.SetNextUpAsync(ann.Id);
        await _rotation.SetNextUpAsync(cat.Id);
        var rotation = await _rotation.ListQueueAsync();

        Assert.Equal(new[] { cat.Id }, rotation.Where(p => p.NextUp).Select(p => p.Id));
        Assert.Equal(ann.Id, HostTurns.NextAfter(rotation, cat.Id));
        Assert.Null(HostTurns.NextAfter(rotation, 999));
        Assert.Equal(["Cat", "Ann"], HostTurns.UpNext(rotation, cat.Id));
    }

    [Fact]
    public async Task A_played_song_is_stamped_once_in_the_singers_history()
    {
        var ann = await _rotation.AddPerformerAsync("Ann", false);
        var one = await AddAsync(ann, "One");

        Assert.True(await _rotation.RecordPlayedAsync(ann.Id, one, removeWhenPlayed: false));
        Assert.False(await _rotation.RecordPlayedAsync(ann.Id, one, removeWhenPlayed: false));
        var played = (await _rotation.ListQueueAsync())[0].Songs.Single().PlayedAt;
        Assert.NotNull(played);
        Assert.Equal(played, Assert.Single(await History("Ann")).SungAt);

        // Removing it afterwards takes it off the list without a second history row.
        Assert.True(await _rotation.RecordPlayedAsync(ann.Id, one, removeWhenPlayed: true));
        Assert.Empty(await Songs());
        Assert.Single(await History("Ann"));
    }

    [Fact]
    public async Task A_song_marked_sung_leaves_the_list_for_the_history_and_next_up_moves_on()
    {
        var ann = await _rotation.AddPerformerAsync("Ann", false);
        var bob = await _rotation.AddPerformerAsync("Bob", true);
        var one = await AddAsync(ann, "One");

        Assert.False(await _rotation.MarkSungAsync(bob.Id, one, bob.Id));
        Assert.True(await _rotation.MarkSungAsync(ann.Id, one, bob.Id));

        var rotation = await _rotation.ListQueueAsync();
        Assert.Empty(rotation[0].Songs);
        Assert.Equal(new[] { false, true }, rotation.Select(p => p.NextUp));
        Assert.NotNull(Assert.Single(await History("Ann")).SungAt);
    }

    [Fact]
    public async Task Clearing_the_rotation_keeps_the_queue_and_the_saved_singers()
    {
        var queue = await _rotation.GetQueueAsync();
        await _rotation.AddSongAsync(queue.Id, Song("One"));
        await AddAsync(await _rotation.AddPerformerAsync("Ann", false), "Two");

        await _rotation.ClearAsync();

        Assert.Empty(await _rotation.ListQueueAsync());
        Assert.Single((await _rotation.GetQueueAsync()).Songs);
        Assert.Single(await History("Ann"));
    }

    [Fact]
    public async Task The_queue_holds_songs_for_named_singers_with_breaks_before_them()
    {
        var queue = await _rotation.GetQueueAsync();
        var annId = await _rotation.SaveSingerAsync("Ann");
        var one = Song("One");
        var forAnn = await _rotation.AddSongAsync(queue.Id, one, singer: new("Ann", annId));
        var forBob = await _rotation.AddSongAsync(queue.Id, one, singer: new("Bob", null));
        var nobody = await _rotation.AddSongAsync(queue.Id, Song("Two"));
        await _rotation.SetBreakAsync(forBob.SongId!.Value, Break.Silence, 5000);
        await _rotation.SetBreakAsync(nobody.SongId!.Value, Break.Pause, 5000);

        var again = await _rotation.GetQueueAsync();
        Assert.Equal(queue.Id, again.Id);
        Assert.Equal(new (string?, string, Break, int?)[] { ("Ann", "One", Break.None, null), ("Bob", "One", Break.Silence, 5000), (null, "Two", Break.Pause, null) },
            again.Songs.Select(s => (s.SingerName, s.SongName, s.BreakBefore, s.BreakBeforeMs)));
        Assert.True(forAnn.SavedToSinger);
        await using var db = _db.CreateDbContext();
        Assert.Equal(annId, Assert.Single(db.SingerHistory).SingerId);
    }

    [Fact]
    public async Task A_key_change_reaches_the_queue_singers_history_and_comes_back_next_time()
    {
        var queue = await _rotation.GetQueueAsync();
        var ann = await _rotation.AddPerformerAsync("Ann", false);
        var one = Song("One");
        var queued = (await _rotation.AddSongAsync(queue.Id, one, singer: new("Ann", ann.SingerId))).SongId!.Value;

        Assert.True(await _rotation.SetKeyChangeAsync(queued, 3));
        Assert.Equal(3, Assert.Single(await History("Ann")).KeyChange);
        // Once played, the history row is the one sung at that time.
        await _rotation.RecordPlayedAsync(queue.Id, queued, removeWhenPlayed: false);
        Assert.True(await _rotation.SetKeyChangeAsync(queued, -2));
        Assert.Equal(-2, Assert.Single(await History("Ann")).KeyChange);

        await _rotation.AddSongAsync(ann.Id, one, keyChange: 0);
        Assert.Equal(-2, (await _rotation.ListQueueAsync())[0].Songs.Single().KeyChange);
    }

    [Fact]
    public async Task Making_a_singer_one_off_unsaves_only_one_new_tonight_with_no_earlier_songs()
    {
        var ann = await _rotation.AddPerformerAsync("Ann", false);
        var bob = await _rotation.AddPerformerAsync("Bob", false);
        var cat = await _rotation.AddPerformerAsync("Cat", false);
        await AddAsync(ann, "One");
        await AddAsync(cat, "Two");
        await using (var db = _db.CreateDbContext())
        {
            await db.Singers.Where(s => s.Name == "Bob").ExecuteUpdateAsync(s => s.SetProperty(x => x.CreatedAt, DateTime.Now.AddDays(-7)));
            await db.SingerHistory.Where(h => h.SongName == "Two").ExecuteUpdateAsync(s => s.SetProperty(x => x.SungAt, DateTime.Now.AddDays(-7)));
        }

        Assert.Equal(SavedChange.SavedBefore, await _rotation.SaveOrderAsync(bob.Id));
        Assert.Equal(SavedChange.SavedBefore, await _rotation.SaveOrderAsync(cat.Id));
        Assert.Equal(SavedChange.Done, await _rotation.SaveOrderAsync(ann.Id));

        var rotation = await _rotation.ListQueueAsync();
        Assert.Equal(new int?[] { null, bob.SingerId, cat.SingerId }, rotation.Select(p => p.SingerId));
        Assert.Single(rotation[0].Songs);
        Assert.Equal(["Bob", "Cat"], (await _rotation.GetSingersAsync()).Select(s => s.Name));
    }

    [Fact]
    public async Task Saving_a_one_off_singer_keeps_their_songs_unless_the_name_is_saved_already()
    {
        var bob = await _rotation.AddPerformerAsync("Bob", true);
        var ann = await _rotation.AddPerformerAsync("ann", true);
        await AddAsync(bob, "One");
        await new SingerService(_db).AddAsync("Ann");

        Assert.Equal(SavedChange.NameSaved, await _rotation.SaveSingerAsync(ann.Id));
        Assert.Equal(SavedChange.Done, await _rotation.SaveSingerAsync(bob.Id));

        var rotation = await _rotation.ListQueueAsync();
        Assert.NotNull(rotation[0].SingerId);
        Assert.Null(rotation[1].SingerId);
        Assert.Equal("One", Assert.Single(await History("Bob")).SongName);
    }
}
