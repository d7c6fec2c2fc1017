using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using DallaTia.Catalog;
using DallaTia.Desktop.Engine;
using DallaTia.Desktop.Player;
using DallaTia.Music;
using DallaTia.Playback;
using DallaTia.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace DallaTia.Tests.Player;

/// <summary>The player panel and what it plays through, built as DesktopApp builds them, on the BASS
/// stand-in, with the settings and the database in a scratch folder; shown in a window.</summary>
public sealed class PlayerRig : IAsyncDisposable
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(8);

    /// <summary>Every engine made, kept as the program keeps its one: a collected channel's end sync
    /// would call a freed delegate.</summary>
    private static readonly List<BassEngine> Engines = [];

    private readonly ScratchDatabase _db = new();

    public UserSettingsStore Settings { get; }
    public BassEngine Engine { get; }
    public MusicLibrary Library { get; }
    public MusicPlayer Music { get; }
    public SoundEffectsPlayer Effects { get; }
    public PedalBoard Midi { get; } = new();
    public MidiPedal Pedal { get; }
    public PlayerPanel Panel { get; }
    private readonly Window _window;

    private PlayerRig(Action<UserSettings>? choose)
    {
        Settings = new UserSettingsStore(File("desktop-settings.json"));
        // As DesktopApp sets it: on the desktop, titles always come from the tags.
        Settings.Settings.MusicTitlesFromTags = true;
        choose?.Invoke(Settings.Settings);
        Engine = new BassEngine(Settings, new SongLevels(new CatalogService(_db), Settings, NullLogger<SongLevels>.Instance));
        Engine.Initialize();
        Engines.Add(Engine);
        Library = new MusicLibrary(_db, Settings);
        Music = new MusicPlayer(Engine, Library, Settings);
        Effects = new SoundEffectsPlayer(Settings, Engine);
        Pedal = new MidiPedal(Midi, Settings);
        Panel = new PlayerPanel(Engine, Music, new LyricsPicture(new AppEvents()), Settings, Pedal);
        _window = new Window { Width = 500, Height = 700, Content = Panel };
        _window.Show();
    }

    /// <summary>Built on the UI thread, as the program builds it.</summary>
    public static Task<PlayerRig> StartAsync(Action<UserSettings>? choose = null) => Ui.Run(() => new PlayerRig(choose));

    public string File(string name) => Path.Combine(_db.Folder, name);

    public static NowPlaying Song(string path) => new("Ann", "Tone", "Tester", "", path);

    /// <summary>One of the panel's controls, by the start of its tooltip.</summary>
    public T Find<T>(string tip) where T : Control =>
        Panel.GetLogicalDescendants().OfType<T>().First(control => ToolTip.GetTip(control) is string text && text.StartsWith(tip));

    public T Find<T>() where T : Control => Panel.GetLogicalDescendants().OfType<T>().Single();

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Waits, on the UI thread so its timers and posts run, until done or out of patience.</summary>
    public static async Task<bool> Until(Func<bool> done)
    {
        for (var watch = Stopwatch.StartNew(); !done() && watch.Elapsed < Patience;)
            await Task.Delay(20);
        return done();
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing is left playing on to reach for the database once it's gone.
        await Ui.Run(() =>
        {
            Music.TurnOff();
            Effects.Stop();
            Engine.Stop();
            _window.Close();
        });
        _db.Dispose();
    }
}

/// <summary>The player tests time what they hear, and the UI thread runs one test's wait at a time, so
/// they run by themselves rather than beside other tests that use it.</summary>
[CollectionDefinition(nameof(PlayerRig), DisableParallelization = true)]
public sealed class PlayerTests;

/// <summary>A MIDI input the tests press the pedal through.</summary>
public sealed class PedalBoard : IMidiInput
{
    public IReadOnlyList<string> DeviceNames => ["Pedal board"];
    public event EventHandler<MidiMessage>? MessageReceived;
    public event EventHandler? DevicesChanged { add { } remove { } }
    public void Start() { }
    public void Send(int status, int data1, int data2) => MessageReceived?.Invoke(this, new(status, data1, data2));
}
