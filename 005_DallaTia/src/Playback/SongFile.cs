using System.IO.Compression;

namespace DallaTia.Playback;

/// <summary>
/// What's wrong with a song's file, if anything — that it has gone, that it's
/// empty, that it's a zip with no audio in it, that it's damaged.
/// </summary>
public static class SongFile
{
    /// <summary>The audio extensions looked for in a zip.</summary>
    public static readonly string[] AudioExtensions =
        [".mp3", ".wav", ".ogg", ".flac", ".m4a", ".wma"];

    /// <summary>Why the file can't be played; null if it can be.</summary>
    public static string? Problem(string filePath)
    {
        // Only I/O, bad-data and access errors are turned into a problem message. Any other
        // exception reaches the caller.
        try
        {
            FileInfo info = new(filePath);
            if (!info.Exists)
                return "the file is missing";
            if (info.Length == 0)
                return "the file is empty";

            // Files that aren't zips are only checked to exist and to be non-empty; they are never
            // opened.
            if (!Path.GetExtension(filePath)
                     .Equals(".zip", StringComparison.OrdinalIgnoreCase))
                return null;

            using ZipArchive zip = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = zip.Entries;
            // Entries are judged by extension alone, ignoring case. One entry such as "song.MP3"
            // is enough, even if it is itself damaged.
            bool hasAnAudioEntry = entries.Any(entry =>
                AudioExtensions.Contains(Path.GetExtension(entry.FullName),
                                         StringComparer.OrdinalIgnoreCase));
            return hasAnAudioEntry ? null : "there's no audio file in the zip";
        }
        catch (Exception ex)
            when (ex is IOException or InvalidDataException
                     or UnauthorizedAccessException)
        {
            return "the file is damaged or can't be opened";
        }
    }
}
