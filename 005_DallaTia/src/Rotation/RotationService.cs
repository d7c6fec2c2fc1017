using DallaTia.Data;
using DallaTia.Models;
using DallaTia.Singers;
using Microsoft.EntityFrameworkCore;
using DallaTia.Catalog;

namespace DallaTia.Rotation;

public partial class RotationService(IDbContextFactory<AppDbContext> dbFactory, CatalogService catalog)
{
    internal const string QueueName = "Queue";

    // The pieces of this class name the one factory four ways.
    private IDbContextFactory<AppDbContext> wg => dbFactory;
    private IDbContextFactory<AppDbContext> contextFactory => dbFactory;
    private IDbContextFactory<AppDbContext> _dbContextFactory => dbFactory;

    public async Task<Performer> AddPerformerAsync(string name, bool oneOff)
    {
        // Leading and trailing spaces are trimmed, so " Sam " and "Sam" are stored alike.
        var performer = new Performer { SingerName = name.Trim(), OneOff = oneOff };

        var db = await dbFactory.CreateDbContextAsync();
        try
        {
            // A singer for more than tonight is saved, and joins at the end of the rotation.
            if (!oneOff)
                performer.SingerId = await SingerService.FindOrCreateIdAsync(db, performer.SingerName);
            performer.Position = (await db.Performers.MaxAsync(p => (int?)p.Position) ?? 0) + 1;
            db.Performers.Add(performer);
            await db.SaveChangesAsync();
            // The caller gets an empty song list rather than null, without another read.
            performer.Songs = [];
            return performer;
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task<AddSongResult> AddSongAsync(int performerId, CatalogSong song,
        int? insertIndex = null, int keyChange = 0, QueueSinger? singer = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // A specific singer overrides the default, which is the performer's
        // own singer.
        var resolved = singer ?? await db.Performers
            .Where(p => p.Id == performerId)
            .Select(p => new QueueSinger(p.SingerName, p.SingerId))
            .SingleAsync();

        // If the singer has a remembered key for this exact file, it wins
        // over the one passed in.
        if (resolved.SingerId is int savedSingerId)
        {
            // Zero-key rows are skipped so that a plain later performance does not hide an older
            // real key. If the newest row has key 0 and an older one has +2, +2 comes back.
            var remembered = await db.SingerHistory
                .Where(h => h.SingerId == savedSingerId
                         && h.FilePath == song.FilePath
                         && h.KeyChange != 0)
                .OrderByDescending(h => h.SungAt)
                .Select(h => h.KeyChange)
                .FirstOrDefaultAsync();

            // Zero is also the default when nothing matches, so only a nonzero result counts as
            // remembered. Otherwise the passed-in key stands.
            if (remembered != 0)
                keyChange = remembered;
        }

        return await AddSongToRotationAsync(song, performerId, singer, insertIndex, keyChange);
    }

    /// <summary>
    /// The queue — the performer that plays through all night.
    /// The row is created on first use and then reused forever: the queue
    /// is singular, so deleting it when "delete when played" empties it
    /// would just leave the next caller reinventing the row.
    /// </summary>
    public Task<Performer> GetQueueAsync() => Task.Run(async () =>
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // The queue is read without tracking and with its songs in position order. The same query
        // runs again after the insert, so a newly created queue comes back in the same shape.
        var queue = await QueryQueue(db).FirstOrDefaultAsync();
        if (queue is not null) return queue;

        db.Performers.Add(new()
        {
            SingerName   = QueueName,
            PlaysThrough = true,
            IsQueue      = true
        });
        await db.SaveChangesAsync();

        return await QueryQueue(db).FirstAsync();
    });

    /// <summary>
    /// Add-to-roster from the queue's singer editor — the very
    /// <see cref="SingerService.FindOrCreateIdAsync"/> the song list's
    /// search boxes use for the same job.
    /// </summary>
    public async Task<int> SaveSingerAsync(string name)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The flags are passed through unchanged. Their meaning lies in SingerService.
        return await SingerService.FindOrCreateIdAsync(db, name, false, true);
    }

    private static IQueryable<Performer> QueryQueue(AppDbContext db) =>
        db.Performers.AsNoTracking()
            .Include(p => p.Songs.OrderBy(s => s.Position))
            .Where(p => p.IsQueue);

    /// <summary>Turn the song's silence or filler break on or off.</summary>
    public async Task SetBreakAsync(int performerSongId, Break kind, int? lengthMs)
    {
        // A length without a silence or filler kind is written off,
        // whatever the caller sent.
        lengthMs = kind is Break.Silence or Break.Filler ? lengthMs : null;

        await using var db = await dbFactory.CreateDbContextAsync();
        // If the id matches nothing, nothing happens and no error is raised.
        await db.PerformerSongs.Where(s => s.Id == performerSongId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.BreakBefore,   kind)
                .SetProperty(x => x.BreakBeforeMs, lengthMs));
    }

    private static async Task<int> MakeRoomAsync(AppDbContext db, int performerId, int? insertIndex)
    {
        // An empty list has no maximum, so end falls back to 0 and the first song gets position 1.
        var end = await db.PerformerSongs.Where(s => s.PerformerId == performerId)
            .MaxAsync(s => (int?)s.Position) ?? 0;

        // Positions are 1-based while insertIndex counts from 0, so the song lands one past the
        // index. With five songs (end = 5), insertIndex 2 gives position 3, and null appends at 6.
        // A negative index clamps to 1, and anything past the end clamps to end + 1.
        var position = Math.Clamp((insertIndex ?? end) + 1, 1, end + 1);

        // Appending needs no shift. Otherwise every song at or after the new slot moves down one,
        // so the slot is free before the caller writes into it.
        if (position <= end)
            await db.PerformerSongs
                .Where(s => s.PerformerId == performerId && s.Position >= position)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Position, x => x.Position + 1));

        return position;
    }

    public async Task ClearListAsync(int performerId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // This deletes this performer's songs only. The performer row stays.
        await db.PerformerSongs.Where(s => s.PerformerId == performerId).ExecuteDeleteAsync();
    }

    /// <summary>Drop every song already played and close the gap — what "delete
    /// when played" does between songs, for a singer doing things their way.
    /// The play history is untouched.</summary>
    public async Task<bool> RemovePlayedSongsAsync(int performerId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // When no played songs exist, nothing changes and false is returned. The transaction is
        // disposed without a commit.
        if (await db.PerformerSongs
                .Where(s => s.PerformerId == performerId && s.PlayedAt != null)
                .ExecuteDeleteAsync() == 0)
        {
            return false;
        }

        var survivors = await db.PerformerSongs
            .Where(s => s.PerformerId == performerId)
            .OrderBy(s => s.Position)
            .ThenBy(s => s.Id)
            .ToListAsync();

        // The survivors are renumbered 1..n with no gaps. Id breaks ties when two rows share a
        // position.
        for (int i = 0; i < survivors.Count; i++)
            survivors[i].Position = i + 1;

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return true;
    }

    public async Task RemoveSongAsync(int songId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        var song = await db.PerformerSongs.AsNoTracking().SingleOrDefaultAsync(s => s.Id == songId);
        if (song is not null) await RemoveFromQueueAsync(db, song);

        await tx.CommitAsync();
    }

    /// <summary>Remove every performer except the playing queue.</summary>
    public async Task ClearAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // The queue row is kept. Every other performer is deleted in a single statement.
        await db.Performers.Where(p => !p.IsQueue).ExecuteDeleteAsync();
    }

    /// <summary>
    /// Switch the singer on a performer's song; the song is saved to the
    /// new singer's history.
    /// </summary>
    public async Task<bool> ChangeQueueSingerAsync(int songId, QueueSinger singer)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // Zero rows updated means the song no longer exists, so false is returned and nothing is
        // written to history.
        if (await db.PerformerSongs.Where(s => s.Id == songId).ExecuteUpdateAsync(s => s
                .SetProperty(x => x.SingerName, singer.Name)
                .SetProperty(x => x.SingerId, singer.SingerId)) == 0)
        {
            return false;
        }

        // A singerless song has no history to save to.
        if (singer.SingerId is { } singerId
            && await db.PerformerSongs.AsNoTracking().SingleOrDefaultAsync(s => s.Id == songId)
            is { } song)
        {
            // A null sungAt is passed here because this records a singer change, not a
            // performance.
            await SaveToHistoryAsync(db, singerId, song, sungAt: null);
        }
        await tx.CommitAsync();
        return true;
    }

    public async Task<bool> ChangeSongKeyAsync(int songId, int keyChange)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // A missing song returns false before any history lookup.
        if (await db.PerformerSongs.Where(s => s.Id == songId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.KeyChange, keyChange)) == 0)
        {
            return false;
        }

        // The key travels with the file: wherever this exact file was last
        // sung by the singer, the new key goes there too.
        var song = await db.PerformerSongs.AsNoTracking().SingleAsync(s => s.Id == songId);
        var performerId = song.PerformerId;
        var filePath = song.FilePath;

        var singerId = await db.Performers.Where(p => p.Id == performerId)
            .Select(p => p.SingerId).SingleOrDefaultAsync();

        // With no singer on the performer, there is no history to update. The song's own key still
        // changes, but the method returns false.
        int? historyId = singerId is null ? null
            : await db.SingerHistory
                .Where(h => h.SingerId == singerId && h.FilePath == filePath)
                .OrderByDescending(h => h.SungAt)
                .Select(h => (int?)h.Id)
                .FirstOrDefaultAsync();

        if (historyId is not null)
        {
            await db.SingerHistory.Where(h => h.Id == historyId)
                .ExecuteUpdateAsync(s => s.SetProperty(h => h.KeyChange, keyChange));
        }

        await tx.CommitAsync();
        // True only when a history row was updated, not merely the song.
        return historyId is not null;
    }

    /// <summary>Set the song's key and, if the singer has sung this file
    /// before, the key on their latest history row too.</summary>
    public async Task<bool> SaveKeyAsync(int performerId, int songId, string filePath, int keyChange, int? singerId = null)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        await db.PerformerSongs.Where(s => s.Id == songId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.KeyChange, keyChange));

        // Without a singer given, the performer's own singer is used.
        if (singerId is null)
        {
            // An explicit singerId is used as given, even when the performer has its own singer.
            singerId = await db.Performers.Where(p => p.Id == performerId)
                .Select(p => p.SingerId).SingleOrDefaultAsync();
        }

        int? historyId = singerId is null ? null
            : await db.SingerHistory
                .Where(h => h.SingerId == singerId && h.FilePath == filePath)
                .OrderByDescending(h => h.SungAt)
                .Select(h => (int?)h.Id)
                .FirstOrDefaultAsync();

        if (historyId is not null)
        {
            await db.SingerHistory.Where(h => h.Id == historyId)
                .ExecuteUpdateAsync(s => s.SetProperty(h => h.KeyChange, keyChange));
        }

        await tx.CommitAsync();
        // False can still mean the song's key was changed. The return value only reports whether a
        // history row was updated.
        return historyId is not null;
    }

    public async Task<bool> RecordPlayedAsync(int performerId, int songId, bool removeWhenPlayed)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // The performer or the song may have gone while it was playing;
        // then nothing is recorded.
        if (await db.Performers.AsNoTracking().SingleOrDefaultAsync(p => p.Id == performerId) is not {} performer
            || await db.PerformerSongs.AsNoTracking()
                   .SingleOrDefaultAsync(s => s.Id == songId && s.PerformerId == performerId) is not {} song)
        {
            return false;
        }

        // A song already played is only recorded again when it is to be removed.
        if (song.PlayedAt is {} alreadyPlayed && !removeWhenPlayed)
        {
            return false;
        }

        // Local time is used, and the same value goes into history and PlayedAt.
        var now = DateTime.Now;
        // History is written only on the first play, so one queue entry never produces two history
        // rows.
        if (song.PlayedAt is null)
        {
            await AddToHistoryAsync(db, performer, song, now);
        }

        if (removeWhenPlayed)
        {
            // A removed song is not stamped as played. Its history row was written above.
            await RemoveFromQueueAsync(db, song);
        }
        // Other rows for the file are not touched by a normal play: the later copy
        // was added by whoever wanted the song again, presumably on purpose.
        else await db.PerformerSongs
            .Where(s => s.Id == song.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.PlayedAt, now));

        await tx.CommitAsync();
        return true;
    }
}
