/*
 * Moves one performer's song to a new queue slot in a single transaction. It shifts that
 * performer's songs between the old and new positions by one step, then gives the moved song the
 * target position.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DallaTia.Data;
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace DallaTia.Rotation;

public partial class RotationService
{
    public async Task MoveSongInQueueAsync(int songId, int toIndex)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        // toIndex is zero-based and positions are one-based, so index 2 becomes position 3.
        var newPosition = toIndex + 1;
        var song = await db.PerformerSongs
            .Where(s => s.Id == songId)
            .Select(s => new { s.PerformerId, s.Position })
            .SingleOrDefaultAsync();

        // An unknown id returns without committing, so nothing changes.
        if (song == null)
        {
            return;
        }

        // Moving from position 5 to 2 bumps positions 2–4 up to 3–5, which frees slot 2.
        if (newPosition < song.Position)
        {
            await db.PerformerSongs
                .Where(s => s.PerformerId == song.PerformerId && s.Id != songId && s.Position >= newPosition && s.Position < song.Position)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Position, x => x.Position + 1));
        }
        else
        {
            // Moving from 2 to 5 shifts positions 3–5 down to 2–4. If the positions are equal, no
            // rows match.
            await db.PerformerSongs
                .Where(s => s.PerformerId == song.PerformerId && s.Id != songId && s.Position > song.Position && s.Position <= newPosition)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Position, x => x.Position - 1));
        }

        await db.PerformerSongs
            .Where(s => s.Id == songId)
            .ExecuteUpdateAsync(x => x.SetProperty(x => x.Position, newPosition));

        await transaction.CommitAsync();
    }
}
