using System.IO;
using System.Text.Json;
using DallaTia.Data;
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Singers;

/// <summary>
/// Writes a singers backup to one portable file and merges one back. The
/// backup carries song paths as whoever saved it had them. By the time someone
/// imports the backup, those paths may no longer exist. So a song whose file
/// can't be found is looked up in the local catalog instead.
/// </summary>
public partial class SingerBackup(IDbContextFactory<AppDbContext> dbFactory)
{
    /// <summary>Files written in a newer format than this are refused.</summary>
    private const int FormatVersion = 1;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Every singer, their venues and song histories to <paramref name="path"/>.
    /// </summary>
    public async Task<int> ExportAsync(string path, string program)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // This is a read-only snapshot. Venues are ordered by name and songs by Position, so an
        // import appends them in the same order.
        var singers = await db.Singers.AsNoTracking()
            .OrderBy(s => s.Name)
            .Select(s => new BackupSinger(
                s.Name,
                s.PlaysThrough,
                s.CreatedAt,
                s.Venues.OrderBy(v => v.Name).Select(v => v.Name).ToList(),
                s.History.OrderBy(h => h.Position).Select(h => new BackupSong(
                    h.SongName,
                    h.ArtistName,
                    h.DiscName,
                    h.FilePath,
                    h.KeyChange,
                    h.SungAt,
                    h.BreakBefore,
                    h.BreakBeforeMs)).ToList()))
            .ToListAsync();

        // Through a partial file, so a backup that dies half-written — full
        // disk, pulled stick — never replaces a good one sitting on another.
        var partial = path + ".partial";
        try
        {
            await using (var file = File.Create(partial))
            {
                await JsonSerializer.SerializeAsync(file,
                    new BackupFile(FormatVersion, program, DateTime.Now, singers), JsonOptions);
            }

            // The good backup at path is replaced only after the new one is completely written and
            // its stream closed.
            File.Move(partial, path, overwrite: true);
        }
        finally
        {
            // After a successful move the partial file no longer exists, and File.Delete does
            // nothing for a missing file. After a failure it removes the half-written file.
            File.Delete(partial);
        }
        return singers.Count;
    }

    /// <summary>
    /// Reads a backup file without touching the database — enough to tell how
    /// many singers it holds before anyone confirms the import, and to say no
    /// to a file that isn't one.
    /// </summary>
    public static async Task<BackupFile> ReadAsync(string path)
    {
        BackupFile? backup;
        try
        {
            await using var file = File.OpenRead(path);
            // No options are passed here. Property names must match the PascalCase names the
            // export writes, because the indented output only changes whitespace.
            backup = await JsonSerializer.DeserializeAsync<BackupFile>(file);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ImportException("That file isn't a singers backup.", ex);
        }

        // A file holding only the JSON literal null, or an object with no Singers list,
        // deserializes without error, so it is refused here.
        if (backup?.Singers is null)
        {
            throw new ImportException("That file isn't a singers backup.");
        }
        // Older or equal versions are accepted. Only a higher number is refused.
        if (backup.Version > FormatVersion)
        {
            throw new ImportException(
                $"That backup was made by a newer version of {backup.Program}. Please update to the latest version, then import it.");
        }
        return backup;
    }

    /// <summary>
    /// Merges a backup into the current singers: a singer already here (same
    /// name, ignoring case) only gains the songs she hasn't sung — merging
    /// never adds a repeat — and a singer who isn't here is brought over
    /// whole. Songs whose recorded path isn't on this computer get linked to a
    /// local catalog entry where one is found.
    /// </summary>
    public async Task<ImportResult> ImportAsync(BackupFile backup)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // Everything lands in one transaction, so an import that fails partway
        // leaves nothing of the backup behind.
        await using var transaction = await db.Database.BeginTransactionAsync();

        // Matching ignores case, so "The Pub" in the backup reuses an existing "the pub" instead
        // of adding a second venue.
        var venues = await db.Venues.ToDictionaryAsync(v => v.Name, StringComparer.OrdinalIgnoreCase);
        var singers = await db.Singers
            .Include(s => s.History)
            .Include(s => s.Venues)
            .ToDictionaryAsync(s => s.Name, StringComparer.OrdinalIgnoreCase);

        var catalog = new CatalogLookup(db);
        var singersAdded = 0;
        var singersMerged = 0;
        var songsAdded = 0;
        var songsFound = 0;
        var songsMissing = 0;

        // Entries with a blank name are skipped entirely, including their venues and songs.
        foreach (var incoming in backup.Singers.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
        {
            // Names are trimmed before lookup, so " Ann " in the backup merges into an existing
            // "ann" because the dictionary ignores case.
            if (!singers.TryGetValue(incoming.Name.Trim(), out var singer))
            {
                singer = new Singer
                {
                    Name = incoming.Name.Trim(),
                    PlaysThrough = incoming.PlaysThrough,
                    CreatedAt = incoming.CreatedAt,
                };
                db.Singers.Add(singer);
                // Registering the new singer here means a second entry with the same name later in
                // the backup merges into this one instead of adding a duplicate.
                singers[singer.Name] = singer;
                singersAdded++;
            }
            else
            {
                singersMerged++;
            }

            // A missing venue list is treated as empty. Blank names are dropped and the rest are
            // trimmed.
            foreach (var name in (incoming.Venues ?? [])
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()))
            {
                if (!venues.TryGetValue(name, out var venue))
                {
                    venue = new Venue { Name = name, CreatedAt = DateTime.Now };
                    db.Venues.Add(venue);
                    venues[name] = venue;
                }
                // Venues come from the shared dictionary, so the same name always gives the same
                // instance and this reference check prevents linking a venue twice.
                if (!singer.Venues.Contains(venue))
                {
                    singer.Venues.Add(venue);
                }
            }

            // A new song goes on the end of the list, in the backup's order.
            var position = singer.History.Count == 0 ? 0 : singer.History.Max(h => h.Position) + 1;
            // A missing song list is treated as empty.
            foreach (var song in incoming.Songs ?? [])
            {
                var filePath = song.FilePath;
                // File.Exists returns false for a null or empty path, so such a song is looked up
                // in the catalog.
                var onThisDevice = File.Exists(filePath);

                var newPath = onThisDevice ? null : await catalog.FindAsync(song);
                if (newPath is not null)
                {
                    filePath = newPath;
                }

                // A song she already has under the same path isn't added again.
                var repeatOf = singer.History.FirstOrDefault(h =>
                    string.Equals(h.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
                if (repeatOf is not null)
                {
                    // Keep the later of the two dates.
                    if (song.SungAt > (repeatOf.SungAt ?? DateTime.MinValue))
                    {
                        repeatOf.SungAt = song.SungAt;
                    }
                    continue;
                }

                // Only songs that are actually added are counted here; repeats have already left
                // the loop through the continue above.
                if (newPath is not null)
                {
                    songsFound++;
                }
                else if (!onThisDevice)
                {
                    songsMissing++;
                }

                singer.History.Add(new SingerHistory
                {
                    SongName = song.SongName,
                    ArtistName = song.ArtistName,
                    DiscName = song.DiscName,
                    FilePath = filePath,
                    KeyChange = SongKey.Clamp(song.KeyChange),
                    SungAt = song.SungAt,
                    BreakBefore = Enum.IsDefined(song.BreakBefore) ? song.BreakBefore : Break.None,
                    BreakBeforeMs = song.BreakBeforeMs,
                    Position = position++,
                });
                // This total includes songs found in the catalog and songs still missing, not only
                // those already on this computer.
                songsAdded++;
            }
        }

        // Changes are saved inside the open transaction and become permanent only at the commit.
        // If anything throws before that, disposing the transaction rolls it back.
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return new ImportResult(singersAdded, singersMerged, songsAdded, songsFound, songsMissing);
    }

    /// <summary>One backup file, as written.</summary>
    public sealed record BackupFile(int Version, string Program, DateTime CreatedAt, List<BackupSinger> Singers);

    /// <summary>One singer, with the names of their venues and their sung songs.</summary>
    public sealed record BackupSinger(string Name, bool PlaysThrough, DateTime CreatedAt,
        List<string> Venues, List<BackupSong> Songs);

    /// <summary>One sung song, everything the row knows about it.</summary>
    public sealed record BackupSong(string SongName, string ArtistName, string? DiscName,
        string FilePath, int KeyChange, DateTime? SungAt, Break BreakBefore, int? BreakBeforeMs);

    /// <summary>How a merge went, for the message box at the end.</summary>
    public sealed record ImportResult(int SingersAdded, int SingersMerged, int SongsAdded,
        int SongsFound, int SongsMissing);

    /// <summary>The file isn't a backup, or one this version can't read.</summary>
    public sealed class ImportException(string message, Exception? inner = null)
        : Exception(message, inner);

    /// <summary>
    /// Finds sung songs in this computer's catalog.
    /// </summary>
    private sealed partial class CatalogLookup(AppDbContext db)
    {
        /// <summary>
        /// Remembers every outcome, found or not: a song can show up in more
        /// than one singer's history, and looking it up twice would only walk
        /// the catalog twice to get the same answer.
        /// </summary>
        private readonly Dictionary<(string Name, string Artist, string? Disc), string?> _found = [];

        /// <summary>The catalog's file for a song by title and artist, ignoring case: a copy on the
        /// same disc over one on any other, and a readable one over one that isn't. Null when the
        /// catalog hasn't the song.</summary>
        public async Task<string?> FindAsync(BackupSong song)
        {
            var key = (song.SongName, song.ArtistName, song.DiscName);
            if (_found.TryGetValue(key, out var known))
                return known;

            string name = song.SongName.ToLower(), artist = song.ArtistName.ToLower(), disc = (song.DiscName ?? "").ToLower();
            return _found[key] = await db.CatalogSongs.AsNoTracking()
                .Where(s => s.SongName.ToLower() == name && s.ArtistName.ToLower() == artist)
                .OrderByDescending(s => (s.DiscName ?? "").ToLower() == disc).ThenBy(s => s.Unreadable)
                .Select(s => s.FilePath)
                .FirstOrDefaultAsync();
        }
    }
}
