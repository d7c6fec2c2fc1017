/*
 * Imports singer song histories into the app's singer history, reading them either from a table in
 * an Access database or from a CSV export. Both readers produce the same private row record.
 * ImportRowsAsync then remaps rows whose files no longer exist onto catalog entries, groups the
 * rows by singer, and finds or creates each singer. It appends only songs whose file path that
 * singer doesn't already have, all inside one transaction. CSV files are decoded from raw bytes
 * and split by a small nested parser, with columns found by header name or, failing that, a fixed
 * five-column layout.
 */
using System.Text;
using DallaTia.Data;
using DallaTia.Models;
using JetDatabaseReader;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Singers;

public class ShowPresenterImporter
{
    /// <summary>
    /// SongsFoundInCatalog and SongsNotFound count distinct missing file paths, not rows, and stay
    /// zero when every path exists on disk.
    /// </summary>
    public record ImportResult(
        int SingersAdded,
        int SongsAdded,
        int SongsSkipped,
        int SongsFoundInCatalog = 0,
        int SongsNotFound = 0);

    /// <summary>
    /// Default database location under the machine-wide common application data folder.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Digital Entertainer Limited", "Show Presenter Pro", "songlist.mdb");

    private IDbContextFactory<AppDbContext> dbFactory;
    /// <summary>
    /// Key is the raw key change, clamped only at insert. Disc is null when blank, and Date is null
    /// for every CSV row.
    /// </summary>
    private record HistoryRow(string Singer, string Artist, string Title, string? Disc, string Path, int Key, DateTime? Date);

    public ShowPresenterImporter(IDbContextFactory<AppDbContext> dbFactory)
    {
        this.dbFactory = dbFactory;
    }

    public async Task<ImportResult> ImportAsync(string databasePath,
        IReadOnlyCollection<string>? leaveOut = null)
    {
        // Singers named in leaveOut are dropped before import, matched ignoring case under the
        // current culture; null keeps everyone.
        var skip = new HashSet<string>(leaveOut ?? Array.Empty<string>(), StringComparer.CurrentCultureIgnoreCase);
        var rows = await Task.Run(() => ReadHistory(databasePath));
        return await ImportRowsAsync(rows.Where(r => !skip.Contains(r.Singer)).ToList());
    }

    public async Task<ImportResult> ImportCsvAsync(string csvPath)
    {
        var rows = await Task.Run(() => ReadCsvHistory(csvPath));
        return await ImportRowsAsync(rows);
    }

    private async Task<ImportResult> ImportRowsAsync(List<HistoryRow> rows)
    {
        // One context and one transaction cover the whole import. Rows are staged in memory and
        // written by a single SaveChanges before commit, so a failure earlier leaves nothing
        // committed.
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();
        int songsFound, songsNotFound;

        (rows, songsFound, songsNotFound) = await FindMovedSongsAsync(db, rows);

        int added = 0, songsAdded = 0, skipped = 0;

        // Names differing only in case form one group, keyed by the first spelling met.
        foreach (var group in rows.GroupBy(r => r.Singer, StringComparer.CurrentCultureIgnoreCase))
        {
            // Checked before the find-or-create call so that a singer it creates counts toward
            // SingersAdded.
            bool isNew = !await db.Singers.AnyAsync(s => s.Name == group.Key);
            int singerId = await SingerService.FindOrCreateIdAsync(db, group.Key);
            if (isNew) added++;

            var historyQuery = db.SingerHistory.Where(h => h.SingerId == singerId);
            var songs = await historyQuery.Select(s => new {s.FilePath, s.Position}).ToListAsync();
            var existing = songs.Select(s => s.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // New entries continue after the highest stored position: positions 0, 1 and 4 give 5,
            // and no history gives 0.
            int position = songs.Count == 0 ? 0 : songs.Max(s => s.Position) + 1;

            // Rows sharing a path (ignoring case) collapse to one entry that takes its date from
            // the earliest row and its other fields from the latest. Entries are then ordered by
            // that earliest date, so positions follow first-sung order.
            var entries = group.GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Date: g.Min(r => r.Date), Row: g.OrderByDescending(r => r.Date).First()))
                .OrderBy(s => s.Date);

            foreach (var (_, h) in entries)
            {
                // A path already stored for this singer is counted as skipped rather than added
                // twice.
                if (!existing.Add(h.Path))
                {
                    skipped++;
                    continue;
                }
                db.SingerHistory.Add(new SingerHistory
                {
                    SingerId = singerId,
                    SongName = h.Title,
                    ArtistName = h.Artist,
                    DiscName = h.Disc,
                    FilePath = h.Path,
                    KeyChange = SongKey.Clamp(h.Key),
                    SungAt = h.Date,
                    Position = position++
                });
                songsAdded++;
            }
        }

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return new ImportResult(added, songsAdded, skipped, songsFound, songsNotFound);
    }

    private static async Task<(List<HistoryRow> Rows, int SongsFound, int SongsNotFound)> FindMovedSongsAsync(
        AppDbContext db, List<HistoryRow> rows)
    {
        // Checks each distinct path once on a worker thread; when none is missing, the catalog is
        // never loaded.
        var unreachable = await Task.Run(() =>
            rows.Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase).Where(p => !File.Exists(p)).ToHashSet(StringComparer.OrdinalIgnoreCase));
        if (unreachable.Count == 0) return (rows, 0, 0);

        var catalog = await db.CatalogSongs.AsNoTracking().Select(c => new
            {c.FilePath, c.DiscName, c.ArtistName, c.SongName}).ToListAsync();

        // Disc lookup uses trimmed names ignoring case and leaves out catalog songs with a blank
        // disc; the song lookup uses the artist-and-title key.
        var byDisc = catalog.Where(c => !string.IsNullOrWhiteSpace(c.DiscName)).ToLookup(c => c.DiscName!.Trim(), StringComparer.OrdinalIgnoreCase);
        var bySong = catalog.ToLookup(c => SongKeyText(c.ArtistName, c.SongName), StringComparer.CurrentCultureIgnoreCase);

        var foundPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var notFoundPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var result = new List<HistoryRow>(rows.Count);
        foreach (var row in rows)
        {
            if (!unreachable.Contains(row.Path)) { result.Add(row); continue; }
            string song = SongKeyText(row.Artist, row.Title);
            // A missing row is matched first by artist and title within its disc. Failing that, a
            // disc holding exactly one song is taken, then any catalog song with the same artist
            // and title, the last only when the row has a title.
            var discMatches = row.Disc != null ? byDisc[row.Disc.Trim()].ToList() : new();
            var match = discMatches.FirstOrDefault(c => string.Equals(SongKeyText(c.ArtistName, c.SongName), song, StringComparison.CurrentCultureIgnoreCase))
                        ?? (discMatches.Count == 1 ? discMatches[0] : null)
                        ?? (row.Title.Length > 0 ? bySong[song].FirstOrDefault() : null);
            // Unmatched rows are kept with their original path.
            if (match == null) { notFoundPaths.Add(row.Path); result.Add(row); continue; }
            foundPaths.Add(row.Path);
            // The catalog's disc name replaces the row's unless the catalog has none.
            result.Add(row with {Path = match.FilePath, Disc = match.DiscName ?? row.Disc});
        }
        return (result, foundPaths.Count, notFoundPaths.Count);
    }

    /// <summary>
    /// The newline separator keeps artist "AB" with title "C" distinct from artist "A" with title
    /// "BC".
    /// </summary>
    private static string SongKeyText(string artist, string title) => artist.Trim() + "\n" + title.Trim();

    private static List<HistoryRow> ReadHistory(string path)
    {
        using var reader = AccessReader.Open(path);
        var table = reader.ReadTable("tblKaraokeTrackHistory");
        var history = new List<HistoryRow>();
        foreach (System.Data.DataRow row in table.Rows)
        {
            string singer = Text(row, "SingerName");
            string songPath = Text(row, "TrackPath");
            if (singer.Length == 0 || songPath.Length == 0) continue;
            string? disc = Text(row, "DiscName");
            // Prefers a SongKey column, then Key; with neither, the key is 0.
            string keyColumn = table.Columns.Contains("SongKey") ? "SongKey" : "Key";
            int key = table.Columns.Contains(keyColumn) && row[keyColumn] is not DBNull
                ? Convert.ToInt32(row[keyColumn]) : 0;
            DateTime? date = table.Columns.Contains("Date") && row["Date"] is not DBNull
                ? Convert.ToDateTime(row["Date"]) : null;
            history.Add(new HistoryRow(singer, Text(row, "Artist"), Text(row, "Title"),
                disc.Length == 0 ? null : disc, songPath, key, date));
        }
        // Null dates sort ahead of all real dates.
        return history.OrderBy(r => r.Date).ToList();
    }

    /// <summary>
    /// A missing column or a DBNull value reads as an empty string; other values are trimmed.
    /// </summary>
    private static string Text(System.Data.DataRow row, string column)
        => row.Table.Columns.Contains(column) && row[column] is not DBNull
            ? Convert.ToString(row[column])!.Trim() : "";

    private static List<HistoryRow> ReadCsvHistory(string path)
    {
        var records = Csv.Parse(ReadText(path));
        if (records.Count == 0) throw new InvalidDataException("The file is empty.");

        var header = records[0];
        // Returns the index of the first header matching any given name, ignoring case and
        // surrounding spaces, or -1 if none does.
        int Column(params string[] names) => Array.FindIndex(header, h => names.Any(n => string.Equals(h.Trim(), n, StringComparison.OrdinalIgnoreCase)));
        // Any index outside the record, including -1 or a short row, yields an empty string.
        string Cell(string[] record, int index) => index >= 0 && index < record.Length ? record[index].Trim() : "";

        int pathIndex = Column("Column1", "TrackPath", "Track Path");
        int singerIndex = Column("Singer", "SingerName", "Singer Name");
        int artistIndex = Column("Artist Name", "Artist");
        int titleIndex = Column("Track Name", "Title", "Song");
        int discIndex = Column("Disc", "DiscName", "Disc Name");
        int keyIndex = Column("Key", "SongKey");

        // Without named path and singer columns, only a five-column file is accepted and read by
        // position, with no disc column.
        if (pathIndex < 0 || singerIndex < 0)
        {
            if (header.Length != 5)
                throw new InvalidDataException("It isn't a song history exported from Show Presenter.");
            (pathIndex, singerIndex, artistIndex, titleIndex, discIndex, keyIndex) = (0, 1, 2, 3, -1, 4);
        }

        var history = new List<HistoryRow>();
        // The first record is always skipped as a header, including under the positional layout.
        foreach (var record in records.Skip(1))
        {
            string singer = Cell(record, singerIndex);
            string songPath = Cell(record, pathIndex);
            if (singer.Length == 0 || songPath.Length == 0) continue;
            string disc = Cell(record, discIndex);
            history.Add(new HistoryRow(singer, Cell(record, artistIndex), Cell(record, titleIndex),
                disc.Length == 0 ? null : disc, songPath,
                int.TryParse(Cell(record, keyIndex), out int key) ? key : 0, null));
        }
        return history;
    }

    private static string ReadText(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // A byte order mark lets StreamReader pick the encoding.
        bool hasBom = bytes is [0xEF, 0xBB, 0xBF, ..]
                   or [0xFF, 0xFE, ..]
                   or [0xFE, 0xFF, ..];
        if (hasBom)
            return new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true).ReadToEnd();
        try
        {
            // Strict UTF-8 throws on invalid bytes, so non-UTF-8 text falls back to code page
            // 1252. That code page needs the provider registered first.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    internal static class Csv
    {
        /// <summary>
        /// Splits on commas and on CR, LF or CRLF outside quotes. A doubled quote inside quotes
        /// yields one quote character.
        /// </summary>
        public static List<string[]> Parse(string text)
        {
            var records = new List<string[]>();
            var fields = new List<string>();
            var field = new StringBuilder();

            void EndRecord()
            {
                fields.Add(field.ToString());
                field.Clear();
                // A blank line produces a single empty field and is dropped, while a line of bare
                // commas is kept.
                if (fields.Count > 1 || fields[0].Length > 0)
                    records.Add(fields.ToArray());
                fields.Clear();
            }

            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') { field.Append(c); continue; }
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append(text[++i]); continue; }
                    // A closing quote only leaves quoted mode; characters after it still append to
                    // the same field.
                    quoted = false;
                }
                else if (c == '"') { quoted = true; }
                else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
                else if (c is '\n' or '\r')
                {
                    // CRLF is consumed as one line break, so it doesn't create an empty record.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    EndRecord();
                }
                else field.Append(c);
            }
            // Flushes a last line with no trailing newline; after a trailing newline this record
            // is empty and dropped.
            EndRecord();
            return records;
        }
    }
}
