using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DallaTia.Models;
using DallaTia.Music;
using DallaTia.Playback;

namespace DallaTia.Desktop.Screens;

/// Filler music: tracks that play on their own while a karaoke singer picks their next song, paused
/// while a song is actually playing. Tracks are dragged from the Search tab on to the list, or
/// added with the file and folder buttons.
public sealed partial class FillerScreen : IScreen {
    private const double DragDistance = 6;

    private readonly MusicLibrary _library;
    private readonly MusicPlayer _player;
    private readonly SongDrag _drag;
    private readonly DataGrid _tracks;

    /// Tracks in the order the table shows them, so a drop can be worked out from a row's position.
    private List<MusicTrack> _list = [];
    private List<TrackRow> _rows = [];

    /// The track most recently shown as playing, so the table can scroll to it when the next one starts.
    private int? _shownTrackId;
    private bool _busy;
    private bool _loaded;
    private TopLevel? _window;

    /// The track being dragged to a new place in the list, if any.
    private TrackRow? _movingTrack;

    /// The track marked with a ♪ in the table.
    public sealed partial class TrackRow : INotifyPropertyChanged {
        private bool _playing;

        public TrackRow(MusicTrack track) {
            Track = track;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public MusicTrack Track { get; }

        public string Title => Track.Title;

        public bool Playing {
            get => _playing;
            set {
                if (_playing == value) {
                    return;
                }

                _playing = value;
                Changed(nameof(Playing));
                Changed(nameof(Marker));
            }
        }

        /// <summary>
        /// An empty string, not null, leaves the cell blank without a null ever reaching the
        /// binding.
        /// </summary>
        public string Marker => _playing ? "♪" : "";

        /// A tick when silence will be skipped, so the column stays empty on the tracks that won't be
        /// changed.
        public string Silence => HasSilence ? "✓" : "";

        /// The Silence column's tooltip: the part of the song the tick means is what gets played.
        public string? SilenceTip => !Track.SilenceChecked
            ? null
            : HasSilence
                ? "Silence skipped: music from " + Time(Track.StartMs ?? 0) + (Track.EndMs is { } end ? " to " + Time(end) : " to the end")
                : "Silence looked for: none worth skipping";

        /// The worker found the bit of real music to play, between the two ends of silence.
        public void SilenceFound(FillerSilenceFound found) {
            // The track is changed in place, so the row shows the result without the list being
            // reloaded.
            Track.StartMs = found.StartMs;
            Track.EndMs = found.EndMs;
            Track.SilenceChecked = true;
            Changed(nameof(Silence));
            Changed(nameof(SilenceTip));
        }

        private static string Time(int ms) {
            // Minutes are shown as two digits with no hours, so only the minutes and seconds of an
            // hour or more are shown.
            return TimeSpan.FromMilliseconds(ms).ToString(@"mm\:ss");
        }

        private void Changed(string property) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }

    public FillerScreen(MusicLibrary library, MusicPlayer player, SongDrag drag, FillerSilence silence, AppEvents events, SilenceFinder silenceFinder) {
        _library = library;
        _player = player;
        _drag = drag;

        // The side process that looks for silence at each end of a song reports back through here.
        silence.CatalogSilenceFound += (_, e) => Dispatcher.UIThread.Post(() => silenceFinder.Report(e.FilePath, e.Silence));
        // Reports come from outside the UI thread, so they are posted to it. A track removed since
        // it was looked at has no row, and its report is dropped.
        silence.Found += (_, found) => Dispatcher.UIThread.Post(() => _rows.Find(row => row.Track.Id == found.TrackId)?.SilenceFound(found));
        silence.Start();

        // Songs can be added or removed anywhere in the app.
        events.MusicChanged += (_, _) => Dispatcher.UIThread.Post(async () => {
            if (_loaded) {
                await RunAsync(() => LoadAsync());
            }
        });

        _tracks = FontScaler.RememberColumns(Look.Table(
                ("Track", nameof(TrackRow.Title), Look.Share(1))
            ),
            "Filler");

        // Small columns at the front for the ♪ marking the playing song and the tick saying silence will
        // be skipped on it; the tooltip on the latter says exactly which part gets played.
        _tracks.Columns.Insert(0, CentredColumn(nameof(TrackRow.Marker), null));
        _tracks.Columns.Insert(1, CentredColumn(nameof(TrackRow.Silence), nameof(TrackRow.SilenceTip)));

        _tracks.SelectionMode = DataGridSelectionMode.Extended;
        _tracks.LoadingRow += (_, e) => ShowBold(e.Row);

        var buttons = new WrapPanel {
            Orientation = Orientation.Horizontal,
        };

        foreach (var button in new[] { _top, _up, _down, _addFiles, _addFolder, _remove, _removeAll }) {
            button.Margin = new Thickness(0, 0, 6, 6);
            buttons.Children.Add(button);
        }

        var grid = new Grid {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(6),
        };

        _nowPlaying.Margin = new Thickness(0, 0, 0, 6);
        // wraps rather than running off to the right when the window is made narrow.
        _status.Margin = new Thickness(0, 6, 0, 0);

        Look.Put(grid, buttons, 0, 0, 1);
        Look.Put(grid, _nowPlaying, 1, 0, 1);
        Look.Put(grid, _tracks, 2, 0, 1);
        Look.Put(grid, _status, 3, 0, 1);
        View = grid;

        _addFiles.Click += async (_, _) => await AddFilesAsync();
        _addFolder.Click += async (_, _) => await AddFolderAsync();
        _remove.Click += async (_, _) => await RunAsync(RemoveSelectedAsync);
        _removeAll.Click += async (_, _) => await RunAsync(RemoveAllAsync);
        _top.Click += async (_, _) => await RunAsync(() => MoveSelectedToAsync(0));
        _up.Click += async (_, _) => await RunAsync(() => MoveSelectedAsync(-1));
        _down.Click += async (_, _) => await RunAsync(() => MoveSelectedAsync(1));
        _tracks.SelectionChanged += (_, _) => ShowButtons();
        _tracks.DoubleTapped += async (_, e) => {
            if (e.Source is Visual { } visual && visual.FindAncestorOfType<DataGridRow>(true) is { DataContext: TrackRow row }) {
                await RunAsync(() => _player.PlayAsync(row.Track));
            }
        };

        WatchForDrags();

        _player.Changed += (_, _) => ShowPlayer();
        _countdown.Tick += (_, _) => ShowNowPlaying();

        // The timer and the Alt key handler run only while the screen is shown, and detaching
        // undoes both, so a hidden screen neither ticks nor answers keys.
        View.AttachedToVisualTree += async (_, _) => {
            _countdown.Start();
            _window = TopLevel.GetTopLevel(View);
            _window?.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
            await RunAsync(() => LoadAsync());
            // Set after the first load, so a change that arrives during it doesn't start a second
            // load.
            _loaded = true;
        };

        View.DetachedFromVisualTree += (_, _) => {
            _countdown.Stop();
            _window?.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            _window = null;
        };

        ShowButtons();
        ShowNowPlaying();
    }

    public string NavigationText => "Filler";

    public Control View { get; }

    /// The selected tracks, in the order they appear in the table - the way the buttons act on.
    private List<MusicTrack> SelectedTracks {
        // SelectedItems lists rows in the order they were clicked, so they are sorted by where
        // they sit in the table.
        get {
            return _tracks.SelectedItems.OfType<TrackRow>()
                .OrderBy(row => _rows.IndexOf(row))
                .Select(row => row.Track)
                .ToList();
        }
    }

    /// Shows the filler music with, optionally, one track selected and scrolled to.
    private async Task LoadAsync(int? selectTrackId = null) {
        // A reload rebuilds every row, so the selection is carried over by track id. Asking for
        // one track replaces the old selection with just that track.
        HashSet<int> keep = selectTrackId is { } one ? [one] : SelectedTracks.Select(track => track.Id).ToHashSet();

        _list = await _library.GetTracksAsync();

        var current = _player.Current?.Id;
        // The ♪ is set as each row is built, so a reload shows the right track playing without
        // waiting for the player to report a change.
        _rows = _list.Select(track => new TrackRow(track) { Playing = track.Id == current }).ToList();
        _tracks.ItemsSource = _rows;

        foreach (var row in _rows.Where(row => keep.Contains(row.Track.Id))) {
            _tracks.SelectedItems.Add(row);
        }

        // Scrolling only happens when one track was asked for and the table can be seen. A reload
        // on its own leaves the scroll position where it is.
        if (selectTrackId is not null && _tracks.SelectedItem is { } selected && _tracks.IsEffectivelyVisible) {
            _tracks.ScrollIntoView(selected, null);
        }

        ShowButtons();
        ShowStatus();
        ShowNowPlaying();
    }

    private async Task AddFilesAsync() {
        if (TopLevel.GetTopLevel(View) is not { } window) {
            return;
        }

        // audio files and karaoke zips, so a track can be chosen without typing a path.
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
            Title = "Add Filler Music",
            AllowMultiple = true,
            FileTypeFilter = [
                new FilePickerFileType("Music files and karaoke zips") {
                    Patterns = MusicLibrary.Extensions.Select(@extension => "*" + @extension).ToList(),
                },
            ],
        });

        var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();

        if (paths.Count > 0) {
            await RunAsync(async () => {
                var added = await _library.AddAsync(paths);
                await LoadAsync();
                ShowStatus(AddedMessage(added));
            });
        }
    }

    private async Task AddFolderAsync() {
        if (TopLevel.GetTopLevel(View) is not { } window) {
            return;
        }

        var picked = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
            Title = "Choose a folder of filler music to add",
        });

        if (picked is not [var folder] || folder.TryGetLocalPath() is not { } path) {
            return;
        }

        await RunAsync(async () => {
            ShowStatus("Looking for filler music...");
            var added = await _library.AddFolderAsync(path);
            await LoadAsync();
            ShowStatus(AddedMessage(added));
        });
    }

    private static string AddedMessage(int added) {
        return added switch {
            0 => "Nothing new to add",
            1 => "Added 1 track",
            _ => $"Added {added:N0} tracks",
        };
    }

    /// Watches the table for a drag that starts on a track, starts one when the mouse has moved far
    /// enough, and works out whether the drag is one of its own or a song dragged from Search. The table
    /// takes this over from its usual row selection, which writes into the grid as it is being bound and
    /// breaks bindings that are still to run.
    private void WatchForDrags() {
        Point pressedAt = default;
        TrackRow? pressedRow = null;
        PointerPressedEventArgs? pressed = null;
        var dragging = false;

        _tracks.AddHandler(InputElement.PointerPressedEvent, (_, e) => {
            if (!e.GetCurrentPoint(_tracks).Properties.IsLeftButtonPressed) {
                return;
            }

            pressedRow = e.Source is Visual visual ? visual.FindAncestorOfType<DataGridRow>(true)?.DataContext as TrackRow : null;
            // A press is only remembered as a possible drag when it lands on a track row and
            // nothing is running, so a reload can't swap the rows out from under a drag.
            pressed = pressedRow is null || _busy ? null : e;
            pressedAt = e.GetPosition(_tracks);
        }, RoutingStrategies.Bubble, true);

        _tracks.AddHandler(InputElement.PointerReleasedEvent, (_, _) => pressed = null, RoutingStrategies.Bubble, true);

        _tracks.AddHandler(InputElement.PointerMovedEvent, async (_, e) => {
            // Pointer moves keep coming during the drag itself, and the flag keeps a second drag
            // from starting while the first is still awaited.
            if (dragging || pressed is null || pressedRow is null) {
                return;
            }

            var moved = e.GetPosition(_tracks) - pressedAt;

            // The pointer has to move DragDistance in either direction before a drag starts, so a
            // plain click or a double-click to play doesn't turn into a move.
            if (Math.Abs(moved.X) < DragDistance && Math.Abs(moved.Y) < DragDistance) {
                return;
            }

            dragging = true;
            _movingTrack = pressedRow;

            // marks this as one of ours: the drop is handled at this level because the table refuses its
            // own drops while bindings are running, so the data itself isn't what says what's dragged.
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText(pressedRow.Title));

            // The drag state is cleared even if the drag throws, or every later drag would be
            // ignored and DragOver would keep offering a move.
            try {
                await DragDrop.DoDragDropAsync(pressed, data, DragDropEffects.Move);
            } finally {
                _movingTrack = null;
                dragging = false;
                pressed = null;
            }
        }, RoutingStrategies.Bubble, true);

        // handled at this level for the same reason: the table refuses its own drops while its bindings
        // are running, so "not allowed" showed up only where a row binding hadn't finished.
        DragDrop.SetAllowDrop(_tracks, true);

        _tracks.AddHandler(DragDrop.DragOverEvent, (_, e) => {
            // A move within the list shows Move, a song from Search shows Copy, and anything else
            // is refused, because the data carried says nothing about where it came from.
            e.DragEffects = _movingTrack is not null
                ? DragDropEffects.Move
                : _drag.Song is not null ? DragDropEffects.Copy : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Tunnel);

        _tracks.AddHandler(DragDrop.DropEvent, async (_, e) => {
            var place = DropPlace(e);
            var moving = _movingTrack;

            if (moving is not null) {
                // dropping onto the top half of a row puts the track before it, the bottom half after,
                // and below the last row puts it at the end.
                var from = _rows.IndexOf(moving);
                // Moving down shifts every later row up by one once the track is lifted out, so a
                // place after the track's own row counts one less. For example, with the track at
                // 1 dropped on the top half of row 4 (place 4), it lands at index 3, right before
                // what was row 4. Dropping below the last row sends it to the end.
                var to = place is { } row ? (row > from ? row - 1 : row) : _rows.Count - 1;

                // A drop back where it started, or on an empty list, leaves the library alone, so
                // nothing is written and nothing reloads.
                if (from >= 0 && to >= 0 && from != to) {
                    await RunAsync(() => MoveTrackAsync(moving.Track, to));
                }

                return;
            }

            if (_drag.Song is { } song) {
                // With no row under the drop, the song goes to the end of the list.
                await RunAsync(() => AddDroppedSongAsync(song, place ?? _rows.Count));
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Tunnel);
    }

    /// Where in the list a drop lands: before the row dropped on, after it when dropped in its bottom
    /// half, and nowhere in particular when dropped below the last row.
    private int? DropPlace(DragEventArgs e) {
        if (e.Source is Visual visual
            && visual.FindAncestorOfType<DataGridRow>(true) is { DataContext: TrackRow row } gridRow
            && _rows.IndexOf(row) is var index and >= 0) {
            // Half the row's height splits before from after. On a 30-pixel row, a drop 16 down
            // counts as index + 1 and a drop 14 down as index.
            return e.GetPosition(gridRow).Y > gridRow.Bounds.Height / 2 ? index + 1 : index;
        }

        return null;
    }

    private async Task AddDroppedSongAsync(CatalogSong song, int index) {
        if (!MusicLibrary.CanAdd(song.FilePath)) {
            ShowStatus(song.SongName + " is a video: only audio files and karaoke zips can be filler music");
            return;
        }

        if (await _library.AddAsync([song.FilePath]) == 0) {
            ShowStatus(song.SongName + " is already in the filler music");
            return;
        }

        // the added track is moved to where it was dropped.
        var track = (await _library.GetTracksAsync()).Find(each => string.Equals(each.FilePath, song.FilePath, StringComparison.OrdinalIgnoreCase));

        if (track is not null) {
            await _library.MoveToAsync(track.Id, index);
        }

        // When the track can't be found, the list reloads with the old selection kept.
        await LoadAsync(track?.Id);
        ShowStatus("Added " + song.SongName + " to the filler music");
    }

    private async Task RemoveSelectedAsync() {
        var selected = SelectedTracks;

        if (selected.Count == 0) {
            return;
        }

        await _library.RemoveAsync(selected.Select(track => track.Id).ToList());
        await LoadAsync();
    }

    private async Task RemoveAllAsync() {
        var count = _list.Count;

        if (count == 0) {
            return;
        }

        // The wording matches the count, so one track reads "the 1 track" rather than "all 1
        // tracks".
        var count2 = (count == 1 ? "Take the 1 track" : $"Take all {count:N0} tracks")
            + " off the filler list?\n\nThe files themselves aren't touched, but this can't be undone.";

        if (!await Dialogs.AskAsync(View, count2, "Remove All", true)) {
            return;
        }

        await _library.RemoveAllAsync();
        await LoadAsync();
    }

    private async Task MoveSelectedAsync(int direction) {
        // Moving up or down acts only when exactly one track is selected, and the list reloads
        // only when the library says the track moved, so a track already at the top or bottom
        // causes no reload.
        if (SelectedTracks is [var track]) {
            var moved = await _library.MoveAsync(track.Id, direction);

            if (moved) {
                await LoadAsync(track.Id);
            }
        }
    }

    private async Task MoveSelectedToAsync(int index) {
        if (SelectedTracks is [var track]) {
            await MoveTrackAsync(track, index);
        }
    }

    private async Task MoveTrackAsync(MusicTrack track, int index) {
        if (await _library.MoveToAsync(track.Id, index)) {
            await LoadAsync(track.Id);
        }
    }

    /// One operation at a time, so nothing is reloaded or moved while another reload or move is running, and
    /// a failure shows where this screen is and keeps it usable rather than looking like nothing happened.
    private async Task RunAsync(Func<Task> operation) {
        // A second operation that starts while one is running is dropped, not queued.
        if (_busy) {
            return;
        }

        _busy = true;
        ShowButtons();

        try {
            await operation();
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            var problem = ex.GetBaseException().Message;

            // A dialog needs a window to own it. Without one the message goes into the status
            // line.
            if (Dialogs.OwnerOf(View) is { }) {
                await Dialogs.ShowAsync(View, problem, "Filler");
            } else {
                ShowStatus(problem);
            }
        } finally {
            // Cleared in finally, so a failed operation never leaves the buttons disabled.
            _busy = false;
            ShowButtons();
        }
    }

    private void ShowButtons() {
        var selected = SelectedTracks;
        // The position is found in _list, which is in the same order as the table. With no
        // selection, or more than one track selected, it is -1, which turns the move buttons off.
        var one = selected is [var track] ? _list.FindIndex(each => each.Id == track.Id) : -1;

        _addFiles.IsEnabled = !_busy;
        _addFolder.IsEnabled = !_busy;
        _remove.IsEnabled = !_busy && selected.Count > 0;
        _removeAll.IsEnabled = !_busy && _list.Count > 0;
        _top.IsEnabled = !_busy && one > 0;
        _up.IsEnabled = !_busy && one > 0;
        _down.IsEnabled = !_busy && one >= 0 && one < _list.Count - 1;
    }

    /// The ♪ that marks the playing track, and the table scrolls along with it when the next track
    /// starts, since the list doesn't reload for a track change.
    private void ShowPlayer() {
        var current = _player.Current?.Id;

        foreach (var row in _rows) {
            row.Playing = row.Track.Id == current;
        }

        // Only rows already built can be made bold. Rows made later get it from LoadingRow.
        foreach (var row in _tracks.GetVisualDescendants().OfType<DataGridRow>()) {
            ShowBold(row);
        }

        // The table scrolls only when the track changes, not on every pause or resume, so a host's
        // own scrolling isn't undone.
        if (current != _shownTrackId) {
            _shownTrackId = current;

            if (_rows.Find(row => row.Track.Id == current) is { } playing && _tracks.IsEffectivelyVisible) {
                _tracks.ScrollIntoView(playing, null);
            }
        }

        ShowButtons();
        ShowStatus();
        ShowNowPlaying();
    }

    /// The given message, or else what the filler music is doing, in one line.
    private void ShowStatus(string? message = null) {
        // The first matching case wins. A player that isn't available comes before everything
        // else, and an empty list is only mentioned when nothing is playing or paused.
        _status.Text = message ?? (_player.Available, _player.Status, _player.Current) switch {
            (false, _, _) => "The sound system isn't running, so filler music can't be played",
            (_, MusicStatus.On, not null) => "",
            (_, MusicStatus.Ending, { } paused) => "Paused while the karaoke song plays - " + paused.Title
                + " will carry on afterwards",
            (_, MusicStatus.Ending, _) => "Waiting for the karaoke song to finish",
            _ when _list.Count == 0 => "Add some filler music, then turn it on with the filler button above to have it play between songs",
            _ => "The filler music is off - turn it on with the filler button above, or double-click a track",
        };
    }

    /// Alt plus the letter shown in a button's tooltip presses that button.
    private void OnKeyDown(object? sender, KeyEventArgs e) {
        // The handler sits on the whole window, so it only acts while this screen is visible.
        if (e.KeyModifiers != KeyModifiers.Alt || !View.IsEffectivelyVisible) {
            return;
        }

        // On macOS, Alt with a letter types a character, so those keys are left to a text box that
        // has focus.
        if (OperatingSystem.IsMacOS() && _window?.FocusManager?.GetFocusedElement() is TextBox) {
            return;
        }

        var button = e.Key switch {
            Key.F => (Button)_addFiles,
            Key.O => _addFolder,
            Key.R => _remove,
            Key.A => _removeAll,
            _ => null,
        };

        // A disabled button is never pressed from the keyboard, and the key is then left for
        // others to handle.
        if (button is not { IsEffectivelyEnabled: true }) {
            return;
        }

        e.Handled = true;
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// The track that's playing, with its time left, or that playback is paused on, with no tick.
    private void ShowNowPlaying() {
        _nowPlaying.Text = (_player.Status, _player.Current) switch {
            (MusicStatus.On, { } playing) => "♪  Now playing: " + playing.Title + TimeLeft(),
            (MusicStatus.Ending, { } paused) => "Paused for karaoke: " + paused.Title,
            _ => "No filler music playing",
        };
    }

    private string TimeLeft() {
        if (_player.Remaining is not { } remaining) {
            return "";
        }

        // Rounding up means a track with 0.2 seconds left shows 0:01 and not 0:00. For example,
        // 125.3 seconds becomes 126, which shows as "2:06 left".
        var seconds = (int)Math.Ceiling(remaining.TotalSeconds);

        return $"   ({seconds / 60}:{seconds % 60:00} left)";
    }

    private readonly TextBlock _nowPlaying = new() {
        FontWeight = FontWeight.Bold,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private readonly TextBlock _status = new() {
        TextWrapping = TextWrapping.Wrap,
    };

    private readonly IconButton _top = Icon(Symbol.ToTop, "Move to top", "Move track to the top of the list", 15);
    private readonly IconButton _up = Icon(Symbol.Up, "Move up", "Move track up", 13);
    private readonly IconButton _down = Icon(Symbol.Down, "Move down", "Move track down", 13);
    private readonly IconButton _addFiles = Icon(Symbol.File, "Add Files", "Add Files (Alt+F): choose tracks to add to the list.");
    private readonly IconButton _addFolder = Icon(Symbol.Folder, "Add Folder", "Add Folder (Alt+O): add every track in a folder to the list.");
    private readonly IconButton _remove = Icon(Symbol.Bin, "Remove", "Take the selected tracks off the list (Alt+R). The files themselves aren't touched.");
    private readonly IconButton _removeAll = Icon(Symbol.Eraser, "Remove All", "Remove All (Alt+A): take every track off the list. The files themselves aren't touched.");
    /// <summary>
    /// A tick every half second keeps the whole-second countdown close to the real time.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromMilliseconds(500) };

    private static IconButton Icon(Geometry symbol, string name, string tip, double size = 15) {
        var button = new IconButton(symbol, name, null, size);
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// A narrow, unlabelled, centred column bound to one property of the row.
    private static DataGridTemplateColumn CentredColumn(string textProperty, string? tipProperty) {
        return new DataGridTemplateColumn {
            Header = "",
            Width = Look.Pixels(30),
            CanUserSort = false,
            CanUserResize = false,
            CellTemplate = new FuncDataTemplate<object?>((_, _) => {
                var text = new TextBlock {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };

                text.Bind(TextBlock.TextProperty, new global::Avalonia.Data.ReflectionBinding(textProperty));

                // an empty TextBlock has nothing to hit, so the tooltip sits on the cell.
                var cell = new Border {
                    Background = Brushes.Transparent,
                    Child = text,
                };

                if (tipProperty is not null) {
                    cell.Bind(ToolTip.TipProperty, new global::Avalonia.Data.ReflectionBinding(tipProperty));
                }

                return cell;
            }),
        };
    }

    /// Emphasised while a row is the playing one, so the ♪ reads without reloading the whole list.
    private static void ShowBold(DataGridRow row) {
        row.FontWeight = row.DataContext is TrackRow { Playing: true } ? FontWeight.Bold : FontWeight.Normal;
    }
}
