using System.IO.Compression;
using DallaTia.Catalog;
using Microsoft.Data.Sqlite;

namespace DallaTia.SongSearch;

/// <summary>
/// The song list sent to the requests site: an SQLite file the site searches in place, holding each
/// title with its search words and the catalog version it was made from.
/// </summary>
public static class SongSearchFile
{
    public static void Build(string path, string version, IReadOnlyList<CatalogTitle> titles)
    {
        // Unpooled, so the file is closed once built and can be packed and deleted.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        using var transaction = connection.BeginTransaction();
        using (var create = connection.CreateCommand())
        {
            create.CommandText = """
                CREATE TABLE Info(Name TEXT PRIMARY KEY, Value TEXT);
                CREATE TABLE Songs(Title TEXT NOT NULL, Artist TEXT NOT NULL, Disc TEXT NOT NULL, Words TEXT NOT NULL);
                INSERT INTO Info(Name, Value) VALUES ('Version', $version);
                """;
            create.Parameters.AddWithValue("$version", version);
            create.ExecuteNonQuery();
        }

        using var insert = connection.CreateCommand();
        insert.CommandText = "INSERT INTO Songs(Title, Artist, Disc, Words) VALUES ($title, $artist, $disc, $words)";
        var title = insert.Parameters.Add("$title", SqliteType.Text);
        var artist = insert.Parameters.Add("$artist", SqliteType.Text);
        var disc = insert.Parameters.Add("$disc", SqliteType.Text);
        var words = insert.Parameters.Add("$words", SqliteType.Text);
        foreach (var song in titles)
        {
            title.Value = song.SongName;
            artist.Value = song.ArtistName;
            disc.Value = song.DiscName ?? "";
            words.Value = SongWordSplitter.SongWords(song.SongName, song.ArtistName, song.DiscName);
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>The file gzipped, as it is uploaded.</summary>
    public static byte[] Pack(string path)
    {
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal))
        using (var file = File.OpenRead(path))
            file.CopyTo(gzip);
        return packed.ToArray();
    }
}
