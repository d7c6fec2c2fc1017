/*
 * Drives the catalog screen headlessly inside Ui.Await. Each test writes ".mp3" files whose names
 * carry the song details and queues a folder with Picker.Choose before pressing "Add Folder...".
 * Results are read from the screen's text and example grid, from the settings as they would be
 * reread at start-up, and from the catalog database. Scans run asynchronously, so the checks wait
 * with ProgramRig.Until.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using DallaTia.Catalog;
using DallaTia.Desktop.Screens;
using DallaTia.Tests.Program;

namespace DallaTia.Tests.Screens;

/// <summary>
/// The tests in the ProgramRig collection run one at a time, so rigs never overlap.
/// </summary>
[Collection(nameof(ProgramRig))]
public class CatalogScreenTests
{
    [Fact]
    public async Task A_folder_is_added_with_examples_of_its_names_rescanned_and_removed()
    {
        using var rig = new ProgramRig();
        // These names follow the "disc - artist - title" form, which the assertions below expect
        // to be read.
        var folder = Folder(rig, "karaoke", "SF001-01 - ABBA - Waterloo", "SF001-02 - Queen - Bohemian Rhapsody");

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<CatalogScreen>(rig);
            Picker.Choose(folder);
            await Shown.Click(screen.View, "Add Folder...");
            Assert.True(await ProgramRig.Until(() => Examples(screen).Count == 2));
            Assert.Equal([("ABBA", "Waterloo", "SF001-01"), ("Queen", "Bohemian Rhapsody", "SF001-02")],
                Examples(screen).Select(row => (row.Artist, row.Song, row.Disc)).Order());
            Assert.True(Shown.Says(screen.View, $"Added {folder}: 2 songs found."));
            Assert.Equal(folder, Assert.Single(Shown.Saved(rig).LibraryFolders).Path);

            // A third file is written after the folder was added, so the rescan reports exactly
            // one song added.
            File.WriteAllText(Path.Combine(folder, "SF001-03 - Blondie - Atomic.mp3"), "x");
            await Shown.Click(screen.View, "Rescan All");
            Assert.True(await ProgramRig.Until(() => Shown.Says(screen.View, "Rescan complete: 1 added, 0 updated, 0 removed")));
            Assert.True(await ProgramRig.Until(() => Examples(screen).Count == 3));
            Assert.True(Shown.Says(screen.View, "3 songs in the catalog"));

            await Shown.Click(screen.View, "Remove Folder");
            // Removing a folder asks for confirmation in a modal dialog, and that dialog must be
            // answered.
            await Shown.Click(await Shown.Dialog(window), "Yes");
            Assert.True(await ProgramRig.Until(() => Shown.Says(screen.View, $"Removed {folder} and its 3 songs")));
            Assert.Empty(Shown.Saved(rig).LibraryFolders);
            Assert.Equal(0, await rig.Get<CatalogService>().CountAsync(""));
            Shown.Close(rig, window);
        });
    }

    [Fact]
    public async Task A_format_chosen_for_one_folder_rereads_its_songs_alone_and_is_where_the_next_folder_starts()
    {
        using var rig = new ProgramRig();
        // Both folders use "title - artist" names, but they are added under the starting format.
        var first = Folder(rig, "first", "Waterloo - ABBA");
        var second = Folder(rig, "second", "Atomic - Blondie");

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<CatalogScreen>(rig);
            foreach (var folder in new[] { first, second })
            {
                Picker.Choose(folder);
                await Shown.Click(screen.View, "Add Folder...");
                // Done once the screen has shown the folders again, the new one selected.
                Assert.True(await ProgramRig.Until(() => Shown.Says(screen.View, $"Added {folder}") && Shown.Button(screen.View, "Add Folder...").IsEnabled
                    && screen.View.GetLogicalDescendants().OfType<DataGrid>().Any(grid => (grid.SelectedItem as CatalogScreen.FolderRow)?.Path == folder)));
            }
            var format = screen.View.GetLogicalDescendants().OfType<ComboBox>().Single();
            format.SelectedItem = format.Items.Single(item => item!.ToString() == "Title - Artist");
            // The format was changed while the second folder was selected, so only that folder is
            // read again.
            Assert.True(await ProgramRig.Until(() => Shown.Says(screen.View, $"Read {second} again as Title - Artist: ")));
            var example = Assert.Single(Examples(screen));
            Assert.Equal(("Blondie", "Atomic"), (example.Artist, example.Song));

            using (var db = rig.Scratch.CreateDbContext())
                Assert.Equal([("Waterloo", "ABBA"), ("Blondie", "Atomic")],
                    db.CatalogSongs.OrderBy(song => song.Id).AsEnumerable().Select(song => (song.ArtistName, song.SongName)));
            var saved = Shown.Saved(rig);
            Assert.Equal([CatalogFileNameFormat.DiscArtistTitle, CatalogFileNameFormat.TitleArtist], saved.LibraryFolders.Select(folder => folder.Format));
            // The chosen format is also saved as the catalog-wide format, which the next folder
            // added starts from.
            Assert.Equal(CatalogFileNameFormat.TitleArtist, saved.CatalogFileNameFormat);
            Shown.Close(rig, window);
        });
    }

    [Fact]
    public async Task A_folder_inside_one_already_listed_is_refused_and_nothing_is_scanned()
    {
        using var rig = new ProgramRig();
        var folder = Folder(rig, "karaoke", "SF001-01 - ABBA - Waterloo");
        // This subfolder lies inside a folder that is already listed.
        var inside = Directory.CreateDirectory(Path.Combine(folder, "more")).FullName;

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<CatalogScreen>(rig);
            Picker.Choose(folder);
            await Shown.Click(screen.View, "Add Folder...");
            Assert.True(await ProgramRig.Until(() => Shown.Says(screen.View, $"Added {folder}")));

            Picker.Choose(inside);
            await Shown.Click(screen.View, "Add Folder...");
            var dialog = await Shown.Dialog(window);
            Assert.True(Shown.Says(dialog, $"{inside} is already in the catalog, as part of {folder}."));
            await Shown.Click(dialog, "OK");
            // Still one folder is listed, so the refused subfolder was neither saved nor scanned.
            Assert.Single(Shown.Saved(rig).LibraryFolders);
            Shown.Close(rig, window);
        });
    }

    private static string Folder(ProgramRig rig, string name, params string[] songs)
    {
        var folder = Directory.CreateDirectory(Path.Combine(rig.Scratch.Folder, name)).FullName;
        foreach (var song in songs)
            File.WriteAllText(Path.Combine(folder, song + ".mp3"), "x");
        return folder;
    }

    private static List<CatalogScreen.ExampleRow> Examples(CatalogScreen screen) =>
        screen.View.GetLogicalDescendants().OfType<DataGrid>().Select(grid => grid.ItemsSource).OfType<List<CatalogScreen.ExampleRow>>().SingleOrDefault() ?? [];
}
