/*
 * Draws the lyrics for whatever song the shared LyricsPicture holds. The constructor ties Refresh
 * to picture, engine and settings changes, and Tick to a 40 ms timer that runs while the control
 * is attached. Refresh decides whether the video view shows and starts or stops the fade. Tick
 * moves the CD+G track to the engine's position and copies its pixels into _frame only when the
 * screen changed. Render then chooses between the host's picture, the frame, the song name, the
 * fading last frame, or the between-songs text, using _shownTrack and _fadeStarted as state shared
 * with Tick.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using DallaTia.Cdg;
using DallaTia.Desktop.Engine;
using DallaTia.Playback;
using DallaTia.Settings;

namespace DallaTia.Desktop.Player;

/// <summary>
/// Draws the lyrics: the CD+G frame at the engine's position, scaled to fit, or the engine's video,
/// and between songs what the settings ask for. The lyrics screen's view (fadeOnIdle) follows the
/// lyrics-screen settings and fades the last frame out when a song ends; the preview shows Status.
/// </summary>
public sealed class LyricsView : Control
{
    private readonly LyricsPicture _picture;
    private readonly IDesktopEngine _engine;
    private readonly UserSettingsStore _settings;
    private readonly bool _lyricsScreen;
    /// <summary>
    /// Holds the last CD+G screen drawn; Tick refills it from _argb and every CD+G draw scales it.
    /// </summary>
    private readonly WriteableBitmap _frame = new(new PixelSize(CdgScreen.Width, CdgScreen.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
    private readonly uint[] _argb = new uint[CdgScreen.Width * CdgScreen.Height];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private static readonly TimeSpan FadeTime = TimeSpan.FromSeconds(1);
    /// <summary>
    /// With _shownVersion, tells whether _frame already holds the track's current screen; while
    /// this is null, Render draws no CD+G frame.
    /// </summary>
    private CdgTrack? _shownTrack;
    private int _shownVersion = -1;
    /// <summary>
    /// Set when a song stops on the lyrics screen with a frame shown; cleared when play resumes or
    /// once FadeTime has passed.
    /// </summary>
    private DateTime? _fadeStarted;
    private Control? _video;
    /// <summary>
    /// Caches the picture with its path; a null Image records a path that failed to load, so it
    /// isn't retried until the path changes.
    /// </summary>
    private (string Path, Bitmap? Image)? _image;

    public LyricsView(LyricsPicture picture, IDesktopEngine engine, UserSettingsStore settings, bool fadeOnIdle = false)
    {
        _picture = picture;
        _engine = engine;
        _settings = settings;
        // The fade flag also marks the lyrics screen's view, which selects the lyrics-screen
        // settings for pictures and the countdown.
        _lyricsScreen = fadeOnIdle;
        ClipToBounds = true;
        _timer.Tick += (_, _) => Tick();
        picture.Changed += (_, _) => Refresh();
        // Engine and settings changes are posted to the UI thread; picture changes run Refresh
        // where they are raised.
        engine.StateChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        settings.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);
        AttachedToVisualTree += (_, _) => { _timer.Start(); Refresh(); };
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    /// <summary>Kept in its shape with bars, or stretched to fill.</summary>
    public bool KeepsShape
    {
        get;
        set { field = value; InvalidateVisual(); }
    }

    /// <summary>The line shown while nothing plays.</summary>
    public string? Status
    {
        get;
        set { field = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Any engine state but Stopped counts as playing while a song is shown.
    /// </summary>
    private bool Playing => _picture.IsShowingSong && _engine.State != PlaybackState.Stopped;

    /// <summary>During songs the lyrics screen may show the host's picture instead of the lyrics.</summary>
    private bool PictureDuringSongs => _lyricsScreen && _settings.Settings.LyricsScreenDuringSongs == LyricsScreenDuringSongs.Picture;

    private void Refresh()
    {
        var video = Playing && _picture.IsVideo && !PictureDuringSongs;
        // The video view is made once and then only shown or hidden.
        if (video && _video is null)
        {
            // Made only when a video first plays: on X11 a native view paints over what lies under it.
            _video = _engine.CreateVideoView();
            VisualChildren.Add(_video);
            LogicalChildren.Add(_video);
        }

        if (_video is not null) _video.IsVisible = video;
        // The null check keeps a later Refresh from restarting a fade already under way.
        if (!Playing && _shownTrack is not null && _lyricsScreen && _fadeStarted is null) _fadeStarted = DateTime.UtcNow;
        if (Playing) _fadeStarted = null;
        Tick();
        InvalidateVisual();
    }

    private void Tick()
    {
        if (_fadeStarted is { } started)
        {
            // Dropping _shownTrack ends the fade, and the next song's first Tick redraws the
            // frame.
            if (DateTime.UtcNow - started > FadeTime) (_fadeStarted, _shownTrack) = (null, null);
            InvalidateVisual();
        }

        // The track is brought up to the engine's position, and the frame redrawn only when it moved.
        if (!Playing || _picture.Track is not { } track || _engine.Progress is not { } progress) return;
        track.ShowAt(progress.Position);
        if (track == _shownTrack && track.Screen.Version == _shownVersion) return;
        (_shownTrack, _shownVersion) = (track, track.Screen.Version);
        track.Screen.Render(_argb);
        using (var buffer = _frame.Lock())
        {
            for (var row = 0; row < CdgScreen.Height; row++)
                System.Runtime.InteropServices.Marshal.Copy((int[])(object)_argb, row * CdgScreen.Width, buffer.Address + (row * buffer.RowBytes), CdgScreen.Width);
        }

        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Brushes.Black, bounds);
        var settings = _settings.Settings;
        if (Playing)
        {
            // A video draws itself through its child view, so nothing is drawn here for it.
            if (PictureDuringSongs) DrawPicture(context, bounds);
            else if (_picture.Track is not null && _shownTrack is not null) DrawFrame(context, bounds);
            else if (!_picture.IsVideo) DrawText(context, bounds, _picture.SongName);
            return;
        }

        if (_fadeStarted is { } started)
        {
            // TimeSpan divided by TimeSpan gives a double: 0.4 s in, opacity is 0.6; past one
            // second it clamps to 0.
            using (context.PushOpacity(Math.Max(0, 1 - ((DateTime.UtcNow - started) / FadeTime))))
                DrawFrame(context, bounds);
            return;
        }

        // Between songs: the countdown and next song show where the settings put them.
        var countdownHere = settings.Countdown == CountdownPlace.Both ||
                            settings.Countdown == (_lyricsScreen ? CountdownPlace.LyricsScreen : CountdownPlace.Preview);
        var message = countdownHere ? _picture.BetweenSongsMessage : null;
        if (!_lyricsScreen)
        {
            DrawText(context, bounds, message ?? Status);
            return;
        }

        if (settings.LyricsScreenBetweenSongs == LyricsScreenBetweenSongs.Hidden) return;
        // The message is drawn over the picture; with no message, DrawText draws nothing.
        if (settings.LyricsScreenBetweenSongs == LyricsScreenBetweenSongs.Picture) DrawPicture(context, bounds);
        DrawText(context, bounds, message);
    }

    private Rect Fit(Rect bounds, Size size)
    {
        if (!KeepsShape) return bounds;
        // For example, a 300×200 image in 600×300 bounds scales by min(2, 1.5) = 1.5 to 450×300,
        // centred with 75 on each side.
        var scale = Math.Min(bounds.Width / size.Width, bounds.Height / size.Height);
        var fitted = size * scale;
        return new Rect(bounds.Center.X - (fitted.Width / 2), bounds.Center.Y - (fitted.Height / 2), fitted.Width, fitted.Height);
    }

    private void DrawFrame(DrawingContext context, Rect bounds) =>
        context.DrawImage(_frame, new Rect(0, 0, CdgScreen.Width, CdgScreen.Height), Fit(bounds, new Size(CdgScreen.Width, CdgScreen.Height)));

    private void DrawPicture(DrawingContext context, Rect bounds)
    {
        var path = _settings.Settings.LyricsScreenPicture;
        if (path is null) return;
        if (_image?.Path != path)
        {
            // A picture that can't be read leaves the screen black.
            try { _image = (path, new Bitmap(path)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { _image = (path, null); }
        }

        if (_image?.Image is { } image)
            context.DrawImage(image, new Rect(image.Size), Fit(bounds, image.Size));
    }

    private static void DrawText(DrawingContext context, Rect bounds, string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || bounds.Width < 10) return;
        // The font size is a fourteenth of the height, never below 12.
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default,
            Math.Max(12, bounds.Height / 14), Brushes.White)
        {
            MaxTextWidth = bounds.Width * 0.9,
            TextAlignment = TextAlignment.Center,
        };
        // The text wraps within 90% of the width from a 5% margin and is centred vertically.
        context.DrawText(formatted, new Point(bounds.Width * 0.05, (bounds.Height - formatted.Height) / 2));
    }
}
