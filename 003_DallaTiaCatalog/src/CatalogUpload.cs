using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace DallaTia.Catalog;

/// <summary>
/// A gzipped JSON catalog payload and the version key it is uploaded under.
/// </summary>
public record CatalogUpload(string Version, byte[] Gzipped)
{
    /// <summary>The version key a catalog of these titles is uploaded under.</summary>
    public static string VersionFor(IReadOnlyList<CatalogTitle> titles)
    {
        // Tab and newline separators keep field boundaries distinct, so moving text between fields
        // changes the hash; row order also changes it, so titles should already be sorted by
        // Unique.
        var encoded = string.Join('\n', titles.Select(
            t => $"{t.SongName}\t{t.ArtistName}\t{t.DiscName}"));
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(encoded));
        // Upper-case hex of SHA-256, so the same titles always give the same 64-character key.
        return Convert.ToHexString(digest);
    }

    /// <summary>Creates a gzipped JSON upload payload for these titles.</summary>
    public static CatalogUpload For(IReadOnlyList<CatalogTitle> titles)
    {
        var version = VersionFor(titles);
        var payload = new
        {
            version,
            schema = 1,
            songs = titles.Select(t => new
            {
                title = t.SongName,
                artist = t.ArtistName,
                disc = t.DiscName,
                w = SongWordSplitter.SongWords(t.SongName, t.ArtistName, t.DiscName)
            })
        };
        using var stream = new MemoryStream();
        // The gzip stream must be disposed before reading the buffer so its final block and footer
        // are written.
        using (var gzip = new GZipStream(stream, CompressionLevel.Optimal))
        {
            gzip.Write(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions));
        }
        return new CatalogUpload(version, stream.ToArray());
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);
}
