using DallaTia.Catalog;
using DallaTia.Data;
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Rotation;

public partial class RotationService
{
    /// <summary>
    /// Appends <paramref name="song"/> to <paramref name="performerId"/>'s queue and returns
    /// the new PerformerSong id. When no singer is given and the file is already in that
    /// queue, nothing is added and the existing row's id comes back with <c>Noop</c> set.
    /// <paramref name="insertIndex"/> shifts surrounding rows up by one to make room.
    /// A disconnected drive or an unreadable file adds nothing and returns a warning instead.
    /// </summary>
    public async Task<AddSongResult> AddSongToRotationAsync(CatalogSong song, int performerId, QueueSinger? singer = null, int? insertIndex = null, int keyChange = 0)
    {
        // Refuse drives the OS can't see.
        var root = Path.GetPathRoot(song.FilePath);
        if (root?.Length > 0 && !Directory.Exists(root))
            return new AddSongResult(null, false, $"{song.SongName} can't be added: its drive ({root.TrimEnd('\\')}) isn't connected", false);

        // Opening the file proves it is readable now. The probe runs on the thread pool so a slow
        // or sleeping drive doesn't block the caller.
        var unreadable = await Task.Run(() =>
        {
            try { using (File.OpenRead(song.FilePath)) return null; }
            catch (Exception ex) { return UnreadableFile.Reason(ex); }
        });
        // The catalog is written only when the probe result differs from the stored flag. A file
        // that becomes readable again gets its flag cleared here.
        if (song.Unreadable != (unreadable is not null))
        {
            song.Unreadable = unreadable is not null;
            await catalog.MarkUnreadableAsync(song.FilePath, song.Unreadable);
        }
        if (unreadable is not null)
            return new AddSongResult(null, false, $"{song.SongName} can't be added: {unreadable}", false);

        await using var db = await contextFactory.CreateDbContextAsync();
        // The transaction keeps the duplicate check, the position shift, the insert and the
        // history write together. An early return disposes it uncommitted, so nothing is kept.
        await using var transaction = await db.Database.BeginTransactionAsync();
        var performerSongList = await db.PerformerSongs.Where(s => s.PerformerId == performerId).Select(s => new { s.Id, s.FilePath }).ToListAsync();
        var noop = performerSongList.FirstOrDefault(p => song.FilePath == p.FilePath);
        // The duplicate check applies only when no singer is given. With a singer, the same file
        // can be queued again for that singer.
        if (noop != null && singer == null)
            return new AddSongResult(noop.Id, true, null, false);
        var newSong = new PerformerSong
        {
            PerformerId = performerId,
            Position = await RotationService.MakeRoomAsync(db, performerId, insertIndex),
            SongName = song.SongName,
            ArtistName = song.ArtistName,
            DiscName = song.DiscName,
            FilePath = song.FilePath,
            StartMs = song.LeadingSilenceEndMs,
            EndMs = song.TrailingSilenceStartMs,
            KeyChange = SongKey.Clamp(keyChange),
            SingerName = singer?.Name,
            SingerId = singer?.SingerId,
        };
        db.PerformerSongs.Add(newSong);
        // This save must come before the history write, which needs the generated row id.
        await db.SaveChangesAsync();
        // History goes to the row's singer, else to the performer's linked singer
        // unless that performer plays through.
        var historySingerId = newSong.SingerId ?? await db.Performers
            .Where(p => p.Id == performerId && !p.PlaysThrough)
            .Select(p => p.SingerId)
            .SingleOrDefaultAsync();

        // When there is no history singer, the call is skipped and played stays false.
        var played = historySingerId is int singerId && await SaveToHistoryAsync(db, singerId, newSong, null);
        await transaction.CommitAsync();
        return new AddSongResult(newSong.Id, false, null, played);
    }
}
