using System.Linq.Expressions;
using DallaTia.Catalog;
using DallaTia.Data;
using DallaTia.Models;
using DallaTia.Singers;
using DallaTia.SongSearch;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Rotation;

/// Keeps the rotation: the order singers come up in, the songs on their
/// lists, and who is next up.
public partial class RotationService
{
    /// Six in the evening: the hour a night's show is reckoned from.
    public static readonly TimeSpan Tonight = TimeSpan.FromHours(18);

    /// Marks that a performer has sung a song from their list.
    ///
    /// The song goes into the singer's history, unless it was already
    /// played, and comes off the performer's list. All of that is one
    /// transaction, so a crash in the middle leaves nothing half done.
    ///
    /// <paramref name="nextUpId"/> is the performer to mark as next up;
    /// <c>null</c> leaves the existing marker alone.
    ///
    /// Returns <c>false</c> when the performer or the song isn't found.
    public async Task<bool> MarkSungAsync(int performerId, int songId, int? nextUpId)
    {
        await using var db = await wg.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        // Both reads are untracked: every later change goes straight to the database as its own
        // statement, so nothing tracked here is ever saved.
        var performer = await db.Performers
            .AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == performerId);

        // The song must be on this performer's list; a song id that belongs to someone else counts
        // as not found.
        var song = await db.PerformerSongs
            .AsNoTracking()
            .SingleOrDefaultAsync(s => s.Id == songId && s.PerformerId == performerId);

        // Returning before commit lets the transaction roll back when it is disposed, with nothing
        // written.
        if (performer is null || song is null)
            return false;

        if (nextUpId is { } nextUp)
            await SaveNextUpAsync(db, nextUp);

        // A song already played isn't recorded a second time, but it still comes off the list.
        if (song.PlayedAt is null)
            await AddToHistoryAsync(db, performer, song, DateTime.Now);

        await RemoveFromQueueAsync(db, song);
        await transaction.CommitAsync();
        return true;
    }

    /// Moves a performer to the given 0-based place in the rotation.
    ///
    /// The singers in between shift by one place: down when the performer
    /// moves up the list, up when the performer moves down it.
    public async Task MovePerformerAsync(int performerId, int toIndex)
    {
        // Positions are stored 1-based, so index 0 is position 1.
        int newPosition = toIndex + 1;

        await using var db = await wg.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        int? oldPosition = await db.Performers
            .Where(p => p.Id == performerId)
            .Select(p => (int?)p.Position)
            .SingleOrDefaultAsync();

        if (oldPosition is null) return;

        IQueryable<Performer> others = db.Performers.Where(p => p.Id != performerId);

        if (newPosition < oldPosition.Value)
        {
            // Moving up: everyone from the new spot to the old one slides down.
            await others
                .Where(p => p.Position >= newPosition && p.Position < oldPosition.Value)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.Position, p => p.Position + 1));
        }
        else
        {
            // Moving down, or to the same place: everyone after the old spot up to the new one
            // slides up. When the places are equal the range is empty and nothing shifts.
            await others
                .Where(p => p.Position > oldPosition.Value && p.Position <= newPosition)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.Position, p => p.Position - 1));
        }

        // The performer is set last, after the others have shifted, so the filter on others never
        // catches the moved row.
        await db.Performers.Where(p => p.Id == performerId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.Position, newPosition));

        await transaction.CommitAsync();
    }

    /// Marks a performer as the next one up.
    public async Task SetNextUpAsync(int performerId)
    {
        await using var db = await wg.CreateDbContextAsync();
        await SaveNextUpAsync(db, performerId);
    }

    /// Make sure at most one singer is ever the next one up.
    ///
    /// This returns the task rather than awaiting it inside: it's one
    /// statement.
    private static Task SaveNextUpAsync(AppDbContext db, int performerId) =>
        db.Performers
            .Where(p => p.NextUp || p.Id == performerId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.NextUp, p => p.Id == performerId));

    /// Records a sung song in the history of the singer it belongs to, and
    /// joins that singer to tonight's venue. A song with no singer, on a
    /// performer with no singer, has no history to go into.
    private static async Task AddToHistoryAsync(AppDbContext db, Performer performer, PerformerSong song, DateTime sungAt)
    {
        // The song's own singer wins; the performer's singer is used only when the song has none.
        // With neither, nothing is recorded and the venue isn't joined.
        if ((song.SingerId ?? performer.SingerId) is not { } singerId)
            return;

        await VenueService.JoinTonightsVenueAsync(db, singerId);
        await SaveToHistoryAsync(db, singerId, song, sungAt);
    }

    /// Takes a song off the performer's list and closes the gap it left.
    private static async Task RemoveFromQueueAsync(AppDbContext db, PerformerSong song)
    {
        // The song's Position comes from the untracked copy read before the delete, so it still
        // holds the gap to close. Example: deleting position 2 of 4 leaves 3 and 4, which become 2
        // and 3.
        await db.PerformerSongs.Where(s => s.Id == song.Id).ExecuteDeleteAsync();

        // The songs behind it on the same list move up a place.
        await db.PerformerSongs
            .Where(s => s.PerformerId == song.PerformerId && s.Position > song.Position)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Position, x => x.Position - 1));
    }

    /// Renames a singer: the <c>Singers</c> row and the copy of the name on
    /// every <c>Performers</c> and <c>PerformerSongs</c> row of theirs, in
    /// one transaction.
    ///
    /// <c>NameInRotation</c> means another performer in the rotation already
    /// goes by that name; <c>NameSaved</c> means another saved singer does.
    public async Task<RenameResult> RenamePerformerAsync(int performerId, string newName)
    {
        newName = newName.Trim();
        if (newName.Length == 0)
            throw new ArgumentException("A singer needs a name.", nameof(newName));

        await using AppDbContext db = await wg.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        Performer? performer = await db.Performers.SingleOrDefaultAsync(p => p.Id == performerId);
        // A missing performer and the Queue row both report Renamed without changing anything.
        if (performer is null || performer.IsQueue)
            return RenameResult.Renamed;   // the Queue row has no singer

        List<string> names = await db.Performers
            .Where(p => p.Id != performerId && !p.IsQueue)
            .Select(p => p.SingerName)
            .ToListAsync();

        // The rotation check ignores case by the current culture, so two names differing only in
        // case count as taken.
        if (names.Any(n => string.Equals(n, newName, StringComparison.CurrentCultureIgnoreCase)))
            return RenameResult.NameInRotation;

        int? singerId = performer.SingerId;

        if (singerId is { } id)
        {
            // The saved-singer check is an equality the database evaluates, so whether case
            // matters there depends on its collation.
            if (await db.Singers.AnyAsync(s => s.Name == newName && s.Id != id))
                return RenameResult.NameSaved;
        }

        if (singerId is { } renamedId)
        {
            // Every copy of the name needs the new one:
            //
            //     Singers                  the saved name
            //     Performers               the queue copy
            //     PerformerSongs           the copy on each of their songs
            await db.Singers.Where(s => s.Id == renamedId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Name, newName));

            await db.Performers.Where(p => p.SingerId == renamedId)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.SingerName, newName));

            await db.PerformerSongs.Where(s => s.SingerId == renamedId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.SingerName, newName));
        }
        else
        {
            // A performer with no saved singer has only their own row's name to change, so the
            // tracked entity is saved directly.
            performer.SingerName = newName;
            await db.SaveChangesAsync();
        }

        await transaction.CommitAsync();
        return RenameResult.Renamed;
    }

    /// Takes a performer off the rotation and moves everyone behind them up
    /// one place.
    ///
    /// One transaction: a KJ mustn't see a crash between losing a singer and
    /// tidying up after them.
    public async Task RemovePerformerAsync(int performerId)
    {
        await using var db = await wg.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        int? position = await db.Performers
            .Where(p => p.Id == performerId)
            .Select(p => (int?)p.Position)
            .SingleOrDefaultAsync();

        // An unknown performer leaves the rotation untouched.
        if (position is null) return;

        // They come off the queue.
        await db.Performers.Where(p => p.Id == performerId).ExecuteDeleteAsync();

        // Everyone who was behind them moves up one place.
        await db.Performers
            .Where(p => p.Position > position)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.Position, p => p.Position - 1));

        // Committing after both steps means the delete and the shift land together or not at all.
        await transaction.CommitAsync();
    }

    /// The outcome of adding a song to a performer's list.
    public record AddSongResult(int? SongId, bool AlreadyOnList, string? Problem, bool SavedToSinger = false);

    /// A singer on the queue, by name and, when saved, by id.
    public partial record QueueSinger(string Name, int? SingerId);
}
