using System.IO.Compression;
using DallaTia.Playback;

namespace DallaTia.Catalog;

/// <summary>Which files are songs, and which of those are sound alone with no lyrics.</summary>
public static class SongFiles
{
    public static string[] AudioExtensions => SongFile.AudioExtensions;

    public static readonly string[] VideoExtensions = [".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".mpg", ".mpeg"];

    /// <summary>The files of a folder tree: the songs (an empty one included), the .cdg files beside them, and the empty songs.</summary>
    public record Found(HashSet<string> Files, HashSet<string> CdgFiles, List<string> EmptyFiles);

    public static bool IsVideo(string filePath) => Has(VideoExtensions, filePath);

    /// <summary>
    /// An audio file with no .cdg of the same name beside it, or a zip with no .cdg inside. Given the
    /// .cdg files a scan found, those are asked instead of the disk.
    /// </summary>
    public static bool IsAudioOnly(string filePath, IReadOnlySet<string>? cdgFiles = null)
    {
        if (Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return !ZipHasCdg(filePath);
        if (!Has(AudioExtensions, filePath))
            return false;
        var cdg = Path.ChangeExtension(filePath, ".cdg");
        return cdgFiles?.Contains(cdg) == false || (cdgFiles is null && CdgFor(filePath) is null);
    }

    public static Found Find(string folder, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        var found = new Found(new(StringComparer.OrdinalIgnoreCase), new(StringComparer.OrdinalIgnoreCase), []);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (file.Extension.Equals(".cdg", StringComparison.OrdinalIgnoreCase))
                found.CdgFiles.Add(file.FullName);
            else if (Has(AudioExtensions, file.Name) || IsVideo(file.Name) || file.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                found.Files.Add(file.FullName);
                if (file.Length == 0)
                    found.EmptyFiles.Add(file.FullName);
                if (found.Files.Count % 100 == 0)
                    progress?.Report(found.Files.Count);
            }
        }

        progress?.Report(found.Files.Count);
        return found;
    }

    private static bool Has(string[] extensions, string filePath) =>
        extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    /// <summary>The .cdg of the same name beside a song's file, or null; a case-sensitive disk may hold Song.CDG beside Song.mp3.</summary>
    public static string? CdgFor(string filePath) =>
        Directory.Exists(Path.GetDirectoryName(filePath))
            ? Directory.EnumerateFiles(Path.GetDirectoryName(filePath)!, Path.GetFileNameWithoutExtension(filePath) + ".cdg",
                new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).FirstOrDefault()
            : null;

    private static bool ZipHasCdg(string filePath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(filePath);
            return zip.Entries.Any(e => e.FullName.EndsWith(".cdg", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A zip that can't be read is left as karaoke; playing it reports what is wrong.
            return true;
        }
    }
}

/// <summary>Artist names filed surname first, as "Sinatra, Frank" or "Beatles, The".</summary>
public static class ArtistNames
{
    public static bool HasComma(string? artist) =>
        artist?.Split(',') is [var last, var first] && last.Trim().Length > 0 && first.Trim().Length > 0;

    /// <summary>"Beatles, The" gives "The Beatles"; a name without one comma stays as it is.</summary>
    public static string WithoutComma(string artist) =>
        HasComma(artist) && artist.Split(',') is [var last, var first] ? $"{first.Trim()} {last.Trim()}" : artist;
}

/// <summary>Which songs a search lists: all of them, karaoke only, or sound alone.</summary>
public enum SongKind { All, Karaoke, AudioOnly }

public enum CatalogSortColumn { Artist, Song, Disc }

/// <summary>The order of the song list: by a column, either way. The default is by artist, A to Z.</summary>
public readonly record struct CatalogSort(CatalogSortColumn Column, bool Descending = false)
{
    public static CatalogSort Default => default;
}
