using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DallaTia.Cdg;
using DallaTia.Catalog;
using DallaTia.Desktop.Engine;
using DallaTia.Models;
using DallaTia.Music;
using DallaTia.Playback;
using DallaTia.Settings;
using DallaTia.Views;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AvaloniaTextWrapping = Avalonia.Media.TextWrapping;
using AvaloniaTextAlignment = Avalonia.Media.TextAlignment;

// Now playing: the sound, the lyrics, and the buttons that start, pause, stop
// and seek them.
// Lives in this project so Windows and Mac show the same panel.

namespace DallaTia.Desktop.Player;

/// <summary>Now playing, and the Play / Pause / Stop buttons beside it.</summary>
/// <remarks>
/// <para><b>Starting a song.</b> <see cref="PlayAsync(NowPlaying)"/> reads the
/// song's lyrics, waits for the filler music to fade when the settings ask for
/// it, and then starts the song.</para>
/// <para><b>Lyrics.</b> A song's CDG graphics are read before it starts; a video
/// song shows its picture instead.</para>
/// <para><b>Volume, key and tempo.</b> The karaoke volume is kept in the settings.
/// Key goes 12 steps each way and tempo 20 per cent, one a tap, and
/// double-clicking either slider puts it back to 0.</para>
/// </remarks>
public sealed class PlayerPanel : UserControl
{
    // Sizes of the song name, scaled with the rest of the text.
    private const double TitleSize = 18;
    private const double LongNameSize = 14;
    /// <summary>
    /// The scaled sizes are read on each use, so a scale change takes effect at the next redraw.
    /// </summary>
    private static double Title => TitleSize * FontScaler.CurrentScale;
    private static double LongName => LongNameSize * FontScaler.CurrentScale;
    private readonly IDesktopEngine _player;
    private readonly MusicPlayer _music;
    private readonly LyricsPicture _lyrics;
    private readonly UserSettingsStore _settings;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DispatcherTimer _saveSoon = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer _saveKey = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private NowPlaying? _keyToSave;
    private readonly DispatcherTimer _applyTempo = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer _readLevels = new() { Interval = TimeSpan.FromMilliseconds(50) };
    // The filler player's box, with its own buttons and slider. Sits at the top
    // of the panel and hides when the setting says so.
    private readonly Border _fillerBox;
    private readonly TextBlock _fillerLine = new() { TextWrapping = AvaloniaTextWrapping.NoWrap, MaxLines = 1 };
    private readonly IconButton _fillerPlay =
        new(Symbol.Play, "Play the filler music", null, LongNameSize) { MinWidth = 34, MinHeight = 30 };
    private readonly IconButton _fillerNext =
        new(Symbol.Next, "Next filler track", null, LongNameSize) { MinWidth = 34, MinHeight = 30 };
    private readonly Slider _fillerVolume = new() { Minimum = 0, Maximum = 100, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _fillerVolumeLabel = new() { Text = "100%", VerticalAlignment = VerticalAlignment.Center, MinWidth = 40, TextAlignment = AvaloniaTextAlignment.Right };

    private readonly TextBlock _songName = new()
    {
        FontSize = TitleSize,
        FontWeight = FontWeight.Bold,
        // One line. A name wider than the column is elided, with its tooltip
        // carrying it.
        TextWrapping = AvaloniaTextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly TextBlock _artist = new()
    {
        // Never wraps. Holds the rest of a long name when there's no artist.
        TextWrapping = AvaloniaTextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly TextBlock _singer = new() { Text = "—", TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _elapsed = new() { Text = "0:00", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _left = new() { Text = "-0:00", VerticalAlignment = VerticalAlignment.Center, TextAlignment = AvaloniaTextAlignment.Right };
    // The seek bar draws its own track, fill and drag knob.
    private readonly SeekBar _seek = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
    private readonly IconButton _mute =
        new(Symbol.Sound, "Mute", null, LongNameSize) { MinWidth = 34, MinHeight = 30 };
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 100, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _volumeLabel = new() { Text = "100%", VerticalAlignment = VerticalAlignment.Center, MinWidth = 40, TextAlignment = AvaloniaTextAlignment.Right };
    private readonly LevelMeter _meter = new() { Margin = new Thickness(4, 2) };
    private readonly Slider _key = new() { Minimum = -12, Maximum = 12, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _keyValue = new() { Text = "0", VerticalAlignment = VerticalAlignment.Center, MinWidth = 40, TextAlignment = AvaloniaTextAlignment.Right };
    private readonly Slider _tempo = new() { Minimum = -20, Maximum = 20, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _tempoValue = new() { Text = "0%", VerticalAlignment = VerticalAlignment.Center, MinWidth = 40, TextAlignment = AvaloniaTextAlignment.Right };
    private readonly IconButton _restart =
        Transport(Symbol.RepeatOne, "Play the last song again from the start (Alt+E)", null, TitleSize);
    // Four buttons, in this order. Pause shows only when the setting gives it
    // its own button.
    private readonly IconButton _play =
        Transport(Symbol.Play, "Play the selected singer's selected song (Alt+P)", PlayColour, 20);
    private readonly IconButton _pause =
        Transport(Symbol.Pause, "Pause (Alt+U)", PauseColour, 20);
    private readonly IconButton _stop =
        Transport(Symbol.Stop, "Stop (Alt+T)", StopColour, TitleSize);
    private bool _showing;
    private bool _muting;
    private bool _runActive;

    private int _beforeMute = 100;
    private int _opening;
    private NowPlaying? _lastPlayed;
    private bool _restarting;
    private CancellationTokenSource? _waitingForFiller;
    // The file of the song being dragged. A song changing under the drag ignores
    // the drag's end.
    private string? _seekingSong;

    public PlayerPanel(IDesktopEngine player, MusicPlayer music, LyricsPicture lyrics, UserSettingsStore settings, MidiPedal pedal)
    {
        _player = player;
        _music = music;
        _lyrics = lyrics;
        _settings = settings;
        // A stored volume outside 0–100 is clamped before it reaches the engine.
        _player.Volume = Math.Clamp(settings.Settings.KaraokeVolume, 0, 100);
        ToolTip.SetTip(_fillerVolume, "Filler volume");
        ToolTip.SetTip(_left, "Time left on the song");
        ToolTip.SetTip(_volume, "Karaoke volume");
        ToolTip.SetTip(_meter, "How loud the karaoke output is, left and right");
        ToolTip.SetTip(_key, "Key of the playing song: left is lower, right is higher. Double-click for the original key");
        ToolTip.SetTip(_tempo, "Tempo of the playing song: left is slower, right is faster. Double-click for the original tempo");

        var fillerControls = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 6 };
        Look.Put(fillerControls, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { _fillerPlay, _fillerNext } }, 0, 0);
        Look.Put(fillerControls, _fillerVolume, 0, 1);
        Look.Put(fillerControls, _fillerVolumeLabel, 0, 2);
        var fillerRows = new StackPanel { Spacing = 2, Children = { _fillerLine, fillerControls } };
        _fillerBox = Compact(fillerRows);

        var singerLine = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
        Look.Put(singerLine, new TextBlock { Text = "Singer:" }, 0, 0);
        Look.Put(singerLine, _singer, 0, 1);
        // Two lines where a long name needs them: the bold name and the artist.
        const double SongLineHeight = TitleSize * 1.35;
        _songName.MinHeight = SongLineHeight;
        var lines = new StackPanel { Spacing = 2, Children = { _songName, _artist, singerLine } };
        var panel = Compact(lines);
        panel.VerticalAlignment = VerticalAlignment.Stretch;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { _restart, _play, _pause, _stop },
        };
        var controls = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 6 };
        Look.Put(controls, _elapsed, 0, 0);
        Look.Put(controls, _seek, 0, 1);
        Look.Put(controls, _left, 0, 2);
        Look.Put(controls, _mute, 1, 0);
        Look.Put(controls, _volume, 1, 1);
        Look.Put(controls, _volumeLabel, 1, 2);
        Look.Put(controls, _meter, 2, 1);
        Look.Put(controls, new TextBlock { Text = "Key", VerticalAlignment = VerticalAlignment.Center }, 3, 0);
        Look.Put(controls, _key, 3, 1);
        Look.Put(controls, _keyValue, 3, 2);
        Look.Put(controls, new TextBlock { Text = "Tempo", VerticalAlignment = VerticalAlignment.Center }, 4, 0);
        Look.Put(controls, _tempo, 4, 1);
        Look.Put(controls, _tempoValue, 4, 2);
        Look.Put(controls, buttons, 5, 0, 3);

        // The filler box sits above the karaoke box.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(6), RowSpacing = 6 };
        Look.Put(layout, _fillerBox, 0, 0);
        Look.Put(layout, panel, 1, 0);
        Look.Put(layout, Compact(controls), 2, 0);
        Content = layout;

        _fillerPlay.Click += (_, _) => ToggleFiller();
        _fillerNext.Click += async (_, _) => await NextFillerAsync();
        _fillerVolume.Value = _music.Volume;
        _fillerVolumeLabel.Text = $"{_music.Volume}%";
        _fillerVolume.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            _fillerVolumeLabel.Text = $"{(int)_fillerVolume.Value}%";
            // The label always follows, but the player is only set, and the settings only saved,
            // when the whole-number volume really changed.
            if ((int)_fillerVolume.Value == _music.Volume) return;
            _music.Volume = (int)_fillerVolume.Value;
            SaveSoon();
        };
        _music.Changed += (_, _) => ShowState();
        // Long filler names are trimmed to width, not chopped at a fixed count.
        _fillerLine.SizeChanged += (_, _) => FitFillerLine();

        _volume.Value = _player.Volume;
        _volume.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty || _showing) return;
            _player.Volume = (int)_volume.Value;
            if (!_muting)
            {
                _settings.Settings.KaraokeVolume = _player.Volume;
                SaveSoon();
            }
            ShowVolume();
        };

        _mute.Click += (_, _) => ToggleMute();

        _saveSoon.Tick += (_, _) => SaveNow();

        _key.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            var value = (int)_key.Value;
            _keyValue.Text = value == 0 ? "0" : SongKey.Format(value);
            if (!_showing) ChangeNowPlayingKey(value);
        };
        _saveKey.Tick += (_, _) => SaveNowPlayingKey();

        _tempo.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            var value = (int)_tempo.Value;
            _tempoValue.Text = value.ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture) + "%";
            // This restarts the 300 ms timer on every step of a drag. Tempo is applied once, 300
            // ms after the last move, instead of once per tick.
            if (!_showing && _player.Current is { } current && current.TempoChange != value) { _applyTempo.Stop(); _applyTempo.Start(); }
        };
        // The timer fires once and stops, then applies whatever value the slider holds by then.
        _applyTempo.Tick += (_, _) => { _applyTempo.Stop(); ChangeNowPlayingTempo((int)_tempo.Value); };

        // Double-click puts a slider back to 0.
        _key.AddHandler(InputElement.DoubleTappedEvent, (_, _) => _key.Value = 0, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        _tempo.AddHandler(InputElement.DoubleTappedEvent, (_, _) => _tempo.Value = 0, Avalonia.Interactivity.RoutingStrategies.Bubble, true);

        _seek.Dragged += (_, _) =>
        {
            // ??= keeps the song that was playing when the drag began. If the song changes
            // mid-drag, SeekToBar sees a different file and won't seek the new song.
            _seekingSong ??= _player.Current?.FilePath;
            ShowPosition();
        };
        _seek.DragCompleted += (_, _) => SeekToBar();

        _restart.Click += async (_, _) => await RestartAsync();
        _play.Click += async (_, _) => await PlayClickedAsync();
        _pause.Click += (_, _) => PauseClicked();
        _stop.Click += (_, _) => StopClicked();
        // The pedal acts through the same route as the matching button.
        pedal.Start();
        pedal.Pressed += (_, action) => PressPedal(action);
        _player.StateChanged += (_, _) =>
        {
            // Once no song is current, the lyrics screen is cleared so the last song's graphics
            // don't linger.
            if (_player.Current is null) _lyrics.Clear();
            ShowState();
        };
        _clock.Tick += (_, _) => { ShowPosition(); ShowFiller(); };
        _clock.Start();

        // The meter reads the karaoke output while the panel is on screen.
        _readLevels.Tick += (_, _) =>
        {
            var (left, right) = _player.ReadOutputLevels();
            _meter.SetLevels(left, right);
        };
        // Levels are read every 50 ms only while the panel is on screen. Off screen the meter
        // timer is stopped.
        AttachedToVisualTree += (_, _) => _readLevels.Start();
        DetachedFromVisualTree += (_, _) => _readLevels.Stop();

        // The song name is sized by ShowSongName from the scaled Title and LongName values.
        // Leaving it out of the font scaler keeps the size from being scaled twice.
        FontScaler.LeaveAlone(_songName);
        // The panel follows the settings.
        _settings.Changed += (_, _) => ApplySettings();
        ApplySettings();
        ShowVolume();
        ShowState();
    }

    /// <summary>Starts the wanted song when Play is pressed with nothing playing — set by the singer window.</summary>
    public Func<Task<bool>>? PlayWanted { get; set; }

    /// <summary>Whether the Play button is on when nothing is playing.</summary>
    public Func<bool>? CanPlay { get; set; }

    /// <summary>The Play button's tooltip when nothing is playing.</summary>
    public Func<string>? PlayToolTip { get; set; }

    /// <summary>A song started.</summary>
    public event EventHandler<NowPlaying>? SongStarted;

    /// <summary>Stop was pressed.</summary>
    public event EventHandler? StopPressed;

    /// <summary>The playing song's key changed, to be saved.</summary>
    public event EventHandler<NowPlaying>? KeyToSave;

    public event EventHandler<string>? StatusMessage;

    /// <summary>What the panel shows as playing was redrawn.</summary>
    public event EventHandler? NowPlayingChanged;

    /// <summary>A line saying what's playing.</summary>
    public string PreviewText
    {
        get
        {
            var state = _player.State;
            var song = _player.Current;
            if (state == PlaybackState.Paused && song is not null) return "Paused: " + song.SongName;
            if (state != PlaybackState.Paused && song is not null) return "Playing: " + song.SongName;
            // Nothing's playing — say what filler is doing instead of going blank.
            if (_music.Status == MusicStatus.On && _music.Current is { } track)
                return "Filler: " + track.Title;
            return "No song playing";
        }
    }

    /// <summary>Whether a run of the singer window is going — keeps Stop on when a queue runs out.</summary>
    public bool RunActive
    {
        get => _runActive;
        set { _runActive = value; UpdateButtons(); }
    }

    /// <summary>The performer of the song on now.</summary>
    public int? PlayingPerformerId => _player.Current?.PerformerId;

    /// <summary>Loads the song and takes the filler off. True when the song started.</summary>
    public async Task<bool> PlayAsync(NowPlaying song)
    {
        // Each call takes a new generation number. Stop, and every later call, bumps _opening, so
        // an attempt that finds its number stale after an await gives up without touching the
        // player or the screen.
        var opening = ++_opening;
        // Cancelling the older wait makes its FadeOutAsync throw. That older call then returns
        // false and leaves the start to this one.
        _waitingForFiller?.Cancel();   // a new song wins over the one still waiting
        var video = CatalogService.IsVideo(song.FilePath);
        if (video && MacCantPlay(song.FilePath) is { } type)
        {
            await Dialogs.ShowAsync(this,
                $"\"{song.SongName}\" is {type} video, which a Mac can't play. " +
                "DallaTia for Mac plays MP4, M4V and MOV videos.\n\n" +
                "HandBrake (free, handbrake.fr) turns it into an MP4, which plays on Macs and PCs.",
                "Playback");
            return false;
        }

        try
        {
            // A video has no lyrics to read, and the screen holds the picture.
            var track = video ? null : await Task.Run(() => LyricsPicture.ReadLyrics(song.FilePath));
            // Reading the lyrics runs off the UI thread. If Stop or a newer song came in
            // meanwhile, this attempt drops out here.
            if (opening != _opening) return false;
            // When the settings ask for it, the filler fades out before the
            // song starts; Stop or a newer song cancels the wait.
            if (_settings.Settings.WaitForFillerToFade && _music.IsSounding)
            {
                // Storing the source turns Stop on (see UpdateButtons) while nothing is playing
                // yet, so the host can still call off a song that is waiting.
                var waiting = _waitingForFiller = new CancellationTokenSource();
                UpdateButtons();
                try { await _music.FadeOutAsync(waiting.Token); }
                catch (OperationCanceledException) { return false; }
                finally
                {
                    // A newer call may already have put its own source here. Only clear the field
                    // when it still holds this attempt's source, so the newer wait stays
                    // cancellable.
                    if (ReferenceEquals(_waitingForFiller, waiting)) _waitingForFiller = null;
                    waiting.Dispose();
                    UpdateButtons();
                }
            }
            // Checked again after the fade. Stop cancels the token, but a newer song may have
            // started while this one waited, and only the newest may start.
            if (opening != _opening) return false;   // nothing was touched while waiting
            _player.Play(song);
            // This is remembered only once Play succeeded. Restart replays it, and Restart's
            // button turns on from here.
            _lastPlayed = song;
            if (video) _lyrics.ShowVideo();
            else _lyrics.Show(track, song.SongName);
            ShowState();
            SongStarted?.Invoke(this, song);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // An older attempt that failed after a newer one began shows no dialog and leaves the
            // screen to the newer song.
            if (opening != _opening) return false;   // a stale attempt's error isn't shown
            ShowState();
            await Dialogs.ShowAsync(this, ex.Message, "Playback");
            return false;
        }
    }

    /// <summary>The file type when a Mac can't play it, or null when it can.</summary>
    private static string? MacCantPlay(string filePath)
        => OperatingSystem.IsMacOS()
            ? Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".avi" => "an AVI",
                ".mpg" or ".mpeg" => "an MPEG",
                ".wmv" => "a WMV",
                _ => null,
            }
            : null;

    /// <summary>A song's key changed from the player box — keep the remembered song showing it.</summary>
    public void SongKeyChanged(int performerSongId, int keyChange)
    {
        if (_lastPlayed?.PerformerSongId == performerSongId)
            _lastPlayed = _lastPlayed with { KeyChange = keyChange };
        ShowState();
    }

    /// <summary>Shows the playing song and its key, for the window to call when it's switched to.</summary>
    public void ShowNowPlaying() => ShowState();

    /// <summary>Repaint Play, for the request box — which decides, not the button.</summary>
    public void RefreshButtons() => UpdateButtons();

    private async Task PlayClickedAsync()
    {
        try
        {
            switch (_player.State)
            {
                case PlaybackState.Stopped:
                    if (PlayWanted is not null) await PlayWanted();
                    break;
                case PlaybackState.Paused:
                    // Play carries on with a paused song.
                    _player.Resume();
                    break;
                case PlaybackState.Playing:
                    // Without a separate Pause button, Play pauses.
                    if (!_settings.Settings.SeparatePauseButton)
                        _player.Pause();
                    break;
            }
        }
        catch (InvalidOperationException ex) { await Dialogs.ShowAsync(this, ex.Message, "Playback"); }
    }

    private void PauseClicked()
    {
        if (_player.State == PlaybackState.Playing) _player.Pause();
    }

    private void StopClicked()
    {
        // Bumping the generation makes any PlayAsync still reading lyrics or waiting on the fade
        // give up at its next check.
        _opening++;   // a song still opening is dropped too
        // A song waiting for the filler to fade stops waiting, and the fade stops.
        var waiting = _waitingForFiller;
        if (waiting is not null)
        {
            waiting.Cancel();
            // The fade is stopped as well as the wait, so the filler doesn't keep fading with no
            // song coming after it.
            _music.CancelFade();
        }
        StopPressed?.Invoke(this, EventArgs.Empty);
        _player.Stop(_settings.Settings.FadeOutOnStop);
        UpdateButtons();
    }

    /// <summary>
    /// Plays the last song again from its start — the restart arrow beside
    /// Stop — through the ordinary route, so the filler fade and the lyrics
    /// open as on the first play.
    /// </summary>
    private async Task RestartAsync()
    {
        // _restarting drops a second press, shortcut or pedal while one restart is still
        // quietening or opening.
        if (_lastPlayed is not { } song || _restarting) return;
        _restarting = true;
        try
        {
            // The old song is quietened first; the restart goes ahead only when
            // that succeeded.
            if (await _player.QuietenForRestartAsync())
                await PlayAsync(song);
        }
        finally { _restarting = false; }
    }

    private void ToggleFiller()
    {
        // The filler's own On/Off.
        if (_music.IsOn) _music.TurnOff();
        else _music.TurnOn();
    }

    /// <summary>The filler's next track.</summary>
    private async Task NextFillerAsync()
    {
        try { await _music.NextAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowAsync(this, ex.Message, "Filler");
        }
    }

    private void ToggleMute()
    {
        // Unmuting restores the previous level rather than a fixed one.
        _muting = true;
        if (_player.Volume > 0)
        {
            _beforeMute = _player.Volume;
            _volume.Value = 0;
        }
        else
        {
            // Unmuting restores the level from before the mute. If the player was at 0 with no
            // earlier level above 0, it goes to 100.
            _volume.Value = _beforeMute > 0 ? _beforeMute : 100;
        }
        _muting = false;
    }


    private void ChangeNowPlayingKey(int keyChange)
    {
        var current = _player.Current;
        if (current is null) return;
        // The value is clamped before comparing, so an out-of-range value equal to the current key
        // after clamping does nothing.
        keyChange = SongKey.Clamp(keyChange);
        if (keyChange == current.KeyChange) return;

        // If the engine refuses the change, ShowState redraws the slider from the song's unchanged
        // key, which sets the slider back.
        if (!_player.SetKeyChange(keyChange))
        {
            StatusMessage?.Invoke(this, "The key of " + current.SongName + " can't be changed while it's playing");
            ShowState();
            return;
        }
        // This keeps the remembered song in step, so Restart replays it in the new key.
        if (_lastPlayed == current) _lastPlayed = current with { KeyChange = keyChange };
        // Only a performer's own song has a key to save.
        if (current.PerformerId is not int _ || current.PerformerSongId is not int songId) return;
        // Only the latest key is kept. The 500 ms timer restarts on each step, so a run of taps
        // raises one KeyToSave.
        _keyToSave = current with { KeyChange = keyChange };
        _saveKey.Stop();
        _saveKey.Start();
    }

    private void SaveNowPlayingKey()
    {
        _saveKey.Stop();
        // The pending key is cleared before the event, so a tick with nothing pending raises
        // nothing.
        if (_keyToSave is not { } song) return;
        _keyToSave = null;
        KeyToSave?.Invoke(this, song);
    }

    private void ChangeNowPlayingTempo(int tempoChange)
    {
        var current = _player.Current;
        if (current is null || tempoChange == current.TempoChange) return;

        if (!_player.SetTempoChange(tempoChange))
        {
            StatusMessage?.Invoke(this, "The tempo of " + current.SongName + " can't be changed while it's playing");
            ShowState();
            return;
        }
        // Tempo isn't saved.
        if (_lastPlayed == current) _lastPlayed = current with { TempoChange = tempoChange };
        ShowPosition();
    }

    private void SaveSoon()
    {
        _saveSoon.Stop();
        _saveSoon.Start();
    }

    /// <summary>Writes pending settings now — for the window before it goes away.</summary>
    public void SaveNow()
    {
        // This writes only when a save is pending, so calling it on close with nothing changed
        // doesn't touch the settings file.
        if (!_saveSoon.IsEnabled) return;
        _saveSoon.Stop();
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void SeekToBar()
    {
        var song = _seekingSong;
        _seekingSong = null;
        // The seek happens only when a drag began and the same file is still current. _seek.Value
        // is a fraction from 0 to 1 of the length, for example 0.5 of 3:20 seeks to 1:40.
        if (_player.Progress is (_, var length) && song is not null
            && song == _player.Current?.FilePath)
            _player.Seek(length * _seek.Value);
        ShowPosition();
    }

    /// <summary>Applies the settings the panel shows.</summary>
    private void ApplySettings()
    {
        ShowSongName();   // the setting changes what's shown for the song playing
        // Hiding the filler music turns it off and hides its box.
        var shown = !_settings.Settings.HideMusic;
        // Hiding the filler turns it off as well, so no music plays from a box that can't be seen.
        if (!shown) _music.TurnOff();
        _fillerBox.IsVisible = shown;
        // With dragging turned off in the settings, the bar only shows progress.
        _seek.ReadOnly = !_settings.Settings.DragProgressBarToSeek;
        UpdateButtons();
    }

    private void ShowVolume()
    {
        var muted = _player.Volume == 0;
        _volumeLabel.Text = $"{_player.Volume}%";
        // The slot's symbol and words say what pressing it is about to do.
        _mute.Show(muted ? Symbol.Muted : Symbol.Sound, muted ? "Unmute" : "Mute");
    }

    private void ShowState()
    {
        var current = _player.Current;
        _singer.Text = current?.SingerName is { Length: > 0 } name ? name : "—";
        ShowSongName();
        // _showing marks a redraw done by the code itself. While it is set, the key handler and
        // the volume handler don't treat the slider moves as the user's, so the key isn't
        // re-applied or saved, and the volume isn't written back to the engine.
        _showing = true;
        var value = current?.KeyChange ?? 0;
        _key.Value = value;
        _keyValue.Text = value == 0 ? "0" : SongKey.Format(value);
        // Not while a change is waiting to be applied — jumping back to the
        // song's tempo here would throw the drag away before the timer
        // applies it.
        if (!_applyTempo.IsEnabled || current is null)
        {
            _applyTempo.Stop();
            _tempo.Value = current?.TempoChange ?? 0;
        }
        // This must be cleared before ShowPosition and the events below, or later user drags would
        // be ignored.
        _showing = false;
        ShowPosition();
        ShowFiller();
        UpdateButtons();
        NowPlayingChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateButtons()
    {
        var state = _player.State;
        var playing = state == PlaybackState.Playing;
        var separate = _settings.Settings.SeparatePauseButton;
        // Without a CanPlay hook, Play is on whenever there's a PlayWanted to call.
        var canPlay = CanPlay?.Invoke() ?? PlayWanted is not null;
        // Pause has its own button only when the setting asks for one.
        _pause.IsVisible = separate;
        _pause.IsEnabled = separate && playing;
        // Play is on when pressing it would do something.
        _play.IsEnabled = separate ? !playing && (state == PlaybackState.Paused || canPlay)
                                   : state != PlaybackState.Stopped || canPlay;
        string tip;
        switch (state)
        {
            case PlaybackState.Playing:
                tip = separate ? "Playing" : "Pause (Alt+P)";
                break;
            case PlaybackState.Paused:
                tip = "Carry on with the song (Alt+P)";
                break;
            default:
                tip = PlayToolTip?.Invoke() ?? "Play the selected singer's selected song (Alt+P)";
                break;
        }
        // Without a separate Pause button, Play shows Pause while a song plays.
        if (playing && !separate)
        {
            _play.Show(Symbol.Pause, tip, PauseColour);
        }
        else
        {
            _play.Show(Symbol.Play, tip, PlayColour);
        }
        // Stop stays on with nothing playing while a run is going or a song waits on the fade, so
        // either can still be stopped.
        _stop.IsEnabled = state != PlaybackState.Stopped || _runActive || _waitingForFiller is not null;
        _restart.IsEnabled = _lastPlayed is not null;   // once a song has played
        _key.IsEnabled = _player.Current is not null;
        _tempo.IsEnabled = _player.Current is not null;
        _seek.IsEnabled = _player.Current is not null;   // an empty screen has no song to move through
        _fillerNext.IsEnabled = _music.Available && _music.IsOn;
        _fillerPlay.IsEnabled = _music.Available;
        var fillerTip = !_music.Available ? "Filler music can't be played: the sound system isn't running"
            : _music.IsOn ? "Pause the filler music"
            : "Play the filler music";
        // Lit while the filler plays.
        if (_music.IsOn) { _fillerPlay.Show(Symbol.Pause, fillerTip, Colors.White); _fillerPlay.Background = FillerOnBrush; }
        else { _fillerPlay.Show(Symbol.Play, fillerTip); _fillerPlay.ClearValue(BackgroundProperty); }
    }

    private void ShowSongName()
    {
        var song = _player.Current;
        var name = song?.SongName ?? "No song playing";
        var artist = song?.ArtistName ?? "";
        // The name is measured against the room it has; before the panel is laid
        // out it's taken to fit.
        var room = _songName.Bounds.Width - 2;
        // Before layout, Bounds.Width is 0, so room is at most -2. The name is then taken to fit,
        // and the next size change measures it properly.
        var oneLine = room <= 0 || Fits(name, Title, room);
        if (!oneLine && artist.Length == 0)
        {
            // A name too wide for the title size, with no artist, goes smaller;
            // where it still doesn't fit, it's split over the artist's line too.
            if (!Fits(name, LongName, room))
                (_songName.Text, _artist.Text) = LongNameLines.Split(name, text => Fits(text, LongName, room));
            else
            {
                _songName.Text = name;
                _artist.Text = "";
            }
            _songName.FontSize = LongName;
            _artist.FontWeight = FontWeight.Bold;
        }
        else
        {
            _songName.Text = name;
            _artist.Text = artist;
            _songName.FontSize = Title;
            _artist.FontWeight = FontWeight.Normal;
        }
        // The tip repeats the name only when it didn't fit on one line.
        var shorter = !oneLine;
        ToolTip.SetTip(_songName, shorter ? name : null);
        ToolTip.SetTip(_artist, shorter ? name : null);
    }

    protected override void OnSizeChanged(Avalonia.Controls.SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // This is posted at Loaded priority, so it runs after layout, when Bounds holds the new
        // width that the measuring needs.
        Dispatcher.UIThread.Post(() => { ShowSongName(); FitFillerLine(); }, DispatcherPriority.Loaded);
    }

    private bool Fits(string text, double size, double room)
    {
        var formatted = new FormattedText(text,
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal),
            size, null);
        // Measured in bold at the given size, matching the song name's bold weight.
        return formatted.Width <= room;
    }

    private void ShowPosition()
    {
        // Both a missing Progress and a zero length land here, which also keeps elapsed / length
        // from dividing by zero.
        if (_player.Progress is not (var elapsed, var length) || length <= TimeSpan.Zero)
        {
            // The knob isn't reset mid-drag, so a drag during a gap between songs isn't snapped
            // back to 0.
            if (!_seek.IsDragging) _seek.Value = 0;
            _elapsed.Text = "0:00";
            _left.Text = "-0:00";
            return;
        }

        if (_seek.IsDragging)
        {
            // While dragging, the times show the knob's position, not the player's, so the host
            // sees where the seek will land.
            elapsed = length * _seek.Value;           // show where the drag has got to
        }
        else
        {
            // A drag that has ended without DragCompleted, or a song that finished under it,
            // forgets its song here so a later drag starts fresh.
            _seekingSong = null;                      // the song's own ending releases a drag
            _seek.Value = elapsed / length;
        }

        // The time left follows the tempo: the song plays tempoChange per cent
        // faster — 0 at the original speed, -20 twenty per cent slower — so the
        // time left is divided by 1 + tempoChange/100.
        var playbackSeconds = (int)elapsed.TotalSeconds;
        // The time left is scaled by the tempo. For example, 60 s left at +20 shows 60 / 1.2 = 50
        // s, and at -20 it shows 60 / 0.8 = 75 s. Ceiling keeps a part second from showing as 0
        // while the song is still going.
        var lengthSeconds = (int)Math.Ceiling((length - elapsed).TotalSeconds / (1 + (_player.Current?.TempoChange ?? 0) / 100.0));
        _elapsed.Text = $"{playbackSeconds / 60}:{playbackSeconds % 60:00}";
        _left.Text = $"-{lengthSeconds / 60}:{lengthSeconds % 60:00}";
    }

    private void ShowFiller()
    {
        // The filler's line: what's playing and how long it has left, what's
        // next, or that it's off or can't be played at all.
        (string prefix, string name, string tail) fillerText =
            (!_music.Available, _music.Status, _music.Current) switch
            {
                (true, _, _) => ("Filler music: not available", "", ""),
                (false, MusicStatus.On, { } current) => ("♪  ", current.Title, FillerTimeLeft()),
                (false, MusicStatus.Ending, { } pending) => ("After this song: ", pending.Title, ""),
                (false, MusicStatus.Ending, _) => ("Filler music: after this song", "", ""),
                (false, MusicStatus.HeldUp, { } paused) => ("Filler paused: ", paused.Title, ""),
                _ => ("Filler music: off", "", ""),
            };
        _fillerText = fillerText;
        FitFillerLine();
    }

    private (string prefix, string name, string tail) _fillerText = ("", "", "");

    /// <summary>Trims the filler's line to the panel's width.</summary>
    private void FitFillerLine()
    {
        var (prefix, name, tail) = _fillerText;
        var whole = prefix + name + tail;
        var room = _fillerLine.Bounds.Width - 2;
        var shown = whole;
        // Before layout, room is not positive, so the whole line is shown untrimmed.
        if (room > 0)
        {
            var typeface = new Typeface(_fillerLine.FontFamily, _fillerLine.FontStyle, _fillerLine.FontWeight, FontStretch.Normal);
            bool Fits(string line) => new FormattedText(line, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, _fillerLine.FontSize, null).Width <= room;
            // Cut the name down until the line fits — never down to nothing.
            var length = name.Length;
            while (length > 1 && !Fits(shown)) shown = prefix + name[..(length -= 1)].TrimEnd() + "…" + tail;
        }
        // The text is only set when it changed. The clock calls this four times a second, and an
        // equal assignment would remeasure for nothing.
        if (_fillerLine.Text != shown) _fillerLine.Text = shown;
        // The full line stays on hand through the tooltip.
        ToolTip.SetTip(_fillerLine, shown == whole ? null : whole);
    }

    private string FillerTimeLeft()
    {
        if (_music.Remaining is not { } remaining) return "";
        // Rounded up, so 61.2 s shows as "-1:02" and the last part second doesn't read 0:00.
        var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        return $"  (-{seconds / 60}:{seconds % 60:00})";
    }

    /// <summary>The common shortcuts, routed from the window. True when one applied.</summary>
    public bool PressShortcut(Key key, KeyModifiers modifiers)
    {
        // Control-Shift-E (Shift-Command-E on a Mac) jumps to ten seconds before
        // the end of the song.
        if (key == Key.E && modifiers is (KeyModifiers.Control | KeyModifiers.Shift) or (KeyModifiers.Shift | KeyModifiers.Meta))
        {
            if (_player.Progress is (_, var length))
            {
                // This seeks ten seconds before the end of whatever length the player reports.
                _player.Seek(length - TimeSpan.FromSeconds(10));
                ShowPosition();
            }
            // The shortcut counts as handled even with nothing playing.
            return true;
        }
        if (modifiers != KeyModifiers.Alt) return false;
        Button? button;
        switch (key)
        {
            case Key.P:
                button = _play;
                break;
            case Key.U:
                // Alt+U reaches Play only when Play doubles as the pause. With nothing loaded,
                // Play would start a song instead, so Alt+U then does nothing.
                button = _settings.Settings.SeparatePauseButton ? _pause
                    : _player.State != PlaybackState.Stopped ? _play
                    : null;
                break;
            case Key.T:
                button = _stop;
                break;
            case Key.E:
                button = _restart;
                break;
            default:
                return false;
        }
        // Shortcuts go through the button's own Click, so they obey the same enabled and visible
        // rules as the mouse. A hidden Pause is never pressed.
        if (button is not null && button.IsEffectivelyEnabled && button.IsVisible)
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Handled whether or not it lands — Alt+letter types no letter either.
        return true;
    }

    /// <summary>
    /// A pedal, through its button — so it does exactly what the click does. A
    /// button that is off does nothing.
    /// </summary>
    private void PressPedal(PedalAction action)
    {
        Button? button = action switch
        {
            PedalAction.PlayPause => _pause?.IsVisible == true && _pause.IsEffectivelyEnabled ? _pause : _play,
            PedalAction.Stop => _stop,
            PedalAction.Restart => _restart,
            _ => null,
        };
        // An off button ignores the pedal, so the pedal can't act where a click couldn't.
        if (button is not null && button.IsEffectivelyEnabled)
            button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Moves the filler to fifteen seconds before its track ends.</summary>
    public void JumpFillerNearEnd()
    {
        _music.SeekBeforeEnd(TimeSpan.FromSeconds(15));
    }

    /// <summary>A transport button: a centred symbol, a coloured meaning.</summary>
    private static IconButton Transport(Geometry symbol, string tip, Color? colour, double size)
        => new(symbol, tip, colour, size) { MinWidth = 44, MinHeight = 40, Width = 44, Height = 40 };

    private static Border Compact(Control content)
    {
        var box = Look.Box(content);
        box.Padding = new Thickness(8, 5);   // tighter than the editors' panels — the player's controls are small
        return box;
    }

    private static readonly Color PlayColour = Color.FromRgb(0, 150, 60);
    private static readonly Color PauseColour = Color.FromRgb(230, 160, 0);
    private static readonly Color StopColour = Color.FromRgb(200, 30, 30);
    private static readonly IBrush FillerOnBrush = new SolidColorBrush(Color.FromRgb(194, 51, 154), 1);
}
