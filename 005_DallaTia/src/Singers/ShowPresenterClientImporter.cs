using System.Data;
using System.Linq.Expressions;
using DallaTia.Data;
using DallaTia.Models;
using JetDatabaseReader;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Singers;

/// <summary>
/// Imports the client list and song selection from a Show Presenter
/// songlist.mdb into singer history. Each client becomes a singer and their
/// songs become history entries.
/// </summary>
/// <remarks>
/// Presenter's database is a Jet .mdb, read with JetDatabaseReader rather than OLEDB.
/// </remarks>
public class ShowPresenterClientImporter(IDbContextFactory<AppDbContext> dbFactory)
{
    /// <summary>
    /// SongsSkipped counts only songs already in a singer's history, not rows dropped while reading
    /// the database.
    /// </summary>
    public record ImportResult(int SingersAdded, int SongsAdded, int SongsSkipped);

    private record Client(int Id, string Name);
    private record ClientSong(int ClientId, string Artist, string Title, string? Disc, string Path, int Key);

    // Keeps the path list of each catalogue query to a manageable size.
    private const int PathsPerQuery = 500;
    public static string DefaultPath { get; } = Path.Combine(
        Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "Digital Entertainer Limited", "Digital Entertainer", "songlist.mdb");

    public async Task<ImportResult> ImportAsync(string databasePath)
    {
        // Reading and matching is the slow part, and none of it touches the
        // database - do it before taking the lock so other work isn't starved.
        var (clients, clientSongs) = await Task.Run(() => Read(databasePath));
        // Paths are de-duplicated ignoring case to match the case-insensitive lookup built from
        // them.
        var catalog = await FindInCatalogAsync(clientSongs.Select(s => s.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList());

        await using var db = await dbFactory.CreateDbContextAsync();
        var songsByClient = clientSongs.ToLookup(s => s.ClientId);
        int singersAdded = 0, songsAdded = 0, songsSkipped = 0;

        await using var tx = await db.Database.BeginTransactionAsync();
        // Clients are merged by name, ignoring case, so two clients called the same thing become
        // one singer and their song lists are combined in client order.
        foreach (var group in clients.GroupBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Checked before FindOrCreateIdAsync, which may create the singer; afterwards the
            // answer would always be true and nothing would count as added.
            bool existing = await db.Singers.AnyAsync(s => s.Name == group.Key);
            int singerId = await SingerService.FindOrCreateIdAsync(db, group.Key);
            if (!existing) singersAdded++;

            // Appended after what's already logged; songs already in the
            // singer's history are skipped.
            var logged = await db.SingerHistory
                .Where(h => h.SingerId == singerId)
                .Select(h => new { h.FilePath, h.Position })
                .ToListAsync();
            var loggedPaths = logged.Select(s => s.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Positions continue after the highest logged one: with positions 0 to 4 already
            // logged, the first new song gets 5. An empty history starts at 0.
            int position = logged.Count == 0 ? 0 : logged.Max(s => s.Position) + 1;

            foreach (var song in group.SelectMany(c => songsByClient[c.Id]))
            {
                // The set also takes each new path, so a song picked by two merged clients, or
                // twice by one, is added only once and counted as skipped.
                if (!loggedPaths.Add(song.Path)) { songsSkipped++; continue; }
                // The catalogue's names win where the path is known; the
                // database's own fields fill in otherwise.
                var catalogSong = catalog.GetValueOrDefault(song.Path);
                db.SingerHistory.Add(new SingerHistory
                {
                    SingerId = singerId,
                    SongName = catalogSong?.SongName ?? song.Title,
                    ArtistName = catalogSong?.ArtistName ?? song.Artist,
                    DiscName = catalogSong != null ? catalogSong.DiscName : song.Disc,
                    FilePath = song.Path,
                    // Preserve the singer's own key change.
                    KeyChange = SongKey.Clamp(song.Key),
                    // Every client's selection is added at once, so there's no
                    // real time to record. The position alone keeps them in order.
                    SungAt = null,
                    Position = position++,
                });
                songsAdded++;
            }
        }

        // All singers and songs are saved together and committed once, so a failure leaves none of
        // this import behind.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return new(singersAdded, songsAdded, songsSkipped);
    }

    // Looks the paths up in the catalogue in batches.
    private async Task<Dictionary<string, CatalogSong>> FindInCatalogAsync(List<string> paths)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var found = new Dictionary<string, CatalogSong>(StringComparer.OrdinalIgnoreCase);
        // With 1,200 paths this runs three queries of 500, 500 and 200.
        foreach (var batch in paths.Chunk(PathsPerQuery))
        {
            foreach (var s in await db.CatalogSongs.AsNoTracking().Where(s => batch.Contains(s.FilePath)).ToListAsync())
                found[s.FilePath] = s;
        }

        return found;
    }

    private static (List<Client> Clients, List<ClientSong> ClientSongs) Read(string path)
    {
        using var reader = AccessReader.Open(path);

        var clients = new List<Client>();
        foreach (DataRow row in reader.ReadTable("tblClients").Rows)
        {
            string name = Text(row, "ClientName");
            // Clients with a blank name or no id are left out, along with any songs linked to
            // them.
            if (name.Length > 0 && row["ClientId"] is not DBNull)
                clients.Add(new Client(Convert.ToInt32(row["ClientId"]), name));
        }

        var tracks = new Dictionary<int, DataRow>();
        foreach (DataRow row in reader.ReadTable("KaraokeTracks").Rows)
            tracks[Convert.ToInt32(row["KaraokeTrackID"])] = row;

        var clientSongs = new List<ClientSong>();
        // Ordered by the link row's id, so each client's songs come out in the
        // order they were added rather than in whatever order rows sit in the file.
        foreach (DataRow row in reader.ReadTable("tblClienttracks").Rows.Cast<DataRow>()
            .OrderBy(r => Convert.ToInt32(r["ClientsTracksId"])))
        {
            // Link rows missing either id, or pointing at a track that doesn't exist, are dropped.
            if (row["ClientId"] is DBNull || row["KaraokeTrackId"] is DBNull) continue;
            if (!tracks.TryGetValue(Convert.ToInt32(row["KaraokeTrackId"]), out var track)) continue;
            // A track without a file path has nothing to play and is skipped.
            string songPath = Text(track, "TrackPath");
            if (songPath.Length == 0) continue;
            string disc = Text(track, "DiscName");
            clientSongs.Add(new ClientSong(
                Convert.ToInt32(row["ClientId"]),
                Text(track, "ArtistName"),
                Text(track, "TrackName"),
                disc.Length == 0 ? null : disc,
                songPath,
                row["Key"] is DBNull ? 0 : Convert.ToInt32(row["Key"])));
        }

        return (clients, clientSongs);
    }

    // Presenter pads string fields with trailing spaces, so trim on the way in.
    private static string Text(DataRow row, string column) =>
        row[column] is DBNull ? "" : Convert.ToString(row[column])!.Trim();
}
