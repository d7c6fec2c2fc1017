/*
 * Tests the settings screen through the Shown helpers. Each test builds a ProgramRig, shows
 * SettingsScreen in a window and clicks a tab by its words. It then changes a control and checks
 * the settings as saved, through Shown.Saved, or what the screen says. Controls are found in the
 * logical tree by something only they have: a NumericUpDown by its Maximum, a CheckBox by its
 * text, a ComboBox by a choice among its items. The licence tests share ActivateAsync, pointed at
 * SiteStandIn's Url or given no site at all.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using DallaTia.Desktop;
using DallaTia.Desktop.Screens;
using DallaTia.Settings;
using DallaTia.Singers;
using DallaTia.Tests.Program;
using DallaTia.Tests.Requests;

namespace DallaTia.Tests.Screens;

/// <summary>
/// SiteStandIn is made once for the class; only the refused-key test hands its Url to the rig.
/// </summary>
[Collection(nameof(ProgramRig))]
public class SettingsScreenTests(SiteStandIn site) : IClassFixture<SiteStandIn>
{
    [Fact]
    public async Task A_change_is_saved_at_once_and_what_hangs_on_it_is_offered()
    {
        using var rig = new ProgramRig();

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<SettingsScreen>(rig);
            await Shown.Click(screen.View, "Playback");
            // The fade length box is the only NumericUpDown with a maximum of 10.
            var fade = screen.View.GetLogicalDescendants().OfType<NumericUpDown>().Single(box => box.Maximum == 10);
            Assert.True(fade.IsEnabled);
            Check(screen, "Fade the song out when Stop is pressed, instead of cutting it off").IsChecked = false;

            // Saved as soon as the box is unticked, with no save button pressed.
            Assert.False(Shown.Saved(rig).FadeOutOnStop);
            // The fade box turns off after the tick rather than at once, so it's polled for.
            Assert.True(await ProgramRig.Until(() => !fade.IsEnabled));
            Shown.Close(rig, window);
        });
    }

    [Fact]
    public async Task A_font_size_chosen_rescales_the_program_even_when_the_first_change_is_back_to_9pt()
    {
        using var rig = new ProgramRig();
        rig.Get<UserSettingsStore>().Settings.FontSize = 12;

        await Ui.Await(async () =>
        {
            // Made from the saved font as the program starts, as the program's App is made with it.
            rig.Get<FontScaler>();
            var (screen, window) = Shown.Screen<SettingsScreen>(rig);
            // A 12 pt font scales everything by 12/9, about 1.333.
            Assert.Equal(12 / 9.0, FontScaler.CurrentScale, 3);
            // The font size box is the one with a maximum of 28.
            screen.View.GetLogicalDescendants().OfType<NumericUpDown>().Single(box => box.Maximum == 28).Value = 9;
            Assert.Equal(9, Shown.Saved(rig).FontSize);
            // 9 over 9 brings the scale back to 1.
            Assert.True(await ProgramRig.Until(() => FontScaler.CurrentScale == 1));
            Shown.Close(rig, window);
        });
    }

    [Fact]
    public async Task Each_drop_down_choice_is_saved_as_the_setting_in_its_place()
    {
        using var rig = new ProgramRig();
        // The application's theme is kept here and put back at the end, as the theme choices below
        // act on the one application every test shares.
        var variant = await Ui.Run(() => Application.Current!.RequestedThemeVariant);

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<SettingsScreen>(rig);
            // The system's own theme comes first, before the two the enum also lists in that order.
            await Shown.Click(screen.View, "General");
            // Each choice is set by its words, and the drop-down holding them is found by them
            // too.
            Choose(screen, "Light");
            Assert.Equal(AppTheme.Light, Shown.Saved(rig).Theme);
            Choose(screen, "Dark");
            Choose(screen, "A queue of songs");
            await Shown.Click(screen.View, "Lyrics Screen");
            Choose(screen, "Bottom left corner");
            var saved = Shown.Saved(rig);
            Assert.Equal((AppTheme.Dark, TurnOrder.Queue, QrCodeCorner.BottomLeft), (saved.Theme, saved.TurnOrder, saved.LyricsScreenQrCodeCorner));

            // A setting saved elsewhere shows in its own place in the drop-down.
            var store = rig.Get<UserSettingsStore>();
            store.Settings.LyricsScreenQrCodeCorner = QrCodeCorner.TopLeft;
            store.Save();
            // Saving the store elsewhere moves the corner drop-down to Top left corner without the
            // screen being touched.
            Assert.True(await ProgramRig.Until(() => DropDown(screen, "Top left corner").SelectedItem as string == "Top left corner"));
            Shown.Close(rig, window);
        });
        await Ui.Run(() => Application.Current!.RequestedThemeVariant = variant);
    }

    [Fact]
    public async Task The_licence_tab_refuses_a_key_the_site_does_not_know()
    {
        // Given SiteStandIn's Url, whose site refuses this key.
        using var rig = new ProgramRig(site.Url.ToString());
        Assert.True(await ActivateAsync(rig, "That isn't a licence key we know."));
        // A refused key is not saved.
        Assert.Null(Shown.Saved(rig).LicenseKey);
    }

    [Fact]
    public async Task The_licence_tab_says_when_it_could_not_reach_the_site()
    {
        // No site Url is given, so the site can't be reached.
        using var rig = new ProgramRig();
        Assert.True(await ActivateAsync(rig, "Couldn't reach the DallaTia web site."));
    }

    [Fact]
    public async Task A_venue_added_stays_selected_after_the_venues_reload()
    {
        using var rig = new ProgramRig();
        // Anchor is in place before the screen is shown.
        await rig.Get<VenueService>().AddAsync("Anchor");

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<SettingsScreen>(rig);
            await Shown.Click(screen.View, "Venues");
            // Venues are turned on, which brings up the venues panel and its list.
            Check(screen, "Use venues: say which venue tonight's show is at, and list each venue's singers").IsChecked = true;
            var venues = screen.View.GetLogicalDescendants().OfType<VenuesPanel>().Single().GetLogicalDescendants().OfType<ListBox>().Single();
            Assert.True(await ProgramRig.Until(() => venues.SelectedItem?.ToString() == "Anchor"));
            // Once after Add, and once more on the change the panel announces.
            var loads = 0;
            venues.PropertyChanged += (_, e) => loads += e.Property == ItemsControl.ItemsSourceProperty ? 1 : 0;

            await Shown.Click(screen.View, "Add...");
            var dialog = await Shown.Dialog(window);
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Zebra Bar";
            await Shown.Click(dialog, "OK");
            // Until polls for the second reload before the list is checked.
            Assert.True(await ProgramRig.Until(() => loads == 2));
            Assert.Equal(["Anchor", "Zebra Bar"], venues.Items.Select(venue => venue!.ToString()));
            Assert.Equal("Zebra Bar", venues.SelectedItem?.ToString());
            Shown.Close(rig, window);
        });
    }

    /// <summary>
    /// Shows the screen, types a key on the Licence tab and presses Activate. It closes the window
    /// before handing back whether the expected answer showed, so a failed assertion still leaves
    /// no window open.
    /// </summary>
    private static Task<bool> ActivateAsync(ProgramRig rig, string answer) => Ui.Await(async () =>
    {
        var (screen, window) = Shown.Screen<SettingsScreen>(rig);
        await Shown.Click(screen.View, "Licence");
        // The key box is known by the start of its placeholder; the key is typed with spaces on
        // either side.
        screen.View.GetLogicalDescendants().OfType<TextBox>().Single(box => box.PlaceholderText?.StartsWith("EKJ-") == true).Text = " KEY-9 ";
        await Shown.Click(screen.View, "Activate");
        var said = await ProgramRig.Until(() => Shown.Says(screen.View, answer));
        Shown.Close(rig, window);
        return said;
    });

    /// <summary>
    /// The box whose content is a TextBlock with exactly this text; Single throws when there is
    /// none or more than one.
    /// </summary>
    private static CheckBox Check(SettingsScreen screen, string text) =>
        screen.View.GetLogicalDescendants().OfType<CheckBox>().Single(box => box.Content is TextBlock { Text: var content } && content == text);

    /// <summary>
    /// The only drop-down listing this choice, so the choices looked for must differ between
    /// drop-downs on the screen.
    /// </summary>
    private static ComboBox DropDown(SettingsScreen screen, string choice) =>
        screen.View.GetLogicalDescendants().OfType<ComboBox>().Single(box => box.Items.Contains(choice));

    private static void Choose(SettingsScreen screen, string choice) => DropDown(screen, choice).SelectedItem = choice;
}
