/*
 * Drives the rotation screen in a headless window the way a user would. OnScreen puts a screen's
 * view in a shown window and finds controls by button text or the start of a tooltip. It clicks
 * buttons, picks context-menu items and answers the modal dialogs the screen opens, polling with
 * ProgramRig.Until for changes that come through the dispatcher. Each test builds a fresh
 * ProgramRig, then starts the engine and shows the screen inside Ui.Await. It then checks the
 * grids and also what the services, settings and database hold afterwards. The tests that play
 * songs stop the engine at the end.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DallaTia.Desktop.Engine;
using DallaTia.Desktop.Screens;
using DallaTia.Models;
using DallaTia.Playback;
using DallaTia.Rotation;
using DallaTia.Settings;
using DallaTia.Singers;
using DallaTia.Tests.Engine;
using DallaTia.Tests.Program;
using Microsoft.EntityFrameworkCore;
using static DallaTia.Tests.Screens.OnScreen;

namespace DallaTia.Tests.Screens;

/// <summary>A screen's view in a window of its own, as the main window shows it, and the modal
/// dialogs it opens, answered as the host answers them. Used on the UI thread.</summary>
public sealed class OnScreen
{
    public Window Window { get; }

    public OnScreen(Control view)
    {
        // The view goes in as the window's content and the window is shown, so the view gets laid
        // out; DialogAsync looks for the dialogs it opens among this window's OwnedWindows.
        Window = new Window { Width = 1400, Height = 900, Content = view };
        Window.Show();
    }

    /// <summary>A control by its words: a button's text, or the start of its tooltip.</summary>
    public T Find<T>(string words) where T : Control => Find<T>(Window, words);

    /// <summary>
    /// The logical tree is searched in order and the first match wins; First throws when nothing
    /// matches, so a control gone from the screen fails the test right there. Text must match
    /// whole, a tooltip only at its start: "Key +" finds a button whose tip begins with those
    /// words. The &amp;&amp; binds before the ||, so either test alone is enough.
    /// </summary>
    public static T Find<T>(Control within, string words) where T : Control =>
        within.GetLogicalDescendants().OfType<T>().First(c =>
            c is ContentControl { Content: string text } && text == words || ToolTip.GetTip(c) is string tip && tip.StartsWith(words));

    /// <summary>
    /// Listed in logical-tree order; the rotation tests take index 0 as the singers and index 1 as
    /// the songs.
    /// </summary>
    public List<DataGrid> Grids => Window.GetLogicalDescendants().OfType<DataGrid>().ToList();

    /// <summary>
    /// A grid with no ItemsSource, or one that isn't enumerable, gives an empty list; items of
    /// other types are dropped.
    /// </summary>
    public static List<T> Rows<T>(DataGrid grid) => (grid.ItemsSource as IEnumerable)?.OfType<T>().ToList() ?? [];

    /// <summary>Whether any words on screen, a status line say, begin with these.</summary>
    public bool Says(string words) => Window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith(words) == true);

    /// <summary>A double click on the middle of a grid's first row, as the mouse gives it.</summary>
    public async Task DoubleClickAsync(DataGrid grid)
    {
        // Looked up afresh on each poll, since rows only exist once the grid has laid them out;
        // rows that aren't visible are passed over.
        DataGridRow? Row() => grid.GetVisualDescendants().OfType<DataGridRow>().FirstOrDefault(r => r.IsVisible);
        Assert.True(await ProgramRig.Until(() => Row() is not null));
        var row = Row()!;
        // The middle of the row, turned from the row's own coordinates into the window's, which is
        // where MouseDown and MouseUp take their point.
        var at = row.TranslatePoint(new Point(row.Bounds.Width / 2, row.Bounds.Height / 2), Window)!.Value;
        // Two presses and releases at one point, with no wait between them, come through as a
        // double click.
        for (var i = 0; i < 2; i++)
        {
            Window.MouseDown(at, MouseButton.Left);
            Window.MouseUp(at, MouseButton.Left);
        }
    }

    /// <summary>
    /// Raises the routed Click event on the button itself, with no pointer input, so the button's
    /// Click handlers run at once.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>A menu item of a control's context menu (or a submenu of it), as headed.</summary>
    public static MenuItem? Item(IEnumerable? items, string header) =>
        items?.OfType<MenuItem>().Select(item => item.Header as string == header ? item : Item(item.ItemsSource, header)).FirstOrDefault(found => found is not null);

    /// <summary>
    /// Raises the item's Click event as if it were picked, without the context menu being opened.
    /// </summary>
    public static void Choose(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>The dialog the screen opened, once it's open.</summary>
    public async Task<Window> DialogAsync()
    {
        // Until polls; the message names the failure when no owned window turns up. The last owned
        // window is taken as the newest.
        Assert.True(await ProgramRig.Until(() => Window.OwnedWindows.Count > 0), "No dialog opened");
        return Window.OwnedWindows[^1];
    }

    /// <summary>Types into the dialog's boxes, in order, and presses one of its buttons; gives the words it showed.</summary>
    public async Task<string> AnswerAsync(string button, params string[] typed)
    {
        var dialog = await DialogAsync();
        // Read before anything is typed or pressed, both to hand back and to show if the dialog
        // fails to close.
        var words = string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        // Zip pairs boxes and texts in order and stops at the shorter: extra boxes keep their text
        // and extra texts are dropped; the queue tests pass an empty string to leave the first box
        // blank and reach the singer box.
        foreach (var (box, text) in dialog.GetLogicalDescendants().OfType<TextBox>().Zip(typed))
            box.Text = text;
        // A box's TextChanged comes through the dispatcher, and may turn the button on.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        Click(Find<Button>(dialog, button));
        // The dialog must leave OwnedWindows, that is, close; if it stays open, say on a refused
        // answer, the assertion fails and shows the dialog's words.
        Assert.True(await ProgramRig.Until(() => !Window.OwnedWindows.Contains(dialog)), words);
        return words;
    }
}

/// <summary>
/// Tests in the ProgramRig collection run one after another, never alongside each other.
/// </summary>
[Collection(nameof(ProgramRig))]
public sealed class RotationScreenTests
{
    /// <summary>A song in the catalog, its file a second's tone.</summary>
    internal static CatalogSong Song(ProgramRig rig, string title) => new()
    {
        SongName = title, ArtistName = "Tester", FilePath = Tone.Wav(Path.Combine(rig.Scratch.Folder, title + ".wav"), before: 0, after: 0),
    };

    /// <summary>The screen shown, on a started engine, with what it says in the status bar.</summary>
    private static (RotationScreen Screen, OnScreen On, List<string> Said) Show(ProgramRig rig)
    {
        // Started here for every test; the ones that play songs stop it at the end.
        rig.Get<IDesktopEngine>().Initialize();
        var screen = rig.Get<RotationScreen>();
        var said = new List<string>();
        // Subscribed before the view goes into a window, so nothing said from then on is missed.
        screen.StatusMessage += (_, text) => said.Add(text);
        return (screen, new OnScreen(screen.View), said);
    }

    private static List<RotationScreen.SingerRow> Singers(DataGrid grid) => Rows<RotationScreen.SingerRow>(grid);

    private static List<RotationScreen.SongRow> Songs(DataGrid grid) => Rows<RotationScreen.SongRow>(grid);

    /// <summary>
    /// Song names in row order, joined by spaces: after the move below, "Second First".
    /// </summary>
    private static string Titles(DataGrid grid) => string.Join(" ", Songs(grid).Select(r => r.Song));

    [Fact]
    public async Task A_night_in_the_rotation_adds_moves_keys_plays_the_next_singer_into_history_and_clears()
    {
        using var rig = new ProgramRig();
        await Ui.Await(async () =>
        {
            var (screen, on, _) = Show(rig);
            // The singers grid comes first in the logical tree, the songs grid second.
            var (singers, songs) = (on.Grids[0], on.Grids[1]);
            foreach (var name in new[] { "Ann", "Bob" })
            {
                // Each singer comes through the add dialog, the name typed into its first box.
                Click(on.Find<Button>("Add a singer to the rotation"));
                await on.AnswerAsync("Add to Rotation", name);
            }
            Assert.True(await ProgramRig.Until(() => Singers(singers).Count == 2));
            // Ann is selected so that both songs are added for her.
            singers.SelectedIndex = 0;
            await screen.AddSongAsync(Song(rig, "First"));
            await screen.AddSongAsync(Song(rig, "Second"));

            // The moved song stays selected through the reload and the layout pass after it (which a
            // headless window only gets when asked), and so does a song whose key changes.
            songs.SelectedIndex = 0;
            // First, at row 0, goes below Second.
            Click(on.Find<Button>("Move song down"));
            Assert.True(await ProgramRig.Until(() => Titles(songs) == "Second First"));
            // Both presses act on First, now row 1, taking its key from none to +1 to +2; they
            // only reach it if the selection followed it down.
            foreach (var key in new[] { "+1", "+2" })
            {
                on.Window.UpdateLayout();
                Click(on.Find<Button>("Key +"));
                Assert.True(await ProgramRig.Until(() => Songs(songs)[1].Key == key));
            }
            on.Window.UpdateLayout();
            // Second's key is untouched and the selection is still on row 1.
            Assert.Equal(("", 1), (Songs(songs)[0].Key, songs.SelectedIndex));

            // Ann's selected song plays: next up moves on to Bob, and once it's sung it's in her history.
            screen.PlaySelected();
            // The row with next-up text is Bob's once Ann's song has started.
            Assert.True(await ProgramRig.Until(() => Singers(singers).Find(r => r.NextUp != "")?.Singer == "Bob"));
            // Ann's list goes from two songs to one once First is sung.
            Assert.True(await ProgramRig.Until(() => Singers(singers)[0].Performer.Songs.Count == 1));
            await using (var db = rig.Scratch.CreateDbContext())
            {
                // SingleAsync fails unless exactly one history row has a SungAt time.
                var sung = await db.SingerHistory.SingleAsync(h => h.SungAt != null);
                // The sung row keeps the song and the key it was sung in: First at +2.
                Assert.Equal(("First", 2), (sung.SongName, sung.KeyChange));
            }

            Click(on.Find<Button>("Clear Rotation"));
            // The confirmation counts what's left: two singers and Second, the one song remaining.
            Assert.Contains("Remove all 2 singers and their 1 song", await on.AnswerAsync("Yes"));
            Assert.True(await ProgramRig.Until(() => Singers(singers).Count == 0));
            // The grid empties while RotationService's singers still number two.
            Assert.Equal(2, (await rig.Get<RotationService>().GetSingersAsync()).Count);
            on.Window.Close();
            rig.Get<IDesktopEngine>().Stop();
        });
    }

    [Fact]
    public async Task The_queue_takes_songs_for_singers_is_saved_as_a_set_list_and_pauses_after_each_song()
    {
        using var rig = new ProgramRig();
        // Turn order is set before the screen is shown, so it starts in queue order.
        rig.Get<UserSettingsStore>().Settings.TurnOrder = TurnOrder.Queue;
        await Ui.Await(async () =>
        {
            var (screen, on, said) = Show(rig);
            var songs = on.Grids[1];
            // Songs can't be added until the screen says so.
            Assert.True(await ProgramRig.Until(() => screen.CanAddSong));
            foreach (var (title, singer) in new[] { ("First", "Ann"), ("Second", "Bob") })
            {
                // Not awaited yet: it waits on the dialog, which AnswerAsync answers with the
                // first box left blank and the singer typed in the second.
                var adding = screen.AddChosenSongAsync(Song(rig, title));
                await on.AnswerAsync("Add to Queue", "", singer);
                await adding;
            }
            // Each song sits in the queue under the singer typed for it.
            Assert.Equal(["Ann", "Bob"], Songs(songs).Select(r => r.Singer));

            Click(on.Find<Button>("Save as Set List"));
            await on.AnswerAsync("Save", "Friday");
            Assert.True(await ProgramRig.Until(() => said.Contains("Saved the queue as the Friday set list (2 songs)")));
            // The set list is the only saved singer marked PlaysThrough, named as typed and
            // holding both songs.
            var friday = (await rig.Get<SingerService>().GetSingersAsync()).Single(s => s.PlaysThrough);
            Assert.Equal(("Friday", 2), (friday.Name, friday.SongCount));

            // Ticked, it's saved; the first song plays and the queue waits for Play before the second.
            on.Find<CheckBox>("Pause after each song").IsChecked = true;
            // A fresh store read from the settings file, so the tick is checked on disk and not
            // just in memory.
            Assert.True(await ProgramRig.Until(() => new UserSettingsStore(Path.Combine(rig.Scratch.Folder, "desktop-settings.json")).Settings.QueuePausesAfterEachSong));
            songs.SelectedIndex = 0;
            screen.PlaySelected();
            Assert.True(await ProgramRig.Until(() => said.Contains("Paused: press Play for the next song in the queue")));
            // First has left the queue, leaving only Second.
            Assert.Equal("Second", Titles(songs));
            // Play after the pause starts Second.
            screen.PlaySelected();
            Assert.True(await ProgramRig.Until(() => rig.Get<IDesktopEngine>().Current?.SongName == "Second"));
            on.Window.Close();
            rig.Get<IDesktopEngine>().Stop();
        });
    }

    [Fact]
    public async Task In_a_run_a_pause_waits_for_play_and_a_silence_counts_down_then_plays_on()
    {
        using var rig = new ProgramRig();
        // Queue order; the three songs are put in through the service, all for Ann, before the
        // screen is shown.
        rig.Get<UserSettingsStore>().Settings.TurnOrder = TurnOrder.Queue;
        var rotation = rig.Get<RotationService>();
        var queue = await rotation.GetQueueAsync();
        foreach (var title in new[] { "First", "Second", "Third" })
            await rotation.AddSongAsync(queue.Id, Song(rig, title), null, 0, new RotationService.QueueSinger("Ann", null));
        await Ui.Await(async () =>
        {
            var (screen, on, said) = Show(rig);
            var engine = rig.Get<IDesktopEngine>();
            var songs = on.Grids[1];
            // The songs grid's context menu items, searched by header for each break.
            var menu = songs.ContextMenu!.ItemsSource;
            Assert.True(await ProgramRig.Until(() => Songs(songs).Count == 3));

            songs.SelectedIndex = 1;
            // A pause goes before the selected song, Second.
            Choose(Item(menu, "Pause (until Play is pressed)")!);
            Assert.True(await ProgramRig.Until(() => Songs(songs)[1].Tip == "A pause before this song, until Play is pressed"));
            songs.SelectedIndex = 2;
            Choose(Item(menu, "Silence...")!);
            (await on.DialogAsync()).GetLogicalDescendants().OfType<NumericUpDown>().Single().Value = 1;
            await on.AnswerAsync("OK");
            // The row shows the silence's length as its icon text and spells it out in its tip.
            Assert.True(await ProgramRig.Until(() => Songs(songs)[2] is { IconText: "0:01", Tip: "0:01 of silence before this song" }));

            songs.SelectedIndex = 0;
            screen.PlaySelected();
            // First plays, then the queue stops at the pause before Second and the engine stands
            // stopped.
            Assert.True(await ProgramRig.Until(() => said.Contains("Paused: press Play to carry on with the queue")));
            Assert.Equal(PlaybackState.Stopped, engine.State);
            screen.PlaySelected();
            // Play carries on with Second; when it ends, the one-second silence counts down, then
            // Third plays with no further press.
            Assert.True(await ProgramRig.Until(() => engine.Current?.SongName == "Second"));
            Assert.True(await ProgramRig.Until(() => said.Contains("Silence: 0:01 to go")));
            Assert.True(await ProgramRig.Until(() => engine.Current?.SongName == "Third"));
            on.Window.Close();
            engine.Stop();
        });
    }

    [Fact]
    public void A_break_shows_its_length_beside_its_icon_and_says_what_it_is()
    {
        // 65 seconds reads 1:05; with hours, 1 h 2 min 5 s reads 1:02:05.
        Assert.Equal(("1:05", "1:02:05"), (BreakMenu.Length(TimeSpan.FromSeconds(65)), BreakMenu.Length(new TimeSpan(1, 2, 5))));
        // Lengths are in milliseconds: 90,000 is 90 s, shown as 1:30. With no length the icon text
        // is empty, for filler and pause alike.
        Assert.Equal(("1:30", "", ""), (BreakMenu.ShortText(Break.Filler, 90_000), BreakMenu.ShortText(Break.Filler, null), BreakMenu.ShortText(Break.Pause, null)));
        Assert.Equal("1:30 of filler music before this song", BreakMenu.ToolTip(Break.Filler, 90_000));
        // Filler with no length lasts until Play is pressed.
        Assert.Equal("Filler music before this song, until Play is pressed", BreakMenu.ToolTip(Break.Filler, null));
        // No break gives no tip.
        Assert.Null(BreakMenu.ToolTip(Break.None, null));
    }

    [Fact]
    public async Task A_one_off_singer_is_renamed_but_not_to_a_name_taken_nor_the_queue_saved_under_a_singers_name()
    {
        using var rig = new ProgramRig();
        var rotation = rig.Get<RotationService>();
        // Ann is a saved singer; Cy is a one-off.
        await rotation.AddPerformerAsync("Ann", oneOff: false);
        await rotation.AddPerformerAsync("Cy", oneOff: true);
        await Ui.Await(async () =>
        {
            var (screen, on, _) = Show(rig);
            var singers = on.Grids[0];
            Assert.True(await ProgramRig.Until(() => Singers(singers).Count == 2));
            // Row 1 is Cy.
            singers.SelectedIndex = 1;
            var rename = Item(singers.ContextMenu!.ItemsSource, "Rename...")!;
            Choose(rename);
            // The rename dialog says Cy is a one-off; ANN, differing from Ann only in case, then
            // clashes and a second dialog says so.
            Assert.Contains("They're a one-off singer", await on.AnswerAsync("OK", "ANN"));
            Assert.Contains("There is already a singer with that name.", await on.AnswerAsync("OK"));
            // Waits until the screen takes songs again before renaming a second time.
            Assert.True(await ProgramRig.Until(() => screen.CanAddSong));
            Choose(rename);
            await on.AnswerAsync("OK", "Cyd");
            // Cy's row now reads Cyd.
            Assert.True(await ProgramRig.Until(() => Singers(singers)[1].Singer == "Cyd"));

            // Switched to the queue, its songs aren't saved as a set list under a saved singer's name.
            var settings = rig.Get<UserSettingsStore>();
            settings.Settings.TurnOrder = TurnOrder.Queue;
            settings.Save();
            // The saved change switches the open screen to the queue.
            Assert.True(await ProgramRig.Until(() => screen.NavigationText == "Queue" && screen.CanAddSong));
            var adding = screen.AddChosenSongAsync(Song(rig, "First"));
            // Bob is typed as the singer for First.
            await on.AnswerAsync("Add to Queue", "", "Bob");
            await adding;
            Click(on.Find<Button>("Save as Set List"));
            await on.AnswerAsync("Save", "ann");
            // Lowercase ann is taken as Ann's name, so the save is refused and an OK dialog says
            // why.
            Assert.Contains("Ann is a singer, not a set list", await on.AnswerAsync("OK"));
            // No set list was made.
            Assert.DoesNotContain(await rig.Get<SingerService>().GetSingersAsync(), s => s.PlaysThrough);
            on.Window.Close();
        });
    }
}
