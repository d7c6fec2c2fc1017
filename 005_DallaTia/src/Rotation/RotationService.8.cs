using DallaTia.Data;
using DallaTia.Models;
using DallaTia.Singers;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Rotation;

public partial class RotationService
{
    public enum RenameResult
    {
        Renamed,
        NameInRotation,
        NameSaved
    }

    public enum SavedChange
    {
        Done,
        SavedBefore,
        NameSaved
    }

    /// <summary>
    /// Saves a walk-in singer from the rotation: links the performer to a singer
    /// record under its name and saves its rotation songs to that singer's history.
    /// Performers that are missing, already linked, the queue or playing through
    /// are left alone.
    /// </summary>
    /// <returns>NameSaved when a saved singer already has the name, otherwise Done.</returns>
    public async Task<SavedChange> SaveSingerAsync(int performerId)
    {
        await using var db = await wg.CreateDbContextAsync();
        // The link to the singer and every history row commit together; a failure before the
        // commit saves none of them.
        await using var tx = await db.Database.BeginTransactionAsync();

        var performer = await db.Performers.Include(p => p.Songs)
            .SingleOrDefaultAsync(p => p.Id == performerId);
        if (performer == null || performer.SingerId.HasValue || performer.IsQueue
            || performer.PlaysThrough)
            return SavedChange.Done;

        var name = performer.SingerName.Trim();
        // The check uses the trimmed name, so " Ann " collides with a saved "Ann"; returning here
        // leaves the performer unlinked and nothing written.
        if (await db.Singers.AnyAsync(s => s.Name == name))
            return SavedChange.NameSaved;

        var singerId = await SingerService.FindOrCreateIdAsync(db, name, false, true);
        performer.SingerId = singerId;
        // The link is saved before the history loop because each song's lookup queries the
        // database by this singer.
        await db.SaveChangesAsync();

        // Songs are saved in rotation order so new history positions follow that order.
        foreach (var song in performer.Songs.OrderBy(s => s.Position))
            await SaveToHistoryAsync(db, singerId, song, song.PlayedAt);

        await tx.CommitAsync();
        return SavedChange.Done;
    }

    /// <summary>
    /// Saves one rotation song to the singer's history. A history record matching the
    /// song (by file when it has one, otherwise by position) is repointed when sungAt
    /// has a value; with no match a new row is saved. Returns true only when a row
    /// was added.
    /// </summary>
    static async Task<bool> SaveToHistoryAsync(AppDbContext db, int singerId,
        PerformerSong song, DateTime? sungAt)
    {
        var history = await db.SingerHistory.Where(h => h.SingerId == singerId)
            .OrderByDescending(h => h.SungAt).Select(h => new { h.Id, h.FilePath, h.Position })
            .ToListAsync();

        // A song with a file matches only on its file path; a song without one matches only a
        // file-less record at the same position, so the two kinds never match each other.
        var before = history.Find(h => (h.FilePath != null && song.FilePath != null
                                         && h.FilePath == song.FilePath)
                                    || (h.FilePath == null && song.FilePath == null
                                         && h.Position == song.Position));

        if (before != null)
        {
            // With no sung time an existing match is left as it is, and no duplicate is added.
            if (sungAt != null)
                await db.SingerHistory.Where(h => h.Id == before.Id)
                    .ExecuteUpdateAsync(h => h.SetProperty(x => x.SungAt, sungAt)
                        .SetProperty(x => x.SingerId, singerId));
            return false;
        }

        db.SingerHistory.Add(new SingerHistory
        {
            SingerId = singerId,
            SongName = song.SongName,
            ArtistName = song.ArtistName,
            DiscName = song.DiscName,
            FilePath = song.FilePath,
            KeyChange = song.KeyChange,
            SungAt = sungAt,
            Position = history.Count == 0 ? 0 : history.Max(h => h.Position) + 1
        });
        await db.SaveChangesAsync();
        return true;
    }
}
