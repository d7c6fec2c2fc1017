using System.IO.Compression;

namespace DallaTia.Tests.Engine;

/// <summary>Sound files made for the tests: a 1 kHz tone at half of full scale between two silences,
/// mono, 16-bit, 22050 Hz.</summary>
public static class Tone
{
    public const int Rate = 22050;

    public static string Wav(string path, double before = 1, double tone = 1, double after = 1)
    {
        int Frames(double seconds) => (int)(seconds * Rate);
        var samples = new short[Frames(before) + Frames(tone) + Frames(after)];
        for (var i = 0; i < Frames(tone); i++)
            samples[Frames(before) + i] = (short)(16384 * Math.Sin(2 * Math.PI * 1000 * i / Rate));

        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + (samples.Length * 2));
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)1); // mono
        writer.Write(Rate);
        writer.Write(Rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        foreach (var sample in samples)
            writer.Write(sample);
        return path;
    }

    /// <summary>A zip holding the tone as song.wav, as an MP3+G zip holds its song.</summary>
    public static string Zip(string path)
    {
        var wav = Wav(Path.ChangeExtension(path, ".inside.wav"));
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(wav, "song.wav");
        File.Delete(wav);
        return path;
    }
}
