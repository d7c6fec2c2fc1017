using Avalonia.Threading;
using DallaTia.Desktop.Engine;
using DallaTia.Models;
using DallaTia.Playback;
using DallaTia.Settings;

namespace DallaTia.Music;

/// <summary>What the filler music is doing.</summary>
public enum MusicStatus
{
    Off,
    /// <summary>Playing between songs.</summary>
    On,
    /// <summary>Going quiet for a karaoke song, or waiting while one is on; it carries on after it.</summary>
    Ending,
    /// <summary>On, but held while a run of songs goes, so it stays quiet between them too.</summary>
    HeldUp,
}

/// <summary>
/// The filler music between songs: the library's tracks in order, round and round. Each track starts on
/// the music channel the last one isn't on, so a skipped track fades out under the next. A karaoke song
/// quietens the filler, and the same track carries on after it.
/// </summary>
public sealed class MusicPlayer
{
    // How long the filler takes to fade out: before a song, and under the next track.
    private const int FadeMs = 2000;

    private readonly IDesktopEngine _engine;
    private readonly MusicLibrary _library;
    private readonly UserSettingsStore _settings;
    // The channel holding Current; null while Current is only cued.
    private ISoundChannel? _channel;
    private (int Start, int End) _range;
    private bool _begun, _playing, _fading, _held;

    public MusicPlayer(IDesktopEngine engine, MusicLibrary library, UserSettingsStore settings)
    {
        _engine = engine;
        _library = library;
        _settings = settings;
        // A track played out: the next one takes over from it.
        engine.SoundFinished += channel =>
        {
            if (channel == _channel && _playing) MoveOn(1);
        };
        // A song starting or ending decides whether the filler may sound.
        engine.StateChanged += (_, _) => Follow();
    }

    /// <summary>The track, the state or the status changed.</summary>
    public event EventHandler? Changed;

    /// <summary>0 to 100, kept in the settings.</summary>
    public int Volume
    {
        get => _settings.Settings.MusicVolume;
        set
        {
            _settings.Settings.MusicVolume = Math.Clamp(value, 0, 100);
            if (_playing && !_fading) _channel!.SetVolume(Volume);
        }
    }

    /// <summary>The track playing, paused, or cued to start the filler.</summary>
    public MusicTrack? Current { get; private set; }

    /// <summary>The host's switch.</summary>
    public bool IsOn { get; private set; }

    /// <summary>Whether the filler can be heard now (a fade included).</summary>
    public bool IsSounding => _playing;

    public bool Available => _engine.Music is not null;

    public MusicStatus Status =>
        !IsOn ? MusicStatus.Off
        : _held ? MusicStatus.HeldUp
        : _fading || _engine.State != PlaybackState.Stopped ? MusicStatus.Ending
        : MusicStatus.On;

    /// <summary>Keeps the filler quiet between songs, while a run goes.</summary>
    public bool Held
    {
        get => _held;
        set
        {
            // The rotation sets it on every redraw of its buttons.
            if (_held == value) return;
            _held = value;
            Follow();
        }
    }

    /// <summary>Time left on the track, to its end mark when silence is skipped.</summary>
    public TimeSpan? Remaining => _channel?.PositionMs is { } at ? TimeSpan.FromMilliseconds(Math.Max(0, End - at)) : null;

    private double End => _range.End > 0 ? _range.End : _channel!.DurationMs;

    public void TurnOn()
    {
        if (!Available) return;
        IsOn = true;
        Follow();
    }

    public void TurnOff()
    {
        IsOn = false;
        Follow();
    }

    /// <summary>Makes a track the one the filler starts with.</summary>
    public void Cue(MusicTrack track)
    {
        _channel?.Stop();
        (_channel, Current, _playing) = (null, track, false);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Turns the filler on with this track: now, or after the karaoke song.</summary>
    public Task PlayAsync(MusicTrack track)
    {
        Start(track);
        TurnOn();
        return Task.CompletedTask;
    }

    /// <summary>The track after the current one, the first after the last. One that can't be played is
    /// passed over as at a track's end, and still thrown, so the host is told of it.</summary>
    public async Task NextAsync()
    {
        var tracks = await _library.GetTracksAsync();
        if (tracks.Count == 0) return;
        try { Start(tracks[(tracks.FindIndex(t => t.Id == Current?.Id) + 1) % tracks.Count]); }
        catch (InvalidOperationException) { MoveOn(2); throw; }
    }

    /// <summary>Moves the track to this long before its end.</summary>
    public void SeekBeforeEnd(TimeSpan before)
    {
        if (_begun) _channel!.Seek((int)(End - before.TotalMilliseconds));
    }

    /// <summary>Fades the filler out and pauses it, for a song to start after.</summary>
    public async Task FadeOutAsync(CancellationToken token)
    {
        if (!_playing) return;
        _fading = true;
        _channel!.SlideVolume(0, FadeMs);
        Changed?.Invoke(this, EventArgs.Empty);
        await Task.Delay(FadeMs, token);
        // CancelFade took it back meanwhile.
        if (!_fading) return;
        _fading = false;
        _channel?.Pause();
        _playing = false;
        // The song starts straight after the fade, at a higher priority; when none does, the filler
        // comes back.
        Dispatcher.UIThread.Post(Follow, DispatcherPriority.Background);
    }

    /// <summary>Brings a fading filler back up: no song is coming after it.</summary>
    public void CancelFade()
    {
        if (!_fading) return;
        _fading = false;
        _channel?.SlideVolume(Volume, 300);
        Follow();
    }

    /// <summary>Loads a track on the other channel, fading the last one out under it, and plays it when
    /// the filler may sound.</summary>
    private void Start(MusicTrack track)
    {
        var channel = (_channel == _engine.Music ? _engine.SecondMusic : _engine.Music)
            ?? throw new InvalidOperationException("The sound system isn't running, so filler music can't be played.");
        var error = MusicLibrary.IsZip(track.FilePath) ? channel.LoadFromZip(track.FilePath) : channel.Load(track.FilePath);
        if (error is not null)
            throw new InvalidOperationException($"{Path.GetFileName(track.FilePath)} can't be played ({error}).");
        if (_playing) FadeAway(_channel!);
        else _channel?.Stop();
        (_channel, Current, _begun, _playing) = (channel, track, false, false);
        _range = _settings.Settings.MusicSkipsSilence ? (track.StartMs ?? 0, track.EndMs ?? -1) : (0, -1);
        Follow();
    }

    private async void FadeAway(ISoundChannel channel)
    {
        channel.SlideVolume(0, FadeMs);
        await Task.Delay(FadeMs);
        // Unless it has taken a new track since.
        if (channel != _channel) channel.Stop();
    }

    /// <summary>Starts the first track that plays, from the current one moved on by step, each tried
    /// once; with none playable the filler goes off.</summary>
    private async void MoveOn(int step)
    {
        var tracks = await _library.GetTracksAsync();
        var from = Math.Max(0, tracks.FindIndex(t => t.Id == Current?.Id) + step);
        for (var tried = 0; tried < tracks.Count; tried++)
        {
            try { Start(tracks[(from + tried) % tracks.Count]); return; }
            catch (InvalidOperationException) { }
        }
        TurnOff();
    }

    /// <summary>Sounds the filler when it's on, not held and no song is on; quietens it otherwise.</summary>
    private void Follow()
    {
        var sound = IsOn && !_held && !_fading && _engine.State == PlaybackState.Stopped;
        if (sound && _channel is null) MoveOn(0);
        else if (sound && !_playing)
        {
            _channel!.SetVolume(Volume);
            if (_begun) _channel.Resume();
            else _channel.PlayRange(_range.Start, _range.End);
            _begun = _playing = true;
        }
        // A song that didn't wait for the fade has the filler fade under it.
        else if (!sound && _playing && !_fading && _engine.State != PlaybackState.Stopped) _ = FadeOutAsync(default);
        else if (!sound && _playing && !_fading)
        {
            _channel!.Pause();
            _playing = false;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
