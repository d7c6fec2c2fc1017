using System.IO.Compression;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Platform;
using Avalonia.Threading;
using DallaTia.Catalog;
using DallaTia.Cdg;
using DallaTia.Desktop.Engine;
using DallaTia.Desktop.Player;
using DallaTia.Music;
using DallaTia.Playback;
using DallaTia.Settings;
using DallaTia.Tests.Cdg;
using DallaTia.Tests.Engine;
using Microsoft.Extensions.Logging.Abstractions;

namespace DallaTia.Tests.Lyrics;

/// <summary>The lyrics tests hold the one UI thread through frames and waits and start site stand-ins, so they
/// run by themselves, after the engine tests that time its clock.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class OnTheirOwn
{
    public const string Name = "On their own";
}

/// <summary>The lyrics picture as the player reads it and the views draw it, read back from rendered frames.</summary>
[Collection(OnTheirOwn.Name)]
public sealed class LyricsViewTests : IDisposable
{
    private const uint Red = 0xFF0000, Blue = 0x0000FF;
    private readonly ScratchDatabase _db = new(migrate: false);
    private readonly UserSettingsStore _settings;

    public LyricsViewTests() => _settings = new UserSettingsStore(File("settings.json"));

    public void Dispose() => _db.Dispose();

    private string File(string name) => Path.Combine(_db.Folder, name);

    /// <summary>Every engine made, kept as the program keeps its one: a collected channel's end sync
    /// would call a freed delegate.</summary>
    private static readonly List<BassEngine> Engines = [];

    internal static Task<BassEngine> EngineAsync(ScratchDatabase db, UserSettingsStore settings) => Ui.Run(() =>
    {
        var engine = new BassEngine(settings, new SongLevels(new CatalogService(db), settings, NullLogger<SongLevels>.Instance));
        engine.Initialize();
        Engines.Add(engine);
        return engine;
    });

    private static Window Show(Control content)
    {
        var window = new Window { Width = 300, Height = 216, Content = content };
        window.Show();
        return window;
    }

    /// <summary>The window's next frame as 0xRRGGBB, once what was posted to the UI thread has run.</summary>
    private static (uint[] Pixels, int Width) Frame(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        var (width, height) = (buffer.Size.Width, buffer.Size.Height);
        var pixels = new int[width * height];
        for (var row = 0; row < height; row++)
            Marshal.Copy(buffer.Address + (row * buffer.RowBytes), pixels, row * width, width);
        // Read little-endian, BGRA is 0xAARRGGBB already; RGBA has red and blue swapped.
        var rgba = buffer.Format == PixelFormat.Rgba8888;
        return (pixels.Select(p => (uint)(rgba ? ((p & 0xFF) << 16) | (p & 0xFF00) | ((p >> 16) & 0xFF) : p & 0xFFFFFF)).ToArray(), width);
    }

    private static uint Centre(Window window)
    {
        var (pixels, width) = Frame(window);
        return pixels[(pixels.Length / 2) + (width / 2)];
    }

    /// <summary>Which text the view draws, told by how many columns its white letters take: the status "I"
    /// is a few, the message "WWWWWWWWWW" most of the view.</summary>
    private static string Text(Window window)
    {
        var (pixels, width) = Frame(window);
        var columns = Enumerable.Range(0, width).Count(x => Enumerable.Range(0, pixels.Length / width).Any(y => (pixels[(y * width) + x] & 0xFF) > 0x80));
        return columns switch { 0 => "nothing", < 20 => "status", > 80 => "message", _ => $"{columns} columns" };
    }

    /// <summary>Red from the start; at 2.5 s the screen turns blue.</summary>
    private static byte[] RedThenBlue() =>
    [
        .. CdgTests.Packet(30, 0x3C, 0x00, 0x00, 0x0F), // colour 0 red, colour 1 blue
        .. CdgTests.Packet(1, 0, 0),
        .. new byte[CdgScreen.PacketSize * 748],
        .. CdgTests.Packet(1, 1, 0),
    ];

    [Fact]
    public void ReadLyrics_finds_the_cdg_beside_a_song_whatever_its_case_or_inside_its_zip_and_none_for_plain_audio()
    {
        var cdg = CdgTests.Stream();
        System.IO.File.WriteAllBytes(File("Song.mp3"), [0xFF, 0xFB]);
        System.IO.File.WriteAllBytes(File("Song.CDG"), cdg);
        using (var zip = ZipFile.Open(File("Zipped.zip"), ZipArchiveMode.Create))
        {
            zip.CreateEntry("Zipped.mp3");
            using var entry = zip.CreateEntry("Zipped.cdg").Open();
            entry.Write(RedThenBlue());
        }

        Assert.Equal(3, LyricsPicture.ReadLyrics(File("Song.mp3"))!.PacketCount);
        Assert.Equal(751, LyricsPicture.ReadLyrics(File("Zipped.zip"))!.PacketCount);
        Assert.Null(LyricsPicture.ReadLyrics(Tone.Wav(File("Plain.wav"))));
        Assert.Null(LyricsPicture.ReadLyrics(Tone.Zip(File("Plain.zip"))));
    }

    [Fact]
    public async Task A_playing_song_draws_the_cdg_frame_for_the_engines_position()
    {
        var song = Tone.Wav(File("song.wav"), after: 3);
        System.IO.File.WriteAllBytes(File("song.cdg"), RedThenBlue());
        var track = await Task.Run(() => LyricsPicture.ReadLyrics(song));
        var engine = await EngineAsync(_db, _settings);
        var picture = new LyricsPicture(new AppEvents());
        var window = await Ui.Run(() =>
        {
            engine.Play(new NowPlaying("Ann", "Tone", "Tester", "", song));
            picture.Show(track, "Tone");
            return Show(new LyricsView(picture, engine, _settings));
        });
        Task<uint> CentreSoon() => Ui.Await(async () => { await Task.Delay(200); return Centre(window); });

        // Sought both ways, since where a song starts playing is the engine's to say.
        await Ui.Run(() => engine.Seek(TimeSpan.FromSeconds(3)));
        Assert.Equal(Blue, await CentreSoon());
        await Ui.Run(() => engine.Seek(TimeSpan.FromSeconds(0.5)));
        Assert.Equal(Red, await CentreSoon());
        await Ui.Run(() => { engine.Stop(); window.Close(); });
    }

    [Fact]
    public async Task Between_songs_the_preview_shows_its_status_and_the_message_shows_where_the_countdown_setting_puts_it()
    {
        var engine = await EngineAsync(_db, _settings);
        var events = new AppEvents();
        var picture = new LyricsPicture(events);
        var (preview, screen) = await Ui.Run(() => (
            Show(new LyricsView(picture, engine, _settings) { Status = "I" }),
            Show(new LyricsView(picture, engine, _settings, fadeOnIdle: true))));
        Task<(string Preview, string Screen)> Shown() => Ui.Run(() => (Text(preview), Text(screen)));
        void Put(CountdownPlace countdown, LyricsScreenBetweenSongs between)
        {
            (_settings.Settings.Countdown, _settings.Settings.LyricsScreenBetweenSongs) = (countdown, between);
            _settings.Save();
        }

        Assert.Equal(("status", "nothing"), await Shown());
        // Set off the UI thread, as the program's countdown may be.
        events.SetBetweenSongsMessage("WWWWWWWWWW");
        Assert.Equal(("status", "message"), await Shown());
        Put(CountdownPlace.Preview, LyricsScreenBetweenSongs.Black);
        Assert.Equal(("message", "nothing"), await Shown());
        Put(CountdownPlace.Both, LyricsScreenBetweenSongs.Black);
        Assert.Equal(("message", "message"), await Shown());
        Put(CountdownPlace.Both, LyricsScreenBetweenSongs.Hidden);
        Assert.Equal(("message", "nothing"), await Shown());
        await Ui.Run(() => { preview.Close(); screen.Close(); });
    }
}
