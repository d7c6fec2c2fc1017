/*
 * Shows the saved singers and set lists in one Avalonia DataGrid and the chosen one's song history
 * in a second grid beside it, with a status line underneath. ReloadAsync reads singers and venues
 * into _allSingers and _allVenues. ApplyFilter narrows them into _shownSingers and picks a row.
 * LoadHistoryAsync then fetches that row's history into _allSongs, and ShowSongs searches and
 * sorts it into _shownSongs. Actions that change data (buttons, menu items, shortcut keys,
 * double-clicks and drops) go through RunAsync, which shares the _busy flag so only one runs at a
 * time. The _filling, _showingKind and _showingVenueFilter flags mark changes the code makes
 * itself, so the matching change handlers don't filter or load again.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DallaTia.Catalog;
using DallaTia.Models;
using DallaTia.Playback;
using DallaTia.Settings;
using DallaTia.Singers;
using DallaTia.Desktop.Screens;

namespace DallaTia.Desktop.Screens;

/// <summary>The saved singers and set lists, the songs each one has, and the buttons that put
/// them into the rotation or the queue.</summary>
/// <remarks>
/// The left side is a list of every singer DallaTia has seen, however they were added.
/// The right side is the <i>selected</i> singer's songs, which is the point of this screen:
/// pick the next singer for the rotation and one click puts your whole list in, skipping
/// any song whose file can't be read.
/// </remarks>
public sealed class SingersScreen : IScreen
{
    // How far the pointer has to move before a pressed song starts being dragged.
    private const double DragDistance = 6;

    /// <summary>
    /// One file type shared by the backup's save dialog and the import's open dialog, so both offer
    /// the same *.json filter first.
    /// </summary>
    private static readonly FilePickerFileType SingerBackupType = new("Singers backups") { Patterns = ["*.json"] };

    /// <summary>
    /// Every read and write of singers, set lists and their songs goes through this service: the
    /// list, histories, rotation, queue, keys, breaks and song order.
    /// </summary>
    private readonly SingerService _singers;
    private readonly UserSettingsStore _settings;
    private readonly AppEvents _events;
    /// <summary>
    /// Holds the catalog song being dragged from elsewhere, if any; the drop handlers read its Song
    /// to tell a catalog drop from a song being moved within the list.
    /// </summary>
    private readonly SongDrag _drag;
    /// <summary>
    /// Told about single added songs and asked to scan whole lists; its SilenceFound event restarts
    /// _silenceRefreshTimer.
    /// </summary>
    private readonly SilenceFinder _silenceFinder;
    private readonly VenueService _venues;
    private readonly SingerBackup _singerBackup;
    private readonly ShowPresenterImporter _importer;
    private readonly ShowPresenterClientImporter _clientImporter;
    private readonly CatalogService _catalog;

    /// <summary>
    /// Its tick decides which kind ApplyFilter lists; ShowKind sets it without triggering that
    /// filter.
    /// </summary>
    private readonly CheckBox _setLists;
    private readonly TextBox _singerSearch;
    private readonly Button _new;
    private readonly Button _addToRotation;
    private readonly Button _addWithSongs;
    private readonly DataGrid _list;
    private readonly Button _keyDown;
    private readonly Button _keyUp;
    private readonly Button _findSilence;
    private readonly TextBox _songSearch;
    private readonly DataGrid _songs;
    private readonly TextBlock _status;
    // The columns that depend on which kind of list is showing: the set list's Length replaces
    // Songs and Last Sang.
    private readonly DataGridColumn _nameColumn;
    private readonly DataGridColumn _songCountColumn;
    private readonly DataGridColumn _lengthColumn;
    private readonly DataGridColumn _lastSangColumn;
    /// <summary>
    /// Held as fields so the Sorting handler and ShowSongs can tell which column was clicked;
    /// _breakColumn only shows while set lists are listed.
    /// </summary>
    private readonly DataGridColumn _sungColumn;
    private readonly DataGridColumn _artistColumn;
    private readonly DataGridColumn _songColumn;
    private readonly DataGridColumn _discColumn;
    private readonly DataGridColumn _keyColumn;
    private readonly DataGridTemplateColumn _breakColumn;
    /// <summary>
    /// A one-second debounce: each SilenceFound stops and restarts it, so its Tick only fires once
    /// a second passes with no new finding.
    /// </summary>
    private readonly DispatcherTimer _silenceRefreshTimer;
    /// <summary>
    /// Every summary from the last ReloadAsync, singers and set lists alike; ApplyFilter, IsSaved
    /// and ShowAtAnyVenue look through it.
    /// </summary>
    private List<SingerService.SingerSummary> _allSingers = new();
    /// <summary>
    /// The rows bound to _list right now, kept so SelectedSingers can order a multi-selection by
    /// where each row sits in the list.
    /// </summary>
    private List<SingerRow> _shownSingers = new();
    /// <summary>
    /// True while RunAsync or RefreshAfterSilenceAsync runs; it blocks new operations, disables
    /// buttons, cancels both menus and stops a song drag from starting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while ApplyFilter swaps ItemsSource and the selection, so the SelectionChanged handler
    /// skips its history load until the new selection is in place.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Bumped by each LoadHistoryAsync. A load whose number is no longer the latest throws its
    /// result away. For example, if load 3 is still awaiting when load 4 starts, load 3 finds 3 !=
    /// 4 and returns.
    /// </summary>
    private int _historyLoads;

    // The selected singer's history, from the database, and what's being shown of it. The search
    // narrows the list as it's typed and says how many it's matching.
    private List<SingerHistory> _allSongs = new();
    /// <summary>
    /// The rows bound to _songs after search and sort. Drop, move and selection indexes all refer
    /// to this list, not to _allSongs.
    /// </summary>
    private List<SongRow> _shownSongs = new();
    // The singer whose songs are showing, so that choosing another one clears the search.
    private int? _songsSingerId;

    // What the status line under the songs says: who has sung what. Worked out once per load,
    // rather than in every ShowSongs, which also runs for each keystroke in the search box.
    private string _songsSummary = "";
    // The songs panel's sort: null (the set list's order) or a chosen column and its direction.
    // While there's one, the songs are listed in it, not in the set list's order, and can't be
    // dragged into a new order.
    private DataGridColumn? _songSortColumn;
    /// <summary>
    /// Only read while _songSortColumn is set; a newly chosen column always starts ascending.
    /// </summary>
    private bool _songSortDescending;
    // Dragging a song over the list to rearrange it: the song being moved. Only when the whole
    // list is showing and no sort is on, since only then is the set list's order what's listed.
    private SongRow? _movingSong;
    /// <summary>
    /// The row under the last left press, whether or not a drag may start from it.
    /// </summary>
    private SongRow? _pressedSong;
    /// <summary>
    /// The press's event args, needed to start DoDragDropAsync; left null when no drag may start
    /// (no row, songs rearranged, or busy).
    /// </summary>
    private PointerPressedEventArgs? _pressed;
    /// <summary>
    /// Where the press landed, in _songs' coordinates, measured against DragDistance by the move
    /// handler.
    /// </summary>
    private Point _pressedAt;
    // The songs panel's column headings without a sort direction, so the header can gain or lose
    // the arrow as the sort changes.
    private Dictionary<DataGridColumn, string> _songSortHeadings = new();
    // Suppressing the Singers/Set Lists toggle's own filter while it's set to match the list shown.
    private bool _showingKind;

    // Whether venues were in use when the singers list was last filtered, so turning them on or
    // off in the settings filters it again.
    private bool _filteredUsingVenues;
    // The venue filter above the singers list: the venues, and which one is showing. The choice
    // moves to tonight's venue only when tonight's venue changes.
    private readonly ComboBox _venueFilter;
    /// <summary>
    /// Assigned by BuildVenueRow during Build in the constructor, which is why it starts as null!.
    /// </summary>
    private Grid _venueRow = null!;
    /// <summary>
    /// The venues from the last ReloadAsync; ShowVenueFilter lists them and EditSingerAsync offers
    /// them.
    /// </summary>
    private List<VenueService.VenueSummary> _allVenues = new();
    /// <summary>
    /// Tonight's venue id when the filter was last filled, so the next fill can tell whether
    /// tonight's venue changed.
    /// </summary>
    private int? _listedTonightId;
    /// <summary>
    /// False until the first fill, which makes that fill select tonight's venue.
    /// </summary>
    private bool _venuesListed;
    /// <summary>
    /// Set while the code changes the venue filter's items or selection, so its SelectionChanged
    /// handler doesn't filter the singers in the middle.
    /// </summary>
    private bool _showingVenueFilter;

    /// <summary>
    /// Builds the controls and layout and wires every handler. No data is read here: the first
    /// ReloadAsync runs when the view is attached to the visual tree.
    /// </summary>
    public SingersScreen(
        SingerService singers,
        UserSettingsStore settings,
        AppEvents events,
        SongDrag drag,
        SilenceFinder silenceFinder,
        VenueService venues,
        SingerBackup singerBackup,
        ShowPresenterImporter importer,
        ShowPresenterClientImporter clientImporter,
        CatalogService catalog)
    {
        _singers = singers;
        _settings = settings;
        _events = events;
        _drag = drag;
        _silenceFinder = silenceFinder;
        _venues = venues;
        _singerBackup = singerBackup;
        _importer = importer;
        _clientImporter = clientImporter;
        _catalog = catalog;
        _setLists = new CheckBox
        {
            Content = "Set lists",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // MaxLength also caps the name Enter passes on to the new-singer dialog.
        _singerSearch = new TextBox { PlaceholderText = "Search singers and set lists", MaxLength = 200 };
        _new = Tool("New...");
        _addToRotation = Tool("Add to Rotation");
        _addWithSongs = Tool("Add with All Songs");
        // Created with four columns; once the icon column goes in at index 0 below, they sit at
        // indexes 1 to 4.
        _list = FontScaler.RememberColumns(Look.Table(
            ("Singer", nameof(SingerRow.Name), Look.Share(1)),
            ("Songs", nameof(SingerRow.Songs), Look.Pixels(80)),
            ("Length", nameof(SingerRow.Length), Look.Pixels(80)),
            ("Last Sang", nameof(SingerRow.Last), Look.Pixels(110))), "Singers");
        _keyDown = Tool("Key −");
        _keyUp = Tool("Key +");
        _findSilence = Tool("Find Silence");
        _songSearch = new TextBox { PlaceholderText = "Find in these songs", MaxLength = 200, MinWidth = 120 };
        _songs = FontScaler.RememberColumns(Look.Table(
            ("Sung", nameof(SongRow.Sung), Look.Pixels(140)),
            ("Artist", nameof(SongRow.Artist), Look.Share(30)),
            ("Song", nameof(SongRow.Song), Look.Share(50)),
            ("Disc", nameof(SongRow.Disc), Look.Share(20)),
            ("Key", nameof(SongRow.Key), Look.Pixels(70))), "Singers songs");
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        // Created stopped; only SilenceFound starts it.
        _silenceRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _venueFilter = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };

        // Both tables let several rows be selected at once.
        _list.SelectionMode = DataGridSelectionMode.Extended;
        _songs.SelectionMode = DataGridSelectionMode.Extended;

        // The singers' icon column comes first; the set lists' break column goes after the
        // Sung column.
        _list.Columns.Insert(0, IconColumn(30));
        _nameColumn = _list.Columns[1];
        _songCountColumn = _list.Columns[2];
        _lengthColumn = _list.Columns[3];
        _lastSangColumn = _list.Columns[4];
        // The song columns are read before _breakColumn goes in at index 1, so indexes 0..4 still
        // match the five columns as built.
        _sungColumn = _songs.Columns[0];
        _artistColumn = _songs.Columns[1];
        _songColumn = _songs.Columns[2];
        _discColumn = _songs.Columns[3];
        _keyColumn = _songs.Columns[4];
        _breakColumn = IconColumn(80, "A break before the song: a silence, a pause or filler music");
        _songs.Columns.Insert(1, _breakColumn);

        ToolTip.SetTip(_setLists, "When ticked, the set lists are listed; otherwise the singers");
        ToolTip.SetTip(_new, "Save a new singer or set list, or import a song history Show Presenter exported");
        ToolTip.SetTip(_addWithSongs, "Add the selected singer(s) to the rotation with every song they've sung on their list, once each, in the key they last sang it in. A set list comes with its whole list, silences and pauses included.");
        ToolTip.SetTip(_keyDown, "Lower this song's key by a semitone (−)");
        ToolTip.SetTip(_keyUp, "Raise this song's key by a semitone (+)");
        ToolTip.SetTip(_findSilence, "Find where the music starts and stops in these songs, one at a time in the background");
        ToolTip.SetTip(_songSearch, "Show only the songs whose title, artist or disc contains this");

        Avalonia.StyledElement singerSearch = _singerSearch, songSearch = _songSearch;
        singerSearch.Classes.Add("clearButton");
        songSearch.Classes.Add("clearButton");

        // Built before TypeAhead, the menus and the View key handler, since they attach to the
        // controls it lays out and BreakMenu.Submenu is given View.
        View = Build();
        // A typed letter moves the selection to the next row on the list that starts with it.
        // On the song list, + - and = stay the key controls rather than searches.
        TypeAhead.Attach(_list, "", row => ((SingerRow)row).Name);
        TypeAhead.Attach(
            _songs,
            "+-=",
            row => ((SongRow)row).Song,
            row => ((SongRow)row).Artist);
        SetUpSingersMenu();
        SetUpSongsMenu();
        SetUpSorting();
        WatchForSongMoves();
        WatchForCatalogDrops();
        // A settings change can flip queue and rotation wording or turn venues on or off.
        // OnUseVenuesChanged only filters again when the venue setting differs from what the last
        // filter used.
        _settings.Changed += (_, _) =>
        {
            UpdateButtons();
            OnUseVenuesChanged();
        };

        _list.SelectionChanged += (_, _) =>
        {
            UpdateButtons();
            // While the list is being filled (switching between Singers and Set Lists), the
            // selection bounces through "none" and back, which would clear the songs panel and
            // scroll it to the top for nothing: it's loaded once the new list has its selection.
            if (!_filling)
            {
                // Not awaited, since the handler can't await. LoadHistoryReportingAsync puts any
                // error in the status line so none goes unobserved.
                _ = LoadHistoryReportingAsync();
            }
        };
        // Double-clicking a set list adds it with all its songs; a singer is added the way the
        // setting says.
        _list.DoubleTapped += async (_, e) =>
        {
            if (!Look.IsOnRow(e))
            {
                return;
            }

            // A set list always takes the all-songs path; for a singer the SingerDoubleClick
            // setting chooses between the two.
            await RunAsync(SelectedSinger?.PlaysThrough == true
                || _settings.Settings.SingerDoubleClick == SingerDoubleClickAction.Songs
                ? AddWithAllSongsAsync : AddToRotationAsync);
        };
        // Delete removes the selected singer or set list, but does nothing while several are
        // selected.
        _list.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // Added in the tunnel phase so this sees Delete before the grid's own key handling;
            // Ctrl+Delete and other modified presses pass through untouched.
            if (e.Key != Key.Delete || e.KeyModifiers != KeyModifiers.None
                || SelectedSingers.Count > 1)
            {
                return;
            }

            e.Handled = true;
            // RemoveSingerAsync still asks before deleting.
            await RunAsync(RemoveSingerAsync);
        }, RoutingStrategies.Tunnel);
        _songs.SelectionChanged += (_, _) => UpdateButtons();
        _songs.DoubleTapped += async (_, e) =>
        {
            // Only the double-clicked row is added, even if more songs are selected.
            if (e.Source is Visual visual
                && visual.FindAncestorOfType<DataGridRow>(includeSelf: true)?.DataContext is SongRow row)
            {
                await RunAsync(() => AddSongsAsync([row.Item]));
            }
        };
        _songs.AddHandler(InputElement.KeyDownEvent, OnSongsKeyDown, RoutingStrategies.Tunnel);

        _addToRotation.Click += async (_, _) => await RunAsync(AddToRotationAsync);
        _addWithSongs.Click += async (_, _) => await RunAsync(AddWithAllSongsAsync);
        _keyDown.Click += async (_, _) => await RunAsync(() => ChangeKeyAsync(-1));
        _keyUp.Click += async (_, _) => await RunAsync(() => ChangeKeyAsync(1));
        _findSilence.Click += async (_, _) => await RunAsync(FindSilenceInSongsAsync);
        // Passing the selected id keeps that row selected if it still matches; otherwise
        // ApplyFilter falls back to the first row.
        _singerSearch.TextChanged += (_, _) => ApplyFilter(SelectedSinger?.Id);
        // Enter saves what's been typed as a new singer (a set list when the toggle's on), without
        // reaching for the New button: the toggle already says which kind it is.
        _singerSearch.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            var name = (_singerSearch.Text ?? "").Trim();
            // A name already saved (compared ignoring case) does nothing on Enter: the search
            // already shows it.
            if (name.Length > 0 && !IsSaved(name))
            {
                await RunAsync(AddSingerAsync);
            }
        };
        // The selected song stays selected if it still matches the new search text.
        _songSearch.TextChanged += (_, _) => ShowSongs(SelectedItem?.Id);
        // Escape clears the box; Enter or the down arrow hands the songs the focus, so they can
        // be worked from the keyboard without a click.
        _songSearch.KeyDown += OnSongSearchKeyDown;
        // While _showingKind is set, the caller filters the list itself, so only the buttons are
        // refreshed here.
        _setLists.IsCheckedChanged += (_, _) =>
        {
            if (!_showingKind)
            {
                ApplyFilter(SelectedSinger?.Id);
            }

            UpdateButtons();
        };
        _new.Flyout = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            ItemsSource = new[]
            {
                Item("New Singer or Set List...", () => AddSingerAsync()),
                Item("Import Show Presenter History...", () => ImportHistoryFileAsync()),
            },
        };
        // Ctrl+Shift+I imports the Show Presenter Pro song history; Ctrl+Shift+J imports the Show
        // Presenter clients instead. Neither asks for a file: both read Show Presenter's own.
        View.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            if (e.KeyModifiers != (KeyModifiers.Control | KeyModifiers.Shift) || e.Key is not (Key.I or Key.J))
            {
                return;
            }

            e.Handled = true;
            await RunAsync(e.Key == Key.I ? ImportAsync : ImportClientsAsync);
        }, RoutingStrategies.Tunnel);
        // A venue change reuses the singers reload, since venue membership decides who the venue
        // filter lists.
        _events.SingersChanged += OnSingersChanged;
        _events.VenuesChanged += OnSingersChanged;
        _silenceRefreshTimer.Tick += async (_, _) => await RefreshAfterSilenceAsync();
        // The lists are refreshed a second after the last silence found, not once per song.
        _silenceFinder.SilenceFound += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // Post moves the restart onto the UI thread, where the DispatcherTimer lives,
            // whichever thread raised the event; Stop then Start resets the full second.
            _silenceRefreshTimer.Stop();
            _silenceRefreshTimer.Start();
        });

        View.AttachedToVisualTree += async (_, _) =>
        {
            // Runs on every attach, so returning to this screen reloads the lists. If an operation
            // is already running, RunAsync skips it.
            await RunAsync(async () =>
            {
                await ReloadAsync(SelectedSinger?.Id);
                await LoadHistoryAsync();
            });
        };
        // Nothing is selected yet, so this starts with both Add buttons disabled.
        UpdateButtons();
    }

    public string NavigationText => "Singers & Sets";
    public Control View { get; }

    /// <summary>Whether the list beside the search box is of set lists, not singers.</summary>
    private bool ListingSetLists => _setLists.IsChecked == true;

    private static Button Tool(string text) => new()
    {
        Content = text,
        FontSize = 13,
        Padding = new Thickness(10, 3),
    };

    /// <summary>Escapes underscores, which menus read as the next letter being an access key.</summary>
    private static string Plain(string text) => text.Replace("_", "__");

    /// <summary>
    /// A menu item whose click goes through RunAsync, so menu actions share the busy guard and its
    /// error display.
    /// </summary>
    private MenuItem Item(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => await RunAsync(action);
        return item;
    }

    /// <summary>
    /// A narrow column of one small icon per row, with its words as its tip: which kind of
    /// singer, or the break before a set list's song.
    /// </summary>
    private static DataGridTemplateColumn IconColumn(double width, string? header = null) => new()
    {
        Width = Look.Pixels(width),
        CanUserSort = false,
        CanUserResize = false,
        // Without words the header is left empty; with them, they're its tip.
        Header = header == null ? ""
            : new Border
            {
                Background = Brushes.Transparent,
                Width = width - 12,
                Height = 16,
                [ToolTip.TipProperty] = header,
            },
        CellTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(6, 0),
            // Transparent fills the cell, so the whole cell shows the tip: not the icon alone.
            Background = Brushes.Transparent,
            Children =
            {
                new Avalonia.Controls.Shapes.Path
                {
                    // Both SingerRow and SongRow expose Icon, IconText and Tip, which lets one
                    // template serve both grids. The fill binds to the enclosing DataGridCell's
                    // Foreground, so the icon takes the cell's text colour.
                    Width = 13,
                    Height = 13,
                    Stretch = Avalonia.Media.Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Avalonia.Controls.Shapes.Path.DataProperty] = new Avalonia.Data.ReflectionBinding("Icon"),
                    [!Avalonia.Controls.Shapes.Shape.FillProperty] = new Avalonia.Data.ReflectionBinding("Foreground")
                    {
                        RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(DataGridCell),
                        },
                    },
                },
                // Words beside the icon for a column that has them (the set lists' breaks).
                new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Avalonia.Data.ReflectionBinding("IconText") },
            },
            [!ToolTip.TipProperty] = new Avalonia.Data.ReflectionBinding("Tip"),
        }),
    };

    /// <summary>
    /// Three columns: the singers side (2*), a draggable divider (Auto) and the songs side (3*).
    /// The rows are the controls above (Auto), the grids (*), and the status line (Auto).
    /// </summary>
    private Grid Build()
    {
        // The search row: the Singers/Set Lists toggle, the search box, and the New button.
        var searchRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6,
        };
        Look.Put(searchRow, _setLists, column: 0);
        Look.Put(searchRow, _singerSearch, column: 1);
        Look.Put(searchRow, _new, column: 2);

        var singersButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        singersButtons.Children.Add(_addToRotation);
        singersButtons.Children.Add(_addWithSongs);

        // Above the singers list: the venue filter (when venues are in use), the search row and
        // the buttons.
        var singersPanel = new StackPanel { Spacing = 6 };
        singersPanel.Margin = new Thickness(0, 0, 0, 6);
        singersPanel.Children.Add(BuildVenueRow());
        singersPanel.Children.Add(searchRow);
        singersPanel.Children.Add(singersButtons);

        // Above the songs: the key buttons, Find Silence, and the search box that narrows the
        // songs while it's typed in.
        var songsButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*"),
            ColumnSpacing = 6,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 6),
        };
        Look.Put(songsButtons, _keyDown, column: 0);
        Look.Put(songsButtons, _keyUp, column: 1);
        Look.Put(songsButtons, _findSilence, column: 2);
        Look.Put(songsButtons, _songSearch, column: 3);

        var grid = new Grid
        {
            Margin = new Thickness(6),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        };
        // Both sides keep a 300-pixel minimum, however the divider is dragged.
        grid.ColumnDefinitions.Add(FontScaler.GrowsWithFont(new ColumnDefinition(2, GridUnitType.Star) { MinWidth = 300 }));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(3, GridUnitType.Star) { MinWidth = 300 });

        Look.Put(grid, singersPanel, column: 0);
        Look.Put(grid, _list, row: 1, column: 0);
        // The singers list spans rows 1 and 2, so it runs the full height beside both the songs
        // and the status line beneath them.
        Grid.SetRowSpan(_list, 2);
        var divider = Look.Divider(GridResizeDirection.Columns);
        divider.Margin = new Thickness(6, 0);
        Look.Put(grid, divider, column: 1);
        Grid.SetRowSpan(divider, 3);
        Look.Put(grid, songsButtons, column: 2);
        Look.Put(grid, _songs, column: 2, row: 1);
        Look.Put(grid, _status, column: 2, row: 2);
        return grid;
    }

    /// <summary>Drops of catalog songs, on singers and set lists.</summary>
    private void WatchForCatalogDrops()
    {
        // Catalog songs can be dropped on a singer row to save them to that singer.
        DragDrop.SetAllowDrop(_list, true);
        // Copy only while a catalog song is dragged, no song from this list is being moved, and
        // the pointer is over a singer row; everything else shows no drop.
        _list.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = _drag.Song is not null && _movingSong is null
                            && RowUnder<SingerRow>(e) is not null
                ? DragDropEffects.Copy : DragDropEffects.None, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _list.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            if (_drag.Song is { } song && _movingSong is null
                && RowUnder<SingerRow>(e) is { } row)
            {
                // A null index gives no position, unlike drops on the songs panel, which can give
                // one.
                await RunAsync(() => SaveDroppedSongAsync(song, row.Singer, null));
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        DragDrop.SetAllowDrop(_songs, true);
        // Three cases. A song moved within the list gets Move, or None while a search or sort is
        // on. A catalog song gets Copy when one singer is selected. Anything else gets None.
        _songs.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = _movingSong is not null
                ? SongsRearranged ? DragDropEffects.None : DragDropEffects.Move
                : _drag.Song is not null && SelectedSingers.Count <= 1 && SelectedSinger is not null
                ? DragDropEffects.Copy : DragDropEffects.None, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _songs.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            var target = RowUnder<SongRow>(e);
            // A song being moved to a new place in the set list.
            if (_movingSong is { } moving)
            {
                // Both indexes are positions in _shownSongs. A drop below the last row (no row
                // under it) moves to the end: with 5 songs, moving row 1 there gives to = 4.
                var from = _shownSongs.IndexOf(moving);
                var to = target == null ? _shownSongs.Count - 1 : _shownSongs.IndexOf(target);
                // A row missing from _shownSongs (-1) or a drop on itself changes nothing.
                if (from >= 0 && to >= 0 && from != to)
                {
                    await RunAsync(() => MoveSongAsync(from, to));
                }
                return;
            }

            if (_drag.Song is { } song && SelectedSingers.Count <= 1
                && SelectedSinger is { } singer)
            {
                // The row dropped on gives the position (the third shown row gives 2), but only
                // while the shown order is the set list's order; otherwise no position is passed.
                int? index = !SongsRearranged && target != null ? _shownSongs.IndexOf(target) : null;
                await RunAsync(() => SaveDroppedSongAsync(song, singer, index));
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>Dragging a listed song to rearrange a set list: with the whole of it showing.</summary>
    private void WatchForSongMoves()
    {
        // Tunnel routing with handledEventsToo sees the press even if the grid handles it itself
        // for selection.
        _songs.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(_songs).Properties.IsLeftButtonPressed)
            {
                return;
            }

            _pressedSong = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(includeSelf: true)
                ?.DataContext as SongRow;
            // A null _pressed means the move handler won't start a drag: there was no row, the
            // songs are searched or sorted, or an operation is running.
            _pressed = _pressedSong == null || SongsRearranged || _busy ? null : e;
            _pressedAt = e.GetPosition(_songs);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Clearing on release stops a later move, made without the button down, from starting a
        // drag.
        _songs.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _pressed = null,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        _songs.AddHandler(InputElement.PointerMovedEvent, async (_, e) =>
        {
            if (_movingSong is not null || _pressed is null || _pressedSong is null)
            {
                return;
            }

            var moved = e.GetPosition(_songs) - _pressedAt;
            // The drag starts when either axis reaches 6 pixels: a move of (3, 7) starts it, while
            // (3, 4) doesn't.
            if (Math.Abs(moved.X) < DragDistance && Math.Abs(moved.Y) < DragDistance)
            {
                return;
            }

            // Set before the awaited drag, so the DragOver and Drop handlers that run during it
            // treat this as a move rather than a catalog drop. It also makes further PointerMoved
            // events return early.
            _movingSong = _pressedSong;
            var data = new DataTransfer();
            // The drop handlers go by _movingSong, not this text.
            data.Add(DataTransferItem.CreateText(_movingSong.Song));
            try
            {
                await DragDrop.DoDragDropAsync(_pressed, data, DragDropEffects.Move);
            }
            finally
            {
                // Cleared however the drag ends (dropped, cancelled or thrown), so the next press
                // can start a new drag.
                _movingSong = null;
                _pressed = null;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    // --- Filling the screen ---

    /// <summary>
    /// Clicking a column heading puts the panel's songs in its order. Clicking again reverses
    /// it, and a third time turns it off, back to the set list's order.
    /// </summary>
    private void SetUpSorting()
    {
        // Sorting is switched on so clicking a heading raises Sorting, but the handler marks it
        // handled, so ShowSongs orders the data and the grid never sorts itself.
        _songs.CanUserSortColumns = true;
        // The plain headings are saved once, so ShowSongs can add ▲ or ▼ to the sorted column and
        // restore the others.
        _songSortHeadings = new Dictionary<DataGridColumn, string>
        {
            [_sungColumn] = (string)_sungColumn.Header,
            [_artistColumn] = (string)_artistColumn.Header,
            [_songColumn] = (string)_songColumn.Header,
            [_discColumn] = (string)_discColumn.Header,
            [_keyColumn] = (string)_keyColumn.Header,
        };

        _songs.Sorting += (_, e) =>
        {
            e.Handled = true;
            // The break column isn't in the dictionary, so clicking its heading does nothing.
            if (!_songSortHeadings.ContainsKey(e.Column))
            {
                return;
            }

            // Three clicks cycle through the states. A different column starts ascending, the same
            // column then turns descending, and a third click clears the sort back to the set
            // list's order.
            if (e.Column != _songSortColumn)
            {
                _songSortColumn = e.Column;
                _songSortDescending = false;
            }
            else if (!_songSortDescending)
            {
                _songSortDescending = true;
            }
            else
            {
                _songSortColumn = null;
            }

            // Re-shown with the selected song kept selected if it's still listed.
            ShowSongs(SelectedItem?.Id);
        };
    }

    /// <summary>
    /// The songs panel's keys: Delete removes the selected songs, and on a set list + and -
    /// change their key.
    /// </summary>
    private void OnSongsKeyDown(object? sender, KeyEventArgs e)
    {
        // Delete works for any single singer's songs; the key shortcuts only work when the single
        // selection is a set list.
        var isSetList = SelectedSetList != null;
        Func<Task>? action = null;
        if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None && OneSingerShown)
        {
            action = RemoveItemAsync;
        }
        else if (isSetList)
        {
            // Key.Add is the keypad plus. OemPlus is accepted with or without Shift, so both + and
            // = raise the key.
            if ((e.Key == Key.Add && e.KeyModifiers == KeyModifiers.None)
                || (e.Key == Key.OemPlus && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift))
            {
                action = () => ChangeKeyAsync(1);
            }
            else if ((e.Key is Key.Subtract or Key.OemMinus) && e.KeyModifiers == KeyModifiers.None)
            {
                action = () => ChangeKeyAsync(-1);
            }
        }

        if (action == null)
        {
            return;
        }

        e.Handled = true;
        // Not awaited, since key handlers are synchronous; RunAsync reports any error itself.
        _ = RunAsync(action);
    }

    private void OnSongSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is only handled when there's text to clear, so on an empty box it passes through.
        if (e.Key == Key.Escape && !string.IsNullOrEmpty(_songSearch.Text))
        {
            _songSearch.Text = "";
        }
        else if ((e.Key is Key.Enter or Key.Down) && _shownSongs.Count > 0)
        {
            // Enter or Down selects the first song when none is selected, so the keyboard has a
            // row to work from.
            if (_songs.SelectedItem == null)
            {
                SelectHistoryRow(0);
            }

            _songs.Focus();
        }
        else
        {
            // Any other key is left unhandled for the text box.
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// async void because it's an event handler. RunAsync catches the errors, so none escape, and
    /// while another operation runs this reload is skipped.
    /// </summary>
    private async void OnSingersChanged(object? sender, EventArgs e)
    {
        await RunAsync(async () =>
        {
            await ReloadAsync(SelectedSinger?.Id);
            await LoadHistoryAsync();
        });
    }

    /// <summary>
    /// Runs outside RunAsync and, unlike it, doesn't refresh the buttons. When busy it returns
    /// without stopping the timer, so the timer ticks again a second later and retries.
    /// </summary>
    private async Task RefreshAfterSilenceAsync()
    {
        if (_busy)
        {
            return;
        }

        // Stopping first makes one refresh follow the burst of findings.
        _silenceRefreshTimer.Stop();
        _busy = true;
        try
        {
            await ReloadAsync(SelectedSinger?.Id);
            await LoadHistoryAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors only reach the status line here, with no dialog, since nobody clicked
            // anything.
            _status.Text = "Couldn't refresh: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Saved with no key change (0). The returned id, when there is one, is the row
    /// ShowSongsChangedAsync selects, and whether it has a value chooses the status message.
    /// </summary>
    private async Task SaveDroppedSongAsync(CatalogSong song, SingerService.SingerSummary singer, int? index)
    {
        var id = await _singers.SaveSongAsync(singer.Id, song, 0, index);
        await ShowSongsChangedAsync(singer, id, null);
        _status.Text = SavedSingerChoiceWindow.SavedMessage(song, singer, id.HasValue);
    }

    /// <summary>
    /// A singer's history can be added, copied and removed song by song, as well as with the
    /// panel's buttons: the selection's half of the catalog's and the queue's menus.
    /// </summary>
    private void SetUpSongsMenu()
    {
        // SelectedItems lists the songs in shown order, so a multi-selection is added top to
        // bottom.
        var addItem = Item("Add to Rotation", () => AddSongsAsync(SelectedItems));
        var addSeparator = new Separator();
        // The break submenu is given the selected song's break kind and length to show, or null
        // with no song. A choice is saved with SetBreakAsync, and the list reloads with that song
        // still selected.
        var breakItem = BreakMenu.Submenu(View, () => SelectedItem is { } song
                ? (song.BreakBefore, song.BreakBeforeMs) : null,
            (kind, ms) => RunAsync(async () =>
            {
                // Checked again inside, since the selection can change between opening the menu
                // and choosing.
                if (SelectedSetList is not { } setList || SelectedItem is not { } song)
                {
                    return;
                }

                await _singers.SetBreakAsync(song.Id, kind, ms);
                await ShowSongsChangedAsync(setList, song.Id);
            }),
            () => !_settings.Settings.HideMusic);
        var breakSeparator = new Separator();
        var copyItem = Item("Copy to Another Singer or Set List...", CopySongsAsync);
        var removeItem = Item("Remove", RemoveItemAsync);
        var menu = new ContextMenu
        {
            ItemsSource = new Control[]
            {
                addItem, addSeparator,
                breakItem, breakSeparator,
                copyItem, new Separator(),
                removeItem,
            },
        };
        menu.Opening += (_, e) =>
        {
            var count = SelectedItems.Count;
            // Cancelled while busy, with several singers selected, or with no song selected.
            e.Cancel = _busy || SelectedSingers.Count > 1 || count == 0;
            // One song leaves the headers plain; three give " 3 Songs", as in "Add 3 Songs to
            // Queue".
            var counted = count == 1 ? "" : $" {count:N0} Songs";
            addItem.IsVisible = addSeparator.IsVisible = CanAddListed;
            var listTarget = _settings.Settings.UsesQueue
                ? $"Add{counted} to Queue"
                : $"Add{counted} to Rotation";
            // " for" and the name are only added for a singer, not a set list. Plain doubles
            // underscores so the name doesn't gain an access key.
            addItem.Header = listTarget + (SelectedSinger is { } talked && !talked.PlaysThrough
                ? " for " + Plain(talked.Name) : "");
            // A break only applies to one song of a set list at a time.
            breakItem.IsVisible = breakSeparator.IsVisible = SelectedSetList != null && count == 1;
            copyItem.Header = $"Copy{counted} to Another Singer or Set List...";
            removeItem.Header = count == 1 ? "Remove" : $"Remove {count:N0} Songs";
        };
        _songs.ContextMenu = menu;
        // Right-clicking a row that isn't already part of the selection selects it, so a
        // single right click takes all of the click's actions.
        _songs.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Only a right press on a row outside the selection replaces it; right-clicking inside
            // a multi-selection keeps the whole selection for the menu.
            if (e.GetCurrentPoint(_songs).Properties.IsRightButtonPressed
                && e.Source is Visual source
                && source.FindAncestorOfType<DataGridRow>(includeSelf: true)?.DataContext is SongRow row
                && !_songs.SelectedItems.Contains(row))
            {
                _songs.SelectedItem = row;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// The singers list's right-click menu: the same editing the buttons above it do, plus
    /// venues, backups and imports.
    /// </summary>
    private void SetUpSingersMenu()
    {
        var singerSeparator = new Separator();
        var backupSeparator = new Separator();
        var backUpItem = Item("Back Up Singers & Set Lists...", BackUpSingersAsync);
        var importItem = Item("Import Singers & Set Lists...", ImportSingersAsync);
        var addItem = Item("Add to Rotation", AddToRotationAsync);
        var addWithSongsItem = Item("Add to Rotation with Songs", AddWithAllSongsAsync);
        var editItem = Item("Edit...", EditSingerAsync);
        var removeItem = Item("Remove...", RemoveSingerAsync);
        var venueItem = Item("Venues...", EditSingerVenuesAsync);

        var menu = new ContextMenu
        {
            ItemsSource = new Control[]
            {
                addItem,
                addWithSongsItem,
                venueItem,
                singerSeparator,
                editItem,
                removeItem,
                backupSeparator,
                backUpItem,
                importItem,
            },
        };
        // The menu always opens when not busy, even with no row selected, so Back Up and Import
        // stay reachable.
        menu.Opening += (_, e) =>
        {
            e.Cancel = _busy;
            // Edit and Remove work on one row, so they're disabled when several are selected.
            editItem.IsEnabled = removeItem.IsEnabled = SelectedSingers.Count <= 1;
            editItem.Header = SelectedSinger is { PlaysThrough: true } ? "Edit Set List..." : "Edit Singer...";
            removeItem.Header = SelectedSinger is { PlaysThrough: true }
                ? "Remove Set List..." : "Remove Singer...";
            addItem.Header = _settings.Settings.UsesQueue ? "Add to Queue" : "Add to Rotation";
            addWithSongsItem.Header = _settings.Settings.UsesQueue
                ? "Add to Queue with All Songs" : "Add to Rotation with Songs";
            // Set lists can't be added in rotation mode; the add items hide then too.
            addItem.IsVisible = addWithSongsItem.IsVisible = CanAddListed;
            ShowVenuesItem(venueItem);
            var anySelected = SelectedSinger is not null;
            // With nothing selected, the add and venue items hide, overriding what was set above.
            if (!anySelected)
            {
                addItem.IsVisible = addWithSongsItem.IsVisible = venueItem.IsVisible = false;
            }
            singerSeparator.IsVisible = editItem.IsVisible = removeItem.IsVisible =
                backupSeparator.IsVisible = anySelected;
            // Backing up needs at least one saved singer or set list.
            backUpItem.IsEnabled = _allSingers.Count > 0;
        };
        _list.ContextMenu = menu;
        _list.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(_list).Properties.IsRightButtonPressed
                && e.Source is Visual source
                && source.FindAncestorOfType<DataGridRow>(includeSelf: true)?.DataContext is SingerRow row
                && !_list.SelectedItems.Contains(row))
            {
                _list.SelectedItem = row;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    // --- Selection ---

    /// <summary>
    /// What's selected in the history list, in the order it's listed rather than the order it
    /// was clicked, so "Add to Rotation" puts a multi-selection in in the order it's listed.
    /// </summary>
    private List<SingerHistory> SelectedItems => _songs.SelectedItems.OfType<SongRow>()
        .OrderBy(row => _shownSongs.IndexOf(row)).Select(row => row.Item).ToList();

    /// <summary>
    /// The grid's current selected row, which in a multi-selection isn't necessarily the first in
    /// listed order.
    /// </summary>
    private SingerHistory? SelectedItem => (_songs.SelectedItem as SongRow)?.Item;

    /// <summary>
    /// Exactly one selected row gives that row. With several it's whichever row the grid reports as
    /// its SelectedItem, and with none it's null.
    /// </summary>
    private SingerService.SingerSummary? SelectedSinger
        => SelectedSingers is [{ } selected] ? selected : (_list.SelectedItem as SingerRow)?.Singer;

    /// <summary>
    /// What's selected in the singers list, in its listed order rather than the order it was
    /// clicked.
    /// </summary>
    private List<SingerService.SingerSummary> SelectedSingers
        => _list.SelectedItems.OfType<SingerRow>().OrderBy(row => _shownSingers.IndexOf(row))
            .Select(row => row.Singer).ToList();

    /// <summary>The selected singer, when it's a set list: the songs panel works on those.</summary>
    private SingerService.SingerSummary? SelectedSetList => SelectedSingers.Count <= 1 && SelectedSinger is { PlaysThrough: true } setList ? setList : null;

    /// <summary>Whether a single singer's songs are shown.</summary>
    private bool OneSingerShown => SelectedSingers.Count <= 1 && SelectedSinger != null;

    /// <summary>Whether what's listed can be added: set lists only go into the queue.</summary>
    private bool CanAddListed => _settings.Settings.UsesQueue || !ListingSetLists;

    /// <summary>
    /// The set list's total running time, with a "+" when some of its songs' lengths aren't
    /// known, or nothing when no song's length is known.
    /// </summary>
    private static string? FormatSetListLength(SingerService.SingerSummary setList)
        => setList.Length is { } length ? $"{BreakMenu.Length(length)}{(setList.LengthPartial ? "+" : "")}" : null;

    /// <summary>
    /// Singers and venues are both read fresh. The venue filter is refilled before ApplyFilter,
    /// which reads the filter's selection.
    /// </summary>
    private async Task ReloadAsync(int? selectSingerId = null)
    {
        _allSingers = await _singers.GetSingersAsync();
        _allVenues = await _venues.GetVenuesAsync();
        ShowVenueFilter();
        ApplyFilter(selectSingerId);
    }

    /// <summary>
    /// Rebuilds the singers list for the search text, the Singers/Set Lists toggle and the venue
    /// filter, then reselects and loads that row's songs.
    /// </summary>
    private void ApplyFilter(int? selectSingerId = null)
    {
        var text = (_singerSearch.Text ?? "").Trim();
        var setLists = ListingSetLists;
        // A row is kept only if its kind matches the toggle, its name contains the search
        // (ignoring case), and the venue filter shows it. A search bypasses the venue filter:
        // typing "ann" lists a Joanne at another venue.
        var rows = _allSingers
            .Where(s => s.PlaysThrough == setLists
                        && (text.Length == 0 || s.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase))
                        && AtVenueShown(s, text.Length > 0))
            .Select(s => new SingerRow(s))
            .ToList();

        // Set lists show Length where singers show Songs and Last Sang; the songs panel likewise
        // swaps Sung for the break column.
        _nameColumn.Header = setLists ? "Set List" : "Singer";
        _songCountColumn.IsVisible = _lastSangColumn.IsVisible = !setLists;
        _lengthColumn.IsVisible = setLists;
        _sungColumn.IsVisible = !setLists;
        _breakColumn.IsVisible = setLists;
        ShowVenueControls(setLists);

        // _filling stays set until the selection is in place, so the SelectionChanged handler
        // loads nothing mid-fill.
        _filling = true;
        try
        {
            _shownSingers = rows;
            _list.ItemsSource = rows;
            // The requested id if it's still listed, otherwise the first row; an empty list leaves
            // nothing selected.
            var selected = (selectSingerId is { } id ? rows.Find(s => s.Singer.Id == id) : null)
                ?? rows.FirstOrDefault();
            _list.SelectedItem = selected;
            if (selected != null)
            {
                Reveal(_list, selected);
            }
        }
        finally
        {
            _filling = false;
        }

        UpdateButtons();
        // The one history load for this fill, which the guarded SelectionChanged skipped.
        _ = LoadHistoryReportingAsync();
    }

    private async Task LoadHistoryReportingAsync()
    {
        try
        {
            await LoadHistoryAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _status.Text = "Couldn't load history: " + ex.Message;
        }
    }

    /// <summary>
    /// Fills the songs panel for the selected singer. With none it's emptied, and with several it
    /// just says how many are selected.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        // This load's number, checked after the await against _historyLoads.
        var load = ++_historyLoads;
        var singer = SelectedSinger;
        if (singer == null)
        {
            ShowNoSongs("");
            return;
        }

        var count = SelectedSingers.Count;
        if (count > 1)
        {
            ShowNoSongs($"{count} singers selected");
            return;
        }

        // Read before the await, so the same song can be reselected once the history is back.
        var selectedId = SelectedItem?.Id;
        var history = await _singers.GetHistoryAsync(singer.Id);
        // A later load, or a change of selection while this one ran, wins.
        if (load != _historyLoads || SelectedSinger?.Id != singer.Id || SelectedSingers.Count > 1)
        {
            return;
        }

        _allSongs = history;
        _songsSummary = SongsSummary(singer, history);
        // A different singer starts with the search cleared and nothing selected; reloading the
        // same singer keeps the selected song.
        var newSinger = _songsSingerId != singer.Id;
        _songsSingerId = singer.Id;
        if (newSinger && !string.IsNullOrEmpty(_songSearch.Text))
        {
            _songSearch.Text = "";
        }

        ShowSongs(newSinger ? null : selectedId);
    }

    /// <summary>
    /// Clears the stored and shown songs together, so the buttons that look at _allSongs disable
    /// too.
    /// </summary>
    private void ShowNoSongs(string status)
    {
        _allSongs = new List<SingerHistory>();
        _shownSongs = new List<SongRow>();
        _songs.ItemsSource = _shownSongs;
        _status.Text = status;
        UpdateButtons();
    }

    /// <summary>
    /// For a set list it counts the songs and adds the length. For a singer it splits sung entries
    /// from saved ones: 5 entries, 3 of them with SungAt, gives "has sung 3 songs, with 2 more
    /// saved for them to sing".
    /// </summary>
    private static string SongsSummary(SingerService.SingerSummary singer, List<SingerHistory> history)
    {
        if (singer.PlaysThrough)
        {
            if (history.Count == 0)
            {
                return "The " + singer.Name + " set list has no songs yet: right-click songs in the search above, or drag them here, to save them to it";
            }

            var length = FormatSetListLength(singer);
            return "The " + singer.Name + " set list has "
                + (history.Count == 1 ? "1 song" : $"{history.Count:N0} songs")
                + (length != null ? ": " + length : "");
        }

        var sung = history.Count(h => h.SungAt != null);
        var saved = history.Count - sung;
        var summary = sung switch
        {
            0 => singer.Name + " hasn't sung anything yet",
            1 => singer.Name + " has sung 1 song",
            _ => $"{singer.Name} has sung {sung:N0} songs",
        };
        return saved switch
        {
            0 => summary,
            1 => summary + ", with 1 more saved for them to sing",
            _ => $"{summary}, with {saved:N0} more saved for them to sing",
        };
    }

    /// <summary>Whether the songs are listed other than in the set list's order.</summary>
    private bool SongsRearranged => (_songSearch.Text ?? "").Trim().Length > 0 || _songSortColumn != null;

    /// <summary>
    /// Rebuilds the shown rows from _allSongs with the current search and sort, updates the status
    /// and headings, and reselects by id.
    /// </summary>
    private void ShowSongs(int? selectItemId = null)
    {
        // A sort on a hidden column is dropped. For example, a Sung sort clears once set lists are
        // listed, since the Sung column hides.
        if (_songSortColumn is { IsVisible: false })
        {
            _songSortColumn = null;
        }

        var text = (_songSearch.Text ?? "").Trim();
        // Matches title, artist or disc, ignoring case; a song with no disc can't match on disc.
        IEnumerable<SingerHistory> songs = text.Length != 0
            ? _allSongs.Where(s => s.SongName.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                   || s.ArtistName.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                   || (s.DiscName?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false))
            : _allSongs;

        if (_songSortColumn is { } sortColumn)
        {
            var descending = _songSortDescending;
            var byText = StringComparer.CurrentCultureIgnoreCase;
            // Songs not sung yet sort as DateTime.MaxValue, so they come last ascending and first
            // descending. OrderBy is stable, so ties keep the set list's order.
            songs = sortColumn == _sungColumn ? SortSongs(songs, s => s.SungAt ?? DateTime.MaxValue, Comparer<DateTime>.Default, descending)
                : sortColumn == _keyColumn ? SortSongs(songs, s => s.KeyChange, Comparer<int>.Default, descending)
                : sortColumn == _artistColumn ? SortSongs(songs, s => s.ArtistName, byText, descending)
                : sortColumn == _discColumn ? SortSongs(songs, s => s.DiscName ?? "", byText, descending)
                : SortSongs(songs, s => s.SongName, byText, descending);
        }

        // Only the sorted column gets an arrow; each other heading goes back to its saved text.
        foreach (var (headed, heading) in _songSortHeadings)
        {
            headed.Header = headed == _songSortColumn ? heading + (_songSortDescending ? " ▼" : " ▲") : heading;
        }

        _shownSongs = songs.Select(song => new SongRow(song)).ToList();
        _songs.ItemsSource = _shownSongs;
        // "Showing x of y" only appears while searching and the singer has songs.
        _status.Text = text.Length > 0 && _allSongs.Count > 0
            ? $"{_songsSummary}. Showing {_shownSongs.Count:N0} of {_allSongs.Count:N0}"
            : _songsSummary;

        // A song the search or sort no longer lists stays unselected.
        var index = selectItemId is { } id ? _shownSongs.FindIndex(s => s.Item.Id == id) : -1;
        if (index >= 0)
        {
            SelectHistoryRow(index);
        }

        UpdateButtons();
    }

    /// <summary>
    /// One helper for every column's key type, so the sorted column just supplies a key and a
    /// comparer.
    /// </summary>
    private static IEnumerable<SingerHistory> SortSongs<TKey>(
        IEnumerable<SingerHistory> songs, Func<SingerHistory, TKey> key, IComparer<TKey> comparer, bool descending)
        => descending ? songs.OrderByDescending(key, comparer) : songs.OrderBy(key, comparer);

    /// <summary>
    /// Out-of-range indexes are ignored, so callers can pass a clamped or stale index.
    /// </summary>
    private void SelectHistoryRow(int index)
    {
        if (index < 0 || index >= _shownSongs.Count)
        {
            return;
        }

        _songs.SelectedItem = _shownSongs[index];
        Reveal(_songs, _shownSongs[index]);
    }

    /// <summary>
    /// Reloads everything after songs change, since the singer's counts and length change too.
    /// ApplyFilter's unawaited load and the one awaited here overlap, but only the latest result is
    /// applied. The row to select comes from the id if given, otherwise the index clamped to the
    /// list: removing the last of 4 rows at index 3 selects index 2.
    /// </summary>
    private async Task ShowSongsChangedAsync(SingerService.SingerSummary singer, int? selectItemId = null, int? selectIndex = null)
    {
        await ReloadAsync(singer.Id);
        await LoadHistoryAsync();
        var index = selectItemId is { } id
            ? _shownSongs.FindIndex(row => row.Item.Id == id)
            : selectIndex ?? -1;
        if (_shownSongs.Count > 0 && index >= 0)
        {
            SelectHistoryRow(Math.Min(index, _shownSongs.Count - 1));
        }
    }

    // --- Adding, changing and removing ---

    private async Task AddSingerAsync()
    {
        // The dialog is pre-filled with the search text unless that's already a saved name.
        var typed = (_singerSearch.Text ?? "").Trim();
        var choice = await EditSingerWindow.AskAsync(View, IsSaved(typed) ? "" : typed, ListingSetLists, true, null, null);
        if (choice is not { Name: { Length: > 0 } name })
        {
            return;
        }

        // Checked again because the name can be changed in the dialog.
        if (IsSaved(name))
        {
            await Dialogs.ShowAsync(View, "There's already a singer or set list called " + name + ".", "New Singer or Set List");
            return;
        }

        var id = await _singers.AddAsync(name, choice.PlaysThrough);
        // The search is cleared and the toggle set to the new kind first, so the reload lists the
        // new row and selects it by id.
        _singerSearch.Text = "";
        ShowKind(choice.PlaysThrough);
        await ReloadAsync(id);
        // If the venue filter hides the new singer, the filter switches to Any.
        ShowAtAnyVenue(id);
        if (choice.PlaysThrough)
        {
            _status.Text = "The " + name + " set list is ready: right-click songs in the search above, or drag them here, to save them to it";
        }
    }

    /// <summary>
    /// Compared against both kinds and ignoring case, so here a singer and a set list can't share a
    /// name.
    /// </summary>
    private bool IsSaved(string name)
        => _allSingers.Any(s => string.Equals(s.Name, name, StringComparison.CurrentCultureIgnoreCase));

    private async Task EditSingerAsync()
    {
        var singer = SelectedSinger;
        if (singer == null)
        {
            return;
        }

        // Venues are only offered when they're in use; otherwise the dialog gets none.
        var choice = await EditSingerWindow.AskAsync(View, singer.Name, singer.PlaysThrough, false,
            UsesVenues ? _allVenues : null, singer.VenueIds);
        if (choice is not { Name.Length: > 0 })
        {
            return;
        }

        // Set lists end up with no venues. With venues off, the singer keeps the ones they had.
        IReadOnlyCollection<int> venueIds = choice.PlaysThrough
            ? Array.Empty<int>()
            : UsesVenues ? choice.VenueIds : singer.VenueIds;
        // Compared as sorted sequences, so {3, 1} and {1, 3} count as unchanged.
        var venuesChanged = !venueIds.Order().SequenceEqual(singer.VenueIds.Order());
        // Nothing changed, so nothing is written and no events are raised.
        if (choice.Name == singer.Name && choice.PlaysThrough == singer.PlaysThrough && !venuesChanged)
        {
            return;
        }

        // A false result is reported as the name already being taken.
        if (!await _singers.EditAsync(singer.Id, choice.Name, choice.PlaysThrough))
        {
            await Dialogs.ShowAsync(View, "There's already a singer or set list called " + choice.Name + ".",
                choice.PlaysThrough ? "Edit Set List" : "Edit Singer");
            return;
        }

        if (venuesChanged)
        {
            await _venues.SetSingerVenuesAsync(singer.Id, venueIds);
        }

        // The toggle follows the row's kind after the edit, so a singer turned into a set list is
        // still listed and selected.
        ShowKind(choice.PlaysThrough);
        await ReloadAsync(singer.Id);
        _events.RaiseRotationChanged();
    }

    private async Task RemoveSingerAsync()
    {
        var singer = SelectedSinger;
        if (singer == null)
        {
            return;
        }

        string question;
        if (singer.PlaysThrough)
        {
            // Set lists are counted by SongCount and singers by SongsSung, the numbers each kind's
            // removal takes with it.
            question = singer.SongCount == 0
                ? "Remove the " + singer.Name + " set list?"
                : $"Remove the {singer.Name} set list and its {singer.SongCount:N0} song(s)?";
            question += "\n\nIf it's in tonight's rotation it'll stay there.";
        }
        else
        {
            question = singer.SongsSung == 0
                ? "Remove " + singer.Name + " from the saved singers?"
                : $"Remove {singer.Name} and their history of {singer.SongsSung:N0} song(s)?";
            question += "\n\nIf they're in tonight's rotation they'll stay there.";
        }

        if (!await Dialogs.AskAsync(View, question, singer.PlaysThrough ? "Remove Set List" : "Remove Singer", false))
        {
            return;
        }

        await _singers.DeleteAsync(singer.Id);
        // The removed row is gone, so the reload selects the first listed row.
        await ReloadAsync(null);
        _events.RaiseRotationChanged();
    }

    /// <summary>Sets the Singers/Set Lists toggle without filtering the list for it.</summary>
    private void ShowKind(bool setLists)
    {
        _showingKind = true;
        _setLists.IsChecked = setLists;
        _showingKind = false;
    }

    /// <summary>
    /// Removes the selected songs one by one, then selects whichever song now sits where the first
    /// removed one was.
    /// </summary>
    private async Task RemoveItemAsync()
    {
        if (SelectedSingers.Count > 1 || SelectedSinger is not { } singer
            || SelectedItems is not { Count: > 0 } items)
        {
            return;
        }

        // The position of the first selected song in shown order, passed on as selectIndex so the
        // list doesn't jump back to the top.
        var index = _shownSongs.FindIndex(row => row.Item.Id == items[0].Id);
        foreach (var item in items)
        {
            await _singers.RemoveSongAsync(item.Id);
        }

        await ShowSongsChangedAsync(singer, null, index);
        if (items.Count > 1)
        {
            // Added in front of the summary ShowSongsChangedAsync has just written.
            _status.Text = $"Removed {items.Count:N0} songs. " + _status.Text;
        }
    }

    /// <summary>
    /// Only set lists have keys changed here. The change is applied to every selected song except
    /// those whose clamped new key equals their current one.
    /// </summary>
    private async Task ChangeKeyAsync(int offset)
    {
        var setList = SelectedSetList;
        if (setList == null)
        {
            return;
        }

        // For example, a song already at the top of the range that clamps back to its own key on
        // +1 is left out; if every selected song is like that, nothing is written.
        var changing = SelectedItems.Where(song => SongKey.Clamp(song.KeyChange + offset) != song.KeyChange).ToList();
        if (changing.Count == 0)
        {
            return;
        }

        // The focused song and every selected id are both remembered, since the reload selects
        // just one row.
        var current = SelectedItem?.Id;
        var ids = SelectedItems.Select(song => song.Id).ToHashSet();
        foreach (var song in changing)
        {
            await _singers.ChangeKeyAsync(song.Id, SongKey.Clamp(song.KeyChange + offset));
        }

        await ShowSongsChangedAsync(setList, current, null);
        // Keep the whole selection selected, not just the song that had the focus.
        if (ids.Count > 1)
        {
            // Adds back the rest of the selection the reload dropped.
            foreach (var row in _shownSongs.Where(row => ids.Contains(row.Item.Id) && !_songs.SelectedItems.Contains(row)))
            {
                _songs.SelectedItems.Add(row);
            }
        }
    }

    /// <summary>
    /// Checked again because the selection, search or sort may have changed while the drag ran.
    /// from and to are _shownSongs positions, which only match set list positions with nothing
    /// rearranged.
    /// </summary>
    private async Task MoveSongAsync(int from, int to)
    {
        if (SelectedSinger is not { } singer || SelectedSingers.Count > 1 || SongsRearranged)
        {
            return;
        }

        await _singers.MoveSongAsync(singer.Id, from, to);
        // Only the history is reloaded: a move changes no counts or lengths in the singers list.
        await LoadHistoryAsync();
        SelectHistoryRow(to);
    }

    private async Task CopySongsAsync()
    {
        var from = SelectedSinger;
        if (from == null || SelectedItems is not { Count: > 0 } items)
        {
            return;
        }

        // Each selected entry becomes a catalog song paired with its key change, which is what the
        // choice window saves.
        var songs = items
            .Select(song => (new CatalogSong
            {
                SongName = song.SongName,
                ArtistName = song.ArtistName,
                DiscName = song.DiscName,
                FilePath = song.FilePath,
            }, song.KeyChange))
            .ToList();
        var message = await SavedSingerChoiceWindow.SaveSongsAsync(View, songs, _singers, _events, from.Id);
        // Null means the choice was cancelled, so nothing is reloaded.
        if (message == null)
        {
            return;
        }

        await ReloadAsync(from.Id);
        await LoadHistoryAsync();
        _status.Text = message;
    }

    private async Task AddToRotationAsync()
    {
        var singers = SelectedSingers;
        if (singers.Count == 0)
        {
            return;
        }

        // In queue mode nobody joins the rotation; songs go into the queue instead.
        if (_settings.Settings.UsesQueue)
        {
            // The queue takes songs, not singers: set lists come whole, a singer with the song
            // that's selected.
            if (singers.All(s => s.PlaysThrough))
            {
                await AddWithAllSongsAsync();
                return;
            }

            // One singer with a song selected queues just that song.
            if (singers.Count == 1 && SelectedItem is { } selected)
            {
                await AddSongsAsync([selected]);
                return;
            }

            _status.Text = singers.Count == 1
                ? "Pick one of " + singers[0].Name + "'s songs to add to the queue, or use Add with All Songs"
                : "Pick one singer and one of their songs to add to the queue, or use Add with All Songs";
            return;
        }

        if (RefuseSetListsInRotation(singers))
        {
            return;
        }

        var added = 0;
        foreach (var singer in singers)
        {
            // True for each singer actually added; false leaves them counted as already in it.
            if (await _singers.AddToRotationAsync(singer.Id))
            {
                added++;
            }
        }

        _status.Text = singers.Count == 1
            ? added == 1
                ? singers[0].Name + " added to the end of the rotation"
                : singers[0].Name + " is already in the rotation"
            : JoinedMessage(added, singers.Count - added);
        if (added > 0)
        {
            _events.RaiseRotationChanged();
        }
    }

    /// <summary>
    /// Adds each selected singer, or in queue mode only their songs, with every song from their
    /// history once, leaving out unreadable files.
    /// </summary>
    private async Task AddWithAllSongsAsync()
    {
        var singers = SelectedSingers;
        if (singers.Count == 0 || RefuseSetListsInRotation(singers))
        {
            return;
        }

        // Each singer's songs once each, whatever key they were last sung in.
        var histories = new List<List<SingerHistory>>();
        foreach (var singer in singers)
        {
            var history = await _singers.GetHistoryAsync(singer.Id);
            // DistinctBy keeps the first entry for each file path (ignoring case), in the order
            // the history comes back.
            histories.Add(history.DistinctBy(h => h.FilePath, StringComparer.OrdinalIgnoreCase).ToList());
        }

        // One readability check across every selected singer's songs, with progress in the status
        // line, shared by the loop so no file is checked twice.
        var readable = await FindReadableAsync(histories.SelectMany(list => list).Select(h => h.FilePath), true);
        var joined = 0;
        var added = 0;
        var unreadable = 0;
        QueueOutcome outcome = default;
        for (var i = 0; i < singers.Count; i++)
        {
            var singer = singers[i];
            // In queue mode the rotation is never joined, so the AddToRotationAsync call is
            // skipped.
            var joinedRotation = !_settings.Settings.UsesQueue && await _singers.AddToRotationAsync(singer.Id);
            // JoinedRotation is replaced with this singer's own AddToRotationAsync result; the
            // last outcome is kept for the single-singer message.
            outcome = await QueueHistoryAsync(singer, histories[i], readable) with { JoinedRotation = joinedRotation };
            if (joinedRotation)
            {
                joined++;
            }

            added += outcome.Added;
            unreadable += outcome.Unreadable;
        }

        if (singers.Count == 1)
        {
            var singer = singers[0];
            // Chosen 0 means the singer has no songs; otherwise QueuedMessage builds the status
            // line.
            _status.Text = outcome.Chosen == 0
                ? outcome.JoinedRotation
                    ? singer.Name + " added to the end of the rotation - they haven't sung anything yet"
                    : _settings.Settings.UsesQueue ? singer.Name + " hasn't sung anything yet, so nothing was added to the queue"
                    : singer.Name + " is already in the rotation, and hasn't sung anything yet"
                : QueuedMessage(singer, outcome);
        }
        else
        {
            var message = JoinedMessage(joined, singers.Count - joined)
                + (added == 1 ? ". Added 1 song" : $". Added {added:N0} songs")
                + " to their lists";
            if (unreadable > 0)
            {
                message += unreadable == 1
                    ? ". 1 song was left out because its file can't be read"
                    : $". {unreadable:N0} songs were left out because their files can't be read";
            }

            _status.Text = message;
        }

        if (joined > 0 || added > 0)
        {
            _events.RaiseRotationChanged();
        }
    }

    /// <summary>Set lists play in the queue, not the rotation: says so, when that's what's asked.</summary>
    private bool RefuseSetListsInRotation(IReadOnlyList<SingerService.SingerSummary> singers)
    {
        // Only rotation mode refuses, and only when a set list is among the selection.
        if (_settings.Settings.UsesQueue || singers.FirstOrDefault(s => s.PlaysThrough) is not { } setList)
        {
            return false;
        }

        _status.Text = singers.Count == 1
            ? SingerService.SetListNotInRotation(setList.Name)
            : "Set lists play in the queue rather than the rotation: pick only singers, or right-click the Rotation button to switch to the Queue";
        return true;
    }

    /// <summary>
    /// Adding 2 with 1 already there gives "2 singers added to the end of the rotation (1 was
    /// already in it)"; adding 0 drops the note.
    /// </summary>
    private static string JoinedMessage(int added, int alreadyThere)
    {
        var message = added switch
        {
            0 => "Those singers are already in the rotation",
            1 => "1 singer added to the end of the rotation",
            _ => $"{added:N0} singers added to the end of the rotation",
        };
        if (added > 0 && alreadyThere > 0)
        {
            message += alreadyThere == 1 ? " (1 was already in it)" : $" ({alreadyThere:N0} were already in it)";
        }

        return message;
    }

    /// <summary>
    /// Adds songs chosen by hand for the selected singer; the readability check runs without
    /// progress.
    /// </summary>
    private async Task AddSongsAsync(List<SingerHistory> songs)
    {
        var singer = SelectedSinger;
        if (singer == null || songs.Count == 0)
        {
            return;
        }

        var outcome = await QueueHistoryAsync(singer, songs, null);
        _status.Text = QueuedMessage(singer, outcome);
        if (outcome.Added > 0 || outcome.JoinedRotation)
        {
            _events.RaiseRotationChanged();
        }
    }

    /// <summary>
    /// Puts a singer's songs in the queue or on their list in the rotation, leaving out those
    /// whose files can't be read.
    /// </summary>
    private async Task<QueueOutcome> QueueHistoryAsync(SingerService.SingerSummary singer, List<SingerHistory> songs, HashSet<string>? readable = null)
    {
        var chosen = songs.Count;
        // Checked here only when the caller didn't already do it.
        readable ??= await FindReadableAsync(songs.Select(h => h.FilePath), false);
        // Unreadable is counted from what the filter removed: 5 chosen with 2 unreadable leaves 3
        // to add and Unreadable = 2.
        songs = songs.Where(h => readable.Contains(h.FilePath)).ToList();
        var unreadable = chosen - songs.Count;
        if (songs.Count == 0)
        {
            // Nothing readable: nothing is written, no one joins the rotation, and the result
            // reports everything chosen as unreadable.
            return new QueueOutcome(chosen, 0, 0, unreadable, false);
        }

        if (_settings.Settings.UsesQueue)
        {
            // In queue mode every readable song counts as added and none as skipped.
            await _singers.AddToQueueAsync(singer.Id, songs.Select(SingerService.SongToQueue.From));
            FindSilenceIfOne(songs);
            return new QueueOutcome(chosen, songs.Count, 0, unreadable, false);
        }

        // In rotation mode the service reports how many were added, how many it skipped, and
        // whether the singer joined the rotation.
        var result = await _singers.QueueSongsAsync(singer.Id, songs.Select(SingerService.SongToQueue.From));
        if (result.Added > 0)
        {
            FindSilenceIfOne(songs);
        }

        return new QueueOutcome(chosen, result.Added, result.Skipped, unreadable, result.JoinedRotation);
    }

    /// <summary>
    /// Only a single added song is passed to the silence finder; larger batches are left to the
    /// Find Silence button.
    /// </summary>
    private void FindSilenceIfOne(List<SingerHistory> songs)
    {
        if (songs is [var song])
        {
            _silenceFinder.SongAdded(song.FilePath);
        }
    }

    /// <summary>
    /// Scans every song of the singer in _allSongs, not just those the search shows. The status
    /// reports how many songs the finder took on.
    /// </summary>
    private async Task FindSilenceInSongsAsync()
    {
        if (!OneSingerShown || SelectedSinger is not { } singer || _allSongs.Count == 0)
        {
            return;
        }

        var count = await _silenceFinder.FindSilenceAsync(_allSongs.Select(s => s.FilePath));
        _status.Text = count switch
        {
            0 => singer.PlaysThrough
                ? "The silence has already been found in the " + singer.Name + " set list's songs (or they aren't in the catalog)"
                : "The silence has already been found in " + singer.Name + "'s songs (or they aren't in the catalog)",
            1 => "Finding the silence in 1 song, in the background",
            _ => $"Finding the silence in {count:N0} songs, one at a time in the background",
        };
    }

    /// <summary>Which of these files can be played, checked several at a time.</summary>
    private async Task<HashSet<string>> FindReadableAsync(IEnumerable<string> filePaths, bool showProgress = true)
    {
        var paths = filePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var readable = new ConcurrentBag<string>();
        var checkedCount = 0;
        if (showProgress)
        {
            _status.Text = $"Checking songs... 0 of {paths.Count:N0}";
        }

        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // the status line is only touched there.
        var progress = new Progress<int>(done =>
        {
            if (showProgress)
            {
                _status.Text = $"Checking songs... {done:N0} of {paths.Count:N0}";
            }
        });
        await Parallel.ForEachAsync(paths, new ParallelOptions { MaxDegreeOfParallelism = 8 }, (path, _) =>
        {
            if (SongFile.Problem(path) == null)
            {
                readable.Add(path);
            }

            // Interlocked keeps the count right across parallel checks. Progress is reported every
            // 10th and the last: 25 paths report at 10, 20 and 25.
            var done = Interlocked.Increment(ref checkedCount);
            if (done % 10 == 0 || done == paths.Count)
            {
                ((IProgress<int>)progress).Report(done);
            }

            return ValueTask.CompletedTask;
        });
        // The set ignores case, so lookups with different casing still match.
        return new HashSet<string>(readable, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the status after adding songs. Queue mode names the queue; otherwise it reports
    /// added, skipped, joined and unreadable counts for the singer's list.
    /// </summary>
    private string QueuedMessage(SingerService.SingerSummary singer, QueueOutcome outcome)
    {
        if (_settings.Settings.UsesQueue && outcome.Added > 0)
        {
            var queued = singer.PlaysThrough
                ? $"Added the {singer.Name} set list ({outcome.Added} " + (outcome.Added == 1 ? "song" : "songs") + ") to the end of the queue"
                : outcome.Added == 1
                    ? "Added 1 song for " + singer.Name + " to the end of the queue"
                    : $"Added {outcome.Added} songs for {singer.Name} to the end of the queue";
            if (outcome.Unreadable == 0)
            {
                return queued;
            }

            return queued + (outcome.Unreadable == 1
                ? ". 1 song was left out because its file can't be read"
                : $". {outcome.Unreadable} songs were left out because their files can't be read");
        }

        // Every chosen song was unreadable, so the message just explains why none were added.
        if (outcome.Unreadable == outcome.Chosen)
        {
            var none = outcome.Unreadable == 1
                ? "That song can't be added: its file is missing, empty or damaged"
                : "Those songs can't be added: their files are missing, empty or damaged";
            return outcome.JoinedRotation ? singer.Name + " added to the end of the rotation. " + none : none;
        }

        var message = outcome.Added switch
        {
            0 => "Already on " + singer.Name + "'s list",
            1 => "Added 1 song to " + singer.Name + "'s list",
            _ => $"Added {outcome.Added} songs to {singer.Name}'s list",
        };
        // The skipped count is only shown alongside songs that were actually added.
        if (outcome.Added > 0 && outcome.Skipped > 0)
        {
            message += $" ({outcome.Skipped} already on it)";
        }

        if (outcome.JoinedRotation)
        {
            message += " - they've been added to the end of the rotation";
        }

        if (outcome.Unreadable > 0)
        {
            message += outcome.Unreadable == 1
                ? ". 1 song was left out because its file can't be read"
                : $". {outcome.Unreadable} songs were left out because their files can't be read";
        }

        return message;
    }

    /// <summary>Runs one thing at a time, with the buttons off meanwhile, and shows what went wrong.</summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        UpdateButtons();
        try
        {
            await operation();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // With no owning window (the view isn't showing), the error goes to the status line
            // instead of a dialog.
            if (Dialogs.OwnerOf(View) == null)
            {
                _status.Text = ex.GetBaseException().Message;
                return;
            }

            await Dialogs.ShowAsync(View, ex.GetBaseException().Message, "Error");
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    /// <summary>
    /// Sets each control's enabled and visible state from the busy flag, the selections and the
    /// queue setting.
    /// </summary>
    private void UpdateButtons()
    {
        _new.IsEnabled = !_busy;
        _addToRotation.IsEnabled = !_busy && SelectedSinger != null;
        _addToRotation.Content = _settings.Settings.UsesQueue ? "Add to Queue" : "Add to Rotation";
        _addWithSongs.IsEnabled = !_busy && SelectedSinger != null;
        _addToRotation.IsVisible = _addWithSongs.IsVisible = CanAddListed;
        var isSetList = SelectedSetList != null;
        var item = SelectedItem;
        _keyDown.IsVisible = _keyUp.IsVisible = isSetList;
        // Enabled by the focused song's key change: − needs it above -12 and + below 12.
        _keyDown.IsEnabled = !_busy && item is { KeyChange: > -12 };
        _keyUp.IsEnabled = !_busy && item is { KeyChange: < 12 };
        _songSearch.IsEnabled = OneSingerShown;
        _findSilence.IsVisible = OneSingerShown;
        // Find Silence shows for one singer but is enabled only when that singer has songs.
        _findSilence.IsEnabled = !_busy && _allSongs.Count > 0;
    }

    /// <summary>
    /// Scrolls only when the grid is loaded and visible, so reloads while this screen isn't showing
    /// don't scroll.
    /// </summary>
    private static void Reveal(DataGrid grid, object row)
    {
        if (grid.IsLoaded && grid.IsEffectivelyVisible)
        {
            grid.ScrollIntoView(row, null);
        }
    }

    /// <summary>
    /// The row's data under a drag, or null over empty space or a row of another type.
    /// </summary>
    private static T? RowUnder<T>(DragEventArgs e) where T : class
        => (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(includeSelf: true)?.DataContext as T;

    // --- Importing and backing up ---

    private async Task ImportHistoryFileAsync()
    {
        // The file chooser starts on the Desktop and offers CSV first.
        var path = await OpenFileAsync("Choose a song history exported from Show Presenter",
            new FilePickerFileType("Show Presenter history") { Patterns = ["*.csv"] },
            WellKnownFolder.Desktop);
        if (path == null)
        {
            return;
        }

        ShowPresenterImporter.ImportResult result;
        try
        {
            result = await _importer.ImportCsvAsync(path);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowAsync(View, System.IO.Path.GetFileName(path) + " couldn't be imported: " + ex.Message, "Import Show Presenter History");
            return;
        }

        await ReloadAsync(SelectedSinger?.Id);
        _events.RaiseRotationChanged();
        // Nothing added or skipped means the file had no songs. The other counts are added to the
        // message only when they're nonzero.
        var message = result.SongsAdded == 0 && result.SongsSkipped == 0
            ? "That history has no songs to import."
            : $"Added {result.SingersAdded} new singer(s) and {result.SongsAdded} song(s)."
              + (result.SongsSkipped > 0 ? $" {result.SongsSkipped} song(s) the singers already had were left as they are." : "")
              + (result.SongsFoundInCatalog > 0 ? $"\n\n{result.SongsFoundInCatalog} song(s) weren't where Show Presenter had them, so the catalog's copy was used." : "")
              + (result.SongsNotFound > 0 ? $"\n\n{result.SongsNotFound} song(s) aren't on this computer or in the catalog: they're listed, but can't be played until they're found." : "");
        await Dialogs.ShowAsync(View, message, "Import Show Presenter History");
    }

    private async Task BackUpSingersAsync()
    {
        var topLevel = TopLevel.GetTopLevel(View);
        if (topLevel == null)
        {
            return;
        }

        var storage = topLevel.StorageProvider;
        // The suggested name includes today's date, and the chooser starts in Documents and asks
        // before overwriting.
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Back Up Singers & Set Lists",
            SuggestedFileName = $"{AppIdentity.Current.Name} singers {DateTime.Now:yyyy-MM-dd}.json",
            DefaultExtension = "json",
            FileTypeChoices = [SingerBackupType, FilePickerFileTypes.All],
            SuggestedStartLocation = await topLevel.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents),
            ShowOverwritePrompt = true,
        });
        // A cancelled chooser, or a file with no local path, backs up nothing.
        var path = file?.TryGetLocalPath();
        if (path == null)
        {
            return;
        }

        int count;
        try
        {
            count = await _singerBackup.ExportAsync(path, AppIdentity.Current.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowAsync(View, "The backup couldn't be saved: " + ex.Message, "Back Up Singers & Set Lists");
            return;
        }

        await Dialogs.ShowAsync(View,
            $"Backed up {count:N0} {(count == 1 ? "singer or set list" : "singers and set lists")} to:\n\n{path}\n\n"
            + "To move them to another computer, add your song folders on its Catalog screen first, then right-click the singers list there and choose Import Singers & Set Lists.",
            "Back Up Singers & Set Lists");
    }

    private async Task ImportSingersAsync()
    {
        var path = await OpenFileAsync("Import Singers & Set Lists", SingerBackupType, WellKnownFolder.Documents);
        if (path == null)
        {
            return;
        }

        SingerBackup.BackupFile backup;
        try
        {
            // The file is read and checked before anything is imported, so a bad file stops here
            // with nothing written.
            backup = await SingerBackup.ReadAsync(path);
        }
        catch (Exception ex) when (ex is SingerBackup.ImportException or IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowAsync(View, ex.Message, "Import Singers & Set Lists");
            return;
        }

        var setLists = backup.Singers.Count(s => s.PlaysThrough);
        var singers = backup.Singers.Count - setLists;
        var message = $"Import {singers:N0} {(singers == 1 ? "singer" : "singers")} and {setLists:N0} {(setLists == 1 ? "set list" : "set lists")}, "
            + $"backed up on {backup.CreatedAt:dddd d MMMM yyyy 'at' HH:mm}?\n\n"
            + "They're added to the ones saved here. Anyone with the same name as one already here gets the songs they don't already have.";
        // An empty catalog can't supply songs whose paths moved, so the question warns about that
        // before importing.
        if (await _catalog.CountAsync("", CancellationToken.None, default(SongKind), false) == 0)
        {
            message += "\n\nThe catalog is empty, so songs that aren't where they were on the other computer can't be found. It's best to add your song folders on the Catalog screen first, then import.";
        }

        if (!await Dialogs.AskAsync(View, message, "Import Singers & Set Lists", false))
        {
            return;
        }

        var result = await _singerBackup.ImportAsync(backup);
        await ReloadAsync(SelectedSinger?.Id);
        _events.RaiseRotationChanged();
        // Venues are announced as changed too, since the backup can carry venue memberships.
        _events.RaiseVenuesChanged();
        await Dialogs.ShowAsync(View,
            $"Added {result.SingersAdded:N0} new singer(s) and set list(s), and {result.SongsAdded:N0} song(s)."
            + (result.SingersMerged > 0 ? $" {result.SingersMerged:N0} were already here, and got the songs they didn't have." : "")
            + (result.SongsFound > 0 ? $"\n\n{result.SongsFound:N0} song(s) weren't where they were on the other computer, so the catalog's copy was used." : "")
            + (result.SongsMissing > 0 ? $"\n\n{result.SongsMissing:N0} song(s) aren't on this computer or in the catalog: they're listed, but can't be played until they're found." : ""),
            "Import Singers & Set Lists");
    }

    private async Task ImportClientsAsync()
    {
        // A missing file just returns, with no message.
        var path = ShowPresenterClientImporter.DefaultPath;
        if (!File.Exists(path))
        {
            return;
        }

        if (!await Dialogs.AskAsync(View, "Create singers, with the songs saved for them, from the clients of Show Presenter?", "Import from Show Presenter", false))
        {
            return;
        }

        var result = await _clientImporter.ImportAsync(path);
        await ReloadAsync(SelectedSinger?.Id);
        _events.RaiseRotationChanged();
        // The message treats no singers, no songs and no skips as an empty client list.
        var message = result.SingersAdded == 0 && result.SongsAdded == 0 && result.SongsSkipped == 0
            ? "Show Presenter has no clients to import."
            : $"Added {result.SingersAdded} new singer(s) and {result.SongsAdded} song(s)."
              + (result.SongsSkipped > 0 ? $" {result.SongsSkipped} song(s) the singers already had were left as they are." : "");
        await Dialogs.ShowAsync(View, message, "Import from Show Presenter");
    }

    private async Task ImportAsync()
    {
        // Likewise returns quietly when the file isn't at its default path.
        var path = ShowPresenterImporter.DefaultPath;
        if (!File.Exists(path))
        {
            return;
        }

        if (!await Dialogs.AskAsync(View, "Create singers, with the songs they sang, from the song history of Show Presenter Pro?", "Import from Show Presenter", false))
        {
            return;
        }

        var result = await _importer.ImportAsync(path, null);
        await ReloadAsync(SelectedSinger?.Id);
        _events.RaiseRotationChanged();
        var message = result.SongsAdded == 0 && result.SongsSkipped == 0
            ? "Show Presenter's history has no songs to import."
            : $"Added {result.SingersAdded} new singer(s) and {result.SongsAdded} song(s)."
              + (result.SongsSkipped > 0 ? $" {result.SongsSkipped} song(s) the singers already had were left as they are." : "");
        await Dialogs.ShowAsync(View, message, "Import from Show Presenter");
    }

    /// <summary>
    /// Returns the one chosen file's local path, or null with no top level, a cancelled chooser or
    /// no local path.
    /// </summary>
    private async Task<string?> OpenFileAsync(string title, FilePickerFileType type, WellKnownFolder start)
    {
        var topLevel = TopLevel.GetTopLevel(View);
        if (topLevel == null)
        {
            return null;
        }

        var storage = topLevel.StorageProvider;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [type, FilePickerFileTypes.All],
            SuggestedStartLocation = await topLevel.StorageProvider.TryGetWellKnownFolderAsync(start),
        });
        return files is { Count: 1 } ? files[0].TryGetLocalPath() : null;
    }

    // --- Venues ---

    private bool UsesVenues => _settings.Settings.UseVenues;

    /// <summary>
    /// Hidden until ShowVenueControls finds venues in use, some venues saved and singers listed.
    /// </summary>
    private Grid BuildVenueRow()
    {
        _venueRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
            IsVisible = false,
        };
        Look.Put(_venueRow, new TextBlock { Text = "Venue:", VerticalAlignment = VerticalAlignment.Center }, column: 0);
        Look.Put(_venueRow, _venueFilter, column: 1);
        ToolTip.SetTip(_venueFilter, "Show the singers at one venue. Searching finds singers at any venue.");
        // A choice made by the user filters the singers at once; the code's own changes are
        // skipped by _showingVenueFilter.
        _venueFilter.SelectionChanged += (_, _) =>
        {
            if (!_showingVenueFilter)
            {
                ApplyFilter(SelectedSinger?.Id);
            }
        };
        return _venueRow;
    }

    private void OnUseVenuesChanged()
    {
        // Filters again only when the venue setting differs from what the last filter used, so
        // unrelated settings changes don't reset the list.
        if (UsesVenues != _filteredUsingVenues)
        {
            ApplyFilter(SelectedSinger?.Id);
        }
    }

    /// <summary>
    /// Fills the venue filter. It moves to tonight's venue the first time and whenever tonight's
    /// venue changes; otherwise it keeps what was chosen.
    /// </summary>
    private void ShowVenueFilter()
    {
        var tonightId = _allVenues.Find(v => v.Tonight)?.Id;
        var current = _venueFilter.SelectedItem as VenueFilter;
        var tonightChanged = !_venuesListed || tonightId != _listedTonightId;
        _listedTonightId = tonightId;
        _venuesListed = true;
        _showingVenueFilter = true;
        try
        {
            // "Any" always comes first. "No venue" is only offered when there are venues.
            var filters = new List<VenueFilter> { new(null, "Any") };
            foreach (var venue in _allVenues)
            {
                filters.Add(new VenueFilter(venue.Id, venue.Tonight ? venue.Name + " (tonight)" : venue.Name));
            }

            if (_allVenues.Count > 0)
            {
                filters.Add(new VenueFilter(null, "No venue", true));
            }

            _venueFilter.ItemsSource = filters;
            // When tonight changes, the entry with tonight's id is chosen, which is "Any" when no
            // venue is tonight. Otherwise the previous choice is kept by id and NoVenue, falling
            // back to "Any" if it's gone.
            var selected = tonightChanged
                ? filters.Find(f => f.VenueId == tonightId && !f.NoVenue)
                : filters.Find(f => f.VenueId == current?.VenueId && f.NoVenue == current?.NoVenue);
            _venueFilter.SelectedItem = selected ?? filters[0];
        }
        finally
        {
            _showingVenueFilter = false;
        }
    }

    /// <summary>Whether the venue filter lets this singer be listed. Searching finds singers at any venue.</summary>
    private bool AtVenueShown(SingerService.SingerSummary singer, bool searching)
    {
        // Set lists and searches ignore the venue filter, and so does everything when venues are
        // off.
        if (UsesVenues && !searching && !singer.PlaysThrough && _venueFilter.SelectedItem is VenueFilter filter)
        {
            return filter.Shows(singer);
        }

        return true;
    }

    private void ShowVenuesItem(MenuItem item)
    {
        // Set lists have no venues, so only the singers in the selection count.
        var singers = SelectedSingers.Where(s => !s.PlaysThrough).ToList();
        item.IsVisible = UsesVenues && singers.Count > 0;
        item.Header = singers.Count == 1
            ? "Venues for " + Plain(singers[0].Name) + "..."
            : $"Venues for {singers.Count} Singers...";
    }

    private async Task EditSingerVenuesAsync()
    {
        var singers = SelectedSingers.Where(s => !s.PlaysThrough).ToList();
        if (singers.Count == 0)
        {
            return;
        }

        // The venues are read fresh for the window. A cancelled window gives null, and the loops
        // below then do nothing.
        var changes = await SingerVenuesWindow.AskAsync(View, singers, await _venues.GetVenuesAsync(), _venues);
        var ids = singers.Select(s => s.Id).ToList();
        // Each venue change is applied to every selected singer at once.
        foreach (var venueId in changes?.Added ?? Array.Empty<int>())
        {
            await _venues.AddSingersAsync(venueId, ids);
        }

        foreach (var venueId in changes?.Removed ?? Array.Empty<int>())
        {
            await _venues.RemoveSingersAsync(venueId, ids);
        }

        // Reloads anyway, selecting the first changed singer, and tells the other screens.
        await ReloadAsync(singers[0].Id);
        await LoadHistoryAsync();
        _events.RaiseVenuesChanged();
        _events.RaiseSingersChanged();
    }

    /// <summary>A new singer the venue filter hides is shown by switching the filter to any venue.</summary>
    private void ShowAtAnyVenue(int singerId)
    {
        var singer = _allSingers.Find(s => s.Id == singerId);
        if (singer == null || AtVenueShown(singer, false))
        {
            return;
        }

        _showingVenueFilter = true;
        _venueFilter.SelectedIndex = 0;
        _showingVenueFilter = false;
        ApplyFilter(singerId);
    }

    private void ShowVenueControls(bool setLists)
    {
        // Records the setting this filter used, for OnUseVenuesChanged to compare against.
        _filteredUsingVenues = UsesVenues;
        if (_venueRow == null)
        {
            return;
        }

        // The venue row shows only with venues in use, some saved, and singers (not set lists)
        // listed.
        _venueRow.IsVisible = UsesVenues && _allVenues.Count > 0 && !setLists;
    }

    /// <summary>
    /// One singers-list row; the grid binds its columns by these property names and the icon column
    /// by Icon, IconText and Tip.
    /// </summary>
    public sealed class SingerRow
    {
        public SingerRow(SingerService.SingerSummary singer)
        {
            Singer = singer;
        }

        public SingerService.SingerSummary Singer { get; }
        public string Name => Singer.Name;
        /// <summary>
        /// Formatted with thousands separators, like the other counts on this screen.
        /// </summary>
        public string Songs => $"{Singer.SongCount:N0}";
        public string Length => FormatSetListLength(Singer) ?? "";
        /// <summary>
        /// The date alone, in the current culture's short date format; blank if never sung.
        /// </summary>
        public string Last => Singer.LastSung is { } last ? last.ToString("d") : "";
        public Geometry Icon => Singer.PlaysThrough ? Symbol.SetList : Symbol.Singer;
        /// <summary>
        /// Singers and set lists show an icon only, with no words beside it.
        /// </summary>
        public string IconText => "";
        public string Tip => Singer.PlaysThrough
            ? "Set list: the whole list plays in its turn"
            : "Singer: one song a turn";
    }

    /// <summary>
    /// One songs-panel row wrapping a history entry; the Item is what every action works on.
    /// </summary>
    public sealed class SongRow
    {
        public SongRow(SingerHistory item)
        {
            Item = item;
        }

        public SingerHistory Item { get; }
        /// <summary>
        /// Short date and time in the current culture, or "Not yet" for a song saved but not sung.
        /// </summary>
        public string Sung => Item.SungAt is { } sung ? sung.ToString("g") : "Not yet";
        public string Song => Item.SongName;
        public string Artist => Item.ArtistName;
        public string Disc => Item.DiscName ?? "";
        public string Key => SongKey.Format(Item.KeyChange);
        public Geometry Icon => BreakMenu.Icon(Item.BreakBefore);
        public string IconText => BreakMenu.ShortText(Item.BreakBefore, Item.BreakBeforeMs);
        public string Tip => BreakMenu.ToolTip(Item.BreakBefore, Item.BreakBeforeMs);
    }

    /// <summary>What became of the songs chosen for a singer.</summary>
    private readonly record struct QueueOutcome(int Chosen, int Added, int Skipped, int Unreadable, bool JoinedRotation);

    /// <summary>One choice in the venue filter: any venue (no id), one venue, or singers with none.</summary>
    private sealed record VenueFilter(int? VenueId, string Text, bool NoVenue = false)
    {
        /// <summary>
        /// The ComboBox shows each choice's text through ToString.
        /// </summary>
        public override string ToString() => Text;

        /// <summary>
        /// "No venue" shows singers with no venues, "Any" (no id) shows everyone, and a venue shows
        /// its members.
        /// </summary>
        public bool Shows(SingerService.SingerSummary singer)
        {
            if (NoVenue)
            {
                return singer.VenueIds.Count == 0;
            }

            return VenueId is not { } id || singer.VenueIds.Contains(id);
        }
    }
}
