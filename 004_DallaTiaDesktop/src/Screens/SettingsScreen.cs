/*
 * Builds the Settings screen as a strip of tab buttons over one page area, fills every control
 * from the stored user settings, and writes each user edit straight back to the settings through a
 * shared Change path that also saves the file. A _showing flag keeps the two directions apart:
 * ShowSettings raises it while it sets controls, so the change handlers that fire in response
 * return without saving. Settings, lyrics-window and attach events call ShowSettings to redraw.
 * The lyrics-window toggles act on that window directly. The Foot Pedal tab has its own path:
 * Learn hands a callback to the MIDI pedal, which rewrites the pedal assignments, saves and
 * redraws the rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DallaTia.Desktop.Player;
using DallaTia.Desktop.Updates;
using DallaTia.Licensing;
using DallaTia.Playback;
using DallaTia.Settings;
using DallaTia.Singers;
using System.IO;

namespace DallaTia.Desktop.Screens;

/// <summary>The Settings screen: the app's options in tabs, each saved as soon as it changes.</summary>
public sealed class SettingsScreen : IScreen
{
    /// <summary>Holds the screen on its Licence tab while the trial is over.</summary>
    /// <param name="trialOver">Whether the trial has ended.</param>
    public void KeepToLicence(bool trialOver)
    {
        // Returns early when the hold is already in the requested state, so a repeated call does
        // not pull the user off the tab they have open.
        if (trialOver == _keptToLicence)
            return;

        _keptToLicence = trialOver;
        // Taking hold jumps to the Licence page. Letting go always returns to the first tab
        // (General), not to the tab that was open before.
        _page.Content = trialOver ? _licenceTab : _tabs[0].Page;
        // Redraws the tab buttons so the highlight and the enabled state follow the new hold.
        ShowTabs();
    }

    public string NavigationText => "Settings";
    public Control View { get; }

    /// <summary>
    /// These are the services passed in: the store whose Settings object every handler edits and
    /// saves, the player that lists audio outputs, the colour schemes, the lyrics window and the
    /// MIDI pedal.
    /// </summary>
    private readonly UserSettingsStore _settings;
    private readonly ISongPlayer _player;
    private readonly ColorSchemes _schemes;
    private readonly LyricsWindow _lyricsScreen;
    private readonly MidiPedal _pedal;

    /// <summary>Whether the controls are being filled in from the settings - setting them must not write the file back.</summary>
    private bool _showing;

    /// <summary>
    /// ShowSettings fills each control below. Where a control edits a setting, WireUp connects it
    /// to that setting.
    /// </summary>
    private readonly ComboBox _theme;
    private readonly NumericUpDown _fontSize;
    private readonly ComboBox _turnOrder, _singerDoubleClick;
    private readonly CheckBox _showAllSongs;
    private readonly TextBlock _fillerOutputLabel;
    private readonly ComboBox _karaokeOutput, _fillerOutput;
    private readonly CheckBox _fadeOutOnStop;
    private readonly TextBlock _stopFadeLabel;
    private readonly NumericUpDown _stopFade;
    private readonly CheckBox _removeSongWhenPlayed, _waitForFiller, _levelSongs;
    private readonly CheckBox _findSilence, _keepSilence, _fillerSilence, _separatePause, _seekBar;
    private readonly CheckBox _lyricsScreenOpen, _lyricsOnTop;
    private readonly ComboBox _betweenSongs;
    private readonly Button _picture;
    private readonly ComboBox _duringSongs, _countdown, _lyricsPreview;
    private readonly Control _qrCodeSection;
    private readonly CheckBox _lyricsQrCode;
    private readonly TextBlock _qrCodeCornerLabel;
    private readonly ComboBox _qrCodeCorner;
    private readonly CheckBox _qrCodeHiddenWhilePlaying, _hideMusic, _hideRequests, _hideQuickActions, _hideEqualizer, _hideHelp;
    private readonly CheckBox _useVenues;
    private readonly VenuesPanel _venuesPanel;
    private readonly WrapPanel _tabStrip;
    private readonly ContentControl _page;
    /// <summary>
    /// Pairs every tab's button with its page (the ScrollViewer AddTab returns), in the order the
    /// tabs were added. ShowTabs compares these pages by reference with what _page shows, and
    /// _tabs[0] is the General page.
    /// </summary>
    private readonly List<(Button Button, Control Page)> _tabs = new();
    private readonly Control _licenceTab;

    /// <summary>Whether <see cref="KeepToLicence"/> holds the screen on the Licence tab - so <see cref="ShowTabs"/> can redraw the tabs without letting go.</summary>
    private bool _keptToLicence;

    /// <summary>The Pedal tab's controls - the connected devices, and each action's value, Learn and Clear.</summary>
    private readonly TextBlock _pedalDevice = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// PedalSection fills this once, with one entry per action in PedalActions. ShowPedal then
    /// rewrites these controls in place.
    /// </summary>
    private readonly Dictionary<PedalAction, (TextBlock Control, Button Learn, Button Clear)> _pedalRows = new();

    /// <summary>The one action being learned - another Learn button is ignored until it finishes, so two can't race.</summary>
    private PedalAction? _learningAction;

    /// <summary>
    /// Order matters here. Every control is created before the layout, and the tabs exist before
    /// _page gets its first page. WireUp attaches the handlers before ShowSettings first fills the
    /// controls, relying on the _showing guard so that filling saves nothing.
    /// </summary>
    public SettingsScreen(UserSettingsStore settings, ISongPlayer player, ColorSchemes schemes, LyricsWindow lyricsScreen,
        VenueService venues, AppEvents events, LicenseService license, TrialService trial, IAppUpdates updates,
        MidiPedal pedal)
    {
        // The order of choices in each drop-down must match the numeric values of its enum. The
        // handlers cast SelectedIndex straight to the enum, and ShowSettings sets SelectedIndex
        // from the enum's value.
        _theme = DropDown(OperatingSystem.IsMacOS() ? "Same as the Mac" : "Same as Windows", "Light", "Dark");
        // The range 8 to 28 matches the clamp ShowSettings applies before it displays a stored
        // size.
        _fontSize = new NumericUpDown { Minimum = 8, Maximum = 28, Increment = 1, FormatString = "0", Width = 120 };
        _turnOrder = DropDown("A rotation", "A queue of songs");
        _singerDoubleClick = DropDown("Adds them to the rotation", "Adds them with all their songs");
        _showAllSongs = Check("Show all songs when the search box is empty");
        _fillerOutputLabel = Label("Filler music plays through:");
        _karaokeOutput = new ComboBox { Width = 300 };
        _fillerOutput = new ComboBox { Width = 300 };
        _fadeOutOnStop = Check("Fade the song out when Stop is pressed, instead of cutting it off");
        _stopFadeLabel = Label("Length of the fade (seconds):");
        // The range of 1 to 10 seconds matches ShowSettings' clamp for the stored fade length.
        _stopFade = new NumericUpDown { Minimum = 1, Maximum = 10, Increment = 1, FormatString = "0", Width = 120 };
        _removeSongWhenPlayed = Check("Remove a song from the singer's list as soon as it starts playing");
        _waitForFiller = Check("Wait for the filler music to fade out before a song starts");
        _levelSongs = Check("Even out the karaoke songs' volumes, so each plays about as loud as the others (experimental)");
        _findSilence = Check("Find the silence at the start and end of a song when it's added to the rotation or queue");
        _keepSilence = Check("Keep 1 second of silence at the start of a song");
        _fillerSilence = Check("Skip the silence at the start and end of filler songs (it's found when they're added)");
        _separatePause = Check("Separate Play and Pause buttons (Restart, Play, Pause, Stop), instead of Play turning into Pause");
        _seekBar = Check("Drag the progress bar to seek through the playing song");
        _lyricsScreenOpen = Check($"Show the lyrics screen ({(OperatingSystem.IsMacOS() ? "Cmd+L" : "Ctrl+L")})");
        _lyricsOnTop = Check("Keep the lyrics screen on top of other windows");
        _betweenSongs = DropDown("Stays black", "Shows my picture", "Hides");
        _picture = new Button { Content = "Choose Picture..." };
        _duringSongs = DropDown("Shows the lyrics", "Shows my picture");
        _countdown = DropDown("On the lyrics screen", "On the preview", "On both");
        _lyricsPreview = DropDown("Beside the singers", "Beside the song search", "Hidden");
        _lyricsQrCode = Check("Show the song requests QR code on the lyrics screen");
        _qrCodeCornerLabel = Label("Put it in the:");
        _qrCodeCorner = DropDown("Top right corner", "Top left corner", "Bottom right corner", "Bottom left corner");
        _qrCodeHiddenWhilePlaying = Check("Hide it while a song plays, showing it only between songs");
        _hideMusic = Check("Hide the filler music: its controls, the Filler screen, and Add to Filler");
        _hideRequests = Check("Hide song requests: the Requests screen and the QR code on the lyrics screen");
        _hideQuickActions = Check("Hide Quick Actions: the Quick Actions screen");
        _hideEqualizer = Check("Hide the equalizer: the Equalizer screen (songs still play through the equalizer as it's set)");
        _hideHelp = Check("Hide Help: the Help button (F1 still opens the manual)");
        _useVenues = Check("Use venues: say which venue tonight's show is at, and list each venue's singers");
        _tabStrip = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 6, 6, 0) };
        _page = new ContentControl();
        _settings = settings;
        _pedal = pedal;
        _player = player;
        _schemes = schemes;
        _lyricsScreen = lyricsScreen;
        _venuesPanel = new VenuesPanel(venues, events);
        var mainDisplay = new Button { Content = "Bring it to the main display", VerticalAlignment = VerticalAlignment.Center };
        // This button acts on the lyrics window directly and writes no setting.
        mainDisplay.Click += (_, _) => lyricsScreen.BringToMainDisplay();

        // Each Section gets a bold heading as its first child, followed by the given rows,
        // indented.
        var general = Section("General",
            Row("Theme:", _theme),
            Row("Font size:", _fontSize),
            Row("Singers take turns in:", _turnOrder),
            Row("Double-clicking a singer on the Singers & Sets screen:", _singerDoubleClick),
            _showAllSongs);
        var playback = Section("Playback",
            Row("Karaoke songs play through:", _karaokeOutput),
            Row(_fillerOutputLabel, _fillerOutput),
            _fadeOutOnStop,
            Row(_stopFadeLabel, _stopFade),
            _removeSongWhenPlayed,
            _waitForFiller,
            _levelSongs,
            _findSilence,
            _keepSilence,
            _fillerSilence,
            _separatePause,
            _seekBar);
        var lyricsScreen_ = Section("Lyrics screen",
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { _lyricsScreenOpen, mainDisplay } },
            _lyricsOnTop,
            Row("Between songs, the lyrics screen:", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _betweenSongs, _picture } }),
            Row("During songs, the lyrics screen:", _duringSongs),
            Row("Silence countdown and next song:", _countdown),
            Row("Lyrics preview on the Rotation screen:", _lyricsPreview));
        _qrCodeSection = Section("Song requests QR code",
            _lyricsQrCode,
            Row(_qrCodeCornerLabel, _qrCodeCorner),
            _qrCodeHiddenWhilePlaying);
        var features = Section("Features", _hideMusic, _hideRequests, _hideQuickActions, _hideEqualizer, _hideHelp);

        AddTab("General", general);
        AddTab("Playback", playback);
        // The Lyrics Screen tab holds two sections, so both headings stay visible. The QR code
        // section is kept in a field so ShowSettings can hide it as a whole.
        AddTab("Lyrics Screen", lyricsScreen_, _qrCodeSection);
        AddTab("Features", features);
        AddTab("Venues", new StackPanel { Spacing = 8, Children = { _useVenues, _venuesPanel } });
        var pedalSection = PedalSection();
        AddTab("Foot Pedal", pedalSection);
        // AddTab returns the page, which is kept so KeepToLicence and ShowTabs can recognise the
        // Licence tab by reference.
        _licenceTab = AddTab("Licence", new LicensePanel(license, trial, updates));

        // A tab's single section needs no heading of its own.
        foreach (var collapsed in new[] { general, playback, features, pedalSection })
            collapsed.Children[0].IsVisible = false;

        // The screen starts on the General page, and ShowTabs below highlights its button.
        _page.Content = _tabs[0].Page;
        // Row 0 sizes to the tab strip, which may wrap onto several lines, and row 1 gives the
        // page the rest of the height.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Look.Put(grid, _tabStrip, 0, 0);
        Look.Put(grid, _page, 1, 0);
        View = grid;
        ShowTabs();

        WireUp();
        ShowSettings();

        // These three handlers redraw on the UI thread whichever thread raises the event, so the
        // controls follow changes made outside this screen.
        settings.Changed += (_, _) => OnUiThread(ShowSettings);
        lyricsScreen.OpenChanged += (_, _) => OnUiThread(ShowSettings);
        lyricsScreen.AlwaysOnTopChanged += (_, _) => OnUiThread(ShowSettings);
        // Refreshes the controls each time the screen is shown again.
        View.AttachedToVisualTree += (_, _) => ShowSettings();
        // Leaving the screen cancels any pending Learn, so a switch pressed later is not assigned
        // while the tab is out of sight.
        View.DetachedFromVisualTree += (_, _) => StopLearning();

        // The pedal is started here and its devices are shown at once. The Pedal tab is redrawn
        // whenever the device list changes.
        _pedal.Start();
        _pedal.DevicesChanged += (_, _) => ShowPedal();
        ShowPedal();
    }

    /// <summary>Runs the action on the UI thread - at once if already there, otherwise posted.</summary>
    private static void OnUiThread(Action action)
    {
        // CheckAccess is true on the UI thread, where the action runs synchronously. On any other
        // thread the action is queued and runs later.
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Most handlers connect a control to its setting through Change or Toggle, which do nothing
    /// while _showing is set. Handlers that act on something else check _showing themselves.
    /// </summary>
    private void WireUp()
    {
        _theme.SelectionChanged += (_, _) =>
        {
            // This handler checks _showing itself because it does more than Change does: it also
            // re-applies the colour scheme and redraws.
            if (_showing) return;
            Change(s => s.Theme = (AppTheme)_theme.SelectedIndex);
            // FollowTheme is given the running application. When Application.Current is null, the
            // scheme is left alone.
            if (Avalonia.Application.Current is { } app)
                _schemes.FollowTheme(app);
            // Redraws afterwards so every control reflects the stored settings once the scheme has
            // changed.
            ShowSettings();
        };
        // An empty box (Value null) is saved as 9, not as the displayed minimum of 8.
        _fontSize.ValueChanged += (_, _) => Change(s => s.FontSize = (float)(_fontSize.Value ?? 9));
        _turnOrder.SelectionChanged += (_, _) => Change(s => s.TurnOrder = (TurnOrder)_turnOrder.SelectedIndex);
        _singerDoubleClick.SelectionChanged += (_, _) => Change(s => s.SingerDoubleClick = (SingerDoubleClickAction)_singerDoubleClick.SelectedIndex);
        Toggle(_showAllSongs, (s, on) => s.ShowAllSongsWhenSearchEmpty = on);

        // The default-output entry carries a null Output, so choosing it stores null.
        _karaokeOutput.SelectionChanged += (_, _) => Change(s => s.KaraokeOutput = (_karaokeOutput.SelectedItem as OutputChoice)?.Output);
        _fillerOutput.SelectionChanged += (_, _) => Change(s => s.FillerOutput = (_fillerOutput.SelectedItem as OutputChoice)?.Output);
        Toggle(_fadeOutOnStop, (s, on) => s.FadeOutOnStop = on);
        // An empty box saves 1 second.
        _stopFade.ValueChanged += (_, _) => Change(s => s.StopFadeSeconds = (int)(_stopFade.Value ?? 1));
        Toggle(_removeSongWhenPlayed, (s, on) => s.RemoveSongWhenPlayed = on);
        Toggle(_waitForFiller, (s, on) => s.WaitForFillerToFade = on);
        Toggle(_levelSongs, (s, on) => s.LevelSongVolumes = on);
        Toggle(_findSilence, (s, on) => s.FindSilenceWhenAdding = on);
        Toggle(_keepSilence, (s, on) => s.KeepSecondOfSilence = on);
        Toggle(_fillerSilence, (s, on) => s.MusicSkipsSilence = on);
        Toggle(_separatePause, (s, on) => s.SeparatePauseButton = on);
        Toggle(_seekBar, (s, on) => s.DragProgressBarToSeek = on);

        // Both toggles act only on a click: setting IsChecked from a refresh must not open or move the window.
        _lyricsScreenOpen.IsCheckedChanged += (_, _) =>
        {
            if (_showing) return;
            if (_lyricsScreenOpen.IsChecked == true) _lyricsScreen.Open();
            else _lyricsScreen.CloseScreen();
        };
        _lyricsOnTop.IsCheckedChanged += (_, _) =>
        {
            if (!_showing) _lyricsScreen.SetAlwaysOnTop(_lyricsOnTop.IsChecked == true);
        };

        // Choosing "Shows my picture" without a picture asks for one; leaving without one puts the menu back.
        _betweenSongs.SelectionChanged += async (_, _) =>
        {
            if (_showing) return;
            // The choice is read before any await, so the value saved is the one the user picked.
            var value = (LyricsScreenBetweenSongs)_betweenSongs.SelectedIndex;
            // A picture is asked for only when Picture is chosen and no picture is stored. Any
            // other choice, or Picture with a stored picture, is saved straight away.
            if (value == LyricsScreenBetweenSongs.Picture && _settings.Settings.LyricsScreenPicture is null && !await ChoosePictureAsync())
            {
                // When no picture is chosen, the controls are redrawn from the stored settings,
                // which moves the menu back to its previous choice.
                ShowSettings();
                return;
            }
            // When a picture was just chosen, ChoosePictureAsync has already saved it, and this
            // second save records the mode.
            Change(s => s.LyricsScreenBetweenSongs = value);
        };
        _duringSongs.SelectionChanged += async (_, _) =>
        {
            if (_showing) return;
            var value = (LyricsScreenDuringSongs)_duringSongs.SelectedIndex;
            // The same rule applies as for between songs: Picture without a stored picture must
            // get one, or the menu reverts.
            if (value == LyricsScreenDuringSongs.Picture && _settings.Settings.LyricsScreenPicture is null && !await ChoosePictureAsync())
            {
                ShowSettings();
                return;
            }
            Change(s => s.LyricsScreenDuringSongs = value);
        };
        // Choosing a picture here leaves both menus as they are.
        _picture.Click += async (_, _) => await ChoosePictureAsync();
        _countdown.SelectionChanged += (_, _) => Change(s => s.Countdown = (CountdownPlace)_countdown.SelectedIndex);
        _lyricsPreview.SelectionChanged += (_, _) => Change(s => s.LyricsPreview = (LyricsPreviewPlace)_lyricsPreview.SelectedIndex);

        Toggle(_lyricsQrCode, (s, on) => s.LyricsScreenShowsQrCode = on);
        _qrCodeCorner.SelectionChanged += (_, _) => Change(s => s.LyricsScreenQrCodeCorner = (QrCodeCorner)_qrCodeCorner.SelectedIndex);
        Toggle(_qrCodeHiddenWhilePlaying, (s, on) => s.LyricsScreenQrCodeHiddenWhilePlaying = on);

        Toggle(_hideMusic, (s, on) => s.HideMusic = on);
        Toggle(_hideRequests, (s, on) => s.HideRequests = on);
        Toggle(_hideQuickActions, (s, on) => s.HideQuickActions = on);
        Toggle(_hideEqualizer, (s, on) => s.HideEqualizer = on);
        Toggle(_hideHelp, (s, on) => s.HideHelp = on);

        Toggle(_useVenues, (s, on) => s.UseVenues = on);
    }

    /// <remarks>A stored value outside a menu's choices shows as the menu's default.</remarks>
    private void ShowSettings()
    {
        // Reads the live settings object once and pushes every value into its control. It then
        // shows, hides, enables or dims the controls that depend on those values.
        var settings = _settings.Settings;

        // Fill the controls without writing the result back (and opening the two windows).
        var was = _showing;
        // The previous flag is restored in finally instead of cleared. A call made while a fill is
        // already under way leaves the guard raised for the outer call, and an exception cannot
        // leave it stuck on.
        _showing = true;
        try
        {
            // An unknown stored theme shows as Dark, where the other menus fall back to their
            // first choice.
            _theme.SelectedIndex = Enum.IsDefined(settings.Theme) ? (int)settings.Theme : (int)AppTheme.Dark;
            // Clamping affects only the display. A stored 40 shows as 28 but stays 40 in the file
            // until the user edits the box, because the guard stops this line from saving.
            _fontSize.Value = (decimal)Math.Clamp(settings.FontSize, 8f, 28f);
            _turnOrder.SelectedIndex = Enum.IsDefined(settings.TurnOrder) ? (int)settings.TurnOrder : 0;
            _singerDoubleClick.SelectedIndex = Enum.IsDefined(settings.SingerDoubleClick) ? (int)settings.SingerDoubleClick : 0;
            _showAllSongs.IsChecked = settings.ShowAllSongsWhenSearchEmpty;
            ShowOutputs(_karaokeOutput, settings.KaraokeOutput);
            ShowOutputs(_fillerOutput, settings.FillerOutput);
            // Hiding the output box hides its whole row, label included, because Row mirrors the
            // control's visibility onto the row.
            _fillerOutput.IsVisible = !settings.HideMusic;
            _fadeOutOnStop.IsChecked = settings.FadeOutOnStop;
            _stopFade.Value = Math.Clamp(settings.StopFadeSeconds, 1, 10);
            // When fading on Stop is off, the fade length and its label are disabled, but they
            // keep their value.
            Enable(_stopFadeLabel, settings.FadeOutOnStop);
            _stopFade.IsEnabled = settings.FadeOutOnStop;
            _removeSongWhenPlayed.IsChecked = settings.RemoveSongWhenPlayed;
            _waitForFiller.IsChecked = settings.WaitForFillerToFade;
            _waitForFiller.IsVisible = !settings.HideMusic;
            _levelSongs.IsChecked = settings.LevellingSongVolumes;
            _levelSongs.IsVisible = UserSettings.SongLevellingOffered;
            _findSilence.IsChecked = settings.FindSilenceWhenAdding;
            _keepSilence.IsChecked = settings.KeepSecondOfSilence;
            _fillerSilence.IsChecked = settings.MusicSkipsSilence;
            _fillerSilence.IsVisible = !settings.HideMusic;
            _separatePause.IsChecked = settings.SeparatePauseButton;
            _seekBar.IsChecked = settings.DragProgressBarToSeek;
            // These two checkboxes reflect the lyrics window's own state, not the settings file.
            _lyricsScreenOpen.IsChecked = _lyricsScreen.IsOpen;
            _lyricsOnTop.IsChecked = _lyricsScreen.AlwaysOnTop;
            _betweenSongs.SelectedIndex = Enum.IsDefined(settings.LyricsScreenBetweenSongs) ? (int)settings.LyricsScreenBetweenSongs : 0;
            _duringSongs.SelectedIndex = Enum.IsDefined(settings.LyricsScreenDuringSongs) ? (int)settings.LyricsScreenDuringSongs : 0;
            // The Choose Picture button appears when either menu is set to use the picture.
            _picture.IsVisible = settings.LyricsScreenBetweenSongs == LyricsScreenBetweenSongs.Picture
                || settings.LyricsScreenDuringSongs == LyricsScreenDuringSongs.Picture;
            _countdown.SelectedIndex = Enum.IsDefined(settings.Countdown) ? (int)settings.Countdown : 0;
            _lyricsPreview.SelectedIndex = Enum.IsDefined(settings.LyricsPreview) ? (int)settings.LyricsPreview : 0;
            // The whole QR code section is hidden when RequestsHidden is set.
            _qrCodeSection.IsVisible = !settings.RequestsHidden;
            _lyricsQrCode.IsChecked = settings.LyricsScreenShowsQrCode;
            _qrCodeCorner.SelectedIndex = Enum.IsDefined(settings.LyricsScreenQrCodeCorner) ? (int)settings.LyricsScreenQrCodeCorner : 0;
            _qrCodeHiddenWhilePlaying.IsChecked = settings.LyricsScreenQrCodeHiddenWhilePlaying;
            Enable(_qrCodeCornerLabel, settings.LyricsScreenShowsQrCode);
            // The corner menu and the hide-while-playing box are enabled together, only when the
            // QR code is shown.
            _qrCodeCorner.IsEnabled = _qrCodeHiddenWhilePlaying.IsEnabled = settings.LyricsScreenShowsQrCode;
            _hideMusic.IsChecked = settings.HideMusic;
            _hideRequests.IsChecked = settings.HideRequests;
            _hideRequests.IsVisible = Features.Requests;
            _hideQuickActions.IsChecked = settings.HideQuickActions;
            _hideEqualizer.IsChecked = settings.HideEqualizer;
            _hideHelp.IsChecked = settings.HideHelp;
            _useVenues.IsChecked = settings.UseVenues;
            _venuesPanel.IsEnabled = settings.UseVenues;
            // The pedal rows are redrawn along with the rest of the controls.
            ShowPedal();
        }
        finally
        {
            _showing = was;
        }
    }

    /// <summary>The output menus: the default output first, then every output the player reports - and the chosen one kept in the menu whether or not it's plugged in.</summary>
    private void ShowOutputs(ComboBox box, SavedAudioOutput? chosen)
    {
        // The default entry always comes first, at index 0, and carries a null Output.
        var choices = new List<OutputChoice> { new(null, "The computer's default output") };
        choices.AddRange(_player.Outputs.Select(output => new OutputChoice(new(output.Id, output.Name), output.Name)));
        // A null choice selects the default. Otherwise the saved id is matched case-insensitively,
        // and FindIndex gives -1 when the output isn't listed.
        var index = chosen is null ? 0 : choices.FindIndex(choice => string.Equals(choice.Output?.Id, chosen.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            // The missing output is appended so the saved choice isn't lost: with outputs A and B
            // listed and C saved, C becomes index 3. The "(not connected)" suffix is added only
            // when the player reports it is initialised.
            choices.Add(new(chosen, _player.IsInitialized ? chosen!.Name + " (not connected)" : chosen!.Name));
            index = choices.Count - 1;
        }
        // These assignments can raise SelectionChanged, which reaches Change while _showing is
        // still set and so saves nothing.
        box.ItemsSource = choices;
        box.SelectedIndex = index;
    }

    /// <summary>Asks for a picture file and saves it as the lyrics screen's picture; false if none is chosen.</summary>
    private async Task<bool> ChoosePictureAsync()
    {
        // With no top-level window there is no storage provider to open a picker with, so nothing
        // counts as chosen.
        if (TopLevel.GetTopLevel(View) is not { } top)
            return false;

        // Turns extensions into glob patterns: ".png" becomes "*.png".
        static string[] patterns(params string[] extensions) => [.. extensions.Select(ext => "*" + ext)];
        var current = _settings.Settings.LyricsScreenPicture;
        // The picker starts in the folder of the current picture, if there is one.
        var folder = current is null ? null : Path.GetDirectoryName(current);
        while (true) // a chosen file that can't be read as a picture is asked about again, from where the last choice was
        {
            var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose Your Picture for the Lyrics Screen",
                SuggestedStartLocation = folder is not null && Directory.Exists(folder)
                    ? await top.StorageProvider.TryGetFolderFromPathAsync(folder) : null,
                FileTypeFilter =
                [
                    new FilePickerFileType("Pictures") { Patterns = patterns(".png", ".jpg", ".jpeg", ".bmp", ".gif") },
                    new FilePickerFileType("All files") { Patterns = ["*"] },
                ],
            });
            // Anything but exactly one file with a local path, such as a cancel or a file with no
            // path on this machine, ends the loop as not chosen and leaves the settings untouched.
            if (picked is not [var file] || file.TryGetLocalPath() is not { } path)
                return false;
            // Only a file that loads here is saved as the picture.
            if (CanReadPicture(path))
            {
                Change(s => s.LyricsScreenPicture = path);
                return true;
            }

            // After the message, the next picker opens in the rejected file's folder.
            await Dialogs.ShowAsync(View, $"\"{Path.GetFileName(path)}\" can't be read as a picture. Please choose another.", "Choose Picture");
            folder = Path.GetDirectoryName(path);
        }
    }

    /// <summary>Whether the file can be loaded as a picture with some width.</summary>
    private static bool CanReadPicture(string path)
    {
        try
        {
            // Decoding the whole file is the test, and the bitmap is disposed as soon as it has
            // been checked.
            using var bitmap = new Bitmap(path);
            return bitmap.PixelSize.Width > 0;
        }
        catch (Exception)
        {
            // Any failure to decode, such as a missing file or an unsupported format, counts as
            // unreadable.
            return false;
        }
    }

    /// <summary>Writes the settings and saves them; a save the file can't take is skipped.</summary>
    private void Change(Action<UserSettings> change)
    {
        // This guard is what keeps ShowSettings from saving: every update ShowSettings makes to a
        // control stops here.
        if (_showing)
            return;

        // The change is applied to the in-memory settings object first. If the save below fails,
        // the app keeps running with the new value.
        change(_settings.Settings);
        try
        {
            // Only I/O and permission errors are swallowed. Any other exception from Save escapes
            // to the event handler that called Change.
            _settings.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Writes a checkbox's state to the settings whenever it changes.</summary>
    private void Toggle(CheckBox box, Action<UserSettings, bool> change) =>
        box.IsCheckedChanged += (_, _) => Change(s => change(s, box.IsChecked == true));

    /// <summary>Dims one box's label and switches it with the box.</summary>
    private static void Enable(TextBlock label, bool enabled)
    {
        // Setting Opacity as well makes a disabled label look dimmed.
        label.IsEnabled = enabled;
        label.Opacity = enabled ? 1 : 0.5;
    }

    /// <summary>
    /// Every row is given the same margin, replacing any it had, so rows sit indented by 12 below
    /// the heading. The heading is always Children[0], which the constructor relies on to hide it.
    /// </summary>
    private static StackPanel Section(string heading, params Control[] rows)
    {
        var box = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        box.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 6) });
        foreach (var row in rows)
        {
            row.Margin = new Thickness(12, 0, 0, 6);
            box.Children.Add(row);
        }
        return box;
    }

    private static Control Row(string label, Control control) => Row(Label(label), control);

    private static Control Row(TextBlock label, Control control)
    {
        control.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { label, control } };
        // Keeps the row's visibility in step with the control's, so hiding the control from
        // ShowSettings hides its label too. Only later changes are followed, and the row starts
        // visible.
        control.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty)
                row.IsVisible = control.IsVisible;
        };
        return row;
    }

    /// <summary>
    /// The fixed 320 width lines up the controls of successive rows in one column, and longer label
    /// text wraps.
    /// </summary>
    private static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Width = 320 };

    private static CheckBox Check(string text) => new() { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } };

    /// <summary>
    /// The items are plain strings, so a menu's SelectedIndex is the only link to its setting's
    /// enum.
    /// </summary>
    private static ComboBox DropDown(params string[] choices) => new() { ItemsSource = choices, Width = 300 };

    /// <summary>Adds a tab holding the given sections, with its button on the tab strip, and returns its page.</summary>
    private Control AddTab(string text, params Control[] sections)
    {
        // The page is wrapped in a ScrollViewer with horizontal scrolling off, so long labels wrap
        // to the width instead of scrolling sideways. That ScrollViewer is what _tabs stores and
        // ChooseTab shows.
        var page = new StackPanel { Margin = new Thickness(12) };
        page.Children.AddRange(sections);
        var scroll = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        var button = new Button { Content = text, Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 6), HorizontalContentAlignment = HorizontalAlignment.Center };
        // Each button shows its own page. While KeepToLicence holds the screen, ShowTabs disables
        // every other button, so only Licence can be chosen.
        button.Click += (_, _) => ChooseTab(scroll);
        _tabStrip.Children.Add(button);
        _tabs.Add((button, scroll));
        return scroll;
    }

    private void ChooseTab(Control page)
    {
        _page.Content = page;
        ShowTabs();
    }

    /// <summary>Whichever tab is showing wears the highlight - and the others stop answering while <see cref="KeepToLicence"/> holds the screen at Licence.</summary>
    private void ShowTabs()
    {
        foreach (var (button, page) in _tabs)
        {
            // The button whose page is currently in _page gets the highlight, and every other
            // button's background is cleared.
            button.Background = ReferenceEquals(page, _page.Content) ? Look.Chosen : null;
            // With no hold every button is enabled. Under the hold only the Licence button stays
            // enabled.
            button.IsEnabled = !_keptToLicence || ReferenceEquals(page, _licenceTab);
        }
    }

    /// <summary>The pedal's actions, in the order the rows are shown.</summary>
    private static readonly (PedalAction Action, string Description)[] PedalActions =
    [
        (PedalAction.PlayPause, "Play / Pause"),
        (PedalAction.Stop, "Stop"),
        (PedalAction.Restart, "Restart"),
    ];

    /// <remarks>A row per action: its name, its switch, and its Learn and Clear buttons.</remarks>
    private StackPanel PedalSection()
    {
        // The grid has four auto-sized columns: the action's name, its assigned switch, Learn and
        // Clear.
        var rows = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 6,
            RowSpacing = 6,
        };
        var row = 0;
        foreach (var (action, description) in PedalActions)
        {
            rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var value = new TextBlock { MinWidth = 160, VerticalAlignment = VerticalAlignment.Center };
            var learn = new Button { Content = "Learn" };
            var clear = new Button { Content = "Clear" };
            // Each button's handler captures its own action from the loop.
            learn.Click += (_, _) => LearnPedal(action);
            clear.Click += (_, _) => ClearPedal(action);

            Look.Put(rows, new TextBlock { Text = description, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, row, 0);
            Look.Put(rows, value, row, 1);
            Look.Put(rows, learn, row, 2);
            Look.Put(rows, clear, row, 3);
            // Storing the row lets ShowPedal update its text and buttons later.
            _pedalRows[action] = (value, learn, clear);
            row++;
        }

        // This is the tab's only section, so the constructor hides its heading.
        return Section("Foot pedal (MIDI)",
            _pedalDevice,
            rows
        );
    }

    /// <summary>What the Pedal tab shows: the connected pedals, and each action's switch - or that it's being learned.</summary>
    private void ShowPedal()
    {
        // An empty device list gets the plug-in hint. Otherwise the names are joined: two devices
        // show as "Connected: A, B".
        _pedalDevice.Text = _pedal.DeviceNames.Count == 0
            ? "No MIDI pedal connected. Plug one in over USB."
            : "Connected: " + string.Join(", ", _pedal.DeviceNames);

        foreach (var (action, row) in _pedalRows)
        {
            // Only the first assignment for the action is shown, and a row with none reads "Not
            // set".
            var assigned = _settings.Settings.PedalAssignments.FirstOrDefault(assignment => assignment.Action == action)?.Control;
            var learning = _learningAction == action;
            // While an action is being learned, its row shows the prompt, Learn becomes Cancel and
            // Clear is disabled.
            row.Control.Text = learning ? "Press a switch..." : assigned?.ToString() ?? "Not set";
            row.Learn.Content = learning ? "Cancel" : "Learn";
            row.Clear.IsEnabled = assigned is not null && !learning;
        }
    }

    /// <summary>Starts learning the switch that's pressed next for this action, or stops learning it if it's already being learned.</summary>
    private void LearnPedal(PedalAction action)
    {
        // Pressing Learn again on the action being learned (its button now reads Cancel) stops
        // learning instead.
        if (_learningAction == action)
        {
            StopLearning();
            return;
        }

        // The action is recorded before Learn is called, so the ShowPedal below draws the prompt
        // straight away.
        _learningAction = action;
        _pedal.Learn(control =>
        {
            // The callback clears the learning state first, so the redraw in SavePedal shows the
            // new switch.
            _learningAction = null;
            var assignments = _settings.Settings.PedalAssignments;
            // The switch can only run one action, so taking it for this one forgets the switch it was on
            assignments.RemoveAll(assignment => assignment.Action == action || assignment.Control == control);
            // Example: Play / Pause is on switch X, then Stop learns X. Play / Pause's entry and
            // any old Stop entry are removed, and Stop gets X alone.
            assignments.Add(new PedalAssignment(action, control));
            SavePedal();
        });
        ShowPedal();
    }

    private void ClearPedal(PedalAction action)
    {
        // Removes every assignment for the action, then saves and redraws.
        _settings.Settings.PedalAssignments.RemoveAll(assignment => assignment.Action == action);
        SavePedal();
    }

    private void StopLearning()
    {
        // When nothing is being learned there is nothing to cancel, so the detach handler can call
        // this every time.
        if (!_learningAction.HasValue)
            return;

        _learningAction = null;
        // Tells the pedal to stop learning as well as clearing the field, then redraws the rows.
        _pedal.StopLearning();
        ShowPedal();
    }

    private void SavePedal()
    {
        // Pedal edits save here rather than through Change, so _showing does not block them. Save
        // failures are swallowed in the same way.
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        ShowPedal();
    }

    /// <summary>One entry of an output menu: the saved output (null for the default) and the text shown.</summary>
    private sealed record OutputChoice(SavedAudioOutput? Output, string Text)
    {
        /// <summary>
        /// The menus show this text for each entry, because the items are records rather than
        /// strings.
        /// </summary>
        public override string ToString() => Text;
    }
}
