/*
 * Decides whether a performer's linked singer should be kept or removed, answering with a
 * SavedChange. Inside one transaction it reads the performer, its singer and the singer's history,
 * and returns SavedBefore when the singer predates the cutoff or sang a listed song before it.
 * Otherwise it deletes the singer row.
 */
using DallaTia.Data;
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Rotation;

public partial class RotationService
{
    public async Task<SavedChange> SaveOrderAsync(int performerId)
    {
        await using var db = await wg.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        var performer = await db.Performers.AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == performerId);

        // Queue or play-through performers, and those without a singer, are left untouched.
        if (performer == null ||
            performer.SingerId is not { } singerId ||
            performer.IsQueue || performer.PlaysThrough)
            return SavedChange.Done;

        // E.g. at 23:00 with Tonight at six hours, since is 17:00.
        var since = DateTime.Now - Tonight;

        var singer = await db.Singers.AsNoTracking()
            .SingleOrDefaultAsync(s => s.Id == singerId);

        if (singer == null)
            return SavedChange.Done;

        if (singer.CreatedAt < since)
            return SavedChange.SavedBefore;

        // Ignoring case lets history paths match listed paths that differ only in casing.
        var onList = (await db.PerformerSongs
            .Where(s => s.PerformerId == performerId)
            .Select(s => s.FilePath)
            .ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var history = await db.SingerHistory
            .Where(h => h.SingerId == singerId)
            .Select(h => new { h.FilePath, h.SungAt })
            .ToListAsync();

        if (history.Any(h => onList.Contains(h.FilePath) && h.SungAt < since))
            return SavedChange.SavedBefore;

        await db.Singers.Where(s => s.Id == singerId)
            .ExecuteDeleteAsync();

        // Only the delete path commits; early returns dispose the transaction after reading alone.
        await transaction.CommitAsync();

        return SavedChange.Done;

    }
}
