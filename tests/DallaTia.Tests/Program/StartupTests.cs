/*
 * Starts the whole app from ProgramRig's host over a database left at an early migration. It
 * checks that the splash window gives way to a visible main window, that every registered screen
 * has a navigation button, and that the engine is initialized. Afterwards the database has no
 * pending migrations, still holds its singer, and has a single backup copy beside it.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.LogicalTree;
using DallaTia.Data;
using DallaTia.Desktop;
using DallaTia.Desktop.Engine;
using DallaTia.Desktop.Screens;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Logging.Abstractions;

namespace DallaTia.Tests.Program;

[Collection(nameof(ProgramRig))]
public class StartupTests
{
    [Fact]
    public async Task The_splash_gives_way_to_the_main_window_over_an_older_database_backed_up_and_migrated()
    {
        // The database is left unmigrated so that the test can build the older schema itself.
        using var rig = new ProgramRig(migrate: false);
        // A database of an older build, holding a singer.
        using (var db = rig.Scratch.CreateDbContext())
        {
            // Migrates only up to the named migration, leaving every later one pending for
            // startup.
            db.GetService<IMigrator>().Migrate("20261001000000_InitialSchema");
            db.Database.ExecuteSqlRaw("INSERT INTO Singers (Name, CreatedAt, PlaysThrough) VALUES ('Ann', '2026-01-01', 0)");
        }

        // The lifetime is attached before Initialize and OnFrameworkInitializationCompleted so
        // that the app sets its windows on it.
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        var window = await Ui.Await(async () =>
        {
            var app = rig.Get<App>();
            app.ApplicationLifetime = lifetime;
            app.Initialize();
            app.OnFrameworkInitializationCompleted();
            lifetime.MainWindow!.Show();
            Assert.IsType<SplashWindow>(lifetime.MainWindow);
            // Waits up to twenty seconds for the swap; the type check on the result is what fails
            // if it never happens.
            await ProgramRig.Until(() => lifetime.MainWindow is MainWindow { IsVisible: true });
            return lifetime.MainWindow;
        });

        var main = Assert.IsType<MainWindow>(window);
        // Read on the UI thread; buttons whose content isn't a string come out as null.
        var buttons = await Ui.Run(() => main.GetLogicalDescendants().OfType<Button>().Select(b => b.Content as string).ToList());
        foreach (var screen in rig.Get<IEnumerable<IScreen>>())
            Assert.Contains(screen.NavigationText, buttons);
        Assert.Equal(8, rig.Get<IEnumerable<IScreen>>().Count());
        Assert.True(rig.Get<IDesktopEngine>().IsInitialized);

        using (var db = rig.Scratch.CreateDbContext())
        {
            Assert.Empty(db.Database.GetPendingMigrations());
            Assert.Equal("Ann", db.Singers.Single().Name);
        }
        // The older database was copied aside before it was migrated.
        Assert.Single(Directory.GetFiles(rig.Scratch.Folder, "dallatia.db.backup-*"));
        // The window is closed and the engine stopped on the UI thread, where both were made.
        await Ui.Run(() => { main.Close(); rig.Get<IDesktopEngine>().Stop(); });
    }
}

/// <summary>
/// Tests in this collection run one at a time, never in parallel with other tests.
/// </summary>
[CollectionDefinition(nameof(ProgramRig), DisableParallelization = true)]
public sealed class ProgramTests;
