using System.Diagnostics.CodeAnalysis;
using DallaTia.Data;
using DallaTia.Models;
using DallaTia.Playback;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Singers;

/// <summary>
/// Keeps the singers list up to date as songs get queued. When a singer is entered into the queue
/// the song is added to that singer's history; requests remember their singer, so queued requests
/// appear in the history as they are sung while duplicate requests do not.
/// </summary>
public class SingerService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public SingerService(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<SingerSummary>> GetSingersAsync()
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            var singers = await db.Singers.AsNoTracking()
                .OrderBy(s => s.Name)
                .Select(s => new
                {
                    s.Id,
                    s.Name,
                    SongsSung = s.History.Count(h => h.SungAt != null),
                    LastSung = s.History.Max(h => h.SungAt),
                    SongCount = s.History.Count(),
                    s.PlaysThrough,
                    s.RequestsSingerId,
                    Venues = s.Venues.Select(v => new { v.Id, v.Tonight }).ToList()
                })
                .ToListAsync();

            var lengths = await GetSetListLengthsAsync(db);
            return singers.Select(s => new SingerSummary(
                s.Id, s.Name, s.SongsSung, s.LastSung, s.SongCount, s.PlaysThrough,
                null, false,
                s.Venues.Select(v => v.Id).ToList(),
                s.Venues.Any(v => v.Tonight),
                s.RequestsSingerId))
                .Select(s => lengths.TryGetValue(s.Id, out var length)
                    ? s with { Length = length.Length, LengthPartial = length.Partial }
                    : s)
                .ToList();
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// The lengths of the set lists in this database, keyed by their singer id: their entries'
    /// durations where their end times are known from analysis, plus their breaks, with the
    /// reading marked partial when some songs' ends weren't known.
    /// </summary>
    private static async Task<Dictionary<int, (TimeSpan Length, bool Partial)>> GetSetListLengthsAsync(AppDbContext db)
    {
        // Only set lists (PlaysThrough) are measured; singers taking rotation turns get no length
        // and keep a null Length in their summary.
        var entries = await db.SingerHistory.AsNoTracking()
            .Where(h => h.Singer.PlaysThrough)
            .Select(h => new { h.SingerId, h.FilePath, h.BreakBefore, h.BreakBeforeMs })
            .ToListAsync();
        var paths = entries.Select(e => e.FilePath).Distinct().ToList();
        // Songs whose analysis has no trailing silence start are left out here on purpose, so
        // every entry using them falls to the partial branch below rather than adding a guessed
        // duration.
        var songs = (await db.CatalogSongs.AsNoTracking()
                .Where(c => paths.Contains(c.FilePath) && c.TrailingSilenceStartMs != null)
                .Select(c => new { c.FilePath, c.LeadingSilenceEndMs, c.TrailingSilenceStartMs })
                .ToListAsync())
            .DistinctBy(c => c.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(c => c.FilePath, StringComparer.OrdinalIgnoreCase);

        var result = new Dictionary<int, (TimeSpan Length, bool Partial)>();
        foreach (var group in entries.GroupBy(e => e.SingerId))
        {
            var total = TimeSpan.Zero;
            bool found = false, partial = false;

            foreach (var entry in group)
            {
                var gap = Breaks.Length(entry.BreakBefore, entry.BreakBeforeMs);
                if (gap > TimeSpan.Zero)
                {
                    total += gap;
                    found = true;
                }

                if (songs.TryGetValue(entry.FilePath, out var timings))
                {
                    // The music runs from the end of the leading silence to the start of the
                    // trailing silence, as analysis measured them.
                    total += TimeSpan.FromMilliseconds(Math.Max(0, timings.TrailingSilenceStartMs!.Value - (timings.LeadingSilenceEndMs ?? 0)));
                    found = true;
                }
                else
                {
                    // One unmeasured song marks the whole reading partial, but its break before it
                    // has still been counted above.
                    partial = true;
                }
            }

            // A set list with neither a break nor one measured song gets no entry, so its summary
            // shows no length at all rather than a zero length.
            if (found)
                result[group.Key] = (total, partial);
        }

        return result;
    }

    public async Task<List<SingerHistory>> GetHistoryAsync(int singerId)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            return await db.SingerHistory.AsNoTracking()
                .Where(h => h.SingerId == singerId)
                .OrderBy(h => h.Position)
                .ThenBy(h => h.Id)
                .ToListAsync();
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task MoveSongAsync(int singerId, int fromIndex, int toIndex)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            // Renumber everything rather than swap two positions; set list histories accumulate
            // gaps as songs are removed.
            var history = await db.SingerHistory
                .Where(h => h.SingerId == singerId)
                .OrderBy(h => h.Position)
                .ThenBy(h => h.Id)
                .ToListAsync();
            // An out-of-range index or a move onto itself leaves the list untouched and saves
            // nothing.
            if (fromIndex < 0 || fromIndex >= history.Count ||
                toIndex < 0 || toIndex >= history.Count || fromIndex == toIndex)
                return;

            // For example, moving index 0 to index 2 in A, B, C gives B, C, A, renumbered 0, 1, 2.
            var item = history[fromIndex];
            history.RemoveAt(fromIndex);
            history.Insert(toIndex, item);
            for (var i = 0; i < history.Count; i++)
                history[i].Position = i;
            await db.SaveChangesAsync();
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Saves a song to a singer's list, unless the list already holds that exact file.
    /// Returns the new history item's id, or null when the song was already there.
    /// </summary>
    /// <param name="index">Where to put the song; the end when null.</param>
    public async Task<int?> SaveSongAsync(int singerId, CatalogSong song, int keyChange, int? index = null)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            var paths = await db.SingerHistory
                .Where(h => h.SingerId == singerId)
                .Select(h => h.FilePath)
                .ToListAsync();
            // Paths are compared without case, so the same file under differing case counts as
            // already saved.
            if (paths.Any(f => string.Equals(f, song.FilePath, StringComparison.OrdinalIgnoreCase)))
                return null;
        }
        finally { await db.DisposeAsync(); }

        // The duplicate check and the insert use separate contexts, with no transaction around
        // both.
        return await InsertAsync(singerId, index, new SingerHistory
        {
            SongName = song.SongName,
            ArtistName = song.ArtistName,
            DiscName = song.DiscName,
            FilePath = song.FilePath,
            KeyChange = keyChange
        });
    }

    /// <summary>
    /// Adds a singer or a set list to the database, keyed by name: an existing one of that name
    /// is returned as is, so adding one twice doesn't duplicate it.
    /// </summary>
    /// <returns>The singer's or set list's id.</returns>
    public async Task<int> AddAsync(string name, bool setList = false)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            return await FindOrCreateIdAsync(db, name, setList);
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Saves a list of songs as the set list of that name, creating it if needed and replacing
    /// whatever songs it held: they're written in the given order at positions 0, 1... with each
    /// file held once.
    /// <para>A list of the same name that is a *singer* - one that takes a turn in the
    /// rotation - is refused rather than converted.</para>
    /// </summary>
    /// <returns>The set list's id and how many songs it now holds.</returns>
    public async Task<(int Id, int Songs)> SaveSetListAsync(string name, IEnumerable<SongToQueue> songs)
    {
        name = name.Trim();
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            // The transaction keeps the delete of the old songs and the writing of the new ones
            // together, so a failure leaves the previous set list in place.
            await using var transaction = await db.Database.BeginTransactionAsync();
            // Checked before FindOrCreateIdAsync, which would otherwise return the singer's id and
            // let the set list overwrite that singer's history.
            if (await db.Singers.AnyAsync(s => s.Name == name && !s.PlaysThrough))
                throw new InvalidOperationException(name + " is a singer, not a set list: choose another name for the set list");

            var id = await FindOrCreateIdAsync(db, name, setList: true);

            // ExecuteDeleteAsync runs straight away in the database, outside change tracking, so
            // the old rows are gone before the new ones are added.
            await db.SingerHistory.Where(h => h.SingerId == id).ExecuteDeleteAsync();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var position = 0;
            foreach (var song in songs)
            {
                // Repeated files, compared without case, are dropped, and the first occurrence
                // keeps its place in the order.
                if (!seen.Add(song.FilePath))
                    continue;

                db.SingerHistory.Add(new SingerHistory
                {
                    SingerId = id,
                    Position = position++,
                    SongName = song.SongName,
                    ArtistName = song.ArtistName,
                    DiscName = song.DiscName,
                    FilePath = song.FilePath,
                    KeyChange = SongKey.Clamp(song.KeyChange),
                    BreakBefore = song.BreakBefore,
                    BreakBeforeMs = song.BreakBefore is Break.Silence or Break.Filler
                        ? song.BreakBeforeMs
                        : null
                });
            }

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            // position has been advanced once per song written, so it is the number of songs the
            // set list now holds.
            return (id, position);
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task SetBreakAsync(int historyId, Break kind, int? lengthMs)
    {
        // Only silence and a filler file carry a length - anything else keeps the field clear.
        lengthMs = kind is Break.Silence or Break.Filler ? lengthMs : null;

        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            await db.SingerHistory.Where(h => h.Id == historyId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(h => h.BreakBefore, kind)
                    .SetProperty(h => h.BreakBeforeMs, lengthMs));
        }
        finally { await db.DisposeAsync(); }
    }

    private async Task<int> InsertAsync(int singerId, int? index, SingerHistory item)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            // Renumber everything, so the new song lands where it was asked for.
            var history = await db.SingerHistory
                .Where(h => h.SingerId == singerId)
                .OrderBy(h => h.Position)
                .ThenBy(h => h.Id)
                .ToListAsync();

            item.SingerId = singerId;
            // The index is clamped into the list: with three songs, -5 puts the song first and 99
            // puts it last, at position 3.
            history.Insert(Math.Clamp(index ?? history.Count, 0, history.Count), item);

            for (var i = 0; i < history.Count; i++)
                history[i].Position = i;

            // The renumbered existing rows are tracked from the query above, so this one save
            // writes their new positions along with the new row.
            db.SingerHistory.Add(item);
            await db.SaveChangesAsync();
            // The id is only filled in by SaveChangesAsync, which is why it is read after the
            // save.
            return item.Id;
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task RemoveSongAsync(int historyId)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            // SingerHistory.Position is deliberately not renumbered after a removal. Everything
            // that walks a singer's history reads in Position order and tolerates the gaps that
            // leaves.
            await db.SingerHistory.Where(h => h.Id == historyId).ExecuteDeleteAsync();
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task ChangeKeyAsync(int historyId, int keyChange)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            // The key change is clamped before it is written, the same as when set lists and
            // queued songs are saved.
            await db.SingerHistory.Where(h => h.Id == historyId)
                .ExecuteUpdateAsync(s => s.SetProperty(h => h.KeyChange, SongKey.Clamp(keyChange)));
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Alters a singer's profile. Renaming a singer carries the new name across to the rotation
    /// and queue entries, which hold a copied name.
    /// </summary>
    /// <returns>false when the new name is already taken by another singer.</returns>
    public async Task<bool> EditAsync(int singerId, string newName, bool playsThrough)
    {
        newName = newName.Trim();
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            // The transaction keeps the name check, the rename and the copied names on rotation
            // and queue entries consistent with one another.
            await using var transaction = await db.Database.BeginTransactionAsync();
            // Returning here leaves the transaction uncommitted, so nothing is changed when the
            // name is taken.
            if (await db.Singers.AnyAsync(s => s.Name == newName && s.Id != singerId))
                return false;

            await db.Singers.Where(s => s.Id == singerId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Name, newName).SetProperty(x => x.PlaysThrough, playsThrough));

            await db.Performers.Where(p => p.SingerId == singerId)
                .ExecuteUpdateAsync(p => p.SetProperty(x => x.SingerName, newName));
            await db.PerformerSongs.Where(s => s.SingerId == singerId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.SingerName, newName));

            await transaction.CommitAsync();
            return true;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Points a singer's requests at another singer's list - presenter-managed when
    /// several people share one queue. <c>null</c> puts it back on the singer's own list.
    /// </summary>
    public async Task LinkRequestsSingerAsync(int singerId, string? requestsSingerId)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            await using var transaction = await db.Database.BeginTransactionAsync();

            // Only one singer is routed to a given list at a time, so any other singer linked
            // to the same one is unlinked first.
            await db.Singers.Where(s => s.RequestsSingerId == requestsSingerId && s.Id != singerId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.RequestsSingerId, (string?)null));

            await db.Singers.Where(s => s.Id == singerId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.RequestsSingerId, requestsSingerId));
            await transaction.CommitAsync();
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task DeleteAsync(int singerId)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            await db.Singers.Where(s => s.Id == singerId).ExecuteDeleteAsync();
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Where a singer is in the rotation: how many singers will sing before they come round
    /// again - null when they are not in it at all. Singers with no songs queued are passed over
    /// the same way the rotation passes them over.
    /// </summary>
    public async Task<int?> CountSingersAheadAsync(int singerId)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            var rotation = await db.Performers.AsNoTracking()
                .Where(p => !p.IsQueue)
                .OrderBy(p => p.Position)
                .Select(p => new { p.SingerId, p.NextUp, HasSongs = p.Songs.Any() })
                .ToListAsync();

            if (!rotation.Any(p => p.SingerId == singerId))
                return null;

            // FindIndex gives -1 when no performer is marked NextUp; counting then starts from the
            // first rotation slot.
            var next = Math.Max(0, rotation.FindIndex(p => p.NextUp));
            var ahead = 0;
            // Walks at most one full lap from the next-up singer. For example, with A, B, C, D and
            // C next up, asking about B counts C, D and A, each only if it has songs queued, so
            // the answer is 0 to 3.
            for (var i = 0; i < rotation.Count; i++)
            {
                var performer = rotation[(next + i) % rotation.Count];
                // The singer's own entry ends the walk whether or not it has songs, so a singer
                // who is next up always gets 0.
                if (performer.SingerId == singerId)
                    break;
                if (performer.HasSongs)
                    ahead++;
            }
            return ahead;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>How many queued songs there are ahead of this singer's last song in the queue,
    /// or null when the queue doesn't hold the singer at all.</summary>
    public async Task<int?> CountQueueSongsAheadAsync(int singerId)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            var queue = (await db.PerformerSongs.AsNoTracking()
                .Where(s => s.Performer.IsQueue)
                .OrderBy(s => s.Position)
                .Select(s => s.SingerId)
                .ToListAsync())
                .FindLastIndex(id => id == singerId);

            // The index of the singer's last queued song equals the number of queued songs in
            // front of it; -1 means the singer has nothing in the queue.
            return queue >= 0 ? queue : null;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Adds songs to the end of the shared queue under a singer's name, creating the queue if
    /// there isn't one yet.
    /// </summary>
    /// <returns>How many songs were added.</returns>
    public async Task<int> AddToQueueAsync(int singerId, IEnumerable<SongToQueue> songs)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            await using var transaction = await db.Database.BeginTransactionAsync();

            // Only the first queue performer is used; it is created on first use and saved at once
            // so its id can be given to the songs below.
            var queue = await db.Performers.FirstOrDefaultAsync(p => p.IsQueue);
            if (queue is null)
            {
                queue = new Performer
                {
                    SingerName = "Queue",
                    PlaysThrough = true,
                    IsQueue = true
                };
                db.Performers.Add(queue);
                await db.SaveChangesAsync();
            }

            var name = await db.Singers.Where(s => s.Id == singerId)
                .Select(s => s.Name).SingleAsync();

            // Positions continue after the highest one in the queue; an empty queue starts at 0,
            // so its first song takes position 1.
            var position = await db.PerformerSongs
                .Where(s => s.PerformerId == queue.Id)
                .MaxAsync(s => (int?)s.Position) ?? 0;

            // The songs are materialised once so the path list and the loop below read the same
            // sequence.
            songs = songs.ToList();
            var paths = songs.Select(s => s.FilePath).ToList();
            var catalog = (await db.CatalogSongs.AsNoTracking()
                    .Where(c => paths.Contains(c.FilePath))
                        .Select(c => new { c.FilePath, c.LeadingSilenceEndMs, c.TrailingSilenceStartMs })
                    .ToListAsync())
                .ToDictionary(c => c.FilePath, StringComparer.OrdinalIgnoreCase);

            var added = 0;
            // Unlike queueing on a rotation entry, songs here are not checked against files
            // already queued; each one is added.
            foreach (var song in songs)
            {
                var timings = catalog.GetValueOrDefault(song.FilePath);
                var queued = song.ToPerformerSong(queue.Id, ++position,
                    timings?.LeadingSilenceEndMs, timings?.TrailingSilenceStartMs);
                // The singer's name is copied onto each queued song, which is why EditAsync
                // renames these rows too.
                queued.SingerName = name;
                queued.SingerId = singerId;
                db.PerformerSongs.Add(queued);
                added++;
            }

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            return added;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>Puts a singer into the rotation, unless they are already in it.</summary>
    /// <returns>Whether the singer joined the rotation.</returns>
    public async Task<bool> AddToRotationAsync(int singerId)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            await using var transaction = await db.Database.BeginTransactionAsync();
            // Any performer row for this singer counts as being in the rotation already.
            if (await db.Performers.AnyAsync(p => p.SingerId == singerId))
                return false;

            await JoinRotationAsync(db, singerId);
            await transaction.CommitAsync();
            return true;
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Queues songs on a singer's rotation entry, putting the singer into the rotation first
    /// if they aren't in it. Files the singer already has queued are skipped.
    /// </summary>
    public async Task<QueueResult> QueueSongsAsync(int singerId, IEnumerable<SongToQueue> songs)
    {
        var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            await using var transaction = await db.Database.BeginTransactionAsync();

            var performer = await db.Performers.FirstOrDefaultAsync(p => p.SingerId == singerId);
            // Recorded before joining so the result can tell the caller the singer was added to
            // the rotation.
            var joinedRotation = performer is null;
            if (performer is null)
                performer = await JoinRotationAsync(db, singerId);

            var (added, skipped) = await AddToListAsync(db, performer.Id, songs);
            await transaction.CommitAsync();
            return new QueueResult(added, skipped, joinedRotation);
        }
        finally { await db.DisposeAsync(); }
    }

    /// <summary>
    /// Puts a singer into the active rotation, in the next free slot at the end. Set lists
    /// take no rotation turn and are refused.
    /// </summary>
    private static async Task<Performer> JoinRotationAsync(AppDbContext db, int singerId)
    {
        var singer = await db.Singers.Where(s => s.Id == singerId)
            .Select(s => new { s.Name, s.PlaysThrough })
            .SingleAsync();
        // Set lists are refused here, so every caller that joins a singer to the rotation throws
        // for them.
        if (singer.PlaysThrough)
            throw new InvalidOperationException(SetListNotInRotation(singer.Name));

        // The highest position is taken over all performers, queue included; with none the new one
        // takes position 1.
        var position = await db.Performers.MaxAsync(p => (int?)p.Position) ?? 0;
        var performer = new Performer
        {
            SingerName = singer.Name,
            SingerId = singerId,
            Position = position + 1
        };
        db.Performers.Add(performer);
        await db.SaveChangesAsync();
        return performer;
    }

    private static async Task<(int Added, int Skipped)> AddToListAsync(AppDbContext db, int performerId, IEnumerable<SongToQueue> songs)
    {
        var existing = await db.PerformerSongs.AsNoTracking()
            .Where(s => s.PerformerId == performerId)
            .Select(s => s.FilePath)
            .ToListAsync();
        // Seeded with the files already queued and grown as songs are added, so repeats both
        // against the existing list and within this batch are skipped and counted.
        var seen = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var position = await db.PerformerSongs.AsNoTracking()
            .Where(s => s.PerformerId == performerId)
            .MaxAsync(s => (int?)s.Position) ?? 0;

        // Materialised once, since the sequence is walked for the paths and again in the loop.
        songs = songs.ToList();
        var paths = songs.Select(s => s.FilePath).ToList();
        var catalog = (await db.CatalogSongs.AsNoTracking()
                .Where(c => paths.Contains(c.FilePath))
                .Select(c => new { c.FilePath, c.LeadingSilenceEndMs, c.TrailingSilenceStartMs })
                .ToListAsync())
            .ToDictionary(c => c.FilePath, StringComparer.OrdinalIgnoreCase);

        var added = 0;
        var skipped = 0;
        foreach (var song in songs)
        {
            if (!seen.Add(song.FilePath))
            {
                skipped++;
                continue;
            }

            var timings = catalog.GetValueOrDefault(song.FilePath);
            db.PerformerSongs.Add(song.ToPerformerSong(performerId, ++position,
                timings?.LeadingSilenceEndMs, timings?.TrailingSilenceStartMs));
            added++;
        }

        await db.SaveChangesAsync();
        return (added, skipped);
    }

    /// <summary>
    /// The message given when a set list is asked to join the rotation - which it does not,
    /// since set lists play in the queue.
    /// </summary>
    public static string SetListNotInRotation(string name)
        => name + " is a set list, which plays in the queue rather than the rotation: right-click the Rotation button to switch to the Queue";

    /// <summary>
    /// The id of a singer of this name, creating one if there isn't one yet - what
    /// <see cref="AddAsync"/> and saving a set list both need.
    /// </summary>
    public static async Task<int> FindOrCreateIdAsync(AppDbContext db, string name, bool setList = false, bool joinTonightsVenue = true)
    {
        name = name.Trim();
        // The lookup is by trimmed name; an existing singer or set list of that name is returned
        // whatever its PlaysThrough.
        var existing = await db.Singers.Where(s => s.Name == name).Select(s => (int?)s.Id).FirstOrDefaultAsync();
        if (existing is not null)
            return existing.Value;

        // A new singer is linked to tonight's venue from the start unless the caller says otherwise.
        var singer = new Singer { Name = name, PlaysThrough = setList, CreatedAt = DateTime.Now };
        db.Singers.Add(singer);
        // Saved before the venue join because the new singer's id is only known after the save.
        await db.SaveChangesAsync();
        if (joinTonightsVenue)
            await VenueService.JoinTonightsVenueAsync(db, singer.Id);
        return singer.Id;
    }

    /// <param name="RequestsSingerId">The shared singer a presenter has routed requests to - null while the singer keeps their own queue.</param>
    public record SingerSummary(int Id, string Name, int SongsSung, DateTime? LastSung, int SongCount, bool PlaysThrough,
        TimeSpan? Length, bool LengthPartial, IReadOnlyList<int> VenueIds, bool AtTonightsVenue, string? RequestsSingerId = null);

    public record QueueResult(int Added, int Skipped, bool JoinedRotation);

    /// <summary>Everything needed to put a song onto a singer's list or a set list.</summary>
    public record SongToQueue(string SongName, string ArtistName, string DiscName, string FilePath,
        int KeyChange = 0, Break BreakBefore = Break.None, int? BreakBeforeMs = null)
    {
        /// <summary>
        /// Copies the break and key change along with the song, so a history item can be queued
        /// again unchanged.
        /// </summary>
        public static SongToQueue From(SingerHistory song) =>
            new(song.SongName, song.ArtistName, song.DiscName, song.FilePath, song.KeyChange,
                song.BreakBefore, song.BreakBeforeMs);

        internal PerformerSong ToPerformerSong(int performerId, int position, int? startMs, int? endMs) => new()
        {
            PerformerId = performerId,
            Position = position,
            SongName = SongName,
            ArtistName = ArtistName,
            DiscName = DiscName,
            FilePath = FilePath,
            StartMs = startMs,
            EndMs = endMs,
            KeyChange = SongKey.Clamp(KeyChange),
            BreakBefore = BreakBefore,
            BreakBeforeMs = BreakBeforeMs
        };
    }
}
