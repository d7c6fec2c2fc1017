/*
 * Tests the singers screen: names listed in its grid, new singers and edits through the New...
 * flyout and the context menu, and venues given to a singer. It also covers Add with All Songs
 * into the rotation, a backup exported and imported into a second rig, name clashes, and set lists
 * kept out of the rotation. Setup goes straight through the services before the screen is shown.
 * The screen's view is then put in an OnScreen window and driven with its helpers.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using DallaTia.Desktop.Screens;
using DallaTia.Rotation;
using DallaTia.Settings;
using DallaTia.Singers;
using DallaTia.Tests.Program;
using static DallaTia.Tests.Screens.OnScreen;

namespace DallaTia.Tests.Screens;

[Collection(nameof(ProgramRig))]
public sealed class SingersScreenTests
{
    /// <summary>
    /// Names in the order the grid lists them.
    /// </summary>
    private static List<string> Names(DataGrid list) => Rows<SingersScreen.SingerRow>(list).Select(r => r.Name).ToList();

    [Fact]
    public async Task A_singer_is_made_renamed_given_a_venue_added_with_all_songs_and_backed_up_to_another_computer()
    {
        using var rig = new ProgramRig();
        // Venues are on before the screen is made.
        rig.Get<UserSettingsStore>().Settings.UseVenues = true;
        var venues = rig.Get<VenueService>();
        var pub = await venues.AddAsync("The Pub");
        // Bob has sung two songs; one's file has gone since.
        var singers = rig.Get<SingerService>();
        var bob = await singers.AddAsync("Bob");
        await singers.SaveSongAsync(bob, RotationScreenTests.Song(rig, "Kept"), 2);
        // Gone's path is in the scratch folder, but no file is written there.
        await singers.SaveSongAsync(bob, new() { SongName = "Gone", FilePath = Path.Combine(rig.Scratch.Folder, "Gone.wav") }, 0);
        var backup = Path.Combine(rig.Scratch.Folder, "singers.json");

        await Ui.Await(async () =>
        {
            // The singers screen is picked out of every registered screen.
            var on = new OnScreen(rig.Get<IEnumerable<IScreen>>().OfType<SingersScreen>().Single().View);
            var list = on.Grids[0];
            Assert.True(await ProgramRig.Until(() => Names(list).SequenceEqual(["Bob"])));

            // The New... button's flyout holds the item for a new singer or set list.
            Choose(Item(((MenuFlyout)on.Find<Button>("New...").Flyout!).ItemsSource, "New Singer or Set List...")!);
            await on.AnswerAsync("OK", "Ann");
            Assert.True(await ProgramRig.Until(() => Names(list).SequenceEqual(["Ann", "Bob"])));
            var menu = list.ContextMenu!.ItemsSource;
            list.SelectedIndex = 0;
            Choose(Item(menu, "Edit...")!);
            await on.AnswerAsync("OK", "Anne");
            // Renamed to Anne, she still sorts before Bob.
            Assert.True(await ProgramRig.Until(() => Names(list).SequenceEqual(["Anne", "Bob"])));

            Choose(Item(menu, "Venues...")!);
            (await on.DialogAsync()).GetLogicalDescendants().OfType<CheckBox>().Single(box => box.Content as string == "The Pub").IsChecked = true;
            await on.AnswerAsync("OK");
            Assert.True(await ProgramRig.Until(() => Rows<SingersScreen.SingerRow>(list)[0].Singer.VenueIds.SequenceEqual([pub])));
            // The venue filter lists only the singers at that venue.
            on.Find<ComboBox>("Show the singers at one venue").SelectedIndex = 1;
            Assert.True(await ProgramRig.Until(() => Names(list).SequenceEqual(["Anne"])));
            on.Find<ComboBox>("Show the singers at one venue").SelectedIndex = 0;

            Assert.True(await ProgramRig.Until(() => Names(list).Count == 2));
            list.SelectedIndex = 1;
            Click(on.Find<Button>("Add with All Songs"));
            // Of Bob's two songs, Kept is added and Gone is left out because its file isn't there.
            Assert.True(await ProgramRig.Until(() => on.Says("Added 1 song to Bob's list - they've been added to the end of the rotation. 1 song was left out because its file can't be read")));
            var inRotation = Assert.Single(await rig.Get<RotationService>().ListQueueAsync());
            // Kept goes into the rotation with the key it was saved with, 2.
            Assert.Equal(("Bob", "Kept", 2), (inRotation.SingerName, Assert.Single(inRotation.Songs).SongName, inRotation.Songs[0].KeyChange));
            // Both saved singers go into the backup file.
            Assert.Equal(2, await rig.Get<SingerBackup>().ExportAsync(backup, "DallaTia"));
            on.Window.Close();
        });

        // On another computer the backup brings both singers, and Anne's venue.
        using var there = new ProgramRig();
        // A second rig, with its own database, takes in the backup.
        await there.Get<SingerBackup>().ImportAsync(await SingerBackup.ReadAsync(backup));
        await Ui.Await(async () =>
        {
            var on = new OnScreen(there.Get<IEnumerable<IScreen>>().OfType<SingersScreen>().Single().View);
            Assert.True(await ProgramRig.Until(() => Names(on.Grids[0]).SequenceEqual(["Anne", "Bob"])));
            Assert.Equal(["The Pub"], (await there.Get<VenueService>().GetVenuesAsync()).Select(v => v.Name));
            on.Window.Close();
        });
    }

    [Fact]
    public async Task A_name_already_saved_is_refused_for_a_new_singer_or_an_edit_and_a_set_list_stays_out_of_the_rotation()
    {
        using var rig = new ProgramRig();
        var singers = rig.Get<SingerService>();
        await singers.AddAsync("Ann");
        await singers.AddAsync("Bob");
        await singers.AddAsync("Friday", setList: true);
        await Ui.Await(async () =>
        {
            var screen = rig.Get<IEnumerable<IScreen>>().OfType<SingersScreen>().Single();
            var on = new OnScreen(screen.View);
            var list = on.Grids[0];
            // Three are saved, but Friday is a set list, so the list shows only the two singers.
            Assert.True(await ProgramRig.Until(() => Names(list).Count == 2));

            Choose(Item(((MenuFlyout)on.Find<Button>("New...").Flyout!).ItemsSource, "New Singer or Set List...")!);
            await on.AnswerAsync("OK", "bob");
            // bob clashes with Bob; the message repeats the name as typed.
            Assert.Contains("There's already a singer or set list called bob.", await on.AnswerAsync("OK"));
            list.SelectedIndex = 0;
            // Selecting a row turns the button on; that is waited for before the menu is used.
            Assert.True(await ProgramRig.Until(() => on.Find<Button>("Add with All Songs").IsEnabled));
            Choose(Item(list.ContextMenu!.ItemsSource, "Edit...")!);
            await on.AnswerAsync("OK", "Friday");
            // Renaming Ann to Friday clashes with the set list.
            Assert.Contains("There's already a singer or set list called Friday.", await on.AnswerAsync("OK"));
            // Neither refused name got in.
            Assert.Equal(["Ann", "Bob"], Names(list));

            on.Find<CheckBox>("Set lists").IsChecked = true;
            // With Set lists ticked, the list shows Friday alone.
            Assert.True(await ProgramRig.Until(() => Names(list).SequenceEqual(["Friday"])));
            await on.DoubleClickAsync(list);
            // Double-clicking a set list gives its message and puts nothing in the rotation.
            Assert.True(await ProgramRig.Until(() => on.Says(SingerService.SetListNotInRotation("Friday"))));
            Assert.Empty(await rig.Get<RotationService>().ListQueueAsync());
            on.Window.Close();
        });
    }
}
