/*
 * Drives BassEngine on WAV and zip files from Tone, where the song file is 1 s of silence, 1 s of
 * half-scale tone and 1 s of silence. Every engine is built and initialized on the headless UI
 * thread through Ui.Run and kept in a static list. Calls to the engine are all marshalled through
 * Ui.Run. Waits for engine events go through Ui.Await, so the dispatcher keeps running while the
 * test waits. Settings, CatalogService and SongLevels share one scratch database, which only the
 * silence-finding tests migrate before they write to it.
 */
using System.Diagnostics;
using DallaTia.Catalog;
using DallaTia.Desktop.Engine;
using DallaTia.Music;
using DallaTia.Playback;
using DallaTia.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace DallaTia.Tests.Engine;

/// <summary>The BASS engine, through the stand-in, on tones made here: 1 s of silence, 1 s of tone, 1 s of
/// silence.</summary>
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// The longest any wait here lasts: a finished-song event, a polled condition or a measurement.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    // Migrated only by the tests that keep what they find.
    private readonly ScratchDatabase _db = new(migrate: false);
    private readonly UserSettingsStore _settings;
    private readonly CatalogService _catalog;
    private readonly SongLevels _levels;
    private readonly string _song;

    /// <summary>
    /// Settings are kept in the scratch folder. _song is the 3 s tone file that most tests play.
    /// </summary>
    public EngineTests()
    {
        _settings = new UserSettingsStore(Path.Combine(_db.Folder, "settings.json"));
        _catalog = new CatalogService(_db);
        _levels = new SongLevels(_catalog, _settings, NullLogger<SongLevels>.Instance);
        _song = Tone.Wav(File("song.wav"));
    }

    public void Dispose() => _db.Dispose();

    private string File(string name) => Path.Combine(_db.Folder, name);

    /// <summary>
    /// Applies the EF Core migrations so the catalog tables exist before anything is imported into
    /// them.
    /// </summary>
    private void Migrate()
    {
        using var context = _db.CreateDbContext();
        context.Database.Migrate();
    }

    /// <summary>Every engine made, kept as the program keeps its one: a collected channel's end sync
    /// would call a freed delegate.</summary>
    private static readonly List<BassEngine> Engines = [];

    /// <summary>
    /// Created and initialized on the UI thread and added to Engines, so no engine is ever
    /// collected while its channels can still call back.
    /// </summary>
    private Task<BassEngine> StartAsync() => Ui.Run(() =>
    {
        var engine = new BassEngine(_settings, _levels);
        engine.Initialize();
        Engines.Add(engine);
        return engine;
    });

    /// <summary>
    /// A NowPlaying for Ann with an empty disc. startMs and endMs set optional play marks.
    /// </summary>
    private static NowPlaying Song(string path, int? startMs = null, int? endMs = null) =>
        new("Ann", "Tone", "Tester", "", path, StartMs: startMs, EndMs: endMs);

    /// <summary>
    /// Reads Progress on the UI thread. Progress is null once the engine stops, so this throws if
    /// nothing is playing.
    /// </summary>
    private static Task<TimeSpan> PositionAsync(BassEngine engine) => Ui.Run(() => engine.Progress!.Value.Position);

    /// <summary>
    /// Polls every 20 ms until the condition holds or Patience runs out. A timeout does not fail
    /// here; the assertions that follow it catch that.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < Patience)
            await Task.Delay(20);
    }

    [Fact]
    public async Task A_song_plays_pauses_seeks_and_stops()
    {
        var engine = await StartAsync();
        await Ui.Run(() => engine.Play(Song(_song)));
        var (start, length) = await Ui.Run(() => engine.Progress!.Value);
        // The whole file is 3 s long, within 1 ms.
        Assert.Equal(3000, length.TotalMilliseconds, 1);
        await Task.Delay(200);
        // 200 ms of waiting must move the position at least 150 ms, which leaves room for
        // scheduling delay.
        Assert.True(await PositionAsync(engine) - start >= TimeSpan.FromMilliseconds(150));

        await Ui.Run(engine.Pause);
        var held = await PositionAsync(engine);
        await Task.Delay(100);
        Assert.Equal(held, await PositionAsync(engine));
        Assert.Equal(PlaybackState.Paused, engine.State);

        await Ui.Run(engine.Resume);
        // Seek reports success, and the position lands within 100 ms after the 2 s mark.
        Assert.True(await Ui.Run(() => engine.Seek(TimeSpan.FromSeconds(2))));
        Assert.InRange((await PositionAsync(engine)).TotalMilliseconds, 2000, 2100);
        Assert.Equal(PlaybackState.Playing, engine.State);

        await Ui.Run(() => engine.Stop());
        Assert.Equal(PlaybackState.Stopped, engine.State);
        Assert.Null(engine.Current);
        Assert.Null(engine.Progress);
    }

    [Fact]
    public async Task A_song_with_an_end_mark_plays_from_its_start_and_finishes_there()
    {
        var engine = await StartAsync();
        // Starts at 1800 ms and ends at 2100 ms, so only 300 ms of the tone plays.
        var song = Song(_song, startMs: 1800, endMs: 2100);
        var finished = new TaskCompletionSource<NowPlaying>();
        await Ui.Run(() =>
        {
            engine.SongFinished += (_, played) => finished.TrySetResult(played);
            engine.Play(song);
        });
        var (position, length) = await Ui.Run(() => engine.Progress!.Value);
        Assert.InRange(position.TotalMilliseconds, 1800, 1900);
        // Progress reports the end mark, 2100 ms, as the length instead of the file's 3000 ms.
        Assert.Equal(2100, length.TotalMilliseconds);

        // Awaited on the UI thread so the dispatcher can run the end sync that raises
        // SongFinished. The event passes back the same NowPlaying.
        Assert.Equal(song, await Ui.Await(() => finished.Task.WaitAsync(Patience)));
        Assert.Equal(PlaybackState.Stopped, engine.State);
        Assert.Null(engine.Current);
    }

    [Fact]
    public async Task The_next_song_starts_on_the_other_deck_while_the_last_fades()
    {
        var engine = await StartAsync();
        // The next file has 2 s of trailing silence, making it 4 s long.
        var next = Tone.Wav(File("next.wav"), after: 2);
        var finished = 0;
        await Ui.Run(() =>
        {
            engine.SongFinished += (_, _) => finished++;
            engine.Play(Song(_song));
            // 1.5 s in is the middle of the tone, so the deck being faded is audible.
            engine.Seek(TimeSpan.FromSeconds(1.5));
            engine.Play(Song(next));
        });
        // The next song starts silent, so what's heard is the last one fading under it.
        Assert.True((await Ui.Run(engine.ReadOutputLevels)).Left > 0);
        // Progress already describes the next song: 4000 ms.
        Assert.Equal(4000, (await Ui.Run(() => engine.Progress!.Value.Length)).TotalMilliseconds, 1);

        // Past the 2 s fade: the faded deck ended and was stopped, and neither touched the next song.
        await Ui.Await(() => Task.Delay(2500));
        Assert.Equal(PlaybackState.Playing, engine.State);
        Assert.Equal(next, engine.Current!.FilePath);
        // The next song kept running from its own start through the fade, with no seek or stop
        // from the faded deck.
        Assert.True(await PositionAsync(engine) > TimeSpan.FromSeconds(2.3));
        Assert.Equal(0, finished);
    }

    [Fact]
    public async Task Key_and_tempo_change_while_a_song_plays_and_the_tempo_speeds_its_clock()
    {
        var engine = await StartAsync();
        // With no song playing, a key change is refused.
        Assert.False(await Ui.Run(() => engine.SetKeyChange(2)));

        await Ui.Run(() => engine.Play(Song(_song)));
        Assert.True(await Ui.Run(() => engine.SetKeyChange(3)));
        // A tempo request of 50 is recorded as 20, as the tuple below checks.
        Assert.True(await Ui.Run(() => engine.SetTempoChange(50)));
        Assert.Equal((3, 20), (engine.Current!.KeyChange, engine.Current.TempoChange));

        // The position and the timestamp are read in the same UI-thread call, so they describe the
        // same moment.
        var (from, at) = await Ui.Run(() => (engine.Progress!.Value.Position, Stopwatch.GetTimestamp()));
        await Task.Delay(500);
        var (to, then) = await Ui.Run(() => (engine.Progress!.Value.Position, Stopwatch.GetTimestamp()));
        // At a tempo of 20 the song clock runs about 1.2 times wall time. For example, 500 ms of
        // waiting moves the position about 600 ms; 1.15 to 1.25 allows for jitter.
        Assert.InRange((to - from) / Stopwatch.GetElapsedTime(at, then), 1.15, 1.25);
    }

    [Fact]
    public async Task The_output_level_follows_the_sound_and_the_volume()
    {
        var engine = await StartAsync();
        await Ui.Run(() => engine.Play(Song(_song)));
        // The first second is silent, so both channels read 0.
        Assert.Equal((0f, 0f), await Ui.Run(engine.ReadOutputLevels));

        await Ui.Run(() => engine.Seek(TimeSpan.FromSeconds(1.5)));
        var (left, right) = await Ui.Run(engine.ReadOutputLevels);
        // Inside the tone, a sine at half of full scale reads about 0.5 on each side.
        Assert.InRange(left, 0.45f, 0.55f);
        Assert.Equal(left, right);

        await Ui.Run(() => engine.Volume = 50);
        // A volume of 50 brings the level to 0.2–0.3, about half of the 0.5 before.
        Assert.InRange((await Ui.Run(engine.ReadOutputLevels)).Left, 0.2f, 0.3f);

        await Ui.Run(engine.Pause);
        // A paused engine outputs nothing.
        Assert.Equal((0f, 0f), await Ui.Run(engine.ReadOutputLevels));
    }

    [Fact]
    public async Task Silence_is_found_in_a_zip_and_beside_a_cdg_and_a_silent_file_gives_an_error()
    {
        var engine = await StartAsync();
        var zip = Tone.Zip(File("song.zip"));
        // Only karaoke.wav is written; no karaoke.cdg exists. Asking for the cdg path must
        // therefore find the audio that shares its name.
        Tone.Wav(File("karaoke.wav"));
        var silent = Tone.Wav(File("silent.wav"), tone: 0);

        foreach (var path in new[] { zip, File("karaoke.cdg") })
        {
            var (silence, error) = await engine.DetectSilenceAsync(path);
            Assert.Null(error);
            // Leading silence ends at 1000 ms and trailing silence starts at 2000 ms, the edges of
            // the tone.
            Assert.Equal(1000, silence.LeadingSilenceEnd.TotalMilliseconds, 1);
            Assert.Equal(2000, silence.TrailingSilenceStart.TotalMilliseconds, 1);
            Assert.Equal(3000, silence.Duration.TotalMilliseconds, 1);
        }

        // A file with no tone gives no silence result, only the error text.
        var (none, problem) = await engine.DetectSilenceAsync(silent);
        Assert.Null(none);
        Assert.Equal("it's silent", problem);
    }

    [Fact]
    public async Task Loudness_is_measured()
    {
        var engine = await StartAsync();
        // No silence on either side, so the 1 s of tone alone is measured.
        var (loudness, error) = await engine.MeasureLoudnessAsync(Tone.Wav(File("tone.wav"), before: 0, after: 0));
        Assert.Null(error);
        // A sine at half of full scale: 6 dB under a full-scale one's -3 LUFS.
        Assert.Equal(-9.03, loudness.Lufs, 0.3);
        // A peak of 0.5 is the 16384 amplitude over the 16-bit full scale.
        Assert.Equal(0.5, loudness.Peak, 0.01);
    }

    [Fact]
    public async Task The_filler_and_effects_channels_play_to_their_ends()
    {
        var engine = await StartAsync();
        var zip = Tone.Zip(File("effect.zip"));
        var ended = new List<ISoundChannel>();
        var both = new TaskCompletionSource();
        await Ui.Run(() =>
        {
            engine.SoundFinished += channel =>
            {
                ended.Add(channel);
                if (ended.Count == 2) both.TrySetResult();
            };
            // Each call returns null on success. Seeking to 2800 ms leaves the music 200 ms to its
            // end.
            Assert.Null(engine.Music!.Load(_song));
            Assert.Null(engine.Music.Seek(2800));
            Assert.Null(engine.Music.Play());
            Assert.Null(engine.SoundEffects!.LoadFromZip(zip));
            // Plays 300 ms of the zip's tone, from 1000 ms to 1300 ms, so both channels end within
            // Patience.
            Assert.Null(engine.SoundEffects.PlayRange(1000, 1300));
        });
        Assert.True((await Ui.Run(engine.ReadOutputLevels)).Left > 0);

        // Completes only after SoundFinished has come from both channels; the asserts then check
        // which two they were.
        await Ui.Await(() => both.Task.WaitAsync(Patience));
        Assert.Contains(engine.Music, ended);
        Assert.Contains(engine.SoundEffects, ended);
    }

    [Fact]
    public async Task SilenceFinder_saves_a_songs_silence_and_loudness_through_the_engine()
    {
        Migrate();
        // Turns on level measuring, which makes SongLevels measure loudness after the silence is
        // found.
        _settings.Settings.LevelSongVolumes = true;
        await _catalog.ImportSongsAsync([new(_song, "Tone", "Tester", null, AudioOnly: true)]);
        var engine = await StartAsync();
        var finder = new SilenceFinder(engine, _catalog, _settings, new AppEvents(), _levels, NullLogger<SilenceFinder>.Instance);
        var found = new TaskCompletionSource<SilenceFoundEventArgs>();
        finder.SilenceFound += (_, e) => found.TrySetResult(e);

        // FindSilenceAsync reports 1, the one file handed to it.
        Assert.Equal(1, await finder.FindSilenceAsync([_song]));
        Assert.Equal(1000, (await found.Task.WaitAsync(Patience)).Silence.LeadingSilenceEnd.TotalMilliseconds, 1);
        // Loudness is measured after SilenceFound, so this polls until SongLevels has it.
        await Until(() => _levels.IsMeasured(_song));

        var saved = (await _catalog.FindByFileAsync(_song))!;
        Assert.Equal((1000, 2000), (saved.LeadingSilenceEndMs, saved.TrailingSilenceStartMs));
        // Under the plain tone's -9 LUFS: the gated blocks that straddle the silences' edges count too.
        Assert.InRange(saved.LoudnessLufs!.Value, -10.5, -9.5);
        // The gain is the target loudness minus the measured loudness. A song measured at -10 with
        // a target T gets T + 10 dB.
        Assert.Equal(SongLevels.TargetLufs - saved.LoudnessLufs.Value, _levels.GainDbFor(_song), 0.01);
    }

    [Fact]
    public async Task FillerSilence_keeps_a_tracks_silences_and_leaves_out_short_ones()
    {
        Migrate();
        // Turns on silence skipping for filler music, which has FillerSilence check each track.
        _settings.Settings.MusicSkipsSilence = true;
        var library = new MusicLibrary(_db, _settings);
        // tight.wav has only 0.2 s of silence on each side.
        await library.AddAsync([_song, Tone.Wav(File("tight.wav"), before: 0.2, after: 0.2)]);
        var engine = await StartAsync();
        var filler = new FillerSilence(library, engine, _catalog, _settings, NullLogger<FillerSilence>.Instance);
        var found = new List<FillerSilenceFound>();
        filler.Found += (_, f) => found.Add(f);

        await filler.RunAsync();
        // The 3 s tone keeps (1000, 2000). tight.wav's short silences are left out as (null,
        // null), but it is still reported.
        Assert.Equal([(1000, 2000), (null, null)], found.Select(f => (f.StartMs, f.EndMs)));
        // Both tracks count as checked, including the one with no silences kept.
        Assert.Empty(await library.GetUncheckedAsync());
    }
}
