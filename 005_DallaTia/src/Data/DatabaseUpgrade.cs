using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Data;

/// <summary>
/// Protects the database from older installations of the app: guards against a
/// downgrade, takes a backup before any migration runs, and offers restoring that
/// backup. Must reach for the connection's own file name — the app is identified
/// per-build (see <see cref="AppIdentity.DatabaseFileName"/>).
/// </summary>
public static partial class DatabaseUpgrade
{
    /// <summary>Upgrade backups kept beside the database; older ones are deleted.</summary>
    private const int BackupsKept = 2;

    /// <summary>The database holds migrations this app doesn't ship, so it was last
    /// opened by a newer build. Stop before touching it.</summary>
    public static bool IsNewerThanApp(DbContext db) =>
        db.Database.GetAppliedMigrations().Except(db.Database.GetMigrations()).Any();

    /// <summary>
    /// True when this app is about to migrate a database that already holds data.
    /// </summary>
    public static bool NeedsBackupBeforeUpgrade(DbContext db) =>
        db.Database.GetAppliedMigrations().Any() && db.Database.GetPendingMigrations().Any();

    /// <summary>
    /// Copies a previously-made backup over the open database — for when a migration
    /// failed, so the next launch sees the data as it was. The caller must have left the
    /// file with nothing holding it. Returns whether the copy worked.
    /// </summary>
    public static bool Restore(DbContext db, string backupPath)
    {
        // The file path comes from the live connection string rather than DatabaseLocation, so
        // this works on whichever file the context actually opened.
        var path = new SqliteConnectionStringBuilder(db.Database.GetConnectionString()!).DataSource;
        db.Database.CloseConnection();
        // Pooled connections would keep the database file open; clearing them lets the backup copy
        // over it.
        SqliteConnection.ClearAllPools();
        try
        {
            // ReadOnly keeps a missing or mistyped backup path from creating an empty file that
            // would then be copied over the database.
            using var source = new SqliteConnection($"Data Source={backupPath};Mode=ReadOnly");
            using var target = new SqliteConnection($"Data Source={path}");
            source.Open();
            target.Open();
            source.BackupDatabase(target);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // Cleared even on failure, so neither file is left held open by a pooled connection.
            SqliteConnection.ClearAllPools();
        }

        // Remember which backup this copy came from, with the restored file's size and
        // time, so a later open that finds the database unchanged can reuse that backup
        // rather than make another one.
        try
        {
            var backup = new FileInfo(path);
            // The note stores three lines: backup file name, size in bytes, and last-write ticks
            // in UTC; CopyRestoredFrom reads them back in that order.
            File.WriteAllLines(RestoredNote(path), [Path.GetFileName(backupPath),
                $"{backup.Length}", $"{backup.LastWriteTimeUtc.Ticks}"]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // A failure to write the note still counts as a successful restore; the next upgrade
        // simply takes a fresh backup.
        return true;
    }

    /// <summary>
    /// A migration succeeded, so the restore marker has done its job. Left in
    /// place it would, on a later open, pass as a record of what had been restored
    /// when nothing had.
    /// </summary>
    public static void Upgraded(DbContext db)
    {
        try
        {
            File.Delete(RestoredNote(new SqliteConnectionStringBuilder(
                db.Database.GetConnectionString()!).DataSource));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string RestoredNote(string path) => path + ".restored";

    /// <summary>
    /// The backup the last restore copied from, if the database is still exactly as that
    /// restore left it; otherwise null.
    /// </summary>
    private static string? CopyRestoredFrom(string path)
    {
        try
        {
            if (File.Exists(RestoredNote(path)))
            {
                var note = File.ReadAllLines(RestoredNote(path));
                // Any note that isn't exactly three lines is treated as absent, so a truncated or
                // hand-edited note never matches.
                var (restored, size, written) = note is [_, _, _]
                    ? (note[0], note[1], note[2])
                    : (null, null, null);
                var copy = restored is null ? null
                    : Path.Combine(Path.GetDirectoryName(path)!, restored);
                var db = new FileInfo(path);
                var wal = new FileInfo(path + "-wal");

                // The backup is only reused when the database is still the file the restore
                // left: its size and write time match the note, its write-ahead log is empty
                // or doesn't exist, and the backup is still beside it.
                if (copy is not null && File.Exists(copy) && size == $"{db.Length}"
                    && written == $"{db.LastWriteTimeUtc.Ticks}"
                    && (!wal.Exists || wal.Length == 0))
                    return copy;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        return null;
    }

    /// <summary>
    /// Backs up the database file behind <paramref name="db"/> before a migration
    /// runs. The copy comes from SQLite's own online backup API — the database runs in
    /// WAL mode, and its most recent writes still sit in the journal, so copying the
    /// main file loose could miss them. Keeps only the most recent
    /// <see cref="BackupsKept"/> backups so the folder doesn't grow forever.
    /// </summary>
    /// <returns>The path of the new backup.</returns>
    public static string Backup(DbContext db)
    {
        var path = new SqliteConnectionStringBuilder(db.Database.GetConnectionString()!).DataSource;

        // If the database is unchanged since the last restore, that restore's backup
        // still holds the same data, so reuse it instead of taking another copy.
        var reused = CopyRestoredFrom(path);
        if (reused is not null) return reused;

        // Otherwise the marker no longer matches the database, so drop it and take a
        // fresh backup.
        File.Delete(RestoredNote(path));
        // The timestamp format makes names sort by time under ordinal order, e.g. 20240105-093000
        // before 20240105-101500; two backups in the same second share a name.
        var backup = $"{path}.backup-{DateTime.Now:yyyyMMdd-HHmmss}";

        // ReadOnly keeps the backup from creating a database file where none exists.
        using (var source = new SqliteConnection($"Data Source={path};Mode=ReadOnly"))
        using (var target = new SqliteConnection($"Data Source={backup}"))
        {
            source.Open();
            target.Open();
            source.BackupDatabase(target);
        }
        // The backup finishes the file on close, but a pooled connection would keep it
        // open afterwards — and on Windows an undisposed handle locks the file in place.
        SqliteConnection.ClearAllPools();

        // The regex excludes other files matching the glob, such as a "-wal" or "-journal" beside
        // a backup, so they are never deleted as old backups.
        var backups = Directory.GetFiles(Path.GetDirectoryName(path)!, Path.GetFileName(path) + ".backup-*")
            .Where(file => BackupName().IsMatch(Path.GetFileName(file)))
            .Order(StringComparer.Ordinal)
            .ToList();
        // With three matching backups this deletes the oldest one; with two or fewer it deletes
        // none. The new backup sorts last, so it is always kept.
        foreach (var old in backups.Take(Math.Max(0, backups.Count - BackupsKept)))
        {
            try { File.Delete(old); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return backup;
    }

    [GeneratedRegex(@"\.backup-\d{8}-\d{6}$")]
    private static partial Regex BackupName();
}
