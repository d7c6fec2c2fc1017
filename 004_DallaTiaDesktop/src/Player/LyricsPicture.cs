using Avalonia.Threading;
using DallaTia.Catalog;
using DallaTia.Cdg;

namespace DallaTia.Desktop.Player;

/// <summary>
/// What the lyrics views show for the song on now: its CD+G track, its video, or only its name.
/// One for the program, shared by the preview and the lyrics screen, with the host's between-songs
/// message beside it.
/// </summary>
public sealed class LyricsPicture
{
    private readonly AppEvents _events;

    public LyricsPicture(AppEvents events)
    {
        _events = events;
        // The message may be set from any thread; the views redraw on theirs.
        events.BetweenSongsMessageChanged += (_, _) => Dispatcher.UIThread.Post(() => Changed?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>Raised on the UI thread whenever the picture or the message changes.</summary>
    public event EventHandler? Changed;

    public CdgTrack? Track { get; private set; }
    public string? SongName { get; private set; }
    public bool IsVideo { get; private set; }
    /// <summary>A song is on, from Show or ShowVideo until Clear.</summary>
    public bool IsShowingSong { get; private set; }
    public string? BetweenSongsMessage => _events.BetweenSongsMessage;

    /// <summary>
    /// The lyrics of a song's file: the .cdg beside an audio file, or the .cdg inside a zip; null for
    /// a song with none. Reading can throw IO, bad-data and access errors, which the caller reports.
    /// </summary>
    public static CdgTrack? ReadLyrics(string songPath)
    {
        if (Path.GetExtension(songPath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // A zip of sound alone plays without lyrics.
            if (SongFiles.IsAudioOnly(songPath)) return null;
            using var zip = File.OpenRead(songPath);
            return CdgTrack.FromZip(zip);
        }

        return SongFiles.CdgFor(songPath) is { } cdg ? new CdgTrack(File.ReadAllBytes(cdg)) : null;
    }

    public void Show(CdgTrack? track, string songName) => Set(track, songName, video: false, showing: true);

    public void ShowVideo() => Set(null, null, video: true, showing: true);

    public void Clear() => Set(null, null, video: false, showing: false);

    private void Set(CdgTrack? track, string? songName, bool video, bool showing)
    {
        (Track, SongName, IsVideo, IsShowingSong) = (track, songName, video, showing);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
