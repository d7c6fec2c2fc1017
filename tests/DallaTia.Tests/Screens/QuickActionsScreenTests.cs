/*
 * Tests the quick actions screen headlessly with short tone files. A sound is assigned to a button
 * through Picker, is played and stopped by clicking that button, and a ticker message is sent to
 * the LyricsWindow's ticker. Results are read from the button's face, from the settings reread
 * from disk, from SoundEffectsPlayer.Playing, and from the ticker control.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using DallaTia.Desktop.Player;
using DallaTia.Desktop.Screens;
using DallaTia.Music;
using DallaTia.Tests.Engine;
using DallaTia.Tests.Program;

namespace DallaTia.Tests.Screens;

[Collection(nameof(ProgramRig))]
public class QuickActionsScreenTests
{
    [Fact]
    public async Task A_sound_chosen_for_a_button_plays_counting_down_and_stops_on_a_second_click()
    {
        using var rig = new ProgramRig();
        // The tone is written with nothing before it and nothing after it.
        var horn = Tone.Wav(Path.Combine(rig.Scratch.Folder, "Horn.wav"), before: 0, tone: 3, after: 0);

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<QuickActionsScreen>(rig);
            var button = Shown.Button(screen.View, "Choose Sound...");
            Picker.Choose(horn);
            await Shown.Click(button);
            // The button's face shows the file name without its extension.
            Assert.True(await ProgramRig.Until(() => Shown.Says(button, "Horn")));
            Assert.Equal(horn, Assert.Single(Shown.Saved(rig).SoundEffects).FilePath);

            // Started, its time left shows; only the screen's timer brings it down while it plays.
            await Shown.Click(button);
            // The prefix "Horn (0:0" matches any time left from 0:00 to 0:09, so it only shows
            // that a countdown appeared.
            Assert.True(await ProgramRig.Until(() => Shown.Says(button, "Horn (0:0")));
            Assert.True(await ProgramRig.Until(() => Shown.Says(button, "Horn (0:01)")));

            var effects = rig.Get<SoundEffectsPlayer>();
            // A second click on a playing button stops it, and its face goes back to the bare
            // name.
            await Shown.Click(button);
            Assert.Null(effects.Playing);
            Assert.True(Shown.Says(button, "Horn"));
            Shown.Close(rig, window);
        });
    }

    [Fact]
    public async Task A_sound_whose_file_is_gone_says_so_on_the_screen()
    {
        using var rig = new ProgramRig();
        var horn = Tone.Wav(Path.Combine(rig.Scratch.Folder, "Horn.wav"));

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<QuickActionsScreen>(rig);
            Picker.Choose(horn);
            await Shown.Click(screen.View, "Choose Sound...");
            // The file is deleted after it has been assigned, so the saved path points at nothing
            // when it is played.
            File.Delete(horn);
            await Shown.Click(screen.View, "Horn");
            Assert.True(await ProgramRig.Until(() => Shown.Says(screen.View, "Horn.wav can't be played (")));
            Assert.Null(rig.Get<SoundEffectsPlayer>().Playing);
            Shown.Close(rig, window);
        });
    }

    [Fact]
    public async Task A_ticker_message_reaches_the_lyrics_screen_and_is_remembered_newest_first_until_cleared()
    {
        using var rig = new ProgramRig();

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<QuickActionsScreen>(rig);
            var ticker = rig.Get<LyricsWindow>().GetLogicalDescendants().OfType<LyricsTicker>().Single();
            var message = screen.View.GetLogicalDescendants().OfType<ComboBox>().Single();
            // The third message repeats the first, and the second is surrounded by spaces, so the
            // recent list is trimmed, holds no duplicates, and has the newest first.
            foreach (var text in new[] { "Happy hour till 9", " Last orders ", "Happy hour till 9" })
            {
                message.Text = text;
                await Shown.Click(screen.View, "Show");
            }
            // The ticker shows the message sent last.
            Assert.True(await ProgramRig.Until(() => ticker is { IsVisible: true, Text: "Happy hour till 9" }));
            var saved = Shown.Saved(rig);
            Assert.True(saved.LyricsScreenShowsTicker);
            Assert.Equal(["Happy hour till 9", "Last orders"], saved.RecentTickerMessages);
            // The ComboBox's drop-down lists the same recent messages that were saved.
            Assert.Equal(saved.RecentTickerMessages, message.ItemsSource);

            await Shown.Click(screen.View, "Clear");
            Assert.True(await ProgramRig.Until(() => !ticker.IsVisible));
            Assert.Null(Shown.Saved(rig).LyricsScreenTickerMessage);
            // After Clear, the Show button is disabled.
            Assert.False(Shown.Button(screen.View, "Show").IsEnabled);
            Shown.Close(rig, window);
        });
    }
}
