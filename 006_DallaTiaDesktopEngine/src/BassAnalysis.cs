using System.Runtime.InteropServices;
using DallaTia.Playback;

namespace DallaTia.Desktop.Engine;

/// <summary>
/// The reads run on a song's file before it plays: where its sound starts and
/// ends, and how loud it is. Each decodes the whole file.
/// </summary>
/// <remarks>
/// Decoded on the no-sound device, never on the one the songs play through.
/// </remarks>
internal static class BassAnalysis
{
    // The level below which a moment is silence: well under any music, above the noise floor
    private const float SilenceThreshold = 0.010071108f;

    // Device 0 is "no sound" — valid on every system, never the user's speakers
    private const int NoSoundDevice = 0;

    /// <summary>
    /// Where the song's sound starts and ends, and how long the whole file is.
    /// Throws when nothing in it rises above silence.
    /// </summary>
    public static SilenceResult FindSilence(string filePath)
    {
        // -1 marks that no loud sample has been seen yet, so the first one found sets it and every
        // later one moves the end along.
        var first = -1L;
        var last = -1L;
        long frame = 0;
        var rate = 0;

        Decode(filePath, (songRate, channels) =>
        {
            rate = songRate;
            return samples =>
            {
                for (var i = 0; i < samples.Length; i++)
                {
                    if (Math.Abs(samples[i]) < SilenceThreshold)
                        continue;

                    // Samples are interleaved, so sample i of this block belongs to frame i /
                    // channels. With stereo, sample 7 falls in frame 3 of the block.
                    var frameNumber = frame + i / channels;
                    if (first < 0)
                        first = frameNumber;

                    last = frameNumber;
                }

                // A frame is every channel at one instant
                frame += samples.Length / channels;
            };
        });

        if (first < 0)
            throw new InvalidOperationException("it's silent");

        // The end is the frame after the last loud one, so a single loud frame still spans a
        // moment. At 44100 Hz, frames 0 to 44099 give an end of exactly one second.
        return new SilenceResult(Time(first, rate), Time(last + 1, rate), Time(frame, rate));
    }

    /// <summary>
    /// How loud the song is, measured over the whole decoded file.
    /// </summary>
    public static Loudness MeasureLoudness(string filePath)
    {
        LoudnessMeter? meter = null;

        Decode(filePath, (rate, channels) =>
        {
            meter = new LoudnessMeter(rate, channels);
            return meter.Add;
        });

        // The meter is created only once the decoder reports its rate and channels. It stays null
        // when the start callback is never reached.
        return meter?.Result();
    }

    private static TimeSpan Time(long frames, int rate)
        => TimeSpan.FromSeconds(frames / (double)rate);

    private delegate void Samples(ReadOnlySpan<float> interleaved);

    /// <summary>
    /// Decodes the whole file, handing its samples to the consumer that
    /// <paramref name="start"/> returns for the file's rate and channels.
    /// The stream is created floating-point, so every format's samples arrive
    /// on the same scale.
    /// </summary>
    private static void Decode(string filePath, Func<int, int, Samples> start)
    {
        // The pinned zip bytes must stay alive and unmoved for as long as the stream reads from
        // them, which is why they are freed only after the stream.
        byte[]? memory = null;
        var pin = default(GCHandle);
        var handle = 0;

        try
        {
            // Selected before the stream is created, so the decode is tied to the no-sound device
            // and nothing is heard.
            BassNative.BASS_SetDevice(NoSoundDevice);
            var format = Path.GetExtension(filePath);

            if (format.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                memory = ReadAudioInZip(filePath);
                pin = GCHandle.Alloc(memory, GCHandleType.Pinned);
                handle = BassNative.BASS_StreamCreateFileMem(
                    fMem: true,
                    file: pin.AddrOfPinnedObject(),
                    offset: 0,
                    length: memory.Length,
                    flags: BassNative.BASS_SAMPLE_FLOAT | BassNative.BASS_STREAM_DECODE);
            }
            else
            {
                // A CD+G file carries no samples: its audio lives beside it
                var audio = format.Equals(".cdg", StringComparison.OrdinalIgnoreCase)
                    ? AudioBesideCdg(filePath)
                    : filePath;

                handle = BassNative.BASS_StreamCreateFile(
                    fIle: false,
                    file: audio,
                    offset: 0,
                    length: 0,
                    flags: BassNative.BASS_SAMPLE_FLOAT | BassNative.BASS_STREAM_DECODE | BassNative.BASS_UNICODE);
            }

            if (handle == 0)
                throw new InvalidOperationException(Path.GetFileName(filePath) + " can't be read (" + BassNative.LastError() + ")");

            BassNative.BASS_ChannelGetInfo(handle, out var channelInfo);
            // A file reporting zero channels is treated as mono, which keeps the division by
            // channels in the consumers safe.
            var channels = Math.Max(1, channelInfo.chans);
            var samples = start(channelInfo.freq, channels);

            // A second of decoding at a time, so a long song never needs
            // its whole decode held at once
            var buffer = new float[channelInfo.freq * channels];
            int byteCount;

            // The byte count is converted to samples, and only that part of the buffer is handed
            // on, so a short last read never passes stale samples from the previous second.
            while ((byteCount = BassNative.BASS_ChannelGetData(handle, buffer, buffer.Length * sizeof(float))) > 0)
                samples(buffer.AsSpan(0, byteCount / sizeof(float)));
        }
        finally
        {
            // The stream is freed before the pin, so BASS never reads memory that is no longer
            // pinned.
            if (handle != 0)
                BassNative.BASS_StreamFree(handle);

            if (pin.IsAllocated)
                pin.Free();
        }
    }

    private static byte[] ReadAudioInZip(string zipPath)
    {
        // A corrupt or unreadable archive is an ordinary outcome, reported
        // as one rather than as whatever the zip reader threw
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);

            var entry = archive.Entries.FirstOrDefault(e =>
                               SongFile.AudioExtensions.Contains(Path.GetExtension(e.FullName), StringComparer.OrdinalIgnoreCase))
                           ?? throw new InvalidOperationException(
                               "there's no audio file in " + Path.GetFileName(zipPath));

            using var stream = entry.Open();
            // The stream is sized to the entry up front. An entry larger than int's range would
            // overflow this cast.
            using var buffer = new MemoryStream((int)entry.Length);
            stream.CopyTo(buffer);

            return buffer.ToArray();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // The inner exception is kept, so the cause stays available behind the plain message.
            throw new InvalidOperationException(Path.GetFileName(zipPath) + " is damaged or can't be opened", exception);
        }
    }

    private static string AudioBesideCdg(string cdgPath)
    {
        // The first audio file with the graphics file's name, in the order of the known audio extensions
        return (SongFile.AudioExtensions
                   .Select(e => Path.ChangeExtension(cdgPath, e))
                   .FirstOrDefault(File.Exists)
                ?? throw new InvalidOperationException("there's no audio file beside " + Path.GetFileName(cdgPath)));
    }
}
