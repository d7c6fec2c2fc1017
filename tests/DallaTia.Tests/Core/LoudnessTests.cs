using DallaTia.Catalog;
using DallaTia.Playback;
using DallaTia.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace DallaTia.Tests.Core;

public class LoudnessTests
{
    private static float[] Sine(int rate, int channels, double seconds, double amplitude)
    {
        var samples = new float[(int)(rate * seconds) * channels];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (float)(amplitude * Math.Sin(2 * Math.PI * 1000 * (i / channels) / rate));
        return samples;
    }

    private static Loudness? Measure(int rate, int channels, params float[][] parts)
    {
        var meter = new LoudnessMeter(rate, channels);
        foreach (var part in parts) meter.Add(part);
        return meter.Result();
    }

    // A 1 kHz sine at full scale in one channel reads -3.01 LUFS (ITU-R BS.1770).
    [Theory]
    [InlineData(48000, 1, -9.03)]
    [InlineData(44100, 1, -9.03)]
    [InlineData(48000, 2, -6.02)]
    public void A_half_scale_sine_reads_its_standard_loudness_and_peak(int rate, int channels, double lufs)
    {
        var result = Measure(rate, channels, Sine(rate, channels, 3, 0.5))!;
        Assert.Equal(lufs, result.Lufs, 0.1);
        Assert.Equal(0.5, result.Peak, 0.001);
    }

    [Fact]
    public void Silence_and_quiet_stretches_are_gated_out()
    {
        Assert.Null(Measure(48000, 1, new float[48000 * 2]));
        Assert.Null(Measure(48000, 1, Sine(48000, 1, 0.35, 0.5)));
        // Two seconds 40 dB down hardly move the loudness of two loud ones, nor does digital silence.
        var loud = Measure(48000, 1, Sine(48000, 1, 2, 0.5))!.Lufs;
        Assert.Equal(loud, Measure(48000, 1, Sine(48000, 1, 2, 0.5), Sine(48000, 1, 2, 0.005))!.Lufs, 0.5);
        Assert.Equal(loud, Measure(48000, 1, Sine(48000, 1, 2, 0.5), new float[48000 * 2])!.Lufs, 0.5);
    }

    [Theory]
    [InlineData(-24, 0, 6)]
    [InlineData(-24, 0.5, 5.575)] // no boost past 0.95 of full scale
    [InlineData(-10, 1, -8)]
    [InlineData(-40, 0.01, 12)]
    [InlineData(5, 1, -12)]
    [InlineData(-30, 0.99, 0)]
    public void The_gain_levels_a_song_to_the_target_within_12_dB_and_without_clipping(double lufs, double peak, double gainDb) =>
        Assert.Equal(gainDb, SongLevels.GainDb(new Loudness(lufs, peak)), 0.01);

    [Fact]
    public async Task Loudness_kept_in_the_catalog_levels_the_song_while_levelling_is_on()
    {
        using var scratch = new ScratchDatabase();
        var folder = Path.Combine(scratch.Folder, "songs");
        var quiet = CatalogTests.Put(folder, "SC1-01 - Queen - Bohemian Rhapsody.mp3");
        var other = CatalogTests.Put(folder, "SC1-02 - Abba - Waterloo.mp3");
        var catalog = new CatalogService(scratch);
        await catalog.ScanAsync(folder, CatalogFileNameFormat.DiscArtistTitle);
        await catalog.SaveLoudnessAsync((await catalog.FindByFileAsync(quiet))!.Id, new Loudness(-24, 0));
        var settings = new UserSettingsStore(Path.Combine(scratch.Folder, "settings.json"));
        settings.Settings.LevelSongVolumes = true;

        var levels = new SongLevels(catalog, settings, NullLogger<SongLevels>.Instance);
        levels.Load();
        Assert.True(SpinWait.SpinUntil(() => levels.IsMeasured(quiet), TimeSpan.FromSeconds(10)));
        Assert.Equal(6, levels.GainDbFor(quiet.ToUpperInvariant()), 0.01);
        Assert.Equal(0, levels.GainDbFor(other));
        settings.Settings.LevelSongVolumes = false;
        Assert.Equal(0, levels.GainDbFor(quiet));
    }
}
