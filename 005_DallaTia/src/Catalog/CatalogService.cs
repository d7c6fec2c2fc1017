using DallaTia.Data;
using DallaTia.Music;
using DallaTia.Models;
using DallaTia.Playback;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace DallaTia.Catalog;

/// <summary>Builds the song catalog by scanning a folder tree, and reads it back.</summary>
public class CatalogService
{
    private readonly IDbContextFactory<AppDbContext> dbFactory;

    private const int ProgressInterval = 500;

    /// <summary>Above this many changed rows the index is rebuilt in one go rather than updated
    /// row by row.</summary>
    private const int RebuildIndexThreshold = 5000;

    // The triggers keep the external content index (CatalogSearch) in step with CatalogSongs row by
    // row. Bulk writes drop them and rebuild the index once afterwards instead.
    internal const string SearchInsertTrigger = """
        CREATE TRIGGER CatalogSongs_SearchInsert AFTER INSERT ON CatalogSongs BEGIN
            INSERT INTO CatalogSearch(rowid, SearchText) VALUES (new.Id, new.SearchText);
        END;
        """;

    internal const string SearchDeleteTrigger = """
        CREATE TRIGGER CatalogSongs_SearchDelete AFTER DELETE ON CatalogSongs BEGIN
            INSERT INTO CatalogSearch(CatalogSearch, rowid, SearchText) VALUES ('delete', old.Id, old.SearchText);
        END;
        """;

    internal const string SearchUpdateTrigger = """
        CREATE TRIGGER CatalogSongs_SearchUpdate AFTER UPDATE OF SearchText ON CatalogSongs BEGIN
            INSERT INTO CatalogSearch(CatalogSearch, rowid, SearchText) VALUES ('delete', old.Id, old.SearchText);
            INSERT INTO CatalogSearch(rowid, SearchText) VALUES (new.Id, new.SearchText);
        END;
        """;

    public CatalogService(IDbContextFactory<AppDbContext> dbFactory) => this.dbFactory = dbFactory;


    public static string[] VideoExtensions => SongFiles.VideoExtensions;

    public static bool IsVideo(string filePath) => SongFiles.IsVideo(filePath);

    /// <summary>Raised after a change to the catalog — a rescan, a clear, a removal, a title fix.</summary>
    public event EventHandler? CatalogChanged;

    /// <summary>Tells the interface the catalog has changed, where a change happens outside this
    /// service.</summary>
    public void RaiseChanged() => CatalogChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Scans a folder tree and adds every found song the catalog doesn't already have.
    /// Songs removed or changed are cleaned up/updated. For songs from elsewhere use
    /// <see cref="ImportSongsAsync"/> instead.</summary>
    public async Task<ScanResult> ScanAsync(string folder, CatalogFileNameFormat format,
        IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = await Task.Run(() => Scan(Path.GetFullPath(folder), format, progress, cancellationToken), cancellationToken);
        CatalogChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public static bool IsAudioOnly(string filePath) => SongFiles.IsAudioOnly(filePath);

    /// <summary>Every distinct title in the catalog, audio-only songs left out.</summary>
    public Task<List<CatalogTitle>> GetTitlesAsync(bool includeUnreadable = false, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            var songs = db.CatalogSongs.AsNoTracking()
                .Where(s => (includeUnreadable || !s.Unreadable) && s.AudioOnly != true)
                .Select(s => new { s.SongName, s.ArtistName, s.DiscName, s.FilePath, s.AudioOnly });
            // Songs whose audio-only flag was never set are judged by their file, in memory.
            return CatalogTitle.Unique(songs.AsEnumerable()
                .Where(s => s.AudioOnly == false || !IsAudioOnly(s.FilePath))
                .Select(s => new CatalogTitle(s.SongName, s.ArtistName, string.IsNullOrEmpty(s.DiscName) ? null : s.DiscName)));
        }, cancellationToken);

    /// <summary>The catalog's copy of a song, found by exact title, ignoring case. Null when the song
    /// isn't in this catalog. While <paramref name="discName"/> is given, a copy on that disc counts
    /// over one on any other disc.</summary>
    public async Task<CatalogSong?> FindAsync(string songName, string artistName, string? discName = null, CancellationToken cancellationToken = default)
    {
        // Audio-only files never count as a match.
        if (!string.IsNullOrWhiteSpace(discName))
        {
            // The disc name joins the search text to narrow the index results. The exact title,
            // artist and disc are then compared on at most 100 hits. A match past the 100th is
            // missed.
            var songDisc = (await SearchAsync(
                $"{songName} {artistName} {discName}", null, 100, cancellationToken))
                .FirstOrDefault(s => string.Equals(s.SongName, songName.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                     && string.Equals(s.ArtistName, artistName.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                     && !IsAudioOnly(s)
                                     && string.Equals(s.DiscName, discName.Trim(), StringComparison.CurrentCultureIgnoreCase));
            if (songDisc is not null) return songDisc;
        }

        // With no disc given, or no copy found on that disc, the first exact title and artist
        // match among up to 100 hits is returned.
        return (await SearchAsync($"{songName} {artistName}", null, 100, cancellationToken))
            .FirstOrDefault(s => string.Equals(s.SongName, songName.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                 && string.Equals(s.ArtistName, artistName.Trim(), StringComparison.CurrentCultureIgnoreCase)
                                 && !IsAudioOnly(s));
    }

    private static bool IsAudioOnly(CatalogSong song)
        => song.AudioOnly ?? IsAudioOnly(song.FilePath);

    /// <summary>The catalog entry with this exact file path, or null when the file isn't in the
    /// catalog.</summary>
    public Task<CatalogSong?> FindByFileAsync(string filePath)
        => Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            return db.CatalogSongs.AsNoTracking().FirstOrDefault(s => s.FilePath == filePath);
        });

    /// <summary>The catalog entries with these exact file paths, keyed by path, in one query.
    /// Paths not in the catalog are simply absent.</summary>
    public Task<Dictionary<string, CatalogSong>> FindByFilesAsync(IEnumerable<string> filePaths)
        => Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            return db.CatalogSongs.AsNoTracking()
                .Where(s => filePaths.Contains(s.FilePath))
                .Select(s => new { s.Id, s.FilePath, s.SongName, s.ArtistName, s.DiscName, s.AudioOnly, s.Unreadable, s.NamesSwapped, s.ArtistCommaFixed,
                    s.LoudnessLufs, s.LoudnessPeak, s.LeadingSilenceEndMs, s.TrailingSilenceStartMs })
                .ToDictionary(
                    s => s.FilePath,
                    s => new CatalogSong
                    {
                        Id = s.Id,
                        FilePath = s.FilePath,
                        SongName = s.SongName,
                        ArtistName = s.ArtistName,
                        DiscName = s.DiscName,
                        AudioOnly = s.AudioOnly,
                        Unreadable = s.Unreadable,
                        NamesSwapped = s.NamesSwapped,
                        ArtistCommaFixed = s.ArtistCommaFixed,
                        LoudnessLufs = s.LoudnessLufs,
                        LoudnessPeak = s.LoudnessPeak,
                        LeadingSilenceEndMs = s.LeadingSilenceEndMs,
                        TrailingSilenceStartMs = s.TrailingSilenceStartMs,
                    },
                    StringComparer.OrdinalIgnoreCase);
        });

    /// <summary>Records that a catalog file won't play, or clears the record.</summary>
    public async Task MarkUnreadableAsync(string filePath, bool unreadable)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await db.CatalogSongs
            .Where(s => s.FilePath == filePath)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Unreadable, unreadable));
    }

    /// <summary>
    /// Swaps a song's title and artist — the fix for songs that were filed the wrong way round.
    /// <para>The search words are rebuilt, and the performer songs and singer history for the same
    /// file follow. The swapped mark flips with it, so a rescan keeps the names the way they now
    /// are.</para>
    /// </summary>
    /// <returns>Whether the song was found — false for an id that's gone, as after a rescan.</returns>
    public async Task<bool> SwapNamesAsync(int songId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        // The read and the writes share one transaction, so the swap and its follow-on updates
        // commit together.
        var song = await db.CatalogSongs.AsNoTracking()
            .Where(s => s.Id == songId)
            .Select(s => new { s.FilePath, s.SongName, s.ArtistName, s.DiscName, s.NamesSwapped })
            .FirstOrDefaultAsync();
        if (song is null) return false;

        var songName = song.ArtistName;
        var artistName = song.SongName;
        // The search text is rebuilt from the swapped names. Updating SearchText fires the update
        // trigger, which replaces the index entry.
        var searchText = CatalogSearchText.For(song.FilePath, new CatalogFileNameParser.Result(songName, artistName, song.DiscName));
        // The mark toggles rather than being set, so swapping twice restores both the names and
        // the mark.
        var swapped = !song.NamesSwapped;
        await db.CatalogSongs.Where(s => s.Id == songId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.SongName, songName).SetProperty(x => x.ArtistName, artistName)
                                      .SetProperty(x => x.SearchText, searchText).SetProperty(x => x.NamesSwapped, swapped));

        // Rows are matched by file path only, so every performer and history row for that file
        // takes the swapped names.
        await db.PerformerSongs.Where(s => s.FilePath == song.FilePath)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.SongName, songName).SetProperty(x => x.ArtistName, artistName));
        await db.SingerHistory.Where(s => s.FilePath == song.FilePath)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.SongName, songName).SetProperty(x => x.ArtistName, artistName));

        await transaction.CommitAsync();

        CatalogChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Puts the comma back into a song's artist name, rebuilds its search text and marks it fixed,
    /// so a rescan keeps the fixed name. Performer songs and singer history for the same file and
    /// title follow.
    /// </summary>
    /// <returns>Whether the song was found (false for an id that's gone, as after a rescan).</returns>
    public async Task<bool> FixArtistCommaAsync(int songId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        var song = await db.CatalogSongs.AsNoTracking()
            .Where(s => s.Id == songId)
            .Select(s => new { s.FilePath, s.SongName, s.ArtistName, s.DiscName, s.NamesSwapped })
            .FirstOrDefaultAsync();
        if (song is null) return false;

        var fixedArtist = ArtistNames.WithoutComma(song.ArtistName);
        var searchText = CatalogSearchText.For(song.FilePath, new CatalogFileNameParser.Result(song.SongName, fixedArtist, song.DiscName));
        await db.CatalogSongs.Where(s => s.Id == songId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.ArtistName, fixedArtist).SetProperty(x => x.SearchText, searchText)
                                      .SetProperty(x => x.ArtistCommaFixed, true));

        // Rows are matched by file and the unchanged song name, so rows already renamed for that
        // file keep their artist.
        await db.PerformerSongs.Where(s => s.FilePath == song.FilePath && s.SongName == song.SongName)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.ArtistName, fixedArtist));
        await db.SingerHistory.Where(s => s.FilePath == song.FilePath && s.SongName == song.SongName)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.ArtistName, fixedArtist));

        await transaction.CommitAsync();

        CatalogChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Stores a song's measured loudness.</summary>
    public async Task SaveLoudnessAsync(int songId, Loudness loudness)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await db.CatalogSongs
            .Where(s => s.Id == songId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.LoudnessLufs, loudness.Lufs).SetProperty(x => x.LoudnessPeak, loudness.Peak));
    }

    /// <summary>Every catalog file's stored loudness, keyed by path, read in one query.</summary>
    public async Task<Dictionary<string, Loudness>> GetLoudnessAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var measured = await db.CatalogSongs.AsNoTracking()
            .Where(s => s.LoudnessLufs != null && s.LoudnessPeak != null)
            .Select(s => new { s.FilePath, Lufs = s.LoudnessLufs!.Value, Peak = s.LoudnessPeak!.Value })
            .ToListAsync();
        var map = new Dictionary<string, Loudness>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in measured)
            map[s.FilePath] = new Loudness(s.Lufs, s.Peak);
        return map;
    }

    /// <summary>Stores a song's measured silence boundaries, on its catalog entry and on the
    /// performer songs for the same file.</summary>
    public async Task SaveSilenceAsync(int songId, TimeSpan leadingSilenceEnd, TimeSpan trailingSilenceStart)
    {
        // Milliseconds are truncated to int. For example, 1.9996 s becomes 1999.
        var start = (int)leadingSilenceEnd.TotalMilliseconds;
        var end = (int)trailingSilenceStart.TotalMilliseconds;

        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        var filePath = await db.CatalogSongs
            .Where(s => s.Id == songId)
            .Select(s => s.FilePath)
            .FirstOrDefaultAsync();
        // If the id no longer exists, the method returns without a commit and nothing is written.
        if (filePath is null) return;

        await db.CatalogSongs
            .Where(s => s.Id == songId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.LeadingSilenceEndMs, start)
                                      .SetProperty(x => x.TrailingSilenceStartMs, end));
        await db.PerformerSongs
            .Where(s => s.FilePath == filePath)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.StartMs, start).SetProperty(x => x.EndMs, end));

        await transaction.CommitAsync();
    }

    /// <summary>Copies songs into the local catalog. Entries without a path, and paths the catalog
    /// already has, are skipped. Returns the number of new songs added.</summary>
    public Task<int> ImportSongsAsync(IReadOnlyList<ImportedSong> songs, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            // The connection is opened explicitly so the raw commands and EF Core share one open
            // connection for the whole import.
            db.Database.OpenConnection();
            using var transaction = db.Database.BeginTransaction();

            // Read the existing paths once up front (and track what gets added) rather than issuing
            // a dedup query per row.
            var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every path already in the catalog goes into the set, and each imported path is added
            // as it is written. A path repeated within the import, or one differing only in case
            // from a stored path, is therefore skipped. Add returns false for such a duplicate.
            using (var command = Command(db, "SELECT FilePath FROM CatalogSongs"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    existingPaths.Add(reader.GetString(0));

            // This is the highest id before any insert. The index is filled afterwards for rows
            // with a larger id only. With an empty table it is 0, so every new row gets indexed.
            long lastId;
            using (var command = Command(db, "SELECT coalesce(max(Id), 0) FROM CatalogSongs"))
                lastId = (long)command.ExecuteScalar()!;

            // The insert trigger is dropped inside the transaction and recreated before commit. If
            // anything throws first, the rollback brings the trigger back with the rest.
            Execute(db, "DROP TRIGGER CatalogSongs_SearchInsert");
            var added = 0;

            using (var command = Command(db, """
                INSERT INTO CatalogSongs (SongName, ArtistName, DiscName, FilePath, SearchText, Unreadable, AudioOnly,
                    LeadingSilenceEndMs, TrailingSilenceStartMs)
                VALUES ($song, $artist, $disc, $file, $search, $unreadable, $audioOnly, $start, $end)
                """))
            {
                var song = command.Parameters.Add("$song", SqliteType.Text);
                var artist = command.Parameters.Add("$artist", SqliteType.Text);
                var disc = command.Parameters.Add("$disc", SqliteType.Text);
                var file = command.Parameters.Add("$file", SqliteType.Text);
                var search = command.Parameters.Add("$search", SqliteType.Text);
                var unreadable = command.Parameters.Add("$unreadable", SqliteType.Integer);
                var audioOnly = command.Parameters.Add("$audioOnly", SqliteType.Integer);
                var silenceStart = command.Parameters.Add("$start", SqliteType.Integer);
                var silenceEnd = command.Parameters.Add("$end", SqliteType.Integer);
                command.Prepare();

                for (var i = 0; i < songs.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var entry = songs[i];
                    // An empty path is skipped without a row. The progress count still advances,
                    // because i counts entries read, not entries written.
                    if (entry.FilePath.Length > 0 && existingPaths.Add(entry.FilePath))
                    {
                        var parsed = new CatalogFileNameParser.Result(entry.SongName, entry.ArtistName, entry.DiscName);
                        song.Value = entry.SongName;
                        artist.Value = entry.ArtistName;
                        disc.Value = (object?)entry.DiscName ?? DBNull.Value;
                        file.Value = entry.FilePath;
                        search.Value = CatalogSearchText.For(entry.FilePath, parsed);
                        unreadable.Value = entry.Unreadable ? 1 : 0;
                        audioOnly.Value = entry.AudioOnly ? 1 : 0;
                        silenceStart.Value = (object?)entry.LeadingSilenceEndMs ?? DBNull.Value;
                        silenceEnd.Value = (object?)entry.TrailingSilenceStartMs ?? DBNull.Value;
                        command.ExecuteNonQuery();
                        added++;
                    }
                    // For example, with ProgressInterval 500 and 1200 songs, reports go out at 500
                    // and 1000, and the final report gives 1200.
                    if ((i + 1) % ProgressInterval == 0)
                        progress?.Report(new ScanProgress(ScanStage.Adding, i + 1, songs.Count));
                }
            }

            progress?.Report(new ScanProgress(ScanStage.Adding, songs.Count, songs.Count));

            progress?.Report(new ScanProgress(ScanStage.Indexing, 0, 0));
            // This indexes exactly the rows inserted above. It relies on new ids being larger than
            // lastId. Run in the same transaction, it leaves no row unindexed once the trigger is
            // back.
            using (var command = Command(db, "INSERT INTO CatalogSearch(rowid, SearchText) SELECT Id, SearchText FROM CatalogSongs WHERE Id > $lastId"))
            {
                command.Parameters.AddWithValue("$lastId", lastId);
                command.ExecuteNonQuery();
            }
            // The trigger has to be recreated before commit. Otherwise later single-row inserts
            // would leave the index behind the table.
            Execute(db, SearchInsertTrigger);

            transaction.Commit();
            return added;
        }, cancellationToken);

    /// <summary>Empties the catalog.</summary>
    /// <returns>The number of songs removed.</returns>
    public async Task<int> ClearAsync()
    {
        var removed = await Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            using var transaction = db.Database.BeginTransaction();
            // A whole-table delete wants the trigger gone and the index cleared wholesale, not
            // updated one removed row at a time.
            Execute(db, "DROP TRIGGER CatalogSongs_SearchDelete");
            // The delete trigger is already gone, so this whole-table delete writes nothing to the
            // index. The 'delete-all' command that follows empties the index to match.
            var removed = db.CatalogSongs.ExecuteDelete();
            // 'delete-all' is the FTS5 command that empties an external content index in one step.
            // It is right only because CatalogSongs is now empty too.
            Execute(db, "INSERT INTO CatalogSearch(CatalogSearch) VALUES ('delete-all')");
            Execute(db, SearchDeleteTrigger);
            transaction.Commit();
            return removed;
        });
        CatalogChanged?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    /// <summary>Removes every song under one folder. Returns how many were there.</summary>
    public Task<int> RemoveFolderAsync(string folder) => RemoveAsync(InFolders([folder]));

    /// <summary>Removes every song outside the given folders; with no folders given, every song.</summary>
    public Task<int> RemoveOutsideAsync(IReadOnlyList<string> folders)
        => folders.Count == 0 ? ClearAsync() : RemoveAsync(InFolders(folders) with { Sql = "NOT " + InFolders(folders).Sql });

    /// <summary>How many songs are catalogued under each folder.</summary>
    public Task<int[]> CountInFoldersAsync(IReadOnlyList<string> folders)
        => Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            db.Database.OpenConnection();
            // Each folder is counted with its own query. A song under two of the given nested
            // folders counts in both. The result array lines up with the input order.
            return folders.Select(folder =>
            {
                var (sql, values) = InFolders([folder]);
                using var command = Command(db, $"SELECT count(*) FROM CatalogSongs WHERE {sql}");
                AddValues(command, values);
                return (int)(long)command.ExecuteScalar()!;
            }).ToArray();
        });

    /// <summary>Up to <paramref name="count"/> files under one folder, in random order, those with
    /// " - " in their path first.</summary>
    public Task<List<string>> SampleFilesAsync(string folder, int count)
        => Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            db.Database.OpenConnection();
            var (sql, values) = InFolders([folder]);
            using var command = Command(db, $"""
                SELECT FilePath FROM CatalogSongs WHERE {sql}
                ORDER BY instr(FilePath, ' - ') = 0, random() LIMIT $count
                """);
            AddValues(command, values);
            command.Parameters.AddWithValue("$count", count);
            var files = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                files.Add(reader.GetString(0));
            return files;
        });

    private static Condition InFolders(IReadOnlyList<string> folders)
    {
        // With a trailing slash on the folder, a prefix test can't match a sibling folder that
        // shares the prefix. The folders go in as parameters.
        var slashed = folders.Select(f => f.EndsWith(Path.DirectorySeparatorChar) ? f : f + Path.DirectorySeparatorChar).ToList();
        // Parameters are numbered by position, for example $folder0 and $folder1 for two folders.
        // AddValues binds them by the same index, so the two must agree on order. COLLATE NOCASE
        // folds ASCII case only.
        var conditions = string.Join(" OR ", slashed.Select((_, i) => $"substr(FilePath, 1, length($folder{i})) = $folder{i} COLLATE NOCASE"));
        return new Condition("(" + conditions + ")", slashed);
    }

    private static void AddValues(SqliteCommand command, IReadOnlyList<string> values)
    {
        for (var i = 0; i < values.Count; i++)
            command.Parameters.AddWithValue($"$folder{i}", values[i]);
    }

    private async Task<int> RemoveAsync(Condition condition)
    {
        var removed = await Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            using var transaction = db.Database.BeginTransaction();

            // Counted first: above the threshold the delete trigger is dropped and the index rebuilt
            // once at the end instead of per row.
            using var countCommand = Command(db, $"SELECT count(*) FROM CatalogSongs WHERE {condition.Sql}");
            AddValues(countCommand, condition.Values);
            var removedCount = (int)(long)countCommand.ExecuteScalar()!;
            // Returning here disposes the transaction without a commit, which rolls back nothing
            // because nothing was written. No change event is raised.
            if (removedCount == 0)
                return 0;
            // For example, 5000 matching rows give a rebuild and 4999 go row by row. At the
            // threshold, one full rebuild is judged cheaper than that many per-row index deletes.
            var rebuildIndex = removedCount >= RebuildIndexThreshold;
            if (rebuildIndex)
                Execute(db, "DROP TRIGGER CatalogSongs_SearchDelete");

            using var command = Command(db, $"DELETE FROM CatalogSongs WHERE {condition.Sql}");
            AddValues(command, condition.Values);
            command.ExecuteNonQuery();

            if (rebuildIndex)
            {
                // 'rebuild' refills the index from the content table, which no longer holds the
                // deleted rows. This drops their stale entries without needing their old search
                // text.
                Execute(db, "INSERT INTO CatalogSearch(CatalogSearch) VALUES ('rebuild')");
                Execute(db, SearchDeleteTrigger);
            }

            transaction.Commit();
            return removedCount;
        });
        if (removed > 0) CatalogChanged?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    /// <summary>How many songs of the given kind match the text.</summary>
    public Task<int> CountAsync(string text, CancellationToken cancellationToken = default, SongKind kind = SongKind.All, bool inPath = false)
        => Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            return Matching(db, text, kind, inPath).Count();
        }, cancellationToken);

    public Task<List<CatalogSong>> SearchAsync(string text, CatalogSong? after, int limit,
        CancellationToken cancellationToken = default, SongKind kind = SongKind.All, bool inPath = false,
        CatalogSort sort = default)
        => Task.Run(() =>
        {
            using var db = dbFactory.CreateDbContext();
            var matching = Matching(db, text, kind, inPath);

            // The column sorted on, then the one that breaks its ties, then the id, so a later page
            // starts just after the last song shown, in the same order; a missing disc sorts as "".
            var (first, then) = sort.Column switch
            {
                CatalogSortColumn.Song => (nameof(CatalogSong.SongName), nameof(CatalogSong.ArtistName)),
                CatalogSortColumn.Disc => (nameof(CatalogSong.DiscName), nameof(CatalogSong.SongName)),
                _ => (nameof(CatalogSong.ArtistName), nameof(CatalogSong.SongName)),
            };
            if (after is not null)
            {
                string afterFirst = PropertyValue(after, first) ?? "", afterThen = PropertyValue(after, then) ?? "";
                var afterId = after.Id;
                matching = sort.Descending
                    ? matching.Where(s => (EF.Property<string>(s, first) ?? "").CompareTo(afterFirst) < 0 || ((EF.Property<string>(s, first) ?? "") == afterFirst
                        && ((EF.Property<string>(s, then) ?? "").CompareTo(afterThen) < 0 || ((EF.Property<string>(s, then) ?? "") == afterThen && s.Id < afterId))))
                    : matching.Where(s => (EF.Property<string>(s, first) ?? "").CompareTo(afterFirst) > 0 || ((EF.Property<string>(s, first) ?? "") == afterFirst
                        && ((EF.Property<string>(s, then) ?? "").CompareTo(afterThen) > 0 || ((EF.Property<string>(s, then) ?? "") == afterThen && s.Id > afterId))));
            }
            var query = sort.Descending
                ? matching.OrderByDescending(s => EF.Property<string>(s, first) ?? "").ThenByDescending(s => EF.Property<string>(s, then) ?? "").ThenByDescending(s => s.Id)
                : matching.OrderBy(s => EF.Property<string>(s, first) ?? "").ThenBy(s => EF.Property<string>(s, then) ?? "").ThenBy(s => s.Id);

            // A limit of zero or less means no limit.
            return (limit > 0 ? query.Take(limit) : query).ToList();
        }, cancellationToken);

    private ScanResult Scan(string folder, CatalogFileNameFormat format, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var found = SongFiles.Find(folder,
            new Progress<int>(count => progress?.Report(new ScanProgress(ScanStage.Finding, count, 0))),
            cancellationToken);
        var songFiles = found.Files;
        var cdgFiles = found.CdgFiles;
        var emptyFiles = found.EmptyFiles;

        using var db = dbFactory.CreateDbContext();

        // The songs already catalogued under this folder, matched by prefix in memory.
        var prefix = folder.EndsWith(Path.DirectorySeparatorChar) ? folder : folder + Path.DirectorySeparatorChar;
        var existing = db.CatalogSongs.AsNoTracking()
            .Select(s => new CatalogSong
            {
                Id = s.Id,
                FilePath = s.FilePath,
                SongName = s.SongName,
                ArtistName = s.ArtistName,
                DiscName = s.DiscName,
                SearchText = s.SearchText,
                NamesSwapped = s.NamesSwapped,
                ArtistCommaFixed = s.ArtistCommaFixed,
            })
            .AsEnumerable()
            .Where(s => s.FilePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var existingPaths = existing.Select(s => s.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The transaction starts after the reads, so finding files and reading the catalog hold no
        // write lock. Every write below commits together or not at all.
        using var transaction = db.Database.BeginTransaction();

        // Songs that are no longer on disk.
        var removedIds = existing.Where(s => !songFiles.Contains(s.FilePath)).Select(s => s.Id).ToList();
        if (removedIds.Count > 0)
        {
            progress?.Report(new ScanProgress(ScanStage.Removing, 0, removedIds.Count));
            // This bulk delete leaves the delete trigger in place, so each removed row is also
            // taken out of the index.
            db.CatalogSongs.Where(s => removedIds.Contains(s.Id)).ExecuteDelete();
        }

        // Songs still on disk are re-parsed in memory; only rows whose parsed title or search text
        // changed get written back below.
        var remaining = existing.Where(s => songFiles.Contains(s.FilePath)).ToList();
        var updated = new List<CatalogSong>();
        for (var i = 0; i < remaining.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((i + 1) % ProgressInterval == 0)
                progress?.Report(new ScanProgress(ScanStage.Checking, i + 1, remaining.Count));

            var song = remaining[i];
            var parsed = CatalogFileNameParser.Parse(song.FilePath, format);
            if (song.ArtistCommaFixed)
                // A fixed artist name stays fixed.
                parsed = parsed with { ArtistName = ArtistNames.WithoutComma(parsed.ArtistName) };
            // In WholeName format the swap is not reapplied, even for a song
            // marked swapped.
            if (song.NamesSwapped && format != CatalogFileNameFormat.WholeName)
                // A track that was swapped once shouldn't come back the other way.
                parsed = parsed with { SongName = parsed.ArtistName, ArtistName = parsed.SongName };
            var searchText = CatalogSearchText.For(song.FilePath, parsed);
            // Only a real difference is written. An unchanged rescan updates no rows and fires no
            // update triggers.
            if (parsed.SongName != song.SongName || parsed.ArtistName != song.ArtistName
                || parsed.DiscName != song.DiscName || searchText != song.SearchText)
            {
                updated.Add(new CatalogSong { Id = song.Id, SongName = parsed.SongName, ArtistName = parsed.ArtistName, DiscName = parsed.DiscName, SearchText = searchText });
            }
        }

        UpdateSongs(db, updated, progress, cancellationToken);

        // Songs that are new, checked by path.
        var added = songFiles.Where(f => !existingPaths.Contains(f)).ToList();
        AddSongs(db, added, format, cdgFiles, progress, cancellationToken);

        // Only files that were already catalogued are passed here. New files get their audio-only
        // flag when AddSongs inserts them.
        MarkAudioOnly(db, songFiles.Where(existingPaths.Contains), cdgFiles, cancellationToken);

        // A file that's there but won't play, and one that has since recovered. Scoped to this
        // folder and the files actually found, so songs in another folder stay untouched.
        MarkUnreadable(db, prefix, songFiles, emptyFiles, cancellationToken);

        transaction.Commit();
        return new ScanResult(songFiles.Count, added.Count, updated.Count, removedIds.Count);
    }

    /// <summary>Records for each scanned music file whether it is audio only, writing only where the
    /// stored flag differs.</summary>
    private static void MarkAudioOnly(AppDbContext db, IEnumerable<string> files, HashSet<string> cdgFiles, CancellationToken cancellationToken)
    {
        // IS NOT treats NULL as a value. An undecided (NULL) flag is therefore written, and a
        // matching stored flag causes no write.
        using var command = Command(db, "UPDATE CatalogSongs SET AudioOnly = $audioOnly WHERE FilePath = $file AND AudioOnly IS NOT $audioOnly");
        var audioOnly = command.Parameters.Add("$audioOnly", SqliteType.Integer);
        var file = command.Parameters.Add("$file", SqliteType.Text);
        command.Prepare();
        // Only music-library extensions are checked. Other files keep whatever flag they have.
        foreach (var path in files.Where(f => MusicLibrary.Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            audioOnly.Value = SongFiles.IsAudioOnly(path, cdgFiles) ? 1 : 0;
            file.Value = path;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Marks the empty files unreadable, and clears the mark from files under the folder
    /// that were found again, aren't empty and now play.</summary>
    private static void MarkUnreadable(AppDbContext db, string folderPrefix, HashSet<string> files, List<string> emptyFiles, CancellationToken cancellationToken)
    {
        var empty = emptyFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A file is cleared only if it is under this folder, was found in this scan, is not empty,
        // and reports no problem. Unreadable songs elsewhere keep their mark.
        var recovered = db.CatalogSongs.AsNoTracking()
            .Where(s => s.Unreadable)
            .Select(s => s.FilePath)
            .AsEnumerable()
            .Where(path => path.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase) && files.Contains(path) && !empty.Contains(path))
            .Where(path => SongFile.Problem(path) is null)
            .ToList();

        // Unreadable <> $unreadable skips rows that already hold the value, so re-marking writes
        // nothing.
        using var command = Command(db, "UPDATE CatalogSongs SET Unreadable = $unreadable WHERE FilePath = $file AND Unreadable <> $unreadable");
        var unreadable = command.Parameters.Add("$unreadable", SqliteType.Integer);
        var file = command.Parameters.Add("$file", SqliteType.Text);
        command.Prepare();

        // The empty files are processed first and set to 1, then the recovered ones are set to 0.
        // The two sets are disjoint, because recovered leaves out anything in empty.
        foreach (var (paths, value) in new[] { (emptyFiles, 1), (recovered, 0) })
        {
            unreadable.Value = value;
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                file.Value = path;
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Rewrites the changed rows, with their names as parameters.</summary>
    private static void UpdateSongs(AppDbContext db, List<CatalogSong> songs, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        if (songs.Count == 0)
            return;

        // Each changed row runs the search text's update trigger. Above the threshold, drop that
        // trigger and rebuild the index once instead — the same as the delete trigger.
        var rebuildIndex = songs.Count >= RebuildIndexThreshold;
        if (rebuildIndex)
            Execute(db, "DROP TRIGGER CatalogSongs_SearchUpdate");

        using (var command = Command(db, """
            UPDATE CatalogSongs SET SongName = $song, ArtistName = $artist, DiscName = $disc, SearchText = $search
            WHERE Id = $id
            """))
        {
            var song = command.Parameters.Add("$song", SqliteType.Text);
            var artist = command.Parameters.Add("$artist", SqliteType.Text);
            var disc = command.Parameters.Add("$disc", SqliteType.Text);
            var search = command.Parameters.Add("$search", SqliteType.Text);
            var id = command.Parameters.Add("$id", SqliteType.Integer);
            command.Prepare();

            for (var i = 0; i < songs.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                song.Value = songs[i].SongName;
                artist.Value = songs[i].ArtistName;
                disc.Value = (object?)songs[i].DiscName ?? DBNull.Value;
                search.Value = songs[i].SearchText;
                id.Value = songs[i].Id;
                command.ExecuteNonQuery();
                if ((i + 1) % ProgressInterval == 0)
                    progress?.Report(new ScanProgress(ScanStage.Updating, i + 1, songs.Count));
            }
        }

        progress?.Report(new ScanProgress(ScanStage.Updating, songs.Count, songs.Count));

        if (rebuildIndex)
        {
            progress?.Report(new ScanProgress(ScanStage.Indexing, 0, 0));
            // 'rebuild' rereads every row's SearchText, so the index drops old text for rows
            // updated while the trigger was gone.
            Execute(db, "INSERT INTO CatalogSearch(CatalogSearch) VALUES ('rebuild')");
            Execute(db, SearchUpdateTrigger);
        }
    }

    /// <summary>Inserts the new songs without the search index trigger firing once per row, then
    /// indexes every row added after the previous highest id in one statement.</summary>
    private static void AddSongs(AppDbContext db, List<string> files, CatalogFileNameFormat format, HashSet<string> cdgFiles, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        if (files.Count == 0)
            return;

        // This is the highest id before these inserts. Only rows above it are indexed at the end.
        // On an empty table it is 0.
        long lastId;
        using (var command = Command(db, "SELECT coalesce(max(Id), 0) FROM CatalogSongs"))
            lastId = (long)command.ExecuteScalar()!;

        // The trigger is dropped inside the caller's transaction, so a failure before commit
        // restores it on rollback.
        Execute(db, "DROP TRIGGER CatalogSongs_SearchInsert");

        using (var command = Command(db, """
            INSERT INTO CatalogSongs (SongName, ArtistName, DiscName, FilePath, SearchText, Unreadable, AudioOnly)
            VALUES ($song, $artist, $disc, $file, $search, 0, $audioOnly)
            """))
        {
            var song = command.Parameters.Add("$song", SqliteType.Text);
            var artist = command.Parameters.Add("$artist", SqliteType.Text);
            var disc = command.Parameters.Add("$disc", SqliteType.Text);
            var file = command.Parameters.Add("$file", SqliteType.Text);
            var search = command.Parameters.Add("$search", SqliteType.Text);
            var audioOnly = command.Parameters.Add("$audioOnly", SqliteType.Integer);
            command.Prepare();

            for (var i = 0; i < files.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var parsed = CatalogFileNameParser.Parse(files[i], format);
                song.Value = parsed.SongName;
                artist.Value = parsed.ArtistName;
                disc.Value = (object?)parsed.DiscName ?? DBNull.Value;
                file.Value = files[i];
                search.Value = CatalogSearchText.For(files[i], parsed);
                audioOnly.Value = SongFiles.IsAudioOnly(files[i], cdgFiles) ? 1 : 0;
                command.ExecuteNonQuery();
                if ((i + 1) % ProgressInterval == 0)
                    progress?.Report(new ScanProgress(ScanStage.Adding, i + 1, files.Count));
            }
        }

        progress?.Report(new ScanProgress(ScanStage.Adding, files.Count, files.Count));

        progress?.Report(new ScanProgress(ScanStage.Indexing, 0, 0));
        using (var command = Command(db, "INSERT INTO CatalogSearch(rowid, SearchText) SELECT Id, SearchText FROM CatalogSongs WHERE Id > $lastId"))
        {
            command.Parameters.AddWithValue("$lastId", lastId);
            command.ExecuteNonQuery();
        }
        // The trigger must be back before commit, or later single inserts would go unindexed.
        Execute(db, SearchInsertTrigger);
    }

    private static SqliteCommand Command(AppDbContext db, string sql)
    {
        var command = (SqliteCommand)db.Database.GetDbConnection().CreateCommand();
        // The command joins the EF Core transaction when there is one. Without this, a command run
        // on a connection with an open transaction would be rejected.
        command.Transaction = (SqliteTransaction?)db.Database.CurrentTransaction?.GetDbTransaction();
        command.CommandText = sql;
        return command;
    }

    private static void Execute(AppDbContext db, string sql)
    {
        using var command = Command(db, sql);
        command.ExecuteNonQuery();
    }

    /// <summary>Songs matching this text through the search index; or — with <c>inPath</c> — by
    /// every word appearing in the file's full path. Unordered. <paramref name="kind"/> narrows
    /// the result to karaoke or audio-only songs.</summary>
    private static IQueryable<CatalogSong> Matching(AppDbContext db, string text, SongKind kind, bool inPath = false)
    {
        IQueryable<CatalogSong> query;

        if (inPath)
        {
            // Every word must appear somewhere in the path; LIKE wildcards in a word are escaped.
            query = db.CatalogSongs.AsNoTracking();
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Backslash is the escape character, so it is doubled first. Then % and _ become
                // literal, and each word is wrapped for a substring match. For example, "50%_x"
                // becomes "%50\%\_x%".
                var pattern = "%" + word.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
                query = query.Where(s => EF.Functions.Like(s.FilePath, pattern, "\\"));
            }
        }
        else
        {
            // FromSql turns the interpolated hole into a parameter.
            var match = CatalogSearchText.MatchQuery(text);
            // When MatchQuery yields null, the text filter is dropped and every song matches,
            // narrowed only by kind.
            query = match is null
                ? db.CatalogSongs.AsNoTracking()
                : db.CatalogSongs.FromSql(
                    (System.FormattableString)$"SELECT * FROM CatalogSongs WHERE Id IN (SELECT rowid FROM CatalogSearch WHERE CatalogSearch MATCH {match})")
                    .AsNoTracking();
        }

        return kind switch
        {
            SongKind.Karaoke => query.Where(s => s.AudioOnly != true),
            SongKind.AudioOnly => query.Where(s => s.AudioOnly == true),
            _ => query,
        };
    }

    /// <summary>
    /// Looks for songs still recorded with <c>AudioOnly</c> never set whose files exist, measures
    /// them, and stores the answers in one transaction.
    /// </summary>
    /// <returns>Whether any audio-only songs were found.</returns>
    public Task<bool> FindAudioOnlyAsync()
        => Task.Run(FindAudioOnly);

    internal static string? PropertyValue(CatalogSong song, string property)
        => (string?)typeof(CatalogSong).GetProperty(property)!.GetValue(song);

    private bool FindAudioOnly()
    {
        using var db = dbFactory.CreateDbContext();

        // A measurement is kept once it exists, so only undecided songs are looked at.
        var undecided = db.CatalogSongs.AsNoTracking()
            .Where(s => s.AudioOnly == null)
            .Select(s => new { s.Id, s.FilePath })
            .ToList()
            .Where(s => File.Exists(s.FilePath))
            .Select(s => (s.Id, SongFiles.IsAudioOnly(s.FilePath)))
            .ToList();
        if (undecided.Count == 0)
            return false;

        // Every flag in one transaction, through one prepared command. A file that's missing keeps
        // its undecided flag and is looked at again next time.
        using var transaction = db.Database.BeginTransaction();
        using var command = Command(db, "UPDATE CatalogSongs SET AudioOnly = $audioOnly WHERE Id = $id");
        var audioOnly = command.Parameters.Add("$audioOnly", SqliteType.Integer);
        var id = command.Parameters.Add("$id", SqliteType.Integer);
        command.Prepare();

        foreach (var (songId, result) in undecided)
        {
            audioOnly.Value = result ? 1 : 0;
            id.Value = songId;
            command.ExecuteNonQuery();
        }

        transaction.Commit();

        // This is true if at least one newly decided song is audio only. Songs decided in earlier
        // runs are not counted.
        return undecided.Any(s => s.Item2);
    }

    public record ScanResult(int Found, int Added, int Updated, int Removed);

    public enum ScanStage { Finding, Checking, Updating, Removing, Adding, Indexing }

    public record ScanProgress(ScanStage Stage, int Done, int Total);

    /// <summary>One song being copied into the local catalog, with its audio-only and unreadable
    /// flags and its silence boundaries where known.</summary>
    public record ImportedSong(string FilePath, string SongName, string ArtistName, string? DiscName, bool AudioOnly,
        bool Unreadable = false, int? LeadingSilenceEndMs = null, int? TrailingSilenceStartMs = null);

    private record Condition(string Sql, IReadOnlyList<string> Values);
}
