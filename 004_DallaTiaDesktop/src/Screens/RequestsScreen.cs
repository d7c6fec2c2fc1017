using System.Runtime.InteropServices;
using DallaTia.Catalog;
using DallaTia.Models;
using DallaTia.Playback;
using DallaTia.Requests;
using DallaTia.Settings;
using DallaTia.Singers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CatalogSong = DallaTia.Models.CatalogSong;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// Taking and answering the night's song requests: a QR code and a singer code for the phones, and the requests
/// the phones sent here.
///
/// Correcting what a phone typed is the deejay's job because names are how a singer is found: "EJ" is two tables'
/// EJs, "Sol" sings some nights and not others. So every request shows which saved singer it has been matched
/// to, and a right-click chooses a different one or makes a new singer.
/// </summary>
public sealed class RequestsScreen : IScreen
{
    /// <summary>
    /// Whether two requests list identically, field by field. Records compare records nested in them field
    /// by field too, so a refresh that finds the same requests compares equal and leaves the table alone.
    /// </summary>
    private sealed class RequestRowComparer : IEqualityComparer<RequestRow>
    {
        public static readonly RequestRowComparer Instance = new();

        /// <summary>
        /// Two nulls never compare equal here; ShowRows only compares lists of rows it built, which
        /// hold no nulls.
        /// </summary>
        public bool Equals(RequestRow? x, RequestRow? y) =>
            x is not null && y is not null && x.Request == y.Request
                && x.DiscName == y.DiscName && x.MatchText == y.MatchText && x.AddText == y.AddText;

        /// <summary>
        /// Hashing only the request keeps the hash equal whenever Equals is true, since equal rows
        /// always have equal requests.
        /// </summary>
        public int GetHashCode(RequestRow row) => row.Request.GetHashCode();
    }

    // How the singer a request will be added as was found.
    private enum MatchSource
    {
        /// <summary>The deejay's own choice, from the right-click menu or the window that asks.</summary>
        Picked,

        /// <summary>The singer is signed in, and their requests have gone to this saved singer before.</summary>
        Account,

        /// <summary>The phone that sent it was matched to this saved singer earlier.</summary>
        Phone,

        /// <summary>The same name as a singer already saved.</summary>
        SameName,

        /// <summary>Not a saved singer's name, but close to one: worth checking it is the same singer.</summary>
        Close,

        /// <summary>No saved singer, so adding it means making a new one.</summary>
        New
    }

    // What a request will be added as: the singer it is matched to (null for a new one), the name, how that
    // match was found, and the name match, whose closest saved singers head the window that chooses another.
    private sealed record Resolution(int? SingerId, string Name, MatchSource Source, SingerMatch Match);

    private static readonly TimeSpan SongListReadyShownFor = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ProblemShownFor = TimeSpan.FromMinutes(2);
    private static readonly FilePickerFileType PngType = new("PNG picture")
    {
        Patterns = ["*.png"],
        AppleUniformTypeIdentifiers = ["public.png"],
        MimeTypes = ["image/png"]
    };

    private readonly IRequestService _requests;
    private readonly CatalogService _catalog;
    private readonly SingerService _singers;
    private readonly AppEvents _events;
    private readonly SilenceFinder _silenceFinder;
    private readonly UserSettingsStore _settings;

    private readonly Button _takeRequests = Tool("Start Taking Requests");
    private readonly Button _blockedSingers = Tool("Blocked Singers...");
    private readonly Button _refresh = Tool("Refresh");
    private readonly Button _subscription = Tool("Subscription...");
    // The QR code singers scan to send requests, with the code a singer can type instead and the page they land on.
    private readonly Image _qrImage = new() {
        Width = 140,
        Height = 140,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 0, 0, 6)
    };
    private readonly TextBlock _sessionCode = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 260, Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBlock _sessionUrl = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 260, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6) };
    private readonly Button _singersPage = SideButton("Open the Singers' Page");
    private readonly Button _saveQrCode = SideButton("Save QR Code...");
    private readonly Button _newQrCode = SideButton("Change QR Code...");
    private readonly DataGrid _grid;
    private readonly DataGridColumn _addColumn;
    private readonly TextBlock _steps = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(12) };
    // Shown in the spare table space under the last request so the steps and the table work as one waiting area.
    private readonly Border _stepsBox = new() { IsHitTestVisible = false };
    // Where the card for trying it on the phone sits: the tab's Panel layers this over what else goes there.
    private readonly Canvas _overlay = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    private bool _busy;
    private bool _hidden;
    private bool _loadStarted;
    // Whether the tab is on screen, so requests arriving while it is not can ask for attention.
    private bool _showing;
    // The add text the rows were last laid out with, so switching between a queue and the rotation relabels them.
    private string _shownAddText = "";
    // The last rows laid out, so a refresh that finds the same ones leaves the table alone: it scrolls, rows can
    // be right-clicked, and the deejay's place within one is not something to keep resetting.
    private List<RequestRow> _rows = [];

    // The QR code's picture as shown, for the Save button.
    private byte[]? _qrCode;

    // What the saved singers look like, read for matching requests to them. Read again on every refresh.
    private List<SingerService.SingerSummary> _savedSingers = [];

    // Which saved singer each waiting request has been matched to, chosen on its right-click and kept until the
    // request is added or goes: a null value means make it a new singer.
    private readonly Dictionary<string, int?> _chosen = [];

    // The night's requests that have been seen, by id: so only a request not seen before asks for attention.
    private readonly HashSet<string> _seenRequestIds = [];

    // Whether the song list's loading on the requests site is being followed, what the line about it says, and
    // since when it has said the list is ready.
    private bool _watchSongList;
    private string? _songListText;
    private DateTime? _songListReadyAt;

    // The card for trying it with a phone: whether it is wanted this session, and the request it showed arriving.
    private readonly TryItOnPhoneCard _tryIt = new();
    private bool _tryItWanted;
    private string? _tryItRequestId;

    // The last problem and when it happened: refreshes keep showing it for a while rather than wiping it at once.
    private (string Text, DateTime At)? _problem;

    // The row the right-click menu applies to.
    private RequestRow? _menuRow;

    /// <summary>
    /// The tab: how to start taking requests, the QR code and singer code singers use, and the requests themselves.
    /// </summary>
    public RequestsScreen(
        IRequestService requests,
        CatalogService catalog,
        SingerService singers,
        AppEvents events,
        SilenceFinder silenceFinder,
        UserSettingsStore settings)
    {
        _requests = requests;
        _catalog = catalog;
        _singers = singers;
        _events = events;
        _silenceFinder = silenceFinder;
        _settings = settings;

        _grid = FontScaler.RememberColumns(Look.Table(new (string, string, DataGridLength)[] {
            ("Time", nameof(RequestRow.TimeText), Look.Pixels(70)),
            ("Singer", nameof(RequestRow.SingerName), Look.Share(30)),
            ("Add as", nameof(RequestRow.MatchText), Look.Share(30)),
            ("Artist", nameof(RequestRow.ArtistName), Look.Share(26)),
            ("Song", nameof(RequestRow.SongName), Look.Share(40)),
            ("Key", nameof(RequestRow.KeyText), Look.Pixels(50)),
            ("Disc", nameof(RequestRow.DiscText), Look.Pixels(90))
        }), "Requests");
        // The song's title keeps at least enough room to be read.
        _grid.Columns[4].MinWidth = 80;
        _addColumn = AddColumn();
        _grid.Columns.Add(_addColumn);

        // No smoothing, so the QR code's squares stay sharp when scaled up.
        RenderOptions.SetBitmapInterpolationMode(_qrImage, BitmapInterpolationMode.None);

        // The singers' page, saving and changing the QR code only show once there is a session to go with them.
        _singersPage.IsVisible = _saveQrCode.IsVisible = _newQrCode.IsVisible = false;

        _stepsBox.Child = _steps;
        _overlay.Children.Add(_tryIt);

        View = Build();

        _takeRequests.Click += async (_, _) => await TakeRequestsClickedAsync();
        _blockedSingers.Click += async (_, _) => await ShowBlockedSingersAsync();
        _refresh.Click += async (_, _) => await RunAsync(() => RefreshRequestsAsync());
        _subscription.Click += async (_, _) => await EnterSubscriptionCodeAsync();
        _singersPage.Click += async (_, _) => await OpenSingersPageAsync();
        _saveQrCode.Click += async (_, _) => await SaveQrCodeAsync();
        _newQrCode.Click += async (_, _) => await ChangeQrCodeAsync();

        // The card for trying it on the phone: opening the singers' page, saving the QR code, and taking it away
        // for good.
        _tryIt.OpenSingersPage += async (_, _) => await OpenSingersPageAsync();
        _tryIt.SaveQrCode += async (_, _) => await SaveQrCodeAsync();
        _tryIt.DontShowAgain += (_, _) =>
        {
            FinishTryIt();
            ShowSteps(_rows.Count == 0);
        };

        // The steps box and the card are laid out in the table's spare space, so the table's size is what follows
        // them as rows come and go and the window is resized: one check for any of them.
        _grid.SizeChanged += (_, _) => FitSteps();

        // A double click anywhere on a row but its Add button adds the row under the pointer.
        _grid.DoubleTapped += async (_, e) =>
        {
            // A double click on the Add button is left to the button, so one double click cannot
            // add the row twice.
            if (e.Source is Visual visual && visual.FindAncestorOfType<Button>(true) is null
                && visual.FindAncestorOfType<DataGridRow>(true) is { DataContext: RequestRow row })
            {
                await AddRowAsync(row, false);
            }
        };

        // Delete dismisses the selected request, and so does Backspace on the Mac, where that is the key marked
        // delete.
        _grid.AddHandler(InputElement.KeyDownEvent, async (_, e) =>
        {
            // Only a bare Delete, or bare Backspace on the Mac, with a row selected, dismisses;
            // handling it in the tunnel stops the grid from acting on the key too.
            if (!(e.Key == Key.Delete || OperatingSystem.IsMacOS() && e.Key == Key.Back)
                || e.KeyModifiers != KeyModifiers.None || SelectedRow is null)
            {
                return;
            }

            e.Handled = true;
            await DismissSelectedAsync();
        }, RoutingStrategies.Tunnel);

        SetUpMenu();
        UpdateButtons();

        _hidden = settings.Settings.RequestsHidden;

        // The requests site is asked for new requests every five seconds while the tab is not hidden.
        _refreshTimer.Tick += async (_, _) => await RunAsync(() => RefreshRequestsAsync());
        _refreshTimer.IsEnabled = !_hidden;

        _settings.Changed += (_, _) => Dispatcher.UIThread.Post(OnSettingsChanged);

        // A song list sent to the requests site is followed until the site has it loaded.
        _requests.SongListSent += (_, _) => Dispatcher.UIThread.Post(() => _watchSongList = true);

        // The session and its requests are first read when the tab is first shown.
        ((Visual)View).AttachedToVisualTree += async (_, _) =>
        {
            _showing = true;
            if (_loadStarted)
            {
                return;
            }

            _loadStarted = true;
            await RunAsync(async () =>
            {
                await ShowSessionAsync();
                await RefreshRequestsAsync();
            });
        };
        ((Visual)View).DetachedFromVisualTree += (_, _) => _showing = false;
    }

    /// <summary>"Requests"</summary>
    public string NavigationText => "Requests";

    /// <summary>The tab to show when the deejay opens this view.</summary>
    public Control View { get; }

    /// <summary>Hidden on the respective setting.</summary>
    public bool Hidden => _settings.Settings.RequestsHidden;

    public Action<UserSettings> HideInSettings => settings => settings.HideRequests = true;

    /// <summary>Raised when whether the tab shows changes, so the shell can take it down or put it back up.</summary>
    public event EventHandler? HiddenChanged;

    /// <summary>Raised when a request arrives while the tab is not on screen, so the shell can say.</summary>
    public event EventHandler? AttentionNeeded;

    /// <summary>
    /// The noun for where a request is added: "rotation" while the deejay adds singers to their rotation, "queue"
    /// once the night runs as a queue.
    /// </summary>
    private string AddsTo => _settings.Settings.UsesQueue ? "queue" : "rotation";

    private string AddText => _settings.Settings.UsesQueue ? "Add to Queue" : "Add to Rotation";

    /// <summary>The request the right-click menu and the Delete key apply to: the highlighted row's.</summary>
    private RequestRow? SelectedRow => _grid.SelectedItem as RequestRow;

    private SongRequest? SelectedRequest => SelectedRow?.Request;

    /// <summary>
    /// Rereads the settings that change what this screen shows: what adding is called, and whether it is hidden.
    /// </summary>
    private void OnSettingsChanged()
    {
        // Switching between a queue and rotation relabels the Add buttons, so they say what the next Add will do.
        if (AddText != _shownAddText)
        {
            // Rows are copied with the new label, and the list is forced out, because the comparer
            // would see the same requests only through AddText.
            ShowRows([.. _rows.Select(row => row with { AddText = AddText })], true);
        }

        if (_settings.Settings.RequestsHidden == _hidden)
        {
            return;
        }

        _hidden = _settings.Settings.RequestsHidden;
        _refreshTimer.IsEnabled = !_hidden;
        HiddenChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <returns>The tools along the top, the request table with the QR code and singer code beside it, and the
    /// status line underneath.</returns>
    private Control Build()
    {
        WrapPanel tools = new() { Orientation = Orientation.Horizontal };
        foreach (Button button in new[] { _takeRequests, _blockedSingers, _refresh, _subscription })
        {
            button.Margin = new Thickness(0, 0, 6, 6);
            tools.Children.Add(button);
        }

        StackPanel codes = new() { Margin = new Thickness(12, 0, 0, 0) };
        codes.Children.Add(_qrImage);
        codes.Children.Add(_sessionCode);
        codes.Children.Add(_sessionUrl);
        codes.Children.Add(_singersPage);
        codes.Children.Add(_saveQrCode);
        codes.Children.Add(_newQrCode);

        // The steps and the card for trying it with a phone are layered over the table, in its spare space.
        _stepsBox.Background = Look.Cell;
        Panel tableArea = new();
        tableArea.Children.Add(_grid);
        tableArea.Children.Add(_stepsBox);
        tableArea.Children.Add(_overlay);

        Grid middle = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Look.Put(middle, tableArea, 0, 0);
        // The codes scroll when the window is too short for them.
        Look.Put(middle, new ScrollViewer { Content = codes, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, 0, 1);

        Grid table = new() { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        table.Margin = new Thickness(6);
        Look.Put(table, tools, 0, 0);
        Look.Put(table, middle, 1, 0);
        Look.Put(table, _status, 2, 0);
        return table;
    }

    /// <summary>The column with each row's Add button, labelled with what adding does tonight.</summary>
    private DataGridTemplateColumn AddColumn()
    {
        DataGridTemplateColumn column = new()
        {
            Header = "",
            Width = DataGridLength.SizeToCells,
            CanUserSort = false,
            CanUserResize = false
        };
        column.CellTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            Button button = new()
            {
                FontSize = 12,
                Padding = new Thickness(8, 0),
                Margin = new Thickness(2, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Bind(ContentControl.ContentProperty, new ReflectionBinding(nameof(RequestRow.AddText)));
            button.Click += async (sender, _) =>
            {
                if ((sender as Button)?.DataContext is RequestRow row)
                {
                    _grid.SelectedItem = row;
                    await AddRowAsync(row, false);
                }
            };
            return button;
        });
        return column;
    }

    private void SetUpMenu()
    {
        // The right-click menu on a request's row, built once: the row that was right-clicked is what the
        // handlers act on.
        MenuItem add = new();
        MenuItem addAs = new();
        MenuItem dismiss = new() { Header = "Dismiss..." };
        MenuItem block = new() { Header = "Block Singer..." };
        add.Click += async (_, _) => { if (_menuRow is { } row) { await AddRowAsync(row, false); } };
        addAs.Click += async (_, _) => { if (_menuRow is { } row) { await AddRowAsync(row, true); } };
        dismiss.Click += async (_, _) => await DismissSelectedAsync();
        block.Click += async (_, _) => await BlockSelectedAsync();

        // The add items' labels follow whether the night runs as a rotation or a queue.
        ContextMenu menu = new() {
            ItemsSource = new Control[] { add, addAs, new Separator(), dismiss, block }
        };
        menu.Opening += (_, e) =>
        {
            e.Cancel = _menuRow is null;
            add.Header = AddText;
            addAs.Header = AddText + " as another singer...";
        };

        _grid.ContextMenu = menu;

        // The row pressed with the right button, or Control-clicked on the Mac, is what the menu acts on, and
        // becomes the selected one.
        _grid.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            PointerPointProperties properties = e.GetCurrentPoint(_grid).Properties;
            // The handler sees presses even when already handled, so the row is selected before
            // the menu opens; a press outside a row leaves _menuRow null, which cancels the menu.
            if (!(properties.IsRightButtonPressed
                || properties.IsLeftButtonPressed && OperatingSystem.IsMacOS()
                    && e.KeyModifiers.HasFlag(KeyModifiers.Control)))
            {
                return;
            }

            _menuRow = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true)?.DataContext as RequestRow;
            if (_menuRow is not null)
            {
                _grid.SelectedItem = _menuRow;
            }
        }, RoutingStrategies.Tunnel, true);
    }

    private void ShowRows(List<RequestRow> rows, bool force = false)
    {
        // A forced call lays the rows out even when they compare equal, as a change of the add
        // text needs; otherwise identical rows leave the table, its scroll and its selection
        // alone.
        if (!force && rows.SequenceEqual(_rows, RequestRowComparer.Instance))
        {
            return;
        }

        // The selected request's id is read before the items change, because replacing ItemsSource
        // drops the selection; it is put back only if that request is still listed.
        string? selectedId = SelectedRequest?.Id;
        _rows = rows;
        _shownAddText = AddText;
        _grid.ItemsSource = rows;
        if (rows.Find(r => r.Request.Id == selectedId) is { } selected)
        {
            _grid.SelectedItem = selected;
        }
    }

    private async Task RefreshRequestsAsync(string? message = null)
    {
        // A new message replaces any earlier problem; without one, a problem under two minutes old
        // keeps showing, so a five-second refresh does not wipe it at once.
        if (message is not null)
        {
            _problem = null;
        }
        else if (_problem is { } problem && DateTime.Now - problem.At < ProblemShownFor)
        {
            message = problem.Text;
        }
        else
        {
            _problem = null;
        }

        // Whether a session was shown is taken before the site is asked, so a session that ended
        // on the site while this tab showed it has its QR code and code taken down below.
        bool sessionShown = _requests.Session is not null;
        IReadOnlyList<SongRequest> pending = await _requests.GetPendingAsync();
        _savedSingers = await _singers.GetSingersAsync();
        // A choice is kept only while its request is still waiting, so the dictionary cannot grow
        // with requests that were added, dismissed or blocked elsewhere.
        _chosen.Keys.Where(id => pending.All(r => r.Id != id)).ToList().ForEach(id => _chosen.Remove(id));

        // Attention is asked for only when the tab is off screen and a request id has not been
        // seen before; ids are then remembered so the same request does not ask again.
        if (pending.Any(r => !_seenRequestIds.Contains(r.Id)) && !_showing)
        {
            AttentionNeeded?.Invoke(this, EventArgs.Empty);
        }

        _seenRequestIds.UnionWith(pending.Select(r => r.Id));

        List<RequestRow> rows = [];
        foreach (SongRequest request in pending)
        {
            CatalogSong? song = await _catalog.FindAsync(request.SongName, request.ArtistName, request.DiscName);
            // The disc shown is the catalog's when the song is found there, else the one the phone
            // sent.
            rows.Add(new RequestRow(request, song is null ? request.DiscName : song.DiscName, MatchText(Resolve(request)), AddText));
        }

        ShowRows(rows);

        if (_requests.Session is null)
        {
            if (sessionShown)
            {
                await ShowSessionAsync();
            }

            ShowSteps(rows.Count == 0);
            _watchSongList = false;
            _songListText = null;
            // With no message the status reads just "Not taking requests"; with one, the message
            // comes first, then " - ".
            _status.Text = message + (message is null ? "" : " - ") + "Not taking requests";
            return;
        }

        UpdateTryIt(rows);
        ShowSteps(rows.Count == 0);

        string summary = pending.Count switch
        {
            0 => "No requests waiting",
            1 => "1 request waiting",
            int count => $"{count} requests waiting"
        };

        await UpdateSongListTextAsync();
        // The "It worked" line shows only after the card has seen a request arrive and has been
        // taken away, so it takes over from the card in the status line.
        string? worked = _tryItWanted && _tryIt.Arrived && !_tryIt.IsVisible
            ? "It worked! " + TryItOnPhoneCard.ArrivedText(AddText, AddsTo)
            : null;
        // Empty parts are left out, so the separator only ever sits between parts that have text.
        _status.Text = string.Join(" - ", new[] { worked, message, _songListText, $"{summary} (checked {DateTime.Now:t})" }
            .Where(text => !string.IsNullOrEmpty(text)));
    }

    private async Task UpdateSongListTextAsync()
    {
        // A "ready" line shows for two minutes and then clears.
        if (_songListReadyAt is { } readyAt && DateTime.Now - readyAt > SongListReadyShownFor)
        {
            _songListText = null;
            _songListReadyAt = null;
        }

        // A song list with no songs is explained from the catalog's own count: zero songs means
        // nothing was added, otherwise none of them can be played.
        if (_requests.SongListSongs == 0)
        {
            int songs = await _catalog.CountAsync("");
            _songListText = songs == 0
                ? "Your catalog has no songs yet, so singers can't find any: add your library on the Catalog screen. Singers can search it as soon as it's read"
                : "None of the songs in your catalog can be played, so singers can't find any: check your library on the Catalog screen (is its drive connected?)";
            _songListReadyAt = null;
            return;
        }

        // A leftover line from an earlier watch is cleared, unless it is a ready line still within
        // its two minutes.
        if (_songListText is not null && _songListReadyAt is null && !_watchSongList)
        {
            _songListText = null;
        }

        if (!_watchSongList)
        {
            return;
        }

        SongListSaving? saving;
        try
        {
            saving = await _requests.GetSongListSavingAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return;
        }

        // No saving under way means the site has the whole list, so the watch stops and the ready
        // time starts.
        if (saving is null)
        {
            _watchSongList = false;
            _songListText = "Your song list is on the requests site: singers can search all " + SongCount(_requests.SongListSongs.GetValueOrDefault());
            _songListReadyAt = DateTime.Now;
            return;
        }

        _songListReadyAt = null;
        string count = SongCount(saving.Songs);
        _songListText = saving.Retrying
            ? "Your song list (" + count + ") is taking longer than usual to load on the requests site. It keeps trying: there's nothing you need to do"
            : saving.Started
                ? $"Your song list is still loading on the requests site: {saving.Percent}% of {count}. Singers can already search the songs loaded so far"
                : "Your song list (" + count + ") will start loading on the requests site in a moment";
    }

    private async Task AddToRotationAsync(SongRequest request)
    {
        CatalogSong? song = await _catalog.FindAsync(request.SongName, request.ArtistName, request.DiscName);
        if (song is null)
        {
            string by = request.ArtistName.Length > 0 ? " by " + request.ArtistName : "";
            _status.Text = $"\"{request.SongName}\"{by} isn't in the catalog - "
                + (_settings.Settings.UsesQueue
                    ? "add it from the song search, or dismiss the request"
                    : "add it from the Rotation screen's search, or dismiss the request");
            return;
        }

        Resolution resolution = Resolve(request);
        // A request matched to no saved singer makes a new one under the name as the phone sent
        // it.
        int singerId = resolution.SingerId ?? await _singers.AddAsync(request.SingerName, false);
        string singerName = resolution.SingerId is null ? request.SingerName.Trim() : resolution.Name;
        SingerService.SongToQueue toQueue = new(
            song.SongName, song.ArtistName, song.DiscName, song.FilePath, SongKey.Clamp(request.KeyChange), Break.None, null);

        bool inQueue = _settings.Settings.UsesQueue;
        // With a queue the song goes to the end of the queue and never joins a rotation, so the
        // result is built with nothing already listed and no rotation joined.
        SingerService.QueueResult result = inQueue
            ? new SingerService.QueueResult(await _singers.AddToQueueAsync(singerId, [toQueue]), 0, false)
            : await _singers.QueueSongsAsync(singerId, [toQueue]);

        int? ahead;
        if (inQueue)
        {
            ahead = await _singers.CountQueueSongsAheadAsync(singerId);
        }
        else
        {
            ahead = await _singers.CountSingersAheadAsync(singerId);
        }

        // The site is told how many are ahead: songs in the queue, or singers in the rotation.
        await _requests.MarkAddedAsync(request.Id, ahead);
        if (result.Added > 0)
        {
            // Only a song newly added is passed on; a song already on the singer's list was passed
            // on when it was added.
            _silenceFinder.SongAdded(song.FilePath);
        }

        _chosen.Remove(request.Id);

        // The phone is remembered as this singer's, and a signed-in singer's account is linked to them.
        if (request.DeviceId is { } device)
        {
            _settings.Settings.RequestPhoneSingers[device] = singerId;
            _settings.Save();
        }

        if (request.SingerId is { } account)
        {
            await _singers.LinkRequestsSingerAsync(singerId, account);
        }

        _events.RaiseSingersChanged();
        _events.RaiseRotationChanged();

        string message = inQueue
            ? $"Added \"{song.SongName}\" for {singerName} to the end of the queue"
            : result.Added > 0
                ? $"Added \"{song.SongName}\" to {singerName}'s list"
                : $"\"{song.SongName}\" was already on {singerName}'s list";
        if (result.JoinedRotation)
        {
            message += " (they've joined the rotation)";
        }

        await RefreshRequestsAsync(message);
    }

    private async Task StartSessionAsync()
    {
        _status.Text = "Sending your song list to the requests site...";
        StartedRequestSession started = await _requests.StartSessionAsync();
        // The song list was just sent, so its loading is followed from the start.
        _watchSongList = true;

        // The card for trying it with a phone is offered until a first request has ever arrived.
        _tryItWanted = started.HadRequest == false && !_settings.Settings.TryItOnPhoneDone;
        _tryItRequestId = null;
        if (_tryItWanted)
        {
            _tryIt.ShowWaiting();
        }

        await ShowSessionAsync();

        string message = started.SongCount == 0
            ? "Taking requests"
            : started.SongListSent
                ? "Taking requests: sent " + SongCount(started.SongCount) + " to the requests site"
                : "Taking requests: singers can choose from " + SongCount(started.SongCount);
        if (started.FreeNight is { } free)
        {
            message += free.Night >= free.Of
                ? ". Free trial: this is your last free night. To take requests after tonight, subscribe at requests-site.example/pricing"
                : $". Free trial: night {free.Night} of {free.Of}";
        }

        await RefreshRequestsAsync(message);
    }

    private async Task EndSessionAsync()
    {
        await _requests.EndSessionAsync();
        _tryItWanted = false;
        _tryIt.TakeAway(true);
        await ShowSessionAsync();
        await RefreshRequestsAsync("Stopped taking requests");
    }

    private static string SongCount(int count) => count == 1 ? "1 song" : $"{count:N0} songs";

    private async Task ShowSessionAsync()
    {
        byte[]? png = await _requests.GetQrCodeAsync();
        RequestSession? session = _requests.Session;

        // The old picture is disposed only after the new one replaces it, so the image never shows
        // a disposed bitmap.
        Bitmap? old = _qrImage.Source as Bitmap;
        _qrImage.Source = png is null ? null : LoadImage(png);
        old?.Dispose();
        _qrImage.IsVisible = _qrImage.Source is not null;
        // The bytes are kept for saving only when they loaded as a picture, so Save never writes
        // something that could not be shown.
        _qrCode = _qrImage.Source is null ? null : png;

        _takeRequests.Content = session is null ? "Start Taking Requests" : "Stop Taking Requests";
        _sessionCode.Text = session is null
            ? "Not taking requests"
            : session.StartedAt is { } startedAt
                ? $"Taking requests since {startedAt:t}\nCode: {session.SingerCode}"
                : "Taking requests\nCode: " + session.SingerCode;
        _sessionUrl.Text = session is null
            ? "Press Start Taking Requests for a QR code singers can scan to send requests."
            : session.SingerUrl;
        _singersPage.IsVisible = session is not null;
        _saveQrCode.IsVisible = _qrCode is not null;
        // Changing the code is offered only for a session with a KjCode.
        _newQrCode.IsVisible = session is not null && session.KjCode is not null;

        UpdateButtons();
        ShowSteps(_rows.Count == 0);
    }

    private static Bitmap? LoadImage(byte[] png)
    {
        try
        {
            using MemoryStream stream = new(png);
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Shows how requests work, or that they are awaited, in the table's spare space.</summary>
    private void ShowSteps(bool show)
    {
        _stepsBox.IsVisible = show;
        if (!show)
        {
            FitSteps();
            return;
        }

        string joinUrl = _requests.JoinUrl.GetComponents(UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.Unescaped);
        string qrCode = _settings.Settings.LyricsScreenShowsQrCode ? "the QR code, here and on the lyrics screen" : "the QR code shown here";
        RequestSession? session = _requests.Session;
        _steps.Text = session is not null
            ? "Waiting for requests.\n\n"
                + $"Singers scan {qrCode}, or go to {joinUrl} and type in the code {session.SingerCode}. "
                + "They find their song, send the request, and it appears here for you to add to the " + AddsTo
                + " or dismiss.\n\nTo check it works, press Open the Singers' Page and send a request yourself.\n\nThe QR code stays the same from night to night, so you can print it for the tables. Press Stop Taking Requests at the end of the night: it then tells singers you aren't taking requests."
            : "How song requests work:\n\n1.  Press Start Taking Requests. Your song list goes to the requests site, for singers to search.\n\n"
                + $"2.  Singers scan {qrCode}, or go to {joinUrl} and type in its code.\n\n"
                + "3.  Each request appears here: add it to the " + AddsTo
                + ", or right-click it to dismiss it or block the singer.\n\nThe QR code stays the same from night to night, so a printed one keeps working. Press Stop Taking Requests at the end of the night: it then tells singers you aren't taking requests.";
        FitSteps();
    }

    /// <summary>
    /// Puts the steps under the table's headings, and the card for trying it with a phone under the last row when
    /// it fits there, in place of the steps.
    /// </summary>
    private void FitSteps()
    {
        DataGridColumnHeadersPresenter? headers = _grid.GetVisualDescendants().OfType<DataGridColumnHeadersPresenter>().FirstOrDefault();
        double top = headers?.Bounds.Height ?? 0;
        // Before the table has been laid out its headings have no height, so one row's height plus
        // four stands in.
        if (top <= 0)
        {
            top = _grid.RowHeight + 4;
        }

        _stepsBox.Margin = new Thickness(1, top, 1, 1);
        Size size = _grid.Bounds.Size;
        if (_tryItWanted && _requests.Session is not null)
        {
            // The card goes below the last row: with a 20-pixel heading, 30-pixel rows and 3 rows,
            // it starts at 110.
            double below = top + _grid.RowHeight * _rows.Count;
            // When the card fits it takes the steps' place; when it does not and the table is
            // empty, the steps show instead.
            if (_tryIt.Place(new Rect(0, below, size.Width, Math.Max(0, size.Height - below))))
            {
                _stepsBox.IsVisible = false;
                return;
            }

            if (_rows.Count == 0)
            {
                _stepsBox.IsVisible = true;
            }
        }
        else
        {
            _tryIt.TakeAway(true);
        }
    }

    private void UpdateTryIt(List<RequestRow> rows)
    {
        if (!_tryItWanted)
        {
            return;
        }

        // The first request to arrive is the one the card celebrates; once it has been added or dismissed, the
        // card has done its job.
        if (_tryItRequestId is null && rows.Count > 0)
        {
            _tryItRequestId = rows[0].Request.Id;
            _settings.Settings.TryItOnPhoneDone = true;
            _settings.Save();
            _tryIt.ShowArrived(AddText, AddsTo);
            FitSteps();
            return;
        }

        string? id = _tryItRequestId;
        // The test request leaving the table, added or dismissed, ends the card.
        if (id is not null && rows.All(r => r.Request.Id != id))
        {
            FinishTryIt();
            return;
        }

        if (_tryIt.Arrived)
        {
            FitSteps();
        }
    }

    private void FinishTryIt()
    {
        _tryItWanted = false;
        _tryIt.TakeAway(true);
        if (!_settings.Settings.TryItOnPhoneDone)
        {
            _settings.Settings.TryItOnPhoneDone = true;
            _settings.Save();
        }
    }

    private async Task DismissAsync(SongRequest request, string reason)
    {
        await _requests.MarkDismissedAsync(request.Id, reason);
        _chosen.Remove(request.Id);
        await RefreshRequestsAsync("Dismissed " + request.SingerName + "'s request");
    }

    /// <summary>Runs one request-site operation at a time, showing what went wrong instead of throwing.</summary>
    private async Task RunAsync(Func<Task> operation)
    {
        // A second operation while one runs is dropped, not queued; deejay actions wait first with
        // WaitTillNotBusyAsync so they are not lost to a timer refresh.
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
        catch (SubscriptionRequiredException)
        {
            ShowProblem("Your free nights of taking requests are used up, so it now needs a Karaoke Songbook subscription. Subscribe at requests-site.example/pricing, then press Subscription to enter your code.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowProblem($"Couldn't reach the requests service ({DateTime.Now:t}): {ex.Message}");
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    private void ShowProblem(string text)
    {
        _problem = (text, DateTime.Now);
        _status.Text = text;
    }

    private void UpdateButtons()
    {
        _refresh.IsEnabled = !_busy;
        _blockedSingers.IsEnabled = !_busy && _requests.Session is not null;
        _takeRequests.IsEnabled = !_busy;
        _newQrCode.IsEnabled = !_busy;
        _subscription.IsEnabled = !_busy;
    }

    /// <summary>Waits up to five seconds for a refresh under way to finish, so a deejay's action is not dropped.</summary>
    private async Task WaitTillNotBusyAsync()
    {
        // 100 waits of 50 milliseconds make the five seconds; after that the action runs through
        // RunAsync, which drops it if still busy.
        for (int waited = 0; _busy && waited < 100; waited++)
        {
            await Task.Delay(50);
        }
    }

    private async Task TakeRequestsClickedAsync()
    {
        if (_requests.Session is null)
        {
            await RunAsync(StartSessionAsync);
            return;
        }

        string lost = _rows.Count switch
        {
            0 => "",
            1 => "\n\nThe request still waiting will be lost.",
            int count => $"\n\nThe {count} requests still waiting will be lost."
        };
        if (!await Dialogs.AskAsync(View,
            "Singers won't be able to send any more requests until you start again: the QR code tells them you aren't taking requests. It stays the same, so printed ones work again when you start."
                + lost + "\n\nStop taking requests?",
            "Stop Taking Requests", false))
        {
            return;
        }

        await RunAsync(EndSessionAsync);
    }

    private async Task ChangeQrCodeAsync()
    {
        if (!await ChooseCodeWindow.AskAsync(View, _requests, _requests.Session?.SingerCode ?? ""))
        {
            return;
        }

        await RunAsync(async () =>
        {
            await ShowSessionAsync();
            await RefreshRequestsAsync("New QR code: singers now use the code " + _requests.Session?.SingerCode);
        });
    }

    private async Task EnterSubscriptionCodeAsync()
    {
        if (!await SubscriptionCodeWindow.AskAsync(View, _requests))
        {
            return;
        }

        await RunAsync(async () =>
        {
            await ShowSessionAsync();
            await RefreshRequestsAsync("Subscription code accepted");
        });
    }

    private async Task OpenSingersPageAsync()
    {
        if (_requests.Session is { } session && TopLevel.GetTopLevel(View) is { } top
            && Uri.TryCreate(session.SingerUrl, UriKind.Absolute, out Uri? uri))
        {
            await top.Launcher.LaunchUriAsync(uri);
        }
    }

    private async Task ShowBlockedSingersAsync()
    {
        await RunAsync(async () =>
        {
            IReadOnlyList<BlockedRequester> blocked = await _requests.GetBlockedAsync();
            if (blocked.Count == 0)
            {
                _status.Text = "Nobody is blocked";
                return;
            }

            await BlockedSingersWindow.ShowAsync(View, _requests, blocked);
            await RefreshRequestsAsync();
        });
    }

    /// <summary>
    /// Adds a request for the singer it is matched to, first asking who it is for when asked to or when the match
    /// is only a close name.
    /// </summary>
    private async Task AddRowAsync(RequestRow row, bool askWhich)
    {
        SongRequest request = row.Request;
        Resolution resolution = Resolve(request);
        if (askWhich || resolution.Source == MatchSource.Close)
        {
            List<SingerChoice> choices = BuildChoices(request, resolution);
            // When the match is not among the choices, such as a new singer already saved, the
            // first choice is preselected.
            int selected = Math.Max(0, choices.FindIndex(c => c.SingerId == resolution.SingerId));
            SingerChoice? choice = await RequestSingerWindow.AskAsync(View, request, choices, selected, MatchNote(request, resolution), AddText);
            if (choice is null)
            {
                return;
            }

            _chosen[request.Id] = choice.SingerId;
            // Every row is relabelled, because the new choice can change another row's match text
            // only through this one; the list compares equal otherwise and is left alone.
            ShowRows([.. _rows.Select(other => other with { MatchText = MatchText(Resolve(other.Request)) })]);
        }

        await WaitTillNotBusyAsync();
        await RunAsync(() => AddToRotationAsync(request));
    }

    private async Task DismissSelectedAsync()
    {
        SongRequest? request = SelectedRequest;
        if (request is null)
        {
            return;
        }

        string? reason = await DismissReasonWindow.AskAsync(View, request.SingerName, request.SongName);
        if (reason is null)
        {
            return;
        }

        await WaitTillNotBusyAsync();
        await RunAsync(() => DismissAsync(request, reason));
    }

    private async Task BlockSelectedAsync()
    {
        SongRequest? request = SelectedRequest;
        if (request is null)
        {
            return;
        }

        if (!await Dialogs.AskAsync(View,
            "Block the phone that sent " + request.SingerName + "'s request?\n\nNothing it sends for the rest of tonight will reach you, including requests waiting now, and the singer isn't told. It's the phone that's blocked, not the name, and they can get round it by clearing their browser's cookies or using a private tab.\n\nStarting a new session lifts the block.",
            "Block Singer", false))
        {
            return;
        }

        await WaitTillNotBusyAsync();
        await RunAsync(async () =>
        {
            bool blocked = await _requests.BlockSenderAsync(request.Id);
            await RefreshRequestsAsync(blocked
                ? "Blocked the phone that sent " + request.SingerName + "'s request"
                : "Couldn't block " + request.SingerName + ": that request doesn't say which phone sent it");
        });
    }

    private static Button Tool(string text) => new()
    {
        Content = text,
        FontSize = 13,
        Padding = new Thickness(10, 3)
    };

    private static Button SideButton(string text) => new()
    {
        Content = text,
        FontSize = 13,
        Padding = new Thickness(10, 3),
        Margin = new Thickness(0, 0, 0, 6),
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// Which saved singer a request will be added as: the deejay's choice, then a signed-in singer's account,
    /// then the phone's earlier singer, then a saved singer with the same or a close name, else a new singer.
    /// </summary>
    private Resolution Resolve(SongRequest request)
    {
        SingerMatch match = SingerMatcher.Find(request.SingerName, _savedSingers);
        string typed = request.SingerName.Trim();

        // A chosen singer no longer saved falls through to the other ways of matching.
        if (_chosen.TryGetValue(request.Id, out int? chosenId))
        {
            if (chosenId is null)
            {
                return new Resolution(null, typed, MatchSource.Picked, match);
            }

            if (_savedSingers.FirstOrDefault(s => s.Id == chosenId) is { } chosen)
            {
                return new Resolution(chosen.Id, chosen.Name, MatchSource.Picked, match);
            }
        }

        // An account wins over the phone, so a signed-in singer is found on any phone.
        if (request.SingerId is { } account
            && _savedSingers.FirstOrDefault(s => s.RequestsSingerId == account) is { } signedIn)
        {
            return new Resolution(signedIn.Id, signedIn.Name, MatchSource.Account, match);
        }

        if (request.DeviceId is { } device
            && _settings.Settings.RequestPhoneSingers.TryGetValue(device, out int phoneSingerId)
            && _savedSingers.FirstOrDefault(s => s.Id == phoneSingerId) is { } phone)
        {
            return new Resolution(phone.Id, phone.Name, MatchSource.Phone, match);
        }

        return match switch
        {
            { Kind: SingerMatchKind.Exact, Best: { } same } => new Resolution(same.Id, same.Name, MatchSource.SameName, match),
            { Kind: SingerMatchKind.Close, Best: { } close } => new Resolution(close.Id, close.Name, MatchSource.Close, match),
            _ => new Resolution(null, typed, MatchSource.New, match)
        };
    }

    private static string MatchText(Resolution resolution) => resolution.Source switch
    {
        MatchSource.Account => resolution.Name + " (signed in)",
        MatchSource.Phone => resolution.Name + " (phone)",
        MatchSource.Close => resolution.Name + "?",
        _ => resolution.SingerId is null ? "New singer" : resolution.Name
    };

    /// <summary>
    /// The singers a request may be for: a new one with the typed name unless one is saved with it, the closest
    /// names, then everyone else, those at tonight's venue first.
    /// </summary>
    private List<SingerChoice> BuildChoices(SongRequest request, Resolution resolution)
    {
        string typed = request.SingerName.Trim();
        List<SingerChoice> choices = [];
        // Offering a new singer is left out when a saved singer has exactly the typed name,
        // ignoring case, so the same name is not saved twice.
        if (!_savedSingers.Any(s => string.Equals(s.Name, typed, StringComparison.OrdinalIgnoreCase)))
        {
            choices.Add(new SingerChoice(null, "New singer: " + typed));
        }

        // At most the five closest names head the list; everyone else follows once, with no
        // duplicates of those five.
        List<SingerService.SingerSummary> likely = resolution.Match.Candidates.Take(5).ToList();
        choices.AddRange(likely.Select(s => new SingerChoice(s.Id, s.Name)));
        choices.AddRange(_savedSingers
            .Where(s => likely.All(l => l.Id != s.Id))
            .OrderByDescending(s => s.AtTonightsVenue)
            .ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(s => new SingerChoice(s.Id, s.Name)));
        return choices;
    }

    /// <summary>Why a request is matched as it is, and anything the deejay should check before adding it.</summary>
    private string MatchNote(SongRequest request, Resolution resolution)
    {
        string note = resolution.Source switch
        {
            MatchSource.Picked => "As you chose.",
            MatchSource.Account => "They're signed in, and their requests have gone to this singer before.",
            MatchSource.Phone => "This phone was matched to them earlier.",
            MatchSource.SameName => "A saved singer with this name.",
            MatchSource.Close => "Close to the name typed: check it's the right person.",
            _ => "Nobody saved has this name, so they'll be saved as a new singer."
        };

        // A singer can be matched to only one phone at a time in practice, so a second phone for
        // them is pointed out.
        if (resolution.SingerId is { } singerId
            && _settings.Settings.RequestPhoneSingers.Any(p => p.Value == singerId && p.Key != request.DeviceId))
        {
            note += " " + resolution.Name + " is already matched to another phone tonight.";
        }

        // Names are compared normalized, so the same name typed differently on two phones is still
        // spotted.
        string typed = SingerMatcher.Normalize(request.SingerName);
        if (request.DeviceId is not null
            && _rows.Any(r => r.Request.DeviceId is { } other && other != request.DeviceId
                && SingerMatcher.Normalize(r.Request.SingerName) == typed))
        {
            note += " The same name was sent from another phone.";
        }

        if (request.SingerId is not null && resolution.Source != MatchSource.Account)
        {
            note += " They're signed in: their requests will always go to the singer you add this as.";
        }

        return note;
    }

    private async Task SaveQrCodeAsync()
    {
        // The bytes are taken before any await, so a code changed while the picker is open does
        // not change what is saved.
        byte[]? png = _qrCode;
        if (png is null || TopLevel.GetTopLevel(View) is not { } top)
        {
            return;
        }

        IStorageProvider storage = top.StorageProvider;
        FilePickerSaveOptions options = new()
        {
            Title = "Save QR Code",
            SuggestedFileName = _requests.Session?.SingerCode is { } code
                ? "Song requests QR code " + code + ".png"
                : "Song requests QR code.png",
            DefaultExtension = "png",
            FileTypeChoices = [PngType],
            SuggestedStartLocation = await top.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Pictures),
            ShowOverwritePrompt = true
        };
        IStorageFile? file = await storage.SaveFilePickerAsync(options);
        if (file is null)
        {
            return;
        }

        try
        {
            await using Stream stream = await file.OpenWriteAsync();

            // Saved large enough to print sharply; the picture as it came when it cannot be enlarged.
            WriteableBitmap? large = PrintSize(png);
            if (large is not null)
            {
                using (large)
                {
                    large.Save(stream, new PngBitmapEncoderOptions());
                }
            }
            else
            {
                await stream.WriteAsync(png);
            }

            _status.Text = "Saved the QR code to " + (file.TryGetLocalPath() ?? file.Name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowAsync(View, "Couldn't save the QR code:\n\n" + ex.Message, "Save QR Code");
        }
    }

    /// <summary>
    /// The QR code enlarged by whole pixels to about 1600 pixels wide, at 300 dots per inch, so its squares stay
    /// sharp when printed; null when its pixels are not 32 bits.
    /// </summary>
    private static WriteableBitmap? PrintSize(byte[] png)
    {
        using MemoryStream stream = new(png);
        using WriteableBitmap source = WriteableBitmap.Decode(stream);
        using ILockedFramebuffer from = source.Lock();
        // Only 32-bit pixels can be enlarged by the four-byte copies below; anything else returns
        // null and the caller saves the picture as it came.
        if (from.Format.BitsPerPixel != 32)
        {
            return null;
        }

        int width = from.Size.Width;
        int height = from.Size.Height;
        // The scale is a whole number so every source pixel becomes a solid block and the squares
        // keep hard edges: a 290-pixel-wide code gives 1600 / 290 = 5, so 1450 pixels wide. A code
        // 1600 pixels or wider gives 0, which Math.Max lifts to 1, a same-size copy.
        int scale = Math.Max(1, 1600 / width);
        // The source pixels are copied out whole, padding included, so each row is read at its own
        // RowBytes stride, which can be wider than four bytes a pixel.
        byte[] pixels = new byte[from.RowBytes * height];
        Marshal.Copy(from.Address, pixels, 0, pixels.Length);

        // The enlarged picture keeps the source's pixel format and alpha, so its bytes can be
        // copied across unchanged.
        WriteableBitmap large = new(new PixelSize(width * scale, height * scale), new Vector(300, 300), from.Format, source.AlphaFormat.GetValueOrDefault());
        using (ILockedFramebuffer to = large.Lock())
        {
            // One enlarged row is built once per source row and then written scale times, so each
            // source row becomes a block of rows as tall as it is wide.
            byte[] row = new byte[to.RowBytes];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int copy = 0; copy < scale; copy++)
                    {
                        // Four bytes a pixel holds only because the format was checked as 32 bits
                        // above.
                        Array.Copy(pixels, y * from.RowBytes + x * 4, row, (x * scale + copy) * 4, 4);
                    }
                }

                for (int copy = 0; copy < scale; copy++)
                {
                    // Rows are written at the target's own stride, which can differ from
                    // row.Length's use of it only in padding, so the whole stride is copied each
                    // time.
                    Marshal.Copy(row, 0, to.Address + (y * scale + copy) * to.RowBytes, row.Length);
                }
            }
        }

        return large;
    }
}
