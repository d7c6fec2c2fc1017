using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using DallaTia.Catalog;
using DallaTia.Cdg;
using DallaTia.Data;
using DallaTia.Desktop.Diagnostics;
using DallaTia.Desktop.Engine;
using DallaTia.Desktop.Player;
using DallaTia.Desktop.Screens;
using DallaTia.Desktop.Updates;
using DallaTia.Licensing;
using DallaTia.Music;
using DallaTia.Playback;
using DallaTia.Requests;
using DallaTia.Rotation;
using DallaTia.Settings;
using DallaTia.Singers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DallaTia.Desktop;

/// <summary>The shared host-building for a desktop app: the product supplies its sound
/// engine, its machine identity and, optionally, its update check.</summary>
public static class DesktopApp
{
    /// <summary>Run with the platform defaults: on a Mac the Mac update check, everywhere
    /// else none. <paramref name="platform"/> places the product's own services (such as
    /// its MIDI input) into the services.</summary>
    public static void Run<TEngine, TMachine>(string[] args,
        Action<IServiceCollection>? platform = null)
        where TEngine : class, IDesktopEngine where TMachine : class, IMachineIdentity
    {
        // The operating system is checked at run time and picks the generic overload. Mac gets the
        // Mac update check, every other system the no-op one.
        if (OperatingSystem.IsMacOS()) Run<TEngine, TMachine, MacUpdates>(args, platform);
        else Run<TEngine, TMachine, NoUpdates>(args, platform);
    }

    /// <summary>Run, with the update check the product wants.</summary>
    public static void Run<TEngine, TMachine, TUpdates>(string[] args,
        Action<IServiceCollection>? platform = null)
        where TEngine : class, IDesktopEngine where TMachine : class, IMachineIdentity
        where TUpdates : class, IAppUpdates
    {
        AppIdentity.Use(AppIdentity.DallaTiaDesktop);
        ErrorLog.Install();
        var host = Build<TEngine, TMachine, TUpdates>(args, platform);

        try
        {
            // On the desktop, music titles always come from the tags:
            host.Services.GetRequiredService<UserSettingsStore>().Settings.MusicTitlesFromTags = true;

            // StartWithClassicDesktopLifetime blocks until the last window closes, so everything
            // after it runs only at shutdown.
            // Avalonia makes the App once its UI thread is set up, so the engine's timers, which
            // the App's services make, have a dispatcher to run on.
            AppBuilder.Configure(host.Services.GetRequiredService<App>)
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args, null);
        }
        finally
        {
            // Disposing the host tears down the singletons, including the sound engine. Being in
            // finally, this also runs when startup throws.
            host.Dispose();
        }
    }

    /// <summary>The program's services, as Run starts them.</summary>
    public static IHost Build<TEngine, TMachine, TUpdates>(string[] args, Action<IServiceCollection>? platform = null)
        where TEngine : class, IDesktopEngine where TMachine : class, IMachineIdentity
        where TUpdates : class, IAppUpdates
    {
        // The content root is the app's own folder rather than the working directory, so
        // configuration files beside the executable are found however the app is launched.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        // EF's chatty query logging stays out of the error log and the terminal; only
        // warnings and errors come through.
        builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
        builder.Logging.AddProvider(new ErrorLogLoggerProvider());

        // An in-memory configuration source, inserted first, supplies the default site
        // addresses; any later configuration source can override them:
        builder.Configuration.Sources.Insert(0, new Microsoft.Extensions.Configuration.Memory.MemoryConfigurationSource
        {
            InitialData = new Dictionary<string, string?>
            {
                ["Licensing:SiteUrl"] = "https://site.example",
                ["Requests:SiteUrl"] = "https://requests.example",
                ["Updates:MacUrl"] = "https://www.site.example/download/mac/updates.txt",
            },
        });

        // A "Default" connection string from configuration takes precedence. Without one, the
        // database goes to the standard location.
        builder.Services.AddDbContextFactory<AppDbContext>(options =>
            options.UseSqlite(builder.Configuration.GetConnectionString("Default") ?? DatabaseLocation.ConnectionString()));

        // The shared services:
        builder.Services.AddSingleton<CatalogService>();
        builder.Services.AddSingleton<RotationService>();
        builder.Services.AddSingleton<SingerService>();
        builder.Services.AddSingleton<VenueService>();
        builder.Services.AddSingleton<SingerBackup>();
        builder.Services.AddSingleton<ShowPresenterImporter>();
        builder.Services.AddSingleton<ShowPresenterClientImporter>();
        builder.Services.AddSingleton<AppEvents>();
        builder.Services.AddSingleton(_ => new UserSettingsStore(
            UserSettingsStore.InFolder("desktop-settings.json"),
            UserSettingsStore.InFolder("usersettings.json")));
        builder.Services.AddSingleton<ColorSchemes>();
        builder.Services.AddSingleton<FontScaler>();
        builder.Services.AddSingleton<IMachineIdentity, TMachine>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<TrialService>();
        builder.Services.AddSingleton<IAppUpdates, TUpdates>();
        builder.Services.AddSingleton<WeeklyUpdateCheck>();

        // Without the requests feature a no-op service stands in for the web one.
        builder.Services.AddSingleton<WebRequestService>();
        // WebRequestService is always registered. When the feature is on, IRequestService forwards
        // to that same instance instead of creating another.
        if (Features.Requests)
            builder.Services.AddSingleton<IRequestService>(services => services.GetRequiredService<WebRequestService>());
        else
            builder.Services.AddSingleton<IRequestService, NoRequestService>();

        builder.Services.AddSingleton<IDesktopEngine, TEngine>();
        // ISongPlayer and ISoundChannels both forward to the single engine instance, so playback
        // and channel control act on the same sound engine.
        builder.Services.AddSingleton<ISongPlayer>(services => services.GetRequiredService<IDesktopEngine>());
        builder.Services.AddSingleton<ISoundChannels>(services => services.GetRequiredService<IDesktopEngine>());
        builder.Services.AddSingleton<IUiTimers, AvaloniaTimers>();
        builder.Services.AddSingleton<SongLevels>();
        builder.Services.AddSingleton<SilenceFinder>();
        builder.Services.AddSingleton<MusicLibrary>();
        builder.Services.AddSingleton<MusicPlayer>();
        builder.Services.AddSingleton<FillerSilence>();
        builder.Services.AddSingleton<SoundEffectsPlayer>();
        builder.Services.AddSingleton<LyricsPicture>();
        builder.Services.AddSingleton<LyricsWindow>();

        // The platform may plug in its own MIDI input; otherwise there is none.
        platform?.Invoke(builder.Services);
        // TryAdd only registers when the platform callback added no IMidiInput. It must stay after
        // that callback, or the no-op input would win.
        builder.Services.TryAddSingleton<IMidiInput, NoMidiInput>();
        builder.Services.AddSingleton<MidiPedal>();
        builder.Services.AddSingleton<PlayerPanel>();
        builder.Services.AddSingleton<SongDrag>();
        builder.Services.AddSingleton<RotationScreen>();
        // Forwarding to the RotationScreen singleton makes IScreen and RotationScreen resolve to
        // one instance. Registering the type directly as IScreen would build a second, separate
        // screen.
        builder.Services.AddSingleton<IScreen>(services => services.GetRequiredService<RotationScreen>());
        builder.Services.AddSingleton<IScreen, FillerScreen>();
        builder.Services.AddSingleton<IScreen, SingersScreen>();
        builder.Services.AddSingleton<RequestsScreen>();
        // This forwards to the RequestsScreen singleton so both lookups share one instance.
        builder.Services.AddSingleton<IScreen>(services => services.GetRequiredService<RequestsScreen>());
        builder.Services.AddSingleton<IScreen, QuickActionsScreen>();
        builder.Services.AddSingleton<IScreen, EqualizerScreen>();
        builder.Services.AddSingleton<IScreen, CatalogScreen>();
        builder.Services.AddSingleton<SettingsScreen>();
        // This forwards to the SettingsScreen singleton so both lookups share one instance.
        builder.Services.AddSingleton<IScreen>(services => services.GetRequiredService<SettingsScreen>());
        builder.Services.AddSingleton<SongSearchPanel>();
        // Transient means each resolve builds a new window.
        builder.Services.AddTransient<MainWindow>();
        // App takes the windows as factories, so each is built only when startup reaches it.
        builder.Services.AddSingleton<Func<MainWindow>>(services => services.GetRequiredService<MainWindow>);
        builder.Services.AddSingleton<Func<LyricsWindow>>(services => services.GetRequiredService<LyricsWindow>);
        builder.Services.AddSingleton<App>();

        // Nothing more may be registered after Build. Everything, including the platform
        // callback's services, has to be added above.
        return builder.Build();
    }
}
