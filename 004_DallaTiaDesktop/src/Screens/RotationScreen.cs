/*
 * Shows the singers taking turns in one grid and the selected singer's songs in another, or, when
 * the settings use a queue, one queue list with the singers' pane hidden. Edits go through
 * RunAsync, which runs one operation at a time; each calls RotationService and then
 * LoadRotationAsync, which replaces _performers, rebuilds the rows and restores the selection
 * while _filling mutes the grids' selection events. Events from the player panel and the song
 * player mark songs sung and move who is next up. Lists that play through (set lists and the
 * queue) keep a run in _runPerformerId and _startedItemId and step through PlayNext, PlayItem and
 * TakeBreak, with pauses or timed breaks between songs. The screen reloads on AppEvents'
 * RotationChanged, raises SingersChanged and VenuesChanged after saves, and publishes who is up
 * next.
 */
using System.Linq;
using DallaTia.Desktop.Player;
using DallaTia.Models;
using DallaTia.Music;
using DallaTia.Playback;
using DallaTia.Rotation;
using DallaTia.Settings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// The rotation screen: singers on the left, the songs they sing on the right.
/// </summary>
public sealed partial class RotationScreen : IScreen
{
    /// <summary>
    /// Pixels the pointer must move on either axis, with the left button held on a row, before
    /// LetRowsBeDragged starts a drag. A press that moves 4 across and 5 down stays a click; one
    /// that moves 7 down becomes a drag.
    /// </summary>
    private const double DragDistance = 6;
    private readonly RotationService _rotation;
    private readonly PlayerPanel _player;
    private readonly ISongPlayer _playback;
    private readonly MusicPlayer _music;
    private readonly UserSettingsStore _settings;
    private readonly SongDrag _drag;
    private readonly SilenceFinder _silenceFinder;
    private readonly Singers.SingerService _singerService;
    /// <summary>
    /// The constructor inserts the next-up column at index 1 and appends the Time and icon columns,
    /// so the final order is #, ❀, Singer, Songs, Time, icon. The second item of each tuple names
    /// the SingerRow property the column binds to.
    /// </summary>
    private readonly DataGrid _singers = FontScaler.RememberColumns(Look.Table(("#", "Number", Look.Pixels(40)), ("Singer", "Singer", Look.Share(1)), ("Songs", "Songs", Look.Pixels(80))), "Rotation singers");
    /// <summary>
    /// Column 1 here is Singer. The constructor keeps it as _queueSingerColumn before inserting the
    /// break icon column at index 1, which pushes Singer to index 2.
    /// </summary>
    private readonly DataGrid _songs = FontScaler.RememberColumns(Look.Table(("#", "Number", Look.Pixels(46)), ("Singer", "Singer", Look.Share(80)), ("Artist", "Artist", Look.Share(30)), ("Song", "Song", Look.Share(50)), ("Disc", "Disc", Look.Share(20)), ("Start", "Start", Look.Pixels(76)), ("End", "End", Look.Pixels(70)), ("Key", "Key", Look.Pixels(66))), "Rotation songs");
    /// <summary>
    /// Shown only in queue mode; ShowTurnOrder sets its visibility.
    /// </summary>
    private readonly DataGridColumn _queueSingerColumn;
    /// <summary>
    /// Shown only while the selected list plays through; UpdateButtons sets its visibility.
    /// </summary>
    private readonly DataGridTemplateColumn _breakColumn;
    /// <summary>
    /// The singer and song move buttons show the same Ctrl/Cmd+Up/Down shortcut. WatchKeys handles
    /// those keys separately on each grid, so the key acts on whichever grid has focus.
    /// </summary>
    private readonly IconButton _moveSingerUp = new(Symbol.Up, "Move singer up", size: 13) { Shortcut = CommandKey + "+Up" };
    private readonly IconButton _moveSingerDown = new(Symbol.Down, "Move singer down", size: 13) { Shortcut = CommandKey + "+Down" };
    /// <summary>
    /// Alt+N, Alt+R and Alt+S are handled in WatchKeys by raising this button's Click, and only
    /// while the button is visible and enabled.
    /// </summary>
    private readonly IconButton _addSinger = new(Symbol.AddSinger, "Add a singer to the rotation without a song", size: 15) { Shortcut = "Alt+N" };
    private readonly IconButton _removeSinger = new(Symbol.Bin, "Remove singer from the rotation", size: 15) { Shortcut = "Alt+R" };
    private readonly IconButton _clearRotation = new(Symbol.Eraser, "Clear Rotation: take out every singer and their songs. Saved singers keep their history", size: 15);
    private readonly IconButton _moveSongUp = new(Symbol.Up, "Move song up", size: 13) { Shortcut = CommandKey + "+Up" };
    private readonly IconButton _moveSongDown = new(Symbol.Down, "Move song down", size: 13) { Shortcut = CommandKey + "+Down" };
    private readonly IconButton _removeSong = new(Symbol.Bin, "Remove song from the singer's list", size: 15) { Shortcut = "Alt+S, Delete" };
    /// <summary>
    /// Shown only in queue mode; enabled only while the queue has unsung songs (QueueSongsToSave).
    /// </summary>
    private readonly IconButton _saveAsSetList = new(Symbol.Save, "Save as Set List: save the songs in the queue, with their keys and breaks, as a new set list or in place of an existing one's songs", size: 15);
    private readonly IconButton _clearSongs = new(Symbol.Eraser, "Clear Songs: take everything off the selected singer's or set list's list; they stay in the rotation", size: 15);
    /// <summary>
    /// The key buttons are hidden for set lists and shown for singers and the queue
    /// (UpdateButtons).
    /// </summary>
    private readonly Button _keyDown = Tool("Key −", "Lower this song's key by a semitone (−)");
    private readonly Button _keyUp = Tool("Key +", "Raise this song's key by a semitone (+)");
    private readonly Button _pauseAfterThis = Tool("Pause After This Song", "Put a pause before the next song, so the queue waits for Play when the song playing ends");
    private readonly Button _pauseBeforeSelected = Tool("Pause Before Selected Song", "Put a pause before the selected song, so the queue waits for Play there");
    /// <summary>
    /// Visible only in queue mode. Its tick mirrors the QueuePausesAfterEachSong setting;
    /// _showingPauseEachSong marks the screen's own updates so they aren't saved back.
    /// </summary>
    private readonly CheckBox _pauseEachSong = new() { Content = "Pause after each song", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Both summaries receive the same text from ShowRotationSummary. ShowTurnOrder shows this one
    /// under the singers for a rotation and _queueSummary under the songs for a queue.
    /// </summary>
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 0, 0) };
    private readonly TextBlock _queueSummary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 0, 0) };
    private readonly Grid _view;
    private readonly Control _singersPanel;
    private readonly GridSplitter _divider = Look.Divider(GridResizeDirection.Columns);
    /// <summary>
    /// The lists as last loaded. In queue mode this holds a single Performer, the queue.
    /// LoadRotationAsync replaces it on each reload; OnSilenceFound changes its songs' start and
    /// end times in place.
    /// </summary>
    private List<Performer> _performers = new();
    /// <summary>
    /// The song rows in the grid after filtering, in list order. While a filter is on, an index
    /// into this list is not an index into the performer's Songs.
    /// </summary>
    private List<SongRow> _shownSongs = new();
    /// <summary>
    /// True while RunAsync runs an operation. Another RunAsync call is dropped meanwhile, and
    /// WhenFreeAsync waits for it to clear.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while the screen itself sets ItemsSource or SelectedItem, so the grids'
    /// SelectionChanged handlers ignore those changes.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// The rotation's next-up performer, read from the NextUp flags on load; always null in queue
    /// mode.
    /// </summary>
    private int? _nextUpPerformerId;
    /// <summary>
    /// The turn order the layout was last drawn for. A settings change redraws only when InQueue no
    /// longer matches it.
    /// </summary>
    private bool _shownAsQueue;
    private bool _showingPauseEachSong;
    /// <summary>
    /// Set only during a row drag begun in this screen. The drop handlers then reorder rows instead
    /// of adding a song from the collection.
    /// </summary>
    private SingerRow? _movingSinger;
    private SongRow? _movingSong;
    /// <summary>
    /// Made on first use by NavigationMenu.
    /// </summary>
    private ContextMenu? _turnsMenu;

    /// <summary>The pausable run now playing, or <see langword="null"/> when
    /// the list being sung is not set up to play through.</summary>
    private int? _runPerformerId;
    /// <summary>
    /// The id of the song the run started last, which may still be in its break. SongStarted
    /// compares against it, and RunItems leaves it out so the first remaining song is the next one.
    /// </summary>
    private int? _startedItemId;
    /// <summary>
    /// While paused, Play calls _resume, or PlayNext when _resume is null, instead of playing the
    /// selection.
    /// </summary>
    private bool _paused;
    private Action? _resume;
    /// <summary>
    /// Cancels the timed break running in TakeBreak; null when no timed break is running.
    /// </summary>
    private CancellationTokenSource? _silence;
    /// <summary>
    /// _fillerPlaying is whether filler music is on for a break; _fillerOnForSetList is whether
    /// this screen turned the music on itself, so SetFillerPlaying turns it off again afterwards.
    /// </summary>
    private bool _fillerPlaying;
    private bool _fillerOnForSetList;
    private readonly TextBox _songFilter = new() { PlaceholderText = "Find in these songs", MaxLength = 200, Width = 220 };
    /// <summary>
    /// The performer the song filter text belongs to. When another performer is selected the filter
    /// is emptied, and the singers grid's SelectionChanged ignores a selection of this same
    /// performer.
    /// </summary>
    private int? _songFilterPerformerId;
    /// <summary>
    /// Stops TextChanged from redrawing the songs while ClearSongFilterForAnotherSinger empties the
    /// box, since OnPerformerChosen redraws them next anyway.
    /// </summary>
    private bool _clearingSongFilter;
    private readonly Singers.VenueService _venues;
    private readonly AppEvents _events;
    private readonly ComboBox _venueList = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Set by BuildVenueRow, which the constructor calls through BuildSingersPanel before anything
    /// reads it.
    /// </summary>
    private Grid? _venueRow;
    /// <summary>
    /// True while ShowVenuesAsync fills the dropdown, so ChooseTonightAsync doesn't save the
    /// screen's own selection.
    /// </summary>
    private bool _showingVenues;
    /// <summary>
    /// The UseVenues value the venue list was last built for; null before the first listing, so the
    /// first settings change lists the venues.
    /// </summary>
    private bool? _listedUsingVenues;

    public RotationScreen(RotationService rotation, PlayerPanel player, ISongPlayer playback, MusicPlayer music, UserSettingsStore settings, SongDrag drag, AppEvents events, SilenceFinder silenceFinder, Singers.VenueService venues, Singers.SingerService singerService)
    {
        _rotation = rotation;
        _player = player;
        _playback = playback;
        _music = music;
        _settings = settings;
        _drag = drag;
        _events = events;
        _silenceFinder = silenceFinder;
        _venues = venues;
        _singerService = singerService;
        // Insert at 1 puts the next-up column between # and Singer; the two Add calls append Time
        // and the icon column after Songs.
        _singers.Columns.Insert(1, TipColumn("❀", "NextUp", "NextUpTip", 30, centred: true));
        _singers.Columns.Add(TipColumn("Time", "Time", "TimeTip", 76, centred: false));
        _singers.Columns.Add(IconColumn(30));
        foreach (var column in _songs.Columns.Where(c => c.Header is "Start" or "End" or "Key"))
            FontScaler.GrowsLess(column);
        // Taken before the Insert below, which shifts Singer from index 1 to index 2.
        _queueSingerColumn = _songs.Columns[1];
        _songs.Columns.Insert(1, _breakColumn = IconColumn(80));
        // Played songs are drawn at half opacity. LoadingRow runs for each row as it is shown, so
        // a reused row is set back to full opacity when its song isn't played.
        _songs.LoadingRow += (_, e) => e.Row.Opacity = e.Row.DataContext is SongRow row && row.Played ? 0.5 : 1;
        ToolTip.SetTip(_pauseEachSong, "Wait for Play after every song in the queue, instead of going straight on to the next; the songs' breaks are left out meanwhile");
        ToolTip.SetTip(_songFilter, "Show only the songs whose title, artist or disc (or, in the queue, singer) contains this");

        // Builds the venue row and hooks the venue events as well, so it must run before View is
        // set.
        _singersPanel = BuildSingersPanel();
        _view = new Grid();
        // Three columns: the singers pane (2 stars, at least 300), the divider (Auto) and the
        // songs pane (3 stars, at least 340). ShowTurnOrder collapses the first column for a
        // queue.
        _view.ColumnDefinitions.Add(FontScaler.GrowsWithFont(new ColumnDefinition(2, GridUnitType.Star) { MinWidth = 300 }));
        _view.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _view.ColumnDefinitions.Add(new ColumnDefinition(3, GridUnitType.Star) { MinWidth = 340 });
        Look.Put(_view, _singersPanel, 0, 0);
        Look.Put(_view, _divider, 0, 1);
        Look.Put(_view, BuildSongsPanel(), 0, 2);
        View = _view;

        TypeAhead.Attach(_singers, "", row => ((SingerRow)row).Singer);
        TypeAhead.Attach(_songs, "+-=", row => ((SongRow)row).Song, row => ((SongRow)row).Artist);
        WireButtons();
        SetUpRotationMenus();
        WatchForDrags();
        WatchKeys();

        // Selection changes made while the grids are being refilled are ignored through _filling,
        // so a reload doesn't reset the song selection. The singers grid reports a refill's
        // selection only at its next layout, after _filling is cleared, so a performer whose songs
        // are already shown is ignored too.
        _singers.SelectionChanged += (_, _) => { if (!_filling && SelectedPerformer?.Id != _songFilterPerformerId) OnPerformerChosen(0); };
        _songs.SelectionChanged += (_, _) => { if (!_filling) UpdateButtons(); };
        _singers.DoubleTapped += (_, e) =>
        {
            if (Look.IsOnRow(e) && _singers.SelectedItem is SingerRow row)
                PerformerDoubleClicked(row.Performer);
        };
        _songs.DoubleTapped += (_, e) =>
        {
            if (Look.IsOnRow(e) && SelectedSong is not null)
                PlaySelected();
        };
        // Runs through RunAsync, so a RotationChanged that arrives while another operation runs is
        // dropped, not queued. The reload keeps the selected performer.
        _events.RotationChanged += async (_, _) => await RunAsync(() => LoadRotationAsync(selectPerformerId: SelectedPerformer?.Id));
        // Only a change of turn order redraws the screen; other settings changes leave it alone.
        _settings.Changed += async (_, _) => { if (InQueue != _shownAsQueue) await ChangeTurnOrderAsync(); };
        // The result is posted onto the UI thread before OnSilenceFound touches the performers and
        // grids.
        _silenceFinder.SilenceFound += (_, e) => Dispatcher.UIThread.Post(() => OnSilenceFound(e));
        // Waits for any running operation, loads the lists keeping the selection, then lists the
        // venues.
        _view.Loaded += async (_, _) =>
        {
            await WhenFreeAsync(ReloadKeepingSelectionAsync);
            await ShowVenuesAsync();
        };

        // The player panel reports songs starting, Stop pressed and a key to save; SongFinished
        // comes from the song player and is posted onto the UI thread first.
        _player.SongStarted += (_, song) => SongStarted(song);
        _player.StopPressed += (_, _) => Stopped();
        _player.KeyToSave += async (_, song) => await SaveNowPlayingKeyAsync(song);
        _playback.SongFinished += (_, song) => Dispatcher.UIThread.Post(() => SongFinished(song));
        _events.PlayRequested += (_, song) => PlayRequested(song);
        // Sets pane and button visibility from the settings before anything is loaded.
        ShowTurnOrder();
        UpdateButtons();
    }

    public string NavigationText => InQueue ? "Queue" : "Rotation";
    public Control View { get; }

    /// <summary>Right-clicking Rotation in the sidebar lets the host switch to
    /// the other way of taking turns; the screen is then redrawn for it.</summary>
    public ContextMenu NavigationMenu => _turnsMenu ??= MakeTurnsMenu();

    public event EventHandler<string>? StatusMessage;
    public event EventHandler? StateChanged;

    /// <summary>
    /// Read live from the settings each time; _shownAsQueue holds the value the layout was drawn
    /// for.
    /// </summary>
    private bool InQueue => _settings.Settings.UsesQueue;

    private Performer? SelectedPerformer =>
        (_singers.SelectedItem as SingerRow)?.Performer;

    private PerformerSong? SelectedSong =>
        (_songs.SelectedItem as SongRow)?.Item;

    /// <summary>
    /// The selected song's index in the performer's whole Songs list, not in the filtered rows, so
    /// it stays correct while a filter is on; -1 when no singer or song is selected.
    /// </summary>
    private int SongIndex => SelectedPerformer is { } performer && SelectedSong is { } song
        ? performer.Songs.FindIndex(s => s.Id == song.Id)
        : -1;

    private List<Performer> Performers => _performers;

    /// <summary>
    /// For example, in a rotation with a singer selected this reads "Add to " followed by that
    /// singer's name; with none selected, "Add to Singer".
    /// </summary>
    public string AddButtonText => InQueue
        ? "Add to Queue..."
        : (SelectedPerformer is { } performer
            ? "Add to " + performer.SingerName
            : "Add to Singer");

    public bool CanAddSong => !_busy && SelectedPerformer is not null;

    /// <summary>
    /// True while paused even with no song selected, because Play then resumes the list.
    /// </summary>
    public bool CanPlay => SelectedSong is not null || _paused;

    /// <summary>
    /// The tip follows PlaySelected's cases in order: resume when paused, otherwise the queue, a
    /// list that plays through, or one song.
    /// </summary>
    public string PlayToolTip => _paused
        ? "Carry on with the list (Alt+P)"
        : (InQueue
            ? "Play the queue from the selected song (Alt+P)"
            : SelectedPerformer?.PlaysThrough == true
                ? "Play the selected singer's list from the selected song (Alt+P)"
                : "Play the selected singer's selected song (Alt+P)");

    /// <summary>The platform's command modifier as shown on the buttons: Ctrl on
    /// Windows and Linux, Cmd on macOS.</summary>
    private static string CommandKey => OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl";

    /// <summary>
    /// An exact match, so Ctrl+Shift+Up or Ctrl+Alt+Down doesn't count as a command.
    /// </summary>
    private static bool IsCommand(KeyModifiers modifiers) =>
        modifiers == KeyModifiers.Control || modifiers == KeyModifiers.Meta;

    /// <summary>
    /// Four rows: the venue row, the singer buttons, the grid, which takes the spare height, and
    /// the summary.
    /// </summary>
    private Control BuildSingersPanel()
    {
        var singerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        singerButtons.Children.Add(_moveSingerUp);
        singerButtons.Children.Add(_moveSingerDown);
        singerButtons.Children.Add(_addSinger);
        singerButtons.Children.Add(_removeSinger);
        singerButtons.Children.Add(_clearRotation);
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(6), RowSpacing = 4 };
        Look.Put(panel, BuildVenueRow(), 0, 0);
        Look.Put(panel, singerButtons, 1, 0);
        Look.Put(panel, _singers, 2, 0);
        Look.Put(panel, _summary, 3, 0);
        return panel;
    }

    /// <summary>The venue tonight's show is at, if any.</summary>
    private Grid BuildVenueRow()
    {
        // Hidden until ShowVenuesAsync finds venues in use and at least one saved.
        _venueRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6, IsVisible = false };
        Look.Put(_venueRow, new TextBlock { Text = "Venue:", VerticalAlignment = VerticalAlignment.Center }, 0, 0);
        Look.Put(_venueRow, _venueList, 0, 1);
        ToolTip.SetTip(_venueList, "Where tonight's show is: singers who sing tonight join it, and come first when choosing a singer");
        _venueList.SelectionChanged += async (_, _) => await ChooseTonightAsync();
        _events.VenuesChanged += async (_, _) => await ShowVenuesAsync();
        // Re-lists the venues only when UseVenues differs from what the list was last built for.
        _settings.Changed += async (_, _) =>
        {
            var usesVenues = _settings.Settings.UseVenues;
            if (usesVenues != _listedUsingVenues) await ShowVenuesAsync();
        };
        return _venueRow;
    }

    /// <summary>Lists the venues, and shows or hides their list and its label
    /// to match whether venues are used and any are saved. Without venues, no
    /// venue is left as tonight's.</summary>
    private async Task ShowVenuesAsync()
    {
        // Hides the row at once when venues are off, before the saved venues are read.
        var usesVenues = _settings.Settings.UseVenues;
        _listedUsingVenues = usesVenues;
        if (!usesVenues && _venueRow is not null) _venueRow.IsVisible = false;
        List<Singers.VenueService.VenueSummary> venues;
        try
        {
            venues = await _venues.GetVenuesAsync();
            if (_venueRow is not null) _venueRow.IsVisible = usesVenues && venues.Count > 0;
            // With venues off, a venue still marked as tonight's is cleared, and the other screens
            // are told through both events.
            if (!usesVenues)
            {
                if (venues.Any(v => v.Tonight))
                {
                    await _venues.SetTonightAsync(null);
                    _events.RaiseVenuesChanged();
                    _events.RaiseSingersChanged();
                }
                return;
            }
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAsync(View, ex.Message, "Venues");
            return;
        }
        // Set while the dropdown is filled, so ChooseTonightAsync ignores the selection made here.
        _showingVenues = true;
        try
        {
            var choices = new List<VenueChoice> { new(null, "No venue") };
            choices.AddRange(venues.Select(venue => new VenueChoice(venue, venue.Name)));
            _venueList.ItemsSource = choices;
            // "No venue" is at index 0, so each venue sits one place later than in venues.
            // FindIndex gives -1 when none is tonight's, and -1 + 1 = 0 selects "No venue"; the
            // third venue being tonight's gives 2 + 1 = 3.
            _venueList.SelectedIndex = venues.FindIndex(v => v.Tonight) + 1;
        }
        finally
        {
            _showingVenues = false;
        }
    }

    /// <summary>Saves the dropdown's venue as the one tonight is at. Nothing is
    /// done when <see cref="_showingVenues"/> says the change came from the screen.</summary>
    private async Task ChooseTonightAsync()
    {
        // Choosing "No venue" passes a null id to SetTonightAsync, which leaves no venue as
        // tonight's.
        if (_showingVenues || _venueList.SelectedItem is not VenueChoice choice) return;
        try
        {
            await _venues.SetTonightAsync(choice.Venue?.Id);
            _events.RaiseVenuesChanged();
            _events.RaiseSingersChanged();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAsync(View, ex.Message, "Venues");
        }
    }

    private Control BuildSongsPanel()
    {
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each control keeps its own left margin and gets 4 right and below, so wrapped rows are
        // spaced evenly.
        foreach (var button in new Control[] { _moveSongUp, _moveSongDown, _removeSong, _saveAsSetList, _clearSongs, _keyDown, _keyUp, _pauseAfterThis, _pauseBeforeSelected, _pauseEachSong, _songFilter })
        {
            button.Margin = new Thickness(button.Margin.Left, 0, 4, 4);
            buttons.Children.Add(button);
        }
        // Set after the loop, which gave the filter a left margin of 0, so the filter box stands 8
        // pixels apart from the tick box.
        _songFilter.Margin = new Thickness(8, 0, 4, 4);
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(6), RowSpacing = 4 };
        Look.Put(panel, buttons, 0, 0);
        Look.Put(panel, _songs, 1, 0);
        Look.Put(panel, _queueSummary, 2, 0);
        return panel;
    }

    private void WireButtons()
    {
        // Most buttons run their work through RunAsync here. AddSingerAsync and the pause buttons
        // call RunAsync themselves after their own checks, and the tick box's handler saves the
        // setting.
        _moveSingerUp.Click += async (_, _) => await RunAsync(() => MoveSelectedPerformerAsync(-1));
        _moveSingerDown.Click += async (_, _) => await RunAsync(() => MoveSelectedPerformerAsync(1));
        _addSinger.Click += async (_, _) => await AddSingerAsync();
        _removeSinger.Click += async (_, _) => await RunAsync(RemovePerformerAsync);
        _clearRotation.Click += async (_, _) => await RunAsync(ClearRotationAsync);

        _moveSongUp.Click += async (_, _) => await RunAsync(() => MoveSelectedSongAsync(-1));
        _moveSongDown.Click += async (_, _) => await RunAsync(() => MoveSelectedSongAsync(1));
        _removeSong.Click += async (_, _) => await RunAsync(RemoveSongAsync);
        _saveAsSetList.Click += async (_, _) => await RunAsync(SaveQueueAsSetListAsync);
        _clearSongs.Click += async (_, _) => await RunAsync(ClearSongsAsync);
        _keyDown.Click += async (_, _) => await RunAsync(() => ChangeSongKeyAsync(-1));
        _keyUp.Click += async (_, _) => await RunAsync(() => ChangeSongKeyAsync(1));
        _pauseAfterThis.Click += async (_, _) => await PauseAfterThisAsync();
        _pauseBeforeSelected.Click += async (_, _) => await PauseBeforeSelectedAsync();
        _pauseEachSong.IsCheckedChanged += async (_, _) => await PauseEachSongChangedAsync();
        AddSongFilter();
    }

    /// <summary>The keyboard commands of each grid, and the Alt shortcuts of the
    /// buttons, which work only while their button is shown and enabled.</summary>
    private void WatchKeys()
    {
        // Handled on the tunnel route, so setting Handled keeps the grid's own Up and Down
        // handling from moving the selection. F2 renames only with no modifiers and only when
        // CanRename.
        _singers.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            Func<Task>? operation = e.Key switch
            {
                Key.Up when IsCommand(e.KeyModifiers) => () => MoveSelectedPerformerAsync(-1),
                Key.Down when IsCommand(e.KeyModifiers) => () => MoveSelectedPerformerAsync(1),
                Key.F2 when e.KeyModifiers == KeyModifiers.None && CanRename => RenamePerformerAsync,
                _ => null
            };
            if (operation is null) return;
            e.Handled = true;
            await RunAsync(operation);
        }, RoutingStrategies.Tunnel);
        _songs.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // Delete removes the song. Numpad plus, or the =/+ key with or without Shift, raises
            // the key; numpad minus or the minus key lowers it. Ctrl or Cmd with Up or Down moves
            // the song.
            Func<Task>? operation = (e.Key, e.KeyModifiers) switch
            {
                (Key.Delete, KeyModifiers.None) => RemoveSongAsync,
                (Key.Add, KeyModifiers.None) or (Key.OemPlus, KeyModifiers.None or KeyModifiers.Shift) => () => ChangeSongKeyAsync(1),
                (Key.Subtract or Key.OemMinus, KeyModifiers.None) => () => ChangeSongKeyAsync(-1),
                (Key.Up, var modifiers) when IsCommand(modifiers) => () => MoveSelectedSongAsync(-1),
                (Key.Down, var modifiers) when IsCommand(modifiers) => () => MoveSelectedSongAsync(1),
                _ => null
            };
            if (operation is null) return;
            e.Handled = true;
            await RunAsync(operation);
        }, RoutingStrategies.Tunnel);
        // Catches Alt+N, Alt+R and Alt+S anywhere in the screen. Raising Click runs the same
        // handler as a mouse click, and the visibility check means Alt+N does nothing in queue
        // mode, where the add singer button is hidden.
        _view.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.KeyModifiers != KeyModifiers.Alt) return;
            var target = e.Key switch
            {
                Key.N => (Button)_addSinger,
                Key.R => _removeSinger,
                Key.S => _removeSong,
                _ => null
            };
            if (target is null || !target.IsEffectivelyVisible || !target.IsEffectivelyEnabled) return;
            e.Handled = true;
            target.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }, RoutingStrategies.Tunnel);
    }

    private ContextMenu MakeTurnsMenu()
    {
        var switchItem = new MenuItem();
        switchItem.Click += (_, _) =>
        {
            // Flips the turn order in the settings. A save that fails on file access is swallowed;
            // the in-memory setting has already changed.
            _settings.Settings.TurnOrder = _settings.Settings.UsesQueue ? TurnOrder.Rotation : TurnOrder.Queue;
            try
            {
                _settings.Save();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        };
        var menu = new ContextMenu { ItemsSource = new[] { switchItem } };
        // The header is worked out each time the menu opens, so it always names the other turn
        // order.
        menu.Opening += (_, _) => switchItem.Header = _settings.Settings.UsesQueue ? "Switch to Rotation" : "Switch to Queue";
        return menu;
    }

    /// <summary>Shows the singers' pane for a rotation, or hides it for a queue.</summary>
    private void ShowTurnOrder()
    {
        // Records the order drawn, which the settings Changed handler compares with InQueue.
        _shownAsQueue = InQueue;
        _singersPanel.IsVisible = !InQueue;
        _divider.IsVisible = !InQueue;
        var singersColumn = _view.ColumnDefinitions[0];
        // MinWidth must drop to 0 as well; otherwise the 300-pixel minimum would keep space for
        // the hidden pane.
        singersColumn.MinWidth = InQueue ? 0 : 300;
        singersColumn.Width = InQueue ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
        _queueSingerColumn.IsVisible = InQueue;
        _pauseEachSong.IsVisible = InQueue;
        _saveAsSetList.IsVisible = InQueue;
        // _showingPauseEachSong makes PauseEachSongChangedAsync return at once, so showing the
        // setting doesn't save it or reload.
        _showingPauseEachSong = true;
        _pauseEachSong.IsChecked = _settings.Settings.QueuePausesAfterEachSong;
        _showingPauseEachSong = false;
        _summary.IsVisible = !InQueue;
        _queueSummary.IsVisible = InQueue;
    }

    private async Task ChangeTurnOrderAsync()
    {
        // Ends any run first, so a list from the old turn order doesn't go on playing once the
        // lists are replaced.
        EndRun();
        ShowTurnOrder();
        await WhenFreeAsync(() => LoadRotationAsync());
    }

    /// <summary>
    /// Gives "the queue" for the queue, otherwise the singer's name followed by "'s list".
    /// </summary>
    private static string ListName(Performer performer) =>
        performer.IsQueue ? "the queue" : performer.SingerName + "'s list";

    /// <summary>
    /// Builds the singer and song context menus and makes a right-click select the row under the
    /// pointer first.
    /// </summary>
    private void SetUpRotationMenus()
    {
        var makeNextUpItem = MenuAction("Make Next Up", MakeNextUpAsync);
        var renamePerformerItem = MenuAction("Rename...", RenamePerformerAsync);
        renamePerformerItem.InputGesture = new KeyGesture(Key.F2);
        var makeOneOffItem = MenuAction("Make One-off...", MakeOneOffAsync);
        var saveSingerItem = MenuAction("Save Singer", SaveSingerAsync);
        var removePerformerItem = MenuAction("Remove Singer...", RemovePerformerAsync);
        var singerMenu = new ContextMenu
        {
            ItemsSource = new Control[] { makeNextUpItem, renamePerformerItem, makeOneOffItem, saveSingerItem, new Separator(), removePerformerItem }
        };
        singerMenu.Opening += (_, e) =>
        {
            // The singer menu doesn't open while busy or with no singer selected. Make Next Up is
            // off for the singer already next up. Rename, Make One-off and Save Singer appear only
            // when CanRename; One-off only for saved singers, Save only for unsaved ones.
            e.Cancel = _busy || SelectedPerformer is null;
            makeNextUpItem.IsEnabled = SelectedPerformer?.Id != _nextUpPerformerId;
            renamePerformerItem.IsVisible = CanRename;
            makeOneOffItem.IsVisible = CanRename && SelectedPerformer?.SingerId is not null;
            saveSingerItem.IsVisible = CanRename && SelectedPerformer is { SingerId: null };
            removePerformerItem.Header = SelectedPerformer?.PlaysThrough == true ? "Remove Set List..." : "Remove Singer...";
        };
        _singers.ContextMenu = singerMenu;

        // The first function reports the selected song's break and its length, or null with no
        // song. The second saves a new break through RunAsync and reloads keeping the selection.
        // The last reads the HideMusic setting each time it is asked.
        var breakItem = BreakMenu.Submenu(_view,
            () => SelectedSong is { } song ? (song.BreakBefore, song.BreakBeforeMs) : null,
            (kind, ms) => RunAsync(async () =>
            {
                if (SelectedSong is not { } song) return;
                await _rotation.SetBreakAsync(song.Id, kind, ms);
                await ReloadKeepingSelectionAsync();
            }),
            () => !_settings.Settings.HideMusic);
        var breakSeparator = new Separator();
        var removeSongItem = MenuAction("Remove Song", RemoveSongAsync);
        var songMenu = new ContextMenu { ItemsSource = new Control[] { breakItem, breakSeparator, removeSongItem } };
        // Breaks belong to lists that play through, so the break item and its separator are shown
        // only for those.
        songMenu.Opening += (_, e) =>
        {
            e.Cancel = _busy || SelectedSong is null;
            var playsThrough = SelectedPerformer?.PlaysThrough == true;
            breakSeparator.IsVisible = playsThrough;
            breakItem.IsVisible = playsThrough;
        };
        _songs.ContextMenu = songMenu;

        // A right-click selects the row under it, so the menu acts on that row.
        foreach (var grid in new[] { _singers, _songs })
        {
            // Tunnel with handledEventsToo, so the row is selected even when the grid marks the
            // press handled, and before the context menu opens.
            grid.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                if (!e.GetCurrentPoint(grid).Properties.IsRightButtonPressed) return;
                if ((e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true)?.DataContext is { } row)
                    grid.SelectedItem = row;
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
        }
    }

    /// <summary>
    /// Menu clicks run through RunAsync, so they keep the one-operation-at-a-time rule too.
    /// </summary>
    private MenuItem MenuAction(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => await RunAsync(action);
        return item;
    }

    /// <summary>
    /// In queue mode the single queue is wrapped in a list, so the rest of the screen treats it as
    /// a rotation of one performer. selectPerformerId takes priority over selectIndex in
    /// ShowSingers.
    /// </summary>
    private async Task LoadRotationAsync(int? selectPerformerId = null, int? selectIndex = null)
    {
        _performers = InQueue
            ? new List<Performer> { await _rotation.GetQueueAsync() }
            : await _rotation.ListQueueAsync();
        _nextUpPerformerId = InQueue ? null : _performers.Find(p => p.NextUp)?.Id;
        ShowSingers(selectPerformerId, selectIndex);
        PublishUpNext();
        ShowRotationSummary();
    }

    /// <summary>
    /// Rebuilds the singer rows from _performers and selects the wanted performer, then shows that
    /// performer's songs.
    /// </summary>
    private void ShowSingers(int? selectPerformerId, int? selectIndex = null, bool keepSong = false)
    {
        // Taken before ItemsSource is replaced, which changes what SelectedPerformer and SongIndex
        // return.
        var previousPerformerId = SelectedPerformer?.Id;
        var previousSong = SongIndex;
        var rows = _performers.Select(p =>
        {
            var time = TimeToSing(p.Songs);
            return new SingerRow(p, p.Id == _nextUpPerformerId, time.ToCellText(), time.ToToolTip());
        }).ToList();
        // A performer id that isn't found gives -1, clamped to the first row below. selectIndex is
        // used when no id is given; with neither, the first row is chosen.
        var index = selectPerformerId is { } id
            ? rows.FindIndex(r => r.Performer.Id == id)
            : selectIndex ?? 0;
        _filling = true;
        try
        {
            _singers.ItemsSource = rows;
            // Math.Clamp keeps the index on a row: removing the last of three singers passes index
            // 2, and with two rows left it becomes 1.
            _singers.SelectedItem = rows.Count == 0 ? null : rows[Math.Clamp(index, 0, rows.Count - 1)];
        }
        finally
        {
            _filling = false;
        }
        // Scrolls only after _filling is cleared, once the selection is in place.
        if (_singers.SelectedItem is { } selected) Reveal(_singers, selected);
        var samePerformer = SelectedPerformer?.Id == previousPerformerId;
        // The grid's SelectionChanged was muted, so the songs are shown here directly. The old
        // song place is kept only when keepSong is set and the same performer is still selected;
        // Math.Max turns -1 (no song) into 0.
        OnPerformerChosen(keepSong && samePerformer ? Math.Max(previousSong, 0) : 0);
    }

    private void OnPerformerChosen(int songIndex)
    {
        // The filter is emptied first when the performer changed, so ShowSongs below lists the new
        // performer's songs unfiltered.
        ClearSongFilterForAnotherSinger();
        ShowSongs(songIndex);
        UpdateButtons();
    }

    /// <summary>
    /// Rebuilds the song rows for the selected performer through the filter, then selects the song
    /// at songIndex.
    /// </summary>
    private void ShowSongs(int songIndex)
    {
        var text = SongFilterText;
        // Each SongRow keeps SkipsBreaks as it is now, so its break tip changes only when the rows
        // are rebuilt.
        var skips = SkipsBreaks;
        var rows = (SelectedPerformer?.Songs ?? new List<PerformerSong>())
            .Where(song => text.Length == 0 || SongMatches(song, text))
            .Select(song => new SongRow(song, skips))
            .ToList();
        _shownSongs = rows;
        _filling = true;
        try
        {
            _songs.ItemsSource = rows;
            // The selection is cleared under _filling, so no stale row stays selected before
            // SelectSong picks one.
            _songs.SelectedItem = null;
        }
        finally
        {
            _filling = false;
        }
        SelectSong(songIndex);
    }

    /// <summary>Selects the song at this place on the selected list, or the first
    /// song shown when that one is filtered out.</summary>
    private void SelectSong(int index)
    {
        // Example: index 4 names the fifth song; when that song is filtered out, or the index is
        // outside the list, the first row shown is selected instead, and nothing when no rows are
        // shown.
        var songs = SelectedPerformer?.Songs ?? new List<PerformerSong>();
        var wanted = index >= 0 && index < songs.Count ? songs[index] : null;
        var row = _shownSongs.Find(r => r.Item.Id == wanted?.Id) ?? _shownSongs.FirstOrDefault();
        _filling = true;
        try
        {
            _songs.SelectedItem = row;
        }
        finally
        {
            _filling = false;
        }
        if (row is not null) Reveal(_songs, row);
        // Updates the buttons, since the song selection was set under _filling and
        // SelectionChanged didn't run for it.
        UpdateButtons();
    }

    /// <summary>
    /// In queue mode, asks which singer the song is for; in a rotation, adds it to the selected
    /// singer's list, doing nothing when no singer is selected.
    /// </summary>
    public Task AddSongAsync(CatalogSong song)
    {
        if (InQueue) return AddChosenQueueSongAsync(song);
        if (SelectedPerformer is not { } performer) return Task.CompletedTask;
        return RunAsync(() => AddCatalogSongAsync(song, performer));
    }

    /// <summary>
    /// Always asks which singer the song is for, offering the singers in the rotation and the saved
    /// ones.
    /// </summary>
    public async Task AddChosenSongAsync(CatalogSong song)
    {
        if (InQueue)
        {
            await AddChosenQueueSongAsync(song);
            return;
        }
        var performers = Performers;
        var saved = await _rotation.GetSingersAsync();
        var choice = await SingerChoiceWindow.AskAsync(_view, song, performers, saved, SelectedPerformer);
        if (choice is null) return;
        var newName = choice.SavedSinger?.Name ?? choice.NewSingerName!;
        // A performer chosen in the window is used as it is. A saved singer chosen without one
        // gets a new performer. A typed name is matched against the rotation ignoring case in the
        // current culture, so typing an existing singer's name reuses that singer.
        var performer = choice.Performer ?? (choice.SavedSinger is not null
            ? null
            : performers.Find(p => string.Equals(p.SingerName, newName, StringComparison.CurrentCultureIgnoreCase)));
        // The one-off choice counts only for a typed new name, never for a saved singer.
        await AddSongForSingerAsync(song, performer, newName, choice.SavedSinger is null && choice.OneOff, choice.KeyChange);
    }

    private async Task AddSingerAsync()
    {
        // Does nothing in queue mode or while busy; the window is shown before RunAsync, so the
        // check is made here.
        if (InQueue || _busy) return;
        var performers = Performers;
        List<RotationService.SavedSinger> saved;
        try
        {
            saved = await _rotation.GetSingersAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await ShowErrorAsync(ex);
            return;
        }
        var choice = await SingerChoiceWindow.AskAsync(_view, null, performers, saved, null);
        if (choice is null) return;
        var name = choice.SavedSinger?.Name ?? choice.NewSingerName!;
        await RunAsync(async () =>
        {
            // A typed name already in the rotation, compared ignoring case, selects that singer
            // and reports it instead of adding a second one.
            if (choice.SavedSinger is null && performers.Find(p => string.Equals(p.SingerName, name, StringComparison.CurrentCultureIgnoreCase)) is { } current)
            {
                ShowSingers(current.Id);
                ShowStatus(current.SingerName + " is already in the rotation.");
                return;
            }
            var performer = await _rotation.AddPerformerAsync(name, oneOff: choice.SavedSinger is null && choice.OneOff);
            await LoadRotationAsync(selectPerformerId: performer.Id);
            // The Singers screen is told only when the new performer is linked to a saved singer.
            if (performer.SingerId is not null) _events.RaiseSingersChanged();
        });
    }

    /// <summary>
    /// Adds a song to the queue for a singer chosen in a window. insertIndex, when given, is the
    /// place in the queue's list from a drop; it works only while the selected performer is the
    /// queue.
    /// </summary>
    private async Task AddChosenQueueSongAsync(CatalogSong song, int? insertIndex = null)
    {
        if (SelectedPerformer is not { IsQueue: true } queue) return;
        List<RotationService.SavedSinger> singers;
        try
        {
            singers = await _rotation.GetSingersAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await ShowErrorAsync(ex);
            return;
        }
        var choice = await QueueSingerChoiceWindow.AskAsync(_view, song, singers);
        if (choice is null) return;
        await RunAsync(async () =>
        {
            // Three cases: a chosen saved singer brings its name and id; a new one-off name has no
            // id; any other new name is saved first, and the id SaveSingerAsync returns is used.
            var singer = choice.Singer is { } saved
                ? new RotationService.QueueSinger(saved.Name, saved.Id)
                : choice.OneOff
                    ? new RotationService.QueueSinger(choice.NewSingerName!, null)
                    : new RotationService.QueueSinger(choice.NewSingerName!, await _rotation.SaveSingerAsync(choice.NewSingerName!));
            await AddCatalogSongAsync(song, queue, insertIndex, choice.KeyChange, singer);
            // Only the third case saved a singer, so only it tells the Singers screen.
            if (choice.Singer is null && !choice.OneOff) _events.RaiseSingersChanged();
        });
    }

    /// <summary>
    /// A null performer means a new singer joins the rotation; the performer is created before the
    /// song is added.
    /// </summary>
    private Task AddSongForSingerAsync(CatalogSong song, Performer? performer, string? newName, bool oneOff, int keyChange) =>
        RunAsync(async () =>
        {
            var joined = performer is null;
            performer ??= await _rotation.AddPerformerAsync(newName!, oneOff);
            await AddCatalogSongAsync(song, performer, keyChange: keyChange);
            // AddCatalogSongAsync already reloads selecting the performer when the song goes in,
            // so this reload runs only when that returned early, such as on a problem, so the new
            // singer is still shown.
            if (joined && SelectedPerformer?.Id != performer.Id) await LoadRotationAsync(selectPerformerId: performer.Id);
            if (joined && performer.SingerId is not null) _events.RaiseSingersChanged();
        });

    /// <summary>
    /// Adds a song from the collection to a list and selects it there. A problem is only reported;
    /// a song already on the list is selected instead of added twice.
    /// </summary>
    private async Task AddCatalogSongAsync(CatalogSong song, Performer performer, int? insertIndex = null, int keyChange = 0, RotationService.QueueSinger? singer = null)
    {
        var result = await _rotation.AddSongAsync(performer.Id, song, insertIndex, keyChange, singer);
        if (result.Problem is { } problem)
        {
            ShowStatus(problem);
            return;
        }
        if (result.AlreadyOnList)
        {
            ShowExistingSong(performer.Id, result.SongId!.Value);
            ShowStatus(song.SongName + " is already on " + performer.SingerName + "'s list");
            return;
        }
        // Tells the silence finder about the file; its SilenceFound results are applied in
        // OnSilenceFound.
        _silenceFinder.SongAdded(song.FilePath);
        if (result.SavedToSinger) _events.RaiseSingersChanged();
        await LoadRotationAsync(selectPerformerId: performer.Id);
        if (singer is not null) ShowStatus($"Added {song.SongName} for {singer.Name} to the queue");
        // The new song is found by id after the reload, since an insert index can put it anywhere
        // in the list.
        var index = SelectedPerformer?.Songs.FindIndex(s => s.Id == result.SongId) ?? -1;
        if (index >= 0) SelectSong(index);
    }

    /// <summary>Selects a song that's already on a singer's list, showing that
    /// singer first when another one is selected.</summary>
    private void ShowExistingSong(int performerId, int performerSongId)
    {
        // Looks the performer up in _performers, so the song index comes from the freshly loaded
        // list.
        var performer = _performers.Find(p => p.Id == performerId);
        if (performer is null) return;
        if (SelectedPerformer?.Id != performerId) ShowSingers(performerId);
        var index = performer.Songs.FindIndex(s => s.Id == performerSongId);
        if (index >= 0) SelectSong(index);
    }

    /// <summary>Moves a song on the selected singer's list and saves the new
    /// order; not while the songs are filtered.</summary>
    private async Task MoveSongAsync(int fromIndex, int toIndex)
    {
        // Moves are refused while filtered. The drop handler's indexes come from the shown rows,
        // which match the performer's Songs indexes only when nothing is filtered out.
        if (SongsFiltered) return;
        if (SelectedPerformer is not { } performer
            || fromIndex == toIndex
            || toIndex < 0 || toIndex >= performer.Songs.Count
            || fromIndex < 0 || fromIndex >= performer.Songs.Count) return;
        // toIndex is the song's new place. After the reload the song at that place is selected, so
        // the selection follows the moved song.
        await _rotation.MoveSongInQueueAsync(performer.Songs[fromIndex].Id, toIndex);
        await LoadRotationAsync(selectPerformerId: performer.Id);
        SelectSong(toIndex);
    }

    /// <summary>Puts the selected song one place up or down its singer's list.</summary>
    private Task MoveSelectedSongAsync(int offset)
    {
        // Example: the third song moved up passes 2 and 1. The first song moved up passes 0 and
        // -1, which MoveSongAsync's range check refuses.
        var at = SongIndex;
        return at < 0 ? Task.CompletedTask : MoveSongAsync(at, at + offset);
    }

    private async Task RemoveSongAsync()
    {
        if (SelectedPerformer is not { } performer || SelectedSong is not { } song) return;
        // Taken before removal, so the selection stays at the same place. Math.Min keeps it on the
        // list: removing the third of three songs leaves two, and the second is selected.
        var index = SongIndex;
        await _rotation.RemoveSongAsync(song.Id);
        await LoadRotationAsync(selectPerformerId: performer.Id);
        var count = SelectedPerformer?.Songs.Count ?? 0;
        if (count > 0) SelectSong(Math.Min(index, count - 1));
    }

    /// <summary>
    /// Hours appear only for an hour or more, and minutes aren't padded: 3725 seconds gives
    /// "1:02:05", 75 seconds gives "1:15".
    /// </summary>
    private static string FormatLength(TimeSpan time) =>
        time.TotalHours >= 1
            ? (int)time.TotalHours + ":" + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00")
            : (int)time.TotalMinutes + ":" + time.Seconds.ToString("00");

    /// <summary>The number of songs on the lists of every singer in the
    /// rotation, played or not, for the Clear Rotation confirmation.</summary>
    private int QueuedSongCount => _performers.Sum(p => p.Songs.Count);

    /// <summary>Takes out every song on the selected list, played or not: all of
    /// a singer's, or all of the queue's. The singer stays in the rotation, and
    /// a saved singer keeps its history.</summary>
    private async Task ClearSongsAsync()
    {
        // Nothing happens for a list with no songs; the pattern binds the song count for the
        // message.
        if (SelectedPerformer is not { } performer || performer.Songs is not { Count: > 0 and var count }) return;
        // Example: a single song in the queue asks "Take the 1 song out of the queue?"; a singer's
        // 12 songs ask to remove all 12 from that singer's list.
        var message = performer.IsQueue
            ? (count == 1 ? "Take the 1 song" : $"Take all {count:N0} songs") + " out of the queue?\n\nSaved singers keep their history. This can't be undone."
            : (count == 1 ? "Remove the 1 song" : $"Remove all {count:N0} songs") + $" from {performer.SingerName}'s list?\n\n{performer.SingerName} stays in the rotation. This can't be undone.";
        if (!await Dialogs.AskAsync(_view, message, performer.IsQueue ? "Clear Queue" : "Clear Songs", defaultNo: true)) return;
        await _rotation.ClearListAsync(performer.Id);
        await LoadRotationAsync(selectPerformerId: performer.Id);
    }

    /// <summary>The songs in the queue's list that haven't been sung yet, which is
    /// what the actions that turn it into something else work from.</summary>
    private List<Singers.SingerService.SongToQueue> QueueSongsToSave()
    {
        // Empty outside queue mode, which keeps Save as Set List disabled in a rotation. Only
        // unsung songs are taken, in list order by Position.
        if (!InQueue || _performers.Find(p => p.IsQueue) is not { } queue) return [];
        return queue.Songs.Where(s => s.PlayedAt is null).OrderBy(s => s.Position)
            .Select(s => new Singers.SingerService.SongToQueue(
                s.SongName, s.ArtistName, s.DiscName, s.FilePath, s.KeyChange, s.BreakBefore, s.BreakBeforeMs)).ToList();
    }

    /// <summary>Saves the queue as a set list in the Singer database: the name
    /// chooser offers the ones already saved, and a name that's already a saved
    /// set list replaces its songs (with a confirmation); any other name makes a
    /// set list called that.</summary>
    private async Task SaveQueueAsSetListAsync()
    {
        // Does nothing when the queue has no unsung songs to save.
        var songs = QueueSongsToSave();
        if (songs.Count == 0) return;
        var singers = await _singerService.GetSingersAsync();
        // Only saved entries that play through are offered as existing set lists.
        var choice = await SaveSetListWindow.AskAsync(_view, songs.Count, singers.Where(s => s.PlaysThrough).ToList());
        if (choice is null) return;
        var name = choice.SetList?.Name ?? choice.NewName!;
        // The name is matched against every saved singer and set list, ignoring case, so a typed
        // name that belongs to a singer is caught below.
        var existing = singers.Find(s => string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase));
        if (existing is not null && !existing.PlaysThrough)
        {
            await Dialogs.ShowAsync(_view, existing.Name + " is a singer, not a set list: choose another name for the set list.", "Save Queue as Set List");
            return;
        }
        // Replacing the songs of an existing set list that has any is asked first; an empty one is
        // filled without asking.
        if (existing is { SongCount: > 0 } && !await Dialogs.AskAsync(_view,
            "Replace the " + (existing.SongCount == 1 ? "1 song" : $"{existing.SongCount:N0} songs") + $" in the {existing.Name} set list " +
            "with the queue's " + (songs.Count == 1 ? "1 song" : $"{songs.Count:N0} songs") + "?\n\nThis can't be undone.",
            "Save Queue as Set List", defaultNo: true)) return;
        // The existing set list's own spelling of the name is kept; the count returned is the
        // number of songs saved, shown in the status.
        var (_, count) = await _singerService.SaveSetListAsync(existing?.Name ?? name, songs);
        _events.RaiseSingersChanged();
        ShowStatus($"Saved the queue as the {existing?.Name ?? name} set list ({(count == 1 ? "1 song" : $"{count:N0} songs")})");
    }

    /// <summary>Takes every singer and their songs off the rotation, after
    /// asking. Saved singers keep their history.</summary>
    private async Task ClearRotationAsync()
    {
        // Counts every singer and every song on their lists, sung or not, for the message.
        var singers = _performers.Count;
        if (singers == 0) return;
        var songs = QueuedSongCount;
        // Example: two singers with five songs give "Remove all 2 singers and their 5 songs from
        // the rotation?"; singers with no songs leave the song part out.
        var message = (singers == 1 ? "Remove the 1 singer" : $"Remove all {singers:N0} singers") +
            (songs == 0 ? "" : songs == 1 ? " and their 1 song" : $" and their {songs:N0} songs") +
            " from the rotation?\n\nSaved singers keep their history on the Singers & Sets screen. This can't be undone.";
        if (!await Dialogs.AskAsync(_view, message, "Clear Rotation", defaultNo: true)) return;
        await _rotation.ClearAsync();
        // Reloads with no selection wanted, so the first row, if any, is selected.
        await LoadRotationAsync();
    }

    /// <summary>
    /// Raises or lowers the selected song's key by a semitone and saves it. When SongKey.Clamp
    /// gives back the key the song already has, nothing is saved.
    /// </summary>
    private async Task ChangeSongKeyAsync(int offset)
    {
        if (SelectedPerformer is not { } performer || SelectedSong is not { } song) return;
        var keyChange = SongKey.Clamp(song.KeyChange + offset);
        if (keyChange == song.KeyChange) return;
        var index = SongIndex;
        var historyChanged = await _rotation.SetKeyChangeAsync(song.Id, keyChange);
        // When this song is the one playing, the key is changed live; if SetKeyChange returns
        // false the status says it applies the next time.
        if (_playback.Current?.PerformerSongId == song.Id && !_playback.SetKeyChange(keyChange))
            ShowStatus(song.SongName + " will be in its new key the next time it's played");
        // The player panel is told of the new key in either case.
        _player.SongKeyChanged(song.Id, keyChange);
        await LoadRotationAsync(selectPerformerId: performer.Id);
        if (index >= 0) SelectSong(index);
        // SetKeyChangeAsync reports whether a saved singer's history changed; only then is the
        // Singers screen told.
        if (historyChanged) _events.RaiseSingersChanged();
    }

    /// <summary>
    /// Saves the key of a song that came from a list; songs without a performer and list song id
    /// are ignored.
    /// </summary>
    private async Task SaveNowPlayingKeyAsync(NowPlaying song)
    {
        if (song?.PerformerId is not { } performerId || song.PerformerSongId is not { } songId) return;
        // The singer id comes from the song playing when it is this song, otherwise from the
        // event's own copy.
        var singerId = _playback.Current is { } current && current.PerformerSongId == songId ? current.SingerId : song.SingerId;
        await WhenFreeAsync(async () =>
        {
            // Read after WhenFreeAsync has waited, so a key changed live meanwhile is the one
            // saved.
            var keyChange = _playback.Current is { } playing && playing.PerformerSongId == songId ? playing.KeyChange : song.KeyChange;
            var historyChanged = await _rotation.SaveKeyAsync(performerId, songId, song.FilePath, keyChange, singerId);
            await ReloadKeepingSelectionAsync();
            if (historyChanged) _events.RaiseSingersChanged();
        });
    }

    /// <summary>
    /// Reloads and selects the song at the same place as before. The place, not the id, is kept, so
    /// after a move the selection stays where it was.
    /// </summary>
    private async Task ReloadKeepingSelectionAsync()
    {
        var selectedSong = SongIndex;
        await LoadRotationAsync(SelectedPerformer?.Id);
        if (selectedSong >= 0) SelectSong(selectedSong);
    }

    /// <summary>
    /// Out-of-range or unchanged indexes are ignored, so moving the first singer up does nothing.
    /// </summary>
    private async Task MovePerformerAsync(int fromIndex, int toIndex)
    {
        var count = _performers.Count;
        if (fromIndex == toIndex || toIndex < 0 || toIndex >= count || fromIndex < 0 || fromIndex >= count) return;
        var performer = _performers[fromIndex];
        await _rotation.MovePerformerAsync(performer.Id, toIndex);
        await LoadRotationAsync(selectPerformerId: performer.Id);
    }

    /// <summary>
    /// The performer's index is looked up in _performers, which is in the same order as the singer
    /// rows.
    /// </summary>
    private Task MoveSelectedPerformerAsync(int offset)
    {
        if (SelectedPerformer is not { } performer) return Task.CompletedTask;
        var index = _performers.FindIndex(p => p.Id == performer.Id);
        return index < 0 ? Task.CompletedTask : MovePerformerAsync(index, index + offset);
    }

    /// <summary>
    /// Saves the selected singer as next up, then redraws from the list already loaded, keeping the
    /// song selection, instead of reloading.
    /// </summary>
    private async Task MakeNextUpAsync()
    {
        if (SelectedPerformer is not { } performer) return;
        await _rotation.SetNextUpAsync(performer.Id);
        _nextUpPerformerId = performer.Id;
        ShowSingers(performer.Id, keepSong: true);
        PublishUpNext();
    }

    /// <summary>Tells the other screens who's up next.</summary>
    private void PublishUpNext()
    {
        // For a queue, the singers of the first three unsung songs, skipping the song the run has
        // started and songs without a singer; a singer with two of those songs is listed twice.
        // For a rotation, HostTurns.UpNext gives three names starting from the next-up performer.
        _events.SetUpNext(InQueue && _performers.FirstOrDefault() is { } queue
            ? queue.Songs
                .Where(s => s.PlayedAt is null && s.Id != _startedItemId && !string.IsNullOrEmpty(s.SingerName))
                .Select(s => s.SingerName!).Take(3).ToList()
            : HostTurns.UpNext(_performers, _nextUpPerformerId, 3));
    }

    /// <summary>Adds up how long a singer's unsung songs take, with the breaks
    /// before them; a song's own length counts only once it's known, from
    /// checking the song for silence.</summary>
    private SingingTime TimeToSing(IEnumerable<PerformerSong> songs)
    {
        // Adds up the unsung songs: every one counts its break, but only those with an EndMs add
        // their own length. Example: a 30-second break and a song from 2000 to 182000 ms give
        // 3:30, with 1 of 1 timed.
        var time = TimeSpan.Zero;
        var timed = 0;
        var total = 0;
        foreach (var song in songs.Where(s => s.PlayedAt is null))
        {
            // BreakBefore returns no break while SkipsBreaks, so breaks aren't counted then.
            time += Breaks.Length(BreakBefore(song), song.BreakBeforeMs);
            total++;
            if (song.EndMs is not { } endMs) continue;
            timed++;
            // A missing StartMs counts as 0, and an end before the start counts as no time.
            time += TimeSpan.FromMilliseconds(Math.Max(0, endMs - (song.StartMs ?? 0)));
        }
        return new SingingTime(time, timed, total);
    }

    /// <summary>
    /// Unlike FormatLength, minutes are padded under an hour: 75 seconds gives "01:15".
    /// </summary>
    private static string FormatTotal(TimeSpan time) =>
        time.TotalHours >= 1 ? (int)time.TotalHours + ":" + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00")
            : time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00");

    /// <summary>Minutes and seconds, for where a song starts and ends.</summary>
    private static string FormatTime(TimeSpan time) =>
        ((int)time.TotalMinutes).ToString("00") + ":" + time.Seconds.ToString("00");

    /// <summary>
    /// Writes the same summary to both summary blocks, from the totals of every list added with
    /// SingingTime's + operator.
    /// </summary>
    private void ShowRotationSummary()
    {
        var total = _performers.Aggregate(new SingingTime(TimeSpan.Zero, 0, 0), (sum, p) => sum + TimeToSing(p.Songs));
        // Example: two singers with three songs to sing, two of them timed at 7:30 in all, read "2
        // singers, 3 songs to sing: 07:30 (2 of 3 songs timed)"; a queue with no lengths reads "3
        // songs in the queue: lengths not known".
        var text = _performers.Count == 0 ? ""
            : InQueue ? (total.Songs == 1 ? "1 song in the queue" : $"{total.Songs:N0} songs in the queue")
            : _performers.Count == 1 ? "1 singer" : $"{_performers.Count:N0} singers";
        if (_performers.Count > 0)
        {
            if (!InQueue) text += total.Songs == 1 ? ", 1 song to sing" : $", {total.Songs:N0} songs to sing";
            if (total.Songs > 0)
                text += total.Timed == 0 ? ": lengths not known"
                    : ": " + FormatTotal(total.Time) + (total.Timed < total.Songs ? $" ({total.Timed:N0} of {total.Songs:N0} songs timed)" : "");
        }
        _summary.Text = text;
        _queueSummary.Text = text;
    }

    /// <summary>
    /// Only ordinary singers can be renamed, saved or made one-off: not the queue and not set
    /// lists.
    /// </summary>
    private bool CanRename => SelectedPerformer is not null && !SelectedPerformer.IsQueue && !SelectedPerformer.PlaysThrough;

    private async Task RenamePerformerAsync()
    {
        if (!CanRename || SelectedPerformer is not { } performer) return;
        var name = await RenameSingerWindow.AskAsync(_view, performer.SingerName, saved: performer.SingerId is not null);
        // A cancelled window or the same name does nothing. The comparison is case-sensitive, so a
        // change of case alone is saved.
        if (name is null || name == performer.SingerName) return;
        var result = await _rotation.RenamePerformerAsync(performer.Id, name);
        switch (result)
        {
            // A clash with a singer in the rotation or a saved one gives the same message, and
            // nothing is reloaded.
            case RotationService.RenameResult.NameInRotation or RotationService.RenameResult.NameSaved:
                await Dialogs.ShowAsync(_view, "There is already a singer with that name.", "Rename the Singer");
                return;
        }
        await LoadRotationAsync(selectPerformerId: performer.Id);
        _events.RaiseSingersChanged();
    }

    /// <summary>Takes a saved singer off Singers & Sets, keeping them in the
    /// rotation as a one-off singer.</summary>
    private async Task MakeOneOffAsync()
    {
        // Asks first; the singer stays in the rotation with their songs either way.
        if (!CanRename || SelectedPerformer is not { SingerId: not null } performer) return;
        if (!await Dialogs.AskAsync(_view, "Make " + performer.SingerName + " a one-off singer? " +
            "They stay in the rotation with their songs, but are taken off Singers & Sets, with the songs saved for them tonight.",
            "Make One-off")) return;
        // When SaveOrderAsync answers SavedBefore, the singer stays saved and the reason is shown
        // without a reload.
        if (await _rotation.SaveOrderAsync(performer.Id) == RotationService.SavedChange.SavedBefore)
        {
            await Dialogs.ShowAsync(_view, performer.SingerName + " was saved before tonight, or has songs from before tonight, so they " +
                "stay a saved singer: making them a one-off would lose those. To take them off for good, remove them on the Singers & Sets screen.", "Make One-off");
            return;
        }
        await LoadRotationAsync(selectPerformerId: performer.Id);
        _events.RaiseSingersChanged();
    }

    /// <summary>Saves a one-off singer on the Singers & Sets screen.</summary>
    private async Task SaveSingerAsync()
    {
        // Only an unsaved singer can be saved.
        if (!CanRename || SelectedPerformer is not { SingerId: null } performer) return;
        // A NameSaved answer means the name is taken by a saved singer or set list, so nothing is
        // reloaded.
        if (await _rotation.SaveSingerAsync(performer.Id) == RotationService.SavedChange.NameSaved)
        {
            await Dialogs.ShowAsync(_view, "There's already a saved singer or set list called " + performer.SingerName +
                ". If that's someone else, rename this singer first (right-click, Rename).", "Save Singer");
            return;
        }
        await LoadRotationAsync(selectPerformerId: performer.Id);
        _events.RaiseSingersChanged();
    }

    private async Task RemovePerformerAsync()
    {
        if (SelectedPerformer is not { } performer) return;
        var songCount = performer.Songs.Count;
        // Example: a singer with no songs asks "Remove" followed by the name and "from the
        // rotation?"; with songs, their number is included.
        var message = songCount == 0 ? "Remove " + performer.SingerName + " from the rotation?"
            : $"Remove {performer.SingerName} and their {songCount} song(s) from the rotation?";
        // Unlike the clear actions, the question here doesn't default to No.
        if (!await Dialogs.AskAsync(_view, message, "Remove Performer", defaultNo: false)) return;
        // The removed singer's place is kept, so the next singer down is selected; ShowSingers
        // clamps it when the last one is removed.
        var index = _performers.FindIndex(p => p.Id == performer.Id);
        await _rotation.RemovePerformerAsync(performer.Id);
        await LoadRotationAsync(selectPerformerId: null, selectIndex: index);
    }

    /// <summary>Runs one operation at a time, with the buttons disabled meanwhile;
    /// an operation started while another runs is dropped.</summary>
    private async Task RunAsync(Func<Task> operation)
    {
        // An operation started while another runs is dropped, not queued; WhenFreeAsync waits
        // instead.
        if (_busy) return;
        _busy = true;
        // With _busy set, UpdateButtons disables the buttons that change the lists.
        UpdateButtons();
        try
        {
            await operation();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await ShowErrorAsync(ex);
        }
        finally
        {
            // Cleared in finally, so a failed operation still frees the screen.
            _busy = false;
            UpdateButtons();
        }
    }

    /// <summary>Waits for the operation running now to end, then runs this one.</summary>
    private async Task WhenFreeAsync(Func<Task> operation)
    {
        while (_busy) await Task.Delay(100);
        // Checks _busy every 100 ms. On the UI thread, the last check and RunAsync's own check run
        // with no await between them, so nothing else can take _busy in between.
        await RunAsync(operation);
    }

    /// <summary>
    /// With no window owning the view there is nowhere to show a dialog, so the message goes to the
    /// status bar. GetBaseException shows the innermost error's message.
    /// </summary>
    private async Task ShowErrorAsync(Exception ex)
    {
        if (Dialogs.OwnerOf(_view) is null)
            ShowStatus(ex.GetBaseException().Message);
        else
            await Dialogs.ShowAsync(_view, ex.GetBaseException().Message, "Error");
    }

    private void ShowStatus(string message) => StatusMessage?.Invoke(this, message);

    /// <summary>
    /// Called after each change of selection, busy state or run. StateChanged tells the host to
    /// read AddButtonText, CanAddSong, CanPlay and PlayToolTip again.
    /// </summary>
    private void UpdateButtons()
    {
        _addSinger.IsVisible = !InQueue;
        _addSinger.IsEnabled = !_busy;
        var selected = SelectedPerformer;
        // -1 when nothing is selected, which disables both singer move buttons.
        var performerIndex = selected is not null ? _performers.FindIndex(p => p.Id == selected.Id) : -1;
        _removeSinger.IsEnabled = !_busy && SelectedPerformer is not null;
        _moveSingerUp.IsEnabled = !_busy && performerIndex > 0;
        _moveSingerDown.IsEnabled = !_busy && performerIndex >= 0 && performerIndex < _performers.Count - 1;

        var songIndex = SongIndex;
        var songCount = SelectedPerformer?.Songs.Count ?? 0;
        _removeSong.IsEnabled = !_busy && SelectedSong is not null;
        _clearSongs.IsEnabled = !_busy && songCount > 0;
        _clearRotation.IsEnabled = !_busy && _performers.Count > 0;
        // QueueSongsToSave returns empty outside queue mode, so this button is disabled in a
        // rotation.
        _saveAsSetList.IsEnabled = !_busy && QueueSongsToSave().Count > 0;
        // The key buttons stop at 12 semitones either way.
        _keyDown.IsEnabled = !_busy && SelectedSong is { KeyChange: > -12 };
        _keyUp.IsEnabled = !_busy && SelectedSong is { KeyChange: < 12 };
        // Song moves are disabled while filtered, matching MoveSongAsync.
        _moveSongUp.IsEnabled = !_busy && !SongsFiltered && songIndex > 0;
        _moveSongDown.IsEnabled = !_busy && !SongsFiltered && songIndex >= 0 && songIndex < songCount - 1;
        // Pauses and breaks belong to lists that play through: set lists and the queue.
        var runs = SelectedPerformer is { PlaysThrough: true } selecting ? selecting : null;
        // The pause buttons are hidden while Pause after each song is ticked, as the queue then
        // leaves out breaks.
        _pauseAfterThis.IsVisible = _pauseBeforeSelected.IsVisible = runs is not null && !SkipsBreaks;
        _breakColumn.IsVisible = runs is not null;
        _keyDown.IsVisible = _keyUp.IsVisible = runs is null || runs.IsQueue;
        // Pause After This works only during a run of the selected list, once a song has started,
        // and not while paused.
        _pauseAfterThis.IsEnabled = !_busy && runs is not null && _runPerformerId == runs.Id && _startedItemId is not null && !_paused;
        _pauseBeforeSelected.IsEnabled = !_busy && runs is not null && SelectedSong is not null;
        // The player is told whether a run is going; without one, the music's Held flag is
        // released.
        _player.RunActive = IsRunning;
        if (!IsRunning) _music.Held = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applies a finished silence check to every song on every list with the same file path,
    /// ignoring case. Example: leading silence ending at 1.5 s gives StartMs 1500.
    /// </summary>
    private void OnSilenceFound(SilenceFoundEventArgs e)
    {
        var found = false;
        foreach (var song in _performers.SelectMany(p => p.Songs).Where(s => string.Equals(s.FilePath, e.FilePath, StringComparison.OrdinalIgnoreCase)))
        {
            song.StartMs = (int)e.Silence.LeadingSilenceEnd.TotalMilliseconds;
            song.EndMs = (int)e.Silence.TrailingSilenceStart.TotalMilliseconds;
            found = true;
        }
        // Nothing is redrawn when no listed song uses the file.
        if (!found) return;
        ShowRotationSummary();
        // The songs were changed in place, so the rows are rebuilt from _performers without
        // reloading, keeping the selected song.
        ShowSingers(SelectedPerformer?.Id, keepSong: true);
    }

    /// <summary>
    /// Plays the first song on the double-clicked singer's list; the double-click handler reads the
    /// singer from the grid's selection, so SelectSong acts on that singer.
    /// </summary>
    private void PerformerDoubleClicked(Performer performer)
    {
        if (performer.Songs.Count == 0) { ShowStatus(performer.SingerName + " has no songs on their list"); return; }
        SelectSong(0);
        PlaySelected();
    }

    /// <summary>Lets rows be dragged to reorder singers and songs, and songs from
    /// the collection be dropped onto a singer or into the song list.</summary>
    private void WatchForDrags()
    {
        // Singers can always be dragged; songs only while no filter is on.
        LetRowsBeDragged(_singers, () => true, row => _movingSinger = row as SingerRow);
        LetRowsBeDragged(_songs, () => !SongsFiltered, row => _movingSong = row as SongRow);

        DragDrop.SetAllowDrop(_singers, true);
        _singers.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Moving a singer row gives Move; a song from the collection over a singer row gives
            // Copy; anything else, None.
            e.DragEffects = _movingSinger is not null ? DragDropEffects.Move
                : _drag.Song is not null && RowUnder<SingerRow>(e) is not null ? DragDropEffects.Copy
                : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _singers.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            if (_movingSinger is { } moving)
            {
                // from and to are indexes in the singer rows, which are in the same order as
                // _performers, as MovePerformerAsync needs.
                var rows = _singers.ItemsSource as List<SingerRow> ?? new List<SingerRow>();
                var from = rows.IndexOf(moving);
                var to = MovedTo(from, DropPlace(e, rows), rows.Count);
                if (from >= 0 && to >= 0 && from != to) await RunAsync(() => MovePerformerAsync(from, to));
                return;
            }
            // A song from the collection dropped on a singer row goes onto that singer's list,
            // whether or not that singer is selected.
            if (_drag.Song is { } song && RowUnder<SingerRow>(e) is { } row)
                await RunAsync(() => AddCatalogSongAsync(song, row.Performer));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        DragDrop.SetAllowDrop(_songs, true);
        _songs.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Moving a song over a filtered list gives None, since MoveSongAsync refuses then.
            e.DragEffects = _movingSong is not null ? (SongsFiltered ? DragDropEffects.None : DragDropEffects.Move)
                : _drag.Song is not null && SelectedPerformer is not null ? DragDropEffects.Copy
                : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _songs.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            if (SelectedPerformer is not { } performer) return;
            // The drop place is an index in the shown rows.
            var place = DropPlace(e, _shownSongs);
            if (_movingSong is { } moving)
            {
                if (SongsFiltered) return;
                var from = _shownSongs.IndexOf(moving);
                var to = MovedTo(from, place, _shownSongs.Count);
                if (from >= 0 && to >= 0 && from != to) await RunAsync(() => MoveSongAsync(from, to));
                return;
            }
            if (_drag.Song is not { } song) return;
            // The shown row at the drop place is looked up by id in the whole list, so an insert
            // lands before the right song even while filtered. Dropping below the last shown row,
            // or off any row, gives no insert index.
            int? index = place is { } at && at < _shownSongs.Count
                ? performer.Songs.FindIndex(s => s.Id == _shownSongs[at].Item.Id)
                : null;
            // A row whose song isn't found gives -1, which becomes no insert index.
            if (index < 0) index = null;
            if (InQueue)
                await AddChosenQueueSongAsync(song, index);
            else
                await RunAsync(() => AddCatalogSongAsync(song, performer, index));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>Starts dragging a row once the pointer has moved far enough with
    /// the left button held on it.</summary>
    private void LetRowsBeDragged(DataGrid grid, Func<bool> canMove, Action<object?> moving)
    {
        // Each call keeps its own press state in these variables, one set per grid.
        object? pressedRow = null;
        PointerPressedEventArgs? pressed = null;
        var pressedAt = default(Point);
        var dragging = false;
        grid.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Only a left-button press on a row arms a drag, and only when not busy and canMove
            // allows it.
            if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
            pressedRow = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true)?.DataContext;
            pressed = pressedRow is null || _busy || !canMove() ? null : e;
            pressedAt = e.GetPosition(grid);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Releasing the button disarms a press that never became a drag.
        grid.AddHandler(InputElement.PointerReleasedEvent, (_, _) => pressed = null, RoutingStrategies.Tunnel, handledEventsToo: true);
        grid.AddHandler(InputElement.PointerMovedEvent, async (_, e) =>
        {
            if (dragging || pressed is null || pressedRow is null) return;
            var moved = e.GetPosition(grid) - pressedAt;
            if (Math.Abs(moved.X) < DragDistance && Math.Abs(moved.Y) < DragDistance) return;
            dragging = true;
            // The moving row is set before the drag starts, so this screen's DragOver and Drop
            // handlers see it, and cleared in finally when the drag ends.
            moving(pressedRow);
            var data = new DataTransfer();
            // The data holds only the row's text; the drop handlers read the moving row from
            // _movingSinger or _movingSong.
            data.Add(DataTransferItem.CreateText(pressedRow.ToString() ?? ""));
            try
            {
                await DragDrop.DoDragDropAsync(pressed, data, DragDropEffects.Move);
            }
            finally
            {
                moving(null);
                dragging = false;
                pressed = null;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>Where a drop lands among the rows: before the row under the
    /// pointer, or after it when the pointer is on its lower half.</summary>
    private static int? DropPlace<T>(DragEventArgs e, List<T> rows) where T : class
    {
        // A drop off any row, or on a row not in this list, gives null.
        if ((e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true) is not { } row || row.DataContext is not T item) return null;
        var index = rows.IndexOf(item);
        if (index < 0) return null;
        // Example: the pointer on the lower half of the third row gives 3, after it; on its upper
        // half, 2, before it.
        return e.GetPosition(row).Y > row.Bounds.Height / 2 ? index + 1 : index;
    }

    /// <summary>
    /// Turns a drop place into the moved row's new index after it is taken out. Example: from 1, a
    /// drop before row 4 gives 3; from 3, a drop at 3 or 4 gives 3, no move; no place gives the
    /// last index.
    /// </summary>
    private static int MovedTo(int from, int? place, int count) =>
        place is { } at ? (at <= from ? at : at - 1) : count - 1;

    /// <summary>
    /// The row under the pointer during a drag, or null off any row or for another row type.
    /// </summary>
    private static T? RowUnder<T>(DragEventArgs e) where T : class =>
        (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true)?.DataContext as T;

    /// <summary>
    /// Scrolls only a grid that is loaded and visible, such as the singers grid, which is hidden
    /// for a queue.
    /// </summary>
    private static void Reveal(DataGrid grid, object row)
    {
        if (grid.IsLoaded && grid.IsEffectivelyVisible) grid.ScrollIntoView(row, null);
    }

    /// <summary>
    /// Text buttons with a tooltip, for the key and pause actions.
    /// </summary>
    private static Button Tool(string text, string tip)
    {
        var button = new Button { Content = text, FontSize = 13, Padding = new Thickness(10, 3) };
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Binds the cell text and its tooltip to row properties named by strings. The transparent
    /// background lets the whole cell, not only its text, show the tooltip.
    /// </summary>
    private static DataGridTemplateColumn TipColumn(string header, string textProperty, string tipProperty, double width, bool centred) => new()
    {
        Header = header,
        Width = Look.Pixels(width),
        MinWidth = 24,
        CanUserSort = false,
        CellTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = centred ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                Margin = new Thickness(centred ? 0 : 12, 0, 4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            text.Bind(TextBlock.TextProperty, new ReflectionBinding(textProperty));
            var cell = new Border { Background = Brushes.Transparent, Child = text };
            cell.Bind(ToolTip.TipProperty, new ReflectionBinding(tipProperty));
            return cell;
        }, false)
    };

    /// <summary>
    /// Binds the icon, its text and the tooltip to the row's Icon, IconText and Tip properties. The
    /// icon's fill follows the surrounding cell's Foreground.
    /// </summary>
    private static DataGridTemplateColumn IconColumn(double width) => new()
    {
        Header = "",
        Width = Look.Pixels(width),
        CanUserSort = false,
        CanUserResize = false,
        CellTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            var icon = new Avalonia.Controls.Shapes.Path
            {
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new ReflectionBinding("Icon"));
            icon.Bind(Shape.FillProperty, new ReflectionBinding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGridCell) }
            });
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            text.Bind(TextBlock.TextProperty, new ReflectionBinding("IconText"));
            var cell = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(6, 0),
                Background = Brushes.Transparent
            };
            cell.Children.Add(icon);
            cell.Children.Add(text);
            cell.Bind(ToolTip.TipProperty, new ReflectionBinding("Tip"));
            return cell;
        }, false)
    };

    /// <summary>
    /// Tells the host whether anything was played, using the same rule as CanPlay.
    /// </summary>
    public Task<bool> PlayWantedAsync()
    {
        if (!CanPlay) return Task.FromResult(false);
        PlaySelected();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Stop matters here only during a run or a timed break; it ends them and clears the status.
    /// </summary>
    private void Stopped()
    {
        if (_runPerformerId is null && _silence is null) return;
        EndRun();
        ShowStatus("");
    }

    /// <summary>
    /// Clears all run state; CancelSilence also stops filler music the break turned on.
    /// </summary>
    private void EndRun()
    {
        _runPerformerId = null;
        _startedItemId = null;
        _paused = false;
        _resume = null;
        CancelSilence();
        _events.SetBetweenSongsMessage(null);
        UpdateButtons();
    }

    /// <summary>
    /// A song starting either continues the run or ends it, then moves the rotation along and
    /// records the song as played.
    /// </summary>
    private void SongStarted(NowPlaying song)
    {
        if (_runPerformerId is { } runPerformerId)
        {
            // The run's own song starting means its break is over; any other song ends the run.
            if (song.PerformerId == runPerformerId && song.PerformerSongId == _startedItemId)
            {
                CancelSilence();
                _events.SetBetweenSongsMessage(null);
            }
            else
            {
                EndRun();
            }
        }
        // The music is held during a run and free otherwise.
        _music.Held = IsRunning;
        if (song.PerformerId is not { } performerId) return;
        var performer = _performers.Find(p => p.Id == performerId);
        // Next up moves only for rotation singers and set lists; a queue song leaves it alone.
        if (performer is null || !performer.IsQueue) MoveNextUpAfter(performerId);
        if (song.PerformerSongId is { } songId) RecordPlayed(performerId, songId);
    }

    /// <summary>
    /// Played songs in a run are removed from their list, as are all played songs when the
    /// RemoveSongWhenPlayed setting is on. The run check is made now, before waiting, while
    /// _runPerformerId still names this run.
    /// </summary>
    private async void RecordPlayed(int performerId, int songId)
    {
        var remove = _settings.Settings.RemoveSongWhenPlayed || performerId == _runPerformerId;
        await WhenFreeAsync(async () =>
        {
            // Nothing is reloaded when RecordPlayedAsync reports no change.
            if (!await _rotation.RecordPlayedAsync(performerId, songId, remove)) return;
            await ReloadKeepingSelectionAsync();
            _events.RaiseSingersChanged();
        });
    }

    /// <summary>
    /// Saves a finished song as sung, with the performer after this one as next up, worked out from
    /// the lists as loaded now.
    /// </summary>
    private async Task MarkSungAsync(int performerId, int performerSongId)
    {
        var nextUpId = HostTurns.NextAfter(_performers, performerId);
        if (!await _rotation.MarkSungAsync(performerId, performerSongId, nextUpId)) return;
        if (nextUpId is not null)
        {
            _nextUpPerformerId = nextUpId;
            PublishUpNext();
        }
        // Reloads selecting the new next-up performer; with none, the first row.
        await LoadRotationAsync(nextUpId);
        _events.RaiseSingersChanged();
    }

    /// <summary>
    /// Moves next up to the performer after this one: shown and published at once, then saved. For
    /// a singer, the selection follows to the new next-up; for a set list, the selected performer
    /// stays.
    /// </summary>
    private async void MoveNextUpAfter(int performerId)
    {
        if (HostTurns.NextAfter(_performers, performerId) is not { } nextUpId) return;
        _nextUpPerformerId = nextUpId;
        var performer = _performers.Find(p => p.Id == performerId);
        ShowSingers(performer is { PlaysThrough: false } ? nextUpId : SelectedPerformer?.Id, keepSong: true);
        PublishUpNext();
        try
        {
            await _rotation.SetNextUpAsync(nextUpId);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Fired from an event, so the save's errors are shown here; there is no caller to pass
            // them to.
            await Dialogs.ShowAsync(_view, ex.Message, "Rotation");
        }
    }

    /// <summary>
    /// For the run's list, continues the run; for any other list, marks the song sung.
    /// </summary>
    private async void SongFinished(NowPlaying finished)
    {
        if (finished.PerformerId is not { } performerId || finished.PerformerSongId is not { } songId) return;
        if (performerId == _runPerformerId)
        {
            // With Pause after each song ticked and songs left, the queue waits for Play;
            // otherwise PlayNext plays on, taking the next song's break, or ends the run.
            if (SkipsBreaks && RunItems().Count > 0)
                WaitForPlay();
            else
                PlayNext();
            return;
        }
        await WhenFreeAsync(() => MarkSungAsync(performerId, songId));
    }

    /// <summary>
    /// Another screen asking to play: a song from a list other than the run is marked sung first,
    /// without waiting for that to finish, then the new song plays.
    /// </summary>
    private async void PlayRequested(NowPlaying song)
    {
        if (_playback.State != PlaybackState.Stopped
            && _playback.Current is { PerformerId: { } performerId, PerformerSongId: { } songId }
            && performerId != _runPerformerId)
            _ = WhenFreeAsync(() => MarkSungAsync(performerId, songId));
        await _player.PlayAsync(song);
    }

    /// <summary>
    /// Resumes a paused list, starts a run of a list that plays through from the selected song, or
    /// plays the one selected song.
    /// </summary>
    public void PlaySelected()
    {
        if (_paused)
        {
            // A pause with no _resume set carries on with PlayNext.
            Action resume = _resume ?? PlayNext;
            CancelSilence();
            _paused = false;
            _resume = null;
            ShowStatus("");
            _events.SetBetweenSongsMessage(null);
            UpdateButtons();
            resume();
            return;
        }
        if (SelectedPerformer is not { } performer || SelectedSong is not { } song) return;
        if (performer.PlaysThrough)
        {
            // Starting a run: the run belongs to this performer, and PlayItem records the song and
            // takes its break first.
            _runPerformerId = performer.Id;
            PlayItem(performer, song);
            return;
        }
        RequestPlay(NowPlayingFor(performer, song));
    }

    /// <summary>
    /// Queue songs carry their own singer's name; other songs use the performer's name.
    /// </summary>
    private static NowPlaying NowPlayingFor(Performer performer, PerformerSong song) =>
        new(song.SingerName ?? performer.SingerName, song.SongName, song.ArtistName, song.DiscName, song.FilePath,
            performer.Id, song.Id, song.StartMs, song.EndMs, song.KeyChange, 0, song.SingerId);

    /// <summary>
    /// When the player refuses the song and it is the run's current song, the run ends, so it
    /// doesn't wait for a song that never starts.
    /// </summary>
    private async void RequestPlay(NowPlaying song)
    {
        if (!await _player.PlayAsync(song)
            && _runPerformerId == song.PerformerId
            && _startedItemId == song.PerformerSongId)
            EndRun();
    }

    /// <summary>
    /// Records the song as started before any break, so RunItems, Pause After This and SongStarted
    /// see it at once.
    /// </summary>
    private void PlayItem(Performer performer, PerformerSong item)
    {
        CancelSilence();
        _paused = false;
        _resume = null;
        _events.SetBetweenSongsMessage(null);
        _startedItemId = item.Id;
        UpdateButtons();
        if (BreakBefore(item) == Break.None)
        {
            RequestPlay(NowPlayingFor(performer, item));
            return;
        }
        TakeBreak(performer, item.BreakBefore, item.BreakBeforeMs, () => Describe(item), () =>
        {
            // After the break, the song plays only if the run is still on this song; a Stop or
            // another song meanwhile leaves it alone.
            if (_runPerformerId == performer.Id && _startedItemId == item.Id)
                RequestPlay(NowPlayingFor(performer, item));
        });
    }

    /// <summary>Takes the break before a song: a wait for Play, or a timed
    /// silence or stretch of filler music, then carries on.</summary>
    private async void TakeBreak(Performer performer, Break kind, int? lengthMs, Func<string?> nextSong, Action then)
    {
        // A filler break plays music only when music isn't hidden; otherwise it acts as a silence
        // or a pause of the same kind.
        var filler = kind == Break.Filler && !_settings.Settings.HideMusic;
        // A pause, or filler with no length, waits for Play; then is kept in _resume and
        // PlaySelected calls it.
        if (WaitsForPlay(kind, lengthMs))
        {
            _paused = true;
            _resume = then;
            if (filler)
            {
                SetFillerPlaying(true);
                ShowStatus("Filler music: press Play to carry on with " + ListName(performer));
                // The between-songs message names the next song when nextSong gives one.
                _events.SetBetweenSongsMessage(nextSong() is { } next ? "Next: " + next : null);
            }
            else
            {
                ShowStatus("Paused: press Play to carry on with " + ListName(performer));
                _events.SetBetweenSongsMessage(nextSong() is { } next ? "Paused\nNext: " + next : "Paused");
            }
            UpdateButtons();
            return;
        }
        if (filler) SetFillerPlaying(true);
        // _silence lets CancelSilence end this wait; the finally clears it only if no newer break
        // has replaced it.
        var wait = _silence = new CancellationTokenSource();
        try
        {
            // Counts down in steps of up to 250 ms, the last step waiting only what is left. The
            // shown time rounds up: 2.1 s left shows "0:03".
            var end = DateTime.UtcNow + TimeSpan.FromMilliseconds(lengthMs ?? 0);
            var left = end - DateTime.UtcNow;
            while (left > TimeSpan.Zero)
            {
                var shown = FormatLength(TimeSpan.FromSeconds(Math.Ceiling(left.TotalSeconds)));
                ShowStatus(filler ? "Filler music: " + shown + " to go" : "Silence: " + shown + " to go");
                _events.SetBetweenSongsMessage(nextSong() is { } next ? "Next song in " + shown + "\n" + next : shown);
                var step = TimeSpan.FromMilliseconds(250);
                await Task.Delay(left < step ? left : step, wait.Token);
                left = end - DateTime.UtcNow;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled break returns without running then. CancelSilence has already turned the
            // filler off.
            return;
        }
        finally
        {
            if (_silence == wait) _silence = null;
            wait.Dispose();
        }
        SetFillerPlaying(false);
        ShowStatus("");
        _events.SetBetweenSongsMessage(null);
        // The break ended normally, so the filler stops and the list carries on.
        then();
    }

    /// <summary>While the queue pauses after each song, the songs' own breaks are left out.</summary>
    private bool SkipsBreaks => InQueue && _settings.Settings.QueuePausesAfterEachSong;

    /// <summary>
    /// No song has a break while the queue pauses after each song.
    /// </summary>
    private Break BreakBefore(PerformerSong song) => SkipsBreaks ? Break.None : song.BreakBefore;

    /// <summary>
    /// &amp;&amp; binds tighter than ||: a Pause, or Filler with no length. Filler lasting 30000 ms
    /// is timed instead.
    /// </summary>
    private static bool WaitsForPlay(Break kind, int? lengthMs) =>
        kind == Break.Pause || kind == Break.Filler && lengthMs is null;

    /// <summary>The songs of the list being played, without the one started last.</summary>
    private List<PerformerSong> RunItems() =>
        _performers.Find(p => p.Id == _runPerformerId)?.Songs.Where(i => i.Id != _startedItemId).ToList()
        ?? new List<PerformerSong>();

    /// <summary>
    /// The first remaining song of the run, described for the between-songs message.
    /// </summary>
    private string? NextSong() =>
        RunItems().FirstOrDefault() is { } song ? Describe(song) : null;

    /// <summary>
    /// Gives the singer and a colon first when there is one, then "title - artist", or the title
    /// alone when the artist is empty.
    /// </summary>
    private static string Describe(PerformerSong song) =>
        (string.IsNullOrEmpty(song.SingerName) ? "" : song.SingerName + ": ") +
        (song.ArtistName.Length > 0 ? song.SongName + " - " + song.ArtistName : song.SongName);

    /// <summary>
    /// Pauses the queue after a song when Pause after each song is ticked; Play then calls
    /// PlayNext.
    /// </summary>
    private void WaitForPlay()
    {
        _paused = true;
        _resume = PlayNext;
        ShowStatus("Paused: press Play for the next song in the queue");
        _events.SetBetweenSongsMessage(NextSong() is { } next ? "Next: " + next : null);
        UpdateButtons();
    }

    /// <summary>
    /// Plays the run's next song, ending the run when its list is gone or has no songs left.
    /// </summary>
    private void PlayNext()
    {
        if (_performers.Find(p => p.Id == _runPerformerId) is not { } performer)
        {
            EndRun();
            return;
        }
        if (RunItems().FirstOrDefault() is { } next)
        {
            PlayItem(performer, next);
            return;
        }
        EndRun();
        ShowStatus("That's the end of " + ListName(performer));
    }

    /// <summary>
    /// Stops a timed break and any filler music it turned on.
    /// </summary>
    private void CancelSilence()
    {
        _silence?.Cancel();
        _silence = null;
        SetFillerPlaying(false);
    }

    /// <summary>Plays the filler music during a break, turning it on for the
    /// break when it was off, and off again afterwards.</summary>
    private void SetFillerPlaying(bool playing)
    {
        // Does nothing when filler is already in the state asked for.
        if (_fillerPlaying == playing) return;
        _fillerPlaying = playing;
        if (playing)
        {
            // The music is turned on only when it was off, and remembered only if it really came
            // on, so afterwards only music turned on here is turned off.
            if (!_music.IsOn)
            {
                _music.TurnOn();
                _fillerOnForSetList = _music.IsOn;
            }
            // Held is released so the filler plays; afterwards it goes back to holding while a run
            // is going.
            _music.Held = false;
            return;
        }
        _music.Held = IsRunning;
        if (_fillerOnForSetList)
        {
            _fillerOnForSetList = false;
            _music.TurnOff();
        }
    }

    /// <summary>Puts a pause before the song after the one playing.</summary>
    private async Task PauseAfterThisAsync()
    {
        // Works only during a run; the next song is the first one left after the one started.
        if (_runPerformerId is not { } performerId) return;
        if (RunItems().FirstOrDefault() is not { } next) { ShowStatus("There's no song after this one: the list ends with it"); return; }
        // A pause already there is reported instead of saved again.
        if (next.BreakBefore == Break.Pause) { ShowStatus("There's already a pause after this song"); return; }
        await RunAsync(async () =>
        {
            await _rotation.SetBreakAsync(next.Id, Break.Pause, null);
            await ReloadKeepingSelectionAsync();
        });
    }

    /// <summary>Puts a pause before the selected song of a list that plays through.</summary>
    private async Task PauseBeforeSelectedAsync()
    {
        // Works only for a list that plays through with a song selected.
        if (SelectedPerformer is not { PlaysThrough: true } performer || SelectedSong is not { } song) return;
        if (song.BreakBefore == Break.Pause) { ShowStatus("There's already a pause before that"); return; }
        await RunAsync(async () =>
        {
            await _rotation.SetBreakAsync(song.Id, Break.Pause, null);
            await ReloadKeepingSelectionAsync();
        });
    }

    /// <summary>Saves the Pause after each song tick and redraws the queue for it.</summary>
    private async Task PauseEachSongChangedAsync()
    {
        // Ignores the tick set by ShowTurnOrder.
        if (_showingPauseEachSong) return;
        // A pause taken under the old setting is dropped when the tick changes whether breaks are
        // skipped, since it came from the other way of pausing.
        if (_paused && SkipsBreaks != _pauseEachSong.IsChecked)
        {
            CancelSilence();
            _paused = false;
            _resume = null;
            ShowStatus("");
            _events.SetBetweenSongsMessage(null);
        }
        await RunAsync(async () =>
        {
            // A save that fails on file access is swallowed; the reload rebuilds the rows so their
            // break tips follow the new setting.
            _settings.Settings.QueuePausesAfterEachSong = _pauseEachSong.IsChecked == true;
            try
            {
                _settings.Save();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
            await LoadRotationAsync(SelectedPerformer?.Id);
        });
    }

    /// <summary>
    /// Each edit of the filter redraws the songs, keeping the selected song when it still matches.
    /// </summary>
    private void AddSongFilter()
    {
        _songFilter.Classes.Add("clearButton");
        _songFilter.TextChanged += (_, _) =>
        {
            if (_clearingSongFilter) return;
            ShowSongs(SongIndex);
        };
        _songFilter.KeyDown += SongFilter_KeyDown;
    }

    /// <summary>
    /// Trimmed, so a filter of spaces alone counts as no filter.
    /// </summary>
    private string SongFilterText => (_songFilter.Text ?? "").Trim();

    private bool SongsFiltered => SongFilterText.Length > 0;

    /// <summary>
    /// Matches title, artist, disc or singer, ignoring case in the current culture; a missing disc
    /// or singer never matches.
    /// </summary>
    private static bool SongMatches(PerformerSong song, string text) =>
        song.SongName.Contains(text, StringComparison.CurrentCultureIgnoreCase)
        || song.ArtistName.Contains(text, StringComparison.CurrentCultureIgnoreCase)
        || (song.DiscName?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)
        || (song.SingerName?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false);

    /// <summary>Empties the song filter when another singer is chosen.</summary>
    private void ClearSongFilterForAnotherSinger()
    {
        // The performer is recorded even when the box is empty, so the SelectionChanged check
        // stays current.
        var performerId = SelectedPerformer?.Id;
        if (performerId == _songFilterPerformerId) return;
        _songFilterPerformerId = performerId;
        if (string.IsNullOrEmpty(_songFilter.Text)) return;
        _clearingSongFilter = true;
        try
        {
            _songFilter.Text = "";
        }
        finally
        {
            _clearingSongFilter = false;
        }
    }

    /// <summary>
    /// Escape empties a non-empty filter, and TextChanged then redraws the songs. Enter or Down
    /// moves focus to the songs grid when a song is selected. Other keys pass on unhandled.
    /// </summary>
    private void SongFilter_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !string.IsNullOrEmpty(_songFilter.Text))
            _songFilter.Text = "";
        else if (e.Key is Key.Enter or Key.Down && SelectedSong is not null)
            _songs.Focus();
        else
            return;
        e.Handled = true;
    }

    /// <summary>
    /// One row of the singers grid. The columns bind to these properties by name.
    /// </summary>
    public sealed class SingerRow
    {
        public SingerRow(Performer performer, bool nextUp, string time, string timeTip)
        {
            Performer = performer;
            // The cell shows ♪ for the next-up singer, under the ❀ header, with a "Next up"
            // tooltip.
            NextUp = nextUp ? "♪" : "";
            NextUpTip = nextUp ? "Next up" : null;
            Time = time;
            TimeTip = timeTip;
        }

        public Performer Performer { get; }
        public int Number => Performer.Position;
        public string NextUp { get; }
        public string? NextUpTip { get; }
        public string Singer => Performer.SingerName;
        /// <summary>
        /// Counts only unsung songs, although the performer's Songs also holds sung ones.
        /// </summary>
        public string Songs => Performer.Songs.Count(s => s.PlayedAt is null).ToString();
        public string Time { get; }
        public string TimeTip { get; }

        /// <summary>
        /// A set list icon for lists that play through, a singer icon for saved singers, and none
        /// for one-off singers.
        /// </summary>
        public Geometry? Icon => Performer switch
        {
            { PlaysThrough: true } => Symbol.SetList,
            { SingerId: not null } => Symbol.Singer,
            _ => null
        };

        /// <summary>
        /// Empty, since the icon column's template binds IconText.
        /// </summary>
        public string IconText => "";

        public string Tip => Performer switch
        {
            { PlaysThrough: true } => "Set list: the whole list plays in its turn",
            { SingerId: not null } => "Saved singer",
            _ => "One-off singer (not saved to Singers & Sets)"
        };
    }

    public sealed partial class SongRow
    {
        /// <summary>
        /// SkipsBreaks as it was when the row was built, used for the tip.
        /// </summary>
        private readonly bool _skipsBreaks;

        public SongRow(PerformerSong item, bool skipsBreaks)
        {
            _skipsBreaks = skipsBreaks;
            Item = item;
        }

        public PerformerSong Item { get; }
        public int Number => Item.Position;
        public Geometry? Icon => BreakMenu.Icon(Item.BreakBefore);
        public string IconText => BreakMenu.ShortText(Item.BreakBefore, Item.BreakBeforeMs);

        /// <summary>
        /// While breaks are skipped, the tip says the break is left out; with no break there is no
        /// tip.
        /// </summary>
        public string? Tip => BreakMenu.ToolTip(Item.BreakBefore, Item.BreakBeforeMs) is { } tip
            ? (_skipsBreaks ? tip + " (left out while Pause after each song is ticked)" : tip)
            : null;

        public string Singer => Item.SingerName ?? "";
        public string Artist => Item.ArtistName;
        public string Song => Item.SongName;
        public string Disc => Item.DiscName ?? "";
        /// <summary>
        /// Blank until the song's silence check sets its start and end.
        /// </summary>
        public string Start => Item.StartMs is { } ms ? FormatTime(TimeSpan.FromMilliseconds(ms)) : "";
        public string End => Item.EndMs is { } ms ? FormatTime(TimeSpan.FromMilliseconds(ms)) : "";
        public string Key => SongKey.Format(Item.KeyChange);
    }

    /// <summary>How long songs take to sing: the known time, how many songs it
    /// covers, and how many songs there are.</summary>
    private readonly record struct SingingTime(TimeSpan Time, int Timed, int Songs)
    {
        /// <summary>
        /// Used to total every list in ShowRotationSummary.
        /// </summary>
        public static SingingTime operator +(SingingTime a, SingingTime b) =>
            new(a.Time + b.Time, a.Timed + b.Timed, a.Songs + b.Songs);

        /// <summary>
        /// Blank with no songs, "-" when none is timed, otherwise the total with "+" when some are
        /// untimed, such as "12:30+".
        /// </summary>
        public string ToCellText() =>
            Songs == 0 ? ""
            : Timed == 0 ? "-"
            : FormatTotal(Time) + (Timed < Songs ? "+" : "");

        public string ToToolTip() =>
            Songs == 0 ? "No songs to sing"
            : Timed != Songs ? $"Only {Timed} of {Songs} songs have a length: it's known for songs checked for silence"
            : $"{Songs} {(Songs == 1 ? "song" : "songs")}, {FormatTotal(Time)}";
    }

    /// <summary>
    /// Venue is null for the "No venue" choice; ToString gives the dropdown its text.
    /// </summary>
    private sealed record VenueChoice(Singers.VenueService.VenueSummary? Venue, string Text)
    {
        public override string ToString() => Text;
    }
}
