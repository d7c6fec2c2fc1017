using System.Runtime.InteropServices;
using Avalonia.Threading;
using DallaTia.Playback;
using DallaTia.Settings;

namespace DallaTia.Desktop.Engine;

/// <summary>
/// Decodes one file and plays it on the audio engine's device, through a
/// tempo stream so its key and tempo can be changed while it plays.
/// </summary>
public sealed class BassChannel : ISoundChannel
{
    // A decoding source for the tempo stream: float samples, prescanned so
    // lengths and seeks are exact
    private const int DecodeFlags = BassNative.BASS_SAMPLE_FLOAT | BassNative.BASS_STREAM_PRESCAN | BassNative.BASS_STREAM_DECODE;

    private readonly Action<BassChannel> _finished;
    private readonly Action<BassChannel>? _opened;
    private readonly Func<int> _device;
    private readonly BassNative.SyncProc _onEnd;
    // Ends a ranged play at its end mark: BASS's end sync only fires at the
    // end of the file
    private readonly Avalonia.Threading.DispatcherTimer _watchEnd = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
    // Where a ranged play stops, or -1 for none
    private double _endMs = -1;
    private int _stream;
    private float _volume = 1f;
    // The normalisation gain, kept so an equalizer change can apply it again
    private double _levelDb;
    private byte[]? _memory;
    private GCHandle _pin;

    // Reused on every meter read, so reading levels doesn't allocate
    private readonly float[] _levels = new float[2];

    // One parametric EQ per band, in ascending frequency — empty until the
    // equalizer is fitted to the loaded song
    private readonly List<int> _equalizer = [];
    // The EQ's largest boost, taken off the level so the EQ can't push the
    // song louder than it was asked to be
    private double _headroomDb;

    public BassChannel(
        Func<int> device,
        Action<BassChannel> finished,
        Action<BassChannel>? opened = null)
    {
        _device = device;
        _finished = finished;
        _opened = opened;
        // The end sync fires on a BASS thread, so the work is posted to the UI thread. A stream
        // that was replaced before the post ran is ignored by the handle check.
        _onEnd = (_, channel, _, _) => Dispatcher.UIThread.Post(() =>
        {
            if (channel == _stream)
                Finish();
        });

        _watchEnd.Tick += (_, _) =>
        {
            // An end-marked play runs to its end and no further; a song that
            // was never marked (_endMs stays -1) runs on as before
            if (_endMs > 0 && PositionMs >= _endMs)
            {
                Pause();
                Finish();
            }
        };
    }

    public bool IsLoaded => _stream != 0;
    public double? PositionMs => _stream == 0 ? null : Seconds(BassNative.BASS_ChannelGetPosition(_stream, 0)) * 1000;
    public double DurationMs => _stream == 0 ? 0 : Seconds(BassNative.BASS_ChannelGetLength(_stream, 0)) * 1000;

    public string? Load(string filePath)
    {
        // Loading always frees any earlier stream, its pin and its EQ first, so two streams are
        // never held at once.
        Stop();
        // Unicode paths
        var deviceHandle = BassNative.BASS_StreamCreateFile(
            fIle: false, file: filePath, offset: 0, length: 0, flags: DecodeFlags | BassNative.BASS_UNICODE);

        return deviceHandle != 0 ? Open(deviceHandle) : BassNative.LastError();
    }

    public string? LoadFromZip(string zipPath)
    {
        Stop();
        _memory = ReadAudio(zipPath);
        // The bytes stay pinned until Stop, because the memory stream reads from this address for
        // as long as it plays.
        _pin = GCHandle.Alloc(_memory, GCHandleType.Pinned);
        var deviceHandle = BassNative.BASS_StreamCreateFileMem(
            fMem: true, file: _pin.AddrOfPinnedObject(), offset: 0, length: _memory.Length, flags: DecodeFlags);
        return deviceHandle != 0 ? Open(deviceHandle) : BassNative.LastError();
    }

    /// <summary>
    /// Fits the user's equalizer to the loaded song, or takes it off when the
    /// equalizer is turned off.
    /// </summary>
    public void ApplyEqualizer(UserSettings settings)
    {
        if (_stream == 0)
            return;

        if (!settings.EqualizerOn)
        {
            // A zero handle marks a band whose FX could not be set, so there is nothing to remove
            // for it.
            foreach (var fx in _equalizer.Where(fx => fx != 0))
                BassNative.BASS_ChannelRemoveFX(_stream, fx);

            _equalizer.Clear();
            // Without the EQ there's no boost to make room for
            _headroomDb = 0;
            ApplyGain();
            return;
        }

        var gains = EqualizerBands.GainsFrom(settings);
        // The bands are created only once per stream. Later calls just retune them, because Stop
        // clears the list when the stream goes.
        if (_equalizer.Count == 0)
            for (var band = 0; band < gains.Length; band++)
                _equalizer.Add(BassNative.BASS_ChannelSetFX(_stream, BassNative.BASS_FX_BFX_PEAKEQ, 0));

        // One parametric EQ per band, each centred on exactly the frequency
        // it's handed
        for (var band = 0; band < gains.Length && band < _equalizer.Count; band++)
        {
            if (_equalizer[band] == 0)
                continue;

            var peak = new BassNative.BASS_BFX_PEAKEQ
            {
                lBand = 0, // the one parametric band on the stream
                fBandwidth = BandWidth(band),
                fCenter = EqualizerBands.Frequencies[band],
                fGain = gains[band],
                lChannel = -1 // both channels
            };
            BassNative.BASS_FXSetParameters(_equalizer[band], ref peak);
        }

        // Only a boost needs headroom. With all bands cut, the value stays 0 and the level is
        // unchanged.
        _headroomDb = Math.Max(0, gains.Max());
        ApplyGain();
    }

    public string? Play() => PlayRange(0, -1);

    // Plays from startMs and, when endMs is positive, finishes there
    public string? PlayRange(int startMs, int endMs)
    {
        if (_stream == 0)
            return "nothing is loaded";

        // Seeking only happens for a positive start. A start of 0 plays from wherever the stream
        // currently stands.
        if (startMs > 0 && Seek(startMs) is { } error)
            return error;

        // Set before play starts, so the watcher never sees the end mark of an earlier range.
        _endMs = endMs;
        if (!BassNative.BASS_ChannelPlay(_stream, restart: false))
            return BassNative.LastError();

        if (endMs > 0)
            _watchEnd.Start();

        return null;
    }

    public void Pause() { if (_stream != 0) BassNative.BASS_ChannelPause(_stream); }
    public void Resume() { if (_stream != 0) BassNative.BASS_ChannelPlay(_stream, restart: false); }

    public void Stop()
    {
        _watchEnd.Stop();
        _endMs = -1;
        _equalizer.Clear();
        // The gain and headroom belong to the freed stream. The next song starts with none until
        // they are set again.
        _levelDb = _headroomDb = 0;

        if (_stream != 0)
        {
            BassNative.BASS_StreamFree(_stream);
            _stream = 0;
        }
        if (_pin.IsAllocated)
            _pin.Free();

        _memory = null;
    }

    public string? Seek(int milliseconds)
    {
        if (_stream == 0)
            return "nothing is loaded";

        var position = BassNative.BASS_ChannelSeconds2Bytes(_stream, Math.Max(0, milliseconds) / 1000.0);
        return BassNative.BASS_ChannelSetPosition(_stream, position, modes: 0) ? null : BassNative.LastError();
    }

    public void SetVolume(float volume)
    {
        // The volume is taken on a 0 to 100 scale and stored as 0 to 1. It is kept even with
        // nothing loaded, so Open can apply it to the next stream.
        _volume = Math.Clamp(volume, 0, 100) / 100f;
        if (_stream != 0)
            BassNative.BASS_ChannelSetAttribute(_stream, BassNative.BASS_ATTRIB_VOL, _volume);
    }

    public void SlideVolume(float volume, int milliseconds)
    {
        _volume = Math.Clamp(volume, 0, 100) / 100f;
        if (_stream != 0)
            BassNative.BASS_ChannelSlideAttribute(_stream, BassNative.BASS_ATTRIB_VOL, _volume, Math.Max(1, milliseconds));
    }

    /// <summary>
    /// The normalisation gain, in dB, applied apart from the channel's volume,
    /// so the volume fader and the gain never overwrite each other.
    /// </summary>
    /// <remarks>
    /// The equalizer's headroom is taken off it, so the level means the same
    /// loudness whether or not an EQ is worn on top.
    /// </remarks>
    public bool SetLevel(double gainDb)
    {
        _levelDb = gainDb;
        return ApplyGain();
    }

    private bool ApplyGain()
        => _stream != 0 && BassNative.BASS_ChannelSetAttribute(
            _stream, BassNative.BASS_ATTRIB_VOLDSP, (float)Math.Pow(10, (_levelDb - _headroomDb) / 20));

    /// <summary>
    /// The band's width in octaves: the average distance to its neighbours,
    /// so the bands meet one another whatever the spacing between them.
    /// Clamped between 0.15 and 2 octaves.
    /// </summary>
    private static float BandWidth(int band)
    {
        var frequencies = EqualizerBands.Frequencies;
        // The first band has nothing below it, so it borrows the spacing above. A band at 100 Hz
        // next to 200 Hz gets 1 octave on each side.
        var below = band > 0 ? Math.Log2((double)frequencies[band] / frequencies[band - 1]) : Math.Log2((double)frequencies[band + 1] / frequencies[band]);
        var above = band < frequencies.Length - 1
            ? Math.Log2((double)frequencies[band + 1] / frequencies[band])
            : below;

        // The clamp keeps closely packed bands from becoming needle-thin and sparse ones from
        // spreading wider than 2 octaves.
        return (float)Math.Clamp((below + above) / 2, .15, 2);
    }

    /// <summary>
    /// The key change, in semitones, held within an octave either way.
    /// </summary>
    public bool SetKey(int semitones)
        => _stream != 0 && BassNative.BASS_ChannelSetAttribute(_stream, BassNative.BASS_ATTRIB_TEMPO_PITCH, Math.Clamp(semitones, -12, 12));

    /// <summary>The tempo change, in percent; 0 leaves the tempo untouched.</summary>
    public bool SetTempo(int percent)
        => _stream != 0 && BassNative.BASS_ChannelSetAttribute(_stream, BassNative.BASS_ATTRIB_TEMPO, percent);

    // The meters: the left and right levels over the last 50ms, with the
    // channel's volume and pan applied, or silence when nothing is playing
    public (float Left, float Right) ReadLevels()
    {
        if (_stream == 0 || BassNative.BASS_ChannelIsActive(_stream) != BassNative.BASS_ACTIVE_PLAYING
            || !BassNative.BASS_ChannelGetLevelEx(_stream, _levels, 0.05f, BassNative.BASS_LEVEL_STEREO | BassNative.BASS_LEVEL_VOLPAN))
            return (0, 0);
        return (_levels[0], _levels[1]);
    }

    private string? Open(int decoder)
    {
        // The tempo stream plays on whichever device is current, so the user's device is selected
        // first.
        BassNative.BASS_SetDevice(_device());
        // BASS_FX_TempoCreate keeps tempo and pitch as separate channel
        // attributes, so changing one leaves the other alone
        var tempo = BassNative.BASS_FX_TempoCreate(decoder, BassNative.BASS_FX_FREESOURCE);
        if (tempo == 0)
        {
            var failure = BassNative.LastError();
            // The tempo stream was never made, so the decoder is not owned by anything and is
            // freed here. Stop then releases any zip pin.
            BassNative.BASS_StreamFree(decoder);
            Stop();
            return failure;
        }

        _stream = tempo;
        // A new stream starts at full volume, so the volume saved from earlier is applied to it.
        BassNative.BASS_ChannelSetAttribute(_stream, BassNative.BASS_ATTRIB_VOL, _volume);
        BassNative.BASS_ChannelSetSync(_stream, BassNative.BASS_SYNC_END, 0, _onEnd, IntPtr.Zero);
        _opened?.Invoke(this);
        return null;
    }

    /// <summary>
    /// BASS reports errors as -1 bytes. These read as position 0 rather than a negative time.
    /// </summary>
    private double Seconds(long bytes) => bytes < 0 ? 0 : BassNative.BASS_ChannelBytes2Seconds(_stream, bytes);

    // A corrupt or unreadable archive is an ordinary outcome, reported as one
    // rather than as whatever the zip reader threw
    private static byte[] ReadAudio(string zipPath)
    {
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            var entry = archive.Entries.FirstOrDefault(e =>
                               SongFile.AudioExtensions.Contains(Path.GetExtension(e.FullName), StringComparer.OrdinalIgnoreCase))
                           ?? throw new InvalidOperationException("No audio file found inside " + Path.GetFileName(zipPath) + ".");

            using var stream = entry.Open();
            using var buffer = new MemoryStream((int)entry.Length);
            stream.CopyTo(buffer);
            // ToArray, not GetBuffer: the MemoryStream's buffer is length-inexact
            return buffer.ToArray();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(Path.GetFileName(zipPath) + " can't be read (" + exception.Message + ").", exception);
        }
    }

    private void Finish()
    {
        _watchEnd.Stop();
        _endMs = -1;
        _finished(this);
    }
}
