using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using DallaTia.Data;
using DallaTia.Desktop.Diagnostics;
using DallaTia.Desktop.Engine;
using DallaTia.Playback;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Desktop;

/// <summary>
/// Application root; the startup services are injected, and the windows come from factories, so
/// each window is built only when startup reaches it.
/// </summary>
public sealed class App(
    IDbContextFactory<AppDbContext> database,
    Func<MainWindow> mainWindow,
    Func<DallaTia.Desktop.Player.LyricsWindow> lyricsWindow,
    ColorSchemes schemes,
    FontScaler fonts,
    IDesktopEngine engine,
    SongLevels levels) : Application
{
    public override void Initialize()
    {
        Name = "DallaTia";
        // Installed first, so a failure while the menu, styles or theme are set up below is
        // already watched.
        ErrorLog.WatchUiThread();

        // The macOS menu bar is driven by NativeMenu - without this the
        // application menu (and its About/Settings items) never shows.
        var about = new NativeMenuItem("About DallaTia");
        about.Click += (_, _) =>
        {
            var window = new AboutWindow();
            // The About box is modal over the main window when there is one; without one, as early
            // in startup, it opens as an ordinary window.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
                && lifetime.MainWindow is { } owner)
            {
                window.ShowDialog(owner);
            }
            else
            {
                window.Show();
            }
        };

        var settings = new NativeMenuItem("Settings...")
        {
            Gesture = new KeyGesture(Key.OemComma, KeyModifiers.Meta),
        };
        settings.Click += (_, _) =>
        {
            // Only acts once the real main window is in place; while the splash is the main window
            // the item does nothing.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
                lifetime.MainWindow is MainWindow window)
            {
                window.ShowSettings();
                window.Activate();
            }
        };

        NativeMenu.SetMenu(this, new NativeMenu
        {
            Items = { about, new NativeMenuItemSeparator(), settings },
        });

        // The Fluent theme goes in before the button style, so the button setters added later win
        // over it.
        Styles.Add(new FluentTheme());

        // The DataGrid needs its own theme next to the Fluent theme.
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://DallaTia.Desktop.Shared/"))
        {
            Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml"),
        });

        // Round and edge all buttons at once.
        var roundedButtons = new Style(selector => selector.OfType<Button>());
        roundedButtons.Setters.Add(new Setter(Button.CornerRadiusProperty, new Avalonia.CornerRadius(4)));
        roundedButtons.Setters.Add(new Setter(Button.BorderThicknessProperty, new Avalonia.Thickness(1)));
        roundedButtons.Setters.Add(new Setter(Button.BorderBrushProperty, Look.Line));
        roundedButtons.Setters.Add(new Setter(Button.BackgroundProperty, Look.AlternateCell));
        Styles.Add(roundedButtons);

        // Runs after the themes and styles have been added to this application.
        schemes.ApplyChosen(this);
        // Reading the value is enough to set the font scale up before any window opens.
        _ = fonts.Scale;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The application ends with its main window; the splash holds
            // that place until the database is open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            // Startup work waits for the splash to open, so it is on screen while the database and
            // sound engine load.
            splash.Opened += async (_, _) =>
            {
                await StartAsync(splash);

                var window = mainWindow();
                // The lyrics window starts once the main window is open.
                window.Opened += (_, _) => lyricsWindow().Start();
                // Column layout is saved both on main window close and on shutdown, so it is kept
                // however the application ends.
                window.Closing += (_, _) => fonts.SaveColumns();
                desktop.ShutdownRequested += (_, _) => fonts.SaveColumns();

                // The main window takes over before the splash closes -
                // otherwise closing the splash ends the application.
                desktop.MainWindow = window;
                window.Show();
                splash.Close();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async Task StartAsync(SplashWindow splash)
    {
        // Migration runs off the UI thread so the splash keeps painting; status updates from that
        // thread go through the dispatcher.
        splash.ShowStatus("Opening the database...");
        await Task.Run(() =>
        {
            using var db = database.CreateDbContext();
            // A database a newer build has opened is left untouched.
            if (DatabaseUpgrade.IsNewerThanApp(db))
                throw new InvalidOperationException("The database was last opened by a newer version of DallaTia. Please use that version.");
            // The message changes only when migrations are actually pending; Migrate still runs
            // either way, and does nothing when none are pending.
            var pending = db.Database.GetPendingMigrations().Any();
            if (pending)
                Dispatcher.UIThread.Post(() => splash.ShowStatus("Updating the database..."));
            // A database that holds data is backed up first, and put back if migrating fails.
            var backup = DatabaseUpgrade.NeedsBackupBeforeUpgrade(db) ? DatabaseUpgrade.Backup(db) : null;
            try
            {
                db.Database.Migrate();
            }
            catch when (backup is not null)
            {
                DatabaseUpgrade.Restore(db, backup);
                throw;
            }

            if (pending) DatabaseUpgrade.Upgraded(db);
        });

        splash.ShowStatus("Loading the sound engine...");
        // A short pause gives the splash a chance to draw the new status before Initialize blocks
        // the UI thread.
        await Task.Delay(50);
        try
        {
            engine.Initialize();
            await Task.Run(levels.Load);
        }
        // Missing native library or driver trouble - the application can live
        // without sound.
        catch (Exception error) when (error is InvalidOperationException or DllNotFoundException or BadImageFormatException)
        {
            // Any other exception type still propagates out of startup.
            Console.Error.WriteLine(error);
        }
    }
}
