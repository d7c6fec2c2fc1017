using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using DallaTia.Catalog;
using DallaTia.Playback;
using DallaTia.Settings;

namespace DallaTia.Desktop.Engine;

/// <summary>The desktop sound engine, on Un4seen BASS.</summary>
///
/// <remarks>Songs alternate between two decks: the outgoing one fades on its own while the next one
/// starts on the other deck.</remarks>
public class BassEngine : IDesktopEngine, ISongPlayer, ISoundChannels
{
    public BassEngine(UserSettingsStore settings, SongLevels levels, IVideoPicture? picture)
    {
        this._settings = settings;
        this._levels = levels;
        this._picture = picture;
        this._decks = new BassChannel[2];
        this._fadeEnd = new DispatcherTimer();
        this._started = [];
        this._volume = 100;
        this._pictureCheck = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        this._pictureRate = 1;
        this._equalizer = new BassEqualizer();
        this._analysing = new SemaphoreSlim(1, 1);
    }

    public BassEngine(UserSettingsStore settings, SongLevels levels)
        : this(settings, levels, picture: null)
    {
    }
    
    private UserSettingsStore _settings;
    
    private SongLevels _levels;
    
    private IVideoPicture? _picture;
    
    /// <summary>The two decks songs trade off between: the next song starts on the other one while
    /// this one's still fading.</summary>
    private readonly BassChannel[] _decks;
    
    private int _deck;
    
    /// <summary>The stream going quiet after a fade-out, so the next song takes its place at once —
    /// always the other deck's stream.</summary>
    private BassChannel? _fading;
    
    private readonly DispatcherTimer _fadeEnd;
    
private BassChannel? _music;

private BassChannel? _secondMusic;

private BassChannel? _effects;

private int _karaokeDevice;

private int _fillerDevice;

private readonly HashSet<int> _started;

private double _endMs;
    
    /// <summary>The last volume the singing was set to, so each newly loaded song gets it too.</summary>
    private int _volume;
    
    /// <summary>Keeps the picture in step with the sound while a video is showing.</summary>
    private readonly DispatcherTimer _pictureCheck;
    
    /// <summary>Whether a song's video is showing.</summary>
    public bool ShowingVideo { get; private set; }
    
    /// <summary>The tempo, as the rate the picture plays at (1.0 a song's own speed).</summary>
    private double _pictureRate;
    
    /// <summary>Where the picture is being pushed against the sound: 0 not at all, -1 slower, 1 faster —
    /// a little push the [_pictureCheck] keeps correcting, instead of a jump.</summary>
    private int _pictureNudge;
    
    /// <summary>When the picture last moved to the sound, for a moment — the loop stops correcting
    /// until then, since the backend's own moving takes a beat.</summary>
    private DateTime _pictureSettles;
    
    private readonly BassEqualizer _equalizer;
    
    /// <summary>How long a restart's sound goes out for before the song's played again.</summary>
    private const int RestartFadeMs = 300;
    
    /// <summary>Where the picture's off by more than this (in seconds), it's put back to the sound,
    /// rather than nudged.</summary>
    private const double PictureMoveFrom = 0.3;
    
    /// <summary>How far ahead (in seconds, at the picture's rate) the picture's put past the sound when
    /// it's moved, since the backend takes a beat to get there.</summary>
    private const double PictureMoveLead = 0.1;
    
    /// <summary>A picture this far off the sound (in seconds) starts to be evened up.</summary>
    private const double PictureNudgeFrom = 0.04;
    
    /// <summary>It stops being evened up once it's this close.</summary>
    private const double PictureNudgeUntil = 0.01;
    
    /// <summary>How much faster or slower the picture goes to catch up.</summary>
    private const double PictureNudgeRate = 0.05;
    
    private readonly SemaphoreSlim _analysing;
    
    /// <summary>Picks the outputs the karaoke and the filler music go to, and starts those that
    /// aren't started yet; a chosen output that isn't there falls back to the default.</summary>
    private void ApplyOutputs()
    {
        var devices = Devices();

        // With no enabled output there's nothing to pick a fallback from, so this throws rather
        // than leaving the device numbers unset.
        if (devices.Count == 0)
        {
            throw new InvalidOperationException("There's no sound output to play through.");
        }

        var fallback = devices.Find(d => d.IsDefault) ?? devices[0];

        // A saved output is matched by Id first, then by name, since either may have changed; one
        // that matches neither goes to the default output, or to the first one found where none is
        // marked default.
        int Pick(SavedAudioOutput? chosen) =>
            (chosen is not null
                 ? devices.Find(d => d.Id == chosen.Id) ?? devices.Find(d => d.Name == chosen.Name)
                 : null)?.Number
          ?? fallback.Number;

        var karaokeDevice = Pick(this._settings.Settings.KaraokeOutput);
        var fillerDevice = Pick(this._settings.Settings.FillerOutput);

        // Distinct keeps a device shared by both outputs from being started twice, and skipping
        // those in _started keeps a settings change from restarting a device already in use.
        foreach (var device in new[] { karaokeDevice, fillerDevice }.Distinct().Where(d => !this._started.Contains(d)))
        {
            // The device is started at 48000 Hz; one that's already running reports
            // BASS_ERROR_ALREADY, which isn't treated as a failure, so the loop can meet the same
            // device again without throwing.
            if (!BassNative.BASS_Init(device, 48000, 0, IntPtr.Zero, IntPtr.Zero)
                && BassNative.BASS_ErrorGetCode() != BassNative.BASS_ERROR_ALREADY)
            {
                throw new InvalidOperationException(
                    $"The sound output can't be started ({BassNative.LastError()}).");
            }

            this._started.Add(device);
        }

        // Only outputs that started are used, so one that failed leaves songs on the one in use.
        this._karaokeDevice = karaokeDevice;
        this._fillerDevice = fillerDevice;
    }

    /// <summary>One of the sound outputs BASS knows about, by its BASS device number.</summary>
    private sealed record Device(int Number, string Id, string Name, bool IsDefault);

    /// <summary>Every enabled sound output BASS knows about, from device 1 on; an output with a driver
    /// name gets it as its Id, otherwise its name.</summary>
    private static List<Device> Devices()
    {
        var list = new List<Device>();

        // Device numbers are walked from 1 up until BASS_GetDeviceInfo fails; disabled outputs are
        // skipped but still use up their number, so Number always stays the BASS device number.
        for (var n = 1; ; n++)
        {
            if (!BassNative.BASS_GetDeviceInfo(n, out var info))
            {
                break;
            }

            if ((info.flags & BassNative.BASS_DEVICE_ENABLED) == 0)
            {
                continue;
            }

            // A device without a readable name gets a made-up one, such as "Output 3" for device
            // 3.
            var name = Marshal.PtrToStringUTF8(info.name) ?? $"Output {n}";
            var driver = Marshal.PtrToStringUTF8(info.driver);

            list.Add(
                new Device(n, string.IsNullOrEmpty(driver) ? name : driver, name, (info.flags & BassNative.BASS_DEVICE_DEFAULT) != 0));
        }

        return list;
    }

    public ISoundChannel? Music => this._music;
    
    public ISoundChannel? SecondMusic => this._secondMusic;
    
    public ISoundChannel? SoundEffects => this._effects;

    public IEqualizer? Equalizer => this.IsInitialized ? this._equalizer : null;
    
    /// <summary>Applies the equalizer settings to the song and to every loaded channel.</summary>
    private void ApplyEqualizerNow()
    {
        if (this.Current is not null)
        {
            this.Song.ApplyEqualizer(this._settings.Settings);
        }

        foreach (var c in new[] { this._music, this._secondMusic, this._effects })
        {
            if (c is { IsLoaded: true })
            {
                c.ApplyEqualizer(this._settings.Settings);
            }
        }
    }

    public IReadOnlyList<AudioOutput> Outputs =>
        [.. Devices().Select(d => new AudioOutput(Id: d.Id, Name: d.Name))];
    
    public void Initialize()
    {
        if (this.IsInitialized)
        {
            return;
        }

        var version = BassNative.BASS_GetVersion();
        // The high 16 bits must be exactly 0x204; for example 0x02040F00 passes, while 0x02030000
        // fails and is reported as "2.3".
        if (version >> 16 != 0x204)
        {
            throw new InvalidOperationException($"This needs BASS 2.4 (found {version >> 24}.{(version >> 16) & 0xFF}).");
        }

        // The return value is ignored; the call only makes sure BASS_FX loads before any stream
        // needs it.
        BassNative.BASS_FX_GetVersion();

        // An output that's already started isn't a failure.
        if (!BassNative.BASS_Init(0, 48000, 0, IntPtr.Zero, IntPtr.Zero)
            && BassNative.BASS_ErrorGetCode() != BassNative.BASS_ERROR_ALREADY)
        {
            throw new InvalidOperationException($"The sound system can't be started ({BassNative.LastError()}).");
        }

        // BASS started on the default output; the two that matter are started where they belong.
        ApplyOutputs();

        // The channels read the device numbers through these delegates, so a later ApplyOutputs
        // moves newly loaded songs to the new output without building new channels.
        Func<int> karaokeDevice = () => this._karaokeDevice;
        Func<int> fillerDevice = () => this._fillerDevice;
        // Filler tracks and sound effects get the equalizer as each file opens, as songs do when they load.
        Action<BassChannel> equalize = channel => channel.ApplyEqualizer(this._settings.Settings);
        this._decks[0] = new BassChannel(karaokeDevice, this.OnSongFinished, opened: null);
        this._decks[1] = new BassChannel(karaokeDevice, this.OnSongFinished, opened: null);
        this._music = new BassChannel(fillerDevice, this.OnSoundFinished, opened: equalize);
        this._secondMusic = new BassChannel(fillerDevice, this.OnSoundFinished, opened: equalize);
        this._effects = new BassChannel(karaokeDevice, this.OnSoundFinished, opened: equalize);

        // Both handlers are attached only here, behind the IsInitialized check, so each timer gets
        // exactly one handler.
        this._fadeEnd.Tick += (_, _) => this.EndFade();
        this._pictureCheck.Tick += (_, _) => this.KeepPictureWithSound();

        this.IsInitialized = true;

        // A changed output that can't be started keeps the one in use.
        this._settings.Changed += (_, _) =>
        {
            try
            {
                this.ApplyOutputs();
            }
            catch (InvalidOperationException)
            {
            }

            if (Dispatcher.UIThread.CheckAccess())
            {
                this.ApplyEqualizerNow();
            }
            else
            {
                Dispatcher.UIThread.Post(this.ApplyEqualizerNow);
            }
        };
    }

    /// <summary>The deck whose turn it is — whatever's singing, or was.</summary>
    private BassChannel Song => this._decks[this._deck];

    public PlaybackState State { get; private set; } = PlaybackState.Stopped;
    
    public NowPlaying? Current { get; private set; }
    
    public bool IsStartingSong { get; set; }
    
    public bool IsInitialized { get; private set; }
    
    /// <summary>The singing's volume, 0 to 100.</summary>
    public int Volume
    {
        get => this._volume;
        set
        {
            // The value is stored even before initialisation, so the first song that's played
            // picks it up.
            this._volume = Math.Clamp(value, 0, 100);

            if (!this.IsInitialized)
            {
                return;
            }

            this.Song.SetVolume(this._volume);
            this._effects?.SetVolume(this._volume);
        }
    }
    
    public Control CreateVideoView() => this._picture?.CreateView() ?? new Border();
    
    /// <summary>Whether the video picture keeps its shape in its frame.</summary>
    public void SetVideoKeepsShape(bool keepsShape) => this._picture?.SetKeepsShape(keepsShape);
    
    /// <summary>Starts a song at the engine's volume and the song's own level, key and tempo, fading
    /// out whatever was playing.</summary>
    ///
    /// <remarks>A video's picture opens with the sound, at the sound's rate and start.</remarks>
    public void Play(NowPlaying song)
    {
        if (!this.IsInitialized)
        {
            throw new InvalidOperationException("The sound system didn't start.");
        }

        var isVideo = CatalogService.IsVideo(song.FilePath);

        if (isVideo && this._picture is null)
        {
            throw new InvalidOperationException(
                $"{Path.GetFileName(song.FilePath)} is a video, and the BASS player can't show videos yet.");
        }

        // The fade must come first: it moves _deck on, so this.Song below is the other deck, and
        // the outgoing song goes on fading underneath the new one.
        this.Stop(fadeOut: true, fadeTime: 2000);

        var channel = this.Song;

        // A zip is loaded from inside the archive.
        var error = song.FilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                         ? channel.LoadFromZip(song.FilePath)
                         : channel.Load(song.FilePath);
        if (error is not null)
        {
            throw new InvalidOperationException(
                $"{Path.GetFileName(song.FilePath)} can't be loaded ({error}).");
        }

        // end is -1 when playing to the end, so _endMs falls back to the full length; Progress
        // reads an _endMs of 0 or less as no progress at all.
        var (start, end) = this.Range(song, channel.DurationMs);
        this._endMs = end > 0 ? end : channel.DurationMs;

        channel.ApplyEqualizer(this._settings.Settings);
        channel.SetLevel(this._levels.GainDbFor(song.FilePath));
        channel.SetVolume(this._volume);
        channel.SetKey(song.KeyChange);
        channel.SetTempo(song.TempoChange);

        if (isVideo)
        {
            // A tempo of +10 gives a picture rate of 1.1; the value is clamped to ±20 per cent, as
            // in SetTempoChange.
            this._pictureRate = Rate(song.TempoChange);

            var videoError = this._picture!.Open(song.FilePath, start / 1000d, this._pictureRate);
            if (videoError is not null)
            {
                // On failure the loaded sound is stopped before throwing, so a half-started song
                // isn't left on the deck.
                channel.Stop();
                throw new InvalidOperationException(
                    $"{Path.GetFileName(song.FilePath)} can't be shown ({videoError}).");
            }

            this.ShowingVideo = true;
            this._pictureNudge = 0;
            // The picture has only just opened, so correction waits until it settles.
            this.PictureMoved();

            this._pictureCheck.Start();
        }

        error = channel.PlayRange(start, end);
        if (error is not null)
        {
            channel.Stop();
            // Once the picture has opened it has to be closed again here, or the check timer would
            // go on running with no song.
            this.EndPicture();
            throw new InvalidOperationException(
                $"{Path.GetFileName(song.FilePath)} can't be played ({error}).");
        }

        this.Current = song;
        this.SetState(PlaybackState.Playing);
    }
    
    /// <summary>The picture's rate for a tempo change in per cent (1.0 is a song's own speed).</summary>
    private static double Rate(int tempoChange) => 1 + (Math.Clamp(tempoChange, -20, 20) / 100d);

    /// <summary>The playback bounds, in milliseconds from the sound's start: a start within the song,
    /// a second earlier where that's kept, and an end past it, or -1 to play to the end.</summary>
    private (int Start, int End) Range(NowPlaying song, double length)
    {
        // A start at or past the length drops back to 0. An end must lie after the start and
        // within the length; otherwise it's -1. For example, StartMs 5000 with keep-a-second set
        // gives 4000, and StartMs 500 gives 0.
        var start = song.StartMs is > 0 and var s && s < length ? s : 0;
        var end = song.EndMs is { } e && e > start && e <= length ? e : -1;

        if (this._settings.Settings.KeepSecondOfSilence)
        {
            start = Math.Max(0, start - 1_000);
        }
        
        return (start, end);
    }
    
    /// <summary>Pauses a song — its sound and its picture.</summary>
    public void Pause()
    {
        if (this.State != PlaybackState.Playing)
        {
            return;
        }

        this.Song.Pause();

        if (this.ShowingVideo)
        {
            this._picture?.Pause();
        }

        this.SetState(PlaybackState.Paused);
    }
    
    /// <summary>Carries on a paused song.</summary>
    public void Resume()
    {
        if (this.State != PlaybackState.Paused)
        {
            return;
        }

        this.Song.Resume();

        // The picture goes back on at its own rate.
        if (this.ShowingVideo)
        {
            // Resuming restarts the picture at its plain rate, so any nudge is cleared and the
            // sync check waits for it to settle.
            this._picture?.Play(this._pictureRate);
            this._pictureNudge = 0;
            this.PictureMoved();
        }

        this.SetState(PlaybackState.Playing);
    }
    
    /// <summary>Stops a song — at once, or, where a fade's asked, by fading it out on its own deck over
    /// the set number of seconds (1 to 10) while the next song can start on the other.</summary>
    public void Stop(bool fadeOut = false)
    {
        var fadeMs = Math.Clamp(this._settings.Settings.StopFadeSeconds, 1, 10) * 1000;
        this.Stop(fadeOut, fadeTime: fadeMs);
    }

    private void Stop(bool fadeOut, int fadeTime)
    {
        if (!this.IsInitialized || this.Current is null)
        {
            return;
        }

        // The picture's closed whether the sound's faded out or stopped at once.
        this.EndPicture();

        // Only a playing song fades; a paused one is stopped at once, since sliding its volume
        // couldn't be heard anyway.
        if (fadeOut && this.State == PlaybackState.Playing)
        {
            // A fade still going is cut off first, so only one fades at a time.
            this.EndFade();
            this._fading = this.Song;
            this._fading.SlideVolume(0, fadeTime);
            
            // The next song starts on its own deck, underneath the fade, rather than after it.
            this._deck = (this._deck + 1) % this._decks.Length;

            // The timer runs 250 ms past the slide, so the volume reaches 0 before the stream is
            // stopped.
            this._fadeEnd.Interval = TimeSpan.FromMilliseconds(fadeTime + 250);
            this._fadeEnd.Start();
        }
        else
        {
            this.Song.Stop();
        }

        this.Current = null;
        this._endMs = 0;
        this.SetState(PlaybackState.Stopped);
    }

    /// <summary>Moves a song to a point in it — sound and picture both.</summary>
    public bool Seek(TimeSpan position)
    {
        // The position is cut to whole milliseconds; a failed seek leaves the picture where it is.
        if (this.Current is null || this.Song.Seek((int)position.TotalMilliseconds) is not null)
        {
            return false;
        }

        if (this.ShowingVideo)
        {
            this._picture?.Seek(position.TotalSeconds);
            this.PictureMoved();
        }

        return true;
    }
    
    /// <summary>A live key change.</summary>
    public bool SetKeyChange(int keyChange)
    {
        if (this.Current is null || !this.Song.SetKey(keyChange))
        {
            return false;
        }

        this.Current = this.Current with
        {
            KeyChange = keyChange,
        };

        return true;
    }


    /// <summary>A live tempo change, between -20 and 20 per cent. A video's picture's rate is moved to
    /// match.</summary>
    public bool SetTempoChange(int tempoChange)
    {
        // The clamp comes before the channel call, so the sound and the picture get the same
        // value.
        tempoChange = Math.Clamp(tempoChange, -20, 20);

        if (this.Current is null || !this.Song.SetTempo(tempoChange))
        {
            return false;
        }

        this.Current = this.Current with
        {
            TempoChange = tempoChange,
        };

        if (this.ShowingVideo)
        {
            this._pictureRate = Rate(tempoChange);
            this._pictureNudge = 0;

            // A paused picture only has its rate stored; Resume applies it.
            if (this.State == PlaybackState.Playing)
            {
                this._picture!.Play(this._pictureRate);
            }

            this.PictureMoved();
        }

        return true;
    }
    
    /// <summary>Fades the playing song out quickly and pauses it, ready for a restart; false where the
    /// song stopped or changed meanwhile.</summary>
    public async Task<bool> QuietenForRestartAsync()
    {
        if (this.State != PlaybackState.Playing || this.Current is not { } song)
        {
            return true;
        }

        var channel = this.Song;
        channel.SlideVolume(0, RestartFadeMs);

        // The wait of 450 ms is longer than the 300 ms fade, so the sound is silent by the time
        // it's paused.
        await Task.Delay(450);

        // The state is checked again after the await, since the song may have been stopped,
        // changed or moved to the other deck.
        if (this.State != PlaybackState.Playing || this.Current != song || this.Song != channel)
        {
            // Stopped or moved on meanwhile — this song's to be restarted no more.
            if (this.Current == song && this.Song == channel)
            {
                channel.SetVolume(this._volume);
            }

            return false;
        }

        this.Pause();
        return true;
    }

    /// <summary>Where this has got to (and where it ends) — the seek bar reads it.</summary>
    public (TimeSpan Position, TimeSpan Length)? Progress
    {
        get
        {
            if (!this.IsInitialized || this.Current is null || this._endMs <= 0)
            {
                return null;
            }

            var position = this.Song.PositionMs;
            return position is null
                ? null
                : (TimeSpan.FromMilliseconds(Math.Min(position.Value, this._endMs)),
                   TimeSpan.FromMilliseconds(this._endMs));
        }
    }
    
    /// <summary>How much of the song is left.</summary>
    public TimeSpan? Remaining => this.Progress is var p
                               && p is { Position: var position, Length: var length }
                                ? length - position
                                : null;
    
    /// <summary>The loudest left and right levels among the song, the fading song, the effects and,
    /// where they share the karaoke output, the filler music.</summary>
    public (float Left, float Right) ReadOutputLevels()
    {
        if (!this.IsInitialized)
        {
            return (0, 0);
        }

        float left = 0, right = 0;
        void Take(BassChannel? channel)
        {
            if (channel is null)
            {
                return;
            }

            var (l, r) = channel.ReadLevels();
            left = Math.Max(left, l);
            right = Math.Max(right, r);
        }

        Take(this.Song);
        Take(this._fading);
        Take(this._effects);

        // Filler music is only counted when it plays through the same output as the karaoke, since
        // the meter shows that output.
        if (this._fillerDevice == this._karaokeDevice)
        {
            Take(this._music);
            Take(this._secondMusic);
        }

        return (left, right);
    }
    
    public Task<(SilenceResult Result, string? Error)> DetectSilenceAsync(string filePath) =>
        this.AnalyseAsync(() => BassAnalysis.FindSilence(filePath));

    public Task<(Loudness Result, string? Error)> MeasureLoudnessAsync(string filePath) =>
        this.AnalyseAsync(() => BassAnalysis.MeasureLoudness(filePath)
                             ?? throw new InvalidOperationException("it's silent"));
    
    /// <summary>One decode pass at a time, off the UI thread.</summary>
    private async Task<(T?, string?)> AnalyseAsync<T>(Func<T?> analyse) where T : class
    {
        if (!this.IsInitialized)
        {
            return (default, "the sound system didn't start");
        }

        // One analysis at a time; later callers wait here rather than decoding in parallel.
        await this._analysing.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                try
                {
                    return (analyse(), (string?)null);
                }
                catch (InvalidOperationException e)
                {
                    return (null, e.Message);
                }
            });
        }
        finally
        {
            this._analysing.Release();
        }
    }
    
    /// <summary>Keeps the picture with the sound: badly off, it's moved; a little off, its rate is
    /// nudged until it's close again.</summary>
    private void KeepPictureWithSound()
    {
        // Skipped for 400 ms after any move, so a seek that hasn't landed yet isn't read as drift.
        if (this._picture is null || !this.ShowingVideo || this.State != PlaybackState.Playing
         || DateTime.UtcNow < this._pictureSettles)
        {
            return;
        }

        double? position = this.Song.PositionMs, picture = this._picture.PositionSeconds;
        if (position is null || picture is null)
        {
            return;
        }

        var soundAt = position.Value / 1000;
        var off = picture.Value - soundAt;

        // Badly off: moved to the sound, and any nudge dropped.
        if (Math.Abs(off) > PictureMoveFrom)
        {
            // The picture is put slightly ahead, scaled by its rate, to make up for the time the
            // seek takes; at rate 1.2 it lands 0.12 s past the sound.
            this._picture.Seek(soundAt + (PictureMoveLead * this._pictureRate));

            // After a jump, a nudged rate would push the picture straight off again, so the plain
            // rate is restored.
            if (this._pictureNudge != 0)
            {
                this._pictureNudge = 0;
                this._picture.Play(this._pictureRate);
            }

            this.PictureMoved();
            return;
        }

        // A touch off gets a nudge; close enough gets none; in between keeps what it has.
        var target = Math.Abs(off) > PictureNudgeFrom ? -Math.Sign(off)
                   : Math.Abs(off) < PictureNudgeUntil ? 0
                   : this._pictureNudge;

        // The backend is only called when the nudge actually changes.
        if (target == this._pictureNudge)
        {
            return;
        }

        this._pictureNudge = target;
        this._picture.Play(this._pictureRate * (1 + (target * PictureNudgeRate)));
    }
    
    private void PictureMoved() => this._pictureSettles = DateTime.UtcNow.AddMilliseconds(400);
    
    private void EndPicture()
    {
        // The timer is stopped even when no video is showing, so calling this twice is harmless.
        this._pictureCheck.Stop();

        if (!this.ShowingVideo)
        {
            return;
        }

        this.ShowingVideo = false;
        this._picture?.Close();
    }
    
    /// <summary>Ends a fade-out: the faded song is stopped.</summary>
    private void EndFade()
    {
        this._fadeEnd.Stop();
        this._fading?.Stop();
        this._fading = null;
    }

    private void OnSongFinished(BassChannel channel)
    {
        // A deck that's fading out, or a song stopped in the meantime, ends without raising
        // SongFinished.
        if (channel != this.Song || this.Current is not { } finished)
        {
            return;
        }

        // The current deck played out rather than being replaced.
        this.EndPicture();
        this.Song.Stop();
        this.Current = null;
        this._endMs = 0;
        this.SetState(PlaybackState.Stopped);

        this.SongFinished?.Invoke(this, finished);
    }
    
    private void OnSoundFinished(BassChannel channel) => this.SoundFinished?.Invoke(channel);
    
    private void SetState(PlaybackState state)
    {
        this.State = state;
        this.StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? StateChanged;
    
    public event EventHandler<NowPlaying>? SongFinished;

    public event Action<ISoundChannel>? SoundFinished;
}
