namespace DallaTia.Desktop;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;

/// <summary>
/// Opens the in-program manual in the user's web browser.
/// The pages are embedded in the binary so nothing extra rides
/// along with the exe; they're copied out to a temp folder before
/// being handed to the browser.
/// </summary>
public static class Manual
{
    /// <summary>
    /// How to ask for it, where there's a shortcut for it.
    /// </summary>
    public static string Keys =>
        OperatingSystem.IsMacOS() ? "F1 or Cmd+?" : "F1";

    private const string ResourcePrefix = "Manual/";
    private const string FirstPage = "index.html";

    /// <summary>
    /// Writes the pages out and opens the contents page in whatever
    /// the user uses for that kind of file.
    /// </summary>
    public static async Task OpenAsync(Control owner)
    {
        // Any exception, including one from copying, becomes an error dialog rather than escaping.
        try
        {
            var top = TopLevel.GetTopLevel(owner);
            // CopyOut runs only when a top level exists; a false result from the launcher falls
            // through to the throw so it reaches the same dialog as a real failure.
            if (top is not null && await top.Launcher
                    .LaunchUriAsync(new Uri(CopyOut())))
                return;
            throw new InvalidOperationException(
                "No web browser opened it.");
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAsync(owner,
                "The manual couldn't be opened: " + ex.Message,
                "Help");
        }
    }

    /// <summary>
    /// Puts the pages in the temp folder and gives back the contents
    /// page's path.
    /// </summary>
    private static string CopyOut()
    {
        var folder = Path.Combine(Path.GetTempPath(),
            "DallaTia", "Manual");
        var asm = typeof(Manual).Assembly;
        foreach (var name in asm.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix,
                         StringComparison.Ordinal)))
        {
            // The prefix is cut off and the rest keeps its subfolders, so "Manual/img/a.png" lands
            // at folder/img/a.png with this platform's separator.
            var path = Path.Combine(folder,
                name[ResourcePrefix.Length..]
                    .Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(
                Path.GetDirectoryName(path)!);
            using var src = asm.GetManifestResourceStream(name)!;
            // File.Create overwrites, so every open rewrites pages left from an earlier run.
            using var dest = File.Create(path);
            src.CopyTo(dest);
        }
        // The contents page is returned even if no resource matched, in which case the launch
        // points at a file that was never written.
        return Path.Combine(folder, FirstPage);
    }
}
