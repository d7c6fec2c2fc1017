/*
 * Stores a key change on one performer song and copies it to the matching singer history row, both
 * in a single transaction on a new context from the factory. The song is read first for its play
 * time, file, singer (its own, else its performer's), the performer's plays-through flag and
 * whether it has its own singer. Only afterwards are the song and history rows updated.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using DallaTia.Data;
using DallaTia.Models;

namespace DallaTia.Rotation
{
    public partial class RotationService
    {
        public async Task<bool> SetKeyChangeAsync(int songId, int keyChange)
        {
            await using AppDbContext appDbContext = await this._dbContextFactory.CreateDbContextAsync(default(CancellationToken));
            await using IDbContextTransaction transaction = await appDbContext.Database.BeginTransactionAsync(default(CancellationToken));

            var song = await appDbContext.PerformerSongs
                .Where((PerformerSong s) => s.Id == songId)
                .Select((PerformerSong s) => new
                {
                    PlayedAt = s.PlayedAt,
                    FilePath = s.FilePath,
                    SingerId = s.SingerId ?? s.Performer.SingerId,
                    PlaysThrough = s.Performer.PlaysThrough,
                    FromQueue = s.SingerId != null
                })
                .SingleOrDefaultAsync(default(CancellationToken));
            // An unknown song id returns false before any write.
            if (song == null)
            {
                return false;
            }

            // ExecuteUpdateAsync writes straight to the database, so no SaveChanges call is
            // needed.
            await appDbContext.PerformerSongs
                .Where((PerformerSong s) => s.Id == songId)
                .ExecuteUpdateAsync(b => b.SetProperty(s => s.KeyChange, keyChange), default(CancellationToken));

            bool updated = false;
            // A played song's history row is matched on its exact play time.
            if (song.SingerId.HasValue && song.PlayedAt.HasValue)
            {
                int affectedRows = await appDbContext.SingerHistory
                    .Where((SingerHistory h) => (int?)h.SingerId == song.SingerId && h.SungAt == song.PlayedAt && h.FilePath == song.FilePath)
                    .ExecuteUpdateAsync(b => b.SetProperty(h => h.KeyChange, keyChange), default(CancellationToken));
                updated = affectedRows > 0;
            }
            else if (song.SingerId.HasValue && (song.FromQueue || !song.PlaysThrough))
            {
                // Reached for an unplayed song that has its own singer or whose performer doesn't
                // play through; it targets the history row with no SungAt yet.
                int affectedRows = await appDbContext.SingerHistory
                    .Where((SingerHistory h) => (int?)h.SingerId == song.SingerId && h.SungAt == null && h.FilePath == song.FilePath)
                    .ExecuteUpdateAsync(b => b.SetProperty(h => h.KeyChange, keyChange), default(CancellationToken));
                updated = affectedRows > 0;
            }

            await transaction.CommitAsync(default(CancellationToken));
            // False here means no history row matched, even though the song's key change was
            // committed.
            return updated;
        }
    }
}
