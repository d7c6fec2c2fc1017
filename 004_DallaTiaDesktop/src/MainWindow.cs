/*
 * Builds the main window: a top row holding the player, the search panel and an optional lyrics
 * preview, and a bottom row holding the screen navigation buttons, the showing screen and the
 * other preview spot. It wires the rotation screen, player and search panel together so that play
 * decisions and status messages pass between them. Navigation buttons flash through one shared
 * timer and a set of flashing buttons, and the chosen-screen highlight must agree with that set.
 * Trial state, settings changes and screen visibility all feed back into which buttons are enabled
 * or shown and which screen is on show.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DallaTia.Desktop.Diagnostics;
using DallaTia.Desktop.Engine;
using DallaTia.Desktop.Player;
using DallaTia.Desktop.Screens;
using DallaTia.Settings;
using DallaTia.Desktop.Updates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DallaTia.Licensing;

namespace DallaTia.Desktop;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Background of a flashing button in its lit phase; on the unlit phase SetLit puts back the
    /// chosen highlight or the default.
    /// </summary>
    private static readonly IBrush FlashBrush = new SolidColorBrush(Color.FromRgb(0xC2, 0x33, 0x9A));

    private readonly PlayerPanel _player;
    private readonly SongSearchPanel _search;
    private readonly LyricsView _lyrics;
    private readonly LyricsWindow _lyricsScreen;
    private readonly RotationScreen _rotation;
    private readonly UserSettingsStore _settings;
    private readonly AppEvents _events;
    /// <summary>
    /// Null until the first ShowScreen; compared by reference in SetLit, ShowNavigationButtons and
    /// the key handler.
    /// </summary>
    private IScreen? _showing;
    private readonly ContentControl _screenArea = new();
    /// <summary>
    /// Filled by BuildBottom in the order the screens are enumerated; entry 0 is the screen shown
    /// at start and after a trial is lifted.
    /// </summary>
    private readonly List<(IScreen Screen, Button Button)> _screens = [];
    /// <summary>
    /// One timer blinks every flashing button; it runs only while _flashing is not empty.
    /// </summary>
    private readonly DispatcherTimer _flash = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly HashSet<Button> _flashing = [];
    /// <summary>
    /// Shared phase, so all flashing buttons blink in step.
    /// </summary>
    private bool _flashLit;

    // Where the lyrics preview is docked, and its menu.
    private const double PreviewShareBesideScreens = 0.3;
    private const double PreviewWidthBesideSearch = 480;
    private readonly Grid _previewHost = new() { Margin = new Thickness(6) };
    private readonly MenuItem _keepShape = new() { Header = "Keep Aspect Ratio", ToggleType = MenuItemToggleType.CheckBox };
    /// <summary>
    /// PlacePreview reaches into these grids by column index (4 on top, 1 and 3 below), so the
    /// column order in BuildTop and BuildBottom must stay as it is.
    /// </summary>
    private readonly Grid _top;
    private readonly Grid _bottom;
    private readonly GridSplitter _topPreviewDivider = Look.Divider(GridResizeDirection.Columns);
    private readonly GridSplitter _bottomPreviewDivider = Look.Divider(GridResizeDirection.Columns);
    /// <summary>
    /// Last placement and font scale applied; the null place makes the first PlacePreview call
    /// always do the work.
    /// </summary>
    private LyricsPreviewPlace? _previewPlace;
    private double _previewScale;

    private readonly LicenseService _license;
    private readonly TrialService _trial;
    private readonly SettingsScreen _settingsScreen;
    private readonly WeeklyUpdateCheck _updateCheck;
    private readonly Button _help = new() { Content = "Help", Width = 136, HorizontalContentAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Ended state from the previous ShowTrial, used to spot the ended-to-active change and to
    /// block the lyrics shortcut.
    /// </summary>
    private bool _trialEnded;

    public MainWindow(
        IEnumerable<IScreen> screens,
        PlayerPanel player,
        SongSearchPanel search,
        LyricsPicture lyrics,
        IDesktopEngine engine,
        LyricsWindow lyricsScreen,
        RotationScreen rotation,
        LicenseService license,
        TrialService trial,
        SettingsScreen settingsScreen,
        AppEvents events,
        UserSettingsStore settings,
        WeeklyUpdateCheck updateCheck)
    {
        _updateCheck = updateCheck;
        _events = events;
        _settings = settings;
        _license = license;
        _trial = trial;
        _settingsScreen = settingsScreen;
        _player = player;
        _search = search;
        _lyrics = new LyricsView(lyrics, engine, settings);
        _lyricsScreen = lyricsScreen;
        _rotation = rotation;

        Width = 1400;
        Height = 900;
        MinWidth = 1000;
        MinHeight = 600;
        WindowState = WindowState.Maximized;
        Background = Look.Window;

        // Each tick flips the phase and repaints every flashing button to match it.
        _flash.Tick += (_, _) =>
        {
            _flashLit = !_flashLit;
            foreach (var button in _flashing)
            {
                SetLit(button, _flashLit);
            }
        };

        _rotation.StatusMessage += (_, message) => _search.ShowStatus(message);
        _player.StatusMessage += (_, message) => _search.ShowStatus(message);
        // The player asks the rotation screen whether, and how, it may play.
        _player.PlayWanted = _rotation.PlayWantedAsync;
        _player.CanPlay = () => _rotation.CanPlay;
        _player.PlayToolTip = () => _rotation.PlayToolTip;
        // Navigation text may depend on rotation state, so every button label is refreshed along
        // with the player buttons.
        _rotation.StateChanged += (_, _) =>
        {
            _player.RefreshButtons();
            foreach (var (screen, button) in _screens)
            {
                button.Content = screen.NavigationText;
            }
        };
        // Events fire only on change, so the first state is pushed by hand here and at the status
        // below.
        _player.RefreshButtons();

        _player.NowPlayingChanged += (_, _) => _lyrics.Status = _player.PreviewText;
        _lyrics.Status = _player.PreviewText;

        // The preview host exists before the layout; PlacePreview decides which grid it joins.
        _previewHost.Children.Add(_lyrics);
        SetUpPreviewMenu();

        var columns = new Grid();
        columns.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 400 });
        columns.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        columns.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 200 });

        // BuildBottom fills _screens, so it must run before ShowScreen, ShowNavigationButtons and
        // ShowTrial below.
        _top = BuildTop();
        _bottom = BuildBottom(screens);
        Look.Put(columns, _top, row: 0);
        Look.Put(columns, Look.Divider(GridResizeDirection.Rows), row: 1);
        Look.Put(columns, _bottom, row: 2);
        Content = columns;
        // Needs _top and _bottom assigned, since it writes their column definitions.
        PlacePreview();

        // Runs on every settings change; PlacePreview returns early when neither place nor font
        // scale changed.
        _settings.Changed += (_, _) =>
        {
            PlacePreview();
            ShowNavigationButtons();
            _help.IsVisible = !_settings.Settings.HideHelp;
        };
        // Each step is awaited, so search loads first, then the licence renews, then the trial is
        // checked, then updates.
        Opened += async (_, _) =>
        {
            await _search.LoadAsync();
            await _license.RenewAsync();
            await _trial.CheckAsync();
            await _updateCheck.RunAsync(this);
        };
        Opened += (_, _) => ErrorLog.StartTestErrorIfAsked();
        // Posted to the UI thread, since ShowTrial changes controls.
        _trial.Changed += (_, _) => Dispatcher.UIThread.Post(ShowTrial);
        Closing += (_, _) => _player.SaveNow();
        // Tunnel routing lets the window see keys before the focused control can mark them
        // handled.
        AddHandler(
            KeyDownEvent,
            (_, e) => OnKeyPressed(e),
            RoutingStrategies.Tunnel);
        // A first screen is shown before ShowTrial, which swaps to Settings if the trial has
        // ended.
        if (_screens.Count > 0)
        {
            ShowScreen(_screens[0].Screen);
        }
        ShowNavigationButtons();
        ShowTrial();
    }

    // Shows the time left on the free trial in the title, and keeps to Settings once it is over.
    private void ShowTrial()
    {
        // Rounded up, so 2.1 days shows as 3 and 0.4 days as "1 day left".
        var left = (int)Math.Ceiling(_trial.Left.TotalDays);
        Title = !_trial.OnTrial ? "DallaTia"
            : _trial.Ended ? "DallaTia - Trial over"
            : left == 1 ? "DallaTia - Trial: 1 day left"
            : $"DallaTia - Trial: {left} days left";

        // The old value is read before being overwritten so the ended-to-active change can be told
        // apart.
        var ended = _trial.Ended;
        var wasEnded = _trialEnded;
        _trialEnded = ended;
        _top.IsEnabled = !ended;
        foreach (var (screen, button) in _screens)
        {
            // Once the trial ends only the Settings button stays usable, and flashing stops so no
            // disabled button keeps blinking.
            button.IsEnabled = !ended || screen == _settingsScreen;
            if (ended)
            {
                StopFlashing(button);
            }
        }
        _settingsScreen.KeepToLicence(ended);
        // Ended forces Settings; newly lifted returns to the first screen; otherwise the showing
        // screen is left alone.
        if (ended)
        {
            ShowScreen(_settingsScreen);
        }
        else if (wasEnded && _screens.Count > 0)
        {
            ShowScreen(_screens[0].Screen);
        }
    }

    // Shows or hides each screen's button, and keeps one of the visible ones on show.
    private void ShowNavigationButtons()
    {
        var hideMusic = _settings.Settings.HideMusic;
        foreach (var (screen, button) in _screens)
        {
            // A screen's own Hidden flag always hides it; HideMusic hides only FillerScreen
            // buttons.
            button.IsVisible = (!hideMusic || screen is not FillerScreen) && !screen.Hidden;
            if (!button.IsVisible)
            {
                StopFlashing(button);
            }
        }
        if (_showing is { } showing)
        {
            // Find returns a default tuple with a null Button when the screen has no entry, hence
            // the null check.
            var shown = _screens.Find(each => each.Screen == showing).Button;
            if (shown != null && !shown.IsVisible)
            {
                // If no button is visible, the hidden screen stays on show.
                var visible = _screens.FirstOrDefault(each => each.Button.IsVisible).Screen;
                if (visible != null)
                {
                    ShowScreen(visible);
                }
            }
        }
    }

    // A right-click menu that hides the screen until it is shown again from Settings, or none
    // if the screen can't be hidden.
    private ContextMenu? HideMenu(IScreen screen)
    {
        // HideInSettings is an action that marks the screen hidden in the settings; null means
        // this screen has no hide option.
        var hide = screen.HideInSettings;
        if (hide is null)
        {
            return null;
        }
        var reveal = new MenuItem { Header = $"Hide {screen.NavigationText}" };
        ToolTip.SetTip(reveal, "Show it again from the Features tab in Settings");
        reveal.Click += (_, _) =>
        {
            // The setting changes in memory first; a save that fails with an I/O or permission
            // error is ignored, so the click never throws.
            hide(_settings.Settings);
            try
            {
                _settings.Save();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        };
        var menu = new ContextMenu();
        menu.Items.Add(reveal);
        return menu;
    }

    // Makes a navigation button flash until it shows or has been answered.
    private void StartFlashing(Button button)
    {
        // Add returns false for a button already flashing, so the timer is only started for a new
        // one.
        if (_flashing.Add(button))
        {
            _flash.Start();
        }
    }

    private void StopFlashing(Button button)
    {
        // A button that was not flashing is left untouched.
        if (!_flashing.Remove(button))
        {
            return;
        }
        SetLit(button, false);
        // The timer stops with the last flashing button.
        if (_flashing.Count == 0)
        {
            _flash.Stop();
        }
    }

    // Lights a flashing button, or puts it back, marked as chosen if its screen is showing.
    private void SetLit(Button button, bool lit)
    {
        if (lit)
        {
            button.Background = FlashBrush;
            button.Foreground = Brushes.White;
            return;
        }
        // Unlit, the button goes back to the chosen highlight if its screen is showing, else to
        // its styled default, and its foreground style returns too.
        button.Background = _screens.Find(each => each.Button == button).Screen == _showing
            ? Look.Chosen
            : null;
        button.ClearValue(Button.ForegroundProperty);
    }


    private Grid BuildTop()
    {
        var row = new Grid();
        // Columns: player 340 px (at least 280), splitter, search taking the rest (at least 320),
        // preview splitter, preview column collapsed to 0.
        row.ColumnDefinitions.Add(new ColumnDefinition(340, GridUnitType.Pixel) { MinWidth = 280 });
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star) { MinWidth = 320 });
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // The lyrics preview sits here when it is set to show beside the search screen.
        row.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Pixel));
        Look.Put(row, _player, column: 0);
        Look.Put(row, Look.Divider(GridResizeDirection.Columns), column: 1);
        Look.Put(row, _search, column: 2);
        Look.Put(row, _topPreviewDivider, column: 3);
        return row;
    }

    private Grid BuildBottom(IEnumerable<IScreen> screens)
    {
        var buttons = new StackPanel { Spacing = 8 };
        foreach (var screen in screens)
        {
            var button = new Button
            {
                Content = screen.NavigationText,
                Width = 136,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // Each iteration captures its own screen and button, so every handler acts on its own
            // pair.
            button.Click += (_, _) => ShowScreen(screen);
            // A screen's own menu wins over the hide menu.
            var menu = screen.NavigationMenu ?? HideMenu(screen);
            if (menu != null)
            {
                button.ContextMenu = menu;
            }
            screen.AttentionNeeded += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                // Only screens not showing, with a visible and enabled button, flash; the check
                // runs on the UI thread when the post is processed.
                if (_showing != screen && button.IsVisible && button.IsEnabled)
                {
                    StartFlashing(button);
                }
            });
            screen.HiddenChanged += (_, _) => Dispatcher.UIThread.Post(ShowNavigationButtons);
            buttons.Children.Add(button);
            _screens.Add((screen, button));
        }
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        columns.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 300 });
        columns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // The lyrics preview sits here when it is set to show under the screens.
        columns.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Pixel));
        _help.Click += async (_, _) => await Manual.OpenAsync(this);
        ToolTip.SetTip(_help, $"Open the manual ({Manual.Keys})");
        _help.IsVisible = !_settings.Settings.HideHelp;
        var picker = new DockPanel { Margin = new Thickness(12, 10) };
        // A DockPanel's last child fills the rest, so the help button docks first at the bottom
        // and the screen buttons take the space above it.
        DockPanel.SetDock(_help, Dock.Bottom);
        picker.Children.Add(_help);
        picker.Children.Add(buttons);
        Look.Put(columns, picker, column: 0);
        Look.Put(columns, _screenArea, column: 1, row: 0);
        Look.Put(columns, _bottomPreviewDivider, column: 2);
        return columns;
    }

    // Docks the lyrics preview where the settings say: beside the search screen, under the
    // showing screen, or nowhere.
    private void PlacePreview()
    {
        var place = _settings.Settings.LyricsPreview;
        var scale = FontScaler.ScaleFor(_settings.Settings);
        // Skipping unchanged settings avoids re-parenting the preview on every unrelated settings
        // change.
        if (place == _previewPlace && scale == _previewScale)
        {
            return;
        }
        _previewPlace = place;
        _previewScale = scale;
        (_previewHost.Parent as Panel)?.Children.Remove(_previewHost);
        var beside = place == LyricsPreviewPlace.BesideSearch;
        var under = place == LyricsPreviewPlace.UnderScreens;
        _topPreviewDivider.IsVisible = beside;
        _bottomPreviewDivider.IsVisible = under;
        // The bigger the fonts are, the smaller the share the preview takes under the screens.
        var besideColumn = _top.ColumnDefinitions[4];
        // Beside search the preview gets 480 px (at least 100); otherwise its column collapses to
        // nothing.
        besideColumn.Width = beside ? new GridLength(PreviewWidthBesideSearch) : new GridLength(0);
        besideColumn.MinWidth = beside ? 100 : 0;
        var screensColumn = _bottom.ColumnDefinitions[1];
        var previewColumn = _bottom.ColumnDefinitions[3];
        // Scale 1 gives 0.3, so screens get 0.7* and preview 0.3*; scale 1.5 gives 0.2, so 0.8*
        // and 0.2*. Scales below 1 count as 1, so the share never passes 0.3.
        var share = PreviewShareBesideScreens / Math.Max(1, scale);
        screensColumn.Width = new GridLength(under ? 1 - share : 1, GridUnitType.Star);
        previewColumn.Width = under ? new GridLength(share, GridUnitType.Star) : new GridLength(0);
        previewColumn.MinWidth = under ? 100 : 0;
        // With neither place chosen the host stays detached and both splitters are hidden.
        if (beside)
        {
            Look.Put(_top, _previewHost, column: 4);
        }
        else if (under)
        {
            Look.Put(_bottom, _previewHost, column: 3);
        }
    }

    // The right-click menu on the lyrics preview: keeping its shape, and bringing the lyrics
    // screen back to the main display when it lands somewhere awkward.
    private void SetUpPreviewMenu()
    {
        _keepShape.Click += (_, _) =>
        {
            // The toggle is applied to the view at once, then saved; I/O or permission failures on
            // save are ignored.
            _settings.Settings.LyricsPreviewKeepsShape = !_settings.Settings.LyricsPreviewKeepsShape;
            _lyrics.KeepsShape = _settings.Settings.LyricsPreviewKeepsShape;
            try
            {
                _settings.Save();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        };
        var recall = new MenuItem { Header = "Reset Main Lyrics Screen" };
        // The menu item raises the shared app event; the handler below moves the lyrics window
        // whoever raises it.
        recall.Click += (_, _) => _events.RecallLyricsScreen();
        _events.LyricsScreenRecalled += (_, _) => _lyricsScreen.BringToMainDisplay();
        var menu = new ContextMenu();
        menu.Items.Add(_keepShape);
        menu.Items.Add(new Separator());
        menu.Items.Add(recall);
        // The check mark is read from the settings each time the menu opens, since the setting can
        // change elsewhere.
        menu.Opening += (_, _) => _keepShape.IsChecked = _settings.Settings.LyricsPreviewKeepsShape;
        _previewHost.ContextMenu = menu;
    }

    // Shows the Settings screen.
    public void ShowSettings() => ShowScreen(_settingsScreen);

    private void ShowScreen(IScreen screen)
    {
        // The chosen screen stops flashing; other flashing buttons keep their pink and are not
        // given a highlight.
        _showing = screen;
        _screenArea.Content = screen.View;
        foreach (var (each, button) in _screens)
        {
            if (each == screen)
            {
                StopFlashing(button);
            }
            if (!_flashing.Contains(button))
            {
                // A flashing button keeps its pink; choosing another screen does not turn it off.
                button.Background = each == screen ? Look.Chosen : null;
            }
        }
    }

    private void OnKeyPressed(KeyEventArgs e)
    {
        // F1 with no modifiers works on every platform; on macOS Cmd+Shift+/ and the Help key also
        // open the manual.
        if (e.Key == Key.F1 && e.KeyModifiers == KeyModifiers.None
            || OperatingSystem.IsMacOS()
                && (e.Key == Key.OemQuestion && e.KeyModifiers == (KeyModifiers.Meta | KeyModifiers.Shift)
                    || e.Key == Key.Help))
        {
            e.Handled = true;
            Manual.OpenAsync(this);
            return;
        }
        // Ctrl+L, or Cmd+L on macOS, toggles the lyrics window unless the trial has ended.
        if (e.Key == Key.L
            && e.KeyModifiers == (OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control)
            && !_trialEnded)
        {
            _lyricsScreen.Toggle();
            e.Handled = true;
            return;
        }
        // On the rotation screen the player gets the keys, and they count as handled only when it
        // reports using them.
        if (_showing is RotationScreen)
        {
            e.Handled = _player.PressShortcut(e.Key, e.KeyModifiers);
            return;
        }
        // On the screen labelled Filler, Ctrl+Shift+E or Meta+Shift+E moves playback near the end,
        // on any platform.
        if (_showing?.NavigationText == "Filler" && e.Key == Key.E
            && e.KeyModifiers is (KeyModifiers.Control | KeyModifiers.Shift) or (KeyModifiers.Meta | KeyModifiers.Shift))
        {
            _player.JumpFillerNearEnd();
            e.Handled = true;
        }
    }
}
