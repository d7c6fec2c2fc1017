using DallaTia.Catalog;
using DallaTia.Settings;

namespace DallaTia.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void Saved_settings_load_back_and_a_first_run_starts_from_the_older_file()
    {
        using var scratch = new ScratchDatabase(migrate: false);
        string older = Path.Combine(scratch.Folder, "usersettings.json"), path = Path.Combine(scratch.Folder, "desktop", "desktop-settings.json");
        var store = new UserSettingsStore(older);
        store.Settings.LibraryFolders.Add(new LibraryFolder { Path = "/songs", Format = CatalogFileNameFormat.TitleArtist });
        store.Settings.Theme = AppTheme.Light;
        store.Settings.MusicVolume = 30;
        store.Settings.PedalAssignments.Add(new(PedalAction.Stop, new(MidiControlKind.Note, 1, 60)));
        store.Save();

        var loaded = new UserSettingsStore(path, startFrom: older).Settings;
        Assert.Equal(("/songs", CatalogFileNameFormat.TitleArtist), (loaded.LibraryFolders.Single().Path, loaded.LibraryFolders[0].Format));
        Assert.Equal("/songs", loaded.CatalogFolder);
        Assert.Equal((AppTheme.Light, 30), (loaded.Theme, loaded.MusicVolume));
        Assert.Equal(store.Settings.PedalAssignments, loaded.PedalAssignments);

        // Once the file is there, the older one no longer counts.
        store.Settings.MusicVolume = 80;
        store.Save();
        Assert.Equal(30, new UserSettingsStore(path, startFrom: older).Settings.MusicVolume);
    }

    [Fact]
    public void A_broken_file_is_set_aside_and_defaults_load()
    {
        using var scratch = new ScratchDatabase(migrate: false);
        var path = Path.Combine(scratch.Folder, "desktop-settings.json");
        File.WriteAllText(path, "{ \"MusicVolume\": ");

        var store = new UserSettingsStore(path);
        Assert.NotNull(store.LoadProblem);
        Assert.Equal(60, store.Settings.MusicVolume);
        Assert.False(File.Exists(path));
        Assert.Equal("{ \"MusicVolume\": ", File.ReadAllText(Path.Combine(scratch.Folder, "desktop-settings.bad.json")));

        // A second broken file doesn't overwrite the first one set aside.
        File.WriteAllText(path, "[]");
        Assert.NotNull(new UserSettingsStore(path).LoadProblem);
        Assert.Equal(2, Directory.GetFiles(scratch.Folder, "desktop-settings.bad*.json").Length);
        store.Save();
        Assert.Null(new UserSettingsStore(path).LoadProblem);
    }

    [Fact]
    public void Values_a_later_or_earlier_version_wrote_read_leniently()
    {
        using var scratch = new ScratchDatabase(migrate: false);
        var path = Path.Combine(scratch.Folder, "desktop-settings.json");
        File.WriteAllText(path, """
            { "Theme": "Neon", "CatalogFileNameFormat": 99, "KaraokePlayer": "winamp", "CatalogFolder": "/old",
              "PedalAssignments": [
                { "Action": "Rewind", "Control": { "Kind": "Note", "Channel": 1, "Number": 60 } },
                { "Action": "Stop", "Control": { "Kind": "Wheel", "Channel": 1, "Number": 61 } },
                { "Action": "Restart", "Control": { "Kind": "ProgramChange", "Channel": 2, "Number": 5 } } ] }
            """);

        var store = new UserSettingsStore(path);
        var settings = store.Settings;
        Assert.Null(store.LoadProblem);
        Assert.Equal((AppTheme.Dark, CatalogFileNameFormat.DiscArtistTitle, KaraokePlayer.Winamp),
            (settings.Theme, settings.CatalogFileNameFormat, settings.KaraokePlayer));
        Assert.Equal(PedalAction.Restart, Assert.Single(settings.PedalAssignments).Action);
        Assert.Equal("/old", Assert.Single(settings.LibraryFolders).Path);
    }
}
